/*
 * Tests OnlineServer's message routing and request handling against a test Peer. Incoming messages
 * are arrays of a name and a payload, applied during frames to DBase, tips, entities and server
 * time, so each test sends first and then pumps frames until a marker appears. Requests are
 * MessagePack objects whose MessageName gives the command; replies are matched to callbacks by
 * cookie, and a timeout callback runs when no reply comes or there is no connection.
 */
using System;
using System.Collections.Generic;
using Bloom.QuavoTra.Common;
using Bloom.QuavoTra.Gameplay;
using MessagePack;
using Xunit;

namespace Bloom.QuavoTra.Tests
{
    /// <summary>
    /// rt_echo is the command name sent for this request type.
    /// </summary>
    [MessageName("rt_echo"), MessagePackObject]
    public struct Echo
    {
        [Key(0)] public int N;
    }

    public class OnlineServerTests
    {
        static OnlineServer Game => OnlineServer.Game;

        static T Get<T>(params string[] path)
        {
            // Fails with the dotted path as message when the value is missing or stored as another
            // type.
            Assert.True(DBase.Instance.Query<T>(path, out var v), string.Join(".", path));
            return v;
        }

        [Fact]
        public void RoutesEachServerMessage()
        {
            TestHero.Register();
            using var peer = GameLink.Connect();
            var tips = new List<int>();
            Action<string, int> onTip = (c, id) => tips.Add(id);
            TipManager.SubscribeTip("rt_tip", onTip);
            // dbase_keys below adds rt_b as the next path name, so the link target [key] is rt_b
            // and rt.link.v reads its v of 3.
            var key = DBase.Instance.AddPathName("rt_probe") + 1;
            peer.Send("[\"login_ok\",[\"rt_rid\",\"rt_srv\"]]");
            peer.Send("[\"sync_time\",[1.5]]");
            peer.Send("[\"dbase_keys\",[\"rt_b\"]]");
            peer.Send("[\"dbase_update\",{\"rt_b\":{\"v\":3,\"s\":\"x\"}}]");
            peer.Send($"[\"dbase_link\",[[\"rt\",\"link\"],[{key}]]]");
            peer.Send("[\"show_tip_code\",[\"rt_tip\",{\"text\":\"hi\"}]]");
            peer.Send("[\"entity_init\",[\"rt1\",7050,{\"i32\":4}]]");
            peer.Send("[\"field_update\",[\"rt1\",null,\"i32\",5]]");
            peer.Send("[\"rt_unknown\",1]");
            // A batch runs its parts in order; the malformed drop in the middle does not stop the
            // update after it.
            peer.Send("[\"batch_msg\",[[\"dbase_update\",{\"rt_batch\":{\"a\":1}}],[\"drop\",\"bad\"],[\"dbase_update\",{\"rt_batch\":{\"b\":2}}]]]");
            // Sent last, so once rt_done is present every earlier message has been handled.
            peer.Send("[\"dbase_update\",{\"rt_done\":1}]");
            Assert.True(Frames.Pump(() => DBase.Instance.Query<int>(new[] { "rt_done" }, out _)));
            Assert.Equal("rt_rid", Get<string>("me", "rid"));
            Assert.Equal("rt_srv", Get<string>("System", "ServerId"));
            // The sync_time value 1.5 is stored as 1500 under System.SyncTimeServer.
            Assert.Equal(1500L, Get<long>("System", "SyncTimeServer"));
            Assert.Equal(3, Get<int>("rt", "link", "v"));
            Assert.Equal("hi", Get<string>("Tip", tips[0].ToString(), "text"));
            Assert.Equal("rt_tip", Get<string>("Tip", tips[0].ToString(), "_code_"));
            var hero = (TestHero)EntityManager.Instance.GetObjectByRID("rt1");
            Assert.Equal(5, hero.I32);
            Assert.Equal(1, Get<int>("rt_batch", "a"));
            Assert.Equal(2, Get<int>("rt_batch", "b"));

            peer.Send("[\"drop\",[7050,\"rt1\",\"gone\"]]");
            Assert.True(Frames.Pump(() => EntityManager.Instance.GetObjectByRID("rt1") == null));
            var seen = new List<string>();
            // While an override is set, messages go to it instead of their handlers: login_ok
            // lands in seen and me.rid stays rt_rid.
            Game.SetMessageHandleOverride((name, data) => seen.Add(name + Peer.Json(data)));
            peer.Send("[\"login_ok\",[\"rt_o\",\"rt_o\"]]");
            Assert.True(Frames.Pump(() => seen.Count == 1));
            Game.RemoveMessageHandleOverride();
            Assert.Equal("login_ok[\"rt_o\",\"rt_o\"]", seen[0]);
            Assert.Equal("rt_rid", Get<string>("me", "rid"));

            TipManager.UnsubscribeTip("rt_tip", onTip);
            TipManager.NotifyTipDone(tips[0]);
            GameLink.Disconnect();
        }

