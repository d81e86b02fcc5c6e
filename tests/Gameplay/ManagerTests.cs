/*
 * Tests three shared managers: TipManager, which hands out reusable tip ids, stores tip fields in
 * DBase under Tip.<id> and notifies by category and through a global OnTip hook; OperationManager,
 * which runs named sync or async operations; and ThreadManager, which queues work from any thread
 * for the main frame.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Bloom.QuavoTra.Common;
using Bloom.QuavoTra.Gameplay;
using Xunit;

namespace Bloom.QuavoTra.Tests
{
    public class ManagerTests
    {
        [Fact]
        public void TipsByCategoryAndOnTipWithIdsReusedWhenDone()
        {
            bool active = true;
            var held = new HashSet<int>();
            var all = new List<string>();
            var mine = new List<int>();
            // The hook sees every tip's category, and an id for which its second function returns
            // true keeps its data after NotifyTipDone; the hook is never removed, so active
            // switches both parts off at the end.
            TipManager.OnTip((c, id) => { if (active) all.Add(c); }, id => active && held.Contains(id));
            Action<string, int> once = null;
            // once removes itself during its first call; sub must still run for that tip, which
            // mine.Count of 1 confirms.
            once = (c, id) => TipManager.UnsubscribeTip("tt_cat", once);
            TipManager.SubscribeTip("tt_cat", once);
            Action<string, int> sub = (c, id) => mine.Add(id);
            TipManager.SubscribeTip("tt_cat", sub);

            TipManager.New("tt_cat", "text", "hello");
            held.Add(mine[0]);
            TipManager.Process(Peer.Msg("[\"tt_other\",{\"text\":\"srv\"}]"));
            // A server tip's id is not returned, so it is found by scanning Tip.<i>._code_ for its
            // category.
            var other = Enumerable.Range(0, 1024).First(i => DBase.Instance.Query<string>(new[] { "Tip", i.ToString(), "_code_" }, out var c) && c == "tt_other");
            Assert.True(DBase.Instance.Query<string>(new[] { "Tip", mine[0].ToString(), "text" }, out var text));
            Assert.True(DBase.Instance.Query<string>(new[] { "Tip", other.ToString(), "text" }, out var srv));
            Assert.Equal(("hello", "srv", 1), (text, srv, mine.Count));
            Assert.Equal(new[] { "tt_cat", "tt_other" }, all);

            TipManager.NotifyTipDone(other);
            Assert.False(DBase.Instance.Query<string>(new[] { "Tip", other.ToString(), "text" }, out _));
            TipManager.NotifyTipDone(mine[0]);
            // mine[0] is held by the hook, so marking it done leaves its data in place.
            Assert.True(DBase.Instance.Query<string>(new[] { "Tip", mine[0].ToString(), "text" }, out _));
            TipManager.New("tt_cat");
            // The next new tip reuses the id freed by the server tip.
            Assert.Equal(other, mine[1]);

            // Clearing active releases the hold, so the last two done calls remove both tips.
            active = false;
            TipManager.UnsubscribeTip("tt_cat", sub);
            TipManager.NotifyTipDone(mine[0]);
            TipManager.NotifyTipDone(mine[1]);
        }

        [Fact]
        public async Task NamedOperationsRunSyncAndAsync()
        {
            int ran = 0;
            OperationManager.Instance.Register("op_sync", () => ran++);
            // A sync operation counts as success, the async one returns its own result, true
            // because op_sync ran first, and an unknown name gives false.
            OperationManager.Instance.Register("op_async", async () => { await Task.Yield(); return ran == 1; });
            Assert.True(await OperationManager.Instance.ExecuteOperation("op_sync"));
            Assert.True(await OperationManager.Instance.ExecuteOperation("op_async"));
            Assert.False(await OperationManager.Instance.ExecuteOperation("op_none"));
        }

        [Fact]
        public void QueuedActionsFromOtherThreadsRunOnTheMainFrame()
        {
            Frames.Init();
            var main = Environment.CurrentManagedThreadId;
            var ran = new ConcurrentQueue<int>();
            // Three worker threads queue actions; none runs until UpdateOnMain, which runs all
            // three on the calling thread.
            Task.WaitAll(Enumerable.Range(0, 3).Select(_ => Task.Run(() =>
                ThreadManager.Instance.EnqueueOnMainThread(() => ran.Enqueue(Environment.CurrentManagedThreadId)))).ToArray());
            Assert.Empty(ran);
            ThreadManager.Instance.UpdateOnMain();
            Assert.Equal(new[] { main, main, main }, ran);
        }
    }
}
