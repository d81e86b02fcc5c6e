/*
 * Sets the held SpriteRenderer's flipY from a bound bool and does nothing when no renderer is
 * held.
 */
using UnityEngine;

namespace Bloom.QuavoTra.Unity.DataBinding
{
    public class SpriteFlipYTarget : CommonBindingTarget<SpriteRenderer>, IBindingTarget<bool>
    {
        public void UpdateValue(bool value)
        {
            if (MyComponent)
            {
                MyComponent.flipY = value;
            }
        }
    }
}
