using Unity.Netcode;
using UnityEngine;
using AlsaTo.Config;
using AlsaTo.Core;

namespace AlsaTo.Net
{
    // ===========================================================================
    //  It works because it is all in the past.
    //
    //    remote players   buffered snapshots at NOW - interpolationDelay …… smooth
    //    your own body    yourself …… zero latency
    //    your enemies     the server, exact, authoritative          (ServerSword)
    //    your sword       client-predicted                          (see NetworkSword)
    //    the impact       integrated on the server, where damage truly is  (see ServerCombat)
    //
    //  Nothing in this table waits on the network.  Only the verdict does — which is as it
    //  must be: a body may be corrected, but a wound may not arrive early.
    // ===========================================================================

    // One place that knows the time, correcting for the network latency.  Everything that
    // buffers or timestamps goes through here.
    [DefaultExecutionOrder(-10000)]
    public sealed class NetClock : MonoBehaviour
    {
        static double s_Offset;                 // serverTime - localTime
        static bool s_Valid;

        /// <summary>
        /// Built on frame time, so it holds one value for the whole frame. FixedNow is the
        /// physics-step equivalent.
        /// </summary>
        public static double Now => Time.timeAsDouble + s_Offset;
        public static double FixedNow => Time.fixedTimeAsDouble + s_Offset;
        static float s_InterpDelay = -1f;       // adaptive: -1 = not yet sized

        // The observed one-way latency: a smoothed average of sample age, with its jitter.
        // Resets when the session ends. -1 = no observation.
        static float s_LagEma = -1f, s_LagJitter;

        // What the remote bodies are drawn at: the past by however long it takes the newest
        // sample to get here, plus margin, clamped between the configured bounds.
        public static float InterpolationDelay
            => s_InterpDelay > 0f ? s_InterpDelay : GameConfig.Instance.net.interpolationDelay;
        public static double RenderTime => Now - InterpolationDelay;
        public static bool Valid => s_Valid;

        // The observed one-way latency the adaptive sizing is currently buying. Zero before
        // the first sample.
        public static float RemoteLag => Mathf.Max(0f, s_LagEma);

        // Fed from the wire with the stamp of a newly received sample; its age, clamped to
        // 0..1 s, drives the latency and jitter estimates.
        public static void ObserveRemoteSample(double stamp)
        {
            if (!s_Valid) return;
            // A stamp from the future reads as 0 and one older than a second reads as 1, so a
            // stall cannot drag the estimate past a second.
            float age = Mathf.Clamp((float)(Now - stamp), 0f, 1f);
            // The first sample seeds the mean directly, with 10 ms of jitter.
            if (s_LagEma < 0f) { s_LagEma = age; s_LagJitter = 0.010f; return; }
            // Jitter is measured against the old mean before the mean moves. Mean 0.080 and age
            // 0.120 give jitter 5% toward 0.040 and a mean of 0.082.
            s_LagJitter = Mathf.Lerp(s_LagJitter, Mathf.Abs(age - s_LagEma), 0.05f);
            s_LagEma = Mathf.Lerp(s_LagEma, age, 0.05f);
        }

        void Update() => Sync();

        static void Sync()
        {
            var nm = NetworkManager.Singleton;
            var net = GameConfig.Instance.net;
            // && binds tighter than ||: invalid when there is no manager, it is not listening, or
            // it is neither server nor connected client.
            if (nm == null || !nm.IsListening || !nm.IsServer && !nm.IsConnectedClient)   // a client knows the server's time once connected
            {
                s_Valid = false;
                s_Offset = 0;
                s_InterpDelay = net.interpolationDelay;   // next session re-converges from the floor
                s_LagEma = -1f;                           // and re-measures — the measurement belongs to THIS connection
                return;
            }

            double measured = nm.ServerTime.Time - Time.timeAsDouble;
            // Jumps when first valid or more than 250 ms out. Otherwise it closes a tenth of the
            // gap each frame, so a 0.1 s error moves 0.01 s per frame.
            if (!s_Valid || System.Math.Abs(measured - s_Offset) > 0.25)
                s_Offset = measured;                       // hard nudge when we have lost the plot
            else
                s_Offset += (measured - s_Offset) * 0.1;   // glide — never a visible pop

            s_Valid = true;

            // The delay is per-session.
            if (s_InterpDelay <= 0f) s_InterpDelay = net.interpolationDelay;

            if (s_LagEma >= 0f)
            {
                // Lag 0.060, jitter 0.010 and 30 ticks give 0.060 + 0.025 + 0.033 = 0.118 s before
                // the clamp. Max(1, …) keeps a zero tick rate from dividing by zero.
                float target = s_LagEma + 2.5f * s_LagJitter + 1f / Mathf.Max(1f, net.tickRate);
                target = Mathf.Clamp(target, net.minInterpolationDelay, net.maxInterpolationDelay);
                // Changes by at most 0.05 s per real second, so a 0.1 s shift takes two seconds.
                s_InterpDelay = Mathf.MoveTowards(s_InterpDelay, target, 0.05f * Time.unscaledDeltaTime);
            }
        }
    }

