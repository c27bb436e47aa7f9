/*
 * Keeps one fighter in step between its owner, the server and the other peers. Each frame the
 * owner builds a PoseSnapshot from its pose source, sends it at most once per server tick through
 * SubmitPoseRpc, and turns grip changes into requests for supplies, pressure and grapples; the
 * server gets each accepted body back through ServerAcceptPose, which relays it to the non-owners,
 * who buffer it and sample it at render time. Callbacks on the life, health, dismemberment and
 * body-type variables update the avatar, the health bar and the rig. Every peer then solves the
 * skeleton and builds hit volumes from the displayed pose, and pins carried gore to the carrier's
 * hand. The static All list, filled on spawn and emptied on despawn, is what the foe search,
 * grapple targeting and item-hand checks scan.
 */
using System.Collections.Generic;
using UnityEngine;
using Unity.Netcode;
using Unity.Collections;
using AlsaTo.Accounts;
using AlsaTo.Body;
using AlsaTo.Combat;
using AlsaTo.Config;
using AlsaTo.Core;
using AlsaTo.Feedback;
using AlsaTo.Player;
using AlsaTo.UI;

namespace AlsaTo.Net
{
    // One fighter, on every machine.  The owner reads its body from its pose source and sends it
    // once a network tick; the server judges it (ServerCombat) and passes what it accepts on;
    // everyone else draws it a little in the past.  Life, health, limbs and knockdowns are the
    // server's word and arrive as variables; this class turns them into what each peer sees
    // and feels: the body, the corpse, the black screen, the respawn.
    [DefaultExecutionOrder(200)]
    public sealed class NetworkPlayer : NetworkBehaviour
    {
        /// <summary>
        /// Every spawned fighter on this peer. It is added to in OnNetworkSpawn and removed from in
        /// OnNetworkDespawn. NearestFoe and TryGrappleTarget skip null, unspawned and dead entries
        /// and entries with no displayed body.
        /// </summary>
        public static readonly List<NetworkPlayer> All = new List<NetworkPlayer>();

        /// <summary>The local human's own fighter, or null outside a room.</summary>
        public static NetworkPlayer Local { get; private set; }

        /// <summary>Kill rewards this client has been paid, and the last amount.</summary>
        public static int AwardCount { get; private set; }
        /// <summary>
        /// These are static, so they count across all fighters in the process. Only CoinsAwardedRpc
        /// in this class changes them, and they are not reset when Local is cleared.
        /// </summary>
        public static int LastAward { get; private set; }

        /// <summary>
        /// With Netcode's default permissions everyone reads these variables and only the server
        /// writes them. Peers react to IsBot only where it is read, because it has no change
        /// callback.
        /// </summary>
        public readonly NetworkVariable<bool> IsBot = new NetworkVariable<bool>();
        /// <summary>
        /// OnLifeChanged handles changes to this value. Its lifeId also gates relayed poses and is
        /// stamped into every snapshot the owner sends.
        /// </summary>
        public readonly NetworkVariable<PlayerLifeState> Life = new NetworkVariable<PlayerLifeState>();
        /// <summary>
        /// OnHealthChanged mirrors this value onto the avatar and the health bar. OwnerFeel and the
        /// grip-strength math also read it on the owner.
        /// </summary>
        public readonly NetworkVariable<HealthState> Health = new NetworkVariable<HealthState>();
        /// <summary>
        /// There is no change callback for this value. It is polled through Knocked and applied to
        /// the skeleton in Present each frame.
        /// </summary>
        public readonly NetworkVariable<KnockState> Knock = new NetworkVariable<KnockState>();
        /// <summary>
        /// OnDismemberChanged applies changes to the avatar and, for the local human, to hand
        /// usability. Present and TryGrappleTarget also read it.
        /// </summary>
        public readonly NetworkVariable<DismemberState> Dismember = new NetworkVariable<DismemberState>();
        /// <summary>
        /// A fixed 32-byte string, so long names are limited by what fits. Name converts it to a
        /// managed string on every read.
        /// </summary>
        public readonly NetworkVariable<FixedString32Bytes> DisplayName = new NetworkVariable<FixedString32Bytes>();
        /// <summary>0 male, 1 female.</summary>
        public readonly NetworkVariable<byte> Body = new NetworkVariable<byte>();

        /// <summary>
        /// Optional. Every use in this class checks it for null first.
        /// </summary>
        public AvatarView avatar;
        /// <summary>
        /// Shown only for fighters that are not the local human. Spawn, death and new life switch
        /// it on or off.
        /// </summary>
        [Tooltip("Floating bar over the head; hidden for the local human.")]
        public HealthBar healthBar;
        /// <summary>
        /// When this is left unset, Awake looks for a ScriptedPoseSource on the object. TakeControl
        /// adds one if a scripted source is needed and none exists.
        /// </summary>
        [Tooltip("The body's source for the training dummy and the smoke test.")]
        public ScriptedPoseSource scripted;

        public string Name => DisplayName.Value.ToString();
        public bool IsDead => Life.Value.dead;
        public bool IsLocalHuman => IsOwner && !IsBot.Value;
        /// <summary>
        /// Tested against NetClock.Now, so a knockdown can end without the variable changing.
        /// </summary>
        public bool Knocked => Knock.Value.ActiveAt(NetClock.Now);
        public int CombatId => (int)NetworkObjectId;
        /// <summary>Server: the slot the session placed this fighter in.</summary>
        public int ServerSlot { get; set; }

        /// <summary>Where the body comes from: the rig or a scripted source on the owner, null elsewhere.</summary>
        public IPoseSource Source { get; private set; }

        /// <summary>The body as this peer presents it: the owner's own, the server's last accepted, the
        /// others' interpolated at render time.</summary>
        public bool HasDisplayPose => m_HasDisplay;
        /// <summary>
        /// Returns a copy of the snapshot struct, so callers cannot change what this peer presents.
        /// </summary>
        public PoseSnapshot DisplayPose => m_Display;

        /// <summary>
        /// Filled from outside through AddItem and RemoveItem, and AddItem refuses duplicates.
        /// Loops that call into items while iterating use a copy made with ToArray.
        /// </summary>
        public readonly List<NetworkSword> Items = new List<NetworkSword>();
        /// <summary>
        /// This is the first item in the list whose LoadoutSlot matches, or null if there is none.
        /// </summary>
        public NetworkSword Primary => ItemIn(LoadoutSlot.Primary);
        public NetworkSword Secondary => ItemIn(LoadoutSlot.Secondary);

        /// <summary>The blade of the last confirmed hit on this body: the fling of what it cut off.</summary>
        public Vector3 LastHitBladeVelocity { get; set; }

