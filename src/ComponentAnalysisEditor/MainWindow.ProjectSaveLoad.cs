/*
 * Saves the in-memory sample set to a project file, and merges a project file back into it, asking
 * before overwriting samples with the same name. Both handlers follow the same order: lock every
 * application window, show a wait cursor and taskbar progress, do the file I/O on a worker task,
 * then restore windows, cursor and taskbar in a finally block before showing the result message. A
 * SHA-256 signature of all samples and compounds, stored in savedProjectStateSignature, is how the
 * window tells saved state from unsaved state. The file also builds the assistant advice text,
 * which counts peak judgements by colour, and handles hover hints on right-panel buttons.
 */
using Arction.Wpf.Charting;
using Arction.Wpf.Charting.Annotations;
using Arction.Wpf.Charting.SeriesXY;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using System.Windows.Threading;
using GC = System.GC;
using Clipboard = System.Windows.Clipboard;
using DataFormats = System.Windows.DataFormats;
using FileAccess = System.IO.FileAccess;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;

namespace ComponentAnalysisEditor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Save handler: writes the current samples and the two single-chart axes to the chosen
        /// file and reports success or failure through the status bar, the assistant and a message
        /// box.
        /// </summary>
        private async void MenuItemSaveProject_Click(object sender, RoutedEventArgs e)
        {
            // When lisencefile is false the handler returns before any dialog is shown, so nothing
            // is saved.
            if (!lisencefile)
            {
                return;
            }

            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "MCAT project (*.mcatproj)|*.mcatproj|XML (*.xml)|*.xml|All Files|*.*",
                FilterIndex = 1
            };

            if (dlg.ShowDialog() != true) return;
            // A null sample list is saved as an empty project, and the counts below then read 0.
            List<Sample> saveSamples = DataManager.Instance.Samples ?? new List<Sample>();
            int saveSampleCount = saveSamples.Count;
            int saveCompoundCount = CountSampleCompounds(saveSamples);
            CopilotService.ShowMessage("project_save_start", this,
                "file", Path.GetFileName(dlg.FileName),
                "samples", saveSampleCount.ToString(CultureInfo.InvariantCulture),
                "compounds", saveCompoundCount.ToString(CultureInfo.InvariantCulture));

            // Failure is tracked with these locals so that the result dialogs appear only after
            // the finally block has unlocked the windows.
            bool saved = false;
            Exception saveException = null;
            List<KeyValuePair<Window, bool>> windowStates = null;

            SetTaskbarIndeterminate();
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                windowStates = LockApplicationWindows();
                // Both yields let WPF render the disabled windows and the wait cursor before the
                // project is built on this thread.
                await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
                await Task.Yield();

                SetOperationStatus($"Saving project... Samples: {saveSampleCount}, Compounds: {saveCompoundCount}");
                await Task.Yield();

                var project = ProjectIO.BuildFromApp(
                    saveSamples,
                    axisXSingle,
                    axisYSingle);

                // The signature is taken on the UI thread before the background write, so it
                // describes exactly the state captured in project.
                string savedState = BuildCurrentProjectStateSignature();

                SetOperationStatus($"Writing project file... Samples: {saveSampleCount}, Compounds: {saveCompoundCount}");
                await Task.Yield();
                // Only the file write runs on a worker thread; the project object was already
                // built from the UI-owned data.
                await Task.Run(() => ProjectIO.SaveToFile(project, dlg.FileName));

                // If the samples changed while the file was written, the two signatures differ and
                // the status says that newer changes are still unsaved.
                bool stateStillCurrent = RegisterSavedProjectSnapshot(savedState);
                saved = true;
                SetOperationStatus(stateStillCurrent
                    ? $"Saved project. Samples: {saveSampleCount}, Compounds: {saveCompoundCount}"
                    : "Saved project snapshot. New changes remain unsaved.");
            }
            catch (Exception ex)
            {
                saveException = ex;
                SetOperationStatus("Save project failed: " + ex.Message);
            }
            finally
            {
                // This yield lets any pending input drain before the windows are enabled again,
                // including after a failed save.
                await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
                RestoreApplicationWindows(windowStates);
                Mouse.OverrideCursor = null;
                ClearTaskbarProgress();
            }

            if (saved)
            {
                CopilotService.ShowMessage("project_save_completed", this,
                    "file", Path.GetFileName(dlg.FileName),
                    "samples", saveSampleCount.ToString(CultureInfo.InvariantCulture),
                    "compounds", saveCompoundCount.ToString(CultureInfo.InvariantCulture));
                MessageBox.Show(
                        "Project saved.",
                        "Save project",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
            }
            else
            {
                // A null saveException here means the try block ended without setting saved, which
                // is reported as an unknown error.
                string saveError = saveException == null ? "Unknown error." : saveException.Message;
                CopilotService.ShowMessage("project_save_failed", this,
                    "file", Path.GetFileName(dlg.FileName),
                    "error", saveError);
                MessageBox.Show(
                    "An error occurred while saving the project:\n" + saveError,
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Load handler: reads a project file into a separate list, asks before overwriting samples
        /// whose names already exist, then merges into DataManager.Instance.Samples and restores
        /// the axis ranges.
        /// </summary>
        private async void MenuItemLoadProject_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "MCAT project (*.mcatproj)|*.mcatproj|XML (*.xml)|*.xml|All Files|*.*",
                FilterIndex = 1
            };
            if (dlg.ShowDialog() != true) return;

            // The start message key depends on whether the workspace differs from the last saved
            // or loaded signature.
            CopilotService.ShowMessage(
                HasUnsavedProjectChanges() ? "project_load_start_unsaved" : "project_load_start",
                this,
                "file", Path.GetFileName(dlg.FileName));

            bool loaded = false;
            bool loadCancelled = false;
            Exception loadException = null;
            int loadedSampleCount = 0;
            int loadedCompoundCount = 0;
            int loadAddedSampleCount = 0;
            int loadOverwrittenSampleCount = 0;
            List<KeyValuePair<Window, bool>> windowStates = null;

            SetTaskbarIndeterminate();
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                windowStates = LockApplicationWindows();
                await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);

                SetOperationStatus("Loading project file...");
                await Task.Yield();

                if (!File.Exists(dlg.FileName))
                    throw new FileNotFoundException("File not found.", dlg.FileName);

                // Parsing runs on a worker thread; a null result is treated as a load failure.
                ProjectData project = await Task.Run(() => ProjectIO.LoadFromFile(dlg.FileName));
                if (project == null)
                {
                    throw new InvalidDataException("Failed to load the project.");
                }

                loadedSampleCount = project.Samples == null ? 0 : project.Samples.Count;
                // Counts come from the raw project data, before it is applied, and are the numbers
                // shown in the completion message.
                loadedCompoundCount = CountProjectCompounds(project);

                SetOperationStatus($"Applying project... Samples: {loadedSampleCount}, Compounds: {loadedCompoundCount}");
                await Task.Yield();

                List<Sample> targetSamples = DataManager.Instance.Samples;
                if (targetSamples == null)
                {
                    // The merge needs the live sample list, so a null list aborts the load through
                    // the catch block.
                    throw new InvalidOperationException("DataManager.Instance.Samples is null.");
                }

                // Captured before the merge, because the later decision to mark the state saved
                // depends on whether the workspace was empty.
                bool hadExistingSamples = targetSamples.Count > 0;

                List<Sample> loadedProjectSamples = new List<Sample>();
                // Applying into a fresh list, with null axes, keeps the workspace untouched until
                // any name collisions have been confirmed.
                ProjectIO.ApplyToApp(project, loadedProjectSamples, null, null);

                List<string> overwriteNames = FindProjectSampleNameCollisions(targetSamples, loadedProjectSamples);
                if (overwriteNames.Count > 0)
                {
                    // The windows are unlocked and windowStates is cleared before the modal
                    // question so the user can answer it, and so the finally block does not
                    // restore stale states a second time.
                    RestoreApplicationWindows(windowStates);
                    windowStates = null;
                    Mouse.OverrideCursor = null;
                    ClearTaskbarProgress();

                    SetOperationStatus("Waiting for sample overwrite confirmation...");
                    MessageBoxResult confirmed = MessageBox.Show(
                        this,
                        BuildProjectOverwriteConfirmationMessage(overwriteNames),
                        "Overwrite existing samples",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning);
                    if (confirmed != MessageBoxResult.Yes)
                    {
                        // On cancel nothing has been merged, and the failure dialog below is
                        // skipped because loadCancelled is true.
                        loadCancelled = true;
                        SetOperationStatus("Project load cancelled. No samples were changed.");
                    }
                    else
                    {
                        SetTaskbarIndeterminate();
                        Mouse.OverrideCursor = Cursors.Wait;
                        // After a Yes the lock is taken again, with fresh states, for the merge
                        // and the chart refresh.
                        windowStates = LockApplicationWindows();
                        await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
                    }
                }

                if (!loadCancelled)
                {
                    // Conversion runs on the incoming samples only, before they are merged.
                    WarnIfDeprecatedAboveBaselineConverted(loadedProjectSamples);

                    ProjectSampleMergeResult mergeResult = MergeProjectSamples(targetSamples, loadedProjectSamples);
                    loadAddedSampleCount = mergeResult.AddedCount;
                    loadOverwrittenSampleCount = mergeResult.OverwrittenCount;

                    if (axisXSingle != null)
                    {
                        // The axis ranges from the file replace the current ones; a missing axis
                        // control is skipped.
                        axisXSingle.Minimum = project.AxisXMin;
                        axisXSingle.Maximum = project.AxisXMax;
                    }

                    if (axisYSingle != null)
                    {
                        axisYSingle.Minimum = project.AxisYMin;
                        axisYSingle.Maximum = project.AxisYMax;
                    }

                    UIManager.Instance.UpdateSampleList();
                    UIManager.Instance.UpdateCompoundListParam();
                    UIManager.Instance.UpdateChartSingle();
                    // Only a load into an empty workspace with no overwrites leaves the samples
                    // identical to the file, so only then does the current state count as saved;
                    // any real merge stays unsaved.
                    if (!hadExistingSamples && loadOverwrittenSampleCount == 0)
                    {
                        MarkCurrentProjectStateSaved();
                    }

                    loaded = true;
                    SetOperationStatus(
                        $"Project merged. Added: {loadAddedSampleCount.ToString(CultureInfo.InvariantCulture)}, " +
                        $"Overwritten: {loadOverwrittenSampleCount.ToString(CultureInfo.InvariantCulture)}, " +
                        $"Total: {targetSamples.Count.ToString(CultureInfo.InvariantCulture)}");
                    RefreshCopilotAdviceIfRunning();
                }
            }
            catch (Exception ex)
            {
                loadException = ex;
                SetOperationStatus("Load project failed: " + ex.Message);
            }
            finally
            {
                // Runs on success, cancel and failure alike; after a cancel windowStates is null
                // and the restore does nothing.
                await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
                RestoreApplicationWindows(windowStates);
                Mouse.OverrideCursor = null;
                ClearTaskbarProgress();
            }

            if (loaded)
            {
                CopilotService.ShowMessage("project_load_completed", this,
                    "file", Path.GetFileName(dlg.FileName),
                    "samples", loadedSampleCount.ToString(CultureInfo.InvariantCulture),
                    "compounds", loadedCompoundCount.ToString(CultureInfo.InvariantCulture));
                MessageBox.Show(
                    $"Project loaded and merged.\nAdded samples: {loadAddedSampleCount.ToString(CultureInfo.InvariantCulture)}\n" +
                    $"Overwritten samples: {loadOverwrittenSampleCount.ToString(CultureInfo.InvariantCulture)}\n" +
                    $"Total samples: {DataManager.Instance.Samples.Count.ToString(CultureInfo.InvariantCulture)}",
                    "Load project",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            else if (!loadCancelled)
            {
                string loadError = loadException == null ? "Unknown error." : loadException.Message;
                CopilotService.ShowMessage("project_load_failed", this,
                    "file", Path.GetFileName(dlg.FileName),
                    "error", loadError);
                MessageBox.Show(
                    "An error occurred while loading the project:\n" + loadError,
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Puts every open window, and the main window once more, into a Normal taskbar progress
        /// state at half value as a busy indicator.
        /// </summary>
        private void SetTaskbarIndeterminate()
        {
            foreach (Window app_win in Application.Current.Windows)
            {
                SetWindowTaskbarProgress(app_win, TaskbarItemProgressState.Normal, 0.5d);
            }

            SetWindowTaskbarProgress(Application.Current.MainWindow, TaskbarItemProgressState.Normal, 0.5d);
        }

        /// <summary>
        /// Undoes SetTaskbarIndeterminate by setting state None and value 0 on the same windows.
        /// </summary>
        private void ClearTaskbarProgress()
        {
            foreach (Window app_win in Application.Current.Windows)
            {
                SetWindowTaskbarProgress(app_win, TaskbarItemProgressState.None, 0d);
            }

            SetWindowTaskbarProgress(Application.Current.MainWindow, TaskbarItemProgressState.None, 0d);
        }

        /// <summary>
        /// Disables every open window and returns each one paired with its previous IsEnabled
        /// value, so a window that was already disabled stays disabled after the restore. With no
        /// Application.Current the list is empty.
        /// </summary>
        private static List<KeyValuePair<Window, bool>> LockApplicationWindows()
        {
            List<KeyValuePair<Window, bool>> states = new List<KeyValuePair<Window, bool>>();

            if (Application.Current == null)
            {
                return states;
            }

            foreach (Window app_win in Application.Current.Windows)
            {
                states.Add(new KeyValuePair<Window, bool>(app_win, app_win.IsEnabled));
                app_win.IsEnabled = false;
            }

            return states;
        }

        /// <summary>
        /// Puts back the IsEnabled values captured by LockApplicationWindows; a null list is a
        /// no-op, and windows whose dispatcher is shutting down are skipped.
        /// </summary>
        private static void RestoreApplicationWindows(IEnumerable<KeyValuePair<Window, bool>> states)
        {
            if (states == null)
            {
                return;
            }

            foreach (KeyValuePair<Window, bool> state in states)
            {
                if (state.Key != null && !state.Key.Dispatcher.HasShutdownStarted)
                {
                    state.Key.IsEnabled = state.Value;
                }
            }
        }

        /// <summary>
        /// Creates a TaskbarItemInfo on demand, so windows without one still show progress; null
        /// windows are ignored.
        /// </summary>
        private static void SetWindowTaskbarProgress(Window window, TaskbarItemProgressState state, double value)
        {
            if (window == null)
            {
                return;
            }

            if (window.TaskbarItemInfo == null)
            {
                window.TaskbarItemInfo = new TaskbarItemInfo();
            }

            window.TaskbarItemInfo.ProgressState = state;
            window.TaskbarItemInfo.ProgressValue = value;
        }

        /// <summary>
        /// Writes to the status text block with a local-time prefix, for example "09:15:02  Saving
        /// project...". The exact text "Ready" is shown without a time.
        /// </summary>
        private void SetOperationStatus(string message)
        {
            if (TextBlockOperationStatus == null)
            {
                return;
            }

            if (message == "Ready")
            {
                TextBlockOperationStatus.Text = "Ready";
                return;
            }

            TextBlockOperationStatus.Text =
                DateTime.Now.ToString("HH:mm:ss") + "  " + message;
        }

        /// <summary>
        /// Loads lib/mcat.png next to the executable into AutoPilotCatImage; a missing file or any
        /// exception leaves the image empty instead of failing.
        /// </summary>
        private void LoadAutoPilotCatImage()
        {
            try
            {
                string catPath = Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory,
                    "lib",
                    "mcat.png");

                if (!File.Exists(catPath))
                {
                    AutoPilotCatImage.Source = null;
                    return;
                }

                BitmapImage bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad reads the whole file during EndInit, so the image file is not kept open;
                // Freeze makes the bitmap immutable.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.UriSource = new Uri(catPath, UriKind.Absolute);
                bitmap.EndInit();
                bitmap.Freeze();

                AutoPilotCatImage.Source = bitmap;
            }
            catch
            {
                AutoPilotCatImage.Source = null;
            }
        }

        /// <summary>
        /// Picks one assistant message, in order: no samples, no compounds, the judgement summary
        /// for the current selection, or the default ready hint. Each message is looked up by key
        /// in the requested language, with the given English text as fallback.
        /// </summary>
        private string BuildCopilotAdvice(string language = "en")
        {
            List<Sample> samplesForEval = DataManager.Instance.Samples;
            // Null entries are not counted, so a list holding only nulls is treated as having no
            // samples.
            int sampleCount = samplesForEval == null
                ? 0
                : samplesForEval.Count(s => s != null);

            if (sampleCount <= 0)
            {
                return CopilotService.FormatMessage(
                    CopilotService.GetMessage(
                        "no_sample",
                        "No measurement data are loaded in Sample. Use File > Open Data, or drag and drop data into Sample.",
                        language));
            }

            int compoundCount = CountSampleCompounds(samplesForEval);
            if (compoundCount <= 0)
            {
                return CopilotService.FormatMessage(
                    CopilotService.GetMessage(
                        "no_compound",
                        "No compounds are available in Compound. Check the XIC sheet, loaded data, and compound list settings.",
                        language));
            }

            CopilotJaSummary overlaySummary = GetCopilotJaSummary();
            if (overlaySummary.HasAny)
            {
                string template = CopilotService.GetMessage(
                    "ja_summary",
                    "Peak judgements for the overlay selection\\nGreen: {green}  Yellow: {yellow}  Red: {red}  Gray: {gray}  Black: {black}",
                    language);
                // A localised template may lack the {black} placeholder; when there are black
                // judgements, a localised Black field is appended so they are still shown.
                if (overlaySummary.Black > 0 && !template.Contains("{black}"))
                {
                    template += AssistantLocalization.Text(language, "  Black: {black}", "  黒: {black}");
                }
                string message = FormatCopilotJaSummary(template, overlaySummary);
                // A second line asking for review is added only when at least one red judgement
                // exists.
                if (overlaySummary.Red > 0)
                {
                    message += Environment.NewLine + FormatCopilotJaSummary(
                        CopilotService.GetMessage(
                            "ja_summary_red",
                            "Review the {red} red peaks. Check their selected boundaries, negative areas, and baselines.",
                            language),
                        overlaySummary);
                }

                return message;
            }

            return CopilotService.FormatMessage(
                CopilotService.GetMessage(
                    "ready",
                    "Select a compound in Compound and review its chromatogram. Open Edit sheet / Report sheet views update automatically with the quantitation results.",
                    language));
        }

        /// <summary>
        /// Collects judgement counts for the selected compounds, or for the displayed compound
        /// alone when nothing is selected. When neither exists it returns an all-zero summary,
        /// whose HasAny then decides that the ready hint is shown.
        /// </summary>
        private CopilotJaSummary GetCopilotJaSummary()
        {
            CopilotJaSummary summary = new CopilotJaSummary();
            List<CompoundData> compounds = UIManager.Instance.CurrentSelectedCompounds;
            if (compounds == null || compounds.Count == 0)
            {
                if (UIManager.Instance.CurrentDisplayedCompound != null)
                {
                    compounds = new List<CompoundData>
                    {
                        UIManager.Instance.CurrentDisplayedCompound
                    };
                }
            }

            if (compounds == null)
            {
                return summary;
            }

            foreach (CompoundData compound in compounds)
            {
                CountCopilotJa(compound, summary);
            }

            return summary;
        }

        /// <summary>
        /// Counts a compound's judgements per area when it has areas, otherwise once for the
        /// compound itself; the compound-level Ja is ignored when areas exist. Only areas with
        /// TimeTo greater than TimeFrom count, plus any area whose Ja is "5" whatever its width.
        /// Example: areas (1.0 to 2.0, "1"), (3.0 to 3.0, "2"), (4.0 to 4.0, "5") give Red 1 and
        /// Black 1; the yellow one is skipped for zero width.
        /// </summary>
        private static void CountCopilotJa(CompoundData compound, CopilotJaSummary summary)
        {
            if (compound == null || summary == null)
            {
                return;
            }

            if (compound.Areas != null && compound.Areas.Count > 0)
            {
                int maxAreaCount = CompoundData.GetConfiguredMaxAreaCount();
                // Only the first GetConfiguredMaxAreaCount areas are looked at; any areas beyond
                // that limit are not counted.
                foreach (AreaData area in compound.Areas.Take(maxAreaCount))
                {
                    if (area == null)
                    {
                        continue;
                    }

                    if (area.TimeTo > area.TimeFrom || area.Ja == "5")
                    {
                        CountCopilotJaValue(area.Ja, summary);
                    }
                }

                return;
            }

            if (compound.TimeTo > compound.TimeFrom || compound.Ja == "5")
            {
                CountCopilotJaValue(compound.Ja, summary);
            }
        }

        /// <summary>
        /// Maps Ja codes "1" to "5" onto Red, Yellow, Green, Gray and Black; any other value,
        /// including null, is not counted.
        /// </summary>
        private static void CountCopilotJaValue(string ja, CopilotJaSummary summary)
        {
            if (ja == "1") { summary.Red++; return; }
            if (ja == "2") { summary.Yellow++; return; }
            if (ja == "3") { summary.Green++; return; }
            if (ja == "4") { summary.Gray++; return; }
            if (ja == "5") { summary.Black++; return; }
        }

        /// <summary>
        /// Fills the five colour placeholders of a template with the summary counts in invariant
        /// digits.
        /// </summary>
        private static string FormatCopilotJaSummary(string template, CopilotJaSummary summary)
        {
            return CopilotService.FormatMessage(
                template,
                "green", summary.Green.ToString(CultureInfo.InvariantCulture),
                "yellow", summary.Yellow.ToString(CultureInfo.InvariantCulture),
                "red", summary.Red.ToString(CultureInfo.InvariantCulture),
                "gray", summary.Gray.ToString(CultureInfo.InvariantCulture),
                "black", summary.Black.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Builds the advice in English and Japanese up front and hands both to the assistant,
        /// whose callback chooses the text for the language it is showing. With includeWorkspace,
        /// the "workspace" message, with an empty fallback, is appended after a blank line.
        /// </summary>
        private void ShowCopilotAdvice(bool includeWorkspace = false)
        {
            string english = BuildCopilotAdvice("en");
            string japanese = BuildCopilotAdvice("ja");
            if (includeWorkspace)
            {
                english += Environment.NewLine + Environment.NewLine + CopilotService.FormatMessage(
                    CopilotService.GetMessage(
                        "workspace",
                        ""));
                japanese += Environment.NewLine + Environment.NewLine + CopilotService.FormatMessage(
                    CopilotService.GetMessage(
                        "workspace",
                        "", "ja"));
            }

            CopilotService.ShowText(
                english,
                this,
                language => AssistantLocalization.Text(language, english, japanese));
        }

        /// <summary>
        /// Shows a keyed assistant message with a fallback text, but only while guidance is active.
        /// </summary>
        private void ShowCopilotAdviceMessage(string key, string fallback, params string[] replacements)
        {
            if (!CopilotService.IsGuidanceActive)
            {
                return;
            }

            CopilotService.ShowMessageOrDefault(key, fallback, this, replacements);
        }

        /// <summary>
        /// Shows the hint named by the hovered element's Tag after a 500 ms delay. Each hover
        /// raises copilotHoverRequestVersion, so a newer hover, or leaving the element, cancels the
        /// older request. The same key, compared without case, is not shown again within 2 seconds.
        /// </summary>
        private async void RightPanelButton_MouseEnter(object sender, MouseEventArgs e)
        {
            FrameworkElement element = sender as FrameworkElement;
            string messageKey = element == null ? null : element.Tag as string;
            // A non-empty key implies element is not null, so the later IsMouseOver check is safe
            // to make.
            if (string.IsNullOrWhiteSpace(messageKey) || !CopilotService.IsGuidanceActive)
            {
                return;
            }

            int requestVersion = ++copilotHoverRequestVersion;
            await Task.Delay(500);

            if (requestVersion != copilotHoverRequestVersion
                || !CopilotService.IsGuidanceActive
                || !element.IsMouseOver)
            {
                return;
            }

            DateTime now = DateTime.UtcNow;
            if (string.Equals(lastCopilotHoverMessageKey, messageKey, StringComparison.OrdinalIgnoreCase)
                && now - lastCopilotHoverMessageTimeUtc < TimeSpan.FromSeconds(2))
            {
                return;
            }

            lastCopilotHoverMessageKey = messageKey;
            lastCopilotHoverMessageTimeUtc = now;
            CopilotService.ShowMessage(messageKey, this);
        }

        /// <summary>
        /// Re-renders the advice after a load, but only while guidance is active.
        /// </summary>
        private void RefreshCopilotAdviceIfRunning()
        {
            if (!CopilotService.IsGuidanceActive)
            {
                return;
            }

            ShowCopilotAdvice(false);
        }

        /// <summary>
        /// Total compounds across samples, skipping null samples and samples with null Data; a null
        /// list gives 0.
        /// </summary>
        private static int CountSampleCompounds(List<Sample> samples)
        {
            if (samples == null)
            {
                return 0;
            }

            return samples
                .Where(s => s != null && s.Data != null)
                .Sum(s => s.Data.Count);
        }

        /// <summary>
        /// Records the present workspace as saved, so HasUnsavedProjectChanges returns false until
        /// something changes.
        /// </summary>
        private void MarkCurrentProjectStateSaved()
        {
            savedProjectStateSignature = BuildCurrentProjectStateSignature();
        }

        /// <summary>
        /// Stores the signature taken before a save and reports whether the workspace still matches
        /// it after the save.
        /// </summary>
        private bool RegisterSavedProjectSnapshot(string snapshotStateSignature)
        {
            savedProjectStateSignature = snapshotStateSignature;
            return string.Equals(
                snapshotStateSignature,
                BuildCurrentProjectStateSignature(),
                StringComparison.Ordinal);
        }

        /// <summary>
        /// Compares the current signature with the stored one. When nothing is stored, the current
        /// hash, which is never blank, counts as unsaved.
        /// </summary>
        private bool HasUnsavedProjectChanges()
        {
            string currentState = BuildCurrentProjectStateSignature();
            if (string.IsNullOrWhiteSpace(savedProjectStateSignature))
            {
                return !string.IsNullOrWhiteSpace(currentState);
            }

            return !string.Equals(
                savedProjectStateSignature,
                currentState,
                StringComparison.Ordinal);
        }

        /// <summary>
        /// Builds an order-sensitive description of all samples and their compounds, then reduces
        /// it to a Base64 SHA-256 hash of 44 characters. Reordering samples or compounds changes
        /// it, and so does any field read by BuildCompoundStateSignature.
        /// </summary>
        private string BuildCurrentProjectStateSignature()
        {
            StringBuilder builder = new StringBuilder();

            List<Sample> samples = DataManager.Instance.Samples;
            // The sample count comes first, so an empty list and a null list both encode as "0|".
            AppendSignatureValue(builder, samples == null ? 0 : samples.Count);

            if (samples != null)
            {
                foreach (Sample sample in samples)
                {
                    if (sample == null)
                    {
                        AppendSignatureValue(builder, "<null-sample>");
                        continue;
                    }

                    AppendSignatureValue(builder, sample.Name);
                    AppendSignatureValue(builder, sample.GroupName);
                    AppendSignatureValue(builder, sample.CalibrationConcentrationText);
                    AppendSignatureValue(builder, sample.Data == null ? 0 : sample.Data.Count);

                    if (sample.Data != null)
                    {
                        foreach (CompoundData data in sample.Data)
                        {
                            AppendSignatureValue(builder, BuildCompoundStateSignature(data));
                        }
                    }
                }
            }

            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(builder.ToString()));
                return Convert.ToBase64String(hash);
            }
        }

        /// <summary>
        /// Snapshot of per-compound signatures keyed by the CompoundData object, for later use by
        /// CountChangedCompoundStates.
        /// </summary>
        private static Dictionary<CompoundData, string> CaptureCompoundStates(List<Sample> samples)
        {
            Dictionary<CompoundData, string> states = new Dictionary<CompoundData, string>();
            if (samples == null)
            {
                return states;
            }

            foreach (Sample sample in samples)
            {
                if (sample == null || sample.Data == null)
                {
                    continue;
                }

                foreach (CompoundData data in sample.Data)
                {
                    if (data != null)
                    {
                        states[data] = BuildCompoundStateSignature(data);
                    }
                }
            }

            return states;
        }

        /// <summary>
        /// Compares the current compounds with a snapshot from CaptureCompoundStates. A compound
        /// counts as changed when its signature differs or it is not in the snapshot, and a sample
        /// counts once when any of its compounds changed. With a null snapshot every non-null
        /// compound counts; only compounds still present in samples are looked at.
        /// </summary>
        private static void CountChangedCompoundStates(
            List<Sample> samples,
            Dictionary<CompoundData, string> before,
            out int changedSampleCount,
            out int changedCompoundCount)
        {
            changedSampleCount = 0;
            changedCompoundCount = 0;
            if (samples == null)
            {
                return;
            }

            foreach (Sample sample in samples)
            {
                if (sample == null || sample.Data == null)
                {
                    continue;
                }

                bool sampleChanged = false;
                foreach (CompoundData data in sample.Data)
                {
                    if (data == null)
                    {
                        continue;
                    }

                    string after = BuildCompoundStateSignature(data);
                    string previous;
                    if (before == null
                        || !before.TryGetValue(data, out previous)
                        || !string.Equals(previous, after, StringComparison.Ordinal))
                    {
                        changedCompoundCount++;
                        sampleChanged = true;
                    }
                }

                if (sampleChanged)
                {
                    changedSampleCount++;
                }
            }
        }

        /// <summary>
        /// Serialises a compound's fields and each of its areas in a fixed order; changing the
        /// order or the field set changes every signature. A null Compound is written as id 0 and a
        /// null name, and the area count comes before the areas.
        /// </summary>
        private static string BuildCompoundStateSignature(CompoundData data)
        {
            if (data == null)
            {
                return "<null-compound>";
            }

            StringBuilder builder = new StringBuilder();
            AppendSignatureValue(builder, data.Compound == null ? 0 : data.Compound.Id);
            AppendSignatureValue(builder, data.Compound == null ? null : data.Compound.Name);
            AppendSignatureValue(builder, data.Name);
            AppendSignatureValue(builder, data.TimeFrom);
            AppendSignatureValue(builder, data.TimeMiddle);
            AppendSignatureValue(builder, data.TimeTo);
            AppendSignatureValue(builder, data.Integral);
            AppendSignatureValue(builder, data.RT);
            AppendSignatureValue(builder, data.Maxvalue);
            AppendSignatureValue(builder, data.RT_From);
            AppendSignatureValue(builder, data.RT_To);
            AppendSignatureValue(builder, data.RT_From_y);
            AppendSignatureValue(builder, data.RT_To_y);
            AppendSignatureValue(builder, data.Peak_Width);
            AppendSignatureValue(builder, data.Baseline);
            AppendSignatureValue(builder, data.Hantei);
            AppendSignatureValue(builder, data.PeakJudgementTouched);
            AppendSignatureValue(
                builder,
                data.Comment);
            AppendSignatureValue(
                builder,
                data.Comment2);
            AppendSignatureValue(
                builder,
                data.Status);
            if (data.AdditionalComments != null)
            {
                foreach (string additionalComment in data.AdditionalComments)
                {
                    AppendSignatureValue(builder, additionalComment);
                }
            }
            AppendSignatureValue(builder, data.Ja);
            AppendSignatureValue(builder, data.Q1);
            AppendSignatureValue(builder, data.Q2);
            AppendSignatureValue(builder, data.Q3);
            AppendSignatureValue(builder, data.Chromato_color);
            AppendSignatureValue(builder, data.Alignment);
            AppendSignatureValue(builder, data.Alignmentt);
            AppendSignatureValue(builder, data.Y_Alignment);
            AppendSignatureValue(builder, data.Y_Alignmentt);
            AppendSignatureValue(builder, data.Smoothing);
            AppendSignatureValue(builder, data.Chromato_line);
            AppendSignatureValue(builder, data.ISTD);
            AppendSignatureValue(builder, data.Samplename);
            AppendSignatureValue(builder, data.Area_value);
            AppendSignatureValue(builder, data.Intensity_threshold);
            AppendSignatureValue(builder, data.Calib);
            AppendSignatureValue(builder, data.IsChecked);
            AppendSignatureValue(builder, data.Areas == null ? 0 : data.Areas.Count);

            if (data.Areas != null)
            {
                foreach (AreaData area in data.Areas)
                {
                    if (area == null)
                    {
                        AppendSignatureValue(builder, "<null-area>");
                        continue;
                    }

                    AppendSignatureValue(builder, area.TimeFrom);
                    AppendSignatureValue(builder, area.TimeTo);
                    AppendSignatureValue(builder, area.Integral);
                    AppendSignatureValue(builder, area.RT);
                    AppendSignatureValue(builder, area.Maxvalue);
                    AppendSignatureValue(builder, area.RT_From);
                    AppendSignatureValue(builder, area.RT_To);
                    AppendSignatureValue(builder, area.RT_From_y);
                    AppendSignatureValue(builder, area.RT_To_y);
                    AppendSignatureValue(builder, area.Peak_Width);
                    AppendSignatureValue(builder, area.Baseline);
                    AppendSignatureValue(builder, area.Ja);
                    AppendSignatureValue(builder, area.Area_value);
                    AppendSignatureValue(builder, area.Intensity_threshold);
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Strings are written with a length prefix so neighbouring values cannot blur: "ab","c"
        /// becomes "2:ab|1:c|" while "a","bc" becomes "1:a|2:bc|". Null is written the same way as
        /// the empty string, "0:|".
        /// </summary>
        private static void AppendSignatureValue(StringBuilder builder, string value)
        {
            string normalized = value ?? "";
            builder.Append(normalized.Length.ToString(CultureInfo.InvariantCulture));
            builder.Append(':');
            builder.Append(normalized);
            builder.Append('|');
        }

        /// <summary>
        /// Doubles are written as their raw 64-bit pattern in hex, for example 1.0 as
        /// 3FF0000000000000, so the output does not depend on culture and 0.0 and -0.0 stay
        /// distinct.
        /// </summary>
        private static void AppendSignatureValue(StringBuilder builder, double value)
        {
            builder.Append(BitConverter.DoubleToInt64Bits(value).ToString("X16", CultureInfo.InvariantCulture));
            builder.Append('|');
        }

        private static void AppendSignatureValue(StringBuilder builder, int value)
        {
            builder.Append(value.ToString(CultureInfo.InvariantCulture));
            builder.Append('|');
        }

        private static void AppendSignatureValue(StringBuilder builder, bool value)
        {
            builder.Append(value ? '1' : '0');
            builder.Append('|');
        }

        /// <summary>
        /// Rewrites the deprecated 'above_baseline' area value in the given samples and warns with
        /// the count when any were changed; returns that count.
        /// </summary>
        private int WarnIfDeprecatedAboveBaselineConverted(List<Sample> samples)
        {
            int convertedCount = CompoundData.ReplaceDeprecatedAboveBaselineAreaValues(samples);
            if (convertedCount > 0)
            {
                MessageBox.Show(
                    "The loaded data contains deprecated Area value 'above_baseline'. It was changed to 'above_zero'. Count: " +
                    convertedCount.ToString(CultureInfo.InvariantCulture),
                    "Area value changed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }

            return convertedCount;
        }

        /// <summary>
        /// Counts compounds in the raw project data, skipping null samples and null compound lists;
        /// a null project gives 0.
        /// </summary>
        private static int CountProjectCompounds(ProjectData project)
        {
            if (project == null || project.Samples == null)
            {
                return 0;
            }

            return project.Samples
                .Where(s => s != null && s.Compounds != null)
                .Sum(s => s.Compounds.Count);
        }

    }
}
