using System;

namespace BRIVOVIO.Common.Helpers
{
    /// <summary>
    /// Writes log lines to the console, one a line with time and level.
    /// </summary>
    public static class LogHelper
    {
        private static readonly object locker = new object();

        public static void Info(string message, string source)
        {
            Write("INFO", string.IsNullOrEmpty(source) ? message : source + " " + message);
        }

        public static void Error(string message, Exception exception)
        {
            Write("ERROR", message + Environment.NewLine + exception);
        }

        private static void Write(string level, string text)
        {
            lock (locker)
            {
                Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {text}");
            }
        }
    }
}
