// Stand-in for Thermo Fisher's RawFileReader (ThermoFisher.CommonCore, .raw files): reads nothing; FileFactory throws NotSupportedException, which the sample loader reports.
using System;
using System.Collections.Generic;
using ThermoFisher.CommonCore.Data.Business;
using ThermoFisher.CommonCore.Data.FilterEnums;
using ThermoFisher.CommonCore.Data.Interfaces;

namespace ThermoFisher.CommonCore.RawFileReader
{
    public static class RawFileReaderAdapter
    {
        public static IRawDataPlus FileFactory(string fileName)
        {
            throw new NotSupportedException("The Thermo Fisher RawFileReader is not available in this build; cannot read " + fileName);
        }
    }
}

namespace ThermoFisher.CommonCore.Data
{
    public static class RawDataExtensions
    {
        /// <summary>
        /// Empty here; the real extension selects the first mass-spectrometer device.
        /// </summary>
        public static void SelectMsData(this IRawDataPlus rawData)
        {
        }
    }
}

namespace ThermoFisher.CommonCore.Data.Interfaces
{
    public interface IRawDataPlus : IDisposable
    {
        IReadOnlyList<IScanFilter> GetFilters();
        IChromatogramData GetChromatogramData(IChromatogramSettings[] settings, int startScan, int endScan);
    }

    public interface IScanFilter
    {
        MSOrderType MSOrder { get; }
    }

    public interface IChromatogramSettings
    {
    }

    public interface IChromatogramData
    {
        double[][] PositionsArray { get; }
        double[][] IntensitiesArray { get; }
    }
}

namespace ThermoFisher.CommonCore.Data.Business
{
    public enum TraceType
    {
        TIC
    }

    public class Range
    {
        public Range(double low, double high)
        {
        }
    }

    public class ChromatogramTraceSettings : IChromatogramSettings
    {
        public ChromatogramTraceSettings(TraceType trace)
        {
        }

        /// <summary>
        /// Ignores both arguments, so Filter stays null, unlike the real constructor, which stores
        /// them.
        /// </summary>
        public ChromatogramTraceSettings(string filter, Range[] ranges)
        {
        }

        public string Filter { get; set; }
    }
}

namespace ThermoFisher.CommonCore.Data.FilterEnums
{
    public enum MSOrderType
    {
        Ms = 1,
        Ms2
    }
}
