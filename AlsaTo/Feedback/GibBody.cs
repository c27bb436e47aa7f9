using AlsaTo.Core;
using UnityEngine;

namespace AlsaTo.Feedback
{
    /// <summary>
    /// One severed piece: it reports its impacts and shrinks away at the
    /// end of its lifetime.
    /// </summary>
    public sealed class GibBody : MonoBehaviour
    {
        /// <summary>
        /// Seconds before the piece is removed.
        /// </summary>
        public float lifetime = 40f;

        private float m_Born;
        private float m_LastImpact = -1f;
        private int m_Impacts;
        private Vector3 m_Scale;

        private void Start()
        {
            // Lifetime counts from the first frame. Scale is captured then, so the shrink works
            // from it.
            m_Born = Time.time;
            m_Scale = transform.localScale;
        }

        private void Update()
        {
            // lifetime is read every frame, so a change after spawn still takes effect.
            float left = lifetime - (Time.time - m_Born);
            if (left <= 0f)
            {
                Destroy(gameObject);
                return;
            }
            // Shrink away rather than pop out of existence.
            if (left < 1.5f)
                transform.localScale = m_Scale * Mathf.SmoothStep(0f, 1f, left / 1.5f);
        }

        private void OnCollisionEnter(Collision c)
        {
            // Contacts with a resting gib arrive every frame; act on
            // meaningful hits only.
            float speed = c.relativeVelocity.magnitude;
            // Ignored below 0.7 m/s, within 0.12 s of the last accepted hit, or with no contact
            // point.
            if (speed < 0.7f || Time.time - m_LastImpact < 0.12f || c.contactCount == 0)
                return;
            m_LastImpact = Time.time;
            ContactPoint p = c.GetContact(0);
            // Only the first three accepted hits on the Default layer leave a mark. m_Impacts
            // counts every accepted hit, world or not.
            bool world = c.gameObject.layer == Layers.Default;
            GoreFX.GibImpact(p.point, p.normal, c.relativeVelocity, speed,
                world && m_Impacts < 3);
            m_Impacts++;
        }
    }

    /// <summary>
    /// How many pieces of each kind a death threw.
    /// </summary>
    public struct GibMix
    {
        public int meat, bone, flap, strand;
        public GibMix(int meat, int bone, int flap, int strand)
        {
            this.meat = meat;
            this.bone = bone;
            this.flap = flap;
            this.strand = strand;
        }

        public int Count(GibKind k)
        {
            switch (k)
            {
                case GibKind.Meat: return meat;
                case GibKind.Bone: return bone;
                case GibKind.Flap: return flap;
                // Any value not listed maps to strand.
                default: return strand;
            }
        }

        public int Total => meat + bone + flap + strand;
    }
}
