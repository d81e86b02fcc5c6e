/*
 * A pool typed by base type B whose Request hands out T instances from an inner pool of T.
 */
using MS.CommonUtils.Pool;

namespace MS.CommonUtils
{
    public class AutoAllocatePool<T, B> : AutoAllocatePool<B> where T : B, new() where B : new()
    {
        readonly AutoAllocatePool<T> allocator = new AutoAllocatePool<T>();

        public override B Request()
        {
            return allocator.Request();
        }
    }
}
