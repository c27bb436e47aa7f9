/*
 * Builds the visible insides of one body as child objects on its bones: a skull from the trunk
 * fit's scalp data, one mesh for each organ volume in the anatomy config, and a capsule along each
 * of eight limb bones. The constructor creates every piece through Add, which records the piece
 * with its bone, and then hides them all. Show toggles the pieces, CopyTo clones the surviving
 * ones onto a corpse, and Destroy removes the objects. Meshes live in a static cache keyed by
 * string, so they outlast any one instance.
 */
using System;
using System.Collections.Generic;
using AlsaTo.Combat;
using AlsaTo.Config;
using AlsaTo.Core;
using AlsaTo.Feedback;
using UnityEngine;

namespace AlsaTo.Body
{
    /// <summary>
    /// What an opened body shows through its holes: the skull under the scalp, the organs and vessels where
    /// the hit model puts them, and the bones of the limbs. Each piece rides its bone and is hidden with it
    /// once the bone is cut away; the corpse gets a copy. Meshes are shared by every body of one character.
    /// </summary>
    public sealed class Anatomy
    {
        /// <summary>
        /// Keeps the bone with its object so Show and CopyTo can test whether that bone was cut
        /// away.
        /// </summary>
        sealed class Piece { public Bone bone; public GameObject go; }

        /// <summary>
        /// Process-wide cache; Destroy never empties it.
        /// </summary>
        static readonly Dictionary<string, Mesh> s_Meshes = new Dictionary<string, Mesh>();
        static readonly Bone[] s_LimbBones =
        {
            Bone.UpperArmL, Bone.ForearmL, Bone.UpperArmR, Bone.ForearmR,
            Bone.ThighL, Bone.ShinL, Bone.ThighR, Bone.ShinR
        };

        readonly Transform[] m_Bones;
        /// <summary>
        /// Optional per-bone parent override; when it is absent or returns null, Add falls back to
        /// m_Bones.
        /// </summary>
        readonly Func<Bone, Transform> m_InsideParent;
        readonly List<Piece> m_Pieces = new List<Piece>();
        /// <summary>
        /// The last value given to Show; CopyTo applies it to the corpse copies.
        /// </summary>
        bool m_Visible;

        public bool Visible => m_Visible;

        public Anatomy(Transform[] bones, AvatarConfig avatar, AnatomyConfig anatomy, in TrunkFit fit, string key,
            Material bone, Material tissue, Material gut, int layer, int headLayer, Func<Bone, Transform> insideParent)
        {
            m_Bones = bones;
            m_InsideParent = insideParent;

            // The skull: the scalp's own shape, one wall deeper.
            if (fit.skullPos != null && fit.skullNrm != null && fit.skullTris != null)
            {
                // A local copy is needed because a lambda cannot capture an in parameter.
                var skull = fit;
                Add(Bone.Head, "Skull", Cached(key + "Skull", () => SkullMesh(skull)), bone, headLayer,
                    Vector3.zero, Quaternion.identity, Vector3.one);
            }

            // Organs and vessels where the hit model has them, so a wound shows what it struck.
            for (int i = 0; i < anatomy.organVolumes.Length; i++)
            {
                var o = anatomy.organVolumes[i];
                var cell = CellOf(o.organ);
                // Spine gets the bone material, intestines get gut when one is given, and
                // everything else gets tissue.
                var mat = o.organ == OrganType.Spine ? bone : o.organ == OrganType.Intestines && gut != null ? gut : tissue;
                var rot = Quaternion.Euler(o.shape.euler);
                int l = o.bone == Bone.Head ? headLayer : layer;
                if (o.shape.kind == ShapeKind.Capsule)
                {
                    // size.x is the radius, at least 1 mm, and size.y the total length; the
                    // straight part is the length minus both caps. Example: size (0.01, 0.1) gives
                    // r 0.01 and len 0.08, while size.y 0.015 gives len 0.
                    float r = Mathf.Max(0.001f, o.shape.size.x), len = Mathf.Max(0f, o.shape.size.y - 2f * r);
                    // The key has no character key, so vessels with the same cell, radius and
                    // length share one mesh across characters. Atlas runs only inside the factory,
                    // so a cached mesh is never remapped twice.
                    var mesh = Cached("Vessel" + cell + r + "_" + len, () => Atlas(MannequinMesh.Capsule("Vessel", len, r, r), cell));
                    // The capsule runs from y 0 to len, so it is shifted back by half of len along
                    // the rotated up axis to centre it on shape.center. Example: len 0.08 moves it
                    // 0.04.
                    Add(o.bone, o.name, mesh, mat, l, o.shape.center - rot * Vector3.up * (len * 0.5f), rot, Vector3.one);
                }
                else
                {
                    var blob = Tissue.Blob(cell, i);
                    // A sphere's size.x is its radius, giving a diameter on every axis; other
                    // shapes use size as their full extents.
                    var want = o.shape.kind == ShapeKind.Sphere ? Vector3.one * (2f * o.shape.size.x) : o.shape.size;
                    var have = blob.bounds.size;
                    // Per-axis scale is the wanted size over the blob's bounds, with the divisor
                    // floored at 1e-4. Example: want 0.1 over have 0.05 gives 2.
                    Add(o.bone, o.name, blob, mat, l, o.shape.center, rot,
                        new Vector3(want.x / Mathf.Max(1e-4f, have.x), want.y / Mathf.Max(1e-4f, have.y), want.z / Mathf.Max(1e-4f, have.z)));
                }
            }

            // The long bones, along the middle of each limb as measured off the skin.
            foreach (var b in s_LimbBones)
            {
                float len = avatar.BoneLength(b);
                var mid = fit.Limb(b, 0.5f, 0.04f);
                // Example: mid.z 0.05 gives a radius of 0.015; the radius is never below 4 mm.
                float r = Mathf.Max(0.004f, mid.z * 0.3f);
                // The mesh is 90% of the limb's length and tapers to 85% of the radius. Because of
                // the cache, the first body built with this key fixes len and r.
                var mesh = Cached(key + "Bone" + b, () => MannequinMesh.Capsule("LimbBone", len * 0.9f, r, r * 0.85f));
                // Starting at 5% along the bone leaves 5% of the limb free at each end of the 90%
                // shaft.
                Add(b, "Bone" + b, mesh, bone, layer, new Vector3(mid.x, len * 0.05f, mid.y), Quaternion.identity, Vector3.one);
            }
            Show(false, default);
        }

