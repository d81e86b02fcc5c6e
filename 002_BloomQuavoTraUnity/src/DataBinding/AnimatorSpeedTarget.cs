/*
 * Sets the held Animator's playback speed from a bound float, then evaluates it with a zero time
 * step.
 */
using UnityEngine;

namespace Bloom.QuavoTra.Unity.DataBinding
{
    public class AnimatorSpeedTarget : CommonBindingTarget<Animator>, IBindingTarget<float>
    {
        public void UpdateValue(float value)
        {
            if (MyComponent)
            {
                MyComponent.speed = value;
                MyComponent.Update(0);
            }
        }
    }
}
