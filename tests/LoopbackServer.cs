/*
 * Runs an HttpListener on a local port for tests: a background loop accepts each request, stores
 * its body and the request, then answers through the handler on a separate task. Dispose closes
 * the listener, which ends the loop.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Base.Tests
{
    /// <summary>
    /// An HttpListener on a free loopback port that keeps the last request and its body, and
    /// answers with the given handler (200 "ok" by default).
    /// </summary>
    sealed class LoopbackServer : IDisposable
    {
        public LoopbackServer(Action<HttpListenerContext> respond = null, String host = "127.0.0.1")
        {
            // Binding port 0 lets the system choose a free port; the TcpListener is stopped at
            // once so HttpListener can take the port.
            var tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            Port = ((IPEndPoint)tcp.LocalEndpoint).Port;
            tcp.Stop();
            Url = "http://" + host + ":" + Port + "/";
            _respond = respond ?? (ctx => Reply(ctx, 200, "ok"));
            _listener.Prefixes.Add(Url);
            _listener.Start();
            Task.Run(_Serve);
        }

        public int Port { get; }
        public String Url { get; }
        public HttpListenerRequest Request { get; private set; }
        public String Body { get; private set; }

        public static void Reply(HttpListenerContext ctx, int status, String body, String contenttype = "text/plain")
        {
            var b = Encoding.UTF8.GetBytes(body);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = contenttype;
            ctx.Response.OutputStream.Write(b, 0, b.Length);
            ctx.Response.Close();
        }

        public void Dispose()
        {
            _listener.Close();
        }

        async Task _Serve()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = await _listener.GetContextAsync();
                }
                catch
                {
                    return;
                }
                // The body is read before the handler answers, so Body and Request are set by the
                // time the client sees a reply.
                Body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                Request = ctx.Request;
                // The handler runs on its own task, so one that sleeps does not stop later
                // requests being accepted; its exceptions are swallowed.
                _ = Task.Run(() => { try { _respond(ctx); } catch { } });
            }
        }

        readonly HttpListener _listener = new HttpListener();
        readonly Action<HttpListenerContext> _respond;
    }
}
