using System;
using System.Collections.Generic;
using System.Linq;
using Bloom.QuavoTra.Common;
using Bloom.QuavoTra.Gameplay;
using Bloom.QuavoTra.Unity;
using Bloom.QuavoTra.Unity.DataBinding;
using Bloom.QuavoTra.Unity.UI.Extension;
using MessagePack;
using TinyTween;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

namespace Tests.UI
{
    public class ComponentTests : StandInTest
    {
        /// <summary>
        /// Runs a linear 2-second tween and samples it after 1 s to get the midpoint. The second 1
        /// s step must stop it exactly at b.
        /// </summary>
        static T Half<T>(Tween<T> tween, T a, T b) where T : struct
        {
            tween.Start(a, b, 2, ScaleFuncs.Linear);
            tween.Update(1);
            var half = tween.CurrentValue;
            tween.Update(1);
            Assert.Equal(TweenState.Stopped, tween.State);
            Assert.Equal(b, tween.CurrentValue);
            return half;
        }

        [Fact]
        public void TweensBlendTheirTypesToTheEnd()
        {
            Assert.Equal(new Vector2(1, 2), Half(new Vector2Tween(), Vector2.zero, new Vector2(2, 4)));
            Assert.Equal(new Vector3(1, 1, 1), Half(new Vector3Tween(), Vector3.zero, new Vector3(2, 2, 2)));
            Assert.Equal(new Vector4(0, 1, 0, 1), Half(new Vector4Tween(), new Vector4(0, 0, 0, 0), new Vector4(0, 2, 0, 2)));
            Assert.Equal(new Color(0.5f, 0.5f, 0.5f, 1), Half(new ColorTween(), new Color(0, 0, 0, 1), new Color(1, 1, 1, 1)));
            // Quaternions are compared by Euler z to 2 digits: halfway from 0 to 90 degrees is 45.
            Assert.Equal(45f, Half(new QuaternionTween(), Quaternion.Euler(Vector3.zero), Quaternion.Euler(new Vector3(0, 0, 90))).eulerAngles.z, 2);
            var pooled = TweenPool<float>.GetTween();
            Assert.Equal(5f, Half(pooled, 0f, 10f));
            TweenPool<float>.ReturnTween(pooled);
            // A returned tween is the one the next GetTween hands out.
            Assert.Same(pooled, TweenPool<float>.GetTween());
        }

        [Fact]
        public void FrameAnimationStepsThroughItsSprites()
        {
            Player.BeginScene();
            var go = Make("Coin", null, typeof(SpriteRenderer));
            var anim = go.AddComponent<SimpleFrameAnimation>();
            anim.FrameRate = 10;
            anim.Sprites = new[] { new Sprite(), new Sprite(), new Sprite(), new Sprite() };
            var broken = Make("Broken", null, typeof(SpriteRenderer)).AddComponent<SimpleFrameAnimation>();
            Player.EndScene();
            // broken has no Sprites set, and the test expects it to have disabled itself.
            Player.Frames(2, 0.25f);
            Assert.Same(anim.Sprites[2], go.GetComponent<SpriteRenderer>().sprite);
            Assert.False(broken.enabled);
        }

        // D18: the rotation follows the offset from the clip's first pose, as the position does, so
        // the object does not jump when the clip starts. Rotations are local, under a rotated parent.
        [Fact]
        public void MatchTargetStretchesTheClipOntoTheTarget()
        {
            var root = Make("Root");
            root.transform.localEulerAngles = new Vector3(0, 0, 30);
            var spot = Make("Spot", root.transform);
            spot.transform.localPosition = new Vector3(6, 0, 0);
            spot.transform.localEulerAngles = new Vector3(0, 0, 100);
            var go = Make("Jumper", root.transform);
            go.transform.localEulerAngles = new Vector3(0, 0, 10);
            var clip = go.AddComponent<Animator>().AddState("Jump", 1);
            clip.SetCurve("", typeof(Transform), "localPosition.x", new AnimationCurve(new Keyframe(0, 0), new Keyframe(1, 2)));
            clip.SetCurve("", typeof(Transform), "localEulerAngles.z", new AnimationCurve(new Keyframe(0, 10), new Keyframe(1, 40)));
            var match = go.AddComponent<SimpleMatchTarget>();
            match.SetMatchTarget(spot.transform);
            // At half the clip, x is 3, halfway from the start 0 to the spot's 6, although the
            // curve alone gives 1. z is 55, halfway from the start 10 to the spot's local 100,
            // although the curve gives 25.
            Player.Frame(0.5f);
            Assert.Equal(3f, go.transform.localPosition.x, 3);
            Assert.Equal(55f, go.transform.localEulerAngles.z, 2);
            Player.Frame(0.5f);
            Assert.Equal(6f, go.transform.localPosition.x, 3);
            Assert.Equal(100f, go.transform.localEulerAngles.z, 2);

            // Matched while a second state plays: that state is sampled and plays on.
            var leaper = Make("Leaper", root.transform);
            var animator = leaper.AddComponent<Animator>();
            animator.AddState("Idle", 1);
            var leap = animator.AddState("Leap", 1);
            leap.SetCurve("", typeof(Transform), "localPosition.x", new AnimationCurve(new Keyframe(0, 0), new Keyframe(1, 3)));
            animator.Play("Leap");
            leaper.AddComponent<SimpleMatchTarget>().SetMatchTarget(new Vector3(6, 0, 0), Vector3.zero);
            Player.Frame(1f);
            Assert.Equal(6f, leaper.transform.localPosition.x, 3);
        }

