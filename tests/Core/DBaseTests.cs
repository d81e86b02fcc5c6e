/*
 * Exercises the shared DBase instance, a tree of typed values addressed by path segments, through
 * set, query, delete, link, list, indexed-array shifts, subscriptions, deferred publishing,
 * path-name tables, the debug dump and tree iteration. Small helpers turn a dotted string into the
 * segment array DBase takes and wrap the typed Query, so a miss reads as default or false. Every
 * test starts and ends with Reset on the one instance, so no test may rely on state another left
 * behind. The nested Probe subclass reads the private tree root by reflection and swaps in
 * counting pools, so tests can check raw node and pool state.
 */
using System;
using System.Collections.Generic;
using Bloom.QuavoTra.Common;
using Xunit;
using static Bloom.QuavoTra.Common.DBase;

namespace Tests.Core
{
    public class DBaseTests : IDisposable
    {
        /// <summary>
        /// One instance serves every test; clearing it in both the constructor and Dispose keeps
        /// values and subscriptions from leaking between tests.
        /// </summary>
        static readonly DBase db = DBase.Instance;

        public DBaseTests() { db.Reset(); }
        public void Dispose() { db.Reset(); }

        /// <summary>
        /// Splitting on '.' turns "a.b" into ["a","b"], so a segment that itself contains a dot
        /// cannot be addressed through these helpers.
        /// </summary>
        static string[] P(string path) => path.Split('.');
        static void Set<T>(string path, T v) => db.Set(P(path), v);
        /// <summary>
        /// A miss yields default(T), e.g. 0 for int, so Get cannot tell a stored 0 from an absent
        /// value; Has is used where that matters.
        /// </summary>
        static T Get<T>(string path) => db.Query(P(path), out T v) ? v : default;
        static bool Has<T>(string path) => db.Query(P(path), out T _);

        [Fact]
        public void SetQueryDelete()
        {
            Set("a.b", 1);
            Set("a.c", "x");
            Assert.Equal(1, Get<int>("a.b"));
            Assert.Equal("x", Get<string>("a.c"));
            // Lookup is typed: a.b holds an int, so a query for a string at the same path fails.
            Assert.False(Has<string>("a.b"));
            // A node can hold children beside one another; deleting a.b leaves its sibling a.c in
            // place.
            db.Delete(P("a.b"));
            Assert.False(Has<int>("a.b"));
            Assert.Equal("x", Get<string>("a.c"));
        }

        [Fact]
        public void LinkReadsThroughFollowsAndUnlinks()
        {
            Set("t.k", 1);
            // Link makes p a view of t: reads under p resolve against t's current children, so the
            // later write to t.k and the new t.n show through p without relinking.
            db.Link(P("p"), P("t"));
            Assert.Equal(1, Get<int>("p.k"));
            Set("t.k", 2);
            Set("t.n", 3);
            Assert.Equal(2, Get<int>("p.k"));
            Assert.Equal(3, Get<int>("p.n"));
            // Watching a path below the link that the target lacks leaves nothing on the target.
            Action<DataExistence> onExist = e => { };
            db.SubscribeExistence(P("p.x.y"), onExist);
            db.UnsubscribeExistence(P("p.x.y"), onExist);
            Assert.False(Probe.NodeExists("t.x"));
            // Deleting p removes only the link; t keeps its data, as the last assertion shows.
            db.Delete(P("p"));
            Assert.False(Has<int>("p.k"));
            Assert.Equal(2, Get<int>("t.k"));
        }

        class Factory : IListFactory
        {
            /// <summary>
            /// Arguments are swapped, so keys sort in descending ordinal order.
            /// </summary>
            public int Compare(string a, string b) => string.CompareOrdinal(b, a);
            public void Begin() { }
            public bool PreFilter(string key) => key != "skip";
            /// <summary>
            /// Filter reads back into DBase, so it sees the target values as they are when the list
            /// is rebuilt.
            /// </summary>
            public bool Filter(string key) => Get<int>("t." + key) > 0;
            public void End() { }
        }

