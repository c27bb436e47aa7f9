using UnityEngine;

namespace AlsaTo.Combat
{
    /// <summary>Two items met: a blade on a blade or on a shield. A parry stuns one side.</summary>
    public struct ClashResult
    {
        /// <summary>
        /// Item ids. A is the swinging item and B is the item it met.
        /// </summary>
        public int swordA, swordB;
        public int ownerA, ownerB;
        public double time;
        public Vector3 point;
        /// <summary>From A toward B.</summary>
        public Vector3 normal;
        /// <summary>B is a shield.</summary>
        public bool shield;
        public bool parry;
        /// <summary>
        /// Full speeds of each item's contact point, not only the part along the normal.
        /// </summary>
        public float speedA, speedB;
        /// <summary>Combatant ids; -1 when there is no parry.</summary>
        public int parrierOwner, stunnedOwner;
    }
}
