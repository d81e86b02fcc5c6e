/*
 * Shows a bound string unchanged in the held UI Text and is skipped when no Text is held.
 */
using UnityEngine.UI;

namespace Bloom.QuavoTra.Unity.DataBinding.UI
{
    public class TextStringTarget : CommonBindingTarget<Text>, IBindingTarget<string>
    {
        public void UpdateValue(string value)
        {
            if (MyComponent == null)
            {
                return;
            }
            MyComponent.text = value;
        }
    }
}
