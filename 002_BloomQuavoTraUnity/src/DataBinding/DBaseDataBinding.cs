using System;

using Bloom.QuavoTra.Common;

using MessagePack;

using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.Events;

namespace Bloom.QuavoTra.Unity.DataBinding
{
    [Serializable]
    public struct DBasePathData
    {
        public string RawString;
        public string[] Array;

        /// <summary>
        /// Both builders take subscribers from per-type pools. Call Retain on them when done so
        /// they return to the pool.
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

    [Serializable]
    public struct BindingTargetComponent
        : IBindingTargetData
    {
        [HideInInspector]
        public Component Component;

        private GameObject gameObject;
        /// <summary>
        /// Setting a GameObject different from the component's own GameObject drops the component.
        /// While a component is set, the getter returns the component's GameObject.
        /// </summary>
        [HideInInspector]
        public GameObject GameObject
        {
            get
            {
                if (Component != null)
                {
                    return Component.gameObject;
                }

                return gameObject;
            }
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
        /// Null when the component does not implement the target for T. UpdateValue then throws a
        /// NullReferenceException.
        /// </summary>
        public IBindingTarget<T> GetTarget<T>()
        {
            return Component as IBindingTarget<T>;
        }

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
}
