/*
 * Switches each Animator layer to the state named by a bound string, starting it from time zero,
 * and evaluates the Animator once if any layer was switched.
 */
using UnityEngine;

namespace Bloom.QuavoTra.Unity.DataBinding
{
    public class AnimatorStateTarget : CommonBindingTarget<Animator>, IBindingTarget<string>
    {
        public void UpdateValue(string value)
        {
            if (MyComponent == null)
            {
                return;
            }
            var hash = Animator.StringToHash(value);

            var update = false;
            for (int i = 0;  i < MyComponent.layerCount; i++)
            {
                var state = MyComponent.GetCurrentAnimatorStateInfo(i);
                // Layers already in the named state are skipped, so a repeated value does not
                // restart them.
                if (state.shortNameHash != hash)
                {
                    MyComponent.Play(value, i, 0);
                    update = true;
                }
            }

            if (!update)
            {
                return;
            }

            // A zero-delta update applies the new state in this frame.
            MyComponent.Update(0);
        }
    }
}
