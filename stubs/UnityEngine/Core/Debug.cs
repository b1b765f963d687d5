// Stand-in for UnityEngine.Debug (part of the UnityEngine stand-in, see README): messages go to the
// console and to Application.logMessageReceived.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => Write(message, LogType.Log, null);
        /// <summary>
        /// The context is dropped here; Unity keeps it with the message so the editor console can
        /// select that object.
        /// </summary>
        public static void Log(object message, Object context) => Write(message, LogType.Log, null);
        public static void LogWarning(object message) => Write(message, LogType.Warning, null);
        public static void LogWarning(object message, Object context) => Write(message, LogType.Warning, null);
        public static void LogError(object message) => Write(message, LogType.Error, null);
        public static void LogError(object message, Object context) => Write(message, LogType.Error, null);
        public static void LogFormat(string format, params object[] args) => Log(string.Format(format, args));
        public static void LogWarningFormat(string format, params object[] args) => LogWarning(string.Format(format, args));
        public static void LogErrorFormat(string format, params object[] args) => LogError(string.Format(format, args));

        public static void LogException(Exception exception) => LogException(exception, null);

        public static void LogException(Exception exception, Object context)
        {
            Write(exception.GetType().Name + ": " + exception.Message, LogType.Exception, exception.StackTrace ?? string.Empty);
        }

        public static void Assert(bool condition, object message = null)
        {
            if (!condition) Write(message ?? "Assertion failed", LogType.Assert, null);
        }

        /// <summary>When false (tests), only warnings and errors reach the console.</summary>
        public static bool ConsoleLogs { get; set; } = true;

        static void Write(object message, LogType type, string stack)
        {
            string text = message?.ToString() ?? "Null";
            // Log and warning messages carry no stack trace here; Unity by default passes one for
            // each type.
            stack ??= type == LogType.Log || type == LogType.Warning ? string.Empty : Environment.StackTrace;
            if (type == LogType.Log) { if (ConsoleLogs) Console.WriteLine(text); }
            else Console.Error.WriteLine("[" + type + "] " + text + (type == LogType.Exception ? "\n" + stack : string.Empty));
            Application.Log(text, stack, type);
        }
    }
}
