/*
 * Checks the game's debugging aids end to end. One test runs the game as a separate process and
 * inspects the PNG header of each numbered screenshot. The other boots the scene in this process,
 * with its cached arguments swapped by reflection, and watches a private line mesh fill and empty
 * as CombatDebugView is toggled. Static state that either test changes is put back in a finally
 * block.
 */
using System;
using System.IO;
using System.Reflection;
using AlsaTo.Core;
using AlsaTo.Debugging;
using AlsaTo.Net;
using UnityEngine;
using Xunit;

namespace AlsaTo.Tests
{
    public class DebugTests
    {
        // -shot with two times writes one numbered 1280x720 PNG per time, logs each and quits with 0.
        [Fact]
        public void ShotWritesOnePngPerTimeAndQuits()
        {
            // Each run gets its own temp directory, which is removed recursively in the finally
            // block whether or not the asserts pass.
            string dir = Path.Combine(Path.GetTempPath(), "alsato-shot-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                string file = Path.Combine(dir, "out.png");
                using var game = new GameProcess($"-shot {file} -shotAt 0.5,1");
                // WaitForExit returns int.MinValue once 60 seconds pass, so a hung game fails this
                // assertion instead of blocking the test.
                Assert.Equal(0, game.WaitForExit(60));
                for (int i = 0; i < 2; i++)
                {
                    // The -shot path out.png gains an index for each time. With -shotAt 0.5,1 the
                    // files are out_0.png at 0.5 s and out_1.png at 1.0 s, the time logged with
                    // one decimal.
                    string path = Path.Combine(dir, $"out_{i}.png");
                    Assert.Contains($"[AlsaTo] shot {i} at {(i + 1) * 0.5:F1} s -> {path}", game.Output);
                    byte[] png = File.ReadAllBytes(path);
                    Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, png[..8]);
                    Assert.Equal("IHDR", System.Text.Encoding.ASCII.GetString(png, 12, 4));
                    // In the PNG format the IHDR chunk holds the width and height as big-endian
                    // integers at bytes 16 and 20.
                    Assert.Equal(1280, BigEndian(png, 16));
                    Assert.Equal(720, BigEndian(png, 20));
                }
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        // The toggle switches the view on a host and logs it; while on it draws the fighters' blades (a
        // line mesh each frame), and off again it draws nothing.
        [Fact]
        public void ToggleDrawsTheRoomWhileOn()
        {
            FieldInfo args = typeof(CommandLine).GetField("s_Args", BindingFlags.NonPublic | BindingFlags.Static);
            object saved = args.GetValue(null);
            args.SetValue(null, new[] { "game", "-port", GameProcess.FreePort().ToString() });
            try
            {
                EngineLoop.Boot(GameScene.Build);
                Assert.True(GameNetwork.Instance.StartHost());
                // This allows up to 100 frames of 0.02 s, two simulated seconds, for the fighters'
                // swords to spawn.
                for (int i = 0; i < 100 && NetworkSword.All.Count == 0; i++)
                    EngineLoop.Frame(0.02f);
                Assert.NotEmpty(NetworkSword.All);

                Mesh lines = (Mesh)typeof(DebugLines).GetField("m_Mesh", BindingFlags.NonPublic | BindingFlags.Instance)
                    .GetValue(UnityEngine.Object.FindAnyObjectByType<DebugLines>());
                Assert.False(CombatDebugView.Enabled);
                Assert.Contains("[AlsaTo] Debug view ON", Logged(CombatDebugView.Toggle));
                Assert.True(CombatDebugView.Enabled);
                EngineLoop.Frame(0.02f);
                EngineLoop.Frame(0.02f);
                Assert.NotEmpty(lines.vertices);

                Assert.Contains("[AlsaTo] Debug view OFF", Logged(CombatDebugView.Toggle));
                Assert.False(CombatDebugView.Enabled);
                EngineLoop.Frame(0.02f);
                EngineLoop.Frame(0.02f);
                Assert.Empty(lines.vertices);
            }
            finally
            {
                // Enabled is static, so it is switched off here to keep later tests from starting
                // with the view on.
                if (CombatDebugView.Enabled) CombatDebugView.Toggle();
                GameNetwork.Instance?.Leave();
                EngineLoop.Reset();
                args.SetValue(null, saved);
            }
        }

        /// <summary>
        /// Returns whatever the action writes to Console.Out, restoring the previous writer even if
        /// the action throws; Console.Error is not captured.
        /// </summary>
        static string Logged(Action action)
        {
            TextWriter was = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try { action(); }
            finally { Console.SetOut(was); }
            return log.ToString();
        }

        /// <summary>
        /// Shifts bind tighter than |, so the four bytes join most significant first; for example,
        /// 0, 0, 5, 0 gives 1280.
        /// </summary>
        static int BigEndian(byte[] b, int at) => b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3];
    }
}
