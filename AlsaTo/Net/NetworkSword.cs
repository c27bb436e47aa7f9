using System;
using System.Collections.Generic;
using AlsaTo.Combat;
using AlsaTo.Config;
using AlsaTo.Core;
using AlsaTo.Feedback;
using AlsaTo.Player;
using AlsaTo.Weapons;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit;
using UnityEngine.XR.Interaction.Toolkit.Interactables;
using UnityEngine.XR.Interaction.Toolkit.Interactors;

namespace AlsaTo.Net
{
    /// <summary>
    /// One networked weapon: everything that happens to it. The owner grips it in their VR rig and
    /// runs the whole body: mocap pose in, kinematic Rigidbody behind it, verlet position. Every
    /// physics tick becomes tick-stamped samples that travel to the server and back out to the
    /// other players, who replay them kinematically a few ticks in the past. Hits float up from
    /// the proxies (no stats leave the client); the server judges owner claims against the
    /// attacker's shadow and validated victim poses, grants blocks, lodges and disarms, and is
    /// the sole source of damage and death.
    ///
    /// <see cref="kind"/> picks the item: melees strike and block, shields only block, launchers
    /// shoot. Everything below that is kind-independent. Borrow-control moments: while someone
    /// else PULLS it out of your body, or after a lodge hold-off, the target borrows it and
    /// behaves as the owner across the whole chain.
    /// </summary>
    [RequireComponent(typeof(Rigidbody))]
    [DefaultExecutionOrder(50)]
    public sealed class NetworkSword : NetworkBehaviour
    {
        /// <summary>
        /// Holds every spawned weapon: added on spawn, removed on despawn.
        /// </summary>
        public static readonly List<NetworkSword> All = new();

        /// <summary>Server: owning player's NetworkObjectId + slot. Attached clients use these.</summary>
        public readonly NetworkVariable<ulong> PlayerObjectId = new();
        /// <summary>
        /// Stored as a byte and read back as LoadoutSlot.
        /// </summary>
        public readonly NetworkVariable<byte> Slot = new();
        /// <summary>Server: the player currently borrowing this weapon (0 = owner only).</summary>
        public readonly NetworkVariable<ulong> Borrower = new();
        /// <summary>Server: when the borrow began (NetworkTime), for the hold timeout.</summary>
        public readonly NetworkVariable<double> BorrowedAt = new();

        [Tooltip("What the item is (melee weapons strike and block, shields only block, launchers shoot).")]
        public ItemKind kind;

        [Tooltip("Weapon definition (geometry, mass, damage profile). Null = GameConfig.sword. Unused for the shield.")]
        public SwordDefinition definition;
        public Rigidbody body;
        public SwordPhysicsFollower follower;
        public XRSimpleInteractable interactable;
        public SwordLocalFeedback feedback;
        public SwordLodge lodge;
        public SwordCollisionGuard guard;

        /// <summary>Received blade samples of a remote weapon, replayed at render time.</summary>
        public readonly SnapshotBuffer<BladeSample> Remote = new(160);

        /// <summary>Server resolution of PlayerObjectId.</summary>
        public NetworkPlayer Player { get; private set; }

        public bool IsShield => kind == ItemKind.Shield;
        public bool IsRanged => ItemKinds.IsRanged(kind);
        public bool Strikes => ItemKinds.Strikes(kind);
        public LoadoutSlot LoadoutSlot => (LoadoutSlot)Slot.Value;

        /// <summary>Geometry of the weapon; the shield is always GameConfig.sword.</summary>
        public SwordDefinition Def => definition != null ? definition : m_Cfg.sword;

        /// <summary>Blood/wound identity: shields share one identity per player.</summary>
        public string WeaponId => IsShield ? "shield" : Def.weaponId;

        /// <summary>Per-owner id, identical on all machines, stamped on lodges (attribution).</summary>
        public int CombatId => (int)NetworkObjectId;

        /// <summary>Hand the owner currently holds the weapon in (None if not holding). Owner only.</summary>
        public Hand OwnerHeldHand => IsOwner && follower != null ? follower.HeldHand : Hand.None;
        /// <summary>Owner only: current grip offset (blade frame) so the visual can match exactly.</summary>
        public Pose GripOffset => follower.GripOffset;

        /// <summary>
        /// Starts empty rather than null, so the collider loops are safe before Awake fills it.
        /// </summary>
        private Collider[] m_Colliders = Array.Empty<Collider>();

        public IReadOnlyList<Collider> Colliders => m_Colliders;
        public bool OwnerThrown => m_Thrown;

        /// <summary>Someone holds it legitimately: pulled out of you, or your borrowed weapon.</summary>
        public bool Borrowed => Borrower.Value != 0;
        /// <summary>
        /// False whenever there is no local player.
        /// </summary>
        private bool BorrowedByLocal => Borrowed && NetworkPlayer.Local != null && Borrower.Value == NetworkPlayer.Local.NetworkObjectId;
        /// <summary>Another client may try to take this weapon out of a lodged player.</summary>
        public bool CanPullLocally
        {
            get
            {
                var local = NetworkPlayer.Local;
                // Only a weapon lodged at a bone of the local human, not on a shield, not yet
                // borrowed and not their own can be pulled.
                return IsSpawned && !IsOwner && !Borrowed && Strikes && m_ViewLodged
                    && m_ViewBone != BladeSample.NoBone && local != null
                    && local.IsLocalHuman && !local.IsDead && m_ViewTarget == local.NetworkObjectId;
            }
        }

        /// <summary>Whether the blade is lodged as seen locally.</summary>
        public bool ViewLodged => m_ViewLodged;

        public void SetCollisionWith(NetworkSword other, bool collide)
        {
            if (other == null || other == this) return;
            // Collision ignoring is per collider pair, so every pair of the two weapons is set.
            foreach (var a in m_Colliders)
            foreach (var b in other.m_Colliders)
                if (a != null && b != null) Physics.IgnoreCollision(a, b, !collide);
        }

        // ---- Local lifecycle -------------------------------------------------------------------------

        private GameConfig m_Cfg;
        private NetworkSword m_IgnoredShield;
        private float m_RestoreShieldAt = -1f;

        private BladeSampleBatch m_Batch;
        private int m_LastSentTick = -1;
        private bool m_Registered;

        private Hand m_RemoteHeld;
        private Vector3 m_LastTip;
        private bool m_HasLastTip;
        private BladeSample m_PrevOwnSample;
        private bool m_HasPrevOwnSample;
        private bool m_Thrown;
        private float m_ThrownSince;
        private float m_RestTimer;

