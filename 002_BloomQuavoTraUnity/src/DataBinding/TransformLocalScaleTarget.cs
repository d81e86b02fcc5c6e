/*
 * Writes a bound Vector2 or Vector3 to the held Transform's localScale. A Vector2 is converted
 * with z scale 0.
 */
using UnityEngine;

namespace Bloom.QuavoTra.Unity.DataBinding
{
    public class TransformLocalScaleTarget : CommonBindingTarget<Transform>, IBindingTarget<Vector2>, IBindingTarget<Vector3>
    {
        public void UpdateValue(Vector2 value)
        {
            MyComponent.localScale = value;
        }

        public void UpdateValue(Vector3 value)
        {
            MyComponent.localScale = value;
        }

    }
}
