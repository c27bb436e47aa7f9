using UnityEngine;

namespace AlsaTo.Feedback
{
    /// <summary>
    /// What a gib is, which picks its collider and how many a mix throws.
    /// </summary>
    public enum GibKind
    {
        /// <summary>
        /// Kinds are walked as 0–3 by cast, so the values must stay contiguous from 0.
        /// </summary>
        Meat = 0,
        Bone,
        Flap,
        Strand
    }

    /// <summary>
    /// One modelled gib: its mesh and materials, the material slot that takes the
    /// fighter's skin colour, and its mass.
    /// </summary>
    [System.Serializable]
    public struct GibDef
    {
        /// <summary>
        /// Bone and Strand get a capsule collider; the rest get a box. Mass is multiplied by the
        /// cube of the spawn scale.
        /// </summary>
        public GibKind kind;
        public Mesh mesh;
        public Material[] materials;
        /// <summary>
        /// Material slot tinted with the skin colour; -1 for none.
        /// </summary>
        public int skinSlot;
        /// <summary>
        /// Kilograms at scale 1.
        /// </summary>
        public float mass;
    }
}
