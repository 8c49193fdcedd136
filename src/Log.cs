using System;

namespace Base
{
    /// <summary>
    /// Writes one line per entry, with its level, to standard error.
    /// </summary>
    public static class Log
    {
        public static void WriteDebug(String format, params object[] args)
        {
            _Write("DEBUG", String.Format(format, args));
        }

        public static void WriteError(String format, params object[] args)
        {
            _Write("ERROR", String.Format(format, args));
        }

        /// <summary>
        /// The message is written as it is, so braces in it need no escaping.
        /// </summary>
        public static void WriteWarning(String message)
        {
            _Write("WARNING", message);
        }

        public static void WriteException(String context, Exception ex)
        {
            _Write("ERROR", context + ": " + ex);
        }

        static void _Write(String level, String message)
        {
            Console.Error.WriteLine("[" + level + "] " + message);
        }
    }
}
