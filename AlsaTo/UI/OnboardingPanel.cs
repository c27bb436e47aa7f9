/*
 * Drives the signed-out flow from the account service's state: Update polls it every 0.15 s and
 * calls ShowPages, which keeps the welcome page up until Continue is pressed while the service
 * needs onboarding, then shows the setup page, swapped for the shared NameKeyboard while a name is
 * typed. The setup page assembles a fighter from a generated or typed name, a snap-turn angle and
 * a body, and Create passes FighterName, TurnStyle and BodyChoice to CompleteOnboarding. Presses
 * only change fields; texts and labels are rewritten on the next Update tick.
 */
using UnityEngine;
using AlsaTo.Accounts;

namespace AlsaTo.UI
{
    /// <summary>
    /// The two pages shown while signed out: a welcome with the account status (and a retry
    /// when there is no server to check this against), and the setup page where a new person
    /// picks their fighter's name.
    /// </summary>
    public sealed class OnboardingPanel : MonoBehaviour
    {
        /// <summary>
        /// 16 adjectives and 16 nouns; with a two-digit number the longest generated name, "Crimson
        /// Falcon 99", is 17 characters, inside the keyboard's 24.
        /// </summary>
        public static readonly string[] Adjectives =
        {
        "Iron","Grim","Swift","Red","Silent","Bold","Ashen","Wild","Stone","Crimson","Lucky","Rusty","Brave","Hollow","Golden","Storm" };
    public static readonly string[] Nouns =
        { "Fox","Wolf","Blade","Raven","Bear","Hawk","Viper","Boar","Stag","Hound","Falcon","Badger","Ox","Lynx","Pike","Crow" };

        public GameObject welcomePage;
        public GameObject setupPage;
        public WorldText status;
        public WorldText nameText;
        public WorldText turnText;
        public TouchButton continueButton;
        public TouchButton retryButton;
        public TouchButton prevAdjective, nextAdjective, prevNoun, nextNoun, randomName;
        [Tooltip("Opens the keyboard to type a name of one's own.")] public TouchButton typeName;
        public NameKeyboard keyboard;
        public TouchButton turnButton;
        public TouchButton createButton;
        [Tooltip("Optional: cycles the character model (male / female).")]
        public TouchButton bodyButton;
        public WorldText bodyText;
        [Tooltip("Optional: a character standing in the room that wears the chosen body.")]
        public Body.CharacterPreview preview;

        int m_Adj, m_Noun;
        /// <summary>
        /// Angles in cycle order; m_Turn starts at 0, so 45 is the default and presses step 30, 90,
        /// then back to 45.
        /// </summary>
        static readonly float[] s_Turns = { 45f, 30f, 90f };
        int m_Num, m_Turn, m_Body;
        bool m_OnSetup;
        bool m_Typing;
        string m_Own;
        float m_Next;

        /// <summary>
        /// A typed name wins over the generated one; adjective 0, noun 3 and number 42 give "Iron
        /// Raven 42". The arrows move the indices without clearing m_Own, so the shown name only
        /// follows them after Randomize clears it.
        /// </summary>
        public string FighterName => string.IsNullOrEmpty(m_Own) ? Adjectives[m_Adj] + " " + Nouns[m_Noun] + " " + m_Num : m_Own;
        /// <summary>
        /// 30 degrees gives "snap30".
        /// </summary>
        public string TurnStyle => "snap" + Mathf.RoundToInt(s_Turns[m_Turn]);

        void Awake()
        {
            Randomize();
            if (continueButton) continueButton.Pressed += () => m_OnSetup = true;
            if (retryButton) retryButton.Pressed += () => AccountService.Instance?.SignIn();
            // Adding Length - 1 before the modulo steps back without going negative: from 0 it
            // wraps to 15.
            if (prevAdjective) prevAdjective.Pressed += () => m_Adj = (m_Adj + Adjectives.Length - 1) % Adjectives.Length;
            if (nextAdjective) nextAdjective.Pressed += () => m_Adj = (m_Adj + 1) % Adjectives.Length;
            if (prevNoun) prevNoun.Pressed += () => m_Noun = (m_Noun + Nouns.Length - 1) % Nouns.Length;
            if (nextNoun) nextNoun.Pressed += () => m_Noun = (m_Noun + 1) % Nouns.Length;
            if (randomName) randomName.Pressed += Randomize;
            if (typeName && keyboard) typeName.Pressed += () =>
            {
                m_Typing = true;
                // A null start opens an empty buffer; an earlier typed name comes back to be
                // edited.
                keyboard.Open(m_Own);
                ShowPages();
            };
            if (keyboard)
            {
                // The name arrives trimmed and has already passed Valid.
                keyboard.Submitted += name => { m_Own = name; m_Typing = false; ShowPages(); };
                keyboard.Cancelled += () => { m_Typing = false; ShowPages(); };
            }
            if (turnButton) turnButton.Pressed += () =>
            {
                m_Turn = (m_Turn + 1) % s_Turns.Length;
                // Applied to the local rig at once, so the angle can be tried before the account
                // exists.
                Player.LocalPlayerRig.Instance?.SetTurnAngle(s_Turns[m_Turn]);
            };
            if (bodyButton) bodyButton.Pressed += () =>
            {
                // Toggles between 0, male, and 1, female, as BodyChoice reads it.
                m_Body = 1 - m_Body;
                // The lobby figure changes with the button. A view of the choice before committing
                // is only worth something if it shows the choice.
                if (preview != null) preview.Show(m_Body == 1 ? Body.BodyType.Female : Body.BodyType.Male);
            };
            if (createButton) createButton.Pressed += () =>
                AccountService.Instance?.CompleteOnboarding(FighterName, TurnStyle, BodyChoice);
        }

