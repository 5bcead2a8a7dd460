/*
 * Shows chat, log and guidance text, keeps a bounded request history, reads answers aloud with
 * Windows or API speech, manages the saved API key and checks the API connection. Text that is
 * displayed, logged, spoken or stored in history goes through Redact first. guidanceRequestVersion
 * links guidance and speech: each new speech or stop increments it, so a manual search that
 * finishes later sees the change and drops its result. Vault and connection operations create a
 * CancellationTokenSource and call SetBusy(true) first. Their finally blocks call FinishOperation,
 * which clears the per-request state and then either closes the window or resumes queued
 * instructions.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Win32;
using System.Web.Script.Serialization;

namespace ComponentAnalysisEditor
{
    internal sealed partial class ChatGptAssistantWindow : Window
    {
        private static void AddRow(Grid grid, UIElement child, int row) { Grid.SetRow(child, row); grid.Children.Add(child); }
        /// <summary>
        /// Gives every button the same padding, plus a right and bottom margin so buttons in a
        /// panel do not touch.
        /// </summary>
        private static void AddButton(Panel panel, Button button) { button.Padding = new Thickness(10, 5, 10, 5); button.Margin = new Thickness(0, 0, 6, 2); panel.Children.Add(button); }
        private static DataGridTextColumn Column(string title, string path, bool readOnly, string format = null) { return new DataGridTextColumn { Header = title, Binding = new Binding(path) { StringFormat = format }, IsReadOnly = readOnly }; }
        /// <summary>
        /// Builds a two-column row: the label gets a fixed 245-pixel column and wraps inside it,
        /// and the control fills the remaining width.
        /// </summary>
        private static void AddField(Panel panel, string label, UIElement control)
        {
            Grid row = new Grid { Margin = new Thickness(0, 3, 0, 3) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(245) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            System.Windows.Controls.TextBlock text = new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
            row.Children.Add(text);
            Grid.SetColumn(control, 1); row.Children.Add(control); panel.Children.Add(row);
        }

        /// <summary>
        /// Both the English and the Japanese text go to ResponseText. No context text is passed, so
        /// the welcome is shown, and may be spoken, but never enters the history.
        /// </summary>
        private void AddWelcome()
        {
            AddChat("assistant", ResponseText(
                "Type an instruction and press Enter. You can queue text instructions while processing.\nExamples: 'Load folder1', 'Classify the compounds and show proportions', 'Show a time-series plot for PC 34:1'.\nOpen Automatic analysis to specify measurement data, XIC targets, an RT table and result files. Save input templates creates blank files to fill with your own compounds.\nDrag Excel tables, images or reference files into the chat, then type an instruction and press Send. Excel RT tables are read locally. Images and API reference files are shared for that request; pending clarification reuses them until you answer or cancel.\nClasses, proportions and plots appear in a separate summary window. Proportions are peak area ratios.",
                "指示を入力し、Enterで送信してください。処理中の指示は順番待ちにできます。\n例：『folder1を読み込んで』『化合物を分類し割合を表示して』『PC 34:1の時系列グラフを表示して』。\nAutomatic analysisで測定データ、XICの抽出対象、RT表、保存先を指定すると、自動解析を依頼できます。Save input templatesで空の入力表を作成できます。\nExcel、画像、参考資料をチャットへ添付し、指示を入力してSendを押してください。RT表はローカルで読み込みます。画像・API参考資料はその指示に送信され、確認質問中は回答または取り消しまで再利用します。\n分類・割合・グラフは別の集計画面に表示されます。割合はピーク面積比です。"));
        }
        /// <summary>
        /// Replaces the exact current API key and the protection password first. Then it masks any
        /// remaining "sk-" token with at least 8 more key characters. For example, "sk-abcdefgh" is
        /// masked, but "sk-abc" is too short. Null input becomes an empty string.
        /// </summary>
        private string Redact(string text)
        {
            string instance = text ?? string.Empty;
            if (!string.IsNullOrEmpty(key.Password)) instance = instance.Replace(key.Password, "[API key hidden]");
            if (!string.IsNullOrEmpty(protectionPassword.Password)) instance = instance.Replace(protectionPassword.Password, "[password hidden]");
            return Regex.Replace(instance, @"\bsk-[A-Za-z0-9_-]{8,}", "[API key hidden]");
        }

        /// <summary>
        /// Prepares text for the history: after redaction, the selected folder path becomes
        /// "folder1", and any other drive-letter or UNC path is masked. The folder must be replaced
        /// first, or the generic pattern would hide it as well. The pattern runs until a line
        /// break, quote, &lt;, &gt; or |, spaces included. For example, "open C:\data\run 1.raw
        /// now" becomes "open [local path hidden]".
        /// </summary>
        private string HistoryText(string text)
        {
            string instance = Redact(text);
            string selected = folder.Text.Trim();
            if (!string.IsNullOrWhiteSpace(selected)) instance = instance.Replace(selected, "folder1");
            return Regex.Replace(instance, @"[A-Za-z]:[\\/][^\r\n\""<>|]*|\\\\[^\r\n\""<>|]+", "[local path hidden]");
        }

        private void AddChat(string role, string text, string contextText = null, bool speak = true)
        {
            // Once the host is closing, nothing more is written to the chat or the history.
            if (hostClosing) return;
            string value = Redact(text);
            // One message is capped at 12000 characters. When the transcript passes 64000
            // characters, only its last 48000 are kept, so the box stays bounded.
            if (value.Length > 12000) value = value.Substring(0, 12000) + "…";
            chat.AppendText((role == "user" ? "You" : "Assistant") + Environment.NewLine + value + Environment.NewLine + Environment.NewLine);
            if (chat.Text.Length > 64000) chat.Text = chat.Text.Substring(chat.Text.Length - 48000);
            chat.ScrollToEnd();
            // Answers are not read aloud while the current request carries an image or reference
            // attachment.
            if (role == "assistant" && IsLoaded && speak && !activeComposerRequest.Any(item => item.Image != null || item.Reference != null))
            {
                SpeakAnswer(value);
            }
            // Only callers that pass contextText add to the history, so the history text can
            // differ from what is displayed.
            if (contextText == null) return;
            AddHistory(role, contextText);
        }

        /// <summary>
        /// Drops the oldest entries until at most 12 remain and their combined text is at most
        /// 24000 characters. A single entry is kept even if it alone is longer.
        /// </summary>
        private void AddHistory(string role, string contextText)
        {
            history.Add(new AssistantChatMessage { Role = role, Text = HistoryText(contextText) });
            while (history.Count > 12 || (history.Count > 1 && history.Sum(x => x.Text.Length) > 24000)) history.RemoveAt(0);
        }

        /// <summary>
        /// Each entry is capped at 8000 characters. Once the log passes 24000 characters, it is cut
        /// back to its last 18000.
        /// </summary>
        private void AddLog(string text)
        {
            if (hostClosing) return;
            string value = Redact(text); if (value.Length > 8000) value = value.Substring(0, 8000) + "…";
            log.AppendText(value + Environment.NewLine);
            if (log.Text.Length > 24000) log.Text = log.Text.Substring(log.Text.Length - 18000);
            log.ScrollToEnd();
        }

        private void AttachGuidance()
        {
            // The flag is set before the host check, so this runs only once, even when no host is
            // present.
            if (guidanceAttached || hostClosing) return;
            guidanceAttached = true;
            if (host == null) return;
            try
            {
                // The subscription is stored so DisposeSpeechAndGuidance can end it later. The
                // host's current advice is then shown and, by default, spoken.
                guidanceSubscription = host.SubscribeSupportGuidance(QueueGuidance);
                ShowGuidance(host.GetSupportAdvice());
                if (!UsesApiSpeech && speech != null && !speech.Available) AddLog("Speech is unavailable: " + speech.UnavailableReason);
            }
            catch (Exception exception) { AddLog("Could not start guidance: " + exception.Message); }
        }

        private void QueueGuidance(string text)
        {
            // Host notifications can arrive on another thread, so the call is re-posted to the UI
            // thread unless the dispatcher is shutting down.
            if (!Dispatcher.CheckAccess())
            {
                if (!Dispatcher.HasShutdownStarted)
                    Dispatcher.BeginInvoke(new Action(() => QueueGuidance(text)));
                return;
            }
            if (hostClosing || speechDisposed || string.IsNullOrWhiteSpace(text)) return;
            string chosen = Redact(text).Trim();
            // lastGuidance is also set by ShowGuidance, so repeated identical text, including a
            // manual search result, is ignored by ordinal comparison.
            if (string.Equals(lastGuidance, chosen, StringComparison.Ordinal)) return;
            lastGuidance = chosen;
            ShowGuidance(chosen, false);
            // Guidance is always displayed without speaking. Any earlier pending text is
            // discarded, and the timer is armed with the new text only when nothing is running and
            // Read aloud is checked.
            guidanceTimer.Stop();
            pendingGuidance = null;
            if (busy || manualSearchBusy || cancellation != null || readAloud.IsChecked != true) return;
            pendingGuidance = chosen;
            guidanceTimer.Start();
        }

        private void ShowGuidance(string text, bool speak = true)
        {
            if (hostClosing || string.IsNullOrWhiteSpace(text)) return;
            string display = Redact(text).Trim();
            lastGuidance = display;
            // The display is capped at 24000 characters, with a pointer to the manual appended.
            guidance.Text = display.Length <= 24000 ? display : display.Substring(0, 24000) + "\n…See the manual for more details.";
            guidance.ScrollToHome();
            if (speak) SpeakAnswer(display);
        }

        /// <summary>
        /// Records guidanceRequestVersion before the search and compares it afterwards. Any
        /// SpeakAnswer or StopSpeaking during the search increments the counter, and the stale
        /// result is then dropped.
        /// </summary>
        private async Task SearchGuidanceAsync()
        {
            if (busy || manualSearchBusy || hostClosing || guideSearch == null) return;
            string requested = guideQuery.Text.Trim();
            if (string.IsNullOrWhiteSpace(requested)) { ShowGuidance("Enter the operation you want to look up, such as how to use AI Pick."); return; }
            if (ContainsSecret(requested)) { guideQuery.Clear(); AddLog("Search stopped because the query contains your API key or password."); return; }
            StopSpeaking();
            int searchVersion = guidanceRequestVersion;
            manualSearchBusy = true; UpdateControls();
            try
            {
                // The search delegate runs on a thread-pool thread, so a slow manual lookup does
                // not block the window.
                string found = await Task.Run(() => guideSearch(requested));
                if (hostClosing || searchVersion != guidanceRequestVersion) return;
                // An empty result becomes a hint about how to search. The result is spoken only
                // when no other operation is busy.
                ShowGuidance(string.IsNullOrWhiteSpace(found) ? "No matching instructions were found. Search using a button or feature name." : found,
                    searchVersion == guidanceRequestVersion && !busy);
                tabs.SelectedItem = guidanceTab;
            }
            catch (Exception exception) { AddLog("Could not search the manual: " + exception.Message); }
            finally { manualSearchBusy = false; UpdateControls(); }
        }

        /// <summary>
        /// Incrementing the version cancels any manual search in flight and any pending timer
        /// guidance before this answer takes over.
        /// </summary>
        private void SpeakAnswer(string text)
        {
            guidanceRequestVersion++;
            guidanceTimer.Stop(); pendingGuidance = null;
            if (hostClosing || speechDisposed || string.IsNullOrWhiteSpace(text)) return;
            string spoken = Redact(text).Trim();
            // Speech is capped at 1900 characters, with a note pointing to the screen for the
            // rest.
            if (spoken.Length > 1900) spoken = spoken.Substring(0, 1900) + ". See the on-screen guidance for the rest.";
            // lastSpeech is stored even when the text is not spoken below, so Replay can still use
            // it.
            lastSpeech = spoken; UpdateControls();
            // Nothing is spoken while Read aloud is off, while instructions are queued, or after
            // cancellation has been requested. API speech also needs a key.
            if (readAloud.IsChecked != true || QueuedInstructionCount > 0 || (cancellation != null && cancellation.IsCancellationRequested)) return;
            if (UsesApiSpeech && string.IsNullOrWhiteSpace(key.Password)) return;
            StartSelectedSpeech(spoken);
        }

        /// <summary>
        /// Index 1 of the provider list selects API speech. Any other index uses the local speech
        /// object.
        /// </summary>
        private bool UsesApiSpeech { get { return speechProvider.SelectedIndex == 1; } }

        /// <summary>
        /// API speech needs a factory and a trimmed key that starts with "sk-", is at least 20
        /// characters long and has no whitespace. The personality text must also not contain a
        /// secret, because it is sent as the voice style.
        /// </summary>
        private bool ApiSpeechConfigured
        {
            get
            {
                string password = key.Password.Trim();
                return apiSpeechFactory != null && password.StartsWith("sk-", StringComparison.Ordinal) &&
                    password.Length >= 20 && !password.Any(char.IsWhiteSpace) && !ContainsSecret(speechPersonality.Text);
            }
        }

        /// <summary>
        /// Returns the local speech object, or null when API speech is selected but not configured.
        /// Otherwise it creates the API speech instance once and reuses it. That cached instance
        /// keeps the key and personality it was built with until ResetApiSpeech discards it.
        /// </summary>
        private IAssistantSpeech GetSelectedSpeech()
        {
            if (!UsesApiSpeech) return speech;
            if (!ApiSpeechConfigured) return null;
            if (apiSpeech == null)
            {
                IAssistantSpeech created = apiSpeechFactory(key.Password.Trim(), ApiAssistantSpeech.NormalizePersonality(speechPersonality.Text));
                apiSpeech = created;
                if (created != null)
                {
                    // The handlers are kept in fields so ResetApiSpeech can detach exactly these
                    // delegates.
                    apiSpeechErrorHandler = message => OnApiSpeechNotice(created, message, true);
                    created.Error += apiSpeechErrorHandler;
                    ApiAssistantSpeech typed = created as ApiAssistantSpeech;
                    if (typed != null)
                    {
                        apiSpeechStatusHandler = message => OnApiSpeechNotice(created, message, false);
                        typed.StatusChanged += apiSpeechStatusHandler;
                    }
                }
            }
            return apiSpeech;
        }

        /// <summary>
        /// Clears the field and the feedback first, then detaches both handlers before disposing.
        /// Exceptions thrown by Dispose are ignored.
        /// </summary>
        private void ResetApiSpeech()
        {
            IAssistantSpeech instance = apiSpeech; apiSpeech = null; speechFeedback = "";
            if (instance == null) return;
            instance.Error -= apiSpeechErrorHandler;
            ApiAssistantSpeech typed = instance as ApiAssistantSpeech;
            if (typed != null) typed.StatusChanged -= apiSpeechStatusHandler;
            apiSpeechErrorHandler = null; apiSpeechStatusHandler = null;
            try { instance.Dispose(); } catch { }
        }

        private void StopSpeaking()
        {
            // Increments both counters, so a manual search running now drops its result and no
            // timer guidance is spoken afterwards.
            Interlocked.Increment(ref speechFeedbackVersion);
            guidanceRequestVersion++;
            guidanceTimer.Stop(); pendingGuidance = null;
            // After disposal the engines are not touched. Each Stop is guarded separately, so a
            // failure in one does not keep the other from stopping.
            if (speechDisposed) return;
            try { if (speech != null) speech.Stop(); } catch { }
            try { if (apiSpeech != null) apiSpeech.Stop(); } catch { }
            speechFeedback = ""; UpdateControls();
        }

        private void OnSpeechError(string message)
        {
            // Speech engines can report errors off the UI thread, so the call is re-posted to the
            // dispatcher.
            if (!Dispatcher.CheckAccess())
            {
                if (!Dispatcher.HasShutdownStarted) Dispatcher.BeginInvoke(new Action(() => OnSpeechError(message)));
                return;
            }
            if (hostClosing || speechDisposed) return;
            speechFeedback = "Could not read aloud: " + Redact(message);
            AddLog(speechFeedback);
            UpdateControls();
        }

        private void DisposeSpeechAndGuidance()
        {
            // Returns at once on later calls. StopSpeaking runs while speechDisposed is still
            // false, so both engines are stopped before they are released.
            if (speechDisposed) return;
            StopSpeaking();
            // Ends the guidance subscription, detaches the error handler from local speech and
            // releases API speech through ResetApiSpeech.
            if (guidanceSubscription != null) { guidanceSubscription.Dispose(); guidanceSubscription = null; }
            if (speech != null)
            {
                speech.Error -= OnSpeechError;
                try { speech.Dispose(); } catch { }
            }
            ResetApiSpeech();
            speechDisposed = true;
            lastSpeech = "";
        }

        private void SetBusy(bool value)
        {
            // The cancel flag and the stage text are reset only when the state changes from idle
            // to busy.
            if (value && !busy) { operationCancelRequested = false; operationStage = "Preparing"; }
            busy = value;
            UpdateControls();
        }
        /// <summary>
        /// Recomputes every control's state from the current flags. Callers run it after changing
        /// busy, vaultBusy, manualSearchBusy or the key.
        /// </summary>
        private void UpdateControls()
        {
            if (hostClosing) return;
            bool hasKey = !string.IsNullOrWhiteSpace(key.Password);
            foreach (var control in settings) control.IsEnabled = !vaultBusy;
            responseLanguage.IsEnabled = !busy && !vaultBusy;
            instruction.Visibility = Visibility.Visible; instruction.IsEnabled = true;
            execute.Visibility = Visibility.Visible; execute.IsEnabled = hasKey;
            UpdateRetentionTimeInput();
            UpdateClarificationInput();
            UpdateAutoAnalysisInput();
            guideQuery.Visibility = Visibility.Visible; guideQuery.IsEnabled = !manualSearchBusy;
            searchGuide.Visibility = Visibility.Visible; searchGuide.IsEnabled = !manualSearchBusy && guideSearch != null;
            currentGuide.IsEnabled = host != null; openManual.IsEnabled = host != null; showMemory.IsEnabled = host != null;
            // Read aloud is available only before disposal and when the selected engine can speak:
            // API speech must be configured, and local speech must report itself available.
            bool available = !speechDisposed && (UsesApiSpeech ? ApiSpeechConfigured : speech != null && speech.Available);
            readAloud.IsEnabled = available;
            readAloud.ToolTip = UsesApiSpeech
                ? "Read aloud using the OpenAI API. Text is sent and API charges apply. A new instruction stops playback."
                : "Read aloud using Windows speech. A new instruction stops playback.";
            speechPersonality.IsEnabled = !vaultBusy && UsesApiSpeech;
            speechDisclosure.Text = UsesApiSpeech
                ? "This voice is generated by AI through the OpenAI API. Text and voice style are sent; API charges apply."
                : "Windows speech runs locally on this PC.";
            // A speech error message takes priority. Otherwise, an unconfigured API setup shows
            // its setup problem.
            if (!string.IsNullOrWhiteSpace(speechFeedback)) speechDisclosure.Text += "\n" + speechFeedback;
            else if (UsesApiSpeech && !ApiSpeechConfigured) speechDisclosure.Text += "\n" + ApiSpeechSetupProblem();
            testSpeech.IsEnabled = !speechDisposed && !vaultBusy;
            testSpeech.ToolTip = "Test speech with a short sentence. API speech incurs one request charge.";
            // Stop and Replay stay collapsed, but their enabled state is still updated here.
            stopSpeaking.Visibility = Visibility.Collapsed; replaySpeech.Visibility = Visibility.Collapsed;
            newConversation.Visibility = Visibility.Visible;
            newConversation.IsEnabled = !busy && !vaultBusy && !drainingInstructions;
            newConversation.ToolTip = "Clear this conversation, any pending question and attachments.";
            stopSpeaking.IsEnabled = available; replaySpeech.IsEnabled = available && !string.IsNullOrEmpty(lastSpeech);
            rulesGrid.IsEnabled = true;
            recalculate.IsEnabled = !busy && samples != null && rules != null; save.IsEnabled = !busy && result != null;
            saveKey.IsEnabled = !busy && hasKey; unlockKey.IsEnabled = !busy && vault.Exists;
            lockKey.IsEnabled = !vaultBusy && hasKey;
            deleteKey.IsEnabled = !busy && vault.Exists;
            testConnection.IsEnabled = !busy && hasKey;
            keyStatus.Text = hasKey ? "API key entered." : "Enter an API key in Settings or unlock your saved key.";
            if (vault.Exists) keyStatus.Text += savedKeyUnlocked ? " The saved key is unlocked." : " The saved key is locked.";
            UpdateOperationStatus();
        }

        /// <summary>
        /// Applies the same key format rule as ApiSpeechConfigured, but throws instead of returning
        /// false.
        /// </summary>
        private void RequireApiKey()
        {
            string value = key.Password.Trim();
            if (!value.StartsWith("sk-", StringComparison.Ordinal) || value.Length < 20 || value.Any(char.IsWhiteSpace))
                throw new InvalidOperationException("Enter a Secret key beginning with sk- in the API key field. A Tracking ID cannot be used.");
        }

        /// <summary>
        /// Matches a generic "sk-" token, the current key or the protection password.
        /// </summary>
        private bool ContainsSecret(string text)
        {
            return Regex.IsMatch(text ?? "", @"\bsk-[A-Za-z0-9_-]{8,}") ||
                (!string.IsNullOrEmpty(key.Password) && text.Contains(key.Password)) ||
                (!string.IsNullOrEmpty(protectionPassword.Password) && text.Contains(protectionPassword.Password));
        }

        /// <summary>
        /// Prefers the host's live sample list over the local copy. The value is remembered so
        /// DiagnosticSampleCount can report it without querying again.
        /// </summary>
        private int CurrentSampleCount()
        {
            int value = host == null ? (samples == null ? 0 : samples.Count) : host.CurrentSamples.Count;
            lastObservedSampleCount = value;
            return value;
        }

        private string DiagnosticSampleCount()
        {
            return lastObservedSampleCount.HasValue
                ? lastObservedSampleCount.Value.ToString(CultureInfo.InvariantCulture)
                : "unknown";
        }

        /// <summary>
        /// Example: "loaded_samples=3; result_available=false; last_operation=none".
        /// </summary>
        private string LocalStatus()
        {
            return "loaded_samples=" + CurrentSampleCount() + "; result_available=" + (result != null ? "true" : "false") +
                "; last_operation=" + lastOperation;
        }

        /// <summary>
        /// Drops only the computed result and its grid. The samples and rules are kept.
        /// </summary>
        private void InvalidateResult()
        {
            result = null;
            resultGrid.ItemsSource = null;
            save.IsEnabled = false;
        }

        /// <summary>
        /// Also clears the samples, the rules and the summary snapshot, so nothing stale can be
        /// recalculated or saved.
        /// </summary>
        private void ClearDataState()
        {
            InvalidateResult();
            samples = null;
            rules = null;
            rulesGrid.ItemsSource = null;
            summaryState = null;
            UpdateControls();
        }

        private void CaptureSummaryState()
        {
            // No snapshot is taken without a host or loaded samples. A null snapshot later counts
            // as current.
            summaryState = host == null || samples == null ? null : host.CaptureSummaryState();
        }

        /// <summary>
        /// Returns false after clearing everything when the host reports that the data captured in
        /// the snapshot has changed. It also returns false while the window is closing.
        /// </summary>
        private bool EnsureCurrentDataState()
        {
            if (hostClosing) return false;
            if (summaryState != null && host != null && !summaryState.IsCurrent())
            {
                ClearDataState(); lastOperation = "none";
                AddLog("MCAT samples, results or settings changed, so the previous summary was cleared. Summarize the current data.");
                AddChat("assistant", "Data changed in MCAT. Ask to 'summarize the current data' to see updated proportions.",
                    "local_state_changed: summary_invalidated; samples=" + CurrentSampleCount());
                return false;
            }
            return true;
        }

        private void FinishOperation()
        {
            // The field is cleared before the token is disposed. Then the per-request values are
            // cleared, and vaultBusy is reset before SetBusy so UpdateControls sees the final
            // state.
            var token = cancellation; cancellation = null; if (token != null) token.Dispose();
            activeApiKey = null; activeModel = null; activeFolder = null; activeResponseLanguage = null; forceFreshOperation = false; vaultBusy = false; SetBusy(false);
            // A cancel that asked for closing closes the window now. Otherwise, queued
            // instructions continue.
            if (closeAfterCancel && !hostClosing) Close();
            else ContinuePendingInstructions();
        }
        /// <summary>
        /// The password and the key are read before the first await. The finally block clears the
        /// password box on every path, including early returns while the host is closing and
        /// unknown operation names.
        /// </summary>
        private async Task VaultOperationAsync(string operation)
        {
            if (busy || hostClosing) return;
            StopSpeaking();
            string password = protectionPassword.Password;
            string enteredKey = key.Password.Trim();
            cancellation = new CancellationTokenSource(); vaultBusy = true; SetBusy(true); SetOperationStage("Protecting the saved key");
            try
            {
                if (operation == "save")
                {
                    RequireApiKey(); AddLog("Encrypting and saving the API key…");
                    await Task.Run(() => vault.Save(enteredKey, password)); if (hostClosing) return;
                    savedKeyUnlocked = true; AddLog("API key encrypted and saved. Use the same password to unlock it next time.");
                    settingsExpander.IsExpanded = false;
                }
                else if (operation == "unlock")
                {
                    AddLog("Unlocking the saved API key…");
                    string value = await Task.Run(() => vault.Load(password));
                    // Checks for cancellation after the background load, so a cancelled unlock
                    // never fills the key field.
                    cancellation.Token.ThrowIfCancellationRequested(); if (hostClosing) return;
                    key.Password = value; savedKeyUnlocked = true; AddLog("API key unlocked. Chat is ready.");
                    settingsExpander.IsExpanded = false;
                }
                else if (operation == "delete")
                {
                    // Delete passes the password to the vault and clears the key field only after
                    // the deletion finishes.
                    await Task.Run(() => vault.Delete(password)); if (hostClosing) return;
                    key.Clear(); savedKeyUnlocked = false; AddLog("Saved API key deleted and the key field cleared.");
                }
            }
            catch (OperationCanceledException) { AddLog("Key unlock cancelled."); }
            catch (Exception exception) { AddLog("Could not save or unlock the key: " + exception.Message); }
            finally { protectionPassword.Clear(); password = null; enteredKey = null; FinishOperation(); }
        }

        /// <summary>
        /// The key and the model are captured before the awaits. The manual is marked shared only
        /// if neither has changed by the time the test finishes, so the mark matches the key and
        /// model that received it.
        /// </summary>
        private async Task TestConnectionAsync()
        {
            if (busy || hostClosing) return;
            cancellation = new CancellationTokenSource(); SetBusy(true);
            try
            {
                RequireApiKey(); AddLog("Checking the OpenAI API connection and selected model…");
                string requestKey = key.Password, requestModel = model.Text;
                SetOperationStage("Preparing connection check: loading manual");
                SupportManualSnapshot reference = await LoadManualForRequestAsync(cancellation.Token);
                SetOperationStage("Waiting for API: connection check");
                // The API client is disposed right after the test by the using block.
                using (var api = ConfigureCachedApi(apiFactory(requestKey)))
                    await api.TestConnectionAsync(requestModel, cancellation.Token, ManualTextForApi(reference));
                cancellation.Token.ThrowIfCancellationRequested(); if (hostClosing) return;
                if (key.Password == requestKey && model.Text == requestModel) MarkManualShared(reference);
                AddLog("Connected to the OpenAI API. Access to the selected model was confirmed.");
                settingsExpander.IsExpanded = false;
            }
            catch (OperationCanceledException) { AddLog("Connection check cancelled or the API timed out."); }
            catch (Exception exception) { AddLog("Connection check failed: " + exception.Message); }
            finally { FinishOperation(); }
        }

        /// <summary>
        /// Sends the current text of the instruction box through the normal instruction path.
        /// </summary>
        private async Task RunAsync() { await RunInstructionAsync(instruction.Text); }
    }
}
