using System.Collections.Generic;
using AlsaTo.Config;
using AlsaTo.Core;
using UnityEngine;

namespace AlsaTo.Combat
{
    /// <summary>
    /// Blood, breath, limb impairment, bandages, tourniquets and the open belly.
    /// Owns no Unity objects and no serialized state.
    /// </summary>
    public sealed class HealthModel
    {
        /// <summary>
        /// rate is health lost per second; Tick subtracts it times dt.
        /// </summary>
        public struct BleedSource
        {
            public float rate;
            public float halfLife;    // s; 0 = constant
            public RegionType region;
            public bool organ;
            public OrganType organType;
            public Bone bone;         // where on the body, so a wound can be found and bound
            public Vector3 local;
            public bool stump;        // the edge of a severed limb
            public bool bandaged;     // a dressing has been applied
            public bool bound;        // a tourniquet has been applied
            public float pressedUntil;  // seconds; clock-based so a released hold stops pressing
            public float pressed;       // seconds of sustained hold at this site
        }

        public struct Injury
        {
            public double time;
            public RegionType region;
            public ImpactType type;
            public float depthCm;
            public float damage;
            public ushort organMask;
        }

        /// <summary>
        /// Wounds on the same bone within this bone-local distance count as one site for pressing,
        /// dressing and stump checks.
        /// </summary>
        public const float SiteRadius = 0.06f;

        readonly AnatomyConfig m_Cfg;
        readonly float         m_Max;
        readonly List<BleedSource> m_Bleeds = new List<BleedSource>();
        readonly List<Injury>      m_Injuries = new List<Injury>();
        /// <summary>
        /// One slot per limb, each kept in 0..1.
        /// </summary>
        readonly float[]       m_Impair = new float[Limbs.Count];

        bool  m_BellyOpen, m_BellyDressed;
        Vector3 m_BellyLocal;
        float m_Time;

        public System.Collections.Generic.IReadOnlyList<BleedSource> Bleeds => m_Bleeds;
        public System.Collections.Generic.IReadOnlyList<Injury> Injuries => m_Injuries;

        public HealthModel(AnatomyConfig cfg, float maxHealth = 0f)
        {
            m_Cfg = cfg;
            // A maxHealth of zero or less falls back to the config value.
            m_Max = maxHealth > 0f ? maxHealth : cfg.maxHealth;
            Reset();
        }

        public float Health { get; private set; }
        public float MaxHealth => m_Max;
        public bool Dead { get; private set; }
        public DeathCause Cause { get; private set; }

        /// <summary>Total flow across all open sources and the open belly, capped.</summary>
        public float BleedRate
        {
            get
            {
                // Spilled guts bleed in proportion to how much is out, before the cap.
                float total = GutsOut * m_Cfg.gutsBleed;
                for (int i = 0; i < m_Bleeds.Count; i++)
                {
                    var b = m_Bleeds[i];
                    total += Flow(in b);
                }
                return Mathf.Min(total, m_Cfg.maxTotalBleedRate);
            }
        }

        /// <summary>How much of what is inside has come out, 0..1.</summary>
        public float GutsOut { get; private set; }
        /// <summary>
        /// Once dressed, the belly no longer counts as open, so it stops spilling.
        /// </summary>
        public bool BellyOpen => m_BellyOpen && !m_BellyDressed;

        bool AtBelly(Bone bone, Vector3 local)
        {
            // This compares a squared distance, so the reach is about 0.147 in bone-local units.
            return m_BellyOpen && bone == Bone.Pelvis
                && (local - m_BellyLocal).sqrMagnitude <= 0.0216f;
        }

        bool BellyPressed()
        {
            for (int i = 0; i < m_Bleeds.Count; i++)
            {
                var b = m_Bleeds[i];
                if (b.pressedUntil > m_Time && AtBelly(b.bone, b.local)) return true;
            }
            return false;
        }

        /// <summary>
        /// Pressure only counts while its clock deadline lies ahead.
        /// </summary>
        float Flow(in BleedSource b) => b.pressedUntil > m_Time ? b.rate * m_Cfg.pressureBleedFactor : b.rate;

