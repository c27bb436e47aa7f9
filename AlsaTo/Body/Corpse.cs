/*
 * Turns a dead avatar's mannequin into a timed ragdoll and reacts to weapon hits on it. Create
 * copies the mannequin, evicts the oldest corpses past the cap, then BuildPhysics adds a body,
 * collider and flesh marker per surviving bone, and Launch sets their starting motion. FixedUpdate
 * then twitches limbs for the throes period, and Update lays pools and smears, then sinks and
 * destroys the corpse after its lifetime. CorpseFlesh on each bone body sends fast weapon-layer
 * contacts to Struck, which sprays gore and raises Hit.
 */
using System;
using System.Collections.Generic;
using AlsaTo.Combat;
using AlsaTo.Config;
using AlsaTo.Core;
using AlsaTo.Feedback;
using AlsaTo.Net;
using UnityEngine;

namespace AlsaTo.Body
{
    public sealed class Corpse : MonoBehaviour
    {
        /// <summary>
        /// Indexed by (int)Bone, as filled in by the mannequin's CreateCorpse; BuildPhysics, Launch
        /// and Update all index it this way.
        /// </summary>
        public Transform[] bones;

        /// <summary>
        /// Time.time at creation; the throes, the pooling, the smearing and the lifetime are all
        /// measured from here.
        /// </summary>
        float m_Born;
        float m_Lifetime;
        /// <summary>
        /// Seconds of twitching; zero or less turns FixedUpdate off, which is how Keep stops it.
        /// </summary>
        float m_Throes;
        float m_ThroesStrength;
        float m_NextSpasm;
        /// <summary>
        /// Quick spasms left in the current burst; zero means the next spasm starts a new burst
        /// after a long gap.
        /// </summary>
        int m_Burst;
        /// <summary>
        /// Same indexing as bones, with null where a bone was removed; stays null until
        /// BuildPhysics ends.
        /// </summary>
        Rigidbody[] m_Rbs;
        bool m_Sinking;
        /// <summary>
        /// Set once the death pool is laid; Keep sets it early so a kept corpse never gets one.
        /// </summary>
        bool m_Pooled;
        float m_SinkStart;
        bool m_Bisected;
        /// <summary>
        /// Pelvis position at the last smear, so a smear is only laid after real sliding.
        /// </summary>
        Vector3 m_LastSmear;
        bool m_HasSmear;
        bool m_Kept;
        /// <summary>
        /// Must be set before AddCollider runs, because the Pelvis and Chest cases shape their
        /// boxes from it.
        /// </summary>
        TorsoCut? m_Trunk;

        public IReadOnlyList<Collider> Colliders { get { return m_Colliders; } }

        // The body for one bone, or null if that part of the chain was severed off.
        public Rigidbody BodyOf(Bone bone)
        {
            // Bones at or past the array length give null, as does every bone before BuildPhysics
            // has run.
            return m_Rbs == null || (int)bone >= m_Rbs.Length ? null : m_Rbs[(int)bone];
        }

        // Keep this one as scenery: it stops sinking and stops counting against the cap.
        public void Keep()
        {
            // With MaxValue, Update's alive > m_Lifetime test never passes, so the corpse never
            // sinks or self-destructs.
            m_Lifetime = float.MaxValue;
            m_Throes   = 0f;
            m_Pooled   = true;
            m_Kept     = true;
            // Taken off the live list so the cap in Create can no longer evict it, and Count no
            // longer includes it.
            s_Live.Remove(this);
        }

        /// <summary>
        /// Oldest first: Create appends new corpses and evicts from index 0.
        /// </summary>
        static readonly List<Corpse> s_Live = new List<Corpse>();
        /// <summary>
        /// Destroyed corpses compare equal to null in Unity, so they are pruned before counting.
        /// </summary>
        public static int Count { get { s_Live.RemoveAll(c => c == null); return s_Live.Count; } }

