using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Arction.Wpf.Charting;
using Arction.Wpf.Charting.SeriesXY;
using Arction.Wpf.Charting.Views.ViewXY;

namespace ComponentAnalysisEditor
{
    // Calibration curve of one compound row of the Calibration sheet: the standards (excluded ones as hollow grey
    // points), the regression read from the sheet (original), the one recalculated over the points used here (new),
    // and the selected samples on the curve; what is shown follows the calibration_show_* settings. Apply hands the
    // new curve to the Report sheet (CalibrationCurveModel.ApplyCurveAction). MainWindow docks Content.
    public sealed class CalibrationCurveWindow : Window
    {
        /// <summary>
        /// The points are the model's own objects, so toggling a check box changes model.Points in
        /// place. Apply reads those changes.
        /// </summary>
        private readonly CalibrationCurveModel model;
        private readonly LightningChart chart = new LightningChart();
        private readonly TextBlock equationText = new TextBlock { Margin = new Thickness(4) };
        private readonly TextBlock statusText = new TextBlock { Margin = new Thickness(4), TextWrapping = TextWrapping.Wrap };
        private readonly StackPanel pointList = new StackPanel { Margin = new Thickness(4) };
        private CalibrationDisplayOptions options = new CalibrationDisplayOptions();

        /// <summary>
        /// The title uses the Comment when it is present. Otherwise it falls back to the compound
        /// name.
        /// </summary>
        public CalibrationCurveWindow(CalibrationCurveModel model)
        {
            this.model = model;
            Title = "Calibration Curve: " + (string.IsNullOrWhiteSpace(model.Comment) ? model.CompoundName : model.Comment);
            Width = 900;
            Height = 600;
            pointList.Children.Add(new TextBlock { Text = "Use  Sample  (Conc., Response)  Back-calc. conc.  Error %", FontWeight = FontWeights.Bold });
            foreach (CalibrationCurvePoint point in model.Points)
            {
                var check = new CheckBox
                {
                    IsChecked = !point.IsExcluded,
                    Content = PointText(point),
                    Tag = point
                };
                // The handler captures the point itself, so each check box only ever changes its
                // own standard.
                check.Click += (sender, args) =>
                {
                    point.IsExcluded = check.IsChecked != true;
                    Recalculate();
                };
                pointList.Children.Add(check);
            }
            var apply = new Button { Content = "Apply new curve", Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(4), IsEnabled = model.ApplyCurveAction != null };
            apply.Click += (sender, args) =>
            {
                // A null return means success. Any other string is shown as the failure reason.
                string error = model.ApplyCurveAction(model);
                statusText.Text = error == null ? "New curve applied to the Calibration sheet." : "Apply failed: " + error;
            };
            var bottom = new StackPanel { Orientation = Orientation.Horizontal };
            bottom.Children.Add(apply);
            bottom.Children.Add(statusText);
            var scroll = new ScrollViewer { Content = pointList, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            var dock = new DockPanel();
            DockPanel.SetDock(equationText, Dock.Top);
            DockPanel.SetDock(bottom, Dock.Bottom);
            // DockPanel lets its last child fill the remaining space, so the chart must be added
            // after the three docked parts.
            DockPanel.SetDock(scroll, Dock.Right);
            dock.Children.Add(equationText);
            dock.Children.Add(bottom);
            dock.Children.Add(scroll);
            dock.Children.Add(chart);
            Content = dock;
            // The first draw happens here, after options are loaded. Before that, options holds
            // default values.
            RefreshDisplayOptions();
        }

        /// <summary>
        /// Public so the window can re-read the calibration_show_* settings after they change,
        /// without being rebuilt.
        /// </summary>
        public void RefreshDisplayOptions()
        {
            options = AppConfig.GetCalibrationDisplayOptions();
            Redraw();
        }

        private void Recalculate()
        {
            double slope, intercept, rSquared;
            CalibrationWeighting.TryCalculateRegression(model.Points, model.InterceptEnabled, model.WeightingMode, out slope, out intercept, out rSquared);
            model.AdjustedSlope = slope;
            model.AdjustedIntercept = intercept;
            model.AdjustedRSquared = rSquared;
            // Back-calculation runs over every point, excluded ones included, so they also show
            // their error against the new curve.
            BackCalculate(model.Points, slope, intercept);
            // The Tag holds the point, so each row's text can be rebuilt after the figures change.
            foreach (CheckBox check in pointList.Children.OfType<CheckBox>())
                check.Content = PointText((CalibrationCurvePoint)check.Tag);
            statusText.Text = double.IsNaN(slope) ? "At least two used points are needed for a new curve." : "";
            Redraw();
        }

        private void Redraw()
        {
            // EndUpdate sits in finally so the chart is not left suspended if building a series
            // throws.
            chart.BeginUpdate();
            try
            {
                chart.Title.Text = Title;
                ViewXY view = chart.ViewXY;
                // The series are rebuilt from scratch on every redraw. Adding them without
                // clearing would stack copies.
                view.PointLineSeries.Clear();
                view.XAxes[0].Title.Text = "Concentration";
                view.YAxes[0].Title.Text = "Response";
                // The x range covers standards and selected samples together. When both lists are
                // empty it defaults to 1.
                double maxX = model.Points.Select(p => p.Concentration).Concat(model.SelectedSamples.Select(s => s.Concentration)).DefaultIfEmpty(1).Max();
                if (options.ShowOriginalCurve) AddLine(view, "Original curve", Colors.Gray, model.Slope, model.Intercept, maxX);
                if (options.ShowNewCurve) AddLine(view, "New curve", Colors.Firebrick, model.AdjustedSlope, model.AdjustedIntercept, maxX);
                AddPoints(view, "Standards", Colors.RoyalBlue, Colors.RoyalBlue, model.Points.Where(p => !p.IsExcluded).Select(p => new SeriesPoint(p.Concentration, p.Response, p)));
                // A white fill with a grey border draws excluded standards as hollow points.
                AddPoints(view, "Excluded", Colors.White, Colors.Gray, model.Points.Where(p => p.IsExcluded).Select(p => new SeriesPoint(p.Concentration, p.Response, p)));
                if (options.ShowSelectedSamples)
                    AddPoints(view, "Selected samples (" + model.SelectedSamples.Count + "/" + model.SelectedSampleCount + ")", Colors.Orange, Colors.DarkOrange, model.SelectedSamples.Select(s => new SeriesPoint(s.Concentration, s.Response, s)));
                view.ZoomToFit();
            }
            finally
            {
                chart.EndUpdate();
            }
            var lines = new List<string> { "Weighting: " + CalibrationWeighting.GetDisplayName(model.WeightingMode) + (model.InterceptEnabled ? "" : ", intercept = 0") };
            lines.Add(FormatCurve("Original", options.ShowOriginalCurve, options.ShowOriginalRSquared, model.Slope, model.Intercept, model.RSquared));
            lines.Add(FormatCurve("New", options.ShowNewCurve, options.ShowNewRSquared, model.AdjustedSlope, model.AdjustedIntercept, model.AdjustedRSquared));
            // FormatCurve returns "" when neither the equation nor R^2 is shown, and such lines
            // are dropped.
            equationText.Text = string.Join(Environment.NewLine, lines.Where(line => line.Length > 0));
        }

        private static string PointText(CalibrationCurvePoint point)
        {
            // Invariant culture keeps the decimal point the same whatever the system locale.
            return string.Format(CultureInfo.InvariantCulture, "{0}  ({1:G6}, {2:G6})  {3:G6}  {4:0.0}%", point.SampleName, point.Concentration, point.Response, point.BackCalculatedConcentration, point.ErrorPercent);
        }

        // Each point's concentration read back off the curve and its error against the standard's concentration.
        internal static void BackCalculate(IEnumerable<CalibrationCurvePoint> points, double slope, double intercept)
        {
            foreach (CalibrationCurvePoint point in points)
            {
                point.CalculatedResponse = slope * point.Concentration + intercept;
                // A slope of NaN or near zero gives NaN results instead of a division blow-up.
                // Math.Abs(NaN) > 1e-20 is false.
                if (Math.Abs(slope) > 1e-20)
                {
                    point.BackCalculatedConcentration = (point.Response - intercept) / slope;
                    // Example: slope 2, intercept 1, response 21 and concentration 10 give 10
                    // back, so 0%. A concentration of 0 makes the error infinite or NaN.
                    point.ErrorPercent = (point.BackCalculatedConcentration - point.Concentration) / point.Concentration * 100d;
                }
                else
                {
                    point.BackCalculatedConcentration = double.NaN;
                    point.ErrorPercent = double.NaN;
                }
            }
        }

        /// <summary>
        /// R^2 can be shown without the equation. The result is "" when neither is shown.
        /// </summary>
        private static string FormatCurve(string name, bool showCurve, bool showRSquared, double slope, double intercept, double rSquared)
        {
            string text = showCurve ? string.Format(CultureInfo.InvariantCulture, "y = {0:G6} x + {1:G6}", slope, intercept) : "";
            if (showRSquared) text += (text.Length > 0 ? "   " : "") + string.Format(CultureInfo.InvariantCulture, "R^2 = {0:0.0000}", rSquared);
            return text.Length > 0 ? name + ": " + text : "";
        }

        private static void AddLine(ViewXY view, string title, Color color, double slope, double intercept, double maxX)
        {
            // A non-finite curve is not drawn at all, for instance after a failed regression.
            if (double.IsNaN(slope) || double.IsInfinity(slope) || double.IsNaN(intercept) || double.IsInfinity(intercept)) return;
            var series = new PointLineSeries(view, view.XAxes[0], view.YAxes[0]) { LineVisible = true, PointsVisible = false, CursorTrackEnabled = false };
            series.Title.Text = title;
            series.LineStyle.Color = color;
            series.LineStyle.Width = 2;
            // The line runs from x = 0 to 5% past the largest x. With maxX 200, slope 2 and
            // intercept 1, it ends at (210, 421).
            series.Points = new[] { new SeriesPoint(0, intercept), new SeriesPoint(maxX * 1.05, slope * maxX * 1.05 + intercept) };
            view.PointLineSeries.Add(series);
        }

        private static void AddPoints(ViewXY view, string title, Color fill, Color border, IEnumerable<SeriesPoint> points)
        {
            var series = new PointLineSeries(view, view.XAxes[0], view.YAxes[0]) { LineVisible = false, PointsVisible = true };
            series.Title.Text = title;
            series.PointStyle.Shape = Shape.Circle;
            series.PointStyle.Width = 9;
            series.PointStyle.Height = 9;
            series.PointStyle.Color1 = fill;
            series.PointStyle.Color2 = fill;
            series.PointStyle.BorderColor = border;
            series.PointStyle.BorderWidth = 2;
            // ToArray runs the Where/Select query once, at the moment the series is built.
            series.Points = points.ToArray();
            view.PointLineSeries.Add(series);
        }
    }
}
