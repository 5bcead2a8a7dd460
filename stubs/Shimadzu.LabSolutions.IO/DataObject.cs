// Stand-in for the Shimadzu LabSolutions IO SDK (.lcd files): reads nothing; LoadData and every data call throw
// NotSupportedException, which LcdDataReader catches and reports.
using System;
using System.Collections.Generic;
using Shimadzu.LabSolutions.IO.Generic;
using Shimadzu.LabSolutions.IO.Generic.Param;
using Shimadzu.LabSolutions.IO.Generic.Param.LSS;
using Shimadzu.LabSolutions.IO.Generic.Param.MS;

namespace Shimadzu.LabSolutions.IO.Data
{
    internal static class Sdk
    {
        public static Exception Missing()
        {
            return new NotSupportedException("The Shimadzu LabSolutions IO SDK is not available in this build.");
        }
    }

    public class DataObject
    {
        public DataIo IO { get; } = new DataIo();
        public MassData MS { get; } = new MassData();
        public LssData LSSData { get; } = new LssData();
        public QuantitativeData Quantitative { get; } = new QuantitativeData();
        public object RootStorage => null;
    }

    public class DataIo
    {
        public IoModuleResult LoadData(string path) => throw Sdk.Missing();
    }

    public class MassData
    {
        public MassParameters Parameters { get; } = new MassParameters();
        public MassChromatogram Chromatogram { get; } = new MassChromatogram();
        public MassSpectrum Spectrum { get; } = new MassSpectrum();
    }

    public class MassParameters
    {
        public IoModuleResult GetEventInfo(out List<MassEventInfo> events) => throw Sdk.Missing();

        public IoModuleResult GetMassRawRange(ref int startRaw, ref int endRaw, int segment, int eventNo) => throw Sdk.Missing();
    }

    public class MassChromatogram
    {
        public IoModuleResult GetChromatogrambyPpm(out MassChromatogramObject chromatogram, int segment, int eventNo, int mzRaw, short ppmType, short ppm, int channel) => throw Sdk.Missing();

        public IoModuleResult GetChromatogrambyEvent(out MassChromatogramObject chromatogram, MzTransition transition, bool smoothing, bool baseline) => throw Sdk.Missing();

        public IoModuleResult GetTICChromatogram(out MassChromatogramObject chromatogram, int segment, int eventNo) => throw Sdk.Missing();
    }

    public class MassSpectrum
    {
        public IoModuleResult GetMSSpectrumInfo(uint scan, out int retTime, out int externalValue, out int basePeakIntensity, out uint dataPoints, out Polarities polarity, out int segment, out int eventNo) => throw Sdk.Missing();

        public IoModuleResult GetMSSpectrumByScan(out MassSpectrumObject spectrum, uint scan, bool profile) => throw Sdk.Missing();
    }

    public class LssData
    {
        public LssDetectorChannelInfo LSSDetChInfo { get; } = new LssDetectorChannelInfo();
        public LssChromatogram LSSChromatogram { get; } = new LssChromatogram();
    }

    public class LssDetectorChannelInfo
    {
        public IoModuleResult GetChromatogramParameterIDList(out List<ChromatogramParameterId> ids) => throw Sdk.Missing();

        public IoModuleResult GetLSSDataItemInfo(out List<LSSDataItemInfo> items) => throw Sdk.Missing();
    }

    public class LssChromatogram
    {
        public int GetChromatogramCount() => throw Sdk.Missing();

        public IoModuleResult GetLSSChromatogram(out LSSChromatogramObject chromatogram, int channel) => throw Sdk.Missing();

        public IoModuleResult GetLSSChromatogramFromParameterID(out LSSChromatogramObject chromatogram, ChromatogramParameterId id) => throw Sdk.Missing();

        public IoModuleResult GetLSSChromatogramByChannelNumber(out LSSChromatogramObject chromatogram, short channel) => throw Sdk.Missing();
    }

    public class QuantitativeData
    {
        public MassQuantitative MS { get; } = new MassQuantitative();
    }

    public class MassQuantitative
    {
        public IoModuleResult GetCompoundTableAndResult(out MassCompoundResults results, MassEventInfo eventInfo) => throw Sdk.Missing();
    }
}

namespace Shimadzu.LabSolutions.IO.Generic
{
    public enum IoModuleResult
    {
        Success,
        FAILURE
    }
}

namespace Shimadzu.LabSolutions.IO.Generic.Param
{
    public enum Polarities
    {
        Positive,
        Negative
    }

    public enum MassType
    {
        Qtfl,
        Tlm3030
    }
}

namespace Shimadzu.LabSolutions.IO.Generic.Param.LSS
{
    public enum LSSChromagtogramKind
    {
        Chromatogram
    }

    public class LSSChromatogramObject
    {
        public List<double> ChromList { get; set; }
        public double StartRT { get; set; }
        public double EndRT { get; set; }
        public double Interval { get; set; }
        public int Wave { get; set; }
        public string Unit { get; set; }
    }

    public class LSSDataItemInfo
    {
        public LSSChromagtogramKind DataKind { get; set; }
        public short ConventionalChannelID { get; set; }
        public short RawDataChannel { get; set; }
        public string DataName { get; set; }
        public string AdditionalDataName { get; set; }
        public string DataSourceName { get; set; }
        public string DataSourceID { get; set; }
        public string DataSourceGUM { get; set; }
        public string UserDefinedDataSourceName { get; set; }
        public string DataSourceChannelName { get; set; }
        public string ConventionalDetectorName { get; set; }
        public string ConventionalChannelName { get; set; }
        public string ASCIIChannelTagName { get; set; }
    }

    public class ChromatogramParameterId
    {
        public string DataName { get; set; }
        public string DataSourceName { get; set; }
        public string AdditionalDataName { get; set; }
        public string UserDefinedDataSourceName { get; set; }
        public string DataSourceChannelName { get; set; }
        public string ConventionalDetectorName { get; set; }
        public string ParameterName { get; set; }
        public string UnitName { get; set; }
        public int ChNum { get; set; }
    }
}

namespace Shimadzu.LabSolutions.IO.Generic.Param.MS
{
    public class MassEventInfo
    {
        public int Segment { get; set; }
        public int Event { get; set; }
        public int Channel { get; set; }
        public int StartMz { get; set; }
        public int EndMz { get; set; }
        public double CE { get; set; }
        public string AnalysisMode { get; set; }
        public Polarities Polarity { get; set; }
    }

    public class MzTransition
    {
        public int Segment { get; set; }
        public int Event { get; set; }
        public int Channel { get; set; }
        public int StartMass { get; set; }
        public int StartMassRaw { get; set; }
        public int EndMass { get; set; }
        public int EndMassRaw { get; set; }
    }

    public class MassChromatogramObject
    {
        public int[] RetTimeList { get; set; }
        public double[] ChromIntList { get; set; }
        public uint StartPoint { get; set; }
        public uint EndPoint { get; set; }
    }

    public class MassSpectrumObject
    {
        public List<MassSpecMzObject> ProfileList { get; set; }
        public List<MassSpecMzObject> CentroidList { get; set; }
    }

    public class MassSpecMzObject
    {
        public int Mass { get; set; }
        public double Intensity { get; set; }
    }

    public class MassCompoundResults
    {
        public string Name { get; set; }
    }
}
