/*
 * An event operation whose action is an inline Lua script. PrepareOperation compiles the script
 * into an Action<object> with its own environment and injected GameObjects. Each bound value
 * update then runs it, passing the value both as the argument and as the environment variable
 * value.
 */
using System;
using UnityEngine;
using Bloom.QuavoTra.Common;
using XLua;
using Bloom.QuavoTra.Unity;
using Bloom.QuavoTra.Unity.DataBinding;

namespace Bloom.QuavoTra.Unity
{
  [DefaultExecutionOrder(-1)]
  public class LuaOperation : EventOperation, IBindingTarget<string>, IBindingTarget<int>, IBindingTarget<bool>, IBindingTarget<float>
  {
    [System.Serializable]
    public class Injection
    {
      public string name;
      public GameObject value;
    }

    [UnityEngine.SerializeField]
    [UnityEngine.HideInInspector]
    string luaScript;
    public Injection[] injections;
    public LuaTable scriptEnv;

    protected override void PrepareOperation()
    {
      try
      {
        // An empty script leaves no operation. A LuaException while compiling is logged, and
        // base.PrepareOperation still runs.
        if (string.IsNullOrEmpty(luaScript))
        {
          operation = null;
        }
        else
        {
          operation = xLuaManager.Instance.LoadString<Action<object>>(luaScript, this.gameObject, out scriptEnv);

          foreach (var injection in injections)
          {
            scriptEnv.Set(injection.name, injection.value);
          }
        }
      }
      catch (LuaException e)
      {
        Log.Exception(e, "按钮绑定的操作配置错误: {0}", this.gameObject);
      }
      base.PrepareOperation();
    }

    protected override void OnDisable()
    {
      base.OnDisable();
      if (scriptEnv == null) return;

      // Clears script state on disable but keeps gameObject and the injections, which the
      // environment needs on the next run.
      foreach (var key in scriptEnv.GetKeys<string>())
      {
        if (key == "gameObject" || Array.Exists(injections, i => i.name == key)) continue;
        scriptEnv.Delete(key);
      }
    }

    protected override void OnDestroy()
    {
      base.OnDestroy();
      operation = null;
      scriptEnv?.Dispose();
    }

    #region IBindingTarget

    /// <summary>
    /// All four typed overloads funnel into one generic path, so every binding type behaves the
    /// same.
    /// </summary>
    public void UpdateValue(string value)
    {
      this.InternalUpdateValue(value);
    }

    public void UpdateValue(int value)
    {
      this.InternalUpdateValue(value);
    }

    public void UpdateValue(float value)
    {
      this.InternalUpdateValue(value);
    }

    public void UpdateValue(bool value)
    {
      this.InternalUpdateValue(value);
    }

    private void InternalUpdateValue<T>(T value)
    {
      // Without an environment the update is dropped.
      if (scriptEnv == null) return;
      scriptEnv.Set<string, T>("value", value);
        try
        {
          operation?.Invoke(value);
        }
        catch (Exception ex)
        {
          Log.Exception(ex);
        }
        finally
        {
          // value is removed in the finally block, so it is visible only during this one call,
          // even when the operation throws.
          scriptEnv.Delete("value");
        }
    }
    #endregion
  }
}
