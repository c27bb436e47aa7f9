/*
 * Runs a bow or crossbow as a small state machine on the owner and repeats each step on the
 * server. OwnerUpdate turns grip and trigger values into press and release edges and feeds them to
 * BowStep or CrossbowStep. Those steps write the state and a byte-sized draw into View and send
 * each finished step (nock, release, cock, load, fire) as a timestamped RPC. On the server the
 * RPCs only add to m_Pending; ServerUpdate drains that queue and ServerHandle checks each request
 * against sampled history before launching the real projectile. LateUpdate then draws the strings
 * and the arrow or bolt models on every non-dedicated peer.
 */
using System.Collections.Generic;
using AlsaTo.Combat;
using AlsaTo.Config;
using AlsaTo.Core;
using AlsaTo.Feedback;
using AlsaTo.Net;
using Unity.Netcode;
using UnityEngine;

namespace AlsaTo.Weapons
{
    /// <summary>
    /// One bow or crossbow.
    /// 
    /// Server-authoritative: the owner runs the nock/draw or cock/load state machine locally, shows a
    /// predicted projectile and sends timestamped requests. The server checks each request against its
    /// pose history and launches the real projectile. A request waits until the history covers its
    /// stamp, or is judged anyway after 0.6 s.
    /// </summary>
    [RequireComponent(typeof(NetworkSword))]
    public sealed class RangedWeapon : NetworkBehaviour
    {
        /// <summary>
        /// Sibling NetworkSword, filled in Awake if left unset; supplies Def, kind, Player, body
        /// and the held-hand queries.
        /// </summary>
        public NetworkSword item;
        [Tooltip("Local arrow/bolt model (no networking) for the hand, the string and predicted shots.")]
        public GameObject ammoVisual;
        [Tooltip("Bow: limb tips (string anchors). Crossbow: prod tips.")]
        public Transform limbTop;
        public Transform limbBottom;
        [Tooltip("Two thin string segments (unit-length along local +Y), stretched each frame.")]
        public Transform stringA;
        public Transform stringB;

        /// <summary>
        /// Grip counts as pressed once it reaches 0.6 and stays pressed until it falls to 0.35 or
        /// below. For example, 0.5 after a press still holds, while 0.3 lets go, so a value
        /// hovering near one threshold cannot toggle every frame.
        /// </summary>
        const float GripOn = 0.6f, GripOff = 0.35f;     // grip hysteresis
        /// <summary>
        /// Owner-side distance in world units from the drawing hand to the nock or rest that
        /// completes a step.
        /// </summary>
        const float NockReach = 0.12f;                  // hand close enough to the string to grab it
        /// <summary>
        /// Server-side limit for the same hand checks, looser than NockReach by 0.14, because the
        /// server measures against sampled history rather than the owner's live pose.
        /// </summary>
        const float ServerReach = 0.26f;                // nock/cock validation: hand-to-nock slack

        /// <summary>
        /// Only the owner writes this and every peer reads it; non-owners render from its state and
        /// quantized draw.
        /// </summary>
        public readonly NetworkVariable<RangedView> View =
            new NetworkVariable<RangedView>(default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);

        SwordDefinition Def => item.Def;
        bool IsBow => item.kind == ItemKind.Bow;
        GameConfig m_Cfg;
        /// <summary>
        /// Starts at -10 so the first shot is not held back by the owner's cooldown check.
        /// </summary>
        float m_LastFire = -10f;
        /// <summary>
        /// Local-only models made by EnsureAmmo and destroyed on despawn.
        /// </summary>
        GameObject m_HandAmmo, m_SeatAmmo;
        bool m_FreeGrip, m_TriggerDown;         // edge detection on grip and trigger
        /// <summary>
        /// The meaning depends on kind. Bow: 0 idle, 1 holding an arrow, 2 nocked. Crossbow: 0
        /// uncocked, 2 cocked, 1 loading a bolt, 3 loaded.
        /// </summary>
        byte m_State;
        /// <summary>
        /// Current draw length from Ballistics.BowShot, in the same units as Def.maxDraw.
        /// </summary>
        float m_Draw;
        /// <summary>
        /// Incremented before each shot, then passed with the same value to the RPC and to
        /// PredictedProjectile.Spawn; wraps after 65535.
        /// </summary>
        ushort m_ShotId;
        /// <summary>
        /// NetClock time at which the crossbow string was grabbed; sent as t0 of CockRpc.
        /// </summary>
        double m_CockStart;
        /// <summary>
        /// Zero means the crossbow string is not being pulled. While pulling it holds the 0..1
        /// fraction of the way from nock to latch.
        /// </summary>
        float m_StringPull;

