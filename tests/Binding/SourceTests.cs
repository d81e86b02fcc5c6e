/*
 * Exercises the data-binding source components end to end. Each test seeds values at dotted paths
 * with Put and builds GameObjects and bindings inside Scene, then changes or deletes the data and
 * checks what the bound texts, images, transforms and animators hold. A binding pairs a path
 * string with one or more targets; a pipe in the path gives two sources, and trailing name/value
 * pairs set options such as UseDefaultValue, DefaultValue and Revert. The asserts right after each
 * Put show that plain value updates reach targets at once, while asset loads and destruction need
 * Player.Frame calls first. Most tests end by requiring the shared exceptions list to be empty, so
 * a binding that throws during an update or teardown fails the test.
 */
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
    /// Turns the string at its path into its character count, so "Ann" reaches an int target as 3;
    /// it shares player.name with a plain string binding below.
    /// </summary>
    public class NameLengthBinding : DBaseDataBindingTo<string, int>
    {
        /// <summary>
        /// After player.name is deleted the test still expects "3", so the last transformed value
        /// is kept rather than recomputed from a missing string.
        /// </summary>
        protected override int TransformData(string source) => source.Length;
    }

    public class SourceTests : BindingTest
    {
        [Fact]
        public void SettingsLoadFromResources()
        {
            // The binding settings must be found under Resources; the path answers asserted below
            // are the ones BindingHelper.Instance gives from them.
            Assert.NotNull(Resources.Load<TextAsset>("Settings/DataBinding.toml"));
            var helper = BindingHelper.Instance;
            // Count and numeric indexes into heroes and items are all accepted as path segments.
            Assert.True(helper.IsQueryablePath(new[] { "player", "heroes", "Count" }));
            Assert.True(helper.IsQueryablePath(new[] { "player", "heroes", "2", "rid" }));
            Assert.True(helper.IsQueryablePath(new[] { "player", "items", "0" }));
            // A true key and _Any_ accept the nodes below them too.
            Assert.True(helper.IsQueryablePath(new[] { "me", "a", "b" }));
            Assert.True(helper.IsQueryablePath(new[] { "player", "name", "first" }));
            // Not every child of player is queryable: secret is rejected.
            Assert.False(helper.IsQueryablePath(new[] { "player", "secret" }));
            // An indexed element of heroes is named hero, while a one-segment path names itself.
            Assert.Equal("hero", helper.GetPathCurrentName(new[] { "player", "heroes", "1" }));
            Assert.Equal("player", helper.GetPathCurrentName(new[] { "player" }));
        }

        [Fact]
        public void ValueBindingsShowEachChangeUntilDisabledOrDestroyed()
        {
            Text gold = null, name = null, length = null;
            GameObject flag = null, goldGo = null;
            Transform pos = null;
            Image fill = null;
            StringValueBinding nameBinding = null;
            // Seeded before the scene is built, so the gold text already shows 5 without a later
            // Put.
            Put("player.gold", 5);
            Scene(() =>
            {
                goldGo = Go("gold", null, typeof(Text));
                gold = goldGo.GetComponent<Text>();
                Bind<IntValueBinding>(goldGo, "player.gold", Target<TextIntTarget>(goldGo));
                var n = Go("name", null, typeof(Text));
                name = n.GetComponent<Text>();
                // With UseDefaultValue on, the text shows nobody while player.name is unset and
                // again after it is deleted.
                nameBinding = Bind<StringValueBinding>(n, "player.name", Target<TextStringTarget>(n), "UseDefaultValue", true, "DefaultValue", "nobody");
                var l = Go("length", null, typeof(Text));
                length = l.GetComponent<Text>();
                // A second binding on the same path, converting the name to its length.
                Bind<NameLengthBinding>(l, "player.name", Target<TextIntTarget>(l));
                var holder = Go("holder");
                flag = Go("flag", holder);
                // The binding sits on holder but drives the child flag; Revert inverts the value,
                // so hidden = true deactivates flag.
                Bind<BoolValueBinding>(holder, "me.hidden", Target<GameObjectActiveTarget>(flag), "Revert", true);
                var f = Go("fill", null, typeof(Image));
                fill = f.GetComponent<Image>();
                Bind<FloatValueBinding>(f, "me.ratio", Target<ImageFillTarget>(f));
                var p = Go("pos");
                pos = p.transform;
                // A Vector2 goes to localPosition with z left at 0, so (3, 4) becomes (3, 4, 0).
                Bind<Vector2ValueBinding>(p, "me.pos", Target<TransformLocalPosTarget>(p));
            });
            Assert.Equal("5", gold.text);
            Assert.Equal("nobody", name.text);

            Put("player.gold", 7);
            Put("player.name", "Ann");
            Put("me.hidden", true);
            Put("me.ratio", 0.25f);
            Put("me.pos", new Vector2(3, 4));
            // The length text reads 3 because "Ann" has three characters.
            Assert.Equal(("7", "Ann", "3"), (gold.text, name.text, length.text));
            Assert.False(flag.activeSelf);
            Assert.Equal(0.25f, fill.fillAmount);
            Assert.Equal(new Vector3(3, 4, 0), pos.localPosition);

            Delete("player.name");
            // Deleting brings the default back on the name text but leaves the length text at 3.
            Assert.Equal(("nobody", "3"), (name.text, length.text));

            // While the gold object is inactive the Put does not reach its text; enabling it again
            // picks up the current value 8.
            goldGo.SetActive(false);
            Put("player.gold", 8);
            Assert.Equal("7", gold.text);
            goldGo.SetActive(true);
            Assert.Equal("8", gold.text);

            // Destroying takes effect after a frame, so the following Put leaves the name text at
            // nobody.
            Object.Destroy(nameBinding);
            Player.Frame();
            Put("player.name", "Bob");
            // The length binding is still live; it reads 3 because "Bob" also has three letters.
            Assert.Equal(("nobody", "3"), (name.text, length.text));
            Assert.Empty(exceptions);
        }

        [Fact]
        public void RatioAndSliderDivideTwoSources()
        {
            Image fill = null;
            Slider slider = null;
            Put("me.a", 3);
            Scene(() =>
            {
                var f = Go("fill", null, typeof(Image));
                fill = f.GetComponent<Image>();
                // Two pipe-separated sources; me.a is 3 and me.b is unset, so DefaultValue2 = 4
                // applies and the fill starts at 3 / 4 = 0.75.
                Bind<RatioValueBinding>(f, "me.a|me.b", Target<ImageFillTarget>(f), "UseDefaultValue", true, "DefaultValue1", 0, "DefaultValue2", 4);
                var s = Go("slider", null, typeof(Slider));
                slider = s.GetComponent<Slider>();
                // No explicit target: the slider binding drives the Slider on its own object from
                // the same two paths.
                Bind<SliderBinding>(s, "me.a|me.b", null);
            });
            Assert.Equal(0.75f, fill.fillAmount);
            // me.b = 6 gives 3 / 6 = 0.5 on both components.
            Put("me.b", 6);
            Assert.Equal((0.5f, 0.5f), (fill.fillAmount, slider.value));
            // A zero divisor yields 0 on both rather than an infinite or NaN ratio.
            Put("me.b", 0);
            Assert.Equal((0f, 0f), (fill.fillAmount, slider.value));
            Assert.Empty(exceptions);
        }

        [Fact]
        public void ValidBindingFollowsExistence()
        {
            GameObject shown = null, hidden = null;
            Scene(() =>
            {
                var root = Go("root");
                shown = Go("shown", root);
                hidden = Go("hidden", root);
                // ValidBinding activates its target while me.quest exists; the second one, with
                // Revert, does the opposite.
                Bind<ValidBinding>(root, "me.quest", Targets(Target<GameObjectActiveTarget>(shown)));
                Bind<ValidBinding>(Go("other", root), "me.quest", Target<GameObjectActiveTarget>(hidden), "Revert", true);
            });
            Assert.Equal((false, true), (shown.activeSelf, hidden.activeSelf));
            // Writing a child key creates me.quest, which then counts as existing.
            Put("me.quest.step", 1);
            Assert.Equal((true, false), (shown.activeSelf, hidden.activeSelf));
            // Deleting me.quest flips both targets back.
            Delete("me.quest");
            Assert.Equal((false, true), (shown.activeSelf, hidden.activeSelf));
        }

        [Fact]
        public void PresetsReachTheTargetsOnTheirGameObject()
        {
            GameObject go = null;
            var sprite = new Sprite();
            var template = new GameObject("spark");
            // Catalog entries let the image and prefab bindings resolve the keys sword and spark.
            Addressables.Catalog.Add("sword", sprite, "image");
            Addressables.Catalog.Add("spark", template, "prefab");
            Put("me.n", 3);
            Put("me.s", "hi");
            Put("me.f", 0.5f);
            Put("me.b", true);
            Put("me.state", "run");
            Put("me.icon", "sword");
            Put("me.fx", "spark");
            Scene(() =>
            {
                go = Go("ui");
                // Preset bindings get no targets; each one drives the matching component on its
                // own GameObject.
                Bind<IntTextBinding>(Go("int", go, typeof(Text)), "me.n", null);
                Bind<StringTextBinding>(Go("str", go, typeof(Text)), "me.s", null);
                Bind<ImageFillBinding>(Go("fill", go, typeof(Image)), "me.f", null);
                Bind<SelectableInteractableBinding>(Go("button", go, typeof(Button)), "me.b", null);
                // Reverse turns me.b = true into isOn false; the asserts also expect the toggle to
                // end up non-interactable.
                Bind<ToggleBinding>(Go("toggle", go, typeof(Toggle)), "me.b", null, "Reverse", true);
                var anim = Go("anim", go, typeof(Animator));
                anim.GetComponent<Animator>().AddState("idle", 1, true);
                anim.GetComponent<Animator>().AddState("run", 1, true);
                Bind<AnimatorSpeedBinding>(anim, "me.f", null);
                Bind<AnimatorStateBinding>(anim, "me.state", null);
                Bind<ImageBinding>(Go("icon", go, typeof(Image)), "me.icon", null);
                Bind<PrefabBinding>(Go("fx", go), "me.fx", null);
            });
            // Three frames let the addressable sprite load and prefab instantiation finish before
            // the checks.
            Player.Frames(3);
            // Finds a direct child of ui by name and returns its component of type T.
            T C<T>(string child) => go.transform.Find(child).GetComponent<T>();
            Assert.Equal(("3", "hi"), (C<Text>("int").text, C<Text>("str").text));
            Assert.Equal(0.5f, C<Image>("fill").fillAmount);
            Assert.True(C<Button>("button").interactable);
            Assert.False(C<Toggle>("toggle").isOn);
            Assert.False(C<Toggle>("toggle").interactable);
            var animator = C<Animator>("anim");
            Assert.Equal(0.5f, animator.speed);
            // The state binding has moved the animator to run, the value of me.state.
            Assert.Equal(Animator.StringToHash("run"), animator.GetCurrentAnimatorStateInfo(0).shortNameHash);
            Assert.Same(sprite, C<Image>("icon").sprite);
            // The prefab instance becomes the first child of fx, under Unity's clone naming.
            Assert.Equal("spark(Clone)", go.transform.Find("fx").GetChild(0).name);
            Assert.Empty(exceptions);
        }

        [Fact]
        public void SwitchBindingFiresOnAndOffEvents()
        {
            var log = "";
            Scene(() =>
            {
                var on = new UnityEvent();
                var off = new UnityEvent();
                on.AddListener(() => log += "on ");
                off.AddListener(() => log += "off ");
                // An empty target array: the switch only raises OnEvent when me.b turns true and
                // OffEvent when it turns false.
                Bind<SwitchBinding>(Go("switch"), "me.b", new IBindingTargetData[0], "OnEvent", on, "OffEvent", off);
            });
            Put("me.b", true);
            Put("me.b", false);
            // Each change fires exactly one event, in the order the values were written.
            Assert.Equal("on off ", log);
        }

        [Fact]
        public void UnsetPathOrAddedComponentBindsTheContext()
        {
            GameObject player = null;
            Put("player.gold", 100);
            Scene(() =>
            {
                player = Go("player");
                // Context marks player and gold as data contexts, which a binding without a full
                // path of its own resolves against.
                Context(player, 0, "player");
                var gold = Go("gold", player, typeof(Text));
                Context(gold, 1, "gold");
                // Created with a null path and then given an empty PathDatum, so it falls back to
                // the context and shows player.gold = 100.
                var b = Bind<IntTextBinding>(gold, null, null);
                Set(b, "PathDatum", new DBasePathDatum { Datum = new DBasePathData[0] });
            });
            // A binding added at runtime to an inactive object binds once the object is enabled.
            var added = Go("added", player, typeof(Text));
            added.SetActive(false);
            // The relative path gold is resolved under the player context.
            Bind<IntTextBinding>(added, "gold", null);
            added.SetActive(true);
            Assert.Equal("100", player.transform.Find("gold").GetComponent<Text>().text);
            Assert.Equal("100", added.GetComponent<Text>().text);
            // A two-source binding added at runtime binds both sources to the context.
            var bar = Go("bar", player.transform.Find("gold").gameObject, typeof(Slider));
            bar.AddComponent<SliderBinding>();
            // Both sources resolve to player.gold, so the slider shows 100 / 100 = 1.
            Assert.Equal(1f, bar.GetComponent<Slider>().value);
            // Removing the slider object and running a frame must unbind both sources without
            // throwing.
            Object.Destroy(bar);
            Player.Frame();
            Assert.Empty(exceptions);
        }

        [Fact]
        public void DestroyingWithAnUnusedPathSlotStopsCleanly()
        {
            Text text = null;
            // Two pipe-separated paths on an int text binding; only me.n is ever written, leaving
            // the me.m slot unused.
            Scene(() => text = Bind<IntTextBinding>(Go("t", null, typeof(Text)), "me.n|me.m", null).GetComponent<Text>());
            Put("me.n", 1);
            // After destruction, teardown must not throw despite the unused slot.
            Object.Destroy(text.gameObject);
            Player.Frame();
            Put("me.n", 2);
            // The Put after destruction did not reach the text, which keeps 1.
            Assert.Equal("1", text.text);
            Assert.Empty(exceptions);
        }
    }
}
