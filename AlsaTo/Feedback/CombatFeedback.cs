using AlsaTo.Body;
using AlsaTo.Config;
using AlsaTo.Core;
using AlsaTo.Debugging;
using AlsaTo.Net;
using Unity.Netcode;
using UnityEngine;

namespace AlsaTo.Feedback
{
    /// <summary>
    /// Reacts to confirmed outcomes (server messages): wounds, blood on the attacker and the blade,
    /// impact sounds, parry sparks and controller haptics for the local player.
    /// </summary>
    public static class CombatFeedback
    {
        /// <summary>The last confirmed outcome.</summary>
        public static HitReport LastHit { get; private set; }
        /// <summary>
        /// LastHit holds an outcome only once this is true.
        /// </summary>
        public static bool HasLastHit { get; private set; }
        public static int HitCount { get; private set; }

        /// <summary>
        /// Returns null without a network manager, for an id not spawned, or for an object with no
        /// NetworkPlayer.
        /// </summary>
        static NetworkPlayer Find(ulong id)
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || nm.SpawnManager == null) return null;
            return nm.SpawnManager.SpawnedObjects.TryGetValue(id, out var obj)
                ? obj.GetComponent<NetworkPlayer>()
                : null;
        }

        // Weapons are spawned network objects too, looked up the same way as players.
        static NetworkSword FindSword(ulong id)
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || nm.SpawnManager == null) return null;
            return nm.SpawnManager.SpawnedObjects.TryGetValue(id, out var obj)
                ? obj.GetComponent<NetworkSword>()
                : null;
        }

        public static void OnHitReport(HitReport r)
        {
            LastHit = r;
            HasLastHit = true;
            HitCount++;
            CombatDebugView.Instance?.AddHit(r);
            var handling = GameConfig.Instance.handling;
            var attacker = Find(r.attackerObjectId);
            var victim = Find(r.victimObjectId);
            // 20 damage gives 0.5, and 40 or more gives 1.
            float hitStrength = Mathf.Clamp01(r.damage / 40f); // 40 damage = full strength

            // A blocked hit ends here: a block sound and a sword buzz, with no wound, blood or
            // victim reaction.
            if (r.blocked)
            {
                ImpactAudio.Play(ImpactSound.Block, r.point, 0.6f);
                HapticSword(victim, 0.5f, 0.05f);
                HapticSword(attacker, 0.5f, 0.05f);
                return;
            }
            // Unblocked hits under 0.5 damage get no wound, blood, sound or haptics.
            if (r.damage < 0.5f) return; // too weak for any flesh reaction

            // The victim's wound first.
            if (victim != null)
            {
                victim.LastHitBladeVelocity = r.bladeVelocity;
                // Uses the blade velocity unless its speed is at most 0.01, then the penetration
                // direction.
                if (victim.avatar != null)
                    victim.avatar.Wound(r.point, r.normal,
                        r.bladeVelocity.sqrMagnitude > 1e-4f ? r.bladeVelocity : r.penetrationDir,
                        r.damage, r.bleedRate, r.bladeFlat, r.depthCm, (ImpactType)r.impactType,
                        r.volume, r.organMask);
            }
            // Blood spatters onto the attacker from a deep enough cut or stab, more from a severed bone or an artery.
            if (attacker != null && attacker != victim && attacker.avatar != null && !r.projectile
                && r.impactType != (byte)ImpactType.Flat && r.depthCm >= 1f)
                attacker.avatar.Spatter(r.point, Mathf.Clamp01(r.damage / 45f)
                    + (r.severedBoneCode != 0 || Organs.Bleed(r.organMask) == BleedKind.Arterial ? 0.6f : 0f));
            // Then the blood's on the blade: a stab coats the tip down to the depth, a cut coats a band
            // around the point of contact along the blade.
            NetworkSword weapon = FindSword(r.weaponObjectId);
            if (weapon != null && !r.projectile && r.impactType != (byte)ImpactType.Flat && r.depthCm > 0.2f)
            {
                var blood = weapon.GetComponent<BladeBlood>();
                if (blood != null)
                {
                    // The byte 0–255 becomes a fraction from 0 (base) to 1 (point).
                    float along = r.bladeFraction / 255f;
                    float bladeLength = weapon.Def.bladeLength;
                    if (r.impactType == (byte)ImpactType.Thrust)
                        blood.AddCoat(1f - r.depthCm * 0.01f / bladeLength, 1.05f, 1f);
                    else
                    {
                        // Depth 5 gives a band half-width of 0.1, or 0.125 of a 0.8 blade, on each
                        // side of the contact, at strength 0.9.
                        float half = Mathf.Clamp(0.04f + r.depthCm * 0.012f, 0.04f, 0.2f) / bladeLength;
                        blood.AddCoat(along - half, along + half, Mathf.Clamp01(0.4f + r.depthCm * 0.1f));
                    }
                }
            }

            // Checked in order: flat is blunt, a thrust of 3 or deeper is a stab, a slash of 2 or
            // deeper is a slice, and anything else is flesh. Volume runs from 0.3 to 1.
            ImpactAudio.Play(r.impactType == (byte)ImpactType.Flat ? ImpactSound.Blunt
                             : r.impactType == (byte)ImpactType.Thrust && r.depthCm >= 3f ? ImpactSound.Stab
                             : r.impactType == (byte)ImpactType.Slash && r.depthCm >= 2f ? ImpactSound.Slice
                             : ImpactSound.Flesh, r.point, 0.3f + 0.7f * hitStrength);
            // The crunch of a severed bone or a heavy blunt blow to the brain…
            bool braincrunch = Organs.Has(r.organMask, OrganType.Brain) && r.impactType == (byte)ImpactType.Flat && r.damage >= 30f;
            if (r.severedBoneCode != 0 || braincrunch)
                ImpactAudio.Play(ImpactSound.Bone, r.point, 0.9f);
            if (r.severedBoneCode != 0 || Organs.Bleed(r.organMask) == BleedKind.Arterial)
                ImpactAudio.Play(ImpactSound.Gush, r.point, 0.5f + 0.5f * hitStrength);
            // …the wet squelch of a torn-off part…
            if (r.Has(HitFlags.TornOff)) ImpactAudio.Play(ImpactSound.Squelch, r.point, 1f);
            // …and a slice for a bisection.
            if (r.Has(HitFlags.Bisected)) ImpactAudio.Play(ImpactSound.Slice, r.point, 1f);

            // Haptics: the felt strength rides the hit strength (a graze is a buzz; a butcher's blow a thump) — none for a projectile.
            if (!r.projectile)
                HapticSword(attacker, handling.confirmedHitHaptic.x * Mathf.Lerp(0.5f, 1f, hitStrength),
                            handling.confirmedHitHaptic.y);

            // An unarmed hit thumps both of the local attacker's hands.
            if (r.Has(HitFlags.Unarmed) && attacker != null && attacker == NetworkPlayer.Local
                && attacker.Source != null)
            {
                attacker.Source.SendHaptic(Hand.Left, 0.5f + 0.4f * hitStrength, 0.06f);
                attacker.Source.SendHaptic(Hand.Right, 0.5f + 0.4f * hitStrength, 0.06f);
            }

            // Only the local victim feels the hit on both hands and gets OwnerStruck.
            if (victim != null && victim == NetworkPlayer.Local && victim.Source != null) // the local victim feels the hit
            {
                victim.Source.SendHaptic(Hand.Left, handling.takenHitHaptic.x * Mathf.Lerp(0.4f, 1f, hitStrength), handling.takenHitHaptic.y);
                victim.Source.SendHaptic(Hand.Right, handling.takenHitHaptic.x * Mathf.Lerp(0.4f, 1f, hitStrength), handling.takenHitHaptic.y);
                victim.OwnerStruck(r);
            }
        }

        public static void OnClashReport(ClashReport r)
        {
            CombatDebugView.Instance?.AddClash(r);
            // Non-parry clashes are only recorded in the debug view.
            if (!r.parry) return; // only parries get feedback here
            ImpactAudio.Play(ImpactSound.Parry, r.point, Mathf.Clamp01(r.intensity));
            var handling = GameConfig.Instance.handling;
            // Sparks fly unless a shield is involved.
            var swordA = FindSword(r.swordAObjectId);
            var swordB = FindSword(r.swordBObjectId);
            // A sword that cannot be found does not stop the sparks. Only a found shield does.
            if ((swordA == null || !swordA.IsShield) && (swordB == null || !swordB.IsShield))
                GoreFX.Sparks(r.point, Vector3.up, Mathf.Clamp01(0.5f + r.intensity), default(Vector3));
            // Both wielders feel the parry.
            HapticSword(swordA != null ? swordA.Player : null, handling.parryHaptic.x, handling.parryHaptic.y * 0.5f);
            HapticSword(swordB != null ? swordB.Player : null, handling.parryHaptic.x, handling.parryHaptic.y * 0.5f);
        }

        static void HapticSword(NetworkPlayer p, float amplitude, float duration)
        {
            // Only the local player feels it, on every hand holding one of their items.
            if (p == null || p != NetworkPlayer.Local || p.Source == null) return;
            foreach (var s in p.Items)
            {
                var hand = s != null ? s.OwnerHeldHand : Hand.None;
                if (hand != Hand.None) p.Source.SendHaptic(hand, amplitude, duration);
            }
        }
    }
}