        [Fact]
        public void AnimationAutoDestroyRemovesItsObjectWhenTheClipEnds()
        {
            var go = Make("Pop");
            go.AddComponent<Animator>().AddState("Pop", 0.5f);
            go.AddComponent<AnimationAutoDestroy>();
            // Two 0.2 s frames cover 0.4 s of a 0.5 s clip, so the object still exists; the next
            // 0.2 s passes the end and it is destroyed.
            Player.Frames(2, 0.2f);
            Assert.True(go != null);
            Player.Frame(0.2f);
            Assert.True(go == null);
        }

        [Fact]
        public void HelpersAndSiblingUpdate()
        {
            var canvas = Make("Canvas");
            var list = Make("List", canvas.transform);
            var hidden = Make("Hidden", list.transform);
            hidden.SetActive(false);
            var item = Make("Item", list.transform);
            var other = Make("Other", canvas.transform);
            // Item moves after Hidden, to index 1 among all children, but it is the first active
            // child, so its active index is 0.
            item.AddComponent<SiblingUpdateComponent>().MoveToLastSibling();
            Assert.Equal(1, list.transform.GetSiblingIndex());
            Assert.Equal("Canvas/List/Item", item.GetFullName());
            Assert.Equal(0, item.transform.GetActiveSiblingIndex());
            Assert.Same(item.GetOrAddComponent<SiblingUpdateComponent>(), item.GetComponent<SiblingUpdateComponent>());
            var names = new List<string>();
            // Only Item has the component at this point, so the walk under Canvas finds just it.
            canvas.IterateChildren<SiblingUpdateComponent>(c => names.Add(c.name));
            Assert.Equal(new[] { "Item" }, names);

            var rect = Make("Rect", null, typeof(RectTransform)).GetComponent<RectTransform>();
            rect.GetLocalCorners(out var min, out var max);
            // A new RectTransform here is 100 by 100 around a centred pivot, so its corners are at
            // plus and minus 50.
            Assert.Equal(new Vector3(-50, -50, 0), min);
            Assert.Equal(new Vector3(50, 50, 0), max);
            Assert.Equal(new Vector3(1, -1, 0), new Vector2Int(1, -1).ToVector3());
            // The conversion truncates toward zero: 1.9 gives 1 and -1.9 gives -1.
            Assert.Equal(new Vector2Int(1, -1), new Vector2(1.9f, -1.9f).ToVector2Int());
            Assert.False(new Vector3(float.NaN, 0, 0).IsValid());

            var ticks = new List<float>();
            var done = 0;
            other.AddComponent<SiblingUpdateComponent>().AttachTimer(0.5f, () => done++, ticks.Add);
            // Four 0.2 s frames cover the 0.5 s timer, which completes once; the tick callback has
            // run at least once by then.
            Player.Frames(4, 0.2f);
            Assert.Equal(1, done);
            Assert.NotEmpty(ticks);
        }

        [Fact]
        public void FlexibleGridLayoutPlacesCellsByDirectionAndAlignment()
        {
            Player.BeginScene();
            var grid = Make("Grid", null, typeof(RectTransform)).GetComponent<RectTransform>();
            grid.sizeDelta = new Vector2(300, 300);
            for (int i = 0; i < 7; i++) Make("Cell" + i, grid, typeof(RectTransform));
            var layout = grid.gameObject.AddComponent<FlexibleGridLayout>();
            Set(layout, "m_LayoutAlignment", TextAnchor.MiddleCenter);
            Player.EndScene();
            var last = (RectTransform)grid.GetChild(6);
            // 7 cells in 300 by 300 make a 3 by 3 grid of 100-unit cells. The seventh is alone on
            // the third row, and with MiddleCenter it sits in the middle column at (150, -250).
            Assert.Equal(new Vector2(100, 100), last.sizeDelta);
            Assert.Equal(new Vector2(150, -250), last.anchoredPosition);
            layout.layoutDirection = FlexibleGridLayout.Direction.LowerRightToLeft;
            layout.layoutAlignment = TextAnchor.LowerLeft;
            // Setting the properties lays the grid out again with no frame run. Filling from the
            // lower right going left puts cell 0 at (250, -250), and the seventh, alone on the top
            // row, is aligned left at (50, -50).
            Assert.Equal(new Vector2(50, -50), last.anchoredPosition);
            Assert.Equal(new Vector2(250, -250), ((RectTransform)grid.GetChild(0)).anchoredPosition);
        }

