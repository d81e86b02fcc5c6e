/*
 * Holds a TOML config, loaded once from Resources, that describes which data paths exist, and
 * answers path questions against it for BindingContext. The config is nested tables keyed by
 * segment: _Index_ stands for any number or Count, _Any_ or a true value accepts everything below,
 * and _Current_ gives a level an alias name. On load, every aliased table is merged into a table
 * under its alias, and these merged tables sit in a root table named Current, so paths through an
 * alias validate the same way. GetBindingPath builds string paths from a context's full path,
 * absolute values or an alias, and the other methods walk the config along such paths.
 */
using System;
using Bloom.QuavoTra.Common;
using Bloom.QuavoTra.Unity.UI.Extension;
using Tommy;
using UnityEngine;
using UnityEngine.Assertions;
using Object = System.Object;

namespace Bloom.QuavoTra.Unity.DataBinding
{
    public class BindingHelper : Singleton<BindingHelper>
    {
        #region Config

        private const int MAX_PATH_SIZE = 16;
        private const string INDEX_KEY = "_Index_";
        private const string CURRENT_KEY = "_Current_";
        private const string ANY_KEY = "_Any_";
        private const string RUNTIME_COUNT_KEY = "Count";
        private TomlTable table;
        private TomlTable currentTable;
        #endregion
        
        public BindingHelper()
        {
            LoadConfig();
        }

        /// <summary>
        /// Counts how many leading segments of the context's own full path the config accepts.
        /// </summary>
        public int GetContextValidateDepth(BindingContext context)
        {
            using var path = GetBindingPath(context.gameObject);
            return ValidatePathDepth(path.Span);
        }
        /// <summary>
        /// Walks the context's full path down the config, taking index nodes through _Index_, and
        /// returns the 1-based depth of the first level whose _Current_ equals currentName. It
        /// returns 0 if the walk leaves the config or never finds the name. Example: path [Team, 3]
        /// with Team._Index_._Current_ = Hero gives 2 for Hero.
        /// </summary>
        public int GetContextCurrentPathDepth(BindingContext context, string currentName)
        {
            using var path = GetBindingPath(context.gameObject);
            if (table == null) return 0;
            var t = table;
            var d = context.Depth;
            for (int i = 0; i < d; i++)
            {
                context.GetPathValue(i, out var key, out var index);
                if(index >= 0 )
                    key = INDEX_KEY;

                if (!t.HasKey(key)) return 0;

                var v = t[key];
                if (!v.IsTable) return 0;

                t = v.AsTable;

                if (!t.HasKey(CURRENT_KEY)) continue;
                if (t[CURRENT_KEY].AsString.ToString() == currentName)
                    return i + 1;
            }

            return 0;
        }
        
        /// <summary>
        /// Paths through the Current alias are refused even when valid.
        /// </summary>
        public bool IsQueryablePath(ReadOnlySpan<string> path)
        {
            if (path.Length <= 0) return false;
            if (path[0] == "Current") return false;
            return ValidatePathDepth(path) == path.Length;
        }

        /// <summary>
        /// Three forms: values starting "!" are absolute, and "!", "Current", name, ... are
        /// resolved against the nearest ancestor context declaring that alias. Anything else is
        /// appended to the full path of the nearest context on this object or above, shortened by a
        /// negative depthOffset.
        /// </summary>
        public DisposableArray<string> GetBindingPath(GameObject gameObject, string[] value = null, int depthOffset = 0)
        {
            if (value is { Length: > 1 } && value[0] == "!")
            {
                if (value.Length > 2 && value[1] == "Current")
                {
                    var parent = gameObject.transform.parent;
                    while (parent != null)
                    {
                        var context = parent.gameObject.GetComponentInParent<BindingContext>(true);
                        if (context == null) break;
                        var depth = GetContextCurrentPathDepth(context, value[2]);
                        if (depth <= 0)
                        {
                            // This context lacks the alias, so the search continues from above it.
                            parent = context.transform.parent;
                            continue;
                        }
                        using var parent_path = context.GetFullPath();
                        var span = parent_path.Span.Slice(0, depth);
                        // Drops "!", "Current" and the name, e.g. a 4-node current path plus 5
                        // values gives 4 + 5 - 3 = 6.
                        var all_path = new DisposableArray<string>(span.Length + value.Length - 3);
                        for (int i = 0; i < span.Length; i++)
                        {
                            all_path.Span[i] = span[i];
                        }
                        for (var i = span.Length; i < all_path.Span.Length; i++)
                        {
                            all_path.Span[i] = value[i - span.Length + 3];
                        }
                        return all_path;
                    }
                }
                
                // Used for plain absolute values and when no context declares the alias:
                // everything after "!" is kept as it is.
                var path = new DisposableArray<string> (value.Length - 1);
                for (var i = 0; i < value.Length - 1; i++)
                {
                    path.Span[i] = value[i + 1];
                }
                return path;
            }
            
            var parentContext = gameObject.GetComponentInParent<BindingContext>(true);
            var base_depth = (parentContext ? parentContext.Depth : 0) + depthOffset;
            var total_depth = base_depth + (value?.Length ?? 0);
            var buffer = new DisposableArray<string>(total_depth);
            var buffer_span = buffer.Span;
            total_depth = 0;
            if (parentContext != null)
            {
                for (; total_depth < base_depth; total_depth++)
                {
                    parentContext.GetPathValue(total_depth, out var name , out var index);
                    if (!string.IsNullOrEmpty(name))
                    {
                        buffer_span[total_depth] = name;
                    }
                    else
                    {
                        // Index nodes become DBase's name for the index; a node with neither a
                        // name nor an index gives its number as text.
                        buffer_span[total_depth] = index >= 0 ? DBase.Instance.GetIndexPathName(index) : index.ToString();
                    }
                }
            }

            if (value != null)
            {
                for (int i = 0; i < value.Length; i++)
                {
                    buffer_span[total_depth++] = value[i];
                }
            }
            return buffer;
        }

