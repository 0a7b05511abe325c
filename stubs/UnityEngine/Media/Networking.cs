// Stand-in of the Unity engine (not Unity's code): UnityWebRequest and its handlers over HttpClient
// (file:// reads the file). The transfer runs on a Task; isDone flips once the result is published.
// The request operation is yieldable (an AsyncOperation) and awaitable (continues on the
// SynchronizationContext captured at the await).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public partial class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        /// <summary>
        /// Every request here follows redirects up to a fixed 32, with no per-request setting;
        /// Unity exposes redirectLimit on each request, and it defaults to 32.
        /// </summary>
        static readonly HttpClient s_Http = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = true, MaxAutomaticRedirections = 32,
            AutomaticDecompression = DecompressionMethods.All, UseCookies = false,
        }) { Timeout = Timeout.InfiniteTimeSpan };

        readonly Dictionary<string, string> m_Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly object m_Gate = new object();
        readonly TaskCompletionSource<bool> m_Done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        CancellationTokenSource m_Cancel;
        UnityWebRequestAsyncOperation m_Op;
        Task m_Task;
        DownloadHandler m_SentHandler;
        volatile bool m_IsDone, m_Aborted, m_TimedOut;
        Result m_Result = Result.InProgress;
        long m_Length = -1, m_Received;

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        { this.url = url; this.method = method; this.downloadHandler = downloadHandler; this.uploadHandler = uploadHandler; }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET", new DownloadHandlerBuffer(), null);

        /// <summary>POSTs the fields as application/x-www-form-urlencoded.</summary>
        public static UnityWebRequest Post(string uri, Dictionary<string, string> formFields)
        {
            var sb = new StringBuilder();
            if (formFields != null)
                foreach (var kv in formFields)
                {
                    if (sb.Length > 0) sb.Append('&');
                    sb.Append(Uri.EscapeDataString(kv.Key ?? "")).Append('=').Append(Uri.EscapeDataString(kv.Value ?? ""));
                }
            var up = new UploadHandlerRaw(Encoding.UTF8.GetBytes(sb.ToString())) { contentType = "application/x-www-form-urlencoded" };
            return new UnityWebRequest(uri, "POST", new DownloadHandlerBuffer(), up);
        }

        public string url { get; set; }
        public string method { get; set; } = "GET";
        /// <summary>Seconds; 0 waits for ever.</summary>
        public int timeout { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }

        public void SetRequestHeader(string name, string value)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Cannot set a request header with no name");
            m_Headers[name] = value ?? "";
        }

        public bool isDone => m_IsDone;
        public Result result => m_IsDone ? m_Result : Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public ulong downloadedBytes => (ulong)Interlocked.Read(ref m_Received);
        public float downloadProgress
        {
            get
            {
                if (m_IsDone) return 1f;
                long len = Interlocked.Read(ref m_Length);
                return len > 0 ? Math.Min(1f, Interlocked.Read(ref m_Received) / (float)len) : 0f;
            }
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (m_Op != null) throw new InvalidOperationException("UnityWebRequest has already been sent; create a new one");
            m_Op = new UnityWebRequestAsyncOperation(this, SynchronizationContext.Current);
            m_Cancel = new CancellationTokenSource();
            var dh = m_SentHandler = downloadHandler; var up = uploadHandler?.data; var upType = uploadHandler?.contentType;
            var headers = new Dictionary<string, string>(m_Headers, StringComparer.OrdinalIgnoreCase);
            string address = url, verb = string.IsNullOrEmpty(method) ? "GET" : method;
            int seconds = timeout;
            m_Task = Task.Run(() => Run(address, verb, headers, up, upType, dh, seconds, m_Cancel.Token));
            return m_Op;
        }

        async Task Run(string address, string verb, Dictionary<string, string> headers, byte[] body, string bodyType,
                       DownloadHandler dh, int seconds, CancellationToken ct)
        {
            if (seconds > 0) m_Cancel.CancelAfter(TimeSpan.FromSeconds(seconds));
            using var timer = ct.Register(() => { if (!m_Aborted) m_TimedOut = true; });
            try
            {
                if (!Uri.TryCreate(address, UriKind.Absolute, out var u)) { Finish(Result.ConnectionError, "Malformed URL", 0); return; }
                long code;
                if (u.IsFile)
                {
                    string path = u.LocalPath;
                    if (!File.Exists(path)) { Finish(Result.ConnectionError, "Cannot connect to destination host", 0); return; }
                    using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 16, true);
                    await Pump(fs, fs.Length, dh, ct);
                    code = 200;
                }
                else
                {
                    using var msg = new HttpRequestMessage(new HttpMethod(verb), u);
                    if (body != null)
                    {
                        msg.Content = new ByteArrayContent(body);
                        msg.Content.Headers.TryAddWithoutValidation("Content-Type", headers.TryGetValue("Content-Type", out var t) ? t : bodyType ?? "application/octet-stream");
                    }
                    foreach (var h in headers)
                        if (!h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase) && !msg.Headers.TryAddWithoutValidation(h.Key, h.Value))
                            msg.Content?.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    using var resp = await s_Http.SendAsync(msg, HttpCompletionOption.ResponseHeadersRead, ct);
                    code = (long)resp.StatusCode;
                    responseCode = code;
                    using var st = await resp.Content.ReadAsStreamAsync(ct);
                    await Pump(st, resp.Content.Headers.ContentLength ?? -1, dh, ct);
                    if (code >= 400)
                    {
                        dh?.Complete();
                        Finish(Result.ProtocolError, $"HTTP/{resp.Version.Major}.{resp.Version.Minor} {code} {resp.ReasonPhrase}".TrimEnd(), code);
                        return;
                    }
                }
                string bad = null;
                try { bad = dh?.Complete(); } catch (Exception e) { bad = e.Message; }
                if (bad != null) Finish(Result.DataProcessingError, bad, code);
                else Finish(Result.Success, null, code);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            { Finish(Result.ConnectionError, m_Aborted ? "Request aborted" : "Request timeout", responseCode); }
            catch (HttpRequestException e)
            {
                Finish(Result.ConnectionError, e.HttpRequestError switch
                {
                    HttpRequestError.NameResolutionError => "Cannot resolve destination host",
                    HttpRequestError.SecureConnectionError => "Unable to complete SSL connection",
                    HttpRequestError.ConnectionError => "Cannot connect to destination host",
                    _ => e.Message,
                }, responseCode);
            }
            catch (Exception e) { Finish(responseCode > 0 ? Result.DataProcessingError : Result.ConnectionError, e.Message, responseCode); }
        }

        async Task Pump(Stream st, long length, DownloadHandler dh, CancellationToken ct)
        {
            Interlocked.Exchange(ref m_Length, length);
            dh?.Begin(length);
            var buf = new byte[1 << 16];
            int n;
            while ((n = await st.ReadAsync(buf, 0, buf.Length, ct)) > 0)
            {
                dh?.Receive(buf, n);
                Interlocked.Add(ref m_Received, n);
            }
        }

        // Publishes the outcome once; later calls (a transfer ending after Abort) are ignored.
        void Finish(Result r, string err, long code)
        {
            lock (m_Gate)
            {
                if (m_IsDone) return;
                if (r != Result.Success && r != Result.ProtocolError && r != Result.DataProcessingError) m_SentHandler?.Aborted();
                m_Result = r; error = err; responseCode = code;
                m_IsDone = true;
            }
            m_Done.TrySetResult(true);
            m_Op?.Publish();
        }

        internal Task Completion => m_Done.Task;

        /// <summary>Stops the transfer; the request ends at once with ConnectionError "Request aborted".</summary>
        public void Abort()
        {
            if (m_Op == null || m_IsDone) return;
            m_Aborted = true;
            try { m_Cancel.Cancel(); } catch (ObjectDisposedException) { }
            try { m_Task?.Wait(2000); } catch { }
            Finish(Result.ConnectionError, "Request aborted", responseCode);
        }

        public void Dispose()
        {
            if (m_Op != null && !m_IsDone) Abort();
            // Both handlers are always disposed in this stub. Unity disposes them only while
            // disposeDownloadHandlerOnDispose and disposeUploadHandlerOnDispose are true, which is
            // their default.
            downloadHandler?.Dispose();
            uploadHandler?.Dispose();
        }
    }

    public partial class UnityWebRequestAsyncOperation : AsyncOperation
    {
        readonly UnityWebRequest m_Request;
        readonly SynchronizationContext m_Context;
        internal UnityWebRequestAsyncOperation(UnityWebRequest request, SynchronizationContext context) { m_Request = request; m_Context = context; }

        internal void Publish() => SetDone();

        public Awaiter GetAwaiter() => new Awaiter(this);

        public readonly struct Awaiter : INotifyCompletion
        {
            readonly UnityWebRequestAsyncOperation m_Op;
            internal Awaiter(UnityWebRequestAsyncOperation op) { m_Op = op; }
            public bool IsCompleted => m_Op.m_Request.isDone;
            public UnityWebRequestAsyncOperation GetResult() => m_Op;
            public void OnCompleted(Action continuation)
            {
                var ctx = SynchronizationContext.Current;
                m_Op.m_Request.Completion.ContinueWith(_ =>
                {
                    if (ctx != null) ctx.Post(k => ((Action)k)(), continuation); else continuation();
                }, TaskScheduler.Default);
            }
        }
    }

    public abstract partial class DownloadHandler : IDisposable
    {
        public byte[] data => GetData();
        public string text => GetText();
        protected virtual byte[] GetData() => null;
        /// <summary>
        /// This stub always decodes text as UTF-8 and returns null when GetData gives null. Unity
        /// picks the encoding from the charset in the response's Content-Type and returns an empty
        /// string when there is no data.
        /// </summary>
        protected virtual string GetText() { var d = GetData(); return d == null ? null : Encoding.UTF8.GetString(d); }
        // Transfer hooks, called on the request's worker thread.
        internal virtual void Begin(long contentLength) { }
        internal virtual void Receive(byte[] chunk, int count) { }
        /// <summary>Returns an error text when the received data can't be used.</summary>
        internal virtual string Complete() => null;
        internal virtual void Aborted() { }
        public virtual void Dispose() { }
    }

    public partial class DownloadHandlerBuffer : DownloadHandler
    {
        readonly MemoryStream m_Data = new MemoryStream();
        internal override void Receive(byte[] chunk, int count) { lock (m_Data) m_Data.Write(chunk, 0, count); }
        protected override byte[] GetData() { lock (m_Data) return m_Data.ToArray(); }
    }

    public partial class DownloadHandlerFile : DownloadHandler
    {
        readonly string m_Path;
        FileStream m_File;
        public bool removeFileOnAbort { get; set; }
        public DownloadHandlerFile(string path) { m_Path = Path.GetFullPath(path); }
        internal override void Begin(long contentLength)
        {
            var dir = Path.GetDirectoryName(m_Path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            lock (this) m_File = new FileStream(m_Path, FileMode.Create, FileAccess.Write, FileShare.Read);
        }
        internal override void Receive(byte[] chunk, int count) { lock (this) m_File?.Write(chunk, 0, count); }
        internal override string Complete() { Close(); return null; }
        internal override void Aborted()
        {
            Close();
            if (removeFileOnAbort) try { File.Delete(m_Path); } catch { }
        }
        void Close() { lock (this) { m_File?.Dispose(); m_File = null; } }
        public override void Dispose() => Close();
    }

    /// <summary>Receives a sound file and decodes it (WAV, OGG Vorbis, MP3) into an AudioClip.</summary>
    public sealed partial class DownloadHandlerAudioClip : DownloadHandler
    {
        readonly MemoryStream m_Bytes = new MemoryStream();
        readonly string m_Name;
        readonly AudioType m_Type;
        AudioDecode.Pcm m_Pcm;
        AudioClip m_Clip;
        /// <summary>
        /// streamAudio is stored but ignored: the clip is decoded only after the whole file has
        /// arrived, in Complete. In Unity, streamAudio makes the clip play while the file is still
        /// downloading.
        /// </summary>
        public bool streamAudio { get; set; }
        public DownloadHandlerAudioClip(string url, AudioType audioType)
        {
            m_Type = audioType;
            try { m_Name = Path.GetFileNameWithoutExtension(new Uri(url).LocalPath); } catch { m_Name = ""; }
        }
        internal override void Receive(byte[] chunk, int count) { lock (m_Bytes) m_Bytes.Write(chunk, 0, count); }
        protected override byte[] GetData() { lock (m_Bytes) return m_Bytes.ToArray(); }
        internal override string Complete()
        {
            try { m_Pcm = AudioDecode.Decode(GetData(), m_Type); return null; }
            catch (Exception e) { return "Failed to decode audio: " + e.Message; }
        }
        public AudioClip audioClip
        {
            get
            {
                if (m_Clip is null && m_Pcm != null) m_Clip = new AudioClip(m_Name, m_Pcm.data, m_Pcm.channels, m_Pcm.frequency);
                return m_Clip;
            }
        }
        public static AudioClip GetContent(UnityWebRequest www) =>
            www?.downloadHandler is DownloadHandlerAudioClip h ? h.audioClip
            : throw new InvalidOperationException("GetContent: the request has no DownloadHandlerAudioClip");
    }

    public abstract partial class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }
        public string contentType { get; set; }
        public virtual void Dispose() { }
    }

    public partial class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }

    public static partial class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new UnityWebRequest(uri, "GET", new DownloadHandlerAudioClip(uri, audioType), null);
    }
}
