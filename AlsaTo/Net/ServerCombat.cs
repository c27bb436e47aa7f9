/*
 * Runs the authoritative server side of combat. Client pose and blade samples are checked by a
 * PoseValidator and a per-player CheatMonitor, then pushed into a CombatSimulation that Update
 * advances to server time every frame. The hits and clashes it reports become damage,
 * dismemberment, knockdowns, wound records and report RPCs through ApplyHit and ApplyClash. Arrows
 * and bolts are flown here in fixed steps against both the physics world and the simulation's
 * bodies. Per-fighter and per-weapon records are keyed by CombatId and filled by the Register
 * methods, and most entry points do nothing until EnsureSim has built the simulation.
 */
using System;
using System.Collections.Generic;
using AlsaTo.Body;
using AlsaTo.Combat;
using AlsaTo.Config;
using AlsaTo.Core;
using AlsaTo.Weapons;
using Unity.Netcode;
using UnityEngine;

namespace AlsaTo.Net
{
    /// <summary>
    /// The authoritative server combat: accepts pose streams and blade samples from clients,
    /// validates them, resolves the simulation's hits and clashes, flies projectiles, and applies
    /// damage, severing, knockdowns, bleeding, first aid and grapples.
    /// </summary>
    public sealed class ServerCombat : MonoBehaviour
    {
        /// <summary>
        /// Active holds. Every loop that can end one walks the list backwards, so the RemoveAt
        /// inside EndGrapple never skips the next entry.
        /// </summary>
        private readonly List<Grapple> m_Grapples = new();
        /// <summary>
        /// Scratch skeleton for HandlePressure. It is re-solved from the latest pose on each call,
        /// so nothing carries over between calls.
        /// </summary>
        private readonly Skeleton m_PressSkeleton = new();
        /// <summary>
        /// Filled by RegisterPlayer and emptied by UnregisterPlayer. Every handler looks the
        /// fighter up here, so input from a fighter who is not registered is silently dropped.
        /// </summary>
        private readonly Dictionary<int, PlayerState> m_Players = new(); // CombatId -> state
        private readonly Dictionary<int, SwordState> m_Swords = new();   // CombatId -> state
        private readonly List<FlyingProjectile> m_Projectiles = new();
        /// <summary>
        /// Server time of the last counting hit over 0.5 damage, per weapon CombatId and victim
        /// CombatId. TrackLodge uses it to decide whether pulling a weapon out reopens a wound that
        /// weapon made. Prop hits write under weapon id 0.
        /// </summary>
        private readonly Dictionary<(int sword, int victim), double> m_LastWound = new();
        /// <summary>
        /// Separate scratch skeleton for HandlePropHit, so it never shares solved bones with
        /// HandlePressure.
        /// </summary>
        private readonly Skeleton m_PropSkeleton = new();

        /// <summary>
        /// Projectiles are advanced in slices of at most this length. A projectile 1/30 s behind
        /// server time is swept in four segments, which keeps each cast short.
        /// </summary>
        private const double ProjectileStep = 1.0 / 120.0;

        private GameConfig m_Cfg;
        private CombatSimulation m_Sim;
        private PoseValidator m_Validator;
        /// <summary>
        /// Unscaled time of the last warning. Reject always counts and records the reason, but it
        /// logs at most once every 2 s.
        /// </summary>
        private float m_LastRejectLog;
        public static ServerCombat Instance { get; private set; }

        /// <summary>
        /// Pushes health and both held supplies to the player's network state, and the current arm
        /// strengths into the simulation. Every change to health or supplies in this class is
        /// followed by a call here. A null record or player is ignored.
        /// </summary>
        private void Sync(PlayerState st)
        {
            if (st == null || st.player == null) return;
            st.player.ServerSetHealth(st.health, st.supplyLeft, st.supplyRight);
            m_Sim?.SetArmStrength(st.player.CombatId, st.health.ArmStrength(Hand.Left), st.health.ArmStrength(Hand.Right));
        }

        // --- GRAPPLING: take hold of another fighter's held weapon or wrist. Each hold is kept
        // server-side and broken when it can no longer be held ---

        private sealed class Grapple
        {
            public NetworkPlayer grabber;
            public NetworkPlayer target;
            public Hand hand;              // the grabber's grappling hand
            public Hand targetHand;        // which of the target's hands is held (or the grappled weapon's holding hand)
            public NetworkSword weapon;    // the weapon held, or null
            public float localY;           // grip height along it
            /// <summary>
            /// Server time the hold began. UpdateGrapples ends the hold after grappleMaxTime, and
            /// during the first 0.5 s it does not require the hand to show a holding pose.
            /// </summary>
            public double since;
        }

        /// <summary>
        /// Server-side record of one fighter: health model, validated body stream, misuse monitor,
        /// first-aid timers, held supplies and the last wound used for a death report.
        /// </summary>
        private sealed class PlayerState
        {
            public NetworkPlayer player;
            public HealthModel health;
            public PoseValidator.BodyStream body;
            public CheatMonitor cheat;
            /// <summary>
            /// Time.time, not server time, of the last health push. Update uses it to pace syncs
            /// while the fighter is bleeding.
            /// </summary>
            public float lastSync;
            /// <summary>
            /// The wound reported if the fighter later dies of blood loss or a rip-out.
            /// hasLastWound says whether it holds anything from this life, and BeginLife clears it.
            /// </summary>
            public FatalWound lastWound;
            public bool hasLastWound;
            /// <summary>
            /// Server time of the last accepted press per hand. HandlePressure ignores presses
            /// closer together than 0.08 s and credits at most 0.4 s per press.
            /// </summary>
            public double pressLeft;
            public double pressRight;
            public Supply supplyLeft;
            public Supply supplyRight;
            /// <summary>
            /// Server time of the last supply taken. Another take within 0.15 s is ignored.
            /// </summary>
            public double lastSupply;
            public double lastCarry;
            /// <summary>
            /// Server time of the last grapple attempt, successful or not. Attempts within 0.25 s
            /// of it are ignored.
            /// </summary>
            public double lastGrapple;
            /// <summary>
            /// Per hand, index 0 left and 1 right: seconds a tourniquet has been held on a limb
            /// without a break, and the server time of the last press. A gap of 0.6 s or more
            /// restarts the count.
            /// </summary>
            public readonly float[] bindHeld = new float[2];
            public readonly double[] bindLast = new double[2];

            /// <summary>
            /// Any value other than Left, Hand.None included, reads the right hand.
            /// </summary>
            public Supply SupplyIn(Hand h) => h == Hand.Left ? supplyLeft : supplyRight;

            public void SetSupply(Hand h, Supply s)
            {
                if (h == Hand.Left) supplyLeft = s;
                else supplyRight = s;
            }
        }

        /// <summary>
        /// Server-side record of one weapon: its validated blade stream, lodge tracking, and the
        /// centre-of-mass track used to judge throws.
        /// </summary>
        private sealed class SwordState
        {
            public NetworkSword sword;
            public PoseValidator.BladeStream stream;
            /// <summary>
            /// lodgeTarget of the current lodge, or 0 when the weapon is free. lodgedSince is the
            /// sample time at which that lodge began.
            /// </summary>
            public ulong lodgedIn;
            public double lodgedSince;
            /// <summary>
            /// inFlight is set on the first thrown sample and cleared by the next one that is not
            /// thrown. flightValid records whether that flight has passed every check so far; once
            /// it is false, the rest of the flight loses its thrown flag.
            /// </summary>
            public bool flightValid;
            public bool inFlight;
            /// <summary>
            /// Centre of mass, its velocity and its sample time from the previous accepted sample.
            /// Velocity is a finite difference against these.
            /// </summary>
            public bool hasCom;
            public Vector3 lastCom;
            public Vector3 lastComVel;
            public double lastComTime;
        }

        /// <summary>
        /// Server record of one spawned arrow or bolt, flown analytically from its origin and
        /// launch velocity.
        /// </summary>
        private sealed class FlyingProjectile
        {
            public Projectile projectile;
            public NetworkSword launcher;
            public NetworkPlayer shooter;
            public Vector3 origin;
            public Vector3 velocity;
            public double launchTime;
            /// <summary>
            /// Server time up to which the flight has been stepped. It starts at the launch time
            /// and moves forward in ProjectileStep slices.
            /// </summary>
            public double simulated;
            public float mass;
            public float radius;
            public float length;
            public bool bolt;
            public WeaponProfile profile;
            /// <summary>
            /// The victim's life id when struck. A living victim with a different id has respawned,
            /// and the planted projectile is then removed.
            /// </summary>
            public ushort victimLife;
            public NetworkPlayer victim;
            /// <summary>
            /// -1 while flying. Time.time once planted. -1000, written by BeginLife, marks it for
            /// immediate removal.
            /// </summary>
            public float stuckAt = -1f;
        }

        public AlsaTo.Combat.CombatSimulation Simulation => m_Sim;

        public int RejectedPoses { get; private set; }
        public int RejectedBlades { get; private set; }
        public int RejectedThrows { get; private set; }
        public int ProjectilesLaunched { get; private set; }
        public string LastRejectReason { get; private set; }

        /// <summary>
        /// Falls back to 0 when no NetworkManager exists.
        /// </summary>
        private static double ServerNow =>
            NetworkManager.Singleton != null ? NetworkManager.Singleton.ServerTime.Time : 0d;

        /// <summary>
        /// Before any simulation exists this is the configured delay; after that it is the
        /// simulation's effective delay.
        /// </summary>
        public float CombatDelay => m_Sim == null ? m_Cfg.combat.combatDelay : m_Sim.EffectiveCombatDelay;

        /// <summary>
        /// The last instance to wake becomes Instance. Config is read once, here.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            m_Cfg = GameConfig.Instance;
        }

