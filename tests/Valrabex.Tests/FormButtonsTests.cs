/*
 * Drives the add-on's buttons on sales forms through the host's scripted UI. Each test creates its
 * own company database with setting changes, starts the add-on on it and fills an invoice with two
 * item rows, 2 at 100 and 4 at 25, for a 300 subtotal. It then clicks a button and reads form
 * fields, grid cells, data sources and the status bar. The calculating tests expect 26.63 tax on
 * that invoice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SAPbouiCOM;
using Valrabex.AvataxLogic;
using Xunit;

namespace Valrabex.Tests
{
    /// <summary>The add-on's buttons on the sales forms: calculate (Item and Freight modes), preview and AIS.</summary>
    public class FormButtonsTests
    {
        private static Application Start(string db, params string[] sql)
        {
            // Drops and recreates a database of this name and runs the extra SQL after the company
            // data. It then starts the add-on with the resulting connection string, so each test
            // needs its own database name.
            return Valrabex.AvataxAddon.Program.Start(CompanyDb.Create(db, sql));
        }

        private static Form NewInvoice(Application app, string cardCode, string taxCode = "AVATAX")
        {
            var form = app.Host.OpenForm("133");
            app.Host.ChooseFromList(form, "4", "2", cardCode);
            // Row columns: 1 is the item code, 11 the quantity, 14 the price and 160 the tax code.
            // An empty tax code leaves both rows without one, which the checks test relies on.
            app.Host.FillRow(form, "38", 1, new Dictionary<string, string> { ["1"] = "I001", ["11"] = "2", ["14"] = "100", ["160"] = taxCode });
            app.Host.FillRow(form, "38", 2, new Dictionary<string, string> { ["1"] = "I002", ["11"] = "4", ["14"] = "25", ["160"] = taxCode });
            return form;
        }

        private static string LastStatus(Application app)
        {
            return app.StatusBar.Messages.Last().Text;
        }

        [Fact]
        public void Item_mode_calculation_writes_the_tax_line_and_the_tax_fields()
        {
            var app = Start("vx_btn_item", "UPDATE \"@VALRABEX_ATX_SETT\" SET \"U_taxMode\" = 'LineItem', \"U_lineitem\" = 'TAX'",
                "INSERT INTO \"OITM\" (\"ItemCode\", \"ItemName\") VALUES ('TAX', 'Sales tax')");
            var form = NewInvoice(app, "C20000");
            app.Host.Click(form, "btnCalcTax");

            // Tax on the 300 subtotal is 26.63. Item mode shows it both in txtAvatax and in the
            // stored total, and stamps today's date and the Y flag.
            Assert.Equal("26.63", app.Host.GetValue(form, "txtAvatax"));
            Assert.Equal("26.63", app.Host.GetValue(form, "atxTotal"));
            Assert.Equal(DateTime.Now.ToString("yyyyMMdd"), app.Host.GetValue(form, "atxCalDat"));
            Assert.Equal("Y", app.Host.GetValue(form, "atxCalc"));
            // The tax is added as a third row, after the two item rows, with item TAX and the tax
            // amount in the price column.
            Assert.Equal("TAX", app.Host.GetCell(form, "38", "1", 3));
            Assert.Equal(26.63, double.Parse(app.Host.GetCell(form, "38", "14", 3), System.Globalization.CultureInfo.InvariantCulture), 2);
        }

        [Fact]
        public void Freight_mode_calculation_writes_the_tax_freight_through_the_freight_window()
        {
            var app = Start("vx_btn_freight", "UPDATE \"@VALRABEX_ATX_SETT\" SET \"U_taxMode\" = 'Freight', \"U_freight\" = '2'",
                "INSERT INTO \"OEXD\" (\"ExpnsCode\", \"ExpnsName\") VALUES (2, 'Sales Tax')");
            var form = NewInvoice(app, "C20000");
            app.Host.Click(form, "btnCalcTax");

            Assert.StartsWith("Avalara calculation succeed. Total tax: 26.63", LastStatus(app));
            Assert.Equal("26.63", app.Host.GetValue(form, "atxTotal"));
            var expenses = form.DataSources.DBDataSources.Item("INV3");
            // Single requires exactly one expense row with code 2. Trim guards against padding
            // around the value the data source returns.
            var taxFreight = Enumerable.Range(0, expenses.Size).Single(i => expenses.GetValue("ExpnsCode", i).Trim() == "2");
            Assert.Equal(26.63, double.Parse(expenses.GetValue("LineTotal", taxFreight), System.Globalization.CultureInfo.InvariantCulture), 2);
            // The freight window used to write the charge must be closed again, so looking it up
            // by its UniqueID has to throw.
            Assert.Throws<Exception>(() => app.Forms.Item(Globals.FreightForm.UniqueID));
        }

        [Fact]
        public void The_checks_before_calculation_stop_it_with_their_message()
        {
            var app = Start("vx_btn_checks", "UPDATE \"@VALRABEX_ATX_SETT\" SET \"U_taxMode\" = 'LineItem', \"U_lineitem\" = 'TAX'");
            // With no tax code on either row, calculation must stop before anything is written, so
            // the calc flag stays empty.
            var form = NewInvoice(app, "C20000", "");
            app.Host.Click(form, "btnCalcTax");
            Assert.Contains("tax code", LastStatus(app), StringComparison.OrdinalIgnoreCase);
            Assert.Equal("", app.Host.GetValue(form, "atxCalc"));

            // Builds a closed order through the DI API. Add returns 0 on success, and
            // GetNewObjectKey gives the DocEntry to load before Close.
            var order = (SAPbobsCOM.Documents)Globals.SBOCompany.GetBusinessObject(SAPbobsCOM.BoObjectTypes.oOrders);
            order.CardCode = "C20000";
            order.Lines.ItemCode = "I001";
            order.Lines.Quantity = 1;
            order.Lines.Price = 100;
            order.Lines.TaxCode = "AVATAX";
            Assert.Equal(0, order.Add());
            Assert.True(order.GetByKey(int.Parse(Globals.SBOCompany.GetNewObjectKey())));
            Assert.Equal(0, order.Close());
            var closed = app.Host.OpenForm("139", order.DocEntry);
            app.Host.Click(closed, "btnCalcTax");
            Assert.Equal("Document status is Closed. Avatax will not calculate", LastStatus(app));
        }

        [Fact]
        public void Preview_opens_the_tax_preview_without_changing_the_document()
        {
            var app = Start("vx_btn_preview");
            var form = NewInvoice(app, "C20000");
            app.Host.Click(form, "btnPrevTax");

            // The preview is a separate form. The first row of its table holds the document type,
            // the tax, the total (300 + 26.63 = 326.63) and the request JSON with one line per
            // item row.
            var dt = app.Forms.Item("VALRABEX_ATX_TAXPRE").DataSources.DataTables.Item("dt");
            Assert.Equal("133", dt.GetValue("docType", 0));
            Assert.Equal("26.63", dt.GetValue("tax", 0));
            Assert.Equal("326.63", dt.GetValue("total", 0));
            Assert.Equal(2, Newtonsoft.Json.Linq.JObject.Parse((string)dt.GetValue("request", 0))["lines"].Count());
            Assert.Equal("", app.Host.GetValue(form, "atxCalc"));
            Assert.Equal(BoFormMode.fm_ADD_MODE, form.Mode);

            // A second preview while the first is open shows the changed document.
            app.Host.SetCell(form, "38", "11", 1, "3");
            app.Host.Click(form, "btnPrevTax");
            // A quantity of 3 on row 1 gives 3 × 100 + 4 × 25 = 400, taxed at 35.51. The preview
            // form that is already open is refreshed instead of still showing 26.63.
            Assert.Equal("35.51", app.Forms.Item("VALRABEX_ATX_TAXPRE").DataSources.DataTables.Item("dt").GetValue("tax", 0));
        }

        [Fact]
        public void AIS_validates_the_address_of_the_side_form_and_reports_one_that_does_not_resolve()
        {
            // With U_useAISadd on, the AIS button validates the address typed into the document's
            // user-fields side form.
            var app = Start("vx_btn_ais", "UPDATE \"@VALRABEX_ATX_SETT\" SET \"U_useAISadd\" = 'Y'");
            var form = NewInvoice(app, "C20000");
            var side = app.Host.OpenUserFieldsForm(form);
            app.Host.SetValue(side, "U_AISStreet", "350 fifth ave");
            app.Host.SetValue(side, "U_AISCity", "new york");
            app.Host.SetValue(side, "U_AISState", "ny");
            app.Host.SetValue(side, "U_AISZip", "10001");
            app.Host.SetValue(side, "U_AISCntry", "US");
            app.Host.Click(form, "AisValAdd");
            Assert.Equal("Address validation completed", LastStatus(app));
            Assert.Equal("New York", app.Host.GetValue(side, "U_AISCity"));
            Assert.Equal("NY", app.Host.GetValue(side, "U_AISState"));

            // A postal code of 99999 does not resolve, so the status bar shows an error-type
            // message instead of the success text.
            app.Host.SetValue(side, "U_AISZip", "99999");
            app.Host.Click(form, "AisValAdd");
            Assert.NotEqual("Address validation completed", LastStatus(app));
            Assert.Equal(BoStatusBarMessageType.smt_Error, app.StatusBar.Messages.Last().Type);
        }
    }
}
