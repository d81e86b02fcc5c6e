/*
 * Drives one tip instance. Run binds it to the tip id, moves it to the end of its siblings, shows
 * it, and starts the "Tipping" state on every Animator layer that has one. Each LateUpdate checks
 * whether any layer is still in that state; once none is, or the Animator is missing, Stop hands
 * the instance back to its TipAgent for recycling. The high execution order makes this check run
 * after the LateUpdate of other scripts.
 */
using Bloom.QuavoTra.Unity.DataBinding;
using UnityEngine;

namespace Bloom.QuavoTra.Unity
{
    /// <summary>
    /// Tip 运行时信息
    /// </summary>
    [DefaultExecutionOrder(10000)]
    public class TipRuntimeInfo : MonoBehaviour
    {
        /// <summary>
        /// Tip 代理
        /// </summary>
        [HideInInspector] public TipAgent Agent;
        /// <summary>
        /// 动画中的 Tipping 状态
        /// </summary>
        static readonly int TippingStateHash = Animator.StringToHash("Tipping");
        /// <summary>
        /// Tip 的ID
        /// </summary>
        int tipID;

        /// <summary>
        /// 无循环动画的 Animation Clip
        /// </summary>
        AnimationClip nonLoopAnimClip;
        /// <summary>
        /// 动画
        /// </summary>
        public Animator RunningAnimator;

        protected void Awake()
        {
            RunningAnimator = GetComponentInChildren<Animator>();
        }

        protected void OnEnable()
        {
        }

        protected void OnDisable()
        {
            // Stop sets tipID to -1 before Recycle deactivates the object, so the OnDisable that
            // follows does not call Stop a second time.
            if (tipID >= 0)
            {
                Stop();
            }
        }

        protected void LateUpdate()
        {
            // 如果不存在 Animator，我们认为 Tip 停止了
            if (RunningAnimator == null)
            {
                Stop();
                return;
            }

            bool isTipping = false;
            for (int i = 0; i < RunningAnimator.layerCount; ++i)
            {
                var current = RunningAnimator.GetCurrentAnimatorStateInfo(i);
                // With two layers, for example, the tip keeps running while either one is in
                // Tipping.
                isTipping = isTipping || current.shortNameHash == TippingStateHash;
            }

            // 没有任何一个Layer 处于 Tipping 状态中，我们认为 Tip 停止了。
            if (isTipping)
            {
                return;
            }

            Stop();
        }

        public void Run(int id)
        {
            tipID = id;
            gameObject.GetOrAddComponent<BindingContext>().SetAsRoot("Tip", id);
            gameObject.transform.SetAsLastSibling();
            gameObject.SetActive(true);
            if (RunningAnimator == null) return;
            for (int i = 0; i < RunningAnimator.layerCount; ++i)
            {
                if (RunningAnimator.HasState(i, TippingStateHash))
                {
                    RunningAnimator.Play(TippingStateHash, i, 0f);
                }
            }
        }

        public void Stop()
        {
            tipID = -1;
            Agent.Recycle(this);
        }
    }
}
