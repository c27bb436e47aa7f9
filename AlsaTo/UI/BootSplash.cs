/*
 * Runs a timed intro on unscaled time. Update reads the account service and skip input to schedule
 * when the fish forms and when the exit starts. LateUpdate moves the logo after the head and calls
 * Evaluate, which poses every letter, the fish, the status text and the black fade purely from
 * elapsed time and those scheduled times, so PreviewAt can scrub the same choreography. While it
 * runs, it swaps the head camera to a black clear on one layer and disables the local rig's
 * controls; Finish, or OnDisable, restores both. Sounds are synthesised once in Start and fired as
 * elapsed time crosses each cue.
 */
using System;
using AlsaTo.Accounts;
using AlsaTo.Core;
using AlsaTo.Net;
using AlsaTo.Player;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.Universal;

namespace AlsaTo.UI
{
    /// <summary>
    /// The opening seconds of the game.
    ///
    /// The room is black. The letters of "PellaLix" condense out of the dark,
    /// spell-stroked on bottom to top, letter by letter with a pluck, a glow
    /// flash and a small rise as each lands. While the account server is
    /// reached (a fixed minimum so the spell can finish, with "Connecting..."
    /// keeping a slow link honest), the letters of "Fish" burn away with an
    /// edge sweeping left to right and the fish materialises tail to nose,
    /// swims for a moment and then swims off, until it dissolves into the
    /// lobby behind a black fade.
    ///
    /// On a dedicated server, in batch mode or with -nosplash it disables
    /// itself.
    /// </summary>
    [DefaultExecutionOrder(200)]
    public sealed class BootSplash : MonoBehaviour
    {
        /// <summary>
        /// Letter i starts revealing at Lead + i * LetterStep and is fully revealed LetterReveal
        /// seconds later; Follow also snaps to the head instead of trailing it while t &lt; Lead.
        /// </summary>
        public const float Lead = 0.45f;
        public const float LetterStep = 0.11f;
        public const float LetterReveal = 0.42f;
        /// <summary>
        /// Minimum gap after SpellEnd before the fish may form, and also the time over which the
        /// letters' bob dies away once the morph begins.
        /// </summary>
        public const float MinHold = 0.25f;
        /// <summary>
        /// Burning letters sweep from -0.25 to 1.25 over SweepTime; they are switched off at
        /// FishRevealTime, just after the sweep ends.
        /// </summary>
        public const float SweepTime = 0.55f;
        public const float FishRevealStart = 0.8f;
        public const float FishRevealTime = 0.6f;
        public const float Soft = 0.22f;
        /// <summary>
        /// The exit is scheduled this long after the morph, so the fish swims in place before
        /// leaving.
        /// </summary>
        public const float SwimHold = 3f;
        /// <summary>
        /// Time to fade to black after exit starts; then the camera is restored and the logo
        /// hidden, and WorldFade clears the black, so Finish at 1.2 s equals ExitFade + WorldFade.
        /// </summary>
        public const float ExitFade = 0.5f;
        public const float WorldFade = 0.7f;
        /// <summary>
        /// If the service is still neither ready nor offline after this many seconds, the exit
        /// starts anyway.
        /// </summary>
        public const float MaxWait = 15f;
        /// <summary>
        /// How long the unreachable message stays up, counted from the offline time.
        /// </summary>
        public const float OfflineHold = 1.1f;

        /// <summary>
        /// True from Awake, when not disabled, until Finish or OnDisable, so other code can tell
        /// the splash holds the screen.
        /// </summary>
        public static bool Showing { get; private set; }
        static bool Disabled => DedicatedServer.Active || Application.isBatchMode || CommandLine.Has("-nosplash");

        /// <summary>
        /// Equals Lead + 7 * LetterStep + LetterReveal (0.45 + 0.77 + 0.42), the time letter index
        /// 7 finishes revealing; skipping, the shine, the bob and the earliest morph are all timed
        /// from it.
        /// </summary>
        public static float SpellEnd => 1.64f;

        public Camera headCamera;
        [Tooltip("Root of the logo; follows the head lazily. Its children are the letters, the fish and the sparks.")]
        public Transform logo;

