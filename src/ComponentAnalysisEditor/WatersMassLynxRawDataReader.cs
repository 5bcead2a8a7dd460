/*
 * Turns Waters .raw folders into Sample objects. ReadSamples takes either the given folder, or
 * every .raw folder directly inside it in case-insensitive name order, and runs ReadSample on
 * each, dropping null results. ReadSample walks the functions of one folder with an info reader
 * and a chromatogram reader open together. MRM and ASMRM functions give one compound per
 * transition. Every other function gives a TIC plus one extracted-ion chromatogram per XIC sheet
 * target of a matching polarity. Compounds are numbered by their position in the list, and any
 * exception makes that sample null instead of stopping the batch.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Arction.Wpf.Charting;
using ComponentAnalysisEditor.WatersApi;

namespace ComponentAnalysisEditor
{
    /// <summary>
    /// Reads Waters MassLynx .raw folders (one sample each; a parent folder gives every .raw folder in it) through
    /// MassLynxRaw.dll: one chromatogram per MRM transition, a TIC per scanning function and Scan-XIC targets.
    /// </summary>
    internal sealed class WatersMassLynxRawDataReader : IMultiSampleDataReader
    {

        /// <summary>
        /// A folder counts only if it exists, its name ends in .raw in any letter case once
        /// trailing separators are stripped, and it holds _HEADER.TXT or at least one _FUNC*.DAT
        /// file.
        /// </summary>
        internal static bool IsWatersRawFolder(string path)
        {
            return !string.IsNullOrWhiteSpace(path) && Directory.Exists(path)
                && string.Equals(Path.GetExtension(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)), ".raw", StringComparison.OrdinalIgnoreCase)
                && (File.Exists(Path.Combine(path, "_HEADER.TXT")) || Directory.EnumerateFiles(path, "_FUNC*.DAT").Any());
        }

        internal static bool ContainsWatersRawFolders(string dir)
        {
            // True for a .raw folder itself or for a folder with a .raw folder directly inside it;
            // deeper levels are not searched.
            return IsWatersRawFolder(dir) || (Directory.Exists(dir) && Directory.EnumerateDirectories(dir).Any(IsWatersRawFolder));
        }

        public List<Sample> ReadSamples(string filepath)
        {
            IEnumerable<string> folders = IsWatersRawFolder(filepath)
                ? new[] { filepath }
                : Directory.EnumerateDirectories(filepath).Where(IsWatersRawFolder).OrderBy(p => p, StringComparer.OrdinalIgnoreCase);
            // Folders that failed or produced no chromatograms come back null and are left out of
            // the list.
            return folders.Select(ReadSample).Where(s => s != null).ToList();
        }

        public Sample ReadSample(string filepath)
        {
            try
            {
                var data = new List<CompoundData>();
                // The function metadata and the XIC targets are read once per sample. Metadata
                // entries are looked up below with function + 1.
                Dictionary<int, WatersQtofFunctionMetadata> functions = WatersQtofFunctionMetadata.ReadExternFunctions(filepath);
                List<XicSheetUtility.XicTarget> targets = XicSheetUtility.ReadXicTargets();
                using (var info = new MassLynxRawInfoReader(filepath))
                using (var chromatograms = new MassLynxRawChromatogramReader(filepath))
                {
                    // Function indices passed to the SDK are zero-based; the names shown to the
                    // user use function + 1.
                    for (int function = 0; function < info.FunctionCount(); function++)
                    {
                        var type = (MassLynxFunctionType)info.FunctionType(function);
                        // Polarity is "-" when the ion mode's enum name ends in NEG, and "+" for
                        // every other mode.
                        string polarity = info.IonMode(function).ToString().EndsWith("NEG", StringComparison.Ordinal) ? "-" : "+";
                        // These arrays are passed by ref to each read in turn, and Points copies
                        // whatever the read leaves in them.
                        float[] times = null, intensities = null;
                        if (type == MassLynxFunctionType.MRM || type == MassLynxFunctionType.ASMRM)
                        {
                            WatersQtofFunctionMetadata metadata;
                            // The function's low collision energy goes into the name and into Q2.
                            // It is empty when there is no metadata, no entry for this function,
                            // or the value is NaN.
                            string ce = functions != null && functions.TryGetValue(function + 1, out metadata) && !double.IsNaN(metadata.CollisionEnergyLow)
                                ? metadata.CollisionEnergyLow.ToString("G", CultureInfo.InvariantCulture) : "";
                            for (int mrm = 0; mrm < info.MrmCount(function); mrm++)
                            {
                                chromatograms.ReadMRMChromatogram(function, mrm, ref times, ref intensities);
                                float q1, q3;
                                info.MassRange(function, mrm, out q1, out q3);
                                // Example: the first transition of the second function, with Q1
                                // 300.1, Q3 150.05, positive mode and CE 20, is named "FUNC2
                                // MRM1##Q1=300.1 Q3=150.05 + CE=20".
                                string name = "FUNC" + (function + 1) + " MRM" + (mrm + 1) + "##Q1=" + Format(q1) + " Q3=" + Format(q3) + " " + polarity + (ce.Length == 0 ? "" : " CE=" + ce);
                                data.Add(new CompoundData(new Compound(name, data.Count)) { SeriesPoints = Points(times, intensities), Q1 = Format(q1), Q2 = ce, Q3 = Format(q3) });
                            }
                            // MRM functions skip the TIC and XIC extraction below.
                            continue;
                        }

                        chromatograms.ReadTICChromatogram(function, ref times, ref intensities);
                        string tic = "TIC##Waters FUNC" + (function + 1) + " " + type + " " + polarity;
                        data.Add(new CompoundData(new Compound(tic, data.Count)) { SeriesPoints = Points(times, intensities), Name = "TIC", Comment = "TIC", Comment2 = "", Q1 = "", Q2 = "", Q3 = "" });
                        // The first and last TIC times bound the acquisition for zero-filling.
                        // Both are NaN when the TIC is empty, which makes FillIfMissing decline.
                        double start = times.Length == 0 ? double.NaN : times[0], end = times.Length == 0 ? double.NaN : times[times.Length - 1];
                        // Targets with no polarity apply to every scanning function; the others
                        // apply only to functions of the same sign.
                        foreach (XicSheetUtility.XicTarget target in targets.Where(t => t.Polarity.Length == 0 || t.Polarity == polarity))
                        {
                            float[] xicTimes = null, xicIntensities = null;
                            // This is the full window width: twice the Da tolerance, or twice the
                            // ppm half-width. For example, m/z 500 at 50 ppm gives 2 × 0.025 =
                            // 0.05.
                            double window = 2 * (target.ToleranceDa > 0 ? target.ToleranceDa : target.ExtractionMz * target.Ppm / 1000000.0);
                            chromatograms.ReadMassChromatogram(function, (float)target.ExtractionMz, ref xicTimes, ref xicIntensities, (float)window, target.HasProductMz);
                            // Points outside the target's time range are dropped. A sheet without
                            // Start and End gives an infinite range, which keeps every point.
                            var points = Points(xicTimes, xicIntensities).Where(p => p.X >= target.Start && p.X <= target.End).ToList();
                            bool filled = XicMissingMz2Data.FillIfMissing(target.HasProductMz, points, start, end, target.Start, target.End);
                            // An empty XIC is added only when FillIfMissing gave it zero points.
                            if (points.Count == 0) continue;
                            string name = target.Name + "##Waters FUNC" + (function + 1) + " XIC m/z=" + Format(target.ExtractionMz) + " " + polarity;
                            data.Add(new CompoundData(new Compound(name, data.Count) { Mass_type = polarity })
                            {
                                SeriesPoints = points.ToArray(), Name = target.Name, Comment = target.Name, Comment2 = XicMissingMz2Data.MarkComment("", filled),
                                Q1 = Format(target.Mz), Q2 = "", Q3 = target.HasProductMz ? Format(target.Mz2) : ""
                            });
                        }
                    }
                }
                // A folder with no chromatograms at all yields null rather than an empty sample.
                if (data.Count == 0) return null;
                // The sample name is the folder name without .raw, so "D:\data\Run01.raw\" gives
                // Run01.
                var sample = new Sample(Path.GetFileNameWithoutExtension(filepath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)), data);
                sample.UpdateMap();
                return sample;
            }
            catch (Exception e)
            {
                // Errors only go to the console; the caller just sees null.
                Console.WriteLine("Failure WatersMassLynxRawDataReader.ReadSample(): " + e.Message);
                return null;
            }
        }

        private static SeriesPoint[] Points(float[] times, float[] intensities)
        {
            // Pairs the two arrays by index and truncates to the shorter one.
            var points = new SeriesPoint[Math.Min(times.Length, intensities.Length)];
            for (int i = 0; i < points.Length; i++)
            {
                points[i].X = times[i];
                points[i].Y = intensities[i];
            }
            return points;
        }

        private static string Format(double value)
        {
            // Zero, negative and NaN values give an empty string, which is how a missing m/z
            // appears in names and Q columns. Other values get up to four decimals, with no
            // trailing zeros.
            return value > 0 ? value.ToString("0.####", CultureInfo.InvariantCulture) : "";
        }

    }
}
