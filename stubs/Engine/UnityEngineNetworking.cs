// Plain stand-in of Unity's web-request API that src/ calls (the engine can't be had here): real HTTP
// over HttpClient, its end reported on the frame loop's thread as the engine does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    /// <summary>
    /// SendWebRequest starts Send on the thread pool. Send posts the stored headers and form, sets
    /// responseCode, and streams the body through the download handler's Receive into memory, or
    /// into a file for DownloadHandlerFile. Progress is the bytes received over Content-Length,
    /// when that is known. Abort cancels the request's token, and the aborted flag keeps Send's
    /// catch from overwriting the abort's error. isDone and the operation's completion are set only
    /// in the callback posted to EngineHost.Context, on every path out of Send.
    /// </summary>
    public class DownloadHandler : IDisposable
    {
        protected MemoryStream buffer = new MemoryStream();
        public byte[] data => buffer.ToArray();
        public string text => Encoding.UTF8.GetString(data);
        protected virtual Stream Open() => buffer;

        internal async Task Receive(Stream body, long? length, Action<float> progress, CancellationToken cancel)
        {
            var target = Open();
            try
            {
                var chunk = new byte[16384];
                long received = 0;
                int n;
                while ((n = await body.ReadAsync(chunk, 0, chunk.Length, cancel)) > 0)
                {
                    await target.WriteAsync(chunk, 0, n, cancel);
                    received += n;
                    if (length > 0) progress((float)received / length.Value);
                }
                progress(1);
            }
            finally { if (target != buffer) target.Dispose(); }
        }

        public void Dispose() { }
    }

    public class DownloadHandlerBuffer : DownloadHandler { }

    /// <summary>Writes the answer's body straight to the file at its path.</summary>
    public class DownloadHandlerFile : DownloadHandler
    {
        readonly string path;
        public DownloadHandlerFile(string path) { this.path = path; }

        protected override Stream Open()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            return File.Create(path);
        }
    }

    public class DownloadHandlerTexture : DownloadHandler
    {
        /// <summary>A texture of the PNG's own size, read from its header; other data gives the engine's 8 by 8 error texture.</summary>
        public Texture2D texture
        {
            get
            {
                var d = data;
                bool png = d.Length >= 24 && d[1] == 'P' && d[2] == 'N' && d[3] == 'G';
                return png ? new Texture2D(BigEndian(d, 16), BigEndian(d, 20)) : new Texture2D(8, 8);
            }
        }

        static int BigEndian(byte[] d, int at) => d[at] << 24 | d[at + 1] << 16 | d[at + 2] << 8 | d[at + 3];
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) => new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerTexture() };
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        static readonly HttpClient client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        readonly string url, method;
        readonly Dictionary<string, string> headers = new Dictionary<string, string>();
        readonly CancellationTokenSource cancel = new CancellationTokenSource();
        HttpContent content;
        volatile bool aborted;

        public DownloadHandler downloadHandler { get; set; }
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public bool isNetworkError { get; private set; }
        public bool isHttpError => responseCode >= 400;
        public bool isDone { get; private set; }
        public float downloadProgress { get; private set; }

        public UnityWebRequest(string url) : this(url, "GET") { }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };

        public static UnityWebRequest Post(string uri, WWWForm form) => new UnityWebRequest(uri, "POST")
        {
            downloadHandler = new DownloadHandlerBuffer(),
            content = new FormUrlEncodedContent(form.fields),
        };

        public void SetRequestHeader(string name, string value) => headers[name] = value;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation();
            Task.Run(() => Send(op));
            return op;
        }

        async Task Send(UnityWebRequestAsyncOperation op)
        {
            try
            {
                var request = new HttpRequestMessage(new HttpMethod(method), url) { Content = content };
                foreach (var h in headers) request.Headers.TryAddWithoutValidation(h.Key, h.Value);
                using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel.Token);
                responseCode = (long)response.StatusCode;
                if (!response.IsSuccessStatusCode) error = "HTTP/1.1 " + responseCode + " " + response.ReasonPhrase;
                using var body = await response.Content.ReadAsStreamAsync(cancel.Token);
                if (downloadHandler != null)
                    await downloadHandler.Receive(body, response.Content.Headers.ContentLength, p => downloadProgress = p, cancel.Token);
            }
            catch (Exception e)
            {
                if (!aborted) { isNetworkError = true; error = e.Message; }
            }
            EngineHost.Context.Post(_ => { isDone = true; op.Complete(); }, null);
        }

        /// <summary>Ends the request at once as a network error.</summary>
        public void Abort()
        {
            aborted = true;
            isNetworkError = true;
            error = "Request aborted";
            cancel.Cancel();
        }

        /// <summary>
        /// Empty here, so a request still running goes on and its handler stays readable, unlike
        /// Unity, whose Dispose frees the request's resources and, by default, its download
        /// handler.
        /// </summary>
        public void Dispose() { }
    }
}
