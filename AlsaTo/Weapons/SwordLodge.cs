using System;
using AlsaTo.Combat;
using AlsaTo.Config;
using AlsaTo.Core;
using AlsaTo.Feedback;
using AlsaTo.Net;
using AlsaTo.Player;
using Unity.Netcode;
using UnityEngine;

namespace AlsaTo.Weapons
{
    /// <summary>
    /// Enfoncement des epees dans les corps et les boucliers. Les contraintes sont resolues dans un
    /// solveur d'impulsions local, puis appliquees au rigidbody une seule fois par pas fixe.
    /// Trois etats :
    ///   Free    : physique normale, contact franc avec les corps, ouverture d'une coupe si l'impact coupe
    ///   Cutting : la lame s'enfonce, freinee par la resistance de la region touchee
    ///   Lodged  : la lame est plantee et tenue jusqu'a l'arrachement ou la sortie
    /// </summary>
    public sealed class SwordLodge : MonoBehaviour
    {
        public enum Channel : byte { Slash, Thrust }
        public enum State : byte { Free, Cutting, Lodged }

        /// <summary>
        /// Petit solveur d'impulsions : inertie diagonale stockee dans le repere principal,
        /// impulsions lineaires et angulaires accumulees, puis un seul AddForce/AddTorque au Commit.
        /// </summary>
        private struct Solver
        {
            /// <summary>
            /// v and w start from the current velocity plus one step of the follower's last force
            /// and torque, and gravity, so constraints are solved against that predicted velocity.
            /// Only the impulses added afterwards are written back by Commit.
            /// </summary>
            public void Init(Rigidbody rb, Vector3 force, Vector3 torque, float dt)
            {
                com = rb.worldCenterOfMass;
                // The mass and principal moments are floored so the inverses stay finite.
                m_InvMass = 1f / Mathf.Max(0.001f, rb.mass);
                // Orientation of the inertia principal axes in world space.
                m_Frame = rb.rotation * rb.inertiaTensorRotation;
                Vector3 t = rb.inertiaTensor;
                m_InvI = new Vector3(1f / Mathf.Max(1e-6f, t.x), 1f / Mathf.Max(1e-6f, t.y), 1f / Mathf.Max(1e-6f, t.z));
                v = rb.linearVelocity + (force * m_InvMass + (rb.useGravity ? Physics.gravity : Vector3.zero)) * dt;
                w = rb.angularVelocity + InvI(torque) * dt;
                m_DP = Vector3.zero;
                m_DL = Vector3.zero;
            }

            public Vector3 v;
            public Vector3 w;
            public Vector3 com;
            private Vector3 m_DP;
            private Vector3 m_DL;
            private Vector3 m_InvI;   // inverses diagonaux des moments dans m_Frame
            private float   m_InvMass;
            private Quaternion m_Frame; // orientation des axes principaux dans le monde

            /// <summary>Application de l'inverse du tenseur d'inertie a un vecteur exprime dans le monde.</summary>
            public Vector3 InvI(Vector3 x)
            {
                // The vector is rotated into the principal frame, each axis is scaled by its
                // inverse moment, and the result is rotated back.
                return m_Frame * Vector3.Scale(Quaternion.Inverse(m_Frame) * x, m_InvI);
            }
            public Vector3 PointVel(Vector3 p)  { return v + Vector3.Cross(w, p - com); }
            /// <summary>
            /// Inverse effective mass at p along n: 1/m + (r×n)·I⁻¹(r×n). At the centre of mass of
            /// a 2 kg body this is 0.5.
            /// </summary>
            public float   InvEff(Vector3 p, Vector3 n)
            {
                Vector3 L = Vector3.Cross(p - com, n);
                return m_InvMass + Vector3.Dot(L, InvI(L));
            }

            /// <summary>
            /// Updates v and w so that later constraints in the same step see this impulse, and
            /// accumulates it for Commit.
            /// </summary>
            public void Impulse(Vector3 p, Vector3 j)
            {
                Vector3 L = Vector3.Cross(p - com, j);
                v += j * m_InvMass;
                w += InvI(L);
                m_DP += j;
                m_DL += L;
            }
            public void AngularImpulse(Vector3 l) { w += InvI(l); m_DL += l; }
            /// <summary>Egalite a cible bornee : renvoie true si la borne a ete atteinte (tension).</summary>
            public bool Eq(Vector3 p, Vector3 n, float target, float maxImpulse)
            {
                // j is the impulse that brings the point's velocity along n to the target. A
                // result of true means the bound clipped it, and HoldChannel counts that as
                // strain.
                float j = (target - Vector3.Dot(PointVel(p), n)) / InvEff(p, n);
                bool bounded = Mathf.Abs(j) > maxImpulse;
                Impulse(p, n * Mathf.Clamp(j, -maxImpulse, maxImpulse));
                return bounded;
            }
            public bool AngEq(Vector3 a, float target, float maxImpulse)
            {
                // a·I⁻¹a is the angular counterpart of InvEff; the floor avoids division by zero.
                float j = (target - Vector3.Dot(w, a)) / Mathf.Max(1e-6f, Vector3.Dot(a, InvI(a)));
                bool bounded = Mathf.Abs(j) > maxImpulse;
                AngularImpulse(a * Mathf.Clamp(j, -maxImpulse, maxImpulse));
                return bounded;
            }
            /// <summary>Friction : annule la vitesse du point selon n sous une impulsion bornee.</summary>
            public void Friction(Vector3 p, Vector3 n, float maxImpulse)
            {
                float j = Mathf.Clamp(-Vector3.Dot(PointVel(p), n) / InvEff(p, n), -maxImpulse, maxImpulse);
                Impulse(p, n * j);
            }

            public void Commit(Rigidbody rb)
            {
                // Zero accumulations send nothing to the rigidbody.
                if (m_DP.sqrMagnitude > 1e-12f) rb.AddForce(m_DP, ForceMode.Impulse);
                if (m_DL.sqrMagnitude > 1e-12f) rb.AddTorque(m_DL, ForceMode.Impulse);
            }
        }

        private struct Contact
        {
            public int volume;
            public Vector3 point;
            public Vector3 normal;
            public Vector3 targetVel;
            public float gap;
            public float fraction;
            public float accum;
        }

        private const int   Points = 12;
        /// <summary>
        /// Beta is the fraction of a positional error corrected per step. Its value is also reused
        /// as 0.3 m/s minimum cut speed and as extra broad-phase margin.
        /// </summary>
        private const float Beta           = 0.3f;
        private const float MaxCorrection  = 3f;  // m/s par pas

