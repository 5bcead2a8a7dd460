/*
 * Plain data types carry the inputs and outputs of the scatter window's analyses: a statistics
 * request holding two groups of sample indices and their thresholds, a PCA run's outcome with
 * per-sample scores, options and a report that split samples into reference and evaluation sets,
 * and one shared report record whose lists hold OPLS-DA scores, volcano points, box-plot summaries
 * or dendrogram rows. Collection properties start as empty lists, so readers can enumerate them
 * without null checks unless a caller assigns null. Clustering types hold a matrix of named rows,
 * a binary tree of merged nodes and the orderings used for a heat map. Only the box-plot summary
 * and the tree node compute anything themselves.
 */
using Arction.Wpf.Charting;
using Arction.Wpf.Charting.Axes;
using Arction.Wpf.Charting.Annotations;
using Arction.Wpf.Charting.SeriesXY;
using Arction.Wpf.Charting.Titles;
using Arction.Wpf.Charting.Views.ViewXY;
using MCAT.Automation;
using Microsoft.Win32;
using NPOI.HSSF.Util;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;
using NPOI.XSSF.UserModel.Extensions;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using ColorWinForms = System.Drawing.Color;
using MessageBox = System.Windows.MessageBox;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using NpoiCellType = NPOI.SS.UserModel.CellType;
using Path = System.IO.Path;
using UserControl = System.Windows.Controls.UserControl;

namespace ComponentAnalysisEditor
{
    public partial class PcaScatterWindow : Window
    {
        /// <summary>
        /// Nested privately inside the window, so only the window's own code can build one. Its
        /// fields are public and the four lists have no initializer, so they are null until
        /// assigned.
        /// </summary>
        private sealed class StatisticsRequest
        {
            public List<int> SelectedCompounds;
            public List<int> Group1Indices;
            public List<int> Group2Indices;
            public List<string> SampleGroups;
            public string Group1;
            public string Group2;
            /// <summary>
            /// Defaults of 1.0 and 0.05 apply when a caller leaves these two fields untouched.
            /// </summary>
            public double FoldThreshold = 1.0;
            public double PThreshold = 0.05;
        }
    }

    // pca_group_mode (Window1): 0 groups samples by name prefix (G1_G2), 1 puts every sample in "All".
    internal enum PcaGroupingMode
    {
        /// <summary>
        /// The member is pinned to 1 so that it matches the stored integer value, rather than
        /// taking the default numbering that would give it 0.
        /// </summary>
        None = 1
    }