        // One bone of the skeleton plus how much of the limb's mass it carries.
        static readonly (Bone bone, Bone parent, float weight)[] s_Layout =
        {
            (Bone.Pelvis,    Bone.Count,  0.15f),
            (Bone.Chest,     Bone.Pelvis, 0.25f),
            (Bone.Neck,      Bone.Chest,  0.02f),
            (Bone.Head,      Bone.Neck,   0.08f),
            (Bone.UpperArmL, Bone.Chest,  0.03f),
            (Bone.ForearmL,  Bone.UpperArmL, 0.02f),
            (Bone.HandL,     Bone.ForearmL,  0.008f),
            (Bone.UpperArmR, Bone.Chest,  0.03f),
            (Bone.ForearmR,  Bone.UpperArmR, 0.02f),
            (Bone.HandR,     Bone.ForearmR,  0.008f),
            (Bone.ThighL,    Bone.Pelvis, 0.11f),
            (Bone.ShinL,     Bone.ThighL, 0.05f),
            (Bone.FootL,     Bone.ShinL,  0.015f),
            (Bone.ThighR,    Bone.Pelvis, 0.11f),
            (Bone.ShinR,     Bone.ThighR, 0.05f),
            (Bone.FootR,     Bone.ShinR,  0.015f),
        };

        public static Corpse Create(AvatarView view, Transform owner, in FatalWound wound, in DismemberState dismember, Color tint, TorsoCut? bisect = null)
        {
            // Returns null with no side effects when there is nothing to render, so callers must
            // null-check.
            if (DedicatedServer.Active || view == null || view.mannequin == null || !view.mannequin.Built)
                return null;

            GameConfig cfg = GameConfig.Instance;
            GoreConfig g = cfg.gore;
            s_Live.RemoveAll(c => c == null);
            // The cap is at least 1. With maxCorpses 3 and three live, the oldest is destroyed,
            // leaving two, and the new one makes three. Destroy is deferred, so RemoveAt is what
            // ends the loop.
            while (s_Live.Count >= Mathf.Max(1, g.maxCorpses))
            {
                UnityEngine.Object.Destroy(s_Live[0].gameObject);
                s_Live.RemoveAt(0);
            }

            var meshes = new List<Mesh>();
            // The meshes the mannequin generates are kept in m_Meshes so OnDestroy can free them.
            GameObject go = view.mannequin.CreateCorpse(out Transform[] bones, meshes, bisect);
            var corpse = go.AddComponent<Corpse>();
            corpse.bones = bones;
            corpse.m_Bisected = bisect.HasValue;
            corpse.m_Meshes.AddRange(meshes);
            corpse.m_Born = Time.time;
            corpse.m_Lifetime = g.corpseLifetime;
            corpse.m_Throes = Mathf.Max(0f, g.deathThroes);
            corpse.m_ThroesStrength = g.throesStrength;
            // The first spasm comes 0.25 to 0.6 s after death rather than on the first physics
            // step.
            corpse.m_NextSpasm = Time.time + UnityEngine.Random.Range(0.25f, 0.6f);
            corpse.m_Skin = view.SkinColor;
            // Added after eviction, so a corpse is never evicted by its own creation.
            s_Live.Add(corpse);

            // Keep whatever tint the mannequin was built with.
            var block = new MaterialPropertyBlock();
            block.SetColor(Shader.PropertyToID("_BaseColor"), tint);
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                // Wound decals, particle renderers and material-less renderers are skipped. The
                // block is set on material slot 0 only.
                if (r.GetComponent<WoundDecal>() == null && !(r is ParticleSystemRenderer) && r.sharedMaterials.Length > 0)
                    r.SetPropertyBlock(block, 0);
            }

            // Must come before the tagging loop and Launch, both of which find bodies through
            // GetComponent<Rigidbody>.
            corpse.BuildPhysics(view, cfg, dismember, bisect);

            for (int i = 0; i < bones.Length; i++)
            {
                // Only bones that got a body are tagged, each with its bone index as a byte.
                if (bones[i] != null && bones[i].GetComponent<Rigidbody>() != null)
                    GorePiece.Tag(bones[i].gameObject, view.ownerId, view.lifeId, 1, (byte)i);
            }

            // gib/mist/death-pool effects attribute by transform lookup, not owner tag
            GoreFX.TransferOwner(owner, go.transform);

