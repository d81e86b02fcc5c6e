/*
 * Checks the binding targets that write values into Unity components. Each test builds a host with
 * children and binds me.* paths either straight to one or more targets through Targets or to
 * processing components such as formats, tweens and countdowns, which pass results on to their own
 * Targets. It then Puts values and asserts what each component holds. One binding may feed several
 * targets at once, and several bindings can share a host while writing to its children. Time-based
 * behaviour advances through Player.Frame and Player.Frames with an optional frame length, so
 * expected results follow from the elapsed seconds passed in.
 */
using System.Collections.Generic;
using System.Linq;
using Bloom.QuavoTra.Unity.DataBinding;
using Bloom.QuavoTra.Unity.DataBinding.UI;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Events;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

namespace Tests.Binding
{
    /// <summary>
    /// Bindings with no transformation for Color, Color32 and Vector3 paths.
    /// </summary>
    public class ColorBinding : DBaseDataBinding<Color> { }
    public class Color32Binding : DBaseDataBinding<Color32> { }
    public class Vector3Binding : DBaseDataBinding<Vector3> { }

    public class TargetTests : BindingTest
    {
        /// <summary>
        /// Short accessor for a component on a given object, used in the tuple asserts.
        /// </summary>
        static T C<T>(GameObject go) => go.GetComponent<T>();

        [Fact]
        public void FillsColoursAndWidgets()
        {
            // Keyed by child name so the asserts can reach each widget after Scene returns.
            var go = new Dictionary<string, GameObject>();
            Scene(() =>
            {
                var host = go["host"] = Go("host");
                foreach (var (n, t) in new[] { ("img", typeof(Image)), ("sliced", typeof(SlicedFilledImage)), ("slider", typeof(Slider)),
                    ("button", typeof(Button)), ("toggle", typeof(Toggle)), ("sprite", typeof(SpriteRenderer)), ("text", typeof(Text)), ("rect", typeof(RectTransform)) })
                    go[n] = Go(n, host, t);
                go["child"] = Go("child", host);
                // One float feeds three fill-style targets, so 0.4 appears on all of them.
                Bind<FloatValueBinding>(host, "me.f", Targets(Target<ImageFillTarget>(go["img"]), Target<SlicedImageFillTarget>(go["sliced"]), Target<SliderValueTarget>(go["slider"])));
                // The bool drives interactable, isOn and active state; false and then true flip
                // all three together.
                Bind<BoolValueBinding>(host, "me.b", Targets(Target<SelectableInteractableTarget>(go["button"]), Target<ToggleValueTarget>(go["toggle"]), Target<GameObjectActiveTarget>(go["child"])));
                Bind<ColorBinding>(host, "me.c", Targets(Target<GraphicColorTarget>(go["img"]), Target<SpriteRendererColorTarget>(go["sprite"])));
                // A Color32 of (0, 255, 0, 255) reaches the Text as the float colour (0, 1, 0, 1).
                Bind<Color32Binding>(host, "me.c32", Target<GraphicColor32Target>(go["text"]));
                Bind<Vector2ValueBinding>(host, "me.v", Target<RectTransformSizeTarget>(go["rect"]));
            });
            Put("me.f", 0.4f);
            Put("me.b", false);
            Put("me.c", new Color(1, 0, 0, 1));
            Put("me.c32", new Color32(0, 255, 0, 255));
            Put("me.v", new Vector2(30, 40));
            Assert.Equal((0.4f, 0.4f, 0.4f), (C<Image>(go["img"]).fillAmount, C<SlicedFilledImage>(go["sliced"]).fillAmount, C<Slider>(go["slider"]).value));
            Assert.Equal((false, false, false), (C<Button>(go["button"]).interactable, C<Toggle>(go["toggle"]).isOn, go["child"].activeSelf));
            Put("me.b", true);
            Assert.Equal((true, true, true), (C<Button>(go["button"]).interactable, C<Toggle>(go["toggle"]).isOn, go["child"].activeSelf));
            // Image and SpriteRenderer share the red colour from me.c.
            Assert.Equal((new Color(1, 0, 0, 1), new Color(1, 0, 0, 1), new Color(0, 1, 0, 1)), (C<Image>(go["img"]).color, C<SpriteRenderer>(go["sprite"]).color, C<Text>(go["text"]).color));
            // The Vector2 is written to sizeDelta.
            Assert.Equal(new Vector2(30, 40), ((RectTransform)go["rect"].transform).sizeDelta);
        }

