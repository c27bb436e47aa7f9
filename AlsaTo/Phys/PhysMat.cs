using UnityEngine;
using AlsaTo.Feedback;
using AlsaTo.Core;

namespace AlsaTo.Phys
{
    ///The medium a surface is made of. Solid materials -- wood, steel, stone -- hit back; soft ones -- flesh, cloth -- stop a blow.
    public enum PhysMat : byte
    {
        /// Wood and everything made of it (boards, posts, bracing).
        Wood,
        /// Steel; the weapons.
        Steel,
        /// Stone and earth.
        Stone,
        /// People and animals.
        Flesh,
        /// Fabric.
        Cloth
    }

    ///Which medium a surface is made of. An object says so itself (PhysProp); otherwise it is read off what it is:
    ///the people are flesh, the weapons steel, a surface with a wood material wood, and anything else stone.
    ///There is a PhysicsMaterial for each, whose friction goes with its surface.
    public static class PhysMats
    {
        public static PhysicsMaterial Material(PhysMat m)
        {
            // Out-of-range values clamp to the first or last row instead of throwing.
            int i = Mathf.Clamp((int)m, 0, s_Materials.Length - 1);
            // Made once per medium on first use and then shared. HideAndDontSave keeps it out of
            // scenes and saving.
            if (s_Materials[i] == null)
            {
                Vector3 surface = s_Surface[i];
                s_Materials[i] = new PhysicsMaterial("Phys_" + m)
                {
                    dynamicFriction = surface.x, staticFriction = surface.y, bounciness = surface.z,
                    frictionCombine = PhysicsMaterialCombine.Average, bounceCombine = PhysicsMaterialCombine.Average,
                    hideFlags = HideFlags.HideAndDontSave
                };
            }
            return s_Materials[i];
        }

        ///The medium of a struck collider.
        public static PhysMat Of(Collider c)
        {
            // A missing collider counts as stone.
            if (c == null) return PhysMat.Stone;
            // A PhysProp anywhere up the parents overrides the layer and material rules.
            PhysProp prop = c.GetComponentInParent<PhysProp>();
            if (prop != null) return prop.material;
            int layer = c.gameObject.layer;
            if (layer == Layers.Weapon) return PhysMat.Steel;
            if (layer == Layers.Gib || layer == Layers.RemoteBody || layer == Layers.Hand) return PhysMat.Flesh;
            PhysicsMaterial mat = c.sharedMaterial;
            // Any material whose name contains "wood", in any case.
            if (mat != null && mat.name.IndexOf("wood", System.StringComparison.OrdinalIgnoreCase) >= 0) return PhysMat.Wood;
            return PhysMat.Stone;
        }

        /// <summary>
        /// One slot per PhysMat. Its length, the enum and the s_Surface rows must stay in step.
        /// </summary>
        private static readonly PhysicsMaterial[] s_Materials = new PhysicsMaterial[5];

        ///Speed (m/s) at which a thing meeting soft matter lands a blow; below it, it only takes a grip
        ///(a shove, not a blow).
        public const float BlowSpeed = 2.6f;

        ///<summary>The sound two surfaces make meeting, knowing what they are and how hard -- a blow (its thud),
        ///a clash (the bell), a grip, or the world going by.
        ///A thing meeting soft matter is a blow or a grip according to speed.</summary>
        ///<param name="gain">0..1: how much of it.</param>
        public static ImpactSound Sound(PhysMat a, PhysMat b, float speed, out float gain)
        {
            gain = 1f;
            bool softA = Soft(a), softB = Soft(b);
            if (softA || softB)
            {
                // When both are soft this is b, which is never Wood, so only Blunt or Grab can
                // follow.
                PhysMat own = softA ? b : a; // the thing that struck it
                if (speed >= BlowSpeed)
                {
                    // Wood striking flesh thuds at 0.8. Steel or stone on flesh is Blunt at 0.7,
                    // and soft on soft is Blunt at 0.85.
                    if (!softA || !softB) if (own == PhysMat.Wood) { gain = 0.8f; return ImpactSound.Thud; }
                    gain = softA && softB ? 0.85f : 0.7f; return ImpactSound.Blunt;
                }
                if (!softA || !softB) if (own == PhysMat.Wood) { gain = 0.45f; return ImpactSound.Thud; }
                gain = 0.4f; return ImpactSound.Grab;
            }
            // Wood is tested first, so wood on steel thuds rather than dropping. Gain stays 1 from
            // here on.
            if (a == PhysMat.Wood || b == PhysMat.Wood) return ImpactSound.Thud;
            if (a == PhysMat.Steel && b == PhysMat.Steel) return ImpactSound.Clash;
            if (a == PhysMat.Steel || b == PhysMat.Steel) return ImpactSound.Drop;
            return ImpactSound.Environment; // stone on stone
        }

        private static bool Soft(PhysMat m) { return m == PhysMat.Flesh || m == PhysMat.Cloth; }

        ///<summary>Bounce and slide along x(dynamic)/y(static)/z(bounciness) per surface.</summary>
        private static readonly Vector3[] s_Surface =
        {
            new Vector3(0.5f, 0.6f, 0.08f),   // Wood
            new Vector3(0.35f, 0.42f, 0.12f), // Steel
            new Vector3(0.65f, 0.75f, 0.04f), // Stone
            new Vector3(0.8f, 0.9f, 0.02f),   // Flesh
            new Vector3(0.9f, 1f, 0f)         // Cloth
        };
    }
}
