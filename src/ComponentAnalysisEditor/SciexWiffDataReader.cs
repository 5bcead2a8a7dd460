/*
 * Reads a WIFF batch into one Sample per batch sample. For each experiment it adds the TIC first.
 * It then adds one XIC per configured Scan-XIC target whose polarity and scan type fit the
 * experiment. For MRM experiments it finally adds one chromatogram per mass range. The running
 * data.Count becomes each new entry's compound index, so indices follow the order of addition.
 */
using System.Collections.Generic;
using System.IO;
using Clearcore2.Data;
using Clearcore2.Data.AnalystDataProvider;
using Sciex.Data.XYData;

namespace ComponentAnalysisEditor
{
    // SCIEX .wiff: one Sample per WIFF sample, named by the wiff_sample_name_mode setting; TIC per experiment, one XIC per MRM transition and the Scan-XIC targets.
    internal sealed class SciexWiffDataReader : IMultiSampleDataReader
    {
        public Sample ReadSample(string filepath)
        {
            List<Sample> samples = ReadSamples(filepath);
            // Returns the first sample of the batch, or null when the batch has none.
            return samples.Count > 0 ? samples[0] : null;
        }

        public List<Sample> ReadSamples(string filepath)
        {
            Batch batch = AnalystDataProviderFactory.CreateBatch(filepath, new AnalystWiffDataProvider());
            string[] names = batch.GetSampleNames();
            string fileName = Path.GetFileNameWithoutExtension(filepath);
            // Mode 1 uses the sample names stored in the WIFF file; any other mode names samples
            // after the file.
            bool wiffNames = AppConfig.GetWiffSampleNameMode() == 1;
            List<XicSheetUtility.XicTarget> targets = XicSheetUtility.ReadXicTargets();
            List<Sample> samples = new List<Sample>();
            for (int s = 0; s < names.Length; s++)
            {
                MassSpectrometerSample ms = batch.GetSample(s).MassSpectrometerSample;
                List<CompoundData> data = new List<CompoundData>();
                for (int e = 0; e < ms.ExperimentCount; e++)
                {
                    MSExperiment experiment = ms.GetMSExperiment(e);
                    TotalIonChromatogram tic = experiment.GetTotalIonChromatogram();
                    double[] minutes = tic.GetActualXValues();
                    // With several experiments each TIC gets an experiment suffix after "##", such
                    // as "TIC##Experiment 2". A single experiment gives a plain "TIC".
                    data.Add(VendorChromatogram.Create(ms.ExperimentCount > 1 ? "TIC##Experiment " + (e + 1) : "TIC", data.Count, minutes, tic.GetActualYValues()));
                    string polarity = experiment.Details.Polarity == MSExperimentInfo.PolarityEnum.Negative ? "-" : "+";
                    foreach (XicSheetUtility.XicTarget target in targets)
                    {
                        // A target is skipped in three cases: the TIC has no time points, the
                        // target names a polarity other than this experiment's, or the experiment
                        // type does not fit. Product-ion targets need a Product experiment and all
                        // other targets need a plain MS one.
                        if (minutes.Length == 0 || (target.Polarity.Length > 0 && target.Polarity != polarity) ||
                            experiment.Details.ExperimentType != (target.HasProductMz ? ExperimentType.Product : ExperimentType.MS))
                        {
                            continue;
                        }
                        ExtractedIonChromatogram xic = experiment.GetExtractedIonChromatogram(new ExtractedIonChromatogramSettings(target.Low, target.High));
                        // The TIC's first and last times bound the acquisition for the XIC. A null
                        // result is not added.
                        CompoundData xicData = VendorChromatogram.Xic(target, "SCIEX Experiment " + (e + 1), data.Count, xic.GetActualXValues(), xic.GetActualYValues(), minutes[0], minutes[minutes.Length - 1]);
                        if (xicData != null)
                        {
                            data.Add(xicData);
                        }
                    }
                    if (experiment.Details.ExperimentType != ExperimentType.MRM)
                    {
                        continue;
                    }
                    MassRange[] ranges = experiment.Details.MassRangeInfo;
                    for (int r = 0; r < ranges.Length; r++)
                    {
                        // The settings take the mass-range index, so each MRM transition yields
                        // its own chromatogram, named by its Q1 and Q3.
                        ExtractedIonChromatogram xic = experiment.GetExtractedIonChromatogram(new ExtractedIonChromatogramSettings(r));
                        data.Add(VendorChromatogram.Create(VendorChromatogram.Transition(ranges[r].Name, ranges[r].Q1Mass, ranges[r].Q3Mass), data.Count, xic.GetActualXValues(), xic.GetActualYValues()));
                    }
                }
                // Example: "run.wiff" with three samples and no usable stored names gives run_1,
                // run_2 and run_3; with one sample it gives "run". A blank stored name falls back
                // the same way.
                string name = wiffNames && !string.IsNullOrWhiteSpace(names[s]) ? names[s] : names.Length > 1 ? fileName + "_" + (s + 1) : fileName;
                Sample sample = new Sample(name, data);
                sample.UpdateMap();
                samples.Add(sample);
            }
            return samples;
        }
    }
}
