/*
 * Holds the statistics, charting and automation helpers that the PCA scatter window's analyses
 * share. Raw values sit in a compound-by-sample matrix with one group name per sample. The helpers
 * read finite values from that matrix, scale variables, and compute Euclidean and average-linkage
 * distances for clustering. They also compute Welch t-test p-values through a Student t
 * distribution built on the regularized incomplete beta function. Dendrogram trees are flattened
 * into numbered leaf and merge rows for reports, and group names map to colors from configuration
 * or a fixed palette. Two internal async methods drive the window: one switches to and runs a
 * named analysis, the other runs the AutoPilot reference-versus-new-data trend comparison.
 */
using Arction.Wpf.Charting;
using Arction.Wpf.Charting.Axes;
using Arction.Wpf.Charting.SeriesXY;
using Arction.Wpf.Charting.Views.ViewXY;
using Microsoft.Win32;
using NPOI.HSSF.UserModel;
using NPOI.HSSF.Util;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ComponentAnalysisEditor
{
    public partial class PcaScatterWindow : Window
    {
        /// <summary>
        /// Turns an already clustered sample-by-compound heat map into a report with two
        /// independent sections, one for the sample tree and one for the compound tree.
        /// </summary>
        private StatisticsReportData BuildDendrogramReportData(DendrogramHeatMapData data)
        {
            // Any missing tree or matrix gives no report at all (null), rather than a report with
            // only one section filled.
            if (data == null || data.SampleRoot == null || data.CompoundRoot == null || data.SampleMatrix == null || data.CompoundMatrix == null) return null;
            StatisticsReportData report = CreateStatisticsReport(StatisticsReportKind.Dendrogram, "Dendrogram", "Samples x Compounds", GetStatisticsPreprocessDescription(preprocessMode, "compound"), GetStatisticsMissingValueDescription(missingValueMode, "compound"), data.SampleNames.Count, data.CompoundNames.Count);
            // These labels match the helpers below: CalculatePairwiseDistances is Euclidean and
            // AverageLinkageDistance averages all leaf-pair distances.
            report.DistanceMethod = "Euclidean";
            report.LinkageMethod = "Average";
            AddDendrogramReportSection(data.SampleRoot, data.SampleMatrix, data.SampleGroups, report.DendrogramLeaves, report.DendrogramMerges);
            // Compounds carry no group, so null is passed and every compound leaf gets an empty
            // GroupName.
            AddDendrogramReportSection(data.CompoundRoot, data.CompoundMatrix, null, report.DendrogramCompoundLeaves, report.DendrogramCompoundMerges);
            return report;
        }

        /// <summary>
        /// Writes one leaf row per leaf in left-to-right tree order and one merge row per internal
        /// node into the caller's lists. Example for the tree ((a,b),c): the leaves are L1=a, L2=b
        /// and L3=c, then M1 joins L1 and L2, and M2 joins M1 and L3.
        /// </summary>
        private static void AddDendrogramReportSection(ClusterNode root, ClusterMatrix matrix, IList<string> groups, List<DendrogramLeafReportRow> reportLeaves, List<DendrogramMergeReportRow> reportMerges)
        {
            List<ClusterNode> leaves = new List<ClusterNode>();
            CollectDendrogramLeaves(root, leaves);
            // Maps each node to its report ID so that merge rows can name their children; leaves
            // are entered here first, and the merge pass adds internal nodes.
            Dictionary<ClusterNode, string> nodeIds = new Dictionary<ClusterNode, string>();
            for (int i = 0; i < leaves.Count; i++)
            {
                ClusterNode leaf = leaves[i];
                // The leaf's first entry in Leaves is its row index in the matrix, or -1 when it
                // has no leaves.
                int index = GetFirstLeafIndex(leaf);
                string nodeId = "L" + (i + 1).ToString(CultureInfo.InvariantCulture);
                nodeIds[leaf] = nodeId;
                // The name comes from the matrix row when the index is in range, otherwise from
                // the node label, otherwise "". GroupName stays "" when groups are null or the
                // index is out of range.
                reportLeaves.Add(new DendrogramLeafReportRow { Order = i + 1, NodeId = nodeId, Name = index >= 0 && index < matrix.Names.Count ? matrix.Names[index] : leaf.Label ?? "", GroupName = groups != null && index >= 0 && index < groups.Count ? groups[index] ?? "" : "" });
            }
            // Passed by ref so that every level of the recursion shares one counter, and merge IDs
            // stay unique across the whole tree.
            int mergeNumber = 0;
            AddDendrogramMergeRows(root, nodeIds, reportMerges, ref mergeNumber);
        }

        /// <summary>
        /// Post-order walk: both children are numbered before their parent, so every merge row only
        /// refers to IDs already written above it, and the root always receives the highest M
        /// number. Returns the node's own ID to its caller.
        /// </summary>
        private static string AddDendrogramMergeRows(ClusterNode node, Dictionary<ClusterNode, string> nodeIds, List<DendrogramMergeReportRow> rows, ref int mergeNumber)
        {
            // A missing child yields an empty ID instead of failing.
            if (node == null) return "";
            string existing;
            // Leaves already carry an L ID from the leaf pass, so they add no row.
            if (node.IsLeaf && nodeIds.TryGetValue(node, out existing)) return existing;
            string left = AddDendrogramMergeRows(node.Left, nodeIds, rows, ref mergeNumber);
            string right = AddDendrogramMergeRows(node.Right, nodeIds, rows, ref mergeNumber);
            mergeNumber++;
            string mergeId = "M" + mergeNumber.ToString(CultureInfo.InvariantCulture);
            nodeIds[node] = mergeId;
            // Distance is the node height at which the two children joined; LeafCount is 0 when
            // the node has no Leaves list.
            rows.Add(new DendrogramMergeReportRow { MergeId = mergeId, LeftNodeId = left, RightNodeId = right, Distance = node.Height, LeafCount = node.Leaves == null ? 0 : node.Leaves.Count });
            return mergeId;
        }

        /// <summary>
        /// Depth-first, left before right, so the list order matches the left-to-right order of
        /// leaves in the drawn tree.
        /// </summary>
        private static void CollectDendrogramLeaves(ClusterNode node, List<ClusterNode> leaves)
        {
            if (node == null || leaves == null) return;
            if (node.IsLeaf) leaves.Add(node);
            else
            {
                CollectDendrogramLeaves(node.Left, leaves);
                CollectDendrogramLeaves(node.Right, leaves);
            }
        }

        /// <summary>
        /// Dark gray is used unless group coloring is on and every leaf under the node belongs to
        /// the same sample group; only then does the branch take that group's color.
        /// </summary>
        private Color GetDendrogramNodeColor(ClusterNode node, bool colorBySampleGroup)
        {
            if (!colorBySampleGroup || node == null || !IsSingleDendrogramGroup(node)) return Color.FromRgb(70, 70, 70);
            return GetSampleGroupDisplayColor(GetDendrogramGroupNameForLeaf(GetFirstLeafIndex(node)));
        }

        /// <summary>
        /// Group names are compared case-insensitively, so "g1" and "G1" count as one group. A node
        /// without leaves is never a single group.
        /// </summary>
        private bool IsSingleDendrogramGroup(ClusterNode node)
        {
            if (node == null || node.Leaves == null || node.Leaves.Count == 0) return false;
            string first = GetDendrogramGroupNameForLeaf(node.Leaves[0]);
            for (int i = 1; i < node.Leaves.Count; i++)
            {
                if (!string.Equals(first, GetDendrogramGroupNameForLeaf(node.Leaves[i]), StringComparison.OrdinalIgnoreCase)) return false;
            }
            return true;
        }

        private static int GetFirstLeafIndex(ClusterNode node)
        {
            return node == null || node.Leaves == null || node.Leaves.Count == 0 ? -1 : node.Leaves[0];
        }

        /// <summary>
        /// Same rule as GetRawSampleGroupName: a blank or out-of-range entry falls back to "All",
        /// and names are trimmed.
        /// </summary>
        private string GetDendrogramGroupNameForLeaf(int leafIndex)
        {
            if (leafIndex >= 0 && leafIndex < rawSampleGroupNames.Count && !string.IsNullOrWhiteSpace(rawSampleGroupNames[leafIndex])) return rawSampleGroupNames[leafIndex].Trim();
            return "All";
        }

        /// <summary>
        /// "CC" and G1 to G9 use their configured color when it parses. Any other name picks a
        /// palette slot from the hash of its upper-cased form, so differently cased spellings of
        /// one name share a color.
        /// </summary>
        private Color GetSampleGroupDisplayColor(string groupName)
        {
            Color color;
            if (IsConfiguredSampleGroupName(groupName) && TryParseColor(AppConfig.GetSampleGroupColorHex(groupName), out color)) return color;
            int index = Math.Abs((groupName ?? "All").ToUpperInvariant().GetHashCode()) % palette.Length;
            return palette[index];
        }

        /// <summary>
        /// Resets a chart for a fresh plot: removes all point-line series and annotations, whitens
        /// the backgrounds and titles the first X and Y axes. The caller adds series to the
        /// returned view.
        /// </summary>
        private ViewXY ConfigureBasicChart(LightningChart chart, string title, string xTitle, string yTitle)
        {
            chart.ChartRenderOptions.UpdateType = ChartUpdateTypes.Instantly;
            chart.ColorTheme = ColorTheme.LightGreen;
            chart.ChartBackground.GradientFill = GradientFill.Solid;
            chart.ChartBackground.Color = Colors.White;
            chart.Title.Text = title;

            ViewXY view = chart.ViewXY;
            view.PointLineSeries.Clear();
            view.Annotations.Clear();
            view.GraphBackground.GradientFill = GradientFill.Solid;
            view.GraphBackground.Color = Colors.White;

            AxisX axisX = view.XAxes[0];
            AxisY axisY = view.YAxes[0];
            axisX.Title.Text = xTitle;
            axisY.Title.Text = yTitle;
            axisX.AllowScaling = true;
            // Y auto-fit is off, so callers set the Y range themselves.
            axisY.AllowAutoYFit = false;
            axisX.LabelsColor = Colors.Black;
            axisY.LabelsColor = Colors.Black;
            axisX.MajorGrid.Visible = false;
            axisY.MajorGrid.Visible = false;
            // Panning, rectangle zoom and wheel zoom all act on X only; dragging from right to
            // left undoes the last zoom.
            view.ZoomPanOptions.PanDirection = PanDirection.X;
            view.ZoomPanOptions.RectangleZoomMode = RectangleZoomMode.X;
            view.ZoomPanOptions.WheelZooming = WheelZooming.X;
            view.ZoomPanOptions.RightToLeftZoomAction = RightToLeftZoomActionXY.Undo;

            if (view.LegendBoxes.Count > 0)
            {
                view.LegendBoxes[0].Visible = true;
                view.LegendBoxes[0].ShowCheckboxes = true;
            }
            return view;
        }

        /// <summary>
        /// Wraps the reset in BeginUpdate/EndUpdate; the finally block ends the update even if
        /// configuration throws, so the chart is not left in update mode.
        /// </summary>
        private void ClearChart(LightningChart chart, string title, string xTitle, string yTitle)
        {
            chart.BeginUpdate();
            try
            {
                ConfigureBasicChart(chart, title, xTitle, yTitle);
            }
            finally
            {
                chart.EndUpdate();
            }
        }

        /// <summary>
        /// Puts a NaN/NaN point between the points already in target and the new group, as a
        /// separator between segments; nothing is inserted before the first group.
        /// </summary>
        private static void AppendDisconnectedLine(List<SeriesPoint> target, params SeriesPoint[] points)
        {
            if (target.Count > 0) target.Add(new SeriesPoint(double.NaN, double.NaN));
            target.AddRange(points);
        }

        /// <summary>
        /// Adds a line-only series (no point markers, no cursor tracking) on the caller's axes and
        /// returns it so the caller can adjust it further.
        /// </summary>
        private static PointLineSeries AddLineSeries(ViewXY view, AxisX axisX, AxisY axisY, Color color, int width, bool showInLegend, params SeriesPoint[] points)
        {
            PointLineSeries series = new PointLineSeries(view, axisX, axisY)
            {
                ShowInLegendBox = showInLegend,
                LineVisible = true,
                PointsVisible = false,
                CursorTrackEnabled = false
            };
            series.LineStyle.Color = color;
            series.LineStyle.Width = width;
            series.Points = points;
            view.PointLineSeries.Add(series);
            return series;
        }

        /// <summary>
        /// True only when the matrix has at least one compound row and one sample column and both
        /// name lists are non-empty.
        /// </summary>
        private bool HasRawMatrix()
        {
            return rawValuesByCompoundSample != null && rawValuesByCompoundSample.GetLength(0) > 0 && rawValuesByCompoundSample.GetLength(1) > 0 && rawCompoundNames.Count > 0 && rawSampleNames.Count > 0;
        }

        /// <summary>
        /// Lists each group once, keeping the first spelling met, and sorts case-insensitively.
        /// Samples without a group add "All".
        /// </summary>
        private List<string> GetAvailableSampleGroups()
        {
            List<string> groups = new List<string>();
            for (int sampleIndex = 0; sampleIndex < rawSampleNames.Count; sampleIndex++)
            {
                string group = GetRawSampleGroupName(sampleIndex);
                if (!groups.Any(g => string.Equals(g, group, StringComparison.OrdinalIgnoreCase))) groups.Add(group);
            }
            groups.Sort(StringComparer.OrdinalIgnoreCase);
            return groups;
        }

        private string GetRawSampleGroupName(int sampleIndex)
        {
            return sampleIndex >= 0 && sampleIndex < rawSampleGroupNames.Count && !string.IsNullOrWhiteSpace(rawSampleGroupNames[sampleIndex]) ? rawSampleGroupNames[sampleIndex].Trim() : "All";
        }

        /// <summary>
        /// Matching is case-insensitive and uses the same "All" fallback, so asking for "All"
        /// returns the ungrouped samples.
        /// </summary>
        private List<int> GetSampleIndicesForGroup(string group)
        {
            List<int> indices = new List<int>();
            for (int sampleIndex = 0; sampleIndex < rawSampleNames.Count; sampleIndex++) if (string.Equals(GetRawSampleGroupName(sampleIndex), group, StringComparison.OrdinalIgnoreCase)) indices.Add(sampleIndex);
            return indices;
        }

        /// <summary>
        /// Skips sample indices outside the matrix and NaN or infinite values, so the result can be
        /// shorter than sampleIndices or empty. compoundIndex is not range-checked here.
        /// </summary>
        private List<double> GetRawValues(int compoundIndex, IEnumerable<int> sampleIndices)
        {
            List<double> values = new List<double>();
            int sampleCount = rawValuesByCompoundSample.GetLength(1);
            foreach (int sampleIndex in sampleIndices)
            {
                if (sampleIndex < 0 || sampleIndex >= sampleCount) continue;
                double value = rawValuesByCompoundSample[compoundIndex, sampleIndex];
                if (!double.IsNaN(value) && !double.IsInfinity(value)) values.Add(value);
            }
            return values;
        }

        /// <summary>
        /// Tries the current culture first, then invariant. For example, on a comma-decimal culture
        /// "0,5" parses at once, while "0.5" fails that parse (Float does not allow group
        /// separators) and is read as 0.5 by the invariant parse. Text that neither parse accepts
        /// returns fallback.
        /// </summary>
        private static double ParseTextBoxDouble(string text, double fallback)
        {
            double value;
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value) || double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return value;
            return fallback;
        }

        /// <summary>
        /// Returns half of the smallest positive value across both lists, never below 1e-300, or
        /// 1.0 when no value is positive. Example: [0, 0.4, 2] and [1] give 0.2.
        /// </summary>
        private static double CalculatePseudoCount(IEnumerable<double> first, IEnumerable<double> second)
        {
            double minimum = double.MaxValue;
            foreach (double value in first.Concat(second))
            {
                if (value > 0 && value < minimum) minimum = value;
            }
            return minimum < double.MaxValue ? Math.Max(minimum * 0.5, 1e-300) : 1.0;
        }

        /// <summary>
        /// Two-sided Welch t-test p-value. Example: first [1,3] and second [5,7] give means 2 and
        /// 6, variances 2 and 2, and squared standard errors 1 and 1, so the sum is 2, t =
        /// 4/sqrt(2) ≈ 2.83, and df = 2²/(1/1 + 1/1) = 2.
        /// </summary>
        private static double CalculateWelchPValue(List<double> first, List<double> second)
        {
            // With fewer than two values per side no variance exists, so the result is 1.0 (no
            // evidence of a difference).
            if (first == null || second == null || first.Count < 2 || second.Count < 2) return 1.0;
            double firstMean = first.Average();
            double secondMean = second.Average();
            double firstVariance = SampleVariance(first, firstMean);
            double secondVariance = SampleVariance(second, secondMean);
            double firstStandardError = firstVariance / first.Count;
            double secondStandardError = secondVariance / second.Count;
            double denominator = firstStandardError + secondStandardError;
            // Both sides have zero spread: equal means give 1.0, different means give the smallest
            // returned p-value, 1e-300.
            if (denominator <= 1e-300) return Math.Abs(firstMean - secondMean) <= 1e-12 ? 1.0 : 1e-300;
            double t = Math.Abs(secondMean - firstMean) / Math.Sqrt(denominator);
            double numerator = firstStandardError * firstStandardError / (first.Count - 1) + secondStandardError * secondStandardError / (second.Count - 1);
            // Welch–Satterthwaite degrees of freedom, with n1 + n2 - 2 used only when the
            // numerator is not positive.
            double degreesOfFreedom = numerator > 0 ? denominator * denominator / numerator : first.Count + second.Count - 2;
            if (degreesOfFreedom <= 0 || double.IsNaN(degreesOfFreedom) || double.IsInfinity(degreesOfFreedom)) return 1.0;
            double cdf = StudentTCdf(t, degreesOfFreedom);
            // 2(1 - cdf) for a non-negative t equals the incomplete-beta tail. It is clamped so
            // the result never reaches 0.
            return Clamp(2.0 * (1.0 - cdf), 1e-300, 1.0);
        }

        /// <summary>
        /// Unbiased variance (divides by n - 1); returns 0 for fewer than two values.
        /// </summary>
        private static double SampleVariance(List<double> values, double mean)
        {
            if (values == null || values.Count < 2) return 0;
            double sum = 0;
            foreach (double value in values)
            {
                double diff = value - mean;
                sum += diff * diff;
            }
            return sum / (values.Count - 1);
        }

        /// <summary>
        /// With x = df/(df + t²), I_x(df/2, 1/2) is the two-sided tail probability of |t|, so each
        /// side holds half of it. At t = 0, x = 1, which gives 0.5.
        /// </summary>
        private static double StudentTCdf(double t, double degreesOfFreedom)
        {
            double x = degreesOfFreedom / (degreesOfFreedom + t * t);
            double probability = RegularizedIncompleteBeta(degreesOfFreedom * 0.5, 0.5, x);
            return t >= 0 ? 1.0 - 0.5 * probability : 0.5 * probability;
        }

        /// <summary>
        /// Bounds are returned directly. Inside (0,1) the continued fraction is applied as given
        /// when x is below (a+1)/(a+b+2); otherwise the symmetry I_x(a,b) = 1 - I_(1-x)(b,a) is
        /// used, so the fraction is always evaluated where it converges quickly.
        /// </summary>
        private static double RegularizedIncompleteBeta(double a, double b, double x)
        {
            if (x <= 0) return 0;
            if (x >= 1) return 1;
            // front is x^a·(1-x)^b / B(a,b), computed in log space through LogGamma to avoid
            // overflow for large a or b.
            double front = Math.Exp(LogGamma(a + b) - LogGamma(a) - LogGamma(b) + a * Math.Log(x) + b * Math.Log(1.0 - x));
            return x < (a + 1.0) / (a + b + 2.0) ? front * BetaContinuedFraction(a, b, x) / a : 1.0 - front * BetaContinuedFraction(b, a, 1.0 - x) / b;
        }

        /// <summary>
        /// Evaluates the incomplete-beta continued fraction as a running product. Each pass applies
        /// one even and one odd term, and any d or c near zero is replaced by 1e-300 to avoid
        /// dividing by zero. It stops after 200 passes or once a pass changes the product by less
        /// than 3e-14.
        /// </summary>
        private static double BetaContinuedFraction(double a, double b, double x)
        {
            double qab = a + b;
            double qap = a + 1.0;
            double qam = a - 1.0;
            double c = 1.0;
            double d = 1.0 - qab * x / qap;
            if (Math.Abs(d) < 1e-300) d = 1e-300;
            d = 1.0 / d;
            double h = d;
            for (int m = 1; m <= 200; m++)
            {
                int m2 = 2 * m;
                double aa = m * (b - m) * x / ((qam + m2) * (a + m2));
                d = 1.0 + aa * d;
                if (Math.Abs(d) < 1e-300) d = 1e-300;
                c = 1.0 + aa / c;
                if (Math.Abs(c) < 1e-300) c = 1e-300;
                d = 1.0 / d;
                h *= d * c;
                aa = -(a + m) * (qab + m) * x / ((a + m2) * (qap + m2));
                d = 1.0 + aa * d;
                if (Math.Abs(d) < 1e-300) d = 1e-300;
                c = 1.0 + aa / c;
                if (Math.Abs(c) < 1e-300) c = 1e-300;
                d = 1.0 / d;
                double delta = d * c;
                h *= delta;
                if (Math.Abs(delta - 1.0) < 3e-14) break;
            }
            return h;
        }

        /// <summary>
        /// Natural log of the gamma function from a fixed-coefficient series. Arguments below 0.5
        /// go through the reflection formula ln Γ(x) = ln π - ln sin(πx) - ln Γ(1-x), so the series
        /// itself only sees values of 0.5 or more.
        /// </summary>
        private static double LogGamma(double value)
        {
            double[] coefficients = { 676.5203681218851, -1259.1392167224028, 771.3234287776531, -176.6150291621406, 12.507343278686905, -0.13857109526572012, 9.984369578019572e-06, 1.5056327351493116e-07 };
            if (value < 0.5) return Math.Log(Math.PI) - Math.Log(Math.Sin(Math.PI * value)) - LogGamma(1.0 - value);
            value -= 1.0;
            double series = 0.99999999999980993;
            for (int i = 0; i < coefficients.Length; i++) series += coefficients[i] / (value + i + 1.0);
            double t = value + coefficients.Length - 0.5;
            return 0.5 * Math.Log(2.0 * Math.PI) + (value + 0.5) * Math.Log(t) - t + Math.Log(series);
        }

        /// <summary>
        /// Linear interpolation between neighbouring entries of an ascending list. Example:
        /// [1,2,3,4] at 0.25 gives pos 0.75, which is 1 + (2-1)·0.75 = 1.75. An empty list gives 0
        /// and a single value gives that value.
        /// </summary>
        private static double Quantile(List<double> sortedValues, double probability)
        {
            if (sortedValues == null || sortedValues.Count == 0) return 0;
            if (sortedValues.Count == 1) return sortedValues[0];
            double pos = (sortedValues.Count - 1) * probability;
            int lower = (int)Math.Floor(pos);
            int upper = (int)Math.Ceiling(pos);
            if (lower == upper) return sortedValues[lower];
            double fraction = pos - lower;
            return sortedValues[lower] + (sortedValues[upper] - sortedValues[lower]) * fraction;
        }

        /// <summary>
        /// Deterministic horizontal offset from the index and value. Masking with int.MaxValue
        /// clears the sign bit, and % 1000 / 999 lies in [0,1], so the result lies in [-0.09,
        /// 0.09].
        /// </summary>
        private static double GetStableJitter(int index, double value)
        {
            return ((((index * 397) ^ value.GetHashCode()) & int.MaxValue) % 1000 / 999.0 - 0.5) * 0.18;
        }

        /// <summary>
        /// Fills gaps, optionally applies log10(x+1), centers on the mean and optionally divides by
        /// the sample standard deviation. Example: [1,3,5] with autoscale gives mean 3 and std 2,
        /// so the result is [-1,0,1]. Returns false for null or empty input and for near-constant
        /// variables, leaving scaledValues null.
        /// </summary>
        private static bool TryScaleVariable(double[] values, bool[] missingValues, int missingValueMode, bool useLogTransform, bool useAutoscale, out double[] scaledValues)
        {
            scaledValues = null;
            if (values == null || values.Length == 0) return false;
            double fallback = 0;
            // Mode 1 fills gaps with the mean of the finite entries of values, regardless of the
            // missingValues flags; any other mode fills them with 0.
            if (missingValueMode == 1)
            {
                double sum = 0;
                int count = 0;
                for (int i = 0; i < values.Length; i++)
                {
                    if (!double.IsNaN(values[i]) && !double.IsInfinity(values[i])) { sum += values[i]; count++; }
                }
                fallback = count > 0 ? sum / count : 0;
            }
            double[] transformed = new double[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                double value = values[i];
                if ((missingValues != null && missingValues[i]) || double.IsNaN(value) || double.IsInfinity(value)) value = fallback;
                // Negative values are clamped to 0 before log10(x+1), so the transform never sees
                // a negative argument.
                if (useLogTransform) value = Math.Log10(Math.Max(0.0, value) + 1.0);
                transformed[i] = value;
            }
            double mean = transformed.Average();
            double sumSquared = 0;
            for (int i = 0; i < transformed.Length; i++)
            {
                double diff = transformed[i] - mean;
                sumSquared += diff * diff;
            }
            // The divisor is at least 1, so a single value gives std 0 and the variable is
            // rejected.
            double std = Math.Sqrt(sumSquared / Math.Max(1, transformed.Length - 1));
            if (std <= 1e-12) return false;
            scaledValues = new double[transformed.Length];
            for (int i = 0; i < transformed.Length; i++)
            {
                double centered = transformed[i] - mean;
                scaledValues[i] = useAutoscale ? centered / std : centered;
            }
            return true;
        }

        /// <summary>
        /// Modes act like flags: 0 is neither, 1 is autoscale only, 2 is log only and 3 is both.
        /// </summary>
        private static bool IsLogTransformEnabled(int mode)
        {
            return mode == 2 || mode == 3;
        }

        private static bool IsAutoscaleEnabled(int mode)
        {
            return mode == 1 || mode == 3;
        }

        /// <summary>
        /// Euclidean distance between every pair of rows. Only the upper triangle is computed and
        /// mirrored, and the diagonal stays 0. The token is checked for each pair, so long runs can
        /// be cancelled midway.
        /// </summary>
        private static double[,] CalculatePairwiseDistances(double[,] matrix, System.Threading.CancellationToken cancellation = default(System.Threading.CancellationToken))
        {
            int itemCount = matrix.GetLength(0);
            int variableCount = matrix.GetLength(1);
            double[,] distances = new double[itemCount, itemCount];
            for (int i = 0; i < itemCount; i++)
            {
                cancellation.ThrowIfCancellationRequested();
                for (int j = i + 1; j < itemCount; j++)
                {
                    cancellation.ThrowIfCancellationRequested();
                    double sum = 0;
                    for (int k = 0; k < variableCount; k++)
                    {
                        double diff = matrix[i, k] - matrix[j, k];
                        sum += diff * diff;
                    }
                    double distance = Math.Sqrt(sum);
                    distances[i, j] = distance;
                    distances[j, i] = distance;
                }
            }
            return distances;
        }

        /// <summary>
        /// Mean distance over every pair of leaves, one from each cluster; the leaves are row
        /// indices into distances. Returns 0 if either cluster has no leaves.
        /// </summary>
        private static double AverageLinkageDistance(ClusterNode left, ClusterNode right, double[,] distances, System.Threading.CancellationToken cancellation = default(System.Threading.CancellationToken))
        {
            double sum = 0;
            int count = 0;
            foreach (int leftLeaf in left.Leaves)
            {
                cancellation.ThrowIfCancellationRequested();
                foreach (int rightLeaf in right.Leaves)
                {
                    sum += distances[leftLeaf, rightLeaf];
                    count++;
                }
            }
            return count > 0 ? sum / count : 0;
        }

        /// <summary>
        /// Example: 0.1234 becomes "12.3%", always with a period decimal separator.
        /// </summary>
        private static string FormatPercent(double value)
        {
            return value.ToString("0.0%", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The first point whose ColorHex parses wins. Otherwise the first non-blank group name
        /// uses its configured color. Otherwise the palette slot at fallbackIndex is used, wrapping
        /// with modulo.
        /// </summary>
        private Color GetGroupColor(IEnumerable<PcaScorePoint> groupPoints, int fallbackIndex)
        {
            string groupName = "";
            foreach (PcaScorePoint point in groupPoints ?? Enumerable.Empty<PcaScorePoint>())
            {
                if (string.IsNullOrWhiteSpace(groupName) && point != null) groupName = point.GroupName;
                Color colorFromPoint;
                if (point != null && TryParseColor(point.ColorHex, out colorFromPoint)) return colorFromPoint;
            }
            Color configured;
            if (IsConfiguredSampleGroupName(groupName) && TryParseColor(AppConfig.GetSampleGroupColorHex(groupName), out configured)) return configured;
            return palette[fallbackIndex % palette.Length];
        }

        /// <summary>
        /// Accepts "CC" or "G" followed by an integer from 1 to 9, trimmed and case-insensitive, so
        /// "g01" qualifies but "G10" does not.
        /// </summary>
        private static bool IsConfiguredSampleGroupName(string groupName)
        {
            string normalized = (groupName ?? "").Trim().ToUpperInvariant();
            if (normalized == "CC") return true;
            if (normalized.Length < 2 || normalized[0] != 'G') return false;
            int groupNumber;
            return int.TryParse(normalized.Substring(1), NumberStyles.Integer, CultureInfo.InvariantCulture, out groupNumber) && groupNumber >= 1 && groupNumber <= 9;
        }

        /// <summary>
        /// Blends the color toward white instead of setting alpha, so the result stays opaque.
        /// Opacity is clamped to 0–100. Example: at 50, a channel of 0 becomes round(255 - 127.5) =
        /// 128, since Math.Round rounds halves to even.
        /// </summary>
        private Color ApplyPointOpacity(Color color)
        {
            double opacity = Math.Max(0, Math.Min(100, configuredPointOpacity)) / 100.0;
            byte blendedR = (byte)Math.Round(255 + (color.R - 255) * opacity);
            byte blendedG = (byte)Math.Round(255 + (color.G - 255) * opacity);
            byte blendedB = (byte)Math.Round(255 + (color.B - 255) * opacity);
            return Color.FromArgb(255, blendedR, blendedG, blendedB);
        }

        /// <summary>
        /// Accepts anything WPF's ColorConverter understands, such as named colors or hex.
        /// Conversion exceptions are swallowed and reported as false, with Transparent in color.
        /// </summary>
        private static bool TryParseColor(string text, out Color color)
        {
            color = Colors.Transparent;
            if (string.IsNullOrWhiteSpace(text)) return false;
            try
            {
                object converted = ColorConverter.ConvertFromString(text.Trim());
                if (converted is Color)
                {
                    color = (Color)converted;
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Runs one named analysis and reports failure by throwing InvalidOperationException with a
        /// user-facing message. For PCA, dendrogram, OPLS and volcano, that message is taken from
        /// StatusText after the run fails.
        /// </summary>
        internal async Task RunSupportStatisticsAsync(string action, string compound, string options, System.Threading.CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // Yielding at Loaded priority lets the window finish loading before its controls are
            // touched.
            if (!IsLoaded)
                await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Loaded);
            token.ThrowIfCancellationRequested();
            // Refuses to work on data that no longer matches its source Summary.
            if (!IsStatisticsSourceCurrent())
                throw new InvalidOperationException("The source Summary has changed. Run the statistical analysis again.");

            switch (action)
            {
                case "show_boxplot":
                    SelectAnalysisTab(BoxPlotTab);
                    // A blank compound only switches to the box plot tab.
                    if (!string.IsNullOrWhiteSpace(compound))
                    {
                        // Accepts the exact name or a name followed by " [" or " (". For example,
                        // "Glucose" matches "Glucose [1]". Exactly one match is required, so
                        // multi-peak compounds need their full name.
                        var matches = boxPlotPoints.Where(p => string.Equals(p.CompoundName, compound, StringComparison.OrdinalIgnoreCase) || p.CompoundName.StartsWith(compound + " [", StringComparison.OrdinalIgnoreCase) || p.CompoundName.StartsWith(compound + " (", StringComparison.OrdinalIgnoreCase)).ToList();
                        if (matches.Count == 0) throw new InvalidOperationException("The specified compound is not in the box plot. Check its name in Report Sheet.");
                        if (matches.Count > 1) throw new InvalidOperationException("This compound has multiple peaks. Specify its full name as shown in the box plot.");
                        BoxPlotPoint point = matches[0];
                        if (!point.HasValues) throw new InvalidOperationException("The specified compound has no values to display.");
                        BoxStatsGrid.SelectedItem = point;
                        BoxStatsGrid.ScrollIntoView(point);
                        UpdateSelectedBoxPlotHighlight(true);
                        boxXAxis.SetRange(point.Index - 0.65, point.Index + 0.65);
                        // Example: Min 10 and Max 20 give margin max(1.5, max(1, 1e-9)) = 1.5, so
                        // Y spans 8.5 to 21.5. The 1e-9 floor keeps a flat zero-valued box from
                        // getting an empty range.
                        double margin = Math.Max((point.Max - point.Min) * 0.15, Math.Max(Math.Abs(point.Max) * 0.05, 1e-9));
                        boxYAxis.SetRange(point.Min - margin, point.Max + margin);
                    }
                    break;

                case "show_pca":
                    if (!await RunPcaAnalysisAsync(token)) throw new InvalidOperationException(StatusText.Text);
                    break;

                case "show_dendrogram":
                    if (!await RunDendrogramAnalysisAsync(token)) throw new InvalidOperationException(StatusText.Text);
                    break;

                case "show_opls":
                case "show_volcano":
                    // options holds one group name per line; blank lines are dropped and names
                    // trimmed.
                    string[] groups = (options ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToArray();
                    // Exactly two names are required, and they must differ ignoring case.
                    if (groups.Length != 2 || string.Equals(groups[0], groups[1], StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Specify the names of two groups to compare.");
                    var actual = rawSampleGroupNames.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    if (groups.Any(g => !actual.Contains(g, StringComparer.OrdinalIgnoreCase))) throw new InvalidOperationException("A specified comparison group was not found.");
                    if (action == "show_opls")
                    {
                        // The combos receive the stored spelling of each group, not the typed one.
                        OplsGroup1Combo.SelectedItem = actual.First(g => g.Equals(groups[0], StringComparison.OrdinalIgnoreCase));
                        OplsGroup2Combo.SelectedItem = actual.First(g => g.Equals(groups[1], StringComparison.OrdinalIgnoreCase));
                        if (!await RunOplsAnalysisAsync(token)) throw new InvalidOperationException(StatusText.Text);
                    }
                    else
                    {
                        VolcanoGroup1Combo.SelectedItem = actual.First(g => g.Equals(groups[0], StringComparison.OrdinalIgnoreCase));
                        VolcanoGroup2Combo.SelectedItem = actual.First(g => g.Equals(groups[1], StringComparison.OrdinalIgnoreCase));
                        if (!await RunVolcanoAnalysisAsync(token)) throw new InvalidOperationException(StatusText.Text);
                    }
                    break;

                default:
                    throw new InvalidOperationException("Unsupported statistical analysis.");
            }
        }

        // G1 (reference) against G2 (new data): PCA distance of every sample from the G1 centre, per-compound standardized
        // difference of the G2 mean from G1, then PCA and dendrogram over the compounds that differ most.
        internal async Task<AutoPilotTrendReport> RunAutoPilotTrendAnalysisAsync(AutoPilotTrendOptions options, System.Threading.CancellationToken token)
        {
            // Yielding at Loaded priority lets the window finish loading before its controls are
            // touched.
            if (!IsLoaded)
                await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Loaded);
            token.ThrowIfCancellationRequested();
            List<Sample> samples = DataManager.Instance.Samples.ToList();
            // Converts positions in DataManager's sample list into raw-matrix columns by matching
            // report sample names case-insensitively. Out-of-range, null and unmatched samples are
            // dropped, as are duplicate columns.
            Func<IList<int>, List<int>> toColumns = indices => (indices ?? new List<int>()).Where(i => i >= 0 && i < samples.Count && samples[i] != null)
                .Select(i => rawSampleNames.FindIndex(name => string.Equals(name, samples[i].GetReportSampleName(), StringComparison.OrdinalIgnoreCase))).Where(i => i >= 0).Distinct().ToList();
            List<int> reference = toColumns(options.ReferenceSampleIndices), evaluation = toColumns(options.EvaluationSampleIndices);
            AutoPilotTrendReport report = new AutoPilotTrendReport
            {
                ExecutedAt = DateTime.Now, SourcePath = options.SourcePath ?? "", QuantMode = quantMode, PreprocessDescription = preprocessDescription,
                SampleCount = rawSampleNames.Count, CompoundCount = rawCompoundNames.Count,
                ReferenceSampleNames = reference.Select(i => rawSampleNames[i]).ToList(), EvaluationSampleNames = evaluation.Select(i => rawSampleNames[i]).ToList(),
                PcaDistanceThreshold = options.PcaDistanceThreshold, CompoundZThreshold = options.CompoundZThreshold, RequestedFocusedCompoundCount = options.FocusedCompoundCount
            };
            // At least two reference samples are always required, since the reference standard
            // deviations below need n - 1 > 0.
            int minimumReference = Math.Max(2, options.MinimumReferenceSampleCount);
            // When inputs are missing, the report is returned with only a status message and
            // Success left unset.
            if (reference.Count < minimumReference || evaluation.Count == 0 || !HasRawMatrix() || pcaRunner == null)
            {
                report.StatusMessage = string.Format(CultureInfo.InvariantCulture, "AutoPilot trend analysis needs at least {0} G1 samples and 1 G2 sample in Summary (G1={1}, G2={2}).", minimumReference, reference.Count, evaluation.Count);
                return report;
            }

            // Bounded by both the name count and the matrix rows, so a mismatch between them
            // cannot index past either.
            for (int c = 0; c < Math.Min(rawCompoundNames.Count, rawValuesByCompoundSample.GetLength(0)); c++)
            {
                List<double> g1 = GetRawValues(c, reference), g2 = GetRawValues(c, evaluation);
                // Compounds with fewer than two finite reference values or no finite new values
                // are left out of the differences.
                if (g1.Count < 2 || g2.Count == 0) continue;
                double mean1 = g1.Average(), mean2 = g2.Average(), sd1 = Math.Sqrt(g1.Sum(v => (v - mean1) * (v - mean1)) / (g1.Count - 1));
                // Difference of means in reference standard deviations. Example: G1 [10,12,14] has
                // mean 12 and sd 2, and a G2 mean of 16 gives z = 2. Zero reference spread gives
                // 0.
                double z = sd1 > 0 ? (mean2 - mean1) / sd1 : 0;
                report.CompoundDifferences.Add(new AutoPilotCompoundDifference
                {
                    CompoundIndex = c, CompoundName = rawCompoundNames[c], ReferenceMean = mean1, EvaluationMean = mean2,
                    FoldChange = mean1 != 0 ? mean2 / mean1 : double.NaN, StandardizedDifference = z, ExceedsThreshold = Math.Abs(z) >= options.CompoundZThreshold
                });
            }
            // Ranked by absolute z, largest first; the first FocusedCompoundCount entries are
            // flagged for the focused analysis.
            report.CompoundDifferences = report.CompoundDifferences.OrderByDescending(d => Math.Abs(d.StandardizedDifference)).ToList();
            foreach (AutoPilotCompoundDifference difference in report.CompoundDifferences.Take(Math.Max(0, options.FocusedCompoundCount)))
                difference.SelectedForFocusedAnalysis = true;
            report.FocusedCompoundCount = report.CompoundDifferences.Count(d => d.SelectedForFocusedAnalysis);

            // This first PCA uses the compound selection in effect before the focused selection
            // below is applied.
            PcaExecutionResult overall = await pcaRunner(GetSelectedCompoundIndices(), token).ConfigureAwait(true);
            token.ThrowIfCancellationRequested();
            if (overall == null || !overall.Success)
            {
                report.StatusMessage = "AutoPilot PCA failed: " + (overall?.ErrorMessage ?? "No valid result was returned.");
                return report;
            }
            PublishPca(overall);
            // Scores are matched back to columns by sample name; samples absent from the PCA
            // result are skipped.
            Func<int, PcaScorePoint> scoreOf = column => overall.Scores.FirstOrDefault(p => string.Equals(p.SampleName, rawSampleNames[column], StringComparison.OrdinalIgnoreCase));
            List<PcaScorePoint> g1Scores = reference.Select(scoreOf).Where(p => p != null).ToList();
            double m1 = g1Scores.Average(p => p.PC1), m2 = g1Scores.Average(p => p.PC2);
            // Standard deviations of the reference scores along PC1 and PC2, floored at 1e-12 so
            // the divisions below stay finite.
            double s1 = Math.Max(Math.Sqrt(g1Scores.Sum(p => (p.PC1 - m1) * (p.PC1 - m1)) / Math.Max(1, g1Scores.Count - 1)), 1e-12);
            double s2 = Math.Max(Math.Sqrt(g1Scores.Sum(p => (p.PC2 - m2) * (p.PC2 - m2)) / Math.Max(1, g1Scores.Count - 1)), 1e-12);
            foreach (int column in reference.Concat(evaluation))
            {
                PcaScorePoint score = scoreOf(column);
                if (score == null) continue;
                // Distance from the reference center in reference-standard-deviation units.
                // Example: center (0,0), s1 = 2, s2 = 1 and score (4,1) give sqrt(4 + 1) ≈ 2.24.
                double distance = Math.Sqrt(Math.Pow((score.PC1 - m1) / s1, 2) + Math.Pow((score.PC2 - m2) / s2, 2));
                report.SampleDistances.Add(new AutoPilotSampleDistance { SampleName = score.SampleName, PC1 = score.PC1, PC2 = score.PC2, StandardizedDistance = distance });
                // Reference samples are listed in SampleDistances but only new samples can raise
                // MaximumPcaDistance.
                if (evaluation.Contains(column)) report.MaximumPcaDistance = Math.Max(report.MaximumPcaDistance, distance);
            }
            report.IsAnomaly = report.MaximumPcaDistance >= options.PcaDistanceThreshold;

            HashSet<int> focused = new HashSet<int>(report.CompoundDifferences.Where(d => d.SelectedForFocusedAnalysis).Select(d => d.CompoundIndex));
            // Rewrites the box plot selection to exactly the focused compounds before the second
            // PCA and dendrogram runs.
            foreach (BoxPlotPoint point in boxPlotPoints) point.IsSelected = focused.Contains(point.CompoundIndex);
            BoxStatsGrid.Items.Refresh();
            UpdateCompoundSelectionState();
            report.FocusedPcaCompleted = await RunPcaAnalysisAsync(token).ConfigureAwait(true);
            report.DendrogramCompleted = await RunDendrogramAnalysisAsync(token).ConfigureAwait(true);
            // Success marks that the comparison itself completed; whether the focused PCA and
            // dendrogram succeeded is recorded in their own flags.
            report.Success = true;
            report.StatusMessage = string.Format(CultureInfo.InvariantCulture, report.IsAnomaly
                ? "G2 differs from G1: maximum PCA distance {0:0.00} >= threshold {1:0.00}."
                : "G2 is within the G1 range: maximum PCA distance {0:0.00} < threshold {1:0.00}.", report.MaximumPcaDistance, options.PcaDistanceThreshold);
            return report;
        }
    }
}
