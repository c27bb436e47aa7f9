/*
 * Holds the network tuning as a Unity asset that both client and server read: transport and shard
 * layout, the account backend, remote pose smoothing, server validation limits, anticheat scoring,
 * respawn and training-dummy settings. The properties near the top wrap the raw fields so that a
 * playtest build, detected through BuildChannel.Playtest, gets its own protocol string, a single
 * shard numbered 5 and anticheat switched off whatever the fields hold. Other builds read
 * protocolVersion, shardCount (raised to at least one) and the anticheat fields. ArenaBounds pads
 * arenaCenter and arenaSize for the server's pose bounds check.
 */
using UnityEngine;
using AlsaTo.Core;
using AlsaTo.Integrity;

namespace AlsaTo.Config
{
    /// <summary>
    /// All tunable network numbers: transport, interpolation, and the server's validation
    /// thresholds. Shared by client and server code (the server reads the same asset).
    /// </summary>
    [CreateAssetMenu(menuName = "AlsaTo/Net Config", fileName = "NetConfig")]
    public sealed class NetConfig : ScriptableObject
    {
        /// <summary>
        /// Fingerprint of the backend certificate deployed on the server; the default
        /// value of <see cref="backendCertSha256"/>.
        /// </summary>
        public const string DeployedCertPin =
            "be8f8f3987ba96be3b25b9b5203560ea0db10c8b812b6b0892501674e9d7f94c";

        /// <summary>
        /// Arena size padded by <paramref name="margin"/> metres a side, for the pose bounds
        /// check: players may leave the arena edge a little, never the world.
        /// </summary>
        public Bounds ArenaBounds(float margin) => new Bounds(
            arenaCenter, arenaSize + Vector3.one * (2f * margin));

        /// <summary>Protocol string checked at connection approval (playtest builds use their own).</summary>
        public string Protocol => BuildChannel.Playtest ? "alsato-playtest-2" : protocolVersion;

        /// <summary>Number of the first shard this build connects to.</summary>
        public int FirstShard => BuildChannel.Playtest ? 5 : 1;

        /// <summary>Number of shards this build uses (at least one).</summary>
        public int ShardCount => BuildChannel.Playtest ? 1 : Mathf.Max(1, shardCount);

        /// <summary>Anticheat is always off in playtest builds.</summary>
        public bool AntiCheat => antiCheat && !BuildChannel.Playtest;

        /// <summary>Easy Anti-Cheat mode in effect (off in playtest builds).</summary>
        public EacMode EacMode => BuildChannel.Playtest ? EacMode.Off : eacMode;

        [Header("Connection")]
        [Tooltip("UDP port of shard 1. Shard n listens on port + n - 1.")]
        public ushort port = 7777;
        /// <summary>
        /// Read through ShardCount, which raises zero or negative values to 1 and ignores this
        /// field entirely in playtest builds.
        /// </summary>
        [Tooltip("Number of shard servers running on the VPS (consecutive ports).")]
        public int shardCount = 4;
        [Tooltip("Each shard answers status queries (players, capacity) on its game port + this offset.")]
        public ushort statusPortOffset = 100;
        /// <summary>
        /// At 60 Hz a tick lasts about 16.7 ms.
        /// </summary>
        [Tooltip("Netcode tick rate (Hz). Poses and blade batches are sent once per tick.")]
        public uint tickRate = 60;
        [Tooltip("Human players per shard (training dummies do not count). Servers can override with -maxplayers.")]
        public int maxPlayers = 8;
        /// <summary>
        /// Protocol returns this only outside playtest builds, so changing it does not change the
        /// string playtest clients present.
        /// </summary>
        [Tooltip("Clients with a different protocol string are rejected during connection approval.")]
        public string protocolVersion = "alsato-proto-11";

        [Tooltip("Dedicated server (e.g. your VPS) address used by the JOIN SERVER button: IP or host name. Overridden by -connect and the desktop field.")]
        public string serverAddress = "203.0.113.10";