        public NetworkSword sword;

        private State   m_State;
        private Channel m_Channel;
        private ImpactType m_Type;
        private NetworkPlayer m_Body;
        private NetworkSword m_Shield;
        /// <summary>
        /// Life id of the target when the cut began. A different id later means a new life, and the
        /// engagement ends.
        /// </summary>
        private ushort  m_BodyLife;
        private Transform m_Anchor;
        private byte    m_Bone;
        private RegionProfile m_Region;
        private bool    m_Lodgeable;
        private Vector3 m_EntryL;   // point d'entree, repere de l'ancre
        private Vector3 m_DirL;     // vers l'interieur, meme repere
        private Vector3 m_PlaneL;   // axe du plan de lame, meme repere
        private float   m_MaxDepth;
        private float   m_Depth;
        private float   m_CutStart;
        private float   m_Stall;    // temps passe sous la vitesse de blocage
        private float   m_Strain;    // temps d'effort maintenu
        private float   m_Yank;
        private float   m_LodgedAt;
        private Vector3 m_PrevAnchorPoint;  // trajectoire du support hors corps articule (bouclier)
        private Vector3 m_AnchorVel;
        private bool    m_HasPrevAnchor;
        private NetworkPlayer m_IgnoreBody;
        private float   m_IgnoreUntil;
        private float   m_LastBluntFx;
        private float   m_LastHaptic;
        private float   m_RippedUntil;   // fenetre pendant laquelle la rupture est embarquee dans les samples
        private bool    m_JustRipped;
        private bool    m_InBone;        // coupe arretee par un os : a desserrer avant de retirer
        private float   m_Loosen;         // progression du desserrement, 0..1
        /// <summary>
        /// Fixed buffer. Contacts beyond 64 for one body are dropped.
        /// </summary>
        private readonly Contact[] m_Contacts = new Contact[64];
        private int m_ContactCount;
        /// <summary>
        /// Static: shared by every lodge, so the flat-hit hint shows at most three times, at least
        /// 25 s apart.
        /// </summary>
        private static float s_LastFlatHint = -100f;
        private static int   s_FlatHints;

        public bool InBone => m_State == State.Lodged && m_InBone;


        /// <summary>
        /// Multiplicateur de tenue quand la lame est prise dans l'os, ramene a 1 par le desserrement.
        /// </summary>
        private float Bite(SwordHandlingConfig h)
        {
            if (!m_InBone) return 1f;
            // At m_Loosen 0 the grip is boneGrip, and it reaches 1 when fully loosened; values
            // below 1 count as 1. For example, boneGrip 3 at loosen 0.5 gives 2.
            return Mathf.Lerp(Mathf.Max(1f, h.boneGrip), 1f, m_Loosen);
        }

        /// <summary>
        /// Vrai si la lame s'est arretee dans un os : toujours pour la tete, sinon selon la
        /// profondeur atteinte et l'os touche.
        /// </summary>
        private bool StoppedInBone()
        {
            if (m_Body == null) return false;
            Bone b = (Bone)m_Bone;
            if (b == Bone.Head) return true;
            if (m_Channel == Channel.Thrust) return m_Depth >= m_MaxDepth * 0.85f;
            if (b == Bone.Chest) return m_Depth >= 0.015f;
            if (b == Bone.Pelvis) return m_Depth >= m_MaxDepth * 0.6f;
            if (b == Bone.Neck) return m_Depth >= 0.035f;
            // Limb bones use 60% of the axial depth. For example, the thigh needs 0.075 × 0.6 =
            // 4.5 cm.
            float minAxial = (b == Bone.ThighL || b == Bone.ThighR) ? 0.075f :
                (b == Bone.ShinL || b == Bone.ShinR) ? 0.05f :
                (b == Bone.UpperArmL || b == Bone.UpperArmR) ? 0.047f : 0.038f;
            return m_Depth >= minAxial * 0.6f;
        }

        public State Current     => m_State;
        public bool  IsLodged    => m_State == State.Lodged;
        public bool  IsCutting   => m_State == State.Cutting;
        public NetworkPlayer Target => m_Body;
        public NetworkSword TargetShield => m_Shield;
        public float Depth       => m_Depth;
        public Transform Anchor  => m_Anchor;
        public byte AnchorBone   => m_Bone;

        /// <summary>Point d'entree de la plaie dans le monde.</summary>
        public Vector3 WoundPoint => m_Anchor != null ? m_Anchor.TransformPoint(m_EntryL) : transform.position;

        /// <summary>Sens de penetration dans le monde : de l'impact vers l'interieur du corps.</summary>
        public Vector3 WoundDirection => m_Anchor != null ? m_Anchor.TransformDirection(m_DirL) : transform.up;

        /// <summary>Consomme la rupture : elle n'est rendue qu'une fois.</summary>
        public bool ConsumeRipped()
        {
            // Reading clears the flag, so a rip is reported to one caller only.
            bool r = m_JustRipped;
            m_JustRipped = false;
            return r;
        }

        /// <summary>Pas physique.</summary>
        public void Step(float dt)
        {
            Rigidbody rb = sword.body;
            // Without a dynamic body or a player, any engagement is dropped with no rip.
            if (rb == null || rb.isKinematic || sword.Player == null)
            {
                if (m_State != State.Free) Release(false);
                return;
            }

            SwordHandlingConfig h = GameConfig.Instance.handling;
            Solver s = new Solver();
            s.Init(rb, sword.follower.LastForce, sword.follower.LastTorque, dt);

            switch (m_State)
            {
                case State.Cutting: StepCutting(ref s, dt, h); break;
                case State.Lodged:  StepLodged(ref s, dt, h); break;
            }
            // Tested after the switch, so a blade that left Cutting or Lodged this step gets free
            // contact in the same step. The body it just left is skipped through m_IgnoreBody.
            if ((m_State == State.Free) && h.fleshPhysics) StepFree(ref s, dt, h);

            s.Commit(rb);
        }

