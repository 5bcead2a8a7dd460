/*
 * Applies text-entered peak ranges to compound data, writes and colours the compound sheet cells,
 * and drives AI training in an external trainer process. StartSupportTraining checks the
 * preconditions, exports the checked compounds to a JSON input file, creates a job and a session,
 * and then starts RunSupportTrainingCoreAsync without awaiting it. That method runs the trainer on
 * a worker thread through RunAiTrainingProcessControlled, which builds the command line, logs
 * every output line and parses the trainer's summary. The method then completes, cancels or fails
 * the job and resets the shared trainingSession on a UI dispatcher. The training window and every
 * open Window2 read that shared session to decide whether their training controls are enabled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ComponentAnalysisEditor;

namespace ComponentAnalysisEditor
{
    public partial class Window2 : Window
    {
        /// <summary>
        /// Returns false only for null data, or for blank range text when clearWhenEmpty is false.
        /// Otherwise it rebuilds Areas from scratch and returns true. The defaults for area value
        /// and threshold come from entry 0 of their texts, falling back to the data's current
        /// values. If no ranges parse, the data is cleared through one of two paths, chosen by
        /// whether it had a peak range. If it has ranges, each range becomes one area, up to the
        /// configured maximum, and the summary is updated from the areas afterwards.
        /// </summary>
        private static bool ApplyAreaRangeText(CompoundData data, string rangeText, string areaValueText, string thresholdText, bool clearWhenEmpty)
        {
            if (data == null) return false;
            if (string.IsNullOrWhiteSpace(rangeText) && !clearWhenEmpty) return false;
            // Areas may be null on new data, so the list is created here before Clear runs on it.
            if (data.Areas == null) data.Areas = new List<AreaData>();
            string defaultAreaValue = CompoundData.NormalizeAreaValueForUse(GetIndexedText(areaValueText, 0, data.Area_value));
            string defaultThreshold = NormalizeThreshold(GetIndexedText(thresholdText, 0, data.Intensity_threshold));
            List<Tuple<double, double>> ranges = ParseAreaRanges(rangeText);
            // Read before Areas is cleared, so that the choice of clearing path below reflects the
            // selection as it was before this edit.
            bool hadPeakRange = data.HasPeakRange;
            data.Areas.Clear();
            if (ranges.Count == 0)
            {
                if (hadPeakRange) data.ClearPeakSelection(defaultThreshold, defaultAreaValue);
                else data.ClearAreasCore(defaultThreshold, defaultAreaValue, false);
                return true;
            }
            // Ranges past this limit are dropped. For example, three parsed ranges with a maximum
            // of 2 add only the first two areas.
            int maxAreaCount = CompoundData.GetConfiguredMaxAreaCount();
            for (int index = 0; index < ranges.Count && index < maxAreaCount; index++)
            {
                // Each area looks up its own entry by index and falls back to the entry-0 defaults
                // when it has none.
                string areaValue = CompoundData.NormalizeAreaValueForUse(GetIndexedText(areaValueText, index, defaultAreaValue));
                string threshold = NormalizeThreshold(GetIndexedText(thresholdText, index, defaultThreshold));
                data.AddArea(ranges[index].Item1, ranges[index].Item2, threshold, areaValue);
            }
            // Runs only after every area has been added, so the summary is built from the complete
            // list.
            data.ApplyAreasToSummary();
            return true;
        }

        /// <summary>
        /// Picks the value for a zero-based index from a list separated by ';', a full-width
        /// semicolon, '、' or a line break. Text with a single part and no colon is returned whole,
        /// so one value applies to every index. An item written as "key:value" whose numeric key
        /// equals index+1 is returned at once. Otherwise every item counts by position, keyed or
        /// not. For example, "a;b;c" at index 1 gives "b", "1:5;2:7" at index 1 gives "7", and
        /// "a;b" at index 5 gives the fallback. Blank text also gives the fallback, and a null
        /// fallback becomes "".
        /// </summary>
        private static string GetIndexedText(string text, int index, string fallback)
        {
            if (string.IsNullOrWhiteSpace(text)) return fallback ?? "";
            // CR is turned into LF, so CRLF, CR and LF line endings all split the same way once
            // empty entries are removed.
            string normalized = text.Replace("；", ";").Replace("、", ";").Replace("\r", "\n");
            string[] parts = normalized.Split(new[] { ';', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length <= 1 && !normalized.Contains(":")) return text.Trim();
            List<string> values = new List<string>();
            foreach (string part in parts)
            {
                string item = part.Trim();
                int separator = item.IndexOf(':');
                if (separator >= 0)
                {
                    string key = item.Substring(0, separator).Trim();
                    string value = item.Substring(separator + 1).Trim();
                    int number;
                    if (int.TryParse(key, out number) && number == index + 1) return value;
                    values.Add(value);
                }
                else
                {
                    values.Add(item);
                }
            }
            // The positional lookup counts keyed values too, in the order they appeared.
            if (index >= 0 && index < values.Count) return values[index];
            return fallback ?? "";
        }

        /// <summary>
        /// Blank or unparseable text becomes "0". Parsed numbers are rewritten with invariant
        /// formatting, so under a comma-decimal culture "1,5" is stored as "1.5".
        /// </summary>
        private static string NormalizeThreshold(string text)
        {
            double value;
            if (TryParseDoubleFlexible(text, out value)) return value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return "0";
        }

        /// <summary>
        /// The invariant culture is tried first, so '.' decimals always parse. NumberStyles.Float
        /// has no thousands separator, which lets "1,5" fail that attempt and then be read as a
        /// decimal by a comma-decimal current culture. Null is treated as empty and fails both
        /// attempts.
        /// </summary>
        private static bool TryParseDoubleFlexible(string text, out double value)
        {
            if (double.TryParse((text ?? "").Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value)) return true;
            return double.TryParse((text ?? "").Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out value);
        }

        private static string FormatDouble(double value, int digits)
        {
            // Rounds half away from zero rather than to even, so 2.5 with 0 digits gives "3". The
            // result is always written with a '.' decimal separator.
            return Math.Round(value, digits, MidpointRounding.AwayFromZero).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reduces the sheet areas to a single Ja value. Any "1" wins at once; otherwise "2", "3"
        /// and "4" win in that order. Areas that are all "5" give "5", and a mix of "5" with other
        /// values gives "0". For example, {"5","3"} gives "3" and {"5",""} gives "0". With no
        /// areas, or no recognised values at all, the compound's own Ja is returned.
        /// </summary>
        private static string GetWorstJaState(CompoundData data)
        {
            List<AreaData> areas = GetSheetAreas(data);
            bool hasTwo = false;
            bool hasThree = false;
            bool hasFour = false;
            foreach (AreaData area in areas)
            {
                if (area.Ja == "1") return "1";
                if (area.Ja == "2") hasTwo = true;
                else if (area.Ja == "3") hasThree = true;
                else if (area.Ja == "4") hasFour = true;
            }
            if (hasTwo) return "2";
            if (hasThree) return "3";
            if (hasFour) return "4";
            if (areas.Count > 0)
            {
                if (areas.All(area => area.Ja == "5")) return "5";
                if (areas.Any(area => area.Ja == "5")) return "0";
            }
            return data.Ja;
        }

        /// <summary>
        /// Only "5" uses white text on a black fill; every other value uses black text. Values
        /// outside "1"–"5", including "0", get a white fill.
        /// </summary>
        private static void SetRangeCellColor(SpreadsheetGear.IRange cell, string ja)
        {
            cell.Font.Color = ja == "5" ? SpreadsheetGear.Color.FromArgb(255, 255, 255) : SpreadsheetGear.Color.FromArgb(0, 0, 0);
            switch (ja)
            {
                case "1":
                    cell.Interior.Color = SpreadsheetGear.Color.FromArgb(255, 220, 220);
                    break;
                case "2":
                    cell.Interior.Color = SpreadsheetGear.Color.FromArgb(255, 255, 210);
                    break;
                case "3":
                    cell.Interior.Color = SpreadsheetGear.Color.FromArgb(230, 255, 230);
                    break;
                case "4":
                    cell.Interior.Color = SpreadsheetGear.Color.FromArgb(200, 200, 200);
                    break;
                case "5":
                    cell.Interior.Color = SpreadsheetGear.Color.FromArgb(0, 0, 0);
                    break;
                default:
                    cell.Interior.Color = SpreadsheetGear.Color.FromArgb(255, 255, 255);
                    break;
            }
        }

        /// <summary>
        /// Without a change list the whole analysis data is rebuilt from the model; with one, only
        /// those compounds are refreshed. The main window is then told which sheet made the edit.
        /// This step is skipped when the application's main window is not a MainWindow.
        /// </summary>
        private void SynchronizeAfterSheetEdit(IReadOnlyCollection<CompoundData> changes = null)
        {
            if (changes == null) RefreshAnalysisDataFromModel();
            else RefreshAnalysisDataForChanges(changes);
            (Application.Current?.MainWindow as MainWindow)?.SynchronizeAnalysisSheets(this, changes);
        }

        internal void RefreshAnalysisDataFromModel()
        {
            // Always rebuilds from the full sample list held by DataManager.
            RefreshPredictionSheets(DataManager.Instance.Samples);
        }

        private void RefreshPredictionSheets(List<Sample> samples)
        {
            SynchronizeEditWorkbook(samples);
        }

        /// <summary>
        /// Fills the header row (row 0) for sheets with ID and Compound name columns; data rows
        /// start at row 1.
        /// </summary>
        private static void WriteTwoColumnSheetHeaders(SpreadsheetGear.IRange cells)
        {
            cells[0, 0].Formula = "ID";
            cells[0, 1].Formula = "Compound name";
        }

        private static void WriteThreeColumnSheetHeaders(SpreadsheetGear.IRange cells)
        {
            cells[0, 0].Formula = "ID";
            cells[0, 1].Formula = "Compound name";
            cells[0, 2].Formula = "comment";
        }

        private static void WriteTwoColumnSheetRow(SpreadsheetGear.IRange cells, int row, CompoundData data)
        {
            // Column 0 holds the compound Id as text and column 1 holds the name, matching the
            // headers written above.
            cells[row, 0].Formula = Convert.ToString(data.Compound.Id);
            cells[row, 1].Formula = data.Compound.Name;
        }

        private static void WriteThreeColumnSheetRow(SpreadsheetGear.IRange cells, int row, CompoundData data)
        {
            cells[row, 0].Formula = Convert.ToString(data.Compound.Id);
            cells[row, 1].Formula = data.Compound.Name;
            WriteCommentCell(cells[row, 2], data.Comment);
        }

        /// <summary>
        /// Empty or null text clears the cell. Any other text gets a leading apostrophe, so the
        /// spreadsheet stores it as literal text rather than as a formula or number (for example
        /// "=1+1" or "007").
        /// </summary>
        private static void WriteCommentCell(SpreadsheetGear.IRange cell, string text)
        {
            cell.Formula = string.IsNullOrEmpty(text) ? "" : "'" + text;
        }

        /// <summary>
        /// False both when no session exists and when the existing session reports that it is no
        /// longer running.
        /// </summary>
        internal static bool HasActiveTrainingSession
        {
            get { return trainingSession != null && trainingSession.IsRunning; }
        }

        /// <summary>
        /// Works on a copy of ActiveWindows, so windows that open or close during the refresh do
        /// not break the loop. A failure in one window is traced, and the remaining windows are
        /// still refreshed.
        /// </summary>
        private static void RefreshOpenAiButtonAvailability()
        {
            foreach (Window2 window in ActiveWindows.ToArray())
            {
                try { window.RefreshAiButtonAvailability(); }
                catch (Exception exception) { Trace.WriteLine("MCAT training button refresh: " + exception.Message); }
            }
        }
        /// <summary>
        /// Records this window as the preferred host and reuses the training window unless it is
        /// missing or closed. The Start callback chooses its host when clicked: the recorded window
        /// if it is still active, otherwise the last active window, and it throws if none is open.
        /// Pause, Resume and Cancel are forwarded to the running session as text commands.
        /// </summary>
        internal void ShowAiTrainingWindow()
        {
            trainingStartHost = this;
            if (Application.Current == null) return;
            if (trainingWindow == null || trainingWindow.IsClosed)
            {
                trainingWindow = new AiTrainingWindow(
                    () =>
                    {
                        Window2 host = ActiveWindows.Contains(trainingStartHost)
                            ? trainingStartHost
                            : ActiveWindows.LastOrDefault();
                        if (host == null) throw new InvalidOperationException("Open the Edit Sheet before starting training.");
                        host.StartSupportTraining("auto", null);
                    },
                    () => RequestTrainingControl("PAUSE"),
                    () => RequestTrainingControl("RESUME"),
                    () => RequestTrainingControl("CANCEL"));
                Window owner = Application.Current.MainWindow;
                // An owner is set only while the main window is visible; otherwise the training
                // window opens without one.
                if (owner != null && owner.IsVisible) trainingWindow.Owner = owner;
            }
            RefreshAiTrainingWindowSettings();
            trainingWindow.Show();
            // Restores a minimized window before activating it, so a reused window comes back into
            // view.
            if (trainingWindow.WindowState == WindowState.Minimized) trainingWindow.WindowState = WindowState.Normal;
            trainingWindow.Activate();
        }

        /// <summary>
        /// Leaves the text alone while a session is active, so the running session's display is not
        /// replaced. Otherwise it reloads the config: mode 1 shows the AI Train settings and
        /// enables Start, mode 2 shows the Meta Train notice, and any other mode shows the disabled
        /// notice. In both non-1 cases Start stays disabled.
        /// </summary>
        private static void RefreshAiTrainingWindowSettings()
        {
            if (trainingWindow == null || trainingWindow.IsClosed || HasActiveTrainingSession) return;
            AppConfig.Load();
            int trainMode = AppConfig.GetAiTrainMode();
            if (trainMode != 1)
            {
                trainingWindow.SetReady(trainMode == 2
                    ? "Meta Train is selected. Use Meta Train in Edit Sheet to update ONNX metadata."
                    : "Training is disabled. Select AI Train or Meta Train in Setting.",
                    false);
                return;
            }
            trainingWindow.SetReady("Checked chromatograms with a peak range are positive teachers; those without a range are negative teachers. Saved teachers and models are reused for additional training."
                + "\nDevice: " + AppConfig.GetAiTrainDevice().ToUpperInvariant()
                + ", Epochs: " + AppConfig.config_AiTrainEpochs
                + ", Batch mode: " + AppConfig.GetAiTrainBatchMode()
                + ", Manual/CPU batch size: " + AppConfig.config_AiTrainBatchSize
                + ", Learning rate: " + AppConfig.config_AiLearningRate.ToString("G", System.Globalization.CultureInfo.InvariantCulture)
                + ". Settings and checked teachers are captured when Start is pressed.", true);
        }
        /// <summary>
        /// Commands sent without a running session are ignored rather than queued.
        /// </summary>
        private static void RequestTrainingControl(string command)
        {
            if (!HasActiveTrainingSession) return;
            trainingSession.Request(command);
        }

        /// <summary>
        /// Copies the session into a local first, so the wait still targets this job even if the
        /// shared field is reset during the await. The window is marked as cancelling before the
        /// request is sent, and the method returns only after the job's completion task finishes.
        /// </summary>
        internal static async System.Threading.Tasks.Task CancelTrainingForShutdownAsync()
        {
            AiTrainingSession session = trainingSession;
            if (session == null || !session.IsRunning) return;
            if (trainingWindow != null) trainingWindow.NotifyControlRequested("CANCEL");
            RequestTrainingControl("CANCEL");
            await session.Job.Completion;
        }

        /// <summary>
        /// The order matters here. The method refuses to start while a Pick or another training job
        /// is running, and it requires config mode 1. It commits any in-progress cell edit, so the
        /// list of checked compounds includes that edit. The resume policy is validated against
        /// compounds with at least 10 series points, checked by distinct ordinal name; this same
        /// array is later used to verify the saved models. Settings are captured once, before the
        /// job starts, so config changes made during training do not affect this run.
        /// </summary>
        internal SupportOperationJob StartSupportTraining(string resume, IProgress<string> externalProgress)
        {
            if (activeInteractivePick != null || SupportOperationTracker.Shared.HasRunningTraining)
                throw new InvalidOperationException("Another Pick or training operation is running.");
            AppConfig.Load();
            if (AppConfig.GetAiTrainMode() != 1) throw new InvalidOperationException("Enable AI Train in Config. The dedicated train_model command does not run Meta Train.");
            CommitPendingSpreadsheetEdit();
            List<CompoundData> trainingTargets = GetAiTrainingTargetCompounds();
            if (trainingTargets.Count == 0) throw new InvalidOperationException("There are no checked chromatograms to train.");
            string modelDir = GetAiModelDirectory();
            // Ordinal distinct means names that differ only in case count as separate compounds.
            string[] compounds = trainingTargets.Where(d => d.SeriesPoints.Length >= 10).Select(d => d.Compound.Name).Distinct(StringComparer.Ordinal).ToArray();
            SupportTrainingResumePolicy.Validate(modelDir, compounds, resume, IsLearnedSupportModel);
            GetAiTrainerExecutablePath();
            int recordCount;
            int compoundCount;
            string inputPath = ExportSelectedTrainingJson(trainingTargets, GetAiWorkDirectory(), out recordCount, out compoundCount);
            CapturedSupportTrainingSettings captured = new CapturedSupportTrainingSettings();
            SupportOperationJob job = SupportOperationTracker.Shared.Start("train_model");
            AiTrainingSession session = new AiTrainingSession(job);
            // Assigned before ShowAiTrainingWindow, because RefreshAiTrainingWindowSettings
            // (called from there) checks HasActiveTrainingSession before overwriting the window
            // text.
            trainingSession = session;
            try
            {
                ShowAiTrainingWindow();
                trainingWindow?.BeginSession("Job: " + job.Id + ", Device: " + captured.Device.ToUpperInvariant()
                    + ", Compounds: " + compoundCount + ", Selected records: " + recordCount
                    + ", Epochs: " + captured.Epochs + ", Batch mode: " + captured.BatchMode
                    + ", Manual/CPU batch size: " + captured.BatchSize
                    + ", Resume: " + resume);
                SetAiButtonsEnabled(false);
                RefreshOpenAiButtonAvailability();
                ButtonAITrain.Content = "AI Train";
                SetTaskbarIndeterminate(); SetAiStatus("TorchSharp training started. Device: " + captured.Device.ToUpperInvariant() + ", Job: " + job.Id + ", Resume: " + resume + ", Checked compounds: " + compoundCount);
                // Deliberately not awaited, so the job is returned while training runs. Failures
                // after this call are handled inside RunSupportTrainingCoreAsync and do not reach
                // the catch below.
                RunSupportTrainingCoreAsync(session, inputPath, modelDir, compounds, recordCount, compoundCount, resume, captured, externalProgress);
            }
            catch (Exception exception)
            {
                // Undoes the partial start: deletes the exported input, fails the job, closes the
                // session in the window and clears the shared session so the buttons become
                // available again. The exception is then rethrown to the caller.
                SafeDeleteFile(inputPath);
                job.Fail("Training could not start: " + exception.Message);
                trainingWindow?.FinishSession("failed", exception.Message, session.LogPath);
                trainingSession = null;
                RefreshOpenAiButtonAvailability();
                throw;
            }
            return job;
        }

        /// <summary>
        /// True only if the ONNX file holds trained weights and a compound_name metadata entry that
        /// matches ordinally. A metadata-only model, or one named for a different compound, returns
        /// false. The inference session is disposed before the method returns.
        /// </summary>
        private static bool IsLearnedSupportModel(string path, string compound)
        {
            using (Microsoft.ML.OnnxRuntime.InferenceSession inference = new Microsoft.ML.OnnxRuntime.InferenceSession(path))
            {
                string stored;
                return !IsMetadataOnlyOnnx(inference) &&
                    inference.ModelMetadata.CustomMetadataMap.TryGetValue("compound_name", out stored) &&
                    string.Equals(stored, compound, StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// Runs the blocking trainer call on the thread pool. Each progress line is handed to the
        /// UI with Dispatcher.Invoke, which is synchronous, so the output-reading thread waits
        /// until the UI has handled the line. Exit code 0 goes to verification, 130 means
        /// cancelled, and any other code means failed. A thrown exception counts as cancelled if
        /// cancellation was requested, and as failed otherwise.
        /// </summary>
        private async System.Threading.Tasks.Task RunSupportTrainingCoreAsync(
            AiTrainingSession session,
            string inputPath,
            string modelDir,
            string[] names,
            int recordCount,
            int compoundCount,
            string resume,
            CapturedSupportTrainingSettings settings,
            IProgress<string> externalProgress)
        {
            bool success = false;
            try
            {
                AiTrainingProcessResult result = await System.Threading.Tasks.Task.Run(() =>
                    RunAiTrainingProcessControlled(inputPath, modelDir,
                        new Progress<string>(line => Dispatcher.Invoke(() => UpdateSupportTrainingProgress(line, externalProgress))),
                        resume, settings, session));

                if (result.ExitCode == 0)
                {
                    MarkAiTrainingUpdated(session, result, modelDir, names, compoundCount, recordCount, resume, externalProgress);
                    success = true;
                }
                else if (result.ExitCode == 130)
                {
                    session.Job.Cancel("Training cancelled by user. Completed models are retained; partial work was discarded.");
                    ReportExternalTrainingProgress(externalProgress, "Status: Cancelled. Existing models are retained.");
                    ReportExternalTrainingProgress(externalProgress, "Log: " + result.LogPath);
                    SetAiStatus("Model training cancelled. Existing models are retained."
                        + "\nLog: " + result.LogPath);
                }
                else
                {
                    // Detail holds the stderr tail, or the stdout tail when stderr was empty, as
                    // chosen in RunAiTrainingProcessControlled.
                    string message = string.IsNullOrWhiteSpace(result.Detail)
                        ? "Training failed without diagnostic output."
                        : result.Detail.Trim();
                    session.Job.Fail("Status: Failed" + Environment.NewLine + message);
                    ReportExternalTrainingProgress(externalProgress, "Status: Failed");
                    ReportExternalTrainingProgress(externalProgress, message);
                    SetAiStatus("Model training failed."
                        + "\nExit code: " + result.ExitCode + Environment.NewLine + message);
                }
            }
            catch (Exception exception)
            {
                if (session.IsCancellationRequested)
                {
                    session.Job.Cancel("Training cancelled by user.");
                    ReportExternalTrainingProgress(externalProgress, "Status: Cancelled. Existing models are retained.");
                    SetAiStatus("Model training cancelled."
                        + (string.IsNullOrWhiteSpace(session.LogPath) ? "" : Environment.NewLine + "Log: " + session.LogPath));
                    // The return still passes through the finally block, so cleanup happens on
                    // this path too.
                    return;
                }
                session.Job.Fail("Status: Failed" + Environment.NewLine + exception.Message);
                ReportExternalTrainingProgress(externalProgress, "Status: Failed");
                ReportExternalTrainingProgress(externalProgress, exception.Message);
                SetAiStatus("Model training failed: " + exception.Message);
            }
            finally
            {
                // The order of these steps matters. The window is closed out first, then the
                // session is detached and the input file deleted, then the buttons are re-enabled.
                // trainingSession is cleared before the open windows refresh, so they see no
                // active session. The status reports cancellation before failure; success needs
                // the verification step to have completed. The cleanup runs on the training
                // window's dispatcher while that window is open, and on this window's dispatcher
                // otherwise.
                Action finish = () =>
                {
                    trainingWindow?.FinishSession(success ? "success"
                        : session.IsCancellationRequested ? "cancelled" : "failed",
                        session.IsCancellationRequested ? "Training cancelled. Existing models are retained."
                            : success ? "Training completed." : "Training failed.",
                        session.LogPath);
                    session.Detach();
                    SafeDeleteFile(inputPath);
                    SetAiButtonsEnabled(true);
                    ClearTaskbarProgress();
                    trainingSession = null;
                    RefreshOpenAiButtonAvailability();
                };
                if (trainingWindow != null && !trainingWindow.IsClosed) await trainingWindow.Dispatcher.InvokeAsync(finish);
                else Dispatcher.Invoke(finish);
            }
        }

        /// <summary>
        /// Every line goes to the training window and the external progress. Lines that start with
        /// the telemetry prefix are kept out of the job report and the status text.
        /// </summary>
        private void UpdateSupportTrainingProgress(string line, IProgress<string> externalProgress)
        {
            if (trainingWindow != null && !trainingWindow.IsClosed) trainingWindow.AddProgress(line);
            if (!line.StartsWith(AiTrainingTelemetry.EventPrefix, StringComparison.Ordinal))
            {
                trainingSession?.Job.Report(line);
                SetAiStatus(line);
            }
            ReportExternalTrainingProgress(externalProgress, line);
        }

        private static void ReportExternalTrainingProgress(IProgress<string> externalProgress, string line)
        {
            if (externalProgress != null) externalProgress.Report(line);
        }

        // Success only when the models the trainer reports as saved are on disk; otherwise the job fails.
        private void MarkAiTrainingUpdated(AiTrainingSession session, AiTrainingProcessResult result, string modelDir, string[] names,
            int compoundCount, int recordCount, string resume, IProgress<string> externalProgress)
        {
            // If Verify throws, Complete is never called, success stays false in the caller, and
            // its catch fails the job.
            string message = SupportTrainingCompletionPolicy.Verify(modelDir, names, result.SavedCount, result.RejectedCount, result.SkippedCount,
                compoundCount, recordCount, resume, session.Job.Snapshot().StartedUtc);
            session.Job.Complete(message);
            ReportExternalTrainingProgress(externalProgress, "Status: Completed");
            ReportExternalTrainingProgress(externalProgress, message);
            SetAiStatus("Model training finished." + Environment.NewLine + message + Environment.NewLine + "Log: " + result.LogPath);
        }

        /// <summary>
        /// Maps the device setting ("gpu" becomes "cuda"; "cpu" and "both" pass through) and
        /// rejects any other value before creating files. The log name combines a local timestamp
        /// with a GUID, so CreateNew cannot collide with or overwrite an earlier log. Numbers are
        /// formatted invariantly, so decimals reach the trainer with '.'. Resume "existing" passes
        /// --resume-dir and "fresh" passes --fresh; any other value, such as "auto", passes
        /// neither. Interactive control and redirected stdin are enabled only when a control
        /// session is given.
        /// </summary>
        private static AiTrainingProcessResult RunAiTrainingProcessControlled(
            string inputPath,
            string modelDir,
            IProgress<string> progress,
            string resume,
            CapturedSupportTrainingSettings settings,
            AiTrainingSession control)
        {
            string device;
            if (settings.Device == "gpu") device = "cuda";
            else if (settings.Device == "cpu") device = "cpu";
            else if (settings.Device == "both") device = "both";
            else throw new InvalidOperationException("AI training device must be GPU, CPU or Both. Check Config.");

            string trainerPath = GetAiTrainerExecutablePath();
            string base1 = "ai_train_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff", System.Globalization.CultureInfo.InvariantCulture) + "_" + Guid.NewGuid().ToString("N");
            string logPath = Path.Combine(GetAiWorkDirectory(), base1 + ".log");
            // ChangeExtension replaces ".log", so "x.log" becomes "x.metrics.jsonl" next to it.
            string metricsPath = Path.ChangeExtension(logPath, ".metrics.jsonl");
            if (control != null) control.LogPath = logPath;
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = trainerPath,
                Arguments = "--input " + QuoteArgument(inputPath)
                    + " --output-dir " + QuoteArgument(modelDir)
                    + " --epochs " + settings.Epochs.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + " --batch-size " + settings.BatchSize.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + " --batch-mode " + QuoteArgument(settings.BatchMode)
                    + " --target-len " + settings.TargetLength.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + " --lr " + settings.LearningRate.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + " --max-final-loss " + settings.MaxFinalLoss.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + " --validation-ratio " + settings.ValidationRatio.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + " --augmentation-copies " + settings.AugmentationCopies.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + " --rt-shift-percent " + settings.RtShiftPercent.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + " --min-confidence " + settings.MinConfidence.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + " --min-snr " + settings.MinSnr.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + " --opset 17"
                    + (settings.UseStepLr
                        ? " --use-steplr --step-size " + settings.StepSize.ToString(System.Globalization.CultureInfo.InvariantCulture)
                            + " --gamma " + settings.Gamma.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        : "")
                    + (settings.UseTrainedPeakWidth ? " --use-fixed-peak-width" : "")
                    + (settings.RejectByLoss ? "" : " --disable-loss-rejection")
                    + (resume == "existing" ? " --resume-dir " + QuoteArgument(modelDir) : resume == "fresh" ? " --fresh" : "")
                    + " --device " + device
                    + (control != null ? " --interactive-control" : ""),
                WorkingDirectory = Path.GetDirectoryName(trainerPath),
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = control != null,
                CreateNoWindow = true,
                StandardOutputEncoding = new System.Text.UTF8Encoding(false),
                StandardErrorEncoding = new System.Text.UTF8Encoding(false)
            };

            // The stdout and stderr handlers and the control callback run on different threads.
            // This lock serialises log writes and guards the output tails and summary counters.
            object gate = new object();
            System.Text.StringBuilder outputTail = new System.Text.StringBuilder();
            System.Text.StringBuilder errorTail = new System.Text.StringBuilder();
            // -1 means no summary line has been seen; an exit code of 0 with saved still at -1 is
            // treated as an error.
            int saved = -1;
            int rejected = 0;
            int skipped = 0;
            // Log write failures are recorded instead of thrown, because they happen inside event
            // handlers. They are raised later, before start or after exit.
            Exception logFailure = null;
            using (StreamWriter writer = new StreamWriter(
                new FileStream(logPath, FileMode.CreateNew, FileAccess.Write, FileShare.Read),
                new System.Text.UTF8Encoding(false)) { AutoFlush = true })
            using (StreamWriter metrics = new StreamWriter(
                new FileStream(metricsPath, FileMode.CreateNew, FileAccess.Write, FileShare.Read),
                new System.Text.UTF8Encoding(false)) { AutoFlush = true })
            using (Process process = new Process { StartInfo = startInfo })
            {
                Action<string, string> write = (channel, line) =>
                {
                    lock (gate)
                    {
                        try
                        {
                            writer.WriteLine("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture) + "][" + channel + "] " + line);
                            // Telemetry lines go to the metrics file with their prefix removed,
                            // one event per line, as well as to the full log.
                            if (line.StartsWith("MCAT_TRAIN_EVENT ", StringComparison.Ordinal))
                                metrics.WriteLine(line.Substring("MCAT_TRAIN_EVENT ".Length));
                        }
                        catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
                        {
                            logFailure = exception;
                        }
                    }
                };
                // Progress failures are only traced, so an exception on the UI side cannot stop
                // the trainer's output from being read.
                Action<string> report = line =>
                {
                    try { if (progress != null) progress.Report(line); }
                    catch (Exception exception) { Trace.WriteLine("MCAT training progress: " + exception.GetType().Name); }
                };

                write("host", "Requested training device: " + settings.Device.ToUpperInvariant());
                write("host", "Input: " + inputPath + "; Output: " + modelDir);
                write("host", "Arguments: " + startInfo.Arguments);
                report("Log: " + logPath);
                report("Metrics: " + metricsPath);

                // Blank lines are dropped. When several summary lines appear, the last one parsed
                // sets the counters.
                process.OutputDataReceived += (sender, args) =>
                {
                    if (string.IsNullOrWhiteSpace(args.Data)) return;
                    write("stdout", args.Data);
                    lock (gate)
                    {
                        AppendTrainingTail(outputTail, args.Data);
                        int parsedSaved;
                        int parsedRejected;
                        int parsedSkipped;
                        if (AiTrainingSummary.TryParse(args.Data, out parsedSaved, out parsedRejected, out parsedSkipped))
                        {
                            saved = parsedSaved; rejected = parsedRejected; skipped = parsedSkipped;
                        }
                    }
                    report(args.Data);
                };
                process.ErrorDataReceived += (sender, args) =>
                {
                    if (string.IsNullOrWhiteSpace(args.Data)) return;
                    write("stderr", args.Data);
                    lock (gate) AppendTrainingTail(errorTail, args.Data);
                    report(args.Data);
                };

                try
                {
                    // Cancellation is checked before, during and after the compatibility probe.
                    // Each check returns exit code 130 without starting the trainer, so the caller
                    // reports the run as cancelled, the same as a cancellation during training.
                    if (control != null && control.IsCancellationRequested)
                    {
                        write("host", "Training cancelled before the Trainer compatibility check. No training process was started.");
                        return new AiTrainingProcessResult(130,
                            "Training cancelled before startup.", logPath, 0, 0, 0);
                    }
                    try { ValidateAiTrainerCompatibility(trainerPath, control != null, write, logPath); }
                    catch (InvalidOperationException) when (control != null && control.IsCancellationRequested)
                    {
                        write("host", "Training cancelled during the Trainer compatibility check. No training process was started.");
                        return new AiTrainingProcessResult(130,
                            "Training cancelled before startup.", logPath, 0, 0, 0);
                    }
                    if (control != null && control.IsCancellationRequested)
                    {
                        write("host", "Training cancelled after the Trainer compatibility check. No training process was started.");
                        return new AiTrainingProcessResult(130, "Training cancelled before startup.", logPath, 0, 0, 0);
                    }
                    // A failed write of the startup lines aborts before the process starts, so a
                    // run never goes unlogged.
                    if (logFailure != null) throw new IOException("The training log could not be saved. Training was not started. Log: " + logPath, logFailure);
                    process.Start();
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    // Attached only after Start, since the control session needs the running
                    // process and its redirected stdin.
                    if (control != null)
                        control.Attach(process, line =>
                        {
                            write("host", line);
                            report(line);
                        });
                    // The parameterless WaitForExit also waits for the asynchronous output
                    // handlers to drain. This makes the tails and the summary counters complete
                    // before they are read below.
                    process.WaitForExit();
                    write("host", "Exit code: " + process.ExitCode.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    if (logFailure != null) throw new IOException("Training finished, but the complete log could not be saved: " + logPath, logFailure);
                    if (process.ExitCode == 0 && saved < 0)
                        throw new InvalidDataException("The TorchSharp training summary was missing. Log: " + logPath);
                    // For a non-zero exit, the stderr tail is preferred as the detail, with the
                    // stdout tail used when stderr was empty.
                    string message = process.ExitCode != 0
                        ? (errorTail.Length > 0 ? errorTail.ToString() : outputTail.ToString())
                        : "";
                    return new AiTrainingProcessResult(process.ExitCode, message, logPath, saved, rejected, skipped);
                }
                catch (Exception exception)
                {
                    write("host", "Host error: " + exception);
                    try
                    {
                        // On a host error with control, the trainer's standard input is closed and
                        // the method waits for the trainer to exit. HasExited throws
                        // InvalidOperationException when the process never started, and that
                        // exception is ignored here.
                        if (control != null && !process.HasExited)
                        {
                            process.StandardInput.Close();
                            process.WaitForExit();
                        }
                    }
                    catch (InvalidOperationException) { }
                    throw;
                }
                finally
                {
                    // Detach runs on every path, including the early returns for cancellation.
                    if (control != null) control.Detach();
                }
            }
        }

        /// <summary>
        /// Logs the host and trainer binaries, then runs the trainer's --help with a 15-second
        /// limit. It requires --batch-mode always, and --interactive-control only when requested.
        /// Any failure, including the probe's, is rewrapped as an InvalidOperationException
        /// carrying update guidance. That exception type is the one the caller's cancellation
        /// filter catches.
        /// </summary>
        private static void ValidateAiTrainerCompatibility(string trainerPath, bool requiresInteractiveControl,
            Action<string, string> write, string logPath)
        {
            try
            {
                System.Reflection.Assembly hostAssembly = System.Reflection.Assembly.GetExecutingAssembly();
                write("host", "Host assembly version: " + hostAssembly.GetName().Version?.ToString());
                WriteTrainingBinaryIdentity("Host", hostAssembly.Location, write);
                WriteTrainingBinaryIdentity("Trainer exe", trainerPath, write);
                WriteTrainingBinaryIdentity("Trainer DLL", Path.Combine(Path.GetDirectoryName(trainerPath), "MCAT.TorchSharp.Trainer.dll"), write);
                write("host", "Trainer compatibility check: " + trainerPath + " --help (timeout 15 seconds)");
                string help = ProbeAiTrainerHelp(trainerPath, 15000);
                write("probe", help);
                System.Text.StringBuilder missing = new System.Text.StringBuilder();
                if (!HasTrainerHelpFlag(help, "--batch-mode")) missing.Append("--batch-mode");
                if (requiresInteractiveControl && !HasTrainerHelpFlag(help, "--interactive-control"))
                {
                    if (missing.Length > 0) missing.Append(", ");
                    missing.Append("--interactive-control");
                }
                if (missing.Length > 0)
                    throw new InvalidOperationException("The selected Trainer does not advertise required option(s): " + missing + ".");
                write("host", "Trainer compatibility check passed. Required options are supported.");
            }
            catch (Exception exception)
            {
                string message = "The AI training host and selected Trainer are incompatible. " + exception.Message
                    + "\nSelected Trainer: " + trainerPath
                    + "\nUpdate the complete AiTrainer folder using the matching MCAT release, including MCAT.TorchSharp.Trainer.exe, its DLL, and dependency files. Restart MCAT after updating."
                    + "\nTraining was not started; existing models were retained. Log: " + logPath;
                write("host", message);
                throw new InvalidOperationException(message, exception);
            }
        }

        /// <summary>
        /// A missing file is logged rather than thrown. Present files are logged with their file
        /// and product versions and an uppercase SHA-256 hex digest without dashes.
        /// </summary>
        private static void WriteTrainingBinaryIdentity(string label, string path, Action<string, string> write)
        {
            write("host", label + " path: " + path);
            if (!File.Exists(path))
            {
                write("host", label + " version: unavailable; SHA256: file missing");
                return;
            }
            System.Diagnostics.FileVersionInfo version = System.Diagnostics.FileVersionInfo.GetVersionInfo(path);
            write("host", label + " file version: " + (version.FileVersion ?? "unavailable") + "; product version: " + (version.ProductVersion ?? "unavailable"));
            using (FileStream stream = File.OpenRead(path))
            using (System.Security.Cryptography.SHA256 sha256 = System.Security.Cryptography.SHA256.Create())
                write("host", label + " SHA256: " + BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", ""));
        }

        /// <summary>
        /// The lookarounds require that no word character or hyphen sits before or after the flag.
        /// As a result, "--batch-modes" and "x--batch-mode" do not count as "--batch-mode", while
        /// "--batch-mode &lt;mode&gt;" does.
        /// </summary>
        private static bool HasTrainerHelpFlag(string helpText, string flag)
        {
            return !string.IsNullOrEmpty(helpText) && System.Text.RegularExpressions.Regex.IsMatch(
                helpText, @"(?<![\w-])" + System.Text.RegularExpressions.Regex.Escape(flag) + @"(?![\w-])",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        }
    }
}
