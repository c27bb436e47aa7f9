/*
 * Backs an on-screen name keyboard: Awake ties each key's first character to Type and the shift,
 * space, backspace, done and cancel buttons to their handlers. Every edit ends in Refresh, which
 * redraws the text with a caret, relabels the letter keys for the case the next letter will take,
 * enables buttons by length and writes a note on the length. Open seeds the text from a starting
 * name and shows the keyboard. The owner listens for Submitted, which fires with the trimmed name
 * only once Valid accepts it, or for Cancelled.
 */
using UnityEngine;

namespace AlsaTo.UI
{
    /// <summary>
    /// A keyboard drawn with world text, backing the name someone types. Keys are wired to
    /// <see cref="TouchButton"/>s; this class builds the strings and checks them.
    ///
    /// A name is 3 to 24 characters: letters, digits, spaces, hyphens, underscores and apostrophes.
    /// </summary>
    public sealed class NameKeyboard : MonoBehaviour
    {
        public const int MinLength = 3;
        public const int MaxLength = 24;

        [System.Serializable]
        public struct Key
        {
            public TouchButton button;
            [Tooltip("What the key types (letters in lower case).")]
            public string value;
        }

        public Key[] keys = System.Array.Empty<Key>();
        public TouchButton shift;
        public TouchButton space;
        public TouchButton backspace;
        public TouchButton done;
        public TouchButton cancel;
        [Tooltip("The name as typed so far.")]
        public WorldText display;
        [Tooltip("What is still wrong with it, or how much room is left.")]
        public WorldText note;

        public event System.Action<string> Submitted;
        public event System.Action Cancelled;

        string m_Text = "";
        bool m_Shift;
        bool m_Caret;
        float m_NextBlink;

        /// <summary>
        /// Type refuses leading and doubled spaces, so trimming only drops a trailing one: "Iron "
        /// gives "Iron", length 4.
        /// </summary>
        public string Text => m_Text.Trim();

        /// <summary>
        /// Length is checked before any character is scanned; Allowed keeps to ASCII letters and
        /// digits plus space, hyphen, underscore and apostrophe.
        /// </summary>
        public static bool Valid(string name)
        {
            if (name == null || name.Length < MinLength || name.Length > MaxLength) return false;
            foreach (char c in name)
                if (!Allowed(c)) return false;
            return true;
        }

        static bool Allowed(char c)
            => (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')
               || c == ' ' || c == '-' || c == '_' || c == '\'';

        void Awake()
        {
            foreach (Key key in keys)
            {
                // Copied into a local so each handler keeps its own key's string; only its first
                // character is typed.
                string value = key.value;
                if (key.button == null || string.IsNullOrEmpty(value)) continue;
                key.button.Pressed += () => Type(value[0]);
            }
            if (space) space.Pressed += () => Type(' ');
            if (shift) shift.Pressed += () => { m_Shift = !m_Shift; Refresh(); };
            if (backspace) backspace.Pressed += () =>
            {
                if (m_Text.Length > 0) m_Text = m_Text.Substring(0, m_Text.Length - 1);
                m_Shift = false;
                Refresh();
            };
            if (done) done.Pressed += () => { if (Valid(Text)) Submitted?.Invoke(Text); };
            if (cancel) cancel.Pressed += () => Cancelled?.Invoke();
        }

        public void Open(string start)
        {
            m_Text = "";
            if (start != null)
                foreach (char c in start)
                    if (Allowed(c) && m_Text.Length < MaxLength) m_Text += c;
            m_Shift = false;
            gameObject.SetActive(true);
            Refresh();
        }

        void OnEnable() { Refresh(); }

        bool WordStart => m_Text.Length == 0 || m_Text[m_Text.Length - 1] == ' ';

        /// <summary>
        /// A letter is capitalised at a word start unless shift is on, and elsewhere only when
        /// shift is on: after "iron " a plain i gives "I", a shifted one "i".
        /// </summary>
        bool Upper => WordStart != m_Shift;

        void Type(char c)
        {
            if (m_Text.Length >= MaxLength) return;
            // A space is refused at the start or after another space, which is also why Refresh
            // disables the space key there.
            if (c == ' ' && WordStart) return;
            if (c >= 'a' && c <= 'z' && Upper) c = char.ToUpperInvariant(c);
            m_Text += c;
            m_Shift = false;
            Refresh();
        }

        void Update()
        {
            if (Time.unscaledTime < m_NextBlink) return;
            m_NextBlink = Time.unscaledTime + 0.5f;
            m_Caret = !m_Caret;
            ShowText();
        }

        void ShowText()
        {
            // A caret that takes a space of its own shifts the name with every blink; the slot is
            // always there, so the text beside it stays put.
            if (display) display.SetText(m_Text + (m_Caret ? "<color=#991F14>|</color>" : "<color=#00000000>|</color>"), UiColors.Ink);
        }

        void Refresh()
        {
            // Restarting the blink with the caret visible keeps it shown for half a second after
            // each edit.
            m_Caret = true;
            m_NextBlink = Time.unscaledTime + 0.5f;
            ShowText();
            bool upper = Upper;
            foreach (Key key in keys)
            {
                if (key.button == null || string.IsNullOrEmpty(key.value)) continue;
                char c = key.value[0];
                key.button.SetLabel(c >= 'a' && c <= 'z' && upper ? char.ToUpperInvariant(c).ToString() : key.value);
                key.button.Interactable = m_Text.Length < MaxLength;
            }
            if (shift) shift.Selected = m_Shift;
            if (space) space.Interactable = m_Text.Length < MaxLength && !WordStart;
            if (backspace) backspace.Interactable = m_Text.Length > 0;
            // The note and done use the trimmed length, so a trailing space counts against the 24
            // the keys allow but not in the count shown.
            int n = Text.Length;
            bool valid = Valid(Text);
            if (done) done.Interactable = valid;
            // Under 3 asks for more, in the warning colour only once something is typed; 24 says
            // it is full; otherwise the room left, so 20 gives "4 more will fit.".
            if (note) note.SetText(n < MinLength ? "At least " + MinLength + " characters." : n >= MaxLength ? "That is as long as a name can be." : (MaxLength - n) + " more will fit.",
                n > 0 && n < MinLength ? UiColors.Rubric : UiColors.InkSoft);
        }
    }
}
