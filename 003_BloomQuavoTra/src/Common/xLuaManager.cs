/*
 * Keeps one shared xLua environment and runs or loads Lua chunks inside a fresh environment table
 * per call. Script code reads names it does not define from the shared globals, but any global it
 * assigns stays in its own table. Plain tables carry ScriptContext and share one fallback
 * metatable. GameObject tables carry gameObject and resolve BindingData through a Lua closure
 * built once in the constructor. The constructor snapshots package.loaded, the
 * subsystem-registration hook later unloads modules missing from that snapshot, and Tick runs the
 * environment's Tick on the main-thread update no more often than LuaBehaviour.GCInterval.
 */
using System;
using System.Runtime.CompilerServices;
using Bloom.QuavoTra.Unity;
using XLua;
using Object = UnityEngine.Object;
using UnityEngine;

namespace Bloom.QuavoTra.Common
{
    public class xLuaManager : Singleton<xLuaManager>
    {
        private LuaEnv SharedEnv;
        private LuaTable GlobalMetatable;
        /// <summary>
        /// Closure returned by the bind-context script: given a GameObject, it returns an __index
        /// function for that object's script table.
        /// </summary>
        private Func<GameObject, LuaFunction> BindContextCreator;

        /// <summary>
        /// At Unity's SubsystemRegistration step, runs the package.loaded cleanup script on the
        /// shared environment through Instance.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void OnSubsystemRegistration()
        {
            Instance.DoScript(__OnSubsystemRegistrationScript__, "xluamanager.subsystem_registration");
        }
        
        // The raw wraps must be queued with LuaEnv before the shared env is made.
        static xLuaManager()
        {
            RuntimeHelpers.RunClassConstructor(typeof(Bloom.QuavoTra.Gameplay.LuaOnlineServer.XLuaIniterRegister).TypeHandle);
        }

        public xLuaManager()
        {
            SharedEnv = new LuaEnv();
            ThreadManager.Instance.RegisterUpdateOnMain(Tick);
            // Runs with no environment table, so __after_env_created_loaded becomes a true global
            // holding package.loaded as it is right after creation.
            SharedEnv.DoString(__OnSharedEnvCreatedScript__, "xluamanager.created");

            // Must be set before any NewScriptTable call, including the one just below. With only
            // __index set, reads of missing keys fall through to the globals, while assignments
            // land in the script table.
            GlobalMetatable = SharedEnv.NewTable();
            GlobalMetatable.Set("__index", SharedEnv.Global);

            using (var scriptEnv = NewScriptTable())
            {
                // The loaded chunk keeps scriptEnv as its environment, so disposing the C# handle
                // when the using block ends does not break BindContextCreator. The same holds for
                // the LoadString overloads below that return functions.
                BindContextCreator = SharedEnv.LoadString<Func<Func<GameObject, LuaFunction>>>(__BindContextCreatorScript__, SourceCode.__FILE_NAME__(), scriptEnv).Invoke();
            }
        }

        /// <summary>
        /// Set by the field initializer before the constructor body runs, so the first
        /// SharedEnv.Tick waits a full interval after construction.
        /// </summary>
        private DateTime lastTickTime = DateTime.Now;

        /// <summary>
        /// Once a second, releases the Lua references of LuaTable/LuaFunction handles that were
        /// finalized without Dispose.
        /// </summary>
        private void Tick()
        {
            // With a GCInterval of 2, a call 1.5 s after the last run returns here; the first call
            // at 2 s or later runs SharedEnv.Tick and restarts the count.
            if ((DateTime.Now - lastTickTime).TotalSeconds < LuaBehaviour.GCInterval)
                return;
            lastTickTime = DateTime.Now;
            SharedEnv.Tick();
        }

        /// <summary>
        /// The callback gets the table after the chunk has run, so it can read the globals the
        /// chunk defined. The table is disposed right after, so the callback must not keep it. If
        /// the chunk throws, the callback is skipped and the table is still disposed.
        /// </summary>
        public void DoScript(string chunk, string filePath, Action<LuaTable> callback = null, object context = null)
        {
            using (var scriptEnv = NewScriptTable(context))
            {
                SharedEnv.DoString(chunk, filePath, scriptEnv);
                callback?.Invoke(scriptEnv);
            }
        }

