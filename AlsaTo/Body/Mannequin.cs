/*
 * Builds and drives a character body's visuals. Build uses a skinned character model when the
 * chosen one has a body mesh; otherwise it assembles a procedural mannequin from profile segments,
 * ellipsoids and jointed finger rigs parented to the avatar's bones. ApplyState stores the
 * DismemberState that wounds, skin opening and severing read later. With a skinned body, most
 * calls are forwarded to SkinnedBody and the procedural path is skipped. Nothing works until Build
 * has run, and SetBodyType rebuilds in place and reapplies the saved state. CreateSeveredPiece and
 * CreateCorpse copy meshes onto new corpse-layer objects and move wound decals onto them.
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
    /// Runtime mannequin: a skinned character model when one is assigned, otherwise authored segment meshes,
    /// hand rigs, wounds, live cuts and corpse conversion. Mutable cut data is reached through the body's current
    /// DismemberState.
    /// </summary>
    public sealed class Mannequin : MonoBehaviour
    {
        /// <summary>
        /// Layer given to severed pieces, corpse bones, corpse meshes and every decal or part moved
        /// onto them.
        /// </summary>
        const int CorpseLayer = Layers.Gib;
        /// <summary>
        /// The head mesh and head wound patches both use these values, so a wound patch lies on the
        /// same ellipsoid the head is drawn with.
        /// </summary>
        static readonly Vector3 s_HeadCenter = new Vector3(0f, .015f, -.005f);
        static readonly Vector3 s_HeadRadii = new Vector3(.085f, .112f, .1f);

        public AvatarView view;
        public Material skin, flesh, bone;
        [Tooltip("Tissue atlas (vessels, nerves, windpipe on cut faces).")] public Material tissue;
        [Tooltip("Small intestine (the bowel packed inside the belly).")] public Material gut;
        [Tooltip("Belt pouch, straps.")] public Material leather;
        [Tooltip("Bandage rolls.")] public Material linen;
        [Tooltip("Skinned character models by BodyType (male, female). Empty: the procedural mannequin.")]
        public CharacterModel[] characters;
        public BodyType bodyType;
        /// <summary>
        /// Saved by Build. PlaneFor reads bone lengths from it, BuildHand reads the wrist offset,
        /// and SetBodyType rebuilds with it.
        /// </summary>
        AvatarConfig m_Cfg;
        /// <summary>
        /// The last state passed to ApplyState, and the default until then; IsHiddenByCut,
        /// OpenSkin, AddWound and CreateCorpse read it.
        /// </summary>
        DismemberState m_State;
        /// <summary>
        /// Set only when the chosen model has a body mesh; when it is non-null, most methods take
        /// the skinned path.
        /// </summary>
        SkinnedBody m_Skinned;
        /// <summary>
        /// Created on the first successful OpenSkin and reused after that; Teardown destroys it.
        /// </summary>
        Anatomy m_Inside;
        /// <summary>
        /// When set, the anatomy is built with the LocalHidden layer as its second layer instead of
        /// this object's layer.
        /// </summary>
        [System.NonSerialized] public bool ownHead;
        bool m_Built;
        /// <summary>
        /// Every procedural renderer, including joint spheres and phalanges; ApplyState and
        /// CreateCorpse walk this list.
        /// </summary>
        readonly List<Part> m_Parts = new List<Part>();
        /// <summary>
        /// Maps a bone to its profile segment so cuts and wounds can follow the limb's shape; a
        /// later Seg on the same bone replaces the entry.
        /// </summary>
        readonly Dictionary<Bone, Part> m_Segments = new Dictionary<Bone, Part>();
        readonly HandRig[] m_Hands = new HandRig[2];
        readonly List<Renderer> m_Skin = new List<Renderer>();
        readonly List<Renderer> m_OwnerHidden = new List<Renderer>();
        readonly List<WoundDecal> m_Wounds = new List<WoundDecal>();
        /// <summary>
        /// First-joint rotation of each finger, captured on the first pose so curl is applied on
        /// top of the rest orientation.
        /// </summary>
        readonly Dictionary<Finger, Quaternion> m_BaseRot = new Dictionary<Finger, Quaternion>();
        /// <summary>
        /// Static, so meshes are shared by every mannequin; an entry whose mesh has been destroyed
        /// compares equal to null and is built again.
        /// </summary>
        static readonly Dictionary<string, Mesh> s_MeshCache = new Dictionary<string, Mesh>();
        /// <summary>
        /// intact is the cached mesh given at creation; generated is a stump mesh this part owns
        /// and destroys when it is replaced.
        /// </summary>
        sealed class Part { public Bone bone; public MeshFilter filter; public MeshRenderer renderer; public Mesh intact, generated; public SegmentProfile profile; }
        /// <summary>
        /// maxCurl holds the degrees each joint bends at full curl, one entry per joint.
        /// </summary>
        sealed class Finger { public Transform[] joints; public float[] maxCurl; public bool thumb; }

        sealed class HandRig
        {
            /// <summary>
            /// The curl values are smoothed toward their targets each pose; side is -1 for the left
            /// hand and +1 for the right and flips the bend direction.
            /// </summary>
            public float curlRest, curlIndex, curlThumb, side;
            public readonly List<Finger> fingers = new List<Finger>();
        }

        /// <summary>The body's own gore opened (`OpenSkin`): the lumen is visible.</summary>
        public bool Opened => m_Inside != null && m_Inside.Visible;

        /// <summary>Open the flexible body on a torso site: cut the surface and show the lumen.</summary>
        public bool OpenSkin(Bone bone, Vector3 worldCenter, Vector3 worldAlong, float length, float width)
        {
            // Fails before Build, on the procedural body (no skin to cut), and on a bone already
            // removed.
            if (!m_Built || m_Skinned == null || m_State.IsBoneRemoved(bone)) return false;
            // Hands and feet are never opened.
            if (bone == Bone.HandL || bone == Bone.HandR || bone == Bone.FootL || bone == Bone.FootR) return false;
            // The anatomy is only created or shown once the skinned body has accepted the hole.
            if (!m_Skinned.AddHole(bone, worldCenter, worldAlong, length, width)) return false;
            // The anatomy is built once, sized to the trunk fit measured at the first opening.
            if (m_Inside == null)
            {
                var cfg = GameConfig.Instance;
                var gutMat = gut != null ? gut : GoreFX.GutMaterial;
                var trunkFit = m_Skinned.MeasureFit();
                // The key is "character" plus the body type's byte value, so body type 1 gives
                // "character1".
                m_Inside = new Anatomy(view.bones, m_Cfg, cfg.anatomy, in trunkFit,
                    "character" + ((byte)bodyType), this.bone, tissue, gutMat, gameObject.layer,
                    ownHead ? Layers.LocalHidden : gameObject.layer,
                    m_Skinned.InsideParent);
            }
            // Shown against the current cut state so removed parts stay hidden inside.
            m_Inside.Show(true, in m_State);
            return true;
        }

        public void CloseSkin()
        {
            // Closing only clears holes and hides the anatomy; the anatomy is kept for the next
            // OpenSkin.
            if (m_Skinned != null) m_Skinned.ClearHoles();
            m_Inside?.Show(false, in m_State);
        }

        public void HideInside() => m_Inside?.Show(false, in m_State);

        public bool IsSkinned => m_Skinned != null;
        public bool HasFace => m_Skinned != null && m_Skinned.HasFace;

        public void SetFace(float jaw, float lids, float brows, float mouth = 0f)
        {
            if (m_Skinned != null) m_Skinned.SetFace(jaw, lids, brows, mouth);
        }

        /// <summary>
        /// The procedural body has no model, so a fixed tone is returned instead.
        /// </summary>
        public Color SkinTone => m_Skinned != null ? m_Skinned.Model.skinTone : new Color(0.74f, 0.72f, 0.69f);

        /// <summary>
        /// Indexes by body type, clamped to the array. With one entry and type 1, the index becomes
        /// 0. A null slot falls back to the first entry; if that is also null, the procedural body
        /// is built.
        /// </summary>
        CharacterModel ModelFor(BodyType t)
        {
            if (characters == null || characters.Length == 0) return null;
            var m = characters[Mathf.Clamp((int)t, 0, characters.Length - 1)];
            return m != null ? m : characters[0];
        }

        /// <summary>All character skins.</summary>
        public IReadOnlyList<Renderer> SkinRenderers => m_Skin;

        /// <summary>Skin parts the own body must hide.</summary>
        public IReadOnlyList<Renderer> OwnerHiddenRenderers => m_OwnerHidden;

        /// <summary>Built (Build has run), whether as a character or the capsule body.</summary>
        public bool Built => m_Built;

        /// <summary>
        /// Assumes view.bones is indexed by the Bone enum; the result is null for an unassigned
        /// slot.
        /// </summary>
        Transform B(Bone b) => view.bones[(int)b];

        /// <summary>
        /// Builds a mesh only when the key is absent or its mesh was destroyed; otherwise returns
        /// the stored one.
        /// </summary>
        static Mesh Cached(string key, System.Func<Mesh> make)
        {
            if (!s_MeshCache.TryGetValue(key, out var m) || m == null) s_MeshCache[key] = m = make();
            return m;
        }

        /// <summary>Swap the character skin: tears the body down and builds the new one in place. The dismember state carries over.</summary>
        public void SetBodyType(BodyType t)
        {
            // Already built with this type: nothing to do. Not built yet: only the type is
            // recorded for the next Build.
            if (m_Built && t == bodyType) return;
            bodyType = t;
            if (!m_Built) return;
            // The config and cut state are saved so the rebuilt body receives the same ones.
            var cfg = m_Cfg;
            var state = m_State;
            Teardown();
            Build(cfg);
            ApplyState(in state);
        }

        void Teardown()
        {
            // The anatomy is dropped too; a later OpenSkin creates it again for the new body.
            m_Skinned?.Destroy(); m_Skinned = null;
            m_Inside?.Destroy(); m_Inside = null;
            foreach (var part in m_Parts)
            {
                // Only owned stump meshes are destroyed; intact meshes live in the shared cache
                // and are kept.
                if (part.generated != null) Destroy(part.generated);
                if (part.renderer != null) Destroy(part.renderer.gameObject);
            }
            foreach (var hand in m_Hands)
                if (hand != null)
                    foreach (var f in hand.fingers)
                        if (f.joints.Length > 0 && f.joints[0] != null) Destroy(f.joints[0].gameObject);
            m_Parts.Clear(); m_Segments.Clear(); m_Skin.Clear(); m_OwnerHidden.Clear();
            // Base rotations are keyed by the old Finger objects, so they are cleared along with
            // the rigs.
            m_BaseRot.Clear();
            m_Hands[0] = m_Hands[1] = null;
            m_Built = false;
        }

        public void Build(AvatarConfig cfg)
        {
            // Build does nothing a second time; Teardown must clear the flag first.
            if (m_Built) return;
            m_Cfg = cfg;

            var model = ModelFor(bodyType);
            // The skinned path returns early and creates no procedural parts, segments or hand
            // rigs.
            if (model != null && model.body != null)
            {
                m_Skinned = new SkinnedBody(model, cfg, transform, view.bones, flesh, bone, gameObject.layer, tissue);
                foreach (var r in m_Skinned.Renderers) m_Skin.Add(r);
                // Only the head renderer is marked for the owner to hide.
                if (m_Skinned.HeadRenderer != null) m_OwnerHidden.Add(m_Skinned.HeadRenderer);
                m_Built = true;
                return;
            }

            float upperArmLength = cfg.upperArmLength, forearmLength = cfg.forearmLength;
            float thighLength = cfg.thighLength, shinLength = cfg.shinLength;
            float neckLength = cfg.neckLength;

            // Torso, neck and limb segments carry profiles, so cuts rebuild them as stumps and
            // wounds follow their shape; the neck and head pieces pass true to be hidden from the
            // owner.
            Seg(Bone.Pelvis, "Pelvis", new SegmentProfile(true, false,
                new ProfileKey(-.135f, .05f, .045f), new ProfileKey(-.11f, .13f, .09f), new ProfileKey(-.04f, .162f, .104f),
                new ProfileKey(.05f, .152f, .098f), new ProfileKey(.19f, .138f, .094f)), false);
            Seg(Bone.Chest, "Chest", new SegmentProfile(false, true,
                new ProfileKey(-.13f, .138f, .094f), new ProfileKey(-.05f, .148f, .1f), new ProfileKey(.05f, .168f, .11f),
                new ProfileKey(.13f, .178f, .104f), new ProfileKey(.18f, .148f, .086f), new ProfileKey(.215f, .055f, .048f)), false);
            Seg(Bone.Neck, "Neck", new SegmentProfile(false, false,
                new ProfileKey(-.030f, .056f, .053f), new ProfileKey(neckLength * .4f, .046f, .045f),
                new ProfileKey(neckLength + .035f, .050f, .048f)), true);
            // Head pieces are profile-less ellipsoids on the head bone, so a cut there produces no
            // stump for them.
            Static(Bone.Head, "Head", MannequinMesh.Ellipsoid("Head", s_HeadCenter, s_HeadRadii, 12, 20), true);
            Static(Bone.Head, "Jaw", MannequinMesh.Ellipsoid("Jaw", new Vector3(0f, -.055f, .03f), new Vector3(.058f, .045f, .065f), 12, 20), true);
            Static(Bone.Head, "Nose", MannequinMesh.Ellipsoid("Nose", new Vector3(0f, -.004f, .098f), new Vector3(.014f, .022f, .020f), 8, 10), true);
            Static(Bone.Head, "EarL", MannequinMesh.Ellipsoid("Ear", new Vector3(-.084f, .005f, -.012f), new Vector3(.012f, .026f, .018f), 8, 10), true);
            Static(Bone.Head, "EarR", MannequinMesh.Ellipsoid("Ear", new Vector3(.084f, .005f, -.012f), new Vector3(.012f, .026f, .018f), 8, 10), true);

            // Left first, then right; sx mirrors x positions for the left side.
            foreach (bool left in new[] { true, false })
            {
                float sx = left ? -1f : 1f;
                Bone upper = left ? Bone.UpperArmL : Bone.UpperArmR, lower = left ? Bone.ForearmL : Bone.ForearmR,
                     hand = left ? Bone.HandL : Bone.HandR, thigh = left ? Bone.ThighL : Bone.ThighR,
                     shin = left ? Bone.ShinL : Bone.ShinR, foot = left ? Bone.FootL : Bone.FootR;
                // Joint spheres are static parts on the distal bone of each joint, for example the
                // elbow sphere on the forearm.
                Static(upper, "Shoulder", Sphere("Shoulder", .054f), false);
                Seg(upper, "UpperArm", new SegmentProfile(false, false, new ProfileKey(0f, .050f, .047f),
                    new ProfileKey(upperArmLength * .3f, .050f, .046f), new ProfileKey(upperArmLength * .75f, .042f, .038f), new ProfileKey(upperArmLength, .037f, .034f)), false);
                Static(lower, "Elbow", Sphere("Elbow", .038f), false);
                Seg(lower, "Forearm", new SegmentProfile(false, false, new ProfileKey(0f, .038f, .035f),
                    new ProfileKey(forearmLength * .22f, .043f, .037f), new ProfileKey(forearmLength * .7f, .033f, .027f), new ProfileKey(forearmLength, .026f, .021f)), false);
                // Index 0 is the left hand and 1 the right, matching the lookup in SetHandPose.
                BuildHand(hand, sx, left ? 0 : 1);
                Static(thigh, "Hip", Sphere("Hip", .078f), false);
                Seg(thigh, "Thigh", new SegmentProfile(false, false, new ProfileKey(0f, .082f, .080f),
                    new ProfileKey(thighLength * .3f, .076f, .074f), new ProfileKey(thighLength * .75f, .058f, .057f), new ProfileKey(thighLength, .050f, .050f)), false);
                Static(shin, "Knee", Sphere("Knee", .052f), false);
                Seg(shin, "Shin", new SegmentProfile(false, false, new ProfileKey(0f, .050f, .050f),
                    new ProfileKey(shinLength * .25f, .054f, .056f), new ProfileKey(shinLength * .7f, .040f, .042f), new ProfileKey(shinLength, .032f, .032f)), false);
                Static(foot, "Ankle", Sphere("Ankle", .034f), false);
                Static(foot, "Foot", MannequinMesh.Ellipsoid("Foot", new Vector3(0f, -.035f, .055f), new Vector3(.048f, .035f, .125f), 12, 20), false);
                Static(foot, "Heel", MannequinMesh.Ellipsoid("Heel", new Vector3(0f, -.038f, -.035f), new Vector3(.038f, .032f, .040f), 8, 12), false);
            }
            m_Built = true;
        }

        /// <summary>
        /// Keyed by radius only, so any two spheres with the same radius share one mesh, named
        /// after whichever was built first.
        /// </summary>
        static Mesh Sphere(string name, float r) => Cached("sphere" + r, () => MannequinMesh.Ellipsoid(name, Vector3.zero, Vector3.one * r, 12, 20));

        /// <summary>
        /// The parent defaults to the bone's transform. Meshes with three or more submeshes get
        /// skin, flesh and bone materials; all others get skin only.
        /// </summary>
        MeshRenderer NewPart(Bone bone, string name, Mesh mesh, bool ownerHidden, Transform parent = null)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent != null ? parent : B(bone), false);
            go.layer = gameObject.layer;
            var f = go.AddComponent<MeshFilter>(); f.sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            // this.bone is the bone material field; the parameter named bone shadows it.
            r.sharedMaterials = mesh.subMeshCount >= 3 ? new[] { skin, flesh, this.bone } : new[] { skin };
            m_Skin.Add(r);
            if (ownerHidden) m_OwnerHidden.Add(r);
            // Every part is registered with its intact mesh, which ApplyState restores when a cut
            // goes away.
            m_Parts.Add(new Part { bone = bone, filter = f, renderer = r, intact = mesh });
            return r;
        }

        void Static(Bone bone, string name, Mesh mesh, bool ownerHidden) => NewPart(bone, name, mesh, ownerHidden);

        void Seg(Bone bone, string name, SegmentProfile profile, bool ownerHidden)
        {
            // The key combines the name and profile.Y1, so bodies whose configs give the same Y1
            // for a segment reuse one mesh.
            var mesh = Cached("seg" + name + profile.Y1, () => MannequinMesh.Segment(name, profile, null, false, .32f));
            NewPart(bone, name, mesh, ownerHidden);
            // NewPart has just appended this part, so it is the last entry.
            var part = m_Parts[m_Parts.Count - 1];
            part.profile = profile;
            m_Segments[bone] = part;
        }

        void BuildHand(Bone handBone, float sx, int handIndex)
        {
            // The local function captures wristOffset itself, so the x flip on the next lines
            // applies to every later call.
            Vector3 wristOffset = m_Cfg.wristOffset;
            Vector3 G(float x, float y, float z) => new Vector3(x * sx, y, z) - wristOffset;
            // Example for the left hand (sx = -1) with wristOffset (.01, 0, 0): the offset becomes
            // (-.01, 0, 0), and G(.031, ...) yields x = -.031 + .01 = -.021.
            wristOffset.x *= sx;
            var h = B(handBone);
            NewPart(handBone, "Wrist", Sphere("Wrist", .025f), false).transform.localPosition = Vector3.zero;
            // Cached per side, so the left and right keys build separate palm meshes.
            var palm = Cached("palm" + sx, () => MannequinMesh.Ellipsoid("Palm", Vector3.zero, new Vector3(.019f, .044f, .047f), 10, 16));
            NewPart(handBone, "Palm", palm, false).transform.localPosition = G(.031f, .012f, -.002f);
            var heel = Cached("heel" + sx, () => MannequinMesh.Ellipsoid("PalmHeel", Vector3.zero, new Vector3(.020f, .025f, .035f), 8, 12));
            NewPart(handBone, "PalmHeel", heel, false).transform.localPosition = G(.026f, .040f, -.012f);

            var rig = new HandRig { side = sx };
            // Finger 0 is the one SetHandPose drives from the trigger; the other three share the
            // grip curl.
            float[] fingerZ = { .028f, .008f, -.012f, -.031f };
            float[][] lengths = { new[] { .040f, .025f, .021f }, new[] { .044f, .028f, .022f }, new[] { .041f, .026f, .021f }, new[] { .033f, .020f, .018f } };
            float[] radii = { .0094f, .0098f, .0092f, .0082f };
            for (int i = 0; i < 4; i++)
            {
                // The last finger's root sits a little higher and further toward the palm than the
                // others.
                Vector3 root = i == 3 ? G(.031f, -.022f, fingerZ[i]) : G(.034f, -.027f, fingerZ[i]);
                // The opening direction runs mostly down the hand's -Y axis, tilted along x by
                // side.
                Vector3 open = new Vector3(-.15f * sx, -1f, 0f).normalized;
                // The three values are each joint's maximum bend in degrees.
                rig.fingers.Add(MakeFinger(handBone, h, "Finger" + i, root, open, Vector3.forward, lengths[i], radii[i], false, new[] { 80f, 100f, 70f }));
            }

            Vector3 thumbRoot = G(.022f, .016f, .036f);
            var thumbOpen = new Vector3(-.35f * sx, -.7f, .62f).normalized;
            // The thumb is added last with the thumb flag, so it takes the thumb curl rather than
            // the index or grip curl.
            rig.fingers.Add(MakeFinger(handBone, h, "Thumb", thumbRoot, thumbOpen, new Vector3(.25f * sx, -.15f, 1f).normalized, new[] { .032f, .029f, .025f }, .0108f, true, new[] { 35f, 55f, 45f }));
            m_Hands[handIndex] = rig;
        }

        Finger MakeFinger(Bone handBone, Transform hand, string name, Vector3 root, Vector3 open, Vector3 wrapAxis, float[] lengths, float radius, bool thumb, float[] maxCurl)
        {
            var finger = new Finger { joints = new Transform[lengths.Length], maxCurl = maxCurl, thumb = thumb };
            Transform parent = hand;
            // The joint's local Y points along open, which is why child joints are offset along Y;
            // local Z is wrapAxis made perpendicular to open, and SetHandPose bends about it.
            var baseRot = Quaternion.LookRotation(Vector3.ProjectOnPlane(wrapAxis, open).normalized, open);
            for (int j = 0; j < lengths.Length; j++)
            {
                var joint = new GameObject($"{name}_{j}").transform;
                joint.SetParent(parent, false);
                // Each later joint sits at the end of the previous phalanx, along local Y by that
                // phalanx's length.
                joint.localPosition = j == 0 ? root : new Vector3(0f, lengths[j - 1], 0f);
                joint.localRotation = j == 0 ? baseRot : Quaternion.identity;
                joint.gameObject.layer = gameObject.layer;
                // The radius tapers by .9 per joint. With radius .0094, joint 0 runs from .0094 to
                // .00846 and joint 1 from .00846 to about .00761. The key holds the length and the
                // start radius.
                var m = Cached($"phal{lengths[j]:F3}_{radius * Mathf.Pow(.9f, j):F4}", () => MannequinMesh.Capsule("Phalanx", lengths[j], radius * Mathf.Pow(.9f, j), radius * Mathf.Pow(.9f, j + 1)));
                // The phalanx is parented to the joint but registered under the hand bone, so hand
                // removal and hand cuts in ApplyState hide it.
                NewPart(handBone, "Phalanx", m, false, joint);
                finger.joints[j] = joint;
                parent = joint;
            }
            return finger;
        }

        /// <summary>A display frame changed the body pose: re-twist the skinned body (cheap).</summary>
        public void PoseChanged()
        {
            // Only the skinned body needs this; the procedural body follows its bones directly.
            if (m_Built) m_Skinned?.UpdateTwist();
        }

        /// <summary>Where a point just over a skin surface really is now: the twisting surface bone it belongs to.</summary>
        public Transform SkinBone(Bone bone, Vector3 worldPoint)
        {
            var fallback = B(bone);
            if (!m_Built || m_Skinned == null || fallback == null) return fallback;
            // Falls back to the plain bone when the body is procedural or no twist bone covers
            // that local point.
            return m_Skinned.TwistBoneAt(bone, fallback.InverseTransformPoint(worldPoint)) ?? fallback;
        }

        /// <summary>Index finger descriptor of a skinned hand.</summary>
        public bool IndexFinger(Hand h, out Vector3 tip, out Vector3 knuckle, out Vector3 along)
        {
            // The outputs are defaulted first so they are assigned on every path, including an
            // unbuilt or procedural body.
            tip = knuckle = along = default;
            return m_Built && m_Skinned != null && m_Skinned.IndexFinger(h, out tip, out knuckle, out along);
        }

        /// <summary>Curl the hand rigs from grip/trigger input; a skinned hand also gets the held object's grip shape
        /// when something is held.</summary>
        public void SetHandPose(Hand h, float grip, float trigger, bool holding, float dt, Transform held = null)
        {
            if (!m_Built) return;
            if (m_Skinned != null)
            {
                // When holding, the curls are fixed; otherwise the input maps linearly. Grip .5
                // gives .06 + .86 × .5 = .49.
                float curl = holding ? .74f : .06f + .86f * Mathf.Clamp01(grip);
                float index = holding ? .7f : .06f + .86f * Mathf.Clamp01(trigger);
                float thumb = holding ? .8f : .08f + .6f * Mathf.Max(grip, trigger);
                var handling = GameConfig.Instance.handling;
                m_Skinned.PoseHand(h, thumb, index, curl, holding,
                    holding ? GripShapes.For(held) : null, dt, handling == null || handling.fingerPhysics);
                return;
            }

            var rig = m_Hands[h == Hand.Left ? 0 : 1];
            if (rig == null) return;
            // The procedural rig uses its own constants and is smoothed below, unlike the skinned
            // call.
            float rest = holding ? .72f : .08f + .85f * Mathf.Clamp01(grip);
            float index2 = holding ? .68f : .08f + .85f * Mathf.Clamp01(trigger);
            float thumb2 = holding ? .75f : .1f + .6f * Mathf.Max(grip, trigger);
            // Exponential smoothing that does not depend on frame rate: at dt = 1/60, a = 1 -
            // e^-0.3 ≈ .26. A zero or negative dt gives a = 0, so the pose does not move.
            float a = 1f - Mathf.Exp(-18f * Mathf.Max(0f, dt));
            rig.curlRest = Mathf.Lerp(rig.curlRest, rest, a);
            rig.curlIndex = Mathf.Lerp(rig.curlIndex, index2, a);
            rig.curlThumb = Mathf.Lerp(rig.curlThumb, thumb2, a);
            for (int i = 0; i < rig.fingers.Count; i++)
            {
                var f = rig.fingers[i];
                // The thumb takes the thumb curl, finger 0 the index curl, and the rest the grip
                // curl.
                float curl = f.thumb ? rig.curlThumb : (i == 0 ? rig.curlIndex : rig.curlRest);
                for (int j = 0; j < f.joints.Length; j++)
                {
                    float angle = curl * f.maxCurl[j];
                    // Full curl on a middle joint of a finger bends it 100 degrees; multiplying by
                    // side mirrors the direction for the left hand.
                    var local = Quaternion.AngleAxis(-angle * rig.side, Vector3.forward);
                    // Only the first joint keeps its base orientation; later joints rotate from
                    // identity relative to their parent.
                    if (j == 0) f.joints[j].localRotation = BaseRotation(f) * local;
                    else f.joints[j].localRotation = local;
                }
            }
        }

        Quaternion BaseRotation(Finger f)
        {
            // The first call runs before joint 0 is rewritten, so it captures the base rotation
            // set by MakeFinger.
            if (!m_BaseRot.TryGetValue(f, out var q)) { q = f.joints[0].localRotation; m_BaseRot[f] = q; }
            return q;
        }

        CutPlane PlaneFor(Bone b, in LimbCut cut)
        {
            // The plane height is bone length times cut.T along the bone's local Y. A .3 bone with
            // T .5 cuts at y = .15, with the cut's normal.
            float H = m_Cfg.BoneLength(b) * cut.T;
            return new CutPlane(new Vector3(0f, H, 0f), cut.Normal);
        }

        /// <summary>Attaches a wound to the body's own bone, shaped like the limb right at the cut.</summary>
        public WoundDecal AddWound(Bone bone, Vector3 worldCenter, Vector3 worldAlong,
            float length, float width, Material material, float kind, Vector4 gash, float openTime, float delay = 0f, Vector4 inside = default)
        {
            if (!m_Built || material == null) return null;
            var target = B(bone);
            // No wound is made on a missing bone or on a bone already removed.
            if (target == null || m_State.IsBoneRemoved(bone)) return null;
            var local = target.InverseTransformPoint(worldCenter);
            var localAlong = target.InverseTransformDirection(worldAlong);
            // A living body wounds the mesh it is covered by; the mannequin wounds its ring lattice.
            Mesh patch;
            Transform owner = target;
            if (m_Skinned != null)
            {
                // The skinned surface patch is owned by the twist bone under the point; if there
                // is no patch, a flat patch on the plain bone is used.
                patch = m_Skinned.SurfacePatch(bone, worldCenter, worldAlong, length, width, out var skinBone);
                if (patch != null) owner = skinBone;
                else patch = GoreMesh.FlatPatch(local, target.InverseTransformDirection(worldCenter - target.position), localAlong, length, width);
            }
            else if (m_Segments.TryGetValue(bone, out var part) && part.profile != null)
                patch = GoreMesh.SegmentPatch(part.profile, local, localAlong, length, width, 18, 8);
            else if (bone == Bone.Head)
                patch = GoreMesh.EllipsoidPatch(s_HeadCenter, s_HeadRadii, local, localAlong, length, width, 14, 8);
            else
                patch = GoreMesh.FlatPatch(local, target.InverseTransformDirection(worldCenter - target.position), localAlong, length, width);
            var decal = WoundDecal.Create(owner, patch,
                material, kind, gash, openTime, delay, 1f, inside);
            // Bone and a center relative to the plain bone are stored for later cut tests and
            // severing, even when the owner is a twist bone.
            decal.bone = bone;
            decal.localCenter = local;
            // Decals destroyed elsewhere are purged before the list grows.
            m_Wounds.RemoveAll(x => x == null);
            m_Wounds.Add(decal);
            // A wound placed beyond an existing cut starts hidden.
            if (IsHiddenByCut(bone, local)) decal.gameObject.SetActive(false);
            return decal;
        }

        bool IsHiddenByCut(Bone bone, Vector3 local)
        {
            // On a removed bone every wound is hidden; on a cut bone only the part on the positive
            // side of the plane is hidden.
            if (m_State.IsBoneRemoved(bone)) return true;
            if (m_State.TryGetCut(bone, out var cut)) return PlaneFor(bone, in cut).Side(local) > 0f;
            return false;
        }

        public void ApplyState(in DismemberState state)
        {
            if (!m_Built) return;
            // Stored before the decal pass, because IsHiddenByCut reads m_State.
            m_State = state;
            m_Wounds.RemoveAll(x => x == null);
            // Each decal is re-tested, so restoring a limb shows its wounds again.
            foreach (var decal in m_Wounds) decal.gameObject.SetActive(!IsHiddenByCut(decal.bone, decal.localCenter));
            if (m_Skinned != null)
            {
                m_Skinned.ApplyState(in state);
                // Re-shown at its current visibility so the inside follows the new state without
                // opening or closing.
                if (m_Inside != null) m_Inside.Show(m_Inside.Visible, in state);
                return;
            }

            foreach (var p in m_Parts)
            {
                // Removed bones are only disabled; their mesh is left untouched.
                if (state.IsBoneRemoved(p.bone)) { p.renderer.enabled = false; continue; }
                p.renderer.enabled = true;
                // A cut segment gets a fresh stump on every call, even for an unchanged cut, and
                // the previous generated mesh is destroyed.
                if (p.profile != null && state.TryGetCut(p.bone, out var cut))
                {
                    var stump = MannequinMesh.Segment(p.renderer.name + "Stump", p.profile, PlaneFor(p.bone, in cut), false, .32f);
                    if (p.generated != null) Destroy(p.generated);
                    p.generated = stump; p.filter.sharedMesh = stump;
                    // Stumps always take all three materials.
                    p.renderer.sharedMaterials = new[] { skin, flesh, bone };
                }
                else if (p.filter.sharedMesh != p.intact)
                {
                    if (p.generated != null) Destroy(p.generated);
                    p.generated = null; p.filter.sharedMesh = p.intact;
                    p.renderer.sharedMaterials = p.intact.subMeshCount >= 3 ? new[] { skin, flesh, this.bone } : new[] { skin };
                }
            }

            // This runs after the first pass, which re-enabled everything: profile-less hand and
            // foot parts, including finger phalanges, are hidden when their own bone is cut,
            // because they cannot be sliced.
            foreach (var p in m_Parts)
                if (p.profile == null && state.TryGetCut(p.bone, out _) && (p.bone == Bone.HandL || p.bone == Bone.HandR || p.bone == Bone.FootL || p.bone == Bone.FootR))
                    p.renderer.enabled = false;
        }

        /// <summary>Builds a passive mesh piece for a cut; wounds behind the cut move with it.</summary>
        public GameObject CreateSeveredPiece(in LimbCut cut, out Vector3 cutPointWorld, out Vector3 cutNormalWorld)
        {
            Bone cb = cut.Bone;
            var cutBone = B(cb);
            var plane = PlaneFor(cb, in cut);
            // Computed from the procedural plane; the skinned path overwrites both outputs.
            cutPointWorld = cutBone.TransformPoint(plane.point);
            cutNormalWorld = cutBone.TransformDirection(plane.normal);
            var chain = LimbChains.ChainOf(cb);
            int order = LimbChains.Order(cb);

            if (m_Skinned != null)
            {
                var skinnedPiece = m_Skinned.CreateSeveredPiece(in cut, out cutPointWorld, out cutNormalWorld);
                // Even on the skinned path, wounds are sorted with the procedural plane and the
                // chain order.
                MoveWoundsToPiece(skinnedPiece, chain, order, cb, plane);
                return skinnedPiece;
            }

            var root = new GameObject("Severed_" + cb);
            // The piece's root sits at the cut point with the cut bone's rotation.
            root.transform.SetPositionAndRotation(cutPointWorld, cutBone.rotation);
            root.layer = CorpseLayer;

            foreach (var p in m_Parts)
            {
                // Parts further along the same chain go whole; parts on the cut bone itself are
                // shared and handled below.
                bool sameChain = LimbChains.ChainOf(p.bone) == chain;
                bool peripheral = sameChain && LimbChains.Order(p.bone) > order;
                bool shared = p.bone == cb;
                if (!peripheral && !shared) continue;

                Mesh mesh;
                Material[] mats;
                if (shared && p.profile != null)
                {
                    // Built from the same profile and plane as the stump, but with the flag that
                    // ApplyState passes as false set to true.
                    mesh = MannequinMesh.Segment(p.renderer.name + "Piece", p.profile, plane, true, .32f);
                    mats = new[] { skin, flesh, bone };
                }
                else if (shared && cb != Bone.HandL && cb != Bone.HandR && cb != Bone.FootL && cb != Bone.FootR) continue;
                else
                {
                    // Whole parts reuse the live mesh and material array rather than copying them.
                    mesh = p.filter.sharedMesh;
                    mats = p.renderer.sharedMaterials;
                }

                var go = new GameObject(p.renderer.name) { layer = CorpseLayer };
                go.transform.SetPositionAndRotation(p.renderer.transform.position, p.renderer.transform.rotation);
                // lossyScale is set as local scale before the SetParent that keeps world pose, so
                // the piece keeps its world size.
                go.transform.localScale = p.renderer.transform.lossyScale;
                go.transform.SetParent(root.transform, true);
                var f = go.AddComponent<MeshFilter>(); f.sharedMesh = mesh;
                var r = go.AddComponent<MeshRenderer>(); r.sharedMaterials = mats;
            }

            MoveWoundsToPiece(root, chain, order, cb, plane);
            return root;
        }

        void MoveWoundsToPiece(GameObject root, LimbChain chain, int order, Bone cb, CutPlane plane)
        {
            m_Wounds.RemoveAll(x => x == null);
            // The loop runs backwards so RemoveAt does not skip entries.
            for (int i = m_Wounds.Count - 1; i >= 0; i--)
            {
                var decal = m_Wounds[i];
                bool inPeripheral = LimbChains.ChainOf(decal.bone) == chain
                                    && LimbChains.Order(decal.bone) > order;
                // A wound on the cut bone moves only if its center lies on the positive side, the
                // same test that hid it.
                bool sharedBehind = decal.bone == cb
                                    && plane.Side(decal.localCenter) > 0f;
                if (!inPeripheral && !sharedBehind) continue;
                decal.transform.SetParent(root.transform, true);
                decal.gameObject.layer = CorpseLayer;
                // Reactivated because ApplyState may have hidden it as cut away.
                decal.gameObject.SetActive(true);
                m_Wounds.RemoveAt(i);
            }
        }

        public void Restore()
        {
            if (!m_Built) return;
            // A fresh state holds no cuts or removals, so every part and wound is shown again.
            var full = new DismemberState();
            ApplyState(in full);
        }

        /// <summary>Copies the body onto a detached bone set for a corpse; wounds and blood streams move with it.</summary>
        public GameObject CreateCorpse(out Transform[] corpseBones, List<Mesh> ownedMeshes, TorsoCut? bisect = null)
        {
            // Corpse bones are flat children of the root, each placed at its live bone's world
            // pose; a missing live bone leaves its clone at the root's origin.
            var corpse = new GameObject("Corpse") { layer = CorpseLayer };
            corpseBones = new Transform[(int)Bone.Count];
            for (int i = 0; i < (int)Bone.Count; i++)
            {
                var live = view.bones[i];
                var clone = new GameObject(((Bone)i).ToString()) { layer = CorpseLayer }.transform;
                clone.SetParent(corpse.transform, false);
                if (live != null) clone.SetPositionAndRotation(live.position, live.rotation);
                corpseBones[i] = clone;
            }

            // An unbuilt body yields bare bones only.
            if (!m_Built) return corpse;
            if (m_Skinned != null)
                m_Skinned.BuildCorpse(corpseBones, ownedMeshes, in m_State, bisect);
            // Inside anatomy is copied only if OpenSkin has created it.
            m_Inside?.CopyTo(corpseBones, in m_State, CorpseLayer);
            foreach (var part in m_Parts)
            {
                // Disabled parts (removed or hidden by a cut) are not copied.
                if (part.renderer == null || !part.renderer.enabled) continue;
                var mesh = part.filter.sharedMesh;
                if (mesh == null) continue;
                // A stump mesh is duplicated so the corpse keeps its own copy even after the live
                // part destroys its generated mesh; the copy goes to ownedMeshes when a list is
                // given.
                if (part.generated != null && mesh == part.generated)
                {
                    mesh = Object.Instantiate(part.generated);
                    ownedMeshes?.Add(mesh);
                }
                var go = new GameObject(part.renderer.name) { layer = CorpseLayer };
                var t = part.renderer.transform;
                go.transform.SetPositionAndRotation(t.position, t.rotation);
                go.transform.localScale = t.lossyScale;
                // Each copy hangs from the clone of its own bone, keeping its world pose.
                go.transform.SetParent(corpseBones[(int)part.bone], true);
                var f = go.AddComponent<MeshFilter>(); f.sharedMesh = mesh;
                var r = go.AddComponent<MeshRenderer>(); r.sharedMaterials = part.renderer.sharedMaterials;
            }

            // Every remaining wound moves to the corpse, and the list is cleared so the live body
            // stops tracking them.
            m_Wounds.RemoveAll(x => x == null);
            foreach (var decal in m_Wounds)
            {
                decal.transform.SetParent(corpseBones[(int)decal.bone], true);
                decal.gameObject.layer = CorpseLayer;
            }
            m_Wounds.Clear();

            for (int i = 0; i < (int)Bone.Count; i++)
            {
                var live = view.bones[i];
                if (live == null) continue;
                // Inactive streams are included; each one is reparented to a corpse bone and told
                // the heart stopped.
                foreach (var stream in live.GetComponentsInChildren<BloodStream>(true))
                {
                    stream.transform.SetParent(corpseBones[i], true);
                    stream.HeartStopped();
                }
            }
            // Entrails under the live pelvis are rebound to the corpse bone set.
            var trunk = view.bones[(int)Bone.Pelvis];
            if (trunk != null)
                foreach (var visceral in trunk.GetComponentsInChildren<Entrails>(true))
                    visceral.Rebind(corpseBones);
            return corpse;
        }
    }
}
