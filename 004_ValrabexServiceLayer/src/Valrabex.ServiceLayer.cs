/*
 * Wraps an OData-style HTTP Service Layer in static public calls that each return a FunctionResult
 * instead of letting exceptions reach the caller. Login posts credentials and builds a SessionData
 * that carries the settings, an expiry time and any ROUTEID cookie. GetConnection reuses that
 * session while it is unexpired and the server still accepts it, and logs in again otherwise. Get,
 * Post, Put, Patch, Delete, Batch and Logout each get a fresh HttpClient from a ClientGet
 * overload, which adds the session cookie, a Prefer page-size header, a timeout and up to two
 * custom headers, and each disposes it after one request. Logging, timeout and page size come from
 * the appSettings keys slLogRequests, slTimeOutSeconds and slMaxPageSize, which are read on every
 * call. The overloads that take only a SessionData rely on Login having stored the settings in
 * session.Settings.
 */
using Valrabex.Common;
using static Valrabex.Common.Log;
using Valrabex.ServiceLayer.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web;


namespace Valrabex.ServiceLayer
{
    //------------------------------------------------------------------------------
    public static class Methods
    {
        //------------------------------------------------------------------------------
        public static async Task<FunctionResult> Login(ServiceLayerSettingsModel settings, LoginReq loginRequest)
        {
            // Llamada a la Gateway de SAP B1 (ServiceLayer).
            // Argumentos: Objeto ServiceLayerSettingsModel, Objeto LoginRequest (Usuario, Compañía y Contraseña).
            // Devuelve: Objeto SessionData, con los datos necesarios para trabajar en sesión.
            FunctionResult fr = new FunctionResult();
            // Login uses its own HttpClient rather than ClientGet because no session cookie exists
            // yet. A success status with a non-empty body gives a SessionData as the result. A
            // failure status gives a message built from the status code and the body. A success
            // status with an empty body leaves fr as it was constructed. Timeouts, connection
            // failures and any other exception are logged and turned into failure text by the
            // three catch blocks below.
            try
            {
                string query = "Login";
                // Relative resolution against the base URI depends on its trailing slash: a base
                // path "/a/b/" plus "Login" gives "/a/b/Login", while "/a/b" gives "/a/Login". So
                // settings.URI must end with "/" to keep its last segment.
                Uri uri = new Uri(new Uri(settings.URI), query);

                // These ServicePointManager values are process-wide and are reassigned on every
                // login. Expect100Continue false sends POST bodies at once instead of waiting for
                // a 100 Continue reply. The protocol mask allows only TLS 1.2 and TLS 1.3 for
                // connections opened afterwards.
                ServicePointManager.Expect100Continue = false;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;

                // Disposed by the using block below, so each login opens and closes its own client
                // and connection pool.
                HttpClient client = new HttpClient();
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("*/*")); //ACCEPT header
                // DefaultRequestHeaders.Add throws for header names it rejects, such as
                // content-only headers. That exception ends in the general catch at the bottom and
                // fails the login.
                if (!string.IsNullOrEmpty(settings.HeaderKey1)) client.DefaultRequestHeaders.Add(settings.HeaderKey1, settings.HeaderValue1);  //CUSTOM header1
                if (!string.IsNullOrEmpty(settings.HeaderKey2)) client.DefaultRequestHeaders.Add(settings.HeaderKey2, settings.HeaderValue2);  //CUSTOM header2

                // When slTimeOutSeconds is absent, 60 seconds apply. A value of "120" gives
                // TimeSpan(0,0,120), a two-minute timeout, because TimeSpan normalises seconds
                // above 59.
                int timeoutSeconds = 60; //desfault
                if (ConfigurationManager.AppSettings["slTimeOutSeconds"] != null) int.TryParse(ConfigurationManager.AppSettings["slTimeOutSeconds"], out timeoutSeconds);
                client.Timeout = new TimeSpan(0, 0, timeoutSeconds);

                using (client)
                {
                    // The comparison is exact and case-sensitive, so only the literal "true" turns
                    // request logging on; "True" does not.
                    if (ConfigurationManager.AppSettings["slLogRequests"] == "true")
                        Logger.Info(uri);

                    // StringContent(string) labels the JSON body text/plain with UTF-8 encoding;
                    // no JSON media type is set on the login request.
                    HttpResponseMessage response = await client.PostAsync(uri, new StringContent(JsonConvert.SerializeObject(loginRequest)));
                    if (response.IsSuccessStatusCode)
                    {
                        var content = await response.Content.ReadAsStringAsync();
                        if (content.Length > 0)
                        {
                            //Cabecera de respuesta: json + header Set-Cookie:ROUTEID
                            //Parseamos la sesión (json) y la routeId para enviar todo junto.
                            var session = JsonConvert.DeserializeObject<SessionData>(content);
                            // Storing the settings lets the session-only overloads and
                            // ClientGet(session) find the URI and custom headers later.
                            // SetValidUntil fixes the expiry time that GetConnection compares with
                            // DateTime.Now.
                            session.Settings = settings;
                            session.SetValidUntil();

                            IEnumerable<string> cookies;
                            if (response.Headers.TryGetValues("Set-Cookie", out cookies))
                            {
                                //Azure no envia la cookie, pero de todos modos no es necesario.
                                foreach (var cookie in cookies)
                                {
                                    // Cookies without "ROUTEID=" are skipped. For a cookie
                                    // "ROUTEID=abc; path=/" the text from "ROUTEID=" up to the
                                    // first ";" is kept, so RouteId becomes "ROUTEID=abc", name
                                    // included.
                                    int idx = cookie.IndexOf("ROUTEID=");
                                    if (idx < 0) continue;
                                    string strSubString = cookie.Substring(idx);
                                    int idxSplitter = strSubString.IndexOf(";");
                                    // idxSplitter is never 0 here because position 0 holds the "R"
                                    // of ROUTEID. A cookie with no ";" after the name sets RouteId
                                    // to empty. When several cookies match, the last one processed
                                    // wins.
                                    if (idxSplitter > 0)
                                        session.RouteId = strSubString.Substring(0, idxSplitter);
                                    else
                                        session.RouteId = String.Empty;
                                }
                            }

                            if (ConfigurationManager.AppSettings["slLogRequests"] == "true")
                            {
                                Logger.Info("RouteId: " + session.RouteId);
                            }
                            fr.SetSucceed(session);
                            return fr;
                        }
                    }
                    else
                    {
                        var content = await response.Content.ReadAsStringAsync();
                        // The status code and the text are concatenated directly. When the body is
                        // empty, HttpResponseMessage.ToString supplies the status, version and
                        // headers instead.
                        if (content.Length > 0) fr.SetFailed("Error. Http code: " + response.StatusCode.ToString() + "Response: " + content.ToString());
                        else fr.SetFailed("Error. Http code: " + response.StatusCode.ToString() + "Response: " + response.ToString());
                        return fr;
                    }
                }
                // Reached only when the status was a success but the body was empty, so no session
                // was parsed.
                return fr;
            }
            catch (TaskCanceledException ex)
            {
                Logger.Error(ex);
                fr.SetFailed("Service Layer request timed out");
                return fr;
            }
            catch (HttpRequestException ex)
            {
                // Covers DNS, connection and TLS failures that HttpClient wraps in
                // HttpRequestException. The inner message is appended to the failure text.
                Logger.Error(ex);
                fr.SetFailed("Request failed: " + ex.Message);
                return fr;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                fr.SetFailed(ex);
                return fr;
            }
        }

