/*
 * Reads LC/MS runs stored as an OLE compound file and turns them into chromatograms for a Sample:
 * one extracted-ion trace per target row of the configured XIC CSV sheet, plus optional TIC traces
 * per polarity. ReadSample loads the targets, then ReadCompounds reads the index, profile,
 * centroid, retention and DDA streams in one pass. From those it fits a square-root mass-to-TOF
 * calibration and finds a per-event offset that lines profile bins up with centroid TOFs. It then
 * walks every scan, turns each matching target's ppm window into a TOF range and sums or takes the
 * peak of the decoded profile intensities inside it. Centroid lists are decoded lazily through a
 * cache keyed by loop and event, which is shared by calibration, shift detection and TIC summing.
 */
using Arction.Wpf.Charting;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace ComponentAnalysisEditor
{
    /// <summary>
    /// Stateless apart from the open file inside each call; all helpers are static, so one instance
    /// can serve any number of files.
    /// </summary>
    internal sealed class ShimadzuQtofLcdDataReader
    {
        /// <summary>
        /// Bytes before the payload of each profile or centroid block; stream-length checks and
        /// block parsing both rely on it.
        /// </summary>
        private const int ProfileHeaderSize = 72;
        /// <summary>
        /// Each index record holds an 8-byte offset followed by four 4-byte fields: loop, raw scan,
        /// scan index and event.
        /// </summary>
        private const int IndexRecordSize = 24;
        /// <summary>
        /// Only the first 4 bytes of each retention record are read, as the scan's retention value.
        /// </summary>
        private const int RetentionRecordSize = 12;
        private const int MassParameterHeaderSize = 64;
        private const double DefaultPpmTolerance = 10.0;
        /// <summary>
        /// Stored masses are integers scaled by this factor, so 500123456789 becomes 500.123456789.
        /// </summary>
        private const double NanoMassScale = 1000000000.0;

        /// <summary>
        /// Cheap format probe: it opens the file and checks only stream sizes without decoding
        /// anything. GetLength returns -1 for a missing stream, so every comparison fails and the
        /// file is rejected. Any exception, including a file that is not a compound file, also
        /// yields false.
        /// </summary>
        public static bool CanRead(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath)) return false;
            try
            {
                using (var file = new OleCompoundFile(filePath))
                {
                    return file.GetLength("Mass Parameters") > MassParameterHeaderSize
                        && file.GetLength("Event Information") > 0
                        && file.GetLength("Profile Index") >= IndexRecordSize
                        && file.GetLength("Profile Data") > ProfileHeaderSize
                        && file.GetLength("Retention Time") >= RetentionRecordSize
                        && file.GetLength("Centroid Index") >= IndexRecordSize
                        && file.GetLength("Centroid Data") > ProfileHeaderSize;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns null rather than throwing; the cause is only written to the console, so callers
        /// must treat null as an unreadable file.
        /// </summary>
        public Sample ReadSample(string filePath)
        {
            try
            {
                var targets = ReadConfiguredXicTargets();
                bool includeTic = AppConfig.GetLcdTicEnabled();
                // A run with no targets is still useful when TIC output is on, so the exception is
                // thrown only when both are absent.
                if (targets.Count == 0 && !includeTic) throw new InvalidDataException("The configured XIC sheet has no valid targets.");

                List<CompoundData> compounds;
                // The file is disposed as soon as the streams are parsed; every later step works
                // on in-memory byte arrays.
                using (var file = new OleCompoundFile(filePath)) compounds = ReadCompounds(file, targets, includeTic);
                if (compounds.Count == 0) throw new InvalidDataException("No QTOF XIC chromatograms matched the configured mass range and polarity.");

                var sample = new Sample(Path.GetFileNameWithoutExtension(filePath), compounds);
                sample.UpdateMap();
                return sample;
            }
            catch (Exception ex) { Console.WriteLine("Failure ShimadzuQtofLcdDataReader.ReadSample(): " + ex.Message); return null; }
        }

        /// <summary>
        /// Builds all chromatograms in a single pass over the profile index. Calibration and
        /// profile shifts must exist before the loop, because every scan's target windows and bin
        /// positions depend on them. Scans whose event has no entry in the event table are skipped
        /// entirely.
        /// </summary>
        private static List<CompoundData> ReadCompounds(OleCompoundFile file, List<XicTarget> targets, bool includeTic)
        {
            var events = ShimadzuQtofMetadataReader.ReadEvents(file.Read("Mass Parameters"), MassParameterHeaderSize);
            if (events.Count == 0) throw new InvalidDataException("The QTOF event table is empty.");
            var profileIndexes = ReadIndexes(file.Read("Profile Index"));
            var profileData = file.Read("Profile Data");
            var retentionData = file.Read("Retention Time");
            var centroidIndexes = ReadIndexes(file.Read("Centroid Index"));
            var centroidData = file.Read("Centroid Data");
            // DDA is optional: a missing stream gives null and a malformed one gives an empty
            // list, and either way calibration falls back to profile ranges.
            var ddaResults = ReadDdaResults(file.ReadOptional("DDA"));
            var centroidLookup = BuildIndexLookup(centroidIndexes);
            // Shared by BuildCalibration, DetermineProfileShifts and the TIC step, so each
            // centroid block is decoded at most once per read.
            var centroidCache = new Dictionary<ulong, List<CentroidPoint>>();
            var calibration = BuildCalibration(events, profileIndexes, profileData, centroidIndexes, centroidData, centroidLookup, centroidCache, ddaResults);
            var profileShifts = DetermineProfileShifts(events, profileIndexes, profileData, centroidIndexes, centroidData, centroidLookup, centroidCache);
            var precursorMasses = BuildPrecursorMap(ddaResults);
            double acquisitionStart = double.NaN;
            double acquisitionEnd = double.NaN;
            // The acquisition range is only needed for zero-filling missing MS2 traces; when
            // capture fails, both values stay NaN.
            if (AppConfig.GetXicMissingMz2ZeroFillEnabled())
                TryCaptureAcquisitionRange(events, profileIndexes, profileData, retentionData, out acquisitionStart, out acquisitionEnd);
            // Parallel arrays indexed by target position: the points collected so far and the set
            // of event numbers that contributed to them.
            var pointLists = new List<SeriesPoint>[targets.Count];
            var usedEvents = new HashSet<uint>[targets.Count];
            for (int i = 0; i < targets.Count; i++) { pointLists[i] = new List<SeriesPoint>(); usedEvents[i] = new HashSet<uint>(); }
            var ticByPolarity = new Dictionary<string, List<SeriesPoint>>(StringComparer.OrdinalIgnoreCase);
            bool useBasePeak = AppConfig.GetXicBasePeakEnabled();

            // Guards against streams of unequal length: with 100 index records but 1188 retention
            // bytes (99 records), only 99 scans are processed.
            int count = Math.Min(profileIndexes.Count, retentionData.Length / RetentionRecordSize);
            for (int index = 0; index < count; index++)
            {
                var indexRecord = profileIndexes[index];
                QtofEventParam eventParameter;
                if (!events.TryGetValue(indexRecord.Event, out eventParameter)) continue;
                // The raw retention value is divided by 60000 to get the X coordinate used for
                // both XIC and TIC points.
                double retentionTime = ReadUInt32(retentionData, index * RetentionRecordSize) / 60000.0;
                var matchingWindows = BuildTargetWindows(targets, eventParameter, indexRecord, retentionTime, calibration, precursorMasses);
                bool collectTic = includeTic && eventParameter.AcqMode == QtofAcquisitionMode.Ms;
                // Profile decoding is the expensive part, so scans that no target wants and that
                // need no TIC are skipped before any data is decoded.
                if (matchingWindows.Count == 0 && !collectTic) continue;

                double[] xicValues = null;
                int profileShift;
                ProfileBlock parsedProfile;
                // Events with no detected or borrowed shift produce no XIC points at all, even
                // when their windows match.
                if (matchingWindows.Count > 0 && profileShifts.TryGetValue(indexRecord.Event, out profileShift) && TryReadProfileBlock(profileIndexes, index, profileData, out parsedProfile))
                {
                    double ticValue;
                    // The TIC flag is false here because TIC comes from centroid data below, so
                    // the out value is not used.
                    xicValues = ExtractProfile(profileData, parsedProfile, profileShift, eventParameter.PulserInjectionTimes, matchingWindows, false, useBasePeak, out ticValue);
                }
                if (xicValues != null)
                {
                    for (int mz = 0; mz < matchingWindows.Count; mz++)
                    {
                        int targetIndex = matchingWindows[mz].TargetIndex;
                        // xicValues is ordered like the sorted matchingWindows, so each value is
                        // routed back to its target through TargetIndex.
                        pointLists[targetIndex].Add(new SeriesPoint { X = retentionTime, Y = xicValues[mz] });
                        usedEvents[targetIndex].Add(indexRecord.Event);
                    }
                }
                if (collectTic)
                {
                    // TIC sums the centroid peaks of this scan, scaled like the XIC intensities,
                    // and groups them by the event polarity string.
                    var key = MakeIndexKey(indexRecord.Loop, indexRecord.Event);
                    double ticValue = SumCentroidIntensity(GetCentroidPoints(key, centroidIndexes, centroidData, centroidLookup, centroidCache), eventParameter.PulserInjectionTimes);
                    string polarity = EventPolarity(eventParameter);
                    List<SeriesPoint> ticPoints;
                    if (!ticByPolarity.TryGetValue(polarity, out ticPoints)) { ticPoints = new List<SeriesPoint>(); ticByPolarity.Add(polarity, ticPoints); }
                    ticPoints.Add(new SeriesPoint { X = retentionTime, Y = ticValue });
                }
            }
            return BuildCompoundDataWithMissingMz2(targets, pointLists, usedEvents, includeTic, ticByPolarity, acquisitionStart, acquisitionEnd);
        }

        /// <summary>
        /// All-or-nothing: the range is set only when the index and retention streams have exactly
        /// matching record counts and every scan has a known event and a parseable profile block.
        /// Otherwise both outputs stay NaN and false is returned. The range is the minimum and
        /// maximum retention value, not the first and last.
        /// </summary>
        private static bool TryCaptureAcquisitionRange(Dictionary<uint, QtofEventParam> events, List<IndexRecord> profileIndexes, byte[] profileData, byte[] retentionData, out double acquisitionStart, out double acquisitionEnd)
        {
            acquisitionStart = double.NaN;
            acquisitionEnd = double.NaN;
            // A retention stream whose length is not a whole number of 12-byte records is treated
            // as unreliable, so no range is reported.
            if (profileIndexes == null || profileIndexes.Count == 0 || retentionData == null || retentionData.Length % RetentionRecordSize != 0 || profileIndexes.Count != retentionData.Length / RetentionRecordSize)
                return false;
            double minimum = double.PositiveInfinity;
            double maximum = double.NegativeInfinity;
            try
            {
                for (int index = 0; index < profileIndexes.Count; index++)
                {
                    var indexRecord = profileIndexes[index];
                    ProfileBlock block;
                    if (!events.ContainsKey(indexRecord.Event) || !TryReadProfileBlock(profileIndexes, index, profileData, out block))
                        return false;
                    double retentionTime = ReadUInt32(retentionData, index * RetentionRecordSize) / 60000.0;
                    minimum = Math.Min(minimum, retentionTime);
                    maximum = Math.Max(maximum, retentionTime);
                }
            }
            catch { return false; }
            acquisitionStart = minimum;
            acquisitionEnd = maximum;
            return true;
        }

        /// <summary>
        /// Returns 0 for a scan with no centroid block, so such a scan still adds a TIC point of
        /// zero.
        /// </summary>
        private static double SumCentroidIntensity(List<CentroidPoint> centroid, uint pulserInjectionTimes)
        {
            double ticValue = 0;
            if (centroid == null) return ticValue;
            foreach (var point in centroid) ticValue += ScaleIntensity(point.Intensity, pulserInjectionTimes);
            return ticValue;
        }

        /// <summary>
        /// Only InvalidDataException is swallowed; any other exception from the metadata reader
        /// still propagates.
        /// </summary>
        private static List<QtofDdaResultInfo> ReadDdaResults(byte[] data)
        {
            try { return ShimadzuQtofMetadataReader.ReadDdaResults(data); }
            catch (InvalidDataException) { return new List<QtofDdaResultInfo>(); }
        }

        /// <summary>
        /// Maps each dependent MS2 scan, keyed by loop and event, to the precursor masses selected
        /// for it. BuildTargetWindows uses the map to keep MS2 targets only on scans that isolated
        /// a matching precursor.
        /// </summary>
        private static Dictionary<ulong, List<double>> BuildPrecursorMap(List<QtofDdaResultInfo> ddaResults)
        {
            var result = new Dictionary<ulong, List<double>>();
            foreach (var ddaResult in ddaResults)
            {
                foreach (var scanInfo in ddaResult.ScanInfo)
                {
                    // Loop 0 is skipped because the key is built from ScanLoopNo - 1, and a
                    // negative event number cannot be a key.
                    if (scanInfo.ScanLoopNo == 0 || scanInfo.DependentEventNo < 0) continue;
                    // The DDA loop number is reduced by one before it becomes the key used by
                    // index records.
                    var key = MakeIndexKey(scanInfo.ScanLoopNo - 1, (uint)scanInfo.DependentEventNo);
                    List<double> masses;
                    // A key is created even when no valid mass follows, leaving an empty list;
                    // BuildTargetWindows treats an empty list like a missing one.
                    if (!result.TryGetValue(key, out masses)) { masses = new List<double>(); result.Add(key, masses); }
                    foreach (var precursor in scanInfo.PrecursorInfo)
                    {
                        double mass = precursor.PrecursorMz1Nmz / NanoMassScale;
                        if (IsFinite(mass) && mass > 0) masses.Add(mass);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Fits TOF = slope * sqrt(mass) + intercept. The first source is DDA: each precursor's
        /// reported intensity is matched to the one survey-scan centroid peak with exactly that
        /// intensity, giving a mass/TOF pair. If that fit fails, each event's start and end m/z are
        /// paired with the first and last TOF of that event's first readable profile block. Throws
        /// when neither source gives two usable points with distinct masses.
        /// </summary>
        private static Calibration BuildCalibration(Dictionary<uint, QtofEventParam> events, List<IndexRecord> profileIndexes, byte[] profileData, List<IndexRecord> centroidIndexes, byte[] centroidData, Dictionary<ulong, int> centroidLookup, Dictionary<ulong, List<CentroidPoint>> centroidCache, List<QtofDdaResultInfo> ddaResults)
        {
            Calibration calibration;
            var points = new List<CalibrationPoint>();
            foreach (var ddaResult in ddaResults)
            {
                foreach (var scanInfo in ddaResult.ScanInfo)
                {
                    if (scanInfo.ScanLoopNo == 0 || ddaResult.SurveyEventNo < 0) continue;
                    var centroid = GetCentroidPoints(MakeIndexKey(scanInfo.ScanLoopNo - 1, (uint)ddaResult.SurveyEventNo), centroidIndexes, centroidData, centroidLookup, centroidCache);
                    if (centroid == null || centroid.Count == 0) continue;
                    var intensities = BuildUniqueIntensityMap(centroid);
                    foreach (var precursor in scanInfo.PrecursorInfo)
                    {
                        // Centroid intensities are uint, so a larger precursor intensity can never
                        // match and is skipped before the narrowing cast.
                        if (precursor.PrecursorIntensity > uint.MaxValue) continue;
                        uint intensity = (uint)precursor.PrecursorIntensity;
                        double mass = precursor.PrecursorMz1Nmz / NanoMassScale;
                        double tof;
                        // A pair is kept only when the intensity is unique in the survey scan; see
                        // BuildUniqueIntensityMap.
                        if (mass > 0 && intensities.TryGetValue(intensity, out tof))
                            points.Add(new CalibrationPoint { Mass = mass, Tof = tof });
                    }
                }
            }
            if (TryFitCalibration(points, out calibration))
            {
                Calibration refined;
                // Points more than 2 TOF units from the first fit are dropped and the rest
                // refitted; if fewer than two remain or the refit fails, the first fit is kept.
                var inliers = new List<CalibrationPoint>(points.Where(point => Math.Abs(point.Tof - calibration.ToTof(point.Mass)) <= 2.0));
                if (TryFitCalibration(inliers, out refined)) return refined;
                return calibration;
            }
            points.Clear();
            // Only the first readable block of each event contributes, so one event gives exactly
            // two points.
            var usedProfileEvents = new HashSet<uint>();
            for (int index = 0; index < profileIndexes.Count; index++)
            {
                var indexRecord = profileIndexes[index];
                QtofEventParam eventParameter;
                ProfileBlock block;
                if (usedProfileEvents.Contains(indexRecord.Event) || !events.TryGetValue(indexRecord.Event, out eventParameter) || !TryReadProfileBlock(profileIndexes, index, profileData, out block)) continue;
                double startMass = eventParameter.StartMz / NanoMassScale;
                double endMass = eventParameter.EndMz / NanoMassScale;
                // Events with a zero or reversed mass range are skipped so they cannot add
                // degenerate points.
                if (startMass <= 0 || endMass <= startMass) continue;
                points.Add(new CalibrationPoint { Mass = startMass, Tof = block.StartTof });
                points.Add(new CalibrationPoint { Mass = endMass, Tof = block.EndTof });
                usedProfileEvents.Add(indexRecord.Event);
            }
            if (!TryFitCalibration(points, out calibration)) throw new InvalidDataException("The QTOF mass calibration could not be determined.");
            return calibration;
        }

        /// <summary>
        /// Maps intensity to TOF for intensities that occur exactly once. For intensities 500, 700,
        /// 500 the result holds only 700, and the duplicates set keeps a third 500 from being
        /// re-added.
        /// </summary>
        private static Dictionary<uint, double> BuildUniqueIntensityMap(List<CentroidPoint> centroid)
        {
            var result = new Dictionary<uint, double>();
            var duplicates = new HashSet<uint>();
            foreach (var point in centroid)
            {
                if (duplicates.Contains(point.Intensity)) continue;
                if (result.ContainsKey(point.Intensity)) { result.Remove(point.Intensity); duplicates.Add(point.Intensity); }
                else result.Add(point.Intensity, point.Tof);
            }
            return result;
        }

        /// <summary>
        /// Ordinary least squares of Tof against sqrt(Mass). For points (100, 1000) and (400,
        /// 2000): x is 10 and 20, meanX 15, meanY 1500, numerator (-5)(-500) + (5)(500) = 5000,
        /// denominator 50, slope 100, intercept 0, so ToTof(225) = 1500.
        /// </summary>
        private static bool TryFitCalibration(IList<CalibrationPoint> points, out Calibration calibration)
        {
            calibration = null;
            if (points == null || points.Count < 2) return false;
            double meanX = points.Average(point => Math.Sqrt(point.Mass));
            double meanY = points.Average(point => point.Tof);
            double numerator = 0, denominator = 0;
            foreach (var point in points)
            {
                double x = Math.Sqrt(point.Mass) - meanX;
                numerator += x * (point.Tof - meanY);
                denominator += x * x;
            }
            // A zero denominator means every point has the same mass, so no line can be fitted.
            if (!IsFinite(denominator) || denominator <= 0) return false;
            double slope = numerator / denominator;
            double intercept = meanY - slope * meanX;
            // A non-positive slope would make TOF fall as mass rises, which ToTof windows cannot
            // use, so the fit is rejected.
            if (!IsFinite(slope) || !IsFinite(intercept) || slope <= 0) return false;
            calibration = new Calibration(slope, intercept);
            return true;
        }

        /// <summary>
        /// Finds, for each event, the integer offset that best aligns its profile bins with its
        /// centroid TOFs. For each event it takes the first scan that has both a centroid list and
        /// a readable profile block and for which TryFindProfileShift succeeds. Events with no such
        /// scan then borrow the rounded mean shift of events with the same acquisition mode, and
        /// remain absent if none exist.
        /// </summary>
        private static Dictionary<uint, int> DetermineProfileShifts(Dictionary<uint, QtofEventParam> events, List<IndexRecord> profileIndexes, byte[] profileData, List<IndexRecord> centroidIndexes, byte[] centroidData, Dictionary<ulong, int> centroidLookup, Dictionary<ulong, List<CentroidPoint>> centroidCache)
        {
            var shifts = new Dictionary<uint, int>();
            foreach (var eventNumber in events.Keys)
            {
                // Scans the whole index for each event, so the cost grows with events times scans;
                // the break stops at the first success.
                for (int index = 0; index < profileIndexes.Count; index++)
                {
                    var indexRecord = profileIndexes[index];
                    if (indexRecord.Event != eventNumber) continue;
                    var centroid = GetCentroidPoints(MakeIndexKey(indexRecord.Loop, indexRecord.Event), centroidIndexes, centroidData, centroidLookup, centroidCache);
                    ProfileBlock block;
                    int shift;
                    if (centroid == null || centroid.Count == 0 || !TryReadProfileBlock(profileIndexes, index, profileData, out block)) continue;
                    uint[] profile = DecodeProfileValues(profileData, block);
                    if (TryFindProfileShift(profile, block.StartTof, centroid, out shift)) { shifts[eventNumber] = shift; break; }
                }
            }
            foreach (var eventItem in events)
            {
                if (shifts.ContainsKey(eventItem.Key)) continue;
                var matching = shifts.Where(item => events.ContainsKey(item.Key) && events[item.Key].AcqMode == eventItem.Value.AcqMode).Select(item => item.Value).ToList();
                // Mean rounded away from zero: shifts 3 and 4 give 3.5, which becomes 4.
                if (matching.Count > 0) shifts[eventItem.Key] = (int)Math.Round(matching.Average(), MidpointRounding.AwayFromZero);
            }
            return shifts;
        }

        /// <summary>
        /// Tries every shift from 0 to 1024 and scores each by the profile intensity found under
        /// the 256 strongest nonzero centroid peaks. A peak maps to bin round(tof - startTof +
        /// shift) and takes the largest value among that bin and its two neighbours. The highest
        /// total wins; equal totals prefer more peaks hit, and a full tie keeps the smaller shift.
        /// </summary>
        private static bool TryFindProfileShift(uint[] profile, uint profileStartTof, List<CentroidPoint> centroid, out int shift)
        {
            shift = 0;
            if (profile == null || profile.Length == 0 || centroid == null || centroid.Count == 0) return false;
            var strongest = centroid.Where(point => point.Intensity != 0).OrderByDescending(point => point.Intensity).Take(256).ToList();
            if (strongest.Count == 0) return false;
            double bestScore = 0;
            int bestOverlap = 0;
            int bestShift = 0;
            for (int current = 0; current <= 1024; current++)
            {
                double score = 0;
                int overlap = 0;
                foreach (var point in strongest)
                {
                    // Example: a peak at TOF 10050.4, start TOF 10000 and shift 3 lands in bin
                    // round(53.4) = 53, so bins 52 to 54 are checked.
                    int profileIndex = (int)Math.Round(point.Tof - profileStartTof + current, MidpointRounding.AwayFromZero);
                    uint best = 0;
                    for (int delta = -1; delta <= 1; delta++)
                    {
                        int checkedIndex = profileIndex + delta;
                        if (checkedIndex >= 0 && checkedIndex < profile.Length) best = Math.Max(best, profile[checkedIndex]);
                    }
                    if (best > 0) { score += best; overlap++; }
                }
                if (score > bestScore || (score == bestScore && overlap > bestOverlap)) { bestScore = score; bestOverlap = overlap; bestShift = current; }
            }
            // No peak landed on a nonzero bin at any shift, so the event gets no shift of its own
            // here.
            if (bestScore <= 0 || bestOverlap == 0) return false;
            shift = bestShift;
            return true;
        }

        /// <summary>
        /// Selects the targets that apply to one scan and converts their ppm windows into TOF
        /// ranges using the calibration. A target applies when its time range contains the scan,
        /// its polarity matches or is blank, and its kind matches the scan: MS1 targets need Ms
        /// events and product-ion targets need MsMs events. The result is sorted by low then high
        /// TOF, which ScanAccumulator relies on.
        /// </summary>
        private static List<TargetWindow> BuildTargetWindows(List<XicTarget> targets, QtofEventParam eventParameter, IndexRecord index, double retentionTime, Calibration calibration, Dictionary<ulong, List<double>> precursorMasses)
        {
            var windows = new List<TargetWindow>();
            string polarity = EventPolarity(eventParameter);
            bool ms1 = eventParameter.AcqMode == QtofAcquisitionMode.Ms;
            bool ms2 = eventParameter.AcqMode == QtofAcquisitionMode.MsMs;
            List<double> precursors;
            precursorMasses.TryGetValue(MakeIndexKey(index.Loop, index.Event), out precursors);
            for (int targetIndex = 0; targetIndex < targets.Count; targetIndex++)
            {
                var target = targets[targetIndex];
                if (!target.ContainsTime(retentionTime) || !MatchesPolarity(polarity, target.Polarity)) continue;
                if (target.HasProductMz ? !ms2 : !ms1) continue;
                // MS2 targets are filtered by precursor only when this scan has known precursors;
                // without DDA information every MsMs scan in range is kept.
                if (target.HasProductMz && precursors != null && precursors.Count > 0 && !precursors.Any(mass => MatchesMass(mass, target.FilterSelectionMz, target.Ppm))) continue;
                double ppm = NormalizePpm(target.Ppm);
                // Example: extraction m/z 500 at 10 ppm gives a tolerance of 0.005, so the window
                // spans 499.995 to 500.005 before conversion to TOF.
                double tolerance = target.ExtractionMz * ppm / 1000000.0;
                double low = Math.Max(0, target.ExtractionMz - tolerance);
                double high = target.ExtractionMz + tolerance;
                windows.Add(new TargetWindow { TargetIndex = targetIndex, LowTof = calibration.ToTof(low), HighTof = calibration.ToTof(high) });
            }
            windows.Sort((left, right) => { int result = left.LowTof.CompareTo(right.LowTof); return result == 0 ? left.HighTof.CompareTo(right.HighTof) : result; });
            return windows;
        }

        /// <summary>
        /// Decodes one run-length-compressed profile block and feeds each nonzero point to a
        /// ScanAccumulator in rising TOF order. Each control word holds a count minus one in its
        /// low byte. When the flag bit is set, the bits above the count give one value repeated
        /// count times. Otherwise the next count words are literal values. Returns one sum (or
        /// peak) per window in the windows' sorted order.
        /// </summary>
        private static double[] ExtractProfile(byte[] data, ProfileBlock block, int profileShift, uint pulserInjectionTimes, List<TargetWindow> windows, bool collectTic, bool useBasePeak, out double tic)
        {
            var accumulator = new ScanAccumulator(windows, pulserInjectionTimes, collectTic, useBasePeak);
            int offset = block.CompressedOffset;
            int end = block.CompressedOffset + block.CompressedLength;
            uint generatedPoints = 0;
            // Decoding stops at the end of the block's bytes or after PointCount points, whichever
            // comes first, so a short block simply yields fewer points.
            while (offset + block.WordSize <= end && generatedPoints < block.PointCount)
            {
                uint word = ReadWord(data, ref offset, block.WordSize);
                // Example with 2-byte words: 0x8A04 has the flag set, count 5 and value 0x0A, so
                // five points of 10; 0x0002 has no flag and means three literal words follow.
                uint wordCount = (word & 0xFF) + 1;
                if ((word & block.FlagMask) != 0)
                {
                    uint repeated = (word & block.RepeatMask) >> 8;
                    // The run is clipped so that a run near the end never writes past PointCount.
                    uint repeatCount = Math.Min(wordCount, block.PointCount - generatedPoints);
                    // Zero runs only advance the position, since empty points add nothing to any
                    // window.
                    if (repeated != 0)
                        for (uint i = 0; i < repeatCount; i++) accumulator.Add((long)block.StartTof + (long)generatedPoints + i - profileShift, repeated);
                    generatedPoints += repeatCount;
                }
                else
                {
                    for (uint i = 0; i < wordCount && offset + block.WordSize <= end && generatedPoints < block.PointCount; generatedPoints++, i++)
                    {
                        uint value = ReadWord(data, ref offset, block.WordSize);
                        if (value != 0) accumulator.Add((long)block.StartTof + (long)generatedPoints - profileShift, value);
                    }
                }
            }
            tic = accumulator.Tic;
            return accumulator.Sums;
        }

        /// <summary>
        /// Runs the same decoding as ExtractProfile but stores every point, zeros included, in a
        /// full array, which TryFindProfileShift then indexes by bin. Positions the data never
        /// reach stay zero.
        /// </summary>
        private static uint[] DecodeProfileValues(byte[] data, ProfileBlock block)
        {
            // The array is indexed by int, so larger counts are rejected instead of overflowing.
            if (block.PointCount > int.MaxValue) throw new InvalidDataException("The QTOF profile spectrum is too large.");
            var values = new uint[(int)block.PointCount];
            int offset = block.CompressedOffset;
            int end = block.CompressedOffset + block.CompressedLength;
            uint generatedPoints = 0;
            while (offset + block.WordSize <= end && generatedPoints < block.PointCount)
            {
                uint word = ReadWord(data, ref offset, block.WordSize);
                uint wordCount = (word & 0xFF) + 1;
                if ((word & block.FlagMask) != 0)
                {
                    uint repeated = (word & block.RepeatMask) >> 8;
                    uint repeatCount = Math.Min(wordCount, block.PointCount - generatedPoints);
                    if (repeated != 0) for (uint i = 0; i < repeatCount; i++) values[(int)(generatedPoints + i)] = repeated;
                    generatedPoints += repeatCount;
                }
                else { for (uint i = 0; i < wordCount && offset + block.WordSize <= end && generatedPoints < block.PointCount; generatedPoints++, i++) values[(int)generatedPoints] = ReadWord(data, ref offset, block.WordSize); }
            }
            return values;
        }

        /// <summary>
        /// Locates one profile block: it runs from its index offset up to the next record's offset,
        /// or to the end of the stream for the last record. It reads word size and TOF range from
        /// the 72-byte header, rounds the point count up to a multiple of 1024 and skips a table
        /// whose size follows from that count. Returns false instead of throwing for bad offsets,
        /// unsupported word sizes or reversed ranges, but checked conversions can still throw on
        /// extreme values.
        /// </summary>
        private static bool TryReadProfileBlock(List<IndexRecord> indexes, int recordNumber, byte[] data, out ProfileBlock block)
        {
            block = null;
            if (recordNumber < 0 || recordNumber >= indexes.Count || data == null) return false;
            long start = indexes[recordNumber].Offset;
            long end = recordNumber + 1 < indexes.Count ? indexes[recordNumber + 1].Offset : data.Length;
            if (start < 0 || end <= start || start + ProfileHeaderSize > data.Length || end > data.Length) return false;
            int profileOffset = checked((int)start);
            uint wordSize = ReadUInt32(data, profileOffset + 36) & 0xFF;
            uint startTof = ReadUInt32(data, profileOffset + 40);
            uint endTof = ReadUInt32(data, profileOffset + 44);
            if ((wordSize != 2 && wordSize != 3 && wordSize != 4) || endTof < startTof) return false;
            uint reportedPoints = checked(endTof - startTof + 1);
            // Example: TOF 1000 to 3499 is 2500 points, rounded up to 3072; 3072 / 1024 = 3, (3 +
            // 3) / 4 = 1, and (1 + 1) * 16 gives 32 bytes of table before the compressed data.
            uint allocatedPoints = checked((reportedPoints + 1023u) / 1024 * 1024);
            uint indexBytes = checked(((allocatedPoints / 1024 + 3) / 4 + 1) * 16);
            long compressedOffset = start + ProfileHeaderSize + indexBytes;
            if (compressedOffset > end) return false;
            block = new ProfileBlock { StartTof = startTof, EndTof = endTof, PointCount = allocatedPoints, WordSize = (int)wordSize, CompressedOffset = checked((int)compressedOffset), CompressedLength = checked((int)(end - compressedOffset)) };
            return true;
        }

        /// <summary>
        /// Parses 24-byte records in stream order; trailing bytes shorter than a record are
        /// ignored, and a null stream gives an empty list.
        /// </summary>
        private static List<IndexRecord> ReadIndexes(byte[] data)
        {
            var result = new List<IndexRecord>();
            if (data == null) return result;
            result.Capacity = data.Length / IndexRecordSize;
            for (int offset = 0; offset + IndexRecordSize <= data.Length; offset += IndexRecordSize)
            {
                ulong rawOffset = ReadUInt64(data, offset);
                // Offsets must fit in a signed long because block bounds are computed as long.
                if (rawOffset > long.MaxValue) throw new InvalidDataException("A QTOF stream offset is invalid.");
                result.Add(new IndexRecord { Offset = (long)rawOffset, Loop = ReadUInt32(data, offset + 8), RawScan = ReadUInt32(data, offset + 12), ScanIndex = ReadUInt32(data, offset + 16), Event = ReadUInt32(data, offset + 20) });
            }
            return result;
        }

        /// <summary>
        /// Maps a loop/event key to its record position; for duplicate keys the first record wins.
        /// </summary>
        private static Dictionary<ulong, int> BuildIndexLookup(List<IndexRecord> indexes)
        {
            var result = new Dictionary<ulong, int>();
            for (int index = 0; index < indexes.Count; index++)
            {
                ulong key = MakeIndexKey(indexes[index].Loop, indexes[index].Event);
                if (!result.ContainsKey(key)) result.Add(key, index);
            }
            return result;
        }

        /// <summary>
        /// Decodes a centroid block on first request and caches the result, including null for a
        /// missing or malformed block, so failures are not retried. The payload holds count 8-byte
        /// TOF values followed by count intensities of wordSize bytes each. Count comes from the
        /// header byte length at offset 24, capped to the bytes actually available.
        /// </summary>
        private static List<CentroidPoint> GetCentroidPoints(ulong key, List<IndexRecord> indexes, byte[] data, Dictionary<ulong, int> lookup, Dictionary<ulong, List<CentroidPoint>> cache)
        {
            List<CentroidPoint> cached;
            if (cache.TryGetValue(key, out cached)) return cached;
            int recordNumber;
            if (!lookup.TryGetValue(key, out recordNumber)) { cache[key] = null; return null; }
            long start = indexes[recordNumber].Offset;
            long end = recordNumber + 1 < indexes.Count ? indexes[recordNumber + 1].Offset : data.Length;
            if (start < 0 || end <= start || start + ProfileHeaderSize > data.Length || end > data.Length) { cache[key] = null; return null; }
            int offset = checked((int)start);
            int reportedBytes = checked((int)ReadUInt32(data, offset + 24));
            int reportedAvailable = checked((int)Math.Min(end - start - ProfileHeaderSize, reportedBytes));
            int wordSize = (int)ReadUInt32(data, offset + 36) & 0xFF;
            if (wordSize != 2 && wordSize != 3 && wordSize != 4) { cache[key] = null; return null; }
            // Example: 110 reported bytes with 3-byte intensities gives 110 / 11 = 10 peaks: 80
            // bytes of TOFs, then 30 bytes of intensities.
            int count = Math.Max(0, reportedAvailable / (8 + wordSize));
            int intensityOffset = offset + ProfileHeaderSize + count * 8;
            if (intensityOffset + count * wordSize > end) { cache[key] = null; return null; }
            var result = new List<CentroidPoint>(count);
            for (int i = 0; i < count; i++)
            {
                ulong bits = ReadUInt64(data, offset + ProfileHeaderSize + i * 8);
                // Each TOF is fixed point: the high 32 bits are the integer part and the low 32
                // bits the fraction, so 0x0000100080000000 is 4096.5.
                double tof = (bits >> 32) + ((uint)bits) / 4294967296.0;
                int reader = intensityOffset + i * wordSize;
                result.Add(new CentroidPoint { Tof = tof, Intensity = ReadWord(data, ref reader, wordSize) });
            }
            cache[key] = result;
            return result;
        }

        private static List<CompoundData> BuildCompoundData(List<XicTarget> targets, List<SeriesPoint>[] pointLists, HashSet<uint>[] usedEvents, bool includeTic, Dictionary<string, List<SeriesPoint>> ticByPolarity)
        {
            return BuildCompoundDataWithMissingMz2(targets, pointLists, usedEvents, includeTic, ticByPolarity, double.NaN, double.NaN);
        }

        /// <summary>
        /// Turns the collected points into CompoundData entries. TIC traces come first, ordered
        /// positive, negative, then any other polarity text, then XIC traces in target-sheet order.
        /// Each compound's index is its position in the result list. Targets that still have no
        /// points after the missing-MS2 fill step are left out.
        /// </summary>
        private static List<CompoundData> BuildCompoundDataWithMissingMz2(List<XicTarget> targets, List<SeriesPoint>[] pointLists, HashSet<uint>[] usedEvents, bool includeTic, Dictionary<string, List<SeriesPoint>> ticByPolarity, double acquisitionStart, double acquisitionEnd)
        {
            var result = new List<CompoundData>();
            if (includeTic)
            {
                foreach (var item in ticByPolarity.Where(value => value.Value != null && value.Value.Count > 0).OrderBy(value => PolaritySortOrder(value.Key)).ThenBy(value => value.Key, StringComparer.OrdinalIgnoreCase))
                {
                    string polarity = NormalizePolarity(item.Key);
                    // The text after "##" becomes the descriptive part of the name, matching the
                    // baseName##comment form used for XIC entries.
                    string ticName = "TIC##Shimadzu QTOF TIC" + (polarity.Length == 0 ? "" : " " + polarity);
                    var compound = new CompoundData(new Compound(ticName, result.Count));
                    compound.Name = ticName;
                    compound.SeriesPoints = item.Value.OrderBy(point => point.X).ToArray();
                    compound.Comment = "TIC";
                    compound.Comment2 = "";
                    result.Add(compound);
                }
            }
            for (int index = 0; index < targets.Count; index++)
            {
                var target = targets[index];
                // The fill step runs before the empty check, so any points it adds decide whether
                // the target is output.
                bool missingDataFilled = XicMissingMz2Data.FillIfMissing(target.HasProductMz, pointLists[index], acquisitionStart, acquisitionEnd, target.Start, target.End);
                var points = pointLists[index].OrderBy(point => point.X).ToArray();
                if (points.Length == 0) continue;
                string baseName = string.IsNullOrWhiteSpace(target.Name) ? "XIC " + FormatMass(target.ExtractionMz) : target.Name.Trim();
                // Contributing event numbers are sorted numerically and listed in the comment, for
                // example "Event=1,3".
                string events = string.Join(",", usedEvents[index].OrderBy(value => value).Select(value => value.ToString(CultureInfo.InvariantCulture)));
                string comment = "Shimadzu QTOF " + (target.HasProductMz ? "MS2 " : "") + "XIC m/z=" + FormatMass(target.ExtractionMz) + " ppm=" + NormalizePpm(target.Ppm).ToString("0.###", CultureInfo.InvariantCulture);
                if (events.Length > 0) comment += " Event=" + events;
                string polarity = NormalizePolarity(target.Polarity);
                if (polarity.Length > 0) comment += " " + polarity;
                string fullName = baseName + "##" + comment;
                var compound = new CompoundData(new Compound(fullName, result.Count));
                compound.Name = fullName;
                compound.SeriesPoints = points;
                compound.Q1 = FormatMass(target.PrecursorMz);
                compound.Q2 = "";
                compound.Q3 = target.HasProductMz ? target.Mz2Text : "";
                compound.Comment = baseName;
                compound.Comment2 = XicMissingMz2Data.MarkComment("", missingDataFilled);
                result.Add(compound);
            }
            return result;
        }

        /// <summary>
        /// A missing or blank sheet path gives no targets, which ReadSample accepts only when TIC
        /// output is enabled.
        /// </summary>
        private static List<XicTarget> ReadConfiguredXicTargets()
        {
            var path = AppConfig.GetXicSheetPathForExtraction();
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return new List<XicTarget>();
            return ReadXicTargetsFromCsv(path);
        }

        /// <summary>
        /// Reads one target per non-blank row after the header. Columns are found by several alias
        /// names. The m/z can be resolved from formula and ion text, and the extracted mass is the
        /// product m/z when positive, else the reference m/z, else the m/z. Rows without a
        /// positive, finite extraction mass are skipped. Missing times mean no bound, a reversed
        /// start and end are swapped, and a non-positive ppm falls back to 10.
        /// </summary>
        private static List<XicTarget> ReadXicTargetsFromCsv(string path)
        {
            var result = new List<XicTarget>();
            var lines = ReadCsvLines(path);
            if (lines.Length == 0) return result;
            var header = BuildHeaderMap(XicSheetUtility.ParseCsvLine(lines[0]));
            for (int lineNumber = 1; lineNumber < lines.Length; lineNumber++)
            {
                if (string.IsNullOrWhiteSpace(lines[lineNumber])) continue;
                var fields = XicSheetUtility.ParseCsvLine(lines[lineNumber]);
                string name = GetCsvField(fields, header, "targetname", "name", "compound");
                string mzText = GetCsvField(fields, header, "mz", "mass", "q1", "q1mz", "ms1mz", "ms1m/z", "precursormz", "precursor", "exactmass");
                string mzRefText = GetCsvField(fields, header, "mzref", "reference", "referencemz");
                string mz2Text = GetCsvField(fields, header, "mz2", "q3", "q3mz", "ms2mz", "ms2m/z", "productmz", "product", "fragmentmz", "fragment");
                string polarity = GetCsvField(fields, header, "polarity", "ionpolarity");
                string formula = GetCsvField(fields, header, "molecularformula", "molecular_formula", "formula");
                string ionText = GetCsvField(fields, header, "precursorion", "precursor_ion", "adduct", "ion");
                double mz = ReadDouble(mzText, double.NaN);
                XicSheetUtility.TryResolveMzAndPolarity(formula, ionText, ref mz, ref polarity);
                double mzRef = ReadDouble(mzRefText, double.NaN);
                double mz2 = ReadDouble(mz2Text, double.NaN);
                double referenceMass = IsFinite(mzRef) && mzRef > 0 ? mzRef : mz;
                double extractionMass = IsFinite(mz2) && mz2 > 0 ? mz2 : referenceMass;
                if (!IsFinite(extractionMass) || extractionMass <= 0) continue;
                double ppm = ReadDouble(GetCsvField(fields, header, "ppm", "toleranceppm"), DefaultPpmTolerance);
                double start = ReadDouble(GetCsvField(fields, header, "start", "starttime", "start_time", "timefrom", "from"), double.NegativeInfinity);
                double end = ReadDouble(GetCsvField(fields, header, "end", "endtime", "end_time", "timeto", "to"), double.PositiveInfinity);
                if (IsFinite(start) && IsFinite(end) && start > end) { double swap = start; start = end; end = swap; }
                if (string.IsNullOrWhiteSpace(name)) name = "XIC " + extractionMass.ToString("G", CultureInfo.InvariantCulture);
                result.Add(new XicTarget { Name = name.Trim(), Polarity = polarity, Mz = IsFinite(mz) ? mz : extractionMass, MzRef = IsFinite(mzRef) ? mzRef : double.NaN, Mz2 = IsFinite(mz2) ? mz2 : double.NaN, Mz2Text = mz2Text, Ppm = ppm > 0 ? ppm : DefaultPpmTolerance, Start = start, End = end });
            }
            return result;
        }

        /// <summary>
        /// Tries strict UTF-8 first, which throws on invalid bytes, and only then re-reads the file
        /// with code page 932.
        /// </summary>
        private static string[] ReadCsvLines(string path)
        {
            try { return File.ReadAllLines(path, new System.Text.UTF8Encoding(false, true)); }
            catch (System.Text.DecoderFallbackException) { return File.ReadAllLines(path, System.Text.Encoding.GetEncoding(932)); }
        }

        /// <summary>
        /// Header names are normalized and compared without case; when two columns normalize alike,
        /// the leftmost wins.
        /// </summary>
        private static Dictionary<string, int> BuildHeaderMap(List<string> header)
        {
            var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int index = 0; index < header.Count; index++)
            {
                string key = XicSheetUtility.NormalizeHeader(header[index]);
                if (!result.ContainsKey(key)) result.Add(key, index);
            }
            return result;
        }

        /// <summary>
        /// Aliases are tried in the order given, and the first one present in the header decides
        /// the value, even if that cell is empty; returns an empty string when none match.
        /// </summary>
        private static string GetCsvField(List<string> fields, Dictionary<string, int> columns, params string[] names)
        {
            foreach (var name in names)
            {
                int index;
                if (columns.TryGetValue(XicSheetUtility.NormalizeHeader(name), out index) && index >= 0 && index < fields.Count) return (fields[index] ?? "").Trim();
            }
            return "";
        }

        private static double ReadDouble(string text, double fallback)
        {
            double value;
            // Invariant culture is tried first, so "1.5" always parses; the current culture is
            // only a fallback for sheets that use local separators.
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) || double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value)) return value;
            return fallback;
        }

        private static string EventPolarity(QtofEventParam eventParameter) { return eventParameter == null || !eventParameter.PolarityPositive ? "-" : "+"; }
        /// <summary>
        /// A blank or unrecognized-empty requested polarity matches every scan.
        /// </summary>
        private static bool MatchesPolarity(string actual, string requested) { string normalized = NormalizePolarity(requested); return normalized.Length == 0 || string.Equals(NormalizePolarity(actual), normalized, StringComparison.OrdinalIgnoreCase); }
        private static bool MatchesMass(double actualMass, double targetMass, double ppm)
        {
            // Missing or non-positive masses count as a match, so incomplete data never filters a
            // scan out.
            if (!IsFinite(actualMass) || !IsFinite(targetMass) || targetMass <= 0) return true;
            double tolerance = targetMass * NormalizePpm(ppm) / 1000000.0;
            return Math.Abs(actualMass - targetMass) <= tolerance;
        }
        /// <summary>
        /// Maps common spellings to "+" or "-"; any other text is returned trimmed and lowercased,
        /// so it only matches the same text.
        /// </summary>
        private static string NormalizePolarity(string value) { string text = (value ?? "").Trim().ToLowerInvariant(); if (text == "+" || text == "pos" || text == "positive" || text == "p") return "+"; if (text == "-" || text == "neg" || text == "negative" || text == "n") return "-"; return text; }
        private static int PolaritySortOrder(string polarity) { string normalized = NormalizePolarity(polarity); if (normalized == "+") return 0; if (normalized == "-") return 1; return 2; }
        private static double NormalizePpm(double ppm) { return IsFinite(ppm) && ppm > 0 ? ppm : DefaultPpmTolerance; }
        private static string FormatMass(double mass) { return IsFinite(mass) ? mass.ToString("G", CultureInfo.InvariantCulture) : ""; }
        private static bool IsFinite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
        /// <summary>
        /// Loop fills the high 32 bits and event the low 32, so loop 5, event 2 becomes
        /// 0x0000000500000002.
        /// </summary>
        private static ulong MakeIndexKey(uint loop, uint eventNumber) { return (((ulong)loop) << 32) | eventNumber; }
        /// <summary>
        /// Little-endian read of 2, 3 or 4 bytes that advances the caller's offset.
        /// </summary>
        private static uint ReadWord(byte[] data, ref int offset, int size) { uint value = 0; for (int i = 0; i < size; i++) value |= ((uint)data[offset++]) << (8 * i); return value; }
        private static uint ReadUInt32(byte[] data, int offset) { return BitConverter.ToUInt32(data, offset); }
        private static ulong ReadUInt64(byte[] data, int offset) { return BitConverter.ToUInt64(data, offset); }
        /// <summary>
        /// Normalizes intensity to 100 injections, rounded away from zero: raw 3 with 8 injections
        /// gives 37.5, which becomes 38. A zero count leaves the raw value unchanged.
        /// </summary>
        private static double ScaleIntensity(uint rawIntensity, uint pulserInjectionTimes) { return pulserInjectionTimes != 0 ? Math.Round(rawIntensity * 100.0 / pulserInjectionTimes, MidpointRounding.AwayFromZero) : rawIntensity; }

        /// <summary>
        /// Accumulates intensity per TOF window in one forward sweep. Callers must pass points in
        /// rising TOF order and windows sorted by LowTof, because windows are opened by a single
        /// advancing pointer and closed for good once passed.
        /// </summary>
        private sealed class ScanAccumulator
        {
            private readonly List<TargetWindow> windows;
            private readonly uint pulserInjectionTimes;
            private readonly bool collectTic;
            private readonly bool useBasePeak;
            /// <summary>
            /// Positions in windows of the windows currently open at the latest TOF; overlapping
            /// windows can be open together.
            /// </summary>
            private readonly List<int> active = new List<int>();
            private int nextWindow;

            public ScanAccumulator(List<TargetWindow> windows, uint pulserInjectionTimes, bool collectTic, bool useBasePeak)
            {
                this.windows = windows;
                this.pulserInjectionTimes = pulserInjectionTimes;
                this.collectTic = collectTic;
                this.useBasePeak = useBasePeak;
                this.Sums = new double[windows.Count];
            }

            public double[] Sums { get; private set; }
            public double Tic { get; private set; }

            /// <summary>
            /// Each point opens all windows whose low edge is at or below its TOF, drops those
            /// whose high edge lies below it, and then adds the point to every open window, or
            /// keeps the larger value when base-peak mode is on.
            /// </summary>
            public void Add(long tof, uint rawIntensity)
            {
                double intensity = ScaleIntensity(rawIntensity, pulserInjectionTimes);
                if (collectTic) Tic += intensity;
                while (nextWindow < windows.Count && windows[nextWindow].LowTof <= tof) { active.Add(nextWindow); nextWindow++; }
                for (int index = active.Count - 1; index >= 0; index--) if (windows[active[index]].HighTof < tof) active.RemoveAt(index);
                for (int index = 0; index < active.Count; index++) { int windowIndex = active[index]; Sums[windowIndex] = useBasePeak ? Math.Max(Sums[windowIndex], intensity) : Sums[windowIndex] + intensity; }
            }
        }

        /// <summary>
        /// Maps a mass to a TOF with a fitted square-root model; negative masses are treated as
        /// zero.
        /// </summary>
        private sealed class Calibration
        {
            private readonly double slope;
            private readonly double intercept;

            public Calibration(double slope, double intercept)
            {
                this.slope = slope;
                this.intercept = intercept;
            }

            public double ToTof(double mass)
            {
                return slope * Math.Sqrt(Math.Max(0, mass)) + intercept;
            }
        }

        private sealed class CalibrationPoint
        {
            public double Mass { get; set; }
            public double Tof { get; set; }
        }

        private sealed class CentroidPoint
        {
            public double Tof { get; set; }
            public uint Intensity { get; set; }
        }

        private sealed class IndexRecord
        {
            public long Offset { get; set; }
            public uint Loop { get; set; }
            public uint RawScan { get; set; }
            public uint ScanIndex { get; set; }
            public uint Event { get; set; }
        }

        /// <summary>
        /// Describes one parsed profile block; PointCount is the rounded-up count, not the header's
        /// TOF span.
        /// </summary>
        private sealed class ProfileBlock
        {
            public uint StartTof { get; set; }
            public uint EndTof { get; set; }
            public uint PointCount { get; set; }
            public int WordSize { get; set; }
            public int CompressedOffset { get; set; }
            public int CompressedLength { get; set; }
            /// <summary>
            /// The top bit of a word marks a repeat run; RepeatMask covers the bits between the
            /// count byte and that flag.
            /// </summary>
            public uint FlagMask { get { return WordSize == 2 ? 0x00008000u : WordSize == 3 ? 0x00800000u : 0x80000000u; } }
            public uint RepeatMask { get { return WordSize == 2 ? 0x00007f00u : WordSize == 3 ? 0x007fff00u : 0x7fffff00u; } }
        }

        private sealed class TargetWindow
        {
            public int TargetIndex { get; set; }
            public double LowTof { get; set; }
            public double HighTof { get; set; }
        }

        /// <summary>
        /// One sheet row; NaN in Mz2 or MzRef means the column was absent or unusable, and infinite
        /// Start or End means an open time bound.
        /// </summary>
        private sealed class XicTarget
        {
            public string Name { get; set; }
            public string Polarity { get; set; }
            public double Mz { get; set; }
            public double MzRef { get; set; }
            public double Mz2 { get; set; }
            public string Mz2Text { get; set; }
            public double Ppm { get; set; }
            public double Start { get; set; }
            public double End { get; set; }
            public bool HasProductMz { get { return IsFinite(Mz2) && Mz2 > 0; } }
            public double PrecursorMz { get { return IsFinite(MzRef) && MzRef > 0 ? MzRef : Mz; } }
            public double FilterSelectionMz { get { return PrecursorMz; } }
            /// <summary>
            /// Product-ion targets extract at the product m/z, while their precursor mass is used
            /// only to filter scans by DDA precursor.
            /// </summary>
            public double ExtractionMz { get { return !HasProductMz ? PrecursorMz : Mz2; } }
            public bool ContainsTime(double time) { return (!IsFinite(Start) || time >= Start) && (!IsFinite(End) || time <= End); }
        }

        /// <summary>
        /// Owns the COM root storage and the "QTFL RawData" substorage that holds all streams read
        /// here; Dispose releases both.
        /// </summary>
        private sealed class OleCompoundFile : IDisposable
        {
            private const uint StgmReadShareExclusive = 0x00000010;
            private IStorage root;
            private IStorage qtflStorage;

            public OleCompoundFile(string path)
            {
                int hr = StgOpenStorage(path, null, StgmReadShareExclusive, IntPtr.Zero, 0, out root);
                if (hr != 0) Marshal.ThrowExceptionForHR(hr);
                hr = root.OpenStorage("QTFL RawData", null, StgmReadShareExclusive, IntPtr.Zero, 0, out qtflStorage);
                // Releases the root already opened before rethrowing, since the constructor's
                // caller never receives an object to dispose.
                if (hr != 0) { Dispose(); Marshal.ThrowExceptionForHR(hr); }
            }

            [DllImport("ole32.dll", CharSet = CharSet.Unicode)]
            private static extern int StgOpenStorage(string name, IStorage priority, uint mode, IntPtr exclude, uint reserved, out IStorage storage);

            /// <summary>
            /// Returns -1 when the stream cannot be opened, which CanRead relies on to reject
            /// files.
            /// </summary>
            public long GetLength(string streamName)
            {
                IStream stream = OpenStream(streamName, false);
                if (stream == null) return -1;
                try { System.Runtime.InteropServices.ComTypes.STATSTG stat; stream.Stat(out stat, 1); return stat.cbSize; }
                finally { Marshal.FinalReleaseComObject(stream); }
            }

            public byte[] Read(string streamName)
            {
                IStream stream = OpenStream(streamName, true);
                try { return ReadAll(stream); }
                finally { Marshal.FinalReleaseComObject(stream); }
            }

            /// <summary>
            /// Like Read, but returns null instead of throwing when the stream cannot be opened.
            /// </summary>
            public byte[] ReadOptional(string streamName)
            {
                IStream stream = OpenStream(streamName, false);
                if (stream == null) return null;
                try { return ReadAll(stream); }
                finally { Marshal.FinalReleaseComObject(stream); }
            }

            private IStream OpenStream(string streamName, bool required)
            {
                IStream stream;
                int hr = qtflStorage.OpenStream(streamName, IntPtr.Zero, StgmReadShareExclusive, 0, out stream);
                if (hr == 0) return stream;
                if (required) Marshal.ThrowExceptionForHR(hr);
                return null;
            }

            /// <summary>
            /// Reads the whole stream in chunks of at most 1 MiB. It stops early if a read returns
            /// no bytes, and the array is then trimmed to what was actually read.
            /// </summary>
            private static byte[] ReadAll(IStream stream)
            {
                System.Runtime.InteropServices.ComTypes.STATSTG stat;
                stream.Stat(out stat, 1);
                if (stat.cbSize < 0 || stat.cbSize > int.MaxValue) throw new InvalidDataException("A QTOF stream is too large to read.");
                byte[] data = new byte[(int)stat.cbSize];
                IntPtr read = Marshal.AllocCoTaskMem(sizeof(int));
                try
                {
                    int offset = 0;
                    while (offset < data.Length)
                    {
                        int requested = Math.Min(1024 * 1024, data.Length - offset);
                        byte[] chunk = new byte[requested];
                        stream.Read(chunk, requested, read);
                        int actual = Marshal.ReadInt32(read);
                        if (actual <= 0) break;
                        Buffer.BlockCopy(chunk, 0, data, offset, actual);
                        offset += actual;
                    }
                    if (offset != data.Length) Array.Resize(ref data, offset);
                    return data;
                }
                finally { Marshal.FreeCoTaskMem(read); }
            }

            /// <summary>
            /// Releases the substorage before its parent and clears both fields, so a second call
            /// does nothing.
            /// </summary>
            public void Dispose()
            {
                if (qtflStorage != null) { Marshal.FinalReleaseComObject(qtflStorage); qtflStorage = null; }
                if (root != null) { Marshal.FinalReleaseComObject(root); root = null; }
            }

            [ComImport]
            [Guid("0000000B-0000-0000-C000-000000000046")]
            [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
            private interface IStorage
            {
                [PreserveSig] int CreateStream(string name, uint mode, uint reserved1, uint reserved2, out IStream stream);
                [PreserveSig] int OpenStream(string name, IntPtr reserved1, uint mode, uint reserved2, out IStream stream);
                [PreserveSig] int CreateStorage(string name, uint mode, uint reserved1, uint reserved2, out IStorage storage);
                [PreserveSig] int OpenStorage(string name, IStorage priority, uint mode, IntPtr exclude, uint reserved, out IStorage storage);
            }
        }
    }
}
