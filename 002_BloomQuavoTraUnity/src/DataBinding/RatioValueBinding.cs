/*
 * Combines two int sources into a float ratio, so 3 and 4 give 0.75. A zero divisor yields 0
 * instead of infinity or NaN.
 */
using UnityEngine;

namespace Bloom.QuavoTra.Unity.DataBinding
{
    [DefaultExecutionOrder(20)]
    public class RatioValueBinding : DBaseDataBindingTo<int, int, float>
    {
        protected override float TransformData(int source1, int source2)
        {
            if (source2 == 0)
            {
                return 0;
            }
            return (float)source1 / (float)source2;
        }
    }
}
