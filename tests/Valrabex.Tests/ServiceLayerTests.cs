using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Valrabex.ServiceLayer;
using Valrabex.ServiceLayer.Models;
using Xunit;

namespace Valrabex.Tests
{
    public class ServiceLayerTests
    {
        private const string ErrorBody = "{\"error\":{\"code\":-2028,\"message\":{\"lang\":\"en-us\",\"value\":\"No matching records found\"}}}";

        private static LoginReq Login()
        {
            return new LoginReq { CompanyDB = "SBODEMOUS", UserName = "manager", Password = "pwd" };
        }

        private static (int, string, string) LoginAnswer(string sessionId, int timeout)
        {
            return (200, "{\"odata.metadata\":\"x\",\"SessionId\":\"" + sessionId + "\",\"Version\":\"1000\",\"SessionTimeout\":" + timeout + "}", "ROUTEID=.node2; path=/b1s");
        }

        [Fact]
        public async Task Login_parses_the_session_and_route_and_later_calls_send_them()
        {
            using (var server = new TestListener())
            {
                var settings = new ServiceLayerSettingsModel { URI = server.BaseUri };
                server.Answer = r => r.Path.EndsWith("/Login") ? LoginAnswer("S1", 30) : (200, "{\"value\":[]}", null);

                var fr = await Methods.Login(settings, Login());
                Assert.True(fr.succeed, fr.error);
                var session = (SessionData)fr.returnObject;
                Assert.Equal("S1", session.SessionId);
                Assert.Equal("ROUTEID=.node2", session.RouteId);
                Assert.Equal("SBODEMOUS", (string)JObject.Parse(server.Requests[0].Body)["CompanyDB"]);

                await Methods.Get(settings, session, "Items");
                Assert.Equal("/b1s/v1/Items", server.Requests[1].Path);
                Assert.Equal("B1SESSION=S1; ROUTEID=.node2", server.Requests[1].Cookie);
            }
        }

        [Fact]
        public async Task Login_reports_the_refusal()
        {
            using (var server = new TestListener())
            {
                server.Answer = r => (401, ErrorBody, null);
                var fr = await Methods.Login(new ServiceLayerSettingsModel { URI = server.BaseUri }, Login());
                Assert.False(fr.succeed);
                Assert.Contains("Unauthorized", fr.error);
            }
        }

        [Fact]
        public async Task Get_Patch_Post_Delete_report_success_and_the_service_layer_message()
        {
            using (var server = new TestListener())
            {
                var settings = new ServiceLayerSettingsModel { URI = server.BaseUri };
                var session = new SessionData { SessionId = "S1", Settings = settings };
                server.Answer = r => r.Path.Contains("Orders(99)") ? (404, ErrorBody, (string)null) : (200, "{\"DocEntry\":5}", null);

                var get = await Methods.Get(settings, session, "Orders(5)");
                Assert.True(get.succeed);
                Assert.Equal("{\"DocEntry\":5}", get.returnObject);
                Assert.True((await Methods.Patch(settings, session, "Orders(5)", "{\"Comments\":\"x\"}")).succeed);
                Assert.True((await Methods.Post(settings, session, "Orders", "{}")).succeed);
                Assert.True((await Methods.Delete(settings, session, "Orders(5)")).succeed);
                Assert.Equal(new[] { "GET", "PATCH", "POST", "DELETE" }, server.Requests.ConvertAll(r => r.Method).ToArray());
                Assert.Equal("{\"Comments\":\"x\"}", server.Requests[1].Body);

                Assert.Equal("Service Layer: No matching records found", (await Methods.Get(settings, session, "Orders(99)")).error);
                Assert.Equal("Service Layer: No matching records found", (await Methods.Patch(settings, session, "Orders(99)", "{}")).error);
                Assert.Equal("Service Layer: No matching records found", (await Methods.Delete(settings, session, "Orders(99)")).error);
                var post = await Methods.Post(settings, session, "Orders(99)", "{}");
                Assert.False(post.succeed);
                Assert.Contains("No matching records found", post.error);
            }
        }

        [Fact]
        public async Task GetConnection_keeps_a_live_session_and_logs_in_again_when_it_expired_or_answers_301()
        {
            using (var server = new TestListener())
            {
                var settings = new ServiceLayerSettingsModel { URI = server.BaseUri };
                bool expired = false;
                server.Answer = r =>
                {
                    if (r.Path.EndsWith("/Login")) return LoginAnswer("NEW", 30);
                    if (expired) return (401, "{\"error\":{\"code\":301,\"message\":{\"value\":\"Invalid session.\"}}}", null);
                    return (204, "", null);
                };

                var live = new SessionData { SessionId = "OLD", Settings = settings };
                var fr = await Methods.GetConnection(settings, live, Login());
                Assert.Same(live, fr.returnObject);
                Assert.EndsWith("/CompanyService_GetPathAdmin", server.Requests[0].Path);

                expired = true;
                fr = await Methods.GetConnection(settings, live, Login());
                Assert.Equal("NEW", ((SessionData)fr.returnObject).SessionId);

                var timedOut = new SessionData { SessionId = "OLD", ValidUntil = System.DateTime.Now.AddMinutes(-1) };
                int before = server.Requests.Count;
                fr = await Methods.GetConnection(settings, timedOut, Login());
                Assert.Equal("NEW", ((SessionData)fr.returnObject).SessionId);
                Assert.EndsWith("/Login", server.Requests[before].Path);
            }
        }

        [Fact]
        public void BatchResponseParse_reads_each_part_of_a_change_set_reply()
        {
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
            Assert.Equal(2, parts[1].ContentId);
            Assert.StartsWith("HTTP/1.1 201 Created", parts[0].HttpStatus);
            Assert.Contains("Orders(8)", parts[1].Location);
            Assert.Equal(7, (int)parts[0].JsonData["DocEntry"]);
        }
    }
}