            corpse.Launch(view, wound, g);
            return corpse;
        }

        void BuildPhysics(AvatarView view, GameConfig cfg, in DismemberState dismember, TorsoCut? bisect)
        {
            m_Trunk = bisect;
            AvatarConfig av = cfg.avatar;
            // The mass is split by the layout weights, which sum to 0.966. With 80, the chest gets
            // 20 and each hand 0.64. At the floor of 10, a hand would get 0.08, so the 0.3 minimum
            // applies.
            float total = Mathf.Max(10f, cfg.gore.corpseMass);
            var rbs = new Rigidbody[(int)Bone.Count];

            foreach (var (bone, _, weight) in s_Layout)
            {
                if (dismember.IsBoneRemoved(bone)) continue; // gone with the limb
                Transform t = bones[(int)bone];
                float len = av.BoneLength(bone);
                // A cut shortens the collider to its fraction along the bone. A 0.3 m bone cut at
                // T 0.5 gets 0.15, and T never goes below 0.1.
                if (dismember.TryGetCut(bone, out LimbCut cut)) len *= Mathf.Clamp(cut.T, 0.1f, 1f);
                AddCollider(t.gameObject, bone, len, av);

                var rb = t.gameObject.AddComponent<Rigidbody>();
                rb.mass = Mathf.Max(0.3f, total * weight);
                rb.interpolation = RigidbodyInterpolation.Interpolate;
                rb.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
                rb.solverIterations = 12;
                rb.linearDamping = 0.05f;
                rb.angularDamping = 0.6f;
                rb.maxDepenetrationVelocity = 3f;
                rbs[(int)bone] = rb;
                m_Bodies.Add(rb);

                // wound detection reads this off whatever it hits — the bone rigidbody is hit-box-only
                t.gameObject.AddComponent<CorpseFlesh>().corpse = this;
            }
            // Published only after every surviving bone has its body, so the joint pass below can
            // look up both ends.
            m_Rbs = rbs;

            // joints to the parent; skipped where either end was severed off
            foreach (var (bone, parent, _) in s_Layout)
            {
                var rb = rbs[(int)bone];
                // Skips the pelvis, whose parent is the Count sentinel, and any pair where either
                // end was removed.
                if (rb == null || parent == Bone.Count || rbs[(int)parent] == null) continue;
                // bisected: the torso spine is already two bodies; joining them back would glue it together
                if (bisect.HasValue && bone == Bone.Chest) continue;
                var j = rb.gameObject.AddComponent<CharacterJoint>();
                j.connectedBody = rbs[(int)parent];
                j.anchor = Vector3.zero;
                j.axis = Vector3.up;
                j.swingAxis = Vector3.right;
                // Neck and head twist ±25° and swing 30°. Elbows and knees twist -20..5° with a
                // 70° main swing and a 10° side swing. Everything else twists -20..30° and swings
                // 50° and 45°.
                bool neck = bone == Bone.Neck || bone == Bone.Head;
                bool elbow = bone == Bone.ForearmL || bone == Bone.ForearmR;  // hinge-ish
                bool knee  = bone == Bone.ShinL    || bone == Bone.ShinR;     // hinge-ish
                j.lowTwistLimit = new SoftJointLimit { limit = neck ? -25f : -20f };
                j.highTwistLimit = new SoftJointLimit { limit = neck ? 25f : (elbow || knee) ? 5f : 30f };
                j.swing1Limit = new SoftJointLimit { limit = neck ? 30f : (elbow || knee) ? 70f : 50f };
                j.swing2Limit = new SoftJointLimit { limit = neck ? 30f : (elbow || knee) ? 10f : 45f };
                // Projection pulls a joint back into place once it separates by more than 0.05 m.
                j.enableProjection = true;
                j.projectionDistance = 0.05f;
                j.enablePreprocessing = false;
            }

            // No two of this corpse's own colliders collide. With 16 bones that is 120 ignored
            // pairs.
            for (int a = 0; a < m_Colliders.Count; a++)
                for (int b = a + 1; b < m_Colliders.Count; b++)
                    Physics.IgnoreCollision(m_Colliders[a], m_Colliders[b], true);
        }

