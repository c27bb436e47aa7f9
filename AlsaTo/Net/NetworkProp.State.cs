using AlsaTo.Config;
using Unity.Netcode;
using UnityEngine;

namespace AlsaTo.Net
{
    public sealed partial class NetworkProp
    {
        // ------------------------------------------------------------------
        // State: the owner's samples, kept by the server, watched by the rest
        // ------------------------------------------------------------------

        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        private void SubmitStateRpc(PropSample s, RpcParams rpcParams = default)
        {
            // Late words from whoever had it before count for nothing.
            if (m_Broken || rpcParams.Receive.SenderClientId != OwnerClientId) return;
            // Read once, so the fall check, the plausibility window and the peak timestamp all use
            // the same server time.
            var now = ServerNow;

            // Fallen out of the world: it is not coming back by itself.
            if (Finite(s.position) && s.position.y < m_Home.position.y - 8f)
            {
                // Checked before plausibility. A sample far below home returns the prop even when
                // it is already out of the accepted bounds.
                ServerSendHome();
                return;
            }
            // Rejects non-finite values, positions outside ±150 m in x and z or outside -30..80 m
            // in y, speeds over 30 m/s, and sample times more than 1.5 s from server time.
            if (!Plausible(s.position, s.velocity, s.time, now)) return;
            if (m_ServerLast.time > 0)
            {
                var gap = s.position - transform.position;
                // Once a sample has been accepted (time > 0), a jump of more than 4 m from the
                // last pose is dropped. RequestAuthorityRpc zeroes the time, so a new owner's
                // first sample may land anywhere.
                if (gap.sqrMagnitude > 4f * 4f) return;
            }

            transform.SetPositionAndRotation(s.position, s.rotation);
            m_ServerLast = s;

            // The fastest it has been moved lately: what a hit is measured against.
            var speed = s.velocity.magnitude;
            // Keeps the highest speed seen, but lets a lower one replace it after 0.8 s. For
            // example, 6 m/s at t=0 holds against 2 m/s at t=0.5 and is replaced by a 2 m/s sample
            // at t=0.8.
            if (speed >= m_ServerPeak || now - m_ServerPeakTime >= 0.8)
            {
                m_ServerPeak = speed;
                m_ServerPeakTime = now;
            }

            // Written only on the resting-to-moving edge, so a moving prop does not rewrite the
            // network variable every sample.
            if (Rest.Value.resting)
                Rest.Value = new PropRest { position = s.position, rotation = s.rotation, resting = false, seq = ++m_RestSeq };
            // The owner is left out; it simulates the prop itself.
            RelayStateRpc(s, RpcTarget.Not(OwnerClientId, RpcTargetUse.Temp));
        }

        [Rpc(SendTo.SpecifiedInParams, InvokePermission = RpcInvokePermission.Server)]
        private void RelayStateRpc(PropSample s, RpcParams rpcParams)
        {
            // The server already moved the transform, and the owner drives the body, so only
            // watchers buffer samples.
            if (IsServer || Simulates) return;
            if (!m_Remote.HasData)
                Debug.Log($"[AlsaTo] {name} moved by client {OwnerClientId}, at ({s.position.x:F1}, {s.position.y:F1}, {s.position.z:F1})");
            m_Remote.Add(s);
            NetClock.ObserveRemoteSample(s.time);
            m_Remote.Prune(NetClock.Now - GameConfig.Instance.net.historySeconds);
        }

        /// <summary>The owner says how it is held; the server says by whom.</summary>
        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        private void SetHoldRpc(PropHold h, RpcParams rpcParams = default)
        {
            var sender = rpcParams.Receive.SenderClientId;
            if (m_Broken || sender != OwnerClientId) return;
            if (h.holder != 0)
            {
                var by = PlayerOf(sender);
                if (by == null || by.IsDead || !Finite(h.handPos) || !Finite(h.supportPos)) return;
                // The owner sends only a non-zero marker; the server replaces it with the sender's
                // own player object id.
                h.holder = by.NetworkObjectId;
            }
            Hold.Value = h;
        }
    }
}
