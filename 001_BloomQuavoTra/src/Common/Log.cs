using System;
using System.Collections.Generic;

namespace Bloom.QuavoTra.Common
{
    /// <summary>
    /// Severity of a log line; the values are serialized in settings assets.
    /// </summary>
    public enum LogLevel
    {
        Null = 0,
        Debug = 1,
        Log = 2,
        Normal = 3,
        Important = 4,
    }

    /// <summary>
    /// Receives every log line that passes the filters.
    /// </summary>
    public interface ILogOutput
    {
        void Write(LogLevel level, string category, string message);
    }

    /// <summary>
    /// Hooks another log source into Log; Attach is called once when it is added.
    /// </summary>
    public interface ILogIntegration
    {
        void Attach();
    }

    /// <summary>
    /// Writes to the console; Log has it until Initialize.
    /// </summary>
    public class ConsoleOutput : ILogOutput
    {
        public void Write(LogLevel level, string category, string message)
        {
            Console.WriteLine(string.IsNullOrEmpty(category) ? "[{0}] {2}" : "[{0}][{1}] {2}", level, category, message);
        }
    }

    /// <summary>
    /// Exception is Important, Info is Normal, Error is Log and Warning is Debug. A line is written
    /// when its level is at least the filter level of its category, or the global filter level for
    /// a category without one.
    /// </summary>
    public static class Log
    {
        private static readonly object locker = new object();
        private static readonly List<ILogOutput> outputs = new List<ILogOutput> { new ConsoleOutput() };
        private static readonly List<ILogIntegration> integrations = new List<ILogIntegration>();
        private static readonly Dictionary<string, LogLevel> categoryLevels = new Dictionary<string, LogLevel>();
        private static LogLevel filterLevel = LogLevel.Null;

        /// <summary>
        /// Starts a fresh configuration: no outputs (the console output is removed), no category
        /// levels, global filter Null. Added integrations stay attached.
        /// </summary>
        public static void Initialize()
        {
            lock (locker)
            {
                outputs.Clear();
                categoryLevels.Clear();
                filterLevel = LogLevel.Null;
            }
        }

        /// <summary>
        /// A null category sets the global filter level, otherwise that category's level.
        /// </summary>
        public static void SetFilterLevel(LogLevel level, string category)
        {
            if (category == null)
            {
                lock (locker) filterLevel = level;
                return;
            }
            SetCategoryLevel(category, level);
        }

        public static void SetCategoryLevel(string category, LogLevel level)
        {
            lock (locker) categoryLevels[category] = level;
        }

        public static void AddIntegration(ILogIntegration integration)
        {
            lock (locker)
            {
                if (integration == null || integrations.Contains(integration)) return;
                integrations.Add(integration);
            }
            integration.Attach();
        }

        public static void AddOutput(ILogOutput output)
        {
            lock (locker)
            {
                if (output != null && !outputs.Contains(output)) outputs.Add(output);
            }
        }

        public static void Info(string category, string fmt, params object[] args)
        {
            Write(LogLevel.Normal, category, fmt, args);
        }

        public static void Warning(string category, string fmt, params object[] args)
        {
            Write(LogLevel.Debug, category, fmt, args);
        }

        public static void Error(string fmt, params object[] args)
        {
            Write(LogLevel.Log, null, fmt, args);
        }

        public static void Exception(Exception e, string fmt = null, params object[] args)
        {
            var text = fmt == null ? e.ToString() : Format(fmt, args) + "\n" + e;
            Write(LogLevel.Important, null, "{0}", new object[] { text });
        }

        private static string Format(string fmt, object[] args)
        {
            return args == null || args.Length == 0 ? fmt : string.Format(fmt, args);
        }

        private static void Write(LogLevel level, string category, string fmt, object[] args)
        {
            ILogOutput[] targets;
            lock (locker)
            {
                if (category == null || !categoryLevels.TryGetValue(category, out var min))
                    min = filterLevel;
                if (level < min || outputs.Count == 0) return;
                targets = outputs.ToArray();
            }
            var message = Format(fmt, args);
            foreach (var output in targets)
                output.Write(level, category, message);
        }
    }
}
