using System;
using System.IO;
using System.Text;

namespace ComponentAnalysisEditor
{
    // The trial gate: without a dongle or licence file MCAT starts only inside the free-access window.
    internal static class TrialLicensePolicy
    {
        internal static bool TryAuthorize(bool interactive, DateTime localTime, string configPath, DateTime start, DateTime endExclusive)
        {
            // Start is inclusive and end is exclusive.
            return localTime >= start && localTime < endExclusive;
        }

        internal static void WriteConfig(string path, string text, Encoding encoding)
        {
            // GetFullPath gives a bare file name a directory, so the parent exists before writing.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            // Null text is written as an empty file.
            byte[] bytes = encoding.GetBytes(text ?? "");
            AtomicFile.Write(path, stream => stream.Write(bytes, 0, bytes.Length));
        }
    }
}
