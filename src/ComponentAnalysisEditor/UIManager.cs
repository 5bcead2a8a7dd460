/*
 * Drives a chromatogram editor's views and a single LightningChart plot from shared selection
 * state held in one lazily created instance. Sample and compound lists flow from DataManager
 * through UpdateSampleList and UpdateCompoundList into the view interfaces, and the first selected
 * sample decides which compounds are listed. UpdateChartSingle redraws every selected compound as
 * line series, area-fill polygons, baseline segments and optional peak-number labels, and it
 * records what it drew for each compound; RenderFrontSamplePreview later copies those records onto
 * another chart. Raw signals can pass through saturation correction and Gaussian smoothing before
 * display, and bands mark the displayed compound's peak ranges.
 */
using Arction.Wpf.Charting;
using Arction.Wpf.Charting.Annotations;
using Arction.Wpf.Charting.Axes;
using Arction.Wpf.Charting.SeriesXY;
using Arction.Wpf.Charting.Views.ViewXY;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using LightningChart = Arction.Wpf.Charting.LightningChart;
using SeriesPoint = Arction.Wpf.Charting.SeriesPoint;
using PointLineSeries = Arction.Wpf.Charting.SeriesXY.PointLineSeries;
using Image = System.Drawing.Image;
using Color = System.Windows.Media.Color;
using Colors = System.Windows.Media.Colors;

namespace ComponentAnalysisEditor
{
    /// <summary>
    /// Holds the view references, selection lists, parameter text boxes and chart handles that the
    /// drawing methods read. Several methods use ChartSingle, SampleView and CompoundView without a
    /// null check, so these must be assigned before those methods run.
    /// </summary>
    internal class UIManager
    {
        /// <summary>
        /// Record of the series, polygons and annotations that UpdateChartSingle added for one
        /// compound. Each list is a slice of the chart collections, so RenderFrontSamplePreview can
        /// clone a compound's drawing without redrawing it.
        /// </summary>
        private sealed class RenderedChromatogram
        {
            public CompoundData Compound;
            public List<PointLineSeries> Lines;
            public List<PolygonSeries> Fills;
            public List<AnnotationXY> Labels;
        }

        // シングルト実装
        private static UIManager instance;
        /// <summary>
        /// Created on first access. Every caller shares this one instance, so selection lists and
        /// chart references set through one window are what every other caller sees.
        /// </summary>
        public static UIManager Instance { get { if (instance == null) { instance = new UIManager(); } return instance; } }

        /// <summary>
        /// Filled by UpdateChartSingle, which clears it first, and read by
        /// RenderFrontSamplePreview. Entries exist only for compounds that had chromatogram points
        /// when the chart was drawn.
        /// </summary>
        private readonly List<RenderedChromatogram> renderedChromatograms = new List<RenderedChromatogram>();

        // Viewクラスの参照
        public ISampleView SampleView { get; set; }
        public ICompoundView CompoundView { get; set; }

        // 選択されたサンプル、化合物を保持するリスト
        public List<Sample> CurrentSelectedSamples { get; set; }
        /// <summary>
        /// Drawn in list order by UpdateChartSingle. A compound's position in this list is its
        /// stack layer, and the layer number scales its X, Y and stack offsets.
        /// </summary>
        public List<CompoundData> CurrentSelectedCompounds { get; set; }
        public List<int> SelectedCompoundIndicesTemp { get; set; }
        /// <summary>
        /// Compared by reference against the selected compounds when choosing band ranges, the
        /// peak-number compound and the band X offset.
        /// </summary>
        public CompoundData CurrentDisplayedCompound { get; set; }

        // 描画グラフの参照
        public LightningChart ChartSingle { get; set; }
        public List<PointLineSeries> LineSeriesSingle { get; set; }

        /// <summary>
        /// When BandsSingle is not null it takes precedence, both when drawing and when hiding.
        /// BandSingle is only touched when the list is null.
        /// </summary>
        public Band BandSingle { get; set; }
        public List<Band> BandsSingle { get; set; }

        //積分値からの流用
        public TextBox XTextBox { get; set; } //textBox1
        public TextBox YTextBox { get; set; } //textBox2
        public TextBox IntegralTextBox { get; set; } //textBox3
        public TextBox TextBox1 { get; set; } //sample name
        public ComboBox FrontDisplayedSampleComboBox { get; set; } //表示検量線の選択
        /// <summary>
        /// True only while UpdateFrontDisplayedSampleSelector rebinds the combo box, and exposed
        /// through IsUpdatingFrontDisplayedSampleSelector so selection handlers can tell those
        /// changes apart from user choices.
        /// </summary>
        private bool isUpdatingFrontDisplayedSampleSelector = false;

        //パラメータ
        public TextBox threshold { get; set; } //objlim_textBox
        public TextBox show_range1 { get; set; } //line_height
        public TextBox show_range2 { get; set; } //height_cutoff
        public TextBox show_range3 { get; set; } //peak_width
        /// <summary>
        /// Parsed by UpdateChartSingle as the X offset applied per stack layer, and show_range5 as
        /// the Y offset per layer. Empty or unparsable text counts as 0.
        /// </summary>
        public TextBox show_range4 { get; set; } //Alignment
        public TextBox show_range5 { get; set; } //Alignment y
        public TextBox shift_chromato { get; set; } //retention_time_shift
        public double edit_switch { get; set; } //gokei_picked_peaks_editable
        public ListBox chartcolor { get; set; }//chartcolor
        public int themec { get; set; }//display_mode
        public bool ShowRtGuide { get; set; }
        /// <summary>
        /// Trimmed and compared case-insensitively by IsSmoothedChromatogramStyle. The default
        /// "dark" is not one of the smoothed styles.
        /// </summary>
        public string ChartDisplayStyleName { get; set; } = "dark";
        public double SmoothSigma { get; set; }
        public bool IsUpdatingFrontDisplayedSampleSelector { get { return isUpdatingFrontDisplayedSampleSelector; } }
        /// <summary>
        /// When false, no chromatogram series tracks the cursor and no invisible tracker series is
        /// added.
        /// </summary>
        public bool EnableCursorTracking { get; set; }
        public Action<string> OperationStatusUpdater { get; set; }

        // 積分値からの流用
        public Boolean stack_graph { get; set; }  //default:false
        public bool UseHeightForTransitionRatio { get; set; }

        //イベント
        public event EventHandler SampleListUpdated;
        public event EventHandler ChartUpdated;
        public event EventHandler TransitionSettingsChanged;

