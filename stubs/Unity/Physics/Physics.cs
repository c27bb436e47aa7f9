// Part of the Unity engine stand-in: the physics settings, the layer collision matrix, IgnoreCollision and the
// scene queries (ray and sphere casts, sphere and capsule checks, sphere overlaps) against enabled colliders.
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Physics
    {
        const int k_DefaultRaycastLayers = ~(1 << 2);
        static readonly uint[] s_IgnoreMatrix = new uint[32];
        static readonly HashSet<(int, int)> s_IgnoredPairs = new HashSet<(int, int)>();

        public static int defaultSolverIterations { get; set; } = 6;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            if (ignore)
            {
                s_IgnoreMatrix[layer1] |= 1u << layer2;
                s_IgnoreMatrix[layer2] |= 1u << layer1;
            }
            else
            {
                s_IgnoreMatrix[layer1] &= ~(1u << layer2);
                s_IgnoreMatrix[layer2] &= ~(1u << layer1);
            }
        }

        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => (s_IgnoreMatrix[layer1] & (1u << layer2)) != 0;

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            var key = PairKey(collider1, collider2);
            if (ignore)
                s_IgnoredPairs.Add(key);
            else
                s_IgnoredPairs.Remove(key);
        }

        internal static bool Ignored(Collider a, Collider b) => s_IgnoredPairs.Count > 0 && s_IgnoredPairs.Contains(PairKey(a, b));

        static (int, int) PairKey(Collider a, Collider b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }

        /// <summary>Transforms are the bodies' poses here, so there is nothing to sync.</summary>
        public static void SyncTransforms() { }

        // ---------------------------------------------------------------- queries

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = k_DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, 0f, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = k_DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, radius, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = k_DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            foreach (Collider c in PhysicsWorld.s_Colliders)
                if (Queryable(c, layerMask, queryTriggerInteraction) && c.GetShape().Distance(position, out _) <= radius)
                    return true;
            return false;
        }

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = k_DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            foreach (Collider c in PhysicsWorld.s_Colliders)
                if (Queryable(c, layerMask, queryTriggerInteraction) && c.GetShape().MinOnSegment(start, end, out _) <= radius)
                    return true;
            return false;
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = ~0,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            int n = 0;
            foreach (Collider c in PhysicsWorld.s_Colliders)
            {
                if (n >= results.Length)
                    break;
                if (Queryable(c, layerMask, queryTriggerInteraction) && c.GetShape().Distance(position, out _) <= radius)
                    results[n++] = c;
            }
            return n;
        }

        /// <summary>
        /// UseGlobal counts as Collide in this stub, because there is no queriesHitTriggers
        /// setting. Unity follows that setting, which is true by default.
        /// </summary>
        static bool Queryable(Collider c, int layerMask, QueryTriggerInteraction q) =>
            c.Usable && (layerMask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore);

        /// <summary>
        /// A sphere of <paramref name="radius"/> (0 = a ray) swept along the direction: sphere tracing against each
        /// collider's signed distance. Colliders the sweep starts inside are not hit, as in Unity.
        /// </summary>
        static bool Cast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            hitInfo = default;
            float len = direction.magnitude;
            if (len < 1e-9f)
                return false;
            Vector3 dir = direction / len;
            float best = maxDistance;
            bool found = false;
            foreach (Collider c in PhysicsWorld.s_Colliders)
            {
                if (!Queryable(c, layerMask, q))
                    continue;
                Shape s = c.GetShape();
                if (!SlabTest(origin, dir, s.c, s.Extents + Vector3.one * radius, out float t0, out float t1) || t0 > best)
                    continue;
                if (s.Distance(origin, out _) <= radius)
                    continue;
                float t = Mathf.Max(0f, t0);
                float end = Mathf.Min(t1, best);
                // Sphere tracing stops after 128 steps. A path that runs close along a surface can
                // therefore reach the limit without a hit that Unity's exact cast would report.
                for (int i = 0; i < 128 && t <= end; i++)
                {
                    Vector3 p = origin + dir * t;
                    float d = s.Distance(p, out Vector3 n) - radius;
                    if (d < 1e-4f)
                    {
                        best = t;
                        found = true;
                        hitInfo = new RaycastHit { point = p - n * (d + radius), normal = n, distance = t, m_Collider = c };
                        break;
                    }
                    t += d;
                }
            }
            return found;
        }

        /// <summary>Entry and exit distances of a ray through an axis-aligned box.</summary>
        static bool SlabTest(Vector3 o, Vector3 d, Vector3 center, Vector3 extents, out float t0, out float t1)
        {
            t0 = float.NegativeInfinity;
            t1 = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                float lo = center[i] - extents[i] - o[i], hi = center[i] + extents[i] - o[i];
                if (Mathf.Abs(d[i]) < 1e-12f)
                {
                    if (lo > 0f || hi < 0f)
                        return false;
                    continue;
                }
                float a = lo / d[i], b = hi / d[i];
                t0 = Mathf.Max(t0, Mathf.Min(a, b));
                t1 = Mathf.Min(t1, Mathf.Max(a, b));
            }
            return t1 >= Mathf.Max(t0, 0f);
        }
    }
}