        [Fact]
        public void ListFollowsTargetChildrenAndFactory()
        {
            Set("t.a", 1);
            Set("t.b", 2);
            // List builds x as an indexed array over t's children: x.Count plus x.0, x.1 and so on
            // holding the child values, kept in step as t changes.
            db.List(P("x"), P("t"));
            Assert.Equal(2, Get<int>("x.Count"));
            Assert.Equal(1, Get<int>("x.0"));
            Set("t.c", 3);
            Assert.Equal(3, Get<int>("x.Count"));
            // The new child t.c lands at index 2 and Count rises from 2 to 3.
            Assert.Equal(3, Get<int>("x.2"));
            db.Delete(P("t.a"));
            // Removing t.a shifts the rest down, so x.0 now reads t.b's 2.
            Assert.Equal(2, Get<int>("x.Count"));
            Assert.Equal(2, Get<int>("x.0"));

            Set("t.skip", 9);
            Set("t.zero", 0);
            // Setting the factory rebuilds the list: t holds b=2, c=3, skip=9 and zero=0;
            // PreFilter drops skip, Filter drops zero since 0 is not above 0, and descending order
            // puts c before b, giving Count 2, x.0 = 3, x.1 = 2.
            db.SetListFactory(P("x"), new Factory());
            Assert.Equal(2, Get<int>("x.Count"));
            Assert.Equal(3, Get<int>("x.0"));
            Assert.Equal(2, Get<int>("x.1"));
        }

        [Fact]
        public void InsertBeforeAndDeleteShiftIndexedArray()
        {
            Set("l.0", 10);
            Set("l.1", 11);
            Set("l.Count", 2);
            // InsertBefore on l.0 returns true, moves l.0 to l.1 and l.1 to l.2, and raises Count
            // from 2 to 3; the freed l.0 is then filled by the test.
            Assert.True(db.InsertBefore(P("l.0")));
            Set("l.0", 9);
            Assert.Equal(new[] { 9, 10, 11, 3 }, new[] { Get<int>("l.0"), Get<int>("l.1"), Get<int>("l.2"), Get<int>("l.Count") });
            // Deleting l.1 (value 10) moves 11 down into l.1, drops l.2 and lowers Count from 3 to
            // 2.
            db.Delete(P("l.1"));
            Assert.Equal(new[] { 9, 11, 2 }, new[] { Get<int>("l.0"), Get<int>("l.1"), Get<int>("l.Count") });
            Assert.False(Has<int>("l.2"));
        }

        [Fact]
        public void SubscriptionsAndDeferredPublish()
        {
            var log = new List<string>();
            Action<int, bool> onData = (v, e) => log.Add("d" + v + e);
            Action<DataExistence> onExist = e => log.Add("e" + e);
            Action<string, bool> onChild = (k, e) => log.Add("c" + k + e);
            db.SubscribeData(P("a.b"), onData);
            db.SubscribeExistence(P("a.b"), onExist);
            db.SubscribeChild(P("a"), onChild);
            Set("a.b", 1);
            Set("a.b", 2);
            db.Delete(P("a.b"));
            // Expected order: the first Set gives the parent's child notice, then the data call,
            // then Created; the second Set gives data and Updated with no child notice; Delete
            // gives the child notice false, data with default 0 and false, then Deleted.
            Assert.Equal(new[] { "cbTrue", "d1True", "eCreated", "d2True", "eUpdated", "cbFalse", "d0False", "eDeleted" }, log);

            log.Clear();
            // While deferred, notices are held; turning deferral off publishes only the net
            // change, so two writes give one child notice, one data call with the last value 6,
            // and Created because a.b had been deleted.
            db.EnableDeferredPublish(true);
            Set("a.b", 5);
            Set("a.b", 6);
            Assert.Empty(log);
            db.EnableDeferredPublish(false);
            Assert.Equal(new[] { "cbTrue", "d6True", "eCreated" }, log);

            log.Clear();
            db.UnsubscribeData(P("a.b"), onData);
            db.UnsubscribeExistence(P("a.b"), onExist);
            db.UnsubscribeChild(P("a"), onChild);
            // With all three handlers removed, this write reaches no one.
            Set("a.b", 7);
            Assert.Empty(log);

            // A float reader of an int gets nothing at subscribe time, and no value on update.
            Action<float, bool> onFill = (v, e) => log.Add("f" + v + e);
            Set("bar.fill", 1);
            db.SubscribeData(P("bar.fill"), onFill);
            Set("bar.fill", 2);
            Assert.Equal(new[] { "f0False" }, log);
        }

