using System.Collections.Generic;
using AlsaTo.Core;
using AlsaTo.Net;
using UnityEngine;

namespace AlsaTo.Weapons
{
    /// <summary>
    /// The sender's own shot, drawn locally at the instant they loose, travelling the same curve.
    /// It exists so the releasing hand never sees nothing while the network decides. The server's
    /// replicated projectile arrives a little later and the two are matched by (owner, id).
    /// </summary>
    public sealed class PredictedProjectile : MonoBehaviour
    {
        /// <summary>
        /// One list shared by every predicted shot. Destroyed entries can linger until Claim or
        /// OnDestroy removes them.
        /// </summary>
        static readonly List<PredictedProjectile> s_Live = new List<PredictedProjectile>();

        public static void Spawn(GameObject visual, Vector3 origin, Vector3 velocity,
            ulong shooter, ushort shotId)
        {
            // Nothing is drawn or tracked on a dedicated server or without a visual. A later Claim
            // then finds nothing.
            if (visual == null || DedicatedServer.Active)
            {
                return;
            }
            var go = Instantiate(visual, origin, Quaternion.LookRotation(velocity));
            go.name = "PredictedShot";
            var p = go.AddComponent<PredictedProjectile>();
            p.m_Origin = origin;
            p.m_Velocity = velocity;
            // The curve runs on scaled Time.time, measured from this moment.
            p.m_Born = Time.time;
            p.m_Shooter = shooter;
            p.m_Shot = shotId;
            s_Live.Add(p);
        }

        public static void Claim(ulong shooter, ushort shotId)
        {
            // Walk backwards because entries are removed during the loop.
            for (int i = s_Live.Count - 1; i >= 0; i--)
            {
                var p = s_Live[i];
                if (p == null)
                {
                    s_Live.RemoveAt(i);
                }
                else if (p.m_Shooter == shooter && p.m_Shot == shotId)
                {
                    // Every live entry with this (shooter, id) pair is removed. Ids are ushort and
                    // wrap, but a prediction lives at most 1.5 s.
                    Destroy(p.gameObject);
                    s_Live.RemoveAt(i);
                }
            }
        }

        Vector3 m_Origin, m_Velocity;
        float m_Born;
        ulong m_Shooter;
        ushort m_Shot;
        bool m_Stuck;

        void OnDestroy()
        {
            // This covers the timeout and other destruction. Remove on an entry Claim already took
            // has no effect.
            s_Live.Remove(this);
        }

        void Update()
        {
            float t = Time.time - m_Born;
            // The prediction ends after 1.5 s, whether or not the server's projectile has claimed
            // it.
            if (t > 1.5f)
            {
                Destroy(gameObject);
                return;
            }
            if (m_Stuck)
            {
                return;
            }
            // Stop at anything on the default layer it crosses; the server's projectile replaces it.
            var p0 = transform.position;
            var p1 = Ballistics.Position(m_Origin, m_Velocity, t);
            var step = p1 - p0;
            // The segment from the last drawn point to the next curve point is cast, so a fast
            // shot cannot skip a thin collider between frames.
            if (step.sqrMagnitude > 1e-8f && Physics.Raycast(p0, step.normalized, out var hit,
                    step.magnitude, Layers.Mask(Layers.Default),
                    QueryTriggerInteraction.Ignore))
            {
                transform.position = hit.point;
                m_Stuck = true;
                return;
            }
            transform.SetPositionAndRotation(p1,
                Quaternion.LookRotation(Ballistics.Velocity(m_Velocity, t)));
        }
    }
}
