/*
 * While the static Enabled switch is on, LateUpdate outlines each player's region and organ
 * volumes, each melee blade with a speed-coloured trail, and each shield rim, then redraws recent
 * hits until they expire. Combat code feeds it through AddHit, AddClash and AddServerSweeps, which
 * return at once while disabled. All geometry goes through DebugLines. Each hit also takes a
 * floating label from a pool, and the label goes back to the pool when the hit expires or the view
 * is turned off.
 */
using System.Collections.Generic;
using System.Text;
using AlsaTo.Combat;
using AlsaTo.Config;
using AlsaTo.Core;
using AlsaTo.Net;
using AlsaTo.UI;
using UnityEngine;

namespace AlsaTo.Debugging
{
    /// <summary>
    /// Draws the hit volumes of every player, each blade and its trail, and a report for
    /// each hit.
    /// </summary>
    public sealed class CombatDebugView : MonoBehaviour
    {
        /// <summary>
        /// One recent hit: its report, the Time.time after which it is dropped, and its label,
        /// which is null when no label could be made.
        /// </summary>
        private struct HitEntry
        {
            public HitReport r;
            public float until;
            public WorldText label;
        }

        public static CombatDebugView Instance { get; private set; }
        /// <summary>Seconds a hit stays on screen.</summary>
        public float hitLifetime = 6f;
        /// <summary>
        /// Static, so the state outlives any one instance; Awake only ever turns it on, never off.
        /// </summary>
        public static bool Enabled { get; private set; }

        private readonly List<HitEntry> m_Hits = new List<HitEntry>();
        private readonly Queue<WorldText> m_LabelPool = new Queue<WorldText>();
        private readonly StringBuilder m_Sb = new StringBuilder(256);

        public WorldText labelPrefab;

        /// <summary>
        /// Colours cycle by region value modulo the array length, so region 7 gets entry 2; alpha
        /// is scaled to 0.55 when drawn.
        /// </summary>
        private static readonly Color[] s_RegionColors =
        {
            new Color(1.0f, 0.85f, 0.2f),
            new Color(1.0f, 0.5f, 0.1f),
            new Color(0.3f, 0.8f, 1.0f),
            new Color(0.5f, 1.0f, 0.4f),
            new Color(0.75f, 0.5f, 1.0f),
        };
        private static readonly Color s_Organ = new Color(1f, 0.15f, 0.3f);

