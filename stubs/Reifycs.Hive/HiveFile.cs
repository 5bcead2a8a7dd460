// Stand-in for the Reifycs Hive SDK (.hmd files): reads nothing; opening a file throws NotSupportedException.
using System;
using System.Collections.Generic;
using Reifycs.Hive.DataAccess.Quan;

namespace Reifycs.Hive.DataAccess
{
    public class HiveFile : IDisposable
    {
        public HiveFile(string path)
        {
            throw new NotSupportedException("The Reifycs Hive SDK is not available in this build; cannot read " + path);
        }

        public List<Measurement> MeasurementCollection { get; } = new List<Measurement>();

        public void Dispose()
        {
        }
    }

    public class Measurement
    {
        public List<QuanAnalysis> QuanAnalysisCollection { get; } = new List<QuanAnalysis>();
    }
}

namespace Reifycs.Hive.DataAccess.Quan
{
    public class QuanAnalysis
    {
        public string QuanAnalysisType { get; set; }
        public string CompoundName { get; set; }
        public double CollisionEnergy { get; set; }
        public string Polarity { get; set; }
        public double Q1 { get; set; }
        public double Q3 { get; set; }
        public List<ChromatogramPoint> ChromatogramPointCollection { get; } = new List<ChromatogramPoint>();
    }

    public class ChromatogramPoint
    {
        public double RetentionTime { get; set; }
        public double Intensity { get; set; }
    }
}
