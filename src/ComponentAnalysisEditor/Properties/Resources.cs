namespace ComponentAnalysisEditor.Properties
{
    // The message-box strings MainWindow and WpfSampleView read (the project's Resources, without a .resx).
    internal static class Resources
    {
        /// <summary>
        /// These are fixed English strings, so no culture-specific text is ever returned from here.
        /// </summary>
        internal static string Error { get { return "Error"; } }
        internal static string ExitApplication { get { return "Do you want to exit the application?"; } }
        internal static string InvalidData { get { return "The data could not be read."; } }
        internal static string Warning { get { return "Warning"; } }
        internal static string Delete { get { return "Delete"; } }
    }
}
