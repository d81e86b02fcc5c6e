/*
 * Sets only the z component of the held Transform's localPosition from a bound float or int. It
 * copies the vector, changes z and assigns the vector back.
 */
using UnityEngine;

namespace Bloom.QuavoTra.Unity.DataBinding
{
    public class TransformLocalZTarget : CommonBindingTarget<Transform>, IBindingTarget<float>, IBindingTarget<int>
    {
        public void UpdateValue(int value)
        {
            UpdateValue((float)value);
        }

        public void UpdateValue(float value)
        {
            var pos = MyComponent.localPosition;
            pos.z = value;
            MyComponent.localPosition = pos;
        }



    }
}