        /// <summary>
        /// Records each letter's and the fish's rest transform once, so Evaluate can offset from
        /// rest instead of compounding each frame. It reruns only when the letters array length
        /// changes. Evaluate and PreviewAt call it too, so posing works even if Awake has not run.
        /// </summary>
        public void CaptureRest()
        {
            if (letterPos != null && letterPos.Length == letters.Length) return;
            letterPos = new Vector3[letters.Length];
            letterScale = new Vector3[letters.Length];
            for (int i = 0; i < letters.Length; i++)
            {
                letterPos[i] = letters[i].transform.localPosition;
                letterScale[i] = letters[i].transform.localScale;
            }
            if (fish != null)
            {
                fishPos = fish.transform.localPosition;
                fishRot = fish.transform.localRotation;
                fishScale = fish.transform.localScale;
            }
            if (block == null) block = new MaterialPropertyBlock();
        }

        /// <summary>
        /// Property IDs are resolved once. The s_ ones go into a renderer's property block, while
        /// the g_ ones are set with Shader.SetGlobal and are seen by every material that reads
        /// them.
        /// </summary>
        static readonly int s_Reveal = Shader.PropertyToID("_Reveal");
        static readonly int s_RevealMode = Shader.PropertyToID("_RevealMode");
        static readonly int s_SweepOrigin = Shader.PropertyToID("_SweepOrigin");
        static readonly int s_SweepAxis = Shader.PropertyToID("_SweepAxis");
        static readonly int s_Glow = Shader.PropertyToID("_Glow");
        static readonly int s_Swim = Shader.PropertyToID("_Swim");
        static readonly int s_SwimPhase = Shader.PropertyToID("_SwimPhase");
        static readonly int s_BaseColor = Shader.PropertyToID("_BaseColor");
        static readonly int g_T = Shader.PropertyToID("_SplashT");
        static readonly int g_Time = Shader.PropertyToID("_SplashTime");
        static readonly int g_Ambient = Shader.PropertyToID("_SplashAmbient");
        static readonly int g_Fade = Shader.PropertyToID("_SplashFade");
        static readonly int g_Light = Shader.PropertyToID("_SplashLight");
        // A lit streak racing across the word while it waits for the server.
        static readonly int g_Shine = Shader.PropertyToID("_SplashShine");
        static readonly int g_ShineOrigin = Shader.PropertyToID("_SplashShineOrigin");
        static readonly int g_ShineAxis = Shader.PropertyToID("_SplashShineAxis");

        public Renderer fish;
        public Renderer particles;
        [Tooltip("Head-locked black quad (ScreenFade) for the fade into the world.")]
        public Renderer fade;
        public WorldText status;

        /// <summary>
        /// A letter's index sets its reveal time, and indices from split onward are the ones that
        /// burn away and bob.
        /// </summary>
        public Renderer[] letters = new Renderer[0];
        /// <summary>
        /// How far in front of the head the logo is placed, in the logo parent's units.
        /// </summary>
        public float distance = 2.6f;
        [Tooltip("Logo-space x range of the letters of \"Fish\" (the burn sweeps left to right).")]
        public Vector2 fishLettersX;
        [Tooltip("Fish-local x of the tail tip and the nose (the fish materialises tail to nose).")]
        public Vector2 fishLengthX = new Vector2(-0.53f, 0.5f);
        [Tooltip("Index of the first letter of \"Fish\".")]
        public int split = 4;
        [Tooltip("Letter heights in logo units (the spell-in sweeps bottom to top).")]
        public float[] letterHeights = new float[0];

        Vector3[] letterPos, letterScale;
        Vector3 fishPos;
        Quaternion fishRot;
        Vector3 fishScale;
        MaterialPropertyBlock block;

        /// <summary>
        /// Seconds since start, with -1 meaning not yet scheduled; Evaluate and PlayEvents treat
        /// any negative value as unset.
        /// </summary>
        float start = -1f, morph = -1f, exit = -1f, offline = -1f;
        /// <summary>
        /// Accumulated in radians and fed to the fish shader as _SwimPhase.
        /// </summary>
        float swimPhase;
        /// <summary>
        /// The previous frame's t, so PlayEvents fires each cue exactly once, on the frame that
        /// crosses it; starting at -1 lets a cue at 0 still fire.
        /// </summary>
        float lastEventT = -1f;
        bool done;
        bool maskApplied;
        bool controlsTaken;

        // Saved so the head camera is put back exactly.
        int savedMask;
        CameraClearFlags savedClear;
        Color savedColor;
        bool savedPost;

        AudioSource audioSource;
        AudioClip[] plucks;
        AudioClip whoosh;
        AudioClip bloop;

        /// <summary>
        /// CaptureRest runs before the disable check so the rest pose exists either way; Showing is
        /// set only when the splash will actually run.
        /// </summary>
        void Awake()
        {
            CaptureRest();
            if (Disabled) { gameObject.SetActive(false); return; }
            Showing = true;
        }

