// The Lua part of the example scene, made in code as a scene file would set it: a LuaBehaviour whose
// script (a LuaAsset) logs through Log and writes a Text when the bound player name reaches it, and
// a Lua converter that turns the bound player gold into the string that a Text shows.
using Bloom.QuavoTra.Unity;
using Bloom.QuavoTra.Unity.DataBinding;
using Bloom.QuavoTra.Unity.DataBinding.UI;
using UnityEngine;
using UnityEngine.UI;

public static partial class Scene
{
    const string GreeterLua = @"
local log = CS.Bloom.QuavoTra.Common.Log
local text = label:GetComponent(typeof(CS.UnityEngine.UI.Text))
function start()
    log.Info('Lua', 'LuaBehaviour started on ' .. gameObject.name)
    text.text = 'Lua: waiting for the player'
end
function onsetvar(key)
    log.Info('Lua', 'onsetvar ' .. key .. ' = ' .. tostring(_ENV[key]))
    text.text = 'Lua: welcome, ' .. name
end
";

    static partial void BuildLua(GameObject canvas)
    {
        var greeter = new GameObject("LuaGreeter", typeof(Text));
        greeter.transform.SetParent(canvas.transform, false);
        var asset = ScriptableObject.CreateInstance<LuaAsset>();
        asset.assetPath = "Greeter.lua";
        asset.asset = new TextAsset(GreeterLua);
        var behaviour = greeter.AddComponent<LuaBehaviour>();
        behaviour.luaScript = asset;
        behaviour.injections = new[] { new LuaBehaviour.Injection { name = "label", value = greeter } };
        LuaBind<StringValueBinding>(greeter, "player.name", new BindingTargetLuaCalculator { VarName = "name", Component = behaviour });

        var gold = new GameObject("LuaGold", typeof(Text));
        gold.transform.SetParent(canvas.transform, false);
        var converter = gold.AddComponent<LuaBindingInt2String>();
        Serialized(converter, "luaScript", new LuaValueConverter { code = "return 'Lua gold: ' .. value .. (last_value and (' (was ' .. last_value .. ')') or '')" });
        Serialized(converter, "Targets", new IBindingTargetData[] { new TextStringTarget { GameObject = gold } });
        LuaBind<IntValueBinding>(gold, "player.gold", new BindingTargetComponent { Component = converter });
    }

    // A binding component on go with its path and one target, as the scene file stores them.
    static void LuaBind<T>(GameObject go, string path, IBindingTargetData target) where T : Component
    {
        var binding = go.AddComponent<T>();
        Serialized(binding, "PathDatum", new DBasePathDatum { Datum = new[] { new DBasePathData { RawString = path, Array = path.Split('.') } } });
        Serialized(binding, "Targets", new[] { target });
    }
}
