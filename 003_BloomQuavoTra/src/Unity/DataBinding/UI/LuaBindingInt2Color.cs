/*
 * Gives LuaBindingConverter a concrete int-to-Color form, run at script execution order 20.
 */
using UnityEngine;
using UnityEngine.UI;
using Bloom.QuavoTra.Common;
using XLua;
using Bloom.QuavoTra.Unity.UI.Layout;

namespace Bloom.QuavoTra.Unity.DataBinding.UI
{
  [UnityEngine.DefaultExecutionOrder(20)]
  public class LuaBindingInt2Color : LuaBindingConverter<int, UnityEngine.Color>
  {

  }
}
