using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Avalara.AvaTax.RestClient;
using Rentevio.AvataxEventService;
using SAPbobsCOM;
using Valrabex.AvataxLogic;
using Xunit;

namespace Valrabex.Tests
{
    public class ProcessMessagesTests
    {
        [Fact]
        public void Process_commits_the_uncommitted_calculated_invoices_reports_each_and_leaves_nothing_for_the_next_pass()
        {
            // Mono keeps the entries in files under this folder; it reads the variable when an EventLog is made.
            string folder = Path.Combine(Path.GetTempPath(), "vx_events_" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + folder);
            CompanyDb.Create("vx_events");
            var company = new Company { CompanyDB = "vx_events" };
            Globals.SBOApplication = null;
            Globals.Init(company);
            Assert.True(AvataxSettings.Load().succeed);

            // A calculated draft never added: logged like an invoice under its DocNum, which an
            // invoice the add-on never calculated also has.
            int draft = AddInvoice(company, "C20000", BoObjectTypes.oDrafts);
            Assert.True(TaxBiz.CalculateAndSaveTax(draft, BoObjectTypes.oDrafts, false, false, true, false, true, false, "", true, true).succeed);
            int other = AddInvoice(company, "C20000");

            // Tax calculated but not committed: the log holds a SalesOrder record of the invoice.
            int good = AddInvoice(company, "C20000");
            var calc = TaxBiz.CalculateAndSaveTax(good, BoObjectTypes.oInvoices, false, false, true, false, true, false, "", true, true);
            Assert.True(calc.succeed, calc.error);
            // A document whose commit fails (its address is in no jurisdiction), with a calculation
            // record as the code writes one in the default commit mode (SalesOrder, U_Commit '1').
            int bad = AddInvoice(company, "C40000");
            CompanyDb.Psql("vx_events", "-c", "UPDATE \"OINV\" SET \"U_VALRABEX_ATCAL\" = 'Y' WHERE \"DocEntry\" = " + bad, "-c", "INSERT INTO \"@VALRABEX_ATX_LOG\" (\"Code\", \"U_SAPDoc\", \"U_DocCode\", \"U_Commit\", \"U_DocType\") " +
                "SELECT '1000', '13', CAST(\"DocNum\" AS varchar), '1', 'SalesOrder' FROM \"OINV\" WHERE \"DocEntry\" = " + bad);
            string goodCode = DocNum(company, good);

            var log = new EventLog("Rentevio", "eventhost.example", "Avatax Event Service");
            DateTime start = DateTime.UtcNow;
            new ProcessMessages(log).Process();

            var entries = log.Entries.Cast<EventLogEntry>().ToList();
            Assert.True(entries.Count == 3, string.Join(" | ", entries.Select(e => e.EntryType + ": " + e.Message)));
            Assert.Equal(EventLogEntryType.Information, entries[0].EntryType);
            Assert.Contains("ARInvoice " + goodCode + " (DocEntry " + good + ") committed to Avalara", entries[0].Message);
            Assert.Equal(EventLogEntryType.Error, entries[1].EntryType);
            Assert.Contains("(DocEntry " + bad + "): commit to Avalara failed", entries[1].Message);
            Assert.Contains("not in any taxing jurisdiction", entries[1].Message);
            Assert.Contains("1 committed, 1 failed, 1 skipped", entries[2].Message);
            string otherCode = DocNum(company, other);
            lock (ServiceState.Lock)
                Assert.DoesNotContain(ServiceState.Transactions.Values, t => t.Time >= start && t.Result.code == otherCode);

            var client = (AvaTaxClient)AvataxCommon.AvataxClientGet().returnObject;
            var audit = client.AuditTransactionWithType(AvataxSettings.CompanyCode, goodCode, DocumentType.SalesInvoice);
            Assert.True(audit.original.commit);
            Assert.True(audit.serverTimestamp >= start);

            // The second pass finds only the failing document again.
            new ProcessMessages(log).Process();
            entries = log.Entries.Cast<EventLogEntry>().ToList();
            Assert.Equal(5, entries.Count);
            Assert.Contains("(DocEntry " + bad + "): commit to Avalara failed", entries[3].Message);
            Assert.Contains("0 committed, 1 failed, 1 skipped", entries[4].Message);
            Directory.Delete(folder, true);
        }

        /// <summary>An A/R invoice (or its draft) of one line of I001 with tax code AVATAX, shipped to the customer's address.</summary>
        private static int AddInvoice(Company company, string cardCode, BoObjectTypes type = BoObjectTypes.oInvoices)
        {
            var doc = (Documents)company.GetBusinessObject(type);
            doc.CardCode = cardCode;
            doc.Lines.ItemCode = "I001";
            doc.Lines.Quantity = 2;
            doc.Lines.Price = 100;
            doc.Lines.TaxCode = "AVATAX";
            doc.Lines.WarehouseCode = "01";
            Assert.Equal(0, doc.Add());
            return int.Parse(company.GetNewObjectKey());
        }

        private static string DocNum(Company company, int docEntry)
        {
            var doc = (Documents)company.GetBusinessObject(BoObjectTypes.oInvoices);
            Assert.True(doc.GetByKey(docEntry));
            return doc.DocNum.ToString();
        }
    }
}
