// Part of the Unity engine stand-in: Time, Application, QualitySettings and Screen.
using System;
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        static readonly Stopwatch s_Clock = Stopwatch.StartNew();
        static double s_Time, s_Unscaled, s_FixedTime, s_FixedUnscaled;
        static float s_Delta, s_UnscaledDelta;
        static bool s_InFixed;

        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static int frameCount { get; private set; }
        public static bool inFixedTimeStep => s_InFixed;

        public static float time => (float)(s_InFixed ? s_FixedTime : s_Time);
        public static double timeAsDouble => s_InFixed ? s_FixedTime : s_Time;
        public static float deltaTime => s_InFixed ? fixedDeltaTime : s_Delta;
        public static float unscaledTime => (float)(s_InFixed ? s_FixedUnscaled : s_Unscaled);
        public static double unscaledTimeAsDouble => s_InFixed ? s_FixedUnscaled : s_Unscaled;
        public static float unscaledDeltaTime => s_InFixed ? fixedDeltaTime : s_UnscaledDelta;
        public static float fixedTime => (float)s_FixedTime;
        public static double fixedTimeAsDouble => s_FixedTime;
        public static float fixedUnscaledTime => (float)s_FixedUnscaled;
        /// <summary>
        /// This returns the raw scaled delta of the current frame, whereas Unity smooths the value
        /// over recent frames.
        /// </summary>
        public static float smoothDeltaTime => s_Delta;
        public static float realtimeSinceStartup => (float)s_Clock.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => s_Clock.Elapsed.TotalSeconds;

        internal static void BeginFrame(float realDelta)
        {
            frameCount++;
            s_UnscaledDelta = Mathf.Min(Mathf.Max(0f, realDelta), maximumDeltaTime);
            s_Delta = s_UnscaledDelta * timeScale;
            s_Time += s_Delta;
            s_Unscaled += s_UnscaledDelta;
        }

        internal static void BeginFixed()
        {
            s_InFixed = true;
            s_FixedTime += fixedDeltaTime;
            s_FixedUnscaled += fixedDeltaTime;
        }

        internal static void EndFixed() => s_InFixed = false;
    }

    public enum RuntimePlatform { LinuxPlayer = 13, WindowsPlayer = 2, OSXPlayer = 1, Android = 11 }

    public static class Application
    {
        public static bool isBatchMode => Core.CommandLineFlags.Has("-batchmode");
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isMobilePlatform => false;
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        /// <summary>
        /// Fixed at LinuxPlayer whatever the host system, whereas Unity reports the platform
        /// actually running.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static string dataPath => AppContext.BaseDirectory;
        /// <summary>
        /// This is the same as dataPath here, whereas Unity gives a separate, per-user writable
        /// folder.
        /// </summary>
        public static string persistentDataPath => AppContext.BaseDirectory;
        /// <summary>
        /// A fixed string here, whereas Unity returns the version set in the Player Settings.
        /// </summary>
        public static string version => "1.0";
        public static event Action quitting;

        public static void Quit() => Quit(0);
        public static void Quit(int exitCode) => EngineLoop.Quit(exitCode);

        internal static void RaiseQuitting() => quitting?.Invoke();
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1280;
        public static int height { get; set; } = 720;
    }
}

namespace UnityEngine.Core
{
    /// <summary>The process's own command line, as a Unity player reads it.</summary>
    internal static class CommandLineFlags
    {
        public static bool Has(string flag)
        {
            foreach (string a in System.Environment.GetCommandLineArgs())
                if (string.Equals(a, flag, System.StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        public static string Get(string flag)
        {
            string[] args = System.Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length - 1; i++)
                if (string.Equals(args[i], flag, System.StringComparison.OrdinalIgnoreCase))
                    return args[i + 1];
            return null;
        }
    }
}
