/*
 * Keeps a registry of game entities: config objects per config type and class ID, class-ID ranges
 * mapped to type names, and factory functions keyed by those type names. CreateEntity turns a
 * class ID or alias into a type name through the ranges. It then calls that type's factory, fires
 * the typed created event, indexes the new object by RID and attaches it to an owner. Setup order
 * matters: ConfigEntityType and RegisterClassType must run before CreateEntity, and
 * ConfigEntity<T> must run before an EntityObject<T> is built, because its constructor reads its
 * config. Objects are found later by RID, re-keyed by Evolve and removed by Drop.
 */
using System;
using System.Collections.Generic;
using Bloom.QuavoTra.Common;

namespace Bloom.QuavoTra.Gameplay
{
    public abstract class EntityObject<T> : EntityObject where T : IEntityConfig
    {
        protected T Config { get; private set; }

        /// <summary>
        /// Reads the config once, from the table for T, by the class ID passed in. It stays as read
        /// here even if Evolve later changes ClassID, and it is the default of T when no
        /// ConfigEntity&lt;T&gt; call registered that ID.
        /// </summary>
        public EntityObject(int classID, string rid) : base(classID, rid)
        {
            Config = Singleton<EntityManager>.Instance.GetConfig<T>(ClassID);
        }
    }

    public abstract class EntityObject
    {
        /// <summary>
        /// Child list; AddChild stores null entries too, and RemoveChild leaves the removed child's
        /// Owner as it was.
        /// </summary>
        protected readonly List<EntityObject> children;

        // 不可改变的ClassID
        public int ClassID { get; protected set; }
        // 不可改变的RID
        public string RID { get; protected set; }

        /// <summary>
        /// Set only by AddChild on the parent; Drop uses it to unlink the object from its parent's
        /// children.
        /// </summary>
        public EntityObject Owner { get; protected set; }

        public EntityObject(int classID, string rid)
        {
            ClassID = classID;
            RID = rid;

            children = new List<EntityObject>();
        }

        /// <summary>
        /// A thing changed, but not replace with a new
        /// 把物体变成新的情况
        /// </summary>
        public void Evolve(int classID, string rid)
        {
            // The old RID is kept because the manager's index still holds the object under it.
            var oldRID = RID;
            ClassID = classID;
            RID = rid;
            if (this is IUpdatableObject updatable)
            {
                updatable.ClearField(null);
            }

            // Re-keys the manager's RID index: the object is removed under the old RID and added
            // under the new one, and the add throws if the new RID is already taken.
            EntityManager.Instance.Evolve(this, oldRID);
        }

        public virtual void AddChild(EntityObject child)
        {
            // A non-null child gets this object as Owner, replacing any earlier owner without
            // leaving that owner's list.
            children.Add(child);
            if (child != null)
                child.Owner = this;
        }

        public virtual void RemoveChild(EntityObject child)
        {
            children.Remove(child);
        }
    }

    public class EntityManager : Singleton<EntityManager>
    {
        /// <summary>
        /// RID-to-object index used by GetObjectByRID, Drop and Evolve; it is filled by AddEntity
        /// and by CreateEntity when a RID is given.
        /// </summary>
        private readonly Dictionary<string, EntityObject> allRIDObjects = new Dictionary<string, EntityObject>();

        /// <summary>
        /// Factories keyed by type name; the names must match those given to ConfigEntityType,
        /// because CreateEntity looks a factory up by the type GetClassType returns.
        /// </summary>
        private Dictionary<String, Func<int, string, EntityObject>> allCreates = new Dictionary<String, Func<int, string, EntityObject>>();

        /// <summary>
        /// Alias to class ID across all config types, so an alias must be unique over every T.
        /// </summary>
        private Dictionary<string, int> allClassIDAliases = new Dictionary<string, int>();

        /// <summary>
        /// Flat list of range bounds in pairs: (min, type) at an even index, then (max, null).
        /// Example: ranges Hero 0..999 and Item 1000..1999 give
        /// [(0,Hero),(999,null),(1000,Item),(1999,null)].
        /// </summary>
        private List<KeyValuePair<int, string>> allEntityTypes = new List<KeyValuePair<int, string>>();
        /// <summary>
        /// Cache of class ID to type name, filled by ConfigEntity when a range already covers the
        /// ID; GetClassType scans the ranges for IDs not in it.
        /// </summary>
        private Dictionary<int, string> classIDToType = new Dictionary<int, string>();

