/*
 * Wraps the CertCapture REST API as static async methods, each of which builds its own HttpClient
 * through GetHttpClient, sends one request, and turns the outcome into a FunctionResult instead of
 * throwing. GetHttpClient reads connection settings from the database on every call and sets the
 * base address, client id, customer key and Basic authorization headers, so no client is shared
 * between calls. Most methods read the body, parse it as a JSON object, and fail when the HTTP
 * status is not a success or when the body carries an "error" key. On success the result holds the
 * parsed object, a single token, or nothing. Any exception, including a parse error, is logged
 * through Globals.LogError and stored in the result.
 */
using Valrabex.Common;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;

namespace Valrabex.AvataxLogic.CertCapture
{
    public static class CertCaptureClient
    {
        /// <summary>
        /// Builds a fresh client for one request; the caller owns it and every method here disposes
        /// it with a using declaration. Settings come from CertCaptureSettings.GetSettings, which
        /// queries the database each time, so a change to the settings row applies to the next call
        /// without a restart.
        /// </summary>
        public static HttpClient GetHttpClient()
        {
            HttpClient httpClient = new HttpClient();
            string authorization;

            // If no settings row exists, Uri is null and new Uri throws. The catch then returns a
            // client with no base address and none of the headers set, and the caller's relative
            // request throws InvalidOperationException, which that caller's own catch turns into a
            // failed result.
            try
            {
                CertCaptureSettings appSettings = CertCaptureSettings.GetSettings();
                httpClient.BaseAddress = new Uri(appSettings.Uri);
                // TryAddWithoutValidation adds the header without format checks and reports a
                // problem by returning false rather than throwing, so a rejected header is
                // silently absent.
                httpClient.DefaultRequestHeaders.TryAddWithoutValidation("x-client-id", appSettings.ClientCode);
                // Sent with the same fixed value on every request; the methods that take a
                // cardCode place it in the customer segment of the path.
                httpClient.DefaultRequestHeaders.TryAddWithoutValidation("x-customer-primary-key", "customer_number");
                // Basic credentials are "user:pass" encoded to Base64; for user "a" and password
                // "b" the text "a:b" becomes "YTpi", and the header value is "Basic YTpi". The
                // bytes come from Encoding.Default, so non-ASCII characters depend on that
                // encoding.
                authorization = String.Format("{0}:{1}", appSettings.User, appSettings.Pass);
                httpClient.DefaultRequestHeaders.TryAddWithoutValidation("authorization", String.Format("Basic {0}", Convert.ToBase64String(System.Text.Encoding.Default.GetBytes(authorization))));

                return httpClient;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                return httpClient;
            }
        }

        /// <summary>
        /// Posts an empty JSON body to the token endpoint and, on success, puts the list of strings
        /// found under response.clientIds into the result.
        /// </summary>
        public static async System.Threading.Tasks.Task<FunctionResult> AuthGetToken()
        {
            FunctionResult fr = new FunctionResult();

            try
            {
                string responseBody;

                using HttpClient httpClient = CertCaptureClient.GetHttpClient();

                using StringContent content = new StringContent(String.Empty, Encoding.Default, "application/json");

                using HttpResponseMessage response = await httpClient.PostAsync("v2/auth/get-token", content);

                // The body is read before the status is checked so that the "error" text is
                // available on both paths. JObject.Parse throws on an empty body or a JSON array,
                // which lands in the catch as a failed result.
                responseBody = await response.Content.ReadAsStringAsync();

                JObject jResponse = JObject.Parse(responseBody);

                if (response.IsSuccessStatusCode)
                {
                    // Unlike the other calls, success here is decided by the presence of
                    // "response" rather than the absence of "error". If "response" exists but has
                    // no "clientIds", the null token makes ToObject throw and the catch reports
                    // it.
                    if (jResponse.ContainsKey("response"))
                    {
                        fr.SetSucceed(jResponse["response"]["clientIds"].ToObject<List<String>>());
                    }
                    else
                    {
                        // When the body has neither "response" nor "error", jResponse["error"] is
                        // null and ToString throws, so this case also ends in the catch.
                        fr.SetFailed(jResponse["error"].ToString());
                    }
                }
                else
                {
                    // StatusCode.ToString gives the enum name, and a missing "error" key formats
                    // as empty: a 401 with no error field yields "CertCapture API error. Http
                    // code: Unauthorized. Desc: ".
                    fr.SetFailed(string.Format("CertCapture API error. Http code: {0}. Desc: {1}", response.StatusCode.ToString(), jResponse["error"]));
                }
                return fr;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                fr.SetFailed(ex);
                return fr;
            }
        }

