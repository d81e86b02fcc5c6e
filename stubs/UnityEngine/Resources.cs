// Stand-in for Unity's Resources, written from this project's callers: assets are files under a
// Resources folder (by default Resources beside the running assembly). A TextAsset is any file whose
// name is the path (with or without one more extension: "Settings/DataBinding.toml" may be
// DataBinding.toml or DataBinding.toml.txt); a ScriptableObject is the JSON file path + ".json" read
// by JsonUtility.FromJsonOverwrite, then Awake/OnEnable. A loaded asset is cached, as in Unity.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public static class Resources
    {
        internal static string root = Path.Combine(AppContext.BaseDirectory, "Resources");
        internal static readonly Dictionary<(string, Type), Object> cache = new Dictionary<(string, Type), Object>();

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;

        public static Object Load(string path) => Load(path, typeof(Object));

        /// <summary>Null when no file matches.</summary>
        public static Object Load(string path, Type systemTypeInstance)
        {
            var key = (path, systemTypeInstance);
            if (cache.TryGetValue(key, out var cached) && cached != null) return cached;
            Object result = null;
            if (typeof(ScriptableObject).IsAssignableFrom(systemTypeInstance) && !systemTypeInstance.IsAbstract)
            {
                var file = FindFile(path, ".json");
                if (file != null)
                {
                    var so = ScriptableObject.CreateUninitialized(systemTypeInstance);
                    so.name = Path.GetFileNameWithoutExtension(path);
                    JsonUtility.FromJsonOverwrite(File.ReadAllText(file), so);
                    Engine.Enable(so);
                    result = so;
                }
            }
            else if (systemTypeInstance.IsAssignableFrom(typeof(TextAsset)))
            {
                var file = FindFile(path, null);
                if (file != null)
                    result = new TextAsset(File.ReadAllBytes(file), Path.GetFileName(path));
            }
            if (result != null) cache[key] = result;
            return result;
        }

        /// <summary>The file at path exactly, else path + extension (any extension when null).</summary>
        static string FindFile(string path, string extension)
        {
            var full = Path.Combine(root, path.Replace('\\', '/'));
            if (extension == null && File.Exists(full)) return full;
            if (extension != null)
                return File.Exists(full + extension) ? full + extension : null;
            var dir = Path.GetDirectoryName(full);
            if (!Directory.Exists(dir)) return null;
            var files = Directory.GetFiles(dir, Path.GetFileName(full) + ".*");
            Array.Sort(files, StringComparer.Ordinal);
            foreach (var f in files)
                if (Path.GetFileNameWithoutExtension(f) == Path.GetFileName(full)) return f;
            return null;
        }
    }
}
