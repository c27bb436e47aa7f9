/*
 * Binds the settings controls in Awake to their stores: the snap-turn angle in PlayerPrefs, and
 * the mic, gore, camera tablet, sensitivity and voice volume in static settings. Labels are
 * redrawn every 0.2 seconds. While the panel is enabled in the lobby with the mic on, it records
 * the first microphone into a looping clip and computes the level itself; otherwise it shows
 * PlayerVoice.LocalLevel. Every frame the level is drawn as a bar on a logarithmic scale, with a
 * marker at the sensitivity threshold. OnDisable stops the recording that OnEnable started.
 */
using AlsaTo.Core;
using AlsaTo.Feedback;
using AlsaTo.Net;
using AlsaTo.Player;
using UnityEngine;

namespace AlsaTo.UI
{
    /// <summary>Snap-turn angle and microphone.</summary>
    public sealed class SettingsPanel : MonoBehaviour
    {
        const string KTurn = "sd.turn";
        /// <summary>
        /// Choices cycled by the turn button in this order, wrapping from 90 back to 30.
        /// </summary>
        static readonly float[] s_Turns = { 30f, 45f, 60f, 90f };

        /// <summary>
        /// Stored angle, or 45 when nothing has been saved.
        /// </summary>
        public static float TurnAngle => PlayerPrefs.GetFloat(KTurn, 45f);

        public TouchButton turnButton;
        public WorldText turnText;
        public TouchButton micButton;
        public UiSlider sensitivity;
        public UiPanel micLevel;
        public Transform micThreshold;
        public UiSlider voiceVolume;
        public TouchButton goreButton;
        [Tooltip("Takes the video camera's tablet out, or puts it away (clients built with the camera only).")]
        public TouchButton cameraButton;
        public WorldText cameraText;
        public WorldText hint;

        /// <summary>Full width of the level meter.</summary>
        public float meterWidth = 0.42f;
        /// <summary>
        /// Displayed level, held at its peak and then falling at 0.08 per second.
        /// </summary>
        float m_Level;
        /// <summary>
        /// 960 samples is 20 ms at the 48000 Hz recording rate: the newest slice used for the
        /// level.
        /// </summary>
        float[] m_Buf = new float[960];

        float m_Next;
        string m_Device;
        AudioClip m_Clip;

        void Awake()
        {
            if (turnButton)
            {
                turnButton.Pressed += () =>
                {
                    // Example: 45 is index 1, so the next angle is 60. A stored angle not in the
                    // list gives -1, which leads to s_Turns[0], 30.
                    int i = System.Array.IndexOf(s_Turns, TurnAngle);
                    float next = s_Turns[(i + 1) % s_Turns.Length];
                    PlayerPrefs.SetFloat(KTurn, next);
                    PlayerPrefs.Save();
                    // Applied to the rig at once if there is one; OnEnable also reapplies the
                    // stored angle.
                    LocalPlayerRig.Instance?.SetTurnAngle(next);
                };
            }
            if (micButton)
                micButton.Pressed += () => VoiceSettings.MicEnabled = !VoiceSettings.MicEnabled;
            if (goreButton)
                goreButton.Pressed += () => GoreFX.LocalGoreEnabled = !GoreFX.LocalGoreEnabled;
            if (cameraButton)
                cameraButton.Pressed += () => AlsaTo.Core.CaptureHook.Toggle();

            if (sensitivity)
            {
                // Example: 0.01 reads "Normal" and 0.04 reads "Shouting only".
                sensitivity.min = 0.002f; sensitivity.max = 0.06f;
                sensitivity.format = v => v < 0.008f ? "Very sensitive" : v < 0.016f ? "Normal" : v < 0.03f ? "Loud voice only" : "Shouting only";
                // The slider is seeded from the current setting before the Changed handler is
                // attached.
                sensitivity.SetValue(VoiceSettings.Sensitivity, false);
                sensitivity.Changed += v => VoiceSettings.Sensitivity = v;
            }
            if (voiceVolume)
            {
                voiceVolume.min = 0f; voiceVolume.max = 2f;
                // Example: 1.25 shows "125%", and anything under 0.01 shows "Off".
                voiceVolume.format = v => v < 0.01f ? "Off" : Mathf.RoundToInt(v * 100f) + "%";
                voiceVolume.SetValue(VoiceSettings.Volume, false);
                voiceVolume.Changed += v => VoiceSettings.Volume = v;
            }
        }

