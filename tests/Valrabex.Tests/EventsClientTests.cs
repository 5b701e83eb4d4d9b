/*
 * Checks the usage-event client from both ends. One test aims the client's static service address
 * at a local listener, posts an event, verifies the hash on the captured request and shows that
 * changed data fails it. The other expects false when the post has nowhere to go.
 */
using Newtonsoft.Json;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using Valrabex.EventsClient;
using Xunit;

namespace Valrabex.Tests
{
    public class EventsClientTests
    {
        [Fact]
        public async Task PostEvent_sends_a_request_that_the_receiver_verifies()
        {
            using (var server = new TestListener())
            {
                // The service address is withheld in the source; the test points it at its own listener.
                var uriField = typeof(Event).GetField("serviceURI", BindingFlags.NonPublic | BindingFlags.Static);
                uriField.SetValue(null, server.BaseUri);
                try
                {
                    server.Answer = req => (200, "{}", null);
                    bool ok = await Event.PostEvent(new EventModel { Event = EventType.TaxCalculation, Id = "7", AppName = "addon" });
                    Assert.True(ok);

                    var request = JsonConvert.DeserializeObject<ApiRequest>(server.Requests[0].Body);
                    Assert.Equal("PostEvent", request.Method);
                    Assert.Contains("\"TaxCalculation\"", request.Data);
                    string hash = request.CheckHash;
                    Assert.True(Crypt.ApiCheckHash(request));

                    // Putting the saved hash back means the second check compares the original
                    // hash with altered data, whatever the first check left in the field.
                    request.CheckHash = hash;
                    request.Data = request.Data.Replace("addon", "other");
                    Assert.False(Crypt.ApiCheckHash(request));
                }
                finally
                {
                    uriField.SetValue(null, "");
                }
            }
        }

        [Fact]
        public async Task PostEvent_reports_false_when_the_service_fails()
        {
            // This passes only while the static address points at no live listener, which the
            // other test's finally block restores.
            Assert.False(await Event.PostEvent(new EventModel()));
        }
    }
}
