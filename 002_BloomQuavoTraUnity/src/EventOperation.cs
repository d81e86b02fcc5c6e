/*
 * Runs a configurable operation in response to Unity lifecycle callbacks, UI input and animation
 * state, chosen by the RunOn bit mask. Awake first calls PrepareOperation, which subscribes to a
 * Button, Toggle or parent UIPanel found on the object and caches an Animator. Each callback then
 * checks its own flag and funnels into RunOperation. By default RunOperation invokes the protected
 * operation delegate, which subclasses assign, while overrides such as UIEventAction replace it
 * entirely. Update polls the Animator every frame to detect when every layer has finished, and
 * uses animationStoppedRunFlag so a stop fires once rather than every frame.
 */
using System;
using UnityEngine;

namespace Bloom.QuavoTra.Unity
{
    public abstract class EventOperation : MonoBehaviour
    {
        /// <summary>
        /// Bit mask, so several events can be combined, e.g. Awake | OnClick = 0x11; each handler
        /// tests its own bit with HasFlag.
        /// </summary>
        [Flags]
        public enum RunEvent
        {
            Awake = 1,
            Start = 2,
            OnEnable = 4,
            OnDisable = 8,
            OnClick = 0x10,
            OnDeselect = 0x20,
            OnPanelActive = 0x40,
            OnPanelDeactive = 0x80,
            OnAnimationStopped = 256,
            OnGameStopped = 0x8000,

        }

        /// <summary>
        /// PrepareOperation reads this mask during Awake to decide which listeners to attach, while
        /// the lifecycle handlers test it live each time they run.
        /// </summary>
        public RunEvent RunOn;
        /// <summary>
        /// 触发执行的操作
        /// </summary>
        protected Action<object> operation;

        /// <summary>
        /// Kept so PrepareOperation can remove the exact delegate it added before attaching again.
        /// </summary>
        private UnityEngine.Events.UnityAction clickAction = null;
        private UnityEngine.Events.UnityAction<bool> toggleAction = null;
        private UI.Extension.UIPanel parentPanel = null;
        private Animator animator = null;
        /// <summary>
        /// True once OnAnimationStopped has fired for the current stop; Update clears it when any
        /// layer loops or plays again.
        /// </summary>
        private bool animationStoppedRunFlag = false;


        /// <summary>
        /// The CallOperation overloads invoke operation directly, without testing RunOn; int and
        /// bool arguments are boxed into the object parameter.
        /// </summary>
        public virtual void CallOperation()
        {
            operation?.Invoke(null);
        }

        public virtual void CallOperation(object arg)
        {
            operation?.Invoke(arg);
        }

        public virtual void CallOperation(int arg)
        {
            operation?.Invoke(arg);
        }

        public virtual void CallOperation(bool arg)
        {
            operation?.Invoke(arg);
        }

        public virtual void CallOperation(string arg)
        {
            operation?.Invoke(arg);
        }

        protected virtual void Awake()
        {
            PrepareOperation();
            if (RunOn.HasFlag(RunEvent.Awake))
            {
                RunOperation(RunEvent.Awake);
            }
        }

        protected virtual void Start()
        {
            if (RunOn.HasFlag(RunEvent.Start))
            {
                RunOperation(RunEvent.Start);
            }
        }

        protected virtual void OnEnable()
        {
            if (RunOn.HasFlag(RunEvent.OnEnable))
            {
                RunOperation(RunEvent.OnEnable);
            }
        }

        protected virtual void OnDisable()
        {
            if (RunOn.HasFlag(RunEvent.OnDisable))
            {
                RunOperation(RunEvent.OnDisable);
            }
        }

        protected virtual void Update()
        {
            // Does nothing unless PrepareOperation found an Animator, which it only looks up when
            // OnAnimationStopped is in RunOn.
            if (animator == null) { return; }

            // Already fired: wait for any layer to loop or play again before re-arming, so a
            // finished clip holding at normalizedTime >= 1 does not fire every frame.
            if (animationStoppedRunFlag)
            {
                for (var i = 0; i < animator.layerCount; i++)
                {
                    var info = animator.GetCurrentAnimatorStateInfo(i);
                    if (info.loop)
                    {
                        animationStoppedRunFlag = false;
                        return;
                    }
                    // A state with positive length and normalizedTime below 1 is still playing;
                    // zero-length states count as finished.
                    if ((info.length > 0) && (info.normalizedTime < 1f))
                    {
                        animationStoppedRunFlag = false;
                        return;
                    }
                }

                return;
            }

            // Not yet fired: any looping or still-playing layer means the animation has not
            // stopped. Example: one layer with a non-looping clip at normalizedTime 1.0 passes
            // both checks, so the operation fires once; if a new state then starts at 0.2, the
            // branch above clears the flag and the next finish fires again.
            for (var i = 0; i < animator.layerCount; i++)
            {
                var info = animator.GetCurrentAnimatorStateInfo(i);
                if (info.loop)
                {
                    return;
                }
                if ((info.length > 0) && (info.normalizedTime < 1f))
                {
                    return;
                }
            }

            if (RunOn.HasFlag(RunEvent.OnAnimationStopped))
            {
                animationStoppedRunFlag = true;
                RunOperation(RunEvent.OnAnimationStopped);
            }
        }

