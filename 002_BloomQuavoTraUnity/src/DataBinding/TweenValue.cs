/*
 * Animates linearly toward each new bound value over TweenTime seconds, pushing every step to its
 * target and raising OnTweenBegin and OnTweenEnd. One pooled tween is taken on the first update
 * and kept. Disable and destroy stop the tween where it is, push its value and return it to the
 * pool.
 */
using TinyTween;
using UnityEngine;
using UnityEngine.Events;

namespace Bloom.QuavoTra.Unity.DataBinding
{
    public abstract class TweenValue<T> : DataBindingTarget<T>, IBindingTarget<T> where T : struct
    {
        public float TweenTime = 1;
        public bool UseDefaultValue = false;
        public T DefaultValue;
        
        public UnityEvent OnTweenBegin;
        public UnityEvent OnTweenEnd;

        private Tween<T> tween;
        
        /// <summary>
        /// Dropping the tween here means the next update starts fresh, either from DefaultValue or
        /// with a jump to the new value.
        /// </summary>
        protected void OnDisable()
        {
            if (tween == null)
            {
                return;
            }
            if (tween.State != TweenState.Stopped)
            {
                tween.Stop(StopBehavior.AsIs);
            }
            ProcessTweenValue();
            TweenPool<T>.ReturnTween(tween);
            tween = null;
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
            ProcessTweenValue();
            TweenPool<T>.ReturnTween(tween);
            tween = null;
        }

        protected void Update()
        {
            if (tween == null || tween.State != TweenState.Running)
            {
                return;
            }
                
            tween.Update(Time.deltaTime);

            ProcessTweenValue();
        }

        public void UpdateValue(T value)
        {
            OnTweenBegin?.Invoke();
            
            if (tween != null)
            {
                // Retargets from the value shown now, so a change mid-tween continues smoothly.
                // For example, at 40 of a 0-to-100 tween, a new value of 10 tweens from 40 to 10.
                tween.Start(tween.CurrentValue, value, TweenTime, ScaleFuncs.Linear);
            }
            else
            {
                tween = TweenPool<T>.GetTween();

                if (UseDefaultValue)
                {
                    tween.Start(DefaultValue, value, TweenTime, ScaleFuncs.Linear);
                }
                else
                {
                    // Without a default, the first value appears at once through a tween of
                    // near-zero length.
                    tween.Start(value, value, float.Epsilon, ScaleFuncs.Linear);
                }
            }

            // A zero-step update pushes the starting value to the target in this same call.
            tween.Update(0);
            ProcessTweenValue();
        }

        private void ProcessTweenValue()
        {
            UpdateTargetValue(tween.CurrentValue);
            if (tween.State == TweenState.Stopped)
            {
                OnTweenEnd?.Invoke();
            }
        }
    }
}
