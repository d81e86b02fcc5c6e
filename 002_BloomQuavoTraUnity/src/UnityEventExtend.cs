/*
 * Raises OnDisableEvent each time this component is disabled, so other code can react without
 * subclassing.
 */
using System;
using Bloom.QuavoTra.Common;
using UnityEngine;

namespace Bloom.QuavoTra.Unity
{
    public class UnityEventExtend : MonoBehaviour
    {
        public event Action OnDisableEvent;
        protected void OnDisable()
        {
            OnDisableEvent.SafeInvoke();
        }
    }
}
