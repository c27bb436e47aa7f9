/*
 * Streams proximity voice between players. On the owning client, Update reads new samples from a
 * looping one-second microphone clip, removes DC offset, gates on RMS against
 * VoiceSettings.Sensitivity, Opus-encodes 20 ms frames and packs two per packet sent unreliably to
 * the server. The server checks the sender and a per-second packet budget, then forwards to
 * clients whose head is within audibleRange of the speaker. Receivers decode into a lock-guarded
 * one-second ring that the audio thread drains through a streaming clip's read callback,
 * concealing short packet losses. Hear turns each spoken or received frame into the values exposed
 * as MouthLevel and MouthBright.
 */
using UnityEngine;
using Unity.Netcode;
using System.Collections.Generic;
using Concentus.Structs;
using Concentus.Enums;
using AlsaTo.Combat;

namespace AlsaTo.Net
{
    // Proximity voice chat. The owner captures the mic and encodes 20ms Opus frames,
    // two per packet. The server rate-limits each sender and forwards packets only to
    // clients within audible range of that speaker. Playback is attached to the character's
    // head, so incoming audio is spatialized through Unity's normal 3D source path with
    // linear distance attenuation between tunable ranges.
    public sealed class PlayerVoice : NetworkBehaviour
    {
        public NetworkPlayer player;

        [Tooltip("Listeners further than this (m) are not sent the voice at all.")]
        public float audibleRange = 35f;
        [Tooltip("Full volume within this distance (m); fades to silence by audibleRange.")]
        public float fullVolumeRange = 2f;

        /// <summary>
        /// RMS of the owner's latest frame after DC removal; reset to zero on despawn.
        /// </summary>
        public static float LocalLevel { get; private set; }
        public static bool LocalTalking { get; private set; }

        // Scratch buffers (alloc-free update)
        readonly List<float> m_Pending = new List<float>(4096);
        /// <summary>
        /// Encoder output scratch; only frames of 1 to 255 bytes are kept, because each frame
        /// length travels in one byte.
        /// </summary>
        readonly byte[] m_EncBuf = new byte[400];
        /// <summary>
        /// Encoded frames waiting to fill a packet; cleared when the gate closes, so a packet never
        /// spans a silence.
        /// </summary>
        readonly List<byte[]> m_OutFrames = new List<byte[]>(2);
        readonly List<ulong> m_Targets = new List<ulong>(16);
        /// <summary>
        /// Room for three 20 ms frames at 48 kHz (2880 samples); DecodeInto asks for at most one
        /// (960).
        /// </summary>
        readonly short[] m_DecBuf = new short[OutRate / 50 * 3];

        // Playback ring: main-thread writer, audio-thread reader
        readonly object m_Lock = new object();
        /// <summary>
        /// One second of 48 kHz mono; m_Read, m_Write and m_Count index it and are touched only
        /// under m_Lock.
        /// </summary>
        float[] m_Ring = new float[OutRate];
        /// <summary>
        /// -1 means the next packet is accepted with any sequence number and without concealment;
        /// set back to -1 when playback stops.
        /// </summary>
        int m_LastSeq = -1;

        /// <summary>
        /// Only Receive stamps m_LastHeard, so this stays true for 0.25 s after a remote speaker's
        /// latest packet.
        /// </summary>
        public bool Talking => Time.time - m_LastHeard < 0.25f;
        /// <summary>
        /// Decays linearly from the last measured level to zero over 0.2 s after m_MouthAt: a level
        /// of 0.8 measured 0.1 s ago reads 0.4.
        /// </summary>
        public float MouthLevel => Mathf.Max(0f, m_MouthLevel * (1f - (Time.time - m_MouthAt) / 0.2f));
        public float MouthBright => m_MouthBright;

