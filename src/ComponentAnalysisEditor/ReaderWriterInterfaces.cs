/*
 * Declares reading and writing contracts for samples and areas.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Windows;

namespace ComponentAnalysisEditor
{
    public interface IDataReader
    {
        Sample ReadSample(string filepath);
    }

    /// <summary>
    /// Deriving from IDataReader means an implementer must provide both the single-sample and the
    /// list read.
    /// </summary>
    public interface IMultiSampleDataReader : IDataReader
    {
        List<Sample> ReadSamples(string filepath);
    }

    public interface IDataWriter
    {
    }

    public interface IAreaReader
    {
        /// <summary>
        /// The list is passed by ref, so an implementation may replace it; the bool reports the
        /// outcome.
        /// </summary>
        bool ReadArea(ref List<Sample> samples, string filepath);
    }

    public interface IAreaWriter
    {
        void WriteArea(List<Sample> samples, string filePath);
    }
}
