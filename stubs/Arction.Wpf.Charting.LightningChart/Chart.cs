// Stand-in for Arction LightningChart: a plain WPF Control holding the chart object model the code sets; draws the
// background, a frame, visible bands with their edges, polygons, lines (a non-finite point is a gap), point markers and
// annotations through the axes' ranges; fits the Y axes on EndUpdate where auto Y fit is on; copies that drawing as a bitmap.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Arction.Wpf.Charting.Annotations;
using Arction.Wpf.Charting.Titles;
using Arction.Wpf.Charting.Views.ViewXY;

namespace Arction.Wpf.Charting
{
    public class LightningChart : Control, IDisposable
    {
        public LightningChart()
        {
            ViewXY = new ViewXY(this);
        }

        public ViewXY ViewXY { get; }
        public ChartTitle Title { get; } = new ChartTitle();
        public ChartRenderOptions ChartRenderOptions { get; } = new ChartRenderOptions();
        public ColorTheme ColorTheme { get; set; }
        public Fill ChartBackground { get; } = new Fill();

        /// <summary>
        /// The key is ignored here, while the real LightningChart uses the deployment key to
        /// license the chart.
        /// </summary>
        public static void SetDeploymentKey(string key)
        {
        }

        /// <summary>
        /// Empty here, while the real chart holds back redrawing until EndUpdate; in this stub each
        /// SetRange that changes a range calls InvalidateVisual straight away.
        /// </summary>
        public void BeginUpdate()
        {
        }

        public void EndUpdate()
        {
            if (ViewXY.ZoomPanOptions.AutoYFit.Enabled)
            {
                ViewXY.FitY(true);
            }
            InvalidateVisual();
        }

        public void CopyToClipboard()
        {
            var visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
            {
                Draw(dc);
            }
            var bitmap = new RenderTargetBitmap((int)Math.Ceiling(ActualWidth), (int)Math.Ceiling(ActualHeight), 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            Clipboard.SetImage(bitmap);
        }

        // WPF writes no EMF: the copy is the same bitmap.
        public void CopyToClipboardAsEmf()
        {
            CopyToClipboard();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            Draw(drawingContext);
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            InvalidateVisual();
        }

        // The plot area is the whole control, as the axes' CoordToValue/ValueToCoord map it.
        void Draw(DrawingContext dc)
        {
            var area = new Rect(0, 0, ActualWidth, ActualHeight);
            Color bg = ViewXY.GraphBackground.Color;
            dc.PushClip(new RectangleGeometry(area));
            dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(bg.R, bg.G, bg.B)), null, area);
            foreach (var band in ViewXY.Bands.Where(b => b.Visible))
            {
                var axis = ViewXY.XAxes[band.AssignXAxisIndex];
                double begin = axis.ValueToCoord(band.ValueBegin), end = axis.ValueToCoord(band.ValueEnd);
                var edge = new Pen(new SolidColorBrush(band.BorderColor.A == 0 ? Colors.Gray : band.BorderColor), 1);
                dc.DrawRectangle(new SolidColorBrush(band.Fill.Color), null, new Rect(new Point(begin, 0), new Point(end, area.Height)));
                dc.DrawLine(edge, new Point(begin, 0), new Point(begin, area.Height));
                dc.DrawLine(edge, new Point(end, 0), new Point(end, area.Height));
            }
            foreach (var polygon in ViewXY.PolygonSeries.Where(s => s.Visible && s.Points != null && s.Points.Length > 0))
            {
                dc.DrawGeometry(new SolidColorBrush(polygon.Fill.Color), null,
                    Path(polygon.Points.Select(p => Coord(polygon, p.X, p.Y)).ToArray(), true));
            }
            foreach (var series in ViewXY.PointLineSeries.Where(s => s.Visible && s.Points != null && s.Points.Length > 0))
            {
                Point[] points = series.Points.Select(p => Coord(series, p.X, p.Y)).ToArray();
                if (series.LineVisible)
                {
                    dc.DrawGeometry(null, new Pen(new SolidColorBrush(series.LineStyle.Color), series.LineStyle.Width), Path(points, false));
                }
                if (series.PointsVisible)
                {
                    PointShapeStyle style = series.PointStyle;
                    var fill = new SolidColorBrush(style.Color1);
                    var border = style.BorderWidth > 0 ? new Pen(new SolidColorBrush(style.BorderColor), style.BorderWidth) : null;
                    foreach (Point point in points.Where(Finite))
                    {
                        dc.DrawEllipse(fill, border, point, style.Width / 2, style.Height / 2);
                    }
                }
            }
            foreach (var annotation in ViewXY.Annotations.Where(a => a.Visible && !string.IsNullOrEmpty(a.Text)))
            {
                DrawAnnotation(dc, annotation);
            }
            dc.DrawRectangle(null, new Pen(Brushes.Gray, 1), new Rect(0.5, 0.5, Math.Max(0, area.Width - 1), Math.Max(0, area.Height - 1)));
            dc.Pop();
        }

        static Point Coord(SeriesXY.SeriesBaseXY series, double x, double y)
        {
            return new Point(series.AxisX.ValueToCoord(x), series.AxisY.ValueToCoord(y));
        }