        /// <summary>
        /// Snaps the logo to the head and poses t = 0, where every letter's reveal is 0 and so
        /// disabled, so the first frame shows only black.
        /// </summary>
        void Start()
        {
            if (headCamera == null) headCamera = Camera.main;
            ApplyMask();
            BuildAudio();
            Follow(true, 0f);
            start = Time.unscaledTime;
            Evaluate(0f);
            Debug.Log("[AlsaTo] splash: PellaLix");
        }

        /// <summary>
        /// Finish calls these same methods first; their flags make this second call a no-op.
        /// </summary>
        void OnDisable()
        {
            RestoreMask();
            ReleaseControls();
            Showing = false;
        }

        /// <summary>
        /// TakeControls is retried every frame because the rig may appear after the splash starts.
        /// Skipping is accepted only after SpellEnd and only while no exit is set; it bypasses the
        /// fish if the server has not answered yet.
        /// </summary>
        void Update()
        {
            if (done) return;
            float t = Time.unscaledTime - start;
            TakeControls();
            UpdateConnection(t);
            if (exit < 0f && t > SpellEnd && SkipPressed())
            {
                exit = t;
            }
            PlayEvents(lastEventT, t);
            lastEventT = t;
        }

        /// <summary>
        /// Follows the head in LateUpdate, after other scripts have moved the camera. The swim
        /// phase advances at 1.7 cycles per second, or 3.6 while swimming off. The maskApplied
        /// check makes the lobby realign and the camera restore happen once, under full black.
        /// </summary>
        void LateUpdate()
        {
            if (done) return;
            float t = Time.unscaledTime - start;
            Follow(t < Lead, Time.unscaledDeltaTime);
            swimPhase += Time.unscaledDeltaTime * (exit >= 0f ? 3.6f : 1.7f) * Mathf.PI * 2f;
            Evaluate(t);
            if (exit >= 0f)
            {
                float since = t - exit;
                if (since >= ExitFade && maskApplied)
                {
                    if (LobbyRoom.Instance != null && LobbyRoom.InLobby) LobbyRoom.Instance.Realign("splash finished");
                    RestoreMask();
                }
                if (since >= 1.2f) Finish();
            }
        }

        // Once the account server answers, the fish forms (not before the
        // spell-in has finished and held); unreachable, the splash says so for
        // a moment and opens the lobby; a very slow sign-in is given up on.
        void UpdateConnection(float t)
        {
            // Returns once either time is set, so the first decision sticks; when a skip has set
            // exit first, the fish never forms.
            if (morph >= 0f || exit >= 0f) return;
            AccountService service = AccountService.Instance;
            // A missing service counts as offline.
            AccountService.State state = service != null ? service.Current : AccountService.State.Offline;
            if (state == AccountService.State.Ready || state == AccountService.State.NeedsOnboarding)
            {
                // Connected at 0.9 s gives morph = max(0.9, 1.89) = 1.89 and exit 4.89; connected
                // at 3.0 s gives morph 3.0 and exit 6.0.
                morph = Mathf.Max(t, SpellEnd + MinHold);
                exit = morph + SwimHold;
                Debug.Log($"[AlsaTo] splash: connected at {t:F2}s, the fish forms at {morph:F2}s");
                return;
            }
            if (state == AccountService.State.Offline)
            {
                // The offline time is fixed at first detection, but no earlier than SpellEnd:
                // unreachable at 0.5 s gives offline 1.64 and exit max(2.74, 1.89) = 2.74.
                if (offline < 0f)
                {
                    offline = Mathf.Max(t, SpellEnd);
                    Debug.Log($"[AlsaTo] splash: account server unreachable at {t:F2}s");
                }
                exit = Mathf.Max(offline + OfflineHold, SpellEnd + MinHold);
                return;
            }
            if (t > MaxWait)
            {
                exit = t;
                Debug.Log("[AlsaTo] splash: still signing in, opening the lobby anyway");
            }
        }

