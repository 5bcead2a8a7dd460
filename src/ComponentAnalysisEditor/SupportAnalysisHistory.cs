/*
 * Keeps lipid class summary results on disk and brings them back, keyed by SHA-256 digests of the
 * measured input and of the class rules. Fingerprint hashes the analysis settings, the peak
 * judgement flow and every sample's scalar data. PrepareSave checks a result and pairs it with
 * that fingerprint. SavePrepared derives a content id, writes the record, then updates a
 * newest-first index and two pointers: one per data fingerprint and one per data-and-rules pair.
 * Restore and load paths follow those pointers and re-verify each record against its id, all under
 * one lock shared per cache directory.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace ComponentAnalysisEditor
{
    internal sealed class SupportAnalysisHistory
    {
        /// <summary>
        /// Caps the index; when the index is trimmed, ids past the newest 100 disappear from it,
        /// but this code does not delete their records.
        /// </summary>
        internal const int MaximumEntries = 100;
        /// <summary>
        /// Stored in every record and compared in TryReadRecord, so a record written with another
        /// value reads as absent.
        /// </summary>
        private const int FormatVersion = 1;
        /// <summary>
        /// Also written into each data fingerprint, so changing this string changes every
        /// fingerprint and every record check.
        /// </summary>
        private const string AggregationPolicy = "comment-primary-representative-min-id-v1";
        /// <summary>
        /// Fixed cache key under which the single history index is kept.
        /// </summary>
        private static readonly string IndexKey = SupportLocalCache.Hash("MCAT analysis history index v1");
        /// <summary>
        /// One lock object per cache directory, compared case-insensitively, so separate instances
        /// over the same directory serialize against each other.
        /// </summary>
        private static readonly ConcurrentDictionary<string, object> DirectoryGates =
            new ConcurrentDictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Property lists are resolved once per type and sorted by name, so the hashed byte order
        /// does not depend on reflection order.
        /// </summary>
        private static readonly PropertyInfo[] SampleScalars = Scalars(typeof(Sample));
        private static readonly PropertyInfo[] CompoundScalars = Scalars(typeof(Compound));
        private static readonly PropertyInfo[] DataScalars = Scalars(typeof(CompoundData));
        private static readonly PropertyInfo[] AreaScalars = Scalars(typeof(AreaData));
        private static readonly PropertyInfo[] FlowScalars = Scalars(typeof(PeakJudgementFlow));
        private static readonly PropertyInfo[] NodeScalars = Scalars(typeof(PeakFlowNode));
        /// <summary>
        /// Static AppConfig settings whose names match an analysis prefix; WriteProperties reads
        /// them with a null target.
        /// </summary>
        private static readonly PropertyInfo[] Configuration = typeof(AppConfig)
            .GetProperties(BindingFlags.Public | BindingFlags.Static)
            .Where(property => property.CanRead && ScalarType(property.PropertyType) && IsAnalysisSetting(property.Name))
            .OrderBy(property => property.Name, StringComparer.Ordinal)
            .ToArray();

        private readonly SupportLocalCache cache;
        /// <summary>
        /// Optional per-sample text that is mixed into the fingerprint; when null, only an absent
        /// marker is written.
        /// </summary>
        private readonly Func<Sample, string> sourceIdentity;
        private readonly Func<string> settingsIdentity;
        /// <summary>
        /// When set, replaces the whole built-in fingerprint computation.
        /// </summary>
        private readonly Func<IList<Sample>, string> fingerprintProvider;
        private readonly object gate;

        internal SupportAnalysisHistory(SupportLocalCache cache, Func<Sample, string> sourceIdentity = null,
            Func<string> settingsIdentity = null, Func<IList<Sample>, string> fingerprintProvider = null)
        {
            this.cache = cache ?? throw new ArgumentNullException("cache");
            this.sourceIdentity = sourceIdentity;
            this.settingsIdentity = settingsIdentity;
            this.fingerprintProvider = fingerprintProvider;
            // Instances over the same directory path receive the same gate object from the shared
            // dictionary.
            gate = DirectoryGates.GetOrAdd(cache.DirectoryPath, ignored => new object());
        }

        /// <summary>
        /// Every collection writes its count first, or -1 for null, and every nullable item writes
        /// a presence flag, so null and empty lists, or items shifted between lists, produce
        /// different digests; for example a sample with Data null writes -1 while an empty Data
        /// writes 0.
        /// </summary>
        internal string Fingerprint(IList<Sample> samples)
        {
            if (samples == null) throw new ArgumentNullException("samples");
            if (fingerprintProvider != null) return fingerprintProvider(samples);
            return Digest(writer =>
            {
                writer.Write("MCAT measured class-summary input v1");
                // The policy text is hashed word for word, so editing it changes every fingerprint
                // and saved pointers stop matching.
                writer.Write(AggregationPolicy); writer.Write("Classification and summary names use Comment, falling back to the compound name only when Comment is empty. When no quan/qual or other role is specified, the lowest-ID representative transition for each Comment name is used across all samples. ID ties are resolved by compound name, Q1, Q2, and Q3 in string order. Multiple peaks of the representative are summed. Samples lacking that representative are treated as missing. Explicit role suffixes in Comment retain their existing aggregation rules.");
                WriteProperties(writer, null, Configuration);
                WriteString(writer, settingsIdentity == null ? null : settingsIdentity());
                // The current flow is read at each call, so a change to peak judgement settings
                // yields a new fingerprint.
                PeakJudgementFlow flow = PeakJudgementSettings.GetEditableCopy();
                WriteProperties(writer, flow, FlowScalars);
                writer.Write(flow == null || flow.Nodes == null ? -1 : flow.Nodes.Count);
                if (flow != null && flow.Nodes != null)
                {
                    foreach (PeakFlowNode node in flow.Nodes) WriteProperties(writer, node, NodeScalars);
                }
                writer.Write(samples.Count);
                foreach (Sample sample in samples)
                {
                    writer.Write(sample != null); if (sample == null) continue;
                    WriteProperties(writer, sample, SampleScalars); WriteString(writer, sourceIdentity == null ? null : sourceIdentity(sample));
                    writer.Write(sample.Data == null ? -1 : sample.Data.Count);
                    if (sample.Data == null) continue;
                    foreach (CompoundData data in sample.Data)
                    {
                        writer.Write(data != null); if (data == null) continue;
                        // The comment base name is hashed alongside the raw scalars, so a change
                        // in how it is derived also changes the fingerprint.
                        WriteProperties(writer, data.Compound, CompoundScalars); WriteProperties(writer, data, DataScalars); WriteString(writer, TransitionSettings.CommentBaseName(data));
                        writer.Write(data.AdditionalComments == null ? -1 : data.AdditionalComments.Count);
                        if (data.AdditionalComments != null) foreach (string value in data.AdditionalComments) WriteString(writer, value);
                        writer.Write(data.Areas == null ? -1 : data.Areas.Count);
                        if (data.Areas != null) foreach (AreaData area in data.Areas) WriteProperties(writer, area, AreaScalars);
                    }
                }
            });
        }

        /// <summary>
        /// Returns null when PrepareSave rejects the input, or when the written record cannot be
        /// read back.
        /// </summary>
        internal SupportAnalysisHistoryEntry Save(IList<Sample> samples, LipidSummaryResult result)
        {
            PreparedSave prepared = PrepareSave(samples, result);
            return prepared == null ? null : SavePrepared(prepared);
        }

        /// <summary>
        /// Captures and checks the result now, so it can be stored later through SavePrepared;
        /// returns null for null input, an invalid snapshot, or a row naming an unknown sample.
        /// </summary>
        internal PreparedSave PrepareSave(IList<Sample> samples, LipidSummaryResult result)
        {
            if (samples == null || result == null) return null;
            SupportAnalysisHistorySnapshot snapshot = Snapshot(result);
            if (!ValidSnapshot(snapshot)) return null;
            string fingerprint = Fingerprint(samples);
            // Sample labels are the 1-based position plus the name, e.g. the second sample named A
            // gives "2: A"; a null sample gives "3: " because concatenating null adds no text.
            HashSet<string> knownSamples = new HashSet<string>(
                samples.Select((sample, index) => (index + 1).ToString(CultureInfo.InvariantCulture) + ": " + (sample == null ? null : sample.Name)),
                StringComparer.Ordinal);
            if (snapshot.Rows.Any(row => !knownSamples.Contains(row.Sample))) return null;
            return new PreparedSave(fingerprint, samples.Count, snapshot);
        }

        /// <summary>
        /// The id is a digest of the data fingerprint, the rule fingerprint and the snapshot, so
        /// saving identical content again yields the same id and overwrites that record.
        /// </summary>
        internal SupportAnalysisHistoryEntry SavePrepared(PreparedSave prepared)
        {
            if (prepared == null) return null;
            string fingerprint = prepared.DataFingerprint;
            string rules = prepared.RuleFingerprint;
            SupportAnalysisHistorySnapshot snapshot = prepared.CopyForStorage();
            string id = Digest(writer =>
            {
                writer.Write(fingerprint); writer.Write(rules); WriteSnapshot(writer, snapshot);
            });
            lock (gate)
            {
                SupportAnalysisHistoryRecord existing;
                // A re-save of an existing id keeps its first SavedUtc, in round-trip "o" format,
                // which TryReadRecord requires to parse as UTC.
                string saved = TryReadRecord(id, out existing) ? existing.Entry.SavedUtc : DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                SupportAnalysisHistoryEntry entry = new SupportAnalysisHistoryEntry
                {
                    Id = id, SavedUtc = saved, DataFingerprint = fingerprint, SampleCount = prepared.SampleCount,
                    ClassCount = snapshot.Classification.Select(rule => rule.LipidClass).Distinct(StringComparer.Ordinal).Count(),
                    CompoundCount = snapshot.Classification.Count
                };
                SupportAnalysisHistoryRecord record = new SupportAnalysisHistoryRecord
                { Version = FormatVersion, Policy = AggregationPolicy, RuleFingerprint = rules, Entry = entry, Snapshot = snapshot };
                cache.Write("analysis", id, record);
                // Reading back through full verification means that, if the written record fails
                // its checks, the index and pointers are left unchanged and null is returned.
                if (!TryReadRecord(id, out existing)) return null;
                // Moves the id to the front, so the index stays newest first; the Take below drops
                // anything past MaximumEntries.
                SupportAnalysisHistoryIndex index = ReadIndex(); index.Ids.Remove(id); index.Ids.Insert(0, id);
                index.Ids = index.Ids.Take(MaximumEntries).ToList(); cache.Write("analysis_history", IndexKey, index);
                // Latest save for this data, whatever its rules; used when restoring without
                // rules.
                cache.Write("analysis_current", fingerprint, new SupportAnalysisHistoryPointer { Id = id });
                // Latest save for this exact data-and-rules pair.
                cache.Write("analysis_rules", RuleKey(fingerprint, rules), new SupportAnalysisHistoryPointer { Id = id });
                return CopyEntry(existing.Entry);
            }
        }

        internal bool TryRestore(IList<Sample> samples, out LipidSummaryResult result)
        { return TryRestoreCore(samples, null, out result); }

        internal bool TryRestore(IList<Sample> samples, IList<LipidClassRule> currentRules, out LipidSummaryResult result)
        { return TryRestoreCore(samples, currentRules, out result); }

        /// <summary>
        /// Without current rules, the most recent result for the data is restored; with rules, only
        /// a result saved under that exact rule fingerprint matches.
        /// </summary>
        private bool TryRestoreCore(IList<Sample> samples, IList<LipidClassRule> currentRules,
            out LipidSummaryResult result)
        {
            result = null;
            if (samples == null) return false;
            string fingerprint = Fingerprint(samples);
            string rules = currentRules == null ? null : RulesFingerprint(currentRules);
            return TryRestoreFingerprint(fingerprint, rules, out result);
        }

        internal bool TryRestoreFingerprint(string fingerprint, string rules, out LipidSummaryResult result)
        {
            result = null;
            // Rejects malformed keys before any cache access.
            if (!ValidHash(fingerprint) || (rules != null && !ValidHash(rules))) return false;
            string pointer = rules == null ? "analysis_current" : "analysis_rules";
            string key = rules == null ? fingerprint : RuleKey(fingerprint, rules);
            lock (gate)
            {
                SupportAnalysisHistoryPointer value;
                SupportAnalysisHistoryRecord record;
                // The pointed-to record must itself carry the requested fingerprints, so a pointer
                // left over from other data or rules counts as a miss.
                if (!cache.TryRead(pointer, key, out value) || value == null || !TryReadRecord(value.Id, out record) ||
                    record.Entry.DataFingerprint != fingerprint ||
                    (rules != null && record.RuleFingerprint != rules)) return false;
                result = Restore(record.Snapshot); return true;
            }
        }

        /// <summary>
        /// Returns entries newest first; ids whose record is missing or fails verification are
        /// skipped without error.
        /// </summary>
        internal List<SupportAnalysisHistoryEntry> ListEntries()
        {
            lock (gate)
            {
                List<SupportAnalysisHistoryEntry> entries = new List<SupportAnalysisHistoryEntry>();
                foreach (string id in ReadIndex().Ids)
                {
                    SupportAnalysisHistoryRecord record;
                    if (TryReadRecord(id, out record)) entries.Add(CopyEntry(record.Entry));
                }
                return entries;
            }
        }

        internal bool TryLoad(string id, out LipidSummaryResult result)
        {
            result = null;
            lock (gate)
            {
                SupportAnalysisHistoryRecord record;
                if (!TryReadRecord(id, out record)) return false;
                result = Restore(record.Snapshot); return true;
            }
        }

        /// <summary>
        /// Cleans the stored index: non-hash ids and duplicates are dropped and the list is capped;
        /// a missing or unreadable index reads as empty.
        /// </summary>
        private SupportAnalysisHistoryIndex ReadIndex()
        {
            SupportAnalysisHistoryIndex value;
            if (!cache.TryRead("analysis_history", IndexKey, out value) || value == null || value.Ids == null)
                return new SupportAnalysisHistoryIndex();
            return new SupportAnalysisHistoryIndex { Ids = value.Ids.Where(ValidHash).Distinct(StringComparer.Ordinal).Take(MaximumEntries).ToList() };
        }

        /// <summary>
        /// Accepts a record only if its fields are in range, its counts and rule fingerprint match
        /// its snapshot, and its content digest equals the id it was stored under.
        /// </summary>
        private bool TryReadRecord(string id, out SupportAnalysisHistoryRecord record)
        {
            record = null;
            SupportAnalysisHistoryRecord found;
            DateTime saved;
            if (!ValidHash(id) || !cache.TryRead("analysis", id, out found) || found == null || found.Entry == null ||
                found.Version != FormatVersion || found.Policy != AggregationPolicy || found.Entry.Id != id ||
                !ValidHash(found.Entry.DataFingerprint) || !ValidHash(found.RuleFingerprint) ||
                !DateTime.TryParse(found.Entry.SavedUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out saved) ||
                saved.Kind != DateTimeKind.Utc || found.Entry.SampleCount < 0 || found.Entry.SampleCount > 100000 ||
                found.Entry.ClassCount < 0 || found.Entry.CompoundCount < 0 || !ValidSnapshot(found.Snapshot) ||
                found.Entry.CompoundCount != found.Snapshot.Classification.Count ||
                found.Entry.ClassCount != found.Snapshot.Classification.Select(rule => rule.LipidClass).Distinct(StringComparer.Ordinal).Count() ||
                found.RuleFingerprint != RulesFingerprint(found.Snapshot.Classification)) return false;
            // Recomputes the same digest SavePrepared used for the id, so any edit to the stored
            // fingerprints or snapshot is detected.
            if (Digest(writer =>
            {
                writer.Write(found.Entry.DataFingerprint); writer.Write(found.RuleFingerprint); WriteSnapshot(writer, found.Snapshot);
            }) != id) return false;
            record = found; return true;
        }

        /// <summary>
        /// Applies size limits and requires unique compound names, class names on every row that
        /// match a classification class, and one row per sample and class pair.
        /// </summary>
        private static bool ValidSnapshot(SupportAnalysisHistorySnapshot snapshot)
        {
            if (snapshot == null || !Text(snapshot.Definition, 12000) || snapshot.Rows == null || snapshot.Rows.Count > 250000 ||
                snapshot.Classification == null || snapshot.Classification.Count > 30000 || snapshot.Notes == null ||
                snapshot.Notes.Count > 100000 || snapshot.Notes.Any(note => !Text(note, 16000)) ||
                snapshot.Classification.Any(rule => rule == null || !Text(rule.Compound, 4096) || rule.Compound.Length == 0 ||
                    !Text(rule.LipidClass, 4096) || rule.LipidClass.Length == 0 || !Text(rule.Basis ?? "", 16000)) ||
                snapshot.Classification.Select(rule => rule.Compound).Distinct(StringComparer.Ordinal).Count() != snapshot.Classification.Count) return false;
            // Class names are trimmed here but row classes are not, so a row class with
            // surrounding spaces does not match.
            HashSet<string> classNames = new HashSet<string>(snapshot.Classification.Select(rule => rule.LipidClass.Trim()), StringComparer.Ordinal);
            HashSet<string> pairs = new HashSet<string>(StringComparer.Ordinal);
            foreach (LipidClassRow row in snapshot.Rows)
            {
                if (row == null || !Text(row.Sample, 4096) || row.Sample.Length == 0 || !Text(row.LipidClass, 4096) ||
                    !classNames.Contains(row.LipidClass) || !Finite(row.Area) || row.Area < 0 || !Finite(row.Denominator) ||
                    row.Denominator < 0 || row.Compounds < 0 || (row.Percent.HasValue && (!Finite(row.Percent.Value) || row.Percent.Value < 0 || row.Percent.Value > 100)) ||
                    !pairs.Add(row.Sample.Length.ToString(CultureInfo.InvariantCulture) + ":" + row.Sample + row.LipidClass)) return false;
                // A zero denominator must have no percent; otherwise the percent must equal Area /
                // Denominator * 100 within 1e-8, e.g. area 25 over 200 needs 12.5.
                if (row.Denominator == 0 ? row.Percent.HasValue : !row.Percent.HasValue || Math.Abs(row.Percent.Value - row.Area / row.Denominator * 100d) > 1e-8) return false;
            }
            return true;
        }

        /// <summary>
        /// Clones rows and rules, so later edits to the result do not reach the saved data; null
        /// lists pass through and fail ValidSnapshot.
        /// </summary>
        private static SupportAnalysisHistorySnapshot Snapshot(LipidSummaryResult result)
        {
            return new SupportAnalysisHistorySnapshot
            {
                Definition = result.Definition,
                Rows = result.Rows == null ? null : result.Rows.Select(CloneRow).ToList(),
                Classification = result.Classification == null ? null : result.Classification.Select(CloneRule).ToList(),
                Notes = result.Notes == null ? null : result.Notes.ToList()
            };
        }

        /// <summary>
        /// Assumes non-null lists, which ValidSnapshot has already required.
        /// </summary>
        private static SupportAnalysisHistorySnapshot CopySnapshot(SupportAnalysisHistorySnapshot snapshot)
        {
            return new SupportAnalysisHistorySnapshot
            {
                Definition = snapshot.Definition, Rows = snapshot.Rows.Select(CloneRow).ToList(),
                Classification = snapshot.Classification.Select(CloneRule).ToList(), Notes = snapshot.Notes.ToList()
            };
        }

        /// <summary>
        /// Hands out fresh copies, so callers can change the result without touching the stored
        /// record.
        /// </summary>
        private static LipidSummaryResult Restore(SupportAnalysisHistorySnapshot snapshot)
        {
            return new LipidSummaryResult
            {
                Definition = snapshot.Definition, Rows = snapshot.Rows.Select(CloneRow).ToList(),
                Classification = snapshot.Classification.Select(CloneRule).ToList(), Notes = snapshot.Notes.ToList()
            };
        }

        private static LipidClassRow CloneRow(LipidClassRow row)
        {
            return row == null ? null : new LipidClassRow
            {
                Sample = row.Sample, LipidClass = row.LipidClass, Area = row.Area, Denominator = row.Denominator,
                Percent = row.Percent, Compounds = row.Compounds
            };
        }

        private static LipidClassRule CloneRule(LipidClassRule rule)
        {
            return rule == null ? null : new LipidClassRule
            { Compound = rule.Compound, LipidClass = rule.LipidClass, Include = rule.Include, Basis = rule.Basis };
        }

        private static SupportAnalysisHistoryEntry CopyEntry(SupportAnalysisHistoryEntry entry)
        {
            return new SupportAnalysisHistoryEntry
            {
                Id = entry.Id, SavedUtc = entry.SavedUtc, DataFingerprint = entry.DataFingerprint,
                SampleCount = entry.SampleCount, ClassCount = entry.ClassCount, CompoundCount = entry.CompoundCount
            };
        }

        /// <summary>
        /// Order matters: the same rules in another order give another fingerprint, and Include is
        /// hashed as well.
        /// </summary>
        internal static string RulesFingerprint(IList<LipidClassRule> rules)
        {
            return Digest(writer =>
            {
                writer.Write("MCAT class rules v1"); writer.Write(rules == null ? -1 : rules.Count);
                if (rules == null) return;
                foreach (LipidClassRule rule in rules)
                {
                    writer.Write(rule != null);
                    if (rule != null) { WriteString(writer, rule.Compound); WriteString(writer, rule.LipidClass); writer.Write(rule.Include); WriteString(writer, rule.Basis); }
                }
            });
        }

        /// <summary>
        /// Combines both hashes into one cache key for the data-and-rules pointer.
        /// </summary>
        private static string RuleKey(string data, string rules)
        {
            return SupportLocalCache.Hash(data + "|" + rules);
        }

        /// <summary>
        /// Doubles are hashed by their bit pattern, so values must match exactly; 0.0 and -0.0, for
        /// instance, give different ids.
        /// </summary>
        private static void WriteSnapshot(BinaryWriter writer, SupportAnalysisHistorySnapshot snapshot)
        {
            WriteString(writer, snapshot.Definition); writer.Write(snapshot.Rows.Count);
            foreach (LipidClassRow row in snapshot.Rows)
            {
                WriteString(writer, row.Sample); WriteString(writer, row.LipidClass); writer.Write(BitConverter.DoubleToInt64Bits(row.Area));
                writer.Write(BitConverter.DoubleToInt64Bits(row.Denominator)); writer.Write(row.Percent.HasValue);
                if (row.Percent.HasValue) writer.Write(BitConverter.DoubleToInt64Bits(row.Percent.Value));
                writer.Write(row.Compounds);
            }
            // The classification enters as its rule fingerprint, the same value stored in the
            // record.
            writer.Write(RulesFingerprint(snapshot.Classification)); writer.Write(snapshot.Notes.Count);
            foreach (string note in snapshot.Notes) WriteString(writer, note);
        }

        /// <summary>
        /// The writer feeds a CryptoStream over Stream.Null, so the bytes go only into SHA-256; the
        /// result is 64 lowercase hex characters, the form ValidHash accepts.
        /// </summary>
        private static string Digest(Action<BinaryWriter> write)
        {
            using (SHA256 sha = SHA256.Create())
            using (CryptoStream crypto = new CryptoStream(Stream.Null, sha, CryptoStreamMode.Write))
            using (BinaryWriter binary = new BinaryWriter(crypto, new UTF8Encoding(false), true))
            {
                // FlushFinalBlock must run before reading sha.Hash, or the hash would not be
                // complete.
                write(binary); binary.Flush(); crypto.FlushFinalBlock();
                return BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Indexers are excluded, as they cannot be read without arguments.
        /// </summary>
        private static PropertyInfo[] Scalars(Type type)
        {
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(property => property.CanRead && property.GetIndexParameters().Length == 0 && ScalarType(property.PropertyType))
                .OrderBy(property => property.Name, StringComparer.Ordinal).ToArray();
        }

        private static bool ScalarType(Type type)
        {
            return type.IsEnum || type.IsPrimitive || type == typeof(string) || type == typeof(decimal) ||
                type == typeof(DateTime) || type == typeof(Guid);
        }

        private static void WriteProperties(BinaryWriter writer, object value, PropertyInfo[] properties)
        {
            // Whether the list is static is taken from its first property; static lists are
            // written even though value is null.
            bool staticProperties = properties.Length > 0 && properties[0].GetGetMethod().IsStatic;
            writer.Write(value != null || staticProperties); if (value == null && !staticProperties) return;
            writer.Write(properties.Length);
            // Each value follows its property name, so renaming a property also changes the
            // digest.
            foreach (PropertyInfo property in properties) { writer.Write(property.Name); WriteScalar(writer, property.GetValue(value)); }
        }

        /// <summary>
        /// The runtime type name comes first, so int 1 and string "1" hash differently.
        /// </summary>
        private static void WriteScalar(BinaryWriter writer, object value)
        {
            writer.Write(value != null); if (value == null) return;
            writer.Write(value.GetType().FullName);
            // Doubles use their bits, decimals use GetBits, which keeps the scale, so 1.0m and
            // 1.00m differ, and DateTime uses ToBinary, which includes its Kind; other scalars use
            // invariant text.
            if (value is double) writer.Write(BitConverter.DoubleToInt64Bits((double)value));
            else if (value is float) writer.Write(BitConverter.GetBytes((float)value));
            else if (value is decimal) foreach (int part in decimal.GetBits((decimal)value)) writer.Write(part);
            else if (value is DateTime) writer.Write(((DateTime)value).ToBinary());
            else writer.Write(Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        private static void WriteString(BinaryWriter writer, string value)
        {
            writer.Write(value != null); if (value != null) writer.Write(value);
        }

        private static bool Finite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        /// <summary>
        /// Rejects null, text over the limit, and any embedded NUL character.
        /// </summary>
        private static bool Text(string value, int maximum)
        {
            return value != null && value.Length <= maximum && value.IndexOf('\0') < 0;
        }

        /// <summary>
        /// Accepts only the 64-character lowercase hex form that Digest produces.
        /// </summary>
        private static bool ValidHash(string value)
        {
            return value != null && value.Length == 64 && value.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'));
        }

        /// <summary>
        /// Plain ordinal prefix match; a new setting counts only if its name starts with one of
        /// these.
        /// </summary>
        private static bool IsAnalysisSetting(string name)
        {
            string[] prefixes = { "config_Ai", "config_AutoPick", "config_MetaPick", "config_Pca", "config_Smooth", "config_Saturation", "config_Peak", "config_MaxPeak", "config_SubtractBaseline", "config_UseProcessed", "config_Area_unit", "config_TicRt", "config_ScanXic", "config_XicSheet" };
            return prefixes.Any(prefix => name.StartsWith(prefix, StringComparison.Ordinal));
        }

        /// <summary>
        /// Holds its own snapshot copy, and CopyForStorage returns a fresh copy each time, so the
        /// content stored and hashed cannot be changed through the caller's result.
        /// </summary>
        internal sealed class PreparedSave
        {
            private readonly SupportAnalysisHistorySnapshot snapshot;
            internal string DataFingerprint { get; private set; }
            internal string RuleFingerprint { get; private set; }
            internal int SampleCount { get; private set; }

            internal PreparedSave(string dataFingerprint, int sampleCount, SupportAnalysisHistorySnapshot value)
            {
                DataFingerprint = dataFingerprint; SampleCount = sampleCount;
                // The rule fingerprint is computed from the copied classification when the object
                // is built.
                snapshot = CopySnapshot(value); RuleFingerprint = RulesFingerprint(snapshot.Classification);
            }

            internal SupportAnalysisHistorySnapshot CopyForStorage() { return CopySnapshot(snapshot); }
        }
    }
}