        private Hand m_PullHand;
        private Transform m_PullAttach;
        private float m_PullRequested = -1f;
        private float m_PullStart;
        private bool m_ReturnSent;
        private bool m_LostOwnership;

        private bool m_ViewLodged;
        private ulong m_ViewTarget;
        private byte m_ViewBone;
        private Transform m_ViewAnchor;
        private Vector3 m_ViewWoundL;
        private Vector3 m_ViewOutL;
        private BloodStream m_LodgeDrip;

        private bool m_ProxyLodged;
        private Transform m_ProxyAnchor;
        private bool m_RemoteHolstered;
        private bool m_RemoteThrown;
        private int m_HolsterSkip;
        private float m_TipSpeed, m_LastSwing;
        private bool m_SwingArmed = true;
        private sbyte m_HolsterState = -1;
        private bool m_Gone;
        private readonly List<Renderer> m_GoneRenderers = new();
        private readonly List<Collider> m_GoneColliders = new();
        private float m_NoGripUntil;

        private void Awake()
        {
            m_Cfg = GameConfig.Instance;
            m_Batch = BladeSampleBatch.Create();
            if (body == null) body = GetComponent<Rigidbody>();
            if (follower == null) follower = GetComponent<SwordPhysicsFollower>();
            follower.body = body;
            // A shield takes the shield handling when one is configured; everything else uses Def.
            if (IsShield && m_Cfg.shield != null) follower.Init(m_Cfg.handling, m_Cfg.shield);
            else follower.Init(m_Cfg.handling, Def);
            // Kinematic until an owner makes it dynamic; ConfigureAuthority only ever turns this
            // on.
            body.isKinematic = true;
            // Inactive children are included, so colliders enabled later are covered too.
            m_Colliders = GetComponentsInChildren<Collider>(true);
        }

        public override void OnNetworkSpawn()
        {
            All.Add(this);
            if (interactable != null)
            {
                interactable.selectEntered.AddListener(OnSelectEntered);
                interactable.selectExited.AddListener(OnSelectExited);
            }
            // The owning player may not be spawned here yet; Update keeps retrying.
            TryResolvePlayer();
            ConfigureAuthority();
        }

        public override void OnNetworkDespawn()
        {
            All.Remove(this);
            if (interactable != null)
            {
                interactable.selectEntered.RemoveListener(OnSelectEntered);
                interactable.selectExited.RemoveListener(OnSelectExited);
            }
            // Only a server registers, so only a server unregisters.
            if (IsServer && ServerCombat.Instance != null) ServerCombat.Instance.UnregisterSword(this);
            if (Player != null) Player.RemoveItem(this);
            if (m_LodgeDrip != null) Destroy(m_LodgeDrip.gameObject);
        }

        public override void OnGainedOwnership() => ConfigureAuthority();

        public override void OnLostOwnership()
        {
            // Drops the XR selection before releasing, so the lost grip does not come back as a
            // select event.
            CancelXriSelection();
            if (follower != null && follower.IsHeld) follower.Release();
            m_Thrown = false;
            if (lodge != null) lodge.Release(ripped: false);
            // Read in Update when ownership returns, to re-make the body dynamic.
            m_LostOwnership = true;
            ConfigureAuthority();
        }

        private bool TryResolvePlayer()
        {
            if (Player != null) return true;
            if (NetworkManager == null || NetworkManager.SpawnManager == null) return false;
            // PlayerObjectId can name an object not yet spawned on this machine. That returns
            // false, and the next frame tries again.
            if (!NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(PlayerObjectId.Value, out var owner)) return false;
            Player = owner.GetComponent<NetworkPlayer>();
            if (Player == null) return false;
            Player.AddItem(this);
            // m_Registered keeps a retry from registering the weapon twice.
            if (IsServer && !m_Registered && ServerCombat.Instance != null)
            {
                ServerCombat.Instance.RegisterSword(this);
                m_Registered = true;
            }
            ConfigureAuthority();
            // Once the player is known, the owner starts from the holster.
            if (IsOwner) OwnerReset();
            return true;
        }

        private void ConfigureAuthority()
        {
            // Only ever sets kinematic; becoming dynamic happens in BorrowerUpdate and
            // ResumeAfterBorrow.
            if (!IsSpawned || !IsOwner) body.isKinematic = true;
            if (interactable != null) interactable.enabled = InteractableWanted;
        }

        /// <summary>Hovering only where it can actually be grabbed (the owner's hand)
        /// or where you legitimately hold it (your borrowed weapon).</summary>
        private bool InteractableWanted =>
            IsSpawned && (IsOwner && Player != null && (Player.IsLocalHuman || BorrowedByLocal) || CanPullLocally);

        // ---- Owner state machine ---------------------------------------------------------------------

        private Pose Holster => Player.HolsterPose(this);

        /// <summary>Owner: back into the holster, with a continuity break for samples.</summary>
        public void OwnerReset()
        {
            if (!IsOwner || Player == null) return;
            // Clears any lodge, grip and throw before holstering, so the holster never fights a
            // live hold.
            if (lodge != null) lodge.Release(ripped: false);
            CancelXriSelection();
            m_Thrown = false;
            follower.ResetGripShift();
            follower.Holster(Holster);
            Trail.Clear();
            // Breaks sample continuity, so owner feedback never compares across the jump to the
            // holster.
            m_HasPrevOwnSample = false;
            if (guard != null) guard.ResetHistory();
            if (Player.Source is ScriptedPoseSource scripted && !Player.IsDead) TryScriptedGrab(scripted);
        }

        private void TryScriptedGrab(ScriptedPoseSource s)
        {
            // Secondary goes in the left hand, everything else in the right.
            var hand = LoadoutSlot == LoadoutSlot.Secondary ? Hand.Left : Hand.Right;
            if (LoadoutSlot == LoadoutSlot.Secondary ? s.holdShield : s.holdSword)
                if (Player.Dismember.Value.HandUsable(hand))
                    follower.Hold(s.GetHandAttach(hand), hand);
        }

        /// <summary>Owner: re-insert into the body only when nothing holds/flies it (post-battle reset).</summary>
        public void OwnerRecall()
        {
            // Leaves a held weapon alone.
            if (IsOwner && !follower.IsHeld) OwnerReset();
        }

        /// <summary>Owner: the central rule about DEATH continues here: nothing can be grabbed from
        /// the dead ("you can steal items as long as your owner is alive"): aimed items (yours or
        /// borrowed) fly to their owner's body, and while the body is down the empty holster pose
        /// is nobody's hold: the item rests in the body and waits for its owner.</summary>
        public void OwnerOnDeath()
        {
            if (!IsOwner) return;
            CancelXriSelection();
            follower.Release();
            m_Thrown = false;
            if (lodge != null)
            {
                // Released only when the holder is missing or dead.
                if (Player == null || Player.IsDead) lodge.Release(ripped: false);
                // Alive, borrowing from a lodged victim, and that victim died before you yanked:
                // keep the lodge read-only so the fight's attribution survives. The ownership
                // restoration (victim dies -> ServerEndBorrow) gives it back live.
            }
        }