        [Fact]
        public void DBaseUpdateShrinksAnArray()
        {
            // A shorter array replacing a longer one sets Count to 3 and removes indices 3 and 4;
            // PostFrameMessageProcessed is called as the frame loop would after messages.
            DBaseValue.ProcessSet(Peer.Msg("{\"rt_arr\":[100,101,102,103,104]}"));
            DBaseValue.ProcessSet(Peer.Msg("{\"rt_arr\":[200,201,202]}"));
            DBaseValue.PostFrameMessageProcessed();
            Assert.Equal((3, 202), (Get<int>("rt_arr", "Count"), Get<int>("rt_arr", "2")));
            Assert.False(DBase.Instance.Query<int>(new[] { "rt_arr", "3" }, out _));
            DBase.Instance.Delete(new[] { "rt_arr" });
        }

        [Fact]
        public void TimeMessageWaitsForItsFrameAndRunsOnce()
        {
            // Removing the sync-time handler leaves the explicit ProcessTimeMessage calls below to
            // decide which time messages run.
            Frames.DropSyncTimeHandler();
            using var peer = GameLink.Connect();
            int runs = 0;
            Action<string, int> onTip = (c, id) => { runs++; TipManager.NotifyTipDone(id); };
            TipManager.SubscribeTip("rt_timed", onTip);
            Game.ProcessTimeMessage(100f);
            // A time message runs once, when processed time reaches its stamp: the one at 100 runs
            // right away since time is already 100, the one at 100.5 waits through 100.25 and runs
            // at 101, and 102 runs nothing more.
            peer.Send("[\"time_msg\",100.5,[\"show_tip_code\",[\"rt_timed\"]]]");
            peer.Send("[\"time_msg\",100,[\"show_tip_code\",[\"rt_timed\"]]]");
            Assert.True(Frames.Pump(() => runs == 1));
            Game.ProcessTimeMessage(100.25f);
            Assert.Equal(1, runs);
            Game.ProcessTimeMessage(101f);
            Assert.Equal(2, runs);
            Game.ProcessTimeMessage(102f);
            Assert.Equal(2, runs);
            TipManager.UnsubscribeTip("rt_timed", onTip);
            GameLink.Disconnect();
        }

        [Fact]
        public void RepliesAreMatchedByCookie()
        {
            using var peer = GameLink.Connect();
            int a = -1, b = -1, bad = -1, timeouts = 0, texts = 0;
            bool nil = false;
            string text = "unset";
            Action timeout = () => timeouts++;
            Game.SendRequest<Echo, int>(new Echo { N = 1 }, v => a = v, timeout);
            Game.SendRequest<Echo, int>(new Echo { N = 2 }, v => b = v, timeout);
            Game.SendRequest<Echo, int>(new Echo { N = 3 }, v => nil = true, timeout);
            Game.SendRequest<Echo, int>(new Echo { N = 4 }, v => bad = v, timeout);
            Game.SendRequest<Echo, string>(new Echo { N = 5 }, v => { texts++; text = v; }, timeout);
            var r = new[] { peer.NextRequest(), peer.NextRequest(), peer.NextRequest(), peer.NextRequest(), peer.NextRequest() };
            Assert.Equal("rt_echo", r[0].cmd);
            Assert.Equal(2, Convert.ToInt32(((object[])r[1].command)[0]));
            // Replies come back out of order and still reach the right callback by cookie: null
            // does not call the int callback, a string reply to an int request gives 0, and 42 to
            // a string request gives null.
            peer.Reply(r[1].cookie, "rt_echo", "20");
            peer.Reply(r[0].cookie, "rt_echo", "10");
            peer.Reply(r[2].cookie, "rt_echo", "null");
            peer.Reply(r[3].cookie, "rt_echo", "\"x\"");
            peer.Reply(r[4].cookie, "rt_echo", "42");
            Assert.True(Frames.Pump(() => bad == 0 && texts == 1));
            Assert.Equal((10, 20, false, 0, null), (a, b, nil, timeouts, text));
            GameLink.Disconnect();
        }

        [Fact]
        public void RequestTimesOutAfter4sAndOnceWhenNotConnected()
        {
            GameLink.Disconnect();
            int early = 0, late = 0;
            // With no connection the timeout fires at once, and only once.
            Game.SendRequest<Echo, int>(new Echo(), v => { }, () => early++);
            Assert.Equal(1, early);
            using var peer = GameLink.Connect();
            var sent = DateTime.Now;
            Game.SendRequest<Echo, int>(new Echo(), v => { }, () => late++);
            peer.NextRequest();
            Assert.True(Frames.Pump(() => late == 1, 6000));
            // Once connected but unanswered, the timeout comes after about 4 seconds, checked as
            // between 3.9 and 6.
            Assert.InRange((DateTime.Now - sent).TotalSeconds, 3.9, 6);
            Assert.Equal(1, early);
            GameLink.Disconnect();
        }
    }
}
