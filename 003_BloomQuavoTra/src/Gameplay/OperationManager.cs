/*
 * Loads Lua operation chunks into globals and handles run_lua messages, which execute a script and
 * report any exception back to the online server.
 */
using System;
using System.Buffers;
using System.Runtime.Versioning;
using Bloom.QuavoTra.Common;
using MessagePack;
using MessagePack.Formatters;
using XLua;
using LuaDLL = XLua.LuaDLL.Lua;

namespace Bloom.QuavoTra.Gameplay
{
    internal class OperationManager
    {
        /// <summary>
        /// 加载Lua运营片段到xlua
        /// </summary>
        public void LoadLuaOperation(string filePath, string operationName, byte[] chunk)
        {
            Log.Info("OperationManager.Lua", "Load lua operation {0}", operationName);
            // There is no null check here, so every entry of the returned table goes to SetGlobal.
            xLuaManager.Instance.DoScript(chunk, filePath, table => table.ForEach<string, LuaFunction>((name, func) => xLuaManager.Instance.SetGlobal(name, func)), null);
        }
    }

    [MessageName("run_lua")]
    [MessagePackObject]
    public struct RunLua : IAutoProcessMessage
    {
        [Key(0)] public string Name;
        [Key(1)] public string Script;

        /// <summary>
        /// Runs Script with Name as its chunk name. A failure is sent back as a NamedCommand
        /// carrying the exception text instead of being thrown.
        /// </summary>
        public void Process()
        {
            try
            {
                xLuaManager.Instance.DoScript(Script, Name);
            }
            catch (Exception e0)
            {
                OnlineServer.Game.SendCommand(new NamedCommand { Msg = e0.ToString() });
            }
        }

        [MessagePackObject]
        public struct NamedCommand : OnlineServer.INamedCommand
        {
            [Key(0)] public string Msg;

            [IgnoreMember]
            public string Name => "";
        }
    }
}
