/*
 * Data models for a demonstration flow: nodes with a kind, condition, action, threshold, Yes/No
 * strings, a position and a comment, and compound rules with optional Q1/Q3, an expected retention
 * time and search and integration widths, limited to named samples. The two *Text properties are
 * XmlIgnore views that join and split the name lists on semicolons, so XML serialization keeps
 * only the lists. Copy on a rule duplicates both lists so edits to a copy leave the original
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace ComponentAnalysisEditor
{
    public sealed class DemonstrationFlowNode
    {
        public string Id { get; set; }
        public string Label { get; set; }
        public DemonstrationFlowNodeKind Kind { get; set; }
        public DemonstrationFlowCondition Condition { get; set; }
        public DemonstrationFlowAction Action { get; set; }
        public double Threshold { get; set; }
        public string Yes { get; set; }
        public string No { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public string Comment { get; set; }

        public DemonstrationFlowNode Copy()
        {
            // MemberwiseClone copies each member as is, so any reference-typed member such as
            // Condition or Action ends up shared by both copies.
            return (DemonstrationFlowNode)MemberwiseClone();
        }
    }

    public sealed class DemonstrationCompoundRule
    {
        public string CompoundName { get; set; }
        public List<string> SampleNames { get; set; } = new List<string>();
        public double? Q1 { get; set; }
        public double? Q3 { get; set; }
        public double ExpectedRetentionTimeMinutes { get; set; }
        /// <summary>
        /// New rules search 0.5 minutes on each side and integrate over 0.2 minutes unless set
        /// otherwise; the expected retention time starts at zero.
        /// </summary>
        public double SearchHalfWidthMinutes { get; set; } = 0.5;
        public double IntegrationWidthMinutes { get; set; } = 0.2;

        // Scope is explicit because the same drug may have different RTs in different samples.
        [XmlIgnore]
        public string SampleNamesText
        {
            get { return string.Join("; ", SampleNames ?? new List<string>()); }
            set
            {
                // Example: "A; ;B ;" becomes ["A", "B"], because empty pieces are dropped after
                // trimming.
                SampleNames = (value ?? "")
                    .Split(new[] { ';' })
                    .Select(name => name.Trim())
                    .Where(name => name.Length > 0)
                    .ToList();
            }
        }

        public bool MatchesSampleName(string sampleName)
        {
            // A null or empty list matches every sample; otherwise both sides are trimmed and
            // compared ignoring case, so " s1" matches "S1".
            return SampleNames == null || SampleNames.Count == 0 ||
                SampleNames.Any(name => string.Equals(name.Trim(), (sampleName ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
        }

        public List<string> ReferenceSampleNames { get; set; } = new List<string>();
        [XmlIgnore]
        public string ReferenceSampleNamesText
        {
            get { return string.Join("; ", ReferenceSampleNames ?? new List<string>()); }
            set
            {
                ReferenceSampleNames = (value ?? "")
                    .Split(new[] { ';' })
                    .Select(name => name.Trim())
                    .Where(name => name.Length > 0)
                    .ToList();
            }
        }

        public DemonstrationCompoundRule Copy()
        {
            DemonstrationCompoundRule copy = (DemonstrationCompoundRule)MemberwiseClone();
            // A null list stays null in the copy instead of becoming an empty list.
            copy.SampleNames = SampleNames == null ? null : new List<string>(SampleNames);
            copy.ReferenceSampleNames = ReferenceSampleNames == null ? null : new List<string>(ReferenceSampleNames);
            return copy;
        }
    }
}
