// Stand-in replacement for xLua over NLua: LuaEnv, written from how 003 calls it. One NLua.Lua (real
// Lua 5.4 via KeraLua) per env; chunks get their env as _ENV (upvalue 1); the prelude adds CS, typeof,
// getfenv and require 'xlua.util'.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using KeraLua;

namespace XLua
{
    public class LuaEnv : IDisposable
    {
        static readonly List<Action<LuaEnv, ObjectTranslator>> initers = new List<Action<LuaEnv, ObjectTranslator>>();

        internal NLua.Lua lua;
        internal KeraLua.Lua L;
        internal ObjectTranslator translator;
        readonly int tracebackRef;
        internal readonly int getterRef, setterRef;
        readonly HashSet<Assembly> knownAssemblies = new HashSet<Assembly>();
        LuaTable global;
        readonly KeraLua.LuaFunction syncAssemblies;

        /// <summary>Each initer runs for every LuaEnv made after it was added.</summary>
        public static void AddIniter(Action<LuaEnv, ObjectTranslator> initer)
        {
            lock (initers) initers.Add(initer);
        }

        public LuaEnv()
        {
            lua = new NLua.Lua();
            L = lua.State;
            L.Encoding = Encoding.UTF8;
            lua.LoadCLRPackage();
            translator = new ObjectTranslator(this);
            SyncAssemblies();

            L.GetGlobal("debug");
            L.GetField(-1, "traceback");
            tracebackRef = L.Ref(LuaRegistry.Index);
            L.Pop(1);
            L.LoadString("local t, k = ...; return t[k]");
            getterRef = L.Ref(LuaRegistry.Index);
            L.LoadString("local t, k, v = ...; t[k] = v");
            setterRef = L.Ref(LuaRegistry.Index);
            LuaTable.envs.Add(lua, this);

            syncAssemblies = p => { SyncAssemblies(); return 0; };
            L.PushCFunction(syncAssemblies);
            L.SetGlobal("__xlua_sync_assemblies");
            L.PushCFunction(translator.binder);
            L.SetGlobal("__xlua_binder");
            DoString(Prelude, "xlua.prelude");

            // What xLua's generated code does on its first use: queue the generated wrap loaders.
            foreach (var asm in knownAssemblies)
            {
                var gen = asm.GetType("XLua.CSObjectWrap.XLua_Gen_Initer_Register__");
                if (gen != null) System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(gen.TypeHandle);
            }

            Action<LuaEnv, ObjectTranslator>[] list;
            lock (initers) list = initers.ToArray();
            foreach (var initer in list) initer(this, translator);
        }

        /// <summary>Lets luanet.import_type (and so CS.) and extension methods see every loaded assembly.</summary>
        void SyncAssemblies()
        {
            var list = translator.NLuaAssemblies;
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (asm.IsDynamic || !knownAssemblies.Add(asm)) continue;
                if (!list.Contains(asm)) list.Add(asm);
            }
        }

        public LuaTable Global
        {
            get
            {
                if (global == null)
                {
                    L.PushGlobalTable();
                    global = (LuaTable)translator.ToObject(L, -1, typeof(LuaTable));
                    L.Pop(1);
                }
                return global;
            }
        }

        public LuaTable NewTable()
        {
            L.NewTable();
            var t = (LuaTable)translator.ToObject(L, -1, typeof(LuaTable));
            L.Pop(1);
            return t;
        }

        public object[] DoString(string chunk, string chunkName = "chunk", LuaTable env = null)
        {
            return DoString(Encoding.UTF8.GetBytes(chunk), chunkName, env);
        }

        public object[] DoString(byte[] chunk, string chunkName = "chunk", LuaTable env = null)
        {
            int top = L.GetTop();
            Load(chunk, chunkName, env);
            // PCall with null types sizes the result by what the chunk returned, so a chunk that
            // returns nothing gives an empty array here, where xLua's DoString gives null.
            return PCall(top, 0, null);
        }

        public T LoadString<T>(string chunk, string chunkName = "chunk", LuaTable env = null)
        {
            return LoadString<T>(Encoding.UTF8.GetBytes(chunk), chunkName, env);
        }

        public T LoadString<T>(byte[] chunk, string chunkName = "chunk", LuaTable env = null)
        {
            Load(chunk, chunkName, env);
            var f = translator.ToObject(L, -1, typeof(T));
            L.Pop(1);
            return (T)f;
        }

        public LuaFunction LoadString(string chunk, string chunkName = "chunk", LuaTable env = null)
        {
            return LoadString<LuaFunction>(chunk, chunkName, env);
        }

        /// <summary>Leaves the compiled chunk on the stack, with env (if any) as its _ENV.</summary>
        void Load(byte[] chunk, string chunkName, LuaTable env)
        {
            var status = L.LoadBuffer(chunk, chunkName);
            if (status != LuaStatus.OK)
            {
                var msg = L.ToString(-1, false);
                L.Pop(1);
                throw new LuaException(msg);
            }
            if (env != null)
            {
                translator.Push(L, env);
                L.SetUpValue(-2, 1);
            }
        }

