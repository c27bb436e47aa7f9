/*
 * Shows the signed-in profile and lets the person rename themselves or switch body. Update polls
 * AccountService every 0.2 s and rewrites the title, details, large figures, message and button
 * states from its Profile, or a signed-out view when there is none. The rename button hides the
 * record and opens the shared NameKeyboard on the current name; submit or cancel puts the record
 * back, and a changed name goes to Rename. The body button sends the opposite body to SetBody and
 * shows it on the preview.
 */
using UnityEngine;
using AlsaTo.Accounts;
using AlsaTo.Integrity;

namespace AlsaTo.UI
{
    /// <summary>
    /// The account page: name, coins, kills and deaths as those are, plus the integrity verdict
    /// the server gives this device, shown on the panel where a person can read it.
    /// </summary>
    public sealed class ProfileBoard : MonoBehaviour
    {
        // The name can be changed here once it exists.
        [Tooltip("Optional: opens the keyboard to change the fighter's name.")]
        public TouchButton renameButton;
        public NameKeyboard keyboard;
        [Tooltip("Everything on the page but the keyboard (put away while a name is being typed).")]
        public GameObject record;

        /// <summary>
        /// The record and the keyboard are shown in turn; the keyboard's SetActive is called only
        /// when its state would change.
        /// </summary>
        void Typing(bool on)
        {
            if (record) record.SetActive(!on);
            if (keyboard && keyboard.gameObject.activeSelf != on) keyboard.gameObject.SetActive(on);
        }

        /// <summary>
        /// Each time the page is shown it starts with the record up and the keyboard away.
        /// </summary>
        void OnEnable() { Typing(false); }

        public WorldText title;
        [Tooltip("The record as large figures (optional: without them the numbers go in the details).")]
        public WorldText coins, kills, deaths;
        public WorldText details;
        public WorldText message;
        public TouchButton refreshButton;
        [Tooltip("Optional: switches the character model (male / female) on the account.")]
        public TouchButton bodyButton;
        [Tooltip("Optional: the lobby figure showing the account's body.")]
        public Body.CharacterPreview preview;

        float m_Next;

        void Awake()
        {
            if (renameButton && keyboard) renameButton.Pressed += () =>
            {
                var accounts = AccountService.Instance;
                if (accounts == null || accounts.Profile == null) return;
                Typing(true);
                // Open drops characters the keyboard does not allow and cuts the name to 24.
                keyboard.Open(accounts.Profile.displayName);
            };
            if (keyboard)
            {
                keyboard.Submitted += name =>
                {
                    var accounts = AccountService.Instance;
                    // Only a different name is sent, so submitting the unchanged name just closes
                    // the keyboard.
                    if (accounts != null && accounts.Profile != null && name != accounts.Profile.displayName) accounts.Rename(name);
                    Typing(false);
                };
                keyboard.Cancelled += () => Typing(false);
            }
            if (refreshButton) refreshButton.Pressed += () => AccountService.Instance?.Refresh();
            if (bodyButton) bodyButton.Pressed += () =>
            {
                var accounts = AccountService.Instance;
                if (accounts == null || accounts.Profile == null) return;
                // Any body other than "female", null included, counts as male, so the press moves
                // to female.
                string next = accounts.Profile.body == "female" ? "male" : "female";
                accounts.SetBody(next);
                // The preview changes on the press; Update also sets it from the profile's body on
                // every tick.
                if (preview != null) preview.Show(next == "female" ? Body.BodyType.Female : Body.BodyType.Male);
            };
        }

        void Update()
        {
            if (Time.unscaledTime < m_Next) return;
            m_Next = Time.unscaledTime + 0.2f;
            var accounts = AccountService.Instance;
            ProfileDto p = accounts != null ? accounts.Profile : null;

            if (title) title.SetText(p != null ? p.displayName : "Not signed in", p != null ? UiColors.Ink : UiColors.InkSoft);
            if (details)
            {
                // With no profile the details show the service's message, or nothing without a
                // service.
                if (p == null) details.SetText(accounts != null ? accounts.Message : "", UiColors.Ink);
                else
                {
                    // The integrity word goes straight onto the panel, where a lobby player can read it.
                    string integrity;
                    // A missing or unknown verdict reads as pending; only "blocked" turns the
                    // details to the warning colour.
                    switch (p.integrity)
                    {
                        case "ok": integrity = "Device check: OK"; break;
                        case "flagged": integrity = "Device check: flagged (" + Readable(accounts.IntegrityReasons) + ")\nRewards and damage are still checked by the server."; break;
                        case "blocked": integrity = "Device check FAILED (" + Readable(accounts.IntegrityReasons) + ")\nThis server does not admit this device. Remove the listed tools and restart."; break;
                        default: integrity = "Device check: pending"; break;
                    }
                    // The numbers go into the details only when no large coins figure is assigned.
                    string stats = coins ? "" : string.Format("{0} coins\n{1} kills  ·  {2} deaths\n", p.coins, p.kills, p.deaths);
                    details.SetText(stats + "Account " + Short(p.accountId) + ", online\n" + integrity,
                                    p.integrity == "blocked" ? UiColors.Rubric : UiColors.Ink);
                }
            }
            // The record as figures: the small print is still there, this is what someone can
            // read from across the lobby.
            if (coins) coins.SetText(p != null ? p.coins.ToString() : "–", UiColors.Ink);
            if (kills) kills.SetText(p != null ? p.kills.ToString() : "–", UiColors.Ink);
            if (deaths) deaths.SetText(p != null ? p.deaths.ToString() : "–", UiColors.Ink);
            if (message) message.SetText(accounts != null ? accounts.Message : "", UiColors.InkSoft);
            if (refreshButton)
            {
                refreshButton.Interactable = accounts != null && accounts.SignedIn && !accounts.Busy;
                refreshButton.SetLabel("Refresh");
            }
            if (renameButton)
            {
                // p is not null only when accounts is not null, since p came from it.
                renameButton.Interactable = p != null && !accounts.Busy;
                renameButton.SetLabel("Change name");
            }
            if (bodyButton)
            {
                bodyButton.Interactable = p != null && !accounts.Busy;
                bodyButton.SetLabel(p != null && p.body == "female" ? "Female" : "Male");
            }
            if (preview != null && p != null) preview.Show(p.body == "female" ? Body.BodyType.Female : Body.BodyType.Male);
        }

        /// <summary>
        /// Keeps the first 8 characters, so an id "abcdef1234" shows as "abcdef12", and a null or
        /// empty one as "-".
        /// </summary>
        static string Short(string id) => string.IsNullOrEmpty(id) ? "-" : id.Length <= 8 ? id : id.Substring(0, 8);

        static string Readable(string[] reasons)
        {
            // Each reason code is put into words by IntegrityChecker.Describe and the results are
            // joined with "; ".
            if (reasons == null || reasons.Length == 0) return "no detail";
            var named = new string[reasons.Length];
            for (int i = 0; i < reasons.Length; i++) named[i] = IntegrityChecker.Describe(reasons[i]);
            return string.Join("; ", named);
        }
    }
}
