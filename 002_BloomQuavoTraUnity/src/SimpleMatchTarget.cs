/*
 * Retargets an Animator-driven motion so that it ends at a chosen local pose. Calc samples layer 0
 * of the Animator at the normalized times in PositionKeyFrames and RoationKeyFrames, one time per
 * axis, to measure how far the clip moves from its time-0 pose. It then stores a rotation and a
 * scale that map this displacement onto the move from the pose held at enable time to the match
 * target. LateUpdate passes each frame's animated pose through that mapping. A target set while
 * the component is disabled is applied at the next OnEnable.
 */
using UnityEngine;

namespace Bloom.QuavoTra.Unity
{
    /// <summary>
    /// 设置场景物体运动的起始终止状态
    /// </summary>
    [RequireComponent(typeof(Animator))]
    public class SimpleMatchTarget : MonoBehaviour
    {
        public Vector3 PositionKeyFrames = Vector3.one;
        public Vector3 RoationKeyFrames = Vector3.one;
        private Vector3 originPosition;
        private Vector3 originRotation;

        private Vector3 startPosition;
        private Vector3 startRotation;

        private Vector3 matchPosition;
        private Vector3 matchRotation;
        private bool hasTarget;

        private float translateScale;
        private float rotateScale;
        private Quaternion matchTranslateQ;
        private Quaternion matchRotateQ;

        /// <summary>
        /// Converts the target's world position and rotation into this object's parent space, to
        /// match the local values used everywhere else; this needs a parent.
        /// </summary>
        public void SetMatchTarget(Transform transform)
        {
            SetMatchTarget(base.transform.parent.InverseTransformPoint(transform.position),
                (Quaternion.Inverse(base.transform.parent.rotation) * transform.rotation).eulerAngles);
        }

        public void SetMatchTarget(Vector3 matchPosition, Vector3 matchRotation)
        {
            this.matchPosition = matchPosition;
            this.matchRotation = matchRotation;
            hasTarget = true;
            if (enabled)
            {
                Calc();
            }
        }

        /// <summary>
        /// Provisional reference pose; Calc replaces it with the pose sampled at normalized time 0.
        /// </summary>
        private void Awake()
        {
            originPosition = base.transform.localPosition;
            originRotation = base.transform.localEulerAngles;
        }

        private void OnEnable()
        {
            // The retargeted motion starts from wherever the object sits when it is enabled.
            startPosition = base.transform.localPosition;
            startRotation = base.transform.localEulerAngles;
            if (hasTarget)
            {
                Calc();
            }
        }

        private void Calc()
        {
            var animator = gameObject.GetComponent<Animator>();
            var state = animator.GetCurrentAnimatorStateInfo(0);
            // Saved so the animation can be put back where it was after the sampling below.
            var normalizedTime = state.normalizedTime;
            animator.Play(0, 0, 0);
            // Update(0) applies the sought pose to the transform without advancing time, so the
            // transform can be read straight after.
            animator.Update(0);
            originPosition = base.transform.localPosition;
            originRotation = base.transform.localEulerAngles;
            var keyPosition = Vector3.zero;
            var keyRotation = Vector3.zero;
            animator.Play(0, 0, PositionKeyFrames.x);
            animator.Update(0);
            keyPosition.x = base.transform.localPosition.x;
            // A new sample is skipped when a key time equals the previous one, because the
            // transform already holds that pose. The rotation X check compares against the last
            // position time for the same reason.
            if (PositionKeyFrames.y != PositionKeyFrames.x)
            {
                animator.Play(0, 0, PositionKeyFrames.y);
                animator.Update(0);
            }

            keyPosition.y = base.transform.localPosition.y;
            if (PositionKeyFrames.z != PositionKeyFrames.y)
            {
                animator.Play(0, 0, PositionKeyFrames.z);
                animator.Update(0);
            }

            keyPosition.z = base.transform.localPosition.z;
            if (RoationKeyFrames.x != PositionKeyFrames.z)
            {
                animator.Play(0, 0, RoationKeyFrames.x);
                animator.Update(0);
            }

            keyRotation.x = base.transform.localEulerAngles.x;
            if (RoationKeyFrames.y != RoationKeyFrames.x)
            {
                animator.Play(0, 0, RoationKeyFrames.y);
                animator.Update(0);
            }

            keyRotation.y = base.transform.localEulerAngles.y;
            if (RoationKeyFrames.z != RoationKeyFrames.y)
            {
                animator.Play(0, 0, RoationKeyFrames.z);
                animator.Update(0);
            }

            keyRotation.z = base.transform.localEulerAngles.z;
            animator.Play(0, 0, normalizedTime);
            animator.Update(0);
            var positionDelta = keyPosition - originPosition;
            var matchDelta = matchPosition - startPosition;
            // Ratio of lengths: a clip that moves 2 units toward a target 4 units away gives 2. A
            // zero clip displacement gives Infinity or NaN, and LateUpdate then applies no
            // scaling.
            translateScale = Mathf.Sqrt(matchDelta.sqrMagnitude / positionDelta.sqrMagnitude);
            matchTranslateQ = Quaternion.FromToRotation(positionDelta, matchDelta);
            var rotationDelta = keyRotation - originRotation;
            var matchRotationDelta = matchRotation - startRotation;
            rotateScale = Mathf.Sqrt(matchRotationDelta.sqrMagnitude / rotationDelta.sqrMagnitude);
            matchRotateQ = Quaternion.FromToRotation(rotationDelta, matchRotationDelta);
        }

        private void LateUpdate()
        {
            if (!hasTarget)
            {
                return;
            }

            // Runs after the Animator has written this frame's pose, so offset is the clip's
            // motion relative to its time-0 pose.
            var offset = base.transform.localPosition - originPosition;
            if (!float.IsInfinity(translateScale) && !float.IsNaN(translateScale))
            {
                var targetPosition = matchTranslateQ * offset * translateScale + startPosition;
                base.transform.localPosition = targetPosition;
            }
            else
            {
                Vector3 targetPosition = matchTranslateQ * offset + startPosition;
                base.transform.localPosition = targetPosition;
            }

            var euler = base.transform.localEulerAngles - originRotation;

            if (!float.IsInfinity(rotateScale) && !float.IsNaN(rotateScale))
            {
                var targetRotation = matchRotateQ * euler * rotateScale + startRotation;
                // The new rotation is applied only when IsValid accepts the computed angles;
                // otherwise the animated rotation stays.
                if (targetRotation.IsValid())
                {
                    base.transform.localRotation = Quaternion.Euler(targetRotation);
                }
            }
            else
            {
                var targetRotation = matchRotateQ * euler + startRotation;
                if (targetRotation.IsValid())
                {
                    base.transform.localRotation = Quaternion.Euler(targetRotation);
                }
            }
        }
    }
}