        [Fact]
        public void SpriteFlipsSlicesAndTransforms()
        {
            SpriteRenderer a = null, b = null;
            Transform p = null, r = null, s = null, x = null;
            Scene(() =>
            {
                var host = Go("host");
                a = Go("a", host, typeof(SpriteRenderer)).GetComponent<SpriteRenderer>();
                b = Go("b", host, typeof(SpriteRenderer)).GetComponent<SpriteRenderer>();
                // Unity only applies SpriteRenderer.size in sliced or tiled draw modes, so both
                // renderers are switched to Sliced before their sizes are bound.
                a.drawMode = b.drawMode = SpriteDrawMode.Sliced;
                p = Go("p", host).transform;
                r = Go("r", host).transform;
                s = Go("s", host).transform;
                x = Go("x", host).transform;
                Bind<BoolValueBinding>(host, "me.b", Targets(Target<SpriteFlipXTarget>(a.gameObject), Target<SpriteFlipYTarget>(a.gameObject)));
                Bind<Vector2ValueBinding>(host, "me.v", Target<SpriteSliceSizeTarget>(a.gameObject));
                // A single value of 2 sets slice width and height on b, each local position axis
                // on x and each scale axis on s.
                Bind<FloatValueBinding>(host, "me.f", Targets(Target<SpriteSliceWidthTarget>(b.gameObject), Target<SpriteSliceHeightTarget>(b.gameObject),
                    Target<TransformLocalXTarget>(x.gameObject), Target<TransformLocalYTarget>(x.gameObject), Target<TransformLocalZTarget>(x.gameObject),
                    Target<TransformLocalScaleXTarget>(s.gameObject), Target<TransformLocalScaleYTarget>(s.gameObject), Target<TransformLocalScaleZTarget>(s.gameObject)));
                // The int value is used as a rotation angle in degrees on each axis of r.
                Bind<IntValueBinding>(host, "me.n", Targets(Target<TransformLocalRotateXTarget>(r.gameObject), Target<TransformLocalRotateYTarget>(r.gameObject), Target<TransformLocalRotateZTarget>(r.gameObject)));
                // A Vector3 of (0, 90, 0) is used at once as position, scale and Euler rotation of
                // p.
                Bind<Vector3Binding>(host, "me.v3", Targets(Target<TransformLocalPosTarget>(p.gameObject), Target<TransformLocalScaleTarget>(p.gameObject), Target<TransformLocalRotateTarget>(p.gameObject)));
            });
            Put("me.b", true);
            Put("me.v", new Vector2(3, 4));
            Put("me.f", 2f);
            Put("me.n", 30);
            Put("me.v3", new Vector3(0, 90, 0));
            Assert.Equal((true, true), (a.flipX, a.flipY));
            // Width and height targets each set one axis, so 2 gives b a size of (2, 2).
            Assert.Equal((new Vector2(3, 4), new Vector2(2, 2)), (a.size, b.size));
            Assert.Equal((new Vector3(2, 2, 2), new Vector3(2, 2, 2)), (x.localPosition, s.localScale));
            Assert.Equal((new Vector3(0, 90, 0), new Vector3(0, 90, 0)), (p.localPosition, p.localScale));
            // Euler angles read back as floats, so the y rotation is compared to two decimal
            // places.
            Assert.Equal(90, p.localEulerAngles.y, 2);
            // The x and z angles read back are rounded to whole degrees before comparing with 30.
            Assert.Equal((30, 30), ((int)System.Math.Round(r.localEulerAngles.x), (int)System.Math.Round(r.localEulerAngles.z)));
        }

