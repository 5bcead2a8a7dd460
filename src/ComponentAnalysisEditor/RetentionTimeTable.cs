/*
 * Plain data holder that groups retention time entries with a source path, sheet name and warning
 * texts; both lists start empty.
 */
using System.Collections.Generic;

namespace ComponentAnalysisEditor
{
    internal sealed class RetentionTimeTable
    {
        public string SourcePath { get; set; }
        public string SheetName { get; set; }
        public List<RetentionTimeEntry> Entries { get; set; } = new List<RetentionTimeEntry>();
        public List<string> Warnings { get; set; } = new List<string>();
    }
}
