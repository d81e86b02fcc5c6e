/*
 * Sets the held RectTransform's sizeDelta from a bound Vector2. This equals the rect's size only
 * when its anchors coincide.
 */
using UnityEngine;

namespace Bloom.QuavoTra.Unity.DataBinding.UI
{
    public class RectTransformSizeTarget : CommonBindingTarget<RectTransform>, IBindingTarget<Vector2>
    {
        public void UpdateValue(Vector2 value)
        {
            if (MyComponent == null)
            {
                return;
            }
            MyComponent.sizeDelta = value;
        }
    }
}