        /// <summary>Calls the function at top+1 with the arguments above it; converts results to types (object when null).</summary>
        internal object[] PCall(int top, int nargs, Type[] types)
        {
            L.RawGetInteger(LuaRegistry.Index, tracebackRef);
            L.Insert(top + 1);
            var status = L.PCall(nargs, -1, top + 1);
            if (status != LuaStatus.OK)
            {
                var ex = translator.ErrorToException(L, -1);
                L.SetTop(top);
                throw ex;
            }
            int n = L.GetTop() - top - 1;
            var result = new object[types != null ? types.Length : n];
            for (int i = 0; i < result.Length; i++)
            {
                var type = types != null ? types[i] : typeof(object);
                result[i] = i < n ? translator.ToObject(L, top + 2 + i, type) : ObjectTranslator.Default(type);
            }
            L.SetTop(top);
            return result;
        }

        /// <summary>Releases the Lua references of wrappers that were finalized.</summary>
        public void Tick()
        {
            translator.CleanFinalized(L);
        }

        public void Dispose()
        {
            // Unlike xLua's Dispose, this never throws InvalidOperationException when delegates
            // bridged to Lua functions are still unreleased. It simply closes the NLua state, and
            // a second call returns at once.
            if (lua == null) return;
            ObjectTranslatorPool.Instance.Remove(L.Handle);
            lua.Dispose();
            lua = null;
        }

        const string Prelude = @"
-- Members whose C# parameters are LuaTable/LuaFunction (which NLua cannot fill) are bound by
-- ObjectTranslator.Bind; every other member goes on to NLua. Runs before any object is pushed.
do
    local binder = __xlua_binder
    __xlua_binder = nil
    local registry = debug.getregistry()
    local function wrap(orig, by_object)
        local cache = setmetatable({}, { __mode = 'k' })
        return function(obj, name)
            local key = by_object and obj or getmetatable(obj)
            local members = cache[key]
            if not members then
                members = {}
                cache[key] = members
            end
            local f = members[name]
            if f == nil then
                f = binder(obj, name) or false
                members[name] = f
            end
            if f then return f end
            if type(orig) == 'function' then return orig(obj, name) end
            return orig[name]
        end
    end
    registry.luaNet_indexfunction = wrap(registry.luaNet_indexfunction, false)
    local class_mt = registry.luaNet_class
    rawset(class_mt, '__index', wrap(rawget(class_mt, '__index'), true))
end

local import_type, sync = luanet.import_type, __xlua_sync_assemblies
__xlua_sync_assemblies = nil

local function namespace(path)
    return setmetatable({}, { __index = function(t, k)
        if type(k) ~= 'string' then return nil end
        local name = path and (path .. '.' .. k) or k
        local v = import_type(name)
        if v == nil then
            sync()
            v = import_type(name)
        end
        v = v or namespace(name)
        rawset(t, k, v)
        return v
    end })
end
CS = namespace(nil)

typeof = luanet.ctype

-- getfenv(f): the _ENV of a function, or of the function running at level f (1 = the caller).
function getfenv(f)
    f = f or 1
    if type(f) == 'number' then
        local info = debug.getinfo(f + 1, 'f')
        f = info and info.func
    end
    if type(f) == 'function' then
        local i = 1
        while true do
            local name, value = debug.getupvalue(f, i)
            if name == '_ENV' then return value end
            if name == nil then break end
            i = i + 1
        end
    end
    return _G
end

-- Chains a type's metatable __index to a table of raw methods (Utils.EndObjectRegister).
debug.getregistry().xlua_chain_index = function(mt, methods)
    local old = rawget(mt, '__index')
    rawset(mt, '__index', function(o, k)
        local m = methods[k]
        if m ~= nil then return m end
        if type(old) == 'function' then return old(o, k) end
        if old ~= nil then return old[k] end
        return nil
    end)
end

package.preload['xlua.util'] = function()
    local util = {}

    -- Turns f(..., callback, ...) into a function that waits (in a coroutine) for the callback
    -- and returns what the callback was given. callback_pos: where the callback goes (default last).
    function util.async_to_sync(async_func, callback_pos)
        return function(...)
            local co = coroutine.running()
            local results, waiting
            local function callback(...)
                if waiting then
                    local ok, err = coroutine.resume(co, ...)
                    if not ok then error(err, 0) end
                else
                    results = table.pack(...)
                end
            end
            local args = table.pack(...)
            local pos = callback_pos or (args.n + 1)
            local params = {}
            for i = 1, pos - 1 do params[i] = args[i] end
            params[pos] = callback
            for i = pos, args.n do params[i + 1] = args[i] end
            async_func(table.unpack(params, 1, math.max(args.n + 1, pos)))
            if results == nil then
                waiting = true
                results = table.pack(coroutine.yield())
            end
            return table.unpack(results, 1, results.n)
        end
    end

    -- Returns a function that runs func(...) in a new coroutine.
    function util.coroutine_call(func)
        return function(...)
            local ok, err = coroutine.resume(coroutine.create(func), ...)
            if not ok then error(err, 0) end
        end
    end

    return util
end
";
    }
}
