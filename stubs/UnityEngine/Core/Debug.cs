// Stand-in for UnityEngine.Debug (plain stand-in, not the real engine): writes log lines to the console.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        /// <summary>
        /// Writes only the message line, with no stack trace, unlike Unity's log.
        /// </summary>
        public static void Log(object message)
        {
            System.Console.Out.WriteLine(message);
        }

        public static void LogWarning(object message)
        {
            System.Console.Out.WriteLine("[Warning] " + message);
        }

        public static void LogError(object message)
        {
            System.Console.Error.WriteLine("[Error] " + message);
        }

        public static void LogException(Exception exception, Object context)
        {
            string where = Object.IsAlive(context) ? " (in " + context.name + ")" : "";
            System.Console.Error.WriteLine("[Exception]" + where + " " + exception);
        }
    }
}
