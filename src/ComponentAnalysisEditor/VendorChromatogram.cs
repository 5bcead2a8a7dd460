/*
 * Converts vendor time and intensity arrays into CompoundData for the SDK readers. Create keeps
 * every point under a plain name. Xic keeps only the points inside a target's time window and lets
 * XicMissingMz2Data fill missing MS2 data. It then builds a compound named by target, source,
 * extraction m/z and polarity, with Q1 and Q3 texts taken from the target's masses.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Arction.Wpf.Charting;

namespace ComponentAnalysisEditor
{
    // Chromatograms of the vendor SDK readers (Sciex, Thermo, Agilent): minutes and intensity into CompoundData, and the Scan-XIC targets.
    internal static class VendorChromatogram
    {
        internal static CompoundData Create(string name, int index, double[] minutes, double[] intensities)
        {
            // Infinite bounds keep every point, and the index becomes the compound's number.
            return new CompoundData(new Compound(name, index)) { Name = name, SeriesPoints = Points(minutes, intensities, double.NegativeInfinity, double.PositiveInfinity).ToArray() };
        }

        internal static string Transition(string name, double q1, double q3)
        {
            // Example: a blank name with Q1 350.2 and Q3 150.05 gives "MRM##Q1=350.2 Q3=150.05". A
            // zero mass prints as empty.
            return (string.IsNullOrWhiteSpace(name) ? "MRM" : name.Trim()) + "##Q1=" + Format(q1) + " Q3=" + Format(q3);
        }

        // One Scan-XIC target's chromatogram within its time range; an MS2 target without data is zero-filled as configured; null when empty.
        internal static CompoundData Xic(XicSheetUtility.XicTarget target, string source, int index, double[] minutes, double[] intensities, double acquisitionStart, double acquisitionEnd)
        {
            List<SeriesPoint> points = Points(minutes, intensities, target.Start, target.End);
            // The null check comes after the fill step, so it sees the list as that step leaves
            // it.
            bool filled = XicMissingMz2Data.FillIfMissing(target.HasProductMz, points, acquisitionStart, acquisitionEnd, target.Start, target.End);
            if (points.Count == 0)
            {
                return null;
            }
            // Comment2 records whether the fill happened. Q2 stays empty, and Q3 is set only for
            // product-ion targets.
            return new CompoundData(new Compound(target.Name + "##" + source + " XIC m/z=" + Format(target.ExtractionMz) + " " + target.Polarity, index) { Mass_type = target.Polarity })
            {
                SeriesPoints = points.ToArray(), Name = target.Name, Comment = target.Name, Comment2 = XicMissingMz2Data.MarkComment("", filled),
                Q1 = Format(target.Mz), Q2 = "", Q3 = target.HasProductMz ? Format(target.Mz2) : ""
            };
        }

        private static List<SeriesPoint> Points(double[] minutes, double[] intensities, double start, double end)
        {
            List<SeriesPoint> points = new List<SeriesPoint>(minutes.Length);
            // The loop stops at the shorter array, so a length mismatch drops the extra entries.
            for (int i = 0; i < minutes.Length && i < intensities.Length; i++)
            {
                // Bounds are inclusive and may come in either order: start 5 with end 2 keeps
                // every t with 2 <= t <= 5.
                if (minutes[i] >= Math.Min(start, end) && minutes[i] <= Math.Max(start, end))
                {
                    points.Add(new SeriesPoint { X = minutes[i], Y = intensities[i] });
                }
            }
            return points;
        }

        private static double Number(string text, double fallback)
        {
            double value;
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : fallback;
        }

        private static string Format(double value)
        {
            // Non-positive values print as empty. Others get up to four decimals, so 350.123456
            // gives "350.1235".
            return value > 0 ? value.ToString("0.####", CultureInfo.InvariantCulture) : "";
        }
    }
}