        /// <summary>
        /// Builds the per-request client used by every call after login. The settings argument
        /// supplies the custom headers, and the session supplies the cookie. The caller owns the
        /// returned client and disposes it with a using block, which also disposes the handler
        /// created here.
        /// </summary>
        private static HttpClient ClientGet(ServiceLayerSettingsModel settings, SessionData session, int maxPageSize = 0)
        {
            // Método interno para obtener la configuración básica de los request.
            // Argumentos: Objeto ServiceLayerSettingsModel, Objeto SessionData.
            // Devuelve: Objeto HttpRequest, sin contenido.
            var handler = new HttpClientHandler()
            {
                AllowAutoRedirect = true,
                AutomaticDecompression = DecompressionMethods.Deflate | DecompressionMethods.GZip,
                UseCookies = false
            };

            // The handler above turns off cookie management, so the Cookie header added below is
            // sent exactly as the session supplies it. It also decompresses gzip and deflate
            // bodies and follows redirects.
            HttpClient client = new HttpClient(handler);
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("*/*")); //ACCEPT header
            // A null session throws here. Every caller calls this inside its try block, so the
            // exception becomes a failed FunctionResult.
            client.DefaultRequestHeaders.Add("Cookie", session.Cookie);

            // The maxPageSize argument is replaced whenever slMaxPageSize exists, and every caller
            // passes 0. A setting of "500" sends "Prefer: odata.maxpagesize=500". An absent
            // setting sends "odata.maxpagesize=0", and so does a non-numeric one, because TryParse
            // writes 0 on failure.
            if (ConfigurationManager.AppSettings["slMaxPageSize"] != null) int.TryParse(ConfigurationManager.AppSettings["slMaxPageSize"], out maxPageSize);
            client.DefaultRequestHeaders.Add("Prefer", string.Format("odata.maxpagesize={0}", maxPageSize));

            int timeoutSeconds = 60; //desfault
            if (ConfigurationManager.AppSettings["slTimeOutSeconds"] != null) int.TryParse(ConfigurationManager.AppSettings["slTimeOutSeconds"], out timeoutSeconds);
            // Uses the same timeout rule as Login: 60 seconds unless slTimeOutSeconds parses to
            // another number.
            client.Timeout = new TimeSpan(0, 0, timeoutSeconds);

            // Custom headers are added only when their key is non-empty; the value is sent as
            // given.
            if (!string.IsNullOrEmpty(settings.HeaderKey1)) client.DefaultRequestHeaders.Add(settings.HeaderKey1, settings.HeaderValue1);  //CUSTOM header1
            if (!string.IsNullOrEmpty(settings.HeaderKey2)) client.DefaultRequestHeaders.Add(settings.HeaderKey2, settings.HeaderValue2);  //CUSTOM header2

