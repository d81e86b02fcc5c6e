using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Bloom.QuavoTra.Unity
{
    /// <summary>
    /// Keeps the listed sprites loaded while the component is enabled.
    /// </summary>
    public class PreloadSprites : MonoBehaviour
    {
        public string[] AssetNames;
        private IList<Sprite> loadedAssets;
        protected async void OnEnable()
        {
            loadedAssets = await Addressables.LoadAssetsAsync<Sprite>(AssetNames);
            // If the component or its GameObject was disabled before loading finished, OnDisable
            // saw no assets, so they are released here.
            if (!isActiveAndEnabled)
            {
                Addressables.Release(loadedAssets);
                loadedAssets = null;
            }
        }

        protected void OnDisable()
        {
            if (loadedAssets == null || loadedAssets.Count <= 0) return;
            Addressables.Release(loadedAssets);
            // Forgotten once released, so a disable before the next load ends releases nothing.
            loadedAssets = null;
        }
    }

  
}
