// Stand-in for Unity's JsonUtility, written from this project's callers, over System.Text.Json: the
// serialized fields (public, or private with [SerializeField]) are read by name;
// nested [Serializable] classes and structs, arrays and lists are followed; enums are numbers.
// ISerializationCallbackReceiver hears OnAfterDeserialize as in Unity.
// An Object reference may be given as a string: the Resources path to load it from.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public static class JsonUtility
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        /// <summary>Sets the fields named in json; the others keep their values.</summary>
        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            using (var doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip }))
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object)
                    throw new ArgumentException("JSON must represent an object type.");
                Overwrite(doc.RootElement, objectToOverwrite);
            }
        }

        static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            var chain = new List<Type>();
            for (var t = type; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(ScriptableObject)
                 && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(ValueType); t = t.BaseType)
                chain.Insert(0, t);
            foreach (var t in chain)
                foreach (var f in t.GetFields(Fields))
                    if (!f.IsStatic && !f.IsLiteral && !f.IsNotSerialized && !f.IsInitOnly
                        && (f.IsPublic || f.IsDefined(typeof(SerializeField), true) || f.IsDefined(typeof(SerializeReference), true))
                        && Cloner.IsSerializableType(f.FieldType))
                        yield return f;
        }

        static object New(Type type)
        {
            try { return Activator.CreateInstance(type, true); }
            catch (MissingMethodException) { return RuntimeHelpers.GetUninitializedObject(type); }
        }

        static void Overwrite(JsonElement json, object target)
        {
            foreach (var f in SerializedFields(target.GetType()))
            {
                if (!json.TryGetProperty(f.Name, out var value)) continue;
                f.SetValue(target, Read(value, f.FieldType, f.GetValue(target)));
            }
            if (target is ISerializationCallbackReceiver r) r.OnAfterDeserialize();
        }

        static object Read(JsonElement json, Type type, object existing)
        {
            if (json.ValueKind == JsonValueKind.Null)
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (type == typeof(string)) return json.ValueKind == JsonValueKind.String ? json.GetString() : json.GetRawText();
            if (type == typeof(bool)) return json.ValueKind == JsonValueKind.True || (json.ValueKind == JsonValueKind.Number && json.GetDouble() != 0);
            if (type.IsEnum)
            {
                if (json.ValueKind == JsonValueKind.String) return Enum.Parse(type, json.GetString(), true);
                return Enum.ToObject(type, json.GetInt64());
            }
            if (type.IsPrimitive || type == typeof(decimal))
            {
                // Numbers go through decimal, so a value beyond decimal's range, such as 1e30 for
                // a float field, throws here, while Unity's JsonUtility reads it as a float.
                var number = json.ValueKind == JsonValueKind.String
                    ? decimal.Parse(json.GetString(), CultureInfo.InvariantCulture)
                    : json.GetDecimal();
                return Convert.ChangeType(number, type, CultureInfo.InvariantCulture);
            }
            if (typeof(Object).IsAssignableFrom(type))
                return json.ValueKind == JsonValueKind.String ? Resources.Load(json.GetString(), type) : existing;
            if (type.IsArray)
            {
                var items = ReadList(json, type.GetElementType());
                var array = Array.CreateInstance(type.GetElementType(), items.Count);
                items.CopyTo(array, 0);
                return array;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (var item in ReadList(json, type.GetGenericArguments()[0]))
                    list.Add(item);
                return list;
            }
            if (json.ValueKind != JsonValueKind.Object) return existing;
            var obj = existing ?? New(type);
            Overwrite(json, obj);
            return obj;
        }

        static IList ReadList(JsonElement json, Type elementType)
        {
            var items = new List<object>();
            if (json.ValueKind == JsonValueKind.Array)
                foreach (var item in json.EnumerateArray())
                    items.Add(Read(item, elementType, null));
            return items;
        }
    }
}
