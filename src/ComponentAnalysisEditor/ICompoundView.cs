/*
 * Declares the list operations of a compound view: adding, removing by index, clearing, replacing,
 * updating parameters, and saving and applying a temporary selection.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace ComponentAnalysisEditor
{
    internal interface ICompoundView
    {
        void AddCompoundToList(Compound compound);
        void AddRangeCompoundToList(Compound[] compounds);
        void RemoveCompoundFromList(int index);
        void ClearCompoundList();
        void ReplaceCompoundList(Compound[] compounds);
        void UpdateCompoundListParam(List<CompoundData> data);
        void SaveTmpSelected();
        void ApplyTempSelected();
    }
}
