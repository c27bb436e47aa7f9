using UnityEngine;

namespace AlsaTo.UI
{
    /// <summary>
    /// The game's ink-on-paper palette.
    /// </summary>
    public static class UiColors
    {
        /// <summary>Menu card face, a paper, not white.</summary>
        public static readonly Color Paper = new(0.79f, 0.73f, 0.6f, 1f);
        /// <summary>
        /// A slightly darker paper, each channel about 0.06–0.07 below Paper.
        /// </summary>
        public static readonly Color PaperShade = new(0.73f, 0.66f, 0.53f, 1f);
        /// <summary>Button fill, set against the paper.</summary>
        public static readonly Color Tag = new(0.87f, 0.82f, 0.7f, 1f);
        /// <summary>Titles, names, numbers the eye must find.</summary>
        public static readonly Color Ink = new(0.1f, 0.085f, 0.075f, 1f);
        /// <summary>The wording of an ordinary line or option.</summary>
        public static readonly Color InkSoft = new(0.36f, 0.31f, 0.26f, 1f);
        /// <summary>Anything not available to use yet.</summary>
        public static readonly Color InkFaint = new(0.56f, 0.5f, 0.41f, 1f);
        /// <summary>The red accent: caution buttons, a selected tab, a price you cannot pay.</summary>
        public static readonly Color Rubric = new(0.6f, 0.12f, 0.08f, 1f);
        /// <summary>Green: someone talking, a microphone loud enough to be heard.</summary>
        public static readonly Color Good = new(0.16f, 0.4f, 0.2f, 1f);

        /// <summary>
        /// With three arguments, alpha is 1. Unlike the inks above, these are light tones, close to
        /// Paper in brightness, so they give little contrast on it.
        /// </summary>
        public static readonly Color Text = new(0.95f, 0.91f, 0.83f);
        public static readonly Color Muted = new(0.7f, 0.66f, 0.6f);
        public static readonly Color Bad = new(1f, 0.52f, 0.42f);
    }
}
