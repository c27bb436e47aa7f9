using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using UnityEngine;

namespace AlsaTo.Integrity
{
    /// <summary>
    /// The device half of the integrity guard: everything the server cannot
    /// see from a packet but a cheat must leave here — time, tampering signals and the
    /// game's own fingerprint.
    ///
    /// This is a TRIPWIRE, not protection. The client runs under a player who owns the
    /// machine, so anything checked here can be forged by whoever holds the keyboard.
    /// Keep both covenants:
    ///   * never throw out of here — a false game-over is far worse than a pass, and a
    ///     player must never crash from an anti-cheat bug;
    ///   * every check has to be safe on every platform we ship (mobile included).
    /// </summary>
    public static class DeviceGuard
    {
        /// <summary>The one run this takes. Polled on the main thread.</summary>
        public sealed class Scan
        {
            internal Task task;
            internal bool deep;
            private bool m_Closed;
            public bool Done
            {
                get
                {
                    // The scan is not done while the background task runs. A Scan with no task
                    // counts as done at once.
                    if (task != null && !task.IsCompleted) return false;
                    if (!m_Closed)
                    {
                        // A deep scan that finished resets the unfinished-launch count,
                        // once, here.
                        m_Closed = true;
                        // Only deep scans raise the unfinished count in Begin, so only they clear
                        // it. m_Closed limits this to one write per scan.
                        if (deep)
                        {
                            PlayerPrefs.SetInt(KeyUnfinished, 0);
                            PlayerPrefs.Save();
                        }
                    }
                    return true;
                }
            }

            /// <summary>
            /// Entries are unique strings. The background task merges into this list under
            /// lock(signals).
            /// </summary>
            public readonly List<string> signals = new List<string>();
            public string buildHash = "";
        }

        private const string KeyUnfinished = "sd.guard.unfinished";
        private const string KeySkipUntil = "sd.guard.skipUntil";
        /// <summary>How long deep scans stay paused after they kept not finishing (3 days).</summary>
        private const long KillerHoldoffSeconds = 259200;

        /// <summary>
        /// Scan the device. <paramref name="deep"/> adds what only earns its cost
        /// under admission — enumerating the modules loaded into this process.
        ///
        /// A deep scan that keeps not finishing would be scored as a failed verdict
        /// against a clean player, so it carries its own safety, persisted across launches:
        ///   * it pauses itself after two launches in a row without finishing;
        ///   * after that, scans are light for a while (<see cref="KillerHoldoffSeconds"/>).
        /// The light pass still covers timeScale, the clock, debuggers, injector files and
        /// the game's own fingerprint.
        /// </summary>
        public static Scan Begin(bool deep)
        {
            var scan = new Scan();
            // A failure here is logged, and the scan keeps whatever signals were added before it.
            try { MainThreadChecks(scan.signals); }
            catch (Exception e) { UnityEngine.Debug.Log("[AlsaTo] device check (main) skipped: " + e.Message); }

            if (deep)
            {
                // A Unix-seconds long does not fit PlayerPrefs' 32-bit int, so it is stored as a
                // string. An unparsable value reads as 0, which means no holdoff.
                long skipUntil = long.TryParse(PlayerPrefs.GetString(KeySkipUntil, "0"), out var tmp) ? tmp : 0;
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                int unfinished = PlayerPrefs.GetInt(KeyUnfinished, 0);
                // While the holdoff is active the scan runs light and leaves the counter
                // untouched.
                if (now < skipUntil) deep = false;
                else if (unfinished >= 2)
                {
                    // Two launches in a row without a finished scan: something on this
                    // device is killing it, and being scored for that is unfair.
                    deep = false;
                    PlayerPrefs.SetString(KeySkipUntil, (now + KillerHoldoffSeconds).ToString());
                    PlayerPrefs.SetInt(KeyUnfinished, 0);
                    PlayerPrefs.Save();
                }
                else
                {
                    // This is counted before the scan runs. Only Done on a finished deep scan
                    // clears it, so a launch killed mid-scan stays counted.
                    PlayerPrefs.SetInt(KeyUnfinished, unfinished + 1);
                    PlayerPrefs.Save();
                }
                // A paused deep scan is reported as a signal rather than passing silently.
                if (!deep) scan.signals.Add("guard:deep-checks-paused");
            }

            scan.deep = deep;
            // Application.dataPath is read here on the main thread, so the background task makes
            // no Unity calls.
            string dataPath = Application.dataPath;
            scan.task = Task.Run(() =>
            {
                var bg = new List<string>();
                // An exception here becomes the guard:error signal instead of escaping the task.
                try { BackgroundChecks(bg, dataPath, deep); }
                catch (Exception) { bg.Add("guard:error"); }

                // The hash is computed once per process and reused by later scans. A failure is
                // cached as "" and not retried.
                string hash = s_BuildHash;
                if (hash == null)
                {
                    try { hash = ComputeBuildHash(dataPath); }
                    catch (Exception) { hash = ""; }
                    s_BuildHash = hash;
                }
                lock (scan.signals)
                {
                    // Background signals are merged without duplicates into the list the
                    // main-thread checks already filled.
                    foreach (var s in bg) if (!scan.signals.Contains(s)) scan.signals.Add(s);
                    scan.buildHash = hash;
                }
            });
            return scan;
        }
        private static string ComputeBuildHash(string dataPath)
            => BuildFingerprint.OfManaged(Path.Combine(dataPath, "Managed"));

