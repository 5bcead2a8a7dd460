/*
 * Lets the user pick a sample and one of its compound chromatograms, runs an AI inspection for
 * that pair on a background task, and shows the result in three charts plus a candidate grid and a
 * metadata grid. Loading fills the sample and compound combo boxes and then starts
 * RefreshInspectionAsync. Each refresh bumps a shared generation counter, so only the newest
 * finished task may update the controls. The applied result is kept in currentResult for redraws,
 * axis fitting and copying. Theme settings are re-read on load, on each activation and before each
 * render, and a change in dark mode, white chart background or smoothing redraws the charts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media;
using Arction.Wpf.Charting;
using Arction.Wpf.Charting.Axes;
using Arction.Wpf.Charting.SeriesXY;
using Arction.Wpf.Charting.Views.ViewXY;
using Microsoft.Win32;

namespace ComponentAnalysisEditor
{
    /// <summary>
    /// AI inspector. It never applies inference results and never writes to the
    /// component table, peak generation fields, quantitation fields, or audit-trail data.
    /// </summary>
    public partial class AiInspectorWindow : Window
    {
        /// <summary>
        /// Compound data whose sample and compound are preselected the first time the lists are
        /// filled; null falls back to the first sample and the checked or first compound.
        /// </summary>
        private readonly CompoundData preferredData;
        /// <summary>
        /// Set while the combo boxes are being refilled, so their SelectionChanged handlers start
        /// no refresh halfway through; the code that refills them starts a single refresh
        /// afterwards.
        /// </summary>
        private bool isInitializing;
        /// <summary>
        /// Set in OnClosed so that RefreshInspectionAsync starts no new work once the window is
        /// gone.
        /// </summary>
        private bool isClosed;
        /// <summary>
        /// Incremented when each refresh starts and on close; a finished task applies its result
        /// only if its captured number still equals this field. For example, refresh A takes 1 and
        /// refresh B takes 2, so when A completes 1 != 2 and A's result is dropped.
        /// </summary>
        private int refreshGeneration;
        /// <summary>
        /// Last result applied to the UI; null before the first success and after a failure, which
        /// makes Fit and Copy do nothing and makes activation redraw empty charts.
        /// </summary>
        private AiInspectionResult currentResult;
        /// <summary>
        /// Theme flags written only by ApplyDisplayTheme; the Activated handler compares their
        /// values before and after to decide whether a redraw is needed.
        /// </summary>
        private bool shellDarkMode;
        private bool chartUsesWhiteBackground;
        private bool chartUsesSmoothing;
        /// <summary>
        /// DWM attribute ids for the immersive dark title bar; both ids are sent, because the lower
        /// id is the one Windows 10 builds before 20H1 recognise.
        /// </summary>
        private const int DwmwaUseImmersiveDarkMode = 20;
        private const int DwmwaUseImmersiveDarkModeBefore20h1 = 19;

        /// <summary>
        /// The first fill of lists and charts waits for Loaded, when the named controls are ready;
        /// Activated keeps the theme in step with settings changed elsewhere in the application.
        /// </summary>
        public AiInspectorWindow(CompoundData preferredData = null)
        {
            InitializeComponent();
            this.preferredData = preferredData;
            Loaded += AiInspectorWindow_Loaded;
            Activated += AiInspectorWindow_Activated;
        }

        /// <summary>
        /// The theme is read first, so the placeholder charts and the first inspection are drawn
        /// with the current colours and chart style.
        /// </summary>
        private void AiInspectorWindow_Loaded(object sender, RoutedEventArgs e)
        {
            ApplyDisplayTheme();
            RenderEmptyCharts();
            PopulateSamples();
        }

        /// <summary>
        /// The increment makes any refresh still in flight stale, so its continuation returns
        /// before it touches the controls of the closed window.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            isClosed = true;
            Interlocked.Increment(ref refreshGeneration);
            base.OnClosed(e);
        }

        /// <summary>
        /// The native window handle first exists here; shellDarkMode still holds its default until
        /// Loaded runs ApplyDisplayTheme, which sets the title-bar attribute again.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            ApplyWindowChromeTheme();
        }

        /// <summary>
        /// Settings may change while another window has focus, so every activation re-reads them.
        /// The charts are redrawn only if one of the three theme flags changed, using the last
        /// result or empty placeholders.
        /// </summary>
        private void AiInspectorWindow_Activated(object sender, EventArgs e)
        {
            bool previousWhiteBackground = chartUsesWhiteBackground;
            bool previousSmoothing = chartUsesSmoothing;
            bool previousDarkMode = shellDarkMode;
            ApplyDisplayTheme();
            if (previousWhiteBackground != chartUsesWhiteBackground ||
                previousSmoothing != chartUsesSmoothing ||
                previousDarkMode != shellDarkMode)
            {
                if (currentResult != null)
                    RenderInspection(currentResult);
                else
                    RenderEmptyCharts();
            }
        }

        /// <summary>
        /// Only samples with at least one compound chromatogram of 10 or more points are listed.
        /// This is the same filter PopulateCompounds uses, so every listed sample yields at least
        /// one compound item. A null sample list gives an empty combo box.
        /// </summary>
        private void PopulateSamples()
        {
            isInitializing = true;
            try
            {
                List<Sample> samples = (DataManager.Instance.Samples ?? new List<Sample>())
                    .Where(sample => sample != null &&
                                     sample.Data != null &&
                                     sample.Data.Any(data => data != null &&
                                                             data.Compound != null &&
                                                             data.SeriesPoints != null &&
                                                             data.SeriesPoints.Length >= 10))
                    .OrderBy(sample => sample.Name, StringComparer.CurrentCultureIgnoreCase)
                    .ToList();

                SampleCombo.ItemsSource = samples;
                // Picks the sample whose Data list contains preferredData; with no match, or no
                // preferred data, the first sample by name is used, and null if the list is empty.
                Sample selected = preferredData == null
                    ? null
                    : samples.FirstOrDefault(sample => sample.Data.Contains(preferredData));
                SampleCombo.SelectedItem = selected ?? samples.FirstOrDefault();
                // PopulateCompounds reads SampleCombo.SelectedItem, so it must run after the
                // sample is chosen. While isInitializing is set, neither selection handler starts
                // a refresh.
                PopulateCompounds(preferredData);
            }
            finally
            {
                isInitializing = false;
            }

            // Exactly one refresh starts after both selections are settled; without both
            // selections only the status text is set.
            if (SampleCombo.SelectedItem != null && CompoundCombo.SelectedItem != null)
                RefreshInspectionAsync();
            else
                StatusText.Text = "No chromatogram is available for inspection.";
        }

        /// <summary>
        /// Compound items are ordered by compound Id and then by name. The selection prefers the
        /// given data, then the first checked compound, then the first item, and is null when the
        /// list is empty.
        /// </summary>
        private void PopulateCompounds(CompoundData preferred)
        {
            Sample sample = SampleCombo.SelectedItem as Sample;
            List<AiInspectorCompoundItem> items = sample == null || sample.Data == null
                ? new List<AiInspectorCompoundItem>()
                : sample.Data
                    .Where(data => data != null &&
                                   data.Compound != null &&
                                   data.SeriesPoints != null &&
                                   data.SeriesPoints.Length >= 10)
                    .OrderBy(data => data.Compound.Id)
                    .ThenBy(data => data.Compound.Name, StringComparer.CurrentCultureIgnoreCase)
                    .Select(data => new AiInspectorCompoundItem(data))
                    .ToList();
            CompoundCombo.ItemsSource = items;
            CompoundCombo.SelectedItem = items.FirstOrDefault(item => item.Data == preferred) ??
                                         items.FirstOrDefault(item => item.Data.IsChecked) ??
                                         items.FirstOrDefault();
        }

        /// <summary>
        /// The isInitializing check also swallows the selection set inside PopulateSamples. A user
        /// change rebuilds the compound list with no preference, so the checked or first compound
        /// is chosen. The guard keeps CompoundCombo_SelectionChanged from refreshing during the
        /// rebuild, and one refresh follows.
        /// </summary>
        private void SampleCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (isInitializing) return;
            isInitializing = true;
            try { PopulateCompounds(null); }
            finally { isInitializing = false; }
            RefreshInspectionAsync();
        }

        /// <summary>
        /// A compound change refreshes at once, except while the lists are being refilled.
        /// </summary>
        private void CompoundCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!isInitializing)
                RefreshInspectionAsync();
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            RefreshInspectionAsync();
        }

        /// <summary>
        /// Because this method is async void, every exception from the build is caught here and
        /// shown in the UI instead of escaping. Overlapping calls are allowed: each one runs to
        /// completion, and the generation check picks which one may write to the window.
        /// </summary>
        private async void RefreshInspectionAsync()
        {
            if (isClosed) return;
            Sample sample = SampleCombo.SelectedItem as Sample;
            AiInspectorCompoundItem compoundItem = CompoundCombo.SelectedItem as AiInspectorCompoundItem;
            if (sample == null || compoundItem == null) return;

            // The generation is captured before the await, so this call can tell afterwards
            // whether a newer refresh or a close has happened in the meantime.
            int generation = Interlocked.Increment(ref refreshGeneration);
            RefreshButton.IsEnabled = false;
            StatusText.Text = "Preparing chromatogram and ONNX inference...";
            try
            {
                // The sample name and compound data are captured on the UI thread, and the build
                // runs on the thread pool. Awaiting from the UI thread resumes on it, so the
                // control updates below are made on the dispatcher.
                AiInspectionResult result = await Task.Run(() =>
                    Window2.BuildAiInspectionResult(sample.Name, compoundItem.Data));
                // A stale result is discarded without changing any display state.
                if (generation != refreshGeneration)
                    return;

                currentResult = result;
                RenderInspection(result);
                CandidateGrid.ItemsSource = result.CandidateRanges;
                MetadataGrid.ItemsSource = result.Metadata;
                ModelSummaryText.Text = BuildModelSummary(result);
                // Three status messages: no model, no candidates, or a count summary. For example,
                // 5 candidates with 3 accepted gives "Candidates: 5, accepted: 3, rejected: 2.".
                int accepted = result.CandidateRanges.Count(range => range.Accepted);
                StatusText.Text = !result.HasModel
                    ? "Raw chromatogram displayed. " + result.ModelStatus
                    : result.CandidateRanges.Count == 0
                        ? "No candidate exceeded the AI decision threshold."
                        : "Candidates: " + result.CandidateRanges.Count.ToString(CultureInfo.InvariantCulture) +
                          ", accepted: " + accepted.ToString(CultureInfo.InvariantCulture) +
                          ", rejected: " + (result.CandidateRanges.Count - accepted).ToString(CultureInfo.InvariantCulture) + ".";
            }
            catch (Exception ex)
            {
                // A failure from a superseded refresh is ignored, the same as a stale success.
                if (generation != refreshGeneration)
                    return;
                // Clearing the result and both grids keeps Fit, Copy and the activation redraw
                // from using data left over from an earlier compound.
                currentResult = null;
                CandidateGrid.ItemsSource = null;
                MetadataGrid.ItemsSource = null;
                ModelSummaryText.Text = ex.Message;
                ClearCharts();
                StatusText.Text = "AI inspection failed: " + ex.Message;
            }
            finally
            {
                // Only the newest refresh re-enables the button, so an older task that finishes
                // late cannot enable it while a newer one is still running.
                if (generation == refreshGeneration)
                    RefreshButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Re-reads the theme, then draws the raw, normalized and probability charts, and finally
        /// fits their axes to the data. The processed overlay appears when the smoothed chart style
        /// is on or the configuration asks for the processed chromatogram in quantitation.
        /// </summary>
        private void RenderInspection(AiInspectionResult result)
        {
            ApplyDisplayTheme();
            Color rawColor = chartUsesWhiteBackground
                ? Color.FromRgb(37, 99, 235)
                : Color.FromRgb(96, 165, 250);
            bool useProcessedChromatogram = chartUsesSmoothing ||
                                            AppConfig.GetUseProcessedChromatogramForQuantitation();
            string rawChartTitle = useProcessedChromatogram
                ? "Raw and processed chromatogram"
                : "Raw chromatogram";
            // With the overlay on, the raw line takes its alpha from configuration and the
            // processed line is drawn at full opacity and width 3 on top; without it, the raw line
            // uses the full colour and no second series is added.
            RenderChart(RawChart, rawChartTitle, "Intensity", result.RawPoints,
                useProcessedChromatogram
                    ? Color.FromArgb(AppConfig.GetRawChromatogramLineAlpha(), rawColor.R, rawColor.G, rawColor.B)
                    : rawColor,
                result, false, false, useProcessedChromatogram ? result.ProcessedPoints : null,
                "Smoothed + saturation corrected", rawColor);
            RenderChart(NormalizedChart, "Robust normalized chromatogram (P10/P99)", "Normalized intensity",
                result.NormalizedPoints,
                chartUsesWhiteBackground ? Color.FromRgb(13, 148, 136) : Color.FromRgb(45, 212, 191), result, false,
                false);
            // The title shows whether a model produced the probabilities; the Y range of this
            // chart is fixed by the probability flag.
            RenderChart(ProbabilityChart, result.HasModel ? "AI peak probability" : "AI peak probability (model unavailable)", "Probability",
                result.ProbabilityPoints,
                chartUsesWhiteBackground ? Color.FromRgb(190, 24, 93) : Color.FromRgb(244, 114, 182), result, true, false);
            FitChartsToData();
        }

        /// <summary>
        /// Rebuilds one chart from scratch. It clears series and annotations, resets axis titles
        /// and zoom/pan options, adds the primary line and an optional secondary line, then the
        /// threshold or current-range markers and the accepted and rejected markers. All changes
        /// sit between BeginUpdate and EndUpdate, and the finally block ends the batch even if a
        /// step throws.
        /// </summary>
        private void RenderChart(LightningChart chart, string title, string yTitle,
            IList<AiInspectionPoint> points, Color lineColor, AiInspectionResult result,
            bool probabilityChart, bool keepRange,
            IList<AiInspectionPoint> secondaryPoints = null, string secondaryTitle = null,
            Color? secondaryColor = null)
        {
            chart.BeginUpdate();
            try
            {
                chart.ChartRenderOptions.UpdateType = ChartUpdateTypes.Normal;
                ApplyChartTheme(chart);
                chart.Title.Text = title;
                ViewXY view = chart.ViewXY;
                view.PointLineSeries.Clear();
                view.Annotations.Clear();
                AxisX axisX = view.XAxes[0];
                AxisY axisY = view.YAxes[0];
                axisX.Title.Text = "Retention time (min)";
                axisY.Title.Text = yTitle;
                axisX.AllowScaling = true;
                axisY.AllowAutoYFit = false;
                axisX.MajorGrid.Visible = false;
                axisY.MajorGrid.Visible = false;
                view.ZoomPanOptions.PanDirection = PanDirection.Both;
                view.ZoomPanOptions.RectangleZoomMode = RectangleZoomMode.Both;
                view.ZoomPanOptions.WheelZooming = WheelZooming.HorizontalAndVertical;
                view.ZoomPanOptions.RightToLeftZoomAction = RightToLeftZoomActionXY.FitAll;

                // The legend is shown only when some series or range marker will be drawn, so
                // empty placeholder charts carry no empty legend box.
                bool hasPlottedData = (points != null && points.Count > 0) ||
                                      (secondaryPoints != null && secondaryPoints.Count > 0) ||
                                      result.CurrentRanges.Count > 0 ||
                                      result.CandidateRanges.Count > 0;
                if (view.LegendBoxes.Count > 0)
                {
                    view.LegendBoxes[0].Visible = hasPlottedData;
                    view.LegendBoxes[0].ShowCheckboxes = true;
                }

                if (points != null && points.Count > 0)
                {
                    // Under the smoothing style the raw line on the raw chart is thinned to width
                    // 1, so the processed overlay stands out; every other primary line uses width
                    // 2.
                    AddLineSeries(view, axisX, axisY, probabilityChart ? "Probability" : title,
                        lineColor,
                        chartUsesSmoothing && chart == RawChart ? 1 : 2, true,
                        points.Select(point => new SeriesPoint(point.X, point.Y)));
                }

                if (secondaryPoints != null && secondaryPoints.Count > 0)
                {
                    AddLineSeries(view, axisX, axisY, secondaryTitle ?? "Processed",
                        secondaryColor ?? lineColor, 3, true,
                        secondaryPoints.Select(point => new SeriesPoint(point.X, point.Y)));
                }

                // Builds the vertical extent of the range markers from the finite Y values of both
                // lines. The bottom is 0, or lower if there are negative values; probability
                // charts always use 0 to 1.05. For example, values 3..120 give 0..120, and -5..-1
                // give -5..-1.
                IEnumerable<double> yValues = (points ?? new List<AiInspectionPoint>()).Select(point => point.Y);
                if (secondaryPoints != null)
                    yValues = yValues.Concat(secondaryPoints.Select(point => point.Y));
                double[] finiteValues = yValues
                    .Where(value => !double.IsNaN(value) && !double.IsInfinity(value))
                    .ToArray();
                double minValue = probabilityChart || finiteValues.Length == 0
                    ? 0d
                    : Math.Min(0d, finiteValues.Min());
                double maxValue = probabilityChart
                    ? 1.05d
                    : finiteValues.Length == 0
                        ? 1d
                        : finiteValues.Max();
                // A flat signal such as all zeros would give 0..0, so the top is raised to 1 to
                // keep the extent non-empty.
                if (maxValue <= minValue)
                    maxValue = minValue + 1d;
                // Axis ranges are set here only when there is nothing finite to plot; otherwise
                // FitChartsToData sets them after every chart has been drawn.
                if (finiteValues.Length == 0)
                {
                    axisX.SetRange(0d, 1d);
                    axisY.SetRange(minValue, maxValue);
                }

                // With a model, the probability chart gets a horizontal threshold line at
                // MinimumConfidence from the first to the last X. Because of the else branch,
                // current ranges appear on the raw and normalized charts, and on the probability
                // chart only when there is no model or no points.
                if (probabilityChart && result.HasModel && points != null && points.Count > 0)
                {
                    AddLineSeries(view, axisX, axisY, "Decision threshold",
                        Color.FromRgb(75, 85, 99), 1, true,
                        new[]
                        {
                            new SeriesPoint(points[0].X, result.MinimumConfidence),
                            new SeriesPoint(points[points.Count - 1].X, result.MinimumConfidence)
                        });
                }
                else if (result.CurrentRanges.Count > 0)
                {
                    AddRangeBoundarySeries(view, axisX, axisY, "Current ranges",
                        Color.FromRgb(148, 163, 184), 1,
                        result.CurrentRanges.Select(range => new AiInspectionRangeMarker
                        {
                            TimeFrom = range.TimeFrom,
                            TimeTo = range.TimeTo
                        }),
                        minValue, maxValue);
                }

                // Accepted and rejected candidates are drawn as separate series, so each gets its
                // own legend entry and checkbox; an empty set adds no series.
                AddRangeBoundarySeries(view, axisX, axisY, "Accepted", Color.FromRgb(22, 163, 74), 2,
                    result.CandidateRanges.Where(range => range.Accepted)
                        .Select(range => new AiInspectionRangeMarker { TimeFrom = range.TimeFrom, TimeTo = range.TimeTo }),
                    minValue, maxValue);
                AddRangeBoundarySeries(view, axisX, axisY, "Rejected", Color.FromRgb(220, 38, 38), 2,
                    result.CandidateRanges.Where(range => !range.Accepted)
                        .Select(range => new AiInspectionRangeMarker { TimeFrom = range.TimeFrom, TimeTo = range.TimeTo }),
                    minValue, maxValue);
            }
            finally
            {
                chart.EndUpdate();
            }
        }

        /// <summary>
        /// Draws all three charts from a placeholder result that has no model. No processed series
        /// is passed, so only the title reflects the overlay setting, and no axis fitting follows.
        /// </summary>
        private void RenderEmptyCharts()
        {
            AiInspectionResult empty = new AiInspectionResult
            {
                HasModel = false,
                ModelStatus = "No chromatogram is loaded."
            };
            bool useProcessedChromatogram = chartUsesSmoothing ||
                                            AppConfig.GetUseProcessedChromatogramForQuantitation();
            string rawChartTitle = useProcessedChromatogram
                ? "Raw and processed chromatogram"
                : "Raw chromatogram";
            RenderChart(RawChart, rawChartTitle, "Intensity", empty.RawPoints,
                chartUsesWhiteBackground ? Color.FromRgb(37, 99, 235) : Color.FromRgb(96, 165, 250), empty, false, false);
            RenderChart(NormalizedChart, "Robust normalized chromatogram (P10/P99)", "Normalized intensity",
                empty.NormalizedPoints,
                chartUsesWhiteBackground ? Color.FromRgb(13, 148, 136) : Color.FromRgb(45, 212, 191), empty, false,
                false);
            RenderChart(ProbabilityChart, "AI peak probability", "Probability",
                empty.ProbabilityPoints,
                chartUsesWhiteBackground ? Color.FromRgb(190, 24, 93) : Color.FromRgb(244, 114, 182), empty, true, false);
        }

        /// <summary>
        /// Reloads application settings on every call, so the theme tracks changes made in other
        /// windows. A null chart style name counts as "dark", and only "white" and "smooth_white"
        /// select the white chart background. Smoothing comes from a separate UIManager flag. Shell
        /// colours follow the dark-mode setting alone, and new brushes are created on each call.
        /// </summary>
        private void ApplyDisplayTheme()
        {
            AppConfig.Load();
            shellDarkMode = AppConfig.GetDarkModeEnabled();
            string chartStyle = (UIManager.Instance.ChartDisplayStyleName ?? "dark").Trim().ToLowerInvariant();
            chartUsesWhiteBackground = chartStyle == "white" || chartStyle == "smooth_white";
            chartUsesSmoothing = UIManager.Instance.IsSmoothedChromatogramStyle;

            Color shell = shellDarkMode ? Color.FromRgb(30, 30, 30) : Colors.White;
            Color panel = shellDarkMode ? Color.FromRgb(37, 37, 38) : Colors.White;
            Color field = shellDarkMode ? Color.FromRgb(45, 45, 48) : Color.FromRgb(248, 250, 252);
            Color foreground = shellDarkMode ? Color.FromRgb(243, 244, 246) : Color.FromRgb(17, 24, 39);
            Color border = shellDarkMode ? Color.FromRgb(74, 74, 78) : Color.FromRgb(203, 213, 225);
            Color separator = shellDarkMode ? Color.FromRgb(63, 63, 67) : Color.FromRgb(209, 213, 219);

            Brush shellBrush = new SolidColorBrush(shell);
            Brush panelBrush = new SolidColorBrush(panel);
            Brush fieldBrush = new SolidColorBrush(field);
            Brush foreBrush = new SolidColorBrush(foreground);
            Brush borderBrush = new SolidColorBrush(border);
            Brush separatorBrush = new SolidColorBrush(separator);

            Background = shellBrush;
            InspectorRoot.Background = shellBrush;
            InspectorToolBar.Background = panelBrush;
            InspectorToolBar.Foreground = foreBrush;
            InspectorStatusBar.Background = panelBrush;
            InspectorStatusBar.Foreground = foreBrush;
            // The chart host follows the chart style, not the shell setting, so a dark shell can
            // frame white charts.
            ChartHost.Background = chartUsesWhiteBackground ? Brushes.White : new SolidColorBrush(Color.FromRgb(24, 24, 24));
            DetailsPanel.Background = panelBrush;
            ModelHeading.Foreground = foreBrush;
            ModelSummaryText.Background = fieldBrush;
            ModelSummaryText.Foreground = foreBrush;
            ModelSummaryText.BorderBrush = borderBrush;
            InspectorTabs.Background = panelBrush;
            InspectorTabs.Foreground = foreBrush;
            InspectorTabs.BorderBrush = borderBrush;
            UpperChartSplitter.Background = separatorBrush;
            LowerChartSplitter.Background = separatorBrush;
            MainSplitter.Background = separatorBrush;

            // Toolbar styles, grid styles and the title bar are set after the shell brushes, so
            // every part follows the dark-mode value read above.
            ApplyToolBarControlTheme(fieldBrush, foreBrush, borderBrush);

            ApplyDataGridTheme(CandidateGrid, shellDarkMode, true);
            ApplyDataGridTheme(MetadataGrid, shellDarkMode, false);
            ApplyWindowChromeTheme();
        }

        /// <summary>
        /// Implicit styles keyed by control type in the toolbar's resources apply to every Button
        /// and ComboBox inside it; they are replaced on each call, so a theme change takes effect
        /// without rebuilding the controls. Buttons also get a hover background.
        /// </summary>
        private void ApplyToolBarControlTheme(Brush background, Brush foreground, Brush border)
        {
            Style buttonStyle = new Style(typeof(Button));
            buttonStyle.Setters.Add(new Setter(BackgroundProperty, background));
            buttonStyle.Setters.Add(new Setter(ForegroundProperty, foreground));
            buttonStyle.Setters.Add(new Setter(BorderBrushProperty, border));
            Trigger buttonHoverTrigger = new Trigger { Property = IsMouseOverProperty, Value = true };
            buttonHoverTrigger.Setters.Add(new Setter(BackgroundProperty, new SolidColorBrush(
                shellDarkMode ? Color.FromRgb(58, 58, 62) : Color.FromRgb(226, 232, 240))));
            buttonStyle.Triggers.Add(buttonHoverTrigger);
            InspectorToolBar.Resources[typeof(Button)] = buttonStyle;

            Style comboStyle = new Style(typeof(ComboBox));
            comboStyle.Setters.Add(new Setter(BackgroundProperty, background));
            comboStyle.Setters.Add(new Setter(ForegroundProperty, foreground));
            comboStyle.Setters.Add(new Setter(BorderBrushProperty, border));
            InspectorToolBar.Resources[typeof(ComboBox)] = comboStyle;
        }

        /// <summary>
        /// Brush names follow the light palette: in dark mode "grey" is the near-white text and
        /// "white" is the dark row background. Rows alternate between the base and field colours,
        /// and the headers use the field colour with padding.
        /// </summary>
        private static void ApplyDataGridTheme(DataGrid grid, bool darkMode, bool candidateGrid)
        {
            Brush grey = new SolidColorBrush(darkMode ? Color.FromRgb(243, 244, 246) : Color.FromRgb(17, 24, 39));
            Brush white = new SolidColorBrush(darkMode ? Color.FromRgb(37, 37, 38) : Colors.White);
            Brush lightGrey = new SolidColorBrush(darkMode ? Color.FromRgb(45, 45, 48) : Color.FromRgb(248, 250, 252));
            Brush border = new SolidColorBrush(darkMode ? Color.FromRgb(74, 74, 78) : Color.FromRgb(203, 213, 225));
            grid.Background = white;
            grid.Foreground = grey;
            grid.BorderBrush = border;
            grid.HorizontalGridLinesBrush = border;
            grid.RowBackground = white;
            grid.AlternatingRowBackground = lightGrey;

            Style headerStyle = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader));
            headerStyle.Setters.Add(new Setter(BackgroundProperty, lightGrey));
            headerStyle.Setters.Add(new Setter(ForegroundProperty, grey));
            headerStyle.Setters.Add(new Setter(BorderBrushProperty, border));
            headerStyle.Setters.Add(new Setter(PaddingProperty, new Thickness(5, 3, 5, 3)));
            grid.ColumnHeaderStyle = headerStyle;

            Style rowStyle = new Style(typeof(DataGridRow));
            rowStyle.Setters.Add(new Setter(ForegroundProperty, grey));
            // Only the candidate grid binds its row background to each item's Accepted value,
            // green for accepted and red for rejected; the metadata grid rows set only the text
            // colour.
            if (candidateGrid)
            {
                DataTrigger acceptedTrigger = new DataTrigger
                {
                    Binding = new Binding("Accepted"), Value = true
                };
                acceptedTrigger.Setters.Add(new Setter(BackgroundProperty, new SolidColorBrush(
                    darkMode ? Color.FromRgb(21, 58, 43) : Color.FromRgb(236, 253, 243))));
                rowStyle.Triggers.Add(acceptedTrigger);

                DataTrigger rejectedTrigger = new DataTrigger
                {
                    Binding = new Binding("Accepted"), Value = false
                };
                rejectedTrigger.Setters.Add(new Setter(BackgroundProperty, new SolidColorBrush(
                    darkMode ? Color.FromRgb(74, 31, 36) : Color.FromRgb(255, 241, 242))));
                rowStyle.Triggers.Add(rejectedTrigger);
            }
            grid.RowStyle = rowStyle;
        }

        /// <summary>
        /// The white style gives a flat white chart with black labels. The dark style uses gradient
        /// fills with white labels and cyan Y ticks, and a black plot area under smoothing instead
        /// of dark grey.
        /// </summary>
        private void ApplyChartTheme(LightningChart chart)
        {
            if (chartUsesWhiteBackground)
            {
                chart.ColorTheme = ColorTheme.Light;
                chart.ChartBackground.GradientFill = GradientFill.Solid;
                chart.ChartBackground.Color = Colors.White;
                chart.ViewXY.GraphBackground.GradientFill = GradientFill.Solid;
                chart.ViewXY.GraphBackground.Color = Colors.White;
                chart.ViewXY.XAxes[0].LabelsColor = Colors.Black;
                chart.ViewXY.YAxes[0].LabelsColor = Colors.Black;
                chart.ViewXY.YAxes[0].MajorDivTickStyle.Color = Colors.Black;
            }
            else
            {
                chart.ColorTheme = ColorTheme.Dark;
                chart.ChartBackground.GradientFill = GradientFill.Radial;
                chart.ChartBackground.Color = Color.FromRgb(128, 128, 128);
                chart.ViewXY.GraphBackground.GradientFill = GradientFill.Linear;
                chart.ViewXY.GraphBackground.Color = chartUsesSmoothing
                    ? Colors.Black
                    : Color.FromRgb(64, 64, 64);
                chart.ViewXY.XAxes[0].LabelsColor = Colors.White;
                chart.ViewXY.YAxes[0].LabelsColor = Colors.White;
                chart.ViewXY.YAxes[0].MajorDivTickStyle.Color = Color.FromRgb(55, 255, 255);
            }
        }

        /// <summary>
        /// Returns early until the native handle exists, which is why OnSourceInitialized calls
        /// this again. Both attribute ids are sent with the same value, and their return codes are
        /// ignored.
        /// </summary>
        private void ApplyWindowChromeTheme()
        {
            try
            {
                IntPtr hwnd = new WindowInteropHelper(this).Handle;
                if (hwnd == IntPtr.Zero) return;
                int enabled = shellDarkMode ? 1 : 0;
                int size = Marshal.SizeOf(typeof(int));
                DwmSetWindowAttribute(hwnd, DwmwaUseImmersiveDarkMode, ref enabled, size);
                DwmSetWindowAttribute(hwnd, DwmwaUseImmersiveDarkModeBefore20h1, ref enabled, size);
            }
            catch
            {
                // DWM title-bar theming is cosmetic; the client area is already themed.
            }
        }

        /// <summary>
        /// Win32 DWM entry point; the attribute value is passed by reference as a 4-byte int, and
        /// its size is supplied by the caller.
        /// </summary>
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

        /// <summary>
        /// Adds a line-only series with point markers and cursor tracking turned off. The point
        /// sequence is copied into an array, so deferred LINQ queries from the caller run once
        /// here.
        /// </summary>
        private static void AddLineSeries(ViewXY view, AxisX axisX, AxisY axisY,
                                          string title, Color color, int width, bool showInLegend,
                                          IEnumerable<SeriesPoint> points)
        {
            PointLineSeries series = new PointLineSeries(view, axisX, axisY);
            series.ShowInLegendBox = showInLegend;
            series.LineVisible = true;
            series.PointsVisible = false;
            series.CursorTrackEnabled = false;
            series.Points = points.ToArray();
            series.Title.Text = title;
            series.LineStyle.Color = color;
            series.LineStyle.Width = width;
            view.PointLineSeries.Add(series);
        }

        /// <summary>
        /// Draws every range in one series as vertical lines at its start and end, from minY to
        /// maxY, with NaN points placed between segments. For example, ranges [2,3] and [5,6] give
        /// (2,min),(2,max),NaN,(3,min),(3,max),NaN,(5,min),(5,max),NaN,(6,min),(6,max). An empty
        /// sequence adds no series and so no legend entry.
        /// </summary>
        private static void AddRangeBoundarySeries(ViewXY view, AxisX axisX, AxisY axisY,
                                                   string title, Color color, int width,
                                                   IEnumerable<AiInspectionRangeMarker> ranges,
                                                   double minY, double maxY)
        {
            List<SeriesPoint> points = new List<SeriesPoint>();
            foreach (AiInspectionRangeMarker range in ranges)
            {
                if (points.Count > 0) points.Add(new SeriesPoint(double.NaN, double.NaN));
                points.Add(new SeriesPoint(range.TimeFrom, minY));
                points.Add(new SeriesPoint(range.TimeFrom, maxY));
                points.Add(new SeriesPoint(double.NaN, double.NaN));
                points.Add(new SeriesPoint(range.TimeTo, minY));
                points.Add(new SeriesPoint(range.TimeTo, maxY));
            }
            if (points.Count > 0)
                AddLineSeries(view, axisX, axisY, title, color, width, true, points);
        }

        /// <summary>
        /// Restores the fitted view after the user has zoomed or panned any chart.
        /// </summary>
        private void FitButton_Click(object sender, RoutedEventArgs e)
        {
            FitChartsToData();
        }

        /// <summary>
        /// All three charts share the X span from the first to the last raw point, so raw points
        /// are expected in ascending time. The raw chart's Y range includes the processed values
        /// when the overlay is on, and the probability chart is pinned to 0..1.05. Nothing happens
        /// without a result or raw points.
        /// </summary>
        private void FitChartsToData()
        {
            if (currentResult == null || currentResult.RawPoints.Count == 0) return;
            double minX = currentResult.RawPoints[0].X;
            double maxX = currentResult.RawPoints[currentResult.RawPoints.Count - 1].X;
            IEnumerable<double> rawAndProcessedValues = currentResult.RawPoints.Select(point => point.Y);
            if ((chartUsesSmoothing || AppConfig.GetUseProcessedChromatogramForQuantitation()) &&
                currentResult.ProcessedPoints.Count > 0)
            {
                rawAndProcessedValues = rawAndProcessedValues
                    .Concat(currentResult.ProcessedPoints.Select(point => point.Y));
            }
            SetChartRange(RawChart, minX, maxX, rawAndProcessedValues, false);
            SetChartRange(NormalizedChart, minX, maxX, currentResult.NormalizedPoints.Select(point => point.Y), false);
            ProbabilityChart.ViewXY.XAxes[0].SetRange(minX, maxX);
            ProbabilityChart.ViewXY.YAxes[0].SetRange(0, 1.05);
        }

        /// <summary>
        /// Fits one chart with 5% vertical padding: values 0..200 give a pad of 10 and a range of
        /// -10..210. The bottom never rises above 0, and equal bounds on either axis are widened to
        /// a span of 1.
        /// </summary>
        private static void SetChartRange(LightningChart chart, double minX, double maxX,
                                          IEnumerable<double> values, bool probability)
        {
            double[] finiteValues = values.Where(value => !double.IsNaN(value) && !double.IsInfinity(value)).ToArray();
            double minY = finiteValues.Length == 0 ? 0 : Math.Min(0, finiteValues.Min());
            double maxY = finiteValues.Length == 0 ? 1 : finiteValues.Max();
            if (maxX <= minX)
                maxX = minX + 1;
            if (maxY <= minY)
                maxY = minY + 1;
            double pad = (maxY - minY) * 0.05d;
            chart.ViewXY.XAxes[0].SetRange(minX, maxX);
            chart.ViewXY.YAxes[0].SetRange(minY - pad, maxY + pad);
        }

        /// <summary>
        /// Copies the model summary and a tab-separated candidate table. Numbers use G17 with the
        /// invariant culture so they round-trip, and a null reason is written as an empty field.
        /// </summary>
        private void CopyButton_Click(object sender, RoutedEventArgs e)
        {
            if (currentResult == null) return;
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("AI Inspector");
            sb.AppendLine(BuildModelSummary(currentResult));
            sb.AppendLine();
            sb.AppendLine("Status\tFrom\tTo\tMaxProbability\tMeanProbability\tS/N\tPeakHeight\tBaseline\tNoise\tReason");
            foreach (AiInspectionRangeResult range in currentResult.CandidateRanges)
            {
                sb.Append(range.Status).Append('\t')
                  .Append(range.TimeFrom.ToString("G17", CultureInfo.InvariantCulture)).Append('\t')
                  .Append(range.TimeTo.ToString("G17", CultureInfo.InvariantCulture)).Append('\t')
                  .Append(range.MaximumProbability.ToString("G17", CultureInfo.InvariantCulture)).Append('\t')
                  .Append(range.MeanProbability.ToString("G17", CultureInfo.InvariantCulture)).Append('\t')
                  .Append(range.SignalToNoise.ToString("G17", CultureInfo.InvariantCulture)).Append('\t')
                  .Append(range.PeakHeight.ToString("G17", CultureInfo.InvariantCulture)).Append('\t')
                  .Append(range.Baseline.ToString("G17", CultureInfo.InvariantCulture)).Append('\t')
                  .Append(range.Noise.ToString("G17", CultureInfo.InvariantCulture)).Append('\t')
                  .AppendLine(range.Reason ?? "");
            }
            // The status message distinguishes a copy with model output from a copy made when no
            // model was available.
            Clipboard.SetText(sb.ToString());
            StatusText.Text = currentResult.HasModel
                ? "AI inspection data copied."
                : "Raw chromatogram information copied.";
        }

        /// <summary>
        /// Without a model, the summary ends after the raw point count. With a model, it adds
        /// configuration, training counts and validation metrics. Only the file name of the model
        /// path is shown, and "Not available" is shown when the path is blank.
        /// </summary>
        private static string BuildModelSummary(AiInspectionResult result)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Sample: " + result.SampleName);
            sb.AppendLine("Compound: " + result.CompoundName);
            sb.AppendLine("Model status: " + result.ModelStatus);
            sb.AppendLine("Model: " + (string.IsNullOrWhiteSpace(result.ModelPath) ? "Not available" : System.IO.Path.GetFileName(result.ModelPath)));
            if (!result.HasModel)
            {
                sb.Append("Raw points: ")
                  .Append(result.RawPoints.Count.ToString(CultureInfo.InvariantCulture));
                return sb.ToString();
            }
            sb.AppendLine("Version: " + result.ModelVersion);
            sb.AppendLine("Input: " + result.InputNormalization);
            sb.AppendLine("Selection: " + result.SelectionMode);
            sb.AppendLine("Target length: " + result.TargetLength.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("Min confidence: " + result.MinimumConfidence.ToString("G", CultureInfo.InvariantCulture));
            sb.AppendLine("Min S/N: " + result.MinimumSnr.ToString("G", CultureInfo.InvariantCulture));
            // A peak width of zero or less prints "N/A" in minutes, but its width in model points
            // is always printed.
            sb.AppendLine("Peak width: " + (result.PeakWidthMinutes > 0
                ? result.PeakWidthMinutes.ToString("G6", CultureInfo.InvariantCulture) + " min"
                : "N/A") + " (" + result.PeakWidthPoints.ToString(CultureInfo.InvariantCulture) + " model points)");
            sb.AppendLine("Train records: " + result.TrainRecords.ToString(CultureInfo.InvariantCulture) +
                          " (positive " + result.PositiveRecords.ToString(CultureInfo.InvariantCulture) +
                          ", negative " + result.NegativeRecords.ToString(CultureInfo.InvariantCulture) +
                          ", validation " + result.ValidationRecords.ToString(CultureInfo.InvariantCulture) + ")");
            sb.AppendLine("Final loss: " + FormatMetric(result.FinalLoss));
            sb.AppendLine("Validation Dice / IoU: " + FormatMetric(result.ValidationDice) + " / " + FormatMetric(result.ValidationIou));
            sb.AppendLine("Validation precision / recall: " + FormatMetric(result.ValidationPrecision) + " / " + FormatMetric(result.ValidationRecall));
            sb.Append("Positive hit / negative clean: ");
            sb.Append(FormatMetric(result.ValidationPositiveHitRate)).Append(" / ")
              .Append(FormatMetric(result.ValidationNegativeCleanRate));
            return sb.ToString();
        }

        /// <summary>
        /// NaN marks a missing metric and prints "N/A"; other values use six significant digits, so
        /// 0.912345678 becomes "0.912346".
        /// </summary>
        private static string FormatMetric(double value)
        {
            return double.IsNaN(value)
                ? "N/A"
                : value.ToString("G6", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Charts are cleared by drawing the empty placeholders, so they keep their themed titles
        /// and axes; the caller resets currentResult first.
        /// </summary>
        private void ClearCharts()
        {
            RenderEmptyCharts();
        }
    }
}
