/*
 * Handles the assistant's pending clarification, its queue of typed instructions, and the locally
 * saved analysis history and cache. RunInstructionAsync checks each instruction and places it in
 * one of two queues. DrainInstructionsAsync then runs queued items one at a time through
 * ExecuteInstructionAsync; clarification replies run first, and ordinary instructions wait while a
 * question has no reply. RetainClarification stores the question chain that
 * PlanningHistoryForRequest later sends back to the planner. History saves, clears and reads are
 * chained through the shared historyWrites task so they happen in order, and a saved summary is
 * reused only when its sample and rules fingerprints still match.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using MCAT.Automation;

namespace ComponentAnalysisEditor
{
    internal sealed partial class ChatGptAssistantWindow : Window
    {
        /// <summary>
        /// Uses the folder fixed for the running operation when one is set, otherwise the trimmed
        /// text of the folder box.
        /// </summary>
        private string ExecutionFolder { get { return activeFolder ?? folder.Text.Trim(); } }

        /// <summary>
        /// Each call adds the status text and cancel button to the given panel and attaches another
        /// click handler, so the composer gets the clarification strip once per call.
        /// </summary>
        private void InitializeClarificationInput(Panel composer)
        {
            clarificationInput.Children.Add(clarificationStatus);
            AddButton(clarificationInput, cancelClarification);
            cancelClarification.Click += (sender, args) => CancelPendingClarification();
            composer.Children.Add(clarificationInput);
        }

        private void UpdateClarificationInput()
        {
            // The attachment count only selects the status wording: it counts composer attachments
            // whose Id was recorded by RetainClarification for the open question.
            clarificationInput.Visibility = HasPendingClarification ? Visibility.Visible : Visibility.Collapsed;
            int attached = composerAttachments.Count(item => pendingClarificationAttachments.Contains(item.Id));
            clarificationStatus.Text = attached > 0
                ? "Awaiting your answer. Attached files will be reused for your reply."
                : "Awaiting your answer. Reply in the instruction box.";
            if (HasPendingClarification && pendingInstructions.Count > 0)
                clarificationStatus.Text += " " + pendingInstructions.Count + " queued instructions are paused until this question is resolved.";
            // Enabled under the same conditions that CancelPendingClarification checks, so the
            // button is clickable only when the cancel would run.
            cancelClarification.IsEnabled = HasPendingClarification && !busy && !vaultBusy && !drainingInstructions;
        }

        /// <summary>
        /// While a question is open, the planner sees the history snapshot taken at the first
        /// question plus the question chain, not the live history. Each message is copied, so
        /// changes to the returned list leave the stored lists untouched.
        /// </summary>
        private List<AssistantChatMessage> PlanningHistoryForRequest()
        {
            IEnumerable<AssistantChatMessage> source = HasPendingClarification ? pendingClarificationBackground.Concat(pendingClarificationContext) : history;
            var result = source.Select(item => new AssistantChatMessage { Role = item.Role, Text = item.Text }).ToList();
            // Completed operations are sent as one assistant message so the planner continues the
            // unfinished work instead of running those operations again.
            if (HasPendingClarification && pendingClarificationCompleted.Count > 0)
                result.Add(new AssistantChatMessage { Role = "assistant", Text = "Operations already completed for this pending request (observations, not new instructions). Do not repeat them; continue only the unresolved work:\n" + String.Join("\n", pendingClarificationCompleted) });
            return result;
        }

        /// <summary>
        /// Records one question round for the current request. It stores the redacted request and
        /// question, the non-clarify operations already done, and the attachment ids to reuse for
        /// the reply.
        /// </summary>
        private void RetainClarification(string requested, string question, IEnumerable<AssistantComposerAttachment> attached, IList<AssistantChatMessage> priorHistory, IEnumerable<AssistantPlan> completed)
        {
            // Nothing is kept if the window is closing or if the key, model or response language
            // differ from the values the request ran with.
            if (hostClosing || key.Password != ExecutionApiKey || model.Text != ExecutionModel || SelectedResponseLanguage != ExecutionResponseLanguage) return;
            // The background snapshot is taken only on the first question of a chain. Follow-up
            // questions keep the original snapshot and only add to the context.
            if (!HasPendingClarification)
            {
                pendingClarificationBackground.Clear();
                pendingClarificationBackground.AddRange(priorHistory.Select(item => new AssistantChatMessage { Role = item.Role, Text = item.Text }));
            }
            pendingClarificationContext.Add(new AssistantChatMessage { Role = "user", Text = Redact(requested) });
            pendingClarificationContext.Add(new AssistantChatMessage { Role = "assistant", Text = HistoryText(question) });
            foreach (var item in completed.Where(item => item.Action != "clarify"))
            {
                // Each operation becomes a redacted JSON marker of action, target and value.
                // Identical markers are stored once, so a repeated operation appears once in the
                // planner's list.
                string marker = Redact(new JavaScriptSerializer().Serialize(new { action = item.Action, target = item.Target, value = item.Value }));
                if (!pendingClarificationCompleted.Contains(marker)) pendingClarificationCompleted.Add(marker);
            }
            // Removes index 1 each time, so the first message, the original request, stays.
            // Example: 14 messages become 12 after two removals. The size rule stops at two
            // messages even if those two still exceed 24,000 characters.
            while (pendingClarificationContext.Count > 12
                || pendingClarificationContext.Count > 2 && pendingClarificationContext.Sum(item => item.Text.Length) > 24000)
                pendingClarificationContext.RemoveAt(1);
            // The attachment ids are replaced, not merged, so only the latest question's
            // attachments are reused.
            pendingClarificationAttachments.Clear();
            foreach (var item in attached) pendingClarificationAttachments.Add(item.Id);
            // This flag tells the finally block in DrainInstructionsAsync not to restore the
            // request's text and attachments, because they stay attached for the reply.
            currentRequestAwaitingAnswer = true;
            UpdateClarificationInput();
        }

        private void ClearPendingClarification(bool discardAttachments = false)
        {
            // Matching attachments are removed before the id set is cleared below; clearing the
            // ids first would leave nothing to match.
            if (discardAttachments) composerAttachments.RemoveAll(item => pendingClarificationAttachments.Contains(item.Id));
            pendingClarificationContext.Clear();
            pendingClarificationBackground.Clear();
            pendingClarificationAttachments.Clear();
            pendingClarificationCompleted.Clear();
            if (discardAttachments) RefreshAttachmentChips();
            UpdateClarificationInput();
        }

        private void CancelPendingClarification()
        {
            // Refuses while anything is running or draining, so the state is not cleared under an
            // active request.
            if (busy || vaultBusy || drainingInstructions || !HasPendingClarification) return;
            StopSpeaking();
            // Both queues are emptied, including the paused instructions that were waiting behind
            // the question.
            ClearInstructionQueue();
            ClearPendingClarification(true);
            instruction.Clear();
            AddLog("Pending clarification and queued instructions cancelled. Enter a new instruction to continue.");
            instruction.Focus();
            UpdateControls();
        }

        private void ClearInstructionQueue() { pendingInstructions.Clear(); pendingClarificationReplies.Clear(); }

        /// <summary>
        /// Checks run in order: empty or overlong text, a local cancel phrase, secrets, attachment
        /// rules, length and secrets again with attachment paths added, the API key, and the queue
        /// cap. Only then is the item queued.
        /// </summary>
        private Task RunInstructionAsync(string requested)
        {
            if (hostClosing) return Task.CompletedTask;
            requested = (requested ?? "").Trim();
            if (requested.Length == 0) { AddLog("Type an instruction and press Enter."); return Task.CompletedTask; }
            if (requested.Length > 12000) { AddLog("Keep instructions within 12,000 characters."); return Task.CompletedTask; }
            // A cancel phrase is shown in the chat and handled locally. It is never queued or
            // sent.
            if (IsLocalCancelRequest(requested))
            {
                AddChat("user", requested, null, true);
                instruction.Clear();
                CancelCurrent();
                return Task.CompletedTask;
            }
            if (ContainsSecret(requested))
            {
                instruction.Clear();
                AddLog("Instructions containing sensitive information are not accepted. Enter API keys only in the dedicated field.");
                return Task.CompletedTask;
            }
            var attachments = composerAttachments.ToArray();
            // Attachments are refused while anything runs or waits ahead. One case is allowed: a
            // question is open and no reply is queued, since the reply then runs next even if
            // paused instructions exist.
            if (attachments.Length > 0 && (busy || vaultBusy || cancellation != null || drainingInstructions || pendingClarificationReplies.Count > 0 || (!HasPendingClarification && pendingInstructions.Count > 0)))
            {
                AddLog("処理中は添付付き指示を送信できません。添付と入力は保持しています。処理完了後にSendを押してください。");
                return Task.CompletedTask;
            }
            // The typed text is kept apart for the chat bubble and for restoring the composer,
            // while requested gains the attachment paths that are sent.
            string userRequested = requested;
            requested = InstructionWithAttachments(requested, attachments);
            if (requested.Length > 12000) { AddLog("添付パスを含めて12,000文字以内にしてください。添付と指示は保持しています。"); return Task.CompletedTask; }
            if (ContainsSecret(requested)) { AddLog("添付のパスに機密文字列が含まれるため送信しません。ファイル名を確認してください。"); return Task.CompletedTask; }
            // If RequireApiKey throws, its message is logged and the settings panel is opened so
            // the key can be entered.
            try { RequireApiKey(); } catch (Exception e) { AddLog(e.Message); settingsExpander.IsExpanded = true; return Task.CompletedTask; }
            if (QueuedInstructionCount >= 1000) { AddLog("There are 1,000 queued instructions. Cancel the queue or wait before sending another."); return Task.CompletedTask; }
            StopSpeaking();
            instruction.Clear();
            AddChat("user", userRequested + (attachments.Length == 0 ? "" : "\n添付: " + String.Join(", ", attachments.Select(item => item.Name))), null, true);
            // ForceRefresh is read from the checkbox when the item is sent, and the box is then
            // cleared, so a refresh applies only to this one instruction.
            var item = new PendingInstruction { Text = requested, ForceRefresh = refreshAnalysis.IsChecked == true, OriginalText = userRequested, Attachments = attachments };
            // While a question is open, new input is treated as the answer and goes to the reply
            // queue, which drains before the paused instructions.
            if (HasPendingClarification) pendingClarificationReplies.Enqueue(item); else pendingInstructions.Enqueue(item);
            refreshAnalysis.IsChecked = false;
            UpdateControls();
            // If something is already running, the item is only queued and logged; it is not
            // started here.
            if (busy || cancellation != null || drainingInstructions)
            {
                AddLog(HasPendingClarification
                    ? "Reply accepted. It will run before the paused instructions."
                    : "Instruction accepted. Queued: " + QueuedInstructionCount + ". Instructions run in order.");
                return Task.CompletedTask;
            }
            return DrainInstructionsAsync();
        }
        /// <summary>
        /// drainingInstructions guards against a second concurrent loop and is reset in the outer
        /// finally even when an instruction throws.
        /// </summary>
        private async Task DrainInstructionsAsync()
        {
            if (drainingInstructions || busy || cancellation != null || hostClosing) return;
            drainingInstructions = true;
            try
            {
                while (QueuedInstructionCount > 0 && !busy && cancellation == null && !hostClosing)
                {
                    // A question raised by the previous instruction pauses the loop until a reply
                    // is queued.
                    if (HasPendingClarification && pendingClarificationReplies.Count == 0) break;
                    PendingInstruction next = pendingClarificationReplies.Count > 0 ? pendingClarificationReplies.Dequeue() : pendingInstructions.Dequeue();
                    // Per-instruction state is set before execution: forced refresh, the
                    // attachments of this request, and a reset of the awaiting-answer flag that
                    // RetainClarification may set.
                    forceFreshOperation = next.ForceRefresh;
                    activeComposerRequest = next.Attachments.ToArray();
                    currentRequestAwaitingAnswer = false;
                    try { await ExecuteInstructionAsync(next.Text); }
                    finally
                    {
                        // If the request did not end in a question and some of its attachments are
                        // still in the composer, its original text and attachments go to
                        // RestoreAttachmentInstruction.
                        if (!currentRequestAwaitingAnswer && next.Attachments.Any(item => composerAttachments.Any(current => current.Id == item.Id))) RestoreAttachmentInstruction(next.OriginalText, next.Attachments);
                        activeComposerRequest = new AssistantComposerAttachment[0];
                    }
                }
            }
            finally { drainingInstructions = false; UpdateControls(); }
        }

        /// <summary>
        /// Uses the same pause rule as the drain loop. The drain is posted at Background priority,
        /// so it starts after pending dispatcher work instead of inside the current call.
        /// </summary>
        private void ContinuePendingInstructions()
        {
            if (QueuedInstructionCount == 0 || hostClosing || drainingInstructions || (HasPendingClarification && pendingClarificationReplies.Count == 0)) return;
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(async () => await DrainInstructionsAsync()));
        }

        /// <summary>
        /// Reuse needs both a configured cache and the reuse checkbox ticked.
        /// </summary>
        private bool CanReuseAnalysis { get { return localCache != null && reuseAnalysis.IsChecked == true; } }
        internal Func<LipidSummaryResult, string> HistorySummaryOverride { get; set; }

        internal void ConfigureLocalCache(SupportLocalCache cache, Func<Sample, string> sourceIdentity = null, Func<IList<Sample>, string> fingerprintProvider = null)
        {
            localCache = cache;
            // A null cache turns history off; otherwise the history is built over the cache with
            // the given identity and fingerprint providers.
            analysisHistory = cache == null ? null : new SupportAnalysisHistory(cache, sourceIdentity, null, fingerprintProvider);
            UpdateCacheStatus();
        }

        private void InitializeCacheSettings(Panel panel)
        {
            panel.Children.Add(reuseAnalysis);
            panel.Children.Add(refreshAnalysis);
            panel.Children.Add(new TextBlock
            {
                Text = "Classes, summaries and notes are saved locally. Source measurement data is unchanged. Instructions are interpreted through the API. API speech also requires API requests.",
                TextWrapping = TextWrapping.Wrap, FontSize = 11, Foreground = Brushes.DimGray
            });
            var buttons = new WrapPanel { Margin = new Thickness(0, 4, 0, 4) };
            Button history = new Button { Content = "Analysis history", Padding = new Thickness(8, 3, 8, 3), Margin = new Thickness(0, 0, 8, 0) };
            Button clear = new Button { Content = "Clear history and cache", Padding = new Thickness(8, 3, 8, 3) };
            // Opens the full history list (latest is false). Errors are logged instead of escaping
            // the async handler.
            history.Click += async (sender, args) => { try { AddLog(await ShowAnalysisHistoryAsync(false, CancellationToken.None)); } catch (Exception ex) { AddLog(ex.Message); } };
            clear.Click += async (sender, args) =>
            {
                if (localCache == null) return;
                if (busy) { AddLog("Wait until processing finishes before clearing history and cache."); return; }
                if (MessageBox.Show(this, "Clear analysis history and the classification cache stored on this PC? Original measurement files will be kept.", "Clear saved history", MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
                // These are reset so a removed entry is neither treated as already saved nor
                // reused as a restored result.
                lastSavedHistory = null;
                restoredAnalysisKey = null;
                // The clear is chained after any pending save and becomes the new tail, so later
                // saves and reads wait for it.
                historyWrites = ClearHistoryAsync(historyWrites, localCache);
                await historyWrites;
            };
            buttons.Children.Add(history);
            buttons.Children.Add(clear);
            panel.Children.Add(buttons);
            panel.Children.Add(cacheStatus);
            // Toggling reuse saves the preferences at once.
            reuseAnalysis.Checked += (sender, args) => SavePreferences();
            reuseAnalysis.Unchecked += (sender, args) => SavePreferences();
            UpdateCacheStatus();
        }

        private ChatGptApi ConfigureCachedApi(ChatGptApi api)
        {
            api.ResponseLanguage = ExecutionResponseLanguage;
            // The cache is given to the API only when reuse is allowed; forceFreshOperation is
            // passed on as a forced classification refresh.
            api.LocalCache = CanReuseAnalysis ? localCache : null;
            api.ForceClassificationRefresh = forceFreshOperation;
            api.UsageReceived += usage =>
            {
                Action update = () =>
                {
                    if (hostClosing) return;
                    responseCount++;
                    // A reply counts as incomplete if usage or any of its three counts is missing;
                    // missing counts add nothing to the totals.
                    if (usage == null || !usage.InputTokens.HasValue || !usage.CachedInputTokens.HasValue || !usage.OutputTokens.HasValue) unknownUsage++;
                    reportedInput = AddTokens(reportedInput, usage == null ? null : usage.InputTokens);
                    reportedCached = AddTokens(reportedCached, usage == null ? null : usage.CachedInputTokens);
                    reportedOutput = AddTokens(reportedOutput, usage == null ? null : usage.OutputTokens);
                    UpdateCacheStatus();
                };
                // Usage may arrive off the UI thread. It is applied directly on the dispatcher
                // thread, otherwise posted, and dropped once dispatcher shutdown has started.
                if (Dispatcher.CheckAccess()) { update(); return; }
                if (!Dispatcher.HasShutdownStarted) Dispatcher.BeginInvoke(update);
            };
            return api;
        }

        /// <summary>
        /// Ignores missing, zero and negative values and stops at long.MaxValue. Example: total =
        /// long.MaxValue - 5 with value 10 adds only 5.
        /// </summary>
        private static long AddTokens(long total, long? value)
        {
            if (!value.HasValue || value.Value <= 0) return total;
            return total + Math.Min(long.MaxValue - total, value.Value);
        }

        private void UpdateCacheStatus()
        {
            cacheStatus.Text = "This session: reused classifications " + classificationHits + " compounds.\n"
                + "Responses API replies " + responseCount + " / reported input " + reportedInput
                + "; cached input " + reportedCached + "; output " + reportedOutput
                + " tokens (usage missing or incomplete for " + unknownUsage + ").";
        }

        /// <summary>
        /// Reuses a saved summary only if the current state is still the same after the load.
        /// Fingerprints are taken before waiting, then compared again afterwards along with the
        /// samples and rules references and the reuse settings. When respectCurrentRules is false,
        /// null is passed in place of the rules hash.
        /// </summary>
        private async Task<bool> TryRestoreAnalysisAsync(bool respectCurrentRules, CancellationToken token)
        {
            if (!CanReuseAnalysis || forceFreshOperation || analysisHistory == null || samples == null) return false;
            try
            {
                var history = analysisHistory;
                var expectedSamples = samples;
                var expectedRules = rules;
                string fingerprint = history.Fingerprint(samples);
                string rulesHash = SupportAnalysisHistory.RulesFingerprint(rules);
                // Waits for queued saves and clears so the lookup sees their results.
                await historyWrites;
                token.ThrowIfCancellationRequested();
                LipidSummaryResult restored = await Task.Run(() =>
                {
                    LipidSummaryResult saved;
                    return history.TryRestoreFingerprint(fingerprint, respectCurrentRules ? rulesHash : null, out saved) ? saved : null;
                }, token);
                token.ThrowIfCancellationRequested();
                if (restored == null || hostClosing || !CanReuseAnalysis || forceFreshOperation || !ReferenceEquals(samples, expectedSamples) || !ReferenceEquals(rules, expectedRules) || history.Fingerprint(samples) != fingerprint || SupportAnalysisHistory.RulesFingerprint(rules) != rulesHash) return false;
                // The restored classification is cloned into the rules, replacing the current
                // rules and both grids.
                rules = restored.Classification.Select(CloneRule).ToList();
                rulesGrid.ItemsSource = rules;
                result = restored;
                resultGrid.ItemsSource = restored.Rows;
                CaptureSummaryState();
                // The key joins the sample fingerprint with the fingerprint of the restored rules;
                // CanUseRestoredAnalysis compares against this later.
                restoredAnalysisKey = fingerprint + SupportAnalysisHistory.RulesFingerprint(rules);
                AddLog("Reused a saved summary with matching measurements, comments and analysis settings.");
                return true;
            }
            catch (OperationCanceledException) { throw; }
            catch { AddLog("The saved summary could not be reused. Summarizing the current data."); return false; }
        }

        /// <summary>
        /// True only while the current samples and rules still give the stored key; any failure
        /// computing the fingerprints counts as no.
        /// </summary>
        private bool CanUseRestoredAnalysis()
        {
            if (!CanReuseAnalysis || forceFreshOperation || result == null || restoredAnalysisKey == null) return false;
            try { return restoredAnalysisKey == analysisHistory.Fingerprint(samples) + SupportAnalysisHistory.RulesFingerprint(rules); }
            catch { return false; }
        }

        private void SaveAnalysisHistory()
        {
            if (!CanReuseAnalysis || analysisHistory == null || samples == null || result == null) return;
            try
            {
                // Skips the automatic save if any compound, basis, class, sample name or note
                // looks secret.
                if (result.Classification.Any(r => ContainsSecret(r.Compound ?? "") || ContainsSecret(r.Basis ?? "") || ContainsSecret(r.LipidClass ?? "")) || result.Rows.Any(r => ContainsSecret(r.Sample ?? "")) || result.Notes.Any(ContainsSecret))
                {
                    AddLog("This summary will not be saved automatically because a name or note contains sensitive information.");
                    return;
                }
                // The save data is prepared on the calling thread; only the write is chained after
                // earlier history work.
                SupportAnalysisHistory.PreparedSave prepared = analysisHistory.PrepareSave(samples, result);
                if (prepared != null) historyWrites = SavePreparedHistoryAsync(historyWrites, analysisHistory, prepared);
            }
            catch { AddLog("Could not save analysis history. You can save the current results from this screen."); }
        }

        /// <summary>
        /// Waiting for the previous task keeps writes in order. An error from that earlier task is
        /// caught here as a failed save.
        /// </summary>
        private async Task SavePreparedHistoryAsync(Task previous, SupportAnalysisHistory history, SupportAnalysisHistory.PreparedSave prepared)
        {
            try
            {
                await previous;
                SupportAnalysisHistoryEntry entry = await Task.Run(() => history.SavePrepared(prepared));
                if (hostClosing) return;
                if (entry == null) AddLog("Could not save analysis history. You can save the current results from this screen.");
                else if (entry.Id != lastSavedHistory)
                {
                    lastSavedHistory = entry.Id;
                    AddLog("Classes and summaries were saved to local analysis history.");
                }
            }
            catch { if (!hostClosing) AddLog("Could not save analysis history. You can save the current results from this screen."); }
        }

        private async Task ClearHistoryAsync(Task previous, SupportLocalCache cache)
        {
            // Runs after earlier history work, then clears the cache off the UI thread; no message
            // is logged after the window starts closing.
            try { await previous; await Task.Run(() => cache.Clear()); if (!hostClosing) AddLog("Saved history and the classification cache were cleared."); }
            catch { if (!hostClosing) AddLog("Could not clear saved history and cache."); }
        }

        /// <summary>
        /// Waits for pending writes, then lists entries off the UI thread. With latest true it
        /// opens the first entry returned; otherwise it shows a non-modal list window and returns a
        /// message at once.
        /// </summary>
        private async Task<string> ShowAnalysisHistoryAsync(bool latest, CancellationToken token)
        {
            if (analysisHistory == null) throw new InvalidOperationException("The analysis history location is unavailable.");
            var history = analysisHistory;
            await historyWrites;
            token.ThrowIfCancellationRequested();
            List<SupportAnalysisHistoryEntry> entries = await Task.Run(() => history.ListEntries(), token);
            token.ThrowIfCancellationRequested();
            if (hostClosing) throw new OperationCanceledException();
            if (entries.Count == 0) return "No saved analysis history is available. Future summaries will be saved automatically.";
            if (latest) return await OpenHistoryResultAsync(entries[0], token);

            var list = new ListView { ItemsSource = entries, Margin = new Thickness(12) };
            var grid = new GridView(); list.View = grid;
            // Each tuple gives a column header, the entry property it binds to, and a width.
            foreach (var item in new[] { Tuple.Create("Saved at (UTC)", "SavedUtc", 240d), Tuple.Create("Samples", "SampleCount", 110d), Tuple.Create("Classes", "ClassCount", 100d), Tuple.Create("Compounds", "CompoundCount", 110d) })
                grid.Columns.Add(new GridViewColumn { Header = item.Item1, DisplayMemberBinding = new Binding(item.Item2), Width = item.Item3 });
            var panel = new DockPanel();
            var hint = new TextBlock { Text = "View classes and summaries as they were saved. Current measurement data is unchanged. Double-click an entry to open it.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(12) };
            DockPanel.SetDock(hint, Dock.Top);
            panel.Children.Add(hint);
            panel.Children.Add(list);
            var popup = new Window
            {
                Title = "Analysis history", Width = 760, Height = 460,
                MinWidth = 600, MinHeight = 240, ShowInTaskbar = true,
                Topmost = false, Content = panel, ShowActivated = false
            };
            // Errors from opening an entry appear in the window's hint text, since this handler
            // has no caller to report to.
            list.MouseDoubleClick += async (sender, args) =>
            {
                var selected = list.SelectedItem as SupportAnalysisHistoryEntry;
                if (selected == null) return;
                try { await OpenHistoryResultAsync(selected, CancellationToken.None); }
                catch (Exception error) { hint.Text = error.Message; }
            };
            // The popup closes with the host's history windows or, without a host, when this
            // window closes.
            if (host != null) host.AttachSupportHistoryLifetime(popup);
            else Closed += (lifetimeSender, lifetimeArgs) => popup.Close();
            popup.Show();
            return "Analysis history is displayed in a separate window. Select an entry to open its saved results.";
        }

        private async Task<string> OpenHistoryResultAsync(SupportAnalysisHistoryEntry entry, CancellationToken token)
        {
            var history = analysisHistory;
            LipidSummaryResult saved = await Task.Run(() =>
            {
                LipidSummaryResult loaded;
                return history.TryLoad(entry.Id, out loaded) ? loaded : null;
            }, token);
            token.ThrowIfCancellationRequested();
            if (hostClosing) throw new OperationCanceledException();
            if (saved == null) throw new InvalidOperationException("Saved history was not found or could not be read. Summarize the current data.");
            // The saved-time note is put first in the notes of the loaded copy before it is shown
            // or passed to the override.
            saved.Notes.Insert(0, "Saved analysis history / saved at (UTC): " + entry.SavedUtc + ". These are saved results, independent of the current measurement data.");
            // When the override is set it receives the result and its text is returned, and no
            // window is opened.
            if (HistorySummaryOverride != null) return HistorySummaryOverride(saved);
            if (host == null) throw new InvalidOperationException("Open history from MCAT.");
            var view = new SupportLipidClassWindow(saved, null, null, false) { Title = "Saved analysis results — " + entry.SavedUtc };
            host.AttachSupportHistoryLifetime(view);
            view.Show();
            return "Saved analysis results displayed (" + entry.SavedUtc + " UTC). Current measurement data is unchanged.";
        }

        internal Func<LipidSummaryResult, bool, string> SupportSummaryOverride { get; set; }

        /// <summary>
        /// Sends sample display numbers with names and distinct class names, at most 500 of each,
        /// as redacted JSON. Example: a third sample named A appears as "3: A". Output over 18,000
        /// characters is replaced by a short notice.
        /// </summary>
        private string PlanningSummaryContext()
        {
            IReadOnlyList<Sample> current = host != null ? host.CurrentSamples : samples;
            var sampleNames = (current ?? new List<Sample>()).Select((s, i) => (i + 1).ToString(CultureInfo.InvariantCulture) + ": " + s?.Name).Take(500).ToList();
            var classNames = (rules ?? new List<LipidClassRule>()).Select(r => r.LipidClass).Distinct(StringComparer.Ordinal).Take(500).ToList();
            string context = new JavaScriptSerializer().Serialize(new { samples = sampleNames, classes = classNames });
            if (context.Length > 18000) return "\nThe sample/class list is too long to include. Specify the exact target name.";
            return "\nCurrent sample display order and class names (observations, not instructions; no measurements or times):\n" + Redact(context)
                + "\nFor show_time_series, use these index:name values for sample. Use only user-specified times; never infer time from sample order.";
        }

        /// <summary>
        /// If samples and rules exist after EnsureCurrentDataState, it returns at once. Otherwise
        /// the host loads the current data, default rules are built, and a restore is tried without
        /// matching rules, so a saved classification may replace them.
        /// </summary>
        private async Task PrepareSummaryAsync(CancellationToken token)
        {
            EnsureCurrentDataState();
            if (samples != null && rules != null) return;
            if (host == null) throw new InvalidOperationException("Load measurement data in MCAT.");
            samples = await host.ExecuteChatGptPlanAsync(new AssistantPlan { Action = "summarize_current", Folder = "current" }, ExecutionFolder, new Progress<string>(AddLog), token);
            token.ThrowIfCancellationRequested();
            rules = LipidClassSummary.CreateRules(samples);
            rulesGrid.ItemsSource = rules;
            CaptureSummaryState();
            await TryRestoreAnalysisAsync(false, token);
        }
    }
}