        // Set a box collider to span y0..y1 instead of a fixed length: a severed limb keeps the full
        // segment's width, but its deformable rings stop at the stump, so the bone's collider has to.
        static void Span(BoxCollider b, float y0, float y1, float width, float depth)
        {
            // Keeps at least 0.06 m of thickness around the midpoint. For example, 0.10..0.12
            // becomes 0.08..0.14.
            if (y1 < y0 + 0.06f) { float m = (y0 + y1) * 0.5f; y0 = m - 0.03f; y1 = m + 0.03f; }
            b.center = new Vector3(0f, (y0 + y1) * 0.5f, 0f);
            b.size = new Vector3(width, y1 - y0, depth);
        }

        void AddCollider(GameObject go, Bone bone, float len, AvatarConfig a)
        {
            go.layer = Layers.Gib;
            Collider col;
            switch (bone)
            {
                case Bone.Pelvis:
                {
                    var b = go.AddComponent<BoxCollider>();
                    b.center = new Vector3(0f, 0.02f, 0f);
                    b.size = new Vector3(0.3f, 0.22f, 0.2f);
                    // Below the cut, the pelvis box runs from -0.09 up to the cut height. A cut
                    // placed on the chest is converted from chest-local to pelvis-local y first.
                    if (m_Trunk.HasValue) Span(b, -0.09f, m_Trunk.Value.bone == Bone.Pelvis ? m_Trunk.Value.y : go.transform.InverseTransformPoint(bones[(int)Bone.Chest].TransformPoint(new Vector3(0f, m_Trunk.Value.y, 0f))).y, 0.3f, 0.2f);
                    col = b; break;
                }
                case Bone.Chest:
                {
                    var b = go.AddComponent<BoxCollider>();
                    b.center = new Vector3(0f, 0.045f, 0f);
                    b.size = new Vector3(0.33f, 0.34f, 0.2f);
                    // Above the cut, the chest box runs from the cut height, converted from pelvis
                    // space when the cut lies on the pelvis, up to 0.215.
                    if (m_Trunk.HasValue) Span(b, m_Trunk.Value.bone == Bone.Chest ? m_Trunk.Value.y : go.transform.InverseTransformPoint(bones[(int)Bone.Pelvis].TransformPoint(new Vector3(0f, m_Trunk.Value.y, 0f))).y, 0.215f, 0.33f, 0.2f);
                    col = b; break;
                }
                case Bone.Head:
                {
                    var s = go.AddComponent<SphereCollider>();
                    s.center = new Vector3(0f, 0.01f, 0.005f);
                    s.radius = 0.1f;
                    col = s; break;
                }
                case Bone.HandL: case Bone.HandR:
                {
                    var s = go.AddComponent<SphereCollider>();
                    s.center = Vector3.zero;
                    s.radius = 0.045f;
                    col = s; break;
                }
                case Bone.FootL: case Bone.FootR:
                {
                    var b = go.AddComponent<BoxCollider>();
                    b.center = new Vector3(0f, -0.035f, 0.05f);
                    b.size = new Vector3(0.09f, 0.07f, 0.24f);
                    col = b; break;
                }
                default:
                {
                    var c = go.AddComponent<CapsuleCollider>();
                    // Direction 1 is the local Y axis, along the bone.
                    c.direction = 1;
                    c.radius = bone == Bone.ThighL || bone == Bone.ThighR ? 0.07f
                             : bone == Bone.ShinL  || bone == Bone.ShinR  ? 0.05f
                             : bone == Bone.UpperArmL || bone == Bone.UpperArmR ? 0.045f
                             : bone == Bone.Neck ? 0.05f : 0.035f;
                    // The capsule is never shorter than its diameter. A 0.4 m thigh with radius
                    // 0.07 gets height 0.47 centred at 0.2, spanning -0.035 to 0.435.
                    c.height = Mathf.Max(2f * c.radius, len + c.radius);
                    c.center = new Vector3(0f, len * 0.5f, 0f);
                    col = c; break;
                }
            }
            // Every shape lands in m_Colliders, which drives both the self-collision ignores and
            // the disabling at sinking.
            m_Colliders.Add(col);
        }