        /// <summary>
        /// Level is RMS scaled so 0.09 of full scale reaches 1, then raised to 0.6 to lift quiet
        /// speech: RMS 0.045 gives 0.5^0.6 ≈ 0.66. Brightness maps zero crossings per second from
        /// 500–3200 onto 0–1: 60 crossings in 960 samples at 48 kHz is 3000/s, about 0.93.
        /// </summary>
        void Hear(short[] frame, int n, int rate)
        {
            // Frames of 8 samples or fewer are ignored, which also keeps n away from zero in the
            // divisions below.
            if (n <= 8) return;
            float sq = 0f; int cross = 0;
            for (int i = 0; i < n; i++)
            {
                float f = frame[i] / 32768f;
                sq += f * f;
                if (i > 0 && (frame[i] >= 0) != (frame[i - 1] >= 0)) cross++;
            }
            float level = Mathf.Clamp01(Mathf.Pow(Mathf.Clamp01(Mathf.Sqrt(sq / n) / 0.09f), 0.6f));
            float zcr = Mathf.Clamp01(Mathf.InverseLerp(500f, 3200f, (float)cross * rate / n));
            // Taking the max with the decaying value holds peaks, so a quieter frame can't snap
            // the level down.
            m_MouthLevel = Mathf.Max(level, MouthLevel);
            // Brightness moves halfway toward each new frame's value.
            m_MouthBright = Mathf.Lerp(m_MouthBright, zcr, 0.5f);
            m_MouthAt = Time.time;
        }

        public override void OnNetworkSpawn()
        {
            if (player == null) player = GetComponent<NetworkPlayer>();
            // A dedicated server neither captures nor plays voice; it only relays through
            // VoiceUpRpc.
            if (DedicatedServer.Active) return;
            // Only a human owner captures; every other copy sets up playback, and SetupPlayback
            // itself skips bots.
            if (IsOwner && player != null && !player.IsBot.Value) StartCapture();
            else SetupPlayback();
        }

        public override void OnNetworkDespawn()
        {
            if (m_Mic != null && !string.IsNullOrEmpty(m_Device)) Microphone.End(m_Device);
            m_Mic = null;
            if (IsOwner) { LocalLevel = 0f; LocalTalking = false; }
        }

        const int OutRate = 48000;        // Opus-native
        const int FrameMs = 20;
        const int FramesPerPacket = 2;    // 40 ms per packet
        const int MaxPacketBytes = 600;

        string m_Device;
        AudioClip m_Mic;
        int m_MicRate, m_MicPos;
        int m_FrameSamples;
        float[] m_MicBuf;
        short[] m_Frame;
        OpusEncoder m_Enc;
        ushort m_Seq;
        float m_GateOpenUntil;
        const float GateHangover = 0.35f;
        float m_Dc;
        bool m_PermissionAsked;
        float m_RateWindowStart;
        int m_RatePackets;

        void StartCapture()
        {
            if (Microphone.devices.Length == 0) return;
            m_Device = Microphone.devices[0];
            Microphone.GetDeviceCaps(m_Device, out int min, out int max);
            m_MicRate = PickRate(min, max);
            m_Mic = Microphone.Start(m_Device, loop: true, 1, m_MicRate);
            m_MicPos = 0;
            // At 16 kHz a 20 ms frame is 320 samples; at 48 kHz it is 960.
            m_FrameSamples = m_MicRate * FrameMs / 1000;
            m_Frame = new short[m_FrameSamples];
            m_MicBuf = new float[m_MicRate];

            // The encoder runs at the mic rate, while receivers always decode at 48 kHz, which
            // Opus permits for any encode rate.
            m_Enc = new OpusEncoder(m_MicRate, 1, OpusApplication.OPUS_APPLICATION_VOIP);
            m_Enc.Bitrate = 20000;
            m_Enc.Complexity = Application.isMobilePlatform ? 3 : 6;
            m_Enc.UseVBR = true;
            m_Enc.UseInbandFEC = true;
            m_Enc.PacketLossPercent = 10;
            m_Enc.SignalType = OpusSignal.OPUS_SIGNAL_VOICE;
        }

        /// <summary>
        /// Picks the first Opus-supported rate inside the device's range, preferring 48 kHz. Unity
        /// reports 0/0 when any rate works; a range matching none, such as 44100–44100, falls back
        /// to 48000.
        /// </summary>
        static int PickRate(int min, int max)
        {
            int[] prefer = { OutRate, 24000, 16000, 12000, 8000 };
            if (min == 0 && max == 0) return OutRate;
            foreach (var r in prefer) if (r >= min && r <= max) return r;
            return OutRate;
        }

        void Update()
        {
            if (!IsSpawned || DedicatedServer.Active) return;
            if (IsOwner && player != null && !player.IsBot.Value)
            {
                // With no microphone the owner retries StartCapture every 60 frames.
                if (m_Mic == null) { if (Time.frameCount % 60 == 0) StartCapture(); return; }
                Capture();
            }
            else if (m_Source != null) UpdatePlayback();
        }

