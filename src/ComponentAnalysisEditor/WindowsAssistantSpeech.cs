/*
 * Speaks assistant text through a replaceable backend, by default System.Speech's
 * SpeechSynthesizer. On any failure during setup, including having no installed voice, the
 * constructor records the reason and drops the backend instead of throwing, which leaves the
 * object unavailable. Speak cancels whatever is playing or queued, picks a voice by script, then
 * starts asynchronous speech. Backend errors are forwarded as text through Error.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Speech.Synthesis;
using System.Text.RegularExpressions;

namespace ComponentAnalysisEditor
{
    // Read-aloud through Windows speech (System.Speech), local to this PC.
    internal sealed class WindowsAssistantSpeech : IAssistantSpeech, IAssistantSpeechActivity
    {
        private readonly IAssistantSpeechBackend backend;
        private readonly List<AssistantSpeechVoice> voices = new List<AssistantSpeechVoice>();
        private bool disposed;

        internal WindowsAssistantSpeech(Func<IAssistantSpeechBackend> createBackend = null)
        {
            try
            {
                // Another backend can be supplied through the factory; without one, the
                // System.Speech backend is used.
                backend = (createBackend ?? (() => new SystemSpeechBackend()))();
                backend.SetOutputToDefaultAudioDevice();
                voices.AddRange(backend.GetVoices());
                if (voices.Count == 0) throw new InvalidOperationException("No Windows voice is installed.");
                // Subscribed last, so a backend whose setup failed never gets a handler.
                backend.Error += error => Error?.Invoke("Windows speech failed: " + error.Message);
            }
            catch (Exception error)
            {
                UnavailableReason = error.Message;
                // Errors while disposing are swallowed, so UnavailableReason keeps the original
                // cause.
                if (backend != null) try { backend.Dispose(); } catch { }
                backend = null;
            }
        }

        /// <summary>
        /// Both a failed constructor and Dispose make Speak, Stop and IsSpeaking do nothing.
        /// </summary>
        public bool Available { get { return backend != null && !disposed; } }
        public string UnavailableReason { get; private set; } = "";
        public bool IsSpeaking { get { return Available && backend.IsSpeaking; } }
        public event Action<string> Error;

        public void Speak(string text)
        {
            string prepared = AssistantSpeech.PrepareText(text);
            // Empty prepared text returns before cancelling, so any speech already playing
            // continues.
            if (!Available || prepared.Length == 0) return;
            // Cancelling first makes a new Speak replace the current speech instead of queuing
            // behind it.
            backend.CancelAll();
            // A Japanese voice for text with kana or kanji, otherwise an English one; the default voice when none fits.
            string language = Regex.IsMatch(prepared, @"[\u3040-\u30ff\u4e00-\u9fff]") ? "ja" : "en";
            var voice = voices.FirstOrDefault(item => (item.Culture ?? "").StartsWith(language, StringComparison.OrdinalIgnoreCase));
            // Only the first matching voice is used. When none matches, SelectVoice is not called,
            // so the voice selected last stays in use.
            if (voice != null) backend.SelectVoice(voice.Name);
            backend.SpeakAsync(prepared);
        }

        public void Stop() { if (Available) backend.CancelAll(); }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            // Clearing Error keeps backend errors raised after disposal from reaching subscribers.
            Error = null;
            // Pending speech is cancelled before the synthesizer is released, and errors in either
            // step are ignored.
            if (backend != null) try { backend.CancelAll(); backend.Dispose(); } catch { }
        }
    }

    internal sealed class SystemSpeechBackend : IAssistantSpeechBackend
    {
        private readonly SpeechSynthesizer synthesizer = new SpeechSynthesizer();

        internal SystemSpeechBackend()
        {
            // Only completions that carry an error are reported.
            synthesizer.SpeakCompleted += (sender, args) => { if (args.Error != null) Error?.Invoke(args.Error); };
        }

        public event Action<Exception> Error;
        public bool IsSpeaking { get { return synthesizer.State == SynthesizerState.Speaking; } }

        public IEnumerable<AssistantSpeechVoice> GetVoices()
        {
            // Disabled voices are left out, and a voice without a culture gets an empty culture
            // string.
            return synthesizer.GetInstalledVoices().Where(voice => voice.Enabled)
                .Select(voice => new AssistantSpeechVoice { Name = voice.VoiceInfo.Name, Culture = voice.VoiceInfo.Culture == null ? "" : voice.VoiceInfo.Culture.Name }).ToList();
        }

        public void SelectVoice(string name) { synthesizer.SelectVoice(name); }
        public void SetOutputToDefaultAudioDevice() { synthesizer.SetOutputToDefaultAudioDevice(); }
        public void SpeakAsync(string text) { synthesizer.SpeakAsync(text); }
        public void CancelAll() { synthesizer.SpeakAsyncCancelAll(); }
        public void Dispose() { synthesizer.Dispose(); }
    }
}
