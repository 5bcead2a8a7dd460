/*
 * Holds the shared static tables and nested helper types for Window2: a static window list,
 * seventeen text metadata key names, a reflected list of AppConfig settings, and plain holders for
 * training results, metadata updates, ranges, demonstration picks and edit-sheet positions. The
 * one with real logic is SheetAnalysisChanges. Its constructor must run before an edit, and it
 * records each sample, its compound list, a copy of every CompoundData, the current settings
 * values, the culture name and the peak judgement settings object. GetChanges, called after the
 * edit, returns null if any of that context moved, or else the set of CompoundData whose state
 * differs from its copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace ComponentAnalysisEditor
{
    /// <summary>
    /// Window2.xaml の相互作用ロジック
    /// </summary>
    public partial class Window2 : Window
    {
        /// <summary>
        /// Static, so one list is shared by every Window2 instance; readonly fixes only the list
        /// reference, not its contents.
        /// </summary>
        private static readonly List<Window2> ActiveWindows = new List<Window2>();
        private static readonly string[] OnnxTextMetadataKeys =
        {
            "Comment", "Comment2", "Status", "Q1", "Q2", "Q3",
            "Chromato_color", "ISTD", "Area_value", "Intensity_threshold", "Calib", "IsChecked",
            "Range_Start_End", "RT_Reference_Alignment", "RT_Reference_Shift", "Start", "End"
        };
        /// <summary>
        /// Built once when the type initializes: public static readable AppConfig properties whose
        /// names start with "config_" (ordinal, so case-sensitive) and whose type is a value type
        /// or string, sorted by name. The fixed order lets SheetAnalysisChanges store values by
        /// index and later re-read the same property at the same index; an int like
        /// config_AiTrainEpochs qualifies, a property typed as a class other than string does not.
        /// </summary>
        private static readonly PropertyInfo[] EditConfiguration =
            typeof(AppConfig).GetProperties(BindingFlags.Public | BindingFlags.Static)
                .Where(property => property.CanRead
                    && property.Name.StartsWith("config_", StringComparison.Ordinal)
                    && (property.PropertyType.IsValueType || property.PropertyType == typeof(string)))
                .OrderBy(property => property.Name)
                .ToArray();

        private sealed class AiTrainingProcessResult
        {
            public AiTrainingProcessResult(int exitCode, string detail, string logPath, int savedCount, int rejectedCount, int skippedCount)
            {
                ExitCode = exitCode;
                // Null detail or log path becomes an empty string, so readers never need a null
                // check.
                Detail = detail ?? "";
                LogPath = logPath ?? "";
                SavedCount = savedCount;
                RejectedCount = rejectedCount;
                SkippedCount = skippedCount;
            }

            public int ExitCode { get; private set; }
            public string Detail { get; private set; }
            public string LogPath { get; private set; }
            public int SavedCount { get; private set; }
            public int RejectedCount { get; private set; }
            public int SkippedCount { get; private set; }
        }

        private sealed class OnnxMetadataUpdate
        {
            public OnnxMetadataUpdate(string path, string compoundName, bool createIfMissing, Dictionary<string, string> textMetadata)
            {
                Path = path ?? "";
                CompoundName = compoundName ?? "";
                CreateIfMissing = createIfMissing;
                // A null dictionary is replaced with a new empty one; a non-null one is kept by
                // reference, so later changes by the caller show through.
                TextMetadata = textMetadata ?? new Dictionary<string, string>();
            }

            public string Path { get; private set; }
            public string CompoundName { get; private set; }
            public bool CreateIfMissing { get; private set; }
            public Dictionary<string, string> TextMetadata { get; private set; }
        }

        private class AiPredictionRange
        {
            public double TimeFrom { get; set; }
            public double TimeTo { get; set; }
        }

        private class ScoredIndexRange
        {
            public int Start { get; set; }
            public int End { get; set; }
            /// <summary>
            /// Nothing here enforces Start &lt;= End or any range for Score.
            /// </summary>
            public double Score { get; set; }
        }

        /// <summary>
        /// Field initializers run when an instance is constructed, so each instance freezes the
        /// AppConfig values of that moment; later settings edits do not alter it.
        /// </summary>
        private sealed class CapturedSupportTrainingSettings
        {
            internal readonly string Device = AppConfig.GetAiTrainDevice();
            internal readonly int Epochs = AppConfig.config_AiTrainEpochs;
            internal readonly int BatchSize = AppConfig.config_AiTrainBatchSize;
            internal readonly string BatchMode = AppConfig.GetAiTrainBatchMode();
            internal readonly int TargetLength = AppConfig.config_AiTargetLength;
            internal readonly double LearningRate = AppConfig.config_AiLearningRate;
            internal readonly int StepSize = AppConfig.config_AiStepSize;
            internal readonly double Gamma = AppConfig.config_AiGamma;
            internal readonly double MaxFinalLoss = AppConfig.config_AiMaxFinalLoss;
            /// <summary>
            /// The config value is an int where any nonzero value means true, e.g. 2 gives true and
            /// 0 gives false.
            /// </summary>
            internal readonly bool RejectByLoss = AppConfig.config_AiRejectByLoss != 0;
            internal readonly double ValidationRatio = AppConfig.config_AiValidationRatio;
            internal readonly int AugmentationCopies = AppConfig.config_AiAugmentationCopies;
            internal readonly double RtShiftPercent = AppConfig.config_AiRtShiftPercent;
            internal readonly double MinConfidence = AppConfig.config_AiMinConfidence;
            internal readonly double MinSnr = AppConfig.config_AiMinSnr;
            internal readonly bool UseStepLr = AppConfig.config_AiUseStepLr != 0;
            internal readonly bool UseTrainedPeakWidth = AppConfig.config_AiUseTrainedPeakWidth != 0;
            // Read only by RunSupportTrainingAsync (the older trainer interface, no caller).
            internal int EpochInput { get { return Epochs; } }
            internal int BatchInput { get { return BatchSize; } }
            internal string BackendMode { get { return Device; } }
            /// <summary>
            /// These fields have no initializer, so they stay null, 0, 0.0 or false until assigned.
            /// </summary>
            internal string ModeInput, DataSplitMode, ValidationSetName;
            internal int Dimension, Layers, Heads, FeedForward, Seed, EarlyStoppingPatience;
            internal double Dropout;
            internal bool DisableEpochSnapshots, UseEarlyStopping;
        }

        private sealed class DemonstrationRangeOptions
        {
            internal double From;
            internal double To;
            internal double Width;
            internal double RtCorrectionOffset;
            internal bool ExistingRange;
            internal DemonstrationCompoundRule Rule;
            internal double TargetMz;
            internal DemonstrationTransitionKey TransitionKey;
        }

        private sealed class DemonstrationTransitionKey
        {
            internal string DeclaredQ1;
            internal string DeclaredQ3;
        }

        private sealed class DemonstrationRtProgress : IProgress<string>
        {
            internal readonly List<string> Messages = new List<string>();
            /// <summary>
            /// Each reported message is appended synchronously, in call order, instead of being
            /// shown.
            /// </summary>
            public void Report(string value)
            {
                Messages.Add(value);
            }
        }

        internal sealed class DemonstrationPickResult
        {
            public int Updated { get; set; }
            public string Method { get; set; }
        }

        private sealed class DemonstrationApexCandidate
        {
            internal object SampleKey;
            internal double Time;
            internal double Quality;
        }

        private sealed class EditModelCell
        {
            internal object Value;
            internal bool Formula;
            internal bool Literal;
            internal string Judgment;
            internal SpreadsheetGear.Color? Color;

            /// <summary>
            /// Value is compared with object.Equals, so a boxed int 1 and a boxed double 1.0 count
            /// as different; Judgment and Color are ignored, and a null other gives false.
            /// </summary>
            internal bool SameValue(EditModelCell other)
            {
                return other != null
                    && Equals(Value, other.Value)
                    && Formula == other.Formula
                    && Literal == other.Literal;
            }
        }

        private sealed class EditSamplePosition
        {
            internal Sample Sample;
            internal string Name;
            internal List<CompoundData> Data;
            internal int Count;
            internal EditRowPosition[] Rows;
        }

        private sealed class EditRowPosition
        {
            internal CompoundData Data;
            internal int SampleIndex;
            internal int RowIndex;
        }

        /// <summary>
        /// Snapshots samples at construction and later reports which CompoundData changed, or null
        /// when the snapshot no longer matches its context.
        /// </summary>
        private sealed class SheetAnalysisChanges
        {
            /// <summary>
            /// Each comparer is compiled once per type at type initialization and reused by every
            /// instance.
            /// </summary>
            private static readonly Func<CompoundData, CompoundData, bool> SameScalars = ScalarComparer<CompoundData>();
            private static readonly Func<AreaData, AreaData, bool> SameAreaScalars = ScalarComparer<AreaData>();
            private readonly Source[] sources;
            private readonly object[] configuration;
            private readonly string culture;
            private readonly PeakJudgementEvaluator flow;

            internal SheetAnalysisChanges(List<Sample> samples)
            {
                // A null sample list is treated as empty; a null sample is kept with null fields
                // and empty arrays. Members copies the list contents so later additions, removals
                // or reordering can be detected, and Before holds what CopyForAnalysis(false)
                // returned for each entry.
                sources = (samples ?? new List<Sample>()).Select(sample => new Source
                {
                    Sample = sample,
                    Name = sample?.Name,
                    Group = sample?.GroupName,
                    Concentration = sample?.CalibrationConcentrationText,
                    List = sample?.Data,
                    Members = sample?.Data?.ToArray() ?? Array.Empty<CompoundData>(),
                    Before = sample?.Data?.Select(data => data?.CopyForAnalysis(false)).ToArray() ?? Array.Empty<CompoundData>()
                }).ToArray();
                // Values are stored in EditConfiguration order so GetChanges can compare them
                // index by index.
                configuration = EditConfiguration.Select(property => property.GetValue(null)).ToArray();
                culture = System.Globalization.CultureInfo.CurrentCulture.Name;
                // Only the reference is kept; GetChanges compares it by identity, so a replaced
                // settings object invalidates the snapshot even if its content is equal.
                flow = PeakJudgementSettings.Current;
            }

            internal IReadOnlyCollection<CompoundData> GetChanges(List<Sample> samples)
            {
                // Null means the snapshot cannot be compared and is distinct from an empty set;
                // e.g. three captured samples against four current ones gives null.
                if (sources.Length != (samples?.Count ?? 0)
                    || culture != System.Globalization.CultureInfo.CurrentCulture.Name
                    || !ReferenceEquals(flow, PeakJudgementSettings.Current))
                    return null;
                // Boxed values are compared with Equals, so two boxed doubles 0.5 and 0.5 match
                // although the boxes differ.
                for (int a = 0; a < configuration.Length; a++)
                    if (!Equals(configuration[a], EditConfiguration[a].GetValue(null))) return null;
                var changed = new HashSet<CompoundData>();
                for (int s = 0; s < sources.Length; s++) {
                    var source = sources[s];
                    var sample = samples[s];
                    // A replaced, renamed or regrouped sample, changed concentration text, a
                    // swapped list, or any change in list membership or order returns null rather
                    // than a partial result.
                    if (!ReferenceEquals(source.Sample, sample)
                        || source.Name != sample?.Name
                        || source.Group != sample?.GroupName
                        || source.Concentration != sample?.CalibrationConcentrationText
                        || !ReferenceEquals(source.List, sample?.Data)
                        || !source.Members.SequenceEqual(sample?.Data ?? new List<CompoundData>())) return null;
                    // Null members are skipped; the HashSet keeps each changed item once even if
                    // it appears in several samples.
                    for (int m = 0; m < source.Members.Length; m++)
                        if (source.Members[m] != null && !SameState(source.Members[m], source.Before[m])) changed.Add(source.Members[m]);
                }
                return changed;
            }

            /// <summary>
            /// Compound and the comment list presence must match, comments must match element by
            /// element, and areas must match in nullness, count and each area's scalar properties.
            /// </summary>
            private static bool SameState(CompoundData current, CompoundData before)
            {
                if (!ReferenceEquals(current.Compound, before.Compound)
                    || current.PeakJudgementTouched != before.PeakJudgementTouched
                    || !SameScalars(current, before)
                    || current.AdditionalComments is null != (before.AdditionalComments is null)
                    || current.AdditionalComments != null && !current.AdditionalComments.SequenceEqual(before.AdditionalComments)
                    || current.Areas is null != (before.Areas is null)) return false;
                if (current.Areas is null) return true;
                if (current.Areas.Count != before.Areas.Count) return false;
                for (int a = 0; a < current.Areas.Count; a++) {
                    var area = current.Areas[a];
                    var old = before.Areas[a];
                    // A null area at a position only matches a null area at the same position.
                    if (area is null || old is null) { if (!ReferenceEquals(area, old)) return false; }
                    else if (!SameAreaScalars(area, old)) return false;
                }
                return true;
            }

            /// <summary>
            /// Builds true &amp;&amp; (left.P1 == right.P1) &amp;&amp; ... over public properties
            /// that can be read and written and are value types or strings, then compiles it.
            /// Doubles are compared through DoubleToInt64Bits, so NaN matches NaN while 0.0 and
            /// -0.0 differ; strings use == and compare by value.
            /// </summary>
            private static Func<T, T, bool> ScalarComparer<T>()
            {
                var left = System.Linq.Expressions.Expression.Parameter(typeof(T), "left");
                var right = System.Linq.Expressions.Expression.Parameter(typeof(T), "right");
                System.Linq.Expressions.Expression equal = System.Linq.Expressions.Expression.Constant(true);
                foreach (var property in typeof(T).GetProperties().Where(property => property.CanRead && property.CanWrite && (property.PropertyType.IsValueType || property.PropertyType == typeof(string)))) {
                    System.Linq.Expressions.Expression a = System.Linq.Expressions.Expression.Property(left, property);
                    System.Linq.Expressions.Expression b = System.Linq.Expressions.Expression.Property(right, property);
                    if (property.PropertyType == typeof(double)) {
                        var convert = typeof(BitConverter).GetMethod(nameof(BitConverter.DoubleToInt64Bits));
                        a = System.Linq.Expressions.Expression.Call(convert, a);
                        b = System.Linq.Expressions.Expression.Call(convert, b);
                    }
                    equal = System.Linq.Expressions.Expression.AndAlso(equal, System.Linq.Expressions.Expression.Equal(a, b));
                }
                return System.Linq.Expressions.Expression.Lambda<Func<T, T, bool>>(equal, left, right).Compile();
            }

            /// <summary>
            /// One sample's snapshot: identity, descriptive fields, the list reference, its members
            /// and their copies, aligned by index.
            /// </summary>
            private sealed class Source
            {
                internal Sample Sample;
                internal string Name;
                internal string Group;
                internal string Concentration;
                internal List<CompoundData> List;
                internal CompoundData[] Members;
                internal CompoundData[] Before;
            }
        }

        private sealed class InteractivePickResult
        {
            internal int Updated;
            internal IReadOnlyCollection<CompoundData> Changes;
        }

        internal sealed class AutoPickSheetInput
        {
            internal int Row;
            internal int Column;
            internal string Range;
            internal string AlignmentText;
            internal string Comment;
            internal string Comment2;
            internal string Istd;
            internal string Calibration;
            internal double Alignment;
        }
    }
}
