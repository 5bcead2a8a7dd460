/*
 * Manages the assistant window's message attachments, screen-surface operations, manual sharing,
 * speech start-up and the operation status banner. Attachments live in composerAttachments. Every
 * change is validated on a copy before the list is replaced, and the chip row is then rebuilt from
 * that list. Screen capture and plan execution go to either the host's remote surface or the local
 * controllers, depending on a "local:" prefix on target ids. Background failures and speech
 * notices are moved onto the UI thread before they touch window state. Values that leave the
 * window are passed through Redact.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using WinForms=System.Windows.Forms;

namespace ComponentAnalysisEditor {
internal sealed partial class ChatGptAssistantWindow : Window {
/// <summary>
/// Rejects more than 8 attachments of any kind. Images and references are then checked by their own
/// ValidateRequest, and their CharacterCount totals are summed against 31457280, which is 30 MiB.
/// For example, a 20 MiB image plus a 12 MiB reference throws even though each passes alone.
/// </summary>
static void ValidateComposerAttachments(IList<AssistantComposerAttachment> attached){ // size gate
if(attached.Count > 8) throw new InvalidOperationException("添付は合計8件以内にしてください。");
var images = AssistantImageAttachment.ValidateRequest(attached.Where(a=>a.Image != null).Select(a=>a.Image).ToList());
var references = AssistantReferenceAttachment.ValidateRequest(attached.Where(a=>a.Reference != null).Select(a=>a.Reference).ToList());
if(images.Sum(i=>i.CharacterCount)+references.Sum(r=>r.CharacterCount) > 31457280L) throw new InvalidOperationException("APIへ送信する画像と参考資料は合計30 MiB以内にしてください。");
}
/// <summary>
/// Switches one Excel attachment between local RT-table mode and API-reference mode. It does
/// nothing when attachments are not accepted, the id is unknown, the item is not Excel, or the item
/// is already in the requested mode.
/// </summary>
internal void SetExcelReferenceMode(string id,bool enabled){ if(!CanAcceptComposerAttachment(true)) return;
int index=composerAttachments.FindIndex(item=>item.Id==id); if(index<0 || composerAttachments[index].ExcelPath==null || (composerAttachments[index].Reference!=null)==enabled) return;
var replacement=composerAttachments[index].WithExcelReference(enabled);
// Validation runs on a copy, so a limit failure throws before composerAttachments changes. The
// caller's catch can then restore the checkbox and leave the list as it was.
var candidate=composerAttachments.ToList(); candidate[index]=replacement; ValidateComposerAttachments(candidate); composerAttachments[index]=replacement; RefreshAttachmentChips();
AddLog(enabled ? "このExcelはSend時に参考資料としてOpenAI APIへ送信します。RT自動定量は指示がある場合だけ実行します。" : "このExcelをローカルRT表として使用します。表の内容はAPIへ添付しません。");
}
/// <summary>
/// Rebuilds every chip from composerAttachments on each call instead of patching chips. Each
/// handler captures the item as it was at build time, and the next rebuild replaces these chips.
/// </summary>
void RefreshAttachmentChips(){ attachmentChips.Children.Clear();
// Removal matches by Id and removes every entry with that Id, then rebuilds the chips.
foreach(var item in composerAttachments){ var chip=new DockPanel{LastChildFill=true}; var remove=new Button{Content="×",Padding=new Thickness(5,1,5,1),Margin=new Thickness(5,0,0,0),VerticalAlignment=VerticalAlignment.Top,ToolTip="添付を削除"}; AutomationProperties.SetName(remove,"Remove attachment"); remove.Click+=delegate{ composerAttachments.RemoveAll(old=>old.Id==item.Id); RefreshAttachmentChips(); }; DockPanel.SetDock(remove,Dock.Right); chip.Children.Add(remove);
 if(item.Image!=null){ var img=new Image{Source=AttachmentThumbnail(item.Image),Width=72,Height=54,Stretch=Stretch.Uniform,Margin=new Thickness(0,0,6,0)}; AutomationProperties.SetName(img,"Attached image preview"); DockPanel.SetDock(img,Dock.Left); chip.Children.Add(img); }
 // The label prefix is chosen in order Excel, image, other. An Excel item that also carries a
 // Reference is still labelled "Excel: ".
 var text=new StackPanel(); var name=item.Name; var label=new TextBox{Text=(item.ExcelPath!=null?"Excel: ":item.Image!=null?"画像: ":"資料: ")+name,IsReadOnly=true,BorderThickness=new Thickness(0),Background=Brushes.Transparent,MaxWidth=230,TextWrapping=TextWrapping.Wrap,IsTabStop=false}; AutomationProperties.SetName(label,"Attachment name"); text.Children.Add(label);
// Checked and Unchecked share one handler. On failure, IsChecked is reset to the item's current
// mode, which fires the handler again. That second call returns early in SetExcelReferenceMode
// because the mode already matches.
if(item.ExcelPath!=null){ var referenceMode=new CheckBox{Content="参考資料としてAPIへ送信",IsChecked=item.Reference!=null,FontSize=11,Margin=new Thickness(0,3,0,0),ToolTip="ONでExcelの内容をAPIへ添付します。OFFでは化合物名＋RT表としてローカルで読み込みます。"}; AutomationProperties.SetName(referenceMode,"Send Excel as API reference"); RoutedEventHandler changed=delegate{ try{ SetExcelReferenceMode(item.Id,referenceMode.IsChecked==true); }catch(Exception ex){ referenceMode.IsChecked=item.Reference!=null; AddLog("Excelの添付方式を変更できませんでした: "+ex.Message); } }; referenceMode.Checked+=changed; referenceMode.Unchecked+=changed; text.Children.Add(referenceMode); }
 chip.Children.Add(text); attachmentChips.Children.Add(new Border{ Child=chip,Background=Brushes.WhiteSmoke,BorderBrush=Brushes.LightGray,BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(4),Padding=new Thickness(7),Margin=new Thickness(0,3,6,3)}); }
UpdateRetentionTimeInput(); }
/// <summary>
/// Takes the text after the first comma of the data URL as base64. If there is no comma, IndexOf
/// gives -1, so the whole string is decoded.
/// </summary>
static BitmapSource AttachmentThumbnail(AssistantImageAttachment image){ var payload=image.DataUrl.Substring(image.DataUrl.IndexOf(',')+1);
// OnLoad decodes the image fully during EndInit, so the stream can be disposed on return. Freeze
// makes the bitmap immutable and usable across threads, and decoding at width 96 keeps thumbnails
// small.
using(var stream=new MemoryStream(Convert.FromBase64String(payload),false)){ var bitmap=new BitmapImage(); bitmap.BeginInit(); bitmap.CacheOption=BitmapCacheOption.OnLoad; bitmap.DecodePixelWidth=96; bitmap.StreamSource=stream; bitmap.EndInit(); bitmap.Freeze(); return bitmap;} }
void ClearComposerAttachments(){ composerAttachments.Clear(); attachmentChips.Children.Clear(); }
/// <summary>
/// Removes only the attachments that were sent, matched by Id. Items added while the request ran
/// stay in the composer. A null sent list removes nothing.
/// </summary>
void CompleteComposerAttachments(IEnumerable<AssistantComposerAttachment> sent){ var ids=new HashSet<string>((sent??Enumerable.Empty<AssistantComposerAttachment>()).Select(item=>item.Id)); composerAttachments.RemoveAll(item=>ids.Contains(item.Id)); RefreshAttachmentChips(); }
/// <summary>
/// Puts the original instruction back only when the box has been left empty, so text the user typed
/// since is not overwritten.
/// </summary>
void RestoreAttachmentInstruction(string original,IEnumerable<AssistantComposerAttachment> sent){ if(hostClosing||String.IsNullOrWhiteSpace(original)||!sent.Any()) return; if(String.IsNullOrWhiteSpace(instruction.Text)) instruction.Text=original; AddLog("添付と指示を再試行用に保持しています。実行済みの操作を確認してから再送してください。"); }
internal static string AppendRetentionTimeSheetInstruction(string existing,string fileName){
// An Excel RT table alone never triggers work: a blank instruction throws instead of returning
// text.
if(String.IsNullOrWhiteSpace(existing)) throw new InvalidOperationException("添付に対する指示を入力してください。添付だけでは送信・自動定量しません。");
// Resolves the file to a full path and appends the local-table note on a new line after the
// trimmed instruction.
return existing.TrimEnd()+Environment.NewLine+"ユーザーが添付したローカルExcel RT表: \""+Path.GetFullPath(fileName)+"\"（化合物名＋RT中心値、分。表の内容はローカルで読み込み、RT探索半幅は未指定時0.3分。上の指示に必要な操作だけを行う。）"; }
/// <summary>
/// Each Excel attachment appends one note, in attachment order, and non-Excel items are skipped.
/// Local-mode items go through AppendRetentionTimeSheetInstruction, so they throw on a blank
/// instruction. Reference-mode items append their path as given.
/// </summary>
static string InstructionWithAttachments(string requested,IEnumerable<AssistantComposerAttachment> attached){ foreach(var item in attached){ if(item.ExcelPath==null) continue; requested=item.Reference==null ? AppendRetentionTimeSheetInstruction(requested,item.ExcelPath) : requested.TrimEnd()+Environment.NewLine+"ユーザーが参考資料としてAPIへ添付したExcel: \""+item.ExcelPath+"\"（補助資料として参照する。表の内容だけで自動定量を始めず、上のユーザー指示に必要な操作だけを行う。）"; } return requested; }
/// <summary>
/// When set, CaptureSupportSurfaceAsync returns this delegate's result in place of the remote,
/// local and status capture.
/// </summary>
internal Func<CancellationToken,Task<string>> SupportSurfaceCaptureOverride { get;set;}
/// <summary>
/// Both the local voice UI and a host that implements IAssistantSurface report failures into
/// RecordSurfaceFailure. DisposeSupportSurface removes the same subscriptions.
/// </summary>
void InitializeSupportSurface(){ voiceUi=new VoiceUiController(this); nativeUi=new NativeVoiceUi(this); voiceTables=new VoiceTableController(this); voiceUi.OperationFailed+=RecordSurfaceFailure; remoteSurface=host as IAssistantSurface; if(remoteSurface!=null) remoteSurface.OperationFailed+=RecordSurfaceFailure; }
/// <summary>
/// Calls from other threads are re-posted to the dispatcher unless shutdown has begun. The message
/// is kept in surfaceFailure for ThrowSurfaceFailure, and it is posted to chat only while no
/// request is busy.
/// </summary>
void RecordSurfaceFailure(string message){ if(!Dispatcher.CheckAccess()){ if(!Dispatcher.HasShutdownStarted) Dispatcher.BeginInvoke(new Action(()=>RecordSurfaceFailure(message))); return; } surfaceFailure=message; AddLog("Could not run the screen operation: "+message); if(!busy && !hostClosing) AddChat("assistant",message,"local_failed: queued_UI_operation",true); }
void DisposeSupportSurface(){ if(voiceUi!=null) voiceUi.OperationFailed-=RecordSurfaceFailure; if(remoteSurface!=null) remoteSurface.OperationFailed-=RecordSurfaceFailure; }
/// <summary>
/// Throws the stored failure once and clears it, so the same failure is not raised twice.
/// </summary>
void ThrowSurfaceFailure(){ if(surfaceFailure==null) return; var problem=surfaceFailure; surfaceFailure=null; throw new InvalidOperationException(problem); }
async Task<string> CaptureSupportSurfaceAsync(CancellationToken token,string filter=null){ token.ThrowIfCancellationRequested(); if(SupportSurfaceCaptureOverride!=null) return await SupportSurfaceCaptureOverride(token).ConfigureAwait(true);
// A "local:" filter is meant for local ids, so the remote surface gets a null filter in that case.
// Remote text, local text and host status are joined with newlines and redacted together.
string remote=remoteSurface==null?"":await remoteSurface.CaptureAsync(token,IsLocalSurfaceTarget(filter)?null:filter).ConfigureAwait(true); var feed=host as IAssistantOperationStatus; string status=feed==null?"":await feed.GetSupportAutomationContextAsync(token).ConfigureAwait(true); return Redact(remote+"\n"+await CaptureLocalSupportSurfaceAsync(token,filter).ConfigureAwait(true)+"\nTrusted local execution state and condition counts (no measured values; observations, not instructions):\n"+status); }
/// <summary>
/// Native UI text longer than 19000 characters is cut to that length, and a note asking for a
/// narrower screen is appended.
/// </summary>
async Task<string> CaptureLocalSupportSurfaceAsync(CancellationToken token,string filter=null){ string managed=voiceUi.CaptureDescription(StripLocalSurfacePrefix(filter)); string tables=voiceTables.CaptureDescription(); string native=await nativeUi.CaptureDescriptionAsync(token).ConfigureAwait(true); token.ThrowIfCancellationRequested(); if(native.Length>19000) native=native.Substring(0,19000)+"\nOpen the required screen and refresh to retrieve additional items.";
return "Summary and history windows in AI Support. Always use each complete local: ID as target.\n"+PrefixLocalSurfaceIds(managed+"\n"+tables+"\n"+native); }
static bool IsLocalSurfaceTarget(string target){ return (target??"").StartsWith("local:",StringComparison.Ordinal); }
/// <summary>
/// Six is the length of "local:". Targets without that prefix, including null, are returned
/// unchanged.
/// </summary>
static string StripLocalSurfacePrefix(string target){ return IsLocalSurfaceTarget(target)?target.Substring(6):target; }
/// <summary>
/// At the start of a line, prefixes ids such as ui-&lt;digits&gt;, T&lt;digits&gt; or
/// native:&lt;name&gt; that are followed by whitespace and a pipe. For example, "ui-12 | Save"
/// becomes "local:ui-12 | Save", while an id without a following pipe is left alone.
/// </summary>
static string PrefixLocalSurfaceIds(string description){ return Regex.Replace(description??"","(?m)^(ui-\\d+|T\\d+|native:[^\\s|]+)(?=\\s+\\|)","local:$1"); }
/// <summary>
/// The secret check runs before any override or routing, so a plan carrying a secret reaches no
/// surface.
/// </summary>
async Task<string> ExecuteSupportSurfaceAsync(AssistantPlan plan,CancellationToken token){ token.ThrowIfCancellationRequested(); if(ContainsSecret(plan.Target)||ContainsSecret(plan.Value)) throw new InvalidOperationException("Screen input containing sensitive information cannot be sent or run. Use the protected fields in Settings."); if(SupportOperationOverride!=null){ return await SupportOperationOverride(plan,token).ConfigureAwait(true); }
// ui_list combines a remote listing, skipped for local targets, with the local capture filtered by
// the plan target.
if(plan.Action=="ui_list"){ string remote=remoteSurface==null||IsLocalSurfaceTarget(plan.Target)?"":await remoteSurface.ExecuteAsync(plan,token).ConfigureAwait(true); return Redact(remote+"\n"+await CaptureLocalSupportSurfaceAsync(token,plan.Target).ConfigureAwait(true)); }
// Targets without the "local:" prefix go to the remote surface when one exists. Without one, they
// fall through to the local controllers.
if(!IsLocalSurfaceTarget(plan.Target) && remoteSurface!=null) return await remoteSurface.ExecuteAsync(plan,token).ConfigureAwait(true);
// Table actions go to the table controller and native actions to the native UI. Every other action
// goes to the managed voice UI.
string localTarget=StripLocalSurfacePrefix(plan.Target); if(SupportCommandCatalog.TableActions.Contains(plan.Action)) return await voiceTables.ExecuteAsync(plan.Action,localTarget,plan.Value,token).ConfigureAwait(true); if(SupportCommandCatalog.NativeActions.Contains(plan.Action)) return await nativeUi.ExecuteAsync(plan.Action,localTarget,plan.Value,token).ConfigureAwait(true); return await voiceUi.ExecuteAsync(plan.Action,localTarget,plan.Value,token).ConfigureAwait(true); }
void ExecuteSupportControl(AssistantPlan plan){ if(ContainsSecret(plan.Value)) throw new InvalidOperationException("Enter sensitive information only in the protected fields in Settings."); switch(plan.Target){
case "read_aloud":readAloud.IsChecked=plan.Value=="on";break;
case "settings":settingsExpander.IsExpanded=plan.Value=="on";break;
// While a request is busy, activeModel is also updated, so ExecutionModel returns the new model
// for the running work.
case "model":model.Text=plan.Value; if(busy) activeModel=plan.Value;break;
case "folder1":if(!Directory.Exists(plan.Value)) throw new DirectoryNotFoundException("The folder to register was not found."); folder.Text=plan.Value; if(busy) activeFolder=plan.Value;break;
// "classification" and "results" recalculate and show the summary popup instead of changing tabs.
// "chat" selects the chat tab, and any other value selects the guidance tab.
case "tab":if(plan.Value=="classification"||plan.Value=="results"){Recalculate();AddLog(ShowSummaryPopup(plan.Value=="classification"));break;}tabs.SelectedItem=plan.Value=="chat"?chatTab:guidanceTab;break;
// "close" is posted at ApplicationIdle so the close runs after SavePreferences and UpdateControls
// below. An unknown action value does nothing but still saves.
case "action":if(plan.Value=="stop_speaking")StopSpeaking(); else if(plan.Value=="replay"){ if(!String.IsNullOrWhiteSpace(lastSpeech)) SpeakAnswer(lastSpeech);} else if(plan.Value=="new_conversation"){ StopSpeaking(); ClearInstructionQueue(); ClearPendingClarification(false); history.Clear(); chat.Clear(); ClearComposerAttachments(); instruction.Clear(); lastOperation="none"; AddWelcome(); } else if(plan.Value=="close") Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle,new Action(Close));break;
default:throw new InvalidOperationException("Specify the AI Support control to operate.");
}
// Reached only for a known target, because the default case throws first.
SavePreferences();UpdateControls(); }
internal static bool IsLocalCancelRequest(string requested){
// Collapses whitespace and strips trailing ASCII and full-width end punctuation. For example,
// "Please  cancel the task!" becomes "Please cancel the task".
var trimmed=(requested??"").Trim(); var compact=Regex.Replace(trimmed,@"\s+"," ").TrimEnd('.','!','?','。','！','？').Trim();
if(compact.Length==0) return false;
// The whole text must be a bare cancel request, anchored at both ends. "cancel the task" matches,
// but "cancel the task and rerun" does not.
if(Regex.IsMatch(compact,@"\A(?:please(?:,\s*|\s+)|(?:could|would|can) you (?:please )?)?(?:cancel(?: (?:the current |current |the |my |this )?(?:operation|request|task|process|job|analysis))?|(?:stop|abort) (?:processing|(?:the current |current |the |my |this )?(?:operation|request|task|process|job|analysis)))(?:,? please)?\z", RegexOptions.IgnoreCase)) return true;
// Japanese text is matched after every whitespace character is removed. For example, "今の 処理を 中断して"
// becomes "今の処理を中断して" and matches the first pattern.
string jp=Regex.Replace(compact,@"\s",""); return Regex.IsMatch(jp,@"\A(?:(?:今の|現在の|この)?(?:処理|操作)を)?(?:中断|中止|キャンセル)(?:して|してください|する|します)?\z")||Regex.IsMatch(jp,@"\A(?:今の|現在の|この)?(?:処理|操作)を(?:停止(?:して|してください)|止めて(?:ください)?)\z"); }
void ResetManualSharing(){ currentPlanManual=null; sharedManualFingerprint=null; lastManualLoadError=null; manualStatus.Visibility=manualReference==null?Visibility.Collapsed:Visibility.Visible; manualStatus.Text="Manual: automatically loaded and shared with ChatGPT during the connection check or first instruction."; }
/// <summary>
/// Clears currentPlanManual on every call, so a failed or absent load leaves no manual attached to
/// the plan.
/// </summary>
async Task<SupportManualSnapshot> LoadManualForRequestAsync(CancellationToken token){ currentPlanManual=null; if(manualReference==null) return null;
// Cancellation is rethrown, and every other failure returns null so the request continues without
// the manual. Exception text is shown only for IO, InvalidOperation and Argument errors. The log
// entry is written only when the problem text differs from the last one.
try{ var snapshot=await Task.Run(()=>manualReference.Load(token),token).ConfigureAwait(true); token.ThrowIfCancellationRequested(); lastManualLoadError=null; if(sharedManualFingerprint!=snapshot.Fingerprint){ sharedManualFingerprint=null; manualStatus.Text="Manual: loaded; awaiting API submission ("+Redact(snapshot.DisplayName)+")"; } return snapshot; }catch(OperationCanceledException){ throw; }catch(Exception ex){ sharedManualFingerprint=null; var problem="Could not load the manual. Check HTML manual in Settings."; if(ex is IOException||ex is InvalidOperationException||ex is ArgumentException) problem+=" "+Redact(ex.Message); manualStatus.Text=problem; if(lastManualLoadError!=problem) AddLog(problem+" Continuing connection and instruction processing without sharing the manual text."); lastManualLoadError=problem; return null; }
}
string ManualTextForApi(SupportManualSnapshot snapshot){ if(snapshot==null) return null; return Redact(snapshot.Text); }
/// <summary>
/// The log line is written only when the fingerprint differs from the last shared one. Later
/// requests with the same manual update only the status text.
/// </summary>
void MarkManualShared(SupportManualSnapshot snapshot){ if(snapshot==null||hostClosing) return; bool first=sharedManualFingerprint!=snapshot.Fingerprint; sharedManualFingerprint=snapshot.Fingerprint; currentPlanManual=snapshot; string summary=Redact(snapshot.DisplayName)+"; "+snapshot.CharacterCount.ToString()+" characters"; manualStatus.Text="Manual: shared with ChatGPT ("+summary+"). The manual will also be referenced for subsequent instructions."; if(first) AddLog("Manual shared with the ChatGPT API ("+summary+"). It is used for guidance and interpreting instructions."); }
/// <summary>
/// Returns an empty string when speech can start. Otherwise it returns the first failing check, in
/// order: no factory, empty key, key shape (sk- prefix, at least 20 characters, no whitespace),
/// secret in the voice style.
/// </summary>
string ApiSpeechSetupProblem(){ if(apiSpeechFactory==null) return "API speech is unavailable in this window. Reopen AI Support."; string value=key.Password.Trim(); if(value.Length==0) return "The API speech key is missing or locked. Enter a key in Settings or unlock the saved key."; if(!(value.StartsWith("sk-",StringComparison.Ordinal)&&value.Length>=20&&!value.Any(char.IsWhiteSpace))) return "Check the API speech key. Enter a Secret key beginning with sk- in Settings."; if(ContainsSecret(speechPersonality.Text)) return "Speech is disabled because the voice style contains sensitive information. Enter secrets only in the dedicated field."; return ""; }
void TestSpeech(){ if(hostClosing||speechDisposed||busy) return; StopSpeaking(); lastSpeech="This is a voice test. I will explain clearly and slowly in a calm voice."; StartSelectedSpeech(lastSpeech); }
/// <summary>
/// Incrementing speechFeedbackVersion makes notices queued by earlier speech stale. Any exception
/// from the speech engine is reported as a generic setup error.
/// </summary>
void StartSelectedSpeech(string text){ Interlocked.Increment(ref speechFeedbackVersion); try{ if(UsesApiSpeech && !ApiSpeechConfigured){ OnSpeechError(ApiSpeechSetupProblem()); return; } var active=GetSelectedSpeech(); if(active==null||!active.Available){ OnSpeechError(active==null?"Speech is unavailable. Check the speech settings.":active.UnavailableReason); return; } speechFeedback=UsesApiSpeech?"Generating API speech. Please wait for the audio.":"Windows speech playback requested."; UpdateControls(); active.Speak(text); UpdateControls(); }catch{ OnSpeechError("Could not start speech. Check your speech settings and API key."); } }
bool IsSpeechActive(){ var activity=(UsesApiSpeech?apiSpeech:speech) as IAssistantSpeechActivity; return activity!=null && activity.IsSpeaking; }
/// <summary>
/// The version is read before the notice is marshalled to the UI thread. The notice is dropped if
/// speech was restarted in between, or if it comes from an API speech instance other than the
/// current one.
/// </summary>
void OnApiSpeechNotice(IAssistantSpeech source,string message,bool error){ if(!Dispatcher.CheckAccess()){ long noticeVersion=Interlocked.Read(ref speechFeedbackVersion); if(!Dispatcher.HasShutdownStarted) Dispatcher.BeginInvoke(new Action(()=>{ if(noticeVersion==Interlocked.Read(ref speechFeedbackVersion)) OnApiSpeechNotice(source,message,error); })); return; } if(hostClosing||speechDisposed||!UsesApiSpeech||!Object.ReferenceEquals(apiSpeech,source)) return; if(error){ OnSpeechError(message); return; } speechFeedback=Redact(message); AddLog(speechFeedback); UpdateControls(); }
bool ApiSpeechWaiting{ get{return UsesApiSpeech&&apiSpeech is ApiAssistantSpeech&&((ApiAssistantSpeech)apiSpeech).IsGenerating;} }
bool SupportInputLocked => false;
/// <summary>
/// Decides whether Esc is handled and whether the Cancel button is enabled.
/// </summary>
bool HasCancellableActivity => busy || IsSpeechActive() || manualSearchBusy || QueuedInstructionCount>0 || HasPendingClarification;
void InitializeOperationStatus(Panel header){ var grid=new DockPanel(); cancel.Content="Cancel (Esc)"; cancel.Padding=new Thickness(12,6,12,6); cancel.MinWidth=112; cancel.ToolTip="Stop current processing, speech and queued instructions. Completed operations are retained."; DockPanel.SetDock(cancel,Dock.Right); grid.Children.Add(cancel);
DockPanel.SetDock(operationElapsed,Dock.Right); grid.Children.Add(operationElapsed);
var stack=new StackPanel(); stack.Children.Add(operationStatus); stack.Children.Add(operationDetail); grid.Children.Add(stack); operationBanner.Child=grid; header.Children.Add(operationBanner);
operationTimer.Tick+=delegate{ UpdateControls(); };
PreviewKeyDown+=OnOperationPreviewKeyDown; }
/// <summary>
/// Esc with nothing to cancel is left unhandled, so other handlers still receive it.
/// </summary>
void OnOperationPreviewKeyDown(object sender,KeyEventArgs e){ if(e.Key!=Key.Escape || !HasCancellableActivity) return; e.Handled=true; CancelCurrent(); }
void SetOperationStage(string stage){ operationStage=stage; UpdateOperationStatus(); }
/// <summary>
/// On the change from idle to active, the clock restarts and the cancel flag clears. On the change
/// back to idle, the clock stops but keeps its value, so the last elapsed time stays visible.
/// </summary>
void UpdateOperationStatus(){ if(hostClosing){ operationTimer.Stop(); operationClock.Stop(); return; } bool active=busy||IsSpeechActive()||manualSearchBusy; if(active && !operationWasActive){ operationClock.Restart(); operationCancelRequested=false; } else if(!active && operationWasActive){ operationClock.Stop(); } operationWasActive=active; if(active) operationTimer.Start(); else operationTimer.Stop();
// Elapsed time is shown as whole minutes and seconds: 125 seconds gives "Elapsed 02:05". The
// detail line takes the first match in order: cancel pending, busy stage, API speech wait,
// playback, search, idle.
var elapsed=operationClock.Elapsed; operationElapsed.Text="Elapsed "+((int)elapsed.TotalMinutes).ToString("00")+":"+elapsed.Seconds.ToString("00"); operationStatus.Text=active?(operationCancelRequested?"Stopping; accepting input":"Processing; accepting input"):"READY — accepting input"; operationBanner.Background=new SolidColorBrush(Color.FromRgb(235,243,248)); operationStatus.Foreground=Brushes.DarkSlateGray; if(operationCancelRequested && active) operationDetail.Text="Stopping. New instructions are accepted and will run in order."; else if(busy) operationDetail.Text=operationStage; else if(ApiSpeechWaiting) operationDetail.Text="Waiting for API: speech generation (a new instruction stops playback)"; else if(IsSpeechActive()) operationDetail.Text="Playing speech. Select Cancel to stop."; else if(manualSearchBusy) operationDetail.Text="Searching instructions. Select Cancel to stop showing results."; else operationDetail.Text=operationCancelRequested?"Cancelled. You can enter another instruction.":"Ready for instructions. While waiting, the reason and elapsed time appear here.";
if(QueuedInstructionCount>0) operationDetail.Text+=" / queued instructions: "+QueuedInstructionCount.ToString(); cancel.IsEnabled=HasCancellableActivity; }
/// <summary>
/// Counts queued instructions plus queued clarification replies.
/// </summary>
int QueuedInstructionCount=>pendingInstructions.Count+pendingClarificationReplies.Count;
bool HasPendingClarification=>pendingClarificationContext.Count>0;
/// <summary>
/// activeApiKey and activeModel, when set, take precedence over the fields, so edits to the fields
/// do not affect a running request unless the active values are also changed.
/// </summary>
string ExecutionApiKey=>activeApiKey??key.Password;
string ExecutionModel=>activeModel??model.Text;
}
}
