// Stand-in for the Unity engine: UnityWebRequest and its handlers, doing real HTTP through HttpClient (no automatic decompression).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        internal byte[] received;
        public byte[] data => received ?? new byte[0];
        public string text => System.Text.Encoding.UTF8.GetString(data);
        public void Dispose() { }
    }

    public class DownloadHandlerBuffer : DownloadHandler
    {
    }

    public class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }
        public string contentType { get; set; }
        public void Dispose() { }
    }

    public class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
        public override bool isDone => webRequest.isDone;
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private static readonly HttpClient client = new HttpClient(new HttpClientHandler
        {
            AutomaticDecompression = System.Net.DecompressionMethods.None,
            UseCookies = false
        }) { Timeout = Timeout.InfiniteTimeSpan };

        private readonly Dictionary<string, string> requestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, string> responseHeaders;
        private UnityWebRequestAsyncOperation operation;
        private volatile bool done;

        public UnityWebRequest(string url) : this(url, "GET") { }

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public string url { get; set; }
        public string method { get; set; }
        public int timeout { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public bool isDone => done;
        public Result result { get; private set; } = Result.InProgress;
        public bool isNetworkError => result == Result.ConnectionError;
        public bool isHttpError => result == Result.ProtocolError;
        public long responseCode { get; private set; }
        public string error { get; private set; }

        /// <summary>
        /// Names and values are stored as given, with no check, unlike Unity, which throws
        /// ArgumentException for a null or empty header name.
        /// </summary>
        public void SetRequestHeader(string name, string value) { requestHeaders[name] = value; }

        public string GetResponseHeader(string name)
        {
            string v;
            return responseHeaders != null && responseHeaders.TryGetValue(name, out v) ? v : null;
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (operation != null)
            {
                throw new InvalidOperationException("UnityWebRequest has already been sent; cannot begin request");
            }
            operation = new UnityWebRequestAsyncOperation { webRequest = this };
            Interlocked.Increment(ref InFlight);
            Task.Run(Send);
            return operation;
        }

        private async Task Send()
        {
            long code = 0;
            string err = null;
            Result res;
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            byte[] body = null;
            using (var cts = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource())
            {
                try
                {
                    var message = new HttpRequestMessage(new HttpMethod(method ?? "GET"), url);
                    if (uploadHandler != null && uploadHandler.data != null)
                    {
                        message.Content = new ByteArrayContent(uploadHandler.data);
                        if (!string.IsNullOrEmpty(uploadHandler.contentType))
                        {
                            message.Content.Headers.TryAddWithoutValidation("Content-Type", uploadHandler.contentType);
                        }
                    }
                    foreach (KeyValuePair<string, string> h in requestHeaders)
                    {
                        if (message.Headers.TryAddWithoutValidation(h.Key, h.Value) || message.Content == null)
                        {
                            continue;
                        }
                        message.Content.Headers.Remove(h.Key);
                        message.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    }
                    using (HttpResponseMessage response = await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cts.Token))
                    {
                        code = (long)response.StatusCode;
                        foreach (KeyValuePair<string, IEnumerable<string>> h in response.Headers.Concat(response.Content.Headers))
                        {
                            headers[h.Key] = string.Join(", ", h.Value);
                        }
                        body = await response.Content.ReadAsByteArrayAsync(cts.Token);
                        res = code >= 400 ? Result.ProtocolError : Result.Success;
                        if (res == Result.ProtocolError)
                        {
                            err = "HTTP/" + response.Version.ToString(2) + " " + code + " " + response.ReasonPhrase;
                        }
                    }
                }
                catch (OperationCanceledException) when (cts.IsCancellationRequested)
                {
                    res = Result.ConnectionError;
                    err = "Request timeout";
                }
                catch (Exception e)
                {
                    res = Result.ConnectionError;
                    err = e is HttpRequestException ? "Cannot connect to destination host" : e.Message;
                }
            }
            responseCode = res == Result.ConnectionError ? 0 : code;
            responseHeaders = headers;
            error = err;
            result = res;
            if (downloadHandler != null) downloadHandler.received = body;
            done = true;
            Interlocked.Decrement(ref InFlight);
        }

        // Requests under way, for the host: a wait for a condition goes on while one is still out.
        internal static int InFlight;

        /// <summary>
        /// Does nothing in this stub: a request in flight keeps running and its handlers are not
        /// disposed, unlike Unity, which releases the request and by default disposes its download
        /// and upload handlers as well.
        /// </summary>
        public void Dispose() { }
    }
}