        /// <summary>
        /// Every one of the 13 keys read below must exist in data. A missing key makes data[key]
        /// null and ToString throws, so the whole call fails through the catch. A key holding JSON
        /// null is sent as an empty string.
        /// </summary>
        public static async System.Threading.Tasks.Task<FunctionResult> CustomerAdd(JObject data)
        {
            FunctionResult fr = new FunctionResult();

            try
            {
                FormUrlEncodedContent formContent = new FormUrlEncodedContent(new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("customer_number", data["customer_number"].ToString()),
                    new KeyValuePair<string, string>("name", data["name"].ToString()),
                    new KeyValuePair<string, string>("attn_name", data["attn_name"].ToString()),
                    new KeyValuePair<string, string>("contact_name", data["contact_name"].ToString()),
                    new KeyValuePair<string, string>("address_line1", data["address_line1"].ToString()),
                    new KeyValuePair<string, string>("address_line2", data["address_line2"].ToString()),
                    new KeyValuePair<string, string>("phone_number", data["phone_number"].ToString()),
                    new KeyValuePair<string, string>("city", data["city"].ToString()),
                    new KeyValuePair<string, string>("zip", data["zip"].ToString()),
                    new KeyValuePair<string, string>("email_address", data["email_address"].ToString()),
                    new KeyValuePair<string, string>("fax_number", data["fax_number"].ToString()),
                    new KeyValuePair<string, string>("country", data["country"].ToString()),
                    new KeyValuePair<string, string>("state", data["state"].ToString())
                });

                // The customer fields travel as a url-encoded form body in a PUT, not as JSON.
                string responseBody;

                using HttpClient httpClient = CertCaptureClient.GetHttpClient();

                using HttpResponseMessage response = await httpClient.PutAsync("v2/customers", formContent);

                responseBody = await response.Content.ReadAsStringAsync();

                JObject jResponse = JObject.Parse(responseBody);

                if (response.IsSuccessStatusCode)
                {
                    // A 2xx response can still carry an "error" key, so that key is checked before
                    // the call is treated as a success.
                    if (jResponse.ContainsKey("error"))
                    {
                        fr.SetFailed(jResponse["error"].ToString());
                    }
                    else
                    {
                        fr.SetSucceed(jResponse["id"]); // returns certCaptureCustomerId
                    }
                }
                else
                {
                    fr.SetFailed(string.Format("CertCapture API error. Http code: {0}. Desc: {1}", response.StatusCode.ToString(), jResponse["error"]));
                }
                return fr;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                fr.SetFailed(ex);
                return fr;
            }
        }