        /// <summary>
        /// Copies the mic samples written since the last call into m_Pending, then drains whole
        /// frames through the gate and encoder.
        /// </summary>
        void Capture()
        {
            int pos = Microphone.GetPosition(m_Device);
            if (pos < 0 || pos == m_MicPos) return;
            int clipSamples = m_Mic.samples;
            // Handles wrap in the looping clip: clip 16000, cursor 15800, position 200 gives 200 +
            // 200 = 400 samples, read in two pieces.
            int avail = pos > m_MicPos ? pos - m_MicPos : clipSamples - m_MicPos + pos;
            // A count outside the clip length is discarded and the cursor simply resyncs.
            if (avail <= 0 || avail > clipSamples) { m_MicPos = pos; return; }
            if (m_MicBuf.Length < avail) m_MicBuf = new float[avail];
            int first = Mathf.Min(avail, clipSamples - m_MicPos);
            // Scratch cache: a fresh array per call becomes per-frame garbage on mobile Mono
            float[] tmp = Scratch(first);
            m_Mic.GetData(tmp, m_MicPos);
            for (int i = 0; i < first; i++) m_Pending.Add(tmp[i]);
            if (avail > first)
            {
                // Both pieces can share one cached array when their lengths match; the first piece
                // is already copied into m_Pending by then.
                float[] b = Scratch(avail - first);
                m_Mic.GetData(b, 0);
                for (int i = 0; i < b.Length; i++) m_Pending.Add(b[i]);
            }
            m_MicPos = pos;

            bool speakerSafe = player != null && !player.IsDead;
            while (m_Pending.Count >= m_FrameSamples)
            {
                float ss = 0f;
                for (int i = 0; i < m_FrameSamples; i++)
                {
                    float x = m_Pending[i];
                    // One-pole high-pass: m_Dc tracks the running mean in steps of 0.002 and is
                    // subtracted before measuring and quantizing.
                    m_Dc += (x - m_Dc) * 0.002f;
                    x -= m_Dc;
                    ss += x * x;
                    m_Frame[i] = (short)Mathf.Clamp(Mathf.RoundToInt(x * 32767f), short.MinValue, short.MaxValue);
                }
                m_Pending.RemoveRange(0, m_FrameSamples);
                float rms = Mathf.Sqrt(ss / m_FrameSamples);
                LocalLevel = rms;
                // The gate stays open for GateHangover after the last frame at or above the
                // threshold, so word tails and short pauses are still sent.
                if (rms >= VoiceSettings.Sensitivity) m_GateOpenUntil = Time.unscaledTime + GateHangover;
                bool talking = VoiceSettings.MicEnabled && Time.unscaledTime < m_GateOpenUntil;
                LocalTalking = talking;
                // The rate passed is the mic rate, e.g. 320 * 1000 / 20 = 16000.
                if (talking) Hear(m_Frame, m_FrameSamples, m_FrameSamples * 1000 / FrameMs);
                if (!talking) { m_OutFrames.Clear(); continue; }

                int len = m_Enc.Encode(m_Frame, 0, m_FrameSamples, m_EncBuf, 0, m_EncBuf.Length);
                // Failed encodes and frames over 255 bytes are dropped, since Send writes each
                // length as a single byte.
                if (len <= 0 || len > 255) continue;
                var frame = new byte[len];
                System.Buffer.BlockCopy(m_EncBuf, 0, frame, 0, len);
                m_OutFrames.Add(frame);

                if (m_OutFrames.Count >= FramesPerPacket) Send();
            }
            if (m_Pending.Count > m_MicRate) m_Pending.RemoveRange(0, m_Pending.Count - m_FrameSamples);
        }

        readonly Dictionary<int, float[]> m_Scratch = new Dictionary<int, float[]>();
        /// <summary>
        /// Returns one reusable buffer per requested length; the cache is emptied once it holds
        /// more than 64 sizes.
        /// </summary>
        float[] Scratch(int n)
        {
            if (!m_Scratch.TryGetValue(n, out var b)) { if (m_Scratch.Count > 64) m_Scratch.Clear(); m_Scratch[n] = b = new float[n]; }
            return b;
        }

