/*
 * Vector2 tween that gives the generic Tween base Vector2.Lerp as its interpolation function.
 */
namespace TinyTween
{
    using UnityEngine;

    public class Vector2Tween : Tween<Vector2>
    {
        static readonly LerpFunc<Vector2> LerpFunc = Vector2.Lerp;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public Vector2Tween() : base(LerpFunc)
        {

        }
    }
}
