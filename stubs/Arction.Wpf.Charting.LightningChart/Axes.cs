// Stand-in for Arction LightningChart axes: hold their range and map it linearly onto the chart's width/height.
using System;
using System.Windows.Media;
using Arction.Wpf.Charting.Titles;
using Arction.Wpf.Charting.Views.ViewXY;

namespace Arction.Wpf.Charting.Axes
{
    public class RangeChangedEventArgs : EventArgs
    {
    }

    public class GridOptions
    {
        public bool Visible { get; set; } = true;
    }

    public abstract class AxisBase
    {
        public delegate void RangeChangedEventHandler(object sender, RangeChangedEventArgs e);

        double minimum;
        double maximum = 10;

        protected AxisBase(ViewXY owner)
        {
            Owner = owner;
        }

        internal ViewXY Owner { get; }

        public event RangeChangedEventHandler RangeChanged;

        public double Minimum
        {
            get { return minimum; }
            set { SetRange(value, maximum); }
        }

        public double Maximum
        {
            get { return maximum; }
            set { SetRange(minimum, value); }
        }

        public ChartTitle Title { get; } = new ChartTitle();
        public GridOptions MajorGrid { get; } = new GridOptions();
        public GridOptions MinorGrid { get; } = new GridOptions();
        public LineStyle MajorDivTickStyle { get; } = new LineStyle();
        public Color LabelsColor { get; set; }
        public bool AutoFormatLabels { get; set; } = true;
        public string LabelsNumberFormat { get; set; }
        public int LabelTicksGap { get; set; }
        public int AutoDivSeparationPercent { get; set; }
        public bool AllowScrolling { get; set; } = true;
        public bool AllowScaling { get; set; } = true;

        protected abstract bool Vertical { get; }

        public void SetRange(double min, double max)
        {
            if (min == minimum && max == maximum)
            {
                return;
            }
            minimum = min;
            maximum = max;
            RangeChanged?.Invoke(this, new RangeChangedEventArgs());
            Owner.Chart?.InvalidateVisual();
        }

        double Extent
        {
            get
            {
                var chart = Owner.Chart;
                return chart == null ? 0 : (Vertical ? chart.ActualHeight : chart.ActualWidth);
            }
        }

        /// <summary>
        /// useDIP and ignoreScaleBreaks are ignored here, while the real axis reads the coordinate
        /// as DIPs or as device pixels according to useDIP.
        /// </summary>
        public bool CoordToValue(float coord, out double value, bool useDIP = true, bool ignoreScaleBreaks = false)
        {
            double extent = Extent;
            if (extent <= 0)
            {
                value = minimum;
                return false;
            }
            double fraction = coord / extent;
            value = Vertical ? maximum - fraction * (maximum - minimum) : minimum + fraction * (maximum - minimum);
            return true;
        }

        public float ValueToCoord(double value, bool useDIP = true)
        {
            double span = maximum - minimum;
            if (span == 0)
            {
                return 0;
            }
            double fraction = (value - minimum) / span;
            return (float)((Vertical ? 1 - fraction : fraction) * Extent);
        }
    }

    public class AxisX : AxisBase
    {
        internal AxisX(ViewXY owner) : base(owner)
        {
        }

        protected override bool Vertical => false;
    }

    public class AxisY : AxisBase
    {
        internal AxisY(ViewXY owner) : base(owner)
        {
        }

        protected override bool Vertical => true;

        public bool AllowAutoYFit { get; set; } = true;
    }
}