        GameConfig m_Cfg;
        /// <summary>
        /// Holds up to 128 remote snapshots for interpolation. RelayPoseRpc also prunes it by age,
        /// and OnNewLife empties it.
        /// </summary>
        readonly SnapshotBuffer<PoseSnapshot> m_Remote = new SnapshotBuffer<PoseSnapshot>(128);
        readonly Skeleton m_Skeleton = new Skeleton();
        BodyVolumes m_Volumes;
        /// <summary>
        /// This stays false until Present first builds the volumes, so GetDisplayVolumes returns
        /// null before any body is shown.
        /// </summary>
        bool m_HasVolumes;
        BodyStateEstimator m_Estimator;
        PoseSnapshot m_Display;
        bool m_HasDisplay;
        /// <summary>
        /// Makes sure the "in view" log line is written once per fighter, on the first relayed
        /// pose.
        /// </summary>
        bool m_InView;
        /// <summary>
        /// Starting at -1 means the first valid tick always sends. BeginLife resets it so a new
        /// life sends at once.
        /// </summary>
        int m_LastSentTick = -1;
        LocalPlayerRig m_Rig;
        /// <summary>
        /// Holds the time each hand regained tracking, indexed 0 left and 1 right; -1 means it is
        /// not tracked now. HandFlags compares it against regainBlendTime.
        /// </summary>
        readonly float[] m_TrackedSince = { -1f, -1f };
        float m_ImpaledUntil;
        /// <summary>
        /// Holds the last speed scale given to the rig, so SetMoveSpeedScale is only called when
        /// the value changes.
        /// </summary>
        float m_MoveScale = 1f;

        // Held gore: what this owner carries, and on other peers what its hands pin down.
        readonly GoreCarry[] m_Carry = new GoreCarry[2];
        /// <summary>
        /// True while the hand on that side carries a gore piece. On the owner OwnerCarry and
        /// OwnerDrop set it; on other peers CarryRpc and DropRpc do.
        /// </summary>
        readonly bool[] m_Carrying = new bool[2];
        /// <summary>
        /// Only filled on non-owner peers, once PinCarried finds the piece. It is made kinematic
        /// while held, and ReleaseCarried restores it.
        /// </summary>
        readonly Rigidbody[] m_CarriedBody = new Rigidbody[2];

        // Grapples: the hands this fighter holds an opponent with, and who holds on to it.
        readonly bool[] m_Grappling = new bool[2];
        /// <summary>
        /// Holds whether each hand's grip was closed at the previous send, so OwnerHands can tell a
        /// closing edge from a hand that was already closed.
        /// </summary>
        readonly bool[] m_GripClosed = new bool[2];
        /// <summary>
        /// The earliest time each hand may send another PressRpc. It spaces presses at least 0.1 s
        /// apart.
        /// </summary>
        readonly float[] m_NextPress = new float[2];
        /// <summary>
        /// Records one hold on this fighter: who holds it, with which hand, on which weapon (0 for
        /// a wrist), and the held height along the blade.
        /// </summary>
        struct HeldBy { public ulong grabber; public Hand hand; public ulong weapon; public float localY; }
        readonly List<HeldBy> m_HeldBy = new List<HeldBy>();

        /// <summary>
        /// Left maps to 0; every other value maps to 1, including None and Main.
        /// </summary>
        static int Side(Hand h) => h == Hand.Left ? 0 : 1;

        /// <summary>
        /// Relies on GameConfig.Instance existing before this object wakes; the volumes and the
        /// estimator are built from its anatomy and avatar settings.
        /// </summary>
        void Awake()
        {
            m_Cfg = GameConfig.Instance;
            m_Volumes = new BodyVolumes(m_Cfg.anatomy);
            m_Estimator = new BodyStateEstimator(m_Cfg.avatar);
            if (scripted == null) scripted = GetComponent<ScriptedPoseSource>();
        }

        // ------------------------------------------------------------------ spawn

        public override void OnNetworkSpawn()
        {
            // Subscribes before the first manual OnHealthChanged and before any later changes
            // arrive. OnNetworkDespawn removes exactly the same four handlers.
            All.Add(this);
            Life.OnValueChanged += OnLifeChanged;
            Health.OnValueChanged += OnHealthChanged;
            Dismember.OnValueChanged += OnDismemberChanged;
            Body.OnValueChanged += OnBodyChanged;

            // Only the server's combat system tracks fighters. Clients never register with it.
            if (IsServer && ServerCombat.Instance != null) ServerCombat.Instance.RegisterPlayer(this);

            if (avatar != null)
            {
                avatar.ownerId = NetworkObjectId;
                avatar.lifeId = Life.Value.lifeId;
                // Any value other than the female code counts as male, the same rule OnBodyChanged
                // uses.
                avatar.SetBodyType(Body.Value == (byte)BodyType.Female ? BodyType.Female : BodyType.Male);
                avatar.SetOwnerView(IsLocalHuman, IsBot.Value);
            }
            // The local human never sees its own floating bar.
            if (healthBar != null) healthBar.gameObject.SetActive(!IsLocalHuman);
            // OnValueChanged only fires on later changes, so this call shows the health that was
            // already set at spawn.
            OnHealthChanged(default, Health.Value);

            // Control is taken before a late joiner's corpse is made. With a dead life, BeginLife
            // stops before posing the body, and OnDied then disables the controls and shows the
            // blackout.
            if (IsOwner) TakeControl();
            // A late joiner meets the dead as corpses.
            if (IsDead) OnDied(Life.Value);
        }

        /// <summary>
        /// Undoes the spawn: leaves All, unsubscribes, unregisters on the server, frees carried
        /// pieces, detaches from the rig and restores its speed, and clears Local if it pointed
        /// here.
        /// </summary>
        public override void OnNetworkDespawn()
        {
            All.Remove(this);
            Life.OnValueChanged -= OnLifeChanged;
            Health.OnValueChanged -= OnHealthChanged;
            Dismember.OnValueChanged -= OnDismemberChanged;
            Body.OnValueChanged -= OnBodyChanged;
            if (IsServer && ServerCombat.Instance != null) ServerCombat.Instance.UnregisterPlayer(this);
            for (int i = 0; i < 2; i++) ReleaseCarried(i);
            if (m_Rig != null)
            {
                m_Rig.RecallPressed -= OnRecallPressed;
                m_Rig.SuicideRequested -= OnSuicideRequested;
                m_Rig.RigJumped -= OnRigJumped;
                m_Rig.SetMoveSpeedScale(1f);
                m_Rig = null;
            }
            if (Local == this) Local = null;
            Source = null;
        }

        // The owner's source: the rig for a human with a headset, a scripted body for the dummy,
        // for the smoke test, and for a process that has no headset rig at all.
        void TakeControl()
        {
            // Local and the rig events are set up for any non-bot owner, even when the body comes
            // from a scripted source.
            var rig = LocalPlayerRig.Instance;
            if (!IsBot.Value)
            {
                Local = this;
                m_Rig = rig;
                if (m_Rig != null)
                {
                    m_Rig.RecallPressed += OnRecallPressed;
                    m_Rig.SuicideRequested += OnSuicideRequested;
                    m_Rig.RigJumped += OnRigJumped;
                }
            }
            // A scripted body is used for bots, for the smoke test, and for a human with no rig.
            // In the last case Local is still set, but m_Rig stays null, so the rig-only steps
            // elsewhere are skipped.
            if (IsBot.Value || SmokeTest.Active || rig == null)
            {
                if (scripted == null) scripted = gameObject.AddComponent<ScriptedPoseSource>();
                if (!IsBot.Value)
                {
                    // The smoke test sets up the scripted source itself. Otherwise a human without
                    // a rig just stands idle with no sword.
                    if (SmokeTest.Active) SmokeTest.ConfigureLocalSource(scripted);
                    else { scripted.mode = ScriptedPoseSource.Mode.Idle; scripted.holdSword = false; }
                }
                // The scripted body is given a way to aim at the closest living foe.
                scripted.targetProvider = NearestFoe;
                Source = scripted;
            }
            else Source = rig;
            // The body is placed at the spawn of whatever life is current when control is taken.
            BeginLife(Life.Value);
        }

