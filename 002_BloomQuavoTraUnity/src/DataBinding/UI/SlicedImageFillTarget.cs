/*
 * Sets fillAmount on the held SlicedFilledImage from a bound float. When no such component is
 * held, the update is ignored.
 */
using UnityEngine.UI;

namespace Bloom.QuavoTra.Unity.DataBinding.UI
{
    public class SlicedImageFillTarget : CommonBindingTarget<SlicedFilledImage>, IBindingTarget<float>
    {
        public void UpdateValue(float value)
        {
            if (MyComponent != null)
            {
                MyComponent.fillAmount = value;
                return;
            }
        }
    }
}
