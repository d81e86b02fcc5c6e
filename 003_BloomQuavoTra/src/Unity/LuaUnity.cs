/*
 * Before the first scene loads, this publishes UIManager and TipManager as Lua globals and runs a
 * built-in chunk that defines the global Current.
 */
using DG.Tweening;
using DG.Tweening.Core;
using DG.Tweening.Plugins.Options;
using UnityEngine;
using UnityEngine.AI;
using Bloom.QuavoTra.Common;
using XLua;
using System.Text;
using UnityEngine.UI;
using Bloom.QuavoTra.Unity.DataBinding;
using Bloom.QuavoTra.Unity.DataBinding.UI;
using Bloom.QuavoTra.Unity.UI.Layout;
using Bloom.QuavoTra.Unity.UI.Extension;
using Bloom.QuavoTra.Unity.Pool;
namespace Bloom.QuavoTra.Unity
{
  public class LuaUnity
  {
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Init()
    {
      xLuaManager.Instance.SetGlobal("UIManager", SingletonComponent<UIManager>.Instance);
      xLuaManager.Instance.SetGlobal("TipManager", SingletonComponent<TipGameObjectManager>.Instance);

      xLuaManager.Instance.DoScript(__BuiltinScript__, SourceCode.__FILE_NAME__());
    }

    /// <summary>
    /// Current answers a string key using the gameObject found in the calling function's
    /// environment. It walks up through each BindingContext ancestor, asks BindingHelper for the
    /// key's path depth there, and returns that context's Lua table at the first depth above zero,
    /// or nil otherwise. Because current itself stays empty, __index runs on every read, so each
    /// Current.x repeats the search.
    /// </summary>
    private static readonly byte[] __BuiltinScript__ = System.Text.Encoding.UTF8.GetBytes(@"
    local BindingHelper = CS.Bloom.QuavoTra.Unity.DataBinding.BindingHelper.Instance
    local BCType = typeof(CS.Bloom.QuavoTra.Unity.DataBinding.BindingContext)
    local current = {}
    setmetatable (current, {
        __index = function(t, key)
            if not (type(key) == 'string') then
                return nil
            end

            local gameObject = getfenv(2).gameObject
            while gameObject do
                local bc = gameObject:GetComponentInParent(BCType)
                if bc then
                    gameObject = bc.gameObject

                    local depth = BindingHelper:GetContextCurrentPathDepth(bc, key)
                    if depth > 0 then
                        return gameObject:GetBindContextLuaTable(depth)
                    end
                    gameObject = gameObject.transform.parent and gameObject.transform.parent.gameObject
                else
                    gameObject = nil
                end
            end

            return nil
        end
    })
    _G['Current'] = current
");
  }
}
