/*
 * Lists every spawned networked player other than the local human in a fixed pool of rows, sorted
 * by name, with a talking light and mute and report buttons on each row. The list is rebuilt about
 * every 0.15 seconds of unscaled time. The handlers wired in Awake read the same list by row
 * index, so a press acts on whichever player held that row at the last refresh. Mute flips a
 * per-name flag in VoiceSettings. Reporting needs two presses on the same player within four
 * seconds, and the second press sends ReportPlayerRpc through the local player.
 */
using System;
using System.Collections.Generic;
using AlsaTo.Net;
using UnityEngine;

namespace AlsaTo.UI
{
    /// <summary>
    /// Everyone else in the room, with "talking" beside each name and per-name mute/report.
    /// </summary>
    public sealed class RoomPlayersPanel : MonoBehaviour
    {
        [Serializable]
        public struct Row
        {
            public GameObject root;
            public WorldText name;
            public UiPanel talking;
            public TouchButton mute;
            public TouchButton report;
        }

        public Row[] rows;
        public WorldText empty;

        /// <summary>
        /// Players shown at the last refresh, where index i belongs to rows[i]; Update rebuilds it
        /// and the button handlers read it.
        /// </summary>
        readonly List<NetworkPlayer> m_List = new();
        /// <summary>
        /// Network object ids already reported; the set is emptied once there is no local player,
        /// and until then a reported id cannot be reported again.
        /// </summary>
        readonly HashSet<ulong> m_Reported = new();
        /// <summary>
        /// Id waiting for its confirming press, with m_AskingUntil as the unscaled time the wait
        /// ends; 0 means none.
        /// </summary>
        ulong m_Asking;
        float m_AskingUntil;
        /// <summary>
        /// Unscaled time of the next refresh; setting it to 0 makes the next Update redraw at once.
        /// </summary>
        float m_Next;

        void Awake()
        {
            for (int i = 0; i < rows.Length; i++)
            {
                // Copies the index so each handler captures its own row instead of the loop
                // variable shared by every pass.
                int row = i;
                if (rows[i].mute != null)
                    rows[i].mute.Pressed += () =>
                    {
                        // The list can be shorter than the row pool, so a press on a row with no
                        // player does nothing.
                        if (row >= m_List.Count || m_List[row] == null) return;
                        string name = m_List[row].Name;
                        // Mute state is stored by the player's name, not by network id.
                        VoiceSettings.SetMuted(name, !VoiceSettings.IsMuted(name));
                    };
                if (rows[i].report != null)
                    rows[i].report.Pressed += () =>
                    {
                        if (row >= m_List.Count || m_List[row] == null) return;
                        ulong id = m_List[row].NetworkObjectId;
                        if (m_Reported.Contains(id)) return;
                        // A press arms the report unless the same id is already armed and
                        // unexpired, in which case it confirms. Example: a press at t=10 arms
                        // until 14, a press at 13 confirms, and a press at 15 would arm again
                        // instead.
                        if (m_Asking != id || Time.unscaledTime > m_AskingUntil)
                        {
                            m_Asking = id; m_AskingUntil = Time.unscaledTime + 4f;
                        }
                        else
                        {
                            m_Asking = 0; m_Reported.Add(id);
                            if (NetworkPlayer.Local != null) NetworkPlayer.Local.ReportPlayerRpc(id);
                        }
                        // Forces a redraw on the next frame so the label shows "Sure?" or
                        // "Reported" without waiting out the throttle.
                        m_Next = 0f;
                    };
            }
        }

        void Update()
        {
            if (Time.unscaledTime < m_Next) return;
            m_Next = Time.unscaledTime + 0.15f;

            m_List.Clear();
            foreach (NetworkPlayer p in NetworkPlayer.All)
                if (p != null && p.IsSpawned && !p.IsLocalHuman) m_List.Add(p);
            // Ordinal sort by name keeps each player on the same row between refreshes while the
            // set of players is unchanged.
            m_List.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));

            if (NetworkPlayer.Local == null && m_Reported.Count > 0) m_Reported.Clear();

            for (int i = 0; i < rows.Length; i++)
            {
                bool has = i < m_List.Count;
                // SetActive is called only when the state differs, not on every refresh.
                if (rows[i].root != null && rows[i].root.activeSelf != has) rows[i].root.SetActive(has);
                if (!has) continue;

                NetworkPlayer p = m_List[i];
                bool bot = p.IsBot.Value;
                HealthState health = p.Health.Value;
                string state = p.IsDead ? "dead" : $"{health.health:F0} hp";
                if (rows[i].name != null)
                    rows[i].name.SetText($"{p.Name}   <size=85%><color=#5C4F42>{state}</color></size>", bot ? UiColors.InkSoft : UiColors.Ink);

                PlayerVoice voice = p.GetComponent<PlayerVoice>();
                bool talking = voice != null && voice.Talking;
                // The same green with zero alpha, so a silent player's light is see-through except
                // for the third colour, which falls back to InkFaint.
                Color silentColor = new(UiColors.Good.r, UiColors.Good.g, UiColors.Good.b, 0f);
                if (rows[i].talking != null)
                    rows[i].talking.SetColors(talking ? UiColors.Good : silentColor, talking ? UiColors.Good : silentColor, talking ? UiColors.Good : UiColors.InkFaint);

                if (rows[i].mute != null)
                {
                    bool muted = VoiceSettings.IsMuted(p.Name);
                    // Bots get no mute or report button.
                    rows[i].mute.gameObject.SetActive(!bot);
                    rows[i].mute.Selected = muted;
                    rows[i].mute.SetLabel(muted ? "Muted" : "Mute");
                }
                if (rows[i].report != null)
                {
                    ulong id = p.NetworkObjectId;
                    bool reported = m_Reported.Contains(id);
                    // "Sure?" shows only until m_AskingUntil; after that the label returns to
                    // "Report" even though m_Asking still holds the id.
                    bool asking = !reported && m_Asking == id && Time.unscaledTime <= m_AskingUntil;
                    rows[i].report.gameObject.SetActive(!bot);
                    rows[i].report.Interactable = !reported;
                    rows[i].report.Selected = asking;
                    rows[i].report.SetLabel(reported ? "Reported" : asking ? "Sure?" : "Report");
                }
            }

            // The empty-room line is blanked whenever anyone else is listed.
            if (empty != null)
                empty.SetText(m_List.Count == 0 ? "Nobody else is here yet." : "", UiColors.InkSoft);
        }
    }
}
