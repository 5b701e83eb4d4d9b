/*
 * Sends usage events to a remote service as signed JSON. PostEvent wraps the serialized EventModel
 * in an ApiRequest with the stored apiKey and the method name "PostEvent", signs it through
 * Crypt.ApiSetHash, and posts the request JSON to serviceURI with a new HttpClient. It returns
 * true only for a success status code; any exception, including a timeout, gives false instead of
 * propagating.
 */
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace Valrabex.EventsClient
{
    public static class Event
    {
        private static string serviceURI = "";
        private static string apiKey = "";

        private static HttpClient GetClient()
        {
            HttpClient client = new HttpClient();

            //Accept any
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("*/*"));

            //Configure TimeOut
            client.Timeout = new TimeSpan(0, 0, 120);

            return client;
        }

        public static async Task<bool> PostEvent(EventModel ev)
        {
            try
            {
                //Initialize Client
                HttpClient client = GetClient();

                //Get Request
                ApiRequest request = new ApiRequest()
                {
                    ApiKey = apiKey,
                    Method = "PostEvent",
                    Data = JsonConvert.SerializeObject(ev)
                };

                //Set hash
                Crypt.ApiSetHash(request);

                //Execute
                using (client)
                {
                    // StringContent without an encoding argument sends the JSON as text/plain in
                    // UTF-8.
                    var response = await client.PostAsync(serviceURI, new StringContent(JsonConvert.SerializeObject(request)));
                    return response.IsSuccessStatusCode;
                }
            }
            catch (Exception)
            {
                //Don't trow error, event is not important for the application it is only trafic control
                return false;
            }
        }
    }
}
