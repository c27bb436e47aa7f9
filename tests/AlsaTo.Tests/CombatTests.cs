/*
 * Tests the server-side combat pieces end to end and one at a time. xUnit makes a new instance per
 * test, so each test starts with a fresh simulation from the constructor. Tests feed 181 poses and
 * blade samples at 90 Hz covering 0 to 2 s, then advance to 2.2 s and read the victim's hits and
 * the clashes. Other tests build HitResults by hand to drive HealthModel and DismemberState. The
 * rest sweep an arrow along its ballistic curve, feed bad samples to the validator, and check the
 * wording of a fatal wound.
 */
using System.Collections.Generic;
using System.Linq;
using AlsaTo.Body;
using AlsaTo.Combat;
using AlsaTo.Config;
using AlsaTo.Core;
using AlsaTo.Net;
using AlsaTo.Weapons;
using UnityEngine;
using Xunit;

namespace AlsaTo.Tests
{
    /// <summary>
    /// The server's combat, driven the way ServerCombat drives it: poses by PushPose/PushFists, blade
    /// samples by PushBlade, then Advance, whose Hits and Clashes it applies to HealthModel and
    /// DismemberState. The attacker (1) stands a metre in front of the victim (2), who faces him.
    /// </summary>
    public class CombatTests
    {
        /// <summary>
        /// Ids for the two fighters and their two items, and the heights in metres above the floor
        /// at which blades are swung (chest) and pommels and fists land (face).
        /// </summary>
        const int Attacker = 1, Victim = 2, Blade = 10, Guard = 20;
        /// <summary>
        /// 90 Hz: i from 0 to 180 gives samples at 0 to 2 s.
        /// </summary>
        const float Tick = 1f / 90f;
        const float Chest = 1.3f, Face = 1.59f;

        /// <summary>
        /// Default values, which assertions below read back (bleed factors, stump bleed, half-sword
        /// scale).
        /// </summary>
        readonly GameConfig m_Cfg = GameConfig.CreateDefault();
        readonly CombatSimulation m_Sim;

        // A blade pointing at the victim (-z), its edges along x; and one pointing back, pommel first.
        static readonly Quaternion s_BladeOut = Quaternion.LookRotation(Vector3.up, Vector3.back);
        /// <summary>
        /// The blade axis is local y, as GripSlash uses it: s_BladeOut turns (0, 1, 0) into (0, 0,
        /// -1), toward the victim, and s_PommelOut turns it into (0, 0, 1).
        /// </summary>
        static readonly Quaternion s_PommelOut = Quaternion.LookRotation(Vector3.up, Vector3.forward);

        public CombatTests()
        {
            // Both combatants get 1, the same value every pose and blade sample below carries as
            // lifeId.
            m_Sim = new CombatSimulation(m_Cfg);
            m_Sim.AddCombatant(Attacker, 1);
            m_Sim.AddCombatant(Victim, 1);
            m_Sim.AddSword(Blade, Attacker);
        }

        // --- driving the simulation --------------------------------------

        /// <summary>A fighter standing still, hands before the chest, as the client's estimator poses him.</summary>
        PoseSnapshot Stand(Vector3 feet, float yaw)
        {
            // A fresh estimator gets a single tick of input, so each call poses the body from
            // scratch. The hands sit 0.2 m to either side of the head, 0.5 m below it and 0.3 m
            // ahead, turned with the yaw.
            var est = new BodyStateEstimator(m_Cfg.avatar);
            Quaternion look = Quaternion.Euler(0f, yaw, 0f);
            Vector3 head = feet + Vector3.up * 1.65f;
            var s = new PoseSnapshot
            {
                lifeId = 1, headPos = head, headRot = look,
                leftPos = head + look * new Vector3(-0.2f, -0.5f, 0.3f), leftRot = look,
                rightPos = head + look * new Vector3(0.2f, -0.5f, 0.3f), rightRot = look,
                flags = PoseFlags.LeftTracked | PoseFlags.RightTracked | PoseFlags.LeftTrusted | PoseFlags.RightTrusted,
            };
            // Both hands are reported tracked, and feet.y is passed as the floor height; WriteTo
            // then writes the estimate into the snapshot.
            est.Update(Tick, s.headPos, s.headRot, s.leftPos, true, s.rightPos, true, feet.y);
            est.WriteTo(ref s);
            return s;
        }

