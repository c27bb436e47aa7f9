using UnityEngine;

namespace AlsaTo.Player
{
    /// <summary>The waiting room before a round starts: shows the setup or
    /// lobby boards depending on the account state and keeps the player
    /// inside its walls.</summary>
    public sealed class LobbyRoom : MonoBehaviour
    {
        public static LobbyRoom Instance { get; private set; }

        [Tooltip("Where the player stands on arrival (position and facing).")]
        public Transform start;
        [Tooltip("Boards shown before the account is set up (welcome / onboarding).")]
        public GameObject onboarding;
        [Tooltip("Boards shown once signed in (profile, shop and loadout, rooms).")]
        public GameObject lobbyBoards;
        [Tooltip("The board the menu button brings in front of the player while in the lobby.")]
        public Transform summonBoard;
        public Vector3 extents = new Vector3(5f, 3f, 5f);
        [Tooltip("Half size (m) of the walled floor: a head beyond this (through a wall) is put back on the start.")]
        public float wallHalfSize = 5.05f;

        /// <summary>
        /// Starting m_LastRealign at -10 lets the first realign pass the one-second throttle at
        /// once.
        /// </summary>
        private float m_RealignAt = -1f, m_LastRealign = -10f;
        private float m_OutsideFor;
        private LocalPlayerRig m_Rig;

        private void Awake() { Instance = this; }
        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
            if (m_Rig != null) m_Rig.TrackingRealigned -= OnTrackingRealigned;
        }

        private void Start()
        {
            if (Net.DedicatedServer.Active) return;
            m_Rig = LocalPlayerRig.Instance;
            if (m_Rig != null) m_Rig.TrackingRealigned += OnTrackingRealigned;
            ReturnPlayer();
        }

        // When tracking realigns while in the lobby, re-place the player
        // once the tracker settles.
        private void OnTrackingRealigned()
        {
            // Wait 0.15 s so the tracker can settle. A positive m_RealignAt marks a pending
            // realign, and -1 means none.
            if (InLobby) m_RealignAt = Time.unscaledTime + 0.15f;
        }

        private void Update()
        {
            if (Net.DedicatedServer.Active) return;
            // Onboarding and the lobby boards are alternatives: setup boards
            // until the account is ready, then the lobby boards.
            var accounts = Accounts.AccountService.Instance;
            // With no account service, the player counts as ready, so the lobby boards show.
            bool ready = accounts == null || accounts.Current == Accounts.AccountService.State.Ready;
            // SetActive is called only when the state differs. Onboarding shows while not ready.
            if (onboarding != null && onboarding.activeSelf == ready) onboarding.SetActive(!ready);
            if (lobbyBoards != null && lobbyBoards.activeSelf != ready) lobbyBoards.SetActive(ready);
            KeepInside();
        }

        // A pending realign wins outright. Otherwise, a head that has stayed
        // outside the walls for a moment puts the player back on the start.
        private void KeepInside()
        {
            var rig = LocalPlayerRig.Instance;
            // Outside the lobby, any pending realign and outside time are dropped.
            if (rig == null || !rig.IsValid || !InLobby)
            {
                m_OutsideFor = 0f;
                m_RealignAt = -1f;
                return;
            }
            if (m_RealignAt > 0f && Time.unscaledTime >= m_RealignAt)
            {
                m_RealignAt = -1f;
                Realign("headset tracking started or the play space moved");
                return;
            }
            Vector3 h = transform.InverseTransformPoint(rig.headCamera.transform.position);
            // Only a floor bound applies: the head may go up to any height.
            bool inside = Mathf.Abs(h.x) < wallHalfSize && Mathf.Abs(h.z) < wallHalfSize && h.y > -1f;
            m_OutsideFor = inside ? 0f : m_OutsideFor + Time.unscaledDeltaTime;
            // Both delays run on unscaled time, so a paused or slowed game does not change them. A
            // head must stay outside for more than 0.3 s, and realigns are at most one per second.
            if (m_OutsideFor > 0.3f && Time.unscaledTime - m_LastRealign > 1f)
                Realign($"head left the room ({h.x:F1}, {h.y:F1}, {h.z:F1})");
        }

        public void Realign(string reason)
        {
            var rig = LocalPlayerRig.Instance;
            m_OutsideFor = 0f;
            // The throttle time is stamped before the null checks. A failed realign still holds
            // off the next one for a second.
            m_LastRealign = Time.unscaledTime;
            if (rig == null || start == null) return;
            rig.TeleportTo(start.position, start.eulerAngles.y);
            Debug.Log($"[AlsaTo] lobby: back on the start ({reason})");
        }

        public static bool InLobby
        {
            get
            {
                var net = Unity.Netcode.NetworkManager.Singleton;
                // The player is in the lobby unless networking is listening and a local network
                // player exists.
                return net == null || !net.IsListening || Net.NetworkPlayer.Local == null;
            }
        }

        public bool Contains(Vector3 p)
        {
            Vector3 l = transform.InverseTransformPoint(p);
            // The height range is -1 to extents.y + 2. With the default 3, that is -1 to 5.
            return Mathf.Abs(l.x) <= extents.x && Mathf.Abs(l.z) <= extents.z && l.y > -1f && l.y < extents.y + 2f;
        }

        /// <summary>Put a player back on his floor spot (room entry, arrival
        /// from a match).</summary>
        public void ReturnPlayer()
        {
            var rig = LocalPlayerRig.Instance;
            if (rig == null || start == null) return;
            rig.SetControlsEnabled(true);
            if (rig.blackout != null) rig.blackout.Hide();
            rig.TeleportTo(start.position, start.eulerAngles.y);
        }
    }
}
