// Stand-in replacement for xLua over NLua: ObjectTranslator (value conversion between Lua and C#,
// delayed raw wraps, interface bridges), ObjectTranslatorPool and Utils, written from how 003 calls
// them. It reaches into NLua 1.7.9's internal translator by reflection, so it is tied to that version.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using KeraLua;

namespace XLua
{
    public class ObjectTranslator
    {
        static readonly Type NT = typeof(NLua.ObjectTranslator);
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        readonly LuaEnv env;
        readonly NLua.ObjectTranslator nlua;
        readonly Action<KeraLua.Lua, object> push;
        readonly Func<KeraLua.Lua, int, object> getObject;
        readonly Func<KeraLua.Lua, int, object> getRawNetObject;
        readonly Func<KeraLua.Lua, int, Type, object> getAsType;
        readonly Action<KeraLua.Lua> cleanFinalized;
        readonly Dictionary<Type, Action<IntPtr>> delayWraps = new Dictionary<Type, Action<IntPtr>>();
        internal int registeringMetatableRef = -1;

        internal ObjectTranslator(LuaEnv env)
        {
            this.env = env;
            nlua = (NLua.ObjectTranslator)typeof(NLua.Lua).GetField("_translator", Any).GetValue(env.lua);
            push = Bind<Action<KeraLua.Lua, object>>("Push");
            getObject = Bind<Func<KeraLua.Lua, int, object>>("GetObject");
            getRawNetObject = Bind<Func<KeraLua.Lua, int, object>>("GetRawNetObject");
            getAsType = Bind<Func<KeraLua.Lua, int, Type, object>>("GetAsType");
            cleanFinalized = Bind<Action<KeraLua.Lua>>("CleanFinalizedReferences");
            binder = Bind;
            ObjectTranslatorPool.Instance.Add(env.L.Handle, this);
        }

        T Bind<T>(string name) where T : Delegate
        {
            var ps = typeof(T).GetMethod("Invoke").GetParameters().Select(p => p.ParameterType).ToArray();
            return (T)Delegate.CreateDelegate(typeof(T), nlua, NT.GetMethod(name, Any, null, ps, null));
        }

        internal List<Assembly> NLuaAssemblies => (List<Assembly>)NT.GetField("assemblies", Any).GetValue(nlua);

        internal void CleanFinalized(KeraLua.Lua L) => cleanFinalized(L);

        /// <summary>The C# object of the userdata at index (internal in xLua; 003's raw wraps call it).</summary>
        public object FastGetCSObj(IntPtr L, int index)
        {
            return getRawNetObject(KeraLua.Lua.FromIntPtr(L), index);
        }

        /// <summary>The Lua value at index as type (a delegate for a function), as 003's raw wraps take their arguments.</summary>
        public object GetObject(IntPtr L, int index, Type type)
        {
            return ToObject(KeraLua.Lua.FromIntPtr(L), index, type);
        }

        /// <summary>loader runs when an object of exactly this type is first pushed; it may add raw methods through Utils.</summary>
        public void DelayWrapLoader(Type type, Action<IntPtr> loader)
        {
            delayWraps[type] = loader;
        }

        readonly Dictionary<Type, Func<int, LuaEnv, LuaBase>> bridgeCreators = new Dictionary<Type, Func<int, LuaEnv, LuaBase>>();

        /// <summary>
        /// Lets a Lua table stand in for iface: creator(reference, env) makes the bridge wherever this
        /// replacement converts a table to iface. For methods that NLua binds itself, the class declaring
        /// creator is also given to NLua when it has a constructor (NLua.LuaTable, Type[][]).
        /// </summary>
        public void AddInterfaceBridgeCreator(Type iface, Func<int, LuaEnv, LuaBase> creator)
        {
            bridgeCreators[iface] = creator;
            var cls = creator.Method.DeclaringType;
            if (cls != null && iface.IsAssignableFrom(cls) && cls.GetConstructor(new[] { typeof(NLua.LuaTable), typeof(Type[][]) }) != null)
                env.lua.RegisterLuaClassType(iface, cls);
        }

