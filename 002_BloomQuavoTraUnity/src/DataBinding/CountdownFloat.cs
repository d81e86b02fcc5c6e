/*
 * Counts a bound float down to zero over that many seconds and pushes the current value to its
 * target each frame. UpdateValue takes a pooled tween and enables the component. Update advances
 * the tween and disables the component once it stops, and OnDestroy returns the tween to the pool.
 */
using UnityEngine;

using TinyTween;

namespace Bloom.QuavoTra.Unity.DataBinding
{
    [DefaultExecutionOrder(20)]
    public class CountdownFloat : DataBindingTarget<float>, IBindingTarget<float>
    {
        private Tween<float> tween;

        protected void OnEnable()
        {
            // With no countdown started there is nothing to advance, so enabling turns the
            // component straight back off.
            if (tween == null)
            {
                enabled = false;
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            if (tween == null)
            {
                return;
            }
            if (tween.State != TweenState.Stopped)
            {
                tween.Stop(StopBehavior.AsIs);
            }
            
            TweenPool<float>.ReturnTween(tween);
            tween = null;
        }

        protected void Update()
        {
            tween.Update(Time.deltaTime);
            UpdateTargetValue(tween.CurrentValue);
            if (tween.State == TweenState.Stopped)
            {
                enabled = false;
            }
        }

        public void UpdateValue(float value)
        {
            if (tween == null)
            {
                tween = TweenPool<float>.GetTween();
            }
            // Runs from value to 0 with a duration of value seconds, so 5 counts 5 down to 0 in
            // five seconds.
            tween.Start(value, 0, value, ScaleFuncs.Linear);
            enabled = true;
        }
    }
}