        /// <summary>
        /// Compares squared head distances, so no square roots are taken. For example, foes 2 m and
        /// 3 m away compare as 4 and 9, and the first wins. It returns null when no living foe has
        /// a displayed pose.
        /// </summary>
        Vector3? NearestFoe()
        {
            NetworkPlayer best = null;
            float bestSqr = float.MaxValue;
            // Falls back to the object's own position until this fighter has a displayed pose.
            Vector3 me = HasDisplayPose ? m_Display.headPos : transform.position;
            foreach (var p in All)
            {
                if (p == this || p == null || !p.IsSpawned || p.IsDead || !p.HasDisplayPose) continue;
                float d = (p.m_Display.headPos - me).sqrMagnitude;
                if (d < bestSqr) { bestSqr = d; best = p; }
            }
            return best != null ? best.m_Display.headPos : (Vector3?)null;
        }

        // ------------------------------------------------------------------ life

        void OnLifeChanged(PlayerLifeState previous, PlayerLifeState current)
        {
            // Becoming dead triggers the death. A new life is either a revival or a change of
            // lifeId while alive, so a respawn that never showed the dead state still counts.
            if (current.dead && !previous.dead) OnDied(current);
            else if (!current.dead && (previous.dead || current.lifeId != previous.lifeId)) OnNewLife(current);
        }

        /// <summary>
        /// Runs on every peer. Corpse, bar and carried pieces are handled everywhere; items,
        /// dropped gore, controls and the blackout only on the owner.
        /// </summary>
        void OnDied(PlayerLifeState life)
        {
            // The log line is written only on clients.
            if (!IsServer) Debug.Log($"[AlsaTo] DEATH {Name}: {life.cause}, killed by {WoundText.Describe(life.wound)}");
            if (avatar != null)
            {
                avatar.SetDead(true);
                // A dedicated server marks the avatar dead but never simulates the ragdoll.
                if (!DedicatedServer.Active) avatar.BeginRagdoll(life.wound, Dismember.Value);
            }
            if (healthBar != null) healthBar.gameObject.SetActive(false);
            for (int i = 0; i < 2; i++) ReleaseCarried(i);
            if (!IsOwner) return;
            // Iterates a copy, so changes to Items made during the calls do not break the loop.
            foreach (var item in Items.ToArray())
                if (item != null) item.OwnerOnDeath();
            if (m_Rig != null && !IsBot.Value)
            {
                for (int i = 0; i < 2; i++) m_Rig.DropGore(i == 0 ? Hand.Left : Hand.Right);
                m_Rig.SetControlsEnabled(false);
                // The blackout shows the death line and the respawn time from the life state.
                if (m_Rig.blackout != null) m_Rig.blackout.Show(WoundText.DeathLine(life.wound), life.respawnTime);
            }
        }

        /// <summary>
        /// Runs on every peer when a new life begins. Stale poses, holds and grapples from the
        /// previous life are dropped before the owner respawns the body.
        /// </summary>
        void OnNewLife(PlayerLifeState life)
        {
            if (!IsServer) Debug.Log($"[AlsaTo] RESPAWN {Name} (life {life.lifeId})");
            m_Remote.Clear();
            // Other clients hide the body until fresh samples of the new life arrive. The owner
            // rebuilds its pose, and the server gets one from ServerAcceptPose.
            if (!IsOwner && !IsServer) m_HasDisplay = false;
            m_HeldBy.Clear();
            for (int i = 0; i < 2; i++) m_Grappling[i] = false;
            if (avatar != null)
            {
                avatar.lifeId = life.lifeId;
                avatar.SetDead(false);
            }
            if (healthBar != null) healthBar.gameObject.SetActive(!IsLocalHuman);
            if (IsOwner) BeginLife(life);
        }

        // Owner: stand at the spawn with the weapons holstered, controls on, the screen clear.
        void BeginLife(PlayerLifeState life)
        {
            // Only moves the scripted body when it is the active source. A rig source is moved
            // through TeleportTo below.
            if (scripted != null && ReferenceEquals(Source, scripted)) scripted.Place(life.spawnPos, life.spawnYaw);
            if (m_Rig != null && !IsBot.Value)
            {
                // The view goes where the body is, whichever source moves it.
                m_Rig.TeleportTo(life.spawnPos, life.spawnYaw);
                m_Rig.SetControlsEnabled(true);
                for (int i = 0; i < 2; i++) m_Rig.SetHandUsable(i == 0 ? Hand.Left : Hand.Right, true);
                if (m_Rig.blackout != null) m_Rig.blackout.Hide();
            }
            // Resetting the estimator stops body state from the old spot blending into the new
            // one.
            m_Estimator.Reset();
            m_LastSentTick = -1;
            // A dead life only clears state. No pose is built, so the corpse stays.
            if (life.dead) return;
            OwnerPose(0f);          // the body is at the spawn before anything holsters against it
            foreach (var item in Items.ToArray())
                if (item != null) item.OwnerReset();
        }

        // ------------------------------------------------------------------ the body

        void LateUpdate()
        {
            // Nothing runs before spawn or after despawn.
            if (!IsSpawned) return;
            if (IsOwner && Source != null)
            {
                OwnerPose(Time.deltaTime);
                OwnerSend();
                OwnerFeel();
            }
            else if (!IsServer && m_Remote.HasData
                     && m_Remote.Sample(NetClock.RenderTime, m_Cfg.net.maxExtrapolation, out PoseSnapshot s))
            {
                // Other clients show the body sampled at render time, which is a little in the
                // past. Sample may extrapolate up to maxExtrapolation past the newest sample. The
                // server's non-owned fighters get their display from ServerAcceptPose instead.
                m_Display = s;
                m_HasDisplay = true;
            }
            // Present and PinCarried run on every peer, whichever branch supplied the pose.
            Present();
            PinCarried();
        }

