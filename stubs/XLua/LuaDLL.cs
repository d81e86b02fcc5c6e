// Stand-in replacement for xLua over NLua: XLua.LuaDLL.Lua, the Lua 5.4 C functions that 003's raw
// wraps (LuaOnlineServer) call, imported from KeraLua's native lua54.
using System;
using System.Runtime.InteropServices;

namespace XLua.LuaDLL
{
    public static class Lua
    {
        const string DLL = "lua54";

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, EntryPoint = "lua_type")]
        static extern int lua_type_(IntPtr L, int index);
        public static LuaTypes lua_type(IntPtr L, int index) => (LuaTypes)lua_type_(L, index);

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, EntryPoint = "lua_toboolean")]
        static extern int lua_toboolean_(IntPtr L, int index);
        public static bool lua_toboolean(IntPtr L, int index) => lua_toboolean_(L, index) != 0;

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, EntryPoint = "lua_isinteger")]
        static extern int lua_isinteger_(IntPtr L, int index);
        public static bool lua_isinteger(IntPtr L, int index) => lua_isinteger_(L, index) != 0;

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern long lua_tointegerx(IntPtr L, int index, IntPtr isnum);
        public static long lua_toint64(IntPtr L, int index) => lua_tointegerx(L, index, IntPtr.Zero);

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern double lua_tonumberx(IntPtr L, int index, IntPtr isnum);
        public static double lua_tonumber(IntPtr L, int index) => lua_tonumberx(L, index, IntPtr.Zero);

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr lua_tolstring(IntPtr L, int index, out UIntPtr len);
        /// <summary>Like Lua's: a number at index is turned into a string in place.</summary>
        public static string lua_tostring(IntPtr L, int index)
        {
            var p = lua_tolstring(L, index, out var len);
            return p == IntPtr.Zero ? null : Marshal.PtrToStringUTF8(p, (int)len);
        }

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern void lua_pushnil(IntPtr L);

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern int lua_next(IntPtr L, int index);

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, EntryPoint = "lua_isstring")]
        static extern int lua_isstring_(IntPtr L, int index);
        public static bool lua_isstring(IntPtr L, int index) => lua_isstring_(L, index) != 0;

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern void lua_settop(IntPtr L, int index);
        public static void lua_pop(IntPtr L, int n) => lua_settop(L, -n - 1);

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern int lua_gettop(IntPtr L);

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern ulong lua_rawlen(IntPtr L, int index);
        public static int xlua_objlen(IntPtr L, int index) => (int)lua_rawlen(L, index);

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern void lua_pushnumber(IntPtr L, double number);

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern int lua_rawget(IntPtr L, int index);

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern int lua_error(IntPtr L);

        [ThreadStatic] static bool errorPending;

        /// <summary>
        /// Raises a Lua error with message once the raw callback (registered through Utils.RegisterFunc)
        /// has returned: a longjmp from here would leave a catch block (where xLua's wraps call it)
        /// unfinished, which breaks CoreCLR's exception handling.
        /// </summary>
        public static int luaL_error(IntPtr L, string message)
        {
            KeraLua.Lua.FromIntPtr(L).PushString(message);
            errorPending = true;
            return 1;
        }

        /// <summary>The tail of a raw callback: raises the error that luaL_error left, if any.</summary>
        internal static int RaisePendingError(IntPtr L, int results)
        {
            if (!errorPending) return results;
            errorPending = false;
            return lua_error(L);
        }
    }
}
