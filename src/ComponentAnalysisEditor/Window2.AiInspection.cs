/*
 * Builds the AI peak inspection view for one compound's chromatogram, and holds the helpers that
 * read ONNX model metadata and move peak ranges between sheet data and text.
 * BuildAiInspectionResult first fills a base result with raw, processed and normalized points and
 * the current sheet ranges. It then picks a unet1d_*.onnx model whose name matches the compound
 * and runs it on the resampled signal. The model output becomes a probability curve, candidate
 * segments are chosen from it, and each candidate is scored for intensity and S/N. Any stage that
 * cannot proceed returns the partial result with a status message instead of candidates.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using Arction.Wpf.Charting;
using Arction.Wpf.Charting.SeriesXY;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.ML.OnnxRuntime.Tensors;
using Microsoft.ML.OnnxRuntime;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using wf = System.Windows.Forms;
namespace ComponentAnalysisEditor
{
    public partial class Window2 : Window
    {
        /// <summary>
        /// Finds the highest-probability point (the first one on ties) and returns the fixed-width
        /// window that contains it and has the best score. Only start positions that keep that peak
        /// inside the window are tried. For example, with length 10, width 4 and peak at index 2,
        /// starts 0 to 2 are scored. Returns false only for an empty prob array. signal must be at
        /// least as long as prob, because it is indexed with the same positions.
        /// </summary>
        private static bool FindBestFixedWindow(float[] prob, float[] signal, int width, out int start, out int end)
        {
            start = 0;
            end = 0;
            if (prob.Length == 0)
            {
                return false;
            }
            // Clamps the width into [1, prob.Length]. A width of zero or less becomes 1, and a
            // width longer than the array covers the whole array.
            int safeWidth = Math.Max(1, Math.Min(width, prob.Length));
            int bestPoint = 0;
            float best = prob[0];
            for (int i = 1; i < prob.Length; i++)
            {
                if (prob[i] > best)
                {
                    best = prob[i];
                    bestPoint = i;
                }
            }

            int minStart = Math.Max(0, bestPoint - safeWidth + 1);
            int maxStart = Math.Min(bestPoint, prob.Length - safeWidth);
            if (minStart > maxStart)
            {
                minStart = 0;
                maxStart = prob.Length - safeWidth;
            }

            int bestStart = minStart;
            double bestScore = double.NegativeInfinity;
            for (int s = minStart; s <= maxStart; s++)
            {
                double score = 0.0;
                for (int i = s; i < s + safeWidth; i++)
                {
                    // A point with positive signal adds its probability. Any other point adds
                    // probability minus one, which is a penalty for probabilities up to 1. For
                    // example, 0.8 over a zero signal adds -0.2, so the window drifts toward real
                    // signal.
                    score += signal[i] > 0f ? prob[i] : (prob[i] - 1f);
                }
                // The strict comparison keeps the earliest start when two windows score the same.
                if (score > bestScore)
                {
                    bestScore = score;
                    bestStart = s;
                }
            }

            start = bestStart;
            // End is inclusive, so the window covers exactly safeWidth points.
            end = bestStart + safeWidth - 1;
            return true;
        }

        /// <summary>
        /// Resolves the model input length in order of preference. It uses target_len metadata when
        /// positive, then the third dimension of the [batch, channel, length] input when positive,
        /// and finally 2048. A dynamic or unknown dimension is not positive, so it falls through to
        /// the default.
        /// </summary>
        private static int GetOnnxTargetLength(InferenceSession session, string inputName)
        {
            int targetLen = GetOnnxMetadataInt(session, "target_len", 0);
            if (targetLen > 0)
            {
                return targetLen;
            }

            int[] inputDims = session.InputMetadata[inputName].Dimensions;
            if (inputDims != null && inputDims.Length >= 3 && inputDims[2] > 0)
            {
                return inputDims[2];
            }

            return 2048;
        }

        /// <summary>
        /// Returns the default when the key is missing, when the value is not an invariant-culture
        /// integer (for example "2048.0"), or when reading metadata throws.
        /// </summary>
        private static int GetOnnxMetadataInt(InferenceSession session, string key, int defaultValue)
        {
            try
            {
                string value;
                int parsed;
                if (session.ModelMetadata != null &&
                    session.ModelMetadata.CustomMetadataMap != null &&
                    session.ModelMetadata.CustomMetadataMap.TryGetValue(key, out value) &&
                    int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed))
                {
                    return parsed;
                }
            }
            catch
            {
            }
            return defaultValue;
        }

        /// <summary>
        /// A key that is present but holds null also yields the default, just like a missing key or
        /// an exception.
        /// </summary>
        private static string GetOnnxMetadataString(InferenceSession session, string key, string defaultValue)
        {
            try
            {
                string value;
                if (session.ModelMetadata != null &&
                    session.ModelMetadata.CustomMetadataMap != null &&
                    session.ModelMetadata.CustomMetadataMap.TryGetValue(key, out value))
                {
                    return value ?? defaultValue;
                }
            }
            catch
            {
            }
            return defaultValue;
        }

        /// <summary>
        /// Parses with the invariant culture, so "0.5" is read but "0,5" falls back to the default.
        /// </summary>
        private static double GetOnnxMetadataDouble(InferenceSession session, string key, double defaultValue)
        {
            string value = GetOnnxMetadataString(session, key, null);
            double parsed;
            return value != null && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed)
                ? parsed
                : defaultValue;
        }

        /// <summary>
        /// Fewer than 10 series points is the only input rejected with an exception here. Once a
        /// model file is found, failures are caught and reported through ModelStatus with the base
        /// panes kept.
        /// </summary>
        internal static AiInspectionResult BuildAiInspectionResult(string sampleName, CompoundData data)
        {
            if (data == null ||
                data.Compound == null ||
                data.SeriesPoints == null ||
                data.SeriesPoints.Length < 10)
            {
                throw new InvalidOperationException("The selected chromatogram does not contain enough data points.");
            }

            // Configuration is loaded before any AppConfig value below is read, including the base
            // result's confidence and S/N defaults.
            AppConfig.Load();

            string compoundName = data.Compound.Name ?? "";

            // Build the visual source data first so we can always show raw, normalized and candidate marker panes.
            AiInspectionResult result = CreateBaseAiInspectionResult(sampleName, compoundName, data);

            string onnxDirectory = AppConfig.GetAiOnnxDirectory();
            // Without the folder, the result keeps HasModel false and holds only the base panes.
            if (!Directory.Exists(onnxDirectory))
            {
                result.ModelStatus = "The configured ONNX folder was not found: " + onnxDirectory;
                return result;
            }



            // Sorts the candidate files case-insensitively so the first match is deterministic.
            // The "unet1d_" prefix is stripped from each file name, and the rest is matched
            // against the compound exactly, by safe name, or with '_' as a wildcard. For example,
            // unet1d_Benzo_a_pyrene.onnx matches compound "Benzo(a)pyrene".
            string modelPath =
                (from path in Directory.GetFiles(onnxDirectory, "unet1d_*.onnx", SearchOption.TopDirectoryOnly)
                         .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                 let modelName = Path.GetFileNameWithoutExtension(path)
                 let legacy_modelName = modelName.StartsWith("unet1d_", StringComparison.OrdinalIgnoreCase) ? modelName.Substring("unet1d_".Length) : modelName
                 where !string.IsNullOrEmpty(FindMatchingCompoundName(legacy_modelName, new List<string> { compoundName }))
                 select path).FirstOrDefault();

            if (string.IsNullOrEmpty(modelPath))
            {
                result.ModelStatus = "No matching ONNX model was found for " + compoundName + ".";
                return result;
            }

            result.ModelPath = modelPath;
            try
            {
                // The session is disposed when the block ends. Every metadata read below must
                // therefore happen inside it.
                using (InferenceSession session = new InferenceSession(modelPath))
                {
                    // A metadata-only model still lists its metadata for display, but leaves
                    // HasModel false and produces no probability curve.
                    if (IsMetadataOnlyOnnx(session))
                    {
                        result.ModelStatus = "The matching ONNX file contains metadata only and has no AI inference graph.";
                        foreach (KeyValuePair<string, string> metadataItem in GetOnnxMetadata(session).OrderBy(item => item.Key, StringComparer.OrdinalIgnoreCase))
                        {
                            result.Metadata.Add(new AiInspectionMetadataRow
                            {
                                Key = metadataItem.Key,
                                Value = metadataItem.Value ?? ""
                            });
                        }
                        return result;
                    }

                    // The correction context is built from this single sample. If correction is
                    // enabled but no shift can be found, the result is marked as having a model
                    // but carries no candidates.
                    RetentionTimeCorrectionContext correction =
                        CreateRetentionTimeCorrection(new[] { data }, null, CancellationToken.None);
                    double retentionTimeShiftMinutes = 0.0;
                    if (correction.Enabled && !correction.TryGetShift(data, out retentionTimeShiftMinutes))
                    {
                        result.HasModel = true;
                        result.ModelStatus = "RT correction unavailable: no reliable internal standard in this sample. No candidate was selected.";
                        return result;
                    }

                    // A null list means RT gating is off. An empty list means gating is on but the
                    // model stored no reference RT, which is rejected below.
                    List<Tuple<double, double>> searchWindows =
                        correction.Enabled
                        ? GetRetentionTimeSearchWindows(
                            GetOnnxMetadata(session),
                            retentionTimeShiftMinutes,
                            AppConfig.config_RtCorrectionSearchToleranceMinutes)
                        : null;
                    if (searchWindows != null && searchWindows.Count == 0)
                    {
                        result.HasModel = true;
                        result.ModelStatus = "RT correction unavailable: the model has no reference RT. Use AI Train or Meta Train to save reference ranges.";
                        return result;
                    }

                    // Only the first model input is fed. It is assumed to take a [1, 1, length]
                    // tensor.
                    string inputName = session.InputMetadata.Keys.First();
                    int targetLength = GetOnnxTargetLength(session, inputName);
                    // len_ref marks a legacy fixed-width model. len_p95 falls back to it when
                    // absent.
                    int legacyPeakLength = GetOnnxMetadataInt(session, "len_ref", 0);
                    int modelLengthP95 = GetOnnxMetadataInt(session, "len_p95", legacyPeakLength);
                    // The model's peak count is capped by the configured maximum number of areas.
                    int peakCount = Math.Min(GetOnnxPeakCount(session), CompoundData.GetConfiguredMaxAreaCount());
                    int trainedPeakWidthPoints = GetOnnxMetadataInt(session, "peak_width_points_median", 0);
                    double trainedPeakWidthMinutes = GetOnnxMetadataDouble(session, "peak_width_minutes_median", 0.0);
                    // Only the exact tag robust_p10_p99_v1 (case-insensitive) switches inference
                    // to the normalized input. Any other value feeds the raw resampled signal.
                    bool robustNormalizationModel = string.Equals(
                        GetOnnxMetadataString(session, "input_normalization", ""),
                        "robust_p10_p99_v1", StringComparison.OrdinalIgnoreCase);
                    bool postprocessV2 = GetOnnxMetadataInt(session, "postprocess_version", 0) >= 2;
                    double minConfidence = AppConfig.config_AiMinConfidence;
                    double minSnr = AppConfig.config_AiMinSnr;
                    bool useTrainedPeakWidth = AppConfig.config_AiUseTrainedPeakWidth != 0;

                    float[] signal;
                    double[] xValues;
                    // xValues must have targetLength entries, because it is indexed in parallel
                    // with the probability curve below.
                    ResampleChromatogram(data, targetLength, false, out signal, out xValues);
                    // Normalization runs on a copy, so the raw signal stays available for legacy
                    // models. The normalized copy is shown in NormalizedPoints either way.
                    float[] modelInput = (float[])signal.Clone();
                    NormalizeRobustP10P99(modelInput);
                    float[] inferenceInput = robustNormalizationModel ? modelInput : signal;

                    DenseTensor<float> inputTensor = new DenseTensor<float>(new[] { 1, 1, targetLength });
                    for (int i = 0; i < targetLength; i++)
                    {
                        inputTensor[0, 0, i] = inferenceInput[i];
                    }

                    float[] probability;
                    using (IDisposableReadOnlyCollection<DisposableNamedOnnxValue> results =
                        session.Run(new[] { NamedOnnxValue.CreateFromTensor(inputName, inputTensor) }))
                    {
                        // Only the first output tensor is used. It is flattened and converted
                        // before resampling.
                        probability = ConvertToProbability(session, results.First().AsTensor<float>().ToArray());
                    }

                    // Resampling to targetLength keeps probability indices aligned with xValues,
                    // even if the model output has a different length.
                    probability = ResampleFloatArray(probability, targetLength);
                    // The gate works on copies, so probability and inferenceInput stay unmodified
                    // for the display curve and the per-candidate max and mean.
                    float[] signalForSelection = (float[])probability.Clone();
                    float[] signalForSignificance = (float[])inferenceInput.Clone();
                    // The returned flag gates both the fixed-window fallback and every candidate
                    // in the loop below. When it is false, no candidate range is produced.
                    bool desiredPeakCountRetry = ApplyRetentionTimeProbabilityGate(
                        signalForSelection, signalForSignificance, xValues, searchWindows);

                    // Clamps again to at least 1 because the configured maximum could be zero or
                    // negative. For example, model peak_count 3 with a configured maximum of 2
                    // gives 2.
                    int desiredPeakCount = Math.Max(1, Math.Min(peakCount > 0 ? peakCount : 1, CompoundData.GetConfiguredMaxAreaCount()));

                    List<ScoredIndexRange> segments;
                    if (legacyPeakLength > 0)
                    {
                        // The fixed width is the smaller of len_ref and len_p95 when p95 is known.
                        // For example, 120 and 90 give 90.
                        int effectiveFixedWidth = modelLengthP95 > 0
                            ? Math.Min(legacyPeakLength, modelLengthP95)
                            : legacyPeakLength;
                        // Multi-window search runs only when more than one peak is wanted. A
                        // single peak goes straight to the fixed-window fallback.
                        segments = desiredPeakCount > 1
                            ? FindTopProbabilityWindows(
                                new List<ScoredIndexRange>(),
                                signalForSelection,
                                signalForSignificance,
                                desiredPeakCount,
                                effectiveFixedWidth)
                            : new List<ScoredIndexRange>();

                        // The fallback also covers a multi-window search that found nothing. It
                        // adds at most one segment.
                        if (segments.Count == 0)
                        {
                            int fixedStart;
                            int fixedEnd;
                            if (desiredPeakCountRetry && FindBestFixedWindow(
                                    signalForSelection,
                                    signalForSignificance,
                                    effectiveFixedWidth,
                                    out fixedStart,
                                    out fixedEnd))
                            {
                                segments.Add(new ScoredIndexRange
                                {
                                    Start = fixedStart,
                                    End = fixedEnd,
                                    Score = ScoreRange(signalForSelection, signalForSignificance, fixedStart, fixedEnd)
                                });
                            }
                        }
                    }
                    else
                    {
                        // The non-legacy path derives a peak width from the trained median width
                        // in points or minutes. The selection then honors the confidence threshold
                        // and postprocess version.
                        int effectivePeakWidth = GetEffectivePeakWidthPoints(
                            trainedPeakWidthPoints,
                            trainedPeakWidthMinutes,
                            xValues,
                            useTrainedPeakWidth);
                        segments = SelectPeakSegments(
                            signalForSelection,
                            signalForSignificance,
                            desiredPeakCount,
                            effectivePeakWidth,
                            minConfidence,
                            useTrainedPeakWidth,
                            postprocessV2);
                    }

                    result.HasModel = true;
                    // The shift is formatted with an explicit sign and three decimals, for example
                    // "+0.012" or "-0.034". Zero shows as "0.000".
                    result.ModelStatus =
                        "AI inference completed." +
                        (correction.Enabled
                        ? " Internal-standard RT shift: " + retentionTimeShiftMinutes.ToString("+0.000;-0.000;0.000", CultureInfo.InvariantCulture) + " min."
                        : "");
                    result.ModelVersion = GetOnnxMetadataString(session, "version", "Legacy/unknown");
                    result.InputNormalization = robustNormalizationModel ? "Robust P10/P99" : "Legacy raw intensity";
                    result.SelectionMode = postprocessV2 ? "Confidence threshold" : "Legacy multi-threshold";
                    result.TargetLength = targetLength;
                    result.DesiredPeakCount = desiredPeakCount;
                    result.PeakWidthPoints = trainedPeakWidthPoints;
                    result.PeakWidthMinutes = trainedPeakWidthMinutes;
                    // Legacy selection reports a fixed 0.25 instead of the configured confidence.
                    result.MinimumConfidence = postprocessV2 ? minConfidence : 0.25;
                    result.MinimumSnr = minSnr;
                    result.FinalLoss = GetOnnxMetadataDouble(session, "final_loss", double.NaN);
                    result.ValidationDice = GetOnnxMetadataDouble(session, "validation_dice", double.NaN);
                    result.ValidationIou = GetOnnxMetadataDouble(session, "validation_iou", double.NaN);
                    result.ValidationPrecision = GetOnnxMetadataDouble(session, "validation_precision", double.NaN);
                    result.ValidationRecall = GetOnnxMetadataDouble(session, "validation_recall", double.NaN);
                    result.ValidationPositiveHitRate = GetOnnxMetadataDouble(session, "validation_positive_hit_rate", double.NaN);
                    result.ValidationNegativeCleanRate = GetOnnxMetadataDouble(session, "validation_negative_clean_rate", double.NaN);
                    result.TrainRecords = GetOnnxMetadataInt(session, "train_records", 0);
                    result.PositiveRecords = GetOnnxMetadataInt(session, "positive_records", 0);
                    result.NegativeRecords = GetOnnxMetadataInt(session, "negative_records", 0);
                    result.ValidationRecords = GetOnnxMetadataInt(session, "validation_records", 0);
                    // Replaces the raw-resolution normalized points from the base result with the
                    // model-resolution curve, so both panes share xValues.
                    result.NormalizedPoints.Clear();
                    result.ProbabilityPoints.Clear();
                    for (int i = 0; i < targetLength; i++)
                    {
                        result.NormalizedPoints.Add(new AiInspectionPoint(xValues[i], modelInput[i]));
                        result.ProbabilityPoints.Add(new AiInspectionPoint(xValues[i], probability[i]));
                    }

                    // Segments are walked in start order, so CandidateRanges comes out sorted by
                    // time.
                    foreach (ScoredIndexRange segment in segments.OrderBy(range => range.Start))
                    {
                        // The clamped indices are used only for the probability statistics. End is
                        // kept at or after start, so the range always holds at least one point.
                        int start = Math.Max(0, Math.Min(targetLength - 1, segment.Start));
                        int end = Math.Max(start, Math.Min(targetLength - 1, segment.End));
                        // The trained width in minutes is passed only when the trained-width
                        // option is on. Otherwise 0.0 is passed.
                        AiPredictionRange prediction = CreateAiPredictionRange(
                            segment, xValues, useTrainedPeakWidth ? trainedPeakWidthMinutes : 0.0);
                        if (!desiredPeakCountRetry || !InRetentionTimeSearchWindow(prediction, searchWindows))
                        {
                            continue;
                        }
                        // Ranges whose converted times have zero or negative width are dropped
                        // without a rejection row.
                        if (prediction.TimeTo <= prediction.TimeFrom)
                        {
                            continue;
                        }
                        double baseline;
                        double noise;
                        double peakHeight;
                        double signalToNoise = CalculateAiSignalToNoise(data, prediction, out baseline, out noise, out peakHeight);
                        bool intensityPassed = PassesAiPickIntensityThreshold(data, prediction, data.Intensity_threshold);
                        // A minimum S/N of zero or less turns the check off. When the check is on,
                        // a NaN S/N fails it.
                        bool snrPassed = minSnr <= 0.0 || (!double.IsNaN(signalToNoise) && signalToNoise >= minSnr);
                        double maxProbability = 0.0;
                        double sumProbability = 0.0;
                        // Maximum and mean are taken over the inclusive index range. The divisor
                        // below is guarded with Math.Max even though the range always holds a
                        // point.
                        for (int i = start; i <= end; i++)
                        {
                            maxProbability = Math.Max(maxProbability, probability[i]);
                            sumProbability += probability[i];
                        }

                        List<string> rejectionReasons = new List<string>();
                        if (!intensityPassed)
                        {
                            rejectionReasons.Add("Below intensity threshold");
                        }
                        if (!snrPassed)
                        {
                            rejectionReasons.Add("S/N below " + minSnr.ToString("G", CultureInfo.InvariantCulture));
                        }

                        // A candidate is accepted only when both checks pass. Rejected ones keep
                        // joined reasons such as "Below intensity threshold; S/N below 3".
                        bool accepted = intensityPassed && snrPassed;
                        result.CandidateRanges.Add(new AiInspectionRangeResult
                        {
                            TimeFrom = prediction.TimeFrom,
                            TimeTo = prediction.TimeTo,
                            MaximumProbability = maxProbability,
                            MeanProbability = sumProbability / Math.Max(1, end - start + 1),
                            SignalToNoise = signalToNoise,
                            PeakHeight = peakHeight,
                            Baseline = baseline,
                            Noise = noise,
                            IntensityPassed = intensityPassed,
                            SnrPassed = snrPassed,
                            Accepted = accepted,
                            Reason = accepted ? "Accepted" : string.Join("; ", rejectionReasons)
                        });
                    }

                    // Metadata rows are sorted by key, case-insensitively, for a stable display.
                    foreach (KeyValuePair<string, string> metadataItem in GetOnnxMetadata(session).OrderBy(item => item.Key, StringComparer.OrdinalIgnoreCase))
                    {
                        result.Metadata.Add(new AiInspectionMetadataRow
                        {
                            Key = metadataItem.Key,
                            Value = metadataItem.Value ?? ""
                        });
                    }

                    return result;
                }
            }
            catch (Exception ex)
            {
                // Clears everything derived from the model. It restores raw-resolution normalized
                // points, because the try block may already have replaced them. Raw, processed and
                // current-range panes stay, and ModelPath keeps the chosen file.
                result.HasModel = false;
                result.ModelStatus = "AI inference unavailable: " + ex.Message;
                result.CandidateRanges.Clear();
                result.Metadata.Clear();
                result.ProbabilityPoints.Clear();
                PopulateBaseNormalizedPoints(result, data.SeriesPoints);
                return result;
            }
        }

        /// <summary>
        /// Fills the parts of the result that need no model. NaN validation metrics mark them as
        /// unavailable. CurrentRanges takes only sheet areas with positive width.
        /// </summary>
        private static AiInspectionResult CreateBaseAiInspectionResult(string sampleName, string compoundName, CompoundData data)
        {
            AiInspectionResult result = new AiInspectionResult
            {
                SampleName = sampleName ?? "",
                CompoundName = compoundName ?? "",
                ModelPath = "",
                ModelStatus = "AI inference is not available.",
                ModelVersion = "N/A",
                InputNormalization = "Robust P10/P99",
                SelectionMode = "Not available",
                MinimumConfidence = AppConfig.config_AiMinConfidence,
                MinimumSnr = AppConfig.config_AiMinSnr,
                FinalLoss = double.NaN,
                ValidationDice = double.NaN,
                ValidationIou = double.NaN,
                ValidationPrecision = double.NaN,
                ValidationRecall = double.NaN,
                ValidationPositiveHitRate = double.NaN,
                ValidationNegativeCleanRate = double.NaN
            };

            foreach (SeriesPoint point in data.SeriesPoints)
            {
                result.RawPoints.Add(new AiInspectionPoint(point.X, point.Y));
            }

            SeriesPoint[] filteredPoints = data.GetProcessedChromatogramPoints();
            // Processed points are optional. A null array leaves that pane empty.
            if (filteredPoints != null)
            {
                foreach (SeriesPoint point in filteredPoints)
                {
                    result.ProcessedPoints.Add(new AiInspectionPoint(point.X, point.Y));
                }
            }

            PopulateBaseNormalizedPoints(result, data.SeriesPoints);

            foreach (AreaData area in GetSheetAreas(data).Where(area => area != null && area.TimeTo > area.TimeFrom))
            {
                result.CurrentRanges.Add(new AiInspectionRangeMarker
                {
                    TimeFrom = area.TimeFrom,
                    TimeTo = area.TimeTo
                });
            }

            return result;
        }

        /// <summary>
        /// Builds the display normalization on the original points. NaN and infinite values become
        /// 0, and other values are clamped to the float range before the cast so it cannot overflow
        /// to infinity. Null or empty input leaves the list cleared.
        /// </summary>
        private static void PopulateBaseNormalizedPoints(AiInspectionResult result, SeriesPoint[] points)
        {
            result.NormalizedPoints.Clear();
            if (points == null || points.Length == 0)
            {
                return;
            }

            float[] signal = new float[points.Length];
            for (int i = 0; i < points.Length; i++)
            {
                double value = points[i].Y;
                if (double.IsNaN(value) || double.IsInfinity(value))
                {
                    value = 0.0;
                }

                value = Math.Max(float.MinValue, Math.Min(float.MaxValue, value));
                signal[i] = (float)value;
            }

            NormalizeRobustP10P99(signal);
            for (int i = 0; i < points.Length; i++)
            {
                result.NormalizedPoints.Add(new AiInspectionPoint(points[i].X, signal[i]));
            }
        }

        /// <summary>
        /// Linear interpolation that maps the first and last input points onto the first and last
        /// outputs. For example, [0, 10, 20] resampled to 5 gives 0, 5, 10, 15, 20. Null or empty
        /// input yields zeros, and a single value is repeated.
        /// </summary>
        private static float[] ResampleFloatArray(float[] values, int targetLength)
        {
            if (values == null || values.Length == 0)
            {
                return new float[targetLength];
            }

            if (values.Length == targetLength)
            {
                // Returns the same array instance, not a copy. Callers that then modify the result
                // also modify the input.
                return values;
            }

            float[] result = new float[targetLength];
            if (values.Length == 1)
            {
                for (int i = 0; i < targetLength; i++)
                {
                    result[i] = values[0];
                }
                return result;
            }

            for (int i = 0; i < targetLength; i++)
            {
                // A target length of 1 takes the first value.
                double position = targetLength == 1
                    ? 0.0
                    : ((double)i * (values.Length - 1) / (targetLength - 1));
                int left = (int)Math.Floor(position);
                int right = Math.Min(values.Length - 1, left + 1);
                double t = position - left;
                result[i] = (float)(values[left] * (1.0 - t) + values[right] * t);
            }
            return result;
        }

        /// <summary>
        /// Resolves the number of peaks from peak_count, then train_peak_count_mode, then
        /// train_peak_count_min only when it equals the max, and finally 1. For example, min 2 and
        /// max 3 fall through to 1. The result is clamped to 1 through 20.
        /// </summary>
        private static int GetOnnxPeakCount(InferenceSession session)
        {
            int peakCount = GetOnnxMetadataInt(session, "peak_count", 0);
            if (peakCount <= 0)
            {
                peakCount = GetOnnxMetadataInt(session, "train_peak_count_mode", 0);
            }
            if (peakCount <= 0)
            {
                int min = GetOnnxMetadataInt(session, "train_peak_count_min", 0);
                int max = GetOnnxMetadataInt(session, "train_peak_count_max", 0);
                if (min > 0 && min == max)
                {
                    peakCount = min;
                }
            }
            if (peakCount <= 0)
            {
                peakCount = 1;
            }
            return Math.Max(1, Math.Min(peakCount, 20));
        }

        /// <summary>
        /// Returns the session's own map when present. Otherwise, or when reading it throws, it
        /// returns an empty dictionary.
        /// </summary>
        private static IReadOnlyDictionary<string, string> GetOnnxMetadata(InferenceSession session)
        {
            try
            {
                if (session.ModelMetadata != null && session.ModelMetadata.CustomMetadataMap != null)
                {
                    return session.ModelMetadata.CustomMetadataMap;
                }
            }
            catch
            {
            }
            return new Dictionary<string, string>();
        }

        /// <summary>
        /// A key with the "mcat_" prefix wins over the bare key. If both "mcat_Q1" and "Q1" exist,
        /// the prefixed value is used. A null map reports not found.
        /// </summary>
        private static bool TryGetOnnxTextMetadata(IReadOnlyDictionary<string, string> metadata, string key, out string value)
        {
            value = null;
            if (metadata == null)
            {
                return false;
            }
            if (metadata.TryGetValue("mcat_" + key, out value))
            {
                return true;
            }
            return metadata.TryGetValue(key, out value);
        }

        /// <summary>
        /// Copies the stored compound settings onto data. A null text becomes an empty string.
        /// Area_value is taken only when non-blank, Intensity_threshold only when it parses as a
        /// number, and IsChecked only when it parses as a bool.
        /// </summary>
        private static void ApplyOnnxTextMetadata(
            CompoundData data,
            IReadOnlyDictionary<string, string> metadata,
            bool applyPeakRanges = true,
            bool useRtCorrection = false,
            double retentionTimeShiftMinutes = 0.0)
        {
            string text;
            if (TryGetOnnxTextMetadata(metadata, "Comment", out text))
            {
                data.Comment = text ?? "";
            }
            if (TryGetOnnxTextMetadata(metadata, "Comment2", out text))
            {
                data.Comment2 = text ?? "";
            }
            if (TryGetOnnxTextMetadata(metadata, "Q1", out text))
            {
                data.Q1 = text ?? "";
            }
            if (TryGetOnnxTextMetadata(metadata, "Q2", out text))
            {
                data.Q2 = text ?? "";
            }
            if (TryGetOnnxTextMetadata(metadata, "Q3", out text))
            {
                data.Q3 = text ?? "";
            }
            if (TryGetOnnxTextMetadata(metadata, "Chromato_color", out text))
            {
                data.Chromato_color = text ?? "";
            }
            if (TryGetOnnxTextMetadata(metadata, "ISTD", out text))
            {
                data.ISTD = text ?? "";
            }
            if (TryGetOnnxTextMetadata(metadata, "Area_value", out text) && !string.IsNullOrWhiteSpace(text))
            {
                data.Area_value = CompoundData.NormalizeAreaValueForUse(text);
            }
            if (TryGetOnnxTextMetadata(metadata, "Intensity_threshold", out text) && IsValidDoubleText(text))
            {
                data.Intensity_threshold = text;
            }
            if (TryGetOnnxTextMetadata(metadata, "Calib", out text))
            {
                data.Calib = text ?? "";
            }

            bool parsedBool;
            if (TryGetOnnxTextMetadata(metadata, "IsChecked", out text) && bool.TryParse(text, out parsedBool))
            {
                data.IsChecked = parsedBool;
            }

            // Ranges are applied last so ApplyAreaRangeText receives the Area_value and
            // Intensity_threshold already set above.
            if (applyPeakRanges)
            {
                // Range_Start_End takes priority. Its presence alone returns early and skips the
                // Start/End pair, even when the text yields no valid range.
                if (TryGetOnnxTextMetadata(metadata, "Range_Start_End", out text))
                {
                    if (useRtCorrection)
                    {
                        text = CorrectMetadataRangeText(data, metadata, text, retentionTimeShiftMinutes);
                    }
                    ApplyAreaRangeText(data, text, data.Area_value, data.Intensity_threshold, false);
                    return;
                }

                string startText;
                string endText;
                double startValue;
                double endValue;
                // The Start/End pair is used only when both values parse and differ by more than
                // 1e-12.
                if (TryGetOnnxTextMetadata(metadata, "Start", out startText) &&
                    TryGetOnnxTextMetadata(metadata, "End", out endText) &&
                    TryParseDoubleFlexible(startText, out startValue) &&
                    TryParseDoubleFlexible(endText, out endValue) &&
                    Math.Abs(endValue - startValue) > 1e-12)
                {
                    // Builds the same "start _ end" form that Range_Start_End uses, so both
                    // sources go through the same correction and apply path.
                    string range = FormatDouble(startValue, 9) + " _ " + FormatDouble(endValue, 9);
                    if (useRtCorrection)
                    {
                        range = CorrectMetadataRangeText(
                            data, metadata, range, retentionTimeShiftMinutes);
                    }
                    ApplyAreaRangeText(data, range, data.Area_value, data.Intensity_threshold, false);
                }
            }
        }

        /// <summary>
        /// Accepts text that parses in either the invariant culture or the current culture. Blank
        /// text is rejected.
        /// </summary>
        private static bool IsValidDoubleText(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }
            double parsed;
            return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) ||
                double.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out parsed);
        }

        /// <summary>
        /// Runs two passes. Every name is first checked for a case-insensitive exact match on
        /// itself or its safe name, and only then are wildcard matches tried. An exact match
        /// therefore beats an earlier wildcard match. Returns null when nothing matches.
        /// </summary>
        private static string FindMatchingCompoundName(string target, List<string> compoundNames)
        {
            foreach (string name in compoundNames)
            {
                string legacy_safe = SafeNameFromCompound(name);
                if (string.Equals(name, target, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(legacy_safe, target, StringComparison.OrdinalIgnoreCase))
                {
                    return name;
                }
            }

            Regex wildcard = WildcardRegexFromTarget(target);
            foreach (string name in compoundNames)
            {
                if (wildcard.IsMatch(name) || wildcard.IsMatch(SafeNameFromCompound(name)))
                {
                    return name;
                }
            }
            return null;
        }

        /// <summary>
        /// Each '_' in the target becomes ".*" and every other character is escaped. The pattern is
        /// anchored and case-insensitive. For example, "Benzo_a_pyrene" matches both
        /// "Benzo(a)pyrene" and "Benzo[a]pyrene".
        /// </summary>
        private static Regex WildcardRegexFromTarget(string target)
        {
            string pattern = "^" + string.Concat(target.Select(c => c == '_' ? ".*" : Regex.Escape(c.ToString()))) + "$";
            return new Regex(pattern, RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Replaces every character that is not a letter or digit with '_', keeping the length.
        /// Null or empty input gives an empty string.
        /// </summary>
        private static string SafeNameFromCompound(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return string.Empty;
            }
            return new string(name.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
        }

        /// <summary>
        /// Recomputes the compound's single-peak values from TimeFrom and TimeTo. A threshold that
        /// does not parse counts as 0.
        /// </summary>
        private static void RecalculateCompound(CompoundData data)
        {
            double intensity_threshold;
            if (!double.TryParse(data.Intensity_threshold, NumberStyles.Float, CultureInfo.InvariantCulture, out intensity_threshold))
            {
                intensity_threshold = 0.0;
            }

            data.Area_value = CompoundData.NormalizeAreaValueForUse(data.Area_value);
            // The baseline is computed before the threshold check because both the check and the
            // calculation depend on it.
            data.Baseline = data.CalculateBaseline(data.TimeFrom, data.TimeTo, data.Area_value);
            // When the threshold check fails, ans stays all zeros. RT, Integral, RT_From, RT_To
            // and Peak_Width are then written as 0.
            double[] ans = new double[11];
            if (data.PassesIntensityThreshold(data.TimeFrom, data.TimeTo, intensity_threshold, data.Baseline))
            {
                data.CalculateAll(data.TimeFrom, data.TimeTo, CompoundData.GetAreaCalculationThreshold(data.Area_value, data.Baseline), ans, data.Area_value, data.Baseline);
            }
            // ans holds RT at 0, the raw maximum at 1, the integral at 2, range times at 3 and 5,
            // width at 7, and boundary heights at 8 to 10.
            data.RT = ans[0];
            data.Maxvalue = CompoundData.CalculateHeightValue(ans[1], data.Baseline);
            data.Integral = ans[2];
            data.RT_From = ans[3];
            data.RT_To = ans[5];
            data.Peak_Width = ans[7];
            ApplyAreaYValues(data, ans);
            // Ja and the area list are refreshed last so they reflect the values just written.
            data.UpdateJaFromCurrentValues();
            data.ReplaceAreasWithCurrentResult();
        }

        /// <summary>
        /// The area mode decides the boundary heights. Above-end uses ans[9] for both, above-start
        /// uses ans[8] for both, and above-min-intensity uses ans[10] for both. Any other mode uses
        /// start ans[8] and end ans[9]. The value is normalized first so the comparisons see
        /// canonical text.
        /// </summary>
        private static void ApplyAreaYValues(CompoundData data, double[] ans)
        {
            data.Area_value = CompoundData.NormalizeAreaValueForUse(data.Area_value);
            if (data.Area_value == "above_end_point")
            {
                data.RT_From_y = ans[9];
                data.RT_To_y = ans[9];
                return;
            }

            if (data.Area_value == "above_start_point")
            {
                data.RT_From_y = ans[8];
                data.RT_To_y = ans[8];
                return;
            }

            if (data.Area_value == "above_min_intensity")
            {
                data.RT_From_y = ans[10];
                data.RT_To_y = ans[10];
                return;
            }

            data.RT_From_y = ans[8];
            data.RT_To_y = ans[9];
        }

        private static List<AreaData> GetSheetAreas(CompoundData data)
        {
            // When areas exist, the method returns data.Areas itself if the count is within the
            // configured limit. Otherwise it returns a new list of the first entries, so callers
            // that modify the result may change the compound.
            if (data.Areas != null && data.Areas.Count > 0)
            {
                int normalized_peak_count = CompoundData.GetConfiguredMaxAreaCount();
                if (data.Areas.Count > normalized_peak_count)
                {
                    return data.Areas.GetRange(0, normalized_peak_count);
                }

                return data.Areas;
            }

            // Without stored areas, a single area is built from the compound-level values, but
            // only when the range has positive width. Otherwise the list is empty.
            List<AreaData> results = new List<AreaData>();
            if (data.TimeTo > data.TimeFrom)
            {
                results.Add(new AreaData
                {
                    TimeFrom = data.TimeFrom,
                    TimeTo = data.TimeTo,
                    Integral = data.Integral,
                    RT = data.RT,
                    Maxvalue = data.Maxvalue,
                    RT_From = data.RT_From,
                    RT_To = data.RT_To,
                    RT_From_y = data.RT_From_y,
                    RT_To_y = data.RT_To_y,
                    Peak_Width = data.Peak_Width,
                    Baseline = data.Baseline,
                    Ja = data.Ja,
                    Area_value = data.Area_value,
                    Intensity_threshold = data.Intensity_threshold
                });
            }
            return results;
        }

        /// <summary>
        /// Produces "0 _ 0" for no areas and "a _ b" for one area. Several areas give numbered
        /// entries such as "1:a _ b; 2:c _ d", the form ParseAreaRanges reads back.
        /// </summary>
        private static string FormatAreaRanges(CompoundData data, int digits)
        {
            List<AreaData> areas = GetSheetAreas(data);
            if (areas.Count == 0)
            {
                return "0 _ 0";
            }

            List<string> results = new List<string>();
            for (int i = 0; i < areas.Count; i++)
            {
                string value = FormatDouble(areas[i].TimeFrom, digits) + " _ " + FormatDouble(areas[i].TimeTo, digits);
                results.Add(areas.Count == 1 ? value : (i + 1).ToString(CultureInfo.InvariantCulture) + ":" + value);
            }
            return string.Join("; ", results);
        }

        /// <summary>
        /// Uses the same numbering as FormatAreaRanges. A single null value becomes an empty
        /// string, and in the numbered form a null selector result leaves only its "n:" prefix.
        /// </summary>
        private static string FormatAreaStrings(CompoundData data, Func<AreaData, string> selector)
        {
            List<AreaData> areas = GetSheetAreas(data);
            if (areas.Count == 0)
            {
                return "";
            }
            if (areas.Count == 1)
            {
                return selector(areas[0]) ?? "";
            }

            List<string> results = new List<string>();
            for (int i = 0; i < areas.Count; i++)
            {
                results.Add((i + 1).ToString(CultureInfo.InvariantCulture) + ":" + selector(areas[i]));
            }
            return string.Join("; ", results);
        }

        /// <summary>
        /// Reads range lists back into pairs. It returns an empty list for blank text and drops
        /// parts that do not parse or have zero width. Reversed pairs are kept as given.
        /// </summary>
        private static List<Tuple<double, double>> ParseAreaRanges(string text)
        {
            List<Tuple<double, double>> results = new List<Tuple<double, double>>();
            if (string.IsNullOrWhiteSpace(text))
            {
                return results;
            }

            // Full-width semicolons and ideographic commas are treated as ';', and carriage
            // returns as line breaks, so each part is one range.
            string[] parts = text.Replace("；", ";").Replace("、", ";").Replace("\r", "\n").Split(new[] { ';', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string part in parts)
            {
                string value = part.Trim();
                int prefixIndex = value.IndexOf(':');
                // Drops everything up to the first colon, which removes the "n:" numbering from
                // FormatAreaRanges.
                if (prefixIndex >= 0)
                {
                    value = value.Substring(prefixIndex + 1).Trim();
                }

                // Only the first two '_'-separated fields are read. For example, "1:1.2 _ 1.5;
                // 2:2.0 _ 2.4" gives (1.2, 1.5) and (2.0, 2.4).
                string[] fields = value.Split(new[] { '_' });
                double from;
                double to;
                if (fields.Length >= 2 &&
                    TryParseDoubleFlexible(fields[0], out from) &&
                    TryParseDoubleFlexible(fields[1], out to) &&
                    Math.Abs(to - from) > 1e-12)
                {
                    results.Add(Tuple.Create(from, to));
                }
            }
            return results;
        }
    }
}
