namespace AlsaTo.UI
{
    /// <summary>How a touch button is drawn: the plain face, a filled call to action, a tab, or a warning.</summary>
    public enum ButtonLook
    {
        /// <summary>
        /// Plain is the zero value, so an unset look draws as Plain.
        /// </summary>
        Plain = 0,
        Primary,
        Tab,
        Caution
    }
}