        void Awake()
        {
            m_Cfg = GameConfig.Instance;
            if (item == null) item = GetComponent<NetworkSword>();
        }

        public override void OnNetworkDespawn()
        {
            // The models are separate instantiated objects, so they are destroyed here rather than
            // with this component.
            if (m_HandAmmo != null) Destroy(m_HandAmmo);
            if (m_SeatAmmo != null) Destroy(m_SeatAmmo);
        }

        /// <summary>
        /// Pose of item.body, used for owner input. DrawVisuals uses this object's own transform
        /// instead.
        /// </summary>
        Pose WeaponPose => new Pose(item.body.position, item.body.rotation);

        void Update()
        {
            // On a host both branches run in the same frame.
            if (!IsSpawned || item.Player == null) return;
            if (IsOwner) OwnerUpdate();
            if (IsServer) ServerUpdate();
        }

        void LateUpdate()
        {
            if (!IsSpawned || item.Player == null || DedicatedServer.Active) return;
            DrawVisuals();
        }

        // ------------------------------------------------------------- owner: the draw

        void OwnerUpdate()
        {
            var p = item.Player;
            Hand holding = item.OwnerHeldHand;

            if (holding == Hand.None || p.IsDead || p.Source == null)
            {
                // A bow loses its arrow and draw when dropped, and the return skips all further
                // input this frame.
                if (IsBow && m_State != 0) { SetState(0, 0f); return; }     // dropped while drawn/nocked
                // A crossbow keeps cocked (2) and loaded (3) when dropped; only a bolt being
                // loaded falls back to cocked.
                if (!IsBow && m_State == 1) SetState(2, 0f);                // loading → fall back to cocked
                return;
            }
            // The drawing hand is always the one opposite the holding hand.
            Hand drawing = holding == Hand.Left ? Hand.Right : Hand.Left;

            // busy drawing hand = holding a blade, or that hand dismembered
            bool freeBusy = false;
            // Another of the player's items held in the drawing hand blocks grabbing arrows, bolts
            // and the string.
            foreach (var o in p.Items)
                if (o != null && o != item && o.OwnerHeldHand == drawing) freeBusy = true;
            if (!p.Dismember.Value.HandUsable(drawing)) freeBusy = true;

            // Grip is read from the drawing hand and trigger from the holding hand.
            p.Source.GetFingerInput(drawing, out var gFree, out _);
            p.Source.GetFingerInput(holding, out _, out var tHeld);

            bool gripWasDown = m_FreeGrip;
            m_FreeGrip = gFree >= GripOn || (m_FreeGrip && gFree > GripOff);
            bool gripDown = m_FreeGrip && !gripWasDown, gripUp = !m_FreeGrip && gripWasDown;
            bool triggerWasDown = m_TriggerDown;
            // Trigger uses its own hysteresis: it presses at 0.7 and releases at 0.4 or below.
            m_TriggerDown = tHeld >= 0.7f || (m_TriggerDown && tHeld > 0.4f);
            // Only a fresh press counts, so holding the trigger never fires twice.
            bool triggerDown = m_TriggerDown && !triggerWasDown;

            p.Source.GetHand(drawing, out var hand, out _, out _);
            Pose w = WeaponPose;

            if (IsBow) BowStep(p, drawing, freeBusy, gripDown, gripUp, hand, w);
            else CrossbowStep(p, drawing, freeBusy, gripDown, gripUp, triggerDown, hand, w, holding);
        }

        /// <summary>
        /// True when the hand is behind or nearly level with the face plane (dot below 0.05), no
        /// more than 0.4 below the head and within 0.7 of it. Example: a hand 0.2 behind and 0.1
        /// above the head gives dot -0.2, y 0.1 and distance about 0.22, which passes.
        /// </summary>
        bool InQuiver(NetworkPlayer p, Vector3 hand)
        {
            p.Source.GetHead(out var headPos, out var headRot, out _);
            // Facing is flattened to the horizontal so looking up or down does not tilt the test,
            // with a fallback when the head looks straight up or down.
            var facing = Vector3.ProjectOnPlane(headRot * Vector3.forward, Vector3.up);
            if (facing.sqrMagnitude < 1e-4f) facing = Vector3.forward;
            facing.Normalize();
            var toHand = hand - headPos;
            return Vector3.Dot(toHand, facing) < 0.05f && toHand.y > -0.4f && toHand.magnitude < 0.7f;
        }