        /// <summary>Shows or hides the inside; pieces on bones the state has cut away stay hidden.</summary>
        public void Show(bool visible, in DismemberState state)
        {
            m_Visible = visible;
            foreach (var p in m_Pieces)
                if (p.go != null) p.go.SetActive(visible && !state.IsBoneRemoved(p.bone));
        }

        public void Destroy()
        {
            // Only the objects are destroyed; the cached meshes and the shared materials remain.
            foreach (var p in m_Pieces)
                if (p.go != null) UnityEngine.Object.Destroy(p.go);
            m_Pieces.Clear();
        }

        /// <summary>Copies the pieces still on the body onto a corpse's bones, shown as they are shown now.</summary>
        public void CopyTo(Transform[] corpseBones, in DismemberState state, int layer)
        {
            foreach (var p in m_Pieces)
            {
                // Skips pieces already destroyed, pieces on cut bones, and pieces whose corpse
                // bone is missing.
                if (p.go == null || state.IsBoneRemoved(p.bone) || corpseBones[(int)p.bone] == null) continue;
                var t = p.go.transform;
                var go = new GameObject(p.go.name) { layer = layer };
                go.transform.SetPositionAndRotation(t.position, t.rotation);
                go.transform.localScale = t.lossyScale;
                // Parenting with worldPositionStays keeps the copy exactly where the live piece
                // is, even when the corpse's bones sit differently.
                go.transform.SetParent(corpseBones[(int)p.bone], true);
                // The copy shares the mesh and materials; nothing is duplicated.
                go.AddComponent<MeshFilter>().sharedMesh = p.go.GetComponent<MeshFilter>().sharedMesh;
                go.AddComponent<MeshRenderer>().sharedMaterials = p.go.GetComponent<MeshRenderer>().sharedMaterials;
                go.SetActive(m_Visible);
            }
        }

        void Add(Bone b, string name, Mesh mesh, Material mat, int layer, Vector3 pos, Quaternion rot, Vector3 scale)
        {
            var parent = m_InsideParent != null ? m_InsideParent(b) : null;
            if (parent == null) parent = m_Bones[(int)b];
            // Returns silently without a parent, mesh or material, so a null material drops every
            // piece that would use it.
            if (parent == null || mesh == null || mat == null) return;
            var go = new GameObject(name) { layer = layer };
            // Passing false makes the local values set below relative to the bone.
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localRotation = rot;
            go.transform.localScale = scale;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
            m_Pieces.Add(new Piece { bone = b, go = go });
        }

        static Mesh Cached(string key, Func<Mesh> make)
        {
            // Rebuilds when the key is missing or when the cached mesh was destroyed, since
            // Unity's null check reports destroyed meshes as null.
            if (!s_Meshes.TryGetValue(key, out var m) || m == null) s_Meshes[key] = m = make();
            return m;
        }

        static Mesh SkullMesh(TrunkFit fit)
        {
            var uv = new Vector2[fit.skullPos.Length];
            // Planar projection of x and y around 0.5 at 5 units per metre: x 0.1 gives u 1.0, so
            // ±0.1 spans the texture.
            for (int i = 0; i < uv.Length; i++) uv[i] = new Vector2(0.5f + fit.skullPos[i].x * 5f, 0.5f + fit.skullPos[i].y * 5f);
            var mesh = new Mesh { name = "Skull" };
            mesh.SetVertices(fit.skullPos);
            mesh.SetNormals(fit.skullNrm);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(new List<int>(fit.skullTris), 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        // Moves a mesh's 0..1 texture coordinates into one cell of the tissue atlas.
        static Mesh Atlas(Mesh mesh, TissueCell cell)
        {
            // Mesh.uv returns a copy, so the edited array has to be set back.
            var uv = mesh.uv;
            // u is doubled to the range 0..2 before Tissue.UVMirrored places it in the cell;
            // example: u 0.75 becomes 1.5.
            for (int i = 0; i < uv.Length; i++) uv[i] = Tissue.UVMirrored(cell, uv[i].x * 2f, uv[i].y);
            mesh.SetUVs(0, uv);
            return mesh;
        }

        /// <summary>
        /// Spine borrows the Skull cell, and any organ not listed here falls through to Artery.
        /// </summary>
        static TissueCell CellOf(OrganType o) => o switch
        {
            OrganType.Brain => TissueCell.Brain,
            OrganType.Heart => TissueCell.Heart,
            OrganType.Lung => TissueCell.Lung,
            OrganType.Liver => TissueCell.Liver,
            OrganType.Stomach => TissueCell.Stomach,
            OrganType.Intestines => TissueCell.Intestine,
            OrganType.Kidney => TissueCell.Kidney,
            OrganType.Spleen => TissueCell.Spleen,
            OrganType.Spine => TissueCell.Skull,
            OrganType.Trachea => TissueCell.Cartilage,
            OrganType.Vein => TissueCell.Vein,
            _ => TissueCell.Artery,
        };
    }
}
