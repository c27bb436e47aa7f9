/*
 * Gives each cut bone a fixed list of vessels, nerves and passages to show on the stump's cut
 * face. Each entry has a kind, a radius and a position given as a fraction of the stump's radius.
 * Only right-side limb tables are written out. Left-side tables are built on first request by
 * flipping x and are then cached. MainArtery turns the first artery in a table into a 3D offset
 * scaled by a per-limb nominal radius.
 */
using AlsaTo.Core;
using UnityEngine;

namespace AlsaTo.Body
{
    /// <summary>
    /// What a stump is made of, where.
    /// </summary>
    public struct StumpVessel
    {
        public StumpPart part;
        public float radius;
        /// <summary>
        /// Position on the cut face, as a fraction of the stump's radius:
        /// (0, 0) is its axis.
        /// </summary>
        public Vector2 offset;

        public StumpVessel(StumpPart part, float radius, float x, float z)
        {
            this.part = part;
            this.radius = radius;
            // x goes to offset.x and z to offset.y. MainArtery maps y back to the z axis.
            offset = new Vector2(x, z);
        }
    }

    /// <summary>
    /// The vessels, nerves and passages shown on the cut face of each
    /// kind of stump.
    /// </summary>
    public static class StumpAnatomy
    {
        /// <summary>
        /// This table and the limb tables below are right-side layouts. Of mirrors them for the
        /// left side.
        /// </summary>
        static readonly StumpVessel[] s_UpperArm =
        {
            new StumpVessel(StumpPart.Artery, 0.100f,  0.58f,  0.24f),
            new StumpVessel(StumpPart.Vein,   0.110f,  0.62f, -0.12f),
            new StumpVessel(StumpPart.Nerve,  0.070f,  0.44f,  0.42f),
            new StumpVessel(StumpPart.Vein,   0.085f, -0.60f,  0.36f),
            new StumpVessel(StumpPart.Nerve,  0.060f, -0.12f, -0.50f),
        };
        static readonly StumpVessel[] s_Forearm =
        {
            new StumpVessel(StumpPart.Artery, 0.085f,  0.42f,  0.50f),
            new StumpVessel(StumpPart.Artery, 0.080f,  0.42f, -0.50f),
            new StumpVessel(StumpPart.Nerve,  0.070f,  0.50f,  0.00f),
            new StumpVessel(StumpPart.Vein,   0.090f, -0.20f,  0.72f),
            new StumpVessel(StumpPart.Vein,   0.085f,  0.10f, -0.74f),
        };
        static readonly StumpVessel[] s_Thigh =
        {
            new StumpVessel(StumpPart.Artery, 0.085f,  0.40f,  0.42f),
            new StumpVessel(StumpPart.Vein,   0.100f,  0.58f,  0.22f),
            new StumpVessel(StumpPart.Nerve,  0.075f,  0.02f, -0.52f),
            new StumpVessel(StumpPart.Vein,   0.070f,  0.74f, -0.16f),
            new StumpVessel(StumpPart.Nerve,  0.045f,  0.22f,  0.56f),
        };
        static readonly StumpVessel[] s_Shin =
        {
            new StumpVessel(StumpPart.Artery, 0.075f,  0.26f, -0.42f),
            new StumpVessel(StumpPart.Artery, 0.065f, -0.36f,  0.30f),
            new StumpVessel(StumpPart.Nerve,  0.065f,  0.10f, -0.52f),
            new StumpVessel(StumpPart.Vein,   0.085f,  0.62f,  0.10f),
            new StumpVessel(StumpPart.Vein,   0.070f, -0.10f, -0.74f),
        };
        /// <summary>
        /// The neck: carotids, jugulars, windpipe, gullet and spinal cord.
        /// </summary>
        static readonly StumpVessel[] s_Neck =
        {
            new StumpVessel(StumpPart.Artery,    0.080f,  0.40f,  0.24f),
            new StumpVessel(StumpPart.Artery,    0.080f, -0.40f,  0.24f),
            new StumpVessel(StumpPart.Vein,      0.110f,  0.62f,  0.08f),
            new StumpVessel(StumpPart.Vein,      0.110f, -0.62f,  0.08f),
            new StumpVessel(StumpPart.Windpipe,  0.160f,  0.00f,  0.50f),
            new StumpVessel(StumpPart.Gullet,    0.110f,  0.00f,  0.18f),
            new StumpVessel(StumpPart.SpinalCord, 0.100f, 0.00f, -0.44f),
        };
        static readonly StumpVessel[] s_Trunk =
        {
            new StumpVessel(StumpPart.Artery,     0.085f, -0.08f, -0.40f),
            new StumpVessel(StumpPart.Vein,       0.095f,  0.16f, -0.38f),
            new StumpVessel(StumpPart.SpinalCord, 0.045f,  0.00f, -0.66f),
            new StumpVessel(StumpPart.Gullet,     0.100f, -0.20f,  0.05f),
            new StumpVessel(StumpPart.Gullet,     0.100f,  0.30f,  0.22f),
            new StumpVessel(StumpPart.Gullet,     0.090f,  0.02f,  0.34f),
        };

