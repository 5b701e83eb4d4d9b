// Tests of the CertCapture client of 001 (CertCaptureClient, CertCaptureData) against the CertCapture replacement (stubs/CertCapture).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CertCapture;
using Newtonsoft.Json.Linq;
using Valrabex.AvataxLogic.CertCapture;
using Xunit;

namespace Valrabex.Tests
{
    /// <summary>
    /// Runs the CertCapture client calls against a local service on port 30100. Each test starts
    /// the add-on on its own database so that it reads that test's settings row, and errors come
    /// back in FunctionResult.error rather than as exceptions.
    /// </summary>
    public class CertCaptureTests
    {
        /// <summary>
        /// The add-on on a new company database (one per test: the add-on of an earlier test keeps
        /// its connection); its CertCapture settings row points to 127.0.0.1:30100 (below the ephemeral ports).
        /// </summary>
        private static void StartAddon(string db, params string[] sql)
        {
            // Points the settings row's URL at the local service first; the caller's statements
            // run after it and may change further columns.
            Valrabex.AvataxAddon.Program.Start(CompanyDb.Create(db, new[] { "UPDATE \"@VALRABEX_ATX_CCSETT\" SET \"U_URL\" = 'http://127.0.0.1:30100/'" }.Concat(sql).ToArray()));
        }

        /// <summary>The service with the credentials and client code of the settings row.</summary>
        private static CertCaptureServer StartService()
        {
            // Uses the same port, credentials and client code that the settings row holds, so
            // requests succeed until a test changes the row; the server is disposed at the end of
            // each using block.
            return CertCaptureServer.Start(30100, "valrabex", "valrabex", "VALRABEX");
        }

        /// <summary>
        /// Takes the "data" array out of a list answer; the casts throw if the answer has another
        /// shape.
        /// </summary>
        private static JArray Data(object listAnswer)
        {
            return (JArray)((JObject)listAnswer)["data"];
        }

        /// <summary>Looks for a customer page by page, two customers a page.</summary>
        private static async Task<JObject> CustomerFind(string number)
        {
            // The loop has no end condition of its own and ends only by returning: either the
            // matching customer, or null once the page reaches last_page.
            for (int page = 1; ; page++)
            {
                // Asks for two customers a page, so finding a customer usually walks through
                // several pages.
                var fr = await CertCaptureClient.CustomersFind(2, page);
                Assert.True(fr.succeed, fr.error);
                var answer = (JObject)fr.returnObject;
                var customer = answer["data"].FirstOrDefault(c => (string)c["customer_number"] == number);
                if (customer != null)
                    return (JObject)customer;
                if (page >= (int)answer["last_page"])
                    return null;
            }
        }

        [Fact]
        public async Task Token_lists_the_client_ids_and_wrong_credentials_are_refused()
        {
            StartAddon("vx_certcapture");
            using (StartService())
            {
                var fr = await CertCaptureClient.AuthGetToken();
                Assert.True(fr.succeed, fr.error);
                // The token call returns the client codes the credentials may use, here only the
                // configured one.
                Assert.Equal(new List<string> { "VALRABEX" }, fr.returnObject);

                // The password is changed in the database without any reload, so the test expects
                // the client to read the settings row again on each call.
                CompanyDb.Psql("vx_certcapture", "-c", "UPDATE \"@VALRABEX_ATX_CCSETT\" SET \"U_Password\" = 'wrong'");
                fr = await CertCaptureClient.AuthGetToken();
                Assert.False(fr.succeed);
                // Errors that carry a response body include it after "Desc:"; compare the NotFound
                // errors below, which end at the status.
                Assert.StartsWith("CertCapture API error. Http code: Unauthorized. Desc: ", fr.error);
                fr = await CertCaptureClient.CountriesFind();
                Assert.False(fr.succeed);
                Assert.Contains("Unauthorized", fr.error);

                // A correct password paired with an unknown client code is refused as well.
                CompanyDb.Psql("vx_certcapture", "-c", "UPDATE \"@VALRABEX_ATX_CCSETT\" SET \"U_Password\" = 'valrabex', \"U_ClientCode\" = 'SOMEONE'");
                fr = await CertCaptureClient.CountriesFind();
                Assert.False(fr.succeed);
                Assert.Contains("Unauthorized", fr.error);
            }
        }

