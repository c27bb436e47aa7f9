using System.Collections.Generic;
using AlsaTo.Net;
using UnityEngine;

namespace AlsaTo.Feedback
{
    // tags a severed piece with the victim, the life it was cut in, its kind and its index, so that the
    // same piece can be found again on any client from those values alone
    public sealed class GorePiece : MonoBehaviour
    {
        public ulong victim;
        public ushort life;
        public byte kind;
        public byte index;

        /// <summary>
        /// Only enabled pieces are listed, so a disabled piece cannot be found until it is enabled
        /// again.
        /// </summary>
        static readonly List<GorePiece> s_All = new List<GorePiece>();

        void OnEnable() { s_All.Add(this); }
        void OnDisable() { s_All.Remove(this); }

        public static GorePiece Tag(GameObject go, ulong victim, ushort life, byte kind, byte index)
        {
            if (go == null) return null;
            var p = go.GetComponent<GorePiece>();
            // Re-tagging an object reuses its existing tag rather than stacking a second one.
            if (p == null) p = go.AddComponent<GorePiece>();
            p.victim = victim; p.life = life; p.kind = kind; p.index = index;
            return p;
        }

        public static GorePiece Find(in GoreCarry c) { return Find(c.victim, c.life, c.kind, c.index); }

        public static GorePiece Find(ulong victim, ushort life, byte kind, byte index)
        {
            GorePiece found = null;
            // The scan does not stop at the first match. If several pieces share all four values,
            // the one enabled last wins. Returns null when none match.
            for (int i = 0; i < s_All.Count; i++)
            {
                var p = s_All[i];
                if (p == null || p.victim != victim || p.life != life || p.kind != kind || p.index != index)
                    continue;
                found = p;
            }
            return found;
        }
    }
}
