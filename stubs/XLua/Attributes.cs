// Stand-in replacement for xLua over NLua: the attributes 003 puts on its code (markers only: NLua
// binds by reflection) and LuaException, the error that Lua code raised.
using System;

namespace XLua
{
    [AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
    public class CSharpCallLuaAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
    public class LuaCallCSharpAttribute : Attribute
    {
        public GenFlag Flag { get; }
        public LuaCallCSharpAttribute(GenFlag flag = GenFlag.No) { Flag = flag; }
    }

    [AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
    public class ReflectionUseAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
    public class DoNotGenAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method)]
    public class MonoPInvokeCallbackAttribute : Attribute
    {
        public MonoPInvokeCallbackAttribute(Type type) { }
    }

    public class LuaException : Exception
    {
        public LuaException(string message) : base(message) { }
        public LuaException(string message, Exception inner) : base(message, inner) { }
    }
}