        [Fact]
        public void PathNameTables()
        {
            Assert.Equal(0, db.AddPathName("me"));
            Assert.Equal(0, db.EnsurePathName("me"));
            // Names fall into separate id ranges: "5" gets -6, while "odd" and "odder" take
            // int.MinValue and the next id in order of first use; GetPathName maps each id back.
            Assert.Equal(-6, db.EnsurePathName("5"));
            Assert.Equal(int.MinValue, db.EnsurePathName("odd"));
            Assert.Equal(int.MinValue + 1, db.EnsurePathName("odder"));
            Assert.Equal("me", db.GetPathName(0));
            Assert.Equal("5", db.GetPathName(-6));
            Assert.Equal("odder", db.GetPathName(int.MinValue + 1));

            Set("me.hp", 4);
            // A DPath built from ids prints as the names joined by dots, and the same node is
            // reached by the string path.
            var path = new DPath(new[] { 0, db.EnsurePathName("hp") });
            Assert.Equal("me.hp", path.ToString());
            Assert.Equal(4, Get<int>("me.hp"));
        }

        internal class Capture : ILogOutput
        {
            public readonly List<string> Lines = new List<string>();
            /// <summary>
            /// Level, category and message are joined with spaces so whole lines can be compared.
            /// </summary>
            public void Write(LogLevel level, string category, string message) => Lines.Add(level + " " + category + " " + message);
        }

        [Fact]
        public void DebugPrintAllPrintsTree()
        {
            Set("a.b", 1);
            Set("a.c.d", "x");
            db.Link(P("l"), P("a.c"));
            var cap = new Capture();
            // Log is global: it is cut down to this capture alone, and the finally block sets it
            // back to a single console output even if the dump throws.
            Log.Initialize();
            Log.AddOutput(cap);
            try { db.DebugPrintAll(); }
            finally { Log.Initialize(); Log.AddOutput(new ConsoleOutput()); }
            // Sorting makes the check independent of the order in which the dump walks the tree.
            cap.Lines.Sort(StringComparer.Ordinal);
            // Only leaf values are printed, one line per full path, and the dump follows link l so
            // a.c.d also shows as l.d.
            Assert.Equal(new[] { "Normal DBase a.b = 1", "Normal DBase a.c.d = x", "Normal DBase l.d = x" }, cap.Lines);
        }

        [Fact]
        public void IterateAllReportsBranches()
        {
            Set("a.b.c", 1);
            Set("a.d.e", 2);
            Set("f", 3);
            var seen = new List<string>();
            db.IterateAll(p => seen.Add(p.JoinToString("/")));
            // Only branch nodes are reported, and in this order: f, a.b.c and a.d.e hold values
            // and are absent, each branch path ends with a '.' segment, and a is also reported
            // with '*'.
            Assert.Equal(new[] { "a/.", "a/*", "a/b/.", "a/d/." }, seen);
        }

        // ---- slips in Common/DBase.cs ----

