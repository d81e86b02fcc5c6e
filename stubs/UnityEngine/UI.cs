// Stand-in for Unity's uGUI (UnityEngine.UI, UnityEngine.EventSystems.UIBehaviour), written from this
// project's callers. Widgets are plain data holders: nothing is drawn. Layout is real arithmetic on
// RectTransforms, and a layout marked for rebuild is rebuilt at once.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.EventSystems
{
    /// <summary>Base of the UI components: lifecycle methods that subclasses override.</summary>
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void Start() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }

        /// <summary>Enabled and on an active GameObject.</summary>
        public virtual bool IsActive() => enabled && gameObject.activeInHierarchy;
    }
}

namespace UnityEngine
{
    public enum TextAnchor
    {
        UpperLeft,
        UpperCenter,
        UpperRight,
        MiddleLeft,
        MiddleCenter,
        MiddleRight,
        LowerLeft,
        LowerCenter,
        LowerRight,
    }

    [Serializable]
    public class RectOffset
    {
        public int left;
        public int right;
        public int top;
        public int bottom;

        public RectOffset() { }
    }

    [Flags]
    public enum DrivenTransformProperties
    {
        None = 0,
        AnchorMaxX = 1 << 0,
        AnchorMaxY = 1 << 1,
        SizeDeltaX = 1 << 2,
        SizeDeltaY = 1 << 3,
    }

    /// <summary>Records which RectTransform properties a component drives (in Unity, for the editor).</summary>
    public struct DrivenRectTransformTracker
    {
        List<(Object driver, RectTransform rect, DrivenTransformProperties properties)> entries;

        public void Add(Object driver, RectTransform rectTransform, DrivenTransformProperties drivenProperties)
        {
            entries ??= new List<(Object, RectTransform, DrivenTransformProperties)>();
            entries.Add((driver, rectTransform, drivenProperties));
        }

        public void Clear() => entries?.Clear();
    }

    public class Canvas : Behaviour
    {
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        public Color color { get; set; } = new Color(1, 1, 1, 1);
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public interface ILayoutElement
    {
        void CalculateLayoutInputHorizontal();
        void CalculateLayoutInputVertical();
        float preferredWidth { get; }
        float preferredHeight { get; }
    }

    public interface ILayoutController
    {
        void SetLayoutHorizontal();
        void SetLayoutVertical();
    }

    public interface ILayoutSelfController : ILayoutController
    {
    }

    /// <summary>
    /// Holds a string. Its preferred size is measured as if every character were fontSize / 2 wide and
    /// every line fontSize high.
    /// </summary>
    public class Text : MaskableGraphic, ILayoutElement
    {
        [SerializeField] string m_Text = "";
        public int fontSize = 14;
        [NonSerialized] UnityAction onDirtyLayout;

        public string text
        {
            get => m_Text;
            set
            {
                value ??= "";
                if (m_Text == value)
                    return;
                m_Text = value;
                onDirtyLayout?.Invoke();
            }
        }

        /// <summary>The callback runs whenever the text changes.</summary>
        public void RegisterDirtyLayoutCallback(UnityAction action) => onDirtyLayout += action;
        public void UnregisterDirtyLayoutCallback(UnityAction action) => onDirtyLayout -= action;

        public void CalculateLayoutInputHorizontal() { }
        public void CalculateLayoutInputVertical() { }

        public float preferredWidth
        {
            get
            {
                var longest = 0;
                foreach (var line in m_Text.Split('\n'))
                    longest = Math.Max(longest, line.Length);
                return longest * fontSize * 0.5f;
            }
        }

        public float preferredHeight => m_Text.Length == 0 ? 0 : m_Text.Split('\n').Length * fontSize;
    }

    public class Image : MaskableGraphic
    {
        public Sprite sprite { get; set; }

        float m_FillAmount = 1;
        public float fillAmount
        {
            get => m_FillAmount;
            set => m_FillAmount = Mathf.Clamp01(value);
        }
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
    }

    public class Button : Selectable
    {
        public UnityEvent onClick = new UnityEvent();
    }

    public class Slider : Selectable
    {
        public float value { get; set; }
    }

    /// <summary>
    /// Turning a toggle on turns the other toggles of its group off; onValueChanged fires on every change.
    /// </summary>
    public class Toggle : Selectable
    {
        // Enabled toggles, so that a group finds its members (copies made by Instantiate included).
        static readonly List<Toggle> active = new List<Toggle>();

        [SerializeField] bool m_IsOn;
        [SerializeField] ToggleGroup m_Group;
        public UnityEvent<bool> onValueChanged = new UnityEvent<bool>();

        public ToggleGroup group
        {
            get => m_Group;
            set
            {
                m_Group = value;
                if (m_IsOn)
                    m_Group?.TurnOthersOff(this);
            }
        }

        public bool isOn
        {
            get => m_IsOn;
            set
            {
                if (m_IsOn == value)
                    return;
                m_IsOn = value;
                if (value)
                    m_Group?.TurnOthersOff(this);
                onValueChanged.Invoke(value);
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            active.Add(this);
        }

        protected override void OnDisable()
        {
            active.Remove(this);
            base.OnDisable();
        }

        internal static List<Toggle> ActiveIn(ToggleGroup group) => active.FindAll(t => t.m_Group == group);
    }

    public class ToggleGroup : UIBehaviour
    {
        /// <summary>When false, one active toggle of the group is always on.</summary>
        public bool allowSwitchOff;