        private void Awake()
        {
            Instance = this;
            if (GameConfig.Instance.debugViewOnStart)
            {
                Enabled = true;
            }
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        public static void Toggle()
        {
            Enabled = !Enabled;
            if (!Enabled && Instance != null)
            {
                Instance.ClearLabels();
            }
            Debug.Log("[AlsaTo] Debug view " + (Enabled ? "ON" : "OFF"));
        }

        public void AddHit(in HitReport r)
        {
            if (!Enabled)
            {
                return;
            }
            WorldText label = GetLabel();
            if (label != null)
            {
                label.transform.position = r.point + Vector3.up * 0.12f;
                // Label text is cyan when blocked, white for 1 or more damage and grey below that.
                label.SetText(Describe(r), r.blocked ? Color.cyan : r.damage >= 1f ? Color.white : Color.gray);
            }
            m_Hits.Add(new HitEntry { r = r, until = Time.time + hitLifetime, label = label });
        }

        public void AddClash(in ClashReport r)
        {
            if (!Enabled)
            {
                return;
            }
            // Parries get a larger magenta cross and other clashes a smaller cyan one; both are
            // timed lines that last 2 seconds.
            DebugLines.Cross(r.point, r.parry ? 0.08f : 0.04f, r.parry ? Color.magenta : Color.cyan, 2);
            DebugLines.Line(r.point, r.point + r.normal * 0.15f, Color.cyan, 2);
        }

        /// <summary>Server sweep geometry, coloured by the kind of each sweep.</summary>
        public void AddServerSweeps(List<CombatSimulation.DebugSweep> sweeps)
        {
            if (!Enabled)
            {
                return;
            }
            foreach (CombatSimulation.DebugSweep s in sweeps)
            {
                // Kind 2 is cyan, kind 1 orange, and any other value faint grey; kind 0 lines last
                // 0.25 s and all others 1.5 s.
                Color c = s.kind == 2 ? new Color(0.2f, 1f, 1f, 0.9f)
                    : s.kind == 1 ? new Color(1f, 0.55f, 0.1f, 0.9f)
                    : new Color(0.6f, 0.6f, 0.6f, 0.35f);
                DebugLines.Line(s.bladeBase, s.bladeTip, c, s.kind == 0 ? 0.25f : 1.5f);
            }
        }

        private string Describe(in HitReport r)
        {
            // Builds up to five lines in one reused builder: impact and region; speed, energy and
            // alignment; penetration depths; the organ list when any bit is set; then the block or
            // damage outcome.
            m_Sb.Clear();
            m_Sb.Append((ImpactType)r.impactType).Append(' ').Append((RegionType)r.region).Append('\n');
            m_Sb.Append(r.contactSpeed.ToString("F1")).Append(" m/s  E ").Append(r.energy.ToString("F0")).Append(" J  align ")
                .Append(r.alignment.ToString("F2")).Append('\n');
            m_Sb.Append("pen ").Append(r.depthCm.ToString("F1")).Append(" cm (path ").Append(r.pathDepthCm.ToString("F1"))
                .Append(" / energy ").Append(r.energyDepthCm.ToString("F1")).Append(")\n");
            if (r.organMask != 0)
            {
                m_Sb.Append("organs:");
                // Tests the low 14 bits of organMask and prints each set bit's index as an
                // OrganType; higher bits are never shown.
                for (int i = 0; i < 14; i++)
                {
                    if ((r.organMask & (1 << i)) != 0)
                    {
                        m_Sb.Append(' ').Append((OrganType)(byte)i);
                    }
                }
                m_Sb.Append('\n');
            }
            if (r.blocked)
            {
                m_Sb.Append("BLOCKED");
            }
            else
            {
                m_Sb.Append("DMG ").Append(r.damage.ToString("F1"))
                    .Append(r.bleedRate > 0 ? $"  bleed {r.bleedRate:F2}/s" : "")
                    .Append(r.killed ? "  KILL" : "");
            }
            return m_Sb.ToString();
        }

        private void LateUpdate()
        {
            if (!Enabled)
            {
                return;
            }
            GameConfig cfg = GameConfig.Instance;

            // Bodies.
            foreach (NetworkPlayer p in NetworkPlayer.All)
            {
                if (p == NetworkPlayer.Local && p.IsLocalHuman)
                {
                    continue; // first person
                }
                BodyVolumes v = p.GetDisplayVolumes();
                if (v == null)
                {
                    continue;
                }
                // The colour comes from cfg.anatomy.volumes at the same index as v.regions, so the
                // two must list regions in the same order and the config must be at least as long;
                // inactive regions are skipped, but organs are always drawn.
                for (int i = 0; i < v.regions.Length; i++)
                {
                    if (v.regionActive[i])
                    {
                        DebugLines.Shape(v.regions[i],
                            s_RegionColors[(int)cfg.anatomy.volumes[i].region % s_RegionColors.Length] * new Color(1, 1, 1, 0.55f));
                    }
                }
                for (int i = 0; i < v.organs.Length; i++)
                {
                    DebugLines.Shape(v.organs[i], s_Organ);
                }
            }

            // Weapons.
            foreach (NetworkSword w in NetworkSword.All)
            {
                if (w.IsShield)
                {
                    if (cfg.shield != null)
                    {
                        Quaternion rot = w.transform.rotation;
                        // Shields get a 24-segment circle of the configured radius in their local
                        // x-y plane plus a 0.15 m forward normal, and nothing at all without a
                        // shield config.
                        Vector3 c = ShieldModel.Center(w.transform.position, rot, cfg.shield);
                        DebugLines.Circle(c, rot * Vector3.right, rot * Vector3.up, cfg.shield.radius, Color.white, 24);
                        DebugLines.Line(c, c + rot * Vector3.forward * 0.15f, Color.white);
                    }
                    continue;
                }
                if (w.IsRanged)
                {
                    continue;
                }
                Vector3 hilt = BladeModel.Base(w.transform.position, w.transform.rotation, w.Def);
                Vector3 tip = BladeModel.Tip(w.transform.position, w.transform.rotation, w.Def);
                DebugLines.Line(hilt, tip, Color.white);
                // Trail samples pair a position with a speed; consecutive positions are joined,
                // and each segment takes the colour of its later sample's speed.
                Vector3? prev = null;
                foreach (var s in w.Trail)
                {
                    if (prev.HasValue)
                    {
                        DebugLines.Line(prev.Value, s.Item1, SpeedColor(s.Item2));
                    }
                    prev = s.Item1;
                }
            }

            // Recent hits.
            float now = Time.time;
            for (int i = m_Hits.Count - 1; i >= 0; i--)
            {
                HitEntry h = m_Hits[i];
                // Expired entries return their label to the pool; the others are redrawn every
                // frame, since DebugLines keeps untimed lines for a single frame only.
                if (now > h.until)
                {
                    ReleaseLabel(h.label);
                    m_Hits.RemoveAt(i);
                    continue;
                }
                HitReport r = h.r;
                // Marker colour runs from yellow to red as damage nears 40, so 20 damage gives the
                // halfway orange; blocked hits are cyan.
                Color c = r.blocked ? Color.cyan : Color.Lerp(Color.yellow, Color.red, Mathf.Clamp01(r.damage / 40f));
                DebugLines.Cross(r.point, 0.03f, c);
                DebugLines.Line(r.point, r.point + r.normal * 0.1f, Color.green);
                // Depths in cm are scaled by 0.01: red runs to the achieved depth, then a faint
                // line runs on to the path depth, e.g. 3 and 8 cm give 0.03 m red, then 0.05 m
                // faint.
                DebugLines.Line(r.point, r.point + r.penetrationDir * (r.depthCm * 0.01f), Color.red);
                DebugLines.Line(r.point + r.penetrationDir * (r.depthCm * 0.01f),
                    r.point + r.penetrationDir * (r.pathDepthCm * 0.01f), new Color(1f, 0.5f, 0.5f, 0.4f));
            }
        }

        private static Color SpeedColor(float speed)
        {
            // Below 1.5 m/s segments are faint grey; from there the colour goes from yellow to
            // red, reaching full red at 12 m/s, so 6.75 m/s is the midpoint.
            return speed < 1.5f ? new Color(0.5f, 0.5f, 0.5f, 0.6f)
                : Color.Lerp(Color.yellow, Color.red, Mathf.InverseLerp(1.5f, 12f, speed));
        }

        /// <summary>
        /// Prefers a pooled label and returns null when the pool is empty and no prefab is set; new
        /// labels go on the debug layer, which the DebugShot camera culls.
        /// </summary>
        private WorldText GetLabel()
        {
            if (m_LabelPool.Count > 0)
            {
                WorldText l = m_LabelPool.Dequeue();
                l.gameObject.SetActive(true);
                return l;
            }
            if (labelPrefab == null)
            {
                return null;
            }
            WorldText n = Instantiate(labelPrefab, transform);
            n.gameObject.layer = Layers.DebugViz;
            return n;
        }

        private void ReleaseLabel(WorldText l)
        {
            if (l == null)
            {
                return;
            }
            l.gameObject.SetActive(false);
            m_LabelPool.Enqueue(l);
        }

        private void ClearLabels()
        {
            foreach (HitEntry h in m_Hits)
            {
                ReleaseLabel(h.label);
            }
            m_Hits.Clear();
        }
    }
}
