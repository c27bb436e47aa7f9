/*
 * Sorts ItemKind values into strikers, ranged weapons and shields; no kind is in more than one
 * group.
 */
namespace AlsaTo.Core
{
    public static class ItemKinds
    {
        public static bool Strikes(ItemKind k)
        {
            switch (k)
            {
                case ItemKind.Sword: case ItemKind.Axe: case ItemKind.Mace:
                case ItemKind.Spear: case ItemKind.Fist:
                    return true;
            }
            // Any kind not listed above, such as Bow, Crossbow or Shield, does not strike.
            return false;
        }

        public static bool IsRanged(ItemKind k) => k == ItemKind.Bow || k == ItemKind.Crossbow;
        public static bool IsShield(ItemKind k) => k == ItemKind.Shield;
    }
}
