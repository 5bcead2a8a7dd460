using System;
using System.Collections.Generic;
using System.Media;
using System.Net.Http;
using System.Speech.Synthesis;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Threading;

namespace ComponentAnalysisEditor
{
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
