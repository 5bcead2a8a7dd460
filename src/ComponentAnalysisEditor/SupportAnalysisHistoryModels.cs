/*
 * Plain data classes with settable properties and no behavior. A record carries a version, a
 * policy and a rule fingerprint, and nests one entry of counts and one snapshot of definition,
 * rows, rules and notes. An index holds a list of ids, and a pointer holds a single id.
 */
using System;
using System.Collections.Generic;

namespace ComponentAnalysisEditor
{
    public sealed class SupportAnalysisHistoryEntry
    {
        public string Id { get; set; }
        public string SavedUtc { get; set; }
        public string DataFingerprint { get; set; }
        public int SampleCount { get; set; }
        public int ClassCount { get; set; }
        public int CompoundCount { get; set; }
    }

    public sealed class SupportAnalysisHistorySnapshot
    {
        public string Definition { get; set; }
        public List<LipidClassRow> Rows { get; set; }
        public List<LipidClassRule> Classification { get; set; }
        public List<string> Notes { get; set; }
    }

    public sealed class SupportAnalysisHistoryRecord
    {
        public int Version { get; set; }
        public string Policy { get; set; }
        public string RuleFingerprint { get; set; }
        public SupportAnalysisHistoryEntry Entry { get; set; }
        public SupportAnalysisHistorySnapshot Snapshot { get; set; }
    }

    public sealed class SupportAnalysisHistoryIndex
    {
        /// <summary>
        /// Starts as an empty list, so a new index can be enumerated without a null check; the
        /// other list properties here start null.
        /// </summary>
        public List<string> Ids { get; set; } = new List<string>();
    }

    public sealed class SupportAnalysisHistoryPointer
    {
        public string Id { get; set; }
    }
}
