/*
 * Appends timestamped log lines to one file per local day inside a folder. Get hands out one
 * shared instance per full path, so every write to a folder passes through that instance's lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Bloom.QuavoTra.Common;

namespace Bloom.QuavoTra.Unity
{
    /// <summary>
    /// Appends log lines to a file per day in one folder; Get gives one instance per folder.
    /// </summary>
    public class FileOutput : ILogOutput
    {
        private static readonly Dictionary<string, FileOutput> outputs = new Dictionary<string, FileOutput>();

        private readonly string dir;

        private FileOutput(string dir)
        {
            this.dir = dir;
            Directory.CreateDirectory(dir);
        }

        public static FileOutput Get(string dir)
        {
            // "logs/" and "./logs" map to one key. Names that differ only in letter case still
            // give separate instances, because the dictionary compares keys ordinally.
            var key = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir));
            lock (outputs)
            {
                if (!outputs.TryGetValue(key, out var output))
                {
                    output = new FileOutput(key);
                    outputs.Add(key, output);
                }
                return output;
            }
        }

        public void Write(LogLevel level, string category, string message)
        {
            var now = DateTime.Now;
            var line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] [{2}] {3}{4}", now, level, category, message, Environment.NewLine);
            lock (this)
            {
                // The file name comes from the same timestamp as the line, so a line stamped
                // 23:59:59.999 goes into that day's file even if it is written after midnight.
                File.AppendAllText(Path.Combine(dir, now.ToString("yyyyMMdd") + ".log"), line);
            }
        }
    }
}
