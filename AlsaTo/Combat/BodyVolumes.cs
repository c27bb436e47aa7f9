using AlsaTo.Body;
using AlsaTo.Config;
using AlsaTo.Core;
using UnityEngine;

namespace AlsaTo.Combat
{
    /// <summary>
    /// World-space hit volumes and internal-organ volumes for one body, kept to a frame:
    /// transforms of region and organ capsules/boxes. Organ arrays are stable for the
    /// body's lifetime, so rebuilding them needs no per-frame allocation.
    /// </summary>
    public sealed class BodyVolumes
    {
        public readonly WorldShape[] regions;
        public readonly WorldShape[] organs;
        public readonly bool[] regionActive;
        public readonly bool[] organActive;
        /// <summary>Center/radius of the body's union — a per-frame sword reject region.</summary>
        public Vector3 boundCenter;
        public float boundRadius;

        /// <summary>
        /// Arrays are sized once from this config, so Build must use the same config.
        /// </summary>
        public BodyVolumes(AnatomyConfig a)
        {
            regions = new WorldShape[a.volumes.Length];
            organs = new WorldShape[a.organVolumes.Length];
            regionActive = new bool[regions.Length];
            organActive = new bool[organs.Length];
        }

        /// <summary>
        /// There is no avatar here, so a cut capsule is deactivated rather than truncated.
        /// </summary>
        public void Build(Skeleton s, AnatomyConfig a) => Build(s, a, default, null);

        /// <summary>
        /// Full build honoring dismemberment: capsules on removed chains are inactive,
        /// lost segments are truncated at their cut plane, and the bound covers exactly the
        /// surviving volumes — so a sword sweeping through empty space or a stump is rejected.
        /// </summary>
        public void Build(Skeleton s, AnatomyConfig a, in DismemberState dismember, AvatarConfig avatar)
        {
            var lo = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            // The inverted start box lets the first active volume set both corners. If no region
            // is active, lo.x stays above hi.x.
            var hi = -lo;
            bool any = dismember.Any;
            for (int i = 0; i < regions.Length; i++)
            {
                ref readonly var def = ref a.volumes[i];
                var bp = s.bones[(byte)def.bone];
                regions[i] = WorldShape.FromDef(def.shape, bp.position, bp.rotation);
                bool active = true;
                if (any)
                {
                    if (dismember.IsBoneRemoved(def.bone)) active = false;
                    else if (dismember.TryGetCut(def.bone, out var cut)
                        && regions[i].kind == ShapeKind.Capsule && avatar != null)
                    {
                        // cut.T is normalized, so it is scaled by the bone length to get a
                        // distance along the bone's local +Y.
                        float along = cut.T * avatar.BoneLength(def.bone);
                        regions[i].TruncateCapsule(
                            bp.position + bp.rotation * new Vector3(0f, along, 0f));
                        // A capsule truncated to a half-segment of 5 mm or less counts as gone.
                        active = regions[i].halfSegment > 0.005f;
                    }
                    else if (dismember.TryGetCut(def.bone, out _))
                        // truncation needs a capsule and the avatar; fall back conservatively
                        active = false;
                }
                regionActive[i] = active;
                if (active)
                {
                    // Each shape's bounding sphere is folded into an axis-aligned box. Half the
                    // box diagonal then encloses the whole box.
                    var ext = Vector3.one * regions[i].boundRadius;
                    lo = Vector3.Min(lo, regions[i].center - ext);
                    hi = Vector3.Max(hi, regions[i].center + ext);
                }
            }
            for (int i = 0; i < organs.Length; i++)
            {
                ref readonly var def = ref a.organVolumes[i];
                var bp = s.bones[(byte)def.bone];
                organs[i] = WorldShape.FromDef(def.shape, bp.position, bp.rotation);
                // Organs are only switched off on removed bones. They are not truncated at cuts.
                organActive[i] = !any || !dismember.IsBoneRemoved(def.bone);
            }
            // With no active region, the bound collapses to a point at bone 0 with radius 0.
            if (lo.x > hi.x) lo = hi = s.bones[0].position;
            boundCenter = (lo + hi) * 0.5f;
            boundRadius = (hi - lo).magnitude * 0.5f;
        }

        public void CopyOrgansTo(WorldShape[] dst)
        {
            // dst must hold at least organs.Length entries.
            System.Array.Copy(organs, dst, organs.Length);
        }
    }
}
