using System;
using Unity.Netcode;
using UnityEngine;
using AlsaTo.Body;
using AlsaTo.Core;

namespace AlsaTo.Net
{
    // ===========================================================================
    //  SOCKDOLAGER — the blow that drops a man
    // ===========================================================================
    public struct KnockState : INetworkSerializable, IEquatable<KnockState>
    {
        public double start;     // 0 = no knockdown this life
        public float downFor;
        public float yaw;        // lay direction, committed on the server
        public ushort lifeId;    // for whose death this was

        /// <summary>
        /// A knockdown spans fall, lie and rise; with start 10 and downFor 2 it ends at 10 + 0.45 +
        /// 2 + 1 = 13.45.
        /// </summary>
        public double End => start + Knockdown.FallTime + downFor + Knockdown.RiseTime;
        public bool ActiveAt(double t) => start > 0d && t >= start && t < End;

        public void NetworkSerialize<T>(BufferSerializer<T> s) where T : IReaderWriter
        {
            s.SerializeValue(ref start); s.SerializeValue(ref downFor);
            s.SerializeValue(ref yaw); s.SerializeValue(ref lifeId);
        }
        public bool Equals(KnockState o) => start == o.start && downFor == o.downFor && yaw == o.yaw && lifeId == o.lifeId;
    }

    public static class Knockdown
    {
        public const float FallTime = 0.45f;
        public const float RiseTime = 1.0f;
        public const float DownTime = 2.0f;

        // Stronger than a sword or a punch.
        public const float Momentum = 34f;
        public const float LegMomentum = 26f;     // a leg-lodge takes the leg out from under him

        // You may not kill a man while he is getting up.
        public const float Respite = 1.5f;

        const float Lift = 0.13f;        // the body rolls up over the heel before it falls
        const float FlatAngle = 86f;

        // ---- the envelope ---------------------------------------------------------

        public static float Amount(in KnockState k, double t)
        {
            // A start of exactly zero means no knockdown, so a real knockdown cannot begin at time
            // zero.
            if (k.start <= 0d) return 0f;
            float dt = (float)(t - k.start);
            if (dt <= 0f) return 0f;
            // The fall eases in as u squared, so halfway through it (0.225 s) the amount is only
            // 0.25.
            if (dt < FallTime) { float u = dt / FallTime; return u * u; }        // accelerating, like a fall
            dt -= FallTime;
            if (dt < k.downFor) return 1f;
            dt -= k.downFor;
            if (dt >= RiseTime) return 0f;
            float r = dt / RiseTime;
            return 1f - Mathf.SmoothStep(0f, 1f, r);
        }

        // ---- the pose -------------------------------------------------------------

        public static bool Frame(in KnockState k, double t, Vector3 footL, Vector3 footR,
            out Vector3 pivot, out Quaternion turn, out Vector3 lift)
        {
            pivot = default; turn = Quaternion.identity; lift = default;
            float a = Amount(in k, t);
            if (a <= 0.0001f) return false;

            pivot = (footL + footR) * 0.5f;
            // The pivot sits just below the lower foot, between the ankles, so the body
            // falls over its feet and never cartwheels.
            pivot.y = Mathf.Min(footL.y, footR.y) - 0.07f;

            Vector3 forward = Quaternion.Euler(0f, k.yaw, 0f) * Vector3.forward;
            // Even when fully down the body tips 86 degrees, not 90, short of flat.
            float ang = FlatAngle * a;
            // The axis is up crossed with forward, so the head tips toward the yaw direction.
            turn = Quaternion.AngleAxis(ang, Vector3.Cross(Vector3.up, forward));
            // The body rises onto its heel first, then rolls back off it.
            lift = Vector3.up * (Lift * Mathf.Sin(ang * Mathf.Deg2Rad));
            return true;
        }

        public static void Apply(Skeleton s, in KnockState k, double t)
        {
            // Both feet are read before the loop moves any bone, so every bone turns about the
            // same pivot.
            if (!Frame(in k, t, s[Bone.FootL].position, s[Bone.FootR].position, out var pivot, out var turn, out var lift))
                return;
            for (int i = 0; i < s.bones.Length; i++)
            {
                BonePose bp = s.bones[i];
                s.bones[i] = new BonePose(pivot + turn * (bp.position - pivot) + lift, turn * bp.rotation);
            }
        }

        // The way the blade was travelling at the instant of the fatal wound decides the way
        // he falls. The fall commits at the moment of the hit and is never re-aimed.
        public static float YawOf(Vector3 blow, float fallbackYaw)
        {
            blow.y = 0f;
            // A vertical or zero blow has no heading, so the caller's yaw is kept.
            if (blow.sqrMagnitude <= 0.0001f) return fallbackYaw;
            // Atan2(x, z) measures yaw from +z, the same convention Frame uses to rebuild forward.
            return Mathf.Atan2(blow.x, blow.z) * Mathf.Rad2Deg;
        }
    }
}