        /// <summary>
        /// Layout is a frame-count byte, then a length byte and payload per frame: frames of 40 and
        /// 38 bytes make 1 + 41 + 39 = 81 bytes.
        /// </summary>
        void Send()
        {
            int total = 1;
            foreach (var f in m_OutFrames) total += 1 + f.Length;
            var packet = new byte[total];
            packet[0] = (byte)m_OutFrames.Count;
            int o = 1;
            foreach (var f in m_OutFrames) { packet[o++] = (byte)f.Length; System.Buffer.BlockCopy(f, 0, packet, o, f.Length); o += f.Length; }
            m_OutFrames.Clear();
            // m_Seq wraps at 65535; Receive compares sequence numbers modulo 2^16.
            VoiceUpRpc(m_Seq++, packet);
        }

        [Rpc(SendTo.Server, Delivery = RpcDelivery.Unreliable)]
        void VoiceUpRpc(ushort seq, byte[] packet, RpcParams rpc = default)
        {
            // Only the owning client may speak for this object; 3 bytes is the smallest packet
            // holding one non-empty frame, and 600 caps the relay size.
            if (rpc.Receive.SenderClientId != OwnerClientId || packet == null || packet.Length < 3 || packet.Length > MaxPacketBytes) return;
            if (player == null || player.IsBot.Value) return;
            // Fixed one-second window allowing 40 packets; steady speech at 40 ms per packet uses
            // 25.
            if (Time.unscaledTime - m_RateWindowStart > 1f) { m_RateWindowStart = Time.unscaledTime; m_RatePackets = 0; }
            if (++m_RatePackets > 40) return;

            m_Targets.Clear();
            // Distances run head to head when display poses exist, otherwise between transforms.
            Vector3 from = player.HasDisplayPose ? player.DisplayPose.headPos : transform.position;
            foreach (var other in NetworkPlayer.All)
            {
                if (other == null || other == player || other.IsBot.Value || !other.IsSpawned) continue;
                ulong cid = other.OwnerClientId;
                // On a dedicated server the server's own client id has no listener.
                if (cid == NetworkManager.ServerClientId && DedicatedServer.Active) continue;
                Vector3 heard = other.HasDisplayPose ? other.DisplayPose.headPos : other.transform.position;
                if ((heard - from).sqrMagnitude > audibleRange * audibleRange) continue;
                // Several players can share one owner id, so each id is added once.
                if (!m_Targets.Contains(cid)) m_Targets.Add(cid);
            }
            if (m_Targets.Count == 0) return;
            VoiceDownRpc(seq, packet, RpcTarget.Group(m_Targets, RpcTargetUse.Temp));
        }

        [Rpc(SendTo.SpecifiedInParams, Delivery = RpcDelivery.Unreliable)]
        void VoiceDownRpc(ushort seq, byte[] packet, RpcParams rpc)
        {
            if (DedicatedServer.Active || m_Source == null || packet == null || packet.Length < 3) return;
            // Muting is decided on each receiving client by the speaker's name.
            if (VoiceSettings.IsMuted(player != null ? player.Name : null)) return;
            Receive(seq, packet);
        }

        // ---------------- playback ----------------
        AudioSource m_Source;
        OpusDecoder m_Dec;
        int m_Read, m_Write, m_Count;
        bool m_Playing;
        float m_LastHeard;
        float m_MouthLevel, m_MouthBright, m_MouthAt = -10f;

        void SetupPlayback()
        {
            if (player == null || player.IsBot.Value) return;
            // Mouth position: on the head bone so the voice comes from where words form.
            Transform anchor = player.avatar != null ? player.avatar.bones[(byte)Core.Bone.Head] : transform;
            var go = new GameObject("Voice");
            go.transform.SetParent(anchor, false);
            go.transform.localPosition = new Vector3(0f, -0.04f, 0.08f);
            m_Source = go.AddComponent<AudioSource>();
            m_Source.spatialBlend = 1f;
            m_Source.rolloffMode = AudioRolloffMode.Linear;
            // Matches the server's culling range: full volume within fullVolumeRange, fading
            // linearly to silence at audibleRange.
            m_Source.minDistance = fullVolumeRange;
            m_Source.maxDistance = audibleRange;
            m_Source.dopplerLevel = 0f;
            m_Source.spread = 30f;
            m_Source.loop = true;
            m_Source.playOnAwake = false;
            m_Source.priority = 64;

            m_Dec = new OpusDecoder(OutRate, 1);

            // Streaming one-second clip; while the looping source plays, Unity calls OnAudioRead
            // on the audio thread for more samples.
            m_Source.clip = AudioClip.Create("Voice_" + OwnerClientId, OutRate, 1, OutRate, true, OnAudioRead);
        }

