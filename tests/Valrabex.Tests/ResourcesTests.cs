/*
 * Checks the add-on's embedded query resources and form XML against a company database. The first
 * test collects every query name that the source asks for through dbRes.GetString, adds every
 * property of the HANA and SQL resource designers, and requires both resource sets to hold each
 * name. It then checks that the listed ServiceLayer entries carry their own name in SqlCode.
 * Finally it formats and runs each HANA query on the company that Start returns, collecting
 * failures so that all of them are reported at once. The second test opens form type 139 and loads
 * three XML forms, checking the uids, data sources and item types read from them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Resources;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Valrabex.AvataxLogic;
using Xunit;

namespace Valrabex.Tests
{
    public class ResourcesTests
    {
        /// <summary>
        /// Both sets are looked up by base name in the assembly that defines Globals. GetString
        /// returns null for a name the set lacks, and the null checks below rely on that.
        /// </summary>
        private static readonly ResourceManager Hana = new ResourceManager("Valrabex.AvataxLogic.res.db.HANA", typeof(Globals).Assembly);
        private static readonly ResourceManager Sql = new ResourceManager("Valrabex.AvataxLogic.res.db.SQL", typeof(Globals).Assembly);

        /// <summary>
        /// Starts the add-on program on a company created under the given name and returns the
        /// company object that start left in Globals.SBOCompany.
        /// </summary>
        private static SAPbobsCOM.Company Start(string db)
        {
            Valrabex.AvataxAddon.Program.Start(CompanyDb.Create(db));
            return Globals.SBOCompany;
        }

        [Fact]
        public void Every_query_the_code_asks_for_exists_and_runs_on_the_company_database()
        {
            // Paths are built from CompanyDb.Root, so the test reads the source tree at run time
            // rather than the compiled assembly.
            string src = Path.Combine(CompanyDb.Root, "001_ValrabexAvataxLogic", "src");
            // The pattern only matches a string literal argument. For example,
            // dbRes.GetString("BillToGet") yields BillToGet. The test console folder is read at
            // top level only, since no SearchOption is given there.
            var asked = new HashSet<string>(Directory.GetFiles(src, "*.cs", SearchOption.AllDirectories).Concat(Directory.GetFiles(Path.Combine(CompanyDb.Root, "003_TestConsole", "src")))
                .SelectMany(f => Regex.Matches(File.ReadAllText(f), "dbRes\\.GetString\\(\"([^\"]+)\"\\)").Cast<Match>().Select(m => m.Groups[1].Value)));
            // Every internal static string property of a designer is a resource name, so names
            // never requested by literal are still checked and run.
            foreach (string designer in new[] { "HANA", "SQL" })
                asked.UnionWith(Regex.Matches(File.ReadAllText(Path.Combine(src, "res", "db", designer + ".Designer.cs")), "internal static string (\\w+)").Cast<Match>().Select(m => m.Groups[1].Value));
            // Each name must exist in both dialects; this runs before any database is started.
            Assert.DoesNotContain(asked, n => Hana.GetString(n) == null || Sql.GetString(n) == null);

            var sl = new ResourceManager("Valrabex.AvataxLogic.res.db.ServiceLayer", typeof(Globals).Assembly);
            // Each listed ServiceLayer entry must parse as JSON whose SqlCode equals its own name.
            // For example, ValrabexIsoCurrenciesGet must hold
            // "SqlCode":"ValrabexIsoCurrenciesGet".
            foreach (string n in new[] { "ValrabexCompanyAddressGet", "ValrabexBranchAddressGet", "ValrabexIsoCurrenciesGet", "ValrabexAtxLogGetNextCode", "DownPaymentsGetFromOrder", "DownPaymentGetFromDelivery" })
                Assert.Equal(n, (string)JObject.Parse(sl.GetString(n))["SqlCode"]);

            // Arguments of the kinds the callers pass: quoted values, numbers, table and column names.
            var args = new Dictionary<string, object[]>
            {
                ["AdditionalExpensesGetIn"] = new object[] { "'', '', '', '', '', '', '2', '1'" }, ["BillToGet"] = new object[] { "C20000", "BILL" },
                ["BPAddressGetField"] = new object[] { "Street", "C20000", "SHIP", "S" }, ["BpGetAddresses"] = new object[] { "C20000" },
                ["BpGetAddressStates"] = new object[] { "C20000" }, ["BpGetShipToStates"] = new object[] { "C20000" }, ["BPGetDefaultShipToAddress"] = new object[] { "C20000" },
                ["BranchAddressGet"] = new object[] { "O''Neil Branch" }, ["BranchAddressGetById"] = new object[] { 1 }, ["BusinessPartnerGet"] = new object[] { "C20000" },
                ["CRD1BillToGet"] = new object[] { "BILL", "C20000" }, ["CRD1ShipToGet"] = new object[] { "SHIP", "C20000" }, ["DocNumGet"] = new object[] { "ORDR", 1 }, ["DocEntryGetCalculated"] = new object[] { "OINV", 1 },
                ["DocumentGetDate"] = new object[] { "ORDR", "1" }, ["DocumentPaymentDateGet"] = new object[] { 1, 13 }, ["DownPaymentGetOpenAmount"] = new object[] { 2 },
                ["DownPaymentsGetFromOrder"] = new object[] { "1,2" }, ["DownPaymentsGetFromDelivery"] = new object[] { "1" }, ["DownPaymentGetFromOrder"] = new object[] { "1" },
                ["DownPaymentGetFromDelivery"] = new object[] { "1" }, ["FatherCardGet"] = new object[] { "C20000", "D" }, ["FreightLineGetBaseRef"] = new object[] { "INV3", 1, 0 },
                ["IsoCurrencyCodeGet"] = new object[] { "USD" }, ["ItemGetField"] = new object[] { "ItemName", "I001" }, ["ItemGetTaxInfo"] = new object[] { "I001" },
                ["ItemGetTaxInfoWithPrice"] = new object[] { "1", "I001" }, ["OCRDGetField"] = new object[] { "U_VALRABEX_ATCOMCOD", "C20000" }, ["PaymentTermsGet"] = new object[] { 1 },
                ["SapBpGet"] = new object[] { "C20000" }, ["ShipToFromBPBaseDocument"] = new object[] { "ORDR", 1, "SHIP" }, ["ShipToFromDocument"] = new object[] { "INV12", 1 },
                ["ShipToFromDocumentUDF"] = new object[] { "U_AISStreet", "U_AISCity", "U_AISState", "U_AISCntry", "U_AISZip", "OINV", 1 }, ["ShipToGet"] = new object[] { "C20000", "SHIP" },
                ["ShipViaExecuteSPReturnHandling"] = new object[] { 5, "17", 140307125 }, ["ShipViaLbsiExpenseChargeGet"] = new object[] { 140307125 },
                ["ShipViaLbsiExpenseChargeDelete"] = new object[] { 140307125 }, ["SingleFieldGet"] = new object[] { "U_AISStreet", "OINV", "DocEntry", 1 },
                ["UserGroupPermission"] = new object[] { 2, "AvataxSettings" }, ["UserIsSuperuser"] = new object[] { 1 }, ["UserPermission"] = new object[] { 2, "AvataxSettings" },
                ["WhseAddressGet"] = new object[] { "01" },
            };
            // Only the HANA text is executed; the SQL texts are only checked for existence above.
            var company = Start("vx_queries");
            var failed = new List<string>();
            foreach (string name in asked)
            {
                var rs = (SAPbobsCOM.Recordset)company.GetBusinessObject(SAPbobsCOM.BoObjectTypes.BoRecordset);
                try
                {
                    string text = Hana.GetString(name);
                    // string.Format fills {0}, {1} and so on from args. For example, BillToGet
                    // receives C20000 as {0} and BILL as {1}. A name with no entry gets an empty
                    // array, so any placeholder in its text throws and is recorded.
                    // FreightsForBranches is run exactly as stored, without Format.
                    rs.DoQuery(name == "FreightsForBranches" ? text : string.Format(text, args.TryGetValue(name, out var a) ? a : new object[0]));
                }
                catch (Exception ex)
                {
                    // Failures are collected, each prefixed with its query name, so that one run
                    // lists every broken query.
                    failed.Add(name + ": " + ex.Message);
                }
            }
            Assert.Empty(failed);
        }

        [Fact]
        public void Form_xml_loads_into_the_client_with_the_uids_the_code_reads()
        {
            var app = Valrabex.AvataxAddon.Program.Start(CompanyDb.Create("vx_forms"));
            var order = app.Host.OpenForm("139");
            // Each uid must resolve to an item with a non-null Specific on the form as opened
            // after start.
            foreach (string uid in new[] { "btnCalcTax", "btnPrevTax", "txtAvatax", "lblAvatax", "txtFreight", "lblFreight", "lblTaxPl", "atxComCod", "atxTotal", "atxCalDat" })
                Assert.NotNull(order.Items.Item(uid).Specific);
            // For these two items the type matters as well: Specific must be a ComboBox.
            Assert.IsType<SAPbouiCOM.ComboBox>(order.Items.Item("atxCalc").Specific);
            Assert.IsType<SAPbouiCOM.ComboBox>(order.Items.Item("cmbTaxPl").Specific);
            // The taxPl user data source must start with the value D.
            Assert.Equal("D", order.DataSources.UserDataSources.Item("taxPl").Value);

            // The form is loaded by resource name but found by its form uid, which differs;
            // VALRABEX_TaxPreview opens VALRABEX_ATX_TAXPRE.
            Globals.LoadXmlObject("VALRABEX_TaxPreview");
            var preview = app.Forms.Item("VALRABEX_ATX_TAXPRE").DataSources.DataTables.Item("dt");
            // SetValue addresses row 0, so one row is added first. The call succeeds only if the
            // data table defines a request column.
            preview.Rows.Add(1);
            preview.SetValue("request", 0, "{}");
            Globals.LoadXmlObject("VALRABEX_AvaTaxValidateAddress");
            var vadd = app.Forms.Item("VALRABEX_ATX_VADD");
            vadd.DataSources.DataTables.Item("dt").Rows.Add(1);
            vadd.DataSources.DataTables.Item("dt").SetValue("line1", 0, "350 5th Ave");
            Assert.NotNull(vadd.Items.Item("btnDo"));
            Globals.LoadXmlObject("VALRABEX_AvaTaxServiceLayerSettings");
            var settings = app.Forms.Item("VALRABEX_ATX_SLSETT");
            Assert.Equal("VALRABEX_ATX_SLSETT", settings.TypeEx);
            Assert.NotNull(settings.Items.Item("btnTest"));
            // Size 0 means the DB data source bound to @VALRABEX_ATX_SLSETT holds no records right
            // after loading.
            Assert.Equal(0, settings.DataSources.DBDataSources.Item("@VALRABEX_ATX_SLSETT").Size);
        }
    }
}