        // Poses every part of the choreography at time t.
        public void Evaluate(float t)
        {
            CaptureRest();
            if (logo == null) return;
            float scale = logo.lossyScale.x;
            // morphT and exitT are seconds since the morph or exit, or -1 before they happen or
            // while unset.
            float morphT = morph >= 0f && t >= morph ? t - morph : -1f;
            float exitT = exit >= 0f && t >= exit ? t - exit : -1f;
            // Rises from 0 to 1 over 0.5 s after SpellEnd, then falls back to 0 over MinHold once
            // the morph starts.
            float bob = Mathf.Clamp01((t - SpellEnd) / 0.5f) * (morphT >= 0f ? Mathf.Clamp01(1f - morphT / MinHold) : 1f);

            Vector3 shineOrigin = logo.TransformPoint(new Vector3(-2.2f, -0.5f, 0f));
            Shader.SetGlobalVector(g_ShineOrigin, shineOrigin);
            Shader.SetGlobalVector(g_ShineAxis, (logo.right * 0.55f + logo.up * 0.35f) / Mathf.Max(0.0001f, 4.4f * scale));
            // The shine repeats every 2.4 s, starting 0.2 s before SpellEnd, and runs from -0.3 to
            // 1.3 along its axis. -9 parks it well off the word before then and once the morph is
            // 0.3 s old.
            float shineCycle = (t - SpellEnd + 0.2f) / 2.4f;
            float shine = t < SpellEnd - 0.2f || morphT > 0.3f ? -9f : (shineCycle - Mathf.Floor(shineCycle)) * 1.6f - 0.3f;
            Shader.SetGlobalFloat(g_Shine, shine);
            Shader.SetGlobalVector(g_Light, logo.TransformDirection(new Vector3(-0.45f, 0.72f, -0.55f).normalized));
            Shader.SetGlobalFloat(g_Time, t);
            Shader.SetGlobalFloat(g_T, morphT);
            // Global ambient ramps from 0 to 1 over the first 1.2 s.
            Shader.SetGlobalFloat(g_Ambient, Mathf.Clamp01(t / 1.2f));
            Shader.SetGlobalFloat(g_Fade, 1f);

            for (int i = 0; i < letters.Length; i++)
            {
                Renderer letter = letters[i];
                if (letter == null) continue;
                // For example, letter 2 at t = 0.88 has reveal (0.88 - 0.67) / 0.42 = 0.5 and
                // eased 1 - 0.5^3 = 0.875. It sits 0.00875 below rest at 0.9875 of its rest scale,
                // with glow sin(pi/2) * 0.9 = 0.9.
                float reveal = Mathf.Clamp01((t - (Lead + i * LetterStep)) / LetterReveal);
                float eased = 1f - Mathf.Pow(1f - reveal, 3f);
                float height = i < letterHeights.Length ? letterHeights[i] : 0.5f;
                // Letters of the second word switch to a left-to-right burn keyed to morph time
                // instead of their own reveal.
                bool burning = i >= split && morphT >= 0f;
                Vector3 pos = letterPos[i] + new Vector3(0f, -0.07f * (1f - eased), 0f);
                if (i >= split) pos.y += 0.012f * bob * Mathf.Sin(t * 2.4f - i * 0.9f);
                letter.transform.localPosition = pos;
                letter.transform.localScale = letterScale[i] * Mathf.Lerp(0.9f, 1f, eased);
                letter.enabled = reveal > 0f;
                letter.GetPropertyBlock(block);
                if (burning)
                {
                    // The axis is scaled so the sweep value goes from 0 at fishLettersX.x to 1 at
                    // fishLettersX.y in world space.
                    float width = Mathf.Max(0.001f, fishLettersX.y - fishLettersX.x);
                    block.SetFloat(s_RevealMode, 1f);
                    block.SetFloat(s_Reveal, -0.25f + 1.5f * morphT / SweepTime);
                    block.SetVector(s_SweepOrigin, logo.TransformPoint(new Vector3(fishLettersX.x, 0f, 0f)));
                    block.SetVector(s_SweepAxis, logo.right / (width * scale));
                    block.SetFloat(s_Glow, 0f);
                    letter.enabled = morphT < FishRevealTime;
                }
                else
                {
                    block.SetFloat(s_RevealMode, 0f);
                    block.SetFloat(s_Reveal, Mathf.Lerp(-0.25f, 1.3f, eased));
                    // The sweep starts half the letter's height below its pivot, and the axis
                    // spans one letter height, so 0 to 1 covers bottom to top.
                    block.SetVector(s_SweepOrigin, letter.transform.TransformPoint(new Vector3(0f, -height * 0.5f, 0f)));
                    block.SetVector(s_SweepAxis, logo.up / Mathf.Max(0.0001f, height * scale));
                    block.SetFloat(s_Glow, Mathf.Sin(Mathf.PI * reveal) * 0.9f);
                }
                letter.SetPropertyBlock(block);
            }

            if (fish != null)
            {
                // The fish renderer comes on WorldFade seconds into the morph, while its own
                // reveal sweep is still counted from FishRevealStart.
                bool visible = morphT >= WorldFade;
                fish.enabled = visible;
                if (visible)
                {
                    float reveal = morphT - FishRevealStart;
                    // Swim amplitude ramps to 0.045 over FishRevealTime, beginning 0.42 s into the
                    // reveal; the bob and yaw sway grow with clamp01(reveal).
                    float swim = 0.045f * Mathf.Clamp01((reveal - 0.42000002f) / FishRevealTime);
                    Vector3 pos = fishPos + new Vector3(0f, 0.012f * Mathf.Sin(t * 1.3f) * Mathf.Clamp01(reveal), 0f);
                    Quaternion rot = fishRot * Quaternion.Euler(0f, 4f * Mathf.Sin(t * 0.9f) * Mathf.Clamp01(reveal), 0f);
                    if (exitT >= 0f)
                    {
                        // Swims off along its own length, accelerating.
                        float travel = exitT * exitT * 3.2f + exitT * 0.4f;
                        pos += fishRot * Vector3.right * travel * fishScale.x;
                        swim = 0.07f;
                    }
                    fish.transform.localPosition = pos;
                    fish.transform.localRotation = rot;
                    float length = Mathf.Max(0.001f, fishLengthX.y - fishLengthX.x);
                    fish.GetPropertyBlock(block);
                    block.SetFloat(s_RevealMode, 0f);
                    // The reveal goes from -0.25 at reveal 0 to 1.25 at FishRevealTime, and the
                    // glow peaks at 0.5 at that moment, fading over 0.5 s on either side.
                    block.SetFloat(s_Reveal, -0.25f + 1.5f * reveal / FishRevealTime);
                    block.SetVector(s_SweepOrigin, fish.transform.TransformPoint(new Vector3(fishLengthX.x, 0f, 0f)));
                    block.SetVector(s_SweepAxis, fish.transform.right / (length * fish.transform.lossyScale.x));
                    block.SetFloat(s_Glow, Mathf.Clamp01(1f - Mathf.Abs(reveal - FishRevealTime) / 0.5f) * 0.5f);
                    block.SetFloat(s_Swim, swim);
                    block.SetFloat(s_SwimPhase, swimPhase);
                    fish.SetPropertyBlock(block);
                }
            }

            if (particles != null) particles.enabled = true;

            if (status != null)
            {
                string text = "";
                Color color = UiColors.Muted;
                // Unreachable wins over Connecting, which only appears 1.2 s after SpellEnd while
                // neither the morph nor the exit has begun. The dots cycle 1, 2, 3 twice a second.
                if (offline >= 0f && morph < 0f)
                {
                    text = "Can't reach the server";
                    color = UiColors.Bad;
                }
                else if (morphT < 0f && t > SpellEnd + 1.2f && exit < 0f)
                {
                    text = "Connecting" + new string('.', 1 + (int)(t * 2f) % 3);
                }
                float alpha = text.Length > 0 ? Mathf.Clamp01((t - SpellEnd - 1.2f) / 0.4f) : 0f;
                // Offline text fades in over 0.3 s from the offline time, overriding the normal
                // fade-in; any text then fades out over the first 0.3 s of the exit.
                if (offline >= 0f) alpha = Mathf.Clamp01((t - offline) / 0.3f);
                if (exitT >= 0f) alpha *= Mathf.Clamp01(1f - exitT / 0.3f);
                color.a = alpha;
                status.SetText(text, color);
            }

            // Into black, then out of it onto the lobby.
            float fadeAlpha = 0f;
            // For example, exitT 0.25 gives 0.5 black, exitT 0.5 gives full black, and exitT 0.85
            // gives 1 - 0.35 / 0.7 = 0.5; at 1.2 it is clear. The logo is hidden from full black
            // onward.
            if (exitT >= 0f) fadeAlpha = exitT < ExitFade ? exitT / ExitFade : 1f - (exitT - ExitFade) / WorldFade;
            SetFade(Mathf.Clamp01(fadeAlpha));
            if (exitT >= ExitFade) logo.gameObject.SetActive(false);
        }

