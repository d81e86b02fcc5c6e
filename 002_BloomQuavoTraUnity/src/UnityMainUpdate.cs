/*
 * Init sets up the ThreadManager on the main thread; Update then pumps its main-thread work every
 * frame, after default-order scripts.
 */
namespace Bloom.QuavoTra.Unity
{
    [UnityEngine.DefaultExecutionOrder(1)]
    public class UnityMainUpdate : UnityEngine.SingletonComponent<UnityMainUpdate>
    {
        public void Init()
        {
            Common.Singleton<Common.ThreadManager>.Instance.InitOnMainThread();
        }

        protected void Update()
        {
            Common.Singleton<Common.ThreadManager>.Instance.UpdateOnMain();
        }
    }

}