        /// <summary>Branche libre : contact franc avec les corps et ouverture d'une coupe.</summary>
        private void StepFree(ref Solver s, float dt, SwordHandlingConfig h)
        {
            GameConfig cfg = GameConfig.Instance;
            SwordDefinition def = sword.Def;
            Rigidbody rb = sword.body;
            Vector3 bladeBase = rb.position;
            Quaternion bladeRot = rb.rotation;
            float radius = def.ContactRadius(cfg.combat.edgeRadius);
            Vector3 bladeMid = BladeModel.PointAt(bladeBase, bladeRot, def, 0.5f);

            foreach (NetworkPlayer np in NetworkPlayer.All)
            {
                if (np == sword.Player || np.IsDead || np.avatar == null) continue;
                // Corps tout juste quitte : ignore un court instant.
                if (np == m_IgnoreBody && Time.time < m_IgnoreUntil) continue;
                BodyVolumes bv = np.GetDisplayVolumes();
                if (bv == null) continue;
                // The margin is the bound radius, half the blade, this step's travel, and Beta
                // metres.
                if (Vector3.Distance(bladeMid, bv.boundCenter) > bv.boundRadius + def.bladeLength * 0.5f + s.v.magnitude * dt + Beta) continue;

                // The buffer is rebuilt for each body. Bodies are solved one after another on the
                // same solver, so later bodies see earlier impulses.
                m_ContactCount = 0;
                // Seuls les contacts trouves par balayage peuvent ouvrir une coupe : on retient
                // celui de plus forte pression, le premier en cas d'egalite.
                int chosen = -1;
                float bestPressure = 0f;
                for (int si = 0; si < Points; si++)
                {
                    Vector3 bp = BladeModel.PointAt(bladeBase, bladeRot, def, si / (float)(Points - 1));
                    Vector3 pvel = s.PointVel(bp);
                    for (int vi = 0; vi < bv.regions.Length && m_ContactCount < m_Contacts.Length; vi++)
                    {
                        if (!bv.regionActive[vi]) continue;
                        // Per-region reject using squared distances: region bound, blade radius,
                        // this point's travel and 2 cm.
                        if ((bp - bv.regions[vi].center).sqrMagnitude > (bv.regions[vi].boundRadius + radius + pvel.magnitude * dt + 0.02f)
                            * (bv.regions[vi].boundRadius + radius + pvel.magnitude * dt + 0.02f)) continue;

                        Vector3 tv = np.avatar.BoneVelocity(cfg.anatomy.volumes[vi].bone);
                        float signedDist = bv.regions[vi].Depth(bp) + radius;  // >0 = corps deborde
                        // Already within 2 mm of overlapping. Such contacts are only pushed out by
                        // SolveBlunt; they never open a cut.
                        if (signedDist > -0.002f)
                        {
                            m_Contacts[m_ContactCount++] = new Contact
                            {
                                volume = vi, point = bp, normal = bv.regions[vi].Normal(bp),
                                targetVel = tv, gap = -signedDist, fraction = si / (float)(Points - 1)
                            };
                            continue;
                        }
                        // Swept using the velocity relative to the bone, so a body moving onto a
                        // still blade is caught too.
                        Vector3 travel = (pvel - tv) * dt;
                        float travelDist = travel.magnitude;
                        if (travelDist < 0.00001f) continue;
                        float hitDist;
                        Vector3 hitNormal;
                        if (!bv.regions[vi].Raycast(bp, travel / travelDist, travelDist, radius,
                            out hitDist, out hitNormal)) continue;

                        m_Contacts[m_ContactCount] = new Contact
                        {
                            volume = vi, point = bp, normal = hitNormal,
                            targetVel = tv, gap = hitDist, fraction = si / (float)(Points - 1)
                        };
                        // headOn is the cosine between the approach and the inward normal, and 0
                        // when moving away. Pressure is speed² × headOn: 3 m/s head-on gives 9, at
                        // 60° it gives 4.5.
                        float headOn = Mathf.Max(0f, Vector3.Dot((pvel - tv) / Mathf.Max(0.0001f, (pvel - tv).magnitude), -hitNormal));
                        float pressure = (pvel - tv).sqrMagnitude * headOn;
                        // The first swept contact is taken even at zero pressure; the strict >
                        // keeps the earlier one on a tie.
                        if (chosen < 0 || pressure > bestPressure)
                        {
                            chosen = m_ContactCount;
                            bestPressure = pressure;
                        }
                        m_ContactCount++;
                    }
                }
                if (m_ContactCount == 0) continue;
                if (chosen >= 0 && TryBeginCut(np, in m_Contacts[chosen], ref s, h))
                {
                    // An opened cut stops processing of all remaining bodies this step and skips
                    // the blunt solve.
                    return;
                }
                // When the impact does not cut, or no swept contact exists, this body's contacts
                // push the blade out.
                SolveBlunt(ref s, dt, h);
            }
        }

        /// <summary>Evalue le contact et ouvre une coupe. Retourne false si l'impact ne coupe pas.</summary>
        private bool TryBeginCut(NetworkPlayer np, in Contact c, ref Solver s, SwordHandlingConfig h)
        {
            GameConfig cfg = GameConfig.Instance;
            HitVolumeDef vol = cfg.anatomy.volumes[c.volume];
            Transform anchor = np.avatar.bones[(byte)vol.bone];
            if (anchor == null) return false;

            Rigidbody rb = sword.body;
            // Vitesse relative a l'os touche : un corps qui avance sur une lame immobile compte aussi.
            Vector3 pvel = s.PointVel(c.point);
            Vector3 rel = pvel - c.targetVel;
            float speed = rel.magnitude;
            // Below Beta (0.3 m/s) relative to the bone, no cut opens.
            if (speed < Beta) return false;

            RegionProfile region = cfg.anatomy.Region(vol.region);
            float effMass = BladeModel.EffectiveMass(rb.rotation, s.com, c.point, rel / speed, sword.Def)
                + (sword.follower.IsHeld ? cfg.combat.heldMassBonus : 0f);
            Vector3 up = rb.rotation * Vector3.up;
            WeaponProfile prof = sword.Def.Profile;
            BladeImpact impact = FleshModel.Evaluate(rel, c.normal, up, rb.rotation * Vector3.right,
                c.fraction, effMass, in region, cfg.combat, in prof);
            if (!impact.cuts) return false;

            m_State = State.Cutting;
            m_Type = impact.type;
            m_Channel = impact.type == ImpactType.Thrust ? Channel.Thrust : Channel.Slash;
            m_Body = np;
            m_BodyLife = np.Life.Value.lifeId;
            m_Shield = null;
            m_Anchor = anchor;
            m_Bone = (byte)vol.bone;
            m_Region = region;
            // A slash cuts in the plane whose normal is the blade's local forward; a thrust uses
            // the blade axis.
            Vector3 planeNrm = m_Channel == Channel.Slash ? rb.rotation * Vector3.forward : up;
            Vector3 dir = impact.penetrationDir;
            if (m_Channel == Channel.Slash)
            {
                // Penetration is kept inside the cutting plane. If it lies almost along the plane
                // normal, the inward surface normal is used instead.
                dir = Vector3.ProjectOnPlane(dir, planeNrm);
                if (dir.sqrMagnitude < 1e-6f) dir = -c.normal;
            }
            dir.Normalize();
            // A swept contact is moved forward by its hit distance to where it meets the surface;
            // an overlap (negative gap) is not moved.
            Vector3 entryWorld = c.point + rel / speed * Mathf.Max(0f, c.gap);
            m_EntryL = anchor.InverseTransformPoint(entryWorld);
            m_DirL = anchor.InverseTransformDirection(dir);
            m_PlaneL = anchor.InverseTransformDirection(planeNrm);
            // Centimetres to metres, at least 2 cm. For example, maxDepthCm 5 gives 0.05 m.
            m_MaxDepth = Mathf.Max(0.02f, region.maxDepthCm * 0.01f);

            Bone b = vol.bone;
            // Hands and feet never lodge, and nothing lodges when lodging is off.
            m_Lodgeable = h.enableLodging && b != Bone.HandL && b != Bone.HandR && b != Bone.FootL && b != Bone.FootR;
            m_Depth = 0f;
            m_Stall = 0f;
            m_Strain = 0f;
            m_CutStart = Time.time;
            m_HasPrevAnchor = false;

            // 60 units of effective energy saturate it. For example, 30 gives sev 0.5 and a volume
            // of 0.675.
            float sev = Mathf.Clamp01(impact.effectiveEnergy / 60f);
            ImpactAudio.Play(ImpactSound.Slice, entryWorld, 0.35f + 0.65f * sev);
            Haptic(Mathf.Lerp(0.5f, 1f, sev), 0.06f);
            return true;
        }