        internal void Push(KeraLua.Lua L, object o)
        {
            push(L, o);
            if (o != null && delayWraps.Count > 0) LoadWrap(L, -1, o.GetType());
        }

        /// <summary>Runs the delayed wrap loader of type (if still pending) on the metatable of the object at index.</summary>
        void LoadWrap(KeraLua.Lua L, int index, Type type)
        {
            if (!delayWraps.TryGetValue(type, out var loader)) return;
            delayWraps.Remove(type);
            if (!L.GetMetaTable(index)) return;
            registeringMetatableRef = L.Ref(LuaRegistry.Index);
            try { loader(L.Handle); }
            finally
            {
                L.Unref(LuaRegistry.Index, registeringMetatableRef);
                registeringMetatableRef = -1;
            }
        }

        // The methods table that Utils registered for each type, as a registry reference.
        internal readonly Dictionary<Type, int> wrapMethods = new Dictionary<Type, int>();

        internal readonly KeraLua.LuaFunction binder;
        readonly List<KeraLua.LuaFunction> boundMethods = new List<KeraLua.LuaFunction>();

        /// <summary>
        /// (obj, name) -> a C function that calls the public methods named name of obj's type (of the class
        /// when obj is a CS. type), if one of them takes a LuaTable/LuaFunction/LuaBase or is generic (NLua
        /// fills neither); otherwise nil, and NLua binds the member.
        /// </summary>
        int Bind(IntPtr p)
        {
            var L = KeraLua.Lua.FromIntPtr(p);
            var o = L.Type(2) == LuaType.String ? getRawNetObject(L, 1) : null;
            if (o == null) { L.PushNil(); return 1; }
            var name = L.ToString(2, false);
            // An object that NLua pushed itself gets its delayed wrap on its first member lookup.
            if (delayWraps.Count > 0) LoadWrap(L, 1, o.GetType());
            if (wrapMethods.TryGetValue(o.GetType(), out var methodsRef))
            {
                L.RawGetInteger(LuaRegistry.Index, methodsRef);
                if (L.GetField(-1, name) != LuaType.Nil) return 1;
                L.Pop(2);
            }
            bool isStatic = o.GetType().FullName == "NLua.ProxyType";
            var type = isStatic ? (Type)o.GetType().GetProperty("UnderlyingSystemType").GetValue(o) : o.GetType();
            var methods = type.GetMethods(BindingFlags.Public | BindingFlags.FlattenHierarchy | (isStatic ? BindingFlags.Static : BindingFlags.Instance))
                .Where(m => m.Name == name).ToArray();
            if (!methods.Any(m => m.IsGenericMethodDefinition || m.GetParameters().Any(x => IsOurs(x.ParameterType))))
            {
                L.PushNil();
                return 1;
            }
            KeraLua.LuaFunction f = q => CallMethod(q, methods, isStatic);
            boundMethods.Add(f);
            L.PushCFunction(f);
            return 1;
        }

        static bool IsOurs(Type t)
        {
            if (t.IsByRef) t = t.GetElementType();
            return t == typeof(LuaTable) || t == typeof(LuaFunction) || typeof(LuaBase).IsAssignableFrom(t);
        }

        int CallMethod(IntPtr p, MethodInfo[] methods, bool isStatic)
        {
            var L = KeraLua.Lua.FromIntPtr(p);
            string error;
            try
            {
                int first = isStatic ? 1 : 2;
                int n = L.GetTop() - first + 1;
                foreach (var candidate in methods)
                {
                    var m = candidate.IsGenericMethodDefinition ? MakeGeneric(L, candidate, first, n) : candidate;
                    if (m == null) continue;
                    var ps = m.GetParameters();
                    if (n > ps.Length || n < ps.Count(x => !x.IsOptional)) continue;
                    bool ok = true;
                    for (int i = 0; i < n && ok; i++) ok = Accepts(L, first + i, ps[i].ParameterType);
                    if (!ok) continue;
                    var args = new object[ps.Length];
                    for (int i = 0; i < ps.Length; i++)
                        args[i] = i < n ? ToObject(L, first + i, ps[i].ParameterType) : ps[i].HasDefaultValue ? ps[i].DefaultValue : Default(ps[i].ParameterType);
                    var result = m.Invoke(isStatic ? null : getRawNetObject(L, 1), args);
                    if (m.ReturnType == typeof(void)) return 0;
                    Push(L, result);
                    return 1;
                }
                error = "invalid arguments to " + methods[0].DeclaringType.FullName + "." + methods[0].Name;
            }
            catch (TargetInvocationException e)
            {
                error = "c# exception:" + e.InnerException;
            }
            catch (Exception e)
            {
                error = "c# exception:" + e;
            }
            L.PushString(error);
            return L.Error();
        }

