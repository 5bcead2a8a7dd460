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
    /// </summary>
    internal sealed class MzMlDataReader : IDataReader
    {
        public Sample ReadSample(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath)) return null;
            try
            {
                var data = new List<CompoundData>();
                var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, IgnoreWhitespace = true };
                using (XmlReader reader = XmlReader.Create(filePath, settings))
                {
                    while (reader.Read())
                    {
                        if (reader.NodeType != XmlNodeType.Element || reader.LocalName != "chromatogram") continue;
                        using (XmlReader chromatogram = reader.ReadSubtree())
                        {
                            CompoundData item = ReadChromatogram(chromatogram, data.Count);
                            if (item != null) data.Add(item);
                        }
                    }
                }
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

        private static CompoundData ReadChromatogram(XmlReader reader, int id)
        {
            reader.Read();
            string name = reader.GetAttribute("id") ?? ("chromatogram " + id.ToString(CultureInfo.InvariantCulture));
            string q1 = "", q3 = "", section = "";
            bool tic = false;
            double[] times = null, intensities = null;
            ArrayInfo array = null;
            bool advanced = false;
            while (advanced || reader.Read())
            {
                advanced = false;
                if (reader.NodeType == XmlNodeType.EndElement && reader.LocalName == "binaryDataArray" && array != null)
                {
                    if (array.IsTime) times = array.Values;
                    else if (array.IsIntensity) intensities = array.Values;
                    array = null;
                }
                if (reader.NodeType != XmlNodeType.Element) continue;
                switch (reader.LocalName)
                {
                    case "precursor":
                    case "product":
                        section = reader.LocalName;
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
                        string accession = reader.GetAttribute("accession") ?? "";
                        if (array != null) array.Apply(accession, reader.GetAttribute("unitAccession") ?? "");
                        else if (accession == "MS:1000235") tic = true;
                        else if (accession == "MS:1000827" && section == "precursor") q1 = reader.GetAttribute("value") ?? "";
                        else if (accession == "MS:1000827" && section == "product") q3 = reader.GetAttribute("value") ?? "";
                        break;
                }
            }
            if (times == null || intensities == null) return null;
            int count = Math.Min(times.Length, intensities.Length);
            var points = new SeriesPoint[count];
            for (int i = 0; i < count; i++)
            {
                points[i].X = times[i];
                points[i].Y = intensities[i];
            }
            return new CompoundData(new Compound(name, id))
            {
                SeriesPoints = points,
                Comment = tic ? "TIC" : "",
                Q1 = q1,
                Q2 = "",
                Q3 = q3
            };
        }

        private static double[] Decode(string text, ArrayInfo array)
        {
            byte[] bytes = Convert.FromBase64String(text.Trim());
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
            var values = new double[bytes.Length / size];
            for (int i = 0; i < values.Length; i++)
            {
                double value = array.IsInteger
                    ? (size == 4 ? BitConverter.ToInt32(bytes, i * size) : BitConverter.ToInt64(bytes, i * size))
                    : (size == 4 ? BitConverter.ToSingle(bytes, i * size) : BitConverter.ToDouble(bytes, i * size));
                values[i] = value * array.TimeFactor;
            }
            return values;
        }

        private sealed class ArrayInfo
        {
            internal bool Is32Bit, IsInteger, Zlib, IsTime, IsIntensity;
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
                    case "MS:1000515": IsIntensity = true; break;                   // intensity array
                    case "MS:1000595":                                              // time array: seconds, minutes or hours
                        IsTime = true;
                        TimeFactor = unit == "UO:0000010" ? 1.0 / 60.0 : unit == "UO:0000032" ? 60.0 : 1.0;
                        break;
                    case "MS:1002312": case "MS:1002313": case "MS:1002314": case "MS:1002746": case "MS:1002747": case "MS:1002748":
                        throw new NotSupportedException("Numpress-compressed mzML arrays are not supported.");
                }
            }
        }
    }
}
