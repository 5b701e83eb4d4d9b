// Stand-in for the ERP's Service Layer: the HTTP server on 127.0.0.1 (sessions, routing of the endpoints the add-on calls) and its console start.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SAPbobsCOM;

namespace ServiceLayerStandIn
{
    /// <summary>
    /// The Service Layer at http://127.0.0.1:port/b1s/v1/ over one company database. Requests are served one
    /// at a time on a background thread; documents and business partners are written through the DI stand-in.
    /// </summary>
    public sealed class ServiceLayerServer : IDisposable
    {
        const int TimeoutMinutes = 30;

        readonly HttpListener listener = new HttpListener();
        readonly Company company;
        readonly Db db;
        readonly string password;
        readonly Dictionary<string, DateTime> sessions = new Dictionary<string, DateTime>();
        /// <summary>
        /// Saved SQL queries live only in this dictionary and are lost when the server stops. The
        /// Service Layer keeps SQLQueries in the company database across restarts.
        /// </summary>
        readonly Dictionary<string, JObject> sqlQueries = new Dictionary<string, JObject>();
        // Installments and ApplyTaxOnFirstInstallment per document ("Orders(1)"): the DI stand-in has no place for them.
        readonly Dictionary<string, JObject> installments = new Dictionary<string, JObject>();
        readonly Thread thread;

        /// <summary>Base address of the service, http://127.0.0.1:port/b1s/v1/.</summary>
        public Uri BaseUri { get; }

        /// <summary>
        /// Starts the server. companySettings: "Server=host[:port];CompanyDB=db;DbUserName=user;DbPassword=pw"
        /// (the UI stand-in's form); password: the one Login accepts for every user of OUSR.
        /// </summary>
        public static ServiceLayerServer Start(int port, string companySettings, string password = "valrabex") =>
            new ServiceLayerServer(port, companySettings, password);

        ServiceLayerServer(int port, string companySettings, string password)
        {
            this.password = password;
            company = new Company();
            foreach (string part in (companySettings ?? "").Split(';'))
            {
                int eq = part.IndexOf('=');
                if (eq <= 0) continue;
                string value = part.Substring(eq + 1).Trim();
                switch (part.Substring(0, eq).Trim().ToLowerInvariant())
                {
                    case "server": company.Server = value; break;
                    case "companydb": company.CompanyDB = value; break;
                    case "dbusername": company.DbUserName = value; break;
                    case "dbpassword": company.DbPassword = value; break;
                }
            }
            db = new Db(company.ConnectionString);
            BaseUri = new Uri("http://127.0.0.1:" + port + "/b1s/v1/");
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            thread = new Thread(Loop) { IsBackground = true, Name = "ServiceLayer stand-in" };
            thread.Start();
        }

        public void Stop()
        {
            if (!listener.IsListening) return;
            listener.Stop();
            listener.Close();
            thread.Join(5000);
            db.Dispose();
        }

        public void Dispose() => Stop();

        public static int Main(string[] args)
        {
            if (args.Length < 2 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("usage: ServiceLayer.exe <port> \"Server=127.0.0.1;CompanyDB=db;DbUserName=u;DbPassword=p\" [password]");
                return 2;
            }
            var server = Start(port, args[1], args.Length > 2 ? args[2] : "valrabex");
            Console.WriteLine("Service Layer stand-in listening on " + server.BaseUri);
            new ManualResetEvent(false).WaitOne();
            return 0;
        }

