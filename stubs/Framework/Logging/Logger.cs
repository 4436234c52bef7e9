// Stands in for the maker's logging library: lines go to standard error and, once set, to a log file.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Google.Play.Games.Logging
{
    public sealed class Logger
    {
        private static readonly object _sync = new();
        private static StreamWriter? _file;

        private readonly string _name;

        private Logger(string name)
        {
            _name = name;
        }

        /// <summary>Whether Debug lines are written.</summary>
        public static bool DebugEnabled { get; set; } = true;

        /// <summary>Also appends every line to <paramref name="path"/> (null stops file logging).</summary>
        public static void SetLogFile(string? path)
        {
            lock (_sync)
            {
                _file?.Dispose();
                _file = null;
                if (path != null)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
                    _file = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                    {
                        AutoFlush = true,
                    };
                }
            }
        }

        /// <summary>A logger named after the type whose initializer calls this.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Logger ForEnclosingType()
        {
            Type? type = new StackFrame(1, false).GetMethod()?.DeclaringType;
            while (type?.DeclaringType != null && type.IsDefined(typeof(CompilerGeneratedAttribute), false))
            {
                type = type.DeclaringType;
            }
            return new Logger(type?.Name ?? "?");
        }

        public void Debug(string message, params string[] continuation) => Write("D", message, continuation, null);

        public void Info(string message, params string[] continuation) => Write("I", message, continuation, null);

        public void Warn(string message, params string[] continuation) => Write("W", message, continuation, null);

        public void Error(string message, params string[] continuation) => Write("E", message, continuation, null);

        public void Info(string message, IEnumerable<string> logItems) => Write("I", message, [], logItems);

        private void Write(string level, string message, string[] continuation, IEnumerable<string>? logItems)
        {
            if (level == "D" && !DebugEnabled)
            {
                return;
            }
            string text = $"{DateTime.Now:HH:mm:ss.fff} {level} [{_name}] {string.Join(" ", continuation.Prepend(message))}";
            if (logItems != null)
            {
                text += string.Concat(logItems.Select(item => Environment.NewLine + "    " + item));
            }
            lock (_sync)
            {
                Console.Error.WriteLine(text);
                _file?.WriteLine(text);
            }
        }
    }

    public static class LogItemsExtensions
    {
        /// <summary>Splits a multi-line text into one log item per non-empty line.</summary>
        public static IEnumerable<string> LogItems(this string text)
            => text.Split('\n').Select(line => line.TrimEnd('\r')).Where(line => line.Length > 0);
    }
}
