/*
 * Sets only the x local Euler angle of the held Transform from a bound float or int. It reads the
 * current angles, replaces x and writes all three back.
 */
using UnityEngine;

namespace Bloom.QuavoTra.Unity.DataBinding
{
    public class TransformLocalRotateXTarget : CommonBindingTarget<Transform>, IBindingTarget<float>, IBindingTarget<int>
    {
        public void UpdateValue(int value)
        {
            UpdateValue((float)value);
        }

        public void UpdateValue(float value)
        {
            var rot = MyComponent.localEulerAngles;
            rot.x = value;
            MyComponent.localEulerAngles = rot;
        }


    }
}
