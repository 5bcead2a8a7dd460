/*
 * Cleans text for speech and declares the contracts for speech: voices, an audio player for raw
 * wave bytes, a synthesis backend and the speech service itself. The backend reports errors as
 * exceptions, while the service reports them as strings and also says whether it is available and
 * why not.
 */
using System;
using System.Collections.Generic;
using System.Media;
using System.Net.Http;
using System.Speech.Synthesis;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Threading;

namespace ComponentAnalysisEditor
{
    internal static class AssistantSpeech
    {
        // Text as it should be spoken: no markup symbols, control characters or runs of white space.
        internal static string PrepareText(string text)
        {
            // Null becomes empty, and fences, markup runs, brackets and control characters each
            // become a space. For example, "**Hi** `x`" becomes " Hi   x ", and the next step
            // turns that into "Hi x".
            string plain = Regex.Replace(text ?? "", @"```|[`*_#>|~]+|\[|\]|\p{Cc}", " ");
            return Regex.Replace(plain, @"\s+", " ").Trim();
        }
    }

    internal sealed class AssistantSpeechVoice
    {
        internal string Name { get; set; }
        internal string Culture { get; set; }
    }

    internal interface IAssistantSpeechActivity
    {
        bool IsSpeaking { get; }
    }

    internal interface IAssistantAudioPlayer : IDisposable
    {
        void Play(byte[] wave);
        void Stop();
    }

    internal interface IAssistantSpeechBackend : IDisposable
    {
        IEnumerable<AssistantSpeechVoice> GetVoices();
        void SelectVoice(string name);
        void SetOutputToDefaultAudioDevice();
        void SpeakAsync(string text);
        void CancelAll();
        bool IsSpeaking { get; }
        event Action<Exception> Error;
    }

    internal interface IAssistantSpeech : IDisposable
    {
        bool Available { get; }
        string UnavailableReason { get; }
        event Action<string> Error;
        void Speak(string text);
        void Stop();
    }

}
