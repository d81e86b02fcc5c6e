// Stand-in for Unity's serialized copy (Instantiate), written from how this project's components are
// copied: the serialized fields (public or [SerializeField], not [NonSerialized]) are copied;
// references to objects inside the copied tree are replaced by their copies, also inside arrays,
// lists and [Serializable] nested objects. The stand-in's own engine types copy all their fields.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine.StandIn
{
    static class Cloner
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Assembly engine = typeof(Object).Assembly;

        /// <summary>True for the fields that Unity would serialize (and so copy).</summary>
        internal static bool IsSerialized(FieldInfo f)
        {
            if (f.IsStatic || f.IsLiteral || f.IsNotSerialized) return false;
            bool engineField = f.DeclaringType.Assembly == engine;
            if (engineField) return true;
            if (f.IsInitOnly) return false;
            if (f.IsDefined(typeof(SerializeReference), true)) return true;
            if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), true)) return false;
            return IsSerializableType(f.FieldType);
        }

        internal static bool IsSerializableType(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal)) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && !t.GetElementType().IsArray && IsSerializableType(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return IsSerializableType(t.GetGenericArguments()[0]);
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsInterface || t.IsAbstract) return false;
            if (t.IsValueType) return t.Assembly == engine || t.IsSerializable;
            return t.IsSerializable && !t.IsGenericTypeDefinition && t.Namespace?.StartsWith("System") != true;
        }

        /// <summary>Copies the serialized fields of src into dst (same type), declared below the engine base classes.</summary>
        internal static void CopyFields(object src, object dst, Dictionary<Object, Object> map)
        {
            for (var t = src.GetType(); t != null && !IsBase(t); t = t.BaseType)
            {
                foreach (var f in t.GetFields(Fields))
                {
                    if (!IsSerialized(f)) continue;
                    f.SetValue(dst, CloneValue(f.GetValue(src), map));
                }
            }
        }

        static bool IsBase(Type t) =>
            t == typeof(object) || t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour)
            || t == typeof(MonoBehaviour) || t == typeof(ScriptableObject) || t == typeof(ValueType);

        internal static object CloneValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null:
                    return null;
                case Object o:
                    return map.TryGetValue(o, out var copy) ? copy : o;
                case string _:
                case Delegate _:
                    return value;
            }
            var type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || type == typeof(decimal)) return value;
            if (value is Array array)
            {
                var result = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++)
                    result.SetValue(CloneValue(array.GetValue(i), map), i);
                return result;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (var item in (IList)value)
                    list.Add(CloneValue(item, map));
                return list;
            }
            if (type.IsValueType)
            {
                if (type.Assembly == engine) return value;
                // A boxed copy: its fields are copied onto themselves with remapping.
                CopyFields(value, value, map);
                return value;
            }
            // [Serializable] objects, and the project's objects held by [SerializeReference], are copied.
            bool system = type.Assembly == typeof(object).Assembly || type.Namespace?.StartsWith("System") == true;
            if (type.Assembly == engine ? type.IsSerializable : !system)
            {
                object clone;
                try { clone = Activator.CreateInstance(type, true); }
                catch (MissingMethodException) { clone = RuntimeHelpers.GetUninitializedObject(type); }
                CopyFields(value, clone, map);
                return clone;
            }
            // Other references (engine internals) are shared.
            return value;
        }
    }
}
