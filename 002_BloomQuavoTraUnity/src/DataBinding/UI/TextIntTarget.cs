/*
 * Shows a bound int in the held UI Text using int.ToString(), which follows the current culture.
 * It is skipped when no Text is held.
 */
using UnityEngine.UI;

namespace Bloom.QuavoTra.Unity.DataBinding.UI
{
    public class TextIntTarget : CommonBindingTarget<Text>, IBindingTarget<int>
    {
        public void UpdateValue(int value)
        {
            if (MyComponent == null)
            {
                return;
            }
            MyComponent.text = value.ToString();
        }
    }
}
