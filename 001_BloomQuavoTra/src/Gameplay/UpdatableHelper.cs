/*
 * Maps MessagePack field updates onto the members of IUpdatableObject types. For each registered
 * type T, UpdatableFieldManager<T> reflects once over T's fields and writable properties marked
 * with UpdatableFieldAttribute. From them it builds a table from field name and key to the
 * member's TypeCode and a setter. SetField finds the entry by the object's runtime type, reads one
 * value of the matching type and assigns it, then fires the callbacks attached through
 * OnFieldUpdate for that field name. ClearField resets a field group to zero values, and
 * RegisterUpdatableObject<T> must run for a type before SetField is used on it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using Bloom.QuavoTra.Common;
using MessagePack;

namespace Bloom.QuavoTra.Gameplay
{
    public static class UpdatableHelper
    {
        /// <summary>
        /// When no member matches, Type is TypeCode.Empty and Set is null, and SetField treats that
        /// as a value to skip.
        /// </summary>
        internal struct UpdatableFieldInfo
        {
            public TypeCode Type;
            public Action<IUpdatableObject, object> Set;
        }

        private static class UpdatableFieldManager<T>
        {
            /// <summary>
            /// Maps field name, then key, to the member's TypeCode and setter; several members can
            /// share a field name under different keys.
            /// </summary>
            private static Dictionary<string, Dictionary<string, KeyValuePair<TypeCode, Action<IUpdatableObject, object>>>> AllInfo;

            /// <summary>
            /// Runs once per T, on first use. Only the first UpdatableFieldAttribute on a member
            /// counts. Two members with the same field and key make keys.Add throw, which surfaces
            /// as a TypeInitializationException.
            /// </summary>
            static UpdatableFieldManager()
            {
                Type type = typeof(T);
                AllInfo = new Dictionary<string, Dictionary<string, KeyValuePair<TypeCode, Action<IUpdatableObject, object>>>>();
                BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy;

                foreach (FieldInfo fi in type.GetFields(flags))
                {
                    object[] attrs = fi.GetCustomAttributes(typeof(UpdatableFieldAttribute), false);
                    if (attrs == null || attrs.Length == 0)
                        continue;
                    string field = (attrs[0] as UpdatableFieldAttribute).Field;
                    string key = (attrs[0] as UpdatableFieldAttribute).Key;
                    // An enum gives the code of its underlying type. Any class other than string
                    // gives Object, which SetField skips.
                    TypeCode code = Type.GetTypeCode(fi.FieldType);
                    Action<IUpdatableObject, object> setter = (ob, v) => fi.SetValue(ob, v);
                    if (!AllInfo.TryGetValue(field, out var keys))
                    {
                        keys = new Dictionary<string, KeyValuePair<TypeCode, Action<IUpdatableObject, object>>>();
                        AllInfo.Add(field, keys);
                    }
                    keys.Add(key, new KeyValuePair<TypeCode, Action<IUpdatableObject, object>>(code, setter));
                }

                foreach (PropertyInfo pi in type.GetProperties(flags))
                {
                    object[] attrs = pi.GetCustomAttributes(typeof(UpdatableFieldAttribute), false);
                    if (attrs == null || attrs.Length == 0)
                        continue;
                    // Read-only properties are left out, so messages cannot set them.
                    if (!pi.CanWrite)
                        continue;
                    string field = (attrs[0] as UpdatableFieldAttribute).Field;
                    string key = (attrs[0] as UpdatableFieldAttribute).Key;
                    TypeCode code = Type.GetTypeCode(pi.PropertyType);
                    Action<IUpdatableObject, object> setter = (ob, v) => pi.SetValue(ob, v);
                    if (!AllInfo.TryGetValue(field, out var keys))
                    {
                        keys = new Dictionary<string, KeyValuePair<TypeCode, Action<IUpdatableObject, object>>>();
                        AllInfo.Add(field, keys);
                    }
                    keys.Add(key, new KeyValuePair<TypeCode, Action<IUpdatableObject, object>>(code, setter));
                }
            }

            internal static UpdatableFieldInfo GetInfo(string field, string key)
            {
                // An unknown field or key returns the default entry instead of throwing.
                if (!AllInfo.TryGetValue(field, out var keys))
                    return default(UpdatableFieldInfo);
                if (!keys.TryGetValue(key, out var info))
                    return default(UpdatableFieldInfo);
                return new UpdatableFieldInfo { Type = info.Key, Set = info.Value };
            }

            internal static void ClearField(IUpdatableObject target, string field)
            {
                // A null or empty field name clears every field group in turn.
                if (string.IsNullOrEmpty(field))
                {
                    foreach (var pair in AllInfo)
                    {
                        ClearField(target, pair.Key);
                    }
                    return;
                }
                if (!AllInfo.TryGetValue(field, out var keys))
                    return;
                foreach (var pair in keys)
                {
                    var info = pair.Value;
                    // Each member is reset by its TypeCode: string to null, char to '\0', bool to
                    // false, and the listed numeric types to zero. Members of any other type keep
                    // their value.
                    switch (info.Key)
                    {
                        case TypeCode.String:
                            info.Value(target, null);
                            break;
                        case TypeCode.Int16:
                            info.Value(target, (short)0);
                            break;
                        case TypeCode.Int32:
                        case TypeCode.Int64:
                            info.Value(target, 0);
                            break;
                        case TypeCode.Char:
                            info.Value(target, '\0');
                            break;
                        case TypeCode.Byte:
                            info.Value(target, (byte)0);
                            break;
                        case TypeCode.Double:
                            info.Value(target, 0d);
                            break;
                        case TypeCode.Single:
                            info.Value(target, 0f);
                            break;
                        case TypeCode.Boolean:
                            info.Value(target, false);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Keys are exact runtime types, so a subclass needs its own registration.
        /// </summary>
        private static Dictionary<Type, Func<string, string, UpdatableFieldInfo>> infoMap = new Dictionary<Type, Func<string, string, UpdatableFieldInfo>>();
        private static Dictionary<Type, Action<IUpdatableObject, string>> clearMap = new Dictionary<Type, Action<IUpdatableObject, string>>();

        public static void RegisterUpdatableObject<T>() where T : IUpdatableObject
        {
            // Registering the same T twice makes Add throw.
            infoMap.Add(typeof(T), UpdatableFieldManager<T>.GetInfo);
            clearMap.Add(typeof(T), UpdatableFieldManager<T>.ClearField);
        }

        internal static UpdatableFieldInfo GetFieldInfo(Type type, string field, string key)
        {
            if (infoMap.TryGetValue(type, out var func))
            {
                return func(field, key);
            }
            // SetField passes target.GetType(), so every update to an unregistered type throws
            // here, while ClearField on such a type does nothing.
            throw new Exception($"Type {type} is an unregister IUpdatableObject type");
        }

        /// <summary>
        /// Holds the callbacks for one object and one field name.
        /// </summary>
        private sealed class _FieldUpdated
        {
            public event Action On;

            public void Fire()
            {
                if (this.On == null)
                    return;
                this.On.SafeInvoke();
            }
        }

        /// <summary>
        /// Maps a field name to a weak table keyed by object; the table does not keep an object
        /// alive, and its callbacks go with it once the object is collected.
        /// </summary>
        private static Dictionary<string, ConditionalWeakTable<IUpdatableObject, _FieldUpdated>> data = new Dictionary<string, ConditionalWeakTable<IUpdatableObject, _FieldUpdated>>();

        private static _FieldUpdated GetUpdateAction(IUpdatableObject target, ConditionalWeakTable<IUpdatableObject, _FieldUpdated> table)
        {
            // Creates the holder the first time a target is requested.
            return table.GetValue(target, i => new _FieldUpdated());
        }

        /// <summary>
        /// Callbacks attach per field name, not per key, so a callback on "stats" runs for an
        /// update to any key in that group.
        /// </summary>
        public static void OnFieldUpdate(this IUpdatableObject target, string field, Action callback)
        {
            if (!data.TryGetValue(field, out var updateTable))
            {
                updateTable = new ConditionalWeakTable<IUpdatableObject, _FieldUpdated>();
                data.Add(field, updateTable);
            }
            GetUpdateAction(target, updateTable).On += callback;
        }

        public static void ClearField(this IUpdatableObject target, string field = null)
        {
            Type type = target.GetType();
            if (clearMap.TryGetValue(type, out var func))
            {
                func(target, field);
            }
        }

        public static void SetField(this IUpdatableObject target, string field, string key, ref MessagePackReader reader)
        {
            // An unknown field or key yields TypeCode.Empty, so the value is skipped below but the
            // callbacks still fire.
            UpdatableFieldInfo fieldInfo = GetFieldInfo(target.GetType(), field, key);
            switch (fieldInfo.Type)
            {
                case TypeCode.String:
                    fieldInfo.Set(target, reader.ReadString());
                    break;
                case TypeCode.Int16:
                    fieldInfo.Set(target, reader.ReadInt16());
                    break;
                case TypeCode.Int32:
                    fieldInfo.Set(target, reader.ReadInt32());
                    break;
                case TypeCode.Int64:
                    fieldInfo.Set(target, reader.ReadInt64());
                    break;
                case TypeCode.Char:
                    fieldInfo.Set(target, reader.ReadChar());
                    break;
                case TypeCode.Byte:
                    fieldInfo.Set(target, reader.ReadByte());
                    break;
                case TypeCode.Double:
                    fieldInfo.Set(target, reader.ReadDouble());
                    break;
                case TypeCode.Single:
                    fieldInfo.Set(target, reader.ReadSingle());
                    break;
                case TypeCode.Boolean:
                    fieldInfo.Set(target, reader.ReadBoolean());
                    break;
                // Skip consumes the unread value so the reader stays on the next item, which
                // callers rely on when they set several fields in a row.
                default:
                    reader.Skip();
                    break;
            }
            // Callbacks run after each single assignment, so a map with three sub-keys in
            // EntityInit or FieldUpdate fires the field's callbacks three times.
            if (data.TryGetValue(field, out var value))
            {
                GetUpdateAction(target, value).Fire();
            }
        }
    }
}