        private void UpdateGone()
        {
            // Only bots' items vanish on death, and never while borrowed.
            bool dead = Player != null && Player.IsBot.Value && Player.IsDead && !Borrowed;
            if (dead == m_Gone) return;
            m_Gone = dead;
            if (dead)
            {
                m_GoneRenderers.Clear();
                m_GoneColliders.Clear();
                // Only parts that were enabled are remembered, so coming back does not switch on
                // ones that were off.
                foreach (var r in GetComponentsInChildren<Renderer>(true))
                    if (r.enabled) { r.enabled = false; m_GoneRenderers.Add(r); }
                foreach (var c in GetComponentsInChildren<Collider>(true))
                    if (c.enabled) { c.enabled = false; m_GoneColliders.Add(c); }
                if (IsOwner) // a lodge would keep a ghost blade hanging in the victim's wound
                {
                    if (lodge != null) lodge.Release(ripped: false);
                    follower.Holster(Holster);
                }
            }
            else
            {
                foreach (var r in m_GoneRenderers) if (r != null) r.enabled = true;
                foreach (var c in m_GoneColliders) if (c != null) c.enabled = true;
                m_GoneRenderers.Clear();
                m_GoneColliders.Clear();
                // Stops the debug trail from joining across the vanish.
                Trail.Clear();
            }
        }

        /// <summary>Owner: re-seat the held blade after a rig disturbance (sequence/void recovery).</summary>
        public void OwnerRigJumped(Quaternion r, Vector3 t)
        {
            if (IsOwner) follower.ApplyRigJump(r, t);
        }

        /// <summary>Owner: a parry stun weakens the grip and knocks the weapon aside.</summary>
        public void OwnerParryStun(Vector3 dir)
        {
            if (!IsOwner) return;
            var h = m_Cfg.handling;
            // A shielded defender eats it more: the shield is the instrument there.
            follower.Weaken(h.parryStunStrength, m_Cfg.combat.parryStunDuration);
            // A shield takes twice the impulse.
            follower.AddImpulse(dir.normalized * h.parryImpulse * (IsShield ? 2f : 1f));
            var hand = follower.HeldHand;
            if (hand != Hand.None) Player?.Source?.SendHaptic(hand, h.parryHaptic.x, h.parryHaptic.y);
        }

        private void CancelXriSelection()
        {
            if (interactable != null && interactable.isSelected && interactable.interactionManager != null)
                interactable.interactionManager.CancelInteractableSelection(interactable);
        }

        private void OnSelectEntered(SelectEnterEventArgs args)
        {
            var rig = LocalPlayerRig.Instance;
            if (rig == null) return;
            var hand = rig.HandOf(args.interactorObject);
            var attach = args.interactorObject.GetAttachTransform(interactable);
            // Falls back to the rig's hand attach when the interactor gives none.
            if (attach == null) attach = rig.GetHandAttach(hand);

            if (!IsOwner)
            {
                // Pulling it out of your own body: ask the server.
                var local = NetworkPlayer.Local;
                // Pending until the server makes the local player the borrower, which
                // BorrowerUpdate waits for.
                if (CanPullLocally && local.Dismember.Value.HandUsable(hand))
                {
                    m_PullHand = hand;
                    m_PullAttach = attach;
                    m_PullRequested = Time.time;
                    RequestPullRpc(hand);
                }
                return;
            }

            if (Borrowed || Player == null || Player.IsDead) return; // the dead release; items wait in their bodies
            if (!Player.Dismember.Value.HandUsable(hand)) return;    // grabbing a severed stump does nothing
            if (Time.time < m_NoGripUntil) return;                   // strike-disarmed: only the other hand may grab

            // A second hand on a held weapon becomes support and never replaces the primary grip.
            if (follower.IsHeld && follower.HeldHand != hand)
            {
                // Second hand → two-handed grip.
                if (Strikes && m_Cfg.handling.twoHanded) OwnerSupport(attach, hand);
                return;
            }
            OwnerGrab(attach, hand);
        }

        /// <summary>Owner: second hand on a held weapon, at the grip point the holding wrist implies.</summary>
        private void OwnerSupport(Transform attach, Hand h)
        {
            var def = Def;
            // The support point is clamped to the pommel-to-tip span.
            float y = Mathf.Clamp(transform.InverseTransformPoint(attach.position).y, def.pommelY, def.TipY);
            follower.SetSupport(attach, h, y);
            Player.Source?.SendHaptic(h, 0.3f, 0.04f);
        }

        /// <summary>Owner: a blow landed on this weapon's body (the server's HandDisarm).
        /// The struck hand lets go (grip hold-off); the struck weapon falls where the blow was aimed.</summary>
        public void OwnerDisarm(Hand struck, Vector3 blow)
        {
            if (!IsOwner || Borrowed || !follower.IsHeld) return;
            var h = m_Cfg.handling;

            // A struck support hand only loses the support; the primary grip stays.
            if (follower.SupportHand == struck)
            {
                follower.ClearSupport();
                m_NoGripUntil = Time.time + h.disarmRegripDelay;
                Player.Source?.SendHaptic(struck, 1f, 0.15f);
                return;
            }
            if (follower.HeldHand != struck) return;

            var support = follower.SupportAttach;
            var supportHand = follower.SupportHand;
            m_NoGripUntil = Time.time + h.disarmRegripDelay;
            Player.Source?.SendHaptic(struck, 1f, 0.2f);

            // On a two-handed grip, the support hand takes over as primary.
            if (follower.TwoHanded && support != null)
            {
                OwnerGrab(support, supportHand);
                return;
            }
            // Lodged weapons don't drop: the body is the holder. Only the grip lets go.
            if (lodge != null && lodge.IsLodged) { follower.Release(); return; }
            follower.Release();
            m_Thrown = false; // a blow sends it; it does not throw
            if (!body.isKinematic)
            {
                // A blow under 0.01 (squared 1e-4) has no usable direction, so the weapon drops
                // straight down.
                var dir = blow.sqrMagnitude > 1e-4f ? blow.normalized : Vector3.down;
                // The impulse scales with mass, at least 0.5. For example, mass 2 gives 4.4 along
                // the blow, tilted up by a quarter.
                body.AddForce((dir + Vector3.up * 0.25f) * (2.2f * Mathf.Max(0.5f, body.mass)), ForceMode.Impulse);
                body.AddTorque(UnityEngine.Random.insideUnitSphere * 0.6f, ForceMode.Impulse);
            }
        }

