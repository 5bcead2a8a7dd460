// Stand-in for Agilent's MassHunter Data Access API (MassSpecDataReader, .d folders): reads nothing; OpenDataFile throws NotSupportedException, which AgilentMassHunterDataReader catches and logs.
using System;

namespace Agilent.MassSpectrometry.DataAnalysis
{
    [Flags]
    public enum MSScanType
    {
        Scan = 1,
        MultipleReaction = 256
    }

    public enum ChromType
    {
        TotalIon,
        ExtractedIon,
        MultipleReactionMode
    }

    public enum MSLevel
    {
        All,
        MS,
        MSMS
    }

    public enum IonPolarity
    {
        Positive,
        Negative,
        Mixed
    }

    public class MassSpecDataReader
    {
        public BDAMSScanFileInformation MSScanFileInformation { get; set; }

        public bool OpenDataFile(string path)
        {
            throw new NotSupportedException("The Agilent MassHunter Data Access API is not available in this build; cannot read " + path);
        }

        /// <summary>
        /// Always an empty array here; Agilent's reader returns the chromatograms of the open file
        /// that match the filter.
        /// </summary>
        public IBDAChromData[] GetChromatogram(BDAChromFilter filter)
        {
            return new IBDAChromData[0];
        }

        /// <summary>
        /// An empty body here; Agilent's reader closes the open file.
        /// </summary>
        public void CloseDataFile()
        {
        }
    }

    public class BDAMSScanFileInformation
    {
        public MSScanType ScanTypes { get; set; }
    }

    public class BDAChromFilter
    {
        public ChromType ChromatogramType { get; set; }
        public IRange[] IncludeMassRanges { get; set; }
        public MSLevel MSLevelFilter { get; set; }
        public IonPolarity IonPolarityFilter { get; set; }
    }

    public interface IBDAChromData
    {
        double[] XArray { get; }
        double[] YArray { get; }
        IRange[] MZOfInterest { get; }
        IRange MeasuredMassRange { get; }
    }

    public interface IRange
    {
        double Start { get; }
    }

    public class MinMaxRange : IRange
    {
        public MinMaxRange(double min, double max)
        {
            Start = min;
        }

        public double Start { get; }
    }
}
