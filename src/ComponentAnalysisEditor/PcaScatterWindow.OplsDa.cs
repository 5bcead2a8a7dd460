/*
 * Builds and draws two kinds of score plots: first-principal-component scores found by power
 * iteration, and a two-group OPLS-DA model with one predictive and one orthogonal component. For
 * OPLS-DA, the group selection handler cancels running work, drops the old report and queues a new
 * run. The build step gathers the selected samples and compounds into a scaled matrix with ±1
 * class labels. The core calculation returns scores, R2X and R2Y, and the publish step stores the
 * report and draws one point series per group. On the PCA chart, per-sample labels, a single
 * reusable selected-point label and the status text are kept in step with the checkbox and the
 * current selection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Arction.Wpf.Charting;
using Arction.Wpf.Charting.Annotations;
using Arction.Wpf.Charting.Axes;
using Arction.Wpf.Charting.SeriesXY;
using Arction.Wpf.Charting.Views.ViewXY;

namespace ComponentAnalysisEditor
{
    public partial class PcaScatterWindow : Window
    {
        /// <summary>
        /// Returns the scores on the first principal component of the matrix, which is used as
        /// given with no centring here. It runs power iteration on XᵀX: each pass computes u = Xv,
        /// then next = Xᵀu, then normalises. The result is Xv for the final unit vector v. If the
        /// matrix is empty, all zero, or normalisation fails, it returns an all-zero array of
        /// length n.
        /// </summary>
        private static double[] CalculateFirstPrincipalComponentScores(double[,] matrix, CancellationToken cancellation = default(CancellationToken))
        {
            int n = matrix == null ? 0 : matrix.GetLength(0);
            int p = matrix == null ? 0 : matrix.GetLength(1);
            double[] scores = new double[n];
            if (n == 0 || p == 0 || SumSquares(matrix) <= 1.0e-12)
            {
                return scores;
            }

            // Power iteration starts from the unit vector of the column with the largest sum of
            // squares. For example, with column sums of squares [4, 9, 1], v starts as [0, 1, 0].
            // A ties keeps the first column because the comparison is strict.
            double[] v = new double[p];
            int bestVar = 0;
            double bestSum = 0;
            for (int j = 0; j < p; j++)
            {
                cancellation.ThrowIfCancellationRequested();
                double sum = 0;
                for (int i = 0; i < n; i++)
                {
                    sum += matrix[i, j] * matrix[i, j];
                }
                if (sum > bestSum)
                {
                    bestSum = sum;
                    bestVar = j;
                }
            }
            // This second check catches matrices whose total passes the threshold but where no
            // single column does.
            if (bestSum <= 1.0e-12)
            {
                return scores;
            }

            v[bestVar] = 1;
            // There are at most 100 passes. The loop stops early once the squared change between
            // successive unit vectors drops below 1e-20; otherwise the last iterate is used.
            for (int iteration = 0; iteration < 100; iteration++)
            {
                cancellation.ThrowIfCancellationRequested();
                double[] u = MultiplyMatrixVector(matrix, v, cancellation);
                double[] next = new double[p];
                for (int j = 0; j < p; j++)
                {
                    cancellation.ThrowIfCancellationRequested();
                    double sum = 0;
                    for (int i = 0; i < n; i++)
                    {
                        sum += matrix[i, j] * u[i];
                    }
                    next[j] = sum;
                }
                // A direction that cannot be normalised, for example when Xᵀu is the zero vector,
                // gives up and returns the zero scores rather than a partial result.
                if (!NormalizeVector(next))
                {
                    return scores;
                }
                double delta = 0;
                for (int j = 0; j < p; j++)
                {
                    double d = next[j] - v[j];
                    delta += d * d;
                }
                v = next;
                if (delta < 1.0e-20)
                {
                    break;
                }
            }

            return MultiplyMatrixVector(matrix, v, cancellation);
        }

        /// <summary>
        /// Eigenvector signs are arbitrary, so this flips the whole array in place so that the
        /// entry with the largest magnitude is positive. For example, [0.5, -2, 1] becomes [-0.5,
        /// 2, -1]. The first index wins a tie. An all-zero array keeps index 0 with value 0 and is
        /// left unchanged.
        /// </summary>
        private static void StabilizeScoreSign(double[] scores)
        {
            if (scores == null || scores.Length == 0)
            {
                return;
            }
            int index = 0;
            double best = 0;
            for (int i = 0; i < scores.Length; i++)
            {
                double abs = Math.Abs(scores[i]);
                if (abs > best)
                {
                    best = abs;
                    index = i;
                }
            }
            if (scores[index] < 0)
            {
                for (int i = 0; i < scores.Length; i++)
                {
                    scores[i] = -scores[i];
                }
            }
        }

        /// <summary>
        /// Adds one text annotation per entry in scorePoints, targeted at the point's (PC1, PC2)
        /// axis values and offset by a fixed relative amount. Each annotation is also kept in
        /// sampleLabelAnnotations so that SetSampleLabelsVisible can toggle them all later. Nothing
        /// is added until both axes exist.
        /// </summary>
        private void CreateSampleLabels(ViewXY view)
        {
            if (view == null || xAxis == null || yAxis == null)
            {
                return;
            }
            bool visible = LabelsCheck.IsChecked == true;
            foreach (PcaScorePoint point in scorePoints)
            {
                // Labels start visible only when the labels checkbox is checked. The fill is fully
                // transparent and the arrow ends are off, so only the text and a thin leader line
                // show.
                AnnotationXY annotation = new AnnotationXY(view, xAxis, yAxis)
                {
                    Text = point.SampleName,
                    Style = AnnotationStyle.Text,
                    Sizing = AnnotationXYSizing.Automatic,
                    LocationCoordinateSystem = CoordinateSystem.RelativeCoordinatesToTarget,
                    TargetCoordinateSystem = AnnotationTargetCoordinates.AxisValues,
                    LocationRelativeOffset = new PointDoubleXY(22, -12),
                    Anchor = new PointDoubleXY(0.35, 0.5),
                    AllowAnchorAdjust = false,
                    AllowResize = false,
                    AllowRotate = false,
                    AllowTargetMove = false,
                    Behind = false,
                    BorderVisible = false,
                    ClipInsideGraph = true,
                    KeepVisible = false,
                    Visible = visible
                };
                annotation.LocationAxisValues = new PointDoubleXY(point.PC1, point.PC2);
                annotation.TargetAxisValues = new PointDoubleXY(point.PC1, point.PC2);
                annotation.Fill.Style = RectFillStyle.ColorOnly;
                annotation.Fill.GradientFill = GradientFill.Solid;
                annotation.Fill.Color = Color.FromArgb(0, 255, 255, 255);
                annotation.Shadow.Visible = false;
                annotation.ArrowStyleBegin = ArrowStyle.None;
                annotation.ArrowStyleEnd = ArrowStyle.None;
                annotation.ArrowLineStyle.Color = Color.FromArgb(120, 90, 90, 90);
                annotation.ArrowLineStyle.Width = 1;
                annotation.TextStyle.Color = Colors.Black;
                annotation.TextStyle.Font = new WpfFont("Segoe UI", 10);
                annotation.TextStyle.HorizAlign = AlignmentHorizontal.Left;
                annotation.TextStyle.Shadow.Style = TextShadowStyle.Off;
                view.Annotations.Add(annotation);
                sampleLabelAnnotations.Add(annotation);
            }
        }

        /// <summary>
        /// Creates the single annotation used to mark the current selection. It is hidden and blank
        /// at first, and UpdateSelectedPoint moves and reuses it. It uses a larger semibold font
        /// and a heavier leader line than the per-sample labels so that it stands out.
        /// </summary>
        private void CreateSelectedPointLabel(ViewXY view)
        {
            if (view == null || xAxis == null || yAxis == null)
            {
                return;
            }
            selectedPointLabel = new AnnotationXY(view, xAxis, yAxis)
            {
                Text = "",
                Style = AnnotationStyle.Text,
                Sizing = AnnotationXYSizing.Automatic,
                LocationCoordinateSystem = CoordinateSystem.RelativeCoordinatesToTarget,
                TargetCoordinateSystem = AnnotationTargetCoordinates.AxisValues,
                LocationRelativeOffset = new PointDoubleXY(30, -16),
                Anchor = new PointDoubleXY(0.25, 0.5),
                AllowAnchorAdjust = false,
                AllowResize = false,
                AllowRotate = false,
                AllowTargetMove = false,
                Behind = false,
                BorderVisible = false,
                ClipInsideGraph = true,
                KeepVisible = false,
                Visible = false
            };

            selectedPointLabel.Fill.Style = RectFillStyle.ColorOnly;
            selectedPointLabel.Fill.GradientFill = GradientFill.Solid;
            selectedPointLabel.Fill.Color = Color.FromArgb(0, 255, 255, 255);
            selectedPointLabel.Shadow.Visible = false;
            selectedPointLabel.ArrowStyleBegin = ArrowStyle.None;
            selectedPointLabel.ArrowStyleEnd = ArrowStyle.None;
            selectedPointLabel.ArrowLineStyle.Color = Color.FromArgb(180, 40, 40, 40);
            selectedPointLabel.ArrowLineStyle.Width = 2;
            selectedPointLabel.TextStyle.Color = Colors.Black;
            selectedPointLabel.TextStyle.Font = new WpfFont("Segoe UI Semibold", 12);
            selectedPointLabel.TextStyle.HorizAlign = AlignmentHorizontal.Left;
            selectedPointLabel.TextStyle.Shadow.Style = TextShadowStyle.Off;
            view.Annotations.Add(selectedPointLabel);
        }

        /// <summary>
        /// Shows the selected-point label at the chosen sample, or hides it. The status text is
        /// refreshed in every case, even before the label exists.
        /// </summary>
        private void UpdateSelectedPoint(PcaScorePoint point, bool scrollIntoView)
        {
            if (selectedPointLabel == null)
            {
                UpdateStatus(point);
                return;
            }
            // Label changes are batched between BeginUpdate and EndUpdate. The finally block makes
            // sure EndUpdate runs even if setting a property throws, so the chart is never left
            // suspended.
            PcaChart.BeginUpdate();
            try
            {
                if (point == null)
                {
                    selectedPointLabel.Visible = false;
                }
                else if (LabelsCheck.IsChecked == true)
                {
                    selectedPointLabel.Visible = false;
                }
                else
                {
                    selectedPointLabel.Text = point.SampleName;
                    selectedPointLabel.LocationAxisValues = new PointDoubleXY(point.PC1, point.PC2);
                    selectedPointLabel.TargetAxisValues = new PointDoubleXY(point.PC1, point.PC2);
                    selectedPointLabel.Visible = true;
                }
            }
            finally
            {
                PcaChart.EndUpdate();
            }
            // The grid only scrolls when the caller asks and a point exists, so clearing the
            // selection leaves the grid position alone.
            if (scrollIntoView && point != null)
            {
                ScoresGrid.ScrollIntoView(point);
            }
            UpdateStatus(point);
        }

        /// <summary>
        /// Toggles every stored per-sample annotation in one batched chart update. If no labels
        /// have been created, it does nothing.
        /// </summary>
        private void SetSampleLabelsVisible(bool visible)
        {
            PcaChart.BeginUpdate();
            try
            {
                foreach (AnnotationXY annotation in sampleLabelAnnotations)
                {
                    annotation.Visible = visible;
                }
            }
            finally
            {
                PcaChart.EndUpdate();
            }
        }

        /// <summary>
        /// With no point, the status shows usage hints. Otherwise it shows name, group and both
        /// scores to four decimals, using invariant-culture formatting so the decimal separator
        /// does not depend on the user's locale.
        /// </summary>
        private void UpdateStatus(PcaScorePoint point)
        {
            if (point == null)
            {
                StatusText.Text = "Double-click or Fit to reset view. Mouse wheel zooms; drag pans/zooms according to LightningChart interaction.";
            }
            else
            {
                StatusText.Text = string.Format(CultureInfo.InvariantCulture, "{0} | {1} | PC1={2:0.0000}, PC2={3:0.0000}", point.SampleName, point.GroupName, point.PC1, point.PC2);
            }
        }

        /// <summary>
        /// Both combo boxes share the same group list. The defaults are the first and second
        /// groups. With only one group, both combos select that same group.
        /// </summary>
        private void ConfigureOplsDaControls()
        {
            var groups = GetAvailableSampleGroups();
            OplsGroup1Combo.ItemsSource = groups;
            OplsGroup2Combo.ItemsSource = groups;
            if (groups.Count >= 1)
            {
                OplsGroup1Combo.SelectedIndex = 0;
            }
            if (groups.Count >= 2)
            {
                OplsGroup2Combo.SelectedIndex = 1;
            }
            else if (groups.Count == 1)
            {
                OplsGroup2Combo.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// A blank or whitespace message is replaced with a generic "not available" text before the
        /// panel is shown.
        /// </summary>
        private void ShowOplsMessage(string message)
        {
            OplsMessageText.Text = string.IsNullOrWhiteSpace(message) ? "OPLS-DA result is not available." : message;
            OplsMessagePanel.Visibility = Visibility.Visible;
        }

        private void HideOplsMessage()
        {
            OplsMessagePanel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Ignored while the controls are being set up. Otherwise any running statistics work is
        /// cancelled and the stale report is cleared, with its button disabled, before a new run is
        /// considered.
        /// </summary>
        private void OplsGroup_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (initializingControls)
            {
                return;
            }
            CancelStatisticsWork(null);
            currentOplsReport = null;
            OplsReportButton.IsEnabled = false;
            StatusText.Text = "OPLS-DA conditions changed. Updating the plot...";
            // A new run is queued only when the window is loaded, the OPLS tab is showing and no
            // run is in progress. The predicate passed along repeats the in-progress and no-report
            // checks, so the queued run is skipped if another run has already produced a report.
            if (IsLoaded && AnalysisTabs.SelectedItem == OplsTab && !oplsRunInProgress)
            {
                QueueSelectedTabAnalysis(OplsTab, () => !oplsRunInProgress && currentOplsReport == null, RunOplsAnalysis);
            }
        }

        /// <summary>
        /// Stores the new scores and report, then redraws the OPLS chart. The report is cleared and
        /// its button disabled first, so a failure partway through does not leave the old report
        /// attached to the new scores.
        /// </summary>
        private void PublishOplsDa(OplsDaResult result, string group1, string group2)
        {
            currentOplsReport = null;
            OplsReportButton.IsEnabled = false;
            oplsDaPoints = result.Scores;
            OplsScoresGrid.ItemsSource = oplsDaPoints;
            currentOplsReport = CreateStatisticsReport(
                StatisticsReportKind.OplsDa,
                "OPLS-DA",
                "Samples",
                GetStatisticsPreprocessDescription(preprocessMode, "compound"),
                GetStatisticsMissingValueDescription(missingValueMode, "compound"),
                result.Scores.Count,
                result.VariableCount);
            currentOplsReport.Group1 = group1;
            currentOplsReport.Group2 = group2;
            currentOplsReport.R2X = result.R2X;
            currentOplsReport.R2Y = result.R2Y;
            currentOplsReport.VariableCount = result.VariableCount;
            currentOplsReport.OplsScores = result.Scores.ToList();
            // The report button is enabled only when a report writer is available.
            OplsReportButton.IsEnabled = reportWriter != null;
            HideOplsMessage();

            OplsChart.BeginUpdate();
            try
            {
                var view = ConfigureBasicChart(
                    OplsChart,
                    "OPLS-DA score plot: " + group2 + " / " + group1,
                    "Predictive score t[1]",
                    "Orthogonal score to[1]");
                oplsXAxis = view.XAxes[0];
                oplsYAxis = view.YAxes[0];
                // The handlers are removed before being added, so republishing with the same axis
                // objects does not subscribe OplsAxis_RangeChanged twice.
                oplsXAxis.RangeChanged -= OplsAxis_RangeChanged;
                oplsYAxis.RangeChanged -= OplsAxis_RangeChanged;
                oplsXAxis.RangeChanged += OplsAxis_RangeChanged;
                oplsYAxis.RangeChanged += OplsAxis_RangeChanged;
                oplsPointSeries.Clear();
                oplsLabelAnnotations.Clear();

                // Draws one series per group, in the order each group first appears in the scores.
                // Group 1 samples come first, so group 1 is drawn first.
                foreach (IGrouping<string, OplsDaScorePoint> group in oplsDaPoints.GroupBy(p => p.GroupName))
                {
                    Color color = GetSampleGroupDisplayColor(group.Key);
                    AddOplsDaSeries(view, group.Key, color, group);
                }
                CreateOplsDaLabels(view);
            }
            finally
            {
                OplsChart.EndUpdate();
            }
            // Fitting runs after EndUpdate so that it works on the finished series.
            FitOplsDaToData();
            StatusText.Text = string.Format(CultureInfo.InvariantCulture,
                "OPLS-DA: {0} vs {1}, n={2}, variables={3}, R2Y={4:0.000}",
                group2,
                group1,
                oplsDaPoints.Count,
                result.VariableCount,
                result.R2Y);
        }

        /// <summary>
        /// Convenience overload that captures the request for the two named groups and runs the
        /// build without cancellation.
        /// </summary>
        private bool TryBuildOplsDaResult(string group1, string group2, out OplsDaResult result, out string error)
        {
            return TryBuildOplsDaResultCore(CaptureStatisticsRequest(group1, group2), CancellationToken.None, out result, out error);
        }

        /// <summary>
        /// Builds the OPLS-DA input from the captured request. Samples are ordered with all group 1
        /// indices followed by all group 2 indices. Each selected compound becomes a column after
        /// missing-value handling and the preprocessing mode.
        /// </summary>
        private bool TryBuildOplsDaResultCore(StatisticsRequest request, CancellationToken cancellation, out OplsDaResult result, out string error)
        {
            result = null;
            error = "";
            string group1 = request.Group1;
            string group2 = request.Group2;
            List<int> group1Indices = request.Group1Indices;
            List<int> group2Indices = request.Group2Indices;
            if (group1Indices.Count == 0 || group2Indices.Count == 0)
            {
                error = "selected group has no sample.";
                return false;
            }
            // This order matters later, because k < group1Indices.Count is how each row is
            // assigned to group 1.
            List<int> sampleIndexes = group1Indices.Concat(group2Indices).ToList();
            int sampleCount = sampleIndexes.Count;
            List<int> selectedCompounds = request.SelectedCompounds;
            // Sample indices beyond both the names list and the stored value columns are read as
            // NaN, so they become missing values instead of throwing an index error.
            int sampleStorageCount = Math.Min(rawSampleNames.Count, rawValuesByCompoundSample.GetLength(1));
            if (sampleCount < 2 || selectedCompounds.Count < 1)
            {
                error = "use at least two samples and one compound.";
                return false;
            }
            List<double[]> variables = new List<double[]>();
            foreach (int compoundIndex in selectedCompounds)
            {
                cancellation.ThrowIfCancellationRequested();
                double[] values = new double[sampleCount];
                bool[] missing = new bool[sampleCount];
                for (int k = 0; k < sampleCount; k++)
                {
                    int sampleIndex = sampleIndexes[k];
                    double value = sampleIndex >= 0 && sampleIndex < sampleStorageCount ? rawValuesByCompoundSample[compoundIndex, sampleIndex] : double.NaN;
                    if (double.IsNaN(value) || double.IsInfinity(value))
                    {
                        missing[k] = true;
                    }
                    values[k] = value;
                }
                // A compound whose scaling fails is dropped, so the final column count can be
                // smaller than the number of selected compounds. variables.Count, not the
                // selection count, is what gets reported.
                if (TryScaleVariable(values, missing, missingValueMode, IsLogTransformEnabled(preprocessMode), IsAutoscaleEnabled(preprocessMode), out double[] scaled))
                {
                    variables.Add(scaled);
                }
            }
            if (variables.Count == 0)
            {
                error = "no valid compound variable after preprocessing.";
                return false;
            }
            double[,] x = new double[sampleCount, variables.Count];
            for (int v = 0; v < variables.Count; v++)
            {
                double[] values = variables[v];
                for (int i = 0; i < sampleCount; i++)
                {
                    x[i, v] = values[i];
                }
            }
            // The class labels are -1 for group 1 and +1 for group 2. For example, with 3 and 2
            // samples, y = [-1, -1, -1, 1, 1]. Its mean is 0.2, so the centred labels are [-1.2,
            // -1.2, -1.2, 0.8, 0.8] and their sum of squares is 5.6.
            double[] y = new double[sampleCount];
            var names = new List<string>();
            var groups = new List<string>();
            for (int k = 0; k < sampleCount; k++)
            {
                int s = sampleIndexes[k];
                bool isGroup2 = k >= group1Indices.Count;
                y[k] = isGroup2 ? 1.0 : -1.0;
                names.Add(s >= 0 && s < rawSampleNames.Count ? rawSampleNames[s] : "");
                groups.Add(isGroup2 ? group2 : group1);
            }
            return TryCalculateOplsDaCore(x, y, names, groups, group1, group2, variables.Count, cancellation, out result, out error);
        }

        /// <summary>
        /// Overload of the core calculation that cannot be cancelled.
        /// </summary>
        private static bool TryCalculateOplsDa(
            double[,] x,
            double[] y,
            List<string> sampleNames,
            List<string> groupNames,
            string group1,
            string group2,
            int variableCount,
            out OplsDaResult result,
            out string error)
        {
            return TryCalculateOplsDaCore(x, y, sampleNames, groupNames, group1, group2, variableCount, CancellationToken.None, out result, out error);
        }

        /// <summary>
        /// Fits a one-predictive, one-orthogonal OPLS-DA model. The predictive weight is w = Xᵀyc
        /// normalised, and t = Xw. The predictive loading p1 is the part of X explained by t. The
        /// orthogonal weight is the part of p1 not along w, and the orthogonal score to is X times
        /// that weight. That variation is subtracted from a copy of X, and t is recomputed from the
        /// filtered matrix. It returns false with a message when the inputs or any intermediate
        /// vector have no usable variance.
        /// </summary>
        private static bool TryCalculateOplsDaCore(
            double[,] x,
            double[] y,
            List<string> sampleNames,
            List<string> groupNames,
            string group1,
            string group2,
            int variableCount,
            CancellationToken cancellation,
            out OplsDaResult result,
            out string error)
        {
            cancellation.ThrowIfCancellationRequested();
            result = null;
            error = "";
            int n = x == null ? 0 : x.GetLength(0);
            int p = x == null ? 0 : x.GetLength(1);
            if (n < 2 || p < 1 || y == null || y.Length != n)
            {
                error = "invalid input matrix.";
                return false;
            }
            double meanY = y.Average();
            double[] yc = new double[n];
            double totalSSY = 0;
            for (int i = 0; i < n; i++)
            {
                yc[i] = y[i] - meanY;
                totalSSY += yc[i] * yc[i];
            }
            // When all labels are equal, for example both groups resolving to the same samples,
            // nothing separates the classes and the fit stops here.
            if (totalSSY <= 1.0e-12)
            {
                error = "class labels have no variance.";
                return false;
            }

            double[] w = new double[p];
            for (int j = 0; j < p; j++)
            {
                cancellation.ThrowIfCancellationRequested();
                double sum = 0;
                for (int i = 0; i < n; i++)
                {
                    sum += x[i, j] * yc[i];
                }
                w[j] = sum;
            }
            if (!NormalizeVector(w))
            {
                error = "class separation direction could not be calculated.";
                return false;
            }

            double[] t = MultiplyMatrixVector(x, w, cancellation);
            double predictiveSS = SumSquares(t);
            if (predictiveSS <= 1.0e-12)
            {
                error = "predictive score has no variance.";
                return false;
            }

            double[] p1 = new double[p];
            for (int j = 0; j < p; j++)
            {
                cancellation.ThrowIfCancellationRequested();
                for (int i = 0; i < n; i++)
                {
                    p1[j] += x[i, j] * t[i];
                }
                p1[j] /= predictiveSS;
            }

            // This removes the component of p1 along w, since orthW = p1 − (p1·w)w. What is left
            // is the loading direction that is uncorrelated with the class weight.
            double[] orthW = new double[p];
            double wp = Dot(p1, w);
            for (int j = 0; j < p; j++)
            {
                orthW[j] = p1[j] - wp * w[j];
            }

            // filtered is a separate clone, so the unfiltered x is still available below for the
            // total sum of squares used in R2X.
            double[,] filtered = (double[,])x.Clone();
            double[] to = new double[n];
            // If the orthogonal direction vanishes or gives near-zero scores, to stays all zeros
            // and filtered stays equal to x. The model then reduces to a single predictive
            // component.
            if (NormalizeVector(orthW))
            {
                double[] candidateOrthogonal = MultiplyMatrixVector(x, orthW, cancellation);
                double orthSS = SumSquares(candidateOrthogonal);
                if (orthSS > 1.0e-12)
                {
                    to = candidateOrthogonal;
                    for (int j = 0; j < p; j++)
                    {
                        cancellation.ThrowIfCancellationRequested();
                        double loading = 0;
                        for (int i = 0; i < n; i++)
                        {
                            loading += x[i, j] * to[i];
                        }
                        loading /= orthSS;
                        // Each column loses its projection onto to, which is a rank-one deflation
                        // of the form X − to·loadingᵀ.
                        for (int i = 0; i < n; i++)
                        {
                            filtered[i, j] -= to[i] * loading;
                        }
                    }
                    t = MultiplyMatrixVector(filtered, w, cancellation);
                    predictiveSS = SumSquares(t);
                    if (predictiveSS <= 1.0e-12)
                    {
                        error = "predictive score has no variance after orthogonal filtering.";
                        return false;
                    }
                }
            }

            // Signs are fixed for display. The orthogonal score's largest entry is made positive,
            // and t is flipped when needed so that the group 2 mean is at least the group 1 mean.
            // That puts group 2 on the positive side, matching its +1 label. Flipping t does not
            // change predictiveSS.
            StabilizeScoreSign(to);
            double mean1 = MeanScoreForGroup(t, groupNames, group1);
            double mean2 = MeanScoreForGroup(t, groupNames, group2);
            if (mean2 < mean1)
            {
                for (int i = 0; i < t.Length; i++)
                {
                    t[i] = -t[i];
                }
                for (int j = 0; j < w.Length; j++)
                {
                    w[j] = -w[j];
                }
            }

            // p2 is the predictive loading of the filtered matrix, which is used to rebuild X from
            // t alone when computing R2X.
            double[] p2 = new double[p];
            for (int j = 0; j < p; j++)
            {
                cancellation.ThrowIfCancellationRequested();
                double sum = 0;
                for (int i = 0; i < n; i++)
                {
                    sum += filtered[i, j] * t[i];
                }
                p2[j] = sum / predictiveSS;
            }
            // b is the least-squares slope of the centred labels on t, so the fitted value is
            // meanY + b·t.
            double b = Dot(yc, t) / predictiveSS;
            double residualSS = 0;
            for (int i = 0; i < n; i++)
            {
                double yhat = meanY + b * t[i];
                double d = y[i] - yhat;
                residualSS += d * d;
            }
            // The residual is measured against the filtered matrix. Variation removed as
            // orthogonal therefore counts as explained in R2X, while the denominator is the sum of
            // squares of the original x.
            double residualX = 0;
            for (int i = 0; i < n; i++)
            {
                cancellation.ThrowIfCancellationRequested();
                for (int j = 0; j < p; j++)
                {
                    double reconstructed = t[i] * p2[j];
                    double d = filtered[i, j] - reconstructed;
                    residualX += d * d;
                }
            }

            // The sample and group names are matched to rows by position. Missing entries become
            // empty strings.
            var scores = new List<OplsDaScorePoint>();
            for (int i = 0; i < n; i++)
            {
                double fitted = meanY + b * t[i];
                scores.Add(new OplsDaScorePoint
                {
                    SampleName = sampleNames != null && i < sampleNames.Count ? sampleNames[i] : "",
                    GroupName = groupNames != null && i < groupNames.Count ? groupNames[i] : "",
                    PredictiveScore = t[i],
                    OrthogonalScore = i < to.Length ? to[i] : 0,
                    FittedY = fitted
                });
            }
            double totalX = SumSquares(x);
            // Both R² values are clamped to [0, 1]. R2X is 0 when x has no variation, and the R2Y
            // denominator is floored at 1e-300 as a guard.
            result = new OplsDaResult
            {
                Scores = scores,
                VariableCount = variableCount,
                R2X = totalX > 0 ? Clamp(1.0 - residualX / totalX, 0, 1) : 0,
                R2Y = Clamp(1.0 - residualSS / Math.Max(totalSSY, 1.0e-300), 0, 1)
            };
            return true;
        }

        /// <summary>
        /// Adds one point-only series for a group. Blank titles appear as "All" in the legend.
        /// </summary>
        private void AddOplsDaSeries(ViewXY view, string title, Color color, IEnumerable<OplsDaScorePoint> points)
        {
            PointLineSeries series = new PointLineSeries(view, oplsXAxis, oplsYAxis)
            {
                ShowInLegendBox = true,
                LineVisible = false,
                PointsVisible = true,
                PointsOptimization = PointsRenderOptimization.None
            };
            series.Title.Text = string.IsNullOrWhiteSpace(title) ? "All" : title;
            series.PointStyle.Shape = Shape.Ellipse;
            series.PointStyle.Width = GetConfiguredScatterPointSize();
            series.PointStyle.Height = GetConfiguredScatterPointSize();
            series.PointStyle.Color1 = ApplyPointOpacity(color);
            series.PointStyle.Color2 = ApplyPointOpacity(color);
            series.PointStyle.BorderColor = System.Windows.Media.Colors.White;
            series.PointStyle.BorderWidth = 1;
            // Points are sorted by predictive score, then orthogonal score. Each SeriesPoint
            // carries its OplsDaScorePoint as its tag, so code elsewhere can map a chart point
            // back to its sample.
            series.Points = points
                .OrderBy(p => p.PredictiveScore)
                .ThenBy(p => p.OrthogonalScore)
                .Select(p => new SeriesPoint(p.PredictiveScore, p.OrthogonalScore, p))
                .ToArray();
            view.PointLineSeries.Add(series);
            // The series is also tracked in oplsPointSeries, which PublishOplsDa clears before
            // each redraw.
            oplsPointSeries.Add(series);
        }
    }
}
