/*
 * Keeps a physics prop in step across the network: the client that owns it runs real physics, and
 * every other peer holds it kinematic and follows what it is sent. On each network tick the owner
 * sends a moving sample, or sends one rest pose once it has been still for a while. The server
 * checks those reports, publishes rest poses through Rest, and decides who may take ownership, who
 * struck whom, and when the prop breaks. Rest and Hold are server-written and drive the
 * non-owners. Configure must run again whenever ownership changes, because each path is gated by
 * Simulates.
 */
using System.Collections.Generic;
using AlsaTo.Core;
using AlsaTo.Phys;
using Unity.Netcode;
using UnityEngine;

namespace AlsaTo.Net
{
    [RequireComponent(typeof(Rigidbody))]
    public sealed partial class NetworkProp : NetworkBehaviour
    {
        /// <summary>
        /// Registry of spawned props; entries are added on network spawn and removed on despawn.
        /// </summary>
        public static readonly List<NetworkProp> All = new();

        [Tooltip("What it is called when it kills (\"a barrel\").")]
        public string title = "a crate";

        /// <summary>
        /// Each published rest carries a seq from m_RestSeq, so two rests at the same pose still
        /// differ.
        /// </summary>
        public readonly NetworkVariable<PropRest> Rest = new(writePerm: NetworkVariableWritePermission.Server);
        public readonly NetworkVariable<PropHold> Hold = new(writePerm: NetworkVariableWritePermission.Server);

        private Rigidbody m_Body;
        private PhysProp m_Prop;
        /// <summary>
        /// Interpolation buffer for the remote path, constructed with 64 as its argument; it is
        /// cleared whenever authority changes or a rest pose is snapped to.
        /// </summary>
        private readonly SnapshotBuffer<PropSample> m_Remote = new(64);
        private bool m_Broken;
        private float m_NextRequest, m_NextHit;
        private float m_StillFor;
        private Vector3 m_PrevVelocity;
        /// <summary>
        /// Starts at -1 so the first tick seen always sends.
        /// </summary>
        private int m_LastSentTick = -1;
        private ushort m_RestSeq;
        /// <summary>
        /// Starts true, but Configure clears it on spawn, so a new owner sends one rest once the
        /// prop settles.
        /// </summary>
        private bool m_SentRest = true;
        private PropSample m_ServerLast;
        private float m_ServerPeak;
        private double m_ServerPeakTime;
        private double m_ServerLastHit;
        private float m_NextServerCheck;
        private Pose m_Home;

        /// <summary>
        /// A dedicated server never simulates, even for props it owns; only an owning client or
        /// host does.
        /// </summary>
        public bool Simulates => IsSpawned && IsOwner && !DedicatedServer.Active;
        public bool Held => Hold.Value.holder != 0;
        public float Mass => m_Prop != null ? m_Prop.mass : (m_Body != null ? m_Body.mass : 1f);
        public bool Broken => m_Broken;
        public Vector3 ServerPosition => transform.position;

        /// <summary>
        /// Falls back to 0 when there is no NetworkManager.
        /// </summary>
        private static double ServerNow => NetworkManager.Singleton != null ? NetworkManager.Singleton.ServerTime.Time : 0;

        private void Awake()
        {
            m_Body = GetComponent<Rigidbody>();
            m_Prop = GetComponent<PhysProp>();
        }

        public override void OnNetworkSpawn()
        {
            All.Add(this);
            // The server records the spawn pose as home and publishes it as the first rest;
            // clients snap to whatever rest is already replicated, because the change handler is
            // only attached afterwards.
            if (IsServer)
            {
                // The prop belongs to the world, not to whoever authored it,
                // and certainly not to a host who might walk off.
                NetworkObject.DontDestroyWithOwner = true;
                m_Home = new Pose(transform.position, transform.rotation);
                Rest.Value = new PropRest { position = transform.position, rotation = transform.rotation, resting = true, seq = ++m_RestSeq };
            }
            else
            {
                ApplyRest(Rest.Value);
            }
            Rest.OnValueChanged += OnRestChanged;
            Configure();
        }

        public override void OnNetworkDespawn()
        {
            All.Remove(this);
            Rest.OnValueChanged -= OnRestChanged;
        }