        public int Bandages { get; private set; }
        public int Tourniquets { get; private set; }
        public float Impairment(int limb) => limb >= 0 && limb < m_Impair.Length ? m_Impair[limb] : 0f;
        public float ArmStrength(Hand h) =>
            h == Hand.Main ? 1f : Mathf.Lerp(1f, m_Cfg.woundedArmStrength, m_Impair[Limbs.OfArm(h)]);
        public float BreathLoss { get; private set; }
        /// <summary>Bit 0 left, bit 1 right.</summary>
        public byte Eyes { get; private set; }

        /// <summary>
        /// A negative limb or an add of zero or less is ignored.
        /// </summary>
        void Impair(int limb, float add) { if (limb >= 0 && add > 0f) m_Impair[limb] = Mathf.Clamp01(m_Impair[limb] + add); }

        /// <summary>
        /// A tourniquet binds every unbound wound on the limb and cuts its flow. Spends a device.
        /// </summary>
        public bool Tourniquet(Bone bone)
        {
            int limb = Limbs.Of(bone);
            if (Dead || Tourniquets <= 0 || limb < 0) return false;
            bool bound = false;
            for (int i = 0; i < m_Bleeds.Count; i++)
            {
                var b = m_Bleeds[i];
                // Wounds already bound are skipped, so a second tourniquet on the same limb finds
                // nothing and spends no device.
                if (Limbs.Of(b.bone) != limb || b.bound) continue;
                b.bandaged = true;
                b.bound = true;
                // A held press is dropped so the reduced rate is not also pressure-scaled.
                b.pressedUntil = 0f;
                b.rate *= m_Cfg.tourniquetBleedFactor;
                float cap = m_Cfg.bandageClotHalfLife * 2f;
                // A constant wound (half-life 0) gets the cap, so every bound wound clots.
                b.halfLife = b.halfLife > 0f ? Mathf.Min(b.halfLife, cap) : cap;
                m_Bleeds[i] = b;
                bound = true;
            }
            // The device is only spent if at least one wound was bound.
            if (!bound) return false;
            Tourniquets--;
            // Impairment is raised to at least tourniquetImpairment and never lowered here.
            m_Impair[limb] = Mathf.Max(m_Impair[limb], m_Cfg.tourniquetImpairment);
            return true;
        }

        static bool SameSite(in BleedSource b, Bone bone, Vector3 local) =>
            b.bone == bone && (b.local - local).sqrMagnitude <= SiteRadius * SiteRadius;

        /// <summary>
        /// Sustained pressure staunches the flow. The hold must be continuous and at the
        /// wound: once released, the site stops pressing on the clock. Returns the longest
        /// hold now applied, in seconds.
        /// </summary>
        public float Press(Bone bone, Vector3 local, float dt)
        {
            if (Dead) return 0f;
            float best = 0f;
            for (int i = 0; i < m_Bleeds.Count; i++)
            {
                var b = m_Bleeds[i];
                // Dressed wounds are not pressed and do not count toward best.
                if (b.bandaged || !SameSite(in b, bone, local)) continue;
                // A hold that lapsed for more than half a second starts the count over.
                if (b.pressedUntil < m_Time - 0.5f) b.pressed = 0f;
                b.pressed += Mathf.Max(0f, dt);
                // Pressure lasts 0.6 s past this call. With the 0.5 s grace above, a hold last
                // made at 10.0 still counts on at 11.0 but restarts at 11.2. m_Time only advances
                // in Tick.
                b.pressedUntil = m_Time + 0.6f;
                best = Mathf.Max(best, b.pressed);
                m_Bleeds[i] = b;
            }
            // Guts go back only while some wound at the site is held. With gutsPushTime 2 s, a
            // full spill takes 2 s of holding.
            if (best > 0f && BellyOpen && AtBelly(bone, local))
                GutsOut = Mathf.MoveTowards(GutsOut, 0f, Mathf.Max(0f, dt) / Mathf.Max(0.2f, m_Cfg.gutsPushTime));
            return best;
        }

