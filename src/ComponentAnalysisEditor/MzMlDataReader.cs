using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Xml;
using Arction.Wpf.Charting;

namespace ComponentAnalysisEditor
{
    /// <summary>
    /// Reads the native chromatograms of an mzML file (the &lt;chromatogram&gt; elements): one CompoundData per
    /// chromatogram, base64 time/intensity arrays (32/64-bit float or integer, zlib when flagged), times in minutes.
    /// With Scan-XIC targets it also reads each &lt;spectrum&gt; and adds one XIC per target.
    /// </summary>
    internal sealed class MzMlDataReader : IDataReader
    {
        public Sample ReadSample(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath)) return null;
            try
            {
                var data = new List<CompoundData>();
                List<XicSheetUtility.XicTarget> targets = XicSheetUtility.ReadXicTargets();
                var scans = new List<NetCDFDataReader.XicScan>();
                // A file containing a DTD raises an exception here, and the read returns null.
                var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, IgnoreWhitespace = true };
                using (XmlReader reader = XmlReader.Create(filePath, settings))
                {
                    while (reader.Read())
                    {
                        // Spectra are decoded only when there are XIC targets, so files without
                        // targets skip their spectra.
                        if (reader.NodeType != XmlNodeType.Element || (reader.LocalName != "chromatogram" && (reader.LocalName != "spectrum" || targets.Count == 0))) continue;
                        bool spectrum = reader.LocalName == "spectrum";
                        using (XmlReader subtree = reader.ReadSubtree())
                        {
                            Element element = Read(subtree);
                            if (spectrum) scans.Add(Scan(element));
                            else
                            {
                                CompoundData item = Chromatogram(element, data.Count);
                                if (item != null) data.Add(item);
                            }
                        }
                    }
                }
                // XICs are appended after all chromatograms, so their ids continue from the
                // chromatogram count.
                AddXics(targets, scans, data);
                // A file with neither chromatograms nor XICs gives null rather than an empty
                // sample.
                if (data.Count == 0) return null;
                var sample = new Sample(Path.GetFileNameWithoutExtension(filePath), data);
                sample.UpdateMap();
                return sample;
            }
            catch (Exception e)
            {
                Console.WriteLine("Failure MzMlDataReader.ReadSample(): " + e.Message);
                return null;
            }
        }

        // The id, the cvParams outside the binary arrays (those under <precursor>/<product> keyed "precursor MS:…"/"product MS:…")
        // and the decoded arrays of one <chromatogram> or <spectrum>.
        private sealed class Element
        {
            internal string Id;
            internal readonly Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.Ordinal);
            internal double TimeFactor = 1.0;   // minutes per unit of the scan start time
            internal double[] Times, Masses, Intensities;

            internal double Number(string key)
            {
                string text;
                double value;
                return Values.TryGetValue(key, out text) && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : double.NaN;
            }
        }

        private static Element Read(XmlReader reader)
        {
            // This moves onto the chromatogram or spectrum element itself so its id attribute can
            // be read.
            reader.Read();
            var element = new Element { Id = reader.GetAttribute("id") };
            string section = "";
            ArrayInfo array = null;
            bool advanced = false;
            // ReadElementContentAsString leaves the reader on the node after </binary>, usually
            // </binaryDataArray>. The flag skips the next Read so that node is not lost and the
            // array still gets stored.
            while (advanced || reader.Read())
            {
                advanced = false;
                // This runs before the element-only filter because the array is stored when its
                // end tag is reached. An array with no time, m/z or intensity flag is dropped.
                if (reader.NodeType == XmlNodeType.EndElement && reader.LocalName == "binaryDataArray" && array != null)
                {
                    if (array.IsTime) element.Times = array.Values;
                    else if (array.IsMz) element.Masses = array.Values;
                    else if (array.IsIntensity) element.Intensities = array.Values;
                    array = null;
                }
                if (reader.NodeType != XmlNodeType.Element) continue;
                switch (reader.LocalName)
                {
                    case "precursor":
                    case "product":
                        // Once set, the prefix applies to every later cvParam outside a binary
                        // array in this element, not only those inside the section.
                        section = reader.LocalName + " ";
                        break;
                    case "binaryDataArray":
                        array = new ArrayInfo();
                        break;
                    case "binary":
                        if (array == null) break;
                        array.Values = Decode(reader.ReadElementContentAsString(), array);
                        advanced = true;
                        break;
                    case "cvParam":
                        string accession = reader.GetAttribute("accession") ?? "", unit = reader.GetAttribute("unitAccession") ?? "";
                        if (array != null) array.Apply(accession, unit);
                        else element.Values[section + accession] = reader.GetAttribute("value") ?? "";
                        // This is checked whether or not the cvParam sits in an array. The unit
                        // turns the spectrum's start time into minutes; a value of 90 in seconds
                        // gives 1.5.
                        if (accession == "MS:1000016") element.TimeFactor = ArrayInfo.Minutes(unit);    // scan start time
                        break;
                }
            }
            return element;
        }

        private static CompoundData Chromatogram(Element element, int id)
        {
            if (element.Times == null || element.Intensities == null) return null;
            // If the arrays differ in length, the extra points of the longer one are dropped.
            int count = Math.Min(element.Times.Length, element.Intensities.Length);
            var points = new SeriesPoint[count];
            for (int i = 0; i < count; i++)
            {
                points[i].X = element.Times[i];
                points[i].Y = element.Intensities[i];
            }
            string q1, q3;
            element.Values.TryGetValue("precursor MS:1000827", out q1);
            element.Values.TryGetValue("product MS:1000827", out q3);
            return new CompoundData(new Compound(element.Id ?? ("chromatogram " + id.ToString(CultureInfo.InvariantCulture)), id))
            {
                SeriesPoints = points,
                Comment = element.Values.ContainsKey("MS:1000235") ? "TIC" : "",
                Q1 = q1 ?? "",
                Q2 = "",
                Q3 = q3 ?? ""
            };
        }

        // Scan start time in minutes, MS level, polarity, precursor m/z (selected ion, else isolation window target) and the arrays.
        private static NetCDFDataReader.XicScan Scan(Element element)
        {
            double precursor = element.Number("precursor MS:1000744");
            // Missing arrays become empty, giving a scan with zero points.
            double[] masses = element.Masses ?? new double[0], intensities = element.Intensities ?? new double[0];
            return new NetCDFDataReader.XicScan
            {
                Time = element.Number("MS:1000016") * element.TimeFactor,
                Level = element.Number("MS:1000511"),
                Polarity = element.Values.ContainsKey("MS:1000130") ? "+" : element.Values.ContainsKey("MS:1000129") ? "-" : "",
                Precursor = double.IsNaN(precursor) ? element.Number("precursor MS:1000827") : precursor,
                Masses = masses,
                Intensities = intensities,
                Count = masses.Length
            };
        }

        // One XIC per target from the spectra of its MS level (MS2: precursor within the target's window around Mz) and polarity.
        private static void AddXics(List<XicSheetUtility.XicTarget> targets, List<NetCDFDataReader.XicScan> scans, List<CompoundData> data)
        {
            // Without spectra no XICs are made, even when there are targets.
            if (scans.Count == 0) return;
            foreach (XicSheetUtility.XicTarget target in targets)
            {
                // An absolute tolerance wins when positive; otherwise ppm of Mz is used, e.g. Mz
                // 500 at 10 ppm gives 0.005 Da.
                double tolerance = target.ToleranceDa > 0 ? target.ToleranceDa : target.Mz * target.Ppm / 1000000.0;
                // MS2 scans with no precursor value are kept, and so is every MS2 scan when the
                // target's Mz is not positive. A scan whose level is NaN matches neither level.
                List<NetCDFDataReader.XicScan> selected = scans.FindAll(s => s.Level == (target.HasProductMz ? 2 : 1) && (target.Polarity.Length == 0 || s.Polarity == target.Polarity)
                    && (!target.HasProductMz || !(target.Mz > 0) || double.IsNaN(s.Precursor) || Math.Abs(s.Precursor - target.Mz) <= tolerance));
                string kind = "mzML" + (target.HasProductMz ? " MS2" : "") + " XIC" + (target.Polarity.Length == 0 ? "" : " " + target.Polarity);
                // The time range runs from the first to the last spectrum in file order.
                CompoundData xic = NetCDFDataReader.Xic(target, kind, kind, data.Count, selected, scans[0].Time, scans[scans.Count - 1].Time);
                if (xic != null) data.Add(xic);
            }
        }

        private static double[] Decode(string text, ArrayInfo array)
        {
            byte[] bytes = Convert.FromBase64String(text.Trim());
            // DeflateStream cannot read the zlib header, so it is skipped. The stream ends at the
            // final deflate block, so the Adler-32 trailer is not read.
            if (array.Zlib && bytes.Length > 2)
            {
                // zlib = 2-byte header + deflate + adler32
                using (var input = new MemoryStream(bytes, 2, bytes.Length - 2))
                using (var deflate = new DeflateStream(input, CompressionMode.Decompress))
                using (var output = new MemoryStream())
                {
                    deflate.CopyTo(output);
                    bytes = output.ToArray();
                }
            }
            int size = array.Is32Bit ? 4 : 8;
            // Trailing bytes short of a whole value are ignored: 10 bytes of 64-bit data give one
            // value.
            var values = new double[bytes.Length / size];
            for (int i = 0; i < values.Length; i++)
            {
                double value = array.IsInteger
                    ? (size == 4 ? BitConverter.ToInt32(bytes, i * size) : BitConverter.ToInt64(bytes, i * size))
                    : (size == 4 ? BitConverter.ToSingle(bytes, i * size) : BitConverter.ToDouble(bytes, i * size));
                // TimeFactor is other than 1 only for time arrays, which puts chromatogram times
                // in minutes.
                values[i] = value * array.TimeFactor;
            }
            return values;
        }

        private sealed class ArrayInfo
        {
            internal bool Is32Bit, IsInteger, Zlib, IsTime, IsMz, IsIntensity;
            internal double TimeFactor = 1.0;
            internal double[] Values;

            internal void Apply(string accession, string unit)
            {
                switch (accession)
                {
                    case "MS:1000521": Is32Bit = true; break;                       // 32-bit float
                    case "MS:1000523": Is32Bit = false; break;                      // 64-bit float
                    case "MS:1000519": Is32Bit = true; IsInteger = true; break;     // 32-bit integer
                    case "MS:1000522": IsInteger = true; break;                     // 64-bit integer
                    case "MS:1000574": Zlib = true; break;                          // zlib compression
                    case "MS:1000514": IsMz = true; break;                          // m/z array
                    case "MS:1000515": IsIntensity = true; break;                   // intensity array
                    case "MS:1000595":                                              // time array: seconds, minutes or hours
                        IsTime = true;
                        TimeFactor = Minutes(unit);
                        break;
                    case "MS:1002312": case "MS:1002313": case "MS:1002314": case "MS:1002746": case "MS:1002747": case "MS:1002748":
                        // This exception reaches the catch in ReadSample, so the whole file yields
                        // null.
                        throw new NotSupportedException("Numpress-compressed mzML arrays are not supported.");
                }
            }

            // Minutes per unit: seconds, minutes or hours
            internal static double Minutes(string unit)
            {
                // An empty or unrecognised unit counts as minutes.
                return unit == "UO:0000010" ? 1.0 / 60.0 : unit == "UO:0000032" ? 60.0 : 1.0;
            }
        }
    }
}
