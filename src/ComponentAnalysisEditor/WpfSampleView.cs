/*
 * Shows loaded samples in a WPF ListView bound to the Data collection, passes selection changes to
 * UIManager so the compound list and chart refresh, and loads sample files from drag-and-drop,
 * open requests, assistant requests and demonstration reloads. Every load goes through the private
 * LoadSamplesFromPathsAsync, which normalizes paths, lets one load run at a time through a
 * single-slot semaphore, reads files in parallel on a worker task, and then adds the results to
 * DataManager after the await. A dictionary maps each normalized source path to the Sample objects
 * it produced. Entries are pruned lazily against DataManager.Instance.Samples, so the view can
 * still tell whether a path is loaded after samples are removed elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ComponentAnalysisEditor.Properties;


namespace ComponentAnalysisEditor
{
    /// <summary>
    /// Adapts a ListView to ISampleView. It owns the selection handling, the Delete context menu
    /// and the file-loading pipeline, and it reaches shared state only through the UIManager and
    /// DataManager singletons.
    /// </summary>
    class WpfSampleView : ISampleView
    {
        private ListView ListView { get; set; }
        private ContextMenu contextMenu = new ContextMenu();
        /// <summary>
        /// Initial and maximum count are both 1, so only one load reads and commits at a time.
        /// Later callers wait asynchronously until the running load releases it.
        /// </summary>
        private readonly SemaphoreSlim sampleLoadGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Keys come from NormalizeSourcePath and compare case-insensitively. A value list can
        /// still hold samples that were later removed from DataManager, until
        /// IsSourcePathCurrentlyLoaded prunes it.
        /// </summary>
        private readonly Dictionary<string, List<Sample>> loadedSamplesBySourcePath = new Dictionary<string, List<Sample>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set while selection is changed in code, so the SelectionChanged handler skips per-item
        /// refreshes. The method that set it then calls UpdateViews once itself.
        /// </summary>
        private bool suppressSelectionChanged;
        public ObservableCollection<Sample> Data { get; }
        /// <summary>
        /// Raised from the finally block of the core loader, so it fires after success, failure and
        /// cancellation alike. It does not fire when a load returns before reading starts, for
        /// example when there are no paths or every dropped path is rejected.
        /// </summary>
        public event EventHandler SamplesLoaded;

        public WpfSampleView(ListView listView)
        {
            this.ListView = listView;
            Sample.RefreshAvailableGroupNames();
            Initialize();
            // Data is created after the handlers are registered. No handler touches it until the
            // user acts.
            Data = new ObservableCollection<Sample>();
            // The collection becomes the list's DataContext, so bindings declared on the ListView
            // resolve against it.
            ListView.DataContext = Data;
        }

        /// <summary>
        /// Wires selection and drag-and-drop events, and attaches a context menu whose only item
        /// deletes the selected samples.
        /// </summary>
        private void Initialize()
        {
            // イベントハンドラーを登録
            ListView.SelectionChanged += ListView_SelectionChanged;
            ListView.DragEnter += DragEnter;
            ListView.Drop += DragDrop;
            var itemDelete = new MenuItem();
            itemDelete.Header = Resources.Delete;
            itemDelete.Click += ToolStripMenuItemDelete_Click;
            contextMenu.Items.Add(itemDelete);
            ListView.ContextMenu = contextMenu;
        }

        public void AddSampleToList(Sample sample)
        {
            Data.Add(sample);
        }

        /// <summary>
        /// ObservableCollection.RemoveAt throws ArgumentOutOfRangeException when the index is
        /// outside 0..Count-1.
        /// </summary>
        public void RemoveSmapleFromList(int index)
        {
            Data.RemoveAt(index);
        }

        public void ClearSampleList()
        {
            Data.Clear();
        }

        public void SelectAllSamples()
        {
            // The compound selection is saved before the sample selection changes, because
            // UpdateViews rebuilds the compound list and reapplies this saved state afterwards.
            UIManager.Instance.SaveCompoundTempSelected();
            // Without suppression, each Add below would raise SelectionChanged and run a full
            // UpdateViews per sample.
            suppressSelectionChanged = true;
            try
            {
                ListView.SelectedItems.Clear();
                foreach (Sample sample in ListView.Items)
                {
                    ListView.SelectedItems.Add(sample);
                }
            }
            finally
            {
                // Reset in finally, so a failed selection change cannot leave the handler muted
                // for good.
                suppressSelectionChanged = false;
            }
            UpdateViews();
        }

        public void ClearSampleSelection()
        {
            // Same save, suppress, refresh sequence as SelectAllSamples. The compound view is
            // rebuilt once, with no samples selected.
            UIManager.Instance.SaveCompoundTempSelected();
            suppressSelectionChanged = true;
            try
            {
                ListView.SelectedItems.Clear();
            }
            finally
            {
                suppressSelectionChanged = false;
            }
            UpdateViews();
        }

        /// <summary>
        /// Returns false when the sample is null or is not one of the list's items by reference, so
        /// an equal but different object does not count. A sample that is already selected returns
        /// true and nothing changes. The method never calls UpdateViews, so callers that need the
        /// compound view refreshed must trigger that themselves.
        /// </summary>
        public bool EnsureSampleSelected(Sample sample)
        {
            if(sample == null || !ListView.Items.Cast<object>().Any(item => ReferenceEquals(item, sample)))
            {
                return false;
            }

            if(ListView.SelectedItems.Cast<object>().Any(item => ReferenceEquals(item, sample)))
            {
                return true;
            }

            // The previous flag value is restored instead of false, so a call made while another
            // method is already suppressing keeps that suppression in place.
            bool previousSuppressed = suppressSelectionChanged;
            suppressSelectionChanged = true;
            try
            {
                ListView.SelectedItems.Add(sample);
            }
            finally
            {
                suppressSelectionChanged = previousSuppressed;
            }

            // Membership is checked again after Add instead of assuming the add took effect.
            return ListView.SelectedItems.Cast<object>().Any(item => ReferenceEquals(item, sample));
        }

        private void ToolStripMenuItemDelete_Click(object sender, EventArgs e)
        {
            // The selection is copied first, so later changes to SelectedItems cannot alter which
            // samples are removed. The list is refreshed once after all removals. The source-path
            // map is not touched here; IsSourcePathCurrentlyLoaded drops the stale entries later.
            var samples = new List<Sample>();
            for (int i = 0; i < ListView.SelectedItems.Count; i++)
            {
                samples.Add((Sample)ListView.SelectedItems[i]);
            }
            foreach (var sample in samples)
            {
                DataManager.Instance.RemoveSample(sample);

            }
            UIManager.Instance.UpdateSampleList();
        }

        private void ListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged is a routed event that bubbles from selectors nested in item
            // templates. Only changes raised by this ListView itself go on to refresh the views.
            if (!ReferenceEquals(e.OriginalSource, ListView)) return;
            if (suppressSelectionChanged)
            {
                return;
            }

            UIManager.Instance.SaveCompoundTempSelected();
            UpdateViews();
        }

        /// <summary>
        /// Publishes the selected samples to UIManager, or null when none are selected, and clears
        /// the compound selection and displayed compound. It then rebuilds the compound list,
        /// reapplies the saved compound selection, and updates the parameters and the chart.
        /// ApplyCompoundTempSelected has to follow UpdateCompoundList so that it acts on the
        /// rebuilt list.
        /// </summary>
        private void UpdateViews()
        {
            // リストビューで選択されるサンプルが変更された場合
            if (ListView.SelectedItems.Count > 0)
            {
                var samples = new List<Sample>();
                for (int i = 0; i < ListView.SelectedItems.Count; i++)
                {
                    samples.Add((Sample)ListView.SelectedItems[i]);
                }
                UIManager.Instance.CurrentSelectedSamples = samples;
            }
            else
            {
                UIManager.Instance.CurrentSelectedSamples = null;
            }
            UIManager.Instance.CurrentSelectedCompounds = null;
            UIManager.Instance.CurrentDisplayedCompound = null;

            //成分リストを更新
            UIManager.Instance.UpdateCompoundList();
            UIManager.Instance.ApplyCompoundTempSelected();
            UIManager.Instance.UpdateCompoundListParam();

            //成分グラフを更新
            UIManager.Instance.UpdateChartSingle();
        }

        /// <summary>
        /// Accepts the drag only when it carries dropped files. Anything else shows the no-drop
        /// cursor.
        /// </summary>
        private void DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
                e.Effects = DragDropEffects.All;
            else
                e.Effects = DragDropEffects.None;
        }

        /// <summary>
        /// This is an async void event handler, so nothing awaits its task. GetData can return
        /// null, and PrepareSampleLoadPaths treats null as an empty path list.
        /// </summary>
        private async void DragDrop(object sender, DragEventArgs e)
        {
            Console.WriteLine("DragDrop");
            string[] path = (string[])e.Data.GetData(DataFormats.FileDrop, false);
            // The drop is flagged as drag-and-drop with error dialogs enabled. Path validation
            // then happens in PrepareDragDropPaths instead of the already-loaded filter.
            await LoadSamplesFromPathsAsync(path, true, true);
        }

        /// <summary>
        /// Assistant loads show no dialogs, add to the current samples, and pass skipLoadedSources,
        /// so any path that is already loaded is dropped instead of read again.
        /// </summary>
        public Task LoadSamplesForAssistantAsync(string[] paths, CancellationToken cancellationToken)
        {
            return LoadSamplesFromPathsAsync(paths, false, false, false, cancellationToken, true);
        }

        /// <summary>
        /// An open request that adds to the current samples and shows read-error dialogs.
        /// </summary>
        public Task LoadSamplesFromPathsAsync(string[] paths)
        {
            return LoadSamplesFromPathsAsync(paths, false, true);
        }

        public Task LoadSamplesFromPathsAsync(string[] paths, bool showReadErrorMessage)
        {
            return LoadSamplesFromPathsAsync(paths, false, showReadErrorMessage);
        }

        public bool IsSampleSourceLoaded(string path)
        {
            return IsSourcePathCurrentlyLoaded(path);
        }

        /// <summary>
        /// Returns a new list holding only the samples from this path that are still present in
        /// DataManager.Instance.Samples. An unknown path, or a null sample set, gives an empty
        /// list. Unlike IsSourcePathCurrentlyLoaded, this leaves the map unchanged.
        /// </summary>
        public IList<Sample> GetSamplesForSourcePath(string path)
        {
            string normalizedPath = NormalizeSourcePath(path);
            List<Sample> currentSamples = DataManager.Instance.Samples;
            if(!loadedSamplesBySourcePath.TryGetValue(normalizedPath, out List<Sample> samples) || currentSamples == null)
            {
                return new List<Sample>();
            }

            return samples
                .Where(sample => sample != null && currentSamples.Contains(sample))
                .ToList();
        }

        /// <summary>
        /// Builds an identity string from every tracked source path whose list contains the sample.
        /// Paths are sorted case-insensitively, so the same set always yields the same text. Each
        /// entry is "path|length|ticks" for a file, "path|ticks" for a directory, or
        /// "path|missing". Entries are joined by newlines, and an untracked sample gives an empty
        /// string. For a 2048-byte file the entry reads "path|2048|" followed by the last-write
        /// tick count.
        /// </summary>
        internal string GetSupportSourceIdentity(Sample sample)
        {
            var paths = loadedSamplesBySourcePath
                .Where(pair => pair.Value != null && pair.Value.Contains(sample))
                .Select(pair => pair.Key)
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                .Select(path =>
                {
                    try
                    {
                        var file = new FileInfo(path);
                        return file.Exists
                            ? path + "|" + file.Length + "|" + file.LastWriteTimeUtc.Ticks
                            : path + "|" + (Directory.Exists(path) ? Directory.GetLastWriteTimeUtc(path).Ticks.ToString() : "missing");
                    }
                    catch
                    {
                        // Any metadata failure, such as an access error, marks only that entry and
                        // does not fail the whole identity.
                        return path + "|metadata-unavailable";
                    }
                });
            return string.Join("\n", paths);
        }

        public void PrepareSampleSourceReload(string path)
        {
            // Removes the old samples of one source from DataManager's list and forgets the path.
            // A load that follows will then read it as new instead of filtering it out as already
            // loaded. A path that is not tracked leaves everything unchanged. Nothing here
            // refreshes the view.
            string normalizedPath = NormalizeSourcePath(path);
            if(!loadedSamplesBySourcePath.TryGetValue(normalizedPath, out List<Sample> oldSamples))
            {
                return;
            }

            List<Sample> currentSamples = DataManager.Instance.Samples;
            if(currentSamples != null)
            {
                // A copy of the list is iterated, so the loop does not depend on the tracked list
                // staying unchanged while samples are removed from DataManager.
                foreach(Sample oldSample in oldSamples.ToList())
                {
                    if(oldSample != null)
                    {
                        currentSamples.Remove(oldSample);
                    }
                }
            }

            // The previous result belongs to objects removed above. Clear the
            // source mapping before the replacement data becomes visible.
            loadedSamplesBySourcePath.Remove(normalizedPath);
        }

        public Task ReloadDemonstrationSamplesAsync(string[] paths, CancellationToken cancellationToken)
        {
            return ReloadDemonstrationSamplesAsync(paths, cancellationToken, null);
        }

        /// <summary>
        /// Replace mode is all-or-nothing. Every file must yield samples, and validateBeforeCommit
        /// may throw to cancel the swap before any existing sample is removed.
        /// </summary>
        public Task ReloadDemonstrationSamplesAsync(
            string[] paths,
            CancellationToken cancellationToken,
            Action<List<Sample>> validateBeforeCommit)
        {
            return LoadSamplesFromPathsAsync(paths, false, false, true, cancellationToken, false, validateBeforeCommit);
        }

        /// <summary>
        /// Shared entry for every kind of load. It normalizes paths, waits for the load gate,
        /// filters out already-loaded paths for plain adds, and hands the rest to
        /// LoadSamplesFromPathsCoreAsync.
        /// </summary>
        private async Task LoadSamplesFromPathsAsync(
            string[] paths,
            bool isDragAndDrop,
            bool showReadErrorMessage = true,
            bool replaceSamples = false,
            CancellationToken cancellationToken = default(CancellationToken),
            bool skipLoadedSources = false,
            Action<List<Sample>> validateBeforeCommit = null)
        {
            // Runs before the gate is taken, so an empty request returns without waiting. In
            // replace mode an empty request throws instead, and the existing samples stay.
            string[] normalizedPaths = PrepareSampleLoadPaths(paths, isDragAndDrop);
            if(normalizedPaths.Length == 0)
            {
                if(replaceSamples)
                {
                    throw new InvalidDataException("No supported data path was selected. Previous samples were kept.");
                }
                return;
            }

            // A snapshot of which requested paths were loaded when the call began, taken before
            // this call may wait behind another load.
            var alreadyLoaded = new HashSet<string>(
                normalizedPaths.Where(IsSampleSourceLoaded).Select(NormalizeSourcePath),
                StringComparer.OrdinalIgnoreCase);

            // The wait sits outside the try. If the token is cancelled during the wait, the call
            // throws without holding the gate, and the finally does not release a slot it never
            // took.
            await sampleLoadGate.WaitAsync(cancellationToken);
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Plain adds keep a path that is not loaded now. When skipLoadedSources is false,
                // they also keep a path that was already loaded before the wait. Example: a
                // request for A and B with A loaded beforehand reads both, unless another load
                // added B while this call waited, in which case B is dropped. With
                // skipLoadedSources true, A is dropped too. Drag-and-drop and replace loads skip
                // this filter.
                if(!replaceSamples && !isDragAndDrop)
                {
                    normalizedPaths = normalizedPaths.Where(path =>
                        !IsSampleSourceLoaded(path) ||
                        (!skipLoadedSources && alreadyLoaded.Contains(NormalizeSourcePath(path)))).ToArray();
                }
                if(normalizedPaths.Length == 0)
                {
                    return;
                }

                await LoadSamplesFromPathsCoreAsync(normalizedPaths, isDragAndDrop, showReadErrorMessage, replaceSamples, cancellationToken, validateBeforeCommit);
            }
            finally
            {
                sampleLoadGate.Release();
            }
        }

        /// <summary>
        /// Null becomes an empty list and blank entries are removed. For non-drag loads the paths
        /// are normalized and de-duplicated case-insensitively. Dropped paths stay raw, with
        /// duplicates, so PrepareDragDropPaths can count and report each one.
        /// </summary>
        private static string[] PrepareSampleLoadPaths(string[] paths, bool isDragAndDrop)
        {
            IEnumerable<string> nonEmptyPaths = (paths ?? new string[0])
                .Where(path => !string.IsNullOrWhiteSpace(path));

            if(!isDragAndDrop)
            {
                return nonEmptyPaths
                    .Select(NormalizeSourcePath)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
            }

            return nonEmptyPaths
                .ToArray();
        }

        private async Task LoadSamplesFromPathsCoreAsync(
            string[] paths,
            bool isDragAndDrop,
            bool showReadErrorMessage,
            bool replaceSamples,
            CancellationToken cancellationToken,
            Action<List<Sample>> validateBeforeCommit = null)
        {
            // Null and blank entries are dropped again here because this method accepts any array.
            string[] files = paths ?? new string[0];
            files = files.Where(path => !string.IsNullOrWhiteSpace(path)).ToArray();
            if(files.Length == 0)
            {
                return;
            }

            DragDropPathSelection dragDropSelection = null;
            // Dropped paths are sorted into accepted and rejected groups. If none is accepted, the
            // user gets a status line, an assistant message and a warning box, whatever
            // showReadErrorMessage says, and the method returns before the job and the
            // SamplesLoaded event.
            if(isDragAndDrop)
            {
                dragDropSelection = PrepareDragDropPaths(files);
                files = dragDropSelection.AcceptedPaths.ToArray();
                if(files.Length == 0)
                {
                    UIManager.Instance.SetOperationStatus("Drag and drop skipped: no supported new data path.");
                    CopilotService.ShowMessage(
                        "drag_drop_rejected",
                        Application.Current?.MainWindow,
                        BuildDragDropMessageValues(dragDropSelection, "none", 0, 0, 0, 0, "none"));
                    MessageBox.Show(
                        "No supported new data file was loaded." + System.Environment.NewLine + BuildDragDropRejectionText(dragDropSelection),
                        Resources.Error,
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }
            }

            // The configured value is shown in the status text. ReadSamples clamps it to the range
            // 1 through the configured maximum before using it.
            int parallelCount = AppConfig.GetLoadSampleParallelCount();
            string readerSummary = BuildReaderSummary(files);
            UIManager.Instance.SetOperationStatus("Loading samples... 0/" + files.Length + " (Parallel: " + parallelCount + ")");
            if(isDragAndDrop)
            {
                CopilotService.ShowMessage(
                    "drag_drop_start",
                    Application.Current?.MainWindow,
                    BuildDragDropMessageValues(dragDropSelection, readerSummary, 0, 0, 0, 0, "none"));
            }
            else
            {
                CopilotService.ShowMessage(
                    "open_data_start",
                    Application.Current?.MainWindow,
                    new[]
                    {
                        "files", files.Length.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        "parallel", parallelCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        "readers", readerSummary
                    });
            }
            // Each outcome below ends this tracker job with Complete, Fail or Cancel.
            SupportOperationJob supportLoadJob = SupportOperationTracker.Shared.Start("load_path");
            // The list's own local IsEnabled value, or UnsetValue if it has none, is captured so
            // the finally can restore exactly that state instead of forcing the list enabled.
            object previousListEnabledValue = ListView.ReadLocalValue(UIElement.IsEnabledProperty);
            ListView.IsEnabled = false;
            string completionMessageKey = null;
            string[] completionMessageValues = null;
            // Progress<T> captures the synchronization context that is current when it is built.
            // When this runs on the UI thread, the worker-thread reports are posted back there.
            // Start reports name the file; completion reports show running totals.
            var progress = new Progress<SampleLoadProgress>(p =>
            {
                if(p == null)
                {
                    return;
                }

                if(p.Started)
                {
                    UIManager.Instance.SetOperationStatus(
                        "Loading sample: " + p.FileName + "  " + p.Completed + "/" + p.Total +
                        " (Parallel: " + parallelCount + ")");
                    return;
                }

                UIManager.Instance.SetOperationStatus(
                    "Loaded samples: " + p.Loaded +
                    ", Finished files: " + p.Completed + "/" + p.Total +
                    (p.Failed > 0 ? ", Failed files: " + p.Failed : ""));
            });

            try
            {
                // The reading runs on the thread pool. The token cancels both a task that has not
                // started yet and the Parallel.For loop inside it.
                var results = await Task.Run(() => ReadSamples(files, parallelCount, progress, cancellationToken), cancellationToken);
                // Checked again after the await, so a cancellation that arrives once reading has
                // finished still prevents any samples from being committed.
                cancellationToken.ThrowIfCancellationRequested();
                if(replaceSamples)
                {
                    // In replace mode, a null result or a file with no samples aborts before the
                    // existing samples are touched. The InvalidDataException is caught below,
                    // which fails the job and rethrows it.
                    bool hasAnyFailure = results.Any(result =>
                        result == null ||
                        result.Samples == null ||
                        result.Samples.Count == 0);
                    if(hasAnyFailure)
                    {
                        throw new InvalidDataException("Demonstration reload failed. Previous samples were kept. " +
                            BuildFailureSummary(results));
                    }

                    // Receives every new sample in file order. If it throws, the current samples
                    // stay as they were.
                    validateBeforeCommit?.Invoke(results.SelectMany(result => result.Samples).ToList());
                    cancellationToken.ThrowIfCancellationRequested();

                    // The old samples and the path map are cleared only once validation and the
                    // cancellation check have passed. Samples are then added in input order,
                    // because results are indexed by file position.
                    DataManager.Instance.RemoveAllSamples();
                    loadedSamplesBySourcePath.Clear();
                    foreach(SampleLoadResult result in results)
                    {
                        foreach(Sample sample in result.Samples)
                        {
                            DataManager.Instance.AddSample(sample);
                        }
                        TrackLoadedSourcePath(result.FileName, result.Samples);
                    }
                }
                else
                {
                    // Additive mode skips failed files and commits each successful file's samples,
                    // tracking them under that file's path.
                    foreach(SampleLoadResult result in results)
                    {
                        if(result == null)
                        {
                            continue;
                        }

                        if(result.Samples != null && result.Samples.Count > 0)
                        {
                            foreach(Sample sample in result.Samples)
                            {
                                DataManager.Instance.AddSample(sample);
                            }
                            TrackLoadedSourcePath(result.FileName, result.Samples);
                        }
                    }
                }

                // UI処理はまとめてメインスレッドで行う
                UIManager.Instance.UpdateSampleList();

                // Example: three files where one fails and the others yield two samples and one
                // sample with 10, 5 and 7 compounds. That gives successCount 2, skippedCount 1,
                // loadedSampleCount 3 and loadedCompoundCount 22.
                int successCount = 0;
                int skippedCount = 0;
                int loadedSampleCount = 0;
                int loadedCompoundCount = 0;
                foreach(SampleLoadResult result in results)
                {
                    if(result == null)
                    {
                        continue;
                    }
                    if(result.Samples != null && result.Samples.Count > 0)
                    {
                        successCount++;
                        foreach(Sample sample in result.Samples)
                        {
                            loadedSampleCount++;
                            loadedCompoundCount += sample == null || sample.Data == null ? 0 : sample.Data.Count;
                        }
                    }
                    else
                    {
                        skippedCount++;
                    }
                }
                // dragDropSelection is set on this branch, because the drag path always assigns it
                // before reading. A drop counts as having issues when files failed to read or
                // paths were rejected before reading.
                if(isDragAndDrop)
                {
                    string readErrors = skippedCount == 0
                        ? "none"
                        : BuildFailureSummary(results);
                    if(successCount == 0)
                    {
                        completionMessageKey = "drag_drop_failed";
                    }
                    else if(skippedCount > 0 || dragDropSelection.SkippedCount > 0)
                    {
                        completionMessageKey = "drag_drop_completed_with_issues";
                    }
                    else
                    {
                        completionMessageKey = "drag_drop_completed";
                    }
                    completionMessageValues = BuildDragDropMessageValues(
                        dragDropSelection,
                        readerSummary,
                        successCount,
                        skippedCount,
                        loadedSampleCount,
                        loadedCompoundCount,
                        readErrors);
                }
                else if(skippedCount == 0)
                {
                    completionMessageKey = "open_data_completed";
                    completionMessageValues = new[]
                    {
                        "files", files.Length.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        "successful_files", successCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        "samples", loadedSampleCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        "compounds", loadedCompoundCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        "readers", readerSummary
                    };
                }
                else if(successCount == 0)
                {
                    completionMessageKey = "open_data_failed";
                    completionMessageValues = new[]
                    {
                        "files", files.Length.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        "readers", readerSummary, "error", BuildFailureSummary(results)
                    };
                }
                else
                {
                    completionMessageKey = "open_data_completed_with_errors";
                    completionMessageValues = new[]
                    {
                        "files", files.Length.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        "successful_files", successCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        "failed", skippedCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        "samples", loadedSampleCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        "compounds", loadedCompoundCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        "readers", readerSummary,
                        "failed_items", BuildFailureSummary(results)
                    };
                }

                // Computed for every load but only shown when dialogs are enabled.
                string readWarningMessage = BuildWatersXicWarningMessage(results);
                // The job is marked failed when any file failed or nothing loaded at all. Samples
                // that did load stay committed.
                if(skippedCount > 0 || loadedSampleCount == 0)
                {
                    supportLoadJob.Fail(
                        "Data loading finished with " + skippedCount +
                        " reported file errors and " + loadedSampleCount +
                        " loaded samples. Successfully loaded samples are retained.");
                }
                else
                {
                    supportLoadJob.Complete("Loaded " + loadedSampleCount + " samples from " + successCount + " files.");
                }
                if(showReadErrorMessage && !string.IsNullOrEmpty(readWarningMessage))
                {
                    MessageBox.Show(readWarningMessage, "Waters SONAR XIC", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                if(skippedCount > 0 && showReadErrorMessage)
                {
                    MessageBox.Show(
                        BuildReadErrorMessage(results, files.Length),
                        Resources.Error,
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }
            catch(OperationCanceledException)
            {
                supportLoadJob.Cancel("Data loading was cancelled. Already loaded samples are retained.");
                throw;
            }
            catch(Exception loadException)
            {
                supportLoadJob.Fail("Data loading failed: " + loadException.Message);
                if(replaceSamples)
                {
                    throw;
                }
                if(isDragAndDrop)
                {
                    completionMessageKey = "drag_drop_failed";
                    // After an unexpected failure, every accepted file is counted as failed and
                    // none as successful.
                    completionMessageValues = BuildDragDropMessageValues(
                        dragDropSelection,
                        readerSummary,
                        0,
                        files.Length,
                        0,
                        0,
                        NormalizeErrorText(loadException.Message));
                }
                else
                {
                    completionMessageKey = "open_data_failed";
                    completionMessageValues = new[]
                    {
                        "files", files.Length.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        "readers", readerSummary, "error", NormalizeErrorText(loadException.Message)
                    };
                }
                if(showReadErrorMessage)
                {
                    MessageBox.Show(Resources.InvalidData + System.Environment.NewLine + loadException.Message,
                        Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            finally
            {
                // The captured local value is restored, or cleared so that styles and inheritance
                // apply again. CoerceValue then re-evaluates IsEnabled against the parent's state.
                if(previousListEnabledValue == DependencyProperty.UnsetValue)
                {
                    ListView.ClearValue(UIElement.IsEnabledProperty);
                }
                else
                {
                    ListView.SetValue(UIElement.IsEnabledProperty, previousListEnabledValue);
                }
                ListView.CoerceValue(UIElement.IsEnabledProperty);
                UIManager.Instance.SetOperationStatus("Ready");
                SamplesLoaded?.Invoke(this, EventArgs.Empty);
                // No completion message is set after a cancellation or a replace-mode failure,
                // because those paths rethrow before assigning one.
                if(!string.IsNullOrWhiteSpace(completionMessageKey))
                {
                    CopilotService.ShowMessage(
                        completionMessageKey,
                        Application.Current?.MainWindow,
                        completionMessageValues ?? new string[0]);
                }
            }
        }

        /// <summary>
        /// Each raw path lands in the first group that matches, checked in this order: duplicate in
        /// this drop, missing on disk, already loaded, then unsupported. Only paths that pass all
        /// four are accepted. Duplicates are compared after normalization and ignoring case, so two
        /// spellings of one path that differ only in letter case count once.
        /// </summary>
        private DragDropPathSelection PrepareDragDropPaths(IEnumerable<string> paths)
        {
            var selection = new DragDropPathSelection();
            var seenPathsInCurrentDrop = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach(string rawPath in paths ?? Enumerable.Empty<string>())
            {
                selection.RequestedCount++;
                string normalizedPath = NormalizeSourcePath(rawPath);

                if(!seenPathsInCurrentDrop.Add(normalizedPath))
                {
                    selection.DuplicateDropPaths.Add(normalizedPath);
                    continue;
                }

                if(!File.Exists(normalizedPath) && !Directory.Exists(normalizedPath))
                {
                    selection.MissingPaths.Add(normalizedPath);
                    continue;
                }

                if(IsSourcePathCurrentlyLoaded(normalizedPath))
                {
                    selection.AlreadyLoadedPaths.Add(normalizedPath);
                    continue;
                }

                bool isSupported;
                // An exception from the format check is treated as an unsupported format, so one
                // bad path does not abort sorting the rest.
                try
                {
                    isSupported = DataFactory.Instance.IsSupportedDataPath(normalizedPath);
                }
                catch
                {
                    isSupported = false;
                }

                if(!isSupported)
                {
                    selection.UnsupportedPaths.Add(normalizedPath);
                    continue;
                }

                selection.AcceptedPaths.Add(normalizedPath);
            }

            return selection;
        }

        /// <summary>
        /// The outcome of sorting one drop. RequestedCount equals the accepted count plus
        /// SkippedCount, because each raw path lands in exactly one list.
        /// </summary>
        private sealed class DragDropPathSelection
        {
            public int RequestedCount { get; set; }
            public List<string> AcceptedPaths { get; } = new List<string>();
            public List<string> MissingPaths { get; } = new List<string>();
            public List<string> UnsupportedPaths { get; } = new List<string>();
            public List<string> DuplicateDropPaths { get; } = new List<string>();
            public List<string> AlreadyLoadedPaths { get; } = new List<string>();
            public int SkippedCount
            {
                get { return MissingPaths.Count + UnsupportedPaths.Count + DuplicateDropPaths.Count + AlreadyLoadedPaths.Count; }
            }
        }

        /// <summary>
        /// Returns alternating key/value strings for the assistant message. A null selection is
        /// replaced by an empty one, and blank reader or error text becomes "none".
        /// </summary>
        private static string[] BuildDragDropMessageValues(
            DragDropPathSelection selection,
            string readerSummary,
            int successfulFileCount,
            int failedCount,
            int loadedSampleCount,
            int loadedCompoundCount,
            string readErrors)
        {
            selection = selection ?? new DragDropPathSelection();
            return new[]
            {
                "requested", selection.RequestedCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                "accepted", selection.AcceptedPaths.Count.ToString(System.Globalization.CultureInfo.InvariantCulture),
                "successful_files", successfulFileCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                "failed", failedCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                "skipped", selection.SkippedCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                "samples", loadedSampleCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                "compounds", loadedCompoundCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                "readers", string.IsNullOrWhiteSpace(readerSummary) ? "none" : readerSummary,
                "unsupported", FormatPathNames(selection.UnsupportedPaths),
                "duplicate_drop", FormatPathNames(selection.DuplicateDropPaths),
                "already_loaded", FormatPathNames(selection.AlreadyLoadedPaths),
                "missing_paths", FormatPathNames(selection.MissingPaths),
                "read_errors", string.IsNullOrWhiteSpace(readErrors) ? "none" : readErrors
            };
        }

        /// <summary>
        /// Builds one line per non-empty rejection group, each listing up to three names.
        /// </summary>
        private static string BuildDragDropRejectionText(DragDropPathSelection selection)
        {
            if(selection == null)
            {
                return "No path was accepted.";
            }

            var parts = new List<string>();
            if(selection.UnsupportedPaths.Count > 0)
            {
                parts.Add("Unsupported format: " + FormatPathNames(selection.UnsupportedPaths));
            }
            if(selection.DuplicateDropPaths.Count > 0)
            {
                parts.Add("Duplicate in this drop: " + FormatPathNames(selection.DuplicateDropPaths));
            }
            if(selection.AlreadyLoadedPaths.Count > 0)
            {
                parts.Add("Already loaded: " + FormatPathNames(selection.AlreadyLoadedPaths));
            }
            if(selection.MissingPaths.Count > 0)
            {
                parts.Add("Path not found: " + FormatPathNames(selection.MissingPaths));
            }

            return parts.Count == 0 ? "No path was accepted." : string.Join(System.Environment.NewLine, parts);
        }

        /// <summary>
        /// Lists up to three display names and appends the count of the rest. Five paths give "a,
        /// b, c (+2)", and no paths give "none".
        /// </summary>
        private static string FormatPathNames(IEnumerable<string> paths)
        {
            List<string> names = (paths ?? Enumerable.Empty<string>())
                .Select(GetDisplayFileName)
                .ToList();
            if(names.Count == 0)
            {
                return "none";
            }

            string visibleNames = string.Join(", ", names.Take(3));
            if(names.Count <= 3)
            {
                return visibleNames;
            }

            return visibleNames + " (+" + (names.Count - 3).ToString(System.Globalization.CultureInfo.InvariantCulture) + ")";
        }

        /// <summary>
        /// Trims the path, resolves it to a full path against the current directory, applies
        /// DataFactory's normalization and removes trailing separators. A bare root such as "C:\"
        /// keeps its separator, since "C:" would mean the drive's current directory. This value is
        /// the key for the source map and for duplicate checks.
        /// </summary>
        private static string NormalizeSourcePath(string path)
        {
            string normalized = (path ?? "").Trim();
            try
            {
                normalized = Path.GetFullPath(normalized);
            }
            catch
            {
                // Keep the original display text when Windows rejects malformed paths.
            }

            normalized = DataFactory.NormalizeDataPath(normalized);
            string root = Path.GetPathRoot(normalized);
            return string.Equals(normalized, root, StringComparison.OrdinalIgnoreCase)
                ? normalized
                : normalized.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        /// <summary>
        /// Answers the question and prunes as it goes. It removes samples that are no longer in
        /// DataManager, and drops the whole entry when none remain or when DataManager has no
        /// sample list. Every filter that calls it therefore also cleans up the map.
        /// </summary>
        private bool IsSourcePathCurrentlyLoaded(string path)
        {
            string normalizedPath = NormalizeSourcePath(path);
            if(!loadedSamplesBySourcePath.TryGetValue(normalizedPath, out var samples))
            {
                return false;
            }

            List<Sample> currentSamples = DataManager.Instance.Samples;
            if(currentSamples == null)
            {
                loadedSamplesBySourcePath.Remove(normalizedPath);
                return false;
            }

            samples.RemoveAll(sample => sample == null || !currentSamples.Contains(sample));
            if(samples.Count == 0)
            {
                loadedSamplesBySourcePath.Remove(normalizedPath);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Pruning first means a path whose samples were all removed starts a fresh list. New
        /// non-null samples are then appended to the existing list without duplicates, so reading
        /// the same path again merges into its entry.
        /// </summary>
        private void TrackLoadedSourcePath(string path, IEnumerable<Sample> samples)
        {
            string normalizedPath = NormalizeSourcePath(path);
            IsSourcePathCurrentlyLoaded(normalizedPath);
            if(!loadedSamplesBySourcePath.TryGetValue(normalizedPath, out var sampleRecords))
            {
                sampleRecords = new List<Sample>();
                loadedSamplesBySourcePath[normalizedPath] = sampleRecords;
            }

            foreach(Sample sample in samples ?? Enumerable.Empty<Sample>())
            {
                if(sample != null && !sampleRecords.Contains(sample))
                {
                    sampleRecords.Add(sample);
                }
            }
        }

        /// <summary>
        /// Groups reader descriptions case-insensitively and counts them. Two files of one reader
        /// and one of another give "ReaderA x 2; ReaderB x 1". Null or empty input gives "none".
        /// </summary>
        private static string BuildReaderSummary(IEnumerable<string> files)
        {
            if(files == null)
            {
                return "none";
            }

            List<string> descriptions = files
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Select(path => DataFactory.Instance.GetDataReaderDescription(path))
                .ToList();
            if(descriptions.Count == 0)
            {
                return "none";
            }

            return string.Join("; ", descriptions
                .GroupBy(description => description, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.Key + " x " + group.Count().ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Looks through every compound of every loaded sample for a Comment2 that starts with the
        /// reader's warning prefix. It returns an empty string when no compound has it, and
        /// otherwise a fixed notice shown under the "Waters SONAR XIC" caption.
        /// </summary>
        private static string BuildWatersXicWarningMessage(IEnumerable<SampleLoadResult> results)
        {
            bool hasWatersXicWarning = (results ?? Enumerable.Empty<SampleLoadResult>())
                .Where(result => result != null && result.Samples != null)
                .SelectMany(result => result.Samples)
                .Any(sample => sample != null && sample.Data != null &&
                    sample.Data.Any(compound => compound != null &&
                        (compound.Comment2 ?? "").StartsWith("WARNING: Waters SONAR", StringComparison.Ordinal)));
            if(!hasWatersXicWarning)
            {
                return "";
            }

            return "SONARのMz2は、高エネルギー側の質量XICとして読み込みました。\n" +
                "この読込DLLでは前駆体による限定を確認できないため、指定Mz／MzRef由来の生成イオンであることは保証されません。\n" +
                "各波形のComment2にもこの注意を記録しています。MS1のXICは通常どおり抽出しています。";
        }

        /// <summary>
        /// Starts with a "Failed: n/total" header, then gives up to three failures, each as a file
        /// name and reason. Each reason is capped at 900 characters, 897 plus "...", and blank
        /// lines separate the entries. A line counting the remaining failures follows when there
        /// are more than three.
        /// </summary>
        private static string BuildReadErrorMessage(IEnumerable<SampleLoadResult> results, int totalFiles)
        {
            var failed = (results ?? Enumerable.Empty<SampleLoadResult>())
                .Where(result => result != null && (result.Samples == null || result.Samples.Count == 0))
                .ToList();
            var lines = new List<string>
            {
                "Sample loading failed. Failed: " + failed.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                "/" + totalFiles.ToString(System.Globalization.CultureInfo.InvariantCulture)
            };

            foreach(SampleLoadResult item in failed.Take(3))
            {
                string reason = string.IsNullOrWhiteSpace(item.ErrorMessage)
                    ? Resources.InvalidData
                    : item.ErrorMessage.Trim();
                if(reason.Length > 900)
                {
                    reason = reason.Substring(0, 897) + "...";
                }
                lines.Add(GetDisplayFileName(item.FileName) + System.Environment.NewLine + reason);
            }
            if(failed.Count > 3)
            {
                lines.Add("And " + (failed.Count - 3).ToString(System.Globalization.CultureInfo.InvariantCulture) + " more failed files.");
            }

            return string.Join(System.Environment.NewLine + System.Environment.NewLine, lines);
        }

        /// <summary>
        /// A one-line summary for status and assistant messages. It lists up to three "name: error"
        /// pairs, each error flattened to 180 characters, adds "and N more" for the rest, and
        /// returns "none" when nothing failed.
        /// </summary>
        private static string BuildFailureSummary(IEnumerable<SampleLoadResult> results)
        {
            List<SampleLoadResult> failed = (results ?? Enumerable.Empty<SampleLoadResult>())
                .Where(result => result != null && (result.Samples == null || result.Samples.Count == 0))
                .ToList();
            if(failed.Count == 0)
            {
                return "none";
            }

            var lines = failed
                .Take(3)
                .Select(result => GetDisplayFileName(result.FileName) + ": " + NormalizeErrorText(result.ErrorMessage))
                .ToList();
            if(failed.Count > lines.Count)
            {
                lines.Add("and " + (failed.Count - lines.Count).ToString(System.Globalization.CultureInfo.InvariantCulture) + " more");
            }
            return string.Join("; ", lines);
        }

        /// <summary>
        /// Trailing separators are trimmed first, so a folder path shows its folder name:
        /// "C:\data\run1\" becomes "run1". A root such as "C:\" has no file name, so the trimmed
        /// text "C:" is returned.
        /// </summary>
        private static string GetDisplayFileName(string path)
        {
            string trimmed = (path ?? "").TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string name = Path.GetFileName(trimmed);
            return string.IsNullOrWhiteSpace(name) ? trimmed : name;
        }

        /// <summary>
        /// Blank messages get a default text. Line breaks become spaces so the result fits on one
        /// line, and the length is capped at 180: a 200-character message becomes its first 177
        /// characters plus "...".
        /// </summary>
        private static string NormalizeErrorText(string message)
        {
            string text = string.IsNullOrWhiteSpace(message) ? "The data is invalid." : message;
            text = text.Replace('\r', ' ').Replace('\n', ' ').Trim();
            return text.Length > 180 ? text.Substring(0, 177) + "..." : text;
        }

        /// <summary>
        /// One entry per input file, stored at that file's index. Null or empty Samples means the
        /// file failed, and ErrorMessage then holds the reason.
        /// </summary>
        private sealed class SampleLoadResult
        {
            public int Index { get; set; }        // 元の順番を保つ
            public string FileName { get; set; }
            public List<Sample> Samples { get; set; }

            // 読込の失敗理由。
            public string ErrorMessage { get; set; }
        }

        /// <summary>
        /// A snapshot of the running counters. Started is true for the report sent before a file is
        /// read and false for the one sent after it.
        /// </summary>
        private sealed class SampleLoadProgress
        {
            public int Total { get; set; }
            public int Completed { get; set; }
            public int Loaded { get; set; }
            public int Failed { get; set; }
            public string FileName { get; set; }
            public bool Started { get; set; }
        }
        /// <summary>
        /// Reads every file in parallel and returns one result per file in input order, whatever
        /// order the reads finish in. The degree of parallelism is clamped to the range 1 through
        /// the configured maximum. A read exception or an empty read becomes a failed result
        /// instead of stopping the other files, while cancellation propagates out of Parallel.For.
        /// </summary>
        private static SampleLoadResult[] ReadSamples(string[] files, int parallelCount, IProgress<SampleLoadProgress> progress, CancellationToken cancellationToken = default(CancellationToken))
        {
            if(files == null) return new SampleLoadResult[0];
            if(parallelCount < 1) parallelCount = 1;

            int maxParallel = AppConfig.GetMaxLoadSampleParallelCount();
            if(parallelCount > maxParallel) parallelCount = maxParallel;

            // Each iteration writes only its own slot, so the array needs no lock.
            var results = new SampleLoadResult[files.Length];
            int completedCount = 0;
            int loadedCount = 0;
            int failedCount = 0;
            var options = new ParallelOptions
            {
                MaxDegreeOfParallelism = parallelCount,
                CancellationToken = cancellationToken
            };

            System.Threading.Tasks.Parallel.For(0, files.Length, options, i =>
            {
                // This check sits outside the per-file try, so cancellation stops the loop instead
                // of being recorded as a file error.
                cancellationToken.ThrowIfCancellationRequested();
                var path = files[i];
                Console.WriteLine(path);
                // The counters are read with Volatile while other iterations update them with
                // Interlocked, so the numbers in a start report can trail the true totals.
                progress?.Report(new SampleLoadProgress
                {
                    Total = files.Length,
                    Completed = System.Threading.Volatile.Read(ref completedCount),
                    Loaded = System.Threading.Volatile.Read(ref loadedCount),
                    Failed = System.Threading.Volatile.Read(ref failedCount),
                    FileName = Path.GetFileName(path),
                    Started = true
                });

                List<Sample> loadedSamples = null;
                string errorMessage = null;
                try
                {
                    loadedSamples = DataFactory.Instance.ReadSamples(path);
                    if(loadedSamples == null || loadedSamples.Count == 0)
                    {
                        errorMessage = Resources.InvalidData;
                    }
                }
                catch(Exception ex)
                {
                    errorMessage = ex.Message;
                }
                if(loadedSamples != null && loadedSamples.Count > 0)
                {
                    System.Threading.Interlocked.Add(ref loadedCount, loadedSamples.Count);
                }
                else
                {
                    System.Threading.Interlocked.Increment(ref failedCount);
                }
                // The value returned by Increment is kept, so this file's completion report
                // carries its own completed count, even if other files finish at the same moment.
                int completed = System.Threading.Interlocked.Increment(ref completedCount);

                results[i] = new SampleLoadResult
                {
                    Index = i,
                    FileName = path,
                    Samples = loadedSamples,
                    ErrorMessage = errorMessage
                };

                progress?.Report(new SampleLoadProgress
                {
                    Total = files.Length,
                    Completed = completed,
                    Loaded = System.Threading.Volatile.Read(ref loadedCount),
                    Failed = System.Threading.Volatile.Read(ref failedCount),
                    FileName = Path.GetFileName(path),
                    Started = false
                });
            });

            return results;
        }

    }
}