        /// <summary>
        /// Dress the wounds at this site if a bandage is to be had. Refused at an open belly
        /// while too much is still out: that must be pushed back first.
        /// </summary>
        public bool Bandage(Bone bone, Vector3 local)
        {
            if (Dead || Bandages <= 0) return false;
            bool atBelly = BellyOpen && AtBelly(bone, local);
            // Refused while more than SiteRadius (0.06) of the guts fraction is out.
            if (atBelly && GutsOut > HealthModel.SiteRadius) return false;
            bool any = false;
            for (int i = 0; i < m_Bleeds.Count; i++)
            {
                var b = m_Bleeds[i];
                if (b.bandaged || !SameSite(in b, bone, local)) continue;
                b.bandaged = true;
                b.pressedUntil = 0f;
                // A stump takes the stump factor even when it is also an organ wound.
                b.rate *= b.stump ? m_Cfg.bandageStumpFactor : b.organ ? m_Cfg.bandageOrganFactor : m_Cfg.bandageBleedFactor;
                float cap = (b.organ || b.stump) ? m_Cfg.bandageOrganClotHalfLife : m_Cfg.bandageClotHalfLife;
                b.halfLife = b.halfLife > 0f ? Mathf.Min(b.halfLife, cap) : cap;
                m_Bleeds[i] = b;
                any = true;
            }
            // If nothing was dressed, no bandage is spent and an open belly stays open.
            if (!any) return false;
            Bandages--;
            // Dressing the belly drops GutsOut to zero at once.
            if (atBelly) { m_BellyDressed = true; GutsOut = 0f; }
            int limb = Limbs.Of(bone);
            if (limb >= 0) m_Impair[limb] *= 1f - m_Cfg.bandageImpairRelief;
            // Any successful dressing at the head clears both eyes.
            if (bone == Bone.Head) Eyes = 0;
            return true;
        }

        /// <summary>
        /// Whether an undressed stump wound lies at this site.
        /// </summary>
        public bool IsStump(Bone bone, Vector3 local)
        {
            for (int i = 0; i < m_Bleeds.Count; i++)
                if (m_Bleeds[i].stump && !m_Bleeds[i].bandaged && SameSite(m_Bleeds[i], bone, local)) return true;
            return false;
        }

        /// <summary>
        /// The nearest undressed wound within reach of a world point.
        /// </summary>
        public bool NearestOpenWound(System.Func<Bone, Vector3, Vector3> toWorld, Vector3 point, float reach, out Bone bone, out Vector3 local)
        {
            // With no match, bone and local keep these placeholders. With equal distances, the
            // later wound wins.
            bone = Bone.Pelvis; local = default; float best = reach * reach;
            bool found = false;
            for (int i = 0; i < m_Bleeds.Count; i++)
            {
                var b = m_Bleeds[i];
                if (b.bandaged) continue;
                float d = (toWorld(b.bone, b.local) - point).sqrMagnitude;
                if (d > best) continue;
                best = d; bone = b.bone; local = b.local; found = true;
            }
            return found;
        }

        /// <summary>
        /// The nearest wound on a limb not yet bound by a tourniquet, within reach of a world point.
        /// </summary>
        public bool NearestLimbWound(System.Func<Bone, Vector3, Vector3> toWorld, Vector3 point, float reach, out Bone bone, out Vector3 local)
        {
            bone = Bone.Pelvis; local = default; float best = reach * reach;
            bool found = false;
            for (int i = 0; i < m_Bleeds.Count; i++)
            {
                var b = m_Bleeds[i];
                // Bandaged but unbound limb wounds are still eligible. Non-limb wounds are not.
                if (b.bound || Limbs.Of(b.bone) < 0) continue;
                float d = (toWorld(b.bone, b.local) - point).sqrMagnitude;
                if (d > best) continue;
                best = d; bone = b.bone; local = b.local; found = true;
            }
            return found;
        }

        public void Reset()
        {
            Health = m_Max;
            Dead = false;
            Cause = DeathCause.None;
            m_Bleeds.Clear();
            m_Injuries.Clear();
            m_Time = 0f;
            // Negative configured counts become zero.
            Bandages = Mathf.Max(0, m_Cfg.bandagesPerLife);
            Tourniquets = Mathf.Max(0, m_Cfg.tourniquetsPerLife);
            for (int i = 0; i < m_Impair.Length; i++) m_Impair[i] = 0f;
            BreathLoss = 0f;
            Eyes = 0;
            m_BellyOpen = m_BellyDressed = false;
            GutsOut = 0f;
        }

