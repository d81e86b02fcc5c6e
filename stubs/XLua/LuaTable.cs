// Stand-in replacement for xLua over NLua: LuaTable, LuaFunction and LuaBase, written from how 003
// calls them. LuaTable and LuaFunction derive from NLua's, so NLua pushes them as the Lua values they
// hold; keys are used as objects (raw where noted), never split on '.'.
using System;
using System.Collections;
using System.Collections.Generic;
using KeraLua;

namespace XLua
{
    /// <summary>
    /// Base of hand-written interface bridges (ObjectTranslator.AddInterfaceBridgeCreator): xLua's shape
    /// (reference, env) for the replacement's own conversions; (NLua.LuaTable) for a bridge class that NLua
    /// builds itself through a constructor (NLua.LuaTable, Type[][]). luaTable is the bridged table.
    /// </summary>
    public abstract class LuaBase : IDisposable, NLua.ILuaGeneratedType
    {
        protected LuaTable luaTable;

        protected LuaBase(NLua.LuaTable table)
        {
            var env = LuaTable.EnvOf(table);
            env.translator.Push(env.L, table);
            luaTable = (LuaTable)env.translator.ToObject(env.L, -1, typeof(LuaTable));
            env.L.Pop(1);
        }

        /// <summary>xLua's shape: takes over the registry reference of a table.</summary>
        protected LuaBase(int reference, LuaEnv luaenv)
        {
            luaTable = new LuaTable(reference, luaenv);
        }

        public NLua.LuaTable LuaInterfaceGetLuaTable() => luaTable;

        public virtual void Dispose() => luaTable?.Dispose();
    }

    public class LuaTable : NLua.LuaTable
    {
        internal readonly LuaEnv env;

        internal LuaTable(int reference, LuaEnv env) : base(reference, env.lua)
        {
            this.env = env;
        }

