/*
 * Sends HTTP requests through HttpWebRequest and wraps the response, or a synthetic one, in
 * HttpResult. Callers fill in a Params object, optionally with a Content body, and call
 * QueryAsync, GetAsync or PostAsync. The request path builds the URL and may resolve the host
 * through the static DnsProvider. It then lets an IAuthProvider sign the request from a hash of
 * the body, writes the body and waits for the response under a timeout. Cancellation by the
 * caller's token surfaces as OperationCanceledException; failures other than cancellation become
 * an HttpResult with a synthetic status code, and each caught failure is reported through
 * HttpFailure.Notify.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Text;
using System.Linq;

namespace Base
{
    /// <summary>
    /// Holds either a live HttpWebResponse or an in-memory UTF-8 body with a chosen status code.
    /// ResponseUri, Headers, ContentLength and ContentType read through _resp, so they are only
    /// usable on a result built from a response.
    /// </summary>
    public class HttpResult : IDisposable
    {
        public int StatusCode { get; private set; }
        public Uri ResponseUri { get { return _resp.ResponseUri; } }
        public WebHeaderCollection Headers { get { return _resp.Headers; } }
        public long ContentLength { get { return _resp.ContentLength; } }
        public String ContentType { get { return _resp.ContentType; } }

        public HttpResult(HttpWebResponse resp)
        {
            StatusCode = (int)resp.StatusCode;
            _resp = resp;
            // The stream is kept in _stream so that Dispose can close it.
            _stream = resp.GetResponseStream();
        }

        public HttpResult(String content, int statuscode)
        {
            StatusCode = statuscode;
            _resp = null;
            _stream = new MemoryStream(Encoding.UTF8.GetBytes(content));
        }

        /// <summary>
        /// A live response is asked for its stream again; a synthetic result returns its one
        /// MemoryStream. The readers below consume and close that stream, so a result's body can be
        /// read once.
        /// </summary>
        public Stream GetStream()
        {
            if (_resp != null)
                return _resp.GetResponseStream();
            return _stream;
        }

        /// <summary>
        /// Reads the whole body into a ByteBuffer on a pool thread and wraps any failure in
        /// IOException.
        /// </summary>
        public async Task<ByteBuffer> GetByteBufferAsync(CancellationToken ct = new CancellationToken())
        {
            try
            {
                return await Task.Run(() =>
                {
                    return ByteBuffer.FromStream(GetStream());
                });
            }
            catch (Exception ex)
            {
                throw new IOException("Failed while reading web response stream", ex);
            }
        }

        /// <summary>
        /// StreamReader decodes as UTF-8 unless a byte order mark says otherwise, and disposing it
        /// closes the response stream.
        /// </summary>
        public async Task<String> GetStringAsync()
        {
            try
            {
                using (var r = new StreamReader(GetStream()))
                {
                    return await r.ReadToEndAsync();
                }
            }
            catch (Exception ex)
            {
                throw new IOException("Failed while reading web response stream", ex);
            }
        }

        /// <summary>
        /// Invalid JSON, or JSON that is not an object and so fails the cast, comes back as
        /// FormatException. Read errors stay IOException because they happen before the try.
        /// </summary>
        public async Task<JDictionary> GetJDictionaryAsync()
        {
            var s = await GetStringAsync();
            try
            {
                return (JDictionary)JSON.JsonDecode(s);
            }
            catch (Exception ex)
            {
                throw new System.FormatException("Failed while parsing JDictionary from web response stream", ex);
            }
        }

        /// <summary>
        /// Same as GetJDictionaryAsync, but the body must decode to a JSON array.
        /// </summary>
        public async Task<JList> GetJListAsync()
        {
            var s = await GetStringAsync();
            try
            {
                return (JList)JSON.JsonDecode(s);
            }
            catch (Exception ex)
            {
                throw new System.FormatException("Failed while parsing JList from web response stream", ex);
            }
        }

        /// <summary>
        /// Interlocked.Exchange takes each field exactly once, so repeated or concurrent Dispose
        /// calls release each object at most once; errors while disposing are swallowed.
        /// </summary>
        public void Dispose()
        {
            HttpWebResponse resp = Interlocked.Exchange(ref _resp, null);
            Stream stream = Interlocked.Exchange(ref _stream, null);
            if (resp != null) { try { resp.Dispose(); } catch { } }
            if (stream != null) { try { stream.Dispose(); } catch { } }
        }

        HttpWebResponse _resp;
        Stream _stream;
    }

    public class EasyHttp
    {
        public enum HttpMethod
        {
            Post,
            Put,
            Get,
            Delete,
            Head,
        }

        /// <summary>
        /// GetContentHash receives the body, or an empty stream when there is none. Its result goes
        /// to Authorize with the upper-case method, the URL including its query string, and the
        /// content type, and Authorize adds headers through set_header.
        /// </summary>
        public interface IAuthProvider
        {
            Boolean Authorize(String method, String url, String contenthash, String contenttype, Action<String, String> set_header);
            String GetContentHash(Stream s);
        }

        /// <summary>
        /// Failure is a shared instance with every property at its default, so IsSuccess is false.
        /// </summary>
        public sealed class DnsResult
        {
            public Boolean IsSuccess { get; set; }
            public System.Net.IPAddress Address { get; set; }
            public DateTime Expiration { get; set; }
            public String Info { get; set; }

            public static readonly DnsResult Failure = new DnsResult();
        }

        public interface IDnsProvider
        {
            Task<DnsResult> Query(String hostname, CancellationToken canceltoken = default(CancellationToken));
        }

        /// <summary>
        /// When set, host names that aren't IP literals are resolved through it before each
        /// request; a failed lookup leaves the URL unchanged.
        /// </summary>
        public static IDnsProvider DnsProvider { get; set; }

        /// <summary>
        /// Process-wide counter, incremented atomically, that tags each request's log lines.
        /// </summary>
        static long _request_id = 0;

        /// <summary>
        /// Settings for one request; members left null are not applied. StartOffset -1 sends no
        /// Range header, TimeOut null picks a default by method, and the constructor turns Trace
        /// on, which logs timings and failures.
        /// </summary>
        public class Params
        {
            public String Url { get; set; }
            public Dictionary<String, String> UrlQueryString { get; set; }
            public Dictionary<String, String> Headers { get; set; }
            public Content Content { get; set; }
            public String AcceptType { get; set; }
            public String Authorization { get; set; }
            public DateTime? Date { get; set; }
            public String UserAgent { get; set; }
            public CookieContainer CookieJar { get; set; }
            public bool AllowGzipCompression { get; set; } = true;
            public bool KeepAlive { get; set; } = true;
            public long StartOffset { get; set; } = -1;
            public TimeSpan? TimeOut { get; set; }
            public bool Trace { get; set; }
            public bool DisableProxy { get; set; }
            public System.Net.Cache.RequestCachePolicy CachePolicy { get; set; }
            public int? MinConnectionLimit { get; set; }

            public Params()
            {
                Trace = true;
            }
        }

        /// <summary>
        /// Runs the whole request on a pool thread, so even the synchronous setup before the first
        /// await stays off the caller's thread.
        /// </summary>
        public static Task<HttpResult> QueryAsync(HttpMethod method, Params p, CancellationToken canceltoken = default(CancellationToken), IAuthProvider auth = null)
        {
            return Task.Run(() => { return QueryAsyncInternal(method, p, canceltoken, auth); });
        }

        /// <summary>
        /// Returns an HttpResult for every outcome except cancellation, which surfaces as
        /// OperationCanceledException.
        /// </summary>
        static async Task<HttpResult> QueryAsyncInternal(HttpMethod method, Params p, CancellationToken canceltoken = default(CancellationToken), IAuthProvider auth = null)
        {
            var request_id = Interlocked.Increment(ref _request_id);

            // POST and PUT get 600 seconds and every other method 120, unless Params.TimeOut is
            // set.
            var defaulttimeout = method == HttpMethod.Post || method == HttpMethod.Put ? TimeSpan.FromSeconds(600) : TimeSpan.FromSeconds(120);
            var timeout = p.TimeOut.HasValue ? p.TimeOut.Value : defaulttimeout;

            // The timeout starts here, so the DNS lookup, body hashing and upload all count
            // against it.
            using var timeout_cts = new CancellationTokenSource(timeout);
            var timer = new System.Diagnostics.Stopwatch();
            timer.Start();
            // Gives logging and HttpFailure a value if the code fails before the URL is read.
            var url = "<<Unassigned>>";

            try
            {
                url = p.Url;

                if (p.UrlQueryString != null)
                {
                    var querystrs = p.UrlQueryString.Where(x => x.Key != null && x.Value != null).ToList();
                    if (querystrs.Count > 0)
                    {
                        if (url.IndexOf("?") >= 0)
                            url += "&";
                        else
                            url += "?";
                        url += string.Join("&", querystrs.Select(x => string.Format("{0}={1}", Utils.UrlEncode(x.Key), Utils.UrlEncode(x.Value))));
                    }
                }

                Uri uri;

                try
                {
                    uri = new Uri(url);
                }
                catch (Exception e)
                {
                    if (p.Trace)
                        Log.WriteError("[easyhttp] error parsing url: {0}\n{1}", url, e);
                    // The rethrown error lands in the general catch below and becomes a 999
                    // result.
                    throw;
                }

                string overrideHost = null;
                IPAddress addr;

                // The lookup is skipped when the host is already an IP address. On success the
                // request goes to the resolved address, and req.Host later puts the original
                // authority, host and port, back into the Host header.
                if (DnsProvider != null && !IPAddress.TryParse(uri.Host, out addr))
                {
                    var dns = await DnsProvider.Query(uri.Host, canceltoken);

                    if (dns.IsSuccess)
                    {
                        overrideHost = uri.Authority;
                        uri = new UriBuilder(uri) { Host = dns.Address.ToString() }.Uri;
                    }
                }

                // Service points are shared per endpoint across the application, so this setup
                // affects every later request there. The limit is only ever raised: to
                // MinConnectionLimit, or to 4 by default.
                var sp = ServicePointManager.FindServicePoint(uri);
                int oldlimit = sp.ConnectionLimit;
                int newlimit = p.MinConnectionLimit ?? 4;
                if (oldlimit < newlimit)
                    sp.ConnectionLimit = newlimit;

                // Turns off the Expect: 100-continue handshake, so bodies go out without waiting
                // for the server. Idle connections close after 30 seconds, and pooled ones are
                // recycled after 5 minutes.
                sp.Expect100Continue = false;
                sp.MaxIdleTime = 30000; /* ms */
                sp.ConnectionLeaseTimeout = 5 * 60000; /* ms */

                canceltoken.ThrowIfCancellationRequested();

                var req = (HttpWebRequest)WebRequest.Create(uri);

                // The body is copied into memory just to hash it and is written again for the
                // send, so Content.CopyToStreamAsync must be repeatable. Authorize gets the URL
                // from before any DNS rewrite.
                if (auth != null)
                {
                    var contenttype = "";

                    if (p.Content != null)
                    {
                        // The lookup is case-sensitive, so only the exact key Content-Type is
                        // seen, and a null value counts as empty.
                        contenttype = p.Content.Headers.TryGetValue("Content-Type", out var ct) ? ct ?? "" : "";

                        using (var ms = new MemoryStream())
                        {
                            await p.Content.CopyToStreamAsync(ms);
                            ms.Position = 0;
                            var contenthash = auth.GetContentHash(ms);
                            auth.Authorize(method.ToString().ToUpperInvariant(), url, contenthash, contenttype, (hdr, val) => { req.Headers.Add(hdr, val); });
                        }
                    }
                    else
                    {
                        // With no body, the hash is taken over an empty stream and the content
                        // type is empty.
                        var contenthash = auth.GetContentHash(new MemoryStream());
                        auth.Authorize(method.ToString().ToUpperInvariant(), url, contenthash, contenttype, (hdr, val) => { req.Headers.Add(hdr, val); });
                    }
                }

                // The timeout aborts the request only while no response has arrived, while the
                // caller's token aborts at any time. Both registrations end with this block, so
                // neither covers reading the returned body.
                using (timeout_cts.Token.Register(() => { if (!req.HaveResponse) { req.Abort(); } }))
                using (canceltoken.Register(() => { req.Abort(); }))
                {
                    // Upper-cases the enum name, for example Post becomes POST.
                    req.Method = method.ToString().ToUpper();
                    req.KeepAlive = p.KeepAlive;

                    if (p.DisableProxy)
                        req.Proxy = null;
                    if (p.CachePolicy != null)
                        req.CachePolicy = p.CachePolicy;
                    if (p.AllowGzipCompression)
                        req.AutomaticDecompression = DecompressionMethods.GZip;

                    if (overrideHost != null)
                        req.Host = overrideHost;

                    req.UserAgent = p.UserAgent ?? DefaultUserAgent;

                    if (p.CookieJar != null)
                        req.CookieContainer = p.CookieJar;

                    if (p.Authorization != null)
                        req.Headers.Add("Authorization", p.Authorization);

                    if (p.Date.HasValue)
                        req.Date = p.Date.Value;

                    if (p.AcceptType != null)
                        req.Accept = p.AcceptType;

                    // StartOffset n adds a Range header from byte n to the end.
                    if (p.StartOffset >= 0)
                        req.AddRange(p.StartOffset);

                    if (p.Headers != null)
                    {
                        foreach (var kvp in p.Headers)
                        {
                            // Headers with a null key or value are skipped. WebHeaderCollection
                            // throws for headers that HttpWebRequest manages through properties,
                            // and that error becomes a 999 result.
                            if (kvp.Key != null && kvp.Value != null)
                                req.Headers.Add(kvp.Key, kvp.Value);
                        }
                    }

                    if (p.Content != null)
                    {
                        if (p.Content.Headers != null)
                        {
                            foreach (var kvp in p.Content.Headers)
                            {
                                if (kvp.Key != null && kvp.Value != null)
                                {
                                    // Content-Type and Content-Length have to go through request
                                    // properties, so they are matched case-insensitively.
                                    // Content.ContentLength keeps the Content-Length header in
                                    // step with the body size, so the request can declare it
                                    // before the body is written.
                                    switch (kvp.Key.ToLower())
                                    {
                                        case "content-type":
                                            req.ContentType = kvp.Value;
                                            break;
                                        case "content-length":
                                            req.ContentLength = Convert.ToInt64(kvp.Value);
                                            break;
                                        default:
                                            req.Headers.Add(kvp.Key, kvp.Value);
                                            break;
                                    }
                                }
                            }
                        }

                        canceltoken.ThrowIfCancellationRequested();

                        // Disposing the request stream finishes the upload before the response is
                        // requested.
                        using (var requestStream = await Task<Stream>.Factory.FromAsync(req.BeginGetRequestStream, req.EndGetRequestStream, req))
                        {
                            await p.Content.CopyToStreamAsync(requestStream);
                        }
                    }
                    else
                    {
                        // POST and PUT without a body still send Content-Length: 0.
                        if (method == HttpMethod.Post || method == HttpMethod.Put)
                            req.ContentLength = 0;
                    }

                    canceltoken.ThrowIfCancellationRequested();

                    // HttpWebRequest reports error statuses as WebException with the response
                    // attached; the catch below turns that back into an ordinary result.
                    var result = new HttpResult((HttpWebResponse)await Task<WebResponse>.Factory.FromAsync(req.BeginGetResponse, req.EndGetResponse, req));

                    timer.Stop();
                    if (p.Trace)
                        Log.WriteDebug("[easyhttp] [{0}] {1} to {2} returned after {3} ms, status code: {4}", request_id, req.Method, url, timer.ElapsedMilliseconds, result.StatusCode);

                    return result;
                }
            }
            catch (OperationCanceledException ex)
            {
                // Cancellation seen before the request is aborted, such as a token already
                // cancelled at a ThrowIfCancellationRequested check, is reported and rethrown
                // unchanged.
                HttpFailure.Notify(url, ex);
                throw;
            }
            catch (WebException wex)
            {
                HttpFailure.Notify(url, wex);

                // An abort caused by the caller's token shows up as WebException and is turned
                // back into OperationCanceledException tied to that token.
                if (canceltoken.IsCancellationRequested)
                {
                    if (p.Trace)
                        Log.WriteDebug("[easyhttp] [{3}] {0} to {1} canceled after {2} ms", method.ToString().ToUpper(), url, timer.ElapsedMilliseconds, request_id);

                    throw new OperationCanceledException(wex.Message, wex, canceltoken);
                }

                // A timeout doesn't throw. When the timeout token fired, or the transport reports
                // a timeout or a cancelled request, the result is synthetic, with status 998 and a
                // short message as its body.
                if (timeout_cts.IsCancellationRequested || wex.Status == WebExceptionStatus.Timeout || wex.Status == WebExceptionStatus.RequestCanceled)
                {
                    if (p.Trace)
                        Log.WriteDebug("[easyhttp] [{3}] {0} to {1} timed out after {2} ms", method.ToString().ToUpper(), url, timer.ElapsedMilliseconds, request_id);

                    return new HttpResult("Request canceled due to timeout", 998);
                }
                else if (wex.Response != null)
                {
                    // Error statuses such as 404 or 500 arrive here with their response and are
                    // returned like a success.
                    var result = new HttpResult((HttpWebResponse)wex.Response);
                    if (p.Trace)
                        Log.WriteDebug("[easyhttp] [{4}] {0} to {1} returned after {2} ms, status code: {3}", method.ToString().ToUpper(), url, timer.ElapsedMilliseconds, result.StatusCode, request_id);
                    return result;
                }
                else
                {
                    if (p.Trace)
                        Log.WriteWarning($"[easyhttp] [{request_id}] {method.ToString()} {url} web exception without response: {wex.Message} {wex.InnerException?.Message}");
                    // A WebException without any response, such as a failed connection, gives
                    // status 999 with the exception text as the body.
                    return new HttpResult(wex.ToString(), 999);
                }
            }
            catch (Exception ex)
            {
                // Any other failure also becomes a 999 result rather than an exception: a bad URL,
                // an exception from the DNS or auth provider, or a rejected header.
                if (p.Trace)
                    Log.WriteWarning("[easyhttp] " + method.ToString() + " " + url + " exception: " + ex.Message);
                HttpFailure.Notify(url, ex);
                return new HttpResult(ex.ToString(), 999);
            }
        }

        public static async Task<HttpResult> GetAsync(Params p, CancellationToken token = default(CancellationToken), IAuthProvider auth = null)
        {
            return await QueryAsync(HttpMethod.Get, p, token, auth);
        }

        public static async Task<HttpResult> PostAsync(Params p, CancellationToken token = default(CancellationToken), IAuthProvider auth = null)
        {
            return await QueryAsync(HttpMethod.Post, p, token, auth);
        }

        /// <summary>
        /// count -1 means from offset to the end of buf. Example: a 10-byte array with offset 4
        /// sends bytes 4 to 9, so count is 6. The array is referenced, not copied.
        /// </summary>
        public static Content ContentFromBytes(byte[] buf, int offset = 0, int count = -1, String contenttype = null)
        {
            if (count == -1)
                count = buf.Length - offset;
            return new BytesContent(buf, offset, count, contenttype);
        }

        public static Content ContentFromString(String str, String contenttype = null)
        {
            // Encoding.UTF8.GetBytes adds no byte order mark.
            return ContentFromBytes(Encoding.UTF8.GetBytes(str), contenttype: contenttype);
        }

        public static Content ContentFromStream(Stream s, String contenttype = null)
        {
            return new StreamContent(s, contenttype);
        }

        /// <summary>
        /// Each key and value is percent-encoded with Uri.EscapeDataString, and the pairs are
        /// joined by &amp;. Example: {a: "1 2", b: "x"} gives a=1%202&amp;b=x.
        /// </summary>
        public static Content ContentFromPostForm(IEnumerable<KeyValuePair<string, string>> vals)
        {
            var sb = new StringBuilder();
            foreach (var v in vals)
            {
                if (sb.Length > 0)
                    sb.Append('&');
                sb.AppendFormat("{0}={1}", Uri.EscapeDataString(v.Key), Uri.EscapeDataString(v.Value));
            }
            return ContentFromString(sb.ToString(), contenttype: "application/x-www-form-urlencoded");
        }

        /// <summary>
        /// Takes alternating keys and values; an odd count throws, and a pair with a null on either
        /// side is dropped. Example: ("a", "1", "b", null) sends only a=1.
        /// </summary>
        public static Content ContentFromPostForm(params String[] p)
        {
            if (p.Length % 2 != 0)
                throw new Exception("passed odd number of args");

            var pairs = new List<KeyValuePair<string, string>>();

            for (var i = 0; i < p.Length; i += 2)
            {
                if (p[i] != null && p[i + 1] != null)
                    pairs.Add(new KeyValuePair<string, string>(p[i], p[i + 1]));
            }

            return ContentFromPostForm(pairs);
        }

        public static Content ContentFromJSON(JDictionary j)
        {
            return ContentFromString(j.ToOneLine(), "application/json");
        }

        public static string DefaultUserAgent = "Zalsabex";

        /// <summary>
        /// Base class for request bodies; a subclass writes itself to a stream and may set
        /// ContentLength. CopyToStreamAsync may run twice per request, once for the auth hash and
        /// once for the send, so it must write the same bytes each time.
        /// </summary>
        public abstract class Content
        {
            protected Content(String contenttype = null)
            {
                Headers = new Dictionary<string, string>();
                if (contenttype != null)
                    Headers["Content-Type"] = contenttype;
            }
            public abstract Task CopyToStreamAsync(Stream dest);
            public long? ContentLength
            {
                get
                {
                    return _contentlength;
                }
                // Setting null removes the header. A value is written as a decimal string, which
                // QueryAsyncInternal parses back into req.ContentLength.
                protected set
                {
                    _contentlength = value;
                    if (_contentlength == null)
                        Headers.Remove("Content-Length");
                    else
                        Headers["Content-Length"] = _contentlength.Value.ToString();
                }
            }
            long? _contentlength;
            public Dictionary<String, String> Headers { get; set; }
        };

        /// <summary>
        /// A body made of parts, each written with its own headers between boundary lines. This
        /// class does not set ContentLength.
        /// </summary>
        public class MultiPartContent : Content, IEnumerable<Content>
        {
            public MultiPartContent(String contenttype = null) : base()
            {
                // Format "N" gives 32 hex digits without hyphens, and the value is quoted in the
                // Content-Type header.
                _boundary = Guid.NewGuid().ToString("N");
                // Uses a fresh GUID as the boundary.
                Headers["Content-Type"] = string.Format("{0}; boundary=\"{1}\"", contenttype ?? "multipart/mixed", _boundary);
            }

            public void Add(Content content)
            {
                _contents.Add(content);
            }

            public void Remove(Content content)
            {
                _contents.Remove(content);
            }

            public void RemoveAt(int idx)
            {
                _contents.RemoveAt(idx);
            }

            public Content this[int idx]
            {
                get { return _contents[idx]; }
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }

            public IEnumerator<Content> GetEnumerator()
            {
                return _contents.GetEnumerator();
            }

            /// <summary>
            /// For each part it writes CRLF, --boundary, CRLF, each header as Name: value plus
            /// CRLF, a blank line, and then the part's body. After the last part it writes CRLF
            /// --boundary-- CRLF. Example with boundary B and one part with header X: 1 and body
            /// hi: \r\n--B\r\nX: 1\r\n\r\nhi\r\n--B--\r\n. With zero parts only the closing line is
            /// written.
            /// </summary>
            public override async Task CopyToStreamAsync(Stream dest)
            {
                var sb = new StringBuilder();

                foreach (var c in _contents)
                {
                    sb.AppendFormat("\r\n--{0}\r\n", _boundary);
                    foreach (var h in c.Headers)
                    {
                        sb.AppendFormat("{0}: {1}\r\n", h.Key, h.Value);
                    }
                    sb.Append("\r\n");
                    var b = Encoding.UTF8.GetBytes(sb.ToString());
                    await dest.WriteAsync(b, 0, b.Length);
                    await c.CopyToStreamAsync(dest);
                    // Cleared so that the next part's preamble starts empty.
                    sb.Clear();
                }

                sb.AppendFormat("\r\n--{0}--\r\n", _boundary);
                var bb = Encoding.UTF8.GetBytes(sb.ToString());
                await dest.WriteAsync(bb, 0, bb.Length);
            }

            private String _boundary;
            private List<Content> _contents = new List<Content>();
        }

        public class MultiPartFormContent : MultiPartContent
        {
            public MultiPartFormContent(string contenttype = "multipart/form-data") : base(contenttype)
            {
            }

            /// <summary>
            /// Sets Content-Disposition on the part, overwriting any earlier one; the name is not
            /// quoted but the filename is. Example: name f and filename a.txt give form-data;
            /// name=f; filename="a.txt".
            /// </summary>
            public void Add(Content content, string name, string filename = null)
            {
                if (filename == null)
                    content.Headers["Content-Disposition"] = String.Format("form-data; name={0}", name);
                else
                    content.Headers["Content-Disposition"] = String.Format("form-data; name={0}; filename=\"{1}\"", name, filename);
                Add(content);
            }
        };

        class StreamContent : Content
        {
            protected StreamContent() : base()
            {
            }

            /// <summary>
            /// A seekable stream supplies the bytes from its current position on, and their count
            /// becomes ContentLength. A non-seekable one gets no length, and _start stays 0.
            /// </summary>
            public StreamContent(Stream stream, string contenttype = null) : base(contenttype)
            {
                _stream = stream;

                if (stream.CanSeek)
                {
                    _start = stream.Position;
                    ContentLength = stream.Length - _start;
                }
            }

            public override async Task CopyToStreamAsync(Stream dest)
            {
                // A stream that can't seek is read into memory first. Rewinding to where the body
                // started lets it be written twice, once for the hash and once for the send.
                if (!_stream.CanSeek)
                {
                    var ms = new MemoryStream();
                    await _stream.CopyToAsync(ms);
                    ms.Position = 0;
                    // The buffered copy replaces the original stream from now on; _start is still
                    // 0, which is the copy's beginning.
                    _stream = ms;
                }
                await _stream.CopyToAsync(dest);
                _stream.Position = _start;
            }

            Stream _stream;
            long _start;
        };

        /// <summary>
        /// Writes a slice of the caller's array without copying it, so changes to the array before
        /// sending change the body.
        /// </summary>
        class BytesContent : Content
        {
            protected BytesContent() : base()
            {
            }

            public BytesContent(byte[] data, int offset, int length, string contenttype = null) : base(contenttype)
            {
                _data = data;
                _offset = offset;
                _length = length;
                ContentLength = _length;
            }

            public override async Task CopyToStreamAsync(Stream dest)
            {
                await dest.WriteAsync(_data, _offset, _length);
            }

            byte[] _data;
            int _offset;
            int _length;
        };
    }

}