    public class PcaExecutionResult
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
        public string ReportWarning { get; set; }
        /// <summary>
        /// Internal, so only this assembly can set it. It is null until assigned, and invoking it
        /// returns a string.
        /// </summary>
        internal Func<string> CommitReport { get; set; }
        public double Pc1Variance { get; set; }
        public double Pc2Variance { get; set; }
        public string ScoreLabel { get; set; }
        public string PreprocessDescription { get; set; }
        public int UsedSampleCount { get; set; }
        public int UsedCompoundCount { get; set; }
        /// <summary>
        /// Starts as an empty list, so a failed result still enumerates as zero points instead of
        /// throwing on null.
        /// </summary>
        public List<PcaScorePoint> Scores { get; set; } = new List<PcaScorePoint>();
    }

    /// <summary>
    /// SourcePath and ReferenceSampleIndices have no initializer and stay null until set.
    /// EvaluationSampleIndices starts as an empty list, and every numeric setting has a default.
    /// </summary>
    public class AutoPilotTrendOptions
    {
        public string SourcePath { get; set; }
        public IList<int> ReferenceSampleIndices { get; set; }
        public IList<int> EvaluationSampleIndices { get; set; } = new List<int>();
        public double PcaDistanceThreshold { get; set; } = 3.0;
        public double CompoundZThreshold { get; set; } = 3.0;
        public int FocusedCompoundCount { get; set; } = 10;
        public int MinimumReferenceSampleCount { get; set; } = 3;
    }

    /// <summary>
    /// All four lists start empty, so a report that stops early still has enumerable name, distance
    /// and difference collections.
    /// </summary>
    public class AutoPilotTrendReport
    {
        public DateTime ExecutedAt { get; set; }
        public string SourcePath { get; set; }
        public bool Success { get; set; }
        public bool IsAnomaly { get; set; }
        public string StatusMessage { get; set; }
        public string QuantMode { get; set; }
        public string PreprocessDescription { get; set; }
        public int SampleCount { get; set; }
        public int CompoundCount { get; set; }
        public List<string> ReferenceSampleNames { get; set; } = new List<string>();
        public List<string> EvaluationSampleNames { get; set; } = new List<string>();
        public double PcaDistanceThreshold { get; set; }
        public double CompoundZThreshold { get; set; }
        public double MaximumPcaDistance { get; set; }
        public int RequestedFocusedCompoundCount { get; set; }
        public int FocusedCompoundCount { get; set; }
        public bool FocusedPcaCompleted { get; set; }
        public bool DendrogramCompleted { get; set; }
        public List<AutoPilotSampleDistance> SampleDistances { get; set; } = new List<AutoPilotSampleDistance>();
        public List<AutoPilotCompoundDifference> CompoundDifferences { get; set; } = new List<AutoPilotCompoundDifference>();
    }

    public class AutoPilotSampleDistance
    {
        public string SampleName { get; set; }
        public double PC1 { get; set; }
        public double PC2 { get; set; }
        public double StandardizedDistance { get; set; }
    }

    public class AutoPilotCompoundDifference
    {
        public int CompoundIndex { get; set; }
        public string CompoundName { get; set; }
        public double ReferenceMean { get; set; }
        public double EvaluationMean { get; set; }
        public double FoldChange { get; set; }
        public double StandardizedDifference { get; set; }
        public bool ExceedsThreshold { get; set; }
        public bool SelectedForFocusedAnalysis { get; set; }
    }

    /// <summary>
    /// Holds fields for several analyses in one record; nothing here enforces which fields go with
    /// which Kind. All seven lists start empty.
    /// </summary>
    public class StatisticsReportData
    {
        public StatisticsReportKind Kind { get; set; }
        public string SheetName { get; set; }
        public DateTime ExecutedAt { get; set; }
        public string Source { get; set; }
        public string QuantMode { get; set; }
        public string AnalysisTarget { get; set; }
        public string PreprocessDescription { get; set; }
        public string MissingValueDescription { get; set; }
        public int SampleCount { get; set; }
        public int CompoundCount { get; set; }
        public string Group1 { get; set; }
        public string Group2 { get; set; }
        public double FoldThreshold { get; set; }
        public double PValueThreshold { get; set; }
        public double R2X { get; set; }
        public double R2Y { get; set; }
        public int VariableCount { get; set; }
        public List<OplsDaScorePoint> OplsScores { get; set; } = new List<OplsDaScorePoint>();
        public List<VolcanoPoint> VolcanoPoints { get; set; } = new List<VolcanoPoint>();
        public List<BoxPlotPoint> BoxPlotPoints { get; set; } = new List<BoxPlotPoint>();
        public string DistanceMethod { get; set; }
        public string LinkageMethod { get; set; }
        /// <summary>
        /// The sample tree and the compound tree each get their own separate leaf list and merge
        /// list.
        /// </summary>
        public List<DendrogramLeafReportRow> DendrogramLeaves { get; set; } = new List<DendrogramLeafReportRow>();
        public List<DendrogramMergeReportRow> DendrogramMerges { get; set; } = new List<DendrogramMergeReportRow>();
        public List<DendrogramLeafReportRow> DendrogramCompoundLeaves { get; set; } = new List<DendrogramLeafReportRow>();
        public List<DendrogramMergeReportRow> DendrogramCompoundMerges { get; set; } = new List<DendrogramMergeReportRow>();
    }

    public class DendrogramLeafReportRow
    {
        public int Order { get; set; }
        public string NodeId { get; set; }
        public string Name { get; set; }
        public string GroupName { get; set; }
    }

    /// <summary>
    /// Children are referenced by id strings rather than by object references, so a reader links
    /// rows by matching those strings.
    /// </summary>
    public class DendrogramMergeReportRow
    {
        public string MergeId { get; set; }
        public string LeftNodeId { get; set; }
        public string RightNodeId { get; set; }
        public double Distance { get; set; }
        public int LeafCount { get; set; }
    }


    public class PcaScorePoint
    {
        public string SampleName { get; set; }
        public string GroupName { get; set; }
        public string ColorHex { get; set; }
        public double PC1 { get; set; }
        public double PC2 { get; set; }

    }

    public class OplsDaScorePoint
    {
        public string SampleName { get; set; }
        public string GroupName { get; set; }
        public double PredictiveScore { get; set; }
        public double OrthogonalScore { get; set; }
        public double FittedY { get; set; }
    }

    internal class OplsDaResult
    {
        public List<OplsDaScorePoint> Scores { get; set; } = new List<OplsDaScorePoint>();
        public int VariableCount { get; set; }
        public double R2X { get; set; }
        public double R2Y { get; set; }
    }

    public class VolcanoPoint
    {
        public string CompoundName { get; set; }
        public string Group1Name { get; set; }
        public string Group2Name { get; set; }
        public double Group1Mean { get; set; }
        public double Group2Mean { get; set; }
        public double Log2FoldChange { get; set; }
        public double PValue { get; set; }
        public double NegLog10P { get; set; }
        public string Direction { get; set; }

    }

    /// <summary>
    /// Values sits beside precomputed summary figures. Nothing in this class derives Min, the
    /// quartiles, Max or the limits from Values, so whoever fills the object must keep them
    /// consistent.
    /// </summary>
    public class BoxPlotPoint
    {
        public List<double> Values { get; set; } = new List<double>();
        public int Index { get; set; }
        public int CompoundIndex { get; set; }
        public string CompoundName { get; set; }
        public int Count { get; set; }
        public int MissingCount { get; set; }
        public double MissingRate { get; set; }
        public bool HasValues { get; set; }
        public bool IsZeroVariance { get; set; }
        public bool IsSelected { get; set; }
        public double ExtremeLowerLimit { get; set; }
        public double ExtremeUpperLimit { get; set; }
        public int ExtremeOutlierCount { get; set; }
        public double Min { get; set; }
        public double Q1 { get; set; }
        public double Median { get; set; }
        public double Q3 { get; set; }
        public double Max { get; set; }

        /// <summary>
        /// Empty when HasValues is false. Otherwise the median is written in scientific notation
        /// with up to three decimals using the invariant culture; for example, 1500 gives 1.5E+3
        /// and 0.00042 gives 4.2E-4.
        /// </summary>
        public string MedianText =>
            HasValues ? Median.ToString("0.###E+0", CultureInfo.InvariantCulture) : "";
        /// <summary>
        /// Returns false for points without values or with zero variance, whatever the limits hold.
        /// The comparisons are strict, so with limits 2 and 10 a value of exactly 10 is not
        /// flagged, while 10.5 is.
        /// </summary>
        public bool IsExtremeOutlier(double value)
        {
            return HasValues && !IsZeroVariance && (value < ExtremeLowerLimit || value > ExtremeUpperLimit);
        }
    }

    /// <summary>
    /// Names starts empty, but Values has no initializer and is null until it is assigned.
    /// </summary>
    internal class ClusterMatrix
    {
        public List<string> Names { get; set; } = new List<string>();
        public double[,] Values { get; set; }
    }

    /// <summary>
    /// Groups the value grid, the two order lists, the cluster matrices and the tree roots for both
    /// axes, plus ColorScale. Only the three name lists and the two order lists start non-null.
    /// </summary>
    internal class DendrogramHeatMapData
    {
        public List<string> SampleNames { get; set; } = new List<string>();
        public List<string> CompoundNames { get; set; } = new List<string>();
        public List<string> SampleGroups { get; set; } = new List<string>();
        public double[,] ValuesByCompoundSample { get; set; }
        public List<int> SampleOrder { get; set; } = new List<int>();
        public List<int> CompoundOrder { get; set; } = new List<int>();
        public ClusterMatrix SampleMatrix { get; set; }
        public ClusterMatrix CompoundMatrix { get; set; }
        public ClusterNode SampleRoot { get; set; }
        public ClusterNode CompoundRoot { get; set; }
        public double ColorScale { get; set; }
    }

    /// <summary>
    /// Binary tree node: Leaves holds the int entries gathered under this node, while Height and Y
    /// are plain doubles that the class never computes itself.
    /// </summary>
    internal class ClusterNode
    {
        public List<int> Leaves { get; set; } = new List<int>();
        public string Label { get; set; }
        public double Height { get; set; }
        public double Y { get; set; }
        public ClusterNode Left { get; set; }
        public ClusterNode Right { get; set; }
        /// <summary>
        /// A node counts as a leaf only when both children are null, so a node with just one child
        /// is not a leaf.
        /// </summary>
        public bool IsLeaf => Left == null && Right == null;
    }
}
