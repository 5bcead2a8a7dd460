/*
 * A node of the peak-judgement flow: a comparison of a metric against a threshold, with Yes, No
 * and Unavailable branches, a colour, a comment and a drawing position.
 */
namespace ComponentAnalysisEditor
{
    public sealed class PeakFlowNode
    {
        public string Id { get; set; }
        public string Label { get; set; }
        public PeakFlowNodeKind Kind { get; set; }
        public PeakFlowMetric Metric { get; set; }
        public PeakFlowComparison Comparison { get; set; }
        public double Threshold { get; set; }
        public string Yes { get; set; }
        public string No { get; set; }
        public string Unavailable { get; set; }
        public PeakFlowColor Color { get; set; }
        public string Comment { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        /// <summary>
        /// A shallow copy: reference-typed property values are shared with the original.
        /// </summary>
        public PeakFlowNode Copy() => (PeakFlowNode)MemberwiseClone();
        public override string ToString() => Id + " — " + Label;
    }
}