        /// <summary>Infers each type argument from the Lua value passed for the first parameter of that type.</summary>
        MethodInfo MakeGeneric(KeraLua.Lua L, MethodInfo m, int first, int n)
        {
            var ps = m.GetParameters();
            var args = m.GetGenericArguments().Select(g =>
            {
                int i = Array.FindIndex(ps, x => x.ParameterType == g);
                if (i < 0 || i >= n) return null;
                switch (L.Type(first + i))
                {
                    case LuaType.Number: return L.IsInteger(first + i) ? typeof(long) : typeof(double);
                    case LuaType.String: return typeof(string);
                    case LuaType.Boolean: return typeof(bool);
                    case LuaType.Table: return typeof(LuaTable);
                    case LuaType.Function: return typeof(LuaFunction);
                    case LuaType.UserData: return getObject(L, first + i)?.GetType();
                    default: return null;
                }
            }).ToArray();
            if (args.Any(a => a == null)) return null;
            try { return m.MakeGenericMethod(args); }
            catch (ArgumentException) { return null; }
        }

        bool Accepts(KeraLua.Lua L, int index, Type type)
        {
            if (type.IsByRef) type = type.GetElementType();
            var target = Nullable.GetUnderlyingType(type) ?? type;
            switch (L.Type(index))
            {
                case LuaType.Nil: return !type.IsValueType || target != type;
                case LuaType.Number: return target.IsPrimitive && target != typeof(bool) || target.IsEnum || target == typeof(decimal) || target == typeof(object);
                case LuaType.String: return target == typeof(string) || target == typeof(object);
                case LuaType.Boolean: return target == typeof(bool) || target == typeof(object);
                case LuaType.Table: return target.IsAssignableFrom(typeof(LuaTable)) || target.IsInterface;
                case LuaType.Function: return target.IsAssignableFrom(typeof(LuaFunction)) || typeof(Delegate).IsAssignableFrom(target);
                case LuaType.UserData:
                    var o = getObject(L, index);
                    return o == null || target.IsInstanceOfType(o);
                default: return false;
            }
        }

        internal static object Default(Type type)
        {
            if (type.IsByRef) type = type.GetElementType();
            return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
        }

