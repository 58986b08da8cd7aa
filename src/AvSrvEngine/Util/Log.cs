using System;
using System.IO;

namespace AvSrvEngine.Util
{
    /// <summary>
    /// Writes timestamped lines to the log file that the last instance was created with, and echoes
    /// them to the console when asked.
    /// </summary>
    public class Log
    {
        private static readonly object Sync = new object();
        private static string _path;
        private static bool _echo;

        public Log(string path, bool echo)
        {
            _path = path;
            _echo = echo;
        }

        public static void Write(string message)
        {
            Write(message, _echo);
        }

        public static void Write(string message, string details)
        {
            Write(message + " " + details);
        }

        public static void Write(string message, bool echo)
        {
            var line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1}", DateTime.Now, message);
            lock (Sync)
            {
                if (echo)
                    Console.WriteLine(line);
                try
                {
                    if (_path != null)
                        File.AppendAllText(_path, line + Environment.NewLine);
                }
                catch (IOException)
                {
                }
            }
        }
    }
}
