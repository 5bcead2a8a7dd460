/*
 * Parses and checks request options for peak picking and for result conditions, evaluates parsed
 * conditions against per-target measurements, and tracks background operation jobs. Peak-picking
 * text is either a bare mode or a small JSON object, and its Compounds setting is later resolved
 * against sample chromatograms by ResolveTargets. Result-condition JSON becomes a tree of
 * SupportResultCondition nodes whose leaves compare one metric of a SupportResultMeasurement, with
 * depth and total leaf count bounded while parsing. SupportOperationTracker.Shared keeps a capped
 * list of jobs under one lock and lets callers report their status or await them, and cancelling a
 * wait never stops the job itself. Most input errors surface as InvalidOperationException with a
 * user-facing message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ComponentAnalysisEditor
{
    /// <summary>
    /// Peak-picking request options. The setters are private, so Parse is the only way to change
    /// the defaults.
    /// </summary>
    internal sealed class SupportPeakPickOptions
    {
        /// <summary>
        /// Defaults used when Parse gets blank text or when the JSON object omits a key.
        /// </summary>
        internal string Mode { get; private set; } = "ai_meta";
        internal string Compounds { get; private set; } = "all";

        /// <summary>
        /// Accepts three input shapes. Blank text keeps both defaults, text not starting with a
        /// brace is taken whole as the mode, and a JSON object may set mode and compounds. Any
        /// other JSON value, such as an array or a number, does not deserialize to a dictionary and
        /// is rejected.
        /// </summary>
        internal static SupportPeakPickOptions Parse(string value)
        {
            var options = new SupportPeakPickOptions();
            if (string.IsNullOrWhiteSpace(value)) return options;
            // Checked before Trim, so surrounding whitespace counts toward the 8192-character
            // limit.
            if (value.Length > 8192) throw new InvalidOperationException("Peak-picking options are too long.");
            value = value.Trim();
            if (!value.StartsWith("{", StringComparison.Ordinal))
            {
                options.Mode = SupportOperationArguments.PickMode(value);
                return options;
            }

            Dictionary<string, object> fields;
            try
            {
                // MaxJsonLength matches the length cap and RecursionLimit 4 rejects deeply nested
                // input. Parse errors are rewrapped so callers see one exception type and message.
                fields = new JavaScriptSerializer
                {
                    MaxJsonLength = 8192,
                    RecursionLimit = 4
                }.DeserializeObject(value) as Dictionary<string, object>;
            }
            catch (Exception x) when (x is ArgumentException || x is InvalidOperationException)
            {
                throw new InvalidOperationException("Specify peak-picking options as a JSON object.", x);
            }
            if (fields == null) throw new InvalidOperationException("Specify peak-picking options as a JSON object.");
            foreach (var field in fields)
            {
                // Every value must be a JSON string, so numbers, booleans, nulls or nested objects
                // are rejected even for known keys. Key matching in the switch is ordinal, so
                // "Mode" counts as unsupported.
                if (!(field.Value is string)) throw new InvalidOperationException(field.Key + " must be a string.");
                switch (field.Key)
                {
                    case "mode":
                        options.Mode = SupportOperationArguments.PickMode((string)field.Value);
                        break;
                    case "compounds":
                        options.Compounds = ((string)field.Value).Trim();
                        // CR and LF are allowed because ResolveTargets splits a name list on them.
                        // Any other control character, or text that is empty after trimming, is
                        // rejected.
                        if (options.Compounds.Length == 0 || options.Compounds.Any(c => char.IsControl(c) && c != '\r' && c != '\n'))
                            throw new InvalidOperationException("Specify all, selected, id:number, or an exact compound name.");
                        break;
                    default: throw new InvalidOperationException("Unsupported peak-picking option: " + field.Key);
                }
            }
            return options;
        }

        /// <summary>
        /// Turns Compounds into the chromatograms to process. "all" takes every entry of every
        /// sample, "selected" takes entries matching the caller's selection, and anything else is
        /// read as a newline-separated list of names or IDs. Every path ends in RequireTargets, so
        /// an empty result throws instead of returning.
        /// </summary>
        internal List<CompoundData> ResolveTargets(IList<Sample> samples, IEnumerable<CompoundData> selected)
        {
            if (samples == null || samples.Count == 0 || samples.Any(s => s == null))
                throw new InvalidOperationException("Select target samples before peak picking.");
            // Samples with null Data contribute nothing here; only the all path later treats that
            // as an error.
            var available = samples.SelectMany(s => s.Data ?? new List<CompoundData>()).ToList();
            if (Compounds.Equals("all", StringComparison.OrdinalIgnoreCase))
            {
                // For all, a sample without chromatograms or an entry without a Compound fails the
                // whole request instead of being skipped.
                if (samples.Any(s => s.Data == null || s.Data.Count == 0) || available.Any(d => d?.Compound == null))
                    throw new InvalidOperationException("Some target samples are missing chromatograms.");
                // Distinct uses the default equality of CompoundData, so an entry listed twice is
                // processed once only when that equality treats the two as equal.
                return RequireTargets(available.Distinct().ToList());
            }

            // From here on, null entries and entries without a Compound are dropped silently.
            available = available.Where(d => d?.Compound != null).ToList();
            if (Compounds.Equals("selected", StringComparison.OrdinalIgnoreCase))
            {
                var suppliedTargets = (selected ?? Enumerable.Empty<CompoundData>()).Where(d => d?.Compound != null).Distinct().ToList();
                if (suppliedTargets.Count == 0) throw new InvalidOperationException("Select at least one compound in MCAT before peak picking.");
                // Matching is by SameIdentity, not by reference, so a compound selected in one
                // sample also picks up equal compounds in the other target samples. A single
                // supplied target with no match fails the request rather than being ignored.
                var matches = available.Where(d => suppliedTargets.Any(s => SameIdentity(d, s))).Distinct().ToList();
                if (suppliedTargets.Any(s => !matches.Any(d => SameIdentity(d, s))))
                    throw new InvalidOperationException("A selected compound is not present in the target samples. Check the sample and compound selection.");
                return RequireTargets(matches);
            }

            // Example: the lines "Caffeine", a blank line, " caffeine " and "id:5" become the two
            // names Caffeine and id:5. Blank lines are dropped, each name is trimmed, and
            // duplicates are removed ignoring case while the first spelling is kept.
            var names = Compounds.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim()).Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            if (names.Length == 0 || names.Length > 128)
                throw new InvalidOperationException("Specify between 1 and 128 compound names or IDs, separated by newlines.");
            // The keywords are valid only as the whole setting, so a list holding all plus a name
            // is rejected rather than read as a compound called all.
            if (names.Any(s => s.Equals("all", StringComparison.OrdinalIgnoreCase) || s.Equals("selected", StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("Use all or selected alone, or specify exact compound names and IDs.");
            // Each name is resolved against the entries that have a Compound, and an entry hit by
            // two names is kept once.
            return RequireTargets(names.SelectMany(s => SupportOperationArguments.Compounds(available, s)).Distinct().ToList());
        }

        /// <summary>
        /// Both arguments must have a non-null Compound, which both callers ensure by filtering
        /// first. Id and Name must match exactly, while the comment base name compares ignoring
        /// case.
        /// </summary>
        private static bool SameIdentity(CompoundData left, CompoundData right)
        {
            return left.Compound.Id == right.Compound.Id
                && string.Equals(left.Compound.Name, right.Compound.Name, StringComparison.Ordinal)
                && string.Equals(TransitionSettings.CommentBaseName(left), TransitionSettings.CommentBaseName(right), StringComparison.OrdinalIgnoreCase);
        }

        private static List<CompoundData> RequireTargets(List<CompoundData> targets)
        {
            if (targets.Count == 0)
                throw new InvalidOperationException("No matching chromatograms are available for peak picking.");
            return targets;
        }
    }

    /// <summary>
    /// Explicit result-condition request holding the compounds text, a reprocessing mode only when
    /// reprocessing, and the parsed condition tree. Nothing is defaulted, so each required part
    /// must be present or Parse throws.
    /// </summary>
    internal sealed class SupportResultConditionOptions
    {
        internal string Compounds { get; private set; }
        internal string Mode { get; private set; }
        internal SupportResultCondition Condition { get; private set; }

        internal static SupportResultConditionOptions Parse(string value, bool reprocess)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length > 16384)
                throw new InvalidOperationException("Specify explicit result-condition options as a JSON object (up to 16384 characters).");
            Dictionary<string, object> fields;
            try
            {
                fields = new JavaScriptSerializer { MaxJsonLength = 16384, RecursionLimit = 16 }
                    .DeserializeObject(value) as Dictionary<string, object>;
            }
            catch (Exception x) when (x is ArgumentException || x is InvalidOperationException)
            {
                throw new InvalidOperationException("Specify result-condition options as a JSON object.", x);
            }
            if (fields == null) throw new InvalidOperationException("Specify result-condition options as a JSON object.");
            // The allowed keys depend on reprocess: mode is an unsupported key unless
            // reprocessing, and then it is required.
            RequireKeys(fields, reprocess ? new[] { "compounds", "condition", "mode" } : new[] { "compounds", "condition" });
            object compounds, condition, mode;
            // Compounds must be a non-blank string of at most 4096 characters before trimming. It
            // is stored trimmed, and no control-character check is made here, unlike the
            // peak-picking options.
            if (!fields.TryGetValue("compounds", out compounds) || !(compounds is string)
                || string.IsNullOrWhiteSpace((string)compounds) || ((string)compounds).Length > 4096)
                throw new InvalidOperationException("Specify compounds explicitly: all, selected, id:number, or exact compound name(s).");
            if (!fields.TryGetValue("condition", out condition))
                throw new InvalidOperationException("Specify an explicit condition; no threshold is inferred.");
            string reprocessingMode = null;
            if (reprocess)
            {
                // Mode is compared ordinally without trimming, so "AI" or " ai" is rejected.
                if (!fields.TryGetValue("mode", out mode) || !(mode is string)
                    || !new[] { "auto", "ai", "meta", "ai_meta" }.Contains((string)mode, StringComparer.Ordinal))
                    throw new InvalidOperationException("Specify reprocessing mode explicitly: auto, ai, meta, or ai_meta.");
                reprocessingMode = (string)mode;
            }
            // The leaf counter is shared by reference across the whole recursive parse, so the
            // 32-comparison cap applies to the entire tree, not to each all/any list.
            var leaves = 0;
            return new SupportResultConditionOptions
            {
                Compounds = ((string)compounds).Trim(),
                Mode = reprocessingMode,
                Condition = SupportResultCondition.Parse(condition, 0, ref leaves)
            };
        }

        /// <summary>
        /// Only rejects keys outside the allowed set. It does not demand that any allowed key be
        /// present, so callers check required fields themselves.
        /// </summary>
        internal static void RequireKeys(Dictionary<string, object> fields, IEnumerable<string> allowed)
        {
            var names = new HashSet<string>(allowed, StringComparer.Ordinal);
            if (fields.Keys.Any(key => !names.Contains(key)))
                throw new InvalidOperationException("Unsupported result-condition option. Use only the documented fields.");
        }
    }

    /// <summary>
    /// Metric values and judgement of one target, as read by condition evaluation.
    /// </summary>
    internal sealed class SupportResultMeasurement
    {
        private readonly Dictionary<string, double?> numbers;
        internal string Judgement { get; private set; }
        internal SupportResultMeasurement(IDictionary<string, double?> values, string judgement)
        {
            numbers = new Dictionary<string, double?>(StringComparer.Ordinal);
            // Values are copied into an ordinal-keyed dictionary, and NaN or infinities are stored
            // as null, so condition code treats a non-finite number exactly like a missing one.
            foreach (var pair in values ?? new Dictionary<string, double?>()) numbers[pair.Key] = pair.Value == null || !Finite(pair.Value.Value) ? null : pair.Value;
            Judgement = judgement;
        }
        /// <summary>
        /// Returns null both for an unknown metric name and for a value that was absent, null or
        /// non-finite.
        /// </summary>
        internal double? Number(string metric) { double? value; return numbers.TryGetValue(metric, out value) ? value : null; }
        internal static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
    }

    /// <summary>
    /// Node of a condition tree. A combined node has children and a conjunction flag, while a leaf
    /// has a metric, a comparison, and either a judgement code, a threshold, or inclusive min and
    /// max. A non-null children array is what marks a node as combined.
    /// </summary>
    internal sealed class SupportResultCondition
    {
        private static readonly string[] NumericMetrics = { "area", "height", "rt", "peak_width", "snr", "concentration" };
        private string metric, comparison, text;
        private double threshold, minimum, maximum;
        private bool conjunction;
        private SupportResultCondition[] children;

        /// <summary>
        /// Depth starts at 0 at the root and anything deeper than 4 is rejected, so a leaf may sit
        /// under at most four all/any levels. Example: with all, any, all and any wrappers, a leaf
        /// has depth 4 and passes; one more wrapper puts the leaf at 5 and fails.
        /// </summary>
        internal static SupportResultCondition Parse(object value, int depth, ref int leaves)
        {
            var fields = value as Dictionary<string, object>;
            if (fields == null || depth > 4) throw new InvalidOperationException("Conditions must be JSON objects nested at most four levels.");
            object metricValue, operatorValue;
            if (fields.ContainsKey("all") || fields.ContainsKey("any"))
            {
                // A combined object may hold only its all or any key, so having both, or any extra
                // key, is rejected.
                if (fields.Count != 1) throw new InvalidOperationException("A combined condition contains only all or only any.");
                var mode = fields.ContainsKey("all") ? "all" : "any";
                // JavaScriptSerializer returns JSON arrays as object[], so any other value,
                // including a single object, fails this cast.
                var raw = fields[mode] as object[];
                if (raw == null || raw.Length == 0 || raw.Length > 32) throw new InvalidOperationException("all/any requires between 1 and 32 explicit conditions.");
                var parsed = new List<SupportResultCondition>();
                foreach (var child in raw) parsed.Add(Parse(child, depth + 1, ref leaves));
                return new SupportResultCondition { conjunction = mode == "all", children = parsed.ToArray() };
            }
            // The leaf is counted before it is validated, and combined nodes are not counted.
            if (++leaves > 32) throw new InvalidOperationException("At most 32 condition comparisons can be evaluated in one request.");
            if (!fields.TryGetValue("metric", out metricValue) || !(metricValue is string) || !fields.TryGetValue("operator", out operatorValue) || !(operatorValue is string))
                throw new InvalidOperationException("Each condition requires metric and operator.");
            var metricName = (string)metricValue;
            var comparisonName = (string)operatorValue;
            if (metricName != "judgement" && !NumericMetrics.Contains(metricName, StringComparer.Ordinal))
                throw new InvalidOperationException("Metric must be area, height, rt, peak_width, snr, judgement, or concentration.");
            var condition = new SupportResultCondition { metric = metricName, comparison = comparisonName };
            // missing is accepted for every metric, judgement included, and takes no value.
            if (comparisonName == "missing")
            {
                SupportResultConditionOptions.RequireKeys(fields, new[] { "metric", "operator" });
                return condition;
            }
            if (metricName == "judgement")
            {
                if (comparisonName != "eq" && comparisonName != "ne")
                    throw new InvalidOperationException("Judgement supports eq, ne, or missing.");
                SupportResultConditionOptions.RequireKeys(fields, new[] { "metric", "operator", "value" });
                object normalized;
                if (!fields.TryGetValue("value", out normalized) || !(normalized is string))
                    throw new InvalidOperationException("Judgement value must be an explicit color name or code string.");
                condition.text = NormalizeJudgement((string)normalized);
                if (condition.text == null) throw new InvalidOperationException("Judgement value must be unprocessed/green/yellow/red/gray/black or code 0..5.");
                return condition;
            }
            if (comparisonName == "outside")
            {
                SupportResultConditionOptions.RequireKeys(fields, new[] { "metric", "operator", "min", "max" });
                // Both bounds are required. min equal to max is allowed and then matches every
                // value except that one.
                condition.minimum = Number(fields, "min"); condition.maximum = Number(fields, "max");
                if (condition.minimum > condition.maximum) throw new InvalidOperationException("outside requires min <= max; both bounds are inclusive.");
            }
            else
            {
                if (!new[] { "lt", "le", "gt", "ge", "eq", "ne" }.Contains(comparisonName, StringComparer.Ordinal))
                    throw new InvalidOperationException("Numeric operator must be lt, le, gt, ge, eq, ne, missing, or outside.");
                SupportResultConditionOptions.RequireKeys(fields, new[] { "metric", "operator", "value" });
                condition.threshold = Number(fields, "value");
            }
            return condition;
        }

        /// <summary>
        /// JavaScriptSerializer yields int, long, decimal or double for JSON numbers, so strings,
        /// booleans and nulls fail the type test.
        /// </summary>
        private static double Number(Dictionary<string, object> fields, string name)
        {
            object value;
            if (!fields.TryGetValue(name, out value) || (!(value is int) && !(value is long) && !(value is decimal) && !(value is double)))
                throw new InvalidOperationException(name + " must be a finite JSON number.");
            var number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
            // Checked again after conversion, so no bound or threshold is ever NaN or infinite.
            if (!SupportResultMeasurement.Finite(number)) throw new InvalidOperationException(name + " must be a finite JSON number.");
            return number;
        }

        /// <summary>
        /// Maps colour names and numeric codes to the same code string, ignoring case and
        /// surrounding spaces, and gray and grey both give 4. Example: " Green " gives 3. Null or
        /// unrecognized input gives null, which the rest of the class treats as a missing
        /// judgement.
        /// </summary>
        internal static string NormalizeJudgement(string value)
        {
            switch ((value ?? "").Trim().ToLowerInvariant())
            {
                case "unprocessed": case "0": return "0";
                case "red": case "1": return "1";
                case "yellow": case "2": return "2";
                case "green": case "3": return "3";
                case "gray": case "grey": case "4": return "4";
                case "black": case "5": return "5";
                default: return null;
            }
        }

        /// <summary>
        /// A combined node uses a metric when any leaf below it does.
        /// </summary>
        internal bool UsesMetric(string name)
        {
            return children != null ? children.Any(child => child.UsesMetric(name)) : metric == name;
        }

        /// <summary>
        /// Combined nodes recurse: all needs every child to match and any needs one. Parse always
        /// builds at least one child, so the empty cases do not arise.
        /// </summary>
        internal bool Matches(SupportResultMeasurement measurement)
        {
            if (measurement == null) throw new ArgumentNullException("measurement");
            if (children != null)
                return conjunction ? children.All(child => child.Matches(measurement)) : children.Any(child => child.Matches(measurement));
            if (metric == "judgement")
            {
                var actual = NormalizeJudgement(measurement.Judgement);
                // An unrecognized judgement counts as missing, and then both eq and ne are false,
                // so "ne red" does not match a target with no judgement.
                return comparison == "missing" ? actual == null : actual != null && (comparison == "eq" ? actual == text : actual != text);
            }
            var value = measurement.Number(metric);
            if (comparison == "missing") return !value.HasValue;
            // Every numeric comparison except missing is false for a missing value. Example: "snr
            // lt 3" against a NaN snr is false, because the measurement stored the NaN as null.
            if (!value.HasValue) return false;
            switch (comparison)
            {
                case "lt": return value.Value < threshold;
                case "le": return value.Value <= threshold;
                case "gt": return value.Value > threshold;
                case "ge": return value.Value >= threshold;
                // Exact double equality; no tolerance is applied.
                case "eq": return value.Value == threshold;
                case "ne": return value.Value != threshold;
                // Both bounds lie inside the range. With min 1 and max 3, the values 1 and 3 do
                // not match, while 0.9 and 3.1 do.
                case "outside": return value.Value < minimum || value.Value > maximum;
                default: throw new InvalidOperationException("Unsupported parsed condition.");
            }
        }

        /// <summary>
        /// True when any leaf other than a missing test lacks the value it compares. This lets
        /// callers tell a false Matches apart from a comparison that had no data.
        /// </summary>
        internal bool HasUnavailableComparison(SupportResultMeasurement measurement)
        {
            if (children != null) return children.Any(child => child.HasUnavailableComparison(measurement));
            return comparison != "missing" && (metric == "judgement" ? NormalizeJudgement(measurement.Judgement) == null : !measurement.Number(metric).HasValue);
        }

        internal string DescribeMeasurement(SupportResultMeasurement measurement)
        {
            // Leaf descriptions are joined with semicolons and deduplicated, so a metric tested
            // twice is listed once. Example: area 1234.5 and rt 2.5 give "area=1234.5; rt=2.5
            // min".
            if (children != null) return string.Join("; ", children.Select(child => child.DescribeMeasurement(measurement)).Distinct());
            // G17 with the invariant culture prints enough digits to round-trip the double and
            // always uses a dot as the decimal separator.
            var value = metric == "judgement" ? (NormalizeJudgement(measurement.Judgement) ?? "missing") : (measurement.Number(metric)?.ToString("G17", CultureInfo.InvariantCulture) ?? "missing");
            return metric + "=" + value + ((metric == "rt" || metric == "peak_width") ? " min" : "");
        }
    }

    /// <summary>
    /// Mutable per-target record with public fields and no checks of its own; Matches and
    /// Unavailable are separate flags.
    /// </summary>
    internal sealed class SupportConditionTargetResult
    {
        internal CompoundData Target;
        internal string Sample, Compound, Detail;
        internal int Id;
        internal SupportResultMeasurement Measurement;
        internal bool Matches, Unavailable;
    }

    /// <summary>
    /// Process-wide registry of background jobs. gate guards both jobs and sequence, and job lists
    /// are copied under the lock before any waiting or serializing happens outside it.
    /// </summary>
    internal sealed class SupportOperationTracker
    {
        internal static readonly SupportOperationTracker Shared = new SupportOperationTracker();
        private readonly object gate = new object();
        private readonly List<SupportOperationJob> jobs = new List<SupportOperationJob>();
        private long sequence;

        /// <summary>
        /// Returns the last sequence number handed out. Pass it later to
        /// WaitForJobsStartedSinceAsync to wait only for jobs started after this call, so take the
        /// mark before starting those jobs.
        /// </summary>
        internal long Mark() { lock (gate) return sequence; }

        internal SupportOperationJob Start(string kind)
        {
            if (string.IsNullOrWhiteSpace(kind)) throw new ArgumentException("Specify the job kind.", "kind");
            lock (gate)
            {
                // sequence is incremented inside the lock, so each job gets a unique, increasing
                // number and jobs stays in start order.
                var job = new SupportOperationJob(++sequence, kind);
                jobs.Add(job);
                // Trims to 128 by dropping the oldest job that is not running. Running jobs are
                // never removed, so the list grows past the cap when all jobs are running.
                // Example: with 129 jobs where the first is running and the second has finished,
                // the second is removed.
                while (jobs.Count > 128)
                {
                    var remove = jobs.FindIndex(j => j.Snapshot().Status != "running");
                    if (remove < 0) break;
                    jobs.RemoveAt(remove);
                }
                return job;
            }
        }

        internal bool HasRunningTraining
        {
            get
            {
                // Only the train_model and metadata_train kinds count as training.
                lock (gate) return jobs.Any(j => (j.Kind == "train_model" || j.Kind == "metadata_train") && j.Snapshot().Status == "running");
            }
        }

        internal string CapturePlanningContext()
        {
            SupportJobSnapshot[] snapshots;
            // Snapshots are copied under the lock and serialized outside it. The running count
            // comes from the same snapshots, so it agrees with the statuses listed in jobs.
            lock (gate) snapshots = jobs.Select(j => j.Snapshot()).ToArray();
            return new JavaScriptSerializer().Serialize(new
            {
                jobs = snapshots.Select(j => new { j.Id, j.Kind, j.Status }).ToArray(),
                running = snapshots.Count(j => j.Status == "running")
            });
        }

        /// <summary>
        /// The selector is all, latest (also used for blank text), or an exact job ID.
        /// </summary>
        internal string Status(string selector)
        {
            var selected = Select(selector);
            return selected.Length == 0 ? "No tracked operation has started." : string.Join("\n", selected.Select(j => Format(j.Snapshot())));
        }

        internal Task<string> WaitAsync(string selector, IProgress<string> progress, System.Threading.CancellationToken token)
        {
            return WaitSelectedAsync(Select(selector), progress, token);
        }

        internal Task<string> WaitForJobsStartedSinceAsync(long mark, IProgress<string> progress, System.Threading.CancellationToken token)
        {
            SupportOperationJob[] selected;
            // Jobs are chosen by sequence, not by ID, and copied under the lock, so jobs started
            // after this point are not waited for.
            lock (gate) selected = jobs.Where(j => j.Sequence > mark).ToArray();
            return WaitSelectedAsync(selected, progress, token);
        }

        private SupportOperationJob[] Select(string selector)
        {
            var requested = string.IsNullOrWhiteSpace(selector) ? "latest" : selector.Trim();
            lock (gate)
            {
                if (requested.Equals("all", StringComparison.OrdinalIgnoreCase)) return jobs.ToArray();
                // With no jobs, latest gives an empty array rather than an error, and callers
                // report that as no operation having started.
                if (requested.Equals("latest", StringComparison.OrdinalIgnoreCase)) return jobs.Skip(Math.Max(0, jobs.Count - 1)).ToArray();
                var matches = jobs.Where(j => string.Equals(j.Id, requested, StringComparison.Ordinal)).ToArray();
                if (matches.Length == 0) throw new InvalidOperationException("The tracked job ID was not found. Request job_status with target=all.");
                return matches;
            }
        }

        /// <summary>
        /// Waits for every selected job or for the token, whichever comes first. Cancellation
        /// completes a separate TaskCompletionSource instead of cancelling the jobs, so the workers
        /// keep running and the OperationCanceledException reports only that the wait ended.
        /// </summary>
        private async static Task<string> WaitSelectedAsync(SupportOperationJob[] selected, IProgress<string> progress, System.Threading.CancellationToken token)
        {
            if (selected.Length == 0) return "No tracked operation has started.";
            var completed = Task.WhenAll(selected.Select(j => j.Completion));
            // RunContinuationsAsynchronously keeps the rest of this method from running inline
            // inside the token's cancellation callback.
            var cancelled = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Disposing the registration on exit stops a later cancellation from touching this
            // finished wait.
            using (token.Register(() => cancelled.TrySetResult(true)))
            {
                if (await Task.WhenAny(completed, cancelled.Task).ConfigureAwait(false) != completed)
                {
                    var running = string.Join(", ", selected.Where(j => j.Snapshot().Status == "running").Select(j => j.Id));
                    progress?.Report("Job waiting was cancelled. Worker cancellation was not requested; running jobs continue: " + running + ". Use job_status or wait_jobs to check them.");
                    throw new OperationCanceledException("Waiting stopped; the tracked worker may still be running.", token);
                }
                // completed has already finished here, so this await only collects the snapshots.
                var snapshots = await completed.ConfigureAwait(false);
                var report = string.Join("\n", snapshots.Select(Format));
                // The report goes to progress before any throw, so failed or cancelled runs are
                // still reported. Either status then turns the full report into an
                // InvalidOperationException.
                progress?.Report(report);
                if (snapshots.Any(j => j.Status == "failed")) throw new InvalidOperationException(report);
                if (snapshots.Any(j => j.Status == "cancelled")) throw new InvalidOperationException(report);
                return report;
            }
        }

        /// <summary>
        /// Builds one line per job: ID, kind, status, start time in the sortable "u" format, finish
        /// time only when set, the job message, and a note for running jobs.
        /// </summary>
        private static string Format(SupportJobSnapshot snapshot)
        {
            return "Job " + snapshot.Id + " (" + snapshot.Kind + "): " + snapshot.Status + ". Started UTC: " + snapshot.StartedUtc.ToString("u")
                + (snapshot.FinishedUtc.HasValue ? "; Finished UTC: " + snapshot.FinishedUtc.Value.ToString("u") : "")
                + ". " + snapshot.Message
                + (snapshot.Status == "running" ? " Worker continues independently; cancelling API waiting does not stop it." : "");
        }
    }

    /// <summary>
    /// Point-in-time copy of a job's state used for status text and planning context. Format prints
    /// the finish time only when FinishedUtc has a value.
    /// </summary>
    internal sealed class SupportJobSnapshot
    {
        internal string Id { get; set; }
        internal string Kind { get; set; }
        internal string Status { get; set; }
        internal string Message { get; set; }
        internal DateTime StartedUtc { get; set; }
        internal DateTime? FinishedUtc { get; set; }
    }
}
