using AlsaTo.Accounts;
using UnityEngine;

namespace AlsaTo.UI
{
    /// <summary>
    /// At the top of the fighter's room menu, above every board: who they are in the game and what is in their purse.
    /// Reads the account service rather than holding its own copy, so a buy or a fight updates it by itself.
    /// </summary>
    public sealed class MenuHeader : MonoBehaviour
    {
        public WorldText text;

        private float m_Next;

        private void Update()
        {
            // Refreshes four times a second, and does nothing without a text target.
            if (Time.unscaledTime < m_Next || text == null)
            {
                return;
            }
            m_Next = Time.unscaledTime + 0.25f;

            var acc = AccountService.Instance;
            if (acc == null || acc.Profile == null)
            {
                // "offline" needs an existing service in the Offline state. A missing service or
                // any other state reads as still signing in.
                bool offline = acc != null && acc.Current == AccountService.State.Offline;
                text.SetText(offline ? "offline" : "signing in…", offline ? UiColors.Rubric : UiColors.InkSoft);
                return;
            }
            text.SetText($"{acc.Profile.displayName}  ·  {acc.Profile.coins} coins", UiColors.Ink);
        }
    }
}