        /// <summary>
        /// Finds the bounds of the range named type, then fills in cached entries inside those
        /// bounds whose type is empty. Cached IDs are only updated here, never added, so IDs
        /// configured before their range existed stay uncached.
        /// </summary>
        private void RefreshClassIDToType(string type)
        {
            var start = Int32.MaxValue;
            var end = Int32.MinValue;
            for (int i = 0; i < allEntityTypes.Count; i++)
            {
                var kp = allEntityTypes[i];
                if (kp.Value != type)
                    continue;

                start = kp.Key;
                // The max bound follows its min entry, so i + 1 holds the end of the range.
                end = allEntityTypes[i + 1].Key;
                break;
            }

            foreach (var kp in classIDToType)
            {
                if (String.IsNullOrEmpty(kp.Value) && kp.Key >= start && kp.Key <= end)
                {
                    classIDToType[kp.Key] = type;
                }
            }
        }

        #region Config

        /// <summary>
        /// A static generic class gives each config type T its own pair of tables; Add throws on a
        /// repeated class ID or alias within one T.
        /// </summary>
        private static class ConfigTable<T> where T : IEntityConfig
        {
            private static Dictionary<int, T> dict = new Dictionary<int, T>();
            private static Dictionary<string, T> aliasDict = new Dictionary<string, T>();

            public static void Add(T data, string alias = null)
            {
                dict.Add(data.ClassID, data);
                if (!String.IsNullOrEmpty(alias))
                    aliasDict.Add(alias, data);
            }

            public static T Get(int classID)
            {
                if (dict.TryGetValue(classID, out var result))
                    return result;
                return default;
            }

            public static T Get(string alias)
            {
                if (aliasDict.TryGetValue(alias, out var result))
                    return result;
                return default;
            }
        }

        public void ConfigEntity<T>(T data, string alias = null) where T : IEntityConfig
        {
            ConfigTable<T>.Add(data, alias);

            // Adding to the shared alias map throws if the alias already exists, even when it was
            // registered for another config type.
            if (!String.IsNullOrEmpty(alias))
                allClassIDAliases.Add(alias, data.ClassID);

            // 在类型配置中并加入索引
            for (int i = 0; i < allEntityTypes.Count; i += 2)
            {
                var kpMin = allEntityTypes[i];
                var kpMax = allEntityTypes[i + 1];
                if (kpMin.Key <= data.ClassID && kpMax.Key >= data.ClassID)
                {
                    // Indexes the class ID under the first range containing it, bounds inclusive;
                    // this Add throws if the same ID is configured again, for example under a
                    // second config type.
                    classIDToType.Add(data.ClassID, kpMin.Value);
                    break;
                }
            }
        }

        /// <summary>
        /// Adds an inclusive range of class IDs for a type, then refreshes cached IDs that fall
        /// inside it.
        /// </summary>
        public void ConfigEntityType(string type, int min, int max)
        {
            bool inserted = false;
            for (int i = 0; i < allEntityTypes.Count; i += 2)
            {
                var kpMin = allEntityTypes[i];
                var kpMax = allEntityTypes[i + 1];
                // Inserts before the first pair whose max is at least min, which keeps the pairs
                // in order as long as ranges do not overlap.
                if (min <= kpMax.Key)
                {
                    allEntityTypes.Insert(i, new KeyValuePair<int, string>(max, null));
                    // Both inserts use index i, so the min entry, inserted second, ends up before
                    // its max entry.
                    allEntityTypes.Insert(i, new KeyValuePair<int, string>(min, type));
                    inserted = true;
                    break;
                }
            }

            // No existing range ends at or after min, so the new pair goes at the end.
            if (!inserted)
            {
                allEntityTypes.Add(new KeyValuePair<int, string>(min, type));
                allEntityTypes.Add(new KeyValuePair<int, string>(max, null));
                inserted = true;
            }

            RefreshClassIDToType(type);
        }

        public T GetConfig<T>(int classID) where T : IEntityConfig
        {
            return ConfigTable<T>.Get(classID);
        }

