/*
 * Renders a character's body and head meshes as skinned renderers bound to one bone palette: the
 * game's bones first, then finger, twist and face transforms that this class creates. When limbs
 * are cut or skin holes are added, it regenerates those meshes. The constructor decodes each
 * source mesh once into bind-space arrays and gives every vertex a dominant game bone.
 * UpdateTwist, SetCurl, PoseHand and SetFace then pose the created bones. ApplyState and
 * successful AddHole or ClearHoles calls run Rebuild, which slices parts per cut, joins cut edges
 * into loops, closes them with procedural caps, opens holes and writes meshes with three extra cap
 * submeshes. CreateSeveredPiece, BuildBisected and BuildCorpse reuse that slicing for loose pieces
 * and corpses, and MeasureFit reads sizes off the rest-pose mesh.
 */
using System.Collections.Generic;
using AlsaTo.Combat;
using AlsaTo.Config;
using AlsaTo.Core;
using AlsaTo.Feedback;
using UnityEngine;
using UnityEngine.Rendering;

namespace AlsaTo.Body
{
    /// <summary>
    /// A player drawn as real skin. One body mesh, bound to the game's bones
    /// and driven by the same transforms everything else reads, skinned in the
    /// vertex shader.
    ///
    /// Dismemberment deletes mesh: every vertex beyond a cut plane is
    /// removed, the surviving rim is closed with a flesh cap, and because the
    /// surviving vertices keep their original bone weights the stump follows
    /// whatever the pose is doing.
    /// </summary>
    public sealed class SkinnedBody
    {
        /// <summary>
        /// One source mesh (body or head) with its renderer. The arrays are read once from the
        /// intact mesh and stay in bind (mesh) space, so every rebuild starts from the same rest
        /// data rather than from whatever the renderer currently shows.
        /// </summary>
        private sealed class Part
        {
            public string name;
            public SkinnedMeshRenderer smr;
            public Mesh intact;
            /// <summary>
            /// The mesh currently replacing the intact one on the renderer; Rebuild frees it and
            /// sets it back to null before building a new one.
            /// </summary>
            public Mesh generated;
            public Vector3[] pos;
            public Vector3[] nrm;
            public Vector2[] uv;
            public BoneWeight[] bw;
            public int[][] tris;
            public Material[] mats;
            /// <summary>
            /// Submesh index treated as skin; Measure, MeasureLimb and Skull read this one first,
            /// and the last two clamp it into range.
            /// </summary>
            public int skinSub;
            /// <summary>
            /// Per vertex, the game bone from Dominant; cut classification, lining exclusion and
            /// measurements all key off this rather than off the raw weights.
            /// </summary>
            public int[] dom;
        }

        /// <summary>
        /// Bind-pose relations between chest, upper arm, forearm and hand, precomputed so
        /// UpdateTwist can rebuild a roll-free rest frame for the arm each call. prevHinge and
        /// prevFore carry the last unwrapped angles from call to call, so Unwrap can keep turning
        /// the same way past 180 degrees instead of flipping.
        /// </summary>
        private sealed class ArmRig
        {
            public readonly int upper;
            public readonly int fore;
            public readonly int hand;
            public readonly Quaternion relUpper;
            public readonly Quaternion relFore;
            public readonly Quaternion relHand;
            public readonly Quaternion toRef;
            public readonly Vector3 refDir;
            public readonly Vector3 hinge0;
            public float prevHinge;
            public float prevFore;

            public ArmRig(SkinnedBody body, Bone upperBone, Bone foreBone, Bone handBone, float side)
            {
                upper = (byte)upperBone;
                fore = (byte)foreBone;
                hand = (byte)handBone;
                Quaternion chest = body.m_BindWorld[(byte)Bone.Chest].rotation;
                Quaternion upperRot = body.m_BindWorld[upper].rotation;
                Quaternion foreRot = body.m_BindWorld[fore].rotation;
                Quaternion handRot = body.m_BindWorld[hand].rotation;
                // relUpper is the upper arm's bind rotation relative to the chest, and relFore is
                // the forearm's relative to the upper arm. relHand maps a hand rotation back to
                // the forearm's bind orientation, so hand.rotation * relHand is where the forearm
                // frame would be if it followed the hand.
                relUpper = Quaternion.Inverse(chest) * upperRot;
                relFore = Quaternion.Inverse(upperRot) * foreRot;
                relHand = Quaternion.Inverse(handRot) * foreRot;
                // Reference arm direction in chest space, mirrored across X by side (-1 left, +1
                // right); (0.6, 0, 0.8) is already unit length.
                refDir = new Vector3(0.6f * side, 0f, 0.8f);
                // Rotates the bind upper-arm axis (local Y) onto refDir, so the rest frame is
                // measured from refDir and a swing away from it adds no roll.
                toRef = Quaternion.FromToRotation(relUpper * Vector3.up, refDir);
                // World left seen from the upper arm's bind frame, flattened onto the plane across
                // the bone axis. It falls back to plain left when that projection is near zero,
                // which happens when the bind axis already runs along world left.
                Vector3 hinge = Vector3.ProjectOnPlane(Quaternion.Inverse(upperRot) * Vector3.left, Vector3.up);
                hinge0 = hinge.sqrMagnitude > 1e-6f ? hinge.normalized : Vector3.left;
            }
        }

        /// <summary>
        /// Per-finger pose state. joints are indices into the model's finger list, root to tip; tip
        /// is an offset in the last joint's space; reach comes from ContactCurl; limit from
        /// WorldLimit, where 1 means unrestricted; held is the cached curl on a held shape, where
        /// -1 means not yet solved.
        /// </summary>
        private sealed class FingerRig
        {
            public int[] joints;
            public Vector3 tip;
            public float radius;
            public float curl;
            public float reach;
            public float limit = 1f;
            public float held = -1f;
        }

        /// <summary>
        /// A mesh under construction. remap makes each source vertex copied once per build,
        /// whichever triangles use it. edgeVerts holds one crossing vertex per cut edge, so the two
        /// triangles sharing an edge get the same new vertex and the cut rim stays welded.
        /// </summary>
        private sealed class Build
        {
            public List<int>[] tris;
            public readonly List<Vector3> pos = new List<Vector3>();
            public readonly List<Vector3> nrm = new List<Vector3>();
            public readonly List<Vector2> uv = new List<Vector2>();
            public readonly List<BoneWeight> bw = new List<BoneWeight>();
            public readonly List<int> dom = new List<int>();
            public readonly Dictionary<long, int> remap = new Dictionary<long, int>();
            public readonly Dictionary<long, int> edgeVerts = new Dictionary<long, int>();

            /// <summary>The source submeshes plus three cap submeshes:
            /// flesh, bone and tissue.</summary>
            public Build(int subs)
            {
                // Every build has the source submeshes plus three cap submeshes, in the order
                // flesh, bone, tissue, which WithCapMaterials matches.
                tris = new List<int>[subs + 3];
                for (int i = 0; i < tris.Length; i++) tris[i] = new List<int>();
            }

            public int Copy(Part p, int i)
            {
                // A source vertex already copied returns its earlier index, so shared vertices
                // stay shared in the output.
                if (remap.TryGetValue(i, out int o)) return o;
                o = pos.Count;
                pos.Add(p.pos[i]);
                nrm.Add(p.nrm[i]);
                // Sources with fewer UVs than vertices, including none at all, get zero UVs here.
                uv.Add(p.uv.Length > i ? p.uv[i] : Vector2.zero);
                bw.Add(p.bw[i]);
                dom.Add(p.dom[i]);
                remap[i] = o;
                return o;
            }

            /// <summary>
            /// Appends a fresh vertex bound wholly to one bone; Retwist may later spread such
            /// vertices over that bone's twist bones.
            /// </summary>
            public int Add(Vector3 position, Vector3 normal, Vector2 texcoord, int bone)
            {
                pos.Add(position);
                nrm.Add(normal);
                uv.Add(texcoord);
                bw.Add(new BoneWeight { boneIndex0 = bone, weight0 = 1f });
                dom.Add(bone);
                return pos.Count - 1;
            }
        }

        /// <summary>
        /// One edge of a cut boundary, between the two crossings of a clipped triangle; Loops
        /// chains these into rims.
        /// </summary>
        private struct Segment
        {
            public Vector3 a;
            public Vector3 b;
        }

        /// <summary>
        /// An elliptical skin hole in bind space: centred on the nearest mesh vertex, with unit
        /// along and normal vectors and the ellipse's half extents.
        /// </summary>
        private struct SkinHole
        {
            public Vector3 center;
            public Vector3 along;
            public Vector3 normal;
            public float halfLength;
            public float halfWidth;
        }

        /// <summary>
        /// Number of standard game bones; palette indices below this are those bones themselves.
        /// </summary>
        private const int BoneCount = (int)Bone.Count;
        /// <summary>
        /// Share of the forearm's roll given to the upper-arm twist bones: 90 degrees of roll gives
        /// 36 degrees there.
        /// </summary>
        private const float UpperTwistShare = 0.4f;
        /// <summary>
        /// Depth, in mesh units, of the recessed walls round holes, of the inner lining and of the
        /// skull shell.
        /// </summary>
        private const float Wall = 0.011f;

        private readonly CharacterModel m_Model;
        private readonly AvatarConfig m_Cfg;
        private readonly Transform m_Root;
        private readonly Transform[] m_GameBones;
        private readonly Material m_Flesh;
        private readonly Material m_BoneMat;
        private readonly Material m_Tissue;

        /// <summary>
        /// Every GameObject this class creates for the live body; Destroy removes them.
        /// </summary>
        private readonly List<GameObject> m_Created = new List<GameObject>();
        /// <summary>
        /// The renderer bone palette, in this order: BoneCount game bones, then fingers, then
        /// twists, then face bones. Mesh bone indices refer to this order, and GameBone, WeightAt
        /// and BuildCorpse all rebuild the same layout.
        /// </summary>
        private readonly Transform[] m_Bones;
        private readonly Transform[] m_Fingers;
        private readonly int[] m_FingerHandBone;
        private readonly Transform[] m_Twists;
        /// <summary>
        /// Per game bone, where its twist bones start in m_Twists and how many there are. Readers
        /// take first through first+count-1, so twists for one bone must be listed consecutively in
        /// the model.
        /// </summary>
        private readonly int[] m_TwistFirst = new int[BoneCount];
        private readonly int[] m_TwistCount = new int[BoneCount];
        private readonly ArmRig[] m_Arms = new ArmRig[2];
        /// <summary>
        /// Five finger rigs per hand, left at 0 and right at 1, indexed by Finger value; entries
        /// stay null for fingers the model lacks.
        /// </summary>
        private readonly FingerRig[][] m_HandFingers = new[] { new FingerRig[5], new FingerRig[5] };
        /// <summary>
        /// Last held shape per hand, compared by reference in PoseHand so a new or released object
        /// resets the cached grip.
        /// </summary>
        private readonly GripShapes[] m_HeldShapes = new GripShapes[2];
        /// <summary>
        /// Round-robin index 0 to 4 of the finger whose contacts are re-solved on the next PoseHand
        /// call for that hand.
        /// </summary>
        private readonly int[] m_SolveTurn = new int[2];
        /// <summary>
        /// Collision radius per finger in metres, in Finger order from thumb to little.
        /// </summary>
        private static readonly float[] s_FingerRadius = { 0.0095f, 0.008f, 0.0082f, 0.0076f, 0.0068f };
        /// <summary>
        /// Easing rates per second, in Finger order; higher closes faster.
        /// </summary>
        private static readonly float[] s_FingerRate = { 18f, 24f, 20f, 17f, 14f };
        private static readonly int s_TouchMask = Layers.Mask(Layers.Default) | Layers.Mask(Layers.Gib) | Layers.Mask(Layers.Prop);
        /// <summary>
        /// m_Bind maps mesh space into each bone's space at bind time; m_BindWorld, its inverse,
        /// maps bone space back into mesh space and serves as each bone's rest frame.
        /// </summary>
        private readonly Matrix4x4[] m_Bind;
        private readonly Matrix4x4[] m_BindWorld;
        private readonly Part[] m_Parts;
        private readonly Transform[] m_Face;
        /// <summary>
        /// Last clamped face pose, kept so BuildCorpse can hand it to the corpse.
        /// </summary>
        private float m_Jaw, m_Lids, m_Brows, m_Mouth;
        /// <summary>
        /// Last state given to ApplyState; AddHole and ClearHoles rebuild with it.
        /// </summary>
        private DismemberState m_State;

        public bool HasFace => m_Face.Length > 0;
        public IReadOnlyList<SkinnedMeshRenderer> Renderers { get; }

        /// <summary>
        /// The second renderer, which is the head only when both a body and a head mesh were given.
        /// </summary>
        public SkinnedMeshRenderer HeadRenderer =>
            m_Parts.Length > 1 ? m_Parts[1].smr : null;

        /// <summary>The model this body is driven by.</summary>
        public CharacterModel Model => m_Model;

        /// <summary>Every finger joint, root to tip, in model order.</summary>
        public Transform[] FingerTransforms => m_Fingers;

        /// <summary>
        /// Upper bound on stored holes; AddHole refuses more.
        /// </summary>
        public const int MaxHoles = 6;
        public int HoleCount => m_Holes.Count;
        private readonly List<SkinHole> m_Holes = new List<SkinHole>();

        public SkinnedBody(CharacterModel model, AvatarConfig cfg, Transform root,
            Transform[] gameBones, Material flesh, Material bone, int layer,
            Material tissue = null)
        {
            m_Model = model;
            m_Cfg = cfg;
            m_Root = root;
            m_GameBones = gameBones;
            m_Flesh = flesh;
            m_BoneMat = bone;
            // Without a tissue material, vessel stubs use the flesh material.
            m_Tissue = tissue != null ? tissue : flesh;
            const int standard = BoneCount;

            // Palette size before face bones: standard bones, then one per finger entry, then one
            // per twist entry.
            int palette = standard + (model.fingers != null ? model.fingers.Length : 0)
                + (model.twists != null ? model.twists.Length : 0);
            m_Bones = new Transform[palette + (model.face != null ? model.face.Length : 0)];
            m_Face = new Transform[model.face != null ? model.face.Length : 0];
            for (int i = 0; i < m_Face.Length; i++)
            {
                var o = new GameObject(model.face[i].name).transform;
                // Face bones hang off the game head bone at their model offsets with identity
                // rotation; FacePose moves them later.
                o.SetParent(gameBones[(byte)Bone.Head], false);
                o.localPosition = model.face[i].localPosition;
                o.gameObject.layer = layer;
                m_Face[i] = o;
                m_Bones[palette + i] = o;
                m_Created.Add(o.gameObject);
            }
            m_Fingers = new Transform[model.fingers != null ? model.fingers.Length : 0];
            m_FingerHandBone = new int[m_Fingers.Length];
            m_Twists = new Transform[model.twists != null ? model.twists.Length : 0];
            // The first BoneCount palette slots are the game bones themselves, so the mesh follows
            // the same transforms the game moves.
            for (int i = 0; i < standard; i++) m_Bones[i] = gameBones[i];
            for (int i = 0; i < m_Twists.Length; i++)
            {
                var twist = model.twists[i];
                var o = new GameObject(twist.name).transform;
                // Twist bones start at identity under their game bone; UpdateTwist sets their
                // world rotation.
                o.SetParent(gameBones[(byte)twist.bone], false);
                o.gameObject.layer = layer;
                m_Twists[i] = o;
                m_Bones[standard + m_Fingers.Length + i] = o;
                // The first twist seen for a bone records its start index; every one raises that
                // bone's count.
                if (m_TwistCount[(byte)twist.bone]++ == 0) m_TwistFirst[(byte)twist.bone] = i;
                m_Created.Add(o.gameObject);
            }
            for (int i = 0; i < m_Fingers.Length; i++)
            {
                var finger = model.fingers[i];
                // A first segment hangs off the hand, and later segments hang off the previous
                // entry, so each finger's segments must follow each other root to tip in the
                // model.
                var parent = finger.segment <= 1
                    ? gameBones[finger.hand == Hand.Left ? (byte)Bone.HandL : (byte)Bone.HandR]
                    : m_Fingers[i - 1];
                var o = new GameObject(finger.name).transform;
                o.SetParent(parent, false);
                o.localPosition = finger.localPosition;
                o.localRotation = finger.localRotation;
                o.gameObject.layer = layer;
                m_Fingers[i] = o;
                m_Bones[standard + i] = o;
                m_FingerHandBone[i] = finger.hand == Hand.Left ? (byte)Bone.HandL : (byte)Bone.HandR;
                m_Created.Add(o.gameObject);
            }

            // The body mesh's bind poses serve for every palette lookup, including the head
            // part's.
            m_Bind = model.body.bindposes;
            m_BindWorld = new Matrix4x4[m_Bind.Length];
            // Inverting world-to-bone bind matrices gives each bone's rest frame in mesh space,
            // used to place cut planes and holes.
            for (int i = 0; i < m_Bind.Length; i++) m_BindWorld[i] = m_Bind[i].inverse;
            var parts = new List<Part>();
            var renderers = new List<SkinnedMeshRenderer>();
            var sources = new[]
            {
                ("Body", model.body, model.bodyMaterials, model.bodySkinSubmesh),
                ("Head", model.head, model.headMaterials, model.headSkinSubmesh)
            };
            foreach (var (name, mesh, materials, skinSubmesh) in sources)
            {
                if (mesh == null) continue;
                var go = new GameObject("Skinned" + name) { layer = layer };
                go.transform.SetParent(root, false);
                var smr = go.AddComponent<SkinnedMeshRenderer>();
                smr.sharedMesh = mesh;
                smr.bones = m_Bones;
                // Palette slot 0 is the root game bone.
                smr.rootBone = gameBones[0];
                smr.sharedMaterials = materials;
                smr.updateWhenOffscreen = false;
                // Fixed bounds large enough for any pose, so the body is never
                // culled while a limb is out of its rest place.
                smr.localBounds = new Bounds(Vector3.zero, new Vector3(2.4f, 2.6f, 2.4f));
                smr.quality = SkinQuality.Bone4;
                smr.shadowCastingMode = ShadowCastingMode.On;
                m_Created.Add(go);
                var part = new Part
                {
                    name = name, smr = smr, intact = mesh, mats = materials,
                    skinSub = skinSubmesh
                };
                // Decode runs before the part is stored, so slicing and measuring read from these
                // arrays and never from the renderer's current mesh.
                Decode(part);
                parts.Add(part);
                renderers.Add(smr);
            }
            m_Parts = parts.ToArray();
            Renderers = renderers;
            BuildFingerRigs();
            // Arm rigs need m_BindWorld and exist only with twist bones; one immediate UpdateTwist
            // poses the twist bones before the first frame.
            if (m_Twists.Length > 0)
            {
                m_Arms[0] = new ArmRig(this, Bone.UpperArmL, Bone.ForearmL, Bone.HandL, -1f);
                m_Arms[1] = new ArmRig(this, Bone.UpperArmR, Bone.ForearmR, Bone.HandR, 1f);
                UpdateTwist();
            }
        }

