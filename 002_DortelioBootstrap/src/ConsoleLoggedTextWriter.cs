/*
 * Copies console text to a parent writer and also hands each finished line to a logger object's
 * public LogInfo(object) method, which is found by reflection when LogSource is set. Characters
 * written one at a time are buffered per thread until a line break or 1024 characters. A string
 * write sends that buffer together with the string. A thread-local flag drops any log call made
 * while another is running on the same thread, so a logger that writes back to the console cannot
 * recurse.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;

namespace Dortelio.Bootstrap
{
    internal sealed class ConsoleLoggedTextWriter : TextWriter
    {
        private const int MaxPendingChars = 1024;

        /// <summary>
        /// Set only around the logInfo call in Log. Each thread has its own copy, so other threads
        /// keep logging meanwhile.
        /// </summary>
        [ThreadStatic]
        private static bool _logging;

        /// <summary>
        /// Each thread collects its own partial line, so characters from different threads never
        /// mix in one logged entry.
        /// </summary>
        [ThreadStatic]
        private static StringBuilder _pendingChars;

        private object _logSource;
        private Action<object> _logInfo;

        public override Encoding Encoding => Encoding.UTF8;

        internal TextWriter Parent { get; set; } = TextWriter.Null;

        internal object LogSource
        {
            get => _logSource;
            set
            {
                Action<object> logInfo = null;

                try
                {
                    // Needs a public instance LogInfo with exactly one object parameter. A null
                    // value, a missing method or a failed bind leaves logInfo null, which turns
                    // logging off while Parent still gets all output.
                    MethodInfo method = value?.GetType().GetMethod(
                        "LogInfo",
                        BindingFlags.Public | BindingFlags.Instance,
                        null,
                        new Type[] { typeof(object) },
                        null);

                    if (method != null)
                    {
                        logInfo = (Action<object>)method.CreateDelegate(typeof(Action<object>), value);
                    }
                }
                catch
                {
                    // Diagnostics only; the child writer must keep working without resolved logger metadata.
                }

                _logSource = value;
                // Volatile makes a thread running Log see the new delegate. The source object is
                // stored even when no delegate was found.
                Volatile.Write(ref _logInfo, logInfo);
            }
        }

        public override void Flush()
        {
            Parent?.Flush();
        }

        public override void Write(char value)
        {
            // The parent gets every character first, line breaks included, so console output does
            // not depend on the logger.
            Parent?.Write(value);
            StringBuilder pending = _pendingChars ?? (_pendingChars = new StringBuilder());

            // For "\r\n" the '\r' logs the buffered line and the '\n' finds an empty buffer, which
            // Log skips, so the line is logged once.
            if (value == '\n' || value == '\r')
            {
                Log(TakePending());
                return;
            }

            pending.Append(value);
            // A line with no break is logged in 1024-character pieces.
            if (pending.Length >= MaxPendingChars)
            {
                Log(TakePending());
            }
        }

        public override void Write(char[] buffer, int index, int count)
        {
            // A null buffer stays null, so Write(string) then logs only the pending characters.
            Write(buffer == null ? null : new string(buffer, index, count));
        }

        public override void Write(string value)
        {
            // Pending characters go first so they join the text that followed them. The string is
            // logged as one entry even without a trailing newline.
            Log(TakePending() + value);
            Parent?.Write(value);
        }

        public override void WriteLine()
        {
            WriteLine("");
        }

        public override void WriteLine(string value)
        {
            Log(TakePending() + value);
            Parent?.WriteLine(value);
        }

        private static string TakePending()
        {
            // Reads the calling thread's buffer, then clears the builder and keeps it for reuse.
            StringBuilder value = _pendingChars;
            if (value == null || value.Length == 0)
            {
                return "";
            }

            string text = value.ToString();
            value.Clear();
            return text;
        }

        private void Log(string value)
        {
            Action<object> logInfo = Volatile.Read(ref _logInfo);
            // Empty text, no resolved logger, or a log call already running on this thread all
            // stop here.
            if (string.IsNullOrEmpty(value) || logInfo == null || _logging)
            {
                return;
            }

            try
            {
                _logging = true;
                logInfo(value);
            }
            catch
            {
                // BepInEx logging must never turn console output into a startup failure.
            }
            finally
            {
                _logging = false;
            }
        }
    }
}