        /// <summary>Primary grip (also the target of the grip-slide test).</summary>
        public void OwnerGrab(Transform attach, Hand h)
        {
            m_Thrown = false;
            var def = Def;
            // Sliding is used only when the grip range is wider than 1 mm.
            if (!IsShield && def.gripSlideMax > def.gripSlideMin + 0.001f)
            {
                var l = transform.InverseTransformPoint(attach.position);
                follower.SetGripShift(Mathf.Clamp(l.y, def.gripSlideMin, def.gripSlideMax));
            }
            else follower.ResetGripShift();
            follower.Hold(attach, h);
        }

        private void OnSelectExited(SelectExitEventArgs args)
        {
            var rig = LocalPlayerRig.Instance;
            var hand = rig != null ? rig.HandOf(args.interactorObject) : Hand.None;

            if (!IsOwner)
            {
                // A pending pull is abandoned when the same hand lets go.
                if (m_PullRequested > 0f && hand == m_PullHand) m_PullRequested = -1f; // gave up
                return;
            }
            if (follower.TwoHanded && follower.SupportHand == hand)
            {
                follower.ClearSupport();
                return;
            }
            if (follower.HeldHand != hand) return;

            // On a two-handed grip, the support hand becomes primary if it is usable; a borrowed
            // weapon is always let go.
            if (follower.TwoHanded && !Borrowed)
            {
                var support = follower.SupportAttach;
                var sh = follower.SupportHand;
                if (support != null && Player != null && Player.Dismember.Value.HandUsable(sh))
                { OwnerGrab(support, sh); return; }
            }
            OwnerLetGo();
            // A borrowed or pulled item goes back to its owner on release.
            if (Borrowed || m_PullRequested > 0f) ReturnToOwner(); // pulled item: give it back when released
        }

        /// <summary>Owner: release at the current velocity; throws when fast enough (melees only).</summary>
        public void OwnerLetGo()
        {
            follower.Release();
            // A throw needs a melee that can be thrown, a dynamic body, and at least
            // minThrowSpeed.
            if (!IsShield && Def.throwable && !body.isKinematic && body.linearVelocity.magnitude >= Def.minThrowSpeed)
            { m_Thrown = true; m_ThrownSince = Time.time; m_RestTimer = 0f; }
        }

        private void OnCollisionEnter(Collision c)
        {
            // A thrown sword stops counting as thrown once it hits the world.
            if (IsOwner && m_Thrown && c.gameObject.layer == Layers.Default
                && Time.time - m_ThrownSince > 0.05f) m_Thrown = false;
        }

        // ---- Public surface for visuals --------------------------------------------------------------

        public bool TryGetDisplayGrip(out Pose pose, out Hand hand)
        {
            pose = new Pose(transform.position, transform.rotation); // proxies replay the synced transform
            hand = Borrowed ? Hand.None : (IsOwner ? follower.HeldHand : m_RemoteHeld);
            // Sliding grips are not reported, so each client keeps its own.
            if (!IsShield && Def.gripSlideMax > Def.gripSlideMin + 0.001f) return false; // sliding grips stay per-client
            return hand != Hand.None;
        }

        /// <summary>The hand whose hold the VIEW shows for this weapon (None while borrowed).
        /// The follower's hand for owners; the received samples otherwise.</summary>
        public Hand ViewHeldHand => Borrowed ? Hand.None : (IsOwner ? follower.HeldHand : m_RemoteHeld);

        /// <summary>The second (supporting) hand of a two-handed grip: owner-held: else
        /// None. Drives the main hand's own two-hand arm stance in the animator.</summary>
        public Hand OwnerSupportHand => IsOwner && follower != null && follower.TwoHanded
            ? follower.SupportHand : Hand.None;

        /// <summary>The OTHER hand's second-hand grip: the counterpart of TryGetDisplayGrip,
        /// so the supporting hand lines up with the weapon's shaft.</summary>
        public bool TryGetSupportGrip(in PoseSnapshot raw, out Pose pose, out Hand hand)
        {
            pose = default;
            hand = Hand.None;
            if (!Strikes || Borrowed) return false; // no second hand on a shield
            var def = Def;
            float y;

            if (IsOwner)
            {
                if (!follower.TwoHanded) return false;
                hand = follower.SupportHand;
                y = follower.SupportLocalY;
            }
            else
            {
                if (m_RemoteHeld == Hand.None) return false;
                // The support hand is always the one opposite the holding hand.
                hand = m_RemoteHeld == Hand.Left ? Hand.Right : Hand.Left;
                // The pose flags must show that hand holding.
                if (!raw.Has(hand == Hand.Left ? PoseFlags.LeftHolding : PoseFlags.RightHolding)) return false;
                // Mutual exclusion: the other wrist already shows itself holding something else
                // (its own weapon, which wins the local view), so no second-hand grip here.
                if (Player != null)
                    foreach (var o in Player.Items)
                        if (o != null && o != this && o.ViewHeldHand == hand) return false;
                Vector3 rel = transform.InverseTransformPoint(raw.HandPos(hand));
                var flat = new Vector2(rel.x, rel.z);
                // The hand must be within 0.14 m of the blade axis and no more than 8 cm past
                // either end.
                if (flat.magnitude > 0.14f || rel.y < def.pommelY - 0.08f || rel.y > def.TipY + 0.08f)
                    return false; // not actually gripping this weapon's shaft
                y = Mathf.Clamp(rel.y, def.pommelY, def.TipY);
            }

            Pose baseGrip = follower.BaseGrip;
            Quaternion rot = raw.HandRot(hand);
            Vector3 holdAxis = rot * (baseGrip.rotation * Vector3.up);
            Vector3 targetAxis = transform.up;
            // Flips the target axis so the hand never turns 180° to match it.
            if (Vector3.Dot(holdAxis, targetAxis) < 0f) targetAxis = -targetAxis; // same combat-lock convention
            rot = Quaternion.FromToRotation(holdAxis, targetAxis) * rot;
            // Places the hand so its grip point sits at y on the blade axis.
            pose = new Pose(transform.TransformPoint(new Vector3(0f, y, 0f)) - rot * baseGrip.position, rot);
            return true;
        }

        /// <summary>Owner: how far the two hands are apart (0 = one hand): drives the stance
        /// rig's arm separation.</summary>
        public float OwnerSeparation => IsOwner && follower.IsHeld ? follower.Separation : 0f;

