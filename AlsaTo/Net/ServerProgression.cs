using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using AlsaTo.Accounts;
using AlsaTo.Config;
using AlsaTo.Core;

namespace AlsaTo.Net
{
    /// <summary>
    /// What a server-authoritative shard does with the news that someone died.
    ///
    /// The shard knows who wounded whom and who the players' accounts are, and it
    /// tells the account server - over its private channel - and the account
    /// server credits the killer in its database.
    /// </summary>
    public sealed class ServerProgression : MonoBehaviour
    {
        public static ServerProgression Instance { get; private set; }

        /// <summary>
        /// The last instance to wake becomes Instance. OnDestroy clears it only if it is still this
        /// one.
        /// </summary>
        void Awake() => Instance = this;

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        /// <summary>Recent outcome, for the status board and the logs.</summary>
        public string LastResult { get; private set; } = "";
        /// <summary>How many rewards this shard has credited.</summary>
        public int Awarded { get; private set; }
        /// <summary>How many deaths earned no reward (here or at the account server).</summary>
        public int Refused { get; private set; }

        /// <summary>
        /// A snapshot of the attacker taken when the wound lands. Account and verified state are
        /// read then, not at death. Bots are never verified.
        /// </summary>
        struct LastWound
        {
            public NetworkPlayer attacker;
            public ulong attackerObjectId;
            public string attackerAccount;
            public bool attackerVerified;
            public bool attackerBot;
            public float time;
            public ItemKind weapon;
        }

        // The last wounded record PER PLAYER, so a kill is attributed to whoever
        // wounded the dead player - not whoever last wounded anybody.
        readonly Dictionary<NetworkPlayer, LastWound> m_LastWound = new Dictionary<NetworkPlayer, LastWound>();
        /// <summary>
        /// Kill ids already sent for credit this session. Entries are never removed.
        /// </summary>
        readonly HashSet<string> m_Rewarded = new HashSet<string>();
        /// <summary>
        /// The first 12 hex characters of a fresh GUID, so kill ids differ between shard runs.
        /// </summary>
        readonly string m_Session = System.Guid.NewGuid().ToString("N").Substring(0, 12);

        BackendClient m_Client;
        string m_Key;
        BackendClient Client
        {
            get
            {
                if (m_Client != null) return m_Client;
                var cfg = GameConfig.Instance.net;
                m_Client = new BackendClient(
                    CommandLine.Get("-backend", System.Environment.GetEnvironmentVariable("ALSATO_BACKEND") ?? cfg.backendUrl),
                    CommandLine.Get("-backendPin", System.Environment.GetEnvironmentVariable("ALSATO_BACKEND_PIN") ?? cfg.backendCertSha256));
                m_Key = ServerAccounts.ServerKey;
                return m_Client;
            }
        }

        /// <summary>A player was wounded. Remember who and when, for credit.</summary>
        public void RecordWound(NetworkPlayer victim, NetworkPlayer attacker, ItemKind weapon)
        {
            // Self-wounds are not recorded, so they can't overwrite the wound of a real opponent.
            if (victim == null || attacker == null || victim == attacker) return;
            ServerAccounts.TryGet(attacker.OwnerClientId, out var acc);
            // Uses Time.time, the same clock OnKill measures sinceLastWound with.
            m_LastWound[victim] = new LastWound
            {
                attacker = attacker,
                attackerObjectId = attacker.NetworkObjectId,
                attackerAccount = acc != null ? acc.accountId : null,
                attackerVerified = acc != null && acc.verified && !attacker.IsBot.Value,
                attackerBot = attacker.IsBot.Value,
                time = Time.time,
                weapon = weapon,
            };
        }

