/*
 * Turns a bound bool into one of two inspector events: OnTrue fires for true and OnFalse for
 * false, on every update.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Bloom.QuavoTra.Unity.DataBinding
{
    public class BoolValueEvent : MonoBehaviour, IBindingTarget<bool>
    {
        public UnityEvent OnTrue;
        public UnityEvent OnFalse;

        public void UpdateValue(bool value)
        {
            if (value)
            {
                OnTrue.Invoke();
            }
            else
            {
                OnFalse.Invoke();
            }
        }
    }
}