        void Launch(AvatarView view, in FatalWound wound, GoreConfig g)
        {
            // Clamps each body's starting speed to at least 1.
            float cap = Mathf.Max(1f, g.maxCorpseSpeed);
            foreach (var pair in s_Layout)
            {
                var rb = bones[(int)pair.bone].GetComponent<Rigidbody>();
                if (rb == null) continue;
                // Each body inherits its live bone's velocity, so the ragdoll continues the
                // avatar's motion instead of starting still.
                rb.linearVelocity = Vector3.ClampMagnitude(view.BoneVelocity(pair.bone), cap);
            }
            // An impulse under 0.01 in magnitude counts as none, leaving only the inherited
            // velocities.
            if (wound.impulse.sqrMagnitude < 1e-4f) return;

            Rigidbody struck = null;
            // Falls back to the chest when the wound has no bone, or names a bone with no body.
            if (wound.bone != FatalWound.None && wound.bone < (byte)Bone.Count)
                struck = bones[wound.bone].GetComponent<Rigidbody>();
            if (struck == null) struck = bones[(int)Bone.Chest].GetComponent<Rigidbody>();
            if (struck == null) return;

            // A zero point means unset, so the impulse then acts at the body's centre of mass.
            struck.AddForceAtPosition(wound.impulse, wound.point.sqrMagnitude > 1e-6f ? wound.point : struck.worldCenterOfMass, ForceMode.Impulse);
            var chest = bones[(int)Bone.Chest].GetComponent<Rigidbody>();
            // A further 35% on the chest drags the whole trunk along with a limb hit.
            if (chest != null && chest != struck) chest.AddForce(wound.impulse * 0.35f, ForceMode.Impulse);

            // the loose half of a bisect goes down with the arc; the standing half is nudged the other way
            if (m_Bisected && chest != null)
            {
                Vector3 dir = Vector3.ProjectOnPlane(wound.impulse, Vector3.up);
                // Uses only the horizontal part of the impulse. A vertical or zero impulse falls
                // back to the chest's forward.
                dir = dir.sqrMagnitude > 1e-4f ? dir.normalized : chest.transform.forward;
                // Scaled by mass, so the velocity change is the same at any mass: 1.6 along dir
                // and 0.9 up, plus a tip about the horizontal axis across dir.
                chest.AddForce((dir * 1.6f + Vector3.up * 0.9f) * chest.mass, ForceMode.Impulse);
                chest.AddTorque(Vector3.Cross(Vector3.up, dir) * (0.25f * chest.mass), ForceMode.Impulse);
                var stand = bones[(int)Bone.Pelvis].GetComponent<Rigidbody>();
                // The pelvis half gets 0.5 per unit mass opposite to dir.
                if (stand != null) stand.AddForce(-dir * (0.5f * stand.mass), ForceMode.Impulse);
            }
        }

        /// <summary>
        /// Raised by Struck with the hit part, the contact point and the impact speed.
        /// </summary>
        public event Action<Transform, Vector3, float> Hit;