        [Fact]
        public void AnimatorParametersSpeedStateAndTime()
        {
            Animator anim = null;
            Scene(() =>
            {
                var go = Go("anim", null, typeof(Animator));
                anim = go.GetComponent<Animator>();
                anim.AddState("idle", 1, true);
                // The second argument works as the clip length in seconds: run lasts 2, so
                // normalized time is seconds / 2.
                anim.AddState("run", 2, true);
                // wave sits on layer 1 with length 1.5, so the same time wraps differently there.
                anim.AddState("wave", 1.5f, true, 1);
                // ParameterName picks the animator parameter; the same target type writes int,
                // bool or float to match its binding.
                Bind<IntValueBinding>(go, "me.n", Set(Target<AnimatorParameterTarget>(go), "ParameterName", "hp"));
                Bind<BoolValueBinding>(go, "me.b", Set(Target<AnimatorParameterTarget>(go), "ParameterName", "dead"));
                // One float sets both the speed parameter and Animator.speed.
                Bind<FloatValueBinding>(go, "me.f", Targets(Set(Target<AnimatorParameterTarget>(go), "ParameterName", "speed"), Target<AnimatorSpeedTarget>(go)));
                Bind<StringValueBinding>(go, "me.s", Target<AnimatorStateTarget>(go));
                Bind<FloatValueBinding>(go, "me.t", Target<AnimatorTimeTarget>(go));
            });
            Put("me.n", 7);
            Put("me.b", true);
            Put("me.f", 1.5f);
            Put("me.s", "run");
            Assert.Equal((7, true, 1.5f, 1.5f), (anim.GetInteger("hp"), anim.GetBool("dead"), anim.GetFloat("speed"), anim.speed));
            Assert.Equal(Animator.StringToHash("run"), anim.GetCurrentAnimatorStateInfo(0).shortNameHash);
            // me.t is seconds into the current state: 0.5 s of the 2 s run gives normalized 0.25.
            Put("me.t", 0.5f);
            Assert.Equal(0.25f, anim.GetCurrentAnimatorStateInfo(0).normalizedTime, 3);
            // Negative time wraps from the end: -0.5 / 2 = -0.25, giving 0.75.
            Put("me.t", -0.5f);
            Assert.Equal(0.75f, anim.GetCurrentAnimatorStateInfo(0).normalizedTime, 3);
            // Each layer wraps the time by its own clip's length.
            Put("me.t", 2.5f);
            // On layer 0, 2.5 / 2 = 1.25 wraps to 0.25; on layer 1, 2.5 / 1.5 ≈ 1.667 wraps to
            // 0.667.
            Assert.Equal(0.25f, anim.GetCurrentAnimatorStateInfo(0).normalizedTime, 3);
            Assert.Equal(0.667f, anim.GetCurrentAnimatorStateInfo(1).normalizedTime, 3);
        }

        [Fact]
        public void UnityEventTargets()
        {
            var log = new List<object>();
            Scene(() =>
            {
                var go = Go("events");
                var action = Add<ActionTarget>(go);
                // ActionTarget passes the raw value, so the log receives the boxed int itself.
                action.onValueChanged.AddListener(log.Add);
                var ie = Add<IntValueEvent>(go, "OnValueChanged", new UnityEvent<int>());
                ie.OnValueChanged.AddListener(v => log.Add("int " + v));
                var fe = Add<FloatValueEvent>(go, "OnValueChanged", new UnityEvent<float>());
                fe.OnValueChanged.AddListener(v => log.Add("float " + v));
                var se = Add<StringValueEvent>(go, "OnValueChanged", new UnityEvent<string>());
                se.OnValueChanged.AddListener(v => log.Add("string " + v));
                var be = Add<BoolValueEvent>(go, "OnTrue", new UnityEvent(), "OnFalse", new UnityEvent());
                be.OnTrue.AddListener(() => log.Add("true"));
                be.OnFalse.AddListener(() => log.Add("false"));
                // Cases are picked by the int value; only index 1 has a listener, so me.n = 1 logs
                // case 1.
                var cases = new List<UnityEvent> { new UnityEvent(), new UnityEvent() };
                cases[1].AddListener(() => log.Add("case 1"));
                Add<SwitchValueEvent>(go, "Cases", cases);
                // Target order sets log order for each int: raw value, int event, then switch
                // case.
                Bind<IntValueBinding>(go, "me.n", Targets(action, ie, go.GetComponent<SwitchValueEvent>()));
                Bind<FloatValueBinding>(go, "me.f", fe);
                Bind<StringValueBinding>(go, "me.s", se);
                Bind<BoolValueBinding>(go, "me.b", be);
            });
            Put("me.n", 1);
            Put("me.f", 0.5f);
            Put("me.s", "x");
            Put("me.b", true);
            Put("me.b", false);
            Put("me.n", 5);
            // me.n = 5 adds 5 and int 5 but no case entry, since the cases list holds only two
            // events.
            Assert.Equal(new object[] { 1, "int 1", "case 1", "float 0.5", "string x", "true", "false", 5, "int 5" }, log);
        }

