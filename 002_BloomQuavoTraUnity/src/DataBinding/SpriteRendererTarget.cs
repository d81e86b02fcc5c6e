/*
 * Loads a Sprite through Addressables from a bound string address, shows it on the held
 * SpriteRenderer and releases the previously loaded sprite. Initialize records the renderer's
 * original sprite. Cleanup restores that sprite when the value becomes blank and when the
 * component is destroyed.
 */
using System;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Bloom.QuavoTra.Unity.DataBinding
{
    public class SpriteRendererTarget : CommonBindingTarget<SpriteRenderer>, IBindingTarget<string>
    {
        
        [SerializeField]
        public string[] AssetLabels = new[]{"sprite"};
        
        private Sprite lastSprite = null;
        private Sprite defaultSprite;

        private string lastValue;
        
        public async void UpdateValue(string value)
        {
            if (MyComponent == null)
            {
                return;
            }

            // Repeated values are ignored, so the same address is not loaded twice in a row.
            if (lastValue == value)
            {
                return;
            }
            
            lastValue = value;
            
            if (string.IsNullOrWhiteSpace(value))
            {
                Cleanup();
                return;
            }

            Sprite result = await Addressables.LoadAssetAsync<Sprite>(value, AssetLabels);
            // A newer value was set during the await, so this result is released instead of shown.
            if (lastValue != value)
            {
                Addressables.Release(result);
                return;
            }

            if (lastSprite != null)
            {
                Addressables.Release(lastSprite);
            }

            MyComponent.sprite = result;
            lastSprite = result;
        }
        
        public override void Initialize()
        {
            base.Initialize();
            if (MyComponent)
            {
                // The sprite present before any binding is kept as the fallback for blank values.
                defaultSprite = MyComponent.sprite;
                lastSprite = null;
                lastValue = null;
            }
        }

        public override void OnDestroy()
        {
            Cleanup();
            base.OnDestroy();
        }

        private void Cleanup()
        {
            if (lastSprite != null)
            {
                Addressables.Release(lastSprite);
            }

            lastValue = null;
            lastSprite = null;
            
            if (MyComponent)
            {
                // Only lastSprite is released. The default sprite is reassigned, not released.
                MyComponent.sprite = defaultSprite;
            }
        }

    }
}
