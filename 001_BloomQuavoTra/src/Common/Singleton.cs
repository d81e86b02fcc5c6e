using System;

namespace Bloom.QuavoTra.Common
{
    public abstract class Singleton<T>
        where T : class, new()
    {
        /// <summary>
        /// Built on the first Instance access. It uses the registered instance if one was set by
        /// then.
        /// </summary>
        private static Lazy<T> lazyInstance = new Lazy<T>(CreateSingleton);
        public static T Instance => lazyInstance.Value;

        private static T registered;

        private static T CreateSingleton()
        {
            T value = registered;
            if (value == null)
            {
                value = new T();
            }
            return value;
        }
        public static void RegisterInstanceType<U>()
            where U : T, new()
        {
            if (lazyInstance.IsValueCreated)
            {
                // If the instance was already created as U (or a subtype of U), it is kept.
                // Otherwise it is reset, so the next Instance access returns the new U.
                if (Instance is U)
                {
                    return;
                }
                lazyInstance = new Lazy<T>(CreateSingleton);
            }
            registered = new U();
        }

        protected Singleton()
        {

        }
    }
}