        /// <summary>
        /// At z = 1 with yaw 180 the attacker faces -z, toward the victim at the origin, who faces
        /// +z at yaw 0.
        /// </summary>
        PoseSnapshot AttackerPose => Stand(new Vector3(0f, 0f, 1f), 180f);

        /// <summary>Both bodies over two seconds; <paramref name="attacker"/> may move the attacker's hands.</summary>
        void Bodies(System.Func<double, PoseSnapshot, PoseSnapshot> attacker = null)
        {
            // The victim stands still throughout. The attacker's pose may be reshaped per tick by
            // the callback, which gets the sample time and the standing pose.
            PoseSnapshot a = AttackerPose, v = Stand(Vector3.zero, 0f);
            for (int i = 0; i <= 180; i++)
            {
                double t = i * Tick;
                v.time = t; m_Sim.PushPose(Victim, v);
                a.time = t;
                m_Sim.PushPose(Attacker, attacker != null ? attacker(t, a) : a);
            }
        }

        /// <summary>
        /// Vector3.Lerp clamps its fraction to 0..1, so the point rests at from before start and at
        /// to after start+time. For Slash(0.2), which starts at 0.8, t = 0.9 gives a fraction of
        /// 0.5 and x = 0.
        /// </summary>
        static Vector3 Along(Vector3 from, Vector3 to, double t, double start, double time)
            => Vector3.Lerp(from, to, (float)((t - start) / time));

        /// <summary>A held blade moving from one grip position to another over [start, start+time],
        /// resting before and after.</summary>
        void Move(int sword, Vector3 from, Vector3 to, Quaternion rot, double start, double time)
        {
            const BladeFlags flags = BladeFlags.Held | BladeFlags.Trusted;   // in the right hand
            for (int i = 0; i <= 180; i++)
            {
                double t = i * Tick;
                m_Sim.PushBlade(sword, new BladeSample { time = t, lifeId = 1, flags = flags, position = Along(from, to, t, start, time), rotation = rot });
            }
        }

        /// <summary>
        /// World coordinates: x across, y height, z from the victim (0) toward the attacker (1).
        /// </summary>
        static Vector3 Grip(float x, float y, float z) => new Vector3(x, y, z);

        /// <summary>A sideways slash at chest height from the victim's right to his left.</summary>
        void Slash(double time) => Move(Blade, Grip(0.7f, Chest, 0.75f), Grip(-0.7f, Chest, 0.75f), s_BladeOut, 0.8, time);

        List<HitResult> Run()
        {
            // 2.2 s lies past the last sample at 2.0 s, and only hits on the victim are kept.
            m_Sim.Advance(2.2);
            return m_Sim.Hits.Where(h => h.victimId == Victim).ToList();
        }

        // --- a blade through a body ---------------------------------------

        [Fact]
        public void ASlashWoundsAndBleeds()
        {
            Bodies();
            // 1.4 m of travel (x from 0.7 to -0.7) in 0.2 s, starting at 0.8 s, with the grip 0.75
            // m in front of the victim.
            Slash(0.2);                                // 7 m/s across the chest

            m_Sim.Advance(1.05);                      // not settled: judged only after the combat delay
            Assert.Empty(m_Sim.Hits);

            // Exactly one hit: the sweep is reported once, not once per tick.
            HitResult hit = Assert.Single(Run());
            Assert.Equal(Attacker, hit.attackerId);
            Assert.Equal(Blade, hit.swordId);
            Assert.Equal(ImpactType.Slash, hit.impactType);
            Assert.Equal(RegionType.Torso, hit.contact.region);
            Assert.True(hit.damage > 20f && hit.depthCm > 0f, $"damage {hit.damage}");
            Assert.True(hit.OrganCount > 0 && hit.woundBleedRate > 0f);
            Assert.False(hit.severed || hit.blocked || hit.unarmed || hit.pommel);
            Assert.Equal(GripKind.OneHand, hit.grip);

            // what ServerCombat does with it
            var health = new HealthModel(m_Cfg.anatomy);
            // ApplyHit returns true only when the hit kills; here health drops from 100 by the
            // damage, compared to 3 decimals.
            Assert.False(health.ApplyHit(hit));
            Assert.Equal(100f - hit.damage, health.Health, 3);
            Assert.True(health.BleedRate > hit.woundBleedRate);      // the organs bleed too
        }

