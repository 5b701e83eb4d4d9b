/*
 * Exercises the Service Layer client in Methods against a ServiceLayerServer on one shared company
 * database. Session logs in and returns the settings and session that every later call takes. Each
 * server test starts its own server on a distinct port inside using, so the server is disposed
 * when the test ends. The tests cover login and cookie building, the four HTTP verbs and their
 * error text, reuse or renewal of a session in GetConnection, and parsing of a multipart batch
 * reply, which needs no server.
 */
using Newtonsoft.Json.Linq;
using ServiceLayerStandIn;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Valrabex.ServiceLayer;
using Valrabex.ServiceLayer.Models;
using Xunit;

namespace Valrabex.Tests
{
    public class ServiceLayerTests
    {
        /// <summary>
        /// Lazy creates the vx_sl_client database once, on first use by any test; its name matches
        /// the CompanyDB that Login sends.
        /// </summary>
        private static readonly Lazy<string> Company = new Lazy<string>(() => CompanyDb.Create("vx_sl_client"));

        /// <summary>
        /// The optional password lets a test send wrong credentials.
        /// </summary>
        private static LoginReq Login(string password = "valrabex")
        {
            return new LoginReq { CompanyDB = "vx_sl_client", UserName = "manager", Password = password };
        }

        private static async Task<(ServiceLayerSettingsModel, SessionData)> Session(ServiceLayerServer server)
        {
            var settings = new ServiceLayerSettingsModel { URI = server.BaseUri.ToString() };
            // The cast assumes the login succeeded; returnObject holds the SessionData on success.
            return (settings, (SessionData)(await Methods.Login(settings, Login())).returnObject);
        }

        [Fact]
        public async Task Login_parses_the_session_and_route_that_later_calls_send_or_reports_the_refusal()
        {
            using (var server = ServiceLayerServer.Start(50020, Company.Value))
            {
                var (settings, session) = await Session(server);
                // The cookie joins the session id and the route the server returned. For example,
                // session id abc gives B1SESSION=abc; ROUTEID=.node1.
                Assert.Equal("B1SESSION=" + session.SessionId + "; ROUTEID=.node1", session.Cookie);
                Assert.True((await Methods.Get(settings, session, "Items('I001')")).succeed);
                // A wrong password must come back as an error containing Unauthorized rather than
                // as an exception.
                Assert.Contains("Unauthorized", (await Methods.Login(settings, Login("wrong"))).error);
            }
        }

        [Fact]
        public async Task Get_Patch_Post_Delete_report_success_and_the_service_layer_message()
        {
            using (var server = ServiceLayerServer.Start(50021, Company.Value))
            {
                var (settings, session) = await Session(server);
                var post = await Methods.Post(settings, session, "Orders", "{\"CardCode\":\"C20000\",\"DocumentLines\":[{\"ItemCode\":\"I001\",\"Quantity\":1}]}");
                // Post returns the created entity's JSON, and its DocEntry builds the key for the
                // later calls. For example, DocEntry 5 gives Orders(5).
                string order = "Orders(" + JObject.Parse((string)post.returnObject)["DocEntry"] + ")";
                Assert.True((await Methods.Patch(settings, session, order, "{\"Comments\":\"x\"}")).succeed);
                Assert.Equal("x", (string)JObject.Parse((string)(await Methods.Get(settings, session, order)).returnObject)["Comments"]);
                Assert.True((await Methods.Delete(settings, session, order)).succeed);

                // After the delete, Get, Patch and Delete must give exactly this text: the prefix,
                // the server message, and the requested path in parentheses. Post to Close is only
                // checked to contain the message.
                string missing = "Service Layer: No matching records found (" + order + ")";
                Assert.Equal(missing, (await Methods.Get(settings, session, order)).error);
                Assert.Equal(missing, (await Methods.Patch(settings, session, order, "{}")).error);
                Assert.Equal(missing, (await Methods.Delete(settings, session, order)).error);
                Assert.Contains("No matching records found", (await Methods.Post(settings, session, order + "/Close", "")).error);
            }
        }

        [Fact]
        public async Task GetConnection_keeps_a_live_session_and_logs_in_again_when_it_expired_or_answers_301()
        {
            using (var server = ServiceLayerServer.Start(50022, Company.Value))
            {
                var (settings, live) = await Session(server);
                // A live session comes back as the very same object, so no new login happened.
                Assert.Same(live, (await Methods.GetConnection(settings, live, Login())).returnObject);

                var unknown = new SessionData { SessionId = "OLD" };
                // A session id the server never issued, with ValidUntil left at its default, must
                // be replaced by a login that yields a new id.
                Assert.NotEqual("OLD", ((SessionData)(await Methods.GetConnection(settings, unknown, Login())).returnObject).SessionId);

                var timedOut = new SessionData { SessionId = live.SessionId, ValidUntil = DateTime.Now.AddMinutes(-1) };
                // The real session id with ValidUntil one minute in the past must also come back
                // with a different id.
                Assert.NotEqual(live.SessionId, ((SessionData)(await Methods.GetConnection(settings, timedOut, Login())).returnObject).SessionId);
            }
        }

        [Fact]
        public void BatchResponseParse_reads_each_part_of_a_change_set_reply()
        {
            // The reply follows the OData batch layout: an outer batchresponse boundary and one
            // change set. Each part has MIME headers, a blank line, an HTTP status line with its
            // own headers, a blank line and a JSON body.
            string reply =
                "--batchresponse_1\r\nContent-Type: multipart/mixed; boundary=changesetresponse_2\r\n\r\n" +
                "--changesetresponse_2\r\nContent-Type: application/http\r\nContent-Transfer-Encoding: binary\r\nContent-ID: 1\r\n\r\n" +
                "HTTP/1.1 201 Created\r\nContent-Type: application/json\r\nLocation: https://sl/b1s/v1/Orders(7)\r\nOData-Version: 4.0\r\n\r\n{\"DocEntry\":7}\r\n" +
                "--changesetresponse_2\r\nContent-Type: application/http\r\nContent-Transfer-Encoding: binary\r\nContent-ID: 2\r\n\r\n" +
                "HTTP/1.1 201 Created\r\nContent-Type: application/json\r\nLocation: https://sl/b1s/v1/Orders(8)\r\nOData-Version: 4.0\r\n\r\n{\"DocEntry\":8}\r\n" +
                "--changesetresponse_2--\r\n--batchresponse_1--\r\n";

            var fr = Methods.BatchResponseParse(reply);
            Assert.True(fr.succeed, fr.error);
            var parts = (List<BatchResponse>)fr.returnObject;
            Assert.Equal(2, parts.Count);
            // ContentId comes from each part's Content-ID header, so the second part gives 2.
            // Location and JsonData come from the inner HTTP headers and body.
            Assert.Equal(2, parts[1].ContentId);
            Assert.StartsWith("HTTP/1.1 201 Created", parts[0].HttpStatus);
            Assert.Contains("Orders(8)", parts[1].Location);
            Assert.Equal(7, (int)parts[0].JsonData["DocEntry"]);
        }
    }
}
