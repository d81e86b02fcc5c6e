namespace TinyTween
{
    /// <summary>
    /// Ready-made scale functions.
    /// </summary>
    public static class ScaleFuncs
    {
        /// <summary>
        /// Progress unchanged.
        /// </summary>
        public static readonly ScaleFunc Linear = progress => progress;
    }
}
