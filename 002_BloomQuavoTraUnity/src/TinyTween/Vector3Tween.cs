/*
 * Vector3 tween that gives the generic Tween base Vector3.Lerp as its interpolation function.
 */
namespace TinyTween
{
    using UnityEngine;

    public class Vector3Tween : Tween<Vector3>
    {
        static readonly LerpFunc<Vector3> LerpFunc = Vector3.Lerp;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public Vector3Tween() : base(LerpFunc)
        {

        }
    }
}
