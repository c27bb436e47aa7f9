using System;
using System.Collections;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace AlsaTo.Accounts
{
    public struct BackendResponse
    {
        /// <summary>
        /// HTTP status, or 0 when the server could not be reached at all.
        /// </summary>
        public long status;
        public string body;
        public string error;

        /// <summary>
        /// Only 2xx counts as success. A status of 0 means the server was not reached, so it is
        /// neither Ok nor an HTTP error.
        /// </summary>
        public bool Ok { get { return status >= 200 && status < 300; } }
        public bool Unreachable { get { return status == 0; } }
    }

    /// <summary>
    /// HTTP to the account server as coroutines. Clients carry the session token
    /// from sign-in; shards pass the room key on their private calls. Over https
    /// with a pin configured, only the pinned certificate is trusted.
    /// </summary>
    public sealed class BackendClient
    {
        const string KeyHeader = "X-Server-Key";
        const int TimeoutSeconds = 10;

        readonly string m_Pin;

        public BackendClient(string baseUrl, string pin)
        {
            // A null base URL becomes empty. The trailing slash is trimmed so that BaseUrl +
            // "/path" never has a double slash.
            BaseUrl = (baseUrl ?? "").Trim().TrimEnd('/');
            m_Pin = PinnedCertificate.Normalize(pin);
        }

        public string BaseUrl { get; }

        /// <summary>The session token from sign-in, sent with every call once set.</summary>
        public string Token { get; set; }

        [Serializable]
        class ErrorBody
        {
            public string error;
        }

        /// <summary>
        /// One request. <paramref name="done"/> gets the status (0 when the server
        /// could not be reached), the body, and on failure the server's reason.
        /// </summary>
        public IEnumerator Send(string method, string path, string json, Action<BackendResponse> done,
            string serverKey = null)
        {
            using (var req = new UnityWebRequest(BaseUrl + path, method))
            {
                req.downloadHandler = new DownloadHandlerBuffer();
                if (json != null)
                {
                    req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
                    req.SetRequestHeader("Content-Type", "application/json");
                }
                if (!string.IsNullOrEmpty(Token)) req.SetRequestHeader("Authorization", "Bearer " + Token);
                if (!string.IsNullOrEmpty(serverKey)) req.SetRequestHeader(KeyHeader, serverKey);
                // The pin only applies to https URLs, matched case-insensitively. Plain http, or
                // an empty pin, keeps the default certificate handling.
                if (m_Pin.Length > 0 && BaseUrl.StartsWith("https:", StringComparison.OrdinalIgnoreCase))
                    req.certificateHandler = new PinnedCertificate(m_Pin);
                req.timeout = TimeoutSeconds;

                yield return req.SendWebRequest();

                var r = new BackendResponse
                {
                    status = req.result == UnityWebRequest.Result.ConnectionError ? 0 : req.responseCode,
                    body = req.downloadHandler.text,
                };
                if (!r.Ok)
                {
                    // The server says why in {"error": ...}; otherwise the transport does.
                    ErrorBody e = r.status != 0 ? Parse<ErrorBody>(r.body) : null;
                    r.error = e != null && !string.IsNullOrEmpty(e.error) ? e.error : req.error;
                }
                // The callback runs before the request is disposed. It receives a copy of the
                // struct.
                if (done != null) done(r);
            }
        }

        /// <summary>The body as <typeparamref name="T"/>, or null when it is not one.</summary>
        public static T Parse<T>(string json) where T : class
        {
            // Null or empty text returns null without parsing. Any exception from JsonUtility also
            // ends as null, so callers test for null only.
            if (string.IsNullOrEmpty(json)) return null;
            try
            {
                return JsonUtility.FromJson<T>(json);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
