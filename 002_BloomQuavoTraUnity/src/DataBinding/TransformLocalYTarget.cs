/*
 * Sets only the y component of the held Transform's localPosition from a bound float or int. It
 * copies the vector, changes y and assigns the vector back.
 */
using UnityEngine;

namespace Bloom.QuavoTra.Unity.DataBinding
{
    public class TransformLocalYTarget : CommonBindingTarget<Transform>, IBindingTarget<float>, IBindingTarget<int>
    {
        public void UpdateValue(int value)
        {
            UpdateValue((float)value);
        }

        public void UpdateValue(float value)
        {
            var pos = MyComponent.localPosition;
            pos.y = value;
            MyComponent.localPosition = pos;
        }

    }
}
