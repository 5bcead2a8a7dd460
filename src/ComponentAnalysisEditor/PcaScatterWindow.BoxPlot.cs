/*
 * Tracks which compounds are checked in the box-plot statistics grid, turns that selection into
 * pre-analysis warnings and a box-plot report, and draws the box plot. ConfigureBoxPlot builds
 * boxPlotPoints from the raw matrix, binds them to the grid and draws whiskers, boxes, medians,
 * caps and jittered value markers. Every checkbox change, single or bulk, ends in
 * UpdateCompoundSelectionState, which refreshes the counter and discards earlier multivariate
 * results. It then rebuilds the precheck text and the box-plot report. Selecting a grid row, as
 * opposed to checking it, only moves the highlight rectangle drawn around that compound.
 */
using Arction.Wpf.Charting;
using Arction.Wpf.Charting.Axes;
using Arction.Wpf.Charting.SeriesXY;
using Arction.Wpf.Charting.Views.ViewXY;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ComponentAnalysisEditor
{
    public partial class PcaScatterWindow : System.Windows.Window
    {
        /// <summary>
        /// Counts distinct non-negative compound indices rather than checked rows, so this count
        /// can be lower than the "Selected" counter. When it falls short it writes the status text
        /// and returns false, and the caller has to stop. For example, with minimum 3 and two
        /// compounds checked, the status reads "&lt;analysisName&gt;: select at least 3
        /// compound(s).".
        /// </summary>
        private bool EnsureSelectedCompounds(int minimum, string analysisName)
        {
            var selectedCount = GetSelectedCompoundIndices().Count;
            if (selectedCount >= minimum)
            {
                return true;
            }
            StatusText.Text = analysisName + ": select at least " + minimum.ToString(CultureInfo.InvariantCulture) + " compound(s).";
            return false;
        }

        private void CheckAllCompoundsButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            SetAllCompoundSelection(true);
        }

        private void ClearAllCompoundsButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            SetAllCompoundSelection(false);
        }

        /// <summary>
        /// Sets the flag directly on every point and then refreshes the grid so its rows re-read
        /// the changed flags. The shared state update runs once for the whole batch instead of once
        /// per row.
        /// </summary>
        private void SetAllCompoundSelection(bool selected)
        {
            foreach (var point in boxPlotPoints)
            {
                point.IsSelected = selected;
            }
            BoxStatsGrid.Items.Refresh();
            UpdateCompoundSelectionState();
        }

        private void CompoundSelectionCheck_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The clicked checkbox's DataContext is the grid row's BoxPlotPoint. An indeterminate
            // (null) IsChecked counts as unselected. The state update still runs when no point is
            // found.
            var checkBox = sender as System.Windows.Controls.CheckBox;
            var point = checkBox == null ? null : checkBox.DataContext as BoxPlotPoint;
            if (point != null)
            {
                point.IsSelected = checkBox.IsChecked == true;
            }
            UpdateCompoundSelectionState();
        }

        /// <summary>
        /// Gives the sorted, de-duplicated list of non-negative compound indices for checked rows.
        /// For example, checked rows with indices 4, 1, 4 and -1 give [1, 4].
        /// </summary>
        private System.Collections.Generic.List<int> GetSelectedCompoundIndices()
        {
            return boxPlotPoints
                .Where(point => point.IsSelected)
                .Select(point => point.CompoundIndex)
                .Where(index => index >= 0)
                .Distinct()
                .OrderBy(index => index)
                .ToList();
        }

        /// <summary>
        /// Gives 3 when scoreLabel equals "Compound" (case-insensitive) and 2 otherwise.
        /// </summary>
        private int GetMinimumPcaCompoundCount()
        {
            return scoreLabel.Equals("Compound", StringComparison.OrdinalIgnoreCase)
                ? 3
                : 2;
        }

        /// <summary>
        /// Commits any pending cell edit and then the row edit, so a checkbox still being edited
        /// reaches its bound point before the selection is read. Does nothing when the grid does
        /// not exist.
        /// </summary>
        private void CommitBoxPlotSelection()
        {
            if (BoxStatsGrid == null)
            {
                return;
            }
            BoxStatsGrid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Cell, true);
            BoxStatsGrid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);
        }

        /// <summary>
        /// The steps run in this order: counter text, invalidation of dependent analyses, precheck
        /// warnings, then the box-plot report, which is rebuilt from the new selection.
        /// </summary>
        private void UpdateCompoundSelectionState()
        {
            var selectedCount = boxPlotPoints.Count(point => point.IsSelected);
            SelectedCompoundText.Text = string.Format(
                CultureInfo.InvariantCulture,
                "Selected {0}/{1}",
                selectedCount,
                boxPlotPoints.Count);
            InvalidateSelectedCompoundAnalyses();
            UpdatePrecheckSummary();
            UpdateBoxPlotReport();
        }

        /// <summary>
        /// Any selection change makes earlier PCA, OPLS, volcano and dendrogram results stale.
        /// Running statistics work is cancelled, the cached reports are dropped and their report
        /// buttons stay disabled until the analyses run again. The box-plot report button is not
        /// touched here, because UpdateBoxPlotReport rebuilds it.
        /// </summary>
        private void InvalidateSelectedCompoundAnalyses()
        {
            CancelStatisticsWork(null);
            pcaCalculated = false;
            currentOplsReport = null;
            currentVolcanoReport = null;
            currentDendrogramReport = null;
            currentDendrogramHeatMap = null;
            OplsReportButton.IsEnabled = false;
            VolcanoReportButton.IsEnabled = false;
            DendrogramReportButton.IsEnabled = false;
        }

        private void ShowStatisticsPrecheckCopilotMessage()
        {
            // The usable sample count is limited by both the number of sample names and the
            // matrix's second dimension, and is 0 when no matrix is loaded.
            var sampleCount = rawValuesByCompoundSample == null ? 0 : rawValuesByCompoundSample.GetLength(1);
            var rowCount = Math.Min(rawSampleNames.Count, sampleCount);
            var compoundCount = boxPlotPoints.Count;
            var missingCount = boxPlotPoints.Sum(point => point.MissingCount);
            // The Max(1, …) guards keep the missing-rate division defined when there are no
            // samples or compounds. For example, 10 samples × 50 compounds = 500 cells, and 25
            // missing gives "5.0%".
            var cellCount = Math.Max(1, rowCount * Math.Max(1, compoundCount));
            var unassignedSampleCount = Enumerable.Range(0, rowCount).Count(index => IsUnassignedSampleGroupName(GetRawSampleGroupName(index)));
            // Counts assigned groups, meaning those not blank and not "All", that have fewer than
            // 3 samples.
            var smallGroupCount = Enumerable.Range(0, rowCount)
                .GroupBy(GetRawSampleGroupName)
                .Count(group => !IsUnassignedSampleGroupName(group.Key) && group.Count() < 3);
            var zeroVarianceCount = boxPlotPoints.Count(point => point.IsZeroVariance);
            var outlierCount = boxPlotPoints.Sum(point => point.ExtremeOutlierCount);
            var selectedCount = boxPlotPoints.Count(point => point.IsSelected);
            // The figures are sent as key/value string pairs under the "stats" key.
            // "excess_variables" is the number of checked compounds beyond the sample count,
            // floored at 0; for example, 40 checked with 12 samples gives 28.
            CopilotService.ShowMessage("stats", this,
                "samples", rowCount.ToString(CultureInfo.InvariantCulture),
                "compounds", compoundCount.ToString(CultureInfo.InvariantCulture),
                "quant", quantMode,
                "small_groups", smallGroupCount.ToString(CultureInfo.InvariantCulture),
                "unassigned_groups", unassignedSampleCount.ToString(CultureInfo.InvariantCulture),
                "missing_rate", ((double)missingCount / cellCount).ToString("P1", CultureInfo.InvariantCulture),
                "missing_cells", missingCount.ToString(CultureInfo.InvariantCulture),
                "zero_variance", zeroVarianceCount.ToString(CultureInfo.InvariantCulture),
                "outliers", outlierCount.ToString(CultureInfo.InvariantCulture),
                "selected_variables", selectedCount.ToString(CultureInfo.InvariantCulture),
                "excess_variables", Math.Max(0, selectedCount - rowCount).ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Null, empty, whitespace-only and "All" (trimmed, case-insensitive) all count as having
        /// no group.
        /// </summary>
        private static bool IsUnassignedSampleGroupName(string groupName)
        {
            return string.IsNullOrWhiteSpace(groupName) ||
                   string.Equals(groupName.Trim(), "All", StringComparison.OrdinalIgnoreCase);
        }

        private void UpdatePrecheckSummary()
        {
            // Uses the same sample and missing-cell arithmetic as the copilot message, so both
            // show matching figures.
            var sampleCount = Math.Min(
                rawSampleNames.Count,
                rawValuesByCompoundSample == null ? 0 : rawValuesByCompoundSample.GetLength(1));
            var compoundCount = boxPlotPoints.Count;
            var missingCount = boxPlotPoints.Sum(point => point.MissingCount);
            var cellCount = Math.Max(1, sampleCount * Math.Max(1, compoundCount));
            var missingRate = (double)missingCount / cellCount;
            // Groups sample names with the default case-sensitive comparer but sorts the groups
            // case-insensitively, giving text such as "A=3, B=2". With no samples this is empty,
            // and the line below shows "All=0" instead.
            var groupText = string.Join(", ", Enumerable.Range(0, sampleCount)
                .GroupBy(GetRawSampleGroupName)
                .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.Key + "=" + group.Count().ToString(CultureInfo.InvariantCulture)));

            PrecheckGroupText.Text = string.Format(
                CultureInfo.InvariantCulture,
                "Samples: {0} | Groups: {1} | Compounds: {2} | Missing cells: {3:P1}",
                sampleCount,
                string.IsNullOrWhiteSpace(groupText) ? "All=" + sampleCount.ToString(CultureInfo.InvariantCulture) : groupText,
                compoundCount,
                missingRate);

            var warnings = new List<string>();
            // Three is the minimum recommended total sample count.
            if (sampleCount < 3)
            {
                warnings.Add("Insufficient total samples: n=" + sampleCount.ToString(CultureInfo.InvariantCulture) + " (at least 3 recommended)");
            }
            // Lists each assigned group under 3 samples as "name n=count". Unassigned samples are
            // reported separately below.
            var smallGroups = Enumerable.Range(0, sampleCount)
                .GroupBy(GetRawSampleGroupName)
                .Where(group => !IsUnassignedSampleGroupName(group.Key) && group.Count() < 3)
                .Select(group => group.Key + " n=" + group.Count().ToString(CultureInfo.InvariantCulture))
                .ToList();
            if (smallGroups.Count > 0)
            {
                warnings.Add("Insufficient samples in group(s): " + string.Join(", ", smallGroups));
            }
            var unassignedSampleCount = Enumerable.Range(0, sampleCount)
                .Count(index => IsUnassignedSampleGroupName(GetRawSampleGroupName(index)));
            if (unassignedSampleCount > 0)
            {
                warnings.Add("Unassigned sample groups (All/blank): " + unassignedSampleCount.ToString(CultureInfo.InvariantCulture));
            }
            // Distinct assigned group names are counted case-insensitively. Fewer than two means a
            // two-group comparison is impossible.
            var distinctAssignedGroups = Enumerable.Range(0, sampleCount)
                .Select(GetRawSampleGroupName)
                .Where(groupName => !IsUnassignedSampleGroupName(groupName))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count();
            if (distinctAssignedGroups < 2)
            {
                warnings.Add("OPLS-DA and Volcano require at least two sample groups");
            }
            // These per-compound counts come from flags on each point. Whole-compound warnings are
            // added only for non-zero counts.
            var noValueCount = boxPlotPoints.Count(point => !point.HasValues);
            var zeroVarianceCount = boxPlotPoints.Count(point => point.IsZeroVariance);
            var outlierCompoundCount = boxPlotPoints.Count(point => point.ExtremeOutlierCount > 0);
            var extremeOutlierCount = boxPlotPoints.Sum(point => point.ExtremeOutlierCount);
            var compoundWithMissingCount = boxPlotPoints.Count(point => point.MissingCount > 0);
            if (missingCount > 0)
            {
                warnings.Add("Missing values: " + missingCount.ToString(CultureInfo.InvariantCulture) + "/" + cellCount.ToString(CultureInfo.InvariantCulture) +
                             " (" + missingRate.ToString("P1", CultureInfo.InvariantCulture) + ") in " +
                             compoundWithMissingCount.ToString(CultureInfo.InvariantCulture) + " compound(s)");
            }
            if (noValueCount > 0)
            {
                warnings.Add(noValueCount.ToString(CultureInfo.InvariantCulture) + " compound(s) have no valid value");
            }
            if (zeroVarianceCount > 0)
            {
                warnings.Add(zeroVarianceCount.ToString(CultureInfo.InvariantCulture) + " compound(s) have zero variance");
            }
            if (extremeOutlierCount > 0)
            {
                warnings.Add(extremeOutlierCount.ToString(CultureInfo.InvariantCulture) + " extreme outlier(s) in " +
                             outlierCompoundCount.ToString(CultureInfo.InvariantCulture) + " compound(s)");
            }
            // The overfitting warning is checked only when at least one compound is checked and
            // there are samples. For example, 30 checked against 12 samples gives "(30/12)".
            var selectedCount = boxPlotPoints.Count(point => point.IsSelected);
            if (selectedCount == 0)
            {
                warnings.Add("No compound is selected");
            }
            else if (sampleCount > 0 && selectedCount > sampleCount)
            {
                warnings.Add("Selected variables exceed samples (" + selectedCount.ToString(CultureInfo.InvariantCulture) + "/" +
                             sampleCount.ToString(CultureInfo.InvariantCulture) + "); multivariate models may overfit");
            }

            // All warnings are joined into one line. The text uses one brush when nothing was
            // flagged and another when there is at least one warning.
            PrecheckWarningText.Text = warnings.Count == 0
                ? "No major pre-analysis warning was detected."
                : "Warnings: " + string.Join(" | ", warnings);
            PrecheckWarningText.Foreground = warnings.Count == 0
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(21, 128, 61))
                : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(180, 35, 24));
        }

        private void UpdateBoxPlotReport()
        {
            // Only checked compounds that have at least one valid value go into the report.
            // Checked compounds with no values are left out silently.
            var selectedPoints = boxPlotPoints.Where(point => point.IsSelected && point.HasValues).ToList();
            if (selectedPoints.Count == 0)
            {
                currentBoxPlotReport = null;
                BoxReportButton.IsEnabled = false;
                return;
            }

            // The sample count is limited to the smaller of the sample-name count and the matrix
            // width, as in the precheck.
            var sampleCount = Math.Min(rawSampleNames.Count, rawValuesByCompoundSample.GetLength(1));
            currentBoxPlotReport = CreateStatisticsReport(
                StatisticsReportKind.BoxPlot,
                "BoxPlot",
                "Selected compounds",
                "None (raw Summary values)",
                "Ignored for each compound",
                sampleCount,
                selectedPoints.Count);
            // The report carries the selected points themselves, so the report is built from the
            // same BoxPlotPoint objects the grid shows.
            currentBoxPlotReport.BoxPlotPoints = selectedPoints;
            // The button is enabled only when a report writer exists, even if the report was
            // built.
            BoxReportButton.IsEnabled = reportWriter != null;
        }

        private void ConfigureBoxPlot()
        {
            // The old report is dropped first, so an early return for missing data leaves no stale
            // report enabled.
            currentBoxPlotReport = null;
            BoxReportButton.IsEnabled = false;
            if (!HasRawMatrix())
            {
                ClearChart(BoxPlotChart, "Box plot", "Compound index", quantMode);
                StatusText.Text = "Box plot: Summary data is not available.";
                return;
            }

            // The points are built and bound before drawing, and UpdateCompoundSelectionState runs
            // here so the counter, precheck and report match the new data.
            boxPlotPoints = BuildBoxPlotPoints();
            BoxStatsGrid.ItemsSource = boxPlotPoints;
            UpdateCompoundSelectionState();

            // Every series change is batched between BeginUpdate and EndUpdate. The finally block
            // closes the batch even if building a series throws.
            BoxPlotChart.BeginUpdate();
            try
            {
                var view = ConfigureBasicChart(BoxPlotChart, "Quantitative value box plot", "Compound index", quantMode);
                boxXAxis = view.XAxes[0];
                boxYAxis = view.YAxes[0];
                if (view.LegendBoxes.Count > 0)
                {
                    view.LegendBoxes[0].Visible = false;
                }
                // Ordinary values are drawn as small, semi-transparent circles with no connecting
                // line. Extreme outliers get their own, larger series further down.
                var markerSeries = new PointLineSeries(view, boxXAxis, boxYAxis)
                {
                    ShowInLegendBox = false,
                    LineVisible = false,
                    PointsVisible = true,
                    PointsOptimization = PointsRenderOptimization.None
                };
                markerSeries.PointStyle.Shape = Arction.Wpf.Charting.Shape.Circle;
                markerSeries.PointStyle.Width = 3;
                markerSeries.PointStyle.Height = 3;
                markerSeries.PointStyle.Color1 = System.Windows.Media.Color.FromArgb(90, 80, 80, 80);
                markerSeries.PointStyle.Color2 = System.Windows.Media.Color.FromArgb(90, 80, 80, 80);

                // Each list gathers the segments of one visual style for every compound, so each
                // style becomes a single line series rather than one series per compound.
                var marker = new List<Arction.Wpf.Charting.SeriesPoint>();
                var highFog = new List<Arction.Wpf.Charting.SeriesPoint>();
                var whisker = new List<Arction.Wpf.Charting.SeriesPoint>();
                var box = new List<Arction.Wpf.Charting.SeriesPoint>();
                var median = new List<Arction.Wpf.Charting.SeriesPoint>();
                var limit = new List<Arction.Wpf.Charting.SeriesPoint>();
                var high = System.Windows.Media.Color.FromRgb(37, 99, 235);
                foreach (var point in boxPlotPoints)
                {
                    if (!point.HasValues)
                    {
                        continue;
                    }
                    // The x position is the compound's Index. With capWidth 0.32 the box spans
                    // Index ± 0.32 and the Min/Max caps span ± 0.224; for Index 5 the box runs
                    // from 4.68 to 5.32.
                    var group = (double)point.Index;
                    var capWidth = 0.32;
                    // The whisker is a vertical segment from the compound's Min to its Max.
                    AppendDisconnectedLine(whisker, new Arction.Wpf.Charting.SeriesPoint(group, point.Min), new Arction.Wpf.Charting.SeriesPoint(group, point.Max));
                    // The box is a closed rectangle from Q1 to Q3; the fifth point returns to the
                    // start to close it.
                    AppendDisconnectedLine(box,
                        new Arction.Wpf.Charting.SeriesPoint(group - capWidth, point.Q1),
                        new Arction.Wpf.Charting.SeriesPoint(group + capWidth, point.Q1),
                        new Arction.Wpf.Charting.SeriesPoint(group + capWidth, point.Q3),
                        new Arction.Wpf.Charting.SeriesPoint(group - capWidth, point.Q3),
                        new Arction.Wpf.Charting.SeriesPoint(group - capWidth, point.Q1));
                    AppendDisconnectedLine(median,
                        new Arction.Wpf.Charting.SeriesPoint(group - capWidth, point.Median),
                        new Arction.Wpf.Charting.SeriesPoint(group + capWidth, point.Median));
                    AppendDisconnectedLine(limit,
                        new Arction.Wpf.Charting.SeriesPoint(group - capWidth * 0.7, point.Min),
                        new Arction.Wpf.Charting.SeriesPoint(group + capWidth * 0.7, point.Min));
                    AppendDisconnectedLine(limit,
                        new Arction.Wpf.Charting.SeriesPoint(group - capWidth * 0.7, point.Max),
                        new Arction.Wpf.Charting.SeriesPoint(group + capWidth * 0.7, point.Max));

                    // Each value is offset horizontally by GetStableJitter(Index, value) and keeps
                    // its BoxPlotPoint as the series point's tag. Values the point classes as
                    // extreme outliers go to the separate outlier list.
                    foreach (var value in point.Values)
                    {
                        var seriesPoint = new Arction.Wpf.Charting.SeriesPoint(
                            group + GetStableJitter(point.Index, value),
                            value,
                            point);
                        if (point.IsExtremeOutlier(value))
                        {
                            highFog.Add(seriesPoint);
                        }
                        else
                        {
                            marker.Add(seriesPoint);
                        }
                    }
                }

                // The four line series are added as whiskers, box, median and caps. Whiskers and
                // caps use a thinner, more transparent version of the shared hue than the box.
                AddLineSeries(view, boxXAxis, boxYAxis, System.Windows.Media.Color.FromArgb(190, high.R, high.G, high.B), 1, false, whisker.ToArray());
                AddLineSeries(view, boxXAxis, boxYAxis, System.Windows.Media.Color.FromArgb(210, high.R, high.G, high.B), 2, false, box.ToArray());
                AddLineSeries(view, boxXAxis, boxYAxis, System.Windows.Media.Color.FromRgb(30, 64, 175), 2, false, median.ToArray());
                AddLineSeries(view, boxXAxis, boxYAxis, System.Windows.Media.Color.FromArgb(190, high.R, high.G, high.B), 1, false, limit.ToArray());

                markerSeries.Points = marker.ToArray();
                view.PointLineSeries.Add(markerSeries);

                var highOutlierSeries = new PointLineSeries(view, boxXAxis, boxYAxis)
                {
                    ShowInLegendBox = false,
                    LineVisible = false,
                    PointsVisible = true,
                    PointsOptimization = PointsRenderOptimization.None
                };
                highOutlierSeries.PointStyle.Shape = Arction.Wpf.Charting.Shape.Circle;
                highOutlierSeries.PointStyle.Width = 7;
                highOutlierSeries.PointStyle.Height = 7;
                highOutlierSeries.PointStyle.Color1 = System.Windows.Media.Color.FromRgb(190, 24, 24);
                highOutlierSeries.PointStyle.Color2 = System.Windows.Media.Color.FromRgb(190, 24, 24);
                highOutlierSeries.PointStyle.BorderColor = System.Windows.Media.Colors.White;
                highOutlierSeries.PointStyle.BorderWidth = 1;
                // Extreme outliers are drawn as larger filled circles with a white border so they
                // stand out from the ordinary markers.
                highOutlierSeries.Points = highFog.ToArray();
                view.PointLineSeries.Add(highOutlierSeries);
                // The highlight and centre-line series start empty and are stored in fields, so
                // UpdateSelectedBoxPlotHighlight can refill them later.
                selectedBoxPlotHighlightSeries = AddLineSeries(view, boxXAxis, boxYAxis, System.Windows.Media.Color.FromRgb(245, 158, 11), 3, false);
                selectedBoxPlotCenterLineSeries = AddLineSeries(view, boxXAxis, boxYAxis, System.Windows.Media.Color.FromArgb(120, 245, 158, 11), 1, false);
                // Called with false because this method already holds the chart's BeginUpdate.
                UpdateSelectedBoxPlotHighlight(false);
            }
            finally
            {
                BoxPlotChart.EndUpdate();
            }
            // Fits the axes only after EndUpdate, once every series has its points.
            FitBoxPlotToData();
        }

        private void BoxStatsGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Reacts to row selection in the grid, which is separate from the checkbox selection,
            // and redraws the highlight inside its own chart update.
            UpdateSelectedBoxPlotHighlight(true);
        }

        private void UpdateSelectedBoxPlotHighlight(bool updateChart)
        {
            // Nothing happens until ConfigureBoxPlot has created the two highlight series.
            if (selectedBoxPlotHighlightSeries == null || selectedBoxPlotCenterLineSeries == null)
            {
                return;
            }
            // updateChart decides whether this method opens its own update batch. Callers that
            // already hold one pass false.
            if (updateChart && BoxPlotChart != null)
            {
                BoxPlotChart.BeginUpdate();
            }
            try
            {
                var point = BoxStatsGrid == null ? null : BoxStatsGrid.SelectedItem as BoxPlotPoint;
                // Without a selected row, or for a compound with no valid values, both highlight
                // series are cleared. The status text changes only when a row is actually
                // selected.
                if (point == null || !point.HasValues)
                {
                    selectedBoxPlotHighlightSeries.Points = new Arction.Wpf.Charting.SeriesPoint[0];
                    selectedBoxPlotCenterLineSeries.Points = new Arction.Wpf.Charting.SeriesPoint[0];
                    if (point != null)
                    {
                        StatusText.Text = "Box plot selected: " + point.CompoundName + " has no valid value.";
                    }
                    return;
                }

                var group = (double)point.Index;
                var halfWidth = 0.44;
                var min = point.Min;
                var max = point.Max;
                // A flat compound is widened by the larger of 5% of |max| and 1. For example, all
                // values 200 gives a delta of 10 and a range of 190 to 210.
                if (Math.Abs(max - min) < 1e-12)
                {
                    var delta = Math.Max(Math.Abs(max) * 0.05, 1.0);
                    min -= delta;
                    max += delta;
                }
                // The padding is 6% of the range, with a floor of 0.2% of |max| or 1e-12.
                // Continuing the example, a range of 20 gives 1.2, which beats 0.42, so the
                // rectangle spans 188.8 to 211.2.
                var valuePadding = Math.Max((max - min) * 0.06, Math.Max(Math.Abs(max) * 0.002, 1e-12));
                var lowValue = min - valuePadding;
                var highValue = max + valuePadding;
                // The highlight rectangle is Index ± 0.44, wider than the box's ± 0.32, so it
                // frames the box, whisker and jittered markers.
                selectedBoxPlotHighlightSeries.Points = new Arction.Wpf.Charting.SeriesPoint[]
                {
                    new Arction.Wpf.Charting.SeriesPoint(group - halfWidth, lowValue),
                    new Arction.Wpf.Charting.SeriesPoint(group + halfWidth, lowValue),
                    new Arction.Wpf.Charting.SeriesPoint(group + halfWidth, highValue),
                    new Arction.Wpf.Charting.SeriesPoint(group - halfWidth, highValue),
                    new Arction.Wpf.Charting.SeriesPoint(group - halfWidth, lowValue)
                };
                selectedBoxPlotCenterLineSeries.Points = new Arction.Wpf.Charting.SeriesPoint[]
                {
                    new Arction.Wpf.Charting.SeriesPoint(group, lowValue),
                    new Arction.Wpf.Charting.SeriesPoint(group, highValue)
                };
                // The median is shown in compact scientific form; for example, 1500 appears as
                // "1.5E+3".
                StatusText.Text = string.Format(
                    CultureInfo.InvariantCulture,
                    "Box plot selected: #{0} {1}, median={2:0.###E+0}, n={3}",
                    point.Index,
                    point.CompoundName,
                    point.Median,
                    point.Count);
            }
            finally
            {
                // The finally block closes the batch even on the early return for an empty
                // selection, so BeginUpdate and EndUpdate stay paired.
                if (updateChart && BoxPlotChart != null)
                {
                    BoxPlotChart.EndUpdate();
                }
            }
        }
    }
}
