// Stand-in for Unity's UnityEngine.Object, ScriptableObject and TextAsset, written from this
// project's callers. A destroyed object compares equal to null, as in Unity; Destroy takes effect at
// the end of the frame (see StandIn/Player.cs).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class Object
    {
        string m_Name;

        /// <summary>Set once the object is destroyed: from then on it compares equal to null.</summary>
        internal bool m_Destroyed;

        public virtual string name
        {
            get { return m_Name; }
            set { m_Name = value; }
        }

        static bool IsNull(Object o) => o is null || o.m_Destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNull(a), bNull = IsNull(b);
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !IsNull(o);

        public override bool Equals(object other)
        {
            if (other is null) return m_Destroyed;
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);

        public override string ToString() => (m_Name ?? "") + " (" + GetType().FullName + ")";

        public static T Instantiate<T>(T original) where T : Object =>
            (T)Engine.Instantiate(original, null, false);

        public static T Instantiate<T>(T original, Transform parent) where T : Object =>
            (T)Engine.Instantiate(original, parent, false);

        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object =>
            (T)Engine.Instantiate(original, parent, instantiateInWorldSpace);

        /// <summary>Destroyed at the end of the current frame.</summary>
        public static void Destroy(Object obj) => Engine.DestroyLater(obj);

        /// <summary>
        /// There is one scene and it is never unloaded; the root is only remembered, so that
        /// Player.Reset(keepDontDestroyOnLoad: true) keeps it.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) => Engine.KeepOnLoad(target);

        /// <summary>The first component of type T on an active GameObject, in creation order.</summary>
        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (var c in Engine.AllComponents())
                if (c is T t && c.gameObject.activeInHierarchy)
                    return t;
            return null;
        }
    }

    /// <summary>A data object; Awake and OnEnable run when it is created or loaded.</summary>
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = "";
            Engine.Enable(so);
            return so;
        }

        /// <summary>Made without Awake/OnEnable, for a loader that fills the fields first.</summary>
        internal static ScriptableObject CreateUninitialized(Type type) =>
            (ScriptableObject)Activator.CreateInstance(type, true);
    }

    /// <summary>The content of a text (or binary) file from Resources.</summary>
    public class TextAsset : Object
    {
        readonly byte[] m_Bytes;

        public TextAsset() : this(string.Empty) { }

        public TextAsset(string text)
        {
            m_Bytes = Encoding.UTF8.GetBytes(text ?? string.Empty);
        }

        internal TextAsset(byte[] bytes, string name)
        {
            m_Bytes = bytes;
            this.name = name;
        }

        public byte[] bytes => (byte[])m_Bytes.Clone();

        /// <summary>The bytes as UTF-8, without a byte order mark.</summary>
        public string text
        {
            get
            {
                var start = m_Bytes.Length >= 3 && m_Bytes[0] == 0xEF && m_Bytes[1] == 0xBB && m_Bytes[2] == 0xBF ? 3 : 0;
                return Encoding.UTF8.GetString(m_Bytes, start, m_Bytes.Length - start);
            }
        }

        public override string ToString() => text;
    }
}
