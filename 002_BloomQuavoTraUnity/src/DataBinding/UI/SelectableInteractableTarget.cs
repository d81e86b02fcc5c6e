/*
 * Sets whether the held UI Selectable accepts input from a bound bool and does nothing when none
 * is held.
 */
using UnityEngine.UI;

namespace Bloom.QuavoTra.Unity.DataBinding.UI
{
    public class SelectableInteractableTarget : CommonBindingTarget<Selectable>, IBindingTarget<bool>
    {
        public void UpdateValue(bool value)
        {
            if (MyComponent == null)
            {
                return;
            }

            MyComponent.interactable = value;
        }
    }
}
