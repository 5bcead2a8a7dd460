/*
 * Turns a Hive data file into a Sample for charting, and can also print a file's contents to the
 * console. ReadSample opens the file and takes its first measurement. For each quantitative
 * analysis in it, ReadSample builds a CompoundData holding a display label, the chromatogram as
 * chart points and formatted Q1, collision energy and Q3 values. The finished list goes into a
 * Sample named after the file, whose UpdateMap is called before it is returned. ReadFile is a
 * static console dump that walks every measurement rather than only the first.
 */
using Arction.Wpf.Charting;
using Reifycs.Hive.DataAccess;
using Reifycs.Hive.DataAccess.Quan;
using System;
using System.Collections.Generic;
using System.IO;

#pragma warning disable CS1591

namespace ComponentAnalysisEditor
{
    /// <summary>
    /// Serves IDataReader through ReadSample; ReadFile is static and uses no instance state.
    /// </summary>
    class HiveDataReader : IDataReader
    {



        /// <summary>
        /// Hive File Data を Sample オブジェクトへ変換して取得する
        /// </summary>
        public Sample ReadSample(string filePath)
        {
            // The sample name is the bare file name, so "data/run01.hive" gives "run01".
            string sampleName = Path.GetFileNameWithoutExtension(filePath);
            var compoundDataList = new List<CompoundData>();

            var hiveFile = new HiveFile(filePath);
            _ = hiveFile.MeasurementCollection.Count;

            // Only the first measurement is read here; any further measurements in the file are
            // ignored.
            Measurement measumet = hiveFile.MeasurementCollection[0];
            for (int quanAnalysisIdx = 0; quanAnalysisIdx < measumet.QuanAnalysisCollection.Count; quanAnalysisIdx++)
            {
                // The loop position is also the transition index given to Compound, so compounds
                // are numbered 0, 1, 2 in file order.
                var transitionIdex = quanAnalysisIdx;
                Console.WriteLine($"\nReading QuanAnalysis. Index: {quanAnalysisIdx}");
                Console.WriteLine($"{"QuanAnalysisType"}: {measumet.QuanAnalysisCollection[quanAnalysisIdx].QuanAnalysisType}");
                Console.WriteLine("CompoundName: " + measumet.QuanAnalysisCollection[quanAnalysisIdx].CompoundName);
                Console.WriteLine($"{"CollisionEnergy"}: {measumet.QuanAnalysisCollection[quanAnalysisIdx].CollisionEnergy}");
                Console.WriteLine($"{"Polarity"}: {measumet.QuanAnalysisCollection[quanAnalysisIdx].Polarity}");
                Console.WriteLine($"{"Q1"}: {measumet.QuanAnalysisCollection[quanAnalysisIdx].Q1}");
                Console.WriteLine($"{"Q3"}: {measumet.QuanAnalysisCollection[quanAnalysisIdx].Q3}");

                // Builds the label passed to Compound from the name, "##", the analysis type, Q1,
                // Q3, polarity and collision energy. For example, name "A", Q1 195.1, Q3 138 and
                // CE 20 give "A##<type> Q1=195.1 Q3=138 <polarity> CE=20".
                string tab_list = measumet.QuanAnalysisCollection[quanAnalysisIdx].CompoundName + "##" + measumet.QuanAnalysisCollection[quanAnalysisIdx].QuanAnalysisType + " Q1="+ measumet.QuanAnalysisCollection[quanAnalysisIdx].Q1 + " Q3="+ measumet.QuanAnalysisCollection[quanAnalysisIdx].Q3 + " " + measumet.QuanAnalysisCollection[quanAnalysisIdx].Polarity + " CE="+ measumet.QuanAnalysisCollection[quanAnalysisIdx].CollisionEnergy;
                

                SeriesPoint[] srs_pts = null;
                // The array is sized to the point count, so each chromatogram point fills one slot
                // in enumeration order, with retention time as X and intensity as Y.
                srs_pts = new SeriesPoint[measumet.QuanAnalysisCollection[quanAnalysisIdx].ChromatogramPointCollection.Count];

                int ptsIdx = 0;
                foreach (ChromatogramPoint dp in measumet.QuanAnalysisCollection[quanAnalysisIdx].ChromatogramPointCollection)
                {
                    srs_pts[ptsIdx] = new SeriesPoint();
                    srs_pts[ptsIdx].X = (double)dp.RetentionTime;
                    srs_pts[ptsIdx].Y = (double)dp.Intensity;
                    ptsIdx++;
                }

                var compoundData = new CompoundData(new Compound(tab_list,transitionIdex));
                compoundData.SeriesPoints = srs_pts;
                // Q1 and Q3 are formatted with the flag set to true and collision energy with
                // false; the Q2 field carries the collision energy.
                compoundData.Q1 = ImportedTransitionMetadata.FormatNumber(measumet.QuanAnalysisCollection[quanAnalysisIdx].Q1, true);
                compoundData.Q2 = ImportedTransitionMetadata.FormatNumber(measumet.QuanAnalysisCollection[quanAnalysisIdx].CollisionEnergy, false);
                compoundData.Q3 = ImportedTransitionMetadata.FormatNumber(measumet.QuanAnalysisCollection[quanAnalysisIdx].Q3, true);
                // A missing compound name becomes an empty comment instead of null.
                compoundData.Comment = (measumet.QuanAnalysisCollection[quanAnalysisIdx].CompoundName != null) ? measumet.QuanAnalysisCollection[quanAnalysisIdx].CompoundName : "";
                if (compoundData != null)
                    compoundDataList.Add(compoundData);
            }

            var sample = new Sample(sampleName, compoundDataList);
            sample.UpdateMap();
            return sample;
        }

