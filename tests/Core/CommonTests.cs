/*
 * Tests shared utilities: Log filtering by global and per-category level checked through captured
 * output, Singleton replacing its instance with a registered subtype, and TempArrayPool giving
 * separate segments to two live takes.
 */
using System;
using Bloom.QuavoTra.Common;
using Xunit;

namespace Tests.Core
{
    public class CommonTests
    {
        [Fact]
        public void LogFiltersByCategoryAndGlobalLevel()
        {
            // Initialize runs before the capture is added, and again in finally before the console
            // output is restored.
            var cap = new DBaseTests.Capture();
            Log.Initialize();
            Log.AddOutput(cap);
            try
            {
                Log.SetFilterLevel(LogLevel.Log, null);
                Log.SetCategoryLevel("Net", LogLevel.Debug);
                Log.Warning("Net", "w{0}", 1);
                // Other has no category level, so the global filter applies to it.
                Log.Warning("Other", "hidden");
                Log.Info("Other", "i{0}", 2);
                Log.Error("e{0}", 3);
                Log.Exception(new InvalidOperationException("boom"), "x{0}", 4);
            }
            finally { Log.Initialize(); Log.AddOutput(new ConsoleOutput()); }
            // The Other warning is absent from the first three captured lines.
            Assert.Equal(new[] { "Debug Net w1", "Normal Other i2", "Log  e3" }, cap.Lines.GetRange(0, 3));
            // The exception line holds the formatted message followed by the exception text.
            Assert.StartsWith("Important  x4\nSystem.InvalidOperationException: boom", cap.Lines[3]);
        }

        class Base { }
        class Sub : Base { }

        [Fact]
        public void A25_RegisteringSubtypeReplacesCreatedBaseInstance()
        {
            // A Base instance exists first; registering Sub afterwards makes Instance return a
            // Sub.
            Assert.IsType<Base>(Singleton<Base>.Instance);
            Singleton<Base>.RegisterInstanceType<Sub>();
            Assert.IsType<Sub>(Singleton<Base>.Instance);
        }

        struct Cell { public int V; }

        [Fact]
        public void A26_SegmentsFromBothListsDoNotOverlap()
        {
            // Two segments live at the same time; writing 2 into the second must leave every cell
            // of the first at 1.
            var first = TempArrayPool<Cell>.Take(100);
            var second = TempArrayPool<Cell>.Take(40);
            for (var i = 0; i < first.Count; i++) first[i] = new Cell { V = 1 };
            for (var i = 0; i < second.Count; i++) second[i] = new Cell { V = 2 };
            Assert.All(first, c => Assert.Equal(1, c.V));
            // Returned in reverse order of taking.
            TempArrayPool<Cell>.Return(second);
            TempArrayPool<Cell>.Return(first);
        }
    }
}
