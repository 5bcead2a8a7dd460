/*
 * Builds and refreshes the OPLS-DA, volcano and PCA charts of the window, and computes the volcano
 * statistics they show. OPLS-DA and volcano points get one text annotation each, kept in lists so
 * that the label checkbox and zoom changes can update them without rebuilding the chart. Volcano
 * points come from raw per-group values: a pseudo-counted log2 ratio of group means, a Welch
 * p-value, and an Up/Down/Other class from the two thresholds. PublishVolcano then binds the grid,
 * builds the report, draws the series, threshold lines and labels, and fits the axes. PCA results
 * are copied into shared fields and drawn later in one coalesced dispatcher callback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Arction.Wpf.Charting;
using Arction.Wpf.Charting.Axes;
using Arction.Wpf.Charting.Annotations;
using Arction.Wpf.Charting.SeriesXY;
using Arction.Wpf.Charting.Titles;
using Arction.Wpf.Charting.Views.ViewXY;

namespace ComponentAnalysisEditor
{
    public partial class PcaScatterWindow : Window
    {
        /// <summary>
        /// Appends one label per oplsDaPoints entry, placed at its (PredictiveScore,
        /// OrthogonalScore) and drawn at an offset from that point. Each label is also added to
        /// oplsLabelAnnotations so SetOplsDaLabelsVisible and UpdateOplsPointAndLabelScale can
        /// reach it later.
        /// </summary>
        private void CreateOplsDaLabels(ViewXY view)
        {
            if (view == null || oplsXAxis == null || oplsYAxis == null)
                return;

            // New labels copy the current checkbox state, so a rebuilt chart keeps the user's
            // choice; a null IsChecked counts as hidden.
            bool labelsVisible = LabelsCheck.IsChecked == true;

            foreach (OplsDaScorePoint point in oplsDaPoints)
            {
                AnnotationXY label = new AnnotationXY(view, oplsXAxis, oplsYAxis);
                label.Text = point.SampleName;
                label.Style = AnnotationStyle.Rectangle;
                label.Sizing = AnnotationXYSizing.Automatic;
                label.LocationCoordinateSystem = CoordinateSystem.RelativeCoordinatesToTarget;
                label.LocationRelativeOffset = new PointDoubleXY(12, -8);
                // Anchor (0, 0.5) pins the label's left edge, vertically centred, to the offset
                // location, so the text runs to the right of the point.
                label.Anchor = new PointDoubleXY(0, 0.5);
                label.AllowAnchorAdjust = false;
                label.AllowResize = false;
                label.AllowRotate = false;
                label.Behind = false;
                label.BorderVisible = false;
                label.ClipInsideGraph = true;
                label.KeepVisible = false;
                label.Visible = labelsVisible;
                label.LocationAxisValues = new PointDoubleXY(point.PredictiveScore, point.OrthogonalScore);
                label.Fill.Style = RectFillStyle.ColorOnly;
                label.Fill.GradientFill = GradientFill.Solid;
                // Alpha 0 makes the rectangle's fill invisible, so only the text shows.
                label.Fill.Color = Color.FromArgb(0, 255, 255, 255);
                label.Shadow.Visible = false;
                // Label text takes the same display colour as the sample's group, so each name
                // matches its points.
                label.TextStyle.Color = GetSampleGroupDisplayColor(point.GroupName);
                label.TextStyle.Font = new WpfFont("Segoe UI", 10);
                label.TextStyle.HorizAlign = AlignmentHorizontal.Left;
                label.TextStyle.Shadow.Style = TextShadowStyle.Off;
                view.Annotations.Add(label);
                oplsLabelAnnotations.Add(label);
            }
        }

        /// <summary>
        /// Changes visibility inside BeginUpdate/EndUpdate so the chart redraws once, not once per
        /// label. EndUpdate sits in finally so an exception cannot leave the chart stuck in update
        /// mode. Does nothing when there are no labels.
        /// </summary>
        private void SetOplsDaLabelsVisible(bool visible)
        {
            if (OplsChart == null || oplsLabelAnnotations.Count == 0)
                return;

            OplsChart.BeginUpdate();

            try
            {
                foreach (AnnotationXY label in oplsLabelAnnotations)
                {
                    label.Visible = visible;
                }
            }
            finally
            {
                OplsChart.EndUpdate();
            }
        }

        /// <summary>
        /// Fits both axes to the scores and always keeps the origin in range, because each minimum
        /// is capped at 0 and each maximum floored at 0. With X scores from 2 to 5, the X range
        /// starts as 0..5 before ExpandRange widens it. With no points, both axes fall back to
        /// -1..1.
        /// </summary>
        private void FitOplsDaToData()
        {
            if (oplsXAxis == null || oplsYAxis == null)
                return;

            if (oplsDaPoints.Count == 0)
            {
                oplsXAxis.SetRange(-1, 1);
                oplsYAxis.SetRange(-1, 1);
                return;
            }

            double minX = Math.Min(oplsDaPoints.Min(p => p.PredictiveScore), 0.0);
            double maxX = Math.Max(oplsDaPoints.Max(p => p.PredictiveScore), 0.0);
            double minY = Math.Min(oplsDaPoints.Min(p => p.OrthogonalScore), 0.0);
            double maxY = Math.Max(oplsDaPoints.Max(p => p.OrthogonalScore), 0.0);

            ExpandRange(ref minX, ref maxX, 0.16, 1.0);
            ExpandRange(ref minY, ref maxY, 0.16, 1.0);

            OplsChart.BeginUpdate();

            try
            {
                // These spans define zoom level 0 for UpdateOplsPointAndLabelScale. The 1e-12
                // floor keeps the later area ratio from dividing by zero.
                oplsInitialXSpan = Math.Max(maxX - minX, 1e-12);
                oplsInitialYSpan = Math.Max(maxY - minY, 1e-12);
                oplsXAxis.SetRange(minX, maxX);
                oplsYAxis.SetRange(minY, maxY);
                // The current range now equals the stored initial spans, so the area ratio is 1,
                // zoomLevel is 0, and points and labels return to their base sizes.
                UpdateOplsPointAndLabelScale();
            }
            finally
            {
                OplsChart.EndUpdate();
            }
        }

        /// <summary>
        /// Keeps point size and label placement in step with every zoom or pan of either OPLS axis.
        /// </summary>
        private void OplsAxis_RangeChanged(object sender, RangeChangedEventArgs e)
        {
            UpdateOplsPointAndLabelScale();
        }

        /// <summary>
        /// zoomLevel is log2 of the linear zoom factor, the square root of initial area over
        /// current area. With initial spans 10×10 and current 5×5, the ratio is 4, its root 2, so
        /// zoomLevel is 1. Zooming in gives positive values and zooming out negative ones.
        /// </summary>
        private void UpdateOplsPointAndLabelScale()
        {
            if (oplsXAxis == null || oplsYAxis == null)
                return;

            double currentXSpan = Math.Max(Math.Abs(oplsXAxis.Maximum - oplsXAxis.Minimum), 1e-12);
            double currentYSpan = Math.Max(Math.Abs(oplsYAxis.Maximum - oplsYAxis.Minimum), 1e-12);
            double initialArea = Math.Max(oplsInitialXSpan * oplsInitialYSpan, 1e-24);
            double currentArea = Math.Max(currentXSpan * currentYSpan, 1e-24);
            // The 1e-6 floor keeps the logarithm finite, so zoomLevel never drops below about
            // -19.9.
            double zoomLevel = Math.Log(Math.Max(Math.Sqrt(initialArea / currentArea), 1e-6), 2.0);

            double baseSize = Clamp(configuredPointSize, 4, 80);
            double dynamicStep = Math.Max(1.0, baseSize * 0.12);
            // Example with configuredPointSize 10: dynamicStep = max(1, 1.2) = 1.2, so zoomLevel 1
            // gives 11.2, inside the bounds [6.5, 20]. The bounds keep points between 0.65× and 2×
            // the base size, and never below 4 or above 100.
            double pointSize = Clamp(baseSize + zoomLevel * dynamicStep,
                                     Math.Max(4, baseSize * 0.65),
                                     Math.Min(100, baseSize * 2.0));
            // At zoomLevel 1: font 10.5, xOffset 14, yOffset -9. Zooming out shrinks the font to
            // at least 9 (from zoomLevel -2). The offsets use max(0, zoomLevel), so they stay at
            // 12 and -8 when zoomed out.
            double fontSize = Clamp(10 + zoomLevel * 0.5, 9, 12);
            double xOffset = Clamp(12 + Math.Max(0, zoomLevel) * 2.0, 10, 28);
            double yOffset = -Clamp(8 + Math.Max(0, zoomLevel), 7, 18);

            foreach (PointLineSeries series in oplsPointSeries)
            {
                series.PointStyle.Width = pointSize;
                series.PointStyle.Height = pointSize;
            }

            foreach (AnnotationXY label in oplsLabelAnnotations)
            {
                label.LocationRelativeOffset = new PointDoubleXY(xOffset, yOffset);
                label.TextStyle.Font = new WpfFont("Segoe UI", fontSize);
            }
        }

        /// <summary>
        /// Both combos share one group list. They default to the first and second groups, or both
        /// to the same group when only one exists; with no groups neither selection is set.
        /// </summary>
        private void ConfigureVolcanoControls()
        {
            List<string> groups = GetAvailableSampleGroups();
            VolcanoGroup1Combo.ItemsSource = groups;
            VolcanoGroup2Combo.ItemsSource = groups;
            if (groups.Count >= 1)
                VolcanoGroup1Combo.SelectedIndex = 0;
            if (groups.Count >= 2)
                VolcanoGroup2Combo.SelectedIndex = 1;
            else if (groups.Count == 1)
                VolcanoGroup2Combo.SelectedIndex = 0;
        }

        /// <summary>
        /// A null or whitespace message is replaced by a generic text, so the panel never shows
        /// empty.
        /// </summary>
        private void ShowVolcanoMessage(string message)
        {
            VolcanoMessageText.Text = string.IsNullOrWhiteSpace(message) ? "Volcano result is not available." : message;
            VolcanoMessagePanel.Visibility = Visibility.Visible;
        }

        private void HideVolcanoMessage()
        {
            VolcanoMessagePanel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Ignored while controls are being initialised. Otherwise any group change cancels pending
        /// statistics work and discards the report, which is now stale. A rerun is queued only when
        /// the window is loaded, the volcano tab is selected and no run is active. The condition
        /// passed along re-checks that no run has started and that no report has appeared
        /// meanwhile.
        /// </summary>
        private void VolcanoGroup_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (initializingControls)
                return;

            CancelStatisticsWork(null);
            currentVolcanoReport = null;
            VolcanoReportButton.IsEnabled = false;
            StatusText.Text = "Volcano conditions changed. Updating the plot...";
            if (IsLoaded && AnalysisTabs.SelectedItem == VolcanoTab && !volcanoRunInProgress)
                QueueSelectedTabAnalysis(VolcanoTab, () => !volcanoRunInProgress && currentVolcanoReport == null, RunVolcanoAnalysis);
        }

        /// <summary>
        /// Takes computed points and a request, then rebuilds everything volcano-related: grid,
        /// report, chart series, threshold lines and labels, and finally the axis range. With
        /// pThreshold 0.05, minusLogP is about 1.301, the height of the horizontal significance
        /// line.
        /// </summary>
        private void PublishVolcano(List<VolcanoPoint> points, StatisticsRequest request)
        {
            currentVolcanoReport = null;
            VolcanoReportButton.IsEnabled = false;
            string group1 = request.Group1;
            string group2 = request.Group2;
            List<int> group1Indices = request.Group1Indices;
            List<int> group2Indices = request.Group2Indices;
            double foldThreshold = request.FoldThreshold;
            double pThreshold = request.PThreshold;
            double minusLogP = -Math.Log10(pThreshold);
            volcanoPoints = points;
            VolcanoGrid.ItemsSource = volcanoPoints;

            // With nothing to plot, the chart is cleared and the message panel shown. The report
            // stays null and the report button stays disabled.
            if (volcanoPoints.Count == 0)
            {
                ClearChart(VolcanoChart, "Volcano plot", "log2 fold change", "-log10 p");
                ShowVolcanoMessage("No selected compound has valid values in both groups.");
                StatusText.Text = "Volcano: no selected compound has valid values in both groups.";
                return;
            }

            HideVolcanoMessage();
            // Always true here, since the empty case returned above.
            if (volcanoPoints.Count > 0)
            {
                // The sample count passed is the two groups' index counts added together; the
                // compound count is the number of plotted points.
                currentVolcanoReport = CreateStatisticsReport(StatisticsReportKind.Volcano, "Volcano", "Compounds",
                    "None (raw Summary values)", "Ignored within each group", group1Indices.Count + group2Indices.Count,
                    volcanoPoints.Count);
                currentVolcanoReport.Group1 = group1;
                currentVolcanoReport.Group2 = group2;
                currentVolcanoReport.FoldThreshold = foldThreshold;
                currentVolcanoReport.PValueThreshold = pThreshold;
                // ToList gives the report its own list, so later reassignments of volcanoPoints do
                // not change it.
                currentVolcanoReport.VolcanoPoints = volcanoPoints.ToList();
                // A report can only be written when a reportWriter exists, so the button is
                // enabled only then.
                VolcanoReportButton.IsEnabled = reportWriter != null;
            }
            VolcanoChart.BeginUpdate();

            try
            {
                ViewXY view = ConfigureBasicChart(VolcanoChart,
                                                  "Volcano plot: " + group2 + " / " + group1,
                                                  "log2 fold change",
                                                  "-log10 p");
                // These axis fields must be set before AddVolcanoSeries, CreateVolcanoLabels and
                // FitVolcanoToData run, because all three read them.
                volcanoXAxis = view.XAxes[0];
                volcanoYAxis = view.YAxes[0];
                // Old label annotations belonged to the previous view, so the list is emptied
                // before the new ones are added.
                volcanoLabelAnnotations.Clear();

                // The Direction strings filtered here must match the ones assigned in
                // BuildVolcanoPointsCore; a point with any other value would not be drawn.
                AddVolcanoSeries(view, "Up", Color.FromRgb(213, 68, 59), volcanoPoints.Where(p => p.Direction == "Up"));
                AddVolcanoSeries(view, "Down", Color.FromRgb(48, 113, 186), volcanoPoints.Where(p => p.Direction == "Down"));
                AddVolcanoSeries(view, "Other", Color.FromRgb(150, 150, 150), volcanoPoints.Where(p => p.Direction == "Other"));

                // yTop is the higher of the threshold line and the tallest point, so the vertical
                // threshold lines reach both.
                double maxNegLogP = volcanoPoints.Count == 0 ? 1.0 : volcanoPoints.Max(p => p.NegLog10P);
                double yTop = Math.Max(minusLogP, maxNegLogP);
                double minX = volcanoPoints.Count == 0 ? -Math.Max(foldThreshold, 1) : Math.Min(volcanoPoints.Min(p => p.Log2FoldChange), -foldThreshold);
                double maxX = volcanoPoints.Count == 0 ? Math.Max(foldThreshold, 1) : Math.Max(volcanoPoints.Max(p => p.Log2FoldChange), foldThreshold);

                // Semi-transparent grey guides: vertical lines at ±foldThreshold from 0 to yTop,
                // then a horizontal line at the p threshold spanning the data's X extent.
                AddLineSeries(view, volcanoXAxis, volcanoYAxis, Color.FromArgb(130, 120, 120, 120), 1, false,
                              new SeriesPoint(-foldThreshold, 0), new SeriesPoint(-foldThreshold, yTop));
                AddLineSeries(view, volcanoXAxis, volcanoYAxis, Color.FromArgb(130, 120, 120, 120), 1, false,
                              new SeriesPoint(foldThreshold, 0), new SeriesPoint(foldThreshold, yTop));
                AddLineSeries(view, volcanoXAxis, volcanoYAxis, Color.FromArgb(130, 120, 120, 120), 1, false,
                              new SeriesPoint(minX, minusLogP), new SeriesPoint(maxX, minusLogP));
                CreateVolcanoLabels(view);
            }
            finally
            {
                VolcanoChart.EndUpdate();
            }

            // Fitting happens after EndUpdate. FitVolcanoToData re-reads the thresholds from the
            // text boxes rather than from the request.
            FitVolcanoToData();
            StatusText.Text = "Volcano: " + group2 + " vs " + group1 + ", " + volcanoPoints.Count.ToString(CultureInfo.InvariantCulture) + " compounds.";
        }

        /// <summary>
        /// Synchronous entry point: captures a request for the two groups, overrides it with copies
        /// of the index lists and the given thresholds, and runs the core without cancellation.
        /// </summary>
        private List<VolcanoPoint> BuildVolcanoPoints(string group1,
                                                      string group2,
                                                      List<int> group1Indices,
                                                      List<int> group2Indices,
                                                      double foldThreshold,
                                                      double pThreshold)
        {
            var request = CaptureStatisticsRequest(group1, group2);
            request.Group1Indices = group1Indices.ToList();
            request.Group2Indices = group2Indices.ToList();
            request.FoldThreshold = foldThreshold;
            request.PThreshold = pThreshold;
            return BuildVolcanoPointsCore(request, CancellationToken.None);
        }

        /// <summary>
        /// Makes one point per selected compound that has at least one value in each group.
        /// Compounds missing from either group are skipped, so the result can be shorter than the
        /// selection or empty.
        /// </summary>
        private List<VolcanoPoint> BuildVolcanoPointsCore(StatisticsRequest request, CancellationToken cancellation)
        {
            string group1 = request.Group1;
            string group2 = request.Group2;
            List<int> group1Indices = request.Group1Indices;
            List<int> group2Indices = request.Group2Indices;
            double foldThreshold = request.FoldThreshold;
            double pThreshold = request.PThreshold;
            var result = new List<VolcanoPoint>();

            foreach (int compoundIndex in request.SelectedCompounds)
            {
                // Checked once per compound; cancelling throws OperationCanceledException out of
                // the whole build.
                cancellation.ThrowIfCancellationRequested();
                List<double> values1 = GetRawValues(compoundIndex, group1Indices);
                List<double> values2 = GetRawValues(compoundIndex, group2Indices);
                if (values1.Count == 0 || values2.Count == 0)
                    continue;

                double mean1 = values1.Average();
                double mean2 = values2.Average();
                double pseudoCount = CalculatePseudoCount(values1, values2);
                // log2 of (group2 mean + pseudoCount) over (group1 mean + pseudoCount), with
                // negative means clamped to 0. The 1e-300 floors prevent division by zero and log
                // of zero. Example with pseudoCount 0, mean1 4 and mean2 16: ln(4)/ln(2) = 2.
                double log2Fold = Math.Log(Math.Max((Math.Max(0, mean2) + pseudoCount) / Math.Max(Math.Max(0, mean1) + pseudoCount, 1e-300), 1e-300)) / Math.Log(2.0);
                double p = CalculateWelchPValue(values1, values2);
                // Flooring p keeps p = 0 at 300 rather than infinity.
                double negLogP = -Math.Log10(Math.Max(p, 1e-300));
                string direction = "Other";
                // Both limits are inclusive. Example with foldThreshold 1 and pThreshold 0.05: p
                // 0.01 and log2Fold -1.5 gives Down, while p 0.06 gives Other whatever the fold.
                if (p <= pThreshold && log2Fold >= foldThreshold)
                    direction = "Up";
                else if (p <= pThreshold && log2Fold <= -foldThreshold)
                    direction = "Down";

                result.Add(new VolcanoPoint
                {
                    CompoundName = rawCompoundNames[compoundIndex],
                    Group1Name = group1,
                    Group2Name = group2,
                    Group1Mean = mean1,
                    Group2Mean = mean2,
                    Log2FoldChange = log2Fold,
                    PValue = p,
                    NegLog10P = negLogP,
                    Direction = direction
                });
            }

            // Most significant first; equal p-values are ordered by larger absolute fold change.
            return result.OrderBy(p => p.PValue).ThenByDescending(p => Math.Abs(p.Log2FoldChange)).ToList();
        }

        /// <summary>
        /// Adds one marker-only series for one direction class. "Other" markers are drawn smaller
        /// (7 versus 9), so significant points stand out. Each SeriesPoint also carries its source
        /// VolcanoPoint.
        /// </summary>
        private void AddVolcanoSeries(ViewXY view, string title, Color color, IEnumerable<VolcanoPoint> points)
        {
            PointLineSeries series = new PointLineSeries(view, volcanoXAxis, volcanoYAxis);
            series.Title.Text = title;
            series.ShowInLegendBox = true;
            series.LineVisible = false;
            series.PointsVisible = true;
            series.PointsOptimization = PointsRenderOptimization.None;
            series.PointStyle.Shape = Shape.Circle;
            series.PointStyle.Width = title == "Other" ? 7 : 9;
            series.PointStyle.Height = title == "Other" ? 7 : 9;
            series.PointStyle.Color1 = color;
            series.PointStyle.Color2 = color;
            series.PointStyle.BorderColor = Colors.White;
            series.PointStyle.BorderWidth = 1;
            series.Points = points.Select(p => new SeriesPoint(p.Log2FoldChange, p.NegLog10P, p)).ToArray();
            view.PointLineSeries.Add(series);
        }

        /// <summary>
        /// Labels only Up and Down points, using darker tones of their series colours. Each label
        /// is tracked in volcanoLabelAnnotations for visibility toggling.
        /// </summary>
        private void CreateVolcanoLabels(ViewXY view)
        {
            if (view == null || volcanoXAxis == null || volcanoYAxis == null)
                return;

            bool labelsVisible = LabelsCheck.IsChecked == true;
            foreach (VolcanoPoint point in volcanoPoints.Where(p => p.Direction == "Up" || p.Direction == "Down"))
            {
                Color labelColor = point.Direction == "Up" ? Color.FromRgb(170, 45, 40) : Color.FromRgb(38, 86, 150);
                AnnotationXY label = new AnnotationXY(view, volcanoXAxis, volcanoYAxis);
                label.Text = point.CompoundName;
                label.Style = AnnotationStyle.Rectangle;
                label.Sizing = AnnotationXYSizing.Automatic;
                label.LocationCoordinateSystem = CoordinateSystem.RelativeCoordinatesToTarget;
                label.LocationRelativeOffset = new PointDoubleXY(10, -8);
                label.Anchor = new PointDoubleXY(0, 0.5);
                label.AllowAnchorAdjust = false;
                label.AllowResize = false;
                label.AllowRotate = false;
                label.Behind = false;
                label.BorderVisible = false;
                label.ClipInsideGraph = true;
                label.KeepVisible = false;
                label.Visible = labelsVisible;
                label.LocationAxisValues = new PointDoubleXY(point.Log2FoldChange, point.NegLog10P);
                label.Fill.Style = RectFillStyle.ColorOnly;
                label.Fill.GradientFill = GradientFill.Solid;
                label.Fill.Color = Color.FromArgb(0, 255, 255, 255);
                label.Shadow.Visible = false;
                label.TextStyle.Color = labelColor;
                label.TextStyle.Font = new WpfFont("Segoe UI", 10);
                label.TextStyle.HorizAlign = AlignmentHorizontal.Left;
                label.TextStyle.Shadow.Style = TextShadowStyle.Off;
                view.Annotations.Add(label);
                volcanoLabelAnnotations.Add(label);
            }
        }

        /// <summary>
        /// Same batched visibility pattern as the OPLS labels: one redraw, and EndUpdate is
        /// guaranteed by finally.
        /// </summary>
        private void SetVolcanoLabelsVisible(bool visible)
        {
            if (VolcanoChart == null || volcanoLabelAnnotations.Count == 0)
                return;

            VolcanoChart.BeginUpdate();
            try
            {
                foreach (AnnotationXY label in volcanoLabelAnnotations)
                    label.Visible = visible;
            }
            finally
            {
                VolcanoChart.EndUpdate();
            }
        }

        /// <summary>
        /// Reads the thresholds again from the text boxes, defaulting to 1.0 and 0.05. The fold
        /// threshold is made positive and the p threshold clamped to [1e-300, 1] so its log is
        /// finite. The range always includes the threshold lines. Example: folds from -3 to 2 with
        /// threshold 1 give a span of 5 and an xPad of 0.6, so X becomes -3.6..2.6; Y always starts
        /// at 0.
        /// </summary>
        private void FitVolcanoToData()
        {
            if (volcanoXAxis == null || volcanoYAxis == null)
                return;

            double foldThreshold = Math.Abs(ParseTextBoxDouble(VolcanoFoldBox.Text, 1.0));
            double pThreshold = Clamp(ParseTextBoxDouble(VolcanoPBox.Text, 0.05), 1e-300, 1.0);
            double minusLogP = -Math.Log10(pThreshold);
            double minX = volcanoPoints.Count == 0 ? -Math.Max(foldThreshold, 1) : Math.Min(volcanoPoints.Min(p => p.Log2FoldChange), -foldThreshold);
            double maxX = volcanoPoints.Count == 0 ? Math.Max(foldThreshold, 1) : Math.Max(volcanoPoints.Max(p => p.Log2FoldChange), foldThreshold);
            double maxY = volcanoPoints.Count == 0 ? Math.Max(minusLogP, 1) : Math.Max(volcanoPoints.Max(p => p.NegLog10P), minusLogP);
            double xPad = Math.Max((maxX - minX) * 0.12, 0.5);
            double yPad = Math.Max(maxY * 0.12, 0.5);
            volcanoXAxis.SetRange(minX - xPad, maxX + xPad);
            volcanoYAxis.SetRange(0, maxY + yPad);
        }

        /// <summary>
        /// Copies the scores into the shared scorePoints list and stores both variances for the
        /// axis titles, then queues the chart render. Setting ItemsSource to null first makes the
        /// grid rebind, because the list instance itself does not change.
        /// </summary>
        private void PublishPca(PcaExecutionResult execution)
        {
            scorePoints.Clear();
            scorePoints.AddRange(execution.Scores);
            pc1Variance = execution.Pc1Variance;
            pc2Variance = execution.Pc2Variance;
            ScoresGrid.ItemsSource = null;
            ScoresGrid.ItemsSource = scorePoints;
            pcaCalculated = true;
            QueuePcaChartRender();

            SummaryText.Text = string.Format(CultureInfo.InvariantCulture,
                "PCA | {0} {1} | {2} compounds | {3}",
                scorePoints.Count,
                scoreLabelPlural,
                execution.UsedCompoundCount,
                execution.PreprocessDescription ?? preprocessDescription);
            string baseStatus = string.Format(CultureInfo.InvariantCulture,
                "PCA completed: {0} scores, {1} selected compounds.",
                scorePoints.Count,
                execution.UsedCompoundCount);
            // Any report warning is appended to the status line rather than replacing it.
            StatusText.Text = string.IsNullOrWhiteSpace(execution.ReportWarning) ? baseStatus : baseStatus + " " + execution.ReportWarning;
        }

        /// <summary>
        /// Many calls collapse into one dispatcher callback at Loaded priority. The flag is cleared
        /// when the callback starts, so a later publish can queue again. Rendering is skipped once
        /// statisticsClosed is set.
        /// </summary>
        private void QueuePcaChartRender()
        {
            if (pcaRenderQueued) return;
            pcaRenderQueued = true;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                pcaRenderQueued = false;
                if (statisticsClosed) return;
                PcaChart.BeginUpdate();
                try
                {
                    var view = ConfigureBasicChart(PcaChart, "PCA score plot (" + scoreLabelPlural + ")",
                        "PC1 (" + FormatPercent(pc1Variance) + ")", "PC2 (" + FormatPercent(pc2Variance) + ")");
                    xAxis = view.XAxes[0];
                    yAxis = view.YAxes[0];
                    // Removing the handlers before adding them ensures each is attached once, even
                    // if the same axis objects come back.
                    xAxis.RangeChanged -= Axis_RangeChanged;
                    yAxis.RangeChanged -= Axis_RangeChanged;
                    xAxis.RangeChanged += Axis_RangeChanged;
                    yAxis.RangeChanged += Axis_RangeChanged;
                    samplePointSeries.Clear();
                    sampleLabelAnnotations.Clear();
                    CreateZeroAxes(view);
                    // Samples with a blank GroupName are gathered under "All". Each group gets its
                    // own series, coloured by group and index with the configured opacity.
                    var groups = scorePoints.GroupBy(p => string.IsNullOrWhiteSpace(p.GroupName) ? "All" : p.GroupName).ToList();
                    for (int i = 0; i < groups.Count; i++)
                    {
                        var series = new PointLineSeries(view, xAxis, yAxis)
                        {
                            ShowInLegendBox = true,
                            LineVisible = false,
                            PointsVisible = true,
                            PointsOptimization = PointsRenderOptimization.None
                        };
                        Color color = ApplyPointOpacity(GetGroupColor(groups[i], i));
                        series.Title.Text = groups[i].Key;
                        series.PointStyle.Shape = Shape.Ellipse;
                        series.PointStyle.Width = GetConfiguredScatterPointSize();
                        series.PointStyle.Height = GetConfiguredScatterPointSize();
                        series.PointStyle.Color1 = color;
                        series.PointStyle.Color2 = color;
                        series.PointStyle.BorderColor = Colors.White;
                        series.PointStyle.BorderWidth = 1;
                        series.Points = groups[i].Select(p => new SeriesPoint(p.PC1, p.PC2, p)).ToArray();
                        view.PointLineSeries.Add(series);
                        samplePointSeries.Add(series);
                    }
                    CreateSampleLabels(view);
                    CreateSelectedPointLabel(view);
                }
                finally
                {
                    PcaChart.EndUpdate();
                }
                // Axes are fitted after EndUpdate, once all series and labels exist.
                FitToData();
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Fire-and-forget wrappers for event and queue callers. They run the async analyses
        /// without a cancellation token, and any exception escapes on the dispatcher's
        /// synchronization context.
        /// </summary>
        private async void RunPcaAnalysis()
        {
            await RunPcaAnalysisAsync(CancellationToken.None);
        }

        private async void RunOplsAnalysis()
        {
            await RunOplsAnalysisAsync(CancellationToken.None);
        }

        private async void RunVolcanoAnalysis()
        {
            await RunVolcanoAnalysisAsync(CancellationToken.None);
        }

        private async void RunDendrogramAnalysis()
        {
            await RunDendrogramAnalysisAsync(CancellationToken.None);
        }

        /// <summary>
        /// UpdateLayout forces a layout pass immediately, so the newly selected tab's content is
        /// measured and arranged before the caller continues.
        /// </summary>
        private void SelectAnalysisTab(TabItem tab)
        {
            AnalysisTabs.SelectedItem = tab;
            AnalysisTabs.UpdateLayout();
        }
    }
}
