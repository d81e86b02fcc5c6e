/*
 * Forwards a bound value into a Lua calculator component as the script variable named VarName.
 * GetTarget only casts Component, and Initialize and OnDestroy do nothing.
 */
using UnityEngine;
using UnityEngine.UI;
using Bloom.QuavoTra.Common;
using Bloom.QuavoTra.Unity.UI.Layout;

namespace Bloom.QuavoTra.Unity.DataBinding.UI
{
  [System.Serializable]
  public struct BindingTargetLuaCalculator : IBindingTargetData
  {
    public string VarName;
    [UnityEngine.HideInInspector]
    public Component Component;
    private GameObject gameObject;
    [UnityEngine.HideInInspector]
    public GameObject GameObject
    {
      get => Component == null ? gameObject : Component.gameObject;
      set
      {
        this.gameObject = value;
        // Setting a GameObject other than the component's own drops Component, so the getter then
        // returns the stored object instead.
        if (this.Component != null && this.Component.gameObject != value)
        {
          this.Component = null;
        }
      }
    }

    #region IBindingTargetData

    public IBindingTarget<T> GetTarget<T>()
    {
      return Component as IBindingTarget<T>;
    }

    public void UpdateValue<T>(T value)
    {
      (Component as ILuaBindingCalculator).SetScriptVar(VarName, value);
    }

    public void Initialize()
    {
    }

    public void OnDestroy()
    {
    }
    #endregion
  }
}
