/*
 * Stores voice options in PlayerPrefs, saving on every set so changes persist at once. The mute
 * list is a newline-joined string of player names, parsed into a cached set on first use.
 */
using UnityEngine;
using System.Collections.Generic;

namespace AlsaTo.Net
{
    // Persists VoiceSettings between sessions so in-menu changes stick.
    public static class VoiceSettings
    {
        const string KMic = "sd.voice.mic", KVol = "sd.voice.volume", KSens = "sd.voice.sensitivity", KMuted = "sd.voice.muted";
        static HashSet<string> s_Muted;

        public static bool MicEnabled
        {
            // Defaults to enabled when unset.
            get => PlayerPrefs.GetInt(KMic, 1) == 1;
            set { PlayerPrefs.SetInt(KMic, value ? 1 : 0); PlayerPrefs.Save(); }
        }
        public static float Volume
        {
            get => PlayerPrefs.GetFloat(KVol, 1f);
            // Clamped to 0–2, so playback can be boosted up to double.
            set { PlayerPrefs.SetFloat(KVol, Mathf.Clamp(value, 0f, 2f)); PlayerPrefs.Save(); }
        }
        public static float Sensitivity
        {
            get => PlayerPrefs.GetFloat(KSens, 0.012f);
            // RMS gate threshold used by PlayerVoice.Capture; defaults to 0.012 and is clamped to
            // 0.002–0.08.
            set { PlayerPrefs.SetFloat(KSens, Mathf.Clamp(value, 0.002f, 0.08f)); PlayerPrefs.Save(); }
        }

        static HashSet<string> Muted
        {
            get
            {
                if (s_Muted == null)
                {
                    s_Muted = new HashSet<string>();
                    // Empty entries, such as from an empty stored string, are skipped.
                    foreach (var n in PlayerPrefs.GetString(KMuted, "").Split('\n'))
                        if (!string.IsNullOrEmpty(n)) s_Muted.Add(n);
                }
                return s_Muted;
            }
        }

        /// <summary>
        /// Null or empty names are never muted.
        /// </summary>
        public static bool IsMuted(string name) => !string.IsNullOrEmpty(name) && Muted.Contains(name);

        public static void SetMuted(string name, bool muted)
        {
            if (string.IsNullOrEmpty(name)) return;
            if (muted) Muted.Add(name); else Muted.Remove(name);
            // The whole set is rewritten on every change.
            PlayerPrefs.SetString(KMuted, string.Join("\n", Muted));
            PlayerPrefs.Save();
        }
    }
}
