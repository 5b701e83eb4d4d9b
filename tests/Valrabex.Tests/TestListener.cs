/*
 * Serves HTTP on a loopback port picked at construction, records each request in Requests, and
 * replies with what Answer returns for that request. The constructor finds a free port by briefly
 * binding a TcpListener, registers BaseUri with HttpListener and starts the serving loop on a pool
 * thread. Dispose stops the listener, which ends the loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Valrabex.Tests
{
    /// <summary>
    /// HTTP listener on 127.0.0.1 that records each request and answers through Answer.
    /// </summary>
    public sealed class TestListener : IDisposable
    {
        public class Received
        {
            public string Method, Path, Cookie, Body;
        }

        private readonly HttpListener listener = new HttpListener();
        public string BaseUri { get; }
        public List<Received> Requests { get; } = new List<Received>();
        /// <summary>
        /// By default the reply is 200 with an empty JSON object and no cookie. A test can replace
        /// Answer to script other replies.
        /// </summary>
        public Func<Received, (int status, string body, string setCookie)> Answer = r => (200, "{}", null);

        public TestListener()
        {
            // Binding port 0 makes the OS choose a free port. The socket is released at once so
            // that HttpListener can register it.
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            int port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            BaseUri = "http://127.0.0.1:" + port + "/b1s/v1/";
            listener.Prefixes.Add(BaseUri);
            listener.Start();
            Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                // GetContextAsync throws once the listener is stopped, and returning here ends the
                // loop.
                try { ctx = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                var r = new Received
                {
                    Method = ctx.Request.HttpMethod,
                    Path = ctx.Request.Url.PathAndQuery,
                    Cookie = ctx.Request.Headers["Cookie"],
                    Body = new StreamReader(ctx.Request.InputStream).ReadToEnd()
                };
                // The list is locked because this loop runs on a pool thread while the test reads
                // Requests.
                lock (Requests) Requests.Add(r);
                var (status, body, setCookie) = Answer(r);
                ctx.Response.StatusCode = status;
                if (setCookie != null) ctx.Response.Headers.Add("Set-Cookie", setCookie);
                // A null body is sent as empty. The content length is set from the UTF-8 byte
                // count before the bytes are written.
                byte[] bytes = Encoding.UTF8.GetBytes(body ?? "");
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Stop();
            listener.Close();
        }
    }
}
