// Stand-in for Unity's Addressables (UnityEngine.AddressableAssets and UnityEngine.ResourceManagement.*),
// written from this project's callers. Nothing is downloaded: Addressables.Catalog is filled by the host
// with templates (GameObjects, sprites, other objects) by key and labels. Every operation completes on the
// next frame: it is posted to SynchronizationContext.Current when there is one, else completed at once.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus
    {
        None,
        Succeeded,
        Failed,
    }

    /// <summary>
    /// A running operation. Yielded from a coroutine it waits until done (MoveNext is true until then).
    /// </summary>
    public class AsyncOperationHandle : IEnumerator
    {
        public AsyncOperationStatus Status { get; protected set; }
        public bool IsDone => Status != AsyncOperationStatus.None;
        public float PercentComplete => IsDone ? 1f : 0f;

        internal virtual object ResultObject => null;

        internal AsyncOperationHandle() { }

        /// <summary>Runs complete on the next frame, or at once when no frame loop is running.</summary>
        internal static void NextFrame(Action complete)
        {
            var context = SynchronizationContext.Current;
            if (context != null)
                context.Post(_ => complete(), null);
            else
                complete();
        }

        internal static AsyncOperationHandle Run(Action work)
        {
            var handle = new AsyncOperationHandle();
            NextFrame(() =>
            {
                work();
                handle.Status = AsyncOperationStatus.Succeeded;
            });
            return handle;
        }

        object IEnumerator.Current => null;
        bool IEnumerator.MoveNext() => !IsDone;
        void IEnumerator.Reset() { }
    }

    public class AsyncOperationHandle<TObject> : AsyncOperationHandle
    {
        readonly TaskCompletionSource<TObject> source = new TaskCompletionSource<TObject>();
        Action<AsyncOperationHandle<TObject>> completed;

        public TObject Result { get; private set; }
        public Task<TObject> Task => source.Task;
        internal override object ResultObject => Result;

        /// <summary>A handler added after the operation is done runs at once.</summary>
        public event Action<AsyncOperationHandle<TObject>> Completed
        {
            add
            {
                if (IsDone)
                    value(this);
                else
                    completed += value;
            }
            remove { completed -= value; }
        }

        internal AsyncOperationHandle() { }

        /// <summary>Computes the result on the next frame; an exception fails the operation.</summary>
        internal static AsyncOperationHandle<TObject> Run(Func<TObject> work)
        {
            var handle = new AsyncOperationHandle<TObject>();
            NextFrame(() =>
            {
                TObject result;
                try
                {
                    result = work();
                }
                catch (Exception e)
                {
                    handle.Status = AsyncOperationStatus.Failed;
                    handle.source.SetException(e);
                    handle.RaiseCompleted();
                    return;
                }
                handle.Result = result;
                handle.Status = AsyncOperationStatus.Succeeded;
                handle.source.SetResult(result);
                handle.RaiseCompleted();
            });
            return handle;
        }

        void RaiseCompleted()
        {
            var handlers = completed;
            completed = null;
            handlers?.Invoke(this);
        }
    }
}

namespace UnityEngine.ResourceManagement.ResourceLocations
{
    public interface IResourceLocation
    {
        string PrimaryKey { get; }
        Type ResourceType { get; }
    }
}

namespace UnityEngine.ResourceManagement.ResourceProviders
{
    /// <summary>Nothing of this namespace is called; it is imported only.</summary>
    internal static class ResourceProvidersNamespace { }
}

namespace UnityEngine.AddressableAssets.ResourceLocators
{
    public interface IResourceLocator
    {
        IEnumerable<object> Keys { get; }
    }
}

namespace UnityEngine.AddressableAssets
{
    /// <summary>
    /// The host's side of Addressables: the assets that exist, by key and labels, and the content
    /// updates that a remote catalog would announce.
    /// </summary>
    public sealed class AddressablesCatalog
    {
        internal sealed class Entry : IResourceLocation
        {
            public string PrimaryKey { get; set; }
            public Type ResourceType => Asset.GetType();
            public object Asset;
            public string[] Labels;

            public bool Matches(object key) =>
                key is string s && (s == PrimaryKey || Array.IndexOf(Labels, s) >= 0);
        }