        void SetFade(float a)
        {
            // The block is shared with the other renderers, so it is refilled from this renderer
            // first; the quad is switched off when it is effectively transparent.
            if (fade == null) return;
            fade.enabled = a > 0.001f;
            fade.GetPropertyBlock(block);
            block.SetColor(s_BaseColor, new Color(0f, 0f, 0f, a));
            fade.SetPropertyBlock(block);
        }

        // For inspector previews: evaluate the choreography at an arbitrary
        // time with an absolute connect time (negative: never connects).
        public void PreviewAt(float t, float connectAt)
        {
            // Resets the schedule the same way UpdateConnection would: connectAt 1.0 gives morph
            // 1.89 and exit 4.89. Offline is cleared, and the logo is reactivated in case an
            // earlier evaluation hid it.
            CaptureRest();
            logo.gameObject.SetActive(true);
            morph = connectAt >= 0f ? Mathf.Max(connectAt, SpellEnd + MinHold) : -1f;
            exit = morph >= 0f ? morph + SwimHold : -1f;
            offline = -1f;
            // Assumes the steady 1.7-cycle rate, so scrubbing gives the same phase for the same t.
            swimPhase = t * 1.7f * Mathf.PI * 2f;
            Evaluate(t);
        }

        float yaw;
        Vector3 head;
        bool recentering;

