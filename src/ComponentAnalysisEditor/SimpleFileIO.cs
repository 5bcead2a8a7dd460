/*
 * Parses a text dump of chromatograms into a Sample, where each compound holds a named, indexed
 * series of time/intensity points. ReadSample names the sample after the file and skips the header
 * with ReadSampleMetaData. It then calls ReadConpoundData repeatedly on the same reader, each call
 * consuming one chromatogram block, until a call returns null at end of input between blocks. Both
 * helpers rely on that shared reader position, so the header skip must run first. Any exception,
 * such as a missing file or a malformed number, makes ReadSample print the message and return
 * null.
 */
using Arction.Wpf.Charting;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace ComponentAnalysisEditor
{
    class SimpleDataReader : IDataReader
    {
        public Sample ReadSample(string filePath)
        {
            string sampleName = Path.GetFileNameWithoutExtension(filePath);
            List<CompoundData> compounds = new List<CompoundData>();

            try
            {
                // A missing file is thrown here so it reaches the same catch as parse errors and
                // yields null.
                if (!File.Exists(filePath))
                {
                    throw new FileNotFoundException();
                }

                SortedDictionary<int, Compound> mapping = new SortedDictionary<int, Compound>();
                using (TextReader reader = File.OpenText(filePath))
                {
                    SampleMetaData sampleMetaData = ReadSampleMetaData(reader);
                    while (true)
                    {
                        CompoundData data = ReadConpoundData(reader);
                        if (data == null)
                        {
                            break;
                        }

                        compounds.Add(data);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failure LoadDefinition():" + ex.Message);
                return null;
            }

            Sample sample = new Sample(sampleName, compounds);
            // UpdateMap is called only after the compound list is complete.
            sample.UpdateMap();

            return sample;
        }

        /// <summary>
        /// Advances the reader past the header. It first looks for a line whose text before any
        /// colon contains chromatogramList, then for the next line whose first field is exactly
        /// cvParam. Reaching end of input before both throws, which ReadSample turns into null. The
        /// returned object is never filled.
        /// </summary>
        private SampleMetaData ReadSampleMetaData(TextReader reader)
        {
            SampleMetaData data = new SampleMetaData();

            bool metadaFlag = false;
            while (true)
            {
                string readline = reader.ReadLine();
                if (readline == null)
                {
                    throw new InvalidDataException("Invalid Meta Data");
                }

                string[] template = readline.Trim().Split(':');
                if (metadaFlag == false)
                {
                    if (template[0].Contains("chromatogramList"))
                    {
                        metadaFlag = true;
                    }
                }
                else
                {
                    if (template[0] == "cvParam")
                    {
                        break;
                    }
                }
            }

            return data;
        }

        /// <summary>
        /// Reads one chromatogram block from the reader's current position; each line is trimmed
        /// and split on colons, and the first field is the key. A block ends when both arrays are
        /// read, when a later chromatogram header appears, or at end of input. It returns null only
        /// at end of input with no array read and no empty length declared, which is how ReadSample
        /// knows to stop.
        /// </summary>
        private CompoundData ReadConpoundData(TextReader reader)
        {
            string name = "";
            int index = 0;
            double multiply = 1;
            SeriesPoint[] points = null;
            bool timeRead = false;
            bool intensityRead = false;
            // True only while the call's first line is handled, so a chromatogram header opening
            // this block is passed over while a later one ends it.
            bool unread = true;

            while (true)
            {
                string readline = reader.ReadLine();
                if (readline == null)
                {
                    // End of input still completes the block if it was declared empty or both
                    // arrays are filled.
                    if (points != null && (points.Length == 0 || timeRead && intensityRead))
                        break;

                    if (timeRead || intensityRead)
                    {
                        throw new InvalidDataException("Incomplete chromatogram arrays");
                    }
                    else
                    {
                        return null;
                    }
                }

                var trim = readline.Trim();
                string[] template = trim.Split(':');
                if (template[0] == "index")
                {
                    index = int.Parse(template[1]);
                }
                else if (template[0] == "id")
                {
                    // Drops the three characters of the id: prefix rather than taking the second
                    // field, so colons inside the id itself are kept.
                    name = trim.Remove(0, 3).Trim();
                }
                else if (template[0] == "chromatogram")
                {
                    if (!unread)
                    {
                        // This consumes the next block's header, so the next call starts on the
                        // line after it. If no empty length was declared and no array was read,
                        // the check after the loop throws.
                        break;
                    }
                }
                else if (template[0] == "defaultArrayLength")
                {
                    int length = int.Parse(template[1]);
                    // Only a zero length allocates here; non-empty arrays are sized from the [N]
                    // count on the data lines.
                    if (length == 0)
                    {
                        points = new SeriesPoint[length];
                    }
                }
                else if (template[0] == "binaryDataArray")
                {
                    // The line after binaryDataArray names the array kind in its second field, and
                    // the line after that holds [N] followed by N space-separated values.
                    string nextReadLine = reader.ReadLine();
                    if (nextReadLine == null)
                    {
                        throw new InvalidDataException("Invalid binaryDataArray");
                    }
                    string[] nextTemplate = nextReadLine.Trim().Split(':');

                    if (nextTemplate[1].Contains("time array"))
                    {
                        string secondNextReadLine = reader.ReadLine();
                        if (secondNextReadLine == null)
                        {
                            throw new InvalidDataException("Invalid time array");
                        }
                        string[] secondNextTemplate = secondNextReadLine.Trim().Split(':');
                        if (nextTemplate[1].Contains("time array"))
                        {
                            // Times whose label contains second are divided by 60, so 90 becomes
                            // 1.5; any other label keeps the divisor at 1.
                            if (nextTemplate[1].Contains("second"))
                            {
                                multiply = 60;
                            }

                            string[] readData = secondNextTemplate[1].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            int length = int.Parse(readData[0].Trim('[', ']'));
                            // For the data field [3] 0.5 1.0 1.5, readData has 4 entries and
                            // length is 3, so the check passes.
                            if (readData.Length != length + 1)
                            {
                                throw new InvalidDataException("Incomplete time array");
                            }

                            if (points == null)
                            {
                                points = new SeriesPoint[length];
                            }
                            // Whichever array comes first sizes points, and the other must report
                            // the same count.
                            if (points.Length != length)
                            {
                                throw new InvalidDataException("Mismatched chromatogram array lengths");
                            }

                            for (int i = 1; i < readData.Length; ++i)
                            {
                                // readData[0] is the count, so value i goes to point i-1, parsed
                                // with invariant culture so a dot is the decimal mark.
                                points[i - 1].X = double.Parse(readData[i], CultureInfo.InvariantCulture) / multiply;
                            }

                            timeRead = true;
                        }
                    }
                    else if (nextTemplate[1].Contains("intensity array"))
                    {
                        string secondNextReadLine = reader.ReadLine();
                        if (secondNextReadLine == null)
                        {
                            throw new InvalidDataException("Invalid intensity array");
                        }
                        string[] secondNextTemplate = secondNextReadLine.Trim().Split(':');

                        string[] readData = secondNextTemplate[1].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        int length = int.Parse(readData[0].Trim(new[] { '[', ']' }));
                        if (readData.Length != length + 1)
                        {
                            throw new InvalidDataException("Incomplete intensity array");
                        }
                        if (points == null)
                        {
                            points = new SeriesPoint[length];
                        }
                        if (points.Length != length)
                        {
                            throw new InvalidDataException("Mismatched chromatogram array lengths");
                        }

                        for (int i = 1; i < readData.Length; ++i)
                        {
                            // Intensities are stored unscaled as Y.
                            points[i - 1].Y = double.Parse(readData[i], CultureInfo.InvariantCulture);
                        }

                        intensityRead = true;
                    }
                }

                // Stopping as soon as both arrays are read leaves the reader on the following line
                // for the next call.
                if (timeRead && intensityRead)
                {
                    break;
                }

                unread = false;
            }

            // Reached after a header break or a stop on both arrays; any block that never declared
            // an empty length and is missing either array is rejected.
            if (points == null || points.Length != 0 && (!timeRead || !intensityRead))
            {
                throw new InvalidDataException("Incomplete chromatogram arrays");
            }

            // Name and index stay as empty text and 0 if their lines never appeared in the block.
            return new CompoundData(new Compound(name, index))
            {
                SeriesPoints = points
            };
        }
    }

    /// <summary>
    /// Has no fields; ReadSampleMetaData returns a new instance without setting anything on it.
    /// </summary>
    class SampleMetaData
    {
    }

    /// <summary>
    /// Declares no members of its own.
    /// </summary>
    class SimpleDataWriter : IDataWriter
    {
    }
}