        /// <summary>Limb impairment, breath loss and eye damage from one hit.</summary>
        void Injure(in HitResult hit, ushort organMask)
        {
            // A hit with no damage impairs nothing, whatever its depth.
            if (hit.damage <= 0f) return;
            Bone bone = hit.contact.bone;
            bool blunt = hit.impactType == ImpactType.Flat;
            int limb = Limbs.Of(bone);
            if (limb >= 0)
            {
                // Limb indices up to Limbs.ArmR are treated as arms.
                float perCm = limb <= Limbs.ArmR ? m_Cfg.armImpairPerCm : m_Cfg.legImpairPerCm;
                float add = blunt ? hit.damage * m_Cfg.bluntImpairPerDamage : hit.depthCm * perCm;
                // Any organ in this mask adds vesselImpairment once, however many are hit.
                if ((organMask & 0x3400) != 0)
                    add += m_Cfg.vesselImpairment;
                Impair(limb, add);
            }
            if (Organs.Has(organMask, OrganType.Lung)) BreathLoss = Mathf.Clamp01(BreathLoss + m_Cfg.lungBreathLoss);
            if (Organs.Has(organMask, OrganType.Trachea)) BreathLoss = Mathf.Clamp01(BreathLoss + m_Cfg.tracheaBreathLoss);
            // An eye is hit by a blunt blow of at least 10 damage or a cut at least 0.3 cm deep.
            if (bone == Bone.Head && (blunt ? hit.damage >= 10f : hit.depthCm >= 0.3f))
            {
                var p = hit.contact.boneLocalPoint;
                // Negative x sets bit 0, otherwise bit 1. Bits only accumulate here; a head
                // bandage clears them.
                if (p.y > -0.01f && p.z > -0.03f) Eyes |= (byte)(p.x < 0f ? 1 : 2);
            }
        }

        /// <summary>
        /// Merge one resolved hit: injuries, wounds, the open belly and fatal injury.
        /// Returns true if this hit kills.
        /// </summary>
        public bool ApplyHit(in HitResult hit)
        {
            // A hit that does not count changes nothing, not even the injury log.
            if (Dead || !hit.Counts) return false;

            ushort organMask = 0;
            // The organ value is used as a bit index, so values of 16 or more set no bit in the
            // ushort.
            for (int i = 0; i < hit.OrganCount; i++) organMask |= (ushort)(1 << (int)hit.organs[i].organ);
            if (hit.damage > 0f || hit.depthCm > 0f)
                m_Injuries.Add(new Injury {
                    time = hit.time, region = hit.contact.region, type = hit.impactType,
                    depthCm = hit.depthCm, damage = hit.damage, organMask = organMask
                });

            // The wound sits at the cut point of a severed bone, else at the contact point.
            Bone woundBone = hit.severed ? hit.severBone : hit.contact.bone;
            // Along the bone's length axis: severT 0.5 on a 0.28 bone gives y = 0.14. A different
            // severed bone uses a fixed 0.30 length.
            Vector3 woundLocal = hit.severed
                ? new Vector3(0f, hit.severT * (hit.severBone == hit.contact.bone ? hit.contact.boneLength : 0.30f), 0f)
                : hit.contact.boneLocalPoint;
            Injure(in hit, organMask);
            // A deep hit to the pelvis that reaches the intestines or stomach opens the belly.
            if (hit.impactType == ImpactType.Thrust && hit.contact.bone == Bone.Pelvis
                && hit.depthCm >= m_Cfg.eviscerateDepthCm
                && (Organs.Has(organMask, OrganType.Intestines) || Organs.Has(organMask, OrganType.Stomach)))
            {
                // Reopening undoes any earlier dressing and leaves at least 0.15 out.
                m_BellyOpen = true; m_BellyDressed = false; m_BellyLocal = woundLocal;
                GutsOut = Mathf.Max(GutsOut, 0.15f);
            }

            // Only this wound bleed is marked as a stump. Organ bleeds at the same site are not.
            if (hit.woundBleedRate > 0f)
                m_Bleeds.Add(new BleedSource { rate = hit.woundBleedRate, halfLife = hit.woundClotHalfLife, region = hit.contact.region, bone = woundBone, local = woundLocal, stump = hit.severed });

            for (int i = 0; i < hit.OrganCount; i++)
            {
                var org = hit.organs[i];
                if (org.bleedRate > 0f)
                    m_Bleeds.Add(new BleedSource { rate = org.bleedRate, halfLife = org.clotHalfLife, region = hit.contact.region, organ = true, organType = org.organ, bone = woundBone, local = woundLocal });
            }

            // Health drops before the death checks. Earlier checks win the cause, and decapitation
            // alone does not kill outright.
            Health = Mathf.Max(0f, Health - hit.damage);

            if (hit.bisected) return Kill(DeathCause.Bisected);
            if (hit.decapitated && hit.instantKill) return Kill(DeathCause.Decapitated);
            if (hit.instantKill) return Kill(DeathCause.InstantKill);
            return Health <= 0f && Kill(DeathCause.HealthDepleted);
        }