        /// <summary>
        /// Snap sets yaw and position directly; otherwise both ease toward the head with frame-rate
        /// independent factors of the form 1 - exp(-k * dt).
        /// </summary>
        void Follow(bool snap, float dt)
        {
            if (headCamera == null || logo == null) return;
            // The camera may be parented under the lobby root, which sits at the
            // player rig's tracking-origin offset, so work in the parent's space.
            Transform space = logo.parent;
            Transform h = headCamera.transform;
            Vector3 headLocal = space != null ? space.InverseTransformPoint(h.position) : h.position;
            Vector3 forward = space != null ? space.InverseTransformDirection(h.forward) : h.forward;
            forward.y = 0f;
            // When looking almost straight up or down, the flattened forward vanishes and the
            // previous yaw is kept.
            float targetYaw = forward.sqrMagnitude > 0.0001f
                ? Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg
                : yaw;
            if (snap)
            {
                yaw = targetYaw;
                head = headLocal;
            }
            else
            {
                // A turn past 30 degrees sets the logo swinging back toward the
                // gaze until it is nearly centred again; the position trails
                // the head.
                float delta = Mathf.DeltaAngle(yaw, targetYaw);
                // Hysteresis: recentering starts beyond 30 degrees and stops under 3, so small
                // head motions leave the logo still.
                if (Mathf.Abs(delta) > 30f) recentering = true;
                if (recentering)
                {
                    yaw += delta * (1f - Mathf.Exp(-4f * dt));
                    if (Mathf.Abs(delta) < 3f) recentering = false;
                }
                head = Vector3.Lerp(head, headLocal, 1f - Mathf.Exp(-3f * dt));
            }
            Quaternion rot = Quaternion.Euler(0f, yaw, 0f);
            // The logo sits distance ahead along the yaw, 0.05 below eye height, facing the same
            // way as the head's yaw.
            logo.localPosition = head + rot * new Vector3(0f, -0.05f, distance);
            logo.localRotation = rot;
        }

        // Cull everything but the splash's own layer from the head camera while
        // it holds the screen, on a black clear with post-processing off.
        void ApplyMask()
        {
            // The guard keeps a second call from saving the splash's own settings over the real
            // ones.
            if (maskApplied || headCamera == null) return;
            savedMask = headCamera.cullingMask;
            savedClear = headCamera.clearFlags;
            savedColor = headCamera.backgroundColor;
            headCamera.cullingMask = Layers.Mask(Layers.Overlay);
            headCamera.clearFlags = CameraClearFlags.SolidColor;
            headCamera.backgroundColor = Color.black;
            var data = headCamera.GetComponent<UniversalAdditionalCameraData>();
            // Post-processing is touched only when the camera has URP's additional data, and its
            // earlier value is kept for RestoreMask.
            if (data != null) { savedPost = data.renderPostProcessing; data.renderPostProcessing = false; }
            maskApplied = true;
        }

        void RestoreMask()
        {
            if (!maskApplied || headCamera == null) return;
            headCamera.cullingMask = savedMask;
            headCamera.clearFlags = savedClear;
            headCamera.backgroundColor = savedColor;
            var data = headCamera.GetComponent<UniversalAdditionalCameraData>();
            if (data != null) data.renderPostProcessing = savedPost;
            maskApplied = false;
        }

        // Holds the local rig's controls so nothing moves the player while the
        // splash is showing; polled until the rig exists.
        void TakeControls()
        {
            if (controlsTaken) return;
            LocalPlayerRig target = LocalPlayerRig.Instance;
            // Takes the controls only if they were enabled, so ReleaseControls never enables
            // controls that something else had disabled.
            if (target == null || !target.ControlsEnabled) return;
            target.SetControlsEnabled(false);
            controlsTaken = true;
        }

