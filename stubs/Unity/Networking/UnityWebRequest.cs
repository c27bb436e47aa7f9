// Stands in for UnityEngine.Networking (UnityWebRequest, its download/upload handlers and
// CertificateHandler): the members the game's BackendClient and PinnedCertificate use.
// Requests are real HTTP through HttpClient; over https the request's certificate handler,
// when one is set, decides whether the server's certificate is trusted. The request runs in
// the background and its operation is a yield instruction a coroutine waits on.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class CertificateHandler
    {
        protected virtual bool ValidateCertificate(byte[] certificateData)
        {
            return false;
        }

        internal bool Validate(byte[] certificateData) => ValidateCertificate(certificateData);
    }

    public class DownloadHandler
    {
        internal byte[] data;

        public string text => data == null ? "" : Encoding.UTF8.GetString(data);
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
    }

    public class UploadHandler
    {
        internal byte[] data;
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            this.data = data;
        }
    }

    /// <summary>Waits until the request has finished.</summary>
    public sealed class UnityWebRequestAsyncOperation : CustomYieldInstruction
    {
        volatile bool m_Done;

        /// <summary>
        /// Only isDone and keepWaiting exist here. Unity's UnityWebRequestAsyncOperation derives
        /// from AsyncOperation, which also gives progress and a completed callback.
        /// </summary>
        public bool isDone => m_Done;

        public override bool keepWaiting => !m_Done;

        internal void Finish() => m_Done = true;
    }

    public sealed class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError }

        readonly string m_Url;
        readonly string m_Method;
        readonly List<KeyValuePair<string, string>> m_Headers = new List<KeyValuePair<string, string>>();

        public UnityWebRequest(string url, string method)
        {
            m_Url = url;
            m_Method = method;
        }

        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public CertificateHandler certificateHandler { get; set; }
        /// <summary>Seconds; 0 waits as long as the connection lasts.</summary>
        public int timeout { get; set; }

        public Result result { get; private set; }
        /// <summary>The HTTP status, 0 when no answer came.</summary>
        public long responseCode { get; private set; }
        public string error { get; private set; }

        public void SetRequestHeader(string name, string value)
        {
            m_Headers.Add(new KeyValuePair<string, string>(name, value));
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation();
            result = Result.InProgress;
            Task.Run(() => Run(op));
            return op;
        }

        async Task Run(UnityWebRequestAsyncOperation op)
        {
            try
            {
                var handler = new SocketsHttpHandler();
                CertificateHandler check = certificateHandler;
                if (check != null)
                    handler.SslOptions.RemoteCertificateValidationCallback =
                        (sender, cert, chain, errors) => cert != null && check.Validate(cert.GetRawCertData());
                using var client = new HttpClient(handler);
                client.Timeout = timeout > 0 ? TimeSpan.FromSeconds(timeout) : System.Threading.Timeout.InfiniteTimeSpan;
                using var msg = new HttpRequestMessage(new HttpMethod(m_Method), m_Url);
                if (uploadHandler != null) msg.Content = new ByteArrayContent(uploadHandler.data ?? Array.Empty<byte>());
                foreach (var h in m_Headers)
                {
                    if (msg.Content != null && string.Equals(h.Key, "Content-Type", StringComparison.OrdinalIgnoreCase))
                        msg.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(h.Value);
                    else
                        msg.Headers.TryAddWithoutValidation(h.Key, h.Value);
                }
                using HttpResponseMessage response = await client.SendAsync(msg);
                byte[] body = await response.Content.ReadAsByteArrayAsync();
                if (downloadHandler != null) downloadHandler.data = body;
                responseCode = (long)response.StatusCode;
                bool failed = responseCode >= 400;
                error = failed ? $"HTTP/1.1 {responseCode} {response.ReasonPhrase}" : null;
                result = failed ? Result.ProtocolError : Result.Success;
            }
            catch (Exception e)
            {
                responseCode = 0;
                result = Result.ConnectionError;
                error = e is TaskCanceledException ? "Request timeout"
                    : e.InnerException is AuthenticationException ? "Unable to complete SSL connection"
                    : e is HttpRequestException ? "Cannot connect to destination host"
                    : e.Message;
            }
            finally
            {
                op.Finish();
            }
        }

        /// <summary>
        /// Dispose does nothing in this stub. In Unity it frees the request's native object and, by
        /// default, its download and upload handlers.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
