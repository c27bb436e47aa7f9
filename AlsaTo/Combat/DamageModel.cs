/*
 * Turns one blade-versus-body contact into a HitResult. Evaluate first has Classify pick thrust,
 * slash or flat from the contact's motion. It then scales kinetic energy ½·m·v² by alignment,
 * incidence and speed factors, and turns that energy into surface damage and a penetration depth
 * limited by energy, swept path and region. It probes organ volumes along that depth, then sets
 * bleeding, severance, decapitation and bisection. ProbeOrgans writes into the static s_Organs
 * list, which Evaluate clears before probing and copies out afterwards, so calls must not overlap.
 */
using AlsaTo.Body;
using AlsaTo.Config;
using AlsaTo.Core;
using UnityEngine;

namespace AlsaTo.Combat
{
    /// <summary>
    /// The full damage pipeline for one contact: impact energy, blade geometry → impact
    /// type and alignment, anatomical surface damage, penetration depth, organ hits along
    /// the penetration path, wound bleeding, severance, and instant-kill thresholds. Pure
    /// numerics — Unity appears only for its vector/quaternion math.
    /// </summary>
    public static class DamageModel
    {
        /// <summary>Impact type + cut-plane alignment (0..1) for a contact.</summary>
        public static void Classify(in ContactInfo c, CombatConfig cfg,
            out ImpactType type, out float alignment, out Vector3 penetrationDir)
            => Classify(in c, cfg, WeaponProfile.Sword, out type, out alignment, out penetrationDir);

        public static void Classify(in ContactInfo c, CombatConfig cfg, in WeaponProfile weapon,
            out ImpactType type, out float alignment, out Vector3 penetrationDir)
        {
            if (c.bladeFraction < -0.5f) // guard collider: pommel or unresolved blade
            {
                // Full alignment leaves the energy undiscounted, and the push goes straight into
                // the surface; Evaluate sets r.pommel from this same test.
                type = ImpactType.Flat; alignment = 1f; penetrationDir = -c.normal;
                return;
            }
            var vRel = c.relativeVelocity;
            float speed = vRel.magnitude;
            // Cosine between the direction of travel and the blade axis, where 1 means moving
            // point-first; with near-zero velocity the inward normal stands in for the direction.
            float axial = Vector3.Dot(speed > 1e-5f ? vRel / speed : -c.normal, c.bladeAxis);
            // Removing the along-blade part of the velocity leaves the sideways sweep, and its
            // direction against edgeDir gives edgeAlign: 1 for edge-first, 0 for flat-on or when
            // there is no sideways motion.
            var lateral = vRel - c.bladeAxis * Vector3.Dot(vRel, c.bladeAxis);
            float lateralMag = lateral.magnitude;
            float edgeAlign = lateralMag > 1e-5f ? Mathf.Abs(Vector3.Dot(lateral / lateralMag, c.edgeDir)) : 0f;

            // Double-edged weapons always pass, while single-edged ones need the sweep on the side
            // that edgeSign selects.
            bool edgeOk = !weapon.singleEdge || Vector3.Dot(lateral, c.edgeDir) * weapon.edgeSign > 0f;
            // Thrust is tested first, so a tip-zone contact moving mostly along the axis counts as
            // a thrust even if it would also qualify as a slash.
            if (weapon.canThrust && c.bladeFraction >= cfg.tipZoneStart && axial >= cfg.thrustAxialMin)
            {
                type = ImpactType.Thrust;
                float facing = Vector3.Dot(c.bladeAxis, -c.normal);
                // The Lerp keeps the axial part between 0.35 and 1, and the facing factor scales
                // it down when the blade axis does not point into the surface.
                alignment = Mathf.Lerp(0.35f, 1f, Geometry.Smooth01(cfg.thrustAxialMin, cfg.thrustAlignFull, axial))
                            * Geometry.Smooth01(0.05f, 0.45f, facing);
                penetrationDir = c.bladeAxis;
            }
            else if (weapon.canSlash && edgeOk && edgeAlign >= cfg.edgeAlignMin)
            {
                type = ImpactType.Slash;
                alignment = Mathf.Lerp(0.3f, 1f, Geometry.Smooth01(cfg.edgeAlignMin, cfg.edgeAlignFull, edgeAlign));
                // A cut drives along the sideways sweep, falling back to the inward normal when
                // there is none.
                penetrationDir = lateralMag > 1e-5f ? lateral / lateralMag : -c.normal;
            }
            else
            {
                // flat, broken-edge or weapon-edge contact: impact only, never cutting depth
                type = ImpactType.Flat;
                // Flat contacts keep full alignment so their whole energy counts as blunt impact;
                // depth is forced to zero later.
                alignment = 1f;
                penetrationDir = -c.normal;
            }
        }