        /// <summary>
        /// Contact franc : impulsions normales accumulees sur trois iterations, friction de Coulomb,
        /// rebond a plat et retour sonore et haptique.
        /// </summary>
        private void SolveBlunt(ref Solver s, float dt, SwordHandlingConfig h)
        {
            float soft = h.bodySoftDepth;
            float strongestContactSpeed = 0f;
            Vector3 strongestPoint = default;
            Vector3 strongestNormal = Vector3.up;
            for (int iter = 0; iter < 3; iter++)
            {
                for (int ci = 0; ci < m_ContactCount; ci++)
                {
                    ref Contact c = ref m_Contacts[ci];
                    Vector3 n = c.normal;
                    float vn = Vector3.Dot(s.PointVel(c.point) - c.targetVel, n);
                    // Strongest approach is read on the first pass only, before this step's
                    // impulses change the velocities.
                    if (iter == 0 && -vn > strongestContactSpeed)
                    {
                        strongestContactSpeed = -vn;
                        strongestPoint = c.point;
                        strongestNormal = n;
                    }
                    float target;
                    // For example, with gap 1 cm, soft depth 0.5 cm and dt 0.02 s, the target is
                    // -0.75 m/s, so approach up to that speed is still allowed.
                    if (c.gap >= 0f)
                        target = -(c.gap + soft) / dt;  // hors du corps : approche encore permise
                    else
                    {
                        float over = -c.gap;
                        // Within the soft depth the blade may still sink to it. Beyond it, half
                        // the excess is pushed out per step, capped at 1 m/s.
                        target = over <= soft ? -(soft - over) / dt : Mathf.Min(0.5f * (over - soft) / dt, 1f);
                    }
                    if (vn >= target && c.accum <= 0f) continue;  // rien a corriger et rien a relacher

                    // Impulsion accumulee jamais negative : le contact repousse la lame mais ne la
                    // tire jamais vers le corps.
                    float j = (target - vn) / s.InvEff(c.point, n);
                    // The total stays non-negative; j becomes only the change to it, so later
                    // passes can give back earlier push.
                    float old = c.accum;
                    c.accum = Mathf.Max(0f, old + j);
                    j = c.accum - old;
                    if (Mathf.Abs(j) < 1e-7f) continue;
                    s.Impulse(c.point, n * j);
                    // Friction applies only while the push grows. It is limited to bluntFriction ×
                    // j and to what stops the sliding.
                    if (j > 0f)
                    {
                        Vector3 rel = s.PointVel(c.point) - c.targetVel;
                        Vector3 tangent = rel - n * Vector3.Dot(rel, n);
                        float tm = tangent.magnitude;
                        if (tm >= 1e-4f)
                        {
                            Vector3 td = tangent / tm;
                            s.Impulse(c.point, -td * Mathf.Min(tm / s.InvEff(c.point, td), h.bluntFriction * j));
                        }
                    }
                }
            }

            // Rebond a plat au-dela de 2.5 m/s d'approche.
            if (strongestContactSpeed > 2.5f && h.flatBounce > 0f)
                s.Impulse(strongestPoint, strongestNormal * (h.flatBounce * strongestContactSpeed / s.InvEff(strongestPoint, strongestNormal)));

            // Sound and haptic play at most once per 0.15 s. 8 m/s of approach saturates the
            // severity.
            if (strongestContactSpeed > 1.2f && Time.time - m_LastBluntFx > 0.15f)
            {
                m_LastBluntFx = Time.time;
                float sev = Mathf.Clamp01(strongestContactSpeed / 8f);
                ImpactAudio.Play(ImpactSound.Blunt, strongestPoint, 0.3f + 0.7f * sev);
                Haptic(Mathf.Lerp(0.35f, 0.9f, sev), 0.05f);
                // Shown only for the local player's held, slash-capable weapon hit flat faster
                // than 4.5 m/s.
                if (strongestContactSpeed > 4.5f && sword.Def.canSlash && s_FlatHints < 3
                    && Time.time - s_LastFlatHint > 25f && sword.Player != null && sword.Player == NetworkPlayer.Local
                    && sword.follower.IsHeld)
                {
                    LocalPlayerRig rig = LocalPlayerRig.Instance;
                    if (rig != null && rig.blackout != null)
                    {
                        s_LastFlatHint = Time.time;
                        s_FlatHints++;
                        rig.blackout.Toast("That landed flat: lead with the edge to cut", 2.5f);
                    }
                }
            }
        }

