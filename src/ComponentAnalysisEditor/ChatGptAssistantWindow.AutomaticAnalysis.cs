/*
 * Builds the automatic-analysis form and the attachment input for the assistant window, and
 * rewrites some local operation replies for Japanese output. Form values are checked by
 * BuildAutomaticAnalysisRequest and turned into a fixed five-step instruction, which
 * StartAutomaticAnalysisAsync runs through RunInstructionAsync only when the MCAT project is empty
 * and nothing else is pending. AutomaticInputAvailable combines the shared busy flags; each action
 * checks it again, and UpdateAutoAnalysisInput uses it to enable or disable the controls. Drag,
 * drop and paste handlers on the chat and instruction boxes send file lists or bitmaps to
 * AcceptAttachmentData, which builds attachments and merges them into composerAttachments without
 * duplicates.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using MCAT.Automation;
using Microsoft.Win32;

namespace ComponentAnalysisEditor
{
    internal sealed partial class ChatGptAssistantWindow : Window
    {
        /// <summary>
        /// Chooses between two ready-made strings. Any value of ExecutionResponseLanguage other
        /// than "ja" returns the English text.
        /// </summary>
        private string ResponseText(string english, string japanese)
        {
            return ExecutionResponseLanguage == "ja"
                ? japanese
                : english;
        }

        // Replace selected English deterministic MCAT result wrappers with Japanese summaries. Raw technical lines remain intact.
        private string LocalOperationReply(AssistantPlan plan, string reply)
        {
            // Non-Japanese sessions and empty replies are returned unchanged, so the Japanese
            // heading at the end is only ever added for Japanese output.
            if (ExecutionResponseLanguage != "ja" || string.IsNullOrEmpty(reply))
            {
                return reply;
            }
            Match match;
            if (plan.Action == "set_xic_file")
            {
                // Anchored with \A and \z, so the whole reply must match, and [\s\S]+ lets the
                // file part span several lines. For example, "XIC extraction enabled for this MCAT
                // session: 12 targets; BasePeak mode. The next measurement import will use:
                // C:\x.csv" gives groups 12, BasePeak and C:\x.csv.
                match = Regex.Match(
                    reply,
                    "\\AXIC extraction enabled for this MCAT session: " +
                    "(\\d+) targets; (MassRange|BasePeak) mode\\. The next " +
                    "measurement import will use: ([\\s\\S]+)\\z");
                if (match.Success)
                {
                    return "このMCATセッションでXIC抽出を有効にしました。対象: " +
                        match.Groups[1].Value + "、方式: " +
                        match.Groups[2].Value + "。次のデータ読み込みで使うXICファイル: " +
                        match.Groups[3].Value;
                }
            }
            // Ordinal prefix test. Everything after the prefix is kept, and only the exact "\nNew
            // changes remain unsaved." sentence is replaced; any other English lines pass through
            // as they are.
            if (plan.Action == "save_project" &&
                reply.StartsWith("Project saved to: ", StringComparison.Ordinal))
            {
                return "プロジェクトを保存しました: " +
                    reply.Substring("Project saved to: ".Length)
                        .Replace("\nNew changes remain unsaved.",
                                 "\n保存後に加わった変更はまだ保存されていません。");
            }
            if (plan.Action == "export_areas")
            {
                // For example, "3 samples exported to an Excel area file: D:\out\a.xlsx" gives
                // count 3 and the path, and the path may contain line breaks.
                match = Regex.Match(
                    reply, "\\A(\\d+) samples exported to an Excel area file: ([\\s\\S]+)\\z");
                if (match.Success)
                {
                    return match.Groups[1].Value + "サンプルの面積表をExcelに保存しました: " +
                        match.Groups[2].Value;
                }
            }
            if (plan.Action == "quantify_rt_sheet")
            {
                // Anchored only at the start, with no \z. Because the match begins at index 0,
                // Substring(match.Length) appends whatever follows "Unmatched Excel rows: N." as
                // raw text.
                match = Regex.Match(
                    reply,
                    "\\ART-directed integration committed: (\\d+) samples; " +
                    "(\\d+) detected chromatograms; (\\d+) not detected " +
                    "\\(old peaks cleared\\)\\. Unmatched Excel rows: (\\d+)\\.");
                if (match.Success)
                {
                    return "RTに基づく積分を適用しました。サンプル: " +
                        match.Groups[1].Value + "、検出クロマトグラム: " +
                        match.Groups[2].Value + "、未検出（以前のピークは消去）: " +
                        match.Groups[3].Value + "、対応する化合物がないExcel行: " +
                        match.Groups[4].Value + "。" +
                        reply.Substring(match.Length);
                }
            }
            // A reply for an action with no pattern, or one that failed its pattern, is kept word
            // for word under a Japanese heading.
            return "MCATの処理結果:\n" + reply;
        }

        /// <summary>
        /// Builds the explicit-parameter form, adds it to the composer and wires its handlers. It
        /// must run only once, because each call adds handlers and registers more browse buttons in
        /// automaticBrowseButtons.
        /// </summary>
        private void InitializeAutoAnalysisInput(Panel composer)
        {
            var form = new StackPanel { Margin = new Thickness(4) };
            form.Children.Add(new TextBlock
            {
                Text = "Start with an empty MCAT project. OpenAI plans the " +
                       "operations; MCAT extracts chromatograms and calculates " +
                       "locally. Scan/Raw data require m/z targets in an XIC " +
                       "CSV. An RT table alone cannot define XICs. Leave the XIC " +
                       "path empty to validate and enable the XIC sheet currently " +
                       "selected in Config. Measurement and RT values remain on this PC.",
                TextWrapping = TextWrapping.Wrap,
                FontSize = 11,
                Margin = new Thickness(0, 0, 0, 5)
            });
            AddField(form, "Measurement folder (top-level data)",
                     AutomaticPathInput(automaticMeasurementFolder, true, null));
            AddField(form, "XIC targets (.csv, optional)",
                     AutomaticPathInput(automaticXicFile, false,
                                        "XIC target CSV (*.csv)|*.csv"));
            AddField(form, "Compound RT table (.xlsx or .xls)",
                     AutomaticPathInput(automaticRtFile, false,
                                        "Excel RT table (*.xlsx;*.xls)|*.xlsx;*.xls"));
            automaticRtFile.ToolTip =
                "Compound names and RT centers in minutes. Names must match the chromatograms defined by the XIC CSV.";
            AddField(form, "Worksheet (optional exact name)", automaticWorksheet);
            AddField(form, "RT search half-width (minutes)", automaticRtTolerance);
            automaticRtTolerance.ToolTip =
                "Positive minutes, using a decimal point. 0.3 means RT center ± 0.3 minutes. A per-row RT tolerance in Excel takes precedence.";
            AddField(form, "Result folder (existing folder)",
                     AutomaticPathInput(automaticOutputFolder, true, null));
            AddField(form, "Result file prefix", automaticOutputName);
            automaticOutputName.ToolTip =
                "New Excel area and MCAT project files receive a timestamp and unique suffix. Existing files are never overwritten.";
            var actions = new WrapPanel { Margin = new Thickness(0, 5, 0, 0) };
            AddButton(actions, startAutomaticAnalysis);
            AddButton(actions, reviewAutomaticInstruction);
            AddButton(actions, saveAutomaticTemplates);
            form.Children.Add(actions);
            form.Children.Add(automaticInstructionPreview);
            var automaticFormScroll = new ScrollViewer
            {
                Content = form,
                MaxHeight = 120,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            // Growing the window grows the optional explicit parameter panel.
            automaticAnalysisInput.Content = automaticFormScroll;
            // The scroll height grows by half of any extra window height and is capped at 330. For
            // example, a window 200 above MinHeight gives 120 + 100 = 220, and from 420 above
            // MinHeight the height stays at 330. A window smaller than MinHeight is clamped to
            // 120.
            SizeChanged += (sender, args) => automaticFormScroll.MaxHeight =
                Math.Min(330, 120 + Math.Max(0, ActualHeight - MinHeight) / 2);
            composer.Children.Add(automaticAnalysisInput);
            automaticAnalysisInput.Expanded += (sender, args) =>
            {
                // Fills the measurement folder from the main folder box only when it is blank, so
                // text the user typed is kept. The refresh then picks up any busy state that
                // changed while the panel was collapsed.
                if (string.IsNullOrWhiteSpace(automaticMeasurementFolder.Text))
                {
                    automaticMeasurementFolder.Text = folder.Text;
                }
                UpdateAutoAnalysisInput();
            };
            // StartAutomaticAnalysisAsync logs its own failures inside its try block, so this
            // async handler only awaits it.
            startAutomaticAnalysis.Click += async (sender, args) =>
                await StartAutomaticAnalysisAsync();
            reviewAutomaticInstruction.Click += (sender, args) =>
            {
                try
                {
                    // Runs the full validation and builds the instruction without sending it. Each
                    // call creates a new timestamp and GUID suffix, so the output paths shown here
                    // differ from those a later start will use.
                    var request = ReadAutomaticAnalysisInput();
                    automaticInstructionPreview.Text = request.Instruction;
                    automaticInstructionPreview.Visibility = Visibility.Visible;
                }
                catch (Exception ex)
                {
                    AddLog("Check automatic analysis inputs: " + ex.Message);
                }
            };
            saveAutomaticTemplates.Click += (sender, args) =>
                SaveAutomaticAnalysisTemplates();
        }

        /// <summary>
        /// Builds one row with a text box and a Browse button. The directory flag selects a folder
        /// dialog or a file dialog, and filter is used only by the file dialog. The button is
        /// registered so UpdateAutoAnalysisInput can enable or disable it together with the text
        /// boxes.
        /// </summary>
        private DockPanel AutomaticPathInput(TextBox input, bool directory, string filter = null)
        {
            var browse = new Button
            {
                Content = "Browse...",
                Margin = new Thickness(6, 0, 0, 0),
                Padding = new Thickness(7, 2, 7, 2)
            };
            automaticBrowseButtons.Add(browse);
            var row = new DockPanel();
            // The button is added first and docked right, so the text box, as the last child,
            // fills the remaining width.
            DockPanel.SetDock(browse, Dock.Right);
            row.Children.Add(browse);
            row.Children.Add(input);
            browse.Click += (sender, args) =>
            {
                // Availability is checked again at click time, because the button's enabled state
                // only changes when UpdateAutoAnalysisInput runs.
                if (!AutomaticInputAvailable) return;
                if (directory)
                {
                    using (System.Windows.Forms.FolderBrowserDialog dialog =
                           new System.Windows.Forms.FolderBrowserDialog())
                    {
                        dialog.Description = "Select an existing folder";
                        dialog.ShowNewFolderButton = true;
                        // Preselects the current text only when it names an existing folder;
                        // otherwise the dialog opens at its default location.
                        if (Directory.Exists(input.Text)) dialog.SelectedPath = input.Text;
                        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                            input.Text = dialog.SelectedPath;
                    }
                }
                else
                {
                    var dialog = new OpenFileDialog
                    {
                        Filter = filter,
                        CheckFileExists = true,
                        Multiselect = false
                    };
                    // ShowDialog returns bool?; only true updates the box, and a cancel leaves the
                    // text as it was.
                    if (dialog.ShowDialog(this) == true) input.Text = dialog.FileName;
                }
            };
            return row;
        }

        /// <summary>
        /// True only when the host is not closing, neither the main nor the vault operation is
        /// busy, no cancellation source exists, no instructions are queued or draining, and no
        /// automatic start is in progress.
        /// </summary>
        private bool AutomaticInputAvailable
        {
            get
            {
                return !hostClosing && !busy && !vaultBusy && cancellation == null &&
                       !drainingInstructions && QueuedInstructionCount == 0 &&
                       !automaticInputStarting;
            }
        }

        private void UpdateAutoAnalysisInput()
        {
            // The seven text boxes and all Browse buttons follow availability alone. Start also
            // needs a non-blank API key and no pending clarification, while review and template
            // saving need only availability.
            bool available = AutomaticInputAvailable;
            foreach (TextBox box in new[] {
                automaticMeasurementFolder, automaticXicFile, automaticRtFile,
                automaticOutputFolder, automaticRtTolerance, automaticWorksheet,
                automaticOutputName })
                box.IsEnabled = available;
            foreach (Button button in automaticBrowseButtons)
                button.IsEnabled = available;
            startAutomaticAnalysis.IsEnabled = available &&
                !string.IsNullOrWhiteSpace(key.Password) &&
                !HasPendingClarification;
            reviewAutomaticInstruction.IsEnabled = available;
            saveAutomaticTemplates.IsEnabled = available;
        }

        /// <summary>
        /// Reads the raw text of the seven fields; all checking happens in the static builder, so
        /// it can be reused without the window.
        /// </summary>
        private AutomaticAnalysisRequest ReadAutomaticAnalysisInput()
        {
            return BuildAutomaticAnalysisRequest(
                automaticMeasurementFolder.Text, automaticXicFile.Text, automaticRtFile.Text,
                automaticOutputFolder.Text, automaticRtTolerance.Text,
                automaticOutputName.Text, automaticWorksheet.Text);
        }

        /// <summary>
        /// All preconditions are checked before any state changes. Only then is
        /// automaticInputStarting set, which makes AutomaticInputAvailable false and disables the
        /// form. The finally block clears the flag and refreshes the controls on success, on
        /// failure and on an early throw.
        /// </summary>
        private async Task StartAutomaticAnalysisAsync()
        {
            if (!AutomaticInputAvailable) return;
            try
            {
                if (HasPendingClarification)
                    throw new InvalidOperationException(
                        "Answer or cancel the pending clarification before starting another analysis.");
                // Refuses to run while the composer holds attachments or typed text, so the
                // generated instruction is started on its own.
                if (composerAttachments.Count > 0)
                    throw new InvalidOperationException(
                        "Send or remove the existing chat attachments before starting automatic analysis.");
                if (!string.IsNullOrWhiteSpace(instruction.Text))
                    throw new InvalidOperationException(
                        "Send or clear the current instruction before starting automatic analysis.");
                RequireApiKey();
                AutomaticAnalysisRequest request = ReadAutomaticAnalysisInput();
                // The instruction contains every input path and both output paths, so scanning it
                // once with ContainsSecret covers all of them.
                if (ContainsSecret(request.Instruction))
                    throw new InvalidOperationException(
                        "An input path contains sensitive information. Rename it before continuing.");
                if (host == null)
                    throw new InvalidOperationException(
                        "MCAT is not connected. Reopen AI Support from MCAT.");
                // A null sample list is treated as an unknown state and reported separately; only
                // a verified empty list lets the run continue.
                IReadOnlyList<Sample> currentSamples = host.CurrentSamples;
                if (currentSamples == null)
                    throw new InvalidOperationException(
                        "Could not verify the current MCAT samples. Reopen AI Support.");
                if (currentSamples.Count > 0)
                    throw new InvalidOperationException(
                        "Start with an empty MCAT project. Save and clear the loaded samples first to avoid mixing datasets or reusing chromatograms from a different XIC sheet.");
                automaticInputStarting = true;
                // Copies the validated, normalized measurement folder into the main folder box
                // before the instruction runs.
                folder.Text = request.MeasurementFolder;
                automaticInstructionPreview.Text = request.Instruction;
                automaticInstructionPreview.Visibility = Visibility.Visible;
                UpdateAutoAnalysisInput();
                // The generated text goes through the same path as a typed instruction, and
                // automaticInputStarting stays true until this await returns.
                await RunInstructionAsync(request.Instruction);
            }
            catch (Exception ex)
            {
                AddLog("Automatic analysis was not started or completed: " + ex.Message);
            }
            finally
            {
                automaticInputStarting = false;
                UpdateAutoAnalysisInput();
            }
        }

        /// <summary>
        /// Checks the fields in order and throws on the first bad one with a message meant for the
        /// user: InvalidOperationException, or DirectoryNotFoundException for a missing folder. It
        /// returns the normalized paths, two new output paths and the instruction text. Nothing is
        /// written to disk here.
        /// </summary>
        internal static AutomaticAnalysisRequest BuildAutomaticAnalysisRequest(
            string measurementFolder, string xicPath, string rtPath, string resultFolder,
            string toleranceText, string resultPrefix, string sheetName)
        {
            string measurement = ExistingAutomaticDirectory(
                measurementFolder, "Measurement folder");
            // Rejects a measurement folder that is itself a reparse point, such as a symbolic link
            // or junction. Only the folder's own attributes are tested.
            if ((File.GetAttributes(measurement) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidOperationException(
                    "Choose the actual measurement folder rather than a link.");
            // A blank XIC path becomes the empty string, and step 1 below uses that to switch to
            // the wording about the sheet selected in Config.
            string xic = string.IsNullOrWhiteSpace(xicPath)
                ? ""
                : ExistingAutomaticFile(xicPath, "XIC targets", ".csv");
            string rt = ExistingAutomaticFile(rtPath, "RT table", ".xlsx", ".xls");
            string destination = ExistingAutomaticDirectory(resultFolder, "Result folder");
            double tolerance;
            // Parsed with the invariant culture and NumberStyles.Float, so "0.3" is accepted and
            // "0,3" is rejected in every locale. The accepted range is greater than 0 and at most
            // 100000.
            if (!double.TryParse((toleranceText ?? "").Trim(), NumberStyles.Float,
                                 CultureInfo.InvariantCulture, out tolerance) ||
                double.IsNaN(tolerance) || double.IsInfinity(tolerance) ||
                tolerance <= 0 || tolerance > 100000)
                throw new InvalidOperationException(
                    "Enter a positive RT search half-width in minutes (for example 0.3).");
            string prefix = (resultPrefix ?? "").Trim();
            // The prefix must be 1 to 100 characters, with no invalid file-name characters (path
            // separators among them), no trailing dot and no control characters.
            if (prefix.Length == 0 || prefix.Length > 100 ||
                prefix.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                prefix.EndsWith(".", StringComparison.Ordinal) ||
                prefix.Any(char.IsControl))
                throw new InvalidOperationException(
                    "Enter a result file prefix of 1-100 characters without path separators or invalid filename characters.");
            string sheet = (sheetName ?? "").Trim();
            // An empty sheet name is allowed and is then left out of the options; names over 255
            // characters or with control characters are rejected.
            if (sheet.Length > 255 || sheet.Any(char.IsControl))
                throw new InvalidOperationException(
                    "Enter the exact worksheet name or leave it empty.");
            // The stamp is local time as yyyyMMdd-HHmmss plus a hyphen and the first 8 hex digits
            // of a new GUID. With prefix "run", both outputs share one stamp:
            // run-<stamp>-areas.xlsx and run-<stamp>.mcatproj in the result folder.
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) +
                           "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var request = new AutomaticAnalysisRequest
            {
                MeasurementFolder = measurement,
                XicPath = xic,
                RtPath = rt,
                AreasPath = Path.Combine(destination, prefix + "-" + stamp + "-areas.xlsx"),
                ProjectPath = Path.Combine(destination, prefix + "-" + stamp + ".mcatproj")
            };
            // Serialized as JSON into step 3, for example
            // {"samples":"all","rt_tolerance_min":0.3}, with a "sheet" entry added only when a
            // name was given.
            var options = new Dictionary<string, object>
            {
                { "samples", "all" },
                { "rt_tolerance_min", tolerance }
            };
            if (sheet.Length > 0) options.Add("sheet", sheet);
            string serializedOptions = new JavaScriptSerializer().Serialize(options);
            var text = new StringBuilder();
            // Each numbered step names its action identifier in parentheses. quantify_rt_sheet,
            // export_areas, save_project and set_xic_file are the names LocalOperationReply
            // matches on.
            text.AppendLine("Automatically quantify the measurement data below using the supplied compound RT workbook, then save the results.");
            text.AppendLine("The current MCAT project is empty. Do not include unrelated samples. Run only these requested operations, in order:");
            // Step 1 has two forms: validate the given CSV, or enable the Config sheet and stop if
            // it is missing or invalid.
            if (xic.Length > 0)
                text.AppendLine("1. Validate and use this XIC CSV before loading Raw data: \"" + xic + "\" (set_xic_file). Preserve the existing MassRange/BasePeak extraction setting.");
            else
                text.AppendLine("1. Validate and enable the XIC sheet currently selected in Config (set_xic_file, target=current). Preserve the existing MassRange/BasePeak extraction setting. If the configured file is missing or invalid, stop and explain what to correct. Do not invent m/z targets from the RT workbook.");
            text.AppendLine("2. Load only measurement folder \"" + measurement + "\", registered as folder1 (load_folder). Include top-level supported data only.");
            text.AppendLine("3. Quantify the loaded samples with RT workbook \"" + rt + "\" (quantify_rt_sheet), using exactly these options: " + serializedOptions + ". Match and validate compounds locally. Stop on ambiguity or invalid RT values. Do not substitute automatic peak picking or guess names, m/z or RTs.");
            text.AppendLine("4. Export all loaded sample peak areas to the new Excel file \"" + request.AreasPath + "\" (export_areas, sample selector all).");
            text.AppendLine("5. Save the project to the new file \"" + request.ProjectPath + "\" (save_project).");
            text.AppendLine("Do not overwrite existing files. Do not send the measurement, XIC or RT file contents to the API. Show actual local validation issues and completion status.");
            request.Instruction = text.ToString();
            // Checked after the text is built, because its length depends mainly on the embedded
            // paths; the limit is 12000 characters.
            if (request.Instruction.Length > 12000)
                throw new InvalidOperationException(
                    "The combined input paths are too long. Use shorter paths.");
            return request;
        }

        /// <summary>
        /// Accepts only drive-letter paths such as C:\ or C:/. UNC and relative paths, quotes,
        /// control characters and any colon after the drive, as in C:\a:b, are rejected. The regex
        /// guarantees at least three characters, so IndexOf(':', 2) is always in range. GetFullPath
        /// then normalizes the path, for example C:/data/../x to C:\x.
        /// </summary>
        private static string AutomaticAbsolutePath(string supplied, string title)
        {
            string text = (supplied ?? "").Trim();
            if (!Regex.IsMatch(text, "\\A[A-Za-z]:[\\\\/]") ||
                text.Any(char.IsControl) || text.Contains("\"") ||
                text.IndexOf(':', 2) >= 0)
                throw new InvalidOperationException(
                    title + " requires an absolute path on this PC.");
            return Path.GetFullPath(text);
        }

        private static string ExistingAutomaticDirectory(string supplied, string title)
        {
            string path = AutomaticAbsolutePath(supplied, title);
            // Existence is tested on the normalized path, and the same path is returned.
            if (!Directory.Exists(path))
                throw new DirectoryNotFoundException(
                    title + " does not exist. Choose an existing folder.");
            return path;
        }

        private static string ExistingAutomaticFile(
            string supplied, string title, params string[] extensions)
        {
            string path = AutomaticAbsolutePath(supplied, title);
            // The extension is lowercased before comparison, so ".CSV" passes; callers must pass
            // the allowed extensions in lowercase.
            if (!File.Exists(path) ||
                !extensions.Contains(Path.GetExtension(path).ToLowerInvariant()))
                throw new InvalidOperationException(
                    title + " requires an existing " +
                    String.Join(" or ", extensions) + " file.");
            // 64 MiB is 67,108,864 bytes. Empty files are rejected as well as oversized ones.
            const long maxInputBytes = 64L * 1024 * 1024;
            long length = new FileInfo(path).Length;
            if (length == 0 || length > maxInputBytes)
                throw new InvalidOperationException(
                    title + " must be nonempty and no larger than 64 MiB.");
            return path;
        }

        /// <summary>
        /// Asks for a folder, writes two blank templates there, and puts their paths into the XIC
        /// and RT boxes so they can be filled in and then used. Any failure is logged rather than
        /// thrown.
        /// </summary>
        private void SaveAutomaticAnalysisTemplates()
        {
            if (!AutomaticInputAvailable) return;
            try
            {
                using (System.Windows.Forms.FolderBrowserDialog dialog =
                       new System.Windows.Forms.FolderBrowserDialog())
                {
                    dialog.Description = "Choose a folder for blank XIC and RT templates";
                    dialog.ShowNewFolderButton = true;
                    if (Directory.Exists(automaticOutputFolder.Text))
                        dialog.SelectedPath = automaticOutputFolder.Text;
                    // Cancelling the dialog returns without writing files or changing the boxes.
                    if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                    string[] files = WriteAutomaticAnalysisTemplates(dialog.SelectedPath);
                    // Index 0 is the CSV and index 1 is the workbook, matching the order returned
                    // by WriteAutomaticAnalysisTemplates.
                    automaticXicFile.Text = files[0];
                    automaticRtFile.Text = files[1];
                    AddLog("Blank input templates saved:\n" + String.Join("\n", files) +
                           "\nFill the XIC CSV with actual Name, Mz (precursor), optional Mz2 (product), polarity and ppm. Fill the RT workbook with the same compound names and actual RT centers in minutes. Templates contain no example or inferred measurements.");
                }
            }
            catch (Exception ex)
            {
                AddLog("Could not save input templates: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes a header-only XIC CSV and a minimal one-sheet .xlsx into an existing folder, both
        /// named with one shared MCAT-input stamp. It returns their paths, CSV first.
        /// </summary>
        internal static string[] WriteAutomaticAnalysisTemplates(string resultFolder)
        {
            string destination = ExistingAutomaticDirectory(resultFolder, "Template folder");
            string stamp = "MCAT-input-" +
                           DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) +
                           "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string csvPath = Path.Combine(destination, stamp + "-XIC.csv");
            string excelPath = Path.Combine(destination, stamp + "-RT.xlsx");
            // FileMode.CreateNew throws if the file already exists, so an existing file is never
            // overwritten. UTF8Encoding(true) writes a byte-order mark before the header row.
            using (var stream = new FileStream(csvPath, FileMode.CreateNew, FileAccess.Write,
                                               FileShare.None))
            using (var writer = new StreamWriter(stream, new UTF8Encoding(true)))
            {
                writer.WriteLine("Name,Mz,Mz2,Polarity,ppm,Start,End");
            }
            // The file is created with CreateNew. Package.Open then uses FileMode.Create to start
            // a new, empty package on that stream.
            using (var stream = new FileStream(excelPath, FileMode.CreateNew,
                                               FileAccess.ReadWrite, FileShare.None))
            using (Package package = Package.Open(stream, FileMode.Create, FileAccess.ReadWrite))
            {
                // Two parts are created. A package-level officeDocument relationship points to the
                // workbook, and the workbook's "rId1" relationship points to the sheet; the r:id
                // in the workbook XML must equal that Id for the sheet to be found.
                PackagePart workbook = package.CreatePart(
                    new Uri("/xl/workbook.xml", UriKind.Relative),
                    "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml");
                PackagePart sheet = package.CreatePart(
                    new Uri("/xl/worksheets/sheet1.xml", UriKind.Relative),
                    "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml");
                package.CreateRelationship(workbook.Uri, TargetMode.Internal,
                    "http://schemas.openxmlformats.org/officeDocument/2006/relationships/" +
                    "officeDocument", "rId1");
                // The relative URI resolves against the workbook part's folder /xl/, giving
                // /xl/worksheets/sheet1.xml.
                workbook.CreateRelationship(new Uri("worksheets/sheet1.xml", UriKind.Relative),
                    TargetMode.Internal,
                    "http://schemas.openxmlformats.org/officeDocument/2006/relationships/" +
                    "worksheet", "rId1");
                // The XML parts are written without a byte-order mark.
                using (var writer = new StreamWriter(workbook.GetStream(), new UTF8Encoding(false)))
                {
                    writer.Write("<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                        "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"" +
                        " xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/" +
                        "relationships\"><sheets><sheet name=\"RT\" sheetId=\"1\" " +
                        "r:id=\"rId1\"/></sheets></workbook>");
                }
                using (var writer = new StreamWriter(sheet.GetStream(), new UTF8Encoding(false)))
                {
                    // The header cells use inline strings, so no shared-strings part is needed.
                    // Column A is 32 wide and column B is 18 wide.
                    writer.Write("<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                        "<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\">" +
                        "<cols><col min=\"1\" max=\"1\" width=\"32\" customWidth=\"1\"/>" +
                        "<col min=\"2\" max=\"2\" width=\"18\" customWidth=\"1\"/></cols>" +
                        "<sheetData><row r=\"1\"><c r=\"A1\" t=\"inlineStr\"><is><t>Name</t></is></c>" +
                        "<c r=\"B1\" t=\"inlineStr\"><is><t>RT (min)</t></is></c></row></sheetData></worksheet>");
                }
            }
            return new[] { csvPath, excelPath };
        }

        /// <summary>
        /// True for the three named RT or report actions and for any action the catalog classes as
        /// a condition or job action; false for a null plan.
        /// </summary>
        internal static bool ContainsLocalRetentionTimeResult(AssistantPlan plan)
        {
            return plan != null &&
                   (plan.Action == "preview_rt_sheet" ||
                    plan.Action == "quantify_rt_sheet" ||
                    plan.Action == "calculate_report" ||
                    SupportCommandCatalog.IsConditionAction(plan) ||
                    SupportCommandCatalog.IsJobAction(plan));
        }

        /// <summary>
        /// Adds the attachment disclosure and a scrolling chip list to the composer, and hooks
        /// drag, drop, Ctrl+V and paste handling onto both the chat and instruction boxes. The true
        /// argument makes the handlers run even when the TextBox has already marked the event
        /// handled.
        /// </summary>
        private void InitializeRetentionTimeInput(Panel composer)
        {
            composer.Children.Add(attachmentDisclosure);
            composer.Children.Add(new ScrollViewer
            {
                Content = attachmentChips,
                MaxHeight = 108,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            });
            foreach (TextBox target in new[] { chat, instruction })
            {
                target.AllowDrop = true;
                target.AddHandler(UIElement.PreviewDragOverEvent,
                                  new DragEventHandler(AttachmentDragOver), true);
                target.AddHandler(UIElement.PreviewDropEvent,
                                  new DragEventHandler(AttachmentDrop), true);
                target.AddHandler(UIElement.PreviewKeyDownEvent,
                                  new System.Windows.Input.KeyEventHandler(AttachmentPasteKey), true);
                // The pasting handler catches pastes that go through the TextBox paste command,
                // while the key handler reads the clipboard itself for Ctrl+V.
                DataObject.AddPastingHandler(target, AttachmentPasting);
            }
        }

        private void UpdateRetentionTimeInput()
        {
            // Chips are disabled under the same flags that CanAcceptComposerAttachment checks; the
            // clarification input is then refreshed with them.
            attachmentChips.IsEnabled = !busy && !vaultBusy && !hostClosing &&
                                        !drainingInstructions;
            UpdateClarificationInput();
        }

        /// <summary>
        /// The report flag only controls logging. Drag-over passes false so that mouse movement
        /// during a drag does not write a log line each time.
        /// </summary>
        private bool CanAcceptComposerAttachment(bool report)
        {
            if (!busy && !vaultBusy && !hostClosing && !drainingInstructions)
                return true;
            if (report)
                AddLog("Wait until the current operation finishes before attaching a file. Attachments are disabled while an instruction is running.");
            return false;
        }

        /// <summary>
        /// Only file lists and bitmaps count as attachments; plain text returns false and takes the
        /// normal TextBox path.
        /// </summary>
        private static bool HasAttachmentData(IDataObject data)
        {
            return data != null &&
                (data.GetDataPresent(DataFormats.FileDrop) ||
                 data.GetDataPresent(DataFormats.Bitmap));
        }

        private void AttachmentDragOver(object sender, DragEventArgs e)
        {
            if (!HasAttachmentData(e.Data)) return;
            // Marked handled so the TextBox's own drag handling does not replace the effect shown
            // to the user.
            e.Handled = true;
            e.Effects = CanAcceptComposerAttachment(false)
                ? DragDropEffects.Copy : DragDropEffects.None;
        }

        private void AttachmentDrop(object sender, DragEventArgs e)
        {
            if (!HasAttachmentData(e.Data)) return;
            e.Handled = true;
            // The effect starts as None and becomes Copy only after the data has been accepted.
            e.Effects = DragDropEffects.None;
            if (!CanAcceptComposerAttachment(true)) return;
            try
            {
                AcceptAttachmentData(e.Data);
                e.Effects = DragDropEffects.Copy;
            }
            catch (Exception ex)
            {
                AddLog("添付できませんでした: " + ex.Message);
            }
        }

        private void AttachmentPasteKey(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Only the Control bit is tested, so Ctrl+Shift+V also passes, and V with any other
            // key combination is ignored.
            if (e.Key != System.Windows.Input.Key.V ||
                (System.Windows.Input.Keyboard.Modifiers &
                 System.Windows.Input.ModifierKeys.Control) == 0) return;
            try
            {
                IDataObject data = Clipboard.GetDataObject();
                // Non-attachment clipboard content returns without marking the key handled, so an
                // ordinary text paste still happens.
                if (!HasAttachmentData(data)) return;
                e.Handled = true;
                if (CanAcceptComposerAttachment(true))
                    AcceptAttachmentData(data, true);
            }
            catch (Exception ex)
            {
                // A failure is also marked handled, so a clipboard that could not be attached is
                // not pasted as text.
                e.Handled = true;
                AddLog("クリップボードを添付できませんでした: " + ex.Message);
            }
        }

        private void AttachmentPasting(object sender, DataObjectPastingEventArgs e)
        {
            if (!HasAttachmentData(e.DataObject)) return;
            // The paste command is cancelled before the availability check, so attachment data is
            // never inserted as text even when it is refused.
            e.CancelCommand();
            if (!CanAcceptComposerAttachment(true)) return;
            try
            {
                // Only a non-drag paste counts as a clipboard paste, which allows the direct
                // clipboard image fallback.
                AcceptAttachmentData(e.DataObject, !e.IsDragDrop);
            }
            catch (Exception ex)
            {
                AddLog("クリップボードを添付できませんでした: " + ex.Message);
            }
        }

        private void AcceptAttachmentData(IDataObject data, bool clipboard = false)
        {
            // New attachments are collected first and merged in one call, so an exception from any
            // FromFile or FromBitmap call discards the whole batch.
            var additions = new List<AssistantComposerAttachment>();
            if (data.GetDataPresent(DataFormats.FileDrop))
            {
                // Require a real array of paths first rather than falling through to whatever happens to be on the clipboard.
                var paths = data.GetData(DataFormats.FileDrop) as string[];
                if (paths == null || paths.Length == 0)
                    throw new InvalidOperationException("添付ファイルを読み取れません。");
                // Limits a single drop or paste to 8 files.
                if (paths.Length > 8)
                    throw new InvalidOperationException("添付は一度に8件以内にしてください。");
                foreach (string supplied in paths)
                {
                    // Classified by lowercased extension: .xlsx and .xls become Excel attachments
                    // by path, reference extensions become documents, and every other file is
                    // treated as an image, leaving it to AssistantImageAttachment.FromFile to read
                    // or reject it.
                    string extension = Path.GetExtension(supplied).ToLowerInvariant();
                    additions.Add(
                        extension == ".xlsx" || extension == ".xls"
                        ? AssistantComposerAttachment.Excel(supplied)
                        : IsReferenceExtension(extension)
                            ? AssistantComposerAttachment.Document(
                                AssistantReferenceAttachment.FromFile(supplied))
                            : AssistantComposerAttachment.Picture(
                                AssistantImageAttachment.FromFile(supplied)));
                }
            }
            else
            {
                // The bitmap branch is reached only when no file list is present.
                var source = data.GetData(DataFormats.Bitmap) as BitmapSource;
                // Read the clipboard image directly only for an explicit paste.
                if (source == null && clipboard && Clipboard.ContainsImage())
                    source = Clipboard.GetImage();
                if (source == null)
                    throw new InvalidOperationException("クリップボードの画像を読み取れません。");
                additions.Add(AssistantComposerAttachment.Picture(
                    AssistantImageAttachment.FromBitmap(source)));
            }
            AddComposerAttachments(additions);
        }

        /// <summary>
        /// Copies the current list, adds the non-duplicate items, validates the combined list and
        /// only then replaces composerAttachments. A validation failure therefore leaves the
        /// existing attachments unchanged. A null sequence adds nothing; a null item throws.
        /// </summary>
        internal void AddComposerAttachments(
            IEnumerable<AssistantComposerAttachment> additions)
        {
            if (!CanAcceptComposerAttachment(true)) return;
            var merged = composerAttachments.ToList();
            foreach (AssistantComposerAttachment item in additions ?? Enumerable.Empty<AssistantComposerAttachment>())
            {
                if (item == null)
                    throw new ArgumentException("An attachment is missing.");
                // Duplicates are found per kind: Excel by path, ignoring case; documents by
                // FileData compared with ==; images by DataUrl when both images are present.
                // Duplicates inside one batch are skipped too, because merged grows as items are
                // added.
                if (!merged.Any(old => item.ExcelPath != null
                        ? string.Equals(old.ExcelPath, item.ExcelPath,
                                        StringComparison.OrdinalIgnoreCase)
                        : item.Reference != null
                            ? old.Reference != null &&
                              old.Reference.FileData == item.Reference.FileData
                            : old.Image != null && item.Image != null &&
                              old.Image.DataUrl == item.Image.DataUrl))
                    merged.Add(item);
            }
            ValidateComposerAttachments(merged);
            composerAttachments.Clear();
            composerAttachments.AddRange(merged);
            RefreshAttachmentChips();
            // Attaching only stages the files; nothing is sent or quantified until the user sends
            // an instruction.
            AddLog("添付を追加しました。指示を入力しSendを押すまで、API通信や定量は行いません。");
            instruction.Focus();
        }

        /// <summary>
        /// Extensions that become document attachments; the caller must pass the extension already
        /// lowercased.
        /// </summary>
        private static bool IsReferenceExtension(string extension)
        {
            return new[] { ".pdf", ".csv", ".tsv", ".txt", ".md",
                           ".json", ".docx" }.Contains(extension);
        }
    }
}
