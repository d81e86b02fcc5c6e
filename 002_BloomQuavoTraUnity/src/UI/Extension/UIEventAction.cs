/*
 * Invokes the DoAction Unity event for every triggering event, ignoring which event fired and its
 * argument.
 */
using UnityEngine;

namespace Bloom.QuavoTra.Unity.UI.Extension
{
    public class UIEventAction : EventOperation
    {
        public UnityEngine.Events.UnityEvent DoAction;

        protected override void RunOperation(RunEvent evt, object arg = null)
        {
            DoAction?.Invoke();
        }
    }
}