    /// <summary>
    /// One body sample in server time. lifeId keeps samples from different lives apart.
    /// </summary>
    public struct PoseSnapshot : INetworkSerializable, ITimedSample<PoseSnapshot>
    {
        public double time;            // server time the body was observed at
        public ushort lifeId;          // the life this sample belongs to
        public PoseFlags flags;

        public Vector3 headPos;
        public Quaternion headRot;
        public Vector3 leftPos, rightPos;
        public Quaternion leftRot, rightRot;
        public Vector3 pelvisPos;
        public float torsoYaw;
        public Vector3 leftFoot;       // the solved feet
        public Vector3 rightFoot;
        public byte leftGrip, leftTrigger;     // quantized 0..1
        public byte rightGrip, rightTrigger;
        public ushort viewDelayMs;

        public double Time => time;
        public bool Has(PoseFlags f) => (flags & f) == f;

        public float Grip(Hand h) => (h == Hand.Left ? leftGrip : rightGrip) / 255f;
        public float Trigger(Hand h) => (h == Hand.Left ? leftTrigger : rightTrigger) / 255f;
        /// <summary>
        /// Out-of-range input is clamped. 0.5 gives 128, and Grip then reads 128/255 ≈ 0.502.
        /// </summary>
        public static byte Quantize01(float v) => (byte)Mathf.Clamp(Mathf.RoundToInt(v * 255f), 0, 255);
        
        public PoseSnapshot LerpTo(in PoseSnapshot b, float t)
        {
            // lifeId, flags and viewDelayMs come from the nearer sample.
            PoseSnapshot o = t < 0.5f ? this : b;
            o.time = time + (b.time - time) * t;
            // Positions and rotations extrapolate when t leaves 0..1. The byte fields clamp t
            // instead, and the cast truncates: 0 to 255 at t 0.5 gives 127.
            o.headPos = Vector3.LerpUnclamped(headPos, b.headPos, t);
            o.headRot = Quaternion.SlerpUnclamped(headRot, b.headRot, t);
            o.leftPos = Vector3.LerpUnclamped(leftPos, b.leftPos, t);
            o.leftRot = Quaternion.SlerpUnclamped(leftRot, b.leftRot, t);
            o.rightPos = Vector3.LerpUnclamped(rightPos, b.rightPos, t);
            o.rightRot = Quaternion.SlerpUnclamped(rightRot, b.rightRot, t);
            o.pelvisPos = Vector3.LerpUnclamped(pelvisPos, b.pelvisPos, t);
            // Takes the short way round: 350° to 10° at t 0.5 gives 360°, not 180°. The result is
            // not wrapped back into range.
            o.torsoYaw = torsoYaw + Mathf.DeltaAngle(torsoYaw, b.torsoYaw) * t;
            o.leftFoot = Vector3.LerpUnclamped(leftFoot, b.leftFoot, t);
            o.rightFoot = Vector3.LerpUnclamped(rightFoot, b.rightFoot, t);
            float u = Mathf.Clamp01(t);
            o.leftGrip = (byte)Mathf.Lerp(leftGrip, b.leftGrip, u);
            o.leftTrigger = (byte)Mathf.Lerp(leftTrigger, b.leftTrigger, u);
            o.rightGrip = (byte)Mathf.Lerp(rightGrip, b.rightGrip, u);
            o.rightTrigger = (byte)Mathf.Lerp(rightTrigger, b.rightTrigger, u);
            return o;
        }