        [Fact]
        public void AHardSlashSeversAnArm()
        {
            Bodies();
            // The same 1.4 m in 0.1 s.
            Slash(0.1);                                // 14 m/s: through both arms and the chest

            HitResult hit = Assert.Single(Run());
            Assert.True(hit.severed && !hit.hanging);
            LimbChain arm = LimbChains.ChainOf(hit.severBone);
            Assert.True(arm == LimbChain.LeftArm || arm == LimbChain.RightArm);
            Assert.True(hit.woundBleedRate >= m_Cfg.anatomy.Region(RegionType.Arm).stumpBleedRate);

            var health = new HealthModel(m_Cfg.anatomy);
            // The same hit that severs also kills, by health rather than by a cut-specific cause.
            Assert.True(health.ApplyHit(hit));
            Assert.Equal(DeathCause.HealthDepleted, health.Cause);
            DismemberState cuts = default;
            Assert.True(cuts.ApplyCut(hit.severBone, hit.severT, hit.severNormal, hit.hanging));
            // Recording the cut makes the severed arm's hand unusable.
            Assert.False(cuts.HandUsable(arm == LimbChain.LeftArm ? Hand.Left : Hand.Right));
        }

        [Fact]
        public void ASlowOrMissingSwingDoesNoHarm()
        {
            Bodies();
            // The same 1.4 m spread over 2 s.
            Slash(2.0);                                // 0.7 m/s: a touch, not a blow
            m_Sim.AddSword(11, Attacker);              // and one swift, a foot short
            // Sword 11 crosses at 14 m/s with its grip 0.85 m further from the victim than the
            // main blade's, and lands nothing; only sword 10 appears.
            Move(11, Grip(0.7f, Chest, 1.6f), Grip(-0.7f, Chest, 1.6f), s_BladeOut, 0.8, 0.1);

            HitResult touch = Assert.Single(Run());
            Assert.Equal(Blade, touch.swordId);
            Assert.Equal(0f, touch.damage);
            Assert.False(touch.severed || touch.woundBleedRate > 0f);
        }

        // --- blades and shields --------------------------------------------

        [Fact]
        public void ABeatOnTheAttackingBladeParriesAndStuns()
        {
            Bodies();
            m_Sim.AddSword(Guard, Victim);
            // The attacker's blade comes at 3 m/s; the victim's guard beats it at 8 m/s, as the
            // attacker saw it (his view runs 0.1 s behind).
            Move(Blade, Grip(0.6f, Chest, 0.75f), Grip(-0.6f, Chest, 0.75f), s_BladeOut, 0.5, 0.4);
            // The attacker's blade covers 1.2 m in 0.4 s from 0.5 s. The guard covers 1.6 m in 0.2
            // s from 0.32 s, at 1 m height and 0.45 m out, which puts its motion before the
            // attacker's.
            Move(Guard, Grip(-0.6f, 1f, 0.45f), Grip(1f, 1f, 0.45f), Quaternion.identity, 0.32, 0.2);

            List<HitResult> hits = Run();
            ClashResult clash = Assert.Single(m_Sim.Clashes);
            Assert.True(clash.parry);
            Assert.Equal(Victim, clash.parrierOwner);
            Assert.Equal(Attacker, clash.stunnedOwner);
            // The stun runs past the clash itself.
            Assert.True(m_Sim.Combatants[Attacker].stunnedUntil > clash.time);
            Assert.Empty(hits);                                  // the stunned blade goes on into him, and lands nothing
        }

