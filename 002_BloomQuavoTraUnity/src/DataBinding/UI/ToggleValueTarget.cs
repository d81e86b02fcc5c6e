/*
 * Sets the held Toggle's isOn from a bound bool. Assigning isOn this way raises the toggle's
 * change event when the state flips.
 */
using UnityEngine.UI;

namespace Bloom.QuavoTra.Unity.DataBinding.UI
{
    public class ToggleValueTarget : CommonBindingTarget<Toggle>, IBindingTarget<bool>
    {
        public void UpdateValue(bool value)
        {
            if (MyComponent == null)
            {
                return;
            }
            MyComponent.isOn = value;
        }

    }
}
