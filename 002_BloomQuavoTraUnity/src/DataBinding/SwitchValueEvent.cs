/*
 * Invokes the UnityEvent at index value in Cases, so a bound int picks one of several handlers.
 * Values that are negative or past the end of the list fire nothing.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace Bloom.QuavoTra.Unity.DataBinding
{
    public class SwitchValueEvent : MonoBehaviour, IBindingTarget<int>
    {
        public List<UnityEvent> Cases;

        public void UpdateValue(int value)
        {
            if (value < 0)
            {
                return;
            }
            if (value >= Cases.Count)
            {
                return;
            }
            
            Cases[value].Invoke();
        }
    }
}
