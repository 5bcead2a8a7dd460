/*
 * Keeps a key-to-text table loaded from lib/Assistant.txt and turns message keys into guidance
 * that goes to up to three outlets: a side window, one automation callback and any number of
 * subscriber callbacks. Screens call ShowMessage or ShowMessageOrDefault, which resolve a
 * template, fill its placeholders and pass the text to ShowText on the UI thread. Separately, a
 * local HTML manual named in settings is split into per-section entries and cached, then scored
 * against a query. The results come back as plain text (SearchManual, SearchSupportGuidance) or as
 * a styled HTML page (SearchManualHtml). Start must succeed before the window appears, while
 * subscribers and the automation sink receive text without it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;

namespace ComponentAnalysisEditor
{
    /// <summary>
    /// Small app-wide controller for the automatic Copilot side window. Individual
    /// screens only call ShowMessage with a stable message key; this class owns the
    /// actual window and the advisor file/settings lookup.
    /// </summary>
    internal static class CopilotService
    {
        /// <summary>
        /// Advice templates keyed case-insensitively, so "Save_Done" and "save_done" share one
        /// entry; read and written only under MessageCacheLock.
        /// </summary>
        private static readonly Dictionary<string, string> Messages =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards SupportGuidanceSubscribers, which subscription Dispose, IsGuidanceActive and
        /// ShowText all reach from possibly different threads.
        /// </summary>
        private static readonly object SupportGuidanceLock = new object();
        private static readonly List<SupportGuidanceSubscription> SupportGuidanceSubscribers =
            new List<SupportGuidanceSubscription>();

        /// <summary>
        /// Handle returned to subscribers; disposing it both silences the sink and removes the
        /// handle from the shared list.
        /// </summary>
        private sealed class SupportGuidanceSubscription : IDisposable
        {
            private Action<string> messageSink;

            public SupportGuidanceSubscription(Action<string> sink)
            {
                messageSink = sink;
            }

            public void Deliver(string message)
            {
                // Atomic read of the sink, so a concurrent Dispose yields either the old sink or
                // null, never a torn value.
                Action<string> sink = Interlocked.CompareExchange(ref messageSink, null, null);
                if (sink == null)
                {
                    return;
                }
                // A failing subscriber is swallowed so it cannot stop delivery to the remaining
                // subscribers or break ShowText.
                try
                {
                    sink(message);
                }
                catch
                {
                }
            }

            public void Dispose()
            {
                // Exchange makes Dispose idempotent: only the first call sees a non-null sink and
                // removes the entry; later calls return at once.
                if (Interlocked.Exchange(ref messageSink, null) == null)
                {
                    return;
                }
                lock (SupportGuidanceLock)
                {
                    SupportGuidanceSubscribers.Remove(this);
                }
            }
        }

        /// <summary>
        /// Single side window instance; null when not created, after Stop, or after the user closes
        /// it.
        /// </summary>
        private static CopilotWindow copilotWindow;
        /// <summary>
        /// Set only while Stop closes the window, so CopilotWindow_Closed skips raising Stopped a
        /// second time.
        /// </summary>
        private static bool stopping;
        private static Action<string> automationMessageSink;
        private static bool messagesLoaded;
        private static readonly object MessageCacheLock = new object();
        /// <summary>
        /// Path, last write time and length of the advice file at the last successful load;
        /// EnsureMessagesLoaded reparses when any of them differs.
        /// </summary>
        private static string cachedAdvicePath = "";
        private static DateTime cachedAdviceWriteTimeUtc = DateTime.MinValue;
        private static long cachedAdviceLength = -1;
        private static readonly object ManualSearchCacheLock = new object();
        /// <summary>
        /// Cache key for the parsed manual; entries are reused only while path and write time both
        /// match.
        /// </summary>
        private static string cachedManualPath = "";
        private static DateTime cachedManualWriteTimeUtc = DateTime.MinValue;
        private static List<ManualSearchEntry> cachedManualEntries =
            new List<ManualSearchEntry>();
        private sealed class ManualSearchResponse
        {
            /// <summary>
            /// Every property starts non-null, so the formatters can read Terms, Matches and the
            /// strings without null checks.
            /// </summary>
            public ManualSearchResponse()
            {
                Query = "";
                ManualPath = "";
                ErrorMessage = "";
                Terms = new string[0];
                Matches = new List<ManualSearchMatch>();
            }

            public string Query { get; set; }
            public string ManualPath { get; set; }
            public string ErrorMessage { get; set; }
            public string[] Terms { get; set; }
            public List<ManualSearchMatch> Matches { get; set; }
        }

        private sealed class ManualSearchMatch
        {
            public ManualSearchMatch(ManualSearchEntry entry, int score, int matchIndex)
            {
                Entry = entry;
                Score = score;
                MatchIndex = matchIndex;
            }

            public ManualSearchEntry Entry { get; private set; }
            public int Score { get; private set; }
            /// <summary>
            /// Character offset in Entry.Text where a snippet should centre, or -1 when neither the
            /// query nor any term occurs in the text.
            /// </summary>
            public int MatchIndex { get; private set; }
        }

        private sealed class ManualSearchEntry
        {
            public ManualSearchEntry(string title, string text)
            {
                Title = title;
                Text = text;
            }

            public string Title { get; private set; }
            public string Text { get; private set; }
        }

        public static bool IsRunning { get; private set; }
        public static bool IsGuidanceActive
        {
            get
            {
                lock (SupportGuidanceLock)
                {
                    // Guidance counts as active while the window is running or at least one
                    // subscriber is attached.
                    return IsRunning || SupportGuidanceSubscribers.Count > 0;
                }
            }
        }
        public static IDisposable SubscribeSupportGuidance(Action<string> messageSink)
        {
            if (messageSink == null)
            {
                throw new ArgumentNullException("messageSink");
            }
            SupportGuidanceSubscription subscription = new SupportGuidanceSubscription(messageSink);
            lock (SupportGuidanceLock)
            {
                SupportGuidanceSubscribers.Add(subscription);
            }
            return subscription;
        }
        public static event EventHandler Stopped;

        /// <summary>
        /// Holds only one sink; a later call replaces the previous one, and null removes it.
        /// </summary>
        public static void SetAutomationMessageSink(Action<string> messageSink)
        {
            automationMessageSink = messageSink;
        }

        public static string AdvicePath
        {
            get
            {
                // Resolved under the application base directory, so the advice file sits in a
                // "lib" folder beside the executable.
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lib", "Assistant.txt");
            }
        }

        public static bool Start(Window contextWindow)
        {
            // Start fails without side effects when Copilot is disabled in settings or the advice
            // file is absent.
            if (!AppConfig.GetCopilotEnabled() || !File.Exists(AdvicePath))
            {
                return false;
            }
            // Forces a reparse so edits made since the last lazy load are picked up each time the
            // assistant starts.
            if (!EnsureMessagesLoaded(true))
            {
                return false;
            }
            IsRunning = true;
            EnsureWindow(contextWindow);
            return true;
        }

        public static void Stop()
        {
            // Captured before clearing so Stopped fires only when the assistant was actually
            // running.
            bool wasRunning = IsRunning;
            IsRunning = false;
            stopping = true;
            try
            {
                if (copilotWindow != null)
                {
                    // The field is cleared before Close so that CopilotWindow_Closed, which runs
                    // during Close, sees no current window.
                    CopilotWindow close = copilotWindow;
                    copilotWindow = null;
                    close.Close();
                }
            }
            finally
            {
                stopping = false;
            }
            if (wasRunning && Stopped != null)
            {
                Stopped(null, EventArgs.Empty);
            }
        }

        public static void ShowMessage(string key, Window contextWindow,
            params string[] replacements)
        {
            // An empty fallback means an unknown key shows nothing, because ShowMessageOrDefault
            // returns on a blank template.
            ShowMessageOrDefault(key, "", contextWindow, replacements);
        }

        public static void ShowMessageOrDefault(string key, string fallback, Window contextWindow,
            params string[] replacements)
        {
            // Returns early when nothing can receive the text (no running window, no subscriber,
            // no automation sink) or the key is blank. && binds tighter than ||.
            if (!IsGuidanceActive && automationMessageSink == null || string.IsNullOrWhiteSpace(key))
            {
                return;
            }

            try
            {
                string template = GetMessage(key, fallback);
                if (string.IsNullOrWhiteSpace(template))
                {
                    return;
                }

                // The first argument is the text in the default language; the lambda lets the
                // window rebuild the same message in another language with the same replacements.
                ShowText(FormatMessage(template, replacements), contextWindow,
                    language => FormatMessage(GetMessage(key, fallback, language), replacements));
            }
            catch
            {
                // Advice failures must never interrupt the user's analysis work.
            }
        }

        public static void ShowSpreadsheetMessage(string key, Window contextWindow)
        {
            // Shows the keyed message with no replacements.
            ShowMessage(key, contextWindow);
        }

        public static string GetMessage(string key, string fallback)
        {
            // A null fallback becomes "", so callers always get a non-null string.
            string result = fallback ?? "";
            if (string.IsNullOrWhiteSpace(key))
            {
                return result;
            }
            // Lazy, non-forced load: the file is reread only when its path, write time or length
            // changed since the last load.
            EnsureMessagesLoaded(false);
            lock (MessageCacheLock)
            {
                string loaded;
                // A key present with a blank value also falls back, so an "x=" line in the file
                // cannot blank out a default.
                if (Messages.TryGetValue(key, out loaded) && !string.IsNullOrWhiteSpace(loaded))
                {
                    return loaded;
                }
            }
            return result;
        }

        public static string GetMessage(string key, string fallback, string language)
        {
            // Resolves the default text first and passes it, with the key and language, to
            // AssistantLocalization.GetTranslation.
            return AssistantLocalization.GetTranslation(key, GetMessage(key, fallback), language);
        }

        public static void ShowText(string message, Window contextWindow,
            Func<string, string> assistantMessage = null)
        {
            // Checked again inside the delegate, because with BeginInvoke the delegate can run
            // after Stop or after the last subscriber has gone.
            if (!IsGuidanceActive && automationMessageSink == null || string.IsNullOrWhiteSpace(message))
            {
                return;
            }
            Action show = delegate
            {
                if (!IsGuidanceActive && automationMessageSink == null)
                {
                    return;
                }
                // The window is shown only after a successful Start; the automation sink and
                // subscribers still receive text when it is not running.
                if (IsRunning)
                {
                    CopilotWindow window = EnsureWindow(contextWindow);
                    // Without a localizer, every language gets the same already-formatted message.
                    window.SetLocalizedMessage(assistantMessage ?? (language => message));
                    if (!window.IsVisible)
                    {
                        window.Show();
                    }
                    // Raises the window without taking focus, so typing in the user's current
                    // window is not interrupted.
                    window.BringToFrontWithoutActivation();
                }
                Action<string> automation = automationMessageSink;
                if (automation != null)
                {
                    automation(message);
                }
                SupportGuidanceSubscription[] subscribers;
                lock (SupportGuidanceLock)
                {
                    // The list is snapshotted under the lock and delivery happens outside it, so a
                    // sink may dispose its own subscription during delivery without deadlocking or
                    // changing the collection mid-loop.
                    subscribers = SupportGuidanceSubscribers.ToArray();
                }
                foreach (SupportGuidanceSubscription subscriber in subscribers)
                {
                    subscriber.Deliver(message);
                }
            };
            // Runs inline on the UI thread or when no WPF application exists; otherwise queues the
            // delegate on the dispatcher, so ShowText returns before delivery.
            if (Application.Current == null || Application.Current.Dispatcher.CheckAccess())
            {
                show();
            }
            else
            {
                Application.Current.Dispatcher.BeginInvoke(show);
            }
        }

        /// <summary>
        /// Search the bundled Assistant vocabulary and the configured local HTML manual for MCAT guidance.
        /// </summary>
        public static string SearchSupportGuidance(string query)
        {
            string searchText = NormalizeSupportSearchQuery(query);
            if (searchText.Length == 0)
            {
                return "";
            }

            // Candidate pool: one built-in "Save CSV" entry, the manual sections, then every
            // advice template.
            List<ManualSearchEntry> entries = new List<ManualSearchEntry>();
            // Marks manual entries so they are never re-scored with the alias query; the set uses
            // reference equality because ManualSearchEntry does not override Equals.
            HashSet<ManualSearchEntry> customManualEntries = new HashSet<ManualSearchEntry>();
            entries.Add(new ManualSearchEntry("Save CSV",
                "Run an analysis or summary in AI support, then review the lipid classes and internal-standard exclusions. " +
                "On the Class proportions tab, select Save results as CSV, or ask to save the current results as CSV and choose a destination. " +
                "Proportions are based on peak areas. If MCAT data have changed, regenerate the summary before saving."));

            string manualPath = AppConfig.GetCopilotManualPath();
            if (!string.IsNullOrWhiteSpace(manualPath) && File.Exists(manualPath))
            {
                try
                {
                    // Manual failures are swallowed here, unlike SearchManual, which reports them
                    // as text.
                    List<ManualSearchEntry> manualEntries = GetManualSearchEntries(manualPath);
                    entries.AddRange(manualEntries);
                    customManualEntries.UnionWith(manualEntries);
                }
                catch
                {
                    // Search still has the bundled Assistant vocabulary.
                }
            }

            EnsureMessagesLoaded(false);
            lock (MessageCacheLock)
            {
                // Each template becomes an entry titled by its key with underscores turned into
                // spaces. Escaped newlines are expanded, and lines still holding a {placeholder}
                // are dropped. Templates left with no text are excluded.
                entries.AddRange(Messages.Select(pair => new ManualSearchEntry(pair.Key.Replace('_', ' '),
                    string.Join(Environment.NewLine,
                        FormatMessage(pair.Value).Split(new[] { "\r\n", "\n", "\r" },
                            StringSplitOptions.RemoveEmptyEntries)
                            .Where(line => !Regex.IsMatch(line, @"\{[A-Za-z0-9_]+\}"))))).
                    Where(entry => !string.IsNullOrWhiteSpace(entry.Text)));
            }

            string[] terms = Regex.Split(searchText, @"\s+")
                .Where(term => term.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // Second form of the query in which known Japanese terms become English words, used
            // when the literal query fails on a built-in or template entry.
            string aliasText = NormalizeStandardGuidanceAliases(searchText);
            string[] aliasTerms = Regex.Split(aliasText, @"\s+")
                .Where(term => term.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            List<ManualSearchMatch> matches = entries
                .Select(entry =>
                {
                    int matchIndex;
                    int score = ScoreManualEntry(entry, searchText, terms, out matchIndex);
                    // The alias retry runs only for a failed non-manual entry and only when
                    // aliasing changed the query. Its score replaces the -1 and can itself be -1.
                    if (score < 0 && !customManualEntries.Contains(entry) && aliasText != searchText)
                    {
                        score = ScoreManualEntry(entry, aliasText, aliasTerms, out matchIndex);
                    }
                    return new ManualSearchMatch(entry, score, matchIndex);
                })
                .Where(match => match.Score >= 0)
                .OrderByDescending(match => match.Score)
                .ThenBy(match => match.Entry.Title, StringComparer.CurrentCultureIgnoreCase)
                .Take(5)
                .ToList();
            if (matches.Count == 0)
            {
                return "";
            }

            // Output is a header echoing the normalized query, then per match a title line, a
            // snippet line and a blank line; TrimEnd removes the final blank.
            StringBuilder response = new StringBuilder("MCAT guidance: ").AppendLine(searchText);
            foreach (ManualSearchMatch match in matches)
            {
                response.AppendLine(match.Entry.Title);
                // The snippet is anchored with the literal query and terms even when the match
                // came from the alias pass. In that case MatchIndex from the alias scoring usually
                // supplies the anchor.
                response.AppendLine(CreateManualSnippet(match.Entry.Text, searchText, terms,
                    match.MatchIndex));
                response.AppendLine();
            }
            return response.ToString().TrimEnd();
        }

        private static string NormalizeSupportSearchQuery(string query)
        {
            string result = (query ?? "").Trim();
            // Input is capped at 200 characters before any regex work.
            if (result.Length > 200)
            {
                result = result.Substring(0, 200);
            }
            // Japanese screen names are mapped to the English names used in titles and templates;
            // peak-related phrases are reduced to the bare peak term.
            result = Regex.Replace(result, "アライメント", "Alignment");
            result = Regex.Replace(result, "レポート(?:シート)?", "Report Sheet");
            result = Regex.Replace(result, "エディットシート|編集シート", "Edit Sheet");
            result = Regex.Replace(result, "検量線", "Calibration Curve");
            result = Regex.Replace(result, "ピーク(?:の)?(?:範囲|選択|選び方)", "ピーク");
            // Japanese request phrasing such as "tell me about" or "how to" is replaced by spaces
            // so that only the topic words remain.
            result = Regex.Replace(result,
                @"(?:について)?(?:教えてください|教えて|説明してください|説明して)|(?:の)?(?:使い方|操作方法|指定方法|保存方法|設定方法|手順|やり方)|を(?:指定|保存|設定)する方法|について|とは[？?]?$",
                " ");
            result = result.Trim(' ', '\t', '\r', '\n', '。', '？', '?', '「', '」', '"');
            // Trailing quotes, punctuation and a final particle are stripped, so a question
            // collapses to its subject noun.
            return Regex.Replace(result, @"(?:を|は|が)\s*$", "").Trim();
        }

        private static string NormalizeStandardGuidanceAliases(string query)
        {
            string result = query;
            foreach (string[] alias in new[] {
                new[] { "保存", "save" },
                new[] { "ピーク", "peak" },
                new[] { "面積", "area" },
                new[] { "濃度", "concentration" },
                new[] { "保持時間", "retention time" },
                new[] { "化合物", "compound" },
                new[] { "サンプル|試料", "sample" },
                new[] { "読み込み|読込", "load" },
                new[] { "書き出し|出力", "export" },
                new[] { "設定", "setting" },
                new[] { "分類", "class" },
                new[] { "割合", "proportion" },
                new[] { "集計", "summary" },
                new[] { "除外", "exclu" },
                new[] { "統計", "statistic" },
                new[] { "主成分", "PCA" },
                new[] { "ヒートマップ", "heatmap" },
                new[] { "音声", "voice" },
                new[] { "メモリ", "memory" },
                new[] { "クロマトグラム", "chromatogram" }
            })
            {
                // Each Japanese pattern is treated as a regex and replaced by its English word
                // padded with spaces, so adjacent terms split into separate search terms. "exclu"
                // is a stem that matches both "exclude" and "exclusion".
                result = Regex.Replace(result, alias[0], " " + alias[1] + " ");
            }
            // Collapses the padding spaces to single spaces so that Regex.Split yields no empty
            // terms.
            return Regex.Replace(result, @"\s+", " ").Trim();
        }

        public static string SearchManual(string query)
        {
            ManualSearchResponse response = CreateManualSearchResponse(query);
            // Every failure case, including "no match", arrives as ErrorMessage and is returned as
            // the whole result.
            if (!string.IsNullOrWhiteSpace(response.ErrorMessage))
            {
                return response.ErrorMessage;
            }

            StringBuilder result = new StringBuilder();
            result.Append("Manual search: \"").Append(response.Query).AppendLine("\"");
            for (int i = 0; i < response.Matches.Count; i++)
            {
                ManualSearchMatch match = response.Matches[i];
                // Numbered from 1, with the snippet indented three spaces under its title.
                result.Append(i + 1).Append(". ").AppendLine(match.Entry.Title);
                result.Append("   ").AppendLine(CreateManualSnippet(match.Entry.Text, response.Query,
                    response.Terms, match.MatchIndex));
            }
            return result.ToString().TrimEnd();
        }

        public static string SearchManualHtml(string query, string language = "en")
        {
            // Always returns a complete page; errors are rendered inside it instead of returned
            // bare.
            ManualSearchResponse response = CreateManualSearchResponse(query, language);
            StringBuilder result = new StringBuilder();
            result.AppendLine("<!doctype html>");
            result.AppendLine("<html><head><meta charset=\"utf-8\">");
            result.AppendLine("<meta http-equiv=\"X-UA-Compatible\" content=\"IE=edge\">");
            result.AppendLine("<style>");
            result.AppendLine("html,body{margin:0;padding:0;background:#f4f6f8;color:#1f2a33;font-family:'Segoe UI',Meiryo,sans-serif;font-size:14px;line-height:1.65;}");
            result.AppendLine("header{padding:22px 28px 18px;background:#fff;border-bottom:1px solid #d4dae0;}");
            result.AppendLine("header .eyebrow{color:#12766f;font-size:11px;font-weight:700;text-transform:uppercase;}");
            result.AppendLine("h1{margin:4px 0 2px;font-size:23px;font-weight:600;} header p{margin:0;color:#5c6872;}");
            result.AppendLine("main{padding:20px 28px 30px;max-width:900px;margin:0 auto;}");
            result.AppendLine("article{margin:0 0 12px;padding:16px 18px;background:#fff;border:1px solid #d8dee4;border-left:4px solid #12766f;}");
            result.AppendLine("article .number{color:#66737e;font-size:11px;font-weight:700;} h2{margin:2px 0 7px;font-size:17px;font-weight:600;} article p{margin:0;color:#34424d;}");
            result.AppendLine("mark{padding:0 2px;background:#ffe08a;color:#17202a;} .empty{padding:24px;background:#fff;border:1px solid #d8dee4;}");
            result.AppendLine("footer{padding:0 28px 22px;color:#6b7680;font-size:11px;}");
            result.AppendLine("</style></head><body>");
            result.Append("<header><div class=\"eyebrow\">Assistant Manual</div><h1>")
                .Append(AssistantLocalization.Text(language, "Manual search","マニュアル検索")).AppendLine("</h1>");
            if (!string.IsNullOrWhiteSpace(response.ErrorMessage))
            {
                // The query and error text are HTML-encoded because they can carry user input and
                // exception messages.
                result.Append("<p>").Append(WebUtility.HtmlEncode(response.Query)).AppendLine("</p></header>");
                result.Append("<main><div class=\"empty\">").Append(WebUtility.HtmlEncode(response.ErrorMessage)).AppendLine("</div></main>");
            }
            else
            {
                result.Append("<p>")
                    .Append(AssistantLocalization.Text(language, "Results for ","検索結果: "))
                    .Append("<strong>").Append(WebUtility.HtmlEncode(response.Query))
                    .Append("</strong> &middot; ").Append(response.Matches.Count)
                    .Append(AssistantLocalization.Text(language," matching sections"," 件")).AppendLine("</p></header><main>");
                for (int i = 0; i < response.Matches.Count; i++)
                {
                    ManualSearchMatch match = response.Matches[i];
                    string snippet = CreateManualSnippet(match.Entry.Text, response.Query, response.Terms, match.MatchIndex);
                    result.Append("<article><div class=\"number\">")
                        .Append(AssistantLocalization.Text(language,"RESULT ","結果 "))
                        .Append(i + 1).Append("</div><h2>")
                        .Append(HtmlEncodeWithHighlights(match.Entry.Title, response.Terms))
                        .Append("</h2><p>")
                        .Append(HtmlEncodeWithHighlights(snippet, response.Terms)).AppendLine("</p></article>");
                }
                result.AppendLine("</main>");
                result.Append("<footer>")
                    .Append(AssistantLocalization.Text(language,"Source: ","参照元: "))
                    .Append(WebUtility.HtmlEncode(Path.GetFileName(response.ManualPath))).AppendLine("</footer>");
            }
            result.AppendLine("</body></html>");
            return result.ToString();
        }

        private static ManualSearchResponse CreateManualSearchResponse(string query, string language = "en")
        {
            // Unlike SearchSupportGuidance, the query here is only trimmed: no length cap,
            // Japanese normalization or alias retry.
            ManualSearchResponse response = new ManualSearchResponse { Query = (query ?? "").Trim() };
            if (response.Query.Length == 0)
            {
                response.ErrorMessage = AssistantLocalization.Text(language, "Enter a word or phrase to search the manual.", "マニュアルを検索する語句を入力してください。");
                return response;
            }
            response.ManualPath = AppConfig.GetCopilotManualPath();
            if (string.IsNullOrWhiteSpace(response.ManualPath) || !File.Exists(response.ManualPath))
            {
                response.ErrorMessage = AssistantLocalization.Text(language, "The HTML manual was not found. Set 'HTML manual' in Setting.", "HTMLマニュアルが見つかりません。SettingのHTML manualを設定してください。");
                return response;
            }

            List<ManualSearchEntry> entries;
            try
            {
                entries = GetManualSearchEntries(response.ManualPath);
            }
            catch (Exception ex)
            {
                // The exception message is appended to the localized prefix so the reason a read
                // failed is visible.
                response.ErrorMessage = AssistantLocalization.Text(language, "Could not read the HTML manual: ", "HTMLマニュアルを読み込めませんでした: ") + ex.Message;
                return response;
            }

            // Terms are the query's whitespace-separated words, deduplicated case-insensitively;
            // all must appear in an entry for it to match.
            response.Terms = Regex.Split(response.Query, @"\s+")
                .Where(term => !string.IsNullOrWhiteSpace(term))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            response.Matches = entries
                .Select(entry =>
                {
                    int matchIndex;
                    int score = ScoreManualEntry(entry, response.Query, response.Terms, out matchIndex);
                    return new ManualSearchMatch(entry, score, matchIndex);
                })
                .Where(match => match.Score >= 0)
                .OrderByDescending(match => match.Score)
                .ThenBy(match => match.Entry.Title, StringComparer.CurrentCultureIgnoreCase)
                .Take(5)
                .ToList();
            if (response.Matches.Count == 0)
            {
                // Zero matches becomes an error, so callers never format an empty result list.
                response.ErrorMessage = AssistantLocalization.Text(language, "No matching section was found in " + Path.GetFileName(response.ManualPath) + ".", Path.GetFileName(response.ManualPath) + " に該当する項目が見つかりませんでした。");
            }
            return response;
        }

        private static string HtmlEncodeWithHighlights(string text, string[] terms)
        {
            text = text ?? "";
            // Longest terms first, so the alternation prefers "peak area" over "peak" when both
            // could start at the same position.
            string[] activeTerms = (terms ?? new string[0])
                .Where(term => !string.IsNullOrWhiteSpace(term))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(term => term.Length)
                .ToArray();
            if (activeTerms.Length == 0)
            {
                return WebUtility.HtmlEncode(text);
            }
            string pattern = string.Join("|", activeTerms.Select(Regex.Escape));
            // Matches are non-overlapping and left to right. The text between matches is encoded
            // as-is and each match is wrapped in <mark>; position tracks the end of the previous
            // match.
            MatchCollection matches = Regex.Matches(text, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            StringBuilder result = new StringBuilder();
            int position = 0;
            foreach (Match match in matches)
            {
                result.Append(WebUtility.HtmlEncode(text.Substring(position, match.Index - position)));
                result.Append("<mark>").Append(WebUtility.HtmlEncode(match.Value)).Append("</mark>");
                position = match.Index + match.Length;
            }
            result.Append(WebUtility.HtmlEncode(text.Substring(position)));
            return result.ToString();
        }

        private static CopilotWindow EnsureWindow(Window contextWindow)
        {
            // Returns the existing window when there is one, so repeated messages reuse a single
            // window and keep its position.
            if (copilotWindow != null)
            {
                return copilotWindow;
            }

            CopilotWindow window = new CopilotWindow();
            window.SetMemoryPanelVisible(false);
            Window owner = Application.Current == null ? null : Application.Current.MainWindow;
            // The main window becomes the owner only when it is loaded and is not the new window
            // itself; an Owner assignment that throws leaves the window unowned.
            if (owner != null && owner != window && owner.IsLoaded)
            {
                try
                {
                    window.Owner = owner;
                }
                catch
                {
                }
            }
            // The handler lets a user-initiated close clear the field and stop the assistant.
            window.Closed += CopilotWindow_Closed;
            // Placed beside the calling window if it is visible, otherwise beside the main window,
            // which may be null.
            window.PlaceNear(contextWindow != null && contextWindow.IsVisible ? contextWindow : owner);
            copilotWindow = window;
            return window;
        }

        private static List<ManualSearchEntry> GetManualSearchEntries(string manualPath)
        {
            string path = Path.GetFullPath(manualPath);
            DateTime writeTimeUtc = File.GetLastWriteTimeUtc(path);
            lock (ManualSearchCacheLock)
            {
                // A cached empty list is never reused, so a manual that produced no entries is
                // reparsed on every call.
                if (string.Equals(cachedManualPath, path, StringComparison.OrdinalIgnoreCase) &&
                    cachedManualWriteTimeUtc == writeTimeUtc &&
                    cachedManualEntries.Count > 0)
                {
                    return cachedManualEntries;
                }
            }

            string html;
            // Reads as UTF-8 but lets a byte order mark choose another encoding.
            using (StreamReader reader = new StreamReader(path, Encoding.UTF8, true))
            {
                html = reader.ReadToEnd();
            }
            // Parsing runs outside the lock; two concurrent misses may both parse, and the last
            // one to finish is cached.
            List<ManualSearchEntry> entries = ParseManualSearchEntries(html);
            lock (ManualSearchCacheLock)
            {
                cachedManualPath = path;
                cachedManualWriteTimeUtc = writeTimeUtc;
                cachedManualEntries = entries;
                // Returns the cached list itself, so callers must copy before modifying it, as
                // SearchSupportGuidance does with AddRange.
                return cachedManualEntries;
            }
        }

        private static List<ManualSearchEntry> ParseManualSearchEntries(string html)
        {
            // Comments, scripts, styles and noscript blocks are blanked first so their content is
            // neither searched nor mistaken for sections.
            string safeHtml = Regex.Replace(html ?? "",
                @"(?is)<!--.*?-->|<script\b[^>]*>.*?</script>|<style\b[^>]*>.*?</style>|<noscript\b[^>]*>.*?</noscript>",
                " ");
            // The lazy match ends each section at the first following </section>, so nested
            // sections are not split separately.
            MatchCollection sections = Regex.Matches(safeHtml,
                @"(?is)<section\b[^>]*>(?<content>.*?)</section>");
            List<ManualSearchEntry> entries = new List<ManualSearchEntry>();
            foreach (Match section in sections)
            {
                string content = section.Groups["content"].Value;
                Match heading = Regex.Match(content, @"(?is)<h[1-6]\b[^>]*>(?<title>.*?)</h[1-6]>");
                // The first h1–h6 in the section supplies the title; a section without a heading
                // is titled "Manual".
                string title = heading.Success ? HtmlToPlainText(heading.Groups["title"].Value) : "Manual";
                string text = HtmlToPlainText(content);
                // The heading text also opens the section's plain text, so it is removed to keep
                // it out of the snippet.
                if (text.StartsWith(title, StringComparison.OrdinalIgnoreCase))
                {
                    text = text.Substring(title.Length).Trim();
                }
                if (title.Length > 0 && text.Length > 0)
                {
                    entries.Add(new ManualSearchEntry(title, text));
                }
            }
            // Fallback for a manual without sections: the whole page becomes one entry titled by
            // its <title>.
            if (entries.Count == 0)
            {
                Match title = Regex.Match(safeHtml, @"(?is)<title\b[^>]*>(?<title>.*?)</title>");
                string pageTitle = title.Success ? HtmlToPlainText(title.Groups["title"].Value) : "Manual";
                string text = HtmlToPlainText(safeHtml);
                if (text.Length > 0)
                {
                    entries.Add(new ManualSearchEntry(pageTitle, text));
                }
            }
            return entries;
        }

        private static string HtmlToPlainText(string html)
        {
            // Closing block tags and <br> become newlines before the other tags become spaces, so
            // words in adjacent blocks do not run together.
            string text = Regex.Replace(html ?? "", @"(?is)<br\s*/?>|</(?:p|div|li|tr|h[1-6]|article|dt|dd)>", "\n");
            text = Regex.Replace(text, @"(?is)<[^>]+>", " ");
            text = WebUtility.HtmlDecode(text).Replace('\u00A0', ' ');
            // All whitespace, including the newlines just inserted, collapses to single spaces,
            // giving one searchable line.
            return Regex.Replace(text, @"\s+", " ").Trim();
        }

        private static int ScoreManualEntry(ManualSearchEntry entry, string query,
            string[] terms, out int matchIndex)
        {
            string fullText = entry.Title + " " + entry.Text;
            // A whole-query hit adds 10000, so phrase matches outrank any term-only match.
            // Example: terms "peak" and "area", phrase found, "peak" in the title, "peak" 3 times
            // and "area" once in the text: 10000 + 1000 + 30 + 10 = 11040.
            int score = fullText.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 ? 10000 : 0;
            matchIndex = entry.Text.IndexOf(query, StringComparison.OrdinalIgnoreCase);
            foreach (string term in terms)
            {
                if (fullText.IndexOf(term, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    // Every term is required; one missing term rejects the entry with -1.
                    return -1;
                }
                if (entry.Title.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    score += 1000;
                }
                // Occurrences are capped at 20 per term, adding at most 200, so a long section
                // cannot outweigh a title hit.
                score += Math.Min(CountOccurrences(fullText, term), 20) * 10;
                if (matchIndex < 0)
                {
                    // Falls back to the first term found in Text when the whole query does not
                    // appear there.
                    matchIndex = entry.Text.IndexOf(term, StringComparison.OrdinalIgnoreCase);
                }
            }
            return score;
        }

        private static int CountOccurrences(string text, string term)
        {
            int count = 0;
            // Counts non-overlapping hits by jumping past each match; Max(1, ...) keeps the loop
            // advancing for an empty term. Example: "aaaa" with "aa" finds 0 and 2, giving 2.
            for (int index = 0; index < text.Length; index += Math.Max(1, term.Length))
            {
                index = text.IndexOf(term, index, StringComparison.OrdinalIgnoreCase);
                if (index < 0)
                {
                    break;
                }
                count++;
            }
            return count;
        }

        private static string CreateManualSnippet(string text, string query, string[] terms,
            int matchIndex)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return "";
            }
            int anchor = matchIndex;
            if (anchor < 0)
            {
                anchor = text.IndexOf(query, StringComparison.OrdinalIgnoreCase);
            }
            if (anchor < 0 && terms.Length > 0)
            {
                anchor = text.IndexOf(terms[0], StringComparison.OrdinalIgnoreCase);
            }
            if (anchor < 0)
            {
                anchor = 0;
            }
            // Window of up to 235 characters starting 55 before the anchor. Example: anchor 100 in
            // a 500-character text gives start 45 and end 280, so ellipses are added on both
            // sides.
            int start = Math.Max(0, anchor - 55);
            int length = Math.Min(text.Length - start, 235);
            string snippet = text.Substring(start, length).Trim();
            if (start > 0)
            {
                snippet = "..." + snippet;
            }
            if (start + length < text.Length)
            {
                snippet += "...";
            }
            return snippet;
        }

        private static void CopilotWindow_Closed(object sender, EventArgs e)
        {
            // Clears the field only when it still refers to the closing window; Stop has already
            // cleared it.
            if (copilotWindow == sender)
            {
                copilotWindow = null;
            }
            // During Stop, Stop itself raises Stopped, so this handler returns to avoid a second
            // event.
            if (stopping)
            {
                return;
            }

            bool wasRunning = IsRunning;
            IsRunning = false;
            if (wasRunning && Stopped != null)
            {
                Stopped(null, EventArgs.Empty);
            }
        }

        private static bool EnsureMessagesLoaded(bool force)
        {
            lock (MessageCacheLock)
            {
                try
                {
                    string path = AdvicePath;
                    FileInfo info = new FileInfo(path);
                    if (!info.Exists)
                    {
                        // A missing file keeps whatever was loaded before and reports that earlier
                        // state.
                        return messagesLoaded;
                    }
                    info.Refresh();
                    DateTime writeTimeUtc = info.LastWriteTimeUtc;
                    long length = info.Length;
                    // Skips rereading when not forced and path, write time and length all match
                    // the last load.
                    if (!force && messagesLoaded &&
                        string.Equals(cachedAdvicePath, path, StringComparison.OrdinalIgnoreCase) &&
                        cachedAdviceWriteTimeUtc == writeTimeUtc && cachedAdviceLength == length)
                    {
                        return true;
                    }

                    string text = File.ReadAllText(path, Encoding.UTF8);
                    Dictionary<string, string> loaded = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    string[] lines = text.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);
                    foreach (string rawLine in lines)
                    {
                        string line = rawLine.Trim();
                        // Blank lines and lines starting with '#' or ';' are ignored; the rest are
                        // key=value pairs.
                        if (line.Length == 0 || line.StartsWith("#") || line.StartsWith(";"))
                        {
                            continue;
                        }
                        int sep = line.IndexOf('=');
                        // Lines without '=' or starting with '=' have no key and are skipped; only
                        // the first '=' splits, so values may contain '='.
                        if (sep <= 0)
                        {
                            continue;
                        }
                        string key = line.Substring(0, sep).Trim();
                        string value = line.Substring(sep + 1).Trim();
                        if (key.Length > 0)
                        {
                            // A repeated key keeps the value from its last line.
                            loaded[key] = value;
                        }
                    }
                    // The live table is replaced only after the whole file has parsed, so a read
                    // failure leaves the previous messages in place.
                    Messages.Clear();
                    foreach (KeyValuePair<string, string> item in loaded)
                    {
                        Messages[item.Key] = item.Value;
                    }
                    cachedAdvicePath = path;
                    cachedAdviceWriteTimeUtc = writeTimeUtc;
                    cachedAdviceLength = length;
                    messagesLoaded = true;
                    return true;
                }
                catch
                {
                    // Any I/O or parse error reports the earlier load state instead of throwing.
                    return messagesLoaded;
                }
            }
        }

        public static string FormatMessage(string template, params string[] replacements)
        {
            string result = string.IsNullOrWhiteSpace(template) ? "" : template;
            if (replacements != null)
            {
                // Replacements come in name/value pairs; an unpaired final name is ignored.
                // Example: ("Saved {file}", "file", "a.csv") gives "Saved a.csv".
                for (int i = 0; i + 1 < replacements.Length; i += 2)
                {
                    string key = replacements[i];
                    if (string.IsNullOrEmpty(key))
                    {
                        continue;
                    }
                    result = result.Replace("{" + key + "}", replacements[i + 1] ?? "");
                }
            }
            // A literal backslash-n in the file becomes a real line break, which lets one-line
            // entries hold several lines.
            return result.Replace("\\n", Environment.NewLine);
        }
    }
}