        void BowStep(NetworkPlayer p, Hand free, bool freeBusy, bool gripDown, bool gripUp, Vector3 hand, Pose w)
        {
            var d = Def;
            var nock = w.position + w.rotation * d.nockLocal;

            switch (m_State)
            {
                case 0:     // idle: reach over the shoulder for an arrow
                    // Needs a fresh grip press, not a held grip, so sweeping a closed hand through
                    // the quiver takes nothing.
                    if (gripDown && !freeBusy && InQuiver(p, hand))
                    {
                        SetState(1, 0f);
                        p.Source.SendHaptic(free, 0.3f, 0.04f);
                    }
                    break;

                case 1:     // holding an arrow: bring it to the string to nock
                    // Opening the hand before reaching the string drops the arrow.
                    if (gripUp) { SetState(0, 0f); break; }
                    if (Vector3.Distance(hand, nock) <= NockReach)
                    {
                        SetState(2, 0f);
                        NockRpc(NetClock.Now);
                        ImpactAudio.Play(ImpactSound.Wood, nock, 0.25f);
                        p.Source.SendHaptic(free, 0.4f, 0.05f);
                    }
                    break;

                case 2:     // nocked: draw with the free hand, loose on grip release
                    // The bool result and muzzle/velocity are ignored here; only draw length and
                    // the hand's offset toward the string are used to track the draw.
                    Ballistics.BowShot(d, w, hand, out _, out _, out float draw, out float towardString);
                    // A hand that moves 0.2 toward the string while drawn beyond 0.05 cancels the
                    // draw without a shot.
                    if (towardString > 0.2f && draw > 0.05f) { SetState(0, 0f); break; }     // turned away
                    float oldDraw = m_Draw;
                    m_Draw = draw;
                    // Haptics fire only when the draw changes by more than 0.01. Strength scales
                    // with the draw fraction: a draw of 0.35 with maxDraw 0.7 gives f 0.5, so
                    // 0.205 on the drawing hand and 0.15 on the holding hand.
                    if (Mathf.Abs(m_Draw - oldDraw) > 0.01f)
                    {
                        float f = m_Draw / Mathf.Max(0.01f, d.maxDraw);
                        p.Source.SendHaptic(free, 0.08f + 0.25f * f, 0.02f);
                        p.Source.SendHaptic(item.OwnerHeldHand, 0.05f + 0.2f * f, 0.02f);
                    }
                    // Called every frame while nocked, but View is only written when the quantized
                    // value changes.
                    PushView();
                    if (gripUp)
                    {
                        // loose only on a valid shot once the cooldown has mostly passed
                        if (Ballistics.BowShot(d, w, hand, out var muzzle, out var vel, out _, out _)
                            && Time.time - m_LastFire >= d.fireCooldown * 0.8f)
                        {
                            // The owner waits 80% of fireCooldown here, while ServerHandle checks
                            // the full cooldown between stamped shots.
                            ++m_ShotId;
                            m_LastFire = Time.time;
                            ReleaseRpc(m_ShotId, NetClock.Now);
                            PredictedProjectile.Spawn(ammoVisual, muzzle, vel, item.Player.NetworkObjectId, m_ShotId);
                            ImpactAudio.Play(ImpactSound.Swing, muzzle, Mathf.Clamp01(vel.magnitude / 50f));
                            p.Source.SendHaptic(item.OwnerHeldHand, 0.9f, 0.08f);
                        }
                        // Releasing the grip always returns to idle. If BowShot refused the shot
                        // or the cooldown blocked it, the arrow is gone and no RPC is sent.
                        SetState(0, 0f);
                    }
                    break;
            }
        }