        /// <summary>Transform the blade is lodged in as seen locally (null when not lodged).</summary>
        public Transform ViewAnchor => m_ViewAnchor;

        private void Update()
        {
            if (!IsSpawned) return;
            // Nothing runs until the owning player is resolved.
            if (Player == null && !TryResolvePlayer()) return;
            UpdateGone();

            // Checked every frame: ownership, borrowing and lodging all change it.
            if (interactable != null && interactable.enabled != InteractableWanted) interactable.enabled = InteractableWanted;

            if (IsServer) ServerBorrowWatch();

            if (!IsOwner)
            {
                // Pull request lost (despawn, hand moved away, server says no, rejection)
                if (m_PullRequested > 0f && Time.time - m_PullRequested > 1.5f) m_PullRequested = -1f;
                return;
            }

            // Resumes only once the borrow is over and no pull is pending.
            if (m_LostOwnership && !Borrowed && m_PullRequested < 0f) ResumeAfterBorrow();

            if (Borrowed || m_PullRequested > 0f) BorrowerUpdate();
            else OwnerUpdate();

            // Samples from several fixed steps gather into one batch, sent at most once per
            // network tick.
            if (m_Batch.count > 0 && NetClock.Valid)
            {
                int tick = NetworkManager.ServerTime.Tick;
                if (tick != m_LastSentTick)
                {
                    m_LastSentTick = tick;
                    Flush();
                }
            }
        }

        /// <summary>Owner: the server has given the victim's hand on us (build-up grip): the
        /// hold fights toward that point during fixed steps. Position only, never orientation.</summary>
        public void OwnerHeldBy(Vector3 anchor, float? localY, float force)
        {
            if (IsOwner && follower != null && follower.IsHeld && !Borrowed)
                follower.HoldBy(anchor, localY, force);
        }

        /// <summary>Owner, game time, manual Update order.</summary>
        private void OwnerUpdate()
        {
            follower.TrackTarget();
            follower.ArmStrength = follower.IsHeld
                ? Player.OwnerGripStrength(follower.HeldHand, follower.TwoHanded ? follower.SupportHand : Hand.None)
                : 1f;

            // The grip lets go the moment its hand is no longer usable.
            if (follower.IsHeld && !Player.Dismember.Value.HandUsable(follower.HeldHand))
                OwnerOnDeath();
            // Support ends on an unusable hand or when the hands are too far apart.
            if (follower.TwoHanded && (!Player.Dismember.Value.HandUsable(follower.SupportHand) ||
                                       follower.SupportSeparation > m_Cfg.handling.supportBreakDistance))
                follower.ClearSupport();

            if (follower.CurrentMode == SwordPhysicsFollower.Mode.Holstered)
                follower.SetHolsterPose(Holster); // tracks the rig live

            // A loose weapon below -3 m is brought back to the holster.
            if (follower.CurrentMode == SwordPhysicsFollower.Mode.Free && body.position.y < -3f)
                OwnerReset();

            // Rest detection while thrown/loose
            if (m_Thrown)
            {
                m_RestTimer = body.linearVelocity.magnitude < 0.6f ? m_RestTimer + Time.deltaTime : 0f;
                // A throw ends after 0.25 s below 0.6 m/s, after 4 s, or when grabbed.
                if (m_RestTimer > 0.25f || Time.time - m_ThrownSince > 4f || follower.IsHeld) m_Thrown = false;
            }

            // Debug bot: drive grip from pose flags
            if (Player.Source is ScriptedPoseSource scripted && !Player.IsDead)
            {
                bool wanted = LoadoutSlot == LoadoutSlot.Secondary ? scripted.holdShield : scripted.holdSword;
                if (wanted && follower.CurrentMode == SwordPhysicsFollower.Mode.Holstered) TryScriptedGrab(scripted);
                else if (!wanted && follower.IsHeld) OwnerReset();
            }
        }

        /// <summary>Borrower: swords follow the BORROWER's hand ("controlled by the other player").</summary>
        private void BorrowerUpdate()
        {
            follower.TrackTarget();
            var local = NetworkPlayer.Local;

            if (m_PullRequested > 0f)
            {
                if (!BorrowedByLocal)
                {
                    // Gives up a pull the server has not granted within 1 s.
                    if (Time.time - m_PullRequested > 1.0f) { m_PullRequested = -1f; ReturnToOwner(); }
                    return;
                }
                m_PullRequested = -1f;
                // Re-arms the return for this borrow.
                m_ReturnSent = false;
                if (interactable == null || !interactable.isSelected || local == null || local.IsDead)
                { ReturnToOwner(); return; } // pull request was rejected or abandoned
                // The body turns dynamic from the current transform, so it does not jump on the
                // grab.
                body.isKinematic = false;
                body.useGravity = true;
                body.position = transform.position;
                body.rotation = transform.rotation;
                follower.ResetGripShift();
                follower.Hold(m_PullAttach, m_PullHand);
                m_PullStart = Time.time;
                ImpactAudio.Play(ImpactSound.Squelch, transform.position, 0.9f);
                local.Source?.SendHaptic(m_PullHand, 0.8f, 0.12f);
                return;
            }

            if (!follower.IsHeld) return;
            // The pulled-out hold ends after the hold time, or when the borrower dies or loses
            // the holding hand: the weapon goes back to its owner.
            bool holdDone = Time.time - m_PullStart >= m_Cfg.handling.pulledOutHoldTime;
            // The hold ends on the hold timeout, the borrower's death or an unusable holding hand.
            if (holdDone || local == null || local.IsDead || !local.Dismember.Value.HandUsable(follower.HeldHand))
            {
                var lost = follower.HeldHand;
                CancelXriSelection();
                if (follower.IsHeld) follower.Release();
                ReturnToOwner();
                if (holdDone && local != null) local.Source?.SendHaptic(lost, 0.5f, 0.08f);
            }
        }

        private void ReturnToOwner()
        {
            // Sent once per borrow; cleared when a pull is granted or ownership resumes.
            if (m_ReturnSent) return;
            m_ReturnSent = true;
            ReturnBorrowRpc();
        }

        private void ResumeAfterBorrow()
        {
            m_LostOwnership = false;
            m_ReturnSent = false;
            if (Player == null) return;
            body.isKinematic = false;
            body.useGravity = true;
            body.position = transform.position;
            body.rotation = transform.rotation;
            // An owner who died meanwhile drops it at once.
            if (Player.IsDead) { OwnerOnDeath(); return; }
            if (Player.Source is ScriptedPoseSource) OwnerReset();
        }

        // ---- Proxies & authority ---------------------------------------------------------------------

