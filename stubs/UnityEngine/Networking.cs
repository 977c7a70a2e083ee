// A stand-in for UnityWebRequest: real HTTP on System.Net.Http.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public sealed class UploadHandlerRaw
    {
        internal readonly byte[] Data;
        public UploadHandlerRaw(byte[] data) => Data = data;
        public string contentType { get; set; }
    }

    public sealed class DownloadHandlerBuffer
    {
        public string text { get; internal set; } = string.Empty;
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation { }

    public sealed class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError }

        private static readonly HttpClient Http = new(new SocketsHttpHandler { UseProxy = false }) { Timeout = Timeout.InfiniteTimeSpan };
        private readonly Dictionary<string, string> _headers = new();
        private Dictionary<string, string> _responseHeaders = new(StringComparer.OrdinalIgnoreCase);

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public string url { get; }
        public string method { get; }
        public UploadHandlerRaw uploadHandler { get; set; }
        public DownloadHandlerBuffer downloadHandler { get; set; }
        /// <summary>Seconds before the request gives up; zero waits for ever.</summary>
        public int timeout { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public long responseCode { get; private set; }

        public void SetRequestHeader(string name, string value) => _headers[name] = value;

        public string GetResponseHeader(string name) => _responseHeaders.TryGetValue(name, out var value) ? value : null;

        /// <summary>
        /// A second call starts a second send; Unity throws when a request that has already been
        /// sent is sent again.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var operation = new UnityWebRequestAsyncOperation();
            _ = Task.Run(async () =>
            {
                await Send();
                operation.Finish();
            });
            return operation;
        }

        private async Task Send()
        {
            using var message = new HttpRequestMessage(new HttpMethod(method), url);
            if (uploadHandler is not null)
            {
                message.Content = new ByteArrayContent(uploadHandler.Data);
                if (uploadHandler.contentType is not null)
                    message.Content.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse(uploadHandler.contentType);
            }
            foreach (var (name, value) in _headers) message.Headers.TryAddWithoutValidation(name, value);
            using var limit = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
            try
            {
                using var response = await Http.SendAsync(message, limit.Token);
                var body = await response.Content.ReadAsStringAsync(limit.Token);
                _responseHeaders = response.Headers.Concat(response.Content.Headers)
                    .ToDictionary(h => h.Key, h => string.Join(", ", h.Value), StringComparer.OrdinalIgnoreCase);
                responseCode = (long)response.StatusCode;
                if (downloadHandler is not null) downloadHandler.text = body;
                result = responseCode >= 400 ? Result.ProtocolError : Result.Success;
            }
            catch (Exception problem) when (problem is HttpRequestException or OperationCanceledException)
            {
                result = Result.ConnectionError;
            }
        }

        /// <summary>
        /// Nothing is released here; in Unity, Dispose frees the request's native resources.
        /// </summary>
        public void Dispose() { }
    }
}
