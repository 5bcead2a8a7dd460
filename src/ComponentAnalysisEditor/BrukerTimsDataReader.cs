/*
 * Builds a sample of chromatograms from a .d analysis folder by joining SQLite metadata in
 * analysis.tdf with raw frame buffers read through BrukerTimsNative. ReadSample resolves the
 * folder, loads extraction targets from the configured CSV, reads frame and isolation-window
 * metadata, then walks the frames in time order, picking the targets that apply to each frame and
 * opening the native reader only when a frame needs peak data. For each selected target it sums,
 * or takes the maximum of, intensities inside a ppm window. Length and write-time stamps taken
 * before reading are compared afterwards, so a file that changes mid-read makes the load throw.
 * The output holds one TIC per polarity, followed by one XIC per target that produced points.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Arction.Wpf.Charting;

namespace ComponentAnalysisEditor
{
    internal sealed class BrukerTimsDataReader : IDataReader
    {
        /// <summary>
        /// Accepts either the folder or a path to analysis.tdf or analysis.tdf_bin, and returns the
        /// folder only when it holds at least one of them; for example "C:\run.d\analysis.tdf"
        /// yields "C:\run.d". Blank input, other files and malformed paths give null.
        /// </summary>
        internal static string TryResolveDataFolder(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            try
            {
                // Surrounding whitespace and quotes are stripped so pasted quoted paths resolve.
                // Trailing separators are removed so that GetFileNameWithoutExtension later
                // returns the folder's own name.
                string folder = Path.GetFullPath(path.Trim().Trim('"')).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                if (File.Exists(folder))
                {
                    string file = Path.GetFileName(folder);
                    if (!file.Equals("analysis.tdf", StringComparison.OrdinalIgnoreCase) &&
                        !file.Equals("analysis.tdf_bin", StringComparison.OrdinalIgnoreCase)) return null;
                    folder = Path.GetDirectoryName(folder);
                }
                // Only one of the two files is required here; ReadSample then insists that both
                // are present.
                if (Directory.Exists(folder) && (File.Exists(Path.Combine(folder, "analysis.tdf")) ||
                    File.Exists(Path.Combine(folder, "analysis.tdf_bin")))) return folder;
            }
            catch (ArgumentException) { return null; }
            catch (NotSupportedException) { return null; }
            catch (PathTooLongException) { return null; }
            return null;
        }

        /// <summary>
        /// Steps run in a fixed order: targets, then metadata with the database closed again, then
        /// per-frame extraction, then the completeness and stamp checks, then output assembly. Any
        /// failure throws rather than returning a partial sample.
        /// </summary>
        public Sample ReadSample(string filePath)
        {
            string folder = TryResolveDataFolder(filePath);
            if (folder == null) throw new InvalidDataException("Select a Bruker timsTOF .d folder containing analysis.tdf and analysis.tdf_bin.");
            string tdf = Path.Combine(folder, "analysis.tdf"), raw = Path.Combine(folder, "analysis.tdf_bin");
            if (!File.Exists(tdf) || !File.Exists(raw)) throw new InvalidDataException("The Bruker TDF analysis is incomplete. Keep analysis.tdf and analysis.tdf_bin together in the same .d folder.");
            // Stamps are taken before any read, so the comparison after extraction also covers
            // changes made while the database and native reader were open.
            FileStamp tdfStamp = new FileStamp(tdf), rawStamp = new FileStamp(raw);
            List<Target> targets = ReadTargets();
            bool base_peak = AppConfig.GetXicBasePeakEnabled();
            // ReadTargets returns an empty list when Scan XIC is off, and in that case the TIC is
            // collected regardless of its own setting.
            bool collect_tic = AppConfig.GetLcdTicEnabled() || targets.Count == 0;
            List<Frame> frames;
            Dictionary<long, List<IsolationWindow>> windows;
            List<SeriesPoint>[] values;
            SortedDictionary<string, List<SeriesPoint>> tic = new SortedDictionary<string, List<SeriesPoint>>(StringComparer.Ordinal);
            using (BrukerSqliteReader database = new BrukerSqliteReader(tdf))
            {
                frames = ReadFrames(database);
                // Isolation windows are loaded only when some target is MS2, because only MS2
                // targets consult them.
                windows = targets.Any(delegate(Target target) { return target.IsMs2; }) ? ReadWindows(database) : new Dictionary<long, List<IsolationWindow>>();
            }
            if (frames.Count == 0) throw new InvalidDataException("No analytical frames were found in the Bruker TDF analysis.");
            // values is parallel to targets by index, one point list per target.
            values = targets.Select(delegate(Target target) { return new List<SeriesPoint>(); }).ToArray();
            BrukerTimsNative reader = null;
            try
            {
                // mzRange holds a low/high m/z pair per target, and index receives their per-frame
                // conversions at the same positions. For example, m/z 500 at 50 ppm gives a
                // tolerance of 0.025 and bounds of 499.975 and 500.025.
                double[] mzRange = new double[targets.Count * 2], index = new double[mzRange.Length];
                for (int i = 0; i < targets.Count; i++)
                {
                    double tolerance = targets[i].ExtractionMz * targets[i].Ppm * 1e-6;
                    mzRange[i * 2] = Math.Max(0, targets[i].ExtractionMz - tolerance);
                    mzRange[i * 2 + 1] = targets[i].ExtractionMz + tolerance;
                }
                foreach (Frame frame in frames)
                {
                    // MsMsType 0 is the only frame type treated as MS1, so only those frames feed
                    // the TIC, with one series per polarity string.
                    if (collect_tic && frame.MsMsType == 0)
                    {
                        List<SeriesPoint> values_tic;
                        if (!tic.TryGetValue(frame.Polarity, out values_tic)) tic.Add(frame.Polarity, values_tic = new List<SeriesPoint>());
                        values_tic.Add(new SeriesPoint { X = frame.TimeMinutes, Y = frame.Tic });
                    }
                    // selected lists the target indices that need data from this frame.
                    // selectedScans holds, for MS2 targets only, the merged mobility-scan ranges
                    // whose isolation window covers the precursor; MS1 targets use the whole
                    // frame.
                    List<int> selected = new List<int>();
                    Dictionary<int, List<ScanRange>> selectedScans = new Dictionary<int, List<ScanRange>>();
                    for (int i = 0; i < targets.Count; i++)
                    {
                        Target target = targets[i];
                        // The time window is inclusive at both ends, and a target with an empty
                        // polarity matches frames of any polarity.
                        if (!target.Contains(frame.TimeMinutes) || (target.Polarity.Length > 0 && target.Polarity != frame.Polarity)) continue;
                        if (!target.IsMs2)
                        {
                            if (frame.MsMsType != 0) continue;
                        }
                        else
                        {
                            List<IsolationWindow> frameWindows;
                            // An MS2 target skips MS1 frames and frames that have no
                            // isolation-window rows.
                            if (frame.MsMsType == 0 || !windows.TryGetValue(frame.Id, out frameWindows)) continue;
                            List<ScanRange> overlapping = SelectScanRanges(frameWindows, target.PrecursorMz, frame.NumScans);
                            if (overlapping.Count == 0) continue;
                            selectedScans.Add(i, overlapping);
                        }
                        selected.Add(i);
                    }
                    if (selected.Count > 0)
                    {
                        // A frame with no scans still adds a zero point for every selected target,
                        // without touching native data.
                        if (frame.NumScans == 0)
                        {
                            foreach (int target_index in selected)
                                values[target_index].Add(new SeriesPoint { X = frame.TimeMinutes, Y = 0 });
                            continue;
                        }
                        // The native reader is created lazily on the first frame that needs peak
                        // data, so TIC-only loads never open it; the finally block disposes it.
                        if (reader == null) reader = new BrukerTimsNative(folder);
                        // Bounds for all targets are converted in one call per frame, because the
                        // comparison against raw index words in ExtractRange uses these per-frame
                        // values.
                        reader.MzToIndex(frame.Id, mzRange, index);
                        int words;
                        uint[] rawData = reader.ReadFrame(frame.Id, frame.NumScans, out words);
                        // Offsets are computed and validated once per frame and then shared by
                        // every selected target.
                        int[] offsets = ScanOffsets(rawData, words, frame.NumScans);
                        foreach (int target_index in selected)
                        {
                            double low = index[target_index * 2], high = index[target_index * 2 + 1];
                            // NaN, infinite or inverted converted bounds abort the whole load
                            // instead of producing a misleading point.
                            if (!Finite(low) || !Finite(high) || low > high)
                                throw new InvalidDataException("Invalid m/z calibration bounds in Bruker frame " + frame.Id + ".");
                            double value = 0;
                            List<ScanRange> overlapping;
                            if (selectedScans.TryGetValue(target_index, out overlapping))
                            {
                                value = ExtractRanges(rawData, offsets, overlapping, low, high, base_peak);
                            }
                            else
                            {
                                value = ExtractRange(rawData, offsets, 0, frame.NumScans, low, high, base_peak);
                            }
                            values[target_index].Add(new SeriesPoint { X = frame.TimeMinutes, Y = value });
                        }
                    }
                }
            }
            finally
            {
                if (reader != null) reader.Dispose();
            }
            BrukerSqliteReader.EnsureComplete(tdf);
            // A size or write-time difference in either file means the data may mix two states, so
            // the result is discarded.
            if (!tdfStamp.Matches(tdf) || !rawStamp.Matches(raw))
                throw new IOException("The Bruker analysis changed during reading. Wait for acquisition/copying to finish, then load it again.");
            List<CompoundData> outputs = new List<CompoundData>();
            // SortedDictionary with ordinal comparison puts "+" before "-", giving names such as
            // "TIC##+" then "TIC##-". Passing outputs.Count as the compound index keeps indices
            // consecutive across TIC and XIC entries.
            foreach (KeyValuePair<string, List<SeriesPoint>> all in tic)
            {
                string name = "TIC##" + all.Key;
                outputs.Add(new CompoundData(new Compound(name, outputs.Count)) { Name = name, Comment = "TIC", Comment2 = "Bruker timsTOF MS1; calibration segments excluded", SeriesPoints = all.Value.ToArray() });
            }
            for (int i = 0; i < targets.Count; i++)
            {
                Target target = targets[i];
                // The flag returned by FillIfMissing is passed to MarkComment to annotate the
                // comment. Targets whose list is still empty afterwards are dropped from the
                // output.
                bool mzFill = XicMissingMz2Data.FillIfMissing(target.IsMs2, values[i], frames[0].TimeMinutes, frames[frames.Count - 1].TimeMinutes, target.Start, target.End);
                if (values[i].Count == 0) continue;
                outputs.Add(new CompoundData(new Compound(target.Name, outputs.Count))
                {
                    Name = target.Name, Comment = target.Name,
                    Comment2 = XicMissingMz2Data.MarkComment("Bruker timsTOF " + (target.IsMs2 ? "MS2" : "MS1") + " XIC " + target.Polarity + (base_peak ? "; maximum across mobility bins" : "; mobility summed") + "; acquisition calibration", mzFill),
                    Q1 = target.PrecursorMz.ToString("G17", CultureInfo.InvariantCulture), Q2 = "",
                    Q3 = target.IsMs2 ? target.ExtractionMz.ToString("G17", CultureInfo.InvariantCulture) : "",
                    SeriesPoints = values[i].ToArray()
                });
            }
            // Reached when no TIC was collected and no target yielded points, for example when
            // Scan XIC is off and no frame has MsMsType 0.
            if (outputs.Count == 0) throw new InvalidDataException("No Bruker chromatograms match the Scan XIC targets. Check polarity, time range, precursor/product m/z and MS1/MS2 acquisition. Disable Scan XIC to load MS1 TIC only.");
            Sample sample = new Sample(Path.GetFileNameWithoutExtension(folder), outputs);
            sample.UpdateMap();
            return sample;
        }

        /// <summary>
        /// TimeMinutes is the Time column divided by 60. MsMsType 0 marks MS1 frames.
        /// </summary>
        private sealed class Frame { internal long Id; internal double TimeMinutes, Tic; internal string Polarity; internal int MsMsType, NumScans; }
        /// <summary>
        /// ExtractionMz equals PrecursorMz for MS1 targets and holds the product m/z for MS2
        /// targets. Start and End default to negative and positive infinity when the CSV leaves
        /// them blank.
        /// </summary>
        private sealed class Target
        {
            internal string Name, Polarity; internal double PrecursorMz, ExtractionMz, Ppm, Start, End; internal bool IsMs2;
            internal bool Contains(double time) { return time >= Start && time <= End; }
        }
        /// <summary>
        /// Begin and End are scan numbers with End exclusive, matching the scan &lt; end loop in
        /// ExtractRange.
        /// </summary>
        private sealed class IsolationWindow { internal int Begin, End; internal double Mz, Width; }
        private sealed class ScanRange { internal int Begin, End; }
        private sealed class FileStamp
        {
            private readonly long length;
            private readonly DateTime modified;
            internal FileStamp(string path) { FileInfo info = new FileInfo(path); length = info.Length; modified = info.LastWriteTimeUtc; }
            internal bool Matches(string path) { FileInfo info = new FileInfo(path); return info.Exists && info.Length == length && info.LastWriteTimeUtc == modified; }
        }

        /// <summary>
        /// When a Segments table exists, frames inside any calibration segment are excluded, and
        /// rows are ordered by time and then id. A negative scan count, more than 1,000,000 scans,
        /// a non-finite time, or a negative or non-finite TIC throws.
        /// </summary>
        private static List<Frame> ReadFrames(BrukerSqliteReader database)
        {
            if (!database.HasTable("Frames")) throw new InvalidDataException("This analysis.tdf does not contain Bruker TDF Frames metadata.");
            string segments = database.HasTable("Segments") ? " WHERE NOT EXISTS (SELECT 1 FROM Segments s WHERE s.IsCalibrationSegment<>0 AND f.Id BETWEEN s.FirstFrame AND s.LastFrame)" : "";
            List<Frame> result = new List<Frame>();
            using (BrukerSqliteReader.Statement statement = database.Prepare("SELECT f.Id,f.Time,f.Polarity,f.MsMsType,f.NumScans,f.SummedIntensities FROM Frames f" + segments + " ORDER BY f.Time,f.Id"))
                while (statement.Read())
                {
                    long scans = statement.Integer(4);
                    double time = statement.Number(1), tic = statement.Number(5);
                    if (scans < 0 || scans > 1000000 || !Finite(time) || !Finite(tic) || tic < 0) throw new InvalidDataException("Invalid Bruker frame metadata.");
                    result.Add(new Frame { Id = statement.Integer(0), TimeMinutes = time / 60, Polarity = statement.Text(2), MsMsType = checked((int)statement.Integer(3)), NumScans = (int)scans, Tic = tic });
                }
            return result;
        }
        /// <summary>
        /// Windows from every isolation table present are merged into one map keyed by frame id, so
        /// a frame can gather several windows. FrameMsMsInfo rows span scans 0 to NumScans around
        /// the trigger mass.
        /// </summary>
        private static Dictionary<long, List<IsolationWindow>> ReadWindows(BrukerSqliteReader database)
        {
            Dictionary<long, List<IsolationWindow>> result = new Dictionary<long, List<IsolationWindow>>();
            foreach (string table in new[] { "PasefFrameMsMsInfo", "PrmFrameMsMsInfo" })
                if (database.HasTable(table)) AddWindows(database, "SELECT Frame,ScanNumBegin,ScanNumEnd,IsolationMz,IsolationWidth FROM " + table, result);
            if (database.HasTable("DiaFrameMsMsInfo") && database.HasTable("DiaFrameMsMsWindows")) AddWindows(database, "SELECT f.Frame,w.ScanNumBegin,w.ScanNumEnd,w.IsolationMz,w.IsolationWidth FROM DiaFrameMsMsInfo f JOIN DiaFrameMsMsWindows w ON f.WindowGroup=w.WindowGroup", result);
            if (database.HasTable("FrameMsMsInfo")) AddWindows(database, "SELECT w.Frame,0,f.NumScans,w.TriggerMass,w.IsolationWidth FROM FrameMsMsInfo w JOIN Frames f ON f.Id=w.Frame", result);
            return result;
        }
        private static void AddWindows(BrukerSqliteReader database, string sql, Dictionary<long, List<IsolationWindow>> result)
        {
            using (BrukerSqliteReader.Statement statement = database.Prepare(sql)) while (statement.Read())
            {
                long frame = statement.Integer(0);
                IsolationWindow window = new IsolationWindow { Begin = checked((int)statement.Integer(1)), End = checked((int)statement.Integer(2)), Mz = statement.Number(3), Width = statement.Number(4) };
                // checked casts and these range tests turn malformed rows into
                // InvalidDataException rather than silently producing bad ranges.
                if (window.Begin < 0 || window.End < window.Begin || !Finite(window.Mz) || window.Mz <= 0 || !Finite(window.Width) || window.Width < 0) throw new InvalidDataException("Invalid Bruker MS2 isolation-window metadata.");
                List<IsolationWindow> list;
                if (!result.TryGetValue(frame, out list)) result.Add(frame, list = new List<IsolationWindow>());
                list.Add(window);
            }
        }
        /// <summary>
        /// A window matches when the precursor lies within Mz ± Width/2, inclusive, and the window
        /// is non-empty. Matches are sorted and merged so overlapping scans are counted once; for
        /// example, [10,50) and [40,80) become [10,80), and touching ranges such as [10,50) and
        /// [50,60) also merge.
        /// </summary>
        private static List<ScanRange> SelectScanRanges(List<IsolationWindow> windows, double precursor, int scans)
        {
            List<ScanRange> ranges = new List<ScanRange>();
            foreach (IsolationWindow window in windows)
            {
                // This check applies to every window of the frame, including ones that do not
                // match the precursor.
                if (window.End > scans) throw new InvalidDataException("A Bruker MS2 isolation window exceeds the frame's mobility scans.");
                if (precursor >= window.Mz - window.Width / 2 && precursor <= window.Mz + window.Width / 2 && window.End > window.Begin)
                    ranges.Add(new ScanRange { Begin = window.Begin, End = window.End });
            }
            ranges.Sort(delegate(ScanRange left, ScanRange right) { return left.Begin.CompareTo(right.Begin); });
            List<ScanRange> merged = new List<ScanRange>();
            foreach (ScanRange range in ranges)
            {
                if (merged.Count > 0 && range.Begin <= merged[merged.Count - 1].End) merged[merged.Count - 1].End = Math.Max(merged[merged.Count - 1].End, range.End);
                else merged.Add(range);
            }
            return merged;
        }
        /// <summary>
        /// The buffer starts with one peak count per scan. Each scan then has count index words
        /// followed by count intensity words, so offsets start at scans and advance by 2 × count.
        /// With 2 scans of 3 and 1 peaks, the offsets are 2 and 8 and the buffer must be exactly 10
        /// words long.
        /// </summary>
        private static int[] ScanOffsets(uint[] raw, int words, int scans)
        {
            int[] offsets = new int[scans];
            long offset = scans;
            for (int i = 0; i < scans; i++)
            {
                offsets[i] = checked((int)offset);
                offset += 2L * raw[i];
                if (offset > words) throw new InvalidDataException("Bruker scan data exceeds the returned frame buffer.");
            }
            if (offset != words) throw new InvalidDataException("Bruker frame buffer has an unexpected length.");
            return offsets;
        }
        /// <summary>
        /// Ranges combine the same way peaks do, so base-peak mode yields the maximum across all
        /// ranges and sum mode yields their total.
        /// </summary>
        private static double ExtractRanges(uint[] raw, int[] offsets, List<ScanRange> ranges, double low, double high, bool useBasePeak)
        {
            double result = 0;
            foreach (ScanRange range in ranges)
            {
                double value = ExtractRange(raw, offsets, range.Begin, range.End, low, high, useBasePeak);
                result = useBasePeak ? Math.Max(result, value) : result + value;
            }
            return result;
        }
        /// <summary>
        /// Binary search finds the first index word that is at least low, then the walk continues
        /// while words are at most high, so both bounds are inclusive. This relies on index words
        /// rising within each scan; with words 3, 7, 9, 12 and bounds 6.5 to 9.2, it picks 7 and 9.
        /// </summary>
        private static double ExtractRange(uint[] raw, int[] offsets, int begin, int end, double low, double high, bool useBasePeak)
        {
            double result = 0;
            for (int scan = begin; scan < end; scan++)
            {
                // The intensity words for a scan begin count words after its first index word.
                int count = checked((int)raw[scan]);
                int first = offsets[scan], lo = 0, hi = count;
                while (lo < hi) { int mid = lo + (hi - lo) / 2; if (raw[first + mid] < low) lo = mid + 1; else hi = mid; }
                for (int i = lo; i < count && raw[first + i] <= high; i++)
                {
                    double intensity = raw[first + count + i];
                    result = useBasePeak ? Math.Max(result, intensity) : result + intensity;
                }
            }
            return result;
        }
        /// <summary>
        /// When Scan XIC is off, this returns an empty list before the path is checked. The file is
        /// read as strict UTF-8 and re-read with code page 932 if decoding fails. If two header
        /// columns normalise to the same name, the later one wins.
        /// </summary>
        private static List<Target> ReadTargets()
        {
            string path = AppConfig.GetXicSheetPathForExtraction();
            List<Target> result = new List<Target>();
            if (!AppConfig.GetScanXicEnabled()) return result;
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                throw new InvalidOperationException("The Scan XIC target file was not found. Choose a target CSV in Help > Setting > Main > Scan XIC, or disable Scan XIC to load Bruker MS1 TIC.");
            string[] lines;
            try { lines = File.ReadAllLines(path, new UTF8Encoding(false, true)); }
            catch (DecoderFallbackException) { lines = File.ReadAllLines(path, Encoding.GetEncoding(932)); }
            if (lines.Length == 0) throw new InvalidDataException("The Scan XIC file is empty.");
            Dictionary<string, int> columns = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            List<string> header = XicSheetUtility.ParseCsvLine(lines[0]);
            for (int i = 0; i < header.Count; i++) columns[XicSheetUtility.NormalizeHeader(header[i])] = i;
            for (int row = 1; row < lines.Length; row++)
            {
                if (string.IsNullOrWhiteSpace(lines[row])) continue;
                List<string> fields = XicSheetUtility.ParseCsvLine(lines[row]);
                Func<string[], string> value = delegate(string[] names) { return Field(fields, columns, names); };
                string name = value(new[] { "targetname", "name", "compound" }), polarity = value(new[] { "polarity", "ionpolarity" });
                double q1 = Number(value(new[] { "mz", "mass", "q1", "q1mz", "ms1mz", "ms1m/z", "precursormz", "precursor" }), double.NaN);
                // q1 and polarity are passed by reference, so a formula and adduct in the row can
                // replace the values read above.
                XicSheetUtility.TryResolveMzAndPolarity(value(new[] { "molecularformula", "molecular_formula", "formula" }), value(new[] { "precursorion", "precursor_ion", "adduct", "ion" }), ref q1, ref polarity);
                double reference = Number(value(new[] { "mzref", "reference", "referencemz" }), double.NaN);
                string productText = value(new[] { "mz2", "q3", "q3mz", "ms2mz", "ms2m/z", "productmz", "product", "fragmentmz", "fragment" });
                double q3 = Number(productText, double.NaN);
                // A positive reference m/z takes precedence over q1 as the precursor.
                double precursor = Finite(reference) && reference > 0 ? reference : q1;
                // A blank product column makes the row MS1, but a product that is present must be
                // a positive number.
                if (!Finite(precursor) || precursor <= 0 || (!string.IsNullOrWhiteSpace(productText) && (!Finite(q3) || q3 <= 0)))
                    throw new InvalidDataException("Invalid precursor/product m/z in Scan XIC row " + (row + 1) + ".");
                // Defaults are 50 ppm and an unbounded time window.
                double ppm = Number(value(new[] { "ppm", "toleranceppm" }), 50), start = Number(value(new[] { "start", "starttime", "start_time", "timefrom", "from" }), double.NegativeInfinity), end = Number(value(new[] { "end", "endtime", "end_time", "timeto", "to" }), double.PositiveInfinity);
                if (!Finite(ppm) || ppm <= 0 || ppm >= 1e6) throw new InvalidDataException("Invalid ppm tolerance in Scan XIC row " + (row + 1) + ".");
                // Reversed times are swapped rather than rejected.
                if (start > end) { double t = start; start = end; end = t; }
                polarity = NormalizePolarity(polarity);
                if (polarity != "" && polarity != "+" && polarity != "-") throw new InvalidDataException("Invalid polarity in Scan XIC row " + (row + 1) + ".");
                bool ms2 = Finite(q3) && q3 > 0;
                // An unnamed row is called "XIC " plus its extraction m/z, for example "XIC
                // 500.1".
                result.Add(new Target { Name = string.IsNullOrWhiteSpace(name) ? "XIC " + (ms2 ? q3 : precursor).ToString("G", CultureInfo.InvariantCulture) : name.Trim(), Polarity = polarity, PrecursorMz = precursor, ExtractionMz = ms2 ? q3 : precursor, IsMs2 = ms2, Ppm = ppm, Start = start, End = end });
            }
            if (result.Count == 0) throw new InvalidDataException("No targets were found in the Scan XIC file. Add targets or disable Scan XIC to load Bruker MS1 TIC.");
            return result;
        }
        /// <summary>
        /// The first alias found in the header whose column exists in this row wins. Short rows and
        /// missing columns give an empty string.
        /// </summary>
        private static string Field(List<string> fields, Dictionary<string, int> columns, string[] names)
        {
            foreach (string name in names)
            {
                int i;
                if (columns.TryGetValue(XicSheetUtility.NormalizeHeader(name), out i) && i < fields.Count) return (fields[i] ?? "").Trim();
            }
            return "";
        }
        /// <summary>
        /// Blank text returns the fallback. Invariant parsing is tried first and the current
        /// culture second, so "1,5" reads as 1.5 only under a comma-decimal culture. Text that
        /// parses under neither culture, or that gives an infinite value, throws.
        /// </summary>
        private static double Number(string text, double fallback)
        {
            if (string.IsNullOrWhiteSpace(text)) return fallback;
            double value;
            if ((double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) || double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value)) && Finite(value)) return value;
            throw new InvalidDataException("Invalid numeric value in the Scan XIC file: " + text);
        }
        /// <summary>
        /// Unrecognised text is returned trimmed but otherwise unchanged, so ReadTargets can reject
        /// it.
        /// </summary>
        private static string NormalizePolarity(string text)
        {
            switch ((text ?? "").Trim().ToLowerInvariant())
            {
                case "pos": case "positive": case "+": case "p": return "+";
                case "neg": case "negative": case "-": case "n": return "-";
                default: return (text ?? "").Trim();
            }
        }
        private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
    }
}
