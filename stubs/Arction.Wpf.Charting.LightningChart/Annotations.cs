// Stand-in for Arction LightningChart annotations: hold the text, placement, styles and axes the code sets; the chart draws them.
using Arction.Wpf.Charting.Axes;
using Arction.Wpf.Charting.Views.ViewXY;

namespace Arction.Wpf.Charting.Annotations
{
    public enum AnnotationStyle
    {
        Rectangle, Text, TextOnly
    }

    public enum AnnotationXYSizing
    {
        Automatic
    }

    public enum CoordinateSystem
    {
        AxisValues, RelativeCoordinatesToTarget
    }

    public enum AnnotationTargetCoordinates
    {
        AxisValues
    }

    public enum ArrowStyle
    {
        None
    }

    public class ShadowOptions
    {
        public bool Visible { get; set; }
        public TextShadowStyle Style { get; set; }
    }

    public class AnnotationTextStyle
    {
        public System.Windows.Media.Color Color { get; set; }
        public WpfFont Font { get; set; } = new WpfFont("Segoe UI", 10);
        public AlignmentHorizontal HorizAlign { get; set; }
        public ShadowOptions Shadow { get; } = new ShadowOptions();
    }

    public class AnnotationXY
    {
        /// <summary>
        /// The owner view is ignored here, while the library's annotation keeps it as its parent
        /// view.
        /// </summary>
        public AnnotationXY(ViewXY owner, AxisX axisX, AxisY axisY)
        {
            AxisX = axisX;
            AxisY = axisY;
        }

        internal AxisX AxisX { get; }
        internal AxisY AxisY { get; }

        public string Text { get; set; } = "";
        public AnnotationStyle Style { get; set; }
        public AnnotationXYSizing Sizing { get; set; }
        public CoordinateSystem LocationCoordinateSystem { get; set; }
        public AnnotationTargetCoordinates TargetCoordinateSystem { get; set; }
        public PointDoubleXY LocationAxisValues { get; set; }
        public PointDoubleXY TargetAxisValues { get; set; }
        public PointDoubleXY LocationRelativeOffset { get; set; }
        public PointDoubleXY Anchor { get; set; }
        public bool AllowAnchorAdjust { get; set; } = true;
        public bool AllowResize { get; set; } = true;
        public bool AllowRotate { get; set; } = true;
        public bool AllowTargetMove { get; set; } = true;
        public bool Behind { get; set; }
        public bool BorderVisible { get; set; } = true;
        public bool ClipInsideGraph { get; set; }
        public bool KeepVisible { get; set; }
        public bool Visible { get; set; } = true;
        public Fill Fill { get; } = new Fill();
        public ShadowOptions Shadow { get; } = new ShadowOptions();
        public ArrowStyle ArrowStyleBegin { get; set; }
        public ArrowStyle ArrowStyleEnd { get; set; }
        public LineStyle ArrowLineStyle { get; } = new LineStyle();
        public AnnotationTextStyle TextStyle { get; } = new AnnotationTextStyle();
    }
}