        [Fact]
        public void AutoSizeByTextFitsItsRectToTheText()
        {
            Player.BeginScene();
            var box = Make("Box", null, typeof(RectTransform));
            var text = Make("Label", box.transform, typeof(RectTransform), typeof(Text)).GetComponent<Text>();
            text.fontSize = 20;
            text.text = "hello";
            var size = box.AddComponent<AutoSizeByText>();
            size.TextRect = (RectTransform)text.transform;
            size.padding = new RectOffset { left = 5, right = 5, top = 2, bottom = 2 };
            Player.EndScene();
            var rect = (RectTransform)box.transform;
            // Here text measures 10 per character and 20 per line: hello is 50 by 20, and padding
            // adds 10 and 4, giving 60 by 24.
            Assert.Equal(new Vector2(60, 24), rect.sizeDelta);
            text.text = "hello world\nagain";
            // The size follows the text without a frame: the longer line has 11 characters and
            // there are two lines, so 110 by 40 plus padding gives 120 by 44.
            Assert.Equal(new Vector2(120, 44), rect.sizeDelta);
        }

        class Lines : ILogOutput
        {
            public readonly List<string> All = new List<string>();
            /// <summary>
            /// Records each line as level, category and message, so the output can be compared
            /// exactly.
            /// </summary>
            public void Write(LogLevel level, string category, string message) => All.Add($"{level} {category} {message}");
        }

        [Fact]
        public void LogSettingsFromResourcesApplyTheirLevels()
        {
            var settings = Resources.Load<LogSystemSettings>(LogSystemSettings.resourcePath);
            // The settings from Resources filter everything at Debug and raise Network to
            // Important.
            Assert.Equal(LogLevel.Debug, settings.FilterLevel);
            Assert.Equal(LogLevel.Important, settings.CategoryFiltersMap["Network"]);
            var lines = new Lines();
            try
            {
                LogSystemSettings.InitLogBeforeSplash();
                Log.AddOutput(lines);
                Log.Info("Network", "hidden");
                Log.Warning("Tip", "shown");
                Debug.LogWarning("from unity");
                // The Network Info line falls below Network's Important filter and is dropped; the
                // tip warning and Unity's own warning both come through.
                Assert.Equal(new[] { "Debug Tip shown", "Debug Unity from unity" }, lines.All);
            }
            finally
            {
                // Restores the default log setup for later tests even if an assertion fails.
                Log.Initialize();
                Log.AddOutput(new ConsoleOutput());
            }
            foreach (var level in new[] { LogLevel.Debug, LogLevel.Log, LogLevel.Normal, LogLevel.Important })
                Assert.Equal(level, level.ToUnityLogType().ToLogLevel());
            Assert.Equal(LogType.Error, LogLevel.Log.ToUnityLogType());
        }

        // D16: one handler releases time messages, timed from the latest sync_time.
        [Fact]
        public void SyncServerTimeReleasesTimeMessagesFromTheLatestSync()
        {
            UnityMainUpdate.Instance.Init();
            var shown = new List<int>();
            Action<string, int> onTip = (category, id) => shown.Add(id);
            // Subscribing to the timed tip category lets the test see when the queued
            // show_tip_code runs.
            TipManager.SubscribeTip("timed", onTip);
            try
            {
                new Bloom.QuavoTra.Unity.SyncServerTime { time = 1 }.Process();
                Player.Frames(10, 0.1f);
                // Time messages are stamped with the server's clock, here 5 at the latest sync.
                new Bloom.QuavoTra.Unity.SyncServerTime { time = 5 }.Process();
                // A time message is a MessagePack float stamp followed directly by the serialized
                // [command, args] array.
                var message = MessagePackSerializer.Serialize(5.5f)
                    .Concat(MessagePackSerializer.Serialize(new object[] { "show_tip_code", new object[] { "timed", new Dictionary<string, object> { ["text"] = "late" } } }))
                    .ToArray();
                OnlineServer.Game.ProcessMessage("time_msg", message);
                Player.Frames(2, 0.1f);
                // The stamp is 5.5 against the latest sync of 5, so it is due 0.5 s later: not yet
                // after 0.2 s of frames, and released by 0.6 s.
                Assert.Empty(shown);
                Player.Frames(4, 0.1f);
                Assert.Single(shown);
            }
            finally
            {
                TipManager.UnsubscribeTip("timed", onTip);
                // The handler stays until quitting; other tests pump ThreadManager too.
                Bloom.QuavoTra.Tests.Frames.DropSyncTimeHandler();
            }
        }
    }
}
