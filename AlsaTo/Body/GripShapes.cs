/*
 * Approximates the non-trigger colliders under a transform with capsules, spheres and oriented
 * boxes, and answers signed-distance queries against them. For builds one instance per root and
 * caches it by instance id. Callers convert world points with ToLocal and pass the result to
 * Distance, which returns the minimum over all primitives. The shapes are baked once, in the
 * root's position-and-rotation frame. Colliders that move relative to the root, or that are added
 * later, are therefore not seen while the root stays alive.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AlsaTo.Body {
    // Collider primitives under a grip rig, cached per root and kept in the root's local
    // frame, so a signed-distance query is a few dot products per primitive.
    public sealed class GripShapes {
        /// <summary>
        /// Entries leave only when their root is destroyed and Prune runs.
        /// </summary>
        static readonly Dictionary<int, GripShapes> s_Cache = new Dictionary<int, GripShapes>();

        public readonly Transform root;

        readonly Shape[] m_Shapes;

        /// <summary>
        /// Returns null for a null root or one with no usable colliders; an empty result is still
        /// cached, so that root is not scanned again.
        /// </summary>
        public static GripShapes For(Transform root) {
            if (root == null) return null;
            int id = root.GetInstanceID();
            // A hit is reused only while its root is alive; a dead entry under the same id is
            // rebuilt.
            if (s_Cache.TryGetValue(id, out var cached) && cached.root != null) return cached.m_Shapes.Length > 0 ? cached : null;
            // Drop entries whose root has been destroyed before the cache grows further.
            if (s_Cache.Count > 256) Prune();
            cached = new GripShapes(root);
            s_Cache[id] = cached;
            return cached.m_Shapes.Length > 0 ? cached : null;
        }

        // root is a Unity object, so == null catches destroyed ones too.
        static void Prune() {
            var dead = new List<int>();
            foreach (var kv in s_Cache) if (kv.Value.root == null) dead.Add(kv.Key);
            foreach (int k in dead) s_Cache.Remove(k);
        }

        GripShapes(Transform root) {
            this.root = root;
            var list = new List<Shape>();
            // The frame uses the root's position and rotation with unit scale, matching ToLocal;
            // child scale enters per collider through localToWorldMatrix and lossyScale.
            var world2local = Matrix4x4.TRS(root.position, root.rotation, Vector3.one).inverse;
            // Every non-trigger collider under the root, inactive ones included.
            foreach (var col in root.GetComponentsInChildren<Collider>(true)) {
                if (col.isTrigger) continue;
                var t = col.transform;
                var m = world2local * t.localToWorldMatrix;
                var k = t.lossyScale;
                switch (col) {
                    case SphereCollider s: {
                        var c = m.MultiplyPoint3x4(s.center);
                        // A non-uniformly scaled sphere grows to its largest scaled axis.
                        list.Add(new Shape { a = c, b = c, r = s.radius * Mathf.Max(Mathf.Abs(k.x), Mathf.Abs(k.y), Mathf.Abs(k.z)) });
                        break;
                    }
                    case CapsuleCollider cap: {
                        // Endpoints along the capsule's own axis, in grip space.
                        var r = cap.radius * LossyRadius(k, cap.direction);
                        // The half segment is half the scaled height minus the radius, floored at
                        // 0 so a capsule shorter than its diameter becomes a sphere; e.g. height
                        // 2, radius 0.5 and unit scale give endpoints ±0.5 and a total reach of 2.
                        float h = Mathf.Max(0f, cap.height * Mathf.Abs(k[cap.direction]) * 0.5f - r);
                        var c = m.MultiplyPoint3x4(cap.center);
                        // m carries scale, so the axis is renormalised.
                        var ax = m.MultiplyVector(cap.direction == 0 ? Vector3.right : cap.direction == 1 ? Vector3.up : Vector3.forward);
                        ax = ax.normalized;
                        list.Add(new Shape { a = c - ax * h, b = c + ax * h, r = r });
                        break;
                    }
                    // Only convex mesh colliders with a mesh count; concave ones and other
                    // collider types match no case and add nothing.
                    case MeshCollider mc when mc.convex && mc.sharedMesh != null: {
                        // A mesh with a near-round XZ footprint is read as a capsule,
                        // otherwise as its oriented bounds.
                        var mb = mc.sharedMesh.bounds;
                        var e = Vector3.Scale(mb.extents, new Vector3(Mathf.Abs(k.x), Mathf.Abs(k.y), Mathf.Abs(k.z)));
                        var c = m.MultiplyPoint3x4(mb.center);
                        // E.g. extents (0.1, 0.3, 0.095): the difference 0.005 is under 0.015, so
                        // r = 0.0975 and h ≈ 0.266 along the mesh's up axis.
                        if (Mathf.Abs(e.x - e.z) < 0.15f * Mathf.Max(e.x, e.z)) {
                            float r = 0.5f * (e.x + e.z);
                            var ax = m.MultiplyVector(Vector3.up).normalized;
                            float h = Mathf.Max(0f, e.y - r * 0.35f);
                            list.Add(new Shape { a = c - ax * h, b = c + ax * h, r = r });
                        } else {
                            // Boxes keep only the collider's rotation relative to the root; toBox
                            // maps grip-space points into the box's centred frame.
                            var q = Quaternion.Inverse(root.rotation) * t.rotation;
                            list.Add(new Shape { box = true, toBox = Matrix4x4.TRS(c, q, Vector3.one).inverse, half = e });
                        }
                        break;
                    }
                    case BoxCollider box: {
                        var q = Quaternion.Inverse(root.rotation) * t.rotation;
                        var c = m.MultiplyPoint3x4(box.center);
                        var half = Vector3.Scale(box.size, new Vector3(Mathf.Abs(k.x), Mathf.Abs(k.y), Mathf.Abs(k.z))) * 0.5f;
                        list.Add(new Shape { box = true, toBox = Matrix4x4.TRS(c, q, Vector3.one).inverse, half = half });
                        break;
                    }
                }
            }
            m_Shapes = list.ToArray();
        }

        /// <summary>
        /// Inverse of the build-time frame: translation and rotation only, no root scale.
        /// </summary>
        public Vector3 ToLocal(Vector3 world) => Quaternion.Inverse(root.rotation) * (world - root.position);

        // Distance from a grip-local point to the nearest primitive surface; negative inside.
        public float Distance(Vector3 local) {
            // With no shapes this would stay float.MaxValue, but For never hands out an empty
            // instance.
            float best = float.MaxValue;
            for (int i = 0; i < m_Shapes.Length; i++) {
                ref var s = ref m_Shapes[i];
                float d;
                if (s.box) {
                    var p = s.toBox.MultiplyPoint3x4(local);
                    var o = new Vector3(Mathf.Abs(p.x) - s.half.x, Mathf.Abs(p.y) - s.half.y, Mathf.Abs(p.z) - s.half.z);
                    // The result is the length of the outward overshoot, plus the largest
                    // overshoot when the point is inside; e.g. half (1,1,1) gives 1 at (2,0,0) and
                    // −0.5 at (0.5,0,0).
                    d = new Vector3(Mathf.Max(o.x, 0f), Mathf.Max(o.y, 0f), Mathf.Max(o.z, 0f)).magnitude + Mathf.Min(Mathf.Max(o.x, Mathf.Max(o.y, o.z)), 0f);
                } else {
                    var seg = s.b - s.a;
                    // Spheres and capsules share this path: clamp the projection onto segment a–b,
                    // then subtract the radius; a == b skips the division.
                    float t = seg.sqrMagnitude > 1e-10f ? Mathf.Clamp01(Vector3.Dot(local - s.a, seg) / seg.sqrMagnitude) : 0f;
                    d = (local - (s.a + seg * t)).magnitude - s.r;
                }
                if (d < best) best = d;
            }
            return best;
        }

        // `direction` indexes the axis the capsule runs along:
        // 0 = X, 1 = Y (Unity's default), 2 = Z.
        static float LossyRadius(Vector3 k, int direction) {
            // The radius scales with the larger of the two axes across the capsule.
            switch (direction) {
                case 1: return Mathf.Max(Mathf.Abs(k.x), Mathf.Abs(k.z));
                case 0: return Mathf.Max(Mathf.Abs(k.y), Mathf.Abs(k.z));
                default: return Mathf.Max(Mathf.Abs(k.x), Mathf.Abs(k.y));
            }
        }

        /// <summary>
        /// box selects which fields apply: a, b and r for spheres and capsules, toBox and half for
        /// boxes.
        /// </summary>
        struct Shape {
            public bool box;
            public Vector3 a, b;   // segment endpoints (spheres: a == b)
            public float r;
            public Matrix4x4 toBox;
            public Vector3 half;
        }
    }
}