        [Tooltip("Optional shared password. The server can override it with -password <text>.")]
        public string joinPassword = "";

        [Header("Accounts (Tools/Backend account service)")]
        [Tooltip("Account backend base URL (HTTPS). Clients sign in here; shard servers report kills here. Override: -backend <url>.")]
        public string backendUrl = "https://203.0.113.10:8787";

        [Tooltip("SHA-256 (hex) of the backend's TLS certificate (self-signed is fine): the client trusts only this certificate. Empty = normal certificate validation. Override: -backendPin <hex>.")]
        public string backendCertSha256 = DeployedCertPin;

        [Tooltip("Shard servers refuse players without a valid backend ticket. Servers without ALSATO_SERVER_KEY (or started with -allowGuests) admit guests instead: default loadout, no rewards.")]
        public bool requireTickets = true;

        [Tooltip("Coins are credited to the last player who wounded the victim within this many seconds (bleeding out counts).")]
        public float killCreditWindow = 30f;

        [Header("Remote smoothing")]
        [Tooltip("Starting/LAN interpolation delay (s). Clients adapt it to the measured latency of the remote streams between the min and max below, and report it with every pose so the server rewinds by exactly what each attacker saw.")]
        public float interpolationDelay = 0.100f;
        /// <summary>
        /// The 100 ms default sits between these bounds; at 60 Hz they are about 4 and 18 ticks,
        /// and historySeconds of 1.5 s holds 90 ticks, five times the largest delay.
        /// </summary>
        public float minInterpolationDelay = 0.070f;
        public float maxInterpolationDelay = 0.300f;
        /// <summary>
        /// 80 ms is about five ticks at 60 Hz.
        /// </summary>
        [Tooltip("When samples run dry, extrapolate at most this long (s) before holding the last pose.")]
        public float maxExtrapolation = 0.08f;
        [Tooltip("History kept (s) for interpolation and server lag compensation.")]
        public float historySeconds = 1.5f;

        [Header("Server validation: timestamps")]
        public float maxFutureStamp = 0.25f;
        public float maxPastStamp = 1.0f;

        [Header("Server validation: body")]
        public Vector3 arenaCenter = new Vector3(0f, 2f, 0f);
        /// <summary>
        /// ArenaBounds adds twice the margin to each axis because Bounds takes a full size: with a
        /// margin of 1 the box is 35 by 10 by 35 m around (0, 2, 0), so x and z span -17.5 to 17.5
        /// and y spans -3 to 7.
        /// </summary>
        public Vector3 arenaSize = new Vector3(33f, 8f, 33f);
        public float minHeadHeight = 0.15f;
        public float maxHeadHeight = 3.4f;
        /// <summary>
        /// This burst limit is above maxSustainedSpeed (4.5 m/s), which a player may exceed only
        /// briefly.
        /// </summary>
        [Tooltip("Head speed (m/s) above this is rejected (stick locomotion ~1.6 m/s plus physical movement).")]
        public float maxHeadSpeed = 7f;
        [Tooltip("Hands further than this (m) from the head are rejected.")]
        public float maxHandReach = 1.15f;
        [Tooltip("Hand speed (m/s) above this is rejected.")]
        public float maxHandSpeed = 28f;
        [Tooltip("Pelvis/feet further than this (m) from the head are rejected.")]
        public float maxBodySpread = 2.2f;
        [Tooltip("First pose after a respawn must be within this distance (m) of the spawn point.")]
        public float respawnTolerance = 1.5f;

        [Header("Server validation: weapon")]
        [Tooltip("Sword grip speed (m/s) above this is rejected.")]
        public float maxSwordSpeed = 30f;
        [Tooltip("Sword angular speed (rad/s) above this is rejected.")]
        public float maxSwordAngularSpeed = 80f;
        [Tooltip("A held sword grip may lag the holding hand by at most this (m): physics lag behind a block is allowed, teleports are not.")]
        public float maxGripToHandDistance = 0.9f;