            return client;
        }

        //------------------------------------------------------------------------------
        public async static Task<FunctionResult> Get(ServiceLayerSettingsModel settings, SessionData session, string endpoint)
        {
            // Método GET para vistas SQL, Query Manager o Querys Genéricos.
            // Argumentos: Objeto SessionData, Endpoint (nombre vista sql, query mgr o generico).
            // Devuelve: Json deseado o error.
            FunctionResult fr = new FunctionResult();
            // A success status with a non-empty body gives the raw response text as the result,
            // left for the caller to parse. A failure status gives the server's error message when
            // the body has the expected JSON shape, and otherwise the status code with the raw
            // body. A success status with an empty body returns fr as constructed.
            try
            {
                // A relative endpoint such as "Items?$top=5" keeps the base path if it ends with
                // "/". An endpoint starting with "/" replaces the whole path of settings.URI.
                Uri uri = new Uri(new Uri(settings.URI), endpoint);
                if (ConfigurationManager.AppSettings["slLogRequests"] == "true") Logger.Info(string.Format("GET. URI: {0} RouteId: {1}", uri, session.RouteId));
                HttpClient client = ClientGet(settings, session, 0);

                using (client)
                {
                    HttpResponseMessage response = await client.GetAsync(uri);
                    // The body is read before the status check so the same text serves both the
                    // success result and the error parsing below.
                    string content = await response.Content.ReadAsStringAsync();
                    if (ConfigurationManager.AppSettings["slLogRequests"] == "true") Logger.Info(string.Format("GET RESPONSE CODE: {0}", response.StatusCode));
                    if (response.IsSuccessStatusCode)
                    {
                        if (content.Length > 0)
                        {
                            fr.SetSucceed(content);
                            return fr;
                        }
                    }
                    else
                    {
                        // Lógica: Se puede obtener un Bad Gateway por exceso en contenido de mensaje y maxpage.
                        // Por eso se interceptó el GET con un try/catch.
                        try
                        {
                            // The expected error shape is {"error":{"message":{"value":"text"}}},
                            // which gives "Service Layer: text". A non-JSON body, such as an HTML
                            // gateway page, makes Parse throw. A missing key makes the chained
                            // indexers dereference null. Either way the catch builds the generic
                            // message instead.
                            var resp = JObject.Parse(content); //Requiere referencia a Newtonsoft.Json
                            Logger.Error(string.Format("Request. GET. {0}", endpoint));
                            Logger.Error(string.Format("Response. GET. {0}", resp.ToString()));
                            JToken message = resp["error"]["message"]["value"];
                            fr.SetFailed("Service Layer: " + message.ToString());
                        }
                        catch (Exception ex1)
                        {
                            Logger.Error(string.Format("Request. GET. {0}", endpoint));
                            Logger.Error(string.Format("Response. StatusCode. {0}", response.StatusCode.ToString()));
                            // The raw body is HTML-encoded before it is written to the log.
                            Logger.Error(HttpUtility.HtmlEncode(content));
                            fr.SetFailed("Error. Http code: " + response.StatusCode.ToString() + "Response: " + content);
                        }
                    }
                }
                return fr;
            }
            catch (TaskCanceledException ex)
            {
                Logger.Error(ex);
                fr.SetFailed("Service Layer request timed out");
                return fr;
            }
            catch (Exception ex)
            {
                // The endpoint is logged beside the exception so the failing request can be
                // identified.
                Logger.Error(ex);
                Logger.Error(string.Format("Request. GET. {0}", endpoint));
                fr.SetFailed(ex);
                return fr;
            }
        }

        //------------------------------------------------------------------------------
        public async static Task<FunctionResult> Delete(ServiceLayerSettingsModel settings, SessionData session, string endpoint)
        {
            // Método DELETE para recursos: AcceptPurchaseQuotation, CancelInvoice, etc.
            // No todos los recursos soportan el método DELETE, no se pueden remover registros o preguntas aceptadas.
            // Argumentos: Objeto SessionData, Endpoint (ej: DeliveryNotes(2)).
            // Devuelve: OK o error.
            FunctionResult fr = new FunctionResult();
            // Sends DELETE through SendAsync, because a request body can only be attached through
            // an HttpRequestMessage. On success only the state changes; no response text is
            // returned. The error handling matches Get, except that the request is not logged when
            // the error body parses.
            try
            {
                Uri uri = new Uri(new Uri(settings.URI), endpoint);
                HttpClient client = ClientGet(settings, session, 0);

                //El cuerpo debe estar presente (no se puede omitir) en el DELETE y es sólo "".
                string method = "DELETE";
                // The verb is built from a string, so the same pattern serves verbs that
                // HttpMethod has no static property for.
                var httpVerb = new HttpMethod(method);
                var httpRequestMessage =
                    new HttpRequestMessage(httpVerb, uri)
                    {
                        Content = new StringContent("")  //payload es string, sin do…while, usar StringContent
                    };

                if (ConfigurationManager.AppSettings["slLogRequests"] == "true") Logger.Info(string.Format("DELETE. URI: {0} RouteId: {1}", uri, session.RouteId));
                using (client)
                {
                    HttpResponseMessage response = await client.SendAsync(httpRequestMessage);
                    if (ConfigurationManager.AppSettings["slLogRequests"] == "true") Logger.Info(string.Format("DELETE RESPONSE CODE: {0}", response.StatusCode));
                    // SetSucceed is called only when the success response has a body. A success
                    // with an empty body skips it and reaches the final return with fr as
                    // constructed.
                    if (response.IsSuccessStatusCode)
                    {
                        var content = await response.Content.ReadAsStringAsync();
                        if (content.Length > 0)
                        {
                            fr.SetSucceed();
                            return fr;
                        }
                    }
                    else
                    {
                        var content = await response.Content.ReadAsStringAsync();

                        // Lógica: Se puede obtener un Bad Gateway por exceso en contenido de mensaje y maxpage.
                        // Por eso se interceptó el GET con un try/catch.
                        try
                        {
                            // Parses the same error.message.value path as Get, with the same
                            // fallback to status code and raw body when the path or the JSON is
                            // missing.
                            var resp = JObject.Parse(content); //Requiere referencia a Newtonsoft.Json
                            Logger.Error(string.Format("Request. DELETE. {0}", endpoint));
                            Logger.Error(string.Format("Response. DELETE. {0}", resp.ToString()));
                            JToken message = resp["error"]["message"]["value"];
                            fr.SetFailed("Service Layer: " + message.ToString());
                        }
                        catch (Exception ex1)
                        {
                            fr.SetFailed("Error. Http code: " + response.StatusCode.ToString() + "Response: " + content);
                            Logger.Error(HttpUtility.HtmlEncode(content));
                        }
                        return fr;
                    }
                }
                return fr;
            }
            catch (TaskCanceledException ex)
            {
                Logger.Error(ex);
                fr.SetFailed("Service Layer request timed out");
                return fr;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                fr.SetFailed(ex);
                return fr;
            }
        }

        //------------------------------------------------------------------------------
        public static async Task<FunctionResult> Patch(ServiceLayerSettingsModel settings, SessionData session, string endpoint, string payload)
        {
            // Método PATCH para entidades.
            // Argumentos: Nombre entidad, endpoint (ej: DeliveryNotes(2)), cuerpo con datos a grabar (del objeto a actualizar), Objeto SessionInfo.
            // Devuelve: OK o error.
            FunctionResult fr = new FunctionResult();
            // Sends the payload string as a PATCH body to the endpoint. It follows the same
            // pattern as Delete: a success with a body sets a data-less success, and a failure
            // extracts error.message.value or falls back to status code and raw body.
            try
            {
                Uri uri = new Uri(new Uri(settings.URI), endpoint);
                HttpClient client = ClientGet(settings, session, 0);

                string method = "PATCH";
                var httpVerb = new HttpMethod(method);
                // StringContent labels the payload text/plain with UTF-8 encoding. The payload
                // must already be serialized JSON, because it is sent exactly as given.
                var httpRequestMessage =
                    new HttpRequestMessage(httpVerb, uri)
                    {
                        Content = new StringContent(payload)  //payload es string, sin do…while, usar StringContent
                    };

                // With logging on, the full payload is written to the log as well as the URI and
                // route.
                if (ConfigurationManager.AppSettings["slLogRequests"] == "true")
                {
                    Logger.Info(string.Format("PATCH. URI: {0} RouteId: {1}", uri, session.RouteId));
                    Logger.Info("PATCH CONTENT");
                    Logger.Info(payload);
                }

                using (client)
                {
                    HttpResponseMessage response = await client.SendAsync(httpRequestMessage);
                    if (ConfigurationManager.AppSettings["slLogRequests"] == "true") Logger.Info(string.Format("PATCH RESPONSE CODE: {0}", response.StatusCode));
                    if (response.IsSuccessStatusCode)
                    {
                        var content = await response.Content.ReadAsStringAsync();
                        if (content.Length > 0)
                        {
                            fr.SetSucceed();
                            return fr;
                        }
                    }
                    else
                    {
                        var content = await response.Content.ReadAsStringAsync();

                        // Lógica: Se puede obtener un Bad Gateway por exceso en contenido de mensaje y maxpage.
                        // Por eso se interceptó el GET con un try/catch.
                        try
                        {
                            var resp = JObject.Parse(content); //Requiere referencia a Newtonsoft.Json
                            // On a parsed error, both the target URI and the payload are logged so
                            // the rejected data can be seen.
                            Logger.Error(string.Format("Request. PATCH. {0}. {1}", uri, payload));
                            Logger.Error(string.Format("Response.PATCH. {0}", resp.ToString()));
                            JToken message = resp["error"]["message"]["value"];
                            fr.SetFailed("Service Layer: " + message.ToString());
                        }
                        catch (Exception ex1)
                        {
                            fr.SetFailed("Error. Http code: " + response.StatusCode.ToString() + "Response: " + content);
                            Logger.Error(HttpUtility.HtmlEncode(content));
                        }
                        return fr;
                    }
                }
                return fr;
            }
            catch (TaskCanceledException ex)
            {
                Logger.Error(ex);
                fr.SetFailed("Service Layer request timed out");
                return fr;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                fr.SetFailed(ex);
                return fr;
            }
        }

        //------------------------------------------------------------------------------
        public static async Task<FunctionResult> Put(ServiceLayerSettingsModel settings, SessionData session, string endpoint, string payload)
        {
            // Método PUT para entidades.
            // Argumentos: Nombre entidad, endpoint (ej: DeliveryNotes(2)), cuerpo con datos a grabar (del objeto a actualizar), Objeto SessionInfo.
            // Devuelve: OK o error.
            FunctionResult fr = new FunctionResult();
            // Same flow as Patch, but with the PUT verb, which sends the payload as a whole
            // replacement body to the endpoint.
            try
            {
                Uri uri = new Uri(new Uri(settings.URI), endpoint);
                HttpClient client = ClientGet(settings, session, 0);

                string method = "PUT";
                var httpVerb = new HttpMethod(method);
                var httpRequestMessage =
                    new HttpRequestMessage(httpVerb, uri)
                    {
                        Content = new StringContent(payload)  //payload es string, sin do…while, usar StringContent
                    };

                if (ConfigurationManager.AppSettings["slLogRequests"] == "true")
                {
                    Logger.Info(string.Format("PUT. URI: {0} RouteId: {1}", uri, session.RouteId));
                    Logger.Info("PUT CONTENT");
                    Logger.Info(payload);
                }

                using (client)
                {
                    HttpResponseMessage response = await client.SendAsync(httpRequestMessage);
                    if (ConfigurationManager.AppSettings["slLogRequests"] == "true") Logger.Info(string.Format("PUT RESPONSE CODE: {0}", response.StatusCode));
                    if (response.IsSuccessStatusCode)
                    {
                        var content = await response.Content.ReadAsStringAsync();
                        if (content.Length > 0)
                        {
                            fr.SetSucceed();
                            return fr;
                        }
                    }
                    else
                    {
                        var content = await response.Content.ReadAsStringAsync();

                        // Lógica: Se puede obtener un Bad Gateway por exceso en contenido de mensaje y maxpage.
                        // Por eso se interceptó el GET con un try/catch.
                        try
                        {
                            var resp = JObject.Parse(content); //Requiere referencia a Newtonsoft.Json
                            Logger.Error(string.Format("Request. PUT. {0}. {1}", uri, payload));
                            Logger.Error(string.Format("Response.PUT. {0}", resp.ToString()));
                            JToken message = resp["error"]["message"]["value"];
                            fr.SetFailed("Service Layer: " + message.ToString());
                        }
                        catch (Exception ex1)
                        {
                            fr.SetFailed("Error. Http code: " + response.StatusCode.ToString() + "Response: " + content);
                            Logger.Error(HttpUtility.HtmlEncode(content));
                        }
                        return fr;
                    }
                }
                return fr;
            }
            catch (TaskCanceledException ex)
            {
                Logger.Error(ex);
                fr.SetFailed("Service Layer request timed out");
                return fr;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                fr.SetFailed(ex);
                return fr;
            }
        }

        //------------------------------------------------------------------------------
        public static async Task<FunctionResult> Post(ServiceLayerSettingsModel settings, SessionData session, string endpoint, string payload)
        {
            // Método POST para entidades.
            // Argumentos: Nombre entidad, Datos a grabar, Objeto SessionInfo.
            // Devuelve: OK o error.
            FunctionResult fr = new FunctionResult();
            // Posts the payload and, on success, returns the response text, such as the stored
            // entity, as the result. Unlike the other calls, the error branch reads error.message
            // without drilling into value.
            try
            {
                Uri uri = new Uri(new Uri(settings.URI), endpoint);
                HttpClient client = ClientGet(settings, session, 0);

                HttpRequestMessage httpRequestMessage =
                    new HttpRequestMessage(HttpMethod.Post, uri)
                    {
                        Content = new StringContent(payload)  //payload es string, sin do…while, usar StringContent
                    };

                if (ConfigurationManager.AppSettings["slLogRequests"] == "true")
                {
                    Logger.Info("------------------------------------------------------");
                    Logger.Info(string.Format("POST REQUEST. INIT. URI: {0} RouteId: {1}", uri, session.RouteId));
                    Logger.Info("POST CONTENT");
                    Logger.Info(payload);
                }

                using (client)
                {
                    HttpResponseMessage response = await client.SendAsync(httpRequestMessage);
                    if (ConfigurationManager.AppSettings["slLogRequests"] == "true")
                    {
                        Logger.Info(string.Format("POST RESPONSE CODE: {0}", response.StatusCode));
                        Logger.Info("------------------------------------------------------");
                    }
                    if (response.IsSuccessStatusCode)
                    {
                        var content = await response.Content.ReadAsStringAsync();
                        if (content.Length > 0)
                        {
                            // A success with an empty body skips this and reaches the final return
                            // with fr as constructed.
                            fr.SetSucceed(content);
                            return fr;
                        }
                    }
                    else
                    {
                        var content = await response.Content.ReadAsStringAsync();
                        // Lógica: Se puede obtener un Bad Gateway por exceso en contenido de mensaje y maxpage.
                        // Por eso se interceptó el GET con un try/catch.
                        try
                        {
                            var resp = JObject.Parse(content); //Requiere referencia a Newtonsoft.Json
                            Logger.Error(string.Format("ServiceLayer Response.POST. {0}", resp.ToString()));
                            // When message is an object, its whole JSON text goes into the failure
                            // string. When it is a plain string, only that string is used.
                            JToken message = resp["error"]["message"];
                            fr.SetFailed("Service Layer: " + message.ToString());
                        }
                        catch (Exception ex1)
                        {
                            fr.SetFailed("Error. Http code: " + response.StatusCode.ToString() + "Response: " + content);
                            Logger.Error(HttpUtility.HtmlEncode(content));
                        }
                        return fr;
                    }
                }
                return fr;
            }
            catch (TaskCanceledException ex)
            {
                Logger.Error(ex);
                fr.SetFailed("Service Layer request timed out");
                return fr;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                // The endpoint and payload are logged only on exceptions, not on failure status
                // codes.
                Logger.Error(string.Format("ServiceLayer Request. POST. {0}. {1}", endpoint, payload));
                fr.SetFailed(ex);
                return fr;
            }
        }

        //------------------------------------------------------------------------------
        public static async Task<FunctionResult> Post(SessionData session, string endpoint, string payload)
        {
            // Método POST para entidades.
            // Argumentos: Nombre entidad, Datos a grabar, Objeto SessionInfo.
            // Devuelve: OK o error.
            FunctionResult fr = new FunctionResult();
            // Same as the Post above, but the base URI and custom headers come from
            // session.Settings. The error branch reads error.message.value, as Get does.
            try
            {
                // session.Settings is filled by Login. A session built any other way without
                // Settings throws here, and the exception becomes a failed result in the general
                // catch.
                Uri uri = new Uri(new Uri(session.Settings.URI), endpoint);
                HttpClient client = ClientGet(session.Settings, session, 0);

                HttpRequestMessage httpRequestMessage =
                    new HttpRequestMessage(HttpMethod.Post, uri)
                    {
                        Content = new StringContent(payload)  //payload es string, sin do…while, usar StringContent
                    };

                if (ConfigurationManager.AppSettings["slLogRequests"] == "true")
                {
                    Logger.Info(string.Format("POST. URI: {0} RouteId: {1}", uri, session.RouteId));
                    Logger.Info("POST CONTENT");
                    Logger.Info(payload);
                }

                using (client)
                {
                    HttpResponseMessage response = await client.SendAsync(httpRequestMessage);
                    if (ConfigurationManager.AppSettings["slLogRequests"] == "true") Logger.Info(string.Format("GET RESPONSE CODE: {0}", response.StatusCode));

                    if (response.IsSuccessStatusCode)
                    {
                        var content = await response.Content.ReadAsStringAsync();
                        if (content.Length > 0)
                        {
                            fr.SetSucceed(content);
                            return fr;
                        }
                    }
                    else
                    {
                        var content = await response.Content.ReadAsStringAsync();
                        try
                        {
                            var resp = JObject.Parse(content); //Requiere referencia a Newtonsoft.Json
                            // The request URI and payload are logged before the long error
                            // response.
                            Logger.Error(string.Format("ServiceLayer Request. POST. {0}. {1}", uri, payload));
                            Logger.Error(string.Format("ServiceLayer Response.POST. {0}", resp.ToString())); //Suele quedar muy largo el mensaje del error, por eso lo guardo en log soporte.
                            JToken message = resp["error"]["message"]["value"];
                            fr.SetFailed("Service Layer: " + message.ToString());
                        }
                        catch (Exception ex1)
                        {
                            fr.SetFailed("Error. Http code: " + response.StatusCode.ToString() + "Response: " + content);
                            Logger.Error(HttpUtility.HtmlEncode(content));
                        }
                        return fr;
                    }
                }
                return fr;
            }
            catch (TaskCanceledException ex)
            {
                Logger.Error(ex);
                fr.SetFailed("Service Layer request timed out");
                return fr;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                Logger.Error(string.Format("ServiceLayer Request. POST. {0}. {1}", endpoint, payload));
                fr.SetFailed(ex);
                return fr;
            }
        }

        //------------------------------------------------------------------------------
        public static async Task<FunctionResult> GetConnection(ServiceLayerSettingsModel settings, SessionData session, LoginReq loginRequest)
        {
            // Mantener viva la conexión a la empresa en SAP Business One.
            // Argumentos: Información de sesión SessionData, LoginRequest.
            // Devuelve resultado de funcion, error al fallar y un objeto de SessionData al funcionar bien.
            FunctionResult fr = new FunctionResult();
            // Three outcomes are possible: the given session is returned after a successful probe,
            // a fresh Login result is returned, or a failure is returned. The probe is a POST to a
            // company-service action; its status code decides whether the session is still
            // accepted.
            try
            {
                // A new login is needed when there is no session, no SessionId, or the expiry time
                // has passed; for example, ValidUntil 10:00 with the clock at 10:05. A ValidUntil
                // of DateTime.MinValue means no expiry is known, so the time check is skipped and
                // the server probe decides.
                if (session == null || string.IsNullOrEmpty(session.SessionId) || (session.ValidUntil != DateTime.MinValue && DateTime.Now > session.ValidUntil))
                {
                    // Login's FunctionResult is returned as-is, so callers get the new SessionData
                    // in it.
                    return await Login(settings, loginRequest);
                }

                Uri uri = new Uri(new Uri(settings.URI), "CompanyService_GetPathAdmin");
                HttpClient client = ClientGet(settings, session, 0);

                using (client)
                {
                    // An empty body is posted; only the status code of this call matters.
                    HttpResponseMessage response = await client.PostAsync(uri, new StringContent(""));
                    if (response.IsSuccessStatusCode)
                    {
                        // The same session object is returned unchanged; its expiry time is not
                        // extended here.
                        fr.SetSucceed(session);
                        return fr;
                    }

                    var content = await response.Content.ReadAsStringAsync();
                    try
                    {
                        var resp = JObject.Parse(content); //Requiere referencia a Newtonsoft.Json
                        JToken code = resp["error"]["code"];
                        // A numeric or string code 301 both give "301" through ToString. A missing
                        // error or code key throws into the catch, which sets a failure with the
                        // raw body.
                        if (code.ToString() == "301")
                        {
                            Logger.Info("Login again");
                            //session invalid, login again
                            return await Login(settings, loginRequest);
                        }
                    }
                    catch (Exception ex1)
                    {
                        fr.SetFailed("Error. Http code: " + response.StatusCode.ToString() + "Response: " + content);
                        Logger.Error(HttpUtility.HtmlEncode(content));
                    }

                    // Reached with fr as constructed when the error JSON parsed but its code was
                    // not 301, because only the catch sets a failure.
                    return fr;
                }
            }
            catch (TaskCanceledException ex)
            {
                Logger.Error(ex);
                fr.SetFailed("Service Layer request timed out");
                return fr;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                // One level of InnerException is unwrapped before SetFailed, so the failure
                // carries the underlying cause. Both the outer and the inner exception are logged.
                if (ex.InnerException != null) ex = ex.InnerException;
                Logger.Error(ex);
                fr.SetFailed(ex);
                return fr;
            }
        }

        //------------------------------------------------------------------------------
        public static async Task<FunctionResult> Batch(ServiceLayerSettingsModel settings, SessionData session, BatchRequest batch)
        {
            // Función Base para soporte de batch de ServiceLayer.
            // Argumentos: configuración, sesión activa y un objeto BatchRequest.
            // Devuelve: FunctionResult con resultado del batch (OK o mensaje de error).

            FunctionResult fr = new FunctionResult();
            // Packs every Request into one multipart/mixed POST to $batch. When IsChangeSet is
            // set, the parts are nested in a change set. The reply is then scanned part by part
            // and the first failed part is returned.
            try
            {
                if (ConfigurationManager.AppSettings["slLogRequests"] == "true")
                    Logger.Info("Entering batch");

                // The "$" is a literal character in the relative reference, so the base URI needs
                // a trailing slash as in Login.
                Uri uri = new Uri(new Uri(settings.URI), "$batch");
                HttpClient client = ClientGet(settings, session, 0);

                Guid boundary = Guid.NewGuid();
                // MultipartContent takes this text as the boundary itself and writes "--" before
                // it on each delimiter line. A new Guid keeps the boundary from appearing in the
                // payloads.
                MultipartContent batchContent = new MultipartContent("mixed", "--batchBoundary" + boundary.ToString());

                Guid changeSetBoundary = Guid.NewGuid();
                // "--changeSetBoundary" plus a 36-character Guid string is 55 characters, within
                // the 70-character limit that MultipartContent enforces on boundaries.
                MultipartContent changeSetContent = new MultipartContent("mixed", "--changeSetBoundary" + changeSetBoundary.ToString());

                foreach (Request batchReq in batch.Requests)
                {
                    // The verb is the ToString text of batchReq.Method, so that text must be a
                    // valid HTTP method name such as POST or PATCH.
                    var method = new HttpMethod(batchReq.Method.ToString());
                    var requestMessage = new HttpRequestMessage(method, new Uri(new Uri(settings.URI), batchReq.Endpoint))
                    {
                        Content = new StringContent(batchReq.Content)
                    };

                    // StringContent sets text/plain with UTF-8 encoding by default. That header is
                    // replaced so each inner request declares application/json.
                    if (requestMessage.Content.Headers.Contains("Content-Type"))
                        requestMessage.Content.Headers.Remove("Content-Type");
                    requestMessage.Content.Headers.Add("Content-Type", "application/json");
                    // HttpMessageContent serialises the whole inner request, including the request
                    // line, headers and body, as the body of one MIME part.
                    var httpReq = new HttpMessageContent(requestMessage);

                    if (httpReq.Headers.Contains("Content-Type"))
                        httpReq.Headers.Remove("Content-Type");
                    // HttpMessageContent sets its own Content-Type with a msgtype parameter. It is
                    // replaced with plain application/http and a binary transfer encoding for each
                    // part.
                    httpReq.Headers.Add("Content-Type", "application/http");
                    httpReq.Headers.Add("Content-Transfer-Encoding", "binary");

                    // Inside a change set, each part gets a Content-ID from the request. Outside
                    // one, parts go straight into the batch without an ID.
                    if (batch.IsChangeSet)
                    {
                        httpReq.Headers.Add("Content-ID", batchReq.ContentID.ToString());
                        changeSetContent.Add(httpReq);
                    }
                    else
                    {
                        batchContent.Add(httpReq);
                    }
                }

                // With IsChangeSet, the batch body holds exactly one part, the change set
                // containing all requests.
                if (batch.IsChangeSet)
                    batchContent.Add(changeSetContent);

                HttpRequestMessage batchRequest = new HttpRequestMessage(HttpMethod.Post, uri)
                {
                    Content = batchContent
                };

                if (ConfigurationManager.AppSettings["slLogRequests"] == "true")
                {
                    // Reading the content for the log serialises it once. The same content object
                    // is still sent below.
                    string contentString = await batchContent.ReadAsStringAsync();
                    Logger.Info(string.Format("Content is the following. Length is {0}", contentString.Length));
                    Logger.Info(contentString);
                }

                using (client)
                {
                    // SendAsync's default completion option buffers the whole response, which lets
                    // the IOException handler below read the body again.
                    HttpResponseMessage response = await client.SendAsync(batchRequest);
                    if (response.IsSuccessStatusCode)
                    {
                        if (ConfigurationManager.AppSettings["slLogRequests"] == "true")
                            Logger.Info(string.Format("Response success code is {0}", response.StatusCode));

                        try
                        {
                            //Procesamiento normal de respuesta
                            var content = await response.Content.ReadAsMultipartAsync();
                            // Returns on the first part that failed; parts that succeeded are
                            // passed over so later parts are examined. For a change set, the
                            // whole set is that first part.
                            for (int i = 0; i < content.Contents.Count; i++)
                            {
                                var resp = await content.Contents[i].ReadAsStringAsync();
                                // Contains matches anywhere in the part text. A "HTTP/1.1 200 OK"
                                // part counts as failed. For a change set, the single part passes
                                // when any inner response has one of these two lines.
                                if (resp.Contains("HTTP/1.1 201 Created") || resp.Contains("HTTP/1.1 204 No Content"))
                                {
                                    fr.SetSucceed(resp);
                                    continue;
                                }
                                else
                                {
                                    fr.SetFailed("ServiceLayer error");
                                    Logger.Info("Batch ERROR");
                                    Logger.Info("----REQUEST-----");
                                    // On failure every request body in the batch is logged,
                                    // because the failed part's text does not say which request
                                    // caused it.
                                    foreach (Request batchReq in batch.Requests)
                                        Logger.Info(batchReq.Content);
                                    Logger.Info("----RESPONSE-----");
                                    Logger.Info(resp);

                                    // The part text starts with HTTP status and header lines, so
                                    // the JSON error body is cut out before parsing.
                                    string jsonPart = ExtractJsonPayload(resp);

                                    if (string.IsNullOrEmpty(jsonPart))
                                    {
                                        // Overwrites the generic "ServiceLayer error" set above
                                        // with a more specific text.
                                        fr.SetFailed("Service Layer: No JSON body found in response");
                                    }
                                    else
                                    {
                                        try
                                        {
                                            var doc = JObject.Parse(jsonPart);
                                            var message = ExtractErrorMessage(doc);

                                            fr.SetFailed("Service Layer: " + message);
                                        }
                                        catch (Exception ex)
                                        {
                                            Logger.Error(ex);
                                            fr.SetFailed("Service Layer: Unexpected error format");
                                        }
                                    }


                                    // Later parts are not examined once one has failed.
                                    return fr;
                                }
                            }
                            // Reached when every part succeeded (the result keeps the last part's
                            // text) or when the multipart response has no parts.
                            if (content.Contents.Count == 0) fr.SetSucceed();
                            return fr;
                        }
                        catch (IOException)
                        {
                            if (ConfigurationManager.AppSettings["slLogRequests"] == "true")
                                Logger.Info("IOException failure");

                            // Because the response was buffered, it can be read a second time as
                            // plain text here.
                            string contentString = await response.Content.ReadAsStringAsync();
                            Logger.Error(contentString);

                            // A body with no complete JSON object gives null, and Parse then
                            // throws. A missing error key makes the indexer throw as well. Both
                            // exceptions reach the outer catch.
                            string jsonStr = ExtractFirstJsonObject(contentString);
                            var errorResp = JObject.Parse(jsonStr); //Requiere referencia a Newtonsoft.Json
                            JToken errorObj = errorResp["error"]["message"];
                            fr.SetFailed("Service Layer: " + errorObj?.ToString());
                            return fr;
                        }
                    }
                    else
                    {
                        // A failure status on the batch request itself, as opposed to a failed
                        // part, is handled like a failed Get.
                        var content = await response.Content.ReadAsStringAsync();
                        if (ConfigurationManager.AppSettings["slLogRequests"] == "true")
                        {
                            Logger.Info(string.Format("Response failure code is {0}", response.StatusCode));
                            Logger.Info("Response content is " + content);
                        }
                        try
                        {
                            // The same error.message.value path and raw-body fallback as the
                            // single-request calls.
                            var resp = JObject.Parse(content); //Requiere referencia a Newtonsoft.Json
                            JToken message = resp["error"]["message"]["value"];
                            fr.SetFailed("Service Layer: " + message.ToString());
                            return fr;
                        }
                        catch (Exception ex)
                        {
                            fr.SetFailed("Error. Http code: " + response.StatusCode.ToString() + "Response: " + content);
                            Logger.Error(HttpUtility.HtmlEncode(content));
                            return fr;
                        }
                    }
                }
            }
            catch (TaskCanceledException ex)
            {
                Logger.Error(ex);
                fr.SetFailed("Service Layer request timed out");
                return fr;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                // One level of InnerException is unwrapped, as in GetConnection.
                if (ex.InnerException != null) ex = ex.InnerException;
                Logger.Error(ex);
                fr.SetFailed(ex);
                return fr;
            }
        }

        /// <summary>
        /// Returns the first balanced JSON object or array in the text, or null when there is none
        /// or it never closes. For a part such as a status line and headers followed by
        /// {"error":{"message":"a}b"}}, depth goes 1, 2, back to 1 and then to 0. The "}" inside
        /// the quoted string is skipped, so the whole object is returned.
        /// </summary>
        private static string ExtractJsonPayload(string text)
        {
            if (string.IsNullOrEmpty(text))
                return null;

            // The first "{" or "[" decides the kind of value. Everything before it, such as the
            // HTTP status line and headers, is ignored.
            int start = text.IndexOfAny(new[] { '{', '[' });
            if (start < 0)
                return null;

            char open = text[start];   // { o [
            // Only the opening kind and its matching closer change depth. Brackets of the other
            // kind are passed over, which is harmless when the value is well-formed.
            char close = open == '{' ? '}' : ']';

            int depth = 0;
            bool inString = false;

            for (int i = start; i < text.Length; i++)
            {
                char c = text[i];

                // comillas
                if (c == '"')
                {
                    // A quote is escaped only when an odd number of backslashes precede it. \"
                    // leaves the string state unchanged, while \\" toggles it, because the two
                    // backslashes escape each other.
                    int b = 0;
                    int x = i - 1;

                    // contar barras invertidas hacia atrás
                    while (x >= 0 && text[x] == '\\')
                    {
                        b++;
                        x--;
                    }

                    // Cambiar estado de comilla.
                    if (b % 2 == 0)
                        inString = !inString;

                    continue;
                }

                // Brackets are counted only outside string literals.
                if (!inString)
                {

                    if (c == open)
                        depth++;
                    else if (c == close)
                    {
                        depth--;

                        if (depth == 0)
                        {
                            // Substring length i - start + 1 includes the closing bracket.
                            string json = text.Substring(start, i - start + 1);

                            return json;
                        }
                    }
                }
            }

            // Reached when the text ends before depth returns to 0.
            return null;
        }

        /// <summary>
        /// Picks the most specific readable message from an error document, trying the cases in
        /// this order. For {"error":{"message":{"value":"X"}}} it returns "X". For
        /// {"error":{"details":[{"message":"A"},{"message":"B"}]}} it returns "A | B". Otherwise it
        /// returns a top-level message, and finally the whole document text.
        /// </summary>
        private static string ExtractErrorMessage(JObject doc)
        {
            if (doc == null)
                return "Unknown error";

            var error = doc["error"];
            if (error != null)
            {
                // Caso estándar
                var msg = error["message"];
                if (msg != null)
                {
                    // An object message without a value key falls back to the object's full JSON
                    // text.
                    if (msg.Type == JTokenType.Object)
                        return msg["value"]?.ToString() ?? msg.ToString();

                    return msg.ToString();
                }

                // Caso validation error (details array)
                var details = error["details"];
                // Details entries whose message is missing or empty are dropped before joining. An
                // array with none left falls through to the fallback.
                if (details != null && details.Type == JTokenType.Array)
                {
                    var messages = details
                        .Children()
                        .Select(d => d["message"]?.ToString())
                        .Where(s => !string.IsNullOrEmpty(s));

                    if (messages.Any())
                        return string.Join(" | ", messages);
                }
            }

            // Fallback (por si el error tiene otro formato)
            string fallback = doc["message"]?.ToString();
            // An empty top-level message is treated like a missing one.
            if (!string.IsNullOrEmpty(fallback))
                return fallback;

            // Last resort: the full JSON text, so the caller never gets an empty message from a
            // non-null document.
            return doc.ToString();
        }

        /// <summary>
        /// Returns the text from the first "{" to the "}" that brings the count back to 0, or null
        /// when none does. Unlike ExtractJsonPayload, it ignores string literals, so braces inside
        /// JSON string values are counted too.
        /// </summary>
        private static string ExtractFirstJsonObject(string response)
        {
            int depth = 0;
            bool started = false;
            int start = -1;

            for (int i = 0; i < response.Length; i++)
            {
                // The first "{" marks the start; later ones only raise depth.
                if (response[i] == '{')
                {
                    if (!started)
                    {
                        started = true;
                        start = i;
                    }
                    depth++;
                }
                else if (response[i] == '}')
                {
                    // Depth is decremented even before any "{" has been seen; a match is returned
                    // only once started is set.
                    depth--;

                    if (started && depth == 0)
                    {
                        // tenemos un JSON completo
                        return response.Substring(start, i - start + 1);
                    }
                }
            }

            // No complete object was found, so the caller's Parse receives null.
            return null;
        }

        //------------------------------------------------------------------------------
        public static FunctionResult BatchResponseParse(string response)
        {
            // Función interna del módulo Batch que servirá para parsear la respuesta.
            // Argumentos: Objeto response de tipo string.
            // Devuelve: Lista de BatchResponse con cada respuesta parseada.
            FunctionResult fr = new FunctionResult();
            // Cuts a raw change-set reply into BatchResponse items by searching for fixed markers
            // in sequence, with no MIME parsing. Each item is expected to contain, in this order,
            // Content-ID, an HTTP status line, a header starting with Content, Location, text
            // containing OData, a JSON body and a --changesetresponse delimiter. If a marker is
            // missing, IndexOf returns -1 and Substring throws, so the catch returns a failure
            // instead of a partial list.
            List<BatchResponse> result = new List<BatchResponse>();
            try
            {
                //La respuesta viene del tipo sincronico es decir, vas a obtener todas las respuestas de todos los requerimientos de ese contenedor batch 
                int idxResponse = 0;
                // A "Content-ID" at index 0 does not satisfy the > 0 test, so the reply must have
                // some text before the first one.
                while (response.IndexOf("Content-ID", idxResponse) > 0)
                {
                    BatchResponse response0 = new BatchResponse();
                    // Adding 12 skips "Content-ID" (10 characters) plus ": ". For "Content-ID:
                    // 3\r\n\r\nHTTP/1.1 201 Created" the cursor lands on "3".
                    idxResponse = response.IndexOf("Content-ID", idxResponse) + 12;
                    // The ID text runs up to "HTTP", e.g. "3\r\n\r\n". Convert.ToInt32 accepts the
                    // trailing CR and LF as white space and yields 3.
                    string contentId0 = response.Substring(idxResponse, response.IndexOf("HTTP", idxResponse) - idxResponse);
                    response0.ContentId = Convert.ToInt32(contentId0);
                    idxResponse = response.IndexOf("HTTP", idxResponse);
                    // The status keeps everything up to the next "Content", e.g. "HTTP/1.1 201
                    // Created\r\n", including the line break.
                    string httpStatus0 = response.Substring(idxResponse, response.IndexOf("Content", idxResponse) - idxResponse);
                    response0.HttpStatus = httpStatus0;
                    idxResponse = response.IndexOf("Location", idxResponse);
                    // The Location value keeps its "Location" header name and runs up to the next
                    // occurrence of "OData".
                    string location = response.Substring(idxResponse, response.IndexOf("OData", idxResponse) - idxResponse);
                    response0.Location = location;
                    idxResponse = response.IndexOf("{", idxResponse);
                    // The JSON runs from the first "{" after Location to the next delimiter,
                    // including any trailing line breaks, which JObject.Parse tolerates.
                    string json = response.Substring(idxResponse, response.IndexOf("--changesetresponse", idxResponse) - idxResponse);
                    response0.JsonData = JObject.Parse(json);
                    result.Add(response0);
                }
                // An input with no Content-ID marker gives a success with an empty list.
                fr.SetSucceed(result);
                return fr;

            }
            catch (TaskCanceledException ex)
            {
                Logger.Error(ex);
                fr.SetFailed("Service Layer request timed out");
                return fr;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                fr.SetFailed(ex);
                return fr;
            }
        }

        //------------------------------------------------------------------------------
        private static HttpClient ClientGet(SessionData session, int maxPageSize = 0)
        {
            // Método interno para obtener la configuración básica de los request.
            // Argumentos: Objeto SessionData.
            // Devuelve: Objeto HttpRequest, sin contenido.
            var handler = new HttpClientHandler()
            {
                AllowAutoRedirect = true,
                AutomaticDecompression = DecompressionMethods.Deflate | DecompressionMethods.GZip,
                UseCookies = false
            };

            // Same construction as the settings-based ClientGet, but the custom headers come from
            // session.Settings, so that property must be set, as Login does.
            var client = new HttpClient(handler);

            //ACCEPT header
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("*/*")); //Tipos de datos soportados

            client.DefaultRequestHeaders.Add("Cookie", session.Cookie);

            if (ConfigurationManager.AppSettings["slMaxPageSize"] != null) int.TryParse(ConfigurationManager.AppSettings["slMaxPageSize"], out maxPageSize);
            client.DefaultRequestHeaders.Add("Prefer", string.Format("odata.maxpagesize={0}", maxPageSize));

            int timeoutSeconds = 60; //desfault
            if (ConfigurationManager.AppSettings["slTimeOutSeconds"] != null) int.TryParse(ConfigurationManager.AppSettings["slTimeOutSeconds"], out timeoutSeconds);
            client.Timeout = new TimeSpan(0, 0, timeoutSeconds);

            // A null session.Settings throws here, inside the caller's try block.
            if (!string.IsNullOrEmpty(session.Settings.HeaderKey1)) client.DefaultRequestHeaders.Add(session.Settings.HeaderKey1, session.Settings.HeaderValue1);  //CUSTOM header1
            if (!string.IsNullOrEmpty(session.Settings.HeaderKey2)) client.DefaultRequestHeaders.Add(session.Settings.HeaderKey2, session.Settings.HeaderValue2);  //CUSTOM header2

            return client;
        }

        //------------------------------------------------------------------------------
        public async static Task<FunctionResult> Get(SessionData session, string endpoint)
        {
            // Método GET para vistas SQL, Query Manager o Querys Genéricos.
            // Argumentos: Objeto SessionData, Endpoint (nombre vista sql, query mgr o generico).
            // Devuelve: Json deseado o error.
            FunctionResult fr = new FunctionResult();
            // Same flow as the settings-based Get, taking the base URI and headers from
            // session.Settings. A success with an empty body leaves fr as constructed.
            try
            {
                Uri uri = new Uri(new Uri(session.Settings.URI), endpoint);
                if (ConfigurationManager.AppSettings["slLogRequests"] == "true") Logger.Info(string.Format("GET. URI: {0} RouteId: {1}", uri, session.RouteId));
                HttpClient client = ClientGet(session, 0);

                using (client)
                {
                    HttpResponseMessage response = await client.GetAsync(uri);
                    string content = await response.Content.ReadAsStringAsync();
                    // With logging on, the whole response body is logged as well, whatever its
                    // size.
                    if (ConfigurationManager.AppSettings["slLogRequests"] == "true")
                    {
                        Logger.Info(string.Format("GET RESPONSE CODE: {0}", response.StatusCode));
                        Logger.Info("RESPONSE content: " + content);
                    }
                    if (response.IsSuccessStatusCode)
                    {
                        if (content.Length > 0)
                        {
                            fr.SetSucceed(content);
                            return fr;
                        }
                    }
                    else
                    {

                        // Lógica: Se puede obtener un Bad Gateway por exceso en contenido de mensaje y maxpage.
                        // Por eso se interceptó el GET con un try/catch.
                        try
                        {
                            var resp = JObject.Parse(content); //Requiere referencia a Newtonsoft.Json
                            Logger.Error(string.Format("Request. GET. {0}", endpoint));
                            Logger.Error(string.Format("Response. GET. {0}", resp.ToString()));
                            JToken message = resp["error"]["message"]["value"];
                            fr.SetFailed("Service Layer: " + message.ToString());
                        }
                        catch (Exception ex1)
                        {
                            Logger.Error(string.Format("Request. GET. {0}", endpoint));
                            Logger.Error(string.Format("Response. StatusCode. {0}", response.StatusCode.ToString()));
                            Logger.Error(HttpUtility.HtmlEncode(content));
                            fr.SetFailed("Error. Http code: " + response.StatusCode.ToString() + "Response: " + content);
                        }
                    }
                }
                return fr;
            }
            catch (TaskCanceledException ex)
            {
                Logger.Error(ex);
                fr.SetFailed("Service Layer request timed out");
                return fr;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                Logger.Error(string.Format("Request. GET. {0}", endpoint));
                fr.SetFailed(ex);
                return fr;
            }
        }

        //------------------------------------------------------------------------------
        public static async Task<FunctionResult> Logout(SessionData session)
        {
            // Cerrar la sesión en Service Layer.
            // Argumentos: SessionData.
            // Devuelve FunctionResult.
            FunctionResult fr = new FunctionResult();
            // Ends the session by posting an empty body to Logout. Only a timeout or another
            // exception sets a failure; any status code the server returns is just logged.
            try
            {
                Uri uri = new Uri(new Uri(session.Settings.URI), "Logout");
                HttpClient client = ClientGet(session.Settings, session, 0);

                HttpRequestMessage httpRequestMessage =
                    new HttpRequestMessage(HttpMethod.Post, uri)
                    {
                        Content = new StringContent("")  //payload es string, sin do…while, usar StringContent
                    };

                if (ConfigurationManager.AppSettings["slLogRequests"] == "true")
                    Logger.Info(string.Format("LOGOUT POST. URI: {0} RouteId: {1}", uri, session.RouteId));

                using (client)
                {
                    // The response is not checked for success, so a rejected logout still reaches
                    // the return below.
                    HttpResponseMessage response = await client.SendAsync(httpRequestMessage);
                    if (ConfigurationManager.AppSettings["slLogRequests"] == "true")
                        Logger.Info(string.Format("LOGOUT RESPONSE CODE: {0}", response.StatusCode));
                }
                // fr is returned as constructed, with no SetSucceed call, whenever the request
                // itself completed.
                return fr;
            }
            catch (TaskCanceledException ex)
            {
                Logger.Error(ex);
                fr.SetFailed("Service Layer request timed out");
                return fr;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                fr.SetFailed(ex);
                return fr;
            }
        }
    }
}
