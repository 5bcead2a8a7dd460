/*
 * Exercises the sample readers and the editor's round trips against files built on the fly in a
 * per-instance temporary folder: msconvert text dumps, mzML with native chromatograms or with
 * spectra, and a hand-assembled netCDF ANDI-MS file, plus area workbooks, project files, the
 * sample cache, retention-time sheets and formula-to-m/z resolution. Helpers write the inputs as
 * text, base64 binary arrays, big-endian netCDF bytes or NPOI workbooks, and each test reads them
 * back through the production class. Each test then checks point values traced from those inputs.
 * The shared configuration is emptied before and after each test, so scan XIC settings written by
 * one test cannot reach the next.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Arction.Wpf.Charting;
using ComponentAnalysisEditor;
using NPOI.XSSF.UserModel;
using Xunit;

namespace MCAT.Tests
{
    public class ReaderTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own GUID-named folder
        /// and cannot see another test's files.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "mcat-readers-" + Guid.NewGuid().ToString("N"));

        public ReaderTests() { Directory.CreateDirectory(dir); TestData.WriteConfig(""); }
        /// <summary>
        /// The config is cleared before the folder is deleted, because the XIC tests point
        /// scan_xic_sheet at a sheet inside this folder.
        /// </summary>
        public void Dispose() { TestData.WriteConfig(""); Directory.Delete(dir, true); }

        /// <summary>
        /// Returns the full path so reader tests can pass it straight to ReadSample.
        /// </summary>
        private string Write(string name, string text) { string path = Path.Combine(dir, name); File.WriteAllText(path, text); return path; }

        [Fact]
        public void TextReaderReadsChromatogramsInMinutes()
        {
            // msconvert text layout; the header lines of the first chromatogram are consumed with the metadata.
            string path = Write("s1.txt", "chromatogramList (count: 2):\n chromatogram:\n  index: 0\n  id: TIC\n  cvParam: total ion current chromatogram\n" +
                "  binaryDataArray:\n   cvParam: time array, second\n   binary: [3] 0 60 120\n  binaryDataArray:\n   cvParam: intensity array\n   binary: [3] 1 5 2\n" +
                " chromatogram:\n  index: 1\n  id: SRM Q1=300\n  defaultArrayLength: 2\n  binaryDataArray:\n   cvParam: time array, minute\n   binary: [2] 1 2\n" +
                "  binaryDataArray:\n   cvParam: intensity array\n   binary: [2] 7 8\n");
            Sample sample = new SimpleDataReader().ReadSample(path);
            // The sample is named after the file without its extension.
            Assert.Equal("s1", sample.Name);
            // The first chromatogram's time array is tagged second, so 0, 60 and 120 s become 0, 1
            // and 2 min.
            Assert.Equal(new[] { 0.0, 1.0, 2.0 }, sample.Data[0].SeriesPoints.Select(p => p.X));
            Assert.Equal("SRM Q1=300", sample.GetCompoundData(1).Compound.Name);
            // The second chromatogram's time array is already in minutes and passes through
            // unchanged.
            Assert.Equal(new[] { 1.0, 2.0 }, sample.Data[1].SeriesPoints.Select(p => p.X));
            Assert.Equal(new[] { 7.0, 8.0 }, sample.Data[1].SeriesPoints.Select(p => p.Y));
            // A time array that declares 3 values but holds 2, with no intensity array after it,
            // makes the reader return null instead of a partial sample.
            Assert.Null(new SimpleDataReader().ReadSample(Write("bad.txt", "chromatogramList:\n cvParam: x\n binaryDataArray:\n cvParam: time array\n binary: [3] 1 2\n")));

            // msconvert writes decimal points whatever the culture of the machine that reads them.
            CultureInfo culture = CultureInfo.CurrentCulture;
            // German culture uses a comma as its decimal separator, so parsing with the current
            // culture would misread 0.5; the finally block restores the culture even if reading
            // throws.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                sample = new SimpleDataReader().ReadSample(Write("points.txt", "chromatogramList:\n cvParam: x\n  index: 0\n  id: TIC\n" +
                    "  binaryDataArray:\n   cvParam: time array, minute\n   binary: [2] 0.5 1.5\n  binaryDataArray:\n   cvParam: intensity array\n   binary: [2] 2.5 3.5\n"));
            }
            finally { CultureInfo.CurrentCulture = culture; }
            // These values come back as 0.5, 1.5, 2.5 and 3.5 only if the numbers are parsed
            // independently of the machine culture.
            Assert.Equal(new[] { 0.5, 1.5 }, sample.Data[0].SeriesPoints.Select(p => p.X));
            Assert.Equal(new[] { 2.5, 3.5 }, sample.Data[0].SeriesPoints.Select(p => p.Y));
        }

        /// <summary>
        /// Builds one mzML binaryDataArray: values are packed in the machine's byte order as 32-bit
        /// or 64-bit floats, optionally zlib-framed, and then base64-encoded. The cvParams are
        /// picked by the flags for precision and compression, and mark the array either as time
        /// with the given unit accession or as intensity.
        /// </summary>
        private static string BinaryArray(double[] values, bool time, string unit, bool floats, bool zlib)
        {
            byte[] raw = values.SelectMany(v => floats ? BitConverter.GetBytes((float)v) : BitConverter.GetBytes(v)).ToArray();
            if (zlib)
            {
                var output = new MemoryStream();
                // The deflate output is wrapped in a zlib-style frame, with a two-byte header
                // written before it.
                output.WriteByte(0x78); output.WriteByte(0x9C);
                // leaveOpen is true so that output survives disposal of the DeflateStream, which
                // is what flushes the compressed data into it.
                using (var deflate = new DeflateStream(output, CompressionMode.Compress, true)) deflate.Write(raw, 0, raw.Length);
                // Four zero bytes fill the trailer slot after the compressed data.
                output.Write(new byte[4], 0, 4);
                raw = output.ToArray();
            }
            return "<binaryDataArray><cvParam accession=\"" + (floats ? "MS:1000521" : "MS:1000523") + "\"/>" + (zlib ? "<cvParam accession=\"MS:1000574\"/>" : "") +
                "<cvParam accession=\"" + (time ? "MS:1000595\" unitAccession=\"" + unit : "MS:1000515") + "\"/><binary>" + Convert.ToBase64String(raw) + "</binary></binaryDataArray>";
        }

        [Fact]
        public void MzMlReaderReadsNativeChromatograms()
        {
            // The TIC uses uncompressed double arrays with seconds as the time unit. The SRM
            // chromatogram uses zlib-compressed float arrays in a second unit, and carries Q1 and
            // Q3 as isolation-window values of its precursor and product.
            string path = Write("run.mzML", "<?xml version=\"1.0\"?><indexedmzML xmlns=\"http://psi.hupo.org/ms/mzml\"><mzML><run><spectrumList count=\"0\"/><chromatogramList count=\"2\">" +
                "<chromatogram index=\"0\" id=\"TIC\" defaultArrayLength=\"3\"><cvParam accession=\"MS:1000235\"/><binaryDataArrayList count=\"2\">" +
                BinaryArray(new[] { 0.0, 30, 60 }, true, "UO:0000010", false, false) + BinaryArray(new[] { 1.0, 2, 3 }, false, null, false, false) + "</binaryDataArrayList></chromatogram>" +
                "<chromatogram index=\"1\" id=\"SRM SIC Q1=300 Q3=200\" defaultArrayLength=\"2\"><precursor><isolationWindow><cvParam accession=\"MS:1000827\" value=\"300\"/></isolationWindow></precursor>" +
                "<product><isolationWindow><cvParam accession=\"MS:1000827\" value=\"200\"/></isolationWindow></product><binaryDataArrayList count=\"2\">" +
                BinaryArray(new[] { 1.5, 2.5 }, true, "UO:0000031", true, true) + BinaryArray(new[] { 10.0, 20 }, false, null, true, true) + "</binaryDataArrayList></chromatogram>" +
                "</chromatogramList></run></mzML></indexedmzML>");
            Sample sample = new MzMlDataReader().ReadSample(path);
            Assert.Equal(2, sample.Data.Count);
            Assert.Equal("TIC", sample.Data[0].Comment);
            // TIC times of 0, 30 and 60 s divide by 60 to 0, 0.5 and 1 min.
            Assert.Equal(new[] { 0.0, 0.5, 1.0 }, sample.Data[0].SeriesPoints.Select(p => p.X));
            CompoundData srm = sample.GetCompoundData(1);
            Assert.Equal("SRM SIC Q1=300 Q3=200", srm.Compound.Name);
            // Q1 and Q3 come back as the text of the isolation-window values.
            Assert.Equal("300", srm.Q1);
            Assert.Equal("200", srm.Q3);
            // The SRM times 1.5 and 2.5 pass through unchanged, so the second unit accession is
            // read as minutes.
            Assert.Equal(new[] { 1.5, 2.5 }, srm.SeriesPoints.Select(p => p.X));
            Assert.Equal(new[] { 10.0, 20.0 }, srm.SeriesPoints.Select(p => p.Y));
        }

        /// <summary>
        /// Builds one mzML spectrum with MS level, polarity, a scan start time in seconds and, when
        /// precursor is positive, a selected-ion m/z. The m/z array reuses BinaryArray's intensity
        /// layout as zlib-compressed doubles with its accession swapped; intensities are
        /// uncompressed floats.
        /// </summary>
        private static string Spectrum(double seconds, int level, string polarity, double precursor, double[] mz, double[] intensity)
        {
            return "<spectrum id=\"s\"><cvParam accession=\"MS:1000511\" value=\"" + level + "\"/><cvParam accession=\"" + (polarity == "+" ? "MS:1000130" : "MS:1000129") +
                "\"/><scanList><scan><cvParam accession=\"MS:1000016\" value=\"" + seconds + "\" unitAccession=\"UO:0000010\"/></scan></scanList>" +
                (precursor > 0 ? "<precursorList><precursor><selectedIonList><selectedIon><cvParam accession=\"MS:1000744\" value=\"" + precursor + "\"/></selectedIon></selectedIonList></precursor></precursorList>" : "") +
                "<binaryDataArrayList>" + BinaryArray(mz, false, null, false, true).Replace("MS:1000515", "MS:1000514") + BinaryArray(intensity, false, null, true, false) + "</binaryDataArrayList></spectrum>";
        }

        [Fact]
        public void MzMlReaderBuildsScanXicsFromSpectra()
        {
            // Three MS1 scans at 1, 1.5 and 2 min, the middle one negative, then two MS2 scans at
            // 2.5 and about 2.67 min with precursors 300 and 400.
            string path = Write("dda.mzML", "<mzML><run><spectrumList>" + Spectrum(60, 1, "+", 0, new[] { 100, 100.2, 200 }, new[] { 1.0, 2, 50 }) +
                Spectrum(90, 1, "-", 0, new[] { 100.0 }, new[] { 40.0 }) + Spectrum(120, 1, "+", 0, new[] { 99.8, 300 }, new[] { 5.0, 7 }) +
                Spectrum(150, 2, "+", 300, new[] { 100.0, 150 }, new[] { 30.0, 8 }) + Spectrum(160, 2, "+", 400, new[] { 150.0 }, new[] { 70.0 }) + "</spectrumList></run></mzML>");
            // A targets positive MS1 data within 0.5 Da of m/z 100; B has no polarity and targets
            // fragment 150 of precursor 300.
            string sheet = Write("xic.csv", "Target Name,Polarity,Mz,Da,Mz2\nA,+,100,0.5,\nB,,300,0.5,150\n");
            // Scan XICs are built only when the config enables them, and the same config names the
            // target sheet.
            TestData.WriteConfig("scan_xic_enabled: 1\r\nscan_xic_sheet: " + sheet + "\r\n");
            Sample sample = new MzMlDataReader().ReadSample(path);
            CompoundData ms1 = sample.Data.Single(d => d.Name == "A"), ms2 = sample.Data.Single(d => d.Name == "B");
            // At 1 min both 100 and 100.2 fall in the window, giving 1 + 2 = 3, and at 2 min 99.8
            // gives 5. A's polarity leaves out the negative scan at 1.5 min.
            Assert.Equal(new[] { 1.0, 2 }, ms1.SeriesPoints.Select(p => p.X));
            Assert.Equal(new[] { 3.0, 5 }, ms1.SeriesPoints.Select(p => p.Y));
            Assert.Equal("mzML XIC +", ms1.Comment);
            Assert.Equal("+", ms1.Compound.Mass_type);
            // Only the MS2 scan with precursor 300 contributes: its 150 peak has intensity 8 at
            // 150 s, or 2.5 min. The scan with precursor 400 is ignored.
            Assert.Equal(new[] { 2.5 }, ms2.SeriesPoints.Select(p => p.X));
            Assert.Equal(new[] { 8.0 }, ms2.SeriesPoints.Select(p => p.Y));
            Assert.Equal("mzML MS2 XIC", ms2.Comment);
        }

        // A netCDF-3 classic ANDI-MS file with global and variable attributes: 3 scans (0, 60, 120 s), two peaks per scan at m/z 100 and 150.
        private static byte[] AndiMs()
        {
            var s = new MemoryStream();
            // netCDF classic stores integers big-endian, so BitConverter's bytes are reversed
            // before writing.
            Action<int> i32 = v => s.Write(Enumerable.Reverse(BitConverter.GetBytes(v)).ToArray(), 0, 4);
            // A name is written as its length, its ASCII bytes, then zero padding to a multiple of
            // 4; for "units" (5 characters) that is 3 pad bytes.
            Action<string> name = n => { i32(n.Length); s.Write(Encoding.ASCII.GetBytes(n), 0, n.Length); s.Write(new byte[(4 - n.Length % 4) % 4], 0, (4 - n.Length % 4) % 4); };
            Action attribute = () => { i32(12); i32(1); name("units"); i32(2); name("seconds"); }; // one NC_CHAR attribute: its values are laid out as a name
            var vars = new[] { ("scan_acquisition_time", 0, 6), ("total_intensity", 0, 6), ("scan_index", 0, 4), ("point_count", 0, 4), ("mass_values", 1, 6), ("intensity_values", 1, 5) };
            // scan_index 0, 2, 4 gives each scan's first point and point_count 2 its length, so
            // scan k holds mass and intensity entries 2k and 2k+1.
            var data = new List<double[]> { new double[] { 0, 60, 120 }, new double[] { 11, 25, 12 }, new double[] { 0, 2, 4 }, new double[] { 2, 2, 2 },
                new double[] { 100, 150, 100.2, 150, 99.9, 150 }, new double[] { 1, 10, 5, 20, 2, 10 } };
            // The CDF magic with version byte 1 is followed by a record count of zero.
            s.Write(new byte[] { (byte)'C', (byte)'D', (byte)'F', 1 }, 0, 4); i32(0);
            // A dimension list of two entries: scan_number of length 3 and point_number of length
            // 6.
            i32(10); i32(2); name("scan_number"); i32(3); name("point_number"); i32(6);
            // The global attribute list holds the single units attribute.
            attribute();
            i32(11); i32(vars.Length);
            // Per-variable byte size: type 6 takes 8 bytes per value and the others take 4, so
            // mass_values is 6 × 8 = 48.
            long[] sizes = vars.Select((v, k) => (long)data[k].Length * (v.Item3 == 6 ? 8 : 4)).ToArray();
            var beginPositions = new List<long>();
            // A variable's data offset is known only after the whole header is written, so a zero
            // placeholder is written and its position is kept for patching.
            for (int k = 0; k < vars.Length; k++) { name(vars[k].Item1); i32(1); i32(vars[k].Item2); attribute(); i32(vars[k].Item3); i32((int)sizes[k]); beginPositions.Add(s.Position); i32(0); }
            for (int k = 0; k < vars.Length; k++)
            {
                long here = s.Position;
                // Writes the current position, where this variable's data begins, into that
                // placeholder, then returns to the end to write the data.
                s.Position = beginPositions[k]; i32((int)here); s.Position = here;
                foreach (double v in data[k])
                {
                    // Type 6 is written as an 8-byte double, type 5 as a 4-byte float and anything
                    // else as a 4-byte int, each reversed to big-endian.
                    byte[] b = vars[k].Item3 == 6 ? BitConverter.GetBytes(v) : vars[k].Item3 == 5 ? BitConverter.GetBytes((float)v) : BitConverter.GetBytes((int)v);
                    s.Write(Enumerable.Reverse(b).ToArray(), 0, b.Length);
                }
            }
            return s.ToArray();
        }

        [Fact]
        public void NetCdfReaderReadsTicAndScanXic()
        {
            string cdf = Path.Combine(dir, "gc.cdf");
            File.WriteAllBytes(cdf, AndiMs());
            // A matches m/z 100 within 0.5 Da in every scan; B names only an Mz2, which this
            // MS1-only file cannot provide.
            string sheet = Write("xic.csv", "Target Name,Polarity,Mz,ppm,Da,Start,End,MzRef,Mz2\nA,,100,,0.5,,,,\nB,,,,,,,,300\n");
            // xic_missing_mz2_zero_fill keeps a target whose Mz2 cannot be extracted, as zeros
            // with a note, instead of dropping it.
            TestData.WriteConfig("scan_xic_enabled: 1\r\nscan_xic_sheet: " + sheet + "\r\nxic_missing_mz2_zero_fill: 1\r\n");
            Sample sample = new NetCDFDataReader().ReadSample(cdf);
            // The first entry is the TIC from total_intensity, with 0, 60 and 120 s shown as 0, 1
            // and 2 min.
            Assert.Equal(new[] { 0.0, 1.0, 2.0 }, sample.Data[0].SeriesPoints.Select(p => p.X));
            Assert.Equal(new[] { 11.0, 25, 12 }, sample.Data[0].SeriesPoints.Select(p => p.Y));
            CompoundData xic = sample.Data.Single(d => d.Name == "A");
            // In each scan the peak inside 100 ± 0.5 is at 100, 100.2 and 99.9, with intensities
            // 1, 5 and 2; the 150 peaks fall outside.
            Assert.Equal(new[] { 1.0, 5, 2 }, xic.SeriesPoints.Select(p => p.Y));
            CompoundData missing = sample.Data.Single(d => d.Name == "B");
            // The zero-filled trace holds two zero points, and Comment2 records why.
            Assert.Equal(new[] { 0.0, 0 }, missing.SeriesPoints.Select(p => p.Y));
            Assert.Contains("Mz2 XIC unavailable; zero-filled", missing.Comment2);

            // Without the zero-fill setting, B is left out entirely.
            TestData.WriteConfig("scan_xic_enabled: 1\r\nscan_xic_sheet: " + sheet + "\r\n");
            Assert.DoesNotContain(new NetCDFDataReader().ReadSample(cdf).Data, d => d.Name == "B");
        }

        /// <summary>
        /// Builds a two-chromatogram sample in which A's name carries Q1 and Q3 after ## and B gets
        /// 6.0 as the second argument to TestData.Peak. A new Sample is made on each call, so
        /// exported and imported copies are separate objects.
        /// </summary>
        private static Sample Measured(string name)
        {
            return new Sample(name, new List<CompoundData> { TestData.Chromatogram("A##Q1=300 Q3=200", 1, TestData.Peak(1000)), TestData.Chromatogram("B", 2, TestData.Peak(500, 6.0)) });
        }

        [Fact]
        public void AreaExportThenImportRestoresRangesAndResults()
        {
            Sample exported = Measured("S1");
            // A is integrated over 4.7–5.3 and B over 5.8–6.2, and these are the ranges the import
            // must restore.
            exported.Data[0].AddArea(4.7, 5.3, "0", "above_zero");
            exported.Data[1].AddArea(5.8, 6.2, "0", "above_zero");
            string path = Path.Combine(dir, "areas.xlsx");
            new SimpleAreaWriter().WriteArea(new List<Sample> { exported }, path);

            // Only S1 matches a sample in the file, so its two compounds make up the matched count
            // and Other stays at zero integral.
            var samples = new List<Sample> { Measured("S1"), Measured("Other") };
            Assert.True(new SimpleAreaReader().ReadAreaForSupport(ref samples, path, out int matched));
            Assert.Equal(2, matched);
            for (int i = 0; i < 2; i++)
            {
                // Ranges, integrals and RTs must match to 6 decimal places after the xlsx round
                // trip.
                Assert.Equal(exported.Data[i].TimeFrom, samples[0].Data[i].TimeFrom, 6);
                Assert.Equal(exported.Data[i].TimeTo, samples[0].Data[i].TimeTo, 6);
                Assert.Equal(exported.Data[i].Integral, samples[0].Data[i].Integral, 6);
                Assert.Equal(exported.Data[i].RT, samples[0].Data[i].RT, 6);
            }
            // The Q1 of 300, carried in A's name, is present on the imported chromatogram.
            Assert.Equal("300", samples[0].Data[0].Q1);
            Assert.Equal(0, samples[1].Data[0].Integral);

            // A start time typed as text and a compound's row deleted by hand: the rest of the file still imports.
            XSSFWorkbook book;
            using (var stream = File.OpenRead(path)) book = new XSSFWorkbook(stream);
            // A's start-time cell is replaced by the text "4.7", and the next line deletes B's
            // row.
            book.GetSheetAt(0).GetRow(1).GetCell(1).SetCellValue("4.7");
            book.GetSheetAt(0).RemoveRow(book.GetSheetAt(0).GetRow(2));
            // File.Create truncates the old workbook before NPOI writes the edited one.
            using (var stream = File.Create(path)) book.Write(stream);
            samples = new List<Sample> { Measured("S1") };
            Assert.True(new SimpleAreaReader().ReadAreaForSupport(ref samples, path, out matched));
            // Only A is found now, and its integral still matches, so the text start time is read
            // as a number.
            Assert.Equal(1, matched);
            Assert.Equal(exported.Data[0].Integral, samples[0].Data[0].Integral, 6);
        }

        [Fact]
        public void ProjectSaveThenLoadRestoresSamples()
        {
            Sample sample = Measured("S1");
            // A group name and a calibration text are set so the round trip is checked beyond the
            // chromatograms.
            sample.GroupName = "CC";
            sample.CalibrationConcentrationText = "2.5";
            sample.Data[0].AddArea(4.7, 5.3, "0", "above_zero");
            string path = Path.Combine(dir, "p.mcatproj");
            // The saved snapshot holds only this sample; the two other inputs are null here.
            ProjectIO.SaveToFile(ProjectIO.BuildFromApp(new List<Sample> { sample }, null, null), path);

            // The list starts with a stale sample, and Assert.Single below shows that applying the
            // project replaces the contents rather than appending.
            var loaded = new List<Sample> { Measured("stale") };
            ProjectIO.ApplyToApp(ProjectIO.LoadFromFile(path), loaded, null, null);
            Sample restored = Assert.Single(loaded);
            Assert.Equal("S1", restored.Name);
            Assert.Equal("CC", restored.GroupName);
            Assert.Equal("2.5", restored.CalibrationConcentrationText);
            Assert.Equal(sample.Data[0].SeriesPoints, restored.Data[0].SeriesPoints);
            Assert.Equal(sample.Data[0].Integral, restored.GetCompoundData(1).Integral);
            // The loaded chromatogram points back to its restored sample as owner.
            Assert.Same(restored, restored.Data[0].OwnerSample);
        }

        /// <summary>
        /// Writes rows into a sheet named RT in a new xlsx with a unique name. Double values become
        /// numeric cells and anything else is cast to string, so one row may mix both.
        /// </summary>
        private string RtSheet(params object[][] rows)
        {
            string path = Path.Combine(dir, "rt" + Guid.NewGuid().ToString("N") + ".xlsx");
            using (var workbook = new XSSFWorkbook())
            {
                var sheet = workbook.CreateSheet("RT");
                for (int r = 0; r < rows.Length; r++)
                {
                    var row = sheet.CreateRow(r);
                    for (int c = 0; c < rows[r].Length; c++)
                        if (rows[r][c] is double d) row.CreateCell(c).SetCellValue(d); else row.CreateCell(c).SetCellValue((string)rows[r][c]);
                }
                // The workbook is written to disk before the using block disposes it.
                using (var stream = File.Create(path)) workbook.Write(stream);
            }
            return path;
        }

        /// <summary>
        /// The second case uses Japanese headers for compound name, retention time (seconds) and
        /// peak width (seconds), so times convert at 1/60 min per unit.
        /// </summary>
        [Theory]
        [InlineData("Compound Name", "RT (min)", "Peak Width (sec)", 1.0)]
        [InlineData("化合物名", "保持時間 (秒)", "ピーク幅 (秒)", 1.0 / 60)]
        public void RtSheetReadsHeaderNamesAndUnits(string nameHeader, string rtHeader, string widthHeader, double minutesPerUnit)
        {
            // A note row sits above the header row, and B's retention time is text with a ±
            // half-window.
            string path = RtSheet(new object[] { "note" }, new object[] { nameHeader, rtHeader, widthHeader }, new object[] { "A", 6.0, 30.0 }, new object[] { "B", "12 ± 0.5", 6.0 });
            RetentionTimeTable table = RetentionTimeSheetReader.Read(path);
            Assert.Equal(new[] { "A", "B" }, table.Entries.Select(e => e.CompoundName));
            // With seconds, an RT of 6 becomes 0.1 min; with minutes it stays 6.
            Assert.Equal(6.0 * minutesPerUnit, table.Entries[0].RtMinutes, 9);
            // Peak width is given in seconds in both cases, so 30 s becomes 0.5 min.
            Assert.Equal(30.0 / 60, table.Entries[0].PeakWidthMinutes.Value, 9);
            // The ± 0.5 follows the RT unit: 0.5 min, or 0.5/60 ≈ 0.00833 min.
            Assert.Equal(0.5 * minutesPerUnit, table.Entries[1].SearchHalfWindowMinutes.Value, 9);
            // A sheet whose headers include no retention-time column is rejected with
            // InvalidDataException.
            Assert.Throws<InvalidDataException>(() => RetentionTimeSheetReader.Read(RtSheet(new object[] { "Name", "Area" }, new object[] { "A", 1.0 })));
        }

        [Fact]
        public void SampleCacheIsReadBackUntilTheSourceChanges()
        {
            // The cache is limited to 1 MB, and scan XICs are turned off.
            TestData.WriteConfig("cache_max_mb: 1\r\nscan_xic_enabled: 0\r\n");
            string source = Write("cached.txt", "raw");
            Sample sample = Measured("cached");
            sample.Data[0].AddArea(4.7, 5.3, "0", "above_zero");
            SampleCacheIO.TrySave(source, sample);
            Assert.True(SampleCacheIO.TryLoad(source, out Sample cached));
            Assert.Equal("cached", cached.Name);
            Assert.Equal(sample.Data[0].SeriesPoints, cached.Data[0].SeriesPoints);
            Assert.Equal(sample.Data[0].Integral, cached.Data[0].Integral);

            // Moving the source's write time a minute ahead makes the cached copy stale, so
            // TryLoad refuses it.
            File.SetLastWriteTimeUtc(source, DateTime.UtcNow.AddMinutes(1));
            Assert.False(SampleCacheIO.TryLoad(source, out cached));
            // Exactly one cache file starting with cached_ is expected, and it is deleted so the
            // cache directory does not grow across runs.
            File.Delete(Directory.GetFiles(SampleCacheIO.GetCacheDirectory(), "cached_*").Single());
        }

        /// <summary>
        /// The expected values follow from the C6H12O6 monoisotopic mass of 180.063388. Adding a
        /// sodium cation (22.989221) gives 203.052609, subtracting a proton (1.007276) gives
        /// 179.056112, and (180.063388 + 2 × 1.007276) / 2 gives 91.038971.
        /// </summary>
        [Theory]
        [InlineData("C6H12O6", "[M+Na]+", double.NaN, "", 203.052609, "+")]
        [InlineData("C6H12O6", "[M-H]-", double.NaN, "", 179.056112, "-")]
        [InlineData("C6H12O6", "[M+2H]2+", double.NaN, "", 91.038971, "+")]
        [InlineData("C6H12O6", "[M+H]+", 181.5, "-", 181.5, "-")]   // given values stay
        [InlineData("C6Xx", "[M+H]+", double.NaN, "", double.NaN, "+")]  // unknown element: polarity only
        public void MzAndPolarityFromFormulaAndAdduct(string formula, string ion, double mz, string polarity, double expectedMz, string expectedPolarity)
        {
            // m/z and polarity are passed by ref and filled only where empty. With an unknown
            // element the m/z stays NaN, while the adduct's charge sign still sets the polarity.
            XicSheetUtility.TryResolveMzAndPolarity(formula, ion, ref mz, ref polarity);
            Assert.Equal(expectedMz, mz, 5);
            Assert.Equal(expectedPolarity, polarity);
        }
    }
}
