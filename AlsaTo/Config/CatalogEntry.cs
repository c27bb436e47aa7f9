using System;
using AlsaTo.Core;
using UnityEngine;

namespace AlsaTo.Config
{
    /// <summary>One weapon the catalog offers: its id, shop name and price, kind and networked prefab.</summary>
    [Serializable]
    public struct CatalogEntry
    {
        public string id;
        public string displayName;
        /// <summary>
        /// Stored as an ItemKind byte, whose names are what the backend sees.
        /// </summary>
        public ItemKind kind;
        /// <summary>
        /// Whole units; fractional prices cannot be expressed.
        /// </summary>
        public int listPrice;
        public GameObject prefab;
    }

    /// <summary>Where a weapon rides when it is not in hand.</summary>
    public enum HolsterStyle : byte { Hip, Back }

    /// <summary>How the hand holds the sword.</summary>
    public enum GripMode : byte { Hammer }
}
