/*
 * Drives the online login flow against a test Peer: the game sends an auth request with account
 * and password, the peer answers with a token, and the game then sends a login request carrying
 * that token with account, version and device. A true login reply raises GetReady, a closed socket
 * raises GetPending, a false reply with a reason makes a login_failed tip, and an unanswered login
 * sends the flow back to auth. Start must run before Auth, and Dispose shuts down both the game
 * and the peer after each test.
 */
using System;
using System.Collections.Generic;
using Bloom.QuavoTra.Common;
using Bloom.QuavoTra.Gameplay;
using Xunit;

namespace Bloom.QuavoTra.Tests
{
    public class LoginTests : IDisposable
    {
        GameplayOnline game;
        Peer peer;

        public void Dispose()
        {
            game?.Shutdown();
            peer?.Dispose();
        }

        /// <summary>
        /// Commands arrive as object arrays; index picks one argument.
        /// </summary>
        static object Field(object command, int index) => ((object[])command)[index];

        void Start(out Func<(int, int)> counts)
        {
            peer = GameLink.Connect();
            game = new GameplayOnline { Account = "ann", PasswordMD5 = "pw-ann", Version = "1.0", DeviceUid = "dev" };
            int ready = 0, pending = 0;
            game.GetReady += () => ready++;
            game.GetPending += () => pending++;
            counts = () => (ready, pending);
            game.Startup();
        }

        /// <summary>Answers auth with a token and returns the login request that follows.</summary>
        static (int cookie, string cmd, object command) Auth(Peer peer, string token, out string authCmd)
        {
            var auth = peer.NextRequest();
            Assert.Equal(("ann", "pw-ann"), (Field(auth.command, 0), Field(auth.command, 1)));
            authCmd = auth.cmd;
            peer.Reply(auth.cookie, auth.cmd, $"\"{token}\"");
            var login = peer.NextRequest();
            // The login request carries the account at 0, the version at 2, the device at 3 and
            // the token at 4.
            Assert.Equal((token, "ann", "1.0", "dev"), (Field(login.command, 4), Field(login.command, 0), Field(login.command, 2), Field(login.command, 3)));
            return login;
        }

        [Fact]
        public void LoginWithTheAuthTokenGetsReadyOnceAndADropGetsPending()
        {
            Start(out var counts);
            int early = 0;
            Action onEarly = () => early++;
            game.GetReady += onEarly;
            var login = Auth(peer, "tok-ann", out _);
            peer.Reply(login.cookie, login.cmd, "[true,null,null]");
            // Pump returns true once the condition holds, so readiness is waited for over frames
            // rather than assumed.
            Assert.True(Frames.Pump(() => counts().Item1 == 1));
            game.GetReady -= onEarly;
            // Thirty more frames must not raise GetReady a second time.
            Frames.Run(30);
            Assert.Equal((1, 0), counts());
            peer.Socket.Close();
            Assert.True(Frames.Pump(() => counts().Item2 == 1));
            // A handler removed after readiness does not run on the next one.
            OnlineServer.Game.Connect();
            peer.WaitClient();
            // The reconnect repeats the full auth then login sequence, which brings the ready
            // count to 2.
            login = Auth(peer, "tok-ann", out _);
            peer.Reply(login.cookie, login.cmd, "[true,null,null]");
            Assert.True(Frames.Pump(() => counts().Item1 == 2));
            Assert.Equal(1, early);
        }

        [Fact]
        public void FailedLoginMakesALoginFailedTip()
        {
            var tips = new List<int>();
            Action<string, int> onTip = (c, id) => tips.Add(id);
            TipManager.SubscribeTip("login_failed", onTip);
            Start(out var counts);
            var login = Auth(peer, "tok", out _);
            peer.Reply(login.cookie, login.cmd, "[false,\"banned\",null]");
            Assert.True(Frames.Pump(() => tips.Count == 1));
            // The reason from the reply is stored under Tip.<id>.Reason, and GetReady never fires.
            Assert.True(DBase.Instance.Query<string>(new[] { "Tip", tips[0].ToString(), "Reason" }, out var reason));
            Assert.Equal(("banned", 0), (reason, counts().Item1));
            TipManager.UnsubscribeTip("login_failed", onTip);
            TipManager.NotifyTipDone(tips[0]);
        }

        [Fact]
        public void LoginTimeoutRetriesFromAuth()
        {
            Start(out var counts);
            var login = Auth(peer, "tok", out var authCmd);
            // Nothing answers the login, so within 6000 ms the game sends a fresh auth request
            // instead of repeating login.
            var again = peer.NextRequest(6000);
            Assert.NotEqual(login.cmd, authCmd);
            Assert.Equal((authCmd, "ann"), (again.cmd, Field(again.command, 0)));
        }
    }
}
