/*
 * Converts between LogLevel and Unity's LogType in both directions, pairing Important with
 * Exception, Normal with Assert, Log with Error and Debug with Warning.
 */
using System;
using System.Runtime.CompilerServices;
using Bloom.QuavoTra.Common;
using UnityEngine;

namespace Bloom.QuavoTra.Unity
{
    public static class LogUnityEx
    {
        /// <summary>
        /// Any level not listed maps to LogType.Log.
        /// </summary>
        public static LogType ToUnityLogType(this LogLevel level)
        {
            switch (level)
            {
                case LogLevel.Important:
                    return LogType.Exception;
                case LogLevel.Normal:
                    return LogType.Assert;
                case LogLevel.Log:
                    return LogType.Error;
                case LogLevel.Debug:
                    return LogType.Warning;

                default:
                    return LogType.Log;
            }
        }

        /// <summary>
        /// LogType.Log and any other unlisted type map to LogLevel.Null. So an unlisted level
        /// turned into LogType.Log comes back as Null, not as the level it started from.
        /// </summary>
        public static LogLevel ToLogLevel(this LogType type)
        {
            switch (type)
            {
                case LogType.Exception:
                    return LogLevel.Important;
                case LogType.Assert:
                    return LogLevel.Normal;
                case LogType.Error:
                    return LogLevel.Log;
                case LogType.Warning:
                    return LogLevel.Debug;
                default:
                    return LogLevel.Null;
            }
        }
    }
}
