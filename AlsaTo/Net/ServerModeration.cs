using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using AlsaTo.Accounts;
using AlsaTo.Config;
using AlsaTo.Core;

namespace AlsaTo.Net
{
    /// What the SHARD does with the server's judgement (server-authoritative mode
    /// only). CheatMonitor decides; this turns a decision into an action.
    ///
    /// It flags or kicks a player, and reports the violation to the account
    /// database so repeat offenders are banned. The account server decides
    /// whether an account is banned.
    public sealed class ServerModeration : MonoBehaviour
    {
        /// <summary>
        /// Any access creates the instance if none exists. It lives on a new GameObject that
        /// survives scene loads.
        /// </summary>
        public static ServerModeration Instance
        {
            get
            {
                if (s_Instance == null)
                {
                    var go = new GameObject("ServerModeration");
                    DontDestroyOnLoad(go);
                    s_Instance = go.AddComponent<ServerModeration>();
                }
                return s_Instance;
            }
        }
        static ServerModeration s_Instance;

        /// <summary>
        /// Clears the static only if it points at this instance, so destroying a stray copy leaves
        /// the live one in place.
        /// </summary>
        void OnDestroy() { if (s_Instance == this) s_Instance = null; }

        /// <summary>Flags raised this session (log).</summary>
        public int Flags { get; private set; }
        /// <summary>Players this shard has kicked.</summary>
        public int Kicks { get; private set; }
        /// <summary>One line on the last action taken - the shard status board.</summary>
        public string LastAction { get; private set; } = "";

        /// <summary>
        /// Ids already kicked. Verdicts that arrive before the disconnect finishes are ignored, so
        /// they don't count or report again. Forget clears an id.
        /// </summary>
        readonly HashSet<ulong> m_Kicked = new HashSet<ulong>();

        BackendClient m_Client;
        string m_Key;
        BackendClient Client
        {
            get
            {
                // Built once, on first use. The getter also loads m_Key, so callers must read
                // Client before testing m_Key.
                if (m_Client != null) return m_Client;
                var cfg = GameConfig.Instance.net;
                // The environment variable, or the config value when it is unset, is the fallback
                // passed to CommandLine.Get.
                m_Client = new BackendClient(
                    CommandLine.Get("-backend", Environment.GetEnvironmentVariable("ALSATO_BACKEND") ?? cfg.backendUrl),
                    CommandLine.Get("-backendPin", Environment.GetEnvironmentVariable("ALSATO_BACKEND_PIN") ?? cfg.backendCertSha256));
                m_Key = ServerAccounts.ServerKey;
                return m_Client;
            }
        }

        /// <summary>
        /// 0 when there is no GameNetwork.
        /// </summary>
        static int Shard => GameNetwork.Instance != null ? GameNetwork.Instance.ShardId : 0;

        /// <summary>
        /// Acts on a CheatMonitor verdict. Flag logs it (and tells the account
        /// server, which counts it); kick removes the player from the room and
        /// reports a violation.
        /// </summary>
        public void Act(NetworkPlayer p, CheatMonitor monitor, in CheatVerdict v)
        {
            // A verdict that asks for neither a flag nor a kick needs no action.
            if (p == null || !p.IsSpawned || (!v.flag && !v.kick)) return;
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer) return;
            var id = p.OwnerClientId;
            // Bots, the host's own client and players already kicked are never acted on.
            if (p.IsBot.Value || id == NetworkManager.ServerClientId || m_Kicked.Contains(id)) return;

            // The lookup result is not checked. A null or unverified account is named "guest" and
            // nothing is sent to the account server.
            ServerAccounts.TryGet(id, out var acc);
            string who = acc != null && acc.verified
                ? $"{p.Name} ({acc.accountId})"
                : $"{p.Name} (guest)";
            string detail = $"{v.kind}: {v.detail ?? ""} [score {v.score:F1}; refused so far: {monitor.Summary()}]";

            if (v.kick)
            {
                Kicks++;
                // Recorded before DisconnectClient, so if a ban later comes back from Violation,
                // m_Kicked.Add fails and the kick is not counted twice.
                m_Kicked.Add(id);
                LastAction = $"removed {who}: {detail}";
                Debug.LogWarning($"[AlsaTo] ANTICHEAT {LastAction}");
                if (acc != null && acc.verified)
                    StartCoroutine(Violation(acc.accountId, v.kind.ToString(), detail,
                        points: v.kind == CheatKind.Malformed ? 6 : 4, kicked: true));
                nm.DisconnectClient(id,
                    v.kind == CheatKind.Flood
                        ? "Removed by the server: your game sent far more data than it should."
                        : "Removed by the server: your movement data kept being impossible. If your tracking was failing, fix it and rejoin.");
            }
            else
            {
                Flags++;
                LastAction = $"flagged {who}: {detail}";
                Debug.LogWarning($"[AlsaTo] ANTICHEAT {LastAction}");
                if (acc != null && acc.verified)
                    StartCoroutine(Violation(acc.accountId, v.kind.ToString(), detail, points: 1, kicked: false));
            }
        }

