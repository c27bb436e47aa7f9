namespace AlsaTo.Core
{
    /// <summary>
    /// How a cut organ bleeds, decided by organ bit masks.
    /// </summary>
    public static class Organs
    {
        /// <summary>Arterial organs. Cut open => arterial bleed.</summary>
        public const int ArterialMask = 9234;
        /// <summary>Venous organs. Cut open => venous bleed.</summary>
        public const int VenousMask = 4488;
        /// <summary>Airway organs.</summary>
        public const int AirwayMask = 2084;

        /// <summary>
        /// OrganType values are bit indices and must stay below 32, because C# masks the shift
        /// count and 32 would alias bit 0.
        /// </summary>
        public static bool Has(int mask, OrganType o) => (mask & (1 << (int)o)) != 0;

        /// <summary>Arterial wins over venous; anything else bleeds as capillary.</summary>
        public static BleedKind Bleed(int organMask)
        {
            // Arterial is tested first, so a mask that touches both arterial and venous organs
            // bleeds arterial. A zero mask bleeds capillary, and AirwayMask plays no part here.
            if ((organMask & ArterialMask) != 0) return BleedKind.Arterial;
            if ((organMask & VenousMask) != 0) return BleedKind.Venous;
            return BleedKind.Capillary;
        }
    }
}
