/*
 * A button pressed when a fingertip enters a box in its local space, polled each frame through
 * UiPoke.NearestTip. Update sorts the tip into three zones: inside the box, near (a slightly wider
 * zone reaching in front of the face), or in front of the face. A press fires on the frame the tip
 * enters the box, subject to a cooldown; for frontOnly keys the tip must also have been in front
 * of the face the frame before. Animate then eases the highlight and press depth, pushes the
 * visual back, and calls ApplyLook to recolour the panel, label and legacy face by look,
 * Interactable and Selected. Press raises Pressed only while Interactable, so other code can
 * trigger the button too.
 */
using System;
using AlsaTo.Core;
using AlsaTo.Player;
using UnityEngine;

namespace AlsaTo.UI
{
    /// <summary>
    /// A push button you press by touching it with your hand.
    /// </summary>
    public sealed class TouchButton : MonoBehaviour
    {
        public event Action Pressed;

        [Tooltip("Local-space detection box (full size).")]
        public Vector3 size = new Vector3(0.24f, 0.09f, 0.08f);
        [Tooltip("Seconds before the same button can be pressed again.")]
        public float repeatDelay = 0.45f;

        public Color idle = new Color(0.32f, 0.33f, 0.36f);
        public Color hover = new Color(0.45f, 0.62f, 0.9f);
        public Color disabled = new Color(0.18f, 0.18f, 0.19f);

        public bool Interactable { get; set; } = true;
        public bool Selected { get; set; }

        public WorldText label;
        [Tooltip("Legacy flat face (tinted); menus use the panel.")]
        public Renderer face;
        public UiPanel panel;
        public ButtonLook look;

        [Tooltip("Moved back when pressed (face and label).")]
        public Transform visual;
        [Tooltip("Keys packed side by side: pressed only by a tip that comes in through the face, not one sliding in from the key next to it.")]
        public bool frontOnly;
        MaterialPropertyBlock m_Block;
        static readonly int s_BaseColor = Shader.PropertyToID("_BaseColor");
        /// <summary>
        /// Last frame's zone results, used to detect entering a zone.
        /// </summary>
        bool m_Inside, m_Near, m_Front;
        /// <summary>
        /// m_Cooldown is the earliest time for the next press; m_Press runs 1→0 after a press;
        /// m_Hot is the 0–1 highlight.
        /// </summary>
        float m_Cooldown, m_Press, m_Hot;
        /// <summary>
        /// Rest position of the visual, captured on its first animation frame.
        /// </summary>
        Vector3 m_VisualHome;
        bool m_HasHome;
        /// <summary>
        /// Last text and colour sent to the label, so unchanged repaints can be skipped.
        /// </summary>
        string m_Text;
        Color m_LabelColor;
        bool m_HasLabelColor;

        public void SetLabel(string text)
        {
            if (label == null) return;
            // Menu code calls this every refresh; repainting an unchanged word is wasted work.
            Color want = LabelColor();
            // A colour change alone does not repaint here; ApplyLook's SetColor covers that case.
            if (m_HasLabelColor && text == m_Text) return;
            m_Text = text; m_LabelColor = want; m_HasLabelColor = true;
            label.SetText(text, want);
        }

        void Update()
        {
            bool inside = false, near = false, front = false;
            Hand hand = Hand.None;

            // The nearest fingertip, in this button's local space.
            if (Interactable && UiPoke.NearestTip(transform, out Vector3 local, out Hand h))
            {
                Vector3 half = size * 0.5f;
                bool inFace = Mathf.Abs(local.x) <= half.x && Mathf.Abs(local.y) <= half.y;
                // Inside requires the tip to lie within the depth as well as within the face
                // outline.
                inside = inFace && Mathf.Abs(local.z) <= half.z;
                // A tip held in front of the face; a packed key only presses for a tip that was there the frame before.
                front = inFace && local.z < -half.z;
                // Near adds 2 cm around the face and reaches 9 cm in front of the box.
                near = Mathf.Abs(local.x) <= half.x + 0.02f && Mathf.Abs(local.y) <= half.y + 0.02f
                       && local.z > -half.z - 0.09f && local.z <= half.z;
                hand = h;
            }

            // Fires only on entering; m_Front still holds the previous frame's value here because
            // it is updated on the next line.
            bool justPressed = inside && !m_Inside && (!frontOnly || m_Front);
            m_Front = front;
            // Example: with repeatDelay 0.45, re-entering 0.3 s after a press does nothing.
            if (justPressed && Time.unscaledTime >= m_Cooldown)
            {
                m_Cooldown = Time.unscaledTime + repeatDelay;
                LocalPlayerRig.Instance?.SendHaptic(hand, 0.45f, 0.035f);
                UiSound.Click(transform.position);
                // Restarts the press animation from full depth.
                m_Press = 1f;
                Press();
            }
            // The tick sounds on entering the near zone, never while the tip is inside.
            if (near && !m_Near && !inside) UiSound.Tick(transform.position);
            m_Inside = inside;
            m_Near = near;

            Animate();
        }