        void CrossbowStep(NetworkPlayer p, Hand free, bool freeBusy, bool gripDown, bool gripUp, bool triggerDown,
                          Vector3 hand, Pose w, Hand holding)
        {
            var d = Def;
            // Three world-space anchors from local offsets: the string at rest, the latch it is
            // pulled to, and the rail where a bolt is seated.
            var nock = w.position + w.rotation * d.nockLocal;
            var latch = w.position + w.rotation * d.latchLocal;
            var rest = w.position + w.rotation * d.restLocal;

            switch (m_State)
            {
                case 0:     // uncocked: take the free hand to the string and pull it back
                    // Grabbing needs a fresh grip press within NockReach of the string while no
                    // pull is already running.
                    if (m_StringPull <= 0f && gripDown && !freeBusy && Vector3.Distance(hand, nock) <= NockReach)
                    {
                        // A tiny positive value marks the pull as started before the hand has
                        // moved at all.
                        m_StringPull = 1e-3f;
                        m_CockStart = NetClock.Now;
                    }
                    if (m_StringPull > 0f)
                    {
                        // This tests the held grip level, not an edge; opening the hand at any
                        // point drops the string back to rest.
                        if (!m_FreeGrip) { m_StringPull = 0f; break; }          // let go early
                        var prod = latch - nock;
                        // Projects the hand onto the nock-to-latch line and clamps the result.
                        // Example: with the latch 0.3 behind the nock and the hand 0.15 along that
                        // line, the pull is 0.045 / 0.09 = 0.5.
                        m_StringPull = Mathf.Clamp01(Vector3.Dot(hand - nock, prod) / Mathf.Max(1e-3f, prod.sqrMagnitude));
                        // Cocking completes inside 0.096 of the latch, tighter than NockReach.
                        if (Vector3.Distance(hand, latch) <= 0.096f)
                        {
                            m_StringPull = 0f;
                            SetState(2, 0f);
                            // Both the grab time and the latch time are sent so the server can
                            // check the hand at each end of the pull.
                            CockRpc(m_CockStart, NetClock.Now);
                            ImpactAudio.Play(ImpactSound.Clash, latch, 0.35f);
                            p.Source.SendHaptic(free, 0.6f, 0.06f);
                            p.Source.SendHaptic(holding, 0.5f, 0.06f);
                        }
                    }
                    break;

                case 2:     // cocked: hand to the quiver for a bolt
                    if (gripDown && !freeBusy && InQuiver(p, hand)) SetState(1, 0f);
                    break;

                case 1:     // loading the bolt
                    // Letting go of the bolt before it reaches the rail returns to cocked.
                    if (gripUp) { SetState(2, 0f); break; }
                    if (Vector3.Distance(hand, rest) <= NockReach)
                    {
                        SetState(3, 0f);
                        LoadRpc(NetClock.Now);
                        ImpactAudio.Play(ImpactSound.Wood, rest, 0.3f);
                        p.Source.SendHaptic(free, 0.4f, 0.05f);
                    }
                    break;

                case 3:     // loaded: pull the trigger
                    // A fresh trigger press fires only after 80% of fireCooldown has passed since
                    // the last shot.
                    if (triggerDown && Time.time - m_LastFire >= d.fireCooldown * 0.8f)
                    {
                        ++m_ShotId;
                        m_LastFire = Time.time;
                        // The crossbow shot depends only on the weapon pose, not on the hand.
                        Ballistics.CrossbowShot(d, w, out var muzzle, out var vel);
                        FireRpc(m_ShotId, NetClock.Now);
                        PredictedProjectile.Spawn(ammoVisual, muzzle, vel, item.Player.NetworkObjectId, m_ShotId);
                        ImpactAudio.Play(ImpactSound.Clash, muzzle, 0.6f);
                        p.Source.SendHaptic(holding, 1f, 0.1f);
                        // After firing the crossbow must be cocked and loaded again.
                        SetState(0, 0f);
                    }
                    break;
            }
        }

        /// <summary>
        /// Every state change also resets the draw and republishes View.
        /// </summary>
        void SetState(byte state, float draw)
        {
            m_State = state;
            m_Draw = draw;
            PushView();
        }

        void PushView()
        {
            if (!IsOwner) return;
            // Draw is quantized to a byte as a fraction of maxDraw. Example: 0.2 of 0.8 gives
            // 63.75, which rounds to 64; values past maxDraw clamp to 255.
            var v = new RangedView
            {
                state = m_State,
                draw = (byte)Mathf.Clamp(Mathf.RoundToInt(m_Draw / Mathf.Max(0.01f, Def.maxDraw) * 255f), 0, 255)
            };
            // Writing only on change avoids sending the same value again.
            if (!v.Equals(View.Value)) View.Value = v;
        }

        // ------------------------------------------------------------- visuals (everyone)

