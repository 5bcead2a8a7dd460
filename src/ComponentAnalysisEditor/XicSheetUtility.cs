/*
 * Reads and fills the XIC target sheet, a CSV whose columns are found by normalized header name
 * under several aliases. ReadXicTargets turns each data row into an XicTarget with an extraction
 * m/z, polarity, tolerance and time window. A missing m/z is calculated from the molecular formula
 * and precursor ion by TryResolveMzAndPolarity, which FillRows also uses to write those values
 * back into sheet rows. SheetLines decodes every sheet read here, and ParseCsvLine splits its
 * lines. XicMissingMz2Data adds zero points for product-ion targets that found no data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Arction.Wpf.Charting;

namespace ComponentAnalysisEditor
{
    // The Scan-XIC target sheet (CSV): headers, fields, and m/z and polarity from a molecular formula and a precursor ion.
    internal static class XicSheetUtility
    {
        // The Scan-XIC targets of the configured XIC sheet, for the readers that extract them.
        internal static List<XicTarget> ReadXicTargets()
        {
            var targets = new List<XicTarget>();
            // With Scan-XIC disabled, the path is null and an empty list is returned.
            string path = AppConfig.GetScanXicEnabled() ? AppConfig.GetXicSheetPathForExtraction() : null;
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return targets;
            string[] lines = SheetLines(File.ReadAllBytes(path));
            if (lines.Length == 0) return targets;
            var columns = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            List<string> header = XicSheetUtility.ParseCsvLine(lines[0]);
            for (int i = 0; i < header.Count; i++)
                if (!columns.ContainsKey(XicSheetUtility.NormalizeHeader(header[i]))) columns.Add(XicSheetUtility.NormalizeHeader(header[i]), i);
            for (int row = 1; row < lines.Length; row++)
            {
                if (string.IsNullOrWhiteSpace(lines[row])) continue;
                List<string> fields = XicSheetUtility.ParseCsvLine(lines[row]);
                // Each lookup tries its aliases in order and takes the first column present in the
                // row, even if that cell is empty. So an empty "mz" cell hides a filled "mass"
                // column.
                Func<string[], string> value = names => TargetField(fields, columns, names);
                double mz = TargetNumber(value(new[] { "mz", "mass", "q1", "q1mz", "ms1mz", "precursormz", "precursor", "exactmass" }), double.NaN);
                string polarity = value(new[] { "polarity", "ionpolarity" });
                // The formula and ion fill the m/z only when the sheet's value is missing or
                // non-positive, and fill the polarity only when it is blank.
                XicSheetUtility.TryResolveMzAndPolarity(value(new[] { "molecularformula", "formula" }), value(new[] { "precursorion", "adduct", "ion" }), ref mz, ref polarity);
                // The reference m/z column is the last fallback, and it is used only if the
                // calculation also gave nothing.
                if (!(mz > 0)) mz = TargetNumber(value(new[] { "mzref", "reference", "referencemz" }), double.NaN);
                double mz2 = TargetNumber(value(new[] { "mz2", "q3", "q3mz", "ms2mz", "productmz", "product", "fragmentmz", "fragment" }), double.NaN);
                // "+", "Positive" and "pos" give "+"; "-" and "Neg" give "-". Anything else gives
                // empty text, which matches functions of either polarity.
                string sign = polarity.Trim().ToLowerInvariant();
                var target = new XicTarget
                {
                    Name = value(new[] { "targetname", "name", "compound" }),
                    Polarity = sign == "+" || sign.StartsWith("pos", StringComparison.Ordinal) ? "+" : sign == "-" || sign.StartsWith("neg", StringComparison.Ordinal) ? "-" : "",
                    Mz = mz,
                    Mz2 = mz2 > 0 ? mz2 : double.NaN,
                    Ppm = TargetNumber(value(new[] { "ppm", "toleranceppm" }), 50.0),
                    ToleranceDa = TargetNumber(value(new[] { "da", "toleranceda", "masswindowda", "masswindow" }), double.NaN),
                    Start = TargetNumber(value(new[] { "start", "starttime", "timefrom", "from" }), double.NegativeInfinity),
                    End = TargetNumber(value(new[] { "end", "endtime", "timeto", "to" }), double.PositiveInfinity)
                };
                // Rows without a positive extraction m/z are skipped. That is the product m/z when
                // one is given, otherwise the precursor m/z.
                if (!(target.ExtractionMz > 0)) continue;
                // A zero or negative ppm falls back to 50, the same default as a blank cell.
                if (!(target.Ppm > 0)) target.Ppm = 50.0;
                // A reversed time window is swapped rather than rejected.
                if (target.Start > target.End) { double swap = target.Start; target.Start = target.End; target.End = swap; }
                // An unnamed target is named after its extraction m/z, for example "XIC 301.1234".
                if (string.IsNullOrWhiteSpace(target.Name)) target.Name = "XIC " + target.ExtractionMz.ToString("0.####", CultureInfo.InvariantCulture);
                targets.Add(target);
            }
            return targets;
        }

        private static string TargetField(List<string> fields, Dictionary<string, int> columns, string[] names)
        {
            foreach (string name in names)
            {
                int i;
                // A column beyond the end of a short row does not count as found, so the next
                // alias is tried.
                if (columns.TryGetValue(XicSheetUtility.NormalizeHeader(name), out i) && i < fields.Count) return (fields[i] ?? "").Trim();
            }
            return "";
        }

        private static double TargetNumber(string text, double fallback)
        {
            double value;
            // A blank or unparsable cell gives the fallback. The invariant culture makes "." the
            // only decimal point.
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : fallback;
        }

        /// <summary>
        /// Mz2 is NaN when no product is given, so HasProductMz is false and extraction uses Mz.
        /// The half-width is the Da tolerance when that is positive, otherwise ppm of the
        /// extraction m/z: 500 at 50 ppm gives Low 499.975 and High 500.025.
        /// </summary>
        internal sealed class XicTarget
        {
            public string Name { get; set; }
            public string Polarity { get; set; }
            public double Mz { get; set; }
            public double Mz2 { get; set; }
            public double Ppm { get; set; }
            public double ToleranceDa { get; set; }
            public double Start { get; set; }
            public double End { get; set; }
            public bool HasProductMz { get { return Mz2 > 0; } }
            public double ExtractionMz { get { return HasProductMz ? Mz2 : Mz; } }
            public double Low { get { return ExtractionMz - HalfWidth; } }
            public double High { get { return ExtractionMz + HalfWidth; } }
            private double HalfWidth { get { return ToleranceDa > 0 ? ToleranceDa : ExtractionMz * Ppm * 1e-6; } }
        }

        /// <summary>
        /// Every entry fits the bracket-and-charge pattern that TryCalculateMz accepts.
        /// </summary>
        internal static readonly string[] PrecursorIonOptions = { "[M+H]+", "[M+Na]+", "[M+K]+", "[M+NH4]+", "[M+H-H2O]+", "[M+2H]2+", "[M]+", "[M-H]-", "[M+Cl]-", "[M+HCOO]-", "[M+CH3COO]-", "[M-2H]2-", "[M]-" };
        /// <summary>
        /// Subtracted once per positive charge and added once per negative charge in
        /// TryCalculateMz.
        /// </summary>
        private const double ElectronMass = 0.000548579909;
        /// <summary>
        /// Monoisotopic masses, in u, of the element symbols a formula may use; any other symbol
        /// makes TryFormulaMass fail.
        /// </summary>
        private static readonly Dictionary<string, double> Monoisotopic = new Dictionary<string, double>
        {
            { "H", 1.00782503207 }, { "D", 2.0141017778 }, { "C", 12.0 }, { "N", 14.0030740048 }, { "O", 15.99491461956 },
            { "S", 31.97207100 }, { "P", 30.97376163 }, { "F", 18.99840322 }, { "Cl", 34.96885268 }, { "Br", 78.9183371 },
            { "I", 126.904473 }, { "Na", 22.9897692809 }, { "K", 38.96370668 }, { "Li", 7.01600455 }, { "Si", 27.9769265325 },
            { "B", 11.0093054 }, { "Se", 79.9165213 }, { "Fe", 55.9349375 }, { "Ca", 39.96259098 }, { "Mg", 23.9850417 }
        };

        /// <summary>
        /// Counts reported by FillRows.
        /// </summary>
        internal sealed class FillResult
        {
            public int ResolvedRows { get; set; }
            public int MzFilled { get; set; }
            public int PolarityFilled { get; set; }
            public int FailedRows { get; set; }
        }

        internal sealed class StructureTarget
        {
            public string Name { get; set; }
            public string Smiles { get; set; }
        }

        // Lower case, letters and digits only: "Target Name" and "targetname", "Precursor_ion" and "precursorion" meet.
        internal static string NormalizeHeader(string value)
        {
            // Null gives empty text. Letters outside ASCII are kept, since char.IsLetterOrDigit
            // accepts them.
            if (value == null) return "";
            StringBuilder sb = new StringBuilder();
            foreach (char ch in value.Trim().ToLowerInvariant())
                if (char.IsLetterOrDigit(ch)) sb.Append(ch);
            return sb.ToString();
        }

        /// <summary>
        /// Splits one line on commas outside double quotes. Inside quotes a doubled quote is a
        /// literal quote, and the quote characters themselves are dropped. Fields are not trimmed,
        /// so a,"b,c","d""e" gives a, b,c and d"e, and an empty line gives one empty field.
        /// </summary>
        internal static List<string> ParseCsvLine(string line)
        {
            List<string> values = new List<string>();
            StringBuilder current = new StringBuilder();
            bool inQuotes = false;
            line = line ?? "";
            for (int i = 0; i < line.Length; i++)
            {
                char ch = line[i];
                if (ch == '"')
                {
                    if (inQuotes && i + 1 < line.Length && line[i + 1] == '"') { current.Append('"'); i++; }
                    else inQuotes = !inQuotes;
                }
                else if (ch == ',' && !inQuotes) { values.Add(current.ToString()); current.Length = 0; }
                else current.Append(ch);
            }
            // The last field is always added, so a trailing comma yields a final empty field.
            values.Add(current.ToString());
            return values;
        }

        // Fills a missing (NaN or non-positive) m/z from formula + precursor ion and an empty polarity from the ion's charge.
        internal static bool TryResolveMzAndPolarity(string formula, string precursorIon, ref double mz, ref string polarity)
        {
            int charge;
            double ionMz;
            // An ion that does not parse returns false and leaves both values untouched.
            if (!TryCalculateMz(formula, precursorIon, out ionMz, out charge)) return false;
            bool changed = false;
            // ionMz is NaN when the ion parsed but the formula did not, so in that case only the
            // polarity can be filled.
            if (!double.IsNaN(ionMz) && (double.IsNaN(mz) || mz <= 0)) { mz = ionMz; changed = true; }
            // The charge is never zero here, because TryCalculateMz rejects a zero charge.
            if (string.IsNullOrWhiteSpace(polarity)) { polarity = charge > 0 ? "+" : "-"; changed = true; }
            return changed;
        }

        // "[nM+A-B]z±": m/z = (n·M(formula) ± adducts − z·electron) / |z|; ionMz is NaN when the formula is missing or unknown.
        private static bool TryCalculateMz(string formula, string precursorIon, out double mz, out int charge)
        {
            mz = double.NaN;
            charge = 0;
            // Group 1 is the multiplier of M, group 2 the run of signed adduct terms, group 3 the
            // charge count and group 4 the sign. Spaces are removed first.
            Match m = Regex.Match((precursorIon ?? "").Replace(" ", ""), @"^\[(\d*)M((?:[+-]\d*[A-Za-z][A-Za-z0-9]*)*)\](\d*)([+-])$");
            if (!m.Success) return false;
            // "[M+2H]2+" gives +2 and "[M-H]-" gives -1. A written charge of 0 gives zero and is
            // rejected below.
            charge = (m.Groups[3].Value.Length == 0 ? 1 : int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture)) * (m.Groups[4].Value == "+" ? 1 : -1);
            if (charge == 0) return false;
            double mass;
            // Returns true with mz still NaN, so the caller can still use the charge for polarity.
            if (!TryFormulaMass(formula, out mass)) return true;
            mass *= m.Groups[1].Value.Length == 0 ? 1 : int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            // Example: C6H12O6 with [M+Na]+ gives 180.0634 + 22.9898 − 0.00055 = 203.0526.
            foreach (Match part in Regex.Matches(m.Groups[2].Value, @"([+-])(\d*)([A-Za-z][A-Za-z0-9]*)"))
            {
                double partMass;
                // An adduct containing an unknown element leaves mz NaN but still returns true.
                if (!TryFormulaMass(part.Groups[3].Value, out partMass)) return true;
                int count = part.Groups[2].Value.Length == 0 ? 1 : int.Parse(part.Groups[2].Value, CultureInfo.InvariantCulture);
                mass += (part.Groups[1].Value == "+" ? 1 : -1) * count * partMass;
            }
            // Dividing by |z| gives the m/z per charge; [M+2H]2+ halves the mass after two
            // electrons are removed.
            mz = (mass - charge * ElectronMass) / Math.Abs(charge);
            return true;
        }

        private static bool TryFormulaMass(string formula, out double mass)
        {
            mass = 0;
            string text = (formula ?? "").Replace(" ", "");
            // The whole text must be element symbols with optional counts, so parentheses, charge
            // signs or a leading lower-case letter fail.
            if (text.Length == 0 || !Regex.IsMatch(text, @"^([A-Z][a-z]?\d*)+$")) return false;
            foreach (Match m in Regex.Matches(text, @"([A-Z][a-z]?)(\d*)"))
            {
                double element;
                if (!Monoisotopic.TryGetValue(m.Groups[1].Value, out element)) return false;
                // A symbol may repeat and each occurrence adds to the sum, so CH3COOH counts C
                // twice.
                mass += element * (m.Groups[2].Value.Length == 0 ? 1 : int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture));
            }
            return true;
        }

        // rows[0] is the header row; fills empty Mz/Polarity cells (all Mz cells when overwriteMz) from Molecular_formula + Precursor_ion.
        internal static FillResult FillRows(List<List<string>> rows, bool overwriteMz)
        {
            FillResult result = new FillResult();
            if (rows == null || rows.Count == 0) return result;
            int mzColumn = Find(rows[0], "mz"), polarityColumn = Find(rows[0], "polarity");
            int formulaColumn = Find(rows[0], "molecularformula", "formula"), ionColumn = Find(rows[0], "precursorion", "adduct", "ion");
            // Without both a formula column and an ion column nothing is filled. The m/z and
            // polarity columns may be absent, in which case only the counts change.
            if (formulaColumn < 0 || ionColumn < 0) return result;
            for (int r = 1; r < rows.Count; r++)
            {
                List<string> row = rows[r];
                string formula = Cell(row, formulaColumn), ion = Cell(row, ionColumn);
                // Rows with neither a formula nor an ion are left alone and not counted.
                if (formula.Length == 0 && ion.Length == 0) continue;
                double mz;
                // With overwriteMz, or an unreadable m/z cell, the m/z is treated as missing so
                // that it is recalculated.
                if (overwriteMz || !double.TryParse(Cell(row, mzColumn), NumberStyles.Float, CultureInfo.InvariantCulture, out mz)) mz = double.NaN;
                string polarity = Cell(row, polarityColumn), oldPolarity = polarity;
                double oldMz = mz;
                bool changed = TryResolveMzAndPolarity(formula, ion, ref mz, ref polarity);
                // A row that still has no positive m/z counts as failed, and its polarity is not
                // written even if it was resolved.
                if (double.IsNaN(mz) || mz <= 0) { result.FailedRows++; continue; }
                // oldMz is NaN whenever the m/z was recalculated, so a successful result differs
                // from it and is written with up to six decimals. An existing valid m/z stays
                // unchanged and is not rewritten.
                if (mzColumn >= 0 && !mz.Equals(oldMz)) { SetCell(row, mzColumn, mz.ToString("0.######", CultureInfo.InvariantCulture)); result.MzFilled++; }
                if (polarityColumn >= 0 && polarity != oldPolarity) { SetCell(row, polarityColumn, polarity); result.PolarityFilled++; }
                // ResolvedRows counts rows where anything was filled, even when there is no column
                // to take the value.
                if (changed) result.ResolvedRows++;
            }
            return result;
        }

        // The lines of an XIC sheet: strict UTF-8 (byte-order marks honoured), else code page 932.
        internal static string[] SheetLines(byte[] bytes)
        {
            // The strict decoder throws on the first invalid UTF-8 sequence, and then the whole
            // buffer is decoded again from the start as code page 932.
            try { return Lines(bytes, new UTF8Encoding(false, true)); }
            catch (DecoderFallbackException) { return Lines(bytes, Encoding.GetEncoding(932)); }
        }

        private static string[] Lines(byte[] bytes, Encoding encoding)
        {
            var lines = new List<string>();
            using (var reader = new StreamReader(new MemoryStream(bytes), encoding))
                for (string line = reader.ReadLine(); line != null; line = reader.ReadLine()) lines.Add(line);
            return lines.ToArray();
        }

        /// <summary>
        /// Reads pairs of name and SMILES. Rows without a SMILES are skipped, and unnamed rows are
        /// named by their one-based line number in the file, so the first data row becomes "Row 2".
        /// </summary>
        internal static List<StructureTarget> ReadStructureTargets(string csvPath)
        {
            string[] lines = SheetLines(File.ReadAllBytes(csvPath));
            List<StructureTarget> targets = new List<StructureTarget>();
            if (lines.Length == 0) return targets;
            List<string> header = ParseCsvLine(lines[0]);
            int smilesColumn = Find(header, "smiles", "smile"), nameColumn = Find(header, "targetname", "name", "compound");
            // A sheet without a SMILES column throws instead of returning an empty list.
            if (smilesColumn < 0) throw new InvalidDataException("The Smiles column was not found.");
            for (int i = 1; i < lines.Length; i++)
            {
                List<string> fields = ParseCsvLine(lines[i]);
                string smiles = Cell(fields, smilesColumn);
                if (smiles.Length == 0) continue;
                string name = Cell(fields, nameColumn);
                targets.Add(new StructureTarget { Name = name.Length == 0 ? "Row " + (i + 1).ToString(CultureInfo.InvariantCulture) : name, Smiles = smiles });
            }
            return targets;
        }

        /// <summary>
        /// Aliases are tried in order, each against every header, so an earlier alias beats an
        /// earlier column. The aliases must already be in normalized form.
        /// </summary>
        private static int Find(List<string> header, params string[] names)
        {
            foreach (string name in names)
                for (int i = 0; i < header.Count; i++)
                    if (NormalizeHeader(header[i]) == name) return i;
            return -1;
        }

        private static string Cell(List<string> row, int column)
        {
            // A negative or out-of-range column gives empty text.
            return column >= 0 && column < row.Count ? (row[column] ?? "").Trim() : "";
        }

        private static void SetCell(List<string> row, int column, string value)
        {
            while (row.Count <= column) row.Add("");
            row[column] = value;
        }
    }

    // Zero placeholders for MS2 (Mz2) XIC targets that found no data, when "Fill missing Mz2 with 0" is on.
    internal static class XicMissingMz2Data
    {
        /// <summary>
        /// Appended to the target's comment by MarkComment when zero points were added.
        /// </summary>
        internal const string Marker = "Mz2 XIC unavailable; zero-filled";

        // Two zero points spanning the target window clipped to the acquisition; false when off, MS1, data present or no finite range.
        internal static bool FillIfMissing(bool hasProductMz, List<SeriesPoint> points, double acquisitionStart, double acquisitionEnd, double targetStart, double targetEnd)
        {
            if (!hasProductMz || points == null || points.Count > 0 || !AppConfig.GetXicMissingMz2ZeroFillEnabled()) return false;
            // Example: an acquisition of 0.5–12 min and a target window of 10–20 give zero points
            // at 10 and 12.
            double start = Math.Max(acquisitionStart, targetStart), end = Math.Min(acquisitionEnd, targetEnd);
            // Open target bounds of ±infinity are clipped by the acquisition range. A NaN
            // acquisition bound carries through Max and Min, so an empty TIC is rejected here.
            if (double.IsNaN(start) || double.IsNaN(end) || double.IsInfinity(start) || double.IsInfinity(end) || end < start) return false;
            points.Add(new SeriesPoint { X = start, Y = 0 });
            points.Add(new SeriesPoint { X = end, Y = 0 });
            return true;
        }

        internal static string MarkComment(string comment, bool filled)
        {
            if (!filled) return comment;
            // An existing comment is kept and the marker is added after "; ", so "Low S/N" becomes
            // "Low S/N; Mz2 XIC unavailable; zero-filled".
            return string.IsNullOrEmpty(comment) ? Marker : comment + "; " + Marker;
        }
    }
}