        [Fact]
        public void AHitRightAfterAClashIsBlocked()
        {
            Bodies();
            m_Sim.AddSword(Guard, Victim);
            // from equals to, so the guard is held still at x 0.35, 0.3 m out, across the whole
            // run.
            Move(Guard, Grip(0.35f, 1f, 0.3f), Grip(0.35f, 1f, 0.3f), Quaternion.identity, 0, 1);
            Slash(0.1);

            HitResult hit = Assert.Single(Run());
            ClashResult clash = Assert.Single(m_Sim.Clashes);
            Assert.False(clash.parry || clash.shield);
            // -1: nobody is stunned by a plain clash, but the hit that follows is counted as
            // blocked and does no damage.
            Assert.Equal(-1, clash.stunnedOwner);
            Assert.True(hit.blocked);
            Assert.Equal(0f, hit.damage);
            Assert.False(hit.severed);
        }

        [Fact]
        public void AShieldStopsAThrust()
        {
            Bodies();
            m_Sim.AddSword(Guard, Victim, ItemKind.Shield);
            // The shield is held still at chest height 0.3 m out, while the blade drives
            // point-first along -z from 1.35 to 0.75 in 0.1 s.
            Move(Guard, Grip(0f, Chest, 0.3f), Grip(0f, Chest, 0.3f), Quaternion.identity, 0, 1);
            Move(Blade, Grip(0f, Chest, 1.35f), Grip(0f, Chest, 0.75f), s_BladeOut, 0.8, 0.1);

            HitResult hit = Assert.Single(Run());
            Assert.Equal(ImpactType.Thrust, hit.impactType);
            Assert.True(hit.blocked);
            Assert.NotEmpty(m_Sim.Clashes);                    // again every clashCooldown while the blade rests on it
            Assert.All(m_Sim.Clashes, c => Assert.True(c.shield && c.swordB == Guard && !c.parry));
        }

        // --- fists, pommel, grips ------------------------------------------

        [Fact]
        public void APunchCountsAsUnarmed()
        {
            // Without the sword only the fists can land.
            m_Sim.RemoveSword(Blade);
            PoseSnapshot a = AttackerPose, v = Stand(Vector3.zero, 0f);
            a.rightGrip = PoseSnapshot.Quantize01(1f);
            for (int i = 0; i <= 180; i++)
            {
                double t = i * Tick;
                v.time = a.time = t;
                // The right fist travels 0.75 m at face height in 0.12 s, ending just behind the
                // victim's face plane.
                a.rightPos = Along(new Vector3(-0.05f, Face, 0.7f), new Vector3(-0.05f, Face, -0.05f), t, 0.8, 0.12);
                m_Sim.PushPose(Victim, v);
                m_Sim.PushPose(Attacker, a);
                m_Sim.PushFists(Attacker, a, true, true);
            }

            HitResult hit = Assert.Single(Run());
            Assert.True(hit.unarmed);
            Assert.Equal(ImpactType.Flat, hit.impactType);
            Assert.Equal(RegionType.Head, hit.contact.region);
            Assert.True(hit.damage > 0f);
            // A fist hit carries a sword id derived from the attacker and hand.
            Assert.Equal(CombatSimulation.FistId(Attacker, Hand.Right), hit.swordId);
        }

        [Fact]
        public void APommelStrikeIsBlunt()
        {
            Bodies();
            // Held pommel-first, the blade moves 0.7 m toward the face in 0.12 s.
            Move(Blade, Grip(0f, Face, 0.8f), Grip(0f, Face, 0.1f), s_PommelOut, 0.8, 0.12);

            HitResult hit = Assert.Single(Run());
            Assert.True(hit.pommel);
            Assert.False(hit.unarmed);
            Assert.Equal(ImpactType.Flat, hit.impactType);
            Assert.True(hit.damage > 0f);
        }

        /// <summary>
        /// The left hand is set to s_BladeOut * (0, along, 0) = (0, 0, -along) from the grip. So
        /// -0.1 puts it 0.1 m behind the grip, 0.5 puts it 0.5 m up the blade toward the victim,
        /// and 1.5 puts it past the weapon.
        /// </summary>
        HitResult GripSlash(float along)
        {
            // the left hand rides on the weapon, `along` up its axis from the grip
            Vector3 from = Grip(0.7f, Chest, 0.75f), to = Grip(-0.7f, Chest, 0.75f);
            Bodies((t, a) =>
            {
                a.flags |= PoseFlags.LeftHolding | PoseFlags.RightHolding;
                a.leftPos = Along(from, to, t, 0.8, 0.1) + s_BladeOut * new Vector3(0f, along, 0f);
                return a;
            });
            Slash(0.1);
            return Assert.Single(Run());
        }

