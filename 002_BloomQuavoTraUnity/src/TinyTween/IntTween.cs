namespace TinyTween
{
    /// <summary>
    /// One delegate shared by every instance. Only whole steps covered move the value off start,
    /// so a countdown from 10 shows 10 for its first second and 1 for its last.
    /// </summary>
    public class IntTween : Tween<int>
    {
        static readonly LerpFunc<int> LerpFunc = (start, end, progress) => start + (int)((end - (double)start) * progress);

        public IntTween() : base(LerpFunc)
        {

        }
    }
}
