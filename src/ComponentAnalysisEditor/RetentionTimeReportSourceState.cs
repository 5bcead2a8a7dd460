/*
 * Snapshots a set of samples so later code can tell whether anything feeding the reports has
 * changed. Capture keeps the sample sequence, each sample's Data items and a text key built by
 * reflection from AppConfig config_ settings and every sample, compound and area value. IsCurrent
 * repeats all three comparisons against a new sequence, and any difference returns false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;

namespace ComponentAnalysisEditor
{
    /// <summary>Captures every value feeding reports.</summary>
    internal sealed class RetentionTimeReportSourceState
    {
        /// <summary>
        /// Sorted by name because reflection does not promise a stable property order, and the key
        /// depends on order.
        /// </summary>
        private static readonly PropertyInfo[] DataScalars =
            typeof(CompoundData).GetProperties()
                .Where(p => p.CanRead && p.CanWrite && p.Name != "Ja" && p.Name != "Status"
                         && (p.PropertyType.IsValueType || p.PropertyType == typeof(string)))
                .OrderBy(p => p.Name)
                .ToArray();

        /// <summary>
        /// Any readable type is kept here, so non-scalar values are rendered through
        /// Convert.ToString.
        /// </summary>
        private static readonly PropertyInfo[] AreaScalars =
            typeof(AreaData).GetProperties()
                .Where(p => p.CanRead && p.Name != "Ja")
                .OrderBy(p => p.Name)
                .ToArray();

        private static readonly PropertyInfo[] Config =
            typeof(AppConfig).GetProperties(BindingFlags.Public | BindingFlags.Static)
                .Where(p => p.CanRead && p.Name.StartsWith("config_", StringComparison.Ordinal))
                .OrderBy(p => p.Name)
                .ToArray();

        private readonly Sample[] samples;
        /// <summary>
        /// Per-sample copies of the Data items at capture time; a null Data list is stored as
        /// empty.
        /// </summary>
        private readonly CompoundData[][] members;
        private readonly string key;

        private RetentionTimeReportSourceState(IEnumerable<Sample> source)
        {
            samples = source.ToArray();
            // Copying into arrays keeps the snapshot fixed when the live lists are later edited.
            members = samples.Select(s => (s.Data ?? new List<CompoundData>()).ToArray()).ToArray();
            key = ReadKey(samples);
        }

        internal static RetentionTimeReportSourceState Capture(IEnumerable<Sample> source) =>
            new RetentionTimeReportSourceState(source);

        internal bool IsCurrent(IEnumerable<Sample> source)
        {
            var captured = source.ToArray();
            // The sample sequence check runs first, so members[index] is only indexed when both
            // sequences have the same length.
            return captured.SequenceEqual(samples)
                && captured.Select((sample, index) =>
                    (sample.Data ?? new List<CompoundData>()).SequenceEqual(members[index]))
                    .All(same => same)
                && key == ReadKey(captured);
        }

        private static string ReadKey(IEnumerable<Sample> source)
        {
            var text = new StringBuilder();
            Action<object> read = value =>
            {
                // Doubles use their raw bit pattern, so every bit counts: 0.0 gives "0" while -0.0
                // gives "-9223372036854775808".
                var rendered = value is double d
                    ? BitConverter.DoubleToInt64Bits(d).ToString(CultureInfo.InvariantCulture)
                    : value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
                // Each value is length-prefixed, null as -1, so "ab" becomes "2:ab|", empty
                // becomes "0:|" and values containing '|' cannot merge.
                text.Append(rendered == null ? -1 : rendered.Length).Append(':').Append(rendered).Append('|');
            };
            // Settings come first, so a changed setting alone also makes IsCurrent false.
            foreach (var property in Config) read(property.GetValue(null));
            foreach (var sample in source)
            {
                read(sample.Name);
                read(sample.GroupName);
                read(sample.CalibrationConcentrationText);
                foreach (var data in sample.Data ?? new List<CompoundData>())
                {
                    if (data == null) { read(null); continue; }
                    read(data.Compound?.Name); read(data.Compound?.Id);
                    foreach (var property in DataScalars) read(property.GetValue(data));
                    // Writing the count first, -1 for null, keeps a null list distinct from an
                    // empty one.
                    read(data.AdditionalComments?.Count ?? -1);
                    foreach (var item in data.AdditionalComments ?? new List<string>()) read(item);
                    read(data.Areas?.Count ?? -1);
                    foreach (var area in data.Areas ?? new List<AreaData>())
                    {
                        if (area == null) { read(null); continue; }
                        foreach (var property in AreaScalars) read(property.GetValue(area));
                    }
                }
            }
            return text.ToString();
        }
    }
}