        /// <summary>The Lua value at index as type (object: its natural C# value; nil: default).</summary>
        internal object ToObject(KeraLua.Lua L, int index, Type type)
        {
            if (type.IsByRef) type = type.GetElementType();
            if (type == typeof(void)) return null;
            var target = Nullable.GetUnderlyingType(type) ?? type;
            switch (L.Type(index))
            {
                case LuaType.Number:
                    object num = L.IsInteger(index) ? L.ToInteger(index) : (object)L.ToNumber(index);
                    if (target.IsInstanceOfType(num)) return num;
                    if (target == typeof(string)) return Convert.ToString(num, CultureInfo.InvariantCulture);
                    if (target.IsEnum) return Enum.ToObject(target, Convert.ToInt64(num));
                    if (target.IsPrimitive || target == typeof(decimal)) return Convert.ChangeType(num, target, CultureInfo.InvariantCulture);
                    return Default(type);
                case LuaType.String:
                    var s = L.ToString(index, false);
                    if (target.IsAssignableFrom(typeof(string))) return s;
                    if (target == typeof(byte[])) return L.ToBuffer(index, false);
                    if (target.IsPrimitive && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
                        return Convert.ChangeType(d, target, CultureInfo.InvariantCulture);
                    return Default(type);
                case LuaType.Boolean:
                    return target == typeof(bool) || target == typeof(object) ? L.ToBoolean(index) : Default(type);
                case LuaType.Table:
                    if (target.IsAssignableFrom(typeof(LuaTable))) return new LuaTable(Ref(L, index), env);
                    if (bridgeCreators.TryGetValue(target, out var creator)) return creator(Ref(L, index), env);
                    if (target.IsInterface) return getAsType(L, index, target);
                    return Default(type);
                case LuaType.Function:
                    if (target.IsAssignableFrom(typeof(LuaFunction))) return new LuaFunction(Ref(L, index), env);
                    if (typeof(Delegate).IsAssignableFrom(target)) return DelegateFactory.Create(new LuaFunction(Ref(L, index), env), target);
                    return Default(type);
                case LuaType.UserData:
                case LuaType.LightUserData:
                    var obj = getObject(L, index);
                    if (obj == null || target.IsInstanceOfType(obj)) return obj;
                    if (obj is IConvertible && (target.IsPrimitive || target == typeof(string))) return Convert.ChangeType(obj, target, CultureInfo.InvariantCulture);
                    return Default(type);
                default:
                    return Default(type);
            }
        }

        int Ref(KeraLua.Lua L, int index)
        {
            cleanFinalized(L);
            L.PushCopy(index);
            return L.Ref(LuaRegistry.Index);
        }

        internal LuaException ErrorToException(KeraLua.Lua L, int index)
        {
            var obj = getObject(L, index);
            if (obj is Exception e) return new LuaException(e.Message, e);
            return new LuaException(L.Type(index) == LuaType.String ? L.ToString(index, false) : Convert.ToString(obj, CultureInfo.InvariantCulture));
        }
    }

    public class ObjectTranslatorPool
    {
        public static ObjectTranslatorPool Instance { get; } = new ObjectTranslatorPool();

        readonly Dictionary<IntPtr, ObjectTranslator> translators = new Dictionary<IntPtr, ObjectTranslator>();

        internal void Add(IntPtr L, ObjectTranslator translator) { lock (translators) translators[L] = translator; }

        internal void Remove(IntPtr L) { lock (translators) translators.Remove(L); }

        /// <summary>The translator of the env that L (its main state or one of its coroutines) belongs to.</summary>
        public ObjectTranslator Find(IntPtr L)
        {
            lock (translators)
            {
                if (translators.TryGetValue(L, out var t)) return t;
                translators.TryGetValue(KeraLua.Lua.FromIntPtr(L).MainThread.Handle, out t);
                return t;
            }
        }
    }

    public static class Utils
    {
        // Raw C functions must stay reachable as long as Lua may call them.
        static readonly List<KeraLua.LuaFunction> pinned = new List<KeraLua.LuaFunction>();

        /// <summary>Pushes 4 tables: meta (-4), methods (-3), getters (-2), setters (-1).</summary>
        public static void BeginObjectRegister(Type type, IntPtr L, ObjectTranslator translator, int meta_count, int method_count, int getter_count, int setter_count)
        {
            // type and translator are ignored, and the counts only size the four new tables.
            // Unlike xLua, no metatable for type is created or looked up here.
            var l = KeraLua.Lua.FromIntPtr(L);
            l.CreateTable(0, meta_count);
            l.CreateTable(0, method_count);
            l.CreateTable(0, getter_count);
            l.CreateTable(0, setter_count);
        }

        public static void RegisterFunc(IntPtr L, int idx, string name, LuaDLL.lua_CSFunction func)
        {
            var l = KeraLua.Lua.FromIntPtr(L);
            KeraLua.LuaFunction f = p => LuaDLL.Lua.RaisePendingError(p, func(p));
            lock (pinned) pinned.Add(f);
            l.PushString(name);
            l.PushCFunction(f);
            l.RawSet(idx < 0 ? idx - 2 : idx);
        }

