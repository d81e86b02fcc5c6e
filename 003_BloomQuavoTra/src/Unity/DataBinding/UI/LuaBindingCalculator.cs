/*
 * One-way binding that computes a TD value from several named inputs with a Lua script. Awake
 * compiles luaScript.code into a Func<TD> running in a per-GameObject environment table, and it
 * marks every name in varNames as pending in __need_vars. Each SetScriptVar stores one input and
 * clears it from that set. Once the set is empty, Calculate runs the script and hands the result
 * to UpdateTargetValue.
 */
using UnityEngine;
using Bloom.QuavoTra.Common;
using System.Collections.Generic;
using Bloom.QuavoTra.Unity.UI.Layout;
using System;
using XLua;

namespace Bloom.QuavoTra.Unity.DataBinding.UI
{
  /** 多变量转换的单向绑定。通过配置的Lua值转换器，根据源控件的值计算出转换器的返回。 */
  [System.Serializable]
  [BindingTargetData(typeof(BindingTargetLuaCalculator))]
  public abstract class LuaBindingCalculator<TD> : DataBindingTarget<TD>, IBindingTarget<int>, IBindingTarget<float>, IBindingTarget<string>, IBindingTarget<bool>, ILuaBindingCalculator, ISerializationCallbackReceiver
  {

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

    [UnityEngine.SerializeField]
    private LuaValueConverter luaScript;
    [UnityEngine.SerializeField]
    [UnityEngine.HideInInspector]
    List<string> varNames;
    List<string> lastVarNames;

    #region Calculate

    Func<TD> converter;
    LuaTable envTable;
    /// <summary>
    /// Builds the pending set and the last_ names only once. If script code is present, varNames
    /// must not be null.
    /// </summary>
    protected override void Awake()
    {
      base.Awake();

      if (converter == null && luaScript.code != null)
      {
        envTable = xLuaManager.Instance.NewScriptTable(this.gameObject);
        converter = xLuaManager.Instance.LoadString<Func<TD>>(luaScript.code, this.gameObject.GetFullName(), envTable);

        var need_all_vars = xLuaManager.Instance.NewTable();
        lastVarNames = new List<string>(varNames.Count);
        foreach (var varName in varNames)
        {
          need_all_vars.Set(varName, true);
          lastVarNames.Add("last_" + varName);
        }
        envTable.Set("__need_vars", need_all_vars);
      }
    }

    /// <summary>
    /// Deletes every string key except gameObject and __need_vars, including the inputs and their
    /// last_ copies. It then marks all inputs pending again, so after re-enabling no result is
    /// computed until each input has been set anew.
    /// </summary>
    protected virtual void OnDisable()
    {
      if (envTable == null) return;

      foreach (var key in envTable.GetKeys<string>())
      {
        if (key == "gameObject" || key == "__need_vars") continue;
        envTable.Delete(key);
      }

      LuaTable needVarsEnv = envTable.Get<LuaTable>("__need_vars");
      foreach (var varName in varNames)
      {
        needVarsEnv.Set(varName, true);
      }
    }

    void Calculate()
    {
      if (converter == null && luaScript.code != null)
      {
        envTable = xLuaManager.Instance.NewScriptTable(this.gameObject);
        converter = xLuaManager.Instance.LoadString<Func<TD>>(luaScript.code, this.gameObject.GetFullName(), envTable);
      }

      // When no script compiled or the script throws, the target still receives default(TD), such
      // as 0, false or null, and the error is logged.
      TD result = default(TD);

      if (converter != null)
      {
        try
        {
          result = converter();
        }
        catch (System.Exception e)
        {
          Log.Exception(e);
        }
      }

      UpdateTargetValue(result);
    }
    #endregion

    #region ILuaBindingCalculator
    public void SetScriptVar<T>(string name, T value)
    {
      if (this.envTable == null) return;
      var index = varNames.IndexOf(name);
      if (index >= 0)
      {
        // The previous value is kept under last_<name> before being overwritten, so the script can
        // read both old and new values.
        envTable.CopyTo(name, lastVarNames[index]);
      }
      envTable.Set(name, value);

      LuaTable needVarsEnv = envTable.Get<LuaTable>("__need_vars");
      needVarsEnv.Delete(name);
      // Example with varNames a and b: setting a leaves b pending and returns, and setting b
      // empties the set and calculates. From then on, every set recalculates.
      if (needVarsEnv.GetKeys().GetEnumerator().MoveNext())
      {
        //还有变量的值未修改
        return;
      }
      //所有变量值都已经准备好，执行自定义函数
      Calculate();
    }
    #endregion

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

    #region ISerializationCallbackReceiver

    void ISerializationCallbackReceiver.OnBeforeSerialize()
    {
    }

    void ISerializationCallbackReceiver.OnAfterDeserialize()
    {
    }
    #endregion

  }
}
