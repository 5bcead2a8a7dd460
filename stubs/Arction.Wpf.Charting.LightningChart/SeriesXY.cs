// Stand-in for Arction LightningChart XY series and bands: hold their data and styles; SolveYValueAtXValue is computed from the points.
using System;
using System.Windows.Media;
using Arction.Wpf.Charting.Axes;
using Arction.Wpf.Charting.Titles;
using Arction.Wpf.Charting.Views.ViewXY;

namespace Arction.Wpf.Charting.SeriesXY
{
    public class LineSeriesValueSolveResult
    {
        public double NearestX { get; set; } = double.NaN;
    }

    public abstract class SeriesBaseXY
    {
        protected SeriesBaseXY(ViewXY owner, AxisX axisX, AxisY axisY)
        {
            AxisX = axisX;
            AxisY = axisY;
        }

        internal AxisX AxisX { get; }
        internal AxisY AxisY { get; }

        public ChartTitle Title { get; } = new ChartTitle();
        public bool Visible { get; set; } = true;
        public bool ShowInLegendBox { get; set; } = true;
        public bool CursorTrackEnabled { get; set; } = true;
    }

    public class PointLineSeries : SeriesBaseXY
    {
        public PointLineSeries(ViewXY owner, AxisX axisX, AxisY axisY) : base(owner, axisX, axisY)
        {
        }

        public SeriesPoint[] Points { get; set; } = new SeriesPoint[0];
        public bool LineVisible { get; set; } = true;
        public bool PointsVisible { get; set; }
        public PointsRenderOptimization PointsOptimization { get; set; }
        public LineStyle LineStyle { get; } = new LineStyle();
        public PointShapeStyle PointStyle { get; } = new PointShapeStyle();

        /// <summary>
        /// The library interpolates the Y value along the line and reports it in the result; this
        /// stub only records the X of the nearest point (on a tie, the first found). NearestX stays
        /// NaN when there are no points.
        /// </summary>
        public LineSeriesValueSolveResult SolveYValueAtXValue(double x)
        {
            var result = new LineSeriesValueSolveResult();
            double best = double.PositiveInfinity;
            foreach (var p in Points ?? new SeriesPoint[0])
            {
                double d = Math.Abs(p.X - x);
                if (d < best)
                {
                    best = d;
                    result.NearestX = p.X;
                }
            }
            return result;
        }
    }

    public class PolygonSeries : SeriesBaseXY
    {
        public PolygonSeries(ViewXY owner, AxisX axisX, AxisY axisY) : base(owner, axisX, axisY)
        {
        }

        public PointDouble2D[] Points { get; set; } = new PointDouble2D[0];
        public bool Behind { get; set; }
        public bool BorderVisible { get; set; } = true;
        public Fill Fill { get; } = new Fill();

        public void InvalidateData()
        {
            AxisX.Owner.Chart?.InvalidateVisual();
        }

        public void Clear()
        {
            Points = new PointDouble2D[0];
        }
    }

    public class Band
    {
        public int AssignXAxisIndex { get; set; }
        public double ValueBegin { get; set; }
        public double ValueEnd { get; set; }
        public bool Visible { get; set; } = true;
        public bool ShowInLegendBox { get; set; } = true;
        public bool AllowUserInteraction { get; set; } = true;
        public bool AllowMoveByUser { get; set; } = true;
        public bool AllowResizeByUser { get; set; } = true;
        public int LegendBoxIndex { get; set; }
        public Color BorderColor { get; set; }
        public Fill Fill { get; } = new Fill();
    }
}
