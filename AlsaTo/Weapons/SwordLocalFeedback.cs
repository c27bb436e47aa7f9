/*
 * Gives the owning client instant sensory response from its own weapon's physics without waiting
 * on anything networked. Unity collision callbacks drive clash sounds, sparks and controller
 * rumble. Contact and scrape effects are throttled by time gates kept per collider and per
 * feature. OwnerStep is fed pairs of blade samples, sweeps points along the blade between them
 * against each other living player's display volumes, and fires a haptic pulse and weakens the
 * follower only when an intercept begins. Every path returns early unless it runs on the spawned
 * owner.
 */
using System.Collections.Generic;
using AlsaTo.Combat;
using AlsaTo.Config;
using AlsaTo.Core;
using AlsaTo.Feedback;
using AlsaTo.Net;
using UnityEngine;

namespace AlsaTo.Weapons
{
    /// <summary>
    /// Immediate local-only feedback, owner-side: impact sounds, sparks and haptics on
    /// collisions, scrape sparks while dragging, and a haptic pulse plus follower weakening
    /// when the blade's swept path newly crosses another player's body volumes.
    /// </summary>
    public sealed class SwordLocalFeedback : MonoBehaviour
    {
        /// <summary>
        /// The weapon whose physics events and samples feed this component.
        /// </summary>
        public NetworkSword sword;

        /// <summary>
        /// Number of sample points along the blade used for each swept body check.
        /// </summary>
        private const int Points = 6;

        /// <summary>
        /// Instance ID of the collider hit, mapped to the time until which clash feedback for it is
        /// suppressed.
        /// </summary>
        private readonly Dictionary<int, float> m_ColliderCooldown = new();
        /// <summary>
        /// Player CombatId mapped to the time before which body-contact feedback cannot fire again.
        /// </summary>
        private readonly Dictionary<int, float> m_TargetCooldown = new();
        /// <summary>
        /// Player CombatId mapped to whether the previous OwnerStep found the blade touching or
        /// crossing that player. This is the state used to detect a new crossing.
        /// </summary>
        private readonly Dictionary<int, bool> m_InContact = new();
        private float m_NextScrape;
        private float m_NextScrapeSound;

        private void OnCollisionEnter(Collision c) { HandleCollision(c); }

        private void HandleCollision(Collision c)
        {
            if (sword == null || !sword.IsSpawned || !sword.IsOwner) return;
            var h = GameConfig.Instance.handling;
            var other = c.collider.GetComponentInParent<NetworkSword>();
            // Falls back to the weapon's own position when Unity reports no contact points.
            var point = c.contactCount > 0 ? c.GetContact(0).point : transform.position;
            // a blade hitting a shield while lodged may bite; a consumed impact skips the clash feedback
            if (other != null && other.IsShield && !sword.IsShield && sword.lodge != null)
            {
                // The negated relative velocity is passed to the lodge as the incoming motion. If
                // TryBite takes the hit, no clash sound, sparks or haptics follow.
                var incoming = -c.relativeVelocity;
                if (sword.lodge.TryBite(other, point, incoming))
                    return;
            }
            var i = c.impulse.magnitude;
            // Impacts below the minimum impulse give no feedback.
            if (i < h.clashMinImpulse) return;
            int key = c.collider.GetInstanceID();
            // An 80 ms cooldown for each collider stops one contact that fires repeated enter
            // events from stacking sounds.
            if (m_ColliderCooldown.TryGetValue(key, out float until) && Time.time < until) return;
            m_ColliderCooldown[key] = Time.time + 0.08f;

            // Impulse scaled to 0..1 against the full-strength impulse; with full = 10, an impulse
            // of 5 gives t = 0.5. The Max guards a zero setting.
            float t = Mathf.Clamp01(i / Mathf.Max(0.01f, h.clashFullImpulse));
            bool weaponLayer = c.collider.gameObject.layer == Layers.Weapon;
            bool shield = sword.IsShield || (other != null && other.IsShield);
            // Shield involvement on either side picks Wood; otherwise the collider's layer picks
            // Clash for weapons and Environment for anything else.
            ImpactAudio.Play(shield ? ImpactSound.Wood : weaponLayer ? ImpactSound.Clash : ImpactSound.Environment, point, t);
            if (!shield)
            {
                // Sparks need a harder hit against the environment (0.3) than against a weapon
                // (0.12). Environment sparks are scaled by 0.6, and sparks carry 30% of the
                // sword's velocity at the contact.
                if (t > (weaponLayer ? 0.12f : 0.3f) && c.contactCount > 0)
                {
                    GoreFX.Sparks(point, c.GetContact(0).normal, t * (weaponLayer ? 1f : 0.6f),
                        sword.body != null ? sword.body.GetPointVelocity(point) * 0.3f : Vector3.zero);
                }
            }
            var hand = sword.follower.HeldHand;
            if (hand != Hand.None && sword.Player != null && sword.Player.Source != null)
            {
                // Against weapons the rumble grows from 0.4 to 1 of the configured strength with
                // t; any other hit gets a flat 0.4. A shield holder's rumble lasts 1.6 times as
                // long.
                float hs = h.clashHaptic.x * (weaponLayer ? Mathf.Lerp(0.4f, 1f, t) : 0.4f);
                float buzz = h.clashHaptic.y * (sword.IsShield ? 1.6f : 1f);
                sword.Player.Source.SendHaptic(hand, hs, buzz);
                // The support hand of a two-handed grip gets 80% of the main rumble.
                if (sword.follower.TwoHanded)
                    sword.Player.Source.SendHaptic(sword.follower.SupportHand, hs * 0.8f, buzz);
            }
        }