        /// <summary>
        /// Copies vertex data and per-submesh triangles from the intact mesh, then gives each
        /// vertex its dominant game bone.
        /// </summary>
        private void Decode(Part p)
        {
            var mesh = p.intact;
            p.pos = mesh.vertices;
            p.nrm = mesh.normals;
            p.uv = mesh.uv;
            p.bw = mesh.boneWeights;
            p.tris = new int[mesh.subMeshCount][];
            for (int s = 0; s < mesh.subMeshCount; s++) p.tris[s] = mesh.GetTriangles(s);
            // dom is sized by vertex count but filled per bone weight; entries without a weight
            // stay zero.
            p.dom = new int[p.pos.Length];
            for (int v = 0; v < p.bw.Length; v++) p.dom[v] = Dominant(in p.bw[v]);
        }

        /// <summary>The game bone carrying the most weight, after finger and
        /// twist influences are folded into the bone they belong to.</summary>
        private int Dominant(in BoneWeight w)
        {
            int b0 = GameBone(w.boneIndex0);
            int b1 = GameBone(w.boneIndex1);
            int b2 = GameBone(w.boneIndex2);
            int b3 = GameBone(w.boneIndex3);
            // Each slot's total adds every slot that folds to the same game bone. Example: 0.4 on
            // a left finger bone, 0.35 on HandL and 0.25 on ForearmL give s0 = s1 = 0.75 for HandL
            // and s2 = 0.25, so HandL wins; ties go to the earlier slot.
            float s0 = w.weight0 + (b1 == b0 ? w.weight1 : 0f) + (b2 == b0 ? w.weight2 : 0f) + (b3 == b0 ? w.weight3 : 0f);
            float s1 = w.weight1 + (b0 == b1 ? w.weight0 : 0f) + (b2 == b1 ? w.weight2 : 0f) + (b3 == b1 ? w.weight3 : 0f);
            float s2 = w.weight2 + (b0 == b2 ? w.weight0 : 0f) + (b1 == b2 ? w.weight1 : 0f) + (b3 == b2 ? w.weight3 : 0f);
            float s3 = w.weight3 + (b0 == b3 ? w.weight0 : 0f) + (b1 == b3 ? w.weight1 : 0f) + (b2 == b3 ? w.weight2 : 0f);
            int best = b0;
            float top = s0;
            if (s1 > top) { top = s1; best = b1; }
            if (s2 > top) { top = s2; best = b2; }
            if (s3 > top) best = b3;
            return best;
        }

        /// <summary>
        /// Folds a palette index back to a game bone: standard bones map to themselves, fingers to
        /// their hand, twists to the bone they sit on, and anything later, the face bones, to the
        /// head.
        /// </summary>
        private int GameBone(int boneIndex)
        {
            if (boneIndex < BoneCount) return boneIndex;
            boneIndex -= BoneCount;
            if (boneIndex < m_FingerHandBone.Length) return m_FingerHandBone[boneIndex];
            boneIndex -= m_FingerHandBone.Length;
            if (boneIndex < m_Twists.Length) return (byte)m_Model.twists[boneIndex].bone;
            return (byte)Bone.Head;
        }

        /// <summary>
        /// Clamps jaw and brows to [0,1] and lids and mouth to [-1,1], keeps them for BuildCorpse,
        /// and poses the face bones at once.
        /// </summary>
        public void SetFace(float jaw, float lids, float brows, float mouth = 0f)
        {
            m_Jaw = Mathf.Clamp01(jaw);
            m_Lids = Mathf.Clamp(lids, -1f, 1f);
            m_Brows = Mathf.Clamp01(brows);
            m_Mouth = Mathf.Clamp(mouth, -1f, 1f);
            FacePose.Apply(m_Face, m_Model.face, m_Jaw, m_Lids, m_Brows, m_Mouth);
        }

        /// <summary>Spreads the hand's roll about the forearm over the twist
        /// bones of the upper arm and forearm.</summary>
        public void UpdateTwist()
        {
            // With no twist bones there are no arm rigs, and the chest is needed as the reference
            // frame.
            if (m_Twists.Length == 0) return;
            var chest = m_GameBones[(byte)Bone.Chest];
            if (chest == null) return;
            Quaternion chestRot = chest.rotation;
            foreach (var arm in m_Arms)
            {
                if (arm == null) continue;
                var upper = m_GameBones[arm.upper];
                var fore = m_GameBones[arm.fore];
                var hand = m_GameBones[arm.hand];
                if (upper == null || fore == null || hand == null) continue;

                // Each bone's local Y is taken as its axis, so up gives the current direction of
                // upper arm and forearm.
                Vector3 upperDir = upper.up;
                Vector3 foreDir = fore.up;
                // The upper arm's rest rotation is a pure swing from refDir to its current
                // chest-local direction, applied to the bind pose. It therefore carries no roll of
                // its own, and any roll shows up as twist.
                Vector3 localDir = Quaternion.Inverse(chestRot) * upperDir;
                Quaternion upperRest = chestRot * Quaternion.FromToRotation(arm.refDir, localDir)
                    * arm.toRef * arm.relUpper;
                // The forearm's rest frame follows that upper frame, then swings onto the actual
                // forearm axis so only roll about that axis stays.
                Quaternion foreRest = upperRest * arm.relFore;
                Quaternion foreAligned = Quaternion.FromToRotation(foreRest * Vector3.up, foreDir) * foreRest;
                // The hand's frame, mapped back to forearm orientation and swung onto the forearm
                // axis; its forward vector against foreAligned's, measured about the axis, is the
                // roll to spread.
                Quaternion handRef = hand.rotation * arm.relHand;
                Quaternion handAligned = Quaternion.FromToRotation(handRef * Vector3.up, foreDir) * handRef;
                float foreTwist = Vector3.SignedAngle(foreAligned * Vector3.forward,
                    handAligned * Vector3.forward, foreDir);
                // The upper arm takes 40% of the roll; the remainder is added by the forearm's own
                // twist bones.
                float upperTwist = foreTwist * UpperTwistShare;
                float bend = Vector3.Angle(upperDir, foreDir);
                // Below about 6 degrees of elbow bend the hinge axis is unreliable, so the hinge
                // term is dropped and its memory cleared.
                if (bend > 6f)
                {
                    // The elbow hinge axis seen from the rest frame and compared with hinge0 about
                    // local up tells how far the upper arm has rolled as a hinge.
                    Vector3 hinge = Quaternion.Inverse(upperRest) * Vector3.Cross(upperDir, foreDir).normalized;
                    float hingeAngle = Vector3.SignedAngle(arm.hinge0,
                        Vector3.ProjectOnPlane(hinge, Vector3.up), Vector3.up);
                    // Unwrap keeps this angle on the side of the previous answer, so a hinge
                    // turning past 180 degrees does not jump by 360.
                    arm.prevHinge = Unwrap(hingeAngle, upperTwist, arm.prevHinge);
                    // The hinge roll fades in as the bend goes from 8 to 32 degrees (smoothstep),
                    // so a nearly straight arm takes none and a bent one takes all.
                    upperTwist += Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(8f, 32f, bend)) * arm.prevHinge;
                }
                else
                {
                    arm.prevHinge = 0f;
                }
                // prevFore stores the forearm's roll relative to upperTwist. Example with no bend:
                // foreTwist 90 gives upperTwist 36, so prevFore is 54.
                arm.prevFore = Unwrap(foreTwist, upperTwist, arm.prevFore);

                // Each upper-arm twist bone turns by upperTwist times its model fraction t, from
                // rest at t = 0 to the full share at t = 1.
                int first = m_TwistFirst[arm.upper];
                int count = m_TwistCount[arm.upper];
                for (int i = 0; i < count; i++)
                    m_Twists[first + i].rotation = upperRest
                        * Quaternion.AngleAxis(upperTwist * m_Model.twists[first + i].t, Vector3.up);
                // Forearm twist bones start from upperTwist and add the relative roll by t.
                // Example: upperTwist 36 and prevFore 54 at t = 0.5 give 63, and at t = 1 the full
                // 90.
                first = m_TwistFirst[arm.fore];
                count = m_TwistCount[arm.fore];
                for (int i = 0; i < count; i++)
                    m_Twists[first + i].rotation = foreAligned
                        * Quaternion.AngleAxis(upperTwist + arm.prevFore * m_Model.twists[first + i].t, Vector3.up);
            }
        }

        /// <summary>Angle from <paramref name="from"/> to <paramref name="target"/>,
        /// taking the long way round when that stays closer to the previous
        /// answer and within 215 degrees.</summary>
        private static float Unwrap(float target, float from, float previous)
        {
            // delta is the short-way angle in (-180, 180]; other is the same direction the long
            // way round.
            float delta = Mathf.DeltaAngle(from, target);
            float other = delta > 0f ? delta - 360f : delta + 360f;
            // Example: from 0, target -170 and previous 175 give delta -170 and other 190; 190 is
            // 15 from previous against 345, and within 215, so 190 is returned and the twist keeps
            // going rather than flipping.
            if (Mathf.Abs(other - previous) < Mathf.Abs(delta - previous) && Mathf.Abs(other) <= 215f)
                return other;
            return delta;
        }

        /// <summary>
        /// Picks the twist bone nearest a point along a bone, or null when the bone has none.
        /// </summary>
        public Transform TwistBoneAt(Bone bone, Vector3 boneLocal)
        {
            int count = m_TwistCount[(byte)bone];
            if (count == 0) return null;
            // The point's height along the bone as a fraction, scaled over the twist bones and
            // rounded. Example: three twist bones and a point at 0.7 of the length give f = 1.4,
            // so the second one.
            float f = Mathf.Clamp01(boneLocal.y / m_Cfg.BoneLength(bone)) * (count - 1);
            return m_Twists[m_TwistFirst[(byte)bone] + Mathf.Clamp(Mathf.RoundToInt(f), 0, count - 1)];
        }

        /// <summary>
        /// Weights a bind-space point between the two twist bones either side of its height, so new
        /// geometry turns with the limb like the skin around it.
        /// </summary>
        private BoneWeight WeightAt(int bone, Vector3 bindPos)
        {
            int count = bone < BoneCount ? m_TwistCount[bone] : 0;
            if (count == 0) return new BoneWeight { boneIndex0 = bone, weight0 = 1f };
            // The point is moved into the bone's bind space, where Y runs along the bone.
            float f = Mathf.Clamp01(m_Bind[bone].MultiplyPoint3x4(bindPos).y
                / m_Cfg.BoneLength((Bone)bone)) * (count - 1);
            // Capping lo at count - 2 keeps lo + 1 in range when the point is at or beyond the
            // bone's end, where t then becomes 1.
            int lo = Mathf.Min((int)f, count - 2);
            float t = f - lo;
            int index = BoneCount + m_Fingers.Length + m_TwistFirst[bone] + lo;
            // The heavier bone goes in slot 0. Example with three twist bones at 0.75 of the
            // length: f = 1.5, lo = 1 and t = 0.5, which falls in the second branch with an even
            // split.
            if (t < 0.5f)
                return new BoneWeight { boneIndex0 = index, weight0 = 1f - t, boneIndex1 = index + 1, weight1 = t };
            return new BoneWeight { boneIndex0 = index + 1, weight0 = t, boneIndex1 = index, weight1 = 1f - t };
        }

        /// <summary>New vertices are bound wholly to one game bone; where that
        /// bone has twist bones, they ride those instead.</summary>
        private void Retwist(Build b)
        {
            // Without twist bones there is nothing to spread over.
            if (m_Twists.Length == 0) return;
            for (int i = 0; i < b.bw.Count; i++)
            {
                var w = b.bw[i];
                // Rebinds any vertex held wholly by a standard bone with twist bones, which covers
                // crossings and cap geometry from Build.Add and also source vertices weighted
                // fully to such a bone.
                if (w.boneIndex0 < BoneCount && w.weight0 >= 0.999f && m_TwistCount[w.boneIndex0] > 0)
                    b.bw[i] = WeightAt(w.boneIndex0, b.pos[i]);
            }
        }

        /// <summary>
        /// Destroy defers removal in play mode; outside it the object must go at once.
        /// </summary>
        private static void Free(Object o)
        {
            if (o == null) return;
            if (Application.isPlaying) Object.Destroy(o);
            else Object.DestroyImmediate(o);
        }

        /// <summary>
        /// Frees generated meshes, then the created objects.
        /// </summary>
        public void Destroy()
        {
            foreach (var p in m_Parts)
                if (p.generated != null) Free(p.generated);
            foreach (var go in m_Created)
                if (go != null) Object.Destroy(go);
        }

        /// <summary>
        /// Groups the model's finger entries by hand and finger, sorts each group by segment, and
        /// stores one rig per present finger.
        /// </summary>
        private void BuildFingerRigs()
        {
            if (m_Model.fingers == null) return;
            var perHand = new List<int>[2, 5];
            for (int i = 0; i < m_Model.fingers.Length; i++)
            {
                var finger = m_Model.fingers[i];
                // Entries whose finger value lies outside thumb to little are ignored.
                if (finger.finger < 0 || finger.finger > (int)Finger.Little) continue;
                int h = finger.hand == Hand.Left ? 0 : 1;
                (perHand[h, finger.finger] ?? (perHand[h, finger.finger] = new List<int>())).Add(i);
            }
            for (int h = 0; h < 2; h++)
                for (int f = 0; f < 5; f++)
                {
                    var list = perHand[h, f];
                    if (list == null || list.Count == 0) continue;
                    // Sorting by segment puts joints root to tip whatever the model's listing
                    // order.
                    list.Sort((x, y) =>
                        m_Model.fingers[x].segment.CompareTo(m_Model.fingers[y].segment));
                    // Putting the last joint's offset into its own frame gives the length and
                    // direction of the segment before it, reused to estimate the last one. A
                    // single segment has no such offset, so its tip is 2 cm along Y.
                    var last = m_Model.fingers[list[list.Count - 1]];
                    // The tip sits at 80% of the last segment's length past its joint.
                    var tip = list.Count > 1
                        ? Quaternion.Inverse(last.localRotation) * last.localPosition * 0.8f
                        : new Vector3(0, 0.02f, 0);
                    m_HandFingers[h][f] = new FingerRig
                    {
                        joints = list.ToArray(), tip = tip, radius = s_FingerRadius[f]
                    };
                }
        }

