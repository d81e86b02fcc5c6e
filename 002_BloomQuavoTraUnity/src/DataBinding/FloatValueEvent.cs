/*
 * Relays each bound float unchanged to the OnValueChanged event set up in the inspector.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Bloom.QuavoTra.Unity.DataBinding
{
    public class FloatValueEvent : MonoBehaviour, IBindingTarget<float>
    {
        public UnityEvent<float> OnValueChanged;

        public void UpdateValue(float value)
        {
            OnValueChanged.Invoke(value);
        }
    }
}
