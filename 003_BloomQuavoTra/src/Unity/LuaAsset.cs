/*
 * A ScriptableObject that pairs a Lua TextAsset with its path; LuaBehaviour stores the compiled
 * chunk in function.
 */
using DG.Tweening;
using DG.Tweening.Core;
using DG.Tweening.Plugins.Options;
using UnityEngine;
using UnityEngine.AI;
using Bloom.QuavoTra.Common;
using XLua;
using UnityEngine.Serialization;
namespace Bloom.QuavoTra.Unity
{
  public class LuaAsset : ScriptableObject
  {
    public string assetPath;
    public TextAsset asset;
    public LuaFunction function;
  }
}
