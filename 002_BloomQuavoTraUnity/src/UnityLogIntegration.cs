using System;
using Bloom.QuavoTra.Common;
using UnityEngine;

namespace Bloom.QuavoTra.Unity
{
    /// <summary>
    /// Forwards Unity's own log messages into Log, at the level LogUnityEx gives their type.
    /// Messages that UnityOutput wrote are skipped, so nothing goes round in a loop.
    /// </summary>
    public class UnityLogIntegration : ILogIntegration
    {
        public const string Category = "Unity";

        public void Attach()
        {
            Application.logMessageReceived += OnLogMessageReceived;
        }

        private void OnLogMessageReceived(string condition, string stackTrace, LogType type)
        {
            if (UnityOutput.Busy)
            {
                return;
            }

            UnityOutput.Busy = true;
            try
            {
                Forward(type.ToLogLevel(), condition);
            }
            finally
            {
                UnityOutput.Busy = false;
            }
        }

        /// <summary>
        /// Log has a public writer per level: Important goes through Exception, Log through Error,
        /// Debug through Warning, and Normal and Null (a plain Debug.Log) through Info.
        /// </summary>
        private static void Forward(LogLevel level, string message)
        {
            switch (level)
            {
                case LogLevel.Important:
                    Log.Exception(new Exception(message));
                    break;
                case LogLevel.Log:
                    Log.Error("[{0}] {1}", Category, message);
                    break;
                case LogLevel.Debug:
                    Log.Warning(Category, "{0}", message);
                    break;
                default:
                    Log.Info(Category, "{0}", message);
                    break;
            }
        }
    }
}
