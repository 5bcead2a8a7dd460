/*
 * Turns text into speech by posting it to the OpenAI speech endpoint, buffering the WAV it
 * returns, checking and patching that WAV's header, and passing it to an audio player. Speak
 * starts the work on a background task. Speak, Stop and Dispose each raise a shared version
 * counter under one lock and cancel the request in flight, so a finished request plays audio or
 * reports messages only while its version is still current. IsSpeaking combines a request in
 * flight with an estimated playback end time, kept in Stopwatch ticks.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Media;
using System.Web.Script.Serialization;
namespace ComponentAnalysisEditor {
    internal sealed class ApiAssistantSpeech : IAssistantSpeech, IDisposable, IAssistantSpeechActivity {
        internal const string DefaultPersonality="Explain clearly and slowly in a calm voice.";
        /// <summary>
        /// 20 MiB, or 20,971,520 bytes. It limits the declared Content-Length, the bytes actually
        /// read, and the buffers TryInspectWave accepts.
        /// </summary>
        internal const int MaximumAudioBytes=20*1024*1024;
        readonly HttpClient http; readonly IAssistantAudioPlayer player;
        string apiKey; readonly string personality;
        /// <summary>
        /// version is raised by Speak, Stop and Dispose; any request holding an older number is
        /// stale, and its audio and messages are dropped.
        /// </summary>
        CancellationTokenSource active = null; bool disposed = false; long version = 0;
        /// <summary>
        /// Playback end estimate in Stopwatch ticks; 0 means no playback is expected.
        /// </summary>
        readonly Func<long> timestamp; long playbackUntil = 0;
        /// <summary>
        /// gate guards all mutable state. pending starts as a completed task, so Pending never
        /// returns null.
        /// </summary>
        readonly object gate = new object(); Task pending = Task.FromResult(0);
        internal ApiAssistantSpeech(string key, string personality, HttpMessageHandler handler = null, IAssistantAudioPlayer player = null, Func<long> timestamp=null) {
            // The trimmed key must start with "sk-", or the constructor throws before any
            // HttpClient is created.
            if (String.IsNullOrWhiteSpace(key) || !key.Trim().StartsWith("sk-", StringComparison.Ordinal)) throw new InvalidOperationException("Enter or unlock your OpenAI API key to use API speech.");
            apiKey = key.Trim(); this.personality = NormalizePersonality(personality); this.player = player ?? new WindowsAssistantAudioPlayer(); this.timestamp = timestamp ?? (() => Stopwatch.GetTimestamp()); http = handler == null ? new HttpClient() : new HttpClient(handler); http.Timeout = TimeSpan.FromSeconds(90);
        }
        public bool Available { get { lock(gate) return !disposed; } }
        internal bool IsGenerating { get { lock(gate) return !disposed&&active!=null; } }
        /// <summary>
        /// Stays true after the request ends, until the estimated end of playback passes.
        /// </summary>
        public bool IsSpeaking { get { lock(gate) return !disposed&&(active!=null||timestamp()<playbackUntil); } }
        public string UnavailableReason { get { return disposed?"API speech has been closed.":""; } }
        public event Action<string> Error;
        internal event Action<string> StatusChanged;
        internal Task Pending { get { lock(gate) return pending; } }
        /// <summary>
        /// Cuts the text to 1000 characters, or to 999 when index 999 is a high surrogate, so a
        /// surrogate pair is never split. For example, 1200 characters with a pair at indexes 999
        /// and 1000 give 999 characters.
        /// </summary>
        internal static string NormalizePersonality(string value) { var normalized=AssistantSpeech.PrepareText(value); if(String.IsNullOrWhiteSpace(normalized))return DefaultPersonality; return normalized.Length<=1000?normalized:normalized.Substring(0,Char.IsHighSurrogate(normalized[999])?999:1000); }
        public void Speak(string text) {
            var prepared = AssistantSpeech.PrepareText(text);
            if (prepared.Length == 0) return;
            string requestKey; CancellationTokenSource prior, operation; long requestVersion;
            // The key's text is masked out of the spoken input. Inside the lock the new source
            // replaces active, the version is raised, the playback estimate is reset and the
            // player is stopped, all before the task starts, so the new task always begins with
            // the current version.
            lock (gate) { if (disposed)return; requestKey=apiKey; prepared=prepared.Replace(requestKey,"API key"); prior=active; active=new CancellationTokenSource(); operation=active; requestVersion=++version; playbackUntil=0; TryStop(); pending=Task.Run(() => SynthesizeAndPlayAsync(prepared, requestKey, operation, requestVersion)); }
            // The earlier request is cancelled outside the lock, because cancellation can run
            // callbacks synchronously.
            Cancel(prior);
        }
        /// <summary>
        /// Each failure ends in one user-facing message through ReportError. A cancellation counts
        /// as a timeout only if operation itself was not cancelled. Whether it succeeds or fails,
        /// the method clears active only if active still points to this request, then disposes
        /// operation.
        /// </summary>
        async Task SynthesizeAndPlayAsync(string text, string requestKey, CancellationTokenSource operation, long requestVersion) {
            CancellationTokenSource requestTimeout = null;
            try {
                var token=operation.Token; token.ThrowIfCancellationRequested(); ReportStatus("Generating API speech…", requestVersion);
                // The linked source fires after 90 seconds or when operation is cancelled, and the
                // catch tells these two cases apart.
                requestTimeout=CancellationTokenSource.CreateLinkedTokenSource(operation.Token); requestTimeout.CancelAfter(TimeSpan.FromSeconds(90));
                var request=new{model="gpt-4o-mini-tts",voice="marin",input=text,instructions=personality.Replace(requestKey,"API key"),response_format="wav"};
                using (var message=new HttpRequestMessage(HttpMethod.Post,"https://api.openai.com/v1/audio/speech")) {
                    message.Headers.Authorization=new AuthenticationHeaderValue("Bearer",requestKey);
                    message.Content=new StringContent(new JavaScriptSerializer().Serialize(request),Encoding.UTF8,"application/json");
                    // ResponseHeadersRead returns once the headers arrive, so the Content-Length
                    // check runs before the body is read.
                    using (var response=await http.SendAsync(message,HttpCompletionOption.ResponseHeadersRead,requestTimeout.Token).ConfigureAwait(false)) {
                        if (!response.IsSuccessStatusCode) throw new SpeechRequestException(FailureFor(response.StatusCode));
                        if(response.Content==null)throw new SpeechRequestException("No audio data was received from the API.");
                        var rawLength=response.Content.Headers.ContentLength;
                        if(rawLength.HasValue&&rawLength.Value>MaximumAudioBytes)throw new SpeechRequestException("Speech stopped because the API audio data was too large.");
                        using (var response_stream=await response.Content.ReadAsStreamAsync().ConfigureAwait(false)) using (var memory=new MemoryStream()) {
                            var buffer=new byte[81920]; int count;
                            while ((count=await response_stream.ReadAsync(buffer,0,buffer.Length,requestTimeout.Token).ConfigureAwait(false))>0) {
                                // The check comes before the write, so memory never grows past
                                // MaximumAudioBytes even when the header did not state a length.
                                if(memory.Length+count>MaximumAudioBytes)throw new SpeechRequestException("Speech stopped because the API audio data was too large.");
                                memory.Write(buffer,0,count);
                            }
                            byte[] wave; double seconds;
                            if (!TryPrepareWaveForPlayback(memory.ToArray(), out wave, out seconds)) throw new SpeechRequestException("The API did not return playable PCM WAV audio.");
                            // This check runs again under the lock, so audio is dropped if a newer
                            // Speak, Stop or Dispose came after the request began. The estimate is
                            // the duration plus 0.25 s, rounded up to whole ticks. For example,
                            // 2.0 s at 10,000,000 ticks per second adds 22,500,000 ticks.
                            lock(gate){ if(disposed||operation.IsCancellationRequested||requestVersion!=version) return; player.Play(wave);playbackUntil=timestamp()+(long)Math.Ceiling((seconds+0.25)*Stopwatch.Frequency); }
                            ReportStatus("API audio received; playback requested on the Windows output device.", requestVersion);
                        }
                    }
                }
            }
            catch (OperationCanceledException) { if (!operation.IsCancellationRequested)ReportError("API speech timed out. Check your connection and try again.", requestVersion); }
            catch (SpeechRequestException error) { ReportError(error.Message, requestVersion); }
            catch { ReportError("API speech communication or playback failed. Check your connection and output device, then try again.", requestVersion); }
            finally { if (requestTimeout!=null) requestTimeout.Dispose(); lock (gate) { if (ReferenceEquals(active, operation)) active=null; } operation.Dispose(); }
        }
        internal static bool IsWave(byte[] audio){double duration;return TryGetWaveDuration(audio,out duration);}
        internal static bool TryGetWaveDuration(byte[] audio,out double seconds){int dataLengthOffset,dataBytes;return TryInspectWave(audio,out seconds,out dataLengthOffset,out dataBytes);}
        /// <summary>
        /// Works on a copy. It rewrites the RIFF size as length minus 8 and the data chunk size as
        /// the measured byte count. This fixes streamed headers that use 0xFFFFFFFF as the data
        /// size. For example, a 1,000,044-byte buffer gets a RIFF size of 1,000,036.
        /// </summary>
        internal static bool TryPrepareWaveForPlayback(byte[] received,out byte[] wave,out double seconds){wave=null;int dataLengthOffset,dataBytes;if(!TryInspectWave(received,out seconds,out dataLengthOffset,out dataBytes))return false;wave=(byte[])received.Clone();Array.Copy(BitConverter.GetBytes((uint)(wave.Length-8)),0,wave,4,4);Array.Copy(BitConverter.GetBytes((uint)dataBytes),0,wave,dataLengthOffset,4);return true;}
        /// <summary>
        /// Walks the chunks that start at offset 12 and records the fmt values, plus the offset and
        /// length of the data chunk's size field.
        /// </summary>
        static bool TryInspectWave(byte[] audio,out double seconds,out int dataLengthOffset,out int dataBytes){
            seconds=0;dataLengthOffset=-1;dataBytes=0;if(audio==null||audio.Length<44||audio.Length>MaximumAudioBytes||Encoding.ASCII.GetString(audio,0,4)!="RIFF"||Encoding.ASCII.GetString(audio,8,4)!="WAVE")return false;
            uint rate=0;ushort align=0;int offset=12;
            while(offset<=audio.Length-8){
                var id=Encoding.ASCII.GetString(audio,offset,4);uint size=BitConverter.ToUInt32(audio,offset+4);int payload=offset+8;
                // A data size of uint.MaxValue is read as "runs to the end of the buffer".
                long payloadSize=id=="data"&&size==uint.MaxValue?audio.Length-payload:size;
                if(payloadSize>audio.Length-payload)return false;
                if(id=="fmt "){
                    // The fmt chunk must hold at least 16 bytes and may appear only once.
                    if(payloadSize<16||rate!=0)return false;
                    ushort format=BitConverter.ToUInt16(audio,payload),channels=BitConverter.ToUInt16(audio,payload+2);uint sampleRate=BitConverter.ToUInt32(audio,payload+4),byteRate=BitConverter.ToUInt32(audio,payload+8);ushort blockAlign=BitConverter.ToUInt16(audio,payload+12),bits=BitConverter.ToUInt16(audio,payload+14);
                    // Only integer PCM passes. For example, 24 kHz mono 16-bit audio needs a
                    // blockAlign of 2 and a byteRate of 48,000.
                    if(format!=1||channels<1||channels>8||sampleRate<8000||sampleRate>384000||(bits!=8&&bits!=16&&bits!=24&&bits!=32)||blockAlign!=channels*(bits/8)||byteRate!=sampleRate*blockAlign)return false;
                    rate=byteRate;align=blockAlign;
                } else if(id=="data"){
                    // A second data chunk makes the whole file invalid.
                    if(dataLengthOffset>=0)return false;dataLengthOffset=offset+4;dataBytes=(int)payloadSize;
                }
                // Chunks are padded to an even length. The walk stops when the next chunk would
                // start past the end.
                long next=payload+payloadSize+(payloadSize&1);if(next>audio.Length)break;offset=(int)next;
            }
            // Requires fmt values and non-empty data made of whole frames.
            if(rate==0||align==0||dataLengthOffset<0||dataBytes==0||dataBytes%align!=0)return false;
            // For example, 96,000 data bytes at a byteRate of 48,000 give 2.0 seconds.
            seconds=dataBytes/(double)rate;return true;
        }
        static string FailureFor(System.Net.HttpStatusCode status) { if(status==System.Net.HttpStatusCode.Unauthorized||status==System.Net.HttpStatusCode.Forbidden)return "API speech authentication failed. Check your API key and model access."; if(status==(System.Net.HttpStatusCode)429)return "Check API speech usage limits or balance, then retry later. (HTTP 429)"; return "Could not generate API speech. (HTTP "+(int)status+")"; }
        /// <summary>
        /// Stale reports are dropped. Handlers run outside the lock, and each one runs separately,
        /// so one that throws does not stop the rest.
        /// </summary>
        void ReportError(string message, long requestVersion) { Action<string> handler; lock(gate){ if(disposed||requestVersion!=version)return;playbackUntil=0; handler=Error; } if(handler!=null) foreach (Action<string> item in handler.GetInvocationList()) { try { item(message); } catch { } } }
        void ReportStatus(string message, long requestVersion) { Action<string> handler; lock(gate){ if(disposed||requestVersion!=version)return;handler=StatusChanged; } if(handler!=null) foreach (Action<string> item in handler.GetInvocationList()) { try { item(message); } catch { } } }
        void TryStop() { try { player.Stop(); } catch { } }
        /// <summary>
        /// Raising the version turns any result still in flight stale, even if it finishes before
        /// the cancellation is seen.
        /// </summary>
        public void Stop() { CancellationTokenSource operation; lock(gate){ if(disposed)return;version++;playbackUntil=0;operation=active;active=null;TryStop(); } Cancel(operation); }
        /// <summary>
        /// ObjectDisposedException is ignored because the task's finally block may already have
        /// disposed the source.
        /// </summary>
        static void Cancel(CancellationTokenSource operation) { if (operation == null) return; try { operation.Cancel(); } catch (ObjectDisposedException) { } }
        /// <summary>
        /// Runs once. It clears the key and both events, stops and disposes the player, then
        /// cancels the request and disposes the HttpClient outside the lock.
        /// </summary>
        public void Dispose() { CancellationTokenSource operation; lock(gate){ if(disposed)return;disposed=true;version++;apiKey="";playbackUntil=0;operation=active;active=null;Error=null;StatusChanged=null;TryStop();try{player.Dispose();}catch{} } Cancel(operation); http.Dispose(); }
        /// <summary>
        /// Its message is shown to the user as it stands, so it carries only fixed text.
        /// </summary>
        sealed class SpeechRequestException : Exception { internal SpeechRequestException(string safeMessage):base(safeMessage){} }
    }
    /// <summary>
    /// Keeps the current player and its source stream until the next Play, Stop or Dispose releases
    /// them.
    /// </summary>
    internal sealed class WindowsAssistantAudioPlayer : IAssistantAudioPlayer, IDisposable {
        SoundPlayer player; MemoryStream stream;
        /// <summary>
        /// Releases any earlier sound first. Load reads the whole WAV synchronously, then Play
        /// starts playback without waiting for it to finish.
        /// </summary>
        public void Play(byte[] wave) { Stop(); stream=new MemoryStream(wave,false); player=new SoundPlayer(stream); player.Load(); player.Play(); }
        public void Stop() { if (player != null) try { player.Stop(); } finally { player.Dispose(); player=null; } if (stream!=null) { stream.Dispose(); stream=null; } }
        public void Dispose() { Stop(); }
    }
}
