using System.Linq;
using Bloom.QuavoTra.Common;
using Bloom.QuavoTra.Gameplay;
using Bloom.QuavoTra.Unity;
using Bloom.QuavoTra.Unity.DataBinding;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Tests.UI
{
    public class TipTests : StandInTest
    {
        // An agent whose template plays "Tipping" until the test plays "Idle".
        static TipAgent Agent(string category, TipAgent.RunMode mode)
        {
            var go = new GameObject(category + "Agent");
            // The object stays inactive until Category, Mode and ContentTemplate are set, so the
            // agent becomes active only once it is fully configured.
            go.SetActive(false);
            var template = new GameObject("Tip");
            template.transform.SetParent(go.transform, false);
            var animator = template.AddComponent<Animator>();
            animator.AddState("Idle", 1);
            animator.AddState("Tipping", 1);
            var agent = go.AddComponent<TipAgent>();
            agent.Category = category;
            agent.Mode = mode;
            agent.ContentTemplate = template;
            go.SetActive(true);
            return agent;
        }

        /// <summary>
        /// Only direct children count. Spawned tips are named "Tip.&lt;id&gt;", so only the
        /// template itself is filtered out by name.
        /// </summary>
        static GameObject[] Shown(TipAgent agent) =>
            agent.transform.Cast<Transform>().Select(t => t.gameObject).Where(g => g.activeSelf && g.name != "Tip").ToArray();

        static void End(GameObject tip) => tip.GetComponent<Animator>().Play("Idle");

        [Fact]
        public void AgentsRunTipsInTheirModes()
        {
            var single = Agent("single", TipAgent.RunMode.Single);
            var restart = Agent("restart", TipAgent.RunMode.Restart);
            var parallel = Agent("parallel", TipAgent.RunMode.Parallel);
            var queued = Agent("queued", TipAgent.RunMode.Queued);
            // Each category gets two tips: Single and Restart agents show one, Parallel shows
            // both, and Queued shows them one after the other.
            foreach (var category in new[] { "single", "restart", "parallel", "queued" })
            {
                TipManager.New(category);
                TipManager.New(category);
            }
            Player.Frame();
            Assert.Single(Shown(single));
            Assert.Single(Shown(restart));
            Assert.Equal(2, Shown(parallel).Length);
            // D9: the first queued tip shows, the second waits for it.
            var first = Assert.Single(Shown(queued));
            End(first);
            Player.Frames(2);
            // The tip now showing must be a new object, the second queued tip, and not the first
            // one left behind.
            Assert.NotSame(first, Assert.Single(Shown(queued)));
            End(Shown(queued)[0]);
            Player.Frames(2);
            Assert.Empty(Shown(queued));
        }

        [Fact]
        public void ATipIsBoundAtItsTipPathAndFreesItsIdWhenDone()
        {
            var agent = Agent("reward", TipAgent.RunMode.Parallel);
            TipManager.New("reward", "text", "Gold +5");
            var tip = Assert.Single(Shown(agent));
            // Strips the four-character "Tip." prefix, so a tip named "Tip.3" gives the id 3.
            var id = int.Parse(tip.name.Substring("Tip.".Length));
            var idName = DBase.Instance.GetIndexPathName(id);
            using (var path = tip.GetComponent<BindingContext>().GetFullPath())
                Assert.Equal(new[] { "Tip", idName }, path.Span.ToArray());
            Assert.True(DBase.Instance.Query<string>(new[] { "Tip", idName, "text" }, out var text));
            Assert.Equal("Gold +5", text);
            End(tip);
            Player.Frame();
            Assert.Empty(Shown(agent));
            // Ending the tip also removes its data from DBase, not just its GameObject.
            Assert.False(DBase.Instance.Query<string>(new[] { "Tip", idName, "text" }, out _));
            TipManager.New("reward");
            // The next tip takes the same id, which shows the id was freed when the tip ended.
            Assert.Equal("Tip." + id, Assert.Single(Shown(agent)).name);
        }

        // D10: a list copy's agent takes the origin's category plus its index, however often the
        // list notifies it, and stays registered under that name.
        [Fact]
        public void AListCopyOfAnAgentShowsTipsOfItsIndexedCategory()
        {
            var origin = Agent("row", TipAgent.RunMode.Parallel);
            var copy = Object.Instantiate(origin.gameObject).GetComponent<TipAgent>();
            // This call is repeated with the same index so the test can check the suffix is added
            // only once: the result must be "row.2" and not "row.2.2".
            copy.OnInstantiateFromTemplate(origin.gameObject, origin.gameObject, copy.gameObject, 2, null);
            copy.OnInstantiateFromTemplate(origin.gameObject, origin.gameObject, copy.gameObject, 2, null);
            Assert.Equal("row.2", copy.Category);
            TipManager.New("row.2");
            Assert.Single(Shown(copy));
            // The origin keeps the "row" category, so a tip for "row.2" reaches only the copy.
            Assert.Empty(Shown(origin));
        }
    }
}
