/*
 * Tests the Lua layer end to end. LuaCore boots the xLua side once per process: it runs the
 * load-phase initialize methods and rebuilds the DBase node-data pools through the xLuaDBase
 * creator, and afterwards it runs chunks and reads globals. Each CoreLuaTests instance calls Boot
 * and resets DBase before its test; Dispose disconnects the game link, disposes any peer, and
 * resets DBase and Player. Tests feed data from a simulated server (Peer, GameLink,
 * GameServerProcess) or write it straight into DBase. They then run Lua and check what it reads,
 * what it sends to the server, and how subscriptions, tips, coroutine requests and reference
 * cleanup behave.
 */
using System;
using System.Reflection;
using System.Text;
using Bloom.QuavoTra.Common;
using Bloom.QuavoTra.Gameplay;
using Bloom.QuavoTra.Unity.DataBinding;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Bloom.QuavoTra.Tests
{
    /// <summary>003's load-phase methods as Unity runs them, once per process (the shared LuaEnv is a singleton).</summary>
    static class LuaCore
    {
        /// <summary>
        /// Guards only the load-phase work below. Frames.Init above the check still runs on every
        /// call.
        /// </summary>
        static bool booted;

        public static void Boot()
        {
            // This runs before the booted check, so every test gets Frames initialized even when
            // Lua is already up.
            Frames.Init();
            if (booted) return;
            booted = true;
            var lua = typeof(xLuaManager).Assembly;
            // SubsystemRegistration methods run before AfterAssembliesLoaded ones, which is the
            // order Unity uses.
            Player.RunInitializeMethods(RuntimeInitializeLoadType.SubsystemRegistration, lua);
            Player.RunInitializeMethods(RuntimeInitializeLoadType.AfterAssembliesLoaded, lua);
            // Earlier tests may have made value pools with no xLuaDBase creator set (a plain DBase,
            // or a test's own creator); make them again through xLuaDBase's, as in the program.
            const BindingFlags any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
            var treeNode = typeof(DBase).GetNestedType("TreeNode", any);
            // The private treeRoot field of DBase.Instance serves as the pool creator. The lines
            // below assume it has a public generic CreatePoolInstance method.
            var creator = typeof(DBase).GetField("treeRoot", any).GetValue(DBase.Instance);
            // The static NodeDataPoolCreator is replaced first, so pools created from now on also
            // come from this creator.
            treeNode.GetField("NodeDataPoolCreator").SetValue(null, creator);
            // Each listed element type has its lazyInstance replaced by a fresh pool from
            // CreatePoolInstance<T>. A type outside this list keeps whatever pool it already had.
            foreach (var t in new[] { typeof(string), typeof(long), typeof(int), typeof(double), typeof(bool), typeof(object) })
                treeNode.GetNestedType("NodeDataPool`1", any).MakeGenericType(t).GetField("lazyInstance", any)
                    .SetValue(null, creator.GetType().GetMethod("CreatePoolInstance").MakeGenericMethod(t).Invoke(creator, null));
        }

        /// <summary>Runs chunk through xLuaManager and returns what it left in its table's `result`.</summary>
        public static T Run<T>(string chunk, object context = null)
        {
            // If DoScript never invokes the callback, the caller gets default(T).
            T result = default;
            // The callback reads `result` from the table that DoScript passes it, so a chunk must
            // assign `result` rather than return it. The context argument is passed through to the
            // script.
            xLuaManager.Instance.DoScript(chunk, "test.lua", t => result = t.Get<T>("result"), context);
            return result;
        }

        /// <summary>
        /// Reads a real global, whereas Run reads from the chunk's own table.
        /// </summary>
        public static T Global<T>(string name) => xLuaManager.Instance.GetGlobal<T>(name);
    }

    public class CoreLuaTests : IDisposable
    {
        /// <summary>
        /// Prepended to chunks so they can call the xLuaDBase instance as X.
        /// </summary>
        const string X = "local X = CS.Bloom.QuavoTra.Common.xLuaDBase.Instance\n";
        /// <summary>
        /// Set only by tests that connect. Dispose handles it being null.
        /// </summary>
        Peer peer;

        public CoreLuaTests()
        {
            LuaCore.Boot();
            // Every test starts from an empty DBase, even though Boot does its load-phase work
            // only once.
            DBase.Instance.Reset();
        }

        public void Dispose()
        {
            GameLink.Disconnect();
            peer?.Dispose();
            DBase.Instance.Reset();
            Player.Reset(true);
        }

        /// <summary>
        /// Turns a dotted path into the key array that DBase.Set and Delete take; for example,
        /// "hero.name" becomes ["hero", "name"].
        /// </summary>
        static string[] P(string path) => path.Split('.');

        [Fact]
        public void ScriptReadsTheServersDbaseUpdateThroughDbase()
        {
            peer = GameLink.Connect();
            // The update arrives through the network side, so the next line pumps frames until Lua
            // sees the name instead of reading once.
            peer.Send("[\"dbase_update\",{\"hero\":{\"name\":\"Ann\",\"gold\":7}}]");
            Assert.True(Frames.Pump(() => LuaCore.Run<string>("result = Dbase.hero and Dbase.hero.name") == "Ann"));
            // gold 7 is read back through Run<long>, so it is compared as 7L.
            Assert.Equal(7L, LuaCore.Run<long>("result = Dbase.hero.gold"));
        }

        [Fact]
        public void GameServerCommandFromLuaReachesTheServer()
        {
            using var server = new GameServerProcess("");
            OnlineServer.Game.Host = "127.0.0.1";
            OnlineServer.Game.Port = server.Port;
            OnlineServer.Game.Connect();
            Assert.True(Frames.Pump(() => OnlineServer.Game.Connected));
            // The arguments after the command name go out as one JSON array, and a Lua table with
            // string keys becomes a JSON object, as the expected text below shows.
            LuaCore.Run<object>("GameServer.command('buy', 3, 'sword', {count = 2})");
            string printed = null;
            // Pumps frames until the server process has printed the line it received.
            Assert.True(Frames.Pump(() => server.Printed.TryDequeue(out printed)));
            Assert.Equal("[\"buy\",[3,\"sword\",{\"count\":2}]]", printed);
        }

        /// <summary>
        /// Wraps BindingTest's Context, passing 0 as its second argument, so this test can bind a
        /// GameObject to DBase nodes.
        /// </summary>
        sealed class Scene : global::Tests.Binding.BindingTest
        {
            public static BindingContext Absolute(GameObject go, params object[] nodes) => Context(go, 0, nodes);
        }

        [Fact]
        public void ScriptTablesSeeTheirContextGlobalsAndLiveBindingData()
        {
            var m = xLuaManager.Instance;
            var context = new object();
            m.SetGlobal("Greeting", "hi");
            // The plain assignment to leaked stays in the chunk's table, as the GetGlobal check
            // below confirms. ScriptContext resolves to the context object, and Greeting falls
            // through to the global set above.
            var t = m.LoadTable("leaked = 1; return { ctx = ScriptContext, g = Greeting }", "ctx.lua", context);
            Assert.Same(context, t.Get<object>("ctx"));
            Assert.Equal("hi", t.Get<string>("g"));
            Assert.Null(m.GetGlobal<object>("leaked"));
            // LoadString with a context also sees that context as ScriptContext.
            Assert.Same(context, m.LoadString("return ScriptContext", "f.lua", context).Call()[0]);

            Player.BeginScene();
            var root = new GameObject("root");
            // root is bound to the hero node. child is parented afterwards and reads that node
            // through BindingData.
            Scene.Absolute(root, "hero");
            var child = new GameObject("child");
            child.transform.SetParent(root.transform, false);
            Player.EndScene();
            DBase.Instance.Set(P("hero.name"), "Ann");
            // The function is built once. Calling it again after the second Set shows that
            // BindingData returns the live value, not a copy taken at load time.
            var read = m.LoadString<Func<string>>("return gameObject.name .. ':' .. BindingData.name", child);
            Assert.Equal("child:Ann", read());
            DBase.Instance.Set(P("hero.name"), "Bo");
            Assert.Equal("child:Bo", read());

            // core_mod is registered in package.preload and then required, so it ends up in
            // package.loaded.
            LuaCore.Run<object>("package.preload.core_mod = function() return {} end; require 'core_mod'");
            // Running the SubsystemRegistration methods again must drop core_mod while standard
            // modules such as string stay loaded. The assertion fails if either condition does not
            // hold.
            Player.RunInitializeMethods(RuntimeInitializeLoadType.SubsystemRegistration, typeof(xLuaManager).Assembly);
            Assert.False(LuaCore.Run<bool>("result = package.loaded.core_mod ~= nil or package.loaded.string == nil"));
        }

        [Fact]
        public void DbaseIsMirroredAndEditedFromLua()
        {
            var db = DBase.Instance;
            // The chunk below reads these as Dbase.m, as Dbase.arr (two entries, Count 2) and as
            // Dbase.items (x=3, y=1, z=2).
            db.Set(P("m.v"), 5L);
            db.Set(P("arr.0"), "a");
            db.Set(P("arr.1"), "b");
            db.Set(P("arr.Count"), 2);
            foreach (var (k, n) in new[] { ("x", 3), ("y", 1), ("z", 2) })
                db.Set(P("items." + k + ".n"), n);
            // Trace of the expected values. v stays 5 and n becomes 7. The path 'w.t' creates a
            // nested node holding deep. ln links to m, so ln.n is 7 and IsLinkNodeTo is true.
            // InsertKey at 0 shifts a and b up; setting 0 to z and deleting 1 leaves z,b with
            // Count 2. With min 2 the sorted list starts at z (n=2). After min becomes 1 and
            // RefreshList runs, the list is y,z,x: Count 3, entry 1 has n=2, entry 0 has n=1.
            Assert.Equal("5,7,deep,7,true,z,b,2,2,2,3,1", LuaCore.Run<string>(X + @"
X:UpdateData(Dbase.m, 'n', 7)
X:UpdateData(Dbase.m, 'w.t', 'deep')
X:UpdateLink(Dbase, 'ln', Dbase, 'm')
X:InsertKey(Dbase.arr, '0')
X:UpdateData(Dbase.arr, '0', 'z')
X:DeleteData(Dbase.arr, '1', true)
local by_n = { min = 2 }
function by_n:Begin() end
function by_n:End() end
function by_n:PreFilter(k) return true end
function by_n:Filter(k) return Dbase.items[k].n >= self.min end
function by_n:Compare(a, b) return Dbase.items[a].n - Dbase.items[b].n end
X:UpdateList(Dbase, 'lst', Dbase.items, by_n)
local first = Dbase.lst['0'].n
by_n.min = 1
X:RefreshList(Dbase.lst)
result = table.concat({ Dbase.m.v, Dbase.m.n, Dbase.m.w.t, Dbase.ln.n, tostring(X:IsLinkNodeTo(Dbase.ln, Dbase.m)),
    Dbase.arr['0'], Dbase.arr['1'], Dbase.arr.Count, first, Dbase.lst['1'].n, Dbase.lst.Count, Dbase.lst['0'].n }, ',')"));
            db.Delete(P("m.v"));
            // Deleting m.v and applying a server set that adds items.w with n=9, followed by the
            // post-frame step, brings lst to 4 entries without another RefreshList.
            DBaseValue.ProcessSet(Peer.Msg("{\"items\":{\"w\":{\"n\":9}}}"));
            DBaseValue.PostFrameMessageProcessed();
            Assert.Equal("nil,4", LuaCore.Run<string>("result = tostring(Dbase.m.v) .. ',' .. Dbase.lst.Count"));
        }

        [Fact]
        public void LuaUnsubscribesTheFunctionItSubscribed()
        {
            var db = DBase.Instance;
            // on_s is subscribed twice to s.v and once as a child subscriber of s.
            LuaCore.Run<object>(X + @"
_G.log = ''
function _G.on_s(exist, key) _G.log = _G.log .. tostring(exist) .. (key or '') .. ';' end
X:LuaSubscribe('s.v', on_s)
X:LuaSubscribe('s.v', on_s)
X:LuaSubscribeChild('s', on_s)");
            // Both unsubscribes happen before the Delete, so every entry in the final log must
            // come from this one Set.
            db.Set(P("s.v"), 1);
            // Each LuaUnsubscribe returns true for a function that was subscribed at that path.
            Assert.Equal("truetrue", LuaCore.Run<string>(X + "result = tostring(X:LuaUnsubscribe('s.v', on_s)) .. tostring(X:LuaUnsubscribe('s', on_s))"));
            db.Delete(P("s.v"));
            // Counts the ';' separators. Exactly two entries are allowed, and the Delete must add
            // none.
            Assert.Equal(2, LuaCore.Global<string>("log").Split(';').Length - 1);
        }

        [Fact]
        public void TipCallbacksRunInLuaAlsoForATipWithoutPayloadUntilUnsubscribed()
        {
            // on_tip and on_tip2 are both subscribed to full; only on_tip is subscribed to bare.
            LuaCore.Run<object>(X + @"
_G.tips = ''
function _G.on_tip(id, t) _G.tips = _G.tips .. tostring(t and t.text) .. ';' return true end
function _G.on_tip2(id, t) _G.tips = _G.tips .. '2' .. tostring(t and t.text) .. ';' return true end
X:LuaSubscribeTip('full', on_tip)
X:LuaSubscribeTip('full', on_tip2)
X:LuaSubscribeTip('bare', on_tip)");
            // full calls its callbacks in subscription order, which gives hi; then 2hi;.
            TipManager.Process(Peer.Msg("[\"full\",{\"text\":\"hi\"}]"));
            // A tip with no payload still reaches on_tip, with t as nil, which logs nil;.
            TipManager.Process(Peer.Msg("[\"bare\"]"));
            LuaCore.Run<object>(X + "X:LuaUnsubscribeTip('full', on_tip) X:LuaUnsubscribeTip('full', on_tip2)");
            // After both unsubscribes this tip adds nothing to the log.
            TipManager.Process(Peer.Msg("[\"full\",{\"text\":\"again\"}]"));
            Assert.Equal("hi;2hi;nil;", LuaCore.Global<string>("tips"));
        }

        [Fact]
        public void GameServerRequestFromACoroutineGetsTheReplyOrFalse()
        {
            peer = GameLink.Connect();
            // The request is made inside a coroutine. reply is set only after the peer answers and
            // frames are pumped.
            LuaCore.Run<object>("coroutine.wrap(function() _G.reply = GameServer.request('echo', 5) end)()");
            var request = peer.NextRequest();
            // The request's command is an object array of the arguments. Its first element is
            // converted with Convert.ToInt32 before the comparison.
            Assert.Equal(("echo", 5), (request.cmd, Convert.ToInt32(((object[])request.command)[0])));
            peer.Reply(request.cookie, request.cmd, "\"back\"");
            Assert.True(Frames.Pump(() => LuaCore.Global<object>("reply") != null));
            Assert.Equal("back", LuaCore.Global<string>("reply"));
            GameLink.Disconnect();
            // With the link down, reply is already false right after the call, without pumping any
            // frames.
            LuaCore.Run<object>("coroutine.wrap(function() _G.reply = GameServer.request('echo', 6) end)()");
            Assert.Equal(false, LuaCore.Global<object>("reply"));
        }

        [Fact]
        public void BadCommandArgumentIsALuaErrorAndSendsNothing()
        {
            peer = GameLink.Connect();
            // A function such as print cannot be sent as an argument, so pcall returns false and a
            // message. The next command's frame is the first one the peer receives, which proves
            // nothing was sent for the bad call.
            Assert.StartsWith("false", LuaCore.Run<string>("local ok, err = pcall(GameServer.command, 'bad', print); result = tostring(ok) .. err"));
            LuaCore.Run<object>("GameServer.command('good', 1)");
            Assert.Equal("[\"good\",[1]]", Peer.Json(peer.Next()));
        }

        [Fact]
        public void CommandTableWithAFloatKeySendsItsStringKeys()
        {
            peer = GameLink.Connect();
            // The 1.5 key is dropped and only the string key a remains, sent as an object.
            LuaCore.Run<object>("GameServer.command('f', { [1.5] = 'x', a = 1 })");
            Assert.Equal("[\"f\",[{\"a\":1}]]", Peer.Json(peer.Next()));
        }

        [Fact]
        public void RunLuaFromTheServerRunsAndReportsItsError()
        {
            peer = GameLink.Connect();
            // run_lua carries a name and Lua source. The next frame the peer receives is the
            // command sent by the snippet itself.
            peer.Send("[\"run_lua\",[\"snippet\",\"GameServer.command('from_lua', 2)\"]]");
            Assert.Equal("[\"from_lua\",[2]]", Peer.Json(peer.Next()));
            peer.Send("[\"run_lua\",[\"broken\",\"error('boom')\"]]");
            // The error text of a failing snippet is sent back to the server.
            Assert.Contains("boom", Peer.Json(peer.Next()));
        }

        [Fact]
        public void LuaOperationExportsItsFunctionsOnly()
        {
            xLuaManager.Instance.SetGlobal("OpKeep", 7L);
            // The operation defines OpHello and assigns OpKeep. Only the function becomes global,
            // and the existing OpKeep stays 7.
            LuaOperationManager.Instance.LoadLuaOperation("op.lua", "op", Encoding.UTF8.GetBytes("function OpHello(n) return 'hi ' .. n end OpKeep = 'shadow'"));
            Assert.Equal("hi 3", LuaCore.Run<string>("result = OpHello(3)"));
            Assert.Equal(7L, LuaCore.Global<long>("OpKeep"));
        }

        [Fact]
        public void FinalizedLuaReferencesAreReleasedWithinASecond()
        {
            const BindingFlags any = BindingFlags.NonPublic | BindingFlags.Instance;
            object Field(object o, string name) => o.GetType().GetField(name, any).GetValue(o);
            // Walks the private fields SharedEnv, lua and _translator to reach the queue of
            // finalized references.
            var translator = Field(Field(Field(xLuaManager.Instance, "SharedEnv"), "lua"), "_translator");
            var finalized = (System.Collections.ICollection)Field(translator, "finalizedReferences");
            // Twenty tables are created and dropped. Forcing a collection and waiting for
            // finalizers puts their references in finalizedReferences.
            for (int i = 0; i < 20; i++) xLuaManager.Instance.NewTable();
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Assert.NotEqual(0, finalized.Count);
            // Running frames for 1100 ms must empty that queue, which is the one-second bound in
            // the test name.
            Frames.Run(1100);
            Assert.Equal(0, finalized.Count);
        }
    }
}
