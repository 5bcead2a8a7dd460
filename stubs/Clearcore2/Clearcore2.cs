// Stand-in for the SCIEX Clearcore2 data-access SDK (.wiff files): reads nothing; CreateBatch throws NotSupportedException, which the sample loader reports.
using System;
using Sciex.Data.XYData;

namespace Clearcore2.Data.AnalystDataProvider
{
    public class AnalystWiffDataProvider
    {
    }

    public static class AnalystDataProviderFactory
    {
        public static Batch CreateBatch(string path, AnalystWiffDataProvider provider)
        {
            throw new NotSupportedException("The SCIEX Clearcore2 SDK is not available in this build; cannot read " + path);
        }
    }
}

namespace Clearcore2.Data
{
    public enum ExperimentType
    {
        MS,
        Product,
        MRM
    }

    public class Batch
    {
        /// <summary>
        /// Always empty here, and no Batch is made since CreateBatch throws; the SDK's batch lists
        /// the samples in the .wiff file.
        /// </summary>
        public string[] GetSampleNames()
        {
            return new string[0];
        }

        public Sample GetSample(int index)
        {
            return null;
        }
    }

    public class Sample
    {
        public MassSpectrometerSample MassSpectrometerSample { get; set; }
    }

    public class MassSpectrometerSample
    {
        public int ExperimentCount { get; set; }

        public MSExperiment GetMSExperiment(int index)
        {
            return null;
        }
    }

    public class MSExperiment
    {
        public MSExperimentInfo Details { get; set; }

        public TotalIonChromatogram GetTotalIonChromatogram()
        {
            return null;
        }

        public ExtractedIonChromatogram GetExtractedIonChromatogram(ExtractedIonChromatogramSettings settings)
        {
            return null;
        }
    }

    public class MSExperimentInfo
    {
        public enum PolarityEnum
        {
            Positive,
            Negative
        }

        public PolarityEnum Polarity { get; set; }
        public ExperimentType ExperimentType { get; set; }
        public MassRange[] MassRangeInfo { get; set; }
    }

    public class MassRange
    {
        public string Name { get; set; }
        public double Q1Mass { get; set; }
        public double Q3Mass { get; set; }
    }

    public class ExtractedIonChromatogramSettings
    {
        public ExtractedIonChromatogramSettings(int massRangeIndex)
        {
        }

        public ExtractedIonChromatogramSettings(double startMass, double endMass)
        {
        }
    }
}

namespace Sciex.Data.XYData
{
    public class XYData
    {
        public double[] GetActualXValues()
        {
            return new double[0];
        }

        public double[] GetActualYValues()
        {
            return new double[0];
        }
    }

    public class TotalIonChromatogram : XYData
    {
    }

    public class ExtractedIonChromatogram : XYData
    {
    }
}