        /// <summary>
        /// Checks the header and sequence, conceals up to two missing packets, then decodes each
        /// frame in order.
        /// </summary>
        void Receive(ushort seq, byte[] packet)
        {
            m_LastHeard = Time.time;
            int frames = packet[0];
            if (frames < 1 || frames > 4) return;
            if (m_LastSeq >= 0)
            {
                // seq wraps ushort; duplicates and late packets (gap > 1000) are dropped
                int gap = (ushort)(seq - (ushort)m_LastSeq) - 1;
                if (gap < 0 || gap > 1000) return;
                // Concealment is capped at two packets (80 ms), however large the gap.
                for (int g = 0; g < Mathf.Min(gap, 2) * FramesPerPacket; g++) DecodeInto(null, 0, 0); // PLC
            }
            m_LastSeq = seq;
            int o = 1;
            for (int i = 0; i < frames && o < packet.Length; i++)
            {
                int len = packet[o++];
                // A bad length ends the packet but keeps the frames already decoded.
                if (len <= 0 || o + len > packet.Length) return;
                DecodeInto(packet, o, len);
                o += len;
            }
        }

        /// <summary>
        /// Decodes one frame, or conceals one when data is null, and appends it to the ring scaled
        /// by the current volume.
        /// </summary>
        void DecodeInto(byte[] data, int offset, int len)
        {
            int maxSamples = OutRate / 1000 * FrameMs;
            int n;
            try { n = m_Dec.Decode(data, offset, len, m_DecBuf, 0, maxSamples, data == null); }
            catch (System.Exception) { return; }
            if (n <= 0) return;
            // Only real audio drives the mouth; concealed frames don't.
            if (data != null) Hear(m_DecBuf, n, OutRate);
            float vol = VoiceSettings.Volume;
            lock (m_Lock)
            {
                for (int i = 0; i < n; i++)
                {
                    // When the ring is full the oldest sample is dropped, so at most one second of
                    // latency builds up.
                    if (m_Count >= m_Ring.Length) { m_Read = (m_Read + 1) % m_Ring.Length; m_Count--; }
                    // Volume applies at write time, so a change affects only newly decoded audio.
                    m_Ring[m_Write] = m_DecBuf[i] / 32768f * vol;
                    m_Write = (m_Write + 1) % m_Ring.Length;
                    m_Count++;
                }
            }
        }

        /// <summary>
        /// Starts the source once 70 ms (3360 samples) are buffered, and stops it after 1.2 s
        /// without packets and with an empty ring.
        /// </summary>
        void UpdatePlayback()
        {
            int buffered;
            lock (m_Lock) buffered = m_Count;

            // Jitter buffer: start ~70 ms in to absorb network gaps
            if (!m_Playing && buffered >= OutRate / 1000 * 70)
            {
                m_Playing = true;
                if (!m_Source.isPlaying) m_Source.Play();
            }
            else if (m_Playing && Time.time - m_LastHeard > 1.2f && buffered == 0)
            {
                m_Playing = false;
                m_Source.Stop();
                // Resetting sequence and decoder state lets the next talk spurt start fresh with
                // any sequence number.
                m_LastSeq = -1;
                m_Dec.ResetState();
            }
            // A cut neck silences the voice while decoding continues.
            m_Source.mute = player != null && player.Dismember.Value.neck.IsCut;
        }

        /// <summary>
        /// Runs on the audio thread; underruns output silence rather than old samples.
        /// </summary>
        void OnAudioRead(float[] data)
        {
            lock (m_Lock)
            {
                for (int i = 0; i < data.Length; i++)
                {
                    if (m_Count > 0) { data[i] = m_Ring[m_Read]; m_Read = (m_Read + 1) % m_Ring.Length; m_Count--; }
                    else data[i] = 0f;
                }
            }
        }
    }
}