        private void OnDestroy()
        {
            // Cleared only if it still points here, so a newer instance is not unset by an older
            // one being destroyed.
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Builds the simulation and validator together on first registration. Handlers that test
        /// m_Sim for null therefore ignore all input until a player or weapon has registered.
        /// </summary>
        private void EnsureSim()
        {
            if (m_Sim != null) return;
            m_Sim = new CombatSimulation(m_Cfg);
            m_Validator = new PoseValidator(m_Cfg.net);
        }

        /// <summary>
        /// Drops the simulation and every registry, so the next RegisterPlayer or RegisterSword
        /// builds a fresh simulation. Only the three reject counters are reset.
        /// </summary>
        public void ResetAll()
        {
            m_Sim = null;
            m_Players.Clear();
            m_Swords.Clear();
            m_Projectiles.Clear();
            RejectedPoses = RejectedBlades = RejectedThrows = 0;
        }

        // --- registration & lives ---

        public void RegisterPlayer(NetworkPlayer p)
        {
            EnsureSim();
            // Snapshot of the networked life state. It seeds the body stream's start position and
            // decides whether the fighter is registered as dead.
            PlayerLifeState life = p.Life.Value;
            var st = new PlayerState
            {
                player = p,
                health = new HealthModel(m_Cfg.anatomy, p.IsBot.Value ? m_Cfg.net.dummyHealth : 0f),
                cheat = new CheatMonitor(m_Cfg.net)
            };
            // Starts the body stream at the spawn position, so the first pose is judged against
            // it.
            PoseValidator.BeginLife(ref st.body, life.lifeId, life.spawnPos, ServerNow);
            m_Players[p.CombatId] = st;
            m_Sim.AddCombatant(p.CombatId, life.lifeId);
            DismemberState dismember = p.Dismember.Value;
            m_Sim.SetDismember(p.CombatId, in dismember);
            // A fighter already dead when registered is killed in the health model with the
            // recorded cause and marked not alive in the simulation before the first sync.
            if (life.dead)
            {
                st.health.Kill(life.cause);
                m_Sim.SetAlive(p.CombatId, false);
            }
            Sync(st);
        }

        public void UnregisterPlayer(NetworkPlayer p)
        {
            if (m_Sim == null) return;
            m_Players.Remove(p.CombatId);
            m_Sim.RemoveCombatant(p.CombatId);
        }

        /// <summary>
        /// A weapon with no player is not registered, so OnBlade drops its samples. Shields reach
        /// the simulation with a null definition.
        /// </summary>
        public void RegisterSword(NetworkSword s)
        {
            EnsureSim();
            if (s.Player == null) return;
            var st = new SwordState { sword = s };
            // Ties the blade stream to the owner's current life id.
            PoseValidator.BeginLife(ref st.stream, s.Player.Life.Value.lifeId);
            m_Swords[s.CombatId] = st;
            m_Sim.AddSword(s.CombatId, s.Player.CombatId, s.kind, s.IsShield ? null : s.Def);
        }

        public void UnregisterSword(NetworkSword s)
        {
            if (m_Sim == null) return;
            m_Swords.Remove(s.CombatId);
            m_Sim.RemoveSword(s.CombatId);
        }

        /// <summary>
        /// Resets a registered fighter for a new life: health, wound record, supplies, grapples,
        /// body stream, monitor, dismemberment and knockdown, in both the network variables and the
        /// simulation. It then restarts the streams of the weapons they own and releases
        /// projectiles planted in their old body.
        /// </summary>
        public void BeginLife(NetworkPlayer p, in PlayerLifeState life)
        {
            if (m_Sim == null || !m_Players.TryGetValue(p.CombatId, out PlayerState st)) return;
            st.health.Reset();
            st.hasLastWound = false;
            st.supplyLeft = st.supplyRight = Supply.None;
            EndGrapplesOf(p, "respawn");
            PoseValidator.BeginLife(ref st.body, life.lifeId, life.spawnPos, ServerNow);
            st.cheat.BeginLife();
            m_Sim.BeginLife(p.CombatId, life.lifeId);

            // Network and simulation copies are cleared together. SetDismember and SetKnock take
            // their argument by in, hence the named locals.
            p.Dismember.Value = default;
            DismemberState noCuts = default;
            m_Sim.SetDismember(p.CombatId, in noCuts);
            p.Knock.Value = default;
            KnockState noKnock = default;
            m_Sim.SetKnock(p.CombatId, in noKnock);

            // Only the fighter's own weapons restart. hasCom is cleared so that a throw's first
            // velocity is never measured across the respawn.
            foreach (SwordState ss in m_Swords.Values)
            {
                if (ss.sword.Player == p)
                {
                    PoseValidator.BeginLife(ref ss.stream, life.lifeId);
                    ss.inFlight = false;
                    ss.hasCom = false;
                }
            }
            // projectiles stuck in the old body go with it
            foreach (FlyingProjectile f in m_Projectiles)
                if (f.victim == p && f.stuckAt >= 0f) f.stuckAt = -1000f;
            Sync(st);
        }

        /// <summary>
        /// Records a death for a registered fighter: health killed with the cause, supplies
        /// dropped, grapples ended, the simulation told the fighter is not alive, and the state
        /// synced.
        /// </summary>
        public void MarkDead(NetworkPlayer p, DeathCause cause)
        {
            if (m_Sim == null || !m_Players.TryGetValue(p.CombatId, out PlayerState st)) return;
            st.health.Kill(cause);
            st.supplyLeft = st.supplyRight = Supply.None;
            EndGrapplesOf(p, "dead");
            m_Sim.SetAlive(p.CombatId, false);
            Sync(st);
        }

        /// <summary>
        /// Returns null for a null or unregistered player.
        /// </summary>
        public CheatMonitor MonitorOf(NetworkPlayer p)
        {
            if (p == null || !m_Players.TryGetValue(p.CombatId, out PlayerState st)) return null;
            return st.cheat;
        }

        /// <summary>
        /// Only verdicts that flag or kick are passed on to ServerModeration; all others are
        /// dropped.
        /// </summary>
        private void Judge(PlayerState st, in CheatVerdict v)
        {
            if (v.flag || v.kick) ServerModeration.Instance.Act(st.player, st.cheat, in v);
        }

        /// <summary>
        /// Does nothing for CheatKind.None or for a player who is not registered.
        /// </summary>
        private void Refused(NetworkPlayer p, CheatKind kind, string detail)
        {
            if (p != null && kind != CheatKind.None && m_Players.TryGetValue(p.CombatId, out PlayerState st))
            {
                CheatVerdict v = st.cheat.Refused(kind, ServerNow, detail);
                Judge(st, in v);
            }
        }

        // --- sample acceptance ---

        public void OnPose(NetworkPlayer p, PoseSnapshot s)
        {
            if (m_Sim == null || !m_Players.TryGetValue(p.CombatId, out PlayerState st)) return;
            double now = ServerNow;
            // Message returns false when the sender is flooding; its verdict is judged and the
            // pose dropped.
            if (!st.cheat.Message(now, out CheatVerdict flood))
            {
                Judge(st, in flood);
                return;
            }
            if (p.IsDead) return;

            // The snapshot is passed by ref, so what is pushed afterward is the validator's
            // version of it.
            if (!m_Validator.ValidateBody(ref st.body, ref s, now, out string why))
            {
                RejectedPoses++;
                Reject("pose from " + p.name + " rejected: " + why);
                // The reason string is classified into a kind before the monitor records the
                // refusal.
                CheatVerdict refused = st.cheat.Refused(CheatMonitor.Classify(why), now, why);
                Judge(st, in refused);
                return;
            }
            // Movement is judged from head position with both the client's sample time and the
            // server time.
            CheatVerdict moved = st.cheat.Moved(s.headPos, s.time, now);
            Judge(st, in moved);
            m_Sim.PushPose(p.CombatId, in s);

            // fists only strike from a usable, empty hand of a fighter on their feet
            DismemberState d = p.Dismember.Value;
            // The fighter counts as standing unless a knockdown is active at this server time.
            bool standing = !p.Knock.Value.ActiveAt(now);
            // Each fist can strike only if the fighter is standing, that hand still exists and it
            // holds no bandage or tourniquet.
            m_Sim.PushFists(p.CombatId, in s,
                standing && d.HandUsable(Hand.Left) && st.supplyLeft == Supply.None,
                standing && d.HandUsable(Hand.Right) && st.supplyRight == Supply.None);
            p.ServerAcceptPose(in s);
        }

        /// <summary>
        /// Filters one batch sample by sample. Rejected samples are counted and reported. Accepted
        /// ones pass the throw check, go into the simulation and the outgoing batch, and feed lodge
        /// tracking. Only the accepted ones are sent back out.
        /// </summary>
        public void OnBlade(NetworkSword sword, BladeSampleBatch batch)
        {
            if (m_Sim == null || sword.Player == null || !m_Swords.TryGetValue(sword.CombatId, out SwordState st)) return;
            if (sword.Player.IsDead) return;

            // Fresh output batch; count grows by one per accepted sample.
            BladeSampleBatch accepted = BladeSampleBatch.Create();
            double now = ServerNow;
            DismemberState dismember = sword.Player.Dismember.Value;
            bool borrowed = sword.Borrowed;
            for (int i = 0; i < batch.count; i++)
            {
                BladeSample s = batch.samples[i];
                // Lateness is observed for every sample, including those later rejected.
                m_Sim.ObserveLateness(sword.CombatId, now - s.time);
                // a borrowed weapon is neither held nor thrown by its owner
                if (borrowed)
                    s.flags &= BladeFlags.Teleported | BladeFlags.Holstered | BladeFlags.Ripped;
                // a hand that is gone holds nothing
                if (s.Held && !dismember.HandUsable(s.HoldingHand))
                    s.flags &= BladeFlags.Teleported | BladeFlags.Holstered | BladeFlags.Lodged | BladeFlags.Ripped | BladeFlags.Thrown;

                Hand hand = s.HoldingHand;
                bool haveHand = false;
                Vector3 handPos = default;
                // The hand's position comes from the owner's pose interpolated at the sample's own
                // time, and only if the simulation has pose history for it.
                if (hand != Hand.None && m_Sim.TrySamplePose(sword.Player.CombatId, s.time, out PoseSnapshot pose))
                {
                    haveHand = true;
                    handPos = pose.HandPos(hand);
                    // Applies only to non-shield weapons whose slide range is not empty.
                    if (!sword.IsShield && sword.Def.gripSlideMax > sword.Def.gripSlideMin)
                    {
                        // the grip may slide along the handle: measure from the nearest point of it
                        Vector3 lo = s.position + s.rotation * new Vector3(0f, sword.Def.gripSlideMin, 0f);
                        Vector3 hi = s.position + s.rotation * new Vector3(0f, sword.Def.gripSlideMax, 0f);
                        // handPos becomes the grip origin plus the hand's offset from the nearest
                        // point of the slide segment. A hand lying exactly on the segment
                        // therefore measures as if it sat at the grip origin, with zero offset.
                        handPos = s.position + (handPos - Geometry.ClosestPointOnSegment(handPos, lo, hi));
                    }
                }

                // Without pose history, haveHand is false and the validator gets no hand position
                // to compare against.
                if (!m_Validator.ValidateBlade(ref st.stream, ref s, now, haveHand, handPos, out string why))
                {
                    RejectedBlades++;
                    Reject("blade sample from " + sword.Player.name + " rejected: " + why);
                    Refused(sword.Player, CheatMonitor.Classify(why), why);
                }
                else
                {
                    // Runs before the push, so a failed throw reaches the simulation and the
                    // outgoing batch with its thrown flag already cleared.
                    CheckFlight(st, ref s);
                    m_Sim.PushBlade(sword.CombatId, in s);
                    accepted.samples[accepted.count++] = s;
                    TrackLodge(st, in s);
                }
            }
            // An empty batch is not sent.
            if (accepted.count > 0) sword.ServerAcceptSamples(in accepted);
        }

        /// <summary>
        /// Throw plausibility: the release speed must be within the weapon's limit and the flight
        /// must follow ballistics; otherwise the sample loses its thrown flag.
        /// </summary>
        private void CheckFlight(SwordState st, ref BladeSample s)
        {
            // Velocity is the centre-of-mass change since the previous accepted sample, divided by
            // the time between them. It is only computed when that gap lies between 0.0001 and 0.2
            // s and the sample is not teleported; otherwise it is zero. For example, 0.3 m in 1/60
            // s gives 18 m/s.
            NetworkSword sword = st.sword;
            // Shields use their sample position; blades use the centre of mass from the
            // definition.
            Vector3 com = sword.IsShield ? s.position : BladeModel.Com(s.position, s.rotation, sword.Def);
            Vector3 vel = Vector3.zero;
            float dt = st.hasCom ? (float)(s.time - st.lastComTime) : 0f;
            if (st.hasCom && dt > 0.0001f && dt < 0.2f && !s.Teleported) vel = (com - st.lastCom) / dt;

            // Masking with this keeps every listed flag and clears Thrown, along with anything
            // else not listed.
            const BladeFlags notThrown = BladeFlags.Held | BladeFlags.HeldLeft | BladeFlags.Trusted |
                BladeFlags.Teleported | BladeFlags.Holstered | BladeFlags.Lodged | BladeFlags.Ripped;
            if (s.Thrown)
            {
                // A shield or a weapon that cannot be thrown simply loses the flag, with no
                // refusal recorded.
                if (sword.IsShield || !sword.Def.throwable)
                    s.flags &= notThrown;
                else if (!st.inFlight)
                {
                    st.inFlight = true;
                    st.flightValid = vel.magnitude <= sword.Def.maxThrowSpeed + 1f;
                    if (!st.flightValid)
                    {
                        Reject($"{sword.Player.name} threw at {vel.magnitude:F1} m/s (max {sword.Def.maxThrowSpeed:F0})", true);
                        Refused(sword.Player, CheatKind.Throw, $"released at {vel.magnitude:F1} m/s");
                    }
                }
                else if (st.flightValid && dt > 0.0001f && dt < 0.2f)
                {
                    bool contact = UnityEngine.Physics.CheckSphere(com, 0.45f, Layers.Mask(Layers.Default), QueryTriggerInteraction.Ignore)
                                   || NearBody(com, 0.5f);
                    if (!Ballistics.FlightPlausible(st.lastCom, st.lastComVel, com, vel, dt, contact, out string why))
                    {
                        st.flightValid = false;
                        Reject(sword.Player.name + ": " + why, true);
                        Refused(sword.Player, CheatKind.Throw, why);
                    }
                }
                // Once a flight fails, every following thrown sample loses the flag until a sample
                // that is not thrown ends the flight.
                if (!st.flightValid) s.flags &= notThrown;
            }
            else st.inFlight = false;

            // Tracking is updated for every sample, thrown or not, so a release velocity is
            // measured from the last held sample.
            st.lastComVel = vel;
            st.lastCom = com;
            st.lastComTime = s.time;
            st.hasCom = true;
        }

        /// <summary>
        /// True if any player with a display pose has their pelvis within 1.2 m plus r of p. Dead
        /// players are included.
        /// </summary>
        private bool NearBody(Vector3 p, float r)
        {
            foreach (PlayerState st in m_Players.Values)
                if (st.player != null && st.player.HasDisplayPose
                    && Vector3.Distance(st.player.DisplayPose.pelvisPos, p) < 1.2f + r)
                    return true;
            return false;
        }

        /// <summary>
        /// A blade leaving a body it was lodged in opens the wound further: drawn or ripped out,
        /// the longer it stayed the more it bleeds, and ripping also does damage.
        /// </summary>
        private void TrackLodge(SwordState st, in BladeSample s)
        {
            // While lodged, only a change of target restarts the timer, so repeated samples keep
            // the original start time.
            if (s.Lodged && s.lodgeBone != BladeSample.NoBone)
            {
                if (st.lodgedIn != s.lodgeTarget)
                {
                    st.lodgedIn = s.lodgeTarget;
                    st.lodgedSince = s.time;
                }
                return;
            }
            // Nothing was lodged, so there is nothing to extract.
            if (st.lodgedIn == 0UL) return;

            // The lodge target is used as the victim's CombatId key into m_Players.
            int victimId = (int)st.lodgedIn;
            double since = st.lodgedSince;
            // Cleared before any check, so one extraction is handled at most once.
            st.lodgedIn = 0UL;
            if (!m_Players.TryGetValue(victimId, out PlayerState v) || v.player == null || v.player.IsDead) return;
            // An extraction counts only if this weapon wounded this victim within lodgeMaxDuration
            // plus 2 s of this sample's time.
            if (!m_LastWound.TryGetValue((st.sword.CombatId, victimId), out double woundAt)
                || s.time - woundAt > m_Cfg.handling.lodgeMaxDuration + 2.0) return;

            AnatomyConfig a = m_Cfg.anatomy;
            bool ripped = s.Ripped;
            // Time lodged is clamped to 0–10 s. Bleeding scales from 0.6× to 1× over the first 3
            // s: 1.5 s gives 0.8× the rate, and anything past 3 s gives the full rate.
            float held = Mathf.Clamp((float)(s.time - since), 0f, 10f);
            float bleed = (ripped ? a.ripOutBleedRate : a.drawOutBleedRate) * Mathf.Lerp(0.6f, 1f, held / 3f);
            v.health.AddBleed(bleed, a.extractionClotHalfLife, RegionType.Torso);
            // Only ripping deals damage; drawing out adds bleeding alone.
            bool killed = ripped && v.health.ApplyDamage(a.ripOutDamage, DeathCause.HealthDepleted);
            Sync(v);
            // Resetting lastSync restarts Update's bleeding sync interval from this push.
            v.lastSync = Time.time;

            NetworkPlayer wielder = st.sword.Player;
            // The existing wound record is kept if there is one, marked ripped, and credited to
            // the wielder.
            FatalWound w = v.hasLastWound ? v.lastWound : FatalWound.From(DeathCause.HealthDepleted);
            if (ripped) w.flags |= WoundFlags.Ripped;
            if (wielder != null) w.killerObjectId = wielder.NetworkObjectId;
            v.lastWound = w;
            v.hasLastWound = true;
            if (wielder != null) ServerProgression.Instance?.RecordWound(v.player, wielder, st.sword.kind);

            if (m_Cfg.logHitsToConsole)
                Debug.Log($"[AlsaTo] EXTRACT {st.sword.Player?.name} <- {v.player.name}: {(ripped ? "ripped out" : "drawn out")} after {held:F1}s, " +
                          $"+{bleed:F1} HP/s bleed, hp={v.health.Health:F1}");

            // The cause of death comes from the health model, not from the wound record.
            if (killed && GameSession.Instance != null)
            {
                w.cause = v.health.Cause;
                GameSession.Instance.Kill(v.player, w);
            }
        }

        /// <summary>
        /// Counts thrown rejections separately when asked. The reason is always recorded, but the
        /// warning is throttled to one per 2 s of unscaled time.
        /// </summary>
        private void Reject(string msg, bool thrown = false)
        {
            if (thrown) RejectedThrows++;
            LastRejectReason = msg;
            if (Time.unscaledTime - m_LastRejectLog < 2f) return;
            m_LastRejectLog = Time.unscaledTime;
            Debug.LogWarning("[AlsaTo] " + msg + " (validation raises the bar against tampering but cannot prevent cheating)");
        }

        // --- pulling a lodged weapon out of one's own body ---

        public void HandlePullRequest(NetworkSword sword, ulong senderClientId, Hand hand)
        {
            if (m_Sim == null || sword == null) return;

            NetworkPlayer puller = null;
            foreach (NetworkPlayer p in NetworkPlayer.All)
                if (!p.IsBot.Value && p.OwnerClientId == senderClientId) puller = p;

            // Compares the lodge target with the puller's NetworkObjectId.
            bool lodgedInPuller = puller != null && m_Swords.TryGetValue(sword.CombatId, out SwordState ss)
                                  && ss.lodgedIn == puller.NetworkObjectId;
            // Stays at MaxValue when either history is missing, leaving PullRules to judge an
            // unbounded reach.
            float reach = float.MaxValue;
            if (puller != null && m_Sim.Combatants.TryGetValue(puller.CombatId, out CombatSimulation.Combatant c) && c.body.HasData
                && m_Sim.Swords.TryGetValue(sword.CombatId, out CombatSimulation.SwordTrack t) && t.history.HasData)
            {
                Vector3 handPos = c.body.Latest.HandPos(hand);
                BladeSample b = t.history.Latest;
                SwordDefinition def = sword.Def;
                // Reach is the distance from the hand to the nearest point of the pommel–tip
                // segment in the latest blade sample.
                Vector3 pommel = b.position + b.rotation * new Vector3(0f, def.pommelY, 0f);
                Vector3 tip = BladeModel.Tip(b.position, b.rotation, def);
                reach = Vector3.Distance(handPos, Geometry.ClosestPointOnSegment(handPos, pommel, tip));
            }

            bool present = puller != null;
            // PullRules decides from presence, lodge, life, hand, ownership, borrowing, strike
            // state and reach against pullReach.
            if (!PullRules.Allowed(present, lodgedInPuller, present && !puller.IsDead,
                    present && puller.Dismember.Value.HandUsable(hand), present && sword.Player == puller,
                    sword.Borrowed, sword.Strikes, reach, m_Cfg.handling.pullReach, out string why))
            {
                if (m_Cfg.logHitsToConsole)
                    Debug.Log($"[AlsaTo] pull of {sword.name} by client {senderClientId} refused: {why}");
                return;
            }
            // From here the weapon is borrowed, so OnBlade masks the owner's later samples to
            // neither held nor thrown.
            sword.ServerBeginBorrow(puller);
            if (m_Cfg.logHitsToConsole)
                Debug.Log($"[AlsaTo] PULL {puller.name} pulls {sword.Player?.name}'s {sword.kind} out of their body (hold {m_Cfg.handling.pulledOutHoldTime:F0} s)");
        }

        // --- first aid: pressing, bandaging and tourniquets ---

        public void HandlePressure(NetworkPlayer p, Hand hand)
        {
            // Only a living, registered fighter can press, with a hand that exists and is not
            // holding anything.
            if (m_Sim == null || p == null || p.IsDead || hand == Hand.None || !m_Players.TryGetValue(p.CombatId, out PlayerState st)) return;
            if (!p.Dismember.Value.HandUsable(hand)) return;
            if (!m_Sim.Combatants.TryGetValue(p.CombatId, out CombatSimulation.Combatant c) || !c.body.HasData) return;
            PoseSnapshot pose = c.body.Latest;
            if (pose.Has(hand == Hand.Left ? PoseFlags.LeftHolding : PoseFlags.RightHolding)) return;

            double now = ServerNow;
            double last = hand == Hand.Left ? st.pressLeft : st.pressRight;
            float dt = (float)(now - last);
            // Presses under 0.08 s apart are ignored. The gap is credited up to 0.4 s, so a first
            // press after a long pause counts as 0.4 s.
            if (dt < 0.08f) return;
            if (hand == Hand.Left) st.pressLeft = now;
            else st.pressRight = now;
            dt = Mathf.Min(dt, 0.4f);

            AnatomyConfig a = m_Cfg.anatomy;
            BodySolver.Solve(in pose, m_Cfg.avatar, m_PressSkeleton);
            Skeleton skel = m_PressSkeleton;
            Vector3 handPos = pose.HandPos(hand);
            // Maps a bone-local point into world space through the freshly solved skeleton; the
            // wound searches use it.
            Func<Bone, Vector3, Vector3> toWorld = (bone, local) => skel[bone].position + skel[bone].rotation * local;
            Supply supply = st.SupplyIn(hand);
            // Finds the nearest open wound within bandageReach of the hand.
            bool haveWound = st.health.NearestOpenWound(toWorld, handPos, a.bandageReach, out Bone woundBone, out Vector3 woundPoint);

            // A hand holding a tourniquet near a limb wound takes this path, and its return keeps
            // the bandage path from also running.
            if (supply == Supply.Tourniquet && st.health.NearestLimbWound(toWorld, handPos, a.bandageReach, out Bone limbBone, out Vector3 limbPoint))
            {
                // a tourniquet is tied by holding it on the limb without pause
                int side = hand == Hand.Left ? 0 : 1;
                // Each press within 0.6 s of the last adds its credited time; a longer gap resets
                // to 0. With presses every 0.1 s, a 3 s tourniquetTime is reached on the 31st
                // press.
                st.bindHeld[side] = now - st.bindLast[side] < 0.6 ? st.bindHeld[side] + dt : 0f;
                st.bindLast[side] = now;
                // The hand also presses any open wound while it binds.
                if (haveWound) st.health.Press(woundBone, woundPoint, dt);
                // The tourniquet is used up only when Tourniquet succeeds after the hold time is
                // reached; the count then restarts.
                if (st.bindHeld[side] >= a.tourniquetTime && st.health.Tourniquet(limbBone))
                {
                    st.bindHeld[side] = 0f;
                    st.SetSupply(hand, Supply.None);
                    p.BandagedRpc((byte)limbBone, limbPoint, (byte)st.health.Tourniquets, true, false);
                    if (m_Cfg.logHitsToConsole)
                        Debug.Log($"[AlsaTo] TOURNIQUET {p.name}: {limbBone}, bleed now {st.health.BleedRate:F1} HP/s, {st.health.Tourniquets} left");
                }
                Sync(st);
                st.lastSync = Time.time;
                return;
            }

            // With no wound in reach, nothing changes and nothing is synced.
            if (!haveWound) return;
            // The value Press returns is compared with bandageTime to decide whether a held
            // bandage gets tied.
            float pressed = st.health.Press(woundBone, woundPoint, dt);
            if (supply == Supply.Bandage && pressed >= a.bandageTime)
            {
                // Whether it is a stump is read before bandaging, and reported with the result.
                bool stump = st.health.IsStump(woundBone, woundPoint);
                if (st.health.Bandage(woundBone, woundPoint))
                {
                    st.SetSupply(hand, Supply.None);
                    p.BandagedRpc((byte)woundBone, woundPoint, (byte)st.health.Bandages, false, stump);
                    if (m_Cfg.logHitsToConsole)
                        Debug.Log($"[AlsaTo] BANDAGE {p.name}: {woundBone}{(stump ? " stump" : "")}, bleed now {st.health.BleedRate:F1} HP/s, {st.health.Bandages} left");
                }
            }
            Sync(st);
            st.lastSync = Time.time;
        }

        public void HandleTakeSupply(NetworkPlayer p, Hand hand, Supply kind)
        {
            // A registered living fighter may take a supply only into a usable, empty hand, at
            // most once per 0.15 s, and only with a pose that does not show that hand holding.
            if (m_Sim == null || p == null || p.IsDead || hand == Hand.None || kind == Supply.None
                || !m_Players.TryGetValue(p.CombatId, out PlayerState st)) return;
            if (!p.Dismember.Value.HandUsable(hand) || st.SupplyIn(hand) != Supply.None) return;
            double now = ServerNow;
            if (now - st.lastSupply < 0.15) return;
            if (!m_Sim.Combatants.TryGetValue(p.CombatId, out CombatSimulation.Combatant c) || !c.body.HasData) return;
            PoseSnapshot pose = c.body.Latest;
            if (pose.Has(hand == Hand.Left ? PoseFlags.LeftHolding : PoseFlags.RightHolding)) return;

            AnatomyConfig a = m_Cfg.anatomy;
            Hand other = hand == Hand.Left ? Hand.Right : Hand.Left;
            // A supply already in the other hand is counted as taken. With one bandage left and
            // the right hand holding it, the left hand finds none.
            int left = (kind == Supply.Bandage ? st.health.Bandages : st.health.Tourniquets) - (st.SupplyIn(other) == kind ? 1 : 0);
            if (left <= 0) return;
            Vector3 pouch = PouchPosition(in pose, kind == Supply.Bandage ? a.bandagePouch : a.tourniquetPouch);
            // The hand must be within supplyReach plus 0.12 m of the pouch.
            if (Vector3.Distance(pose.HandPos(hand), pouch) > a.supplyReach + 0.12f) return;

            st.lastSupply = now;
            st.SetSupply(hand, kind);
            Sync(st);
        }

        public void HandleStowSupply(NetworkPlayer p, Hand hand)
        {
            // Does nothing for an unregistered player or an empty hand.
            if (p == null || !m_Players.TryGetValue(p.CombatId, out PlayerState st) || st.SupplyIn(hand) == Supply.None) return;
            st.SetSupply(hand, Supply.None);
            Sync(st);
        }

        /// <summary>
        /// Turns the pouch offset by torso yaw only, ignoring pitch and roll. A local (0, 0, 0.2)
        /// at yaw 90 lands 0.2 m along world +x from the pelvis.
        /// </summary>
        public static Vector3 PouchPosition(in PoseSnapshot pose, Vector3 local)
        {
            return pose.pelvisPos + Quaternion.Euler(0f, pose.torsoYaw, 0f) * local;
        }

        // --- grappling ---

        public void HandleGrapple(NetworkPlayer grabber, Hand hand, ulong targetId, ulong weaponId, Hand targetHand)
        {
            CombatConfig c = m_Cfg.combat;
            // Grappling must be enabled in config, and the grabber alive with a usable, empty
            // hand.
            if (m_Sim == null || !c.grappling || grabber == null || grabber.IsDead || hand == Hand.None) return;
            if (!m_Players.TryGetValue(grabber.CombatId, out PlayerState gs)
                || !grabber.Dismember.Value.HandUsable(hand) || gs.SupplyIn(hand) != Supply.None) return;
            double now = ServerNow;
            // The timestamp is set before the remaining checks, so failed attempts also count
            // toward the 0.25 s limit.
            if (now - gs.lastGrapple < 0.25) return;
            gs.lastGrapple = now;

            foreach (Grapple g in m_Grapples)
                if (g.grabber == grabber && g.hand == hand) return;    // that hand already holds on

            // targetId is used as the target's CombatId. Self, unregistered and dead targets are
            // refused.
            if (!m_Players.TryGetValue((int)targetId, out PlayerState ts) || ts.player == null
                || ts.player == grabber || ts.player.IsDead) return;
            if (!m_Sim.Combatants.TryGetValue(grabber.CombatId, out CombatSimulation.Combatant gc) || !gc.body.HasData) return;
            if (!m_Sim.Combatants.TryGetValue(ts.player.CombatId, out CombatSimulation.Combatant tc) || !tc.body.HasData) return;

            Vector3 handPos = gc.body.Latest.HandPos(hand);
            var grapple = new Grapple { grabber = grabber, hand = hand, target = ts.player, targetHand = targetHand, since = now };
            float dist;
            // Weapon path: the weapon must be the target's, not ranged, and held in its latest
            // sample. The held hand comes from that sample, overriding the requested one.
            if (weaponId != 0UL)
            {
                if (!m_Swords.TryGetValue((int)weaponId, out SwordState ws) || ws.sword.Player != ts.player || ws.sword.IsRanged) return;
                if (!m_Sim.Swords.TryGetValue(ws.sword.CombatId, out CombatSimulation.SwordTrack track) || !track.history.HasData) return;
                BladeSample b = track.history.Latest;
                if (!b.Held) return;
                grapple.weapon = ws.sword;
                grapple.targetHand = b.HoldingHand;
                if (ws.sword.IsShield)
                {
                    grapple.localY = 0f;
                    // For a shield, the distance is to its centre minus its radius, or 0.3 m when
                    // no shield config exists.
                    dist = Vector3.Distance(handPos, b.position) - (m_Cfg.shield != null ? m_Cfg.shield.radius : 0.3f);
                }
                else
                {
                    SwordDefinition def = ws.sword.Def;
                    // The hand is taken into the blade's frame. Its height along the axis is
                    // clamped between pommel and tip, and the distance is measured to that point
                    // on the axis.
                    Vector3 local = Quaternion.Inverse(b.rotation) * (handPos - b.position);
                    grapple.localY = Mathf.Clamp(local.y, def.pommelY, def.TipY);
                    dist = Vector3.Distance(handPos, b.position + b.rotation * new Vector3(0f, grapple.localY, 0f));
                }
            }
            else
            {
                // Wrist path: the target's hand must exist, and the distance is hand to hand.
                if (targetHand == Hand.None || !ts.player.Dismember.Value.HandUsable(targetHand)) return;
                dist = Vector3.Distance(handPos, tc.body.Latest.HandPos(targetHand));
            }
            // Allows 0.15 m beyond grappleReach.
            if (dist > c.grappleReach + 0.15f) return;

            m_Grapples.Add(grapple);
            ulong weaponObj = grapple.weapon != null ? grapple.weapon.NetworkObjectId : 0UL;
            // Both sides are told the hold has begun, with the same weapon, hand and grip height.
            ts.player.GrappledRpc(grabber.NetworkObjectId, hand, weaponObj, grapple.targetHand, grapple.localY, true);
            grabber.GrappleResultRpc(hand, ts.player.NetworkObjectId, weaponObj, grapple.targetHand, true);
            if (m_Cfg.logHitsToConsole)
                Debug.Log("[AlsaTo] GRAPPLE " + grabber.name + " takes hold of " + ts.player.name + "'s " +
                          (grapple.weapon != null ? grapple.weapon.kind.ToString() : targetHand.ToString() + " wrist"));
        }

        public void HandleGrappleEnd(NetworkPlayer grabber, Hand hand)
        {
            for (int i = m_Grapples.Count - 1; i >= 0; i--)
                if (m_Grapples[i].grabber == grabber && m_Grapples[i].hand == hand)
                    EndGrapple(i, "let go");
        }

        /// <summary>
        /// Removes the hold before notifying, and skips notifying objects that are no longer
        /// spawned. A despawned weapon is reported as id 0.
        /// </summary>
        private void EndGrapple(int i, string why)
        {
            Grapple g = m_Grapples[i];
            m_Grapples.RemoveAt(i);
            ulong weaponObj = g.weapon != null && g.weapon.IsSpawned ? g.weapon.NetworkObjectId : 0UL;
            if (g.target != null && g.target.IsSpawned)
                g.target.GrappledRpc(g.grabber != null ? g.grabber.NetworkObjectId : 0UL, g.hand, weaponObj, g.targetHand, g.localY, false);
            if (g.grabber != null && g.grabber.IsSpawned)
                g.grabber.GrappleResultRpc(g.hand, g.target != null ? g.target.NetworkObjectId : 0UL, weaponObj, g.targetHand, false);
            if (m_Cfg.logHitsToConsole)
                Debug.Log("[AlsaTo] GRAPPLE over (" + why + ")");
        }

        private void EndGrapplesOf(NetworkPlayer p, string why)
        {
            for (int i = m_Grapples.Count - 1; i >= 0; i--)
                if (m_Grapples[i].grabber == p || m_Grapples[i].target == p)
                    EndGrapple(i, why);
        }

        /// <summary>
        /// Checks each hold in a fixed order of reasons, and the first one found ends it: gone or
        /// dead, over time, hand lost, hand opened after 0.5 s, weapon dropped, or pulled beyond
        /// the break distance.
        /// </summary>
        private void UpdateGrapples(double now)
        {
            CombatConfig c = m_Cfg.combat;
            for (int i = m_Grapples.Count - 1; i >= 0; i--)
            {
                Grapple g = m_Grapples[i];
                string why = null;
                if (g.grabber == null || g.target == null || !g.grabber.IsSpawned || !g.target.IsSpawned
                    || g.grabber.IsDead || g.target.IsDead)
                    why = "gone";
                else if (now - g.since > c.grappleMaxTime)
                    why = "time";
                else if (!g.grabber.Dismember.Value.HandUsable(g.hand))
                    why = "hand lost";
                else if (m_Sim.Combatants.TryGetValue(g.grabber.CombatId, out CombatSimulation.Combatant gb) && gb.body.HasData
                         && m_Sim.Combatants.TryGetValue(g.target.CombatId, out CombatSimulation.Combatant tb) && tb.body.HasData)
                {
                    PoseSnapshot pose = gb.body.Latest;
                    if (now - g.since > 0.5 && !pose.Has(g.hand == Hand.Left ? PoseFlags.LeftHolding : PoseFlags.RightHolding))
                        why = "opened";
                    else
                    {
                        // The point held is the target's hand, or, for a weapon, the grip height
                        // along its latest sample.
                        Vector3 held = tb.body.Latest.HandPos(g.targetHand);
                        if (g.weapon != null && m_Sim.Swords.TryGetValue(g.weapon.CombatId, out CombatSimulation.SwordTrack track) && track.history.HasData)
                        {
                            BladeSample b = track.history.Latest;
                            held = b.position + b.rotation * new Vector3(0f, g.localY, 0f);
                            if (!b.Held) why = "dropped";
                        }
                        // walk away from a grapple and it breaks
                        if (why == null && Vector3.Distance(pose.HandPos(g.hand), held) >
                            c.grappleBreakDistance + (g.weapon != null && g.weapon.IsShield ? 0.3f : 0f))
                            why = "torn free";
                    }
                }
                if (why != null) EndGrapple(i, why);
            }
        }

        private void Update()
        {
            // Runs only on the server once a simulation exists. It advances the simulation,
            // applies its hits and then its clashes, flies projectiles, checks grapples, and
            // finally ticks bleeding.
            if (m_Sim == null || NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer) return;
            m_Sim.RecordDebug = AlsaTo.Debugging.CombatDebugView.Enabled;
            m_Sim.Advance(NetworkManager.Singleton.ServerTime.Time);
            if (m_Sim.RecordDebug && AlsaTo.Debugging.CombatDebugView.Instance != null)
                AlsaTo.Debugging.CombatDebugView.Instance.AddServerSweeps(m_Sim.DebugSweeps);

            // The Hits and Clashes lists are read straight after Advance.
            for (int i = 0; i < m_Sim.Hits.Count; i++)
            {
                HitResult h = m_Sim.Hits[i];
                ApplyMeleeHit(in h);
            }
            for (int i = 0; i < m_Sim.Clashes.Count; i++)
            {
                ClashResult c = m_Sim.Clashes[i];
                ApplyClash(in c);
            }

            SimulateProjectiles(NetworkManager.Singleton.ServerTime.Time);

            if (m_Grapples.Count > 0) UpdateGrapples(NetworkManager.Singleton.ServerTime.Time);

            // Frame time drives bleeding; the health model's Tick returns true when the fighter
            // dies of it.
            float dt = Time.deltaTime;
            float syncInterval = 1f / Mathf.Max(1f, m_Cfg.net.healthSyncRate);
            foreach (PlayerState st in m_Players.Values)
            {
                if (st.player == null || st.player.IsDead) continue;
                bool bleeding = st.health.BleedRate > 0f;
                if (st.health.Tick(dt))
                {
                    Sync(st);
                    // The recorded wound is reused for the death, but with the cause forced to
                    // BloodLoss and no impulse.
                    FatalWound w = st.hasLastWound ? st.lastWound : FatalWound.From(DeathCause.BloodLoss);
                    w.cause = DeathCause.BloodLoss;
                    w.impulse = Vector3.zero;
                    if (GameSession.Instance != null) GameSession.Instance.Kill(st.player, w);
                }
                else if (bleeding && Time.time - st.lastSync >= syncInterval)
                {
                    // while bleeding, health is synced at the configured rate, not only on new damage
                    st.lastSync = Time.time;
                    Sync(st);
                }
            }
        }

        // --- projectiles ---

        public void LaunchProjectile(NetworkSword launcher, Vector3 origin, Vector3 velocity, double t, ushort shotId, bool bolt)
        {
            // Needs a catalog, the matching prefab and a launcher with a player; otherwise nothing
            // spawns.
            WeaponCatalog catalog = m_Cfg.catalog;
            GameObject prefab = catalog != null ? (bolt ? catalog.boltPrefab : catalog.arrowPrefab) : null;
            if (prefab == null || launcher.Player == null) return;

            GameObject go = Instantiate(prefab, origin, Quaternion.LookRotation(velocity));
            Projectile projectile = go.GetComponent<Projectile>();
            // The state is written before Spawn, so it is part of what clients receive on spawn.
            projectile.State.Value = new ProjectileState
            {
                origin = origin, velocity = velocity, launchTime = t,
                shooterObjectId = launcher.Player.NetworkObjectId, shotId = shotId, phase = ProjectileState.Flying
            };
            go.GetComponent<NetworkObject>().Spawn(true);

            SwordDefinition def = launcher.Def;
            // Mass, radius, length and damage profile come from the launcher's definition.
            // simulated starts at the launch time, so the first pass catches up from then to now.
            m_Projectiles.Add(new FlyingProjectile
            {
                projectile = projectile, launcher = launcher, shooter = launcher.Player,
                origin = origin, velocity = velocity, launchTime = t, simulated = t,
                mass = def.projectileMass, radius = def.projectileRadius, length = def.projectileLength,
                bolt = bolt, profile = def.ProjectileProfile
            });
            ProjectilesLaunched++;
            if (m_Cfg.logHitsToConsole)
                Debug.Log($"[AlsaTo] SHOT {launcher.Player.name} {launcher.kind}: {velocity.magnitude:F1} m/s, {Ballistics.Energy(def.projectileMass, velocity.magnitude):F0} J");
        }

        /// <summary>
        /// Fly the projectiles in short steps against the world and the bodies; once planted, a
        /// projectile stays for a while and is then despawned.
        /// </summary>
        private void SimulateProjectiles(double now)
        {
            // Walks backwards because entries are removed inside the loop.
            for (int i = m_Projectiles.Count - 1; i >= 0; i--)
            {
                FlyingProjectile f = m_Projectiles[i];
                // Entries whose object is gone or despawned are dropped without further work.
                if (f.projectile == null || !f.projectile.IsSpawned) { m_Projectiles.RemoveAt(i); continue; }

                if (f.stuckAt >= 0f || f.stuckAt <= -999f)    // planted (-999: released by the victim's respawn)
                {
                    // despawn after its time (longer in a body), once the body it sits in lives
                    // again, or once what it is stuck to is gone
                    const float stickSec = 20f, stickInBodySec = 25f;
                    // Expires if released by a respawn, after 20 s in the world or a shield, after
                    // 25 s in a body, once the victim is alive in a new life, or once the object
                    // it sits in is gone.
                    bool expire = f.stuckAt <= -999f
                        || Time.time - f.stuckAt > (f.victim != null ? stickInBodySec : stickSec)
                        || (f.victim != null && f.victim.Life.Value.lifeId != f.victimLife && !f.victim.IsDead)
                        || TargetGone(f.projectile.State.Value);
                    if (!expire) continue;
                    f.projectile.NetworkObject.Despawn();
                    m_Projectiles.RemoveAt(i);
                    continue;
                }

                // Each slice's endpoints come from the closed-form ballistic position at the
                // slice's start and end ages, so stepping never accumulates drift.
                while (f.simulated < now)
                {
                    double t0 = f.simulated;
                    double t1 = Math.Min(now, f.simulated + ProjectileStep);
                    float age0 = (float)(t0 - f.launchTime);
                    float age1 = (float)(t1 - f.launchTime);
                    Vector3 p0 = Ballistics.Position(f.origin, f.velocity, age0);
                    Vector3 p1 = Ballistics.Position(f.origin, f.velocity, age1);
                    f.simulated = t1;

                    // Once planted, the next frame's pass takes the despawn path above.
                    if (StepProjectile(f, p0, p1, t1, age1))
                        break;                                      // stuck: leave it to the despawn path

                    // flew too long or fell out of the world
                    if (age1 > 6f || p1.y < -10f)
                    { f.projectile.NetworkObject.Despawn(); m_Projectiles.RemoveAt(i); break; }
                }
            }
        }

        /// <summary>
        /// Whatever a planted projectile was stuck to (a body or a shield) is no longer spawned.
        /// </summary>
        private static bool TargetGone(in ProjectileState s)
        {
            // Only projectiles in a body or shield can lose their target. Without a NetworkManager
            // or spawn manager, the target counts as gone.
            if (s.phase != ProjectileState.InBody && s.phase != ProjectileState.InShield) return false;
            NetworkManager nm = NetworkManager.Singleton;
            return nm == null || nm.SpawnManager == null
                || !nm.SpawnManager.SpawnedObjects.TryGetValue(s.target, out NetworkObject o) || o == null;
        }

        /// <summary>
        /// One step: a sphere cast against the world and a sweep against the bodies; a body or
        /// shield nearer than the world is struck, otherwise the world stops the projectile.
        /// </summary>
        private bool StepProjectile(FlyingProjectile f, Vector3 p0, Vector3 p1, double t1, float age)
        {
            // A zero-length segment is skipped as a miss.
            Vector3 d = p1 - p0;
            float seg = d.magnitude;
            if (seg < 1e-6f) return false;
            Vector3 dir = d / seg;
            // Velocity is taken at the end of the slice.
            Vector3 vel = Ballistics.Velocity(f.velocity, age);

            float worldDist = float.MaxValue;
            // The world is tested with a sphere of the projectile's radius along the segment.
            if (UnityEngine.Physics.SphereCast(p0, f.radius, dir, out RaycastHit wh, seg, Layers.Mask(Layers.Default), QueryTriggerInteraction.Ignore))
                worldDist = wh.distance;

            int shooterId = (f.shooter != null) ? f.shooter.CombatId : -1;
            // The sweep is given the shooter's CombatId, or -1 without a shooter. A body or shield
            // wins a tie with the world through <=.
            if (m_Sim.SweepProjectile(shooterId, p0, p1, t1, f.radius, vel, f.mass, out CombatSimulation.ProjectileContact pc)
                && pc.distance <= worldDist)
            {
                if (pc.hitShield) StickInShield(f, in pc, dir);
                else HitBody(f, in pc, dir);
                return true;
            }

            if (worldDist < float.MaxValue)                     // hit the world: embed, deeper when faster
            {
                ProjectileState s = f.projectile.State.Value;
                s.phase = ProjectileState.InWorld;
                // The bite is the smaller of 0.12 m and 15% of the length, scaled by speed over 40
                // m/s, capped at 1. A 0.8 m arrow at 20 m/s sinks 0.06 m past the hit point.
                float bite = Mathf.Min(0.12f, f.length * 0.15f) * Mathf.Clamp01(vel.magnitude / 40f);
                s.stuckPos = wh.point + dir * bite;
                s.stuckRot = Quaternion.LookRotation(dir);
                f.projectile.State.Value = s;
                f.stuckAt = Time.time;
                return true;
            }
            return false;
        }

        /// <summary>
        /// A projectile caught by a shield is planted in it, relative to the shield as the shooter
        /// saw it at the moment of contact; without that sample it stays where it struck. The
        /// shield's holder gets a blocked hit report.
        /// </summary>
        private void StickInShield(FlyingProjectile f, in CombatSimulation.ProjectileContact pc, Vector3 dir)
        {
            // The shield is found by scanning registered weapons for the contact's shield id.
            NetworkSword sword = null;
            foreach (SwordState ss in m_Swords.Values) if (ss.sword.CombatId == pc.shieldId) sword = ss.sword;
            ProjectileState s = f.projectile.State.Value;

            // the shield as the shooter saw it
            float bodyRewind = (f.shooter != null && m_Sim.Combatants.TryGetValue(f.shooter.CombatId, out CombatSimulation.Combatant wo))
                ? wo.viewRewind : 0f;
            if (sword != null && TrySampleItem(sword, pc.contact.time - bodyRewind, out BladeSample iAtHit))
            {
                Quaternion inv = Quaternion.Inverse(iAtHit.rotation);
                s.phase = ProjectileState.InShield; s.target = sword.NetworkObjectId;
                // The point 3 cm past the contact is stored in the shield's frame, so the
                // projectile moves with the shield.
                s.stuckPos = inv * (pc.contact.point + dir * 0.03f - iAtHit.position);
                s.stuckRot = inv * Quaternion.LookRotation(dir);
            }
            else { s.phase = ProjectileState.InWorld; s.stuckPos = pc.contact.point; s.stuckRot = Quaternion.LookRotation(dir); }
            f.projectile.State.Value = s;
            f.stuckAt = Time.time;
            // The blocked report goes only to the shield's holder, and only if the shooter still
            // exists.
            if (sword != null && sword.Player != null && f.shooter != null)
            {
                sword.Player.HitReportRpc(new HitReport
                {
                    attackerObjectId = f.shooter.NetworkObjectId, victimObjectId = sword.Player.NetworkObjectId,
                    point = pc.contact.point, normal = pc.contact.normal, blocked = true, projectile = true,
                    weaponObjectId = f.launcher != null ? f.launcher.NetworkObjectId : 0UL,
                    contactSpeed = pc.contact.bladeVelocity.magnitude
                });
            }
        }

        private void HitBody(FlyingProjectile f, in CombatSimulation.ProjectileContact pc, Vector3 dir)
        {
            // Damage is evaluated with 80% of the projectile's length as its reach, using the
            // launcher's damage profile.
            if (!m_Players.TryGetValue(pc.victimId, out PlayerState st) || st.player == null) return;

            HitResult h = DamageModel.Evaluate(in pc.contact, f.length * 0.8f, pc.organs, false,
                m_Cfg.anatomy, m_Cfg.combat, in f.profile);
            h.attackerId = (f.shooter != null) ? f.shooter.CombatId : -1;
            h.victimId = pc.victimId;
            h.swordId = (f.launcher != null) ? f.launcher.CombatId : -1;

            // planted in the bone it struck, as deep as it went
            ProjectileState s = f.projectile.State.Value;
            s.phase = ProjectileState.InBody; s.target = st.player.NetworkObjectId; s.bone = (byte)pc.contact.bone;
            Quaternion inv = Quaternion.Inverse(pc.contact.boneRotation);
            // The evaluated depth is converted from cm to m along the flight direction in the
            // bone's frame: a 5 cm depth sits 0.05 m past the contact.
            s.stuckPos = pc.contact.boneLocalPoint + inv * (dir * (h.depthCm * 0.01f));
            s.stuckRot = inv * Quaternion.LookRotation(dir);
            f.projectile.State.Value = s;
            f.stuckAt = Time.time;
            f.victim = st.player;
            f.victimLife = st.player.Life.Value.lifeId;

            if (m_Cfg.logHitsToConsole)
                Debug.Log($"[AlsaTo] {(f.bolt ? "BOLT" : "ARROW")} {f.shooter?.name} -> {st.player.name}: {h.contact.region} " +
                          $"v={h.contactSpeed:F1}m/s E={h.energy:F1}J depth={h.depthCm:F1}cm dmg={h.damage:F1}");

            var flags = WoundFlags.Projectile | (f.bolt ? WoundFlags.Bolt : WoundFlags.None);
            // Falls back to Crossbow or Bow when the launcher is gone. Momentum is projectile mass
            // times contact speed.
            ApplyHit(in h, f.launcher != null ? f.launcher.kind : (f.bolt ? ItemKind.Crossbow : ItemKind.Bow),
                flags, f.launcher != null ? f.launcher.NetworkObjectId : 0UL, f.mass * h.contactSpeed);
        }

        // --- hits ---

        private void ApplyMeleeHit(in HitResult h)
        {
            // an attacker who is knocked down lands nothing
            if (m_Players.TryGetValue(h.attackerId, out PlayerState atkSt) && atkSt.player != null)
                if (atkSt.player.Knock.Value.ActiveAt(h.time))
                    return;

            NetworkSword sword = m_Swords.TryGetValue(h.swordId, out SwordState ss) ? ss.sword : null;
            // Unarmed hits are Fist; otherwise the registered weapon's kind, or Sword when there
            // is none.
            ItemKind weaponKind = h.unarmed ? ItemKind.Fist : sword ? sword.kind : ItemKind.Sword;
            bool thrown = false;
            // A hit counts as thrown only if the strict history sample at the hit time is thrown
            // and not held.
            if (sword != null && m_Sim.Swords.TryGetValue(h.swordId, out CombatSimulation.SwordTrack t)
             && t.history.TrySampleStrict(h.time, out BladeSample s))
                thrown = s.Thrown && !s.Held;
            // Without an effective mass, 1 is used, so momentum equals contact speed.
            float eff = h.effectiveMass > 0f ? h.effectiveMass : 1f;
            var flags = ((thrown ? WoundFlags.Thrown : WoundFlags.None)
                      | (h.unarmed ? WoundFlags.Unarmed : WoundFlags.None));
            ApplyHit(in h, weaponKind, flags, sword != null ? sword.NetworkObjectId : 0UL, eff * h.contactSpeed);
        }

        /// <summary>
        /// Apply one resolved hit: damage/severing, knock-down, the wound ledger, the hit report to
        /// everyone, death. <paramref name="weaponKind"/> and <paramref name="flags"/> describe the
        /// attack, <paramref name="momentum"/> its impulses, <paramref name="weaponObjectId"/> the
        /// object doing it. Melee arrives through ApplyMeleeHit, projectiles through HitBody and
        /// props through HandlePropHit.
        /// </summary>
        private void ApplyHit(in HitResult h, ItemKind weaponKind, WoundFlags flags, ulong weaponObjectId, float momentum)
        {
            // Dead or unregistered victims and unregistered strikers are ignored.
            if (!m_Players.TryGetValue(h.victimId, out PlayerState v) || v.player == null || v.player.IsDead) return;
            if (!m_Players.TryGetValue(h.attackerId, out PlayerState a) || a.player == null) return;

            // Health is applied first; its result decides knockdown and death below.
            bool killed = v.health.ApplyHit(in h);
            if (h.Counts && h.damage > 0.5f) m_LastWound[(h.swordId, h.victimId)] = h.time;   // the extraction clock
            Sync(v);
            v.lastSync = Time.time;
            bool severed = false;
            bool tornOff = false;

            // dismemberment & hanging limbs: a cut through, or enough damage to tear a limb off
            if (h.severed && h.Counts)
            {
                DismemberState d = v.player.Dismember.Value;
                if (d.ApplyCut(h.severBone, h.severT, h.severNormal, h.hanging))
                {
                    severed = true;
                    v.player.Dismember.Value = d;
                    m_Sim.SetDismember(v.player.CombatId, in d);
                    Debug.Log($"[AlsaTo] {(h.hanging ? "HANGING" : "SEVERED")} {v.player.name}: {h.severBone} at {h.severT:F2}{(h.decapitated ? " (decapitated)" : "")}");
                }
            }
            else if (h.Counts && h.damage >= m_Cfg.anatomy.hangTearDamage)
            {
                // The limb chain comes from the struck bone; a bone outside any chain cannot be
                // torn off.
                LimbChain chain = LimbChains.ChainOf(h.contact.bone);
                DismemberState d = v.player.Dismember.Value;
                if (chain != LimbChain.None && d.TearOff(chain))
                {
                    tornOff = true;
                    v.player.Dismember.Value = d;
                    m_Sim.SetDismember(v.player.CombatId, in d);
                    Debug.Log($"[AlsaTo] TORN OFF {v.player.name}: {d.Get(chain).Bone}");
                }
            }

            // remember the most serious wound for a possible fatal ragdoll
            if (h.Counts && h.damage > 0.5f)
            {
                FatalWound w = WoundOf(in h, a.player, weaponKind, flags | (severed ? WoundFlags.Severed : WoundFlags.None), momentum);
                // The stored wound is replaced only by a first wound, damage of 8 or more, an
                // organ hit or a sever. Otherwise only the killer is updated: a 20-damage torso
                // wound followed by a 3-damage graze keeps the torso wound but credits the grazer.
                if (!v.hasLastWound || h.damage >= 8f || h.OrganCount > 0 || severed) v.lastWound = w;
                else v.lastWound.killerObjectId = w.killerObjectId;
                v.hasLastWound = true;
                ServerProgression.Instance?.RecordWound(v.player, a.player, weaponKind);
            }

            // heavy flat strikes put the body on the ground (not arm hits - that's injury)
            if (h.Counts && !killed && h.impactType == ImpactType.Flat && !h.unarmed && h.contact.region != RegionType.Arm)
            {
                // Only counting flat armed blows to a region other than the arm can knock down,
                // and only if they did not kill. The momentum needed is 26 on a leg and 34
                // elsewhere, so 30 knocks down from a leg hit but not a torso hit.
                float trigger = h.contact.region == RegionType.Leg ? 26f : 34f;
                if (momentum >= trigger) KnockDown(v.player, h.contact.bladeVelocity, momentum);
            }

            // Hits under 0.01 damage that were not blocked are reported only while the debug view
            // is on.
            if (h.damage >= 0.01f || h.blocked || AlsaTo.Debugging.CombatDebugView.Enabled)
            {
                HitReport report = ToReport(in h, a.player, v.player, killed);
                if (tornOff) report.flags |= HitFlags.TornOff;
                report.weaponObjectId = weaponObjectId;
                report.projectile = (flags & WoundFlags.Projectile) != 0;
                v.player.HitReportRpc(report);
            }

            if (m_Cfg.logHitsToConsole && (h.damage >= 0.5f || h.blocked))
            {
                string organs = "";
                for (int i = 0; i < h.OrganCount; i++) organs += $" {h.organs[i].organ}({h.organs[i].penetrationCm:F1}cm)";
                Debug.Log($"[AlsaTo] HIT {a.player.name} -> {v.player.name}: {weaponKind} {h.impactType} {h.contact.region} " +
                          $"v={h.contactSpeed:F1}m/s E={h.energy:F1}J align={h.alignment:F2} inc={h.incidence:F2} " +
                          $"depth={h.depthCm:F1}cm (path {h.pathDepthCm:F1}, energy {h.energyDepthCm:F1}){organs} " +
                          $"dmg={h.damage:F1} bleed={h.woundBleedRate:F2}/s{(h.blocked ? " BLOCKED" : "")}{(h.voidedByStun ? " STUNNED" : "")} hp={v.health.Health:F1}");
            }

            if (killed && GameSession.Instance != null)
            {
                // The kill uses a full wound of this hit, whatever the replacement rule above
                // kept.
                FatalWound w = WoundOf(in h, a.player, weaponKind, flags | (severed ? WoundFlags.Severed : WoundFlags.None), momentum);
                w.cause = v.health.Cause;
                GameSession.Instance.Kill(v.player, w);
            }
        }

        /// <summary>
        /// Knock a player down for a while and tip them away from <paramref name="blow"/>; the
        /// harder the blow, the longer they stay down. Returns whether the knockdown was applied
        /// (false while the player is down or just getting up - downs don't stack).
        /// </summary>
        public bool KnockDown(NetworkPlayer p, Vector3 blow, float momentum)
        {
            // A knockdown is refused while the fighter is down in the same life or within 1.5 s
            // after getting up. A start of 0 means no knockdown was ever set.
            if (m_Sim == null || p == null || p.IsDead) return false;
            double now = ServerNow;
            // still down, or within the grace after getting up, in this same life: no new knockdown
            KnockState cur = p.Knock.Value;
            ushort life = p.Life.Value.lifeId;
            if (cur.start > 0 && cur.lifeId == life && now < cur.End + 1.5) return false;
            // The blow tips the body relative to the reverse of its torso facing; yaw 0 is used
            // without a display pose.
            float baseYaw = p.HasDisplayPose ? p.DisplayPose.torsoYaw + 180f : 0f;
            var k = new KnockState { start = now, lifeId = life, yaw = Knockdown.YawOf(blow, baseYaw),
                downFor = 2f * Mathf.Clamp(momentum / 34f, 1f, 1.7f) };
            p.Knock.Value = k;
            m_Sim.SetKnock(p.CombatId, in k);
            EndGrapplesOf(p, "knocked down");           // a body on the floor holds nothing
            Debug.Log($"[AlsaTo] KNOCKED DOWN {p.name}: {momentum:F0} N s, down for {k.downFor:F1} s");
            return true;
        }

        /// <summary>
        /// A prop swung or thrown by a client struck a body. The server refuses what no real hit
        /// could do: a sender with no living fighter, a knocked-down thrower, a victim that is
        /// missing, dead or the thrower themselves, a point far from where the prop is, or far from
        /// any part of the victim. Damage follows the prop's mass and the blow's speed, scaled by
        /// the body region struck.
        /// </summary>
        public void HandlePropHit(NetworkProp prop, ulong senderClientId, ulong victimId,
            Vector3 point, Vector3 blow)
        {
            if (m_Sim == null || prop == null || NetworkManager.Singleton == null) return;
            double now = ServerNow;

            NetworkPlayer attacker = null;
            // The striker is the first spawned non-bot player owned by the sender.
            foreach (NetworkPlayer p in NetworkPlayer.All)
                if (p != null && p.IsSpawned && !p.IsBot.Value && p.OwnerClientId == senderClientId) { attacker = p; break; }
            if (attacker == null || attacker.IsDead) return;

            // a knocked-down fighter strikes no one
            if (attacker.Knock.Value.ActiveAt(now)) return;

            NetworkObject obj = NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(victimId, out NetworkObject o) ? o : null;
            if (obj == null) return;
            NetworkPlayer victim = obj.GetComponent<NetworkPlayer>();
            if (victim == null || victim == attacker || victim.IsDead) return;
            if (!m_Players.ContainsKey(victim.CombatId) || !m_Players.ContainsKey(attacker.CombatId)) return;
            if (!m_Sim.Combatants.TryGetValue(victim.CombatId, out CombatSimulation.Combatant vs) || !vs.body.HasData) return;

            // where they say it struck must be roughly where the prop is
            if ((point - prop.ServerPosition).sqrMagnitude > 1.6f * 1.6f)
            { Reject($"prop hit from {attacker.name} rejected: {prop.name} was " +
                     $"{(point - prop.ServerPosition).magnitude:F1} m from where it is said to have struck"); return; }

            // and where the victim's body actually was
            PoseSnapshot pose = vs.body.Latest;
            // The victim's latest pose is solved and then posed by its knock state, so a downed
            // body's bones are where it lies.
            BodySolver.Solve(in pose, m_Cfg.avatar, m_PropSkeleton);
            KnockState victimKnock = victim.Knock.Value;
            Knockdown.Apply(m_PropSkeleton, in victimKnock, pose.time);
            AnatomyConfig a = m_Cfg.anatomy;
            int best = -1; float bestD = float.MaxValue;
            // Picks the volume whose bone midpoint, half the bone length along local y, is nearest
            // the point. It must be within 0.9 m.
            for (int v = 0; v < a.volumes.Length; v++)
            {
                Bone b = a.volumes[v].bone;
                BonePose bp = m_PropSkeleton[b];
                float d = (bp.position + bp.rotation *
                    new Vector3(0f, m_Cfg.avatar.BoneLength(b) * 0.5f, 0f) - point).sqrMagnitude;
                if (d < bestD) { bestD = d; best = v; }
            }
            if (best < 0 || bestD > 0.9f * 0.9f)
            { Reject($"prop hit from {attacker.name} rejected: {Mathf.Sqrt(bestD):F1} m from any part of {victim.name}"); return; }
            HitVolumeDef vol = a.volumes[best];

            float speed = blow.magnitude;
            float m = prop.Mass;
            float eff = m * speed;
            // Momentum under 2.5 does nothing: 1 kg at 2 m/s gives 2.
            if (eff < 2.5f) return;                       // a dropped or barely thrown prop hurts no one

            float regionMul = vol.region == RegionType.Head ? 1.5f :
                              vol.region == RegionType.Neck ? 1.2f :
                              vol.region == RegionType.Torso ? 1.0f : 0.6f;
            // Damage is momentum × 0.45 × region factor, capped at 70. A 2 kg prop at 10 m/s deals
            // 13.5 to the head and 5.4 to a limb.
            float damage = Mathf.Min(eff * 0.45f * regionMul, 70f);

            BonePose held = m_PropSkeleton[vol.bone];
            Vector3 dir = speed > 0.001f ? blow / speed : Vector3.down;
            // Built directly rather than evaluated. swordId 0 means prop wounds share the
            // m_LastWound key (0, victim).
            HitResult r = new()
            {
                attackerId = attacker.CombatId, victimId = victim.CombatId, swordId = 0, time = now,
                impactType = ImpactType.Flat, contactSpeed = speed, incidence = 1f, alignment = 0f,
                speedFactor = 1f, effectiveMass = m, energy = 0.5f * m * speed * speed,
                effectiveEnergy = 0.5f * m * speed * speed,
                penetrationDir = dir, baseDamage = damage, regionDamage = damage, damage = damage,
                contact = new ContactInfo
                {
                    time = now, point = point, normal = -dir, volumeIndex = best,
                    region = vol.region, damageScale = vol.damageScale, bladeVelocity = blow,
                    relativeVelocity = blow, effectiveMass = m,
                    bone = vol.bone, boneLocalPoint = Quaternion.Inverse(held.rotation) * (point - held.position),
                    boneRotation = held.rotation,
                    boneLength = m_Cfg.avatar.BoneLength(vol.bone)
                }
            };
            // A prop that is not held counts as thrown.
            ApplyHit(in r, ItemKind.Prop, prop.Held ? WoundFlags.None : WoundFlags.Thrown,
                prop.NetworkObjectId, eff);
        }

        private FatalWound WoundOf(in HitResult h, NetworkPlayer attacker, ItemKind weaponKind, WoundFlags flags, float momentum)
        {
            // The cause defaults to HealthDepleted; callers overwrite it when it differs.
            FatalWound w = FatalWound.From(DeathCause.HealthDepleted);
            w.region = (byte)h.contact.region;
            w.impactType = (byte)h.impactType;
            w.weapon = (byte)weaponKind;
            w.flags = flags | (h.bisected ? WoundFlags.Bisected : WoundFlags.None);
            w.bone = (byte)h.contact.bone;
            w.point = h.contact.point;

            // the worst organ, lethal ones first
            float worst = -1f;
            for (int i = 0; i < h.OrganCount; i++)
            {
                OrganHit organ = h.organs[i];
                // Lethal organs get +1000, so any lethal organ outranks every non-lethal one: a
                // lethal 2-damage hit scores 1002 against a non-lethal 40.
                float score = organ.damage + (organ.lethal ? 1000f : 0f);
                if (score > worst)
                {
                    worst = score;
                    w.organ = (byte)organ.organ;
                }
            }

            // The impulse follows the blade's velocity, or the reverse of the contact normal when
            // the blade barely moves. Its size is momentum × killImpulseScale, clamped to 2–60.
            Vector3 dir = h.contact.bladeVelocity.sqrMagnitude > 0.0001f ? h.contact.bladeVelocity.normalized : -h.contact.normal;
            w.impulse = dir * Mathf.Clamp(momentum * m_Cfg.gore.killImpulseScale, 2f, 60f);
            w.killerObjectId = attacker != null ? attacker.NetworkObjectId : 0UL;
            return w;
        }

        private static HitReport ToReport(in HitResult h, NetworkPlayer attacker, NetworkPlayer victim, bool killed)
        {
            ushort organMask = 0;
            // One bit per organ, set by organ index.
            for (int i = 0; i < h.OrganCount; i++) organMask |= (ushort)(1 << (int)h.organs[i].organ);

            HitReport r = default;
            r.attackerObjectId = attacker.NetworkObjectId;
            r.victimObjectId = victim.NetworkObjectId;
            r.point = h.contact.point;
            r.normal = h.contact.normal;
            r.penetrationDir = h.penetrationDir;
            r.impactType = (byte)h.impactType;
            r.region = (byte)h.contact.region;
            r.organMask = organMask;
            // Hits voided by a stun are reported as blocked.
            r.blocked = h.blocked || h.voidedByStun;
            r.killed = killed;
            r.contactSpeed = h.contactSpeed;
            r.energy = h.energy;
            r.depthCm = h.depthCm;
            r.pathDepthCm = h.pathDepthCm;
            r.energyDepthCm = h.energyDepthCm;
            r.alignment = h.alignment;
            r.damage = h.damage;
            r.bleedRate = h.woundBleedRate;
            r.severedBoneCode = h.severed && h.Counts ? (byte)((byte)h.severBone + 1) : (byte)0;   // 0: nothing severed
            r.bladeVelocity = h.contact.bladeVelocity;
            r.bladeFlat = h.contact.flatNormal;
            // The blade fraction 0–1 is packed into a byte: 0.25 becomes 64.
            r.bladeFraction = (byte)Mathf.Clamp(Mathf.RoundToInt(h.contact.bladeFraction * 255f), 0, 255);
            r.volume = (byte)Mathf.Clamp(h.contact.volumeIndex, 0, 255);

            HitFlags flags = HitFlags.None;
            if (h.severed && h.hanging && h.Counts) flags |= HitFlags.Hanging;
            if (h.bisected) flags |= HitFlags.Bisected;
            if (h.unarmed) flags |= HitFlags.Unarmed;
            if (h.pommel) flags |= HitFlags.Pommel;
            // Any grip sets Gripped, and a half-sword grip also sets HalfSword.
            if (h.grip != GripKind.None) flags |= HitFlags.Gripped;
            if (h.grip == GripKind.HalfSword) flags |= HitFlags.HalfSword;
            r.flags = flags;
            return r;
        }

        private void ApplyClash(in ClashResult c)
        {
            // Both weapons must be registered, or the clash is ignored.
            if (!m_Swords.TryGetValue(c.swordA, out SwordState a) || !m_Swords.TryGetValue(c.swordB, out SwordState b)) return;

            var report = new ClashReport
            {
                swordAObjectId = a.sword.NetworkObjectId, swordBObjectId = b.sword.NetworkObjectId,
                point = c.point, normal = c.normal,
                intensity = Mathf.Clamp01(Mathf.Max(c.speedA, c.speedB) / 8f), parry = c.parry
            };
            if (c.parry && m_Players.TryGetValue(c.stunnedOwner, out PlayerState st) && st.player != null)
            {
                report.stunnedPlayerObjectId = st.player.NetworkObjectId;
                bool ownerA = c.stunnedOwner == c.ownerA;
                // The stunned owner is pushed along the clash normal, negated when it is owner A,
                // and told which of their weapons was parried.
                Vector3 push = ownerA ? -c.normal : c.normal;
                st.player.ParryStunRpc(push, ownerA ? a.sword.NetworkObjectId : b.sword.NetworkObjectId);
                if (m_Cfg.logHitsToConsole)
                    Debug.Log($"[AlsaTo] PARRY: {st.player.name} stunned for {m_Cfg.combat.parryStunDuration:F2}s");
            }
            // The report is sent through sword A's player.
            if (a.sword.Player != null) a.sword.Player.ClashReportRpc(report);
        }

        /// <summary>
        /// Whether both the player's body and the item's blade histories hold a sample at or after
        /// <paramref name="t"/>.
        /// </summary>
        public bool HistoryCovers(NetworkPlayer p, NetworkSword item, double t)
        {
            if (m_Sim == null) return false;
            bool handOk = m_Sim.Combatants.TryGetValue(p.CombatId, out CombatSimulation.Combatant c)
                && c.body.HasData && c.body.Latest.time >= t;
            bool bladeOk = m_Sim.Swords.TryGetValue(item.CombatId, out CombatSimulation.SwordTrack st)
                && st.history.HasData && st.history.Latest.time >= t;
            return handOk && bladeOk;
        }

        /// <summary>
        /// Interpolated blade sample of the given item's history at server time <paramref name="t"/>,
        /// or false if that history doesn't cover it or belongs to another life.
        /// </summary>
        public bool TrySampleItem(NetworkSword item, double t, out BladeSample s)
        {
            // Sampled with a 0.05 tolerance, and valid only if the sample's life id matches the
            // item's current player's life.
            s = default;
            return m_Sim != null
                && m_Sim.Swords.TryGetValue(item.CombatId, out CombatSimulation.SwordTrack st)
                && st.history.Sample(t, 0.05f, out s)
                && s.lifeId == item.Player.Life.Value.lifeId;
        }

        /// <summary>
        /// A hand's position in the player's body at server time <paramref name="t"/>, or false if
        /// the body history doesn't cover it or belongs to another life.
        /// </summary>
        public bool TrySampleHand(NetworkPlayer p, Hand hand, double t, out Vector3 pos)
        {
            // False when there is no simulation, no pose at t, or the pose is from another life.
            pos = default;
            if (m_Sim == null || !m_Sim.TrySamplePose(p.CombatId, t, out PoseSnapshot s)
                || s.lifeId != p.Life.Value.lifeId) return false;
            pos = s.HandPos(hand);
            return true;
        }
    }
}
