/*
 * Drives the add-on end to end. Each test starts it on its own company database, works forms
 * through app.Host the way a user would, and then checks stored rows with Scalar and the status
 * bar with LastStatus. Start runs the automatic-calculation switch before the caller's SQL, so
 * every test begins with that setting on and can change further columns. Settings changed later
 * with CompanyDb.Psql take effect only after AvataxSettings.Load or a load from the settings form.
 * Message-box answers are queued before the click that raises the box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SAPbouiCOM;
using Valrabex.AvataxLogic;
using Xunit;

namespace Valrabex.Tests
{
    /// <summary>The event-driven jobs on the DI path, from the add-on's start, played through the host side.</summary>
    public class AddonJobsTests
    {
        /// <summary>
        /// Builds the database from the shared update plus the caller's statements, in that order,
        /// so a caller's statement that touches the same settings row is applied last.
        /// </summary>
        private static Application Start(string db, params string[] sql)
        {
            // Sales orders calculate on their own after they are added (U_autCal1).
            return Valrabex.AvataxAddon.Program.Start(CompanyDb.Create(db, new[] { "UPDATE \"@VALRABEX_ATX_SETT\" SET \"U_autCal1\" = 'Y'" }.Concat(sql).ToArray()));
        }

        /// <summary>
        /// Reads one value back from the company database so assertions can check what the add-on
        /// stored rather than what a form shows.
        /// </summary>
        private static object Scalar(string sql)
        {
            var rs = (SAPbobsCOM.Recordset)Globals.SBOCompany.GetBusinessObject(SAPbobsCOM.BoObjectTypes.BoRecordset);
            rs.DoQuery(sql);
            // Gives null when the query returns no rows; otherwise it gives the first column of
            // the first row, so callers put the value they want first.
            return rs.RecordCount == 0 ? null : rs.Fields.Item(0).Value;
        }

        /// <summary>
        /// Opens an empty document of the given form type, picks the partner and fills two rows of
        /// matrix "38" with tax code AVATAX, leaving the document unsaved so the caller decides
        /// which button to press.
        /// </summary>
        private static Form NewDocument(Application app, string formType, string cardCode)
        {
            var form = app.Host.OpenForm(formType);
            app.Host.ChooseFromList(form, "4", "2", cardCode);
            app.Host.FillRow(form, "38", 1, new Dictionary<string, string> { ["1"] = "I001", ["11"] = "2", ["14"] = "100", ["160"] = "AVATAX" });
            app.Host.FillRow(form, "38", 2, new Dictionary<string, string> { ["1"] = "I002", ["11"] = "4", ["14"] = "25", ["160"] = "AVATAX" });
            return form;
        }

        /// <summary>
        /// Returns the newest status bar text, which is where the add-on reports each calculation
        /// result or the reason it stopped.
        /// </summary>
        private static string LastStatus(Application app)
        {
            return app.StatusBar.Messages.Last().Text;
        }

        [Fact]
        public void A2_opening_a_sales_form_adds_the_controls_and_the_partner_company_code()
        {
            // Turns on the partner company-code UDF and sets every partner's code to DEFAULT, so
            // the field shown on the form can only come from the partner.
            var app = Start("vx_a2", "UPDATE \"@VALRABEX_ATX_SETT\" SET \"U_comCodUdf\" = 'Y'", "UPDATE \"OCRD\" SET \"U_VALRABEX_ATCOMCOD\" = 'DEFAULT'");
            var order = (SAPbobsCOM.Documents)Globals.SBOCompany.GetBusinessObject(SAPbobsCOM.BoObjectTypes.oOrders);
            order.CardCode = "C20000";
            order.Lines.ItemCode = "I001";
            order.Lines.Quantity = 1;
            order.Lines.Price = 100;
            // The order is added through the DI object rather than a form, so the form opened next
            // loads a saved document by its new key.
            Assert.Equal(0, order.Add());

            var form = app.Host.OpenForm("139", int.Parse(Globals.SBOCompany.GetNewObjectKey()));
            var anchor = form.Items.Item(AvataxSettings.BtnCalTaxLeftOf);
            // The button's position is derived from its anchor item: anchor left plus anchor width
            // plus the configured gap.
            Assert.Equal(anchor.Left + anchor.Width + AvataxSettings.BtnCalTaxLeftDistance, form.Items.Item("btnCalcTax").Left);
            Assert.Equal("Base Price", ((ComboBox)form.Items.Item("cmbTaxPl").Specific).ValidValues.Item("1").Description);
            Assert.Equal("DEFAULT", app.Host.GetValue(form, "atxComCod"));
        }

        [Fact]
        public void A3_the_company_code_follows_the_chosen_partner()
        {
            var app = Start("vx_a3", "UPDATE \"@VALRABEX_ATX_SETT\" SET \"U_comCodUdf\" = 'Y'", "UPDATE \"OCRD\" SET \"U_VALRABEX_ATCOMCOD\" = 'VALRABEX' WHERE \"CardCode\" = 'C20000'");
            var form = app.Host.OpenForm("133");
            app.Host.ChooseFromList(form, "4", "2", "C20000");
            // Pauses before reading atxComCod, so a value that is set after ChooseFromList returns
            // is still seen.
            Thread.Sleep(1500);
            Assert.Equal("VALRABEX", app.Host.GetValue(form, "atxComCod"));
        }

        [Fact]
        public void A4_adding_an_invoice_saves_a_draft_with_the_tax_and_reopens_it()
        {
            var app = Start("vx_a4");
            var form = NewDocument(app, "133", "C20000");
            // Answers the message box that the add click raises with button 1 before the click
            // happens.
            app.Host.QueueMessageBoxAnswer(1);
            app.Host.Click(form, "1");

            // No invoice row exists; the add produced a draft instead.
            Assert.Equal(0L, Convert.ToInt64(Scalar("SELECT COUNT(*) FROM \"OINV\"")));
            Assert.Equal(26.63, Convert.ToDouble(Scalar("SELECT \"U_VALRABEX_TAXSATAX\" FROM \"ODRF\"")), 2);
            Assert.Equal("Y", Scalar("SELECT \"U_VALRABEX_ATCAL\" FROM \"ODRF\""));
            Assert.Equal(26.63, Convert.ToDouble(Scalar("SELECT SUM(\"ExtTaxSum\") FROM \"DRF4\"")), 2);
            // 326.63 minus the 26.63 tax leaves 300 for the two rows, matching the header tax
            // stored in U_VALRABEX_TAXSATAX and the sum of the line taxes.
            Assert.Equal(326.63, Convert.ToDouble(Scalar("SELECT \"DocTotal\" FROM \"ODRF\"")), 2);
            // The form left active after the add is the reopened draft, with DocEntry 1.
            Assert.Equal("1", app.Forms.ActiveForm.DataSources.DBDataSources.Item("OINV").GetValue("DocEntry", 0).Trim());
            Assert.StartsWith("Avalara calculation succeed. Total tax: 26.63", LastStatus(app));
        }

        [Fact]
        public void A5_A7_adding_the_invoice_from_its_draft_verifies_the_tax_and_commits_it()
        {
            var app = Start("vx_a5");
            app.Host.QueueMessageBoxAnswer(1);
            app.Host.Click(NewDocument(app, "133", "C20000"), "1");
            var draft = app.Forms.ActiveForm;

            // Editing a row after the draft was calculated makes the stored tax stale, so the next
            // add is refused.
            app.Host.SetCell(draft, "38", "11", 1, "3");
            app.Host.Click(draft, "1");
            Assert.Contains("Differs from the tax in the document", LastStatus(app));
            Assert.Equal(0L, Convert.ToInt64(Scalar("SELECT COUNT(*) FROM \"OINV\"")));

            // Closing and reopening the draft drops the unsaved edit, so the add now matches the
            // stored tax and goes through.
            draft.Close();
            draft = app.Host.OpenDraft(1);
            app.Host.Click(draft, "1");
            Assert.Equal(1L, Convert.ToInt64(Scalar("SELECT COUNT(*) FROM \"OINV\"")));
            Assert.Equal(26.63, Convert.ToDouble(Scalar("SELECT \"VatSum\" FROM \"OINV\"")), 2);
            Assert.Equal(26.63, Convert.ToDouble(Scalar("SELECT SUM(\"ExtTaxSum\") FROM \"INV4\"")), 2);
            // Once the document is committed, the draft is closed with status C.
            Assert.Equal("C", Scalar("SELECT \"DocStatus\" FROM \"ODRF\""));
            Assert.Equal("Document committed to Avalara", LastStatus(app));
            // Code is cast to integer so that the newest log row sorts last by number, not by
            // text.
            Assert.Equal("1", Scalar("SELECT \"U_Commit\" FROM \"@VALRABEX_ATX_LOG\" ORDER BY CAST(\"Code\" AS integer) DESC LIMIT 1"));
        }

        [Fact]
        public void A6_adding_an_order_calculates_and_stores_its_tax_with_the_log()
        {
            var app = Start("vx_a6");
            // Orders need no message-box answer; the automatic-calculation setting makes the add
            // itself calculate the tax.
            app.Host.Click(NewDocument(app, "139", "C20000"), "1");

            Assert.Equal(26.63, Convert.ToDouble(Scalar("SELECT \"VatSum\" FROM \"ORDR\"")), 2);
            Assert.Equal("Y", Scalar("SELECT \"U_VALRABEX_ATCAL\" FROM \"ORDR\""));
            Assert.Equal("SalesOrder", Scalar("SELECT \"U_DocType\" FROM \"@VALRABEX_ATX_LOG\""));
            Assert.Equal(6L, Convert.ToInt64(Scalar("SELECT COUNT(*) FROM \"@VALRABEX_ATX_LOG2\"")));

            var form = app.Host.OpenForm("139", 1);
            app.Host.SetCell(form, "38", "11", 1, "3");
            // Saving the edited order does not recalculate, because the stored line taxes still
            // add up to the header.
            app.Host.Click(form, "1");
            // The lines' tax adds up to the header's, so the update keeps the tax as it stands.
            Assert.Equal(26.63, Convert.ToDouble(Scalar("SELECT \"VatSum\" FROM \"ORDR\"")), 2);

            // "Calculate tax" on the saved order reloads it through find mode.
            app.Host.Click(form, "btnCalcTax");
            // 35.51 is the tax after the row edit; it appears on the form and in the database only
            // after btnCalcTax runs.
            Assert.Equal("35.51", app.Host.GetValue(form, "27"));
            Assert.Equal(35.51, Convert.ToDouble(Scalar("SELECT \"VatSum\" FROM \"ORDR\"")), 2);
            Assert.Equal(6L, Convert.ToInt64(Scalar("SELECT COUNT(*) FROM \"RDR4\"")));
        }

        [Fact]
        public void A7_cancelling_a_credit_memo_commits_a_return_beside_the_invoice_of_the_same_number()
        {
            var app = Start("vx_a7");
            // Marks the test's start so that only transactions made by this test are counted in
            // the shared service state.
            var start = DateTime.UtcNow;
            // Each type is added twice: the first click saves a draft with the tax, and the second
            // adds it from the reopened draft.
            foreach (var type in new[] { "133", "179" })
            {
                app.Host.QueueMessageBoxAnswer(1);
                app.Host.Click(NewDocument(app, type, "C20000"), "1");
                app.Host.Click(app.Forms.ActiveForm, "1");
            }
            // The menu action acts on the credit memo left active by the loop, and the following
            // click confirms it.
            app.Host.ClickMenu("1284");
            app.Host.Click(app.Forms.ActiveForm, "1");

            Assert.Equal("Y", Scalar("SELECT \"CANCELED\" FROM \"ORIN\" WHERE \"DocEntry\" = 1"));
            Assert.Equal("Document committed to Avalara", LastStatus(app));
            // Transactions are read under the service's own lock, as the service updates the same
            // collection.
            lock (Avalara.AvaTax.RestClient.ServiceState.Lock)
            {
                var committed = Avalara.AvaTax.RestClient.ServiceState.Transactions.Values.Where(t => t.Time >= start && t.Result.status == "Committed")
                    .Select(t => t.Result.type + " " + t.Result.code).ToList();
                // Sorting ordinally makes the check independent of the order in which the commits
                // were recorded.
                Assert.Equal(new[] { "ReturnInvoice 1", "ReturnInvoice C2", "SalesInvoice 1" }, committed.OrderBy(c => c, StringComparer.Ordinal));
            }
        }

        [Fact]
        public void A8_A10_the_menu_opens_the_service_layer_settings_for_a_permitted_user_and_loading_them_reloads_the_settings()
        {
            var app = Start("vx_a8");
            // A user who lacks permission gets only a status message; the settings form is never
            // opened, so looking it up throws.
            Globals.SBOCompany.UserName = "clerk";
            app.Host.ClickMenu("VALRABEX_ATX_SLSETT");
            Assert.Equal("You don't have authorization for changing Avatax settings", LastStatus(app));
            Assert.Throws<Exception>(() => app.Forms.Item("VALRABEX_ATX_SLSETT"));

            Globals.SBOCompany.UserName = "manager";
            app.Host.ClickMenu("VALRABEX_ATX_SLSETT");
            var settings = app.Forms.Item("VALRABEX_ATX_SLSETT");
            Assert.Equal("http://127.0.0.1:50000/b1s/v1/", app.Host.GetValue(settings, "txtURI"));

            // The URI is changed directly in the database, so only a reload can bring it into
            // AvataxSettings.
            CompanyDb.Psql("vx_a8", "-c", "UPDATE \"@VALRABEX_ATX_SLSETT\" SET \"U_URI\" = 'http://127.0.0.1:50001/b1s/v1/'");
            // Find mode with an empty URI field makes button "1" load the stored row, which also
            // refreshes the in-memory service-layer settings.
            settings.Mode = BoFormMode.fm_FIND_MODE;
            app.Host.SetValue(settings, "txtURI", "");
            app.Host.Click(settings, "1");
            Assert.Equal("http://127.0.0.1:50001/b1s/v1/", AvataxSettings.ServiceLayerSett.URI);
        }

        [Fact]
        public void Calculation_gates_stop_with_their_message()
        {
            var app = Start("vx_gates", "UPDATE \"@VALRABEX_ATX_SETT\" SET \"U_AllSeries\" = 'N'");
            app.Host.Click(NewDocument(app, "139", "C20000"), "1");
            // Other messages may follow the series message, so the check takes the newest one that
            // starts with "Document series".
            Assert.Contains("is not configured to calculate tax", app.StatusBar.Messages.Select(m => m.Text).Last(t => t.StartsWith("Document series")));
            Assert.Equal(0.0, Convert.ToDouble(Scalar("SELECT \"VatSum\" FROM \"ORDR\"")));

            CompanyDb.Psql("vx_gates", "-c", "UPDATE \"@VALRABEX_ATX_SETT\" SET \"U_AllSeries\" = 'Y'", "-c", "INSERT INTO \"@VALRABEX_ATX_SET3\" (\"Code\", \"LineId\", \"U_CtryC\", \"U_StatC\") VALUES ('1', 1, 'US', 'CA')");
            // The database was changed directly, so the cached settings are reloaded before the
            // next document.
            AvataxSettings.Load();
            app.Host.Click(NewDocument(app, "139", "C20000"), "1");
            // All messages are joined because the country/state message need not be the last one.
            Assert.Contains("Country/State disabled for tax calculation", string.Join("|", app.StatusBar.Messages.Select(m => m.Text)));
        }

        [Fact]
        public void Address_validation_on_calculation_stops_on_an_unresolved_ship_to_when_mandatory_or_refused()
        {
            // With U_addvaltc set to 'M', an unresolved ship-to address stops the calculation
            // outright, and no tax is stored.
            var app = Start("vx_addr", "UPDATE \"@VALRABEX_ATX_SETT\" SET \"U_addvaltc\" = 'M'");
            app.Host.Click(NewDocument(app, "139", "C40000"), "1");
            Assert.Contains("Error validating ship-to address", LastStatus(app));
            Assert.Equal(0.0, Convert.ToDouble(Scalar("SELECT \"VatSum\" FROM \"ORDR\"")));

            CompanyDb.Psql("vx_addr", "-c", "UPDATE \"@VALRABEX_ATX_SETT\" SET \"U_addvaltc\" = 'W'");
            AvataxSettings.Load();
            // With 'W' the add-on asks instead; button 2 refuses to continue, so the calculation
            // stops with the same error.
            app.Host.QueueMessageBoxAnswer(2);
            app.Host.Click(NewDocument(app, "139", "C40000"), "1");
            Assert.Contains("Continue calculating?", app.Host.MessageBoxTexts.Last());
            Assert.Contains("Error validating ship-to address", LastStatus(app));
        }

        [Fact]
        public void Empty_avatax_credentials_stop_the_calculation()
        {
            // A blank password is caught before any call to the tax service, and the status bar
            // names the missing field.
            var app = Start("vx_cred", "UPDATE \"@VALRABEX_ATX_SETT\" SET \"U_Password\" = ''");
            app.Host.Click(NewDocument(app, "139", "C20000"), "1");
            Assert.Equal("Avatax Account Password is empty. Complete it from Avatax connection settings", LastStatus(app));
        }
    }
}
