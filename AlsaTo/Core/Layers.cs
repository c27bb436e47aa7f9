/*
 * Defines the project's physics layer indices and names, and a rule table saying which layer pairs
 * should collide. ShouldCollide answers for one pair. ApplyCollisionMatrix writes that answer into
 * Unity's physics for every pair that touches a custom layer, so the table has no effect until it
 * is called.
 */
using UnityEngine;

namespace AlsaTo.Core
{
    /// <summary>
    /// Collision layer contract: layer indices, their names, and which pairs collide.
    /// </summary>
    public static class Layers
    {
        /// <summary>
        /// The custom layers run contiguously from Weapon (6) to Hand (17), and IsCustom depends on
        /// that; a new layer outside this range would not count as custom.
        /// </summary>
        public const int Default = 0, UI = 5, Weapon = 6, Interactor = 7, PlayerCapsule = 8, RemoteBody = 9,
                         LocalHidden = 10, DebugViz = 11, Gib = 12, Overlay = 13, Tablet = 14, Fingertip = 15,
                         Prop = 16, Hand = 17;

        /// <summary>Names of the custom layers.</summary>
        public static readonly (int idx, string name)[] Custom =
        {
            (Weapon,       "Weapon"),         (Interactor,  "Interactor"),  (PlayerCapsule, "PlayerCapsule"),
            (RemoteBody,   "RemoteBody"),     (LocalHidden, "LocalHidden"), (DebugViz,      "DebugViz"),
            (Gib,          "Gib"),            (Overlay,     "Overlay"),     (Tablet,        "LCK Tablet"),
            (Fingertip,    "Fingertip"),      (Prop,        "Prop"),        (Hand,          "Hand")
        };

        public static bool IsCustom(int layer) => layer >= Weapon && layer <= Hand;
        /// <summary>
        /// For example, Prop (16) gives 65536.
        /// </summary>
        public static int Mask(int layer) => 1 << layer;

        /// <summary>
        /// Intended interaction pairs.
        /// </summary>
        public static bool ShouldCollide(int a, int b)
        {
            // Ordering the pair means the switch only needs a case for the larger index. For
            // example, (Gib, Weapon) becomes a = 6, b = 12 and is answered by the Gib case.
            if (a > b) { var t = a; a = b; b = t; }
            if (!IsCustom(a) && !IsCustom(b)) return true; // scene geometry, unchanged
            switch (b)
            {
                case Weapon:       return a == Default || a == Weapon;
                case Interactor:   return false;
                case PlayerCapsule:return a == Default;
                case RemoteBody:   return a == PlayerCapsule;
                case LocalHidden:  return false;
                case DebugViz:     return false;
                case Gib:          return a == Default || a == Weapon || a == Gib;
                case Overlay:      return false;
                case Tablet:       return false;
                case Fingertip:    return a == UI || a == Tablet;
                case Prop:         return a == Default || a == Weapon || a == PlayerCapsule || a == RemoteBody
                                       || a == Gib || a == Prop;
                case Hand:         return a == Default || a == Gib || a == Prop || a == Hand;
            }
            // Reached when b is a non-custom layer above 17 while a is custom, so custom layers
            // never collide with layers 18 to 31.
            return false;
        }

        /// <summary>Apply the full matrix for every pair involving a custom layer.</summary>
        public static void ApplyCollisionMatrix()
        {
            for (int a = 0; a < 32; a++)
            for (int b = a; b < 32; b++)
            {
                if (!IsCustom(a) && !IsCustom(b)) continue; // leaves built-in runtime matrix untouched
                // Unity takes an ignore flag, so the collide answer is negated. Self pairs are
                // included because b starts at a.
                Physics.IgnoreLayerCollision(a, b, !ShouldCollide(a, b));
            }
        }
    }
}
