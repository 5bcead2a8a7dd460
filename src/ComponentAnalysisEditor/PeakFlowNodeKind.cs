/*
 * Declares the node kinds, metrics, comparison operators and colours for peak flows, each numbered
 * from 0, so Start, SignalToNoise, GreaterOrEqual and Green are the default values.
 */
using System.Windows;

namespace ComponentAnalysisEditor
{
    public enum PeakFlowNodeKind
    {
        Start,
        Condition,
        Result
    }

    public enum PeakFlowMetric
    {
        SignalToNoise,
        Width80PercentOfRange,
        NonZeroDataPointCount,
        QuantifierQualifierApexDifferenceMinutes,
        CalculatedConcentration,
        IsCalibrationSample,
        DetectionSignalToNoise
    }

    public enum PeakFlowComparison
    {
        GreaterOrEqual,
        Greater,
        LessOrEqual,
        Less
    }

    public enum PeakFlowColor
    {
        Green,
        Yellow,
        Red,
        Gray,
        Black
    }

}