        /// <summary>Sword scraping along a surface: throttled sparks gated on measured
        /// tangential speed, so a single bounce can never chain into a stream.</summary>
        private void OnCollisionStay(Collision c)
        {
            // Shields never scrape, and a shield on the other side is skipped below.
            if (sword == null || !sword.IsSpawned || !sword.IsOwner || sword.IsShield) return;
            if (Time.time < m_NextScrape || c.contactCount == 0) return;
            var other = c.collider.GetComponentInParent<NetworkSword>();
            if (other != null && other.IsShield) return;
            var gore = GameConfig.Instance.gore;
            var cc = c.GetContact(0);
            var rel = c.relativeVelocity;
            // Removes the part of the relative velocity along the contact normal, leaving the
            // slide speed.
            var tangential = rel - cc.normal * Vector3.Dot(rel, cc.normal);
            float speed = tangential.magnitude;
            if (speed < gore.scrapeMinSpeed) return;
            // At most one spark burst every 45 ms.
            m_NextScrape = Time.time + 0.045f;

            // Speed above the minimum, saturating 5 units higher; min 1, speed 3.5 → 0.5.
            float speedT = Mathf.Clamp01((speed - gore.scrapeMinSpeed) / 5f);
            // Impulse divided by the physics step gives an approximate force, normalized at 250.
            float intensityT = Mathf.Clamp01(c.impulse.magnitude / Mathf.Max(0.0001f, Time.fixedDeltaTime) / 250f);
            // Strength ranges from 0.04 (slow, light) to 0.4 (fast, hard).
            float strength = (0.1f + 0.3f * speedT) * (0.4f + 0.6f * intensityT);
            Vector3 dir = cc.normal - tangential / speed * 0.6f; // mostly along the normal, a little against the drag
            GoreFX.Sparks(cc.point, dir, strength, Vector3.zero);
            var hand = sword.follower.HeldHand;
            if (hand != Hand.None && sword.Player != null && sword.Player.Source != null)
            {
                sword.Player.Source.SendHaptic(hand, 0.12f + 0.3f * speedT * intensityT, 0.04f);
                if (sword.follower.TwoHanded)
                    sword.Player.Source.SendHaptic(sword.follower.SupportHand, 0.1f + 0.25f * speedT * intensityT, 0.04f);
            }
            // The scrape sound has its own slower 0.55 s gate and needs speedT above 0.15.
            if (Time.time >= m_NextScrapeSound && speedT > 0.15f)
            {
                m_NextScrapeSound = Time.time + 0.55f;
                ImpactAudio.Play(ImpactSound.Sheath, cc.point, 0.2f + 0.35f * speedT);
            }
        }

