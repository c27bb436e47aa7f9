using AlsaTo.Core;
using UnityEngine;

namespace AlsaTo.Config
{
    /// <summary>
    /// Top-level config root. The prototype has one permanent instance saved at
    /// Assets/AlsaTo/Config/AlsaToConfig.asset; the game loads it from Resources at boot
    /// (Resources/AlsaToConfig), and the Lab tool can load experimental variants from elsewhere.
    /// </summary>
    [CreateAssetMenu(menuName = "AlsaTo/Game Config", fileName = "AlsaToConfig")]
    public sealed class GameConfig : ScriptableObject
    {
        /// <summary>Resources path of the installed asset (Resources.Load, no extension, no Resources/ prefix).</summary>
        public const string ResourcePath = "AlsaToConfig";

        /// <summary>
        /// Config schema version. Bump when fields are added, removed, renamed, or retyped; the
        /// builder migrates older assets (best effort — run AlsaTo Build Prototype to check).
        /// </summary>
        public const int CurrentVersion = 17;

        /// <summary>
        /// A newly created asset holds 0 here. Only CreateDefault stamps CurrentVersion.
        /// </summary>
        [Tooltip("Config schema version (managed by the builder).")]
        public int configVersion;
        public CombatConfig combat;
        public AnatomyConfig anatomy;
        public AvatarConfig avatar;
        public SwordDefinition sword;
        public ShieldDefinition shield;
        public SwordHandlingConfig handling;
        public NetConfig net;
        public GoreConfig gore;
        [Tooltip("Every equippable weapon (prefabs, definitions) for loadouts, the shop and the servers.")]
        public WeaponCatalog catalog;

        [Header("Physics")]
        [Tooltip("Physics rate (Hz). Sword handling is tuned for 90 Hz.")]
        public int physicsRate = 90;

        public bool logHitsToConsole = true;
        [Header("Debug")]
        public bool debugViewOnStart;

        /// <summary>
        /// This static outlives scene loads. Passing null to SetInstance makes the next Instance
        /// access load again.
        /// </summary>
        static GameConfig s_Instance;

        /// <summary>The loaded config. Boot loads Resources/AlsaToConfig early and calls
        /// <see cref="SetInstance"/>; falls back to in-memory defaults if missing so a new setup
        /// still runs.</summary>
        public static GameConfig Instance
        {
            get
            {
                // Unity's null check is also true for a destroyed object, so a destroyed instance
                // is loaded again here.
                if (s_Instance == null)
                {
                    s_Instance = Resources.Load<GameConfig>(ResourcePath);
                    if (s_Instance == null)
                    {
                        Debug.LogWarning("[AlsaTo] Resources/AlsaToConfig missing; using in-memory defaults. " +
                                         "Run AlsaTo > Build Prototype.");
                        // The fallback lives only in memory and is never saved as an asset.
                        s_Instance = CreateDefault();
                    }
                }
                return s_Instance;
            }
        }

        /// <summary>Replace the shared instance in place. Boot uses this for uncached load (edits
        /// without domain reload, carried through physics recalibration); Lab tooling for
        /// experimental variants.</summary>
        public static void SetInstance(GameConfig cfg) => s_Instance = cfg;

        public static GameConfig CreateDefault()
        {
            var cfg = CreateInstance<GameConfig>();
            cfg.combat = CreateInstance<CombatConfig>();
            cfg.avatar = CreateInstance<AvatarConfig>();
            cfg.anatomy = CreateInstance<AnatomyConfig>();
            // Anatomy defaults are derived from the avatar, so the avatar must be created first.
            cfg.anatomy.ResetToDefaults(cfg.avatar);
            cfg.sword = CreateInstance<SwordDefinition>();
            cfg.shield = CreateInstance<ShieldDefinition>();
            cfg.handling = CreateInstance<SwordHandlingConfig>();
            cfg.net = CreateInstance<NetConfig>();
            cfg.gore = CreateInstance<GoreConfig>();
            // Stamped as current so the defaults are never treated as an older schema.
            cfg.configVersion = CurrentVersion;
            return cfg;
        }
    }
}