        [Fact]
        public async Task Customer_is_added_found_updated_and_deleted()
        {
            StartAddon("vx_certcapture_customers");
            using (StartService())
            {
                var customer = new JObject
                {
                    ["customer_number"] = "C50000", ["name"] = "Bolt Supply", ["attn_name"] = "Purchasing", ["contact_name"] = "Ann Lee",
                    ["address_line1"] = "1 Market St", ["address_line2"] = "", ["phone_number"] = "415-555-0101", ["city"] = "San Francisco",
                    ["zip"] = "94105", ["email_address"] = "ann@bolt.example", ["fax_number"] = "", ["country"] = "US", ["state"] = "CA"
                };
                var fr = await CertCaptureClient.CustomerAdd(customer);
                Assert.True(fr.succeed, fr.error);
                // CustomerAdd returns the id of the customer the service stored.
                int id = (int)(JToken)fr.returnObject;

                var found = await CustomerFind("C50000");
                Assert.Equal(id, (int)found["id"]);
                Assert.Equal("Bolt Supply", (string)found["name"]);
                // The two-letter state sent in the request comes back as a state object with its
                // full name.
                Assert.Equal("California", (string)found["state"]["name"]);

                customer["name"] = "Bolt Supply Co";
                // Adding a customer number that already exists updates that customer, so the id
                // stays the same.
                fr = await CertCaptureClient.CustomerAdd(customer);
                Assert.True(fr.succeed, fr.error);
                Assert.Equal(id, (int)(JToken)fr.returnObject);
                Assert.Equal("Bolt Supply Co", (string)(await CustomerFind("C50000"))["name"]);

                customer["state"] = "Atlantis";
                // An unknown state is rejected with BadRequest, and the customer is left
                // unchanged.
                fr = await CertCaptureClient.CustomerAdd(customer);
                Assert.False(fr.succeed);
                Assert.Contains("BadRequest", fr.error);

                fr = await CertCaptureClient.CustomerDelete("C50000");
                Assert.True(fr.succeed, fr.error);
                Assert.Null(await CustomerFind("C50000"));
                // Deleting the same customer a second time gives NotFound.
                fr = await CertCaptureClient.CustomerDelete("C50000");
                Assert.False(fr.succeed);
                Assert.Equal("CertCapture API error. Http code: NotFound", fr.error);
            }
        }