        public void DoScript(byte[] chunk, string filePath, Action<LuaTable> callback = null, object context = null)
        {
            using (var scriptEnv = NewScriptTable(context))
            {
                SharedEnv.DoString(chunk, filePath, scriptEnv);
                callback?.Invoke(scriptEnv);
            }
        }

        /// <summary>
        /// Writes the real global table, so every script table sees the value unless it has
        /// assigned its own key of that name.
        /// </summary>
        public void SetGlobal<TValue>(string key, TValue value)
        {
            SharedEnv.Global.Set(key, value);
        }

        public TValue GetGlobal<TValue>(string key)
        {
            return SharedEnv.Global.Get<TValue>(key);
        }

        /// <summary>
        /// Unlike the other overloads, this one hands the environment table to the caller, who must
        /// dispose it. The chunk name is the object's full name.
        /// </summary>
        public T LoadString<T>(string chunk, GameObject gameObject, out LuaTable scriptEnv)
        {
            scriptEnv = NewScriptTable(gameObject);
            return SharedEnv.LoadString<T>(chunk, gameObject.GetFullName(), scriptEnv);
        }
        
        public T LoadString<T>(string chunk, GameObject gameObject)
        {
            using (var scriptEnv = NewScriptTable(gameObject))
            {
                return SharedEnv.LoadString<T>(chunk, gameObject.GetFullName(), scriptEnv);
            }
        }
        
        public LuaFunction LoadString(string chunk, GameObject gameObject)
        {
            using (var scriptEnv = NewScriptTable(gameObject))
            {
                return SharedEnv.LoadString(chunk, gameObject.GetFullName(), scriptEnv);
            }
        }

        /// <summary>
        /// A table passed in by the caller is used as is and not disposed. Without one, a plain
        /// table with a nil ScriptContext is made.
        /// </summary>
        public T LoadString<T>(string chunk, string filePath, LuaTable env = null)
        {
            if (env == null)
            {
                using (var scriptEnv = NewScriptTable())
                {
                    return SharedEnv.LoadString<T>(chunk, filePath, scriptEnv);
                }
            }

            return SharedEnv.LoadString<T>(chunk, filePath, env);
        }
        
        public T LoadString<T>(byte[] chunk, string filePath, LuaTable env = null)
        {
            if (env == null)
            {
                using (var scriptEnv = NewScriptTable())
                {
                    return SharedEnv.LoadString<T>(chunk, filePath, scriptEnv);
                }
            }

            return SharedEnv.LoadString<T>(chunk, filePath, env);
        }
        
        public LuaFunction LoadString(string chunk, string filePath, object context = null)
        {
            using (var scriptEnv = NewScriptTable(context))
            {
                return SharedEnv.LoadString(chunk, filePath, scriptEnv);
            }
        }
        
        public LuaFunction LoadString(byte[] chunk, string filePath, object context = null)
        {
            using (var scriptEnv = NewScriptTable(context))
            {
                return SharedEnv.LoadString<LuaFunction>(chunk, filePath, scriptEnv);
            }
        }

        /// <summary>
        /// Runs the chunk at once and returns what it returns, so the chunk should end by returning
        /// a table.
        /// </summary>
        public LuaTable LoadTable(string chunk, string filePath, object context = null)
        {
            using (var scriptEnv = NewScriptTable(context))
            {
                return SharedEnv.LoadString<Func<LuaTable>>(chunk, filePath, scriptEnv)();
            }
        }
        
        public LuaTable LoadTable(byte[] chunk, string filePath, object context = null)
        {
            using (var scriptEnv = NewScriptTable(context))
            {
                return SharedEnv.LoadString<Func<LuaTable>>(chunk, filePath, scriptEnv)();
            }
        }