        public override void OnGainedOwnership() => Configure();
        public override void OnLostOwnership() => Configure();

        /// <summary>
        /// Simulated by exactly one brain at a time. Dynamic on the owner,
        /// kinematic everywhere else.
        /// </summary>
        private void Configure()
        {
            // Switching to kinematic clears velocities first, and only when the body was dynamic.
            bool owner = Simulates;
            if (m_Body != null)
            {
                if (!owner && !m_Body.isKinematic)
                {
                    m_Body.linearVelocity = Vector3.zero;
                    m_Body.angularVelocity = Vector3.zero;
                }
                m_Body.isKinematic = !owner;
            }
            m_Remote.Clear();
            m_SentRest = false;
            m_StillFor = 0f;
            // Non-owning clients snap to the current rest so they do not keep a pose left over
            // from simulating it themselves.
            if (!owner && !IsServer) ApplyRest(Rest.Value);
            if (m_Prop != null) m_Prop.AuthorityChanged(owner);
        }

        private void OnRestChanged(PropRest prev, PropRest cur)
        {
            // The server and the owner ignore rest changes; the server writes them and the owner
            // has its own physics.
            if (!IsServer && !Simulates) ApplyRest(cur);
        }

        private void ApplyRest(in PropRest r)
        {
            // Moving samples are not handled here; only a resting pose is applied. Clearing the
            // buffer stops older samples from dragging the prop away from it.
            if (!r.resting) return;
            m_Remote.Clear();
            transform.SetPositionAndRotation(r.position, r.rotation);
            if (m_Body != null)
            {
                m_Body.position = r.position;
                m_Body.rotation = r.rotation;
            }
        }

        private void FixedUpdate()
        {
            // This is what LAST THIS FRAME hit something with. Measured after
            // contact resolution, a wall landing resets it, and the wall
            // would never be heard.
            if (Simulates && m_Body != null && !m_Body.isKinematic) m_PrevVelocity = m_Body.linearVelocity;
        }

        private void Update()
        {
            if (!IsSpawned) return;
            if (IsServer) ServerWatch();
            // The server's check runs even on a dedicated server or a broken prop; all the local
            // work after it does not.
            if (DedicatedServer.Active || m_Broken) return;
            if (Simulates) AuthorityUpdate(); else RemoteUpdate();
        }

        // ------------------------------------------------------------------
        // Owner: physics free-runs; the network is only told where things are
        // ------------------------------------------------------------------

        private void AuthorityUpdate()
        {
            if (m_Body == null || !NetClock.Valid) return;

            // Still means not held and either asleep or below 0.03 m/s linear and 0.05 rad/s
            // angular. The timer grows every frame, before the tick gate, so it measures real
            // time.
            bool still = !(m_Prop && m_Prop.IsHeld) &&
                (m_Body.IsSleeping() || (m_Body.linearVelocity.sqrMagnitude < 0.03f * 0.03f &&
                 m_Body.angularVelocity.sqrMagnitude < 0.05f * 0.05f));
            m_StillFor = still ? m_StillFor + Time.deltaTime : 0f;

            // ONE send per network tick, here, so the rate cannot drift with
            // the owner's frame rate or double up.
            int tick = NetworkManager.ServerTime.Tick;
            // Update runs every frame, so this gate sends at most once per server tick.
            if (tick == m_LastSentTick) return;
            m_LastSentTick = tick;

            // While moving, or settled for under 0.35 s, a full sample goes out each tick. After
            // that a single rest is sent and nothing more until the prop moves again and clears
            // m_SentRest.
            if (m_StillFor < 0.35f)
            {
                m_SentRest = false;
                SubmitStateRpc(new PropSample
                {
                    time = NetClock.Now,
                    position = m_Body.position,
                    rotation = m_Body.rotation,
                    velocity = m_Body.linearVelocity,
                });
            }
            else if (!m_SentRest)
            {
                m_SentRest = true;
                SubmitRestRpc(m_Body.position, m_Body.rotation);
            }
        }

        // ------------------------------------------------------------------
        // Anyone else: watch it. And take it, if nobody owns it / theirs left.
        // ------------------------------------------------------------------

