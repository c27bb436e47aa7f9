/*
 * Runs the server's side of a match: it places each joining human in the lowest free slot, builds
 * their player object and held items from their account or the starter catalog, keeps a training
 * dummy present while at most one human is in the room, and schedules and carries out respawns
 * after a death. Spawn-point selection is shared by all of these: fixed slot lookup for joins and
 * the dummy, and farthest-from-opponents for respawns. Kill records the respawn time in
 * m_RespawnAt, and Update revives each dead player once server time reaches it. Every public entry
 * point does nothing unless this process is the server.
 */
using System.Collections.Generic;
using UnityEngine;
using Unity.Netcode;
using Unity.Collections;
using AlsaTo.Config;
using AlsaTo.Core;
using AlsaTo.Player;

namespace AlsaTo.Net
{
    // Server-side spawning, respawning and the death order.  There is no scoreboard to post
    // into; a death is a fact the other players see, because they see the body.
    public sealed class GameSession : MonoBehaviour
    {
        public GameObject playerPrefab;
        [Tooltip("Fallback items when no weapon catalog is assigned (tests).")]
        public GameObject swordPrefab;
        public GameObject shieldPrefab;

        /// <summary>
        /// Set in Awake and cleared in OnDestroy only when this instance still holds it, so a
        /// second session destroyed later cannot null out the live one.
        /// </summary>
        public static GameSession Instance { get; private set; }

        void Awake() { Instance = this; }
        void OnDestroy() { if (Instance == this) Instance = null; }

        static bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
        /// <summary>
        /// Falls back to local game time when no NetworkManager exists, so death and respawn stamps
        /// still advance.
        /// </summary>
        static double ServerNow => NetworkManager.Singleton != null
            ? NetworkManager.Singleton.ServerTime.Time : Time.timeAsDouble;

        SpawnPoint[] m_Spawns;
        NetworkPlayer m_Dummy;
        bool m_ForceDummy, m_NoDummy;
        float m_NextDummyCheck;

        void Start()
        {
            m_ForceDummy = CommandLine.Has("-dummy");
            m_NoDummy = CommandLine.Has("-noDummy");
        }

        /// <summary>
        /// Counts spawned, non-bot players only, so the dummy and players not yet spawned never
        /// count as humans.
        /// </summary>
        public static int HumanCount()
        {
            int n = 0;
            foreach (var p in NetworkPlayer.All)
                if (p != null && p.IsSpawned && !p.IsBot.Value) n++;
            return n;
        }

        // Main menu: up to two human warriors.  The dummy exists only while one human is alone.
        void UpdateDummy()
        {
            // Throttles the check to five times per second of unscaled time, since it scans all
            // players.
            if (Time.unscaledTime < m_NextDummyCheck) return;
            m_NextDummyCheck = Time.unscaledTime + 0.2f;
            var net = GameConfig.Instance.net;
            // -dummy forces the dummy on regardless of anything else; otherwise -noDummy or a
            // disabled autoDummy keeps it off, and it is wanted only while there are zero or one
            // humans.
            bool want = m_ForceDummy || (!m_NoDummy && net.autoDummy && HumanCount() <= 1);
            if (want && !HasDummy) SpawnOrCycleDummy();
            else if (!want && HasDummy) RemoveDummy();
        }

        public bool HasDummy => m_Dummy != null && m_Dummy.IsSpawned;
        public ScriptedPoseSource.Mode DummyMode { get; private set; } = ScriptedPoseSource.Mode.Guard;

        /// <summary>
        /// Finds the spawn point of the requested kind, human or dummy, whose index matches. It
        /// returns the first point of that kind when none matches, and null when there are none of
        /// that kind.
        /// </summary>
        SpawnPoint Spawn(int index, bool dummy)
        {
            // The scene's spawn points are found once and cached for later lookups.
            if (m_Spawns == null || m_Spawns.Length == 0)
                m_Spawns = FindObjectsByType<SpawnPoint>(FindObjectsSortMode.None);
            int count = 0;
            foreach (var sp in m_Spawns) if (sp.dummy == dummy) count++;
            if (count == 0) return null;
            // Wraps any index, including negatives, into range: index -1 with two points gives
            // ((-1 % 2) + 2) % 2 = 1.
            index = ((index % count) + count) % count;
            SpawnPoint fallback = null;
            foreach (var sp in m_Spawns)
            {
                if (sp.dummy != dummy) continue;
                if (sp.index == index) return sp;
                if (fallback == null) fallback = sp;
            }
            return fallback;
        }

