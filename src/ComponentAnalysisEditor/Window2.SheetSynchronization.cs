/*
 * Keeps a SpreadsheetGear edit workbook in step with the in-memory samples, and also holds
 * demonstration peak-picking helpers and docking viewport helpers. For synchronisation, a model of
 * every cell is built as a dictionary keyed by (sheet, row, column) and compared with the last
 * model published, so only cells whose value or colouring changed are written. While the grid is
 * editing, nothing is written: the request is recorded and replayed from CellEndEdit at Background
 * priority. Selective updates reuse sample and row positions captured at the last full sync, and
 * fall back to a full sync whenever those positions, the culture or the EditConfiguration values
 * no longer match.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SpreadsheetGear;
using SGColor = SpreadsheetGear.Color;
using SeriesPoint = Arction.Wpf.Charting.SeriesPoint;

namespace ComponentAnalysisEditor
{
    public partial class Window2 : Window
    {
        /// <summary>
        /// Scores the tallest finite point of one compound as a candidate apex: quality is the apex
        /// height above baseline divided by a noise estimate. The window is the compound's own
        /// TimeFrom..TimeTo when TimeTo &gt; TimeFrom, otherwise the configured window. It fails on
        /// no points, no points in the window, a non-positive apex or a failed intensity check.
        /// </summary>
        private static bool TryCreateDemonstrationApexCandidate(
            CompoundData data,
            double configuredFrom,
            double configuredTo,
            out DemonstrationApexCandidate candidate)
        {
            candidate = null;
            SeriesPoint[] points = data.GetProcessedChromatogramPoints();
            if (points == null || points.Length == 0)
            {
                return false;
            }

            bool hasRange = data.TimeTo > data.TimeFrom;
            double from = hasRange ? Math.Min(data.TimeFrom, data.TimeTo) : configuredFrom;
            double to = hasRange ? Math.Max(data.TimeFrom, data.TimeTo) : configuredTo;
            // Chromatogram X values are on the unaligned axis, so the aligned window is shifted
            // back by Alignment. The candidate time adds it again, e.g. window 2..3 with Alignment
            // 0.1 searches raw 1.9..2.9, and a raw apex at 2.4 is reported as 2.5.
            double rawFrom = from - data.Alignment;
            double rawTo = to - data.Alignment;
            List<SeriesPoint> inRange = points
                .Where(point => IsFinite(point.X) && IsFinite(point.Y) && rawFrom <= point.X && point.X <= rawTo)
                .ToList();
            if (inRange.Count == 0)
            {
                return false;
            }

            // OrderByDescending is a stable sort, so among equal maxima the earliest point in the
            // list becomes the apex.
            SeriesPoint apex = inRange.OrderByDescending(point => point.Y).First();
            if (apex.Y <= 0d)
            {
                return false;
            }

            double baseline = data.CalculateBaseline(from, to, data.Area_value);
            // Parsed with the invariant culture, so "0.5" is read but "0,5" or a blank value falls
            // back to a threshold of 0.
            if (!double.TryParse(data.Intensity_threshold, NumberStyles.Float, CultureInfo.InvariantCulture, out double intensityThreshold))
            {
                intensityThreshold = 0d;
            }
            if (!data.PassesIntensityThreshold(from, to, intensityThreshold, baseline))
            {
                return false;
            }

            // Noise is the median absolute difference between neighbouring points divided by
            // sqrt(2), e.g. Y = 10, 12, 11, 15 gives differences 2, 1, 4, median 2, noise about
            // 1.414.
            var differences = new List<double>();
            for (int index = 1; index < inRange.Count; index++)
            {
                double difference = Math.Abs(inRange[index].Y - inRange[index - 1].Y);
                if (IsFinite(difference))
                {
                    differences.Add(difference);
                }
            }
            double noise = Median(differences) / Math.Sqrt(2d);
            double height = Math.Max(0d, apex.Y - baseline);
            // The floor stops a flat or single-point window (noise 0) from dividing by zero. For
            // apex 1000, baseline 0 and noise 0, the floor is 1e-9 and the quality is 1e12; an
            // infinite result is replaced by 1e9.
            double noiseFloor = Math.Max(1e-12, Math.Abs(apex.Y) * 1e-12);
            double quality = height / Math.Max(noise, noiseFloor);

            candidate = new DemonstrationApexCandidate
            {
                SampleKey = (object)data.OwnerSample ?? data,
                Time = apex.X + data.Alignment,
                Quality = IsFinite(quality) ? quality : 1e9,
            };
            return true;
        }

        /// <summary>
        /// Sorts candidates by Time, weights each by Quality clamped to 1..1000, and returns the
        /// first time at which the running weight reaches half the total. For times 1, 2, 3 with
        /// qualities 0.5, 5, 2000, the weights are 1, 5, 1000, half of the total is 503 and the
        /// result is 3.
        /// </summary>
        private static double WeightedMedian(IEnumerable<DemonstrationApexCandidate> candidates)
        {
            List<DemonstrationApexCandidate> ordered = candidates.OrderBy(candidate => candidate.Time).ToList();
            if (ordered.Count == 0)
            {
                return double.NaN;
            }

            double total = ordered.Sum(candidate => Math.Max(1d, Math.Min(candidate.Quality, 1000d)));
            double cumulative = 0d;
            foreach (DemonstrationApexCandidate candidate in ordered)
            {
                cumulative += Math.Max(1d, Math.Min(candidate.Quality, 1000d));
                if (cumulative >= total * 0.5)
                {
                    return candidate.Time;
                }
            }
            // Reached only when no comparison succeeded, e.g. a NaN Quality makes the total NaN,
            // and then the latest time is returned.
            return ordered[ordered.Count - 1].Time;
        }

        /// <summary>
        /// Non-finite values are dropped and an empty input yields 0. For an even count the two
        /// middle values are averaged, e.g. 1, 4, 2, 8 gives (2 + 4) / 2 = 3.
        /// </summary>
        private static double Median(IEnumerable<double> values)
        {
            double[] sorted = values.Where(IsFinite).OrderBy(value => value).ToArray();
            if (sorted.Length == 0)
            {
                return 0d;
            }

            int middle = sorted.Length / 2;
            if (sorted.Length % 2 != 0)
            {
                return sorted[middle];
            }
            return (sorted[middle - 1] + sorted[middle]) * 0.5;
        }

        private static bool IsFinite(double value)
            => !double.IsNaN(value) && !double.IsInfinity(value);

        /// <summary>
        /// The calculation scope is disposed even when the core throws, including on cancellation.
        /// </summary>
        internal static DemonstrationPickResult ApplyDemonstrationPick(
            List<CompoundData> targets,
            string[] modelFiles,
            string threshold,
            double? preferredRetentionTime,
            CancellationToken token)
        {
            using (PeakJudgementCalculationScope.Begin())
            {
                return ApplyDemonstrationPickCore(targets, modelFiles, threshold, preferredRetentionTime, token);
            }
        }

        private static DemonstrationPickResult ApplyDemonstrationPickCore(
            List<CompoundData> targets,
            string[] modelFiles,
            string threshold,
            double? preferredRetentionTime,
            CancellationToken token)
        {
            // The targets are copied into a new list with null entries removed, so the caller's
            // list is never changed.
            targets = (targets ?? new List<CompoundData>()).Where(data => data != null).ToList();
            modelFiles = modelFiles ?? new string[0];
            token.ThrowIfCancellationRequested();

            // Model predictions win only when they update at least one compound. With no model
            // files, or zero predictions, the consensus auto-pick below runs instead, subject to
            // the AutoPick setting.
            if (modelFiles.Length != 0)
            {
                int predicted = ApplyOnnxPredictions(targets, modelFiles, null, false, threshold, token);
                if (predicted > 0)
                {
                    return new DemonstrationPickResult { Updated = predicted, Method = "AI Pick" };
                }
            }

            if (!AppConfig.GetAutoPickEnabled())
            {
                return new DemonstrationPickResult { Method = "Skipped (AutoPick disabled)" };
            }

            threshold = NormalizeThreshold(threshold);
            // Min/Max put the configured window in order even if From and To were saved reversed.
            double from = Math.Min(AppConfig.GetAutoPickFromMin(), AppConfig.GetAutoPickToMin());
            double to = Math.Max(AppConfig.GetAutoPickFromMin(), AppConfig.GetAutoPickToMin());
            double width = AppConfig.GetAutoPickWidthMin();
            int updated = 0;
            foreach (CompoundData data in targets)
            {
                token.ThrowIfCancellationRequested();
                // A compound's own non-blank threshold overrides the threshold passed in.
                string dataThreshold = string.IsNullOrWhiteSpace(data.Intensity_threshold)
                    ? threshold
                    : NormalizeThreshold(data.Intensity_threshold);
                string areaValue = CompoundData.NormalizeAreaValueForUse(data.Area_value);
                bool found = TryFindDemonstrationPeakRange(
                    data, preferredRetentionTime, from, to, width, out double start, out double end);
                // Areas are cleared before the search result is applied. A compound with no peak
                // found is therefore left with no area and marked unselected, yet it still counts
                // towards Updated.
                data.ClearAreas(dataThreshold, areaValue);
                if (found)
                {
                    data.AddArea(start, end, dataThreshold, areaValue);
                }
                else
                {
                    data.SetUnselectedPeakJudgement();
                    data.ReevaluatePeakJudgements();
                }
                updated++;
            }
            return new DemonstrationPickResult { Updated = updated, Method = "Consensus AutoPick" };
        }

        /// <summary>
        /// Builds a peak range of the given width centred on the tallest point within the search
        /// window. The range is clipped to the data extent, and to the configured window when the
        /// compound has no stored range. Start and end are returned on the aligned axis.
        /// </summary>
        private static bool TryFindDemonstrationPeakRange(
            CompoundData data,
            double? preferredRetentionTime,
            double configuredFrom,
            double configuredTo,
            double width,
            out double start,
            out double end)
        {
            start = end = 0d;
            SeriesPoint[] points = data.GetProcessedChromatogramPoints();
            if (points == null || points.Length == 0)
            {
                return false;
            }

            // DefaultIfEmpty(NaN) keeps Min/Max from throwing when no X is finite; the check below
            // then rejects data with fewer than two distinct times.
            double dataFrom = points
                .Where(point => IsFinite(point.X))
                .Select(point => point.X)
                .DefaultIfEmpty(double.NaN)
                .Min();
            double dataTo = points
                .Where(point => IsFinite(point.X))
                .Select(point => point.X)
                .DefaultIfEmpty(double.NaN)
                .Max();
            if (!IsFinite(dataFrom) || !IsFinite(dataTo) || dataTo <= dataFrom)
            {
                return false;
            }

            bool hasRange = data.TimeTo > data.TimeFrom;
            double searchFrom = hasRange ? Math.Min(data.TimeFrom, data.TimeTo) : configuredFrom;
            double searchTo = hasRange ? Math.Max(data.TimeFrom, data.TimeTo) : configuredTo;
            // A preferred retention time narrows only the configured window, to ±max(0.15, width).
            // E.g. window 1..10, preferred 4 and width 0.1 search 3.85..4.15. A stored range is
            // never narrowed.
            if (!hasRange && preferredRetentionTime.HasValue && IsFinite(preferredRetentionTime.Value))
            {
                double halfWindow = Math.Max(0.15, width);
                searchFrom = Math.Max(searchFrom, preferredRetentionTime.Value - halfWindow);
                searchTo = Math.Min(searchTo, preferredRetentionTime.Value + halfWindow);
            }

            // The search window is moved to the raw axis and clipped to the data; if the clipped
            // window is empty, nothing is found.
            double rawSearchFrom = Math.Max(dataFrom, searchFrom - data.Alignment);
            double rawSearchTo = Math.Min(dataTo, searchTo - data.Alignment);
            if (rawSearchTo <= rawSearchFrom)
            {
                return false;
            }

            List<SeriesPoint> inRange = points
                .Where(point => IsFinite(point.X) && IsFinite(point.Y) && rawSearchFrom <= point.X && point.X <= rawSearchTo)
                .ToList();
            if (inRange.Count == 0)
            {
                return false;
            }

            SeriesPoint apex = inRange.OrderByDescending(point => point.Y).First();
            if (apex.Y <= 0d)
            {
                return false;
            }

            // E.g. a raw apex of 4.0 with width 0.2 and Alignment 0.05 gives raw 3.9..4.1,
            // returned as 3.95..4.15. A width of 0 or less makes end <= start, so the result is
            // false.
            double halfWidth = width * 0.5;
            double rawStart = Math.Max(dataFrom, apex.X - halfWidth);
            double rawEnd = Math.Min(dataTo, apex.X + halfWidth);
            // With a stored range, the picked range may extend past that range; only the data
            // extent limits it.
            if (!hasRange)
            {
                rawStart = Math.Max(rawStart, configuredFrom - data.Alignment);
                rawEnd = Math.Min(rawEnd, configuredTo - data.Alignment);
            }

            start = rawStart + data.Alignment;
            end = rawEnd + data.Alignment;
            return end > start;
        }

        internal SheetViewportState CaptureViewportForDocking()
            => SheetViewportState.Capture(wiz2);

        internal SheetViewportState CaptureLayoutForDocking()
            => SheetViewportState.CaptureLayout(wiz2);

        /// <summary>
        /// A null state is ignored, so nothing is restored.
        /// </summary>
        internal void RestoreViewportForDocking(SheetViewportState state)
            => state?.Restore(wiz2);

        /// <summary>
        /// Any exception while reading the active sheet is reported as null instead of being
        /// thrown.
        /// </summary>
        public string GetActiveWorksheetNameForDocking()
        {
            try
            {
                return this.wiz2?.ActiveWorksheet?.Name;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A blank name, an unknown sheet or any exception leaves the active worksheet unchanged.
        /// </summary>
        public void RestoreActiveWorksheetForDocking(string worksheetName)
        {
            if (string.IsNullOrWhiteSpace(worksheetName))
            {
                return;
            }

            try
            {
                IWorksheet worksheet = this.wiz2.ActiveWorkbook.Worksheets[worksheetName];
                if (worksheet != null)
                {
                    this.wiz2.ActiveWorksheet = worksheet;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Diagnostic counters that are only ever incremented: source cells written, full model
        /// captures, and rows captured by selective updates.
        /// </summary>
        internal long EditSheetSourceCellWrites { get; private set; }
        internal long EditSheetFullModelCaptures { get; private set; }
        internal long EditSheetSelectiveRowsCaptured { get; private set; }

        /// <summary>
        /// Runs once. It records the workbook and a baseline cell model without writing anything,
        /// so the first publish only writes cells that differ from this baseline.
        /// </summary>
        private void InitializeEditSheetSynchronization()
        {
            if (this.editSyncInitialized)
            {
                return;
            }

            this.editSyncInitialized = true;
            this.synchronizedEditWorkbook = this.wiz2.ActiveWorkbook;
            this.synchronizedEditCells = CaptureEditModelCells(DataManager.Instance.Samples);
            this.EditSheetFullModelCaptures++;
            CaptureEditPositions(DataManager.Instance.Samples);
            // Grid edits postpone synchronisation, so the deferred work is queued at Background
            // priority to run after the edit has fully ended.
            this.wiz2.CellEndEdit += (s, args) =>
            {
                if (!this.editSyncPending || this.editSyncClosed)
                {
                    return;
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // The flags are checked again because a sync or the window closing may have
                    // happened between the event and this callback.
                    if (!this.editSyncPending || this.editSyncClosed)
                    {
                        return;
                    }

                    if (this.editSyncPendingFull)
                    {
                        RefreshAnalysisDataFromModel();
                    }
                    else
                    {
                        // ToArray takes a snapshot, so the pending set is not iterated while it
                        // could be added to or cleared during the refresh.
                        RefreshAnalysisDataForChanges(
                            this.pendingEditChanges?.ToArray() ?? System.Array.Empty<CompoundData>());
                    }
                }), System.Windows.Threading.DispatcherPriority.Background);
            };
            // After closing, every sync entry point returns early and any deferred work is
            // dropped.
            this.Closed += (s, args) =>
            {
                this.editSyncClosed = true;
                ClearPendingEditSynchronization();
            };
        }

        private void SynchronizeEditWorkbook(List<Sample> samples)
        {
            if (this.editSyncClosed || this.wiz2 == null)
            {
                return;
            }

            // Never write workbook cells while a grid edit transaction is active. Instead, remember
            // that a full model resynchronisation is required once SpreadsheetGear exits its editing state.
            if (this.wiz2.IsEditing)
            {
                // A pending full sync covers every compound, so the per-compound set is emptied
                // instead of being kept.
                this.editSyncPending = this.editSyncPendingFull = true;
                this.pendingEditChanges?.Clear();
                return;
            }

            // Pending state is cleared first, so a later CellEndEdit does not repeat this sync.
            ClearPendingEditSynchronization();
            var next = CaptureEditModelCells(samples);
            this.EditSheetFullModelCaptures++;
            PublishEditModelCells(next, full: true);
            // Positions are refreshed after each full publish, so later selective updates are
            // checked against the layout just written.
            CaptureEditPositions(samples);
        }

        /// <summary>
        /// A null collection means everything changed and triggers a full sync. While the grid is
        /// editing, changed compounds are collected until editing ends, unless a full sync is
        /// already pending. Otherwise the pending and new compounds are merged and recaptured
        /// selectively, with a full sync as fallback.
        /// </summary>
        internal void RefreshAnalysisDataForChanges(IReadOnlyCollection<CompoundData> changed)
        {
            if (this.editSyncClosed || this.wiz2 == null)
            {
                return;
            }

            if (changed == null)
            {
                SynchronizeEditWorkbook(DataManager.Instance.Samples);
                return;
            }

            if (this.wiz2.IsEditing)
            {
                this.editSyncPending = true;
                if (!this.editSyncPendingFull)
                {
                    this.pendingEditChanges ??= new HashSet<CompoundData>();
                    foreach (var data in changed)
                    {
                        if (data != null)
                        {
                            this.pendingEditChanges.Add(data);
                        }
                    }
                }
                return;
            }

            // A full sync queued during editing takes priority over the selective compounds passed
            // now.
            if (this.editSyncPendingFull)
            {
                SynchronizeEditWorkbook(DataManager.Instance.Samples);
                return;
            }

            var combinedChanged = this.pendingEditChanges == null
                ? new HashSet<CompoundData>()
                : new HashSet<CompoundData>(this.pendingEditChanges);
            foreach (var data in changed)
            {
                if (data != null) combinedChanged.Add(data);
            }
            ClearPendingEditSynchronization();

            // Fails whenever the captured positions are stale or a compound cannot be placed; the
            // full sync then rewrites the whole model.
            if (!TryCaptureChangedEditCells(
                DataManager.Instance.Samples,
                combinedChanged,
                out Dictionary<Tuple<string, int, int>, EditModelCell> next))
            {
                SynchronizeEditWorkbook(DataManager.Instance.Samples);
                return;
            }

            // An empty capture writes nothing, and positions are not recaptured on this path
            // because the layout was just confirmed unchanged.
            if (next.Count > 0)
            {
                PublishEditModelCells(next, full: false);
            }
        }

        private void ClearPendingEditSynchronization()
        {
            this.editSyncPending = this.editSyncPendingFull = false;
            this.pendingEditChanges?.Clear();
        }

        /// <summary>
        /// Writes one cell model to the workbook under the grid lock; the viewport is captured
        /// first and restored afterwards, even if a write throws. A full model also clears cells
        /// that exist only in the previous model, while a partial model is merged into the stored
        /// one.
        /// </summary>
        private void PublishEditModelCells(
            Dictionary<Tuple<string, int, int>, EditModelCell> next,
            bool full)
        {
            SheetViewportState editViewport = CaptureViewportForDocking();
            this.wiz2.GetLock();
            try
            {
                IWorkbook workbook = this.wiz2.ActiveWorkbook;
                // When the active workbook has been replaced, the old model no longer describes
                // it, so every cell in the new model is treated as new and written.
                if (!ReferenceEquals(workbook, this.synchronizedEditWorkbook))
                {
                    this.synchronizedEditCells = null;
                }
                EnsureCommentWorksheets(workbook);
                HideSystemStatusWorksheet(workbook);

                Dictionary<Tuple<string, int, int>, EditModelCell> previous = this.synchronizedEditCells;
                if (full && previous != null)
                {
                    foreach (var oldCell in previous)
                    {
                        if (next.ContainsKey(oldCell.Key))
                        {
                            continue;
                        }
                        IRange range = workbook.Worksheets[oldCell.Key.Item1].Cells[
                            oldCell.Key.Item2, oldCell.Key.Item3];
                        range.ClearContents();
                        // Only cells that carried a judgment or colour get a white fill; only
                        // judgment cells get their font reset to black.
                        if (oldCell.Value.Judgment != null || oldCell.Value.Color.HasValue)
                        {
                            range.Interior.Color = SGColor.FromArgb(255, 255, 255);
                        }
                        if (oldCell.Value.Judgment != null)
                        {
                            range.Font.Color = SGColor.FromArgb(0, 0, 0);
                        }
                        this.EditSheetSourceCellWrites++;
                    }
                }

                foreach (var cell in next)
                {
                    EditModelCell old = null;
                    previous?.TryGetValue(cell.Key, out old);
                    EditModelCell model = cell.Value;
                    bool valueChanged = !model.SameValue(old);
                    // A cell missing from the previous model counts as changed decoration, so its
                    // colouring is always applied on first write.
                    bool decorationChanged =
                        old == null
                        || old.Judgment != model.Judgment
                        || !Nullable.Equals(old.Color, model.Color);
                    if (!valueChanged && !decorationChanged)
                    {
                        continue;
                    }

                    IRange range = workbook.Worksheets[cell.Key.Item1].Cells[
                        cell.Key.Item2, cell.Key.Item3];
                    if (valueChanged)
                    {
                        // Literal cells go through WriteCommentCell, formula cells are set through
                        // Formula with null written as an empty string, and all others are set
                        // through Value.
                        if (model.Literal)
                        {
                            WriteCommentCell(range, (string)model.Value);
                        }
                        else if (model.Formula)
                        {
                            range.Formula = (string)model.Value ?? "";
                        }
                        else
                        {
                            range.Value = model.Value;
                        }
                        this.EditSheetSourceCellWrites++;
                    }

                    if (decorationChanged)
                    {
                        // A judgment colour takes precedence over an explicit fill colour.
                        if (model.Judgment != null)
                        {
                            SetRangeCellColor(range, model.Judgment);
                        }
                        else if (model.Color.HasValue)
                        {
                            range.Interior.Color = model.Color.Value;
                        }
                    }
                }

                this.synchronizedEditWorkbook = workbook;
                // A full model replaces the stored one; a partial model only overwrites the keys
                // it contains.
                if (full)
                {
                    this.synchronizedEditCells = next;
                }
                else
                {
                    foreach (var change in next)
                    {
                        this.synchronizedEditCells[change.Key] = change.Value;
                    }
                }
            }
            finally
            {
                this.wiz2.ReleaseLock();
                RestoreViewportForDocking(editViewport);
            }
        }

        /// <summary>
        /// Snapshots the sample list: each sample's identity, name, data list and count, both in
        /// source order and sorted by name, plus each compound's (sample, row) slot.
        /// CanUseEditPositions compares later sample lists against this snapshot, and
        /// TryCaptureChangedEditCells uses it to find rows.
        /// </summary>
        private void CaptureEditPositions(List<Sample> samples)
        {
            this.editSourceSamples = (samples ?? new List<Sample>())
                .Select(sample => new EditSamplePosition
                {
                    Sample = sample,
                    Name = sample?.Name,
                    Data = sample?.Data,
                    Count = sample?.Data?.Count ?? 0,
                })
                .ToArray();
            // Filtering on non-null Data and stably sorting by Name gives the same column order as
            // CaptureEditModelCells, so sample indices here match the sheet layout.
            this.editOrderedSamples = this.editSourceSamples
                .Where(position => position.Sample?.Data != null)
                .OrderBy(position => position.Name)
                .ToArray();
            this.editRowPositions = new Dictionary<CompoundData, EditRowPosition>();
            for (int sampleIndex = 0; sampleIndex < this.editOrderedSamples.Length; sampleIndex++)
            {
                EditSamplePosition position = this.editOrderedSamples[sampleIndex];
                position.Rows = new EditRowPosition[position.Count];
                for (int row = 0; row < position.Count; row++)
                {
                    var identity = new EditRowPosition
                    {
                        Data = position.Data[row],
                        SampleIndex = sampleIndex,
                        RowIndex = row,
                    };
                    position.Rows[row] = identity;
                    if (identity.Data != null)
                    {
                        // A compound found in more than one slot is mapped to null, so a selective
                        // update touching it falls back to a full sync.
                        if (this.editRowPositions.ContainsKey(identity.Data))
                        {
                            this.editRowPositions[identity.Data] = null;
                        }
                        else
                        {
                            this.editRowPositions.Add(identity.Data, identity);
                        }
                    }
                }
            }
            // The static EditConfiguration values and the current culture are stored so any later
            // change to them forces a full sync.
            this.editConfigurationValues = EditConfiguration
                .Select(property => property.GetValue(null))
                .ToArray();
            this.editCultureName = System.Globalization.CultureInfo.CurrentCulture.Name;
        }

        /// <summary>
        /// True only when the stored model, workbook, sample identities, names, data lists, counts,
        /// culture and configuration values all still match the snapshot.
        /// </summary>
        private bool CanUseEditPositions(List<Sample> samples)
        {
            if (this.synchronizedEditCells == null
                || this.editSourceSamples == null
                || this.editOrderedSamples == null
                || this.editRowPositions == null
                || !ReferenceEquals(this.wiz2.ActiveWorkbook, this.synchronizedEditWorkbook)
                || this.editSourceSamples.Length != (samples?.Count ?? 0)
                || this.editCultureName != System.Globalization.CultureInfo.CurrentCulture.Name
                || this.editConfigurationValues == null)
            {
                return false;
            }

            for (int index = 0; index < this.editSourceSamples.Length; index++)
            {
                EditSamplePosition position = this.editSourceSamples[index];
                Sample sample = samples[index];
                if (!ReferenceEquals(position.Sample, sample)
                    || position.Name != sample?.Name
                    || !ReferenceEquals(position.Data, sample?.Data)
                    || position.Count != (sample?.Data?.Count ?? 0))
                {
                    return false;
                }
            }

            for (int index = 0; index < EditConfiguration.Length; index++)
            {
                if (!Equals(this.editConfigurationValues[index], EditConfiguration[index].GetValue(null)))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Collects the rows to recapture for the changed compounds. Each compound must hold
        /// exactly one known slot, have a non-null Compound and still be at that slot. The same row
        /// in the next sample by name is added, as is the row in the last sample that holds a
        /// compound at that index.
        /// </summary>
        private bool TryCaptureChangedEditCells(
            List<Sample> samples,
            HashSet<CompoundData> changed,
            out Dictionary<Tuple<string, int, int>, EditModelCell> cells)
        {
            cells = null;
            if (!CanUseEditPositions(samples))
            {
                return false;
            }

            var rows = new HashSet<EditRowPosition>();
            var modelRows = new HashSet<int>();
            foreach (CompoundData data in changed)
            {
                if (!this.editRowPositions.TryGetValue(data, out EditRowPosition row)
                    || row == null
                    || data.Compound == null
                    || !ReferenceEquals(this.editOrderedSamples[row.SampleIndex].Data[row.RowIndex], data))
                {
                    return false;
                }
                rows.Add(row);
                modelRows.Add(row.RowIndex);

                // E.g. with samples A, B, C sorted by name, a change in A row 3 also recaptures B
                // row 3 when B holds a compound there.
                int nextSampleIndex = row.SampleIndex + 1;
                if (nextSampleIndex < this.editOrderedSamples.Length
                    && row.RowIndex < this.editOrderedSamples[nextSampleIndex].Count)
                {
                    // The recorded slot must still hold the current list item; a slot that is null
                    // in both passes this check and is skipped below.
                    EditRowPosition duplicate = this.editOrderedSamples[nextSampleIndex].Rows[row.RowIndex];
                    if (!ReferenceEquals(duplicate.Data, this.editOrderedSamples[nextSampleIndex].Data[row.RowIndex]))
                    {
                        return false;
                    }
                    if (duplicate.Data?.Compound != null)
                    {
                        rows.Add(duplicate);
                    }
                }
            }
            foreach (int rowIndex in modelRows)
            {
                // Scans from the last sample down, so only the highest-index sample with a
                // compound at this row is added.
                for (int sampleIndex = this.editOrderedSamples.Length - 1; sampleIndex >= 0; sampleIndex--)
                {
                    EditSamplePosition position = this.editOrderedSamples[sampleIndex];
                    if (rowIndex < position.Count && position.Data[rowIndex]?.Compound != null)
                    {
                        EditRowPosition authority = position.Rows[rowIndex];
                        if (!ReferenceEquals(authority.Data, position.Data[rowIndex]))
                        {
                            return false;
                        }
                        rows.Add(authority);
                        break;
                    }
                }
            }

            cells = new Dictionary<Tuple<string, int, int>, EditModelCell>();
            List<Sample> orderedSamples = this.editOrderedSamples.Select(position => position.Sample).ToList();
            // Rows are captured in sample-then-row order, the same order a full capture uses, so
            // later writes to shared keys override earlier ones identically.
            foreach (EditRowPosition row in rows
                .OrderBy(row => row.SampleIndex)
                .ThenBy(row => row.RowIndex))
            {
                CaptureEditModelRow(cells, orderedSamples, row.SampleIndex, row.RowIndex);
                this.EditSheetSelectiveRowsCaptured++;
            }
            return true;
        }

        /// <summary>
        /// Builds the full cell model: headers first, then every compound row of every sample with
        /// data, in name order. The Compound name sheet puts samples from column 1, the comment,
        /// comment2 and Status sheets from column 2, and the configuration sheets from column 3
        /// after their comment column.
        /// </summary>
        private static Dictionary<Tuple<string, int, int>, EditModelCell> CaptureEditModelCells(
            List<Sample> samples)
        {
            var cells = new Dictionary<Tuple<string, int, int>, EditModelCell>();

            void Add(string sheet, int row, int column, object value,
                bool formula = false, bool literal = false, string judgment = null,
                SGColor? color = null)
            {
                // The indexer overwrites, so a later Add to the same (sheet, row, column) key
                // replaces the earlier cell.
                cells[Tuple.Create(sheet, row, column)] = new EditModelCell
                {
                    Value = value,
                    Formula = formula,
                    Literal = literal,
                    Judgment = judgment,
                    Color = color,
                };
            }
            var sheets = new[] { "comment", "comment2", "Status" };
            var configurationSheets = new[]
            {
                "Range Start - End", "ISTD", "Calibration", "Area_value", "Intensity_threshold", "IsChecked",
                "Alignment"
            };

            Add("Compound name", 0, 0, "ID", formula: true);
            foreach (string sheet in sheets.Concat(configurationSheets))
            {
                Add(sheet, 0, 0, "ID", formula: true); Add(sheet, 0, 1, "Compound name", formula: true);
                if (configurationSheets.Contains(sheet)) Add(sheet, 0, 2, "comment", formula: true);
            }

            // E.g. samples "B" and "A" become A, B: on the Compound name sheet they go in columns
            // 1 and 2, on comment in columns 2 and 3, and on ISTD in columns 3 and 4.
            var ordered = (samples ?? new List<Sample>()).Where(sample => sample?.Data != null).OrderBy(sample => sample.Name).ToList();
            for (int son = 0; son < ordered.Count; son++)
            {
                Sample sample = ordered[son];
                Add("Compound name", 0, son + 1, sample.Name, formula: true);
                foreach (string sheet in sheets) Add(sheet, 0, son + 2, sample.Name, formula: true);
                foreach (string sheet in configurationSheets)
                {
                    Add(sheet, 0, son + 3, sample.Name, formula: true);
                }
                for (int row = 0; row < sample.Data.Count; row++)
                {
                    CaptureEditModelRow(cells, ordered, son, row);
                }
            }
            return cells;
        }
    }
}