        /// <summary>Puts the registered methods in front of the type's NLua members and pops the 4 tables.</summary>
        public static void EndObjectRegister(Type type, IntPtr L, ObjectTranslator translator, LuaDLL.lua_CSFunction csIndexer,
            LuaDLL.lua_CSFunction csNewIndexer, Type base_type, LuaDLL.lua_CSFunction arrayIndexer, LuaDLL.lua_CSFunction arrayNewIndexer)
        {
            var l = KeraLua.Lua.FromIntPtr(L);
            // Only the methods table at -3 is kept, and only while LoadWrap runs a delayed loader;
            // otherwise nothing at all is kept. The meta, getter and setter tables, csIndexer,
            // csNewIndexer, base_type and both array indexers are dropped or ignored. So, unlike
            // xLua, metamethods, fields and properties registered through these calls have no
            // effect, and NLua's own binding answers those lookups.
            if (translator.registeringMetatableRef >= 0)
            {
                l.PushCopy(-3);
                translator.wrapMethods[type] = l.Ref(LuaRegistry.Index);
                l.GetField(LuaRegistry.Index, "xlua_chain_index");
                l.RawGetInteger(LuaRegistry.Index, translator.registeringMetatableRef);
                l.PushCopy(-5);
                l.Call(2, 0);
            }
            l.Pop(4);
        }
    }

    /// <summary>C# delegates of any shape over a Lua function: arguments in, return value and ref/out values from its results.</summary>
    static class DelegateFactory
    {
        static readonly MethodInfo invoke = typeof(LuaFunction).GetMethod(nameof(LuaFunction.Invoke), BindingFlags.Instance | BindingFlags.NonPublic);

        static readonly Dictionary<Type, Func<LuaFunction, Delegate>> makers = new Dictionary<Type, Func<LuaFunction, Delegate>>();

        internal static Delegate Create(LuaFunction function, Type delegateType)
        {
            Func<LuaFunction, Delegate> maker;
            lock (makers)
                if (!makers.TryGetValue(delegateType, out maker))
                    makers[delegateType] = maker = Maker(delegateType);
            return maker(function);
        }

        /// <summary>Compiled once per delegate type: function => (args) => convert(function.Invoke(args, types)).</summary>
        static Func<LuaFunction, Delegate> Maker(Type delegateType)
        {
            var function = Expression.Parameter(typeof(LuaFunction), "function");
            var method = delegateType.GetMethod("Invoke");
            var ps = method.GetParameters();
            var parameters = ps.Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
            var args = ps.Where(p => !(p.IsOut && !p.IsIn)).Select(p => (Expression)Expression.Convert(parameters[p.Position], typeof(object)));
            var byRef = ps.Where(p => p.ParameterType.IsByRef).ToArray();
            var types = new List<Type>();
            if (method.ReturnType != typeof(void)) types.Add(method.ReturnType);
            types.AddRange(byRef.Select(p => p.ParameterType.GetElementType()));

            var results = Expression.Variable(typeof(object[]), "results");
            var body = new List<Expression>
            {
                Expression.Assign(results, Expression.Call(function, invoke,
                    Expression.NewArrayInit(typeof(object), args), Expression.Constant(types.ToArray())))
            };
            int k = method.ReturnType != typeof(void) ? 1 : 0;
            foreach (var p in byRef)
                body.Add(Expression.Assign(parameters[p.Position], Expression.Convert(Expression.ArrayIndex(results, Expression.Constant(k++)), p.ParameterType.GetElementType())));
            if (method.ReturnType != typeof(void))
                body.Add(Expression.Convert(Expression.ArrayIndex(results, Expression.Constant(0)), method.ReturnType));
            else
                body.Add(Expression.Empty());
            var inner = Expression.Lambda(delegateType, Expression.Block(new[] { results }, body), parameters);
            return Expression.Lambda<Func<LuaFunction, Delegate>>(inner, function).Compile();
        }
    }
}
