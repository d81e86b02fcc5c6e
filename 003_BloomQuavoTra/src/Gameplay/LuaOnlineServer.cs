/*
 * Exposes an OnlineServer to Lua as a global table whose request and command functions pack Lua
 * arguments into MessagePack and hand them to the server. BindLua runs a built-in script against a
 * new LuaOnlineServer, and the script's functions call back into SendCommand and SendRequest,
 * which xLua binds through XluaRegister. Those callbacks wrap the live Lua stack in a LuaCommand.
 * Its formatter walks the stack values from index 3 upward, so serializing must happen while that
 * call is still running.
 */
using System;
using System.Buffers;
using Bloom.QuavoTra.Common;
using MessagePack;
using MessagePack.Formatters;
using XLua;
using LuaDLL = XLua.LuaDLL.Lua;

namespace Bloom.QuavoTra.Gameplay
{
    public class LuaOnlineServer
    {
        private static byte[] __builtinScript__;
        /// <summary>
        /// The script is encoded once on first use and then cached in __builtinScript__. Its
        /// request suspends the caller through util.async_to_sync, with the callback as parameter
        /// 1, and resumes with the reply or with false on timeout. Its command sends without
        /// waiting and always returns true.
        /// </summary>
        private static byte[] __BuiltinScript__ => __builtinScript__ ?? (__builtinScript__ = System.Text.Encoding.UTF8.GetBytes(@"
local util = require 'xlua.util'

local raw_module = ScriptContext
local module = {}

function request_async(callback, name, ...)
    local function on_timeout()
        callback(false)
    end

    local function on_success(result)
        callback(result)
    end

    raw_module:SendRequest(name, {...}, on_success, on_timeout)
end

function module.request(...)
    return util.async_to_sync(request_async, 1)(...)
end

module.command = function(name, ...)
    raw_module:SendCommand(name, {...})
    return true
end

return module
"));

        /// <summary>
        /// Receives every SendCommand and SendRequest made from the bound Lua table.
        /// </summary>
        private OnlineServer server;

        [DoNotGen]
        public static void BindLua(string name, OnlineServer server)
        {
            // The script's ScriptContext must resolve to this instance, because the registered
            // methods cast their self argument to LuaOnlineServer. The chunk returns the module
            // table, which is published as a global under name.
            var lua = new LuaOnlineServer { server = server };
            var table = xLuaManager.Instance.LoadString(__BuiltinScript__, SourceCode.__FILE_NAME__(), lua).Cast<Func<LuaTable>>()();
            xLuaManager.Instance.SetGlobal(name, table);
        }

        /// <summary>
        /// Holds only a name and a Lua state pointer, and the payload stays on the Lua stack until
        /// the formatter reads it, so a LuaCommand is meaningful only during the callback that
        /// built it.
        /// </summary>
        [MessagePackFormatter(typeof(LuaCommandFormatter))]
        public struct LuaCommand : OnlineServer.INamedCommand
        {
            public string Name { get; private set; }
            public IntPtr L { get; private set; }

            public LuaCommand(string name, IntPtr L)
            {
                Name = name;
                this.L = L;
            }

            private class LuaCommandFormatter : IMessagePackFormatter<LuaCommand>
            {
                /// <summary>
                /// Writes one Lua value at an absolute index. Recursion passes lua_gettop rather
                /// than -1 because pushing a key or value would shift relative indexes. Nil,
                /// functions, userdata and any other type throw ArgumentException, which aborts the
                /// whole message.
                /// </summary>
                private static void Serialize(ref MessagePackWriter writer, IntPtr L, int index)
                {
                    switch (LuaDLL.lua_type(L, index))
                    {
                        case LuaTypes.LUA_TBOOLEAN:
                            writer.Write(LuaDLL.lua_toboolean(L, index));
                            break;
                        case LuaTypes.LUA_TNUMBER:
                            // Lua integers go out as int64 and every other number as a double, so
                            // 3 stays an integer while 3.0 and 0.5 are written as floats.
                            if (LuaDLL.lua_isinteger(L, index))
                                writer.Write(LuaDLL.lua_toint64(L, index));
                            else
                                writer.Write(LuaDLL.lua_tonumber(L, index));
                            break;
                        case LuaTypes.LUA_TSTRING:
                            writer.Write(LuaDLL.lua_tostring(L, index));
                            break;
                        case LuaTypes.LUA_TTABLE:
                            // The first pass only counts string keys. lua_next leaves the key at
                            // -2 and the value at -1, and popping just the value keeps the key for
                            // the next step.
                            var mapCounter = 0;
                            LuaDLL.lua_pushnil(L);
                            while (LuaDLL.lua_next(L, index) != 0)
                            {
                                if (LuaDLL.lua_type(L, -2) == LuaTypes.LUA_TSTRING)
                                    mapCounter++;
                                LuaDLL.lua_pop(L, 1);
                            }

                            // Any string key makes the table a map of only its string-keyed
                            // entries, so {10, x = 1} is written as {x: 1}.
                            if (mapCounter > 0)
                            {
                                writer.WriteMapHeader(mapCounter);
                                LuaDLL.lua_pushnil(L);
                                while (LuaDLL.lua_next(L, index) != 0)
                                {
                                    if (LuaDLL.lua_type(L, -2) == LuaTypes.LUA_TSTRING)
                                    {
                                        writer.Write(LuaDLL.lua_tostring(L, -2));
                                        Serialize(ref writer, L, LuaDLL.lua_gettop(L));
                                    }
                                    LuaDLL.lua_pop(L, 1);
                                }
                            }
                            else
                            {
                                // Otherwise the table is written as an array of slots 1..length
                                // read with rawget, so {10, 20} becomes [10, 20] and an empty
                                // table becomes an empty array.
                                var count = LuaDLL.xlua_objlen(L, index);
                                writer.WriteArrayHeader(count);
                                for (var l = 1; l <= count; l++)
                                {
                                    LuaDLL.lua_pushnumber(L, l);
                                    LuaDLL.lua_rawget(L, index);
                                    Serialize(ref writer, L, LuaDLL.lua_gettop(L));
                                    LuaDLL.lua_pop(L, 1);
                                }
                            }
                            break;
                        default:
                            var type = LuaDLL.lua_type(L, index);
                            throw new ArgumentException($"invalid message parameter type:{type}");
                    }
                }

                public void Serialize(ref MessagePackWriter writer, LuaCommand command, MessagePackSerializerOptions options)
                {
                    // Arguments start at 3 because slot 1 is the LuaOnlineServer and slot 2 is the
                    // name. Each remaining slot becomes one top-level value with no enclosing
                    // header.
                    var top = LuaDLL.lua_gettop(command.L);
                    for (var i = 3; i <= top; i++)
                        Serialize(ref writer, command.L, i);
                }

                public LuaCommand Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
                {
                    // Commands are outbound only, so reading one back always throws.
                    throw new InvalidCastException();
                }
            }
        }

        public LuaOnlineServer() { }

        /// <summary>
        /// Bound as SendCommand, it expects self and name, with the argument table at 3 as
        /// module.command passes it. A non-string name becomes null. luaL_error raises a Lua error,
        /// so neither error return comes back normally.
        /// </summary>
        [MonoPInvokeCallback(typeof(XLua.LuaDLL.lua_CSFunction))]
        private static int _m_SendCommand(IntPtr L)
        {
            try
            {
                var translator = ObjectTranslatorPool.Instance.Find(L);
                var lua = (LuaOnlineServer)translator.FastGetCSObj(L, 1);
                if (LuaDLL.lua_gettop(L) >= 2)
                {
                    string name = null;
                    if (LuaDLL.lua_type(L, 2) == LuaTypes.LUA_TSTRING)
                        name = LuaDLL.lua_tostring(L, 2);
                    var command = new LuaCommand(name, L);
                    // A bad argument throws here, before any of the frame is written.
                    MessagePackSerializer.Serialize(new ArrayBufferWriter<byte>(), command);
                    lua.server.SendCommand<LuaCommand>(command);
                    return 0;
                }
            }
            catch (Exception e0)
            {
                return LuaDLL.luaL_error(L, "c# exception:" + e0);
            }
            return LuaDLL.luaL_error(L, "invalid arguments to Bloom.QuavoTra.Gameplay.LuaOnlineServer.SendCommand!");
        }

        /// <summary>
        /// Bound as SendRequest, it expects self, name, argument table, success callback and
        /// timeout callback.
        /// </summary>
        [MonoPInvokeCallback(typeof(XLua.LuaDLL.lua_CSFunction))]
        private static int _m_SendRequest(IntPtr L)
        {
            try
            {
                var translator = ObjectTranslatorPool.Instance.Find(L);
                var lua = (LuaOnlineServer)translator.FastGetCSObj(L, 1);
                if (LuaDLL.lua_gettop(L) >= 5)
                {
                    string name = null;
                    if (LuaDLL.lua_type(L, 2) == LuaTypes.LUA_TSTRING)
                        name = LuaDLL.lua_tostring(L, 2);
                    // The callbacks at 4 and 5 must be read before lua_settop drops them from the
                    // stack.
                    var success = (Action<object>)translator.GetObject(L, 4, typeof(Action<object>));
                    var timeout = (Action)translator.GetObject(L, 5, typeof(Action));
                    // The arguments table at 3 is the whole request.
                    LuaDLL.lua_settop(L, 3);
                    var command = new LuaCommand(name, L);
                    // Serializing here turns a bad argument into a Lua error before the request is
                    // sent.
                    MessagePackSerializer.Serialize(new ArrayBufferWriter<byte>(), command);
                    lua.server.SendRequest<LuaCommand, object>(command, success, timeout);
                    return 0;
                }
            }
            catch (Exception e0)
            {
                return LuaDLL.luaL_error(L, "c# exception:" + e0);
            }
            return LuaDLL.luaL_error(L, "invalid arguments to Bloom.QuavoTra.Gameplay.LuaOnlineServer.SendRequest!");
        }

        private static System.Action<IBufferWriter<byte>, LuaCommand> CommandSerializer;
        private static System.Action<IBufferWriter<byte>, OnlineServer.Request<LuaCommand>> RequestSerializer;

        #region Register

        /// <summary>
        /// Builds the method table for LuaOnlineServer objects with two methods and no fields or
        /// metamethods, so Lua can call SendCommand and SendRequest on the instance.
        /// </summary>
        private static void XluaRegister(IntPtr L)
        {
            var translator = ObjectTranslatorPool.Instance.Find(L);
            var type = typeof(LuaOnlineServer);

            Utils.BeginObjectRegister(type, L, translator, 0, 2, 0, 0);
            Utils.RegisterFunc(L, -3, "SendCommand", _m_SendCommand);
            Utils.RegisterFunc(L, -3, "SendRequest", _m_SendRequest);
            Utils.EndObjectRegister(type, L, translator, null, null, null, null, null);
        }

        public class XLuaIniterRegister
        {
            // ReSharper disable once UnusedMember.Local
            private static void Init(LuaEnv luaenv, ObjectTranslator translator)
            {
                // Registration is deferred, so XluaRegister runs only when xLua first needs the
                // wrapper for LuaOnlineServer.
                translator.DelayWrapLoader(typeof(LuaOnlineServer), XluaRegister);
            }

            static XLuaIniterRegister()
            {
                LuaEnv.AddIniter(Init);
            }
        }

        #endregion
    }
}
