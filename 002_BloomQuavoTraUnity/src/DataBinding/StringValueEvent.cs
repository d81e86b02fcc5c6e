/*
 * Relays each bound string unchanged to the OnValueChanged event set up in the inspector.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Bloom.QuavoTra.Unity.DataBinding
{
    public class StringValueEvent : MonoBehaviour, IBindingTarget<string>
    {
        public UnityEvent<string> OnValueChanged;

        public void UpdateValue(string value)
        {
            OnValueChanged.Invoke(value);
        }
    }
}