        /// <summary>
        /// This clock is monotonic and starts at class load, so wall-clock changes do not move it.
        /// </summary>
        private static readonly Stopwatch s_Clock = Stopwatch.StartNew();
        private static double s_LastClock = -1;
        private static DateTime s_LastWall;

        private static void MainThreadChecks(List<string> signals)
        {
            if (Mathf.Abs(Time.timeScale - 1f) > 0.01f) signals.Add("speed:timescale");

            // The clock must agree with itself: the monotonic clock running well ahead
            // of the wall clock is how we notice a speed hack.
            double mono = s_Clock.Elapsed.TotalSeconds;
            DateTime now = DateTime.UtcNow;
            // The first call only records a baseline, so drift can show from the second call on.
            if (s_LastClock >= 0)
            {
                double monoDelta = mono - s_LastClock;
                double wallDelta = (now - s_LastWall).TotalSeconds;
                // This needs more than 20 wall seconds between calls and over 15% excess. For
                // example, 30 s of wall time with more than 34.5 s monotonic flags drift.
                if (wallDelta > 20 && monoDelta > wallDelta * 1.15) signals.Add("speed:clock-drift");
            }
            s_LastClock = mono; s_LastWall = now;

            // A debugger attached to a shipped client is never a player.
            if (Debugger.IsAttached && !signals.Contains("debug:debugger")) signals.Add("debug:debugger");

            // Loaded assemblies name what is running inside the process: mod loaders,
            // patching libraries and inspector mods.
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                // A null name becomes "", because IndexOf would throw on null.
                var n = a.GetName().Name ?? "";
                // The first match wins, so one assembly yields at most one signal.
                string sig = Has(n, "BepInEx") ? "inject:bepinex"
                           : Has(n, "MelonLoader") ? "inject:melonloader"
                           : (Has(n, "0Harmony") || Has(n, "HarmonyLib") || Has(n, "MonoMod")) ? "inject:harmony"
                           : (Has(n, "UnityExplorer") || Has(n, "UniverseLib")) ? "inject:explorer"
                           : null;
                if (sig != null && !signals.Contains(sig)) signals.Add(sig);
            }
        }

        private static bool Has(string text, string token)
            => text.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;

        private static void Add(List<string> signals, string s) { if (!signals.Contains(s)) signals.Add(s); }

        /// <summary>
        /// Every background check takes this path. On other platforms the file probes find nothing
        /// and the native call's failure is caught.
        /// </summary>
        private static void BackgroundChecks(List<string> signals, string dataPath, bool deep)
        {
            WindowsChecks(signals, dataPath, deep);
        }

        /// <summary>
        /// Windows tripwires: injector files beside the game, a native debugger and,
        /// on deep scans only, the modules loaded into this process.
        /// </summary>
        private static void WindowsChecks(List<string> signals, string dataPath, bool deep)
        {
            // Injector files live beside the game, not inside it.
            string gameDir = Path.GetDirectoryName(dataPath) ?? "";
            // All of these files map to one signal, so the loop stops at the first hit.
            foreach (var f in new[] { "winhttp.dll", "version.dll", "doorstop_config.ini", ".doorstop_version", "dinput8.dll", "dobby.dll" })
                if (File.Exists(Path.Combine(gameDir, f))) { Add(signals, "inject:doorstop"); break; }
            if (Directory.Exists(Path.Combine(gameDir, "BepInEx"))) Add(signals, "inject:bepinex");
            if (Directory.Exists(Path.Combine(gameDir, "MelonLoader"))) Add(signals, "inject:melonloader");

            // A native debugger the managed runtime does not report.
            try { if (IsDebuggerPresent()) Add(signals, "debug:native"); }
            catch (Exception) { }

            // Light scans stop here. Module enumeration runs only on deep scans.
            if (!deep) return;

            // Module enumeration is the expensive one — gated to deep scans.
            // Cheat Engine, Frida and doorstop modules are named by their file.
            try
            {
                // Process is IDisposable, and using releases its handle after enumeration.
                using var self = Process.GetCurrentProcess();
                foreach (ProcessModule m in self.Modules)
                {
                    string name = m.ModuleName ?? "";
                    // These are case-insensitive substrings of the module file name. Branches are
                    // tried in order, so one module yields one signal.
                    if (Has(name, "speedhack") || Has(name, "cheatengine") || Has(name, "vehdebug") || Has(name, "allochook")) Add(signals, "inject:cheatengine");
                    else if (Has(name, "frida")) Add(signals, "hook:frida");
                    else if (Has(name, "doorstop")) Add(signals, "inject:doorstop");
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The caller wraps this in try/catch, so a platform without kernel32 cannot throw out of
        /// the scan.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern bool IsDebuggerPresent();

        /// <summary>
        /// null means not yet computed. "" means computing failed or found no assemblies.
        /// </summary>
        private static string s_BuildHash;
    }
}
