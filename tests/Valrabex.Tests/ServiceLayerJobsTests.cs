using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SAPbouiCOM;
using ServiceLayerStandIn;
using Valrabex.AvataxLogic;
using Valrabex.AvataxLogic.Models;
using Valrabex.ServiceLayer;
using Xunit;

namespace Valrabex.Tests
{
    /// <summary>The jobs on the Service Layer path (U_Enabled 'Y'), against the stand-in Service Layer.</summary>
    public class ServiceLayerJobsTests
    {
        /// <summary>Company database with the Service Layer settings pointing at the stand-in on the port; the add-on started.</summary>
        private static (Application, ServiceLayerServer) Start(string db, int port, params string[] sql)
        {
            string conn = CompanyDb.Create(db, new[]
            {
                "UPDATE \"@VALRABEX_ATX_SETT\" SET \"U_autCal1\" = 'Y'",
                "UPDATE \"@VALRABEX_ATX_SLSETT\" SET \"U_Enabled\" = 'Y', \"U_URI\" = 'http://127.0.0.1:" + port + "/b1s/v1/', \"U_UserName\" = 'manager', \"U_Password\" = 'valrabex'"
            }.Concat(sql).ToArray());
            var server = ServiceLayerServer.Start(port, conn);
            Globals.serviceLayerSession = null;
            return (Valrabex.AvataxAddon.Program.Start(conn), server);
        }

        /// <summary>
        /// Returns the first column of the first row, or null when the query returns no rows;
        /// callers convert the result themselves.
        /// </summary>
        private static object Scalar(string sql)
        {
            var rs = (SAPbobsCOM.Recordset)Globals.SBOCompany.GetBusinessObject(SAPbobsCOM.BoObjectTypes.BoRecordset);
            rs.DoQuery(sql);
            return rs.RecordCount == 0 ? null : rs.Fields.Item(0).Value;
        }

        private static double Number(string sql) => Convert.ToDouble(Scalar(sql));

        private static Form NewDocument(Application app, string formType)
        {
            // The partner is picked through the choose-from-list on item 4 and matrix 38 gets two
            // lines of AVATAX tax code: 2 x 100 plus 4 x 25 gives a subtotal of 300.
            var form = app.Host.OpenForm(formType);
            app.Host.ChooseFromList(form, "4", "2", "C20000");
            app.Host.FillRow(form, "38", 1, new Dictionary<string, string> { ["1"] = "I001", ["11"] = "2", ["14"] = "100", ["160"] = "AVATAX" });
            app.Host.FillRow(form, "38", 2, new Dictionary<string, string> { ["1"] = "I002", ["11"] = "4", ["14"] = "25", ["160"] = "AVATAX" });
            return form;
        }

        /// <summary>
        /// Reads only the newest status bar message, so it must be called right after the action
        /// whose outcome it checks.
        /// </summary>
        private static string LastStatus(Application app) => app.StatusBar.Messages.Last().Text;

        /// <summary>Logs in to the Service Layer as the jobs do and keeps the session in Globals.</summary>
        private static void Connect()
        {
            // Uses the company from Globals and the same user and password that Start writes into
            // the settings table.
            var login = new Valrabex.ServiceLayer.Models.LoginReq { CompanyDB = Globals.SAPCompanyDB, UserName = "manager", Password = "valrabex" };
            // Result blocks until the login finishes; if it fails, returnObject is not a session
            // and the cast or later calls fail.
            Globals.serviceLayerSession = (Valrabex.ServiceLayer.Models.SessionData)Methods.GetConnection(AvataxSettings.ServiceLayerSett, null, login).Result.returnObject;
        }

