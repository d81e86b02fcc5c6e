/*
 * Destroys its GameObject when the clip found at Awake reaches its end, by adding an animation
 * event at the clip's length that calls OnAnimationFinished.
 */
using UnityEngine;

namespace Bloom.QuavoTra.Unity
{
    public class AnimationAutoDestroy : MonoBehaviour
    {
        protected void Awake()
        {
            AnimationClip playingClip = null;
            if (TryGetComponent(out Animation anim))
            {
                playingClip = anim.clip;
            }

            // When both components exist, the Animator's clip replaces the Animation's clip.
            if (TryGetComponent(out Animator animator))
            {
                // Evaluated first: before its first update an Animator reports no current clip.
                animator.Update(0);
                // Takes the first clip playing on layer 0.
                playingClip = animator.GetCurrentAnimatorClipInfo(0)[0].clip;
            }
            
            AnimationEvent animationEvent = new AnimationEvent();
            animationEvent.time = playingClip.length;
            animationEvent.functionName = "OnAnimationFinished";
            playingClip.AddEvent(animationEvent);
        }

        /// <summary>
        /// Called by name through the added animation event.
        /// </summary>
        private void OnAnimationFinished()
        {
            Destroy(gameObject);
        }
    }

  
}
