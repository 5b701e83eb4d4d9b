// Replacement for the CertCapture service (exemption certificates): the HTTP server, its credentials check and its routes.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CertCapture
{
    /// <summary>An answer: HTTP status and JSON body.</summary>
    public struct Reply
    {
        public int Status;
        public JToken Body;

        public Reply(int status, JToken body)
        {
            Status = status;
            Body = body;
        }

        public static Reply Error(int status, string message)
        {
            return new Reply(status, new JObject { ["error"] = message });
        }
    }

    /// <summary>
    /// The service on http://127.0.0.1:{port}/: checks the Basic credentials and the x-client-id
    /// header it was started with, and serves the v2 endpoints over a fresh <see cref="Store"/>.
    /// Requests are handled one after the other. Dispose stops it.
    /// </summary>
    public sealed class CertCaptureServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Thread thread;
        private readonly string user;
        private readonly string password;
        private readonly string clientId;
        /// <summary>
        /// The store lives only in this process's memory, so every start begins again from the
        /// embedded data files and changes made through the calls are lost when the service stops,
        /// unlike the real service, which keeps its customers, certificates and requests.
        /// </summary>
        private readonly Store store = new Store();

        public string BaseUri { get; }

        private CertCaptureServer(int port, string user, string password, string clientId)
        {
            this.user = user;
            this.password = password;
            this.clientId = clientId;
            BaseUri = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(BaseUri);
            listener.Start();
            thread = new Thread(Loop) { IsBackground = true, Name = "CertCapture" };
            thread.Start();
        }

        public static CertCaptureServer Start(int port, string user, string password, string clientId)
        {
            return new CertCaptureServer(port, user, password, clientId);
        }

        public void Dispose()
        {
            listener.Close();
            thread.Join();
        }

        private void Loop()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return; // the listener was closed
                }
                Handle(context);
            }
        }

        private void Handle(HttpListenerContext context)
        {
            Reply reply;
            try
            {
                reply = Answer(context.Request);
            }
            catch (Exception ex)
            {
                reply = Reply.Error(500, ex.Message);
            }
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(reply.Body.ToString(Formatting.None));
                context.Response.StatusCode = reply.Status;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception)
            {
                // the client went away
            }
        }

        private Reply Answer(HttpListenerRequest request)
        {
            string raw = request.RawUrl;
            int q = raw.IndexOf('?');
            string path = (q < 0 ? raw : raw.Substring(0, q)).Trim('/');
            NameValueCollection query = ParsePairs(q < 0 ? "" : raw.Substring(q + 1));
            string[] parts = path.Split('/');
            string method = request.HttpMethod;

            string refusal = CheckCredentials(request.Headers["Authorization"]);
            if (refusal != null)
                return Reply.Error(401, refusal);

            if (parts.Length == 0 || parts[0] != "v2")
                return Reply.Error(404, "Unknown endpoint: " + path);

            if (path == "v2/auth/get-token")
                return method == "POST" ? new Reply(200, new JObject { ["response"] = new JObject { ["clientIds"] = new JArray(clientId) } }) : NotAllowed(method, path);

            // Every other call works for one client only: the one this service was set up with.
            if (request.Headers["x-client-id"] != clientId)
                return Reply.Error(401, "Unknown client id: " + request.Headers["x-client-id"]);

            // With "customer_number" the customer in a path or a request is its customer number, else its id.
            bool byNumber = request.Headers["x-customer-primary-key"] == "customer_number";

            switch (parts.Length > 1 ? parts[1] : "")
            {
                case "customers":
                    if (parts.Length == 2 && method == "GET")
                        return store.CustomersFind(query);
                    if (parts.Length == 2 && method == "PUT")
                        return store.CustomerPut(ReadForm(request));
                    if (parts.Length == 3 && method == "DELETE")
                        return store.CustomerDelete(Unescape(parts[2]), byNumber);
                    if (parts.Length == 4 && parts[3] == "certificates" && method == "GET")
                        return store.CustomerCertificates(Unescape(parts[2]), byNumber);
                    if (parts.Length == 4 && parts[3] == "shiptostates" && method == "PUT")
                        return store.CustomerShipToStatesPut(Unescape(parts[2]), byNumber, ReadForm(request));
                    break;
                case "certificates":
                    if (parts.Length == 2 && method == "GET")
                        return store.CertificatesFind(query);
                    if (parts.Length == 4 && parts[3] == "preview" && method == "GET")
                        return store.CertificatePreview(Unescape(parts[2]));
                    break;
                case "requests":
                    if (parts.Length == 2 && method == "GET")
                        return store.RequestsFind(query);
                    if (parts.Length == 2 && method == "POST")
                        return store.RequestPost(ReadForm(request), byNumber);
                    break;
                case "countries":
                case "states":
                case "exposure-zones":
                case "exempt-reasons":
                case "cover-letters":
                    if (parts.Length == 2 && method == "GET")
                        return store.ListFind(parts[1], query);
                    break;
            }
            return Reply.Error(404, "Unknown endpoint: " + method + " " + path);
        }

        private static Reply NotAllowed(string method, string path)
        {
            return Reply.Error(405, "Method not allowed: " + method + " " + path);
        }

        /// <summary>Returns null when the Basic credentials are those of this service, else the refusal.</summary>
        private string CheckCredentials(string authorization)
        {
            if (authorization == null || !authorization.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
                return "Authorization required";
            string pair;
            try
            {
                pair = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6).Trim()));
            }
            catch (FormatException)
            {
                return "Malformed authorization";
            }
            return pair == user + ":" + password ? null : "Invalid username or password";
        }

        private static NameValueCollection ReadForm(HttpListenerRequest request)
        {
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                return ParsePairs(reader.ReadToEnd());
        }

        /// <summary>Parses "a=1&amp;b=2" (a query string or a form-urlencoded body).</summary>
        private static NameValueCollection ParsePairs(string text)
        {
            var pairs = new NameValueCollection();
            foreach (string pair in text.Split('&'))
            {
                if (pair.Length == 0)
                    continue;
                int eq = pair.IndexOf('=');
                string name = WebUtility.UrlDecode(eq < 0 ? pair : pair.Substring(0, eq));
                pairs[name] = eq < 0 ? "" : WebUtility.UrlDecode(pair.Substring(eq + 1));
            }
            return pairs;
        }

        private static string Unescape(string segment)
        {
            return Uri.UnescapeDataString(segment);
        }
    }
}
