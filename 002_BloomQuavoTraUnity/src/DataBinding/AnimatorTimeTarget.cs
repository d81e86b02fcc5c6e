/*
 * Seeks each Animator layer's current state to a bound time in seconds, wrapping it into the clip
 * length and passing the result to Play as a normalized time.
 */
using UnityEngine;

namespace Bloom.QuavoTra.Unity.DataBinding
{
    public class AnimatorTimeTarget : CommonBindingTarget<Animator>, IBindingTarget<float>
    {
        public void UpdateValue(float value)
        {
            if (MyComponent == null)
            {
                return;
            }
            
            // A value within float.Epsilon of zero instead calls Play with hash 0 and layer -1 at
            // time 0.
            if (value < float.Epsilon && value > -float.Epsilon)
            {
                MyComponent.Play(0, -1, 0);
                return;
            }

            for (int i = 0; i < MyComponent.layerCount; i++)
            {
                var state = MyComponent.GetCurrentAnimatorStateInfo(i);
                var length = state.length;
                // For example, value -1 with length 4 gives -1 % 4 = -1, which is shifted to 3, so
                // the normalized time is 0.75.
                var time = value % length;
                if (time < 0)
                {
                    time = length + time;
                }

                MyComponent.Play(state.fullPathHash, i, time / length);
            }
        }

    }
}
