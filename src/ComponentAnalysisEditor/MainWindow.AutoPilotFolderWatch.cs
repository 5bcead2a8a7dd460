    /*
     * Watches a folder tree for data items and passes each one that has stopped changing to
     * AutoPilot batch processing. A data item is either a file with a known extension or a whole
     * directory ending in .d or .raw. StartAutoPilotFolderWatcher resets the shared tracking
     * dictionaries, records the data already present as the initial set, and attaches a
     * FileSystemWatcher whose events stamp candidate paths with the time they were last touched.
     * RunAutoPilotFolderMonitoringAsync polls every 500 ms and rescans the tree every 2 seconds.
     * It takes candidates that have been quiet for the settle time and confirms they are stable by
     * comparing two snapshots. It then processes them, retrying failed reads up to the plan's
     * retry count.
     */
    using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;          // LINQ for concise queries
using System.Globalization;    // For InvariantCulture
using System.Threading.Tasks;
using System.Threading;
using System.Windows;

namespace ComponentAnalysisEditor
{
    public partial class MainWindow
    {
        /// <summary>
        /// Loops until the token is cancelled, so it only ends by throwing: on cancellation, on a
        /// failed precondition, or on an unexpected error outside the batch processing call.
        /// </summary>
        private async Task RunAutoPilotFolderMonitoringAsync(ScenarioAutopilotPlan plan, CancellationToken cancellationToken)
        {
            // The watch folder must be set and must exist before any tracking state is reset.
            if (plan == null || string.IsNullOrWhiteSpace(plan.WatchFolder) ||
                !Directory.Exists(plan.WatchFolder))
            {
                throw new DirectoryNotFoundException("The AutoPilot watch folder was not found.");
            }

            // Configuration is loaded before the AI Pick flag is read, so the check sees the
            // stored settings.
            AppConfig.Load();
            if (!AppConfig.GetAiPickEnabled())
            {
                throw new InvalidOperationException("Enable AI Pick in Config before starting AutoPilot folder monitoring.");
            }

            // Resets all tracking state and queues every existing data item that is not already
            // loaded, so those items are processed once they settle.
            StartAutoPilotFolderWatcher(plan.WatchFolder);
            SetOperationStatus("AutoPilot monitoring: " + plan.WatchFolder);
            // The settle time is shown in seconds with one decimal place, e.g. WatchSettleMs 5000
            // gives "5.0".
            CopilotService.ShowMessage("autopilot_watch_started", this,
                "folder", plan.WatchFolder,
                "settle_seconds", (plan.WatchSettleMs / 1000.0).ToString("0.0", CultureInfo.InvariantCulture));

            // MinValue makes the first pass of the loop scan the folder immediately.
            var nextFolderScanUtc = DateTime.MinValue;
            while (!cancellationToken.IsCancellationRequested)
            {
                await ScenarioDelayAsync(500, cancellationToken);

                var now = DateTime.UtcNow;
                if (now >= nextFolderScanUtc)
                {
                    // The field is copied to a local so the background enumeration keeps one
                    // folder even if StopAutoPilotFolderWatcher clears the field meanwhile.
                    string watchFolder = autoPilotWatchFolder;
                    // The recursive directory walk runs on the thread pool. The discovered list is
                    // then applied to the tracking dictionaries back on this method's context.
                    List<string> discoveredPaths = await Task.Run(
                        () => EnumerateAutoPilotDataPaths(watchFolder),
                        cancellationToken);
                    ScanAutoPilotWatchFolderForNewData(discoveredPaths);
                    // The next scan is scheduled 2 seconds later, and now is refreshed because the
                    // scan itself may have taken time.
                    nextFolderScanUtc = DateTime.UtcNow.AddSeconds(2);
                    now = DateTime.UtcNow;
                }

                // A candidate is eligible once its last timestamp is at least WatchSettleMs old.
                // For example, with 5000 ms, a file last touched at t=10 s becomes eligible at
                // t=15 s. Any later watcher event resets the timestamp and the wait.
                var pathsToCheck = autoPilotWatchCandidates
                    .Where(pair => (now - pair.Value).TotalMilliseconds >= plan.WatchSettleMs)
                    .Select(pair => pair.Key)
                    .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                var candidatesToCheck = new List<string>();
                foreach (string path in pathsToCheck)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // TryRemove claims the path. If a watcher event re-adds it after this point,
                    // it gets a fresh timestamp instead of being lost. Paths already marked
                    // processed are dropped here.
                    if (autoPilotWatchCandidates.TryRemove(path, out DateTime _) &&
                        !autoPilotProcessedPaths.ContainsKey(path))
                    {
                        candidatesToCheck.Add(path);
                    }
                }

                await WaitIfScenarioPausedAsync(cancellationToken);
                // Waits one quiet window and returns the candidates whose snapshot did not change
                // during it.
                List<string> stablePaths = await GetStableAutoPilotDataPathsAsync(candidatesToCheck, plan, cancellationToken);
                var stablePathSet = new HashSet<string>(stablePaths, StringComparer.OrdinalIgnoreCase);

                // Unstable paths go back in the queue with a fresh timestamp, so they wait another
                // full settle period before the next check.
                foreach (string path in candidatesToCheck.Where(path => !stablePathSet.Contains(path)))
                {
                    autoPilotWatchCandidates[path] = DateTime.UtcNow;
                }

                if (stablePaths.Count == 0)
                {
                    continue;
                }

                // Starts empty so that, if processing throws, every stable path counts as
                // unprocessed and goes through the retry logic below.
                var processedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                string failure = "";
                try
                {
                    processedPaths = await ProcessAutoPilotWatchedDataBatchAsync(stablePaths, plan, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown to end monitoring. Any other exception keeps only
                    // its message for the failure report.
                    throw;
                }
                catch (Exception ex)
                {
                    failure = ex.Message;
                }

                foreach (string path in stablePaths)
                {
                    // On success the path is marked done. Its retry count is cleared, and so is
                    // any candidate entry a watcher event added during processing.
                    if (processedPaths.Contains(path))
                    {
                        autoPilotProcessedPaths[path] = 0;
                        autoPilotWatchRetryCounts.TryRemove(path, out int _);
                        autoPilotWatchCandidates.TryRemove(path, out DateTime _);
                        continue;
                    }

                    // Counts failures per path. For example, with WatchRetryCount 3, attempts 1 to
                    // 3 are requeued and the 4th is reported. With 0, the first failure is
                    // reported at once.
                    int attempt = autoPilotWatchRetryCounts.AddOrUpdate(path, 1, (key, count) => count + 1);
                    if (attempt <= plan.WatchRetryCount)
                    {
                        autoPilotWatchCandidates[path] = DateTime.UtcNow;
                        SetOperationStatus("AutoPilot: read retry " +
                                           attempt.ToString(CultureInfo.InvariantCulture) + "/" +
                                           plan.WatchRetryCount.ToString(CultureInfo.InvariantCulture) + " " +
                                           GetAutoPilotDataDisplayName(path));
                    }
                    else
                    {
                        // A path that has used up its retries keeps both its processed mark and
                        // its retry count. The folder scan then leaves it alone until its file
                        // state changes.
                        autoPilotProcessedPaths[path] = 0;
                        CopilotService.ShowMessage("autopilot_read_failed", this,
                            "file", GetAutoPilotDataDisplayName(path),
                            "error", string.IsNullOrWhiteSpace(failure) ? "The data could not be read." : failure);
                    }
                }
            }
        }

