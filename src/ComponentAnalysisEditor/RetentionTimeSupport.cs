/*
 * Parses the retention_time_support option string into settings for reading the RT sheet. Empty
 * input returns the defaults: samples "selected", a 0.3-minute search half-window, and the
 * caller's peak width after it passes Positive. Non-empty input must be a JSON object whose keys
 * are only sheet, samples, rt_tolerance_min or peak_width_min, matched case-sensitively; any other
 * key throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ComponentAnalysisEditor;

/// <summary>
/// MOVE execute の retention_time_support オプション。
/// sheet は Excel の RT 情報を読むシート名。
/// </summary>
internal sealed class RetentionTimeSupportOptions
{
    internal string SheetName;
    /// <summary>
    /// Parse accepts only "selected" or "all" here.
    /// </summary>
    internal string Samples = "selected"; // selected または all
    internal double SearchHalfWindowMinutes = 0.3;
    internal double PeakWidthMinutes;

    internal static RetentionTimeSupportOptions Parse(string value, double defaultPeakWidth)
    {
        // The default peak width is validated before the input is examined, so an invalid default
        // throws even for empty input.
        var options = new RetentionTimeSupportOptions { PeakWidthMinutes = Positive(defaultPeakWidth, "peak_width_min") };
        if (string.IsNullOrWhiteSpace(value)) return options;
        // This cap matches MaxJsonLength below; RecursionLimit 4 limits nesting depth.
        if (value.Length > 8192)
            throw new InvalidOperationException("RT options are too long.");
        Dictionary<string, object> parsed;
        try
        {
            parsed = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 8192, RecursionLimit = 4 }
                .DeserializeObject(value) as Dictionary<string, object>;
        }
        catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException)
        {
            throw new InvalidOperationException("Specify RT options as a JSON object.", ex);
        }
        // JSON arrays or scalars do not deserialize to a dictionary, so they end up here.
        if (parsed == null)
            throw new InvalidOperationException("Specify RT options as a JSON object.");
        foreach (KeyValuePair<string, object> pair in parsed)
        {
            switch (pair.Key)
            {
                case "sheet":
                    // A non-string value becomes null and fails the check below.
                    options.SheetName = pair.Value as string;
                    if (string.IsNullOrWhiteSpace(options.SheetName) || options.SheetName.Length > 255
                        || options.SheetName.Any(char.IsControl))
                        throw new InvalidOperationException("Specify the exact worksheet name.");
                    break;
                case "samples":
                    string sampleMode = pair.Value as string;
                    if (sampleMode != "all" && sampleMode != "selected")
                        throw new InvalidOperationException("samples must be all or selected.");
                    options.Samples = sampleMode;
                    break;
                case "rt_tolerance_min":
                    options.SearchHalfWindowMinutes = Number(pair.Value, pair.Key);
                    break;
                case "peak_width_min":
                    options.PeakWidthMinutes = Number(pair.Value, pair.Key);
                    break;
                default:
                    throw new InvalidOperationException("Unsupported RT option: " + pair.Key);
            }
        }
        return options;
    }

    /// <summary>
    /// Accepts only boxed int, long, decimal or double; strings and booleans are rejected even when
    /// they look numeric.
    /// </summary>
    private static double Number(object value, string name)
    {
        if (!(value is int) && !(value is long) && !(value is decimal) && !(value is double))
            throw new InvalidOperationException(name + " must be a JSON number in minutes.");
        return Positive(Convert.ToDouble(value, CultureInfo.InvariantCulture), name);
    }

    /// <summary>
    /// The valid range is (0, 100000] minutes: 0 throws, while 100000 passes.
    /// </summary>
    internal static double Positive(double value, string name)
    {
        if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0 || value > 100000)
            throw new InvalidOperationException(name + " must be greater than zero and at most 100000 minutes.");
        return value;
    }
}
