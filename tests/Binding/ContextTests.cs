using System.Collections.Generic;
using Bloom.QuavoTra.Unity.DataBinding;
using Bloom.QuavoTra.Unity.DataBinding.UI;
using Bloom.QuavoTra.Unity.UI.Extension;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Xunit;

namespace Tests.Binding
{
    public class ContextTests : BindingTest
    {
        static readonly string[] Names = { "Aria", "Bram", "Cara" };

        public ContextTests()
        {
            for (int i = 0; i < Names.Length; i++) Put($"player.heroes.{i}.name", Names[i]);
            Put("player.heroes.Count", Names.Length);
            Put("player.gold", 100);
        }

        static Text NameText(GameObject parent) =>
            Bind<StringTextBinding>(Go("name", parent, typeof(Text)), "name", null).GetComponent<Text>();

        [Fact]
        public void AbsoluteAndRelativePathsFollowParentChanges()
        {
            BindingContext first = null, slot = null, gold = null;
            GameObject second = null;
            Text name = null, goldText = null, owner = null;
            Put("player.name", "Marlow");
            Scene(() =>
            {
                var player = Go("player");
                Context(player, 0, "player");
                gold = Context(Go("gold", player, typeof(Text)), 1, "gold");
                goldText = Bind<IntTextBinding>(gold.gameObject, "", null).GetComponent<Text>();
                first = Context(Go("first"), 0, "player", "heroes", 0);
                second = Go("second");
                Context(second, 0, "player", "heroes", 1);
                owner = Bind<StringTextBinding>(Go("owner", second, typeof(Text)), "!.Current.player.name", null).GetComponent<Text>();
                slot = Context(Go("slot", first.gameObject), 1);
                name = NameText(slot.gameObject);
            });
            Assert.Equal(("player.gold", "player.heroes.0"), (Path(gold), Path(slot)));
            Assert.Equal(("100", "Aria", "Marlow"), (goldText.text, name.text, owner.text));
            slot.transform.SetParent(second.transform, false);
            Assert.Equal(("player.heroes.1", "Bram"), (Path(slot), name.text));
            Put("player.heroes.1.name", "Bo");
            Put("player.heroes.0.name", "Ari");
            Assert.Equal("Bo", name.text);
        }

        (UIContentAnchor anchor, BindingContext[] items, BindingContext detail, Text text) BuildAnchoredDetail(string bind, params object[] detailPath)
        {
            UIContentAnchor anchor = null;
            var items = new BindingContext[Names.Length];
            BindingContext detail = null;
            Text text = null;
            Scene(() =>
            {
                var panel = Go("panel");
                anchor = Add<UIContentAnchor>(panel, "onChange", new UnityEvent<object, UIContentAnchor>());
                var list = Go("list", panel);
                Context(list, 0, "player", "heroes");
                for (int i = 0; i < items.Length; i++) items[i] = Context(Go("item" + i, list), 1, i);
                detail = Context(Go("detail", panel), 2, detailPath);
                text = Go("text", detail.gameObject, typeof(Text)).GetComponent<Text>();
                var updates = Add<StringValueEvent>(text.gameObject, "OnValueChanged", new UnityEvent<string>());
                Bind<StringValueBinding>(text.gameObject, bind, Targets(Target<TextStringTarget>(text.gameObject), updates));
            });
            return (anchor, items, detail, text);
        }

        [Fact]
        public void DynamicPathFollowsTheAnchorAndMovesThroughTheList()
        {
            var (anchor, items, detail, text) = BuildAnchoredDetail("name", "Current", "hero");
            Assert.Equal("", text.text);
            anchor.CurrentContent = items[1];
            Assert.Equal(("player.heroes.1", "Bram"), (Path(detail), text.text));
            detail.MovePathIndex();
            Assert.Equal(("player.heroes.2", "Cara"), (Path(detail), text.text));
            detail.MovePathIndex();
            Assert.Equal("Aria", text.text);
            detail.MovePathIndex(true);
            Assert.Equal("Cara", text.text);
            anchor.CurrentContent = items[0];
            Assert.Equal("Aria", text.text);
            // Moved to another hierarchy and disabled there, it no longer follows the anchor.
            detail.transform.SetParent(Go("elsewhere").transform, false);
            detail.gameObject.SetActive(false);
            detail.gameObject.SetActive(true);
            anchor.CurrentContent = items[2];
            Assert.Equal(("player.heroes.0", "Aria"), (Path(detail), text.text));
        }

        [Fact]
        public void ReanchoringToTheSameContextKeepsBindingsRunning()
        {
            Put("player.name", "Alice");
            var shown = 0;
            var (anchor, items, detail, text) = BuildAnchoredDetail("name", "Current", "player");
            var list = items[0].transform.parent.GetComponent<BindingContext>();
            text.GetComponent<StringValueEvent>().OnValueChanged.AddListener(_ => shown++);
            anchor.CurrentContent = list;
            Assert.Equal(("player", "Alice", 1), (Path(detail), text.text, shown));
            anchor.CurrentContent = list;
            anchor.CurrentContent = list;
            Assert.Equal(1, shown);
        }

        [Fact]
        public void MovePathIndexOnAnAbsolutePath()
        {
            BindingContext hero = null;
            Text name = null;
            Scene(() =>
            {
                hero = Context(Go("hero"), 0, "player", "heroes", 0);
                name = NameText(hero.gameObject);
            });
            hero.MovePathIndex();
            Assert.Equal(("player.heroes.1", "Bram"), (Path(hero), name.text));
            hero.MovePathIndex(true);
            hero.MovePathIndex(true);
            Assert.Equal("Cara", name.text);
        }
    }
}
