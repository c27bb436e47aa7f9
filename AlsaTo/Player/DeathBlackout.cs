/*
 * Drives a death screen on the player camera through the phases Clear, FadingOut, Black and
 * FadingIn. Show starts fading in a black quad, and LateUpdate advances the fade until full
 * opacity switches to Black. In Black the camera is cut down to the Overlay layer over a solid
 * black clear, while the message and respawn countdown fade in. Hide restores the saved camera
 * settings and then fades the quad away. All timing uses unscaled time, and the same LateUpdate
 * also fades out the separate toast notice started by Toast.
 */
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace AlsaTo.Player
{
    /// <summary>Death overlay: the player camera goes black (everything culled - horizon and you), a line reports what happened, and a countdown ticks toward respawn.</summary>
    [RequireComponent(typeof(Camera))]
    public sealed class DeathBlackout : MonoBehaviour
    {
        /// <summary>Quad right in front of the eyes (Overlay layer, ScreenFade material).</summary>
        [Tooltip("Quad right in front of the eyes (Overlay layer, ScreenFade material).")] public Renderer fade;
        /// <summary>
        /// Shows m_Line once the screen is black, and is deactivated whenever its alpha is near
        /// zero.
        /// </summary>
        public AlsaTo.UI.WorldText message;
        public AlsaTo.UI.WorldText countdown;
        [Tooltip("Short head-locked notices during play (+20 coins).")] public AlsaTo.UI.WorldText toast;

        /// <summary>
        /// Durations in seconds. A fadeOutTime or fadeInTime at or below zero makes that fade
        /// finish at once, and textFadeTime is floored at 0.01 s when used.
        /// </summary>
        public float fadeOutTime = 0.35f, textDelay = 0.15f, textFadeTime = 0.8f, fadeInTime = 0.6f;

        Camera m_Camera;
        UniversalAdditionalCameraData m_Urp;
        MaterialPropertyBlock m_Block;
        static readonly int s_BaseColor = Shader.PropertyToID("_BaseColor");

        /// <summary>
        /// Camera settings captured by ApplyMask and put back by RestoreMask; they only mean
        /// something while m_MaskApplied is true.
        /// </summary>
        int m_SavedMask;
        CameraClearFlags m_SavedClear;
        Color m_SavedColor;
        bool m_SavedPost;
        bool m_MaskApplied;
        Phase m_Phase;
        /// <summary>
        /// Unscaled time the current phase began; Show backdates it so that a fade-out resumes from
        /// the current opacity.
        /// </summary>
        float m_PhaseStart;
        /// <summary>
        /// Current quad opacity in 0..1, kept even when no fade renderer is assigned, because Show
        /// and LateUpdate read it.
        /// </summary>
        float m_Fade;
        string m_Line = "";
        double m_RespawnAt = -1;
        /// <summary>
        /// Unscaled time when the toast expires; 0 means no toast is running.
        /// </summary>
        float m_ToastUntil;

        enum Phase { Clear, FadingOut, Black, FadingIn }

        public bool IsBlack => m_Phase == Phase.FadingOut || m_Phase == Phase.Black;
        /// <summary>
        /// True only after Black has actually swapped the camera settings, unlike IsBlack, which is
        /// already true during the fade-out.
        /// </summary>
        public bool FullyBlack => m_Phase == Phase.Black && m_MaskApplied;
        public float TextAlpha { get; private set; }
        public string Line => m_Line;
        public int SecondsLeft { get; private set; }

        void Awake()
        {
            m_Camera = GetComponent<Camera>();
            m_Urp = GetComponent<UniversalAdditionalCameraData>();
            SetFade(0f);
            SetText(0f);
            if (toast != null) toast.SetText("", Color.clear);
        }

        /// <summary>Edit-test shorthand: on/off with no message.</summary>
        public void SetBlack(bool black) { if (black) Show("", -1); else Hide(); }

        /// <summary>Fade to black and show <paramref name="line"/>; respawnServerTime is the NetworkManager ServerTime of the respawn, or negative for "no countdown" (eliminated for good).</summary>
        public void Show(string line, double respawnServerTime)
        {
            // Initialises here if Show is called before Awake has run.
            if (m_Camera == null) Awake();
            m_Line = line ?? "";
            m_RespawnAt = respawnServerTime;
            // Repeated calls while fading out or black only update the line and the respawn time;
            // the fade timing carries on undisturbed.
            if (m_Phase == Phase.FadingOut || m_Phase == Phase.Black) return;
            m_Phase = Phase.FadingOut;
            m_PhaseStart = Time.unscaledTime;
            // Backdates the start by the current opacity so the fade continues from it. With
            // fadeOutTime 0.35 and a fade-in interrupted at opacity 0.4, the start moves 0.14 s
            // back and the next frame resumes near 0.4.
            m_PhaseStart -= m_Fade * fadeOutTime;
            // With no fade time the camera goes black at once instead of on the next LateUpdate.
            if (fadeOutTime <= 0) EnterBlack();
        }

        public void Hide()
        {
            if (m_Camera == null) Awake();
            // Hiding while already clear or fading in does nothing.
            if (m_Phase == Phase.Clear || m_Phase == Phase.FadingIn) return;
            // Camera settings come back immediately; only the black quad fades away afterwards.
            RestoreMask();
            SetText(0f);
            m_Phase = Phase.FadingIn;
            m_PhaseStart = Time.unscaledTime;
        }

        /// <summary>A short floating notice in front of the eyes.</summary>
        public void Toast(string text, float seconds = 2.5f)
        {
            if (toast == null) return;
            toast.SetText(text, new Color(1f, 0.85f, 0.3f, 1f));
            m_ToastUntil = Time.unscaledTime + seconds;
        }

        void EnterBlack()
        {
            m_Phase = Phase.Black;
            m_PhaseStart = Time.unscaledTime;
            SetFade(1f);
            ApplyMask();
        }

        void ApplyMask()
        {
            // The guard keeps the first saved settings, because saving again while black would
            // capture the black settings and RestoreMask would then put those back.
            if (m_MaskApplied) return;
            m_SavedMask = m_Camera.cullingMask;
            m_SavedClear = m_Camera.clearFlags;
            m_SavedColor = m_Camera.backgroundColor;
            m_Camera.cullingMask = Core.Layers.Mask(Core.Layers.Overlay);
            m_Camera.clearFlags = CameraClearFlags.SolidColor;
            m_Camera.backgroundColor = Color.black;
            // When the camera has URP data, post-processing is switched off while black and its
            // previous setting is saved.
            if (m_Urp != null) { m_SavedPost = m_Urp.renderPostProcessing; m_Urp.renderPostProcessing = false; }
            m_MaskApplied = true;
        }

        void RestoreMask()
        {
            if (!m_MaskApplied) return;
            m_Camera.cullingMask = m_SavedMask;
            m_Camera.clearFlags = m_SavedClear;
            m_Camera.backgroundColor = m_SavedColor;
            if (m_Urp != null) m_Urp.renderPostProcessing = m_SavedPost;
            m_MaskApplied = false;
        }

        void SetFade(float a)
        {
            m_Fade = Mathf.Clamp01(a);
            if (fade == null) return;
            // The quad renderer is disabled when practically transparent, so it isn't drawn while
            // clear.
            fade.enabled = m_Fade > 0.001f;
            if (m_Block == null) m_Block = new MaterialPropertyBlock();
            // A property block sets the colour on this renderer only, leaving the shared material
            // untouched.
            m_Block.SetColor(s_BaseColor, new Color(0f, 0f, 0f, m_Fade));
            fade.SetPropertyBlock(m_Block);
        }

        void SetText(float a)
        {
            TextAlpha = Mathf.Clamp01(a);
            var c = new Color(1f, 1f, 1f, TextAlpha);
            if (message != null)
            {
                message.SetText(m_Line, c);
                // Text objects are deactivated when practically invisible.
                message.gameObject.SetActive(TextAlpha > 0.001f);
            }
            if (countdown != null)
            {
                // Countdown text only appears when a respawn is scheduled; a negative SecondsLeft
                // is shown as 0.
                countdown.SetText(m_RespawnAt >= 0 ? $"Respawning in {Mathf.Max(0, SecondsLeft)}" : "", c);
                countdown.gameObject.SetActive(TextAlpha > 0.001f && m_RespawnAt >= 0);
            }
        }

        /// <summary>
        /// Current toast text, read back so the final fade can reapply it with a lower alpha.
        /// </summary>
        string toastText => toast != null ? toast.Text : "";

        void LateUpdate()
        {
            float t = Time.unscaledTime - m_PhaseStart;
            switch (m_Phase)
            {
                case Phase.FadingOut:
                    SetFade(fadeOutTime > 0 ? t / fadeOutTime : 1f);
                    if (m_Fade >= 1f) EnterBlack();
                    break;
                case Phase.Black:
                    // Without a listening NetworkManager the clock reads 0, so SecondsLeft becomes
                    // the respawn time itself, rounded up.
                    double now = NetworkManager.Singleton != null && NetworkManager.Singleton.IsListening
                        ? NetworkManager.Singleton.ServerTime.Time : 0;
                    // Rounded up, so 4.2 s remaining shows 5 and the count reaches 0 only at or
                    // past the respawn time.
                    SecondsLeft = m_RespawnAt >= 0 ? Mathf.CeilToInt((float)(m_RespawnAt - now)) : 0;
                    // Text starts textDelay after going black and ramps over textFadeTime: at t
                    // 0.55 with the defaults, (0.55 - 0.15) / 0.8 gives alpha 0.5.
                    SetText((t - textDelay) / Mathf.Max(0.01f, textFadeTime));
                    // Keep the camera black and solid if anything else changed it while dead.
                    if (m_Camera.cullingMask != Core.Layers.Mask(Core.Layers.Overlay)
                        || m_Camera.clearFlags != CameraClearFlags.SolidColor || m_Camera.backgroundColor != Color.black)
                    {
                        // Only the overlay settings are reapplied; the values saved by ApplyMask
                        // are left as they were.
                        m_Camera.cullingMask = Core.Layers.Mask(Core.Layers.Overlay);
                        m_Camera.clearFlags = CameraClearFlags.SolidColor;
                        m_Camera.backgroundColor = Color.black;
                    }
                    break;
                case Phase.FadingIn:
                    // Fades from full opacity to zero over fadeInTime, measured from the Hide
                    // call.
                    SetFade(1f - (fadeInTime > 0 ? t / fadeInTime : 1f));
                    // The clamp in SetFade makes the fade land exactly on 0, which ends the phase.
                    if (m_Fade <= 0f) m_Phase = Phase.Clear;
                    break;
            }

            // The toast runs independently of the death phases.
            if (toast != null && m_ToastUntil > 0)
            {
                // During the last 0.6 s the toast alpha falls linearly, so 0.3 s left gives alpha
                // 0.5.
                float left = m_ToastUntil - Time.unscaledTime;
                // An expired toast is cleared and the timer reset to the idle value 0.
                if (left <= 0f) { toast.SetText("", Color.clear); m_ToastUntil = 0f; }
                else if (left < 0.6f) toast.SetText(toastText, new Color(1f, 0.85f, 0.3f, left / 0.6f));
            }
        }
    }
}
