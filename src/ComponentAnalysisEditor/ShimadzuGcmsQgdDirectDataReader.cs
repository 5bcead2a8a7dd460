/*
 * Builds a chart Sample from a Shimadzu GCMS .qgd file by opening it as an OLE structured-storage
 * document through ole32 and reading its binary streams directly. ReadSample opens the "GCMS Raw
 * Data" storage and first loads the stored TIC. It then reads XIC targets from the configured CSV
 * sheet and the mass scale from the "GCMS Data Load Format" storage. Finally it makes one pass
 * over every spectrum, which rebuilds the TIC and fills one accumulator per target. Optional Mz2
 * zero filling makes malformed spectra fatal for the whole sample instead of silently skipped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Arction.Wpf.Charting;

namespace ComponentAnalysisEditor
{
    /// <summary>
    /// Reads Shimadzu GCMS .qgd chromatograms without relying on the proprietary
    /// LabSolutions SDK installation. TIC lives in the GCMS Raw Data storage stream;
    /// XICs are reconstructed from the spectrum streams using the mass scale stored
    /// in the same QGD file.
    /// </summary>
    internal sealed class ShimadzuGcmsQgdDirectDataReader : IDataReader
    {
        /// <summary>
        /// Tolerance used when a target's ppm is missing or not positive.
        /// </summary>
        private const double DefaultPpmTolerance = 50.0;
        /// <summary>
        /// Floor on the half-width of each extraction window in m/z, so low masses at small ppm
        /// still span one nominal mass (±0.5).
        /// </summary>
        private const double MinimumNominalMassHalfWidth = 0.5;
        /// <summary>
        /// Spectrum mass units per m/z when the file stores no usable scale; spectrum masses are
        /// m/z multiplied by this value.
        /// </summary>
        private const double DefaultMassScale = 20.0;
        /// <summary>
        /// Bytes that precede the first 8-byte offset in the "Spectrum Index" stream.
        /// </summary>
        private const int SpectrumIndexHeaderSize = 2;
        /// <summary>
        /// Fixed header size of each spectrum record in "MS Raw Data"; point data starts right
        /// after it.
        /// </summary>
        private const int SpectrumHeaderSize = 32;
        private const string GcmsRawDataStorageName = "GCMS Raw Data";
        private const string GcmsDataLoadFormatStorageName = "GCMS Data Load Format";
        /// <summary>
        /// Used for every storage and stream open: read access with exclusive sharing, the mode
        /// structured storage accepts for opening substorages and streams.
        /// </summary>
        private const uint StgmReadShareExclusive = 0x00000010;

        /// <summary>
        /// Returns null for a missing path, for any exception (including the InvalidDataException
        /// raised when Mz2 zero filling meets bad data), and when neither a TIC nor any XIC was
        /// produced.
        /// </summary>
        public Sample ReadSample(String filePath)
        {
            if (String.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath)) return null;

            try
            {
                var data = new List<CompoundData>();
                // Both COM storages are released by the using blocks before the Sample is built,
                // because every stream is copied into managed byte arrays first.
                using (var qgdFile = StructuredStorageFile.Open(filePath))
                using (var rawDataStorage = qgdFile.OpenStorage(GcmsRawDataStorageName))
                {
                    // The stored TIC is added first so that ReadXicChromatograms can find it at
                    // index 0 and replace it with the TIC summed from spectra.
                    CompoundData tic = ReadTicChromatogram(rawDataStorage);
                    if (tic != null) data.Add(tic);

                    // Failures while reading targets yield an empty list, so a bad sheet still
                    // leaves the TIC chart loadable.
                    List<XicTarget> xicTargets = ReadConfiguredXicTargets();
                    double massScale = ReadMassScale(qgdFile);
                    ReadXicChromatograms(
                        rawDataStorage,
                        xicTargets,
                        massScale,
                        InferAcquisitionPolarity(filePath),
                        data);
                }

                if (data.Count == 0) return null;
                var sample = new Sample(Path.GetFileNameWithoutExtension(filePath), data);
                sample.UpdateMap();
                return sample;
            }
            catch (Exception e)
            {
                // The message is only written to the console, and the caller just sees null.
                Console.WriteLine("Failure ShimadzuGcmsQgdDirectDataReader.ReadSample(): " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Pairs the i-th 4-byte retention time with the i-th 8-byte intensity over the shorter of
        /// the two streams. Entries with negative times are dropped, and negative intensities are
        /// clamped to 0. A time of 90000 becomes X = 1.5 because raw times are divided by 60000 to
        /// give minutes.
        /// </summary>
        private static CompoundData ReadTicChromatogram(StructuredStorageFile rawDataStorage)
        {
            byte[] times = rawDataStorage.ReadStreamBytes("Retention Time");
            byte[] intensities = rawDataStorage.ReadStreamBytes("TIC Data");
            if (times == null || intensities == null || times.Length < 4 || intensities.Length < 8) return null;

            // For example, a 40-byte time stream and a 72-byte TIC stream give min(10, 9) = 9
            // points.
            int count = Math.Min(times.Length / 4, intensities.Length / 8);
            var points = new List<SeriesPoint>(count);
            for (int i = 0; i < count; i++)
            {
                int time = BitConverter.ToInt32(times, i * 4);
                if (time < 0) continue;

                long value = BitConverter.ToInt64(intensities, i * 8);
                points.Add(new SeriesPoint
                {
                    X = time / 60000.0,
                    Y = Math.Max(0.0, value)
                });
            }

            if (points.Count == 0) return null;
            return new CompoundData(new Compound("TIC##Shimadzu GCMS QGD", 0))
            {
                SeriesPoints = points.ToArray(),
                Name = "TIC",
                Comment = "TIC",
                Comment2 = "",
                Q1 = "",
                Q2 = "",
                Q3 = ""
            };
        }

        /// <summary>
        /// Runs one pass over all spectra. Each spectrum is decoded into reused mass and intensity
        /// buffers. Its intensities are summed into a recalculated TIC point, and the same buffers
        /// are used to extract an intensity for every accumulator whose polarity and time window
        /// match. After the pass, the new TIC replaces or precedes the stored one, and each
        /// accumulator with data becomes an XIC appended to data. The XIC's id is its position in
        /// that list.
        /// </summary>
        private static void ReadXicChromatograms(
            StructuredStorageFile rawDataStorage,
            List<XicTarget> targets,
            double massScale,
            string acquisitionPolarity,
            List<CompoundData> data)
        {
            byte[] times = rawDataStorage.ReadStreamBytes("Retention Time");
            byte[] spectrumIndex = rawDataStorage.ReadStreamBytes("Spectrum Index");
            byte[] spectra = rawDataStorage.ReadStreamBytes("MS Raw Data");
            if (times == null || spectrumIndex == null || spectra == null) return;
            if (spectrumIndex.Length < SpectrumIndexHeaderSize + 8 || spectra.Length < SpectrumHeaderSize) return;

            // The spectrum count is limited by both the index entries and the retention times, so
            // every i below indexes both streams.
            int indexedSpectrumCount = (spectrumIndex.Length - SpectrumIndexHeaderSize) / 8;
            int spectrumCount = Math.Min(times.Length / 4, indexedSpectrumCount);
            if (spectrumCount <= 0) return;

            var accumulators = new List<XicAccumulator>();
            // When enabled, an XIC point uses the largest intensity in the mass window instead of
            // the sum.
            bool useBasePeak = AppConfig.GetXicBasePeakEnabled();
            // Zero filling is only active if at least one target has a product m/z. In that case
            // every data error below throws instead of skipping the spectrum.
            bool fillMissingMz2 = AppConfig.GetXicMissingMz2ZeroFillEnabled()
                && targets.Exists(target => target.HasProductMz);
            foreach (XicTarget target in targets)
            {
                bool matchesPolarity = MatchesPolarity(acquisitionPolarity, target.Polarity);
                // A target whose polarity differs from the file's is still kept when zero filling
                // applies to it. It never collects points, so it reaches the zero-fill step as
                // having no mass data.
                if (!matchesPolarity && !(fillMissingMz2 && target.HasProductMz)) continue;

                double extractionMz = target.ExtractionMz;
                if (!IsFinite(extractionMz) || extractionMz <= 0.0) continue;

                double ppm = target.Ppm > 0.0 ? target.Ppm : DefaultPpmTolerance;
                // The window is ppm-based but never narrower than ±0.5 m/z. For example, m/z 100
                // at 50 ppm gives 0.005, so 0.5 is used. With scale 20, that gives ceil(99.5*20) =
                // 1990 to ceil(100.5*20) = 2010.
                double nominalHalfWidth = Math.Max(extractionMz * ppm / 1000000.0, MinimumNominalMassHalfWidth);
                int lowerMass = ToSpectrumMass(extractionMz - nominalHalfWidth, massScale);
                int upperMass = ToSpectrumMass(extractionMz + nominalHalfWidth, massScale);
                // ExtractXicIntensity needs lower ≤ upper, so the bounds are swapped if they come
                // out reversed.
                if (upperMass < lowerMass)
                {
                    int swap = lowerMass;
                    lowerMass = upperMass;
                    upperMass = swap;
                }

                accumulators.Add(new XicAccumulator(target, lowerMass, upperMass, spectrumCount)
                {
                    MatchesAcquisitionPolarity = matchesPolarity
                });
            }

            // These buffers only grow and are reused across spectra. Only the first pointCount
            // entries belong to the current spectrum.
            var retainedMasses = new ushort[0];
            var retainedIntensities = new double[0];
            var ticPoints = new List<SeriesPoint>(spectrumCount);
            // Retention-time range of empty spectra seen while zero filling. The values stay
            // infinite if none are found.
            double zeroMinimum = double.PositiveInfinity;
            double zeroMaximum = double.NegativeInfinity;
            for (int i = 0; i < spectrumCount; i++)
            {
                int time = BitConverter.ToInt32(times, i * 4);
                if (time < 0)
                {
                    if (fillMissingMz2) throw new InvalidDataException("Invalid QGD retention time; Mz2 zero filling was not applied.");
                    continue;
                }

                // Each index entry is an absolute byte offset into "MS Raw Data". It must leave
                // room for the full 32-byte header before any header field is read.
                long rawOffset = BitConverter.ToInt64(spectrumIndex, SpectrumIndexHeaderSize + i * 8);
                if (rawOffset < 0 || rawOffset > spectra.Length - SpectrumHeaderSize)
                {
                    if (fillMissingMz2) throw new InvalidDataException("Invalid QGD spectrum offset; Mz2 zero filling was not applied.");
                    continue;
                }

                int offset = (int)rawOffset;
                // The format value, 1 to 4, is the byte width of each point's intensity, following
                // its 2-byte mass.
                int intensityFormat = BitConverter.ToUInt16(spectra, offset + 20);
                int pointCount = BitConverter.ToUInt16(spectra, offset + 22);
                // With zero filling, an empty spectrum is not an error. Only its time is recorded,
                // and it adds no TIC or XIC point.
                if (fillMissingMz2 && pointCount == 0)
                {
                    double timeMinutes = time / 60000.0;
                    zeroMinimum = Math.Min(zeroMinimum, timeMinutes);
                    zeroMaximum = Math.Max(zeroMaximum, timeMinutes);
                    continue;
                }
                if (fillMissingMz2 && (intensityFormat < 1 || intensityFormat > 4))
                {
                    throw new InvalidDataException("Invalid QGD intensity format; Mz2 zero filling was not applied.");
                }
                if (intensityFormat < 1 || intensityFormat > 4 || pointCount <= 0) continue;

                // For example, format 3 with 100 points gives 5 bytes per point, so the record
                // spans 32 + 500 bytes from its offset.
                int intensityByteCount = 2 + intensityFormat;
                long spectrumLength = SpectrumHeaderSize + (long)pointCount * intensityByteCount;
                if (rawOffset + spectrumLength > spectra.Length)
                {
                    if (fillMissingMz2) throw new InvalidDataException("Incomplete QGD spectrum; Mz2 zero filling was not applied.");
                    continue;
                }

                if (retainedMasses.Length < pointCount)
                {
                    retainedMasses = new ushort[pointCount];
                    retainedIntensities = new double[pointCount];
                }

                // This header value is subtracted from every raw intensity in the spectrum, and
                // results below zero are clamped. A raw value of 1500 with 200 gives 1300, and a
                // raw value of 100 gives 0.
                int offsetValue = BitConverter.ToUInt16(spectra, offset + 10);
                int position = offset + SpectrumHeaderSize;
                double totalSpectrumIntensity = 0.0;
                for (int point = 0; point < pointCount; point++)
                {
                    retainedMasses[point] = BitConverter.ToUInt16(spectra, position);
                    long rawIntensity = ReadUnsignedLittleEndian(spectra, position + 2, intensityFormat);
                    retainedIntensities[point] = Math.Max(0.0, rawIntensity - offsetValue);
                    totalSpectrumIntensity += retainedIntensities[point];
                    position += intensityByteCount;
                }

                // This TIC point is added even when no target matches, so the recalculated TIC
                // covers every readable spectrum.
                double timeMinutesForSpectrum = time / 60000.0;
                ticPoints.Add(new SeriesPoint
                {
                    X = timeMinutesForSpectrum,
                    Y = totalSpectrumIntensity
                });

                foreach (XicAccumulator accumulator in accumulators)
                {
                    if (!accumulator.MatchesAcquisitionPolarity) continue;
                    // ContainsTime treats infinite Start/End as open bounds, so targets without a
                    // time window collect a point for every spectrum.
                    if (!accumulator.Target.ContainsTime(timeMinutesForSpectrum)) continue;

                    bool foundMass;
                    double intensity = ExtractXicIntensity(
                        retainedMasses,
                        retainedIntensities,
                        pointCount,
                        accumulator.LowerMass,
                        accumulator.UpperMass,
                        useBasePeak,
                        out foundMass);
                    // A point is added even when no mass fell in the window, with intensity 0.
                    // HasMassData records whether any spectrum ever had a mass in range.
                    accumulator.HasMassData = accumulator.HasMassData || foundMass;
                    accumulator.Points.Add(new SeriesPoint
                    {
                        X = timeMinutesForSpectrum,
                        Y = intensity
                    });
                }
            }

            if (ticPoints.Count > 0)
            {
                CompoundData ticChromatogram = CreateTicCompoundData(ticPoints);
                // The stored TIC from ReadTicChromatogram is replaced in place. If it was missing,
                // the new one is inserted at index 0, so the TIC always stays first.
                if (data.Count > 0 && String.Equals(data[0].Name, "TIC", StringComparison.OrdinalIgnoreCase))
                {
                    data[0] = ticChromatogram;
                }
                else
                {
                    data.Insert(0, ticChromatogram);
                }
            }

            double defaultMinimum = zeroMinimum;
            double defaultMaximum = zeroMaximum;
            // The default range passed to zero filling spans both empty spectra and every spectrum
            // that produced a TIC point.
            if (fillMissingMz2)
            {
                foreach (SeriesPoint point in ticPoints)
                {
                    defaultMinimum = Math.Min(defaultMinimum, point.X);
                    defaultMaximum = Math.Max(defaultMaximum, point.X);
                }
            }

            foreach (XicAccumulator accumulator in accumulators)
            {
                bool filledMissingMz2 = false;
                if (!accumulator.HasMassData)
                {
                    // Targets that never matched a mass are dropped, unless zero filling applies.
                    // In that case their zero-valued points are discarded before filling.
                    if (!fillMissingMz2 || !accumulator.Target.HasProductMz) continue;
                    accumulator.Points.Clear();
                }

                if (fillMissingMz2)
                {
                    filledMissingMz2 = XicMissingMz2Data.FillIfMissing(
                        accumulator.Target.HasProductMz,
                        accumulator.Points,
                        defaultMinimum,
                        defaultMaximum,
                        accumulator.Target.Start,
                        accumulator.Target.End);
                }

                // Targets with no points are skipped, because an XIC needs at least one point.
                if (accumulator.Points.Count == 0) continue;

                // data.Count at this moment becomes the compound id, so ids follow the order in
                // which chromatograms are appended.
                CompoundData chromatogram = CreateXicCompoundData(accumulator.Target, accumulator.Points, data.Count);
                if (chromatogram != null)
                {
                    // The Comment2 marker records whether zero filling actually produced this
                    // XIC's points.
                    chromatogram.Comment2 = XicMissingMz2Data.MarkComment(chromatogram.Comment2, filledMissingMz2);
                    data.Add(chromatogram);
                }
            }
        }

        /// <summary>
        /// Needs the first pointCount masses sorted in ascending order. It binary-searches the
        /// first mass ≥ lowerMass, then walks forward while masses stay ≤ upperMass. For example,
        /// masses [1980, 1995, 2005, 2020] with a window of 1990–2010 start at index 1 and combine
        /// indexes 1 and 2. If nothing is in range, the result is 0 and foundMass is false.
        /// </summary>
        private static double ExtractXicIntensity(
            ushort[] masses,
            double[] intensities,
            int pointCount,
            int lowerMass,
            int upperMass,
            bool useBasePeak,
            out bool foundMass)
        {
            int index = LowerBound(masses, pointCount, lowerMass);
            double value = 0.0;
            foundMass = false;
            while (index < pointCount && masses[index] <= upperMass)
            {
                value = useBasePeak ? Math.Max(value, intensities[index]) : value + intensities[index];
                foundMass = true;
                index++;
            }

            return value;
        }

        /// <summary>
        /// Builds the same TIC compound shape as ReadTicChromatogram, so the replacement is
        /// indistinguishable apart from its points.
        /// </summary>
        private static CompoundData CreateTicCompoundData(List<SeriesPoint> points)
        {
            return new CompoundData(new Compound("TIC##Shimadzu GCMS QGD", 0))
            {
                SeriesPoints = points.ToArray(),
                Name = "TIC",
                Comment = "TIC",
                Comment2 = "",
                Q1 = "",
                Q2 = "",
                Q3 = ""
            };
        }

        /// <summary>
        /// The compound key is "name##comment". The comment carries the extraction m/z, the ppm and
        /// any recognised polarity, and Q1/Q3 hold the precursor and product m/z as invariant
        /// strings.
        /// </summary>
        private static CompoundData CreateXicCompoundData(XicTarget target, List<SeriesPoint> points, int id)
        {
            if (target == null || points == null || points.Count == 0) return null;

            // An unnamed target is labelled from its extraction m/z, for example "XIC 150.05".
            string name = String.IsNullOrWhiteSpace(target.Name)
                ? "XIC " + FormatMass(target.ExtractionMz)
                : target.Name.Trim();
            var comment = new StringBuilder();
            comment.Append("Shimadzu GCMS XIC m/z=" + FormatMass(target.ExtractionMz));
            comment.Append(" ppm=" + target.Ppm.ToString("G", CultureInfo.InvariantCulture));
            string normalizedPolarity = NormalizePolarity(target.Polarity);
            if (normalizedPolarity.Length > 0) comment.Append(" " + normalizedPolarity);

            return new CompoundData(new Compound(name + "##" + comment.ToString(), id))
            {
                SeriesPoints = points.ToArray(),
                Name = name,
                Comment = name,
                Comment2 = "",
                Q1 = FormatMass(target.PrecursorMz),
                Q2 = "",
                Q3 = target.HasProductMz ? FormatMass(target.Mz2) : ""
            };
        }

        /// <summary>
        /// Returns the first index in values[0..count) whose value is ≥ target, or count if none
        /// is. For [10, 20, 20, 30] and target 20, the result is 1.
        /// </summary>
        private static int LowerBound(ushort[] values, int count, int target)
        {
            int lowerBound = 0;
            int upperBound = count;
            while (lowerBound < upperBound)
            {
                int middle = lowerBound + (upperBound - lowerBound) / 2;
                if (values[middle] < target)
                {
                    lowerBound = middle + 1;
                }
                else
                {
                    upperBound = middle;
                }
            }
            return lowerBound;
        }

        /// <summary>
        /// Assembles 1 to 4 bytes as an unsigned little-endian integer. For example, bytes 0x01,
        /// 0x02 give 0x0201 = 513. The long result cannot go negative for these widths.
        /// </summary>
        private static long ReadUnsignedLittleEndian(byte[] data, int offset, int byteCount)
        {
            long value = 0;
            for (int i = 0; i < byteCount; i++)
            {
                value |= ((long)data[offset + i]) << (8 * i);
            }
            return value;
        }

        /// <summary>
        /// The scale is the unsigned 16-bit value at byte 6 of "Spc Format Param". A short stream,
        /// a zero value or any open failure falls back to DefaultMassScale.
        /// </summary>
        private static double ReadMassScale(StructuredStorageFile storage)
        {
            try
            {
                using (StructuredStorageFile loadFormatStorage = storage.OpenStorage(GcmsDataLoadFormatStorageName))
                {
                    byte[] parameters = loadFormatStorage.ReadStreamBytes("Spc Format Param");
                    if (parameters != null && parameters.Length >= 8)
                    {
                        ushort massScale = BitConverter.ToUInt16(parameters, 6);
                        if (massScale > 0) return massScale;
                    }
                }
            }
            catch
            {
                // Older or edited QGD files may omit the optional format parameter.
            }

            return DefaultMassScale;
        }

        /// <summary>
        /// Converts an m/z to the integer units stored in spectra, rounding up. The result is
        /// clamped to 65535 because stored masses are 16-bit. Non-finite or non-positive input
        /// gives 0.
        /// </summary>
        private static int ToSpectrumMass(double mz, double massScale)
        {
            if (!IsFinite(mz) || mz <= 0.0) return 0;
            double scaled = Math.Ceiling(mz * massScale);
            if (scaled >= ushort.MaxValue) return ushort.MaxValue;
            return (int)scaled;
        }

        /// <summary>
        /// Polarity comes only from the file name. A case-insensitive match of "negative", "_neg",
        /// "-neg" or "nci" anywhere in the name gives "-", and every other name gives "+".
        /// </summary>
        private static string InferAcquisitionPolarity(string filePath)
        {
            var fileName = Path.GetFileNameWithoutExtension(filePath) ?? "";
            var normalized = fileName.ToLowerInvariant();
            return normalized.Contains("negative") ||
                   normalized.Contains("_neg") ||
                   normalized.Contains("-neg") ||
                   normalized.Contains("nci")
                ? "-"
                : "+";
        }

        /// <summary>
        /// A target with no recognised polarity matches any acquisition. Otherwise both sides must
        /// normalise to the same sign.
        /// </summary>
        private static bool MatchesPolarity(string actualPolarity, string requestedPolarity)
        {
            string normalizedRequested = NormalizePolarity(requestedPolarity);
            return normalizedRequested.Length == 0 ||
                   normalizedRequested == NormalizePolarity(actualPolarity);
        }

        /// <summary>
        /// Maps the accepted spellings to "+" or "-". Anything else, including null, becomes the
        /// empty string that MatchesPolarity treats as a wildcard.
        /// </summary>
        private static string NormalizePolarity(string polarity)
        {
            string normalized = (polarity ?? "").Trim().ToLowerInvariant();
            if (normalized == "+" || normalized == "pos" || normalized == "positive" || normalized == "p") return "+";
            if (normalized == "-" || normalized == "neg" || normalized == "negative" || normalized == "n") return "-";
            return "";
        }

        /// <summary>
        /// Any exception while locating or parsing the sheet yields an empty list, and ReadSample
        /// then produces only the TIC.
        /// </summary>
        private static List<XicTarget> ReadConfiguredXicTargets()
        {
            try
            {
                string xicSheetPath = AppConfig.GetXicSheetPathForExtraction();
                if (String.IsNullOrWhiteSpace(xicSheetPath) || !File.Exists(xicSheetPath))
                {
                    return new List<XicTarget>();
                }

                return ReadXicTargetsFromCsv(xicSheetPath);
            }
            catch (Exception e)
            {
                Console.WriteLine("Failure reading GCMS XIC targets: " + e.Message);
                return new List<XicTarget>();
            }
        }

        /// <summary>
        /// The first line is the header. Each later non-blank row becomes a target unless it has no
        /// positive, finite extraction m/z. Within each alias list, the first alias present in the
        /// header wins.
        /// </summary>
        private static List<XicTarget> ReadXicTargetsFromCsv(string path)
        {
            var targets = new List<XicTarget>();
            string[] lines = ReadCsvLines(path);
            if (lines == null || lines.Length == 0) return targets;

            // Column lookup is by normalised header name, so a column is found regardless of
            // position.
            Dictionary<string, int> columns = BuildHeaderMap(XicSheetUtility.ParseCsvLine(lines[0]));

            for (int i = 1; i < lines.Length; i++)
            {
                if (String.IsNullOrWhiteSpace(lines[i])) continue;
                List<string> fields = XicSheetUtility.ParseCsvLine(lines[i]);
                string name = GetCsvField(fields, columns, "targetname", "name", "compound");
                string mzText = GetCsvField(fields, columns,
                    "mz", "mass", "q1", "q1mz", "ms1mz", "ms1m/z", "precursormz", "precursor", "exactmass");
                string mzReferenceText = GetCsvField(fields, columns, "mzref", "reference", "referencemz");
                string mz2Text = GetCsvField(fields, columns,
                    "mz2", "q3", "q3mz", "ms2mz", "ms2m/z", "productmz", "product", "fragmentmz", "fragment");
                string polarity = GetCsvField(fields, columns, "polarity", "ionpolarity");
                string formula = GetCsvField(fields, columns, "molecularformula", "molecular_formula", "formula");
                string precursorIon = GetCsvField(fields, columns, "precursorion", "precursor_ion", "adduct", "ion");

                double mz = ReadDouble(mzText, double.NaN);
                // Formula and precursor-ion columns are passed with mz and polarity by reference,
                // so either value can be replaced before the fallbacks below.
                XicSheetUtility.TryResolveMzAndPolarity(formula, precursorIon, ref mz, ref polarity);
                double mzReference = ReadDouble(mzReferenceText, double.NaN);
                double mz2 = ReadDouble(mz2Text, double.NaN);
                // The precursor comes from mz when it is positive and finite, otherwise from the
                // reference column.
                double precursorMz = IsFinite(mz) && mz > 0.0 ? mz : mzReference;
                // A positive product m/z takes precedence. For example, mz 300.1 with mz2 150
                // extracts at 150, and with mz2 blank it extracts at 300.1.
                double extractionMz = IsFinite(mz2) && mz2 > 0.0 ? mz2 : precursorMz;
                if (!IsFinite(extractionMz) || extractionMz <= 0.0) continue;

                // Ppm falls back to 50 when blank or unparsable. A parsed value ≤ 0 is also
                // replaced by 50 when the target is built.
                double ppm = ReadDouble(GetCsvField(fields, columns, "ppm", "toleranceppm"), DefaultPpmTolerance);
                double start = ReadDouble(
                    GetCsvField(fields, columns, "start", "starttime", "start_time", "timefrom", "from"),
                    double.NegativeInfinity);
                double end = ReadDouble(
                    GetCsvField(fields, columns, "end", "endtime", "end_time", "timeto", "to"),
                    double.PositiveInfinity);
                // Missing bounds stay infinite, which makes the window open on that side. Only two
                // finite bounds given in reverse order are swapped.
                if (IsFinite(start) && IsFinite(end) && start > end)
                {
                    double swap = start;
                    start = end;
                    end = swap;
                }

                // When the precursor is not finite, the extraction m/z must have come from mz2, so
                // Mz then holds the product m/z.
                targets.Add(new XicTarget
                {
                    Name = name,
                    Polarity = polarity,
                    Mz = IsFinite(precursorMz) ? precursorMz : extractionMz,
                    Mz2 = IsFinite(mz2) ? mz2 : double.NaN,
                    Ppm = ppm > 0.0 ? ppm : DefaultPpmTolerance,
                    Start = start,
                    End = end
                });
            }

            return targets;
        }

        /// <summary>
        /// Strict UTF-8 throws on invalid bytes instead of substituting characters, which is what
        /// triggers the fallback.
        /// </summary>
        private static String[] ReadCsvLines(String path)
        {
            try
            {
                return File.ReadAllLines(path, new UTF8Encoding(false, true));
            }
            catch (DecoderFallbackException)
            {
                // Accept CSV files exported by Japanese Excel when they are not UTF-8.
                return File.ReadAllLines(path, Encoding.GetEncoding(932));
            }
        }

        /// <summary>
        /// Header names are normalised and compared case-insensitively. When two columns normalise
        /// to the same name, the first one is kept.
        /// </summary>
        private static Dictionary<String, int> BuildHeaderMap(List<String> header)
        {
            var columns = new Dictionary<String, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < header.Count; i++)
            {
                string normalized = XicSheetUtility.NormalizeHeader(header[i]);
                if (!columns.ContainsKey(normalized)) columns.Add(normalized, i);
            }
            return columns;
        }

        /// <summary>
        /// Returns the trimmed value of the first alias that exists in the header and in this row.
        /// A short row or a missing column gives an empty string, which ReadDouble turns into its
        /// fallback.
        /// </summary>
        private static String GetCsvField(List<String> fields, Dictionary<String, int> columns, params string[] names)
        {
            foreach (string name in names)
            {
                int index;
                if (columns.TryGetValue(XicSheetUtility.NormalizeHeader(name), out index) &&
                    index >= 0 && index < fields.Count)
                {
                    return (fields[index] ?? "").Trim();
                }
            }
            return "";
        }

        /// <summary>
        /// Invariant culture is tried first, then the current culture. Under a comma-decimal
        /// culture, "1,5" fails the invariant parse and then reads as 1.5. Null or blank input
        /// returns the fallback.
        /// </summary>
        private static double ReadDouble(string value, double fallback)
        {
            double parsed;
            if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) &&
                !double.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out parsed))
            {
                return fallback;
            }
            return parsed;
        }

        /// <summary>
        /// Non-positive or non-finite masses format as an empty string, which leaves Q1/Q3 and
        /// labels blank.
        /// </summary>
        private static string FormatMass(double mz)
        {
            if (!IsFinite(mz) || mz <= 0.0) return "";
            return mz.ToString("G", CultureInfo.InvariantCulture);
        }

        private static bool IsFinite(double value)
        {
            return !Double.IsNaN(value) && !Double.IsInfinity(value);
        }

        /// <summary>
        /// One row of the XIC sheet. Mz is the precursor and Mz2 the optional product. Start and
        /// End are minutes, where infinity means unbounded.
        /// </summary>
        private sealed class XicTarget
        {
            public string Name { get; set; }
            public string Polarity { get; set; }
            public double Mz { get; set; }
            public double Mz2 { get; set; }
            public double Ppm { get; set; }
            public double Start { get; set; }
            public double End { get; set; }

            /// <summary>
            /// A product m/z counts only when it is finite and positive. A negative value read from
            /// the sheet is kept in Mz2 but ignored here.
            /// </summary>
            public bool HasProductMz
            {
                get { return IsFinite(Mz2) && Mz2 > 0.0; }
            }

            public double PrecursorMz
            {
                get { return Mz; }
            }

            public double ExtractionMz
            {
                get { return HasProductMz ? Mz2 : PrecursorMz; }
            }

            /// <summary>
            /// Both bounds are inclusive.
            /// </summary>
            public bool ContainsTime(double time)
            {
                return (!IsFinite(Start) || time >= Start) &&
                       (!IsFinite(End) || time <= End);
            }
        }

        /// <summary>
        /// Per-target state for the spectrum pass: the scaled mass window, the collected points,
        /// and flags for polarity match and for whether any spectrum contained a mass in the
        /// window.
        /// </summary>
        private sealed class XicAccumulator
        {
            public XicAccumulator(XicTarget target, int lowerMass, int upperMass, int capacity)
            {
                Target = target;
                LowerMass = lowerMass;
                UpperMass = upperMass;
                Points = new List<SeriesPoint>(capacity);
            }

            public XicTarget Target { get; private set; }
            public int LowerMass { get; private set; }
            public int UpperMass { get; private set; }
            public List<SeriesPoint> Points { get; private set; }
            public bool HasMassData { get; set; }
            public bool MatchesAcquisitionPolarity { get; set; }
        }

        /// <summary>
        /// Owns one COM IStorage reference, which Dispose releases. Substorages opened from it are
        /// separate objects and need their own disposal.
        /// </summary>
        private sealed class StructuredStorageFile : IDisposable
        {
            private IStorage storage;

            private StructuredStorageFile(IStorage storage)
            {
                this.storage = storage;
            }

            /// <summary>
            /// Because the import sets PreserveSig = false, a failing HRESULT throws instead of
            /// returning a null storage.
            /// </summary>
            public static StructuredStorageFile Open(string path)
            {
                StgOpenStorage(path, null, StgmReadShareExclusive, IntPtr.Zero, 0, out IStorage storage);
                return new StructuredStorageFile(storage);
            }

            public StructuredStorageFile OpenStorage(string name)
            {
                storage.OpenStorage(name, null, StgmReadShareExclusive, IntPtr.Zero, 0, out IStorage subStorage);
                return new StructuredStorageFile(subStorage);
            }

            /// <summary>
            /// Copies the entire named stream into a new array. A missing stream throws, and the
            /// stream's COM reference is released in the finally block on every path.
            /// </summary>
            public byte[] ReadStreamBytes(string name)
            {
                System.Runtime.InteropServices.ComTypes.IStream stream = null;
                try
                {
                    storage.OpenStream(name, IntPtr.Zero, StgmReadShareExclusive, 0, out stream);
                    System.Runtime.InteropServices.ComTypes.STATSTG stats;
                    // The flag value 1 skips returning the element name, so only the size is
                    // filled in.
                    stream.Stat(out stats, 1);
                    // Streams larger than a managed array can index are rejected, with the stream
                    // name as the message.
                    if (stats.cbSize < 0 || stats.cbSize > int.MaxValue)
                    {
                        throw new InvalidDataException(name);
                    }

                    var data = new byte[(int)stats.cbSize];
                    if (data.Length > 0)
                    {
                        stream.Read(data, data.Length, IntPtr.Zero);
                    }
                    return data;
                }
                finally
                {
                    if (stream != null) Marshal.ReleaseComObject(stream);
                }
            }

            /// <summary>
            /// Safe to call twice, because the reference is cleared after release.
            /// </summary>
            public void Dispose()
            {
                if (storage != null)
                {
                    Marshal.ReleaseComObject(storage);
                    storage = null;
                }
            }
        }

        /// <summary>
        /// ole32 entry point that opens a compound file. PreserveSig = false converts error
        /// HRESULTs into exceptions.
        /// </summary>
        [DllImport("ole32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
        private static extern void StgOpenStorage(
            string pwcsName,
            IStorage pstgPriority,
            uint grfMode,
            IntPtr snbExclude,
            uint reserved,
            out IStorage ppstgOpen);

        /// <summary>
        /// The GUID is the standard IStorage interface ID. Methods are bound by vtable position, so
        /// every method must stay declared in this order even though only OpenStream, OpenStorage
        /// and Stat are called.
        /// </summary>
        [ComImport]
        [Guid("0000000B-0000-0000-C000-000000000046")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IStorage
        {
            void CreateStream([MarshalAs(UnmanagedType.LPWStr)] string pwcsName, uint grfMode, uint reserved1, uint reserved2, out System.Runtime.InteropServices.ComTypes.IStream ppstm);
            void OpenStream([MarshalAs(UnmanagedType.LPWStr)] string pwcsName, IntPtr reserved1, uint grfMode, uint reserved2, out System.Runtime.InteropServices.ComTypes.IStream ppstm);
            void CreateStorage([MarshalAs(UnmanagedType.LPWStr)] string pwcsName, uint grfMode, uint reserved1, uint reserved2, out IStorage ppstg);
            void OpenStorage([MarshalAs(UnmanagedType.LPWStr)] string pwcsName, IStorage pstgPriority, uint grfMode, IntPtr snbExclude, uint reserved, out IStorage ppstg);
            void CopyTo(uint ciidExclude, IntPtr rgiidExclude, IntPtr snbExclude, IStorage pstgDest);
            void MoveElementTo([MarshalAs(UnmanagedType.LPWStr)] string pwcsName, IStorage pstgDest, [MarshalAs(UnmanagedType.LPWStr)] string pwcsNewName, uint grfFlags);
            void Commit(uint grfCommitFlags);
            void Revert();
            void EnumElements(uint reserved1, IntPtr reserved2, uint reserved3, out object ppenum);
            void DestroyElement([MarshalAs(UnmanagedType.LPWStr)] string pwcsName);
            void RenameElement([MarshalAs(UnmanagedType.LPWStr)] string pwcsOldName, [MarshalAs(UnmanagedType.LPWStr)] string pwcsNewName);
            void SetElementTimes([MarshalAs(UnmanagedType.LPWStr)] string pwcsName, System.Runtime.InteropServices.ComTypes.FILETIME[] pctime, System.Runtime.InteropServices.ComTypes.FILETIME[] patime, System.Runtime.InteropServices.ComTypes.FILETIME[] pmtime);
            void SetClass(ref Guid clsid);
            void SetStateBits(uint grfStateBits, uint grfMask);
            void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG pstatstg, uint grfStatFlag);
        }
    }
}