        void ShowPages()
        {
            var accounts = AccountService.Instance;
            AccountService.State state = accounts != null ? accounts.Current : AccountService.State.Offline;
            // Setup needs both the Continue press and NeedsOnboarding; in any other state besides
            // Offline and SigningIn, both pages are hidden while m_OnSetup stays true.
            bool settingUp = m_OnSetup && state == AccountService.State.NeedsOnboarding;
            if (welcomePage) welcomePage.SetActive(!m_OnSetup || state == AccountService.State.Offline || state == AccountService.State.SigningIn);
            if (setupPage) setupPage.SetActive(settingUp && !m_Typing);
            // SetActive is called only when the keyboard's active state would change.
            if (keyboard && keyboard.gameObject.activeSelf != (settingUp && m_Typing)) keyboard.gameObject.SetActive(settingUp && m_Typing);
        }

        public string BodyChoice => m_Body == 1 ? "female" : "male";

        void Randomize()
        {
            // Clearing the typed name makes FighterName fall back to the generated parts.
            m_Own = null;
            m_Adj = Random.Range(0, Adjectives.Length);
            m_Noun = Random.Range(0, Nouns.Length);
            // The integer Random.Range excludes its upper bound, so the number is 10 to 99, always
            // two digits.
            m_Num = Random.Range(10, 100);
        }

        void Update()
        {
            // Unscaled time keeps the polling going when the time scale is zero.
            if (Time.unscaledTime < m_Next) return;
            m_Next = Time.unscaledTime + 0.15f;
            var accounts = AccountService.Instance;
            AccountService.State state = accounts != null ? accounts.Current : AccountService.State.Offline;
            bool offline = state == AccountService.State.Offline;
            ShowPages();

            if (status != null)
            {
                // On the setup page in NeedsOnboarding the status is blank; states not named here
                // show the service's own message.
                string words = state == AccountService.State.SigningIn ? "Connecting to the account server…"
                    : state == AccountService.State.Offline ? (accounts != null ? accounts.Message : "No account service") + "\nJoining a room needs the account server."
                    : state == AccountService.State.NeedsOnboarding ? (m_OnSetup ? "" : "Connected. Your account is ready to set up.")
                    : (accounts != null ? accounts.Message : "");
                status.SetText(words, offline ? UiColors.Rubric : UiColors.Ink);
            }
            if (continueButton)
            {
                continueButton.Interactable = state == AccountService.State.NeedsOnboarding;
                continueButton.SetLabel("Set up fighter");
            }
            if (retryButton)
            {
                retryButton.gameObject.SetActive(offline);
                retryButton.SetLabel("Try again");
            }
            if (nameText) nameText.SetText(FighterName, UiColors.Ink);
            if (turnText) turnText.SetText("Snap turn, " + s_Turns[m_Turn].ToString("F0") + "° at a time, on the right stick", UiColors.Ink);
            if (turnButton) turnButton.SetLabel("Change");
            if (createButton)
            {
                // Disabled while the service is busy, so a second press cannot send another
                // CompleteOnboarding.
                createButton.Interactable = accounts != null && !accounts.Busy && state == AccountService.State.NeedsOnboarding;
                createButton.SetLabel(accounts != null && accounts.Busy ? "Creating…" : "Create account");
            }
            if (bodyButton) bodyButton.SetLabel("Change");
            if (bodyText) bodyText.SetText(m_Body == 1 ? "Female" : "Male", UiColors.Ink);
            if (randomName) randomName.SetLabel("Pick one for me");
            if (typeName) typeName.SetLabel("Type my own");
            if (prevAdjective) prevAdjective.SetLabel("<");
            if (nextAdjective) nextAdjective.SetLabel(">");
            if (prevNoun) prevNoun.SetLabel("<");
            if (nextNoun) nextNoun.SetLabel(">");
        }
    }
}
