/*
 * Matches each retention-time worksheet row to loaded chromatograms, then integrates every matched
 * chromatogram around its strongest apex and counts detections. Build must run before Calculate,
 * and the caller must pass working copies in the exact order of the plan's Targets, because
 * Calculate pairs them by index. Pick changes the areas and peak judgement of each working
 * CompoundData it processes. The same file also snapshots UI and batch state so staleness can be
 * checked later. It validates an XIC target CSV and uses a SHA-256 hash of its bytes to detect
 * later edits, resolves input paths, and writes outputs through a temporary file that is then
 * moved into place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Arction.Wpf.Charting;

namespace ComponentAnalysisEditor
{
    /// <summary>RT-only quantitation plan built without changing the application's compound table.</summary>
    internal sealed class RetentionTimeQuantitationPlan
    {
        /// <summary>
        /// One entry per worksheet row in table order, including rows that failed to match. A row
        /// whose chromatograms are later claimed by another row keeps its Targets but also gets a
        /// Problem.
        /// </summary>
        internal readonly List<RetentionTimeMatch> Rows = new List<RetentionTimeMatch>();
        internal RetentionTimeTable Table;
        /// <summary>
        /// Recomputed on every access by flattening the rows' targets in row order. Distinct keeps
        /// the first occurrence, so the order is stable between calls, and Calculate relies on that
        /// order to pair sources with working copies.
        /// </summary>
        internal List<CompoundData> Targets => Rows.SelectMany(row => row.Targets).Distinct().ToList();
        /// <summary>
        /// Only the "Ambiguous:" prefix counts, so "Unmatched:" rows never block Calculate. They
        /// are simply skipped there because they have no targets.
        /// </summary>
        internal bool HasAmbiguities => Rows.Any(row => row.Problem != null && row.Problem.StartsWith("Ambiguous:", StringComparison.Ordinal));

        /// <summary>
        /// Builds the preview text. Table must already be set, which Build does, because its
        /// SourcePath and Warnings are read without a null check on Table itself.
        /// </summary>
        internal string Describe(int sampleCount)
        {
            var report = new StringBuilder();
            report.Append("RT worksheet: ").Append(Table.SourcePath).AppendLine();
            report.Append("Samples: ").Append(sampleCount).Append("; RT rows: ").Append(Rows.Count)
                .Append("; matched rows: ").Append(Rows.Count(row => row.Targets.Count > 0)).Append("; target chromatograms: ").Append(Targets.Count).AppendLine();
            report.AppendLine("RT values and search ranges below are raw retention time in minutes. Integration is centered on the strongest detected apex, clipped to the search range.");
            // A null warnings list is treated as empty.
            foreach (string warning in Table.Warnings ?? new List<string>())
                report.Append("Warning: ").AppendLine(warning);
            // The listing stops after 200 rows, but the counts in the summary line above still
            // cover every row.
            foreach (RetentionTimeMatch row in Rows.Take(200))
            {
                report.Append(row.Entry.SheetName).Append(" row ").Append(row.Entry.SourceRow).Append(": ").Append(row.Entry.CompoundName)
                    .Append("; RT ").Append(F(row.Entry.RtMinutes)).Append("; search ").Append(F(row.From)).Append("–").Append(F(row.To))
                    .Append("; peak width ").Append(F(row.Width)).Append("; ");
                // A row with a Problem shows only the message. A row with a Problem and kept
                // Targets still reports only the Problem.
                if (row.Problem != null) report.Append(row.Problem);
                else report.Append(row.Targets.Count).Append(" traces / ").Append(row.MatchKind).Append(" / group ").Append(row.GroupName);
                report.AppendLine();
            }
            if (Rows.Count > 200) report.Append("Additional RT rows: ").Append(Rows.Count - 200).AppendLine(" (processed using the same matching rules).");
            // TrimEnd drops the newline left by the last AppendLine.
            return report.ToString().TrimEnd();
        }

        /// <summary>
        /// Invariant culture with up to eight decimals and no trailing zeros. For example, 1.50
        /// becomes "1.5" and 2.123456789 becomes "2.12345679".
        /// </summary>
        private static string F(double value) { return value.ToString("0.########", CultureInfo.InvariantCulture); }
    }

    /// <summary>
    /// Counts are per chromatogram, not per worksheet row. A row with three matched traces adds
    /// three to Detected and NotDetected combined.
    /// </summary>
    internal sealed class RetentionTimeQuantitationResult
    {
        internal int Detected;
        internal int NotDetected;
        /// <summary>
        /// Each entry reads "sample / compound / transition" for a chromatogram with no usable
        /// area.
        /// </summary>
        internal readonly List<string> Missing = new List<string>();
    }

    /// <summary>
    /// Matches each retention-time worksheet row to a name or classification group, centers integration
    /// on the strongest point of the real chromatogram within the requested range, and reports non-detections.
    /// </summary>
    internal static class RetentionTimeQuantitation
    {
        /// <summary>
        /// Resolves every worksheet entry against all loaded chromatograms. A structurally invalid
        /// entry throws and aborts the whole plan, while matching failures are recorded as a row
        /// Problem so the preview can show them.
        /// </summary>
        internal static RetentionTimeQuantitationPlan Build(RetentionTimeTable table, IList<Sample> samples, RetentionTimeSupportOptions options)
        {
            if (table == null || options == null) throw new ArgumentNullException();
            // Pools chromatograms from all samples, skipping null samples, null data lists and
            // entries without a Compound. Distinct removes repeats before matching.
            List<CompoundData> chromatograms = (samples ?? new List<Sample>()).Where(s => s != null).SelectMany(s => s.Data ?? new List<CompoundData>()).Where(d => d?.Compound != null).Distinct().ToList();
            var plan = new RetentionTimeQuantitationPlan { Table = table };
            // Records the first row that claimed each chromatogram, so a second claim can be
            // detected.
            var chromatogramOwners = new Dictionary<CompoundData, RetentionTimeMatch>();
            foreach (RetentionTimeEntry entry in table.Entries)
            {
                if (entry == null || string.IsNullOrWhiteSpace(entry.CompoundName) || !Finite(entry.RtMinutes) || entry.RtMinutes < 0d)
                    throw new InvalidDataException("An RT row contains an invalid compound name or retention time.");
                // A per-row half window or peak width overrides the option default when present.
                double half = RetentionTimeSupportOptions.Positive(entry.SearchHalfWindowMinutes ?? options.SearchHalfWindowMinutes, "RT half window");
                double width = RetentionTimeSupportOptions.Positive(entry.PeakWidthMinutes ?? options.PeakWidthMinutes, "Peak width");
                // The lower bound is clamped at zero. For example, RT 0.3 with half window 0.5
                // gives a search range from 0 to 0.8.
                var row = new RetentionTimeMatch
                {
                    Entry = entry,
                    From = Math.Max(0d, entry.RtMinutes - half),
                    To = entry.RtMinutes + half,
                    Width = width
                };
                // Rejects an infinite upper bound or a range that collapsed to nothing.
                if (!Finite(row.To) || row.To <= row.From) throw new InvalidDataException("An RT search range is invalid.");
                plan.Rows.Add(row);
                // Matching precedence is exact compound name, then exact report comment, then
                // comment base name. Same makes all three comparisons case-insensitive after
                // trimming.
                string requested = entry.CompoundName.Trim();
                List<CompoundData> exactNames = chromatograms.Where(d => Same(d.Compound.Name?.Trim(), requested)).ToList();
                List<CompoundData> exactComments = chromatograms.Where(d => Same(TransitionSettings.ReportComment(d), requested)).ToList();
                List<CompoundData> baseComments = chromatograms.Where(d => Same(TransitionSettings.CommentBaseName(d), requested)).ToList();
                List<CompoundData> selected = exactNames.Count > 0 ? exactNames : exactComments.Count > 0 ? exactComments : baseComments;
                row.MatchKind = exactNames.Count > 0 ? "Compound name" : exactComments.Count > 0 ? "Comment" : "transition group";
                if (selected.Count == 0) { row.Problem = "Unmatched: no loaded compound or classification group with this exact name."; continue; }
                // All selected chromatograms must share exactly one non-empty comment base name.
                // That name becomes the row's group.
                var groups = selected.Select(TransitionSettings.CommentBaseName).Distinct(StringComparer.Ordinal).ToList();
                if (groups.Count != 1 || groups[0].Length == 0) { row.Problem = "Ambiguous: this name belongs to different classification groups. Use an unambiguous Comment group name."; continue; }
                row.GroupName = groups[0];
                // Every chromatogram in the group becomes a peer, even if its own name did not
                // match. Matching one member therefore targets the whole group.
                var peers = chromatograms.Where(d => string.Equals(TransitionSettings.CommentBaseName(d), row.GroupName, StringComparison.Ordinal)).ToList();
                // When the match came from a compound name, any chromatogram whose comment or base
                // name also equals the requested name must lie inside the chosen group. Otherwise
                // the name points two ways.
                if (exactNames.Count > 0 && exactComments.Concat(baseComments).Any(d => !peers.Contains(d)))
                { row.Problem = "Ambiguous: a Compound name collides with another compound's Comment group."; continue; }
                // Within each sample, two peers with an equal Identity would be indistinguishable,
                // so the row is refused.
                bool duplicateIdentity = peers.GroupBy(d => d.OwnerSample).Any(sample => sample.GroupBy(d => new CompoundIdentityMap.Identity(d)).Any(group => group.Count() > 1));
                if (duplicateIdentity) { row.Problem = "Ambiguous: duplicate acquisition identities exist within a sample."; continue; }
                RetentionTimeMatch owner = null;
                // TryGetValue resets owner to null on each miss. After the loop, owner is non-null
                // only when the loop broke on an already claimed peer.
                foreach (CompoundData data in peers) if (chromatogramOwners.TryGetValue(data, out owner)) break;
                if (owner != null)
                {
                    // Both rows are marked as ambiguous so HasAmbiguities blocks Calculate. The
                    // earlier row keeps its Targets, and this row gets none.
                    row.Problem = "Ambiguous: another Excel row already targets the same chromatogram (row " + owner.Entry.SourceRow.ToString() + ").";
                    owner.Problem = "Ambiguous: multiple Excel rows target the same chromatogram.";
                    continue;
                }
                row.Targets.AddRange(peers);
                // Dictionary.Add would throw on a repeat, but the owner check above already
                // returned for any claimed peer.
                foreach (CompoundData data in peers) chromatogramOwners.Add(data, row);
            }
            return plan;
        }

        /// <summary>
        /// Runs Pick on each working copy of every matched chromatogram and tallies the outcomes.
        /// It throws before doing any work if the plan is ambiguous, empty or misaligned with
        /// workingTargets.
        /// </summary>
        internal static RetentionTimeQuantitationResult Calculate(RetentionTimeQuantitationPlan plan, IList<CompoundData> workingTargets, string threshold,
            IProgress<string> progress, CancellationToken token)
        {
            if (plan.HasAmbiguities) throw new InvalidOperationException("RT matching is ambiguous. Preview the worksheet and resolve the ambiguous rows first.");
            List<CompoundData> sources = plan.Targets;
            if (sources.Count == 0) throw new InvalidOperationException("No RT rows match the loaded target chromatograms.");
            // Pairing is positional. For example, sources[2] maps to workingTargets[2], so both
            // lists must come from the same Targets order.
            if (workingTargets == null || workingTargets.Count != sources.Count) throw new InvalidOperationException("The isolated RT targets do not match the plan.");
            // The threshold is parsed with the invariant culture and must be finite and
            // nonnegative. The original string is also passed on unchanged to the area methods.
            if (!double.TryParse(threshold, NumberStyles.Float, CultureInfo.InvariantCulture, out double minimumIntensity) || !Finite(minimumIntensity) || minimumIntensity < 0d)
                throw new InvalidOperationException("Check the intensity threshold.");
            var lookup = new Dictionary<CompoundData, CompoundData>();
            for (int i = 0; i < sources.Count; i++) lookup.Add(sources[i], workingTargets[i]);
            var result = new RetentionTimeQuantitationResult();
            int processed = 0;
            // The scope wraps every pick and is disposed even when cancellation throws partway
            // through.
            using (PeakJudgementCalculationScope.Begin())
            {
                // Rows without targets are skipped. After the HasAmbiguities check, only unmatched
                // rows remain in that state.
                foreach (RetentionTimeMatch row in plan.Rows.Where(r => r.Targets.Count > 0))
                    foreach (CompoundData original in row.Targets)
                    {
                        token.ThrowIfCancellationRequested();
                        CompoundData target = lookup[original];
                        if (Pick(target, row, minimumIntensity, threshold, token)) result.Detected++;
                        else { result.NotDetected++; result.Missing.Add((target.OwnerSample?.Name) + " / " + target.Compound.Name + " / " + TransitionSettings.TransitionLabel(target)); }
                        processed++;
                        // Reports every 25th target and the final one. For example, 60 targets
                        // produce reports at 25, 50 and 60.
                        if (progress != null && (processed == sources.Count || processed % 25 == 0))
                            progress.Report("RT AutoPick " + processed.ToString() + "/" + sources.Count.ToString() + ": " + row.Entry.CompoundName);
                    }
            }
            // A final cancellation check runs after the scope is disposed, so a late cancel still
            // discards the result.
            token.ThrowIfCancellationRequested();
            return result;
        }

        /// <summary>
        /// Validates the raw trace, asks CalculateAll for the apex inside the alignment-shifted
        /// range, then integrates a window of the row's peak width centered on that apex. It
        /// returns true only when an area with a positive finite integral results.
        /// </summary>
        private static bool Pick(CompoundData data, RetentionTimeMatch row, double minimumIntensity, string threshold, CancellationToken token)
        {
            if (!Finite(data.Alignment)) throw new InvalidDataException("A chromatogram has an invalid time alignment.");
            SeriesPoint[] points = data.SeriesPoints;
            int pointsInRange = 0;
            if (points != null)
                for (int i = 0; i < points.Length; i++)
                {
                    // Cancellation is checked once every 1024 points to keep the loop cheap.
                    if ((i & 1023) == 0) token.ThrowIfCancellationRequested();
                    // X values must be nondecreasing, and every X and Y must be finite.
                    if (!Finite(points[i].X) || !Finite(points[i].Y) || (i > 0 && points[i].X < points[i - 1].X))
                        throw new InvalidDataException("A target chromatogram contains non-finite or unordered data points.");
                    // The point count uses the unshifted range on raw X values, while integration
                    // below uses bounds shifted by Alignment.
                    if (points[i].X >= row.From && points[i].X <= row.To) pointsInRange++;
                }
            string area = CompoundData.NormalizeAreaValueForUse(data.Area_value);
            // Shifts the search range by the chromatogram's alignment offset.
            double from = row.From + data.Alignment, to = row.To + data.Alignment;
            // Pick reads only slots 0 and 1. The array starts zeroed, so if CalculateAll is
            // skipped, slot 1 stays 0 and the chromatogram counts as not detected.
            var values = new double[11];
            // Fewer than two points in range skips the baseline, threshold test and apex search
            // entirely.
            if (pointsInRange >= 2)
            {
                double baseline = data.CalculateBaseline(from, to, area);
                if (data.PassesIntensityThreshold(from, to, minimumIntensity, baseline))
                    data.CalculateAll(from, to, CompoundData.GetAreaCalculationThreshold(area, baseline), values, area, baseline);
            }
            // Existing areas are cleared before the new window is added, so each pick replaces
            // earlier integration.
            data.ClearAreas(threshold, area);
            if (pointsInRange >= 2 && Finite(values[0]) && values[1] > 0 &&
                values[0] >= from && values[0] <= to)
            {
                // The window is clipped to the shifted range. For example, range 2.0–3.0, apex 2.9
                // and width 0.4 give a start of 2.7 and an end of 3.0.
                double start = Math.Max(from, values[0] - row.Width / 2d);
                double end = Math.Min(to, values[0] + row.Width / 2d);
                if (end > start) data.AddArea(start, end, threshold, area);
                // Success requires at least one non-null area whose integral is finite and
                // positive.
                if (data.Areas != null && data.Areas.Count > 0 && data.Areas.Any(a => a != null && a.Integral > 0 && Finite(a.Integral))) return true;
            }
            // The failure path leaves no areas, marks the peak as unselected and reevaluates
            // judgements.
            data.ClearAreas(threshold, area);
            data.SetUnselectedPeakJudgement();
            data.ReevaluatePeakJudgements();
            return false;
        }

        private static bool Same(string left, string right) { return string.Equals(left, right, StringComparison.OrdinalIgnoreCase); }

        private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
    }

    /// <summary>
    /// Captures the batch, the selected samples and compounds, and optionally the host's threshold
    /// and sample order at construction. IsCurrent reports whether any of them changed since.
    /// </summary>
    internal sealed class SupportInteractionState
    {
        private readonly MainWindow host;
        private readonly string threshold;
        private readonly Sample[] sampleOrder;
        /// <summary>
        /// Field initializers run during Capture, so these values reflect the state at that moment.
        /// </summary>
        private readonly AnalysisBatchSnapshot data = new AnalysisBatchSnapshot(DataManager.Instance.Samples, Enumerable.Empty<CompoundData>(), false, false);
        private readonly Sample[] selectedSamples = (UIManager.Instance.CurrentSelectedSamples ?? new List<Sample>()).ToArray();
        private readonly CompoundData[] selectedCompounds = (UIManager.Instance.CurrentSelectedCompounds ?? new List<CompoundData>()).ToArray();

        /// <summary>
        /// Without a host, the threshold and sample order are neither captured nor compared.
        /// </summary>
        internal static SupportInteractionState Capture(MainWindow host = null) { return new SupportInteractionState(host); }
        private SupportInteractionState(MainWindow host)
        {
            this.host = host;
            threshold = host?.ReadSupportThreshold();
            sampleOrder = host?.ReadSupportSampleOrder();
        }
        internal bool IsCurrent()
        {
            if (!data.IsCurrent(DataManager.Instance.Samples, true, false)) return false;
            // The threshold string is compared by value, and the sample order is compared element
            // by element in order.
            if (host != null && (threshold != host.ReadSupportThreshold() || !sampleOrder.SequenceEqual(host.ReadSupportSampleOrder()))) return false;
            // Selections are compared as ordered sequences, so reordering the same selection also
            // counts as a change.
            if (!selectedSamples.SequenceEqual(UIManager.Instance.CurrentSelectedSamples ?? new List<Sample>())) return false;
            return selectedCompounds.SequenceEqual(UIManager.Instance.CurrentSelectedCompounds ?? new List<CompoundData>());
        }
    }

    /// <summary>Reads and verifies a small XIC target table and detects later changes to the file.</summary>
    internal sealed class SupportXicSheetInput
    {
        /// <summary>
        /// The 16 MiB cap also keeps the int cast in ReadBytes in range.
        /// </summary>
        internal const int MaximumBytes = 16 * 1024 * 1024;
        private const int MaximumTargets = 100000;
        private const int MaximumLineCharacters = 1024 * 1024;
        private readonly string path;
        private readonly byte[] hash;
        internal int TargetCount { get; private set; }
        private SupportXicSheetInput(string path, byte[] hash, int targets) { this.path = path; this.hash = hash; TargetCount = targets; }

        /// <summary>
        /// Reads the file once, decodes it strictly as UTF-8 and falls back to code page 932 on
        /// invalid bytes. It then validates the headings and every row, and returns the path, a
        /// SHA-256 hash of the raw bytes and the row count.
        /// </summary>
        internal static SupportXicSheetInput Read(string path, CancellationToken token)
        {
            byte[] bytes = ReadBytes(path, token);
            string text;
            // The strict UTF-8 decoder throws DecoderFallbackException on invalid bytes instead of
            // substituting characters, which is what triggers the fallback.
            try { text = Decode(bytes, new UTF8Encoding(false, true)); }
            catch (DecoderFallbackException) { text = Decode(bytes, Encoding.GetEncoding(932, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback)); }
            using (var reader = new StringReader(text))
            {
                string headerLine = reader.ReadLine();
                if (string.IsNullOrWhiteSpace(headerLine)) throw new InvalidDataException("The first XIC CSV line must contain column headings.");
                List<string> headers = ParseLine(headerLine, 1);
                // Normalized headings are matched case-insensitively, and headings that normalize
                // to empty are ignored.
                var headerNames = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < headers.Count; i++)
                {
                    string normalized = XicSheetUtility.NormalizeHeader(headers[i]);
                    if (normalized.Length == 0) continue;
                    if (headerNames.ContainsKey(normalized)) throw new InvalidDataException("The XIC CSV contains a duplicate column heading: " + headers[i]);
                    headerNames.Add(normalized, i);
                }
                // Column returns -1 when no alias is present and throws when two aliases of the
                // same field both appear.
                int name = Column(headerNames, "targetname", "name", "compound");
                int mzColumn = Column(headerNames, "mz", "mass", "q1", "q1mz", "ms1mz", "ms1m/z", "precursormz", "precursor");
                int mzReferenceColumn = Column(headerNames, "mzref", "reference", "referencemz");
                int productColumn = Column(headerNames, "mz2", "q3", "q3mz", "ms2mz", "ms2m/z", "productmz", "product", "fragmentmz", "fragment");
                int formulaColumn = Column(headerNames, "molecularformula", "formula");
                int ionColumn = Column(headerNames, "precursorion", "adduct", "ion");
                int polarityColumn = Column(headerNames, "polarity", "ionpolarity");
                int ppmColumn = Column(headerNames, "ppm", "toleranceppm");
                int daColumn = Column(headerNames, "da", "toleranceda");
                int startColumn = Column(headerNames, "start", "starttime", "timefrom", "from");
                int endColumn = Column(headerNames, "end", "endtime", "timeto", "to");
                int retentionTimeColumn = Column(headerNames, "rt", "retentiontime");
                // A target name is required, plus Mz, MzRef, or both Formula and Precursor_ion.
                if (name < 0 || (mzColumn < 0 && mzReferenceColumn < 0 && (formulaColumn < 0 || ionColumn < 0)))
                    throw new InvalidDataException("The XIC CSV needs Target Name (or Name) and Mz columns. Formula with Precursor_ion may supply a missing Mz. Use Mz, rather than Mz1, as the precursor column heading.");
                // lineNumber counts physical lines, including the header and blank lines, so error
                // messages point at the real line in the file.
                int targets = 0; int lineNumber = 1; string line;
                var distinctRows = new HashSet<string>(StringComparer.Ordinal);
                while ((line = reader.ReadLine()) != null)
                {
                    token.ThrowIfCancellationRequested(); lineNumber++;
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    // Blank lines are not counted toward the 100,000 row limit.
                    if (++targets > MaximumTargets) throw new InvalidDataException("The XIC CSV supports at most 100,000 target rows.");
                    List<string> values = ParseLine(line, lineNumber);
                    // Fewer values than headings are allowed. Missing trailing values read as
                    // empty.
                    if (values.Count > headers.Count) throw Invalid(lineNumber, "there are more values than column headings; quote names containing commas");
                    string compound = Value(values, name);
                    if (compound.Length == 0 || compound.Length > 4096 || compound.Any(char.IsControl)) throw Invalid(lineNumber, "a compound name is missing or invalid");
                    // An absent column or blank cell yields NaN, not zero.
                    double mz = Number(values, mzColumn, lineNumber, "Mz");
                    double mzRef = Number(values, mzReferenceColumn, lineNumber, "MzRef");
                    double product = Number(values, productColumn, lineNumber, "Mz2");
                    string polarity = Value(values, polarityColumn);
                    // Formula and Precursor_ion get a chance to fill mz and polarity through the
                    // ref parameters.
                    XicSheetUtility.TryResolveMzAndPolarity(Value(values, formulaColumn), Value(values, ionColumn), ref mz, ref polarity);
                    // At least one of Mz or MzRef must end up positive.
                    if (!Positive(mz) && !Positive(mzRef)) throw Invalid(lineNumber, "Mz must be a positive number or resolvable from Formula and Precursor_ion");
                    if (!ValidPolarity(polarity)) throw Invalid(lineNumber, "Polarity must be +, -, positive or negative, or empty");
                    double ppm = Number(values, ppmColumn, lineNumber, "ppm"), da = Number(values, daColumn, lineNumber, "Da");
                    double start = Number(values, startColumn, lineNumber, "Start"), end = Number(values, endColumn, lineNumber, "End");
                    // RT is only validated. Its value is discarded and is not part of the
                    // duplicate key.
                    Number(values, retentionTimeColumn, lineNumber, "RT");
                    if (!double.IsNaN(start) && !double.IsNaN(end) && start > end) throw Invalid(lineNumber, "Start must be no greater than End");
                    // NaN formats as "NaN", so blank numeric fields compare equal. Compound names
                    // are compared case-sensitively, while polarity is lowercased, yet "+" and
                    // "positive" still form different keys.
                    string key = String.Join("|", compound, F(mz), F(mzRef), F(product), polarity.ToLowerInvariant(), F(ppm), F(da), F(start), F(end));
                    if (!distinctRows.Add(key)) throw Invalid(lineNumber, "this XIC target duplicates an earlier row");
                }
                token.ThrowIfCancellationRequested();
                if (targets == 0) throw new InvalidDataException("The XIC CSV contains no target rows.");
                // The hash covers the raw bytes, not the decoded text.
                using (var sha = System.Security.Cryptography.SHA256.Create()) return new SupportXicSheetInput(path, sha.ComputeHash(bytes), targets);
            }
        }

        /// <summary>
        /// Rereads the file and compares hashes. Any byte change, including a different encoding of
        /// the same text, throws.
        /// </summary>
        internal void VerifyUnchanged(CancellationToken token)
        {
            byte[] now = ReadBytes(path, token);
            using (var sha = System.Security.Cryptography.SHA256.Create()) if (!hash.SequenceEqual(sha.ComputeHash(now))) throw new InvalidDataException("The XIC CSV changed while it was being checked. No XIC configuration was changed; send the instruction again.");
            token.ThrowIfCancellationRequested();
        }

        private static byte[] ReadBytes(string path, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // Links are rejected before opening, so the file that is read is the named file
            // itself.
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Use the actual XIC CSV file rather than a file link.");
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Both an empty file and one over the cap are rejected before any allocation.
                if (stream.Length == 0 || stream.Length > MaximumBytes) throw new InvalidDataException("The XIC CSV must be nonempty and no larger than 16 MiB.");
                byte[] bytes = new byte[(int)stream.Length]; int offset = 0;
                // Reads in 32 KiB chunks with a cancellation check before each chunk. A zero-byte
                // read before the buffer is full means the file shrank during reading.
                while (offset < bytes.Length) { token.ThrowIfCancellationRequested(); int read = stream.Read(bytes, offset, Math.Min(32 * 1024, bytes.Length - offset)); if (read == 0) throw new IOException("The XIC CSV could not be read completely."); offset += read; }
                return bytes;
            }
        }

        /// <summary>
        /// With detectEncoding true, a byte order mark in the data can override the given encoding.
        /// </summary>
        private static string Decode(byte[] bytes, Encoding encoding) { using (var stream = new MemoryStream(bytes, false)) using (var reader = new StreamReader(stream, encoding, true)) return reader.ReadToEnd(); }

        /// <summary>
        /// Checks quoting before splitting, which is left to ParseCsvLine. A quote may open only at
        /// the start of a value, after optional whitespace, and a doubled quote inside is an
        /// escape. After the closing quote, only whitespace or a comma may follow. For example,
        /// "a""b" passes, while a"b and "a" x throw.
        /// </summary>
        private static List<string> ParseLine(string text, int line)
        {
            if (text.Length > MaximumLineCharacters) throw Invalid(line, "the CSV line is too long");
            bool inside = false; bool closed = false; bool startsValue = true;
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                if (inside)
                {
                    if (ch != '"') continue;
                    if (i + 1 < text.Length && text[i + 1] == '"') { i++; continue; }
                    inside = false; closed = true;
                }
                else if (ch == ',') { startsValue = true; closed = false; }
                else if (ch == '"') { if (!startsValue || closed) throw Invalid(line, "a CSV quote is misplaced"); inside = true; startsValue = false; }
                else if (!char.IsWhiteSpace(ch)) { if (closed) throw Invalid(line, "characters follow a closing CSV quote"); startsValue = false; }
            }
            // Quoted values cannot span lines because each physical line is parsed alone.
            if (inside) throw Invalid(line, "CSV quotes must close on the same line");
            return XicSheetUtility.ParseCsvLine(text);
        }

        /// <summary>
        /// The aliases are normalized and deduplicated first, so two spellings that normalize alike
        /// count as one alias.
        /// </summary>
        private static int Column(Dictionary<string, int> headings, params string[] names)
        {
            int found = -1;
            foreach (string name in names.Select(XicSheetUtility.NormalizeHeader).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                int column;
                if (!headings.TryGetValue(name, out column)) continue;
                if (found >= 0) throw new InvalidDataException("The XIC CSV has multiple columns for " + names[0] + ". Keep one such column.");
                found = column;
            }
            return found;
        }

        /// <summary>
        /// A negative or out-of-range column index returns an empty string, and the cell is
        /// trimmed.
        /// </summary>
        private static string Value(IList<string> values, int column) { return column < 0 || column >= values.Count ? "" : (values[column] ?? "").Trim(); }

        /// <summary>
        /// An empty cell returns NaN. Otherwise the cell must parse in the invariant culture as a
        /// finite value of zero or more.
        /// </summary>
        private static double Number(IList<string> values, int column, int line, string name)
        {
            string text = Value(values, column); if (text.Length == 0) return double.NaN;
            double value;
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) || double.IsNaN(value) || double.IsInfinity(value) || value < 0) throw Invalid(line, name + " must be a finite nonnegative number");
            return value;
        }

        private static bool Positive(double value) { return !double.IsNaN(value) && !double.IsInfinity(value) && value > 0; }
        /// <summary>
        /// The polarity check ignores case, and an empty polarity is accepted.
        /// </summary>
        private static bool ValidPolarity(string value) { return value.Length == 0 || new[] { "+", "-", "positive", "negative", "pos", "neg" }.Contains(value.ToLowerInvariant()); }
        /// <summary>
        /// The round-trip format makes the duplicate key distinguish values that differ only in
        /// their last bits.
        /// </summary>
        private static string F(double value) { return value.ToString("R", CultureInfo.InvariantCulture); }
        private static InvalidDataException Invalid(int line, string reason) { return new InvalidDataException("XIC CSV row " + line.ToString() + ": " + reason + "."); }
    }

    internal static class SupportFilePaths
    {
        /// <summary>
        /// The path must be absolute, its lowercased extension must appear in the list, and the
        /// file must exist. Callers must therefore pass lowercase extensions with the leading dot.
        /// </summary>
        internal static string Existing(string target, params string[] extensions)
        {
            string full = Path.GetFullPath(target ?? "");
            if (!Path.IsPathRooted(target ?? "") || !extensions.Contains(Path.GetExtension(full).ToLowerInvariant()) || !File.Exists(full))
                throw new FileNotFoundException("Specify the absolute path of an existing file in a supported format.");
            return full;
        }

        /// <summary>
        /// Without a requested path, builds a unique name in a folder under the user's documents.
        /// The name combines the prefix, a millisecond timestamp and six hex characters from a new
        /// Guid. The writer fills a temporary file in the destination folder, which is then moved
        /// into place.
        /// </summary>
        internal static string WriteNew(string requested, string extension, string prefix, Action<string> writer)
        {
            string destination;
            if (string.IsNullOrWhiteSpace(requested))
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "MCAT", "AI support results");
                Directory.CreateDirectory(folder);
                destination = Path.Combine(folder, prefix + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6) + extension);
            }
            else
            {
                // An explicit destination must be absolute, use the given extension ignoring case,
                // and sit in an existing folder.
                if (!Path.IsPathRooted(requested)) throw new InvalidOperationException("Specify an absolute destination path.");
                destination = Path.GetFullPath(requested);
                if (!String.Equals(Path.GetExtension(destination), extension, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("The destination must use the " + extension + " extension.");
                if (!Directory.Exists(Path.GetDirectoryName(destination))) throw new DirectoryNotFoundException("The destination folder does not exist.");
            }
            // Existing files are never overwritten. File.Move would also throw if a file appeared
            // at the destination before the move.
            if (File.Exists(destination)) throw new IOException("A file with this name already exists. Specify another name to avoid overwriting it.");
            // The temporary file sits in the destination folder, so the move is a rename within
            // one volume.
            string temporary = Path.Combine(Path.GetDirectoryName(destination), ".mcat-support-" + Guid.NewGuid().ToString("N") + extension);
            try
            {
                writer(temporary);
                // An empty or missing output counts as failure. The finally block then deletes
                // whatever the writer left behind.
                if (!File.Exists(temporary) || new FileInfo(temporary).Length == 0) throw new IOException("The saved file is empty.");
                File.Move(temporary, destination);
                return destination;
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
    }
}