        class Probe : DBase
        {
            /// <summary>
            /// Reads the private treeRoot field from the shared instance, so NodeExists can see
            /// whether a node was created at all, value or not.
            /// </summary>
            static TreeNode Root => (TreeNode)typeof(DBase).GetField("treeRoot", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(db);
            public static bool NodeExists(string path) => Root.QueryNode(P(path)) != null;

            /// <summary>
            /// Net number of NodeData handed out by CountingPool minus those released; it is static
            /// and Reset does not clear it.
            /// </summary>
            public static int Out;

            class CountingPool<T> : MS.CommonUtils.IObjectPool<TreeNode.NodeData<T>>
            {
                /// <summary>
                /// Request always allocates and Release only counts down, so Out returns to 0 only
                /// when every handed-out NodeData has been released.
                /// </summary>
                public TreeNode.NodeData<T> Request() { Out++; return new TreeNode.NodeData<T>(); }
                public void Release(TreeNode.NodeData<T> d) { Out--; }
            }

            class Creator : TreeNode.INodeDataPoolCreator
            {
                public Lazy<MS.CommonUtils.IObjectPool<TreeNode.NodeData<T>>> CreatePoolInstance<T>() =>
                    new Lazy<MS.CommonUtils.IObjectPool<TreeNode.NodeData<T>>>(() => new CountingPool<T>());
            }

            /// <summary>Counts in Out the NodeData of types first used in `use` that are handed out and not given back.</summary>
            public static void CountPools(Action use)
            {
                // The creator is a static hook that is set only while use runs and cleared in
                // finally, even on failure.
                TreeNode.NodeDataPoolCreator = new Creator();
                try { use(); }
                finally { TreeNode.NodeDataPoolCreator = null; }
            }
        }

        [Fact]
        public void A13_DeferredChildFlagThatFlipsBackPublishesNothing()
        {
            var log = new List<string>();
            db.SubscribeChild(P("a"), (k, e) => log.Add(k + e));
            db.SubscribeExistence(P("a.n"), e => log.Add("n" + e));
            // Under deferral a.n gains a child and loses it before the flush, so neither the child
            // notice for n nor its existence notice is expected.
            db.EnableDeferredPublish(true);
            Set("a.n.c", 1);
            db.Delete(P("a.n.c"));
            db.EnableDeferredPublish(false);
            Set("a.m.c", 1);
            // a.m.c was set live, giving mTrue; deleting and recreating it in one deferred batch
            // nets to no change and publishes nothing, leaving that single entry.
            db.EnableDeferredPublish(true);
            db.Delete(P("a.m.c"));
            Set("a.m.c", 2);
            db.EnableDeferredPublish(false);
            Assert.Equal(new[] { "mTrue" }, log);
        }

        [Fact]
        public void A14_LinkReplacesListOfSameTarget()
        {
            Set("t.k", 1);
            db.List(P("x"), P("t"));
            // Linking x to the target it already lists replaces the list with a link, so x.k reads
            // t.k instead of a list slot.
            db.Link(P("x"), P("t"));
            Assert.Equal(1, Get<int>("x.k"));
        }

        [Fact]
        public void A15_ReplacingListOrLinkDropsItsSlotsWithoutShifting()
        {
            Set("t.k0", 0);
            Set("t.k1", 1);
            Set("t.k2", 2);
            db.List(P("x"), P("t"));
            // A plain value set on x replaces the list, and the slots x.0 to x.2 go with it rather
            // than being shifted anywhere.
            Set("x", 99);
            Assert.Equal(99, Get<int>("x"));
            Assert.False(Has<int>("x.0") || Has<int>("x.1") || Has<int>("x.2"));

            Set("t1.items.0", 10);
            Set("t1.items.1", 11);
            Set("t1.items.Count", 2);
            Set("t3.items.0", 30);
            db.Link(P("p"), P("t1"));
            var seen = new List<string>();
            db.SubscribeExistence(P("p.items.0"), e => { });
            db.SubscribeExistence(P("p.items.1"), e => { });
            db.SubscribeData<int>(P("p.items.Count"), (v, e) => seen.Add(v + "" + e));
            // Relinking p from t1 to t3 with watchers under p.items: the Count subscriber sees 2
            // True at subscribe time and then 0 False because t3 has no items.Count, and only t3's
            // items.0 stays readable, with no slot shifted over from t1.
            db.Link(P("p"), P("t3"));
            Assert.Equal(new[] { "2True", "0False" }, seen);
            Assert.Equal(30, Get<int>("p.items.0"));
            Assert.False(Has<int>("p.items.1") || Has<int>("p.items.Count"));
        }