        // Owner: the body from the source, the way the lobby body is made.
        void OwnerPose(float dt)
        {
            // Keeps the previous display pose while the source has nothing valid.
            if (!Source.IsValid) return;
            Source.GetHead(out Vector3 headPos, out Quaternion headRot, out _);
            // HandPose runs before HandFlags, because it stamps m_TrackedSince, which decides
            // trust.
            Pose lp = HandPose(Hand.Left, headPos, headRot, out bool leftTracked);
            Pose rp = HandPose(Hand.Right, headPos, headRot, out bool rightTracked);
            m_Estimator.Update(dt, headPos, headRot, lp.position, leftTracked, rp.position, rightTracked, Source.FloorY);

            // The delay is sent in whole milliseconds, clamped into a ushort. For example, an
            // interpolation delay of 0.1 s is sent as 100.
            var snap = new PoseSnapshot
            {
                time = NetClock.Now,
                lifeId = Life.Value.lifeId,
                headPos = headPos, headRot = headRot,
                leftPos = lp.position, leftRot = lp.rotation,
                rightPos = rp.position, rightRot = rp.rotation,
                viewDelayMs = (ushort)Mathf.Clamp(Mathf.RoundToInt(NetClock.InterpolationDelay * 1000f), 0, ushort.MaxValue),
            };
            // Adds the estimator's body state to the snapshot before flags and finger inputs are
            // set.
            m_Estimator.WriteTo(ref snap);
            snap.flags = HandFlags(Hand.Left, leftTracked) | HandFlags(Hand.Right, rightTracked);
            Source.GetFingerInput(Hand.Left, out float lg, out float lt);
            Source.GetFingerInput(Hand.Right, out float rg, out float rt);
            // Grip and trigger values travel quantized to a byte each.
            snap.leftGrip = PoseSnapshot.Quantize01(lg);
            snap.leftTrigger = PoseSnapshot.Quantize01(lt);
            snap.rightGrip = PoseSnapshot.Quantize01(rg);
            snap.rightTrigger = PoseSnapshot.Quantize01(rt);
            m_Display = snap;
            m_HasDisplay = true;
        }

        /// <summary>
        /// An untracked hand is replaced by the estimator's rest pose beside the body.
        /// </summary>
        Pose HandPose(Hand hand, Vector3 headPos, Quaternion headRot, out bool tracked)
        {
            Source.GetHand(hand, out Vector3 pos, out Quaternion rot, out tracked);
            // A desktop session has no controllers: its hands are where the rig puts them.
            if (ReferenceEquals(Source, m_Rig) && !UnityEngine.XR.XRSettings.isDeviceActive) tracked = true;
            int i = Side(hand);
            if (!tracked)
            {
                m_TrackedSince[i] = -1f;
                return new Pose(m_Estimator.RestHandPosition(hand == Hand.Left, headPos, headRot), m_Estimator.RestHandRotation());
            }
            // The regain time is stamped only on the first tracked frame after a loss.
            if (m_TrackedSince[i] < 0f) m_TrackedSince[i] = Time.time;
            return new Pose(pos, rot);
        }

        /// <summary>
        /// An untracked hand gets no flags at all, so it is never trusted or holding.
        /// </summary>
        PoseFlags HandFlags(Hand hand, bool tracked)
        {
            bool left = hand == Hand.Left;
            PoseFlags f = 0;
            if (!tracked) return f;
            f |= left ? PoseFlags.LeftTracked : PoseFlags.RightTracked;
            // A hand that has just come back is not trusted until it has blended in.
            if (Time.time - m_TrackedSince[Side(hand)] >= m_Cfg.avatar.regainBlendTime)
                f |= left ? PoseFlags.LeftTrusted : PoseFlags.RightTrusted;
            // Holding is set for tracked hands only, whatever is in the hand.
            if (Holding(hand)) f |= left ? PoseFlags.LeftHolding : PoseFlags.RightHolding;
            return f;
        }

        // Owner: one body a network tick to the server.
        void OwnerSend()
        {
            // The dead send nothing: the next body belongs to the next life.
            if (!m_HasDisplay || IsDead || !NetClock.Valid) return;
            // Sends at most once per server tick. For example, at 90 frames a second and 30 ticks
            // a second, about one frame in three sends.
            int tick = NetworkManager.ServerTime.Tick;
            if (tick == m_LastSentTick) return;
            m_LastSentTick = tick;
            SubmitPoseRpc(m_Display);
            // Hand requests go out on the same tick as the pose, so the server judges them against
            // the body it has just received. Bots make no hand requests.
            if (!IsBot.Value) OwnerHands();
        }

        // Owner: what the empty hands ask of the server.  A closing hand at the belt takes a
        // bandage or a tourniquet, on an opponent's weapon or wrist takes hold of it; a closed hand
        // on a wound presses it (a held supply dresses or binds it); an opening hand stows what it
        // held or lets go.  The server decides whether any of it happened.
        void OwnerHands()
        {
            // A knocked-down fighter makes no hand requests. m_GripClosed is not updated
            // meanwhile, so a hand that closed during the knockdown does not count as closing
            // afterwards.
            if (Knocked) return;
            for (int i = 0; i < 2; i++)
            {
                Hand hand = i == 0 ? Hand.Left : Hand.Right;
                // Reads the quantized grip in the snapshot just sent, so it matches what the
                // server sees.
                bool closed = m_Display.Grip(hand) >= m_Cfg.combat.fistMinGrip;
                bool closing = closed && !m_GripClosed[i];
                // The grip state is stored before the skip checks below, so a hand that is busy or
                // unusable does not leave a stale edge behind.
                m_GripClosed[i] = closed;
                // Hands that are severed, unusable, holding an item or supporting one ask for
                // nothing.
                if (!Dismember.Value.HandUsable(hand) || ItemHand(hand)) continue;
                Vector3 at = m_Display.HandPos(hand);
                // While grappling, the only request is to let go when the grip opens.
                if (m_Grappling[i])
                {
                    if (!closed) GrappleEndRpc(hand);
                    continue;
                }
                // Opening a hand that holds a supply stows the supply.
                Supply held = Health.Value.SupplyIn(hand);
                if (held != Supply.None && !closed)
                {
                    StowSupplyRpc(hand);
                    continue;
                }
                // A closing empty hand tries, in order, the bandage pouch, the tourniquet pouch,
                // then a grapple, and sends only the first that is in reach.
                if (closing && held == Supply.None)
                {
                    AnatomyConfig a = m_Cfg.anatomy;
                    float reach = a.supplyReach;
                    if (Vector3.Distance(at, ServerCombat.PouchPosition(in m_Display, a.bandagePouch)) <= reach)
                    {
                        TakeSupplyRpc(hand, Supply.Bandage);
                        continue;
                    }
                    if (Vector3.Distance(at, ServerCombat.PouchPosition(in m_Display, a.tourniquetPouch)) <= reach)
                    {
                        TakeSupplyRpc(hand, Supply.Tourniquet);
                        continue;
                    }
                    if (TryGrappleTarget(at, out NetworkPlayer target, out ulong weapon, out Hand targetHand))
                    {
                        GrappleRpc(hand, target.NetworkObjectId, weapon, targetHand);
                        continue;
                    }
                }
                // && binds tighter than ||, so a closed hand presses an open wound near it, or,
                // when it holds a tourniquet, a wounded limb near it.
                if (closed && Time.time >= m_NextPress[i] && avatar != null
                    && (avatar.OpenWoundNear(at, m_Cfg.anatomy.bandageReach)
                        || held == Supply.Tourniquet && avatar.LimbWoundNear(at, m_Cfg.anatomy.bandageReach)))
                {
                    m_NextPress[i] = Time.time + 0.1f;
                    PressRpc(hand);
                }
            }
        }

