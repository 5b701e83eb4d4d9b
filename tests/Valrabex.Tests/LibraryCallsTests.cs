/*
 * Calls add-on library methods directly, outside any button or event path, against fresh company
 * databases. The methods cover address validation on address, partner and warehouse forms, partner
 * address updates in the database, and certificate customers with their zones, certificates and
 * invitations. They also cover connection checks, combo fillers, the permission tree and usage
 * events. Each test seeds its own database through CompanyDb and starts the add-on so
 * Globals.SBOCompany is connected. It then checks form values, query results through Scalar,
 * returned result objects and the status bar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalara.AvaTax.RestClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SAPbouiCOM;
using Valrabex.AvataxLogic;
using Valrabex.AvataxLogic.Ecm;
using Valrabex.AvataxLogic.Models;
using Xunit;

namespace Valrabex.Tests
{
    /// <summary>The library calls of part 001 that nothing in the tree calls, each through its own code.</summary>
    public class LibraryCallsTests
    {
        private static Application Start(string db, params string[] sql)
        {
            // Each test gets a database rebuilt under its own name, with its extra SQL applied
            // after the company data. Starting the add-on sets the Globals company that Scalar
            // queries.
            return Valrabex.AvataxAddon.Program.Start(CompanyDb.Create(db, sql));
        }

        private static object Scalar(string sql)
        {
            // Runs the query on the company connection the add-on opened. It returns the first
            // column of the first row, or null when there are no rows.
            var rs = (SAPbobsCOM.Recordset)Globals.SBOCompany.GetBusinessObject(SAPbobsCOM.BoObjectTypes.BoRecordset);
            rs.DoQuery(sql);
            return rs.RecordCount == 0 ? null : rs.Fields.Item(0).Value;
        }

        private static string LastStatus(Application app)
        {
            return app.StatusBar.Messages.Last().Text;
        }

        // The ship-to address of C20000 and warehouse 01 as typed by a user, to be normalised.
        private const string TypedShipTo = "UPDATE \"CRD1\" SET \"Street\" = '350  fifth   ave', \"City\" = 'new york', \"TaxCode\" = '' WHERE \"CardCode\" = 'C20000' AND \"Address\" = 'SHIP'";
        /// <summary>
        /// State rows for the two US states the address tests use.
        /// </summary>
        private const string States = "INSERT INTO \"OCST\" (\"Code\", \"Country\", \"Name\") VALUES ('NY', 'US', 'New York'), ('CA', 'US', 'California')";

        [Fact]
        public void L3_address_validation_writes_the_normalised_address_into_the_address_partner_and_warehouse_forms()
        {
            // The typed ship-to has its tax code emptied and U_advalsettax is on. Any AVATAX code
            // found on the partner row afterwards can therefore only come from validation.
            var app = Start("vx_lc_addr", TypedShipTo, States,
                "UPDATE \"OWHS\" SET \"Street\" = '18 technology dr', \"City\" = 'irvine' WHERE \"WhsCode\" = '01'",
                "UPDATE \"@VALRABEX_ATX_SETT\" SET \"U_advalsettax\" = 'Y'");

            var address = app.Host.OpenAddressForm("62", "C20000");
            // Each call returns true on success and writes the normalised street, city and zip
            // into the open form's own items. These are plain fields on the address form, grid 178
            // row 1 on the partner form and grid 10000003 on the warehouse form.
            Assert.True(AddressValidation.InvokeAvalaraVerifyAddress(address));
            Assert.Equal("350 Fifth Ave", app.Host.GetValue(address, "72"));
            Assert.Equal("New York", app.Host.GetValue(address, "78"));
            Assert.Equal("10001", app.Host.GetValue(address, "75"));
            Assert.Equal("Address validation completed", LastStatus(app));

            var partner = app.Host.OpenAddressForm("134", "C20000");
            Assert.True(AddressValidation.InvokeAvalaraVerifyAddress(partner));
            Assert.Equal("350 Fifth Ave", app.Host.GetCell(partner, "178", "2", 1));
            Assert.Equal("New York", app.Host.GetCell(partner, "178", "4", 1));
            // Coordinates are stored with six decimals, and the validation date as yyyyMMdd.
            Assert.Equal("40.750600", app.Host.GetCell(partner, "178", "U_VALRABEX_LAT", 1));
            Assert.Equal("-73.997200", app.Host.GetCell(partner, "178", "U_VALRABEX_LON", 1));
            Assert.Equal(DateTime.Now.ToString("yyyyMMdd"), app.Host.GetCell(partner, "178", "U_VALRABEX_VALDATE", 1));
            Assert.Equal("AVATAX", app.Host.GetCell(partner, "178", "12", 1));

            var warehouse = app.Host.OpenAddressForm("13000000", "01");
            Assert.True(AddressValidation.InvokeAvalaraVerifyAddress(warehouse));
            Assert.Equal("18 Technology Dr", app.Host.GetCell(warehouse, "10000003", "10000003", 1));
            Assert.Equal("Irvine", app.Host.GetCell(warehouse, "10000003", "10000011", 1));
            Assert.Equal("33.684567", app.Host.GetCell(warehouse, "10000003", "U_VALRABEX_LAT", 1));
            // The warehouse longitude is read from row 0 of the OWHS data source, not from the
            // grid.
            Assert.Equal("-117.826505", warehouse.DataSources.DBDataSources.Item("OWHS").GetValue("U_VALRABEX_LON", 0));
        }

        [Fact]
        public void L3_with_confirmation_the_answer_decides_and_unresolved_or_foreign_addresses_report_their_error()
        {
            // With U_askadval on, a message box asks before anything is written. Warehouse 02 has
            // a German address, used for the unsupported-country case.
            var app = Start("vx_lc_addrask", TypedShipTo, States,
                "UPDATE \"@VALRABEX_ATX_SETT\" SET \"U_askadval\" = 'Y'",
                "INSERT INTO \"OWHS\" (\"WhsCode\", \"WhsName\", \"Street\", \"City\", \"ZipCode\", \"State\", \"Country\") VALUES ('02', 'Berlin', 'Unter den Linden 1', 'Berlin', '10117', 'BE', 'DE')");

            var address = app.Host.OpenAddressForm("62", "C20000");
            // Answer 2 declines: the typed street stays and no validated-address form is left
            // open.
            app.Host.QueueMessageBoxAnswer(2);
            AddressValidation.InvokeAvalaraVerifyAddress(address);
            Assert.Equal("Set validated address?", app.Host.MessageBoxTexts.Last());
            Assert.Equal("350  fifth   ave", app.Host.GetValue(address, "72"));
            Assert.Throws<Exception>(() => app.Forms.Item("VALRABEX_ATX_VADD"));

            // Answer 1 accepts, and this second call raises the second message box.
            app.Host.QueueMessageBoxAnswer(1);
            Assert.True(AddressValidation.InvokeAvalaraVerifyAddress(address));
            Assert.Equal(2, app.Host.MessageBoxTexts.Count);
            Assert.Equal("350 Fifth Ave", app.Host.GetValue(address, "72"));

            // The address of C40000 carries postal code 99999, which does not resolve. The call
            // returns false, reports the service's error and leaves the street as typed.
            var unresolved = app.Host.OpenAddressForm("62", "C40000");
            Assert.False(AddressValidation.InvokeAvalaraVerifyAddress(unresolved));
            Assert.Equal("The postal code '99999' was not found in country US.", LastStatus(app));
            Assert.Equal("1 Unknown Rd", app.Host.GetValue(unresolved, "72"));

            Assert.False(AddressValidation.InvokeAvalaraVerifyAddress(app.Host.OpenAddressForm("13000000", "02")));
            Assert.Equal("Address validation is only supported for US and Canadian Addresses", LastStatus(app));
            // There are still two message boxes, so neither the failed nor the foreign address
            // reached the confirmation question.
            Assert.Equal(2, app.Host.MessageBoxTexts.Count);
        }

        [Fact]
        public void L5_partner_address_updates_write_the_validated_address_and_codes_and_report_a_missing_partner_or_address()
        {
            Start("vx_lc_bpupd", TypedShipTo);
            // Resolves the messy street in mixed case to get a real resolution result. Its
            // returnObject is the response the update methods write from.
            var resolved = TaxBiz.ResolveAddress(new AvataxAddressRequestModel { Line1 = "350  fifth   ave", City = "new york", Region = "NY", PostalCode = "10001", Country = "US", TextCase = TextCase.Mixed });
            Assert.True(resolved.succeed, resolved.error);

            var ship = new AddressValidationModel { cardCode = "C20000", addressCode = "SHIP", addressType = "Ship to", resp = (AddressResolutionModel)resolved.returnObject };
            // Result blocks on the returned task. The booleans and entity code G go in with the
            // resolution, and the ship row must then hold street, city, coordinates, G and AVATAX.
            Assert.True(AddressValidation.BpAddressUpdate(ship, true, true, "G").Result.succeed);
            Assert.True(ship.updateSucceed, ship.updateMessage);
            const string shipRow = " FROM \"CRD1\" WHERE \"CardCode\" = 'C20000' AND \"Address\" = 'SHIP'";
            // In PostgreSQL, || yields NULL if any part is NULL, so this single string also proves
            // that every column was written.
            Assert.Equal("350 Fifth Ave|New York|40.750600|-73.997200|G|AVATAX",
                Scalar("SELECT \"Street\" || '|' || \"City\" || '|' || \"U_VALRABEX_LAT\" || '|' || \"U_VALRABEX_LON\" || '|' || \"U_VALRABEX_ENTITYCODE\" || '|' || \"TaxCode\"" + shipRow));
            // Only the date part is compared, after the stored value is converted to DateTime.
            Assert.Equal(DateTime.Today, Convert.ToDateTime(Scalar("SELECT \"U_VALRABEX_VALDATE\"" + shipRow)).Date);

            var bill = new AddressValidationModel { cardCode = "C20000", addressCode = "BILL", addressType = "Bill to" };
            // Without a resolution response, only the tax code and entity use code are updated.
            // The message lists each change, ending with a trailing space.
            Assert.True(AddressValidation.BpAddressTaxCodeEuCodeUpdate(bill, true, true, "E").Result.succeed);
            Assert.Equal("TaxCode updated to AVATAX. Entity Use Code updated to E. ", bill.updateMessage);
            Assert.Equal("AVATAX|E", Scalar("SELECT \"TaxCode\" || '|' || \"U_VALRABEX_ENTITYCODE\" FROM \"CRD1\" WHERE \"CardCode\" = 'C20000' AND \"Address\" = 'BILL'"));

            var noPartner = new AddressValidationModel { cardCode = "C99999", addressCode = "SHIP", addressType = "Ship to", resp = ship.resp };
            AddressValidation.BpAddressUpdate(noPartner, false, false, "").Wait();
            Assert.Equal("Business Partner 'C99999' not found. ", noPartner.updateMessage);
            // The address is looked up by code and type together, so BILL under type Ship to is
            // not found even though the row exists.
            var wrongType = new AddressValidationModel { cardCode = "C20000", addressCode = "BILL", addressType = "Ship to", resp = ship.resp };
            AddressValidation.BpAddressUpdate(wrongType, false, false, "").Wait();
            Assert.Equal("Address 'BILL' not found for BP 'C20000'. ", wrongType.updateMessage);
            // For a missing partner, the codes-only update reports the address as not found rather
            // than the partner, and marks the update as failed.
            var noPartnerCodes = new AddressValidationModel { cardCode = "C99999", addressCode = "SHIP", addressType = "Ship to" };
            AddressValidation.BpAddressTaxCodeEuCodeUpdate(noPartnerCodes, true, false, "").Wait();
            Assert.False(noPartnerCodes.updateSucceed);
            Assert.Equal("Address 'SHIP' not found for BP 'C99999'. ", noPartnerCodes.updateMessage);
        }

        [Fact]
        public void L14_ecm_customers_with_their_exposure_zones_certificates_and_invitations()
        {
            // VXLC1 gets a Texas ship-to and a California bill-to, so the exposure zones chosen
            // from its addresses can be told apart.
            Start("vx_lc_ecm",
                "INSERT INTO \"OCRD\" (\"CardCode\", \"CardName\", \"CardType\") VALUES ('VXLC1', 'Lc Customer', 'C')",
                "INSERT INTO \"CRD1\" (\"CardCode\", \"Address\", \"AdresType\", \"LineNum\", \"Street\", \"City\", \"ZipCode\", \"State\", \"Country\") VALUES "
                + "('VXLC1', 'SHIP', 'S', 0, '100 Congress Ave', 'Austin', '78701', 'TX', 'US'), ('VXLC1', 'BILL', 'B', 1, '18 Technology Dr', 'Irvine', '92614', 'CA', 'US')");

            var zones = (List<ExposureZoneModel>)EcmClient.ExposureZonesGetAll().returnObject;
            var customer = new CustomerModel { customerCode = "VXLC1" };
            // With the last flag false, only the ship-to state's zone is set, so the created
            // customer carries Texas alone.
            Assert.True(EcmData.CustomerModelSetExposureZones(zones, customer, true, false).succeed);
            var created = EcmClient.CustomerAdd(customer);
            Assert.True(created.succeed, created.error);
            Assert.Equal(new[] { "Texas" }, ((CustomerModel)created.returnObject).exposureZones.Select(z => z.name));

            // With both flags true, the bill-to state is added as well. Adding the same customer
            // again succeeds, and the found record's zones are sorted by name before the
            // comparison.
            EcmData.CustomerModelSetExposureZones(zones, customer, true, true);
            Assert.True(EcmClient.CustomerAdd(customer).succeed);
            var found = ((List<CustomerModel>)EcmClient.CustomersFind(100, 1).returnObject).Single(c => c.customerCode == "VXLC1");
            Assert.Equal(new[] { "California", "Texas" }, found.exposureZones.Select(z => z.name).OrderBy(n => n));

            // A known cover letter title succeeds and the invitation shows up in the request list.
            // An unknown title is rejected with its name in the error.
            var invitation = new CreateCertExpressInvitationModel { recipient = "tax@example.com", coverLetterTitle = "STANDARD REQUEST", deliveryMethod = "Email" };
            Assert.True(EcmClient.InvitationRequestSend("VXLC1", new List<CreateCertExpressInvitationModel> { invitation }).succeed);
            Assert.Contains((List<CertExpressInvitationModel>)EcmClient.RequestsGetAll().returnObject, i => i.customerCode == "VXLC1" && i.coverLetterTitle == "STANDARD REQUEST");
            invitation.coverLetterTitle = "NO SUCH LETTER";
            Assert.Equal("Cover letter 'NO SUCH LETTER' does not exist.", EcmClient.InvitationRequestSend("VXLC1", new List<CreateCertExpressInvitationModel> { invitation }).error);
            Assert.Equal(2, ((List<CoverLetterModel>)EcmClient.CoverLettersGetAll().returnObject).Count);
            Assert.Contains((List<ExemptionReasonModel>)EcmClient.ExemptReasonsGetAll().returnObject, r => r.name == "RESALE");

            // The filter string selects one certificate, and C20000 is its single customer.
            // Certificate 1 has an image whose bytes start with the PDF header; certificate 2 has
            // none.
            var resale = (List<CertificateModel>)EcmClient.CertificatesGetAll("exemptionNumber eq 'RS-CA-20000'").returnObject;
            Assert.Equal("C20000", resale.Single().customers.Single().customerCode);
            Assert.Equal(2, ((List<CertificateModel>)EcmClient.CertificatesForCustomerGet("C20000", "").returnObject).Count);
            Assert.StartsWith("%PDF", System.Text.Encoding.ASCII.GetString(((FileResult)EcmClient.DownloadCertificateImage(1).returnObject).data));
            Assert.Equal("Document doesn't exists", EcmClient.DownloadCertificateImage(2).error);

            // A second delete of the same customer fails, and its error repeats the service
            // message joined by ' - '.
            Assert.True(EcmClient.CustomerDelete("VXLC1").succeed);
            var again = EcmClient.CustomerDelete("VXLC1");
            Assert.False(again.succeed);
            Assert.Equal("Customer 'VXLC1' was not found in company 1. - Customer 'VXLC1' was not found in company 1.", again.error);
        }

        [Fact]
        public void L15_ping_and_companies_with_the_stored_credentials()
        {
            Start("vx_lc_ping");
            // Both calls use the connection credentials stored in the seeded settings, and the
            // companies are expected in this order.
            var ping = AvataxCommon.Ping();
            Assert.True(ping.succeed, ping.error);
            Assert.Equal("Success. Connection settings are ok", ping.returnObject);
            var companies = AvataxCommon.GetCompanies();
            Assert.True(companies.succeed, companies.error);
            Assert.Equal(new[] { "DEFAULT", "VALRABEX" }, ((List<CompanyModel>)companies.returnObject).Select(c => c.companyCode));
        }

        [Fact]
        public void L16_combo_fillers_add_the_modes_tax_codes_and_dimensions()
        {
            var app = Start("vx_lc_combo",
                "INSERT INTO \"OVTG\" (\"Code\", \"Name\", \"Rate\") VALUES ('X0', 'Exempt', 0), ('X1', 'Taxable', 5)",
                "INSERT INTO \"ODIM\" (\"DimCode\", \"DimName\", \"DimDesc\") VALUES (1, 'Dimension 1', 'Region'), (2, 'Dimension 2', 'Department')");
            // A throwaway user form with three combo boxes (item type 113) is added through XML
            // batch actions, so the fillers have real targets.
            string xml = "<Application><forms><action type=\"add\"><form uid=\"VX_LC_COMBOS\" FormType=\"VX_LC_COMBOS\" type=\"-1\" title=\"Combos\"><items><action type=\"add\">"
                + "<item uid=\"cmbMode\" type=\"113\"/><item uid=\"cmbTax\" type=\"113\"/><item uid=\"cmbDim\" type=\"113\"/>"
                + "</action></items></form></action></forms></Application>";
            app.LoadBatchActions(ref xml);
            var form = app.Forms.Item("VX_LC_COMBOS");
            ComboBox Combo(string uid) => (ComboBox)form.Items.Item(uid).Specific;
            // Renders a combo's valid values as value=description pairs, comma-separated, in combo
            // order.
            string Values(ComboBox c) => string.Join(",", Enumerable.Range(0, c.ValidValues.Count).Select(i => c.ValidValues.Item(i).Value + "=" + c.ValidValues.Item(i).Description));

            Assert.True(ComboData.ComboFillAvataxModes(Combo("cmbMode")));
            // The modes are a fixed list. The tax codes come from OVTG code and name, and the
            // dimensions from DimCode and DimDesc, not DimName.
            Assert.Equal("LineItem=Line Item,Freight=Freight,ExternalTax=External Tax", Values(Combo("cmbMode")));
            Assert.True(ComboData.ComboFillOVTGTaxCodes(Combo("cmbTax")));
            Assert.Equal("X0=Exempt,X1=Taxable", Values(Combo("cmbTax")));
            Assert.True(ComboData.ComboFillDimensions(Combo("cmbDim")));
            Assert.Equal("1=Region,2=Department", Values(Combo("cmbDim")));
        }

        [Fact]
        public void L17_the_start_creates_the_permission_tree_once()
        {
            var app = Start("vx_lc_perm");
            // A single string of PermId:ParentID pairs in AbsId order, with an empty parent for
            // the root, captures both the rows and their nesting.
            const string tree = "SELECT string_agg(\"PermId\" || ':' || COALESCE(\"ParentID\", ''), ',' ORDER BY \"AbsId\") FROM \"OUPT\"";
            const string expected = "Avatax:,AvataxSettings:Avatax,AvataxCertCapture:Avatax,AvataxBulkAddress:Avatax,AvataxDGW:Avatax,AvataxReconcile:Avatax";
            Assert.Equal(expected, Scalar(tree));
            // The AvataxBulkAddress permission is linked to form type VALRABEX_RENT_DOCS through
            // UPT1.
            Assert.Equal("VALRABEX_RENT_DOCS", Scalar("SELECT \"FormType\" FROM \"UPT1\" T0 JOIN \"OUPT\" T1 ON T1.\"AbsId\" = T0.\"AbsId\" WHERE T1.\"PermId\" = 'AvataxBulkAddress'"));

            int messages = app.StatusBar.Messages.Count;
            // Running the creation again must leave the tree as it was and post no status bar
            // message.
            DBObjects.UserPermissionsCreate();
            Assert.Equal(expected, Scalar(tree));
            Assert.Equal(messages, app.StatusBar.Messages.Count);
        }

        [Fact]
        public void L19_usage_events_of_the_start_an_error_and_a_calculation_reach_the_event_service()
        {
            Start("vx_lc_events");
            // The service address is withheld in the source; the test points it at its own listener.
            var uriField = typeof(Valrabex.EventsClient.Event).GetField("serviceURI", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            using (var listener = new TestListener())
            {
                uriField.SetValue(null, listener.BaseUri);
                // EventsReport is switched on for the three calls. It and the address are reset in
                // finally so that later tests post nothing.
                Globals.EventsReport = true;
                try
                {
                    AvataxLogic.Biz.Events.PostInitEvent();
                    AvataxLogic.Biz.Events.PostErrorEvent(new { DocEntry = 1 }, new InvalidOperationException("failed"));
                    AvataxLogic.Biz.Events.PostTaxCalculation(new TaxCalculationModel { Request = new CreateTransactionModel { companyCode = "VALRABEX" } });
                    // The posts may land after the calls return, so this waits up to 100 × 50 ms =
                    // 5 s for three requests.
                    for (int i = 0; i < 100 && listener.Requests.Count < 3; i++)
                        System.Threading.Thread.Sleep(50);
                }
                finally
                {
                    Globals.EventsReport = false;
                    uriField.SetValue(null, "");
                }
                List<JObject> events;
                // Reading the request list under its lock keeps it from changing mid-read while
                // the listener is still running.
                lock (listener.Requests)
                    events = listener.Requests.Select(r => JObject.Parse(JsonConvert.DeserializeObject<Valrabex.EventsClient.ApiRequest>(r.Body).Data)).ToList();
                // Single requires exactly one event of each type among the three.
                JObject Of(string type) => events.Single(e => (string)e["Event"] == type);
                Assert.Equal(3, events.Count);
                Assert.Contains("\"AvataxMode\"", (string)Of("AppInit")["Settings"]);
                Assert.Contains("failed", (string)Of("Error")["Error"]);
                Assert.Equal("VALRABEX", (string)Of("TaxCalculation")["AvataxCompany"]);
            }
        }
    }
}