        /// <summary>
        /// No ScriptContext here. BindingData is looked up again on every read, for example
        /// BindingData.hp calls gameObject:GetBindContextLuaTable() and then indexes hp. Any other
        /// missing name comes from _G. A new metatable is made on each call.
        /// </summary>
        public LuaTable NewScriptTable(GameObject gameObject)
        {
            var env = SharedEnv;
            var table = env.NewTable();
            var bindContextGetter = BindContextCreator(gameObject);
            var metatable = env.NewTable();
            metatable.Set("__index", bindContextGetter);
            table.SetMetaTable(metatable);
            table.Set("gameObject", gameObject);
            return table;
        }
        
        /// <summary>
        /// A null context leaves ScriptContext nil.
        /// </summary>
        public LuaTable NewScriptTable(object context = null)
        {
            var table = SharedEnv.NewTable();
            if (table != null)
            {
                table.Set("ScriptContext", context);
            }
            table.SetMetaTable(GlobalMetatable);
            return table;
        }

        /// <summary>
        /// Bare table with no metatable, so it cannot see the globals.
        /// </summary>
        public LuaTable NewTable()
        {
            return SharedEnv.NewTable();
        }

        /// <summary>
        /// Does nothing unless the snapshot exists. Otherwise it collects every package.loaded key
        /// missing from the snapshot, then removes them, so the next require loads those modules
        /// again; modules present at creation are kept.
        /// </summary>
        private static readonly byte[] __OnSubsystemRegistrationScript__ = System.Text.Encoding.UTF8.GetBytes(
            "\r\n" +
            "if __after_env_created_loaded then\r\n" +
            "    local need_remove_keys = {}\r\n" +
            "    for k, v in pairs(package.loaded) do\r\n" +
            "        if not __after_env_created_loaded[k] then\r\n" +
            "            table.insert(need_remove_keys, k)\r\n" +
            "        end\r\n" +
            "    end\r\n" +
            "    for i, k in ipairs(need_remove_keys) do\r\n" +
            "        package.loaded[k] = nil\r\n" +
            "    end\r\n" +
            "end\r\n");

        /// <summary>
        /// Shallow copy: module names map to the same module values.
        /// </summary>
        private static readonly byte[] __OnSharedEnvCreatedScript__ = System.Text.Encoding.UTF8.GetBytes(
            "\r\n" +
            "__after_env_created_loaded = {}\r\n" +
            "for k, v in pairs(package.loaded) do\r\n" +
            "    __after_env_created_loaded[k] = v\r\n" +
            "end\r\n");

        /// <summary>
        /// The outer function runs once per NewScriptTable(GameObject) call and captures the
        /// object; the inner function serves as __index(t, k).
        /// </summary>
        private static readonly byte[] __BindContextCreatorScript__ = System.Text.Encoding.UTF8.GetBytes(
            "\r\n" +
            "return function (gameObject)\r\n" +
            "    return function (t, k)\r\n" +
            "        if k == 'BindingData' then\r\n" +
            "            return gameObject:GetBindContextLuaTable()\r\n" +
            "        else\r\n" +
            "            return _G[k]\r\n" +
            "        end\r\n" +
            "    end\r\n" +
            "end\r\n");
    }

    public static class GameObjectLuaExt
    {
        /// <summary>
        /// Searches the object and its parents, including inactive ones, for a BindingContext and
        /// returns null if there is none. A negative depth queries the full path; otherwise only
        /// the first depth segments are queried, so path A.B.C with depth 2 queries A.B. Depth must
        /// not exceed the path length.
        /// </summary>
        public static LuaTable GetBindContextLuaTable(this GameObject gameObject, int depth = -1)
        {
            var context = gameObject.GetComponentInParent<Bloom.QuavoTra.Unity.DataBinding.BindingContext>(true);
            if (context == null) return null;
            // Disposed when the method returns, after the warning below has read it.
            using var path = context.GetFullPath();

            var bindingDataObject = xLuaDBase.Instance.QueryLuaTable(path.Span[..(depth < 0 ? path.Span.Length : depth)]);
            if (bindingDataObject == null)
            {
                // Only logs a warning; the null result is still returned.
                Log.Warning("xLua", "获取绑定数据失败，GameObject: {0}, Path: {1}", gameObject.GetFullName(), string.Join(".", path.Span.ToArray()));
            }

            return bindingDataObject;
        }
    }
}
