/*
 * Provides a shared base for the Unity-side Lua tests and checks LuaBehaviour and LuaOperation
 * components. UnityLuaTest boots the Lua assembly once through Player.Boot, clears the Lua global
 * trace before each test and collects the stacks of logged exceptions. Behaviour builds a LuaAsset
 * and an injection list, then adds a LuaBehaviour through BindingTest's Add. Scripts append to
 * trace through the Log prelude. The tests build scenes, run frames with Player, and compare trace
 * against the expected order of lifecycle calls, events and values.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Bloom.QuavoTra.Common;
using Bloom.QuavoTra.Unity;
using Bloom.QuavoTra.Unity.DataBinding.UI;
using Tests.Binding;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

namespace Tests.Lua
{
    /// <summary>
    /// Base of the Unity-side Lua tests: 003 started once as Unity starts it (initialize methods in
    /// load order), a fresh scene and DBase per test, and a Lua global trace that scripts append to.
    /// </summary>
    public abstract class UnityLuaTest : BindingTest
    {
        /// <summary>
        /// Static, so Boot runs once for all derived test classes. The trace reset and log hook run
        /// for every instance.
        /// </summary>
        static bool booted;
        protected readonly List<string> stacks = new List<string>();

        protected UnityLuaTest()
        {
            if (!booted)
            {
                booted = true;
                Boot(null);
            }
            xLuaManager.Instance.SetGlobal("trace", "");
            // Every test instance adds its own handler. stacks keeps only the stack text of
            // LogType.Exception messages.
            Application.logMessageReceived += OnStack;
        }

        void OnStack(string message, string stack, LogType type)
        {
            if (type == LogType.Exception) stacks.Add(stack);
        }

        /// <summary>
        /// Hands Player.Boot the Lua Unity assembly so its initialize methods run, together with
        /// the build action; the first boot passes null.
        /// </summary>
        protected static void Boot(Action build) => Player.Boot(build, typeof(LuaUnity).Assembly);

        protected static string Trace => xLuaManager.Instance.GetGlobal<string>("trace");

        protected static void Lua(string code) => xLuaManager.Instance.DoScript(code, "test");

        /// <summary>A LuaBehaviour with its script asset and injections (name, GameObject pairs).</summary>
        protected static LuaBehaviour Behaviour(GameObject go, string code, params object[] injections)
        {
            var asset = ScriptableObject.CreateInstance<LuaAsset>();
            asset.assetPath = go.name + ".lua";
            asset.asset = new TextAsset(code);
            // Injections arrive as name and GameObject pairs, so the array is half the argument
            // count. The integer division drops an odd trailing item, and an item of the wrong
            // type throws InvalidCastException at the casts.
            var list = new LuaBehaviour.Injection[injections.Length / 2];
            for (int i = 0; i < list.Length; i++)
                list[i] = new LuaBehaviour.Injection { name = (string)injections[2 * i], value = (GameObject)injections[2 * i + 1] };
            // Fields are set by name: the script asset goes into luaScript and the pairs into
            // injections.
            return Add<LuaBehaviour>(go, "luaScript", asset, "injections", list);
        }

        // What scripts use to write to the global trace (their own assignments stay in their table).
        protected const string Log = "local function log(s) _G.trace = _G.trace .. s .. ' ' end\n";
    }

    /// <summary>
    /// [ModuleInitializer] makes the runtime call Integrate once when the test assembly loads,
    /// before any test code runs.
    /// </summary>
    static class LuaModuleStart
    {
        // As in the program, xLuaDBase is registered before anything makes DBase.Instance.
        [ModuleInitializer]
        internal static void Integrate() => xLuaModule.Integrate();
    }

    public class UnityBehaviourTests : UnityLuaTest
    {
        [Fact]
        public void LuaBehaviourRunsItsLifecycleInLua()
        {
            GameObject go = null;
            LuaBehaviour b = null;
            Scene(() =>
            {
                go = Go("Hero");
                // The chunk runs when the scene is built, with self and the injected target in
                // scope. awake and onenable also run during the build, while start and update need
                // frames.
                b = Behaviour(go, Log + @"
log('chunk:' .. self.gameObject.name .. ':' .. target.name)
function awake() log('awake') end
function start() log('start') end
function onenable() log('enable') end
function ondisable() log('disable') end
function ondestroy() log('destroy') end
function onsetvar(name) log(name .. '=' .. tostring(_ENV[name])) end
function update()
    log('update')
    _G.co = coroutine.running()
    coroutine.yield()
    log('resumed')
end", "target", Go("Target"));
            });
            Assert.Equal("chunk:Hero:Target awake enable ", Trace);
            // After two frames, start and the first update have run. update yields inside a
            // coroutine that it stores in co.
            Player.Frames(2);
            Assert.Equal("chunk:Hero:Target awake enable start update ", Trace);
            // Resuming from Lua logs resumed. The next frame then calls update again.
            Lua("coroutine.resume(co); _G.co = nil");
            Player.Frame();
            // Setting hp through a calculator calls onsetvar with the name, and the script reads
            // the value 7 from its _ENV.
            new BindingTargetLuaCalculator { VarName = "hp", Component = b }.UpdateValue(7);
            go.SetActive(false);
            UnityEngine.Object.Destroy(go);
            Player.Frame();
            Assert.Equal("chunk:Hero:Target awake enable start update resumed update hp=7 disable destroy ", Trace);
            Assert.Empty(exceptions);
        }

        [Fact]
        public void FailedUpdateIsLoggedWithWhereItFailed()
        {
            Scene(() => Behaviour(Go("B"), Log + "function update() log('update') end"));
            // Removing xpcall makes the first frame's update call fail before it logs anything.
            // The failure is recorded once with a stack containing XLua frames, and update runs
            // normally after xpcall is restored.
            Lua("_G.saved_xpcall = xpcall; _G.xpcall = nil");
            try { Player.Frame(); }
            finally { Lua("_G.xpcall = saved_xpcall; _G.saved_xpcall = nil"); }
            Player.Frame();
            Assert.Equal("update ", Trace);
            Assert.Single(stacks);
            Assert.Contains("XLua.", stacks[0]);
        }

        [Fact]
        public void CurrentIsThereForTheFirstScenesAwake()
        {
            Put("player.gold", 100);
            // Clears Current so the read in awake depends on it being set again during this Boot.
            Lua("_G.Current = nil");
            Boot(() =>
            {
                var player = Go("Player");
                Context(player, 0, "player");
                // awake runs in the first scene built by Boot and must already read the 100 put
                // above.
                Behaviour(Go("Gold", player), Log + "function awake() log(tostring(Current.player.gold)) end");
            });
            Assert.Equal("100 ", Trace);
        }

        [Fact]
        public void LuaOperationRunsOnItsEventsAndKeepsItsInjections()
        {
            GameObject go = null;
            LuaOperation op = null;
            Scene(() =>
            {
                go = Go("Op", null, typeof(Button));
                // RunOn combines Awake, OnEnable and OnClick. The script receives the value both
                // as its vararg and as value.
                op = Add<LuaOperation>(go, "RunOn", EventOperation.RunEvent.Awake | EventOperation.RunEvent.OnEnable | EventOperation.RunEvent.OnClick,
                    "luaScript", Log + "log(tostring(...) .. '/' .. tostring(value) .. '/' .. target.name)",
                    "injections", new[] { new LuaOperation.Injection { name = "target", value = Go("T") } });
            });
            go.GetComponent<Button>().onClick.Invoke();
            op.UpdateValue(5);
            go.SetActive(false);
            go.SetActive(true);
            // The first three entries come from Awake, OnEnable and the click, all without a
            // value. 5/5/T comes from UpdateValue. The last entry is the re-enable; disabling adds
            // nothing.
            Assert.Equal("nil/nil/T nil/nil/T nil/nil/T 5/5/T nil/nil/T ", Trace);
            Assert.Empty(exceptions);
        }

        [Fact]
        public void LuaOperationWithAnEmptyScriptIgnoresValues()
        {
            LuaOperation op = null;
            // With an empty luaScript and RunOn set to Awake, UpdateValue must still complete
            // without logging an exception.
            Scene(() => op = Add<LuaOperation>(Go("Empty"), "RunOn", EventOperation.RunEvent.Awake, "luaScript", ""));
            op.UpdateValue(1);
            Assert.Empty(exceptions);
        }
    }
}
