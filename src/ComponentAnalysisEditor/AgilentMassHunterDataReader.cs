using System;
using System.Collections.Generic;
using System.IO;
using Agilent.MassSpectrometry.DataAnalysis;

namespace ComponentAnalysisEditor
{
    // Agilent MassHunter .d folder: MS TIC, one chromatogram per MRM transition and the Scan-XIC targets.
    internal sealed class AgilentMassHunterDataReader : IDataReader
    {
        /// <summary>
        /// Returns null instead of throwing on any failure, an unopenable file included, and only
        /// writes the message to the console. Callers must handle a null sample.
        /// </summary>
        public Sample ReadSample(string filepath)
        {
            List<CompoundData> data = new List<CompoundData>();
            MassSpecDataReader reader = new MassSpecDataReader();
            try
            {
                if (!reader.OpenDataFile(filepath))
                {
                    throw new InvalidDataException();
                }
                // These take the first and last retention time of the last non-empty TIC. They
                // stay NaN when there is no TIC or every TIC is empty, and are passed on to every
                // XIC below.
                double start = double.NaN, end = double.NaN;
                foreach (IBDAChromData tic in reader.GetChromatogram(new BDAChromFilter { ChromatogramType = ChromType.TotalIon }))
                {
                    // data.Count is read before Add, so each item's index equals its position in
                    // the list.
                    data.Add(VendorChromatogram.Create("TIC", data.Count, tic.XArray, tic.YArray));
                    if (tic.XArray.Length > 0)
                    {
                        start = tic.XArray[0];
                        end = tic.XArray[tic.XArray.Length - 1];
                    }
                }
                // MRM chromatograms are requested only when the file reports MRM scans.
                if ((reader.MSScanFileInformation.ScanTypes & MSScanType.MultipleReaction) != 0)
                {
                    foreach (IBDAChromData mrm in reader.GetChromatogram(new BDAChromFilter { ChromatogramType = ChromType.MultipleReactionMode }))
                    {
                        // Only the first m/z-of-interest range is used. If that array is empty the
                        // exception falls into the catch, and the whole sample becomes null.
                        data.Add(VendorChromatogram.Create(VendorChromatogram.Transition("MRM", mrm.MZOfInterest[0].Start, mrm.MeasuredMassRange.Start), data.Count, mrm.XArray, mrm.YArray));
                    }
                }
                foreach (XicSheetUtility.XicTarget target in XicSheetUtility.ReadXicTargets())
                {
                    BDAChromFilter filter = new BDAChromFilter
                    {
                        ChromatogramType = ChromType.ExtractedIon,
                        IncludeMassRanges = new IRange[] { new MinMaxRange(target.Low, target.High) },
                        MSLevelFilter = target.HasProductMz ? MSLevel.MSMS : MSLevel.MS,
                        IonPolarityFilter = target.Polarity == "+" ? IonPolarity.Positive : target.Polarity == "-" ? IonPolarity.Negative : IonPolarity.Mixed
                    };
                    foreach (IBDAChromData chromatogram in reader.GetChromatogram(filter))
                    {
                        CompoundData xic = VendorChromatogram.Xic(target, "Agilent", data.Count, chromatogram.XArray, chromatogram.YArray, start, end);
                        // VendorChromatogram.Xic can return null, and those targets are left out,
                        // so later items still take consecutive indexes.
                        if (xic != null)
                        {
                            data.Add(xic);
                        }
                    }
                }
                reader.CloseDataFile();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failure LoadSample():" + ex.Message);
                return null;
            }
            // The sample name is the file name without its last extension, so "Run01.d" gives
            // "Run01".
            Sample sample = new Sample(Path.GetFileNameWithoutExtension(filepath), data);
            // Called once, after every chromatogram has been added.
            sample.UpdateMap();
            return sample;
        }
    }
}