        // A respawning player picks the point *farthest* from the nearest living opponent,
        // with jitter — no spawn camping, and a returning warrior is never dropped next to
        // the man who killed him.
        SpawnPoint SafestSpawn(NetworkPlayer p)
        {
            if (m_Spawns == null || m_Spawns.Length == 0)
                m_Spawns = FindObjectsByType<SpawnPoint>(FindObjectsSortMode.None);
            SpawnPoint best = null;
            // Scores each spawn of the player's kind by the ground distance to the nearest living,
            // posed opponent, plus up to 0.5 of random jitter, and keeps the highest score. With
            // no such opponent, every score is float.MaxValue because the jitter is lost at that
            // size, so the first matching point wins.
            float bestScore = float.MinValue;
            foreach (var sp in m_Spawns)
            {
                if (sp.dummy != p.IsBot.Value) continue;
                float nearest = float.MaxValue;
                foreach (var other in NetworkPlayer.All)
                {
                    if (other == p || other.IsDead || !other.HasDisplayPose) continue;
                    var d = other.DisplayPose.headPos - sp.Position; d.y = 0f;
                    nearest = Mathf.Min(nearest, d.magnitude);
                }
                float score = nearest + Random.value * 0.5f;
                if (score > bestScore) { bestScore = score; best = sp; }
            }
            // When no spawn of the right kind exists, this falls back to the slot lookup, which
            // returns null in the same case and so places the player at the origin.
            return best ?? Spawn(p.ServerSlot, p.IsBot.Value);
        }

        /// <summary>
        /// A null spawn point places the player at the world origin facing yaw 0.
        /// </summary>
        static void Place(SpawnPoint sp, out Vector3 pos, out float yaw)
        {
            pos = sp != null ? sp.Position : Vector3.zero;
            yaw = sp != null ? sp.Yaw : 0f;
        }

        // The lowest slot no human holds.
        int FreeSlot()
        {
            // Only humans claim slots. With humans in slots 0 and 2, this returns 1.
            var taken = new HashSet<int>();
            foreach (var p in NetworkPlayer.All)
                if (!p.IsBot.Value) taken.Add(p.ServerSlot);
            int slot = 0;
            while (taken.Contains(slot)) slot++;
            return slot;
        }

        public void SpawnHuman(ulong clientId)
        {
            if (!IsServer) return;
            int slot = FreeSlot();
            Place(Spawn(slot, false), out var pos, out var yaw);
            // The player's network variables are written before the object is spawned, so they go
            // out with its initial spawn.
            var np = CreatePlayer(pos, yaw, slot, bot: false);

            PlayerAccount account;
            ServerAccounts.TryGet(clientId, out account);
            // The name is cut to 28 UTF-8 bytes so it fits the fixed 32-byte string. Guests are
            // named after their slot, as in "Guest 2" for slot 1.
            np.DisplayName.Value = new FixedString32Bytes(Truncate(
                account != null ? account.displayName : $"Guest {slot + 1}", 28));
            np.Body.Value = (byte)(account != null && account.body == "female" ? Body.BodyType.Female : Body.BodyType.Male);

            // The object is spawned as this client's player object before its items are created,
            // because each item stores the player's NetworkObjectId.
            np.GetComponent<NetworkObject>().SpawnAsPlayerObject(clientId, true);

            var catalog = GameConfig.Instance.catalog;
            string primary = account != null ? account.primary
                : (catalog != null ? catalog.starterPrimary : "sword");
            string secondary = account != null ? account.secondary
                : (catalog != null ? catalog.starterSecondary : "shield");
            SpawnLoadout(np, clientId, primary, secondary);
            Debug.Log($"[AlsaTo] Spawned {(account != null ? account.displayName + " (" + account.accountId + ")" : "guest")} for client {clientId} in slot {slot}: {primary} + {secondary}");
        }

