/*
 * Keeps one shared list of loaded samples and checks whether added samples match a reference
 * sample's acquisition method. DataManager is created on first access to Instance, and its methods
 * change that single list in place. BuildWarning calls FindDifference for each added sample
 * against the reference and joins the differences it finds into one message. FindDifference
 * compares compound count first and then goes row by row, using SameMethodValue for the Q1/Q2/Q3
 * text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;


namespace ComponentAnalysisEditor
{
    internal class DataManager
    {
        private static DataManager instance;
        public static DataManager Instance
        {
            get
            {
                // Created on the first read of Instance, and later reads return that same object,
                // so every caller works on one Samples list.
                if (instance == null)
                {
                    instance = new DataManager();
                }
                return instance;
            }
        }

        /// <summary>
        /// The setter is private, so callers can change the list's contents but cannot replace the
        /// list itself.
        /// </summary>
        public List<Sample> Samples { get; private set; }

        private DataManager()
        {
            Samples = new List<Sample>();
        }

        public void AddSample(Sample sample)
        {
            Samples.Add(sample);
        }

        public void RemoveSample(Sample sample)
        {
            Samples.Remove(sample);
        }

        public void RemoveSample(int index)
        {
            // List.RemoveAt throws on an index outside the list, while the Sample overload above
            // simply returns when the item is absent.
            Samples.RemoveAt(index);
        }

        public void RemoveAllSamples()
        {
            Samples.Clear();
        }
    }

    internal static class SampleMethodCompatibility
    {
        /// <summary>
        /// Creates the one combined-session warning.  Loading is shared, but templates and
        /// reference/RT windows are only comparable when their compound/transition columns match.
        /// A null result intentionally causes no UI action at all.
        /// </summary>
        internal static string BuildWarning(Sample reference, IEnumerable<Sample> addedSamples)
        {
            if (reference == null) { return null; }
            List<string> differences = new List<string>();
            // A null addedSamples is treated as empty, and a reference that also appears among the
            // added samples is skipped rather than compared with itself.
            foreach (Sample sample in addedSamples ?? Enumerable.Empty<Sample>())
            {
                if (sample == null || ReferenceEquals(sample, reference)) { continue; }
                string difference = FindDifference(reference, sample);
                if (difference != null) { differences.Add(sample.Name + ": " + difference); }
            }
            // No differences means a null result, so callers can treat null as "nothing to show".
            if (differences.Count == 0) { return null; }
            // Only the first ten differences are listed; with 12 differing samples the message
            // lists ten and ends with "... and 2 more samples."
            return "Samples with different acquisition methods were loaded. Loading was not stopped." +
                   Environment.NewLine + Environment.NewLine +
                   "Reference: " + reference.Name + " (" + (reference.Data?.Count ?? 0).ToString(CultureInfo.InvariantCulture) + " compounds)" + Environment.NewLine +
                   string.Join(Environment.NewLine, differences.Take(10).Select(text => "- " + text)) +
                   (differences.Count > 10 ? Environment.NewLine + "... and " + (differences.Count - 10) + " more samples." : "") +
                   Environment.NewLine + Environment.NewLine +
                   "Verify compound correspondence before combined analysis.";
        }

        internal static string FindDifference(Sample reference, Sample sample)
        {
            // Null Data counts as zero rows, and a count mismatch is reported before any row is
            // read, so the loop below only runs on equal lengths.
            int referenceCount = reference.Data?.Count ?? 0;
            int sampleCount = sample.Data?.Count ?? 0;
            if (referenceCount != sampleCount)
                return "compound count " + sampleCount + " differs from " + referenceCount + ".";

            for (int index = 0; index < referenceCount; index++)
            {
                CompoundData a = reference.Data[index], b = sample.Data[index];
                // MCAT dataset rows may lack a Compound model object; never assume otherwise.
                if (a == null || b == null)
                {
                    // Two null rows count as matching; only a row that is null on one side is
                    // reported.
                    if (!ReferenceEquals(a, b)) { return "missing compound at row " + (index + 1) + "."; }
                }
                else
                {
                    // Names are compared after trimming, ordinal and case-sensitive; a null
                    // Compound on both sides matches as a null Id and an empty name.
                    if (a.Compound?.Id != b.Compound?.Id || !string.Equals((a.Compound?.Name ?? "").Trim(), (b.Compound?.Name ?? "").Trim(), StringComparison.Ordinal))
                        return "compound identity/order differs at row " + (index + 1) + ".";
                    if (!SameMethodValue(a.Q1, b.Q1) || !SameMethodValue(a.Q2, b.Q2) || !SameMethodValue(a.Q3, b.Q3))
                        return "Q1/Q2/Q3 settings differ at row " + (index + 1) + ".";
                }
            }
            return null;
        }

        // Numeric Q1/Q3 values may be written as "266" in one template and "266.000"
        // in another. Compare parsed doubles before falling back to exact strings,
        // so equivalent methods do not raise a false strict-comparison alert.
        private static bool SameMethodValue(string left, string right)
        {
            // Example: "266" and "266.000" differ as strings but parse to the same double, so they
            // match; "abc" and "abd" fail to parse and so do not match.
            left = (left ?? "").Trim(); right = (right ?? "").Trim();
            if (string.Equals(left, right, StringComparison.Ordinal)) { return true; }
            double a, b;
            return double.TryParse(left, NumberStyles.Float, CultureInfo.InvariantCulture, out a) &&
                   double.TryParse(right, NumberStyles.Float, CultureInfo.InvariantCulture, out b) && a == b;
        }
    }
}
