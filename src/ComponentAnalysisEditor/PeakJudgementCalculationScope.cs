/*
 * Precomputes peak judgements for compounds and later applies them, but only if every input
 * captured at construction still matches the live data; otherwise the live compound is judged
 * again. A calculation scope puts one thread-static cache in place, and nested scopes on the same
 * thread share it. While the cache exists, range metrics, group member lookups and concentration
 * checks are memoized; with no scope, each lookup is computed fresh. CaptureBatch opens such a
 * scope while it builds each update, so captures across a batch reuse cached trace metrics and
 * group lists. Rollback restores judgement strings written by Apply.
 */
using Arction.Wpf.Charting;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ComponentAnalysisEditor
{
	/// <summary>
	/// Caches derived metrics only for the duration of one batch calculation. The parsed series
	/// points and target areas remain owned by the existing in-memory data model.
	/// </summary>
	internal sealed class PeakJudgementCalculationScope : IDisposable
	{
		/// <summary>
		/// Arrays longer than this are never cached, and the total of cloned points across all
		/// cached traces is kept at or below it.
		/// </summary>
		private const int MaxSnapshotPoints = 1_000_000;
		/// <summary>
		/// Ceiling on cached RangeMetrics across all traces; reaching it clears cached entries
		/// before the next new one is added.
		/// </summary>
		private const int MaxRanges = 4096;
		[ThreadStatic]
		private static Cache current;
		/// <summary>
		/// True only for the scope that created the cache, which is the only one that clears
		/// current on Dispose.
		/// </summary>
		private readonly bool ownsCache;
		/// <summary>
		/// Maps each sample this scope pinned to the StableGroups entry that existed before it, or
		/// null if there was none, so Dispose can restore an outer scope's entries. This stays null
		/// for scopes from Begin.
		/// </summary>
		private readonly Dictionary<Sample, GroupSnapshot> previousStableGroups;
		private bool disposed;
		/// <summary>
		/// Set only after the constructor succeeds, so Dispose decrements StableConcentrationScopes
		/// only if this scope incremented it.
		/// </summary>
		private bool stableConcentrationInputs;
		private PeakJudgementCalculationScope()
		{
			// When an outer scope already set current, this scope borrows that cache.
			ownsCache = current == null;
			if (ownsCache) current = new Cache();
		}

		internal static PeakJudgementCalculationScope Begin()
		{
			return new PeakJudgementCalculationScope();
		}

		private PeakJudgementCalculationScope(IEnumerable<Sample> stableSamples) : this()
		{
			previousStableGroups = new Dictionary<Sample, GroupSnapshot>();
			try
			{
				// Null samples and samples without Data are skipped; Distinct keeps Add below from
				// throwing on a sample listed twice.
				foreach (var sample in stableSamples.Where(sample => sample?.Data != null).Distinct())
				{
					GroupSnapshot previous;
					current.StableGroups.TryGetValue(sample, out previous);
					previousStableGroups.Add(sample, previous);
					// An entry already pinned by an outer scope is kept, so nested scopes see the
					// same frozen groups; indexAllGroups builds every group up front.
					if (previous == null) current.StableGroups[sample] = new GroupSnapshot(sample.Data, indexAllGroups: true);
				}
				stableConcentrationInputs = true;
				// Memoized concentration checks are dropped only when the first stable scope
				// opens, so nested stable scopes keep the outer results.
				if (current.StableConcentrationScopes == 0) current.ConcentrationSnapshots.Clear();
				current.StableConcentrationScopes++;
			}
			catch
			{
				// Undoes whatever was pinned before the failure; the concentration counter is
				// untouched because stableConcentrationInputs is still false.
				Dispose();
				throw;
			}
		}

		internal static PeakJudgementCalculationScope BeginStableGroups(IEnumerable<Sample> samples)
		{
			// A null sequence behaves as empty, and the scope still counts as a stable
			// concentration scope.
			return new PeakJudgementCalculationScope(samples ?? Enumerable.Empty<Sample>());
		}

		public void Dispose()
		{
			// A second Dispose does nothing, so counters and entries are not restored twice.
			if (disposed) return;
			disposed = true;
			if (stableConcentrationInputs) current.StableConcentrationScopes--;
			if (previousStableGroups != null)
			{
				foreach (var previous in previousStableGroups)
				{
					// Entries this scope added are removed and entries it found are put back.
					if (previous.Value == null) current.StableGroups.Remove(previous.Key);
					else current.StableGroups[previous.Key] = previous.Value;
				}
			}
			if (ownsCache) current = null;
		}

		internal static RangeMetrics GetMetrics(SeriesPoint[] points, double from, double to)
		{
			// Without a scope each call returns a fresh RangeMetrics, so its lazy values are
			// computed again.
			return current == null ? new RangeMetrics(points, from, to) : current.GetMetrics(points, from, to);
		}

		internal static bool IsConcentrationSnapshotCurrent(object snapshot, Func<bool> validate)
		{
			// Results are memoized only inside a stable scope. The first result for a snapshot
			// object is then reused until a later outermost stable scope clears the map.
			if (current == null || current.StableConcentrationScopes == 0) return validate();
			bool valid;
			if (!current.ConcentrationSnapshots.TryGetValue(snapshot, out valid)) current.ConcentrationSnapshots[snapshot] = valid = validate();
			return valid;
		}

		internal static IList<CompoundData> GetGroupMembers(Sample sample, CompoundData target)
		{
			// With no scope, this does a case-insensitive linear scan by comment base name and
			// builds a new list on every call.
			return current == null ? sample.Data
				.Where(data => data != null && string.Equals(
					TransitionSettings.CommentBaseName(data),
					TransitionSettings.CommentBaseName(target),
					StringComparison.OrdinalIgnoreCase)).ToList()
				: current.GetGroupMembers(sample, target);
		}

		/// <summary>
		/// Computes each of three measures of one trace over from to to at most once per instance.
		/// A cached instance is valid only while the trace is unchanged.
		/// </summary>
		internal sealed class RangeMetrics
		{
			private readonly SeriesPoint[] points;
			private readonly double from;
			private readonly double to;
			private int? nonZeroCount;
			private double? signalToNoise;
			private double? widthPercent;

			internal RangeMetrics(SeriesPoint[] points, double from, double to)
			{
				this.points = points;
				this.from = from;
				this.to = to;
			}

			internal int NonZeroCount
			{
				get
				{
					if (!nonZeroCount.HasValue)
						nonZeroCount = PeakDataAvailability.CountNonZeroPoints(points, from, to);
					return nonZeroCount.Value;
				}
			}

			internal double SignalToNoise
			{
				get
				{
					if (!signalToNoise.HasValue)
						signalToNoise = PeakSignalToNoise.Calculate(points, from, to);
					return signalToNoise.Value;
				}
			}

			internal double WidthPercent
			{
				get
				{
					if (!widthPercent.HasValue)
					{
						double percent;
						double eighty;
						// A failed width calculation is stored as NaN, so the failure is cached
						// and not retried; the eighty output is discarded.
						widthPercent = PeakWidthAtEightyPercent.TryCalculatePercentOfSelectedRange(points, from, to,
							out percent, out eighty) ? percent : double.NaN;
					}
					return widthPercent.Value;
				}
			}
		}

		private sealed class Cache
		{
			/// <summary>
			/// Number of stable scopes open on this thread; concentration memoization is active
			/// while it is above zero.
			/// </summary>
			internal int StableConcentrationScopes;
			/// <summary>
			/// Sum of the lengths of all cloned arrays held in traces.
			/// </summary>
			private int snapshotPoints;
			/// <summary>
			/// Total RangeMetrics entries across every trace's Ranges.
			/// </summary>
			private int rangeCount;
			/// <summary>
			/// Arrays use reference equality as keys, so an equal copy in a new array gets its own
			/// entry.
			/// </summary>
			private readonly Dictionary<SeriesPoint[], TraceSnapshot> traces = new Dictionary<SeriesPoint[], TraceSnapshot>();
			private readonly Dictionary<Sample, GroupSnapshot> samples = new Dictionary<Sample, GroupSnapshot>();
			internal readonly Dictionary<Sample, GroupSnapshot> StableGroups = new Dictionary<Sample, GroupSnapshot>();
			internal readonly Dictionary<object, bool> ConcentrationSnapshots = new Dictionary<object, bool>();

			internal RangeMetrics GetMetrics(SeriesPoint[] points, double from, double to)
			{
				// Null or oversized arrays bypass the cache and are never cloned.
				if (points == null || points.Length > MaxSnapshotPoints)
					return new RangeMetrics(points, from, to);
				TraceSnapshot trace;
				if (!traces.TryGetValue(points, out trace))
				{
					// For example, with 900,000 points cached, a new 200,000-point array gives
					// 1,100,000, which is over 1,000,000. All traces are then dropped and
					// snapshotPoints restarts at 200,000.
					if (snapshotPoints + points.Length > MaxSnapshotPoints || rangeCount >= MaxRanges)
					{
						traces.Clear(); snapshotPoints = rangeCount = 0;
					}
					traces.Add(points, trace = new TraceSnapshot(points));
					snapshotPoints += points.Length;
				}
				else if (!trace.Matches(points))
				{
					// The array was edited in place after it was cloned, so its cached metrics are
					// stale. The point total is unchanged because the array's length is the same.
					rangeCount -= trace.Ranges.Count;
					traces[points] = trace = new TraceSnapshot(points);
				}
				// Bounds are keyed by exact bit pattern, so 0.0 and -0.0 give separate entries.
				RangeKey key = new RangeKey(from, to);
				RangeMetrics metrics;
				if (!trace.Ranges.TryGetValue(key, out metrics))
				{
					// At the range cap, every other trace is dropped and this trace's ranges are
					// cleared while the trace itself is kept. For example, with 4,096 ranges
					// cached, one new range leaves rangeCount at 1.
					if (rangeCount >= MaxRanges)
					{
						traces.Clear(); traces.Add(points, trace);
						snapshotPoints = points.Length; trace.Ranges.Clear();
						rangeCount = 0;
					}
					metrics = new RangeMetrics(points, from, to);
					trace.Ranges.Add(key, metrics);
					rangeCount++;
				}
				return metrics;
			}

			/// <summary>
			/// Samples pinned by a stable scope take priority and are never rechecked against Data.
			/// Other samples use a snapshot that is rebuilt when the list or its elements, comments
			/// or compound names differ.
			/// </summary>
			internal IList<CompoundData> GetGroupMembers(Sample sample, CompoundData target)
			{
				GroupSnapshot stable;
				if (StableGroups.TryGetValue(sample, out stable)) return stable.GetMembers(TransitionSettings.CommentBaseName(target));
				if (!samples.TryGetValue(sample, out stable) || !stable.Matches(sample.Data))
				{
					// Caps the per-sample snapshots at 128 by dropping all of them.
					if (samples.Count >= 128) samples.Clear();
					samples[sample] = stable = new GroupSnapshot(sample.Data);
				}
				return stable.GetMembers(TransitionSettings.CommentBaseName(target));
			}
		}

		/// <summary>
		/// Keeps a private copy of the trace so later in-place edits to the live array can be
		/// detected.
		/// </summary>
		private sealed class TraceSnapshot
		{
			private readonly SeriesPoint[] content;
			internal readonly Dictionary<RangeKey, RangeMetrics> Ranges = new Dictionary<RangeKey, RangeMetrics>();
			internal TraceSnapshot(SeriesPoint[] points)
			{
				content = (SeriesPoint[])points.Clone();
			}

			internal bool Matches(SeriesPoint[] points)
			{
				// content was cloned from this same array reference, so the lengths are equal. The
				// bitwise comparison treats a NaN as equal to itself when its bits are the same.
				for (int index = 0; index < points.Length; index++)
				{
					if (BitConverter.DoubleToInt64Bits(content[index].X) != BitConverter.DoubleToInt64Bits(points[index].X) ||
						BitConverter.DoubleToInt64Bits(content[index].Y) != BitConverter.DoubleToInt64Bits(points[index].Y))
						return false;
				}
				return true;
			}
		}

		/// <summary>
		/// Exact-bit key for a range; the hash mixes the two bit patterns using 397.
		/// </summary>
		private struct RangeKey : IEquatable<RangeKey>
		{
			private readonly long from;
			private readonly long to;
			internal RangeKey(double from, double to)
			{
				this.from = BitConverter.DoubleToInt64Bits(from);
				this.to = BitConverter.DoubleToInt64Bits(to);
			}
			public bool Equals(RangeKey other)
			{
				return from == other.from && to == other.to;
			}
			public override bool Equals(object obj)
			{
				return obj is RangeKey && Equals((RangeKey)obj);
			}
			public override int GetHashCode()
			{
				return (from.GetHashCode() * 397) ^ to.GetHashCode();
			}
		}

		/// <summary>
		/// Captures a sample's compound list with each member's comment, compound name and group
		/// name. GetMembers answers from this capture, and Matches tells whether the live list has
		/// moved on.
		/// </summary>
		private sealed class GroupSnapshot
		{
			private readonly List<CompoundData> source;
			private readonly CompoundData[] members;
			private readonly string[] comments;
			private readonly string[] names;
			private readonly string[] groupNames;
			private readonly Dictionary<string, List<CompoundData>> groups =
				new Dictionary<string, List<CompoundData>>(StringComparer.OrdinalIgnoreCase);
			/// <summary>
			/// When true, groups holds every group from construction, so a name missing from it is
			/// an empty group.
			/// </summary>
			private readonly bool allGroupsIndexed;

			internal GroupSnapshot(List<CompoundData> data, bool indexAllGroups = false)
			{
				allGroupsIndexed = indexAllGroups;
				source = data;
				members = data.ToArray();
				comments = new string[members.Length];
				names = new string[members.Length];
				groupNames = new string[members.Length];
				for (int index = 0; index < members.Length; index++)
				{
					var member = members[index];
					comments[index] = member?.Comment;
					names[index] = member?.Compound?.Name;
					// Null members keep null entries and never join a group.
					if (member == null) continue;
					groupNames[index] = TransitionSettings.CommentBaseName(member);
					if (!indexAllGroups) continue;
					List<CompoundData> group;
					if (!groups.TryGetValue(groupNames[index], out group))
						groups.Add(groupNames[index], group = new List<CompoundData>());
					group.Add(member);
				}
			}

			internal IList<CompoundData> GetMembers(string name)
			{
				List<CompoundData> result;
				// Results are cached per name, including empty ones, and the same list instance is
				// returned on every later call.
				if (groups.TryGetValue(name, out result)) return result;
				result = new List<CompoundData>();
				// When every group is indexed, a miss needs no scan, and an empty list is stored.
				if (!allGroupsIndexed)
				{
					for (int index = 0; index < members.Length; index++)
					{
						if (members[index] != null && string.Equals(groupNames[index], name, StringComparison.OrdinalIgnoreCase))
							result.Add(members[index]);
					}
				}
				groups.Add(name, result);
				return result;
			}

			internal bool Matches(List<CompoundData> data)
			{
				// The same list instance is required, not only equal contents.
				if (!ReferenceEquals(source, data) || members.Length != data.Count) return false;
				for (int index = 0; index < members.Length; index++)
				{
					if (!(ReferenceEquals(members[index], data[index]) &&
						  string.Equals(comments[index], data[index]?.Comment, StringComparison.Ordinal) &&
						  string.Equals(names[index], data[index]?.Compound?.Name, StringComparison.Ordinal)))
						return false;
				}
				return true;
			}
		}
	}

	/// <summary>
	/// Computes either one target in isolation or a snapshot of a whole data set, then applies the
	/// completed judgement set atomically.
	/// </summary>
	public sealed class PeakJudgementUpdate
	{
		private readonly CompoundData data;
		private readonly SeriesPoint[] points;
		private readonly double alignment;
		private readonly bool isCalibrationSample;
		private readonly bool hasPeakJudgementInput;
		/// <summary>
		/// Holds the live area objects, or one summary area built from the compound when it has
		/// none; Apply writes judgements into these.
		/// </summary>
		private readonly List<AreaData> originals;
		/// <summary>
		/// Copies of originals taken at construction; Calculate evaluates these and Apply compares
		/// them with live values.
		/// </summary>
		private readonly List<AreaData> snapshots;
		/// <summary>
		/// Null unless the evaluator given at construction was null or uses apex comparison;
		/// concentrations follows the same rule for concentration use.
		/// </summary>
		private readonly double[] apexDifferences;
		private readonly double[] concentrations;
		/// <summary>
		/// Store revision read with the concentrations; Apply treats a different revision as
		/// changed input.
		/// </summary>
		private readonly long concentrationRevision;
		private readonly bool hasAreas;
		private readonly ApexGroupSnapshot apexGroup;
		private PeakJudgementEvaluator calculatedEvaluator;
		private PeakJudgementResult[] results;
		private List<AreaData> rollbackAreas;
		private string[] rollbackAreaJudgements;
		private string rollbackDataJudgement;
		private string rollbackStatus;
		private bool applied;

		public PeakJudgementUpdate(CompoundData data)
			: this(data, null)
		{
		}

		public PeakJudgementUpdate(CompoundData data, PeakJudgementEvaluator evaluator)
		{
			if (data == null) throw new ArgumentNullException("data");
			this.data = data;
			points = data.SeriesPoints;
			alignment = data.Alignment;
			isCalibrationSample = Sample.IsCalibrationGroup(data.OwnerSample?.GroupName);
			hasPeakJudgementInput = data.HasPeakJudgementInput;
			hasAreas = data.Areas != null && data.Areas.Count > 0;
			// Without areas, the compound's own values stand in as one area, so results always has
			// at least one element.
			originals = hasAreas
				? data.Areas.ToList()
				: new List<AreaData> { SummaryArea(data) };
			snapshots = originals.Select(CopyArea).ToList();
			if (evaluator == null || evaluator.UsesConcentration)
			{
				concentrations = snapshots.Select((area, index) => PeakConcentrationStore.Get(data, index)).ToArray();
				concentrationRevision = PeakConcentrationStore.Revision;
			}
			if (evaluator == null || evaluator.UsesApexComparison)
			{
				apexGroup = new ApexGroupSnapshot(data);
				// A null area gets NaN instead of going through the apex calculation.
				apexDifferences = snapshots.Select((area, index) => area == null ? double.NaN : PeakApexComparison.Calculate(data, area, index)).ToArray();
			}
		}

		/// <summary>
		/// ToList runs every constructor while the scope is open, so all captures share its cache;
		/// the scope closes before the list is returned.
		/// </summary>
		internal static List<PeakJudgementUpdate> CaptureBatch(IEnumerable<CompoundData> source, PeakJudgementEvaluator evaluator)
		{
			List<CompoundData> items = source.Where(item => item != null).ToList();
			// Apex and concentration inputs need group lists, so in those cases every owner
			// sample's groups are pinned for the batch. Otherwise a plain scope shares only range
			// metrics.
			using (evaluator == null || evaluator.UsesApexComparison || evaluator.UsesConcentration
				? PeakJudgementCalculationScope.BeginStableGroups(items.Select(item => item.OwnerSample))
				: PeakJudgementCalculationScope.Begin())
				return items.Select(item => new PeakJudgementUpdate(item, evaluator)).ToList();
		}

		public void Calculate(PeakJudgementEvaluator evaluator)
		{
			if (evaluator == null) throw new ArgumentNullException("evaluator");
			// Kept so Apply can tell whether the results came from the evaluator it is given.
			calculatedEvaluator = evaluator;
			// A missing apex difference is passed as 0 and a missing concentration as NaN.
			results = snapshots.Select((a, index) => CompoundData.EvaluatePeakJudgement(
				a, evaluator, points, alignment, apexDifferences == null ? 0 : apexDifferences[index],
				concentrations == null ? double.NaN : concentrations[index],
				isCalibrationSample, hasPeakJudgementInput)).ToArray();
		}

		public void Apply()
		{
			Apply(PeakJudgementSettings.Current);
		}

		public void Apply(PeakJudgementEvaluator evaluator)
		{
			if (results == null) throw new InvalidOperationException("Calculate the peak judgements before applying them.");
			if (evaluator == null) throw new ArgumentNullException("evaluator");
			// The preview/run-set evaluator is only a fast path. If the compute-time
			// configuration differs, rebuild the result from the active evaluator.
			CaptureRollbackState();
			// Rollback state has just been captured, so Rollback works after either branch below.
			// Every input must still match, including the evaluator and points array references,
			// alignment and flags. Concentration and apex values are checked only when the
			// evaluator uses them, and if they were not captured the check fails. double.Equals
			// counts NaN as equal to NaN.
			bool unchanged = ReferenceEquals(calculatedEvaluator, evaluator) &&
				ReferenceEquals(points, data.SeriesPoints) &&
				alignment.Equals(data.Alignment) &&
				hasPeakJudgementInput == data.HasPeakJudgementInput &&
				(!evaluator.UsesCalibrationSample ||
					isCalibrationSample == Sample.IsCalibrationGroup(data.OwnerSample?.GroupName)) &&
				hasAreas == (data.Areas != null && data.Areas.Count > 0) &&
				(!evaluator.UsesConcentration ||
					(concentrations != null && concentrationRevision == PeakConcentrationStore.Revision &&
						concentrations.Select((value, index) => value.Equals(PeakConcentrationStore.Get(data, index))).All(value => value))) &&
				(!evaluator.UsesApexComparison || apexGroup != null && apexGroup.IsCurrent(data));
			if (unchanged)
			{
				if (hasAreas)
				{
					// Area lists must hold the same objects in the same order, and each must still
					// carry the inputs copied at construction.
					unchanged = data.Areas.SequenceEqual(originals) &&
						originals.Select((a, i) => SameAreaInputs(a, snapshots[i])).All(v => v);
				}
				else unchanged = SameAreaInputs(SummaryArea(data), snapshots[0]);
			}
			if (!unchanged)
			{
				// Any mismatch discards the precomputed results and judges the live compound with
				// the given evaluator instead.
				data.ReevaluatePeakJudgements(evaluator);
				return;
			}
			if (hasAreas)
				for (int index = 0; index < originals.Count; index++)
					if (originals[index] != null) originals[index].Ja = results[index].Code;
			// The compound's own judgement takes the first result, which is the summary area's
			// result when there are no areas.
			data.Ja = results[0].Code;
			data.ApplyPeakJudgementResults(results);
			data.ClearDeferredJudgementColors();
		}

		public void Rollback()
		{
			// Does nothing before Apply or after a previous Rollback.
			if (!applied) return;
			// Restores only Ja on the area objects captured during Apply, plus the compound's Ja
			// and Status.
			if (rollbackAreas != null && rollbackAreaJudgements != null)
				for (int index = 0; index < rollbackAreas.Count && index < rollbackAreaJudgements.Length; index++)
					if (rollbackAreas[index] != null) rollbackAreas[index].Ja = rollbackAreaJudgements[index];
			data.Ja = rollbackDataJudgement;
			data.Status = rollbackStatus;
			applied = false;
		}

		private void CaptureRollbackState()
		{
			rollbackAreas = data.Areas == null ? new List<AreaData>() : data.Areas.ToList();
			rollbackAreaJudgements = rollbackAreas.Select(a => a == null ? null : a.Ja).ToArray();
			rollbackDataJudgement = data.Ja;
			rollbackStatus = data.Status;
			applied = true;
		}

		private static AreaData SummaryArea(CompoundData value)
		{
			return new AreaData { TimeFrom = value.TimeFrom, TimeTo = value.TimeTo,
				Integral = value.Integral, RT = value.RT, Maxvalue = value.Maxvalue,
				RT_From = value.RT_From, RT_To = value.RT_To, RT_From_y = value.RT_From_y,
				RT_To_y = value.RT_To_y, Baseline = value.Baseline, Peak_Width = value.Peak_Width,
				Ja = value.Ja, Area_value = value.Area_value, Intensity_threshold = value.Intensity_threshold };
		}

		private static AreaData CopyArea(AreaData value)
		{
			return value == null ? null : new AreaData { TimeFrom = value.TimeFrom, TimeTo = value.TimeTo,
				Integral = value.Integral, RT = value.RT, Maxvalue = value.Maxvalue,
				RT_From = value.RT_From, RT_To = value.RT_To, RT_From_y = value.RT_From_y,
				RT_To_y = value.RT_To_y, Baseline = value.Baseline, Peak_Width = value.Peak_Width,
				Ja = value.Ja, Area_value = value.Area_value, Intensity_threshold = value.Intensity_threshold };
		}

		/// <summary>
		/// Operator precedence makes this true when both are null, or when both exist and every
		/// listed field matches. A single null gives false.
		/// </summary>
		private static bool SameAreaInputs(AreaData a, AreaData b)
		{
			return a != null && b != null && a.TimeFrom.Equals(b.TimeFrom) && a.TimeTo.Equals(b.TimeTo) &&
				a.Integral.Equals(b.Integral) && a.RT.Equals(b.RT) && a.Maxvalue.Equals(b.Maxvalue) &&
				a.RT_From.Equals(b.RT_From) && a.RT_To.Equals(b.RT_To) && a.RT_From_y.Equals(b.RT_From_y) &&
				a.RT_To_y.Equals(b.RT_To_y) && a.Baseline.Equals(b.Baseline) && a.Peak_Width.Equals(b.Peak_Width) &&
				a.Ja == b.Ja && a.Area_value == b.Area_value && a.Intensity_threshold == b.Intensity_threshold ||
				a == null && b == null;
		}

		/// <summary>
		/// Records the target's owner, comment, group name and ordered group members so Apply can
		/// tell whether any apex comparison input changed.
		/// </summary>
		private sealed class ApexGroupSnapshot
		{
			private readonly Sample owner;
			private readonly string groupName;
			private readonly string targetComment;
			private readonly List<ApexMemberSnapshot> members;
			public ApexGroupSnapshot(CompoundData target)
			{
				owner = target.OwnerSample;
				groupName = TransitionSettings.CommentBaseName(target);
				targetComment = target.Comment;
				// The target's area count, with a minimum of 1, sets how many qualifier flags each
				// member records.
				int areaCount = Math.Max(1, target.Areas == null ? 0 : target.Areas.Count);
				members = GroupMembers(owner, target).Select(member => new ApexMemberSnapshot(member, areaCount)).ToList();
			}
			public bool IsCurrent(CompoundData target)
			{
				if (!ReferenceEquals(owner, target.OwnerSample) || targetComment != target.Comment ||
					!string.Equals(groupName, TransitionSettings.CommentBaseName(target), StringComparison.OrdinalIgnoreCase))
					return false;
				// Inside a scope this goes through the cache, so a sample pinned by a stable scope
				// returns its pinned list.
				IList<CompoundData> currentMembers = GroupMembers(owner, target);
				if (currentMembers.Count != members.Count) return false;
				for (int index = 0; index < currentMembers.Count; index++)
					if (!members[index].IsCurrent(currentMembers[index])) return false;
				return true;
			}
			private static IList<CompoundData> GroupMembers(Sample owner, CompoundData target)
			{
				// No owner, or an owner without data, gives an empty group.
				return owner == null || owner.Data == null ? new CompoundData[0] : PeakJudgementCalculationScope.GetGroupMembers(owner, target);
			}
		}

		/// <summary>
		/// Captures one group member's timing fields and its area references, with copies of their
		/// bounds and RT. For qualifiers it also records the ignore flag for each target area
		/// index.
		/// </summary>
		private sealed class ApexMemberSnapshot
		{
			private readonly CompoundData member;
			private readonly string comment;
			private readonly double alignment;
			private readonly double from;
			private readonly double to;
			private readonly double rt;
			private readonly List<AreaData> areas;
			private readonly List<AreaData> areaValues;
			private readonly bool[] ignoredQualifierAreas;
			public ApexMemberSnapshot(CompoundData member, int areaCount)
			{
				this.member = member; comment = member.Comment; alignment = member.Alignment;
				from = member.TimeFrom; to = member.TimeTo; rt = member.RT;
				// Null Areas is stored as an empty list, which IsCurrent treats the same as zero
				// areas.
				areas = (member.Areas == null ? null : member.Areas.ToList()) ?? new List<AreaData>();
				areaValues = areas.Select(PeakJudgementUpdate.CopyArea).ToList();
				if (TransitionSettings.IsQualifier(TransitionSettings.EffectiveRole(member)))
					ignoredQualifierAreas = Enumerable.Range(0, areaCount)
						.Select(index => PeakApexComparison.IsIgnoredQualifier(member, null, index)).ToArray();
			}
			public bool IsCurrent(CompoundData current)
			{
				if (!ReferenceEquals(member, current) || comment != current.Comment ||
					!alignment.Equals(current.Alignment) || !from.Equals(current.TimeFrom) ||
					!to.Equals(current.TimeTo) || !rt.Equals(current.RT)) return false;
				int count = current.Areas == null ? 0 : current.Areas.Count;
				if (areas.Count != count) return false;
				for (int index = 0; index < count; index++)
				{
					AreaData area = current.Areas[index], snapshot = areaValues[index];
					// Each area must be the same object with unchanged TimeFrom, TimeTo and RT, or
					// must be null both then and now.
					if (!(ReferenceEquals(area, areas[index]) && area != null && snapshot != null &&
						  area.TimeFrom.Equals(snapshot.TimeFrom) && area.TimeTo.Equals(snapshot.TimeTo) &&
						  area.RT.Equals(snapshot.RT) || area == null && snapshot == null))
						return false;
				}
				// Flags are rechecked only for members that were qualifiers at capture.
				if (ignoredQualifierAreas != null)
					for (int index = 0; index < ignoredQualifierAreas.Length; index++)
						if (ignoredQualifierAreas[index] != PeakApexComparison.IsIgnoredQualifier(current, null, index))
							return false;
				return true;
			}
		}
	}
}