        void ReleaseControls()
        {
            if (!controlsTaken) return;
            // The flag is cleared first, so the rig is re-enabled at most once even when both
            // Finish and OnDisable run.
            controlsTaken = false;
            LocalPlayerRig target = LocalPlayerRig.Instance;
            if (target != null) target.SetControlsEnabled(true);
        }

        static bool SkipPressed()
        {
            LocalPlayerRig rig = LocalPlayerRig.Instance;
            if (rig != null)
            {
                // Either primary button or the menu button on the rig, or space, escape or enter
                // on a keyboard, counts as a skip.
                foreach (InputActionReference button in new[] { rig.leftPrimary, rig.rightPrimary, rig.menu })
                {
                    if (button != null && button.action != null && button.action.WasPressedThisFrame()) return true;
                }
            }
            Keyboard keyboard = Keyboard.current;
            return keyboard != null && (keyboard.spaceKey.wasPressedThisFrame || keyboard.escapeKey.wasPressedThisFrame || keyboard.enterKey.wasPressedThisFrame);
        }

        /// <summary>
        /// Clears the global morph time to -1 so shaders reading it see no morph. Deactivating the
        /// object triggers OnDisable, whose calls are no-ops by then.
        /// </summary>
        void Finish()
        {
            done = true;
            Debug.Log($"[AlsaTo] splash: done at {Time.unscaledTime - start:F2}s");
            RestoreMask();
            SetFade(0f);
            ReleaseControls();
            Showing = false;
            Shader.SetGlobalFloat(g_T, -1f);
            gameObject.SetActive(false);
        }

        // The sounds are synthesised at start: one pluck per letter on a
        // pentatonic scale, a shimmer for the morph and a bloop as the fish lands.
        void BuildAudio()
        {
            // A 2D source, so the sounds play the same regardless of head position.
            audioSource = gameObject.AddComponent<AudioSource>();
            audioSource.playOnAwake = false;
            audioSource.spatialBlend = 0f;
            audioSource.volume = 0.8f;
            float[] notes = { 293.66f, 329.63f, 369.99f, 440f, 493.88f, 587.33f, 659.25f, 739.99f };
            plucks = new AudioClip[notes.Length];
            for (int i = 0; i < notes.Length; i++)
            {
                // Each pluck is 1.4 s long and seeded by its index, so the clips are identical on
                // every run. PlayEvents plays pluck i at letter i's reveal start plus 0.05 s, for
                // all eight clips, whatever the number of letters.
                plucks[i] = Pluck("SplashPluck" + i, notes[i], 1.4f, 0.32f, i);
            }
            whoosh = Shimmer();
            bloop = Bloop();
        }

        void PlayEvents(float from, float to)
        {
            // Each cue fires when it lies in (from, to]; because this runs from Update, a cue is
            // never played twice.
            if (audioSource == null) return;
            for (int i = 0; i < plucks.Length; i++)
            {
                float at = Lead + i * LetterStep + 0.05f;
                if (from < at && to >= at) audioSource.PlayOneShot(plucks[i], 0.9f);
            }
            if (morph >= 0f)
            {
                if (from < morph && to >= morph) audioSource.PlayOneShot(whoosh, 0.75f);
                // The bloop lands 0.51 s into the fish's reveal.
                float landAt = morph + FishRevealStart + 0.51000005f;
                if (from < landAt && to >= landAt) audioSource.PlayOneShot(bloop, 0.9f);
            }
        }

        // A plucked string: a smoothed noise burst circulating in a decaying
        // delay line, with a soft octave overtone.
        static AudioClip Pluck(string name, float freq, float seconds, float amp, int seed)
        {
            int count = (int)(44100f * seconds);
            float[] data = new float[count];
            // The delay length sets the pitch: 440 Hz gives round(44100 / 440) = 100 samples.
            int period = Mathf.Max(2, Mathf.RoundToInt(44100f / freq));
            float[] ring = new float[period];
            var rng = new System.Random(1234 + seed);
            for (int i = 0; i < period; i++) ring[i] = (float)(rng.NextDouble() * 2d - 1d);
            // Three running-average passes soften the initial noise so the attack is less harsh.
            for (int pass = 0; pass < 3; pass++)
            {
                for (int i = 1; i < period; i++) ring[i] = 0.5f * (ring[i] + ring[i - 1]);
            }
            int pos = 0;
            float smooth = 0f;
            for (int i = 0; i < count; i++)
            {
                float sample = ring[pos];
                int next = (pos + 1) % period;
                // Averaging neighbours with a gain just under 0.5 each dulls and decays the tone
                // on every trip around the ring.
                ring[pos] = 0.4985f * (sample + ring[next]);
                pos = next;
                float time = i / 44100f;
                float raw = sample * 0.85f + Mathf.Sin(Mathf.PI * 2f * freq * 2f * time) * 0.12f * Mathf.Exp(-time * 3f);
                smooth = Mathf.Lerp(smooth, raw, 0.55f);
                // A 60-sample ramp prevents a click at onset; the 0.55 lerp further smooths the
                // output, and exp(-1.6 t) is the overall decay.
                data[i] = amp * smooth * Mathf.Min(1f, i / 60f) * Mathf.Exp(-time * 1.6f);
            }
            AudioClip clip = AudioClip.Create(name, count, 1, 44100, false);
            clip.SetData(data, 0);
            return clip;
        }

