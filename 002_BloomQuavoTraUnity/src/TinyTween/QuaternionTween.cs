/*
 * Quaternion tween giving the Tween base Quaternion.Lerp, which blends linearly and normalizes the
 * result instead of interpolating spherically like Slerp.
 */
namespace TinyTween
{
    using UnityEngine;

    public class QuaternionTween : Tween<Quaternion>
    {
        static readonly LerpFunc<Quaternion> LerpFunc = Quaternion.Lerp;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public QuaternionTween() : base(LerpFunc)
        {

        }
    }
}
