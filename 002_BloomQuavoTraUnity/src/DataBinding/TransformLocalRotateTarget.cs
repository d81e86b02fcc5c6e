/*
 * Writes a bound Vector2 or Vector3 as the held Transform's local Euler angles in degrees. A
 * Vector2 sets the z angle to 0.
 */
using UnityEngine;

namespace Bloom.QuavoTra.Unity.DataBinding
{
    public class TransformLocalRotateTarget : CommonBindingTarget<Transform>, IBindingTarget<Vector2>, IBindingTarget<Vector3>
    {
        public void UpdateValue(Vector2 value)
        {
            MyComponent.localEulerAngles = value;
        }

        public void UpdateValue(Vector3 value)
        {
            MyComponent.localEulerAngles = value;
        }

    }
}
