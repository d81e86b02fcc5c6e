/*
 * Checks for catalog updates, collects the keys of the updated catalogs and downloads their
 * dependencies, publishing progress in UpdatingProgress. StartCheckContentUpdate runs
 * CheckContentUpdateCoroutine on this singleton component. A run started while IsUpdating is true
 * raises stopUpdateFlag, which the download loop checks, and waits one frame before going on. Keys
 * build up in NeedUpdateAssetKeys across runs until a download succeeds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Bloom.QuavoTra.Unity
{
    public class AddressablesAssetManager : SingletonComponent<AddressablesAssetManager>
    {
        ArrayList NeedUpdateAssetKeys = new ArrayList();
        bool stopUpdateFlag = false;
        /// <summary>
        /// A value of 1 means no update is running. IsUpdating treats any value below 0.99 as
        /// running.
        /// </summary>
        public float UpdatingProgress = 1;

        public bool IsUpdating => UpdatingProgress < 0.99f;

        public void StartCheckContentUpdate() => StartCoroutine(nameof(CheckContentUpdateCoroutine));

        public IEnumerator CheckContentUpdateCoroutine()
        {
            if (IsUpdating)
            {
                stopUpdateFlag = true;
                yield return null;
            }

            UpdatingProgress = 0;
            stopUpdateFlag = false;

            // Passing false turns off auto-release, so this handle is released by hand further
            // down.
            var handler = UnityEngine.AddressableAssets.Addressables.CheckForCatalogUpdates(false);
            yield return handler;

            // A failed check (e.g. offline) has no result and counts as no changed catalog.
            var catalogs = handler.Status == AsyncOperationStatus.Succeeded ? handler.Result : new List<string>();
            Debug.Log(string.Format("need update catalog:{0}", catalogs.Count));
            foreach (var c in catalogs)
                Debug.Log(c);

            if (catalogs.Count > 0)
            {
                var updateHandle = UnityEngine.AddressableAssets.Addressables.UpdateCatalogs(catalogs, false);
                yield return updateHandle;

                if (updateHandle.Status == AsyncOperationStatus.Succeeded)
                {
                    // Each updated catalog's locator adds all its keys. Keys from an earlier
                    // failed run stay in the list and the new ones are appended after them.
                    foreach (var c in updateHandle.Result)
                    {
                        foreach (var key in c.Keys)
                            NeedUpdateAssetKeys.Add(key);
                    }
                }
                UnityEngine.AddressableAssets.Addressables.Release(updateHandle);
            }

            UnityEngine.AddressableAssets.Addressables.Release(handler);
            UpdatingProgress = 0.1f; //检测更新占10%进度

            ArrayList keys = NeedUpdateAssetKeys;

            // The size covers every key collected so far, including any left over from earlier
            // runs.
            var sizeHandle = UnityEngine.AddressableAssets.Addressables.GetDownloadSizeAsync(keys);
            yield return sizeHandle;

            var downloaded = true;
            if (sizeHandle.Result > 0)
            {
                var downloadHandle = UnityEngine.AddressableAssets.Addressables.DownloadDependenciesAsync(keys, UnityEngine.AddressableAssets.Addressables.MergeMode.Union, false);
                while (!downloadHandle.IsDone && !stopUpdateFlag)
                {
                    float download_progress = downloadHandle.PercentComplete;
                    // During the download, progress is the download fraction scaled by 0.9:
                    // PercentComplete 0.5 gives 0.45.
                    UpdatingProgress = download_progress * 0.9f;
                    yield return download_progress;
                }
                // When the loop ends early on stopUpdateFlag, the handle is not done, so the
                // status is not Succeeded.
                downloaded = downloadHandle.Status == AsyncOperationStatus.Succeeded;
                UnityEngine.AddressableAssets.Addressables.Release(downloadHandle);
            }
            UnityEngine.AddressableAssets.Addressables.Release(sizeHandle);

            // Cleared so the next check starts from an empty key list; kept after a failed or
            // interrupted download, so the next check downloads them.
            if (downloaded)
                NeedUpdateAssetKeys.Clear();
            UpdatingProgress = 1;
        }
    }
}
