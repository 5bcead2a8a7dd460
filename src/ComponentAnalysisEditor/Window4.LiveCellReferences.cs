/*
 * Keeps an Excel-style report workbook in step with edited chromatography data, either by
 * rebuilding only the changed cells or by turning the summary and calibration sheets into formulas
 * that point at the Area, Height and RT sheets. CaptureSelectiveLiveInput checks that every
 * setting and sample still matches appliedLiveInput and its source index, then records only the
 * cells of the compounds in pendingLiveSourceChanges; CommitSelectiveLiveInput folds those cells
 * back into the previous full cell set. TryCreateLiveCellReferences first checks that the computed
 * workbook has the expected layout, then replaces values with formulas; it hands off to
 * TryCreateNamedTransitionReferences when transition rows are present. Any layout mismatch goes
 * through LiveReferenceFallback, which logs the reason and returns false so the caller keeps using
 * full calculation. The GetChanged methods compare new cells with previous ones to find which
 * summary rows and cells need updating.
 */
using Arction.Wpf.Charting.Views.ViewXY;
using Microsoft.Win32;
using NPOI.SS.Formula.Functions;
using SpreadsheetGear;
using SpreadsheetGear.Charts;
using SpreadsheetGear.Shapes;
using SpreadsheetGear.Windows.Controls;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using Color = SpreadsheetGear.Color;

