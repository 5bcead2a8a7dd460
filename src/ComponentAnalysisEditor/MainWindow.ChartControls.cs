/*
 * Sets up and drives the single chromatogram chart and the main window's menus, toggles and
 * peak-range modes. InitializeChart reads the colour theme from config.txt, styles the chart and
 * its axes, registers file readers by extension, and creates the shared band pool and two line
 * cursors. It also passes controls and bands to UIManager.Instance, which the other handlers then
 * use. The scenario methods animate the X axis through eased SetRange steps, each followed by
 * ScenarioDelayAsync and a cancellation check. The remaining handlers keep menus, windows and the
 * range-selection and Range-display state flags in step with AppConfig.
 */
using Arction.Wpf.Charting;
using Arction.Wpf.Charting.Annotations;
using Arction.Wpf.Charting.Axes;
using Arction.Wpf.Charting.SeriesXY;
using Arction.Wpf.Charting.Titles;
using Arction.Wpf.Charting.Views.ViewXY;
using ComponentAnalysisEditor;
using Microsoft.Win32;
using NPOI.SS.Formula.Functions;
using SpreadsheetGear;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using static ComponentAnalysisEditor.Window4;

namespace ComponentAnalysisEditor
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Zooms the X axis from the full series range onto the predicted peaks. It aims for a
        /// window of ZoomPercent of the full width, widened if needed to 1.25 times the peak span,
        /// and keeps that window inside the series range.
        /// </summary>
        private async Task AnimateScenarioPeakZoomAsync(List<CompoundData> compounds, List<ScenarioCompoundSnapshot> predictedState, ScenarioAutopilotPlan plan, System.Threading.CancellationToken cancellationToken)
        {
            var chart = UIManager.Instance.ChartSingle;
            // Without a chart or an X axis there is nothing to animate, so the zoom is skipped
            // quietly rather than throwing.
            if (chart == null || chart.ViewXY == null || chart.ViewXY.XAxes.Count == 0)
            {
                return;
            }

            // Both ranges are required. If either the series range or the peak range cannot be
            // found, the zoom is skipped and the axis keeps its current range.
            if (!TryGetScenarioSeriesRange(compounds, out var fullMin, out var fullMax) ||
                !TryGetScenarioPeakRange(predictedState, out var peakMin, out var peakMax))
            {
                return;
            }

            // The floors stop the widths from reaching zero when every point or peak shares one X
            // value. The peak floor is 0.2% of the full width.
            var fullWidth = Math.Max(fullMax - fullMin, 0.001);
            var peakWidth = Math.Max(peakMax - peakMin, fullWidth * 0.002);
            // ZoomPercent is clamped to 1..100. For example, a full range of 0..20 with
            // ZoomPercent 10 gives 2. Peaks at 5.0..5.4 give peakWidth 0.4, and 0.4 × 1.25 = 0.5,
            // so targetWidth is max(2, 0.5) = 2. Centred on 5.2, the window is 4.2..6.2.
            var zoomTargetWidth = fullWidth * Math.Max(1, Math.Min(100, plan.ZoomPercent)) / 100.0;
            var targetWidth = Math.Min(fullWidth, Math.Max(zoomTargetWidth, peakWidth * 1.25));
            var center = (peakMin + peakMax) / 2.0;
            var targetMin = center - targetWidth / 2.0;
            var targetMax = center + targetWidth / 2.0;

            // A window that spills past one edge is slid inward while keeping its width. For
            // example, peaks centred at 19.7 with width 2 give 18.7..20.7 against a maximum of 20.
            // The second check moves this to 18..20.
            if (targetMin < fullMin)
            {
                targetMax += fullMin - targetMin;
                targetMin = fullMin;
            }

            if (targetMax > fullMax)
            {
                targetMin -= targetMax - fullMax;
                targetMax = fullMax;
            }

            // The final clamps handle a target that is as wide as the full range. They also cover
            // rounding left over from the two shifts.
            targetMin = Math.Max(fullMin, targetMin);
            targetMax = Math.Min(fullMax, targetMax);

            if (targetMax <= targetMin)
            {
                return;
            }

            var axis = chart.ViewXY.XAxes[0];
            // Starts from the full range so every run animates from the same view, whatever zoom
            // the user left. It then pauses briefly before moving.
            axis.SetRange(fullMin, fullMax);
            await ScenarioDelayAsync(plan.ScaleAnimationDelay(180), cancellationToken);

            const int steps = 28;
            for (int step = 1; step <= steps; step++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var t = (double)step / steps;
                // Uses quadratic ease-in-out. At t = 0.25, eased is 0.125, and at t = 0.75 it is 1
                // − 0.5²/2 = 0.875. The last step (t = 1) gives exactly 1, so the axis ends on the
                // target range.
                var eased = t < 0.5 ? 2.0 * t * t : 1.0 - Math.Pow(-2.0 * t + 2.0, 2.0) / 2.0;
                var currentMin = fullMin + (targetMin - fullMin) * eased;
                var currentMax = fullMax + (targetMax - fullMax) * eased;
                axis.SetRange(currentMin, currentMax);
                // Every step checks for cancellation first, so cancelling stops the animation at
                // the current intermediate range.
                await ScenarioDelayAsync(plan.ScaleAnimationDelay(38), cancellationToken);
            }
        }

        /// <summary>
        /// Swings the visible X range right, then across to the left by the same amount, then back
        /// to where it started. The current zoom is kept, and the axis ends on its original range
        /// unless the animation is cancelled.
        /// </summary>
        private async Task AnimateScenarioPanLeftRightAsync(List<CompoundData> compounds, ScenarioAutopilotPlan plan, System.Threading.CancellationToken cancellationToken)
        {
            var chart = UIManager.Instance.ChartSingle;
            if (chart == null || chart.ViewXY == null || chart.ViewXY.XAxes.Count == 0)
            {
                return;
            }

            var axis = chart.ViewXY.XAxes[0];
            var originalMin = axis.Minimum;
            var originalMax = axis.Maximum;
            var width = originalMax - originalMin;

            // A collapsed or inverted axis range gives no width to shift by, so the pan is
            // skipped.
            if (width <= 0.000001)
            {
                return;
            }

            var percent = Math.Max(0, Math.Min(100, plan.PanPercent));
            if (percent == 0)
            {
                return;
            }

            // The shift is PanPercent of the visible width, clamped to 0..100. For example, width
            // 10 at 30% gives a shift of 3.
            var desiredShift = width * percent / 100.0;

            // When series data is known, the shift is limited by the room left on each side so the
            // swing stays over data. With 1 unit of room on the right and 5 on the left, a shift
            // of 3 becomes 1. A side with no room does not limit the shift.
            if (TryGetScenarioSeriesRange(compounds, out var fullMin, out var fullMax))
            {
                var rightRoom = Math.Max(0.0, fullMax - originalMax);
                var leftRoom = Math.Max(0.0, originalMin - fullMin);

                if (rightRoom > 0.000001)
                {
                    desiredShift = Math.Min(desiredShift, rightRoom);
                }

                if (leftRoom > 0.000001)
                {
                    desiredShift = Math.Min(desiredShift, leftRoom);
                }
            }

            // If the clamped shift is 2% of the width or less, it is replaced with 12%. This keeps
            // the swing visible when the view already reaches one edge of the data.
            if (desiredShift <= width * 0.02)
            {
                desiredShift = width * 0.12;
            }

            // Three phases run in order: centre to right (26 steps), right to left across double
            // the shift (42 steps), and left back to centre (24 steps). Each phase starts exactly
            // where the previous one ended.
            await AnimateScenarioXAxisRangeAsync(axis, originalMin, originalMax, originalMin + desiredShift, originalMax + desiredShift, 26, plan, cancellationToken);
            await AnimateScenarioXAxisRangeAsync(axis, originalMin + desiredShift, originalMax + desiredShift, originalMin - desiredShift, originalMax - desiredShift, 42, plan, cancellationToken);
            await AnimateScenarioXAxisRangeAsync(axis, originalMin - desiredShift, originalMax - desiredShift, originalMin, originalMax, 24, plan, cancellationToken);
        }

        /// <summary>
        /// Moves an axis from one range to another in the given number of steps, with cosine
        /// easing. The pan animation chains three calls to this method.
        /// </summary>
        private async Task AnimateScenarioXAxisRangeAsync(Arction.Wpf.Charting.Axes.AxisX axis, double fromMin, double fromMax, double toMin, double toMax, int steps, ScenarioAutopilotPlan plan, System.Threading.CancellationToken cancellationToken)
        {
            if (axis == null)
            {
                return;
            }

            for (int step = 1; step <= steps; step++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var t = (double)step / steps;
                // eased = 0.5 − cos(πt)/2 runs from 0 at t = 0 to 1 at t = 1, passing 0.5 at t =
                // 0.5. Because step starts at 1, the first SetRange is already slightly past the
                // starting range.
                var eased = 0.5 - Math.Cos(t * Math.PI) * 0.5;
                var currentMin = fromMin + (toMin - fromMin) * eased;
                var currentMax = fromMax + (toMax - fromMax) * eased;
                axis.SetRange(currentMin, currentMax);
                // Each step's pause goes through plan.ScaleAnimationDelay with a base of 36 ms, so
                // the plan controls the overall playback speed.
                await ScenarioDelayAsync(plan.ScaleAnimationDelay(36), cancellationToken);
            }
        }

        /// <summary>
        /// Opens a Window4 owned by this window, lets it build its scenario summary, and keeps it
        /// on screen briefly before closing it.
        /// </summary>
        private async Task ShowScenarioSummaryAsync(System.Threading.CancellationToken cancellationToken)
        {
            SetOperationStatus("AutoPilot: building Summary...");
            var summaryWindow = new Window4
            {
                Owner = this
            };
            summaryWindow.Show();

            // Closing in finally means a cancelled or failed summary does not leave the window
            // open. The IsVisible check avoids closing a window the user has already closed.
            try
            {
                await ScenarioDelayAsync(250, cancellationToken);
                await summaryWindow.ShowScenarioSummaryAsync(cancellationToken);
                summaryWindow.Activate();
                await ScenarioDelayAsync(900, cancellationToken);
            }
            finally
            {
                if (summaryWindow.IsVisible)
                {
                    summaryWindow.Close();
                }
            }
        }

        private void MenuItemOption2_Click(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Keeps at most one settings window. A second click restores and focuses the existing
        /// window instead of opening another.
        /// </summary>
        private void MenuItemConfig_Click(object sender, RoutedEventArgs e)
        {
            // Clicks are ignored while Window1 is applying settings.
            if (Window1.IsApplyingSettings)
            {
                return;
            }

            if (configWindow != null)
            {
                if (configWindow.WindowState == WindowState.Minimized)
                {
                    configWindow.WindowState = WindowState.Normal;
                }

                configWindow.Activate();
                configWindow.Focus();
                return;
            }

            configWindow = new Window1
            {
                Owner = this
            };
            // The field is cleared only if the window being closed is the one it still holds. This
            // way, closing an older instance cannot discard a newer one.
            configWindow.Closed += (senderWindow, args) =>
            {
                if (ReferenceEquals(configWindow, senderWindow))
                {
                    configWindow = null;
                }
            };
            configWindow.Show();
        }

        /// <summary>
        /// Reloads AppConfig, then pushes the saved settings to every part of the UI that caches
        /// them. These are the menus, sample formatting and group colours, columns, dark mode, the
        /// calibration and settings views, PCA windows and reports. Config must load first because
        /// every later step reads from it.
        /// </summary>
        internal async Task ApplySavedSettingsAsync()
        {
            AppConfig.Load();
            RefreshAutopilotMenuState();
            Sample.RefreshAvailableGroupNames();
            foreach (var sample in DataManager.Instance.Samples)
            {
                sample?.RefreshDisplayFormatting();
            }

            UIManager.Instance.UpdateCompoundListParam();
            RefreshSampleGroupAppearance();
            ApplyConfiguredColumnVisibility();
            ApplyDarkMode();
            calibrationCurveWindow?.RefreshDisplayOptions();
            Window2.RefreshOpenSettingsViews();
            // ToArray takes a snapshot of the window list before settings are applied.
            foreach (var pca in Application.Current.Windows
                .OfType<PcaScatterWindow>()
                .ToArray())
            {
                pca.ApplySavedDisplaySettings();
            }

            // The report sheet window is added even if it isn't in Application.Current.Windows.
            // Null is filtered out, and Distinct stops the same report from being updated twice
            // when it appears in both places.
            var reports = Application.Current.Windows
                .OfType<Window4>()
                .Concat(new[] { reportSheetWindow })
                .Where(report => report != null)
                .Distinct()
                .ToArray();

            // All reports update at the same time, and the method finishes only when the last one
            // does.
            await Task.WhenAll(reports.Select(report => report.ApplySavedSettingsToReportAsync()));
        }

        /// <summary>
        /// Forces the binding to write the typed text to its source and then read it back. After
        /// focus leaves, the box shows the value as the source stored it.
        /// </summary>
        private void CalibrationConcentrationBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (!(sender is TextBox textBox))
            {
                return;
            }

            var binding = textBox.GetBindingExpression(TextBox.TextProperty);
            if (binding != null)
            {
                binding.UpdateSource();
                binding.UpdateTarget();
            }
        }

        private void FileMenu_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            CopilotService.ShowMessage("menu_file", this);
        }

        private void EditMenu_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            CopilotService.ShowMessage("menu_edit", this);
        }

        /// <summary>
        /// Refreshes the AutoPilot and Copilot items before the Help menu opens, so their
        /// visibility matches the current config and advice file.
        /// </summary>
        private void HelpMenu_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            RefreshAutopilotMenuState();
            CopilotService.ShowMessage("menu_help", this);
        }

        /// <summary>
        /// Any exception while updating sample group colours is swallowed so one bad sample cannot
        /// break a settings refresh.
        /// </summary>
        private static void RefreshSampleGroupAppearance()
        {
            try
            {
                foreach (var sample in DataManager.Instance.Samples)
                {
                    sample?.RefreshGroupAppearance();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Shows AutoPilot only when it is enabled in config. Copilot is shown when enabled, but
        /// can be clicked only when its advice file also exists.
        /// </summary>
        private void RefreshAutopilotMenuState()
        {
            try
            {
                AppConfig.Load();
                var advicePath = CopilotService.AdvicePath;
                var copilotHasAdviceFile = !string.IsNullOrWhiteSpace(advicePath) && File.Exists(advicePath);
                var autopilotEnabled = AppConfig.GetAutopilotEnabled();
                var copilotEnabled = AppConfig.GetCopilotEnabled();

                if (MenuItemAutoPilot != null)
                {
                    MenuItemAutoPilot.Visibility = autopilotEnabled ? Visibility.Visible : Visibility.Collapsed;
                    MenuItemAutoPilot.IsEnabled = autopilotEnabled;
                }

                if (MenuItemCopilot != null)
                {
                    var copilotMenuEnabled = copilotEnabled && copilotHasAdviceFile;
                    MenuItemCopilot.Visibility = copilotEnabled ? Visibility.Visible : Visibility.Collapsed;
                    MenuItemCopilot.IsEnabled = copilotMenuEnabled;
                    // A running Copilot is stopped once its menu item becomes unusable, whether it
                    // was disabled in config or its advice file went missing.
                    if (!copilotMenuEnabled && CopilotService.IsRunning)
                    {
                        CopilotService.Stop();
                    }
                }

                if (MenuItemEditSpreadSheet != null)
                {
                    MenuItemEditSpreadSheet.Header = "Edit Sheet";
                }
            }
            catch
            {
                if (MenuItemAutoPilot != null)
                {
                    MenuItemAutoPilot.Visibility = Visibility.Collapsed;
                    MenuItemAutoPilot.IsEnabled = false;
                }

                if (MenuItemCopilot != null)
                {
                    MenuItemCopilot.Visibility = Visibility.Collapsed;
                    MenuItemCopilot.IsEnabled = false;
                }

                if (MenuItemEditSpreadSheet != null)
                {
                    MenuItemEditSpreadSheet.Header = "Edit Sheet";
                }
            }
        }

        /// <summary>
        /// One-time chart setup. It applies the theme, shares controls with UIManager, registers
        /// file readers and writers, sets up mouse handling and axes, and creates the band pool and
        /// cursors. Later handlers use axisXSingle, axisYSingle, areaBandsSingle and the cursors,
        /// so this must run before them.
        /// </summary>
        void InitializeChart()
        {
            try
            {
                // Takes the trimmed text after the first ':' on the first line of config.txt that
                // contains one. Values "1", "2" and "3" select a theme, and no such line gives
                // Office2007Black. If the file is missing, the exception is swallowed and the
                // chart keeps its default theme.
                string[] theme = { "", System.IO.File.ReadLines(ConfigFilePaths.GetPath("config.txt"), System.Text.Encoding.ASCII).Select(line => line.Split(':')).Where(parts => parts.Length > 1).Select(parts => parts[1].Trim()).FirstOrDefault() };
                if (theme[1] == null)
                {
                    chartSingle.ColorTheme = Arction.Wpf.Charting.ColorTheme.Office2007Black;
                    themec = 0;
                }
                else if (theme[1] == "1")
                {
                    chartSingle.ColorTheme = Arction.Wpf.Charting.ColorTheme.Office2010Blue;
                    themec = 1;
                }
                else if (theme[1] == "2")
                {
                    chartSingle.ColorTheme = Arction.Wpf.Charting.ColorTheme.Office365Black;
                    themec = 0;
                }
                else if (theme[1] == "3")
                {
                    chartSingle.ColorTheme = Arction.Wpf.Charting.ColorTheme.LightGray;
                    chartSingle.ChartBackground.GradientFill = Arction.Wpf.Charting.GradientFill.Solid;
                    chartSingle.ChartBackground.Color = System.Windows.Media.Color.FromRgb(255, 255, 255);
                    chartSingle.ViewXY.GraphBackground.GradientFill = Arction.Wpf.Charting.GradientFill.Solid;
                    chartSingle.ViewXY.GraphBackground.Color = System.Windows.Media.Colors.White;
                    chartSingle.ViewXY.YAxes[0].MajorGrid.Visible = false;
                    chartSingle.ViewXY.XAxes[0].MajorGrid.Visible = false;
                    themec = 1;
                }
            }
            catch
            {
            }

            try
            {
                // The display style name is taken from the graph background colour. The "3" theme
                // yields "white" and the others normally yield "dark", and the style combo box is
                // set to match.
                UIManager.Instance.ChartDisplayStyleName = chartSingle.ViewXY.GraphBackground.Color == System.Windows.Media.Colors.White
                    ? "white"
                    : "dark";
                UpdateSwitchStyleComboBoxSelection(UIManager.Instance.ChartDisplayStyleName);
            }
            catch
            {
            }
            UIManager.Instance.TextBox1 = TextBox1;
            UIManager.Instance.FrontDisplayedSampleComboBox = FrontDisplayedSampleComboBox;
            UIManager.Instance.show_range1 = show_range1;
            UIManager.Instance.show_range2 = show_range2;
            UIManager.Instance.show_range3 = show_range3;
            UIManager.Instance.show_range4 = show_range4;
            UIManager.Instance.show_range5 = show_range5;
            UIManager.Instance.SmoothSigma = AppConfig.GetSmoothSigma();
            UIManager.Instance.UpdateFrontDisplayedSampleSelector();
            UIManager.Instance.threshold = threshold;

            // Readers are registered by file extension, so a loaded path's extension selects the
            // reader. An extension with no entry here has no reader registered in this method.
            DataFactory.Instance.RegisterDataReader(".txt", new SimpleDataReader());
            DataFactory.Instance.RegisterDataReader(".lcd", new LcdDataReader());
            DataFactory.Instance.RegisterDataReader(".hmd", new HiveDataReader());
            DataFactory.Instance.RegisterDataReader(".wiff", new SciexWiffDataReader());
            DataFactory.Instance.RegisterDataReader(".d", new AgilentMassHunterDataReader());
            DataFactory.Instance.RegisterDataReader(".brukertdf", new BrukerTimsDataReader());
            DataFactory.Instance.RegisterDataReader(".raw", new ThermoRawDataReader());
            DataFactory.Instance.RegisterDataReader(".watersraw", new WatersMassLynxRawDataReader());
            DataFactory.Instance.RegisterDataReader(".cdf", new NetCDFDataReader());
            DataFactory.Instance.RegisterDataReader(".mzml", new MzMlDataReader());
            DataFactory.Instance.RegisterDataReader(".qgd", new ShimadzuGcmsQgdDataReader());

            // Peak-area tables are read and written only as .xlsx.
            DataFactory.Instance.RegisterAreaReader(".xlsx", new SimpleAreaReader());
            DataFactory.Instance.RegisterAreaWriter(".xlsx", new SimpleAreaWriter());
            chartSingle.ChartRenderOptions.UpdateType = Arction.Wpf.Charting.ChartUpdateTypes.InstantAndOnTimer;

            // add event handler
            chartSingle.MouseDown += OnMouseDownSingle;
            chartSingle.MouseUp += OnMouseUpSingle;
            chartSingle.MouseMove += OnMouseMoveSingle;

            chartSingle.ViewXY.XAxes[0].AllowScrolling = true;
            // Panning is horizontal only and uses the secondary button, which matches
            // AxisX_MouseDown reacting to the right button.
            chartSingle.ViewXY.ZoomPanOptions.PanDirection = Arction.Wpf.Charting.PanDirection.Horizontal;
            chartSingle.ViewXY.ZoomPanOptions.DevicePrimaryButtonAction = Arction.Wpf.Charting.UserInteractiveDeviceButtonAction.None;
            chartSingle.ViewXY.ZoomPanOptions.DeviceSecondaryButtonAction = Arction.Wpf.Charting.UserInteractiveDeviceButtonAction.Pan;

            chartSingle.ViewXY.LegendBoxes[0].Visible = false;
            chartSingle.ViewXY.YAxes[0].AutoFormatLabels = false;
            // Y labels use scientific notation with fixed formatting instead of auto-formatting.
            chartSingle.ViewXY.YAxes[0].LabelsNumberFormat = "0.0E+00";
            chartSingle.ViewXY.YAxes[0].Minimum = 0;
            chartSingle.ViewXY.LegendBoxes[0].Layout = Arction.Wpf.Charting.LegendBoxLayout.HorizontalBottomCenter;
            chartSingle.ViewXY.LegendBoxes[0].Position = Arction.Wpf.Charting.LegendBoxPositionXY.TopLeft;
            chartSingle.Title.Visible = false;
            chartSingle.ViewXY.YAxes[0].LabelTicksGap = 0;
            chartSingle.ViewXY.XAxes[0].LabelTicksGap = 0;
            chartSingle.ViewXY.YAxes[0].MinorGrid.Visible = false;
            chartSingle.ViewXY.YAxes[0].AutoDivSeparationPercent = 50;
            chartSingle.ViewXY.XAxes[0].AutoDivSeparationPercent = 50;
            chartSingle.ViewXY.AxisLayout.AutoAdjustMargins = false;

            axisXSingle = chartSingle.ViewXY.XAxes[0];
            axisYSingle = chartSingle.ViewXY.YAxes[0];

            axisXSingle.Title.Text = "Retention time (min)";
            axisYSingle.Title.Text = "Intensity";

            lineSeriesSingle = new List<Arction.Wpf.Charting.SeriesXY.PointLineSeries>();

            // 新規追加：バンド群を生成（20個のバンドを登録）
            areaBandsSingle.Clear();
            for (int i = 0; i < 20; i++)
            {
                var band = new Arction.Wpf.Charting.SeriesXY.Band();
                band.AssignXAxisIndex = 0;
                band.ValueBegin = 0;
                band.ValueEnd = 0;
                band.Fill.Color = System.Windows.Media.Color.FromArgb(100, 255, 255, 255);
                band.Fill.GradientFill = Arction.Wpf.Charting.GradientFill.Linear;
                band.Visible = false;
                band.LegendBoxIndex = 2;
                areaBandsSingle.Add(band);
                chartSingle.ViewXY.Bands.Add(band);
            }
            // UI で最初に追加されたバンドを、制御用のリファレンスとして保持
            areaBandSingle = areaBandsSingle[0];
            // Fill cross-reference for UIManager (needed for single compound updates)
            UIManager.Instance.BandSingle = areaBandSingle;
            UIManager.Instance.BandsSingle = areaBandsSingle; // 新規追加

            cursorSingle0 = new LineSeriesCursor(chartSingle.ViewXY, axisXSingle);
            chartSingle.ViewXY.LineSeriesCursors.Add(cursorSingle0);
            cursorSingle0.LineStyle.Color = System.Windows.Media.Color.FromArgb(150, 255, 0, 0);
            cursorSingle0.SnapToPoints = false;
            ((Arction.Wpf.Charting.PointShapeStyle)cursorSingle0.TrackPoint).Color1 = System.Windows.Media.Color.FromArgb(255, 255, 255, 255);
            cursorSingle0.LineStyle.Width = 10;
            cursorSingle0.Visible = true;

            // cursorSingle1's line colour and track-point fill both have alpha 0, and the cursor
            // starts hidden.
            cursorSingle1 = new LineSeriesCursor(chartSingle.ViewXY, axisXSingle);
            chartSingle.ViewXY.LineSeriesCursors.Add(cursorSingle1);
            cursorSingle1.LineStyle.Color = System.Windows.Media.Color.FromArgb(0, 255, 0, 0);
            cursorSingle1.SnapToPoints = false;
            cursorSingle1.TrackPoint.Color1 = System.Windows.Media.Color.FromArgb(0, 255, 255, 255);
            ((Arction.Wpf.Charting.PointShapeStyle)cursorSingle1.TrackPoint).Width = 18;
            ((Arction.Wpf.Charting.PointShapeStyle)cursorSingle1.TrackPoint).Height = 18;
            ((Arction.Wpf.Charting.PointShapeStyle)cursorSingle1.TrackPoint).BodyThickness = 4;
            ((Arction.Wpf.Charting.PointShapeStyle)cursorSingle1.TrackPoint).BorderWidth = 2;
            cursorSingle1.LineStyle.Width = 12000;
            cursorSingle1.Visible = false;
            chartSingle.ViewXY.ZoomPanOptions.AutoYFit.Enabled = true;


        }

        /// <summary>
        /// Shows or hides the chart's data cursor to match the toggle and sets UIManager's tracking
        /// flag. Label fonts are set only when turning it on, and the chart is then redrawn.
        /// </summary>
        private void ToggleButton_Click(object sender, RoutedEventArgs e)
        {
            bool isEnabled = toggleButton?.IsChecked == true;
            UIManager.Instance.EnableCursorTracking = isEnabled;
            var dc = chartSingle.ViewXY.DataCursor;
            dc.Visible = isEnabled;
            if (isEnabled)
            {
                dc.ShowTag = false;
                dc.ShowColorIndicator = false;
                dc.Results.UseSeriesTitleColor = false;
                dc.Results.TitleFont.Size = 10;
                dc.Results.DataRowFont.Size = 8;
            }
            UIManager.Instance.UpdateChartSingle();
        }

        /// <summary>
        /// Turning the legend on copies each selected sample's name into every compound's
        /// Samplename before the list and chart refresh, so legend entries can show sample names.
        /// Null samples' data and null compounds are skipped. The split preview refreshes in both
        /// cases.
        /// </summary>
        private void ToggleButton_Click_legend(object sender, RoutedEventArgs e)
        {
            if (toggleButton_legend.IsChecked == true)
            {
                UIManager.Instance.ChartSingle.ViewXY.LegendBoxes[0].Visible = true;
                sample_name_value = 1;
                var visibleSamples = UIManager.Instance.CurrentSelectedSamples ?? new List<Sample>();
                foreach (var sample in visibleSamples)
                {
                    foreach (var compoundData in sample.Data ?? new List<CompoundData>())
                    {
                        if (compoundData != null)
                        {
                            compoundData.Samplename = sample.Name;
                        }
                    }
                }

                UIManager.Instance.UpdateCompoundListParam();
                UIManager.Instance.UpdateChartSingle();
            }
            else
            {
                UIManager.Instance.ChartSingle.ViewXY.LegendBoxes[0].Visible = false;
            }
            RefreshSplitChromatogramPreview();
        }
        /// <summary>
        /// Peak ranges can be selected only when lisencefile is true and the range lock is off. The
        /// status text below calls the lisencefile-false state read-only mode.
        /// </summary>
        bool CanSelectPeakRange()
        {
            return lisencefile && !peakRangeSelectionLocked;
        }

        private void ToggleButtonRangeLock_Click(object sender, RoutedEventArgs e)
        {
            // A missing toggle counts as unlocked.
            peakRangeSelectionLocked = ToggleButtonRangeLock != null && ToggleButtonRangeLock.IsChecked == true;
            // Locking cancels any pending front-panel selection and ends a drag in progress. If a
            // drag was active, the band returned by GetNextAreaBand is hidden.
            if (peakRangeSelectionLocked)
            {
                CancelFrontPeakRangeSelection();
                var wasDragging = dragChartSingle;
                dragChartSingle = false;
                if (wasDragging)
                {
                    var band = GetNextAreaBand();
                    if (band != null)
                    {
                        band.Visible = false;
                    }
                }
            }

            // Locked takes priority in the status text. When unlocked, the text still reports
            // unavailable if lisencefile is false.
            var statusText = peakRangeSelectionLocked
                ? "Peak range selection: locked"
                : (lisencefile
                    ? "Peak range selection: unlocked"
                    : "Peak range selection: unavailable (read-only mode)");
            UIManager.Instance.SetOperationStatus(statusText);
        }

        /// <summary>
        /// Marks a drag only for the right button, the same button the chart uses for panning.
        /// </summary>
        private void AxisX_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.RightButton == MouseButtonState.Pressed)
            {
                // ドラッグ開始（AutoYFit設定なし）

                isDragged = true;
            }
        }

        private void OnMouseLeftDownSingle(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Never returns an empty string: with no control it returns "0". It also writes "0" back
        /// into a blank box, so the UI then shows the value being used.
        /// </summary>
        string GetThresholdText()
        {
            if (threshold == null)
            {
                return "0";
            }

            if (string.IsNullOrWhiteSpace(threshold.Text))
            {
                threshold.Text = "0";
            }

            return threshold.Text;
        }

        /// <summary>
        /// The selected item's Tag, normalised by CompoundData, is the value the code uses. With
        /// nothing selected or no Tag, the result is "above_zero".
        /// </summary>
        string GetSelectedAreaValue()
        {
            var selectedItem = listbox_area == null ? null : listbox_area.SelectedItem as ComboBoxItem;
            if (selectedItem != null && selectedItem.Tag != null)
            {
                return CompoundData.NormalizeAreaValueForUse(selectedItem.Tag.ToString());
            }

            return "above_zero";
        }

        /// <summary>
        /// Prefers the item's visible Content for messages and falls back to the value itself.
        /// </summary>
        string GetSelectedAreaValueDisplayText()
        {
            var selectedItem = listbox_area == null ? null : listbox_area.SelectedItem as ComboBoxItem;
            if (selectedItem != null && selectedItem.Content != null)
            {
                return selectedItem.Content.ToString();
            }

            return GetSelectedAreaValue();
        }

        private void AreaValueComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ShowCopilotAdviceMessage(
                "area_value_changed",
                "Area valueを「{area_value}」に変更しました。\\n次にピーク範囲を指定したとき、この条件で面積を計算します。",
                "area_value",
                GetSelectedAreaValueDisplayText());
        }

        /// <summary>
        /// The same button turns Range mode on and off, and its caption changes between "Range" and
        /// "Cancel" to match.
        /// </summary>
        private void Button_Click_ShowChromatogramRange(object sender, RoutedEventArgs e)
        {
            if (showChromatogramRangeMode)
            {
                EndShowChromatogramRangeMode();
                return;
            }

            BeginShowChromatogramRangeMode();
        }

        /// <summary>
        /// Entering Range mode cancels any pending peak-range selection first, so the two left-drag
        /// modes never run at once. It also clears the drag and suppress flags and any earlier
        /// overlay.
        /// </summary>
        private void BeginShowChromatogramRangeMode()
        {
            CancelFrontPeakRangeSelection();
            showChromatogramRangeMode = true;
            showChromatogramRangeDragging = false;
            suppressNextRangeMouseUp = false;

            if (ButtonShowChromatogramRange != null)
            {
                ButtonShowChromatogramRange.Content = "Cancel";
            }

            if (chartSingle != null)
            {
                chartSingle.Cursor = Cursors.Cross;
            }

            RemoveShowChromatogramRangeOverlay();
            UIManager.Instance.SetOperationStatus("Range: drag on the chromatogram. Click to reset.");
            ShowCopilotAdviceMessage(
                "range_button",
                "Range指定モードです。\\nクロマトグラム上で左ドラッグすると表示範囲を指定できます。左クリックまたはダブルクリックでX 0-0, Y 0に戻します。");
        }

        /// <summary>
        /// Clears all Range-mode flags and releases mouse capture, which may still be held from an
        /// unfinished drag. It also restores the arrow cursor and removes the overlay.
        /// </summary>
        private void EndShowChromatogramRangeMode()
        {
            showChromatogramRangeMode = false;
            showChromatogramRangeDragging = false;
            suppressNextRangeMouseUp = false;
            Mouse.Capture(null);

            if (ButtonShowChromatogramRange != null)
            {
                ButtonShowChromatogramRange.Content = "Range";
            }

            if (chartSingle != null)
            {
                chartSingle.Cursor = Cursors.Arrow;
            }

            RemoveShowChromatogramRangeOverlay();
        }

        /// <summary>
        /// If removing the polygon from the chart throws, its points are cleared instead so nothing
        /// stays drawn. Either way the field is set to null, so the next drag starts with a new
        /// overlay.
        /// </summary>
        private void RemoveShowChromatogramRangeOverlay()
        {
            if (showChromatogramRangePolygon == null)
            {
                return;
            }

            try
            {
                if (chartSingle != null)
                {
                    chartSingle.ViewXY.PolygonSeries.Remove(showChromatogramRangePolygon);
                }
            }
            catch
            {
                try
                {
                    showChromatogramRangePolygon.Clear();
                }
                catch
                {
                }
            }

            showChromatogramRangePolygon = null;
        }

        /// <summary>
        /// Converts a mouse position on the chart into X and Y axis values. It returns false,
        /// rather than throwing, when either axis is missing, either conversion fails or an
        /// exception occurs.
        /// </summary>
        private bool TryGetShowChromatogramRangePoint(System.Windows.Point position, out double xValue, out double yValue)
        {
            xValue = 0.0;
            yValue = 0.0;

            if (axisXSingle == null || axisYSingle == null)
            {
                return false;
            }

            try
            {
                // The X coordinate is truncated to an int and the Y coordinate is passed as a
                // float. These are the coordinate types the two CoordToValue calls take here.
                if (!axisXSingle.CoordToValue((int)position.X, out xValue, false, true))
                {
                    return false;
                }

                if (!axisYSingle.CoordToValue((float)position.Y, out yValue, true))
                {
                    return false;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
