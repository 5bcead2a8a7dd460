/*
 * Holds a text together with its display name and fingerprint, all set once in the constructor.
 */
namespace ComponentAnalysisEditor
{
    internal sealed class SupportManualSnapshot
    {
        internal SupportManualSnapshot(string text, string displayName, string fingerprint)
        {
            Text = text;
            DisplayName = displayName;
            Fingerprint = fingerprint;
        }

        internal string Text { get; }
        internal string DisplayName { get; }
        internal string Fingerprint { get; }
        /// <summary>
        /// Computed from Text on each read, so Text must be non-null.
        /// </summary>
        internal int CharacterCount { get { return Text.Length; } }
    }
}
