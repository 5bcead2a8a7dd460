/*
 * Drives the statistics window's tab switching, clipboard export and report application, and keeps
 * the PCA scatter chart's axes, zero lines and marker sizes in step, plus small vector helpers.
 * Selecting a tab shows its copilot text, then either queues that tab's analysis on the dispatcher
 * at Background priority or refits the active tab's chart. Each queued run captures
 * statisticsGeneration and re-checks its conditions when it executes, so a stale or duplicate
 * request does nothing. Copy and report buttons read the cached report fields filled by the
 * analyses. FitToData records initialXSpan and initialYSpan, and every later axis range change
 * redraws the zero lines and rescales points and labels against that recorded area.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Arction.Wpf.Charting;
using Arction.Wpf.Charting.Annotations;
using Arction.Wpf.Charting.Axes;
using Arction.Wpf.Charting.SeriesXY;
using Arction.Wpf.Charting.Views.ViewXY;

namespace ComponentAnalysisEditor
{
    public partial class PcaScatterWindow
    {
        private void AnalysisTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged is a routed event that bubbles up from nested selectors such as
            // ScoresGrid, so only events raised by AnalysisTabs itself are handled here.
            if (initializingControls || !ReferenceEquals(e.Source, AnalysisTabs))
                return;

            if (IsLoaded)
                ShowSelectedAnalysisCopilotDescription();

            // The PCA run is posted at Background priority so the tab switch can render first;
            // every condition is checked again inside the callback because the window may close,
            // the data generation may change or another tab may be picked before it executes.
            if (IsLoaded && ReferenceEquals(AnalysisTabs.SelectedItem, PcaTab) && !pcaCalculated && !pcaRunInProgress)
            {
                // If statisticsGeneration no longer equals this captured value when the callback
                // runs, the queued PCA run is dropped.
                long generation = statisticsGeneration;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (statisticsClosed ||
                        generation != statisticsGeneration ||
                        !ReferenceEquals(AnalysisTabs.SelectedItem, PcaTab) ||
                        pcaCalculated ||
                        pcaRunInProgress)
                        return;

                    RunPcaAnalysis();
                }), DispatcherPriority.Background);
                // Returning here skips the refit at the end while an analysis is queued for this
                // tab.
                return;
            }
            else if (IsLoaded && ReferenceEquals(AnalysisTabs.SelectedItem, OplsTab) &&
                currentOplsReport == null && !oplsRunInProgress)
            {
                QueueSelectedTabAnalysis(
                    OplsTab,
                    () => !oplsRunInProgress && currentOplsReport == null,
                    RunOplsAnalysis);
                return;
            }
            else if (IsLoaded && ReferenceEquals(AnalysisTabs.SelectedItem, VolcanoTab) &&
                currentVolcanoReport == null && !volcanoRunInProgress)
            {
                QueueSelectedTabAnalysis(
                    VolcanoTab,
                    () => !volcanoRunInProgress && currentVolcanoReport == null,
                    RunVolcanoAnalysis);
                return;
            }
            else if (IsLoaded && ReferenceEquals(AnalysisTabs.SelectedItem, DendrogramTab) &&
                currentDendrogramHeatMap == null && !dendrogramRunInProgress)
            {
                QueueSelectedTabAnalysis(
                    DendrogramTab,
                    () => !dendrogramRunInProgress && currentDendrogramHeatMap == null,
                    RunDendrogramAnalysis);
                return;
            }

            // Reached when the window is not loaded yet, when the selected tab already has a
            // result or a run in progress, or for any other tab; in each case the existing chart
            // is refitted.
            FitActiveTabToData();
        }

        /// <summary>
        /// Maps the selected tab to a copilot intent key; a tab not listed here, such as the box
        /// plot tab, shows no message.
        /// </summary>
        private void ShowSelectedAnalysisCopilotDescription()
        {
            string intentKey = null;

            if (ReferenceEquals(AnalysisTabs.SelectedItem, PcaTab))
                intentKey = "stats_pca";
            else if (ReferenceEquals(AnalysisTabs.SelectedItem, OplsTab))
                intentKey = "stats_opls_da";
            else if (ReferenceEquals(AnalysisTabs.SelectedItem, VolcanoTab))
                intentKey = "stats_volcano";
            else if (ReferenceEquals(AnalysisTabs.SelectedItem, DendrogramTab))
                intentKey = "stats_dendrogram";

            if (!string.IsNullOrEmpty(intentKey))
                CopilotService.ShowMessage(intentKey, this);
        }

        /// <summary>
        /// Posts run at Background priority and evaluates canRun again when the callback executes,
        /// so a callback queued by an earlier selection does nothing if a result now exists or a
        /// run has started. It is also dropped if the window closed, the generation changed, the
        /// window is not loaded, or the user has moved to another tab.
        /// </summary>
        private void QueueSelectedTabAnalysis(TabItem tab, Func<bool> canRun, Action run)
        {
            long generation = statisticsGeneration;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (statisticsClosed ||
                    generation != statisticsGeneration ||
                    !IsLoaded ||
                    !ReferenceEquals(AnalysisTabs.SelectedItem, tab) ||
                    !canRun())
                    return;

                run();
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// Tab indexes are 0 box plot, 2 OPLS-DA, 3 volcano and 4 dendrogram; index 1, -1 and any
        /// other value fall through to the PCA fit. A null AnalysisTabs is treated as index 0.
        /// CopyButton_Click relies on the same index order.
        /// </summary>
        private void FitActiveTabToData()
        {
            switch (AnalysisTabs == null ? 0 : AnalysisTabs.SelectedIndex)
            {
                case 3:
                    FitVolcanoToData();
                    break;
                case 4:
                    FitDendrogramToData();
                    break;
                case 2:
                    FitOplsDaToData();
                    break;
                case 0:
                    FitBoxPlotToData();
                    break;
                default:
                    FitToData();
                    break;
            }
        }

        /// <summary>
        /// The checkbox drives PCA, OPLS-DA and volcano labels together; the box plot and
        /// dendrogram charts are not touched.
        /// </summary>
        private void LabelsCheck_Changed(object sender, System.Windows.RoutedEventArgs e)
        {
            bool visible = LabelsCheck.IsChecked == true;
            SetSampleLabelsVisible(visible);
            SetOplsDaLabelsVisible(visible);
            SetVolcanoLabelsVisible(visible);
            // Reapplies the current grid selection so the highlighted point's label follows the
            // new visibility; it passes false where ScoresGrid_SelectionChanged passes true.
            UpdateSelectedPoint(ScoresGrid.SelectedItem as PcaScorePoint, false);
        }

        /// <summary>
        /// Builds tab-separated text with a header row for the active tab and puts it on the
        /// clipboard. Doubles use G17 with the invariant culture, so values round-trip exactly and
        /// always use '.' as the decimal separator whatever the user's locale.
        /// </summary>
        private void CopyButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                var builder = new StringBuilder();
                int activeTabIndex = AnalysisTabs == null ? 0 : AnalysisTabs.SelectedIndex;

                // Index 2 is OPLS-DA: one row per score point with predictive, orthogonal and
                // fitted values.
                if (activeTabIndex == 2)
                {
                    if (currentOplsReport == null)
                    {
                        StatusText.Text = "No OPLS-DA result is available to copy.";
                        return;
                    }

                    builder.AppendLine("Sample\tGroup\tPredictive t[1]\tOrthogonal to[1]\tFitted Y");
                    foreach (var point in currentOplsReport.OplsScores)
                    {
                        builder.Append(point.SampleName);
                        builder.Append('\t');
                        builder.Append(point.GroupName);
                        builder.Append('\t');
                        builder.Append(point.PredictiveScore.ToString("G17", CultureInfo.InvariantCulture));
                        builder.Append('\t');
                        builder.Append(point.OrthogonalScore.ToString("G17", CultureInfo.InvariantCulture));
                        builder.Append('\t');
                        builder.Append(point.FittedY.ToString("G17", CultureInfo.InvariantCulture));
                        builder.AppendLine();
                    }

                    // The success status is set before the clipboard call; if SetText throws, the
                    // catch block overwrites it with the failure message.
                    StatusText.Text = "OPLS-DA scores copied to clipboard.";
                }
                else if (activeTabIndex == 3)
                {
                    // Index 3 is volcano: one row per compound with both group means, fold change,
                    // p-value, its -log10 and direction.
                    if (currentVolcanoReport == null)
                    {
                        StatusText.Text = "No Volcano result is available to copy.";
                        return;
                    }

                    builder.AppendLine("Compound\tGroup1\tGroup2\tGroup1 mean\tGroup2 mean\tlog2FC\tp\t-log10p\tDirection");
                    foreach (var point in currentVolcanoReport.VolcanoPoints)
                    {
                        builder.Append(point.CompoundName);
                        builder.Append('\t');
                        builder.Append(point.Group1Name);
                        builder.Append('\t');
                        builder.Append(point.Group2Name);
                        builder.Append('\t');
                        builder.Append(point.Group1Mean.ToString("G17", CultureInfo.InvariantCulture));
                        builder.Append('\t');
                        builder.Append(point.Group2Mean.ToString("G17", CultureInfo.InvariantCulture));
                        builder.Append('\t');
                        builder.Append(point.Log2FoldChange.ToString("G17", CultureInfo.InvariantCulture));
                        builder.Append('\t');
                        builder.Append(point.PValue.ToString("G17", CultureInfo.InvariantCulture));
                        builder.Append('\t');
                        builder.Append(point.NegLog10P.ToString("G17", CultureInfo.InvariantCulture));
                        builder.Append('\t');
                        builder.Append(point.Direction);
                        builder.AppendLine();
                    }

                    StatusText.Text = "Volcano table copied to clipboard.";
                }
                else if (activeTabIndex == 0)
                {
                    // Index 0 is the box plot: the count is written as an integer, followed by the
                    // five-number summary.
                    if (currentBoxPlotReport == null)
                    {
                        StatusText.Text = "No Box Plot result is available to copy.";
                        return;
                    }

                    builder.AppendLine("Compound\tN\tMinimum\tQ1\tMedian\tQ3\tMaximum");
                    foreach (var point in currentBoxPlotReport.BoxPlotPoints)
                    {
                        builder.Append(point.CompoundName);
                        builder.Append('\t');
                        builder.Append(point.Count.ToString(CultureInfo.InvariantCulture));
                        builder.Append('\t');
                        builder.Append(point.Min.ToString("G17", CultureInfo.InvariantCulture));
                        builder.Append('\t');
                        builder.Append(point.Q1.ToString("G17", CultureInfo.InvariantCulture));
                        builder.Append('\t');
                        builder.Append(point.Median.ToString("G17", CultureInfo.InvariantCulture));
                        builder.Append('\t');
                        builder.Append(point.Q3.ToString("G17", CultureInfo.InvariantCulture));
                        builder.Append('\t');
                        builder.Append(point.Max.ToString("G17", CultureInfo.InvariantCulture));
                        builder.AppendLine();
                    }

                    StatusText.Text = "Box Plot table copied to clipboard.";
                }
                else if (activeTabIndex == 4)
                {
                    // Index 4 writes four blocks one after another, sample leaves, sample merges,
                    // compound leaves and compound merges, each with its own title and header and
                    // separated by a blank line.
                    if (currentDendrogramReport == null)
                    {
                        StatusText.Text = "No Dendrogram result is available to copy.";
                        return;
                    }

                    builder.AppendLine("Sample leaves");
                    builder.AppendLine("Order\tNode\tName\tGroup");
                    foreach (var row in currentDendrogramReport.DendrogramLeaves)
                    {
                        builder.Append(row.Order.ToString(CultureInfo.InvariantCulture));
                        builder.Append('\t');
                        builder.Append(row.NodeId);
                        builder.Append('\t');
                        builder.Append(row.Name);
                        builder.Append('\t');
                        builder.Append(row.GroupName);
                        builder.AppendLine();
                    }

                    builder.AppendLine();
                    builder.AppendLine("Sample merges");
                    builder.AppendLine("Merge\tLeft node\tRight node\tDistance\tLeaf count");
                    foreach (var row in currentDendrogramReport.DendrogramMerges)
                    {
                        builder.Append(row.MergeId);
                        builder.Append('\t');
                        builder.Append(row.LeftNodeId);
                        builder.Append('\t');
                        builder.Append(row.RightNodeId);
                        builder.Append('\t');
                        builder.Append(row.Distance.ToString("G17", CultureInfo.InvariantCulture));
                        builder.Append('\t');
                        builder.Append(row.LeafCount.ToString(CultureInfo.InvariantCulture));
                        builder.AppendLine();
                    }

                    builder.AppendLine();
                    builder.AppendLine("Compound leaves");
                    builder.AppendLine("Order\tNode\tName\tGroup");
                    foreach (var row in currentDendrogramReport.DendrogramCompoundLeaves)
                    {
                        builder.Append(row.Order.ToString(CultureInfo.InvariantCulture));
                        builder.Append('\t');
                        builder.Append(row.NodeId);
                        builder.Append('\t');
                        builder.Append(row.Name);
                        builder.Append('\t');
                        builder.Append(row.GroupName);
                        builder.AppendLine();
                    }

                    builder.AppendLine();
                    builder.AppendLine("Compound merges");
                    builder.AppendLine("Merge\tLeft node\tRight node\tDistance\tLeaf count");
                    foreach (var row in currentDendrogramReport.DendrogramCompoundMerges)
                    {
                        builder.Append(row.MergeId);
                        builder.Append('\t');
                        builder.Append(row.LeftNodeId);
                        builder.Append('\t');
                        builder.Append(row.RightNodeId);
                        builder.Append('\t');
                        builder.Append(row.Distance.ToString("G17", CultureInfo.InvariantCulture));
                        builder.Append('\t');
                        builder.Append(row.LeafCount.ToString(CultureInfo.InvariantCulture));
                        builder.AppendLine();
                    }

                    StatusText.Text = "Dendrogram tables copied to clipboard.";
                }
                else
                {
                    // Index 1 and any unmatched index copy PCA scores; both an unfinished PCA and
                    // an empty score list count as no result.
                    if (!pcaCalculated || scorePoints.Count == 0)
                    {
                        StatusText.Text = "No PCA result is available to copy.";
                        return;
                    }

                    // The first header column uses scoreLabel rather than a fixed word, so it
                    // matches whatever the scores represent.
                    builder.AppendLine(scoreLabel + "\tGroup\tPC1\tPC2");
                    foreach (var point in scorePoints)
                    {
                        builder.Append(point.SampleName);
                        builder.Append('\t');
                        builder.Append(point.GroupName);
                        builder.Append('\t');
                        builder.Append(point.PC1.ToString("G17", CultureInfo.InvariantCulture));
                        builder.Append('\t');
                        builder.Append(point.PC2.ToString("G17", CultureInfo.InvariantCulture));
                        builder.AppendLine();
                    }

                    StatusText.Text = "Scores copied to clipboard.";
                }

                // A single SetText serves every branch; the early returns above leave the
                // clipboard unchanged when there is nothing to copy.
                System.Windows.Clipboard.SetText(builder.ToString());
            }
            catch (Exception ex)
            {
                StatusText.Text = "Copy failed: " + ex.Message;
            }
        }

        /// <summary>
        /// Awaits the OPLS-DA run and applies the report only when the run reports success; no
        /// cancellation token is used, so the run cannot be cancelled from here.
        /// </summary>
        private async void OplsReportButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            bool ran = await RunOplsAnalysisAsync(System.Threading.CancellationToken.None);
            if (ran)
                ApplyReport(currentOplsReport);
        }

        private async void VolcanoReportButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            bool ran = await RunVolcanoAnalysisAsync(System.Threading.CancellationToken.None);
            if (ran)
                ApplyReport(currentVolcanoReport);
        }

        /// <summary>
        /// The box plot is recomputed synchronously and applied without a success check;
        /// ApplyReport reports a null result itself.
        /// </summary>
        private void BoxReportButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            UpdateBoxPlotReport();
            ApplyReport(currentBoxPlotReport);
        }

        private async void DendrogramReportButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            bool ran = await RunDendrogramAnalysisAsync(System.Threading.CancellationToken.None);
            if (ran)
                ApplyReport(currentDendrogramReport);
        }

        /// <summary>
        /// Checks run in a fixed order: a changed source is reported first, then a missing report,
        /// then a missing writer. reportWriter returns an error text, so a null or whitespace
        /// message means success and anything else is shown as a failure.
        /// </summary>
        private void ApplyReport(StatisticsReportData report)
        {
            if (!IsStatisticsSourceCurrent())
            {
                StatusText.Text = "Summary changed. Reopen Stats before applying results.";
                return;
            }

            if (report == null)
            {
                StatusText.Text = "No valid result is available to apply.";
                return;
            }

            if (reportWriter == null)
            {
                StatusText.Text = "Report writer is not available.";
                return;
            }

            try
            {
                // ExecutedAt is overwritten here, so the written report carries the time it was
                // applied rather than the time it was created.
                report.ExecutedAt = DateTime.Now;
                string message = reportWriter(report);
                StatusText.Text = string.IsNullOrWhiteSpace(message)
                    ? report.SheetName + " report updated."
                    : "Apply to Report failed: " + message;
            }
            catch (Exception ex)
            {
                StatusText.Text = "Apply to Report failed: " + ex.Message;
            }
        }

        /// <summary>
        /// Fills the fields common to every analysis report; Source is always "Summary" and
        /// QuantMode comes from the window's quantMode field.
        /// </summary>
        private StatisticsReportData CreateStatisticsReport(
            StatisticsReportKind kind,
            string sheetName,
            string analysisTarget,
            string preprocess,
            string missingValues,
            int sampleCount,
            int compoundCount)
        {
            return new StatisticsReportData
            {
                Kind = kind,
                SheetName = sheetName,
                ExecutedAt = DateTime.Now,
                Source = "Summary",
                QuantMode = quantMode,
                AnalysisTarget = analysisTarget,
                PreprocessDescription = preprocess,
                MissingValueDescription = missingValues,
                SampleCount = sampleCount,
                CompoundCount = compoundCount
            };
        }

        /// <summary>
        /// Modes 0 to 3 select centering only, autoscaling, log10 then centering, or log10 then
        /// autoscaling; any other mode reads the same as mode 1. For example, mode 2 with label "
        /// compound " gives "Log10(x + 1), then mean centered by compound".
        /// </summary>
        private static string GetStatisticsPreprocessDescription(int mode, string variableLabel)
        {
            string label = string.IsNullOrWhiteSpace(variableLabel)
                ? "variable"
                : variableLabel.Trim();

            switch (mode)
            {
                case 0:
                    return "Mean centered by " + label;
                case 1:
                    return "Mean centered and autoscaled (z-score) by " + label;
                case 2:
                    return "Log10(x + 1), then mean centered by " + label;
                case 3:
                    return "Log10(x + 1), then mean centered and autoscaled (z-score) by " + label;
                default:
                    return "Mean centered and autoscaled (z-score) by " + label;
            }
        }

        /// <summary>
        /// Only mode 1 means mean replacement; every other mode, including unknown values, is
        /// described as zero filling. A blank label becomes "variable".
        /// </summary>
        private static string GetStatisticsMissingValueDescription(int mode, string variableLabel)
        {
            string label = string.IsNullOrWhiteSpace(variableLabel)
                ? "variable"
                : variableLabel.Trim();

            return mode == 1 ? "Replaced by " + label + " mean" : "Treated as 0";
        }

        /// <summary>
        /// Converts the mouse position to axis values and selects the closest score in the grid,
        /// which in turn raises ScoresGrid_SelectionChanged. There is no distance limit, so while
        /// the mouse is over the chart some point is always selected.
        /// </summary>
        private void PcaChart_MouseMove(object sender, MouseEventArgs e)
        {
            if (scorePoints.Count == 0 || xAxis == null || yAxis == null)
                return;

            try
            {
                System.Windows.Point position = e.GetPosition(PcaChart);
                double x, y;
                // If either pixel-to-value conversion fails, the current selection is left as it
                // is.
                if (!xAxis.CoordToValue((int)position.X, out x, false, true) ||
                    !yAxis.CoordToValue((float)position.Y, out y, true))
                    return;

                PcaScorePoint nearest = FindNearestPoint(x, y);
                if (nearest != null)
                {
                    ScoresGrid.SelectedItem = nearest;
                    UpdateStatus(nearest);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Distances are measured in fractions of the visible span, so an axis with a large numeric
        /// range does not dominate. For example, with spans 100 by 2, an offset of 10 and 0.5 gives
        /// 0.1² + 0.25² = 0.0725. The strict comparison keeps the first of equally close points,
        /// and the 1e-12 floor avoids dividing by a zero span.
        /// </summary>
        private PcaScorePoint FindNearestPoint(double xValue, double yValue)
        {
            double xSpan = Math.Max(Math.Abs(xAxis.Maximum - xAxis.Minimum), 1e-12);
            double ySpan = Math.Max(Math.Abs(yAxis.Maximum - yAxis.Minimum), 1e-12);
            PcaScorePoint nearest = null;
            double minimum = double.MaxValue;

            foreach (PcaScorePoint point in scorePoints)
            {
                double dx = (point.PC1 - xValue) / xSpan;
                double dy = (point.PC2 - yValue) / ySpan;
                double distance = dx * dx + dy * dy;
                if (distance < minimum)
                {
                    minimum = distance;
                    nearest = point;
                }
            }

            return nearest;
        }

        private void ScoresGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateSelectedPoint(ScoresGrid.SelectedItem as PcaScorePoint, true);
        }

        /// <summary>
        /// Fits both axes to the PCA scores with the origin always included, so the zero lines stay
        /// in view. For example, PC1 values in [2, 8] become [0, 8], get a 12% margin of 0.96 and
        /// end up at [-0.96, 8.96].
        /// </summary>
        private void FitToData()
        {
            if (scorePoints.Count == 0 || xAxis == null || yAxis == null)
                return;

            double minX = scorePoints.Min(p => p.PC1);
            double maxX = scorePoints.Max(p => p.PC1);
            double minY = scorePoints.Min(p => p.PC2);
            double maxY = scorePoints.Max(p => p.PC2);

            minX = Math.Min(minX, 0);
            maxX = Math.Max(maxX, 0);
            minY = Math.Min(minY, 0);
            maxY = Math.Max(maxY, 0);

            double xMargin = Math.Max((maxX - minX) * 0.12, 0.000001);
            double yMargin = Math.Max((maxY - minY) * 0.12, 0.000001);

            // Because the origin is included, a near-zero span only happens when every score on
            // that axis is 0; the margin then falls back to 1, giving [-1, 1].
            if (Math.Abs(maxX - minX) < 1e-12)
                xMargin = Math.Max(Math.Abs(maxX) * 0.20, 1.0);
            if (Math.Abs(maxY - minY) < 1e-12)
                yMargin = Math.Max(Math.Abs(maxY) * 0.20, 1.0);

            PcaChart.BeginUpdate();
            try
            {
                // These spans are the zoom-1 reference for UpdatePointAndLabelScale, so they must
                // be stored before the range is set and the sizes are recomputed.
                initialXSpan = Math.Max((maxX + xMargin) - (minX - xMargin), 1e-12);
                initialYSpan = Math.Max((maxY + yMargin) - (minY - yMargin), 1e-12);
                xAxis.SetRange(minX - xMargin, maxX + xMargin);
                yAxis.SetRange(minY - yMargin, maxY + yMargin);
                UpdatePointAndLabelScale();
            }
            finally
            {
                // EndUpdate runs in finally so the chart is never left suspended if setting the
                // range throws.
                PcaChart.EndUpdate();
            }
        }

        /// <summary>
        /// The lines are bound to xAxis and yAxis, so both axes must exist before this is called.
        /// </summary>
        private void CreateZeroAxes(ViewXY view)
        {
            zeroHorizontalLine = CreateZeroAxisLine(view, "Y=0");
            zeroVerticalLine = CreateZeroAxisLine(view, "X=0");
            UpdateZeroAxes();
        }

        /// <summary>
        /// A grey, 1-pixel line without markers, legend entry or cursor tracking, used only as a
        /// visual reference.
        /// </summary>
        private PointLineSeries CreateZeroAxisLine(ViewXY view, string title)
        {
            var line = new PointLineSeries(view, xAxis, yAxis)
            {
                ShowInLegendBox = false,
                LineVisible = true,
                PointsVisible = false,
                CursorTrackEnabled = false
            };
            line.Title.Text = title;
            line.LineStyle.Color = Color.FromRgb(150, 150, 150);
            line.LineStyle.Width = 1;
            view.PointLineSeries.Add(line);
            return line;
        }

        /// <summary>
        /// After any pan or zoom, the zero lines are stretched to the new visible range and markers
        /// and labels are resized.
        /// </summary>
        private void Axis_RangeChanged(object sender, RangeChangedEventArgs e)
        {
            UpdateZeroAxes();
            UpdatePointAndLabelScale();
        }

        /// <summary>
        /// Each zero line spans exactly the visible range of the other axis and is hidden when 0
        /// lies outside its own axis range. Non-finite axis limits leave the lines as they were.
        /// </summary>
        private void UpdateZeroAxes()
        {
            if (zeroHorizontalLine == null || zeroVerticalLine == null ||
                xAxis == null || yAxis == null)
            {
                return;
            }

            double xMin = xAxis.Minimum;
            double xMax = xAxis.Maximum;
            double yMin = yAxis.Minimum;
            double yMax = yAxis.Maximum;

            if (double.IsNaN(xMin) || double.IsNaN(xMax) ||
                double.IsNaN(yMin) || double.IsNaN(yMax) ||
                double.IsInfinity(xMin) || double.IsInfinity(xMax) ||
                double.IsInfinity(yMin) || double.IsInfinity(yMax))
            {
                return;
            }

            zeroHorizontalLine.Visible = yMin <= 0 && yMax >= 0;
            zeroHorizontalLine.Points = new[]
            {
                new SeriesPoint { X = xMin, Y = 0 },
                new SeriesPoint { X = xMax, Y = 0 }
            };

            zeroVerticalLine.Visible = xMin <= 0 && xMax >= 0;
            zeroVerticalLine.Points = new[]
            {
                new SeriesPoint { X = 0, Y = yMin },
                new SeriesPoint { X = 0, Y = yMax }
            };
        }

        /// <summary>
        /// logScale is the base-2 log of the linear zoom factor, the square root of initial area
        /// over current area. For example, zooming in twice on both axes gives area ratio 4, factor
        /// 2 and logScale 1; with a configured size 12 the step is 1.44, so points become 13.44,
        /// inside the bounds 7.8 to 24. The 1e-6 floor limits how negative logScale can get when
        /// zoomed far out.
        /// </summary>
        private void UpdatePointAndLabelScale()
        {
            if (xAxis == null || yAxis == null)
                return;

            double currentSpan = Math.Max(Math.Abs(xAxis.Maximum - xAxis.Minimum), 1e-12);
            double currentYSpan = Math.Max(Math.Abs(yAxis.Maximum - yAxis.Minimum), 1e-12);
            double initialArea = Math.Max(initialXSpan * initialYSpan, 1e-24);
            double currentArea = Math.Max(currentSpan * currentYSpan, 1e-24);
            double logScale = Math.Log(Math.Max(Math.Sqrt(initialArea / currentArea), 1e-6), 2.0);

            // This local shadows the field and applies the same 4 to 80 clamp as
            // GetConfiguredScatterPointSize.
            double configuredPointSize = Clamp(this.configuredPointSize, 4.0, 80.0);
            double pointGrowthStep = Math.Max(1.0, configuredPointSize * 0.12);
            double pointSize = Clamp(configuredPointSize + logScale * pointGrowthStep,
                Math.Max(4.0, configuredPointSize * 0.65),
                Math.Min(100.0, configuredPointSize * 2.0));
            double labelFontSize = Clamp(10.0 + logScale * 0.5, 9.0, 12.0);
            // Offsets use only positive logScale, so labels move further away when zoomed in but
            // never closer than the base offset when zoomed out; in the example above they become
            // 24 and -13 pixels.
            double labelOffsetX = Clamp(22.0 + Math.Max(0.0, logScale) * 2.0, 18.0, 34.0);
            double labelOffsetY = -Clamp(12.0 + Math.Max(0.0, logScale) * 1.0, 10.0, 20.0);

            foreach (PointLineSeries series in samplePointSeries)
            {
                series.PointStyle.Width = pointSize;
                series.PointStyle.Height = pointSize;
            }

            foreach (AnnotationXY label in sampleLabelAnnotations)
            {
                label.LocationRelativeOffset = new PointDoubleXY(labelOffsetX, labelOffsetY);
                label.TextStyle.Font = new WpfFont("Segoe UI", labelFontSize);
            }

            // The selected point's label sits 8 pixels further right and 4 higher than sample
            // labels, with a font 2 points larger, kept within 11 to 15.
            if (selectedPointLabel != null)
            {
                selectedPointLabel.LocationRelativeOffset = new PointDoubleXY(
                    labelOffsetX + 8.0,
                    labelOffsetY - 4.0);
                selectedPointLabel.TextStyle.Font = new WpfFont("Segoe UI Semibold",
                    Clamp(labelFontSize + 2.0, 11.0, 15.0));
            }
        }

        /// <summary>
        /// Returns min when the value is below it and max when above it, checking min first; the
        /// callers here always pass min not greater than max.
        /// </summary>
        private static double Clamp(double value, double min, double max)
        {
            if (value < min)
                return min;
            if (value > max)
                return max;
            return value;
        }

        private double GetConfiguredScatterPointSize()
        {
            return Clamp(configuredPointSize, 4.0, 80.0);
        }

        /// <summary>
        /// Widens a range in place. Non-finite limits become [-fallback, fallback]; a near-zero
        /// span gets a margin of max(20% of |maximum|, fallback), so [5, 5] with fallback 1 becomes
        /// [4, 6]; otherwise each side grows by span times marginRatio, at least 1e-6, so [0, 10]
        /// with ratio 0.1 becomes [-1, 11].
        /// </summary>
        private static void ExpandRange(ref double minimum, ref double maximum,
            double marginRatio, double fallbackHalfWidth)
        {
            if (double.IsNaN(minimum) || double.IsInfinity(minimum) ||
                double.IsNaN(maximum) || double.IsInfinity(maximum))
            {
                minimum = -fallbackHalfWidth;
                maximum = fallbackHalfWidth;
                return;
            }

            double span = maximum - minimum;
            if (Math.Abs(span) < 1e-12)
            {
                double margin = Math.Max(Math.Abs(maximum) * 0.2, fallbackHalfWidth);
                minimum -= margin;
                maximum += margin;
                return;
            }

            double expandedMargin = Math.Max(Math.Abs(span) * marginRatio, 1e-6);
            minimum -= expandedMargin;
            maximum += expandedMargin;
        }

        /// <summary>
        /// Scales the array in place to unit length, so [3, 4] becomes [0.6, 0.8]. It returns false
        /// and leaves the values untouched for null, empty, near-zero or non-finite norms.
        /// </summary>
        private static bool NormalizeVector(double[] values)
        {
            if (values == null || values.Length == 0)
                return false;

            double norm = Math.Sqrt(SumSquares(values));
            if (norm <= 1e-12 || double.IsNaN(norm) || double.IsInfinity(norm))
                return false;

            for (int i = 0; i < values.Length; i++)
                values[i] /= norm;

            return true;
        }

        /// <summary>
        /// Computes matrix times vector; the vector needs at least as many entries as the matrix
        /// has columns. Cancellation is checked once per row and throws OperationCanceledException,
        /// while the default token never cancels.
        /// </summary>
        private static double[] MultiplyMatrixVector(
            double[,] matrix, double[] vector,
            System.Threading.CancellationToken cancellation = default)
        {
            int rows = matrix.GetLength(0);
            int columns = matrix.GetLength(1);
            double[] result = new double[rows];
            for (int i = 0; i < rows; i++)
            {
                cancellation.ThrowIfCancellationRequested();
                double sum = 0;
                for (int j = 0; j < columns; j++)
                    sum += matrix[i, j] * vector[j];
                result[i] = sum;
            }
            return result;
        }

        /// <summary>
        /// Multiplies only over the shorter length, and a null array counts as empty, so the result
        /// is 0.
        /// </summary>
        private static double Dot(double[] left, double[] right)
        {
            int count = Math.Min(left == null ? 0 : left.Length, right == null ? 0 : right.Length);
            double result = 0;
            for (int i = 0; i < count; i++)
                result += left[i] * right[i];
            return result;
        }

        /// <summary>
        /// A null array yields 0.
        /// </summary>
        private static double SumSquares(double[] values)
        {
            double result = 0;
            if (values == null)
                return result;
            for (int i = 0; i < values.Length; i++)
                result += values[i] * values[i];
            return result;
        }

        /// <summary>
        /// Sums the squares of every cell of the matrix; a null matrix yields 0.
        /// </summary>
        private static double SumSquares(double[,] values)
        {
            double result = 0;
            if (values == null)
                return result;
            int rows = values.GetLength(0);
            int columns = values.GetLength(1);
            for (int i = 0; i < rows; i++)
                for (int j = 0; j < columns; j++)
                    result += values[i, j] * values[i, j];
            return result;
        }

        /// <summary>
        /// Pairs scores and groups by index, stops at the shorter of the two and matches group
        /// names case-insensitively. For example, scores [1, 3, 5] with groups [A, a, B] give 2 for
        /// "A". A group with no matches returns 0, which looks the same as a true mean of 0.
        /// </summary>
        private static double MeanScoreForGroup(double[] scores, List<string> groups, string groupName)
        {
            double sum = 0;
            int count = 0;
            for (int i = 0; i < scores.Length && i < groups.Count; i++)
            {
                if (string.Equals(groups[i], groupName, StringComparison.OrdinalIgnoreCase))
                {
                    sum += scores[i];
                    count++;
                }
            }
            return count > 0 ? sum / count : 0;
        }
    }
}
