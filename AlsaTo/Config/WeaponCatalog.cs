using System;
using AlsaTo.Core;
using UnityEngine;

namespace AlsaTo.Config
{
    /// <summary>
    /// Data-driven weapon set: a main weapon plus a sub weapon (a shield counts as the sub weapon).
    /// Adding a weapon = a new `SwordDefinition` asset referenced here.
    /// </summary>
    [CreateAssetMenu(menuName = "AlsaTo/Weapon Catalog", fileName = "WeaponCatalog")]
    public sealed class WeaponCatalog : ScriptableObject
    {
        /// <summary>
        /// Entries are scanned in order, so with duplicate ids the first one wins.
        /// </summary>
        public CatalogEntry[] entries = Array.Empty<CatalogEntry>();
        /// <summary>
        /// Starter ids are resolved with the same ordinal lookup as any other id.
        /// </summary>
        public string starterPrimary = "sword";
        public string starterSecondary = "shield";
        [Tooltip("Networked arrow / crossbow bolt prefabs (server-simulated projectiles).")]
        public GameObject arrowPrefab;
        public GameObject boltPrefab;

        public bool TryGet(string id, out CatalogEntry entry)
        {
            // Ordinal comparison is case-sensitive. A null id matches an entry whose id is also
            // null.
            foreach (CatalogEntry candidate in entries)
            {
                if (string.Equals(candidate.id, id, StringComparison.Ordinal))
                {
                    entry = candidate;
                    return true;
                }
            }
            entry = default;
            return false;
        }

        public string NameOf(string id)
        {
            // An unknown id is shown as the raw id, so a typo displays as-is rather than failing.
            return TryGet(id, out CatalogEntry entry) ? entry.displayName : id;
        }
        /// <summary>A loadout is valid when it has a primary, never holds a shield as the primary, and never doubles one weapon across the two hands.</summary>
        public static bool LoadoutAllowed(
            string primary, ItemKind primaryKind, string secondary, ItemKind secondaryKind, bool hasSecondary)
        {
            // An empty primary or a shield as the primary is always rejected.
            if (string.IsNullOrEmpty(primary) || primaryKind == ItemKind.Shield)
            {
                return false;
            }
            if (!hasSecondary)
            {
                return true;
            }
            // A secondary of any kind passes, shields included. Only a secondary with the same id
            // as the primary is refused.
            return secondary != primary;
        }

    }
}
