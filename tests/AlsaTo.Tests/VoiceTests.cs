using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using AlsaTo.Core;
using AlsaTo.Net;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace AlsaTo.Tests
{
    // PlayerVoice on a host: its own fighter speaks, the server half of PlayerVoice picks the listeners,
    // and a PlayerVoice that is not its owner's plays what reaches this peer. The test watches what the
    // server forwards (VoiceDownRpc as it leaves) the way a wire would.
    public class VoiceTests
    {
        static readonly MethodInfo s_Up = typeof(PlayerVoice).GetMethod("VoiceUpRpc", BindingFlags.NonPublic | BindingFlags.Instance);
        static readonly MethodInfo s_Down = typeof(PlayerVoice).GetMethod("VoiceDownRpc", BindingFlags.NonPublic | BindingFlags.Instance);
        /// <summary>
        /// Shared static list, cleared per host run. It relies on tests running one at a time.
        /// </summary>
        static readonly List<(ushort seq, byte[] packet)> s_Forwarded = new List<(ushort, byte[])>();

        /// <summary>
        /// A Harmony prefix binds original parameters by name, so these must be named seq and
        /// packet. Returning void lets the original RPC still run.
        /// </summary>
        static void Forwarded(ushort seq, byte[] packet) => s_Forwarded.Add((seq, packet));

        // Speech from the WAV microphone is Opus-encoded and sent up; with only a fighter 40 m away and a
        // bot beside the speaker nothing is forwarded, a fighter 10 m away gets it. Its packets decode
        // into talking and a mouth level, and not at all while that name is muted.
        [Fact]
        public void SpeechReachesTheListenerInRangeAndDecodesUnlessMuted()
        {
            OnHost(true, speaker =>
            {
                Vector3 at = speaker.DisplayPose.headPos;
                // Owner 6, 40 m away: out of range. The bot sits 2 m away and is owned by the
                // server.
                Spawn(6, at + new Vector3(40f, 0f, 0f), false, "Far");
                Spawn(NetworkManager.ServerClientId, at + new Vector3(2f, 0f, 0f), true, "Bot");
                Assert.True(Pump(() => PlayerVoice.LocalTalking, 5));
                // An extra second, so any late forward would show before asserting none.
                Pump(() => false, 1);
                Assert.Empty(s_Forwarded);

                PlayerVoice near = Spawn(5, at + new Vector3(0f, 0f, 10f), false, "Bram").GetComponent<PlayerVoice>();
                // Four forwarded packets at least, so Hear has real speech to decode.
                Assert.True(Pump(() => s_Forwarded.Count >= 4, 5));

                // Muting goes by display name.
                VoiceSettings.SetMuted("Bram", true);
                try
                {
                    Hear(near);
                    Assert.False(near.Talking);
                }
                finally
                {
                    VoiceSettings.SetMuted("Bram", false);
                }
                Hear(near);
                Assert.True(near.Talking);
                Assert.InRange(near.MouthLevel, 0.1f, 1f);
            });
        }

        // The server forwards at most 40 packets a second of one speaker, and only packets its owner sent.
        [Fact]
        public void ServerForwardsFortyPacketsASecondFromTheOwnerOnly()
        {
            OnHost(false, speaker =>
            {
                PlayerVoice voice = speaker.GetComponent<PlayerVoice>();
                PlayerVoice other = Spawn(5, speaker.DisplayPose.headPos + Vector3.forward, false, "Bram").GetComponent<PlayerVoice>();
                var packet = new byte[] { 1, 1, 0xF8 };
                // 1.1 s of engine time passes before each set of sends, more than the one second
                // the limit counts over.
                for (int i = 0; i < 11; i++) EngineLoop.Frame(0.1f);
                // 45 sends within one frame: 40 are forwarded, 5 are dropped.
                for (int i = 0; i < 45; i++) s_Up.Invoke(voice, new object[] { (ushort)i, packet, default(RpcParams) });
                Assert.Equal(40, s_Forwarded.Count);

                for (int i = 0; i < 11; i++) EngineLoop.Frame(0.1f);
                // Default RpcParams carry the server's client id as sender. It owns `voice` but
                // not `other`, whose owner is client 5.
                s_Up.Invoke(other, new object[] { (ushort)0, packet, default(RpcParams) });
                Assert.Equal(40, s_Forwarded.Count);
                s_Up.Invoke(voice, new object[] { (ushort)45, packet, default(RpcParams) });
                Assert.Equal(41, s_Forwarded.Count);
            });
        }

        // Boots the scene as a host on a free port, its microphone playing a voice or silence, and runs the
        // check with the host's own fighter, watching VoiceDownRpc as the server sends it.
        static void OnHost(bool speaking, Action<NetworkPlayer> check)
        {
            // One file per test process, so concurrent test processes do not clash.
            string wav = Path.Combine(Path.GetTempPath(), $"alsato-voice-{Environment.ProcessId}.wav");
            if (speaking)
            {
                WriteVoiceWav(wav);
                // Without this variable, the host's microphone gives silence.
                Environment.SetEnvironmentVariable("ALSATO_MIC_WAV", wav);
            }
            FieldInfo args = typeof(CommandLine).GetField("s_Args", BindingFlags.NonPublic | BindingFlags.Static);
            object saved = args.GetValue(null);
            // A loopback backend that is not there: the lobby's account service stays offline.
            args.SetValue(null, new[] { "game", "-port", GameProcess.FreePort().ToString(), "-backend", "http://127.0.0.1:9" });
            var harmony = new Harmony("AlsaTo.Tests.Voice");
            // Runs first, so each call is recorded before any other patch can alter it.
            harmony.Patch(s_Down, prefix: new HarmonyMethod(typeof(VoiceTests).GetMethod(nameof(Forwarded), BindingFlags.NonPublic | BindingFlags.Static)) { priority = Priority.First });
            s_Forwarded.Clear();
            try
            {
                EngineLoop.Boot(GameScene.Build);
                Assert.True(GameNetwork.Instance.StartHost());
                Assert.True(Pump(() => NetworkPlayer.Local != null && NetworkPlayer.Local.HasDisplayPose, 5));
                check(NetworkPlayer.Local);
            }
            finally
            {
                harmony.UnpatchAll("AlsaTo.Tests.Voice");
                GameNetwork.Instance?.Leave();
                EngineLoop.Reset();
                args.SetValue(null, saved);
                Environment.SetEnvironmentVariable("ALSATO_MIC_WAV", null);
                // File.Delete does not throw when the file is missing, as in the silent case.
                File.Delete(wav);
            }
        }

        // A fighter of another (absent) client, or a bot, standing at a point.
        static NetworkPlayer Spawn(ulong owner, Vector3 at, bool bot, string name)
        {
            var p = UnityEngine.Object.Instantiate(GameSession.Instance.playerPrefab, at, Quaternion.identity).GetComponent<NetworkPlayer>();
            p.IsBot.Value = bot;
            // Set before spawning, so the values go out with the spawn.
            p.DisplayName.Value = new FixedString32Bytes(name);
            // Client ids 5 and 6 are never connected. These fighters exist only on this host.
            p.GetComponent<NetworkObject>().SpawnWithOwnership(owner);
            return p;
        }

        // What the server forwarded, arriving on this peer for a voice that is not its owner's.
        static void Hear(PlayerVoice voice)
        {
            foreach (var (seq, packet) in s_Forwarded.ToArray())
                s_Down.Invoke(voice, new object[] { seq, packet, (RpcParams)RpcTarget.Group(new[] { NetworkManager.ServerClientId }, RpcTargetUse.Temp) });
        }

        static bool Pump(Func<bool> done, double seconds)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < seconds)
            {
                // A fixed 20 ms step per frame, with a 20 ms sleep, keeps roughly real time.
                EngineLoop.Frame(0.02f);
                if (done()) return true;
                Thread.Sleep(20);
            }
            return false;
        }

        // One second of a voiced vowel at 140 Hz, 16 kHz 16-bit mono.
        static void WriteVoiceWav(string path)
        {
            const int rate = 16000;
            using var w = new BinaryWriter(File.Create(path));
            // RIFF size is 36 plus the data bytes: 36 + 16000 × 2 = 32036.
            w.Write("RIFF"u8); w.Write(36 + rate * 2); w.Write("WAVEfmt "u8);
            // PCM, mono, 16000 Hz, byte rate 32000, block align 2, 16 bits per sample.
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
            w.Write("data"u8); w.Write(rate * 2);
            for (int i = 0; i < rate; i++)
            {
                double s = 0;
                // Ten harmonics at 1/k, the top one at 1400 Hz, well under the 8 kHz Nyquist
                // limit.
                for (int k = 1; k <= 10; k++) s += Math.Sin(2 * Math.PI * 140 * k * i / rate) / k;
                // Even the harmonics' bound of about 2.93 maps to about 9600, far inside the
                // 16-bit range.
                w.Write((short)(s * 0.15 * 32767 / 1.5));
            }
        }
    }
}