        /// <summary>
        /// Sets each joint to its model rotation turned about local X by curl times the joint's
        /// maxCurl: 0 is the model pose, 1 full curl, and values above 1, which CloseOn can try, go
        /// further.
        /// </summary>
        private void Curl(FingerRig r, float curl)
        {
            foreach (int i in r.joints)
            {
                var f = m_Model.fingers[i];
                m_Fingers[i].localRotation =
                    f.localRotation * Quaternion.AngleAxis(curl * f.maxCurl, Vector3.right);
            }
        }

        /// <summary>Index fingertip and knuckle in world space, and the
        /// direction of the straight finger as seen from the knuckle's parent.</summary>
        public bool IndexFinger(Hand hand, out Vector3 tip, out Vector3 knuckle, out Vector3 along)
        {
            // Outputs default to zero and the method returns false when the hand lacks an index
            // rig or its transforms are missing.
            tip = knuckle = along = default;
            var rig = m_HandFingers[hand == Hand.Left ? 0 : 1][(int)Finger.Index];
            if (rig == null || rig.joints.Length == 0) return false;
            var root = m_Fingers[rig.joints[0]];
            var tipBone = m_Fingers[rig.joints[rig.joints.Length - 1]];
            if (root == null || tipBone == null || root.parent == null) return false;
            tip = tipBone.TransformPoint(rig.tip);
            knuckle = root.position;
            // The rest-pose finger, built from the model's local joint offsets.
            Vector3 p = Vector3.zero;
            // Chaining each joint's local offset and rotation from the knuckle's parent gives the
            // straight finger's tip in that parent's space.
            Quaternion r = Quaternion.identity;
            for (int i = 0; i < rig.joints.Length; i++)
            {
                var f = m_Model.fingers[rig.joints[i]];
                p += r * f.localPosition;
                r *= f.localRotation;
            }
            // The shaft runs from the first joint's own offset to the rest tip, then turns into
            // world space through the knuckle's parent, so the result ignores the current curl.
            var shaft = p + r * rig.tip - m_Model.fingers[rig.joints[0]].localPosition;
            if (shaft.sqrMagnitude < 1e-8f) return false;
            shaft = root.parent.TransformDirection(shaft);
            along = shaft.normalized;
            return true;
        }

        /// <summary>
        /// Sets curls at once without easing; PoseHand then eases from these values.
        /// </summary>
        public void SetCurl(Hand hand, float thumb, float index, float rest)
        {
            var rigs = m_HandFingers[hand == Hand.Left ? 0 : 1];
            for (int i = 0; i < 5; i++)
                if (rigs[i] != null) { rigs[i].curl = i == (int)Finger.Index ? index : i == (int)Finger.Thumb ? thumb : rest; Curl(rigs[i], rigs[i].curl); }
        }

        /// <summary>Eases each finger toward its curl. While holding, each
        /// finger closes until it meets the held shape; otherwise a finger stops
        /// at the first thing it would touch and curls around nearby surfaces.
        /// One finger per hand is re-solved per call.</summary>
        public void PoseHand(Hand hand, float thumb, float index, float rest,
            bool holding, GripShapes held, float dt, bool physics)
        {
            // Finger caches are per hand: index 0 left, 1 right.
            int h = hand == Hand.Left ? 0 : 1;
            var rigs = m_HandFingers[h];
            // A different held shape, including release to null, clears every finger's cached grip
            // and contact limit.
            if (!ReferenceEquals(held, m_HeldShapes[h]))
            {
                m_HeldShapes[h] = held;
                foreach (var r in rigs)
                    if (r != null) { r.held = -1; r.limit = 1; }
            }
            // The turn counter advances before use, so with five fingers each one is re-solved
            // every fifth call for that hand.
            int turn = m_SolveTurn[h] = (m_SolveTurn[h] + 1) % 5;
            var wrist = m_GameBones[hand == Hand.Left ? (byte)Bone.HandL : (byte)Bone.HandR];
            // One wrist sphere of 12 cm radius decides whether contact curls are worth solving at
            // all.
            bool touching = physics && !holding && wrist != null
                && Physics.CheckSphere(wrist.position, 0.12f, s_TouchMask, QueryTriggerInteraction.Ignore);
            for (int f = 0; f < 5; f++)
            {
                var r = rigs[f];
                if (r == null) continue;
                // The little finger closes 5% more than the rest, capped at 1.
                float target = f == (int)Finger.Index ? index
                    : f == (int)Finger.Thumb ? thumb
                    : f == (int)Finger.Little ? Mathf.Min(1f, rest * 1.05f) : rest;
                // Solving needs physics and at least two joints, since Touching builds capsules
                // from the last two.
                if (physics && r.joints.Length >= 2)
                {
                    if (holding && held != null)
                    {
                        // The grip on a held shape is solved when first needed and then only on
                        // this finger's turn, so a held object costs one finger's search per call.
                        if (r.held < 0 || f == turn) r.held = CloseOn(r, held, target);
                        target = r.held;
                    }
                    else if (!holding)
                    {
                        // Only the finger whose turn it is re-queries physics; the others reuse
                        // their last limit and reach.
                        if (f == turn)
                        {
                            r.limit = WorldLimit(r, target);
                            r.reach = touching ? ContactCurl(r, target) : 0f;
                        }
                        // A nearby surface can pull the finger in up to reach, but it never passes
                        // limit. Example: target 0.3, reach 0.55 and limit 0.5 give 0.5.
                        target = Mathf.Min(Mathf.Max(target, r.reach), r.limit);
                    }
                }
                // Frame-rate independent easing. Example: the index rate 24 at dt 1/60 closes
                // about 33% of the remaining gap; a negative dt is treated as zero. The solvers
                // above moved the joints, so Curl puts them back to the eased value.
                r.curl = Mathf.Lerp(r.curl, target, 1f - Mathf.Exp(-s_FingerRate[f] * Mathf.Max(0f, dt)));
                Curl(r, r.curl);
            }
        }

        /// <summary>The curl at which the finger rests on the held shape: from
        /// a grip that penetrates it backs off to the first clear curl, from a
        /// clear grip it closes to the first penetrating one, then refines.</summary>
        private float CloseOn(FingerRig r, GripShapes held, float grip)
        {
            // A penetrating start steps open by 0.07 down to 0; if even the open finger
            // penetrates, the requested grip is kept.
            if (Clearance(r, held, grip) < 0f)
            {
                float inside = grip;
                // c is clamped to 0 so the open pose is tested once before stopping.
                for (float c = grip - 0.07f; c > -0.07f; c -= 0.07f)
                {
                    c = Mathf.Max(c, 0f);
                    if (Clearance(r, held, c) >= 0f) return Refine(r, held, c, inside);
                    inside = c;
                    if (c <= 0f) break;
                }
                // The whole range penetrates, so there is no clear curl to settle on.
                return grip;
            }
            // A clear start steps closed by 0.07 up to 1.1. Example: grip 0.5 clear at 0.57 and
            // 0.64 but penetrating at 0.71 refines between 0.64 and 0.71.
            float free = grip;
            for (float c = grip + 0.07f; c <= 1.1f; c += 0.07f)
            {
                if (Clearance(r, held, c) < 0f) return Refine(r, held, free, c);
                free = c;
            }
            // Nothing up to 1.1 reaches the shape, so the requested grip stands.
            return grip;
        }

        /// <summary>Three halvings of the [free, inside] interval; returns the
        /// clear end.</summary>
        private float Refine(FingerRig r, GripShapes held, float free, float inside)
        {
            // Three halvings leave an interval of one eighth of the 0.07 step, about 0.009, and
            // the clear end is returned so the finger rests on the surface rather than in it.
            for (int i = 0; i < 3; i++)
            {
                float mid = (free + inside) * 0.5f;
                if (Clearance(r, held, mid) < 0f) inside = mid; else free = mid;
            }
            return free;
        }

        /// <summary>Distance of the last finger segment from the held shape at
        /// the given curl, less part of the finger's radius.</summary>
        private float Clearance(FingerRig r, GripShapes held, float curl)
        {
            // Leaves the finger posed at the tested curl; PoseHand restores it afterwards.
            Curl(r, curl);
            int last = r.joints.Length - 1;
            var o = m_Fingers[r.joints[last]].position;
            var tip = m_Fingers[r.joints[last]].TransformPoint(r.tip);
            // Tests both the middle of the last segment and its tip, and subtracts 60% of the
            // radius so a slight overlap still counts as clear.
            return Mathf.Min(held.Distance(held.ToLocal((o + tip) * 0.5f)),
                             held.Distance(held.ToLocal(tip))) - r.radius * 0.6f;
        }

        /// <summary>The largest curl up to the target that touches nothing, or
        /// 1 when the target is clear or the open finger already touches.</summary>
        private float WorldLimit(FingerRig r, float target)
        {
            // Below 0.08 the curl is too small to matter, and a clear target needs no limit.
            if (target < 0.08f || !Touching(r, target)) return 1f;
            // If even the open finger touches, no clear curl exists, so the finger is left
            // unlimited.
            if (Touching(r, 0)) return 1f;
            float open = 0, limit = target;
            // Three bisections between 0 and target. Example: target 0.8 tests 0.4 clear, 0.6
            // touching and 0.5 clear, giving 0.5.
            for (int step = 0; step < 3; step++)
            {
                float curl = (open + limit) * 0.5f;
                if (Touching(r, curl)) limit = curl; else open = curl;
            }
            return open;
        }

        /// <summary>For a finger clear at its relaxed curl, the curl just short
        /// of where closing further would touch something; 0 when nothing is
        /// within reach.</summary>
        private float ContactCurl(FingerRig r, float from)
        {
            // A finger already touching at its relaxed curl gets no extra reach.
            if (Touching(r, from)) return 0f;
            float below = from;
            // Steps of 0.14 search at most 0.6 beyond the relaxed curl and never past 1.
            for (float c = from + 0.14f; c <= Mathf.Min(1f, from + 0.6f); c += 0.14f)
            {
                if (Touching(r, c))
                {
                    float lo = below, hi = c;
                    // Two halvings of the bracketing step, returning the clear end. Example from
                    // 0.2: 0.34 clear and 0.48 touching test 0.41, then 0.375 or 0.445.
                    for (int i = 0; i < 2; i++)
                    {
                        float mid = (lo + hi) * 0.5f;
                        if (Touching(r, mid)) hi = mid; else lo = mid;
                    }
                    return lo;
                }
                below = c;
            }
            return 0f;
        }

