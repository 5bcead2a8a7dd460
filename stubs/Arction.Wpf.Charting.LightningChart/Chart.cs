// Stand-in for Arction LightningChart: a plain WPF Control holding the chart object model the code sets; draws the
// background, a frame, visible bands, polygons and lines through the axes' ranges, and copies that drawing as a bitmap.
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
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

        public static void SetDeploymentKey(string key)
        {
        }

        public void BeginUpdate()
        {
        }

        public void EndUpdate()
        {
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
                dc.DrawRectangle(new SolidColorBrush(band.Fill.Color), null,
                    new Rect(new Point(axis.ValueToCoord(band.ValueBegin), 0), new Point(axis.ValueToCoord(band.ValueEnd), area.Height)));
            }
            foreach (var polygon in ViewXY.PolygonSeries.Where(s => s.Visible && s.Points != null && s.Points.Length > 0))
            {
                dc.DrawGeometry(new SolidColorBrush(polygon.Fill.Color), null,
                    Path(polygon.Points.Select(p => Coord(polygon, p.X, p.Y)).ToArray(), true));
            }
            foreach (var line in ViewXY.PointLineSeries.Where(s => s.Visible && s.LineVisible && s.Points != null && s.Points.Length > 0))
            {
                dc.DrawGeometry(null, new Pen(new SolidColorBrush(line.LineStyle.Color), line.LineStyle.Width),
                    Path(line.Points.Select(p => Coord(line, p.X, p.Y)).ToArray(), false));
            }
            dc.DrawRectangle(null, new Pen(Brushes.Gray, 1), new Rect(0.5, 0.5, Math.Max(0, area.Width - 1), Math.Max(0, area.Height - 1)));
            dc.Pop();
        }

        static Point Coord(SeriesXY.SeriesBaseXY series, double x, double y)
        {
            return new Point(series.AxisX.ValueToCoord(x), series.AxisY.ValueToCoord(y));
        }

        static StreamGeometry Path(Point[] points, bool filled)
        {
            var geometry = new StreamGeometry();
            using (StreamGeometryContext context = geometry.Open())
            {
                context.BeginFigure(points[0], filled, filled);
                context.PolyLineTo(points.Skip(1).ToList(), true, false);
            }
            geometry.Freeze();
            return geometry;
        }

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