        // Lodged proxies are re-seated at render time against the anchor's current pose.
        private void LateUpdate()
        {
            // Runs after animation, so the blade follows the anchor's pose as rendered this frame.
            if (!IsSpawned || IsOwner || !m_ProxyLodged || m_ProxyAnchor == null) return;
            if (Remote.Sample(NetClock.RenderTime, m_Cfg.net.maxExtrapolation, out var s) && s.Lodged)
                transform.SetPositionAndRotation(m_ProxyAnchor.TransformPoint(s.lodgePos),
                                                 m_ProxyAnchor.rotation * s.lodgeRot);
        }

        private void Flush()
        {
            if (m_Batch.count == 0) return;
            SubmitSamplesRpc(m_Batch);
            // Only the count resets; the slots are overwritten later.
            m_Batch.count = 0;
        }

        private void FixedUpdate()
        {
            if (!IsSpawned || Player == null) return;

            if (IsOwner) OwnerFixedStep();
            else ProxyFixedStep();
            if (Strikes) RecordTrail();
            // Restores collision with a shield 0.3 s after the blade left it.
            if (m_RestoreShieldAt > 0f && Time.time >= m_RestoreShieldAt)
            {
                if (m_IgnoredShield != null) SetCollisionWith(m_IgnoredShield, true);
                m_IgnoredShield = null;
                m_RestoreShieldAt = -1f;
            }
        }

        private void OwnerFixedStep()
        {
            // The guard steps before the sample is read.
            if (guard != null) guard.Step(follower.TeleportPending);

            var s = new BladeSample
            {
                time = NetClock.FixedNow,
                lifeId = Player.Life.Value.lifeId,
                position = body.position,
                rotation = body.rotation
            };
            if (follower.IsHeld)
            {
                s.flags |= BladeFlags.Held;
                if (follower.HeldHand == Hand.Left) s.flags |= BladeFlags.HeldLeft;
                if (Player.HandTrusted(follower.HeldHand)) s.flags |= BladeFlags.Trusted;
            }
            else if (follower.CurrentMode == SwordPhysicsFollower.Mode.Holstered) s.flags |= BladeFlags.Holstered;
            else if (m_Thrown) s.flags |= BladeFlags.Thrown;
            // The teleport flag is consumed, so it rides on exactly one sample.
            if (follower.ConsumeTeleport()) s.flags |= BladeFlags.Teleported; // coming up off an impact reset
            if (lodge != null) lodge.FillSample(ref s);

            bool holsterTick = follower.CurrentMode == SwordPhysicsFollower.Mode.Holstered
                               && (s.flags & BladeFlags.Teleported) == 0;
            // Holstered samples are thinned to every sixth fixed step. A teleport always sends and
            // restarts the count.
            m_HolsterSkip = holsterTick ? (m_HolsterSkip + 1) % 6 : 0;

            // A dead owner sends no samples.
            if (!Player.IsDead && NetClock.Valid && m_HolsterSkip == 0)
            {
                // A full batch goes out before this sample is added.
                if (m_Batch.count >= BladeSampleBatch.Capacity) Flush();
                m_Batch.samples[m_Batch.count++] = s;
            }

            // Local feedback off the authority stream itself (exact step stride, handles
            // bursts). Skipped while borrowed: the borrower feels its own yank in BorrowerUpdate.
            if (feedback != null && m_HasPrevOwnSample && Strikes && !Borrowed)
                feedback.OwnerStep(m_PrevOwnSample, s);
            // The next step compares against this pose.
            m_PrevOwnSample = s;
            m_HasPrevOwnSample = true;

            // The follower steps after sampling, so a sample holds the pose from before this step.
            follower.Step(Time.fixedDeltaTime);

            // A borrowed blade does not step the lodge; the view shows it unlodged.
            if (Borrowed) { ObserveLodge(false, 0, 0, false, null); return; }

            if (lodge != null)
            {
                lodge.Step(Time.fixedDeltaTime);
                var target = lodge.Target != null ? lodge.Target.NetworkObject
                           : lodge.TargetShield != null ? lodge.TargetShield.NetworkObject : null;
                bool lodged = lodge.IsLodged && target != null;
                // A lodged blade is no longer in flight.
                if (lodged) m_Thrown = false;
                // A shield lodge has no bone, marked by NoBone.
                byte bone = lodge.TargetShield != null ? BladeSample.NoBone : lodge.AnchorBone;
                ObserveLodge(lodged, lodged ? target.NetworkObjectId : 0, bone, lodge.ConsumeRipped(), lodge.Anchor);
            }
        }

        private void ProxyFixedStep()
        {
            // A proxy is always kinematic.
            if (!body.isKinematic) body.isKinematic = true;
            if (!Remote.HasData) return;
            // Every remote peer displays at the same delay off the synced server clock (NetClock).
            if (!Remote.Sample(NetClock.RenderTime, m_Cfg.net.maxExtrapolation, out var s)) return;

            m_RemoteHeld = s.HoldingHand;
            m_RemoteHolstered = (s.flags & BladeFlags.Holstered) != 0;
            m_RemoteThrown = s.Thrown;
            // An anchor that cannot be resolved here counts as not lodged, and the raw pose is
            // shown.
            var anchor = s.Lodged ? ResolveAnchor(s.lodgeTarget, s.lodgeBone) : null;
            m_ProxyLodged = anchor != null;
            m_ProxyAnchor = anchor;
            if (anchor != null) // re-made against the victim's CURRENT pose: held blade holds still
            {
                body.MovePosition(anchor.TransformPoint(s.lodgePos));
                body.MoveRotation(anchor.rotation * s.lodgeRot);
            }
            else { body.MovePosition(s.position); body.MoveRotation(s.rotation); }

            // FX off the received declaration, so every peer reacts to the same replayed stream.
            ObserveLodge(anchor != null, s.lodgeTarget, s.lodgeBone, s.Ripped, anchor);

            // Tell the local player when this blade is lodged in them.
            if (m_ViewLodged && NetworkPlayer.Local != null && s.lodgeTarget == NetworkPlayer.Local.NetworkObjectId
                && s.lodgeBone != BladeSample.NoBone)
                NetworkPlayer.Local.NotifyImpaled();
        }

        private Transform ResolveAnchor(ulong target, byte bone)
        {
            if (NetworkManager == null || NetworkManager.SpawnManager == null) return null;
            if (!NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(target, out var obj) || obj == null) return null;
            if (bone == BladeSample.NoBone)
            {
                var sword = obj.GetComponent<NetworkSword>();
                return sword != null ? sword.transform : null;
            }
            var v = obj.GetComponent<NetworkPlayer>();
            // A bone index past the avatar's bones gives no anchor.
            return v != null && v.avatar != null && bone < v.avatar.bones.Length ? v.avatar.DisplayBone(bone) : null;
        }