        /// <summary>
        /// Full evaluation. <paramref name="pathDepthM"/> is the swept penetration depth; it
        /// does not scale damage, it only bounds how far a cut or stab may reach.
        /// <paramref name="organShapes"/> come from the struck body only.
        /// </summary>
        public static HitResult Evaluate(in ContactInfo c, float pathDepthM, WorldShape[] organShapes,
            bool held, AnatomyConfig anatomy, CombatConfig cfg)
            => Evaluate(in c, pathDepthM, organShapes, held, anatomy, cfg, WeaponProfile.Sword);

        public static HitResult Evaluate(in ContactInfo c, float pathDepthM, WorldShape[] organShapes,
            bool held, AnatomyConfig anatomy, CombatConfig cfg, in WeaponProfile weapon)
        {
            // Attacker, victim and sword ids stay at their defaults here.
            var r = new HitResult { contact = c, time = c.time };
            Classify(in c, cfg, weapon, out var type, out float alignment, out var penDir);
            r.impactType = type;
            r.alignment = alignment;
            r.penetrationDir = penDir;
            float speed = c.relativeVelocity.magnitude;
            r.contactSpeed = speed;
            // Returning early leaves energy, damage and depth at zero.
            if (speed < 0.0001f)
                return r; // parallel contact: nothing to bill or kill
            var approach = c.relativeVelocity / speed;
            // Cosine between the approach direction and the inward normal, so a square hit gives 1
            // and a grazing hit gives near 0.
            r.incidence = Vector3.Dot(approach, -c.normal);
            float incidenceF = Geometry.Smooth01(cfg.minIncidence, cfg.fullIncidence, r.incidence);
            // Each impact type has its own speed window for the speed factor.
            var speedRange = cfg.SpeedMinFull(type);
            r.speedFactor = Geometry.Smooth01(speedRange.x, speedRange.y, speed);
            r.pommel = c.bladeFraction < -0.5f;

            // held weapons shove harder than a thrown one — the hilt's mass joins in
            r.effectiveMass = Mathf.Min(cfg.maxEffectiveMass,
                c.effectiveMass + (held ? cfg.heldMassBonus * weapon.HeldMassScale : 0f));
            // For example, 1.2 kg of effective mass at 10 m/s gives 0.5·1.2·100 = 60 J.
            r.energy = 0.5f * r.effectiveMass * speed * speed;
            // The factors multiply, so any one of them at zero wipes out the effective energy.
            float effectiveEnergyMax = r.energy * alignment * incidenceF * r.speedFactor;
            r.effectiveEnergy = effectiveEnergyMax * weapon.EnergyScale;

            var profile = anatomy.Region(c.region);
            // A zero or negative damageScale is treated as 1.
            float boneScale = c.damageScale > 0f ? c.damageScale : 1f;
            float surface = r.effectiveEnergy * cfg.DamagePerJoule(type)
                            * profile.Multiplier(type) * boneScale;
            // Negative weapon scales clamp to zero rather than healing.
            r.baseDamage = surface * Mathf.Max(0f, weapon.Scale(type));
            r.pathDepthCm = Mathf.Max(0f, pathDepthM) * 100f;

            // The penetration the energy can drive is set by the blade's character alone —
            // a stab drives a point and needs its own threshold; a cut drives the edge. The
            // swept path depth only shortens what this would produce.
            if (type == ImpactType.Thrust)
                r.energyDepthCm = Mathf.Max(0f, r.effectiveEnergy - profile.thrustThresholdJ)
                                  / Mathf.Max(0.01f, profile.thrustResistanceJPerCm);
            else if (type == ImpactType.Slash)
                r.energyDepthCm = Mathf.Max(0f, r.effectiveEnergy - profile.slashThresholdJ)
                                  / Mathf.Max(0.01f, profile.slashResistanceJPerCm);
            // Flat hits never assign energyDepthCm, so it stays 0 for them.
            r.energyDepthCm *= Mathf.Max(0f, weapon.penetrationScale);

            // Depth is the smallest of energy depth, path depth and region cap. Example: 30 J
            // against a 10 J threshold at 4 J/cm gives 5 cm, but a 3 cm swept path limits it to 3
            // cm.
            r.depthCm = type == ImpactType.Flat
                ? 0f
                : Mathf.Min(r.energyDepthCm, Mathf.Min(r.pathDepthCm, profile.maxDepthCm));
            float depthDamagePerCm = type == ImpactType.Thrust ? profile.thrustDamagePerCm
                : type == ImpactType.Slash ? profile.slashDamagePerCm : 0f;
            r.penetrationDamage = r.depthCm * depthDamagePerCm * boneScale;
            float maxRegion = type == ImpactType.Flat
                ? profile.maxDamagePerHit * cfg.bluntMaxDamageFraction
                : profile.maxDamagePerHit;
            // Flat hits are capped at only a fraction of the region's per-hit maximum.
            r.regionDamage = Mathf.Min(r.baseDamage + r.penetrationDamage, maxRegion);

            // Organ regions — the victim's own destroyable structure; none when organShapes is null.
            s_Organs.Clear();
            if (organShapes != null)
            {
                // Organs are probed along the cut only when there is real depth; otherwise only a
                // strong flat hit reaches them, through the blunt branch.
                if (r.depthCm > 0f)
                {
                    if (type == ImpactType.Thrust)
                    {
                        // A thrust probes one path along the blade axis, with its own probe
                        // radius.
                        ProbeOrgans(c.point, penDir, r.depthCm * 0.01f, cfg.thrustProbeRadius,
                            organShapes, anatomy, 1f, false);
                    }
                    else
                    {
                        // A slash spreads n probes along the blade centred on the contact; n=3
                        // with 0.02 m spacing puts them at offsets -0.02, 0 and +0.02.
                        int n = Mathf.Max(1, cfg.slashOrganProbes);
                        // A zero-length axis collapses every probe onto the contact point.
                        var axis = c.bladeAxis.sqrMagnitude > 1e-6f ? c.bladeAxis.normalized : Vector3.zero;
                        for (int i = 0; i < n; i++)
                        {
                            float off = (i - (n - 1) * 0.5f) * cfg.slashProbeSpacing;
                            ProbeOrgans(c.point + axis * off, penDir, r.depthCm * 0.01f, 0.004f,
                                organShapes, anatomy, 1f, false);
                        }
                    }
                }
                else if (type == ImpactType.Flat && r.effectiveEnergy > cfg.bluntOrganThresholdJ)
                {
                    // blunt impact: organs respond to carried effective kinetic energy, with
                    // an energy-dependent shock depth and no lethality below skull-crush energy
                    float depthCm = Mathf.Min(cfg.bluntOrganMaxCm,
                        (r.effectiveEnergy - cfg.bluntOrganThresholdJ)
                        / Mathf.Max(0.1f, cfg.bluntOrganJPerCm));
                    // Below skull-crush energy, blunt organ hits still do scaled damage but can
                    // never be lethal.
                    bool noKill = r.effectiveEnergy < cfg.skullCrushEnergyJ;
                    ProbeOrgans(c.point, -c.normal, depthCm * 0.01f, 0.03f,
                        organShapes, anatomy, cfg.bluntOrganDamageScale, noKill);
                }
                // Per-organ damage is summed, and any lethal organ hit marks the whole hit as an
                // instant kill.
                for (int i = 0; i < s_Organs.Count; i++)
                {
                    r.organDamage += s_Organs[i].damage;
                    r.instantKill |= s_Organs[i].lethal;
                }
            }
            // The scratch list is copied out because the next call clears and reuses it.
            r.organs = s_Organs.Count > 0 ? s_Organs.ToArray() : System.Array.Empty<OrganHit>();

            // Cuts open the vessels running under the skin; blunt trauma leaves no wound.
            if (type != ImpactType.Flat && r.depthCm >= anatomy.minDepthForBleedCm)
            {
                float f = type == ImpactType.Thrust ? profile.thrustBleedFactor : profile.slashBleedFactor;
                // Bleeding grows linearly with depth, weighted by whether the wound is a stab or a
                // cut.
                r.woundBleedRate = r.depthCm * profile.bleedPerCm * f;
                r.woundClotHalfLife = profile.clotHalfLife;
            }

            // The global cap applies here, but severance damage added below, and bisection, can
            // push the total past it.
            r.damage = Mathf.Min(cfg.globalMaxDamagePerHit, r.regionDamage + r.organDamage);

            // Severance — only a slash on a severable limb chain can do it.
            var chain = LimbChains.ChainOf(c.bone);
            if (type == ImpactType.Slash && profile.severable && chain != LimbChain.None)
            {
                // Thickness of the struck volume along the cut direction, in centimetres, against
                // which the depth fractions are measured.
                float boneThickness = c.volume.ThicknessAlong(penDir) * 100f;
                bool severed = boneThickness > 0f
                    && r.effectiveEnergy >= profile.severMinEnergyJ
                    && r.depthCm >= profile.severDepthFraction * boneThickness;
                // A partial cut leaves the limb hanging, with lower energy and depth thresholds,
                // but never on the neck and only when a full sever failed.
                bool hanging = !severed && anatomy.allowHanging && chain != LimbChain.Neck
                    && boneThickness > 0f
                    && r.effectiveEnergy >= profile.severMinEnergyJ * anatomy.hangEnergyFraction
                    && r.depthCm >= Mathf.Min(anatomy.hangDepthFraction, profile.severDepthFraction) * boneThickness;
                if (severed || hanging)
                {
                    r.severed = true;
                    r.hanging = hanging;
                    // Cuts on a hand or foot move to the far end of the forearm or shin, with the
                    // plane normal along the bone.
                    switch (c.bone)
                    {
                        case Bone.HandL: r.severBone = Bone.ForearmL; r.severT = 0.95f; r.severNormal = Vector3.up; break;
                        case Bone.HandR: r.severBone = Bone.ForearmR; r.severT = 0.95f; r.severNormal = Vector3.up; break;
                        case Bone.FootL: r.severBone = Bone.ShinL; r.severT = 0.95f; r.severNormal = Vector3.up; break;
                        case Bone.FootR: r.severBone = Bone.ShinR; r.severT = 0.95f; r.severNormal = Vector3.up; break;
                        default: r.severBone = c.bone; r.severT = SeverT(in c); r.severNormal = SeverNormal(in c); break;
                    }
                    // A hanging cut adds 70% of the full severance damage.
                    r.damage += profile.severDamage * (hanging ? 0.7f : 1f);
                    // Taking the max keeps the cut's own bleed rate if it is already stronger than
                    // the stump's.
                    r.woundBleedRate = Mathf.Max(r.woundBleedRate,
                        profile.stumpBleedRate * (hanging ? anatomy.hangBleedScale : 1f));
                    r.woundClotHalfLife = profile.stumpClotHalfLife;
                    if (chain == LimbChain.Neck)
                    {
                        r.decapitated = true;
                        // Whether losing the head kills is left to the anatomy setting.
                        r.instantKill |= anatomy.decapitationKills;
                    }
                }
            }

            // Torso bisection: a heavy square cut across the trunk, opt-in per anatomy.
            if (anatomy.allowBisection && type == ImpactType.Slash && c.region == RegionType.Torso
                && r.effectiveEnergy >= anatomy.bisectMinEnergyJ)
            {
                float thick = c.volume.ThicknessAlong(penDir) * 100f;
                // A facing below 0.5 means the cut runs more than 60° away from the bone's up
                // axis, so it goes across the trunk.
                float facing = Mathf.Abs(Vector3.Dot(penDir, c.boneRotation * Vector3.up));
                if (thick > 0f && facing < 0.5f && r.depthCm >= anatomy.bisectDepthFraction * thick)
                {
                    r.bisected = true;
                    r.instantKill = true;
                    // Bisection raises damage to at least the global per-hit maximum.
                    r.damage = Mathf.Max(r.damage, cfg.globalMaxDamagePerHit);
                }
            }
            return r;
        }