        void Animate()
        {
            float dt = Time.unscaledDeltaTime;
            // Decays at 5 per second, so a press animation lasts 0.2 s.
            m_Press = Mathf.MoveTowards(m_Press, 0f, dt * 5f);

            // The highlight target is 1 inside, 0.55 near, and 0 when away or not interactable.
            float target = !Interactable ? 0f : (m_Inside ? 1f : (m_Near ? 0.55f : 0f));
            // Following the larger of target and m_Press keeps a press lit briefly after the tip
            // leaves.
            m_Hot = Mathf.MoveTowards(m_Hot, Mathf.Max(target, m_Press), dt * 6f);

            if (visual != null)
            {
                // The home position is captured once, so moving the visual after the first frame
                // is overwritten.
                if (!m_HasHome) { m_VisualHome = visual.localPosition; m_HasHome = true; }
                // Pushes back up to 8 mm along local z on a sine ease; m_Press 0.5 gives about 5.7
                // mm.
                visual.localPosition = m_VisualHome + new Vector3(0f, 0f, 0.008f * Mathf.Sin(m_Press * Mathf.PI * 0.5f));
            }
            ApplyLook();

            if (face != null)
            {
                // Property block; writing face.material would instance a new material.
                m_Block ??= new MaterialPropertyBlock();
                face.GetPropertyBlock(m_Block);
                // The legacy face shows only three states: disabled, touched or idle.
                m_Block.SetColor(s_BaseColor, !Interactable ? disabled : (m_Inside ? hover : idle));
                face.SetPropertyBlock(m_Block);
            }
        }

        /// <summary>Label ink for the button's current look and state.</summary>
        Color LabelColor()
        {
            // Example: a Caution label turns Paper once m_Hot passes 0.5, and a selected default
            // button always uses Paper.
            switch (look)
            {
                case ButtonLook.Primary: return UiColors.Paper;
                case ButtonLook.Tab: return Selected || m_Hot > 0.3f ? UiColors.Ink : UiColors.InkSoft;
                case ButtonLook.Caution: return Interactable ? (m_Hot > 0.5f ? UiColors.Paper : UiColors.Rubric) : UiColors.InkFaint;
                default: return !Selected ? (Interactable ? UiColors.Ink : UiColors.InkFaint) : UiColors.Paper;
            }
        }

        /// <summary>Apply the look without waiting for the next update.</summary>
        public void ApplyLook()
        {
            if (panel != null)
            {
                // Tag with zero alpha, for a fill that does not show.
                Color clear = new(UiColors.Tag.r, UiColors.Tag.g, UiColors.Tag.b, 0f);
                switch (look)
                {
                    case ButtonLook.Primary:
                        {
                            Color d = Interactable ? UiColors.Ink : UiColors.InkFaint;
                            panel.SetLook(d, d, UiColors.Rubric, m_Hot);
                        }
                        break;
                    case ButtonLook.Tab:
                        {
                            Color tabClear = new(UiColors.Ink.r, UiColors.Ink.g, UiColors.Ink.b, 0f);
                            // A selected tab ignores the highlight.
                            if (Selected) panel.SetLook(UiColors.Rubric, UiColors.Rubric, UiColors.Rubric, 0f);
                            else panel.SetLook(tabClear, tabClear, UiColors.Ink, m_Hot);
                        }
                        break;
                    case ButtonLook.Caution:
                        if (Interactable) panel.SetLook(UiColors.Tag, UiColors.Rubric, UiColors.Rubric, m_Hot);
                        else panel.SetLook(clear, UiColors.InkFaint, UiColors.Rubric, 0f);
                        break;
                    default:
                        // The highlight is scaled down for the default look: 0.7 when selected,
                        // 0.3 otherwise.
                        if (Selected) panel.SetLook(UiColors.Ink, UiColors.Ink, UiColors.Rubric, m_Hot * 0.7f);
                        else if (Interactable) panel.SetLook(UiColors.Tag, UiColors.Ink, UiColors.Ink, m_Hot * 0.3f);
                        else panel.SetLook(clear, UiColors.InkFaint, UiColors.Ink, 0f);
                        break;
                }
            }
            if (label != null)
            {
                Color want = LabelColor();
                // The label colour is resent only when it differs from the last one sent.
                if (!m_HasLabelColor || want != m_LabelColor)
                { m_LabelColor = want; m_HasLabelColor = true; label.SetColor(want); }
            }
        }

        public void Press()
        {
            if (Interactable) Pressed?.Invoke();
        }
    }
}
