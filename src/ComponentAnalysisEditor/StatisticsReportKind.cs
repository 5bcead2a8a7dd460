/*
 * Declares four report kinds; OplsDa, numbered 0, is the default value.
 */
namespace ComponentAnalysisEditor
{
    public enum StatisticsReportKind
    {
        OplsDa,
        Volcano,
        BoxPlot,
        Dendrogram
    }
}