        // A swelling band of filtered noise sprinkled with short high glints.
        static AudioClip Shimmer()
        {
            // 66150 samples is 1.5 s at 44100 Hz.
            int count = 66150;
            float[] data = new float[count];
            var rng = new System.Random(77);
            float low = 0f;
            float band = 0f;
            (float start, float freq)[] glints = new (float, float)[18];
            for (int i = 0; i < glints.Length; i++)
            {
                // Eighteen glints start between 0.05 and 0.95 s, at 1800 to 5000 Hz, from the
                // fixed seed, so the clip is the same every run.
                glints[i] = (0.05f + (float)rng.NextDouble() * 0.9f, 1800f + (float)rng.NextDouble() * 3200f);
            }
            for (int i = 0; i < count; i++)
            {
                float time = i / 44100f;
                // A half-sine swell over 1.1 s, peaking at 0.55 s, with an extra exponential decay
                // after 0.8 s.
                float envelope = Mathf.Sin(Mathf.PI * Mathf.Clamp01(time / 1.1f)) * Mathf.Exp(-Mathf.Max(0f, time - 0.8f) * 3f);
                float noise = (float)(rng.NextDouble() * 2d - 1d);
                float rate = Mathf.Lerp(0.02f, 0.25f, Mathf.Clamp01(time / 0.9f));
                low += rate * (noise - low);
                // low is a one-pole low-pass whose rate opens from 0.02 to 0.25 over 0.9 s; band
                // smooths low again, and their difference keeps a band between the two.
                band += 0.5f * (low - band);
                float sample = (low - band) * 0.9f * envelope;
                foreach ((float glintStart, float glintFreq) in glints)
                {
                    if (time > glintStart)
                    {
                        sample += Mathf.Sin(Mathf.PI * 2f * glintFreq * (time - glintStart)) * 0.05f * Mathf.Exp(-(time - glintStart) * 9f);
                    }
                }
                data[i] = sample * 0.6f;
            }
            AudioClip clip = AudioClip.Create("SplashShimmer", count, 1, 44100, false);
            clip.SetData(data, 0);
            return clip;
        }

        // A rising blip over a slowly fading chord.
        static AudioClip Bloop()
        {
            // 105840 samples is 2.4 s at 44100 Hz.
            int count = 105840;
            float[] data = new float[count];
            float phase = 0f;
            float[] chord = { 146.83f, 220f, 293.66f, 369.99f, 659.25f };
            for (int i = 0; i < count; i++)
            {
                float time = i / 44100f;
                // The pitch glides from 260 to 980 Hz over 70 ms; phase is accumulated rather than
                // computed from time so the glide has no jumps.
                float pitch = Mathf.Lerp(260f, 980f, Mathf.Clamp01(time / 0.07f));
                phase += Mathf.PI * 2f * pitch / 44100f;
                float blip = Mathf.Sin(phase) * Mathf.Exp(-time * 26f) * Mathf.Min(1f, i / 30f) * 0.55f;
                float pad = 0f;
                for (int n = 0; n < chord.Length; n++)
                {
                    float w = Mathf.PI * 2f * chord[n] * time;
                    // Each chord tone adds its second and third harmonics, and dividing by the
                    // count keeps the pad's level independent of the chord size.
                    pad += (Mathf.Sin(w) + 0.3f * Mathf.Sin(2f * w) + 0.1f * Mathf.Sin(3f * w)) / chord.Length;
                }
                // The pad rises over 0.18 s and then decays as exp(-1.25 t), long after the blip
                // has died away.
                float padEnvelope = Mathf.Clamp01(time / 0.18f) * Mathf.Exp(-time * 1.25f);
                data[i] = blip + pad * padEnvelope * 0.32f;
            }
            AudioClip clip = AudioClip.Create("SplashBloop", count, 1, 44100, false);
            clip.SetData(data, 0);
            return clip;
        }
    }
}
