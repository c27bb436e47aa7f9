using UnityEngine;
using AlsaTo.Accounts;
using AlsaTo.Core;
using AlsaTo.Net;
using AlsaTo.Player;

namespace AlsaTo.UI
{
    /// <summary>
    /// The choice of room, shown in world space, read from <see cref="ShardMatchmaker"/>.
    /// </summary>
    public sealed class RoomBoard : MonoBehaviour
    {
        static readonly string[] s_Numbers = { "one", "two", "three", "four", "five", "six", "seven", "eight" };

        // On the playtest build the fifth room shows as the playtest room rather than a number.
        public static string RoomName(int number)
        {
            if (BuildChannel.Playtest && number == 5) return "Playtest room";
            // For example, 3 gives "Room three" and 9 gives "Room 9". Numbers below 1 also fall
            // through to digits, so 0 gives "Room 0".
            return number >= 1 && number <= s_Numbers.Length ? "Room " + s_Numbers[number - 1] : "Room " + number;
        }
        [System.Serializable]
        public struct Row
        {
            public WorldText label;
            [Tooltip("How many are in the room, of how many it holds.")]
            public WorldText players;
            public WorldText ping;
            public TouchButton join;
        }

        public Row[] rows = System.Array.Empty<Row>();
        public TouchButton quickJoin;
        public TouchButton refresh;
        public WorldText status;
        public float autoRefresh = 6f;

        float m_Next;

        void Awake()
        {
            for (int r = 0; r < rows.Length; r++)
            {
                // Each closure needs its own copy of the index; capturing r would give every
                // button the final value.
                int row = r;
                if (rows[r].join) rows[r].join.Pressed += () =>
                {
                    var m = ShardMatchmaker.Instance;
                    // When the matchmaker has no entry for this row, the row index plus one is
                    // used as the room number.
                    GameNetwork.Instance?.JoinRoom(m != null && row < m.Shards.Count ? m.Shards[row].shard : row + 1);
                };
            }
            if (quickJoin) quickJoin.Pressed += () => GameNetwork.Instance?.JoinRoom(0);
            if (refresh) refresh.Pressed += () => GameNetwork.Instance?.BrowseRooms();
        }

        void OnEnable()
        {
            GameNetwork.Instance?.BrowseRooms();
        }

        void Update()
        {
            var m = ShardMatchmaker.Instance;
            var net = GameNetwork.Instance;

            // Keep the rooms browsed while this panel is up, so the counts stay about now.
            if (m != null && net != null && !net.IsRunning && LobbyRoom.InLobby &&
                m.Current == ShardMatchmaker.Phase.Idle && Time.realtimeSinceStartup - m.LastBrowseTime > autoRefresh)
                net.BrowseRooms();

            if (Time.unscaledTime < m_Next) return;
            m_Next = Time.unscaledTime + 0.2f;

            AccountService accounts = AccountService.Instance;
            // Nothing to join until there is an account and a signed-in connection to carry it.
            bool canJoin = (accounts == null || accounts.CanJoinRooms) && net != null && !net.IsRunning && m != null
                && m.Current != ShardMatchmaker.Phase.Connecting && m.Current != ShardMatchmaker.Phase.Querying;
            // On the playtest build only those on the playtest list can join.
            bool beta = !BuildChannel.Playtest || (accounts != null && accounts.Profile != null && accounts.Profile.beta);
            canJoin = canJoin && beta;

            for (int r = 0; r < rows.Length; r++)
            {
                ShardMatchmaker.ShardInfo shard = default;
                // Rows beyond the shard list still show a numbered room outside playtest. Their
                // players text is empty and Join stays off, because responded is false.
                bool has = m != null && r < m.Shards.Count;
                if (has) shard = m.Shards[r];

                // On the playtest build a row with no room behind it is left blank.
                if (BuildChannel.Playtest && !has)
                {
                    if (rows[r].label) rows[r].label.SetText("", UiColors.InkFaint);
                    if (rows[r].players) rows[r].players.SetText("", UiColors.InkFaint);
                    if (rows[r].ping) rows[r].ping.SetText("", UiColors.InkFaint);
                    if (rows[r].join) { rows[r].join.Interactable = false; rows[r].join.SetLabel(""); }
                    continue;
                }

                bool responded = has && shard.responded;
                if (rows[r].label) rows[r].label.SetText(RoomName(has ? shard.shard : r + 1), responded ? UiColors.Ink : UiColors.InkFaint);
                if (rows[r].players) rows[r].players.SetText(
                    !has ? "" : !shard.responded ? "no answer" : shard.Full ? shard.players + " of " + shard.max + ", full" : shard.players + " of " + shard.max,
                    !responded ? UiColors.InkFaint : shard.Full ? UiColors.Rubric : UiColors.Ink);
                if (rows[r].ping) rows[r].ping.SetText(responded ? shard.pingMs.ToString("F0") + " ms" : "", UiColors.InkSoft);
                if (rows[r].join)
                {
                    // A row can be joined only if its room answered and has space, on top of the
                    // general conditions.
                    rows[r].join.Interactable = canJoin && responded && !shard.Full;
                    rows[r].join.SetLabel("Join");
                }
            }
            if (quickJoin)
            {
                quickJoin.Interactable = canJoin;
                quickJoin.SetLabel("Quick join");
            }
            if (refresh)
            {
                // Refresh depends only on the matchmaker being idle, not on whether joining is
                // allowed.
                refresh.Interactable = m != null && m.Current == ShardMatchmaker.Phase.Idle;
                refresh.SetLabel("Refresh");
            }
            if (status)
            {
                // A join error outranks the matchmaker's note.
                bool blocked = net != null && !string.IsNullOrEmpty(net.JoinError);
                string note = blocked ? net.JoinError : (m != null ? m.Status : "");
                // The playtest note replaces the matchmaker's status but never a join error. It
                // stays in the soft colour because it does not set blocked.
                if (!blocked && !beta) note = "This is the playtest build. Your fighter is not on the playtest list yet.";
                // A server that is down must not read as "no answer" on every room: rooms are not
                // the problem and refreshing will not fix it. Say what is, and in what order.
                if (accounts != null && accounts.Current == AccountService.State.Offline)
                {
                    note = "The account server is not answering. Rooms need an account.";
                    blocked = true;
                }
                else if (accounts != null && accounts.Banned)
                {
                    note = accounts.BanNotice;
                    blocked = true;
                }
                else if (accounts != null && accounts.IntegrityVerdict == "blocked")
                {
                    note = "This device failed the integrity check, so it cannot join rooms.";
                    blocked = true;
                }
                status.SetText(note, blocked ? UiColors.Rubric : UiColors.InkSoft);
            }
        }
    }
}