        // Its own items, and a weapon it holds as borrower (pulled out of its body).
        bool ItemHand(Hand hand)
        {
            // Checks every fighter's items, because a weapon pulled out of this body may belong to
            // someone else while this fighter is its borrower.
            foreach (var p in All)
                foreach (var item in p.Items)
                    if (item != null && (p == this || item.Borrower.Value == NetworkObjectId)
                        && (item.OwnerHeldHand == hand || item.OwnerSupportHand == hand)) return true;
            return false;
        }

        // The nearest held weapon or wrist of another fighter within grappling reach of the hand.
        bool TryGrappleTarget(Vector3 at, out NetworkPlayer target, out ulong weapon, out Hand targetHand)
        {
            // Outputs are cleared first, so a false return leaves target null, weapon 0 and
            // targetHand None.
            target = null;
            weapon = 0UL;
            targetHand = Hand.None;
            // The best distance starts at grappleReach, so nothing farther away can ever win.
            float best = m_Cfg.combat.grappleReach;
            foreach (var p in All)
            {
                if (p == this || p == null || !p.IsSpawned || p.IsDead || !p.m_HasDisplay) continue;
                foreach (var item in p.Items)
                {
                    // Only held melee items and shields can be seized.
                    if (item == null || item.IsRanged || item.ViewHeldHand == Hand.None) continue;
                    Transform t = item.transform;
                    // A shield's distance is taken from its centre minus its radius, with 0.3 m
                    // when no shield config exists, so it can be negative. A blade's distance is
                    // taken to the nearest point on its pommel-to-tip segment.
                    float d = item.IsShield
                        ? Vector3.Distance(at, t.position) - (m_Cfg.shield != null ? m_Cfg.shield.radius : 0.3f)
                        : Vector3.Distance(at, Geometry.ClosestPointOnSegment(at,
                            t.TransformPoint(new Vector3(0f, item.Def.pommelY, 0f)), t.TransformPoint(new Vector3(0f, item.Def.TipY, 0f))));
                    if (d < best) { best = d; target = p; weapon = item.NetworkObjectId; targetHand = item.ViewHeldHand; }
                }
                // Wrists compete with weapons on the same distance scale; weapon 0 marks a wrist
                // hold.
                for (int i = 0; i < 2; i++)
                {
                    Hand h = i == 0 ? Hand.Left : Hand.Right;
                    float d = Vector3.Distance(at, p.m_Display.HandPos(h));
                    // The comparison is strict, so on a tie the earlier candidate wins. Within one
                    // fighter, items are checked before hands.
                    if (d < best && p.Dismember.Value.HandUsable(h)) { best = d; target = p; weapon = 0UL; targetHand = h; }
                }
            }
            return target != null;
        }

        // Owner: what the local human feels of the body - the vitals, a blade stuck in it, a hold on it.
        void OwnerFeel()
        {
            // Only the local human with a rig feels anything; bots and rigless owners skip this.
            if (m_Rig == null || IsBot.Value) return;
            HealthState h = Health.Value;
            // The health fraction falls back to 0 when maxHealth is 0, to avoid dividing by zero.
            // Breath shows as lost above 0.05.
            if (m_Rig.vitals != null)
                m_Rig.vitals.Set(h.maxHealth > 0f ? h.health / h.maxHealth : 0f, h.bleedRate, h.eyes, h.BreathLoss > 0.05f, Source);

            // Slowdowns do not stack: the strongest one applies. Being impaled lasts 0.25 s after
            // the last NotifyImpaled.
            float scale = 1f;
            if (Time.time < m_ImpaledUntil) scale = Mathf.Min(scale, m_Cfg.handling.impaledMoveScale);
            if (m_HeldBy.Count > 0) scale = Mathf.Min(scale, m_Cfg.combat.grappledMoveScale);
            if (scale != m_MoveScale)
            {
                m_MoveScale = scale;
                m_Rig.SetMoveSpeedScale(scale);
            }

            // Held by the weapon: the grabber's hand pulls on it.
            foreach (var hb in m_HeldBy)
            {
                // Wrist holds pull nothing here; only holds on a weapon do.
                if (hb.weapon == 0UL) continue;
                NetworkPlayer grabber = PlayerById(hb.grabber);
                NetworkSword weapon = SwordById(hb.weapon);
                // Each weapon hold drags the weapon toward the grabber's displayed hand, at the
                // held height along the blade.
                if (grabber != null && grabber.HasDisplayPose && weapon != null)
                    weapon.OwnerHeldBy(grabber.m_Display.HandPos(hb.hand), hb.localY, m_Cfg.combat.grappleForce);
            }
        }

        // Every peer: the avatar in the presented pose, and the volumes its blades meet.
        void Present()
        {
            // Corpses are left to the ragdoll, so neither the skeleton nor the volumes update
            // while dead.
            if (!m_HasDisplay || IsDead) return;
            BodySolver.Solve(in m_Display, m_Cfg.avatar, m_Skeleton);
            KnockState knock = Knock.Value;
            // A knockdown bends the solved skeleton before the volumes are built, so hits meet the
            // knocked body.
            Knockdown.Apply(m_Skeleton, in knock, m_Display.time);
            m_Volumes.Build(m_Skeleton, m_Cfg.anatomy, Dismember.Value, m_Cfg.avatar);
            // From here on GetDisplayVolumes returns these volumes, even after death stops
            // updating them.
            m_HasVolumes = true;
            if (avatar != null)
            {
                avatar.Apply(m_Skeleton);
                for (int i = 0; i < 2; i++)
                {
                    Hand hand = i == 0 ? Hand.Left : Hand.Right;
                    avatar.SetHandPose(hand, m_Display.Grip(hand), m_Display.Trigger(hand),
                        m_Display.Has(i == 0 ? PoseFlags.LeftHolding : PoseFlags.RightHolding), HeldItem(hand));
                }
            }
            // Keeps the bar 0.35 m above the head bone.
            if (healthBar != null && healthBar.gameObject.activeSelf)
                healthBar.transform.position = m_Skeleton[Bone.Head].position + Vector3.up * 0.35f;
        }

        /// <summary>The body volumes as presented here, or null before there is a body.</summary>
        public BodyVolumes GetDisplayVolumes() => m_HasVolumes ? m_Volumes : null;

        /// <summary>Owner: whether the hand was trusted in the last body sent.</summary>
        public bool HandTrusted(Hand hand)
            => m_HasDisplay && m_Display.Has(hand == Hand.Left ? PoseFlags.LeftTrusted : PoseFlags.RightTrusted);

        /// <summary>Owner: how hard the holding hand (and the supporting one) can grip, from the arms' wounds.</summary>
        public float OwnerGripStrength(Hand held, Hand support)
        {
            // The stronger of the two arms sets the grip. For example, a crippled holding arm at
            // 0.3 with an unhurt support arm gives 1.
            float s = ArmStrength(held);
            return support == Hand.None ? s : Mathf.Max(s, ArmStrength(support));
        }

