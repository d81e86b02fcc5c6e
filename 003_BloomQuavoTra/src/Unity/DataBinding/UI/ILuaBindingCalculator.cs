/*
 * Exposes a settable list of source components and a way to set typed script variables.
 */
using System.Collections.Generic;
using UnityEngine;
using XLua;

namespace Bloom.QuavoTra.Unity.DataBinding.UI
{
    public interface ILuaBindingCalculator
    {
        List<Component> VarSources { get; set; }
        void SetScriptVar<T>(string name, T value);
    }
}
