/*
 * Classifies assistant plan actions by name so callers can check a plan before running it. Each
 * check is a lookup in ordinal, case-sensitive string sets. Validate throws for an action found in
 * none of the known sets, and for folder actions whose folder is not registered. The other
 * predicates tell whether a step reads or changes the loaded data, is a job or condition step, or
 * acts on the screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ComponentAnalysisEditor
{
    // The AI-support plan actions by kind, shared by MCAT (pipe host) and MCAT.Assistant.exe (planner and executor).
    internal static class SupportCommandCatalog
    {
        /// <summary>
        /// Uses ordinal comparison, so "Help" does not match "help".
        /// </summary>
        private static HashSet<string> Set(params string[] names) { return new HashSet<string>(names, StringComparer.Ordinal); }

        internal static readonly HashSet<string> TableActions = Set("table_undo", "table_redo", "table_sheet", "table_rows",
            "table_columns", "table_select", "table_read", "table_set", "table_clear", "table_copy");
        internal static readonly HashSet<string> NativeActions = Set("native_click", "native_set", "native_toggle", "native_select");
        private static readonly HashSet<string> JobActions = Set("job_status", "wait_jobs", "train_model");
        private static readonly HashSet<string> ConditionActions = Set("preview_condition", "reprocess_condition");
        private static readonly HashSet<string> FolderActions = Set("load_folder", "analyze_folder");
        private static readonly HashSet<string> OtherActions = Set("analyze_current", "summarize_current",
            "save_project", "load_project", "import_areas", "export_areas", "set_threshold", "set_xic_file",
            "preview_rt_sheet", "quantify_rt_sheet", "calculate_report", "compound_details", "list_samples", "list_compounds",
            "load_path", "select_compound", "zoom_compound", "pick_peaks",
            "show_boxplot", "show_pca", "show_dendrogram", "show_opls", "show_volcano",
            "classify_compounds", "show_classification", "show_results", "show_time_series", "show_heatmap",
            "show_analysis_history", "show_previous_analysis", "export_results", "export_sheet", "sheet_summary",
            "set_lipid_class", "set_class_include", "set_voice", "support_control", "help", "clarify",
            "explain_current", "show_memory", "open_manual");
        // Steps that neither read nor change MCAT's data, selection or settings.
        private static readonly HashSet<string> Independent = Set("help", "clarify", "set_voice", "support_control",
            "explain_current", "show_memory", "open_manual", "ui_refresh", "ui_done", "job_status", "wait_jobs", "load_path");
        /// <summary>
        /// Steps that alter the loaded data, selection or settings. load_path appears both here and
        /// in Independent, so it counts as changing without needing the current state.
        /// </summary>
        private static readonly HashSet<string> Changing = Set("load_folder", "analyze_folder", "analyze_current",
            "load_project", "import_areas", "set_threshold", "set_xic_file", "quantify_rt_sheet", "calculate_report",
            "reprocess_condition", "train_model", "load_path", "select_compound", "zoom_compound", "pick_peaks");

        /// <summary>
        /// Anything not listed as independent counts as using the data context, including unknown
        /// actions.
        /// </summary>
        internal static bool UsesDataContext(AssistantPlan plan) { return !Independent.Contains(plan.Action); }
        /// <summary>
        /// Same rule as UsesDataContext.
        /// </summary>
        internal static bool RequiresCurrentState(AssistantPlan plan) { return UsesDataContext(plan); }
        internal static bool ChangesDataContext(AssistantPlan plan) { return Changing.Contains(plan.Action); }
        internal static bool IsJobAction(AssistantPlan plan) { return JobActions.Contains(plan.Action); }
        internal static bool IsConditionAction(AssistantPlan plan) { return ConditionActions.Contains(plan.Action); }

        internal static bool IsSurfaceAction(AssistantPlan plan)
        {
            // A null action becomes "" here and is not a surface action. Any action starting with
            // "ui_" counts, whether or not it is listed anywhere else.
            string action = plan.Action ?? "";
            return action.StartsWith("ui_", StringComparison.Ordinal) || TableActions.Contains(action) || NativeActions.Contains(action);
        }

        internal static void Validate(AssistantPlan plan, string[] registeredFolders)
        {
            // The known actions are the union of the surface, job, condition, folder and other
            // sets. Names with the "ui_" prefix pass through the prefix test.
            if (!IsSurfaceAction(plan) && !IsJobAction(plan) && !IsConditionAction(plan) &&
                !FolderActions.Contains(plan.Action) && !OtherActions.Contains(plan.Action))
                throw new InvalidOperationException("This AI support action is not supported: " + plan.Action);
            // The folder must equal a registered entry exactly under default string equality.
            // registeredFolders must be non-null when a folder action is validated.
            if (FolderActions.Contains(plan.Action) && !registeredFolders.Contains(plan.Folder))
                throw new InvalidOperationException("Register the measurement folder as folder1 in AI support before loading it.");
        }
    }
}