        void DrawVisuals()
        {
            var d = Def;
            // Uses this object's transform, while owner input uses item.body.
            var w = new Pose(transform.position, transform.rotation);
            // The owner renders from its live fields so its own visuals do not wait for the
            // network variable. This copy is not clamped, unlike PushView.
            var v = IsOwner ? new RangedView
            {
                state = m_State,
                draw = (byte)Mathf.RoundToInt(m_Draw / Mathf.Max(0.01f, d.maxDraw) * 255f)
            } : View.Value;

            var p = item.Player;
            var holding = item.ViewHeldHand;
            var free = holding == Hand.Left ? Hand.Right : Hand.Left;
            // State 1 means an arrow or bolt held in the drawing hand for both kinds. The seated
            // bolt depends only on state 3, even when the crossbow is not held.
            bool carrying = holding != Hand.None && v.state == 1;
            bool nocked = IsBow && holding != Hand.None && v.state == 2;
            bool seatAmmo = !IsBow && v.state == 3;

            // Decodes the byte back to a length. Example: 64 / 255 × 0.8 is about 0.2.
            float stretch = v.draw / 255f * d.maxDraw;
            Vector3 nock;
            if (IsBow)
            {
                // Without a nocked arrow the bow string sits at zero draw.
                nock = Ballistics.DrawnNock(d, w, nocked ? stretch : 0f);
            }
            else
            {
                // the string slides from the nock toward the latch (local pull while we are the owner)
                var n0 = w.position + w.rotation * d.nockLocal;
                var n1 = w.position + w.rotation * d.latchLocal;
                // Only the owner in state 0 sees the partial pull. Other peers see the string at
                // the latch in any state from 1 up and at the nock otherwise.
                float pull = IsOwner && m_State == 0 ? m_StringPull : (v.state >= 1 ? 1f : 0f);
                nock = Vector3.Lerp(n0, n1, pull);
            }

            // limb strings: limb tip → nock, both sides
            if (limbTop != null && limbBottom != null)
            {
                Stretch(stringA, limbTop.position, nock);
                Stretch(stringB, limbBottom.position, nock);
            }

            // One hand model serves both the carried and the nocked arrow.
            EnsureAmmo(ref m_HandAmmo, carrying || nocked);
            EnsureAmmo(ref m_SeatAmmo, seatAmmo);

            if (m_HandAmmo != null && m_HandAmmo.activeSelf)
            {
                if (nocked)
                {
                    // nocked: lies on the string, pointing at the rest
                    var restL = w.position + w.rotation * d.restLocal;
                    var axis = restL - nock;
                    // If the nock and rest coincide, the weapon's forward axis is used instead.
                    axis = axis.sqrMagnitude > 1e-6f ? axis.normalized : w.rotation * Vector3.forward;
                    // The model sits projectileLength ahead of the nock along the axis toward the
                    // rest, facing the rest.
                    m_HandAmmo.transform.SetPositionAndRotation(nock + axis * d.projectileLength,
                                                                Quaternion.LookRotation(axis, w.rotation * Vector3.up));
                }
                else if (p != null && p.HasDisplayPose)
                {
                    // carried in the drawing hand
                    var pose = p.DisplayPose;
                    var hp = pose.HandPos(free);
                    var hr = pose.HandRot(free);
                    // Placed along the hand's forward axis, projectileLength minus 0.06 ahead of
                    // the hand position, with the hand's rotation.
                    m_HandAmmo.transform.SetPositionAndRotation(hp + hr * Vector3.forward * (d.projectileLength - 0.06f), hr);
                }
            }
            if (m_SeatAmmo != null && m_SeatAmmo.activeSelf)
                m_SeatAmmo.transform.SetPositionAndRotation(w.position + w.rotation * Ballistics.SeatedBoltTip(d), w.rotation);
        }

        void EnsureAmmo(ref GameObject go, bool show)
        {
            // Created lazily the first time it is needed; after that it is only shown or hidden,
            // not destroyed.
            if (show && go == null && ammoVisual != null) go = Instantiate(ammoVisual);
            if (go != null && go.activeSelf != show) go.SetActive(show);
        }

