/*
 * A slider moved by a tracked fingertip. Each Update asks UiPoke for the nearest controller tip in
 * the slider's local space, and when it lies in a box around the track its x position maps to a
 * value between min and max. SetValue clamps the value, lays out the knob, fill bar and label, and
 * raises Changed only when asked to, so code can set the value silently.
 */
using System;
using AlsaTo.Core;
using AlsaTo.Player;
using UnityEngine;

namespace AlsaTo.UI
{
    /// <summary>A flat horizontal slider: a track Plane with a fill Plane and a knob Capsule child. Press it with a fingertip; the value follows the finger's x so dragging works the way a physical slider does.</summary>
    public sealed class UiSlider : MonoBehaviour
    {
        /// <summary>
        /// Raised by finger input, and by SetValue only when notify is true.
        /// </summary>
        public event Action<float> Changed;

        public float width = 0.42f;
        public float min, max = 1f;
        public float value = 0.5f;
        public UiPanel track, fillBar;
        public Transform knob;
        public WorldText valueText;
        public Func<float, string> format;

        bool m_Touching;
        float m_LastTick;

        public void SetValue(float v, bool notify = false)
        {
            v = Mathf.Clamp(v, min, max);
            value = v;
            Layout();
            if (notify) Changed?.Invoke(v);
        }

        void Start() { Layout(); }

        void Layout()
        {
            // Normalised position: value 0.25 on a 0..1 range gives u 0.25, and a min at or above
            // max gives 0.
            float u = max > min ? (value - min) / (max - min) : 0f;
            // With width 0.42 and u 0.25, the knob sits at -0.21 + 0.105 = -0.105.
            float knobX = -width * 0.5f + width * u;
            if (knob != null)
                knob.localPosition = new Vector3(knobX, 0f, knob.localPosition.z);
            if (fillBar != null)
            {
                // The fill bar grows from the left end while its centre moves half as far; the
                // 0.004 minimum keeps its width from reaching zero.
                fillBar.SetSize(new Vector2(Mathf.Max(0.004f, width * u), fillBar.size.y));
                fillBar.transform.localPosition = new Vector3(-width * 0.5f + width * u * 0.5f, 0f, fillBar.transform.localPosition.z);
            }
            if (valueText != null) valueText.SetText(format != null ? format(value) : value.ToString("0.00"), UiColors.InkSoft);
        }

        void Update()
        {
            // Touch box: x within half the width plus 0.03 (0.24 at the default width), y within
            // 0.045 and z within 0.06.
            bool touching = UiPoke.NearestTip(transform, out var local, out var hand)
                            && Mathf.Abs(local.x) <= width * 0.5f + 0.030f
                            && Mathf.Abs(local.y) <= 0.045f && Mathf.Abs(local.z) <= 0.06f;
            if (touching)
            {
                float u = Mathf.Clamp01((local.x + width * 0.5f) / width);
                float v = Mathf.Lerp(min, max, u);
                // Moves under 0.4% of the range are ignored, so small tremors don't fire Changed
                // every frame.
                if (Mathf.Abs(v - value) > (max - min) * 0.004f)
                {
                    SetValue(v, true);
                    // Haptic pulses are limited to one per 0.06 s while dragging.
                    if (Time.unscaledTime - m_LastTick > 0.06f)
                    {
                        m_LastTick = Time.unscaledTime;
                        LocalPlayerRig.Instance?.SendHaptic(hand, 0.12f, 0.01f);
                    }
                }
                // Ticks once when contact begins, not on every frame of contact.
                if (!m_Touching) UiSound.Tick(transform.position);
            }
            m_Touching = touching;
            if (track != null) track.SetGlow(touching ? 1f : 0f);
        }
    }
}