        /// <summary>Coupe en cours : suit l'os le plus engage, freine l'avance, tient le plan de lame et bascule en Lodged a l'arret.</summary>
        private void StepCutting(ref Solver s, float dt, SwordHandlingConfig h)
        {
            // A lost, dead or respawned target ends the cut, and that body is ignored for 0.25 s.
            if (!BodyValid() || m_Body.IsDead) { EndEngagement(0.25f); return; }
            BodyVolumes bv = m_Body.GetDisplayVolumes();
            if (bv == null) { EndEngagement(0.25f); return; }
            GameConfig cfg = GameConfig.Instance;
            Rigidbody rb = sword.body;
            Vector3 entry, dir, plane;
            Frame(out entry, out dir, out plane);

            // Profondeur relevee au point de lame le plus engage le long de la direction d'entree,
            // pas seulement a la pointe.
            float radius = sword.Def.ContactRadius(cfg.combat.edgeRadius);
            float maxDepth = float.NegativeInfinity;
            Vector3 deepest = default;
            int deepestVol = -1;
            bool touchesAnchorBone = false;
            for (int si = 0; si < Points; si++)
            {
                Vector3 sp = BladeModel.PointAt(rb.position, rb.rotation, sword.Def, si / (float)(Points - 1));
                int activeVol = -1;
                for (int vi = 0; vi < bv.regions.Length; vi++)
                {
                    if (!bv.regionActive[vi]) continue;
                    if (bv.regions[vi].Depth(sp) <= -radius) continue;
                    // Set when any blade point still inside a region belongs to a volume of the
                    // anchor bone.
                    if ((byte)cfg.anatomy.volumes[vi].bone == m_Bone) touchesAnchorBone = true;
                    if (activeVol < 0) activeVol = vi;
                }
                // Points that are not inside any active region give no depth.
                if (activeVol < 0) continue;
                float sd = Vector3.Dot(sp - entry, dir);
                if (sd > maxDepth) { maxDepth = sd; deepest = sp; deepestVol = activeVol; }
            }
            if (deepestVol < 0) { EndEngagement(0.25f); return; }

            // La lame a quitte l'os d'ancrage : l'ancre passe a l'os le plus engage, l'entree
            // est reportee a la surface de son volume.
            Bone deepBone = cfg.anatomy.volumes[deepestVol].bone;
            // Re-anchoring happens only once no point touches the anchor bone, so the anchor does
            // not jump while both bones are engaged.
            if (!touchesAnchorBone && (byte)deepBone != m_Bone && m_Body.avatar.bones[(byte)deepBone] != null)
            {
                Transform anchor = m_Body.avatar.bones[(byte)deepBone];
                // The deepest point is moved back along the entry direction by its penetration, to
                // the volume surface.
                Vector3 surfacePt = deepest - dir * Mathf.Max(0f, bv.regions[deepestVol].Depth(deepest) + radius);
                m_Anchor = anchor;
                m_Bone = (byte)deepBone;
                m_Region = cfg.anatomy.Region(cfg.anatomy.volumes[deepestVol].region);
                m_MaxDepth = Mathf.Max(0.02f, m_Region.maxDepthCm * 0.01f);
                m_EntryL = anchor.InverseTransformPoint(surfacePt);
                m_DirL = anchor.InverseTransformDirection(dir);
                m_PlaneL = anchor.InverseTransformDirection(plane);
                m_Lodgeable = cfg.handling.enableLodging && deepBone != Bone.HandL && deepBone != Bone.HandR && deepBone != Bone.FootL && deepBone != Bone.FootR;
                entry = surfacePt;
                maxDepth = Vector3.Dot(deepest - entry, dir);
            }
            m_Depth = Mathf.Max(0f, maxDepth);
            Vector3 tv = AnchorVelocity(entry, dt);
            float nv = Vector3.Dot(s.PointVel(deepest) - tv, dir);

            // Resistance de la chair a l'avance, illimitee une fois la profondeur maximale atteinte.
            if (nv > 0f)
            {
                float maxForce = m_Depth >= m_MaxDepth ? float.PositiveInfinity
                    : FleshModel.ResistanceN(in m_Region, m_Type, m_Depth, h.cutResistanceScale, h.cutDepthStiffening);
                // The impulse is capped at force × dt. For example, 400 N at 0.02 s allows 8 N·s.
                // At maximum depth the whole advance is stopped.
                float j = Mathf.Min(nv / s.InvEff(deepest, dir), maxForce * dt);
                s.Impulse(deepest, -dir * j);
            }

            HoldChannel(ref s, entry, dir, plane, tv, dt, h, false);

            // Read again after HoldChannel, whose impulses changed the velocities.
            nv = Vector3.Dot(s.PointVel(deepest) - tv, dir);

            bool tryLodge = m_Lodgeable && m_Depth >= h.lodgeMinDepth;
            // Any step above the stall speed resets the stall time.
            m_Stall = (tryLodge && nv < h.lodgeStallSpeed) ? m_Stall + dt : 0f;

            // Plantee : avance bloquee assez longtemps, ou coupe assez profonde qui dure.
            if (m_Stall >= 0.025f || (tryLodge && Time.time - m_CutStart > 0.45f))
            {
                // Lodges after 25 ms of stall, or after 0.45 s of cutting once deep enough even
                // while still moving.
                BeginLodge();
                return;
            }
            if (Time.time - m_LastHaptic > 0.03f)
            {
                m_LastHaptic = Time.time;
                // nv 0 gives 0.25, and 5.6 m/s or more gives the 0.7 ceiling.
                Haptic(Mathf.Clamp(0.25f + nv * 0.08f, 0.25f, 0.7f), 0.035f);
            }
        }

        private void BeginLodge()
        {
            m_State = State.Lodged;
            m_LodgedAt = Time.time;
            m_Yank = 0f;
            m_Strain = 0f;
            m_Loosen = 0f;
            // Decided once, from the depth at the moment of lodging.
            m_InBone = StoppedInBone();
            Haptic(1f, m_InBone ? 0.22f : 0.14f);
            if (m_Body != null)
                ImpactAudio.Play(ImpactSound.Flesh, WoundPoint, 0.9f);
            if (m_InBone)
            {
                ImpactAudio.Play(ImpactSound.Bone, WoundPoint, 0.8f);
                LocalPlayerRig rig = LocalPlayerRig.Instance;
                if (sword.Player != null && sword.Player == NetworkPlayer.Local && rig != null
                    && rig.blackout != null && sword.follower.IsHeld)
                    rig.blackout.Toast("Stuck in bone: lever it loose, then pull", 2.5f);
            }
        }

        private void EndEngagement(float ignore)
        {
            if (m_Body != null)
            {
                m_IgnoreBody = m_Body;
                m_IgnoreUntil = Time.time + ignore;
            }
            Clear();
        }

        private void Clear()
        {
            // m_JustRipped and m_RippedUntil are left alone, so a rip set by Release outlives the
            // clear.
            m_State = State.Free;
            m_Body = null;
            m_Shield = null;
            m_Anchor = null;
            m_Depth = 0f;
            m_HasPrevAnchor = false;
        }

