/*
 * Counts a bound positive int down to zero over that many seconds with a pooled tween and pushes
 * each value to its target. When the countdown ends, Update disables the component and Cleanup
 * releases the tween. A value of zero or less ends any running countdown at once.
 */
using UnityEngine;

using TinyTween;

namespace Bloom.QuavoTra.Unity.DataBinding
{
    [DefaultExecutionOrder(20)]
    public class CountdownInt : DataBindingTarget<int>, IBindingTarget<int>
    {
        private Tween<int> tween;

        protected void OnEnable()
        {
            if (tween == null)
            {
                enabled = false;
            }
        }

        protected void Update()
        {
            tween.Update(Time.deltaTime);

            // On the finishing frame, Cleanup pushes the final value instead of the line below.
            if (tween.State == TweenState.Stopped)
            {
                enabled = false;
                Cleanup();
                return;
            }
            
            UpdateTargetValue(tween.CurrentValue);
        }

        public void UpdateValue(int value)
        {
            if (value <= 0)
            {
                // When idle there is no countdown to end, so zero is written straight to the
                // target.
                if (!enabled)
                {
                    UpdateTargetValue(0);
                    return;
                }
                
                if (tween != null)
                {
                    // Stopping with ForceComplete before Cleanup lets Cleanup push the value the
                    // tween ends on.
                    tween.Stop(StopBehavior.ForceComplete);
                }
                
                enabled = false;
                
                Cleanup();
                
                return;
            }

            if (tween == null)
            {
                tween = TweenPool<int>.GetTween();
            }
            tween.Start(value, 0, value, ScaleFuncs.Linear);
            enabled = true;
        }

        private void Cleanup()
        {
            if (tween == null)
            {
                return;
            }

            if (tween.State != TweenState.Stopped)
            {
                tween.Stop(StopBehavior.AsIs);
            }
            // Pushes the value the tween stopped at before the tween is returned to the pool and
            // dropped.
            UpdateTargetValue(tween.CurrentValue);
            TweenPool<int>.ReturnTween(tween);
            tween = null;
        }
    }
}
