/*
 * Holds one measurement's chromatogram data with an index by compound id, plus its sample group
 * and calibration concentration, and raises change notifications for UI bindings. The constructor
 * and UpdateMap build the index and point each entry back to this sample, so UpdateMap must be
 * called again whenever Data changes. A concentration may also sit in the name after a "##"
 * marker. InitializeImportedCalibrationFromName and FillMissingCalibrationConcentration copy it
 * into the text field, and CalibrationReportName writes it back in the same form for report names.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;

namespace ComponentAnalysisEditor
{
    // One measurement: its name, sample group ("CC" = calibration), calibration concentration and chromatograms.
    public class Sample : INotifyPropertyChanged
    {
        private const string LegacyConcentrationMarker = "##";
        /// <summary>
        /// Maps compound id to data. The first entry with a given id wins; later duplicates are
        /// reachable only through Data.
        /// </summary>
        private readonly Dictionary<int, CompoundData> map = new Dictionary<int, CompoundData>();
        private string groupName = "";
        private string calibrationConcentrationText = "";

        public Sample(string name, List<CompoundData> data)
        {
            Name = name ?? "";
            Data = data ?? new List<CompoundData>();
            UpdateMap();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public static ObservableCollection<string> AvailableGroupNames { get; } = new ObservableCollection<string>();

        public string Name { get; }

        public List<CompoundData> Data { get; }

        public string GroupName
        {
            get { return groupName; }
            // GroupColorHex is derived from the group, so both notifications are raised.
            set { groupName = value ?? ""; OnPropertyChanged(nameof(GroupName)); OnPropertyChanged(nameof(GroupColorHex)); }
        }

        public string CalibrationConcentrationText
        {
            get { return calibrationConcentrationText; }
            set { calibrationConcentrationText = value ?? ""; OnPropertyChanged(nameof(CalibrationConcentrationText)); }
        }

        public string GroupColorHex => AppConfig.GetSampleGroupColorHex(GroupName);

        /// <summary>
        /// Example: the name "Std ##5" with text "10" gives "Std##10". With blank text the name is
        /// returned unchanged.
        /// </summary>
        public string CalibrationReportName => string.IsNullOrWhiteSpace(CalibrationConcentrationText)
            ? Name : RemoveLegacyConcentration(Name) + LegacyConcentrationMarker + CalibrationConcentrationText.Trim();

        public string GetReportSampleName()
        {
            return IsCalibrationGroup(GroupName) ? CalibrationReportName : Name;
        }

        /// <summary>
        /// Fails for non-calibration groups and for blank text. The invariant culture is tried
        /// first, so "1.5" parses everywhere, and the current culture is tried next for local
        /// decimal formats. On failure concentration stays 0.
        /// </summary>
        public bool TryGetCalibrationConcentration(out double concentration)
        {
            concentration = 0;
            string text = (CalibrationConcentrationText ?? "").Trim();
            return IsCalibrationGroup(GroupName) && text.Length > 0 &&
                (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out concentration) ||
                 double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out concentration));
        }

        /// <summary>
        /// Only names carrying a parsable "##" concentration are touched. A blank group becomes
        /// "CC", but an existing group is kept, and the text is filled either way.
        /// </summary>
        public void InitializeImportedCalibrationFromName()
        {
            string concentration = LegacyConcentration(Name);
            if (concentration.Length == 0) return;
            if (string.IsNullOrWhiteSpace(GroupName)) GroupName = "CC";
            FillMissingCalibrationConcentration();
        }

        public void FillMissingCalibrationConcentration()
        {
            string concentration = LegacyConcentration(Name);
            // Existing text is never overwritten.
            if (string.IsNullOrWhiteSpace(CalibrationConcentrationText) && concentration.Length > 0) CalibrationConcentrationText = concentration;
        }

        public void UpdateMap()
        {
            map.Clear();
            foreach (CompoundData data in Data)
            {
                if (data == null) continue;
                // Every non-null entry gets its owner back-reference, including entries with no
                // compound or a duplicate id.
                data.OwnerSample = this;
                if (data.Compound != null && !map.ContainsKey(data.Compound.Id)) map.Add(data.Compound.Id, data);
            }
        }

        public CompoundData GetCompoundData(int id)
        {
            CompoundData data;
            return map.TryGetValue(id, out data) ? data : null;
        }

        /// <summary>
        /// All re-evaluations run inside one scope that is disposed at the end. A null evaluator
        /// means PeakJudgementSettings.Current.
        /// </summary>
        internal void ReevaluatePeakJudgementGroup(CompoundData target, PeakJudgementEvaluator evaluator)
        {
            using (PeakJudgementCalculationScope.Begin())
            {
                foreach (CompoundData member in PeakJudgementCalculationScope.GetGroupMembers(this, target))
                    member.ReevaluatePeakJudgements(evaluator ?? PeakJudgementSettings.Current);
            }
        }

        internal void ReevaluatePeakJudgements(PeakJudgementEvaluator evaluator)
        {
            using (PeakJudgementCalculationScope.Begin())
            {
                foreach (CompoundData data in Data)
                    data?.ReevaluatePeakJudgements(evaluator ?? PeakJudgementSettings.Current);
            }
        }

        /// <summary>
        /// Raises the notification without changing the value, so bindings re-read and reformat the
        /// text.
        /// </summary>
        public void RefreshDisplayFormatting()
        {
            OnPropertyChanged(nameof(CalibrationConcentrationText));
        }

        public void RefreshGroupAppearance()
        {
            OnPropertyChanged(nameof(GroupColorHex));
        }

        public static bool IsCalibrationGroup(string groupName)
        {
            return string.Equals((groupName ?? "").Trim(), "CC", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Rebuilds the list as "", G1..Gn, then "CC". With a group count of 3 that gives five
        /// entries: "", G1, G2, G3, CC.
        /// </summary>
        public static void RefreshAvailableGroupNames()
        {
            AvailableGroupNames.Clear();
            AvailableGroupNames.Add("");
            for (int group = 1; group <= AppConfig.GetSampleGroupCount(); group++)
                AvailableGroupNames.Add("G" + group.ToString(CultureInfo.InvariantCulture));
            AvailableGroupNames.Add("CC");
        }

        /// <summary>
        /// "Std ##5" becomes "Std"; a name without the marker is returned as is.
        /// </summary>
        public static string RemoveLegacyConcentration(string name)
        {
            string text = name ?? "";
            int marker = text.IndexOf(LegacyConcentrationMarker, StringComparison.Ordinal);
            return marker < 0 ? text : text.Substring(0, marker).TrimEnd();
        }

        private static string LegacyConcentration(string name)
        {
            string text = name ?? "";
            int marker = text.IndexOf(LegacyConcentrationMarker, StringComparison.Ordinal);
            double value;
            if (marker < 0) return "";
            string concentration = text.Substring(marker + LegacyConcentrationMarker.Length).Trim();
            // Returns the trimmed text after the first marker only if it parses as an invariant
            // number. So "A##5" gives "5" and "A##x" gives "".
            return double.TryParse(concentration, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? concentration : "";
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