        private void RemoteUpdate()
        {
            // Clients interpolate only while the prop is not resting; a resting prop stays where
            // ApplyRest put it.
            if (!IsServer && !Rest.Value.resting && m_Remote.HasData &&
                m_Remote.Sample(NetClock.RenderTime, 0.12f, out var s))
            {
                transform.SetPositionAndRotation(s.position, s.rotation);
            }

            // Anyone may adopt a prop whose owner is not around: the host,
            // a disconnected player, or nobody at all.
            if (!Rest.Value.resting && OwnerClientId == NetworkManager.ServerClientId &&
                NetworkPlayer.Local != null && !NetworkPlayer.Local.IsDead)
            {
                RequestAuthority(false);
            }
        }

        /// <summary>
        /// Rate-limited on the caller: grabs may retry after 0.12 s, other claims after 0.3 s. The
        /// server still decides whether to agree.
        /// </summary>
        public void RequestAuthority(bool grab)
        {
            if (!IsSpawned || Simulates || DedicatedServer.Active) return;
            if (Time.time < m_NextRequest) return;
            m_NextRequest = Time.time + (grab ? 0.12f : 0.3f);
            RequestAuthorityRpc(grab);
        }

        // ------------------------------------------------------------------
        // Hits: the owner's contact, refereed by the server
        // ------------------------------------------------------------------

        private void OnCollisionEnter(Collision c)
        {
            if (!IsSpawned || DedicatedServer.Active || m_Broken || c.contactCount == 0) return;
            var layer = c.collider.gameObject.layer;

            // As owner, only contacts with remote players' bodies count as hits; a player's own
            // avatar and dead players are skipped, and there is a 0.3 s local cooldown.
            if (Simulates)
            {
                if (layer != Layers.RemoteBody) return;

                var victim = c.collider.GetComponentInParent<NetworkPlayer>();
                if (victim == null || victim == NetworkPlayer.Local || victim.IsDead) return;
                if (Time.time < m_NextHit) return;

                // Uses the pre-contact velocity when it is faster; otherwise it keeps that
                // direction with the contact speed. For example, prev (3,0,0) and a relative speed
                // of 5 give (5,0,0). A zero prev normalizes to zero and fails the 0.6 m/s floor.
                var v = m_PrevVelocity.sqrMagnitude > c.relativeVelocity.sqrMagnitude
                    ? m_PrevVelocity : m_PrevVelocity.normalized * c.relativeVelocity.magnitude;
                if (v.sqrMagnitude < 0.6f * 0.6f) return;
                m_NextHit = Time.time + 0.3f;
                if (SmokeTest.Active)
                    Debug.Log($"SMOKE: {name} struck {victim.Name} at {v.magnitude:F1} m/s; told the server");
                HitRpc(victim.NetworkObjectId, c.GetContact(0).point, v);
                return;
            }

            // Someone else's prop hit something of mine. Claim it and send it
            // back out.
            if (layer == Layers.Tablet)
            {
                RequestAuthority(false);
            }
            else if (layer == Layers.Prop || layer == Layers.Gib)
            {
                // Only a dynamic body here implies this peer simulates it, so kinematic copies of
                // other props do not trigger claims.
                var body = c.rigidbody;
                if (body != null && !body.isKinematic) RequestAuthority(false);
            }
        }

        /// <summary>Called by the local prop when its grab changes —
        /// include the support hand's attach so two hands don't fight over it.</summary>
        public void HoldChanged()
        {
            // Poses are stored relative to the prop, so receivers rebuild them from their own copy
            // of its transform. With nothing valid held, a default (holder 0) is sent, which means
            // released.
            if (!Simulates || m_Prop == null) return;
            PropHold h = default;
            var hand = m_Prop.HeldHand;
            if (hand != Hand.None && m_Prop.TryGetHandPose(hand, out var p))
            {
                h.holder = 1; h.hand = (byte)hand;
                h.handPos = transform.InverseTransformPoint(p.position);
                h.handRot = Quaternion.Inverse(transform.rotation) * p.rotation;
                var support = m_Prop.SupportHand;
                var sp = m_Prop.SupportAttach;
                if (support != Hand.None && sp != null)
                {
                    h.supportHand = (byte)support;
                    h.supportPos = transform.InverseTransformPoint(sp.position);
                    h.supportRot = Quaternion.Inverse(transform.rotation) * sp.rotation;
                }
            }
            SetHoldRpc(h);
        }

