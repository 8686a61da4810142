using System;
using System.IO;
using System.Text;

namespace BrariBex.VisualStudio
{
    /// <summary>
    /// Shared diagnostics log. Every layer (package bootstrap, chat control, client) appends here so a
    /// failed load can be diagnosed without attaching a debugger — VS extensions otherwise fail silently.
    /// Location: %LOCALAPPDATA%\BrariBex\log.txt
    /// </summary>
    internal static class Log
    {
        static readonly object _gate = new object();
        static string _path;
        static bool _init;

        public static string Path
        {
            get
            {
                // Path is resolved only once. If creating the folder throws, _path stays null and
                // every later Write returns without logging. The check is outside the lock, so two
                // first callers may both resolve it, to the same value.
                if (!_init)
                {
                    _init = true;
                    try
                    {
                        var dir = System.IO.Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrariBex");
                        Directory.CreateDirectory(dir);
                        _path = System.IO.Path.Combine(dir, "log.txt");
                    }
                    catch { _path = null; }
                }
                return _path;
            }
        }

        public static void Write(string message)
        {
            try
            {
                var p = Path;
                // A null path means setup failed, so logging is silently skipped.
                if (string.IsNullOrEmpty(p)) return;
                var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + message + Environment.NewLine;
                lock (_gate)
                {
                    File.AppendAllText(p, line, Encoding.UTF8);
                }
            }
            catch { /* logging must never throw */ }
        }

        public static void Error(string where, Exception e)
        {
            // A null exception is logged as "(null)" instead of being dereferenced.
            Write("ERROR [" + where + "] " + (e == null ? "(null)" : e.GetType().Name + ": " + e.Message + Environment.NewLine + e.StackTrace));
            // ErrorReporter is called even when the local write was skipped.
            try { ErrorReporter.Report(e, "extension", where, "error"); } catch { /* reporting must never throw */ }
        }
    }


}