        [Fact]
        public async Task Ship_to_states_of_the_company_database_are_added_to_the_customer()
        {
            // Adds states and two addresses for C20000, a ship-to address in TX with tax code
            // AVATAX and a bill-to address in CA without one, alongside the addresses the database
            // already holds.
            StartAddon("vx_certcapture_shipto",
                "INSERT INTO \"OCST\" (\"Code\", \"Country\", \"Name\") VALUES ('NY', 'US', 'New York'), ('TX', 'US', 'Texas'), ('CA', 'US', 'California')",
                "INSERT INTO \"CRD1\" (\"CardCode\", \"Address\", \"AdresType\", \"LineNum\", \"Street\", \"City\", \"ZipCode\", \"State\", \"Country\", \"TaxCode\") VALUES "
                    + "('C20000', 'DALLAS', 'S', 2, '1 Elm St', 'Dallas', '75201', 'TX', 'US', 'AVATAX'), ('C20000', 'HQ', 'B', 3, '18 Technology Dr', 'Irvine', '92614', 'CA', 'US', '')");

            // Reads only the company database, so it works before the service is started.
            var shipTo = CertCaptureData.ShipToStatesGet("C20000");
            Assert.True(shipTo.succeed, shipTo.error);
            // The compact JSON is compared exactly, so both the order and the "name"-only objects
            // matter.
            Assert.Equal("[{\"name\":\"New York\"},{\"name\":\"Texas\"}]", ((JArray)shipTo.returnObject).ToString(Newtonsoft.Json.Formatting.None));
            // The two flags choose address kinds: the first flag alone gives New York and Texas,
            // the second alone gives California and New York, both give each state once in name
            // order, and neither gives an empty list.
            Assert.Equal(new[] { "New York", "Texas" }, Names(CertCaptureData.BpStatesGet("C20000", true, false)));
            Assert.Equal(new[] { "California", "New York" }, Names(CertCaptureData.BpStatesGet("C20000", false, true)));
            Assert.Equal(new[] { "California", "New York", "Texas" }, Names(CertCaptureData.BpStatesGet("C20000", true, true)));
            Assert.Empty(Names(CertCaptureData.BpStatesGet("C20000", false, false)));

            using (StartService())
            {
                var fr = await CertCaptureClient.CustomerShipTosAdd("C20000", (JArray)shipTo.returnObject);
                Assert.True(fr.succeed, fr.error);
                // CustomerShipTosAdd returns the id of the customer it updated.
                Assert.Equal((int)(await CustomerFind("C20000"))["id"], (int)(JToken)fr.returnObject);
                Assert.Equal(new[] { "New York", "Texas" }, (await CustomerFind("C20000"))["ship_to_states"].Select(s => (string)s["name"]));

                // AddressesAdd posts a form-encoded body, so the JSON is escaped as a data string.
                fr = await CertCaptureClient.AddressesAdd("C20000", "shiptostates", "ship_to_states=" + Uri.EscapeDataString("[{\"name\":\"California\"}]"));
                Assert.True(fr.succeed, fr.error);
                Assert.False((await CertCaptureClient.AddressesAdd("NOBODY", "shiptostates", "ship_to_states=" + Uri.EscapeDataString("[{\"name\":\"California\"}]"))).succeed);
                // California is appended after the existing states rather than sorted in among
                // them.
                Assert.Equal(new[] { "New York", "Texas", "California" }, (await CustomerFind("C20000"))["ship_to_states"].Select(s => (string)s["name"]));

                // An unknown customer number gives NotFound rather than creating a customer.
                fr = await CertCaptureClient.CustomerShipTosAdd("NOBODY", (JArray)shipTo.returnObject);
                Assert.False(fr.succeed);
                Assert.Contains("NotFound", fr.error);
            }
        }

        /// <summary>
        /// Fails the test on an unsuccessful result; otherwise it returns the "name" of each
        /// returned object, in order.
        /// </summary>
        private static IEnumerable<string> Names(Valrabex.Common.FunctionResult fr)
        {
            Assert.True(fr.succeed, fr.error);
            return ((JArray)fr.returnObject).Select(s => (string)s["name"]).ToList();
        }

        [Fact]
        public async Task Certificates_of_a_customer_and_their_preview()
        {
            StartAddon("vx_certcapture_certs");
            using (StartService())
            {
                var fr = await CertCaptureClient.CertificatesGetAll();
                Assert.True(fr.succeed, fr.error);
                // The expected ids come from the unfiltered list, so the per-customer call must
                // return the same certificates in the same order.
                var expected = Data(fr.returnObject).Where(c => (string)c["customer_number"] == "C20000").Select(c => (int)c["id"]).ToList();
                Assert.NotEmpty(expected);

                fr = await CertCaptureClient.CertificatesFromCustomerGet("C20000");
                Assert.True(fr.succeed, fr.error);
                var certificates = (JArray)fr.returnObject;
                Assert.Equal(expected, certificates.Select(c => (int)c["id"]));

                fr = await CertCaptureClient.CertificatePreview(expected[0].ToString());
                Assert.True(fr.succeed, fr.error);
                var preview = (JObject)fr.returnObject;
                // The preview arrives as Base64 text, which is decoded as UTF-8 before it is
                // searched.
                string text = Encoding.UTF8.GetString(Convert.FromBase64String((string)preview["data"]));
                Assert.Contains("C20000", text);
                Assert.Contains((string)certificates[0]["exposure_zone"]["name"], text);

                fr = await CertCaptureClient.CertificatePreview("999");
                Assert.False(fr.succeed);
                Assert.Equal("CertCapture API error. Http code: NotFound", fr.error);
                fr = await CertCaptureClient.CertificatesFromCustomerGet("NOBODY");
                Assert.False(fr.succeed);
                Assert.Equal("CertCapture API error. Http code: NotFound", fr.error);
            }
        }