        public Vector3 HandPos(Hand h) => h == Hand.Left ? leftPos : rightPos;
        public Quaternion HandRot(Hand h) => h == Hand.Left ? leftRot : rightRot;
        public void NetworkSerialize<TS>(BufferSerializer<TS> s) where TS : IReaderWriter
        {
            s.SerializeValue(ref time);
            s.SerializeValue(ref lifeId);
            // The flags travel as a byte.
            byte f = (byte)flags; s.SerializeValue(ref f); flags = (PoseFlags)f;
            s.SerializeValue(ref headPos); s.SerializeValue(ref headRot);
            s.SerializeValue(ref leftPos); s.SerializeValue(ref leftRot);
            s.SerializeValue(ref rightPos); s.SerializeValue(ref rightRot);
            s.SerializeValue(ref pelvisPos); s.SerializeValue(ref torsoYaw);
            s.SerializeValue(ref leftFoot); s.SerializeValue(ref rightFoot);
            s.SerializeValue(ref leftGrip); s.SerializeValue(ref leftTrigger);
            s.SerializeValue(ref rightGrip); s.SerializeValue(ref rightTrigger);
            s.SerializeValue(ref viewDelayMs);
        }

        // Explicit interface → the generic buffer's interpolation resolves the INTERFACE method.
        PoseSnapshot ITimedSample<PoseSnapshot>.LerpTo(in PoseSnapshot other, float t)
            => LerpTo(in other, t);
    }

    // The blade's record. A held blade declares the hand that holds it; a thrown blade is an
    // observation of its flight. The two are never mixed inside one buffer window.
    public struct BladeSample : INetworkSerializable, ITimedSample<BladeSample>
    {
        public const byte NoBone = 255;

        public double time;            // server time the state was recorded at
        public ushort lifeId;          // the life this sample belongs to
        public BladeFlags flags;
        public Vector3 position;       // world space
        public Quaternion rotation;
        public ulong lodgeTarget;      // NetworkObjectId; meaningful only when Lodged
        public byte lodgeBone;         // serialized Bone value; NoBone = none
        public Vector3 lodgePos;       // in the target's space
        public Quaternion lodgeRot;

        public double Time => time;
        public bool Held => (flags & BladeFlags.Held) != 0;
        public bool Trusted => (flags & BladeFlags.Trusted) != 0;
        public bool Teleported => (flags & BladeFlags.Teleported) != 0;
        public bool Lodged => (flags & BladeFlags.Lodged) != 0;
        public bool Ripped => (flags & BladeFlags.Ripped) != 0;
        public bool Thrown => (flags & BladeFlags.Thrown) != 0;
        /// <summary>
        /// HeldLeft counts only while Held; otherwise the hand is None.
        /// </summary>
        public Hand HoldingHand => Held ? ((flags & BladeFlags.HeldLeft) != 0 ? Hand.Left : Hand.Right) : Hand.None;
        
        // Discrete state is taken from the nearer sample, never blended.
        public BladeSample LerpTo(in BladeSample b, float t)
        {
            BladeSample o = t < 0.5f ? this : b;
            o.time = time + (b.time - time) * t;
            o.position = Vector3.LerpUnclamped(position, b.position, t);
            o.rotation = Quaternion.SlerpUnclamped(rotation, b.rotation, t);
            // A lodge is blended only when both samples lodge in the same bone of the same target.
            if (Lodged && b.Lodged && lodgeTarget == b.lodgeTarget && lodgeBone == b.lodgeBone)
            {
                float u = Mathf.Clamp01(t);   // same frame-extrapolation guard as the pose lerps
                o.lodgePos = Vector3.Lerp(lodgePos, b.lodgePos, u);
                o.lodgeRot = Quaternion.Slerp(lodgeRot, b.lodgeRot, u);
            }
            // Only the lasting state flags carry into an interpolated sample.
            o.flags &= BladeFlags.Held | BladeFlags.HeldLeft | BladeFlags.Trusted |
                       BladeFlags.Holstered | BladeFlags.Lodged | BladeFlags.Ripped | BladeFlags.Thrown;
            return o;
        }

        public void NetworkSerialize<TS>(BufferSerializer<TS> s) where TS : IReaderWriter
        {
            s.SerializeValue(ref time);
            s.SerializeValue(ref lifeId);
            byte f = (byte)flags; s.SerializeValue(ref f); flags = (BladeFlags)f;
            s.SerializeValue(ref position); s.SerializeValue(ref rotation);
            // The lodge travels only while lodged.
            if (Lodged)
            {
                s.SerializeValue(ref lodgeTarget);
                s.SerializeValue(ref lodgeBone);
                s.SerializeValue(ref lodgePos); s.SerializeValue(ref lodgeRot);
            }
        }

        BladeSample ITimedSample<BladeSample>.LerpTo(in BladeSample other, float t)
            => LerpTo(in other, t);
    }
}
