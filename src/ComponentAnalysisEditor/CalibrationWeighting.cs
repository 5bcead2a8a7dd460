using System;
using System.Collections.Generic;

namespace ComponentAnalysisEditor
{
    internal static class CalibrationWeighting
    {
        internal static string GetDisplayName(CalibrationWeightingMode mode)
        {
            // Any mode other than the two inverse ones displays as "None".
            return mode == CalibrationWeightingMode.InverseX ? "1/x" : mode == CalibrationWeightingMode.InverseXSquare ? "1/x^2" : "None";
        }

        /// <summary>
        /// Accepts either the display name ("1/x") or the enum name, trimmed and case-insensitive.
        /// Null counts as empty. On failure the mode is None.
        /// </summary>
        internal static bool TryParse(string text, out CalibrationWeightingMode mode)
        {
            foreach (CalibrationWeightingMode candidate in Enum.GetValues(typeof(CalibrationWeightingMode)))
                if (string.Equals((text ?? "").Trim(), GetDisplayName(candidate), StringComparison.OrdinalIgnoreCase)
                    || string.Equals((text ?? "").Trim(), candidate.ToString(), StringComparison.OrdinalIgnoreCase)) { mode = candidate; return true; }
            mode = CalibrationWeightingMode.None;
            return false;
        }

        // False when the weighting cannot use the point (1/x and 1/x^2 need a positive concentration).
        internal static bool TryGetWeight(double concentration, CalibrationWeightingMode mode, out double weight)
        {
            // The weight is computed before validity is checked. For 1/x with concentration 0 it
            // is infinite, so callers must use it only when this returns true.
            weight = mode == CalibrationWeightingMode.None ? 1 : mode == CalibrationWeightingMode.InverseX ? 1 / concentration : 1 / (concentration * concentration);
            return !double.IsNaN(concentration) && !double.IsInfinity(concentration) && (mode == CalibrationWeightingMode.None || concentration > 0);
        }

        // Weighted least squares of response on concentration over the points that are not excluded, as the Calibration sheet formulas compute it.
        internal static bool TryCalculateRegression(List<CalibrationCurvePoint> points, bool interceptEnabled, CalibrationWeightingMode mode, out double slope, out double intercept, out double rSquared)
        {
            // Every output is NaN when the method returns early or fails.
            slope = intercept = rSquared = double.NaN;
            double n = 0, w = 0, sx = 0, sy = 0, sxx = 0, syy = 0, sxy = 0, weight;
            foreach (var p in points ?? new List<CalibrationCurvePoint>())
            {
                // Skipped points are left out of n, so they do not count toward the two-point
                // minimum.
                if (p == null || p.IsExcluded || double.IsNaN(p.Response) || double.IsInfinity(p.Response) || !TryGetWeight(p.Concentration, mode, out weight)) continue;
                n++; w += weight; sx += weight * p.Concentration; sy += weight * p.Response;
                sxx += weight * p.Concentration * p.Concentration; syy += weight * p.Response * p.Response; sxy += weight * p.Concentration * p.Response;
            }
            if (n < 2) return false;
            if (!interceptEnabled)
            {
                // Regression through the origin: slope = Σwxy/Σwx². R^2 is uncentred. Points (1,2)
                // and (2,4) give slope 10/5 = 2 and R^2 = 100/(5·20) = 1.
                slope = sxy / sxx; intercept = 0; rSquared = sxy * sxy / (sxx * syy);
            }
            else
            {
                double numerator = w * sxy - sx * sy, xDenominator = w * sxx - sx * sx, yDenominator = w * syy - sy * sy;
                // Points (1,3) and (2,5) give slope 2/1 = 2 and intercept (8−6)/2 = 1. Equal
                // concentrations make xDenominator 0 and the slope non-finite.
                slope = numerator / xDenominator; intercept = (sy - slope * sx) / w; rSquared = numerator * numerator / (xDenominator * yDenominator);
            }
            // Only slope and intercept are checked. R^2 can still be NaN, for instance when every
            // response is equal.
            return !double.IsNaN(slope) && !double.IsInfinity(slope) && !double.IsNaN(intercept) && !double.IsInfinity(intercept);
        }
    }

    /// <summary>
    /// The Back-calculated fields are filled by CalibrationCurveWindow.BackCalculate. IsExcluded is
    /// toggled by the curve window.
    /// </summary>
    public sealed class CalibrationCurvePoint
    {
        public string SampleName { get; set; }
        public double Concentration { get; set; }
        public double Response { get; set; }
        public double CalculatedResponse { get; set; }
        public double BackCalculatedConcentration { get; set; }
        public double ErrorPercent { get; set; }
        public int SourceRow { get; set; }
        public int SourceColumn { get; set; }
        public bool IsExcluded { get; set; }
    }

    public sealed class CalibrationSamplePoint
    {
        public string SampleName { get; set; }
        public double Concentration { get; set; }
        public double Response { get; set; }
        public int SourceRow { get; set; }
        public int SourceColumn { get; set; }
    }

    /// <summary>
    /// Slope, Intercept and RSquared hold the sheet's curve. The Adjusted values hold the
    /// recalculated one. ApplyCurveAction returns null on success, or an error text.
    /// </summary>
    public sealed class CalibrationCurveModel
    {
        public string CompoundName { get; set; }
        public string Comment { get; set; }
        public bool InterceptEnabled { get; set; }
        public CalibrationWeightingMode WeightingMode { get; set; }
        public int SourceRow { get; set; }
        public double Slope { get; set; }
        public double Intercept { get; set; }
        public double RSquared { get; set; }
        public double AdjustedSlope { get; set; }
        public double AdjustedIntercept { get; set; }
        public double AdjustedRSquared { get; set; }
        public List<CalibrationCurvePoint> Points { get; set; } = new List<CalibrationCurvePoint>();
        public Func<CalibrationCurveModel, string> ApplyCurveAction { get; set; }
        public List<CalibrationSamplePoint> SelectedSamples { get; } = new List<CalibrationSamplePoint>();
        public int SelectedSampleCount { get; set; }
    }
}