        /// <summary>A document (a draft is of an invoice) of C20000 (I001 2 x 100, I002 4 x 25) added through the DI API after <paramref name="more"/> has filled in the rest; returns its DocEntry.</summary>
        private static int AddDocument(SAPbobsCOM.BoObjectTypes type, Action<SAPbobsCOM.Documents> more = null)
        {
            var doc = (SAPbobsCOM.Documents)Globals.SBOCompany.GetBusinessObject(type);
            doc.CardCode = "C20000";
            // A draft only becomes an invoice draft once its object code is set; every other type
            // keeps its own code.
            if (type == SAPbobsCOM.BoObjectTypes.oDrafts) doc.DocObjectCode = SAPbobsCOM.BoObjectTypes.oInvoices;
            var to = doc.AddressExtension;
            (to.ShipToStreet, to.ShipToCity, to.ShipToZipCode, to.ShipToState, to.ShipToCountry) = ("350 5th Ave", "New York", "10001", "NY", "US");
            foreach (var (item, qty, price) in new[] { ("I001", 2, 100), ("I002", 4, 25) })
            {
                // A new Documents object starts with one empty line, so Add is called only once
                // that line holds an item.
                if (doc.Lines.ItemCode != "") doc.Lines.Add();
                doc.Lines.ItemCode = item;
                doc.Lines.Quantity = qty;
                doc.Lines.Price = price;
                doc.Lines.TaxCode = "AVATAX";
            }
            // The callback runs after the lines are set and before Add, so it can change lines,
            // expenses or user fields.
            more?.Invoke(doc);
            Assert.Equal(0, doc.Add());
            // The new key is read as a string and parsed, so it must be read before any other
            // object is added.
            return int.Parse(Globals.SBOCompany.GetNewObjectKey());
        }

