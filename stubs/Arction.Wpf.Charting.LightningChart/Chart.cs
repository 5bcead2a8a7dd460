// Stand-in for Arction LightningChart: a plain WPF Control holding the chart object model the code sets; draws nothing.
using System;
using System.Windows.Controls;
using System.Windows.Media;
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
        }

        public void CopyToClipboard()
        {
        }

        public void CopyToClipboardAsEmf()
        {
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
