/*
 * Reads one Thermo .raw file into a single Sample named after the file. It builds one list of
 * trace settings: the MS TIC, then a TIC per non-MS1 scan filter, then one mass-range trace per
 * Scan-XIC target. All traces are fetched in a single call and come back in the same order.
 * Positions below names.Count are therefore the named chromatograms, and the rest are the targets
 * in their order.
 */
using System.Collections.Generic;
using System.IO;
using ThermoFisher.CommonCore.Data;
using ThermoFisher.CommonCore.Data.Business;
using ThermoFisher.CommonCore.Data.FilterEnums;
using ThermoFisher.CommonCore.Data.Interfaces;
using ThermoFisher.CommonCore.RawFileReader;

namespace ComponentAnalysisEditor
{
    // Thermo .raw: MS TIC, one chromatogram per MSn scan filter (SRM/SIM/MS2 channels) and the Scan-XIC targets.
    internal sealed class ThermoRawDataReader : IDataReader
    {
        public Sample ReadSample(string filepath)
        {
            List<CompoundData> data = new List<CompoundData>();
            List<XicSheetUtility.XicTarget> targets = XicSheetUtility.ReadXicTargets();
            using (IRawDataPlus raw = RawFileReaderAdapter.FileFactory(filepath))
            {
                // Selects the MS data before any filters or chromatograms are read.
                raw.SelectMsData();
                List<string> names = new List<string> { "TIC" };
                List<IChromatogramSettings> settings = new List<IChromatogramSettings> { new ChromatogramTraceSettings(TraceType.TIC) };
                foreach (IScanFilter filter in raw.GetFilters())
                {
                    // MS1 filters are left out, so the overall TIC stands for them.
                    if (filter.MSOrder != MSOrderType.Ms)
                    {
                        names.Add(filter.ToString());
                        settings.Add(new ChromatogramTraceSettings(TraceType.TIC) { Filter = filter.ToString() });
                    }
                }
                foreach (XicSheetUtility.XicTarget target in targets)
                {
                    // The target's filter is its polarity followed by "ms2" for product-ion
                    // targets or "ms" otherwise. With polarity "+" and a product m/z that gives "+
                    // ms2"; a blank polarity gives just "ms".
                    settings.Add(new ChromatogramTraceSettings((target.Polarity + " " + (target.HasProductMz ? "ms2" : "ms")).Trim(), new[] { new Range(target.Low, target.High) }));
                }
                IChromatogramData chromatograms = raw.GetChromatogramData(settings.ToArray(), -1, -1);
                for (int i = 0; i < names.Count; i++)
                {
                    data.Add(VendorChromatogram.Create(names[i], i, chromatograms.PositionsArray[i], chromatograms.IntensitiesArray[i]));
                }
                // The first trace's times give the acquisition bounds, and NaN is passed when that
                // trace is empty.
                double[] minutes = chromatograms.PositionsArray[0];
                for (int t = 0; t < targets.Count; t++)
                {
                    // Using data.Count keeps XIC indices after the named chromatograms, and
                    // targets that return null are skipped.
                    CompoundData xic = VendorChromatogram.Xic(targets[t], "Thermo", data.Count, chromatograms.PositionsArray[names.Count + t], chromatograms.IntensitiesArray[names.Count + t],
                        minutes.Length > 0 ? minutes[0] : double.NaN, minutes.Length > 0 ? minutes[minutes.Length - 1] : double.NaN);
                    if (xic != null)
                    {
                        data.Add(xic);
                    }
                }
            }
            Sample sample = new Sample(Path.GetFileNameWithoutExtension(filepath), data);
            sample.UpdateMap();
            return sample;
        }
    }
}