        float ArmStrength(Hand h)
        {
            // None and Main are not tied to an arm, so they always have full strength.
            if (h == Hand.None || h == Hand.Main) return 1f;
            // With impairment 0.5 and woundedArmStrength 0.4, Lerp gives 1 + (0.4 - 1) * 0.5 =
            // 0.7.
            return Mathf.Lerp(1f, m_Cfg.anatomy.woundedArmStrength, Health.Value.Impairment(Limbs.OfArm(h)));
        }

        // ------------------------------------------------------------------ items

        public void AddItem(NetworkSword item)
        {
            // Null items and duplicates are ignored.
            if (item != null && !Items.Contains(item)) Items.Add(item);
        }

        public void RemoveItem(NetworkSword item) => Items.Remove(item);

        NetworkSword ItemIn(LoadoutSlot slot)
        {
            foreach (var item in Items)
                if (item != null && item.LoadoutSlot == slot) return item;
            return null;
        }

        /// <summary>
        /// Uses the item's own slot, so item must not be null on this overload.
        /// </summary>
        public Pose HolsterPose(NetworkSword item) => HolsterPose(item, item.LoadoutSlot);

        /// <summary>
        /// Where an item rides on this body: a hip weapon hangs point down on the side away from its
        /// hand (the primary on the left hip, the secondary on the right); a shield or a long weapon
        /// rides on the back.
        /// </summary>
        public Pose HolsterPose(NetworkSword item, LoadoutSlot slot)
        {
            // Before any body exists, the holster sits at the standing pelvis height above the
            // spawn, facing the spawn yaw.
            Vector3 pelvis;
            float yaw;
            if (m_HasDisplay)
            {
                pelvis = m_Display.pelvisPos;
                yaw = m_Display.torsoYaw;
            }
            else
            {
                PlayerLifeState life = Life.Value;
                pelvis = life.spawnPos + Vector3.up * m_Cfg.avatar.StandingPelvisHeight;
                yaw = life.spawnYaw;
            }
            Quaternion facing = Quaternion.Euler(0f, yaw, 0f);
            bool primary = slot == LoadoutSlot.Primary;
            // Shields always ride on the back; other items do when their definition asks for a
            // back holster.
            bool back = item != null && (item.kind == ItemKind.Shield
                || (item.definition != null && item.definition.holster == HolsterStyle.Back));
            // On the back the primary sits 0.08 m right and the secondary 0.08 m left, both 0.3 m
            // above the pelvis and 0.18 m behind it, with mirrored tilts.
            if (back)
                return new Pose(pelvis + facing * new Vector3(primary ? 0.08f : -0.08f, 0.3f, -0.18f),
                    facing * Quaternion.Euler(0f, 180f, primary ? -150f : 150f));
            // side is -1 for the primary and +1 for the secondary, putting them on the left and
            // right hips.
            float side = primary ? -1f : 1f;
            // The 180-degree turn about the x axis points the blade down, and the 15-degree roll
            // follows the side.
            return new Pose(pelvis + facing * new Vector3(0.2f * side, -0.02f, 0.04f),
                facing * Quaternion.Euler(180f, 0f, 15f * side));
        }

        /// <summary>
        /// This is the first own item shown in that hand. Present passes it to the avatar's hand
        /// pose.
        /// </summary>
        Transform HeldItem(Hand hand)
        {
            foreach (var item in Items)
                if (item != null && item.ViewHeldHand == hand) return item.transform;
            return null;
        }

        // Owner: something is in this hand - an item, a carried piece, a hold on someone (a supply is the server's own).
        bool Holding(Hand hand)
        {
            // Supplies do not count here, because the server keeps them in the health state.
            if (ItemHand(hand) || m_Carrying[Side(hand)] || m_Grappling[Side(hand)]) return true;
            // The rig's own notion of holding counts only while the rig is the pose source.
            return m_Rig != null && ReferenceEquals(Source, m_Rig) && m_Rig.HandHolding(hand);
        }

        /// <summary>Owner: the hand holds an item (or supports one), or a first-aid supply.</summary>
        public bool HandOccupied(Hand hand) => ItemHand(hand) || Health.Value.SupplyIn(hand) != Supply.None;

        // ------------------------------------------------------------------ owner events

        void OnRecallPressed(Hand hand)
        {
            // Asks each item to recall.
            foreach (var item in Items.ToArray())
                if (item != null) item.OwnerRecall();
        }

        /// <summary>
        /// Only asks the server while alive. The server carries out the kill.
        /// </summary>
        void OnSuicideRequested()
        {
            if (!IsDead) DebugSuicideRpc();
        }

        /// <summary>
        /// Each item is told how the rig moved so it can follow.
        /// </summary>
        void OnRigJumped(Quaternion r, Vector3 t)
        {
            foreach (var item in Items.ToArray())
                if (item != null) item.OwnerRigJumped(r, t);
        }

        /// <summary>Owner: a blade of someone else's sits in this body (called while it does).</summary>
        public void NotifyImpaled() => m_ImpaledUntil = Time.time + 0.25f;

        /// <summary>Owner: a confirmed hit.  A hard enough blow to a hand or forearm knocks out what it holds.</summary>
        public void OwnerStruck(HitReport r)
        {
            // Blocked hits and hits below disarmDamage never disarm.
            if (r.blocked || r.damage < m_Cfg.handling.disarmDamage) return;
            // Skips volume indices that the local anatomy does not have.
            if (r.volume >= m_Cfg.anatomy.volumes.Length) return;
            Bone bone = m_Cfg.anatomy.volumes[r.volume].bone;
            if (bone != Bone.HandL && bone != Bone.ForearmL && bone != Bone.HandR && bone != Bone.ForearmR) return;
            // Any bone here that is not on the left arm is taken as the right hand.
            Hand hand = Limbs.Of(bone) == Limbs.ArmL ? Hand.Left : Hand.Right;
            // Both the holding hand and the supporting hand lose the item, which is flung with the
            // blade's velocity.
            foreach (var item in Items.ToArray())
                if (item != null && (item.OwnerHeldHand == hand || item.OwnerSupportHand == hand))
                    item.OwnerDisarm(hand, r.bladeVelocity);
        }

        // ------------------------------------------------------------------ carried gore

        /// <summary>Owner: the hand took hold of a loose body part; the other peers pin it to that hand.</summary>
        public void OwnerCarry(Hand hand, Rigidbody body, Vector3 grabPoint, bool heavy)
        {
            // Only pieces that belong to a GorePiece can be carried.
            if (!IsSpawned || Source == null || hand == Hand.None || body == null) return;
            var piece = body.GetComponentInParent<GorePiece>();
            if (piece == null) return;
            Source.GetHand(hand, out Vector3 handPos, out Quaternion handRot, out _);
            Transform t = piece.transform;
            // The grab point is stored in the piece's space and the hand's rotation relative to
            // the piece, so other peers can rebuild the hold from the hand pose alone.
            var carry = new GoreCarry
            {
                hand = hand, kind = piece.kind, victim = piece.victim, life = piece.life, index = piece.index,
                localPos = t.InverseTransformPoint(grabPoint),
                localRot = Quaternion.Inverse(t.rotation) * handRot,
                heavy = heavy,
            };
            int i = Side(hand);
            m_Carry[i] = carry;
            m_Carrying[i] = true;
            CarryRpc(carry);
        }

