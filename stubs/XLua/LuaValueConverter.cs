// Stand-in replacement for xLua over NLua: xLua's own enums and delegates, moved here from 003 so that 003 and LuaDLL share one LuaTypes.
using System;
using UnityEngine;
using UnityEngine.Serialization;
using XLua;
using Object = UnityEngine.Object;

namespace XLua
{
    /// <summary>
    /// L is the Lua state and idx is a stack index.
    /// </summary>
    public delegate object ObjectCast(IntPtr L, int idx, object target);
    public delegate bool ObjectCheck(IntPtr L, int idx);

    public interface RawObject
    {
        object Target { get; }
    }
    
    /// <summary>
    /// These values follow Lua's C API type codes and are not in order. Never renumber them.
    /// LUA_TNONE marks an invalid stack index.
    /// </summary>
    public enum LuaTypes
    {
        LUA_TNONE = -1,
        LUA_TNIL = 0,
        LUA_TNUMBER = 3,
        LUA_TSTRING = 4,
        LUA_TBOOLEAN = 1,
        LUA_TTABLE = 5,
        LUA_TFUNCTION = 6,
        LUA_TUSERDATA = 7,
        LUA_TTHREAD = 8,
        LUA_TLIGHTUSERDATA = 2
    }
    
    /// <summary>
    /// These values match Lua's lua_gc option codes.
    /// </summary>
    public enum LuaGCOptions
    {
        LUA_GCSTOP = 0,
        LUA_GCRESTART = 1,
        LUA_GCCOLLECT = 2,
        LUA_GCCOUNT = 3,
        LUA_GCCOUNTB = 4,
        LUA_GCSTEP = 5,
        LUA_GCSETPAUSE = 6,
        LUA_GCSETSTEPMUL = 7,
    }
    public enum LuaThreadStatus
    {
        LUA_RESUME_ERROR = -1,
        /// <summary>
        /// LUA_OK through LUA_ERRERR match Lua's status codes.
        /// </summary>
        LUA_OK = 0,
        LUA_YIELD = 1,
        LUA_ERRRUN = 2,
        LUA_ERRSYNTAX = 3,
        LUA_ERRMEM = 4,
        LUA_ERRERR = 5,
    }
    
    public enum GenFlag
    {
        No = 0,
        [Obsolete("use GCOptimizeAttribute instead")]
        GCOptimize = 1,
    }

    public enum LazyMemberTypes
    {
        Method = 0,
        FieldGet = 1,
        FieldSet = 2,
        PropertyGet = 3,
        PropertySet = 4,
        Event = 5,
    }
    
    [Flags]
    public enum OptimizeFlag
    {
        Default = 0,
        PackAsTable = 1,
    }
    
    /// <summary>
    /// The flags combine bitwise, so IgnoreProperty | Inline is 20. Stateless, 0, means no flags.
    /// </summary>
    [Flags]
    public enum HotfixFlag
    {
        Stateless = 0,
        [Obsolete("use xlua.util.state instead!", true)]
        Stateful = 1,
        ValueTypeBoxing = 2,
        IgnoreProperty = 4,
        IgnoreNotPublic = 8,
        Inline = 16,
        IntKey = 32,
        AdaptByDelegate = 64,
        IgnoreCompilerGenerated = 128,
        NoBaseProxy = 256,
    }
}

namespace XLua.LuaDLL
{
    /// <summary>
    /// Following Lua's convention, it returns how many results were pushed.
    /// </summary>
    public delegate int lua_CSFunction(IntPtr L);
}

namespace XLua.TemplateEngine
{
    public enum TokenType
    {
        Code,
        Eval,
        Text,
    }
}
