// Part of the Unity engine stand-in: CharacterController, a vertical capsule moved by Move: it slides along the
// non-trigger colliders it meets (static or not), reports OnControllerColliderHit and whether it stands on ground.
using System.Collections.Generic;

namespace UnityEngine
{
    [System.Flags]
    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public class CharacterController : Collider
    {
        [System.NonSerialized] bool m_Grounded;

        public float height { get; set; } = 2f;
        public float radius { get; set; } = 0.5f;
        public Vector3 center { get; set; }
        public bool isGrounded => m_Grounded;

        internal override Shape GetShape() => Capsule(transform, center, radius, height, 1);

        /// <summary>
        /// This Move ignores the step offset, slope limit and skin width that Unity's
        /// CharacterController applies. It moves in equal sub-steps of at most half the radius
        /// each, capped at 32, and after each sub-step it pushes out of overlaps in up to four
        /// passes.
        /// </summary>
        public CollisionFlags Move(Vector3 motion)
        {
            var flags = CollisionFlags.None;
            var hits = new List<ControllerColliderHit>();
            var seen = new HashSet<Collider>();
            Transform t = transform;
            float r = Mathf.Max(0.01f, GetShape().r);
            int steps = Mathf.Clamp(Mathf.CeilToInt(motion.magnitude / (r * 0.5f)), 1, 32);
            for (int s = 0; s < steps; s++)
            {
                t.position += motion / steps;
                for (int iter = 0; iter < 4; iter++)
                {
                    bool pushed = false;
                    foreach (Collider c in PhysicsWorld.s_Colliders)
                    {
                        if (c == this || c.isTrigger || !c.Usable || c.gameObject == gameObject
                            || Physics.GetIgnoreLayerCollision(gameObject.layer, c.gameObject.layer) || Physics.Ignored(this, c))
                            continue;
                        Shape me = GetShape();
                        me.Segment(out Vector3 a, out Vector3 b);
                        Shape o = c.GetShape();
                        float d = o.MinOnSegment(a, b, out float at) - me.r;
                        if (d >= -1e-5f)
                            continue;
                        Vector3 core = Vector3.LerpUnclamped(a, b, at);
                        float sd = o.Distance(core, out Vector3 n);
                        t.position += n * -d;
                        pushed = true;
                        flags |= n.y > 0.7f ? CollisionFlags.Below : n.y < -0.7f ? CollisionFlags.Above : CollisionFlags.Sides;
                        if (seen.Add(c))
                            hits.Add(new ControllerColliderHit { m_Collider = c, point = core - n * sd, moveDirection = motion.normalized });
                    }
                    if (!pushed)
                        break;
                }
            }
            m_Grounded = (flags & CollisionFlags.Below) != 0;
            foreach (ControllerColliderHit hit in hits)
                PhysicsWorld.Send(gameObject, "OnControllerColliderHit", hit);
            return flags;
        }
    }
}
