/*
 * XML record for one sample's cache, stored under a SampleCache root: the ProjectSample plus a
 * version, the source file's path, length and last-write ticks, a scan-XIC setting and an
 * extraction fingerprint. SampleCacheReadContext holds those same five source values without the
 * sample.
 */
using System.Xml.Serialization;

namespace ComponentAnalysisEditor
{
    [XmlRoot("SampleCache")]
    public class SampleCacheFile
    {
        public int Version { get; set; }
        public string SourcePath { get; set; }
        public long SourceLength { get; set; }
        public long SourceLastWriteUtcTicks { get; set; }
        public int ScanXicEnabled { get; set; }
        public string ExtractionFingerprint { get; set; }
        public ProjectSample Sample { get; set; }
    }

    internal sealed class SampleCacheReadContext
    {
        internal string SourcePath { get; set; }
        internal long SourceLength { get; set; }
        internal long SourceLastWriteUtcTicks { get; set; }
        internal int ScanXicEnabled { get; set; }
        internal string ExtractionFingerprint { get; set; }
    }
}