        public T GetConfig<T>(string alias) where T : IEntityConfig
        {
            return ConfigTable<T>.Get(alias);
        }

        #endregion

        #region Register

        /// <summary>
        /// 用于创建类的创建方法
        /// </summary>
        public void RegisterClassType<T>(string name, Func<int, string, T> create) where T : EntityObject
        {
            // Wraps the factory so every entity made through CreateEntity raises the created event
            // for exactly this T.
            allCreates.Add(name, (classID, rid) =>
            {
                var entity = create(classID, rid);
                _Created<T>.Fire(entity);

                return entity;
            });
        }

        /// <summary>
        /// Static per T: subscribers to OnEntityCreated&lt;T&gt; hear only entities whose factory
        /// was registered with that same T, not with a base class or a subclass.
        /// </summary>
        private static class _Created<T> where T : EntityObject
        {
            public static event Action<T> On;

            public static void Fire(T entity)
            {
                On?.SafeInvoke(entity);
            }
        }

        public void OnEntityCreated<T>(Action<T> callback) where T : EntityObject { _Created<T>.On += callback; }
        public void RemoveEntityCreate<T>(Action<T> callback) where T : EntityObject { _Created<T>.On -= callback; }

        #endregion

        #region Instance

        /// <summary>
        /// 获取一个对象的类型，不存在这返回null
        /// </summary>
        public string GetClassType(int classID)
        {
            // 获取所在类型
            if (classIDToType.TryGetValue(classID, out var type))
            {
                // A cached type from ConfigEntity takes precedence over the range scan.
                return type;
            }

            // Fallback: the first range containing the ID, both bounds inclusive; null is returned
            // when none does.
            for (int i = 0; i < allEntityTypes.Count; i += 2)
            {
                var kpMin = allEntityTypes[i];
                var kpMax = allEntityTypes[i + 1];
                if (classID >= kpMin.Key && classID <= kpMax.Key)
                {
                    return kpMin.Value;
                }
            }

            return null;
        }

        public EntityObject GetObjectByRID(string rid)
        {
            if (allRIDObjects.TryGetValue(rid, out var result))
                return result;

            return null;
        }

        public void AddEntity(EntityObject ob)
        {
            // Dictionary.Add throws on a RID already in the index.
            allRIDObjects.Add(ob.RID, ob);
        }

        public void Drop(string rid)
        {
            var ob = GetObjectByRID(rid);
            if (ob == null)
                return;

            // Only unlinks this object from its parent and the index; its own children stay
            // attached to it.
            ob.Owner?.RemoveChild(ob);
            allRIDObjects.Remove(rid);
        }

        public void Evolve(EntityObject ob, string oldRID)
        {
            allRIDObjects.Remove(oldRID);
            AddEntity(ob);
        }

        public EntityObject CreateEntity(IdOrAlias idOrAlias, string rid = null, string ownerRID = null)
        {
            // An alias is used only in the negative-ID form. An unknown alias falls through with
            // its ID of -1, which creates nothing unless a range covers -1.
            if (idOrAlias.ID < 0 && allClassIDAliases.TryGetValue(idOrAlias.Alias, out var value))
            {
                return CreateEntity(value, rid, ownerRID);
            }

            return CreateEntity(idOrAlias.ID, rid, ownerRID);
        }

        public EntityObject CreateEntity(int classID, string rid = null, string ownerRID = null)
        {
            EntityObject ret = null;
            // No range covering the ID means no type, and null is returned.
            var type = GetClassType(classID);
            if (String.IsNullOrEmpty(type))
                return ret;

            if (allCreates.TryGetValue(type, out var create))
            {
                // The created event fires inside this call, before the RID index and owner link
                // below, so callbacks cannot yet find the entity by RID or see its Owner.
                ret = create(classID, rid);
                // Entities made without a RID are not indexed; a repeated RID throws.
                if (!String.IsNullOrEmpty(rid))
                    allRIDObjects.Add(rid, ret);

                if (!String.IsNullOrEmpty(ownerRID))
                {
                    // An unknown owner RID leaves the entity without a parent and raises no error.
                    var owner = GetObjectByRID(ownerRID);
                    if (owner != null)
                        owner.AddChild(ret);
                }
            }

            return ret;
        }

        #endregion
    }
}
