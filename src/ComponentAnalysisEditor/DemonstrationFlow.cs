/*
 * Defines a flowchart that routes each compound through condition and action nodes, along with
 * global timing and search settings and a list of per-compound rules. Validate checks the setting
 * ranges, the shape of each node, its connection targets, cycles, and reachability from the single
 * Start node, and then checks the rules. DemonstrationFlowSettings keeps one process-wide cached
 * flow behind a lock. It loads the flow lazily from XML, falls back to the default flow when
 * loading fails, and hands out copies. Saving copies and validates the flow first, writes it
 * through a size-capped stream, and only then replaces the cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace ComponentAnalysisEditor
{
    [XmlRoot("DemonstrationFlow")]
    public sealed class DemonstrationFlow
    {
        /// <summary>
        /// Validate rejects every value other than 1.
        /// </summary>
        public int Version { get; set; } = 1;
        public string Name { get; set; } = "Demonstration";
        /// <summary>
        /// Validate accepts values from 1 to 100000.
        /// </summary>
        public int RepeatCount { get; set; } = 3;
        public bool RequireMatchingRule { get; set; }
        public DemonstrationRepeatMode RepeatMode { get; set; }
        public int CycleDelayMilliseconds { get; set; } = 1000;
        /// <summary>
        /// Applies to each Wait action node, and the total across all Wait nodes is capped at 60000
        /// ms per compound.
        /// </summary>
        public int WaitMilliseconds { get; set; } = 250;
        public double SearchFromMinutes { get; set; }
        /// <summary>
        /// Validate requires 0 &lt;= SearchFromMinutes &lt; SearchToMinutes &lt;= 10000.
        /// </summary>
        public double SearchToMinutes { get; set; } = 60;
        public double IntegrationWidthMinutes { get; set; } = 0.2;
        public double ConsensusToleranceMinutes { get; set; } = 0.15;
        public List<DemonstrationFlowNode> Nodes { get; set; } = new List<DemonstrationFlowNode>();
        public List<DemonstrationCompoundRule> CompoundRules { get; set; } = new List<DemonstrationCompoundRule>();

        /// <summary>
        /// MemberwiseClone copies the scalar settings, and the two lists are rebuilt from each
        /// entry's Copy(). Adding or removing entries in the copy therefore leaves the original's
        /// lists untouched. A null list stays null and null entries stay null.
        /// </summary>
        public DemonstrationFlow Copy()
        {
            var copy = (DemonstrationFlow)MemberwiseClone();
            copy.Nodes = Nodes?.Select(node => node?.Copy()).ToList();
            copy.CompoundRules = CompoundRules?.Select(rule => rule?.Copy()).ToList();
            return copy;
        }

        public static DemonstrationFlow CreateDefault()
        {
            // The default graph runs START to DATA. DATA goes Yes to MODEL and No to SKIP. MODEL
            // goes Yes to AI and No to AUTO. AI leads to PICKED, which goes Yes to JUDGE and No to
            // AUTO. AUTO and JUDGE lead on to WAIT, and WAIT and SKIP both end at END. X and Y are
            // canvas positions and must lie within 0–20000.
            return new DemonstrationFlow
            {
                Nodes = new List<DemonstrationFlowNode>
                {
                    new DemonstrationFlowNode { Id="START", Label="Loaded compound", Kind=DemonstrationFlowNodeKind.Start, Yes="DATA", X=30, Y=150 },
                    new DemonstrationFlowNode { Id="DATA", Label="Non-zero data in range?", Kind=DemonstrationFlowNodeKind.Condition, Condition=DemonstrationFlowCondition.HasData, Yes="MODEL", No="SKIP", X=380, Y=150 },
                    new DemonstrationFlowNode { Id="MODEL", Label="Matching AI model?", Kind=DemonstrationFlowNodeKind.Condition, Condition=DemonstrationFlowCondition.HasAiModel, Yes="AI", No="AUTO", X=730, Y=150 },
                    new DemonstrationFlowNode { Id="AI", Label="AI Pick", Kind=DemonstrationFlowNodeKind.Action, Action=DemonstrationFlowAction.AiPick, Yes="PICKED", X=1080, Y=35 },
                    new DemonstrationFlowNode { Id="PICKED", Label="AI selected a peak?", Kind=DemonstrationFlowNodeKind.Condition, Condition=DemonstrationFlowCondition.HasSelectedPeak, Yes="JUDGE", No="AUTO", X=1430, Y=35 },
                    new DemonstrationFlowNode { Id="AUTO", Label="Consensus AutoPick", Kind=DemonstrationFlowNodeKind.Action, Action=DemonstrationFlowAction.ConsensusAutoPick, Yes="JUDGE", X=1430, Y=265 },
                    new DemonstrationFlowNode { Id="JUDGE", Label="Peak Judgement flow", Kind=DemonstrationFlowNodeKind.Action, Action=DemonstrationFlowAction.ApplyPeakJudgement, Yes="WAIT", X=1780, Y=150 },
                    new DemonstrationFlowNode { Id="WAIT", Label="Wait", Kind=DemonstrationFlowNodeKind.Action, Action=DemonstrationFlowAction.Wait, Yes="END", X=2130, Y=150 },
                    new DemonstrationFlowNode { Id="SKIP", Label="No peak / gray", Kind=DemonstrationFlowNodeKind.Action, Action=DemonstrationFlowAction.Skip, Yes="END", X=730, Y=395 },
                    new DemonstrationFlowNode { Id="END", Label="Next compound", Kind=DemonstrationFlowNodeKind.End, X=2480, Y=150 }
                }
            };
        }

        /// <summary>
        /// Collects every problem instead of stopping at the first one, and returns an empty list
        /// when the flow is valid.
        /// </summary>
        public List<string> Validate()
        {
            var errors = new List<string>();
            if (Version != 1) errors.Add("Unsupported Demonstration flow version.");
            if (!Enum.IsDefined(typeof(DemonstrationRepeatMode), RepeatMode)) errors.Add("Unknown repeat mode.");
            if (RepeatCount < 1 || RepeatCount > 100000) errors.Add("Cycles must be between 1 and 100000.");
            if (CycleDelayMilliseconds < 0 || CycleDelayMilliseconds > 3600000) errors.Add("Cycle delay must be between 0 and 3600 seconds.");
            if (string.IsNullOrWhiteSpace(Name) || Name.Length > 200) errors.Add("A flow name of 1–200 characters is required.");
            if (WaitMilliseconds < 0 || WaitMilliseconds > 10000) errors.Add("Wait must be between 0 and 10000 milliseconds.");
            if (!Finite(SearchFromMinutes) || !Finite(SearchToMinutes) || SearchFromMinutes < 0 || SearchToMinutes <= SearchFromMinutes || SearchToMinutes > 10000) errors.Add("Search range must be finite, increasing and between 0 and 10000 minutes.");
            if (!PositiveMinutes(IntegrationWidthMinutes)) errors.Add("Integration width must be > 0 and <= 1000 minutes.");
            if (!PositiveMinutes(ConsensusToleranceMinutes)) errors.Add("Consensus tolerance must be > 0 and <= 1000 minutes.");
            // Returns early because the checks below iterate Nodes. In this case the compound
            // rules are not checked at all.
            if (Nodes == null || Nodes.Count < 2 || Nodes.Count > 100) { errors.Add("A flow must contain 2–100 nodes."); return errors; }

            // Only nodes with a well-formed, unique ID enter this map. The comparison is ordinal,
            // so "a" and "A" are different IDs.
            var byId = new Dictionary<string, DemonstrationFlowNode>(StringComparer.Ordinal);
            foreach (var node in Nodes)
            {
                // A null entry is skipped here but still counts toward the 2–100 node limit.
                if (node == null) { errors.Add("Null node."); continue; }
                if (string.IsNullOrWhiteSpace(node.Id) || node.Id.Length > 64 || node.Id.Any(char.IsWhiteSpace)) errors.Add("Each node needs an ID of 1–64 characters without whitespace.");
                else if (byId.ContainsKey(node.Id)) errors.Add("Duplicate node ID: " + node.Id);
                else byId.Add(node.Id, node);
                // All three enum fields are checked whatever the Kind, so an unused Condition or
                // Action must still hold a defined value.
                if (!Enum.IsDefined(typeof(DemonstrationFlowNodeKind), node.Kind) || !Enum.IsDefined(typeof(DemonstrationFlowCondition), node.Condition) || !Enum.IsDefined(typeof(DemonstrationFlowAction), node.Action)) errors.Add("Unknown node operation: " + node.Id);
                if (!Finite(node.X) || !Finite(node.Y) || node.X<0||node.Y<0||node.X>20000||node.Y>20000) errors.Add("Invalid node position: " + node.Id);
                if ((node.Label?.Length ?? 0) > 200 || (node.Comment?.Length ?? 0) > 2048) errors.Add("Node text is too long: " + node.Id);
                if (!Finite(node.Threshold) || node.Threshold < 0) errors.Add("Threshold must be finite and nonnegative: " + node.Id);
                // An End node has no outgoing edges, and only a Condition may set No. A
                // non-condition node whose No is set is reported, not ignored.
                if (node.Kind == DemonstrationFlowNodeKind.End && (!string.IsNullOrEmpty(node.Yes) || !string.IsNullOrEmpty(node.No))) errors.Add("End nodes cannot have connections: " + node.Id);
                if (node.Kind != DemonstrationFlowNodeKind.Condition && !string.IsNullOrEmpty(node.No)) errors.Add("Only a condition has a No connection: " + node.Id);
            }

            // The null-conditional operator keeps null entries from throwing here.
            var starts = Nodes.Where(n => n?.Kind == DemonstrationFlowNodeKind.Start).ToList();
            if (starts.Count != 1) errors.Add("Exactly one Start node is required.");
            if (!Nodes.Any(n => n?.Kind == DemonstrationFlowNodeKind.End)) errors.Add("An End node is required.");
            // Only nodes in byId have their edges checked. A null target is reported as "(empty)".
            foreach (var node in byId.Values)
                foreach (var target in Edges(node))
                {
                    if (string.IsNullOrEmpty(target) || !byId.ContainsKey(target)) errors.Add("Missing connection from " + node.Id + ": " + (target ?? "(empty)"));
                    else if (byId[target].Kind == DemonstrationFlowNodeKind.Start) errors.Add("A connection cannot return to Start.");
                }
            // The long cast keeps the product from overflowing int when WaitMilliseconds is out of
            // range. Example: 10000 ms × 7 Wait nodes = 70000, which exceeds 60000 and fails.
            if ((long)WaitMilliseconds * Nodes.Count(n => n?.Kind == DemonstrationFlowNodeKind.Action && n.Action == DemonstrationFlowAction.Wait) > 60000) errors.Add("Total configured Wait time must not exceed 60 seconds per compound.");

            // The traversal runs only when no errors exist, because Visit indexes byId directly
            // and needs starts[0] plus every target to be present.
            if (errors.Count == 0)
            {
                var active = new HashSet<string>(StringComparer.Ordinal); var seen = new HashSet<string>(StringComparer.Ordinal);
                // A depth-first search from Start, where meeting a node still on the current path
                // means a cycle.
                if (!Visit(starts[0].Id, byId, active, seen)) errors.Add("Cycles are not allowed; looping is managed by Demonstration itself.");
                // After a cycle is found, Visit stops early and seen stays partial, so extra
                // "Unreachable node" messages can accompany the cycle error.
                foreach (var unused in byId.Keys.Where(id => !seen.Contains(id))) errors.Add("Unreachable node: " + unused);
            }
            // Rules are validated even when the graph has errors, provided the early return above
            // was not taken.
            ValidateRules(errors);
            return errors;
        }


        private void ValidateRules(List<string> errors)
        {
            // A null list and an oversized list produce the same message.
            if (CompoundRules == null || CompoundRules.Count > 4096) { errors.Add("At most 4096 compound rules are allowed."); return; }
            foreach (var rule in CompoundRules)
            {
                if (rule == null) { errors.Add("Null compound rule."); continue; }
                if (string.IsNullOrWhiteSpace(rule.CompoundName) || rule.CompoundName.Length > 256) errors.Add("Each rule needs a compound name of 1–256 characters.");
                // Duplicates are detected after trimming and ignoring case, so "S1" and " s1"
                // collide. Semicolons are forbidden in names. An empty list is allowed.
                if (rule.SampleNames == null || rule.SampleNames.Count > 4096 || rule.SampleNames.Any(name => string.IsNullOrWhiteSpace(name) || name.Length > 256 || name.Contains(";")) || rule.SampleNames.Select(name => name.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Count() != rule.SampleNames.Count) errors.Add("Sample names must be unique, nonempty names of at most 256 characters (maximum 4096 names per rule): " + rule.CompoundName);
                // The subset check in the else branch runs only when the reference list itself is
                // valid and SampleNames is non-empty. An empty SampleNames list imposes no
                // membership requirement.
                if (rule.ReferenceSampleNames == null || rule.ReferenceSampleNames.Count > 4096 || rule.ReferenceSampleNames.Any(name => string.IsNullOrWhiteSpace(name) || name.Length > 256 || name.Contains(";")) || rule.ReferenceSampleNames.Select(name => name.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Count() != rule.ReferenceSampleNames.Count) errors.Add("Reference sample names must be unique, nonempty names of at most 256 characters (maximum 4096 names per rule): " + rule.CompoundName);
                else if (rule.SampleNames != null && rule.SampleNames.Count > 0 && rule.ReferenceSampleNames.Any(name => !rule.SampleNames.Any(sample => string.Equals(sample?.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase)))) errors.Add("Reference samples must belong to the rule's applicable Sample names: " + rule.CompoundName);
                // The expected retention time must lie in 0–10000, and both the half-width and the
                // integration width must lie in (0, 1000].
                if (!Finite(rule.ExpectedRetentionTimeMinutes) || rule.ExpectedRetentionTimeMinutes < 0 || rule.ExpectedRetentionTimeMinutes > 10000 || !PositiveMinutes(rule.SearchHalfWidthMinutes) || !PositiveMinutes(rule.IntegrationWidthMinutes)) errors.Add("Invalid retention time or window in rule: " + rule.CompoundName);
                // A null Q1 or Q3 means the rule does not constrain that value.
                if ((rule.Q1.HasValue && (!Finite(rule.Q1.Value) || rule.Q1.Value <= 0)) || (rule.Q3.HasValue && (!Finite(rule.Q3.Value) || rule.Q3.Value <= 0))) errors.Add("Rule Q1/Q3 must be positive finite numbers or empty: " + rule.CompoundName);
            }
            // Rules for the same compound are grouped by trimmed name, ignoring case.
            foreach (var group in CompoundRules.Where(rule => rule != null && rule.CompoundName != null).GroupBy(rule => rule.CompoundName.Trim(), StringComparer.OrdinalIgnoreCase))
            {
                var ordered = group.ToList();
                // Every pair in a group is compared, and each ambiguous pair adds its own message.
                // Three identical rules therefore yield three messages.
                for (int i=0;i<ordered.Count;i++)
                    for (int j=i+1;j<ordered.Count;j++)
                        if (Specificity(ordered[i])==Specificity(ordered[j]) && Overlaps(ordered[i].Q1,ordered[j].Q1) && Overlaps(ordered[i].Q3,ordered[j].Q3) && SampleScopesOverlap(ordered[i], ordered[j])) errors.Add("Ambiguous compound rules: " + group.Key);
            }
        }
        /// <summary>
        /// A sample list weighs 4 and each of Q1 and Q3 weighs 1, giving a range of 0–6. Because Q1
        /// and Q3 together total only 2, any rule with a sample list outranks every rule without
        /// one. Example: samples plus Q1 gives 5, while Q1 plus Q3 gives 2.
        /// </summary>
        internal static int Specificity(DemonstrationCompoundRule rule) { return (rule.SampleNames?.Count > 0 ? 4 : 0) + (rule.Q1.HasValue ? 1 : 0) + (rule.Q3.HasValue ? 1 : 0); }
        /// <summary>
        /// A null or empty sample list applies to all samples, so it overlaps any other scope. Two
        /// non-empty lists overlap when they share a trimmed, case-insensitive name.
        /// </summary>
        private static bool SampleScopesOverlap(DemonstrationCompoundRule first, DemonstrationCompoundRule second)
        {
            if (first.SampleNames != null && second.SampleNames != null && first.SampleNames.Count > 0 && second.SampleNames.Count > 0) return first.SampleNames.Select(name => name?.Trim()).Intersect(second.SampleNames.Select(name => name?.Trim()), StringComparer.OrdinalIgnoreCase).Any();
            return true;
        }
        /// <summary>
        /// A missing value acts as a wildcard. Two present values overlap when they differ by at
        /// most 1e-6, so 100.0 and 100.0000005 overlap.
        /// </summary>
        private static bool Overlaps(double? first, double? second) { return !first.HasValue || !second.HasValue || Math.Abs(first.Value - second.Value) <= .000001; }
        internal static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
        /// <summary>
        /// Accepts only finite values in (0, 1000].
        /// </summary>
        private static bool PositiveMinutes(double value) { return Finite(value) && value > 0 && value <= 1000; }
        /// <summary>
        /// End yields nothing, Start and Action yield Yes, and Condition yields Yes and then No.
        /// Yielded targets may be null or empty.
        /// </summary>
        internal static IEnumerable<string> Edges(DemonstrationFlowNode node)
        {
            if (node.Kind == DemonstrationFlowNodeKind.End) yield break;
            yield return node.Yes;
            if (node.Kind == DemonstrationFlowNodeKind.Condition) yield return node.No;
        }
        /// <summary>
        /// visiting holds the current path and visited holds finished nodes. Every id must exist in
        /// nodes or the lookup throws. Recursion depth is bounded by the 100-node limit.
        /// </summary>
        private static bool Visit(string id, IDictionary<string, DemonstrationFlowNode> nodes, ISet<string> visiting, ISet<string> visited)
        {
            if (visiting.Contains(id)) return false;
            if (visited.Contains(id)) return true;
            visiting.Add(id);
            foreach (var next in Edges(nodes[id])) if (!Visit(next,nodes,visiting,visited)) return false;
            // Leaving the path before marking the node finished lets a node reached by two
            // branches count as shared rather than cyclic.
            visiting.Remove(id); visited.Add(id); return true;
        }
        /// <summary>
        /// Implements Kahn's algorithm. It needs non-null nodes, unique IDs, and existing targets,
        /// or the dictionaries throw. Nodes caught in a cycle are left out of the result. Ties keep
        /// list order.
        /// </summary>
        internal List<DemonstrationFlowNode> TopologicalOrder()
        {
            var incoming = Nodes.ToDictionary(n => n.Id, n => 0, StringComparer.Ordinal);
            foreach (var node in Nodes) foreach (var id in Edges(node)) incoming[id]++;
            var queue = new Queue<DemonstrationFlowNode>(Nodes.Where(n => incoming[n.Id] == 0));
            var map = Nodes.ToDictionary(n => n.Id, StringComparer.Ordinal); var ordered = new List<DemonstrationFlowNode>();
            while (queue.Count > 0) {
                var node = queue.Dequeue(); ordered.Add(node);
                // A node is enqueued only after all its predecessors are dequeued. In the default
                // flow JUDGE has two incoming edges, from PICKED and AUTO, and waits for both.
                foreach (var id in Edges(node)) if (--incoming[id]==0) queue.Enqueue(map[id]);
            }
            return ordered;
        }
    }

    public static class DemonstrationFlowSettings
    {
        /// <summary>
        /// A write-only wrapper that counts bytes and refuses any write that would push the total
        /// past MaximumFileBytes.
        /// </summary>
        private sealed class BoundedWriteStream : Stream
        {
            private readonly Stream destination; private long written;
            internal BoundedWriteStream(Stream destination) { this.destination = destination; }
            public override bool CanRead { get { return false; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return true; } }
            public override long Length { get { return written; } }
            public override long Position { get { return written; } set { throw new NotSupportedException(); } }
            public override void Flush() { destination.Flush(); }
            public override void Write(byte[] buffer, int offset, int count) {
                // The check runs before writing, and it compares count with the remaining room
                // instead of computing written + count. Example: with 4194000 bytes written, a
                // 500-byte write exceeds the 304 bytes left and throws.
                if (count > MaximumFileBytes - written) throw new InvalidOperationException("Demonstration flow exceeds 4 MB. Reduce the number or length of rules/sample names.");
                destination.Write(buffer, offset, count); written += count;
            }
            public override int Read(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
        }
        /// <summary>
        /// 4 MiB, which is 4194304 bytes, caps both the file size and the characters read on load
        /// and the bytes written on save.
        /// </summary>
        private const int MaximumFileBytes = 4 * 1024 * 1024;
        /// <summary>
        /// Guards current and the writes to LoadWarning.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Stays null until the first GetEditableCopy or Save. It is never handed out directly.
        /// </summary>
        private static DemonstrationFlow current;
        public static string FilePath { get { return ConfigFilePaths.GetPath("DemonstrationFlow.xml"); } }
        public static string LoadWarning { get; private set; }
        /// <summary>
        /// Loads lazily. The listed exception types set LoadWarning and activate the default flow,
        /// and that warning persists until a successful Save. Other exceptions propagate with
        /// current still null, so the next call retries.
        /// </summary>
        public static DemonstrationFlow GetEditableCopy()
        {
            lock (Gate) {
                if (current == null) {
                    try { current = File.Exists(FilePath) ? LoadFile(FilePath) : DemonstrationFlow.CreateDefault(); }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidOperationException || ex is XmlException || ex is ArgumentException) { LoadWarning = "The saved Demonstration flow could not be loaded. The default flow is active. " + ex.Message; current = DemonstrationFlow.CreateDefault(); }
                }
                // Returning a copy keeps caller edits out of the cached flow until Save.
                return current.Copy();
            }
        }
        /// <summary>
        /// DTDs are prohibited and no resolver is set. XmlSerializer reports malformed content as
        /// InvalidOperationException, and failed validation surfaces as ArgumentException.
        /// GetEditableCopy catches both.
        /// </summary>
        public static DemonstrationFlow LoadFile(string path)
        {
            var settings = new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=MaximumFileBytes}; DemonstrationFlow flow;
            // Checking the file length up front rejects oversized files before any parsing starts.
            using(var stream=File.OpenRead(path)) { if(stream.Length>MaximumFileBytes) throw new InvalidOperationException("Demonstration flow exceeds 4 MB.");
            using(var reader=XmlReader.Create(stream,settings))
            { flow=(DemonstrationFlow)new XmlSerializer(typeof(DemonstrationFlow)).Deserialize(reader); } }
            EnsureValid(flow); return flow;
        }
        /// <summary>
        /// Copying first means validation and serialization see the same snapshot even if the
        /// caller keeps editing. A null flow fails in EnsureValid with ArgumentNullException.
        /// </summary>
        public static void SaveFile(string path, DemonstrationFlow flow)
        {
            var copy=flow?.Copy(); EnsureValid(copy);
            // An oversize result throws InvalidOperationException from inside this callback.
            AtomicFile.Write(path, stream=>new XmlSerializer(typeof(DemonstrationFlow)).Serialize(new BoundedWriteStream(stream), copy));
        }
        /// <summary>
        /// Validates once outside the lock so invalid input fails without blocking. The cache is
        /// replaced only after SaveFile succeeds, so a failed write keeps the previous flow active.
        /// </summary>
        public static void Save(DemonstrationFlow flow)
        {
            var copy=flow?.Copy(); EnsureValid(copy);
            lock(Gate) { SaveFile(FilePath,copy); current=copy; LoadWarning=null; }
        }
        /// <summary>
        /// Joins all validation messages with newlines into a single ArgumentException.
        /// </summary>
        internal static void EnsureValid(DemonstrationFlow flow)
        {
            if(flow==null) throw new ArgumentNullException("flow"); var errors=flow.Validate(); if(errors.Count>0) throw new ArgumentException(string.Join(Environment.NewLine,errors));
        }
    }
}
