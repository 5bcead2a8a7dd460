/*
 * Declares three calibration weighting choices; None, numbered 0, is the default value.
 */
using System.Security.Cryptography;

namespace ComponentAnalysisEditor
{
    public enum CalibrationWeightingMode
    {
        None,
        InverseX,
        InverseXSquare
    }
}