        internal void TurnOthersOff(Toggle on)
        {
            foreach (var toggle in Toggle.ActiveIn(this))
                if (toggle != on)
                    toggle.isOn = false;
        }

        /// <summary>Leaves at most one toggle on, and one on at least unless allowSwitchOff.</summary>
        public void EnsureValidState()
        {
            var toggles = Toggle.ActiveIn(this);
            var on = toggles.Find(t => t.isOn);
            if (on != null)
                TurnOthersOff(on);
            else if (!allowSwitchOff && toggles.Count > 0)
                toggles[0].isOn = true;
        }
    }

    /// <summary>
    /// Base of layout components: rectChildren holds the active child RectTransforms, gathered in
    /// CalculateLayoutInputHorizontal, and SetChildAlongAxis places one child.
    /// </summary>
    public abstract class LayoutGroup : UIBehaviour, ILayoutElement, ILayoutController
    {
        [SerializeField] protected RectOffset m_Padding = new RectOffset();
        public RectOffset padding { get { return m_Padding; } set { SetProperty(ref m_Padding, value); } }

        [NonSerialized] List<RectTransform> m_RectChildren = new List<RectTransform>();
        protected List<RectTransform> rectChildren => m_RectChildren;

        protected RectTransform rectTransform => GetComponent<RectTransform>();

        public virtual void CalculateLayoutInputHorizontal()
        {
            m_RectChildren = new List<RectTransform>();
            var self = rectTransform;
            for (int i = 0; i < self.childCount; i++)
            {
                var child = self.GetChild(i) as RectTransform;
                if (child != null && child.gameObject.activeInHierarchy)
                    m_RectChildren.Add(child);
            }
        }

        public abstract void CalculateLayoutInputVertical();
        public abstract void SetLayoutHorizontal();
        public abstract void SetLayoutVertical();

        /// <summary>A layout group prefers the size it has.</summary>
        public virtual float preferredWidth => rectTransform.rect.width;
        public virtual float preferredHeight => rectTransform.rect.height;

        /// <summary>
        /// Places the child pos from this rect's left (axis 0) or top (axis 1) edge, size long on that axis.
        /// </summary>
        protected void SetChildAlongAxis(RectTransform rect, int axis, float pos, float size)
        {
            if (rect == null)
                return;
            LayoutUtility.Place(rect, axis, pos, size);
        }

        protected void SetProperty<T>(ref T currentValue, T newValue)
        {
            if ((currentValue == null && newValue == null) || (currentValue != null && currentValue.Equals(newValue)))
                return;
            currentValue = newValue;
            SetDirty();
        }

        protected void SetDirty()
        {
            if (!IsActive())
                return;
            LayoutRebuilder.MarkLayoutForRebuild(rectTransform);
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            SetDirty();
        }

        /// <summary>Children added, removed or resized (AutoSizeByText sends this upwards).</summary>
        protected virtual void OnTransformChildrenChanged()
        {
            SetDirty();
        }
    }

    public static class LayoutUtility
    {
        /// <summary>The largest preferred size (axis 0 width, 1 height) of the active layout elements on rect.</summary>
        public static float GetPreferredSize(RectTransform rect, int axis)
        {
            float size = 0;
            var components = new List<Component>();
            rect.GetComponents(components);
            foreach (var component in components)
            {
                if (!(component is ILayoutElement element) || !LayoutRebuilder.IsActive(component))
                    continue;
                size = Math.Max(size, axis == 0 ? element.preferredWidth : element.preferredHeight);
            }
            return size;
        }

        internal static void Place(RectTransform rect, int axis, float pos, float size)
        {
            // Anchored at the parent's top-left corner, so pos is the distance from that corner.
            var anchorMin = rect.anchorMin;
            var anchorMax = rect.anchorMax;
            anchorMin[axis] = axis == 0 ? 0 : 1;
            anchorMax[axis] = axis == 0 ? 0 : 1;
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            var sizeDelta = rect.sizeDelta;
            sizeDelta[axis] = size;
            rect.sizeDelta = sizeDelta;
            var anchored = rect.anchoredPosition;
            anchored[axis] = axis == 0 ? pos + size * rect.pivot[axis] : -pos - size * (1 - rect.pivot[axis]);
            rect.anchoredPosition = anchored;
        }
    }

    public static class LayoutRebuilder
    {
        static readonly HashSet<RectTransform> rebuilding = new HashSet<RectTransform>();

        internal static bool IsActive(Component component) =>
            component.gameObject.activeInHierarchy && (!(component is Behaviour behaviour) || behaviour.enabled);

        /// <summary>
        /// Rebuilds the layout of rect at once: the active layout elements calculate their horizontal
        /// input and the controllers set the horizontal layout, then the same for vertical.
        /// </summary>
        public static void MarkLayoutForRebuild(RectTransform rect)
        {
            if (rect == null || !rebuilding.Add(rect))
                return;
            try
            {
                var components = new List<Component>();
                rect.GetComponents(components);
                components.RemoveAll(c => !IsActive(c));
                foreach (var c in components)
                    (c as ILayoutElement)?.CalculateLayoutInputHorizontal();
                foreach (var c in components)
                    (c as ILayoutController)?.SetLayoutHorizontal();
                foreach (var c in components)
                    (c as ILayoutElement)?.CalculateLayoutInputVertical();
                foreach (var c in components)
                    (c as ILayoutController)?.SetLayoutVertical();
            }
            finally
            {
                rebuilding.Remove(rect);
            }
        }
    }
}