        public void NotifyTransitionSettingsChanged()
        {
            TransitionSettingsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Copies what the most recent UpdateChartSingle drew for the first selected sample's
        /// compounds onto another chart, so the preview reflects that last redraw. The target chart
        /// is cleared even when there is no sample or nothing to copy.
        /// </summary>
        public void RenderFrontSamplePreview(LightningChart chart)
        {
            if (chart == null)
                return;

            // BeginUpdate and EndUpdate batch all changes into one redraw. The finally block keeps
            // EndUpdate paired with BeginUpdate even on the early return below.
            chart.BeginUpdate();
            try
            {
                var view = chart.ViewXY;
                view.PointLineSeries.Clear();
                view.PolygonSeries.Clear();
                view.Annotations.Clear();

                Sample firstSample = CurrentSelectedSamples?.FirstOrDefault();
                if (firstSample?.Data == null)
                    return;

                // Lookup set of the first sample's compounds. Records for compounds that belong
                // only to other selected samples are skipped.
                var compounds = new HashSet<CompoundData>(firstSample.Data);
                // All clones are bound to the target chart's first X and Y axes. UpdateChartSingle
                // also draws everything on its own first axes, so the layout carries over.
                var axisX = view.XAxes[0];
                var axisY = view.YAxes[0];

                foreach (RenderedChromatogram rendered in renderedChromatograms.Where(item => compounds.Contains(item.Compound)))
                {
                    foreach (PointLineSeries line in rendered.Lines)
                    {
                        // Each line is rebuilt on the target view from the source's points,
                        // visibility, legend flag, cursor tracking, colour, width and title.
                        var clone = new PointLineSeries(view, axisX, axisY)
                        {
                            Points = line.Points,
                            PointsVisible = line.PointsVisible,
                            ShowInLegendBox = line.ShowInLegendBox,
                            CursorTrackEnabled = line.CursorTrackEnabled
                        };
                        clone.LineStyle.Color = line.LineStyle.Color;
                        clone.LineStyle.Width = line.LineStyle.Width;
                        clone.Title.Text = line.Title.Text;
                        view.PointLineSeries.Add(clone);
                    }

                    foreach (PolygonSeries fill in rendered.Fills)
                    {
                        // Fill clones never track the cursor and never appear in the legend,
                        // matching how AddAreaFillPolygon builds the originals.
                        var clone = new PolygonSeries(view, axisX, axisY)
                        {
                            Points = fill.Points,
                            Behind = fill.Behind,
                            BorderVisible = fill.BorderVisible,
                            CursorTrackEnabled = false,
                            ShowInLegendBox = false
                        };
                        clone.Fill.Style = fill.Fill.Style;
                        clone.Fill.GradientFill = fill.Fill.GradientFill;
                        clone.Fill.Color = fill.Fill.Color;
                        view.PolygonSeries.Add(clone);
                    }

                    foreach (AnnotationXY label in rendered.Labels)
                    {
                        // Label clones take their text, position, sizing and anchor from the
                        // source. The font, alignment, shadow and interaction flags are fixed here
                        // rather than copied.
                        var clone = new AnnotationXY(view, axisX, axisY)
                        {
                            Text = label.Text,
                            Style = label.Style,
                            Sizing = label.Sizing,
                            LocationCoordinateSystem = label.LocationCoordinateSystem,
                            LocationAxisValues = label.LocationAxisValues,
                            LocationRelativeOffset = label.LocationRelativeOffset,
                            Anchor = label.Anchor,
                            AllowAnchorAdjust = false,
                            AllowResize = false,
                            AllowRotate = false,
                            Behind = false,
                            BorderVisible = false,
                            ClipInsideGraph = true,
                            KeepVisible = false,
                            Visible = true
                        };
                        clone.Fill.Style = label.Fill.Style;
                        clone.Fill.GradientFill = label.Fill.GradientFill;
                        clone.Fill.Color = label.Fill.Color;
                        clone.Shadow.Visible = false;
                        clone.TextStyle.Color = label.TextStyle.Color;
                        clone.TextStyle.Font = new WpfFont("Segoe UI Semibold", 13);
                        clone.TextStyle.HorizAlign = AlignmentHorizontal.Center;
                        clone.TextStyle.Shadow.Style = TextShadowStyle.None;
                        view.Annotations.Add(clone);
                    }
                }
            }
            finally
            {
                chart.EndUpdate();
            }
        }

        /// <summary>
        /// Only the names black, smooth_black and smooth_white select the path that draws a raw
        /// line plus a smoothed line. Null counts as empty, and any other name, including the
        /// default dark, uses the single-line path.
        /// </summary>
        public bool IsSmoothedChromatogramStyle
        {
            get
            {
                string style = (ChartDisplayStyleName ?? "").Trim().ToLowerInvariant();
                return style == "black" || style == "smooth_black" || style == "smooth_white";
            }
        }

        /// <summary>
        /// Does nothing when no updater delegate is assigned.
        /// </summary>
        public void SetOperationStatus(string message)
        {
            OperationStatusUpdater?.Invoke(message);
        }

        /// <summary>
        /// viewmodel、chromato_graphcompounddeta、AREA表示更新
        /// </summary>
        public void UpdateSampleList()
        {
            SampleView.ClearSampleList();
            // Samples are listed sorted by Name, whatever their order in DataManager. The compound
            // list is then rebuilt so it matches the current selection, and SampleListUpdated
            // fires last.
            foreach (Sample sample in DataManager.Instance.Samples.OrderBy(s => s.Name))
            {
                SampleView.AddSampleToList(sample);
            }
            UpdateCompoundList();
            SampleListUpdated?.Invoke(this, EventArgs.Empty);

        }

        /// <summary>
        /// viewmodel、chromato_graphcompounddeta、AREA表示更新
        /// </summary>
        public void UpdateCompoundList()
        {
            // With no selected sample, the compound list is emptied. The front-sample selector is
            // still refreshed, so the sample name box and the combo box clear as well.
            if (CurrentSelectedSamples == null || CurrentSelectedSamples.Count == 0)
            {
                CompoundView.ReplaceCompoundList(Array.Empty<Compound>());
                UpdateFrontDisplayedSampleSelector();
                return;
            }
            // Only the first selected sample supplies the compound list. This is why
            // SetFrontDisplayedSample moves a sample to index 0 when it changes the front sample.
            var firstSample = CurrentSelectedSamples[0];
            if (firstSample?.Data == null || firstSample.Data.Count == 0)
            {
                CompoundView.ReplaceCompoundList(Array.Empty<Compound>());
                UpdateFrontDisplayedSampleSelector();
                return;
            }
            //Make a Compound View List
            Compound[] list = firstSample.Data.Select(d => d.Compound).ToArray();

            CompoundView.ReplaceCompoundList(list);

            UpdateFrontDisplayedSampleSelector();
        }

        /// <summary>
        /// viewmodelのみ更新
        /// </summary>
        public void UpdateCompoundListParam()
        {
            // Passes the first sample's CompoundData entries instead of their Compound objects.
            // Unlike UpdateCompoundList, an empty selection neither empties the view nor refreshes
            // the front-sample selector.
            if (CurrentSelectedSamples == null || CurrentSelectedSamples.Count == 0)
                return;
            var firstSample = CurrentSelectedSamples[0];
            if (firstSample?.Data == null || firstSample.Data.Count == 0)
                return;
            CompoundView.UpdateCompoundListParam(firstSample.Data);
        }

        /// <summary>
        /// Uses the same precedence as UpdateChartSingle: the band list is hidden when it is set,
        /// and otherwise the single band is hidden.
        /// </summary>
        private void HideAreaBands()
        {
            if (BandsSingle != null)
            {
                foreach (var b in BandsSingle)
                {
                    b.Visible = false;
                }
            }
            else if (BandSingle != null)
            {
                BandSingle.Visible = false;
            }
        }


        //クロマトを1つのグラフで表示
        PointLineSeries CreateLineSeries(AxisX ax, AxisY ay, Color color, int width, string title, bool showInLegend = true, bool cursorTrack = false)
        {
            // The series is created on ChartSingle's view but not added to it; each caller adds it
            // itself. A null title becomes an empty string.
            var ps = new PointLineSeries(ChartSingle.ViewXY, ax, ay)
            {
                ShowInLegendBox = showInLegend
            };
            ps.LineStyle.Color = color;
            ps.LineStyle.Width = width;
            ps.Title.Text = title ?? string.Empty;
            ps.CursorTrackEnabled = cursorTrack;
            return ps;
        }

        /// <summary>
        /// A nonzero data-cursor mode wins, and 0 falls back to the legend mode. When the modes end
        /// up equal, the legend and cursor titles match and no extra tracker series is drawn.
        /// </summary>
        private static int GetEffectiveDataCursorMode()
        {
            return AppConfig.config_DataCursor_mode != 0 ? AppConfig.config_DataCursor_mode : AppConfig.config_Legend_mode;
        }

        /// <summary>
        /// Mode 1 shows the sample name, mode 2 the comment, and any other mode shows the sample
        /// name joined with the comment. Each falls back to the compound name when its part is
        /// empty. Example: sample S1, empty comment, compound C gives S1 in mode 1, C in mode 2 and
        /// "S1 / C" otherwise. Mode 2 with no sample name returns the compound name even when a
        /// comment exists.
        /// </summary>
        private static string GetCompoundDisplayTitle(CompoundData compound, int mode)
        {
            if (compound == null)
                return string.Empty;

            string sampleName = compound.Samplename ?? string.Empty;
            string compoundName = compound.Compound != null ? (compound.Compound.Name ?? string.Empty) : string.Empty;
            string comment = compound.Comment ?? string.Empty;

            if (mode == 1)
                return !string.IsNullOrEmpty(sampleName) ? sampleName : compoundName;
            if (mode == 2)
                return string.IsNullOrEmpty(sampleName) ? compoundName : (!string.IsNullOrEmpty(comment) ? comment : compoundName);

            if (!string.IsNullOrEmpty(sampleName))
                return !string.IsNullOrEmpty(comment) ? sampleName + " / " + comment : sampleName + " / " + compoundName;

            return compoundName;
        }

        /// <summary>
        /// Adds a fully transparent series that stays out of the legend and only carries cursor
        /// tracking. This lets the data cursor report dataCursorTitle while the visible line keeps
        /// the legend title.
        /// </summary>
        private void AddDataCursorTrackerSeries(AxisX axisX, AxisY axisY, SeriesPoint[] points, string dataCursorTitle)
        {
            if (!EnableCursorTracking)
                return;
            if (points == null || points.Length == 0)
                return;

            var tracker = CreateLineSeries(axisX, axisY, Color.FromArgb(0, 0, 0, 0), 1, dataCursorTitle, false, true);
            tracker.Points = points;
            tracker.PointsVisible = false;
            ChartSingle.ViewXY.PointLineSeries.Add(tracker);
        }

        // クロマトを1つのグラフで表示
        static bool IsLightBackground(Color c)
        {
            // Rec. 601 luma（0..1）
            double luma = (0.299 * c.R + 0.587 * c.G + 0.114 * c.B) / 255.0;
            // Example: white (255,255,255) gives luma 1.0 and counts as light, while mid grey
            // (128,128,128) gives about 0.50 and counts as dark.
            return luma >= 0.6; // 明るい背景ならtrue
        }
        /// <summary>
        /// Builds a colour from RGB with a default alpha of 200, about 78% opaque.
        /// </summary>
        static Color A(byte r, byte g, byte b, byte a = 200) { return Color.FromArgb(a, r, g, b); }
        /// <summary>
        /// Maps a colour name, trimmed and matched case-insensitively, to a darker shade on light
        /// backgrounds and a brighter one on dark backgrounds. Blank names become Yellow. Yellow
        /// and unknown names both give black on light backgrounds and yellow on dark ones, and
        /// every result has alpha 200.
        /// </summary>
        static Color PickColor(Color bg, string chromatoColor)
        {
            var name = string.IsNullOrWhiteSpace(chromatoColor) ? "Yellow" : chromatoColor.Trim();
            bool lightBg = IsLightBackground(bg);
            switch (name.ToLowerInvariant())
            {
                case "red": return lightBg ? A(155, 0, 0) : A(255, 0, 0);
                case "blue": return lightBg ? A(50, 155, 155) : A(99, 255, 255);
                case "green": return lightBg ? A(13, 155, 13) : A(33, 255, 33);
                case "purple": return lightBg ? A(128, 0, 67) : A(228, 0, 127);
                case "orange": return lightBg ? A(155, 67, 0) : A(255, 127, 0);
                case "yellow": return lightBg ? A(0, 0, 0) : A(255, 255, 0);
                case "white": return lightBg ? A(200, 200, 200) : A(255, 255, 255);
                default: return lightBg ? A(0, 0, 0) : A(255, 255, 0);
            }
        }

        static Color WithAlpha(Color c, byte a)
        {
            return Color.FromArgb(a, c.R, c.G, c.B);
        }

        /// <summary>
        /// Scans the segments in array order and returns the linear interpolation on the first
        /// segment whose X span contains x, even if the points are unsorted; segments with equal X
        /// are skipped. If no segment contains x, it returns the Y of the nearest point, and
        /// fallback only for empty input. Example: points (0,0),(2,10) with x=0.5 give t=0.25 and
        /// Y=2.5.
        /// </summary>
        static double InterpolateYAtX(SeriesPoint[] points, double x, double fallback)
        {
            if (points == null || points.Length == 0)
                return fallback;

            double best = fallback;
            double bestDistance = double.MaxValue;

            for (int i = 0; i < points.Length; i++)
            {
                double distance = Math.Abs(points[i].X - x);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = points[i].Y;
                }

                if (i == points.Length - 1)
                    continue;

                double x1 = points[i].X;
                double x2 = points[i + 1].X;
                if (Math.Abs(x2 - x1) < double.Epsilon)
                    continue;

                double min = Math.Min(x1, x2);
                double max = Math.Max(x1, x2);
                if (x < min || x > max)
                    continue;

                double t = (x - x1) / (x2 - x1);
                return points[i].Y + t * (points[i + 1].Y - points[i].Y);
            }

            return best;
        }

