/*
 * Runs sword, fist, shield and body contact for networked combatants from time-stamped body
 * snapshots and item pose samples, with no scene objects. Callers register combatants and item
 * tracks, push samples as they arrive, then call Advance with the current time. Advance sweeps
 * each striking track only over samples older than the measured combat delay, so late packets have
 * landed before they are judged. Each blade segment is split into substeps that test clashes
 * against nearby blocking items and sweep blade points against other combatants' body volumes,
 * rewound by the swinger's view delay. Per-target strike trackers collect contacts and hand
 * finished strikes to Resolve, which fills Hits, while clashes fill Clashes; both lists are
 * cleared at the start of each Advance call.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using AlsaTo.Body;
using AlsaTo.Config;
using AlsaTo.Core;
using AlsaTo.Net;

namespace AlsaTo.Combat
{
    /// <summary>
    /// The shared end of the simulation. It holds combatants whose bodies are replicated, swords whose
    /// blade poses are replicated, and everything that interacts between them. It needs no scene.
    ///
    /// Both the blade stream and the body stream arrive late and bursty. Buffers are therefore not
    /// consumed every frame. A sword's sweep advances only over samples that are older than the
    /// combat delay, and it never integrates across a gap that is too long.
    /// </summary>
    public sealed class CombatSimulation
    {
        /// <summary>
        /// Per-combatant state: a body snapshot buffer, combat status, and a three-slot cache of
        /// solved body volumes that VolumesAt fills and reads. Advance, SetKnock, SetDismember and
        /// BeginLife empty that cache whenever the body may differ.
        /// </summary>
        public sealed class Combatant
        {
            public readonly int id;
            /// <summary>
            /// Life counter. PushPose drops snapshots whose lifeId differs, and ProcessSegment and
            /// VolumesAt ignore samples from any other life, so nothing carries across a respawn.
            /// </summary>
            public ushort lifeId;
            /// <summary>
            /// Holds up to 256 pose snapshots; Advance prunes entries older than the net history
            /// window.
            /// </summary>
            public readonly SnapshotBuffer<PoseSnapshot> body = new SnapshotBuffer<PoseSnapshot>(256);
            public DismemberState dismember;
            public KnockState knock;
            /// <summary>
            /// Cleared by SetAlive(false). A dead combatant is skipped as a target and as a
            /// swinger, and Resolve drops strikes against it.
            /// </summary>
            public bool alive = true;

            /// <summary>
            /// Window of the last parry stun; negative infinity means never stunned. RegisterClash
            /// sets both ends, ProcessSegment forbids strikes that end before stunnedUntil, and
            /// Resolve voids hits timed inside the window.
            /// </summary>
            public double stunStart = double.NegativeInfinity;
            public double stunnedUntil = double.NegativeInfinity;

            /// <summary>Upper-arm strength per hand. It scales the energy of a swing.</summary>
            public float strengthLeft = 1f;
            /// <summary>
            /// Both start at full strength. SetArmStrength keeps them within 0.05 to 1, and Resolve
            /// picks the value of the holding hand.
            /// </summary>
            public float strengthRight = 1f;

            /// <summary>How far this combatant's own view runs behind, as reported in its snapshots.
            /// When set, this is the rewind used for its swings instead of
            /// <see cref="CombatConfig.attackerViewRewind"/>.</summary>
            public float viewRewind;

            /// <summary>
            /// Scratch skeleton reused by every VolumesAt solve for this combatant. It is
            /// overwritten on each solve, so only the volumes built from it are kept.
            /// </summary>
            internal readonly Skeleton skeleton = new Skeleton();
            /// <summary>
            /// Ring of solved volumes. volTimes holds the time each slot was built for, NaN when
            /// empty, and volNext is the slot to overwrite next. NaN compares unequal to every
            /// time, so an emptied slot never matches a lookup.
            /// </summary>
            internal readonly BodyVolumes[] volCache = new BodyVolumes[k_VolumeSlots];
            internal readonly double[] volTimes = new double[k_VolumeSlots];
            internal int volNext;

            /// <summary>
            /// Recently solved body volumes, keyed by sample time. A substep that returns to a recent
            /// time reuses them and does not solve the body again.
            /// </summary>
            private const int k_VolumeSlots = 3;

            /// <summary>
            /// Allocates one BodyVolumes per slot from the anatomy up front. The slots are later
            /// rebuilt in place rather than replaced.
            /// </summary>
            public Combatant(int id, AnatomyConfig a)
            {
                this.id = id;
                for (int i = 0; i < k_VolumeSlots; i++)
                {
                    volCache[i] = new BodyVolumes(a);
                    volTimes[i] = double.NaN;
                }
            }

            /// <summary>
            /// Marks every slot empty by setting its time to NaN; the volume objects stay allocated
            /// for reuse.
            /// </summary>
            internal void InvalidateCache()
            {
                for (int i = 0; i < k_VolumeSlots; i++) volTimes[i] = double.NaN;
            }
        }

        /// <summary>
        /// One stream of item poses, whether a real sword, a shield or a synthetic fist. It carries
        /// per-target strike trackers and the bookkeeping Advance needs to resume sweeping where it
        /// stopped.
        /// </summary>
        public sealed class SwordTrack
        {
            public readonly int id;
            /// <summary>The combatant that holds or owns this sword.</summary>
            public readonly int ownerId;
            public readonly ItemKind kind;
            public readonly SwordDefinition def;
            /// <summary>The last processed sample. It is the start of the next segment.</summary>
            internal bool hasPrev;
            /// <summary>
            /// Together with hasPrev, this is the end of the last swept segment. ProcessSegment
            /// runs only once a previous sample exists, so the first sample after a reset only
            /// seeds it.
            /// </summary>
            internal BladeSample prev;
            /// <summary>
            /// Up to 256 item samples, pruned by Advance in the same way as body snapshots.
            /// </summary>
            public readonly SnapshotBuffer<BladeSample> history = new SnapshotBuffer<BladeSample>(256);

            /// <summary>Newest sample time already turned into swept segments.</summary>
            public double processedUntil = double.NegativeInfinity;

            /// <summary>
            /// Strike trackers keyed by target combatant id. GetTracker creates them on demand.
            /// </summary>
            internal readonly Dictionary<int, StrikeTracker> trackers = new Dictionary<int, StrikeTracker>();
            /// <summary>
            /// Time of this item's most recent clash, keyed by the opposing owner's id. It is
            /// passed to the trackers so that Resolve can mark a hit as blocked.
            /// </summary>
            internal readonly Dictionary<int, double> lastClashByOwner = new Dictionary<int, double>();

            /// <summary>How late this sender's samples arrive relative to their timestamps,
            /// smoothed, together with the jitter of that lateness.</summary>
            public float lateness;
            /// <summary>
            /// Both are exponential averages. ObserveLateness updates them and EffectiveCombatDelay
            /// reads them.
            /// </summary>
            public float latenessJitter;

            public SwordTrack(int id, int ownerId, ItemKind kind, SwordDefinition def)
            {
                this.id = id; this.ownerId = ownerId; this.kind = kind; this.def = def;
            }

            public bool IsShield { get { return kind == ItemKind.Shield; } }
            public bool IsFist { get { return kind == ItemKind.Fist; } }
            /// <summary>
            /// A track strikes only when its kind is a striking kind and its definition allows
            /// strikes. Advance skips every other track.
            /// </summary>
            public bool Strikes { get { return ItemKinds.Strikes(kind) && def != null && def.strikes; } }
            /// <summary>
            /// Shields always block. Other striking items block only when their definition allows
            /// it, and MakeFist sets canBlock to false.
            /// </summary>
            public bool CanBlock { get { return IsShield || (ItemKinds.Strikes(kind) && def != null && def.canBlock); } }

            /// <summary>Drops the history and resets every target's tracker, so that nothing replays
            /// across a respawn.</summary>
            internal void ResetStream()
            {
                history.Clear();
                hasPrev = false;
                // Resetting processedUntil lets Advance scan the emptied buffer from its start
                // again.
                processedUntil = double.NegativeInfinity;
                lastClashByOwner.Clear();
                foreach (var t in trackers.Values) t.Reset();
            }
        }

        /// <summary>
        /// Sampling step of 1/90 s, used by the clash grace scans and by the finite-difference item
        /// velocity.
        /// </summary>
        const double k_ClashStep = 1.0 / 90.0;
        /// <summary>
        /// When a track's newest swept sample lags the settled time by more than this, its trackers
        /// are still advanced to the settled time, so pending strikes are not held back by a silent
        /// sender.
        /// </summary>
        const double k_StallTime = 0.30;

        readonly CombatConfig m_Combat;
        readonly AnatomyConfig m_Anatomy;
        readonly AvatarConfig m_Avatar;
        readonly SwordDefinition m_Sword;
        readonly ShieldDefinition m_Shield;
        readonly NetConfig m_Net;
        /// <summary>Definition used for unarmed strikes: a short, wide edge at the knuckles.</summary>
        readonly SwordDefinition m_Fist;

        /// <summary>
        /// Items are kept in a dictionary for lookup by id and in a list for ordered iteration.
        /// AddSword, RemoveSword and PushFist keep the two in step.
        /// </summary>
        readonly Dictionary<int, Combatant> m_Combatants = new Dictionary<int, Combatant>();
        readonly Dictionary<int, SwordTrack> m_Swords = new Dictionary<int, SwordTrack>();
        readonly List<SwordTrack> m_SwordList = new List<SwordTrack>();
        /// <summary>
        /// Reused for each segment: the targets and the clash candidates that passed the
        /// broad-phase distance checks.
        /// </summary>
        readonly List<Combatant> m_TargetScratch = new List<Combatant>(4);
        readonly List<SwordTrack> m_ClashScratch = new List<SwordTrack>(4);
        /// <summary>
        /// Last clash time per unordered pair of item ids. RegisterClash uses it to apply the clash
        /// cooldown.
        /// </summary>
        readonly Dictionary<long, double> m_LastPairClash = new Dictionary<long, double>();
        /// <summary>
        /// Scratch arrays for the blade points found inside body volumes during one SweepTarget
        /// call, with the region and volume index of each point.
        /// </summary>
        readonly Vector3[] m_InsidePts;
        readonly RegionType[] m_InsideRegions;
        readonly int[] m_InsideVolumes;
        /// <summary>
        /// Best entry candidate per body volume during one SweepTarget call.
        /// </summary>
        readonly List<EntryCandidate> m_Entries = new List<EntryCandidate>(8);

        /// <summary>
        /// Results of the latest Advance call only. Advance clears both lists first, so callers
        /// must read them before the next call.
        /// </summary>
        public readonly List<HitResult> Hits = new List<HitResult>();
        public readonly List<ClashResult> Clashes = new List<ClashResult>();

        /// <summary>
        /// When set, ProcessSegment records the blade's end pose for every substep it sweeps.
        /// </summary>
        public bool RecordDebug;
        public readonly List<DebugSweep> DebugSweeps = new List<DebugSweep>();
        public struct DebugSweep { public Vector3 bladeBase, bladeTip; public byte kind; } // 0 miss, 1 body, 2 clash

        /// <summary>
        /// Nearest contact found by SweepProjectile: either a body hit, with the struck organs
        /// copied out, or a shield hit.
        /// </summary>
        public struct ProjectileContact
        {
            public bool hitBody;
            public bool hitShield;
            public int victimId;
            public int shieldId;
            public float distance;
            public ContactInfo contact;
            public WorldShape[] organs;
        }

        public CombatSimulation(GameConfig cfg)
        {
            m_Combat = cfg.combat;
            m_Anatomy = cfg.anatomy;
            m_Avatar = cfg.avatar;
            m_Sword = cfg.sword;
            m_Shield = cfg.shield != null ? cfg.shield
                : ScriptableObject.CreateInstance<ShieldDefinition>();   // a missing asset reads as the default
            m_Net = cfg.net;
            // The inside-point arrays hold four entries per blade sample point, counting the
            // pommel as one extra point. With 5 sample points, n is 6 and each array holds 24
            // entries; SweepTarget drops inside points beyond that.
            int n = Mathf.Max(2, m_Combat.bladeSamplePoints) + 1;
            m_InsidePts = new Vector3[n * 4];
            m_InsideRegions = new RegionType[n * 4];
            m_InsideVolumes = new int[n * 4];
            // The fist definition is built once from the combat config and shared by every fist
            // track.
            m_Fist = MakeFist(m_Combat);
        }

        /// <summary>
        /// Pommel, guard and blade start coincide, so the whole item is a 6 cm long, 8 cm wide
        /// edge. Radius and mass have floors of 0.02 and 0.1, so a zero config value still gives a
        /// contact size and a mass. The fist cannot slash, thrust or block.
        /// </summary>
        public static SwordDefinition MakeFist(CombatConfig c)
        {
            var d = ScriptableObject.CreateInstance<SwordDefinition>();
            d.name = "Fist";
            d.weaponId = "fist";
            d.displayName = "Fist";
            d.kind = ItemKind.Fist;
            // Knuckles: no handle, only a short, wide edge.
            d.pommelY = -0.03f;
            d.guardY = -0.03f;
            d.bladeStartY = -0.03f;
            d.bladeLength = 0.06f;
            d.bladeWidth = 0.08f;
            d.contactRadius = Mathf.Max(0.02f, c.fistRadius);
            d.mass = Mathf.Max(0.1f, c.fistMass);
            d.centerOfMass = Vector3.zero;
            d.inertiaTensor = new Vector3(0.002f, 0.002f, 0.002f);
            d.canSlash = false; d.canThrust = false; d.canBlock = false;
            d.bluntScale = c.fistDamageScale;
            d.blockStartY = -0.03f;
            return d;
        }

        /// <summary>Synthetic sword id for a hand's unarmed strike. Real sword ids are small counters,
        /// so negative ids never collide with them.</summary>
        public static int FistId(int combatantId, Hand hand) { return -(combatantId * 2 + (hand == Hand.Left ? 0 : 1)) - 2; }
        /// <summary>
        /// Fist ids encode the combatant and the hand. Combatant 0 gets -2 for the left hand and -3
        /// for the right, and combatant 1 gets -4 and -5, so every fist id is at most -2.
        /// </summary>
        public static bool IsFistId(int swordId) { return swordId <= -2; }
        /// <summary>
        /// Inverts FistId. For -5, (5 - 2) % 2 = 1, which gives the right hand; ids above -2 give
        /// Hand.None.
        /// </summary>
        static Hand FistHand(int swordId) { return IsFistId(swordId) ? ((-swordId - 2) % 2 == 0 ? Hand.Left : Hand.Right) : Hand.None; }

        /// <summary>Advances the strikes of both hands for one combatant. A hand adds no fist sample
        /// while it holds something or while its tracking is not trusted.</summary>
        public void PushFists(int id, in PoseSnapshot s, bool leftFree, bool rightFree)
        {
            // Nothing happens when fists are disabled or the combatant is unknown, so fist tracks
            // exist only for registered combatants.
            if (!m_Combat.fists || !m_Combatants.ContainsKey(id)) return;
            PushFist(id, s, Hand.Left, leftFree && s.Has(PoseFlags.LeftTracked) && s.Has(PoseFlags.LeftTrusted) && !s.Has(PoseFlags.LeftHolding));
            PushFist(id, s, Hand.Right, rightFree && s.Has(PoseFlags.RightTracked) && s.Has(PoseFlags.RightTrusted) && !s.Has(PoseFlags.RightHolding));
        }

        /// <summary>
        /// Adds one knuckle sample for a free hand clenched at least to fistMinGrip, and creates
        /// the hand's fist track on first use. An open or occupied hand adds nothing, and the gap
        /// that follows is swept only if it stays within maxSampleGap.
        /// </summary>
        void PushFist(int id, in PoseSnapshot s, Hand hand, bool free)
        {
            if (!free || s.Grip(hand) < m_Combat.fistMinGrip) return;
            int sid = FistId(id, hand);
            if (!m_Swords.TryGetValue(sid, out var track))
            {
                track = new SwordTrack(sid, id, ItemKind.Fist, m_Fist);
                m_Swords.Add(sid, track); m_SwordList.Add(track);
            }
            // A synthetic blade at the knuckles, aimed with the hand. It is trusted and held, in the hand it belongs to.
            Quaternion r = s.HandRot(hand);
            track.history.Add(new BladeSample
            {
                time = s.time, lifeId = s.lifeId,
                position = s.HandPos(hand) + r * new Vector3(hand == Hand.Left ? -0.01f : 0.01f, 0.007f, 0f),
                rotation = r,
                flags = (BladeFlags)((byte)(BladeFlags.Trusted | BladeFlags.Held)
                                     | (hand == Hand.Left ? (byte)BladeFlags.HeldLeft : 0)),
            });
        }

        /// <summary>Latest known upper-arm strength per hand for a combatant. It scales the energy of a strike.</summary>
        public void SetArmStrength(int id, float left, float right)
        {
            // Unknown ids are ignored. The clamp keeps a strike's energy scale at 0.05 or more,
            // even for the weakest arm.
            if (!m_Combatants.TryGetValue(id, out var c)) return;
            c.strengthLeft = Mathf.Clamp(left, 0.05f, 1f);
            c.strengthRight = Mathf.Clamp(right, 0.05f, 1f);
        }

        /// <summary>How the owner held this blade at time t. The result is one hand, both hands, or the
        /// free hand on the blade (half-sword). Fists and shields always count as one hand.</summary>
        public GripKind GripAt(SwordTrack sword, Combatant owner, double t, out Hand holding)
        {
            holding = Hand.None;
            // Fist and shield tracks skip the two-hand checks. A fist's hand comes from its id;
            // shield ids give Hand.None unless they fall in the fist range.
            if (sword.IsFist || sword.IsShield) { holding = FistHand(sword.id); return GripKind.OneHand; }
            // A blade that cannot be sampled within 0.1 s of t, or that is not held, counts as
            // one-handed.
            if (!sword.history.Sample(t, 0.1f, out var blade) || !blade.Held) return GripKind.OneHand;
            holding = blade.HoldingHand;
            var free = holding == Hand.Left ? Hand.Right : Hand.Left;
            if (!owner.dismember.HandUsable(free)) return GripKind.OneHand;   // the free hand is gone
            if (!owner.body.Sample(t, 0.1f, out var pose)) return GripKind.OneHand;
            // The free hand must itself be gripping, according to the body snapshot at t.
            if (!pose.Has(free == Hand.Left ? PoseFlags.LeftHolding : PoseFlags.RightHolding)) return GripKind.OneHand;
            // another blade owned by the same combatant might be held in that hand at this time
            foreach (var s in m_SwordList)
            {
                // Fist tracks are ignored here, so a clenched empty hand does not rule out a
                // second grip on this blade.
                if (s == sword || s.ownerId != owner.id || s.IsFist) continue;
                if (s.history.Sample(t, 0.1f, out var bs) && bs.HoldingHand == free) return GripKind.OneHand;
            }
            var def = sword.def;
            // The free hand's position in the blade's local frame, where y runs along the blade
            // axis.
            Vector3 off = Quaternion.Inverse(blade.rotation) * (pose.HandPos(free) - blade.position);
            var planar = new Vector2(off.x, off.z);
            // A two-hand grip needs the free hand within gripDetectRadius of the axis, and between
            // 8 cm below the pommel and 8 cm past the tip.
            if (planar.magnitude > m_Combat.gripDetectRadius) return GripKind.OneHand;
            if (off.y < def.pommelY - 0.08f || off.y > def.TipY + 0.08f) return GripKind.OneHand;
            // For swords, a free hand more than 4 cm above the blade start is on the blade. With
            // bladeStartY 0.1, a hand at y 0.3 gives HalfSword and one at 0.05 gives TwoHand.
            // Other kinds never report HalfSword.
            return def.kind == ItemKind.Sword && off.y > def.bladeStartY + 0.04f ? GripKind.HalfSword : GripKind.TwoHand;
        }

        public IReadOnlyDictionary<int, Combatant> Combatants { get { return m_Combatants; } }
        public IReadOnlyDictionary<int, SwordTrack> Swords { get { return m_Swords; } }

        // --- lifecycle --------------------------------------------------

        public Combatant AddCombatant(int id, ushort lifeId)
        {
            // Registering an existing id keeps its buffers and trackers; only lifeId is updated
            // and the combatant revived. BeginLife is what clears state.
            if (!m_Combatants.TryGetValue(id, out var c))
            {
                c = new Combatant(id, m_Anatomy);
                m_Combatants.Add(id, c);
            }
            c.lifeId = lifeId; c.alive = true;
            return c;
        }

        public void RemoveCombatant(int id)
        {
            // The combatant's fist tracks are removed as well, and every remaining track forgets
            // its tracker and clash time for it. Non-fist tracks owned by this id stay registered,
            // but Advance skips them while their owner is missing.
            m_Combatants.Remove(id);
            RemoveSword(FistId(id, Hand.Left)); RemoveSword(FistId(id, Hand.Right));
            foreach (var s in m_SwordList) { s.trackers.Remove(id); s.lastClashByOwner.Remove(id); }
        }

        /// <summary>Dead combatants stop striking and stop being struck. They are not removed.</summary>
        public void SetAlive(int id, bool alive)
        {
            if (m_Combatants.TryGetValue(id, out var c)) c.alive = alive;
        }

        /// <summary>Knockdown state that is applied when this combatant's body is solved. The cached
        /// volumes are invalidated.</summary>
        public void SetKnock(int id, in KnockState state)
        {
            if (!m_Combatants.TryGetValue(id, out var c)) return;
            c.knock = state; c.InvalidateCache();
        }

        /// <summary>Dismemberment state that is used when this combatant's volumes are built. The cached
        /// volumes are invalidated.</summary>
        public void SetDismember(int id, in DismemberState state)
        {
            if (!m_Combatants.TryGetValue(id, out var c)) return;
            c.dismember = state; c.InvalidateCache();
        }

        /// <summary>Feed each arriving blade sample's lateness (local receipt − its own time) so that the
        /// combat delay can be sized. Lateness and jitter are smoothed.</summary>
        public void ObserveLateness(int swordId, double lateness)
        {
            if (!m_Swords.TryGetValue(swordId, out var s)) return;
            // Lateness is clamped to 0–2 s. Jitter is updated before lateness, against the old
            // average. With lateness 0.1 and a new value of 0.3, jitter moves 5% of the way toward
            // 0.2 and lateness becomes 0.11.
            float l = Mathf.Clamp((float)lateness, 0f, 2f);
            s.latenessJitter = Mathf.Lerp(s.latenessJitter, Mathf.Abs(l - s.lateness), 0.05f);
            s.lateness = Mathf.Lerp(s.lateness, l, 0.05f);
        }

        /// <summary>Combat delay needed to cover what we actually measure about arriving strokes.
        /// Every stroke counts, from friend or foe.</summary>
        public float EffectiveCombatDelay
        {
            get
            {
                float need = 0f;
                // The worst track sets the need: its lateness plus 2.5 times its jitter. Removed
                // tracks stop counting.
                foreach (var s in m_SwordList) need = Mathf.Max(need, s.lateness + 2.5f * s.latenessJitter);
                // Adds the block grace window and 20 ms, then clamps between combatDelay and
                // maxCombatDelay, and never below combatDelay. With lateness 0.1, jitter 0.02 and
                // grace 0.05, the need is 0.15 + 0.07 = 0.22 s before clamping.
                return Mathf.Clamp(need + m_Combat.blockGraceWindow + 0.02f,
                                   m_Combat.combatDelay, Mathf.Max(m_Combat.combatDelay, m_Combat.maxCombatDelay));
            }
        }

        /// <summary>New life: drop this combatant's state so nothing replays across the cut.</summary>
        public void BeginLife(int id, ushort lifeId)
        {
            // An unknown id is registered first, so BeginLife also works as the first call for a
            // combatant.
            if (!m_Combatants.TryGetValue(id, out var c)) c = AddCombatant(id, lifeId);
            c.lifeId = lifeId;
            c.alive = true;
            // Clearing the body buffer and the cache means the previous life's poses cannot be
            // sampled again.
            c.body.Clear(); c.InvalidateCache();
            c.stunStart = c.stunnedUntil = double.NegativeInfinity;
            c.dismember = default;                   // back to whole
            // The combatant's own tracks restart their streams. Every track's tracker and clash
            // time against this combatant are reset, so no half-built strike completes on the new
            // life.
            foreach (var s in m_SwordList)
            {
                if (s.ownerId == id) s.ResetStream();
                if (s.trackers.TryGetValue(id, out var t)) t.Reset();
                s.lastClashByOwner.Remove(id);
            }
        }

        public SwordTrack AddSword(int swordId, int ownerId,
                                   ItemKind kind = ItemKind.Sword, SwordDefinition def = null)
        {
            // Re-adding an id replaces the track outright and discards its history, trackers and
            // lateness. Without a definition, the configured sword is used.
            RemoveSword(swordId);
            var s = new SwordTrack(swordId, ownerId, kind, def != null ? def : m_Sword);
            m_Swords.Add(swordId, s); m_SwordList.Add(s);
            return s;
        }

        public void RemoveSword(int swordId)
        {
            if (m_Swords.TryGetValue(swordId, out var s)) { m_Swords.Remove(swordId); m_SwordList.Remove(s); }
        }

        public void PushPose(int id, in PoseSnapshot s)
        {
            // Snapshots from a life other than the registered one are dropped.
            if (!m_Combatants.TryGetValue(id, out var c) || s.lifeId != c.lifeId) return;
            c.body.Add(s);
            // The reported view delay is converted from milliseconds and capped at maxRewind. A
            // report of zero leaves the last value in place.
            if (s.viewDelayMs > 0)
                c.viewRewind = Mathf.Min(s.viewDelayMs / 1000f, m_Combat.maxRewind);
        }

        public void PushBlade(int swordId, in BladeSample s)
        {
            // Unknown sword ids are ignored. No life filtering happens here; ProcessSegment checks
            // the life of each segment.
            if (m_Swords.TryGetValue(swordId, out var sw)) sw.history.Add(s);
        }

        public bool TrySamplePose(int id, double t, out PoseSnapshot s)
        {
            s = default;
            return m_Combatants.TryGetValue(id, out var c) && c.body.Sample(t, 0.1f, out s);
        }

        public bool IsAlive(int id)
        {
            return m_Combatants.TryGetValue(id, out var c) && c.alive;
        }

        // --- advance ----------------------------------------------------

        /// <summary>
        /// Sweeps every sword over its samples that are now older than the combat delay.
        /// </summary>
        public void Advance(double now)
        {
            // The output lists hold only this call's results.
            Hits.Clear();
            Clashes.Clear();
            DebugSweeps.Clear();
            // Bodies may have changed since the last call.
            foreach (var c in m_Combatants.Values) c.InvalidateCache();

            // settle is the newest sample time that may be judged: now minus the delay measured
            // over all tracks.
            var settle = now - EffectiveCombatDelay;
            for (int s = 0; s < m_SwordList.Count; s++)
            {
                var sword = m_SwordList[s];
                // Non-striking items and tracks whose owner is unregistered are never swept, but
                // their histories are still pruned below.
                if (!sword.Strikes || !m_Combatants.TryGetValue(sword.ownerId, out var owner)) continue;
                // Resumes just past the last consumed sample, so each pair of consecutive settled
                // samples becomes one segment swept once.
                for (int i = sword.history.FirstIndexAfter(sword.processedUntil); i < sword.history.Count; i++)
                {
                    var cur = sword.history[i];
                    // Stops at the first sample newer than settle. That sample and any later ones
                    // wait for a later call.
                    if (cur.time > settle) break;
                    if (sword.hasPrev) ProcessSegment(sword, owner, sword.prev, cur);
                    sword.prev = cur; sword.hasPrev = true; sword.processedUntil = cur.time;
                }
                // If the stream stalled, the trackers still advance up to the settled time.
                var t = sword.processedUntil;
                // A track that has never been swept, or that lags settle by more than 0.30 s,
                // moves its trackers to settle. Otherwise they move only to its last swept sample.
                if (double.IsNegativeInfinity(t) || settle - t > k_StallTime) t = settle;
                AdvanceTrackers(sword, owner, t);
            }

            // Drop what no longer matters.
            var margin = now - m_Net.historySeconds;
            // Pruning happens after sweeping, so this call's segments could still use the older
            // samples.
            foreach (var c in m_Combatants.Values) c.body.Prune(margin);
            foreach (var s in m_SwordList) s.history.Prune(margin);
        }

        /// <summary>Default rewind for judging a swing, used when the swinger reports no view delay.</summary>
        float Rewind { get { return Mathf.Clamp(m_Combat.attackerViewRewind, 0f, m_Combat.maxRewind); } }

        /// <summary>Rewind for a swing by this attacker. It is the attacker's own reported view delay
        /// when there is one.</summary>
        float RewindFor(Combatant attacker)
            { return attacker.viewRewind > 0f ? attacker.viewRewind : Rewind; }

        // --- segment processing ----------------------------------------

        void ProcessSegment(SwordTrack sword, Combatant owner, in BladeSample a, in BladeSample b)
        {
            // Sweeps one blade segment from sample a to sample b. It rejects unusable segments,
            // gathers nearby targets and blocking items, and splits the motion into substeps that
            // test clashes and body contact. Then it advances all trackers to b.time.
            double dt = b.time - a.time;
            // Gaps too long to interpolate are skipped. They are not swept.
            if (dt <= 1e-5 || dt > m_Combat.maxSampleGap) return;
            // A teleport, or a sample from another life, breaks the sweep.
            if (b.Teleported || a.lifeId != owner.lifeId || b.lifeId != owner.lifeId) return;
            if (!owner.alive) return;

            // A strike needs both samples held in a usable hand and trusted, or both thrown while
            // not held, and the stroke must end after any parry stun. A segment that cannot strike
            // is still swept, so the trackers see the contact, and held blades still test clashes.
            bool held = a.Held && b.Held && owner.dismember.HandUsable(b.HoldingHand);
            bool thrown = !held && a.Thrown && b.Thrown;
            bool canStrike = (held && a.Trusted && b.Trusted || thrown) && b.time >= owner.stunnedUntil;

            var def = sword.def;
            Vector3 posA = a.position, posB = b.position;
            Quaternion rotA = a.rotation, rotB = b.rotation;
            // Blade base and tip at both samples. Their mean is the segment centre, and the
            // farthest of the four points from it gives a bounding span for the broad phase.
            Vector3 A = BladeModel.Base(posA, rotA, def);
            Vector3 B = BladeModel.Tip(posA, rotA, def);
            Vector3 A2 = BladeModel.Base(posB, rotB, def);
            Vector3 B2 = BladeModel.Tip(posB, rotB, def);
            Vector3 center = (A + B + A2 + B2) * 0.25f;
            float bladeSpan = Mathf.Max(Mathf.Max(Vector3.Distance(center, A), Vector3.Distance(center, B)),
                                        Mathf.Max(Vector3.Distance(center, A2), Vector3.Distance(center, B2)));
            float bladeRadius = def.ContactRadius(m_Combat.edgeRadius);
            float endMargin = bladeRadius + m_Combat.separationMargin;

            // Victims are judged where the swinger saw them, rewound by the swinger's view delay.
            float sweepRewind = RewindFor(owner);
            m_TargetScratch.Clear();
            foreach (var t in m_Combatants.Values)
            {
                if (t.id == owner.id || !t.alive) continue;
                var vols = VolumesAt(t, b.time - sweepRewind, null);
                if (vols == null) continue;
                // Broad phase: at the rewound end time, the target's bounding sphere must come
                // within the blade span plus the contact margin plus 0.3 m of the segment centre.
                if (Vector3.Distance(vols.boundCenter, center) > vols.boundRadius + bladeSpan + endMargin + 0.3f) continue;
                m_TargetScratch.Add(t);
            }

            m_ClashScratch.Clear();
            // Only a held blade can clash; thrown items go straight to body contact.
            if (held)
            {
                foreach (var o in m_SwordList)
                {
                    if (o.ownerId == owner.id || !o.history.HasData || !o.CanBlock) continue;
                    // Fists clash with shields and nothing else.
                    if (sword.IsFist && !o.IsShield) continue;
                    if (!m_Combatants.TryGetValue(o.ownerId, out var oOwner) || !oOwner.alive) continue;
                    // This rough test uses the other item's latest sample, not a rewound one, with
                    // 1.5 m of slack. The exact timing is left to TestClash and TestShield.
                    var os = o.history.Latest;
                    Vector3 ob = o.IsShield ? ShieldModel.Center(os.position, os.rotation, m_Shield)
                                            : BladeModel.PointAt(os.position, os.rotation, o.def, 0.5f);
                    // Size of the other item: the shield radius, or the length of the blocking
                    // part of a blade.
                    float oh = o.IsShield ? m_Shield.radius : (o.def.TipY - o.def.blockStartY);
                    if (Vector3.Distance(ob, center) > bladeSpan + endMargin + oh + 1.5f) continue;
                    m_ClashScratch.Add(o);
                }
            }

            // With nothing near, no substeps run. Advance still moves the trackers forward after
            // its loop.
            if (m_TargetScratch.Count == 0 && m_ClashScratch.Count == 0) return;

            // The number of substeps follows how far the ends of the blade travel.
            int steps = Mathf.Clamp(
                Mathf.CeilToInt(Mathf.Max(Vector3.Distance(A, A2), Vector3.Distance(B, B2)) / Mathf.Max(0.002f, m_Combat.maxSubstepDistance)),
                1, m_Combat.maxSubsteps);
            // steps comes from whichever blade end moves farther. A tip travelling 0.25 m with a
            // maxSubstepDistance of 0.05 gives 5 substeps, with a minimum of 1 and a cap of
            // maxSubsteps. subDt is the duration of one substep.
            float subDt = (float)(dt / steps);
            int points = Mathf.Max(2, m_Combat.bladeSamplePoints);

            // Each substep interpolates position linearly and rotation spherically between the
            // samples. Velocities are finite differences over the substep, and comA is the centre
            // of mass at the substep's end pose.
            for (int step = 1; step <= steps; step++)
            {
                float u0 = (step - 1) / (float)steps, u1 = step / (float)steps;
                double t0 = a.time + dt * u0, t1 = a.time + dt * u1;
                var a0 = Vector3.Lerp(posA, posB, u0); var a1 = Vector3.Lerp(posA, posB, u1);
                var r0 = Quaternion.Slerp(rotA, rotB, u0); var r1 = Quaternion.Slerp(rotA, rotB, u1);
                Vector3 linVel = (a1 - a0) / subDt;
                Vector3 angVel = Geometry.AngularVelocity(r0, r1, subDt);
                Vector3 comA = BladeModel.Com(a1, r1, def);
                byte traceKind = 0;   // 0 miss, 1 body, 2 clash

                // Clashes with blades and shields over this substep.
                for (int i = 0; i < m_ClashScratch.Count; i++)
                {
                    var o = m_ClashScratch[i];
                    // Every candidate is tested in each substep, so one substep can register
                    // clashes with several items. Any clash marks the debug trace as 2.
                    bool hit = o.IsShield ? TestShield(sword, owner, o, a0, r0, t0, a1, r1, t1, sweepRewind, linVel, angVel, comA)
                                          : TestClash(sword, owner, o, a0, r0, t0, a1, r1, t1, sweepRewind, linVel, angVel, comA);
                    if (hit) traceKind = 2;
                }

                for (int i = 0; i < m_TargetScratch.Count; i++)
                {
                    var target = m_TargetScratch[i];
                    // Target volumes at the rewound start and end of the substep. The start time
                    // equals the previous substep's end, so it is usually a cache hit, and passing
                    // vA as the slot to keep stops the end solve from overwriting it.
                    var vA = VolumesAt(target, t0 - sweepRewind, null);
                    var vB = VolumesAt(target, t1 - sweepRewind, vA);
                    // If either pose is unavailable, for example outside the buffer or from
                    // another life, the target is skipped for this substep.
                    if (vA == null || vB == null) continue;
                    var tracker = GetTracker(sword, target.id);

                    // Pending strikes that completed by t1 are resolved before new contact is
                    // observed.
                    if (tracker.Advance(t1, out var pending)) Resolve(sword, owner, target.id, pending);

                    double lastClash;
                    // With no clash against this target's owner yet, the time reads as negative
                    // infinity.
                    lastClash = sword.lastClashByOwner.TryGetValue(target.id, out lastClash) ? lastClash : double.NegativeInfinity;
                    // A body touch marks the trace as 1 unless a clash already marked it 2.
                    if (SweepTarget(def, tracker, a0, r0, a1, r1, linVel, angVel, comA, vA, vB, t1, subDt, points, canStrike, held, lastClash))
                        traceKind = traceKind == 0 ? (byte)1 : traceKind;
                }

                if (RecordDebug)
                    DebugSweeps.Add(new DebugSweep { bladeBase = BladeModel.Base(a1, r1, def), bladeTip = BladeModel.Tip(a1, r1, def), kind = traceKind });
            }

            // Trackers for targets that were not near this segment also move to b.time.
            AdvanceTrackers(sword, owner, b.time);
        }

        /// <summary>
        /// Sweeps sample points along the blade from the start to the end of a substep against the
        /// target's volumes, and feeds entries and inside points to the tracker. Returns whether the
        /// blade came near or touched the target.
        /// </summary>
        bool SweepTarget(SwordDefinition d, StrikeTracker tracker,
                         Vector3 posA, Quaternion rotA, Vector3 posB, Quaternion rotB,
                         Vector3 linVel, Vector3 angVel, Vector3 comB,
                         BodyVolumes volsA, BodyVolumes volsB,
                         double tb, float subDt, int points, bool canStrike, bool held, double lastClash)
        {
            // Contact radius from the definition. nearMargin adds the separation margin for the
            // looser near test.
            float radius = d.ContactRadius(m_Combat.edgeRadius);
            float nearMargin = radius + m_Combat.separationMargin;
            bool near = false;
            int inside = 0;
            m_Entries.Clear();
            // The pommel joins the walk as one more point while the sword is held and the pommel sits
            // clearly below the blade.
            bool pommelActive = m_Combat.pommelStrikes && held && d.kind != ItemKind.Fist && d.pommelY < d.bladeStartY - 0.06f;
            float bladeContactRadius = radius;
            // When the pommel is active, one extra walk index equal to points stands for the
            // pommel. It uses blade fraction -1 and a radius of at least pommelRadius.
            int walkPoints = points + (pommelActive ? 1 : 0);
            for (int pi = 0; pi < walkPoints; pi++)
            {
                bool pommelPoint = pi == points;
                // Blade fractions run evenly from 0 to 1: with 5 points they are 0, 0.25, 0.5,
                // 0.75 and 1.
                float f = pommelPoint ? -1f : pi / (float)(points - 1);
                radius = pommelPoint ? Mathf.Max(bladeContactRadius, m_Combat.pommelRadius) : bladeContactRadius;
                Vector3 pA = pommelPoint ? posA + rotA * new Vector3(0f, d.pommelY, 0f) : BladeModel.PointAt(posA, rotA, d, f);
                Vector3 pB = pommelPoint ? posB + rotB * new Vector3(0f, d.pommelY, 0f) : BladeModel.PointAt(posB, rotB, d, f);

                Vector3 moveVec = pB - pA;
                float moveDist = moveVec.magnitude;
                // A point that did not move gets a zero direction and skips the swept test, but
                // its end position is still checked for depth.
                Vector3 sweepDir = moveDist > 1e-6f ? moveVec / moveDist : Vector3.zero;

                var regions = volsB.regions;
                var active = volsB.regionActive;
                for (int k = 0; k < regions.Length; k++)
                {
                    // Inactive regions are skipped entirely.
                    if (!active[k]) continue;
                    ref var shape = ref regions[k];
                    // Cheap reject: the end point must lie within the region's bounding radius
                    // plus this point's travel plus nearMargin.
                    if ((pB - shape.center).sqrMagnitude > Sqr(shape.boundRadius + moveDist + nearMargin)) continue;

                    // Depth is taken at the substep's end point. A depth down to -nearMargin
                    // counts as near, and down to -radius records an inside point.
                    float depth = shape.Depth(pB);
                    if (depth >= -nearMargin) near = true;
                    // Each inside point is stored with its region and volume. Once the scratch
                    // arrays are full, further points are dropped.
                    if (depth >= -radius && inside < m_InsidePts.Length)
                    {
                        m_InsidePts[inside] = pB;
                        m_InsideRegions[inside] = m_Anatomy.volumes[k].region;
                        m_InsideVolumes[inside] = k;
                        inside++;
                    }

                    // Swept-sphere cast from the start point to the end point. s is the distance
                    // along the move, and the contact lies on the surface, one radius back along
                    // the normal from the sphere centre.
                    if (moveDist > 1e-6f && shape.Raycast(pA, sweepDir, moveDist, radius, out float s, out Vector3 normal))
                    {
                        near = true;
                        Vector3 point = pA + sweepDir * s - normal * radius;
                        // Contact time is interpolated within the substep. An s of a quarter of
                        // moveDist gives tb - 0.75 subDt.
                        var contact = BuildContact(d, k, f, point, normal, tb - subDt * (1f - s / moveDist), rotB,
                                                   linVel, angVel, comB, volsA, volsB, subDt, out float score);
                        // Only the best-scoring entry per volume is kept, across all blade points.
                        int existing = m_Entries.FindIndex(e => e.volume == k);
                        var entry = new EntryCandidate
                        {
                            volume = k, contact = contact, score = score,
                            severable = LimbChains.ChainOf(m_Anatomy.volumes[k].bone) != LimbChain.None,
                        };
                        if (existing < 0) m_Entries.Add(entry);
                        else if (score > m_Entries[existing].score) m_Entries[existing] = entry;
                    }
                }
            }

            // All entries, the inside points and the near flag for this substep go to the tracker
            // in one call, stamped with the substep's end time.
            tracker.Observe(tb, near, m_Entries, volsB, canStrike, held, m_InsidePts, m_InsideRegions, m_InsideVolumes, inside, lastClash);
            return near;
        }

        ContactInfo BuildContact(SwordDefinition d, int vol, float bladeFrac, Vector3 point, Vector3 normal, double time,
                                 Quaternion rot, Vector3 linVel, Vector3 angVel, Vector3 com,
                                 BodyVolumes volsA, BodyVolumes volsB, float subDt, out float score)
        {
            // Turns a surface hit into ContactInfo, using the volume's pose at the start of the
            // substep (volsA) and at its end (volsB).
            var def = m_Anatomy.volumes[vol];
            var before = volsA.regions[vol];
            var after = volsB.regions[vol];
            // The bone's rotation and origin are recovered by removing the volume's configured
            // euler offset and centre offset from its world pose.
            Quaternion boneRot = after.rotation * Quaternion.Inverse(Quaternion.Euler(def.shape.euler));
            Vector3 boneOrigin = after.center - boneRot * def.shape.center;
            // Where the struck surface point sat at the start of the substep gives the body's own velocity there.
            Vector3 prevPoint = before.TransformPoint(after.InverseTransformPoint(point));
            // The hit point, taken into the volume's end frame and back out through its start
            // frame, is the same body point one substep earlier. The difference divided by subDt
            // is the body's velocity there.
            Vector3 bodyVel = (point - prevPoint) / subDt;
            // Blade point velocity is the linear velocity plus the angular term about the blade's
            // centre of mass.
            Vector3 bladeVel = linVel + Vector3.Cross(angVel, point - com);
            Vector3 rel = bladeVel - bodyVel;
            float speed = rel.magnitude;
            // Effective mass is taken along the relative velocity, or along the inward normal when
            // the relative speed is near zero.
            var contact = new ContactInfo
            {
                time = time, point = point, normal = normal, volumeIndex = vol,
                region = def.region, damageScale = def.damageScale, bladeFraction = bladeFrac,
                bladeAxis = rot * Vector3.up, edgeDir = rot * Vector3.right, flatNormal = rot * Vector3.forward,
                bladeVelocity = bladeVel, relativeVelocity = rel,
                effectiveMass = BladeModel.EffectiveMass(rot, com, point, speed > 1e-5f ? rel / speed : -normal, d),
                volume = after, bone = def.bone, boneRotation = boneRot,
                boneLocalPoint = Quaternion.Inverse(boneRot) * (point - boneOrigin),
                boneLength = m_Avatar.BoneLength(def.bone),
            };
            // square is the cosine between the relative velocity and the inward normal, floored at
            // 0. The score is kinetic energy weighted from 0.25 when glancing to 1.25 when square:
            // mass 1 and speed 4 give 2 or 10. The region's slash multiplier and the damage scale,
            // which is at least 0.01, then multiply it.
            float square = speed > 1e-5f ? Mathf.Max(0f, Vector3.Dot(rel / speed, -normal)) : 0f;
            score = 0.5f * contact.effectiveMass * speed * speed * (0.25f + square)
                  * m_Anatomy.Region(def.region).slashMultiplier * Mathf.Max(0.01f, def.damageScale);
            return contact;
        }

        // --- clashes ----------------------------------------------------

        bool TestClash(SwordTrack sword, Combatant owner, SwordTrack other,
                       Vector3 posA, Quaternion rotA, double ta, Vector3 posB, Quaternion rotB, double tb,
                       float rewind, Vector3 linVel, Vector3 angVel, Vector3 comB)
        {
            // Tests a striking blade against a defending blade over one substep, with the defender
            // looked up at rewound times. A dead or missing defender blocks nothing.
            if (!m_Combatants.TryGetValue(other.ownerId, out var defender) || !defender.alive) return false;
            var mine = sword.def;
            var theirs = other.def;
            Vector3 baseB = BladeModel.BlockBase(posB, rotB, mine);
            Vector3 tipB = BladeModel.Tip(posB, rotB, mine);
            // Blades collide when their blocking segments come within both half widths plus
            // blockContactMargin. from is the substep end rewound, and until reaches past the
            // substep end by the grace window.
            float reach = mine.BladeHalfWidth + theirs.BladeHalfWidth + m_Combat.blockContactMargin;
            double from = tb - rewind;
            double until = tb + m_Combat.blockGraceWindow;

            // Crossing over the substep, against the defending blade at the matching rewound times.
            if (other.history.TrySampleStrict(ta - rewind, out var oa) && other.history.TrySampleStrict(from, out var ob)
                && oa.lifeId == defender.lifeId && ob.lifeId == defender.lifeId
                && (!m_Combat.requireHeldToBlock || oa.Held && ob.Held && defender.dismember.HandUsable(ob.HoldingHand)))
            {
                // First pass: both blades move over the substep, the defender's at the rewound
                // start and end times, and the crossing allows 3 cm more than reach. It needs
                // strict samples from the defender's current life at both times and, when
                // configured, a held blade in a usable hand.
                if (Geometry.SegmentsCrossed(BladeModel.BlockBase(posA, rotA, mine), BladeModel.Tip(posA, rotA, mine),
                        BladeModel.BlockBase(oa.position, oa.rotation, theirs), BladeModel.Tip(oa.position, oa.rotation, theirs),
                        baseB, tipB,
                        BladeModel.BlockBase(ob.position, ob.rotation, theirs), BladeModel.Tip(ob.position, ob.rotation, theirs),
                        reach + 0.03f, out _, out var point, out var normal))
                {
                    // Defender velocity is measured at the rewound end time. The attacker's
                    // velocity comes from the substep motion at the crossing point.
                    var vD = BladePointVelocity(other, from, point, out _);
                    RegisterClash(sword, owner, other, defender, tb, point, normal, linVel + Vector3.Cross(angVel, point - comB), vD);
                    return true;
                }
            }

            // Grace window: the defending blade may arrive slightly after the stroke.
            for (double q = from; q <= until + 1e-9; q += k_ClashStep)
            {
                // Second pass: the defender is sampled every 1/90 s from the rewound end time to
                // the grace limit, against the attacker's end pose only. With a rewind of 0.1 and
                // a grace of 0.05, that is 14 samples.
                if (!other.history.TrySampleStrict(q, out var os) || os.lifeId != defender.lifeId) continue;
                if (m_Combat.requireHeldToBlock && !(os.Held && defender.dismember.HandUsable(os.HoldingHand))) continue;
                Vector3 oBase = BladeModel.BlockBase(os.position, os.rotation, theirs);
                Vector3 oTip = BladeModel.Tip(os.position, os.rotation, theirs);
                float dist = Geometry.SegmentSegment(baseB, tipB, oBase, oTip, out var onMine, out var onTheirs);
                if (dist > reach) continue;
                // The first sample is accepted at any speed. Later samples are rejected when the
                // defender's blade midpoint moves faster than blockGraceMaxBladeSpeed, and
                // accepted when that speed cannot be measured.
                bool atStart = q <= from + 1e-9;
                var vD = BladePointVelocity(other, q, onTheirs, out bool ok);
                // Past the rewound instant, a blade that is still swinging fast was not held as a guard.
                if (!atStart && ok
                    && BladePointVelocity(other, q, BladeModel.PointAt(os.position, os.rotation, theirs, 0.5f), out _).magnitude > m_Combat.blockGraceMaxBladeSpeed)
                    continue;
                // The normal runs from the attacker's closest point to the defender's. When the
                // segments touch, the cross product of the two blade directions is used instead.
                Vector3 normal = dist > 1e-5f ? (onTheirs - onMine) / dist : Vector3.Cross(tipB - baseB, oTip - oBase).normalized;
                RegisterClash(sword, owner, other, defender, tb, (onMine + onTheirs) * 0.5f, normal,
                              linVel + Vector3.Cross(angVel, onMine - comB), vD);
                // Returns at the first sample that qualifies.
                return true;
            }
            return false;
        }

        bool TestShield(SwordTrack sword, Combatant owner, SwordTrack shield,
                        Vector3 posA, Quaternion rotA, double ta, Vector3 posB, Quaternion rotB, double tb,
                        float rewind, Vector3 linVel, Vector3 angVel, Vector3 comB)
        {
            // Runs the same two passes as TestClash against the configured shield disc. Here reach
            // counts only the blade's half width.
            if (!m_Combatants.TryGetValue(shield.ownerId, out var holder) || !holder.alive) return false;
            var mine = sword.def;
            var sh = m_Shield;
            float reach = mine.BladeHalfWidth + m_Combat.blockContactMargin;
            // Unlike TestClash, this uses the full blade from its base rather than the blocking
            // segment.
            Vector3 baseB = BladeModel.Base(posB, rotB, mine);
            Vector3 tipB = BladeModel.Tip(posB, rotB, mine);
            double from = tb - rewind;
            double until = tb + m_Combat.blockGraceWindow;

            if (shield.history.TrySampleStrict(ta - rewind, out var sa) && shield.history.TrySampleStrict(from, out var sb)
                && sa.lifeId == holder.lifeId && sb.lifeId == holder.lifeId && ShieldUsable(sb, holder))
            {
                // Crossing test of the moving blade against the shield's centre and face at the
                // two rewound times, with the shield radius widened by reach. The normal it
                // reports is passed on negated.
                if (ShieldModel.SegmentCrossed(BladeModel.Base(posA, rotA, mine), BladeModel.Tip(posA, rotA, mine), baseB, tipB,
                        ShieldModel.Center(sa.position, sa.rotation, sh), ShieldModel.Normal(sa.rotation),
                        ShieldModel.Center(sb.position, sb.rotation, sh), ShieldModel.Normal(sb.rotation),
                        sh.radius + reach, 12, out _, out var point, out var normal))
                {
                    var vD = ItemPointVelocity(shield, from, point, out _);
                    RegisterClash(sword, owner, shield, holder, tb, point, -normal, linVel + Vector3.Cross(angVel, point - comB), vD);
                    return true;
                }
            }

            for (double q = from; q <= until + 1e-9; q += k_ClashStep)
            {
                if (!shield.history.TrySampleStrict(q, out var ss) || ss.lifeId != holder.lifeId || !ShieldUsable(ss, holder)) continue;
                Vector3 center = ShieldModel.Center(ss.position, ss.rotation, sh);
                Vector3 face = ShieldModel.Normal(ss.rotation);
                float dist = ShieldModel.SegmentDistance(baseB, tipB, center, face, sh.radius, sh.HalfThickness, out var onBlade, out var onShield);
                if (dist > reach) continue;
                bool atStart = q <= from + 1e-9;
                var vD = ItemPointVelocity(shield, q, onShield, out bool ok);
                if (!atStart && ok && ItemPointVelocity(shield, q, center, out _).magnitude > m_Combat.blockGraceMaxBladeSpeed) continue;
                // Fallback normal when the blade touches the shield: the face direction on the
                // blade's side, negated so that it points from the blade into the shield.
                Vector3 normal = dist > 1e-5f ? (onShield - onBlade) / dist
                                              : -(Vector3.Dot(onBlade - center, face) >= 0f ? face : -face);
                RegisterClash(sword, owner, shield, holder, tb, (onBlade + onShield) * 0.5f, normal,
                              linVel + Vector3.Cross(angVel, onBlade - comB), vD);
                return true;
            }
            return false;
        }

        /// <summary>
        /// With requireHeldToBlock off, every sample can block. Otherwise the item must be held in
        /// a usable hand.
        /// </summary>
        bool ShieldUsable(in BladeSample s, Combatant holder)
        {
            return !m_Combat.requireHeldToBlock || s.Held && holder.dismember.HandUsable(s.HoldingHand);
        }

        Vector3 BladePointVelocity(SwordTrack s, double t, Vector3 point, out bool ok)
        {
            return ItemPointVelocity(s, t, point, out ok);
        }

        /// <summary>
        /// Velocity of a point on an item at time t, by central difference over ±1/90 s. If only
        /// one side exists, the sample at t replaces the missing one and the span halves. If
        /// neither side exists, ok is false and the result is zero.
        /// </summary>
        Vector3 ItemPointVelocity(SwordTrack s, double t, Vector3 point, out bool ok)
        {
            bool hasBefore = s.history.TrySampleStrict(t - k_ClashStep, out var before);
            bool hasAfter = s.history.TrySampleStrict(t + k_ClashStep, out var after);
            double span = 2.0 * k_ClashStep;
            if (!hasBefore && !hasAfter) { ok = false; return Vector3.zero; }
            if (!hasBefore) { s.history.TrySampleStrict(t, out before); span = k_ClashStep; }
            else if (!hasAfter) { s.history.TrySampleStrict(t, out after); span = k_ClashStep; }
            ok = true;
            float dt = (float)span;
            Vector3 lin = (after.position - before.position) / dt;
            Vector3 ang = Geometry.AngularVelocity(before.rotation, after.rotation, dt);
            Quaternion midRot = Quaternion.Slerp(before.rotation, after.rotation, 0.5f);
            Vector3 midPos = Vector3.Lerp(before.position, after.position, 0.5f);
            // The angular term is taken about the item's centre of mass at the midpoint pose.
            Vector3 com = s.IsShield ? ShieldModel.Com(midPos, midRot, m_Shield) : BladeModel.Com(midPos, midRot, s.def);
            return lin + Vector3.Cross(ang, point - com);
        }

        void RegisterClash(SwordTrack sword, Combatant owner, SwordTrack other, Combatant otherOwner, double t,
                           Vector3 point, Vector3 n, Vector3 vA, Vector3 vD)
        {
            // The per-owner clash time is recorded before the cooldown check, so a clash
            // suppressed by the cooldown still counts for blocking.
            sword.lastClashByOwner[other.ownerId] = t;
            // The pair key does not depend on order: the smaller id fills the high 32 bits and the
            // larger the low 32. Swords 3 and 7 give the same key either way.
            long key = sword.id < other.id ? ((long)sword.id << 32) | (uint)other.id
                                           : ((long)other.id << 32) | (uint)sword.id;
            // Within clashCooldown of the pair's last clash, nothing is reported and no stun is
            // applied.
            if (m_LastPairClash.TryGetValue(key, out var last) && t - last < m_Combat.clashCooldown) return;
            m_LastPairClash[key] = t;

            // A near-zero normal falls back to up, so the speed projections below stay defined.
            if (n.sqrMagnitude < 0.5f) n = Vector3.up;
            n.Normalize();
            // attackSpeed is the attacker's speed along the normal, and defendSpeed is the
            // defender's speed against it.
            float attackSpeed = Vector3.Dot(vA, n);
            float defendSpeed = Vector3.Dot(vD, -n);
            var clash = new ClashResult
            {
                swordA = sword.id, swordB = other.id, ownerA = owner.id, ownerB = other.ownerId,
                time = t, point = point, normal = n, shield = other.IsShield,
                speedA = vA.magnitude, speedB = vD.magnitude,
                parrierOwner = -1, stunnedOwner = -1,
            };
            float minSpeed = m_Combat.parryMinSpeed;
            float dominance = m_Combat.parryDominance;
            float victimMin = m_Combat.parryVictimMinSpeed;
            // A parry needs the parrier's speed to reach parryMinSpeed and parryDominance times
            // the other side's speed, counted as at least 0.5, and the other item must move at
            // parryVictimMinSpeed or faster. The defender is tested first. With a minimum of 2, a
            // dominance of 1.5, an attacker at 1 and a defender at 3, the defender parries and the
            // attacker is stunned.
            if (defendSpeed >= minSpeed && defendSpeed >= dominance * Mathf.Max(attackSpeed, 0.5f) && clash.speedA >= victimMin)
            {
                clash.parry = true;
                clash.parrierOwner = otherOwner.id;
                clash.stunnedOwner = owner.id;
            }
            else if (attackSpeed >= minSpeed && attackSpeed >= dominance * Mathf.Max(defendSpeed, 0.5f) && clash.speedB >= victimMin)
            {
                clash.parry = true;
                clash.parrierOwner = owner.id;
                clash.stunnedOwner = otherOwner.id;
            }
            // The stunned combatant's window starts at the clash time and lasts parryStunDuration.
            if (clash.parry && m_Combatants.TryGetValue(clash.stunnedOwner, out var stunned))
            {
                stunned.stunStart = t;
                stunned.stunnedUntil = t + m_Combat.parryStunDuration;
            }
            Clashes.Add(clash);
        }

        // --- strikes ----------------------------------------------------

        void AdvanceTrackers(SwordTrack sword, Combatant owner, double t)
        {
            // Resolves each strike that a tracker of this sword reports complete by time t.
            foreach (var kv in sword.trackers)
            {
                if (kv.Value.Advance(t, out var pending)) Resolve(sword, owner, kv.Key, pending);
            }
        }

        /// <summary>
        /// Turns a finished strike into a HitResult. The weapon profile is adjusted for grip and
        /// arm strength, and damage is evaluated for the primary contact. A missed sever may come
        /// from another limb the stroke crossed, and block and stun checks may void the hit. Voided
        /// hits are still added, after DamageModel.Nullify.
        /// </summary>
        void Resolve(SwordTrack sword, Combatant owner, int targetId, in PendingStrike ps)
        {
            if (!m_Combatants.TryGetValue(targetId, out var victim) || !victim.alive) return;
            var profile = sword.def != null ? sword.def.Profile : WeaponProfile.Sword;
            // The grip is judged at the time of the primary contact.
            var grip = GripAt(sword, owner, ps.primary.time, out var hand);
            float strength = hand == Hand.Right ? owner.strengthRight
                           : hand == Hand.Left ? owner.strengthLeft : 1f;
            // Any two-hand or half-sword grip uses twoHandMassScale and at least the average
            // strength of both arms. Strengths of 0.4 and 1 give 0.7, even when the holding arm is
            // the weaker one.
            if (grip != GripKind.OneHand)
            {
                profile.heldMassScale = m_Combat.twoHandMassScale;
                strength = Mathf.Max(strength, 0.5f * (owner.strengthLeft + owner.strengthRight));
            }
            if (grip == GripKind.HalfSword)
            {
                profile.penetrationScale *= m_Combat.halfSwordPenetration;
                profile.slashScale *= m_Combat.halfSwordSlashScale;
            }
            // energyScale takes the final strength; with no holding hand it stays 1.
            profile.energyScale = strength;

            var hit = DamageModel.Evaluate(ps.primary, ps.pathDepth, ps.organs, ps.held, m_Anatomy, m_Combat, profile);
            hit.attackerId = owner.id;
            hit.victimId = targetId;
            hit.swordId = sword.id;
            hit.grip = grip;
            hit.unarmed = sword.IsFist;

            // A stroke that did not sever its primary volume may still sever a limb it passed through.
            if (!hit.severed && ps.limbs != null)
            {
                // Only the first limb that severs is used, skipping the primary volume and bones
                // already removed. Its sever details replace the hit's, it adds 60% of its damage,
                // and the higher bleed rate wins.
                for (int i = 0; i < ps.limbs.Length; i++)
                {
                    var limb = ps.limbs[i];
                    if (!limb.has || i == ps.primary.volumeIndex || victim.dismember.IsBoneRemoved(limb.contact.bone)) continue;
                    var limbHit = DamageModel.Evaluate(limb.contact, limb.depth, null, ps.held, m_Anatomy, m_Combat, profile);
                    if (!limbHit.severed) continue;
                    hit.severed = true;
                    hit.hanging = limbHit.hanging;
                    hit.severBone = limbHit.severBone;
                    hit.severT = limbHit.severT;
                    hit.severNormal = limbHit.severNormal;
                    hit.decapitated = limbHit.decapitated;
                    hit.instantKill |= limbHit.instantKill;
                    hit.damage += limbHit.damage * 0.6f;
                    if (limbHit.woundBleedRate > hit.woundBleedRate)
                    {
                        hit.woundBleedRate = limbHit.woundBleedRate;
                        hit.woundClotHalfLife = limbHit.woundClotHalfLife;
                    }
                    break;
                }
            }

            // The hit is blocked when the last clash against the victim, as recorded at the
            // strike's entry, falls between blockLookback before the hit and 1 ms after it.
            double lastClash = ps.lastClashAtEntry;
            if (lastClash >= hit.time - m_Combat.blockLookback && lastClash <= hit.time + 0.001) hit.blocked = true;
            // A hit timed inside the attacker's stun window is voided.
            if (hit.time >= owner.stunStart && hit.time <= owner.stunnedUntil) hit.voidedByStun = true;
            if (!hit.Counts) DamageModel.Nullify(ref hit);
            Hits.Add(hit);
        }

        StrikeTracker GetTracker(SwordTrack sword, int targetId)
        {
            // Trackers are created lazily, sized by the anatomy's organ and volume counts.
            if (!sword.trackers.TryGetValue(targetId, out var t))
            {
                t = new StrikeTracker(m_Combat, m_Anatomy.organVolumes.Length, m_Anatomy.volumes.Length);
                sword.trackers.Add(targetId, t);
            }
            return t;
        }

        // --- projectiles ------------------------------------------------

        /// <summary>Sweeps a projectile segment against bodies and shields, rewound by the shooter's view
        /// delay. Reports the nearest contact.</summary>
        public bool SweepProjectile(int shooterId, Vector3 a, Vector3 b, double t, float radius, Vector3 velocity, float mass, out ProjectileContact hit)
        {
            // Nearest-hit search along the segment from a to b. Bodies are checked first, then
            // shields, and each candidate is accepted only if nearer than the best so far. A
            // zero-length segment hits nothing.
            hit = default;
            Vector3 seg = b - a;
            float len = seg.magnitude;
            if (len < 1e-6f) return false;
            Vector3 dir = seg / len;
            // Targets are rewound by the shooter's view delay, or by the default rewind if the
            // shooter is unregistered.
            float rewind = m_Combatants.TryGetValue(shooterId, out var shooter) ? RewindFor(shooter) : Rewind;
            double when = t - rewind;
            float best = float.MaxValue;

            foreach (var c in m_Combatants.Values)
            {
                if (c.id == shooterId || !c.alive) continue;
                var vols = VolumesAt(c, when, null);
                if (vols == null) continue;
                // Broad phase: the segment's closest point to the body's bounding centre must lie
                // within the bound plus the projectile radius plus 5 cm.
                Vector3 off = Geometry.ClosestPointOnSegment(vols.boundCenter, a, b) - vols.boundCenter;
                if (off.magnitude > vols.boundRadius + radius + 0.05f) continue;
                for (int k = 0; k < vols.regions.Length; k++)
                {
                    // Each nearer region hit overwrites hit, so the last write is the nearest.
                    if (!vols.regionActive[k] || !vols.regions[k].Raycast(a, dir, len, radius, out float dist, out Vector3 normal) || dist >= best) continue;
                    best = dist;
                    var def = m_Anatomy.volumes[k];
                    var shape = vols.regions[k];
                    Quaternion boneRot = shape.rotation * Quaternion.Inverse(Quaternion.Euler(def.shape.euler));
                    Vector3 boneOrigin = shape.center - boneRot * def.shape.center;
                    Vector3 point = a + dir * dist - normal * radius;
                    // The body's own velocity at the struck point, from a pose one thirtieth of a second earlier.
                    Vector3 surfaceVel = Vector3.zero;
                    // Body velocity at the hit: the point is mapped through the same region one
                    // thirtieth of a second earlier, and the displacement is scaled by 30. Without
                    // that pose or region, the velocity stays zero.
                    var before = VolumesAt(c, when - 1.0 / 30.0, vols);
                    if (before != null && before.regionActive[k])
                        surfaceVel = (point - before.regions[k].TransformPoint(shape.InverseTransformPoint(point))) * 30f;
                    // A direction perpendicular to the flight serves as the edge. Up is used
                    // unless the flight is within about 18 degrees of vertical (|y| ≥ 0.95), in
                    // which case right is used.
                    Vector3 edge = Vector3.Cross(dir, Mathf.Abs(dir.y) < 0.95f ? Vector3.up : Vector3.right).normalized;
                    hit = new ProjectileContact
                    {
                        hitBody = true, victimId = c.id, distance = dist,
                        contact = new ContactInfo
                        {
                            time = t, point = point, normal = normal, volumeIndex = k,
                            region = def.region, damageScale = def.damageScale, bladeFraction = 1f,
                            bladeAxis = dir, edgeDir = edge, flatNormal = Vector3.Cross(dir, edge),
                            bladeVelocity = velocity, relativeVelocity = velocity - surfaceVel, effectiveMass = mass,
                            volume = shape, bone = def.bone, boneRotation = boneRot,
                            boneLocalPoint = Quaternion.Inverse(boneRot) * (point - boneOrigin),
                            boneLength = m_Avatar.BoneLength(def.bone),
                        },
                    };
                    // The organs are copied into a new array rather than handing out the cached
                    // volumes' array.
                    var organs = new WorldShape[vols.organs.Length];
                    for (int i = 0; i < organs.Length; i++) organs[i] = vols.organs[i];
                    hit.organs = organs;
                }
            }

            foreach (var s in m_SwordList)
            {
                // Only shields owned by others can stop the projectile, and only when sampled
                // strictly at the rewound time from the holder's current life and usable.
                if (!s.IsShield || s.ownerId == shooterId || !s.history.HasData) continue;
                if (!m_Combatants.TryGetValue(s.ownerId, out var holder) || !holder.alive) continue;
                if (!s.history.TrySampleStrict(when, out var sample) || sample.lifeId != holder.lifeId || !ShieldUsable(sample, holder)) continue;
                Vector3 center = ShieldModel.Center(sample.position, sample.rotation, m_Shield);
                Vector3 face = ShieldModel.Normal(sample.rotation);
                // Ray–plane intersection with the shield face. A flight nearly parallel to the
                // face is ignored.
                float facing = Vector3.Dot(dir, face);
                if (Mathf.Abs(facing) < 0.0001f) continue;
                float along = Vector3.Dot(center - a, face) / facing;
                // The crossing may lie up to half the shield's thickness beyond either end of the
                // segment; the point is then clamped onto the segment.
                if (along < -m_Shield.HalfThickness || along > len + m_Shield.HalfThickness || along >= best) continue;
                float clamped = Mathf.Clamp(along, 0f, len);
                Vector3 point = a + dir * clamped;
                // The hit must fall within the shield radius plus the projectile radius of the
                // centre, measured in the face plane.
                if (Vector3.ProjectOnPlane(point - center, face).magnitude > m_Shield.radius + radius) continue;
                best = along;
                // The normal is the face side turned toward the incoming projectile.
                hit = new ProjectileContact
                {
                    hitShield = true, victimId = s.ownerId, shieldId = s.id, distance = clamped,
                    contact = new ContactInfo
                    {
                        time = t, point = point, normal = facing < 0f ? face : -face,
                        bladeAxis = dir, bladeVelocity = velocity,
                    },
                };
            }

            // True when a body or a shield was hit, in which case hit holds the nearest one.
            return hit.hitBody || hit.hitShield;
        }

        // --- body volumes -----------------------------------------------

        /// <summary>Body volumes of a combatant at time t. A recent solve is reused when it was made for
        /// the same time. The slot holding <paramref name="avoid"/> is not overwritten.</summary>
        BodyVolumes VolumesAt(Combatant c, double t, BodyVolumes avoid)
        {
            // An exact time match returns the stored solve. The cache holds only times requested
            // since the last invalidation.
            for (int i = 0; i < c.volCache.Length; i++)
                if (c.volTimes[i] == t) return c.volCache[i];
            // Without a pose within 0.1 s, or with a pose from an earlier life, the result is
            // null.
            if (!c.body.Sample(t, 0.1f, out var pose) || pose.lifeId != c.lifeId) return null;
            int slot = c.volNext;
            // If the next slot holds the solve to keep, the following slot is used instead, so the
            // caller's earlier result stays valid.
            if (ReferenceEquals(c.volCache[slot], avoid)) slot = (slot + 1) % c.volCache.Length;
            c.volNext = (slot + 1) % c.volCache.Length;
            // Solves the skeleton from the pose, applies knockdown at the pose's time, then builds
            // the volumes with the current dismemberment.
            BodySolver.Solve(pose, m_Avatar, c.skeleton);
            Knockdown.Apply(c.skeleton, c.knock, pose.time);
            c.volCache[slot].Build(c.skeleton, m_Anatomy, c.dismember, m_Avatar);
            // The slot is stamped with the requested time, not the pose's own time, so later
            // requests for the same t hit the cache.
            c.volTimes[slot] = t;
            return c.volCache[slot];
        }

        static float Sqr(float x) { return x * x; }
    }
}