        /// <summary>Forgets a player (left, or about to rejoin).</summary>
        public void Forget(ulong clientId)
        {
            m_Kicked.Remove(clientId);
            m_LastReport.Remove(clientId);
        }

        /// Records the violation with the account database. The answer says whether
        /// the account is now banned; a ban kicks the player at once if they are here.
        IEnumerator Violation(string account, string kind, string detail, int points, bool kicked, int attempt = 0)
        {
            // Client must be read first, because its getter sets m_Key.
            var client = Client;
            if (string.IsNullOrEmpty(m_Key)) yield break;
            var req = new ViolationRequest
                { account = account, shard = Shard, kind = kind, detail = Clip(detail, 300), points = points, kicked = kicked };
            BackendResponse r = default;
            yield return client.Send("POST", "/v1/server/violation", JsonUtility.ToJson(req), x => r = x, m_Key);
            // Only unreachable or 5xx answers are retried, at most 3 times, waiting 2, 4 and 8 s,
            // so up to 4 sends in all. The nested run handles the result, and this one stops.
            if ((r.Unreachable || r.status >= 500) && attempt < 3)
            {
                yield return new WaitForSecondsRealtime(Mathf.Pow(2f, attempt + 1)); // 2,4,8s
                yield return Violation(account, kind, detail, points, kicked, attempt + 1);
                yield break;
            }
            // Any other non-OK answer, or a body that does not parse, is logged and dropped
            // without retry.
            var resp = r.Ok ? BackendClient.Parse<ViolationResponse>(r.body) : null;
            if (resp == null)
            {
                Debug.LogWarning($"[AlsaTo] violation for {account} not recorded: {r.error}");
                yield break;
            }
            if (!resp.banned) yield break;
            Debug.LogWarning($"[AlsaTo] ANTICHEAT account {account} is now banned by the account server ({resp.points24h} points in 24 h)");
            var nm = NetworkManager.Singleton;
            // Acts only if the banned account is on this shard and not already kicked. For an
            // already-kicked player, Add returns false, so nothing is counted twice.
            if (nm != null && nm.IsServer && ServerAccounts.TryFindClient(account, out var id) && m_Kicked.Add(id))
            {
                Kicks++;
                nm.DisconnectClient(id, "Removed by the server: this account has been banned from rooms for repeated impossible movement data.");
            }
        }

        /// <summary>What happened to a report, so the headset can say something sensible.</summary>
        public enum ReportOutcome : byte { Sent, TooSoon, NotPossible }

        /// <summary>
        /// Time of each reporter's last accepted report, in unscaled time so time scaling does not
        /// shorten the cooldown.
        /// </summary>
        readonly Dictionary<ulong, float> m_LastReport = new Dictionary<ulong, float>();

        /// <summary>
        /// A player reports someone. The shard forwards it with what it knows - so
        /// the report names a real account and says which server saw trouble - to
        /// the one place that keeps reports. Rate limited per player, on the SERVER.
        /// </summary>
        public ReportOutcome PlayerReport(NetworkPlayer reporter, ulong targetObjectId)
        {
            if (reporter == null) return ReportOutcome.NotPossible;
            var id = reporter.OwnerClientId;
            float cooldown = GameConfig.Instance.net.reportCooldown;
            // A first report always passes this check. A cooldown of 0 or less never blocks.
            if (m_LastReport.TryGetValue(id, out var last) && Time.unscaledTime - last < cooldown)
                return ReportOutcome.TooSoon;
            NetworkPlayer target = null;
            foreach (var p in NetworkPlayer.All)
                if (p != null && p.IsSpawned && p.NetworkObjectId == targetObjectId) { target = p; break; }
            // Unknown ids, self-reports and bots are refused.
            if (target == null || target == reporter || target.IsBot.Value) return ReportOutcome.NotPossible;
            // Both sides must be verified accounts so the report names real accounts.
            if (!ServerAccounts.TryGet(id, out var mine) || !mine.verified) return ReportOutcome.NotPossible;
            if (!ServerAccounts.TryGet(target.OwnerClientId, out var theirs) || !theirs.verified) return ReportOutcome.NotPossible;
            // Set only once the report is going out, so refused attempts don't start the cooldown.
            m_LastReport[id] = Time.unscaledTime;
            Reports++;
            var monitor = ServerCombat.Instance != null ? ServerCombat.Instance.MonitorOf(target) : null;
            string seen = $"name \"{theirs.displayName}\"; device check {theirs.integrity}; refused by this shard: {(monitor != null ? monitor.Summary() : "unknown")}";
            LastAction = $"{mine.displayName} reported {theirs.displayName}";
            Debug.Log($"[AlsaTo] REPORT {mine.displayName} ({mine.accountId}) -> {theirs.displayName} ({theirs.accountId}): {seen}");
            StartCoroutine(SendReport(new ReportRequest
            {
                reporter = mine.accountId, target = theirs.accountId, shard = Shard,
                reason = "player report", detail = Clip(seen, 300),
            }));
            return ReportOutcome.Sent;
        }

