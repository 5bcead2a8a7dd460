using System.Text.RegularExpressions;

namespace ComponentAnalysisEditor
{
    // The trainer's result line: MCAT_TRAIN_SUMMARY saved=<n> rejected=<n> skipped=<n>.
    internal static class AiTrainingSummary
    {
        internal static bool TryParse(string line, out int saved, out int rejected, out int skipped)
        {
            Match match = Regex.Match(line ?? "", @"^MCAT_TRAIN_SUMMARY\s+saved=(?<saved>\d+)\s+rejected=(?<rejected>\d+)\s+skipped=(?<skipped>\d+)", RegexOptions.CultureInvariant);
            saved = rejected = skipped = 0;
            return match.Success && int.TryParse(match.Groups["saved"].Value, out saved)
                && int.TryParse(match.Groups["rejected"].Value, out rejected) && int.TryParse(match.Groups["skipped"].Value, out skipped);
        }
    }
}
