namespace Obvolio
{
    /// <summary>
    /// Looks up the user-interface text for the current language. No translation files ship with
    /// this build, so every text is its own translation.
    /// </summary>
    public static class Translation
    {
        /// <summary>
        /// Returns the translation of text; context tells apart identical texts with different
        /// meanings.
        /// </summary>
        public static string T(string text, string context = null)
        {
            return text;
        }
    }
}