        /// <summary>
        /// Poses the finger at the curl and tests capsules along the last two segments, ignoring
        /// triggers; the finger keeps that pose.
        /// </summary>
        private bool Touching(FingerRig r, float curl)
        {
            Curl(r, curl);
            var last = m_Fingers[r.joints[r.joints.Length - 1]];
            var prev = m_Fingers[r.joints[r.joints.Length - 2]];
            var a = prev.position;
            var b = last.position;
            var c = last.TransformPoint(r.tip);
            return Physics.CheckCapsule(a, b, r.radius, s_TouchMask, QueryTriggerInteraction.Ignore)
                || Physics.CheckCapsule(b, c, r.radius, s_TouchMask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>The cut plane in mesh space: point and normal, plus the
        /// cut bone's origin and axis.</summary>
        private void PlaneOf(in LimbCut cut, out Vector3 point, out Vector3 normal,
            out Vector3 axisPoint, out Vector3 axisDir)
        {
            var bone = m_BindWorld[(byte)cut.Bone];
            // cut.T is a fraction of the bone's length along its local Y, so 0.5 puts the plane
            // halfway down the bone, in mesh space.
            float height = cut.T * m_Cfg.BoneLength(cut.Bone);
            point = bone.MultiplyPoint3x4(new Vector3(0, height, 0));
            normal = bone.MultiplyVector(cut.Normal).normalized;
            axisPoint = bone.MultiplyPoint3x4(Vector3.zero);
            axisDir = bone.MultiplyVector(Vector3.up).normalized;
        }

        /// <summary>Whether a bone lies further down the same limb chain than
        /// the cut bone.</summary>
        private static bool IsDistalBone(int bone, Bone cutBone)
        {
            // Both bones must be in the same limb chain and the tested one later in it, so a cut
            // on the forearm makes the hand distal but not the other arm.
            var chain = LimbChains.ChainOf(cutBone);
            return LimbChains.ChainOf((Bone)(byte)bone) == chain
                && LimbChains.Order((Bone)(byte)bone) > LimbChains.Order(cutBone);
        }

        /// <summary>Splits one part at a limb cut: a vertex is distal when its
        /// dominant bone lies below the cut bone, or is the cut bone itself and
        /// lies beyond the plane.</summary>
        private void SlicePart(Part src,
            Vector3[] posIn, Vector3[] nrmIn, Vector2[] uvIn, BoneWeight[] bwIn,
            int[] domIn, int[][] trisIn, in LimbCut cut, bool keepDistal, Build b,
            List<Segment> segments)
        {
            PlaneOf(in cut, out var point, out var normal,
                out var axisPoint, out var axisDir);
            var cutBone = cut.Bone;
            int n = posIn.Length;
            var side = new float[n];
            var distal = new bool[n];
            for (int i = 0; i < n; i++)
            {
                // Positive side means beyond the plane along its normal.
                side[i] = Vector3.Dot(normal, posIn[i] - point);
                int dom = domIn[i];
                // Vertices of bones further down the chain go with the distal piece wherever they
                // lie; only the cut bone's own vertices are decided by the plane.
                distal[i] = IsDistalBone(dom, cutBone)
                    || (dom == (byte)cutBone && side[i] > 0f);
            }
            SliceCore(posIn, nrmIn, uvIn, bwIn, domIn, trisIn,
                side, distal, keepDistal, (byte)cutBone, b, segments);
        }

        /// <summary>Keeps the triangles of one side. Triangles wholly on one
        /// side stay or go whole; a mixed triangle whose classification agrees
        /// with the plane is clipped, one that disagrees goes with its
        /// majority.</summary>
        private static void SliceCore(Vector3[] posIn, Vector3[] nrmIn,
            Vector2[] uvIn, BoneWeight[] bwIn, int[] domIn, int[][] trisIn,
            float[] side, bool[] distal, bool keepDistal, int capBone, Build b,
            List<Segment> segments)
        {
            // A temporary part wraps the input arrays so Build.Copy and ClipTriangle can read
            // them.
            var src = new Part { pos = posIn, nrm = nrmIn, uv = uvIn, bw = bwIn, dom = domIn };
            for (int sub = 0; sub < trisIn.Length; sub++)
                {
                    int[] tri = trisIn[sub];
                    for (int t = 0; t + 2 < tri.Length; t += 3)
                    {
                        int i0 = tri[t];
                        int i1 = tri[t + 1];
                        int i2 = tri[t + 2];
                        int distalCount = (distal[i0] ? 1 : 0) + (distal[i1] ? 1 : 0)
                            + (distal[i2] ? 1 : 0);

                        // Triangles wholly on one side go whole, to the kept side or nowhere.
                        if (distalCount == 0 || distalCount == 3)
                        {
                            if ((distalCount == 3) == keepDistal)
                            {
                                b.tris[sub].Add(b.Copy(src, i0));
                                b.tris[sub].Add(b.Copy(src, i1));
                                b.tris[sub].Add(b.Copy(src, i2));
                            }
                            continue;
                        }

                        // Clipping is only correct where the bone classification matches the plane
                        // side for all three vertices; a triangle where a distal bone's vertex
                        // lies on the proximal side, or the reverse, is moved whole instead.
                        if (!(distal[i0] == (side[i0] > 0f)
                            && distal[i1] == (side[i1] > 0f)
                            && distal[i2] == (side[i2] > 0f)))
                        {
                            // Such a triangle goes with the side holding two or more of its
                            // vertices.
                            if ((distalCount >= 2) == keepDistal)
                            {
                                b.tris[sub].Add(b.Copy(src, i0));
                                b.tris[sub].Add(b.Copy(src, i1));
                                b.tris[sub].Add(b.Copy(src, i2));
                            }
                            continue;
                        }

                        // With keepDistal the positive side is kept, which matches since every
                        // vertex here is distal exactly when it lies beyond the plane.
                        ClipTriangle(src, i0, i1, i2, side, keepDistal, capBone, sub, b, segments);
                    }
                }
        }

        /// <summary>Keeps one half of a triangle, inserting edge crossings in
        /// the original order. Crossings are shared per edge and bound to the
        /// given bone.</summary>
        private static void ClipTriangle(Part p, int i0, int i1, int i2, float[] side,
            bool keepPositive, int bone, int sub, Build b, List<Segment> segments)
        {
            // Walks the three edges in order, emitting kept corners and edge crossings, which
            // gives a polygon of three or four vertices in the original winding.
            int[] ids = { i0, i1, i2 };
            var poly = new List<int>(4);
            var cuts = new List<int>(2);
            for (int k = 0; k < 3; k++)
            {
                int a = ids[k];
                int c = ids[(k + 1) % 3];
                // A vertex exactly on the plane counts as the negative side.
                bool aIn = keepPositive ? side[a] > 0f : side[a] <= 0f;
                bool cIn = keepPositive ? side[c] > 0f : side[c] <= 0f;
                if (aIn) poly.Add(b.Copy(p, a));
                if (aIn == cIn) continue;

                // The key orders the two indices, so both triangles sharing the edge find the same
                // crossing.
                long key = a < c ? ((long)a << 32) | (uint)c : ((long)c << 32) | (uint)a;
                if (!b.edgeVerts.TryGetValue(key, out int cross))
                {
                    // u is how far along the edge the plane lies. Example: sides 0.02 and -0.06
                    // give u = 0.25.
                    float u = side[a] / (side[a] - side[c]);
                    Vector3 pos = Vector3.Lerp(p.pos[a], p.pos[c], u);
                    Vector3 nrm = Vector3.Lerp(p.nrm[a], p.nrm[c], u).normalized;
                    Vector2 uv = Vector2.Lerp(
                        p.uv.Length > a ? p.uv[a] : Vector2.zero,
                        p.uv.Length > c ? p.uv[c] : Vector2.zero, u);
                    // The crossing is bound wholly to the cut bone, so the rim follows it.
                    cross = b.Add(pos, nrm, uv, bone);
                    b.edgeVerts[key] = cross;
                }
                poly.Add(cross);
                cuts.Add(cross);
            }
            // Fans the kept polygon into one or two triangles.
            for (int k = 1; k + 1 < poly.Count; k++)
            {
                b.tris[sub].Add(poly[0]);
                b.tris[sub].Add(poly[k]);
                b.tris[sub].Add(poly[k + 1]);
            }
            // A straddling triangle has two crossings, and the edge between them is a piece of the
            // rim.
            if (cuts.Count == 2)
                segments.Add(new Segment { a = b.pos[cuts[0]], b = b.pos[cuts[1]] });
        }

        /// <summary>Joins clipped-boundary segments into closed loops by
        /// shared (quantised) endpoint.</summary>
        private static List<List<Vector3>> Loops(List<Segment> segments)
        {
            // Quantises to 1/4000 of a mesh unit, so endpoints meeting in position but not by
            // index, such as those collected from both parts, still join.
            long Key(Vector3 q) =>
                Mathf.RoundToInt(q.x * 4000f) * 73856093L
                ^ Mathf.RoundToInt(q.y * 4000f) * 19349663L
                ^ Mathf.RoundToInt(q.z * 4000f) * 83492791L;

            var adj = new Dictionary<long, List<int>>();
            var pos = new Dictionary<long, Vector3>();
            for (int i = 0; i < segments.Count; i++)
            {
                long ka = Key(segments[i].a), kb = Key(segments[i].b);
                // Segments whose ends fall in one cell give no direction and are skipped.
                if (ka == kb) continue;
                pos[ka] = segments[i].a;
                pos[kb] = segments[i].b;
                if (!adj.TryGetValue(ka, out var la)) adj[ka] = la = new List<int>();
                if (!adj.TryGetValue(kb, out var lb)) adj[kb] = lb = new List<int>();
                la.Add(i);
                lb.Add(i);
            }
            var used = new bool[segments.Count];
            var result = new List<List<Vector3>>();
            // Each unused segment starts a new loop that follows any unused segment at the current
            // end, until it returns to the start, reaches a dead end or hits 4096 steps.
            for (int s = 0; s < segments.Count; s++)
            {
                if (used[s]) continue;
                var loop = new List<Vector3>();
                long start = Key(segments[s].a), cur = Key(segments[s].b);
                used[s] = true;
                loop.Add(segments[s].a);
                int guard = 0;
                while (cur != start && guard++ < 4096)
                {
                    loop.Add(pos[cur]);
                    int next = -1;
                    foreach (int seg in adj[cur])
                        if (!used[seg]) { next = seg; break; }
                    if (next < 0) break;
                    used[next] = true;
                    long ka = Key(segments[next].a);
                    cur = ka == cur ? Key(segments[next].b) : ka;
                }
                // Fewer than three points cannot bound an area; open chains with three or more are
                // kept too.
                if (loop.Count >= 3) result.Add(loop);
            }
            return result;
        }

        /// <summary>Bone cross-sections shown in a stump of the given bone:
        /// radius and offset in the bone's XZ plane.</summary>
        private static (float radius, Vector2 offset)[] BoneSections(Bone b)
        {
            // Radii and offsets in metres in the bone's XZ plane, where offset.y is the Z
            // coordinate; a default single 1 cm section covers other bones.
            switch (b)
            {
                case Bone.UpperArmL:
                case Bone.UpperArmR:
                    return new[] { (0.0115f, new Vector2(0f, -0.004f)) };
                case Bone.ForearmL:
                case Bone.ForearmR:
                    return new[]
                    {
                        (0.0075f, new Vector2(0.002f, 0.011f)),
                        (0.0068f, new Vector2(-0.002f, -0.011f))
                    };
                case Bone.ThighL:
                case Bone.ThighR:
                    return new[] { (0.0135f, new Vector2(0f, -0.006f)) };
                case Bone.ShinL:
                case Bone.ShinR:
                    return new[]
                    {
                        (0.0125f, new Vector2(0f, 0.012f)),
                        (0.0055f, new Vector2(0.022f, -0.006f))
                    };
                case Bone.Neck:
                    return new[] { (0.012f, new Vector2(0f, -0.022f)) };
                case Bone.Pelvis:
                case Bone.Chest:
                    return new[] { (0.023f, new Vector2(0f, -0.085f)) };
                default:
                    return new[] { (0.01f, Vector2.zero) };
            }
        }

        /// <summary>Cap rings from the rim inward: (fraction toward the
        /// centre, lift, roughness).</summary>
        private static readonly (float t, float lift, float rough)[] s_CapRings =
        {
            (0.00f, 0.0f, 0.0f), (0.07f, 0.035f, 0.010f),
            (0.20f, 0.075f, 0.05f),
            (0.45f, 0.10f, 0.07f), (0.72f, 0.07f, 0.06f),
            (0.90f, 0.03f, 0.03f)
        };

        /// <summary>
        /// Closes a limb cut. The seed comes from the cut's fields, so the same cut gives the same
        /// cap on every rebuild.
        /// </summary>
        private void AddCap(Build b, List<List<Vector3>> loops, in LimbCut cut,
            bool facingDistal, int subs)
        {
            PlaneOf(in cut, out var point, out var normal, out var axisPoint, out var axisDir);
            // The cut bone serves both as the binding for new vertices and as the anatomy that
            // picks bone sections and vessels.
            AddCapAt(b, loops, point, normal, axisPoint, axisDir,
                (byte)cut.Bone, cut.Bone, facingDistal, subs, cut.boneCode * 7919 + cut.t * 31);
        }

        /// <summary>Closes each cut loop with a flesh cap. Loops are taken
        /// largest first; tiny ones and ones nested in an earlier cap are
        /// skipped. The first cap also gets bone ends, torn strands and
        /// vessel stubs.</summary>
        private void AddCapAt(Build b, List<List<Vector3>> loops, Vector3 point,
            Vector3 normal, Vector3 axisPoint, Vector3 axisDir, int bone,
            Bone anatomy, bool facingDistal, int subs, int seed)
        {
            // facingDistal points the cap along the plane normal, away from the body, for a stump;
            // a severed piece's cap faces back toward the body.
            var capN = facingDistal ? normal : -normal;
            var rig = m_BindWorld[(byte)anatomy];
            // Where the bone axis crosses the cut plane; an axis almost parallel to the plane
            // falls back to the plane point.
            float denom = Vector3.Dot(axisDir, normal);
            var axisOnPlane = Mathf.Abs(denom) > 1e-4f
                ? axisPoint + axisDir * (Vector3.Dot(point - axisPoint, normal) / denom)
                : point;
            int fleshSub = subs;
            int boneSub = subs + 1;

            // Largest loop first, so the main cross-section gets the bone and vessel detail.
            loops.Sort((x, y) => Area(y, normal).CompareTo(Area(x, normal)));
            var placed = new List<(Vector3 center, float radius)>();
            float largest = loops.Count > 0 ? Area(loops[0], normal) : 0f;
            foreach (var loop in loops)
            {
                // Loops under 5% of the largest area are skipped as slivers.
                if (Area(loop, normal) < largest * 0.05f) continue;
                Vector3 centroid = Vector3.zero;
                foreach (var q in loop) centroid += q;
                centroid /= loop.Count;
                float rad = 0f;
                foreach (var q in loop) rad += (q - centroid).magnitude;
                rad /= loop.Count;
                bool nested = false;
                // A loop whose centre is within 80% of an earlier cap's mean radius lies inside it
                // and would double the cap.
                foreach (var (c, r) in placed)
                    if ((centroid - c).magnitude < r * 0.8f) nested = true;
                if (nested) continue;

                placed.Add((centroid, rad));
                // The bone axis is used as the centre only when it lies well inside the loop,
                // within 60% of its mean radius; otherwise the loop centroid is.
                var center = (axisOnPlane - centroid).magnitude < rad * 0.6f ? axisOnPlane : centroid;
                // Each loop gets its own seed, so the stump and piece caps of one cut differ.
                var rng = new System.Random(seed + (facingDistal ? 17 : 0) + placed.Count * 101);
                FleshCap(b, fleshSub, loop, center, capN, rad, bone, rng);
                // Only the first, largest cap gets bone ends, strands and vessels.
                if (placed.Count != 1) continue;

                int section = 0;
                foreach (var (boneRadius, offset) in BoneSections(anatomy))
                {
                    // Each bone section is placed by its offset in the rest frame, then slid along
                    // the bone axis onto the cut plane.
                    var at = ProjectOnPlane(center + rig.MultiplyVector(new Vector3(offset.x, 0f, offset.y)),
                        axisDir, point, normal);
                    // Bone stubs stand out 0.9 to 1.7 radii from a stump but only 0.25 to 0.5 from
                    // the severed piece.
                    float length = boneRadius * (facingDistal
                        ? Mathf.Lerp(0.9f, 1.7f, (float)rng.NextDouble())
                        : Mathf.Lerp(0.25f, 0.5f, (float)rng.NextDouble()));
                    BoneStub(b, boneSub, at, capN, boneRadius, length, bone, rng, section++);
                }
                // Four torn strands on a stump, three on a piece.
                Strands(b, fleshSub, loop, center, capN, rad, bone, rng, facingDistal ? 4 : 3);
                foreach (StumpVessel vessel in StumpAnatomy.Of(anatomy))
                {
                    // Vessel offsets are fractions of the cap's mean radius, so they scale with
                    // limb thickness.
                    var shift = rig.MultiplyVector(new Vector3(vessel.offset.x, 0f, vessel.offset.y)) * rad;
                    var at = ProjectOnPlane(center + shift, axisDir, point, normal);
                    float r = vessel.radius * rad;
                    float stick = Mathf.Min(r, 0.0045f) * (facingDistal
                        ? Mathf.Lerp(0.7f, 1.5f, (float)rng.NextDouble())
                        : Mathf.Lerp(0.3f, 0.7f, (float)rng.NextDouble()));
                    // Vessels go to the third cap submesh, which WithCapMaterials fills with the
                    // tissue material.
                    VesselStub(b, subs + 2, at, capN, r,
                        stick + Mathf.Clamp(rad, 0.02f, 0.09f) * (facingDistal ? 0.1f : 0.03f),
                        vessel.part, bone, rng);
                }
            }
        }

        /// <summary>A short tube standing out of the cap: hollow for vessels,
        /// windpipe and gullet, solid for cord and nerves.</summary>
        private static void VesselStub(Build b, int sub, Vector3 c, Vector3 n, float r,
            float length, StumpPart part, int bone, System.Random rng)
        {
            // A frame round the normal, turned by a random angle so stubs do not all line up.
            var u = Vector3.Cross(n, Mathf.Abs(n.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
            u = Quaternion.AngleAxis((float)rng.NextDouble() * Mathf.PI * 2f * Mathf.Rad2Deg, n) * u;
            var v = Vector3.Cross(n, u);
            // The tube leans off the normal by up to 0.15 in each side direction before
            // normalising.
            var dir = (n + (u * ((float)rng.NextDouble() - 0.5f) + v * ((float)rng.NextDouble() - 0.5f)) * 0.3f).normalized;

            TissueCell cell;
            float squash = 1f;
            float mouth = 0.6f;
            bool hollow = false;
            // squash flattens the ring along v, so veins and the gullet come out oval, and mouth
            // is the lip's radius as a fraction of r.
            switch (part)
            {
                case StumpPart.Artery:
                    cell = TissueCell.Artery;
                    hollow = true;
                    mouth = 0.55f;
                    break;
                case StumpPart.Vein:
                    cell = TissueCell.Vein;
                    hollow = true;
                    squash = 0.5f;
                    mouth = 0.78f;
                    break;
                case StumpPart.Windpipe:
                    cell = TissueCell.Cartilage;
                    hollow = true;
                    mouth = 0.78f;
                    break;
                case StumpPart.Gullet:
                    cell = TissueCell.MuscleTube;
                    hollow = true;
                    squash = 0.45f;
                    mouth = 0.35f;
                    break;
                case StumpPart.SpinalCord:
                    cell = TissueCell.SpinalCord;
                    break;
                default:
                    cell = TissueCell.Nerve;
                    break;
            }

            // Four rings of ten vertices: a root sunk 0.6 r below the cap, the outer wall, an
            // inward lip, and an inner ring that drops into the lumen for hollow parts or domes
            // over for solid ones.
            const int Seg = 10;
            int first = b.pos.Count;
            int triStart = b.tris[sub].Count;
            var root = new int[Seg];
            var wall = new int[Seg];
            var lip = new int[Seg];
            var inner = new int[Seg];
            for (int t = 0; t < Seg; t++)
            {
                float a = t / (float)Seg * Mathf.PI * 2f;
                var radial = u * Mathf.Cos(a) + v * (Mathf.Sin(a) * squash);
                float w = length * (0.9f + 0.2f * (float)rng.NextDouble());
                float x = 2f * t / Seg;
                // The UV x coordinate runs 0 to 2 round the ring so a mirrored texture wraps
                // twice.
                root[t] = b.Add(c + radial * (r * 1.05f) - n * (r * 0.6f), radial, Tissue.UVMirrored(cell, x, 0.42f), bone);
                wall[t] = b.Add(c + radial * r + dir * w, radial, Tissue.UVMirrored(cell, x, 0.56f), bone);
                lip[t] = b.Add(c + radial * (r * mouth) + dir * (w - r * 0.05f), n, Tissue.UVMirrored(cell, x, 0.62f), bone);
                // A hollow inner ring sits 1.1 r below the lip and uses a lumen texture laid out
                // round a circle.
                inner[t] = hollow
                    ? b.Add(c + radial * (r * mouth * 0.85f) + dir * (w - r * 1.1f), n,
                        Tissue.UV(TissueCell.Lumen, 0.5f + 0.4f * Mathf.Cos(a), 0.5f + 0.4f * Mathf.Sin(a)), bone)
                    : b.Add(c + radial * (r * mouth * 0.5f) + dir * (w + r * 0.1f), n,
                        Tissue.UVMirrored(cell, x, 0.5f), bone);
            }
            // The end vertex closes the inner ring: deep in the lumen for hollow parts, slightly
            // proud of the tube for solid ones.
            int end = hollow
                ? b.Add(c + dir * (length - r * 1.3f), n, Tissue.UV(TissueCell.Lumen, 0.5f, 0.5f), bone)
                : b.Add(c + dir * (length + r * 0.16f), n, Tissue.UVMirrored(cell, 0.5f, 0.5f), bone);
            // Tri winds each band to face outward or along the normal, so triangle order here does
            // not need to match winding.
            for (int i = 0; i < Seg; i++)
            {
                int j = (i + 1) % Seg;
                var outward = b.pos[wall[i]] - c;
                Tri(b, sub, root[i], root[j], wall[j], outward);
                Tri(b, sub, root[i], wall[j], wall[i], outward);
                Tri(b, sub, wall[i], wall[j], lip[j], n);
                Tri(b, sub, wall[i], lip[j], lip[i], n);
                Tri(b, sub, lip[i], lip[j], inner[j], n);
                Tri(b, sub, lip[i], inner[j], inner[i], n);
                Tri(b, sub, end, inner[i], inner[j], n);
            }
            // Normals from the tube's own triangles replace the placeholder normals given to Add.
            SmoothNormals(b, sub, first, triStart, n);
        }

        /// <summary>Rings from the cut loop to the centre, lifted and roughened
        /// with noise, closed by a centre vertex.</summary>
        private void FleshCap(Build b, int sub, List<Vector3> loop, Vector3 center,
            Vector3 capN, float rad, int bone, System.Random rng)
        {
            int count = loop.Count;
            int rings = s_CapRings.Length;
            int first = b.pos.Count;
            int triStart = b.tris[sub].Count;
            // A random offset into Perlin noise makes each cap's relief differ.
            float noise = (float)rng.NextDouble() * 50f;
            // Relief scales with the cap's radius, held between 2 and 9 cm.
            float scale = Mathf.Clamp(rad, 0.02f, 0.09f);
            // Texture repeats round the rim once per 2.5 cm of radius, at least twice. Example:
            // radius 0.1 gives 4.
            float wrap = Mathf.Max(2f, Mathf.Round(2f * rad / 0.05f));
            var idx = new int[rings, count];
            for (int k = 0; k < rings; k++)
            {
                var ring = s_CapRings[k];
                for (int m = 0; m < count; m++)
                {
                    float a = m / (float)count;
                    // Sampling noise on a circle keeps the first and last vertex of each ring in
                    // step, so no seam appears.
                    float swell = Mathf.PerlinNoise(
                        noise + Mathf.Cos(a * Mathf.PI * 2f) * 1.7f,
                        noise * 0.37f + Mathf.Sin(a * Mathf.PI * 2f) * 1.7f + ring.t * 1.3f);
                    float grain = Mathf.PerlinNoise(noise * 1.9f + a * 23f, ring.t * 9f);
                    // Each ring moves from the loop toward the centre by its fraction, then lifts
                    // along the cap normal by swell and grain. The outer ring has no lift, so the
                    // cap meets the skin rim.
                    var p = Vector3.Lerp(loop[m], center, ring.t)
                        + capN * (scale * (ring.lift * (0.55f + 0.9f * swell) + ring.rough * (grain - 0.5f)));
                    // V runs from 0.02 at the rim to 0.98 near the centre.
                    idx[k, m] = b.Add(p, capN, new Vector2(wrap * a, Mathf.Lerp(0.02f, 0.98f, ring.t)), bone);
                }
            }
            // The apex sits just above the centre and closes the innermost ring.
            int apex = b.Add(center + capN * (scale * 0.012f), capN, new Vector2(1f, 0.98f), bone);
            // Quads between neighbouring rings are split in two; the modulo closes each ring.
            for (int k = 0; k + 1 < rings; k++)
                for (int m = 0; m < count; m++)
                {
                    int n = (m + 1) % count;
                    Tri(b, sub, idx[k, m], idx[k, n], idx[k + 1, n], capN);
                    Tri(b, sub, idx[k, m], idx[k + 1, n], idx[k + 1, m], capN);
                }
            for (int m = 0; m < count; m++)
                Tri(b, sub, apex, idx[rings - 1, m], idx[rings - 1, (m + 1) % count], capN);
            SmoothNormals(b, sub, first, triStart, capN);
        }

        /// <summary>Area-weighted normals for the vertices added since
        /// <paramref name="first"/>, from the triangles added since
        /// <paramref name="triStart"/>.</summary>
        private static void SmoothNormals(Build b, int sub, int first, int triStart, Vector3 fallback)
        {
            var acc = new Vector3[b.pos.Count - first];
            var tris = b.tris[sub];
            for (int t = triStart; t + 2 < tris.Count; t += 3)
            {
                int i0 = tris[t], i1 = tris[t + 1], i2 = tris[t + 2];
                // The unnormalised cross product is twice the face area, so larger faces weigh
                // more.
                var face = Vector3.Cross(b.pos[i1] - b.pos[i0], b.pos[i2] - b.pos[i0]);
                if (i0 >= first) acc[i0 - first] += face;
                if (i1 >= first) acc[i1 - first] += face;
                if (i2 >= first) acc[i2 - first] += face;
            }
            // Only vertices from first on are rewritten, so the cap cannot disturb skin normals; a
            // vertex with no usable faces takes the fallback.
            for (int i = 0; i < acc.Length; i++)
                b.nrm[first + i] = acc[i].sqrMagnitude > 1e-16f ? acc[i].normalized : fallback;
        }

        /// <summary>A jagged bone end with a hollow marrow cavity.</summary>
        private static void BoneStub(Build b, int sub, Vector3 c, Vector3 n, float r,
            float length, int bone, System.Random rng, int section)
        {
            var u = Vector3.Cross(n, Mathf.Abs(n.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
            var v = Vector3.Cross(n, u);
            int first = b.pos.Count;
            int triStart = b.tris[sub].Count;
            float lean = (float)rng.NextDouble() * Mathf.PI * 2f;
            float spike = (float)rng.NextDouble() * Mathf.PI * 2f;
            const int Seg = 14;
            var root = new int[Seg];
            var rim = new int[Seg];
            var lip = new int[Seg];
            var marrow = new int[Seg];
            for (int p = 0; p < Seg; p++)
            {
                float a = p / (float)Seg * Mathf.PI * 2f;
                // A three-lobed wobble of up to 8% in radius, shifted by section so two bones in
                // one stump differ.
                float wobble = 1f + 0.08f * Mathf.Sin(a * 3f + 1.3f + section);
                var radial = u * Mathf.Cos(a) + v * Mathf.Sin(a);
                // Angular distance from this ring point to the spike direction, in radians.
                float gap = Mathf.Abs(Mathf.DeltaAngle(a * Mathf.Rad2Deg, spike * Mathf.Rad2Deg)) * Mathf.Deg2Rad;
                // Height is half a tilted rim (cosine toward a random lean) plus a spike reaching
                // up to 0.45 length within 0.7 radians of its direction, plus a little jitter.
                float h = length * (0.6f + 0.3f * Mathf.Cos(a - lean)
                    + 0.45f * Mathf.Max(0f, 1f - gap / 0.7f) + 0.08f * (float)rng.NextDouble());
                float x = 2f * p / Seg;
                // Like VesselStub: root sunk into the cap, jagged rim, inward lip and a marrow
                // ring lower down; V runs from marrow at 0.3 to rim at 1.
                root[p] = b.Add(c + radial * (r * wobble * 1.04f) - n * (r * 0.5f), radial, new Vector2(x, 0.9f), bone);
                rim[p] = b.Add(c + radial * (r * wobble) + n * h, radial, new Vector2(x, 1f), bone);
                lip[p] = b.Add(c + radial * (r * wobble * 0.62f) + n * (h - r * 0.12f), n, new Vector2(x, 0.55f), bone);
                marrow[p] = b.Add(c + radial * (r * wobble * 0.45f) + n * (h - r * 0.9f), n, new Vector2(x, 0.3f), bone);
            }
            // The marrow cavity's floor is kept at least half a millimetre above the cap centre.
            int bottom = b.Add(c + n * Mathf.Max(0.0005f, length * 0.25f - r * 0.5f), n, new Vector2(0.5f, 0f), bone);
            for (int i = 0; i < Seg; i++)
            {
                int j = (i + 1) % Seg;
                var outward = b.pos[rim[i]] - c;
                Tri(b, sub, root[i], root[j], rim[j], outward);
                Tri(b, sub, root[i], rim[j], rim[i], outward);
                Tri(b, sub, rim[i], rim[j], lip[j], n);
                Tri(b, sub, rim[i], lip[j], lip[i], n);
                Tri(b, sub, lip[i], lip[j], marrow[j], n);
                Tri(b, sub, lip[i], marrow[j], marrow[i], n);
                Tri(b, sub, bottom, marrow[i], marrow[j], n);
            }
            SmoothNormals(b, sub, first, triStart, n);
        }

        /// <summary>Thin curling tubes of torn tissue rising from the cap.</summary>
        private static void Strands(Build b, int sub, List<Vector3> loop, Vector3 center,
            Vector3 capN, float rad, int bone, System.Random rng, int count)
        {
            float scale = Mathf.Clamp(rad, 0.02f, 0.09f);
            for (int s = 0; s < count; s++)
            {
                int first = b.pos.Count;
                int triStart = b.tris[sub].Count;
                // A strand starts between 15% and 70% of the way from a random rim point toward
                // the centre, lifted off the cap.
                var edge = loop[rng.Next(loop.Count)];
                var start = Vector3.Lerp(edge, center, Mathf.Lerp(0.15f, 0.7f, (float)rng.NextDouble()))
                    + capN * (scale * 0.05f);
                var outward = (edge - center).normalized;
                var tangent = Vector3.Cross(capN, outward).normalized;
                // Drift bends each strand outward or back and sideways by a random amount.
                var drift = outward * Mathf.Lerp(-0.6f, 0.9f, (float)rng.NextDouble())
                    + tangent * Mathf.Lerp(-0.8f, 0.8f, (float)rng.NextDouble());
                float len = scale * Mathf.Lerp(0.35f, 0.9f, (float)rng.NextDouble());
                float thick = scale * Mathf.Lerp(0.035f, 0.07f, (float)rng.NextDouble());
                float u0 = (float)rng.NextDouble() * 2f;
                var prev = new int[4];
                var pos = start;
                var dir = capN;
                for (int p = 0; p <= 5; p++)
                {
                    float q = p / 5f;
                    // Six rings of four vertices taper to 15% of the starting thickness at the
                    // tip.
                    float r = thick * (1f - 0.85f * q);
                    var a = Vector3.Cross(dir, Mathf.Abs(dir.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
                    var c = Vector3.Cross(dir, a);
                    var ring = new int[4];
                    for (int v = 0; v < 4; v++)
                    {
                        float w = v / 4f * Mathf.PI * 2f;
                        var radial = a * Mathf.Cos(w) + c * Mathf.Sin(w);
                        ring[v] = b.Add(pos + radial * r, radial,
                            new Vector2(u0 + 0.04f * v, Mathf.Lerp(0.3f, 0.75f, q)), bone);
                    }
                    if (p > 0)
                        for (int i = 0; i < 4; i++)
                        {
                            int j = (i + 1) % 4;
                            var facing = b.pos[ring[i]] - pos;
                            Tri(b, sub, prev[i], prev[j], ring[j], facing);
                            Tri(b, sub, prev[i], ring[j], ring[i], facing);
                        }
                    prev = ring;
                    // The bend grows toward the tip (1 + 2q), so strands curl more as they rise.
                    dir = (dir + drift * 0.1f * (1f + 2f * q)).normalized;
                    pos += dir * (len / 5f);
                }
                SmoothNormals(b, sub, first, triStart, capN);
            }
        }

        /// <summary>Moves x along dir onto the plane, or straight onto it when
        /// dir runs parallel to the plane.</summary>
        private static Vector3 ProjectOnPlane(Vector3 x, Vector3 dir, Vector3 point, Vector3 normal)
        {
            float denom = Vector3.Dot(dir, normal);
            if (Mathf.Abs(denom) > 1e-4f)
                return x + dir * (Vector3.Dot(point - x, normal) / denom);
            return x - normal * Vector3.Dot(x - point, normal);
        }

        private static float Area(List<Vector3> loop, Vector3 n)
        {
            // Sums cross products round the loop (the 3D shoelace formula) and takes the component
            // along n, giving the area projected onto the cut plane; example: a 0.1 square lying
            // in the plane gives 0.01.
            Vector3 sum = Vector3.zero;
            for (int i = 0; i < loop.Count; i++)
                sum += Vector3.Cross(loop[i], loop[(i + 1) % loop.Count]);
            return Mathf.Abs(Vector3.Dot(sum, n)) * 0.5f;
        }

        /// <summary>Adds a triangle wound to face <paramref name="facing"/>.</summary>
        private static void Tri(Build b, int sub, int x, int y, int z, Vector3 facing)
        {
            // A negative dot means the triangle faces away, so two corners swap.
            if (Vector3.Dot(Vector3.Cross(b.pos[y] - b.pos[x], b.pos[z] - b.pos[x]), facing) < 0f)
            {
                int t = y;
                y = z;
                z = t;
            }
            b.tris[sub].Add(x);
            b.tris[sub].Add(y);
            b.tris[sub].Add(z);
        }

        /// <summary>
        /// Writes a build out as a skinned mesh with one submesh per source submesh plus the three
        /// cap submeshes.
        /// </summary>
        private Mesh ToMesh(Build b, string name, Mesh template)
        {
            var mesh = new Mesh { name = name };
            // Past 65000 vertices the indices no longer fit the default 16-bit format.
            if (b.pos.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;
            mesh.SetVertices(b.pos);
            mesh.SetNormals(b.nrm);
            mesh.SetUVs(0, b.uv);
            mesh.boneWeights = b.bw.ToArray();
            // Bind poses come from the source mesh so palette indices keep their meaning on the
            // renderer.
            mesh.bindposes = template.bindposes;
            mesh.subMeshCount = b.tris.Length;
            // Bounds are computed once afterwards instead of per submesh.
            for (int s = 0; s < b.tris.Length; s++) mesh.SetTriangles(b.tris[s], s, false);
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Stores the state and rebuilds at once; holes already added are kept.
        /// </summary>
        public void ApplyState(in DismemberState state)
        {
            m_State = state;
            Rebuild();
        }

        /// <summary>Restores the intact meshes, then, if anything is cut or
        /// holed, replaces them with freshly generated ones.</summary>
        private void Rebuild()
        {
            // Intact meshes are restored before any check, so a state with nothing cut and no
            // holes leaves the body whole.
            foreach (var p in m_Parts)
            {
                if (p.generated != null)
                {
                    Free(p.generated);
                    p.generated = null;
                }
                p.smr.sharedMesh = p.intact;
                p.smr.sharedMaterials = p.mats;
            }
            // Nothing to cut: the intact meshes stay.
            if (!m_State.Any && m_Holes.Count == 0) return;
            var builds = CurrentBuilds(in m_State);
            for (int i = 0; i < m_Parts.Length; i++)
            {
                var p = m_Parts[i];
                p.generated = ToMesh(builds[i], p.name + "Stump", p.intact);
                p.smr.sharedMesh = p.generated;
                // The generated meshes have three more submeshes than the source, and this adds
                // matching materials.
                p.smr.sharedMaterials = WithCapMaterials(p.mats);
            }
        }

        /// <summary>
        /// Limb cuts first, then each hole in order on every part; all are in bind space, so one
        /// hole can cut both parts.
        /// </summary>
        private Build[] CurrentBuilds(in DismemberState state)
        {
            var builds = StumpBuilds(in state);
            if (m_Holes.Count == 0) return builds;
            for (int i = 0; i < builds.Length; i++)
            {
                int subs = m_Parts[i].tris.Length;
                // subs is the source submesh count, so CutHole leaves cap submeshes untouched.
                foreach (var hole in m_Holes)
                    builds[i] = CutHole(builds[i], in hole, subs);
            }
            // The lining is added only to the first part, into the flesh cap submesh.
            AddLining(builds[0], m_Parts[0].tris.Length);
            return builds;
        }

        /// <summary>Cuts a hole through the skin at the vertex nearest the
        /// point. Bounded in number; returns false when no surface is close
        /// enough so the caller can show the hit without a hole.</summary>
        public bool AddHole(Bone bone, Vector3 worldCenter, Vector3 worldAlong,
            float length, float width)
        {
            // Refuses when the hole limit is reached or the bone's transform is missing.
            if (m_Holes.Count >= MaxHoles) return false;
            var transform = m_GameBones[(byte)bone];
            if (transform == null) return false;
            // Where the bone has twist bones, the point is read in the nearest twist bone's frame
            // instead.
            var twist = TwistBoneAt(bone, transform.InverseTransformPoint(worldCenter));
            if (twist != null) transform = twist;
            // World to bone-local, then through the bone's rest frame into mesh space, giving the
            // hit as it would be on the bind-pose mesh.
            Matrix4x4 toBind = m_BindWorld[(byte)bone] * transform.worldToLocalMatrix;
            Vector3 c = toBind.MultiplyPoint3x4(worldCenter);
            Vector3 along = toBind.MultiplyVector(worldAlong);

            Vector3 best = c;
            Vector3 normal = Vector3.up;
            float bestSqr = float.MaxValue;
            // The nearest vertex of any part gives the hole's centre and its surface normal.
            foreach (var p in m_Parts)
                for (int v = 0; v < p.pos.Length; v++)
                {
                    float d = (p.pos[v] - c).sqrMagnitude;
                    if (d >= bestSqr) continue;
                    bestSqr = d;
                    best = p.pos[v];
                    normal = p.nrm[v];
                }
            // No vertex within 0.2 mesh units of the hit: no hole.
            if (bestSqr > 0.2f * 0.2f) return false;

            Vector3 n = normal.normalized;
            // The slash direction is flattened onto the skin; a direction along the normal falls
            // back to a cross product with up, then with right.
            along = Vector3.ProjectOnPlane(along, n);
            if (along.sqrMagnitude < 1e-8f) along = Vector3.Cross(n, Vector3.up);
            if (along.sqrMagnitude < 1e-8f) along = Vector3.Cross(n, Vector3.right);
            // Half extents never go below 6 mm long and 3 mm wide.
            m_Holes.Add(new SkinHole
            {
                center = best, along = along.normalized, normal = n,
                halfLength = Mathf.Max(0.006f, length * 0.5f),
                halfWidth = Mathf.Max(0.003f, width * 0.5f)
            });
            // Rebuilds right away with the new hole and the current cut state.
            Rebuild();
            return true;
        }

        /// <summary>
        /// Nothing is rebuilt when there are no holes to remove.
        /// </summary>
        public void ClearHoles()
        {
            if (m_Holes.Count == 0) return;
            m_Holes.Clear();
            Rebuild();
        }

        /// <summary>New vertex at an edge crossing, with position, normal and
        /// UV interpolated from the two originals.</summary>
        private static int Mix(Build b, int i, int j, float t)
        {
            // The nearer endpoint provides bones and dominant bone.
            int chosen = t < 0.5f ? i : j;
            b.pos.Add(Vector3.Lerp(b.pos[i], b.pos[j], t));
            b.nrm.Add(Vector3.Lerp(b.nrm[i], b.nrm[j], t).normalized);
            b.uv.Add(Vector2.Lerp(b.uv[i], b.uv[j], t));
            // Bones and weights are taken whole from the nearer endpoint,
            // never blended.
            b.bw.Add(b.bw[chosen]);
            b.dom.Add(b.dom[chosen]);
            return b.pos.Count - 1;
        }
        /// <summary>
        /// A new vertex that borrows another vertex's bone weights and dominant bone, so it moves
        /// with that vertex.
        /// </summary>
        private static int AddLike(Build b, int src, Vector3 pos, Vector3 nrm,
            Vector2 uv)
        {
            b.pos.Add(pos);
            b.nrm.Add(nrm);
            b.uv.Add(uv);
            b.bw.Add(b.bw[src]);
            b.dom.Add(b.dom[src]);
            return b.pos.Count - 1;
        }
        /// <summary>
        /// Fans a polygon from its first vertex, which is enough for the convex polygons the hole
        /// clipping produces.
        /// </summary>
        private static void Fan(List<int> tris, List<int> poly)
        {
            for (int i = 1; i + 1 < poly.Count; i++)
            {
                tris.Add(poly[0]);
                tris.Add(poly[i]);
                tris.Add(poly[i + 1]);
            }
        }

        /// <summary>Removes an ellipse of skin. Each triangle near the hole is
        /// clipped against the twelve edges of the ellipse polygon: the parts
        /// outside are kept, the part inside is dropped, and a recessed wall is
        /// built along the cut edges. New vertices copy their bone weights so
        /// the hole rides the limb.</summary>
        private Build CutHole(Build src, in SkinHole h, int subs)
        {
            // Copies every kept triangle into a fresh build, so the incoming build is never
            // changed.
            var b = new Build(subs);
            // The source build is wrapped as a part so Build.Copy can read it.
            var p = new Part { pos = src.pos.ToArray(), nrm = src.nrm.ToArray(),
                uv = src.uv.ToArray(), bw = src.bw.ToArray(),
                dom = src.dom.ToArray() };
            // side completes a frame with along and normal; the ellipse is laid out in the
            // along/side plane.
            var side = Vector3.Cross(h.normal, h.along).normalized;
            // Triangles further than this, plus their own size, cannot touch the hole.
            float reach = Mathf.Max(h.halfLength, h.halfWidth) + 0.004f;
            const int Seg = 12;
            var ex = new Vector2[Seg];
            var off = new float[Seg];
            // Builds the twelve edges of a polygon inscribed in the ellipse. Each gets an outward
            // normal ex and an offset off, so a point q lies outside edge i when dot(ex, q) - off
            // > 0.
            for (int i = 0; i < Seg; i++)
            {
                float a0 = i / (float)Seg * Mathf.PI * 2;
                float a1 = (i + 1) / (float)Seg * Mathf.PI * 2;
                var q0 = new Vector2(h.halfLength * Mathf.Cos(a0), h.halfWidth * Mathf.Sin(a0));
                var q1 = new Vector2(h.halfLength * Mathf.Cos(a1), h.halfWidth * Mathf.Sin(a1));
                var d = q1 - q0;
                ex[i] = new Vector2(d.y, -d.x).normalized;
                off[i] = Vector2.Dot(ex[i], q0);
            }

            // Scratch buffers reused for every struck triangle.
            var poly = new List<int>(8);
            // polyCut[i] flags whether the edge from poly[i] to the next vertex lies on the hole's
            // border.
            var polyCut = new List<bool>(8);
            var inside = new List<int>(8);
            var insideCut = new List<bool>(8);
            var outside = new List<int>(8);
            // A convex polygon gains at most one vertex per clip, so twelve clips of a triangle
            // never exceed 15 vertices.
            var dist = new float[16];
            var center = h.center;
            var along = h.along;

            for (int sub = 0; sub < src.tris.Length; sub++)
            {
                var old = src.tris[sub];
                for (int t = 0; t + 2 < old.Count; t += 3)
                {
                    int i0 = old[t], i1 = old[t + 1], i2 = old[t + 2];
                    // Cap submeshes are never cut.
                    bool struck = sub < subs;
                    // Only source submeshes are tested, and a triangle is struck when it is near
                    // the centre, close to the hole's plane and facing the same way. The facing
                    // test keeps the far side of a limb from being holed through.
                    if (struck)
                    {
                        var around = (p.pos[i0] + p.pos[i1] + p.pos[i2]) / 3f;
                        float radius = Mathf.Max((p.pos[i0] - around).magnitude,
                            Mathf.Max((p.pos[i1] - around).magnitude,
                                (p.pos[i2] - around).magnitude));
                        var delta = around - center;
                        struck = delta.magnitude < reach + radius
                            && Mathf.Abs(Vector3.Dot(delta, h.normal)) < 0.04f + radius
                            && Vector3.Dot(p.nrm[i0] + p.nrm[i1] + p.nrm[i2], h.normal) > 0.6f;
                    }
                    // Corners are copied before the struck test, so untouched triangles keep
                    // sharing vertices with clipped ones.
                    int a = b.Copy(p, i0), c = b.Copy(p, i1), d = b.Copy(p, i2);
                    if (!struck)
                    {
                        b.tris[sub].Add(a); b.tris[sub].Add(c); b.tris[sub].Add(d);
                        continue;
                    }

                    poly.Clear(); polyCut.Clear();
                    poly.Add(a); poly.Add(c); poly.Add(d);
                    polyCut.Add(false); polyCut.Add(false); polyCut.Add(false);
                    // Each edge splits the polygon: the part outside is fanned into the mesh, and
                    // the part inside goes on to the next edge.
                    for (int e = 0; e < Seg && poly.Count >= 3; e++)
                    {
                        int ring = Mathf.Min(poly.Count, dist.Length);
                        bool above = false, below = false;
                        for (int i = 0; i < ring; i++)
                        {
                            Vector3 rel = b.pos[poly[i]] - center;
                            // The vertex's signed distance past edge e, measured in the along/side
                            // plane.
                            dist[i] = Vector2.Dot(ex[e],
                                new Vector2(Vector3.Dot(rel, along), Vector3.Dot(rel, side)))
                                - off[e];
                            if (dist[i] > 0) above = true; else below = true;
                        }
                        // Nothing lies outside this edge, so the polygon passes on whole.
                        if (!above) continue;
                        // Wholly outside this edge: the polygon is kept whole and none of it is
                        // inside the hole.
                        if (!below) { Fan(b.tris[sub], poly); poly.Clear(); break; }
                        inside.Clear(); insideCut.Clear(); outside.Clear();
                        for (int i = 0; i < ring; i++)
                        {
                            int j = (i + 1) % ring;
                            int pi = poly[i], pj = poly[j];
                            // A distance of zero counts as inside.
                            bool iin = dist[i] <= 0, jin = dist[j] <= 0;
                            if (iin) { inside.Add(pi); insideCut.Add(polyCut[i]); }
                            else outside.Add(pi);
                            // The crossing joins both halves, with position, normal and UV
                            // interpolated and bones from the nearer end.
                            if (iin != jin)
                            {
                                int cross = Mix(b, pi, pj, dist[i] / (dist[i] - dist[j]));
                                outside.Add(cross);
                                inside.Add(cross);
                                // Leaving the inside, the crossing's next inside edge runs along
                                // edge e to the entering crossing, so it is border; entering, the
                                // edge goes on along the original triangle edge and keeps that
                                // edge's flag.
                                insideCut.Add(iin || polyCut[i]);
                            }
                        }
                        // Fans the outside piece of this step.
                        Fan(b.tris[sub], outside);
                        // Swaps buffers so the inside piece becomes the polygon without
                        // allocating.
                        List<int> x = poly; poly = inside; inside = x;
                        List<bool> y = polyCut; polyCut = insideCut; insideCut = y;
                    }
                    // The remaining polygon is inside the hole and dropped; only its border edges
                    // get walls.
                    for (int i = 0; i < poly.Count; i++)
                        if (polyCut[i])
                            Rim(b, subs, poly[i], poly[(i + 1) % poly.Count], in h);
                }
            }
            return b;
        }

        /// <summary>Flesh wall along one cut edge of a hole: the outer edge on
        /// the skin and a copy receded under it, with normals pointing across
        /// the opening.</summary>
        private static void Rim(Build b, int sub, int v0, int v1, in SkinHole h)
        {
            var p0 = b.pos[v0];
            var p1 = b.pos[v1];
            // Direction from the edge toward the hole's centre, in the skin plane; an edge whose
            // midpoint projects onto the centre gives no direction and no wall.
            var inward = Vector3.ProjectOnPlane(h.center - (p0 + p1) * 0.5f, h.normal);
            if (inward.sqrMagnitude < 1e-10f) return;
            inward.Normalize();

            // U follows position along the hole at 14 per mesh unit, so neighbouring wall pieces
            // line up.
            float u0 = Vector3.Dot(p0 - h.center, h.along) * 14f;
            float u1 = Vector3.Dot(p1 - h.center, h.along) * 14f;
            int r0 = AddLike(b, v0, p0, inward, new Vector2(u0, 0.03f));
            int r1 = AddLike(b, v1, p1, inward, new Vector2(u1, 0.03f));
            // The lower edge recedes by Wall along each vertex's normal, giving the wall its
            // depth.
            int i0 = AddLike(b, v0, p0 - b.nrm[v0] * Wall, inward, new Vector2(u0, 0.6f));
            int i1 = AddLike(b, v1, p1 - b.nrm[v1] * Wall, inward, new Vector2(u1, 0.6f));
            Tri(b, sub, r0, r1, i1, inward);
            Tri(b, sub, r0, i1, i0, inward);
        }

        /// <summary>An inward-facing copy of the skin, receded by the wall
        /// depth, so a hole shows tissue behind it. Hands and feet get none.</summary>
        private void AddLining(Build b, int subs)
        {
            // Hands and feet are thin enough that a receded copy would show through them.
            bool Thin(int bone) => bone == (int)Bone.HandL || bone == (int)Bone.HandR
                || bone == (int)Bone.FootL || bone == (int)Bone.FootR;

            // Only vertices present before lining are mapped; each gets at most one receded copy.
            int count = b.pos.Count;
            var map = new int[count];
            int Inner(int v)
            {
                if (map[v] >= 0) return map[v];
                var p = b.pos[v];
                // The copy sits Wall below the skin with the normal reversed; its UVs come from
                // position alone.
                map[v] = AddLike(b, v, p - b.nrm[v] * Wall, -b.nrm[v],
                    new Vector2(p.y * 9f + p.x * 3f, 0.5f + 0.12f * Mathf.Sin(p.x * 43f + p.z * 31f)));
                return map[v];
            }
            for (int i = 0; i < count; i++) map[i] = -1;
            // Lining goes into the flesh cap submesh, the first after the source submeshes.
            var lining = b.tris[subs];
            for (int sub = 0; sub < subs; sub++)
            {
                var tris = b.tris[sub];
                for (int n = tris.Count, t = 0; t + 2 < n; t += 3)
                {
                    int a = tris[t], c = tris[t + 1], d = tris[t + 2];
                    // Triangles touching a hand- or foot-dominated vertex are left out.
                    if (a < count && c < count && d < count
                        && !Thin(b.dom[a]) && !Thin(b.dom[c]) && !Thin(b.dom[d]))
                    {
                        // Corners are added as a, d, c, reversing the winding so the lining faces
                        // into the body.
                        lining.Add(Inner(a));
                        lining.Add(Inner(d));
                        lining.Add(Inner(c));
                    }
                }
            }
        }

        /// <summary>Trunk, head and face measurements, the skull shell and
        /// per-limb cross-sections, all read off the rest-pose mesh.</summary>
        public TrunkFit MeasureFit()
        {
            // Starts from defaults; each Measure call overwrites only the values that pass its
            // thresholds.
            var fit = TrunkFit.Default;
            Measure(Bone.Chest, -0.06f, 0.1f, ref fit.chestHalfWidth, ref fit.chestFront, ref fit.chestBack, out _);
            Measure(Bone.Pelvis, 0.02f, 0.16f, ref fit.bellyHalfWidth, ref fit.bellyFront, ref fit.bellyBack, out _);
            // Only a top above 6 cm from the head bone is taken.
            Measure(Bone.Head, 0f, 0.2f, ref fit.headHalfWidth, ref fit.headFront, ref fit.headBack, out float top);
            if (top > 0.06f) fit.headTop = top;
            float ignoredWidth = 0f;
            float ignoredBack = 0f;
            // A high chest band is read only for its front depth, and a band below the head bone
            // for the face's width and front.
            Measure(Bone.Chest, 0.12f, 0.17f, ref ignoredWidth, ref fit.chestFrontHigh, ref ignoredBack, out _);
            Measure(Bone.Head, -0.09f, -0.02f, ref fit.faceHalfWidth, ref fit.faceFront, ref ignoredBack, out _);
            Skull(ref fit);
            // Limb slices are stored by game bone, and bones not listed stay null.
            fit.limbs = new Vector3[BoneCount][];
            foreach (var bone in new[] {
                Bone.UpperArmL, Bone.ForearmL, Bone.UpperArmR, Bone.ForearmR,
                Bone.ThighL, Bone.ShinL, Bone.ThighR, Bone.ShinR })
                fit.limbs[(byte)bone] = MeasureLimb(bone, 7);
            return fit;
        }

        /// <summary>Head-owned skin triangles, receded by the wall depth, in
        /// head-bone space: the inside of the skull. The sides of the lower
        /// face are left out.</summary>
        private void Skull(ref TrunkFit fit)
        {
            // Head-bone space at bind time; the results are stored in this space.
            Matrix4x4 w = m_Bind[(byte)Bone.Head];
            var verts = new List<Vector3>();
            var nrms = new List<Vector3>();
            var tris = new List<int>();
            foreach (var p in m_Parts)
            {
                var map = new Dictionary<int, int>();
                // Only the skin submesh is read, with its index clamped into range.
                int[] idx = p.tris[Mathf.Clamp(p.skinSub, 0, p.tris.Length - 1)];
                for (int i = 0; i + 2 < idx.Length; i += 3)
                {
                    bool head = true;
                    for (int k = 0; k < 3 && head; k++)
                    {
                        int v = idx[i + k];
                        var local = w.MultiplyPoint3x4(p.pos[v]);
                        // A triangle is kept only when each corner is head-dominated, above -0.012
                        // in height, and either within the head's half-width less 4 mm or at least
                        // 3.5 cm up. This drops the sides of the lower face.
                        head = p.dom[v] == (byte)Bone.Head && local.y > -0.012f
                            && (Mathf.Abs(local.x) <= fit.headHalfWidth - 0.004f
                                || local.y >= 0.035f);
                    }
                    if (!head) continue;
                    for (int k = 0; k < 3; k++)
                    {
                        int v = idx[i + k];
                        if (!map.TryGetValue(v, out int o))
                        {
                            o = verts.Count;
                            map[v] = o;
                            // Each kept vertex is receded by Wall along its normal before moving
                            // into head space.
                            verts.Add(w.MultiplyPoint3x4(p.pos[v] - p.nrm[v] * Wall));
                            nrms.Add(w.MultiplyVector(p.nrm[v]).normalized);
                        }
                        tris.Add(o);
                    }
                }
            }
            // Under ten triangles the fit keeps its default skull.
            if (tris.Count < 30) return;
            fit.skullPos = verts.ToArray();
            fit.skullNrm = nrms.ToArray();
            fit.skullTris = tris.ToArray();
        }

        /// <summary>Per slice along the bone: the centre of the cross-section
        /// in the bone's XZ plane and the smaller of its two half-extents.
        /// Slices with no vertices copy the nearest measured one.</summary>
        private Vector3[] MeasureLimb(Bone bone, int slices)
        {
            var w = m_Bind[(byte)bone];
            // Bone length is taken as at least 5 cm, so short or missing lengths still spread
            // slices.
            float len = Mathf.Max(0.05f, m_Cfg.BoneLength(bone));
            var lo = new Vector2[slices];
            var hi = new Vector2[slices];
            var hit = new bool[slices];
            for (int s = 0; s < slices; s++)
            {
                lo[s] = new Vector2(float.MaxValue, float.MaxValue);
                hi[s] = new Vector2(float.MinValue, float.MinValue);
            }
            bool any = false;
            // The first pass reads only skin; the second runs only if the first found nothing.
            for (int pass = 0; pass < 2 && !any; pass++)
            foreach (var p in m_Parts)
            {
                for (int sub = 0; sub < p.tris.Length; sub++)
                {
                    // The first pass reads only the skin submesh; the second
                    // takes every submesh.
                    if (pass == 0 && sub != Mathf.Clamp(p.skinSub, 0, p.tris.Length - 1))
                        continue;
                    foreach (int v in p.tris[sub])
                    {
                        if (p.dom[v] != (byte)bone) continue;
                        var local = w.MultiplyPoint3x4(p.pos[v]);
                        // Slice position of the vertex along the bone, from 0 to slices - 1.
                        float fs = Mathf.Clamp01(local.y / len) * (slices - 1);
                        // Each vertex feeds every slice within 0.6 of its position. Example: fs
                        // 2.3 covers slices 1 to 3.
                        for (int s = Mathf.Max(0, Mathf.FloorToInt(fs - 0.6f));
                             s <= Mathf.Min(slices - 1, Mathf.CeilToInt(fs + 0.6f)); s++)
                        {
                            lo[s] = Vector2.Min(lo[s], new Vector2(local.x, local.z));
                            hi[s] = Vector2.Max(hi[s], new Vector2(local.x, local.z));
                            hit[s] = true;
                            any = true;
                        }
                    }
                }
            }
            var tube = new Vector3[slices];
            int found = 0;
            for (int s = 0; s < slices; s++)
            {
                if (!hit[s]) continue;
                var center = (lo[s] + hi[s]) * 0.5f;
                var half = (hi[s] - lo[s]) * 0.5f;
                // Stores the cross-section's centre in X and Z and the smaller half extent as a
                // radius.
                tube[s] = new Vector3(center.x, center.y, Mathf.Min(half.x, half.y));
                found++;
            }
            // No vertex belongs to this bone, so there is no tube.
            if (found == 0) return null;
            // Empty slices copy the nearest measured one, checking the lower side first on ties.
            for (int s = 0; s < slices; s++)
                if (!hit[s])
                    for (int d = 1; d < slices; d++)
                    {
                        if (s - d >= 0 && hit[s - d]) { tube[s] = tube[s - d]; break; }
                        if (s + d < slices && hit[s + d]) { tube[s] = tube[s + d]; break; }
                    }
            return tube;
        }

        /// <summary>The twist bone at the middle of a bone, if it has any.</summary>
        public Transform InsideParent(Bone bone)
        {
            // Asks for the twist bone at half the bone's length, or null when the bone has none.
            return TwistBoneAt(bone, new Vector3(0f, m_Cfg.BoneLength(bone) * 0.5f, 0f));
        }

        /// <summary>Half-width, front and back depth and top of a bone's skin
        /// between two heights. Values under their thresholds leave the
        /// passed-in defaults alone.</summary>
        private void Measure(Bone bone, float y0, float y1, ref float halfWidth,
            ref float front, ref float back, out float top)
        {
            var w = m_Bind[(byte)bone];
            float width = 0f, fore = 0f, aft = 0f;
            top = 0f;
            // The second pass, over every submesh, runs only if the skin gave no width.
            for (int pass = 0; pass < 2 && width <= 0f; pass++)
            {
                foreach (var p in m_Parts)
                {
                    for (int sub = 0; sub < p.tris.Length; sub++)
                    {
                        if (pass == 0 && sub != p.skinSub) continue;
                        foreach (int v in p.tris[sub])
                        {
                            if (p.dom[v] != (byte)bone) continue;
                            var local = w.MultiplyPoint3x4(p.pos[v]);
                            if (local.y < y0 || local.y > y1) continue;
                            // Width counts only vertices within 3.5 cm of the bone's XZ centre
                            // line in depth.
                            if (Mathf.Abs(local.z) < 0.035f)
                                width = Mathf.Max(width, Mathf.Abs(local.x));
                            // Front and back depths count only vertices within 4 cm of the
                            // midline.
                            if (Mathf.Abs(local.x) < 0.04f)
                            {
                                fore = Mathf.Max(fore, local.z);
                                aft = Mathf.Max(aft, -local.z);
                            }
                            // Top counts only vertices near the bone axis.
                            if (Mathf.Abs(local.x) < 0.03f && Mathf.Abs(local.z) < 0.04f)
                                top = Mathf.Max(top, local.y);
                        }
                    }
                }
            }
            // Small values are treated as missing and leave the caller's defaults.
            if (width > 0.04f) halfWidth = width;
            if (fore > 0.03f) front = fore;
            if (aft > 0.03f) back = aft;
        }

        /// <summary>Applies every limb cut of the state to one part in turn,
        /// collecting each cut's boundary segments.</summary>
        private Build CutWithSegments(Part p, in DismemberState state,
            Dictionary<int, List<Segment>> segmentsPerCut)
        {
            Vector3[] pos = p.pos, nrm = p.nrm;
            Vector2[] uv = p.uv;
            BoneWeight[] bw = p.bw;
            int[] dom = p.dom;
            int[][] tris = p.tris;
            int subs = p.tris.Length;
            Build b = null;
            // Up to five limb chains, each cut applied in turn to the result of the previous one.
            for (int i = 0; i < 5; i++)
            {
                var cut = state.Get((LimbChain)i);
                if (!cut.IsCut) continue;
                b = new Build(subs);
                // Each chain's segments share one list across parts, so body and head rims close
                // into the same loops.
                if (!segmentsPerCut.TryGetValue(i, out var segments))
                    segmentsPerCut[i] = segments = new List<Segment>();
                // Keeps the proximal side, the body that stays.
                SlicePart(p, pos, nrm, uv, bw, dom, tris, in cut, false, b, segments);
                // The output becomes the next cut's input; cap submeshes are not carried, since
                // only source submeshes are copied.
                pos = b.pos.ToArray();
                nrm = b.nrm.ToArray();
                uv = b.uv.ToArray();
                bw = b.bw.ToArray();
                dom = b.dom.ToArray();
                tris = new int[subs][];
                for (int s = 0; s < subs; s++) tris[s] = b.tris[s].ToArray();
            }
            // With no cuts the part is copied whole, so later steps always get a build.
            if (b == null)
            {
                b = new Build(subs);
                var whole = new Part { pos = pos, nrm = nrm, uv = uv, bw = bw, dom = dom };
                for (int s = 0; s < subs; s++)
                    foreach (int v in tris[s])
                        b.tris[s].Add(b.Copy(whole, v));
            }
            return b;
        }

        /// <summary>
        /// Source materials followed by flesh, bone and tissue, matching the three cap submeshes.
        /// </summary>
        private Material[] WithCapMaterials(Material[] mats)
        {
            var result = new Material[mats.Length + 3];
            mats.CopyTo(result, 0);
            result[mats.Length] = m_Flesh;
            result[mats.Length + 1] = m_BoneMat;
            result[mats.Length + 2] = m_Tissue;
            return result;
        }

        /// <summary>The part beyond a cut as a standalone object, baked in its
        /// current pose, placed at the cut point with a capped end.</summary>
        public GameObject CreateSeveredPiece(in LimbCut cut, out Vector3 cutPointWorld,
            out Vector3 cutNormalWorld)
        {
            // The piece is placed from the live bone, not the bind pose, so it appears where the
            // limb is now.
            var boneTransform = m_GameBones[(byte)cut.Bone];
            float height = cut.T * m_Cfg.BoneLength(cut.Bone);
            cutPointWorld = boneTransform.TransformPoint(new Vector3(0f, height, 0f));
            cutNormalWorld = boneTransform.TransformDirection(cut.Normal).normalized;
            var piece = new GameObject("Severed_" + cut.Bone) { layer = Layers.Gib };
            // The piece's origin is the cut point with the bone's rotation, and the baked vertices
            // are stored relative to it.
            piece.transform.SetPositionAndRotation(cutPointWorld, boneTransform.rotation);

            // For each palette bone, current world matrix times bind matrix gives the skinning
            // matrix of the present pose.
            var skin = new Matrix4x4[m_Bones.Length];
            for (int i = 0; i < m_Bones.Length; i++)
                skin[i] = m_Bones[i].localToWorldMatrix * m_Bind[i];
            var toPiece = piece.transform.worldToLocalMatrix;

            var segments = new List<Segment>();
            var builds = new Build[m_Parts.Length];
            for (int i = 0; i < m_Parts.Length; i++)
            {
                var p = m_Parts[i];
                builds[i] = new Build(p.tris.Length);
                // Keeps the distal side of each part, using the intact data rather than the
                // current generated mesh.
                SlicePart(p, p.pos, p.nrm, p.uv, p.bw, p.dom, p.tris, in cut, true, builds[i], segments);
            }
            // The cap goes on the first part and faces back toward the body.
            AddCap(builds[0], Loops(segments), in cut, false, m_Parts[0].tris.Length);

            for (int i = 0; i < m_Parts.Length; i++)
            {
                var b = builds[i];
                bool any = false;
                // Parts with no triangles beyond the cut make no child object.
                foreach (var s in b.tris) any |= s.Count > 0;
                if (!any) continue;
                // Retwist runs before baking, so cap vertices bend with twist bones like the
                // surrounding skin.
                Retwist(b);
                for (int v = 0; v < b.pos.Count; v++)
                {
                    var weight = b.bw[v];
                    // Linear blend skinning: the weighted sum of skinning matrices carries each
                    // vertex into its posed world position, then into piece space.
                    var m = Blend(skin, in weight);
                    b.pos[v] = toPiece.MultiplyPoint3x4(m.MultiplyPoint3x4(b.pos[v]));
                    b.nrm[v] = toPiece.MultiplyVector(m.MultiplyVector(b.nrm[v])).normalized;
                }
                // The baked mesh has no bone weights and is drawn by a plain MeshRenderer.
                var mesh = new Mesh { name = m_Parts[i].name + "Piece" };
                if (b.pos.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;
                mesh.SetVertices(b.pos);
                mesh.SetNormals(b.nrm);
                mesh.SetUVs(0, b.uv);
                mesh.subMeshCount = b.tris.Length;
                for (int s = 0; s < b.tris.Length; s++) mesh.SetTriangles(b.tris[s], s, false);
                mesh.RecalculateTangents();
                mesh.RecalculateBounds();

                var go = new GameObject(m_Parts[i].name) { layer = Layers.Gib };
                go.transform.SetParent(piece.transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                go.AddComponent<MeshRenderer>().sharedMaterials = WithCapMaterials(m_Parts[i].mats);
                // The mesh is also recorded on an OwnedMesh component of the piece.
                go.AddComponent<OwnedMesh>().mesh = mesh;
            }
            return piece;
        }

        /// <summary>
        /// Weighted sum of up to four skinning matrices; slot 0 is used even with zero weight, and
        /// slots with zero weight after it are skipped.
        /// </summary>
        private static Matrix4x4 Blend(Matrix4x4[] skin, in BoneWeight w)
        {
            var m = Scale(skin[w.boneIndex0], w.weight0);
            if (w.weight1 > 0f) m = Add(m, Scale(skin[w.boneIndex1], w.weight1));
            if (w.weight2 > 0f) m = Add(m, Scale(skin[w.boneIndex2], w.weight2));
            if (w.weight3 > 0f) m = Add(m, Scale(skin[w.boneIndex3], w.weight3));
            return m;
        }

        /// <summary>
        /// Scales all sixteen entries; the matrix is a struct, so the caller's copy is unchanged.
        /// </summary>
        private static Matrix4x4 Scale(Matrix4x4 m, float s)
        {
            for (int i = 0; i < 16; i++) m[i] *= s;
            return m;
        }

        /// <summary>
        /// Entry-wise sum of two matrices, used only to blend skinning matrices.
        /// </summary>
        private static Matrix4x4 Add(Matrix4x4 a, Matrix4x4 b)
        {
            for (int i = 0; i < 16; i++) a[i] += b[i];
            return a;
        }

        /// <summary>A patch of the skin around the vertex nearest the point,
        /// lifted slightly off the surface, in the space of the bone (or twist
        /// bone) it rides, with UVs laid out along the cut direction.</summary>
        public Mesh SurfacePatch(Bone bone, Vector3 worldCenter, Vector3 worldAlong,
            float length, float width, out Transform parent)
        {
            // Maps the hit into bind space like AddHole, through the twist bone when there is one,
            // and returns that transform as the patch's parent.
            var transform = m_GameBones[(byte)bone];
            var twist = TwistBoneAt(bone, transform.InverseTransformPoint(worldCenter));
            if (twist != null) transform = twist;
            parent = transform;
            var bind = m_BindWorld[(byte)bone];
            // World to the chosen transform's local space, then through the bone's rest frame into
            // mesh space.
            var toBind = bind * transform.worldToLocalMatrix;
            var c = toBind.MultiplyPoint3x4(worldCenter);
            var along = toBind.MultiplyVector(worldAlong).normalized;

            var best = m_Parts[0];
            var bestPos = Vector3.zero;
            var bestNrm = Vector3.up;
            float bestSqr = float.MaxValue;
            // Only the part holding the nearest vertex is searched for patch triangles.
            foreach (var part in m_Parts)
                for (int v = 0; v < part.pos.Length; v++)
                {
                    float d = (part.pos[v] - c).sqrMagnitude;
                    if (d >= bestSqr) continue;
                    bestSqr = d;
                    bestPos = part.pos[v];
                    bestNrm = part.nrm[v];
                    best = part;
                }
            var p = best;

            // The patch axes are laid on the skin at the nearest vertex, falling back to a cross
            // product with up when the direction runs along the normal.
            var normal = bestNrm.normalized;
            along = Vector3.ProjectOnPlane(along, normal);
            if (along.sqrMagnitude < 1e-8f) along = Vector3.Cross(normal, Vector3.up);
            along.Normalize();
            var across = Vector3.Cross(normal, along).normalized;

            // Triangles are gathered from within 60% of the larger size plus 1 cm of the nearest
            // vertex.
            float radius = Mathf.Max(length, width) * 0.6f + 0.01f;
            float halfLength = length * 0.5f;
            float halfWidth = width * 0.5f;

            var inverse = bind.inverse;
            var pos = new List<Vector3>();
            var nrm = new List<Vector3>();
            var uv = new List<Vector2>();
            var tris = new List<int>();
            var map = new Dictionary<int, int>();

            // Walks every submesh of the chosen part.
            foreach (var tri in p.tris)
            {
                for (int t = 0; t + 2 < tri.Length; t += 3)
                {
                    bool near = false;
                    bool hitTri = false;
                    for (int k = 0; k < 3; k++)
                    {
                        int i = tri[t + k];
                        var d = p.pos[i] - bestPos;
                        // A corner too far away, or turned more than about 81 degrees from the
                        // surface normal (dot under 0.15), rejects the whole triangle.
                        if (d.sqrMagnitude > radius * radius || Vector3.Dot(p.nrm[i], normal) < 0.15f)
                        {
                            near = false;
                            break;
                        }
                        near = true;
                        float uu = Vector3.Dot(d, along);
                        float vv = Vector3.Dot(d, across);
                        // At least one corner must fall inside the length-by-width rectangle round
                        // the hit.
                        if (Mathf.Abs(uu) <= halfLength && Mathf.Abs(vv) <= halfWidth) hitTri = true;
                    }
                    // Only triangles that are both near and hit are copied.
                    if (!near || !hitTri) continue;
                    for (int k = 0; k < 3; k++)
                    {
                        int i = tri[t + k];
                        if (!map.TryGetValue(i, out int o))
                        {
                            o = pos.Count;
                            map[i] = o;
                            var d = p.pos[i] - bestPos;
                            // Lifted 1.5 mm off the skin to avoid z-fighting, then moved out of
                            // mesh space into the bone's bind space.
                            pos.Add(inverse.MultiplyPoint3x4(p.pos[i] + p.nrm[i] * 0.0015f));
                            nrm.Add(inverse.MultiplyVector(p.nrm[i]).normalized);
                            // U runs 0 to 1 over the length and V -1 to 1 over the width. Example:
                            // length 0.1 and a vertex 0.025 ahead give u = 0.75.
                            uv.Add(new Vector2(
                                Vector3.Dot(d, along) / Mathf.Max(1e-4f, length) + 0.5f,
                                Vector3.Dot(d, across) / Mathf.Max(1e-4f, halfWidth)));
                        }
                        tris.Add(o);
                    }
                }
            }
            // No triangle met both tests, so there is no patch.
            if (tris.Count == 0) return null;

            var mesh = new Mesh { name = "WoundPatch" };
            mesh.SetVertices(pos);
            mesh.SetNormals(nrm);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Pelvis or any bone from ThighL to FootR by enum value, so the leg bones must stay in one
        /// run in the Bone enum.
        /// </summary>
        private static bool IsLowerBone(int gameBone)
        {
            return gameBone == (int)Bone.Pelvis || gameBone >= (int)Bone.ThighL && gameBone <= (int)Bone.FootR;
        }

        /// <summary>
        /// Cuts every part, caps each cut once on the first part, then spreads new vertices over
        /// twist bones.
        /// </summary>
        private Build[] StumpBuilds(in DismemberState state)
        {
            var builds = new Build[m_Parts.Length];
            var segmentsPerCut = new Dictionary<int, List<Segment>>();
            for (int i = 0; i < m_Parts.Length; i++)
                builds[i] = CutWithSegments(m_Parts[i], in state, segmentsPerCut);

            // One cap pass per cut chain, using rim segments gathered from both parts.
            foreach (var entry in segmentsPerCut)
            {
                var loops = Loops(entry.Value);
                var cut = state.Get((LimbChain)entry.Key);
                // Stump caps face along the cut normal, away from the body.
                AddCap(builds[0], loops, in cut, true, m_Parts[0].tris.Length);
            }

            // Retwist runs after capping so cap and crossing vertices also ride the twist bones.
            for (int i = 0; i < m_Parts.Length; i++)
                Retwist(builds[i]);
            return builds;
        }

        /// <summary>Rebinds influences that belong to the other half of a
        /// bisected torso: to the chest in the upper half, to the pelvis in
        /// the lower one.</summary>
        private void Reweight(Build b, bool upperHalf)
        {
            // Influences on the wrong half are moved to the chest in the upper half or the pelvis
            // in the lower, so each half follows only its own bones.
            int to = upperHalf ? (int)Bone.Chest : (int)Bone.Pelvis;
            for (int i = 0; i < b.bw.Count; i++)
            {
                var w = b.bw[i];
                // Slot 0 is always checked; later slots only when they carry weight.
                if (IsLowerBone(GameBone(w.boneIndex0)) == upperHalf) w.boneIndex0 = to;
                if (w.weight1 > 0 && IsLowerBone(GameBone(w.boneIndex1)) == upperHalf) w.boneIndex1 = to;
                if (w.weight2 > 0 && IsLowerBone(GameBone(w.boneIndex2)) == upperHalf) w.boneIndex2 = to;
                if (w.weight3 > 0 && IsLowerBone(GameBone(w.boneIndex3)) == upperHalf) w.boneIndex3 = to;
                b.bw[i] = w;
            }
        }

        /// <summary>
        /// Concatenates two builds, shifting the second build's indices by the first's vertex
        /// count.
        /// </summary>
        private static Build Merge(Build a, Build c, int subs)
        {
            var m = new Build(subs);
            foreach (var src in new[] { a, c })
            {
                int offset = m.pos.Count;
                m.pos.AddRange(src.pos);
                m.nrm.AddRange(src.nrm);
                m.uv.AddRange(src.uv);
                m.bw.AddRange(src.bw);
                m.dom.AddRange(src.dom);
                // Submeshes are matched by index, and any beyond the merged build's count are
                // dropped.
                for (int s = 0; s < src.tris.Length && s < m.tris.Length; s++)
                    foreach (int v in src.tris[s])
                        m.tris[s].Add(v + offset);
            }
            return m;
        }

        /// <summary>The body cut in two across the torso, each half capped and
        /// bound to its own side.</summary>
        private Mesh[] BuildBisected(in DismemberState state, TorsoCut cut)
        {
            // The torso plane lies at cut.y along the bone's Y axis, in mesh space, with that axis
            // as its normal.
            var w = m_BindWorld[(byte)cut.bone];
            var point = w.MultiplyPoint3x4(new Vector3(0f, cut.y, 0f));
            var normal = w.MultiplyVector(Vector3.up).normalized;
            var axisPoint = w.MultiplyPoint3x4(Vector3.zero);
            int parts = m_Parts.Length;

            // Existing cuts and holes are applied first, so the bisection runs
            // over the current geometry.
            Build[] severed = state.Any || m_Holes.Count > 0
                ? CurrentBuilds(in state) : null;

            var lower = new Build[parts];
            var upper = new Build[parts];
            var lowerSeg = new List<Segment>();
            var upperSeg = new List<Segment>();
            for (int i = 0; i < parts; i++)
            {
                var p = m_Parts[i];
                Vector3[] pos = p.pos, nrm = p.nrm;
                Vector2[] uv = p.uv;
                BoneWeight[] bw = p.bw;
                int[] dom = p.dom;
                int[][] tris = p.tris;
                // Existing stump and hole builds, cap submeshes included, replace the intact
                // arrays as input.
                if (severed != null)
                {
                    var st = severed[i];
                    pos = st.pos.ToArray(); nrm = st.nrm.ToArray(); uv = st.uv.ToArray();
                    bw = st.bw.ToArray(); dom = st.dom.ToArray();
                    tris = new int[st.tris.Length][];
                    for (int s = 0; s < tris.Length; s++) tris[s] = st.tris[s].ToArray();
                }
                int n = pos.Length;
                var side = new float[n];
                var distal = new bool[n];
                // Upper half counts as distal, so the plane decides only for pelvis and chest
                // vertices.
                for (int v = 0; v < n; v++)
                {
                    side[v] = Vector3.Dot(normal, pos[v] - point);
                    int dom2 = dom[v];
                    // Pelvis and chest vertices go by the plane; every other
                    // bone goes with its half of the body.
                    distal[v] = dom2 == (int)Bone.Pelvis || dom2 == (int)Bone.Chest
                        ? side[v] > 0f : !IsLowerBone(dom2);
                }
                int subs = p.tris.Length;
                lower[i] = new Build(subs);
                upper[i] = new Build(subs);
                // The lower half keeps the negative side, and its crossings are bound to the
                // pelvis.
                SliceCore(pos, nrm, uv, bw, dom, tris, side, distal,
                    false, (int)Bone.Pelvis, lower[i], lowerSeg);
                // The upper half keeps the positive side, and its crossings are bound to the
                // chest.
                SliceCore(pos, nrm, uv, bw, dom, tris, side, distal,
                    true, (int)Bone.Chest, upper[i], upperSeg);
                // Any influence reaching across the split is moved to the half's own torso bone.
                Reweight(lower[i], false);
                Reweight(upper[i], true);
            }

            // Seeds depend only on the cut height, so a given bisection gives the same caps.
            int seed = 4001 + Mathf.RoundToInt(cut.y * 1000f);
            // The plane normal doubles as the axis direction, so the axis crosses the plane at the
            // bone's axis point.
            int subs0 = m_Parts[0].tris.Length;
            // The lower piece's cap faces up the torso, the upper piece's down.
            AddCapAt(lower[0], Loops(lowerSeg), point, normal, axisPoint,
                normal, (int)Bone.Pelvis, cut.bone, true, subs0, seed);
            // The upper cap is bound to the chest and faces down.
            AddCapAt(upper[0], Loops(upperSeg), point, normal, axisPoint,
                normal, (int)Bone.Chest, cut.bone, false, subs0, seed + 7);

            var meshes = new Mesh[parts];
            for (int i = 0; i < parts; i++)
            {
                // Each part's two halves become one mesh, so one renderer draws both.
                var merged = Merge(lower[i], upper[i], m_Parts[i].tris.Length);
                bool any = false;
                foreach (var s in merged.tris) any |= s.Count > 0;
                // A part with no triangles left gets no mesh, and BuildCorpse falls back to the
                // renderer's current one.
                if (any)
                    meshes[i] = ToMesh(merged, m_Parts[i].name + "Bisected", m_Parts[i].intact);
            }
            return meshes;
        }

        /// <summary>Rebuilds the body's renderers on a set of corpse bones,
        /// with its own finger, twist and face bones, keeping the current cuts
        /// and, if asked, splitting the torso.</summary>
        public void BuildCorpse(Transform[] corpseBones, List<Mesh> ownedMeshes,
            in DismemberState state = default, TorsoCut? bisect = null)
        {
            // Stays null unless a bisection is asked for and succeeds.
            Mesh[] bodyMeshes = null;
            if (bisect.HasValue)
            {
                // Exceptions from bisection are logged, and the corpse is built from the current
                // meshes instead.
                try { bodyMeshes = BuildBisected(in state, bisect.Value); }
                catch (System.Exception e)
                {
                    // A failed bisection must not cost the corpse: the whole
                    // body is shown instead.
                    Debug.LogWarning("[AlsaTo] bisected corpse mesh failed, whole body shown: " + e.Message);
                }
            }

            int standard = BoneCount;
            var bones = new Transform[m_Bones.Length];
            // The corpse palette repeats the live layout (game bones, fingers, twists, face), so
            // the meshes' bone indices still line up.
            for (int i = 0; i < standard; i++) bones[i] = corpseBones[i];
            for (int i = 0; i < m_Fingers.Length; i++)
            {
                var f = m_Model.fingers[i];
                // New finger transforms chain like the live ones and copy their current local
                // poses.
                var parent = f.segment <= 1
                    ? corpseBones[m_FingerHandBone[i]]
                    : bones[standard + i - 1];
                var o = new GameObject(f.name) { layer = Layers.Gib }.transform;
                o.SetParent(parent, false);
                // Copying local poses freezes the current finger curl on the corpse.
                o.localPosition = m_Fingers[i].localPosition;
                o.localRotation = m_Fingers[i].localRotation;
                bones[standard + i] = o;
            }
            for (int i = 0; i < m_Twists.Length; i++)
            {
                var o = new GameObject(m_Twists[i].name) { layer = Layers.Gib }.transform;
                o.SetParent(corpseBones[(byte)m_Model.twists[i].bone], false);
                // Twist bones copy their current local rotation, so the roll stays as it was.
                o.localRotation = m_Twists[i].localRotation;
                bones[standard + m_Fingers.Length + i] = o;
            }
            if (m_Face.Length > 0)
            {
                var faceBones = new Transform[m_Face.Length];
                for (int i = 0; i < m_Face.Length; i++)
                {
                    var o = new GameObject(m_Face[i].name) { layer = Layers.Gib }.transform;
                    o.SetParent(corpseBones[(byte)Bone.Head], false);
                    o.localPosition = m_Face[i].localPosition;
                    o.localRotation = m_Face[i].localRotation;
                    faceBones[i] = o;
                    bones[standard + m_Fingers.Length + m_Twists.Length + i] = o;
                }
                // The last face pose is handed over, not sampled back.
                var corpseFace = corpseBones[(byte)Bone.Head].gameObject.AddComponent<CorpseFace>();
                // The corpse face gets the live face bones' definitions and the last clamped pose
                // values.
                corpseFace.bones = faceBones;
                corpseFace.defs = m_Model.face;
                corpseFace.jaw = m_Jaw;
                corpseFace.lids = m_Lids;
                corpseFace.brows = m_Brows;
                corpseFace.mouth = m_Mouth;
            }

            // One skinned renderer per part, placed beside the corpse root bone.
            for (int i = 0; i < m_Parts.Length; i++)
            {
                var p = m_Parts[i];
                if (p.smr == null) continue;
                var mesh = p.smr.sharedMesh;
                if (mesh == null) continue;
                var mats = p.smr.sharedMaterials;
                // A bisected mesh replaces the part's mesh and needs the three cap materials.
                if (bodyMeshes != null && bodyMeshes[i] != null)
                {
                    mesh = bodyMeshes[i];
                    ownedMeshes?.Add(mesh);
                    mats = WithCapMaterials(p.mats);
                }
                else if (p.generated != null && mesh == p.generated)
                {
                    // The generated mesh is duplicated, so a later Rebuild freeing the live one
                    // leaves the corpse intact.
                    mesh = Object.Instantiate(p.generated);
                    ownedMeshes?.Add(mesh);
                }

                var corpse = new GameObject(p.name) { layer = Layers.Gib };
                // The renderer sits under the root bone's parent, beside the bones it reads.
                corpse.transform.SetParent(corpseBones[0].parent, false);
                var smr = corpse.AddComponent<SkinnedMeshRenderer>();
                smr.sharedMesh = mesh;
                smr.bones = bones;
                smr.rootBone = corpseBones[0];
                smr.sharedMaterials = mats;
                // The live body's fixed bounds are reused.
                smr.localBounds = p.smr.localBounds;
                // Corpse renderers update off screen, unlike the live body.
                smr.updateWhenOffscreen = true;
            }
        }
    }
}
