using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;

namespace ComponentAnalysisEditor
{
    public enum AiTrainingPlotKind
    {
        Loss,
        LearningRate,
        RtBox,
        Chromatogram
    }

    public enum DemonstrationRepeatMode
    {
        Once,
        FixedCycles,
        UntilStopped
    }
}
