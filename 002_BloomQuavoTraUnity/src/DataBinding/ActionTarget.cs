/*
 * ActionTarget receives a bound value of type int, string, float, bool or object and forwards it
 * unchanged, boxed as object, to the single onValueChanged event, so listeners set up in the
 * inspector can react to any of these types. AnimatorSpeedBinding and AnimatorStateBinding are
 * DBase bindings that pass their value through unchanged. When Targets is not set, their
 * BindingTargetType attribute picks the target class that DataBindingTarget.Initialize creates.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Bloom.QuavoTra.Unity.DataBinding
{
    [DefaultExecutionOrder(20)]
    public class ActionTarget : MonoBehaviour,
        IBindingTarget<int>,
        IBindingTarget<string>,
        IBindingTarget<float>,
        IBindingTarget<bool>,
        IBindingTarget<object>
    {
        /// <summary>
        /// Every UpdateValue overload raises this one event, so a listener receives each type as
        /// object and must check the type itself.
        /// </summary>
        [SerializeField]
        public UnityEvent<object> onValueChanged = new UnityEvent<object>();

        protected void Awake()
        {
        }

        public void UpdateValue(int value)
        {
            onValueChanged.Invoke(value);
        }
        public void UpdateValue(bool value)
        {
            onValueChanged.Invoke(value);
        }
        public void UpdateValue(string value)
        {
            onValueChanged.Invoke(value);
        }
        public void UpdateValue(float value)
        {
            onValueChanged.Invoke(value);
        }
        public void UpdateValue(object value)
        {
            onValueChanged.Invoke(value);
        }
    }


    [DefaultExecutionOrder(20)]
    [BindingTargetType(typeof(AnimatorSpeedTarget))]
    public class AnimatorSpeedBinding : DBaseDataBinding<float>
    {
    }

    [DefaultExecutionOrder(20)]
    [BindingTargetType(typeof(AnimatorStateTarget))]
    public class AnimatorStateBinding : DBaseDataBinding<string>
    {
    }
}
