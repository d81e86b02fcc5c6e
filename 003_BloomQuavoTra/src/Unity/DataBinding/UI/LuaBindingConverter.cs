/*
 * Binding targets that convert an incoming TS value to a TD through a Lua snippet and pass the
 * result on with UpdateTargetValue. The snippet is compiled on the first update, in a script table
 * made for this gameObject. Each call sees the new input as value and the previous one as
 * last_value. Disabling clears that table except gameObject, while the compiled converter stays
 * cached.
 */
using System;
using Bloom.QuavoTra.Common;
using UnityEngine;
using XLua;

namespace Bloom.QuavoTra.Unity.DataBinding.UI
{
    public abstract class LuaBindingConverter<TS, TD> : DataBindingTarget<TD>, IBindingTarget<TS>
    {
        [SerializeField] private LuaValueConverter luaScript;

        private Func<TD> converter;
        private LuaTable envTable;

        protected virtual void OnDisable()
        {
            if (envTable != null)
                foreach (var key in envTable.GetKeys<string>())
                {
                    if (key != "gameObject")
                        envTable.Delete(key);
                }
        }

        public void UpdateValue(TS value)
        {
            // With no code the converter stays null, and every update pushes default(TD), such as
            // false for the string-to-bool target.
            if (converter == null && luaScript.code != null)
            {
                envTable = xLuaManager.Instance.NewScriptTable(gameObject);
                converter = xLuaManager.Instance.LoadString<Func<TD>>(luaScript.code, gameObject.GetFullName(), envTable);
            }

            TD result = default;

            if (converter != null)
            {
                envTable.CopyTo("value", "last_value");
                envTable.Set("value", value);
                try
                {
                    result = converter();
                }
                catch (Exception ex)
                {
                    // A failing script is logged, and default(TD) is still pushed.
                    Log.Exception(ex);
                }
            }

            UpdateTargetValue(result);
        }
    }

    public abstract class LuaBindingRelay<T> : LuaBindingConverter<T, T>
    {
    }

    /// <summary>
    /// Order 20 makes these run after scripts at the default order 0.
    /// </summary>
    [DefaultExecutionOrder(20)]
    public class LuaBindingString2Bool : LuaBindingConverter<string, bool>
    {
    }

    [DefaultExecutionOrder(20)]
    public class LuaBindingString2Color : LuaBindingConverter<string, Color>
    {
    }

    [DefaultExecutionOrder(20)]
    public class LuaBindingString2Float : LuaBindingConverter<string, float>
    {
    }

    [DefaultExecutionOrder(20)]
    public class LuaBindingString2Int : LuaBindingConverter<string, int>
    {
    }

    [DefaultExecutionOrder(20)]
    public class LuaBindingStringRelay : LuaBindingRelay<string>
    {
    }
}