        /// <summary>
        /// Edge detection on the lodge declaration in RECEIVE-RING time. This is what every
        /// peer after the owner (including the view) actually acts on; observing the same
        /// stream the view receives prevents the tunnel-in-arrival-then-jump pop (owner's
        /// predicted local timing vs. the audience's ring timing used to put the blink
        /// between them).
        /// </summary>
        private void ObserveLodge(bool lodged, ulong target, byte bone, bool ripped, Transform anchor)
        {
            // No edge when the lodge state, target and bone are all unchanged.
            if (lodged == m_ViewLodged && (!lodged || (target == m_ViewTarget && bone == m_ViewBone))) return;
            // The old lodge ends before a new one starts, so switching targets plays both.
            if (m_ViewLodged) OnUnlodged(ripped);
            m_ViewLodged = lodged;
            m_ViewTarget = target;
            m_ViewBone = bone;
            m_ViewAnchor = lodged ? anchor : null;
            if (lodged) OnLodged(target, bone, anchor);
        }

        /// <summary>FX for everyone who sees the lodge.</summary>
        private void OnLodged(ulong target, byte bone, Transform anchor)
        {
            if (anchor == null || NetworkManager == null || NetworkManager.SpawnManager == null) return;
            if (!NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(target, out var obj)) obj = null;
            if (bone == BladeSample.NoBone)
            {
                var weapon = obj != null ? obj.GetComponent<NetworkSword>() : null;
                // Collision with the shield is ignored while lodged, and any pending restore is
                // cancelled.
                if (weapon != null) { SetCollisionWith(weapon, false); m_IgnoredShield = weapon; m_RestoreShieldAt = -1f; }
                if (!IsOwner) ImpactAudio.Play(ImpactSound.Wood, transform.position, 1f);
                return;
            }
            var victim = obj != null ? obj.GetComponent<NetworkPlayer>() : null;
            Vector3 wound = EntryPoint(victim, out var outward);
            m_ViewWoundL = anchor.InverseTransformPoint(wound);
            m_ViewOutL = anchor.InverseTransformDirection(outward);
            if (!IsOwner) ImpactAudio.Play(ImpactSound.Flesh, wound, 0.85f);
            GoreFX.Spurt(wound, outward, 22f, 1.8f);
            GoreFX.Mist(wound, outward, 0.6f);
            if (m_LodgeDrip != null) Destroy(m_LodgeDrip.gameObject);
            m_LodgeDrip = GoreFX.Stream(victim != null ? victim.transform : null, anchor, wound,
                outward * 0.3f + Vector3.down, 24f, 0f, 0.25f, kind: BleedKind.Capillary);
        }

        private void OnUnlodged(bool ripped)
        {
            if (m_LodgeDrip != null) Destroy(m_LodgeDrip.gameObject);
            m_LodgeDrip = null;
            if (m_ViewBone == BladeSample.NoBone)
            {
                // Collision with the shield returns after 0.3 s, in FixedUpdate.
                m_RestoreShieldAt = Time.time + 0.3f;
                ImpactAudio.Play(ImpactSound.Clash, transform.position, ripped ? 0.9f : 0.5f);
                return;
            }
            // Without an anchor the wound cannot be placed.
            if (m_ViewAnchor == null) return;
            Vector3 wound = m_ViewAnchor.TransformPoint(m_ViewWoundL);
            Vector3 dir = m_ViewAnchor.TransformDirection(m_ViewOutL);
            ImpactAudio.Play(ripped ? ImpactSound.Squelch : ImpactSound.Slice, wound, ripped ? 1f : 0.55f);
            GoreFX.Spurt(wound, dir, ripped ? 50f : 22f, ripped ? 3.6f : 2.2f);
            GoreFX.Mist(wound, dir, ripped ? 1.4f : 0.7f);
            var victim = m_ViewAnchor.GetComponentInParent<NetworkPlayer>();
            if (ripped)
            {
                GoreFX.Chunks(wound, dir, 4);
                // Used when there is no avatar.
                var skin = victim != null && victim.avatar != null ? victim.avatar.SkinColor : new Color(0.74f, 0.72f, 0.69f);
                GoreFX.Gibs(victim != null ? victim.transform : null, wound, dir - transform.up * 0.5f,
                    -transform.up * 0.8f, new GibMix(UnityEngine.Random.Range(1, 3), 0, 1,
                    UnityEngine.Random.value < 0.4f ? 1 : 0), skin, 0.9f);
            }
            GoreFX.Stream(victim != null ? victim.transform : null, m_ViewAnchor, wound, dir + Vector3.down * 0.4f,
                ripped ? 55f : 30f, 4f, ripped ? 1.3f : 0.9f, kind: BleedKind.Capillary);
            if (victim != null && victim.avatar != null)
                victim.avatar.Wound(wound, dir, -transform.up, ripped ? 18f : 8f, ripped ? 2f : 1f,
                    transform.forward, ripped ? 6f : 3f, ImpactType.Slash);
        }

        /// <summary>Wound geometry for FX.</summary>
        private Vector3 EntryPoint(NetworkPlayer victim, out Vector3 outward)
        {
            var def = Def;
            outward = -transform.up;
            var volumes = victim != null ? victim.GetDisplayVolumes() : null;
            // Walks 24 points from base to tip (i/23 from 0 to 1). The first one inside an active
            // region gives the midpoint with the point before it, and the outward normal at that
            // earlier point. Without any hit, 0.7 along the blade.
            Vector3 prev = BladeModel.Base(transform.position, transform.rotation, def);
            if (volumes == null) return BladeModel.PointAt(transform.position, transform.rotation, def, 0.7f);
            for (int i = 0; i < 24; i++)
            {
                Vector3 cur = BladeModel.PointAt(transform.position, transform.rotation, def, i / 23f);
                for (int r = 0; r < volumes.regions.Length; r++)
                {
                    if (!volumes.regionActive[r] || volumes.regions[r].Depth(cur) < 0f) continue;
                    outward = volumes.regions[r].Normal(prev);
                    return Vector3.Lerp(prev, cur, 0.5f);
                }
                prev = cur;
            }
            return BladeModel.PointAt(transform.position, transform.rotation, def, 0.7f);
        }

        // ---- Debug trail -----------------------------------------------------------------------------

        public readonly Queue<(Vector3 p, float speed)> Trail = new();

