/*
 * Links two processes over one named pipe, with each side writing one JSON object per line through
 * the shared Write, which holds a lock. The server accepts a single connection and reads requests
 * in a loop. It hands each request to the handler on its own task and sends progress and the final
 * response tagged with the request's Id. The client numbers each request and keeps a pending Call
 * per Id until the reply arrives; a background reader routes progress and replies to those calls
 * by Id. When the client's reader ends, every open call fails with an IOException and later calls
 * are refused.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace MCAT.Automation
{
    // One call from MCAT.Assistant.exe to MCAT. The client assigns Id; the reply carries it back.
    internal sealed class AutomationRequest
    {
        public string Id { get; set; }
        public string Method { get; set; }
        public string Target { get; set; }
        public string Action { get; set; }
        public string Payload { get; set; }
        public string Value { get; set; }
        public string ExpectedStateToken { get; set; }
        public string Folder { get; set; }
    }

    // The reply to a request ("ok" or "Error"); interim progress travels as Status "progress" with the text in Message.
    internal sealed class AutomationResponse
    {
        public string Id { get; set; }
        public string Status { get; set; }
        public string Message { get; set; }
        public string Payload { get; set; }
        public string StateToken { get; set; }
    }

    // Both ends write one JSON object per line (JavaScriptSerializer escapes line breaks inside strings).
    internal abstract class AutomationPipeEnd : IDisposable
    {
        private readonly object writeGate = new object();
        protected StreamWriter writer;

        /// <summary>
        /// A new serializer is made for each call, so no instance is shared between threads; the
        /// limits allow messages of up to 33,554,432 JSON characters, nested up to 128 deep.
        /// </summary>
        protected static JavaScriptSerializer Json()
        {
            return new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024, RecursionLimit = 128 };
        }

        /// <summary>
        /// Reads UTF-8 to match the writers, which emit no byte order mark.
        /// </summary>
        protected static StreamReader Reader(Stream pipe) { return new StreamReader(pipe, new UTF8Encoding(false)); }

        /// <summary>
        /// Serialization happens outside the lock, and only the write and flush are held under it,
        /// so a progress report and a final reply from different tasks never mix within one line.
        /// Flushing each line lets the other end's ReadLineAsync see it at once. Throws IOException
        /// until the writer has been set.
        /// </summary>
        protected void Write(object message)
        {
            string line = Json().Serialize(message);
            lock (writeGate)
            {
                if (writer == null) throw new IOException("The automation pipe is not connected.");
                writer.WriteLine(line);
                writer.Flush();
            }
        }

        public abstract void Dispose();
    }

    internal sealed class AutomationPipeServer : AutomationPipeEnd
    {
        private readonly NamedPipeServerStream pipe;
        private readonly Func<AutomationRequest, IProgress<string>, CancellationToken, Task<AutomationResponse>> handler;
        /// <summary>
        /// Cancelled by Dispose; it stops the wait for a connection and is passed to every handler
        /// call.
        /// </summary>
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();

        internal AutomationPipeServer(string pipeName,
            Func<AutomationRequest, IProgress<string>, CancellationToken, Task<AutomationResponse>> handler)
        {
            this.handler = handler ?? throw new ArgumentNullException(nameof(handler));
            // Only one server instance may use this pipe name, so one client is served at a time.
            pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        }

        /// <summary>
        /// Returns at once; serving runs on the thread pool and ends without error on disconnect or
        /// Dispose.
        /// </summary>
        internal void Start() { Task.Run(ServeAsync); }

        private async Task ServeAsync()
        {
            try
            {
                await pipe.WaitForConnectionAsync(lifetime.Token).ConfigureAwait(false);
                // The writer exists only after a client connects; a Send before that gets Write's
                // IOException, which Send swallows.
                writer = new StreamWriter(pipe, new UTF8Encoding(false));
                StreamReader reader = Reader(pipe);
                string line;
                // A null line means the client closed its end; the loop then ends and no new
                // connection is awaited.
                while ((line = await reader.ReadLineAsync().ConfigureAwait(false)) != null)
                {
                    // Handler tasks are not awaited here, so replies can go out in a different
                    // order from the requests; the Id lets the client match them.
                    AutomationRequest request = Json().Deserialize<AutomationRequest>(line);
                    // Each request runs on its own, so a poll is answered while a long step is still running.
                    Task.Run(() => ServeRequestAsync(request));
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is OperationCanceledException) { }
        }

        private async Task ServeRequestAsync(AutomationRequest request)
        {
            AutomationResponse response;
            try
            {
                // Each report is tagged with this request's Id, and the handler gets the server's
                // lifetime token, not a token per request.
                response = await handler(request, new Progress(this, request.Id), lifetime.Token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Whatever the handler leaves uncaught still answers the request, or the client would wait forever.
                response = new AutomationResponse { Id = request.Id, Status = "Error", Message = ex.Message };
            }
            Send(response);
        }

        /// <summary>
        /// A broken or disposed pipe drops the message without error; any other exception from
        /// Write propagates.
        /// </summary>
        private void Send(AutomationResponse message)
        {
            try { Write(message); }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException) { }
        }

        /// <summary>
        /// Cancelling first ends a pending connection wait and signals the running handlers;
        /// disposing the pipe then ends the read loop, and ServeAsync catches the resulting
        /// exception.
        /// </summary>
        public override void Dispose()
        {
            lifetime.Cancel();
            pipe.Dispose();
        }

        private sealed class Progress : IProgress<string>
        {
            private readonly AutomationPipeServer server;
            private readonly string id;
            internal Progress(AutomationPipeServer server, string id) { this.server = server; this.id = id; }
            /// <summary>
            /// The client routes these to the call's progress and does not complete the call on
            /// them.
            /// </summary>
            public void Report(string value) { server.Send(new AutomationResponse { Id = id, Status = "progress", Message = value }); }
        }
    }

    internal sealed class AutomationPipeClient : AutomationPipeEnd
    {
        /// <summary>
        /// Pending state for one request: where its progress goes, and the task the reader
        /// completes with the final reply.
        /// </summary>
        private sealed class Call
        {
            internal IProgress<string> Progress;
            /// <summary>
            /// Continuations run asynchronously, so completing a reply does not run the caller's
            /// code on the reader loop.
            /// </summary>
            internal readonly TaskCompletionSource<AutomationResponse> Reply =
                new TaskCompletionSource<AutomationResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        private readonly NamedPipeClientStream pipe;
        /// <summary>
        /// Maps each request Id to its pending Call; it also serves as the lock for nextId and
        /// closed.
        /// </summary>
        private readonly Dictionary<string, Call> calls = new Dictionary<string, Call>();
        private long nextId;
        private bool closed;

        private AutomationPipeClient(NamedPipeClientStream pipe)
        {
            this.pipe = pipe;
            writer = new StreamWriter(pipe, new UTF8Encoding(false));
        }

        internal static async Task<AutomationPipeClient> ConnectAsync(string pipeName, TimeSpan timeout, CancellationToken token)
        {
            var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            // On timeout or cancellation the pipe is disposed before the exception is rethrown.
            try { await pipe.ConnectAsync((int)timeout.TotalMilliseconds, token).ConfigureAwait(false); }
            catch { pipe.Dispose(); throw; }
            var client = new AutomationPipeClient(pipe);
            // The reader starts only after the constructor has set the writer, and it runs until
            // the pipe closes.
            Task.Run(client.ReadAsync);
            return client;
        }

        internal bool IsConnected
        {
            get { lock (calls) return !closed && pipe.IsConnected; }
        }

        internal async Task<AutomationResponse> ExecuteAsync(AutomationRequest request, IProgress<string> progress, CancellationToken token)
        {
            var call = new Call { Progress = progress };
            lock (calls)
            {
                if (closed) throw new IOException("The connection to MCAT was closed.");
                // Ids run 1, 2, 3 and so on, and are assigned under the same lock as the closed
                // check. A call is therefore either registered before the reader's final sweep or
                // refused.
                request.Id = (++nextId).ToString(CultureInfo.InvariantCulture);
                calls.Add(request.Id, call);
            }
            try
            {
                // If Write throws, the finally removes the call and the exception reaches the
                // caller.
                Write(request);
                // Cancelling the token cancels only the wait. The server keeps running the
                // request, and its later reply is skipped because the Id has been removed.
                using (token.Register(() => call.Reply.TrySetCanceled(token)))
                    return await call.Reply.Task.ConfigureAwait(false);
            }
            finally { lock (calls) calls.Remove(request.Id); }
        }

        private async Task ReadAsync()
        {
            try
            {
                StreamReader reader = Reader(pipe);
                string line;
                while ((line = await reader.ReadLineAsync().ConfigureAwait(false)) != null)
                {
                    AutomationResponse response = Json().Deserialize<AutomationResponse>(line);
                    Call call;
                    // A reply with no Id maps to the empty key, which no call uses; such replies,
                    // and replies to calls already removed, are skipped.
                    lock (calls) calls.TryGetValue(response.Id ?? "", out call);
                    if (call == null) continue;
                    // Any status other than "progress", including "ok" and "Error", completes the
                    // call; TrySetResult leaves an already cancelled call unchanged.
                    if (response.Status == "progress") call.Progress?.Report(response.Message);
                    else call.Reply.TrySetResult(response);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException) { }
            finally
            {
                Call[] open;
                // Setting closed under the lock that ExecuteAsync checks means no call can be
                // added after this snapshot.
                lock (calls) { closed = true; open = calls.Values.ToArray(); }
                foreach (Call call in open) call.Reply.TrySetException(new IOException("The connection to MCAT was closed."));
            }
        }

        /// <summary>
        /// Pending calls are failed by ReadAsync's finally when its read ends, not here.
        /// </summary>
        public override void Dispose() { pipe.Dispose(); }
    }
}
