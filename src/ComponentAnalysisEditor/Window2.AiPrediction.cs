/*
 * Finds retention-time ranges in a chromatogram with an ONNX model, and filters existing areas by
 * an intensity threshold. PredictRangesWithOnnx resamples SeriesPoints to targetLen evenly spaced
 * points and optionally normalizes them. It runs the session, turns the first output into
 * probabilities and applies the retention-time gate. It then selects index ranges, either
 * fixed-width top windows when lenRef is positive or threshold segments, and maps them to times
 * through the resampled x axis. The helpers keep no shared state; they pass the probability and
 * signal arrays and ScoredIndexRange lists between them. ApplyMainIntensityThresholdToAreas
 * snapshots the areas, clears them and re-adds only those that pass the threshold check.
 */
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ComponentAnalysisEditor
{
    public partial class Window2
    {
        /// <summary>
        /// Returns the number of source areas rejected by the intensity check, not the number
        /// applied. The source areas are either the existing areas with a positive duration or,
        /// when there are none, the single summary range. They are copied into new objects first,
        /// so the loop reads a snapshot while ClearAreas and AddArea are called to change data.
        /// </summary>
        private static int ApplyMainIntensityThresholdToAreas(CompoundData data, string thresholdText)
        {
            // A null input changes nothing and counts no skips.
            if (data == null)
            {
                return 0;
            }

            // The same normalized threshold is stored on data and passed to every check, so the
            // stored value and the filtering agree.
            string normalizedThreshold = NormalizeThreshold(thresholdText);
            List<AreaData> sourceAreas = new List<AreaData>();
            if (data.Areas != null && data.Areas.Count > 0)
            {
                sourceAreas.AddRange(data.Areas
                    .Where(area => area != null && area.TimeTo > area.TimeFrom)
                    .Select(area => new AreaData
                    {
                        TimeFrom = area.TimeFrom,
                        TimeTo = area.TimeTo,
                        Area_value = area.Area_value
                    }));
            }
            else if (data.TimeTo > data.TimeFrom)
            {
                sourceAreas.Add(new AreaData
                {
                    TimeFrom = data.TimeFrom,
                    TimeTo = data.TimeTo,
                    Area_value = data.Area_value
                });
            }

            // With nothing to check, only the threshold is stored; existing areas are left
            // untouched and 0 is returned.
            if (sourceAreas.Count == 0)
            {
                data.Intensity_threshold = normalizedThreshold;
                return 0;
            }

            // The original value is kept for two uses: it fills areas whose own Area_value is
            // blank, and it is restored if every area is rejected.
            string originalAreaValue = data.Area_value;
            data.ClearAreas(normalizedThreshold, originalAreaValue);

            int skipped = 0;
            int applied = 0;
            // Areas beyond the configured maximum are neither added nor counted as skipped, so the
            // return value can understate how many were dropped.
            foreach (AreaData source in sourceAreas.Take(CompoundData.GetConfiguredMaxAreaCount()))
            {
                string areaValue = CompoundData.NormalizeAreaValueForUse(string.IsNullOrWhiteSpace(source.Area_value) ? originalAreaValue : source.Area_value);
                // data.Area_value is set per area before data is handed to the check, so each
                // check runs with that area's value rather than the previous one.
                data.Area_value = areaValue;

                // The checked range is shifted by the alignment while the stored area keeps the
                // unshifted times. For example, an area from 5.0 to 5.4 with Alignment 0.2 is
                // checked as 4.8 to 5.2 but added as 5.0 to 5.4.
                AiPredictionRange checkedRange = new AiPredictionRange
                {
                    TimeFrom = source.TimeFrom - data.Alignment,
                    TimeTo = source.TimeTo - data.Alignment
                };

                if (!PassesAiPickIntensityThreshold(data, checkedRange, normalizedThreshold))
                {
                    skipped++;
                    continue;
                }

                data.AddArea(source.TimeFrom, source.TimeTo, normalizedThreshold, areaValue);
                applied++;
            }

            // When every area was rejected, Area_value is restored and the judgements are reset
            // and recomputed. If the maximum count is zero or less, the loop runs no times and
            // neither branch runs.
            if (applied == 0 && skipped > 0)
            {
                data.Area_value = originalAreaValue;
                data.SetUnselectedPeakJudgement();
                data.ReevaluatePeakJudgements();
            }
            else if (applied > 0)
            {
                data.ApplyAreasToSummary();
            }

            return skipped;
        }

        /// <summary>
        /// Reads the custom metadata flag and accepts "1", "true" or "yes" in any letter case. An
        /// exception while reading the metadata gives false, the same result as a missing key.
        /// </summary>
        private static bool IsMetadataOnlyOnnx(InferenceSession session)
        {
            try
            {
                if (session != null &&
                    session.ModelMetadata != null &&
                    session.ModelMetadata.CustomMetadataMap != null &&
                    session.ModelMetadata.CustomMetadataMap.TryGetValue("mcat_metadata_only", out string value))
                {
                    return string.Equals(value, "1", StringComparison.OrdinalIgnoreCase) ||
                           string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) ||
                           string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Returns true only when at least one range survives every filter. ranges is assigned an
        /// empty list first, so callers get a non-null list even on failure. rtWindows is optional
        /// and is passed to both the probability gate and the final window filter.
        /// </summary>
        private static bool PredictRangesWithOnnx(
            InferenceSession session,
            string inputName,
            CompoundData data,
            int targetLen,
            int lenRef,
            int lenP95,
            int desiredPeakCount,
            int peakWidthPoints,
            double peakWidthMinutes,
            bool useRobustNormalization,
            bool useQualityPostprocess,
            double minimumConfidence,
            bool useFixedPeakWidth,
            out List<AiPredictionRange> ranges,
            List<Tuple<double, double>> rtWindows = null)
        {
            ranges = new List<AiPredictionRange>();
            // Series with fewer than 10 points are not sent to the model.
            if (data.SeriesPoints == null || data.SeriesPoints.Length < 10)
            {
                return false;
            }

            // signal and xAxis both have targetLen entries, and index i in one matches index i in
            // the other. Model output indices are turned back into times through xAxis.
            ResampleChromatogram(data, targetLen, useRobustNormalization, out float[] signal, out double[] xAxis);

            // The input tensor shape is batch 1, channel 1, length targetLen.
            var input = new DenseTensor<float>(new[] { 1, 1, targetLen });
            for (int i = 0; i < targetLen; i++)
            {
                input[0, 0, i] = signal[i];
            }

            var inputs = new List<NamedOnnxValue>
            {
                NamedOnnxValue.CreateFromTensor(inputName, input)
            };

            using (var results = session.Run(inputs))
            {
                // Only the first output is read, flattened to a single array.
                float[] outputProb = results.First().AsTensor<float>().ToArray();
                if (outputProb.Length == 0)
                {
                    return false;
                }

                // Raw output is converted to probabilities according to the model metadata before
                // any threshold is applied, so the fixed thresholds below work on a 0 to 1 scale.
                outputProb = ConvertToProbability(session, outputProb);
                // A false result from the gate aborts the prediction with an empty range list.
                if (!ApplyRetentionTimeProbabilityGate(outputProb, signal, xAxis, rtWindows))
                {
                    return false;
                }

                // A non-positive desiredPeakCount becomes 1, and the result is capped by the
                // configured maximum and kept at least 1. For example, desired 5 with a maximum of
                // 3 gives 3, and desired 0 gives 1.
                int desiredCount = Math.Max(1, Math.Min(desiredPeakCount > 0 ? desiredPeakCount : 1, CompoundData.GetConfiguredMaxAreaCount()));
                // A positive lenRef selects fixed-width mode. The width is the smaller of lenRef
                // and lenP95 when lenP95 is positive; for example, lenRef 40 and lenP95 32 give 32
                // points.
                if (lenRef > 0)
                {
                    int width = lenP95 > 0 ? Math.Min(lenRef, lenP95) : lenRef;
                    // For several peaks the windows are built from an empty starting list. For a
                    // single peak selected stays null, which forces the single best-window search
                    // below.
                    var selected = desiredCount > 1
                        ? FindTopProbabilityWindows(new List<ScoredIndexRange>(), outputProb, signal, desiredCount, width)
                        : null;
                    // If the multi-window search returns nothing, the single best window is used
                    // instead.
                    if (selected != null && selected.Count > 0)
                    {
                        foreach (ScoredIndexRange segment in selected.OrderBy(r => r.Start))
                        {
                            // Windows whose end time is not after their start time are dropped.
                            if (xAxis[segment.End] > xAxis[segment.Start])
                            {
                                ranges.Add(new AiPredictionRange
                                {
                                    TimeFrom = xAxis[segment.Start],
                                    TimeTo = xAxis[segment.End]
                                });
                            }
                        }
                    }
                    else
                    {
                        if (!FindBestFixedWindow(outputProb, signal, width, out int bestStart, out int bestEnd))
                        {
                            return false;
                        }

                        if (xAxis[bestEnd] > xAxis[bestStart])
                        {
                            ranges.Add(new AiPredictionRange
                            {
                                TimeFrom = xAxis[bestStart],
                                TimeTo = xAxis[bestEnd]
                            });
                        }
                    }
                }
                else
                {
                    // Without lenRef, the peak width in points comes from the minutes setting when
                    // fixed width is on, and otherwise from peakWidthPoints.
                    int effectivePeakWidthPoints = GetEffectivePeakWidthPoints(peakWidthPoints, peakWidthMinutes, xAxis, useFixedPeakWidth);
                    var segments = SelectPeakSegments(outputProb, signal, desiredCount, effectivePeakWidthPoints, minimumConfidence, useFixedPeakWidth, useQualityPostprocess);
                    foreach (ScoredIndexRange segment in segments.OrderBy(r => r.Start))
                    {
                        // Segments that are reversed, fall outside the x axis or have zero time
                        // span are skipped before their times are read.
                        if (segment.End < segment.Start || segment.Start < 0 || segment.End >= xAxis.Length || xAxis[segment.End] <= xAxis[segment.Start])
                        {
                            continue;
                        }

                        // Passing 0 minutes keeps the segment's own edges; a positive width
                        // re-centres the range to that width.
                        AiPredictionRange range = CreateAiPredictionRange(segment, xAxis, useFixedPeakWidth ? peakWidthMinutes : 0);
                        if (range.TimeTo > range.TimeFrom)
                        {
                            ranges.Add(range);
                        }
                    }
                }

                // Extra ranges are trimmed by keeping the earliest in time, not the highest
                // scoring.
                if (ranges.Count > desiredCount)
                {
                    ranges = ranges.OrderBy(r => r.TimeFrom).Take(desiredCount).ToList();
                }

                // The window filter runs after the trim, so fewer than desiredCount ranges can
                // remain even when more were found.
                ranges.RemoveAll(range => !InRetentionTimeSearchWindow(range, rtWindows));
                return ranges.Count > 0;
            }
        }

        /// <summary>
        /// Linearly interpolates the series onto targetLen evenly spaced x values from the first to
        /// the last point's X. The source index only moves forward, so the points must be in
        /// ascending X order; the whole walk then takes linear time. With targetLen 1 the single
        /// sample is taken at the first X.
        /// </summary>
        private static void ResampleChromatogram(
            CompoundData data,
            int targetLen,
            bool useRobustNormalization,
            out float[] signal,
            out double[] xAxis)
        {
            signal = new float[targetLen];
            xAxis = new double[targetLen];
            double minX = data.SeriesPoints[0].X;
            double maxX = data.SeriesPoints[data.SeriesPoints.Length - 1].X;
            int sourceIndex = 0;
            for (int i = 0; i < targetLen; i++)
            {
                // For example, with X from 0 to 10 and targetLen 11, sample i lies at x = i.
                double x = targetLen == 1 ? minX : minX + (maxX - minX) * i / (targetLen - 1);
                xAxis[i] = x;
                // The walk stops at Length - 2 so that sourceIndex + 1 stays a valid index. The
                // last sample is at the last X, so it never extrapolates past the data.
                while (sourceIndex < data.SeriesPoints.Length - 2 && data.SeriesPoints[sourceIndex + 1].X < x)
                {
                    sourceIndex++;
                }

                double x0 = data.SeriesPoints[sourceIndex].X;
                double y0 = data.SeriesPoints[sourceIndex].Y;
                double x1 = data.SeriesPoints[Math.Min(sourceIndex + 1, data.SeriesPoints.Length - 1)].X;
                double y1 = data.SeriesPoints[Math.Min(sourceIndex + 1, data.SeriesPoints.Length - 1)].Y;
                // Points with equal X would divide by zero, so the left point's Y is used.
                if (Math.Abs(x1 - x0) < 1e-12)
                {
                    signal[i] = (float)y0;
                    continue;
                }

                // For example, x0 2, y0 10, x1 4, y1 20 and x 3 give ratio 0.5 and a value of 15.
                double ratio = (x - x0) / (x1 - x0);
                signal[i] = (float)(y0 + (y1 - y0) * ratio);
            }

            // Normalization works in place on the resampled signal.
            if (useRobustNormalization)
            {
                NormalizeRobustP10P99(signal);
            }
        }

        /// <summary>
        /// Converts a width in minutes to a point count on the resampled axis. For example, 0.5
        /// minutes on 1001 points spanning 10 minutes gives round(0.5 * 1000 / 10) + 1 = 51. The
        /// result is clamped between 2 and the axis length. Invalid minutes, fixed width turned
        /// off, or a zero span fall back to the given count.
        /// </summary>
        private static int GetEffectivePeakWidthPoints(int fallbackPoints, double widthMinutes, double[] xAxis, bool useFixedPeakWidth)
        {
            if (useFixedPeakWidth &&
                !double.IsNaN(widthMinutes) &&
                !double.IsInfinity(widthMinutes) &&
                widthMinutes > 0 &&
                xAxis != null &&
                xAxis.Length > 1)
            {
                double spanMinutes = xAxis[xAxis.Length - 1] - xAxis[0];
                if (spanMinutes > 0)
                {
                    int width = (int)Math.Round(widthMinutes * (xAxis.Length - 1) / spanMinutes) + 1;
                    return Math.Max(2, Math.Min(xAxis.Length, width));
                }
            }

            return fallbackPoints;
        }

        /// <summary>
        /// Indices are clamped into the axis and end is kept at or after start. With a positive
        /// fixed width the range is re-centred on its midpoint, the width is capped at the axis
        /// span, and the range is slid inward at either edge. For example, on an axis from 0 to 10,
        /// a segment from 0.1 to 0.3 with width 0.5 centres at 0.2, starts at -0.05, and is shifted
        /// to 0 to 0.5.
        /// </summary>
        private static AiPredictionRange CreateAiPredictionRange(ScoredIndexRange segment, double[] xAxis, double fixedWidthMinutes)
        {
            int start = Math.Max(0, Math.Min(xAxis.Length - 1, segment.Start));
            int end = Math.Max(start, Math.Min(xAxis.Length - 1, segment.End));
            double timeFrom = xAxis[start];
            double timeTo = xAxis[end];

            if (!double.IsNaN(fixedWidthMinutes) &&
                !double.IsInfinity(fixedWidthMinutes) &&
                fixedWidthMinutes > 0)
            {
                double xMin = xAxis[0];
                double xMax = xAxis[xAxis.Length - 1];
                double width = Math.Min(fixedWidthMinutes, Math.Max(0, xMax - xMin));
                double center = (timeFrom + timeTo) * 0.5;
                timeFrom = center - width * 0.5;
                timeTo = timeFrom + width;
                if (timeFrom < xMin)
                {
                    timeFrom = xMin;
                    timeTo = xMin + width;
                }
                if (timeTo > xMax)
                {
                    timeTo = xMax;
                    timeFrom = xMax - width;
                }
            }

            return new AiPredictionRange
            {
                TimeFrom = timeFrom,
                TimeTo = timeTo
            };
        }

        /// <summary>
        /// Shifts the signal down by the 10th percentile of its finite values and clips negatives
        /// to zero. It then divides by the 99th percentile of the shifted values and clips to 0 to
        /// 4. For example, with offset 2 and scale 8, a value of 10 becomes 1.0 and a value of 50
        /// becomes 4 rather than 6. Non-finite samples are set to the offset, so they end as 0.
        /// </summary>
        private static void NormalizeRobustP10P99(float[] signal)
        {
            if (signal == null || signal.Length == 0)
            {
                return;
            }

            double[] finiteValues = signal
                .Where(v => !float.IsNaN(v) && !float.IsInfinity(v))
                .Select(v => (double)v)
                .OrderBy(v => v)
                .ToArray();
            // When no value is finite, the whole signal becomes zeros.
            if (finiteValues.Length == 0)
            {
                Array.Clear(signal, 0, signal.Length);
                return;
            }

            double offset = CalculatePercentile(finiteValues, 0.10);
            double[] shiftedPositive = new double[signal.Length];
            for (int i = 0; i < signal.Length; i++)
            {
                double value = signal[i];
                if (double.IsNaN(value) || double.IsInfinity(value))
                {
                    value = offset;
                }

                shiftedPositive[i] = Math.Max(0.0, value - offset);
            }

            double[] sortedShifted = shiftedPositive.OrderBy(v => v).ToArray();
            double scale = CalculatePercentile(sortedShifted, 0.99);
            // A near-zero 99th percentile means at least 99 percent of the samples sit at or below
            // the offset, so the maximum is used as the scale instead.
            if (scale <= 1e-12)
            {
                scale = sortedShifted.Length > 0 ? sortedShifted[sortedShifted.Length - 1] : 0;
            }

            // A still-zero scale means the signal is flat, and it is zeroed rather than divided by
            // nearly nothing.
            if (scale <= 1e-12)
            {
                Array.Clear(signal, 0, signal.Length);
                return;
            }

            for (int i = 0; i < signal.Length; i++)
            {
                signal[i] = (float)Math.Max(0.0, Math.Min(4.0, shiftedPositive[i] / scale));
            }
        }

        /// <summary>
        /// Sorts a copy of the values and returns the interpolated midpoint; empty or null input
        /// gives 0.
        /// </summary>
        private static double CalculateMedian(IList<double> values)
        {
            if (values == null || values.Count == 0)
            {
                return 0;
            }

            return CalculatePercentile(values.OrderBy(value => value).ToArray(), 0.5);
        }

        /// <summary>
        /// The input must already be sorted ascending. The fraction is clamped to 0 to 1 and the
        /// result is interpolated linearly between neighbouring ranks. For example, [1, 2, 3, 4, 5]
        /// at 0.1 gives position 0.4 and returns 1 * 0.6 + 2 * 0.4 = 1.4.
        /// </summary>
        private static double CalculatePercentile(IList<double> sortedValues, double fraction)
        {
            if (sortedValues == null || sortedValues.Count == 0)
            {
                return 0;
            }
            if (sortedValues.Count == 1)
            {
                return sortedValues[0];
            }

            double position = Math.Max(0.0, Math.Min(1.0, fraction)) * (sortedValues.Count - 1);
            int lower = (int)Math.Floor(position);
            int upper = Math.Min(sortedValues.Count - 1, lower + 1);
            double ratio = position - lower;
            return sortedValues[lower] * (1.0 - ratio) + sortedValues[upper] * ratio;
        }

        /// <summary>
        /// An explicit output_kind of logits or probabilities wins. Otherwise the two listed
        /// version strings are treated as logits, and anything else is LegacyAuto. Both checks
        /// ignore case and surrounding spaces.
        /// </summary>
        private static AiOutputKind ResolveAiOutputKind(string outputKind, string version)
        {
            outputKind = (outputKind ?? "").Trim();
            if (string.Equals(outputKind, "logits", StringComparison.OrdinalIgnoreCase))
            {
                return AiOutputKind.Logits;
            }
            if (string.Equals(outputKind, "probabilities", StringComparison.OrdinalIgnoreCase))
            {
                return AiOutputKind.Probabilities;
            }

            version = (version ?? "").Trim();
            if (string.Equals(version, "unet1d_wpf_headless_v3", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(version, "unet1d_directml_onnx_v1_3", StringComparison.OrdinalIgnoreCase))
            {
                return AiOutputKind.Logits;
            }

            return AiOutputKind.LegacyAuto;
        }

        private static float[] ConvertToProbability(InferenceSession session, float[] values)
        {
            AiOutputKind outputKind = ResolveAiOutputKind(
                GetOnnxMetadataString(session, "output_kind", ""),
                GetOnnxMetadataString(session, "version", ""));

            // In LegacyAuto the output counts as probabilities only if every value lies in 0 to 1.
            // A single value outside that range makes the whole array go through the sigmoid.
            bool alreadyProb = outputKind == AiOutputKind.Probabilities ||
                (outputKind == AiOutputKind.LegacyAuto && values.All(v => v >= 0f && v <= 1f));
            if (alreadyProb)
            {
                return values;
            }

            // A new array is returned, so the caller's input is not changed. For example, a logit
            // of 0 maps to 0.5 and a logit of 2 maps to about 0.881.
            var probs = new float[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                double sig = 1.0 / (1.0 + Math.Exp(-values[i]));
                probs[i] = (float)sig;
            }
            return probs;
        }

        /// <summary>
        /// Scans runs of values at or above the threshold and keeps the run with the largest
        /// probability sum. A strict greater-than means that on a tie the earlier run is kept.
        /// Returns false, with start and end set to 0, when no value reaches the threshold.
        /// </summary>
        private static bool FindBestThresholdSegment(float[] prob, float threshold, out int start, out int end)
        {
            start = 0;
            end = 0;
            int bestStart = -1;
            int bestEnd = -1;
            double bestScore = -1.0;

            int i = 0;
            while (i < prob.Length)
            {
                while (i < prob.Length && prob[i] < threshold)
                {
                    i++;
                }
                if (i >= prob.Length)
                {
                    break;
                }

                int segStart = i;
                double score = 0.0;
                while (i < prob.Length && prob[i] >= threshold)
                {
                    score += prob[i];
                    i++;
                }
                int segEnd = i - 1;
                if (score > bestScore)
                {
                    bestScore = score;
                    bestStart = segStart;
                    bestEnd = segEnd;
                }
            }

            if (bestStart < 0)
            {
                return false;
            }

            start = bestStart;
            end = bestEnd;
            return true;
        }

        /// <summary>
        /// Returns every run at or above the threshold that is at least max(2, length / 2048)
        /// points long. For example, 4096 points need 2 and 8192 points need 4, so single-point
        /// spikes are always dropped.
        /// </summary>
        private static List<Tuple<int, int>> FindThresholdSegments(float[] prob, float threshold)
        {
            var segments = new List<Tuple<int, int>>();
            if (prob == null || prob.Length == 0)
            {
                return segments;
            }

            int minPoints = Math.Max(2, prob.Length / 2048);
            int i = 0;
            while (i < prob.Length)
            {
                while (i < prob.Length && prob[i] < threshold)
                {
                    i++;
                }
                if (i >= prob.Length)
                {
                    break;
                }

                int start = i;
                while (i < prob.Length && prob[i] >= threshold)
                {
                    i++;
                }
                int end = i - 1;
                if (end - start + 1 >= minPoints)
                {
                    segments.Add(Tuple.Create(start, end));
                }
            }

            return segments;
        }

        /// <summary>
        /// Works like FindThresholdSegments, but scores each run as its mean probability plus 0.01
        /// * ln(length + 1). For example, 9 points averaging 0.8 score about 0.823. The length
        /// bonus is small, so the mean dominates and only close means are decided by length.
        /// </summary>
        private static List<ScoredIndexRange> FindScoredThresholdSegments(float[] prob, float threshold)
        {
            var segments = new List<ScoredIndexRange>();
            if (prob == null || prob.Length == 0)
            {
                return segments;
            }

            int minPoints = Math.Max(2, prob.Length / 2048);
            int i = 0;
            while (i < prob.Length)
            {
                while (i < prob.Length && prob[i] < threshold)
                {
                    i++;
                }
                if (i >= prob.Length)
                {
                    break;
                }

                int start = i;
                double sum = 0.0;
                while (i < prob.Length && prob[i] >= threshold)
                {
                    sum += prob[i];
                    i++;
                }
                int end = i - 1;
                int length = end - start + 1;
                if (length >= minPoints)
                {
                    double average = sum / Math.Max(1, length);
                    segments.Add(new ScoredIndexRange
                    {
                        Start = start,
                        End = end,
                        Score = average + Math.Log(length + 1.0) * 0.01
                    });
                }
            }

            return segments;
        }

        /// <summary>
        /// Without quality postprocessing, runs are collected at six falling thresholds and
        /// duplicates are merged. Non-overlapping runs are then chosen greedily by score. If too
        /// few are found, fixed-width windows around probability maxima fill the gap.
        /// </summary>
        private static List<ScoredIndexRange> SelectPeakSegments(
            float[] prob,
            float[] signal,
            int desiredPeakCount,
            int peakWidthPoints,
            double minimumConfidence,
            bool useFixedPeakWidth,
            bool useQualityPostprocess)
        {
            if (useQualityPostprocess)
            {
                return SelectConfidentPeakSegments(prob, signal, desiredPeakCount, peakWidthPoints, minimumConfidence, useFixedPeakWidth);
            }

            var candidates = new List<ScoredIndexRange>();
            // Lower thresholds widen a run's edges, so one peak can add several nested candidates;
            // the overlap check later keeps only one of them.
            float[] thresholds = { 0.50f, 0.45f, 0.40f, 0.35f, 0.30f, 0.25f };
            foreach (float threshold in thresholds)
            {
                foreach (ScoredIndexRange segment in FindScoredThresholdSegments(prob, threshold))
                {
                    AddUniqueCandidate(candidates, segment);
                }
            }

            List<ScoredIndexRange> selected = SelectNonOverlappingCandidates(candidates, desiredPeakCount);
            // The windows added here keep the segments already selected and add new ones only
            // where they do not overlap.
            if (selected.Count < desiredPeakCount)
            {
                int topWidth = EstimatePeakWidth(selected, peakWidthPoints, prob.Length);
                selected = FindTopProbabilityWindows(selected, prob, signal, desiredPeakCount, topWidth);
            }

            return selected.OrderBy(r => r.Start).ToList();
        }

        /// <summary>
        /// Uses one threshold, the minimum confidence clamped to 0.01 to 0.99. Without fixed width
        /// the selected runs are returned as found. With fixed width each run is re-centred on its
        /// peak with a common width. Runs are processed from highest score down, so when widened
        /// windows collide the higher-scored run keeps its place.
        /// </summary>
        private static List<ScoredIndexRange> SelectConfidentPeakSegments(
            float[] prob,
            float[] signal,
            int desiredPeakCount,
            int peakWidthPoints,
            double minimumConfidence,
            bool useFixedPeakWidth)
        {
            if (prob == null || prob.Length == 0 || desiredPeakCount <= 0)
            {
                return new List<ScoredIndexRange>();
            }

            float threshold = (float)Math.Max(0.01, Math.Min(0.99, minimumConfidence));
            List<ScoredIndexRange> candidates = FindScoredThresholdSegments(prob, threshold);
            List<ScoredIndexRange> selected = SelectNonOverlappingCandidates(candidates, desiredPeakCount);
            if (!useFixedPeakWidth || peakWidthPoints <= 1 || selected.Count == 0)
            {
                return selected.OrderBy(range => range.Start).ToList();
            }

            int width = EstimatePeakWidth(selected, peakWidthPoints, prob.Length);
            var result = new List<ScoredIndexRange>();
            foreach (ScoredIndexRange segment in selected.OrderByDescending(range => range.Score))
            {
                int center = FindPeakCenter(segment, prob, signal);
                // For example, center 100 with width 21 gives start 90 and end 110. Near the end
                // the window is shifted left so it keeps its full width; EstimatePeakWidth caps
                // the width at the array length, so start stays at or above 0.
                int start = Math.Max(0, center - width / 2);
                if (start + width > prob.Length)
                {
                    start = prob.Length - width;
                }
                int end = Math.Min(prob.Length - 1, start + width - 1);
                var normalized = new ScoredIndexRange
                {
                    Start = start,
                    End = end,
                    Score = ScoreRange(prob, signal, start, end)
                };

                // Each widened window is scored again with ScoreRange, and one that overlaps a
                // window already kept is dropped.
                if (!result.Any(existing => RangesOverlap(existing, normalized)))
                {
                    result.Add(normalized);
                }
            }

            return result.OrderBy(range => range.Start).ToList();
        }

        /// <summary>
        /// Picks the index with the highest probability weighted by 1 plus the signal clamped to 0
        /// to 4, so weights run from 1 to 5; the first index wins a tie. For example, prob 0.6 with
        /// signal 1 scores 1.2 and beats prob 0.9 with signal 0 at 0.9.
        /// </summary>
        private static int FindPeakCenter(ScoredIndexRange segment, float[] prob, float[] signal)
        {
            int start = Math.Max(0, segment.Start);
            int end = Math.Min(prob.Length - 1, segment.End);
            int bestIndex = start;
            double best = double.NegativeInfinity;
            for (int i = start; i <= end; i++)
            {
                double signalWeight = signal != null && i < signal.Length ? 1.0 + Math.Max(0.0, Math.Min(4.0, signal[i])) : 1.0;
                double value = prob[i] * signalWeight;
                if (value > best)
                {
                    best = value;
                    bestIndex = i;
                }
            }
            return bestIndex;
        }

        /// <summary>
        /// Ranges with identical bounds are merged, and the existing object keeps the higher score;
        /// its score is changed in place. Null or reversed candidates are ignored.
        /// </summary>
        private static void AddUniqueCandidate(List<ScoredIndexRange> candidates, ScoredIndexRange candidate)
        {
            if (candidate == null || candidate.End < candidate.Start)
            {
                return;
            }

            foreach (ScoredIndexRange existing in candidates)
            {
                if (existing.Start == candidate.Start && existing.End == candidate.End)
                {
                    if (candidate.Score > existing.Score)
                    {
                        existing.Score = candidate.Score;
                    }
                    return;
                }
            }

            candidates.Add(candidate);
        }

        /// <summary>
        /// Greedy choice by score, with the wider range first on a tie. Chosen ranges are copied,
        /// so later changes to a selected range do not touch the candidate list.
        /// </summary>
        private static List<ScoredIndexRange> SelectNonOverlappingCandidates(List<ScoredIndexRange> candidates, int desiredPeakCount)
        {
            var selected = new List<ScoredIndexRange>();
            foreach (ScoredIndexRange candidate in candidates.OrderByDescending(r => r.Score).ThenByDescending(r => r.End - r.Start))
            {
                if (selected.Count >= desiredPeakCount)
                {
                    break;
                }
                if (selected.Any(r => RangesOverlap(r, candidate)))
                {
                    continue;
                }
                selected.Add(new ScoredIndexRange
                {
                    Start = candidate.Start,
                    End = candidate.End,
                    Score = candidate.Score
                });
            }
            return selected;
        }

        /// <summary>
        /// Bounds are inclusive, so ranges sharing one index, such as 10 to 20 and 20 to 30, count
        /// as overlapping.
        /// </summary>
        private static bool RangesOverlap(ScoredIndexRange a, ScoredIndexRange b)
        {
            return a.Start <= b.End && b.Start <= a.End;
        }

        /// <summary>
        /// Uses peakWidthPoints when it is positive, otherwise the rounded mean length of the
        /// selected ranges, otherwise length / 128 with a minimum of 3. For example, 1024 points
        /// with nothing selected give 8. The result is clamped between 2 and the signal length.
        /// </summary>
        private static int EstimatePeakWidth(List<ScoredIndexRange> selected, int peakWidthPoints, int signalLength)
        {
            int width = peakWidthPoints;
            if (width <= 0 && selected != null && selected.Count > 0)
            {
                width = (int)Math.Round(selected.Average(r => Math.Max(1, r.End - r.Start + 1)));
            }
            if (width <= 0)
            {
                width = Math.Max(3, signalLength / 128);
            }
            return Math.Max(2, Math.Min(width, Math.Max(2, signalLength)));
        }

        /// <summary>
        /// Copies the ranges already selected, then places windows of the given width around local
        /// maxima, highest probability first, skipping overlaps until the count is reached. It
        /// finally keeps the highest-scoring desiredPeakCount and sorts them by start.
        /// </summary>
        private static List<ScoredIndexRange> FindTopProbabilityWindows(
            List<ScoredIndexRange> selected,
            float[] prob,
            float[] signal,
            int desiredPeakCount,
            int width)
        {
            var result = new List<ScoredIndexRange>();
            if (selected != null)
            {
                result.AddRange(selected.Select(r => new ScoredIndexRange { Start = r.Start, End = r.End, Score = r.Score }));
            }

            if (prob == null || prob.Length == 0 || desiredPeakCount <= 0)
            {
                return result;
            }

            // Capping the width at the array length keeps the shifted start at or above 0.
            width = Math.Max(2, Math.Min(width, prob.Length));
            foreach (int peakIndex in GetLocalMaxima(prob))
            {
                if (result.Count >= desiredPeakCount)
                {
                    break;
                }

                int start = Math.Max(0, peakIndex - width / 2);
                if (start + width > prob.Length)
                {
                    start = prob.Length - width;
                }
                int end = start + width - 1;
                var candidate = new ScoredIndexRange
                {
                    Start = start,
                    End = end,
                    Score = ScoreRange(prob, signal, start, end)
                };

                if (!result.Any(r => RangesOverlap(r, candidate)))
                {
                    result.Add(candidate);
                }
            }

            return result.OrderByDescending(r => r.Score).Take(desiredPeakCount).OrderBy(r => r.Start).ToList();
        }

        /// <summary>
        /// Returns interior points that are at least as high as both neighbours, so a flat plateau
        /// yields several indices. For three or more points the endpoints are never included.
        /// Shorter arrays, or arrays with no interior maximum such as strictly rising ones, return
        /// every index. The list is ordered by probability, highest first.
        /// </summary>
        private static List<int> GetLocalMaxima(float[] prob)
        {
            var maxima = new List<int>();
            if (prob == null || prob.Length == 0)
            {
                return maxima;
            }

            if (prob.Length < 3)
            {
                for (int i = 0; i < prob.Length; i++)
                {
                    maxima.Add(i);
                }
            }
            else
            {
                for (int i = 1; i < prob.Length - 1; i++)
                {
                    if (prob[i] >= prob[i - 1] && prob[i] >= prob[i + 1])
                    {
                        maxima.Add(i);
                    }
                }
            }

            if (maxima.Count == 0)
            {
                for (int i = 0; i < prob.Length; i++)
                {
                    maxima.Add(i);
                }
            }

            return maxima.OrderByDescending(i => prob[i]).ToList();
        }

        /// <summary>
        /// Sums the probabilities over the clamped range and subtracts 0.05 for each point whose
        /// signal is zero or below. For example, 10 points at 0.8 with 2 zero-signal points score
        /// 8.0 - 0.1 = 7.9.
        /// </summary>
        private static double ScoreRange(float[] prob, float[] signal, int start, int end)
        {
            double score = 0.0;
            start = Math.Max(0, start);
            end = Math.Min(prob.Length - 1, end);
            for (int i = start; i <= end; i++)
            {
                score += prob[i];
                if (signal != null && i < signal.Length && signal[i] <= 0f)
                {
                    score -= 0.05;
                }
            }
            return score;
        }
    }
}
