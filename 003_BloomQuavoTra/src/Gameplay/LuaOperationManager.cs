/*
 * Runs a Lua operation chunk and registers each function in the table it returns as a global under
 * its key, skipping null entries.
 */
using Bloom.QuavoTra.Common;
using XLua;

namespace Bloom.QuavoTra.Gameplay
{
    public class LuaOperationManager : Singleton<LuaOperationManager>
    {
        /// <summary>
        /// 加载Lua运营片段到xlua
        /// </summary>
        public void LoadLuaOperation(string filePath, string operationName, byte[] chunk)
        {
            Log.Info("OperationManager.Lua", "Load lua operation {0}", operationName);
            xLuaManager.Instance.DoScript(chunk, filePath, table => table.ForEach<string, LuaFunction>((name, func) => { if (func != null) xLuaManager.Instance.SetGlobal(name, func); }), null);
        }
    }
}