        [Fact]
        public void TwoHandsDriveHarderAndAHalfSwordCutsWorse()
        {
            // Each later grip runs on a new CombatTests, since pushed samples and hits stay in a
            // simulation and would mix with the earlier run.
            HitResult two = GripSlash(-0.1f);
            HitResult half = new CombatTests().GripSlash(0.5f);
            HitResult one = new CombatTests().GripSlash(0.5f + 1f);   // hand off the weapon

            Assert.Equal(GripKind.OneHand, one.grip);
            Assert.Equal(GripKind.TwoHand, two.grip);
            Assert.Equal(GripKind.HalfSword, half.grip);
            Assert.True(two.effectiveMass > one.effectiveMass);
            // The half-sword grip keeps the two-hand energy but its base damage is scaled by
            // halfSwordSlashScale, both compared to 3 decimals.
            Assert.Equal(two.effectiveEnergy, half.effectiveEnergy, 3);
            Assert.Equal(m_Cfg.combat.halfSwordSlashScale * two.baseDamage, half.baseDamage, 3);
        }

        // --- health and dismemberment --------------------------------------

        static HitResult Wound(float damage, float bleed) => new HitResult
        {
            damage = damage, depthCm = 2f, impactType = ImpactType.Slash, woundBleedRate = bleed,
            contact = new ContactInfo { bone = Bone.ForearmR, region = RegionType.Arm, boneLocalPoint = new Vector3(0f, 0.1f, 0f) },
        };

        [Fact]
        public void AnOpenWoundBleedsToDeath()
        {
            // 10 damage leaves 90 HP bleeding at 5 HP/s.
            var h = new HealthModel(m_Cfg.anatomy);
            Assert.False(h.ApplyHit(Wound(10f, 5f)));
            // Only ticks that leave it alive are counted, so a death at 18 s reads 17.5.
            float seconds = 0f;
            while (!h.Tick(0.5f)) seconds += 0.5f;
            Assert.True(h.Dead);
            Assert.Equal(DeathCause.BloodLoss, h.Cause);
            Assert.InRange(seconds, 17f, 18f);             // 90 HP at 5 HP/s
        }

        [Fact]
        public void PressureABandageOrATourniquetStopsTheBleeding()
        {
            var local = new Vector3(0f, 0.1f, 0f);
            var h = new HealthModel(m_Cfg.anatomy);
            h.ApplyHit(Wound(10f, 5f));
            // Pressing the wound scales its bleed by pressureBleedFactor while pressure lasts.
            Assert.True(h.Press(Bone.ForearmR, local, 0.5f) > 0f);
            Assert.Equal(5f * m_Cfg.anatomy.pressureBleedFactor, h.BleedRate, 3);
            Assert.False(h.Bandage(Bone.Chest, local));            // no wound there
            Assert.True(h.Bandage(Bone.ForearmR, local));
            Assert.Equal(m_Cfg.anatomy.bandagesPerLife - 1, h.Bandages);
            // A minute of 0.5 s ticks without death, after which the bandaged wound no longer
            // bleeds.
            for (int i = 0; i < 120; i++) Assert.False(h.Tick(0.5f));
            Assert.Equal(0f, h.BleedRate);

            h = new HealthModel(m_Cfg.anatomy);
            h.ApplyHit(Wound(10f, 5f));
            Assert.False(h.Tourniquet(Bone.Chest));                // not a limb
            // A tourniquet placed by the hand bone counts for the whole right arm, and it weakens
            // only that arm.
            Assert.True(h.Tourniquet(Bone.HandR));                 // anywhere on the arm
            Assert.Equal(5f * m_Cfg.anatomy.tourniquetBleedFactor, h.BleedRate, 3);
            Assert.True(h.Impairment(Limbs.ArmR) >= m_Cfg.anatomy.tourniquetImpairment);
            Assert.True(h.ArmStrength(Hand.Right) < 1f && h.ArmStrength(Hand.Left) == 1f);
        }