        [Header("Server anticheat (what happens to a player who keeps sending refused data)")]
        [Tooltip("Off: refused data is still thrown away, but nobody is flagged or removed for it.")]
        public bool antiCheat = true;
        [Tooltip("Seconds the record looks back over.")]
        public float cheatWindow = 60f;
        /// <summary>
        /// With weights of 1, 3 and 0.2, a flag at 12 takes twelve seconds of impossible speed
        /// within the 60 s window, four seconds of malformed numbers, or 60 seconds of late
        /// packets, which is the whole window; the kick at 30 takes ten seconds of malformed
        /// numbers.
        /// </summary>
        [Tooltip("Weighted bad seconds within the window that get a player written down and reported to the account server (a second of impossible speed or reach counts 1, malformed numbers 3, late or reordered packets 0.2).")]
        public float cheatFlagScore = 12f;
        [Tooltip("Weighted bad seconds within the window at which the player is removed from the room.")]
        public float cheatKickScore = 30f;
        /// <summary>
        /// The AntiCheat property also reports off in playtest builds, whatever these switches
        /// hold.
        /// </summary>
        [Tooltip("Off: the worst that happens is a flag (for watching what real play produces before trusting the kick).")]
        public bool cheatKick = true;
        /// <summary>
        /// 300 s is five cheat windows.
        /// </summary>
        [Tooltip("A player still being flagged is reported again after this long (s).")]
        public float cheatReflagSeconds = 300f;
        /// <summary>
        /// Kept up for the 3 s span, 4.5 m/s covers 13.5 m, less than half the arena's 33 m width.
        /// </summary>
        [Tooltip("Ground speed (m/s) nobody keeps up for the span below: stick locomotion is about 1.6, a lunge on top of it is brief.")]
        public float maxSustainedSpeed = 4.5f;
        [Tooltip("The span (s) the sustained speed is measured over.")]
        public float sustainedSpeedSeconds = 3f;
        /// <summary>
        /// 180 is three times the 60 Hz rate of one pose per tick.
        /// </summary>
        [Tooltip("Pose messages a client may send in one second (it sends one per tick): the rest are dropped unread.")]
        public int maxMessagesPerSecond = 180;
        [Tooltip("Seconds between two reports from the same player.")]
        public float reportCooldown = 8f;

        /// <summary>
        /// Read through the EacMode property, which gives Off in playtest builds.
        /// </summary>
        [Tooltip("Easy Anti-Cheat on the shards: Optional verifies protected Windows clients without turning anyone away; Required removes a Windows player who is not verified within the grace time; Strict also asks headsets for a verified attestation. A shard overrides this with -eac <mode> or ALSATO_EAC.")]
        public EacMode eacMode = EacMode.Optional;

        [Header("Life cycle")]
        [Tooltip("The server respawns a dead player automatically after this long (s); the death screen counts it down.")]
        public float respawnDelay = 5f;

        [Header("Training dummy")]
        [Tooltip("A room with at most one player gets a training dummy at once; it leaves as soon as a second player joins. Shards started with -noDummy never spawn one; -dummy keeps one whatever the player count (tests).")]
        public bool autoDummy = true;
        [Tooltip("The dummy's health (players use AnatomyConfig.maxHealth). Instant kills (head off, heart) still kill it outright.")]
        public float dummyHealth = 200f;
        [Tooltip("The dummy comes back this long (s) after dying.")]
        public float dummyRespawnDelay = 2f;

        /// <summary>
        /// 10 Hz is at most one push per 100 ms, about every sixth tick at 60 Hz.
        /// </summary>
        [Tooltip("Health/bleed network state is pushed at most this often (Hz) while only bleeding changes it.")]
        public float healthSyncRate = 10f;
    }
}