        // The text at its axis location, moved by the relative offset (pixels) and placed by its anchor (0..1 of its box).
        void DrawAnnotation(DrawingContext dc, AnnotationXY annotation)
        {
            var location = new Point(annotation.AxisX.ValueToCoord(annotation.LocationAxisValues.X) + annotation.LocationRelativeOffset.X,
                annotation.AxisY.ValueToCoord(annotation.LocationAxisValues.Y) + annotation.LocationRelativeOffset.Y);
            if (!Finite(location))
            {
                return;
            }
            var text = new FormattedText(annotation.Text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface(annotation.TextStyle.Font.Family), annotation.TextStyle.Font.Size,
                new SolidColorBrush(annotation.TextStyle.Color), VisualTreeHelper.GetDpi(this).PixelsPerDip);
            double padding = annotation.Style == AnnotationStyle.TextOnly ? 0 : 3;
            var box = new Rect(0, 0, text.Width + 2 * padding, text.Height + 2 * padding);
            box.Offset(location.X - annotation.Anchor.X * box.Width, location.Y - annotation.Anchor.Y * box.Height);
            if (annotation.Style != AnnotationStyle.TextOnly)
            {
                dc.DrawRectangle(new SolidColorBrush(annotation.Fill.Color), annotation.BorderVisible ? new Pen(Brushes.Gray, 1) : null, box);
            }
            dc.DrawText(text, new Point(box.X + padding, box.Y + padding));
        }

        static bool Finite(Point point)
        {
            return !double.IsNaN(point.X) && !double.IsInfinity(point.X) && !double.IsNaN(point.Y) && !double.IsInfinity(point.Y);
        }

        // A non-finite point is a gap, as LightningChart draws it: it ends the figure and the next point starts another.
        static StreamGeometry Path(Point[] points, bool filled)
        {
            var geometry = new StreamGeometry();
            using (StreamGeometryContext context = geometry.Open())
            {
                var figure = new List<Point>();
                foreach (Point point in points.Concat(new[] { new Point(double.NaN, double.NaN) }))
                {
                    if (Finite(point))
                    {
                        figure.Add(point);
                        continue;
                    }
                    if (figure.Count > 1)
                    {
                        context.BeginFigure(figure[0], filled, filled);
                        context.PolyLineTo(figure.Skip(1).ToList(), true, false);
                    }
                    figure.Clear();
                }
            }
            geometry.Freeze();
            return geometry;
        }

        /// <summary>
        /// Empty here, while the real chart frees its rendering resources on Dispose.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class ChartRenderOptions
    {
        public ChartUpdateTypes UpdateType { get; set; }
    }

    public struct SeriesPoint
    {
        public double X;
        public double Y;
        public object Tag;

        public SeriesPoint(double x, double y)
        {
            X = x;
            Y = y;
            Tag = null;
        }

        public SeriesPoint(double x, double y, object tag)
        {
            X = x;
            Y = y;
            Tag = tag;
        }
    }

    public struct PointDouble2D
    {
        public double X;
        public double Y;

        public PointDouble2D(double x, double y)
        {
            X = x;
            Y = y;
        }
    }

    public struct PointDoubleXY
    {
        internal double X;
        internal double Y;

        public PointDoubleXY(double x, double y)
        {
            X = x;
            Y = y;
        }
    }

    public class WpfFont
    {
        public WpfFont(string family, double size)
        {
            Family = family;
            Size = size;
        }

        internal string Family { get; }
        public double Size { get; set; }
    }

    public class Fill
    {
        public Color Color { get; set; }
        public GradientFill GradientFill { get; set; }
        public RectFillStyle Style { get; set; }
    }

    public class LineStyle
    {
        public Color Color { get; set; }
        public double Width { get; set; } = 1;
    }

    public class PointShapeStyle
    {
        public Shape Shape { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public double BodyThickness { get; set; }
        public double BorderWidth { get; set; }
        public Color Color1 { get; set; }
        public Color Color2 { get; set; }
        public Color BorderColor { get; set; }
    }

    public enum ColorTheme
    {
        LightGray, LightGreen, Light, Dark, Office2007Black, Office2010Blue, Office365Black
    }

    public enum GradientFill
    {
        Solid, Linear, Radial, Cylindrical
    }

    public enum RectFillStyle
    {
        ColorOnly
    }

    public enum ChartUpdateTypes
    {
        Instantly, Sync, Normal, InstantAndOnTimer
    }

    public enum Shape
    {
        Circle, Ellipse
    }

    public enum PointsRenderOptimization
    {
        None
    }

    public enum PanDirection
    {
        Both, Horizontal, X
    }

    public enum RectangleZoomMode
    {
        Both, X
    }

    public enum WheelZooming
    {
        HorizontalAndVertical, X
    }

    public enum RightToLeftZoomActionXY
    {
        Undo, FitAll
    }

    public enum UserInteractiveDeviceButtonAction
    {
        None, Pan
    }

    public enum LegendBoxLayout
    {
        Vertical, HorizontalBottomCenter
    }

    public enum LegendBoxPositionXY
    {
        RightCenter, TopLeft
    }

    public enum AlignmentHorizontal
    {
        Left, Center
    }

    public enum TextShadowStyle
    {
        Off, None
    }
}
