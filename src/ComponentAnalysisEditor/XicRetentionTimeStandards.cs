/*
 * Builds the options for retention-time correction from the user's settings and the XIC sheet.
 * Resolve copies the enabled flag and the tolerances and names the XIC sheet as the reference
 * source. It then fingerprints the sheet bytes with SHA-256 and adds one standard for each data
 * row with a positive RT. A missing path or file returns the copied settings with no fingerprint
 * and no standards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace ComponentAnalysisEditor
{
    // The internal RT standards of RT correction are the XIC sheet rows that give a reference RT (column "RT", minutes).
    internal static class XicRetentionTimeStandards
    {
        internal static RetentionTimeCorrectionOptions Resolve(RetentionTimeCorrectionOptions options, string xicSheetPath)
        {
            var resolved = new RetentionTimeCorrectionOptions
            {
                Enabled = options.Enabled,
                MaxShiftMinutes = options.MaxShiftMinutes,
                SearchToleranceMinutes = options.SearchToleranceMinutes,
                StandardAgreementToleranceMinutes = options.StandardAgreementToleranceMinutes,
                ReferenceSource = "XIC sheet"
            };
            if (string.IsNullOrWhiteSpace(xicSheetPath) || !File.Exists(xicSheetPath)) return resolved;
            byte[] bytes = File.ReadAllBytes(xicSheetPath);
            // The hash is taken over the raw bytes and written as uppercase hex without dashes, so
            // any byte change in the sheet changes the fingerprint.
            using (var sha = SHA256.Create()) resolved.ReferenceSourceFingerprint = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
            string[] lines = XicSheetUtility.SheetLines(bytes);
            if (lines.Length == 0) return resolved;
            List<string> header = XicSheetUtility.ParseCsvLine(lines[0]).Select(XicSheetUtility.NormalizeHeader).ToList();
            // Finds a column by its normalized header name, taking the first of any duplicates. An
            // absent column or a short row gives empty text.
            Func<List<string>, string, string> field = (row, name) => header.IndexOf(name) is int i && i >= 0 && i < row.Count ? row[i].Trim() : "";
            foreach (string line in lines.Skip(1).Where(l => !string.IsNullOrWhiteSpace(l)))
            {
                List<string> row = XicSheetUtility.ParseCsvLine(line);
                // Rows with a missing, non-numeric, zero or negative RT are skipped. The number is
                // read with the invariant culture, so a decimal comma does not parse.
                if (!double.TryParse(field(row, "rt"), NumberStyles.Float, CultureInfo.InvariantCulture, out double rt) || rt <= 0) continue;
                resolved.Standards.Add(new RetentionTimeStandardRule
                {
                    CompoundName = field(row, "targetname"),
                    Q1 = field(row, "mz"),
                    Q3 = field(row, "mz2"),
                    AlternativeQ1 = field(row, "mzref"),
                    ReferenceRtMinutes = rt
                });
            }
            return resolved;
        }
    }
}