        [Fact]
        public void A16_InsertBeforeAndDeleteCopySubtreesIntact()
        {
            Set("L.0.zzz", 1);
            Set("L.1.yyy", 2);
            Set("L.Count", 2);
            // Each element is a subtree moved whole: zzz goes from L.0 to L.1, yyy from L.1 to
            // L.2, Count goes from 2 to 3, and nothing stays behind at the old index.
            db.InsertBefore(P("L.0"));
            Assert.Equal(new[] { 1, 2, 3 }, new[] { Get<int>("L.1.zzz"), Get<int>("L.2.yyy"), Get<int>("L.Count") });
            Assert.False(Has<int>("L.1.yyy") || Has<int>("L.0.zzz"));
            // Deleting L.1 (the zzz subtree) moves yyy back to L.1 and Count to 2, leaving no zzz
            // at L.1 and nothing at L.2.
            db.Delete(P("L.1"));
            Assert.Equal(new[] { 2, 2 }, new[] { Get<int>("L.1.yyy"), Get<int>("L.Count") });
            Assert.False(Has<int>("L.1.zzz") || Has<int>("L.2.yyy"));
        }

        [Fact]
        public void A17_ValueAndChildrenPublishExistenceOnce()
        {
            var log = new List<string>();
            db.SubscribeExistence(P("a"), e => log.Add(e.ToString()));
            db.SubscribeData<int>(P("a"), (v, e) => log.Add(v + "" + e));
            Set("a", 5);
            Set("a.b", 1);
            db.EnableDeferredPublish(true);
            // a holds a value and a child; deleting it while deferred must give one Deleted and
            // one 0 False, and recreating both in the next batch one Created and one 6True; the
            // live Set of a.b earlier adds nothing for these subscribers.
            db.Delete(P("a"));
            db.EnableDeferredPublish(false);
            db.EnableDeferredPublish(true);
            Set("a", 6);
            Set("a.b", 2);
            db.EnableDeferredPublish(false);
            Assert.Equal(new[] { "Created", "5True", "Deleted", "0False", "Created", "6True" }, log);
        }

        [Fact]
        public void A18_A19_EmptyTargetChildrenAreNotListedOrReported()
        {
            Set("t.k1", 1);
            Set("t.k2", 2);
            // This existence subscription makes a child of t that holds no value; the assertions
            // below expect it to be left out.
            db.SubscribeExistence(P("t.later"), e => { });
            db.Link(P("p"), P("t"));
            var seen = new List<string>();
            // Subscribing to children reports the existing ones at once, here k1 and k2 through
            // the link, without later.
            db.SubscribeChild(P("p"), (k, e) => seen.Add(k));
            seen.Sort(StringComparer.Ordinal);
            Assert.Equal(new[] { "k1", "k2" }, seen);
            db.List(P("x"), P("t"));
            // The list over t likewise counts only k1 and k2.
            Assert.Equal(2, Get<int>("x.Count"));
        }

        [Fact]
        public void A20_FailedUnsubscribeLeavesNoNode()
        {
            // Neither handler was ever added; removing them must not build nodes along the path,
            // checked through the raw tree.
            db.UnsubscribeExistence(P("u.a"), e => { });
            db.UnsubscribeChild(P("u.b"), (k, e) => { });
            Assert.False(Probe.NodeExists("u"));
        }

        /// <summary>
        /// Used by no other test, so the NodeData pool for Val is first made inside CountPools and
        /// remains a counting pool afterwards.
        /// </summary>
        struct Val { public int V; }

        [Fact]
        public void A23_EqualValueCopiedDuringShiftGoesBackToPool()
        {
            Probe.CountPools(() =>
            {
                db.Set(P("L.0"), new Val { V = 1 });
                db.Set(P("L.1"), new Val { V = 1 });
                Set("L.Count", 2);
            });
            // The first delete shifts L.1's value into L.0, where an equal value already sat, and
            // the second empties L.0; Out back at 0 means every NodeData handed out for Val,
            // including the one displaced in the shift, was released.
            db.Delete(P("L.0"));
            db.Delete(P("L.0"));
            Assert.Equal(0, Probe.Out);
        }
    }
}
