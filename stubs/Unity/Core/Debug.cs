// Part of the Unity engine stand-in: Debug logs to stdout (warnings and errors to stderr).
using System;

namespace UnityEngine
{
    public static class Debug
    {
        static readonly object s_Lock = new object();
        /// <summary>
        /// Always true in this stub, whereas Unity returns true only in the Editor or in
        /// development builds.
        /// </summary>
        public static bool isDebugBuild => true;

        public static void Log(object message) => Write(Console.Out, message);
        public static void Log(object message, Object context) => Write(Console.Out, message);
        public static void LogWarning(object message) => Write(Console.Error, message);
        public static void LogWarning(object message, Object context) => Write(Console.Error, message);
        public static void LogError(object message) => Write(Console.Error, message);
        public static void LogError(object message, Object context) => Write(Console.Error, message);
        public static void LogException(Exception exception) => Write(Console.Error, exception);
        public static void LogFormat(string format, params object[] args) => Write(Console.Out, string.Format(format, args));
        public static void LogWarningFormat(string format, params object[] args) => Write(Console.Error, string.Format(format, args));
        public static void LogErrorFormat(string format, params object[] args) => Write(Console.Error, string.Format(format, args));

        /// <summary>
        /// These draw nothing here; Unity shows such lines in the Scene view.
        /// </summary>
        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration = 0f) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration = 0f) { }

        static void Write(System.IO.TextWriter w, object message)
        {
            lock (s_Lock)
            {
                w.WriteLine(message == null ? "Null" : message.ToString());
                w.Flush();
            }
        }
    }
}
