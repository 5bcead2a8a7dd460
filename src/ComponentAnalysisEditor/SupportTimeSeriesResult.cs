/*
 * Holds one time-series result: sample labels, numeric coordinates, an axis label, named value
 * series, notes, and the classification rules it was based on.
 */
using System;
using System.Collections.Generic;
using SpreadsheetGear;

namespace ComponentAnalysisEditor
{
    internal sealed class SupportTimeSeriesResult
    {
        internal bool IsTime;
        internal string AxisLabel;
        internal List<string> Samples = new List<string>();
        internal List<double> Coordinates = new List<double>();
        /// <summary>
        /// Series names compare ordinally. A null entry marks a missing value rather than zero.
        /// </summary>
        internal Dictionary<string, List<double?>> Series = new Dictionary<string, List<double?>>(StringComparer.Ordinal);
        internal List<string> Notes = new List<string>();
        internal List<LipidClassRule> Classification = new List<LipidClassRule>();
    }
}