        /// <summary>
        /// The whole array is turned into JSON text by JToken.ToString, with indented formatting,
        /// and sent as the value of the single form field ship_to_states. cardCode is put into the
        /// path by String.Format as given.
        /// </summary>
        public static async System.Threading.Tasks.Task<FunctionResult> CustomerShipTosAdd(string cardCode, JArray data)
        {
            FunctionResult fr = new FunctionResult();

            try
            {
                FormUrlEncodedContent formContent = new FormUrlEncodedContent(new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("ship_to_states", data.ToString())
                });

                string responseBody;

                using HttpClient httpClient = CertCaptureClient.GetHttpClient();

                using HttpResponseMessage response = await httpClient.PutAsync(String.Format("v2/customers/{0}/shiptostates", cardCode), formContent);

                responseBody = await response.Content.ReadAsStringAsync();

                JObject jResponse = JObject.Parse(responseBody);

                if (response.IsSuccessStatusCode)
                {
                    if (jResponse.ContainsKey("error"))
                    {
                        fr.SetFailed(jResponse["error"].ToString());
                    }
                    else
                    {
                        // The result value is the "id" token, or null if the body has no such key.
                        fr.SetSucceed(jResponse["id"]);
                    }
                }
                else
                {
                    fr.SetFailed(string.Format("CertCapture API error. Http code: {0}. Desc: {1}", response.StatusCode.ToString(), jResponse["error"]));
                }
                return fr;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                fr.SetFailed(ex);
                return fr;
            }
        }

        /// <summary>
        /// Returns the whole parsed response object on success; callers pick out the fields they
        /// need.
        /// </summary>
        public static async System.Threading.Tasks.Task<FunctionResult> CountriesFind()
        {
            FunctionResult fr = new FunctionResult();

            try
            {
                string responseBody;

                using HttpClient httpClient = CertCaptureClient.GetHttpClient();

                using HttpResponseMessage response = await httpClient.GetAsync("v2/countries");

                responseBody = await response.Content.ReadAsStringAsync();

                JObject jResponse = JObject.Parse(responseBody);

                if (response.IsSuccessStatusCode)
                {
                    if (jResponse.ContainsKey("error"))
                    {
                        fr.SetFailed(jResponse["error"].ToString());
                    }
                    else
                    {
                        fr.SetSucceed(jResponse);
                    }
                }
                else
                {
                    fr.SetFailed(string.Format("CertCapture API error. Http code: {0}. Desc: {1}", response.StatusCode.ToString(), jResponse["error"]));
                }
                return fr;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                fr.SetFailed(ex);
                return fr;
            }
        }

        /// <summary>
        /// Same flow as CountriesFind against the states endpoint; the full response object is the
        /// result.
        /// </summary>
        public static async System.Threading.Tasks.Task<FunctionResult> StatesFind()
        {
            FunctionResult fr = new FunctionResult();

            try
            {
                string responseBody;

                using HttpClient httpClient = CertCaptureClient.GetHttpClient();

                using HttpResponseMessage response = await httpClient.GetAsync("v2/states");

                responseBody = await response.Content.ReadAsStringAsync();

                JObject jResponse = JObject.Parse(responseBody);

                if (response.IsSuccessStatusCode)
                {
                    if (jResponse.ContainsKey("error"))
                    {
                        fr.SetFailed(jResponse["error"].ToString());
                    }
                    else
                    {
                        fr.SetSucceed(jResponse);
                    }
                }
                else
                {
                    fr.SetFailed(string.Format("CertCapture API error. Http code: {0}. Desc: {1}", response.StatusCode.ToString(), jResponse["error"]));
                }
                return fr;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                fr.SetFailed(ex);
                return fr;
            }
        }

        /// <summary>
        /// The arguments go into the query string as given, with no range check here, and in the
        /// opposite order from the signature: perPage 50 and page 2 request
        /// "v2/customers?page=2&amp;per_page=50".
        /// </summary>
        public static async System.Threading.Tasks.Task<FunctionResult> CustomersFind(int perPage, int page)
        {
            FunctionResult fr = new FunctionResult();

            try
            {
                string responseBody;

                using HttpClient httpClient = CertCaptureClient.GetHttpClient();

                using HttpResponseMessage response = await httpClient.GetAsync(String.Format("v2/customers?page={0}&per_page={1}", page, perPage));

                responseBody = await response.Content.ReadAsStringAsync();

                JObject jResponse = JObject.Parse(responseBody);

                if (response.IsSuccessStatusCode)
                {
                    if (jResponse.ContainsKey("error"))
                    {
                        fr.SetFailed(jResponse["error"].ToString());
                    }
                    else
                    {
                        fr.SetSucceed(jResponse);
                    }
                }
                else
                {
                    fr.SetFailed(string.Format("CertCapture API error. Http code: {0}. Desc: {1}", response.StatusCode.ToString(), jResponse["error"]));
                }
                return fr;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                fr.SetFailed(ex);
                return fr;
            }
        }

        /// <summary>
        /// The body is never read or parsed, so only the HTTP status decides the outcome, and the
        /// failure message carries the status name without a description.
        /// </summary>
        public static async System.Threading.Tasks.Task<FunctionResult> CustomerDelete(string cardCode)
        {
            FunctionResult fr = new FunctionResult();

            try
            {
                using HttpClient httpClient = CertCaptureClient.GetHttpClient();

                using HttpResponseMessage response = await httpClient.DeleteAsync(String.Format("v2/customers/{0}", cardCode));

                if (response.IsSuccessStatusCode)
                {
                    fr.SetSucceed();
                }
                else
                {
                    fr.SetFailed("CertCapture API error. Http code: " + response.StatusCode.ToString());
                }

                return fr;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                fr.SetFailed(ex);
                return fr;
            }
        }

        /// <summary>
        /// Fetches the certificates endpoint without paging parameters and returns the parsed
        /// object unchanged.
        /// </summary>
        public static async System.Threading.Tasks.Task<FunctionResult> CertificatesGetAll()
        {
            FunctionResult fr = new FunctionResult();

            try
            {
                string responseBody;

                using HttpClient httpClient = CertCaptureClient.GetHttpClient();

                using HttpResponseMessage response = await httpClient.GetAsync("v2/certificates");

                responseBody = await response.Content.ReadAsStringAsync();

                JObject jResponse = JObject.Parse(responseBody);

                if (response.IsSuccessStatusCode)
                {
                    if (jResponse.ContainsKey("error"))
                    {
                        fr.SetFailed(jResponse["error"].ToString());
                    }
                    else
                    {
                        fr.SetSucceed(jResponse);
                    }
                }
                else
                {
                    fr.SetFailed(string.Format("CertCapture API error. Http code: {0}. Desc: {1}", response.StatusCode.ToString(), jResponse["error"]));
                }
                return fr;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                fr.SetFailed(ex);
                return fr;
            }
        }

        /// <summary>
        /// This endpoint answers with a JSON array, so the body is parsed only on success and as a
        /// JArray. An error body of any shape therefore cannot cause a parse exception, and its
        /// text is not included in the failure message.
        /// </summary>
        public static async System.Threading.Tasks.Task<FunctionResult> CertificatesFromCustomerGet(string cardCode)
        {
            FunctionResult fr = new FunctionResult();

            try
            {
                string responseBody;

                using HttpClient httpClient = CertCaptureClient.GetHttpClient();

                using HttpResponseMessage response = await httpClient.GetAsync(String.Format("v2/customers/{0}/certificates", cardCode));

                responseBody = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    fr.SetSucceed(JArray.Parse(responseBody));
                }
                else
                {
                    fr.SetFailed(string.Format("CertCapture API error. Http code: {0}", response.StatusCode.ToString()));
                }
                return fr;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                fr.SetFailed(ex);
                return fr;
            }
        }

        /// <summary>
        /// The body is parsed as an object only on a success status, and no "error" key is checked,
        /// so any 2xx object body counts as success.
        /// </summary>
        public static async System.Threading.Tasks.Task<FunctionResult> CertificatePreview(string certId)
        {
            FunctionResult fr = new FunctionResult();

            try
            {
                string responseBody;

                using HttpClient httpClient = CertCaptureClient.GetHttpClient();

                using HttpResponseMessage response = await httpClient.GetAsync(String.Format("v2/certificates/{0}/preview", certId));

                responseBody = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    fr.SetSucceed(JObject.Parse(responseBody));
                }
                else
                {
                    fr.SetFailed(string.Format("CertCapture API error. Http code: {0}", response.StatusCode.ToString()));
                }
                return fr;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                fr.SetFailed(ex);
                return fr;
            }
        }

        /// <summary>
        /// Marks the FunctionResult succeeded or failed from the status code and the response
        /// body's "error" field.
        /// </summary>
        public static async System.Threading.Tasks.Task<FunctionResult> AddressesAdd(String customerId, String endPoint, String data)
        {
            // data must already be a url-encoded form string such as "a=1&b=2"; it is sent
            // verbatim with that content type. endPoint becomes the path segment after the
            // customer id, and success carries no value.
            FunctionResult ret = new FunctionResult();

            try
            {
                string responseBody;

                using HttpClient httpClient = CertCaptureClient.GetHttpClient();

                using StringContent content = new StringContent(data, Encoding.Default, "application/x-www-form-urlencoded");

                using HttpResponseMessage response = await httpClient.PutAsync(String.Format("v2/customers/{0}/{1}", customerId, endPoint), content);

                responseBody = await response.Content.ReadAsStringAsync();

                JObject jResponse = JObject.Parse(responseBody);

                if (response.IsSuccessStatusCode)
                {
                    if (jResponse.ContainsKey("error"))
                    {
                        ret.SetFailed(jResponse["error"].ToString());
                    }
                    else
                    {
                        ret.SetSucceed();
                    }
                }
                else
                {
                    ret.SetFailed(string.Format("CertCapture API error. Http code: {0}. Desc: {1}", response.StatusCode.ToString(), jResponse["error"]));
                }

                return ret;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                ret.SetFailed(ex);
                return ret;
            }
        }

        /// <summary>
        /// The leading slash makes the path resolve from the host root of the base address, so any
        /// path segment in the configured URI is dropped for this call. The same holds for cover
        /// letters, exposure zones and exempt reasons. The sort parameter asks for requests ordered
        /// by id, newest first.
        /// </summary>
        public static async System.Threading.Tasks.Task<FunctionResult> RequestsGetAll()
        {
            FunctionResult fr = new FunctionResult();

            try
            {
                string responseBody;

                using HttpClient httpClient = CertCaptureClient.GetHttpClient();

                using HttpResponseMessage response = await httpClient.GetAsync("/v2/requests?sort={\"id\":\"desc\"}");

                responseBody = await response.Content.ReadAsStringAsync();

                JObject jResponse = JObject.Parse(responseBody);

                if (response.IsSuccessStatusCode)
                {
                    if (jResponse.ContainsKey("error"))
                    {
                        fr.SetFailed(jResponse["error"].ToString());
                    }
                    else
                    {
                        fr.SetSucceed(jResponse);
                    }
                }
                else
                {
                    fr.SetFailed(string.Format("CertCapture API error. Http code: {0}. Desc: {1}", response.StatusCode.ToString(), jResponse["error"]));
                }
                return fr;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                fr.SetFailed(ex);
                return fr;
            }
        }

        /// <summary>
        /// Same flow as RequestsGetAll against the cover-letters endpoint, also with a
        /// root-relative path.
        /// </summary>
        public static async System.Threading.Tasks.Task<FunctionResult> CoverLettersGetAll()
        {
            FunctionResult fr = new FunctionResult();

            try
            {
                string responseBody;

                using HttpClient httpClient = CertCaptureClient.GetHttpClient();

                using HttpResponseMessage response = await httpClient.GetAsync("/v2/cover-letters");

                responseBody = await response.Content.ReadAsStringAsync();

                JObject jResponse = JObject.Parse(responseBody);

                if (response.IsSuccessStatusCode)
                {
                    if (jResponse.ContainsKey("error"))
                    {
                        fr.SetFailed(jResponse["error"].ToString());
                    }
                    else
                    {
                        fr.SetSucceed(jResponse);
                    }
                }
                else
                {
                    fr.SetFailed(string.Format("CertCapture API error. Http code: {0}. Desc: {1}", response.StatusCode.ToString(), jResponse["error"]));
                }
                return fr;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                fr.SetFailed(ex);
                return fr;
            }
        }


        /// <summary>
        /// Returns the parsed exposure-zones object; a root-relative path like the calls above it.
        /// </summary>
        public static async System.Threading.Tasks.Task<FunctionResult> ExposureZonesGetAll()
        {
            FunctionResult fr = new FunctionResult();

            try
            {
                string responseBody;

                using HttpClient httpClient = CertCaptureClient.GetHttpClient();

                using HttpResponseMessage response = await httpClient.GetAsync("/v2/exposure-zones");

                responseBody = await response.Content.ReadAsStringAsync();

                JObject jResponse = JObject.Parse(responseBody);

                if (response.IsSuccessStatusCode)
                {
                    if (jResponse.ContainsKey("error"))
                    {
                        fr.SetFailed(jResponse["error"].ToString());
                    }
                    else
                    {
                        fr.SetSucceed(jResponse);
                    }
                }
                else
                {
                    fr.SetFailed(string.Format("CertCapture API error. Http code: {0}. Desc: {1}", response.StatusCode.ToString(), jResponse["error"]));
                }
                return fr;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                fr.SetFailed(ex);
                return fr;
            }
        }

        /// <summary>
        /// Returns the parsed exempt-reasons object through the same status and "error" checks.
        /// </summary>
        public static async System.Threading.Tasks.Task<FunctionResult> ExemptReasonsGetAll()
        {
            FunctionResult fr = new FunctionResult();

            try
            {
                string responseBody;

                using HttpClient httpClient = CertCaptureClient.GetHttpClient();

                using HttpResponseMessage response = await httpClient.GetAsync("/v2/exempt-reasons");

                responseBody = await response.Content.ReadAsStringAsync();

                JObject jResponse = JObject.Parse(responseBody);

                if (response.IsSuccessStatusCode)
                {
                    if (jResponse.ContainsKey("error"))
                    {
                        fr.SetFailed(jResponse["error"].ToString());
                    }
                    else
                    {
                        fr.SetSucceed(jResponse);
                    }
                }
                else
                {
                    fr.SetFailed(string.Format("CertCapture API error. Http code: {0}. Desc: {1}", response.StatusCode.ToString(), jResponse["error"]));
                }
                return fr;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                fr.SetFailed(ex);
                return fr;
            }
        }

        /// <summary>
        /// Creates a request by posting a form to v2/requests. exposureZones and exemptReasons are
        /// each sent as one string field in whatever form the caller already built. Success carries
        /// no value.
        /// </summary>
        public static async System.Threading.Tasks.Task<FunctionResult> RequestExpZoneExemptReasons(string customer, String coverLetter, string deliveryMethod, string exposureZones, string exemptReasons)
        {
            FunctionResult fr = new FunctionResult();

            try
            {
                FormUrlEncodedContent formContent = new FormUrlEncodedContent(new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("exposure_zones", exposureZones),
                    new KeyValuePair<string, string>("exempt_reasons", exemptReasons),
                    new KeyValuePair<string, string>("customer", customer),
                    new KeyValuePair<string, string>("cover_letter", coverLetter),
                    new KeyValuePair<string, string>("delivery_method", deliveryMethod)
                });

                string responseBody;

                using HttpClient httpClient = CertCaptureClient.GetHttpClient();

                using HttpResponseMessage response = await httpClient.PostAsync("v2/requests", formContent);

                responseBody = await response.Content.ReadAsStringAsync();

                JObject jResponse = JObject.Parse(responseBody);

                if (response.IsSuccessStatusCode)
                {
                    if (jResponse.ContainsKey("error"))
                    {
                        fr.SetFailed(jResponse["error"].ToString());
                    }
                    else
                    {
                        fr.SetSucceed();
                    }
                }
                else
                {
                    fr.SetFailed(string.Format("CertCapture API error. Http code: {0}. Desc: {1}", response.StatusCode.ToString(), jResponse["error"]));
                }
                return fr;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                fr.SetFailed(ex);
                return fr;
            }
        }

        /// <summary>
        /// Posts to the same endpoint as RequestExpZoneExemptReasons, sending an email address in
        /// place of the zones and reasons.
        /// </summary>
        public static async System.Threading.Tasks.Task<FunctionResult> RequestCoverLetterCustomEmail(string customer, string email, String coverLetter, string deliveryMethod)
        {
            FunctionResult fr = new FunctionResult();

            try
            {
                FormUrlEncodedContent formContent = new FormUrlEncodedContent(new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("email_address", email),
                    new KeyValuePair<string, string>("customer", customer),
                    new KeyValuePair<string, string>("cover_letter", coverLetter),
                    new KeyValuePair<string, string>("delivery_method", deliveryMethod)
                });

                string responseBody;

                using HttpClient httpClient = CertCaptureClient.GetHttpClient();

                using HttpResponseMessage response = await httpClient.PostAsync("v2/requests", formContent);

                responseBody = await response.Content.ReadAsStringAsync();

                JObject jResponse = JObject.Parse(responseBody);

                if (response.IsSuccessStatusCode)
                {
                    if (jResponse.ContainsKey("error"))
                    {
                        fr.SetFailed(jResponse["error"].ToString());
                    }
                    else
                    {
                        fr.SetSucceed();
                    }
                }
                else
                {
                    fr.SetFailed(string.Format("CertCapture API error. Http code: {0}. Desc: {1}", response.StatusCode.ToString(), jResponse["error"]));
                }
                return fr;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                fr.SetFailed(ex);
                return fr;
            }
        }

        /// <summary>
        /// The smallest of the three request variants: only customer, cover letter and delivery
        /// method are sent, and the success and failure handling is identical.
        /// </summary>
        public static async System.Threading.Tasks.Task<FunctionResult> RequestCoverLetterOnly(string customer, String coverLetter, string deliveryMethod)
        {
            FunctionResult fr = new FunctionResult();

            try
            {
                FormUrlEncodedContent formContent = new FormUrlEncodedContent(new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("customer", customer),
                    new KeyValuePair<string, string>("cover_letter", coverLetter),
                    new KeyValuePair<string, string>("delivery_method", deliveryMethod)
                });

                string responseBody;

                using HttpClient httpClient = CertCaptureClient.GetHttpClient();

                using HttpResponseMessage response = await httpClient.PostAsync("v2/requests", formContent);

                responseBody = await response.Content.ReadAsStringAsync();

                JObject jResponse = JObject.Parse(responseBody);

                if (response.IsSuccessStatusCode)
                {
                    if (jResponse.ContainsKey("error"))
                    {
                        fr.SetFailed(jResponse["error"].ToString());
                    }
                    else
                    {
                        fr.SetSucceed();
                    }
                }
                else
                {
                    fr.SetFailed(string.Format("CertCapture API error. Http code: {0}. Desc: {1}", response.StatusCode.ToString(), jResponse["error"]));
                }
                return fr;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                fr.SetFailed(ex);
                return fr;
            }
        }
    }
}
