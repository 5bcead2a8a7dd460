/*
 * Exercises the assistant client layer against in-memory HTTP handlers, so no request leaves the
 * process. Planning and classification calls go through a fake that answers in the Responses API
 * shape and records each request body. Speech goes through a fake that returns fixed bytes to a
 * recording player. Other tests cover loading attachments and their size limit, the
 * password-protected key file, speech text cleanup and reading the HTML manual. Each test instance
 * gets its own temporary folder, created in the constructor and deleted in Dispose, and the cache,
 * attachment, vault and manual tests write into it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using ComponentAnalysisEditor;
using Xunit;

namespace MCAT.Tests
{
    public class AssistantTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID per instance keeps the folder unique; xUnit makes a new instance for each
        /// test, so no test sees another's files.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "mcat-assistant-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// A fake key shaped like an API key; the tests check that it reaches the Authorization
        /// header and stays out of error messages and the vault file.
        /// </summary>
        private const string Key = "sk-test-0123456789abcdefghij";

        public AssistantTests() { Directory.CreateDirectory(folder); }
        /// <summary>
        /// An IOException while deleting is swallowed, so a lingering file handle cannot fail the
        /// run; other exception types still propagate.
        /// </summary>
        public void Dispose() { try { Directory.Delete(folder, true); } catch (IOException) { } }

        // Answers like the Responses API: the model's JSON text inside output[].content[], usage beside it.
        private sealed class ResponsesApi : HttpMessageHandler
        {
            /// <summary>
            /// Builds the reply text from the parsed request body, so a test can vary the answer by
            /// what was sent.
            /// </summary>
            private readonly Func<Dictionary<string, object>, string> reply;
            /// <summary>
            /// Any status other than OK makes SendAsync return the reply text unwrapped, which is
            /// how the error test sends a raw error body.
            /// </summary>
            private readonly HttpStatusCode status;
            /// <summary>
            /// Every request body is kept in arrival order, so tests can inspect the model,
            /// instructions and input that were sent, and count the calls.
            /// </summary>
            internal readonly List<Dictionary<string, object>> Requests = new List<Dictionary<string, object>>();
            /// <summary>
            /// Overwritten on each call, so it holds the header of the latest request.
            /// </summary>
            internal string Authorization;
            internal ResponsesApi(Func<Dictionary<string, object>, string> reply, HttpStatusCode status = HttpStatusCode.OK) { this.reply = reply; this.status = status; }

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
            {
                Authorization = request.Headers.Authorization.ToString();
                // The body is parsed as loose JSON into dictionaries and object arrays, which is
                // why tests index it by key and cast input to object[].
                var body = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(await request.Content.ReadAsStringAsync());
                Requests.Add(body);
                // On OK the reply becomes the text of a single output_text item inside one
                // message, with fixed usage of 1200 input tokens, 1000 of them cached, and 80
                // output tokens.
                string text = status != HttpStatusCode.OK ? reply(body) : new JavaScriptSerializer().Serialize(new
                {
                    output = new object[] { new { type = "message", content = new object[] { new { type = "output_text", text = reply(body) } } } },
                    usage = new { input_tokens = 1200, input_tokens_details = new { cached_tokens = 1000 }, output_tokens = 80 }
                });
                return new HttpResponseMessage(status) { Content = new StringContent(text, Encoding.UTF8, "application/json") };
            }
        }

        [Fact]
        public async Task PlanIsParsedFromTheResponsesApiAndUsageIsReported()
        {
            // The model's plan has three steps; the third carries an object value rather than a
            // string, to check how nested values are passed on.
            var api = new ResponsesApi(body => "{\"steps\":[{\"action\":\"load_folder\",\"folder\":\"folder1\",\"message\":\"Loading folder1\"},{\"action\":\"summarize_current\",\"message\":\"Summarizing\"},{\"action\":\"table_set\",\"target\":\"local:T1\",\"value\":{\"range\":\"A1\",\"value\":\"5\"}}]}");
            var usage = new List<AssistantApiUsage>();
            List<AssistantPlan> plans;
            // ResponseLanguage "ja" is what the instructions check below expects to see turned
            // into the word Japanese.
            using (var client = new ChatGptApi(Key, api) { ResponseLanguage = "ja" })
            {
                // Each usage report is appended to the list, so the single-element assertion below
                // shows one report for this one planning call.
                client.UsageReceived += usage.Add;
                // The folder list names the folders a load_folder step may use; the last string
                // passed is expected to appear in the instructions.
                plans = await client.PlanSequenceAsync("Load folder1 and summarize", "gpt-test", new[] { "folder1" },
                    new List<AssistantChatMessage> { new AssistantChatMessage { Role = "assistant", Text = "Hello" } }, "loaded_samples=0", CancellationToken.None, "ui-1 | Button | Open", "Manual text");
            }

            Assert.Equal(new[] { "load_folder", "summarize_current", "table_set" }, plans.Select(p => p.Action));
            // The nested value object comes back as compact JSON text, not as a dictionary.
            Assert.Equal("{\"range\":\"A1\",\"value\":\"5\"}", plans[2].Value);
            Assert.Equal("folder1", plans[0].Folder);
            // A step without a target yields an empty string rather than null.
            Assert.Equal("", plans[1].Target);
            Assert.Equal("Bearer " + Key, api.Authorization);
            Assert.Equal("gpt-test", api.Requests[0]["model"]);
            Assert.Contains("response language is Japanese", (string)api.Requests[0]["instructions"]);
            Assert.Contains("Manual text", (string)api.Requests[0]["instructions"]);
            // One history message was passed in, and the request carries two input items.
            Assert.Equal(2, ((object[])api.Requests[0]["input"]).Length);
            var only = Assert.Single(usage);
            // The three numbers are the fixed usage the fake attaches to every successful reply.
            Assert.Equal(new long?[] { 1200, 1000, 80 }, new[] { only.InputTokens, only.CachedInputTokens, only.OutputTokens });
        }

        [Fact]
        public async Task AnActionOutsideTheCatalogIsRefused()
        {
            // format_disk is not in the action catalog, so the whole plan is rejected with
            // InvalidOperationException.
            using (var client = new ChatGptApi(Key, new ResponsesApi(body => "{\"steps\":[{\"action\":\"format_disk\"}]}")))
                await Assert.ThrowsAsync<InvalidOperationException>(() => client.PlanSequenceAsync("x", "gpt-test", new string[0], null, "", CancellationToken.None));
        }

        [Fact]
        public async Task ThePlanningGuideGivesTheValueFormsMcatsParsersAccept()
        {
            // The plan content does not matter here; the call is made only to capture the
            // instructions text sent with it.
            var api = new ResponsesApi(body => "{\"steps\":[{\"action\":\"help\",\"message\":\"Hello\"}]}");
            using (var client = new ChatGptApi(Key, api))
                await client.PlanSequenceAsync("x", "gpt-test", new string[0], null, "", CancellationToken.None);
            string guide = (string)api.Requests[0]["instructions"];
            // form asserts that a literal appears word for word in the planning guide and then
            // returns it. Each value form the guide advertises is therefore fed straight into the
            // real parser below, and if guide and parser drift apart, one side of this test fails.
            Func<string, string> form = text => { Assert.Contains(text, guide); return text; };
            // Config is reset to empty, so parser defaults apply rather than settings left by
            // earlier tests.
            TestData.WriteConfig("");
            // A noise-free peak of 300 on a zero baseline, integrated from 4.7 to 5.3 min, gives
            // the report and the time series a real area to work on.
            CompoundData pc = TestData.Chromatogram("PC 34:1", 1, TestData.Peak(300, baseline: 0, noise: 0));
            var samples = new List<Sample> { new Sample("S1", new List<CompoundData> { pc }) };
            pc.AddArea(4.7, 5.3, "0", "above_zero");

            RetentionTimeSupportOptions.Parse(form("{\"rt_tolerance_min\":0.3}"), 0.2);
            // The guide uses ClassName as a placeholder; replacing it with PC targets the one
            // compound class present.
            string classTarget = form("class:ClassName").Replace("ClassName", "PC");
            // Sample labels take the form index, colon, name, so the only sample S1 is addressed
            // as "1: S1".
            var series = SupportTimeSeries.Build(samples, null, null, classTarget, form("{\"axis\":\"time\",\"unit\":\"h\",\"times\":[{\"sample\":\"1: S1\",\"time\":0}]}"), CancellationToken.None);
            Assert.Equal(new[] { "1: S1" }, series.Samples);
            Assert.Equal(new[] { "1: S1" }, SupportTimeSeries.ParseAxis(samples, form("{\"axis\":\"sample_order\"}")).Samples);
            form("value: raw or row_zscore");
            // raw and row_zscore are the two modes the guide names; only row_zscore should switch
            // the report's row z-scoring on.
            foreach (string mode in new[] { "raw", "row_zscore" })
                Assert.Equal(mode == "row_zscore", SupportHtmlReport.Build(samples, null, null, classTarget, mode, CancellationToken.None).RowZScore);
            string condition = form("{\"compounds\":\"all\",\"condition\":{\"metric\":\"snr\",\"operator\":\"lt\",\"value\":3}}");
            // With the flag false and no mode key, Mode stays null.
            Assert.Null(SupportResultConditionOptions.Parse(condition, false).Mode);
            // TrimEnd strips both closing braces. The text is then rebuilt as the same object with
            // the inner condition closed and a top-level key added, ending in
            // "value":3},"mode":"auto"}.
            Assert.Equal("auto", SupportResultConditionOptions.Parse(condition.TrimEnd('}') + "}," + form("\"mode\":\"auto\"") + "}", true).Mode);
        }

        [Fact]
        public async Task ClassificationIsCachedForTheSecondRequest()
        {
            // The fake returns the same two classifications for any request, so only the request
            // count can show the cache at work.
            var api = new ResponsesApi(body => "{\"classifications\":[{\"id\":\"1\",\"class_name\":\"PC\",\"status\":\"candidate\",\"confidence\":0.9,\"reason\":\"PC prefix\"},{\"id\":\"2\",\"class_name\":\"TG\",\"status\":\"inferred\",\"confidence\":0.6,\"reason\":\"TG prefix\"}]}");
            var compounds = new List<SupportCompoundIdentity> { new SupportCompoundIdentity { Id = "1", Name = "PC 34:1" }, new SupportCompoundIdentity { Id = "2", Name = "TG 52:2" } };
            // Both clients share one cache directory; the second call uses a new client object, so
            // its hits cannot come from state held by the first.
            var cache = new SupportLocalCache(Path.Combine(folder, "cache"));
            List<SupportCompoundClassificationResult> first, second;
            using (var client = new ChatGptApi(Key, api) { LocalCache = cache })
                first = await client.ClassifyCompoundsAsync(compounds, "gpt-test", "lipid class", CancellationToken.None, null);
            using (var client = new ChatGptApi(Key, api) { LocalCache = cache })
            {
                second = await client.ClassifyCompoundsAsync(compounds, "gpt-test", "lipid class", CancellationToken.None, null);
                // Both compounds are found in the cache, so no second HTTP request is made.
                Assert.Equal(2, client.LastClassificationCacheHits);
            }

            Assert.Single(api.Requests);
            Assert.Equal(new[] { "PC", "TG" }, first.Select(r => r.ClassName));
            // Cached results still pair each compound name from the input list with its stored
            // class.
            Assert.Equal(new[] { "PC 34:1:PC", "TG 52:2:TG" }, second.Select(r => r.Name + ":" + r.ClassName));
            // Confidence survives the cache round trip to three decimals.
            Assert.Equal(0.6, second[1].Confidence, 3);
        }

        [Fact]
        public async Task AnHttpErrorIsSurfacedWithTheApiMessage()
        {
            // A 401 carrying a body in the API's error JSON shape; the non-OK status makes the
            // fake send it unwrapped.
            var api = new ResponsesApi(body => "{\"error\":{\"message\":\"Incorrect API key provided.\"}}", HttpStatusCode.Unauthorized);
            using (var client = new ChatGptApi(Key, api))
            {
                var error = await Assert.ThrowsAsync<InvalidOperationException>(() => client.TestConnectionAsync("gpt-test", CancellationToken.None, null));
                Assert.Contains("HTTP 401", error.Message);
                Assert.Contains("Incorrect API key provided.", error.Message);
                // The message carries the API's own text but not the key that was sent.
                Assert.DoesNotContain(Key, error.Message);
            }
        }

        [Fact]
        public void AttachmentsFromFilesBecomeDataUrlsOfAcceptedKindsOnly()
        {
            string image = Path.Combine(folder, "peak.png"), table = Path.Combine(folder, "rt.csv"), program = Path.Combine(folder, "tool.exe");
            // Four raw bytes are enough here; the expected data URL is their base64 text behind an
            // image/png prefix.
            File.WriteAllBytes(image, new byte[] { 0x89, 0x50, 0x4E, 0x47 });
            File.WriteAllText(table, "Name,RT\nPC 34:1,5.2\n");
            // A file of a kind that neither attachment type accepts, used to check that both
            // refuse it.
            File.WriteAllText(program, "MZ");

            var picture = AssistantImageAttachment.FromFile(image);
            var reference = AssistantReferenceAttachment.FromFile(table);

            Assert.Equal("data:image/png;base64,iVBORw==", picture.DataUrl);
            Assert.Equal("rt.csv", reference.Name);
            // The CSV comes back as a data URL; stripping the text/csv prefix and decoding gives
            // back the original text byte for byte.
            Assert.Equal("Name,RT\nPC 34:1,5.2\n", Encoding.UTF8.GetString(Convert.FromBase64String(reference.FileData.Substring("data:text/csv;base64,".Length))));
            // ValidateRequest reports, for each attachment, a character count equal to its data
            // URL length, so the two sums match the two string lengths.
            Assert.Equal(picture.DataUrl.Length + reference.FileData.Length,
                AssistantImageAttachment.ValidateRequest(new[] { picture }).Sum(i => i.CharacterCount) + AssistantReferenceAttachment.ValidateRequest(new[] { reference }).Sum(r => r.CharacterCount));
            Assert.Throws<InvalidOperationException>(() => AssistantImageAttachment.FromFile(program));
            Assert.Throws<InvalidOperationException>(() => AssistantReferenceAttachment.FromFile(program));
        }

        [Fact]
        public void AnAttachmentBeyondThirtyMebibytesIsRefusedBeforeReading()
        {
            string large = Path.Combine(folder, "large.png");
            // 23 MiB of raw bytes is about 30.7 MiB once base64-encoded at four characters per
            // three bytes, which is past the 30 MiB named in the expected message.
            using (var stream = new FileStream(large, FileMode.CreateNew)) stream.SetLength(23L * 1024 * 1024); // sparse: no bytes written
            var error = Assert.Throws<InvalidOperationException>(() => AssistantImageAttachment.FromFile(large));
            Assert.Contains("30 MiB", error.Message);
        }

        [Fact]
        public void KeyVaultSavesUnlocksRefusesAWrongPasswordAndDeletes()
        {
            // The OpenAI subfolder is not created beforehand, so saving must succeed without it
            // existing.
            var vault = new AssistantKeyVault(Path.Combine(folder, "OpenAI", "api-key.bin"));
            vault.Save(Key, "correct horse");
            Assert.True(vault.Exists);
            // The key text must not appear as plain ASCII anywhere in the saved file.
            Assert.DoesNotContain(Key, Encoding.ASCII.GetString(File.ReadAllBytes(vault.FilePath)));
            Assert.Equal(Key, vault.Load("correct horse"));
            // A wrong password fails decryption with CryptographicException rather than returning
            // different text.
            Assert.Throws<CryptographicException>(() => vault.Load("wrong password"));
            // Delete takes the password as well; after it, Exists is false.
            vault.Delete("correct horse");
            Assert.False(vault.Exists);
        }

        /// <summary>
        /// Stands in for audio output and keeps the last wave passed to Play, so the test can
        /// inspect it.
        /// </summary>
        private sealed class Player : IAssistantAudioPlayer
        {
            internal byte[] Played;
            public void Play(byte[] wave) { Played = wave; }
            public void Stop() { }
            public void Dispose() { }
        }

        /// <summary>
        /// Returns the same bytes with 200 OK for any request, standing in for the speech endpoint.
        /// </summary>
        private sealed class Audio : HttpMessageHandler
        {
            private readonly byte[] bytes;
            internal Audio(byte[] bytes) { this.bytes = bytes; }
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
            {
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) });
            }
        }

        // A streamed 16-bit mono PCM WAV: RIFF and data sizes left at 0xFFFFFFFF as a streaming server sends them.
        private static byte[] StreamedWave(int samples)
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            writer.Write(Encoding.ASCII.GetBytes("RIFF")); writer.Write(uint.MaxValue); writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            // The fmt chunk: size 16, PCM format 1, one channel, 24000 Hz, 48000 bytes per second
            // and 2-byte blocks of 16-bit samples.
            writer.Write(16); writer.Write((ushort)1); writer.Write((ushort)1); writer.Write(24000); writer.Write(48000); writer.Write((ushort)2); writer.Write((ushort)16);
            // Each sample takes two bytes, so the data chunk is samples × 2 bytes after a 44-byte
            // header.
            writer.Write(Encoding.ASCII.GetBytes("data")); writer.Write(uint.MaxValue); writer.Write(new byte[samples * 2]);
            return stream.ToArray();
        }

        [Fact]
        public async Task ApiSpeechPlaysTheReceivedWaveWithItsSizesMended()
        {
            var player = new Player();
            // A 100-sample stream is 44 header bytes plus 200 data bytes.
            using (var speech = new ApiAssistantSpeech(Key, "calm", new Audio(StreamedWave(100)), player))
            {
                speech.Speak("**Peak** picked.");
                // Pending is awaited so that fetching and playback have finished before the player
                // is checked.
                await speech.Pending;
            }
            // 244 = 44 + 200. The RIFF size at offset 4 is expected as 244 − 8 = 236, and the data
            // size at offset 40 as 200, in place of the 0xFFFFFFFF placeholders.
            Assert.Equal(244, player.Played.Length);
            Assert.Equal(236u, BitConverter.ToUInt32(player.Played, 4));
            Assert.Equal(200u, BitConverter.ToUInt32(player.Played, 40));
        }

        [Fact]
        public async Task ApiSpeechReportsAReplyThatIsNoPcmWave()
        {
            var player = new Player();
            var errors = new List<string>();
            // The reply bytes are not a RIFF/WAVE stream, so nothing may be played.
            using (var speech = new ApiAssistantSpeech(Key, "calm", new Audio(Encoding.ASCII.GetBytes("ID3 mp3 data that is not a wave file at all....")), player))
            {
                speech.Error += errors.Add;
                speech.Speak("Hello");
                await speech.Pending;
            }
            Assert.Null(player.Played);
            // Exactly one error is raised, carrying this fixed text.
            Assert.Equal("The API did not return playable PCM WAV audio.", Assert.Single(errors));
        }

        [Fact]
        public void SpeechTextLosesMarkupAndExtraSpace()
        {
            // Heading marks, bold markers and backticks are removed, the blank line and the tab
            // collapse into single spaces, and the trailing control character is dropped.
            Assert.Equal("Peak picked: PC 34:1 done.", AssistantSpeech.PrepareText("## **Peak** picked:\n\n`PC 34:1`\t done.\u0007"));
            // Null yields an empty string rather than an exception.
            Assert.Equal("", AssistantSpeech.PrepareText(null));
        }

        [Fact]
        public void ManualIsReadAsPlainTextPerSection()
        {
            string path = Path.Combine(folder, "manual.html");
            // The page mixes the content with a head, a style block, a script and an h1 outside
            // any section, and none of these may reach the text.
            File.WriteAllText(path, "<html><head><title>MCAT</title><style>p{color:red}</style></head><body><h1>Manual</h1>" +
                "<section><h2>File menu</h2><p>Open a folder &amp; load samples.</p><script>alert(1)</script></section>" +
                "<section><h2>AI Pick</h2><ul><li>Select compounds</li><li>Press AI&nbsp;Pick</li></ul></section></body></html>");
            var reference = new SupportManualReference(() => path, null);

            SupportManualSnapshot snapshot = reference.Load(CancellationToken.None);

            // Only section content survives: heading and text lines joined by newlines, sections
            // separated by a blank line, &amp; decoded to & and the non-breaking space turned into
            // a plain space.
            Assert.Equal("File menu\nOpen a folder & load samples.\n\nAI Pick\nSelect compounds\nPress AI Pick", snapshot.Text);
            Assert.Equal("manual.html", snapshot.DisplayName);
            // Loading the unchanged file again gives the same fingerprint.
            Assert.Equal(reference.Load(CancellationToken.None).Fingerprint, snapshot.Fingerprint);
            File.Delete(path);
            // Once the file is gone, a further Load throws FileNotFoundException.
            Assert.Throws<FileNotFoundException>(() => reference.Load(CancellationToken.None));
        }
    }
}
