/*
 * Sets the held Slider's value from a bound float. The Slider clamps the value to its range and
 * raises its change event.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Bloom.QuavoTra.Unity.DataBinding.UI
{
    public class SliderValueTarget : CommonBindingTarget<Slider>, IBindingTarget<float>
    {
        public void UpdateValue(float value)
        {
            if (MyComponent == null)
            {
                return;
            }
            MyComponent.value = value;
        }
    }
}