        /// <summary>
        /// Linear between the two baseline ends, and it extrapolates when x lies outside
        /// xFrom..xTo. A zero-width range returns the start value. Example: from (10,100) to
        /// (20,200), x=12 gives t=0.2 and Y=120.
        /// </summary>
        static double InterpolateBaselineY(double x, double xFrom, double xTo, double baselineFromY, double baselineToY)
        {
            if (Math.Abs(xTo - xFrom) < double.Epsilon)
                return baselineFromY;

            double t = (x - xFrom) / (xTo - xFrom);
            return baselineFromY + t * (baselineToY - baselineFromY);
        }

        /// <summary>
        /// Lowercases, trims and turns spaces into underscores, so "Above Start Point" becomes
        /// above_start_point. An empty value and above_baseline both map to above_zero.
        /// </summary>
        private static string NormalizeAreaFillMode(string areaValue)
        {
            string value = (areaValue ?? "").Trim().ToLowerInvariant().Replace(' ', '_');
            return value == string.Empty || value == "above_baseline" ? "above_zero" : value;
        }

        private static bool IsValidAreaBaseline(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        /// <summary>
        /// Returns true with a single Y when the mode asks for a horizontal baseline. Any mode
        /// other than the four handled here returns false, and ResolveAreaBaselineY then draws a
        /// sloped baseline from RT_From_y to RT_To_y. The start-point and end-point modes fall back
        /// to the other end's Y when their own Y is NaN or infinite.
        /// </summary>
        private static bool TryGetFlatAreaBaselineY(AreaData area, out double baselineY)
        {
            baselineY = 0;
            if (area == null)
                return false;

            switch (NormalizeAreaFillMode(area.Area_value))
            {
                case "above_zero":
                    baselineY = 0;
                    return true;
                case "above_start_point":
                    baselineY = IsValidAreaBaseline(area.RT_From_y) ? area.RT_From_y : area.RT_To_y;
                    return true;
                case "above_end_point":
                    baselineY = IsValidAreaBaseline(area.RT_To_y) ? area.RT_To_y : area.RT_From_y;
                    return true;
                // Prefers the shared end Y when both ends agree within 1e-9, then a finite
                // Baseline, and only then the lower of the two end Ys. Example: ends 5 and 8 with
                // Baseline NaN give 5.
                case "above_min_intensity":
                    if (Math.Abs(area.RT_From_y - area.RT_To_y) <= 1e-9 && IsValidAreaBaseline(area.RT_From_y))
                        baselineY = area.RT_From_y;
                    else if (IsValidAreaBaseline(area.Baseline))
                        baselineY = area.Baseline;
                    else
                        baselineY = Math.Min(area.RT_From_y, area.RT_To_y);
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Chooses a flat or sloped pair of baseline ends, then shifts both ends by the layer's
        /// stack offset and display Y offset.
        /// </summary>
        private static void ResolveAreaBaselineY(AreaData area, double displayOffsetY, double stackOffset, out double baselineFromY, out double baselineToY)
        {
            if (TryGetFlatAreaBaselineY(area, out double flatBaselineY))
            {
                baselineFromY = flatBaselineY;
                baselineToY = flatBaselineY;
            }
            else
            {
                baselineFromY = area.RT_From_y;
                baselineToY = area.RT_To_y;
            }

            baselineFromY += stackOffset + displayOffsetY;
            baselineToY += stackOffset + displayOffsetY;
        }

        /// <summary>
        /// Gives the curve's Y at an exact X, so the polygon's top edge starts and ends on the
        /// curve even when the clip bound falls between samples.
        /// </summary>
        private static PointDouble2D CreateAreaChromatogramPoint(SeriesPoint[] points, double x, double fallbackY)
        {
            double y = InterpolateYAtX(points, x, fallbackY);
            return new PointDouble2D(x, y);
        }

        /// <summary>
        /// A point within 1e-12 in X of the last added point replaces it instead of being appended.
        /// The polygon therefore never holds two consecutive vertices at the same X, and the later
        /// point wins.
        /// </summary>
        private static void AddAreaPoint(List<PointDouble2D> points, PointDouble2D point)
        {
            if (points.Count > 0 && Math.Abs(points[points.Count - 1].X - point.X) <= 1e-12)
                points[points.Count - 1] = point;
            else
                points.Add(point);
        }

        /// <summary>
        /// Top-edge lists longer than this are thinned by ReduceAreaFillTopPoints before they
        /// become a polygon.
        /// </summary>
        private const int MaxAreaFillChromatogramPointCount = 4096;

        /// <summary>
        /// Correction starts at half the saturation intensity. Each corrected point is raised by at
        /// least 1% of its magnitude or 0.1% of saturation, whichever is larger. Up to 6
        /// unsaturated points per flank feed the slope fit, and 8 sets how sharp the sigmoid rise
        /// is.
        /// </summary>
        private const double SaturationCorrectionStartRatio = 0.5;
        private const double SaturationMinimumUpliftRatio = 0.01;
        private const int SaturationFlankPointCount = 6;
        private const double SaturationSigmoidSteepness = 8.0;

        // Dense area outlines are reduced to a min/max envelope per bucket.
        private static List<PointDouble2D> ReduceAreaFillTopPoints(List<PointDouble2D> source)
        {
            if (source == null || source.Count <= MaxAreaFillChromatogramPointCount)
                return source;

            int first = 1;
            int last = source.Count - 2;
            int bucketCount = Math.Max(1, (MaxAreaFillChromatogramPointCount - 2) / 2);
            var reduced = new List<PointDouble2D>(MaxAreaFillChromatogramPointCount);
            reduced.Add(source[0]);
            for (int b = 0; b < bucketCount; b++)
            {
                // Bucket bounds are computed in long arithmetic so that b times the interior
                // length cannot overflow int. The upper bound is exclusive.
                int from = first + (int)(((long)b * (last - first + 1)) / bucketCount);
                int to = first + (int)(((long)(b + 1) * (last - first + 1)) / bucketCount);
                to = Math.Min(to, source.Count - 1);
                if (to <= from)
                    continue;

                int min = from;
                int max = from;
                for (int i = from + 1; i < to; i++)
                {
                    if (source[i].Y < source[min].Y)
                        min = i;
                    if (source[i].Y > source[max].Y)
                        max = i;
                }

                // Emitting the two extremes in their original index order keeps the outline's X
                // increasing.
                if (min <= max)
                {
                    AddAreaPoint(reduced, source[min]);
                    if (max != min)
                        AddAreaPoint(reduced, source[max]);
                }
                else
                {
                    AddAreaPoint(reduced, source[max]);
                    AddAreaPoint(reduced, source[min]);
                }
            }
            AddAreaPoint(reduced, source[source.Count - 1]);
            return reduced;
        }

        /// <summary>
        /// Builds a closed polygon: the baseline start, the curve's top edge across the area
        /// clipped to the data's X range, the baseline end, and back to the start. Returns null
        /// when the area is invalid, lies outside the data or gives too few vertices. Example: area
        /// 10..20 over data spanning 12..30 clips to 12..20.
        /// </summary>
        private static PointDouble2D[] BuildAreaFillPoints(AreaData area, SeriesPoint[] points, double displayOffsetX, double displayOffsetY, double stackOffset)
        {
            if (area == null || points == null || points.Length == 0)
                return null;

            if (area.RT_From <= 0 || area.RT_To <= 0 || area.RT_To <= area.RT_From)
                return null;

            // The layer's X display offset is applied to the stored RT bounds before clipping
            // against the point X range.
            double fillFrom = area.RT_From + displayOffsetX;
            double fillTo = area.RT_To + displayOffsetX;
            double sourceMinX = points[0].X;
            double sourceMaxX = points[0].X;
            bool sourceSorted = true;
            double previousX = points[0].X;
            // One pass finds the X range and whether X ever decreases. Unsorted input is sorted
            // later, only when needed.
            for (int i = 1; i < points.Length; i++)
            {
                double currentX = points[i].X;
                if (currentX < previousX)
                    sourceSorted = false;
                if (currentX < sourceMinX)
                    sourceMinX = currentX;
                if (currentX > sourceMaxX)
                    sourceMaxX = currentX;
                previousX = currentX;
            }

            double clippedFrom = Math.Max(fillFrom, sourceMinX);
            double clippedTo = Math.Min(fillTo, sourceMaxX);
            if (clippedTo <= clippedFrom)
                return null;

            ResolveAreaBaselineY(area, displayOffsetY, stackOffset, out double baselineFromY, out double baselineToY);
            // Baseline ends are re-evaluated at the clipped bounds, so a clipped fill keeps the
            // slope of the full baseline. Example: for area 10..20 clipped to 12, the start Y lies
            // 20% along the full baseline.
            double baseFromY = InterpolateBaselineY(clippedFrom, fillFrom, fillTo, baselineFromY, baselineToY);
            double baseToY = InterpolateBaselineY(clippedTo, fillFrom, fillTo, baselineFromY, baselineToY);

            var topPoints = new List<PointDouble2D>();
            // The first and last top points are interpolated on the curve at the clip bounds.
            // Their fallback Y only applies to empty input, which was already rejected above.
            AddAreaPoint(topPoints, CreateAreaChromatogramPoint(points, clippedFrom, baseFromY));
            for (int i = 0; i < points.Length; i++)
            {
                double x = points[i].X;
                if (x > clippedFrom && x < clippedTo)
                    AddAreaPoint(topPoints, new PointDouble2D(x, points[i].Y));
            }
            AddAreaPoint(topPoints, CreateAreaChromatogramPoint(points, clippedTo, baseToY));

            if (topPoints.Count < 2)
                return null;

            // The collecting loop kept source order, so sorting here keeps the top edge monotonic
            // in X when the source was unsorted.
            if (!sourceSorted)
                topPoints = topPoints.OrderBy(point => point.X).ToList();
            topPoints = ReduceAreaFillTopPoints(topPoints);
            var polygon = new List<PointDouble2D>(topPoints.Count + 3);
            polygon.Add(new PointDouble2D(clippedFrom, baseFromY));
            polygon.AddRange(topPoints);
            polygon.Add(new PointDouble2D(clippedTo, baseToY));
            polygon.Add(new PointDouble2D(clippedFrom, baseFromY));
            if (polygon.Count < 5)
                return null;

            return polygon.ToArray();
        }

        /// <summary>
        /// Opacity comes from AppConfig as a percentage: 0 or less draws nothing and values above
        /// 100 are clamped. Example: 50 gives 127.5, rounded away from zero to alpha 128. The fill
        /// is drawn behind the lines and kept out of the legend and cursor tracking.
        /// </summary>
        private void AddAreaFillPolygon(AxisX axisX, AxisY axisY, AreaData area, SeriesPoint[] points, double displayOffsetX, double displayOffsetY, double stackOffset, Color fillColor)
        {
            int opacity = AppConfig.config_AreaFillOpacity;
            if (opacity <= 0)
                return;
            if (opacity > 100)
                opacity = 100;

            PointDouble2D[] polygon = BuildAreaFillPoints(area, points, displayOffsetX, displayOffsetY, stackOffset);
            if (polygon == null)
                return;

            var fill = new PolygonSeries(ChartSingle.ViewXY, axisX, axisY)
            {
                Points = polygon,
                Behind = true,
                BorderVisible = false,
                CursorTrackEnabled = false,
                ShowInLegendBox = false
            };
            fill.Fill.Style = RectFillStyle.ColorOnly;
            fill.Fill.GradientFill = GradientFill.Solid;
            byte alpha = (byte)Math.Round(255 * opacity / 100.0, MidpointRounding.AwayFromZero);
            fill.Fill.Color = WithAlpha(fillColor, alpha);
            ChartSingle.ViewXY.PolygonSeries.Add(fill);
        }

        /// <summary>
        /// Maximum Y among points whose X lies in the inclusive range. Returns fallback when no
        /// point falls inside it or the input is empty.
        /// </summary>
        private static double GetMaxYInRange(SeriesPoint[] points, double xFrom, double xTo, double fallback)
        {
            if (points == null || points.Length == 0)
                return fallback;

            double max = double.NegativeInfinity;
            for (int i = 0; i < points.Length; i++)
            {
                double x = points[i].X;
                if (x < xFrom || x > xTo)
                    continue;
                if (points[i].Y > max)
                    max = points[i].Y;
            }

            return double.IsNegativeInfinity(max) ? fallback : max;
        }
        /// <summary>
        /// Height between the lowest and highest Y, never negative. Returns 0 for empty input or
        /// when every Y is NaN.
        /// </summary>
        private static double GetYSpan(SeriesPoint[] points)
        {
            if (points == null || points.Length == 0)
                return 0.0;

            double min = double.PositiveInfinity;
            double max = double.NegativeInfinity;

            for (int i = 0; i < points.Length; i++)
            {
                double y = points[i].Y;
                if (y < min)
                    min = y;
                if (y > max)
                    max = y;
            }

            if (double.IsInfinity(min) || double.IsInfinity(max))
                return 0.0;

            return Math.Max(0.0, max - min);
        }

        /// <summary>
        /// Keeps areas with positive RT bounds where RT_To exceeds RT_From, then takes the first
        /// maxPeakCount of them in list order. A result's index plus one is the peak number shown
        /// for it.
        /// </summary>
        private static List<AreaData> GetVisiblePeakAreas(CompoundData compound, int maxPeakCount)
        {
            if (compound == null || compound.Areas == null || maxPeakCount <= 0)
                return new List<AreaData>();

            return compound.Areas
                .Where(area => area != null && area.RT_From > 0 && area.RT_To > 0 && area.RT_To > area.RT_From)
                .Take(maxPeakCount)
                .ToList();
        }

        /// <summary>
        /// Uses the same validity test as GetVisiblePeakAreas but returns true as soon as a second
        /// valid area is found. With maxPeakCount of 1 or less only one area could be shown, so the
        /// answer is false.
        /// </summary>
        private static bool HasMultipleVisiblePeakAreas(CompoundData compound, int maxPeakCount)
        {
            if (compound == null || compound.Areas == null || maxPeakCount <= 1)
                return false;

            int visibleCount = 0;
            foreach (var area in compound.Areas)
            {
                if (area == null || area.RT_From <= 0 || area.RT_To <= 0 || area.RT_To <= area.RT_From)
                    continue;

                visibleCount++;
                if (visibleCount > 1)
                    return true;

                if (visibleCount >= maxPeakCount)
                    return false;
            }

            return false;
        }

        /// <summary>
        /// Picks the one compound whose peaks get number labels. The displayed compound wins when
        /// it is among the selected ones and has two or more visible areas; otherwise the last
        /// selected compound that qualifies is chosen. Null means no labels are drawn.
        /// </summary>
        private CompoundData GetPeakNumberLabelCompound(int maxPeakCount)
        {
            if (CurrentSelectedCompounds == null || CurrentSelectedCompounds.Count == 0)
                return null;

            if (CurrentDisplayedCompound != null &&
                CurrentSelectedCompounds.Any(compound => ReferenceEquals(compound, CurrentDisplayedCompound)) &&
                HasMultipleVisiblePeakAreas(CurrentDisplayedCompound, maxPeakCount))
            {
                return CurrentDisplayedCompound;
            }

            for (int i = CurrentSelectedCompounds.Count - 1; i >= 0; i--)
            {
                var compound = CurrentSelectedCompounds[i];
                if (HasMultipleVisiblePeakAreas(compound, maxPeakCount))
                    return compound;
            }

            return null;
        }

        /// <summary>
        /// Places labels below zero by the larger of 5% of the Y span and 3% of the largest
        /// absolute Y, with 1 as the fallback. Example: Y from 0 to 1000 gives max(50, 30) = 50, so
        /// labels sit at -50.
        /// </summary>
        private static double GetPeakNumberLabelY(SeriesPoint[] points)
        {
            if (points == null || points.Length == 0)
                return -1.0;

            double min = double.PositiveInfinity;
            double max = double.NegativeInfinity;
            for (int i = 0; i < points.Length; i++)
            {
                double y = points[i].Y;
                if (y < min)
                    min = y;
                if (y > max)
                    max = y;
            }

            double range = double.IsInfinity(min) || double.IsInfinity(max) ? 0.0 : Math.Max(0.0, max - min);
            double scale = double.IsInfinity(min) || double.IsInfinity(max) ? 0.0 : Math.Max(Math.Abs(min), Math.Abs(max));
            double labelOffset = Math.Max(range * 0.05, scale * 0.03);
            if (double.IsNaN(labelOffset) || double.IsInfinity(labelOffset) || labelOffset <= 0)
                labelOffset = 1.0;

            return -labelOffset;
        }

        /// <summary>
        /// Centres the number between the shifted RT bounds at the given Y on a transparent
        /// background. Invariant digits keep the text the same under any culture.
        /// </summary>
        private void AddPeakNumberLabel(AxisX axisX, AxisY axisY, AreaData area, int peakNumber, double displayOffsetX, double labelY, Color textColor)
        {
            if (ChartSingle == null)
                return;
            if (area == null)
                return;

            double fillFrom = area.RT_From + displayOffsetX;
            double fillTo = area.RT_To + displayOffsetX;

            if (fillFrom >= fillTo)
                return;

            double labelX = (fillFrom + fillTo) * 0.5;
            var annotation = new AnnotationXY(ChartSingle.ViewXY, axisX, axisY)
            {
                Text = peakNumber.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Style = AnnotationStyle.TextOnly,
                Sizing = AnnotationXYSizing.Automatic,
                LocationCoordinateSystem = CoordinateSystem.AxisValues,
                LocationAxisValues = new PointDoubleXY(labelX, labelY),
                LocationRelativeOffset = new PointDoubleXY(0, 0),
                Anchor = new PointDoubleXY(0.5, 0.5),
                AllowAnchorAdjust = false,
                AllowResize = false,
                AllowRotate = false,
                Behind = false,
                BorderVisible = false,
                ClipInsideGraph = true,
                KeepVisible = false,
                Visible = true
            };
            annotation.Fill.Style = RectFillStyle.ColorOnly;
            annotation.Fill.GradientFill = GradientFill.Solid;
            annotation.Fill.Color = Color.FromArgb(0, 255, 255, 255);
            annotation.Shadow.Visible = false;
            annotation.TextStyle.Color = textColor;
            annotation.TextStyle.Font = new WpfFont("Segoe UI Semibold", 13);
            annotation.TextStyle.HorizAlign = AlignmentHorizontal.Center;
            annotation.TextStyle.Shadow.Style = TextShadowStyle.None;
            ChartSingle.ViewXY.Annotations.Add(annotation);
        }

        /// <summary>
        /// Commas become dots before invariant parsing, so "1,5" reads as 1.5, while "1,234.5"
        /// becomes unparsable and falls back. Infinite and NaN results also return the fallback.
        /// </summary>
        private static double GetTextBoxDoubleOrDefault(TextBox box, double fallback = 0.0)
        {
            if (box == null)
                return fallback;

            string text = (box.Text ?? "").Trim().Replace(',', '.');
            if (double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double value))
            {
                if (!double.IsNaN(value) && !double.IsInfinity(value))
                    return value;
            }

            return fallback;
        }

        /// <summary>
        /// Builds a Gaussian kernel whose weights sum to 1, with radius ceil(3σ) unless a radius is
        /// given. Example: σ=1 gives radius 3 and 7 weights, with the centre weight about 0.40.
        /// </summary>
        private static double[] MakeGaussianKernel(double sigma, int radius = -1)
        {
            if (sigma <= 0) throw new ArgumentOutOfRangeException(nameof(sigma));
            if (radius < 0) radius = (int)Math.Ceiling(3.0 * sigma);

            int length = 2 * radius + 1;
            double[] k = new double[length];
            double inv2s2 = 2.0 * sigma * sigma;
            double sum = 0;

            for (int i = -radius, idx = 0; i <= radius; i++, idx++)
            {
                double v = Math.Exp(-(i * i) / inv2s2);
                k[idx] = v;
                sum += v;
            }
            for (int i = 0; i < length; i++) k[i] /= sum;
            return k;
        }

        /// <summary>
        /// Writes into dst, which must be at least as long as src; X is kept and Y is replaced by a
        /// weighted average. Near the ends, missing neighbours are dropped and the remaining
        /// weights renormalized, so edges are not pulled toward zero.
        /// </summary>
        static void GaussianSmooth(in SeriesPoint[] src, SeriesPoint[] dst, double sigma)
        {
            int n = src.Length;
            var k = MakeGaussianKernel(sigma);
            int R = (k.Length - 1) / 2;

            for (int i = 0; i < n; i++)
            {
                double acc = 0, wsum = 0;
                for (int d = -R; d <= R; d++)
                {
                    int j = i + d;
                    // The unsigned cast rejects both j < 0 and j >= n in a single comparison.
                    if ((uint)j >= (uint)n) continue;
                    double w = k[d + R];
                    acc += w * src[j].Y;
                    wsum += w;
                }
                dst[i].X = src[i].X;
                dst[i].Y = (wsum > 0) ? acc / wsum : src[i].Y;
            }
        }

        /// <summary>
        /// Finds each run of consecutive finite points at or above half the saturation intensity
        /// and hands it to TryCorrectSaturatedRun. The source array is never changed: one clone is
        /// shared by all successful runs, and the original is returned if no run is corrected.
        /// Example: saturation 1000 makes 500 the threshold.
        /// </summary>
        internal static SeriesPoint[] CreateSaturationCorrectedPoints(SeriesPoint[] source, double saturationIntensity)
        {
            if (source == null || source.Length < 3 || double.IsNaN(saturationIntensity) || double.IsInfinity(saturationIntensity) || saturationIntensity <= 0)
                return source;

            double correctionStart = saturationIntensity * SaturationCorrectionStartRatio;
            if (double.IsNaN(correctionStart) || double.IsInfinity(correctionStart) || correctionStart <= 0)
                return source;

            SeriesPoint[] corrected = null;
            int i = 0;
            while (i < source.Length)
            {
                if (!IsFinitePoint(source[i]) || source[i].Y < correctionStart)
                {
                    i++;
                    continue;
                }

                int runStart = i;
                while (i + 1 < source.Length && IsFinitePoint(source[i + 1]) && source[i + 1].Y >= correctionStart)
                    i++;
                int runEnd = i;

                var target = corrected ?? (SeriesPoint[])source.Clone();
                if (TryCorrectSaturatedRun(source, target, runStart, runEnd, saturationIntensity, correctionStart))
                    corrected = target;
                // Steps past the run's last point; the next point was already seen to be below the
                // threshold or non-finite.
                i++;
            }

            return corrected ?? source;
        }

        /// <summary>
        /// Replaces a flattened top with a sigmoid rise and fall between the unsaturated points on
        /// each side of the run. It returns false without writing to target when the run touches
        /// either end of the array, an anchor is saturated or non-finite, or X does not strictly
        /// increase across the run.
        /// </summary>
        private static bool TryCorrectSaturatedRun(
            SeriesPoint[] source,
            SeriesPoint[] target,
            int runStart,
            int runEnd,
            double saturationIntensity,
            double correctionStart)
        {
            int anchorLeft = runStart - 1;
            int anchorRight = runEnd + 1;
            if (anchorLeft < 0 || anchorRight >= source.Length)
                return false;

            SeriesPoint left = source[anchorLeft];
            SeriesPoint right = source[anchorRight];
            if (!IsFinitePoint(left) || !IsFinitePoint(right) ||
                left.Y >= correctionStart || right.Y >= correctionStart ||
                right.X <= left.X)
            {
                return false;
            }

            for (int i = anchorLeft + 1; i <= anchorRight; i++)
            {
                if (!IsFinitePoint(source[i]) || source[i].X <= source[i - 1].X)
                    return false;
            }

            // A fitted flank only counts if it rises into the run on the left and falls out of it
            // on the right.
            bool hasLeftSlope = TryEstimateSaturationFlankSlope(source, anchorLeft, -1, correctionStart, out double leftSlope) && leftSlope > 0;
            bool hasRightSlope = TryEstimateSaturationFlankSlope(source, anchorRight, 1, correctionStart, out double rightSlope) && rightSlope < 0;

            // The apex defaults to the run's midpoint in X. It moves to the crossing of the two
            // flank lines when both slopes exist and the crossing lies inside the run. Example: a
            // left line through (0,100) with slope 50 and a right line through (10,100) with slope
            // -50 cross at x=5.
            double valleyX = (source[runStart].X + source[runEnd].X) * 0.5;
            if (hasLeftSlope && hasRightSlope)
            {
                double denominator = leftSlope - rightSlope;
                if (Math.Abs(denominator) > 1e-20)
                {
                    double estimated = (right.Y - left.Y + leftSlope * left.X - rightSlope * right.X) / denominator;
                    if (!double.IsNaN(estimated) && !double.IsInfinity(estimated) &&
                        estimated >= source[runStart].X && estimated <= source[runEnd].X)
                    {
                        valleyX = estimated;
                    }
                }
            }

            // The apex snaps to the run point nearest that X, so the peak lands on a real sample.
            int nearestIndex = runStart;
            double nearestDistance = Math.Abs(source[runStart].X - valleyX);
            for (int i = runStart + 1; i <= runEnd; i++)
            {
                double distance = Math.Abs(source[i].X - valleyX);
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearestIndex = i;
                }
            }

            double valleyPhysicalX = source[nearestIndex].X;
            if (valleyPhysicalX <= left.X || valleyPhysicalX >= right.X)
                return false;

            double sourceRunMax = source[runStart].Y;
            for (int i = runStart + 1; i <= runEnd; i++)
                sourceRunMax = Math.Max(sourceRunMax, source[i].Y);

            // The peak height is the average of the flank lines extended to the apex. When neither
            // flank gives a value, it uses topY, which is at least the saturation level and
            // normally 5% above the run's maximum.
            double valley = 0.0;
            int valleyCount = 0;
            if (hasLeftSlope)
            {
                double projected = left.Y + leftSlope * (valleyPhysicalX - left.X);
                if (!double.IsNaN(projected) && !double.IsInfinity(projected))
                {
                    valley += projected;
                    valleyCount++;
                }
            }
            if (hasRightSlope)
            {
                double projected = right.Y + rightSlope * (valleyPhysicalX - right.X);
                if (!double.IsNaN(projected) && !double.IsInfinity(projected))
                {
                    valley += projected;
                    valleyCount++;
                }
            }
            if (valleyCount > 0)
                valley /= valleyCount;

            double computedTop = sourceRunMax <= 1.712088699868872E+308 ? sourceRunMax * 1.05 : sourceRunMax;
            double topY = Math.Max(saturationIntensity, computedTop);
            if (valleyCount == 0 || double.IsNaN(valley) || double.IsInfinity(valley))
                valley = topY;

            // The apex is capped at 20 times the larger of the saturation level and the run's
            // maximum, so steep flank fits cannot produce an unbounded peak.
            double valleyLowerBound = Math.Max(saturationIntensity, sourceRunMax);
            double maxPhysicalValley = valleyLowerBound <= double.MaxValue / 20.0
                ? valleyLowerBound * 20.0
                : double.MaxValue;

            // Starting from the bounded apex, each point raises requiredPeakTop to the height the
            // sigmoid must reach for that point to end above its raw Y plus the minimum uplift.
            double boundedTop = Math.Min(maxPhysicalValley, Math.Max(topY, valley));
            double requiredPeakTop = boundedTop;
            for (int i = runStart; i <= runEnd; i++)
            {
                double anchorY;
                double sigmoid;
                if (i <= nearestIndex)
                {
                    anchorY = left.Y;
                    sigmoid = SaturationSigmoid01((source[i].X - left.X) / (valleyPhysicalX - left.X));
                }
                else
                {
                    anchorY = right.Y;
                    sigmoid = SaturationSigmoid01((right.X - source[i].X) / (right.X - valleyPhysicalX));
                }

                // Points where the sigmoid is near zero would demand an enormous apex, so they are
                // left to the final floor instead.
                if (sigmoid <= 1e-12)
                    continue;

                double sourceMinimumUplift = Math.Max(Math.Abs(source[i].Y) * SaturationMinimumUpliftRatio, saturationIntensity * 0.001);
                double sourceTarget = source[i].Y <= double.MaxValue - sourceMinimumUplift
                    ? source[i].Y + sourceMinimumUplift
                    : source[i].Y;
                double requiredTop = anchorY + (sourceTarget - anchorY) / sigmoid;
                if (double.IsNaN(requiredTop) || double.IsInfinity(requiredTop))
                    continue;

                requiredPeakTop = Math.Max(requiredPeakTop, requiredTop);
            }

            double peakY = Math.Min(maxPhysicalValley, requiredPeakTop);

            // Points up to the apex rise from the left anchor, and later points fall toward the
            // right anchor, each scaled by the sigmoid of its normalized distance. Every point is
            // then floored at its raw Y plus the minimum uplift. Example: saturation 1000 and raw
            // Y 1000 give a floor of 1010.
            for (int i = runStart; i <= runEnd; i++)
            {
                double reconstructed;
                if (i <= nearestIndex)
                {
                    double normalized = (source[i].X - left.X) / (valleyPhysicalX - left.X);
                    reconstructed = left.Y + (peakY - left.Y) * SaturationSigmoid01(normalized);
                }
                else
                {
                    double normalized = (right.X - source[i].X) / (right.X - valleyPhysicalX);
                    reconstructed = right.Y + (peakY - right.Y) * SaturationSigmoid01(normalized);
                }

                double sourceMinimumUplift = Math.Max(Math.Abs(source[i].Y) * SaturationMinimumUpliftRatio, saturationIntensity * 0.001);
                double sourceUpperBound = source[i].Y <= double.MaxValue - sourceMinimumUplift
                    ? source[i].Y + sourceMinimumUplift
                    : source[i].Y;
                target[i].Y = Math.Max(sourceUpperBound, reconstructed);
            }

            return true;
        }

        /// <summary>
        /// Least-squares slope over up to six consecutive unsaturated points, walking away from the
        /// anchor in the given direction. The walk stops at the first saturated or non-finite point
        /// and needs at least two points. X is measured from the anchor. Example: points
        /// (0,0),(1,2),(2,4) give slope 2.
        /// </summary>
        private static bool TryEstimateSaturationFlankSlope(
            SeriesPoint[] source,
            int anchorIndex,
            int direction,
            double correctionStart,
            out double slope)
        {
            slope = 0.0;
            double xMean = source[anchorIndex].X;
            double sumX = 0.0, sumY = 0.0, sumXX = 0.0, sumXY = 0.0;
            int count = 0;

            for (int i = anchorIndex; i >= 0 && i < source.Length && count < SaturationFlankPointCount; count++, i += direction)
            {
                SeriesPoint point = source[i];
                if (!IsFinitePoint(point) || point.Y >= correctionStart)
                    break;

                double dx = point.X - xMean;
                sumX += dx;
                sumY += point.Y;
                sumXX += dx * dx;
                sumXY += dx * point.Y;
            }

            if (count < 2)
                return false;

            // A zero denominator means every point used shares one X, so no slope is returned.
            double denominator = count * sumXX - sumX * sumX;
            if (Math.Abs(denominator) <= 1e-20)
                return false;

            slope = (count * sumXY - sumX * sumY) / denominator;
            return !double.IsNaN(slope) && !double.IsInfinity(slope);
        }

        /// <summary>
        /// Logistic curve on the input clamped to 0..1, rescaled so 0 maps exactly to 0 and 1 to 1.
        /// The input 0.5 maps to 0.5, and steepness 8 keeps the middle steep and the ends flat.
        /// </summary>
        private static double SaturationSigmoid01(double value)
        {
            double normalized = Math.Max(0, Math.Min(1, value));
            double zero = 1.0 / (1.0 + Math.Exp(SaturationSigmoidSteepness / 2.0));
            double one = 1.0 / (1.0 + Math.Exp(-SaturationSigmoidSteepness / 2.0));
            double raw = 1.0 / (1.0 + Math.Exp(-SaturationSigmoidSteepness * (normalized - 0.5)));
            return (raw - zero) / (one - zero);
        }

        private static bool IsFinitePoint(SeriesPoint point)
        {
            return !double.IsNaN(point.X) && !double.IsInfinity(point.X) &&
                   !double.IsNaN(point.Y) && !double.IsInfinity(point.Y);
        }

        /// <summary>
        /// Saturation correction runs first, then Gaussian smoothing into a new array. A NaN or
        /// infinite sigma falls back to AppConfig's value, and any other sigma is clamped to
        /// 0.2..10, so a negative sigma becomes 0.2.
        /// </summary>
        internal static SeriesPoint[] CreateProcessedChromatogramPoints(SeriesPoint[] source, double saturationIntensity, double sigma)
        {
            if (source == null || source.Length == 0)
                return source;

            SeriesPoint[] corrected = CreateSaturationCorrectedPoints(source, saturationIntensity);
            double effectiveSigma = double.IsNaN(sigma) || double.IsInfinity(sigma)
                ? AppConfig.GetSmoothSigma()
                : Math.Max(0.2, Math.Min(10.0, sigma));

            var output = new SeriesPoint[corrected.Length];
            GaussianSmooth(corrected, output, effectiveSigma);
            return output;
        }

        /// <summary>
        /// 単一グラフを更新
        /// </summary>
        public void UpdateChartSingle()
        {
            // Rebuilds the whole plot. Every selected compound, up to 1000, becomes a layer with
            // its own X, Y and stack offsets and is drawn as lines, area fills, baseline segments
            // and peak numbers, and the series added for it are recorded for
            // RenderFrontSamplePreview. Bands and Y-axis formatting are set afterwards, and
            // ChartUpdated fires even on an early exit.
            renderedChromatograms.Clear();
            ChartSingle.BeginUpdate();
            bool smoothedStyle = Instance.IsSmoothedChromatogramStyle;
            try
            {
                ChartSingle.ViewXY.PointLineSeries.Clear();
                ChartSingle.ViewXY.PolygonSeries.Clear();
                ChartSingle.ViewXY.Annotations.Clear();

                // With nothing selected, the chart stays cleared and the bands are hidden. The
                // finally block still runs EndUpdate and raises ChartUpdated.
                if (CurrentSelectedCompounds == null || CurrentSelectedCompounds.Count == 0)
                {
                    HideAreaBands();
                    return;
                }

                int compoundsCount = CurrentSelectedCompounds.Count;

                var ax = ChartSingle.ViewXY.XAxes[0];
                var ay = ChartSingle.ViewXY.YAxes[0];
                Color bg = ChartSingle.ViewXY.GraphBackground.Color;

                // Collects the comment base names that map to two or more distinct transition
                // identities among the selected compounds. Grouping and lookup are ordinal.
                var conflictedBaseNames = new HashSet<string>(
                    CurrentSelectedCompounds
                        .GroupBy(TransitionSettings.CommentBaseName)
                        .Where(group => group.Select(c => TransitionSettings.Identity(c)).Distinct().Count() > 1)
                        .Select(group => group.Key),
                    StringComparer.Ordinal);

                int si = 0;
                int NUM = CompoundData.GetConfiguredMaxAreaCount();

                // Per-layer offsets from the alignment text boxes: layer n is shifted by n times
                // each value, so layer 0 never moves. Example: an X value of 0.5 moves the third
                // compound 1.0 to the right.
                double alignmentXForCurrentStack = GetTextBoxDoubleOrDefault(show_range4, 0.0);
                double yOffsetPerStack = GetTextBoxDoubleOrDefault(show_range5, 0.0);
                double displayedYOffset = 0.0;

                // At most one compound gets peak numbers. The lowest label position found during
                // the loop later lowers the Y axis minimum.
                CompoundData peakNumberLabelCompound = GetPeakNumberLabelCompound(NUM);
                Color peakNumberTextColor = IsLightBackground(bg) ? Colors.Black : Colors.White;
                double peakNumberLabelLimYMin = double.PositiveInfinity;

                foreach (CompoundData compoundData in CurrentSelectedCompounds)
                {

                    // Collection counts are taken before drawing this compound, so the series
                    // added for it can be sliced off afterwards for renderedChromatograms.
                    int beforeLines = ChartSingle.ViewXY.PointLineSeries.Count;
                    int beforeFills = ChartSingle.ViewXY.PolygonSeries.Count;
                    int beforeLabels = ChartSingle.ViewXY.Annotations.Count;
                    int layerIndex = si;

                    // Compounds beyond the first 1000 are not drawn.
                    if (++si > 1000) { break; }

                    double displayOffsetX = alignmentXForCurrentStack * layerIndex;
                    double displayOffsetY = yOffsetPerStack * layerIndex;

                    double stackOffset = 0.0;
                    if (stack_graph)
                        stackOffset = layerIndex * 1000;

                    // Keeps the displayed compound's layer X offset so the bands set after the
                    // loop line up with where its peaks are drawn.
                    if (ReferenceEquals(compoundData, CurrentDisplayedCompound))
                        displayedYOffset = displayOffsetX;

                    // Line width drops as more compounds are shown: 3 for fewer than 5 compounds,
                    // 2 for fewer than 200, and 1 from 200 up.
                    compoundData.Chromato_line = compoundsCount < 5 ? 3 : (compoundsCount < 200 ? 2 : 1);

                    string legendTitle = GetCompoundDisplayTitle(compoundData, AppConfig.config_Legend_mode);
                    string dataCursorTitle = GetCompoundDisplayTitle(compoundData, GetEffectiveDataCursorMode());

                    // 同名異Transitionのピークは「どちらのレンジか」を
                    // レジェンドで区別できるようにする(コメント・モードに関係なく)。
                    bool hasDuplicatedLabel = conflictedBaseNames.Contains(TransitionSettings.CommentBaseName(compoundData));
                    if (hasDuplicatedLabel)
                    {
                        string labelSuffix = " | " + TransitionSettings.TransitionLabel(compoundData);
                        legendTitle += labelSuffix;
                        dataCursorTitle += labelSuffix;
                    }

                    // A separate tracker is used only when the cursor title differs from the
                    // legend title; otherwise the visible line itself tracks the cursor.
                    bool showDataCursorTracker = EnableCursorTracking && !string.Equals(legendTitle, dataCursorTitle, StringComparison.Ordinal);
                    bool showLegendChromatogram = EnableCursorTracking && !showDataCursorTracker;

                    // クロマトグラフ描画ブロック
                    if (compoundData.SeriesPoints != null && compoundData.SeriesPoints.Length != 0)
                    {

                        Color currentColor = PickColor(bg, compoundData.Chromato_color);
                        bool useProcessedPeakArea = AppConfig.GetUseProcessedChromatogramForQuantitation();

                        SeriesPoint[] rawDisplayPoints = compoundData.SeriesPoints;
                        // Processed points are computed only when the style draws a smoothed line
                        // or quantitation uses processed data. Otherwise the raw array stands in
                        // for both.
                        SeriesPoint[] processedDisplayPoints = smoothedStyle || useProcessedPeakArea
                            ? compoundData.GetProcessedChromatogramPoints()
                            : rawDisplayPoints;

                        double pointOffsetX = compoundData.Alignment + displayOffsetX;
                        double pointOffsetY = compoundData.Y_Alignment + stackOffset + displayOffsetY;

                        // Unshifted data reuses the stored array. Any offset copies it in
                        // parallel, and each iteration writes only its own index.
                        SeriesPoint[] ptsRaw = pointOffsetX == 0 && pointOffsetY == 0
                            ? rawDisplayPoints
                            : new SeriesPoint[rawDisplayPoints.Length];

                        if (ptsRaw != rawDisplayPoints)
                        {
                            System.Threading.Tasks.Parallel.For(0, rawDisplayPoints.Length, i =>
                            {
                                var pt = rawDisplayPoints[i];
                                ptsRaw[i].X = pt.X + pointOffsetX;
                                ptsRaw[i].Y = pt.Y + pointOffsetY;
                            });
                        }

                        SeriesPoint[] ptsProcessed;
                        // Reference comparison: when no processing happened, the shifted raw array
                        // is reused instead of shifting a second copy.
                        if (processedDisplayPoints == rawDisplayPoints)
                            ptsProcessed = ptsRaw;
                        else if (pointOffsetX == 0 && pointOffsetY == 0)
                            ptsProcessed = processedDisplayPoints;
                        else
                        {
                            ptsProcessed = new SeriesPoint[processedDisplayPoints.Length];
                            System.Threading.Tasks.Parallel.For(0, processedDisplayPoints.Length, i =>
                            {
                                var pt = processedDisplayPoints[i];
                                ptsProcessed[i].X = pt.X + pointOffsetX;
                                ptsProcessed[i].Y = pt.Y + pointOffsetY;
                            });
                        }

                        // The quantitation setting decides which curve the main line, the fill
                        // polygons, the peak-label height and the cursor tracker follow.
                        SeriesPoint[] displayPoints = useProcessedPeakArea ? ptsProcessed : ptsRaw;
                        compoundData.Alignmentt = -compoundData.Alignment;

                        // ここから:平滑化データを使う
                        if (smoothedStyle)
                        {
                            // まず従来の生波形
                            var rawLine = CreateLineSeries(ax, ay, WithAlpha(currentColor, AppConfig.GetRawChromatogramLineAlpha()), Math.Max(1, compoundData.Chromato_line - 1), legendTitle, true, showLegendChromatogram);
                            rawLine.Points = ptsRaw;
                            ChartSingle.ViewXY.PointLineSeries.Add(rawLine);

                            // 平滑化波形
                            var smLine = CreateLineSeries(ax, ay, WithAlpha(currentColor, 255), compoundData.Chromato_line + 1, legendTitle + " (smoothed)", true, showLegendChromatogram);
                            smLine.Points = ptsProcessed;
                            ChartSingle.ViewXY.PointLineSeries.Add(smLine);

                            if (showDataCursorTracker)
                                AddDataCursorTrackerSeries(ax, ay, displayPoints, dataCursorTitle);
                        }
                        else
                        {
                            var mainLine = CreateLineSeries(ax, ay, WithAlpha(currentColor, 200), Math.Max(1, compoundData.Chromato_line), legendTitle, true, showLegendChromatogram);
                            mainLine.Points = displayPoints;
                            ChartSingle.ViewXY.PointLineSeries.Add(mainLine);

                            if (showDataCursorTracker)
                                AddDataCursorTrackerSeries(ax, ay, displayPoints, dataCursorTitle);
                        }

                        // AreaData
                        if (compoundData.Areas != null && compoundData.Areas.Count > 0)
                        {
                            // Areas beyond the configured count are dropped. Peak numbers appear
                            // only for the chosen compound, and only when it has two or more
                            // visible areas.
                            List<AreaData> visibleAreas = GetVisiblePeakAreas(compoundData, NUM);
                            bool showPeakNumbers = ReferenceEquals(compoundData, peakNumberLabelCompound) && visibleAreas.Count > 1;
                            double peakNumberLabelY = showPeakNumbers ? GetPeakNumberLabelY(displayPoints) : 0.0;
                            // Records twice the label's depth below zero as the lowest Y the axis
                            // must show. Example: a label at -50 records -100.
                            if (showPeakNumbers)
                                peakNumberLabelLimYMin = Math.Min(peakNumberLabelLimYMin, peakNumberLabelY - Math.Abs(peakNumberLabelY));

                            for (int i = 0; i < visibleAreas.Count; i++)
                            {
                                var area = visibleAreas[i];
                                AddAreaFillPolygon(ax, ay, area, displayPoints, displayOffsetX, displayOffsetY, stackOffset, currentColor);

                                // A width-5 segment joins the area's two baseline ends over the
                                // fill. It stays out of the legend and cursor tracking.
                                PointLineSeries ad = new PointLineSeries(ChartSingle.ViewXY, ax, ay);
                                ad.ShowInLegendBox = false;
                                ad.LineStyle.Color = WithAlpha(currentColor, 255);
                                ad.LineStyle.Width = 5;
                                ad.Title.Text = "";
                                ad.CursorTrackEnabled = false;

                                ResolveAreaBaselineY(area, displayOffsetY, stackOffset, out double areaLineBaselineFromY, out double areaLineBaselineToY);
                                ad.Points = new SeriesPoint[]
                                {
                                    new SeriesPoint{ X = area.RT_From + displayOffsetX, Y = areaLineBaselineFromY },
                                    new SeriesPoint{ X = area.RT_To   + displayOffsetX, Y = areaLineBaselineToY }
                                };

                                ChartSingle.ViewXY.PointLineSeries.Add(ad);

                                if (showPeakNumbers)
                                    AddPeakNumberLabel(ax, ay, area, i + 1, displayOffsetX, peakNumberLabelY, peakNumberTextColor);
                            }
                        }
                        else if (compoundData.RT_From > 0 && compoundData.RT_To > 0 && compoundData.RT_To > compoundData.RT_From)
                        {
                            var area = new AreaData
                            {
                                RT_From = compoundData.RT_From,
                                RT_To = compoundData.RT_To,
                                RT_From_y = compoundData.RT_From_y,
                                RT_To_y = compoundData.RT_To_y,
                                Area_value = compoundData.Area_value,
                                Baseline = compoundData.Baseline
                            };
                            AddAreaFillPolygon(ax, ay, area, displayPoints, displayOffsetX, displayOffsetY, stackOffset, currentColor);

                            PointLineSeries ad = new PointLineSeries(ChartSingle.ViewXY, ax, ay);
                            ad.ShowInLegendBox = false;
                            ad.LineStyle.Color = WithAlpha(currentColor, 255);
                            ad.LineStyle.Width = 5;
                            ad.Title.Text = "";
                            ad.CursorTrackEnabled = false;

                            ResolveAreaBaselineY(area, displayOffsetY, stackOffset, out double areaLineBaselineFromY, out double areaLineBaselineToY);
                            ad.Points = new SeriesPoint[]
                            {
                                new SeriesPoint{ X = compoundData.RT_From + displayOffsetX, Y = areaLineBaselineFromY },
                                new SeriesPoint{ X = compoundData.RT_To   + displayOffsetX, Y = areaLineBaselineToY }
                            };

                            ChartSingle.ViewXY.PointLineSeries.Add(ad);
                        }

                        // Recorded only when the compound had points. Each slice holds every line,
                        // fill and label added since the counts were taken.
                        renderedChromatograms.Add(new RenderedChromatogram
                        {
                            Compound = compoundData,
                            Lines = ChartSingle.ViewXY.PointLineSeries.Skip(beforeLines).ToList(),
                            Fills = ChartSingle.ViewXY.PolygonSeries.Skip(beforeFills).ToList(),
                            Labels = ChartSingle.ViewXY.Annotations.Skip(beforeLabels).ToList()
                        });
                    }
                }
                // 積分値からの流用,band
                if (!double.IsPositiveInfinity(peakNumberLabelLimYMin) && ay.Minimum > peakNumberLabelLimYMin)
                {
                    ay.Minimum = peakNumberLabelLimYMin;
                }
                // Band j shows the displayed compound's j-th area shifted by that compound's layer
                // X offset. Bands past the configured count or past the available areas are
                // hidden.
                if (BandsSingle != null)
                {
                    // 表示中化合物のピークレンジ
                    for (int j = 0; j < BandsSingle.Count; j++)
                    {
                        if (CurrentDisplayedCompound != null &&
                            CurrentDisplayedCompound.Areas != null &&
                            j < NUM && j < CurrentDisplayedCompound.Areas.Count)
                        {
                            var area = CurrentDisplayedCompound.Areas[j];
                            BandsSingle[j].Visible = true;
                            BandsSingle[j].ValueBegin = area.TimeFrom + displayedYOffset;
                            BandsSingle[j].ValueEnd = area.TimeTo + displayedYOffset;
                        }
                        else
                        {
                            BandsSingle[j].Visible = false;
                        }
                    }
                }
                else if (CurrentDisplayedCompound != null && (CurrentDisplayedCompound.TimeTo - CurrentDisplayedCompound.TimeFrom) > 0)
                {
                    // 単一Bandの場合
                    BandSingle.Visible = true;
                    BandSingle.ValueBegin = CurrentDisplayedCompound.TimeFrom + displayedYOffset;
                    BandSingle.ValueEnd = CurrentDisplayedCompound.TimeTo + displayedYOffset;
                }
                else
                {
                    HideAreaBands();
                }
                // Every Y axis gets fixed scientific labels such as 1.5E+03 and a hidden title.
                // Only the first axis keeps its grid lines.
                for (int yi = 0; yi < ChartSingle.ViewXY.YAxes.Count; yi++)
                {
                    var yaxis = ChartSingle.ViewXY.YAxes[yi];
                    yaxis.AutoFormatLabels = false;
                    yaxis.LabelsNumberFormat = "0.0E+00";
                    if (yi != 0)
                    {
                        yaxis.MinorGrid.Visible = false;
                        yaxis.MajorGrid.Visible = false;
                    }
                    yaxis.Title.Visible = false;
                }
            }
            finally
            {
                // EndUpdate runs before ChartUpdated, so listeners see the finished chart.
                ChartSingle.EndUpdate();
                ChartUpdated?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// 選択された化合物の変更を反映
        /// </summary>
        public void SaveCompoundTempSelected()
        {
            // SetFrontDisplayedSample calls this before rebuilding the compound list and calls
            // ApplyCompoundTempSelected afterwards.
            CompoundView.SaveTmpSelected();
        }

        public void ApplyCompoundTempSelected()
        {
            CompoundView.ApplyTempSelected();
        }

        /// <summary>
        /// Shows the first selected sample's name and rebinds the combo box to an array copy of the
        /// selection, with that sample selected. The combo box is enabled only when two or more
        /// samples are selected.
        /// </summary>
        public void UpdateFrontDisplayedSampleSelector()
        {
            Sample firstSample = null;
            if (CurrentSelectedSamples != null && CurrentSelectedSamples.Count > 0)
                firstSample = CurrentSelectedSamples[0];

            if (TextBox1 != null)
                TextBox1.Text = firstSample == null ? "" : firstSample.Name;

            if (FrontDisplayedSampleComboBox == null)
                return;

            // The flag stays raised while ItemsSource and SelectedItem change, and the finally
            // block clears it even if binding throws.
            isUpdatingFrontDisplayedSampleSelector = true;
            try
            {
                FrontDisplayedSampleComboBox.ItemsSource = null;
                FrontDisplayedSampleComboBox.ItemsSource = CurrentSelectedSamples == null ? null : CurrentSelectedSamples.ToArray();
                FrontDisplayedSampleComboBox.SelectedItem = firstSample;
                FrontDisplayedSampleComboBox.IsEnabled = CurrentSelectedSamples != null && CurrentSelectedSamples.Count > 1;
            }
            finally
            {
                isUpdatingFrontDisplayedSampleSelector = false;
            }
        }

        /// <summary>
        /// Makes a known sample the first selected one, since that sample drives the compound list
        /// and the preview. The call is ignored for samples not in DataManager or ones the sample
        /// view cannot select. A sample that is already first only refreshes the selector.
        /// </summary>
        public void SetFrontDisplayedSample(Sample sample)
        {
            if (sample == null || !DataManager.Instance.Samples.Any(item => ReferenceEquals(item, sample)))
                return;
            if (SampleView == null || !SampleView.EnsureSampleSelected(sample))
                return;

            int currentIndex = CurrentSelectedSamples == null ? -1 : CurrentSelectedSamples.FindIndex(item => ReferenceEquals(item, sample));
            if (currentIndex == 0)
            {
                UpdateFrontDisplayedSampleSelector();
                return;
            }

            // The compound selection is saved before the list is rebuilt from the new first sample
            // and reapplied after it.
            SaveCompoundTempSelected();
            // A new list is built instead of editing the current one in place. A sample not yet in
            // the selection is inserted at the front without removing anything.
            var reordered = CurrentSelectedSamples == null ? new List<Sample>() : new List<Sample>(CurrentSelectedSamples);
            if (currentIndex >= 0)
                reordered.RemoveAt(currentIndex);
            reordered.Insert(0, sample);
            CurrentSelectedSamples = reordered;

            UpdateCompoundList();
            UpdateCompoundListParam();
            ApplyCompoundTempSelected();
            UpdateFrontDisplayedSampleSelector();
        }
    }
}
