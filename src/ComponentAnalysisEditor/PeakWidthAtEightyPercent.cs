/*
 * Measures how wide a peak is at 80% of its apex height, as a percentage of a selected time range,
 * and checks that percentage against a limit. Heights are measured above a straight baseline
 * joining the curve's interpolated values at the two range ends. The width comes from linear
 * crossings of the 80% level on either side of the apex, and every failure case returns false.
 */
using System;
using System.Linq;
using Arction.Wpf.Charting;

namespace ComponentAnalysisEditor
{
    public static class PeakWidthAtEightyPercent
    {
        /// <summary>
        /// A point inside the range with its height above the baseline; the two range ends are
        /// added with height zero.
        /// </summary>
        private struct Sample
        {
            public double X;
            public double Height;
        }

        public static bool IsWithinSelectedRange(
            SeriesPoint[] points,
            double from,
            double to,
            int limitPercent,
            out double width)
        {
            double percent;
            if (!TryCalculatePercentOfSelectedRange(points, from, to, out percent, out width))
            {
                return false;
            }
            // The limit is clamped to 0..100, and a 1e-7 tolerance lets a percent equal to the
            // limit pass despite rounding.
            int limit = Math.Max(0, Math.Min(limitPercent, 100));
            return percent <= limit + 1e-7;
        }

        public static bool TryCalculatePercentOfSelectedRange(
            SeriesPoint[] points,
            double from,
            double to,
            out double percent,
            out double width)
        {
            percent = double.NaN;
            width = double.NaN;
            if (points == null
                || !PeakJudgementFlow.Finite(from)
                || !PeakJudgementFlow.Finite(to)
                || to <= from)
            {
                return false;
            }

            // Non-finite points are dropped and the rest sorted by X; OrderBy is stable, so points
            // with equal X keep their input order.
            SeriesPoint[] ordered = points
                .Where(p => PeakJudgementFlow.Finite(p.X) && PeakJudgementFlow.Finite(p.Y))
                .OrderBy(p => p.X)
                .ToArray();
            double startY = InterpolateY(ordered, from);
            double endY = InterpolateY(ordered, to);
            // A range end outside the data's X span yields NaN here and the calculation fails.
            if (!PeakJudgementFlow.Finite(startY)
                || !PeakJudgementFlow.Finite(endY))
            {
                return false;
            }

            var samples = new System.Collections.Generic.List<Sample>();
            samples.Add(new Sample { X = from, Height = 0 });
            double range = to - from;
            foreach (SeriesPoint point in ordered)
            {
                // Points on or outside the range ends are skipped because the ends are added
                // separately.
                if (point.X <= from || point.X >= to)
                {
                    continue;
                }
                double fraction = (point.X - from) / range;
                double baseline = startY + (endY - startY) * fraction;
                // Of several points with the same X, only the first is kept.
                if (samples.Count > 0 && point.X <= samples[samples.Count - 1].X)
                {
                    continue;
                }
                samples.Add(new Sample
                {
                    X = point.X,
                    Height = point.Y - baseline
                });
            }
            samples.Add(new Sample { X = to, Height = 0 });
            // At least one point strictly inside the range is required.
            if (samples.Count < 3)
            {
                return false;
            }

            // The first of several equally high samples wins.
            int apexIndex = 0;
            for (int i = 1; i < samples.Count; i++)
            {
                if (samples[i].Height > samples[apexIndex].Height)
                {
                    apexIndex = i;
                }
            }
            double apexHeight = samples[apexIndex].Height;
            // The range ends have height zero, so a positive apex lies strictly inside the range.
            if (!PeakJudgementFlow.Finite(apexHeight)
                || apexHeight <= 0
                || apexIndex == 0
                || apexIndex == samples.Count - 1)
            {
                return false;
            }

            // Example: samples (0,0),(4,5),(5,10),(6,5),(10,0) give apex 10 and threshold 8. The
            // left crossing between (4,5) and (5,10) is at 4.6 and the right crossing between
            // (5,10) and (6,5) is at 5.4, so width is 0.8 and percent is 8 over a range of 10.
            double threshold = apexHeight * 0.8;
            double leftX = double.NaN;
            double rightX = double.NaN;
            // Walks outward to the first sample at or below the threshold; because the end samples
            // have height zero, a positive threshold is crossed on both sides.
            for (int i = apexIndex; i > 0; i--)
            {
                if (samples[i - 1].Height <= threshold)
                {
                    leftX = CrossingX(samples[i - 1], samples[i], threshold);
                    break;
                }
            }
            for (int i = apexIndex; i < samples.Count - 1; i++)
            {
                if (samples[i + 1].Height <= threshold)
                {
                    rightX = CrossingX(samples[i], samples[i + 1], threshold);
                    break;
                }
            }
            if (!PeakJudgementFlow.Finite(leftX)
                || !PeakJudgementFlow.Finite(rightX)
                || rightX < leftX)
            {
                return false;
            }

            width = rightX - leftX;
            percent = width * 100 / range;
            return PeakJudgementFlow.Finite(percent);
        }

        /// <summary>
        /// Linear interpolation over points sorted by X; returns NaN outside their span.
        /// </summary>
        private static double InterpolateY(SeriesPoint[] points, double x)
        {
            if (points == null
                || points.Length == 0
                || x < points[0].X
                || x > points[points.Length - 1].X)
            {
                return double.NaN;
            }
            for (int i = 0; i < points.Length; i++)
            {
                if (points[i].X == x)
                {
                    return points[i].Y;
                }
                if (points[i].X > x)
                {
                    // A segment with no X extent would divide by zero, so it yields NaN.
                    if (i == 0 || points[i].X <= points[i - 1].X)
                    {
                        return double.NaN;
                    }
                    double fraction = (x - points[i - 1].X) / (points[i].X - points[i - 1].X);
                    return points[i - 1].Y
                        + (points[i].Y - points[i - 1].Y) * fraction;
                }
            }
            return points[points.Length - 1].Y;
        }

        /// <summary>
        /// Returns the X where the line between two samples meets the threshold, clamped to the
        /// segment; nearly equal heights return the first X.
        /// </summary>
        private static double CrossingX(Sample first, Sample second, double threshold)
        {
            double delta = second.Height - first.Height;
            if (Math.Abs(delta) <= 1e-15)
            {
                return first.X;
            }
            double fraction = (threshold - first.Height) / delta;
            fraction = Math.Max(0, Math.Min(1, fraction));
            return first.X + (second.X - first.X) * fraction;
        }
    }
}
