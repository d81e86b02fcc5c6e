/*
 * Sets the held UI Graphic's color from a bound Color and is skipped when no Graphic is held.
 */
using UnityEngine;
using UnityEngine.UI;
namespace Bloom.QuavoTra.Unity.DataBinding.UI
{
    public class GraphicColorTarget : CommonBindingTarget<Graphic>, IBindingTarget<Color>
    {
        public void UpdateValue(Color value)
        {
            if (MyComponent == null)
            {
                return;
            }
            MyComponent.color = value;
        }
    }
}
