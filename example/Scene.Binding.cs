// The scene's data binding part: a BindingContext on the login data (player) with its name, its
// gold through a number format, the items as a list by count and the heroes as a list by rid,
// made as a scene file makes them (GameObjects, components, serialized fields).
using System;
using System.Collections;
using System.Reflection;
using Bloom.QuavoTra.Unity.DataBinding;
using Bloom.QuavoTra.Unity.DataBinding.UI;
using UnityEngine;
using UnityEngine.UI;

public static partial class Scene
{
    static partial void BuildBinding(GameObject canvas)
    {
        var player = Child(canvas, "Player");
        Context(player, "Absolute", "player");

        var name = Child(player, "Name", typeof(Text));
        Serialized(name.AddComponent<StringTextBinding>(), "PathDatum", PathDatum("name"));

        var gold = Child(player, "Gold", typeof(Text));
        var format = gold.AddComponent<IntFormat>();
        Serialized(format, "formatString", "#,##0\" gold\"");
        Serialized(format, "Targets", new IBindingTargetData[] { new TextStringTarget { GameObject = gold } });
        var goldBinding = gold.AddComponent<IntValueBinding>();
        Serialized(goldBinding, "PathDatum", PathDatum("gold"));
        Serialized(goldBinding, "Targets", new IBindingTargetData[] { new BindingTargetComponent { Component = format } });

        var items = Child(player, "Items");
        Context(items, "Relative", "items");
        Serialized(items.AddComponent<ListItemCountBinding>(), "PathDatum", PathDatum("Count"));
        var item = Child(items, "Item", typeof(Text));
        Context(item, "Relative", 0);
        Serialized(item.AddComponent<StringTextBinding>(), "PathDatum", PathDatum(""));

        var heroes = Child(player, "Heroes");
        Context(heroes, "Relative", "heroes");
        heroes.AddComponent<ListItem>();
        heroes.AddComponent<ListRidBinding>();
        var hero = Child(heroes, "Hero", typeof(Text));
        Context(hero, "Relative", 0);
        Serialized(hero.AddComponent<StringTextBinding>(), "PathDatum", PathDatum("name"));
    }

    static GameObject Child(GameObject parent, string name, params Type[] components)
    {
        var go = new GameObject(name, components);
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    static DBasePathDatum PathDatum(string path) => new DBasePathDatum
    {
        Datum = new[] { new DBasePathData { RawString = path, Array = path.Length == 0 ? new string[0] : path.Split('.') } },
    };

    // A BindingContext with its serialized mode and path nodes (names or list indexes).
    static void Context(GameObject go, string mode, params object[] nodes)
    {
        var context = go.AddComponent<BindingContext>();
        var modeField = Field(typeof(BindingContext), "bindingMode");
        modeField.SetValue(context, Enum.Parse(modeField.FieldType, mode));
        var pathNodes = (IList)Field(typeof(BindingContext), "pathNodes").GetValue(context);
        var nodeType = pathNodes.GetType().GetGenericArguments()[0];
        foreach (var n in nodes)
        {
            var node = Activator.CreateInstance(nodeType);
            nodeType.GetField("Name").SetValue(node, n as string);
            nodeType.GetField("Index").SetValue(node, n is int i ? i : -1);
            pathNodes.Add(node);
        }
    }
}
