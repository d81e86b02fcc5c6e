/*
 * Drives a GameObject's active state from a bound boolean, calling SetActive only when a target
 * exists and the state differs.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Bloom.QuavoTra.Unity.DataBinding
{
    public class GameObjectActiveTarget : CommonBindingTarget, IBindingTarget<bool>
    {
        public void UpdateValue(bool value)
        {
            if (!targetGO == true) return;
            if (value == targetGO.activeSelf) return;
            targetGO.SetActive(value);
        }
    }
}
