/*
 * Sets only the z local Euler angle of the held Transform from a bound float or int. It reads the
 * current angles, replaces z and writes all three back.
 */
using UnityEngine;

namespace Bloom.QuavoTra.Unity.DataBinding
{
    public class TransformLocalRotateZTarget : CommonBindingTarget<Transform>, IBindingTarget<float>, IBindingTarget<int>
    {
        public void UpdateValue(int value)
        {
            UpdateValue((float)value);
        }

        public void UpdateValue(float value)
        {
            var rot = MyComponent.localEulerAngles;
            rot.z = value;
            MyComponent.localEulerAngles = rot;
        }

    }
}
