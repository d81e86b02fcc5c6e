using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Bloom.QuavoTra.Common;
using Bloom.QuavoTra.Gameplay;
using Bloom.QuavoTra.Unity;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Bloom.QuavoTra.Tests
{
    /// <summary>The stand-in game server run as its own process on a free loopback port.</summary>
    sealed class GameServerProcess : IDisposable
    {
        readonly Process process;
        public readonly int Port;
        /// <summary>
        /// Filled from the process's output callback, which does not run on the test thread, so a
        /// concurrent queue is used.
        /// </summary>
        public readonly System.Collections.Concurrent.ConcurrentQueue<string> Printed = new System.Collections.Concurrent.ConcurrentQueue<string>();

        public GameServerProcess(string messagesJsonLines)
        {
            var messages = Path.GetTempFileName();
            File.WriteAllText(messages, messagesJsonLines);
            var dll = Path.Combine(AppContext.BaseDirectory, "GameServer.dll");
            process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" 0 \"{messages}\"")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            process.OutputDataReceived += (_, e) => { if (e.Data != null) Printed.Enqueue(e.Data); };
            process.BeginOutputReadLine();
            string line;
            // Reads stderr on the calling thread and drops every line before the listening line.
            // If the stream ends first, line is null and the next assert fails.
            while ((line = process.StandardError.ReadLine()) != null && !line.StartsWith("listening on 127.0.0.1:")) { }
            Assert.NotNull(line);
            Port = int.Parse(line.Substring(line.LastIndexOf(':') + 1));
        }

        public void Dispose()
        {
            process.Kill();
            // Waits for the killed process to exit fully before the test moves on.
            process.WaitForExit();
        }
    }

    public class StartupTests
    {
        /// <summary>Runs stand-in frames until done() or the time runs out.</summary>
        internal static bool RunFrames(Func<bool> done, int ms = 10000)
        {
            // Raises the thread pool minimum so that work queued by the frames gets threads right
            // away.
            ThreadPool.SetMinThreads(16, 16);
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                // A timeout returns false instead of throwing, so the caller decides how to fail.
                if (clock.ElapsedMilliseconds > ms) return false;
                Player.Frame();
                Thread.Sleep(5);
            }
            return true;
        }

        [Fact]
        public void StartupComponentLogsInAndFillsDBase()
        {
            using var server = new GameServerProcess("[\"dbase_update\", {\"hello\": {\"who\": \"startup\"}}]\n");
            // Clears Player and DBase state first, so nothing left by other tests can satisfy the
            // wait below.
            Player.Reset(true);
            DBase.Instance.Reset();
            Player.BeginScene();
            var startup = new GameObject("Startup").AddComponent<GameStartup>();
            startup.Host = "127.0.0.1";
            startup.Port = server.Port;
            startup.Account = "sam";
            startup.Version = "1.0";
            startup.DeviceUid = "dev";
            Player.EndScene();
            try
            {
                bool ready = false;
                // Subscribes before any frame runs, so the event cannot fire before the handler is
                // attached.
                Gameplay.Gameplay.Instance.GetReady += () => ready = true;
                string who = null;
                // Because of &&, the query runs only once ready is true. The variable who is set
                // by the same call that ends the wait.
                Assert.True(RunFrames(() => ready && DBase.Instance.Query(new[] { "hello", "who" }, out who)));
                Assert.Equal("startup", who);
            }
            finally
            {
                // Runs even when an assert fails. The server process is killed after this, when
                // the using scope ends.
                Gameplay.Gameplay.Instance.Shutdown();
                Player.Reset(true);
            }
        }
    }
}