        /// <summary>
        /// Prints the settings of every analysis in every measurement, then each chromatogram point
        /// as a tab-separated line of retention time and intensity. It builds no Sample.
        /// </summary>
        public static void ReadFile(string hiveFilePath)
        {
            HiveFile hiveFile = new HiveFile(hiveFilePath);

            Console.WriteLine("\nReading Hive File: " + hiveFilePath);

            var numberOfMeasumet = hiveFile.MeasurementCollection.Count;
            Console.WriteLine($"\nNubmer of Measurement Collection: {numberOfMeasumet}");

            for (int i = 0; i < numberOfMeasumet; i++)
            {
                Measurement measumet = hiveFile.MeasurementCollection[i];

                Console.WriteLine($"\nNumber of QuanAnalysisCollection: {measumet.QuanAnalysisCollection.Count}");
                for (int j = 0; j < measumet.QuanAnalysisCollection.Count; j++)
                {
                    Console.WriteLine($"\nReading QuanAnalysis. Index: {j}");
                    Console.WriteLine($"{"QuanAnalysisType"}: {measumet.QuanAnalysisCollection[j].QuanAnalysisType}");
                    Console.WriteLine("CompoundName: " + measumet.QuanAnalysisCollection[j].CompoundName);
                    Console.WriteLine($"{"CollisionEnergy"}: {measumet.QuanAnalysisCollection[j].CollisionEnergy}");
                    Console.WriteLine($"{"Polarity"}: {measumet.QuanAnalysisCollection[j].Polarity}");
                    Console.WriteLine($"{"Q1"}: {measumet.QuanAnalysisCollection[j].Q1}");
                    Console.WriteLine($"{"Q3"}: {measumet.QuanAnalysisCollection[j].Q3}");

                    Console.WriteLine($"Number of Chromatogram Points: {measumet.QuanAnalysisCollection[j].ChromatogramPointCollection.Count}");
                    foreach (ChromatogramPoint dp in measumet.QuanAnalysisCollection[j].ChromatogramPointCollection)
                    {
                        Console.WriteLine($"{dp.RetentionTime}\t{dp.Intensity}");
                    }
                }
            }
            // The file is disposed only here, after all output is written.
            hiveFile.Dispose();
        }

    }
}
