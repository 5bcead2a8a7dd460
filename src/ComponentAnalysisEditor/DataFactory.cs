/*
 * Routes sample and area files to readers and writers registered per file extension, all through
 * one shared instance created on first use. Reading a sample normalizes the path and then picks a
 * reader, where recognized folder layouts take precedence over the extension. For .lcd files a
 * cached copy may be served instead. The sample then gets transition metadata parsed from compound
 * names and calibration initialized from its name, and closely spaced TIC points are merged.
 * Lookups consult only the registration maps, so readers must be registered before any read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using Arction.Wpf.Charting;

namespace ComponentAnalysisEditor
{
    public class DataFactory
    {
        private static DataFactory instance;

        /// <summary>
        /// Created on the first access; every later access returns that same instance and therefore
        /// the same registration maps.
        /// </summary>
        public static DataFactory Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new DataFactory();
                }
                return instance;
            }
        }

        /// <summary>
        /// Keys are extensions with their leading dot, compared case-insensitively, so ".LCD" and
        /// ".lcd" reach the same reader. The data reader map is also queried under the synthetic
        /// keys ".brukertdf" and ".watersraw" for recognized folder layouts.
        /// </summary>
        Dictionary<string, IDataReader> dataReaderMap = new Dictionary<string, IDataReader>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, IDataWriter> dataWriterMap = new Dictionary<string, IDataWriter>(StringComparer.OrdinalIgnoreCase);

        Dictionary<string, IAreaReader> areaReaderMap = new Dictionary<string, IAreaReader>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, IAreaWriter> areaWriterMap = new Dictionary<string, IAreaWriter>(StringComparer.OrdinalIgnoreCase);


        /// <summary>
        /// Registration is first-wins: a second entry for an extension already present, in any
        /// letter case, is rejected with false and the first entry stays.
        /// </summary>
        public bool RegisterDataReader(string extenstion, IDataReader reader)
        {
            if (dataReaderMap.ContainsKey(extenstion))
            {
                return false;
            }
            dataReaderMap.Add(extenstion, reader);

            return true;
        }

        public bool RegisterDataWriter(string extenstion, IDataWriter writer)
        {
            if (dataWriterMap.ContainsKey(extenstion))
            {
                return false;
            }
            dataWriterMap.Add(extenstion, writer);
            return true;
        }

        /// <summary>
        /// Area readers and writers use their own maps, so one extension can have a data reader and
        /// an area reader side by side.
        /// </summary>
        public bool RegisterAreaReader(string extenstion, IAreaReader reader)
        {
            if (areaReaderMap.ContainsKey(extenstion))
            {
                return false;
            }
            areaReaderMap.Add(extenstion, reader);
            return true;
        }

        public bool RegisterAreaWriter(string extenstion, IAreaWriter writer)
        {
            if (areaWriterMap.ContainsKey(extenstion))
            {
                return false;
            }
            areaWriterMap.Add(extenstion, writer);
            return true;
        }


        /// <summary>
        /// Returns null when no reader matches the path. A cache hit skips the reader and the TIC
        /// merge, but metadata fill and calibration still run on it.
        /// </summary>
        public Sample ReadSample(string filePath)
        {
            string normalizedPath = NormalizeDataPath(filePath);
            String extension = System.IO.Path.GetExtension(normalizedPath);

            if (TryGetDataReader(normalizedPath, extension, out IDataReader reader))
            {
                SampleCacheReadContext cacheContext = null;
                // Short-circuit order matters: the context is captured before TryLoad, and
                // cacheContext stays set when loading fails, which later lets the freshly read
                // sample be saved.
                if (ShouldUseSampleCache(extension) && SampleCacheIO.TryCaptureReadContext(normalizedPath, out cacheContext) &&
                    SampleCacheIO.TryLoad(normalizedPath, cacheContext, out Sample cachedSample))
                {
                    ImportedTransitionMetadata.FillMissing(cachedSample);
                    cachedSample.InitializeImportedCalibrationFromName();
                    System.Console.WriteLine("Loaded sample cache: " + normalizedPath);
                    return cachedSample;
                }

                // The reader may return null; FillMissing and the TIC merge return early on null,
                // and the null-conditional call skips calibration.
                Sample sample = reader.ReadSample(normalizedPath);
                ImportedTransitionMetadata.FillMissing(sample);
                sample?.InitializeImportedCalibrationFromName();
                ApplyConfiguredTicPointMerge(sample);
                if (sample != null && cacheContext != null && ShouldUseSampleCache(extension))
                {
                    SampleCacheIO.TrySave(normalizedPath, sample, cacheContext);
                }
                return sample;
            }

            return null;
        }

        /// <summary>
        /// Samples from a multi-sample reader get the same post-processing as ReadSample but never
        /// touch the cache. Other readers go through ReadSample with the already normalized path.
        /// Never returns null: no reader, a null list or a null sample all give an empty list.
        /// </summary>
        public List<Sample> ReadSamples(string filePath)
        {
            string normalizedPath = NormalizeDataPath(filePath);
            String extension = System.IO.Path.GetExtension(normalizedPath);

            if (!TryGetDataReader(normalizedPath, extension, out IDataReader reader))
            {
                return new List<Sample>();
            }

            if (reader is IMultiSampleDataReader multiReader)
            {
                List<Sample> samples = multiReader.ReadSamples(normalizedPath);
                if (samples == null)
                {
                    return new List<Sample>();
                }

                foreach (Sample candidate in samples)
                {
                    ImportedTransitionMetadata.FillMissing(candidate);
                    candidate?.InitializeImportedCalibrationFromName();
                    ApplyConfiguredTicPointMerge(candidate);
                }
                return samples;
            }

            Sample sample = ReadSample(normalizedPath);
            return sample == null ? new List<Sample>() : new List<Sample> { sample };
        }

        public string GetDataReaderDescription(string filePath)
        {
            string normalizedPath = NormalizeDataPath(filePath);
            String extension = System.IO.Path.GetExtension(normalizedPath);
            if (!TryGetDataReader(normalizedPath, extension, out IDataReader reader) || reader == null)
            {
                // A path with no extension yields "Unsupported unknown path -> no reader"; a
                // registered null reader is reported the same way as a missing one.
                return $"Unsupported {(string.IsNullOrWhiteSpace(extension) ? "unknown path" : extension.ToUpperInvariant())} -> no reader";
            }

            string vendor;
            string fileType;
            if (reader is BrukerTimsDataReader)
            {
                vendor = "Bruker";
                fileType = "timsTOF TDF .d folder";
            }
            else if (reader is AgilentMassHunterDataReader)
            {
                vendor = "Agilent";
                fileType = "MassHunter .d folder";
            }
            else if (reader is WatersMassLynxRawDataReader)
            {
                vendor = "Waters";
                fileType = "MassLynx .raw folder";
            }
            else if (reader is ThermoRawDataReader)
            {
                vendor = "Thermo Fisher";
                fileType = "RAW";
            }
            else if (reader is SciexWiffDataReader)
            {
                vendor = "SCIEX";
                fileType = "WIFF";
            }
            else if (reader is LcdDataReader)
            {
                vendor = "Shimadzu";
                fileType = "LCD / QTOF LCD";
            }
            else if (reader is ShimadzuGcmsQgdDataReader)
            {
                vendor = "Shimadzu";
                fileType = "GCMS QGD";
            }
            else if (reader is NetCDFDataReader)
            {
                vendor = "NetCDF";
                fileType = "CDF";
            }
            else if (reader is MzMlDataReader)
            {
                vendor = "Open format";
                fileType = "mzML";
            }
            else if (reader is HiveDataReader)
            {
                vendor = "Hive";
                fileType = "HMD";
            }
            else if (reader is SimpleDataReader)
            {
                vendor = "Text";
                fileType = "TXT";
            }
            else
            {
                vendor = "Data";
                fileType = string.IsNullOrWhiteSpace(extension) ? "unknown" : extension.ToUpperInvariant();
            }

            return $"{vendor} {fileType} -> {reader.GetType().Name}";
        }

        /// <summary>
        /// Unlike TryGetDataReader, this also requires the path to exist on disk. Directories pass
        /// only for a recognized folder layout, or a folder whose name ends in .d while a .d reader
        /// is registered. Files pass only when a reader is found for them.
        /// </summary>
        public bool IsSupportedDataPath(string filePath)
        {
            string normalizedPath = NormalizeDataPath(filePath);
            if (string.IsNullOrWhiteSpace(normalizedPath))
            {
                return false;
            }

            string extension = Path.GetExtension(normalizedPath);
            if (Directory.Exists(normalizedPath))
            {
                // A resolvable folder of this layout settles the answer here even when its reader
                // is missing, with no fall-through to the .d check.
                if (BrukerTimsDataReader.TryResolveDataFolder(normalizedPath) != null)
                {
                    return dataReaderMap.TryGetValue(".brukertdf", out _);
                }

                if (WatersMassLynxRawDataReader.ContainsWatersRawFolders(normalizedPath) &&
                    dataReaderMap.TryGetValue(".watersraw", out _))
                {
                    return true;
                }

                return string.Equals(extension, ".d", StringComparison.OrdinalIgnoreCase) &&
                       dataReaderMap.TryGetValue(".d", out _);
            }

            return File.Exists(normalizedPath) &&
                   TryGetDataReader(normalizedPath, extension, out IDataReader reader) &&
                   reader != null;
        }

        /// <summary>
        /// Caching applies only to .lcd files, and only while both LCD pump pressure and LCD TIC
        /// reading are disabled and the configured cache size limit is positive. Every other
        /// extension is always read directly.
        /// </summary>
        private static bool ShouldUseSampleCache(string extension)
        {
            return string.Equals(extension, ".lcd", StringComparison.OrdinalIgnoreCase) &&
                   !AppConfig.GetLcdPumpPressureEnabled() &&
                   !AppConfig.GetLcdTicEnabled() &&
                   AppConfig.GetSampleCacheMaxBytes() > 0;
        }

        /// <summary>
        /// A merge width of zero or less leaves every trace unchanged. Only TIC compounds with at
        /// least two points have their point array replaced.
        /// </summary>
        private static void ApplyConfiguredTicPointMerge(Sample sample)
        {
            double mergeWidth = AppConfig.GetTicRtMergeWidthMinutes();
            if (mergeWidth <= 0 || sample?.Data == null)
            {
                return;
            }

            foreach (CompoundData data in sample.Data)
            {
                if (!IsTicCompound(data) || data.SeriesPoints == null || data.SeriesPoints.Length < 2)
                {
                    continue;
                }

                data.SeriesPoints = MergeTicPoints(data.SeriesPoints, mergeWidth);
            }
        }

        /// <summary>
        /// The compound's own name wins; the data's name is used only when that name is missing or
        /// blank. Matches exactly "TIC" or any name starting with "TIC##", ignoring case.
        /// </summary>
        private static bool IsTicCompound(CompoundData compoundData)
        {
            if (compoundData == null)
            {
                return false;
            }

            string name = compoundData.Compound == null ? "" : compoundData.Compound.Name;
            if (string.IsNullOrWhiteSpace(name))
            {
                name = compoundData.Name ?? "";
            }

            return name.Equals("TIC", StringComparison.OrdinalIgnoreCase) ||
                   name.StartsWith("TIC##", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Each window starts at the first unmerged point and takes every following point whose X
        /// is less than the width beyond it. The window collapses to one point: Y is the sum of Y,
        /// and X is the Y-weighted mean X, with negative Y weighted as zero. When no weight is
        /// positive, X is the plain mean. Example: width 0.1 with (1.00, 2), (1.05, 6), (1.20, 4)
        /// gives (1.0375, 8) and (1.20, 4).
        /// </summary>
        internal static SeriesPoint[] MergeTicPoints(SeriesPoint[] source, double mergeWidthMinutes)
        {
            if (source == null || source.Length < 2 || mergeWidthMinutes <= 0 ||
                double.IsNaN(mergeWidthMinutes) || double.IsInfinity(mergeWidthMinutes))
            {
                return source;
            }

            // Any NaN or infinite coordinate cancels merging and returns the input unchanged. The
            // same pass records whether X is already non-decreasing.
            bool sorted = true;
            for (int index = 0; index < source.Length; index++)
            {
                if (double.IsNaN(source[index].X) || double.IsInfinity(source[index].X) ||
                    double.IsNaN(source[index].Y) || double.IsInfinity(source[index].Y))
                {
                    return source;
                }

                if (index > 0 && source[index].X < source[index - 1].X)
                {
                    sorted = false;
                }
            }

            // An unsorted input is cloned before sorting, so the caller's array is not reordered.
            var ordered = source;
            if (!sorted)
            {
                ordered = (SeriesPoint[])source.Clone();
                Array.Sort(ordered, (left, right) => left.X.CompareTo(right.X));
            }

            // Only the initial capacity is capped; the list still grows beyond 65536 entries if
            // needed.
            var merged = new List<SeriesPoint>(Math.Min(ordered.Length, 65536));
            int start = 0;
            while (start < ordered.Length)
            {
                double firstX = ordered[start].X;
                double sum = 0;
                double weightedRt = 0;
                double weightSum = 0;
                double fallbackRt = 0;
                int count = 0;
                // The count == 0 test makes every window take at least its first point, so start
                // always advances and the outer loop ends.
                while (start < ordered.Length && (count == 0 || ordered[start].X - firstX < mergeWidthMinutes))
                {
                    SeriesPoint point = ordered[start];
                    sum += point.Y;
                    fallbackRt += point.X;
                    count++;
                    double weight = Math.Max(0, point.Y);
                    weightedRt += point.X * weight;
                    weightSum += weight;
                    start++;
                }

                merged.Add(new SeriesPoint
                {
                    X = weightSum > 0 ? weightedRt / weightSum : fallbackRt / count,
                    Y = sum
                });
            }

            // When nothing merged and the input was already sorted, the original array is returned
            // instead of an equal copy.
            return merged.Count == source.Length && sorted ? source : merged.ToArray();
        }

        /// <summary>
        /// Trailing separators are stripped so "run.d/" yields the extension ".d" rather than an
        /// empty one. The result is then replaced by the resolved data folder when the folder
        /// reader's resolver finds one. Null becomes an empty string.
        /// </summary>
        internal static string NormalizeDataPath(string filePath)
        {
            string path = (filePath ?? "").TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return BrukerTimsDataReader.TryResolveDataFolder(path) ?? path;
        }

        /// <summary>
        /// A resolvable folder of the first layout always selects that layout's key and stops
        /// there, even if no reader is registered under it. A directory holding the second layout's
        /// raw folders uses its key only when that reader exists; otherwise the plain extension is
        /// looked up.
        /// </summary>
        private bool TryGetDataReader(string normalizedPath, string extension, out IDataReader reader)
        {
            if (BrukerTimsDataReader.TryResolveDataFolder(normalizedPath) != null)
            {
                return dataReaderMap.TryGetValue(".brukertdf", out reader);
            }

            if (Directory.Exists(normalizedPath) &&
                WatersMassLynxRawDataReader.ContainsWatersRawFolders(normalizedPath) &&
                dataReaderMap.TryGetValue(".watersraw", out reader))
            {
                return true;
            }

            return dataReaderMap.TryGetValue(extension, out reader);
        }

        /// <summary>
        /// Unlike data reads, this path is not normalized, so a trailing separator leaves the
        /// extension empty. The list is passed by ref so the area reader can replace it; false
        /// means either no reader or the reader's own failure.
        /// </summary>
        public bool ReadArea(ref List<Sample> samples, string filePath)
        {
            String extension = System.IO.Path.GetExtension(filePath);
            IAreaReader areaReader;
            if (areaReaderMap.TryGetValue(extension, out areaReader))
            {
               return areaReader.ReadArea(ref samples, filePath);
            }
            return false;
        }


        /// <summary>
        /// Any exception from the writer is caught and reported as false, the same result as an
        /// unregistered extension.
        /// </summary>
        public bool WriteArea(List<Sample> samples, string filePath)
        {
            string extension = System.IO.Path.GetExtension(filePath);
            IAreaWriter areaWriter;
            if (areaWriterMap.TryGetValue(extension, out areaWriter))
            {
                try
                {
                    areaWriter.WriteArea(samples, filePath);
                    return true;
                }
                catch
                {
                    return false;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Fills blank Q1, Q2 and Q3 fields from labels written in compound names, storing the CE
    /// label's value in Q2.
    /// </summary>
    internal static class ImportedTransitionMetadata
    {
        /// <summary>
        /// Matches Q1=, CE= or Q3= when not preceded by a letter, digit or underscore. The value
        /// runs up to whitespace or a semicolon, plus an optional spaced range tail such as " -
        /// 120" or " ..120". The value group may not begin with another label, so in "Q1= CE=20"
        /// the Q1 match has an empty value.
        /// </summary>
        private static readonly Regex LabelledValue = new Regex(
            @"(?<![\p{L}\p{N}_])(?<key>Q1|CE|Q3)\s*=\s*(?<value>(?!(?:Q1|CE|Q3)\s*=)[^\s;]+(?:\s+(?:[-–—/]|\.\.)\s*[+-]?\d[^\s;]*)?)?",
            RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        internal static void FillMissing(Sample sample)
        {
            if (sample?.Data == null)
            {
                return;
            }

            foreach (CompoundData data in sample.Data)
            {
                FillMissing(data);
            }
        }

        /// <summary>
        /// Text before the first "##" becomes the comment when the comment is blank, and labels are
        /// then searched only after that separator, or in the whole name if there is none. A name
        /// starting with "##" sets no comment but is still parsed after it. Example:
        /// "Alpha##Q1=150.1 CE=25 Q3=91" gives Comment "Alpha", Q1 "150.1", Q2 "25", Q3 "91".
        /// </summary>
        internal static void FillMissing(CompoundData data)
        {
            if (data == null)
            {
                return;
            }

            string name = string.IsNullOrWhiteSpace(data.Compound?.Name) ? data.Name : data.Compound.Name;
            if (string.IsNullOrWhiteSpace(name))
            {
                return;
            }

            int separator = name.IndexOf("##", StringComparison.Ordinal);
            if (separator > 0 && string.IsNullOrWhiteSpace(data.Comment))
            {
                data.Comment = name.Substring(0, separator).Trim();
            }

            // With all three already set there is nothing to parse; the comment step above has
            // still run.
            if (!string.IsNullOrWhiteSpace(data.Q1) && !string.IsNullOrWhiteSpace(data.Q2) && !string.IsNullOrWhiteSpace(data.Q3))
            {
                return;
            }

            string metadata = separator < 0 ? name : name.Substring(separator + 2);
            MatchCollection values = LabelledValue.Matches(metadata);
            if (string.IsNullOrWhiteSpace(data.Q1))
            {
                data.Q1 = ReadValue(values, "Q1");
            }
            if (string.IsNullOrWhiteSpace(data.Q2))
            {
                data.Q2 = ReadValue(values, "CE");
            }
            if (string.IsNullOrWhiteSpace(data.Q3))
            {
                data.Q3 = ReadValue(values, "Q3");
            }
        }

        /// <summary>
        /// A value is returned only when every match for the key formats to the same number. An
        /// unparseable value, two differing values or no match all give an empty string. Trailing
        /// ")" and "]" are trimmed first, so "Q1=150.1)" reads as 150.1. A range such as "Q1=100 -
        /// 120" fails to parse and gives empty.
        /// </summary>
        private static string ReadValue(MatchCollection values, string key)
        {
            string value = "";
            foreach (Match match in values)
            {
                if (string.Equals(match.Groups["key"].Value, key, StringComparison.OrdinalIgnoreCase))
                {
                    // Q1 and Q3 must be positive, while CE may be zero or negative.
                    string candidate = FormatNumber(match.Groups["value"].Value.TrimEnd(')', ']'), key != "CE");
                    if (candidate.Length == 0 || (value.Length > 0 && value != candidate))
                    {
                        return "";
                    }
                    value = candidate;
                }
            }
            return value;
        }

        /// <summary>
        /// Commas are read as decimal points and the number is reprinted in invariant "G" form, so
        /// "25,0" becomes "25" and "1,5" becomes "1.5". Blank, unparseable, NaN or infinite input
        /// gives an empty string, as do zero and negative values when positiveOnly is set.
        /// </summary>
        internal static string FormatNumber(object rawValue, bool positiveOnly)
        {
            string text = Convert.ToString(rawValue, CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(text))
            {
                return "";
            }

            if (!double.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ||
                double.IsNaN(value) || double.IsInfinity(value) || (positiveOnly && value <= 0))
            {
                return "";
            }

            return value.ToString("G", CultureInfo.InvariantCulture);
        }
    }
}
