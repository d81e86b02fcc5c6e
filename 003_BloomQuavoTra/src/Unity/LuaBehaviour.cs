/*
 * Runs a Lua script asset as a MonoBehaviour. Each instance compiles the asset into its own
 * environment table, exposes itself as self and each injection by name, and runs the chunk. It
 * then forwards Unity lifecycle calls to the awake, start, onenable, ondisable, ondestroy and
 * update functions the chunk defined. Bound values arrive through SetScriptVar, which writes the
 * variable and calls onsetvar.
 */
using UnityEngine;
using Bloom.QuavoTra.Common;
using XLua;
using System.Text;
using System.Collections.Generic;
using Bloom.QuavoTra.Unity.DataBinding;
using System;

namespace Bloom.QuavoTra.Unity
{
  [DefaultExecutionOrder(17)]
  [LuaCallCSharp(GenFlag.No)]
  [BindingTargetData(typeof(Bloom.QuavoTra.Unity.DataBinding.UI.BindingTargetLuaCalculator))]
  public class LuaBehaviour : MonoBehaviour, IBindingTarget<int>, IBindingTarget<float>, IBindingTarget<string>, IBindingTarget<bool>, Bloom.QuavoTra.Unity.DataBinding.UI.ILuaBindingCalculator
  {
    [System.Serializable]
    public class Injection
    {
      public string name;
      public GameObject value;
    }

    [UnityEngine.HideInInspector]
    [UnityEngine.SerializeField]
    System.Collections.Generic.List<UnityEngine.Component> varSources;

    public System.Collections.Generic.List<UnityEngine.Component> VarSources
    {
      get
      {
        return varSources;
      }
      set
      {
        varSources = value;
      }
    }

    public LuaAsset luaScript;
    public Injection[] injections;

    System.Action luaStart, luaOnEnable, luaOnDisable, luaOnDestroy;
    System.Action<string> luaOnSetVar;
    System.Action asyncLuaUpdate;

    LuaTable scriptEnv;

    LuaFunction scriptFunc
    {
      get
      {
        return luaScript.function;
      }
      set
      {
        luaScript.function = value;
      }
    }


    static System.Func<LuaFunction, System.Action, System.Action> asyncConverter = null;

    /// <summary>
    /// The chunk returns a factory. The function it builds runs sync_func inside a coroutine under
    /// xpcall, logs any error with a traceback, and calls callback when it ends, including after an
    /// error.
    /// </summary>
    private static readonly byte[] __BuiltinScript__ = System.Text.Encoding.UTF8.GetBytes(@"
local util = require 'xlua.util'

local log_error = CS.Bloom.QuavoTra.Common.Log.Error
return function(sync_func, callback)
    local sync_callback_func = function()
        xpcall(sync_func, function (err)
            log_error(err .. '\n' .. debug.traceback())
        end)
        callback()
    end
    return util.coroutine_call(sync_callback_func)
end
");

    /// <summary>
    /// Compiles the wrapper factory once for all instances; every later call returns at once.
    /// </summary>
    static void Init()
    {
      if (asyncConverter != null) return;

      asyncConverter = xLuaManager.Instance.LoadString<System.Func<System.Func<LuaFunction, System.Action, System.Action>>>(__BuiltinScript__, SourceCode.__FILE_NAME__()).Invoke();
    }

    void Awake()
    {
      Init();

      // Without a script the component destroys itself, and Awake stops before any table is made.
      if (luaScript == null)
      {
        UnityEngine.Object.Destroy(this);
        return;
      }

      scriptEnv = xLuaManager.Instance.NewScriptTable(this.gameObject);

      // luaScript.function lives on the shared asset, so each instance using the same asset
      // overwrites it with its own compiled chunk.
      scriptFunc = xLuaManager.Instance.LoadString<LuaFunction>(luaScript.asset.bytes, luaScript.assetPath, scriptEnv);

      // self and the injections are set before the chunk runs, so its top-level code can already
      // use them.
      scriptEnv.Set("self", this);
      foreach (var injection in injections)
      {
        scriptEnv.Set(injection.name, injection.value);
      }
      scriptFunc.Call();

      var awake = scriptEnv.Get<System.Action>("awake");

      // Hooks are read only once, here; a name the script never defines stays null and is skipped.
      // Unity calls Awake before OnEnable, so onenable is ready in time.
      scriptEnv.Get("start", out luaStart);
      scriptEnv.Get("onenable", out luaOnEnable);
      scriptEnv.Get("ondisable", out luaOnDisable);
      scriptEnv.Get("ondestroy", out luaOnDestroy);
      scriptEnv.Get("onsetvar", out luaOnSetVar);

      var luaUpdate = scriptEnv.Get<LuaFunction>("update");
      if (luaUpdate != null)
      {
        asyncLuaUpdate = asyncConverter.Invoke(luaUpdate, LuaUpdateCallback);
      }

      awake?.Invoke();
    }

    void Start()
    {
      luaStart?.Invoke();
    }

    private void OnEnable()
    {
      luaOnEnable?.Invoke();
    }

    private void OnDisable()
    {
      luaOnDisable?.Invoke();
    }

    internal static float lastGCTime = 0;
    internal const float GCInterval = 1;

    private void Update()
    {
      // While the previous update coroutine is still suspended, the frame is skipped.
      // LuaUpdateCallback clears the flag when that coroutine finishes, so at most one update runs
      // at a time.
      if (asyncLuaUpdate == null) return;
      if (updateIsRunning) return;
      updateIsRunning = true;
      try
      {
        asyncLuaUpdate();
      }
      catch (System.Exception)
      {
        // The flag is reset before rethrowing, so that a synchronous throw does not block every
        // later update.
        updateIsRunning = false;
        throw;
      }
    }
    bool updateIsRunning = false;

    void LuaUpdateCallback()
    {
      updateIsRunning = false;
    }

    private void OnDestroy()
    {
      // The Lua ondestroy runs before all delegates are dropped and the environment is disposed.
      luaOnDestroy?.Invoke();
      luaOnSetVar = null;
      luaOnDestroy = null;
      asyncLuaUpdate = null;
      luaStart = null;
      luaOnEnable = null;
      luaOnDisable = null;

      scriptEnv?.Dispose();
      injections = null;
    }

    #region IBindingTarget

    public void UpdateValue(int value)
    {
    }

    public void UpdateValue(float value)
    {
    }

    public void UpdateValue(bool value)
    {
    }

    public void UpdateValue(string value)
    {
    }
    #endregion

    #region ILuaBindingCalculator
    public void CallBehaviour(string name)
    {
      // The function is looked up by name on each call; a name the script never defined does
      // nothing.
      System.Action behaviourFunc = scriptEnv.Get<System.Action>(name);
      behaviourFunc?.Invoke();
    }

    public void SetScriptVar<T>(string name, T value)
    {
      if (scriptEnv == null) return;
      // Every call notifies onsetvar with the name and does not wait for other variables, unlike
      // LuaBindingCalculator.
      scriptEnv.Set<string, T>(name, value);
      luaOnSetVar?.Invoke(name);
    }

    #endregion
  }
}
