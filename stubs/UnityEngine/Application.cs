// Stand-in for Unity's Application, Debug and Time, written from this project's callers. Debug writes
// to the console and raises Application.logMessageReceived; Time is advanced by the host's frames
// (StandIn/Player.cs), so it is simulated time, not the clock.
using System;
using System.IO;

namespace UnityEngine
{
    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4,
    }

    public enum SendMessageOptions
    {
        RequireReceiver = 0,
        DontRequireReceiver = 1,
    }

    public interface ISerializationCallbackReceiver
    {
        void OnBeforeSerialize();
        void OnAfterDeserialize();
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        static string persistent;

        /// <summary>A folder under the system's temp folder, created on first use.</summary>
        public static string persistentDataPath
        {
            get
            {
                // Unity picks a folder per platform and product; here every run shares one fixed
                // temp-folder path.
                if (persistent == null)
                {
                    persistent = Path.Combine(Path.GetTempPath(), "BloomQuavoTra", "persistent");
                    Directory.CreateDirectory(persistent);
                }
                return persistent;
            }
        }

        public static bool isPlaying { get; internal set; } = true;

        /// <summary>Raised by Player.Quit.</summary>
        public static event Action quitting;

        /// <summary>Raised by every Debug.Log*.</summary>
        public static event LogCallback logMessageReceived;

        internal static void RaiseQuitting() => quitting?.Invoke();

        internal static void ResetQuitting() => quitting = null;

        internal static void RaiseLog(string condition, string stackTrace, LogType type) =>
            logMessageReceived?.Invoke(condition, stackTrace, type);
    }

    public static class Debug
    {
        static readonly object gate = new object();

        static void Write(LogType type, string message, string stackTrace)
        {
            lock (gate)
            {
                switch (type)
                {
                    case LogType.Log:
                        Console.WriteLine(message);
                        break;
                    case LogType.Warning:
                        Console.WriteLine("Warning: " + message);
                        break;
                    default:
                        Console.WriteLine(type + ": " + message);
                        break;
                }
            }
            // Except from LogException, the stack trace given to logMessageReceived here is empty,
            // whereas Unity normally passes the captured trace.
            Application.RaiseLog(message, stackTrace ?? "", type);
        }

        static string Format(string format, object[] args) => args == null || args.Length == 0 ? format : string.Format(format, args);

        public static void Log(object message) => Write(LogType.Log, message?.ToString() ?? "Null", null);
        /// <summary>
        /// The context object is dropped; Unity uses it to link the console entry to that object.
        /// </summary>
        public static void Log(object message, Object context) => Log(message);
        public static void LogFormat(string format, params object[] args) => Write(LogType.Log, Format(format, args), null);
        public static void LogFormat(Object context, string format, params object[] args) => LogFormat(format, args);

        public static void LogWarning(object message) => Write(LogType.Warning, message?.ToString() ?? "Null", null);
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogWarningFormat(string format, params object[] args) => Write(LogType.Warning, Format(format, args), null);
        public static void LogWarningFormat(Object context, string format, params object[] args) => LogWarningFormat(format, args);

        public static void LogError(object message) => Write(LogType.Error, message?.ToString() ?? "Null", null);
        public static void LogError(object message, Object context) => LogError(message);

        public static void LogException(Exception exception) =>
            Write(LogType.Exception, exception.GetType().FullName + ": " + exception.Message, exception.StackTrace);
    }

    public static class Time
    {
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            frameCount++;
            // This stub has no Time.timeScale, so scaled and unscaled values always match; Unity
            // scales deltaTime and time by it.
            deltaTime = unscaledDeltaTime = dt;
            time += dt;
            unscaledTime += dt;
        }

        internal static void Reset()
        {
            frameCount = 0;
            deltaTime = unscaledDeltaTime = time = unscaledTime = 0;
        }
    }
}