        /// <summary>Lame plantee : point d'entree, plan et profondeur tenus contre l'ancre.</summary>
        private void StepLodged(ref Solver s, float dt, SwordHandlingConfig h)
        {
            bool ripped;
            // Checked before Frame, which needs m_Anchor.
            if (ShouldRelease(h, dt, out ripped)) { Release(ripped); return; }

            Rigidbody rb = sword.body;
            SwordDefinition def = sword.Def;
            Vector3 entry, dir, plane;
            Frame(out entry, out dir, out plane);
            Vector3 tv = AnchorVelocity(entry, dt);

            // Profondeur = pointe pour un estoc, point de lame le plus enfonce pour une coupe.
            float depth;
            Vector3 deepest;
            if (m_Channel == Channel.Thrust)
            {
                deepest = BladeModel.Tip(rb.position, rb.rotation, def);
                depth = Vector3.Dot(deepest - entry, dir);
            }
            else
            {
                depth = float.NegativeInfinity;
                deepest = default;
                for (int si = 0; si < Points; si++)
                {
                    Vector3 sp = BladeModel.PointAt(rb.position, rb.rotation, def, si / (float)(Points - 1));
                    float sd = Vector3.Dot(sp - entry, dir);
                    if (sd > depth) { depth = sd; deepest = sp; }
                }
            }
            m_Depth = Mathf.Max(0f, depth);
            float nv = Vector3.Dot(s.PointVel(deepest) - tv, dir);

            // Sortie : lame degagee et qui ne s'enfonce plus.
            if (depth <= h.lodgeExitDepth && nv < 0.02f)
            {
                // Depth is at or below the exit depth and the blade is not going in, so this is a
                // plain release with no rip.
                Release();
                return;
            }

            // Desserrement de l'os : tordre l'arme tenue fait progresser m_Loosen.
            if (m_InBone && sword.follower.IsHeld && m_Loosen < 1f)
            {
                // Twist is torque as a fraction of 60% of maxTorque, with that divisor at least 1.
                // With boneWrenchRate 2 and full twist, loosening takes 0.5 s.
                float twisted = Mathf.Clamp01(sword.follower.LastTorque.magnitude / Mathf.Max(1f, h.maxTorque * 0.6f));
                float was = m_Loosen;
                m_Loosen = Mathf.Clamp01(m_Loosen + dt * h.boneWrenchRate * twisted);
                // Triggers once, on the step that reaches 1.
                if (was < 1f && m_Loosen >= 1f)
                {
                    ImpactAudio.Play(ImpactSound.Bone, WoundPoint, 0.6f);
                    Haptic(0.9f, 0.08f);
                }
                else if (twisted > 0.5f && Time.time - m_LastHaptic > 0.08f)
                {
                    m_LastHaptic = Time.time;
                    Haptic(0.3f + 0.4f * m_Loosen, 0.04f);
                }
            }
            float bite = Bite(h);

            // Frein axial : resistance a l'avance, friction statique et amortissement au retrait.
            if (nv > 0f)
            {
                float maxForce = m_Depth >= m_MaxDepth ? float.PositiveInfinity
                    : (m_Shield != null ? 2000f
                       : FleshModel.ResistanceN(in m_Region, m_Type, m_Depth, h.cutResistanceScale, h.cutDepthStiffening));
                float j = Mathf.Min(nv / s.InvEff(deepest, dir), maxForce * dt);
                s.Impulse(deepest, -dir * j);
            }
            else
            {
                // Withdrawing meets static friction scaled by bone grip plus damping per m/s. The
                // impulse never exceeds what is needed to stop the withdrawal.
                float brake = (h.lodgeStaticFriction * bite + h.lodgeSlideDamping * -nv) * dt;
                s.Impulse(deepest, -dir * Mathf.Max(nv / s.InvEff(deepest, dir), -brake));
            }

            Vector3 bladeAxis = rb.rotation * Vector3.up;
            Vector3 wound = WoundPointOnBlade(entry, rb, def);
            if (m_Channel == Channel.Slash)
            {
                // Coupe : glissement le long de la lame freine et rotation autour du plan tenue.
                float slip = Vector3.Dot(s.PointVel(wound) - tv, bladeAxis);
                // Sliding along the blade axis is braked by the same friction law.
                s.Friction(wound, bladeAxis, (h.lodgeStaticFriction * bite + h.lodgeSlideDamping * Mathf.Abs(slip)) * dt);
                // Rotation about the cutting plane's normal is driven to zero within the hold
                // torque.
                s.AngEq(plane, 0f, h.lodgeHoldTorque * dt);
            }

            HoldChannel(ref s, entry, dir, plane, tv, dt, h, true);
        }

        /// <summary>Decide de la sortie ; une traction franche ou une tension prolongee compte comme arrachement.</summary>
        private bool ShouldRelease(SwordHandlingConfig h, float dt, out bool ripped)
        {
            ripped = false;
            if (m_Anchor == null || sword.Player == null || sword.Player.IsDead) return true;
            if (m_Body != null && (!m_Body.IsSpawned || m_Body.Life.Value.lifeId != m_BodyLife)) return true;
            if (m_Body == null && (m_Shield == null || !m_Shield.IsSpawned)) return true;

            bool held = sword.follower.IsHeld;
            // Held and unheld blades each have their own maximum lodge time.
            if (Time.time - m_LodgedAt > (held ? h.lodgeMaxDuration : h.unheldLodgeDuration)) return true;

            // The yank must last longer than 0.05 s. A blade in bone needs up to 1.4 times the
            // distance until it is loosened.
            m_Yank = held && sword.follower.Separation > h.lodgeYankDistance * (m_InBone ? Mathf.Lerp(1.4f, 1f, m_Loosen) : 1f) ? m_Yank + dt : 0f;
            // More than 0.12 s of net time with a clipped channel constraint also counts as a rip.
            if (m_Yank > 0.05f || m_Strain > 0.12f) { ripped = true; return true; }
            return false;
        }

        /// <summary>Libere la lame et revient a l'etat libre.</summary>
        public void Release(bool ripped = false)
        {
            // Only a lodged blade records a rip or ignores its body; releasing from Cutting just
            // clears.
            if (m_State == State.Lodged)
            {
                if (ripped)
                {
                    m_JustRipped = true;
                    m_RippedUntil = Time.time + 0.2f;
                    Haptic(1f, 0.12f);
                }
                if (m_Body != null) { m_IgnoreBody = m_Body; m_IgnoreUntil = Time.time + 0.35f; }
            }
            Clear();
        }

