/*
 * Declares two internal enums numbered from 0, with None and Unknown as their default values.
 */
namespace ComponentAnalysisEditor
{
    internal enum QtofAcquisitionMode
    {
        None,
        Ms,
        MsMs,
        Mrm,
        Sim
    }

    internal enum WatersQtofEnergyRole
    {
        Unknown,
        Low,
        High
    }
}
