/*
 * Integration tests for library entry points of the DI API path, run straight against the company
 * database and an in-process AvaTax replacement whose transactions are held in ServiceState. Each
 * test creates its own database, with optional setting updates, and starts the add-on. It then
 * adds documents through the DI API and calls TaxBiz, the document generation wizard or the draft
 * helpers. Results are checked by SQL and by reading the held AvaTax transaction. Settings changed
 * in the database during a test take effect only after AvatxSettings.Load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalara.AvaTax.RestClient;
using SAPbobsCOM;
using Valrabex.AvataxLogic;
using Valrabex.Common;
using Valrabex.AvataxLogic.Models;
using Xunit;

namespace Valrabex.Tests
{
    /// <summary>The library calls of the DI path that nothing in the tree calls, and the rules they rest on.</summary>
    public class TaxBizLibraryTests
    {
        private static SAPbouiCOM.Application Start(string db, params string[] sql)
        {
            // The database is dropped and rebuilt each time, so a test starts with no documents.
            return Valrabex.AvataxAddon.Program.Start(CompanyDb.Create(db, sql));
        }

        private static object Scalar(string sql)
        {
            var rs = (Recordset)Globals.SBOCompany.GetBusinessObject(BoObjectTypes.BoRecordset);
            rs.DoQuery(sql);
            return rs.RecordCount == 0 ? null : rs.Fields.Item(0).Value;
        }

        private static double Number(string sql)
        {
            return Convert.ToDouble(Scalar(sql));
        }

        /// <summary>
        /// Adds a document of C20000 (I001 2 x 100, I002 4 x 25, tax code AVATAX unless given), without an
        /// address: the ERP fills it from the partner's defaults; returns the DocEntry.
        /// </summary>
        private static int AddDocument(BoObjectTypes type, Action<Documents> more = null, string taxCode = "AVATAX", double qty1 = 2)
        {
            var doc = (Documents)Globals.SBOCompany.GetBusinessObject(type);
            doc.CardCode = "C20000";
            doc.Lines.ItemCode = "I001";
            doc.Lines.Quantity = qty1;
            doc.Lines.Price = 100;
            doc.Lines.TaxCode = taxCode;
            doc.Lines.WarehouseCode = "01";
            doc.Lines.Add();
            doc.Lines.ItemCode = "I002";
            doc.Lines.Quantity = 4;
            doc.Lines.Price = 25;
            doc.Lines.TaxCode = taxCode;
            doc.Lines.WarehouseCode = "01";
            more?.Invoke(doc);
            // The DI error text becomes the assertion message if Add returns nonzero.
            Assert.True(doc.Add() == 0, Globals.SBOCompany.GetLastErrorDescription());
            return int.Parse(Globals.SBOCompany.GetNewObjectKey());
        }

        /// <summary>A freight of the given amount, not taxed by AvaTax.</summary>
        private static void Freight(Documents doc, double amount)
        {
            // Tax code EX keeps the freight out of the AvaTax lines, so line totals alone make up
            // the taxed amount.
            doc.Expenses.ExpenseCode = 1;
            doc.Expenses.LineTotal = amount;
            doc.Expenses.TaxCode = "EX";
        }

        private static AvaTaxClient Client()
        {
            // AvataxClientGet wraps the client in a FunctionResult; the cast fails if it did not
            // return a client.
            return (AvaTaxClient)AvataxCommon.AvataxClientGet().returnObject;
        }

        /// <summary>What the AvaTax replacement holds under a transaction code and type.</summary>
        private static TransactionModel Held(string code, DocumentType type = DocumentType.SalesInvoice)
        {
            // Transactions is read under the replacement's lock; Single throws unless exactly one
            // transaction matches the code, type and configured company code.
            lock (ServiceState.Lock)
                return ServiceState.Transactions.Values.Select(t => t.Result).Single(r => r.code == code && r.type == type && r.companyCode == AvataxSettings.CompanyCode);
        }

        private static FunctionResult Calculate(int docEntry, BoObjectTypes type, bool commit, bool setTax, string code = "")
        {
            // setTax is passed in both the fifth and seventh positions, and code is empty unless
            // given.
            return TaxBiz.CalculateAndSaveTax(docEntry, type, commit, false, setTax, false, setTax, false, code, true, true);
        }

        [Fact]
        public void L6_reconciling_an_invoice_commits_it_writes_only_the_udfs_and_logs_reconcile()
        {
            Cache.cachedWarehouses = null;  // as in a new process: the start readies the cache
            // The journal-entry setting is turned on; the second reconcile below checks that it
            // still makes only one entry.
            Start("vx_lib_rec", "UPDATE \"@VALRABEX_ATX_SETT\" SET \"U_addJrnl\" = 'Y'");
            int entry = AddDocument(BoObjectTypes.oInvoices);
            string docNum = Convert.ToString(Scalar("SELECT \"DocNum\" FROM \"OINV\" WHERE \"DocEntry\" = " + entry));
            DateTime start = DateTime.UtcNow;

            var fr = TaxBiz.ReconcileDocument(entry, BoObjectTypes.oInvoices, "", false, true, "C", false);
            Assert.True(fr.succeed, fr.error);
            Assert.Equal("Document processed", fr.returnObject);

            // Audit reads the transaction back through a real client; serverTimestamp must be
            // after the test started, so it is a new transaction.
            var audit = TaxBiz.AuditDocument(AvataxSettings.CompanyCode, docNum, DocumentType.SalesInvoice, Client());
            Assert.True(audit.succeed, audit.error);
            var original = ((AuditTransactionModel)audit.returnObject).original;
            Assert.True(((AuditTransactionModel)audit.returnObject).serverTimestamp >= start);
            Assert.Equal("Reconcile document", original.description);
            Assert.Equal("Committed", Held(docNum).status);

            Assert.Equal(26.63, Number("SELECT \"U_VALRABEX_TAXSATAX\" FROM \"OINV\""), 2);
            Assert.Equal("Y", Scalar("SELECT \"U_VALRABEX_ATCAL\" FROM \"OINV\""));
            // Reconcile writes the tax user fields without tax lines, so INV4 stays empty.
            Assert.Equal(0L, Convert.ToInt64(Scalar("SELECT COUNT(*) FROM \"INV4\"")));
            Assert.Equal("Reconcile", Scalar("SELECT \"U_CalcMethod\" FROM \"@VALRABEX_ATX_LOG\" WHERE \"U_DocCode\" = '" + docNum + "'"));

            // Reconciling again must succeed without adding a second journal entry.
            Assert.True(TaxBiz.ReconcileDocument(entry, BoObjectTypes.oInvoices, "", false, true, "C", false).succeed);
            Assert.Equal(1L, Convert.ToInt64(Scalar("SELECT COUNT(*) FROM \"OJDT\"")));
        }

        [Fact]
        public void L7_L8_L9_adjust_then_commit_then_audit_the_transaction_of_a_calculated_invoice()
        {
            // Commit mode "U": the calculation records the invoice uncommitted.
            Start("vx_lib_adj", "UPDATE \"@VALRABEX_ATX_SETT\" SET \"U_postas\" = 'U'");
            int entry = AddDocument(BoObjectTypes.oInvoices);
            const string code = "vx_lib_adj";
            // Commit is requested, but mode U keeps the transaction at status Saved, version 1.
            var calc = Calculate(entry, BoObjectTypes.oInvoices, true, false, code);
            Assert.True(calc.succeed, calc.error);
            Assert.Equal(1, Held(code).version);
            Assert.Equal("Saved", Held(code).status);

            var doc = (Documents)Globals.SBOCompany.GetBusinessObject(BoObjectTypes.oInvoices);
            Assert.True(doc.GetByKey(entry));
            doc.Lines.SetCurrentLine(0);
            doc.Lines.Quantity = 3;
            Assert.Equal(0, doc.Update());

            // Adjust replaces the held transaction: the version becomes 2, the tax 35.51, and it
            // stays Saved.
            var adjust = TaxBiz.AdjustTransaction(entry, BoObjectTypes.oInvoices, code, true, "U", false, false);
            Assert.True(adjust.succeed, adjust.error);
            Assert.Equal(2, Held(code).version);
            Assert.Equal(35.51m, Held(code).totalTax);
            Assert.Equal("Saved", Held(code).status);
            Assert.Equal("Reconcile Adjust", Scalar("SELECT \"U_CalcMethod\" FROM \"@VALRABEX_ATX_LOG\" ORDER BY CAST(\"Code\" AS integer) DESC LIMIT 1"));

            var commit = TaxBiz.CommitTransaction(entry, BoObjectTypes.oInvoices, code, false);
            Assert.True(commit.succeed, commit.error);
            Assert.Equal("Committed", Held(code).status);
            // Committing changes the status but not the version.
            Assert.Equal(2, Held(code).version);

            var audit = TaxBiz.AuditDocument(AvataxSettings.CompanyCode, code, DocumentType.SalesInvoice);
            Assert.True(audit.succeed, audit.error);
            var audited = (AuditTransactionModel)audit.returnObject;
            Assert.Equal(Held(code).id, audited.transactionId);
            // The audited lines show the adjusted quantity of 3.
            Assert.Equal(3m, audited.original.lines.First(l => l.itemCode == "I001").quantity);

            // An unknown DocEntry fails before AvaTax is reached, with the type and entry in the
            // message.
            var missingDoc = TaxBiz.CommitTransaction(9999, BoObjectTypes.oInvoices, code, false);
            Assert.Equal("Document oInvoices entry 9999 not found", missingDoc.error);
            var missingCode = TaxBiz.CommitTransaction(entry, BoObjectTypes.oInvoices, "vx_lib_never_sent", false);
            Assert.False(missingCode.succeed);
            Assert.Contains("was not found", missingCode.error);
        }

        private static DocGenProcessModel Orders(SAPbouiCOM.Application app, params int[] entries)
        {
            // Order entry form 133 is opened only so that its item 230 can serve as the status
            // label.
            var process = new DocGenProcessModel
            {
                ConsolidateDefault = true,
                LabelStatus = (SAPbouiCOM.StaticText)app.Host.OpenForm("133").Items.Item("230").Specific
            };
            foreach (int e in entries)
                process.BaseDocs.Add(new DocGenBaseDocModel { BaseDocEntry = e, DocType = BoObjectTypes.oOrders });
            return process;
        }

        private static DocGenTargetModel Invoice()
        {
            return new DocGenTargetModel
            {
                TargetDoc = BoObjectTypes.oInvoices,
                DocumentDate = DateTime.Today,
                PostingDateMode = Enums.DocDateModeType.Today,
                DocumentDateMode = Enums.DocDateModeType.Today,
                DocDueDateMode = Enums.DocDueDateModeType.TodayPlusTerms
            };
        }

        [Fact]
        public void L10_the_wizard_copies_two_orders_into_one_taxed_committed_invoice_and_closes_them()
        {
            var app = Start("vx_lib_dgw");
            int first = AddDocument(BoObjectTypes.oOrders, d => Freight(d, 10));
            // qty1 1 makes the second order 100 + 100 = 200 against the first order's 300.
            int second = AddDocument(BoObjectTypes.oOrders, d => Freight(d, 20), qty1: 1);
            var process = Orders(app, first, second);
            process.UpdateUDFsFromBaseDocs = true;
            DateTime start = DateTime.UtcNow;

            // The wizard result is a bool; per-document outcomes are kept on each BaseDocs entry.
            Assert.True(new DocGenWizard().Process(Invoice(), process));

            Assert.All(process.BaseDocs, d => Assert.True(d.ProcessSucceed, d.ProcessMessage));
            Assert.Equal("SAP Document created. Posted to Avalara", process.BaseDocs[0].ProcessPostMessage);
            Assert.Equal(1L, Convert.ToInt64(Scalar("SELECT COUNT(*) FROM \"OINV\"")));
            Assert.Equal(4L, Convert.ToInt64(Scalar("SELECT COUNT(*) FROM \"INV1\" WHERE \"BaseType\" = 17 AND \"BaseEntry\" IN (" + first + ", " + second + ")")));
            // Lines 200 + 100 + 100 + 100 at 8.875 %.
            Assert.Equal(44.39, Number("SELECT \"VatSum\" FROM \"OINV\""), 2);
            Assert.Equal(44.39, Number("SELECT SUM(\"ExtTaxSum\") FROM \"INV4\""), 2);
            Assert.Equal(2L, Convert.ToInt64(Scalar("SELECT COUNT(*) FROM \"ORDR\" WHERE \"DocStatus\" = 'C'")));
            // Each order keeps its own freight total.
            Assert.Equal(20, Number("SELECT \"U_VALRABEX_FGTCHR\" FROM \"ORDR\" WHERE \"DocEntry\" = " + second), 2);

            // The invoice's DocNum is the AvaTax transaction code, so it is used to find the held
            // transaction.
            string docNum = process.BaseDocs[0].TargetDocNo.ToString();
            Assert.Equal(Convert.ToString(Scalar("SELECT \"DocNum\" FROM \"OINV\"")), docNum);
            var audit = (AuditTransactionModel)TaxBiz.AuditDocument(AvataxSettings.CompanyCode, docNum, DocumentType.SalesInvoice).returnObject;
            Assert.True(audit.serverTimestamp >= start);
            Assert.Equal("Committed", Held(docNum).status);
            Assert.Equal(44.39m, Held(docNum).totalTax);
        }

        [Fact]
        public void L10_the_wizard_adds_the_ShipVia_freight_of_each_merged_order()
        {
            var app = Start("vx_lib_dgwsv", CompanyDb.ShipVia);
            Action<Documents> prepaid = d => d.UserFields.Fields.Item("U_LBSIFrtTrm").Value = "PPDA";
            var process = Orders(app, AddDocument(BoObjectTypes.oOrders, prepaid), AddDocument(BoObjectTypes.oOrders, prepaid));

            Assert.True(new DocGenWizard().Process(Invoice(), process));

            Assert.Equal(25.0, Number("SELECT SUM(\"LineTotal\") FROM \"INV3\""), 2);
        }

        [Fact]
        public void L10_the_wizard_refuses_a_line_of_quantity_zero_and_posts_nothing()
        {
            var app = Start("vx_lib_dgwz");
            int order = AddDocument(BoObjectTypes.oOrders, qty1: 0);
            var process = Orders(app, order);
            process.PreventLinesQtyZero = true;

            new DocGenWizard().Process(Invoice(), process);

            Assert.False(process.BaseDocs[0].ProcessSucceed);
            Assert.Equal("Found line with quantity zero. Before tax calculation. Not processing", process.BaseDocs[0].ProcessMessage);
            Assert.Equal(0L, Convert.ToInt64(Scalar("SELECT COUNT(*) FROM \"OINV\"")));
            // The order stays open because no invoice was created.
            Assert.Equal("O", Scalar("SELECT \"DocStatus\" FROM \"ORDR\""));
        }

        [Fact]
        public void L12_a_draft_of_an_invoice_is_posted_as_an_invoice_and_the_draft_removed()
        {
            Start("vx_lib_draft");
            // The draft's object code makes DraftPostAsDocument post it as an invoice.
            int draft = AddDocument(BoObjectTypes.oDrafts, d => d.DocObjectCode = BoObjectTypes.oInvoices);

            var fr = Valrabex.AvataxLogic.Biz.Drafts.DraftPostAsDocument(draft);

            Assert.True(fr.succeed, fr.error);
            // returnObject is the new invoice's DocEntry as a string.
            Assert.Equal(Convert.ToString(Scalar("SELECT \"DocEntry\" FROM \"OINV\"")), fr.returnObject);
            Assert.Equal(2L, Convert.ToInt64(Scalar("SELECT COUNT(*) FROM \"INV1\"")));
            Assert.Equal("C20000", Scalar("SELECT \"CardCode\" FROM \"OINV\""));
            Assert.Equal(0L, Convert.ToInt64(Scalar("SELECT COUNT(*) FROM \"ODRF\"")));
        }

        [Fact]
        public void Series_state_and_skip_gates_stop_the_calculation_of_a_stored_document_as_a_soft_stop()
        {
            const string db = "vx_lib_gates";
            // With U_AllSeries off, the order's series is not enabled and the series gate stops
            // the calculation.
            Start(db, "UPDATE \"@VALRABEX_ATX_SETT\" SET \"U_AllSeries\" = 'N'");
            int order = AddDocument(BoObjectTypes.oOrders, d => d.UserFields.Fields.Item("U_VALRABEX_TAXEXNUM").Value = "EX-1");

            var series = Calculate(order, BoObjectTypes.oOrders, false, true);
            Assert.StartsWith("Document series", series.error);
            // returnObject true marks a soft stop: the calculation stops, but the call does not
            // count as a failure.
            Assert.Equal(true, series.returnObject);

            // Series are allowed again, and a US/CA row is added to the Country/State list, after
            // which the calculation reports the Country/State gate.
            CompanyDb.Psql(db, "-c", "UPDATE \"@VALRABEX_ATX_SETT\" SET \"U_AllSeries\" = 'Y'",
                "-c", "INSERT INTO \"@VALRABEX_ATX_SET3\" (\"Code\", \"LineId\", \"U_CtryC\", \"U_StatC\") VALUES ('1', 1, 'US', 'CA')");
            AvataxSettings.Load();
            var state = Calculate(order, BoObjectTypes.oOrders, false, true);
            Assert.StartsWith("Document Country/State disabled for tax calculation", state.error);
            Assert.Equal(true, state.returnObject);

            CompanyDb.Psql(db, "-c", "DELETE FROM \"@VALRABEX_ATX_SET3\"",
                "-c", "UPDATE \"@VALRABEX_ATX_SETT\" SET \"U_skipCalc\" = 'Y', \"U_skipCalUdfCheck\" = 'U_VALRABEX_TAXEXNUM'");
            AvataxSettings.Load();
            var skip = Calculate(order, BoObjectTypes.oOrders, false, true);
            Assert.StartsWith("Skip tax calculation is enabled. Avatax will not calculate", skip.error);
            Assert.Equal(true, skip.returnObject);

            CompanyDb.Psql(db, "-c", "UPDATE \"@VALRABEX_ATX_SETT\" SET \"U_skipCalUdfCheck\" = 'U_NO_SUCH_FIELD'");
            AvataxSettings.Load();
            var missing = Calculate(order, BoObjectTypes.oOrders, false, true);
            // A skip field that does not exist makes returnObject false, so this case is not
            // treated as a soft stop.
            Assert.Equal("Skip tax calculation is enabled. But configured UDF is not found: U_NO_SUCH_FIELD", missing.error);
            Assert.Equal(false, missing.returnObject);
            // None of the four calls wrote tax to the order.
            Assert.Equal(0.0, Number("SELECT \"VatSum\" FROM \"ORDR\""));
        }

        [Fact]
        public void A_header_discount_against_a_line_of_the_other_sign_warns_once_naming_that_line()
        {
            var app = Start("vx_lib_signs");
            var request = new CreateTransactionModel
            {
                discount = 10,
                lines = new List<LineItemModel>
                {
                    new LineItemModel { number = "1", quantity = 1, amount = 50 },
                    new LineItemModel { number = "2", quantity = -1, amount = 50 },
                    new LineItemModel { number = "3", quantity = -2, amount = 50 }
                }
            };
            int before = app.StatusBar.Messages.Count;
            TaxBiz.AvataxTransactionCheckForMixedSigns(request);
            var warnings = app.StatusBar.Messages.Skip(before).Select(m => m.Text).ToList();
            Assert.Single(warnings);
            Assert.Contains("mixed sign values for document header discount [10], and lines. Line 2.", warnings[0]);

            request.lines.RemoveAll(l => l.quantity < 0);
            TaxBiz.AvataxTransactionCheckForMixedSigns(request);
            Assert.Equal(before + 1, app.StatusBar.Messages.Count);
        }

        [Fact]
        public void An_invoice_drawing_a_down_payment_is_balanced_to_zero_after_its_tax()
        {
            Start("vx_lib_dp", "UPDATE \"@VALRABEX_ATX_SETT\" SET \"U_balanDP\" = 'Y'");
            var dpDoc = (Documents)Globals.SBOCompany.GetBusinessObject(BoObjectTypes.oDownPayments);
            dpDoc.CardCode = "C20000";
            dpDoc.Lines.ItemCode = "I001";
            // A down payment of 5 x 100 = 500, large enough to cover the whole invoice.
            dpDoc.Lines.Quantity = 5;
            dpDoc.Lines.Price = 100;
            Assert.Equal(0, dpDoc.Add());
            int dp = int.Parse(Globals.SBOCompany.GetNewObjectKey());

            int invoice = AddDocument(BoObjectTypes.oInvoices, d =>
            {
                d.DownPaymentsToDraw.DocEntry = dp;
                d.DownPaymentsToDraw.AmountToDraw = 10;
                d.DownPaymentsToDraw.GrossAmountToDraw = 10;
            });

            // The draw was entered as 10; with balancing on, it is raised to the invoice gross of
            // 300 + 26.63 = 326.63, and the document total falls to 0.
            var calc = Calculate(invoice, BoObjectTypes.oInvoices, false, true);
            Assert.True(calc.succeed, calc.error);
            Assert.Equal(326.63, Number("SELECT \"Gross\" FROM \"INV9\""), 2);
            Assert.Equal(0.0, Number("SELECT \"DocTotal\" FROM \"OINV\""), 2);
        }

        [Fact]
        public void A_credit_memo_sends_negative_quantities_as_a_return_and_stores_its_tax_positive()
        {
            Start("vx_lib_ret");
            int memo = AddDocument(BoObjectTypes.oCreditNotes);

            var calc = Calculate(memo, BoObjectTypes.oCreditNotes, false, true);
            Assert.True(calc.succeed, calc.error);
            var tcm = (TaxCalculationModel)calc.returnObject;
            // Without commit, a credit memo goes out as ReturnOrder, with quantities negative and
            // amounts positive.
            Assert.Equal(DocumentType.ReturnOrder, tcm.Request.type);
            Assert.All(tcm.Request.lines, l => Assert.True(l.quantity < 0 && l.amount > 0));
            // AvaTax returns negative tax for the return, but the memo stores 26.63 positive and
            // totals 326.63.
            Assert.Equal(-26.63m, tcm.Response.totalTax);
            Assert.Equal(26.63, Number("SELECT \"U_VALRABEX_TAXSATAX\" FROM \"ORIN\""), 2);
            Assert.Equal(26.63, Number("SELECT SUM(\"ExtTaxSum\") FROM \"RIN4\""), 2);
            Assert.Equal(326.63, Number("SELECT \"DocTotal\" FROM \"ORIN\""), 2);

            // With commit and a code, the memo is sent as ReturnInvoice and held as Committed
            // under that type.
            var commit = Calculate(memo, BoObjectTypes.oCreditNotes, true, false, "vx_lib_ret");
            Assert.Equal(DocumentType.ReturnInvoice, ((TaxCalculationModel)commit.returnObject).Request.type);
            Assert.Equal("Committed", Held("vx_lib_ret", DocumentType.ReturnInvoice).status);
            Assert.Equal(-26.63m, Held("vx_lib_ret", DocumentType.ReturnInvoice).totalTax);
        }
    }
}
