using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.Serialization.Json;
using System.Speech.Synthesis;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using WinMedia = System.Windows.Media;

namespace ComponentAnalysisEditor
{
    internal sealed partial class ChatGptAssistantWindow : Window
    {
        private string ShowSummaryPopup(bool classification = false)
        {
            if (!EnsureCurrentDataState() || result == null) throw new InvalidOperationException("Summarize the current data before displaying it.");
            if (SupportSummaryOverride != null) return SupportSummaryOverride(result, classification);
            if (host == null) throw new InvalidOperationException("Display the summary from MCAT.");
            // This is the result the sheet was opened with. Any replacement of result since then
            // makes revalidate and apply refuse.
            var expected = result;
            Func<IList<LipidClassRule>, LipidSummaryResult> revalidate = edited =>
            {
                // The exception message tells the user their edits are kept, so this rejects the
                // apply without discarding the sheet.
                if (busy) throw new InvalidOperationException("Wait for analysis to finish before applying class changes. Your edits have been retained.");
                if (!ReferenceEquals(result, expected) || !EnsureCurrentDataState()) throw new InvalidOperationException("Source data or classes changed. Open the current classification table before editing.");
                return LipidClassSummary.Summarize(samples, edited);
            };
            Action<LipidSummaryResult> apply = updated =>
            {
                if (!ReferenceEquals(result, expected) || !EnsureCurrentDataState()) throw new InvalidOperationException("Classes changed, so these edits cannot be applied.");
                // Rules are cloned so that grid edits do not change the rule objects held by
                // updated.Classification.
                rules = updated.Classification.Select(CloneRule).ToList();
                rulesGrid.ItemsSource = rules;
                result = updated;
                // Moving expected forward lets a second apply from the same open sheet still pass
                // the identity check.
                expected = updated;
                resultGrid.ItemsSource = updated.Rows;
                CaptureSummaryState();
                UpdateControls();
                SaveAnalysisHistory();
                AddLog("Classes reviewed in SpreadsheetGear have been applied.");
            };
            return host.ShowSupportLipidClassSheet(result, revalidate, apply, classification);
        }

        private static LipidClassRule CloneRule(LipidClassRule rule)
        {
            return new LipidClassRule { Compound = rule.Compound, LipidClass = rule.LipidClass, Include = rule.Include, Basis = rule.Basis };
        }

        private async Task ClassifyCompoundsAsync(AssistantPlan plan, CancellationToken token)
        {
            await PrepareSummaryAsync(token);
            var candidates = rules.ToList();
            if (plan.Target == "selected")
            {
                // Without a host the set is empty, so a "selected" target always ends at the
                // no-compounds error below.
                var selectedNames = new HashSet<string>(host == null ? new string[0] : host.GetSelectedCompoundNames(), StringComparer.Ordinal);
                candidates = candidates.Where(r => selectedNames.Contains(r.Compound)).ToList();
            }
            if (candidates.Count == 0) throw new InvalidOperationException("There are no compounds to classify. Load compounds or select a target.");
            // This runs before any API call, so nothing is sent when a name or the criterion
            // matches.
            if (candidates.Any(r => ContainsSecret(r.Compound)) || ContainsSecret(plan.Value)) throw new InvalidOperationException("A compound name or classification criterion contains sensitive information and cannot be sent.");
            var before = host == null ? null : host.CaptureInteractionState(false);
            // Compared by reference after the await to detect that rules were replaced during the
            // call.
            var originalRules = rules;
            // Ids are 1-based strings in candidate order.
            var identities = candidates.Select((r, i) => new SupportCompoundIdentity { Id = (i + 1).ToString(CultureInfo.InvariantCulture), Name = r.Compound }).ToList();
            SetOperationStage("Waiting for API: classifying compounds (" + candidates.Count + ")");
            List<SupportCompoundClassificationResult> classified;
            using (var api = ConfigureCachedApi(apiFactory(ExecutionApiKey)))
            {
                classified = await api.ClassifyCompoundsAsync(identities, ExecutionModel, plan.Value, token, null);
                if (api.LastClassificationCacheHits > 0) { classificationHits += api.LastClassificationCacheHits; UpdateCacheStatus(); AddLog("Reused saved classes for " + api.LastClassificationCacheHits + " compounds. Only uncached names will be classified through the API."); }
            }
            token.ThrowIfCancellationRequested();
            // Results are dropped if the data or selection moved while awaiting the API.
            if (!ReferenceEquals(rules, originalRules) || (before != null && !before.IsCurrent())) throw new InvalidOperationException("Data, selection or settings changed during classification. Classify the current selection again.");
            // ToDictionary throws if the API returns the same name twice.
            var byName = classified.ToDictionary(r => r.Name, StringComparer.Ordinal);
            // Compounds missing from the response keep a clone of their current rule. Classified
            // ones keep their existing Include flag.
            var proposed = rules.Select(r => byName.ContainsKey(r.Compound) ? byName[r.Compound].ToRule(r.Include) : CloneRule(r)).ToList();
            var newResult = LipidClassSummary.Summarize(samples, proposed);
            // This is the last cancellation point; after it, state is committed.
            token.ThrowIfCancellationRequested();
            rules = proposed;
            rulesGrid.ItemsSource = rules;
            result = newResult;
            resultGrid.ItemsSource = result.Rows;
            CaptureSummaryState();
            SaveAnalysisHistory();
            var message = ShowSummaryPopup(true);
            AddChat("assistant", candidates.Count + " compounds have AI classification candidates and reasons displayed. Names that could not be classified remain unclassified. " + message, "local_success: classify_compounds; candidate_count=" + candidates.Count + "; classification_requires_review", true);
        }
        internal sealed class AutomaticAnalysisRequest
        {
            internal string MeasurementFolder, XicPath, RtPath, AreasPath, ProjectPath, Instruction;
        }

        private sealed class PendingInstruction
        {
            internal string Text;
            internal bool ForceRefresh;
            internal string OriginalText;
            internal AssistantComposerAttachment[] Attachments = new AssistantComposerAttachment[0];
        }
    }
}