namespace ComponentAnalysisEditor
{
    /// <summary>
    /// Window4.xaml の相互作用ロジック
    /// </summary>
    public partial class Window4 : System.Windows.Window
    {
        /// <summary>
        /// Returns null whenever a selective capture cannot be trusted and a full capture is
        /// needed. Otherwise it returns a partial input that reuses every setting and the
        /// signatures of appliedLiveInput, and whose Cells hold only the cells of the changed
        /// compounds.
        /// </summary>
        private LiveInput CaptureSelectiveLiveInput(CancellationToken token)
        {
            LiveInput previous = appliedLiveInput;
            LiveSourceIndex index = previous?.SourceIndex;
            // A full capture that was requested, no pending change list, live references turned
            // off, or no previous source index each force the full path.
            if (liveFullCaptureRequested || pendingLiveSourceChanges == null
                || !IsUsingLiveReferences || index == null) return null;

            double limit;
            // The limit text box must parse, and the limit, quantitation mode, intercept mode,
            // weighting, configured maximum area count and database flag must all equal the values
            // the previous input was built with. A failed parse also returns null.
            if (!double.TryParse(TextBox_update3.Text, out limit)
                || !limit.Equals(previous.Limit)
                || listbox_quan.SelectedIndex != previous.Quant
                || listbox_quan2.SelectedIndex != previous.Intercept
                || GetSelectedCalibrationWeightingMode() != previous.Weighting
                || index.MaxAreas != CompoundData.GetConfiguredMaxAreaCount()
                || AppConfig.GetReportLabSolDbEnabled() != previous.LabSolDbEnabled)
                return null;

            // Samples are sorted by name so that position i lines up with index.Samples[i]. Each
            // sample must be the same object instance and still be current; a count or order
            // change returns null.
            Sample[] samples = DataManager.Instance.Samples
                .OrderBy(delegate (Sample sample) { return sample.Name; }).ToArray();
            if (samples.Length != index.Samples.Length) return null;
            for (int i = 0; i < samples.Length; i++)
                if (!object.ReferenceEquals(samples[i], index.Samples[i].Sample)
                    || !index.Samples[i].IsCurrent()) return null;

            var positions = new List<LiveSourcePosition>();
            // Each changed compound must still sit at the sample and compound position the index
            // recorded, with unchanged metadata; a single mismatch discards the whole selective
            // capture.
            foreach (CompoundData compound in pendingLiveSourceChanges)
            {
                token.ThrowIfCancellationRequested();
                LiveSourcePosition position;
                if (!index.Positions.TryGetValue(compound, out position)
                    || !position.SameMetadata() || !object.ReferenceEquals(
                    samples[position.SampleIndex].Data[position.CompoundIndex], compound))
                    return null;
                positions.Add(position);
            }

            // Everything except Cells, Concentrations and IsPartial is carried over from the
            // previous input, so the selective path never changes the row, sample or transition
            // layout.
            var input = new LiveInput
            {
                IsPartial = true,
                SourceIndex = index,
                Cancellation = token,
                Signature = previous.Signature,
                StructureSignature = previous.StructureSignature,
                Rows = previous.Rows,
                Samples = previous.Samples,
                MetadataRows = previous.MetadataRows,
                LabSolDbEnabled = previous.LabSolDbEnabled,
                Quant = previous.Quant,
                Intercept = previous.Intercept,
                Limit = previous.Limit,
                Weighting = previous.Weighting,
                Template = previous.Template,
                Overrides = previous.Overrides,
                TransitionRows = previous.TransitionRows,
                TransitionReferences = previous.TransitionReferences,
                HasCellReferences = true
            };
            // Copies each concentration entry into the new input's own collection.
            foreach (var concentration in previous.Concentrations)
                input.Concentrations.Add(concentration.Key, concentration.Value);
            // Cells are keyed by sheet, row and column, so a later put for the same cell replaces
            // the earlier one.
            Action<string, int, int, object, Color?> put = delegate (string sheet, int row, int column,
                object value, Color? color)
            {
                input.Cells[new LiveCellKey { Sheet = sheet, Row = row, Column = column }] =
                    new LiveCell { Sheet = sheet, Row = row, Column = column, Value = value, Color = color };
            };
            foreach (LiveSourcePosition position in positions)
            {
                CompoundData data = position.Data;
                int sample = position.SampleIndex;
                foreach (Tuple<int, ReportRowInfo> row in position.Rows)
                {
                    token.ThrowIfCancellationRequested();
                    int output = row.Item1;
                    AreaData area = GetReportArea(data, row.Item2.AreaIndex);
                    Color judgement = GetReportJudgementColor(
                        GetReportJudgementCode(data, area));
                    // Sample columns on the Area, RT and Height sheets start at column 2; columns
                    // 0 and 1 hold the name and category. Example: sample index 0 goes to column 2
                    // and index 3 to column 5. A missing area or a zero integral is written as
                    // "ND", and the background colour comes from the judgement code.
                    put("Area", output, sample + 2,
                        area == null || area.Integral == 0d ? "ND"
                            : area.Integral, judgement);
                    // RT is reported after subtracting the compound's alignment offset. Example:
                    // RT 5.2 with alignment 0.3 gives 4.9, and a result of 0 or less becomes "ND".
                    // Checked compounds get a light blue background.
                    put("RT", output, sample + 2,
                        area == null || area.RT - data.Alignment <= 0d ? "ND"
                            : area.RT - data.Alignment,
                        data.IsChecked ? Color.FromArgb(200, 200, 255)
                            : Color.FromArgb(255, 255, 255));
                    put("Height", output, sample + 2,
                        area == null || area.Maxvalue == 0d ? "ND"
                            : area.Maxvalue, null);
                    // Peak widths start at column 7 instead of 2, so sample 0 goes to column 7.
                    put("Peak_Width", output, sample + 7,
                        area == null || area.Peak_Width == 0d ? "ND"
                            : area.Peak_Width, null);
                    // The Garuda sheet is transposed: one row per sample (sample + 1) and one
                    // column per output row (output + 1). A missing area is written as 0 rather
                    // than "ND".
                    put("Garuda", sample + 1, output + 1, area?.Integral ?? 0d, null);
                    // The status in Peak_Width column 6 is shared by a row, so only the compound
                    // recorded as that row's last metadata source writes it. This keeps the result
                    // the same as a full capture would give.
                    if (object.ReferenceEquals(index.LastMetadataSource[output], data))
                        put("Peak_Width", output, 6, data.Status, null);
                    // Counts every report row refreshed through the selective path.
                    LiveReportSelectiveRowsCaptured++;
                }
            }
            // When any captured value is new or differs from the previous one, the input gets a
            // fresh random signature so it no longer compares equal to the previous input. Changes
            // in colour alone keep the old signature.
            if (input.Cells.Any(delegate (KeyValuePair<LiveCellKey, LiveCell> pair)
                { return !previous.Cells.ContainsKey(pair.Key)
                    || !Equals(previous.Cells[pair.Key].Value, pair.Value.Value); }))
                input.Signature = "selective:" + Guid.NewGuid().ToString("N",
                    CultureInfo.InvariantCulture);
            return input;
        }

        /// <summary>
        /// Only partial inputs are merged. The new cells are written into the previous input's
        /// Cells dictionary in place, and the input then shares that same dictionary, so afterwards
        /// the two inputs hold one full cell set.
        /// </summary>
        private static void CommitSelectiveLiveInput(LiveInput input, LiveInput previous)
        {
            if (!input.IsPartial) return;
            foreach (KeyValuePair<LiveCellKey, LiveCell> pair in input.Cells)
                previous.Cells[pair.Key] = pair.Value;
            input.Cells = previous.Cells;
            input.IsPartial = false;
        }

