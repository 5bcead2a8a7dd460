/*
 * Declares the sample-list operations of a view, from adding, removing and selecting entries to
 * loading from file paths and looking up samples by source path. The loads return a Task, so
 * callers can await them, and several accept a CancellationToken.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ComponentAnalysisEditor
{
    internal interface ISampleView
    {
        void AddSampleToList(Sample sample);
        Task LoadSamplesForAssistantAsync(string[] paths, CancellationToken cancellationToken);
        void RemoveSmapleFromList(int index);
        void ClearSampleList();
        void SelectAllSamples();
        void ClearSampleSelection();
        bool EnsureSampleSelected(Sample sample);
        Task LoadSamplesFromPathsAsync(string[] paths);
        Task LoadSamplesFromPathsAsync(string[] paths, bool showReadErrorMessage);
        Task ReloadDemonstrationSamplesAsync(string[] paths, CancellationToken cancellationToken);
        /// <summary>
        /// This overload also takes a callback that receives the loaded List&lt;Sample&gt;.
        /// </summary>
        Task ReloadDemonstrationSamplesAsync(
            string[] paths,
            CancellationToken cancellationToken,
            Action<List<Sample>> validateBeforeCommit);
        bool IsSampleSourceLoaded(string path);
        IList<Sample> GetSamplesForSourcePath(string path);
        void PrepareSampleSourceReload(string path);
    }
}
