/*
 * Sets the held UI Image's fillAmount from a bound float, which Image clamps to 0..1. It does
 * nothing without an Image.
 */
using UnityEngine.UI;

namespace Bloom.QuavoTra.Unity.DataBinding.UI
{
    public class ImageFillTarget : CommonBindingTarget<Image>, IBindingTarget<float>
    {
        public void UpdateValue(float value)
        {
            if (MyComponent == null)
            {
                return;
            }
            MyComponent.fillAmount = value;
        }
    }
}
