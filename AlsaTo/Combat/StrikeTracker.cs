/*
 * Tracks one strike as a cycle: Idle, then Active, then Cooldown, then Idle again. Observe is fed
 * each step's contact data. It opens a strike on the first scored entry, keeps the best early
 * entry as primary, and records the deepest reach along each penetration direction. Advance closes
 * the strike after contact lapses or the maximum duration passes. It then emits a PendingStrike
 * with copies of the snapshot arrays, and re-arms only after enough separation and time.
 */
using System.Collections.Generic;
using UnityEngine;
using AlsaTo.Config;
using AlsaTo.Core;

namespace AlsaTo.Combat
{
    public sealed class StrikeTracker
    {
        private readonly CombatConfig m_Cfg;
        /// <summary>
        /// Refreshed whenever a primary is chosen, so it reflects the organ layout at the moment of
        /// the chosen entry.
        /// </summary>
        private readonly WorldShape[] m_OrganSnapshot;
        /// <summary>
        /// One record per volume index, holding the first severable entry into that volume during
        /// the current strike. Indices at or beyond volumeCount are ignored.
        /// </summary>
        private readonly LimbEntry[] m_Limbs;

        public enum Phase : byte { Idle, Active, Cooldown }
        public Phase State { get; private set; } = Phase.Idle;
        public double LastContactTime { get; private set; } = double.NegativeInfinity;

        private double m_Start;
        private ContactInfo m_Primary;
        private float m_PrimaryScore;
        private Vector3 m_PenDir;
        /// <summary>
        /// Deepest projection along m_PenDir of inside points in the primary's region, measured
        /// from the primary contact point. It is reset to zero whenever the primary changes.
        /// </summary>
        private float m_PathDepth;
        private bool m_Held;
        private double m_FinalizedAt = double.NegativeInfinity;
        private double m_ClashAtPrimary = double.NegativeInfinity;

        public StrikeTracker(CombatConfig cfg, int organCount, int volumeCount = 32)
        {
            m_Cfg = cfg;
            m_OrganSnapshot = new WorldShape[organCount];
            m_Limbs = new LimbEntry[volumeCount];
        }
        /// <summary>
        /// Primary and limb data are left as they are here, because the next strike overwrites
        /// them.
        /// </summary>
        public void Reset() { State = Phase.Idle; LastContactTime = double.NegativeInfinity; m_FinalizedAt = double.NegativeInfinity; }
        public bool Advance(double t, out PendingStrike strike)
        {
            strike = default;
            if (State == Phase.Active)
            {
                // Either condition ends the strike. For example, with exitGrace 0.1 and last
                // contact at 2.0, a call at t = 2.15 finalizes.
                if (t - LastContactTime > m_Cfg.exitGrace || t - m_Start >= m_Cfg.maxStrikeDuration)
                {
                    // The arrays are cloned because the tracker keeps reusing its own arrays for
                    // later strikes.
                    strike = new PendingStrike
                    {
                        primary = m_Primary, pathDepth = m_PathDepth,
                        organs = (WorldShape[])m_OrganSnapshot.Clone(), held = m_Held,
                        start = m_Start,
                        lastClashAtEntry = m_ClashAtPrimary,
                        limbs = (LimbEntry[])m_Limbs.Clone()
                    };
                    State = Phase.Cooldown; m_FinalizedAt = t;
                    return true;
                }
            }
            else if (State == Phase.Cooldown)
            {
                // Both the separation since the last contact and the time since finalizing must
                // pass before a new strike can open.
                if (t - LastContactTime >= m_Cfg.rearmSeparation && t - m_FinalizedAt >= m_Cfg.minRehitInterval) State = Phase.Idle;
            }
            return false;
        }
        public void Observe(double t, bool contact, List<EntryCandidate> entries, BodyVolumes volumes, bool canStrike, bool held,
                            Vector3[] insidePoints, RegionType[] insideRegions, int[] insideVolumes, int insideCount,
                            double lastClash)
        {
            bool hasEntries = false;
            if (entries != null && entries.Count > 0) hasEntries = true;
            // A contact flag without entries still refreshes LastContactTime. That keeps an Active
            // strike alive and delays re-arming during Cooldown.
            if (contact || hasEntries) LastContactTime = t;

            int best = -1;
            // Picks the highest score. On a tie the earlier index wins, since the comparison is
            // strict.
            if (hasEntries) for (int i = 0; i < entries.Count; i++) if (best < 0 || entries[i].score > entries[best].score) best = i;

            if (State == Phase.Idle)
            {
                if (!hasEntries || !canStrike) return;
                State = Phase.Active; m_Start = t; m_Held = held;
                // Clears the previous strike's limb records so they cannot carry into this one.
                for (int i = 0; i < m_Limbs.Length; i++) m_Limbs[i] = default;
                var e = entries[best];
                SetPrimary(in e.contact, entries[best].score, volumes, lastClash);
            }
            else if (State == Phase.Active)
            {
                // The primary can only be replaced by a strictly higher score within
                // primarySelectWindow of the start.
                if (hasEntries && t - m_Start <= m_Cfg.primarySelectWindow && entries[best].score > m_PrimaryScore)
                {
                    var e = entries[best];
                    SetPrimary(in e.contact, entries[best].score, volumes, lastClash);
                }
            }
            else return;

            if (hasEntries)
            {
                for (int i = 0; i < entries.Count; i++)
                {
                    var e = entries[i];
                    // Only the first severable entry per volume counts. Later entries into an
                    // already recorded volume are skipped.
                    if (!e.severable || e.volume < 0 || e.volume >= m_Limbs.Length || m_Limbs[e.volume].has) continue;
                    DamageModel.Classify(in e.contact, m_Cfg, out _, out _, out var pd);
                    m_Limbs[e.volume] = new LimbEntry { has = true, contact = e.contact, penDir = pd, depth = 0f };
                }
            }
            for (int i = 0; i < insideCount; i++)
            {
                if (insideRegions[i] == m_Primary.region)
                {
                    // Depth starts at 0, so points behind the contact point, which give a negative
                    // projection, never raise it.
                    float d = Vector3.Dot(insidePoints[i] - m_Primary.point, m_PenDir);
                    if (d > m_PathDepth) m_PathDepth = d;
                }
                int v = insideVolumes[i];
                if (v >= 0 && v < m_Limbs.Length && m_Limbs[v].has)
                {
                    float d = Vector3.Dot(insidePoints[i] - m_Limbs[v].contact.point, m_Limbs[v].penDir);
                    if (d > m_Limbs[v].depth) m_Limbs[v].depth = d;
                }
            }
        }
        private void SetPrimary(in ContactInfo entry, float score, BodyVolumes volumes, double lastClash)
        {
            m_Primary = entry; m_PrimaryScore = score; m_PathDepth = 0f; m_ClashAtPrimary = lastClash;
            DamageModel.Classify(in entry, m_Cfg, out _, out _, out m_PenDir);
            // With null volumes, the previous organ snapshot stays in place.
            if (volumes != null) volumes.CopyOrgansTo(m_OrganSnapshot);
        }
    }
}