        public void OwnerDrop(Hand hand, Rigidbody body)
        {
            // Only a hand that is carrying something sends a drop.
            if (!IsSpawned || hand == Hand.None || !m_Carrying[Side(hand)]) return;
            m_Carrying[Side(hand)] = false;
            DropRpc(hand);
        }

        /// <summary>
        /// The owner never makes pieces kinematic here, so only other peers hand the body back to
        /// physics.
        /// </summary>
        void ReleaseCarried(int i)
        {
            m_Carrying[i] = false;
            Rigidbody rb = m_CarriedBody[i];
            m_CarriedBody[i] = null;
            if (rb != null && !IsOwner) rb.isKinematic = false;
        }

        // Other peers: a carried piece follows the carrier's hand.
        void PinCarried()
        {
            // The owner moves its carried pieces through its own rig, so only other peers pin them
            // here.
            if (IsOwner || !m_HasDisplay) return;
            for (int i = 0; i < 2; i++)
            {
                if (!m_Carrying[i]) continue;
                // The piece is looked up lazily, because it may not exist yet when the carry
                // message arrives. Until it is found, the hand is skipped each frame.
                if (m_CarriedBody[i] == null)
                {
                    GorePiece piece = GorePiece.Find(in m_Carry[i]);
                    if (piece == null) continue;
                    m_CarriedBody[i] = piece.GetComponent<Rigidbody>();
                    if (m_CarriedBody[i] == null) continue;
                    m_CarriedBody[i].isKinematic = true;
                }
                Hand hand = i == 0 ? Hand.Left : Hand.Right;
                // This inverts the grip stored in OwnerCarry: the hand rotation times the inverse
                // relative rotation gives the piece rotation, and the grab point is then
                // subtracted so it lands on the hand.
                Quaternion rot = m_Display.HandRot(hand) * Quaternion.Inverse(m_Carry[i].localRot);
                Vector3 pos = m_Display.HandPos(hand) - rot * m_Carry[i].localPos;
                m_CarriedBody[i].transform.SetPositionAndRotation(pos, rot);
            }
        }

        // ------------------------------------------------------------------ server side

        /// <summary>Server: a body ServerCombat accepted.  Kept as what the server presents, passed on to the others.</summary>
        public void ServerAcceptPose(in PoseSnapshot s)
        {
            // A host that owns this fighter keeps its own live pose instead of the accepted copy.
            if (!IsOwner)
            {
                m_Display = s;
                m_HasDisplay = true;
            }
            // The relay always goes out, even for a host-owned fighter.
            RelayPoseRpc(s);
        }

        /// <summary>Server: the health model, mirrored for everyone.</summary>
        public void ServerSetHealth(HealthModel h, Supply left, Supply right)
        {
            // Turns the server model into the compact replicated form. Counts are clamped to
            // 0..255, fractions are quantized to bytes, and supplies are stored by kind code.
            Health.Value = new HealthState
            {
                health = h.Health,
                maxHealth = h.MaxHealth,
                bleedRate = h.BleedRate,
                bandages = (byte)Mathf.Clamp(h.Bandages, 0, 255),
                tourniquets = (byte)Mathf.Clamp(h.Tourniquets, 0, 255),
                supplyLeft = (byte)left,
                supplyRight = (byte)right,
                armLeft = Quantize(h.Impairment(Limbs.ArmL)),
                armRight = Quantize(h.Impairment(Limbs.ArmR)),
                legLeft = Quantize(h.Impairment(Limbs.LegL)),
                legRight = Quantize(h.Impairment(Limbs.LegR)),
                breath = Quantize(h.BreathLoss),
                eyes = h.Eyes,
                guts = Quantize(h.GutsOut),
            };
        }

        /// <summary>
        /// Maps 0..1 to 0..255, clamping anything outside. For example, 0.2 becomes 51.
        /// </summary>
        static byte Quantize(float v) => (byte)Mathf.Clamp(Mathf.RoundToInt(v * 255f), 0, 255);

        // ------------------------------------------------------------------ what the variables show

        void OnHealthChanged(HealthState previous, HealthState h)
        {
            // Also called once from spawn with default as the previous value, which is why
            // previous is not read here.
            if (avatar != null)
            {
                // The fraction is 0 when maxHealth is 0.
                avatar.SetVitals(h.maxHealth > 0f ? h.health / h.maxHealth : 0f, h.bleedRate);
                avatar.SetGuts(h.GutsOut);
                avatar.SetSupplies(h.bandages, h.tourniquets, h.SupplyIn(Hand.Left), h.SupplyIn(Hand.Right));
            }
            if (healthBar != null) healthBar.Set(h.health, h.maxHealth, h.bleedRate);
        }

        void OnDismemberChanged(DismemberState previous, DismemberState current)
        {
            // The new cut is flung with the blade velocity of the last confirmed hit, which has to
            // be set before this variable changes to be used.
            if (avatar != null) avatar.ApplyDismember(in previous, in current, true, LastHitBladeVelocity);
            // Only the local human's rig loses the use of severed hands.
            if (m_Rig != null && IsLocalHuman)
            {
                m_Rig.SetHandUsable(Hand.Left, current.HandUsable(Hand.Left));
                m_Rig.SetHandUsable(Hand.Right, current.HandUsable(Hand.Right));
            }
        }

        void OnBodyChanged(byte previous, byte current)
        {
            // Uses the same female-or-male rule as spawn.
            if (avatar != null) avatar.SetBodyType(current == (byte)BodyType.Female ? BodyType.Female : BodyType.Male);
        }

        /// <summary>
        /// Looks the object up among spawned objects and returns null when it is not there or has
        /// no such component.
        /// </summary>
        NetworkPlayer PlayerById(ulong id)
            => NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(id, out var o) && o != null ? o.GetComponent<NetworkPlayer>() : null;

        NetworkSword SwordById(ulong id)
            => NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(id, out var o) && o != null ? o.GetComponent<NetworkSword>() : null;

        // ------------------------------------------------------------------ RPCs

        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        void SubmitPoseRpc(PoseSnapshot s)
        {
            // Hands the pose to the server's combat system, which decides whether to accept it
            // through ServerAcceptPose.
            if (ServerCombat.Instance != null) ServerCombat.Instance.OnPose(this, s);
        }

        /// <summary>
        /// Sent to every non-owner, the server included. The server returns at once, because it
        /// presents poses from ServerAcceptPose.
        /// </summary>
        [Rpc(SendTo.NotOwner, InvokePermission = RpcInvokePermission.Server)]
        void RelayPoseRpc(PoseSnapshot s)
        {
            // Drops poses from a life other than the current one, whether they arrive late or
            // early around a respawn.
            if (IsServer || s.lifeId != Life.Value.lifeId) return;
            if (!m_InView)
            {
                m_InView = true;
                Debug.Log($"[AlsaTo] {Name} in view, head at ({s.headPos.x:F1}, {s.headPos.y:F1}, {s.headPos.z:F1})");
            }
            // The clock only learns from samples the buffer accepted.
            if (m_Remote.Add(in s)) NetClock.ObserveRemoteSample(s.time);
            // Keeps historySeconds of samples behind the present.
            m_Remote.Prune(NetClock.Now - m_Cfg.net.historySeconds);
        }

