/*
 * Reads SAP Business One data needed to build tax requests and turns it into plain models,
 * addresses and formatted values. Almost every query method follows one pattern: obtain a
 * Recordset from Globals.SBOCompany, fill a named SQL template from Globals.dbRes with
 * String.Format, run it, copy trimmed field values into a model, and release the recordset in a
 * finally block. Results come back in FunctionResult objects, either through SetSucceed with a
 * payload or SetFailed with a message or exception, while some helpers return plain values with a
 * fallback such as -1, an empty string or the input itself. AvataxSettings values decide which tax
 * code, item field, freight list or address source is used, and FreightsCacheLoad fills the shared
 * Cache.cachedFreights list. Document helpers walk SAP Documents collections by moving their
 * current-line cursors, and the last group converts numbers and dates to and from SAP's string
 * formats.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Valrabex.Common;
using Valrabex.AvataxLogic.Models;
using SAPbobsCOM;
using Avalara.AvaTax.RestClient;

namespace Valrabex.AvataxLogic
{
    /// <summary>
    /// All members are static and keep no state of their own; the only shared state they touch is
    /// Globals.SBOCompany, the AvataxSettings values and Cache.cachedFreights.
    /// </summary>
    public class Data
    {
        /// <summary>
        /// Only ExternalTax mode takes ExternalTaxCode; every other mode value falls to the default
        /// branch and gets AvataxTaxCode.
        /// </summary>
        public static string AvalaraTaxCodeGet()
        {
            switch (AvataxSettings.AvataxMode)
            {
                case AvataxSettings.AvataxModeType.ExternalTax:
                    return AvataxSettings.ExternalTaxCode;
                default:
                    return AvataxSettings.AvataxTaxCode;
            }
        }


        /// <summary>
        /// Runs the CompanyInfoLawsSetGet template and returns the raw value of the first column of
        /// the first row as the success payload, with no type conversion. On any exception it logs
        /// the error, writes the SQL text to the info log so the failing statement can be seen, and
        /// packs the exception into the failed result.
        /// </summary>
        public static FunctionResult CompanyInfoLawsSet()
        {
            var result = new FunctionResult();

            Recordset rds = null;
            string sql = "";

            try
            {
                rds = Globals.SBOCompany.GetBusinessObject(BoObjectTypes.BoRecordset) as Recordset;

                // String.Format with no arguments still parses the template, so a template
                // containing single literal braces would throw here and end in the catch; doubled
                // braces collapse to one.
                sql = String.Format(Globals.dbRes.GetString("CompanyInfoLawsSetGet"));

                rds.DoQuery(sql);
                result.SetSucceed(rds.Fields.Item(0).Value);

                return result;
            }
            catch (Exception ex)
            {
                Globals.LogError("CompanyInfoLawsSet", ex, true);
                Error.Logger.Info(sql);
                result.SetFailed(ex);
                return result;
            }
            finally
            {
                // The recordset is released whether the query worked or not; each method here that
                // creates a recordset releases it in the same way.
                Globals.ReleaseObject(rds);
            }
        }
        /// <summary>
        /// Reads the parameter row of the ShipVia add-on. Zero rows is reported as a failure naming
        /// the table; otherwise only the first row is mapped and any further rows are ignored.
        /// </summary>
        public static FunctionResult ShipViaLbsiParamsGet()
        {
            var result = new FunctionResult();

            Recordset rds = null;
            var paramsModel = new ShipViaLbsiParamsModel();
            string sql = "";

            try
            {
                rds = Globals.SBOCompany.GetBusinessObject(BoObjectTypes.BoRecordset) as Recordset;

                sql = String.Format(Globals.dbRes.GetString("ShipViaLbsiParamsGet"));

                rds.DoQuery(sql);
                if (rds.RecordCount < 1) result.SetFailed("ShipVia LBSi parameters record not found: table '@LBSIS_PARAMS'");
                else
                {
                    // A flag is true only for the text Y after trimming and upper-casing, so y and
                    // " Y " count as true while blank, N or any other text is false.
                    paramsModel.AddFreight = rds.Fields.Item("U_Add_Freight").Value.ToString().Trim().ToUpper() == "Y";
                    paramsModel.AddHandlingCharges = rds.Fields.Item("U_Add_HandChg").Value.ToString().Trim().ToUpper() == "Y";
                    // GetFreightOn is kept as raw trimmed text; this method puts no rule on its
                    // values.
                    paramsModel.GetFreightOn = rds.Fields.Item("U_GFB").Value.ToString().Trim();
                    result.SetSucceed(paramsModel);
                }

                return result;
            }
            catch (Exception ex)
            {
                Globals.LogError("ShipViaLbsiParamsGet", ex, true);
                Error.Logger.Info(sql);
                result.SetFailed(ex);
                return result;
            }
            finally
            {
                Globals.ReleaseObject(rds);
            }
        }

        /// <summary>
        /// Loads the expense code and charge stored under the given key. Exactly one matching row
        /// is required: with zero or several rows the method returns without calling SetSucceed or
        /// SetFailed, so callers get the state of a freshly constructed FunctionResult.
        /// </summary>
        public static FunctionResult ShipViaLbsiExpenseChargeGet(int key)
        {
            var result = new FunctionResult();

            Recordset rds = null;
            var expChargeModel = new ShipViaExpenseChargeModel();
            string sql = "";

            try
            {
                rds = Globals.SBOCompany.GetBusinessObject(BoObjectTypes.BoRecordset) as Recordset;

                sql = String.Format(Globals.dbRes.GetString("ShipViaLbsiExpenseChargeGet"), key);

                rds.DoQuery(sql);
                if (rds.RecordCount == 1)
                {
                    expChargeModel.ExpenseCode = rds.Fields.Item("U_ExpCode").Value.ToString().Trim();
                    expChargeModel.ExpenseCharge = Convert.ToDouble(rds.Fields.Item("U_ExpCharge").Value.ToString().Trim());
                    result.SetSucceed(expChargeModel);
                }

                return result;
            }
            catch (Exception ex)
            {
                Globals.LogError("ShipViaLbsiExpenseChargeGet", ex, true);
                Error.Logger.Info(sql);
                result.SetFailed(ex);
                return result;
            }
            finally
            {
                Globals.ReleaseObject(rds);
            }
        }

        /// <summary>
        /// Runs the delete template for the key. A statement that affects no rows is not treated as
        /// an error; only an exception marks the result failed, otherwise it is returned exactly as
        /// constructed.
        /// </summary>
        public static FunctionResult ShipViaLbsiExpenseChargeDelete(int key)
        {
            var result = new FunctionResult();

            Recordset rds = null;
            string sql = "";

            try
            {
                rds = Globals.SBOCompany.GetBusinessObject(BoObjectTypes.BoRecordset) as Recordset;

                sql = String.Format(Globals.dbRes.GetString("ShipViaLbsiExpenseChargeDelete"), key);
                rds.DoQuery(sql);


                return result;
            }
            catch (Exception ex)
            {
                Globals.LogError("ShipViaLbsiExpenseChargeDelete", ex, true);
                Error.Logger.Info(sql);
                result.SetFailed(ex);
                return result;
            }
            finally
            {
                Globals.ReleaseObject(rds);
            }
        }

        /// <summary>
        /// Returns the first column of the DraftGetMaxEntry query converted to Int32. A value
        /// Convert.ToInt32 cannot convert throws and becomes a failed result; unlike the methods
        /// above, the SQL text is not logged on error.
        /// </summary>
        public static FunctionResult DraftGetMaxDocEntry()
        {
            var result = new FunctionResult();

            Recordset rds = null;

            try
            {
                rds = Globals.SBOCompany.GetBusinessObject(BoObjectTypes.BoRecordset) as Recordset;

                string sql = String.Format(Globals.dbRes.GetString("DraftGetMaxEntry"));

                rds.DoQuery(sql);

                result.SetSucceed(Convert.ToInt32(rds.Fields.Item(0).Value));
                return result;
            }
            catch (Exception ex)
            {
                Globals.LogError("DraftGetMaxDocEntry", ex, true);
                result.SetFailed(ex);
                return result;
            }
            finally
            {
                Globals.ReleaseObject(rds);
            }
        }

        /// <summary>
        /// Decides whether the current SAP user holds a permission by checking three sources in
        /// order and returning true at the first grant: the superuser flag, then the user's group
        /// permission rows, then the user's own permission row. Any exception is logged and
        /// reported as false, so to callers a failed query looks the same as a missing permission.
        /// </summary>
        public static bool CheckUserHasPermission(string permissionId)
        {
            Recordset rds = null;

            try
            {
                rds = Globals.SBOCompany.GetBusinessObject(BoObjectTypes.BoRecordset) as Recordset;

                string sql = String.Format(Globals.dbRes.GetString("UserIsSuperuser"), Globals.SBOCompany.UserSignature);

                rds.DoQuery(sql);
                // A superuser is granted immediately; the permission id is not consulted at all in
                // that case.
                if (Convert.ToString(rds.Fields.Item(0).Value).Trim().ToUpper() == "Y") return true;

                // The same recordset is reused; DoQuery replaces its previous result, so no second
                // object is needed.
                sql = String.Format(Globals.dbRes.GetString("UserGroupPermission"), Globals.SBOCompany.UserSignature, permissionId);

                rds.DoQuery(sql);
                if (rds.RecordCount > 0)
                {
                    // Every group row is scanned and one row holding F is enough, so a user whose
                    // groups hold F for one row and another value for another row is granted.
                    while (!rds.EoF)
                    {
                        if (Convert.ToString(rds.Fields.Item(0).Value).Trim().ToUpper() == "F") return true;
                        rds.MoveNext();
                    }
                }


                // Reached only when neither the superuser flag nor any group granted. No row for
                // the user means false; otherwise only the first row is read.
                sql = String.Format(Globals.dbRes.GetString("UserPermission"), Globals.SBOCompany.UserSignature, permissionId);

                rds.DoQuery(sql);
                if (rds.RecordCount < 1) return false;
                // Only F, after trim and upper-case, grants; every other value denies.
                if (Convert.ToString(rds.Fields.Item(0).Value).Trim().ToUpper() == "F") return true;

                return false;
            }
            catch (Exception ex)
            {
                Globals.LogError("CheckUserHasPermission", ex, true);
                return false;
            }
            finally
            {
                Globals.ReleaseObject(rds);
            }
        }

        /// <summary>
        /// Looks up a branch address by name and maps street, city, state, country and zip into an
        /// AvaTax AddressLocationInfo; line2 is not filled, unlike the company and warehouse
        /// lookups. Single quotes in the name are doubled before formatting, a null name stays null
        /// through the ?. operator, and when several rows match only the first is read.
        /// </summary>
        public static FunctionResult BranchAddressGetByName(string branchName)
        {
            var result = new FunctionResult();

            var address = new Avalara.AvaTax.RestClient.AddressLocationInfo();
            Recordset rds = null;

            try
            {
                rds = Globals.SBOCompany.GetBusinessObject(BoObjectTypes.BoRecordset) as Recordset;

                string sql = String.Format(Globals.dbRes.GetString("BranchAddressGet"), branchName?.Replace("'", "''"));

                rds.DoQuery(sql);
                if (rds.RecordCount > 0)
                {
                    address.line1 = rds.Fields.Item("Street").Value.ToString().Trim();
                    address.city = rds.Fields.Item("City").Value.ToString().Trim();
                    address.region = rds.Fields.Item("State").Value.ToString().Trim();
                    address.country = rds.Fields.Item("Country").Value.ToString().Trim();
                    address.postalCode = rds.Fields.Item("ZipCode").Value.ToString().Trim();
                    result.SetSucceed(address);
                }
                else
                {
                    // No matching branch is a failed result whose message carries the name as
                    // given, before escaping.
                    result.SetFailed($"Cannot load address for branch {branchName}");
                }

                return result;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                result.SetFailed(ex);
                return result;
            }
            finally
            {
                Globals.ReleaseObject(rds);
            }
        }

        /// <summary>
        /// Same mapping as the lookup by name, keyed by the numeric branch id formatted straight
        /// into the template; no row gives a failed result naming the id.
        /// </summary>
        public static FunctionResult BranchAddressGetById(int branchId)
        {
            var result = new FunctionResult();

            var address = new Avalara.AvaTax.RestClient.AddressLocationInfo();
            Recordset rds = null;

            try
            {
                rds = Globals.SBOCompany.GetBusinessObject(BoObjectTypes.BoRecordset) as Recordset;

                string sql = String.Format(Globals.dbRes.GetString("BranchAddressGetById"), branchId);

                rds.DoQuery(sql);
                if (rds.RecordCount > 0)
                {
                    address.line1 = rds.Fields.Item("Street").Value.ToString().Trim();
                    address.city = rds.Fields.Item("City").Value.ToString().Trim();
                    address.region = rds.Fields.Item("State").Value.ToString().Trim();
                    address.country = rds.Fields.Item("Country").Value.ToString().Trim();
                    address.postalCode = rds.Fields.Item("ZipCode").Value.ToString().Trim();
                    result.SetSucceed(address);
                }
                else
                {
                    result.SetFailed($"Cannot load address for branch {branchId}");
                }

                return result;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                result.SetFailed(ex);
                return result;
            }
            finally
            {
                Globals.ReleaseObject(rds);
            }
        }

        /// <summary>
        /// Maps an SAP form type string to a document header table name. Matching is exact and
        /// case-sensitive, so a value with spaces, an unlisted form type or null falls to the
        /// default branch and yields an empty string, the same value the catch returns.
        /// </summary>
        public static string SapFormGetMainDatatable(string formTypeEx)
        {
            //(133,60090,60091) invoice
            //139: orders
            //140: DeliveryNotes
            //149: quotations
            //179: Credit Notes
            //180: Returns
            //65300: Down Payments
            //234234567: RRR
            try
            {
                switch (formTypeEx)
                {
                    // These three form types share one table.
                    case "133":
                    case "60090":
                    case "60091":
                        return "OINV";
                    case "139":
                        return "ORDR";
                    case "140":
                        return "ODLN";
                    case "149":
                        return "OQUT";
                    case "179":
                        return "ORIN";
                    case "180":
                        return "ORDN";
                    case "65300":
                        return "ODPI";
                    case "234234567":
                        return "ORRR";
                    default:
                        return "";
                }
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                return "";
            }
        }

        /// <summary>
        /// Finds the DocDate of a base document from its object type code, given as text, and its
        /// entry. The type code picks the header table; a code not in the switch leaves the table
        /// name empty when the template is formatted. Only the first row is read.
        /// </summary>
        public static FunctionResult DocumentDateGet(string baseType, string baseEntry)
        {
            var result = new FunctionResult();

            var address = new Avalara.AvaTax.RestClient.AddressLocationInfo();
            Recordset rds = null;
            string tableName = "";

            try
            {
                rds = Globals.SBOCompany.GetBusinessObject(BoObjectTypes.BoRecordset) as Recordset;
                switch (baseType)
                {
                    case "13":
                        tableName = "OINV";
                        break;
                    case "14":
                        tableName = "ORIN";
                        break;
                    case "15":
                        tableName = "ODLN";
                        break;
                    case "16":
                        tableName = "ORDN";
                        break;
                    case "17":
                        tableName = "ORDR";
                        break;
                    case "18":
                        tableName = "OPCH";
                        break;
                    case "19":
                        tableName = "ORPC";
                        break;
                    case "20":
                        tableName = "OPDN";
                        break;
                    case "21":
                        tableName = "ORPD";
                        break;
                    case "22":
                        tableName = "OPOR";
                        break;
                    case "23":
                        tableName = "OQUT";
                        break;
                    case "203":
                        tableName = "ODPI";
                        break;
                    case "234000031":
                        tableName = "ORRR";
                        break;
                }
                string sql = String.Format(Globals.dbRes.GetString("DocumentGetDate"), tableName, baseEntry);

                rds.DoQuery(sql);
                // Convert.ToDateTime throws on a value it cannot convert, which ends in a failed
                // result rather than a default date.
                result.SetSucceed(Convert.ToDateTime(rds.Fields.Item("DocDate").Value));

                return result;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                result.SetFailed(ex);
                return result;
            }
            finally
            {
                Globals.ReleaseObject(rds);
            }

        }

        /// <summary>
        /// Sums LineTotal over all document lines, moving the Lines cursor to each index in turn;
        /// example: lines of 40 and 60 give 100. Expenses, taxes and the header discount are not
        /// included. The cursor is left on the last line, so code that relies on the current line
        /// afterwards has to set it again. Any exception is logged and 0 is returned.
        /// </summary>
        public static double DocumentTotalBeforeDiscountGet(Documents doc)
        {
            double totBefDisc = 0.00;

            try
            {
                for (int i = 0; i < doc.Lines.Count; i++)
                {
                    doc.Lines.SetCurrentLine(i);

                    totBefDisc = totBefDisc + doc.Lines.LineTotal;
                }

                return totBefDisc;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                return 0.00;
            }
        }


        /// <summary>
        /// Expresses the down-payment amount as a percentage of the summed line totals. Example:
        /// DownPaymentAmount 25 over lines of 100 and 150 gives 25 * 100 / 250 = 10. The lines are
        /// summed with the same loop as DocumentTotalBeforeDiscountGet, leaving the cursor on the
        /// last line; an exception is logged and gives 0.
        /// </summary>
        public static double DiscountDownPaymentGet(Documents doc)
        {
            double totBefDisc = 0.00;

            try
            {
                for (int i = 0; i < doc.Lines.Count; i++)
                {
                    doc.Lines.SetCurrentLine(i);

                    totBefDisc = totBefDisc + doc.Lines.LineTotal;
                }

                return doc.DownPaymentAmount * 100 / totBefDisc;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                return 0.00;
            }
        }

        /// <summary>
        /// Builds a summary of a document: the distinct base documents its lines were copied from,
        /// a total made of line totals, line expenses, header expenses and the tax of each of their
        /// jurisdictions minus the header discount, and, for invoices only, the sum of down
        /// payments to draw. The cursors of Lines, their Expenses and TaxJurisdictions, the
        /// document Expenses and DownPaymentsToDraw are all moved while walking. On error the
        /// partly filled model is logged and returned, not null.
        /// </summary>
        public static SapDocumentInfo DocumentInfoGet(Documents doc)
        {
            double tot = 0.00;

            var docInfo = new SapDocumentInfo();

            try
            {
                // The list is created first in the try, so the model returned by the catch always
                // carries a non-null BaseLines even when a later step throws.
                docInfo.BaseLines = new List<SapDocumentBaseLine>();
                docInfo.DocumentTotal = 0.00;

                for (int i = 0; i < doc.Lines.Count; i++)
                {
                    doc.Lines.SetCurrentLine(i);
                    var docBaseLine = new SapDocumentBaseLine
                    {
                        BaseEntry = doc.Lines.BaseEntry,
                        BaseType = doc.Lines.BaseType
                    };
                    // A base reference is added only if no earlier entry has the same BaseEntry
                    // and BaseType. Example: lines copied from (10, 17), (10, 17) and (11, 17)
                    // leave two entries. The check scans the list each time, so cost grows with
                    // lines times distinct bases.
                    if (docInfo.BaseLines.Where(x => x.BaseEntry == docBaseLine.BaseEntry && x.BaseType == docBaseLine.BaseType).Count() == 0) docInfo.BaseLines.Add(docBaseLine);

                    tot = tot + doc.Lines.LineTotal;

                    // Expenses attached to each line are added along with the tax of each of their
                    // jurisdictions.
                    for (int j = 0; j < doc.Lines.Expenses.Count; j++)
                    {
                        doc.Lines.Expenses.SetCurrentLine(j);
                        tot = tot + doc.Lines.Expenses.LineTotal;

                        for (int k = 0; k < doc.Lines.Expenses.TaxJurisdictions.Count; k++)
                        {
                            doc.Lines.Expenses.TaxJurisdictions.SetCurrentLine(k);
                            // Each jurisdiction adds TaxAmount plus one external tax figure: the
                            // foreign-currency amount when it is above zero, otherwise the local
                            // one. Example: TaxAmount 1, ExternalCalcTaxAmountFC 0 and
                            // ExternalCalcTaxAmount 0.5 add 1.5.
                            tot = tot + doc.Lines.Expenses.TaxJurisdictions.TaxAmount;
                            if (doc.Lines.Expenses.TaxJurisdictions.ExternalCalcTaxAmountFC > 0) tot = tot + doc.Lines.Expenses.TaxJurisdictions.ExternalCalcTaxAmountFC;
                            else tot = tot + doc.Lines.Expenses.TaxJurisdictions.ExternalCalcTaxAmount;
                        }
                    }

                    // Line-level jurisdictions follow the same rule as the expense jurisdictions
                    // above.
                    for (int j = 0; j < doc.Lines.TaxJurisdictions.Count; j++)
                    {
                        doc.Lines.TaxJurisdictions.SetCurrentLine(j);
                        tot = tot + doc.Lines.TaxJurisdictions.TaxAmount;
                        if (doc.Lines.TaxJurisdictions.ExternalCalcTaxAmountFC > 0) tot = tot + doc.Lines.TaxJurisdictions.ExternalCalcTaxAmountFC;
                        else tot = tot + doc.Lines.TaxJurisdictions.ExternalCalcTaxAmount;
                    }
                }

                // Header-level expenses and their jurisdictions are added after all lines, with
                // the same foreign-over-local rule.
                for (int i = 0; i < doc.Expenses.Count; i++)
                {
                    doc.Expenses.SetCurrentLine(i);
                    tot = tot + doc.Expenses.LineTotal;

                    for (int j = 0; j < doc.Expenses.TaxJurisdictions.Count; j++)
                    {
                        doc.Expenses.TaxJurisdictions.SetCurrentLine(j);
                        tot = tot + doc.Expenses.TaxJurisdictions.TaxAmount;
                        if (doc.Expenses.TaxJurisdictions.ExternalCalcTaxAmountFC > 0) tot = tot + doc.Expenses.TaxJurisdictions.ExternalCalcTaxAmountFC;
                        else tot = tot + doc.Expenses.TaxJurisdictions.ExternalCalcTaxAmount;
                    }
                }

                // Worked total: one line of 100, a line expense of 10 taxed 1 plus external 0.5, a
                // header expense of 5 and TotalDiscount 20 give 100 + 10 + 1.5 + 5 - 20 = 96.5.
                tot = tot - doc.TotalDiscount;

                docInfo.DocumentTotal = tot;

                // DownPaymentApplied is set only for invoices; other document types keep whatever
                // default SapDocumentInfo gives it.
                if (doc.DocObjectCode == BoObjectTypes.oInvoices)
                {
                    docInfo.DownPaymentApplied = 0.00;
                    for (int i = 0; i < doc.DownPaymentsToDraw.Count; i++)
                    {
                        doc.DownPaymentsToDraw.SetCurrentLine(i);
                        // AmountToDraw of every down-payment row is summed, regardless of its
                        // currency.
                        docInfo.DownPaymentApplied = docInfo.DownPaymentApplied + doc.DownPaymentsToDraw.AmountToDraw;
                    }
                }

                return docInfo;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                return docInfo;
            }
        }

        /// <summary>
        /// Shorter form of DocumentInfoGet: the same distinct base-line collection and the same sum
        /// of line totals, line expenses and header expenses minus TotalDiscount, but no
        /// jurisdiction tax amounts and no down-payment total. Example: a line of 100, a line
        /// expense of 10, a header expense of 5 and discount 20 give 95.
        /// </summary>
        public static SapDocumentInfo DocumentInfoGetLegacy(Documents doc)
        {
            double tot = 0.00;

            var docInfo = new SapDocumentInfo();

            try
            {
                docInfo.BaseLines = new List<SapDocumentBaseLine>();
                docInfo.DocumentTotal = 0.00;

                for (int i = 0; i < doc.Lines.Count; i++)
                {
                    doc.Lines.SetCurrentLine(i);
                    var docBaseLine = new SapDocumentBaseLine
                    {
                        BaseEntry = doc.Lines.BaseEntry,
                        BaseType = doc.Lines.BaseType
                    };
                    if (docInfo.BaseLines.Where(x => x.BaseEntry == docBaseLine.BaseEntry && x.BaseType == docBaseLine.BaseType).Count() == 0) docInfo.BaseLines.Add(docBaseLine);

                    tot = tot + doc.Lines.LineTotal;

                    for (int j = 0; j < doc.Lines.Expenses.Count; j++)
                    {
                        doc.Lines.Expenses.SetCurrentLine(j);
                        tot = tot + doc.Lines.Expenses.LineTotal;
                    }
                }

                for (int i = 0; i < doc.Expenses.Count; i++)
                {
                    doc.Expenses.SetCurrentLine(i);
                    tot = tot + doc.Expenses.LineTotal;
                }


                tot = tot - doc.TotalDiscount;

                docInfo.DocumentTotal = tot;

                return docInfo;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                return docInfo;
            }
        }

        /// <summary>
        /// Reads the DocNum shown to users for a DocEntry. Only six sales object types map to a
        /// table; any other type leaves the table name empty when the template is formatted. No row
        /// and any exception both return -1, so callers cannot tell the two apart.
        /// </summary>
        public static int DocNumGet(int docEntry, BoObjectTypes objType)
        {
            Recordset rds = null;
            var tableName = "";

            try
            {
                switch (objType)
                {
                    case BoObjectTypes.oInvoices:
                        tableName = "OINV";
                        break;
                    case BoObjectTypes.oDeliveryNotes:
                        tableName = "ODLN";
                        break;
                    case BoObjectTypes.oQuotations:
                        tableName = "OQUT";
                        break;
                    case BoObjectTypes.oReturns:
                        tableName = "ORDN";
                        break;
                    case BoObjectTypes.oOrders:
                        tableName = "ORDR";
                        break;
                    case BoObjectTypes.oCreditNotes:
                        tableName = "ORIN";
                        break;
                }

                rds = Globals.SBOCompany.GetBusinessObject(BoObjectTypes.BoRecordset) as Recordset;

                string sql = String.Format(Globals.dbRes.GetString("DocNumGet"), tableName, docEntry);

                rds.DoQuery(sql);

                if (rds.RecordCount < 1)
                {
                    return -1;
                }

                // DocNum is parsed from its trimmed text; a value that is not an integer throws
                // and the catch turns it into -1.
                return Convert.ToInt32(rds.Fields.Item("DocNum").Value.ToString().Trim());
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                return -1;
            }
            finally
            {
                Globals.ReleaseObject(rds);
            }
        }

        /// <summary>
        /// Readable names for four document types; every other type returns its enum member name
        /// through ToString, for example oCreditNotes.
        /// </summary>
        public static string DocTypeGetDesc(BoObjectTypes objType)
        {
            try
            {
                switch (objType)
                {
                    case BoObjectTypes.oDeliveryNotes:
                        return "Delivery Note";
                    case BoObjectTypes.oInvoices:
                        return "Invoice";
                    case BoObjectTypes.oOrders:
                        return "Sales Order";
                    case BoObjectTypes.oQuotations:
                        return "Quotation";
                    default:
                        return objType.ToString();
                }
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                return objType.ToString();
            }
        }

        /// <summary>
        /// Reads the company's own address, with Block copied into line2. No row gives a failed
        /// result with a fixed message.
        /// </summary>
        public static FunctionResult CompanyAddressGet()
        {
            var result = new FunctionResult();

            var address = new Avalara.AvaTax.RestClient.AddressLocationInfo();
            Recordset rds = null;

            try
            {
                rds = Globals.SBOCompany.GetBusinessObject(BoObjectTypes.BoRecordset) as Recordset;

                string sql = String.Format(Globals.dbRes.GetString("CompanyAddressGet"));

                rds.DoQuery(sql);
                if (rds.RecordCount > 0)
                {
                    address.line1 = rds.Fields.Item("Street").Value.ToString().Trim();
                    address.line2 = rds.Fields.Item("Block").Value.ToString().Trim();
                    address.city = rds.Fields.Item("City").Value.ToString().Trim();
                    address.region = rds.Fields.Item("State").Value.ToString().Trim();
                    address.country = rds.Fields.Item("Country").Value.ToString().Trim();
                    address.postalCode = rds.Fields.Item("ZipCode").Value.ToString().Trim();
                    result.SetSucceed(address);
                }
                else
                {
                    result.SetFailed($"Cannot load address for company");
                }

                return result;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                result.SetFailed(ex);
                return result;
            }
            finally
            {
                Globals.ReleaseObject(rds);
            }
        }

        /// <summary>
        /// Returns true when the MltpBrnchs column of the first row reads Y after trim and
        /// upper-case, false for any other value. Unlike most helpers here it does not swallow
        /// errors: after logging, the exception is raised again to the caller.
        /// </summary>
        public static bool CompanyUseBranches()
        {
            var result = new FunctionResult();

            Recordset rds = null;

            try
            {
                rds = Globals.SBOCompany.GetBusinessObject(BoObjectTypes.BoRecordset) as Recordset;

                string sql = String.Format(Globals.dbRes.GetString("CompanyUseBranches"));

                rds.DoQuery(sql);
                if (rds.Fields.Item("MltpBrnchs").Value.ToString().Trim().ToUpper() == "Y") return true;

                return false;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                result.SetFailed(ex);
                throw ex;
            }
            finally
            {
                Globals.ReleaseObject(rds);
            }
        }

        /// <summary>
        /// Resolves the father card of a business partner for delivery or payment, passing D or P
        /// as the second template argument. Single quotes are removed from the card code rather
        /// than doubled, so a code containing a quote is looked up without it. When there is no row
        /// or the father card is blank, the original card code comes back unchanged. Errors are
        /// logged and raised again.
        /// </summary>
        public static string FatherCardGet(string cardCode, BoFatherCardTypes fatherCardType)
        {
            var result = new FunctionResult();

            string sql = "";
            Recordset rds = null;

            try
            {
                rds = Globals.SBOCompany.GetBusinessObject(BoObjectTypes.BoRecordset) as Recordset;

                // Only the delivery and payment types are handled; any other value leaves sql as
                // an empty string when DoQuery runs.
                switch (fatherCardType)
                {
                    case BoFatherCardTypes.bofcDelivery:
                        sql = String.Format(Globals.dbRes.GetString("FatherCardGet"), cardCode.Replace("'", ""), "D");
                        break;
                    case BoFatherCardTypes.bofcPayment:
                        sql = String.Format(Globals.dbRes.GetString("FatherCardGet"), cardCode.Replace("'", ""),"P");
                        break;

                }

                rds.DoQuery(sql);
                if (rds.RecordCount > 0)
                {
                    // The returned father card is trimmed; the fallback returns cardCode exactly
                    // as passed in, quotes included.
                    if (rds.Fields.Item("FatherCard").Value.ToString().Trim() != "") return rds.Fields.Item("FatherCard").Value.ToString().Trim();
                    return cardCode;
                }
                else
                {
                    return cardCode;
                }
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                result.SetFailed(ex);
                throw ex;
            }
            finally
            {
                Globals.ReleaseObject(rds);
            }
        }
        /// <summary>
        /// Builds the list of additional expenses to leave out of tax requests. It gathers codes
        /// into one quoted, comma-separated text: six values from settings, then every branch
        /// freight code when the company uses branches and per-branch freight is on, then the
        /// ShipEasy freight when that expense is added but not taxable. The text is formatted into
        /// the AdditionalExpensesGetIn template, and each returned row becomes a model with code
        /// and name.
        /// </summary>
        public static FunctionResult FreightsToExcludeGet()
        {
            var result = new FunctionResult();

            string condVals = "";
            var frColl = new List<AdditionalExpenseModel>();
            Recordset rds = null;
            string sql = "";

            try
            {
                rds = Globals.SBOCompany.GetBusinessObject(BoObjectTypes.BoRecordset) as Recordset;

                // Example of the built text: codes F1 and F2 become 'F1', 'F2', each wrapped in
                // single quotes and joined by a comma and a space.
                condVals = $"'{AvataxSettings.AvataxFreightCode}'";
                condVals += $", '{AvataxSettings.FreightCountry}'";
                condVals += $", '{AvataxSettings.FreightState}'";
                condVals += $", '{AvataxSettings.FreightCity}'";
                condVals += $", '{AvataxSettings.FreightCounty}'";
                condVals += $", '{AvataxSettings.FreightSpecial}'";

                if (AvataxSettings.SapCompanyUsesBranches && AvataxSettings.UseFreightByBranch)
                {
                    // The first column of every branch freight row is appended; the same recordset
                    // is then reused for the main query.
                    rds.DoQuery(Globals.dbRes.GetString("FreightsForBranches"));
                    rds.MoveFirst();
                    while (!rds.EoF)
                    {
                        condVals += $", '{rds.Fields.Item(0).Value.ToString().Trim()}'";
                        rds.MoveNext();
                    }
                }

                // A taxable ShipEasy freight stays in the request, so that code is excluded only
                // when the expense is both added and not taxable.
                if (AvataxSettings.ShipEasyAddExpense && !AvataxSettings.ShipEasyExpenseTaxable)
                {
                    condVals += $", '{AvataxSettings.ShipEasyFreight}'";
                }

                sql = string.Format(Globals.dbRes.GetString("AdditionalExpensesGetIn"), condVals);

                // Codes in the list that match no expense simply produce no model; the list may
                // therefore be shorter than the number of codes gathered.
                rds.DoQuery(sql);
                while (!rds.EoF)
                {
                    frColl.Add(new AdditionalExpenseModel
                    {
                        ExpnsCode = rds.Fields.Item("ExpnsCode").Value.ToString().Trim(),
                        ExpnsName = rds.Fields.Item("ExpnsName").Value.ToString().Trim()
                    });
                    rds.MoveNext();
                }

                result.SetSucceed(frColl);
                return result;
            }
            catch (Exception ex)
            {
                // On failure the SQL text and an extra message are logged before the failed result
                // is returned.
                Globals.LogError(ex, true);
                Error.Logger.Info(sql);
                Globals.LogError("Error loading freights to exclude");
                result.SetFailed(ex);
                return result;
            }
            finally
            {
                Globals.ReleaseObject(rds);
            }
        }

        /// <summary>
        /// Replaces Cache.cachedFreights with a new list before querying, then appends one model
        /// per freight row holding its code, name, tax code and five distribution rule codes.
        /// Because the new list is installed first, a failure part-way leaves the cache with the
        /// rows read so far while the result is marked failed. On success the result carries no
        /// payload; the data is reached through the cache.
        /// </summary>
        public static FunctionResult FreightsCacheLoad()
        {
            var result = new FunctionResult();

            Recordset rds = null;

            try
            {
                Cache.cachedFreights = new List<AdditionalExpenseModel>();

                rds = Globals.SBOCompany.GetBusinessObject(BoObjectTypes.BoRecordset) as Recordset;

                string sql = string.Format(Globals.dbRes.GetString("FreightsGet"));

                rds.DoQuery(sql);
                while (!rds.EoF)
                {
                    Cache.cachedFreights.Add(new AdditionalExpenseModel
                    {
                        ExpnsCode = rds.Fields.Item("ExpnsCode").Value.ToString().Trim(),
                        ExpnsName = rds.Fields.Item("ExpnsName").Value.ToString().Trim(),
                        TaxCode = rds.Fields.Item("U_VALRABEX_TAXCODE").Value.ToString().Trim(),
                        OcrCode = rds.Fields.Item("OcrCode").Value.ToString().Trim(),
                        OcrCode2 = rds.Fields.Item("OcrCode2").Value.ToString().Trim(),
                        OcrCode3 = rds.Fields.Item("OcrCode3").Value.ToString().Trim(),
                        OcrCode4 = rds.Fields.Item("OcrCode4").Value.ToString().Trim(),
                        OcrCode5 = rds.Fields.Item("OcrCode5").Value.ToString().Trim()
                    });
                    rds.MoveNext();
                }

                result.SetSucceed();
                return result;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                result.SetFailed(ex);
                return result;
            }
            finally
            {
                Globals.ReleaseObject(rds);
            }
        }

        /// <summary>
        /// Reads a business partner's default ship-to address into an AvaTax address with line2
        /// left unset. No row is a failed result naming the card code; only the first row is read
        /// otherwise.
        /// </summary>
        public static FunctionResult BpDefaultShipToAddressGet(string cardCode)
        {
            var result = new FunctionResult();

            var address = new AddressLocationInfo();
            Recordset rds = null;

            try
            {
                rds = Globals.SBOCompany.GetBusinessObject(BoObjectTypes.BoRecordset) as Recordset;

                string sql = String.Format(Globals.dbRes.GetString("BPGetDefaultShipToAddress"), cardCode.Replace("'", "''"));

                rds.DoQuery(sql);
                if (rds.RecordCount < 1)
                {
                    result.SetFailed($"BP {cardCode} doesn't have a default ship-to address. Cannot load");
                    return result;
                }

                address.city = rds.Fields.Item("City").Value.ToString().Trim();
                address.region = rds.Fields.Item("State").Value.ToString().Trim();
                address.country = rds.Fields.Item("Country").Value.ToString().Trim();
                address.postalCode = rds.Fields.Item("ZipCode").Value.ToString().Trim();
                address.line1 = rds.Fields.Item("Street").Value.ToString().Trim();

                result.SetSucceed(address);

                return result;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                result.SetFailed(ex);
                return result;
            }
            finally
            {
                Globals.ReleaseObject(rds);
            }
        }

        /// <summary>
        /// Updates only the exemption number and exempt flag of the caller's billTo from the
        /// bill-to row. No matching row still succeeds and leaves billTo untouched, so the result
        /// alone does not show whether anything was loaded. The method sets members on billTo and
        /// never assigns a new instance to it.
        /// </summary>
        public static FunctionResult BillToLoadData(string cardCode, string billToCode, ref SapAddress billTo)
        {
            var result = new FunctionResult();

            Recordset rds = null;

            try
            {
                // Quotes are doubled before both values go into the template; reassigning the
                // parameters keeps the escaped forms inside this method.
                cardCode = cardCode.Replace("'", "''");
                billToCode = billToCode.Replace("'", "''");

                rds = Globals.SBOCompany.GetBusinessObject(BoObjectTypes.BoRecordset) as Recordset;

                string sql = String.Format(Globals.dbRes.GetString("CRD1BillToGet"), billToCode, cardCode);

                rds.DoQuery(sql);
                if (rds.RecordCount > 0)
                {
                    billTo.ExemptionNo = rds.Fields.Item("U_VALRABEX_ADDEXCODE").Value.ToString().Trim();
                    // Any value other than NO, after trim and upper-case, marks the address
                    // exempt, including a blank value or values such as N or FALSE.
                    if (rds.Fields.Item("U_VALRABEX_EXEMPT").Value.ToString().Trim().ToUpper() == "NO") billTo.Exempt = false; else billTo.Exempt = true;
                }

                result.SetSucceed();

                return result;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                result.SetFailed(ex);
                return result;
            }
            finally
            {
                Globals.ReleaseObject(rds);
            }
        }
        /// <summary>
        /// Loads an item's group tax code, its own tax code and whether it is VAT liable. The
        /// optional recordset lets a caller reuse one object across many calls; doRelease is
        /// decided before one is created, so only a recordset made here is released and one passed
        /// in stays owned by the caller. An unknown item still succeeds, carrying a model with
        /// default values.
        /// </summary>
        public static FunctionResult ItemGetTaxInfo(string itemCode, Recordset rds = null)
        {
            var result = new FunctionResult();

            var itemModel = new ItemModel();
            bool doRelease = rds == null;

            try
            {
                if (rds == null) rds = Globals.SBOCompany.GetBusinessObject(BoObjectTypes.BoRecordset) as Recordset;

                var sql = String.Format(Globals.dbRes.GetString("ItemGetTaxInfo"), itemCode.Replace("'", "''"));

                // A recordset passed in loses whatever result it held, since DoQuery replaces it.
                rds.DoQuery(sql);

                if (rds.RecordCount > 0)
                {
                    itemModel.ItemGroupTaxCode = rds.Fields.Item("GroupTaxCode").Value.ToString().Trim();
                    itemModel.TaxCode = rds.Fields.Item("U_VALRABEX_TAXCODE").Value.ToString().Trim();
                    // VatLiable is true only for Y after trim and upper-case.
                    itemModel.VatLiable = rds.Fields.Item("VATLiable").Value.ToString().Trim().ToUpper() == "Y";
                }
                
                result.SetSucceed(itemModel);
                return result;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                result.SetFailed(ex);
                return result;
            }
            finally
            {
                if (doRelease) Globals.ReleaseObject(rds);
            }
        }

        /// <summary>
        /// Reads one item column by name and returns its trimmed text. The column name is formatted
        /// in as given, while the item code has its quotes doubled and may be null. No row gives a
        /// failed result naming the field and item.
        /// </summary>
        public static FunctionResult ItemGetField(string field, string itemCode)
        {
            var result = new FunctionResult();
            Recordset rds = null;

            try
            {
                rds = Globals.SBOCompany.GetBusinessObject(BoObjectTypes.BoRecordset) as Recordset;

                string sql = String.Format(Globals.dbRes.GetString("ItemGetField"), field, itemCode?.Replace("'", "''"));

                rds.DoQuery(sql);

                if (rds.RecordCount > 0) result.SetSucceed(rds.Fields.Item(0).Value.ToString().Trim()); else result.SetFailed($"Cannot get field {field} for item {itemCode}");

                return result;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                result.SetFailed(ex);
                return result;
            }
            finally
            {
                Globals.ReleaseObject(rds);
            }
        }

        /// <summary>
        /// Chooses the value sent as the item code. When the configured field is exactly ItemCode
        /// the input is returned without a query; any other setting, including a different letter
        /// case, goes through ItemGetField, whose result, failure included, is returned as is.
        /// </summary>
        public static FunctionResult ItemCodeToSendGet(string itemCode)
        {
            var result = new FunctionResult();

            try
            {
                switch (AvataxSettings.ItemCodeField)
                {
                    case "ItemCode":
                        result.SetSucceed(itemCode);
                        break;
                    default:
                        result = ItemGetField(AvataxSettings.ItemCodeField, itemCode);
                        break;
                }

                return result;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                result.SetFailed(ex);
                return result;
            }
        }

        /// <summary>
        /// Loads every sales tax code and name into a list; each model starts with an empty,
        /// non-null authority list. A failure is returned as a new FunctionResult built from the
        /// exception rather than through SetFailed.
        /// </summary>
        public static FunctionResult SalesTaxesCodesGet()
        {
            var result = new FunctionResult();

            var coll = new List<SalesTaxModel>();
            Recordset rds = null;

            try
            {
                rds = Globals.SBOCompany.GetBusinessObject(BoObjectTypes.BoRecordset) as Recordset;

                string sql = String.Format(Globals.dbRes.GetString("SalesTaxesCodesGet"));

                rds.DoQuery(sql);

                while (!rds.EoF)
                {
                    coll.Add(new SalesTaxModel
                    {
                        Code = rds.Fields.Item("Code").Value.ToString().Trim(),
                        Name = rds.Fields.Item("Name").Value.ToString().Trim(),
                        STA = new List<SalesTaxAuthorityModel>()
                    });

                    rds.MoveNext();
                }

                result.SetSucceed(coll);
                return result;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                return new FunctionResult(ex);
            }
            finally
            {
                Globals.ReleaseObject(rds);
            }

        }

        /// <summary>
        /// Loads tax codes with their authorities from rows that repeat the code once per
        /// authority, folding them into one model per code. Grouping only compares each row with
        /// the previous one, so rows of the same code must come back next to each other; a code
        /// that reappears later becomes a second model. Example: rows A/x, A/y, B/z give model A
        /// with authorities x and y, then model B with z.
        /// </summary>
        public static FunctionResult SalesTaxesGetAll()
        {
            var result = new FunctionResult();

            var coll = new List<SalesTaxModel>();
            string lastCode = "";
            SalesTaxModel tax = null;

            Recordset rds = null;

            try
            {
                rds = Globals.SBOCompany.GetBusinessObject(BoObjectTypes.BoRecordset) as Recordset;

                string sql = String.Format(Globals.dbRes.GetString("SalesTaxGetAll"));

                rds.DoQuery(sql);

                while (!rds.EoF)
                {
                    // A new model starts on the first row or whenever the code changes; the
                    // finished model is added to the list at that moment.
                    if (tax == null || lastCode != rds.Fields.Item("Code").Value.ToString().Trim())
                    {
                        if (tax != null) coll.Add(tax);
                        tax = new SalesTaxModel
                        {
                            Code = rds.Fields.Item("Code").Value.ToString().Trim(),
                            Name = rds.Fields.Item("Name").Value.ToString().Trim(),
                            STA = new List<SalesTaxAuthorityModel>()
                        };
                    }

                    // STAType must be integer text; anything else throws and the whole load fails.
                    tax.STA.Add(new SalesTaxAuthorityModel
                    {
                        Code = rds.Fields.Item("STACode").Value.ToString().Trim(),
                        Name = rds.Fields.Item("STAName").Value.ToString().Trim(),
                        Type = Convert.ToInt32(rds.Fields.Item("STAType").Value.ToString().Trim()),
                        TypeName = rds.Fields.Item("TypeName").Value.ToString().Trim()
                    });

                    lastCode = rds.Fields.Item("Code").Value.ToString().Trim();

                    rds.MoveNext();
                }

                // The last model is added only here, since no later code change flushes it; with
                // no rows tax stays null and an empty list is returned.
                if (tax != null) coll.Add(tax);

                result.SetSucceed(coll);
                return result;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                return new FunctionResult(ex);
            }
            finally
            {
                Globals.ReleaseObject(rds);
            }

        }

        /// <summary>
        /// Copies tax-related ship-to fields into the caller's shipTo: entity use code, exemption
        /// number, tax code override and the exempt flag, plus drop-ship on company versions below
        /// 1000000. No matching row still succeeds and leaves shipTo as it was.
        /// </summary>
        public static FunctionResult ShipToLoadData(string cardCode, string shipToCode, ref SapAddress shipTo)
        {
            var result = new FunctionResult();

            string sql = "";
            Recordset rds = null;

            try
            {
                cardCode = cardCode.Replace("'", "''");
                shipToCode = shipToCode.Replace("'", "''");

                rds = Globals.SBOCompany.GetBusinessObject(BoObjectTypes.BoRecordset) as Recordset;

                sql = String.Format(Globals.dbRes.GetString("CRD1ShipToGet"), shipToCode, cardCode);

                rds.DoQuery(sql);
                if (rds.RecordCount > 0)
                {


                    shipTo.EntityUse = rds.Fields.Item("EUCode").Value.ToString().Trim();
                    shipTo.ExemptionNo = rds.Fields.Item("U_VALRABEX_ADDEXCODE").Value.ToString().Trim();
                    shipTo.ItemTaxCodeOverride = rds.Fields.Item("U_VALRABEX_CODOVERRIDE").Value.ToString().Trim();
                    // As with bill-to, only NO turns exemption off; blank or any other text counts
                    // as exempt.
                    if (rds.Fields.Item("U_VALRABEX_EXEMPT").Value.ToString().Trim().ToUpper() == "NO") shipTo.Exempt = false; else shipTo.Exempt = true;

                    // At or above that version number the drop-ship field is not read and shipTo
                    // keeps its current IsDropShip value.
                    if (Globals.SBOCompany.Version < 1000000) shipTo.IsDropShip = rds.Fields.Item("U_VALRABEX_DROPSHIP").Value.ToString().Trim().ToUpper() == "Y"; 
                }

                result.SetSucceed();

                return result;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                result.SetFailed(ex);
                return result;
            }
            finally
            {
                Globals.ReleaseObject(rds);
            }
        }

        /// <summary>
        /// Returns a business partner's ship-to address as a SapAddress with the drop-ship flag,
        /// tax code override and, when the rules below allow, coordinates. No row is a failed
        /// result naming both codes.
        /// </summary>
        public static FunctionResult ShipToGet(string cardCode, string shipToCode)
        {
            var result = new FunctionResult();

            var address = new SapAddress();
            Recordset rds = null;
            double lat = 0;
            double lon = 0;

            try
            {
                rds = Globals.SBOCompany.GetBusinessObject(BoObjectTypes.BoRecordset) as Recordset;

                string sql = String.Format(Globals.dbRes.GetString("ShipToGet"), cardCode.Replace("'", "''"), shipToCode.Replace("'", "''"));

                rds.DoQuery(sql);
                if (rds.RecordCount > 0)
                {
                    address.Street = rds.Fields.Item("Street").Value.ToString().Trim();
                    address.City = rds.Fields.Item("City").Value.ToString().Trim();
                    address.State = rds.Fields.Item("State").Value.ToString().Trim();
                    address.Country = rds.Fields.Item("Country").Value.ToString().Trim();
                    address.ZipCode = rds.Fields.Item("ZipCode").Value.ToString().Trim();
                    // Drop-ship compares the trimmed text to Y without upper-casing, so a
                    // lowercase y gives false.
                    address.IsDropShip = rds.Fields.Item("U_VALRABEX_DROPSHIP").Value.ToString().Trim() == "Y";
                    address.ItemTaxCodeOverride = rds.Fields.Item("U_VALRABEX_CODOVERRIDE").Value.ToString().Trim();
                    // Coordinates are considered when the setting asks for them in every
                    // transaction, or when both street and zip are empty.
                    if (AvataxSettings.SendGeoCoordinatesInAllTrx || (string.IsNullOrEmpty(address.Street) && string.IsNullOrEmpty(address.ZipCode)))
                    {
                        // Both values must parse as doubles under the current culture; if either
                        // fails, no coordinates are set.
                        if (double.TryParse(rds.Fields.Item("U_VALRABEX_LAT").Value.ToString().Trim(), out lat) && double.TryParse(rds.Fields.Item("U_VALRABEX_LON").Value.ToString().Trim(), out lon))
                        {
                            // A zero in either value counts as unset. Example: 12.5 with 0 sets
                            // nothing, while 12.5 with -3.25 sets both, converted to decimal.
                            if (lat != 0 && lon != 0)
                            {
                                address.Latitude = Convert.ToDecimal(lat);
                                address.Longitude = Convert.ToDecimal(lon);
                            }
                        }
                    }
                    result.SetSucceed(address);
                }
                else
                {
                    result.SetFailed($"ShipTo {shipToCode} not found for BP Code {cardCode}");
                }

                return result;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                result.SetFailed(ex);
                return result;
            }
            finally
            {
                Globals.ReleaseObject(rds);
            }
        }

        /// <summary>
        /// Returns a document's ship-to address in one of two ways. When UDF addresses are on at
        /// document level, it reads the address from configured header UDFs, optionally only when a
        /// flag UDF on the header has a value; otherwise it reads the ship-to columns of the
        /// document's address table. The object type picks both the header table and the address
        /// table, and types not listed in the switch leave both names empty.
        /// </summary>
        public static FunctionResult ShipToFromDocument(int docEntry, int objType)
        {
            var result = new FunctionResult();

            var address = new SapAddress();
            Recordset rds = null;
            string sql;
            string table = "";
            string udfVal = "";
            string udfTable = "";


            try
            {
                rds = Globals.SBOCompany.GetBusinessObject(BoObjectTypes.BoRecordset) as Recordset;

                switch (objType)
                {
                    case 13:
                        udfTable = "OINV";
                        table = "INV12";
                        break;
                    case 14:
                        break;
                    case 15:
                        udfTable = "ODLN";
                        table = "DLN12";
                        break;
                    case 16:
                        udfTable = "ORDN";
                        table = "RDN12";
                        break;
                    case 234000031:
                        udfTable = "ORRR";
                        table = "RRR12";
                        break;
                    case 17:
                        udfTable = "ORDR";
                        table = "RDR12";
                        break;
                    case 23:
                        udfTable = "OQUT";
                        table = "QUT12";
                        break;
                }

                // A line-level UDF setting skips this branch entirely, so the method goes straight
                // to the document address.
                if (AvataxSettings.UseAddressFromUdf && !AvataxSettings.UseAddressFromUdfLineLevel)
                {

                    // The flag UDF is optional; with no flag configured the UDF address is used
                    // unconditionally.
                    if (!string.IsNullOrEmpty(AvataxSettings.UseAddressFromUdfUdfFlag))
                    {
                        sql = String.Format(Globals.dbRes.GetString("SingleFieldGet"), AvataxSettings.UseAddressFromUdfUdfFlag, udfTable, "DocEntry", docEntry);
                        // This inner catch turns a failing flag query, for example a flag column
                        // that does not exist on the header, into a specific failed result instead
                        // of the generic exception text.
                        try
                        {
                            rds.DoQuery(sql);
                        }
                        catch (Exception)
                        {
                            result.SetFailed($"ShipTo from UDF. UDF '{AvataxSettings.UseAddressFromUdfUdfFlag}' not found at document level");
                            return result;
                        }
                        // Only the first row's flag is read; a blank flag makes the method skip
                        // the UDF address and fall back to the document address below.
                        udfVal = rds.Fields.Item(0).Value.ToString().Trim();
                    }

                    // True when no flag is configured or when the flag has a value.
                    if (string.IsNullOrEmpty(AvataxSettings.UseAddressFromUdfUdfFlag) || !string.IsNullOrEmpty(udfVal))
                    {
                        sql = String.Format(Globals.dbRes.GetString("ShipToFromDocumentUDF"), AvataxSettings.AddressUdfLine, AvataxSettings.AddressUdfCity, AvataxSettings.AddressUdfState, AvataxSettings.AddressUdfCountry, AvataxSettings.AddressUdfZip, udfTable, docEntry);
                        rds.DoQuery(sql);
                        // Fields are read by the configured UDF names, so those names must match
                        // the columns the template selects; a missing column throws and gives a
                        // failed result.
                        address.Street = rds.Fields.Item(AvataxSettings.AddressUdfLine).Value.ToString().Trim();
                        address.City = rds.Fields.Item(AvataxSettings.AddressUdfCity).Value.ToString().Trim();
                        address.State = rds.Fields.Item(AvataxSettings.AddressUdfState).Value.ToString().Trim();
                        address.Country = rds.Fields.Item(AvataxSettings.AddressUdfCountry).Value.ToString().Trim();
                        address.ZipCode = rds.Fields.Item(AvataxSettings.AddressUdfZip).Value.ToString().Trim();
                        address.AddressType = SapAddress.AddressTypeEnum.ShipTo;
                        result.SetSucceed(address);
                        return result;
                    }
                }

                // Fallback path: the ship-to columns ending in S from the document's address
                // table, read from the first row with no row-count check before reading.
                sql = String.Format(Globals.dbRes.GetString("ShipToFromDocument"), table, docEntry);

                rds.DoQuery(sql);
                address.Street = rds.Fields.Item("StreetS").Value.ToString().Trim();
                address.City = rds.Fields.Item("CityS").Value.ToString().Trim();
                address.State = rds.Fields.Item("StateS").Value.ToString().Trim();
                address.Country = rds.Fields.Item("CountryS").Value.ToString().Trim();
                address.ZipCode = rds.Fields.Item("ZipCodeS").Value.ToString().Trim();
                address.AddressType = SapAddress.AddressTypeEnum.ShipTo;
                result.SetSucceed(address);


                return result;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                result.SetFailed(ex);
                return result;
            }
            finally
            {
                Globals.ReleaseObject(rds);
            }
        }

        /// <summary>
        /// Looks up a ship-to address by way of a base document: the template receives the header
        /// table, the document entry and the escaped ship-to name, and the row gives the business
        /// partner code with the address, drop-ship flag, tax code override and optional
        /// coordinates. Types 18 to 22, like any unlisted type, leave the table name empty. No row
        /// is a failed result naming the ship-to, type and entry.
        /// </summary>
        public static FunctionResult ShipToFromBPBaseDocument(int docEntry, int objType, string shipTo)
        {
            var result = new FunctionResult();

            var address = new SapAddress();
            Recordset rds = null;
            string sql;
            string table = "";
            double lat = 0;
            double lon = 0;


            try
            {
                rds = Globals.SBOCompany.GetBusinessObject(BoObjectTypes.BoRecordset) as Recordset;

                switch (objType)
                {
                    case 13:
                        table = "OINV";
                        break;
                    case 14:
                        table = "ORIN";
                        break;
                    case 15:
                        table = "ODLN";
                        break;
                    case 16:
                        table = "ORDN";
                        break;
                    case 234000031:
                        table = "ORRR";
                        break;
                    case 17:
                        table = "ORDR";
                        break;
                    case 23:
                        table = "OQUT";
                        break;
                    case 203:
                        table = "ODPI";
                        break;
                    case 18:
                        break;
                    case 19:
                        break;
                    case 20:
                        break;
                    case 21:
                        break;
                    case 22:
                        break;
                }

                rds = Globals.SBOCompany.GetBusinessObject(BoObjectTypes.BoRecordset) as Recordset;

                // shipTo must not be null, since Replace is called on it directly; a null throws
                // and the catch returns a failed result.
                sql = String.Format(Globals.dbRes.GetString("ShipToFromBPBaseDocument"), table, docEntry, shipTo.Replace("'", "''"));

                rds.DoQuery(sql);
                if (rds.RecordCount > 0)
                {
                    address.CardCode = rds.Fields.Item("CardCode").Value.ToString().Trim();
                    address.Street = rds.Fields.Item("Street").Value.ToString().Trim();
                    address.City = rds.Fields.Item("City").Value.ToString().Trim();
                    address.State = rds.Fields.Item("State").Value.ToString().Trim();
                    address.Country = rds.Fields.Item("Country").Value.ToString().Trim();
                    address.ZipCode = rds.Fields.Item("ZipCode").Value.ToString().Trim();
                    // Drop-ship is the exact text Y, as in ShipToGet.
                    address.IsDropShip = rds.Fields.Item("U_VALRABEX_DROPSHIP").Value.ToString().Trim() == "Y";
                    address.ItemTaxCodeOverride = rds.Fields.Item("U_VALRABEX_CODOVERRIDE").Value.ToString().Trim();
                    // Coordinate rules match ShipToGet: considered when configured for all
                    // transactions or when street and zip are both empty, and set only when both
                    // parse and neither is zero.
                    if (AvataxSettings.SendGeoCoordinatesInAllTrx || (string.IsNullOrEmpty(address.Street) && string.IsNullOrEmpty(address.ZipCode)))
                    {
                        if (double.TryParse(rds.Fields.Item("U_VALRABEX_LAT").Value.ToString().Trim(), out lat) && double.TryParse(rds.Fields.Item("U_VALRABEX_LON").Value.ToString().Trim(), out lon))
                        {
                            if (lat != 0 && lon != 0)
                            {
                                address.Latitude = Convert.ToDecimal(lat);
                                address.Longitude = Convert.ToDecimal(lon);
                            }
                        }
                    }
                    result.SetSucceed(address);
                }
                else
                {
                    result.SetFailed($"ShipTo {shipTo} not found for document type {objType}. DocEntry {docEntry}");
                }


                return result;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                result.SetFailed(ex);
                return result;
            }
            finally
            {
                Globals.ReleaseObject(rds);
            }
        }

        /// <summary>
        /// Freight-line variant of ShipToFromDocument: it takes the same UDF and document-address
        /// paths and also maps credit notes, and when the document's ship-to has neither country
        /// nor zip it follows the freight line's base reference and repeats the lookup on the base
        /// document. DebugLog calls record which path was taken and the SQL used.
        /// </summary>
        public static FunctionResult ShipToFromDocumentFreight(int docEntry, int objType, int freightLine)
        {
            var result = new FunctionResult();

            var address = new SapAddress();
            Recordset rds = null;
            string sql;
            string table = "";
            string udfVal = "";
            string udfTable = "";
            string baseTable = "";


            try
            {
                rds = Globals.SBOCompany.GetBusinessObject(BoObjectTypes.BoRecordset) as Recordset;

                Error.DebugLog($"ShipToFromDocumentFreight DocEntry {docEntry}, ObjType {objType}, FreightLine {freightLine}");

                switch (objType)
                {
                    case 13:
                        udfTable = "OINV";
                        table = "INV12";
                        // baseTable is the freight-line table, used only for the base reference
                        // lookup further down.
                        baseTable = "INV3";
                        break;
                    case 14:
                        udfTable = "ORIN";
                        table = "RIN12";
                        baseTable = "RIN3";
                        break;
                    case 15:
                        udfTable = "ODLN";
                        table = "DLN12";
                        baseTable = "DLN3";
                        break;
                    case 16:
                        udfTable = "ORDN";
                        table = "RDN12";
                        baseTable = "RDN3";
                        break;
                    case 234000031:
                        udfTable = "ORRR";
                        table = "RRR12";
                        baseTable = "RRR3";
                        break;
                    case 17:
                        udfTable = "ORDR";
                        table = "RDR12";
                        baseTable = "RDR3";
                        break;
                    case 23:
                        udfTable = "OQUT";
                        table = "QUT12";
                        baseTable = "QUT3";
                        break;
                    case 18:
                        break;
                    case 19:
                        break;
                    case 20:
                        break;
                    case 21:
                        break;
                    case 22:
                        break;
                }

                Error.DebugLog($"AvataxSettings.UseAddressFromUdf {AvataxSettings.UseAddressFromUdf}");
                Error.DebugLog($"AvataxSettings.UseAddressFromUdfLineLevel {AvataxSettings.UseAddressFromUdfLineLevel}");

                // Path selection here is the same as in ShipToFromDocument; a UDF address found
                // here is returned without the base-document fallback.
                if (AvataxSettings.UseAddressFromUdf && !AvataxSettings.UseAddressFromUdfLineLevel)
                {
                    Error.DebugLog($"Inside path 1");

                    if (!string.IsNullOrEmpty(AvataxSettings.UseAddressFromUdfUdfFlag))
                    {
                        sql = String.Format(Globals.dbRes.GetString("SingleFieldGet"), AvataxSettings.UseAddressFromUdfUdfFlag, udfTable, "DocEntry", docEntry);
                        Error.DebugLog($"{sql}");
                        try
                        {
                            rds.DoQuery(sql);
                        }
                        catch (Exception)
                        {
                            result.SetFailed($"ShipTo from UDF. UDF '{AvataxSettings.UseAddressFromUdfUdfFlag}' not found at document level");
                            return result;
                        }
                        udfVal = rds.Fields.Item(0).Value.ToString().Trim();
                        Error.DebugLog($"udfVal {udfVal}");
                    }

                    // True when no flag is configured or when the flag has a value; a blank flag
                    // drops through to the document address.
                    if (string.IsNullOrEmpty(AvataxSettings.UseAddressFromUdfUdfFlag) || !string.IsNullOrEmpty(udfVal))
                    {
                        Error.DebugLog($"Inside path 2");

                        sql = String.Format(Globals.dbRes.GetString("ShipToFromDocumentUDF"), AvataxSettings.AddressUdfLine, AvataxSettings.AddressUdfCity, AvataxSettings.AddressUdfState, AvataxSettings.AddressUdfCountry, AvataxSettings.AddressUdfZip, udfTable, docEntry);
                        rds.DoQuery(sql);
                        Error.DebugLog($"{sql}");

                        address.Street = rds.Fields.Item(AvataxSettings.AddressUdfLine).Value.ToString().Trim();
                        address.City = rds.Fields.Item(AvataxSettings.AddressUdfCity).Value.ToString().Trim();
                        address.State = rds.Fields.Item(AvataxSettings.AddressUdfState).Value.ToString().Trim();
                        address.Country = rds.Fields.Item(AvataxSettings.AddressUdfCountry).Value.ToString().Trim();
                        address.ZipCode = rds.Fields.Item(AvataxSettings.AddressUdfZip).Value.ToString().Trim();
                        address.AddressType = SapAddress.AddressTypeEnum.ShipTo;
                        result.SetSucceed(address);
                        return result;
                    }
                }

                Error.DebugLog($"Inside path 3");

                // The document address is read from the first row of the address table chosen by
                // object type.
                sql = String.Format(Globals.dbRes.GetString("ShipToFromDocument"), table, docEntry);

                rds.DoQuery(sql);
                address.Street = rds.Fields.Item("StreetS").Value.ToString().Trim();
                address.City = rds.Fields.Item("CityS").Value.ToString().Trim();
                address.State = rds.Fields.Item("StateS").Value.ToString().Trim();
                address.Country = rds.Fields.Item("CountryS").Value.ToString().Trim();
                address.ZipCode = rds.Fields.Item("ZipCodeS").Value.ToString().Trim();
                address.AddressType = SapAddress.AddressTypeEnum.ShipTo;
                Error.DebugLog($"{sql}");

                Error.DebugLog($"Country {address.Country}. ZipCode {address.ZipCode}");

                // Both country and zip must be empty to trigger the fallback; either one present
                // keeps this document's address.
                if (string.IsNullOrEmpty(address.Country) && string.IsNullOrEmpty(address.ZipCode))
                {
                    // The freight line is found by its table, the document entry and the line
                    // number, to read where it was copied from.
                    sql = String.Format(Globals.dbRes.GetString("FreightLineGetBaseRef"), baseTable, docEntry, freightLine);
                    rds.DoQuery(sql);
                    // A BaseType above zero means the freight line was copied from another
                    // document, so the method calls itself with the base entry, base type and base
                    // line number; each level gets and releases its own recordset. The chain stops
                    // at a document whose address has a country or zip, or whose freight line has
                    // no base, and that level returns its address even when it is still empty.
                    if (Convert.ToInt32(rds.Fields.Item("BaseType").Value.ToString().Trim()) > 0) return ShipToFromDocumentFreight(
                        Convert.ToInt32(rds.Fields.Item("BaseAbsEnt").Value.ToString().Trim())
                        , Convert.ToInt32(rds.Fields.Item("BaseType").Value.ToString().Trim())
                        , Convert.ToInt32(rds.Fields.Item("BaseLnNum").Value.ToString().Trim())
                    );
                }

                Error.DebugLog($"Returning Street {address.Street}. City {address.City}. Zip {address.ZipCode}. Country {address.Country}");
                result.SetSucceed(address);
                return result;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                result.SetFailed(ex);
                return result;
            }
            finally
            {
                Globals.ReleaseObject(rds);
            }
        }
        /// <summary>
        /// Reads one column of a business partner address row chosen by card code, address name and
        /// address type. The card code and address name must not be null, because Replace is called
        /// on them directly, while a null type stays null. No row is a failed result naming the
        /// address and card code.
        /// </summary>
        public static FunctionResult BpAddressGetField(string cardCode, string address, string adressType, string field)
        {
            var result = new FunctionResult();

            var add = new AddressLocationInfo();
            Recordset rds = null;

            try
            {
                rds = Globals.SBOCompany.GetBusinessObject(BoObjectTypes.BoRecordset) as Recordset;

                string sql = String.Format(Globals.dbRes.GetString("BPAddressGetField"), field, cardCode.Replace("'", "''"), address.Replace("'", "''"), adressType?.Replace("'", "''"));

                rds.DoQuery(sql);
                if (rds.RecordCount > 0)
                {
                    result.SetSucceed(rds.Fields.Item(0).Value.ToString().Trim());
                }
                else
                {
                    result.SetFailed($"Address {address} not found for BP Code {cardCode}");
                }

                return result;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                result.SetFailed(ex);
                return result;
            }
            finally
            {
                Globals.ReleaseObject(rds);
            }
        }

        /// <summary>
        /// Like ShipToGet, but also copies entity use, exemption number and the exempt flag, does
        /// not read drop-ship or the tax code override, and reports a missing address as success
        /// with a null payload rather than a failure, so callers have to check the payload.
        /// </summary>
        public static FunctionResult ShipToGetAsSAPAddress(string cardCode, string shipToCode)
        {
            var result = new FunctionResult();

            var address = new SapAddress();
            Recordset rds = null;
            double lat = 0;
            double lon = 0;

            try
            {
                rds = Globals.SBOCompany.GetBusinessObject(BoObjectTypes.BoRecordset) as Recordset;

                string sql = String.Format(Globals.dbRes.GetString("ShipToGet"), cardCode.Replace("'", "''"), shipToCode.Replace("'", "''"));

                rds.DoQuery(sql);
                if (rds.RecordCount > 0)
                {
                    address.Street = rds.Fields.Item("Street").Value.ToString().Trim();
                    address.City = rds.Fields.Item("City").Value.ToString().Trim();
                    address.State = rds.Fields.Item("State").Value.ToString().Trim();
                    address.Country = rds.Fields.Item("Country").Value.ToString().Trim();
                    address.ZipCode = rds.Fields.Item("ZipCode").Value.ToString().Trim();
                    if (AvataxSettings.SendGeoCoordinatesInAllTrx || (string.IsNullOrEmpty(address.Street) && string.IsNullOrEmpty(address.ZipCode)))
                    {
                        if (double.TryParse(rds.Fields.Item("U_VALRABEX_LAT").Value.ToString().Trim(), out lat) && double.TryParse(rds.Fields.Item("U_VALRABEX_LON").Value.ToString().Trim(), out lon))
                        {
                            if (lat != 0 && lon != 0)
                            {
                                address.Latitude = Convert.ToDecimal(lat);
                                address.Longitude = Convert.ToDecimal(lon);
                            }
                        }
                    }
                    // Entity use and exemption fields are copied after coordinates, and the exempt
                    // flag again treats every value except NO as exempt.
                    address.EntityUse = rds.Fields.Item("EUCode").Value.ToString().Trim();
                    address.ExemptionNo = rds.Fields.Item("U_VALRABEX_ADDEXCODE").Value.ToString().Trim();
                    if (rds.Fields.Item("U_VALRABEX_EXEMPT").Value.ToString().Trim().ToUpper() == "NO") address.Exempt = false; else address.Exempt = true;
                    result.SetSucceed(address);
                }
                else result.SetSucceed(null);

                return result;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                result.SetFailed(ex);
                return result;
            }
            finally
            {
                Globals.ReleaseObject(rds);
            }
        }

        /// <summary>
        /// Bill-to counterpart of ShipToGetAsSAPAddress using the BillToGet template with the
        /// pay-to code, with the same coordinate and exemption rules. Unlike the ship-to version, a
        /// missing row is a failed result.
        /// </summary>
        public static FunctionResult BillToGetAsSAPAddress(string cardCode, string payToCode)
        {
            var result = new FunctionResult();

            var address = new SapAddress();
            Recordset rds = null;
            double lat = 0;
            double lon = 0;

            try
            {
                rds = Globals.SBOCompany.GetBusinessObject(BoObjectTypes.BoRecordset) as Recordset;

                string sql = String.Format(Globals.dbRes.GetString("BillToGet"), cardCode.Replace("'", "''"), payToCode.Replace("'", "''"));

                rds.DoQuery(sql);
                if (rds.RecordCount > 0)
                {
                    address.Street = rds.Fields.Item("Street").Value.ToString().Trim();
                    address.City = rds.Fields.Item("City").Value.ToString().Trim();
                    address.State = rds.Fields.Item("State").Value.ToString().Trim();
                    address.Country = rds.Fields.Item("Country").Value.ToString().Trim();
                    address.ZipCode = rds.Fields.Item("ZipCode").Value.ToString().Trim();
                    if (AvataxSettings.SendGeoCoordinatesInAllTrx || (string.IsNullOrEmpty(address.Street) && string.IsNullOrEmpty(address.ZipCode)))
                    {
                        if (double.TryParse(rds.Fields.Item("U_VALRABEX_LAT").Value.ToString().Trim(), out lat) && double.TryParse(rds.Fields.Item("U_VALRABEX_LON").Value.ToString().Trim(), out lon))
                        {
                            if (lat != 0 && lon != 0)
                            {
                                address.Latitude = Convert.ToDecimal(lat);
                                address.Longitude = Convert.ToDecimal(lon);
                            }
                        }
                    }
                    address.EntityUse = rds.Fields.Item("EUCode").Value.ToString().Trim();
                    address.ExemptionNo = rds.Fields.Item("U_VALRABEX_ADDEXCODE").Value.ToString().Trim();
                    if (rds.Fields.Item("U_VALRABEX_EXEMPT").Value.ToString().Trim().ToUpper() == "NO") address.Exempt = false; else address.Exempt = true;

                    result.SetSucceed(address);
                }
                else
                {
                    result.SetFailed($"BillTo {payToCode} not found for BP Code {cardCode}");
                }

                return result;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                result.SetFailed(ex);
                return result;
            }
            finally
            {
                Globals.ReleaseObject(rds);
            }
        }

        /// <summary>
        /// Returns the ISO code of an SAP currency code. An unknown currency succeeds with an empty
        /// string rather than failing, and a null code stays null through the ?. operator.
        /// </summary>
        public static FunctionResult IsoCurrencyCodeGet(string currencyCode)
        {
            var result = new FunctionResult();

            Recordset rds = null;

            try
            {
                rds = Globals.SBOCompany.GetBusinessObject(BoObjectTypes.BoRecordset) as Recordset;

                string sql = String.Format(Globals.dbRes.GetString("IsoCurrencyCodeGet"), currencyCode?.Replace("'", "''"));

                rds.DoQuery(sql);
                if (rds.RecordCount > 0)
                {
                    result.SetSucceed(rds.Fields.Item("ISOCurrCod").Value.ToString().Trim());
                }
                else
                {
                    result.SetSucceed("");
                }

                return result;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                result.SetFailed(ex);
                return result;
            }
            finally
            {
                Globals.ReleaseObject(rds);
            }
        }

        /// <summary>
        /// Runs the payment date template for a document entry and type and returns the raw
        /// first-column value; no row is a success with a null payload.
        /// </summary>
        public static FunctionResult DocumentGetPaymentDate(int docEntry, int docType)
        {
            var result = new FunctionResult();

            Recordset rds = null;

            try
            {
                rds = Globals.SBOCompany.GetBusinessObject(BoObjectTypes.BoRecordset) as Recordset;

                string sql = String.Format(Globals.dbRes.GetString("DocumentPaymentDateGet"), docEntry, docType);

                rds.DoQuery(sql);
                if (rds.RecordCount > 0)
                {
                    result.SetSucceed(rds.Fields.Item(0).Value);
                }
                else
                {
                    result.SetSucceed(null);
                }

                return result;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                result.SetFailed(ex);
                return result;
            }
            finally
            {
                Globals.ReleaseObject(rds);
            }
        }

        /// <summary>
        /// Returns the raw first-column value for a down payment's open amount, or a boxed int 0
        /// when no row comes back, so the payload's runtime type can differ between the two cases.
        /// </summary>
        public static FunctionResult DownPaymentGetOpenAmount(int docEntry)
        {
            var result = new FunctionResult();

            Recordset rds = null;

            try
            {
                rds = Globals.SBOCompany.GetBusinessObject(BoObjectTypes.BoRecordset) as Recordset;

                string sql = String.Format(Globals.dbRes.GetString("DownPaymentGetOpenAmount"), docEntry);

                rds.DoQuery(sql);
                if (rds.RecordCount > 0)
                {
                    result.SetSucceed(rds.Fields.Item(0).Value);
                }
                else
                {
                    result.SetSucceed(0);
                }

                return result;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                result.SetFailed(ex);
                return result;
            }
            finally
            {
                Globals.ReleaseObject(rds);
            }
        }

        /// <summary>
        /// Reads the format code of the tax account configured for service-type documents; no row
        /// is a failed result with a fixed message.
        /// </summary>
        public static FunctionResult AccountServiceTaxFormatCodeGet()
        {
            var result = new FunctionResult();

            Recordset rds = null;

            try
            {
                rds = Globals.SBOCompany.GetBusinessObject(BoObjectTypes.BoRecordset) as Recordset;

                string sql = String.Format(Globals.dbRes.GetString("SettingsGetServiceAccountFormatCode"));

                rds.DoQuery(sql);
                if (rds.RecordCount > 0)
                {
                    result.SetSucceed(rds.Fields.Item(0).Value.ToString().Trim());
                }
                else
                {
                    result.SetFailed("Tax account not defined for sevice type documents in Avatax settings");
                }

                return result;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                result.SetFailed(ex);
                return result;
            }
            finally
            {
                Globals.ReleaseObject(rds);
            }
        }

        /// <summary>
        /// Reads one business partner column by name, formatted in as given, and returns the first
        /// row's trimmed value without a row-count check. On any error it logs and returns the card
        /// code itself, so the fallback is the input rather than an empty string.
        /// </summary>
        public static string BpGetField(string field, string cardCode)
        {
            var result = new FunctionResult();

            Recordset rds = null;

            try
            {
                rds = Globals.SBOCompany.GetBusinessObject(BoObjectTypes.BoRecordset) as Recordset;

                string sql = String.Format(Globals.dbRes.GetString("OCRDGetField"), field, cardCode.Replace("'", "''"));

                rds.DoQuery(sql);
                return rds.Fields.Item(0).Value.ToString().Trim();
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                result.SetFailed(ex);
                return cardCode;
            }
            finally
            {
                Globals.ReleaseObject(rds);
            }

        }

        /// <summary>
        /// Returns a BusinessPartnerModel with the partner's address, default ship-to, default
        /// bill-to and name. An unknown partner or an error both give a model with default values,
        /// never null.
        /// </summary>
        public static BusinessPartnerModel BusinessPartnerGet(string cardCode)
        {
            Recordset rds = null;
            var bpModel = new BusinessPartnerModel();

            try
            {
                rds = Globals.SBOCompany.GetBusinessObject(BoObjectTypes.BoRecordset) as Recordset;

                string sql = string.Format(Globals.dbRes.GetString("BusinessPartnerGet"), cardCode?.Replace("'", "''"));

                rds.DoQuery(sql);

                if (rds.RecordCount > 0)
                {
                    bpModel.Address = rds.Fields.Item("Address").Value.ToString().Trim();
                    // Address2 is always set to an empty string when a row is found; no column is
                    // read for it.
                    bpModel.Address2 = "";
                    bpModel.ShipToDef = rds.Fields.Item("ShipToDef").Value.ToString().Trim();
                    bpModel.BillToDef = rds.Fields.Item("BillToDef").Value.ToString().Trim();
                    bpModel.CardName = rds.Fields.Item("CardName").Value.ToString().Trim();
                }

                return bpModel;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                return bpModel;
            }
            finally
            {
                Globals.ReleaseObject(rds);
            }
        }

        /// <summary>
        /// Copies the extra days and months of the document's payment terms and maps SAP's due-date
        /// start type onto the model's enum. Example: ExtraMonth 1, ExtraDays 15 and pdt_MonthEnd
        /// give ExtraMonths 1, ExtraDays 15 and StartFrom MonthEnd. A start type outside the four
        /// cases leaves StartFrom at its default.
        /// </summary>
        public static PaymentTermsModel PaymentTermsGet(Documents doc)
        {
            var result = new PaymentTermsModel();

            try
            {
                result.ExtraDays = doc.ExtraDays;
                result.ExtraMonths = doc.ExtraMonth;
                switch (doc.StartFrom)
                {
                    case BoPayTermDueTypes.pdt_None:
                        result.StartFrom = PaymentTermsModel.StartFromEnum.SameDate;
                        break;
                    case BoPayTermDueTypes.pdt_MonthStart:
                        result.StartFrom = PaymentTermsModel.StartFromEnum.MonthBeginning;
                        break;
                    case BoPayTermDueTypes.pdt_HalfMonth:
                        result.StartFrom = PaymentTermsModel.StartFromEnum.MidMonth;
                        break;
                    case BoPayTermDueTypes.pdt_MonthEnd:
                        result.StartFrom = PaymentTermsModel.StartFromEnum.MonthEnd;
                        break;
                }

                return result;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                return result;
            }
        }

        /// <summary>
        /// Returns a map from property group code to group name.
        /// </summary>
        public static Dictionary<string, string> BPPropertiesNamesGet()
        {
            Recordset rds = null;
            var result = new Dictionary<string, string>();

            try
            {
                rds = Globals.SBOCompany.GetBusinessObject(BoObjectTypes.BoRecordset) as Recordset;

                string sql = string.Format(Globals.dbRes.GetString("BPPropertiesNamesGet"));

                rds.DoQuery(sql);

                while (!rds.EoF)
                {
                    // Dictionary.Add throws on a repeated code, which ends the loop; the catch
                    // then returns the entries added so far.
                    result.Add(rds.Fields.Item("GroupCode").Value.ToString().Trim(), rds.Fields.Item("GroupName").Value.ToString().Trim());
                    rds.MoveNext();
                }

                return result;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                return result;
            }
            finally
            {
                Globals.ReleaseObject(rds);
            }
        }

        /// <summary>
        /// Loads a business partner's name, exemption number, tax id and VAT status into a SapBP.
        /// No row is a failed result naming the card code.
        /// </summary>
        public static FunctionResult SAPBpGet(string cardCode)
        {
            var result = new FunctionResult();

            var data = new SapBP();
            Recordset rds = null;

            try
            {
                rds = Globals.SBOCompany.GetBusinessObject(BoObjectTypes.BoRecordset) as Recordset;

                string sql = String.Format(Globals.dbRes.GetString("SapBpGet"), cardCode.Replace("'", "''"));

                rds.DoQuery(sql);
                if (rds.RecordCount < 1)
                {
                    result.SetFailed($"Business Partner {cardCode} not found");
                    return result;
                }

                // CardCode is taken from the argument, not from the row, so it keeps the caller's
                // spelling.
                data.CardCode = cardCode;
                data.CardName = rds.Fields.Item("CardName").Value.ToString().Trim();
                data.ExemptNo = rds.Fields.Item("ExemptNo").Value.ToString().Trim();
                // The tax id column is named by BusinessPartnerIdNoField, so that setting must
                // name a column the SapBpGet template returns; otherwise the lookup throws and the
                // result is failed.
                data.VATId = rds.Fields.Item(AvataxSettings.BusinessPartnerIdNoField).Value.ToString().Trim();
                data.VATStatus = rds.Fields.Item("VATStatus").Value.ToString().Trim().ToUpper();

                result.SetSucceed(data);
                return result;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                result.SetFailed(ex);
                return result;
            }
            finally
            {
                Globals.ReleaseObject(rds);
            }
        }

        /// <summary>
        /// Parses an eight-character yyyyMMdd string: characters 0-3 give the year, 4-5 the month
        /// and 6-7 the day, and anything after the eighth character is ignored. A shorter string, a
        /// non-numeric part or an impossible month or day throws and becomes a failed result.
        /// </summary>
        public static FunctionResult SAPParseDateString(string sapDate)
        {
            var result = new FunctionResult();
            try
            {
                var date = new DateTime(
                    Convert.ToInt32(sapDate.Substring(0, 4)),
                    Convert.ToInt32(sapDate.Substring(4, 2)),
                    Convert.ToInt32(sapDate.Substring(6, 2))
                    );
                result.SetSucceed(date);
                return result;

            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                result.SetFailed(ex);
                return result;
            }
        }

        /// <summary>
        /// Warehouse address lookup that follows the same optional-recordset ownership rule as
        /// ItemGetTaxInfo: a recordset passed in is reused and left for the caller to release.
        /// Block goes into line2, and no row is a failed result naming the warehouse.
        /// </summary>
        public static FunctionResult WhseAddressLocationGet(string whseCode, Recordset rds = null)
        {
            var result = new FunctionResult();

            var address = new Avalara.AvaTax.RestClient.AddressLocationInfo();
            bool doRelease = rds == null;
            double lat = 0;
            double lon = 0;

            try
            {
                if (rds == null) rds = Globals.SBOCompany.GetBusinessObject(BoObjectTypes.BoRecordset) as Recordset;

                string sql = String.Format(Globals.dbRes.GetString("WhseAddressGet"), whseCode?.Replace("'", "''"));

                rds.DoQuery(sql);

                if (rds.RecordCount > 0)
                {
                    address.line1 = rds.Fields.Item("Street").Value.ToString().Trim();
                    address.line2 = rds.Fields.Item("Block").Value.ToString().Trim();
                    address.city = rds.Fields.Item("City").Value.ToString().Trim();
                    address.region = rds.Fields.Item("State").Value.ToString().Trim();
                    address.country = rds.Fields.Item("Country").Value.ToString().Trim();
                    address.postalCode = rds.Fields.Item("ZipCode").Value.ToString().Trim();
                    // Coordinates follow the ship-to rules: considered when configured for all
                    // transactions or when line1 and postal code are both empty, set only when
                    // both parse and neither is zero, and stored as nullable decimals.
                    if (AvataxSettings.SendGeoCoordinatesInAllTrx || (string.IsNullOrEmpty(address.line1) && string.IsNullOrEmpty(address.postalCode)))
                    {
                        if (double.TryParse(rds.Fields.Item("U_VALRABEX_LAT").Value.ToString().Trim(), out lat) && double.TryParse(rds.Fields.Item("U_VALRABEX_LON").Value.ToString().Trim(), out lon))
                        {
                            if (lat != 0 && lon != 0)
                            {
                                address.latitude = new Nullable<decimal>(Convert.ToDecimal(lat));
                                address.longitude = new Nullable<decimal>(Convert.ToDecimal(lon));
                            }
                        }
                    }
                    result.SetSucceed(address);
                }
                else
                {
                    result.SetFailed($"Address not found for Warehouse {whseCode}");
                }

                return result;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                result.SetFailed(ex);
                return result;
            }
            finally
            {
                if (doRelease) Globals.ReleaseObject(rds);
            }
        }

        /// <summary>
        /// True when any excluded freight has this code, compared case-insensitively by
        /// lower-casing both sides. FreighsToExclude has to be filled before this runs, and a null
        /// freightCode throws to the caller since there is no catch.
        /// </summary>
        public static bool FreightCodeMustExclude(string freightCode)
        {
            return (AvataxSettings.FreighsToExclude.Where(x => x.ExpnsCode.ToLower() == freightCode.ToLower()).Count() > 0);
        }

        /// <summary>
        /// Same check against expense names instead of codes.
        /// </summary>
        public static bool FreightNameMustExclude(string freightName)
        {
            return (AvataxSettings.FreighsToExclude.Where(x => x.ExpnsName.ToLower() == freightName.ToLower()).Count() > 0);
        }

        /// <summary>
        /// Turns a document object type into a document type label; types other than the seven
        /// listed give an empty string.
        /// </summary>
        public static string SapGetDocTypeStr(BoObjectTypes docObjectCode)
        {
            try
            {
                switch (docObjectCode)
                {
                    case BoObjectTypes.oInvoices: return "ARInvoice";
                    case BoObjectTypes.oDeliveryNotes: return "DeliveryNote";
                    case BoObjectTypes.oOrders: return "SalesOrder";
                    case BoObjectTypes.oQuotations: return "SalesQuotation";
                    case BoObjectTypes.oCreditNotes: return "ARCreditMemo";
                    case BoObjectTypes.oReturns: return "Return";
                    case BoObjectTypes.oDownPayments: return "ARDownPayment";
                    default: return "";
                }
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                return "";
            }
        }

        /// <summary>
        /// Same mapping keyed by the enum member name as text, for example oInvoices gives
        /// ARInvoice; matching is case-sensitive and a null or unknown name gives an empty string.
        /// </summary>
        public static string SapGetDocTypeStr(string docObjectCode)
        {
            try
            {
                switch (docObjectCode)
                {
                    case "oInvoices": return "ARInvoice";
                    case "oDeliveryNotes": return "DeliveryNote";
                    case "oOrders": return "SalesOrder";
                    case "oQuotations": return "SalesQuotation";
                    case "oCreditNotes": return "ARCreditMemo";
                    case "oReturns": return "Return";
                    case "oDownPayments": return "ARDownPayment";
                    default: return "";
                }
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                return "";
            }
        }

        /// <summary>
        /// Turns the enum member name into the numeric SAP object type by casting the enum value;
        /// unknown or null names give 0.
        /// </summary>
        public static int SapGetDocTypeInt(string docObjectCode)
        {
            try
            {
                switch (docObjectCode)
                {
                    case "oInvoices": return (int)BoObjectTypes.oInvoices;
                    case "oDeliveryNotes": return (int)BoObjectTypes.oDeliveryNotes;
                    case "oOrders": return (int)BoObjectTypes.oOrders;
                    case "oQuotations": return (int)BoObjectTypes.oQuotations;
                    case "oCreditNotes": return (int)BoObjectTypes.oCreditNotes;
                    case "oReturns": return (int)BoObjectTypes.oReturns;
                    case "oDownPayments": return (int)BoObjectTypes.oDownPayments;
                    default: return 0;
                }
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                return 0;
            }
        }

        /// <summary>
        /// Formats a number the way SAP shows prices, using price precision through
        /// SBObob.Format_MoneyToString, and returns the text of the first field of the recordset
        /// that call produces. Errors give an empty string.
        /// </summary>
        public static string ToSAPPrice(double val)
        {
            Recordset rds = null;
            SBObob sbob = null;

            try
            {
                rds = Globals.SBOCompany.GetBusinessObject(BoObjectTypes.BoRecordset) as Recordset;
                sbob = Globals.SBOCompany.GetBusinessObject(BoObjectTypes.BoBridge) as SBObob;

                rds = sbob.Format_MoneyToString(val, BoMoneyPrecisionTypes.mpt_Price);

                return rds.Fields.Item(0).Value.ToString();
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                return "";
            }
            finally
            {
                Globals.ReleaseObject(rds);
                Globals.ReleaseObject(sbob);
            }
        }

        public static string ToSAPPrice(decimal? val)
        {
            Recordset rds = null;
            SBObob sbob = null;

            try
            {
                rds = Globals.SBOCompany.GetBusinessObject(BoObjectTypes.BoRecordset) as Recordset;
                sbob = Globals.SBOCompany.GetBusinessObject(BoObjectTypes.BoBridge) as SBObob;

                rds = sbob.Format_MoneyToString(Convert.ToDouble(val), BoMoneyPrecisionTypes.mpt_Price);

                return rds.Fields.Item(0).Value.ToString();
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                return "";
            }
            finally
            {
                Globals.ReleaseObject(rds);
                Globals.ReleaseObject(sbob);
            }
        }

        /// <summary>
        /// Same formatting with rate precision instead of price precision.
        /// </summary>
        public static string ToSAPRate(double val)
        {
            Recordset rds = null;
            SBObob sbob = null;

            try
            {
                rds = Globals.SBOCompany.GetBusinessObject(BoObjectTypes.BoRecordset) as Recordset;
                sbob = Globals.SBOCompany.GetBusinessObject(BoObjectTypes.BoBridge) as SBObob;

                rds = sbob.Format_MoneyToString(val, BoMoneyPrecisionTypes.mpt_Rate);

                return rds.Fields.Item(0).Value.ToString();
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                return "";
            }
            finally
            {
                Globals.ReleaseObject(rds);
                Globals.ReleaseObject(sbob);
            }
        }

        /// <summary>
        /// Nullable rate overload; as with ToSAPPrice, null formats like zero.
        /// </summary>
        public static string ToSAPRate(decimal? val)
        {
            Recordset rds = null;
            SBObob sbob = null;

            try
            {
                rds = Globals.SBOCompany.GetBusinessObject(BoObjectTypes.BoRecordset) as Recordset;
                sbob = Globals.SBOCompany.GetBusinessObject(BoObjectTypes.BoBridge) as SBObob;

                rds = sbob.Format_MoneyToString(Convert.ToDouble(val), BoMoneyPrecisionTypes.mpt_Rate);

                return rds.Fields.Item(0).Value.ToString();
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                return "";
            }
            finally
            {
                Globals.ReleaseObject(rds);
                Globals.ReleaseObject(sbob);
            }
        }

        /// <summary>
        /// Converts SAP-formatted numeric text to decimal: removes the thousands separator, both
        /// currency symbols and an optional extra string, treats empty text as zero, and swaps
        /// SAP's decimal separator for the current culture's before parsing. Example: with comma
        /// thousands, dot decimals and local currency USD, "USD 1,234.50" becomes "1234.50" and
        /// parses as 1234.5 under a dot culture. A null str throws.
        /// </summary>
        public static decimal SapStringToDecimal(string str, string clearStr = "")
        {
            str = str.Replace(Globals.SapThousandsSeparator, "").Replace(Globals.SapLocalCurrency, "").Replace(Globals.SapSystemCurrency, "").Trim();
            // The extra string is removed only when it is non-empty, since Replace rejects an
            // empty search value.
            if (clearStr.Length > 0) str = str.Replace(clearStr, "").Trim();

            // Text left empty after stripping parses as 0 instead of throwing.
            if (str == "") str = "0";

            // Only the decimal separator is swapped; a minus sign and any other characters are
            // left to Convert.ToDecimal, which throws on what it cannot read.
            return Convert.ToDecimal(str.Replace(Globals.SapDecimalSeparator, System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator));
        }

        /// <summary>
        /// Formats a date as yyyyMMdd, the form SAPParseDateString reads back; month 3 and day 7
        /// become 03 and 07, and the time part is dropped.
        /// </summary>
        public static string ToSAPDate(DateTime val)
        {
            try
            {
                return val.Year.ToString("0000") + val.Month.ToString("00") + val.Day.ToString("00");
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                return "";
            }
        }

        /// <summary>
        /// Doubles each single quote so the value can sit inside a quoted SQL literal; a'b becomes
        /// a''b. A null string throws.
        /// </summary>
        public static string SqlEscape(string str)
        {
            return str.Replace("'", "''");
        }
    }
}