        internal static LuaEnv EnvOf(NLua.LuaTable table)
        {
            var lua = (NLua.Lua)typeof(NLua.LuaBase).GetField("_lua", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(table);
            return envs.TryGetValue(lua, out var env) ? env : null;
        }

        internal static readonly System.Runtime.CompilerServices.ConditionalWeakTable<NLua.Lua, LuaEnv> envs = new System.Runtime.CompilerServices.ConditionalWeakTable<NLua.Lua, LuaEnv>();

        KeraLua.Lua L => env.L;

        void PushSelf() => env.translator.Push(L, this);

        /// <summary>t[key] (with metamethods).</summary>
        public TValue Get<TKey, TValue>(TKey key)
        {
            int top = L.GetTop();
            PushSelf();
            if (!L.GetMetaTable(-1))
            {
                env.translator.Push(L, key);
                L.RawGet(-2);
                var value = (TValue)env.translator.ToObject(L, -1, typeof(TValue));
                L.SetTop(top);
                return value;
            }
            L.SetTop(top);
            L.RawGetInteger(LuaRegistry.Index, env.getterRef);
            PushSelf();
            env.translator.Push(L, key);
            return (TValue)env.PCall(top, 2, new[] { typeof(TValue) })[0];
        }

        public TValue Get<TValue>(string key) => Get<string, TValue>(key);

        public void Get<TKey, TValue>(TKey key, out TValue value) => value = Get<TKey, TValue>(key);

        /// <summary>t[key] = value (with metamethods).</summary>
        public void Set<TKey, TValue>(TKey key, TValue value)
        {
            int top = L.GetTop();
            PushSelf();
            if (!L.GetMetaTable(-1))
            {
                env.translator.Push(L, key);
                env.translator.Push(L, value);
                L.RawSet(-3);
                L.SetTop(top);
                return;
            }
            L.SetTop(top);
            L.RawGetInteger(LuaRegistry.Index, env.setterRef);
            PushSelf();
            env.translator.Push(L, key);
            env.translator.Push(L, value);
            env.PCall(top, 3, Array.Empty<Type>());
        }

        /// <summary>Whether the table itself (raw) holds key.</summary>
        public bool ContainsKey<TKey>(TKey key)
        {
            PushSelf();
            env.translator.Push(L, key);
            var type = L.RawGet(-2);
            L.Pop(2);
            return type != LuaType.Nil;
        }

        /// <summary>Raw t[key] = nil. A project addition to xLua's LuaTable.</summary>
        public void Delete<TKey>(TKey key)
        {
            PushSelf();
            env.translator.Push(L, key);
            L.PushNil();
            L.RawSet(-3);
            L.Pop(1);
        }

        /// <summary>t[to] = t[from]. A project addition to xLua's LuaTable.</summary>
        public void CopyTo<TKey>(TKey from, TKey to)
        {
            Set(to, Get<TKey, object>(from));
        }

        /// <summary>Calls action for each pair whose key and value convert to TKey and TValue, over a snapshot.</summary>
        public void ForEach<TKey, TValue>(Action<TKey, TValue> action)
        {
            foreach (var pair in Snapshot(typeof(TKey), typeof(TValue)))
                action((TKey)pair.Key, (TValue)pair.Value);
        }

        /// <summary>A snapshot of the keys.</summary>
        public IEnumerable GetKeys()
        {
            var keys = new List<object>();
            foreach (var pair in Snapshot(typeof(object), null)) keys.Add(pair.Key);
            return keys;
        }

        /// <summary>A snapshot of the keys of type TKey.</summary>
        public IEnumerable<TKey> GetKeys<TKey>()
        {
            var keys = new List<TKey>();
            foreach (var pair in Snapshot(typeof(TKey), null)) keys.Add((TKey)pair.Key);
            return keys;
        }

        List<KeyValuePair<object, object>> Snapshot(Type keyType, Type valueType)
        {
            var list = new List<KeyValuePair<object, object>>();
            int top = L.GetTop();
            PushSelf();
            L.PushNil();
            while (L.Next(top + 1))
            {
                if (KeyMatches(L.Type(-2), keyType))
                {
                    var key = env.translator.ToObject(L, -2, keyType);
                    var value = valueType == null ? null : env.translator.ToObject(L, -1, valueType);
                    list.Add(new KeyValuePair<object, object>(key, value));
                }
                L.Pop(1);
            }
            L.SetTop(top);
            return list;
        }

        static bool KeyMatches(LuaType type, Type keyType)
        {
            if (keyType == typeof(object)) return true;
            if (keyType == typeof(string)) return type == LuaType.String;
            if (keyType.IsPrimitive) return type == LuaType.Number;
            if (keyType == typeof(LuaTable)) return type == LuaType.Table;
            return type == LuaType.UserData;
        }

        public void SetMetaTable(LuaTable metaTable)
        {
            PushSelf();
            env.translator.Push(L, metaTable);
            L.SetMetaTable(-2);
            L.Pop(1);
        }

        public int Length
        {
            get
            {
                PushSelf();
                var n = L.RawLen(-1);
                L.Pop(1);
                return n;
            }
        }

        /// <summary>The table as T (an interface with a registered bridge, or LuaTable/object).</summary>
        public T Cast<T>()
        {
            PushSelf();
            var o = env.translator.ToObject(L, -1, typeof(T));
            L.Pop(1);
            return (T)o;
        }
    }

    public class LuaFunction : NLua.LuaFunction
    {
        internal readonly LuaEnv env;

        internal LuaFunction(int reference, LuaEnv env) : base(reference, env.lua)
        {
            this.env = env;
        }

        public new object[] Call(params object[] args) => Invoke(args, null);

        /// <summary>Handles of the same Lua function (Equals) hash alike: by the function's address.</summary>
        public override int GetHashCode()
        {
            env.translator.Push(env.L, this);
            var p = env.L.ToPointer(-1);
            env.L.Pop(1);
            return p.GetHashCode();
        }

        /// <summary>The function as a delegate of type T.</summary>
        public T Cast<T>()
        {
            if (typeof(T).IsAssignableFrom(typeof(LuaFunction))) return (T)(object)this;
            return (T)(object)DelegateFactory.Create(this, typeof(T));
        }

        /// <summary>Calls the function; its results are converted to types (all of them as objects when types is null).</summary>
        internal object[] Invoke(object[] args, Type[] types)
        {
            var L = env.L;
            int top = L.GetTop();
            env.translator.Push(L, this);
            if (args != null)
                foreach (var a in args) env.translator.Push(L, a);
            return env.PCall(top, args?.Length ?? 0, types);
        }
    }
}
