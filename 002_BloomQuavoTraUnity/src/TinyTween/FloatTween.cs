namespace TinyTween
{
    /// <summary>
    /// One delegate shared by every instance, not one per construction.
    /// </summary>
    public class FloatTween : Tween<float>
    {
        static readonly LerpFunc<float> LerpFunc = (start, end, progress) => start + (end - start) * progress;

        public FloatTween() : base(LerpFunc)
        {

        }
    }
}
