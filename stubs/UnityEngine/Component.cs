// Stand-in for Unity's Component, Behaviour, MonoBehaviour and Coroutine, written from this project's
// callers. Lifecycle state is kept here and driven by StandIn/Player.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject m_GameObject;

        // Lifecycle state, driven by Engine.
        internal bool m_Awoken;
        internal bool m_Enabled;      // OnEnable called and no OnDisable since
        internal bool m_StartPending; // Start not called yet
        internal bool m_Deserialized; // OnAfterDeserialize called
        internal long m_Order;        // creation order

        public GameObject gameObject => m_GameObject;

        public Transform transform => m_GameObject?.m_Transform;

        public override string name
        {
            get { return m_GameObject?.name; }
            set { if (m_GameObject != null) m_GameObject.name = value; }
        }

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => m_GameObject.GetComponents(results);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => m_GameObject.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type type) => m_GameObject.GetComponentInParent(type);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => m_GameObject.GetComponentsInParent<T>(includeInactive);
        public void GetComponentsInParent<T>(bool includeInactive, List<T> results) => m_GameObject.GetComponentsInParent(includeInactive, results);
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => m_GameObject.GetComponentsInChildren(results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_GameObject.GetComponentsInChildren(includeInactive, results);

        /// <summary>Calls the method by name on every MonoBehaviour of this GameObject and its parents.</summary>
        public void SendMessageUpwards(string methodName, SendMessageOptions options = SendMessageOptions.RequireReceiver) =>
            Engine.SendMessageUpwards(m_GameObject, methodName, options);
    }

    public class Behaviour : Component
    {
        internal bool m_EnabledSelf = true;

        /// <summary>OnEnable/OnDisable run when this changes on an active GameObject.</summary>
        public bool enabled
        {
            get { return m_EnabledSelf; }
            set
            {
                if (m_EnabledSelf == value) return;
                m_EnabledSelf = value;
                if (m_GameObject != null) Engine.Reconcile(m_GameObject);
            }
        }

        public bool isActiveAndEnabled => m_EnabledSelf && m_GameObject != null && m_GameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Runs the coroutine to its first yield now; it resumes each frame after Update.</summary>
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);

        /// <summary>Starts the parameterless IEnumerator method of that name.</summary>
        public Coroutine StartCoroutine(string methodName)
        {
            for (var t = GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (m != null && typeof(IEnumerator).IsAssignableFrom(m.ReturnType))
                    return StartCoroutine((IEnumerator)m.Invoke(this, null));
            }
            Debug.LogError($"Coroutine '{methodName}' couldn't be started!");
            return null;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null) routine.stopped = true;
        }

        public void StopAllCoroutines() => Engine.StopCoroutines(this);
    }

    /// <summary>A running coroutine: yield it from another coroutine to wait for its end.</summary>
    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal Coroutine waitFor;
        internal bool done;
        internal bool stopped;
        internal int lastStepFrame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }
    }
}
