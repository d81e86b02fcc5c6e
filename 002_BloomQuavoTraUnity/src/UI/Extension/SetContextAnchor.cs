/*
 * Writes the BindingContext found in its parents into a UIContentAnchor. A Button click sets it,
 * and a Toggle sets it when turned on and clears it when turned off. The context is captured as in
 * OpenPanel: on Reset, on OnValidate, and in Awake when still unset.
 */
using System;
using Bloom.QuavoTra.Unity;
using UnityEngine;
using UnityEngine.UI;

namespace Bloom.QuavoTra.Unity.UI.Extension
{
    public class SetContextAnchor : MonoBehaviour
    {
        public UIContentAnchor Target;
        [HideInInspector][SerializeField] public AnchorSegment AnchorData;

        protected void Awake()
        {
            if (TryGetComponent<UnityEngine.UI.Button>(out var button))
            {
                button.onClick.AddListener(SetAnchor);
            }
            else if (TryGetComponent<UnityEngine.UI.Toggle>(out var toggle))
            {
                toggle.onValueChanged.AddListener(onToggleChanged);
            }

            if (AnchorData.UIContext == null)
            {
                UpdateAnchorData();
            }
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
            var context = gameObject.GetComponentInParent<Bloom.QuavoTra.Unity.DataBinding.BindingContext>(true);
            if (context != null)
            {
                using (var path = context.GetFullPath())
                {
                    var name = Bloom.QuavoTra.Common.Singleton<Bloom.QuavoTra.Unity.DataBinding.BindingHelper>.Instance.GetPathCurrentName(path.Span);
                    if (name != null && AnchorData.UIContext != context)
                    {
                        AnchorData.UIContext = context;
                    }
                }
            }
        }

        public void SetAnchor()
        {
            // Target uses Unity's object test, so a destroyed anchor counts as missing.
            if (Target && AnchorData.UIContext != null)
            {
                Target.CurrentContent = AnchorData.UIContext;
            }
        }

        public void ClearAnchor()
        {
            // Only clears content this component set. If another toggle has already written its
            // own context, turning this one off leaves it in place, whatever order a toggle group
            // fires its events in.
            if (Target && AnchorData.UIContext != null)
            {
                if (Target.CurrentContent is Bloom.QuavoTra.Unity.DataBinding.BindingContext context && context == AnchorData.UIContext)
                {
                    Target.CurrentContent = null;
                }
            }
        }

        private void onToggleChanged(bool on)
        {
            if (!on)
            {
                ClearAnchor();
                return;
            }

            SetAnchor();
        }
    }
}
