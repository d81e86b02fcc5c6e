/*
 * Sets the held UI Graphic's color from a bound Color32, converted to Color with channels scaled
 * to 0..1. It is skipped when no Graphic is held.
 */
using UnityEngine;
using UnityEngine.UI;
namespace Bloom.QuavoTra.Unity.DataBinding.UI
{
    public class GraphicColor32Target : CommonBindingTarget<Graphic>, IBindingTarget<Color32>
    {
        public void UpdateValue(Color32 value)
        {
            if (MyComponent == null)
            {
                return;
            }
            MyComponent.color = value;
        }
    }
}