        /// <summary>
        /// A run just ended. Decide, locally, whether it earns a reward at all,
        /// and if so ask the account server and pay the killer.
        /// </summary>
        public void OnKill(NetworkPlayer victim, FatalWound wound)
        {
            if (victim == null) return;
            // A recorded attacker that no longer exists leaves no killer.
            bool haveKiller = m_LastWound.TryGetValue(victim, out var lw) && lw.attacker != null;
            // Removed whatever the outcome, so a later death without a fresh wound can't be
            // credited to an old attacker.
            m_LastWound.Remove(victim);

            // A run's id: this shard's session, the body, and that body's death
            // count. Each death is a fresh id, so a respawn-and-die-again pays out
            // again.
            ServerAccounts.TryGet(victim.OwnerClientId, out var vacc);
            // For example, object 42 dying on life 3 gives "<session>:42:3".
            string killId = $"{m_Session}:{victim.NetworkObjectId}:{victim.Life.Value.lifeId}";

            // Debug deaths count as having no killer.
            var k = new KillContext
            {
                hasKiller = haveKiller && wound.cause != DeathCause.Debug,
                killerObjectId = haveKiller ? lw.attackerObjectId : 0,
                victimObjectId = victim.NetworkObjectId,
                killerIsBot = haveKiller && lw.attackerBot,
                victimIsBot = victim.IsBot.Value,
                // The killer must be a signed-in account.
                killerVerified = haveKiller && lw.attackerVerified,
                victimVerified = vacc != null && vacc.verified && !victim.IsBot.Value,
                killerAccount = haveKiller ? lw.attackerAccount : null,
                victimAccount = vacc != null ? vacc.accountId : null,
                sinceLastWound = haveKiller ? Time.time - lw.time : float.MaxValue,
                creditWindow = GameConfig.Instance.net.killCreditWindow,
                alreadyRewarded = m_Rewarded.Contains(killId),
            };
            if (!KillRewardRules.Eligible(in k, out string why))
            {
                Refused++;
                LastResult = $"no reward for {victim.name}'s death: {why}";
                Debug.Log($"[AlsaTo] {LastResult}");
                return;
            }
            // Marked before the backend answers, so this death is never sent twice, even if the
            // request fails or is refused.
            m_Rewarded.Add(killId);

            // Eligibility required a killer, so lw is the real record here.
            var req = new KillRequest
            {
                killId = killId,
                killer = k.killerAccount,
                victim = k.victimAccount,
                shard = GameNetwork.Instance != null ? GameNetwork.Instance.ShardId : 0,
                weapon = lw.weapon.ToString(),
                wound = WoundText.Describe(wound),
            };
            StartCoroutine(Report(req, lw.attacker, attempt: 0));
        }

        IEnumerator Report(KillRequest req, NetworkPlayer killer, int attempt)
        {
            var client = Client;
            // Client is read first because its getter loads m_Key.
            if (string.IsNullOrEmpty(m_Key))
            {
                LastResult = "kill not reported: the server has no ALSATO_SERVER_KEY";
                Debug.LogWarning($"[AlsaTo] {LastResult}");
                yield break;
            }
            BackendResponse r = default;
            yield return client.Send("POST", "/v1/server/kill", JsonUtility.ToJson(req), x => r = x, m_Key);

            // The backend is unreachable, or it hit a transient fault (database
            // not up yet). Retry with backoff.
            if (r.Unreachable || r.status >= 500)
            {
                // Waits 1, 2, 4, 8 and 16 s, so up to 6 sends in all. Giving up is logged but not
                // counted as Refused.
                if (attempt < 5)
                {
                    yield return new WaitForSecondsRealtime(Mathf.Pow(2f, attempt));
                    // The nested run handles the result, so this one stops after it.
                    yield return Report(req, killer, attempt + 1);
                }
                else
                {
                    Debug.LogWarning($"[AlsaTo] kill {req.killId} could not be reported: {r.error}");
                }
                yield break;
            }

            // Non-OK answers, and bodies that fail to parse, count as Refused and are not retried.
            var resp = BackendClient.Parse<KillResponse>(r.body);
            if (!r.Ok || resp == null)
            {
                Refused++;
                LastResult = $"backend refused kill {req.killId}: {r.error}";
                Debug.LogWarning($"[AlsaTo] {LastResult}");
                yield break;
            }
            if (!resp.granted)
            {
                Refused++;
                LastResult = $"backend granted nothing for {req.killId}: {resp.reason}";
                Debug.Log($"[AlsaTo] {LastResult}");
                yield break;
            }

            Awarded++;
            LastResult = $"+{resp.amount} coins to {req.killer} (balance {resp.coins})";
            Debug.Log($"[AlsaTo] REWARD {LastResult} for {req.wound}");

            // Tell the killer's headset their new balance.
            if (killer != null && killer.IsSpawned)
                killer.CoinsAwardedRpc(resp.amount, resp.coins);
        }
    }
}
