/*
 * Builds a SpreadsheetGear workbook from a lipid class summary result, with a summary sheet, an
 * editable classification sheet, a notes sheet and whatever SupportSummaryCharts.Add attaches, and
 * shows results in two WPF windows. Export saves that workbook through SupportFilePaths.WriteNew
 * and AtomicFile. SupportLipidClassWindow hosts the workbook in a WorkbookView, reads edited rules
 * back, runs the caller's recalculate callback and swaps in a rebuilt workbook.
 * SupportCompoundWindow lists PubChem results and, for ambiguous ones, fetches a single CID on
 * request, cancelling any earlier fetch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using SpreadsheetGear.Windows.Controls;
using Microsoft.Win32;

namespace ComponentAnalysisEditor
{
    internal static class SupportLipidWorkbook
    {
        /// <summary>
        /// Always builds with neutral labels, so the saved first sheet is named Class Summary;
        /// whatever SupportFilePaths.WriteNew returns is passed back to the caller.
        /// </summary>
        internal static string Export(LipidSummaryResult result, string target)
        {
            SpreadsheetGear.IWorkbook workbook = Create(result, true);
            return SupportFilePaths.WriteNew(target, ".xlsx", "lipid-class-summary", path => AtomicFile.Write(path, stream =>
                workbook.SaveToStream(stream, SpreadsheetGear.FileFormat.OpenXMLWorkbook)));
        }
        /// <summary>
        /// Differs from the neutral build only in the first sheet's name, Lipid Class Summary.
        /// </summary>
        internal static SpreadsheetGear.IWorkbook Create(LipidSummaryResult result)
        {
            return Create(result, false);
        }
        internal static SpreadsheetGear.IWorkbook Create(LipidSummaryResult result, bool neutralLabels)
        {
            if (result == null) throw new ArgumentNullException("result");
            var workbook = SpreadsheetGear.Factory.GetWorkbook(System.Globalization.CultureInfo.InvariantCulture);
            var sheet = workbook.Worksheets[0];
            sheet.Name = neutralLabels ? "Class Summary" : "Lipid Class Summary";
            Text(sheet.Cells[0,0], "Peak area share by class");
            Text(sheet.Cells[1,0], result.Definition);
            Text(sheet.Cells[2,0], "These results reflect the data at the time of aggregation. If the source data changes, recalculate from AI support.");
            // The header sits on row 4 (zero-based), leaving row 3 blank below the title,
            // definition and caveat rows 0-2; data starts on row 5.
            string[] headers={"Sample","Class","Total peak area","Sample denominator","Peak area share (%)","Compound count"};
            for(int i=0;i<headers.Length;i++)Text(sheet.Cells[4,i],headers[i]);
            int row=5;
            foreach(var item in result.Rows){
                Text(sheet.Cells[row,0],item.Sample);
                Text(sheet.Cells[row,1],item.LipidClass);
                sheet.Cells[row,2].Value=item.Area;
                sheet.Cells[row,3].Value=item.Denominator;
                // Percent arrives in the 0-100 range while the percent format multiplies by 100,
                // so 12.5 is written as 0.125 and shows as 12.50%; a missing percent becomes a
                // text note instead.
                if(item.Percent.HasValue)sheet.Cells[row,4].Value=item.Percent.Value/100.0;
                else Text(sheet.Cells[row,4],"Unavailable (zero valid area)");
                sheet.Cells[row,5].Value=item.Compounds;
                row++;
            }
            sheet.Cells[4,0,4,5].Font.Bold=true;
            // With no rows, row stays 5 and row-1 would point at the header, so Math.Max keeps the
            // range at row 5.
            sheet.Cells[5,2,Math.Max(5,row-1),3].NumberFormat="0.0000";
            // Pairs each row with its index so only numeric share cells get the percent format;
            // unavailable-share cells keep the text format.
            foreach(var item in result.Rows.Select((value,i)=>new{value,i}).Where(x=>x.value.Percent.HasValue))sheet.Cells[item.i+5,4].NumberFormat="0.00%";
            sheet.Cells[4,0,Math.Max(4,row-1),5].Columns.AutoFit();

            sheet.Cells[0,0].Font.Bold=true;sheet.Cells[0,0].Font.Size=16;
            // Merging across the six table columns lets the long definition and caveat wrap over
            // the table width instead of stretching column A.
            sheet.Cells[1,0,1,5].Merge();sheet.Cells[1,0].WrapText=true;sheet.Cells[1,0].RowHeight=120;
            sheet.Cells[2,0,2,5].Merge();sheet.Cells[2,0].WrapText=true;sheet.Cells[2,0].RowHeight=30;

            // The sheet name Classification is what the window looks up when showClassification is
            // true.
            var classification=workbook.Worksheets.Add();classification.Name="Classification";
            string[] classHeaders={"Compound (read-only)","Class (editable)","Inclusion (Include / Exclude)","Classification basis / uncertainty"};
            for(int i=0;i<classHeaders.Length;i++)Text(classification.Cells[0,i],classHeaders[i]);
            row=1;
            foreach(var item in result.Classification){
                Text(classification.Cells[row,0],item.Compound);
                Text(classification.Cells[row,1],item.LipidClass);
                Text(classification.Cells[row,2],item.Include?"Include":"Exclude");
                Text(classification.Cells[row,3],item.Basis);
                row++;
            }
            classification.Cells[0,0,0,3].Font.Bold=true;
            classification.Cells[0,0].ColumnWidth=32;classification.Cells[0,1].ColumnWidth=25;classification.Cells[0,2].ColumnWidth=23;classification.Cells[0,3].ColumnWidth=64;
            classification.Cells[0,0,Math.Max(0,row-1),3].WrapText=true;classification.Cells[0,0,Math.Max(0,row-1),3].Rows.AutoFit();

            var notes=workbook.Worksheets.Add();notes.Name="Definitions and Notes";
            Text(notes.Cells[0,0],"Aggregation definitions, exclusions, and judgement information");
            Text(notes.Cells[1,0],result.Definition);
            Text(notes.Cells[2,0],"Name-based and AI classifications are provisional. Review the classification basis and uncertainty. Changes to the classification table take effect when you click Apply Classification and Recalculate.");
            // The indexer's row++ advances once per note, leaving row one past the last note for
            // the formatting below; notes begin on row 4 after a blank row.
            row=4;foreach(var note in result.Notes)Text(notes.Cells[row++,0],note);
            // Clamping to row 2 keeps the title, definition and notice rows wrapped even when
            // there are no notes.
            notes.Cells[0,0].Font.Bold=true;notes.Cells[0,0].ColumnWidth=100;notes.Cells[0,0,Math.Max(2,row-1),0].WrapText=true;notes.Cells[0,0,Math.Max(2,row-1),0].Rows.AutoFit();
            SupportSummaryCharts.Add(workbook, result);
            return workbook;
        }
        /// <summary>
        /// Applies the text number format before assigning the value; a null value is written as an
        /// empty string.
        /// </summary>
        internal static void Text(SpreadsheetGear.IRange cell,string value){cell.NumberFormat="@";cell.Value=value??"";}
    }

    internal sealed class SupportLipidClassWindow : Window
    {
        /// <summary>
        /// The handlers wrap every read or replacement of its workbook in GetLock/ReleaseLock,
        /// releasing in finally so an exception does not leave the view locked.
        /// </summary>
        readonly WorkbookView workbookView;
        /// <summary>
        /// Replaced only after a recalculation succeeds; the pie handler and the next rule read
        /// take their data from it.
        /// </summary>
        LipidSummaryResult currentResult;
        /// <summary>
        /// Both callbacks are optional: without recalculate the recalculate button is disabled and
        /// its handler returns early. showClassification chooses whether the window opens on the
        /// Classification or the Charts sheet.
        /// </summary>
        internal SupportLipidClassWindow(LipidSummaryResult result, Func<IList<LipidClassRule>,LipidSummaryResult> recalculate=null, Action<LipidSummaryResult> applied=null, bool showClassification=false)
        {
            currentResult=result;
            Title="AI support — Class Summary";Width=1180;Height=760;MinWidth=720;MinHeight=430;
            ShowActivated=false; ShowInTaskbar=true; Topmost=false;
            var root=new DockPanel{Margin=new Thickness(10)};
            var top=new StackPanel{Margin=new Thickness(0,0,0,8)};
            var actions=new WrapPanel();
            var saveButton=new Button{Content="Save as Excel",Padding=new Thickness(12,5,12,5)};
            var recalculateButton=new Button{Content="Apply Classification and Recalculate",Padding=new Thickness(12,5,12,5),Margin=new Thickness(8,0,8,0),
                IsEnabled=recalculate!=null};
            var pieSample=new ComboBox{Width=260,Margin=new Thickness(8,0,0,0),ToolTip="Sample to display in the pie chart"};
            var status=new TextBlock{Text="These are measured peak area shares, not concentration or molar ratios. Review the classification table and recalculate after making changes.",Margin=new Thickness(0,6,0,0),TextWrapping=TextWrapping.Wrap};
            saveButton.Click+=(sender,args)=>{
                var dialog=new Microsoft.Win32.SaveFileDialog{Filter="Excel Workbook (*.xlsx)|*.xlsx",FileName="Class Summary.xlsx",AddExtension=true,DefaultExt=".xlsx"};
                if(dialog.ShowDialog(this)!=true)return;
                // The lock is held for the whole write, and any failure is reported in the status
                // line instead of propagating.
                workbookView.GetLock();
                try{AtomicFile.Write(dialog.FileName,stream=>workbookView.ActiveWorkbook.SaveToStream(stream,SpreadsheetGear.FileFormat.OpenXMLWorkbook));status.Text="Saved.";}
                catch(Exception e){status.Text="Could not save: "+e.Message;}
                finally{workbookView.ReleaseLock();}
            };
            actions.Children.Add(saveButton);actions.Children.Add(recalculateButton);
            actions.Children.Add(new TextBlock{Text="Pie chart: ",VerticalAlignment=VerticalAlignment.Center});
            actions.Children.Add(pieSample);
            top.Children.Add(actions);top.Children.Add(status);
            DockPanel.SetDock(top,Dock.Top);root.Children.Add(top);
            workbookView=new WorkbookView();workbookView.ActiveWorkbook=SupportLipidWorkbook.Create(result, true);
            workbookView.GetLock();
            try{workbookView.ActiveWorksheet=workbookView.ActiveWorkbook.Worksheets[showClassification?"Classification":"Charts"];}
            finally{workbookView.ReleaseLock();}
            pieSample.ItemsSource=result.Rows.Select(r=>r.Sample).Distinct().ToList();
            // The default sample is assigned before SelectionChanged is subscribed, so this
            // initial choice does not call SelectPieSample.
            pieSample.SelectedItem=SupportSummaryCharts.DefaultSample(result);
            pieSample.SelectionChanged+=(sender,args)=>{
                if(pieSample.SelectedItem==null)return;
                workbookView.GetLock();
                try{SupportSummaryCharts.SelectPieSample(workbookView.ActiveWorkbook,currentResult,(string)pieSample.SelectedItem);}
                catch(Exception e){status.Text="Could not change the pie chart: "+e.Message;}
                finally{workbookView.ReleaseLock();}
            };
            recalculateButton.Click+=(sender,args)=>{
                if(recalculate==null)return;
                workbookView.GetLock();
                try{
                    // Rules are read, the callback runs, a null result is rejected and the
                    // workbook is rebuilt before any state changes. A failure in any of these
                    // leaves currentResult, the view and applied untouched.
                    var rules=SupportSummaryCharts.ReadEditedRules(workbookView.ActiveWorkbook,currentResult.Classification);
                    var updated=recalculate(rules);
                    if(updated==null)throw new InvalidOperationException("No recalculated results are available.");
                    var workbook=SupportLipidWorkbook.Create(updated,true);
                    if(applied!=null)applied(updated);
                    currentResult=updated;
                    workbookView.ActiveWorkbook=workbook;
                    workbookView.ActiveWorksheet=workbook.Worksheets["Charts"];
                    // This runs after currentResult is replaced, so a SelectionChanged raised by
                    // these assignments draws the pie from the updated result.
                    pieSample.ItemsSource=updated.Rows.Select(r=>r.Sample).Distinct().ToList();
                    pieSample.SelectedItem=SupportSummaryCharts.DefaultSample(updated);
                    status.Text="Applied the reviewed classifications to the AI support summary and updated the charts. The original chromatograms and peak areas are unchanged.";
                }
                catch(Exception e){status.Text="Could not recalculate: "+e.Message;}
                finally{workbookView.ReleaseLock();}
            };
            root.Children.Add(workbookView);Content=root;
        }
    }

    internal sealed class SupportCompoundWindow : Window
    {
        readonly TextBlock status=new TextBlock{TextWrapping=TextWrapping.Wrap};
        readonly StackPanel body=new StackPanel();
        /// <summary>
        /// search holds the token source of the latest CID fetch; closed is set on close so that
        /// late results are dropped.
        /// </summary>
        System.Threading.CancellationTokenSource search;
        bool closed;

        internal SupportCompoundWindow(PubChemSearchResult result)
        {
            Title="AI support — PubChem Compound Details";Width=850;Height=650;MinWidth=500;MinHeight=350;
            ShowActivated=false;ShowInTaskbar=true;Topmost=false;
            var root=new DockPanel{Margin=new Thickness(16)};
            DockPanel.SetDock(status,Dock.Top);root.Children.Add(status);
            root.Children.Add(new ScrollViewer{Content=body,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
            Content=root;
            Closed+=(sender,args)=>{closed=true;search?.Cancel();};
            ShowResult(result);
        }
        void ShowResult(PubChemSearchResult result)
        {
            body.Children.Clear();
            // A null Note adds nothing after the line break, so only the fixed notice shows.
            status.Text="Public information from PubChem (NIH / NCBI). This is not an identification of the measured peak."+Environment.NewLine+result.Note;
            foreach(var item in result.Compounds)
            {
                body.Children.Add(new TextBlock{Text=item.Name+"  — CID "+item.Cid,FontSize=20,FontWeight=FontWeights.SemiBold,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,14,0,6)});
                var text=new System.Text.StringBuilder();
                Add(text,"Molecular formula",item.Formula);Add(text,"Molecular weight (g/mol)",item.MolecularWeight);Add(text,"Exact mass (Da)",item.ExactMass);
                Add(text,"IUPAC name",item.IupacName);Add(text,"InChIKey",item.InchiKey);Add(text,"SMILES",item.Smiles);
                if(!string.IsNullOrWhiteSpace(item.Description))
                {
                    text.AppendLine();Add(text,"Description (original text)",item.Description);Add(text,"Description source",item.DescriptionSource);
                }
                else if(!result.IsAmbiguous)text.AppendLine("Description: not registered or currently unavailable.");
                body.Children.Add(new TextBox{Text=text.ToString(),IsReadOnly=true,TextWrapping=TextWrapping.Wrap,BorderThickness=new Thickness(0),Background=System.Windows.Media.Brushes.Transparent,Padding=new Thickness(0,4,0,4)});
                var link=new TextBlock{Margin=new Thickness(0,4,0,8)};
                var hyperlink=new System.Windows.Documents.Hyperlink(new System.Windows.Documents.Run("Open the PubChem source page")){NavigateUri=new Uri(item.SourceUrl)};
                // UseShellExecute hands the URL to the shell's default browser. On failure the URL
                // is shown in the status line, and Handled stops further navigation handling.
                hyperlink.RequestNavigate+=(sender,args)=>{try{System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(item.SourceUrl){UseShellExecute=true});}catch{status.Text="Could not open the browser. Source: "+item.SourceUrl;}args.Handled=true;};
                link.Inlines.Add(hyperlink);body.Children.Add(link);
                if(result.IsAmbiguous)
                {
                    long cid=item.Cid;
                    var button=new Button{Content="View details for CID "+cid,HorizontalAlignment=HorizontalAlignment.Left,Padding=new Thickness(10,4,10,4)};
                    button.Click+=async(sender,args)=>await SelectAsync(cid);
                    body.Children.Add(button);
                }
            }
        }
        /// <summary>
        /// A new fetch cancels the previous one and becomes current, and its result is dropped if
        /// the window closed or the fetch was cancelled meanwhile. The finally clears search only
        /// while it still points at this token, so a newer fetch stays reachable, and it always
        /// disposes this token.
        /// </summary>
        async System.Threading.Tasks.Task SelectAsync(long cid)
        {
            search?.Cancel();
            var token=new System.Threading.CancellationTokenSource();search=token;
            status.Text="Retrieving details from PubChem...";
            try
            {
                using(var client=new PubChemClient())
                {
                    // The query text is "CID " plus the invariant-formatted number, e.g. CID 2244;
                    // ConfigureAwait(true) resumes on the UI thread that the status and body
                    // updates need.
                    var result=await client.SearchAsync("CID "+cid.ToString(System.Globalization.CultureInfo.InvariantCulture),token.Token).ConfigureAwait(true);
                    if(closed || token.IsCancellationRequested)return;
                    // An empty result keeps the current candidates on screen and only replaces the
                    // status text with the not-found message.
                    if(result.Compounds.Count==0){status.Text=result.SpokenSummary();return;}
                    ShowResult(result);
                }
            }
            catch(OperationCanceledException){}
            catch(Exception exception){if(!closed && !token.IsCancellationRequested)status.Text=exception.Message;}
            finally{if(ReferenceEquals(search,token))search=null;token.Dispose();}
        }
        /// <summary>
        /// Blank or whitespace values print as No data, so each labelled field still gets its own
        /// line.
        /// </summary>
        static void Add(System.Text.StringBuilder text,string label,string value){text.AppendLine(label+": "+(string.IsNullOrWhiteSpace(value)?"No data":value));}
    }
}
