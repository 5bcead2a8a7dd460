/*
 * Declares the node kinds, actions and conditions for demonstration flows as three enums numbered
 * from 0, so Start, ConsensusAutoPick and HasData are their default values.
 */
using System;
using System.Windows;

namespace ComponentAnalysisEditor
{
    public enum DemonstrationFlowNodeKind
    {
        Start,
        Condition,
        Action,
        End
    }

    public enum DemonstrationFlowAction
    {
        ConsensusAutoPick,
        AiPick,
        ApplyPeakJudgement,
        Wait,
        Skip
    }

    public enum DemonstrationFlowCondition
    {
        HasData,
        HasAiModel,
        HasSelectedPeak,
        SignalToNoiseAtLeast
    }
}