        /// <summary>Owner-side body-contact check for one step, from the previous blade sample to the current one.</summary>
        public void OwnerStep(in BladeSample prev, in BladeSample cur)
        {
            var config = GameConfig.Instance;
            // With flesh physics on, a lodge-equipped weapon skips this check.
            if (config.handling.fleshPhysics && sword.lodge != null) return;
            if (!cur.Held || cur.Teleported || sword.Player == null) return;
            float dt = (float)(cur.time - prev.time);
            // Rejects zero or tiny intervals, because dt divides the swept speed below.
            if (dt <= 0.0001f) return;
            var def = sword.Def;
            float radius = def.ContactRadius(config.combat.edgeRadius);
            // The touching test uses a looser reach than the swept raycast radius.
            float reach = radius + config.combat.separationMargin;
            foreach (var target in NetworkPlayer.All)
            {
                if (target == sword.Player || target.IsDead) continue;
                var volumes = target.GetDisplayVolumes();
                if (volumes == null) continue;
                // Coarse reject using the blade midpoint. It also clears the contact state, so the
                // next entry counts as new.
                if (Vector3.Distance(BladeModel.PointAt(cur.position, cur.rotation, def, 0.5f), volumes.boundCenter)
                    > volumes.boundRadius + def.bladeLength) { m_InContact[target.CombatId] = false; continue; }
                // swept sampling: points along the blade, each moved from the previous pose to
                // the current one, tested against every active body region
                bool touching = false, intercept = false;
                float worstSpeed = 0f;
                for (int i = 0; i < Points; i++)
                {
                    // Sample parameters 0, 0.2, 0.4, 0.6, 0.8 and 1 along the blade.
                    float u = i / (Points - 1f);
                    var a = BladeModel.PointAt(prev.position, prev.rotation, def, u);
                    var b = BladeModel.PointAt(cur.position, cur.rotation, def, u);
                    var seg = b - a;
                    float len = seg.magnitude;
                    for (int r = 0; r < volumes.regions.Length; r++)
                    {
                        if (!volumes.regionActive[r]) continue;
                        // The current point counts as touching when its region depth is no lower
                        // than -reach.
                        if (volumes.regions[r].Depth(b) >= -reach) touching = true;
                        // A sphere of the contact radius is cast along each point's path from its
                        // previous to its current position. The fastest intercepting point sets
                        // worstSpeed.
                        if (len > 1e-5f && volumes.regions[r].Raycast(a, seg / len, len, radius, out _, out _))
                        {
                            intercept = true;
                            worstSpeed = Mathf.Max(worstSpeed, len / dt);
                        }
                    }
                }
                int key = target.CombatId;
                bool wasIn = m_InContact.TryGetValue(key, out var w) && w;
                // Storing touching as well as intercept means a blade that stays near the body
                // does not fire again on a later intercept.
                m_InContact[key] = touching || intercept;
                if (!(intercept && !wasIn)) continue; // only a newly begun crossing counts
                if (m_TargetCooldown.TryGetValue(key, out float cd) && Time.time < cd) continue;
                // The 0.25 s cooldown is set before the speed check, so a slow crossing also uses
                // it up.
                m_TargetCooldown[key] = Time.time + 0.25f;
                // Speeds of 1 or less give nothing, and the scale saturates at 8; 4.5 → 0.5.
                float t = Mathf.Clamp01((worstSpeed - 1f) / 7f);
                if (t <= 0f) continue;
                var handling = config.handling;
                sword.Player.Source?.SendHaptic(sword.follower.HeldHand,
                    handling.bodyContactHaptic.x * Mathf.Lerp(0.4f, 1f, t), handling.bodyContactHaptic.y);
                // Weakens the weapon's follower by the configured strength for the configured
                // duration.
                sword.follower.Weaken(handling.bodyContactStrength, handling.bodyContactDuration);
            }
        }
    }
}
