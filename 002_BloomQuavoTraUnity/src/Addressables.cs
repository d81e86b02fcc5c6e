/*
 * Wraps the engine's Addressables calls so that each load or instantiation first resolves the key
 * to resource locations and goes on only if a location of the wanted type is found. If the lookup
 * fails or nothing matches, the call returns null or default. Each method awaits
 * LoadResourceLocationsAsync and scans the results in order. The first location whose ResourceType
 * equals the requested type is passed to the engine call. Overloads that take labels build a
 * pooled key list of the key plus its labels and look it up with Intersection. Callback overloads
 * are async void and report only through the callback, while Release and ReleaseInstance forward
 * straight to the engine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using MS.CommonUtils;
using UnityEngine;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;

namespace Bloom.QuavoTra.Unity
{
    public class Addressables
    {
        private static AutoAllocatePool<ArrayList> KeyPool = new AutoAllocatePool<ArrayList>();

        /// <summary>
        /// Instantiates the first GameObject location found for key. For a key that resolves to a
        /// Texture2D and then a prefab, the texture is skipped and the prefab is instantiated.
        /// </summary>
        public static async Task<GameObject> InstantiateAsync(object key, Vector3 position, Quaternion rotation, Transform parent = null)
        {
            var validateAddress = UnityEngine.AddressableAssets.Addressables.LoadResourceLocationsAsync(key);
            await validateAddress.Task;

            if (validateAddress.Status == AsyncOperationStatus.Succeeded)
            {
                foreach (var r in validateAddress.Result)
                {
                    if (r.ResourceType == typeof(GameObject))
                    {
                        // Instantiating by location rather than by key uses exactly the location
                        // whose type was just checked.
                        var task = UnityEngine.AddressableAssets.Addressables.InstantiateAsync(r, position, rotation, parent);
                        return await task.Task;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Same lookup as the overload above, but the instance is placed under parent, with
        /// instantiateInWorldSpace passed through instead of a position and rotation.
        /// </summary>
        public static async Task<GameObject> InstantiateAsync(object key, Transform parent = null, bool instantiateInWorldSpace = false)
        {
            var validateAddress = UnityEngine.AddressableAssets.Addressables.LoadResourceLocationsAsync(key);
            await validateAddress.Task;

            if (validateAddress.Status == AsyncOperationStatus.Succeeded)
            {
                foreach (var r in validateAddress.Result)
                {
                    if (r.ResourceType == typeof(GameObject))
                    {
                        var task = UnityEngine.AddressableAssets.Addressables.InstantiateAsync(r, parent, instantiateInWorldSpace);
                        return await task.Task;
                    }
                }
            }

            return null;
        }

        public static async Task<GameObject> InstantiateAsync(object key, Transform parent, bool instantiateInWorldSpace, params string[] labels)
        {
            // The pooled list is returned in the finally block, so it goes back to the pool even
            // when the lookup or instantiation throws.
            var keys = ListPool<object>.Request();
            keys.Add(key);
            keys.AddRange(labels);
            
            try
            {
                // Intersection keeps only locations listed under the key and under every label.
                // For key "Enemy" with label "hd", only locations in both sets remain; with no
                // labels it reduces to the key alone.
                var validateAddress = UnityEngine.AddressableAssets.Addressables.LoadResourceLocationsAsync(keys, UnityEngine.AddressableAssets.Addressables.MergeMode.Intersection);
                await validateAddress.Task;

                if (validateAddress.Status == AsyncOperationStatus.Succeeded)
                {
                    foreach (var r in validateAddress.Result)
                    {
                        if (r.ResourceType == typeof(GameObject))
                        {
                            var task = UnityEngine.AddressableAssets.Addressables.InstantiateAsync(r, parent, instantiateInWorldSpace);
                            return await task.Task;
                        }
                    }
                }
            }
            finally
            {
                // Cleared before release, so the pool gets back an empty list that no longer holds
                // this call's keys.
                keys.Clear();
                ListPool<object>.Release(keys);
            }

            return null;
        }

        /// <summary>
        /// The match uses ==, so a location whose type only derives from T is not chosen. For
        /// example, T = Object does not pick a GameObject location.
        /// </summary>
        public static async Task<T> LoadAssetAsync<T>(object key)
        {
            var validateAddress = UnityEngine.AddressableAssets.Addressables.LoadResourceLocationsAsync(key);
            await validateAddress.Task;

            if (validateAddress.Status == AsyncOperationStatus.Succeeded)
            {
                foreach (var r in validateAddress.Result)
                {
                    if (r.ResourceType == typeof(T))
                    {
                        var task = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<T>(r);
                        return await task.Task;
                    }
                }
            }

            return default;
        }

        /// <summary>
        /// Typed load restricted by labels, with the same Intersection lookup and pooled key list
        /// as the instantiate overload above.
        /// </summary>
        public static async Task<T> LoadAssetAsync<T>(object key, params string[] labels)
        {
            var keys = ListPool<object>.Request();
            keys.Add(key);
            keys.AddRange(labels);

            try
            {
                var validateAddress = UnityEngine.AddressableAssets.Addressables.LoadResourceLocationsAsync(keys, UnityEngine.AddressableAssets.Addressables.MergeMode.Intersection);
                await validateAddress.Task;

                if (validateAddress.Status == AsyncOperationStatus.Succeeded)
                {
                    foreach (var r in validateAddress.Result)
                    {
                        if (r.ResourceType == typeof(T))
                        {
                            var task = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<T>(r);
                            return await task.Task;
                        }
                    }
                }
            }
            finally
            {
                keys.Clear();
                ListPool<object>.Release(keys);
            }

            return default;
        }

        /// <summary>
        /// The callback gets the asset once its load handle completes, or default at once when no
        /// location of type T is found.
        /// </summary>
        public static async void LoadAssetAsync<T>(object key, Action<T> complete)
        {
            var validateAddress = UnityEngine.AddressableAssets.Addressables.LoadResourceLocationsAsync(key);
            await validateAddress.Task;
            if (validateAddress.Status == AsyncOperationStatus.Succeeded && validateAddress.Result.Count > 0)
            {
                foreach (var r in validateAddress.Result)
                {
                    if (r.ResourceType != typeof(T)) continue;

                    var handle = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<T>(r);
                    handle.Completed += (h) =>
                    {
                        complete.Invoke(h.Result);
                    };
                    // Leaving here keeps the default callback below from also firing for a load
                    // that was started.
                    return;
                }
            }
            complete.Invoke(default);
        }

        /// <summary>
        /// Checks only that the key has some location, of any type, then loads every asset of type
        /// T under the key, with no per-asset callback. It returns null when nothing is found.
        /// </summary>
        public static async Task<IList<T>> LoadAssetsAsync<T>(object key)
        {
            var validateAddress = UnityEngine.AddressableAssets.Addressables.LoadResourceLocationsAsync(key);
            await validateAddress.Task;

            if (validateAddress.Status == AsyncOperationStatus.Succeeded && validateAddress.Result.Count > 0)
            {
                var task = UnityEngine.AddressableAssets.Addressables.LoadAssetsAsync<T>(key, null);
                return await task.Task;
            }

            return null;
        }

        /// <summary>
        /// Union takes locations matching any of the keys. Keys ["a","b"] load the assets of both,
        /// and the same mode is used for the lookup and the load.
        /// </summary>
        public static async Task<IList<T>> LoadAssetsAsync<T>(IList keys)
        {
            var validateAddress = UnityEngine.AddressableAssets.Addressables.LoadResourceLocationsAsync(keys, UnityEngine.AddressableAssets.Addressables.MergeMode.Union);
            await validateAddress.Task;
            if (validateAddress.Status == AsyncOperationStatus.Succeeded && validateAddress.Result.Count > 0)
            {
                var task = UnityEngine.AddressableAssets.Addressables.LoadAssetsAsync<T>(keys, null, UnityEngine.AddressableAssets.Addressables.MergeMode.Union);
                return await task.Task;
            }
            return null;
        }

        /// <summary>
        /// complete is handed to the engine as its per-asset callback and runs once for each loaded
        /// asset. When no location exists, it runs once with default.
        /// </summary>
        public static async void LoadAssetsAsync<T>(object key, Action<T> complete)
        {
            var validateAddress = UnityEngine.AddressableAssets.Addressables.LoadResourceLocationsAsync(key);
            await validateAddress.Task;
            if (validateAddress.Status == AsyncOperationStatus.Succeeded && validateAddress.Result.Count > 0)
            {
                UnityEngine.AddressableAssets.Addressables.LoadAssetsAsync<T>(key, complete);
                return;
            }
            complete.Invoke(default);
        }

        public static void Release<T>(T ob)
        {
            UnityEngine.AddressableAssets.Addressables.Release(ob);
        }

        /// <summary>
        /// Returns the engine's result for releasing an instance made through Addressables.
        /// </summary>
        public static bool ReleaseInstance(GameObject go)
        {
            return UnityEngine.AddressableAssets.Addressables.ReleaseInstance(go);
        }
    }
}