        private void OnDisable() { Clear(); }

        // ---------------------------------------------------------------
        //  MORSURE DANS UN BOUCLIER
        // ---------------------------------------------------------------

        /// <summary>
        /// Morsure dans le bouclier d'un autre joueur : un coup de tranchant ou d'estoc assez
        /// energique plante la lame ; un coup a plat ou trop faible retourne false.
        /// </summary>
        public bool TryBite(NetworkSword shield, Vector3 point, Vector3 relativeVelocity)
        {
            GameConfig cfg = GameConfig.Instance;
            ShieldDefinition sh = cfg.shield;
            SwordHandlingConfig h = cfg.handling;
            // Only a free blade held by another player can bite, and only when shield biting and
            // lodging are both on.
            if (m_State != State.Free || sh == null || !sh.bladesCanBite || !h.enableLodging) return false;
            if (shield == null || !shield.IsShield || shield.Player == sword.Player) return false;
            if (!sword.follower.IsHeld) return false;

            Rigidbody rb = sword.body;
            Transform tr = shield.transform;
            Vector3 center = ShieldModel.Center(tr.position, tr.rotation, sh);
            Vector3 sn = ShieldModel.Normal(tr.rotation);
            float along = Vector3.Dot(point - center, sn);
            Vector3 inPlane = point - center - sn * along;
            // Hits within 2.5 cm of the rim do not bite.
            if (inPlane.magnitude > sh.radius - 0.025f) return false;

            // Normale de la face touchee ; la vitesse relative est orientee vers le bouclier.
            Vector3 nrm = along >= 0f ? sn : -sn;
            // Velocity is turned to point into the struck face, whatever sign it arrived with.
            if (Vector3.Dot(relativeVelocity, nrm) > 0f) relativeVelocity = -relativeVelocity;
            if (Vector3.Dot(relativeVelocity, -nrm) < sh.biteMinSpeed) return false;

            Vector3 axis = rb.rotation * Vector3.up;
            // 0 at the start of the blade and 1 at the tip, clamped.
            float bladeFraction = Mathf.Clamp01((Vector3.Dot(point - rb.position, axis) - sword.Def.bladeStartY) / sword.Def.bladeLength);
            ContactInfo contact = new ContactInfo
            {
                relativeVelocity = relativeVelocity,
                normal = nrm,
                bladeAxis = axis,
                edgeDir = rb.rotation * Vector3.right,
                bladeFraction = bladeFraction
            };
            CombatConfig cb = cfg.combat;
            WeaponProfile prof = sword.Def.Profile;
            DamageModel.Classify(in contact, cb, in prof, out ImpactType type, out float E, out _);
            if (type == ImpactType.Flat || E < 0.55f) return false; // a plat, l'arme rebondit simplement

            m_State = State.Lodged;
            m_Type = type;
            m_Channel = type == ImpactType.Thrust ? Channel.Thrust : Channel.Slash;
            m_Body = null;
            m_Shield = shield;
            m_Anchor = tr;
            m_Bone = BladeSample.NoBone;

            Vector3 dir = -nrm;
            Vector3 planeNrm = m_Channel == Channel.Slash ? rb.rotation * Vector3.forward : axis;
            // The contact is placed on the struck face surface, at the hit's in-plane offset.
            Vector3 contactWorld = center + nrm * sh.HalfThickness + inPlane;
            m_EntryL = tr.InverseTransformPoint(contactWorld);
            m_DirL = tr.InverseTransformDirection(dir);
            m_PlaneL = tr.InverseTransformDirection(planeNrm);
            // A thrust may go 1.2 cm deeper than the bite depth.
            m_MaxDepth = sh.biteDepth + (m_Channel == Channel.Thrust ? 0.012f : 0f);
            m_LodgedAt = Time.time;
            m_Yank = m_Strain = 0f;
            m_InBone = false;
            m_Loosen = 0f;
            m_HasPrevAnchor = false;

            // The blade is moved into the plate just below, so the contact between them is turned
            // off.
            shield.SetCollisionWith(sword, false); // plus de collision entre la lame et ce bouclier

            // La lame entre d'emblee dans le bouclier et perd l'essentiel de sa vitesse.
            float entryDepth = sh.biteDepth * 0.8f;
            // The blade starts at 80% of the bite depth.
            rb.position += dir * entryDepth;
            Vector3 vel = rb.linearVelocity;
            // 90% of the velocity along the entry direction is removed; sideways motion is kept.
            rb.linearVelocity = vel - dir * Vector3.Dot(vel, dir) * 0.9f;
            rb.angularVelocity *= 0.3f;

            m_Depth = entryDepth;
            ImpactAudio.Play(ImpactSound.Wood, point, 1f);
            Haptic(1f, 0.12f);
            return true;
        }

        // ---------------------------------------------------------------
        //  GÉOMÉTRIE COMMUNE
        // ---------------------------------------------------------------

        private bool BodyValid() { return m_Body != null && m_Body.IsSpawned && m_Body.avatar != null && m_Body.Life.Value.lifeId == m_BodyLife && m_Anchor != null; }

        private void Frame(out Vector3 entry, out Vector3 dir, out Vector3 plane)
        {
            entry = m_Anchor.TransformPoint(m_EntryL);
            dir = m_Anchor.TransformDirection(m_DirL).normalized;
            plane = m_Anchor.TransformDirection(m_PlaneL).normalized;
        }

        /// <summary>
        /// Vitesse du point d'entree. Pour un corps, vitesse de l'os d'ancrage ; pour un bouclier,
        /// derivee lissee de la position.
        /// </summary>
        private Vector3 AnchorVelocity(Vector3 entry, float dt)
        {
            if (m_Body != null && m_Body.avatar != null) return m_Body.avatar.BoneVelocity((Bone)m_Bone);
            // The first call returns zero. After that, the velocity is a finite difference clamped
            // to 20 m/s and averaged 50/50 with the previous value.
            Vector3 vel = m_HasPrevAnchor ? (entry - m_PrevAnchorPoint) / Mathf.Max(0.0001f, dt) : Vector3.zero;
            m_AnchorVel = m_HasPrevAnchor
                ? Vector3.Lerp(m_AnchorVel, Vector3.ClampMagnitude(vel, 20f), 0.5f)
                : Vector3.zero;
            m_PrevAnchorPoint = entry;
            m_HasPrevAnchor = true;
            return m_AnchorVel;
        }

