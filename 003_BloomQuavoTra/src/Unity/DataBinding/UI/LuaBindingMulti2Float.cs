/*
 * Concrete LuaBindingCalculator whose Lua script produces a float result.
 */
using UnityEngine;
using UnityEngine.UI;
using Bloom.QuavoTra.Common;
using XLua;
using Bloom.QuavoTra.Unity.UI.Layout;

namespace Bloom.QuavoTra.Unity.DataBinding.UI
{
  public class LuaBindingMulti2Float : LuaBindingCalculator<float>
  {

  }
}
