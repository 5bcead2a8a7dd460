/*
 * Declares two enums, four plot kinds and three repeat modes, numbered from 0, so Losses and Once
 * are the default values.
 */
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;

namespace ComponentAnalysisEditor
{
    public enum AiTrainingPlotKind
    {
        Losses,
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
