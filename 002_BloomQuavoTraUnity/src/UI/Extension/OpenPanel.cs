/*
 * Opens a UIManager page and panel when its Button is clicked or its Toggle turns on, passing the
 * BindingContext found in its parents as the anchor. UpdateAnchorData captures that context on
 * Reset, OnValidate, parent changes and, if still unset, Awake; ExecuteAlways lets these run in
 * the editor too. With BindToggleValue set, the component registers with UIManager while enabled,
 * and DoAction can then push a toggle state back without reopening the panel.
 */
using System;
using Bloom.QuavoTra.Common;
using Bloom.QuavoTra.Unity.DataBinding;
using UnityEngine;
using UnityEngine.UI;

namespace Bloom.QuavoTra.Unity.UI.Extension
{
    [RequireComponent(typeof(UnityEngine.UI.Selectable))]
    [ExecuteAlways]
    public class OpenPanel : MonoBehaviour, IOpenAction
    {
        [HideInInspector][SerializeField] public string PageName;
        [HideInInspector][SerializeField] public string PanelName;

        [HideInInspector][SerializeField] public bool BindToggleValue;
        [HideInInspector][SerializeField] public AnchorSegment AnchorData;

        private bool syncToggleValue = false;

        protected void Awake()
        {
            // A Button takes precedence; the Toggle is only checked when there is no Button.
            if (TryGetComponent<UnityEngine.UI.Button>(out var button))
            {
                button.onClick.AddListener(onButtonClick);
            }
            else if (TryGetComponent<UnityEngine.UI.Toggle>(out var toggle))
            {
                if (toggle != null)
                {
                    toggle.onValueChanged.AddListener(onToggleChanged);
                }
            }

            if (AnchorData.UIContext == null)
            {
                UpdateAnchorData();
            }
        }

        protected void OnEnable()
        {
            if (BindToggleValue)
            {
                UIManager.Instance.RegisterOpen(this);
            }
        }

        protected void OnDisable()
        {
            if (BindToggleValue)
            {
                UIManager.Instance.UnregisterOpen(this);
            }
        }

        protected void OnTransformParentChanged()
        {
            UpdateAnchorData();
        }

        protected void Reset()
        {
            UpdateAnchorData();
        }

        protected void OnValidate()
        {
            UpdateAnchorData();
        }

        private void UpdateAnchorData()
        {
            // Searches this object and its ancestors, including inactive ones.
            var context = gameObject.GetComponentInParent<BindingContext>(true);
            if (context != null)
            {
                // The path is disposed at the end of the block, after its Span has been read.
                using (var path = context.GetFullPath())
                {
                    var name = Singleton<BindingHelper>.Instance.GetPathCurrentName(path.Span);
                    // The context is stored only when its path yields a current name, and only if
                    // it differs from the one already held.
                    if (name != null && AnchorData.UIContext != context)
                    {
                        AnchorData.UIContext = context;
                    }
                }
            }
        }

        private async void onButtonClick()
        {
            await UIManager.Instance.Open(PageName, PanelName, AnchorData.UIContext);
        }

        private async void onToggleChanged(bool on)
        {
            // Turning off never opens anything, and changes made by DoAction are ignored through
            // syncToggleValue.
            if (!on || syncToggleValue)
            {
                return;
            }
            await UIManager.Instance.Open(PageName, PanelName, AnchorData.UIContext);
        }

        public async void DoOpen()
        {
            await UIManager.Instance.Open(PageName, PanelName, AnchorData.UIContext);
        }

        public void DoAction(bool value)
        {
            if (TryGetComponent<UnityEngine.UI.Toggle>(out var toggle))
            {
                if (toggle.isOn != value)
                {
                    try
                    {
                        // The flag is raised before isOn is set because the Toggle raises
                        // onValueChanged synchronously into onToggleChanged; finally clears it
                        // even if a listener throws.
                        syncToggleValue = true;
                        toggle.isOn = value;
                    }
                    finally
                    {
                        syncToggleValue = false;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Serialized pair of a BindingContext and a key name; Clear resets both to null.
    /// </summary>
    [Serializable]
    public struct AnchorSegment
    {
        public BindingContext UIContext;
        public string KeyName;

        public void Clear()
        {
            UIContext = null;
            KeyName = null;
        }
    }
}
