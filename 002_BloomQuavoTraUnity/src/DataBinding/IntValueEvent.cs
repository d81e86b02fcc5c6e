/*
 * Relays each bound int unchanged to the OnValueChanged event set up in the inspector.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Bloom.QuavoTra.Unity.DataBinding
{
    public class IntValueEvent : MonoBehaviour, IBindingTarget<int>
    {
        public UnityEvent<int> OnValueChanged;

        public void UpdateValue(int value)
        {
            OnValueChanged.Invoke(value);
        }
    }
}
