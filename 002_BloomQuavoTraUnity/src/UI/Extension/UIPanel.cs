/*
 * Panel inside a UIPage. Its execution order of -100 runs it before components at the default
 * order. It tells UIManager about each disable so the top page can move focus, and raises
 * onFocusChange with true or false. GetFocus also activates it. Exceptions thrown by listeners are
 * logged rather than passed on.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Bloom.QuavoTra.Unity.UI.Extension
{
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(-100)]
    public class UIPanel : UIContentAnchor
    {
        public bool IsFullPanel = false;
        public UnityEvent<bool> onFocusChange = null;

        public string Name => name;

        protected void Awake()
        {
        }

        protected virtual void OnDisable()
        {
            // UIManager ignores this unless the panel is the focus panel of the active top page.
            UIManager.Instance.ProcessPanelDisabled(this);
        }

        public void GetFocus()
        {
            gameObject.SetActive(true);
            try
            {
                onFocusChange.Invoke(true);
            }
            catch (System.Exception e)
            {
                Common.Log.Exception(e);
            }
        }

        public void LostFocus()
        {
            try
            {
                onFocusChange.Invoke(false);
            }
            catch (System.Exception e)
            {
                Common.Log.Exception(e);
            }
        }
    }
}
