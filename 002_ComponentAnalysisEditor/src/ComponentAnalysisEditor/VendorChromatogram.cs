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
            return new CompoundData(new Compound(name, index)) { Name = name, SeriesPoints = Points(minutes, intensities, double.NegativeInfinity, double.PositiveInfinity).ToArray() };
        }

        internal static string Transition(string name, double q1, double q3)
        {
            return (string.IsNullOrWhiteSpace(name) ? "MRM" : name.Trim()) + "##Q1=" + Format(q1) + " Q3=" + Format(q3);
        }

        // One Scan-XIC target's chromatogram within its time range; an MS2 target without data is zero-filled as configured; null when empty.
        internal static CompoundData Xic(XicTarget target, string source, int index, double[] minutes, double[] intensities, double acquisitionStart, double acquisitionEnd)
        {
            List<SeriesPoint> points = Points(minutes, intensities, target.Start, target.End);
            bool filled = XicMissingMz2Data.FillIfMissing(target.HasProductMz, points, acquisitionStart, acquisitionEnd, target.Start, target.End);
            if (points.Count == 0)
            {
                return null;
            }
            return new CompoundData(new Compound(target.Name + "##" + source + " XIC m/z=" + Format(target.ExtractionMz) + " " + target.Polarity, index))
            {
                SeriesPoints = points.ToArray(), Name = target.Name, Comment = target.Name, Comment2 = XicMissingMz2Data.MarkComment("", filled),
                Q1 = Format(target.Mz), Q2 = "", Q3 = target.HasProductMz ? Format(target.Mz2) : ""
            };
        }

        internal static List<XicTarget> ReadXicTargets()
        {
            List<XicTarget> targets = new List<XicTarget>();
            string path = AppConfig.GetScanXicEnabled() ? AppConfig.GetXicSheetPathForExtraction() : null;
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return targets;
            }
            string[] lines;
            try { lines = File.ReadAllLines(path, new UTF8Encoding(false, true)); }
            catch (DecoderFallbackException) { lines = File.ReadAllLines(path, Encoding.GetEncoding(932)); }
            Dictionary<string, int> columns = new Dictionary<string, int>();
            List<string> header = lines.Length == 0 ? new List<string>() : XicSheetUtility.ParseCsvLine(lines[0]);
            for (int i = header.Count - 1; i >= 0; i--)
            {
                columns[XicSheetUtility.NormalizeHeader(header[i])] = i;
            }
            for (int row = 1; row < lines.Length; row++)
            {
                List<string> fields = XicSheetUtility.ParseCsvLine(lines[row]);
                Func<string, string> value = names =>
                {
                    foreach (string name in names.Split(' '))
                    {
                        int i;
                        if (columns.TryGetValue(name, out i) && i < fields.Count) return (fields[i] ?? "").Trim();
                    }
                    return "";
                };
                double mz = Number(value("mz mass q1 q1mz ms1mz precursormz precursor exactmass"), double.NaN);
                string polarity = value("polarity ionpolarity");
                XicSheetUtility.TryResolveMzAndPolarity(value("molecularformula formula"), value("precursorion adduct ion"), ref mz, ref polarity);
                string sign = polarity.Trim().ToLowerInvariant();
                XicTarget target = new XicTarget
                {
                    Name = value("targetname name compound"),
                    Polarity = sign == "+" || sign.StartsWith("pos", StringComparison.Ordinal) ? "+" : sign == "-" || sign.StartsWith("neg", StringComparison.Ordinal) ? "-" : "",
                    Mz = mz,
                    Mz2 = Number(value("mz2 q3 q3mz ms2mz productmz product fragmentmz fragment"), double.NaN),
                    Ppm = Number(value("ppm toleranceppm"), 50),
                    Start = Number(value("start starttime timefrom from"), double.NegativeInfinity),
                    End = Number(value("end endtime timeto to"), double.PositiveInfinity)
                };
                if (!(target.ExtractionMz > 0) || !(target.Ppm > 0))
                {
                    continue;
                }
                if (string.IsNullOrWhiteSpace(target.Name))
                {
                    target.Name = "XIC " + Format(target.ExtractionMz);
                }
                targets.Add(target);
            }
            return targets;
        }

        private static List<SeriesPoint> Points(double[] minutes, double[] intensities, double start, double end)
        {
            List<SeriesPoint> points = new List<SeriesPoint>(minutes.Length);
            for (int i = 0; i < minutes.Length && i < intensities.Length; i++)
            {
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
            return value > 0 ? value.ToString("0.####", CultureInfo.InvariantCulture) : "";
        }

        internal sealed class XicTarget
        {
            public string Name { get; set; }
            public string Polarity { get; set; }
            public double Mz { get; set; }
            public double Mz2 { get; set; }
            public double Ppm { get; set; }
            public double Start { get; set; }
            public double End { get; set; }
            public bool HasProductMz { get { return Mz2 > 0; } }
            public double ExtractionMz { get { return HasProductMz ? Mz2 : Mz; } }
            public double Low { get { return ExtractionMz * (1 - Ppm * 1e-6); } }
            public double High { get { return ExtractionMz * (1 + Ppm * 1e-6); } }
        }
    }
}
