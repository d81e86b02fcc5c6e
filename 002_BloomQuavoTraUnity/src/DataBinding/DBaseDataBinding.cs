/*
 * Links MonoBehaviours to DBase data nodes. A binding component stores its paths in PathDatum.
 * Derived Awake methods build one pooled subscriber per path. OnEnable subscribes each to DBase,
 * OnDisable unsubscribes them, and OnDestroy unsubscribes and returns them to their pools. A
 * change of value or existence calls back the binding's OnSubscribeChanged, which derived classes
 * turn into UpdateTargetValue. That pushes the value to every entry of Targets: either a component
 * implementing IBindingTarget<T>, or a serialized CommonBindingTarget that implements it itself.
 */
using System;
using System.Collections.Generic;

using Bloom.QuavoTra.Common;

using MessagePack;

using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.Events;

namespace Bloom.QuavoTra.Unity.DataBinding
{
    /// <summary>
    /// Serialized form of one binding path: Array is what BindingHelper resolves against the
    /// GameObject, and RawString appears only in warnings.
    /// </summary>
    [Serializable]
    public struct DBasePathData
    {
        public string RawString;
        public string[] Array;

        /// <summary>
        /// Takes a subscriber for this path from the pool of DBaseSubscriber&lt;T&gt;; the caller
        /// keeps it until Retain hands it back.
        /// </summary>
        public DBaseSubscriber<T> Build<T>(IDBaseDataBinding bindingComponent)
        {
            return DBaseSubscriber<T>.Obtain(bindingComponent, this);
        }

        public DBaseExistenceSubscriber BuildExistence(IDBaseDataBinding bindingComponent)
        {
            return DBaseExistenceSubscriber.Obtain(bindingComponent, this);
        }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public class BindingTargetDataAttribute : Attribute
    {
        public Type DataType { get; private set; }

        public BindingTargetDataAttribute(Type dataType)
        {
            DataType = dataType;
        }
    }