        /// <summary>Point du segment de lame le plus proche du point d'entree.</summary>
        private static Vector3 WoundPointOnBlade(Vector3 entry, Rigidbody rb, SwordDefinition d)
        {
            return Geometry.ClosestPointOnSegment(entry,
                BladeModel.Base(rb.position, rb.rotation, d), BladeModel.Tip(rb.position, rb.rotation, d));
        }

        /// <summary>
        /// Tient la lame dans son canal par des contraintes bornees en force et en couple.
        /// Le temps passe en butee s'accumule dans m_Strain.
        /// </summary>
        private void HoldChannel(ref Solver s, Vector3 e, Vector3 dir, Vector3 plane, Vector3 tv, float dt, SwordHandlingConfig h, bool lodged)
        {
            Rigidbody rb = sword.body;
            SwordDefinition def = sword.Def;
            Vector3 bladeAxis = rb.rotation * Vector3.up;
            Vector3 bd = BladeModel.Base(rb.position, rb.rotation, def);
            Vector3 tip = BladeModel.Tip(rb.position, rb.rotation, def);
            float holdForce  = h.planeHoldForce * dt;
            float holdTorque = h.twistHoldTorque * (lodged ? 2f : 1f) * dt;
            bool bounded = false;

            if (m_Channel == Channel.Slash)
            {
                // Coupe : deux points de la lame tenus dans le plan de coupe.
                Vector3 linePoint = Geometry.ClosestPointOnSegment(e, bd, tip);
                float bladeLen = Vector3.Distance(bd, tip);
                float alongBlade = Vector3.Dot(linePoint - bd, bladeAxis);
                // The second hold point lies up to 25 cm along the blade toward the longer side.
                // For example, on a 0.8 m blade with the entry at 0.6 m, it is at 0.35 m.
                Vector3 farLine = alongBlade > bladeLen * 0.5f
                    ? linePoint - bladeAxis * Mathf.Min(0.25f, alongBlade)
                    : linePoint + bladeAxis * Mathf.Min(0.25f, bladeLen - alongBlade);
                Vector3[] contacts = { linePoint, farLine };
                foreach (Vector3 p in contacts)
                {
                    float depth = Vector3.Dot(p - e, plane);
                    // The target is the anchor's velocity minus Beta × offset / dt, capped at ±3
                    // m/s. For example, 1 cm at 0.02 s gives 0.15 m/s.
                    float target = Vector3.Dot(tv, plane) - Mathf.Clamp(Beta * depth / dt, -MaxCorrection, MaxCorrection);
                    bounded |= s.Eq(p, plane, target, holdForce);
                }
                // Rotation autour de l'axe de lame ramenee vers le plan.
                Vector3 twistRef = rb.rotation * Vector3.forward;
                if (Vector3.Dot(twistRef, plane) < 0f) twistRef = -twistRef;  // plan defini au signe pres
                float align = Vector3.Dot(Vector3.Cross(twistRef, plane), bladeAxis);
                bounded |= s.AngEq(bladeAxis, Mathf.Clamp(Beta * align / dt, -6f, 6f), holdTorque);
            }
            else
            {
                // Estoc : le point de lame le plus proche reste sur l'axe d'entree.
                Vector3 linePoint = Geometry.ClosestPointOnSegment(e, bd, tip);
                Vector3 d = Vector3.ProjectOnPlane(linePoint - e, bladeAxis);
                // Two directions perpendicular to the blade. World up is used unless the blade is
                // nearly vertical.
                Vector3 p1 = Vector3.Cross(bladeAxis, Mathf.Abs(bladeAxis.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
                Vector3 p2 = Vector3.Cross(bladeAxis, p1);
                foreach (Vector3 plane2 in new[] { p1, p2 })
                {
                    float target = Vector3.Dot(tv, plane2) - Mathf.Clamp(Beta * Vector3.Dot(d, plane2) / dt, -MaxCorrection, MaxCorrection);
                    bounded |= s.Eq(linePoint, plane2, target, holdForce);
                }
                // Rotation transverse amortie.
                Vector3 wAngle = Vector3.ProjectOnPlane(s.w, bladeAxis);
                float magnitude = wAngle.magnitude;
                // Keeps 15% (lodged) or 50% (cutting) of the transverse spin.
                if (magnitude > 1e-4f) s.AngEq(wAngle / magnitude, magnitude * (lodged ? 0.15f : 0.5f), holdTorque);

                // Cone d'angle maximal : rappel proportionnel au depassement, borne en couple.
                float tilt = Vector3.Angle(bladeAxis, plane);
                if (tilt > h.lodgeMaxAngle)
                {
                    Vector3 axis = Vector3.Cross(bladeAxis, plane).normalized;
                    // The excess angle is converted to radians; the correction rate is capped at 6
                    // rad/s.
                    float corr = Mathf.Clamp(Beta * (tilt - h.lodgeMaxAngle) * Mathf.Deg2Rad / dt, 0f, 6f);
                    s.AngEq(axis, corr, holdTorque);
                }
                // Verrou en rotation propre sur l'axe de lame.
                s.AngEq(bladeAxis, Vector3.Dot(s.w, bladeAxis) * Beta, holdTorque);
            }

            // Strain drains at the same rate it builds, and never goes below zero.
            m_Strain = bounded ? m_Strain + dt : Mathf.Max(0f, m_Strain - dt);
        }

        private void Haptic(float amplitude, float duration)
        {
            Hand h = sword.follower.HeldHand;
            if (h != Hand.None) sword.Player?.Source?.SendHaptic(h, amplitude, duration);
        }

        /// <summary>Champs d'enfoncement de l'echantillon reseau de la lame.</summary>
        public void FillSample(ref BladeSample s)
        {
            // Ripped is reported for 0.2 s after a rip, even once the blade is free.
            if (Time.time < m_RippedUntil) s.flags |= BladeFlags.Ripped;
            if (m_State != State.Lodged || m_Anchor == null) return;
            NetworkObject target = m_Body != null ? m_Body.NetworkObject : (m_Shield != null ? m_Shield.NetworkObject : null);
            if (target == null) return;
            s.flags |= BladeFlags.Lodged;
            s.lodgeTarget = target.NetworkObjectId;
            s.lodgeBone = m_Body != null ? m_Bone : BladeSample.NoBone;
            // Pose relative to the anchor, so receivers can place the blade on the target.
            s.lodgePos = m_Anchor.InverseTransformPoint(s.position);
            s.lodgeRot = Quaternion.Inverse(m_Anchor.rotation) * s.rotation;
        }
    }
}