        /// <summary>Place, orient and scale a string segment so it spans A→B.</summary>
        static void Stretch(Transform seg, Vector3 a, Vector3 b)
        {
            // Puts the segment at the midpoint, turns its +Y toward B and sets the Y scale to half
            // the span. Spans shorter than 1e-4 are left unchanged.
            if (seg == null) return;
            var delta = b - a;
            float len = delta.magnitude;
            if (len < 1e-4f) return;
            seg.position = (a + b) * 0.5f;
            seg.rotation = Quaternion.FromToRotation(Vector3.up, delta / len);
            var s = seg.localScale;
            seg.localScale = new Vector3(s.x, len * 0.5f, s.z);
        }

        // ------------------------------------------------- owner → server requests

        struct Request { public RequestKind kind; public ushort shotId; public double t0, t1; public float received; }
        enum RequestKind : byte { Nock, Release, Cock, Load, Fire }

        /// <summary>
        /// Server-only queue of owner requests waiting for the pose history to catch up.
        /// </summary>
        readonly List<Request> m_Pending = new List<Request>();
        /// <summary>
        /// Negative infinity lets the first stamped shot pass the server cooldown.
        /// </summary>
        double m_SvLastShot = double.NegativeInfinity;
        /// <summary>
        /// The server's own copy of nocked, cocked and loaded, rebuilt only from accepted requests.
        /// </summary>
        bool m_SvNocked, m_SvCocked, m_SvLoaded;
        double m_SvNockTime;
        /// <summary>
        /// lifeId seen last frame; a change clears the server flags.
        /// </summary>
        ushort m_SvLife;

        /// <summary>
        /// Only the owner may invoke these RPCs; on the server each one just queues a request,
        /// using the single stamp as both t0 and t1.
        /// </summary>
        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        void NockRpc(double t) => Enqueue(RequestKind.Nock, 0, t, t);

        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        void ReleaseRpc(ushort shotId, double t) => Enqueue(RequestKind.Release, shotId, t, t);

        /// <summary>
        /// Cocking carries separate grab (t0) and latch (t1) stamps.
        /// </summary>
        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        void CockRpc(double t0, double t1) => Enqueue(RequestKind.Cock, 0, t0, t1);

        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        void LoadRpc(double t) => Enqueue(RequestKind.Load, 0, t, t);

        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        void FireRpc(ushort shotId, double t) => Enqueue(RequestKind.Fire, shotId, t, t);

        void Enqueue(RequestKind kind, ushort shotId, double t0, double t1)
        {
            // When more than 16 requests are waiting, new ones are dropped, so the queue holds at
            // most 17.
            if (m_Pending.Count > 16) return;
            // Arrival is stamped with unscaled time so the 0.6 s wait is not affected by time
            // scale.
            m_Pending.Add(new Request { kind = kind, shotId = shotId, t0 = t0, t1 = t1, received = Time.unscaledTime });
        }

        // ------------------------------------------------------------- server side

        void ServerUpdate()
        {
            var p = item.Player;
            var sc = ServerCombat.Instance;
            // Without a player or server simulation, queued requests are discarded rather than
            // kept.
            if (p == null || sc == null || sc.Simulation == null) { m_Pending.Clear(); return; }

            // a new life or death resets the server's state machine
            if (p.Life.Value.lifeId != m_SvLife || p.IsDead)
            {
                // On a new life or while dead, the server's nocked, cocked and loaded flags are
                // cleared.
                m_SvLife = p.Life.Value.lifeId;
                m_SvNocked = m_SvCocked = m_SvLoaded = false;
            }

            double now = NetworkManager.ServerTime.Time;
            for (int i = 0; i < m_Pending.Count; i++)
            {
                var r = m_Pending[i];
                // wait until the history covers the stamp, or stop waiting after 0.6 s
                if (Time.unscaledTime - r.received <= 0.6f && !sc.HistoryCovers(p, item, r.t1)) continue;
                // Decrementing i keeps the loop on the item that has moved into this slot.
                m_Pending.RemoveAt(i--);
                // Requests from a dead player are removed without being judged.
                if (p.IsDead) continue;
                var err = ServerHandle(r, now, sc, p);
                // A refusal is only logged when logHitsToConsole is on; nothing is sent back to
                // the owner.
                if (err != null && m_Cfg.logHitsToConsole)
                    Debug.Log($"[AlsaTo] {p.name} {item.kind} {r.kind} rejected: {err}");
            }
        }