        /// <summary>
        /// Stops any previous watcher and clears every tracking collection before seeding new
        /// state. Existing data items become the initial set, which later sorts their samples into
        /// group G1. Their snapshots are stored as the baseline for the periodic scan. Items whose
        /// source is already loaded are marked processed and grouped. The rest are queued with the
        /// current time.
        /// </summary>
        private void StartAutoPilotFolderWatcher(string watchFolder)
        {
            StopAutoPilotFolderWatcher();
            autoPilotWatchCandidates.Clear();
            autoPilotWatchRetryCounts.Clear();
            autoPilotProcessedPaths.Clear();
            autoPilotObservedPathStates.Clear();
            autoPilotInitialDataPaths.Clear();
            autoPilotLoadedDataSourcePaths.Clear();
            autoPilotG1Samples.Clear();
            autoPilotG2Samples.Clear();
            // Stored as a full path so it compares consistently with the full paths from watcher
            // events and normalization.
            autoPilotWatchFolder = Path.GetFullPath(watchFolder);
            var existingPaths = EnumerateAutoPilotDataPaths(autoPilotWatchFolder);
            foreach (string path in existingPaths)
            {
                autoPilotInitialDataPaths.Add(path);
            }

            foreach (string path in existingPaths)
            {
                AutoPilotPathState currentState = CaptureAutoPilotPathState(path);
                if (currentState != null)
                {
                    autoPilotObservedPathStates[path] = currentState;
                }

                if (IsAutoPilotSampleSourceLoaded(path))
                {
                    autoPilotProcessedPaths[path] = 0;
                    autoPilotLoadedDataSourcePaths.Add(path);
                    AssignAutoPilotGroupForSourcePath(path);
                    continue;
                }

                autoPilotWatchCandidates[path] = DateTime.UtcNow;
            }

            // Subdirectories are included because .d and .raw items are directories whose inner
            // files change. The 64 KB buffer lowers the risk of dropped events during bursts of
            // writes.
            var watcher = new FileSystemWatcher(autoPilotWatchFolder)
            {
                IncludeSubdirectories = true,
                Filter = "*",
                InternalBufferSize = 65536,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite
            };
            watcher.Created += AutoPilotWatcher_Created;
            watcher.Changed += AutoPilotWatcher_Changed;
            watcher.Renamed += AutoPilotWatcher_Renamed;
            watcher.Error += AutoPilotWatcher_Error;
            // Events are enabled only after the handlers are attached.
            watcher.EnableRaisingEvents = true;
            autoPilotWatcher = watcher;
        }

