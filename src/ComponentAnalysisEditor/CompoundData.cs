/*
 * Holds one compound's chromatogram trace together with the peak ranges picked on it, turns each
 * range into peak metrics, and keeps a judgement code (Ja) and status text in step with those
 * metrics. Callers pass ranges to AddArea, RecalculateAreasFromCurrentRanges or ShiftAreas.
 * CreateAreaData measures each range with CalculateAll over the quantitation points and stores the
 * result as an AreaData. ApplyAreasToSummary then copies the first area into the flat summary
 * properties, and judgement is re-run either through the owning Sample or locally. Area times are
 * display times, and subtracting Alignment turns them into the raw X values of SeriesPoints. When
 * PeakConcentrationStore asks for deferral, the earlier Ja codes are snapshotted and reused
 * instead of recomputed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Arction.Wpf.Charting;


namespace ComponentAnalysisEditor
{
    /// <summary>
    /// Keeps two views of the peak selection: the Areas list, and the summary properties (TimeFrom,
    /// Integral, Ja and the rest), which mirror Areas[0] after ApplyAreasToSummary. Code that edits
    /// Areas directly must call ApplyAreasToSummary, or the two views drift apart.
    /// </summary>
    public class CompoundData
    {
        /// <summary>
        /// Backing store for SeriesPoints; the setter also invalidates the processed-point cache.
        /// </summary>
        private SeriesPoint[] seriesPoints;
        /// <summary>
        /// Cached output of UIManager.CreateProcessedChromatogramPoints; it is rebuilt lazily by
        /// GetProcessedChromatogramPoints.
        /// </summary>
        private SeriesPoint[] processedSeriesPoints;
        /// <summary>
        /// The SeriesPoints array the cache was built from, compared by reference to detect that a
        /// different trace was assigned.
        /// </summary>
        private SeriesPoint[] processedSeriesPointsSource;
        /// <summary>
        /// Ja codes captured by the first BeginDeferredJudgementChange in a run, one per area or a
        /// single summary code. Null means no snapshot is held.
        /// </summary>
        private string[] deferredJudgementColors;
        /// <summary>
        /// Starts as NaN because NaN never compares equal, so the first cache check always
        /// rebuilds.
        /// </summary>
        private double processedSeriesPointsSigma = double.NaN;
        private double processedSeriesPointsSaturation = double.NaN;

        /// <summary>
        /// The first entry feeds the summary properties; the count is capped by TrimAreasToLimit to
        /// the configured maximum, clamped to 1..20.
        /// </summary>
        public List<AreaData> Areas { get; set; } = new List<AreaData>();

        /// <summary>
        /// Never null, because the Status setter turns null into an empty string.
        /// </summary>
        private string status = "";

        /// <summary>
        /// Zeroes every measurement and starts Ja and Intensity_threshold as the string "0", which
        /// later code treats as the no-judgement code and a disabled threshold.
        /// </summary>
        public CompoundData(Compound conpound)
        {
            this.Compound = conpound;

            TimeFrom = 0;
            TimeTo = 0;
            Integral = 0;
            RT = 0;
            Maxvalue = 0;
            RT_From = 0;
            RT_To = 0;
            RT_From_y = 0;
            RT_To_y = 0;
            Peak_Width = 0;
            Baseline = 0;
            Alignment = 0;
            Alignmentt = 0;
            Y_Alignment = 0;
            Y_Alignmentt = 0;
            Comment = "";
            Comment2 = "";
            Status = "";
            AdditionalComments = new List<string>();
            Ja = "0";
            Q1 = "";
            Q2 = "";
            Q3 = "";
            Chromato_color = "";
            Chromato_line = 1;
            Smoothing = 0;
            ISTD = "";
            Samplename = "";
            Area_value = "";
            Intensity_threshold = "0";
            Samplename = "";
            Calib = "";
            IsChecked = false;
        }

        /// <summary>
        /// Assigned only here, because the setter is private; a MemberwiseClone copy shares the
        /// same Compound reference.
        /// </summary>
        public Compound Compound { get; private set; }

        internal CompoundData CopyForAnalysis(bool copyTrace)
        {
            // MemberwiseClone copies every field shallowly, including the caches and the deferred
            // snapshot array, so the lines below replace the mutable references the copy must not
            // share.
            CompoundData copy = (CompoundData)MemberwiseClone();

            // Assigning through the SeriesPoints setter clears the copy's processed cache, so the
            // copy rebuilds it lazily. With copyTrace false, the copy points at the same array as
            // this instance.
            copy.SeriesPoints = copyTrace && SeriesPoints != null ? (SeriesPoint[])SeriesPoints.Clone() : SeriesPoints;
            // Each area gets its own AreaData.CopyForAnalysis copy; null entries stay null, and a
            // null list stays null.
            copy.Areas =
                Areas == null
                ? null
                : Areas.Select(area => area?.CopyForAnalysis()).ToList();
            copy.AdditionalComments =
                AdditionalComments == null
                ? null
                : new List<string>(AdditionalComments);
            // Without an owner, ReevaluatePeakJudgementGroup on the copy falls through to a local
            // ReevaluatePeakJudgements instead of notifying a Sample.
            copy.OwnerSample = null;
            // The private setter means only CopyForAnalysis can produce an instance flagged as a
            // working copy.
            copy.IsAnalysisWorkingCopy = true;

            return copy;
        }

        public SeriesPoint[] SeriesPoints
        {
            get => seriesPoints;

            set
            {
                seriesPoints = value;
                // Any new trace, even the same array assigned again, drops the processed result
                // and resets the sigma and saturation keys to NaN to force a rebuild.
                processedSeriesPoints = null;
                processedSeriesPointsSource = null;
                processedSeriesPointsSigma = double.NaN;
                processedSeriesPointsSaturation = double.NaN;
            }
        }

        /// <summary>
        /// Returns the smoothed and saturation-processed trace, rebuilding it only when the trace
        /// reference or either configuration value has changed since the last build.
        /// </summary>
        internal SeriesPoint[] GetProcessedChromatogramPoints()
        {
            // Null or empty traces are returned as they are, with no processing and no caching.
            if (SeriesPoints == null || SeriesPoints.Length == 0)
            {
                return SeriesPoints;
            }

            // Settings are read on every call, so changing the smoothing sigma or saturation
            // intensity in AppConfig triggers a rebuild on the next request.
            double smoothSigma = AppConfig.GetSmoothSigma();
            double saturationIntensity = AppConfig.GetSaturationIntensity();

            // The trace check compares references, so changing values inside the same array does
            // not trigger a rebuild; only assigning SeriesPoints does, and that clears the cache.
            if (processedSeriesPoints == null ||
                processedSeriesPointsSource != SeriesPoints ||
                processedSeriesPointsSigma != smoothSigma ||
                processedSeriesPointsSaturation != saturationIntensity)
            {
                processedSeriesPoints = UIManager.CreateProcessedChromatogramPoints(
                    SeriesPoints,
                    saturationIntensity,
                    smoothSigma);
                processedSeriesPointsSource = SeriesPoints;
                processedSeriesPointsSigma = smoothSigma;
                processedSeriesPointsSaturation = saturationIntensity;
            }

            return processedSeriesPoints;
        }

        /// <summary>
        /// Chooses between processed and raw points for measurement. Range checks, minimum
        /// intensity, CalculateAll and the width calculation use this choice, while
        /// HasPointAboveRawThreshold and judgement evaluation read raw SeriesPoints.
        /// </summary>
        private SeriesPoint[] GetQuantitationSeriesPoints()
        {
            return AppConfig.GetUseProcessedChromatogramForQuantitation()
                ? GetProcessedChromatogramPoints()
                : SeriesPoints;
        }

        /// <summary>
        /// Set by most edit paths and cleared only by ClearPeakSelection. It lets judgement run
        /// even when no range is present.
        /// </summary>
        internal bool PeakJudgementTouched { get; set; }

        /// <summary>
        /// True when the summary range or any non-null area has TimeTo strictly above TimeFrom. For
        /// example, TimeFrom 2.0 and TimeTo 2.0 gives a zero-width range and does not count.
        /// </summary>
        internal bool HasPeakRange
        {
            get
            {
                return TimeTo > TimeFrom ||
                       (Areas != null && Areas.Any(area => area != null && area.TimeTo > area.TimeFrom));
            }
        }

        /// <summary>
        /// Gate for judgement: without a touched flag or a real range, ReevaluatePeakJudgementsCore
        /// resets every code to "0".
        /// </summary>
        internal bool HasPeakJudgementInput
        {
            get { return PeakJudgementTouched || HasPeakRange; }
        }

        internal bool IsAnalysisWorkingCopy { get; private set; }

        /// <summary>
        /// Returns whether judgement for this compound is deferred. If it is not, any old snapshot
        /// is dropped. If it is, the current codes are captured once and the store is told that
        /// judgement changed. Callers must invoke this before changing Areas so the snapshot holds
        /// the earlier codes.
        /// </summary>
        internal bool BeginDeferredJudgementChange()
        {
            if (!PeakConcentrationStore.ShouldDeferJudgement(this, PeakJudgementSettings.Current))
            {
                ClearDeferredJudgementColors();
                return false;
            }

            // Only the first call in a deferred run takes the snapshot, so repeated edits keep the
            // codes from before the first edit until ClearDeferredJudgementColors runs.
            if (deferredJudgementColors == null)
            {
                // Null areas or null codes are recorded as "0". With no areas, the summary Ja is
                // stored as the single entry at index 0.
                deferredJudgementColors = Areas != null && Areas.Count > 0
                    ? Areas.Select(area => area?.Ja ?? "0").ToArray()
                    : new[] { Ja ?? "0" };
            }

            PeakConcentrationStore.MarkJudgementChanged(this);
            return true;
        }

        /// <summary>
        /// Returns "0" when there is no snapshot or the index is out of range. For example, with
        /// two snapshotted codes, a third area added at index 2 gets "0".
        /// </summary>
        internal string GetDeferredJudgementColor(int index)
        {
            if (deferredJudgementColors == null || index < 0 || index >= deferredJudgementColors.Length)
            {
                return "0";
            }

            return deferredJudgementColors[index];
        }

        internal void ClearDeferredJudgementColors()
        {
            deferredJudgementColors = null;
        }

        /// <summary>
        /// Marks the compound as touched and sets code "4" only when judgement is not deferred;
        /// under deferral the existing code is left alone.
        /// </summary>
        internal void SetUnselectedPeakJudgement()
        {
            bool usesDeferredJudgement = BeginDeferredJudgementChange();
            PeakJudgementTouched = true;
            if (!usesDeferredJudgement)
            {
                Ja = "4";
            }
        }

        /// <summary>
        /// Display-time bounds of the first area, copied in by ApplyAreasToSummary and zeroed by
        /// the clear paths.
        /// </summary>
        public double TimeFrom { get; set; }
        public double TimeMiddle { get; set; }
        public double TimeTo { get; set; }
        public double Integral { get; set; }
        public double RT { get; set; }
        public double Maxvalue { get; set; }
        public double RT_From { get; set; }
        public double RT_To { get; set; }
        public double RT_From_y { get; set; }
        public double RT_To_y { get; set; }
        public double Peak_Width { get; set; }
        public double Baseline { get; set; }
        public int Hantei { get; set; }
        public string Comment { get; set; }
        public string Comment2 { get; set; }

        /// <summary>
        /// The setter is internal, so only code in this assembly changes the status, mostly through
        /// ApplyPeakJudgementResults.
        /// </summary>
        public string Status
        {
            get => status;

            internal set
            {
                status = value ?? "";
            }
        }

        public List<string> AdditionalComments { get; set; }

        /// <summary>
        /// When set, peak judgement is re-run through the Sample's group logic instead of only for
        /// this compound.
        /// </summary>
        internal Sample OwnerSample { get; set; }

        public string Ja { get; set; }

        public string Q1 { get; set; }

        // The transition m/z the data carries, or null so callers fall back to the declared one.
        internal string TransitionMzQ1 => string.IsNullOrWhiteSpace(Q1) ? null : Q1;
        internal string TransitionMzQ3 => string.IsNullOrWhiteSpace(Q3) ? null : Q3;
        public string Q2 { get; set; }
        public string Q3 { get; set; }
        public bool XicTimeAxisAligned { get; set; }

        public string Chromato_color { get; set; }
        /// <summary>
        /// Offset between raw trace X and display time: display time equals raw X plus Alignment.
        /// </summary>
        public double Alignment { get; set; }
        public double Alignmentt { get; set; }
        public double Y_Alignment { get; set; }
        public double Y_Alignmentt { get; set; }
        public int Smoothing { get; set; }
        public int Chromato_line { get; set; }

        public string ISTD { get; set; }
        public string Samplename { get; set; }
        public string Area_value { get; set; }
        public string Intensity_threshold { get; set; }
        public string Calib { get; set; }
        public bool IsChecked { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Returns the configured value without clamping; TrimAreasToLimit applies the 1..20
        /// bounds.
        /// </summary>
        public static int GetConfiguredMaxAreaCount()
        {
            return AppConfig.GetMaxPeakCount();
        }

        /// <summary>
        /// Trims and compares without regard to case, so " Above Baseline " matches and null does
        /// not.
        /// </summary>
        public static bool IsDeprecatedAboveBaselineAreaValue(string areaValue)
        {
            var normalized = (areaValue ?? "").Trim();
            return normalized.Equals("above_baseline", StringComparison.OrdinalIgnoreCase) ||
                   normalized.Equals("above baseline", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Public access to the private normalisation, so callers store the same canonical area
        /// mode that CreateAreaData uses.
        /// </summary>
        public static string NormalizeAreaValueForUse(string areaValue)
        {
            return NormalizeAreaValue(areaValue);
        }

        /// <summary>
        /// Rewrites the deprecated area mode to "above_zero" on every summary and area of the given
        /// samples and returns how many values were changed. For example, one compound whose
        /// summary and two areas all use the old value adds 3. A null sample list returns 0.
        /// </summary>
        public static int ReplaceDeprecatedAboveBaselineAreaValues(IEnumerable<Sample> samples)
        {
            int replaced = 0;
            if (samples == null)
            {
                return replaced;
            }

            foreach (var sample in samples)
            {
                if (sample == null || sample.Data == null)
                {
                    continue;
                }

                foreach (var data in sample.Data)
                {
                    if (data == null)
                    {
                        continue;
                    }

                    bool replacedInRange = false;
                    // Taken before any rewrite, so it records whether this compound had areas to
                    // start with.
                    bool hasAreas = data.Areas != null && data.Areas.Count > 0;

                    if (IsDeprecatedAboveBaselineAreaValue(data.Area_value))
                    {
                        // The zero-based mode needs no start or end baseline intensity, so both
                        // are reset to 0.
                        data.Area_value = "above_zero";
                        data.RT_From_y = 0;
                        data.RT_To_y = 0;
                        replaced++;
                        replacedInRange = true;
                    }

                    if (hasAreas)
                    {
                        foreach (var area in data.Areas)
                        {
                            if (area == null || !IsDeprecatedAboveBaselineAreaValue(area.Area_value))
                            {
                                continue;
                            }

                            area.Area_value = "above_zero";
                            area.RT_From_y = 0;
                            area.RT_To_y = 0;
                            replaced++;
                            replacedInRange = true;
                        }
                    }

                    // The summary is rebuilt from Areas[0] only when areas exist, so a
                    // summary-only rewrite keeps its other measured values as they were.
                    if (replacedInRange && hasAreas)
                    {
                        data.ApplyAreasToSummary();
                    }
                }
            }

            return replaced;
        }

        public void TrimAreasToConfiguredLimit()
        {
            TrimAreasToLimit(GetConfiguredMaxAreaCount());
        }

        /// <summary>
        /// Clamps the limit to 1..20 and removes areas from the end, so the earliest-added areas
        /// survive. For example, a limit of 0 keeps one area and a limit of 50 keeps up to twenty.
        /// </summary>
        public void TrimAreasToLimit(int maxCount)
        {
            if (Areas == null)
            {
                Areas = new List<AreaData>();
            }

            // The 20 cap is applied here, so every caller of TrimAreasToLimit, including the
            // configured path, is bounded by it.
            maxCount = Math.Max(1, Math.Min(maxCount, 20));
            if (Areas.Count > maxCount)
            {
                Areas.RemoveRange(maxCount, Areas.Count - maxCount);
            }
        }

        private double ToRawTime(double displayTime)
        {
            return displayTime - Alignment;
        }

        /// <summary>
        /// Zero stays zero, so an empty result from CalculateAll is not shifted to the Alignment
        /// value. With Alignment 0.5, raw 3.2 becomes 3.7 while raw 0 stays 0.
        /// </summary>
        private double ToDisplayTime(double rawTime)
        {
            if (rawTime == 0)
            {
                return 0;
            }
            return rawTime + Alignment;
        }

        /// <summary>
        /// Turns a display range into raw X bounds and swaps them if reversed, so the point scans
        /// below can assume from is not above to.
        /// </summary>
        private void ToRawRange(ref double from, ref double to)
        {
            from = ToRawTime(from);
            to = ToRawTime(to);
            if (to < from)
            {
                double tmp = from;
                from = to;
                to = tmp;
            }
        }

        /// <summary>
        /// Shifts only the time slots: RT (0), RT_From (3) and RT_To (5). The intensity and area
        /// slots stay untouched.
        /// </summary>
        private void ApplyDisplayAlignment(double[] ans)
        {
            if (ans == null)
            {
                return;
            }

            ans[0] = ToDisplayTime(ans[0]);
            ans[3] = ToDisplayTime(ans[3]);
            ans[5] = ToDisplayTime(ans[5]);
        }

        public void AddArea(double from, double to, string thresholdText, string areaValue)
        {
            // The calculation scope wraps the whole add, including the group re-evaluation it
            // triggers.
            using (PeakJudgementCalculationScope.Begin())
            {
                AddAreaCore(from, to, thresholdText, areaValue);
            }
        }

        private void AddAreaCore(double from, double to, string thresholdText, string areaValue)
        {
            if (Areas == null)
            {
                Areas = new List<AreaData>();
            }

            // With a limit above 1, a full list silently ignores the new range and changes no
            // judgement. With a limit of 1, the single area is replaced below.
            int maxAreaCount = GetConfiguredMaxAreaCount();
            if (maxAreaCount > 1)
            {
                TrimAreasToLimit(maxAreaCount);
                if (Areas.Count >= maxAreaCount)
                {
                    return;
                }
            }

            // The snapshot is taken before Areas changes, so deferred codes reflect the state from
            // before this add.
            bool usesDeferredJudgement = BeginDeferredJudgementChange();
            if (maxAreaCount <= 1)
            {
                // Cleared after the snapshot, so in single-area mode the deferred code at index 0
                // is the previous area's code.
                Areas.Clear();
            }
            PeakJudgementTouched = true;
            // Areas.Count is the index the new area will take, which picks the matching deferred
            // code.
            Areas.Add(CreateAreaData(from, to, thresholdText, areaValue,
                usesDeferredJudgement ? GetDeferredJudgementColor(Areas.Count) : null));
            // The summary must be refreshed before re-evaluation, because judgement of an
            // area-less compound reads the summary fields.
            ApplyAreasToSummary();
            ReevaluatePeakJudgementGroup();
        }

        public void RecalculateAreasFromCurrentRanges()
        {
            using (PeakJudgementCalculationScope.Begin())
            {
                RecalculateAreasFromCurrentRangesCore();
            }
        }

        private void RecalculateAreasFromCurrentRangesCore()
        {
            if (Areas == null || Areas.Count == 0)
            {
                return;
            }

            bool usesDeferredJudgement = BeginDeferredJudgementChange();
            // Only range, mode and threshold are kept, so every measured value is recomputed from
            // the current trace and settings. Null areas are dropped from the new list.
            var snapshots = new List<AreaData>(Areas.Count);
            foreach (var area in Areas)
            {
                if (area == null)
                {
                    continue;
                }

                snapshots.Add(new AreaData
                {
                    TimeFrom = area.TimeFrom,
                    TimeTo = area.TimeTo,
                    Area_value = area.Area_value,
                    Intensity_threshold = area.Intensity_threshold,
                });
            }

            var recalculatedAreas = new List<AreaData>();
            int maxAreaCount = GetConfiguredMaxAreaCount();
            // Stops at the configured count; ApplyAreasToSummary then trims again to the clamped
            // 1..20 limit.
            for (int i = 0; i < snapshots.Count && i < maxAreaCount; i++)
            {
                AreaData snapshot = snapshots[i];
                recalculatedAreas.Add(CreateAreaData(
                    snapshot.TimeFrom,
                    snapshot.TimeTo,
                    snapshot.Intensity_threshold,
                    snapshot.Area_value,
                    usesDeferredJudgement ? GetDeferredJudgementColor(i) : null));
            }

            // A new list replaces the old one, so code holding the previous list object still sees
            // the old areas.
            Areas = recalculatedAreas;
            ApplyAreasToSummary();
            ReevaluatePeakJudgementGroup();
        }

        /// <summary>
        /// Clears the ranges but keeps the compound marked as touched, so later judgement still
        /// runs.
        /// </summary>
        public void ClearAreas(string thresholdText, string areaValue)
        {
            ClearAreasCore(thresholdText, areaValue, true);
        }

        /// <summary>
        /// Fully deselects: the touched flag and the deferred snapshot are cleared, and Ja and
        /// Status are reset even while judgement is deferred.
        /// </summary>
        public void ClearPeakSelection(string thresholdText, string areaValue)
        {
            ClearAreasAndJudgement(thresholdText, areaValue, false, true);
        }

        /// <summary>
        /// markTouched false lets internal callers clear ranges without making judgement run on an
        /// untouched compound.
        /// </summary>
        internal void ClearAreasCore(string thresholdText, string areaValue, bool markTouched)
        {
            ClearAreasAndJudgement(thresholdText, areaValue, markTouched, false);
        }

        private void ClearAreasAndJudgement(string thresholdText, string areaValue, bool markTouched, bool clearSelection)
        {
            // Read before the flags change, because BeginDeferredJudgementChange and the selection
            // reset below alter the inputs it depends on.
            bool shouldDeferJudgement = PeakConcentrationStore.ShouldDeferJudgement(this, PeakJudgementSettings.Current);
            // The snapshot is taken only when there is something to judge, so clearing an
            // untouched, empty compound does not mark judgement as changed.
            if (markTouched || HasPeakJudgementInput)
            {
                BeginDeferredJudgementChange();
            }
            if (clearSelection)
            {
                PeakJudgementTouched = false;
                ClearDeferredJudgementColors();
                shouldDeferJudgement = false;
            }
            else if (markTouched || HasPeakJudgementInput)
            {
                PeakJudgementTouched = true;
            }
            if (Areas == null)
            {
                Areas = new List<AreaData>();
            }

            Areas.Clear();
            TimeFrom = 0;
            TimeTo = 0;
            Integral = 0;
            RT = 0;
            Maxvalue = 0;
            RT_From = 0;
            RT_To = 0;
            RT_From_y = 0;
            RT_To_y = 0;
            Peak_Width = 0;
            Baseline = 0;
            // Under deferral the previous code and status stay visible until judgement is run
            // again.
            if (!shouldDeferJudgement)
            {
                Ja = "0";
                Status = "";
            }
            // A blank threshold is stored as "0". The area mode is stored as given, not
            // normalised, with null becoming an empty string.
            Intensity_threshold = string.IsNullOrWhiteSpace(thresholdText) ? "0" : thresholdText;
            Area_value = areaValue ?? "";
            // With no range and no touched flag left, this re-evaluation sets Ja to "0" on every
            // area and on the summary.
            ReevaluatePeakJudgementGroup();
        }

        public void ReplaceAreasWithCurrentResult()
        {
            ReplaceAreasWithCurrentResult(true);
        }

        /// <summary>
        /// Rebuilds Areas from the summary properties: exactly one area when TimeTo exceeds
        /// TimeFrom, otherwise none. reevaluateGroup false lets the caller batch re-evaluation.
        /// </summary>
        internal void ReplaceAreasWithCurrentResult(bool reevaluateGroup)
        {
            // The && short-circuits, so no snapshot is taken and the store is not notified when
            // there is no judgement input.
            bool usesDeferredJudgement = HasPeakJudgementInput && BeginDeferredJudgementChange();
            if (Areas == null)
            {
                Areas = new List<AreaData>();
            }

            Areas.Clear();
            if (TimeTo > TimeFrom)
            {
                Areas.Add(new AreaData
                {
                    TimeFrom = TimeFrom,
                    TimeTo = TimeTo,
                    Integral = Integral,
                    RT = RT,
                    Maxvalue = Maxvalue,
                    RT_From = RT_From,
                    RT_To = RT_To,
                    RT_From_y = RT_From_y,
                    RT_To_y = RT_To_y,
                    Peak_Width = Peak_Width,
                    Baseline = Baseline,
                    Ja = usesDeferredJudgement ? GetDeferredJudgementColor(0) : Ja,
                    Area_value = Area_value,
                    Intensity_threshold = Intensity_threshold,
                });
            }
            if (reevaluateGroup)
            {
                ReevaluatePeakJudgementGroup();
            }
        }

        /// <summary>
        /// Copies Areas[0] into the summary after trimming to the configured limit. An empty list
        /// clears the summary but keeps the current threshold and area mode.
        /// </summary>
        public void ApplyAreasToSummary()
        {
            if (Areas == null)
            {
                Areas = new List<AreaData>();
            }
            TrimAreasToConfiguredLimit();

            if (Areas.Count == 0)
            {
                // markTouched false keeps a summary refresh from turning on judgement for a
                // compound that was never edited.
                ClearAreasCore(Intensity_threshold, Area_value, false);
                return;
            }

            AreaData area = Areas[0];
            TimeFrom = area.TimeFrom;
            TimeTo = area.TimeTo;
            Integral = area.Integral;
            RT = area.RT;
            Maxvalue = area.Maxvalue;
            RT_From = area.RT_From;
            RT_To = area.RT_To;
            RT_From_y = area.RT_From_y;
            RT_To_y = area.RT_To_y;
            Peak_Width = area.Peak_Width;
            Baseline = area.Baseline;
            // Under deferral the summary keeps its current Ja instead of taking the area's code.
            if (!PeakConcentrationStore.ShouldDeferJudgement(this, PeakJudgementSettings.Current))
            {
                Ja = area.Ja;
            }
            Area_value = area.Area_value ?? "";
            Intensity_threshold = string.IsNullOrWhiteSpace(area.Intensity_threshold) ? "0" : area.Intensity_threshold;
        }

        /// <summary>
        /// Moves every area by delta in display time, applied to the range, RT and RT bounds.
        /// Intensity fields are not changed. A null list returns without touching the summary.
        /// </summary>
        public void ShiftAreas(double delta)
        {
            if (Areas == null)
            {
                return;
            }

            // A zero delta or no areas takes no snapshot, though the summary refresh and
            // re-evaluation below still run.
            if (Areas.Count > 0 && delta != 0)
            {
                BeginDeferredJudgementChange();
            }

            foreach (var area in Areas)
            {
                area.TimeFrom += delta;
                area.TimeTo += delta;
                area.RT += delta;
                area.RT_From += delta;
                area.RT_To += delta;
            }

            ApplyAreasToSummary();
            ReevaluatePeakJudgementGroup();
        }

        /// <summary>
        /// Measures one range into a new AreaData. The steps are: order the bounds, normalise the
        /// threshold and mode, compute a baseline, apply the minimum-intensity and threshold gates,
        /// make a first CalculateAll pass, then make a second pass for the flat-baseline modes. A
        /// passed deferred code overrides every computed Ja.
        /// </summary>
        private AreaData CreateAreaData(double from, double to, string thresholdText, string areaValue, string deferredJudgement = null)
        {
            if (to < from)
            {
                double tmp = from;
                from = to;
                to = tmp;
            }

            string normalizedThresholdText = string.IsNullOrWhiteSpace(thresholdText) ? "0" : thresholdText;
            string normalizedAreaValue = NormalizeAreaValue(areaValue);
            // ParseDoubleOrZero accepts a comma decimal, so "2,5" becomes 2.5, and unparseable
            // text becomes 0, which disables the threshold.
            double thresholdValue = ParseDoubleOrZero(normalizedThresholdText);
            AreaData result = new AreaData
            {
                TimeFrom = from,
                TimeTo = to,
                Area_value = normalizedAreaValue,
                Intensity_threshold = normalizedThresholdText,
            };
            // Zero in the above_zero mode; otherwise the lowest quantitation intensity inside the
            // range, or 0 when no point lies in it.
            result.Baseline = CalculateBaseline(result.TimeFrom, result.TimeTo, result.Area_value);

            bool aboveMinIntensity = IsAboveMinIntensityAreaMode(result.Area_value);
            double minIntensityStart = 0;
            // Minimum-intensity mode with no point in range returns code "4" (or the deferred
            // code) and leaves RT, Integral and the other fields at 0, which IsPeakUnselected
            // later recognises.
            if (aboveMinIntensity &&
                !TryGetMinimumIntensityInRange(result.TimeFrom, result.TimeTo, out minIntensityStart))
            {
                result.Ja = deferredJudgement ?? "4";
                return result;
            }

            // The gate needs at least one point at or above the threshold, raised by the baseline
            // when AppConfig subtracts baselines. For example, threshold 100 and baseline 20 need
            // a point at 120 or more.
            if (!PassesIntensityThreshold(result.TimeFrom, result.TimeTo, thresholdValue, result.Baseline))
            {
                result.Ja = deferredJudgement ?? "4";
                return result;
            }

            double[] analysis = new double[11];
            // GetAreaCalculationThreshold always returns 0, so the first pass finds the region
            // above zero intensity.
            CalculateAll(result.TimeFrom, result.TimeTo, GetAreaCalculationThreshold(result.Area_value, result.Baseline), analysis, result.Area_value, result.Baseline);

            result.RT_From = analysis[3];
            result.RT_To = analysis[5];
            // The first pass found the end-point intensity in slot 9. The second pass uses it as
            // the threshold, so the region and area are measured above a flat line at that
            // intensity.
            if (result.Area_value == "above_end_point")
            {
                result.RT_From_y = analysis[9];
                result.RT_To_y = analysis[9];
                CalculateAll(result.TimeFrom, result.TimeTo, result.RT_From_y, analysis, result.Area_value, result.Baseline);
                result.RT_From = analysis[3];
                result.RT_To = analysis[5];
                result.RT_From_y = analysis[9];
                result.RT_To_y = analysis[9];
            }
            else if (result.Area_value == "above_start_point")
            {
                result.RT_From_y = analysis[8];
                result.RT_To_y = analysis[8];
                CalculateAll(result.TimeFrom, result.TimeTo, result.RT_From_y, analysis, result.Area_value, result.Baseline);
                result.RT_From = analysis[3];
                result.RT_To = analysis[5];
                result.RT_From_y = analysis[8];
                result.RT_To_y = analysis[8];
            }
            else if (aboveMinIntensity)
            {
                result.RT_From_y = minIntensityStart;
                result.RT_To_y = minIntensityStart;
                CalculateAll(result.TimeFrom, result.TimeTo, result.RT_From_y, analysis, result.Area_value, result.Baseline);
                result.RT_From = analysis[3];
                result.RT_To = analysis[5];
                result.RT_From_y = analysis[10];
                result.RT_To_y = analysis[10];
            }
            else
            {
                // Default and shoulder modes keep the first pass's start and end intensities; in
                // the above_zero mode CalculateAll sets both to 0.
                result.RT_From_y = analysis[8];
                result.RT_To_y = analysis[9];
            }
            result.Peak_Width = analysis[7];
            result.RT = analysis[0];
            // Height is reported above the baseline when AppConfig subtracts baselines, and is
            // never negative.
            result.Maxvalue = CalculateHeightValue(analysis[1], result.Baseline);
            result.Integral = analysis[2];
            // EvaluateJa runs with no apex comparison and no concentration; group re-evaluation
            // later supplies those metrics.
            result.Ja = deferredJudgement ?? EvaluateJa(result);

            return result;
        }

        /// <summary>
        /// Scans the quantitation points inside the range, with both raw bounds inclusive, and
        /// returns false with 0 when none lie in it. The !found test makes the first in-range point
        /// seed the minimum whatever its value.
        /// </summary>
        private bool TryGetMinimumIntensityInRange(double from, double to, out double minIntensity)
        {
            minIntensity = 0;

            SeriesPoint[] points = GetQuantitationSeriesPoints();
            if (points == null || points.Length == 0)
            {
                return false;
            }

            ToRawRange(ref from, ref to);
            bool found = false;
            double best = double.MaxValue;
            for (int i = 0; i < points.Length; i++)
            {
                SeriesPoint point = points[i];
                if (!(from <= point.X && point.X <= to))
                {
                    continue;
                }

                if (!found || point.Y < best)
                {
                    best = point.Y;
                }
                found = true;
            }

            if (!found)
            {
                return false;
            }

            minIntensity = best;
            return true;
        }

        /// <summary>
        /// A threshold of zero or less always passes. Otherwise the quantitation points need a
        /// value at or above the threshold, with the baseline added when AppConfig subtracts
        /// baselines.
        /// </summary>
        internal bool PassesIntensityThreshold(double from, double to, double threshold, double baseline)
        {
            if (threshold <= 0)
            {
                return true;
            }

            return HasPointAtOrAboveThreshold(from, to, CalculateRawThresholdForData(threshold, baseline));
        }

        /// <summary>
        /// Unlike PassesIntensityThreshold, this reads raw SeriesPoints and needs a value strictly
        /// above the threshold. For example, a threshold of 50 and a point exactly at 50 pass the
        /// other check but fail this one.
        /// </summary>
        internal bool PassesAlignmentIntensityThreshold(double from, double to, double threshold, double baseline)
        {
            if (threshold <= 0)
            {
                return true;
            }

            return HasPointAboveRawThreshold(from, to, CalculateRawThresholdForData(threshold, baseline));
        }

        /// <summary>
        /// Both range ends are inclusive, and the result is true as soon as one point qualifies. An
        /// empty trace returns false, so a positive threshold then fails.
        /// </summary>
        internal bool HasPointAtOrAboveThreshold(double from, double to, double threshold)
        {
            SeriesPoint[] points = GetQuantitationSeriesPoints();
            if (points == null || points.Length == 0)
            {
                return false;
            }

            ToRawRange(ref from, ref to);
            for (int i = 0; i < points.Length; i++)
            {
                SeriesPoint point = points[i];
                if (from <= point.X && point.X <= to && point.Y >= threshold)
                {
                    return true;
                }
            }

            return false;
        }

        private bool HasPointAboveRawThreshold(double from, double to, double threshold)
        {
            if (SeriesPoints == null || SeriesPoints.Length == 0)
            {
                return false;
            }

            ToRawRange(ref from, ref to);
            for (int i = 0; i < SeriesPoints.Length; i++)
            {
                SeriesPoint point = SeriesPoints[i];
                if (from <= point.X && point.X <= to && point.Y > threshold)
                {
                    return true;
                }
            }

            return false;
        }
        /// <summary>
        /// Commas become dots before parsing with the invariant culture, so "1,5" gives 1.5 and
        /// "1,000" gives 1. Blank or unparseable text gives 0.
        /// </summary>
        private static double ParseDoubleOrZero(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return 0;
            }

            double value;
            if (double.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                return value;
            }

            return 0;
        }

        /// <summary>
        /// Empty, null, "above zero" (any case) and the deprecated baseline values all become
        /// "above_zero". Other values are trimmed but keep their case, so later exact comparisons
        /// need the lower-case spellings.
        /// </summary>
        private static string NormalizeAreaValue(string areaValue)
        {
            string value = (areaValue ?? "").Trim();
            if (value.Length == 0 || value.Equals("above zero", StringComparison.OrdinalIgnoreCase))
            {
                return "above_zero";
            }
            if (IsDeprecatedAboveBaselineAreaValue(value))
            {
                return "above_zero";
            }
            return value;
        }

        private static bool IsAboveZeroAreaMode(string areaValue)
        {
            return NormalizeAreaValue(areaValue).Equals("above_zero", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsAboveMinIntensityAreaMode(string areaValue)
        {
            return (areaValue ?? "").Trim().Equals("above_min_intensity", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Turns a height threshold into raw intensity by adding the baseline back when heights are
        /// reported above baseline. For example, threshold 100 and baseline 20 give 120.
        /// </summary>
        internal static double CalculateRawThresholdForData(double threshold, double baseline)
        {
            if (!AppConfig.GetSubtractBaselineForHeightThreshold())
            {
                return threshold;
            }

            return threshold + baseline;
        }

        /// <summary>
        /// Returns 0 for every mode and baseline, so first-pass CalculateAll calls start from zero
        /// intensity.
        /// </summary>
        internal static double GetAreaCalculationThreshold(string areaValue, double baseline)
        {
            return 0;
        }

        /// <summary>
        /// Reports height above baseline and clamps it at 0 when AppConfig subtracts baselines. For
        /// example, raw 150 with baseline 40 gives 110, and raw 30 with baseline 40 gives 0.
        /// </summary>
        internal static double CalculateHeightValue(double rawHeight, double baseline)
        {
            if (!AppConfig.GetSubtractBaselineForHeightThreshold())
            {
                return rawHeight;
            }

            double value = rawHeight - baseline;
            return value > 0 ? value : 0;
        }

        /// <summary>
        /// Reverse of CalculateHeightValue without the clamp: converts a reported height back to
        /// raw intensity.
        /// </summary>
        private static double CalculateRawHeightForComparison(double height, double baseline)
        {
            if (!AppConfig.GetSubtractBaselineForHeightThreshold())
            {
                return height;
            }

            return height + baseline;
        }

        /// <summary>
        /// A positive threshold becomes the flat baseline level; otherwise the intensity detected
        /// during the scan is used.
        /// </summary>
        private static double GetFlatAreaBaseline(double threshold, double detectedValue)
        {
            return threshold > 0 ? threshold : detectedValue;
        }

        /// <summary>
        /// Linear baseline between the peak start and end. For example, from 1 to 3 with levels 10
        /// and 30 gives 20 at x = 2. A near-zero span returns the start level to avoid dividing by
        /// zero.
        /// </summary>
        private static double InterpolateAreaBaseline(double x, double from, double to, double fromY, double toY)
        {
            if (Math.Abs(to - from) < 1e-12)
            {
                return fromY;
            }

            double ratio = (x - from) / (to - from);
            return fromY + (toY - fromY) * ratio;
        }

        /// <summary>
        /// Treats each stored point as the left edge of a rectangle of its recorded width, keeps
        /// only the part inside [from, to], and adds the positive height above the baseline. For
        /// example, a rectangle at 1.0 with width 0.2 and intensity 12, range [1.1, 2.0] and a flat
        /// baseline of 2 adds 0.1 × 10 = 1.0.
        /// </summary>
        private static double CalculateClippedRectangularArea(
            List<double> xValues,
            List<double> yValues,
            List<double> widths,
            double from,
            double to,
            double baselineFromY,
            double baselineToY)
        {
            if (xValues == null || yValues == null || widths == null)
            {
                return 0;
            }

            if (to <= from)
            {
                return 0;
            }

            // Uses the shortest of the three lists, so mismatched lengths never index past an end.
            int count = Math.Min(xValues.Count, Math.Min(yValues.Count, widths.Count));
            double area = 0;
            for (int i = 0; i < count; i++)
            {
                double rectangleLeft = xValues[i];
                double rectangleRight = rectangleLeft + widths[i];
                double overlapLeft = Math.Max(rectangleLeft, from);
                double overlapRight = Math.Min(rectangleRight, to);
                double overlapWidth = overlapRight - overlapLeft;
                if (overlapWidth <= 0)
                {
                    continue;
                }

                // The baseline is read at the left edge of the clipped overlap, which matters only
                // for the sloped shoulder baseline.
                double baselineAtMidpoint = InterpolateAreaBaseline(overlapLeft, from, to, baselineFromY, baselineToY);
                double height = yValues[i] - baselineAtMidpoint;
                if (height > 0)
                {
                    area += height * overlapWidth;
                }
            }

            return area;
        }

        // Update Ja when manually edited on the recorder UI.
        public void UpdateJaFromCurrentValues()
        {
            UpdateJaFromCurrentValues(PeakJudgementSettings.Current);
        }

        /// <summary>
        /// Under deferral it only records the change and marks the compound as touched, leaving Ja
        /// alone. Otherwise it judges the summary values as one area, always computing the apex
        /// comparison, and rebuilds Status from that single result.
        /// </summary>
        internal void UpdateJaFromCurrentValues(PeakJudgementEvaluator evaluator)
        {
            bool usesDeferredJudgement = PeakConcentrationStore.ShouldDeferJudgement(this, evaluator);
            if (usesDeferredJudgement)
            {
                BeginDeferredJudgementChange();
            }
            PeakJudgementTouched = true;
            if (usesDeferredJudgement)
            {
                return;
            }

            var area = new AreaData
            {
                TimeFrom = TimeFrom,
                TimeTo = TimeTo,
                Integral = Integral,
                RT = RT,
                Maxvalue = Maxvalue,
                RT_From = RT_From,
                RT_To = RT_To,
                RT_From_y = RT_From_y,
                RT_To_y = RT_To_y,
                Peak_Width = Peak_Width,
                Baseline = Baseline,
                Ja = Ja,
                Area_value = Area_value,
                Intensity_threshold = Intensity_threshold,
            };
            // hasPeakJudgementInput is read after PeakJudgementTouched was set, so it is always
            // true here and the input gate in EvaluatePeakJudgement passes.
            var result = EvaluatePeakJudgement(area, evaluator, SeriesPoints, Alignment,
                PeakApexComparison.Calculate(this, area, 0), evaluator.UsesConcentration
                    ? PeakConcentrationStore.Get(this, 0) : double.NaN,
                Sample.IsCalibrationGroup(OwnerSample?.GroupName), HasPeakJudgementInput);
            Ja = result.Code;
            ApplyPeakJudgementResults(new[] { result });
        }

        /// <summary>
        /// Judges a freshly measured area using the current settings and the raw trace, with no
        /// apex difference and no concentration.
        /// </summary>
        private string EvaluateJa(AreaData area)
        {
            return EvaluatePeakJudgement(area, PeakJudgementSettings.Current, SeriesPoints, Alignment,
                0, double.NaN, Sample.IsCalibrationGroup(OwnerSample?.GroupName), HasPeakJudgementInput).Code;
        }

        /// <summary>
        /// Passes no input flag, so EvaluatePeakJudgement decides from the area itself whether it
        /// has input.
        /// </summary>
        internal static string EvaluatePeakJa(AreaData area, PeakJudgementEvaluator evaluator,
            SeriesPoint[] points, double alignment)
        {
            return EvaluatePeakJudgement(area, evaluator, points, alignment, 0).Code;
        }

        /// <summary>
        /// Checks run in a fixed order: the input gate returns "0"; sample classification returns
        /// its own result; a missing or near-zero range returns "4"; an unselected peak returns
        /// "4"; a non-finite area over non-zero data returns "1" with a reason. Only after those
        /// does the evaluator flow run.
        /// </summary>
        internal static PeakJudgementResult EvaluatePeakJudgement(AreaData area, PeakJudgementEvaluator evaluator,
            SeriesPoint[] points, double alignment, double quantifierQualifierApexDifferenceMinutes,
            double calculatedConcentration = double.NaN, bool isCalibrationSample = false,
            bool? hasPeakJudgementInput = null)
        {
            // With no flag given, input counts as present when the area has a positive range or
            // already carries code "4".
            if (!(hasPeakJudgementInput ?? (area != null && (area.TimeTo > area.TimeFrom || area.Ja == "4"))))
            {
                return new PeakJudgementResult("0");
            }

            PeakJudgementResult sampleClassificationResult;
            if (evaluator.TryEvaluateSampleClassification(isCalibrationSample,
                out sampleClassificationResult))
            {
                return sampleClassificationResult;
            }

            // A TimeTo at or below about 1e-10 is treated as no selected range.
            if (area == null || area.TimeTo <= 1.0000000000000002e-10)
            {
                return new PeakJudgementResult("4");
            }

            if (IsPeakUnselected(area))
            {
                return new PeakJudgementResult("4");
            }

            // Converts the display range to raw trace X before collecting metrics from points.
            double from = area.TimeFrom - alignment;
            double to = area.TimeTo - alignment;
            if (from > to)
            {
                double tmp = from;
                from = to;
                to = tmp;
            }

            var metrics = PeakJudgementCalculationScope.GetMetrics(points, from, to);
            if (!PeakJudgementFlow.Finite(area.Integral) && metrics.NonZeroCount > 0)
            {
                return new PeakJudgementResult("1", "Peak area could not be calculated.");
            }

            // Maps each metric the evaluator requests to a value; any metric not listed falls back
            // to signal-to-noise.
            return evaluator.EvaluateDetailed(metric => metric switch
            {
                PeakFlowMetric.NonZeroDataPointCount => metrics.NonZeroCount,
                PeakFlowMetric.Width80PercentOfRange => metrics.WidthPercent,
                PeakFlowMetric.SignalToNoise => metrics.SignalToNoise,
                PeakFlowMetric.QuantifierQualifierApexDifferenceMinutes => quantifierQualifierApexDifferenceMinutes,
                PeakFlowMetric.CalculatedConcentration => calculatedConcentration,
                PeakFlowMetric.IsCalibrationSample => isCalibrationSample ? 1 : 0,
                _ => metrics.SignalToNoise,
            });
        }

        /// <summary>
        /// True for a positive range whose RT, Integral, Maxvalue, Peak_Width and RT bounds are all
        /// within 1e-12 of zero, the state CreateAreaData leaves when a gate rejects the range. A
        /// zero or reversed range returns false.
        /// </summary>
        internal static bool IsPeakUnselected(AreaData area)
        {
            if (area == null || area.TimeTo <= area.TimeFrom)
            {
                return false;
            }

            bool hasNoPeakValues =
                Math.Abs(area.RT) <= 1e-12 &&
                Math.Abs(area.Integral) <= 1e-12 &&
                Math.Abs(area.Maxvalue) <= 1e-12 &&
                Math.Abs(area.Peak_Width) <= 1e-12 &&
                Math.Abs(area.RT_From) <= 1e-12 &&
                Math.Abs(area.RT_To) <= 1e-12;
            if (!hasNoPeakValues)
            {
                return false;
            }

            return true;
        }

        public void ReevaluatePeakJudgements()
        {
            ReevaluatePeakJudgements(PeakJudgementSettings.Current);
        }

        /// <summary>
        /// Opens a calculation scope only when there are two or more areas to judge.
        /// </summary>
        internal void ReevaluatePeakJudgements(PeakJudgementEvaluator evaluator)
        {
            if (Areas == null || Areas.Count <= 1)
            {
                ReevaluatePeakJudgementsCore(evaluator);
                return;
            }

            using (PeakJudgementCalculationScope.Begin())
            {
                ReevaluatePeakJudgementsCore(evaluator);
            }
        }

        /// <summary>
        /// Rejects a null evaluator. It leaves codes untouched when judgement is deferred, and
        /// resets every code to "0" when there is no input. Sample classification overrides every
        /// area. Otherwise each area is judged with its own index for the apex and concentration
        /// lookups.
        /// </summary>
        private void ReevaluatePeakJudgementsCore(PeakJudgementEvaluator evaluator)
        {
            if (evaluator == null)
            {
                throw new ArgumentNullException(nameof(evaluator));
            }

            if (PeakConcentrationStore.ShouldDeferJudgement(this, evaluator))
            {
                return;
            }

            if (!HasPeakJudgementInput)
            {
                // A peak range must have been created before it can be judged.
                if (Areas != null)
                {
                    // Null areas are skipped, so the list can hold gaps without failing.
                    foreach (var zeroArea in Areas)
                    {
                        if (zeroArea != null)
                        {
                            zeroArea.Ja = "0";
                        }
                    }
                }

                Ja = "0";
                Status = "";

                return;
            }

            bool isCalibrationSample = Sample.IsCalibrationGroup(OwnerSample?.GroupName);
            if (evaluator.TryEvaluateSampleClassification(isCalibrationSample,
                out var sampleClassificationResult))
            {
                if (Areas != null)
                {
                    foreach (var classifiedArea in Areas)
                    {
                        if (classifiedArea != null)
                        {
                            classifiedArea.Ja = sampleClassificationResult.Code;
                        }
                    }
                }

                Ja = sampleClassificationResult.Code;
                ApplyPeakJudgementResults(new[] { sampleClassificationResult });

                return;
            }

            // Collects one result per judged area so Status can combine the failure reasons of
            // every peak.
            var results = new List<PeakJudgementResult>();
            if (Areas != null && Areas.Count > 0)
            {
                for (int i = 0; i < Areas.Count; i++)
                {
                    var area = Areas[i];
                    if (area == null)
                    {
                        continue;
                    }

                    var result = EvaluatePeakJudgement(area, evaluator, SeriesPoints, Alignment,
                        evaluator.UsesApexComparison ? PeakApexComparison.Calculate(this, area, i) : 0,
                        evaluator.UsesConcentration ? PeakConcentrationStore.Get(this, i) : double.NaN,
                        isCalibrationSample, true);
                    area.Ja = result.Code;
                    results.Add(result);
                }

                // The summary code follows the first area; a null first entry gives "4".
                if (Areas[0] != null)
                {
                    Ja = Areas[0].Ja;
                }
                else
                {
                    Ja = "4";
                }
            }
            else if (TimeTo > 1.0000000000000002e-10)
            {
                var area = new AreaData
                {
                    TimeFrom = TimeFrom,
                    TimeTo = TimeTo,
                    Integral = Integral,
                    RT = RT,
                    Maxvalue = Maxvalue,
                    RT_From = RT_From,
                    RT_To = RT_To,
                    RT_From_y = RT_From_y,
                    RT_To_y = RT_To_y,
                    Peak_Width = Peak_Width,
                    Baseline = Baseline,
                    Ja = Ja,
                    Area_value = Area_value,
                    Intensity_threshold = Intensity_threshold,
                };
                var result = EvaluatePeakJudgement(area, evaluator, SeriesPoints, Alignment,
                    evaluator.UsesApexComparison ? PeakApexComparison.Calculate(this, area, 0) : 0,
                    evaluator.UsesConcentration ? PeakConcentrationStore.Get(this, 0) : double.NaN,
                    isCalibrationSample, true);
                Ja = result.Code;
                results.Add(result);
            }
            else
            {
                Ja = "4";
            }

            ApplyPeakJudgementResults(results);
        }

        /// <summary>
        /// Keeps only code "1" results with a non-blank reason, trims them, removes exact
        /// duplicates and joins them with "; ". For example, reasons "A", " A " and "B" give "A;
        /// B". No results give an empty status.
        /// </summary>
        internal void ApplyPeakJudgementResults(IEnumerable<PeakJudgementResult> results)
        {
            var statuses = (results ?? Enumerable.Empty<PeakJudgementResult>())
                .Where(result => result != null && result.Code == "1" && !string.IsNullOrWhiteSpace(result.Reason))
                .Select(result => result.Reason.Trim())
                .Distinct(StringComparer.Ordinal)
                .ToList();
            Status = string.Join("; ", statuses);
        }

        /// <summary>
        /// The owning Sample re-evaluates the group with this compound as the changed member;
        /// without an owner, only this compound is judged.
        /// </summary>
        private void ReevaluatePeakJudgementGroup()
        {
            if (OwnerSample != null)
            {
                OwnerSample.ReevaluatePeakJudgementGroup(this, null);
                return;
            }

            ReevaluatePeakJudgements();
        }

        /// <summary>
        /// Finds the first and last trace samples whose display time lies inside the range, then
        /// checks whether RT sits on either of them. When no sample falls inside, RT is compared
        /// with the range bounds using the fallback tolerance.
        /// </summary>
        private bool IsApexAtSelectedRangeEdge(AreaData area, double fallbackTolerance)
        {
            if (SeriesPoints == null || SeriesPoints.Length == 0 || area.RT <= 0 ||
                area.TimeTo <= area.TimeFrom)
            {
                return false;
            }

            double offset = GetJaAlignmentOffset();
            // A relative tolerance of 1e-9 of the range width, never below 1e-10, absorbs
            // floating-point error in the bound checks.
            double comparisonTolerance = Math.Max(Math.Abs(area.TimeTo - area.TimeFrom) * 1e-9, 1e-10);
            double firstDisplayRt = 0;
            double lastDisplayRt = 0;
            bool foundDisplayRt = false;
            for (int i = 0; i < SeriesPoints.Length; i++)
            {
                double displayRt = SeriesPoints[i].X + offset;
                if (displayRt < area.TimeFrom - comparisonTolerance ||
                    displayRt > area.TimeTo + comparisonTolerance)
                {
                    continue;
                }

                if (!foundDisplayRt)
                {
                    firstDisplayRt = displayRt;
                    foundDisplayRt = true;
                }
                lastDisplayRt = displayRt;
            }

            if (!foundDisplayRt)
            {
                return AreClose(area.RT, area.TimeFrom, fallbackTolerance) ||
                    AreClose(area.RT, area.TimeTo, fallbackTolerance);
            }

            double edgeTolerance = Math.Max(fallbackTolerance, comparisonTolerance);
            return AreClose(area.RT, firstDisplayRt, edgeTolerance) ||
                AreClose(area.RT, lastDisplayRt, edgeTolerance);
        }

        /// <summary>
        /// Starts from 1e-9 of the range width, never below 1e-10, and raises it to 1% of the
        /// smallest positive gap between consecutive samples in range. For example, samples 0.01
        /// apart give 0.0001.
        /// </summary>
        private double GetTimeComparisonTolerance(AreaData area)
        {
            double tolerance = Math.Max((area == null ? 0 : Math.Abs(area.TimeTo - area.TimeFrom)) * 1e-9, 1e-10);
            // Fewer than two samples, a null area or a non-positive range cannot produce a gap, so
            // the base tolerance is returned.
            if (area == null || SeriesPoints == null || SeriesPoints.Length < 2 || area.TimeTo <= area.TimeFrom)
            {
                return tolerance;
            }

            double offset = GetJaAlignmentOffset();
            double minGap = double.PositiveInfinity;
            double previousDisplayRt = 0;
            bool foundPrevious = false;
            double searchTolerance = tolerance;
            for (int i = 0; i < SeriesPoints.Length; i++)
            {
                double displayRt = SeriesPoints[i].X + offset;
                if (displayRt < area.TimeFrom - searchTolerance ||
                    displayRt > area.TimeTo + searchTolerance)
                {
                    continue;
                }

                if (foundPrevious)
                {
                    double gap = Math.Abs(displayRt - previousDisplayRt);
                    if (gap > 0 && gap < minGap)
                    {
                        minGap = gap;
                    }
                }
                previousDisplayRt = displayRt;
                foundPrevious = true;
            }

            if (!double.IsPositiveInfinity(minGap))
            {
                tolerance = Math.Max(tolerance, minGap * 0.01);
            }

            return tolerance;
        }

        /// <summary>
        /// Offset used to map raw trace X to display time in the apex-edge and tolerance checks; it
        /// currently equals Alignment.
        /// </summary>
        private double GetJaAlignmentOffset()
        {
            return Alignment;
        }

        /// <summary>
        /// Floors the tolerance at 1e-10, so a zero tolerance still accepts values equal up to
        /// rounding.
        /// </summary>
        private static bool AreClose(double left, double right, double tolerance)
        {
            return Math.Abs(left - right) <= Math.Max(tolerance, 1e-10);
        }

        /// <summary>
        /// Orders codes for comparison: "1" ranks highest, then "2", "4" and "0". Unknown codes
        /// rank 0 and "5" ranks below all of them.
        /// </summary>
        private static int JaRank(string ja)
        {
            switch (ja)
            {
                case "1": return 4;
                case "2": return 3;
                case "4": return 2;
                case "0": return 1;
                case "5": return -1;
                default: return 0;
            }
        }


        //  ans:	0:RT 1:Height 2:Area 3:RT_From 4:RT_From_Height 5:RT_To 6:RT_To_Height 7:Peak_Width
        public double CalculateAll(double from, double to, double threshold, double[] ans, string above, double baseline1)
        {
            // Further slots: 8 holds the start-point intensity, 9 the end-point intensity, and 10
            // the in-range minimum; in the flat modes these end up holding the baseline level.
            // Range ends are display times converted to raw X, and the time slots are shifted back
            // before returning. Example with raw points (1.0,0) (1.1,5) (1.2,10) (1.3,6) (1.4,2),
            // threshold 0 and above_zero mode: start 1.0, end 1.4, apex 1.2 at height 10, area 0.5
            // + 1.0 + 0.6 = 2.1.
            above = NormalizeAreaValue(above);
            SeriesPoint[] points = GetQuantitationSeriesPoints();
            ans[0] = 0;
            ans[1] = 0;
            ans[2] = 0;
            ans[3] = 0;
            ans[4] = threshold;
            bool start = false;
            ans[5] = 0;
            ans[6] = threshold;
            bool end = false;
            ans[7] = 0;
            ans[8] = 0;
            ans[9] = 0;
            // Starts very high so the first in-range point becomes the minimum.
            ans[10] = 1e+17;
            var areaXValues = new List<double>();
            var areaYValues = new List<double>();
            var areaWidths = new List<double>();

            ToRawRange(ref from, ref to);

            if (above == "shoulder_peak")
            {
                double minH;
                if (ans[9] < ans[8]) { minH = ans[9]; } else { minH = ans[8]; }
                if (threshold < minH) { threshold = minH; }
            }
            else if (above == "above_end_point")
            {
                if (threshold < ans[8]) { threshold = ans[8]; }
            }
            else if (above == "above_start_point")
            {
                if (threshold < ans[9]) { threshold = ans[9]; }
            }
            else if (above == "above_min_intensity")
            {
                if (threshold < ans[9]) { threshold = ans[9]; }
            }
            else
            {
                ans[8] = 0;
                ans[9] = 0;
            }
            // A raw upper bound of exactly 0, or no trace, skips the scan and leaves every
            // measurement at 0.
            if (to != 0 && points != null)
            {
                for (int i = 0; i < points.Length; i++)
                {
                    if (from <= points[i].X && points[i].X <= to)
                    {
                        if (ans[1] < points[i].Y)
                        {
                            ans[1] = points[i].Y;
                            ans[0] = points[i].X;
                        }
                        if (ans[10] > points[i].Y)
                        {
                            ans[10] = points[i].Y;
                        }
                        // The peak starts at the point before the first value above threshold, or
                        // is clamped to the range start when that earlier point lies outside the
                        // range. With the example, the crossing at 1.1 makes 1.0 the start.
                        if (!start && points[i].Y > threshold)
                        {
                            if (i > 0)
                            {
                                ans[3] = points[i - 1].X;
                                ans[4] = points[i - 1].Y;
                                ans[8] = points[i - 1].Y;
                                if (ans[3] < from)
                                {
                                    ans[3] = from;
                                    ans[4] = points[i].Y;
                                    ans[8] = points[i].Y;
                                }
                            }
                            else
                            {
                                ans[3] = points[i].X;
                                ans[4] = points[i].Y;
                                ans[8] = points[i].Y;
                            }
                            start = true;

                            // In start-point mode the threshold rises to the start intensity, so
                            // the end is found where the signal drops back to that level.
                            if (above == "above_start_point")
                            {
                                if (threshold < ans[4])
                                {
                                    threshold = ans[4];
                                    ans[8] = ans[4];
                                }
                            }
                        }

                        // The first point at or below threshold after the start fixes the end time
                        // and intensity.
                        if (points[i].Y <= threshold)
                        {
                            if (start && !end)
                            {
                                ans[5] = points[i].X;
                                ans[6] = points[i].Y;
                                ans[9] = points[i].Y;
                                end = true;
                            }
                        }

                        // While the peak is open, each point extends the end and stores a
                        // rectangle reaching to the next point; the last point in the array adds
                        // none.
                        if (!end)
                        {
                            if (start)
                            {
                                ans[5] = points[i].X;
                                if (i + 1 < points.Length)
                                {
                                    double width = points[i + 1].X - points[i].X;
                                    areaXValues.Add(points[i].X);
                                    areaYValues.Add(points[i].Y);
                                    areaWidths.Add(width);
                                }
                                ans[6] = points[i].Y;
                                ans[9] = points[i].Y;
                            }
                        }

                        // A later rise above threshold reopens the peak, so separate excursions
                        // merge and the end lands after the last one.
                        if (points[i].Y > threshold)
                            end = false;
                    }
                }
                // The distance between start and end is the fallback when the 80% height width
                // cannot be found.
                double sumWidth = Math.Max(0, ans[5] - ans[3]);
                ans[7] = CalculatePeakWidthAtRelativeHeight(from, to, 0.8, sumWidth);

                double baselineStartForArea;
                double baselineEndForArea;
                // Shoulder mode uses a sloped baseline between the start and end intensities; the
                // flat modes use the threshold when it is positive, else the detected intensity;
                // above_zero measures against 0.
                if (above == "shoulder_peak")
                {
                    baselineStartForArea = ans[8];
                    baselineEndForArea = ans[9];
                }
                else if (above == "above_end_point")
                {
                    ans[9] = GetFlatAreaBaseline(threshold, ans[9]);
                    baselineStartForArea = ans[9];
                    baselineEndForArea = ans[9];
                }
                else if (above == "above_start_point")
                {
                    ans[8] = GetFlatAreaBaseline(threshold, ans[8]);
                    baselineStartForArea = ans[8];
                    baselineEndForArea = ans[8];
                }
                else if (above == "above_min_intensity")
                {
                    ans[10] = GetFlatAreaBaseline(threshold, ans[10]);
                    baselineStartForArea = ans[10];
                    baselineEndForArea = ans[10];
                }
                else
                {
                    ans[8] = 0;
                    ans[9] = 0;
                    ans[10] = 0;
                    baselineStartForArea = 0;
                    baselineEndForArea = 0;
                }

                // Only the part between the detected start and end counts, so rectangles that
                // reach past the end are clipped.
                ans[2] = CalculateClippedRectangularArea(
                    areaXValues,
                    areaYValues,
                    areaWidths,
                    ans[3],
                    ans[5],
                    baselineStartForArea,
                    baselineEndForArea);

                // An apex below the threshold reports no apex time and no height.
                if (ans[1] < threshold)
                {
                    ans[1] = 0;
                    ans[0] = 0;
                }
            }

            // Area is multiplied by 60 when config_Area_unit is 1, so with the example 2.1 becomes
            // 126.
            if (AppConfig.config_Area_unit == 1)
            {
                ans[2] = ans[2] * 60;
            }
            if (ans[2] < 0)
            {
                ans[2] = 0;
            }
            // The return value is always 0; every result is passed back through ans.
            ApplyDisplayAlignment(ans);
            return 0;
        }

        /// <summary>
        /// Called from CalculateAll with raw bounds. It measures the width at a fraction of the
        /// apex height above the lowest in-range point. With the example points and 0.8, the level
        /// is 8: the left crossing is at 1.16, the right at 1.25, and the width is 0.09.
        /// </summary>
        private double CalculatePeakWidthAtRelativeHeight(double from, double to, double relativeHeight, double fallbackWidth)
        {
            SeriesPoint[] points = GetQuantitationSeriesPoints();
            if (points == null || points.Length < 2 || to <= from)
            {
                return fallbackWidth;
            }

            var peakPoints = new List<SeriesPoint>();
            for (int i = 0; i < points.Length; i++)
            {
                var point = points[i];
                if (from <= point.X && point.X <= to)
                {
                    peakPoints.Add(point);
                }
            }

            // One point, or a flat range with no height, cannot give a width, so the start-to-end
            // fallback is used.
            if (peakPoints.Count < 2)
            {
                return fallbackWidth;
            }

            // Ties keep the earliest maximum as the apex.
            int apexIndex = 0;
            double maxY = peakPoints[0].Y;
            double baselineY = peakPoints[0].Y;
            for (int i = 1; i < peakPoints.Count; i++)
            {
                var y = peakPoints[i].Y;
                if (y > maxY)
                {
                    maxY = y;
                    apexIndex = i;
                }
                if (y < baselineY)
                {
                    baselineY = y;
                }
            }

            double height = maxY - baselineY;
            if (height <= 0)
            {
                return fallbackWidth;
            }

            double heightThreshold = baselineY + height * Math.Max(0.0, Math.Min(1.0, relativeHeight));

            double? leftX = null;
            // Keeps the last crossing at or before the apex, the one nearest the peak.
            for (int i = 1; i <= apexIndex; i++)
            {
                if (TryInterpolateXAtY(peakPoints[i - 1], peakPoints[i], heightThreshold, out var x))
                {
                    leftX = x;
                }
            }
            // If the first point is already above the level, the range's left edge stands in for
            // the crossing.
            if (!leftX.HasValue && peakPoints[0].Y >= heightThreshold)
            {
                leftX = peakPoints[0].X;
            }

            double? rightX = null;
            // Stops at the first crossing after the apex, so later peaks in the range are ignored.
            for (int i = apexIndex + 1; i < peakPoints.Count; i++)
            {
                if (TryInterpolateXAtY(peakPoints[i - 1], peakPoints[i], heightThreshold, out var x))
                {
                    rightX = x;
                    break;
                }
            }
            if (!rightX.HasValue && peakPoints[peakPoints.Count - 1].Y >= heightThreshold)
            {
                rightX = peakPoints[peakPoints.Count - 1].X;
            }

            if (leftX.HasValue && rightX.HasValue && rightX.Value > leftX.Value)
            {
                return rightX.Value - leftX.Value;
            }

            return fallbackWidth;
        }

        /// <summary>
        /// Linear interpolation of the X where a segment reaches targetY. For example, (1.1,5) to
        /// (1.2,10) at 8 gives 1.16. A flat segment matches only when its value equals the target,
        /// and x is clamped to the segment.
        /// </summary>
        private static bool TryInterpolateXAtY(SeriesPoint left, SeriesPoint right, double targetY, out double x)
        {
            x = 0;
            double y1 = left.Y;
            double y2 = right.Y;

            if ((targetY < y1 && targetY < y2) || (targetY > y1 && targetY > y2))
            {
                return false;
            }

            if (Math.Abs(y2 - y1) < 1e-12)
            {
                if (Math.Abs(targetY - y1) < 1e-12)
                {
                    x = left.X;
                    return true;
                }
                return false;
            }

            double ratio = (targetY - y1) / (y2 - y1);
            if (ratio < -1e-9 || ratio > 1.0 + 1e-9)
            {
                return false;
            }

            ratio = Math.Max(0.0, Math.Min(1.0, ratio));
            x = left.X + (right.X - left.X) * ratio;
            return true;
        }

        public double CalculateBaseline(double from, double to)
        {
            // Uses the compound's current area mode.
            return CalculateBaseline(from, to, Area_value);
        }

        /// <summary>
        /// The above_zero mode always gives 0; every other mode uses the lowest in-range
        /// quantitation intensity, or 0 when no point lies in the range.
        /// </summary>
        public double CalculateBaseline(double from, double to, string areaValue)
        {
            if (IsAboveZeroAreaMode(areaValue))
            {
                return 0;
            }

            if (TryGetMinimumIntensityInRange(from, to, out double minIntensity))
            {
                return minIntensity;
            }

            return 0;
        }

    }
}
