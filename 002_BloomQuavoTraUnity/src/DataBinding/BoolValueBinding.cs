/*
 * A bool binding whose output is the base transform result XORed with Revert, so setting Revert to
 * true inverts it.
 */
using UnityEngine;

namespace Bloom.QuavoTra.Unity.DataBinding
{
    [DefaultExecutionOrder(20)]
    public class BoolValueBinding : DBaseDataBinding<bool>
    {
        public bool Revert = false;
        
        protected override bool TransformData(bool source)
        {
            return Revert ^ base.TransformData(source);
        }
    }
}
