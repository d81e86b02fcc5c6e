/*
 * Tracks whether the online session is ready and drives the login handshake that makes it ready.
 * Gameplay holds a ready flag and raises GetReady or GetPending on each transition; a handler that
 * subscribes to GetReady after readiness runs at once. GameplayOnline hooks the game server's
 * open, close and error events. On open it sends Auth to get a token, then sends Login with that
 * token, and a successful Login reply marks the session ready. Timeouts set a retry flag that the
 * main-thread Update picks up, and a close or error clears the token and login state and fires
 * GetPending.
 */
using System;
using Bloom.QuavoTra.Common;

namespace Bloom.QuavoTra.Gameplay
{
    public class Gameplay : Singleton<Gameplay>
    {
        public string Account = string.Empty;
        public string DeviceUid = string.Empty;
        public string Version = string.Empty;

        private bool isReady = false;
        private event Action getReady;
        public event Action GetReady
        {
            add
            {
                // A handler added after readiness runs right away and is not stored, so it does
                // not run again on a later ready transition.
                if (this.isReady)
                {
                    value.Invoke();
                    return;
                }
                this.getReady += value;
            }
            remove
            {
                // A handler stored before readiness is removed even once the session is ready.
                this.getReady -= value;
            }
        }
        public event Action GetPending;

        public virtual void Startup()
        {
        }

        /// <summary>
        /// Clears readiness without firing GetPending.
        /// </summary>
        public virtual void Shutdown()
        {
            this.isReady = false;
        }

        /// <summary>
        /// Fires only on the pending-to-ready edge; further calls while ready do nothing.
        /// </summary>
        protected void FireGetReady()
        {
            if (this.isReady)
                return;
            this.isReady = true;
            this.getReady?.Invoke();
        }

        /// <summary>
        /// Fires only on the ready-to-pending edge, so a close followed by an error raises
        /// GetPending once.
        /// </summary>
        protected void FireGetPending()
        {
            if (!this.isReady)
                return;
            this.isReady = false;
            this.GetPending?.Invoke();
        }
    }

    public struct RequestAuth
    {
        public string account;
        public string password;

        /// <summary>
        /// args must hold at least two entries, each a string or null; otherwise the indexing or
        /// the cast throws.
        /// </summary>
        public RequestAuth(object[] args)
        {
            account = (string)args[0];
            password = (string)args[1];
        }
    }

    public class GameplayOnline : Gameplay
    {
        /// <summary>
        /// The account's credential, sent with Auth; the host sets it with Account.
        /// </summary>
        public string PasswordMD5 = string.Empty;
        /// <summary>
        /// While this is null, StartLoginGame sends Auth instead of Login.
        /// </summary>
        private string token = null;
        private bool loggedIn = false;
        /// <summary>
        /// A timeout sets this and the next main-thread Update consumes it, so the retry is sent
        /// from Update.
        /// </summary>
        private bool retryLoginGame = false;

        public GameplayOnline()
        {
        }

        public void SetOnlineServer(string host, int port)
        {
            OnlineServer.Game.Host = host;
            OnlineServer.Game.Port = port;
        }

        public override void Startup()
        {
            base.Startup();
            // Removing each handler before adding it keeps a repeated Startup from subscribing
            // twice.
            Singleton<ThreadManager>.Instance.UnregisterUpdateFromMain(Update);
            OnlineServer.Game.OnOpen -= StartLoginGame;
            OnlineServer.Game.OnClose -= this.OnGameServerClose;
            OnlineServer.Game.OnError -= this.OnGameServerError;
            OnlineServer.Game.OnOpen += StartLoginGame;
            OnlineServer.Game.OnClose += this.OnGameServerClose;
            OnlineServer.Game.OnError += this.OnGameServerError;
            Singleton<ThreadManager>.Instance.RegisterUpdateOnMain(Update);
            // Covers a connection that was opened before these handlers were attached.
            if (OnlineServer.Game.Connected)
            {
                this.StartLoginGame();
            }
        }

        public override void Shutdown()
        {
            this.loggedIn = false;
            this.token = null;
            Singleton<ThreadManager>.Instance.UnregisterUpdateFromMain(Update);
            OnlineServer.Game.OnOpen -= StartLoginGame;
            OnlineServer.Game.OnClose -= this.OnGameServerClose;
            OnlineServer.Game.OnError -= this.OnGameServerError;
            OnlineServer.Game.Close();
            base.Shutdown();
        }

        void Update()
        {
            if (this.retryLoginGame)
            {
                this.StartLoginGame();
            }
        }

        void OnGameServerClose()
        {
            this.FireGetPending();
            this.loggedIn = false;
            this.token = null;
        }

        void OnGameServerError()
        {
            this.FireGetPending();
            this.loggedIn = false;
            this.token = null;
        }

        void StartLoginGame()
        {
            this.retryLoginGame = false;
            // Once logged in, a retry or a repeated open does nothing.
            if (this.loggedIn)
                return;

            if (string.IsNullOrEmpty(this.token))
            {
                OnlineServer.Game.SendRequest<Auth, string>(new Auth { Account = this.Account, PasswordMD5 = this.PasswordMD5 }, OnAuthRespond, OnAuthTimeout);
                return;
            }
            OnlineServer.Game.SendRequest<Login, Login.Reply>(new Login { Account = this.Account, AccountId = this.Account, Version = this.Version, DeviceUid = this.DeviceUid, Token = this.token }, OnLoginRespond, OnLoginTimeout);
        }

        /// <summary>
        /// With the token stored, the next StartLoginGame takes the Login branch.
        /// </summary>
        void OnAuthRespond(string token)
        {
            this.token = token;
            this.StartLoginGame();
        }

        void OnLoginRespond(Login.Reply reply)
        {
            if (reply.Result)
            {
                this.loggedIn = true;
                this.FireGetReady();
            }
            else
            {
                // A rejected login leaves the token and loggedIn unchanged and sets no retry.
                TipManager.New("login_failed", "Reason", reply.Reason, "Data", reply.Data);
            }
        }

        void OnAuthTimeout()
        {
            this.retryLoginGame = true;
        }

        void OnLoginTimeout()
        {
            // Dropping the token makes the retry start again from Auth.
            this.token = null;
            this.retryLoginGame = true;
        }
    }
}
