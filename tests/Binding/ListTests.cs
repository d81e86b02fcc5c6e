/*
 * Tests list bindings by building small scenes, writing values to the data store and checking
 * which children are active and what text they show. A count-driven list clones its template once
 * per count, under itself or, with ItemAsSibling, as siblings right after itself. A rid-driven
 * list keeps one clone per rid, hides clones it no longer needs and reuses them, and follows
 * reordering and relinking. Children and Shown read the hierarchy in sibling order, so each
 * assertion depends on that order and on activeSelf.
 */
using System.Collections.Generic;
using System.Linq;
using Bloom.QuavoTra.Unity.DataBinding.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests.Binding
{
    public class ListTests : BindingTest
    {
        /// <summary>
        /// Returns direct children in sibling order, inactive ones included.
        /// </summary>
        static IEnumerable<Transform> Children(GameObject go) => Enumerable.Range(0, go.transform.childCount).Select(go.transform.GetChild);

        /// <summary>
        /// Skips inactive children and uses a child's name when it has no Text, so a hidden clone
        /// drops out while plain objects still show.
        /// </summary>
        static string Shown(GameObject go) =>
            string.Join(" ", Children(go).Where(t => t.gameObject.activeSelf).Select(t => t.GetComponent<Text>()?.text ?? t.name));

        /// <summary>
        /// Builds a template child holding a Text and a StringTextBinding on the given path, under
        /// its own context.
        /// </summary>
        static GameObject Item(string name, GameObject parent, string bind = "")
        {
            var item = Go(name, parent, typeof(Text));
            Context(item, 1, 0);
            Bind<StringTextBinding>(item, bind, null);
            return item;
        }

        [Fact]
        public void CountListShowsOneCloneForEachOfCount()
        {
            GameObject list = null, row = null;
            var items = new[] { "sword", "shield", "potion" };
            for (int i = 0; i < items.Length; i++) Put("player.items." + i, items[i]);
            Put("player.items.Count", 3);
            Scene(() =>
            {
                list = Go("items");
                Context(list, 0, "player", "items");
                Bind<ListItemCountBinding>(list, "Count", null);
                Item("item", list);
                row = Go("row");
                Context(row, 0, "player", "items");
                Go("before", row);
                var sibling = Go("sibling", row);
                Bind<ListItemCountBinding>(sibling, "Count", null, "ItemAsSibling", true);
                Item("cell", sibling);
                Go("after", row);
            });
            Assert.Equal("sword shield potion", Shown(list));
            // Skip(1) passes over the template, which stays the first child; for a count of 3 the
            // clones are numbered 1 to 3.
            Assert.Equal("item_1 item_2 item_3", string.Join(" ", Children(list).Skip(1).Select(t => t.name)));
            // Sibling clones go right after sibling and before after; sibling has no Text, so its
            // name shows.
            Assert.Equal("before sibling sword shield potion after", Shown(row));
            Put("player.items.Count", 1);
            Assert.Equal(("sword", "before sibling sword after"), (Shown(list), Shown(row)));
            Put("player.items.1", "bow");
            Put("player.items.Count", 2);
            // Four children means the template plus the three earlier clones, so shrinking hides
            // clones and growing brings them back.
            Assert.Equal(("sword bow", 4), (Shown(list), list.transform.childCount));
            // A change made while the list is inactive still shows once it is active again.
            list.SetActive(false);
            Put("player.items.0", "axe");
            list.SetActive(true);
            Assert.Equal("axe bow", Shown(list));
        }

        [Fact]
        public void RidListKeepsOneClonePerRidAndRecyclesThem()
        {
            GameObject list = null;
            void Hero(int i, string rid, string name) { Put($"player.heroes.{i}.rid", rid); Put($"player.heroes.{i}.name", name); }
            Hero(0, "h1", "Aria");
            Hero(1, "h2", "Bram");
            Scene(() =>
            {
                list = Go("heroes");
                Context(list, 0, "player", "heroes");
                Add<ListItem>(list);
                Bind<ListRidBinding>(list, null, null);
                Item("hero", list, "name");
            });
            Assert.Equal("Aria Bram", Shown(list));
            // Each clone is named after the template plus its rid.
            Assert.Equal("hero_h1 hero_h2", string.Join(" ", Children(list).Where(t => t.gameObject.activeSelf).Select(t => t.name)));
            // Index 0 is the template, so child 1 is h1's clone, kept to watch its reuse.
            var first = list.transform.GetChild(1).gameObject;

            Hero(0, "h3", "Cara");
            // A new rid at index 0 hides the clone of the rid it replaced.
            Assert.Equal(("Cara Bram", false), (Shown(list), first.activeSelf));
            Delete("player.heroes.1");
            Assert.Equal("Cara", Shown(list));
            Hero(1, "h4", "Dan");
            // Trace: template, h1 and h2 make 3; h3 adds a 4th; deleting index 1 hides h2; h4
            // takes h1's hidden clone and renames it, so the count stays 4.
            Assert.Equal(("Cara Dan", true, "hero_h4", 4), (Shown(list), first.activeSelf, first.name, list.transform.childCount));

            // With rid h3 at both indexes the list keeps a single clone for it, bound to index 1,
            // so only Dan shows.
            Put("player.heroes.1.rid", "h3");
            Assert.Equal("Dan", Shown(list));
            Assert.Equal("player.heroes.1", Path(list.transform.Find("hero_h3").GetComponent<Bloom.QuavoTra.Unity.DataBinding.BindingContext>()));

            list.SetActive(false);
            Hero(2, "h5", "Eve");
            // No clone is made while the list is inactive.
            Assert.Equal(4, list.transform.childCount);
            list.SetActive(true);
            // Eve reuses a hidden clone once the list is active, so the count stays 4.
            Assert.Equal(("Dan Eve", 4), (Shown(list), list.transform.childCount));

            // A reversed list shows its clones in the new order.
            Hero(0, "h6", "Fenn");
            Hero(1, "h7", "Lark");
            Hero(2, "h8", "Pike");
            Hero(0, "h8", "Pike");
            Hero(2, "h6", "Fenn");
            Assert.Equal(("Pike Lark Fenn", "hero_h8 hero_h7 hero_h6"), (Shown(list), string.Join(" ", Children(list).Where(t => t.gameObject.activeSelf).Select(t => t.name))));

            // A list relinked to another list with the same keys shows the new rids.
            Delete("player.heroes");
            Put("squad.0.rid", "h9");
            Put("squad.0.name", "Zed");
            Put("guild.0.rid", "h10");
            Put("guild.0.name", "Yan");
            // After each Link the list shows the entries under the linked path, even though rid
            // and name keys repeat.
            db.Link(new[] { "player", "heroes" }, new[] { "squad" });
            Assert.Equal("Zed", Shown(list));
            db.Link(new[] { "player", "heroes" }, new[] { "guild" });
            Assert.Equal("Yan", Shown(list));
            Assert.Empty(exceptions);
        }

        [Fact]
        public void SiblingClonesFollowTheList()
        {
            GameObject row = null;
            ListItem list = null;
            Scene(() =>
            {
                row = Go("row", Go("canvas"));
                Go("a", row);
                list = Add<ListItem>(Go("list", row), "ItemAsSibling", true);
                Go("t", list.gameObject);
                Go("b", row);
            });
            // Each clone is named after the template plus its key and placed among the row's
            // siblings in index order after the list.
            var x = list.InstantiateItem(0, "x");
            list.InstantiateItem(1, "y");
            Assert.Equal("a list t_x t_y b", string.Join(" ", Children(row).Select(t => t.name)));
            // Moving x to index 1 reorders the siblings to match.
            list.UpdateItemIndex(x, 1, "x");
            Assert.Equal("a list t_y t_x b", string.Join(" ", Children(row).Select(t => t.name)));
        }
    }
}