        void FixedUpdate()
        {
            if (m_Sinking || m_Throes <= 0f || m_Rbs == null) return;
            float alive = Time.time - m_Born;
            // Ends once the throes period has passed, and otherwise waits for the scheduled spasm.
            if (alive > m_Throes || Time.time < m_NextSpasm) return;

            // early on it reads as violent and periodic, later it's a long dying tremor with gaps
            float intensity = 1f - alive / m_Throes;
            if (m_Burst > 0)
            {
                m_Burst--;
                m_NextSpasm = Time.time + UnityEngine.Random.Range(0.05f, 0.14f);
            }
            else
            {
                // A long gap starts a burst of 2 to 5 follow-ups, since the int upper bound is
                // exclusive. The gap is scaled from 0.7× early to 1.7× late, so at intensity 0.5
                // it is 0.54 to 1.56 s.
                m_Burst = UnityEngine.Random.Range(2, 6);
                m_NextSpasm = Time.time + UnityEngine.Random.Range(0.45f, 1.3f) * (1.7f - intensity);
            }

            // One to three picks, which may repeat a bone.
            int limbs = UnityEngine.Random.Range(1, 4);
            for (int i = 0; i < limbs; i++)
            {
                Bone pick = s_Twitch[UnityEngine.Random.Range(0, s_Twitch.Length)];
                var rb = m_Rbs[(int)pick];
                if (rb == null || rb.isKinematic) continue;

                bool torso = pick == Bone.Chest || pick == Bone.Head;
                // VelocityChange ignores mass, so a hand and the chest get the same speed change,
                // with the head and chest damped to 45%.
                float k = m_ThroesStrength * intensity * UnityEngine.Random.Range(0.5f, 1f) * (torso ? 0.45f : 1f);

                rb.AddTorque(UnityEngine.Random.onUnitSphere * (k * 5f), ForceMode.VelocityChange);
                rb.AddForce((UnityEngine.Random.insideUnitSphere + Vector3.up * 0.35f) * (k * 0.6f), ForceMode.VelocityChange);
            }
        }

        /// <summary>The corpse kept reacting to a hit after it was cut: do the part's gore again.</summary>
        public void Struck(Transform part, Vector3 point, Vector3 outward, float speed, Collider weapon)
        {
            if (m_Sinking || !GoreFX.On) return;
            // Maps speed 2..8 to 0..1. Speed 5 gives 0.5.
            float t = Mathf.Clamp01((speed - 2f) / 6f);
            // Effects use at least a quarter strength. The stored blood is read before it drops by
            // 0.05, so the first hit is full, and a kept corpse never drains.
            float blood = Mathf.Max(0.25f, m_Blood);
            if (!m_Kept) m_Blood = Mathf.Max(0f, m_Blood - 0.05f);
            Hit?.Invoke(part, point, speed);

            GoreFX.Spurt(point, (outward + Vector3.up * 0.25f).normalized, Mathf.Lerp(8f, 34f, t) * blood, 1.4f + speed * 0.2f);
            GoreFX.Mist(point, outward, (0.25f + 0.55f * t) * blood);
            GoreFX.Stain(transform, part, point, outward, Mathf.Lerp(0.035f, 0.085f, t));
            // Speeds above about 4.7 (t > 0.45) use the slice sound.
            ImpactAudio.Play(t > 0.45f ? ImpactSound.Slice : ImpactSound.Flesh, point, 0.35f + 0.6f * t);

            // Gibs only above t 0.4, with a chance of 0.2 + 0.5t: 70% at full speed.
            if (t > 0.4f && UnityEngine.Random.value < 0.2f + 0.5f * t)
                GoreFX.Gibs(transform, point + outward * 0.01f, outward, Vector3.zero, new GibMix(UnityEngine.Random.value < 0.6f ? 1 : 0, 0, 1, 0), m_Skin, 0.7f);

            if (weapon != null)
            {
                // The blade component can sit on a parent of the weapon collider.
                var blade = weapon.GetComponentInParent<BladeBlood>();
                if (blade != null) blade.AddCoat(0.35f, 1f, 0.25f + 0.35f * t);
            }
        }