        /// <summary>
        /// Follows the path through the config, taking numeric segments via _Index_, and returns
        /// the alias declared on the last table, or null if the path leaves the config.
        /// </summary>
        public string GetPathCurrentName(ReadOnlySpan<string> path)
        {
            if (table == null) return null;
            var t = table;
            foreach (var v in path)
            {
                var p = v;
                if (int.TryParse(p, out _))
                {
                    p = INDEX_KEY;
                }

                if (!t.HasKey(p)) return null;

                var tb = t[p];
                if (!tb.IsTable) return null;

                t = tb.AsTable;
            }

            if (!t.HasKey(CURRENT_KEY)) return null;
            return t[CURRENT_KEY].AsString.ToString();
        }
        #region 私有方法
        /// <summary>
        /// Returns how many leading segments the config accepts, and accepts paths under System
        /// whole. Count and numbers are matched as _Index_. An aliased table is swapped for its
        /// merged Current table, so later segments are checked against every table carrying that
        /// alias.
        /// </summary>
        private int ValidatePathDepth(ReadOnlySpan<string> path)
        {
            if (path.Length <= 0) return 0;

            if (path[0] == "System") return path.Length;
            
            if (table == null) return 0;
            var t = table;
            for (int i = 0; i < path.Length; i++)
            {
                var key = path[i];
                if (key == RUNTIME_COUNT_KEY || int.TryParse(key, out _))
                {
                    key = INDEX_KEY;
                }

                // _Any_ set to true accepts any unknown key and everything below it.
                if (!t.HasKey(key) && t.HasKey(ANY_KEY) && t[ANY_KEY].IsBoolean && t[ANY_KEY].AsBoolean.Value)
                    return path.Length;

                var v = t[key];

                // A true leaf accepts the rest of the path.
                if (v.IsBoolean && v.AsBoolean.Value) return path.Length;

                if (!v.IsTable) return i;

                if (v.HasKey(CURRENT_KEY))
                {
                    var cur = v[CURRENT_KEY].AsString.Value;
                    v = currentTable[cur].AsTable;
                }

                t = v.AsTable;
            }

            return path.Length;
        }
        
        /// <summary>
        /// Without the resource, table stays null, and validation then reports 0 except for System
        /// paths.
        /// </summary>
        private void LoadConfig()
        {
            var res = Resources.Load<TextAsset>("Settings/DataBinding.toml");
            if (res != null)
            {
                table = TOML.Parse(new System.IO.StringReader(res.text));
                currentTable = new TomlTable();
                // Added before merging, which is why BuildCurrentPathMap skips it rather than walk
                // into its own output.
                table.Add("Current", currentTable);
                BuildCurrentPathMap(table);
            }
        }
        static string[] BuildBuffer = new string[MAX_PATH_SIZE];
        private void BuildCurrentPathMap(TomlTable table)
        {
            // recursion
            foreach (var key in table.Keys)
            {
                var node = table[key];
                if(!node.IsTable) continue;;
                var t = node.AsTable;
                if(t == currentTable) continue;
                if (t.HasKey(CURRENT_KEY))
                {
                    var cur = t[CURRENT_KEY].AsString.ToString();
                    if (!currentTable.HasKey(cur))
                    {
                        currentTable.Add(cur, new TomlTable());
                    }
                    DupNMerge(t, currentTable[cur].AsTable);
                }
                BuildCurrentPathMap(t);
            }
        }

        /// <summary>
        /// Tables merge recursively, creating missing ones, and other values overwrite; a table
        /// landing on a non-table value replaces it, logging an error unless that value was a
        /// boolean.
        /// </summary>
        private void DupNMerge(TomlTable source, TomlTable dest)
        {
            foreach (var k in source.Keys)
            {
                var v = source[k];
                if (v.IsTable)
                {
                    if (!dest.HasKey(k))
                    {
                        dest.Add(k, new TomlTable());
                    }

                    if (dest[k].IsTable)
                    {
                        DupNMerge(v.AsTable, dest[k].AsTable);
                        continue;
                    }

                    if (!dest[k].IsBoolean) Log.Error("Merge confilict");
                }

                dest[k] = v;
            }
        }

        #endregion
    }
}