        /// <summary>
        /// Probe organ volumes along a path of `length` metres.
        /// Gathers into a scratch buffer; keeps the worst per organ by depth.
        /// </summary>
        static void ProbeOrgans(Vector3 entry, Vector3 dir, float length, float radius,
            WorldShape[] organShapes, AnatomyConfig anatomy, float scale, bool noKill)
        {
            // A zero path length or zero direction probes nothing.
            if (length <= 0f || dir.sqrMagnitude < 1e-8f) return;
            dir = dir.normalized;
            // Starting 5 mm back and stretching the length by the same amount keeps the far end of
            // the path where it was.
            var origin = entry - dir * 0.005f; // sample just inside the surface
            float maxLen = length + 0.005f;
            // The loop is bounded by both arrays so a mismatched shape buffer cannot index past
            // either one.
            for (int i = 0; i < organShapes.Length && i < anatomy.organVolumes.Length; i++)
            {
                float t;
                // If the start of the path is already inside an organ, the hit counts as entering
                // at t = 0, so the whole path counts as penetration.
                if (organShapes[i].Contains(origin, radius))
                    t = 0f;
                else if (!organShapes[i].Raycast(origin, dir, maxLen, radius, out t, out _))
                    continue;
                // Penetration is the part of the path beyond the entry point. Example: length 0.04
                // m gives maxLen 0.045, and a ray hit at t = 0.025 gives 2 cm.
                float penCm = (maxLen - t) * 100f;
                var organ = anatomy.organVolumes[i].organ;
                var od = anatomy.Organ(organ);
                if (penCm < od.minPenetrationCm) continue;
                var hit = new OrganHit
                {
                    organ = organ,
                    organIndex = i,
                    penetrationCm = penCm,
                    damage = Mathf.Min(od.maxDamage, od.baseDamage + penCm * od.damagePerCm) * scale,
                    bleedRate = od.bleedRate * scale,
                    clotHalfLife = od.clotHalfLife,
                    lethal = !noKill && od.consequence == OrganConsequence.InstantKill
                             && penCm >= od.lethalPenetrationCm
                };
                // Several slash probes can hit the same organ; only the deepest hit on each organ
                // index is kept.
                int existing = -1;
                for (int k = 0; k < s_Organs.Count; k++)
                    if (s_Organs[k].organIndex == i) { existing = k; break; }
                if (existing < 0) s_Organs.Add(hit);
                else if (hit.penetrationCm > s_Organs[existing].penetrationCm) s_Organs[existing] = hit;
            }
        }