        sealed class Locator : IResourceLocator
        {
            public List<object> keys = new List<object>();
            public IEnumerable<object> Keys => keys;
        }

        internal readonly List<Entry> entries = new List<Entry>();
        readonly Dictionary<string, string[]> pendingCatalogs = new Dictionary<string, string[]>();
        readonly Dictionary<string, long> pendingDownloads = new Dictionary<string, long>();
        readonly Dictionary<object, int> loads = new Dictionary<object, int>();
        internal readonly HashSet<GameObject> instances = new HashSet<GameObject>();

        /// <summary>Adds an asset (a GameObject template, a Sprite, any object) under a key and labels; both are keys to load by.</summary>
        public void Add(string key, object asset, params string[] labels)
        {
            entries.Add(new Entry { PrimaryKey = key, Asset = asset, Labels = labels ?? new string[0] });
        }

        /// <summary>
        /// Announces a changed remote catalog: CheckForCatalogUpdates reports its name, UpdateCatalogs
        /// gives its keys, and each key then has downloadSize bytes to download.
        /// </summary>
        public void AddCatalogUpdate(string catalogName, long downloadSize, params string[] keys)
        {
            pendingCatalogs[catalogName] = keys ?? new string[0];
            foreach (var key in pendingCatalogs[catalogName])
                pendingDownloads[key] = downloadSize;
        }

        /// <summary>How many loads of this asset are not yet released.</summary>
        public int LoadCount(object asset) => asset != null && loads.TryGetValue(asset, out var n) ? n : 0;

        /// <summary>Empties the catalog and forgets loads, updates and instances.</summary>
        public void Clear()
        {
            entries.Clear();
            pendingCatalogs.Clear();
            pendingDownloads.Clear();
            loads.Clear();
            instances.Clear();
        }

        internal List<IResourceLocation> Locate(object key, Addressables.MergeMode mode)
        {
            if (key is IEnumerable keys && !(key is string))
            {
                var list = keys.Cast<object>().ToList();
                return entries.Where(e => mode == Addressables.MergeMode.Intersection
                        ? list.Count > 0 && list.All(e.Matches)
                        : list.Any(e.Matches))
                    .Cast<IResourceLocation>().ToList();
            }
            return entries.Where(e => e.Matches(key)).Cast<IResourceLocation>().ToList();
        }

        internal void Loaded(object asset)
        {
            loads[asset] = LoadCount(asset) + 1;
        }

        internal void Release(object obj)
        {
            if (obj is AsyncOperationHandle handle)
                obj = handle.ResultObject;
            if (obj == null)
                return;
            if (loads.TryGetValue(obj, out var n))
            {
                if (n <= 1)
                    loads.Remove(obj);
                else
                    loads[obj] = n - 1;
            }
            else if (obj is IEnumerable list && !(obj is string))
            {
                foreach (var item in list)
                    if (item != null && loads.ContainsKey(item))
                        Release(item);
            }
        }

        internal List<string> CatalogsToUpdate() => pendingCatalogs.Keys.ToList();

        internal List<IResourceLocator> ApplyCatalogs(IEnumerable<string> catalogs)
        {
            var result = new List<IResourceLocator>();
            foreach (var name in catalogs.ToList())
            {
                if (!pendingCatalogs.TryGetValue(name, out var keys))
                    continue;
                pendingCatalogs.Remove(name);
                var locator = new Locator();
                locator.keys.AddRange(keys);
                result.Add(locator);
            }
            return result;
        }

        internal long DownloadSize(IEnumerable keys)
        {
            long size = 0;
            foreach (var key in keys.Cast<object>().Distinct())
                if (key is string s && pendingDownloads.TryGetValue(s, out var bytes))
                    size += bytes;
            return size;
        }

        internal void Download(IEnumerable keys)
        {
            foreach (var key in keys.Cast<object>().ToList())
                if (key is string s)
                    pendingDownloads.Remove(s);
        }
    }

    public static class Addressables
    {
        /// <summary>Union: a location matching any key; Intersection: a location matching every key.</summary>
        public enum MergeMode
        {
            Union,
            Intersection,
        }

        /// <summary>The host fills this before the scene runs.</summary>
        public static AddressablesCatalog Catalog { get; } = new AddressablesCatalog();