        [Fact]
        public async Task Countries_and_states_are_listed()
        {
            StartAddon("vx_certcapture_lists");
            using (StartService())
            {
                var fr = await CertCaptureClient.CountriesFind();
                Assert.True(fr.succeed, fr.error);
                var countries = Data(fr.returnObject);
                Assert.Contains(countries, c => (string)c["initials"] == "US" && (string)c["name"] == "United States");

                fr = await CertCaptureClient.StatesFind();
                Assert.True(fr.succeed, fr.error);
                var states = Data(fr.returnObject);
                // The count equals "total", so every state arrives in this one answer rather than
                // across pages.
                Assert.Equal((int)((JObject)fr.returnObject)["total"], states.Count);
                Assert.Contains(states, s => (string)s["initials"] == "NY" && (string)s["name"] == "New York");
                // Every state's country initials must appear in the country list.
                Assert.All(states, s => Assert.Contains(countries, c => (string)c["initials"] == (string)s["country"]["initials"]));
            }
        }

        [Fact]
        public async Task Requests_with_cover_letters_exposure_zones_and_exempt_reasons()
        {
            StartAddon("vx_certcapture_requests");
            using (StartService())
            {
                var fr = await CertCaptureClient.CoverLettersGetAll();
                Assert.True(fr.succeed, fr.error);
                // The cover letter, zones and reason are taken from the service's own lists, so
                // the requests below use values it knows.
                string letter = (string)Data(fr.returnObject)[0]["title"];
                fr = await CertCaptureClient.ExposureZonesGetAll();
                Assert.True(fr.succeed, fr.error);
                var zones = Data(fr.returnObject).Take(2).Select(z => (string)z["name"]).ToList();
                fr = await CertCaptureClient.ExemptReasonsGetAll();
                Assert.True(fr.succeed, fr.error);
                string reason = (string)Data(fr.returnObject)[0]["name"];

                fr = await CertCaptureClient.RequestExpZoneExemptReasons("C20000", letter, "Email", string.Join(",", zones), reason);
                Assert.True(fr.succeed, fr.error);
                fr = await CertCaptureClient.RequestCoverLetterCustomEmail("C20000", "tax@acme.example", letter, "Email");
                Assert.True(fr.succeed, fr.error);
                fr = await CertCaptureClient.RequestCoverLetterOnly("C20000", letter, "Download");
                Assert.True(fr.succeed, fr.error);

                // An unknown cover letter title is refused with BadRequest.
                fr = await CertCaptureClient.RequestCoverLetterOnly("C20000", "NO SUCH LETTER", "Email");
                Assert.False(fr.succeed);
                Assert.Contains("BadRequest", fr.error);
                fr = await CertCaptureClient.RequestExpZoneExemptReasons("C20000", letter, "Email", "Atlantis", reason);
                Assert.False(fr.succeed);

                fr = await CertCaptureClient.RequestsGetAll();
                Assert.True(fr.succeed, fr.error);
                var requests = Data(fr.returnObject);
                // Only the three successful requests were stored; the two refused ones are not
                // listed.
                Assert.Equal(3, requests.Count);
                // Ids decrease down the list, so index 0 is the last request made (Download),
                // index 1 is the custom email and index 2 is the first one, with zones and a
                // reason.
                Assert.True((int)requests[0]["id"] > (int)requests[1]["id"] && (int)requests[1]["id"] > (int)requests[2]["id"]);
                Assert.Equal("Download", (string)requests[0]["delivery_method"]);
                Assert.Equal("tax@acme.example", (string)requests[1]["email_address"]);
                Assert.Equal(zones, requests[2]["exposure_zones"].Select(z => (string)z["name"]));
                Assert.Equal(new[] { reason }, requests[2]["exempt_reasons"].Select(r => (string)r["name"]));
                Assert.All(requests, r => Assert.Equal("C20000", (string)r["customer"]["customer_number"]));
                Assert.All(requests, r => Assert.Equal(letter, (string)r["cover_letter"]["title"]));
            }
        }
    }
}
