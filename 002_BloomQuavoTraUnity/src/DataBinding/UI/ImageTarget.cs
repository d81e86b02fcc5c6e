/*
 * Shows on an Image a sprite loaded through Addressables with the bound string, and releases each
 * loaded sprite when it is replaced or cleared. An empty or whitespace value puts back the sprite
 * the Image had at Initialize.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.AddressableAssets;

namespace Bloom.QuavoTra.Unity.DataBinding.UI
{
	public class ImageTarget : CommonBindingTarget<Image>, IBindingTarget<string>
	{
		[SerializeField]
		public string[] AssetLabels = { "image" };

		private Sprite lastSprite;
		private Sprite defaultSprite;
		private string lastValue;

		public async void UpdateValue(string value)
		{
			if (MyComponent == null)
			{
				return;
			}

			if (lastValue == value) { return; }

			lastValue = value;

			if (string.IsNullOrWhiteSpace(value))
			{
				Cleanup();
				return;
			}

			Sprite sprite = await Addressables.LoadAssetAsync<Sprite>(value, AssetLabels);
			// A newer value may have arrived during the await, so the now stale sprite is released
			// instead of shown.
			if (lastValue != value)
			{
				Addressables.Release(sprite);
				return;
			}

			if (lastSprite != null) { Addressables.Release(lastSprite); }
			MyComponent.sprite = sprite;
			lastSprite = sprite;
		}


		public override void Initialize()
		{
			base.Initialize();

			if (MyComponent)
			{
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
			if (lastSprite != null) { Addressables.Release(lastSprite); }
			lastValue = null;
			lastSprite = null;

			if (MyComponent)
			{
				MyComponent.sprite = defaultSprite;
			}
		}
	}
}