        /// <summary>
        /// Detects new or modified data items by comparing each path's current snapshot with the
        /// last one observed, and queues those that differ.
        /// </summary>
        private void ScanAutoPilotWatchFolderForNewData(IEnumerable<string> discoveredPaths)
        {
            string watchFolder = autoPilotWatchFolder;
            if (string.IsNullOrWhiteSpace(watchFolder) ||
                !Directory.Exists(watchFolder))
            {
                return;
            }

            var now = DateTime.UtcNow;
            foreach (string path in discoveredPaths ?? Enumerable.Empty<string>())
            {
                // A source already loaded in the sample view is treated as done and removed from
                // the queue and retry tracking.
                if (IsAutoPilotSampleSourceLoaded(path))
                {
                    autoPilotProcessedPaths[path] = 0;
                    autoPilotWatchCandidates.TryRemove(path, out DateTime _);
                    autoPilotWatchRetryCounts.TryRemove(path, out int _);
                    continue;
                }

                AutoPilotPathState currentState = CaptureAutoPilotPathState(path);
                // A missing path, an empty directory or an unreadable path gives no snapshot. It
                // is skipped, and its observed state is left as it was.
                if (currentState == null)
                {
                    continue;
                }

                bool hasObservedState = autoPilotObservedPathStates.TryGetValue(path, out AutoPilotPathState observedState);
                autoPilotObservedPathStates[path] = currentState;

                // When a path is new or its file count, size or latest write time changed, its
                // processed mark and retries are reset. It is requeued with the current time,
                // which restarts any settle wait already under way.
                if (!hasObservedState || !observedState.Matches(currentState))
                {
                    autoPilotProcessedPaths.TryRemove(path, out byte _);
                    autoPilotWatchRetryCounts.TryRemove(path, out int _);
                    autoPilotWatchCandidates[path] = now;
                    continue;
                }

                // An unchanged path is left alone only when it has both a processed mark and a
                // retry count. Otherwise it is unmarked and queued, and TryAdd keeps any existing
                // timestamp.
                if (!autoPilotProcessedPaths.ContainsKey(path) || !autoPilotWatchRetryCounts.ContainsKey(path))
                {
                    autoPilotProcessedPaths.TryRemove(path, out byte _);
                    autoPilotWatchCandidates.TryAdd(path, now);
                }
            }
        }

        /// <summary>
        /// Returns false when no sample view exists.
        /// </summary>
        private static bool IsAutoPilotSampleSourceLoaded(string path)
        {
            ISampleView sampleView = UIManager.Instance.SampleView;
            return sampleView != null && sampleView.IsSampleSourceLoaded(path);
        }

