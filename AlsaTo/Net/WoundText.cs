/*
 * Turns a FatalWound record into a short English death line for display. Describe runs one ordered
 * chain of checks, and the first match wins: cause and self/bisect flags, then projectile wording
 * by organ or region, then melee organ wording, then the severed and ripped flags, weapon kind,
 * thrown and unarmed flags, and finally region with impact type. Because of this order, a record
 * with several fields set reads by the earliest check it meets. Part supplies the body-part noun
 * for the phrases that end in "to the …".
 */
using AlsaTo.Core;

namespace AlsaTo.Net
{
    /// <summary>
    /// Presentation-only text for a <see cref="FatalWound"/>: the server sends the
    /// typed record, the CLIENT words it. No local-space anatomy crosses the wire.
    /// </summary>
    public static class WoundText
    {
        public const string DeathPrefix = "Your dead, killed by ";

        /// <summary>
        /// Example: a record with cause Decapitated yields DeathPrefix followed by "decapitation".
        /// </summary>
        public static string DeathLine(in FatalWound w) => DeathPrefix + Describe(w);

        public static string Describe(in FatalWound w)
        {
            // The Self flag outranks every other field, so a self-inflicted wound with organ Heart
            // still reads "your own hand".
            if (w.cause == DeathCause.Debug || (w.flags & WoundFlags.Self) != 0) return "your own hand";
            if (w.cause == DeathCause.Decapitated) return "decapitation";
            // Bisection is reported whether it comes from the cause or from the flag alone.
            if (w.cause == DeathCause.Bisected || (w.flags & WoundFlags.Bisected) != 0) return "being cut in two";
            if (w.cause == DeathCause.BloodLoss) return "blood loss";

            bool proj = (w.flags & WoundFlags.Projectile) != 0;
            bool thrown = (w.flags & WoundFlags.Thrown) != 0;
            // The None sentinel becomes null, so every later comparison against an enum constant
            // fails for it and Part falls back to "chest".
            RegionType? region = w.region == FatalWound.None ? (RegionType?)null : (RegionType)w.region;
            OrganType? organ = w.organ == FatalWound.None ? (OrganType?)null : (OrganType)w.organ;
            ImpactType impact = (ImpactType)w.impactType;

            if (proj)
            {
                // The Bolt flag is read only here; any other projectile is worded as an arrow.
                string what = (w.flags & WoundFlags.Bolt) != 0 ? "a crossbow bolt" : "an arrow";
                if (organ == OrganType.Heart) return what + " through the heart";
                if (organ == OrganType.Brain) return what + " to the head";
                if (organ == OrganType.NeckArtery) return what + " through the throat";
                if (organ == OrganType.Lung) return what + " through the lung";
                if (organ == OrganType.Spine) return what + " in the spine";
                if (organ == OrganType.Artery) return what + " through an artery";
                if (organ == OrganType.Trachea) return what + " through the windpipe";
                // These five abdominal organs share one phrase for projectiles, while melee
                // wording below tells them apart.
                if (organ == OrganType.Liver || organ == OrganType.Stomach
                    || organ == OrganType.Intestines || organ == OrganType.Kidney || organ == OrganType.Spleen)
                    return what + " in the gut";
                // An unlisted or absent organ falls back to the region; with no region this gives,
                // say, "an arrow to the chest".
                return what + " to the " + Part(region);
            }

            // From here on, a Flat impact picks blunt wording and any other impact picks cutting
            // or piercing wording.
            if (organ == OrganType.Heart) return "a punctured heart";
            if (organ == OrganType.Brain) return impact == ImpactType.Flat ? "a crushed skull" : "a head wound";
            if (organ == OrganType.NeckArtery) return "a slashed throat";
            if (organ == OrganType.Lung) return "a punctured lung";
            if (organ == OrganType.Liver) return impact == ImpactType.Flat ? "a ruptured liver" : "a pierced liver";
            if (organ == OrganType.Stomach) return "a pierced stomach";
            if (organ == OrganType.Intestines) return impact == ImpactType.Flat ? "a ruptured gut" : "a disembowelling wound";
            if (organ == OrganType.Kidney) return impact == ImpactType.Flat ? "a ruptured kidney" : "a stab to the kidney";
            if (organ == OrganType.Spleen) return "a ruptured spleen";
            if (organ == OrganType.Spine) return impact == ImpactType.Flat ? "a broken spine" : "a severed spine";
            if (organ == OrganType.Artery)
                return region == RegionType.Leg ? "a severed femoral artery"
                    : region == RegionType.Arm ? "a severed artery in the arm" : "a severed aorta";
            if (organ == OrganType.Trachea) return impact == ImpactType.Flat ? "a crushed windpipe" : "a cut windpipe";
            if (organ == OrganType.Vein) return region == RegionType.Neck ? "a cut jugular vein"
                : region == RegionType.Leg ? "a severed femoral vein" : "a severed vein";
            if (organ == OrganType.SmallArtery) return region == RegionType.Leg ? "a cut artery in the leg" : "a cut artery in the forearm";

            // Severed counts only with a known region, and only Arm, Leg or Neck; other regions
            // fall through to the checks below.
            if ((w.flags & WoundFlags.Severed) != 0 && region.HasValue)
            {
                switch (region.Value)
                {
                    case RegionType.Arm: return "a severed arm";
                    case RegionType.Leg: return "a severed leg";
                    case RegionType.Neck: return "decapitation";
                }
            }
            if ((w.flags & WoundFlags.Ripped) != 0) return "a blade ripped out of a wound";

            // The weapon byte is compared with ItemKind.Prop, so props get improvised-weapon
            // wording before the thrown and unarmed checks.
            if (w.weapon == (byte)ItemKind.Prop)
                return thrown ? "something heavy thrown at the " + Part(region)
                    : region == RegionType.Head ? "a blow to the head with whatever came to hand"
                    : "a beating with whatever came to hand";
            // A thrown weapon that is not a prop is always worded as an axe.
            if (thrown) return "a thrown axe to the " + Part(region);
            if ((w.flags & WoundFlags.Unarmed) != 0) return region == RegionType.Head ? "a fist to the head" : "bare fists";

            // A null region matches no case and reaches the default "grievous wounds".
            switch (region)
            {
                case RegionType.Head: return impact == ImpactType.Flat ? "a crushing blow to the head" : "a head wound";
                case RegionType.Neck: return "a neck wound";
                case RegionType.Torso:
                    // Torso wording splits three ways: Flat, Thrust, and every other impact type
                    // as a cut.
                    return impact switch
                    {
                        ImpactType.Flat => "a crushing blow to the chest",
                        ImpactType.Thrust => "a stab wound to the chest",
                        _ => "a deep cut to the torso",
                    };
                case RegionType.Arm: return impact == ImpactType.Flat ? "a shattered arm" : "a deep wound to the arm";
                case RegionType.Leg: return impact == ImpactType.Flat ? "a shattered leg" : "a deep wound to the leg";
                default: return "grievous wounds";
            }
        }

        /// <summary>
        /// Any region not listed, and a null region, map to "chest".
        /// </summary>
        private static string Part(RegionType? r)
        {
            if (r == RegionType.Head) return "head";
            if (r == RegionType.Neck) return "neck";
            if (r == RegionType.Arm) return "arm";
            if (r == RegionType.Leg) return "leg";
            return "chest";
        }
    }
}
