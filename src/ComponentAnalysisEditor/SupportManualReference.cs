/*
 * Turns the configured HTML manual into plain text and returns it in a snapshot with the file name
 * and a hash of the text. Load strips comments, scripts, styles and noscript blocks. It then joins
 * the plain text of each <section> with blank lines, or converts the whole page when there are no
 * sections or all of them are empty. PlainText does the tag-to-text conversion.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace ComponentAnalysisEditor
{
    // Reads the HTML manual as plain text, one block per <section>, to share it with the API.
    internal sealed class SupportManualReference
    {
        private readonly Func<string> manualPath;
        private readonly Func<string, string> readHtml;

        /// <summary>
        /// readHtml can be replaced to supply the HTML some other way; the default reads the file
        /// as UTF-8.
        /// </summary>
        internal SupportManualReference(Func<string> manualPath, Func<string, string> readHtml = null)
        {
            this.manualPath = manualPath ?? throw new ArgumentNullException(nameof(manualPath));
            this.readHtml = readHtml ?? (path => File.ReadAllText(path, Encoding.UTF8));
        }

        internal SupportManualSnapshot Load(CancellationToken token)
        {
            string path = manualPath();
            // The path is read through the delegate on every call, so a changed setting applies to
            // the next Load.
            if (String.IsNullOrWhiteSpace(path)) throw new InvalidOperationException("No HTML manual is set.");
            if (!File.Exists(path)) throw new FileNotFoundException("The HTML manual was not found: " + Path.GetFileName(path));
            // Lazy, case-insensitive, single-line matching removes each block up to its first
            // closing tag.
            string html = Regex.Replace(readHtml(path) ?? "", @"(?is)<!--.*?-->|<script\b[^>]*>.*?</script>|<style\b[^>]*>.*?</style>|<noscript\b[^>]*>.*?</noscript>", " ");
            // Cancellation is checked once, after reading and cleanup and before section parsing.
            token.ThrowIfCancellationRequested();
            var text = new StringBuilder();
            foreach (Match section in Regex.Matches(html, @"(?is)<section\b[^>]*>(?<content>.*?)</section>"))
            {
                string block = PlainText(section.Groups["content"].Value);
                if (block.Length > 0) text.Append(block).Append("\n\n");
            }
            // No sections, or only empty ones, falls back to the whole cleaned page.
            if (text.Length == 0) text.Append(PlainText(html));
            string result = text.ToString().Trim();
            if (result.Length == 0) throw new InvalidOperationException("The HTML manual contains no text.");
            return new SupportManualSnapshot(result, Path.GetFileName(path), SupportLocalCache.Hash(result));
        }

        private static string PlainText(string html)
        {
            // Line breaks and the ends of block elements become newlines before all other tags
            // become spaces, so paragraph structure survives.
            string text = Regex.Replace(html, @"(?is)<br\s*/?>|</(?:p|div|li|tr|h[1-6]|article|dt|dd)>", "\n");
            text = WebUtility.HtmlDecode(Regex.Replace(text, @"(?is)<[^>]+>", " ")).Replace('\u00A0', ' ');
            // Runs of spaces and tabs collapse to one space. A newline plus any following
            // whitespace collapses to a single newline, so "a \n\n  b" becomes "a\nb".
            return Regex.Replace(Regex.Replace(text, @"[ \t\r\f\v]+", " "), @" ?\n[\s]*", "\n").Trim();
        }
    }
}
