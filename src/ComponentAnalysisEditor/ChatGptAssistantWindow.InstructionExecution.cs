/*
 * Runs one typed instruction end to end. It checks the text, key and MCAT state, then asks the
 * ChatGPT API for a list of plans and carries each plan out locally. If the API asks for a screen
 * refresh, it plans again from the new screen, up to 8 rounds and 48 accepted operations. The same
 * partial class also recalculates and saves the lipid class summary, handles cancellation and
 * closing, and stores preferences in preferences.json next to the vault file. A non-null
 * cancellation field marks a running operation; the entry guard, OnClosing, CancelCurrent and the
 * language selector all read it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Speech.Synthesis;
using Microsoft.Win32;
namespace ComponentAnalysisEditor {
    sealed partial class ChatGptAssistantWindow : Window {
        async Task ExecuteInstructionAsync(string requested) {
            // Returns without a message when the host is closing, the window is busy, or an
            // operation still holds a cancellation source. Repeated sends therefore never start a
            // second run.
            if (hostClosing || busy || cancellation != null) return;
            // A null instruction becomes empty here, so the whitespace check below catches it.
            requested = (requested ?? "").Trim();
            if (string.IsNullOrWhiteSpace(requested)) {
                AddLog("Enter an instruction.");
                return;
            }
            // Runs before the text reaches history, the log or the API. The instruction box is
            // cleared so the secret is not left on screen.
            if (ContainsSecret(requested)) {
                instruction.Clear();
                AddLog("The instruction contains your API key or password and was not sent. Enter the key only in the API key field in Settings.");
                return;
            }
            // RequireApiKey reports a missing key by throwing. The settings panel is opened so the
            // user can enter the key.
            try { RequireApiKey(); }
            catch (Exception ex) { AddLog(ex.Message); settingsExpander.IsExpanded = true; return; }
            string localStatus;
            IAssistantStateSnapshot interactionState;
            // Everything here is captured before any state changes. interactionState stays null
            // when there is no host, which turns off the staleness checks in the plan loop.
            try {
                EnsureCurrentDataState();
                localStatus = LocalStatus();
                interactionState = host == null ? null : host.CaptureInteractionState(true);
            }
            catch (Exception ex) {
                AddLog("The instruction was not run because MCAT's connection or state could not be verified: " + ex.Message);
                return;
            }
            StopSpeaking();
            // The attachments are copied into an array, so later edits to the composer do not
            // change this request. The same array is later completed or kept for a clarification.
            var requestAttachments = activeComposerRequest.ToArray();
            var requestImages = requestAttachments.Where(item => item.Image != null).Select(item => item.Image).ToList();
            var requestReferences = requestAttachments.Where(item => item.Reference != null).Select(item => item.Reference).ToList();
            // Earlier turns are read before the current instruction is added. The planner
            // therefore gets the new request separately from its history.
            var priorHistory = PlanningHistoryForRequest();
            AddHistory("user", requested);
            settingsExpander.IsExpanded = false;
            // Settings are copied into active fields for this run; ExecutionResponseLanguage, for
            // example, prefers activeResponseLanguage. Creating the cancellation source here is
            // what the entry guard and OnClosing treat as "running".
            activeApiKey = key.Password; activeModel = model.Text; activeFolder = folder.Text.Trim(); activeResponseLanguage = SelectedResponseLanguage; cancellation = new CancellationTokenSource(); SetBusy(true);
            AssistantPlan plan = null;
            try {
                SavePreferences();
                var completed = new List<AssistantPlan>();
                string surfaceFilter = null;
                surfaceFailure = null;
                // Each round reloads the manual and the screen, plans, and runs plans until one
                // asks for ui_refresh. For example, a request whose rounds keep refreshing throws
                // when round reaches 8, even if fewer than 48 operations ran.
                for (int round = 0; ; round++) {
                    if (round >= 8 || completed.Count >= 48) throw new InvalidOperationException("The operation limit for this request was reached. Continue with a new instruction from the current screen.");
                    SetOperationStage("Preparing instruction: reviewing manual and screen");
                    var reference = await LoadManualForRequestAsync(cancellation.Token);
                    // surfaceFilter is null in the first round. After that it holds the Target of
                    // the last ui_refresh plan, which narrows the capture.
                    var surface = await CaptureSupportSurfaceAsync(cancellation.Token, surfaceFilter);
                    surface = surface + PlanningSummaryContext();
                    // Only Action, Target and Value of accepted plans are serialized. This tells
                    // the planner which steps are done so it plans only what is left.
                    if (completed.Count > 0) surface += "\nOperations already accepted for this request (do not repeat them; inspect the new screen and plan only the remaining steps):\n" + new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(completed.Select(p => new { p.Action, p.Target, p.Value }).ToArray());
                    List<AssistantPlan> plans;
                    // A new API client is built and disposed in each round.
                    using (var api = ConfigureCachedApi(apiFactory(ExecutionApiKey))) {
                        AddLog(round == 0 ? "Interpreting the instruction with the ChatGPT API…" : "Reviewing the updated screen and interpreting the remaining instructions…");
                        SetOperationStage("Waiting for API: " + (round == 0 ? "interpreting instruction" : "interpreting remaining instructions"));
                        // Only a fixed label is sent to the API, never the folder text; the array
                        // is empty when no folder is set.
                        var folders = string.IsNullOrWhiteSpace(ExecutionFolder) ? new string[0] : new[] { "folder1" };
                        plans = await api.PlanSequenceAsync(requested, ExecutionModel, folders, priorHistory, localStatus, cancellation.Token, surface,
                            ManualTextForApi(reference),
                            requestImages,
                            requestReferences);
                        cancellation.Token.ThrowIfCancellationRequested();
                        // The manual is marked shared only if the live key and model still match
                        // the ones this request used. A settings change during the call therefore
                        // does not mark it.
                        if (key.Password == ExecutionApiKey && model.Text == ExecutionModel) MarkManualShared(reference);
                    }
                    bool refresh = false;
                    for (int index = 0; index < plans.Count; index++) {
                        cancellation.Token.ThrowIfCancellationRequested();
                        ThrowSurfaceFailure();
                        // Checked before every plan: if any plan still to run uses the data
                        // context and MCAT's data, selection or settings have moved since the last
                        // capture, the rest of the request is abandoned.
                        if (interactionState != null && plans.Skip(index).Any(SupportCommandCatalog.UsesDataContext) && !interactionState.IsCurrent())
                            throw new InvalidOperationException("MCAT data, selection or settings changed while interpreting or running the instruction. Repeat the instruction for the current selection.");
                        plan = plans[index];
                        // ui_refresh ends this round. Plans after it are dropped and planned again
                        // from the refreshed screen with the refreshed local status.
                        if (plan.Action == "ui_refresh") { surfaceFilter = plan.Target; refresh = true; break; }
                        if (plan.Action == "ui_done") {
                            // Completion with nothing run is treated as a failed interpretation,
                            // not as success.
                            if (completed.Count == 0) throw new InvalidOperationException("The API reported completion before any operation ran. Specify the target and operation.");
                            AddChat("assistant", ResponseText("Screen operations were accepted. Started tracked jobs were checked through completion. Check MCAT for other processing or confirmation dialogs.", "画面操作を実行しました。追跡対象の処理は完了まで確認しました。MCATに追加の処理や確認ダイアログが表示されている場合は確認してください。"), "local_response: ui_done", true); break;
                        }
                        // This is checked per plan because one round can return many plans. The
                        // round check above only runs between rounds.
                        if (completed.Count >= 48) throw new InvalidOperationException("The operation limit was reached. Send an instruction to continue.");
                        if (plans.Count > 1) AddLog("Operation " + (index + 1) + "/" + plans.Count + ": " + plan.Message);
                        SetOperationStage("Running operation (" + (completed.Count + 1) + ")");
                        // Awaiting an empty Background dispatcher call lets the log line and stage
                        // text render before the operation starts.
                        await Dispatcher.InvokeAsync(delegate { }, System.Windows.Threading.DispatcherPriority.Background);
                        cancellation.Token.ThrowIfCancellationRequested();
                        await ExecutePlannedOperationAsync(plan, requested, cancellation.Token);
                        if (SupportCommandCatalog.IsSurfaceAction(plan)) {
                            // Waiting for ApplicationIdle lets the UI finish reacting to a surface
                            // action before the surface failure is checked again.
                            await Dispatcher.InvokeAsync(delegate { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                            ThrowSurfaceFailure();
                        }
                        completed.Add(plan);
                        // A clarify plan stops the round. refresh stays false, so the outer loop
                        // ends and the clarification is kept below.
                        if (plan.Action == "clarify") break;
                        // After the assistant's own data or surface change, the state baseline is
                        // captured again. Otherwise the staleness check would reject the next
                        // plan.
                        if (interactionState != null && (SupportCommandCatalog.ChangesDataContext(plan) || SupportCommandCatalog.IsSurfaceAction(plan))) interactionState = host.CaptureInteractionState(false);
                        lastOperation = plan.Action + ":" + plan.Folder;
                    }
                    if (!refresh) break;
                    localStatus = LocalStatus();
                }
                // plan holds the last plan reached. Only a clarify keeps the request, attachments
                // and history for a follow-up; any other end completes the attachments.
                if (plan != null && plan.Action == "clarify") RetainClarification(requested, plan.Message, requestAttachments, priorHistory, completed);
                else { CompleteComposerAttachments(requestAttachments); ClearPendingClarification(false); }
            }
            catch (OperationCanceledException) { AddLog("Cancelled or the API timed out. Remaining operations will not run; completed operations are retained."); AddChat("assistant", ResponseText("Processing was cancelled or the API timed out. No subsequent operations were run.", "処理を取り消したか、APIの待機時間を超えました。後続の操作は実行していません。"), "local_cancelled: " + (plan == null ? "planning" : plan.Action) + "; samples=" + DiagnosticSampleCount(), true); }
            catch (Exception ex) { AddLog("Processing stopped: " + ex.Message); AddChat("assistant", ResponseText("Could not complete the operation. ", "処理を完了できませんでした。詳細: ") + ex.Message + ResponseText(" No subsequent operations were run.", " 後続の操作は実行していません。"), "local_failed: " + (plan == null ? "planning" : plan.Action) + "; samples=" + DiagnosticSampleCount(), !ContainsLocalRetentionTimeResult(plan)); }
            finally { FinishOperation(); }
        }
        /// <summary>
        /// When set, this replaces the host for time series, heatmap and the generic operations
        /// below. They then run without an MCAT host.
        /// </summary>
        internal Func<AssistantPlan, CancellationToken, Task<string>> SupportOperationOverride { get; set; }
        /// <summary>
        /// Dispatches on plan.Action, and each branch posts its own chat reply. The order matters:
        /// help and clarify are handled before the generic branch, and load_folder, analyze_folder
        /// and analyze_current fall through to the last part, which replaces samples and rules.
        /// </summary>
        async Task ExecutePlannedOperationAsync(AssistantPlan plan, string requested, CancellationToken token) {
            token.ThrowIfCancellationRequested();
            if (plan.Action == "show_analysis_history" || plan.Action == "show_previous_analysis") {
                string message = await ShowAnalysisHistoryAsync(plan.Action == "show_previous_analysis", token);
                AddChat("assistant", message, "local_success: " + plan.Action, true); return;
            }
            if (plan.Action == "classify_compounds") {
                await ClassifyCompoundsAsync(plan, token);
                return;
            }
            if (plan.Action == "show_classification") {
                await PrepareSummaryAsync(token);
                Recalculate(); AddChat("assistant", ShowSummaryPopup(true), "local_success: show_classification", true); return;
            }
            if (plan.Action == "show_time_series" || plan.Action == "show_heatmap") {
                // If host is null, the throw expression ends the call. Otherwise the tuple first
                // runs EnsureCurrentDataState, then starts the heatmap or time-series call, and
                // only Item2, the task, is awaited.
                string message = SupportOperationOverride != null ? await SupportOperationOverride(plan, token) :
                    host == null ? throw new InvalidOperationException("Load measurement data before displaying a time series.") :
                    await (EnsureCurrentDataState(), plan.Action == "show_heatmap" ? host.ShowSupportHeatmapAsync(plan.Target, plan.Value, token, rules) :
                    host.ShowSupportTimeSeriesAsync(plan.Target, plan.Value, token, rules)).Item2;
                token.ThrowIfCancellationRequested();
                AddChat("assistant", message, "local_success: " + plan.Action + "; measured_values_kept_local", true); return;
            }
            if (plan.Action == "explain_current" || plan.Action == "show_memory" || plan.Action == "open_manual") {
                // Guidance comes from a delegate the main window supplies, so without it these
                // actions cannot run.
                if (guideAction == null) throw new InvalidOperationException("Open operation guidance from the main MCAT window.");
                string message = guideAction(plan.Action);
                if (string.IsNullOrWhiteSpace(message)) throw new InvalidOperationException("Could not obtain operation guidance. Please repeat your instruction.");
                ShowGuidance(message, false); tabs.SelectedItem = guidanceTab;
                AddChat("assistant", message, "local_response: " + plan.Action + "; support_guidance_shown", true); return;
            }
            if (plan.Action == "help" || plan.Action == "clarify") {
                // When the request carried images or references, the model's answer is shown as
                // is. No local guide or manual is substituted.
                if (activeComposerRequest.Any(item => item.Image != null || item.Reference != null)) {
                    AddChat("assistant", plan.Message, "local_response: " + plan.Action + "; attachment_result_kept_local; no_local_operation", false);
                    return;
                }
                // When a manual was shared with this plan, the API's help answer is shown in the
                // guidance tab too.
                if (plan.Action == "help" && currentPlanManual != null) {
                    ShowGuidance(plan.Message, false); tabs.SelectedItem = guidanceTab;
                    AddChat("assistant", plan.Message, "local_response: help; grounded_in_shared_manual; no_local_operation\n" + plan.Message, true); return;
                }
                string localGuide = null;
                // The local search runs off the UI thread. A failure is only logged, and the reply
                // falls back to plan.Message.
                if (guideSearch != null && plan.Action == "help") {
                    try { localGuide = await Task.Run(() => guideSearch(requested)); } catch (Exception ex) { AddLog("Could not search local instructions: " + ex.Message); }
                    token.ThrowIfCancellationRequested();
                }
                if (!string.IsNullOrWhiteSpace(localGuide)) {
                    ShowGuidance(localGuide, false); tabs.SelectedItem = guidanceTab;
                    AddChat("assistant", localGuide, "local_response: help; local_manual_guidance_shown; no_local_operation", true);
                    return;
                }
                AddChat("assistant", plan.Message, "local_response: " + plan.Action + "; no_local_operation\n" + plan.Message, true); return;
            }
            AddLog(plan.Message);
            // Speech stop and replay are only logged. Every other support command also gets a chat
            // confirmation.
            if (plan.Action == "support_control") { ExecuteSupportControl(plan); if (plan.Target == "action" && (plan.Value == "stop_speaking" || plan.Value == "replay")) AddLog("Speech command accepted."); else AddChat("assistant", ResponseText("AI Support command accepted.", "AIサポートの設定を変更しました。"), "local_success: support_control", true); return; }
            // The tag records that local values stay out of history.
            if (SupportCommandCatalog.IsSurfaceAction(plan)) { string reply = await ExecuteSupportSurfaceAsync(plan, token); AddChat("assistant", reply, "local_response: " + plan.Action + "; UI_operation_acknowledged; local_values_not_in_history", false); return; }
            if (plan.Action == "set_voice") {
                // Only "api" and "windows" are accepted here, mapped to index 1 and 0; any other
                // provider value reaches the throw.
                if (plan.Target == "provider" && (plan.Value == "windows" || plan.Value == "api")) speechProvider.SelectedIndex = plan.Value == "api" ? 1 : 0;
                else if (plan.Target == "personality" && !string.IsNullOrWhiteSpace(plan.Value) && !ContainsSecret(plan.Value)) speechPersonality.Text = ApiAssistantSpeech.NormalizePersonality(plan.Value);
                else throw new InvalidOperationException("Choose Windows or API speech, or describe the voice style in words.");
                SavePreferences(); UpdateControls();
                AddChat("assistant", ResponseText("Speech settings updated.", "読み上げ設定を変更しました。"), "local_success: set_voice", true); return; }
            // The state is verified first so a summary from older data is not shown.
            if (plan.Action == "show_results") { EnsureCurrentDataState(); if (result == null) throw new InvalidOperationException("There are no summary results to display. Run analysis or summarization first."); AddChat("assistant", ShowSummaryPopup(false), "local_success: show_results; samples=" + CurrentSampleCount(), true); return; }
            if (plan.Action == "export_results") {
                EnsureCurrentDataState();
                if (result == null) throw new InvalidOperationException("There are no summary results to save. Run analysis or summarization first.");
                // WriteNew receives the target, extension, base name and a writer callback, and
                // returns the path that was written. That path is what gets logged and reported.
                string saved = SupportFilePaths.WriteNew(plan.Target, ".csv", "lipid-class-area", path => LipidClassSummary.SaveCsv(path, result));
                AddLog("CSV saved to: " + saved); AddChat("assistant", ResponseText("Summary results saved as CSV: ", "集計結果をCSVに保存しました: ") + saved, "local_success: export_results", true); return;
            }
            if (plan.Action == "summarize_current") { await PrepareSummaryAsync(token); Recalculate(); AddChat("assistant", samples.Count + ResponseText(" samples summarized by class peak area ratio. ", "サンプルのクラス別ピーク面積比を集計しました。 ") + ShowSummaryPopup(false), "local_success: summarize_current:current; samples=" + samples.Count + "; summary_ready=true", true); return; }
            // Every action except the three that load or analyze a folder is handled in this
            // branch. Host-less runs need SupportOperationOverride.
            if (!new[] { "load_folder", "analyze_folder", "analyze_current" }.Contains(plan.Action)) {
                string message;
                if (SupportOperationOverride != null) message = await SupportOperationOverride(plan, token);
                else if (host == null) throw new InvalidOperationException("Open this from the main MCAT window.");
                else if (new[]{"sheet_summary","export_sheet","set_lipid_class","set_class_include"}.Contains(plan.Action)) {
                    // These four actions need current data and a prepared summary before they
                    // touch rules or results.
                    EnsureCurrentDataState(); await PrepareSummaryAsync(token);
                    if (plan.Action == "set_lipid_class" || plan.Action == "set_class_include") {
                        // Names match case-insensitively, and exactly one rule must match. For
                        // example, two rules that differ only in case give a count of 2 and are
                        // rejected.
                        var affected = rules.Where(r => string.Equals(r.Compound, plan.Target, StringComparison.OrdinalIgnoreCase)).ToList();
                        if (affected.Count != 1) throw new InvalidOperationException("Use the exact compound name shown in the classification table.");
                        if (plan.Action == "set_lipid_class") {
                            // The length is checked before trimming, so a value of 101 characters
                            // that includes spaces is rejected.
                            if (string.IsNullOrWhiteSpace(plan.Value) || plan.Value.Length > 100) throw new InvalidOperationException("Specify a lipid class name of 1 to 100 characters.");
                            affected[0].LipidClass = plan.Value.Trim();
                        } else {
                            if (plan.Value != "on" && plan.Value != "off") throw new InvalidOperationException("Specify whether to include or exclude the compound.");
                            affected[0].Include = plan.Value == "on"; }
                        // Items.Refresh redraws the edited rule in the grid. Recalculate then
                        // rebuilds the result from the changed rules.
                        rulesGrid.Items.Refresh(); Recalculate();
                        message = ResponseText("Class changes applied and results recalculated. ", "クラス変更を適用し、結果を再計算しました。 ") + ShowSummaryPopup(true); }
                    else { Recalculate(); message = plan.Action == "export_sheet" ? host.ExportSupportLipidClassSheet(result, plan.Target) : ShowSummaryPopup(false); }
                }
                else if (plan.Action == "compound_details") message = await host.ShowSupportCompoundDetailsAsync(plan.Target, token);
                else if (plan.Action == "list_samples" || plan.Action == "list_compounds") message = host.ListSupportData(plan.Action);
                else if (new[]{"save_project","load_project","import_areas","export_areas","set_threshold","set_xic_file"}.Contains(plan.Action)) message = await host.ExecuteSupportFileOperationAsync(plan, token);
                else message = await host.ExecuteSupportOperationAsync(plan, ExecutionFolder, new Progress<string>(AddLog), token);
                // The state is verified again after the host call, so a reply is not posted for
                // data that changed meanwhile.
                token.ThrowIfCancellationRequested(); EnsureCurrentDataState();
                string resultSource = ContainsLocalRetentionTimeResult(plan) ? "; rt_values_and_measurements_kept_local" : "";
                AddChat("assistant", LocalOperationReply(plan, message), "local_success: " + plan.Action + "; samples=" + CurrentSampleCount() + resultSource, !ContainsLocalRetentionTimeResult(plan)); return;
            }
            if (host == null) throw new InvalidOperationException("Open this from the main MCAT window.");
            // Because of short-circuiting, EnsureCurrentDataState runs only for analyze_current.
            // Earlier rules are cloned only when the data is current and rules exist.
            var previousRules = plan.Action == "analyze_current" && EnsureCurrentDataState() && rules != null ? rules.Select(CloneRule).ToList() : null;
            // The old data is cleared before the host call. The catch clears it again and
            // rethrows, so a failure never leaves half-loaded samples and rules.
            ClearDataState();
            try { samples = await host.ExecuteChatGptPlanAsync(plan, ExecutionFolder, new Progress<string>(AddLog), token); token.ThrowIfCancellationRequested(); CaptureSummaryState(); rules = LipidClassSummary.CreateRules(samples);
                // Names are matched exactly (ordinal). A compound seen before gets a clone of its
                // earlier, possibly edited rule; a new compound keeps its generated rule.
                // Duplicate earlier names make ToDictionary throw, and the catch then clears the
                // state.
                if (previousRules != null) { var previousByName = previousRules.ToDictionary(r => r.Compound, StringComparer.Ordinal); rules = rules.Select(r => previousByName.ContainsKey(r.Compound) ? CloneRule(previousByName[r.Compound]) : r).ToList(); }
                // The argument tells the restore whether earlier rules were carried over.
                rulesGrid.ItemsSource = rules; await TryRestoreAnalysisAsync(previousRules != null, token);
                // load_folder stops after loading rules, before any Recalculate, so no summary
                // exists yet.
                if (plan.Action == "load_folder") { AddChat("assistant", samples.Count + ResponseText(" samples loaded. You can now request analysis. Loading did not run new analysis or summarization.", "サンプルを読み込みました。解析を続けられます。読み込みの段階では新しい解析や集計は実行していません。"), "local_success: load_folder:" + plan.Folder + "; samples=" + samples.Count, true); return; }
                Recalculate();
                var summaryPopup = ShowSummaryPopup(false);
                AddChat("assistant", (plan.Action == "summarize_current" ? "" : host.LastSupportPickExplanation) + samples.Count + ResponseText(" samples summarized by class peak area ratio. Review proposed classes and the exclusion of internal standards. ", "サンプルのクラス別ピーク面積比を集計しました。分類候補と内部標準の除外を確認してください。 ") + summaryPopup, "local_success: " + plan.Action + ":" + plan.Folder + "; samples=" + samples.Count + "; summary_ready=true", true); } catch { ClearDataState(); throw; }
        }
        /// <summary>
        /// Rebuilds the summary from samples and rules. It throws when MCAT data is stale and
        /// returns without change when either input is missing.
        /// </summary>
        void Recalculate() {
            if (!EnsureCurrentDataState()) throw new InvalidOperationException("MCAT data changed. Summarize the current data.");
            if (samples == null || rules == null) return;
            // Pending cell and row edits are committed first so edits still in the rules grid
            // count in the summary.
            rulesGrid.CommitEdit(DataGridEditingUnit.Cell,true); rulesGrid.CommitEdit(DataGridEditingUnit.Row,true);
            // A usable restored analysis is kept as is, and only the save button is updated.
            if (CanUseRestoredAnalysis()) { save.IsEnabled=!busy; return; }
            InvalidateResult();
            result = LipidClassSummary.Summarize(samples, rules);
            resultGrid.ItemsSource = result.Rows; CaptureSummaryState(); SaveAnalysisHistory();
            AddLog("Summary: " + samples.Count + " samples / " + result.Rows.Count + " class rows. " + result.Definition);
            // At most 100 notes are logged. For example, 150 notes give 100 log lines plus one
            // line pointing to the CSV.
            foreach (string note in result.Notes.Take(100)) AddLog(note); if (result.Notes.Count > 100) AddLog("Additional notes will be included in the CSV.");
            save.IsEnabled = !busy;
        }
        /// <summary>
        /// Returns false when there is no result or the dialog is cancelled, and throws when the
        /// data is stale.
        /// </summary>
        bool Save() {
            if (!EnsureCurrentDataState()) throw new InvalidOperationException("MCAT data changed. Summarize the current data before saving.");
            if (result == null) return false;
            // The suggested name uses the local time, so each save proposes a new file name.
            var dialog = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = "lipid-class-area-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".csv" };
            if (dialog.ShowDialog(this) != true) return false;
            // Checked again because the data or result can change while the modal dialog is open.
            if (!EnsureCurrentDataState() || result == null) throw new InvalidOperationException("MCAT data changed. Summarize the current data before saving.");
            LipidClassSummary.SaveCsv(dialog.FileName, result);
            AddLog("CSV saved: " + dialog.FileName); return true;
        }
        /// <summary>
        /// Clears the queue, clarification and speech even when no operation runs. The log message
        /// tells which case applies: nothing running, key vault work still finishing, or a normal
        /// cancel.
        /// </summary>
        void CancelCurrent() { ClearInstructionQueue(); ClearPendingClarification(true); operationCancelRequested = true; StopSpeaking(); cancellation?.Cancel(); AddLog(cancellation == null ? "Queued instructions, speech and guidance stopped." : vaultBusy ? "Cancellation requested. Waiting for key saving or deletion to finish safely." : "Cancellation requested. Stopping; completed operations are retained."); UpdateControls(); }
        void LoadPreferences() {
            if (host == null) return;
            try {
                // Preferences sit in the same directory as the vault file.
                var file = Path.Combine(Path.GetDirectoryName(vault.FilePath), "preferences.json");
                // A missing file, or one over 64 KiB, is skipped silently and the current control
                // values stay.
                if (!File.Exists(file) || new FileInfo(file).Length > 65536) return;
                // Any read or parse error falls to the catch, which only logs.
                var values = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string,string>>(File.ReadAllText(file));
                ApplyPreferences(values);
            } catch { AddLog("Could not load previous folder, model or speech settings. Enter the required settings."); }
        }
        void ApplyPreferences(Dictionary<string,string> data) {
            // Keys missing from the file leave their controls unchanged.
            if (data == null) return;
            string value;
            // A blank model value is ignored, but a blank folder clears the folder box.
            if (data.TryGetValue("folder", out value)) folder.Text = value ?? ""; if (data.TryGetValue("model", out value) && !string.IsNullOrWhiteSpace(value)) model.Text = value;
            if (data.TryGetValue("responseLanguage", out value)) responseLanguage.SelectedIndex = AssistantLanguage.Normalize(value) == "ja" ? 1 : 0;
            // Boolean values that do not parse leave the checkbox unchanged.
            bool parsed; if (data.TryGetValue("readAloud", out value) && bool.TryParse(value, out parsed)) readAloud.IsChecked = parsed;
            if (data.TryGetValue("speechProvider", out value)) speechProvider.SelectedIndex = value == "api" ? 1 : 0;
            bool analysisPreference; if (data.TryGetValue("reuseAnalysis", out value) && bool.TryParse(value, out analysisPreference)) reuseAnalysis.IsChecked = analysisPreference;
            // A stored personality containing a secret is replaced with the default text.
            if (data.TryGetValue("speechPersonality", out value)) speechPersonality.Text = ContainsSecret(value ?? "") ? "Explain clearly and slowly in a calm voice." : ApiAssistantSpeech.NormalizePersonality(value);
        }
        /// <summary>
        /// Secrets are never written to disk: the folder is saved as empty, the model as
        /// "chat-latest" and the personality as the default text.
        /// </summary>
        Dictionary<string,string> PreferenceData() { return new Dictionary<string, string> { { "folder", ContainsSecret(folder.Text) ? "" : folder.Text.Trim() }, { "model", ContainsSecret(model.Text) ? "chat-latest" : model.Text.Trim() }, { "responseLanguage", SelectedResponseLanguage }, { "readAloud", (readAloud.IsChecked == true).ToString() }, { "reuseAnalysis", (reuseAnalysis.IsChecked == true).ToString() }, { "speechProvider", UsesApiSpeech ? "api" : "windows" }, { "speechPersonality", ContainsSecret(speechPersonality.Text) ? "Explain clearly and slowly in a calm voice." : ApiAssistantSpeech.NormalizePersonality(speechPersonality.Text) } }; }
        /// <summary>
        /// Runs only with a host and after initialization. Errors are logged and never thrown, so a
        /// call inside an operation does not stop it.
        /// </summary>
        void SavePreferences() { if (host == null || !initialized) return; try { var data = PreferenceData(); var folderPath = Path.GetDirectoryName(vault.FilePath); Directory.CreateDirectory(folderPath); File.WriteAllText(Path.Combine(folderPath, "preferences.json"), new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(data)); } catch { AddLog("Could not save folder, model or speech settings. Continuing the operation."); } }
        /// <summary>
        /// While an operation runs, closing is refused and closeAfterCancel is set after
        /// cancelling. Otherwise preferences are saved and the window closes.
        /// </summary>
        void OnClosing(object sender, System.ComponentModel.CancelEventArgs e) { StopSpeaking(); if (hostClosing) return; if (cancellation != null) { closeAfterCancel = true; operationCancelRequested = true; cancellation.Cancel(); e.Cancel = true; UpdateControls(); AddLog(vaultBusy ? "This window will close after key protection finishes." : "This window will close after processing stops."); return; } SavePreferences(); }
        /// <summary>
        /// hostClosing makes repeated calls return at once. Preferences are saved before it is set,
        /// because SavePreferences still needs the host.
        /// </summary>
        internal void ShutdownForHostClose() {
            if (hostClosing) return;
            SavePreferences();
            hostClosing = true;
            ClearInstructionQueue();
            DisposeSupportSurface();
            DisposeSpeechAndGuidance();
            // hostClosing is already set, so OnClosing returns early and the Close below is not
            // refused while the cancellation finishes.
            closeAfterCancel = true;
            cancellation?.Cancel();
            // The key, password, history and attachments are cleared so nothing from the session
            // outlives the window.
            key.Clear(); protectionPassword.Clear(); history.Clear(); ClearPendingClarification(false); ClearComposerAttachments(); activeComposerRequest = new AssistantComposerAttachment[0];
            Close();
        }
        /// <summary>
        /// Index 1 is Japanese and any other index is English, matching the item order added below.
        /// </summary>
        string SelectedResponseLanguage { get { return responseLanguage.SelectedIndex == 1 ? "ja" : "en"; } }
        /// <summary>
        /// During a run the language captured at start wins over the live selector.
        /// </summary>
        string ExecutionResponseLanguage { get { return activeResponseLanguage ?? SelectedResponseLanguage; } }
        void InitializeResponseLanguageInput(Panel settingsPanel) {
            responseLanguage.Items.Add("English");
            responseLanguage.Items.Add("Japanese");
            responseLanguage.SelectedIndex = 0;
            responseLanguage.ToolTip = "Choose the default language for AI answers and clarification questions. This preference is saved.";
            AddField(settingsPanel, "AI response language", responseLanguage);
            settings.Add(responseLanguage);
            // Changes made while initialized is false do nothing here. After that, a change
            // cancels any running operation, drops queued work and clarifications, and resets
            // speech, so later replies use the new language.
            responseLanguage.SelectionChanged += delegate {
                if (!initialized) return;
                if (cancellation != null) cancellation.Cancel();
                ClearInstructionQueue();
                ClearPendingClarification(true);
                StopSpeaking();
                ResetApiSpeech();
                SavePreferences();
                AddChat("assistant", ResponseText("AI replies will use English by default. Enter an instruction to continue.", "AIの回答・確認質問は基本的に日本語になります。指示を入力してください。"), null, true);
                UpdateControls();
            };
        }
    }
}
