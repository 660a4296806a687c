// Stand-in for Unity's UnityWebRequest, UploadHandlerRaw, DownloadHandlerBuffer and UnityWebRequestAsyncOperation,
// written from the game's callers (OnlineScores.cs, PlayLog.cs). Real HTTP through HttpClient. The game's servers are
// constants on *.example hosts, which can't resolve: a request for such a host ends at once as ConnectionError, with no
// lookup, unless the environment variable STANDIN_EXAMPLE_HOSTS_URL (e.g. http://127.0.0.1:5080) names where to send
// them instead (the ScoreServer stand-in). The reply's completed event is raised on the main thread through the loop.
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    /// <summary>
    /// Sends each request on a thread-pool task through one shared HttpClient. End records the
    /// result, responseCode and error and then completes the returned operation. The handlers only
    /// carry the request body and the reply's bytes.
    /// </summary>
    public class UploadHandler : IDisposable
    {
        internal byte[] payload;
        public string contentType { get; set; }
        /// <summary>
        /// Does nothing in this stub, while Unity's Dispose frees the handler's native buffer.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { payload = data; }
    }

    public class DownloadHandler : IDisposable
    {
        internal byte[] received;
        public byte[] data => received;
        /// <summary>
        /// Always decodes as UTF-8 in this stub. Unity's text takes its encoding from the charset
        /// in the reply's Content-Type.
        /// </summary>
        public string text => received == null ? null : Encoding.UTF8.GetString(received);
        public void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
        internal void Finish() => Complete();
    }

    public class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbGET = "GET";
        public const string kHttpVerbPOST = "POST";

        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        const string HostsSetting = "STANDIN_EXAMPLE_HOSTS_URL";
        static readonly HttpClient client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        readonly System.Collections.Generic.List<(string, string)> headers = new System.Collections.Generic.List<(string, string)>();

        public string url { get; set; }
        public string method { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public int timeout { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public bool isDone => result != Result.InProgress;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest(uri, kHttpVerbGET) { downloadHandler = new DownloadHandlerBuffer() };
        }

        public static string EscapeURL(string s) => s == null ? null : Uri.EscapeDataString(s);

        public void SetRequestHeader(string name, string value) => headers.Add((name, value));

        // Never completes inside this call: even a request that fails at once ends on another thread, so the game's
        // completed handler runs on the main thread in a later frame, as in Unity.
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation { webRequest = this };
            Uri target;
            string failure = null;
            if (!Uri.TryCreate(url, UriKind.Absolute, out target)) failure = "Cannot resolve destination host";
            else if (target.Host.EndsWith(".example", StringComparison.OrdinalIgnoreCase))
            {
                string redirect = Environment.GetEnvironmentVariable(HostsSetting);
                if (string.IsNullOrEmpty(redirect) || !Uri.TryCreate(redirect.TrimEnd('/') + target.PathAndQuery, UriKind.Absolute, out target))
                    failure = "Cannot resolve destination host";
            }
            if (failure != null) _ = Task.Run(() => End(op, Result.ConnectionError, 0, failure));
            else _ = Task.Run(() => Run(op, target));
            return op;
        }

        async Task Run(UnityWebRequestAsyncOperation op, Uri target)
        {
            using var cancel = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
            try
            {
                using var message = new HttpRequestMessage(new HttpMethod(method ?? kHttpVerbGET), target);
                if (uploadHandler?.payload != null)
                {
                    message.Content = new ByteArrayContent(uploadHandler.payload);
                    if (!string.IsNullOrEmpty(uploadHandler.contentType))
                        message.Content.Headers.TryAddWithoutValidation("Content-Type", uploadHandler.contentType);
                }
                foreach (var (name, value) in headers)
                    if (!message.Headers.TryAddWithoutValidation(name, value) && message.Content != null)
                        message.Content.Headers.TryAddWithoutValidation(name, value);
                using HttpResponseMessage reply = await client.SendAsync(message, cancel.Token).ConfigureAwait(false);
                byte[] body = await reply.Content.ReadAsByteArrayAsync(cancel.Token).ConfigureAwait(false);
                if (downloadHandler != null) downloadHandler.received = body;
                int code = (int)reply.StatusCode;
                if (code >= 400) End(op, Result.ProtocolError, code, "HTTP/1.1 " + code + " " + reply.ReasonPhrase);
                else End(op, Result.Success, code, null);
            }
            catch (OperationCanceledException)
            {
                End(op, Result.ConnectionError, 0, "Request timeout");
            }
            catch (Exception e)
            {
                End(op, Result.ConnectionError, 0, "Cannot connect to destination host (" + e.Message + ")");
            }
        }

        void End(UnityWebRequestAsyncOperation op, Result r, long code, string err)
        {
            result = r;
            responseCode = code;
            error = err;
            op.Finish();
        }

        public void Dispose()
        {
            // Disposes both handlers whatever is set. Unity's does so only while
            // disposeUploadHandlerOnDispose or disposeDownloadHandlerOnDispose is true, and both
            // are true by default.
            uploadHandler?.Dispose();
            downloadHandler?.Dispose();
        }
    }
}
