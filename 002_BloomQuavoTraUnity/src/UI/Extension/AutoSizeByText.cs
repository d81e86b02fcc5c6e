/*
 * Resizes its own RectTransform to the preferred size of the TextRect element plus padding on both
 * axes, acting as a layout self-controller. Awake hooks SetDirty into the Text's dirty-layout
 * callback so text changes queue a layout rebuild. The layout system then calls
 * SetLayoutHorizontal and SetLayoutVertical, which drive anchorMax and sizeDelta through
 * m_Tracker.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Bloom.QuavoTra.Unity.UI.Extension;

namespace Bloom.QuavoTra.Unity.UI.Extension
{
    [AddComponentMenu("Layout/Auto Size By Text", 150)]
    [ExecuteAlways]
    public class AutoSizeByText : UIBehaviour, ILayoutSelfController
    {
        [SerializeField] public RectTransform TextRect;
        [SerializeField] protected RectOffset m_Padding = new RectOffset();

        [System.NonSerialized] private RectTransform m_Rect;
        private RectTransform rectTransform
        {
            get
            {
                if (m_Rect == null)
                {
                    m_Rect = GetComponent<RectTransform>();
                }
                return m_Rect;
            }
        }

        private DrivenRectTransformTracker m_Tracker;

        public RectOffset padding { get { return m_Padding; } set { SetProperty(ref m_Padding, value); } }

        protected override void Awake()
        {
            base.Awake();
            if (TextRect == null)
                return;
            // TextRect must carry a Text component; OnDestroy removes this callback again.
            TextRect.GetComponent<Text>().RegisterDirtyLayoutCallback(SetDirty);
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            SetDirty();
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            // Releases the driven properties so they can be edited again while disabled.
            m_Tracker.Clear();
        }

        protected override void OnDestroy()
        {
            if (TextRect != null)
                TextRect.GetComponent<Text>().UnregisterDirtyLayoutCallback(SetDirty);
            base.OnDestroy();
        }

        private void HandleSelfFittingAlongAxis(int axis)
        {
            if (TextRect == null)
                return;
            // Marking the properties as driven stops them being edited by hand and lets Clear
            // release them later.
            m_Tracker.Add(this, rectTransform, (axis == 0 ? DrivenTransformProperties.AnchorMaxX : DrivenTransformProperties.AnchorMaxY) | (axis == 0 ? DrivenTransformProperties.SizeDeltaX : DrivenTransformProperties.SizeDeltaY));

            Vector2 anchorMax = rectTransform.anchorMax;
            // Collapsing anchorMax onto anchorMin makes sizeDelta the absolute size on this axis.
            // Example: preferred width 120 with padding left 8 and right 8 gives sizeDelta.x 136.
            anchorMax[axis] = rectTransform.anchorMin[axis];
            rectTransform.anchorMax = anchorMax;

            Vector2 sizeDelta = rectTransform.sizeDelta;
            sizeDelta[axis] = LayoutUtility.GetPreferredSize(TextRect, axis) + (axis == 0 ? padding.left + padding.right : padding.top + padding.bottom);
            rectTransform.sizeDelta = sizeDelta;

            // Notifies this object and its ancestors, wherever they handle
            // OnTransformChildrenChanged, that the size changed; no receiver is required.
            SendMessageUpwards("OnTransformChildrenChanged", SendMessageOptions.DontRequireReceiver);
        }

        public void SetLayoutHorizontal()
        {
            // Cleared only here because the horizontal pass runs before the vertical one, so both
            // axes end up registered.
            m_Tracker.Clear();
            HandleSelfFittingAlongAxis(0);
        }
        public void SetLayoutVertical()
        {
            HandleSelfFittingAlongAxis(1);
        }

        protected void SetDirty()
        {
            if (!IsActive())
                return;

            LayoutRebuilder.MarkLayoutForRebuild(rectTransform);
        }
        protected void SetProperty<T>(ref T currentValue, T newValue)
        {
            // Skips the rebuild when the value is unchanged; null counts as equal to null.
            if ((currentValue == null && newValue == null) || (currentValue != null && currentValue.Equals(newValue)))
                return;
            currentValue = newValue;
            SetDirty();
        }
    }
}
