using UnityEngine;

namespace AlsaTo.UI
{
    /// <summary>A row of tab buttons plus matching content pages. Selecting a tab shows its page and gives its button the selected outlined look; everything else stays stock so one component drives the whole screen.</summary>
    public sealed class UiTabs : MonoBehaviour
    {
        public TouchButton[] buttons;
        public GameObject[] pages;
        public int selected;

        void Awake()
        {
            for (int i = 0; i < buttons.Length; i++)
            {
                // Copying the index gives each handler its own tab number rather than the loop's
                // final value.
                int k = i;
                if (buttons[i] != null) buttons[i].Pressed += () => Select(k);
            }
        }

        /// <summary>
        /// Re-applies the stored selection whenever the tabs are shown again.
        /// </summary>
        void OnEnable() { Select(selected); }

        public void Select(int i)
        {
            // Out-of-range indices clamp to the first or last page.
            selected = Mathf.Clamp(i, 0, pages.Length - 1);
            for (int p = 0; p < pages.Length; p++)
            {
                if (pages[p] != null) pages[p].SetActive(p == selected);
                // Buttons beyond the page count are never updated here.
                if (p < buttons.Length && buttons[p] != null) buttons[p].Selected = (p == selected);
            }
        }
    }
}
