/*
 * Vector4 tween that gives the generic Tween base Vector4.Lerp as its interpolation function.
 */
namespace TinyTween
{
    using UnityEngine;

    public class Vector4Tween : Tween<Vector4>
    {
        static readonly LerpFunc<Vector4> LerpFunc = Vector4.Lerp;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public Vector4Tween() : base(LerpFunc)
        {

        }
    }
}
