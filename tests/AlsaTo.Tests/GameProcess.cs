using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace AlsaTo.Tests
{
    /// <summary>Runs the game (or the backend stand-in) as a process the way a user starts it, and reads its output.</summary>
    sealed class GameProcess : IDisposable
    {
        readonly Process m_Process;
        readonly List<string> m_Lines = new List<string>();

        public GameProcess(string args, string dll = "AlsaTo.dll")
        {
            // The dll is run through dotnet from the test output directory, which is also the
            // working directory.
            var info = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, dll) + " " + args)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                WorkingDirectory = AppContext.BaseDirectory,
            };
            m_Process = Process.Start(info);
            // Handlers are attached before reading starts; they run on other threads, hence the
            // lock on m_Lines.
            m_Process.OutputDataReceived += (_, e) => Add(e.Data);
            m_Process.ErrorDataReceived += (_, e) => Add(e.Data);
            m_Process.BeginOutputReadLine();
            m_Process.BeginErrorReadLine();
        }

        void Add(string line)
        {
            // A null line marks the end of the stream.
            if (line == null)
                return;
            lock (m_Lines)
                m_Lines.Add(line);
        }

        public string Output
        {
            get { lock (m_Lines) return string.Join("\n", m_Lines); }
        }

        /// <summary>Waits for a line containing <paramref name="text"/>; returns it, or null on timeout or exit.</summary>
        public string WaitFor(string text, double seconds = 30)
        {
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < seconds)
            {
                lock (m_Lines)
                {
                    string hit = m_Lines.FirstOrDefault(l => l.Contains(text));
                    if (hit != null)
                        return hit;
                }
                // Once the process has gone, waits 200 ms for its last lines and checks once more,
                // returning null if the text never came.
                if (m_Process.HasExited && clock.Elapsed.TotalSeconds > 0.5)
                {
                    Thread.Sleep(200);
                    lock (m_Lines)
                        return m_Lines.FirstOrDefault(l => l.Contains(text));
                }
                Thread.Sleep(50);
            }
            return null;
        }

        public bool HasExited => m_Process.HasExited;

        public int WaitForExit(double seconds)
        {
            // int.MinValue is the timeout result.
            if (!m_Process.WaitForExit(TimeSpan.FromSeconds(seconds)))
                return int.MinValue;
            // The parameterless wait also waits for the redirected output to be fully read, so
            // Output is complete afterwards.
            m_Process.WaitForExit();
            return m_Process.ExitCode;
        }

        /// <summary>
        /// Writes the backend's account file before it starts, holding one onboarded account that owns
        /// <paramref name="primary"/> and <paramref name="secondary"/> and has them as its loadout (the shop
        /// sells them only for coins that kills earn), and gives this process's <paramref name="profile"/> its
        /// device credential, so signing in with that profile finds the account.
        /// </summary>
        public static void SeedAccount(string storeFile, string profile, string name, string primary, string secondary)
        {
            // A random device id and a 64-hex-digit secret; the file stores only the secret's
            // SHA-256, and the secret itself goes to PlayerPrefs.
            string device = "seed" + Guid.NewGuid().ToString("N"), secret = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
            string hash = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(secret)));
            // A $$$ raw string keeps JSON's single and double braces literal; only triple braces
            // interpolate.
            File.WriteAllText(storeFile, $$$"""
                {"accounts":[{"deviceId":"{{{device}}}","secretHash":"{{{hash}}}","profile":{"accountId":"{{{device}}}",
                "displayName":"{{{name}}}","onboarded":true,"primary":"{{{primary}}}","secondary":"{{{secondary}}}",
                "owned":["{{{string.Join("\",\"", new[] { "sword", "shield", primary, secondary }.Distinct())}}}"]}}],"rewardedKills":[]}
                """);
            // The key is per profile; the value is device id and secret joined by '|'.
            UnityEngine.PlayerPrefs.SetString("alsato.device." + profile, device + "|" + secret);
        }

        /// <summary>A free loopback TCP port.</summary>
        public static int FreePort()
        {
            // Port 0 makes the system choose a free port; the listener is stopped so the caller
            // can bind it.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Dispose()
        {
            try
            {
                // Kills the whole process tree; a process that exits between the check and the
                // kill throws InvalidOperationException, which is ignored.
                if (!m_Process.HasExited)
                    m_Process.Kill(true);
            }
            catch (InvalidOperationException) { }
            m_Process.Dispose();
        }
    }
}
