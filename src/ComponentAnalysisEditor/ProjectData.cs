/*
 * Defines the XML shape of a saved project, serialized with System.Xml.Serialization. It holds
 * axis limits, samples, their compounds and each compound's extra integrated areas. Chromatogram X
 * and Y arrays are not written directly: they travel as whitespace-separated text in the X and Y
 * elements. That text is converted to and from arrays on every get and set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml.Serialization;


namespace ComponentAnalysisEditor 
{
    [XmlRoot("ProjectData")]
    public class ProjectData
    {
        public double AxisXMin { get; set; }
        public double AxisXMax { get; set; }
        public double AxisYMin { get; set; }
        public double AxisYMax { get; set; }

        public List<ProjectSample> Samples { get; set; } = new List<ProjectSample>();
    }

    public class ProjectSample
    {
        public string Name { get; set; }
        public string GroupName { get; set; }
        public string CalibrationConcentration { get; set; }

        public List<ProjectCompound> Compounds { get; set; } = new List<ProjectCompound>();
    }

    /// <summary>
    /// Areas holds further entries that repeat this compound's own integration fields for
    /// additional windows.
    /// </summary>
    public class ProjectCompound
    {
        public int Id { get; set; }

        public string CompoundName { get; set; }
        public string DisplayName { get; set; }

        public double TimeFrom { get; set; }
        public double TimeMiddle { get; set; }
        public double TimeTo { get; set; }

        public double Integral { get; set; }
        public double RT { get; set; }

        public double Maxvalue { get; set; }

        public double RT_From { get; set; }
        public double RT_To { get; set; }
        public double RT_From_y { get; set; }
        public double RT_To_y { get; set; }
        public double Peak_Width { get; set; }
        public double Baseline { get; set; }
        public string Status { get; set; } = "";
        public int Hantei { get; set; }

        public string Comment { get; set; }
        public string Comment2 { get; set; }
        public List<string> AdditionalComments { get; set; } = new List<string>();
        public string Ja { get; set; }
        /// <summary>
        /// Nullable, so an unset value stays distinguishable from an explicit false.
        /// </summary>
        public bool? PeakJudgementTouched { get; set; }
        public string Q1 { get; set; }
        public string Q2 { get; set; }
        public string Q3 { get; set; }
        
        public bool XicTimeAxisAligned { get; set; }
        public string Chromato_color { get; set; }
        public double Alignment { get; set; }
        public double Alignmentt { get; set; }
        public double Y_Alignment { get; set; }
        public double Y_Alignmentt { get; set; }
        public int Smoothing { get; set; }
        public int Chromato_line { get; set; }
        public string ISTD { get; set; }
        public string Samplename { get; set; }
        public string Area_value { get; set; }
        public string Intensity_threshold { get; set; }
        public string Calib { get; set; }
        public bool IsChecked { get; set; }
        public List<ProjectArea> Areas { get; set; } = new List<ProjectArea>();

        /// <summary>
        /// Skipped by the serializer; the X element written through XSerialized carries these
        /// values.
        /// </summary>
        [XmlIgnore]
        public double[] XValues { get; set; }

        [XmlIgnore]
        public double[] YValues { get; set; }

        /// <summary>
        /// Reading builds a new string each time, and assigning replaces XValues with a new array.
        /// A null or empty array saves as empty text, and empty text loads back as an empty array,
        /// not null.
        /// </summary>
        [XmlElement("X")]
        public string XSerialized
        {
            get => SerializeDoubleArray(XValues);
            set => XValues = ParseDoubleArray(value);
        }

        [XmlElement("Y")]
        public string YSerialized
        {
            get => SerializeDoubleArray(YValues);
            set => YValues = ParseDoubleArray(value);
        }

        /// <summary>
        /// G17 gives enough digits for each double to parse back to the identical value, and the
        /// invariant culture writes a decimal point on any locale. Example: { 1.5, 2 } becomes "1.5
        /// 2".
        /// </summary>
        private static string SerializeDoubleArray(double[] arr)
        {
            if (arr == null || arr.Length == 0) return string.Empty;
            // space-separated
            var sb = new StringBuilder(arr.Length * 18);
            for (int i = 0; i < arr.Length; i++)
            {
                if (i > 0) sb.Append(' ');
                var v = arr[i];
                sb.Append(v.ToString("G17", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Splits on any whitespace and drops empty tokens, so line breaks and repeated spaces load
        /// fine. One bad token fails the whole load with a FormatException naming its index.
        /// </summary>
        private static double[] ParseDoubleArray(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return Array.Empty<double>();
            var tokens = s.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            var result = new double[tokens.Length];
            for (int i = 0; i < tokens.Length; i++)
            {
                if (!TryParseSerializedDouble(tokens[i], out double value))
                {
                    throw new FormatException(
                        $"Invalid chromatogram value at index {i.ToString(CultureInfo.InvariantCulture)}: '{tokens[i]}'.");
                }
                result[i] = value;
            }
            return result;
        }

        /// <summary>
        /// The invariant culture is tried first, then the current culture. "1,5" fails the
        /// invariant parse because the Float style allows no group separators; it then loads as 1.5
        /// through a comma-decimal culture or the replacement below. "1,234.5" contains a dot and
        /// is rejected.
        /// </summary>
        private static bool TryParseSerializedDouble(string token, out double value)
        {
            if (double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ||
                double.TryParse(token, NumberStyles.Float, CultureInfo.CurrentCulture, out value))
            {
                return true;
            }

            // Accept only decimal commas; never treat comma as a digit grouping separator.
            return token.IndexOf(',') >= 0 && token.IndexOf('.') < 0 &&
                   double.TryParse(token.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }
    }

    /// <summary>
    /// Carries the same per-area integration fields as ProjectCompound, without display settings or
    /// trace data.
    /// </summary>
    public class ProjectArea
    {
        public double TimeFrom { get; set; }
        public double TimeTo { get; set; }
        public double Integral { get; set; }
        public double RT { get; set; }
        public double Maxvalue { get; set; }
        public double RT_From { get; set; }
        public double RT_To { get; set; }
        public double RT_From_y { get; set; }
        public double RT_To_y { get; set; }
        public double Peak_Width { get; set; }
        public double Baseline { get; set; }
        public string Ja { get; set; }
        public string Area_value { get; set; }
        public string Intensity_threshold { get; set; }
    }

}
