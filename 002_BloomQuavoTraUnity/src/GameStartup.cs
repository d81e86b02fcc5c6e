using Bloom.QuavoTra.Common;
using Bloom.QuavoTra.Gameplay;
using Bloom.QuavoTra.Unity.UI.Extension;
using UnityEngine;

namespace Bloom.QuavoTra.Unity
{
    /// <summary>
    /// The start-up component of the first scene: pumps ThreadManager through UnityMainUpdate,
    /// registers UIManager's messages, checks for content updates, makes GameplayOnline the
    /// Gameplay instance and connects it to the game server set in the scene.
    /// </summary>
    public class GameStartup : MonoBehaviour
    {
        [SerializeField]
        public string Host = "localhost";
        [SerializeField]
        public int Port;
        [SerializeField]
        public string Account;
        [SerializeField]
        public string PasswordMD5;
        [SerializeField]
        public string Version;
        [SerializeField]
        public string DeviceUid;

        protected void Awake()
        {
            UnityMainUpdate.Instance.Init();
            UIManager.Instance.Init();
            AddressablesAssetManager.Instance.StartCheckContentUpdate();

            Singleton<Gameplay.Gameplay>.RegisterInstanceType<GameplayOnline>();
            var game = (GameplayOnline)Gameplay.Gameplay.Instance;
            game.Account = Account;
            game.PasswordMD5 = PasswordMD5;
            game.Version = Version;
            game.DeviceUid = DeviceUid;
            game.SetOnlineServer(Host, Port);
            game.Startup();
            OnlineServer.Game.Connect();
        }
    }
}
