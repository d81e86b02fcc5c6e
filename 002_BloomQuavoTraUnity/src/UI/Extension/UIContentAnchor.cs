/*
 * Holds one arbitrary content object and reports changes through onChange. The setter notifies
 * only while the object is active in the hierarchy. OnEnable replays the current value so
 * listeners catch up on changes made while inactive, and the -100 execution order runs it before
 * default-order scripts.
 */
using UnityEngine;

namespace Bloom.QuavoTra.Unity.UI.Extension
{
    [UnityEngine.DefaultExecutionOrder(-100)]
    [DisallowMultipleComponent]
    public class UIContentAnchor : MonoBehaviour
    {
        [HideInInspector]
        public object CurrentContent
        {
            get
            {
                return currentContent;
            }
            set
            {
                currentContent = value;
                if (this.gameObject.activeInHierarchy && onChange != null)
                {
                    onChange.Invoke(value, this);
                }
            }
        }

        private object currentContent;
        public UnityEngine.Events.UnityEvent<object, UIContentAnchor> onChange;

        protected virtual void OnEnable()
        {
            if (onChange != null)
            {
                onChange.Invoke(CurrentContent, this);
            }
        }
    }
}