        /// <summary>
        /// Only the owner may request its own debug death.
        /// </summary>
        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        public void DebugSuicideRpc()
        {
            if (GameSession.Instance != null) GameSession.Instance.Kill(this, DeathCause.Debug);
        }

        /// <summary>
        /// Only the owner of the paid fighter receives this. It updates the static counters, the
        /// account and a toast.
        /// </summary>
        [Rpc(SendTo.Owner, InvokePermission = RpcInvokePermission.Server)]
        public void CoinsAwardedRpc(int amount, int balance)
        {
            AwardCount++;
            LastAward = amount;
            if (AccountService.Instance != null) AccountService.Instance.ApplyAward(amount, balance);
            if (m_Rig != null && m_Rig.blackout != null) m_Rig.blackout.Toast($"+{amount} coins");
            Debug.Log($"[AlsaTo] +{amount} coins for the kill (balance {balance})");
        }

        /// <summary>
        /// Forwards the owner's report about another fighter, by network object id, to server
        /// moderation.
        /// </summary>
        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        public void ReportPlayerRpc(ulong targetObjectId)
        {
            ServerModeration.Instance.PlayerReport(this, targetObjectId);
        }

        /// <summary>
        /// The sender's client id comes from the RPC parameters rather than the payload. Messages
        /// that are null or larger than MaxMessage are dropped.
        /// </summary>
        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        public void AntiCheatUpRpc(byte[] data, RpcParams p = default)
        {
            if (data != null && data.Length <= AntiCheatLink.MaxMessage)
                AntiCheatLink.RaiseFromClient(p.Receive.SenderClientId, data);
        }

        /// <summary>
        /// Delivers server bytes to the owner's anti-cheat link.
        /// </summary>
        [Rpc(SendTo.Owner, InvokePermission = RpcInvokePermission.Server)]
        public void AntiCheatDownRpc(byte[] data)
        {
            AntiCheatLink.RaiseFromServer(data);
        }

        /// <summary>
        /// Every peer, the server and host included, receives the report for its effects.
        /// </summary>
        [Rpc(SendTo.Everyone, InvokePermission = RpcInvokePermission.Server)]
        public void HitReportRpc(HitReport report)
        {
            CombatFeedback.OnHitReport(report);
        }

        /// <summary>
        /// Every peer receives clashes for its effects.
        /// </summary>
        [Rpc(SendTo.Everyone, InvokePermission = RpcInvokePermission.Server)]
        public void ClashReportRpc(ClashReport report)
        {
            CombatFeedback.OnClashReport(report);
        }

        /// <summary>
        /// A sword id of 0 stuns every item; otherwise only the matching item is stunned.
        /// </summary>
        [Rpc(SendTo.Owner, InvokePermission = RpcInvokePermission.Server)]
        public void ParryStunRpc(Vector3 push, ulong swordId)
        {
            foreach (var item in Items.ToArray())
                if (item != null && (item.NetworkObjectId == swordId || swordId == 0UL)) item.OwnerParryStun(push);
        }

        /// <summary>
        /// Every peer places the dressing on the avatar at the given bone and local point.
        /// </summary>
        [Rpc(SendTo.Everyone, InvokePermission = RpcInvokePermission.Server)]
        public void BandagedRpc(byte bone, Vector3 local, byte left, bool tourniquet, bool stump)
        {
            if (avatar != null) avatar.Bandage((Bone)bone, local, tourniquet);
        }

        /// <summary>To the one held: someone's hand has (or no longer has) hold of this fighter's weapon or wrist.</summary>
        [Rpc(SendTo.Owner, InvokePermission = RpcInvokePermission.Server)]
        public void GrappledRpc(ulong grabber, Hand hand, ulong weapon, Hand targetHand, float localY, bool on)
        {
            // Removing first keeps at most one entry per grabber hand. A release removes it and
            // adds nothing back.
            m_HeldBy.RemoveAll(h => h.grabber == grabber && h.hand == hand);
            if (on) m_HeldBy.Add(new HeldBy { grabber = grabber, hand = hand, weapon = weapon, localY = localY });
        }

        /// <summary>To the grabber: the hold was taken, or it ended.</summary>
        [Rpc(SendTo.Owner, InvokePermission = RpcInvokePermission.Server)]
        public void GrappleResultRpc(Hand hand, ulong target, ulong weapon, Hand targetHand, bool on)
        {
            // A result for no hand is ignored.
            if (hand == Hand.None) return;
            m_Grappling[Side(hand)] = on;
            // A short pulse confirms a hold that was taken.
            if (on && Source != null) Source.SendHaptic(hand, 0.5f, 0.06f);
        }

        /// <summary>
        /// Every request below is only a request: the server's combat system decides what happens.
        /// </summary>
        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        void PressRpc(Hand hand)
        {
            if (ServerCombat.Instance != null) ServerCombat.Instance.HandlePressure(this, hand);
        }

        /// <summary>
        /// Sent from a closing empty hand near a pouch.
        /// </summary>
        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        void TakeSupplyRpc(Hand hand, Supply kind)
        {
            if (ServerCombat.Instance != null) ServerCombat.Instance.HandleTakeSupply(this, hand, kind);
        }

        /// <summary>
        /// Sent when a hand holding a supply opens.
        /// </summary>
        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        void StowSupplyRpc(Hand hand)
        {
            if (ServerCombat.Instance != null) ServerCombat.Instance.HandleStowSupply(this, hand);
        }

        /// <summary>
        /// The target is a weapon id, or 0 for a wrist hold.
        /// </summary>
        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        void GrappleRpc(Hand hand, ulong target, ulong weapon, Hand targetHand)
        {
            if (ServerCombat.Instance != null) ServerCombat.Instance.HandleGrapple(this, hand, target, weapon, targetHand);
        }

        /// <summary>
        /// Sent when a grappling hand opens.
        /// </summary>
        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        void GrappleEndRpc(Hand hand)
        {
            if (ServerCombat.Instance != null) ServerCombat.Instance.HandleGrappleEnd(this, hand);
        }

        /// <summary>
        /// Sent by the owner to the other peers. Any piece already pinned to that hand is released
        /// before the new one is recorded.
        /// </summary>
        [Rpc(SendTo.NotOwner, InvokePermission = RpcInvokePermission.Owner)]
        void CarryRpc(GoreCarry carry)
        {
            int i = Side(carry.hand);
            ReleaseCarried(i);
            m_Carry[i] = carry;
            m_Carrying[i] = true;
        }

        /// <summary>
        /// Lets the other peers hand the piece back to physics.
        /// </summary>
        [Rpc(SendTo.NotOwner, InvokePermission = RpcInvokePermission.Owner)]
        void DropRpc(Hand hand)
        {
            ReleaseCarried(Side(hand));
        }
    }
}