        [Fact]
        public void KillingBlowsNameTheirCause()
        {
            // A dead model rejects any further hit, so the second ApplyHit returns false.
            DeathCause Kill(HitResult hit)
            {
                var h = new HealthModel(m_Cfg.anatomy);
                Assert.True(h.ApplyHit(hit));
                Assert.False(h.ApplyHit(hit));                         // the dead take no more
                return h.Cause;
            }
            HitResult w = Wound(5f, 0f);
            HitResult decap = w; decap.decapitated = decap.instantKill = true;
            HitResult halves = w; halves.bisected = true;
            HitResult heart = w; heart.instantKill = true;
            Assert.Equal(DeathCause.Decapitated, Kill(decap));
            Assert.Equal(DeathCause.Bisected, Kill(halves));
            Assert.Equal(DeathCause.InstantKill, Kill(heart));
            // 150 damage is more than the starting 100 HP.
            Assert.Equal(DeathCause.HealthDepleted, Kill(Wound(150f, 0f)));

            var blocked = Wound(150f, 3f); blocked.blocked = true;
            var hm = new HealthModel(m_Cfg.anatomy);
            // A blocked hit changes nothing, even with damage and bleeding set.
            Assert.False(hm.ApplyHit(blocked));
            Assert.Equal(100f, hm.Health);
            // Direct damage takes the given cause.
            Assert.True(hm.ApplyDamage(200f, DeathCause.Debug));
            Assert.Equal(DeathCause.Debug, hm.Cause);
        }

        [Fact]
        public void DismemberStateRecordsCutsAndTears()
        {
            DismemberState d = default;
            // Cutting the forearm at half its length removes the hand beyond it but keeps the
            // forearm bone itself.
            Assert.True(d.ApplyCut(Bone.ForearmR, 0.5f, Vector3.up));
            Assert.False(d.HandUsable(Hand.Right));
            Assert.True(d.HandUsable(Hand.Left) && d.HandUsable(Hand.Main));
            Assert.True(d.IsBoneRemoved(Bone.HandR) && !d.IsBoneRemoved(Bone.ForearmR));
            Assert.False(d.ApplyCut(Bone.ForearmR, 0.8f, Vector3.up));   // further out than the cut
            Assert.False(d.ApplyCut(Bone.HandR, 0.5f, Vector3.up));      // already gone
            // A cut is accepted only if it lies nearer the body than any existing one on that
            // chain.
            Assert.True(d.ApplyCut(Bone.UpperArmR, 0.5f, Vector3.up));   // nearer the body

            Assert.True(d.ApplyCut(Bone.ShinL, 0.4f, Vector3.up, hanging: true));
            Assert.True(d.IsHanging(LimbChain.LeftLeg));
            // A hanging limb can be torn off once, which clears the hanging state and counts one
            // lost leg.
            Assert.True(d.TearOff(LimbChain.LeftLeg));
            Assert.False(d.IsHanging(LimbChain.LeftLeg) || d.TearOff(LimbChain.LeftLeg));
            Assert.Equal(1, d.LegsLost);

            Assert.True(d.ApplyCut(Bone.Neck, 0.5f, Vector3.up, hanging: true));
            Assert.False(d.IsHanging(LimbChain.Neck));                    // a head never hangs
            Assert.False(d.ApplyCut(Bone.Chest, 0.5f, Vector3.up));       // the trunk is no limb
        }

        // --- projectiles ---------------------------------------------------

        /// <summary>An arrow loosed at the victim's chest, stepped along its curve as ServerCombat steps it.</summary>
        bool Shoot(out CombatSimulation.ProjectileContact pc, out Vector3 origin)
        {
            // The arrow leaves 6 m from the victim at 1.45 m height, flying at 50 m/s along -z, so
            // it reaches the body about 0.12 s after launch.
            origin = new Vector3(0f, 1.45f, 6f);
            var v = new Vector3(0f, 0f, -50f);
            const double launch = 1.0, step = 1.0 / 120.0;
            pc = default;
            // Launched at t = 1.0 and stepped at 120 Hz for up to 0.5 s. Each step sweeps the
            // segment between the curve's points at the step's start and end, stamped with the end
            // time and velocity.
            for (double t = launch; t < launch + 0.5; t += step)
            {
                Vector3 p0 = Ballistics.Position(origin, v, (float)(t - launch));
                Vector3 p1 = Ballistics.Position(origin, v, (float)(t + step - launch));
                if (m_Sim.SweepProjectile(Attacker, p0, p1, t + step, 0.005f, Ballistics.Velocity(v, (float)(t + step - launch)), 0.045f, out pc))
                    return true;
            }
            return false;
        }

