/*
 * Color tween that hands Color.Lerp to the generic Tween base as its interpolation function.
 */
namespace TinyTween
{
    using UnityEngine;

    public class ColorTween : Tween<Color>
    {
        static readonly LerpFunc<Color> LerpFunc = Color.Lerp;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public ColorTween() : base(LerpFunc)
        {

        }
    }
}
