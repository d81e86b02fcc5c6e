using System;
using Bloom.QuavoTra.Common;
using UnityEngine;

namespace Bloom.QuavoTra.Unity
{
    /// <summary>
    /// Writes log lines to the Unity console, with the Unity severity of the level; Normal (an
    /// Assert by LogUnityEx) is written as a plain Debug.Log.
    /// </summary>
    public class UnityOutput : ILogOutput
    {
        /// <summary>
        /// Set while this output writes to Debug or while UnityLogIntegration forwards a Unity
        /// message into Log, so neither feeds the other's message back in a loop.
        /// </summary>
        [ThreadStatic]
        internal static bool Busy;

        public void Write(LogLevel level, string category, string message)
        {
            if (Busy)
            {
                return;
            }

            var text = string.IsNullOrEmpty(category) ? message : "[" + category + "] " + message;
            Busy = true;
            try
            {
                switch (level.ToUnityLogType())
                {
                    case LogType.Exception:
                    case LogType.Error:
                        Debug.LogError(text);
                        break;
                    case LogType.Warning:
                        Debug.LogWarning(text);
                        break;
                    default:
                        Debug.Log(text);
                        break;
                }
            }
            finally
            {
                Busy = false;
            }
        }
    }
}
