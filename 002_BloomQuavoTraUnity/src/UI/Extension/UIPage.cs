/*
 * A page owns its panels and keeps one of them focused at a time. PrepareOpen picks the panel,
 * creating it from a template in Panels on first use, and moves it above the other panels. If the
 * new panel is full-screen, PrepareOpen hides the previous one and remembers it in openedPanels.
 * Open then activates the panel and gives it focus. When the focus panel is disabled, UIManager
 * calls ProcessFocusPanelClosed, which hands focus to the nearest lower panel that is still active
 * or was hidden that way.
 */
using System;
using System.Collections.Generic;

using Bloom.QuavoTra.Common;

using MessagePack;

using UnityEngine;

namespace Bloom.QuavoTra.Unity.UI.Extension
{
    [DisallowMultipleComponent]
    public class UIPage : MonoBehaviour
    {
        /// <summary>
        /// Read by UIManager.HandleOpenedPage when another page opens over this one.
        /// </summary>
        [Serializable]
        public enum OverlayMode
        {
            None,
            Destroy,
            Stack
        }

        [SerializeField]
        public OverlayMode Overlay = OverlayMode.Stack;
        [SerializeField]
        public UIPanel[] Panels;

        /// <summary>
        /// Panels hidden because a full panel opened over them; ProcessFocusPanelClosed may give
        /// them focus again.
        /// </summary>
        private List<UIPanel> openedPanels;

        public string Name => this.name;
        public UIPanel focusPanel { get; private set; }

        /// <summary>
        /// Compacts Panels so later loops can read panel.name without null checks. Example: [A,
        /// null, B] becomes [A, B].
        /// </summary>
        protected void Awake()
        {
            openedPanels = new List<UIPanel>();

            var nullCount = 0;
            for (int i = 0; i < Panels.Length; i++)
            {
                if (Panels[i] == null) nullCount++;
            }

            if (nullCount > 0)
            {
                var newPanels = new UIPanel[Panels.Length - nullCount];
                nullCount = 0;
                for (int i = 0; i < Panels.Length; i++)
                {
                    if (Panels[i] != null)
                    {
                        newPanels[nullCount++] = Panels[i];
                    }
                }

                Panels = newPanels;
            }
        }

        /// <summary>
        /// Reopening a page starts with no remembered hidden panels.
        /// </summary>
        protected void OnEnable()
        {
            openedPanels.Clear();
        }

        /// <summary>
        /// Clearing focusPanel makes the next PrepareOpen choose a panel anew.
        /// </summary>
        protected void OnDisable()
        {
            if (focusPanel == null)
            {
                return;
            }

            focusPanel.LostFocus();
            focusPanel.gameObject.SetActive(false);
            focusPanel = null;
        }

        /// <summary>
        /// panelName is not used; it focuses whatever PrepareOpen chose, and does nothing if it
        /// found no panel.
        /// </summary>
        public void Open(string panelName)
        {
            if (focusPanel == null)
            {
                return;
            }

            focusPanel.GetFocus();

            openedPanels.Remove(focusPanel);
        }

        public void PrepareOpen(string panelName, object anchor = null)
        {
            // With no panel name the first template is opened.
            if (string.IsNullOrEmpty(panelName) && Panels.Length > 0)
            {
                panelName = Panels[0].name;
            }

            var previous = focusPanel;

            // A different panel takes the focus away. The same panel, already active and with no
            // anchor, only logs a warning and still goes on, so CurrentContent is set to null.
            if (focusPanel != null && !string.IsNullOrEmpty(panelName))
            {
                if (focusPanel.name != panelName)
                {
                    focusPanel.LostFocus();
                    focusPanel = null;
                }
                else if (focusPanel.gameObject.activeSelf && anchor == null)
                {
                    Log.Warning("UIPage", "重复打开当前激活 Panel {0}", focusPanel.name);
                }
            }

            if (focusPanel == null)
            {
                var panel = GetPanel(panelName);
                if (panel == null)
                {
                    return;
                }

                // Kept inactive until Open calls GetFocus, which activates it.
                panel.gameObject.SetActive(false);
                focusPanel = panel;
            }

            focusPanel.CurrentContent = anchor;

            // Moves the focus panel just above the topmost other panel, leaving non-panel children
            // above it. Example: children [Bg, P1, P2, Overlay] with focus P1: Overlay is skipped,
            // P2 is found at index 2, and P1 moves there, giving [Bg, P2, P1, Overlay].
            for (int i = transform.childCount; i > 0; i--)
            {
                var child = transform.GetChild(i - 1);
                if (child == focusPanel)
                {
                    break;
                }

                if (child.TryGetComponent<UIPanel>(out var panel))
                {
                    focusPanel.transform.SetSiblingIndex(i - 1);
                    break;
                }
            }

            // Only a full panel hides the previous one; a smaller panel leaves it visible
            // underneath.
            if (previous != null)
            {
                if (previous != focusPanel && focusPanel.IsFullPanel)
                {
                    openedPanels.Add(previous);
                    previous.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Searches the siblings below the closed panel for one that is active or was hidden by a
        /// full panel, and moves it to the closed panel's index so it is back on top. If none is
        /// found, focusPanel still refers to the closed panel.
        /// </summary>
        public void ProcessFocusPanelClosed()
        {
            focusPanel.LostFocus();
            var index = focusPanel.transform.GetSiblingIndex();
            for (int i = index - 1; i >= 0; i--)
            {
                var child = transform.GetChild(i);
                if (child.TryGetComponent<UIPanel>(out var panel))
                {
                    if (openedPanels.Contains(panel) || child.gameObject.activeSelf)
                    {
                        // Back on top, so no longer hidden by a full panel.
                        openedPanels.Remove(panel);
                        focusPanel = panel;
                        focusPanel.GetFocus();
                        focusPanel.transform.SetSiblingIndex(index);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// An existing child with that name comes first. Otherwise the template is copied while
        /// deactivated, so the copy starts inactive; the template's own state is then restored.
        /// </summary>
        private UIPanel GetPanel(string panelName)
        {
            foreach (Transform child in transform)
            {
                if (child.name != panelName)
                {
                    continue;
                }

                if (child.TryGetComponent<UIPanel>(out var panel))
                {
                    return panel;
                }
            }

            foreach (var panel in Panels)
            {
                if (panel.name != panelName)
                {
                    continue;
                }

                var panelGO = panel.gameObject;
                var active = panelGO.activeSelf;
                panelGO.SetActive(false);
                var instance = Instantiate(panelGO, transform, false);
                // Placed at the bottom; PrepareOpen moves it above the other panels afterwards.
                instance.transform.SetAsFirstSibling();
                panelGO.SetActive(active);
                // Unity appends "(Clone)" to copies, so the name is reset for later name lookups.
                instance.name = panelGO.name;

                return instance.GetComponent<UIPanel>();
            }

            return null;
        }
    }
}
