/*
 * Carries a compound identity and an AI classification result for it; ToRule turns a result into a
 * LipidClassRule whose Basis marks it as AI output that needs review.
 */
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;

namespace ComponentAnalysisEditor
{
    internal sealed class SupportCompoundIdentity
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    internal sealed class SupportCompoundClassificationResult
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string ClassName { get; set; }
        public string Status { get; set; }
        public double Confidence { get; set; }
        public string Reason { get; set; }

        /// <summary>
        /// Status "unknown" and "inferred" pick their own wording; any other status, null included,
        /// gets the candidate wording. Confidence shows at most two decimals, so 0.876 appears as
        /// 0.88.
        /// </summary>
        internal LipidClassRule ToRule(bool include)
        {
            string basis = Status == "unknown" ? "Unknown classification"
                : Status == "inferred" ? "Inferred from the name"
                : "Candidate classification based on the name";
            return new LipidClassRule
            {
                Compound = Name,
                LipidClass = ClassName,
                Include = include,
                Basis = "AI classification (review required): " + basis + ". Model self-assessment: " +
                    Confidence.ToString("0.##", CultureInfo.InvariantCulture) +
                    " (not an empirically measured probability). " + Reason
            };
        }
    }
}