        /// <summary>Applies one request against its stamped snapshot; returns null on success, a reason on refusal.</summary>
        string ServerHandle(in Request r, double now, ServerCombat sc, NetworkPlayer p)
        {
            var net = m_Cfg.net;
            // Rejects t1 too far ahead of or behind server time and any t0 later than t1.
            if (r.t1 > now + net.maxFutureStamp || r.t1 < now - net.maxPastStamp || r.t0 > r.t1)
                return "timestamp out of range";

            if (!sc.TrySampleItem(item, r.t1, out var s) || !s.Held) return "weapon not held at that time";
            // The drawing hand comes from the holding hand at the stamp, not the current one,
            // while HandUsable uses the current dismember value.
            var drawing = s.HoldingHand == Hand.Left ? Hand.Right : Hand.Left;
            if (!p.Dismember.Value.HandUsable(drawing)) return "drawing hand is gone";
            if (!sc.TrySampleHand(p, drawing, r.t1, out var hand)) return "no pose at that time";
            var w = new Pose(s.position, s.rotation);
            var d = Def;

            switch (r.kind)
            {
                case RequestKind.Nock:
                    if (!IsBow) return "not a bow";
                    if (Vector3.Distance(hand, w.position + w.rotation * d.nockLocal) > ServerReach) return "hand not at the string";
                    m_SvNocked = true;
                    m_SvNockTime = r.t1;
                    return null;

                case RequestKind.Release:
                    if (!IsBow) return "not a bow";
                    // A release must come between 0.08 and 30 s after the accepted nock.
                    if (!m_SvNocked || r.t1 - m_SvNockTime < 0.08 || r.t1 - m_SvNockTime > 30.0) return "no arrow nocked";
                    // The nock is cleared before the remaining checks, so even a refused release
                    // uses up the arrow.
                    m_SvNocked = false;
                    if (r.t1 - m_SvLastShot < d.fireCooldown) return "too fast";
                    // A false BowShot result is reported as a short draw using the draw length it
                    // produced.
                    if (!Ballistics.BowShot(d, w, hand, out var muzzle, out var vel, out float draw, out float off))
                        return $"draw too short ({draw:F2} m)";
                    // The hand may sit at most 0.22 off the draw line.
                    if (off > 0.22f) return $"hand off the draw line ({off:F2} m)";
                    m_SvLastShot = r.t1;
                    // The projectile is launched at the stamped time t1 with the shot id the owner
                    // chose.
                    sc.LaunchProjectile(item, muzzle, vel, r.t1, r.shotId, bolt: false);
                    return null;

                case RequestKind.Cock:
                    if (IsBow) return "not a crossbow";
                    // A pull must take between 0.12 and 8 s from grab to latch.
                    if (r.t1 - r.t0 < 0.12 || r.t1 - r.t0 > 8.0) return "implausible cocking time";
                    // Checks the start of the pull against history sampled at t0.
                    if (!sc.TrySampleItem(item, r.t0, out var s0) || !sc.TrySampleHand(p, drawing, r.t0, out var hand0))
                        return "no history for cocking start";
                    var nock0 = s0.position + s0.rotation * d.nockLocal;
                    var latch = w.position + w.rotation * d.latchLocal;
                    if (Vector3.Distance(hand0, nock0) > ServerReach)
                        return "string not taken at the front";
                    if (Vector3.Distance(hand, latch) > ServerReach)
                        return "string not pulled to the latch";
                    m_SvCocked = true;
                    // Cocking again clears any loaded bolt.
                    m_SvLoaded = false;
                    return null;

                case RequestKind.Load:
                    if (IsBow) return "not a crossbow";
                    if (!m_SvCocked) return "not cocked";
                    if (Vector3.Distance(hand, w.position + w.rotation * d.restLocal) > ServerReach) return "bolt not on the rail";
                    m_SvLoaded = true;
                    return null;

                case RequestKind.Fire:
                    if (IsBow) return "not a crossbow";
                    if (!m_SvCocked || !m_SvLoaded) return "not cocked and loaded";
                    if (r.t1 - m_SvLastShot < d.fireCooldown) return "too fast";
                    // Both flags are cleared before launch, so each bolt needs a new cock and
                    // load.
                    m_SvCocked = m_SvLoaded = false;
                    m_SvLastShot = r.t1;
                    Ballistics.CrossbowShot(d, w, out var origin, out var v);
                    sc.LaunchProjectile(item, origin, v, r.t1, r.shotId, bolt: true);
                    return null;

                default:
                    return "unknown request";
            }
        }
    }
}
