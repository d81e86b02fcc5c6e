using System;
using Bloom.QuavoTra.Common;
using Bloom.QuavoTra.Gameplay;
using static Bloom.QuavoTra.Gameplay.OnlineServer;
using MessagePack;
using UnityEngine;

namespace Bloom.QuavoTra.Unity
{
    [MessageName("sync_time")]
    [MessagePackObject]
    public struct SyncServerTime : IAutoProcessMessage
    {
        /// <summary>
        /// MessagePack array index; changing it breaks messages already serialized.
        /// </summary>
        [Key(0)]
        public double time;

        public void Process()
        {
            // Static, so every sync_time shares one handler and the latest times.
            syncedTime = Time.unscaledTime;
            serverTime = time;
            // Stored in milliseconds as an int, e.g. 12.5 s → 12500.
            Singleton<DBase>.Instance.Set(new string[] { "System", "SyncTime" }, (int)(Time.unscaledTime * 1000f));

            Action processFunc = ProcessTimeMessage;
            Singleton<ThreadManager>.Instance.UnregisterUpdateFromMain(processFunc);
            Singleton<ThreadManager>.Instance.RegisterUpdateOnMain(processFunc);
            Application.quitting -= UnregisterOnQuitting;
            Application.quitting += UnregisterOnQuitting;
        }

        private static float syncedTime;
        private static double serverTime;
        static void ProcessTimeMessage()
        {
            // Time messages are stamped with the server's clock: its time at the latest sync plus
            // the local time passed since.
            Game.ProcessTimeMessage((float)(serverTime + Time.unscaledTime - syncedTime));
        }

        static void UnregisterOnQuitting()
        {
            Singleton<ThreadManager>.Instance.UnregisterUpdateFromMain(ProcessTimeMessage);
        }
    }
}