        public int Reports { get; private set; }

        IEnumerator SendReport(ReportRequest req)
        {
            var client = Client;
            if (string.IsNullOrEmpty(m_Key)) yield break;
            BackendResponse r = default;
            yield return client.Send("POST", "/v1/server/report", JsonUtility.ToJson(req), x => r = x, m_Key);
            if (!r.Ok) Debug.LogWarning($"[AlsaTo] report {req.reporter} -> {req.target} not recorded: {r.error}");
        }

        /// <summary>A line for the server's own history.</summary>
        public void Note(string category, string kind, ulong clientId, string text)
        {
            var nm = NetworkManager.Singleton;
            // Only non-host clients with a verified account get a history line.
            if (nm == null || !nm.IsServer || clientId == NetworkManager.ServerClientId) return;
            ServerAccounts.TryGet(clientId, out var acc);
            if (acc == null || !acc.verified) return;
            int players = 0;
            foreach (var c in nm.ConnectedClientsIds) if (c != NetworkManager.ServerClientId) players++;
            // The leaving client is still counted as connected, so one is taken off, never below
            // 0. For example, 3 connected on a leave gives 2.
            if (kind == "leave") players = Mathf.Max(0, players - 1);
            StartCoroutine(SendNote(new ServerEventRequest
            {
                category = category, kind = kind, account = acc.accountId,
                shard = Shard, players = players, text = Clip(text, 300),
            }));
        }

        IEnumerator SendNote(ServerEventRequest req)
        {
            var client = Client;
            if (string.IsNullOrEmpty(m_Key)) yield break;
            // No callback and no retry. A failed send is lost silently.
            yield return client.Send("POST", "/v1/server/event", JsonUtility.ToJson(req), null, m_Key);
        }

        /// <summary>
        /// Null becomes "". Longer text is cut to its first max characters, so 450 characters
        /// become 300.
        /// </summary>
        static string Clip(string s, int max)
            => string.IsNullOrEmpty(s) || s.Length <= max ? (s ?? "") : s.Substring(0, max);
    }

    /// <summary>
    /// The server's private line to clients, over the network objects every
    /// player already has.
    ///
    /// toServer: client -> host, arriving with the sender's id.
    /// toClient: host -> one client.
    /// </summary>
    public static class AntiCheatLink
    {
        /// <summary>
        /// Limit in bytes, applied in both directions. Null and empty messages are rejected too.
        /// </summary>
        public const int MaxMessage = 2048;

        /// <summary>A message from a client, with its sender.</summary>
        public static event Action<ulong, byte[]> FromClient;
        public static event Action<byte[]> FromServer;

        internal static void RaiseFromClient(ulong clientId, byte[] data) => FromClient?.Invoke(clientId, data);
        internal static void RaiseFromServer(byte[] data) => FromServer?.Invoke(data);

        /// <summary>Client -> host.</summary>
        public static bool ToServer(byte[] data)
        {
            var me = NetworkPlayer.Local;
            // Only the local player's spawned object can carry a message up.
            if (me == null || !me.IsSpawned || data == null || data.Length == 0 || data.Length > MaxMessage) return false;
            me.AntiCheatUpRpc(data);
            return true;
        }

        /// <summary>Host -> one client.</summary>
        public static bool ToClient(ulong clientId, byte[] data)
        {
            if (data == null || data.Length == 0 || data.Length > MaxMessage) return false;
            // Sent through the first spawned, non-bot player owned by clientId. Returns false if
            // there is none.
            foreach (var p in NetworkPlayer.All)
                if (p != null && p.IsSpawned && !p.IsBot.Value && p.OwnerClientId == clientId)
                {
                    p.AntiCheatDownRpc(data);
                    return true;
                }
            return false;
        }
    }
}
