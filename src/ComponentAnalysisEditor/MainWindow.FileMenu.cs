/*
 * Adds the File-menu, assistant and demonstration handlers to the main window. A dialog built in
 * code lists folders and files and returns the chosen full paths. Chosen data folders are read
 * into samples and added to DataManager. Area files are imported into or exported from the loaded
 * samples while the other windows are locked and a wait cursor is shown. An AutoPilot scenario
 * runs as a chain of awaited steps that share scenarioRunning, scenarioPaused,
 * scenarioPauseResumeSource and scenarioCancellationSource, so Esc can pause or resume it and Stop
 * or closing the window can cancel it.
 */
using Arction.Wpf.Charting;
using Arction.Wpf.Charting.Annotations;
using Arction.Wpf.Charting.Axes;
using Arction.Wpf.Charting.SeriesXY;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;
using Clipboard = System.Windows.Clipboard;
using AD = global::AvalonDock;

namespace ComponentAnalysisEditor
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns the full paths picked in a modal dialog, or an empty list when it is cancelled.
        /// The Open button, Enter in the path box and a double-click each store their result in
        /// dialog.Tag and then set DialogResult to true, which closes the window.
        /// </summary>
        private List<string> SelectOpenDataPaths()
        {
            // Owner plus CenterOwner centres the dialog over the main window and keeps it on top
            // of it; ShowInTaskbar false keeps it off the taskbar.
            Window dialog = new Window
            {
                Title = "Open Data",
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Width = 760,
                Height = 520,
                MinWidth = 640,
                MinHeight = 420,
                ShowInTaskbar = false
            };

            DockPanel root = new DockPanel
            {
                Margin = new Thickness(10)
            };

            DockPanel nav = new DockPanel
            {
                Margin = new Thickness(0, 0, 0, 8)
            };

            Button upButton = new Button
            {
                Content = "Up",
                Width = 58,
                Height = 26,
                Margin = new Thickness(0, 0, 8, 0)
            };
            DockPanel.SetDock(upButton, Dock.Left);
            nav.Children.Add(upButton);

            // pathBox has no dock setting, so as the last child of nav it fills the width to the
            // right of the Up button.
            TextBox pathBox = new TextBox
            {
                Height = 26,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            nav.Children.Add(pathBox);
            DockPanel.SetDock(nav, Dock.Top);
            root.Children.Add(nav);

            StackPanel buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 8, 0, 0)
            };
            DockPanel.SetDock(buttons, Dock.Bottom);

            Button openButton = new Button
            {
                Content = "Open",
                Width = 90,
                Height = 28,
                Margin = new Thickness(0, 0, 8, 0)
            };
            // With IsCancel set, Esc or a click on Cancel closes the dialog with DialogResult
            // false. Tag stays unset, so the method returns an empty list.
            Button cancelButton = new Button
            {
                Content = "Cancel",
                Width = 90,
                Height = 28,
                IsCancel = true
            };
            buttons.Children.Add(openButton);
            buttons.Children.Add(cancelButton);
            root.Children.Add(buttons);

            // Extended selection allows Ctrl and Shift multi-select, and acceptSelection collects
            // every selected item.
            ListView listView = new ListView
            {
                SelectionMode = SelectionMode.Extended
            };
            GridView gridView = new GridView();
            // The three columns bind to the Name, Kind and Modified properties that
            // BuildOpenDataDialogItems fills. Modified is already a formatted string, so no
            // converter is needed.
            gridView.Columns.Add(new GridViewColumn
            {
                Header = "Name",
                DisplayMemberBinding = new Binding("Name"),
                Width = 360
            });
            gridView.Columns.Add(new GridViewColumn
            {
                Header = "Type",
                DisplayMemberBinding = new Binding("Kind"),
                Width = 130
            });
            gridView.Columns.Add(new GridViewColumn
            {
                Header = "Modified",
                DisplayMemberBinding = new Binding("Modified"),
                Width = 160
            });
            listView.View = gridView;
            // The list is added to root last, after the top and bottom docked panels, so it takes
            // up all the space left between them.
            root.Children.Add(listView);

            dialog.Content = root;

            // The lambdas below capture this local, and loadDirectory updates it. Up therefore
            // always moves from the folder that was loaded last.
            string currentDirectory = GetInitialOpenDataDirectory();

            Action<string> loadDirectory = null;
            // A blank or missing folder is ignored, and the listing and path box keep showing the
            // previous folder. Otherwise the path is made absolute, shown in the box and listed
            // again.
            loadDirectory = (directory) =>
            {
                if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
                {
                    return;
                }

                currentDirectory = Path.GetFullPath(directory);
                pathBox.Text = currentDirectory;
                listView.ItemsSource = BuildOpenDataDialogItems(currentDirectory);
            };

            Action acceptSelection = () =>
            {
                // Collects the full paths of all selected rows, drops blank ones and removes
                // duplicates without regard to case. For example, C:\A.d and c:\a.d give one
                // entry.
                List<string> selectedPaths = listView.SelectedItems
                    .OfType<OpenDataDialogItem>()
                    .Select(item => item.FullPath)
                    .Where(path => !string.IsNullOrWhiteSpace(path))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // With no rows selected, the text in the path box is used if it names an existing
                // file or folder.
                if (selectedPaths.Count == 0)
                {
                    string typedPath = (pathBox.Text ?? "").Trim();
                    if (File.Exists(typedPath) || Directory.Exists(typedPath))
                    {
                        selectedPaths.Add(Path.GetFullPath(typedPath));
                    }
                }

                // If nothing usable was found, the dialog stays open and Tag is left unchanged.
                if (selectedPaths.Count > 0)
                {
                    dialog.Tag = selectedPaths;
                    dialog.DialogResult = true;
                }
            };

            // GetParent returns null at a drive root, so Up does nothing there. An exception from
            // an unusable path is swallowed and the current listing stays.
            upButton.Click += (s, e) =>
            {
                try
                {
                    DirectoryInfo parent = Directory.GetParent(currentDirectory);
                    if (parent != null)
                    {
                        loadDirectory(parent.FullName);
                    }
                }
                catch
                {
                }
            };

            // Keys other than Return pass through, so typing is not affected. On Return, a folder
            // is listed and an existing file is returned at once as the only path. Any other text
            // does nothing but still marks the key as handled.
            pathBox.KeyDown += (s, e) =>
            {
                if (e.Key != Key.Return)
                {
                    return;
                }

                string path = (pathBox.Text ?? "").Trim();
                if (Directory.Exists(path))
                {
                    loadDirectory(path);
                }
                else if (File.Exists(path))
                {
                    dialog.Tag = new List<string> { Path.GetFullPath(path) };
                    dialog.DialogResult = true;
                }

                e.Handled = true;
            };

            // Plain folders are opened for browsing. Files, and folders that
            // IsOpenDataDataDirectory accepts, are returned as the single result, so a .d or .raw
            // folder is opened as data instead of being entered.
            listView.MouseDoubleClick += (s, e) =>
            {
                OpenDataDialogItem item = listView.SelectedItem as OpenDataDialogItem;
                if (item == null)
                {
                    return;
                }

                if (item.IsDirectory && !IsOpenDataDataDirectory(item.FullPath))
                {
                    loadDirectory(item.FullPath);
                }
                else
                {
                    dialog.Tag = new List<string> { item.FullPath };
                    dialog.DialogResult = true;
                }
            };

            openButton.Click += (s, e) => acceptSelection();

            // Fills the list before ShowDialog, so the dialog opens already showing the desktop or
            // the application folder.
            loadDirectory(currentDirectory);

            // ShowDialog blocks until the dialog closes. The type check makes sure only a list
            // stored by one of the accept paths is returned.
            if (dialog.ShowDialog() == true && dialog.Tag is List<string>)
            {
                return (List<string>)dialog.Tag;
            }

            return new List<string>();
        }

        /// <summary>
        /// Lists subfolders first and then files, each group sorted by name using the current
        /// culture and ignoring case. An exception such as a denied listing stops the scan and
        /// returns what was gathered so far, which may be nothing. In the Modified format the "/"
        /// is the current culture's date separator, so the shown text follows that culture.
        /// </summary>
        private static List<OpenDataDialogItem> BuildOpenDataDialogItems(string directory)
        {
            List<OpenDataDialogItem> items = new List<OpenDataDialogItem>();

            try
            {
                DirectoryInfo di = new DirectoryInfo(directory);

                foreach (DirectoryInfo child in di.GetDirectories().OrderBy(dir => dir.Name, StringComparer.CurrentCultureIgnoreCase))
                {
                    items.Add(new OpenDataDialogItem
                    {
                        Name = child.Name,
                        FullPath = child.FullName,
                        IsDirectory = true,
                        Kind = GetOpenDataDirectoryKind(child.FullName),
                        Modified = child.LastWriteTime.ToString("yyyy/MM/dd HH:mm")
                    });
                }

                foreach (FileInfo file in di.GetFiles().OrderBy(file => file.Name, StringComparer.CurrentCultureIgnoreCase))
                {
                    items.Add(new OpenDataDialogItem
                    {
                        Name = file.Name,
                        FullPath = file.FullName,
                        IsDirectory = false,
                        Kind = string.IsNullOrEmpty(file.Extension) ? "File" : file.Extension.ToUpperInvariant() + " file",
                        Modified = file.LastWriteTime.ToString("yyyy/MM/dd HH:mm")
                    });
                }
            }
            catch
            {
            }

            return items;
        }

        /// <summary>
        /// Starts at the desktop folder, or at the application's base folder if the desktop path is
        /// empty or missing.
        /// </summary>
        private static string GetInitialOpenDataDirectory()
        {
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            if (!string.IsNullOrWhiteSpace(desktop) && Directory.Exists(desktop))
            {
                return desktop;
            }

            return AppDomain.CurrentDomain.BaseDirectory;
        }

        /// <summary>
        /// True only for an existing folder whose extension is .d or .raw, ignoring case. For
        /// example, Run01.D gives true, while a file named x.raw gives false because
        /// Directory.Exists fails for a file.
        /// </summary>
        private static bool IsOpenDataDataDirectory(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
            {
                return false;
            }

            string extension = Path.GetExtension(path);
            if (string.Equals(extension, ".d", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(extension, ".raw", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Picks the Type column label from the extension. A .d folder gets one of two labels,
        /// depending on whether TryResolveDataFolder returns null. A .raw folder gets a fixed
        /// label, and any other folder gets "Folder".
        /// </summary>
        private static string GetOpenDataDirectoryKind(string path)
        {
            string extension = Path.GetExtension(path);
            if (string.Equals(extension, ".d", StringComparison.OrdinalIgnoreCase))
            {
                return BrukerTimsDataReader.TryResolveDataFolder(path) == null
                    ? "Agilent .d folder"
                    : "Bruker timsTOF .d folder";
            }

            if (string.Equals(extension, ".raw", StringComparison.OrdinalIgnoreCase))
            {
                return "Waters .raw folder";
            }

            return "Folder";
        }

        /// <summary>
        /// Shows a folder picker with the given caption and loads the chosen folder. Cancel loads
        /// nothing, and the using block disposes the WinForms dialog.
        /// </summary>
        private void OpenDataFolder(string description)
        {
            using (WinForms.FolderBrowserDialog dialog = new WinForms.FolderBrowserDialog())
            {
                dialog.Description = description;
                dialog.ShowNewFolderButton = false;
                if (dialog.ShowDialog() == WinForms.DialogResult.OK)
                {
                    LoadDataSample(dialog.SelectedPath);
                }
            }
        }

        private void MenuItemOpenAgilentDataFolder_Click(object sender, RoutedEventArgs e)
        {
            OpenDataFolder("Select Agilent MassHunter .d folder");
        }

        private void MenuItemOpenWatersRawFolder_Click(object sender, RoutedEventArgs e)
        {
            OpenDataFolder("Select Waters MassLynx .raw folder or a parent folder");
        }

        /// <summary>
        /// Reads all samples from the path, adds them one by one to DataManager, and refreshes the
        /// sample list once at the end. For 3 samples the status reads 1/3, 2/3 and 3/3 with each
        /// sample's name. An empty result shows the invalid-data error instead. Both branches end
        /// with the status set to Ready and the advice refreshed.
        /// </summary>
        private void LoadDataSample(string path)
        {
            Console.WriteLine(path);
            // The total is not known before reading, so the first status always shows 0/1.
            SetOperationStatus("Loading samples... 0/1: " + Path.GetFileName(path));

            List<Sample> samples = DataFactory.Instance.ReadSamples(path);
            WarnIfDeprecatedAboveBaselineConverted(samples);
            if (samples.Count > 0) 
            {
                for (int i = 0; i < samples.Count; i++)
                {
                    SetOperationStatus("Loading samples... " + (i + 1).ToString() + "/" + samples.Count.ToString() + ": " + samples[i].Name);
                    DataManager.Instance.AddSample(samples[i]);
                }
                UIManager.Instance.UpdateSampleList();
                SetOperationStatus("Ready");
                RefreshCopilotAdviceIfRunning();
            }
            else
            {
                MessageBox.Show(ComponentAnalysisEditor.Properties.Resources.InvalidData, ComponentAnalysisEditor.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Hand);
                SetOperationStatus("Ready");
                RefreshCopilotAdviceIfRunning();
            }
        }

        /// <summary>
        /// The unsaved-changes note is only a message and does not block the exit. The window
        /// closes whenever the user answers Yes.
        /// </summary>
        private void MenuItemExit_Click(object sender, RoutedEventArgs e)
        {
            if (HasUnsavedProjectChanges())
            {
                CopilotService.ShowMessage("unsaved_exit_warning", this);
            }

            if (MessageBox.Show(
                ComponentAnalysisEditor.Properties.Resources.ExitApplication,
                ComponentAnalysisEditor.Properties.Resources.Warning,
                MessageBoxButton.YesNo,
                MessageBoxImage.Exclamation) == MessageBoxResult.Yes)
            {
                this.Close();
            }
        }

        /// <summary>
        /// The handler is async void, so a second click could arrive while an import is being
        /// awaited. importInProgress makes that second click return without doing anything. The
        /// flow is: pick a file, take a snapshot of compound states, lock the UI and read the area
        /// file, unlock, and then report what changed.
        /// </summary>
        private async void MenuItemImport_Click(object sender, RoutedEventArgs e)
        {
            if (importInProgress)
            {
                return;
            }

            OpenFileDialog dialog = new OpenFileDialog();
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            Console.WriteLine(dialog.FileName);
            // This is the list held by DataManager. ReadArea takes it by ref and may replace the
            // reference, so later counts use whatever list it leaves.
            List<Sample> samples = DataManager.Instance.Samples;
            if (samples == null)
            {
                return;
            }

            bool hadUnsavedChanges = HasUnsavedProjectChanges();
            // The snapshot is taken before the import so that CountChangedCompoundStates can
            // compare against it afterwards.
            Dictionary<CompoundData, string> compoundStatesBeforeImport = CaptureCompoundStates(samples);
            CopilotService.ShowMessage(hadUnsavedChanges ? "import_start_unsaved" : "import_start", this,
                "file", Path.GetFileName(dialog.FileName),
                "samples", samples.Count.ToString(CultureInfo.InvariantCulture),
                "compounds", CountSampleCompounds(samples).ToString(CultureInfo.InvariantCulture));

            bool valid = false;
            Exception importException = null;
            // Starts as an empty list rather than null, so RestoreApplicationWindows in the
            // finally block gets a list even if something throws before the lock.
            List<KeyValuePair<Window, bool>> windowStates = new List<KeyValuePair<Window, bool>>();
            importInProgress = true;
            // This job is always closed in the finally block with Fail or Complete, depending on
            // whether there was an exception and whether the data was valid.
            SupportOperationJob supportImportJob = SupportOperationTracker.Shared.Start("import_areas");

            try
            {
                SetOperationStatus("Importing area file...");
                SetTaskbarIndeterminate();
                Mouse.OverrideCursor = Cursors.Wait;
                windowStates = LockApplicationWindows();
                // Yielding at ApplicationIdle priority lets the status text, wait cursor and
                // locked windows render before ReadArea runs synchronously on the UI thread.
                await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);

                valid = DataFactory.Instance.ReadArea(ref samples, dialog.FileName);
                sample_name_value = 2;
                if (valid)
                {
                    WarnIfDeprecatedAboveBaselineConverted(samples);
                    UIManager.Instance.UpdateCompoundListParam();
                    SynchronizeAnalysisSheets(null, null);
                    SetOperationStatus("Area file imported.");
                }
                else
                {
                    SetOperationStatus("Area file import failed.");
                }
            }
            catch (Exception ex)
            {
                importException = ex;
                SetOperationStatus("Area file import failed: " + ex.Message);
            }
            finally
            {
                // Gives queued UI work a turn before the windows are unlocked and the cursor is
                // reset.
                await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
                RestoreApplicationWindows(windowStates);
                Mouse.OverrideCursor = null;
                ClearTaskbarProgress();
                importInProgress = false;
                if (importException != null)
                {
                    supportImportJob.Fail("Area import failed: " + importException.Message);
                }
                else if (!valid)
                {
                    supportImportJob.Fail("The file did not contain valid import data.");
                }
                else
                {
                    supportImportJob.Complete("Area import completed.");
                }
            }

            // Counts changes after the finally block, so failure messages also report how many
            // samples and compounds changed.
            int changedSamples;
            int changedCompounds;
            CountChangedCompoundStates(samples, compoundStatesBeforeImport, out changedSamples, out changedCompounds);

            // The branches are checked in this order: exception, invalid data, then no changes or
            // some changes. For example, a valid import with changedCompounds 0 gives
            // import_completed_no_changes.
            if (importException != null)
            {
                CopilotService.ShowMessage("import_failed", this,
                    "file", Path.GetFileName(dialog.FileName),
                    "error", importException.Message,
                    "changed_samples", changedSamples.ToString(CultureInfo.InvariantCulture),
                    "changed_compounds", changedCompounds.ToString(CultureInfo.InvariantCulture));
                MessageBox.Show("An error occurred while importing the area file:\n" + importException.Message, ComponentAnalysisEditor.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            else if (!valid)
            {
                CopilotService.ShowMessage("import_failed", this,
                    "file", Path.GetFileName(dialog.FileName),
                    "error", "The file did not contain valid import data.",
                    "changed_samples", changedSamples.ToString(CultureInfo.InvariantCulture),
                    "changed_compounds", changedCompounds.ToString(CultureInfo.InvariantCulture));
                MessageBox.Show(ComponentAnalysisEditor.Properties.Resources.InvalidData, ComponentAnalysisEditor.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            else if (changedCompounds == 0)
            {
                CopilotService.ShowMessage("import_completed_no_changes", this,
                    "file", Path.GetFileName(dialog.FileName),
                    "samples", samples.Count.ToString(CultureInfo.InvariantCulture),
                    "compounds", CountSampleCompounds(samples).ToString(CultureInfo.InvariantCulture));
            }
            else
            {
                CopilotService.ShowMessage("import_completed", this,
                    "file", Path.GetFileName(dialog.FileName),
                    "changed_samples", changedSamples.ToString(CultureInfo.InvariantCulture),
                    "changed_compounds", changedCompounds.ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Returns silently when lisencefile is false. A null selection becomes an empty list, so
        /// the counts are 0 and WriteArea gets no samples.
        /// </summary>
        private async void MenuItemExport_Click(object sender, RoutedEventArgs e)
        {
            if (!lisencefile)
            {
                return;
            }

            List<Sample> samples = UIManager.Instance.CurrentSelectedSamples;
            if (samples == null)
            {
                samples = new List<Sample>();
            }

            SaveFileDialog dialog = new SaveFileDialog();
            dialog.Filter = "Excel File(*.xlsx)|*.xlsx|All Files(*.*)|*.*";
            dialog.FilterIndex = 1;
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            string fileName = dialog.FileName;
            int sampleCount = samples.Count;
            int compoundCount = CountSampleCompounds(samples);
            CopilotService.ShowMessage("export_start", this,
                "file", Path.GetFileName(fileName),
                "samples", sampleCount.ToString(CultureInfo.InvariantCulture),
                "compounds", compoundCount.ToString(CultureInfo.InvariantCulture));

            bool exported = false;
            Exception exportException = null;
            List<KeyValuePair<Window, bool>> windowStates = null;
            try
            {
                SetOperationStatus("Exporting area file...");
                SetTaskbarIndeterminate();
                Mouse.OverrideCursor = Cursors.Wait;
                windowStates = LockApplicationWindows();
                await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
                // Export counts as successful only if WriteArea returns true and the file exists
                // with a length above 0, so a 0-byte file is a failure. Any failure is thrown here
                // so that the catch block handles it like any other exception.
                exported = DataFactory.Instance.WriteArea(samples, fileName) &&
                           File.Exists(fileName) &&
                           new FileInfo(fileName).Length > 0;
                if (!exported)
                {
                    throw new InvalidOperationException("The area file could not be written.");
                }
                SetOperationStatus("Area file exported.");
            }
            catch (Exception ex)
            {
                exportException = ex;
                SetOperationStatus("Area file export failed: " + ex.Message);
            }
            finally
            {
                await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
                RestoreApplicationWindows(windowStates);
                Mouse.OverrideCursor = null;
                ClearTaskbarProgress();
            }

            if (exported)
            {
                // The completion message variant depends on whether there are unsaved project
                // changes at the moment the export finishes.
                CopilotService.ShowMessage(HasUnsavedProjectChanges() ? "export_completed_unsaved" : "export_completed", this,
                    "file", Path.GetFileName(fileName),
                    "samples", sampleCount.ToString(CultureInfo.InvariantCulture),
                    "compounds", compoundCount.ToString(CultureInfo.InvariantCulture));
            }
            else
            {
                CopilotService.ShowMessage("export_failed", this,
                    "file", Path.GetFileName(fileName),
                    "error", exportException == null ? "Unknown error." : exportException.Message);
            }
        }

        private void MenuItemEditSpreadSheet_Click(object sender, RoutedEventArgs e)
        {
            ShowEditSheetDock();
        }

        private void MenuItemResultSpreadSheet_Click(object sender, RoutedEventArgs e)
        {
            ShowReportSheetDock();
        }

        /// <summary>
        /// Stop only cancels the token. The running scenario stops at its next cancellation check
        /// or awaited delay, which is why the status talks about finishing the current work.
        /// </summary>
        private void MenuItemStopScenario_Click(object sender, RoutedEventArgs e)
        {
            if (!scenarioRunning)
            {
                SetOperationStatus("Demonstration is not running.");
                return;
            }

            scenarioCancellationSource?.Cancel();
            HideScenarioCatComment();
            SetOperationStatus("Demonstration stop requested. Finishing the current read / sample safely...");
        }

        // Help > AutoPilot: runs Autopilot.txt; Demonstration > Pause / Stop (and Esc) pause and stop it.
        private async void MenuItemStartAutoPilot_Click(object sender, RoutedEventArgs e)
        {
            // This one guard covers an AutoPilot that is already running, a false lisencefile and
            // AutoPilot being disabled, and all three give the same status text.
            if (scenarioRunning || !lisencefile || !AppConfig.GetAutopilotEnabled())
            {
                SetOperationStatus("AutoPilot needs a licence and AutoPilot enabled in Help > Setting.");
                return;
            }

            ScenarioAutopilotPlan plan = ScenarioAutopilotPlan.Load(AppConfig.GetAutopilotPath());
            // && binds tighter than ||, so each step is paired with its own picker. The picked
            // path is written into the plan, and a cancelled picker returns null and stops the
            // start. The watch-folder picker appears only if the project picker, when needed, was
            // not cancelled.
            if (plan.HasStep("load_project") && (plan.ProjectPath = SelectAutopilotProjectFile(plan.ProjectPath)) == null ||
                plan.HasStep("watch_folder") && (plan.WatchFolder = SelectAutopilotWatchFolder(plan.WatchFolder)) == null)
            {
                return;
            }

            // These flags and the token source are set before the first await, so Esc, Stop and
            // closing the window can already reach this run.
            scenarioRunning = true;
            scenarioPaused = false;
            scenarioCancellationSource = new CancellationTokenSource();
            MenuItemDemonstrationPause.IsEnabled = MenuItemDemonstrationStop.IsEnabled = true;
            try
            {
                await RunTestCemsScenarioAsync(plan, scenarioCancellationSource.Token);
            }
            catch (OperationCanceledException)
            {
                SetOperationStatus("AutoPilot stopped.");
            }
            catch (Exception ex)
            {
                SetOperationStatus("AutoPilot stopped: " + ex.Message);
                MessageBox.Show(this, ex.Message, "AutoPilot", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                // Clears the paused flag before completing the pause source, so any waiter in
                // WaitIfScenarioPausedAsync leaves its loop. Then it disposes the token source and
                // puts the menus back to their idle state.
                scenarioRunning = scenarioPaused = false;
                scenarioPauseResumeSource?.TrySetResult(true);
                scenarioPauseResumeSource = null;
                scenarioCancellationSource.Dispose();
                scenarioCancellationSource = null;
                StopAutoPilotFolderWatcher();
                HideScenarioCatComment();
                MenuItemDemonstrationPause.IsEnabled = MenuItemDemonstrationStop.IsEnabled = false;
            }
        }

        private void MenuItemStartCopilot_Click(object sender, RoutedEventArgs e)
        {
            // If the assistant is disabled or fails to start, the AutoPilot menu state is
            // refreshed and no advice is shown.
            if (!AppConfig.GetCopilotEnabled() || !CopilotService.Start(this))
            {
                RefreshAutopilotMenuState();
                SetOperationStatus("Assistant is disabled or Assistant.txt was not found.");
                return;
            }

            ShowCopilotAdvice(true);
            SetOperationStatus("Assistant started.");
        }

        private void MenuItemEndCopilot_Click(object sender, RoutedEventArgs e)
        {
            CopilotService.Stop();
        }

        /// <summary>
        /// The Stopped event may be raised off the UI thread. In that case the status update is
        /// posted to the dispatcher instead of being run directly.
        /// </summary>
        private void CopilotService_Stopped(object sender, EventArgs e)
        {
            if (Dispatcher.CheckAccess())
            {
                SetOperationStatus("Assistant ended.");
            }
            else
            {
                Dispatcher.BeginInvoke(new Action(delegate
                {
                    SetOperationStatus("Assistant ended.");
                }));
            }
        }

        /// <summary>
        /// Detaches this window's handlers from the UIManager singleton and from CopilotService,
        /// cancels any running scenario and stops the assistant. Stopped is unsubscribed before
        /// Stop, so CopilotService_Stopped does not run for the closed window.
        /// </summary>
        private void MainWindow_Closed(object sender, EventArgs e)
        {
            UIManager.Instance.TransitionSettingsChanged -= CompoundTransitionSettingsChanged;
            DisposeSplitChromatogram();
            UIManager.Instance.SampleListUpdated -= SampleView_SamplesLoaded;
            scenarioCancellationSource?.Cancel();
            StopAutoPilotFolderWatcher();
            CopilotService.SetAutomationMessageSink(null);
            HideScenarioCatComment();
            CopilotService.Stopped -= CopilotService_Stopped;
            CopilotService.Stop();
        }

        /// <summary>
        /// As a preview handler, this sees Esc before the focused control does. Esc is used only
        /// while a scenario is running; otherwise it passes through unhandled.
        /// </summary>
        private void MainWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape || !scenarioRunning)
            {
                return;
            }

            ToggleScenarioPause();
            e.Handled = true;
        }

        /// <summary>
        /// Pausing creates a new TaskCompletionSource for waiters to await. Resuming clears the
        /// field first and then completes the saved instance, so a woken waiter finds
        /// scenarioPaused false.
        /// </summary>
        private void ToggleScenarioPause()
        {
            if (!scenarioRunning)
            {
                return;
            }

            if (scenarioPaused)
            {
                scenarioPaused = false;
                TaskCompletionSource<bool> pauseSource = scenarioPauseResumeSource;
                scenarioPauseResumeSource = null;
                pauseSource?.TrySetResult(true);
                SetTaskbarIndeterminate();
                SetOperationStatus("Demonstration resumed.");
            }
            else
            {
                scenarioPaused = true;
                scenarioPauseResumeSource = new TaskCompletionSource<bool>();
                ClearTaskbarProgress();
                SetOperationStatus("Demonstration paused. Press ESC to resume, or use Stop to cancel.");
            }
        }

        /// <summary>
        /// Loops while paused, and each pass waits for either the resume task or cancellation. The
        /// delay is infinite but tied to the token, so it completes only when the token is
        /// cancelled. Task.WhenAny does not throw, so the following check raises
        /// OperationCanceledException instead. If the flag is set but no source exists, it returns
        /// at once.
        /// </summary>
        private async Task WaitIfScenarioPausedAsync(CancellationToken cancellationToken)
        {
            while (scenarioPaused)
            {
                cancellationToken.ThrowIfCancellationRequested();
                TaskCompletionSource<bool> pauseSource = scenarioPauseResumeSource;
                if (pauseSource == null)
                {
                    return;
                }

                Task cancelWait = Task.Delay(System.Threading.Timeout.Infinite, cancellationToken);
                await Task.WhenAny(pauseSource.Task, cancelWait);
                cancellationToken.ThrowIfCancellationRequested();
            }
        }

        /// <summary>
        /// Pause is checked before and after the delay, but the delay itself keeps running. A pause
        /// during a 260 ms wait lets that wait finish and then holds. Cancelling during the delay
        /// throws, which ends the scenario.
        /// </summary>
        private async Task ScenarioDelayAsync(int millisecondsDelay, CancellationToken cancellationToken)
        {
            await WaitIfScenarioPausedAsync(cancellationToken);
            await Task.Delay(millisecondsDelay, cancellationToken);
            await WaitIfScenarioPausedAsync(cancellationToken);
        }

        /// <summary>
        /// Preselects the configured project file if it exists; otherwise it opens in the AutoPilot
        /// start folder when that exists. Returns null on cancel.
        /// </summary>
        private string SelectAutopilotProjectFile(string configuredProjectPath)
        {
            OpenFileDialog dialog = new OpenFileDialog
            {
                Title = "AutoPilot project file",
                Filter = "MCAT project (*.mcatproj)|*.mcatproj|XML (*.xml)|*.xml",
                FilterIndex = 1,
                DefaultExt = ".mcatproj",
                CheckFileExists = true
            };

            if (!string.IsNullOrWhiteSpace(configuredProjectPath) && File.Exists(configuredProjectPath))
            {
                dialog.FileName = configuredProjectPath;
                dialog.InitialDirectory = Path.GetDirectoryName(configuredProjectPath);
            }
            else
            {
                string directory = GetAutopilotInitialDirectory();
                if (!string.IsNullOrEmpty(directory) && Directory.Exists(directory))
                {
                    dialog.InitialDirectory = directory;
                }
            }

            if (dialog.ShowDialog() != true)
            {
                return null;
            }

            return dialog.FileName;
        }

        /// <summary>
        /// Preselects the configured folder if it exists, otherwise the AutoPilot start folder.
        /// Returns null on cancel, and the using block disposes the dialog.
        /// </summary>
        private string SelectAutopilotWatchFolder(string configuredWatchFolder)
        {
            using (WinForms.FolderBrowserDialog dialog = new WinForms.FolderBrowserDialog())
            {
                dialog.Description = "Select the folder AutoPilot will monitor for new analytical data.";
                dialog.ShowNewFolderButton = false;
                if (!string.IsNullOrWhiteSpace(configuredWatchFolder) && Directory.Exists(configuredWatchFolder))
                {
                    dialog.SelectedPath = configuredWatchFolder;
                }
                else
                {
                    string directory = GetAutopilotInitialDirectory();
                    if (!string.IsNullOrWhiteSpace(directory) && Directory.Exists(directory))
                    {
                        dialog.SelectedPath = directory;
                    }
                }

                return dialog.ShowDialog() == WinForms.DialogResult.OK ? dialog.SelectedPath : null;
            }
        }

        /// <summary>
        /// Uses the WPF58 subfolder of the desktop if it exists, and otherwise the application's
        /// base folder.
        /// </summary>
        private static string GetAutopilotInitialDirectory()
        {
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            string wpf58 = string.IsNullOrEmpty(desktop) ? null : Path.Combine(desktop, "WPF58");
            if (!string.IsNullOrEmpty(wpf58) && Directory.Exists(wpf58))
            {
                return wpf58;
            }

            return AppDomain.CurrentDomain.BaseDirectory;
        }

        /// <summary>
        /// When the plan has watch_folder, the project is loaded once, control passes to folder
        /// monitoring, and the method returns without the finished status. Otherwise it runs the
        /// plan once; with Repeat set, it waits CycleDelayMs between runs until cancelled.
        /// </summary>
        private async Task RunTestCemsScenarioAsync(ScenarioAutopilotPlan plan, CancellationToken cancellationToken)
        {
            if (plan == null)
            {
                throw new InvalidOperationException("AutoPilot plan is empty.");
            }

            if (plan.HasStep("watch_folder"))
            {
                await WaitIfScenarioPausedAsync(cancellationToken);
                if (plan.HasStep("load_project") && !string.IsNullOrWhiteSpace(plan.ProjectPath))
                {
                    await LoadScenarioProjectFileAsync(plan.ProjectPath, cancellationToken);
                }

                SetOperationStatus("AutoPilot: starting folder synchronization.");
                await RunAutoPilotFolderMonitoringAsync(plan, cancellationToken);
                return;
            }

            do
            {
                await WaitIfScenarioPausedAsync(cancellationToken);
                await RunTestCemsScenarioOnceAsync(plan, cancellationToken);
                if (!plan.Repeat)
                {
                    break;
                }

                await ScenarioDelayAsync(plan.CycleDelayMs, cancellationToken);
            }
            while (!cancellationToken.IsCancellationRequested);

            SetOperationStatus("AutoPilot finished.");
        }

        /// <summary>
        /// Runs the steps in a fixed order: load the project, select all samples, check compounds,
        /// apply the theme, switch the style, show the legend, run the compound loop, then the
        /// summary. Each step runs only if the plan contains it.
        /// </summary>
        private async Task RunTestCemsScenarioOnceAsync(ScenarioAutopilotPlan plan, CancellationToken cancellationToken)
        {
            if (plan.HasStep("load_project"))
            {
                // A blank project path is an error only when the plan has no watch_folder step.
                if (string.IsNullOrWhiteSpace(plan.ProjectPath))
                {
                    if (!plan.HasStep("watch_folder"))
                    {
                        throw new FileNotFoundException("The project file to load in AutoPilot is not specified.");
                    }
                }
                else
                {
                    await LoadScenarioProjectFileAsync(plan.ProjectPath, cancellationToken);
                }
            }

            await WaitIfScenarioPausedAsync(cancellationToken);

            if (UIManager.Instance.SampleView == null)
            {
                throw new InvalidOperationException("SampleView is not initialized.");
            }

            if (plan.HasStep("select_all_samples"))
            {
                UIManager.Instance.SampleView.SelectAllSamples();
                await ScenarioDelayAsync(200, cancellationToken);
            }

            // Compounds are counted after any project load and sample selection, and a count of 0
            // or less stops the run.
            int compoundCount = GetScenarioCompoundCount();
            if (compoundCount <= 0)
            {
                throw new InvalidOperationException("No target compounds were found for AutoPilot.");
            }

            if (plan.HasStep("apply_theme"))
            {
                ApplyScenarioChartTheme();
            }

            // The style is switched here only when it is not set to run inside the compound loop.
            if (plan.HasStep("switch_style") && !ShouldRunScenarioStepInCompoundLoop(plan, "switch_style"))
            {
                await WaitIfScenarioPausedAsync(cancellationToken);
                // A blank ChartStyleName uses SwitchScenarioChartStyle; otherwise the named style
                // is applied. Both return the name to display.
                string styleName = string.IsNullOrWhiteSpace(plan.ChartStyleName)
                    ? SwitchScenarioChartStyle()
                    : ApplyScenarioChartStyle(plan.ChartStyleName);
                SetOperationStatus("AutoPilot: chart style " + styleName + ".");
                ShowScenarioCatMessage("AutoPilot: chart style", "Style: " + styleName);
                await ScenarioDelayAsync(260, cancellationToken);
            }

            if (plan.HasStep("legend_on"))
            {
                SetScenarioLegendVisible();
            }

            if (ShouldRunCompoundLoop(plan))
            {
                // Cancellation and pause are checked before each compound, so Stop or Esc take
                // effect between compounds.
                for (int compoundIndex = 0; compoundIndex < compoundCount; compoundIndex++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    await WaitIfScenarioPausedAsync(cancellationToken);

                    await RunScenarioCompoundStepAsync(plan, compoundIndex, compoundCount, cancellationToken);
                }
            }

            if (plan.HasStep("summary"))
            {
                await WaitIfScenarioPausedAsync(cancellationToken);
                await ShowScenarioSummaryAsync(cancellationToken);
            }
        }
    }
}