        /// <summary>
        /// Shortens the string from its character limit until its UTF-8 encoding fits in n bytes
        /// and it does not end on a high surrogate, so no character pair is split. For example,
        /// eight characters of three bytes each become 24 bytes, and nine would be 27.
        /// </summary>
        static string Truncate(string s, int n)
        {
            if (string.IsNullOrEmpty(s)) return "";
            int len = Mathf.Min(s.Length, n);
            while (len > 0 && (char.IsHighSurrogate(s[len - 1])
                   || System.Text.Encoding.UTF8.GetByteCount(s.Substring(0, len)) > n)) len--;
            return s.Substring(0, len);
        }

        NetworkPlayer CreatePlayer(Vector3 pos, float yaw, int slot, bool bot)
        {
            var go = Instantiate(playerPrefab, pos, Quaternion.Euler(0f, yaw, 0f));
            var np = go.GetComponent<NetworkPlayer>();
            np.ServerSlot = slot;
            go.name = bot ? "TrainingDummy" : $"Player{slot + 1}";
            np.IsBot.Value = bot;
            // Every new player starts alive in life 1, with its spawn point recorded. The dummy's
            // health comes from the net config, and a human's comes from anatomy.
            np.Life.Value = new PlayerLifeState { dead = false, lifeId = 1, spawnPos = pos, spawnYaw = yaw };
            float hp = bot ? GameConfig.Instance.net.dummyHealth : GameConfig.Instance.anatomy.maxHealth;
            np.Health.Value = new HealthState { health = hp, maxHealth = hp, bleedRate = 0f };
            return np;
        }

        void SpawnLoadout(NetworkPlayer np, ulong owner, string primary, string secondary)
        {
            SpawnItem(np, owner, PrefabFor(primary, swordPrefab), LoadoutSlot.Primary);
            // An empty secondary id means the player carries no secondary item. The primary item
            // is skipped only when neither the catalog nor swordPrefab supplies a prefab.
            if (!string.IsNullOrEmpty(secondary))
                SpawnItem(np, owner, PrefabFor(secondary, shieldPrefab), LoadoutSlot.Secondary);
        }
        static GameObject PrefabFor(string id, GameObject fallback)
        {
            var cat = GameConfig.Instance.catalog;
            // The fallback prefab is used when there is no catalog, the id is unknown, or the
            // catalog entry has no prefab.
            if (cat != null && cat.TryGet(id, out var e) && e.prefab != null) return e.prefab;
            return fallback;
        }

        static void SpawnItem(NetworkPlayer np, ulong owner, GameObject prefab, LoadoutSlot slot)
        {
            if (prefab == null) return;
            var kindProbe = prefab.GetComponent<NetworkSword>();
            // The item is created at the player's holster anchor for its kind and slot, so it
            // appears where it is stowed.
            Pose anchor = np.HolsterPose(kindProbe, slot);
            var go = Instantiate(prefab, anchor.position, anchor.rotation);
            go.name = $"{np.name}_{slot}_{kindProbe.kind}";
            var item = go.GetComponent<NetworkSword>();
            // These values link the item to its wielder and its loadout slot, and are set before
            // the item spawns.
            item.PlayerObjectId.Value = np.NetworkObjectId;
            item.Slot.Value = (byte)slot;
            go.GetComponent<NetworkObject>().SpawnWithOwnership(owner, true);
        }

        public void SpawnOrCycleDummy(int nearSlot = 0)
        {
            if (!IsServer) return;
            // Calling this while the dummy exists steps it to its next scripted behaviour instead
            // of spawning another. The mode value wraps to 0 after 3.
            if (HasDummy)
            {
                DummyMode = (ScriptedPoseSource.Mode)(((byte)DummyMode + 1) % 4);
                var ps = m_Dummy.GetComponent<ScriptedPoseSource>();
                if (ps != null) ps.SetMode(DummyMode);
                Debug.Log($"[AlsaTo] Dummy mode: {DummyMode}");
                return;
            }

            // Only dummy slots 0 and 1 are used.
            int slot = Mathf.Clamp(nearSlot, 0, 1);
            Place(Spawn(slot, dummy: true), out var pos, out var yaw);
            m_Dummy = CreatePlayer(pos, yaw, slot, bot: true);
            m_Dummy.DisplayName.Value = new FixedString32Bytes("Training dummy");
            m_Dummy.GetComponent<NetworkObject>().Spawn(true);
            var psrc = m_Dummy.GetComponent<ScriptedPoseSource>();
            if (psrc != null) psrc.SetMode(DummyMode);
            // The dummy's items are owned by client 0.
            SpawnLoadout(m_Dummy, 0, "sword", "shield");
            Debug.Log($"[AlsaTo] Training dummy spawned beside menu {slot + 1}");
        }

