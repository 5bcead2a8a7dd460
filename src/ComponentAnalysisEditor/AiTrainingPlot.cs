/*
 * Draws one chart for a single compound's training telemetry: loss or learning-rate curves across
 * epochs, a box plot of RT centers, or a chromatogram with shaded masked regions. Callers set Kind
 * and pass data through SetData, which stores it and requests a redraw. Because SetData triggers
 * the redraw, setting Kind first lets that redraw use it. OnRender picks a drawing path from Kind
 * on every render. Each path works out its value ranges, calls DrawAxes for the grid and tick
 * labels, maps values to pixels with Map, and strokes lines through DrawCurve.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace ComponentAnalysisEditor
{
    public sealed class AiTrainingPlot : FrameworkElement
    {
        /// <summary>
        /// The brushes are frozen so static instances can be shared without WPF change tracking.
        /// </summary>
        private static readonly Brush TrainingBrush = FrozenBrush("#176B9E");
        private static readonly Brush ValidationBrush = FrozenBrush("#C76A17");
        private static readonly Brush TextBrush = FrozenBrush("#334155");
        private static readonly Brush GridBrush = FrozenBrush("#E4EAF0");
        /// <summary>
        /// The eight-digit form carries a leading alpha byte, so the shaded regions stay
        /// translucent over the curve.
        /// </summary>
        private static readonly Brush TeacherBrush = FrozenBrush("#3329A86B");
        private static readonly Typeface Font = new Typeface("Segoe UI");
        /// <summary>
        /// This is null until SetData is first called, and OnRender shows a placeholder message
        /// while it is null.
        /// </summary>
        private AiTrainingCompoundTelemetry compound;
        public AiTrainingPlotKind Kind { get; set; }

        internal void SetData(AiTrainingCompoundTelemetry value)
        {
            compound = value;
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext drawing)
        {
            base.OnRender(drawing);
            drawing.DrawRectangle(Brushes.White, null, new Rect(0, 0, ActualWidth, ActualHeight));
            // Below this size only the white background is drawn, because the fixed margins would
            // leave almost no plot area.
            if (ActualWidth < 160 || ActualHeight < 100)
                return;
            if (compound == null) { DrawMessage(drawing, "Charts appear when training starts."); return; }
            // The margins are 76 px left, 30 px right, 33 px top and 49 px bottom, leaving room
            // for the labels. Math.Max keeps the rectangle at least 1 px wide and high.
            var plot = new Rect(76, 33, Math.Max(1, ActualWidth - 106), Math.Max(1, ActualHeight - 82));
            // Any Kind other than RtBox or Chromatogram, including Losses and LearningRate, falls
            // through to the epoch chart.
            if (Kind == AiTrainingPlotKind.RtBox) DrawRt(drawing, plot);
            else if (Kind == AiTrainingPlotKind.Chromatogram) DrawChromatogram(drawing, plot);
            else DrawEpochs(drawing, plot);
        }

        private void DrawEpochs(DrawingContext drawing, Rect plot)
        {
            if (compound.Epochs.Count == 0) { DrawMessage(drawing, "Waiting for the first completed epoch."); return; }
            // The x axis starts at zero with a floor of 2. A single point at epoch 1 therefore
            // lands mid-axis, and an epoch-0-only list still gives a nonzero span.
            double maxX = Math.Max(2, compound.Epochs.Max(p => p.Epoch));
            // Both losses feed the y range so that the validation curve also fits within it.
            var yValues = Kind == AiTrainingPlotKind.LearningRate
                ? compound.Epochs.Select(p => p.LearningRate).ToArray()
                : compound.Epochs.SelectMany(p => p.ValidationLoss.HasValue ? new[] { p.TrainingLoss, p.ValidationLoss.Value } : new[] { p.TrainingLoss }).ToArray();
            // This adds 12% headroom; a maximum loss of 0.5 gives an axis top of 0.56. When no
            // value is positive, the top falls back to 1 so Map never divides by zero.
            double maxY = yValues.Max(); maxY = maxY > 0 ? maxY * 1.12 : 1;
            DrawAxes(drawing, plot, 0, maxX, 0, maxY, "Epoch", Kind == AiTrainingPlotKind.LearningRate ? "Learning rate" : "Loss");
            // Clipping keeps curve segments inside the axes. The matching Pop comes after the
            // curves so that the legend text is not clipped.
            drawing.PushClip(new RectangleGeometry(plot));
            var train = compound.Epochs.Select(p => new Point(Map(p.Epoch, 0, maxX, plot.Left, plot.Right), Map(Kind == AiTrainingPlotKind.LearningRate ? p.LearningRate : p.TrainingLoss, 0, maxY, plot.Bottom, plot.Top))).ToArray();
            DrawCurve(drawing, train, TrainingBrush);
            if (Kind == AiTrainingPlotKind.Losses)
            {
                // Epochs without a validation loss are skipped, so the validation curve joins the
                // remaining points directly across any gaps.
                var validation = compound.Epochs.Where(p => p.ValidationLoss.HasValue).Select(p => new Point(Map(p.Epoch, 0, maxX, plot.Left, plot.Right), Map(p.ValidationLoss.Value, 0, maxY, plot.Bottom, plot.Top))).ToArray();
                DrawCurve(drawing, validation, ValidationBrush);
            }
            drawing.Pop();
            DrawText(drawing, Kind == AiTrainingPlotKind.LearningRate ? "Optimizer learning rate" : "Training", plot.Left + 4, 8, TrainingBrush);
            if (Kind == AiTrainingPlotKind.Losses && compound.Epochs.Any(p => p.ValidationLoss.HasValue)) DrawText(drawing, "Validation", plot.Left + 95, 8, ValidationBrush);
            // The tooltip describes the last list entry, which is not necessarily the one with the
            // highest epoch number.
            var last = compound.Epochs[compound.Epochs.Count - 1];
            ToolTip = string.Format(CultureInfo.InvariantCulture, "Epoch {0}/{1}\nTraining loss: {2:G6}\nValidation loss: {3}\nLearning rate: {4:G6}", last.Epoch, last.TotalEpochs, last.TrainingLoss, last.ValidationLoss.HasValue ? last.ValidationLoss.Value.ToString("G6", CultureInfo.InvariantCulture) : "not available", last.LearningRate);
        }

        private void DrawRt(DrawingContext drawing, Rect plot)
        {
            if (compound.RtCenters.Length == 0) { DrawMessage(drawing, "No positive teacher peak centers are available for this compound."); return; }
            // The ascending order matters because First and Last below pick the innermost values
            // within each fence.
            var v = compound.RtCenters.OrderBy(x => x).ToArray();
            double q1 = AiTrainingTelemetry.Quantile(v, .25), med = AiTrainingTelemetry.Quantile(v, .5), q3 = AiTrainingTelemetry.Quantile(v, .75);
            double iqr = q3 - q1;
            // The whiskers use Tukey's 1.5×IQR fences. For example, for 1, 2, 3, 4, 20 with Q1 = 2
            // and Q3 = 4, the fences are −1 and 7, so lo = 1, hi = 4, and 20 becomes an outlier.
            double lo = v.First(x => x >= q1 - 1.5 * iqr), hi = v.Last(x => x <= q3 + 1.5 * iqr);
            // Normally this pads by 12% of the data span. When all centers are equal, it pads by
            // 2% of |median| with a 0.02 minimum, which keeps minX < maxX for Map.
            double pad = v[v.Length - 1] > v[0] ? (v[v.Length - 1] - v[0]) * .12 : Math.Max(.02, Math.Abs(med) * .02);
            double minX = v[0] - pad, maxX = v[v.Length - 1] + pad;
            // The y range 0–1 only satisfies the DrawAxes signature; with yTicks false, only
            // vertical gridlines are drawn.
            DrawAxes(drawing, plot, minX, maxX, 0, 1, "RT center (min)", "", false);
            // The box is centered vertically, with a half-height of 20% of the plot height capped
            // at 38 px.
            double y = plot.Top + plot.Height * .5, h = Math.Min(38, plot.Height * .2);
            var pen = new Pen(TrainingBrush, 2);
            drawing.DrawLine(pen, new Point(Map(lo, minX, maxX, plot.Left, plot.Right), y), new Point(Map(hi, minX, maxX, plot.Left, plot.Right), y));
            double x1 = Map(q1, minX, maxX, plot.Left, plot.Right), x2 = Map(q3, minX, maxX, plot.Left, plot.Right);
            // The 1 px minimum width keeps the box visible when Q1 equals Q3.
            drawing.DrawRectangle(FrozenBrush("#D9EDF7"), pen, new Rect(x1, y - h, Math.Max(1, x2 - x1), 2 * h));
            double m = Map(med, minX, maxX, plot.Left, plot.Right); drawing.DrawLine(new Pen(ValidationBrush, 3), new Point(m, y - h), new Point(m, y + h));
            foreach (double c in new[] { lo, hi }) { double px = Map(c, minX, maxX, plot.Left, plot.Right); drawing.DrawLine(pen, new Point(px, y - h * .5), new Point(px, y + h * .5)); }
            // Points beyond the whiskers are drawn as hollow circles of radius 3 on the center
            // line.
            foreach (double out0 in v.Where(d => d < lo || d > hi)) drawing.DrawEllipse(null, new Pen(ValidationBrush, 1.4), new Point(Map(out0, minX, maxX, plot.Left, plot.Right), y), 3, 3);
            string summary = string.Format(CultureInfo.InvariantCulture, "n = {0}     Q1 = {1:G5}     Median = {2:G5}     Q3 = {3:G5} min", v.Length, q1, med, q3);
            DrawText(drawing, summary, plot.Left + 4, 8, TextBrush);
            ToolTip = summary + "\nWhiskers: " + lo.ToString("G6", CultureInfo.InvariantCulture) + "–" + hi.ToString("G6", CultureInfo.InvariantCulture) + " min";
        }

        private void DrawChromatogram(DrawingContext drawing, Rect plot)
        {
            int n = compound.ChromatogramX.Length;
            // A curve needs at least two points, and X and Y must pair one-to-one.
            if (n < 2 || compound.ChromatogramY.Length != n) { DrawMessage(drawing, "A teacher example is not available for this compound."); return; }
            double minX = compound.ChromatogramX.Min(), maxX = compound.ChromatogramX.Max();
            if (maxX <= minX) { DrawMessage(drawing, "The teacher example has no RT range."); return; }
            // The y axis always includes zero. A flat signal gets a span of 1, and 8% headroom is
            // added above it.
            double minY = Math.Min(0, compound.ChromatogramY.Min()), maxY = compound.ChromatogramY.Max(); if (maxY <= minY) maxY = minY + 1;
            maxY += (maxY - minY) * .08;
            DrawAxes(drawing, plot, minX, maxX, minY, maxY, "RT (min)", "Model input");
            drawing.PushClip(new RectangleGeometry(plot));
            // The mask is drawn only when it is the same length as X, and values above 0.5 count
            // as inside a peak.
            if (compound.ChromatogramMask.Length == n)
            {
                for (int p = 0; p < n; p++)
                {
                    if (compound.ChromatogramMask[p] <= .5) continue;
                    // This extends q over the run of consecutive masked points, so each run gets
                    // one rectangle and p = q skips past it. For example, the mask 0,1,1,1,0 gives
                    // one band from X[1] to X[3].
                    int q = p; while (q + 1 < n && compound.ChromatogramMask[q + 1] > .5) q++;
                    double x1 = Map(compound.ChromatogramX[p], minX, maxX, plot.Left, plot.Right), x2 = Map(compound.ChromatogramX[q], minX, maxX, plot.Left, plot.Right);
                    // Min and Abs handle descending X, and the 2 px minimum keeps single-point
                    // runs visible.
                    drawing.DrawRectangle(TeacherBrush, null, new Rect(Math.Min(x1, x2), plot.Top, Math.Max(2, Math.Abs(x2 - x1)), plot.Height)); p = q;
                }
            }
            // Points are joined in array order, so the X values are not re-sorted.
            DrawCurve(drawing, compound.ChromatogramX.Select((x, i) => new Point(Map(x, minX, maxX, plot.Left, plot.Right), Map(compound.ChromatogramY[i], minY, maxY, plot.Bottom, plot.Top))).ToArray(), TrainingBrush);
            drawing.Pop();
            DrawText(drawing, "Chromatogram", plot.Left + 4, 8, TrainingBrush);
            DrawText(drawing, "Teacher peak regions", plot.Left + 115, 8, FrozenBrush("#218052"));
        }

        private void DrawAxes(DrawingContext drawing, Rect plot, double minX, double maxX, double minY, double maxY, string xLabel, string yLabel, bool yTicks = true)
        {
            // This places six ticks at fifths of each axis, from 0/5 to 5/5.
            for (int i = 0; i <= 5; i++)
            {
                double x = plot.Left + plot.Width * i / 5; drawing.DrawLine(new Pen(GridBrush, 1), new Point(x, plot.Top), new Point(x, plot.Bottom));
                DrawText(drawing, Format(minX + (maxX - minX) * i / 5), x, plot.Bottom + 6, TextBrush, true);
                if (yTicks)
                {
                    double y = plot.Bottom - plot.Height * i / 5; drawing.DrawLine(new Pen(GridBrush, 1), new Point(plot.Left, y), new Point(plot.Right, y));
                    // Y labels are right-aligned 8 px left of the axis and raised 7 px to sit
                    // roughly centered on their gridline.
                    DrawText(drawing, Format(minY + (maxY - minY) * i / 5), plot.Left - 8, y - 7, TextBrush, false, true);
                }
            }
            drawing.DrawRectangle(null, new Pen(FrozenBrush("#9BAABB"), 1), plot);
            DrawText(drawing, xLabel, plot.Left + plot.Width / 2, plot.Bottom + 27, TextBrush, true);
            if (!string.IsNullOrEmpty(yLabel)) DrawText(drawing, yLabel, 4, plot.Top - 22, TextBrush);
        }

        /// <summary>
        /// This is linear interpolation; for example, 5 in 0–10 mapped onto 100–300 gives 200. Y
        /// callers pass Bottom then Top so that larger values rise. Each caller ensures max &gt;
        /// min.
        /// </summary>
        private static double Map(double value, double min, double max, double start, double end) { return start + (value - min) / (max - min) * (end - start); }
        /// <summary>
        /// Zero prints as "0". Magnitudes below 0.001 or at least 10,000 use scientific form (12345
        /// prints as "1.23E+4"), and other values keep up to three decimals.
        /// </summary>
        private static string Format(double value) { return value == 0 ? "0" : value.ToString(Math.Abs(value) < .001 || Math.Abs(value) >= 10_000 ? "0.##E+0" : "0.###", CultureInfo.InvariantCulture); }
        private void DrawMessage(DrawingContext drawing, string text) { DrawText(drawing, text, ActualWidth / 2, ActualHeight / 2 - 10, TextBrush, true); }
        private void DrawText(DrawingContext drawing, string value, double x, double y, Brush brush, bool centered = false, bool rightAligned = false)
        {
            // The text is 12 px Segoe UI, scaled by this element's DPI, and a null value renders
            // as empty text.
            var f = new FormattedText(value ?? "", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Font, 12, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            // If both flags are set, centered takes precedence over rightAligned.
            drawing.DrawText(f, new Point(x - (centered ? f.Width / 2 : rightAligned ? f.Width : 0), y));
        }
        private static void DrawCurve(DrawingContext drawing, Point[] points, Brush brush)
        {
            if (points.Length == 0) return;
            // A single point cannot form a line, so it is drawn as a filled dot.
            if (points.Length == 1) { drawing.DrawEllipse(brush, null, points[0], 3, 3); return; }
            var geometry = new StreamGeometry();
            // The figure is open and unfilled, and every segment is stroked.
            using (var context = geometry.Open()) { context.BeginFigure(points[0], false, false); context.PolyLineTo(points.Skip(1).ToArray(), true, false); }
            geometry.Freeze(); drawing.DrawGeometry(null, new Pen(brush, 1.8), geometry);
        }
        /// <summary>
        /// BrushConverter parses the hex string, and the result is frozen before it is returned.
        /// </summary>
        private static Brush FrozenBrush(string color) { var b = (SolidColorBrush)new BrushConverter().ConvertFromString(color); b.Freeze(); return b; }
    }
}