        [Fact]
        public void AnArrowStrikesTheBodyOrTheShield()
        {
            Bodies();
            Assert.True(Shoot(out var pc, out Vector3 origin));
            Assert.True(pc.hitBody);
            Assert.Equal(Victim, pc.victimId);
            Assert.Equal(RegionType.Torso, pc.contact.region);
            Assert.InRange(origin.y - pc.contact.point.y, 0.05f, 0.08f);   // it fell on its curve

            HitResult h = DamageModel.Evaluate(pc.contact, 0.72f * 0.8f, pc.organs, false, m_Cfg.anatomy, m_Cfg.combat, m_Cfg.sword.ProjectileProfile);
            Assert.Equal(ImpactType.Thrust, h.impactType);
            Assert.True(h.damage > 0f && h.depthCm > 0f);

            // The same shot again with a shield held still 0.3 m in front of the chest for the
            // whole run; it now stops on the shield.
            m_Sim.AddSword(Guard, Victim, ItemKind.Shield);
            Move(Guard, Grip(0f, Chest, 0.3f), Grip(0f, Chest, 0.3f), Quaternion.identity, 0, 1);
            Assert.True(Shoot(out pc, out _));
            Assert.True(pc.hitShield && !pc.hitBody);
            Assert.Equal(Guard, pc.shieldId);
        }

        // --- the wire and the words ----------------------------------------

        [Fact]
        public void TheValidatorRefusesImplausibleSamples()
        {
            var v = new PoseValidator(m_Cfg.net);
            var body = new PoseValidator.BodyStream();
            // The body stream starts at the origin at time 0, and a standing sample 0.1 s later
            // passes.
            PoseValidator.BeginLife(ref body, 1, Vector3.zero, 0.0);
            PoseSnapshot s = Stand(Vector3.zero, 0f);
            s.time = 0.1;
            Assert.True(v.ValidateBody(ref body, ref s, 0.1, out _));
            // A 1 m move in 0.01 s is 100 m/s of head speed, which is rejected with that reason.
            s = Stand(Vector3.right, 0f);                                  // a metre in a hundredth of a second
            s.time = 0.11;
            Assert.False(v.ValidateBody(ref body, ref s, 0.11, out string why));
            Assert.Equal("head speed", why);

            var blade = new PoseValidator.BladeStream();
            // The blade stream begins with life 1, so a sample stamped with life 2 is refused.
            PoseValidator.BeginLife(ref blade, 1);
            var b = new BladeSample { time = 0.1, lifeId = 2, rotation = Quaternion.identity, position = Vector3.up };
            Assert.False(v.ValidateBlade(ref blade, ref b, 0.1, false, default, out why));
            Assert.Equal("stale life", why);
        }

        [Fact]
        public void AFatalWoundIsWorded()
        {
            FatalWound bled = FatalWound.From(DeathCause.BloodLoss);
            Assert.Equal("Your dead, killed by blood loss", WoundText.DeathLine(bled));

            FatalWound bolt = FatalWound.From(DeathCause.HealthDepleted);
            bolt.flags = WoundFlags.Projectile | WoundFlags.Bolt;
            bolt.organ = (byte)OrganType.Heart;
            Assert.Equal("a crossbow bolt through the heart", WoundText.Describe(bolt));

            FatalWound fist = FatalWound.From(DeathCause.HealthDepleted);
            fist.flags = WoundFlags.Unarmed;
            fist.region = (byte)RegionType.Head;
            Assert.Equal("a fist to the head", WoundText.Describe(fist));

            FatalWound arm = fist;
            // Assigning the flags replaces them, so the unarmed flag copied from the fist is gone.
            arm.flags = WoundFlags.Severed;
            arm.region = (byte)RegionType.Arm;
            Assert.Equal("a severed arm", WoundText.Describe(arm));
        }
    }
}