        public void RemoveDummy()
        {
            if (!IsServer || !HasDummy) return;
            // The item list is copied first because despawning items can change it while it is
            // being enumerated. Items go before their wielder.
            foreach (var item in m_Dummy.Items.ToArray())
                if (item != null && item.IsSpawned) item.NetworkObject.Despawn(true);
            // Any pending respawn for the dummy is dropped so Update does not revive a despawned
            // object.
            m_RespawnAt.Remove(m_Dummy);
            m_Dummy.NetworkObject.Despawn(true);
            m_Dummy = null;
            Debug.Log("[AlsaTo] Training dummy removed (a second player is in the room)");
        }

        // ------------------------------------------------------------------ death

        readonly Dictionary<NetworkPlayer, double> m_RespawnAt = new Dictionary<NetworkPlayer, double>();

        public void Kill(NetworkPlayer p, FatalWound wound)
        {
            // A second call on an already dead player does nothing, so the first fatal wound
            // stands.
            if (!IsServer || p == null || p.IsDead) return;
            double now = ServerNow;
            var life = p.Life.Value;
            life.dead = true;
            life.cause = wound.cause;     // the authoritative final answer
            life.deathTime = now;
            // For example, a death at server time 100 with a 5 second delay is due at 105. Bots
            // use the dummy's own delay.
            life.respawnTime = now + (p.IsBot.Value
                ? GameConfig.Instance.net.dummyRespawnDelay : GameConfig.Instance.net.respawnDelay);
            life.wound = wound;           // the record of it
            // Combat is told before Life is written, so the death is marked by the time the new
            // state replicates.
            if (ServerCombat.Instance != null)
                ServerCombat.Instance.MarkDead(p, wound.cause);
            p.Life.Value = life;
            m_RespawnAt[p] = life.respawnTime;
            Debug.Log($"[AlsaTo] DEATH {p.name}: {wound.cause}, killed by {WoundText.Describe(wound)}");

            ServerProgression.Instance?.OnKill(p, wound);
        }

        public void Kill(NetworkPlayer p, DeathCause cause) => Kill(p, FatalWound.From(cause));

        void Update()
        {
            if (!IsServer) return;
            UpdateDummy();
            // Entries that are due are first collected into m_Due, because removing from the
            // dictionary while enumerating it would throw. Entries for despawned or destroyed
            // players are cleared the same way.
            if (m_RespawnAt.Count == 0) return;
            double now = ServerNow;
            m_Due.Clear();
            foreach (var kv in m_RespawnAt)
                if (kv.Key == null || !kv.Key.IsSpawned || now >= kv.Value) m_Due.Add(kv.Key);
            foreach (var p in m_Due)
            {
                m_RespawnAt.Remove(p);
                // A player who was already revived by a direct call to Respawn is removed from the
                // schedule without being respawned again.
                if (p != null && p.IsSpawned && p.IsDead) Respawn(p);
            }
        }
        readonly List<NetworkPlayer> m_Due = new List<NetworkPlayer>();

        /// <summary>
        /// Revives the player in a new life at the spawn point farthest from opponents. The life
        /// counter is a ushort, so it wraps from 65535 to 0.
        /// </summary>
        public void Respawn(NetworkPlayer p)
        {
            if (!IsServer || p == null) return;
            Place(SafestSpawn(p), out var pos, out var yaw);
            var life = new PlayerLifeState
            {
                dead = false,
                lifeId = (ushort)(p.Life.Value.lifeId + 1),
                spawnPos = pos,
                spawnYaw = yaw,
                cause = DeathCause.None,
                wound = FatalWound.From(DeathCause.None),
            };
            // Combat starts the new life before the new Life state is replicated.
            if (ServerCombat.Instance != null) ServerCombat.Instance.BeginLife(p, life);
            p.Life.Value = life;
            // Removing the entry here cancels any pending timed respawn when this is called
            // directly.
            m_RespawnAt.Remove(p);
            Debug.Log($"[AlsaTo] RESPAWN {p.name} (life {life.lifeId})");
        }
    }
}
