/*
 * Sets the whole size of a sliced SpriteRenderer from a bound Vector2, or a Vector2Int converted
 * to floats. Renderers in other draw modes, and a missing renderer, are left unchanged.
 */
using UnityEngine;

namespace Bloom.QuavoTra.Unity.DataBinding
{
    public class SpriteSliceSizeTarget : CommonBindingTarget<SpriteRenderer>, IBindingTarget<Vector2>, IBindingTarget<Vector2Int>
    {
        public void UpdateValue(Vector2 value)
        {
            if (MyComponent == null)
            {
                return;
            }

            if (MyComponent.drawMode != SpriteDrawMode.Sliced)
            {
                return;
            }
            
            MyComponent.size = value;
        }

        public void UpdateValue(Vector2Int value)
        {
            UpdateValue(new Vector2(value.x, value.y));
        }
    }
}
