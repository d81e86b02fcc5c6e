/*
 * Writes a bound Vector2 or Vector3 to the held Transform's localPosition. A Vector2 is converted
 * with z set to 0.
 */
using UnityEngine;

namespace Bloom.QuavoTra.Unity.DataBinding
{
    public class TransformLocalPosTarget : CommonBindingTarget<Transform>, IBindingTarget<Vector2>, IBindingTarget<Vector3>
    {
        public void UpdateValue(Vector2 value)
        {
            MyComponent.localPosition = value;
        }

        public void UpdateValue(Vector3 value)
        {
            MyComponent.localPosition = value;
        }

    }
}