        /// <summary>
        /// The parent panel outlives this component, so its listener is taken off here.
        /// </summary>
        protected virtual void OnDestroy()
        {
            if (parentPanel != null)
            {
                parentPanel.onFocusChange.RemoveListener(OnPanelFocusChange);
            }
        }

        protected virtual void OnApplicationQuit()
        {
            if (RunOn.HasFlag(RunEvent.OnGameStopped))
            {
                RunOperation(RunEvent.OnGameStopped);
            }
        }

        #region 其它方法
        /// <summary>
        /// 执行操作
        /// </summary>
        protected virtual void RunOperation(RunEvent evt, object arg = null)
        {
            // evt is unused here but available to overrides; arg is null for lifecycle events and
            // the bool state for toggle and panel events.
            operation?.Invoke(arg);
        }

        /// <summary>
        /// 准备执行操作
        /// </summary>
        protected virtual void PrepareOperation()
        {
            // Each block first detaches what an earlier call attached, so running this again
            // re-wires listeners to the current RunOn instead of stacking them.
            var selectable = GetComponent<UnityEngine.UI.Button>();
            if ((clickAction != null) && (selectable != null))
            {
                selectable.onClick.RemoveListener(clickAction);
            }
            if (RunOn.HasFlag(RunEvent.OnClick) && (selectable != null))
            {
                clickAction = OnClick;
                selectable.onClick.AddListener(clickAction);
            }

            var toggle = GetComponent<UnityEngine.UI.Toggle>();
            if (toggle)
            {
                if (toggleAction != null)
                {
                    toggle.onValueChanged.RemoveListener(toggleAction);
                    toggleAction = null;
                }
                // One toggle listener serves both flags; OnToggleSelect splits it by the new
                // value.
                if (RunOn.HasFlag(RunEvent.OnClick) || RunOn.HasFlag(RunEvent.OnDeselect))
                {
                    toggleAction = OnToggleSelect;
                    toggle.onValueChanged.AddListener(toggleAction);
                }
            }

            if (parentPanel != null)
            {
                parentPanel.onFocusChange.RemoveListener(OnPanelFocusChange);
                parentPanel = null;
            }
            if (RunOn.HasFlag(RunEvent.OnPanelActive) || RunOn.HasFlag(RunEvent.OnPanelDeactive))
            {
                // Searches this object first and then its ancestors; the nearest UIPanel wins.
                var panel = GetComponentInParent<UI.Extension.UIPanel>();
                if (panel != null)
                {
                    panel.onFocusChange.AddListener(OnPanelFocusChange);
                    parentPanel = panel;
                }
            }

            if (RunOn.HasFlag(RunEvent.OnAnimationStopped))
            {
                TryGetComponent(out animator);
            }
        }

        private void OnClick()
        {
            RunOperation(RunEvent.OnClick);
        }

        private void OnToggleSelect(bool isOn)
        {
            // Turning on runs as OnClick with arg true; turning off runs as OnDeselect with arg
            // false.
            if (isOn)
            {
                if (RunOn.HasFlag(RunEvent.OnClick))
                {
                    RunOperation(RunEvent.OnClick, isOn);
                }
            }
            else
            {
                if (RunOn.HasFlag(RunEvent.OnDeselect))
                {
                    RunOperation(RunEvent.OnDeselect, isOn);
                }
            }
        }

        private void OnPanelFocusChange(bool focus)
        {
            if (focus)
            {
                // Uses activeSelf, so only this object's own active flag is checked, not whether
                // its parents are active.
                if (this.gameObject.activeSelf && RunOn.HasFlag(RunEvent.OnPanelActive))
                {
                    RunOperation(RunEvent.OnPanelActive, focus);
                }
            }
            else
            {
                if (this.gameObject.activeSelf && RunOn.HasFlag(RunEvent.OnPanelDeactive))
                {
                    RunOperation(RunEvent.OnPanelDeactive, focus);
                }
            }
        }

        #endregion
    }
}