        /// <summary>
        /// Puts every sample from the source into G1 if the source was present when watching
        /// started, otherwise into G2. Each sample is removed from the other list, so it ends up in
        /// only the list of its group.
        /// </summary>
        private void AssignAutoPilotGroupForSourcePath(string sourcePath)
        {
            ISampleView sampleView = UIManager.Instance.SampleView;
            if (sampleView == null || string.IsNullOrWhiteSpace(sourcePath))
            {
                return;
            }

            // Normalized because the initial set holds normalized paths.
            string normalizedSourcePath = NormalizeAutoPilotDataPath(sourcePath);
            bool isInitial = autoPilotInitialDataPaths.Contains(normalizedSourcePath);
            string groupName = isInitial ? "G1" : "G2";
            foreach (Sample sample in sampleView.GetSamplesForSourcePath(normalizedSourcePath))
            {
                if (sample == null)
                {
                    continue;
                }

                sample.GroupName = groupName;
                if (isInitial)
                {
                    autoPilotG2Samples.Remove(sample);
                    autoPilotG1Samples.Add(sample);
                }
                else
                {
                    autoPilotG1Samples.Remove(sample);
                    autoPilotG2Samples.Add(sample);
                }
            }
        }

        /// <summary>
        /// Walks the tree depth-first with an explicit stack. A directory ending in .d or .raw is
        /// recorded as one item and not descended into. Directories that cannot be read are skipped
        /// silently. The result has no case-insensitive duplicates, is sorted, and is empty when
        /// the folder is missing.
        /// </summary>
        private static List<string> EnumerateAutoPilotDataPaths(string watchFolder)
        {
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(watchFolder) || !Directory.Exists(watchFolder))
            {
                return paths.ToList();
            }

            var directories = new Stack<string>();
            directories.Push(watchFolder);
            while (directories.Count > 0)
            {
                string directory = directories.Pop();
                string[] childDirectories;
                string[] childFiles;
                try
                {
                    childDirectories = Directory.GetDirectories(directory);
                    childFiles = Directory.GetFiles(directory);
                }
                catch
                {
                    continue;
                }

                foreach (string childDirectory in childDirectories)
                {
                    string directoryExtension = Path.GetExtension(childDirectory);
                    if (string.Equals(directoryExtension, ".d", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(directoryExtension, ".raw", StringComparison.OrdinalIgnoreCase))
                    {
                        paths.Add(NormalizeAutoPilotDataPath(childDirectory));
                        continue;
                    }

                    directories.Push(childDirectory);
                }

                foreach (string childFile in childFiles)
                {
                    if (IsAutoPilotStandaloneDataExtension(Path.GetExtension(childFile)))
                    {
                        paths.Add(NormalizeAutoPilotDataPath(childFile));
                    }
                }
            }

            return paths.OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// The folder field is cleared first, so any event still in flight resolves to no path and
        /// queues nothing. Candidate, retry and processed dictionaries are not cleared here;
        /// StartAutoPilotFolderWatcher clears them. Errors from detaching or disposing are ignored.
        /// </summary>
        private void StopAutoPilotFolderWatcher()
        {
            FileSystemWatcher watcher = autoPilotWatcher;
            autoPilotWatcher = null;
            autoPilotWatchFolder = null;
            autoPilotInitialDataPaths.Clear();
            autoPilotLoadedDataSourcePaths.Clear();
            autoPilotG1Samples.Clear();
            autoPilotG2Samples.Clear();
            if (watcher == null)
            {
                return;
            }

            try
            {
                watcher.EnableRaisingEvents = false;
                watcher.Created -= AutoPilotWatcher_Created;
                watcher.Changed -= AutoPilotWatcher_Changed;
                watcher.Renamed -= AutoPilotWatcher_Renamed;
                watcher.Error -= AutoPilotWatcher_Error;
                watcher.Dispose();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Created and Renamed events may add a new candidate. Changed events only refresh paths
        /// that are already queued.
        /// </summary>
        private void AutoPilotWatcher_Created(object sender, FileSystemEventArgs e)
        {
            QueueAutoPilotWatchPath(e == null ? null : e.FullPath, true);
        }

        private void AutoPilotWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            QueueAutoPilotWatchPath(e == null ? null : e.FullPath, false);
        }

        private void AutoPilotWatcher_Renamed(object sender, RenamedEventArgs e)
        {
            QueueAutoPilotWatchPath(e == null ? null : e.FullPath, true);
        }

        /// <summary>
        /// The error event arrives on a watcher thread, so the status and message are posted to the
        /// UI dispatcher.
        /// </summary>
        private void AutoPilotWatcher_Error(object sender, ErrorEventArgs e)
        {
            string message = e == null || e.GetException() == null
                ? "The folder watcher reported an unknown error."
                : e.GetException().Message;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                SetOperationStatus("AutoPilot watcher error: " + message);
                CopilotService.ShowMessage("autopilot_watch_error", this, "error", message);
            }));
        }