        /// <summary>Succeeds with no locations for a key that matches nothing.</summary>
        public static AsyncOperationHandle<IList<IResourceLocation>> LoadResourceLocationsAsync(object key) =>
            AsyncOperationHandle<IList<IResourceLocation>>.Run(() => Catalog.Locate(key, MergeMode.Union));

        public static AsyncOperationHandle<IList<IResourceLocation>> LoadResourceLocationsAsync(IEnumerable keys, MergeMode mode) =>
            AsyncOperationHandle<IList<IResourceLocation>>.Run(() => Catalog.Locate(keys, mode));

        public static AsyncOperationHandle<GameObject> InstantiateAsync(IResourceLocation location, Vector3 position, Quaternion rotation, Transform parent = null) =>
            AsyncOperationHandle<GameObject>.Run(() =>
            {
                var instance = Instantiate(location, parent, false);
                instance.transform.position = position;
                instance.transform.rotation = rotation;
                return instance;
            });

        public static AsyncOperationHandle<GameObject> InstantiateAsync(IResourceLocation location, Transform parent = null, bool instantiateInWorldSpace = false) =>
            AsyncOperationHandle<GameObject>.Run(() => Instantiate(location, parent, instantiateInWorldSpace));

        static GameObject Instantiate(IResourceLocation location, Transform parent, bool instantiateInWorldSpace)
        {
            var template = (GameObject)((AddressablesCatalog.Entry)location).Asset;
            var instance = Object.Instantiate(template, parent, instantiateInWorldSpace);
            Catalog.instances.Add(instance);
            return instance;
        }

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(IResourceLocation location) =>
            AsyncOperationHandle<TObject>.Run(() =>
            {
                var asset = ((AddressablesCatalog.Entry)location).Asset;
                Catalog.Loaded(asset);
                return (TObject)asset;
            });

        public static AsyncOperationHandle<IList<TObject>> LoadAssetsAsync<TObject>(object key, Action<TObject> callback) =>
            LoadAssetsAsync(key is IEnumerable keys && !(key is string) ? keys : new[] { key }, callback, MergeMode.Union);

        /// <summary>Loads every asset of type TObject found under the keys; callback runs once per asset.</summary>
        public static AsyncOperationHandle<IList<TObject>> LoadAssetsAsync<TObject>(IEnumerable keys, Action<TObject> callback, MergeMode mode) =>
            AsyncOperationHandle<IList<TObject>>.Run(() =>
            {
                IList<TObject> result = new List<TObject>();
                foreach (AddressablesCatalog.Entry location in Catalog.Locate(keys, mode))
                {
                    if (!(location.Asset is TObject asset))
                        continue;
                    Catalog.Loaded(asset);
                    result.Add(asset);
                    callback?.Invoke(asset);
                }
                return result;
            });

        /// <summary>Releases a loaded asset, a list of loaded assets, or the handle that loaded them.</summary>
        public static void Release<TObject>(TObject obj) => Catalog.Release(obj);

        /// <summary>Destroys an instance that InstantiateAsync made; false for any other object.</summary>
        public static bool ReleaseInstance(GameObject instance)
        {
            if (instance is null || !Catalog.instances.Remove(instance))
                return false;
            Object.Destroy(instance);
            return true;
        }

        public static AsyncOperationHandle<List<string>> CheckForCatalogUpdates(bool autoReleaseHandle = true) =>
            AsyncOperationHandle<List<string>>.Run(Catalog.CatalogsToUpdate);

        public static AsyncOperationHandle<List<IResourceLocator>> UpdateCatalogs(IEnumerable<string> catalogs = null, bool autoReleaseHandle = true) =>
            AsyncOperationHandle<List<IResourceLocator>>.Run(() => Catalog.ApplyCatalogs(catalogs ?? Catalog.CatalogsToUpdate()));

        public static AsyncOperationHandle<long> GetDownloadSizeAsync(IEnumerable keys) =>
            AsyncOperationHandle<long>.Run(() => Catalog.DownloadSize(keys));

        public static AsyncOperationHandle DownloadDependenciesAsync(IEnumerable keys, MergeMode mode, bool autoReleaseHandle = false) =>
            AsyncOperationHandle.Run(() => Catalog.Download(keys));
    }
}
