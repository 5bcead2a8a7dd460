/*
 * Loads an ANDI-MS netCDF file into a Sample. NetCdfFile parses the header once from the whole
 * byte array and decodes variables on demand. The TIC comes from scan times, converted from
 * seconds to minutes, paired with total intensities. When Scan-XIC extraction is configured, one
 * trace per sheet target is then added through Xic, which is shared with other readers and works
 * on XicScan slices. Any failure is written to the console and yields null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Arction.Wpf.Charting;

namespace ComponentAnalysisEditor
{
    /// <summary>
    /// Reads ANDI-MS (.cdf, netCDF-3 classic or 64-bit offset): the TIC from scan_acquisition_time (s) and
    /// total_intensity, and Scan-XIC targets from scan_index/point_count/mass_values/intensity_values.
    /// </summary>
    internal sealed class NetCDFDataReader : IDataReader
    {
        private const double DefaultPpmTolerance = 50.0;

        public Sample ReadSample(string filePath)
        {
            // A missing or blank path returns null instead of throwing.
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath)) return null;
            try
            {
                var file = new NetCdfFile(File.ReadAllBytes(filePath));
                double[] times = file.Read("scan_acquisition_time");
                double[] tic = file.Read("total_intensity");
                var data = new List<CompoundData>();
                // The TIC length is the shorter of the two arrays.
                int count = Math.Min(times.Length, tic.Length);
                var points = new SeriesPoint[count];
                for (int i = 0; i < count; i++)
                {
                    // Seconds become minutes; for example, 90 s becomes 1.5.
                    points[i].X = times[i] / 60.0;
                    points[i].Y = tic[i];
                }
                data.Add(new CompoundData(new Compound("TIC##NetCDF", 0)) { SeriesPoints = points, Name = "TIC", Comment = "TIC", Comment2 = "", Q1 = "", Q2 = "", Q3 = "" });
                // Each XIC scan takes its time from the TIC points, so target Start/End are
                // compared in minutes.
                ReadXicChromatograms(file, points, data);
                var sample = new Sample(Path.GetFileNameWithoutExtension(filePath), data);
                sample.UpdateMap();
                return sample;
            }
            catch (Exception e)
            {
                Console.WriteLine("Failure NetCDFDataReader.ReadSample(): " + e.Message);
                return null;
            }
        }

        private static void ReadXicChromatograms(NetCdfFile file, SeriesPoint[] tic, List<CompoundData> data)
        {
            // Without Scan-XIC enabled and an existing sheet, the sample holds only the TIC.
            string sheet = AppConfig.GetScanXicEnabled() ? AppConfig.GetXicSheetPathForExtraction() : null;
            if (string.IsNullOrWhiteSpace(sheet) || !File.Exists(sheet) || tic.Length == 0) return;
            // These variables are read only past the checks, so a file that lacks them still loads
            // when XIC is off. With XIC on, a missing variable throws and ReadSample returns null.
            double[] scanIndex = file.Read("scan_index"), pointCount = file.Read("point_count");
            double[] masses = file.Read("mass_values"), intensities = file.Read("intensity_values");
            var scans = new List<XicScan>();
            // Every scan shares the full mass and intensity arrays and is sliced by Offset/Count.
            // The scan count is bounded by the shortest of the three arrays.
            for (int scan = 0; scan < tic.Length && scan < scanIndex.Length && scan < pointCount.Length; scan++)
                scans.Add(new XicScan { Time = tic[scan].X, Masses = masses, Intensities = intensities, Offset = (int)scanIndex[scan], Count = (int)pointCount[scan] });
            foreach (XicSheetUtility.XicTarget target in XicSheetUtility.ReadXicTargets())
            {
                // data.Count gives the XICs indices 1, 2, … after the TIC. The acquisition range
                // runs from the first to the last TIC time.
                CompoundData xic = Xic(target, "NetCDF XIC", target.Name, data.Count, scans, tic[0].X, tic[tic.Length - 1].X);
                if (xic != null) data.Add(xic);
            }
        }

        // One Scan-XIC target's trace (also mzML's): per scan within Start/End the summed (base peak when configured) intensity
        // within the ppm or Da window around ExtractionMz; a missing MS2 target zero-filled as configured; null when empty.
        internal static CompoundData Xic(XicSheetUtility.XicTarget target, string kind, string comment, int index, List<XicScan> scans, double acquisitionStart, double acquisitionEnd)
        {
            // A positive Da tolerance takes precedence. Otherwise the ppm width applies: 500 m/z
            // at 10 ppm gives ±0.005.
            double halfWidth = target.ToleranceDa > 0 ? target.ToleranceDa : target.ExtractionMz * target.Ppm / 1000000.0;
            bool basePeak = AppConfig.GetXicBasePeakEnabled();
            var points = new List<SeriesPoint>();
            bool found = false;
            foreach (XicScan scan in scans)
            {
                // Scans outside Start/End give no point; scans inside give one even when nothing
                // matches (Y = 0).
                if (scan.Time < target.Start || scan.Time > target.End) continue;
                double value = 0;
                // The slice end is clamped to both array lengths, so an oversized Count cannot
                // overrun them.
                int end = Math.Min(scan.Masses.Length, Math.Min(scan.Intensities.Length, scan.Offset + scan.Count));
                for (int i = scan.Offset; i < end; i++)
                {
                    if (Math.Abs(scan.Masses[i] - target.ExtractionMz) > halfWidth) continue;
                    // With intensities 100 and 300 inside the window, base-peak mode gives 300 and
                    // summing gives 400.
                    value = basePeak ? Math.Max(value, scan.Intensities[i]) : value + scan.Intensities[i];
                    found = true;
                }
                points.Add(new SeriesPoint { X = scan.Time, Y = value });
            }
            // If no scan had any mass in the window, the trace is emptied. FillIfMissing may then
            // refill it, and its result is recorded in Comment2.
            if (!found) points.Clear();
            bool filled = XicMissingMz2Data.FillIfMissing(target.HasProductMz, points, acquisitionStart, acquisitionEnd, target.Start, target.End);
            if (points.Count == 0) return null;
            string mass = target.ExtractionMz.ToString("G", CultureInfo.InvariantCulture);
            // For example: "NetCDF XIC m/z=500.1 ppm=10", or "… Da=0.02" when a Da tolerance is
            // set.
            string name = kind + " m/z=" + mass + (target.ToleranceDa > 0 ? " Da=" + target.ToleranceDa.ToString("G", CultureInfo.InvariantCulture) : " ppm=" + target.Ppm.ToString("G", CultureInfo.InvariantCulture));
            return new CompoundData(new Compound(target.Name + "##" + name, index) { Mass_type = target.Polarity })
            {
                SeriesPoints = points.ToArray(),
                Name = target.Name,
                Comment = comment,
                Comment2 = XicMissingMz2Data.MarkComment("", filled),
                Q1 = target.Mz > 0 ? target.Mz.ToString("G", CultureInfo.InvariantCulture) : "",
                Q2 = "",
                Q3 = target.HasProductMz ? mass : ""
            };
        }

        // One scan's points: Masses/Intensities[Offset .. Offset+Count); MS level, polarity and precursor m/z where the file gives them (mzML).
        internal sealed class XicScan
        {
            internal double Time, Level, Precursor;
            internal string Polarity;
            internal double[] Masses, Intensities;
            internal int Offset, Count;
        }

        // The netCDF-3 header (magic "CDF" 1 or 2, numrecs, dimensions, global attributes, variables) and big-endian 1-D data.
        private sealed class NetCdfFile
        {
            private readonly byte[] bytes;
            /// <summary>
            /// Ordinal names; a repeated variable name keeps the last definition.
            /// </summary>
            private readonly Dictionary<string, Variable> variables = new Dictionary<string, Variable>(StringComparer.Ordinal);
            private int position;
            private int recordCount;

            internal NetCdfFile(byte[] bytes)
            {
                this.bytes = bytes;
                // Version byte 1 is the classic format; 2 means 64-bit begin offsets.
                if (bytes.Length < 8 || bytes[0] != 'C' || bytes[1] != 'D' || bytes[2] != 'F' || (bytes[3] != 1 && bytes[3] != 2))
                    throw new InvalidDataException("Not a netCDF-3 file.");
                bool offset64 = bytes[3] == 2;
                position = 4;
                // numrecs, the number of records along the record dimension.
                recordCount = Int();
                var dimensions = new List<int>();
                int recordDimension = -1;
                // Tag 10 opens the dimension list. Otherwise the list is absent (two zero words),
                // and the else branch consumes the second one.
                if (Int() == 10)
                {
                    for (int i = Int(); i > 0; i--)
                    {
                        Name();
                        int length = Int();
                        // A zero length marks the record dimension; its index is remembered.
                        if (length == 0) recordDimension = dimensions.Count;
                        dimensions.Add(length);
                    }
                }
                else Int();
                SkipAttributes();
                var records = new List<Variable>();
                // Tag 11 opens the variable list, with the same absent-list handling.
                if (Int() == 11)
                {
                    for (int i = Int(); i > 0; i--)
                    {
                        var variable = new Variable { Name = Name() };
                        int rank = Int();
                        variable.Length = 1;
                        for (int d = 0; d < rank; d++)
                        {
                            int dimension = Int();
                            // A first dimension that is the record dimension makes this a record
                            // variable. Length then multiplies only the fixed dimensions, so a 1-D
                            // record variable has Length 1.
                            if (d == 0 && dimension == recordDimension) variable.IsRecord = true;
                            else variable.Length *= dimensions[dimension];
                        }
                        SkipAttributes();
                        variable.Type = Int();
                        // vsize: the padded byte size of one record's (or the whole variable's)
                        // data.
                        variable.Size = Int();
                        // Version 2 stores an 8-byte begin; version 1 stores an unsigned 4-byte
                        // one.
                        variable.Begin = offset64 ? ((long)Int() << 32) | (uint)Int() : (uint)Int();
                        variables[variable.Name] = variable;
                        if (variable.IsRecord) records.Add(variable);
                    }
                }
                else Int();
                long recordSize = 0;
                foreach (Variable record in records) recordSize += record.Size;
                // The record stride is the sum of vsizes, except with a single record variable,
                // where values are unpadded. One short per record has a vsize of 4 but a stride of
                // 2.
                if (records.Count == 1) recordSize = records[0].Length * TypeSize(records[0].Type);
                foreach (Variable record in records) record.RecordSize = recordSize;
            }

            internal double[] Read(string name)
            {
                Variable variable;
                if (!variables.TryGetValue(name, out variable)) throw new InvalidDataException("The netCDF file has no " + name + " variable.");
                int size = TypeSize(variable.Type);
                int perRecord = (int)variable.Length;
                // A record variable yields per-record values × numrecs.
                var values = new double[variable.IsRecord ? (long)perRecord * recordCount : perRecord];
                for (int i = 0; i < values.Length; i++)
                {
                    // A record float with Begin 1000, RecordSize 12 and perRecord 1: i = 2 reads
                    // offset 1000 + 2·12 = 1024.
                    long offset = variable.IsRecord ? variable.Begin + (i / perRecord) * variable.RecordSize + (long)(i % perRecord) * size : variable.Begin + (long)i * size;
                    // Offsets past int.MaxValue throw OverflowException, and ReadSample catches
                    // it.
                    values[i] = Value(variable.Type, checked((int)offset));
                }
                return values;
            }

            private double Value(int type, int offset)
            {
                // netCDF types: 1 byte, 2 char (unsigned), 3 short, 4 int, 5 float, 6 double, all
                // big-endian.
                switch (type)
                {
                    case 1: return (sbyte)bytes[offset];
                    case 2: return bytes[offset];
                    case 3: return (short)(bytes[offset] << 8 | bytes[offset + 1]);
                    case 4: return BigEndian(offset);
                    // Round-tripping the int's bits through GetBytes/ToSingle, both in machine
                    // order, reinterprets them as a float.
                    case 5: return BitConverter.ToSingle(BitConverter.GetBytes(BigEndian(offset)), 0);
                    // The high word comes first, then the low word, which is masked unsigned so it
                    // does not sign-extend.
                    case 6: return BitConverter.Int64BitsToDouble((long)BigEndian(offset) << 32 | (uint)BigEndian(offset + 4));
                    default: throw new InvalidDataException("Unknown netCDF type " + type);
                }
            }

            private static int TypeSize(int type)
            {
                // Types 1–2 take 1 byte, 3 takes 2, 6 takes 8, and all others 4.
                return type <= 2 ? 1 : type == 3 ? 2 : type == 6 ? 8 : 4;
            }

            private int BigEndian(int offset)
            {
                return bytes[offset] << 24 | bytes[offset + 1] << 16 | bytes[offset + 2] << 8 | bytes[offset + 3];
            }

            private int Int()
            {
                int value = BigEndian(position);
                position += 4;
                return value;
            }

            private string Name()
            {
                int length = Int();
                string name = Encoding.UTF8.GetString(bytes, position, length);
                // Names are padded to 4 bytes; a length of 5 advances 8.
                position += (length + 3) / 4 * 4;
                return name;
            }

            private void SkipAttributes()
            {
                // Tag 12 opens an attribute list; for an absent list, the zero count is consumed.
                if (Int() != 12) { Int(); return; }
                for (int i = Int(); i > 0; i--)
                {
                    Name();
                    int type = Int(), count = Int();
                    // Attribute values are padded to 4 bytes; three shorts (6 bytes) advance 8.
                    position += (count * TypeSize(type) + 3) / 4 * 4;
                }
            }

            private sealed class Variable
            {
                internal string Name;
                internal bool IsRecord;
                internal long Length, Begin, RecordSize;
                internal int Type, Size;
            }
        }
    }
}