        public bool TryGetHandPose(ulong playerObjectId, Hand hand, out Pose pose)
        {
            pose = default;
            var h = Hold.Value;
            // holder is compared with a player's network object id; a hand matching neither the
            // main nor the support slot gets no pose.
            if (h.holder == 0 || h.holder != playerObjectId || hand == Hand.None) return false;
            if (h.hand == (byte)hand)
                pose = new Pose(transform.TransformPoint(h.handPos), transform.rotation * h.handRot);
            else if (h.supportHand == (byte)hand)
                pose = new Pose(transform.TransformPoint(h.supportPos), transform.rotation * h.supportRot);
            else
                return false;
            return true;
        }

        public void ReportBreak(Vector3 at, Vector3 blow)
        {
            if (!Simulates || m_Broken) return;
            BreakRpc(at, blow);
        }

        // ------------------------------------------------------------------
        // RPCs
        // ------------------------------------------------------------------

        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        private void BreakRpc(Vector3 at, Vector3 blow)
        {
            // The server accepts a break only for a breakable prop, with finite values, and a
            // point within 3 m of its server position. It then clears the hold, broadcasts a blow
            // capped at 20, and despawns after 0.25 s so clients can play the break first.
            if (m_Broken || !m_Prop || m_Prop.breakImpulse <= 0f) return;
            if (!Finite(at) || !Finite(blow)) return;
            if ((at - transform.position).sqrMagnitude > 3f * 3f) return;

            m_Broken = true;
            Hold.Value = default;
            BrokenRpc(at, Vector3.ClampMagnitude(blow, 20f));
            Invoke(nameof(ServerRemove), 0.25f);
        }
        /// <summary>
        /// Rechecked because the object may already have been despawned during the delay.
        /// </summary>
        private void ServerRemove() { if (IsSpawned && IsServer) NetworkObject.Despawn(true); }

        [Rpc(SendTo.ClientsAndHost)]
        private void BrokenRpc(Vector3 at, Vector3 blow)
        {
            m_Broken = true;
            if (DedicatedServer.Active || !m_Prop) return;
            // destroy is false because removal is left to the server's despawn.
            m_Prop.BreakLocal(at, blow, destroy: false);
        }

        private static NetworkPlayer PlayerOf(ulong clientId)
        {
            foreach (var p in NetworkPlayer.All)
                if (p != null && p.IsSpawned && !p.IsBot.Value && p.OwnerClientId == clientId) return p;
            return null;
        }