        void OnEnable()
        {
            LocalPlayerRig.Instance?.SetTurnAngle(TurnAngle);
            // These conditions are checked only when the panel is enabled; if any fails, m_Clip
            // stays null and the meter falls back to PlayerVoice.LocalLevel.
            if (LobbyRoom.InLobby && VoiceSettings.MicEnabled && Microphone.devices.Length > 0 && !DedicatedServer.Active)
            {
                m_Device = Microphone.devices[0];
                // A looping one-second clip at 48000 Hz forms a 48000-sample ring that the
                // microphone keeps overwriting.
                m_Clip = Microphone.Start(m_Device, loop: true, 1, 48000);
            }
        }

        void OnDisable()
        {
            // Ends only a recording that this panel started.
            if (m_Clip != null && !string.IsNullOrEmpty(m_Device)) Microphone.End(m_Device);
            m_Clip = null;
        }

        void Update()
        {
            float level = PlayerVoice.LocalLevel;
            if (m_Clip != null)
            {
                int pos = Microphone.GetPosition(m_Device);
                // A full 960-sample window must lie behind the write position; just after the ring
                // wraps (pos ≤ 960), that frame keeps PlayerVoice.LocalLevel instead.
                if (pos > m_Buf.Length)
                {
                    m_Clip.GetData(m_Buf, pos - m_Buf.Length);
                    float sum = 0f;
                    for (int i = 0; i < m_Buf.Length; i++) sum += m_Buf[i] * m_Buf[i];
                    // Root mean square of the window.
                    level = Mathf.Sqrt(sum / m_Buf.Length);
                }
            }
            // Rises at once and falls slowly; a level of 0.05 takes 0.625 s to fall to 0.
            m_Level = Mathf.Max(level, m_Level - Time.unscaledDeltaTime * 0.08f);

            if (micLevel != null)
            {
                // The base-10 log maps 0.001 to an empty bar, 0.1 to a full one, and 0.01 to half;
                // the 1e-4 floor keeps the log finite at silence.
                float f = Mathf.Clamp01(Mathf.InverseLerp(-3f, -1f, Mathf.Log10(Mathf.Max(1e-4f, m_Level))));
                // A minimum width of 0.004 keeps a sliver visible at silence.
                micLevel.SetSize(new Vector2(Mathf.Max(0.004f, meterWidth * f), micLevel.size.y));
                // Moves the centre to half the bar's width, so the left edge stays at
                // -meterWidth/2 and the bar grows to the right.
                micLevel.transform.localPosition = new Vector3(-meterWidth * 0.5f + meterWidth * f * 0.5f,
                                                                micLevel.transform.localPosition.y, micLevel.transform.localPosition.z);
                // The bar turns green once the level reaches the sensitivity threshold.
                Color col = m_Level >= VoiceSettings.Sensitivity ? UiColors.Good : UiColors.InkSoft;
                micLevel.SetColors(col, col, col);
            }
            if (micThreshold != null)
            {
                // Same scale as the bar; the slider's range 0.002 to 0.06 puts the mark between
                // about 15% and 89% of the width.
                float f = Mathf.Clamp01(Mathf.InverseLerp(-3f, -1f, Mathf.Log10(VoiceSettings.Sensitivity)));
                micThreshold.localPosition = new Vector3(-meterWidth * 0.5f + meterWidth * f, micThreshold.localPosition.y, micThreshold.localPosition.z);
            }

            // Only the meter runs every frame; labels below are throttled to 0.2 s.
            if (Time.unscaledTime < m_Next) return;
            m_Next = Time.unscaledTime + 0.2f;

            if (turnButton) turnButton.SetLabel("Change");
            if (turnText) turnText.SetText($"Snap turn, {TurnAngle:F0}° at a time, on the right stick", UiColors.Ink);
            if (micButton) { micButton.Selected = VoiceSettings.MicEnabled; micButton.SetLabel(VoiceSettings.MicEnabled ? "On" : "Off"); }
            if (goreButton) { goreButton.Selected = GoreFX.LocalGoreEnabled; goreButton.SetLabel(GoreFX.LocalGoreEnabled ? "On" : "Off"); }
            if (cameraButton)
            {
                bool shown = AlsaTo.Core.CaptureHook.Shown;
                // The camera button is disabled when CaptureHook reports the camera is not
                // available.
                cameraButton.Interactable = AlsaTo.Core.CaptureHook.Available;
                cameraButton.Selected = shown;
                cameraButton.SetLabel(shown ? "Put away" : "Take out");
            }
            if (cameraText) cameraText.SetText(AlsaTo.Core.CaptureHook.Status, UiColors.Ink);
            if (hint)
                hint.SetText(VoiceSettings.MicEnabled
                    ? "Say something. The bar turns green when it is loud enough for others to hear,\nand the red mark is where that starts."
                    : "Your microphone is off. Nobody can hear you.", UiColors.InkSoft);
        }
    }
}
