using System;

namespace CommonClassLib.Log
{
    public enum Level { DEBUG, INFO, WARN, ERROR }

    /// <summary>
    /// Writes one line a call to standard output: time, logger name, level, text.
    /// </summary>
    public static class LogManagement
    {
        public static void Log(string name, Level level, string format, params object[] args)
        {
            Write(name, level, String.Format(format, args));
        }

        public static void Log(string name, string message)
        {
            Write(name, Level.INFO, message);
        }

        private static void Write(string name, Level level, string text)
        {
            Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2} {3}", DateTime.Now, name, level, text);
        }
    }
}