        private static bool Finite(Vector3 v) =>
            !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z) &&
            !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);

        /// <summary>
        /// Bounds: |x| and |z| up to 150, y from -30 to 80, speed up to 30, and a timestamp within
        /// 1.5 s of server time.
        /// </summary>
        private static bool Plausible(Vector3 position, Vector3 velocity, double time, double now)
        {
            if (!Finite(position) || !Finite(velocity)) return false;
            if (Mathf.Abs(position.x) > 150f || Mathf.Abs(position.z) > 150f ||
                position.y < -30f || position.y > 80f) return false;
            if (velocity.sqrMagnitude > 30f * 30f) return false;
            return System.Math.Abs(time - now) < 1.5;
        }

        /// <summary>The prop didn't make it back; give it back to the set.</summary>
        private void ServerSendHome()
        {
            // Returns the prop to the spawn pose, resets the server's tracking, publishes a fresh
            // rest, and hands ownership back to the server if a client held it.
            Hold.Value = default;
            transform.SetPositionAndRotation(m_Home.position, m_Home.rotation);
            m_ServerLast = default;
            m_ServerPeak = 0f;
            Rest.Value = new PropRest { position = m_Home.position, rotation = m_Home.rotation, resting = true, seq = ++m_RestSeq };
            if (OwnerClientId != NetworkManager.ServerClientId) NetworkObject.RemoveOwnership();
        }

        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        private void SubmitRestRpc(Vector3 position, Quaternion rotation)
        {
            // Position is the only real test here: velocity is zero and both times are server
            // time.
            if (m_Broken || !Plausible(position, Vector3.zero, ServerNow, ServerNow)) return;
            // The 4 m jump check applies only once a sample time has been recorded.
            // RequestAuthorityRpc zeroes it, so a new owner's first rest is not measured against
            // the old pose.
            if (m_ServerLast.time > 0)
            {
                var gap = position - transform.position;
                if (gap.sqrMagnitude > 4f * 4f) return;
            }
            transform.SetPositionAndRotation(position, rotation);
            m_ServerLast.position = position;
            m_ServerLast.rotation = rotation;
            m_ServerLast.velocity = Vector3.zero;
            Rest.Value = new PropRest { position = position, rotation = rotation, resting = true, seq = ++m_RestSeq };
        }

        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
        private void RequestAuthorityRpc(bool grab, RpcParams rpcParams = default)
        {
            var sender = rpcParams.Receive.SenderClientId;
            if (m_Broken || sender == OwnerClientId) return;

            var by = PlayerOf(sender);
            if (by == null || by.IsDead || !by.HasDisplayPose) return;
            var from = by.DisplayPose.headPos - transform.position;
            // The claimant's head must be within 4.5 m of the prop on the server.
            if (from.sqrMagnitude > 4.5f * 4.5f) return;

            // Stealing from another human needs a reason.
            if (OwnerClientId != NetworkManager.ServerClientId)
            {
                if (Held) return;
                // A prop owned by another client is refused while held, or while it was last
                // reported moving within 0.4 s faster than 4 m/s for a grab or 1.2 m/s otherwise.
                if (!Rest.Value.resting &&
                    ServerNow - m_ServerLast.time < 0.4 &&
                    m_ServerLast.velocity.magnitude > (grab ? 4f : 1.2f)) return;
            }

            // Ownership always moves with a cleared hold.
            Hold.Value = default;
            m_ServerLast.time = 0;
            NetworkObject.ChangeOwnership(sender);
        }

        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        private void HitRpc(ulong victimId, Vector3 point, Vector3 blow, RpcParams rpcParams = default)
        {
            var now = ServerNow;
            // This server-side cooldown of 0.25 s per prop is separate from the owner's 0.3 s one.
            if (m_Broken || now - m_ServerLastHit < 0.25) return;
            if (!Finite(point) || !Finite(blow)) return;
            m_ServerLastHit = now;
            // Use the speed it had when it was actually moving, not whatever it
            // has been reduced to by the time the message lands. If they have
            // dropped it, it has been dropped, and that is not a killing hit.
            var recent = (now - m_ServerPeakTime) < 0.8 ? m_ServerPeak : m_ServerLast.velocity.magnitude;
            // The applied speed is the smallest of the reported blow, the recent real speed scaled
            // up, and 18. For example, a blow of 10 with a recent peak of 4 gives min(10, 6.9, 18)
            // = 6.9, sent in the blow's direction.
            var speed = Mathf.Min(blow.magnitude,        // what the mass applied
                recent * 1.35f + 1.5f,                   // what was actually being moved
                18f);
            if (ServerCombat.Instance != null)
                ServerCombat.Instance.HandlePropHit(this, rpcParams.Receive.SenderClientId,
                    victimId, point, blow.normalized * speed);
        }

        private void ServerWatch()
        {
            // Throttled to every 0.4 s of unscaled time.
            if (Time.unscaledTime < m_NextServerCheck) return;
            m_NextServerCheck = Time.unscaledTime + 0.4f;

            // A prop left held by someone who is no longer around is given back.
            var h = Hold.Value;
            if (h.holder == 0) return;
            // A prop owned by the server client but not by a host has no human simulating it, so
            // any hold on it is stale.
            bool stale = OwnerClientId == NetworkManager.ServerClientId && !IsHost;
            if (!stale)
            {
                var body = NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(h.holder, out var no) ? no : null;
                var holder = body != null ? body.GetComponent<NetworkPlayer>() : null;
                // A hold also lapses when its holder object is gone or dead, no longer owns the
                // prop, or is knocked down at the current server time.
                stale = holder == null || holder.IsDead ||
                    holder.OwnerClientId != OwnerClientId || holder.Knock.Value.ActiveAt(ServerNow);
            }
            if (stale) Hold.Value = default;
        }
    }
}