    /// <summary>
    /// Wraps a Unity component as target data; the component itself must implement
    /// IBindingTarget&lt;T&gt; for each T it receives.
    /// </summary>
    [Serializable]
    public struct BindingTargetComponent
        : IBindingTargetData
    {
        [HideInInspector]
        public Component Component;

        private GameObject gameObject;
        [HideInInspector]
        public GameObject GameObject
        {
            // When a component is set, its own GameObject wins and the stored field is ignored.
            get
            {
                if (Component != null)
                {
                    return Component.gameObject;
                }

                return gameObject;
            }
            // Assigning a different GameObject drops the component, so the pair never points at a
            // component on another object; assigning the component's own GameObject keeps it.
            set
            {
                gameObject = value;
                if (Component != null)
                {
                    if (Component.gameObject != value)
                    {
                        Component = null;
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when the component does not implement IBindingTarget&lt;T&gt; for this T.
        /// </summary>
        public IBindingTarget<T> GetTarget<T>()
        {
            return Component as IBindingTarget<T>;
        }

        /// <summary>
        /// Requires the component to implement IBindingTarget&lt;T&gt;; otherwise the as-cast
        /// yields null and the call throws.
        /// </summary>
        public void UpdateValue<T>(T value)
        {
            (Component as IBindingTarget<T>).UpdateValue(value);
        }

        public void Initialize()
        {
        }

        public void OnDestroy()
        {
        }
    }

    /// <summary>
    /// Common part of a pooled subscription: the owning binding plus the raw path. Subclasses
    /// decide whether a value or only the existence of the node is followed. Retain clears these
    /// fields, and the subclass then puts the instance back in its pool.
    /// </summary>
    public abstract class DBaseSubscriber : IDBaseSubscriber
    {
        public bool ValueExist { get; protected set; }

        protected IDBaseDataBinding bindingComponent;
        protected string rawString;
        protected string[] rawArray;
        /// <summary>
        /// Paths are resolved relative to the binding's GameObject, so the same path data can point
        /// at different nodes on different objects.
        /// </summary>
        protected GameObject gameObject => bindingComponent.gameObject;

        public abstract bool IsSubscribed { get; }

        /// <summary>
        /// Resolves the path again on every call. An empty result warns and fails: "no path set"
        /// when rawArray is empty, a parse failure otherwise. A path that is not queryable fails
        /// without a warning. ValueExist is reset first so that only a value reported during
        /// UpdateDBaseSubscription counts. If none is, the binding is still notified once, which
        /// lets it fall back to its default value.
        /// </summary>
        public virtual bool TrySubscribe()
        {
            using var array = BindingHelper.Instance.GetBindingPath(gameObject, rawArray);
            if (array.Span.Length <= 0)
            {
                if (rawArray.Length == 0)
                {
                    Debug.LogWarningFormat(gameObject, "没有给绑定组件 {0} 设置绑定路径 {1}", GetType().Name, gameObject.GetFullName());
                }
                else
                {
                    Debug.LogWarningFormat(gameObject, "解析绑定路径 {0} 失败 {1}", rawString, gameObject.GetFullName());
                }

                return false;
            }

            if (!BindingHelper.Instance.IsQueryablePath(array.Span))
            {
                return false;
            }

            ValueExist = false;
            UpdateDBaseSubscription(array.Span);
            if (!ValueExist)
            {
                bindingComponent.OnSubscribeChanged(this);
            }

            return true;
        }

        protected abstract void UpdateDBaseSubscription(ReadOnlySpan<string> path);

        /// <summary>
        /// Resolves the path again to find what to clear. If it now resolves to nothing, the method
        /// returns without clearing anything.
        /// </summary>
        public virtual void Unsubscribe()
        {
            if (!IsSubscribed)
            {
                return;
            }

            using var array = BindingHelper.Instance.GetBindingPath(gameObject, rawArray);
            if (array.Span.Length <= 0)
            {
                return;
            }

            ClearDBaseSubscription(array.Span);
        }

        protected abstract void ClearDBaseSubscription(ReadOnlySpan<string> path);

        /// <summary>
        /// Clears the references so a pooled instance keeps no binding or path; subclasses enqueue
        /// it right after this.
        /// </summary>
        public virtual void Retain()
        {
            bindingComponent = null;
            rawString = null;
            rawArray = null;
        }

        /// <summary>
        /// Rebuilds path data from the current fields; after Retain both parts are null.
        /// </summary>
        public DBasePathData SaveAsData()
        {
            return new DBasePathData
            {
                RawString = rawString,
                Array = rawArray,
            };
        }
    }

    /// <summary>
    /// Follows the value of type T at a path. Each closed type has its own static pool, shared by
    /// every binding.
    /// </summary>
    public class DBaseSubscriber<T> : DBaseSubscriber
    {
        public static DBaseSubscriber<T> Obtain(IDBaseDataBinding component, DBasePathData data)
        {
            var ret = POOL.Count > 0 ? POOL.Dequeue() : new DBaseSubscriber<T>();
            ret.bindingComponent = component;
            ret.rawArray = data.Array;
            ret.rawString = data.RawString;
            return ret;
        }

        /// <summary>
        /// Subscribed means a callback is held; ClearDBaseSubscription is the only place that nulls
        /// it.
        /// </summary>
        public override bool IsSubscribed => OnChangeCallback != null;

        public T Value { get; private set; }

        private Action<T, bool> OnChangeCallback;

        private DBaseSubscriber() { }

        public override void Retain()
        {
            base.Retain();
            POOL.Enqueue(this);
        }

        /// <summary>
        /// An existing callback is unsubscribed before the new one is registered, so DBase never
        /// holds two callbacks from this subscriber.
        /// </summary>
        protected override void UpdateDBaseSubscription(ReadOnlySpan<string> path)
        {
            if (OnChangeCallback != null)
            {
                DBase.Instance.UnsubscribeData(path, OnChangeCallback);
            }

            OnChangeCallback = ReceiveValue;
            DBase.Instance.SubscribeData(path, OnChangeCallback);
        }

        protected override void ClearDBaseSubscription(ReadOnlySpan<string> path)
        {
            if (OnChangeCallback == null)
            {
                return;
            }

            DBase.Instance.UnsubscribeData(path, OnChangeCallback);
            OnChangeCallback = null;
        }

        /// <summary>
        /// Notifies when existence flips or the value differs. Example: state (0, false), then
        /// receive (0, true): the XOR is true, so it notifies although the value is equal.
        /// Receiving (5, true) twice in a row notifies only the first time.
        /// </summary>
        private void ReceiveValue(T value, bool exist)
        {
            if ((ValueExist ^ exist) || !EqualityComparer<T>.Default.Equals(Value, value))
            {
                Value = value;
                ValueExist = exist;
                bindingComponent.OnSubscribeChanged(this);
            }
        }

        private static Queue<DBaseSubscriber<T>> POOL = new Queue<DBaseSubscriber<T>>();
    }

    /// <summary>
    /// Follows only whether the node at a path exists, not its value.
    /// </summary>
    public class DBaseExistenceSubscriber : DBaseSubscriber
    {
        public static DBaseExistenceSubscriber Obtain(IDBaseDataBinding component, DBasePathData data)
        {
            var ret = POOL.Count > 0 ? POOL.Dequeue() : new DBaseExistenceSubscriber();
            ret.bindingComponent = component;
            ret.rawArray = data.Array;
            ret.rawString = data.RawString;
            return ret;
        }

        public override bool IsSubscribed => OnChangeCallback != null;

        private Action<DBase.DataExistence> OnChangeCallback;

        private DBaseExistenceSubscriber() { }

        public override void Retain()
        {
            base.Retain();
            POOL.Enqueue(this);
        }

        protected override void UpdateDBaseSubscription(ReadOnlySpan<string> path)
        {
            if (OnChangeCallback != null)
            {
                DBase.Instance.UnsubscribeExistence(path, OnChangeCallback);
            }

            OnChangeCallback = ReceiveValue;
            DBase.Instance.SubscribeExistence(path, OnChangeCallback);
        }

        protected override void ClearDBaseSubscription(ReadOnlySpan<string> path)
        {
            if (OnChangeCallback == null)
            {
                return;
            }

            // Reports Deleted before unsubscribing, so bound components see the data go away when
            // the binding stops.
            OnChangeCallback(DBase.DataExistence.Deleted);
            DBase.Instance.UnsubscribeExistence(path, OnChangeCallback);
            OnChangeCallback = null;
        }

        private void ReceiveValue(DBase.DataExistence exist)
        {
            // Only a change in existence notifies. Any state other than Deleted counts as
            // existing.
            if (ValueExist == (exist != DBase.DataExistence.Deleted))
            {
                return;
            }

            // The guard above has just shown that the flag differs from the new state, so flipping
            // it sets it to exist != Deleted.
            ValueExist = !ValueExist;
            bindingComponent.OnSubscribeChanged(this);
        }

        private static Queue<DBaseExistenceSubscriber> POOL = new Queue<DBaseExistenceSubscriber>();
    }

    /// <summary>
    /// Caches the first C found on targetGO or its children. A null cache triggers a new search,
    /// and Unity's == also treats a destroyed component as null. While no C exists, every access
    /// searches again.
    /// </summary>
    [Serializable]
    public abstract class CommonBindingTarget<C> : CommonBindingTarget
        where C : Component
    {
        protected C _myComponent = null;
        protected C MyComponent
        {
            get
            {
                if (_myComponent == null)
                {
                    _myComponent = GetTargetComponent<C>();
                }

                return _myComponent;
            }
        }

        /// <summary>
        /// Drops the cache so a destroyed component is not kept alive through it.
        /// </summary>
        public override void OnDestroy()
        {
            _myComponent = default(C);
        }
    }

    /// <summary>
    /// Base for plain serialized target objects that implement IBindingTarget&lt;T&gt; themselves;
    /// GetTarget and UpdateValue cast this object, not a component.
    /// </summary>
    [Serializable]
    public abstract class CommonBindingTarget
        : IBindingTargetData
    {
        [SerializeField]
        [HideInInspector]
        protected GameObject targetGO = null;

        [SerializeField]
        [HideInInspector]
        protected Component component = null;

        public GameObject GameObject
        {
            get { return targetGO; }
            set { targetGO = value; }
        }

        /// <summary>
        /// GetComponentInChildren also checks targetGO itself; with no targetGO the result is null.
        /// </summary>
        protected T GetTargetComponent<T>() where T : Component
        {
            if (!targetGO)
            {
                return default(T);
            }

            return targetGO.GetComponentInChildren<T>();
        }

        public IBindingTarget<T> GetTarget<T>()
        {
            return this as IBindingTarget<T>;
        }

        /// <summary>
        /// Requires this object to implement IBindingTarget&lt;T&gt; for the pushed T; otherwise
        /// the cast gives null and the call throws.
        /// </summary>
        public void UpdateValue<T>(T value)
        {
            (this as IBindingTarget<T>).UpdateValue(value);
        }

        public virtual void Initialize() { }
        public virtual void OnDestroy() { }
    }

    /// <summary>
    /// Binding component that produces T for its targets from one or more DBase paths. Subscribing
    /// follows the enabled state of the component.
    /// </summary>
    public abstract class DBaseDataBindingTo<T>
        : DataBindingTarget<T>
        , IDBaseDataBinding
        , ISerializationCallbackReceiver
    {
        [SerializeField]
        protected DBasePathDatum PathDatum;

        /// <summary>
        /// Parallel to PathDatum.Datum: slot i subscribes to path i, and StartBinding depends on
        /// that to log the right path.
        /// </summary>
        protected IDBaseSubscriber[] subscribers;
        public bool IsBinding { get; protected set; }
        protected virtual bool HasDefaultValue => false;

        /// <summary>
        /// Explicit implementations that expose the MonoBehaviour members to subscribers through
        /// IDBaseDataBinding.
        /// </summary>
        GameObject IDBaseDataBinding.gameObject => gameObject;
        T0 IDBaseDataBinding.GetComponentInParent<T0>() => GetComponentInParent<T0>();

        protected virtual void OnEnable()
        {
            StartBinding();
        }

        protected virtual void OnDisable()
        {
            StopBinding();
        }

        /// <summary>
        /// IsBinding is cleared first; subscribers that never subscribed return at once from
        /// Unsubscribe.
        /// </summary>
        public virtual void StopBinding()
        {
            IsBinding = false;
            foreach (var subscriber in subscribers)
            {
                if (subscriber != null)
                {
                    subscriber.Unsubscribe();
                }
            }
        }

        /// <summary>
        /// Stops at the first failed subscription. Subscribers before it stay subscribed, later
        /// ones are skipped, and IsBinding ends false. A value that does not exist yet is only
        /// logged, and only when no default value is configured.
        /// </summary>
        public virtual void StartBinding()
        {
            var error = false;
            foreach (var subscriber in subscribers)
            {
                if (subscriber != null)
                {
                    if (!subscriber.TrySubscribe())
                    {
                        error = true;
                        break;
                    }

                    if (subscriber.ValueExist == false && !HasDefaultValue)
                    {
                        // Looks the index up by reference so the log shows the path datum that
                        // belongs to this subscriber.
                        var index = Array.IndexOf(subscribers, subscriber);
                        using (var path = BindingHelper.Instance.GetBindingPath(gameObject, PathDatum.Datum[index].Array))
                        {
                            Debug.LogFormat(gameObject, "Dbase 节点 {0} 被订阅时数据尚不存在", string.Join(".", path.Span.ToArray()));
                        }
                    }
                }
            }

            IsBinding = !error;
        }

        public virtual void OnSubscribeChanged(IDBaseSubscriber subscriber)
        {
        }

        /// <summary>
        /// Unsubscribes whatever is still subscribed and hands each subscriber back to its pool.
        /// The array is then nulled, so the component must not bind again afterwards.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();

            foreach (var subscriber in subscribers)
            {
                if (subscriber == null) continue;
                if (subscriber.IsSubscribed)
                {
                    subscriber.Unsubscribe();
                }

                subscriber.Retain();
            }

            subscribers = null;
        }

        public virtual void OnBeforeSerialize()
        {
        }

        /// <summary>
        /// Only sizes the array. Derived Awake methods fill it (and size it themselves when no
        /// deserialization ran).
        /// </summary>
        public virtual void OnAfterDeserialize()
        {
            if (PathDatum.Datum == null)
            {
                return;
            }

            subscribers = new IDBaseSubscriber[PathDatum.Datum.Length];
        }

        /// <summary>
        /// Pads PathDatum to count paths: an unset path binds the context's own node, or
        /// TrySubscribe warns that no binding path is set. The subscribers are sized here too, for
        /// a component that no deserialization ran on.
        /// </summary>
        protected void PreparePaths(int count)
        {
            // Example: one serialized path and count 2 keeps slot 0 and adds an empty path in slot
            // 1; a null Datum becomes two empty paths.
            var datum = PathDatum.Datum ?? new DBasePathData[0];
            if (datum.Length < count)
            {
                var length = datum.Length;
                System.Array.Resize(ref datum, count);
                for (int i = length; i < count; i++)
                    datum[i] = new DBasePathData { RawString = "", Array = new string[0] };
                PathDatum.Datum = datum;
            }

            // A null array gives a null Length, which never equals datum.Length, so the array is
            // allocated.
            if (subscribers?.Length != datum.Length)
                subscribers = new IDBaseSubscriber[datum.Length];
        }
    }

    /// <summary>
    /// Holds the targets and pushes values to them. Initialization is lazy because
    /// UpdateTargetValue can run before Awake, for example when a subscriber reports during an
    /// early subscription.
    /// </summary>
    public abstract class DataBindingTarget<T> : MonoBehaviour, IHasBindingTarget<T>
    {
        /// <summary>
        /// SerializeReference lets each entry be a different serialized target class.
        /// FormerlySerializedAs loads data stored under the name Targets2 into this field.
        /// </summary>
        [SerializeField, SerializeReference, FormerlySerializedAs("Targets2")]
        protected IBindingTargetData[] Targets;

        private bool initialized;

        private void EnsureInitialized()
        {
            if (initialized)
            {
                return;
            }

            Initialize();
        }

        protected virtual void Initialize()
        {
            initialized = true;
            // Targets not filled in by the editor: the [BindingTargetType] target on this GameObject.
            if (Targets == null)
            {
                // Example: AnimatorSpeedBinding names AnimatorSpeedTarget. A Component type is
                // looked up on this GameObject and wrapped. Any other type is created with its
                // parameterless constructor.
                var type = ((BindingTargetType)Attribute.GetCustomAttribute(GetType(), typeof(BindingTargetType)))?.TargetType;
                IBindingTargetData target = null;
                if (type != null && typeof(Component).IsAssignableFrom(type))
                    target = new BindingTargetComponent { Component = GetComponent(type) };
                else if (type != null)
                    target = (IBindingTargetData)Activator.CreateInstance(type);

                if (target != null)
                    target.GameObject = gameObject;
                // Without the attribute Targets becomes empty, so the loops below and in
                // UpdateTargetValue do nothing.
                Targets = target == null ? new IBindingTargetData[0] : new[] { target };
            }

            foreach (var target in Targets)
            {
                target.Initialize();
            }
        }

        protected virtual void Awake()
        {
            EnsureInitialized();
        }

        /// <summary>
        /// Clearing the flag makes a later UpdateTargetValue run Initialize again; Targets itself
        /// stays as it is.
        /// </summary>
        protected virtual void OnDestroy()
        {
            foreach (var target in Targets)
            {
                target.OnDestroy();
            }

            initialized = false;
        }

        protected void UpdateTargetValue(T value)
        {
            EnsureInitialized();
            foreach (var target in Targets)
            {
                target.UpdateValue(value);
            }
        }
    }

    /// <summary>
    /// Source and target types are the same, so the transform returns the value unchanged.
    /// </summary>
    public abstract class DBaseDataBinding<T>
        : DBaseDataBindingTo<T, T>
    {
        protected override T TransformData(T source)
        {
            return source;
        }
    }

    /// <summary>
    /// Names the target class that DataBindingTarget uses when no Targets are serialized.
    /// </summary>
    public class BindingTargetType : Attribute
    {
        public Type TargetType { get; private set; }

        public BindingTargetType(Type type)
        {
            this.TargetType = type;
        }
    }
}