        /// <summary>
        /// Add a bleed source not tied to a hit. It is placed at the most recent wound, or on
        /// the chest if there is none.
        /// </summary>
        public void AddBleed(float rate, float halfLife, RegionType region)
        {
            if (Dead || rate <= 0f) return;
            Bone bone = Bone.Chest;
            Vector3 local = new Vector3(0f, 0.05f, 0.10f);
            // This takes the newest surviving source, which may be an organ bleed or an earlier
            // added one.
            if (m_Bleeds.Count > 0) { bone = m_Bleeds[m_Bleeds.Count - 1].bone; local = m_Bleeds[m_Bleeds.Count - 1].local; }
            m_Bleeds.Add(new BleedSource { rate = rate, halfLife = halfLife, region = region, bone = bone, local = local });
        }

        /// <summary>A one-off pool deduction (not bleed rate). Bleed-out is AddBleed's job.</summary>
        public bool ApplyDamage(float damage, DeathCause cause)
        {
            if (Dead || damage <= 0f) return false;
            Health = Mathf.Max(0f, Health - damage);
            return Health <= 0f && Kill(cause);
        }

        /// <summary>Step the blood loss and clotting.</summary>
        public bool Tick(float dt)
        {
            // The clock advances even when dead.
            if (dt > 0f) m_Time += dt;
            // Spilling goes on while the belly is open and not held; the spill time is floored at
            // 0.5 s.
            if (!Dead && dt > 0f && BellyOpen && !BellyPressed())
                GutsOut = Mathf.MoveTowards(GutsOut, 1f, dt / Mathf.Max(0.5f, m_Cfg.gutsSpillTime));
            if (Dead || (m_Bleeds.Count == 0 && GutsOut <= 0f) || dt <= 0f) return false;

            // Damage is flow x time.
            Health = Mathf.Max(0f, Health - BleedRate * dt);
            // The loop runs in reverse so RemoveAt keeps the remaining indices valid.
            for (int i = m_Bleeds.Count - 1; i >= 0; i--)
            {
                var b = m_Bleeds[i];
                // With half-life 4 s and dt 1 s, the rate keeps about 84%.
                if (b.halfLife > 0f) b.rate *= Mathf.Pow(0.5f, dt / b.halfLife);
                // A constant source only drops out here if it starts below minBleedRate.
                if (b.rate < m_Cfg.minBleedRate) m_Bleeds.RemoveAt(i);
                else m_Bleeds[i] = b;
            }
            return Health <= 0f && Kill(DeathCause.BloodLoss);
        }

        public bool Kill(DeathCause cause)
        {
            // Only the first cause is recorded, and a repeat call returns false.
            if (Dead) return false;
            Dead = true;
            Health = 0f;
            Cause = cause;
            // Impairment, injuries, eyes and device counts remain until Reset.
            m_Bleeds.Clear();
            m_BellyOpen = false;
            GutsOut = 0f;
            return true;
        }
    }
}
