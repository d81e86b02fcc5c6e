/*
 * Sets only the x component of the held Transform's localScale from a bound float or int. It
 * copies the vector, changes x and assigns the vector back.
 */
using UnityEngine;

namespace Bloom.QuavoTra.Unity.DataBinding
{
    public class TransformLocalScaleXTarget : CommonBindingTarget<Transform>, IBindingTarget<float>, IBindingTarget<int>
    {
        public void UpdateValue(int value)
        {
            UpdateValue((float)value);
        }

        public void UpdateValue(float value)
        {
            var scale = MyComponent.localScale;
            scale.x = value;
            MyComponent.localScale = scale;
        }

    }
}
