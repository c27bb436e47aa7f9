using System;

namespace AlsaTo.Core
{
    /// <summary>
    /// Lets an optional capture camera register its toggle, visibility, status and debug
    /// callbacks, so game code can reach it without referencing it directly.
    /// </summary>
    public static class CaptureHook
    {
        private static Action s_Toggle;
        private static Func<bool> s_Shown;
        private static Func<string> s_Status;
        private static Func<string, string> s_Debug;

        public static bool Available => s_Toggle != null;
        public static bool Shown => s_Shown != null && s_Shown();
        public static string Status => s_Status == null ? "Not part of this build." : s_Status();

        /// <summary>
        /// Each call replaces earlier callbacks; a null toggle makes Available false.
        /// </summary>
        public static void Register(Action toggle, Func<bool> shown, Func<string> status)
        {
            s_Toggle = toggle;
            s_Shown = shown;
            s_Status = status;
        }

        /// <summary>
        /// Handler for the -shotCam debug commands.
        /// </summary>
        public static void RegisterDebug(Func<string, string> debug)
        {
            s_Debug = debug;
        }

        /// <summary>
        /// Returns fixed text instead of throwing when no debug handler is registered.
        /// </summary>
        public static string DebugCommand(string command) =>
            s_Debug == null ? "no camera in this build" : s_Debug(command);

        /// <summary>Drops every registered callback.</summary>
        public static void Clear()
        {
            // Afterwards Available and Shown are false, and Status and DebugCommand return their
            // fallback text.
            s_Toggle = null;
            s_Shown = null;
            s_Status = null;
            s_Debug = null;
        }

        /// <summary>
        /// Does nothing when no toggle is registered.
        /// </summary>
        public static void Toggle() => s_Toggle?.Invoke();
    }
}