        [Fact]
        public void ContentThroughAddressablesReleasesWhatItReplaced()
        {
            Sprite a = new Sprite(), b = new Sprite(), start = new Sprite();
            Image image = null;
            SpriteRenderer sr = null;
            GameObject fx = null;
            StringValueBinding prefab = null;
            // Both sprites are registered under the same two labels, one entry per key.
            Addressables.Catalog.Add("a", a, "image", "sprite");
            Addressables.Catalog.Add("b", b, "image", "sprite");
            Addressables.Catalog.Add("fx1", new GameObject("fx1"), "prefab");
            Addressables.Catalog.Add("fx2", new GameObject("fx2"), "prefab");
            Scene(() =>
            {
                var go = Go("content", null, typeof(Image), typeof(SpriteRenderer));
                image = go.GetComponent<Image>();
                image.sprite = start;
                sr = go.GetComponent<SpriteRenderer>();
                fx = Go("fx", go);
                // One string path drives the sprite of both the Image and the SpriteRenderer,
                // which is why b is loaded twice below.
                Bind<StringValueBinding>(go, "me.s", Targets(Target<ImageTarget>(go), Target<SpriteRendererTarget>(go)));
                prefab = Bind<StringValueBinding>(go, "me.fx", Target<PrefabTarget>(fx));
            });
            Put("me.s", "a");
            Put("me.fx", "fx1");
            // Frames let the asynchronous loads and instantiation finish.
            Player.Frames(3);
            Put("me.s", "b");
            Put("me.fx", "fx2");
            Player.Frames(3);
            Assert.Equal((b, b), (image.sprite, sr.sprite));
            // Switching to b released both loads of a, leaving a at 0 and b at 2, one per target.
            Assert.Equal((0, 2), (Addressables.Catalog.LoadCount(a), Addressables.Catalog.LoadCount(b)));
            Assert.Equal("fx2(Clone)", fx.transform.GetChild(fx.transform.childCount - 1).name);
            // Earlier instances may remain as children of fx, but only one of them is active.
            Assert.Equal(1, Enumerable.Range(0, fx.transform.childCount).Count(i => fx.transform.GetChild(i).gameObject.activeSelf));
            // An empty key puts back the sprite the Image had before binding and releases both
            // loads of b.
            Put("me.s", "");
            Assert.Equal((start, 0), (image.sprite, Addressables.Catalog.LoadCount(b)));
            // Destroying the binding releases its live instance.
            var instance = fx.transform.GetChild(fx.transform.childCount - 1).gameObject;
            Object.Destroy(prefab);
            Player.Frame();
            // Per the comment above, the instance was already released with the binding, so a
            // second release returns false.
            Assert.False(Addressables.ReleaseInstance(instance));
        }

        [Fact]
        public void NumberFormats()
        {
            Text i = null, f = null, g = null;
            Scene(() =>
            {
                i = Go("i", null, typeof(Text)).GetComponent<Text>();
                f = Go("f", null, typeof(Text)).GetComponent<Text>();
                // formatString is a .NET numeric format; #,##0 groups thousands, so 1234567
                // becomes 1,234,567.
                var intFormat = Add<IntFormat>(i.gameObject, "formatString", "#,##0", "Targets", Targets(Target<TextStringTarget>(i.gameObject)));
                // 0.00 keeps two decimals, so 3.14159 becomes 3.14.
                var floatFormat = Add<FloatFormat>(f.gameObject, "formatString", "0.00", "Targets", Targets(Target<TextStringTarget>(f.gameObject)));
                Bind<IntValueBinding>(i.gameObject, "me.n", intFormat);
                Bind<FloatValueBinding>(f.gameObject, "me.f", floatFormat);
                g = Go("g", null, typeof(Text)).GetComponent<Text>();
                // Without a formatString the int is written plainly, as 1234567.
                Bind<IntValueBinding>(g.gameObject, "me.n", Add<IntFormat>(g.gameObject, "Targets", Targets(Target<TextStringTarget>(g.gameObject))));
            });
            Put("me.n", 1234567);
            Put("me.f", 3.14159f);
            Assert.Equal(("1,234,567", "3.14"), (i.text, f.text));
            Assert.Equal("1234567", g.text);
        }