        internal long LiveReportTransitionCellUpdateCount { get; private set; }
        /// <summary>
        /// Formula mapping for reports whose rows are grouped into transitions. It checks that the
        /// saved workbook matches the layout and values the transition evaluation would produce,
        /// then replaces output, normalization and calibration values with formulas. It rolls every
        /// replaced cell back if recalculation changes any value.
        /// </summary>
        private static bool TryCreateNamedTransitionReferences(IWorkbook book, LiveInput input)
        {
            // Only one area per transition row (AreaIndex 0), quantitation by area (0) or height
            // (1), and a metadata row count equal to the row count are supported.
            if (input.Rows == 0 || input.Samples == 0 || input.Rows != input.MetadataRows
                || (input.Quant != 0 && input.Quant != 1)
                || input.TransitionRows.Any(delegate (TransitionReportRow row)
                    { return row.AreaIndex != 0; }))
                return LiveReferenceFallback("named transition row shape");
            IRange areaCells = book.Worksheets["Area"].Cells;
            IRange heightCells = book.Worksheets["Height"].Cells;
            IRange output = book.Worksheets[DefaultWorksheetName].Cells;
            IRange calibration = book.Worksheets["Calibration"].Cells;
            bool hasStatistics = input.Concentrations.Count > 0;
            // Calibration header columns are needed only when concentrations exist; -1 marks them
            // as unused.
            int zeroSlopeHeader = hasStatistics
                ? FindCalibrationHeaderColumn(calibration, "Slope (Intercept=0)") : -1;
            int slopeHeader = hasStatistics
                ? FindCalibrationHeaderColumn(calibration, "Slope") : -1;
            int interceptHeader = hasStatistics
                ? FindCalibrationHeaderColumn(calibration, "Intercept") : -1;
            if (hasStatistics && (zeroSlopeHeader < 0 || slopeHeader < 0 || interceptHeader < 0))
                return LiveReferenceFallback("named calibration headers");
            // -1 means no calibration column was found for that sample; the "_calc" column stays
            // -1 when it is absent.
            int[] sourceColumns = Enumerable.Repeat(-1, input.Samples).ToArray();
            int[] calculatedColumns = Enumerable.Repeat(-1, input.Samples).ToArray();
            var names = new HashSet<string>(StringComparer.Ordinal);
            for (int sample = 0; sample < input.Samples; sample++)
            {
                input.Cancellation.ThrowIfCancellationRequested();
                // Sample names come from the Area sheet header row, starting at column 2, and must
                // be non-empty and unique under ordinal comparison.
                string name = areaCells[0, sample + 2].Text;
                if (string.IsNullOrEmpty(name) || !names.Add(name))
                    return LiveReferenceFallback("named duplicate sample");
                if (!hasStatistics) continue;
                // The scan covers a fixed window that grows with the sample count. Example: 3
                // samples scan columns 6 to 51. The column named after the sample must appear
                // exactly once; the "_calc" column is optional, and a later match wins.
                for (int column = 6; column < input.Samples * 4 + 40; column++)
                {
                    if (calibration[0, column].Text == name)
                    {
                        if (sourceColumns[sample] >= 0)
                            return LiveReferenceFallback("named duplicate calibration sample");
                        sourceColumns[sample] = column;
                    }
                    if (calibration[0, column].Text == name + "_calc")
                        calculatedColumns[sample] = column;
                }
                if (sourceColumns[sample] < 0)
                    return LiveReferenceFallback("named calibration sample");
            }
            // Rows are grouped by group name and area index. Every member row is mapped to the
            // same member list sorted by row, so the first member is the group's lowest source
            // row.
            var groupsByRow = new Dictionary<int, List<TransitionReportRow>>();
            foreach (IGrouping<Tuple<string, int>, TransitionReportRow> group in
                input.TransitionRows.GroupBy(delegate (TransitionReportRow row)
                    { return Tuple.Create(row.Group, row.AreaIndex); }))
            {
                List<TransitionReportRow> members = group
                    .OrderBy(delegate (TransitionReportRow row) { return row.Row; }).ToList();
                foreach (TransitionReportRow member in members)
                {
                    // Each member row must lie in 1..Rows, belong to only one group, and carry the
                    // same name in Area column 0.
                    if (member.Row < 1 || member.Row > input.Rows
                        || groupsByRow.ContainsKey(member.Row)
                        || areaCells[member.Row, 0].Text != member.Name)
                        return LiveReferenceFallback("named source mapping");
                    groupsByRow.Add(member.Row, members);
                }
            }
            var map = new LiveTransitionReferenceMap
            {
                SourceColumns = sourceColumns,
                CalculatedColumns = calculatedColumns,
                SlopeColumn = slopeHeader,
                ZeroSlopeColumn = zeroSlopeHeader,
                InterceptColumn = interceptHeader
            };
            // Summary rows are numbered from 1 in the order their groups first appear in the
            // source rows.
            int summaryRow = 0;
            // Results with no judgement use the background colour of this header cell; it sits
            // past all sample-dependent columns.
            Color defaultColor = output[0, input.Samples * 4 + 50].Interior.Color;
            for (int sourceRow = 1; sourceRow <= input.Rows; sourceRow++)
            {
                input.Cancellation.ThrowIfCancellationRequested();
                List<TransitionReportRow> members;
                bool named = groupsByRow.TryGetValue(sourceRow, out members);
                // Only a group's lowest row produces a summary row, and groups made only of
                // qualifiers produce none.
                if (named && members[0].Row != sourceRow) continue;
                if (named && members.All(delegate (TransitionReportRow member)
                    { return TransitionSettings.IsQualifier(member.Role); })) continue;
                if (!named)
                {
                    // Rows outside any group are treated as a single Auto-role member whose group
                    // and comment are the category text. Category text marking a qualifier or
                    // quantifier cannot be handled that way, so the mapping is abandoned.
                    string category = areaCells[sourceRow, 1].Text;
                    if (category.Contains("_qual") || category.Contains("_quan"))
                        return LiveReferenceFallback("unmapped legacy transition");
                    members = new List<TransitionReportRow>
                    {
                        new TransitionReportRow { Row = sourceRow, Name = areaCells[sourceRow, 0].Text,
                            Group = category, Comment = category, Role = TransitionRole.Auto }
                    };
                }
                // The first member that is not a qualifier supplies the name and the row used for
                // RT.
                TransitionReportRow primary = members.First(delegate (TransitionReportRow member)
                    { return !TransitionSettings.IsQualifier(member.Role); });
                int row = ++summaryRow;
                string id = named ? primary.Group : primary.Comment;
                // The output row must show the primary name, the group id, "_self_" in column 2
                // and nothing in column 7. When statistics exist, the calibration row two below
                // must show the same name and id.
                if (output[row, 0].Text != primary.Name || output[row, 1].Text != id
                    || output[row, 2].Text.Trim() != "_self_"
                    || !string.IsNullOrWhiteSpace(output[row, 7].Text)
                    || hasStatistics && (calibration[row + 2, 0].Text != primary.Name
                        || calibration[row + 2, 1].Text != id))
                    return LiveReferenceFallback("named output/ISTD mapping");
                var group = new LiveTransitionReferenceGroup
                {
                    SummaryRow = row,
                    PrimarySourceRow = primary.Row,
                    Members = members,
                    DefaultColor = defaultColor
                };
                // Each stored result must equal a fresh evaluation in both value and colour, and
                // its normalized copy must be a plain value equal to it. Otherwise formulas could
                // change what the saved report shows.
                for (int sample = 0; sample < input.Samples; sample++)
                {
                    object expectedResult;
                    Color expectedColor;
                    EvaluateLiveTransitionCell(book, input, group, sample,
                        out expectedResult, out expectedColor);
                    IRange result = output[row, sample + SummaryFirstSampleColumn];
                    IRange normalized = output[row, sample + 14 + input.Samples];
                    if (!Equals(result.Value, expectedResult) || !result.Interior.Color.Equals(expectedColor)
                        || normalized.HasFormula || !Equals(normalized.Value, result.Value))
                        return LiveReferenceFallback("named response/normalization");
                    // Number formats of every cell the live update may touch are recorded so they
                    // can be reapplied later.
                    foreach (TransitionReportRow member in members)
                    {
                        RememberTransitionFormat(group, areaCells[member.Row, sample + 2]);
                        RememberTransitionFormat(group, heightCells[member.Row, sample + 2]);
                    }
                    RememberTransitionFormat(group, result);
                    RememberTransitionFormat(group, normalized);
                    if (hasStatistics)
                    {
                        RememberTransitionFormat(group, calibration[row + 2, sourceColumns[sample]]);
                        if (calculatedColumns[sample] >= 0)
                            RememberTransitionFormat(group, calibration[row + 2, calculatedColumns[sample]]);
                    }
                }
                map.Groups.Add(row, group);
                // Every member row, qualifiers included, points to its summary row, so a change in
                // any member's source cells can be routed to that row.
                foreach (TransitionReportRow member in members)
                    map.SourceGroups.Add(member.Row, row);
            }
            // Any unmapped displayed row makes the saved output ineligible for this fixed mapping.
            if (!string.IsNullOrEmpty(output[summaryRow + 1, 0].Text))
                return LiveReferenceFallback("named extra output rows");
            // Each replacement stores the cell, its old value and its old formula (null if none),
            // so the finally block can restore the workbook exactly.
            var replacements = new List<Tuple<IRange, object, string>>();
            Action<IRange, string> replace = delegate (IRange cell, string formula)
            {
                replacements.Add(Tuple.Create(cell, cell.Value,
                    cell.HasFormula ? cell.Formula : null));
                cell.Formula = formula;
            };
            bool committed = false;
            try
            {
                foreach (LiveTransitionReferenceGroup group in map.Groups.Values)
                {
                    input.Cancellation.ThrowIfCancellationRequested();
                    int row = group.SummaryRow;
                    int calibrationRow = row + 2;
                    // The RT column gets a formula only when the RT sheet's average cell is not a
                    // division error; otherwise the existing text stays.
                    string rt = NamedRtFormula(book, input, group);
                    if (rt != null) replace(output[row, 4], rt);
                    for (int sample = 0; sample < input.Samples; sample++)
                    {
                        int normalizedColumn = sample + 14 + input.Samples;
                        // The chain is: response cell, then normalized copy, then calibration
                        // source cell, then calculated concentration. Each link is a plain
                        // reference so values pass through unchanged.
                        replace(output[row, normalizedColumn], "=" + NumericReference(
                            output[row, sample + SummaryFirstSampleColumn]));
                        if (!hasStatistics) continue;
                        int sourceColumn = map.SourceColumns[sample];
                        int calculatedColumn = map.CalculatedColumns[sample];
                        replace(calibration[calibrationRow, sourceColumn], "="
                            + NumericReference(output[row, normalizedColumn]));
                        if (calculatedColumn >= 0)
                        {
                            string calculated = NamedCalculatedFormula(calibration,
                                calibrationRow, sourceColumn, map, input.Intercept);
                            if (calculated != null)
                                replace(calibration[calibrationRow, calculatedColumn], calculated);
                        }
                    }
                }
                // After one recalculation, every replaced cell must evaluate to exactly the value
                // it held before. Any difference, for example from lost precision, is reported
                // with its sheet and address and triggers the rollback.
                book.WorkbookSet.Calculate();
                Tuple<IRange, object, string> mismatch = replacements.FirstOrDefault(
                    delegate (Tuple<IRange, object, string> item)
                        { return !Equals(item.Item1.Value, item.Item2); });
                if (mismatch != null)
                    return LiveReferenceFallback("named copy precision "
                        + mismatch.Item1.Worksheet.Name + " " + mismatch.Item1.Address);
                committed = true;
                input.TransitionReferences = map;
                return true;
            }
            finally
            {
                // Runs on any early return or exception, including cancellation. It puts back
                // either the old formula or the old value, then recalculates so dependent cells
                // match again.
                if (!committed)
                {
                    foreach (Tuple<IRange, object, string> item in replacements)
                        SetLiveCellValue(item.Item1, item.Item3 == null ? item.Item2 : item.Item3,
                            item.Item3 != null);
                    book.WorkbookSet.Calculate();
                }
            }
        }
        /// <summary>
        /// Records sheet name, row, column and number format.
        /// </summary>
        private static void RememberTransitionFormat(LiveTransitionReferenceGroup group, IRange cell)
        {
            group.Formats.Add(Tuple.Create(cell.Worksheet.Name, cell.Row, cell.Column, cell.NumberFormat));
        }
        /// <summary>
        /// Returns null when the source cell does not hold a readable number, and the caller then
        /// leaves the calculated cell as it is. With intercept mode 0 the formula is (response -
        /// intercept) / slope; in any other mode it is response / zero-intercept slope. Example:
        /// response 120, intercept 20, slope 50 gives 2. Errors become an empty string.
        /// </summary>
        private static string NamedCalculatedFormula(IRange calibration, int row, int source,
            LiveTransitionReferenceMap map, int intercept)
        {
            double raw;
            if (!TryReadReportNumber(calibration[row, source], out raw)) return null;
            string numerator = calibration[row, source].Address;
            if (intercept == 0)
                numerator = "(" + numerator + "-" + calibration[row, map.InterceptColumn].Address + ")";
            return "=IFERROR(" + numerator + "/" + calibration[row, intercept == 0 ? map.SlopeColumn
                : map.ZeroSlopeColumn].Address + ",\"\")";
        }
        /// <summary>
        /// Builds "average±spread" from the RT sheet's two columns right after the samples.
        /// Example: 3 samples use columns 6 and 7. It returns null when the average already shows a
        /// division error.
        /// </summary>
        private static string NamedRtFormula(IWorkbook book, LiveInput input, LiveTransitionReferenceGroup group)
        {
            IRange rt = book.Worksheets["RT"].Cells;
            IRange average = rt[group.PrimarySourceRow, input.Samples + 3];
            if (average.Text.Contains("#DIV")) return null;
            return "=IFERROR(" + Reference(average) + "&\"±\"&"
                + Reference(rt[group.PrimarySourceRow, input.Samples + 4]) + ",\"\")";
        }
        /// <summary>
        /// Collects the summary rows whose RT text must be refreshed. Only RT sample columns (2 to
        /// Samples + 1) on a group's primary row count, and only when the cell is new or its value
        /// changed.
        /// </summary>
        private static HashSet<int> GetChangedTransitionRtRows(LiveInput input,
            LiveInput previous, LiveTransitionReferenceMap map)
        {
            var rows = new HashSet<int>();
            if (map == null) return rows;
            foreach (KeyValuePair<LiveCellKey, LiveCell> pair in input.Cells)
            {
                LiveCell cell = pair.Value;
                if (cell.Sheet != "RT" || cell.Column < 2
                    || cell.Column >= input.Samples + 2
                    || !map.SourceGroups.TryGetValue(cell.Row, out int output)
                    || map.Groups[output].PrimarySourceRow != cell.Row) continue;
                LiveCell old; if (!previous.Cells.TryGetValue(pair.Key, out old)
                    || !Equals(old.Value, cell.Value)) rows.Add(output);
            }
            return rows;
        }
        private static bool CanUpdateTransitionCells(IWorkbook book, LiveTransitionReferenceMap map,
            HashSet<Tuple<int, int>> dirty, int samples)
        {
            return true;
        }
        /// <summary>
        /// Returns (summary row, sample index) pairs for changed Area or Height sample cells of any
        /// mapped member row. Example: a change in Height column 4 of a member of summary row 3
        /// gives (3, 2).
        /// </summary>
        private static HashSet<Tuple<int, int>> GetChangedTransitionCells(LiveInput input,
            LiveInput previous, LiveTransitionReferenceMap map)
        {
            var cells = new HashSet<Tuple<int, int>>();
            if (map == null) return cells;
            foreach (KeyValuePair<LiveCellKey, LiveCell> pair in input.Cells)
            {
                LiveCell cell = pair.Value;
                if (cell.Sheet != "Area" && cell.Sheet != "Height") continue;
                if (cell.Column < 2
                    || cell.Column >= input.Samples + 2
                    || !map.SourceGroups.TryGetValue(cell.Row, out int group)) continue;
                LiveCell old; if (!previous.Cells.TryGetValue(pair.Key, out old)
                    || !Equals(old.Value, cell.Value))
                    cells.Add(Tuple.Create(group, cell.Column - 2));
            }
            return cells;
        }
        /// <summary>
        /// Repeats the report's transition evaluation from the workbook's current cells. Each
        /// member's response is its area or height depending on Quant, and becomes 0 when its
        /// height is at or below Limit. A non-finite value throws instead of being reported.
        /// </summary>
        private static void EvaluateLiveTransitionCell(IWorkbook book, LiveInput input,
            LiveTransitionReferenceGroup group, int sample, out object result, out Color color)
        {
            IRange areaCells = book.Worksheets["Area"].Cells;
            IRange heightCells = book.Worksheets["Height"].Cells;
            var responses = new List<double>(group.Members.Count);
            foreach (TransitionReportRow member in group.Members)
            {
                double height = ReadReportResponse(heightCells[member.Row, sample + 2]);
                double value = input.Quant == 0
                    ? ReadReportResponse(areaCells[member.Row, sample + 2])
                    : height;
                if (height <= input.Limit) value = 0;
                if (double.IsNaN(value) || double.IsInfinity(value))
                    throw new InvalidOperationException("Invalid transition response.");
                responses.Add(value);
            }
            double selected; int judgement;
            EvaluateTransitionReportGroup(group.Members, responses, out selected, out judgement);
            // A selected response of 0 or less is "ND". Judgement 2 is shown red, 1 yellow, and
            // anything else uses the group's default colour.
            result = selected <= 0d ? "ND" : selected;
            color = judgement == 2
                ? Color.FromArgb(255, 80, 80)
                : judgement == 1
                    ? Color.FromArgb(255, 255, 80) : group.DefaultColor;
        }
        /// <summary>
        /// Formula mapping for reports without transition rows: one summary row per source row that
        /// is not a qualifier. It returns false without writing anything if any check fails, but
        /// once it starts writing formulas there is no rollback.
        /// </summary>
        private static bool TryCreateLiveCellReferences(IWorkbook book, LiveInput input)
        {
            if (input.TransitionRows != null && input.TransitionRows.Count > 0)
                return TryCreateNamedTransitionReferences(book, input);
            if (input.Rows == 0 || input.Samples == 0 || input.Rows != input.MetadataRows
                || (input.Quant != 0 && input.Quant != 1))
                return LiveReferenceFallback("row shape");
            IRange areaCells = book.Worksheets["Area"].Cells;
            IRange heightCells = book.Worksheets["Height"].Cells;
            IRange rtCells = book.Worksheets["RT"].Cells;
            IRange summaryCells = book.Worksheets[DefaultWorksheetName].Cells;
            IRange calibrationCells = book.Worksheets["Calibration"].Cells;
            bool hasStatistics = input.Concentrations.Count > 0;
            int zeroSlopeHeader = hasStatistics
                ? FindCalibrationHeaderColumn(calibrationCells, "Slope (Intercept=0)") : -1;
            int slopeHeader = hasStatistics
                ? FindCalibrationHeaderColumn(calibrationCells, "Slope") : -1;
            int interceptHeader = hasStatistics
                ? FindCalibrationHeaderColumn(calibrationCells, "Intercept") : -1;
            if (hasStatistics && (zeroSlopeHeader < 0 || slopeHeader < 0 || interceptHeader < 0))
                return LiveReferenceFallback("statistics headers");
            // Both arrays are reset to -1 for each sample inside the loop before the header scan.
            var sourceColumns = new int[input.Samples];
            var calculatedColumns = new int[input.Samples];
            var names = new HashSet<string>(StringComparer.Ordinal);
            for (int sample = 0; sample < input.Samples; sample++)
            {
                input.Cancellation.ThrowIfCancellationRequested();
                string name = areaCells[0, sample + 2].Text;
                if (string.IsNullOrEmpty(name) || !names.Add(name))
                    return LiveReferenceFallback("sample names");
                sourceColumns[sample] = -1;
                calculatedColumns[sample] = -1;
                if (!hasStatistics) continue;
                for (int column = 6; column < input.Samples * 4 + 40; column++)
                {
                    if (calibrationCells[0, column].Text == name)
                    {
                        if (sourceColumns[sample] >= 0)
                            return LiveReferenceFallback("duplicate sample header");
                        sourceColumns[sample] = column;
                    }
                    if (calibrationCells[0, column].Text == name + "_calc")
                        calculatedColumns[sample] = column;
                }
                if (sourceColumns[sample] < 0)
                    return LiveReferenceFallback("sample header " + sample);
            }
            var summaryRows = new List<int>();
            for (int row = 1; row <= input.Rows; row++)
            {
                input.Cancellation.ThrowIfCancellationRequested();
                string category = areaCells[row, 1].Text;
                // Rows of the dependent qualifier and merged kinds cannot be expressed as one-row
                // formulas. Plain "_qual" rows are simply skipped and get no summary row.
                if (category.Contains("_qualplus") || category.Contains("_qualbetween")
                    || category.Contains("_quan"))
                    return LiveReferenceFallback("dependent qualifier/merged row " + row);
                if (!category.Contains("_qual"))
                {
                    // The summary row is the next one after the rows already mapped, so summary
                    // rows follow source order without gaps.
                    int summaryRow = summaryRows.Count + 1;
                    if (summaryCells[summaryRow, 0].Text != areaCells[row, 0].Text
                        || summaryCells[summaryRow, 1].Text != category
                        || hasStatistics && calibrationCells[summaryRow + 2, 0].Text != areaCells[row, 0].Text
                        || summaryCells[summaryRow, 2].Text.Trim() != "_self_"
                        || !string.IsNullOrWhiteSpace(summaryCells[summaryRow, 7].Text))
                        return LiveReferenceFallback("summary mapping row " + summaryRow);
                    for (int sample = 0; sample < input.Samples; sample++)
                    {
                        IRange normalized = summaryCells[summaryRow,
                            sample + 14 + input.Samples];
                        // The normalized columns must be plain copies of the responses; real
                        // normalization cannot be rebuilt by the simple reference written below.
                        if (normalized.HasFormula || !Equals(normalized.Value,
                            summaryCells[summaryRow, sample + SummaryFirstSampleColumn].Value))
                            return LiveReferenceFallback("nontrivial normalization row " + summaryRow);
                    }
                    summaryRows.Add(row);
                }
            }
            // A name right after the last mapped summary row means the output has rows this
            // mapping cannot explain.
            if (!string.IsNullOrEmpty(summaryCells[summaryRows.Count + 1, 0].Text))
                return LiveReferenceFallback("unexpected output rows");
            // The round-trip format with the invariant culture writes a literal that parses back
            // to exactly Limit and always uses '.' as the decimal separator.
            string limit = input.Limit.ToString("R", CultureInfo.InvariantCulture);
            for (int summaryRow = 1; summaryRow <= summaryRows.Count; summaryRow++)
            {
                input.Cancellation.ThrowIfCancellationRequested();
                int sourceRow = summaryRows[summaryRow - 1];
                int calibrationRow = summaryRow + 2;
                summaryCells[summaryRow, 4].Formula = "=IFERROR(" + Reference(rtCells[sourceRow,
                    input.Samples + 3]) + "&\"±\"&" + Reference(rtCells[sourceRow,
                    input.Samples + 4]) + ",\"\")";
                for (int sample = 0; sample < input.Samples; sample++)
                {
                    int areaColumn = sample + 2;
                    int responseColumn = sample + SummaryFirstSampleColumn;
                    int normalizedColumn = responseColumn + input.Samples + 2;
                    IRange rawResponse = input.Quant == 0
                        ? areaCells[sourceRow, areaColumn] : heightCells[sourceRow, areaColumn];
                    string raw = "IFERROR(" + NumericResponseReference(rawResponse) + ",0)";
                    string height = "IFERROR(" + NumericResponseReference(
                        heightCells[sourceRow, areaColumn]) + ",0)";
                    // Mirrors EvaluateLiveTransitionCell for a single row: "ND" when the height is
                    // at or below the limit or the raw response is 0 or less. Example: limit 100
                    // and height 80 gives "ND" whatever the area is. Text or error inputs count as
                    // 0.
                    summaryCells[summaryRow, responseColumn].Formula = "=IF(OR(" + height + "<=" + limit
                        + "," + raw + "<=0),\"ND\"," + raw + ")";
                    summaryCells[summaryRow, normalizedColumn].Formula = "=" + NumericReference(
                        summaryCells[summaryRow, responseColumn]);
                    if (!hasStatistics) continue;
                    int sourceColumn = sourceColumns[sample];
                    calibrationCells[calibrationRow, sourceColumn].Formula = "=" + NumericReference(
                        summaryCells[summaryRow, normalizedColumn]);
                    int calculatedColumn = calculatedColumns[sample];
                    if (calculatedColumn < 0) continue;
                    string source = Reference(calibrationCells[calibrationRow, sourceColumn]);
                    string response = NumericResponseReference(calibrationCells[calibrationRow, sourceColumn]);
                    if (input.Intercept == 0)
                        response = "(" + response + "-" + calibrationCells[calibrationRow, interceptHeader].Address + ")";
                    // The calculated concentration stays blank unless the source cell holds a
                    // number. The slope choice follows the intercept mode in the same way as
                    // NamedCalculatedFormula.
                    calibrationCells[calibrationRow, calculatedColumn].Formula = "=IF(ISNUMBER(" + source
                        + "),IFERROR(" + response + "/" + calibrationCells[calibrationRow,
                        input.Intercept == 0 ? slopeHeader : zeroSlopeHeader].Address + ",\"\"),\"\")";
                }
            }
            // Recalculation must come before the quality colours are applied, because the colours
            // depend on the newly computed calibration values.
            book.WorkbookSet.Calculate();
            if (hasStatistics)
                ApplyCalibrationQualityColors(book.Worksheets["Calibration"], input.Intercept == 0);
            return true;
        }
        /// <summary>
        /// Logs why formula mapping was abandoned and always returns false, so checks can simply
        /// return its result.
        /// </summary>
        private static bool LiveReferenceFallback(string reason)
        {
            Trace.WriteLine("Cell references use full calculation: " + reason);
            return false;
        }
        private static string Reference(IRange cell)
        {
            // Builds a sheet-qualified reference with the sheet name in quotes and any apostrophes
            // doubled. Example: a sheet named Lab's gives 'Lab''s'!B3.
            return "'" + cell.Worksheet.Name.Replace("'", "''") + "'!" + cell.Address;
        }
        private static string NumericResponseReference(IRange cell)
        {
            string reference = Reference(cell);
            // Yields the cell's number if it holds one, otherwise the number its text parses to,
            // and 0 when parsing fails.
            return "IF(ISNUMBER(" + reference + ")," + reference
                + ",IFERROR(VALUE(" + reference + "),0))";
        }
        private static string NumericReference(IRange cell)
        {
            return Reference(cell);
        }
        private bool ApplyLiveReferenceChanges(LiveInput input)
        {
            // Runs the asynchronous core with false and blocks the caller until it finishes.
            return ApplyLiveReferenceChangesCoreAsync(input, false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Reports whether every cell in the range still matches the snapshot of the last applied
        /// output. Formula cells are compared by formula text, other cells by value. A range on a
        /// sheet missing from the snapshot, or with no overlap, counts as changed.
        /// </summary>
        private bool LiveReferenceRangeIsUnchanged(IRange range)
        {
            LiveSheet sheet;
            if (appliedLiveOutput == null
                || !appliedLiveOutput.TryGetValue(range.Worksheet.Name, out sheet))
                return false;
            // The check reaches one row and one column past the snapshot, and those cells must
            // hold no formula and no value. Example: a 10-row snapshot and a range over rows 0 to
            // 20 check rows 0 to 10, and row 10 must be empty.
            int lastRow = Math.Min(range.Row + range.RowCount, sheet.Rows + 1);
            int lastColumn = Math.Min(range.Column + range.ColumnCount, sheet.Columns + 1);
            if (range.Row >= lastRow || range.Column >= lastColumn) return false;
            IRange cells = range.Worksheet.Cells;
            for (int row = range.Row; row < lastRow; row++)
            {
                for (int column = range.Column; column < lastColumn; column++)
                {
                    bool inside = row < sheet.Rows && column < sheet.Columns;
                    bool formulaCell = inside && sheet.Formulas[row, column];
                    object fallback = inside ? sheet.Values[row, column] : null;
                    IRange cell = cells[row, column];
                    if (cell.HasFormula != formulaCell
                        || !Equals(formulaCell ? cell.Formula : cell.Value, fallback)) return false;
                }
            }
            return true;
        }
    }
}