        void Update()
        {
            float alive = Time.time - m_Born;
            // the pool spreads under the body once it has settled
            if (!m_Pooled && alive > 1.5f)
            {
                m_Pooled = true;
                Transform pelvis = bones[(int)Bone.Pelvis];
                if (pelvis != null) GoreFX.DeathPool(transform, pelvis.position, m_Bisected ? 1f : 0.8f);
                Transform chest = bones[(int)Bone.Chest];
                if (m_Bisected && pelvis != null && chest != null && (chest.position - pelvis.position).sqrMagnitude > 0.2f * 0.2f)
                    GoreFX.DeathPool(transform, chest.position, 0.9f); // and each cut end beds down too
            }

            // and while it lies there it bleeds out along the ground: drag and shed, for a while
            if (alive > 2f && !m_Sinking && !m_Kept && (Time.frameCount % 6) == 0)
            {
                Transform pelvis = bones[(int)Bone.Pelvis];
                if (pelvis != null)
                {
                    Vector3 pos = pelvis.position;
                    if (!m_HasSmear) { m_LastSmear = pos; m_HasSmear = true; }
                    Vector3 moved = Vector3.ProjectOnPlane(pos - m_LastSmear, Vector3.up);
                    if (moved.sqrMagnitude > 0.22f * 0.22f)
                    {
                        m_LastSmear = pos;
                        if (alive < m_Lifetime * 0.8f) GoreFX.Smear(pos, moved.normalized, 0.4f);
                    }
                }
            }

            if (!m_Sinking && alive > m_Lifetime)
            {
                m_Sinking = true;
                m_SinkStart = Time.time;
                // Kinematic bodies and disabled colliders stop physics and weapon hits while it
                // sinks.
                foreach (var rb in m_Bodies) if (rb != null) rb.isKinematic = true;
                foreach (var c in m_Colliders) if (c != null) c.enabled = false;
            }

            if (m_Sinking)
            {
                // Sinks 0.25 units a second for 2.5 s, about 0.625 down, then is destroyed.
                float t = (Time.time - m_SinkStart) / 2.5f;
                transform.position += Vector3.down * (0.25f * Time.deltaTime);
                if (t >= 1f) Destroy(gameObject);
            }
        }

        /// <summary>
        /// Meshes owned by this corpse; Unity does not free them with the GameObject, so OnDestroy
        /// does.
        /// </summary>
        readonly List<Mesh> m_Meshes = new List<Mesh>();
        readonly List<Rigidbody> m_Bodies = new List<Rigidbody>();
        readonly List<Collider> m_Colliders = new List<Collider>();
        Color m_Skin = Color.white;
        /// <summary>
        /// Blood left, from 1 down to 0; it scales Struck's effects with a floor of 0.25.
        /// </summary>
        float m_Blood = 1f;

        void OnDestroy()
        {
            // Harmless after an eviction, which already removed it, and needed when the corpse is
            // destroyed by any other route.
            s_Live.Remove(this);
            GoreFX.ForgetOwner(transform);
            foreach (var m in m_Meshes) if (m != null) Destroy(m);
        }

        // Tossed around a bit while it dies, so the remains read as thrashing
        // rather than sitting there already dead. One nerve impulse at a time:
        // a burst, a pause, then the next burst a little further off each time.
        static readonly Bone[] s_Twitch =
        {
            Bone.ForearmL, Bone.ForearmR, Bone.HandL, Bone.HandR,
            Bone.ShinL, Bone.ShinR, Bone.FootL, Bone.FootR,
            Bone.ThighL, Bone.ThighR, Bone.UpperArmL, Bone.UpperArmR,
            Bone.Head, Bone.Chest,
        };
    }

    /// <summary>
    /// Sits on each bone body so weapon contacts can be routed to the shared corpse.
    /// </summary>
    public sealed class CorpseFlesh : MonoBehaviour
    {
        public Corpse corpse;
        float m_Next;

        void OnCollisionEnter(Collision c)
        {
            // Only colliders on the weapon layer count, and only contacts that carry a point.
            if (corpse == null || c.contactCount == 0 || c.collider == null || c.collider.gameObject.layer != Layers.Weapon) return;
            GoreConfig g = GoreFX.Config;
            float speed = c.relativeVelocity.magnitude;
            if (g == null || speed < g.corpseHitSpeed || Time.time < m_Next) return;
            // A 0.2 s cooldown per bone stops one swing from firing on every contact frame.
            m_Next = Time.time + 0.2f;

            Vector3 p = c.GetContact(0).point;
            // Points from the body's centre of mass, or from its transform, toward the contact. A
            // zero-length result falls back to up.
            Vector3 outward = p - transform.position;
            var rb = GetComponent<Rigidbody>();
            if (rb != null) outward = p - rb.worldCenterOfMass;
            outward = outward.sqrMagnitude > 1e-6f ? outward.normalized : Vector3.up;
            corpse.Struck(transform, p, outward, speed, c.collider);
        }
    }
}
