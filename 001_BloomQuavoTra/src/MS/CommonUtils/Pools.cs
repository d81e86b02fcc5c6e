using System.Collections.Generic;

namespace MS.CommonUtils
{
    public interface IObjectPool<T>
    {
        T Request();
        void Release(T obj);
    }

    /// <summary>
    /// The pool as named in MS.CommonUtils, where its callers and AutoAllocatePool&lt;T, B&gt; look for it.
    /// </summary>
    public class AutoAllocatePool<T> : Pool.AutoAllocatePool<T> where T : new()
    {
    }

    /// <summary>
    /// Lists handed out and taken back; Release clears the list.
    /// </summary>
    public static class ListPool<T>
    {
        private static readonly Pool.AutoAllocatePool<List<T>> pool = new Pool.AutoAllocatePool<List<T>>();

        public static List<T> Request()
        {
            return pool.Request();
        }

        public static void Release(List<T> list)
        {
            list.Clear();
            pool.Release(list);
        }
    }
}

namespace MS.CommonUtils.Pool
{
    /// <summary>
    /// Keeps released instances and creates a new one when none is left.
    /// </summary>
    public class AutoAllocatePool<T> : IObjectPool<T> where T : new()
    {
        private readonly Stack<T> items = new Stack<T>();

        public virtual T Request()
        {
            lock (items)
            {
                if (items.Count > 0) return items.Pop();
            }
            return new T();
        }

        public void Release(T obj)
        {
            lock (items) items.Push(obj);
        }

        public void PreAllocate(int count)
        {
            lock (items)
            {
                for (var i = 0; i < count; ++i) items.Push(new T());
            }
        }
    }
}
