/*
 * Shows a finished HTML report in a standalone window that holds a WPF WebBrowser. The string is
 * loaded only when Loaded fires. Navigating cancels every request except one with no address or to
 * about:blank. Closing the window releases the browser and drops the string, and ResourcesReleased
 * records that this has happened.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
namespace ComponentAnalysisEditor
{
    internal sealed class SupportHtmlReportWindow : Window
    {
        private WebBrowser browser;
        private string html;

        internal bool ResourcesReleased { get; private set; }

        internal SupportHtmlReportWindow(string document)
        {
            if (string.IsNullOrWhiteSpace(document)) throw new ArgumentException("No HTML report is available.", "document");
            html = document;
            Title = "AI support — HTML Heatmap";
            Width = 1180;
            Height = 760;
            MinWidth = 620;
            MinHeight = 420;
            Owner = null;
            ShowInTaskbar = true;
            // The window opens without taking focus and has no owner window.
            ShowActivated = false;
            Topmost = false;
            browser = new WebBrowser { AllowDrop = false };
            browser.Navigating += OnNavigating;
            Content = browser;
            Loaded += OnLoaded;
            Closed += OnClosed;
        }

        private void OnLoaded(object sender, RoutedEventArgs args)
        {
            Loaded -= OnLoaded;
            // A window closed before Loaded fires has already released its browser.
            if (ResourcesReleased) return;
            try { browser.NavigateToString(html); }
            catch (Exception exception) { ReleaseBrowser(); Content = new TextBlock { Margin = new Thickness(24), TextWrapping = TextWrapping.Wrap, Text = "Could not start the HTML display. Close the window using the X in the upper-right corner.\n" + exception.Message }; }
        }

        private void OnNavigating(object sender, NavigatingCancelEventArgs args)
        {
            // Relative addresses and all absolute addresses other than about:blank are cancelled.
            if (args.Uri != null && (!args.Uri.IsAbsoluteUri || !string.Equals(args.Uri.AbsoluteUri, "about:blank", StringComparison.OrdinalIgnoreCase))) args.Cancel = true;
        }

        private void ReleaseBrowser()
        {
            WebBrowser item = browser;
            // The fields are cleared before disposal, so a second call finds nothing to release;
            // these two kinds of dispose exceptions are ignored.
            browser = null;
            html = null;
            Content = null;
            if (item != null)
            {
                item.Navigating -= OnNavigating;
                try { item.Dispose(); }
                catch (InvalidOperationException) { }
                catch (System.Runtime.InteropServices.COMException) { }
            }
        }

        private void OnClosed(object sender, EventArgs args)
        {
            Loaded -= OnLoaded;
            Closed -= OnClosed;
            ReleaseBrowser();
            ResourcesReleased = true;
        }
    }
}
