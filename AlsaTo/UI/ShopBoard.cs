/*
 * Each serialized row names one weapon id. Awake hooks the row's buttons to buying and equipping
 * through AccountService, and Update redraws every 0.2 seconds from the account profile and the
 * weapon catalog. Prices come from the account service, with the catalog list price used when it
 * returns a negative value. Each equip call sends a full primary/secondary pair, keeping the other
 * hand's weapon, or swapping when the chosen weapon already sits in the other hand. Buttons are
 * interactable only while the account is Ready and not busy.
 */
using System;
using AlsaTo.Accounts;
using AlsaTo.Config;
using AlsaTo.Core;
using UnityEngine;

namespace AlsaTo.UI
{
    /// <summary>
    /// Shop rows: buy a weapon with coins, and carry owned ones as primary or secondary.
    /// </summary>
    public sealed class ShopBoard : MonoBehaviour
    {
        [Serializable]
        public struct Row
        {
            public string weaponId;
            public WorldText label;
            public WorldText price;
            public TouchButton buy;
            public TouchButton equipPrimary;
            public TouchButton equipSecondary;
        }

        public Row[] rows = Array.Empty<Row>();
        public WorldText loadout;
        float m_Next;

        void Awake()
        {
            foreach (Row row in rows)
            {
                // Copied so each handler captures its own row's id.
                string id = row.weaponId;
                if (row.buy)
                    row.buy.Pressed += () => AccountService.Instance?.Buy(id);
                if (row.equipPrimary)
                    row.equipPrimary.Pressed += () => EquipPrimary(id);
                if (row.equipSecondary)
                    row.equipSecondary.Pressed += () => EquipSecondary(id);
            }
        }

        /// <summary>
        /// Ids missing from the catalog, or a missing catalog, count as Sword, so they are allowed
        /// in the primary hand.
        /// </summary>
        static ItemKind KindOf(string id)
        {
            WeaponCatalog cat = GameConfig.Instance.catalog;
            return cat != null && cat.TryGet(id, out CatalogEntry e) ? e.kind : ItemKind.Sword;
        }

        static void EquipPrimary(string id)
        {
            AccountService acc = AccountService.Instance;
            // A shield is never equipped as primary.
            if (acc == null || acc.Profile == null || KindOf(id) == ItemKind.Shield) return;
            ProfileDto p = acc.Profile;
            // Example: with primary A and secondary B, choosing B as primary sends Equip(B, A), a
            // swap; choosing C sends Equip(C, B).
            string second = p.secondary == id ? p.primary : p.secondary;
            acc.Equip(id, second);
        }

        static void EquipSecondary(string id)
        {
            AccountService acc = AccountService.Instance;
            if (acc == null || acc.Profile == null) return;
            ProfileDto p = acc.Profile;
            // Example: with primary A and secondary B, choosing C as secondary sends Equip(A, C);
            // choosing A sends Equip(B, A).
            string other = p.primary;
            if (p.primary == id)
            {
                // The same weapon in both hands is no loadout, and a shield cannot go in the primary hand.
                if (string.IsNullOrEmpty(p.secondary) || KindOf(p.secondary) == ItemKind.Shield) return;
                other = p.secondary;
            }
            acc.Equip(other, id);
        }

        void Update()
        {
            if (Time.unscaledTime < m_Next) return;
            m_Next = Time.unscaledTime + 0.2f;

            AccountService acc = AccountService.Instance;
            ProfileDto p = acc != null ? acc.Profile : null;
            WeaponCatalog cat = GameConfig.Instance.catalog;
            // Buy and equip presses are enabled only in this state.
            bool ready = acc != null && acc.Current == AccountService.State.Ready && !acc.Busy;

            foreach (Row row in rows)
            {
                CatalogEntry entry = default;
                bool known = cat != null && cat.TryGet(row.weaponId, out entry);
                bool owned = acc != null && acc.Owns(row.weaponId);
                // -1 stands for "no price"; when neither the service nor the catalog has one, the
                // Buy button stays disabled through the price >= 0 test.
                int price = acc != null ? acc.PriceOf(row.weaponId) : -1;
                if (price < 0 && known) price = entry.listPrice;
                bool isPrimary = p != null && p.primary == row.weaponId;
                bool isSecondary = p != null && p.secondary == row.weaponId;

                // Uses the catalog display name when known, otherwise the raw id.
                if (row.label) row.label.SetText(known ? entry.displayName : row.weaponId, owned ? UiColors.Ink : UiColors.InkSoft);
                if (row.price)
                    row.price.SetText(owned ? "owned" : $"{price} coins",
                        owned ? UiColors.InkFaint : (p != null && p.coins >= price ? UiColors.Ink : UiColors.Rubric));

                if (row.buy)
                {
                    row.buy.gameObject.SetActive(!owned);
                    row.buy.Interactable = ready && p != null && p.coins >= price && price >= 0;
                    row.buy.SetLabel("Buy");
                }
                if (row.equipPrimary)
                {
                    // Shields get no Primary button; ids not in the catalog still get one.
                    bool show = owned && (!known || entry.kind != ItemKind.Shield);
                    row.equipPrimary.gameObject.SetActive(show);
                    // An already-equipped slot shows as selected but cannot be pressed again.
                    row.equipPrimary.Interactable = ready && !isPrimary;
                    row.equipPrimary.Selected = isPrimary;
                    row.equipPrimary.SetLabel("Primary");
                }
                if (row.equipSecondary)
                {
                    row.equipSecondary.gameObject.SetActive(owned);
                    row.equipSecondary.Interactable = ready && !isSecondary;
                    row.equipSecondary.Selected = isSecondary;
                    row.equipSecondary.SetLabel("Secondary");
                }
            }

            if (loadout)
            {
                string text = p == null
                    ? "Sign in to see what you carry."
                    : "Carrying   " + Name(cat, p.primary) + "  ·  " + Name(cat, p.secondary);
                loadout.SetText(text, p == null ? UiColors.InkSoft : UiColors.Ink);
            }
        }

        /// <summary>
        /// An empty slot reads "nothing", and without a catalog the raw id is shown.
        /// </summary>
        static string Name(WeaponCatalog cat, string id)
            => string.IsNullOrEmpty(id) ? "nothing" : cat != null ? cat.NameOf(id) : id;
    }
}
