/*
 * Gives each T one lazily created instance that survives scene loads: the first Instance read
 * builds a new GameObject, adds the registered component type and marks it DontDestroyOnLoad.
 * RegisterInstanceType swaps in a subtype U, but it only takes effect if called before that first
 * read.
 */
namespace UnityEngine
{
    public abstract class SingletonComponent<T> : MonoBehaviour where T : MonoBehaviour
    {
        public static T Instance
        {
            get { return lazyInstance.Value; }
        }

        private static System.Lazy<T> lazyInstance;
        private static System.Type registered;

        static SingletonComponent()
        {
            registered = typeof(T);
            lazyInstance = new System.Lazy<T>(CreateSingleton);
        }

        private static T CreateSingleton()
        {
            var gameObject = new GameObject($"{typeof(T).Name} (singleton)");
            T component = gameObject.AddComponent(registered) as T;
            DontDestroyOnLoad(gameObject);
            return component;
        }

        public static void RegisterInstanceType<U>() where U : T
        {
            registered = typeof(U);
        }
    }
}