        /// <summary>
        /// A shared empty table, so bones with nothing to show get no entries and no new
        /// allocation.
        /// </summary>
        static readonly StumpVessel[] s_None = new StumpVessel[0];

        /// <summary>
        /// Returns the shared tables themselves, not copies. Pelvis and Chest both get the trunk
        /// table.
        /// </summary>
        public static StumpVessel[] Of(Bone b)
        {
            switch (b)
            {
                case Bone.UpperArmR: return s_UpperArm;
                case Bone.UpperArmL: return s_UpperArmL ?? (s_UpperArmL = Mirror(s_UpperArm));
                case Bone.ForearmR: return s_Forearm;
                case Bone.ForearmL: return s_ForearmL ?? (s_ForearmL = Mirror(s_Forearm));
                case Bone.ThighR: return s_Thigh;
                case Bone.ThighL: return s_ThighL ?? (s_ThighL = Mirror(s_Thigh));
                case Bone.ShinR: return s_Shin;
                case Bone.ShinL: return s_ShinL ?? (s_ShinL = Mirror(s_Shin));
                case Bone.Neck: return s_Neck;
                case Bone.Pelvis:
                case Bone.Chest: return s_Trunk;
                default: return s_None;
            }
        }

        /// <summary>
        /// Each is null until its bone is first requested, then holds the mirrored copy for every
        /// later call.
        /// </summary>
        static StumpVessel[] s_UpperArmL, s_ForearmL, s_ThighL, s_ShinL;

        /// <summary>
        /// The left-hand side: the same layout with x flipped.
        /// </summary>
        static StumpVessel[] Mirror(StumpVessel[] src)
        {
            var a = new StumpVessel[src.Length];
            for (int i = 0; i < src.Length; i++)
                a[i] = new StumpVessel(src[i].part, src[i].radius,
                    -src[i].offset.x, src[i].offset.y);
            return a;
        }

        /// <summary>
        /// A nominal radius per limb, for the main artery only.
        /// </summary>
        static float NominalRadius(Bone b)
        {
            switch (b)
            {
                case Bone.UpperArmL: case Bone.UpperArmR: return 0.042f;
                case Bone.ForearmL: case Bone.ForearmR: return 0.033f;
                case Bone.ThighL: case Bone.ThighR: return 0.07f;
                case Bone.ShinL: case Bone.ShinR: return 0.045f;
                case Bone.Neck: return 0.05f;
                default: return 0.03f;
            }
        }

        /// <summary>
        /// Where the stump's first artery lies, scaled by the limb's
        /// nominal radius; zero when it has none.
        /// </summary>
        public static Vector3 MainArtery(Bone b)
        {
            // Neck: the first artery is at (0.40, 0.24), which gives (0.40, 0, 0.24) × 0.05 =
            // (0.02, 0, 0.012). Chest uses the default 0.03, so (-0.08, -0.40) gives (-0.0024, 0,
            // -0.012).
            foreach (var v in Of(b))
                if (v.part == StumpPart.Artery)
                    return new Vector3(v.offset.x, 0f, v.offset.y)
                        * NominalRadius(b);
            // Bones with an empty table, or with no artery, get zero.
            return Vector3.zero;
        }
    }
}
