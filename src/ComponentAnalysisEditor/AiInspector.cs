/*
 * Data holders for an AI inspection view. AiInspectorCompoundItem pairs a CompoundData with a
 * display name. AiInspectionResult collects the inspection output for one sample and compound: the
 * model's settings and validation metrics, four point series, the current and candidate time
 * ranges, and free key/value metadata. Its lists are created empty by the constructor and have
 * private setters, so callers fill them with Add. Each candidate range carries its own scores and
 * pass flags, and derives display text from them.
 */
using System.Collections.Generic;
using System.Globalization;

namespace ComponentAnalysisEditor
{
    /// <summary>
    /// The name is read once, in the constructor, so a later change to the compound's Name does not
    /// show up here.
    /// </summary>
    internal sealed class AiInspectorCompoundItem
    {
        public AiInspectorCompoundItem(CompoundData data)
        {
            Data = data;
            // A null data object or a null Compound gives an empty name instead of null.
            Name = data == null || data.Compound == null ? "" : data.Compound.Name;
        }

        public CompoundData Data { get; private set; }
        public string Name { get; private set; }
    }

    internal sealed class AiInspectionResult
    {
        public string SampleName { get; set; }
        public string CompoundName { get; set; }

        public bool HasModel { get; set; }
        public string ModelPath { get; set; }
        public string ModelStatus { get; set; }
        public string ModelVersion { get; set; }
        public string InputNormalization { get; set; }
        public string SelectionMode { get; set; }
        /// <summary>
        /// These are plain settable values; nothing in the class checks their ranges or keeps them
        /// consistent with the point lists.
        /// </summary>
        public int TargetLength { get; set; }
        public int DesiredPeakCount { get; set; }
        public int PeakWidthPoints { get; set; }
        public double PeakWidthMinutes { get; set; }
        public double MinimumConfidence { get; set; }
        public double MinimumSnr { get; set; }

        public double FinalLoss { get; set; }
        public double ValidationDice { get; set; }
        public double ValidationIou { get; set; }
        public double ValidationPrecision { get; set; }
        public double ValidationRecall { get; set; }
        public double ValidationPositiveHitRate { get; set; }
        public double ValidationNegativeCleanRate { get; set; }
        public int TrainRecords { get; set; }
        public int PositiveRecords { get; set; }
        public int NegativeRecords { get; set; }
        public int ValidationRecords { get; set; }

        /// <summary>
        /// The constructor creates all seven lists and the setters are private, so the lists are
        /// never null and are filled in place.
        /// </summary>
        public List<AiInspectionPoint> RawPoints { get; private set; }
        public List<AiInspectionPoint> ProcessedPoints { get; private set; }
        public List<AiInspectionPoint> NormalizedPoints { get; private set; }
        public List<AiInspectionPoint> ProbabilityPoints { get; private set; }
        public List<AiInspectionRangeMarker> CurrentRanges { get; private set; }
        public List<AiInspectionRangeResult> CandidateRanges { get; private set; }
        public List<AiInspectionMetadataRow> Metadata { get; private set; }

        public AiInspectionResult()
        {
            RawPoints = new List<AiInspectionPoint>();
            ProcessedPoints = new List<AiInspectionPoint>();
            NormalizedPoints = new List<AiInspectionPoint>();
            ProbabilityPoints = new List<AiInspectionPoint>();
            CurrentRanges = new List<AiInspectionRangeMarker>();
            CandidateRanges = new List<AiInspectionRangeResult>();
            Metadata = new List<AiInspectionMetadataRow>();
        }
    }

    /// <summary>
    /// An immutable (X, Y) pair, used for every series in the result.
    /// </summary>
    internal sealed class AiInspectionPoint
    {
        public AiInspectionPoint(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; private set; }
        public double Y { get; private set; }
    }

    internal sealed class AiInspectionRangeMarker
    {
        public double TimeFrom { get; set; }
        public double TimeTo { get; set; }
    }

    internal sealed class AiInspectionRangeResult
    {
        public double TimeFrom { get; set; }
        public double TimeTo { get; set; }
        public double MaximumProbability { get; set; }
        public double MeanProbability { get; set; }
        public double SignalToNoise { get; set; }
        public double PeakHeight { get; set; }
        public double Baseline { get; set; }
        public double Noise { get; set; }
        public bool IntensityPassed { get; set; }
        public bool SnrPassed { get; set; }
        public bool Accepted { get; set; }
        public string Reason { get; set; }

        /// <summary>
        /// Computed from Accepted on each read, so it can never disagree with that flag.
        /// </summary>
        public string Status
        {
            get { return Accepted ? "Accepted" : "Rejected"; }
        }

        /// <summary>
        /// Positive infinity gives "Inf", NaN gives "N/A", and any other value gives two decimals,
        /// e.g. 3.14159 → "3.14". Negative infinity is not special-cased and goes to the numeric
        /// formatter.
        /// </summary>
        public string SignalToNoiseDisplay
        {
            get
            {
                if (double.IsPositiveInfinity(SignalToNoise))
                {
                    return "Inf";
                }

                if (double.IsNaN(SignalToNoise))
                {
                    return "N/A";
                }

                // The invariant culture keeps the decimal separator a dot whatever the user's
                // locale is.
                return SignalToNoise.ToString("F2", CultureInfo.InvariantCulture);
            }
        }
    }

    internal sealed class AiInspectionMetadataRow
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