        static float SeverT(in ContactInfo c)
        {
            // Bone-local height over bone length, clamped so the cut never sits on a joint; a y of
            // 0.15 on a 0.3 m bone gives t = 0.5.
            return Mathf.Clamp(c.boneLocalPoint.y / Mathf.Max(0.01f, c.boneLength), 0.1f, 0.92f);
        }

        static Vector3 SeverNormal(in ContactInfo c)
        {
            // The flat normal is brought into the bone's local frame, which is the frame the
            // severance normal is kept in.
            var n = Quaternion.Inverse(c.boneRotation) * c.flatNormal;
            if (n.sqrMagnitude < 1e-6f) return Vector3.up;
            n = n.normalized;
            if (n.y < 0f) n = -n; // keep the normal in the upper hemisphere
            float angle = Vector3.Angle(Vector3.up, n);
            // Normals more than 50° from the bone axis are pulled back to 50°; one at 80° is
            // slerped 50/80 of the way from up.
            if (angle > 50f) n = Vector3.Slerp(Vector3.up, n, 50f / angle);
            return n.normalized;
        }

        /// <summary>
        /// Zero all damage, bleeding, lethality and severance while keeping the contact
        /// geometry and impact classification.
        /// </summary>
        public static void Nullify(ref HitResult r)
        {
            // Energy, penetration direction, type, path and energy depths, sever bone and clot
            // half-life keep their values; blocked and voidedByStun are not touched here.
            r.damage = r.baseDamage = r.penetrationDamage = r.regionDamage = r.organDamage = r.depthCm = 0f;
            r.woundBleedRate = 0f;
            r.instantKill = r.severed = r.decapitated = r.hanging = r.bisected = false;
            r.organs = System.Array.Empty<OrganHit>();
        }

        // probe scratch (single simulation thread only)
        static readonly System.Collections.Generic.List<OrganHit> s_Organs =
            new System.Collections.Generic.List<OrganHit>(4);
    }
}
