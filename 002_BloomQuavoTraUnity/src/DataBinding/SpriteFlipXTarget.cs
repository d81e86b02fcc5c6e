/*
 * Sets the held SpriteRenderer's flipX from a bound bool and does nothing when no renderer is
 * held.
 */
using UnityEngine;

namespace Bloom.QuavoTra.Unity.DataBinding
{
    public class SpriteFlipXTarget : CommonBindingTarget<SpriteRenderer>, IBindingTarget<bool>
    {
        public void UpdateValue(bool value)
        {
            if (MyComponent)
            {
                MyComponent.flipX = value;
            }
        }
    }
}
