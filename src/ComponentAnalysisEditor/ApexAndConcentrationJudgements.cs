/*
 * Holds the latest published set of per-compound concentration arrays, each indexed by area,
 * together with fingerprints of the samples and compound data they were computed from, so readers
 * can tell when a value has gone stale. Publishing builds a Snapshot and swaps it into a shared
 * field. Get, InvalidateChangedInputs and InvalidateResults compare the live data with the
 * fingerprints under the snapshot's lock, then return NaN or report which targets are invalid. A
 * shared revision counter rises on every publish, rejection and new invalidation. A separate
 * owner-scoped set records compound data whose concentration-based judgement was left pending, and
 * a per-thread commit scope suspends that deferral.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace ComponentAnalysisEditor
{
    internal static class PeakConcentrationStore
    {
        /// <summary>
        /// Fingerprint of one loaded sample: the sample reference, its Data list reference, a copy
        /// of that list's members and three descriptive strings, all captured at publish time.
        /// </summary>
        private sealed class SampleInput
        {
            internal readonly Sample Sample;
            internal readonly CompoundData[] Members;
            private readonly string name;
            private readonly string group;
            private readonly string concentration;
            private readonly System.Collections.Generic.List<CompoundData> list;
            internal SampleInput(Sample sample)
            {
                Sample = sample;
                list = sample?.Data;
                // Members is copied into an array so later edits to the list can be found by
                // comparing element references; a null sample or null list gives an empty array.
                Members = list?.ToArray() ?? new CompoundData[0];
                name = sample?.Name;
                group = sample?.GroupName;
                concentration = sample?.CalibrationConcentrationText;
            }
            internal bool IsCurrent()
            {
                // A sample captured as null has nothing to compare, so it counts as current.
                if (Sample == null) return true;
                // Replacing the Data list with another list counts as a change even if the new
                // list holds the same members.
                if (name != Sample.Name || group != Sample.GroupName
                    || concentration != Sample.CalibrationConcentrationText
                    || !ReferenceEquals(list, Sample.Data)
                    || Members.Length != (Sample.Data?.Count ?? 0))
                    return false;
                // Members are checked by reference and position, so reordering the same compounds
                // also counts as a change.
                for (int i = 0; i < Members.Length; i++)
                    if (!ReferenceEquals(Members[i], Sample.Data[i])) return false;
                return true;
            }
        }

        /// <summary>
        /// One published result set. Gate serializes validation and invalidation. AllInvalid is
        /// sticky: once it is set, targets are no longer tracked one by one.
        /// </summary>
        private sealed class Snapshot
        {
            internal readonly object Owner;
            internal readonly object Gate = new object();
            internal readonly SampleInput[] Samples;
            internal readonly System.Collections.Generic.Dictionary<CompoundData, double[]> Values;
            internal readonly System.Collections.Generic.Dictionary<CompoundData, DataInput> Inputs;
            internal readonly System.Collections.Generic.HashSet<CompoundData> Targets;
            internal readonly System.Collections.Generic.HashSet<CompoundData> Invalid = new System.Collections.Generic.HashSet<CompoundData>();
            internal bool AllInvalid;
            /// <summary>
            /// Maps a source to the targets whose values must be discarded when that source
            /// changes; every target is listed as its own source.
            /// </summary>
            private readonly System.Collections.Generic.Dictionary<CompoundData, System.Collections.Generic.HashSet<CompoundData>> dependents = new System.Collections.Generic.Dictionary<CompoundData, System.Collections.Generic.HashSet<CompoundData>>();
            /// <summary>
            /// Targets with no explicit dependency set; any changed source invalidates all of them.
            /// </summary>
            private readonly System.Collections.Generic.HashSet<CompoundData> globallyDependent = new System.Collections.Generic.HashSet<CompoundData>();

            internal Snapshot(
                object owner,
                System.Collections.Generic.IDictionary<CompoundData, double[]> values,
                System.Collections.Generic.IDictionary<CompoundData, System.Collections.Generic.HashSet<CompoundData>> dependencies)
            {
                Owner = owner;
                // Null keys and null arrays are dropped and each array is cloned, so later writes
                // to the caller's arrays cannot alter published values.
                Values = values.Where(pair => pair.Key != null && pair.Value != null)
                    .ToDictionary(pair => pair.Key, pair => (double[])pair.Value.Clone());
                // Captures the sample list as it stands now; ValidateChanges later compares it
                // position by position.
                Samples = DataManager.Instance.Samples.Select(sample => new SampleInput(sample)).ToArray();
                // Every non-null compound in any sample, plus every compound with a value, gets a
                // DataInput fingerprint.
                Inputs = Samples.SelectMany(sample => sample.Members)
                    .Concat(Values.Keys)
                    .Where(data => data != null)
                    .Distinct()
                    .ToDictionary(data => data, data => new DataInput(data));
                Targets = new System.Collections.Generic.HashSet<CompoundData>(
                    Inputs.Keys.Concat(Values.Keys));
                if (dependencies != null)
                    Targets.UnionWith(dependencies.Keys.Where(data => data != null));
                // Example: with dependencies {A: {B}} and B not a key, A gets sources B and A,
                // while B becomes globally dependent with source B. A change to B then marks A and
                // B, and a change to A marks A and also B. When dependencies is null, as from
                // Publish, every target is globally dependent and any single change invalidates
                // all of them.
                foreach (CompoundData target in Targets)
                {
                    System.Collections.Generic.HashSet<CompoundData> sources;
                    // A key mapped to a null set is treated the same as a missing key.
                    bool explicitResult = dependencies != null
                        && dependencies.TryGetValue(target, out sources)
                        && sources != null;
                    if (!explicitResult)
                        globallyDependent.Add(target);
                    foreach (CompoundData source in (explicitResult
                            ? dependencies[target]
                            : (IEnumerable<CompoundData>)Array.Empty<CompoundData>())
                        .Concat(new[] { target }).Where(data => data != null).Distinct())
                    {
                        if (!dependents.TryGetValue(source, out System.Collections.Generic.HashSet<CompoundData> targets))
                            dependents[source] = targets = new System.Collections.Generic.HashSet<CompoundData>();
                        targets.Add(target);
                    }
                }
            }

            /// <summary>
            /// Structural or metadata changes invalidate everything, while measurement-only changes
            /// invalidate only the dependents of that compound. Returns false only when everything
            /// is now invalid.
            /// </summary>
            internal bool ValidateChanges()
            {
                lock (Gate)
                {
                    if (AllInvalid) return false;
                    System.Collections.Generic.List<Sample> samples = DataManager.Instance.Samples;
                    // An added or removed sample changes the count and invalidates everything.
                    if (samples.Count != this.Samples.Length)
                    {
                        MarkAllInvalid();
                        return false;
                    }
                    for (int i = 0; i < this.Samples.Length; i++)
                    {
                        if (!ReferenceEquals(samples[i], this.Samples[i].Sample)
                            || !this.Samples[i].IsCurrent())
                        {
                            MarkAllInvalid();
                            return false;
                        }
                    }
                    foreach (System.Collections.Generic.KeyValuePair<CompoundData, DataInput> pair in Inputs)
                    {
                        // A change to the compound, owning sample, comments, ISTD, calibration or
                        // Q fields invalidates every target, not just the dependents.
                        if (!pair.Value.IsMetadataCurrent())
                        {
                            MarkAllInvalid();
                            return false;
                        }
                        if (!pair.Value.IsCurrent())
                            MarkSourceChanged(pair.Key);
                    }
                    return true;
                }
            }

            /// <summary>
            /// The revision rises only on the call that actually sets the flag, so repeated calls
            /// do not bump it.
            /// </summary>
            internal void MarkAllInvalid()
            {
                if (AllInvalid) return;
                AllInvalid = true;
                Interlocked.Increment(ref revision);
            }

            internal void MarkInvalid(CompoundData target)
            {
                // Once everything is invalid, single marks are ignored; a target already in
                // Invalid does not bump the revision again.
                if (!AllInvalid && Invalid.Add(target))
                    Interlocked.Increment(ref revision);
            }

            internal void MarkSourceChanged(CompoundData source)
            {
                // A source with no recorded dependents is not covered by this snapshot, so the
                // whole snapshot is treated as stale.
                if (!dependents.TryGetValue(source, out System.Collections.Generic.HashSet<CompoundData> targets))
                {
                    MarkAllInvalid();
                    return;
                }
                foreach (CompoundData target in targets) MarkInvalid(target);
                // Globally dependent targets have no declared sources, so any change may affect
                // them.
                foreach (CompoundData target in globallyDependent) MarkInvalid(target);
            }
        }

        /// <summary>
        /// Published snapshot, or null after Reject; it is swapped and read with Interlocked and
        /// Volatile, so a reader without the lock sees a whole snapshot.
        /// </summary>
        private static Snapshot current;
        /// <summary>
        /// Incremented on every publish, successful rejection and newly recorded invalidation;
        /// callers can compare two reads to see whether anything changed.
        /// </summary>
        private static long revision;
        internal static long Revision => Interlocked.Read(ref revision);
        private static readonly object deferredGate = new object();
        /// <summary>
        /// Compound data whose judgement was deferred for deferredOwner; guarded by deferredGate.
        /// </summary>
        private static readonly HashSet<CompoundData> deferredJudgements = new HashSet<CompoundData>();
        private static object deferredOwner;
        /// <summary>
        /// Per-thread nesting count of commit scopes; while it is above zero on a thread,
        /// judgements on that thread are not deferred.
        /// </summary>
        [ThreadStatic]
        private static int judgementCommitDepth;

        /// <summary>
        /// Starting for a different owner discards the previous owner's pending set and its
        /// deferred colors; calling again with the current owner keeps the set.
        /// </summary>
        internal static void BeginDeferredJudgements(object owner)
        {
            if (owner == null) throw new ArgumentNullException(nameof(owner));
            lock (deferredGate)
            {
                if (ReferenceEquals(deferredOwner, owner)) return;
                foreach (CompoundData data in deferredJudgements)
                    data.ClearDeferredJudgementColors();
                deferredJudgements.Clear();
                Volatile.Write(ref deferredOwner, owner);
            }
        }

        /// <summary>
        /// Ignored unless owner is the active one, so one owner cannot end another owner's
        /// deferral.
        /// </summary>
        internal static void EndDeferredJudgements(object owner)
        {
            lock (deferredGate)
            {
                if (!ReferenceEquals(deferredOwner, owner)) return;
                foreach (CompoundData data in deferredJudgements)
                    data.ClearDeferredJudgementColors();
                deferredJudgements.Clear();
                Volatile.Write(ref deferredOwner, null);
            }
        }

        internal static bool ShouldDeferJudgement(
            CompoundData data,
            PeakJudgementEvaluator evaluator)
        {
            // Defers only when the evaluator uses concentration, no commit scope is open on this
            // thread and some owner has deferral active.
            return data != null && evaluator != null && evaluator.UsesConcentration
                && judgementCommitDepth == 0 && Volatile.Read(ref deferredOwner) != null;
        }

        internal static void MarkJudgementChanged(CompoundData data)
        {
            PeakJudgementEvaluator evaluator = PeakJudgementSettings.Current;
            // Working copies used for analysis are never recorded.
            if (!ShouldDeferJudgement(data, evaluator) || data.IsAnalysisWorkingCopy) return;
            Sample sample = data.OwnerSample;
            // Only data still present in a currently loaded sample is recorded.
            if (sample == null || !DataManager.Instance.Samples.Contains(sample)
                || sample.Data == null || !sample.Data.Contains(data)) return;
            lock (deferredGate)
            {
                // Checked again under the lock because End may have cleared the owner since
                // ShouldDeferJudgement read it.
                if (deferredOwner == null) return;
                deferredJudgements.Add(data);
                // With apex comparison, a change in one compound can alter the judgements of its
                // group members, so they are deferred too.
                if (!evaluator.UsesApexComparison) return;
                foreach (CompoundData sibling in PeakJudgementCalculationScope
                    .GetGroupMembers(sample, data))
                    deferredJudgements.Add(sibling);
            }
        }

        internal static IReadOnlyCollection<CompoundData> PeekDeferredJudgements(object owner)
        {
            lock (deferredGate)
            {
                if (!ReferenceEquals(deferredOwner, owner))
                    return Array.Empty<CompoundData>();
                // Entries whose sample was removed, or which left their sample's Data, are pruned
                // and their deferred colors cleared before the rest is returned as a copy.
                var samples = new HashSet<Sample>(DataManager.Instance.Samples);
                foreach (CompoundData data in deferredJudgements
                    .Where(data => data.OwnerSample == null
                        || !samples.Contains(data.OwnerSample)
                        || data.OwnerSample.Data == null
                        || !data.OwnerSample.Data.Contains(data))
                    .ToArray())
                {
                    deferredJudgements.Remove(data);
                    data.ClearDeferredJudgementColors();
                }
                return deferredJudgements.ToArray();
            }
        }

        /// <summary>
        /// Removes only the committed targets, and only for the active owner; other pending entries
        /// stay.
        /// </summary>
        internal static void ClearDeferredJudgements(
            object owner,
            IEnumerable<CompoundData> committedTargets)
        {
            if (committedTargets == null) return;
            lock (deferredGate)
            {
                if (!ReferenceEquals(deferredOwner, owner)) return;
                foreach (CompoundData data in committedTargets)
                {
                    if (data == null) continue;
                    deferredJudgements.Remove(data);
                    data.ClearDeferredJudgementColors();
                }
            }
        }

        /// <summary>
        /// Dispose the returned scope on the thread that created it, because the counter it adjusts
        /// is per thread.
        /// </summary>
        internal static IDisposable AllowJudgementCommit()
            => new JudgementCommitScope();

        private sealed class JudgementCommitScope : IDisposable
        {
            private bool disposed;
            internal JudgementCommitScope() => judgementCommitDepth++;
            public void Dispose()
            {
                // Disposing twice decrements only once, so the depth cannot drift below its
                // starting value.
                if (disposed) return;
                disposed = true;
                judgementCommitDepth--;
            }
        }

        internal static IReadOnlyCollection<CompoundData> Publish(
            object owner,
            IDictionary<CompoundData, double[]> values)
        {
            // With no dependency map, every target is treated as depending on every input.
            return PublishWithDependencies(owner, values, null);
        }

        /// <summary>
        /// Returns the targets that differ from the previous snapshot of the same owner. Returns
        /// null when there is no such snapshot or it had become fully invalid, so callers must then
        /// treat everything as changed.
        /// </summary>
        internal static IReadOnlyCollection<CompoundData> PublishWithDependencies(
            object owner,
            IDictionary<CompoundData, double[]> values,
            IDictionary<CompoundData, System.Collections.Generic.HashSet<CompoundData>> dependencies)
        {
            if (owner == null) throw new ArgumentNullException(nameof(owner));
            if (values == null) throw new ArgumentNullException(nameof(values));
            var snapshot = new Snapshot(owner, values, dependencies);
            Snapshot previous = Volatile.Read(ref current);
            IReadOnlyCollection<CompoundData> changed = null;
            if (previous != null && ReferenceEquals(previous.Owner, owner))
            {
                lock (previous.Gate)
                {
                    previous.ValidateChanges();
                    if (!previous.AllInvalid)
                    {
                        // Targets that the previous snapshot had already invalidated are reported
                        // as changed even if their new values match.
                        var changedSet = new HashSet<CompoundData>(previous.Invalid);
                        // A target present in only one snapshot compares a null array with a
                        // non-null one and is reported as changed.
                        foreach (CompoundData data in previous.Targets
                            .Concat(snapshot.Targets).Distinct())
                        {
                            previous.Values.TryGetValue(data, out double[] oldValues);
                            snapshot.Values.TryGetValue(data, out double[] newValues);
                            if (!SameValues(oldValues, newValues))
                                changedSet.Add(data);
                        }
                        changed = changedSet.ToArray();
                    }
                }
            }
            // The new snapshot replaces the old one even when no change set could be computed.
            Interlocked.Exchange(ref current, snapshot);
            Interlocked.Increment(ref revision);
            return changed;
        }

        /// <summary>
        /// Two nulls are equal by reference. Elements use default double equality, under which NaN
        /// equals NaN, so [1, NaN] against [1, NaN] counts as unchanged.
        /// </summary>
        private static bool SameValues(double[] first, double[] second)
        {
            return ReferenceEquals(first, second)
                || (first != null && second != null
                    && first.SequenceEqual(second));
        }

        /// <summary>
        /// Returns null when nothing is published or everything is invalid, and an empty array when
        /// another owner published. Otherwise it returns the invalidated targets after checking the
        /// live data again.
        /// </summary>
        internal static IReadOnlyCollection<CompoundData> InvalidateChangedInputs(
            object owner,
            IReadOnlyCollection<CompoundData> changes = null)
        {
            Snapshot snapshot = Volatile.Read(ref current);
            if (snapshot == null) return null;
            if (!ReferenceEquals(snapshot.Owner, owner)) return Array.Empty<CompoundData>();
            lock (snapshot.Gate)
            {
                snapshot.ValidateChanges();
                return snapshot.AllInvalid ? null : snapshot.Invalid.ToArray();
            }
        }

        internal static IReadOnlyCollection<CompoundData> InvalidateResults(
            object owner,
            IReadOnlyCollection<CompoundData> targets)
        {
            Snapshot snapshot = Volatile.Read(ref current);
            if (snapshot == null) return null;
            if (!ReferenceEquals(snapshot.Owner, owner)) return Array.Empty<CompoundData>();
            lock (snapshot.Gate)
            {
                snapshot.ValidateChanges();
                // A null target list invalidates the whole snapshot.
                if (targets == null)
                    snapshot.MarkAllInvalid();
                else
                    foreach (CompoundData data in targets)
                        if (data != null) snapshot.MarkInvalid(data);
                return snapshot.AllInvalid ? null : snapshot.Invalid.ToArray();
            }
        }

        internal static void Invalidate(object owner)
        {
            Snapshot snapshot = Volatile.Read(ref current);
            if (snapshot != null && ReferenceEquals(snapshot.Owner, owner)) Reject(snapshot);
        }

        /// <summary>
        /// CompareExchange clears current only if it still holds this snapshot, so a newer publish
        /// is never discarded, and the revision rises only when something was removed.
        /// </summary>
        private static void Reject(Snapshot snapshot)
        {
            if (Interlocked.CompareExchange(ref current, null, snapshot) == snapshot)
                Interlocked.Increment(ref revision);
        }

        internal static double Get(CompoundData data, int areaIndex)
        {
            Snapshot snapshot = Volatile.Read(ref current);
            // No snapshot, missing data or an index outside the array gives NaN without touching
            // invalidation state.
            if (snapshot == null || data == null || areaIndex < 0
                || !snapshot.Values.TryGetValue(data, out double[] areas)
                || areaIndex >= areas.Length)
            {
                return double.NaN;
            }
            PeakJudgementCalculationScope.IsConcentrationSnapshotCurrent(
                snapshot,
                snapshot.ValidateChanges);
            // The requested compound's own fingerprint is checked again under the lock: a metadata
            // change invalidates everything, and a measurement change invalidates its dependents.
            lock (snapshot.Gate)
            {
                if (!snapshot.Inputs.TryGetValue(data, out DataInput input)
                    || !input.IsMetadataCurrent())
                {
                    snapshot.MarkAllInvalid();
                }
                else if (!input.IsCurrent())
                {
                    snapshot.MarkSourceChanged(data);
                }
                // NaN is also returned when another snapshot replaced this one during the check,
                // or when the stored value is not finite.
                return snapshot.AllInvalid
                    || snapshot.Invalid.Contains(data)
                    || !ReferenceEquals(snapshot, Volatile.Read(ref current))
                    ? double.NaN
                    : PeakJudgementFlow.Finite(areas[areaIndex]) ? areas[areaIndex] : double.NaN;
            }
        }

        /// <summary>
        /// Fingerprint of one compound's fields and areas at publish time. Doubles are compared
        /// with Equals, so a field that stays NaN counts as unchanged.
        /// </summary>
        private sealed class DataInput
        {
            private readonly AreaInput[] areas;
            private readonly CompoundData data;
            private readonly Compound compound;
            private readonly Sample owner;
            private readonly string comment, comment2, istd, calib, q1, q2, q3, areaValue, threshold;
            private readonly double alignment, integral, height, from, to, rt, width, baseline;
            private readonly bool peakJudgementTouched;
            internal DataInput(CompoundData value)
            {
                data = value;
                compound = data.Compound;
                owner = data.OwnerSample;
                comment = data.Comment;
                comment2 = data.Comment2;
                istd = data.ISTD;
                calib = data.Calib;
                q1 = data.Q1;
                q2 = data.Q2;
                q3 = data.Q3;
                areaValue = data.Area_value;
                threshold = data.Intensity_threshold;
                alignment = data.Alignment;
                integral = data.Integral;
                height = data.Maxvalue;
                from = data.TimeFrom;
                to = data.TimeTo;
                rt = data.RT;
                width = data.Peak_Width;
                baseline = data.Baseline;
                peakJudgementTouched = data.PeakJudgementTouched;
                areas = (data.Areas ?? new System.Collections.Generic.List<AreaData>())
                    .Select(area => new AreaInput(area)).ToArray();
            }
            /// <summary>
            /// Identity and labeling fields; a change here invalidates every target.
            /// </summary>
            internal bool IsMetadataCurrent()
                => ReferenceEquals(compound, data.Compound) && ReferenceEquals(owner, data.OwnerSample)
                    && comment == data.Comment && comment2 == data.Comment2 && istd == data.ISTD
                    && calib == data.Calib && q1 == data.Q1 && q2 == data.Q2 && q3 == data.Q3;
            /// <summary>
            /// Adds the measured values, the judgement-touched flag and each area. The area list
            /// must keep the same count and, at each index, the same object.
            /// </summary>
            internal bool IsCurrent()
            {
                if (!IsMetadataCurrent() || peakJudgementTouched != data.PeakJudgementTouched
                    || areaValue != data.Area_value || threshold != data.Intensity_threshold
                    || !alignment.Equals(data.Alignment)
                    || !integral.Equals(data.Integral) || !height.Equals(data.Maxvalue)
                    || !from.Equals(data.TimeFrom) || !to.Equals(data.TimeTo)
                    || !rt.Equals(data.RT) || !width.Equals(data.Peak_Width)
                    || !baseline.Equals(data.Baseline)
                    || areas.Length != (data.Areas?.Count ?? 0))
                    return false;
                for (int index = 0; index < areas.Length; index++)
                    if (!areas[index].Matches(data.Areas[index])) return false;
                return true;
            }
        }

        /// <summary>
        /// Pairs the area object with the copy CopyForAnalysis returned at capture, so later
        /// changes to the live object's fields can be found.
        /// </summary>
        private sealed class AreaInput
        {
            private readonly AreaData original;
            private readonly AreaData copy;
            internal AreaInput(AreaData area)
            {
                original = area;
                copy = area?.CopyForAnalysis();
            }
            /// <summary>
            /// A null area matches only null; otherwise the reference must be the same and every
            /// compared field unchanged.
            /// </summary>
            internal bool Matches(AreaData area)
                => ReferenceEquals(original, area)
                   && (area == null
                       || (copy.TimeFrom.Equals(area.TimeFrom)
                           && copy.TimeTo.Equals(area.TimeTo)
                           && copy.Integral.Equals(area.Integral)
                           && copy.Maxvalue.Equals(area.Maxvalue)
                           && copy.RT.Equals(area.RT)
                           && copy.Peak_Width.Equals(area.Peak_Width)
                           && copy.Baseline.Equals(area.Baseline)
                           && copy.Area_value == area.Area_value
                           && copy.Intensity_threshold == area.Intensity_threshold));
        }
    }
}
