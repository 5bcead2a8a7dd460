/*
 * Runs the named-pipe automation server and client in one process. Each pipe test starts a server
 * on a name made unique with a GUID, connects a client and checks one aspect: replies, progress
 * messages sent while a handler runs, concurrent requests matched by id, handler exceptions turned
 * into error replies, or a server that goes away mid-session. Two more tests cover the command
 * catalog's checks on assistant plans and the JSON round trip of sample snapshots.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using ComponentAnalysisEditor;
using MCAT.Automation;
using Xunit;

namespace MCAT.Tests
{
    public class PipeTests
    {
        private sealed class Collect : IProgress<string>
        {
            internal readonly List<string> Messages = new List<string>();
            /// <summary>
            /// The lock serialises additions in case reports arrive on more than one thread.
            /// </summary>
            public void Report(string value) { lock (Messages) Messages.Add(value); }
        }

        private static async Task<AutomationResponse> Run(
            Func<AutomationRequest, IProgress<string>, CancellationToken, Task<AutomationResponse>> handler,
            Func<AutomationPipeClient, Task<AutomationResponse>> call)
        {
            // The GUID suffix keeps each test's pipe name distinct.
            string name = "MCAT-Autopilot-" + Guid.NewGuid().ToString("N");
            using (var server = new AutomationPipeServer(name, handler))
            {
                // The server is started before ConnectAsync, which waits up to 10 seconds for the
                // pipe.
                server.Start();
                // As the using blocks unwind, the client is disposed before the server.
                using (var client = await AutomationPipeClient.ConnectAsync(name, TimeSpan.FromSeconds(10), CancellationToken.None))
                    return await call(client);
            }
        }

        private static AutomationResponse Ok(AutomationRequest request, string payload)
        {
            // The reply copies the request Id, so the client can pair each reply with its request.
            return new AutomationResponse { Id = request.Id, Status = "ok", Payload = payload };
        }

        [Fact]
        public async Task RequestIsAnsweredWithProgressInBetween()
        {
            var progress = new Collect();
            AutomationResponse response = await Run(async (request, report, token) =>
            {
                // Two reports separated by a delay; both must arrive, in order, before the final
                // reply.
                report.Report("loading " + request.Folder);
                await Task.Delay(50);
                report.Report("analysing");
                return Ok(request, request.Method + ":" + request.Target);
            }, client => client.ExecuteAsync(new AutomationRequest { Method = "execute_data", Target = "all", Folder = "/data" }, progress, CancellationToken.None));

            Assert.Equal("ok", response.Status);
            Assert.Equal("execute_data:all", response.Payload);
            Assert.Equal(new[] { "loading /data", "analysing" }, progress.Messages);
        }

        [Fact]
        public async Task PollIsServedWhileALongStepRunsAndRepliesMatchById()
        {
            // release is completed only by the guidance request.
            var release = new TaskCompletionSource<bool>();
            AutomationResponse slow = null, poll = null;
            await Run(async (request, report, token) =>
            {
                if (request.Method == "guidance") release.SetResult(true);
                else await release.Task;
                return Ok(request, request.Method);
            }, async client =>
            {
                // Not awaited: the slow request stays in flight while the poll is sent on the same
                // connection.
                Task<AutomationResponse> first = client.ExecuteAsync(new AutomationRequest { Method = "execute_operation" }, null, CancellationToken.None);
                poll = await client.ExecuteAsync(new AutomationRequest { Method = "guidance" }, null, CancellationToken.None);
                slow = await first;
                return slow;
            });

            Assert.Equal("guidance", poll.Payload);
            Assert.Equal("execute_operation", slow.Payload);
            // Neither request was given an id, so distinct reply ids show that each was assigned
            // its own on the way.
            Assert.NotEqual(poll.Id, slow.Id);
        }

        [Fact]
        public async Task UncaughtHandlerExceptionComesBackAsError()
        {
            // The handler throws directly instead of returning a faulted task, and the server
            // still sends back a reply.
            AutomationResponse response = await Run((request, report, token) => { throw new OperationCanceledException("stopped"); },
                client => client.ExecuteAsync(new AutomationRequest { Method = "execute_operation" }, null, CancellationToken.None));

            Assert.NotEqual("ok", response.Status);
            // The exception's message becomes the reply's Message.
            Assert.Equal("stopped", response.Message);
        }

        [Fact]
        public async Task ClosedServerIsSeenAsIOException()
        {
            string name = "MCAT-Autopilot-" + Guid.NewGuid().ToString("N");
            // No using block here: the server is disposed by hand in the middle of the session.
            var server = new AutomationPipeServer(name, (request, report, token) => Task.FromResult(Ok(request, "")));
            server.Start();
            using (var client = await AutomationPipeClient.ConnectAsync(name, TimeSpan.FromSeconds(10), CancellationToken.None))
            {
                Assert.Equal("ok", (await client.ExecuteAsync(new AutomationRequest { Method = "ping" }, null, CancellationToken.None)).Status);
                server.Dispose();
                // A call made after the server is gone fails with IOException, and the client then
                // reports itself disconnected.
                await Assert.ThrowsAsync<IOException>(() => client.ExecuteAsync(new AutomationRequest { Method = "guidance" }, null, CancellationToken.None));
                Assert.False(client.IsConnected);
            }
        }

        [Fact]
        public void CatalogAcceptsOnlyRegisteredFoldersAndKnownActions()
        {
            var load = new AssistantPlan { Action = "load_folder", Folder = "folder1" };
            // load_folder passes only when its folder is in the registered list.
            SupportCommandCatalog.Validate(load, new[] { "folder1" });
            Assert.Throws<InvalidOperationException>(() => SupportCommandCatalog.Validate(load, new string[0]));
            Assert.Throws<InvalidOperationException>(() => SupportCommandCatalog.Validate(new AssistantPlan { Action = "format_disk" }, new[] { "folder1" }));
            // ui_click with a ui target needs no registered folder.
            SupportCommandCatalog.Validate(new AssistantPlan { Action = "ui_click", Target = "ui-3" }, new string[0]);
        }

        [Fact]
        public void SampleSnapshotRestoresSamplesInOrder()
        {
            // The compound carries a comment, an integral and one judged area whose integral, 0.1
            // + 0.2, is not exactly 0.3 in binary, to check that doubles come through the JSON
            // round trip unchanged.
            var areaData = new CompoundData(new Compound("PC 34:1", 7)) { Comment = "PC 34:1 quan", Integral = 1234.5 };
            areaData.Areas.Add(new AreaData { TimeFrom = 4.7, TimeTo = 5.3, Integral = 0.1 + 0.2, Ja = "3" });
            var samples = new List<Sample>
            {
                new Sample("S2", new List<CompoundData> { areaData }) { GroupName = "CC", CalibrationConcentrationText = "10" },
                new Sample("S1", new List<CompoundData>())
            };
            var serializer = new JavaScriptSerializer();
            // Capture takes delegates for each sample's identity and source path, plus three
            // further strings; the snapshot is serialised and deserialised with
            // JavaScriptSerializer before Restore.
            string json = serializer.Serialize(AutomationSampleSnapshotCodec.Capture(samples, s => s.Name + "-id", s => "/data/" + s.Name, "fp", "tok", "AutoPick"));

            AutomationSampleSnapshot snapshot = serializer.Deserialize<AutomationSampleSnapshot>(json);
            List<Sample> restored = AutomationSampleSnapshotCodec.Restore(snapshot);

            // Order is kept as given, S2 before S1, not sorted by name.
            Assert.Equal(new[] { "S2", "S1" }, new[] { restored[0].Name, restored[1].Name });
            // SourceIdentity holds the result of the source-path delegate.
            Assert.Equal("/data/S2", snapshot.Samples[0].SourceIdentity);
            Assert.Equal("CC", restored[0].GroupName);
            Assert.Equal("10", restored[0].CalibrationConcentrationText);
            CompoundData data = restored[0].Data[0];
            Assert.Equal(7, data.Compound.Id);
            Assert.Equal("PC 34:1", data.Compound.Name);
            Assert.Equal("PC 34:1 quan", data.Comment);
            Assert.Equal(1234.5, data.Integral);
            // Restored compounds point back to their restored sample.
            Assert.Same(restored[0], data.OwnerSample);
            Assert.Equal(0.1 + 0.2, data.Areas[0].Integral);
            Assert.Equal("3", data.Areas[0].Ja);
        }
    }
}
