/*
 * Tints the held SpriteRenderer with a bound Color and skips the update when no renderer is held.
 */
using UnityEngine;

namespace Bloom.QuavoTra.Unity.DataBinding
{
    public class SpriteRendererColorTarget : CommonBindingTarget<SpriteRenderer>,  IBindingTarget<Color>
    {
        public void UpdateValue(Color value)
        {
            if (MyComponent)
            {
                MyComponent.color = value;
            }
        }
    }
}
