/*
 * Exercises EasyHttp against a LoopbackServer: each test sends a request, then checks the
 * HttpResult and the request and body the server kept. Failures are expected as status codes, 998
 * for a timeout and 999 for a bad or refused URL, and cancellation as an exception. The static
 * DnsProvider and RequestFailure event are set inside try and reset in finally so later tests see
 * the defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Base.Tests
{
    /// <summary>
    /// One class, so these tests run one after another: EasyHttp.DnsProvider and the
    /// RequestFailure event are static.
    /// </summary>
    public class HttpTests
    {
        [Fact]
        public async Task GetSendsQueryStringAndHeaders()
        {
            // The header is set before Reply, which writes the body and closes the response, after
            // which headers can no longer be sent.
            using (var server = new LoopbackServer(ctx => { ctx.Response.Headers["X-Reply"] = "yes"; LoopbackServer.Reply(ctx, 200, "hello"); }))
            {
                // Query pairs, extra headers, accept type, authorization and user agent are all
                // set so one round trip checks how each is sent.
                var p = new EasyHttp.Params
                {
                    Url = server.Url + "path?x=1",
                    UrlQueryString = new Dictionary<String, String> { { "q", "a b&c" }, { "skip", null } },
                    Headers = new Dictionary<String, String> { { "X-Robot", "r1" } },
                    AcceptType = "text/plain",
                    Authorization = "Bearer t",
                    UserAgent = "tester",
                };
                using (var result = await EasyHttp.GetAsync(p))
                {
                    Assert.Equal(200, result.StatusCode);
                    Assert.Equal("hello", await result.GetStringAsync());
                    Assert.Equal("yes", result.Headers["X-Reply"]);
                    Assert.Equal("text/plain", result.ContentType);
                }
                Assert.Equal("GET", server.Request.HttpMethod);
                // The query pairs follow the URL's own ?x=1 with &, the pair with a null value is
                // dropped, and the space and & in a b&c become %20 and %26.
                Assert.Equal("/path?x=1&q=a%20b%26c", server.Request.RawUrl);
                Assert.Equal("r1", server.Request.Headers["X-Robot"]);
                Assert.Equal("text/plain", server.Request.Headers["Accept"]);
                Assert.Equal("Bearer t", server.Request.Headers["Authorization"]);
                Assert.Equal("tester", server.Request.UserAgent);
            }
        }

        [Fact]
        public async Task PostFormReachesServer()
        {
            // ContentFromPostForm takes names and values in turns; the pair c with a null value is
            // left out of the body.
            using (var server = new LoopbackServer())
            using (var result = await EasyHttp.PostAsync(new EasyHttp.Params { Url = server.Url, Content = EasyHttp.ContentFromPostForm("a", "1", "b", "x y", "c", null) }))
            {
                Assert.Equal(200, result.StatusCode);
                Assert.Equal("POST", server.Request.HttpMethod);
                Assert.Equal("application/x-www-form-urlencoded", server.Request.ContentType);
                Assert.Equal("a=1&b=x%20y", server.Body);
                // The body goes out with a Content-Length equal to its size; characters and bytes
                // match here because the text is ASCII.
                Assert.Equal(server.Body.Length, server.Request.ContentLength64);
            }
        }

        [Fact]
        public async Task JsonBodyRoundTrips()
        {
            // The reply mixes a fractional number, an array holding true, null and a string, and
            // an empty object to cover several decode cases.
            using (var server = new LoopbackServer(ctx => LoopbackServer.Reply(ctx, 200, "{\"n\":1.5,\"l\":[true,null,\"t\"],\"o\":{}}", "application/json")))
            {
                var sent = new JDictionary { { "s", "t" }, { "l", new JList { 2.0, null } } };
                using (var result = await EasyHttp.PostAsync(new EasyHttp.Params { Url = server.Url, Content = EasyHttp.ContentFromJSON(sent) }))
                {
                    var got = await result.GetJDictionaryAsync();
                    Assert.Equal(1.5, got["n"]);
                    Assert.Equal(new JList { true, null, "t" }, got["l"]);
                    // An empty JSON object still decodes to a JDictionary, not null.
                    Assert.Empty((JDictionary)got["o"]);
                }
                Assert.Equal("application/json", server.Request.ContentType);
                // The test expects the double 2.0 to be written as 2, with keys in the order they
                // were added.
                Assert.Equal("{\"s\":\"t\",\"l\":[2,null]}", server.Body);
            }
        }

        [Fact]
        public async Task MultipartFormReachesServer()
        {
            var form = new EasyHttp.MultiPartFormContent();
            form.Add(EasyHttp.ContentFromString("v1"), "field");
            // The offset 1 skips the first byte, so the part body is expected to be just AB.
            form.Add(EasyHttp.ContentFromBytes(new byte[] { 0, 65, 66 }, 1, contenttype: "application/octet-stream"), "file", "a.bin");
            using (var server = new LoopbackServer())
            using (var result = await EasyHttp.PostAsync(new EasyHttp.Params { Url = server.Url, Content = form }))
            {
                Assert.Equal(200, result.StatusCode);
                // The boundary is cut from the Content-Type between boundary=" and the closing
                // quote, so it can be matched in the body.
                var boundary = server.Request.ContentType.Split("boundary=\"")[1].TrimEnd('"');
                Assert.StartsWith("multipart/form-data;", server.Request.ContentType);
                Assert.Equal(form.Headers["Content-Type"], server.Request.ContentType);
                // A field part carries its Content-Length and an unquoted name; the file part adds
                // a quoted filename, and the last boundary ends with --.
                Assert.Contains("--" + boundary + "\r\nContent-Length: 2\r\nContent-Disposition: form-data; name=field\r\n\r\nv1\r\n", server.Body);
                Assert.Contains("Content-Disposition: form-data; name=file; filename=\"a.bin\"\r\n\r\nAB\r\n--" + boundary + "--\r\n", server.Body);
            }
        }

        [Fact]
        public async Task ErrorStatusComesBackAsResult()
        {
            using (var server = new LoopbackServer(ctx => LoopbackServer.Reply(ctx, 404, "missing")))
            using (var result = await EasyHttp.GetAsync(new EasyHttp.Params { Url = server.Url }))
            {
                // A 404 comes back as a normal result with its body, rather than as an exception.
                Assert.Equal(404, result.StatusCode);
                Assert.Equal(Encoding.UTF8.GetBytes("missing"), (await result.GetByteBufferAsync()).ToArray());
            }
        }

        [Fact]
        public async Task TimeoutGives998()
        {
            // The handler sleeps 3000 ms against a 300 ms timeout, so the client gives up first.
            using (var server = new LoopbackServer(ctx => { Thread.Sleep(3000); LoopbackServer.Reply(ctx, 200, "late"); }))
            using (var result = await EasyHttp.GetAsync(new EasyHttp.Params { Url = server.Url, TimeOut = TimeSpan.FromMilliseconds(300) }))
            {
                Assert.Equal(998, result.StatusCode);
            }
        }

        [Fact]
        public async Task BadUrlGives999()
        {
            // No server is needed: a URL that cannot be parsed yields status 999.
            using (var result = await EasyHttp.GetAsync(new EasyHttp.Params { Url = "not a url" }))
            {
                Assert.Equal(999, result.StatusCode);
            }
        }

        [Fact]
        public async Task CancelThrowsOperationCanceled()
        {
            using (var server = new LoopbackServer(ctx => { Thread.Sleep(3000); LoopbackServer.Reply(ctx, 200, "late"); }))
            using (var cts = new CancellationTokenSource(300))
            {
                // The token fires after 300 ms while the server sleeps 3000 ms; ThrowsAnyAsync
                // also accepts subclasses such as TaskCanceledException.
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => EasyHttp.GetAsync(new EasyHttp.Params { Url = server.Url }, cts.Token));
            }
        }

        [Fact]
        public async Task FailedRequestIsHeardAndThrowingListenerIsContained()
        {
            String url;
            // The server is disposed at once, so the URL points at a port no longer listened on.
            using (var closed = new LoopbackServer())
                url = closed.Url + "gone";
            var heard = new List<String>();
            HttpFailure.RequestFailureDelegate record = (u, e) => heard.Add(u + " " + e.GetType().Name);
            HttpFailure.RequestFailureDelegate thrower = (u, e) => throw new InvalidOperationException("listener");
            // record is attached before thrower, so it runs first; the call must still return 999
            // despite the thrower's exception.
            HttpFailure.RequestFailure += record;
            HttpFailure.RequestFailure += thrower;
            try
            {
                using (var result = await EasyHttp.GetAsync(new EasyHttp.Params { Url = url }))
                {
                    Assert.Equal(999, result.StatusCode);
                }
                // Exactly one entry is expected: the failing URL and a WebException type name.
                Assert.Equal(new[] { url + " WebException" }, heard);
            }
            finally
            {
                // The event is static, so both listeners are removed even if an assert fails.
                HttpFailure.RequestFailure -= record;
                HttpFailure.RequestFailure -= thrower;
            }
        }

        [Fact]
        public async Task AuthProviderSignsRequest()
        {
            var auth = new Signer();
            using (var server = new LoopbackServer())
            {
                var p = new EasyHttp.Params
                {
                    Url = server.Url + "s",
                    UrlQueryString = new Dictionary<String, String> { { "k", "v" } },
                    Content = EasyHttp.ContentFromString("body", "text/plain"),
                };
                using (var result = await EasyHttp.PostAsync(p, auth: auth))
                {
                    Assert.Equal(200, result.StatusCode);
                }
                // Authorize is expected to get the method, the full URL with its query, the
                // SHA-256 hex of the body, and the content type.
                Assert.Equal("POST " + server.Url + "s?k=v " + Signer.Hash(Encoding.UTF8.GetBytes("body")) + " text/plain", auth.Seen);
                // The header Signer adds through set_header reaches the server unchanged.
                Assert.Equal(auth.Seen, server.Request.Headers["X-Signature"]);
                Assert.Equal("body", server.Body);
            }
        }

        [Fact]
        public async Task DnsProviderResolvesAndHostHeaderKeepsName()
        {
            var dns = new FixedDns();
            // DnsProvider is static; the finally block sets it back to null.
            EasyHttp.DnsProvider = dns;
            try
            {
                // The host localhost keeps a name in the URL for FixedDns to be asked about; it
                // answers with the loopback address.
                using (var server = new LoopbackServer(host: "localhost"))
                using (var result = await EasyHttp.GetAsync(new EasyHttp.Params { Url = server.Url }))
                {
                    Assert.Equal(200, result.StatusCode);
                    Assert.Equal("localhost", dns.Asked);
                    // The Host header keeps the name and port, not the resolved address.
                    Assert.Equal("localhost:" + server.Port, server.Request.Headers["Host"]);
                }
            }
            finally
            {
                EasyHttp.DnsProvider = null;
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task NonSeekableStreamBodyIsSent(Boolean signed)
        {
            var packed = new MemoryStream();
            // leaveOpen true keeps packed usable after gz is disposed, which flushes the
            // compressed data into it.
            using (var gz = new GZipStream(packed, CompressionMode.Compress, true))
                gz.Write(Encoding.UTF8.GetBytes("streamed"));
            packed.Position = 0;
            using (var server = new LoopbackServer(ctx => LoopbackServer.Reply(ctx, 201, "made")))
            using (var result = await EasyHttp.PostAsync(new EasyHttp.Params { Url = server.Url, Content = EasyHttp.ContentFromStream(new GZipStream(packed, CompressionMode.Decompress)) }, auth: signed ? new Signer() : null))
            {
                Assert.Equal(201, result.StatusCode);
                Assert.Equal("made", await result.GetStringAsync());
                Assert.Equal("streamed", server.Body);
            }
        }

        [Fact]
        public async Task StreamBodyFromItsPositionIsSignedAndSent()
        {
            var auth = new Signer();
            var s = new MemoryStream(Encoding.UTF8.GetBytes("xxpayload"));
            // Position 2 skips xx: both the body and its hash are expected to start at the
            // stream's current position.
            s.Position = 2;
            using (var server = new LoopbackServer(ctx => LoopbackServer.Reply(ctx, 201, "made")))
            using (var result = await EasyHttp.PostAsync(new EasyHttp.Params { Url = server.Url, Content = EasyHttp.ContentFromStream(s) }, auth: auth))
            {
                Assert.Equal(201, result.StatusCode);
                Assert.Equal("payload", server.Body);
                Assert.Contains(Signer.Hash(Encoding.UTF8.GetBytes("payload")), auth.Seen);
            }
        }

        [Fact]
        public async Task BodyThatIsNotTheJsonAskedForGivesFormatException()
        {
            // HttpResult is built directly from a body and status; asking for a list from an
            // object, or any JSON from plain text, is expected to give FormatException.
            await Assert.ThrowsAsync<FormatException>(() => new HttpResult("{\"a\":1}", 200).GetJListAsync());
            await Assert.ThrowsAsync<FormatException>(() => new HttpResult("not json", 200).GetJDictionaryAsync());
        }

        class Signer : EasyHttp.IAuthProvider
        {
            public String Seen;

            public static String Hash(byte[] b)
            {
                return Convert.ToHexString(SHA256.HashData(b));
            }

            public String GetContentHash(Stream s)
            {
                // Hashes from the stream's current position to its end, as uppercase hex.
                return Convert.ToHexString(SHA256.HashData(s));
            }

            public Boolean Authorize(String method, String url, String contenthash, String contenttype, Action<String, String> set_header)
            {
                Seen = method + " " + url + " " + contenthash + " " + contenttype;
                set_header("X-Signature", Seen);
                return true;
            }
        }

        class FixedDns : EasyHttp.IDnsProvider
        {
            public String Asked;

            public Task<EasyHttp.DnsResult> Query(String hostname, CancellationToken canceltoken = default(CancellationToken))
            {
                Asked = hostname;
                return Task.FromResult(new EasyHttp.DnsResult { IsSuccess = true, Address = IPAddress.Loopback });
            }
        }
    }
}
