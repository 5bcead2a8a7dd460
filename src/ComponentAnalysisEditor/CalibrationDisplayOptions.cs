/*
 * Holds five display switches for calibration views, all on by default; only code in this assembly
 * can change them.
 */
namespace ComponentAnalysisEditor
{
    public sealed class CalibrationDisplayOptions
    {
        public bool ShowSelectedSamples { get; internal set; } = true;
        public bool ShowOriginalCurve { get; internal set; } = true;
        public bool ShowOriginalRSquared { get; internal set; } = true;
        public bool ShowNewCurve { get; internal set; } = true;
        public bool ShowNewRSquared { get; internal set; } = true;
    }
}