        void Loop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch (Exception) { return; }
                try { Handle(ctx); }
                catch (Exception) { /* the client went away */ }
            }
        }

        // ---- request handling ----

        sealed class Request
        {
            public string Method, Set, Key, Action, Body, SessionId;
            public Dictionary<string, string> Query = new Dictionary<string, string>();
            public string Q(string name) => Query.TryGetValue(name, out var v) ? v : null;
            public JObject Json()
            {
                if (string.IsNullOrWhiteSpace(Body)) return new JObject();
                try
                {
                    using (var reader = new JsonTextReader(new StringReader(Body)) { DateParseHandling = DateParseHandling.None })
                        return JObject.Load(reader);
                }
                catch (JsonException e) { throw SlException.Bad("Invalid JSON body: " + e.Message); }
            }
        }

        void Handle(HttpListenerContext ctx)
        {
            int status;
            JToken answer;
            try
            {
                var req = Parse(ctx.Request);
                req.SessionId = Cookie(ctx.Request, "B1SESSION");
                if (!(req.Method == "POST" && req.Set == "Login" && req.Key == null)) CheckSession(ctx.Request);
                (status, answer) = Route(req, ctx.Response);
            }
            catch (SlException e)
            {
                status = e.Status;
                answer = Error(e.Code, e.Message);
            }
            catch (Exception e)
            {
                status = 500;
                answer = Error(-1, e.GetBaseException().Message);
            }
            byte[] bytes = Encoding.UTF8.GetBytes(answer.ToString(Formatting.None));
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json;odata=minimalmetadata;charset=utf-8";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.OutputStream.Close();
        }

        static JObject Error(int code, string message) =>
            new JObject { ["error"] = new JObject { ["code"] = code, ["message"] = new JObject { ["lang"] = "en-us", ["value"] = message } } };

        static Request Parse(HttpListenerRequest http)
        {
            string raw = http.RawUrl;
            int qm = raw.IndexOf('?');
            string path = Uri.UnescapeDataString(qm < 0 ? raw : raw.Substring(0, qm));
            const string root = "/b1s/v1/";
            if (!path.StartsWith(root, StringComparison.Ordinal)) throw new SlException(404, -1, "Resource not found: " + path);
            var m = Regex.Match(path.Substring(root.Length), @"^(?<set>[\w$]+)(?:\((?<key>.*)\))?(?:/(?<action>\w+))?$", RegexOptions.Singleline);
            if (!m.Success) throw new SlException(404, -1, "Resource not found for the segment '" + path.Substring(root.Length) + "'");
            var req = new Request { Method = http.HttpMethod.ToUpperInvariant(), Set = m.Groups["set"].Value };
            if (m.Groups["key"].Success)
            {
                string key = m.Groups["key"].Value.Trim();
                req.Key = key.Length >= 2 && key[0] == '\'' && key[key.Length - 1] == '\'' ? key.Substring(1, key.Length - 2).Replace("''", "'") : key;
            }
            if (m.Groups["action"].Success) req.Action = m.Groups["action"].Value;
            if (qm >= 0)
                foreach (var pair in raw.Substring(qm + 1).Split('&'))
                {
                    if (pair == "") continue;
                    int eq = pair.IndexOf('=');
                    string k = Uri.UnescapeDataString(eq < 0 ? pair : pair.Substring(0, eq));
                    req.Query[k] = eq < 0 ? "" : Uri.UnescapeDataString(pair.Substring(eq + 1));
                }
            using (var reader = new StreamReader(http.InputStream, Encoding.UTF8)) req.Body = reader.ReadToEnd();
            return req;
        }

        static string Cookie(HttpListenerRequest http, string name)
        {
            foreach (var part in (http.Headers["Cookie"] ?? "").Split(';'))
            {
                int eq = part.IndexOf('=');
                if (eq > 0 && part.Substring(0, eq).Trim() == name) return part.Substring(eq + 1).Trim();
            }
            return null;
        }

        void CheckSession(HttpListenerRequest http)
        {
            string id = Cookie(http, "B1SESSION");
            if (id == null || !sessions.TryGetValue(id, out var last) || DateTime.UtcNow - last > TimeSpan.FromMinutes(TimeoutMinutes))
            {
                if (id != null) sessions.Remove(id);
                throw new SlException(401, 301, "Invalid session or session already timeout.");
            }
            sessions[id] = DateTime.UtcNow;
        }

        (int, JToken) Route(Request req, HttpListenerResponse response)
        {
            string verb = req.Method + " " + req.Set + (req.Key != null ? "(k)" : "") + (req.Action != null ? "/" + req.Action : "");
            switch (verb)
            {
                case "POST Login": return Login(req, response);
                case "POST Logout": return (200, Logout(req));
                case "POST CompanyService_GetPathAdmin":
                    // Every folder path in this answer is a fixed empty string. The Service Layer
                    // answers with the paths configured for the company.
                    return (200, new JObject { ["AttachmentsFolderPath"] = "", ["ExtensionsFolderPath"] = "", ["WordsFolderPath"] = "", ["ExcelFolderPath"] = "" });
                case "POST SQLQueries": return SqlQueryAdd(req);
                case "GET SQLQueries(k)": return (200, SqlQuery(req.Key));
                case "GET SQLQueries(k)/List": return (200, SqlQueryList(req));
                case "POST QueryService_PostQuery": return (200, PostQuery(req.Json()));
                case "GET BusinessPartners(k)": return (200, OData.Select(Entities.BusinessPartnerJson(db, req.Key), req.Q("$select")));
                case "GET BusinessPartners": return (200, List(db.Rows("SELECT * FROM \"OCRD\" ORDER BY \"CardCode\"").Select(r => Entities.BusinessPartnerJson(db, r)), req));
                case "PATCH BusinessPartners(k)": return BusinessPartnerPatch(req);
                case "GET Items(k)":
                    bool groups = OData.Expand(req.Q("$expand")).Any(e => e.Key == "ItemGroups");
                    return (200, OData.Select(Entities.ItemJson(db, req.Key, groups), req.Q("$select")));
                case "GET Warehouses(k)":
                    return (200, OData.Select(Entities.ByKey(db, "OWHS", "WhsCode", req.Key, Entities.Warehouse, "Warehouses('" + req.Key + "')"), req.Q("$select")));
                case "GET PaymentTermsTypes(k)":
                    return (200, OData.Select(Entities.ByKey(db, "OCTG", "GroupNum", IntKey(req), Entities.PaymentTerms, "PaymentTermsTypes(" + req.Key + ")"), req.Q("$select")));
                case "GET Currencies": return (200, List(Entities.All(db, "OCRN", "CurrCode", Entities.Currency).Cast<JObject>(), req));
                case "GET AdditionalExpenses": return (200, List(Entities.All(db, "OEXD", "ExpnsCode", Entities.AdditionalExpense).Cast<JObject>(), req));
                case "POST JournalEntries": return JournalEntryAdd(req);
            }

            var set = DocSet.Find(req.Set);
            if (set != null)
                switch (verb.Substring(verb.IndexOf(' ') + 1 + req.Set.Length))
                {
                    case "(k)" when req.Method == "GET": return (200, DocumentGet(set, IntKey(req), req));
                    case "" when req.Method == "GET": return (200, List(DocumentEntries(set).Select(e => DocumentMap.Read(db, set, e)), req));
                    case "" when req.Method == "POST": return DocumentAdd(set, req);
                    case "(k)" when req.Method == "PATCH": return DocumentChange(set, IntKey(req), req, d => { DocumentMap.Apply(d, req.Json()); return d.Update(); }, req.Json());
                    case "(k)" when req.Method == "DELETE": return DocumentChange(set, IntKey(req), req, d => d.Remove());
                    case "(k)/Close" when req.Method == "POST": return DocumentChange(set, IntKey(req), req, d => d.Close());
                }

            // User tables and user-defined objects: "@NAME" (LBSIS_PARAMS, VALRABEX_ATX_LOG ...).
            if (req.Action == null && db.TableExists("@" + req.Set))
            {
                if (req.Method == "POST" && req.Key == null) return UdoAdd(req);
                if (req.Method == "GET" && req.Key == null) return (200, List(Entities.All(db, "@" + req.Set, "Code", null).Cast<JObject>(), req));
                if (req.Method == "GET") return (200, UserTableRow(req.Set, req.Key));
            }
            throw new SlException(404, -1, "Resource not found for the segment '" + req.Set + "' (" + req.Method + ")");
        }

        static int IntKey(Request req)
        {
            if (!int.TryParse(req.Key, out int k)) throw SlException.Bad("Invalid key '" + req.Key + "'");
            return k;
        }

        /// <summary>A collection answer: rows kept by $filter, cut to $select.</summary>
        static JObject List(IEnumerable<JObject> rows, Request req)
        {
            var value = new JArray();
            foreach (var r in rows)
                if (OData.Matches(req.Q("$filter"), path => r.SelectToken(path.Replace('/', '.'))))
                    value.Add(OData.Select(r, req.Q("$select")));
            // Every matching row comes back in one answer, with no paging and no odata.nextLink,
            // and $top, $skip and $orderby are ignored. The Service Layer pages collections (20
            // entries per page by default) and honours those options.
            return new JObject { ["value"] = value };
        }

        // ---- session ----

        (int, JToken) Login(Request req, HttpListenerResponse response)
        {
            var body = req.Json();
            string companyDb = (string)body["CompanyDB"], user = (string)body["UserName"], pw = (string)body["Password"];
            bool userKnown = user != null && db.Rows("SELECT 1 FROM \"OUSR\" WHERE \"USER_CODE\" = @p0", user).Count > 0;
            if (!string.Equals(companyDb, company.CompanyDB, StringComparison.OrdinalIgnoreCase) || !userKnown || pw != password)
                throw new SlException(401, -1, "Login failed: unknown company database, user name or password");
            string id = Guid.NewGuid().ToString();
            sessions[id] = DateTime.UtcNow;
            response.Headers.Add("Set-Cookie", "B1SESSION=" + id + "; path=/b1s; HttpOnly");
            response.Headers.Add("Set-Cookie", "ROUTEID=.node1; path=/b1s");
            // Version is a fixed value here. The Service Layer reports its own build number in the
            // login answer.
            return (200, new JObject
            {
                ["odata.metadata"] = BaseUri + "$metadata#B1Sessions/@Element",
                ["SessionId"] = id,
                ["Version"] = "1000190",
                ["SessionTimeout"] = TimeoutMinutes
            });
        }

        JToken Logout(Request req)
        {
            sessions.Remove(req.SessionId);
            // This stub answers a logout with 200 and an empty object. The Service Layer answers
            // 204 No Content.
            return new JObject();
        }

        // ---- documents ----

        JObject DocumentGet(DocSet set, int docEntry, Request req)
        {
            var doc = Installments(set, docEntry, DocumentMap.Read(db, set, docEntry) ?? throw SlException.NotFound(set.Name + "(" + docEntry + ")"));
            foreach (var e in OData.Expand(req.Q("$expand")))
                if (e.Key == "BusinessPartner")
                    doc["BusinessPartner"] = OData.Select(Entities.BusinessPartnerJson(db, (string)doc["CardCode"]), e.Value);
            return OData.Select(doc, req.Q("$select"));
        }

        IEnumerable<int> DocumentEntries(DocSet set) =>
            db.Rows("SELECT \"DocEntry\" FROM " + Db.Q("O" + set.Prefix) + " ORDER BY \"DocEntry\"").Select(r => Convert.ToInt32(r["DocEntry"])).ToList();

        (int, JToken) DocumentAdd(DocSet set, Request req)
        {
            var doc = (Documents)company.GetBusinessObject(set.Type);
            DocumentMap.Apply(doc, req.Json());
            if (doc.Add() != 0) throw DiError();
            return (201, DocumentMap.Read(db, set, int.Parse(company.GetNewObjectKey())));
        }

        /// <summary>Loads the document, runs the DI change (update, remove, close); answers the document (or {} when removed).</summary>
        (int, JToken) DocumentChange(DocSet set, int docEntry, Request req, Func<Documents, int> change, JObject patch = null)
        {
            var doc = (Documents)company.GetBusinessObject(set.Type);
            if (!doc.GetByKey(docEntry)) throw SlException.NotFound(set.Name + "(" + docEntry + ")");
            if (change(doc) != 0) throw DiError();
            var read = DocumentMap.Read(db, set, docEntry);
            if (read == null) installments.Remove(set.Name + "(" + docEntry + ")");
            // A PATCH, DELETE or Close answers 200 here, with the document or an empty object. The
            // Service Layer answers all three with 204 No Content and no body.
            return (200, read == null ? new JObject() : (JToken)Installments(set, docEntry, read, patch));
        }

        /// <summary>
        /// The document's installments, kept from its first read (one of the whole total) and changed only
        /// by a PATCH that sends them (row by row in order) or ApplyTaxOnFirstInstallment; put into the answer.
        /// </summary>
        JObject Installments(DocSet set, int docEntry, JObject doc, JObject patch = null)
        {
            string key = set.Name + "(" + docEntry + ")";
            if (!installments.TryGetValue(key, out var kept))
                installments[key] = kept = new JObject { ["DocumentInstallments"] = doc["DocumentInstallments"], ["ApplyTaxOnFirstInstallment"] = doc["ApplyTaxOnFirstInstallment"] };
            if (patch?["ApplyTaxOnFirstInstallment"] != null) kept["ApplyTaxOnFirstInstallment"] = patch["ApplyTaxOnFirstInstallment"];
            if (patch?["DocumentInstallments"] is JArray rows)
            {
                var stored = (JArray)kept["DocumentInstallments"];
                for (int i = 0; i < rows.Count; i++)
                    if (i < stored.Count) ((JObject)stored[i]).Merge(rows[i]);
                    else stored.Add(rows[i]);
            }
            doc["DocumentInstallments"] = kept["DocumentInstallments"].DeepClone();
            doc["ApplyTaxOnFirstInstallment"] = kept["ApplyTaxOnFirstInstallment"];
            return doc;
        }

        SlException DiError() => new SlException(400, company.GetLastErrorCode(), company.GetLastErrorDescription());

        // ---- business partners, journal entries, user-defined objects ----

        (int, JToken) BusinessPartnerPatch(Request req)
        {
            var bp = (BusinessPartners)company.GetBusinessObject(BoObjectTypes.oBusinessPartners);
            if (!bp.GetByKey(req.Key)) throw SlException.NotFound("BusinessPartners('" + req.Key + "')");
            DocumentMap.Apply(bp, req.Json());
            if (bp.Update() != 0) throw DiError();
            // The PATCH answers 200 with the updated partner. The Service Layer answers 204 No
            // Content.
            return (200, Entities.BusinessPartnerJson(db, req.Key));
        }

        (int, JToken) JournalEntryAdd(Request req)
        {
            var je = (JournalEntries)company.GetBusinessObject(BoObjectTypes.oJournalEntries);
            DocumentMap.Apply(je, req.Json());
            if (je.Add() != 0) throw DiError();
            return (201, JournalEntry(int.Parse(company.GetNewObjectKey())));
        }

        JObject JournalEntry(int transId)
        {
            var o = Entities.ByKey(db, "OJDT", "TransId", transId, Entities.JournalEntry, "JournalEntries(" + transId + ")");
            var lines = new JArray();
            foreach (var r in db.Rows("SELECT * FROM \"JDT1\" WHERE \"TransId\" = @p0 ORDER BY \"Line_ID\"", transId))
                lines.Add(Db.ToJson(r, Entities.JournalEntryLine));
            o["JournalEntryLines"] = lines;
            return o;
        }

        /// <summary>Adds a UDO row through the DI general service; "CHILDCollection" arrays become rows of "@CHILD".</summary>
        (int, JToken) UdoAdd(Request req)
        {
            var body = req.Json();
            GeneralService service;
            try { service = company.GetCompanyService().GetGeneralService(req.Set); }
            catch (ArgumentException e) { throw new SlException(404, -1, e.Message); }
            var data = (GeneralData)service.GetDataInterface(GeneralServiceDataInterfaces.gsGeneralData);
            string code;
            try
            {
                foreach (var p in body.Properties())
                {
                    if (p.Value is JArray rows && p.Name.EndsWith("Collection", StringComparison.Ordinal))
                    {
                        var child = data.Child(p.Name.Substring(0, p.Name.Length - "Collection".Length));
                        foreach (var row in rows.OfType<JObject>())
                        {
                            var r = child.Add();
                            foreach (var f in row.Properties()) r.SetProperty(f.Name, Scalar(f.Value));
                        }
                    }
                    else data.SetProperty(p.Name, Scalar(p.Value));
                }
                code = (string)service.Add(data);
            }
            catch (Exception e) when (e is ArgumentException || e is InvalidOperationException)
            {
                throw SlException.Bad(e.Message);
            }
            var answer = UserTableRow(req.Set, code);
            foreach (var p in body.Properties().Where(p => p.Value is JArray && p.Name.EndsWith("Collection", StringComparison.Ordinal)))
            {
                string table = "@" + p.Name.Substring(0, p.Name.Length - "Collection".Length);
                answer[p.Name] = new JArray(db.Rows("SELECT * FROM " + Db.Q(table) + " WHERE \"Code\" = @p0 ORDER BY \"LineId\"", code).Select(Db.Raw));
            }
            return (201, answer);
        }

        static object Scalar(JToken t) => t.Type == JTokenType.Null ? null : t is JValue v ? v.Value : t.ToString();

        JObject UserTableRow(string name, string code)
        {
            var rows = db.Rows("SELECT * FROM " + Db.Q("@" + name) + " WHERE \"Code\" = @p0", code);
            if (rows.Count == 0) throw SlException.NotFound(name + "('" + code + "')");
            return Db.Raw(rows[0]);
        }

        // ---- queries ----

        (int, JToken) SqlQueryAdd(Request req)
        {
            var body = req.Json();
            string code = (string)body["SqlCode"];
            if (string.IsNullOrEmpty(code) || string.IsNullOrEmpty((string)body["SqlText"])) throw SlException.Bad("SqlCode and SqlText are required");
            if (sqlQueries.ContainsKey(code)) throw SlException.Bad("Query '" + code + "' already exists");
            var q = new JObject { ["SqlCode"] = code, ["SqlName"] = (string)body["SqlName"] ?? code, ["SqlText"] = (string)body["SqlText"] };
            sqlQueries[code] = q;
            return (201, q);
        }

        JObject SqlQuery(string code) =>
            sqlQueries.TryGetValue(code, out var q) ? q : throw SlException.NotFound("SQLQueries('" + code + "')");

        /// <summary>Runs the stored SQL with its :name parameters taken from the query string (sent as parameters).</summary>
        JObject SqlQueryList(Request req)
        {
            var q = SqlQuery(req.Key);
            var named = req.Query.Where(kv => !kv.Key.StartsWith("$", StringComparison.Ordinal)).ToDictionary(kv => kv.Key, kv => kv.Value);
            List<Dictionary<string, object>> rows;
            try { rows = db.Rows((string)q["SqlText"], named); }
            catch (Npgsql.PostgresException e) { throw SlException.Bad("SQL error: " + e.MessageText); }
            return new JObject { ["SqlText"] = q["SqlText"], ["value"] = new JArray(rows.Select(Db.Raw)) };
        }

        /// <summary>
        /// QueryService_PostQuery for "$crossjoin(BusinessPartners, BusinessPartners/BPAddresses)": every partner
        /// with every address, kept by $filter; each row holds the $expand-ed address fields.
        /// </summary>
        JObject PostQuery(JObject body)
        {
            string path = ((string)body["QueryPath"] ?? "").Replace(" ", "");
            // Only this one crossjoin is served; any other QueryPath gives 400. The Service Layer
            // accepts other $crossjoin paths as well.
            if (path != "$crossjoin(BusinessPartners,BusinessPartners/BPAddresses)")
                throw SlException.Bad("Unsupported QueryPath: " + body["QueryPath"]);
            string filter = null, select = null;
            foreach (var option in Regex.Split(Regex.Replace((string)body["QueryOption"] ?? "", @"\s+", " "), @"&(?=\$)"))
            {
                var o = option.Trim();
                if (o.StartsWith("$filter=")) filter = o.Substring(8);
                else if (o.StartsWith("$expand="))
                    select = OData.Expand(o.Substring(8)).Where(e => e.Key == "BusinessPartners/BPAddresses").Select(e => e.Value).FirstOrDefault();
            }
            var value = new JArray();
            foreach (var bpRow in db.Rows("SELECT * FROM \"OCRD\" ORDER BY \"CardCode\""))
            {
                var bp = Entities.BusinessPartnerJson(db, bpRow);
                foreach (JObject address in (JArray)bp["BPAddresses"])
                {
                    JToken Lookup(string p)
                    {
                        if (p.StartsWith("BusinessPartners/BPAddresses/")) return address[p.Substring("BusinessPartners/BPAddresses/".Length)];
                        if (p.StartsWith("BusinessPartners/")) return bp[p.Substring("BusinessPartners/".Length)];
                        return null;
                    }
                    if (OData.Matches(filter, Lookup)) value.Add(OData.Select(address, select));
                }
            }
            return new JObject { ["value"] = value };
        }
    }
}