        private void RecordTrail()
        {
            Vector3 tip = BladeModel.Tip(body.position, body.rotation, Def);
            // Tip speed per fixed step; the first step gives 0.
            float speed = m_HasLastTip ? Vector3.Distance(tip, m_LastTip) / Time.fixedDeltaTime : 0f;
            m_LastTip = tip; m_HasLastTip = true;
            Trail.Enqueue((tip, speed));
            while (Trail.Count > 40) Trail.Dequeue();
            WeaponSounds(speed);
        }

        private void WeaponSounds(float tipSpeed)
        {
            // Holster state edges: draw and sheath sounds on every peer, not just the owner
            bool held = IsOwner ? follower.IsHeld : m_RemoteHeld != Hand.None;
            bool holstered = IsOwner ? follower.CurrentMode == SwordPhysicsFollower.Mode.Holstered
                                     : m_RemoteHolstered;
            bool thrown = IsOwner ? m_Thrown : m_RemoteThrown;
            // 2 held, 1 holstered, 0 otherwise. It starts at -1, so the first step plays neither
            // draw nor sheath.
            sbyte state = (sbyte)(held ? 2 : holstered ? 1 : 0);
            if (state != m_HolsterState)
            {
                if (m_HolsterState == 1 && state == 2) ImpactAudio.Play(ImpactSound.Draw, transform.position, 0.8f);
                else if (m_HolsterState >= 0 && state == 1 && Player != null && !Player.IsDead)
                    ImpactAudio.Play(ImpactSound.Sheath, transform.position, 0.7f);
                m_HolsterState = state;
            }

            // Swing whoosh: fast tip while held or thrown; hysteresis + cooldown so one swing = one sound
            if (tipSpeed > 40f) return; // clock glitch spike: never poison the smoothed speed
            // Each step moves halfway toward the new speed.
            m_TipSpeed = Mathf.Lerp(m_TipSpeed, tipSpeed, 0.5f);
            if (!held && !thrown) { m_SwingArmed = true; return; }
            var h = m_Cfg.handling;
            // Re-arms below the rearm speed, so one swing gives one sound; a further 0.25 s
            // cooldown follows.
            if (m_TipSpeed < h.swingSoundRearmSpeed) { m_SwingArmed = true; return; }
            if (m_SwingArmed && m_TipSpeed > h.swingSoundSpeed && Time.time - m_LastSwing > 0.25f)
            {
                m_SwingArmed = false; m_LastSwing = Time.time;
                Vector3 p = BladeModel.PointAt(body.position, body.rotation, Def, 0.7f);
                // Volume grows from 0 at 0.6 × swingSoundSpeed to full 12 m/s above that. For
                // example, at 10 it is silent at 6 and full at 18.
                ImpactAudio.Play(ImpactSound.Swing, p, Mathf.Clamp01((m_TipSpeed - h.swingSoundSpeed * 0.6f) / 12f));
            }
        }

        // ---- RPCs ------------------------------------------------------------------------------------

        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
        private void RequestPullRpc(Hand hand, RpcParams p = default)
        {
            ServerCombat.Instance?.HandlePullRequest(this, p.Receive.SenderClientId, hand);
        }

        /// <summary>Borrower → server: let go, give the weapon back to its owner.</summary>
        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        private void ReturnBorrowRpc()
        {
            ServerEndBorrow("let go");
        }

        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        private void SubmitSamplesRpc(BladeSampleBatch batch)
        {
            ServerCombat.Instance?.OnBlade(this, batch);
        }

        [Rpc(SendTo.SpecifiedInParams, InvokePermission = RpcInvokePermission.Server)]
        private void RelaySamplesRpc(BladeSampleBatch batch, RpcParams p) { if (!IsServer) ServerAcceptSamples(batch); } // a host took them already

        public void ServerAcceptSamples(in BladeSampleBatch accepted)
        {
            // The owner does not buffer its own samples.
            if (!IsOwner)
            {
                for (int i = 0; i < accepted.count; i++) Remote.Add(accepted.samples[i]);
                // The newest sample's time is what the clock observes.
                if (accepted.count > 0) NetClock.ObserveRemoteSample(accepted.samples[accepted.count - 1].time);
                Remote.Prune(NetClock.Now - m_Cfg.net.historySeconds);
            }
            // Relayed to everyone but the owner.
            if (IsServer) RelaySamplesRpc(accepted, RpcTarget.Not(OwnerClientId, RpcTargetUse.Temp));
        }

        // ---- Borrow control (server) -----------------------------------------------------------------

        private bool m_SavedDontDestroyWithOwner;

        public void ServerBeginBorrow(NetworkPlayer victim)
        {
            if (!IsServer || Borrowed || victim == null) return;
            // Saved here, restored in ServerEndBorrow.
            m_SavedDontDestroyWithOwner = NetworkObject.DontDestroyWithOwner;
            NetworkObject.DontDestroyWithOwner = true; // keep it alive during the ownership move
            Borrower.Value = victim.NetworkObjectId;
            BorrowedAt.Value = NetworkManager.ServerTime.Time;
            NetworkObject.ChangeOwnership(victim.OwnerClientId);
        }

        public void ServerEndBorrow(string why)
        {
            if (!IsServer || !Borrowed) return;
            Borrower.Value = 0;
            NetworkObject.DontDestroyWithOwner = m_SavedDontDestroyWithOwner;
            // With no owner left to return it to, the weapon is despawned.
            if (Player == null || !Player.IsSpawned)
            {
                // The owner is gone: nothing to give it back to, so despawn.
                NetworkObject.Despawn();
                return;
            }
            // Ownership changes only when it differs.
            if (NetworkObject.OwnerClientId != Player.OwnerClientId)
                NetworkObject.ChangeOwnership(Player.OwnerClientId);
            if (m_Cfg.logHitsToConsole) Debug.Log($"[AlsaTo] {Player.name}'s {kind} back to its owner ({why})");
        }

        private void ServerBorrowWatch()
        {
            if (!Borrowed) return;
            // One second past the client's hold time, so the borrower normally returns it first.
            bool timedOut = NetworkManager.ServerTime.Time - BorrowedAt.Value
                            > m_Cfg.handling.pulledOutHoldTime + 1.0;
            // The victim counts as gone if missing, not a player, dead, or no longer the weapon's
            // owning client.
            bool victimGone = !NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(Borrower.Value, out var o)
                              || o == null || o.GetComponent<NetworkPlayer>() == null || o.GetComponent<NetworkPlayer>().IsDead
                              || NetworkObject.OwnerClientId != o.OwnerClientId;
            if (timedOut || victimGone) ServerEndBorrow(timedOut ? "hold time over" : "victim gone");
        }
    }
}