        /// <summary>
        /// Sets a key of the process's app.config settings; returns the value it had. Under Mono each read of
        /// AppSettings is built from the loaded configuration (ClientConfigurationSystem.cfg), so it is set there.
        /// </summary>
        private static string AppSetting(string key, string value)
        {
            // Both fields are private, so the lookup is by name; if either is absent, or the key
            // has no entry in app.config, a NullReferenceException is thrown instead of a value
            // being returned.
            var system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var setting = ((Configuration)system.GetType().GetField("cfg", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(system)).AppSettings.Settings[key];
            string old = setting.Value;
            setting.Value = value;
            return old;
        }

        /// <summary>The document as the stand-in Service Layer keeps it.</summary>
        private static JObject SlGet(string endpoint)
        {
            // Blocks on the async call; a failure stops the test with the error text as the
            // assertion message.
            var fr = Methods.Get(AvataxSettings.ServiceLayerSett, Globals.serviceLayerSession, endpoint).Result;
            Assert.True(fr.succeed, fr.error);
            // returnObject is expected to be the raw JSON body of the entity, for example
            // Orders(1).
            return JObject.Parse((string)fr.returnObject);
        }

        [Fact]
        public void A9_the_connection_test_logs_in_with_the_saved_settings_and_reports_a_refusal()
        {
            var (app, server) = Start("vx_sl_a9", 30010);
            using (server)
            {
                // Opens the settings form through its menu, then uses the test button, which logs
                // in with the saved settings.
                app.Host.ClickMenu("VALRABEX_ATX_SLSETT");
                var form = app.Forms.Item("VALRABEX_ATX_SLSETT");
                app.Host.Click(form, "btnTest");
                Assert.Equal("Service Layer Connection Succeed", LastStatus(app));

                // The password is changed straight in the database, so AvataxSettings.Load is
                // needed or the test button would still use the cached correct password.
                CompanyDb.Psql("vx_sl_a9", "-c", "UPDATE \"@VALRABEX_ATX_SLSETT\" SET \"U_Password\" = 'wrong'");
                AvataxSettings.Load();
                app.Host.Click(form, "btnTest");
                Assert.StartsWith("Error. Error. Http code: Unauthorized", LastStatus(app));
                Assert.Contains("Login failed", LastStatus(app));
            }
        }

        [Fact]
        public void A4_A6_A7_orders_and_invoices_calculate_save_and_commit_through_the_service_layer()
        {
            var (app, server) = Start("vx_sl_a4", 30011);
            using (server)
            {
                app.Host.Click(NewDocument(app, "139"), "1");
                // 300 of lines plus 26.63 of tax; the order's VAT, the add-on's tax field and the
                // calculated flag must agree.
                Assert.Equal(26.63, Number("SELECT \"VatSum\" FROM \"ORDR\""), 2);
                Assert.Equal(26.63, Number("SELECT \"U_VALRABEX_TAXSATAX\" FROM \"ORDR\""), 2);
                Assert.Equal("Y", Scalar("SELECT \"U_VALRABEX_ATCAL\" FROM \"ORDR\""));
                Assert.Equal(326.63, (double)SlGet("Orders(1)")["DocumentInstallments"][0]["Total"], 2);
                Assert.Equal("SalesOrder", Scalar("SELECT \"U_DocType\" FROM \"@VALRABEX_ATX_LOG\""));

                // The queued answer (button 1) is consumed by the message box raised while adding
                // the invoice; in this case the invoice is saved as a draft with its tax instead
                // of being posted.
                app.Host.QueueMessageBoxAnswer(1);
                app.Host.Click(NewDocument(app, "133"), "1");
                Assert.Equal(0L, Convert.ToInt64(Scalar("SELECT COUNT(*) FROM \"OINV\"")));
                Assert.Equal(26.63, Number("SELECT \"U_VALRABEX_TAXSATAX\" FROM \"ODRF\""), 2);
                Assert.Equal(26.63, Number("SELECT SUM(\"ExtTaxSum\") FROM \"DRF4\""), 2);

                // The draft opens as the active form; adding it posts the invoice and commits it.
                var draft = app.Forms.ActiveForm;
                app.Host.Click(draft, "1");
                Assert.Equal(1L, Convert.ToInt64(Scalar("SELECT COUNT(*) FROM \"OINV\"")));
                Assert.Equal("Document committed to Avalara", LastStatus(app));
            }
        }

        [Fact]
        public async Task Reconcile_commits_and_patches_the_tax_and_Adjust_replaces_the_committed_transaction()
        {
            var (app, server) = Start("vx_sl_rec", 30012);
            using (server)
            {
                int entry = AddDocument(SAPbobsCOM.BoObjectTypes.oInvoices);
                Connect();
                var fr = await TaxBizServiceLayer.ReconcileDocument(SlGet("Invoices(" + entry + ")"), SAPbobsCOM.BoObjectTypes.oInvoices, false, true, true, "SLREC-1", false);
                Assert.True(fr.succeed, fr.error);
                Assert.Equal("Committed", ((TaxCalculationModel)fr.returnObject).Response.status);
                Assert.Equal(26.63, Number("SELECT \"U_VALRABEX_TAXSATAX\" FROM \"OINV\""), 2);

                var doc = SlGet("Invoices(" + entry + ")");
                doc["DocumentLines"][0]["Quantity"] = 3;
                doc["DocumentLines"][0]["LineTotal"] = 300;
                fr = await TaxBizServiceLayer.AdjustDocument(doc, SAPbobsCOM.BoObjectTypes.oInvoices, false, true, true, "SLREC-1", false);
                Assert.True(fr.succeed, fr.error);
                Assert.Equal(35.51, Number("SELECT \"U_VALRABEX_TAXSATAX\" FROM \"OINV\""), 2);
                Assert.Equal("Reconcile Adjust", Scalar("SELECT \"U_CalcMethod\" FROM \"@VALRABEX_ATX_LOG\" ORDER BY CAST(\"Code\" AS integer) DESC LIMIT 1"));

                // SLREC-NONE was never sent, so there is no committed transaction to replace and
                // the call must fail.
                fr = await TaxBizServiceLayer.AdjustDocument(doc, SAPbobsCOM.BoObjectTypes.oInvoices, false, true, true, "SLREC-NONE", false);
                Assert.False(fr.succeed);
            }
        }

        /// <summary>The wizard's process over the orders, on a form with its result table and status label.</summary>
        private static DocGenProcessModelServiceLayer Orders(Application app, params int[] entries)
        {
            // The form needs exactly these four result columns and a static text item (type 8) for
            // the status label.
            string xml = "<Application><forms><action type=\"add\"><form uid=\"DocGen\"><datasources><DataTables><DataTable Uid=\"dt\"><Columns>"
                + string.Concat(new[] { "Result", "Created", "TargetDocNo", "Message" }.Select(c => "<Column Uid=\"" + c + "\"/>"))
                + "</Columns></DataTable></DataTables></datasources><items><action type=\"add\"><item uid=\"lbl\" type=\"8\"/></action></items></form></action></forms></Application>";
            app.LoadBatchActions(ref xml);
            var form = app.Forms.Item("DocGen");
            var process = new DocGenProcessModelServiceLayer { form = form, dt = form.DataSources.DataTables.Item("dt"), LabelStatus = (StaticText)form.Items.Item("lbl").Specific, ConsolidateDefault = true };
            // One result row per base document, added before the loop so that each Row index i
            // points at an existing row.
            process.dt.Rows.Add(entries.Length);
            for (int i = 0; i < entries.Length; i++)
                process.BaseDocs.Add(new DocGenBaseDocModelServiceLayer { BaseDocEntry = entries[i], DocType = "oOrders", Row = i });
            return process;
        }

        /// <summary>
        /// A property, so each use builds a new target with all three dates set to today.
        /// </summary>
        private static DocGenTargetModel Invoice => new DocGenTargetModel { TargetDoc = SAPbobsCOM.BoObjectTypes.oInvoices, PostingDate = DateTime.Today, DocumentDate = DateTime.Today, DocDueDate = DateTime.Today };

        [Fact]
        public async Task L11_the_wizard_copies_two_orders_into_one_invoice_with_tax_draws_their_down_payment_commits_it_and_closes_the_orders()
        {
            var (app, server) = Start("vx_sl_l11", 30013);
            using (server)
            {
                int first = AddDocument(SAPbobsCOM.BoObjectTypes.oOrders), second = AddDocument(SAPbobsCOM.BoObjectTypes.oOrders);
                var dp = (SAPbobsCOM.Documents)Globals.SBOCompany.GetBusinessObject(SAPbobsCOM.BoObjectTypes.oDownPayments);
                dp.CardCode = "C20000";
                (dp.Lines.ItemCode, dp.Lines.Quantity, dp.Lines.Price, dp.Lines.BaseType, dp.Lines.BaseEntry, dp.Lines.BaseLine) = ("I001", 1, 100, 17, first, 0);
                Assert.Equal(0, dp.Add());
                string payment = Globals.SBOCompany.GetNewObjectKey();
                var process = Orders(app, first, second);

                var fr = await new DocGenWizardServiceLayer().Process(Invoice, process);
                Assert.True(fr.succeed, fr.error);
                // Row 1 is the second order; its message shows the merged invoice was created and
                // posted.
                Assert.Equal("SAP Document created. Posted to Avalara", process.dt.GetValue("Message", 1));
                Assert.Equal(53.26, Number("SELECT \"U_VALRABEX_TAXSATAX\" FROM \"OINV\""), 2);
                // Two lines from each order give 4 invoice lines.
                Assert.Equal(4L, Convert.ToInt64(Scalar("SELECT COUNT(*) FROM \"INV1\" WHERE \"BaseType\" = 17 AND \"BaseEntry\" IN (" + first + ", " + second + ")")));
                Assert.Equal(2L, Convert.ToInt64(Scalar("SELECT COUNT(*) FROM \"ORDR\" WHERE \"DocStatus\" = 'C'")));
                // The first order's down payment is drawn.
                Assert.Equal(100.0, Number("SELECT \"DrawnSum\" FROM \"INV9\" WHERE \"BaseAbs\" = " + payment), 2);
                // Two orders of 300 plus 53.26 tax make 653.26, less the 100 down payment drawn,
                // giving 553.26.
                Assert.Equal(553.26, Number("SELECT \"DocTotal\" FROM \"OINV\""), 2);
            }
        }

        [Fact]
        public async Task L11_the_wizard_adds_the_ShipVia_freight_of_each_merged_order()
        {
            // CompanyDb.ShipVia turns on the freight add-on, whose procedure books a 12.50 charge
            // for each document.
            var (app, server) = Start("vx_sl_l11sv", 30018, CompanyDb.ShipVia);
            using (server)
            {
                Action<SAPbobsCOM.Documents> prepaid = d => d.UserFields.Fields.Item("U_LBSIFrtTrm").Value = "PPDA";
                var process = Orders(app, AddDocument(SAPbobsCOM.BoObjectTypes.oOrders, prepaid), AddDocument(SAPbobsCOM.BoObjectTypes.oOrders, prepaid));

                var fr = await new DocGenWizardServiceLayer().Process(Invoice, process);
                Assert.True(fr.succeed, fr.error);
                // Two merged orders at 12.50 each give 25 of freight on the invoice.
                Assert.Equal(25.0, Number("SELECT SUM(\"LineTotal\") FROM \"INV3\""), 2);
            }
        }

        [Fact]
        public void A_return_request_line_ships_to_its_partner_address_from_an_order_base_and_a_freight_without_base_is_taxed()
        {
            // The SHIP address is moved to Irvine, CA, so the return request lines ship to a
            // different address from the order and the ShipTo document default.
            var (app, server) = Start("vx_sl_base", 30017, "UPDATE \"@VALRABEX_ATX_SETT\" SET \"U_FrShtBD\" = 'Y'",
                "UPDATE \"CRD1\" SET \"Street\" = '18 Technology Dr', \"City\" = 'Irvine', \"ZipCode\" = '92614', \"State\" = 'CA' WHERE \"Address\" = 'SHIP'");
            using (server)
            {
                int order = AddDocument(SAPbobsCOM.BoObjectTypes.oOrders);
                int request = AddDocument(SAPbobsCOM.BoObjectTypes.oReturnRequest, doc =>
                {
                    for (int i = 0; i < doc.Lines.Count; i++)
                    {
                        doc.Lines.SetCurrentLine(i);
                        (doc.Lines.BaseType, doc.Lines.BaseEntry, doc.Lines.BaseLine, doc.Lines.ShipToCode) = (17, order, i, "SHIP");
                        doc.Lines.UserFields.Fields.Item("U_VALRABEX_SHPTYPE").Value = "ADDRESS";
                    }
                    (doc.Expenses.ExpenseCode, doc.Expenses.LineTotal, doc.Expenses.TaxCode) = (1, 10, "AVATAX");
                });
                // The freight of 10 has no base line and still carries AVATAX, so it is part of
                // the taxed total of 21.14.
                var fr = TaxBiz.CalculateAndSaveTax(request, SAPbobsCOM.BoObjectTypes.oReturnRequest, false, false, true, false, true, false, "", true, true);
                Assert.True(fr.succeed, fr.error);
                Assert.Equal(21.14, Number("SELECT \"U_VALRABEX_TAXSATAX\" FROM \"ORRR\""), 2);
            }
        }

        [Fact]
        public async Task L12_a_draft_is_posted_as_its_invoice_and_deleted()
        {
            var (app, server) = Start("vx_sl_l12", 30014);
            using (server)
            {
                // The draft draws two down payments.
                var payments = new[] { 50, 30 }.Select(amount =>
                {
                    // Each amount becomes a one-line down payment of I001; the list keeps their
                    // DocEntry values in order, 50 then 30.
                    var dp = (SAPbobsCOM.Documents)Globals.SBOCompany.GetBusinessObject(SAPbobsCOM.BoObjectTypes.oDownPayments);
                    (dp.CardCode, dp.Lines.ItemCode, dp.Lines.Quantity, dp.Lines.Price) = ("C20000", "I001", 1, amount);
                    Assert.Equal(0, dp.Add());
                    return int.Parse(Globals.SBOCompany.GetNewObjectKey());
                }).ToList();
                var fr = await Valrabex.AvataxLogic.Biz.Drafts.DraftPostAsDocumentSL(AddDocument(SAPbobsCOM.BoObjectTypes.oDrafts, doc =>
                {
                    (doc.DownPaymentsToDraw.DocEntry, doc.DownPaymentsToDraw.AmountToDraw) = (payments[0], 50);
                    // Add moves to a new draw row, so the second DocEntry and amount go into a
                    // second row rather than replacing the first.
                    doc.DownPaymentsToDraw.Add();
                    (doc.DownPaymentsToDraw.DocEntry, doc.DownPaymentsToDraw.AmountToDraw) = (payments[1], 30);
                }));
                Assert.True(fr.succeed, fr.error);
                Assert.Equal("C20000", Scalar("SELECT \"CardCode\" FROM \"OINV\" WHERE \"DocEntry\" = " + fr.returnObject));
                Assert.Equal(2L, Convert.ToInt64(Scalar("SELECT COUNT(*) FROM \"INV1\"")));
                // Both draws move to the invoice: 50 + 30 = 80.
                Assert.Equal(80.0, Number("SELECT SUM(\"DrawnSum\") FROM \"INV9\""), 2);
                // Posting removes the draft, so no draft row is left.
                Assert.Equal(0L, Convert.ToInt64(Scalar("SELECT COUNT(*) FROM \"ODRF\"")));
            }
        }

        [Fact]
        public async Task Partner_address_updates_write_the_resolved_address_tax_code_and_entity_use_code_or_report_a_missing_address()
        {
            // Tax codes are blanked first so that AVATAX in the results can only come from the
            // updates.
            var (app, server) = Start("vx_sl_addr", 30015, "UPDATE \"CRD1\" SET \"TaxCode\" = ''");
            using (server)
            {
                // A resolved address as AvaTax returns it; the update writes its street, ZIP+4 and
                // latitude onto the SHIP row.
                var resolved = new Avalara.AvaTax.RestClient.ValidatedAddressInfo { line1 = "350 Fifth Ave", city = "New York", region = "NY", postalCode = "10001-2001", country = "US", latitude = 40.7484m, longitude = -73.9857m };
                var ship = new AddressValidationModel { cardCode = "C20000", addressCode = "SHIP", addressType = "Ship to", resp = new Avalara.AvaTax.RestClient.AddressResolutionModel { validatedAddresses = new List<Avalara.AvaTax.RestClient.ValidatedAddressInfo> { resolved } } };
                Assert.True((await AddressValidation.BpAddressUpdate(ship, true, true, "E")).succeed);
                Assert.True(ship.updateSucceed, ship.updateMessage);
                Assert.Equal("350 Fifth Ave|10001-2001|40.7484|E|AVATAX", Scalar("SELECT \"Street\" || '|' || \"ZipCode\" || '|' || \"U_VALRABEX_LAT\" || '|' || \"U_VALRABEX_ENTITYCODE\" || '|' || \"TaxCode\" FROM \"CRD1\" WHERE \"CardCode\" = 'C20000' AND \"Address\" = 'SHIP'"));

                var bill = new AddressValidationModel { cardCode = "C20000", addressCode = "BILL", addressType = "Bill to" };
                // Only the tax code and entity use code are written; BILL's address fields are not
                // in the assertion.
                Assert.True((await AddressValidation.BpAddressTaxCodeEuCodeUpdate(bill, true, true, "G")).succeed);
                Assert.True(bill.updateSucceed, bill.updateMessage);
                Assert.Equal("G|AVATAX", Scalar("SELECT \"U_VALRABEX_ENTITYCODE\" || '|' || \"TaxCode\" FROM \"CRD1\" WHERE \"CardCode\" = 'C20000' AND \"Address\" = 'BILL'"));

                // BILL is asked for as a Ship to address, which does not match, so the update
                // reports the address as not found.
                var missing = new AddressValidationModel { cardCode = "C20000", addressCode = "BILL", addressType = "Ship to" };
                await AddressValidation.BpAddressTaxCodeEuCodeUpdate(missing, true, false, "");
                Assert.False(missing.updateSucceed);
                Assert.Equal("Address 'BILL' not found for BP 'C20000'. ", missing.updateMessage);
            }
        }

        [Fact]
        public void LightUpdate_patches_only_the_tax_fields_and_changeApplyTaxOnFirstInstallment_flips_the_flag()
        {
            var (app, server) = Start("vx_sl_cfg", 30016);
            using (server)
            {
                int light = AddDocument(SAPbobsCOM.BoObjectTypes.oOrders), full = AddDocument(SAPbobsCOM.BoObjectTypes.oOrders);
                // Clearing the drop-ship field on both orders' rows lets the last query show which
                // calculation wrote it.
                CompanyDb.Psql("vx_sl_cfg", "-c", "UPDATE \"RDR12\" SET \"U_VALRABEX_DROPSHIPS\" = NULL");
                // Both settings are switched on for the light calculation only; the old values are
                // kept and restored in finally so later tests see the file unchanged.
                string lightUpdate = AppSetting("lightUpdate", "true"), flip = AppSetting("changeApplyTaxOnFirstInstallment", "true");
                try
                {
                    Assert.True(TaxBiz.CalculateAndSaveTax(light, SAPbobsCOM.BoObjectTypes.oOrders, false, false, true, false, true, false, "", true, true).succeed);
                }
                finally
                {
                    AppSetting("lightUpdate", lightUpdate);
                    AppSetting("changeApplyTaxOnFirstInstallment", flip);
                }
                Assert.True(TaxBiz.CalculateAndSaveTax(full, SAPbobsCOM.BoObjectTypes.oOrders, false, false, true, false, true, false, "", true, true).succeed);

                Assert.Equal("tYES", (string)SlGet("Orders(" + light + ")")["ApplyTaxOnFirstInstallment"]);
                Assert.Equal("tNO", (string)SlGet("Orders(" + full + ")")["ApplyTaxOnFirstInstallment"]);
                // Each order is 300 with 26.63 of tax, so the VAT of both together is 53.26.
                Assert.Equal(53.26, Number("SELECT SUM(\"VatSum\") FROM \"ORDR\""), 2);
                // The whole document carries the drop-ship flag the calculation fills in; the light one leaves it out.
                Assert.Equal("-|N", Scalar("SELECT string_agg(COALESCE(\"U_VALRABEX_DROPSHIPS\", '-'), '|' ORDER BY \"DocEntry\") FROM \"RDR12\""));
            }
        }
    }
}