        /// <summary>
        /// Events for processed paths are ignored. Changes to those paths are picked up only by the
        /// periodic scan's snapshot comparison.
        /// </summary>
        private void QueueAutoPilotWatchPath(string eventPath, bool allowNewCandidate)
        {
            string dataPath = ResolveAutoPilotDataPath(eventPath);
            if (string.IsNullOrWhiteSpace(dataPath))
            {
                return;
            }

            if (autoPilotProcessedPaths.ContainsKey(dataPath))
            {
                return;
            }

            if (allowNewCandidate || autoPilotWatchCandidates.ContainsKey(dataPath))
            {
                autoPilotWatchCandidates[dataPath] = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Maps an event path to the data item it belongs to, or returns null. Walking up from the
        /// affected directory, the nearest ancestor ending in .d or .raw wins. For example, watch
        /// C:\W with event C:\W\run1.d\AcqData\x.bin gives C:\W\run1.d. Failing that, the path
        /// itself counts if its extension is a standalone data extension, e.g. C:\W\a.mzml.
        /// </summary>
        private string ResolveAutoPilotDataPath(string eventPath)
        {
            string watchFolder = autoPilotWatchFolder;
            if (string.IsNullOrWhiteSpace(watchFolder) || string.IsNullOrWhiteSpace(eventPath))
            {
                return null;
            }

            string fullPath;
            try
            {
                fullPath = Path.GetFullPath(eventPath);
            }
            catch
            {
                return null;
            }

            if (!IsPathInsideAutoPilotWatchFolder(fullPath, watchFolder))
            {
                return null;
            }

            // A deleted or renamed-away path is neither an existing directory nor checked as a
            // file, so the walk starts from its parent directory.
            DirectoryInfo current = Directory.Exists(fullPath)
                ? new DirectoryInfo(fullPath)
                : new FileInfo(fullPath).Directory;

            while (current != null && IsPathInsideAutoPilotWatchFolder(current.FullName, watchFolder))
            {
                string extension = Path.GetExtension(current.FullName);
                if (string.Equals(extension, ".d", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(extension, ".raw", StringComparison.OrdinalIgnoreCase))
                {
                    return NormalizeAutoPilotDataPath(current.FullName);
                }

                // The walk stops once the watch folder itself has been checked, so folders above
                // it are never considered.
                if (string.Equals(current.FullName, watchFolder, StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }

                current = current.Parent;
            }

            string fileExtension = Path.GetExtension(fullPath);
            return IsAutoPilotStandaloneDataExtension(fileExtension)
                ? NormalizeAutoPilotDataPath(fullPath)
                : null;
        }

        /// <summary>
        /// .raw and .d are listed too, so files with those extensions count as items, not only
        /// directories.
        /// </summary>
        private static bool IsAutoPilotStandaloneDataExtension(string extension)
        {
            return string.Equals(extension, ".lcd", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(extension, ".wiff", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(extension, ".cdf", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(extension, ".mzml", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(extension, ".qgd", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(extension, ".txt", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(extension, ".hmd", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(extension, ".raw", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(extension, ".d", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsPathInsideAutoPilotWatchFolder(string path, string watchFolder)
        {
            string normalizedWatch = NormalizeAutoPilotDataPath(watchFolder);
            string normalizedPath = NormalizeAutoPilotDataPath(path);
            if (string.Equals(normalizedWatch, normalizedPath, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Adding the separator stops sibling folders with the same prefix from matching, e.g.
            // C:\Data2\x is not inside C:\Data.
            string prefix = normalizedWatch + Path.DirectorySeparatorChar;
            return normalizedPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Trailing separators are trimmed except when the path is a root. For example, C:\W\
        /// becomes C:\W, but C:\ stays as it is.
        /// </summary>
        private static string NormalizeAutoPilotDataPath(string path)
        {
            string fullPath = Path.GetFullPath(path ?? "");
            string root = Path.GetPathRoot(fullPath);
            if (!string.Equals(root, fullPath, StringComparison.OrdinalIgnoreCase))
            {
                return fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
            return fullPath;
        }

        /// <summary>
        /// Single-path form of the stability check: it returns false if the path is missing or
        /// cannot be snapshotted at first. The quiet window is a quarter of the settle time,
        /// limited to 750 to 2000 ms. For example, 5000 ms gives 1250, 2000 gives 750, and 20000
        /// gives 2000.
        /// </summary>
        private async Task<bool> IsAutoPilotDataPathStableAsync(string path,
                                                                ScenarioAutopilotPlan plan,
                                                                CancellationToken cancellationToken)
        {
            if (!File.Exists(path) && !Directory.Exists(path))
            {
                return false;
            }

            AutoPilotPathState first = await Task.Run(() => CaptureAutoPilotPathState(path), cancellationToken);
            if (first == null)
            {
                return false;
            }

            int quietMilliseconds = Math.Max(750, Math.Min(2000, plan.WatchSettleMs / 4));
            await ScenarioDelayAsync(quietMilliseconds, cancellationToken);
            AutoPilotPathState second = await Task.Run(() => CaptureAutoPilotPathState(path), cancellationToken);
            return first.Matches(second);
        }

        /// <summary>
        /// Batch stability check: one quiet window covers all candidates instead of one wait per
        /// path. Blank paths are removed and case-insensitive duplicates are merged first. Paths
        /// with no first snapshot are never reported stable.
        /// </summary>
        private async Task<List<string>> GetStableAutoPilotDataPathsAsync(IList<string> paths,
                                                                         ScenarioAutopilotPlan plan,
                                                                         CancellationToken cancellationToken)
        {
            var candidates = (paths ?? new List<string>())
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (candidates.Count == 0)
            {
                return new List<string>();
            }

            Dictionary<string, AutoPilotPathState> firstStates = await Task.Run(
                () => candidates.ToDictionary(path => path, CaptureAutoPilotPathState, StringComparer.OrdinalIgnoreCase),
                cancellationToken);

            int quietMilliseconds = Math.Max(750, Math.Min(2000, plan.WatchSettleMs / 4));
            await ScenarioDelayAsync(quietMilliseconds, cancellationToken);

            Dictionary<string, AutoPilotPathState> secondStates = await Task.Run(
                () => candidates.ToDictionary(path => path, CaptureAutoPilotPathState, StringComparer.OrdinalIgnoreCase),
                cancellationToken);

            return candidates
                .Where(path => firstStates[path] != null && firstStates[path].Matches(secondStates[path]))
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// A file gives a count of 1, its length and its last write time. A directory sums every
        /// file beneath it, e.g. two files of 100 and 300 bytes give count 2, length 400 and the
        /// newest write ticks. An empty directory, a missing path or any exception gives null.
        /// </summary>
        private static AutoPilotPathState CaptureAutoPilotPathState(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    var info = new FileInfo(path);
                    return new AutoPilotPathState
                    {
                        FileCount = 1,
                        TotalLength = info.Length,
                        LatestWriteTicks = info.LastWriteTimeUtc.Ticks
                    };
                }

                if (!Directory.Exists(path))
                {
                    return null;
                }

                var state = new AutoPilotPathState();
                foreach (string filePath in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
                {
                    var info = new FileInfo(filePath);
                    state.FileCount++;
                    state.TotalLength += info.Length;
                    state.LatestWriteTicks = Math.Max(state.LatestWriteTicks, info.LastWriteTimeUtc.Ticks);
                }

                return state.FileCount == 0 ? null : state;
            }
            catch
            {
                return null;
            }
        }
    }
}