        [Fact]
        public void TweensEaseToEachValueOverFrames()
        {
            Text text = null;
            Slider slider = null;
            var ends = 0;
            Scene(() =>
            {
                var go = Go("tween", null, typeof(Text), typeof(Slider));
                text = go.GetComponent<Text>();
                slider = go.GetComponent<Slider>();
                // TweenTime is in seconds; the int tween has no default value, so its first value
                // is shown at once.
                var ti = Add<TweenIntValue>(go, "TweenTime", 1f, "OnTweenBegin", new UnityEvent(), "OnTweenEnd", new UnityEvent(), "Targets", Targets(Target<TextIntTarget>(go)));
                ti.OnTweenEnd.AddListener(() => ends++);
                var tf = Add<TweenFloatValue>(go, "TweenTime", 2f, "UseDefaultValue", true, "DefaultValue", 0f, "Targets", Targets(Target<SliderValueTarget>(go)));
                Bind<IntValueBinding>(go, "me.n", ti);
                Bind<FloatValueBinding>(go, "me.f", tf);
            });
            // The first value appears without tweening.
            Put("me.n", 10);
            Assert.Equal("10", text.text);
            Put("me.n", 110);
            Put("me.f", 8f);
            // Both new values start a tween, so nothing moves before a frame passes; the slider
            // starts from its default 0.
            Assert.Equal(("10", 0f), (text.text, slider.value));
            Player.Frame(0.5f);
            // Half a second is halfway through the 1 s int tween, 10 + 0.5 × 100 = 60, and a
            // quarter of the 2 s float tween, 0.25 × 8 = 2.
            Assert.Equal(("60", 2f), (text.text, slider.value));
            Player.Frames(4, 0.5f);
            // Four more half-second frames take both tweens past their durations.
            Assert.Equal(("110", 8f), (text.text, slider.value));
            // The immediate first value raised no end event, so only the 10 to 110 tween counts.
            Assert.Equal(1, ends);
        }

        [Fact]
        public void CountdownsCountToZeroOverFrames()
        {
            Text text = null;
            Slider slider = null;
            Scene(() =>
            {
                var go = Go("countdown", null, typeof(Text), typeof(Slider));
                text = go.GetComponent<Text>();
                slider = go.GetComponent<Slider>();
                var ci = Add<CountdownInt>(go, "Targets", Targets(Target<TextIntTarget>(go)));
                var cf = Add<CountdownFloat>(go, "Targets", Targets(Target<SliderValueTarget>(go)));
                Bind<IntValueBinding>(go, "me.n", ci);
                Bind<FloatValueBinding>(go, "me.f", cf);
            });
            // Each value counts down by the elapsed seconds of every frame.
            Put("me.n", 10);
            Put("me.f", 5f);
            Player.Frame(1);
            // One 1 s frame takes 10 to 9 and 5 to 4.
            Assert.Equal(("9", 4f), (text.text, slider.value));
            Player.Frames(4, 1);
            // After five seconds in all the float reaches 0 and the int 5.
            Assert.Equal(("5", 0f), (text.text, slider.value));
            Player.Frames(6, 1);
            // Six more seconds would pass zero; the int stops at 0 rather than going negative.
            Assert.Equal("0", text.text);
            // A new value restarts the countdown, and one second later it has begun counting.
            Put("me.n", 3);
            Player.Frame(1);
            // Putting 0 shows 0 at once.
            Put("me.n", 0);
            Assert.Equal("0", text.text);
        }
    }
}
