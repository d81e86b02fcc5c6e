/*
 * Sets the height of a sliced SpriteRenderer's size from a bound float or int and keeps the width.
 * Renderers in other draw modes, and a missing renderer, are left unchanged.
 */
using UnityEngine;

namespace Bloom.QuavoTra.Unity.DataBinding
{
    public class SpriteSliceHeightTarget : CommonBindingTarget<SpriteRenderer>, IBindingTarget<float>, IBindingTarget<int>
    {
        public void UpdateValue(float value)
        {
            if (MyComponent == null)
            {
                return;
            }
            if (MyComponent.drawMode != SpriteDrawMode.Sliced)
            {
                return;
            }

            var size = MyComponent.size;
            size.y = value;
            MyComponent.size = size;
        }

        public void UpdateValue(int value)
        {
            UpdateValue((float)value);
        }
    }
}
