using AlsaTo.Config;
using UnityEngine;

namespace AlsaTo.Combat
{
    /// <summary>All blade geometry mapped from physics state and tuning. Pure.</summary>
    public static class BladeModel
    {
        /// <summary>World point at a fraction along the blade (0 = base .. 1 = tip).</summary>
        public static Vector3 PointAt(Vector3 pos, Quaternion rot, SwordDefinition d, float fraction)
        {
            // The blade runs along local +Y from bladeStartY. bladeOffset.x maps to local X and
            // bladeOffset.y to local Z. With bladeStartY 0.1 and bladeLength 0.8, fraction 0.5
            // gives local y = 0.5.
            var local = new Vector3(d.bladeOffset.x, d.bladeStartY + fraction * d.bladeLength, d.bladeOffset.y);
            return pos + rot * local;
        }

        /// <summary>Block surface bottom: the floor of the body volume.</summary>
        public static Vector3 BlockBase(Vector3 pos, Quaternion rot, SwordDefinition d)
        {
            // Whichever starts lower, the block surface or the blade, sets the floor.
            return pos + rot * new Vector3(0f, Mathf.Min(d.blockStartY, d.bladeStartY), 0f);
        }

        public static Vector3 Base(Vector3 pos, Quaternion rot, SwordDefinition d) => PointAt(pos, rot, d, 0f);
        public static Vector3 Tip(Vector3 pos, Quaternion rot, SwordDefinition d) => PointAt(pos, rot, d, 1f);
        public static Vector3 Com(Vector3 pos, Quaternion rot, SwordDefinition d) => pos + rot * d.centerOfMass;

        /// <summary>Effective mass at a world point for a given direction: the point can move
        /// along `dir` only by carrying the whole rigid body; the mass is the point-mass
        /// equivalent of that motion (1 / (1/m + (r × d)ᵀ I⁻¹ (r × d))).`rot` must be
        /// Com(d)'s rotation — torque arms are relative to the center of mass.</summary>
        public static float EffectiveMass(Quaternion rot, Vector3 comWorld, Vector3 point, Vector3 dir, SwordDefinition d)
        {
            // to local inertia space
            var q = Quaternion.Inverse(rot);
            var r = q * (point - comWorld);
            var dl = q * dir;
            var a = Vector3.Cross(r, dl);
            // Each axis is treated as principal. The floor keeps the divisions finite.
            var I = Vector3.Max(d.inertiaTensor, new Vector3(1e-5f, 1e-5f, 1e-5f));
            float angular = (a.x * a.x) / I.x + (a.y * a.y) / I.y + (a.z * a.z) / I.z;
            // Mass is floored at 0.01. A point moving along a line through the center of mass has
            // a = 0, so the result is the plain mass.
            return 1f / (1f / Mathf.Max(0.01f, d.mass) + angular);
        }
    }
}
