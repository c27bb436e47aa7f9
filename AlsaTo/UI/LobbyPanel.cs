/*
 * Wires the tablet's touch buttons and volume slider to static settings and the network service
 * once in Awake, then refreshes labels, selected states and the status line four times a second.
 * Buttons only toggle global flags; the refresh loop reads those flags back, so the tablet also
 * follows changes made elsewhere, such as the desktop HUD or the F1 key.
 */
using AlsaTo.Core;
using Unity.Netcode;
using UnityEngine;
using AlsaTo.Accounts;
using AlsaTo.Feedback;
using AlsaTo.Net;
using AlsaTo.Debugging;
using AlsaTo.Player;

namespace AlsaTo.UI
{
    /// <summary>
    /// The table tablet: connection status plus leave, debug, gore, mic and camera buttons and the voice volume.
    /// </summary>
    public sealed class LobbyPanel : MonoBehaviour
    {
        public WorldText status;
        public TouchButton leaveButton;
        public TouchButton debugButton;
        public TouchButton goreButton;
        public TouchButton micButton;
        [Tooltip("Takes the video camera's tablet out, or puts it away.")]
        public TouchButton cameraButton;
        /// <summary>How loud the room's voice is.</summary>
        public UiSlider voiceVolume;

        private float m_NextRefresh;

        private void Awake()
        {
            // Each control is optional; a missing one is simply not wired or refreshed. Leave is
            // null-conditional in case the network service is gone by press time.
            if (leaveButton) leaveButton.Pressed += () => GameNetwork.Instance?.Leave();
            if (debugButton) debugButton.Pressed += CombatDebugView.Toggle;
            if (goreButton) goreButton.Pressed += () => GoreFX.LocalGoreEnabled = !GoreFX.LocalGoreEnabled;
            if (micButton) micButton.Pressed += () => VoiceSettings.MicEnabled = !VoiceSettings.MicEnabled;
            if (cameraButton) cameraButton.Pressed += CaptureHook.Toggle;
            if (voiceVolume)
            {
                // Off is 0, "normal" is 1, and 2 is double.
                voiceVolume.min = 0f;
                voiceVolume.max = 2f;
                // Values below 0.01 read "Off", others as a rounded percentage, so 1.5 shows
                // "150%".
                voiceVolume.format = v => v < 0.01f ? "Off" : Mathf.RoundToInt(v * 100f) + "%";
                // The slider starts at the currently stored voice volume.
                voiceVolume.SetValue(VoiceSettings.Volume, false);
                // Dragging writes straight back to the stored volume.
                voiceVolume.Changed += v => VoiceSettings.Volume = v;
            }
        }

        private void Update()
        {
            // Unscaled time keeps the 0.25 s refresh going even when the time scale is changed or
            // zero.
            if (Time.unscaledTime < m_NextRefresh)
            {
                return;
            }
            m_NextRefresh = Time.unscaledTime + 0.25f;

            var gn = GameNetwork.Instance;
            var nm = NetworkManager.Singleton;
            var mm = ShardMatchmaker.Instance;

            bool connected = nm != null && nm.IsListening;
            if (status != null && gn != null)
            {
                // A pure client that the matchmaker has placed sees "Room 3"; hosts, servers and
                // clients still connecting see the network service's own status.
                string line = connected && !nm.IsServer && nm.IsConnectedClient && mm != null && mm.HasJoined
                    ? $"Room {mm.Joined.shard}"
                    : gn.Status;
                var account = AccountService.Instance;
                if (account != null && account.Profile != null)
                {
                    // Name and coins are appended whenever a profile is loaded, connected or not.
                    line += $"  ·  {account.Profile.displayName}  ·  {account.Profile.coins} coins";
                }
                status.SetText(line, UiColors.Ink);
            }
            if (leaveButton)
            {
                // Leave only responds while NetworkManager is listening, that is, in a room.
                leaveButton.Interactable = connected;
                leaveButton.SetLabel("Leave room");
            }
            if (debugButton)
            {
                debugButton.Selected = CombatDebugView.Enabled;
                debugButton.SetLabel(CombatDebugView.Enabled ? "Debug on" : "Debug off");
            }
            if (goreButton)
            {
                goreButton.Selected = GoreFX.LocalGoreEnabled;
                goreButton.SetLabel(GoreFX.LocalGoreEnabled ? "Gore on" : "Gore off");
            }
            if (micButton)
            {
                micButton.Selected = VoiceSettings.MicEnabled;
                micButton.SetLabel(VoiceSettings.MicEnabled ? "Mic on" : "Mic off");
            }
            if (cameraButton)
            {
                // Only usable where capture is available.
                cameraButton.Interactable = CaptureHook.Available;
                // Highlighted while the capture tablet is out, and disabled where capture is
                // unavailable.
                cameraButton.Selected = CaptureHook.Shown;
                cameraButton.SetLabel("Camera");
            }
        }
    }
}
