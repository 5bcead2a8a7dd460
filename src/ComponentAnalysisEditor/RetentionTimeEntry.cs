/*
 * Plain data holder for one compound's retention time in minutes, optional search half-window and
 * peak width, and its sheet name and source row.
 */
namespace ComponentAnalysisEditor
{
    internal sealed class RetentionTimeEntry
    {
        public string CompoundName { get; set; }
        public double RtMinutes { get; set; }
        public double? SearchHalfWindowMinutes { get; set; }
        public double? PeakWidthMinutes { get; set; }
        public int SourceRow { get; set; }
        public string SheetName { get; set; }
    }
}
