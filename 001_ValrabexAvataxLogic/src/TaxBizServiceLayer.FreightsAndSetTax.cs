/*
 * Turns a SAP document's additional expenses (freights) into lines of an AvaTax
 * CreateTransactionModel, and writes the calculated tax back into the same document JSON.
 * DocLineMustProcess filters document lines by tax code. TaxRequestLoadBodyLinesFreight adds one
 * line-level expense and TaxRequestLoadFreights adds the document-level expenses, so both append
 * to the same req.lines list. Each new line's number comes from the list's current count, so the
 * order in which lines are added sets the numbering. SetTaxToDocument writes the tax UDFs and then
 * applies the tax in the way the Avalara mode selects; TaxResultSetAsLineItem is one of those
 * ways. Freight definitions come from Cache.cachedFreights, and warehouse addresses are kept in
 * Cache.cachedWarehouses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Avalara.AvaTax.RestClient;
using Valrabex.Common;
using Valrabex.AvataxLogic.Models;

namespace Valrabex.AvataxLogic
{
    public static partial class TaxBizServiceLayer
    {
        /// <summary>
        /// Returns true when validation is off, when the line's own tax code matches the active
        /// Avalara code or the exempt code, or when any of its line expenses has a nonzero code and
        /// total and carries one of those codes. All comparisons ignore case. Any exception is
        /// logged and the line is treated as not to be processed.
        /// </summary>
        private static bool DocLineMustProcess(JToken line, bool validateHasAvatax)
        {
            if (!validateHasAvatax) return true;

            string taxField;
            // ExternalTax mode expects ExternalTaxCode and every other mode expects AvataxTaxCode.
            // The value is lowercased so the comparisons below ignore case.
            string avalaraTaxCode = (AvataxSettings.AvataxMode == AvataxSettings.AvataxModeType.ExternalTax) ? AvataxSettings.ExternalTaxCode.ToLower() : AvataxSettings.AvataxTaxCode.ToLower();

            // European localization keeps the tax code in VatGroup and the others keep it in
            // TaxCode; TaxRequestLoadFreights makes the same choice.
            if (Globals.SapCompanyLocalization == Globals.CompanyLocalization.EUROPE)
                taxField = "VatGroup";
            else
                taxField = "TaxCode";

            // A line whose own code matches is processed without looking at its expenses.
            if (line[taxField].ToString().ToLower() == avalaraTaxCode || line[taxField].ToString().ToLower() == AvataxSettings.AvataxExemptTaxCode.ToLower())
                return true;

            FunctionResult result = new FunctionResult();

            try
            {
                // If DocumentLineAdditionalExpenses is absent, addLines is null, the Where call
                // throws, and the catch returns false.
                JArray addLines = line["DocumentLineAdditionalExpenses"] as JArray;
                // Expense tax fields are lowercased like avalaraTaxCode, so a match here does not
                // depend on the stored case.
                int itemCount = addLines.Where(x => x["ExpenseCode"].ToString() != "0" && x["LineTotal"].ToString() != "0" && (x[taxField].ToString().ToLower() == avalaraTaxCode || x[taxField].ToString().ToLower() == AvataxSettings.AvataxExemptTaxCode.ToLower())).Count();
                // A single qualifying expense is enough to send the line.
                if (itemCount > 0)
                    return true;
                else
                    return false;
            }
            catch (Exception ex)
            {
                // The caller receives only the bool, so a failure here just means the line is
                // skipped.
                Globals.LogError(ex, true);
                result.SetFailed(ex);
                return false;
            }
        }

        /// <summary>
        /// Appends one line-level expense to req as its own tax line. It returns success without
        /// adding anything when the code is empty, the total is not positive, the code is excluded,
        /// or the tax code is neither the active code nor the exempt code. The markup is applied to
        /// the amount; for example, a total of 50 with a 10 percent markup gives 50 + 50*10/100 =
        /// 55.
        /// </summary>
        private static FunctionResult TaxRequestLoadBodyLinesFreight(ref CreateTransactionModel req, int docLineNum, int freightNum, string freightCode, decimal freightTotal, string freightTaxCode, string avalaraTaxCode, bool isNegative, AddressLocationInfo shipFrom, AddressLocationInfo shipTo, decimal amountMarkUpPercentage, bool taxIncluded)
        {
            int qty = 1;
            int qtyNeg = -1;


            FunctionResult result = new FunctionResult();
            try
            {
                result.SetSucceed();

                // This early return still reports success, so the caller moves on to its next
                // expense.
                if (freightCode == "" || freightTotal <= 0 || Data.FreightCodeMustExclude(freightCode))
                    return result;

                // Both sides are lowercased here, so avalaraTaxCode matches whatever case the
                // caller passed.
                if (avalaraTaxCode.ToLower() != freightTaxCode.ToLower() && AvataxSettings.AvataxExemptTaxCode.ToLower() != freightTaxCode.ToLower())
                    return result;

                // The lookup ignores case. If no cached freight has this code, freight is null,
                // the next property access throws, and the catch returns failure.
                AdditionalExpenseModel freight = Cache.cachedFreights.Where(x => x.ExpnsCode.ToLower() == freightCode.ToLower()).FirstOrDefault();

                LineItemModel line = new LineItemModel();
                // Numbers run from 1 in the order lines are added; the first line in an empty list
                // gets "1".
                line.number = Convert.ToString(req.lines.Count() + 1);
                line.itemCode = freight.ExpnsName;
                line.amount = freightTotal;
                line.addresses = new AddressesModel();
                line.addresses.shipFrom = shipFrom;
                line.addresses.shipTo = shipTo;
                line.quantity = qty;
                line.discounted = AvataxSettings.FreightDiscountLine;
                line.ref1 = freightCode;
                // The reference records the document line and the expense position; for example,
                // docLineNum 3 and freightNum 2 give "LineAddExp3.2".
                line.ref2 = "LineAddExp" + docLineNum.ToString() + "." + freightNum.ToString();
                line.taxIncluded = taxIncluded;
                line.customerUsageType = req.customerUsageType;
                // The markup is added after the raw total is set, so the percentage applies to
                // freightTotal itself.
                line.amount += (line.amount * amountMarkUpPercentage) / 100;
                // Negative documents keep a positive amount and carry the sign in the quantity,
                // -1.
                if (isNegative) line.quantity = qtyNeg;

                // The tax code here always comes from the cached freight definition;
                // document-level freights also honour an override field.
                line.taxCode = freight.TaxCode;

                // The exempt tax code marks the line with a fixed exemption code text.
                if (AvataxSettings.AvataxExemptTaxCode.ToLower() == freightTaxCode.ToLower())
                    line.exemptionCode = "Exempt TaxCode";

                req.lines.Add(line);

                result.SetSucceed();

            }
            catch (Exception ex)
            {

                Globals.LogError(ex, true);
                result.SetFailed(ex);
            }
            return result;
        }

        /// <summary>
        /// Appends each document-level additional expense to req.lines. For each one it filters out
        /// unwanted expenses, picks the amount and tax code, works out the ship-to and ship-from
        /// addresses, and sets the quantity sign. A failed data-service call returns that failing
        /// result at once, and lines already appended stay in req.
        /// </summary>
        private static async Task<FunctionResult> TaxRequestLoadFreights(CreateTransactionModel req, bool cancelInvoice, JObject docJson)
        {
            int qtyNeg = -1;
            int qty = 1;

            FunctionResult result = new FunctionResult();
            try
            {

                // The same code choice as in DocLineMustProcess.
                string avalaraTaxCode = (AvataxSettings.AvataxMode == AvataxSettings.AvataxModeType.ExternalTax) ? AvataxSettings.ExternalTaxCode.ToLower() : AvataxSettings.AvataxTaxCode.ToLower();

                string taxField;
                if (Globals.SapCompanyLocalization == Globals.CompanyLocalization.EUROPE)
                    taxField = "VatGroup";
                else
                    taxField = "TaxCode";

                // Only "Y", after trimming and upper-casing, counts as tax-included; if the field
                // is missing, the exception is caught as a failure.
                bool taxIncluded = (docJson["U_VALRABEX_TAXINCL"].ToString().ToUpper().Trim() == "Y" ? true : false);

                // The document is negative for an invoice sent as a return invoice, for a credit
                // note that is not a cancellation, for any return order, and for a sales invoice
                // being cancelled. A credit note with cancelInvoice set therefore stays positive.
                bool isNegative = false;
                if ((docJson["DocObjectCode"].ToString() == "oInvoices" && req.type == DocumentType.ReturnInvoice)
                    || (docJson["DocObjectCode"].ToString() == "oCreditNotes" && !cancelInvoice) || (req.type == DocumentType.ReturnOrder) || (req.type == DocumentType.SalesInvoice && cancelInvoice)) isNegative = true;

                string fieldTotal = "LineTotal";
                string fieldTotalFC = "LineTotalFC";


                JArray expenses = docJson["DocumentAdditionalExpenses"] as JArray;

                foreach (JToken expense in expenses)
                {
                    // Excluded freight codes are dropped before any total or lookup work.
                    if (Data.FreightCodeMustExclude(expense["ExpenseCode"].ToString()))
                        continue;

                    // Expenses whose totals read as "0" are skipped.
                    if ((expense[fieldTotal] != null && expense[fieldTotal].Type != JTokenType.Null && expense[fieldTotal].ToString() == "0") || (expense[fieldTotalFC] != null && expense[fieldTotalFC].Type != JTokenType.Null && expense[fieldTotalFC].ToString() == "0" && expense[fieldTotal].ToString() == "0"))
                        continue;


                    // An expense with no tax field still passes; only a present code that matches
                    // neither the active nor the exempt code skips it.
                    if (expense[taxField] != null && expense[taxField].ToString().ToLower() != avalaraTaxCode && expense[taxField].ToString().ToLower() != AvataxSettings.AvataxExemptTaxCode.ToLower())
                        continue;

                    // If the cache holds no match, freight is null and the next line throws, which
                    // the catch turns into a failure.
                    AdditionalExpenseModel freight = Cache.cachedFreights.Where(x => x.ExpnsCode.ToLower() == expense["ExpenseCode"].ToString().ToLower()).FirstOrDefault();

                    LineItemModel reqLine = new LineItemModel();
                    reqLine.number = Convert.ToString(req.lines.Count() + 1);
                    reqLine.addresses = new AddressesModel();
                    reqLine.itemCode = freight.ExpnsName;
                    reqLine.description = freight.ExpnsName;

                    // A present, nonzero foreign-currency total is used first; otherwise the local
                    // LineTotal is used.
                    if (expense[fieldTotalFC] != null && expense[fieldTotalFC].Type != JTokenType.Null && expense[fieldTotalFC].ToString() != "0")
                        reqLine.amount = Convert.ToDecimal(expense[fieldTotalFC]);
                    else
                        reqLine.amount = Convert.ToDecimal(expense[fieldTotal]);

                    reqLine.discounted = AvataxSettings.FreightDiscountLine;
                    reqLine.entityUseCode = req.entityUseCode;

                    // A non-blank override field takes precedence over the cached freight's tax
                    // code.
                    if (expense["U_VALRABEX_TAXCODOVER"].ToString().Trim() != "")
                        reqLine.taxCode = expense["U_VALRABEX_TAXCODOVER"].ToString().Trim();
                    else
                        reqLine.taxCode = freight.TaxCode;

                    // This header exemption number can be replaced further down for exempt-coded
                    // expenses.
                    reqLine.exemptionCode = req.exemptionNo;
                    // The reference uses the expense's LineNum; for example, LineNum 0 gives
                    // "freight0".
                    reqLine.ref2 = "freight" + expense["LineNum"].ToString();

                    reqLine.taxIncluded = taxIncluded;
                    reqLine.customerUsageType = req.customerUsageType;

                    // With tax-included reverse calculation, the amount is replaced by the stored
                    // U_VALRABEX_ATXTWT value, overriding the totals chosen above.
                    bool recalculate = (docJson["U_VALRABEX_TAXINCL"].ToString().ToUpper().Trim() == "Y" && docJson["U_VALRABEX_REVCALC"].ToString().ToUpper().Trim() == "Y" ? true : false);
                    if (recalculate)
                        reqLine.amount = Convert.ToDecimal(expense["U_VALRABEX_ATXTWT"].ToString());


                    //set shipto
                    reqLine.addresses.shipTo = req.addresses.shipTo;
                    //if select to use shiptp from a line use it for all expenses
                    if (AvataxSettings.UseFirstLineShiptoForFreights)
                    {
                        // All three checks are needed because the first line already in req.lines
                        // may have no addresses or no ship-to.
                        if (req.lines.Count > 0)
                            if (req.lines.FirstOrDefault().addresses != null)
                                if (req.lines.FirstOrDefault().addresses.shipTo != null)
                                    reqLine.addresses.shipTo = req.lines.FirstOrDefault().addresses.shipTo;
                    }

                    // When the setting is on and both BaseDocEntry and BaseDocType are positive,
                    // the base document's ship-to replaces the earlier choices.
                    if (expense["BaseDocEntry"] != null && expense["BaseDocEntry"].Type != JTokenType.Null)
                        if (AvataxSettings.UseBaseShipToDocAddressForFreights && Convert.ToInt32(expense["BaseDocEntry"].ToString()) > 0 && Convert.ToInt32(expense["BaseDocType"].ToString()) > 0)
                        {
                            result = await DataServiceLayer.ShipToFromDocumentFreight(Convert.ToInt32(expense["BaseDocEntry"].ToString()), Convert.ToInt32(expense["BaseDocType"].ToString()), Convert.ToInt32(expense["BaseDocLine"].ToString()));
                            // A failed base-document lookup returns that result at once.
                            if (!result.succeed) return result;

                            SapAddress address = result.returnObject as SapAddress;
                            reqLine.addresses.shipTo = address.ToAddressLocation();

                            // An address that has neither a country nor a postal code is dropped
                            // to null.
                            if (string.IsNullOrEmpty(reqLine.addresses.shipTo.country) && string.IsNullOrEmpty(reqLine.addresses.shipTo.postalCode))
                                reqLine.addresses.shipTo = null;
                        }

                    reqLine.addresses.shipFrom = req.addresses.shipFrom;
                    // When a location code is present and this setting is on, the address fields
                    // are blanked so that only the location code identifies the destination.
                    if (AvataxSettings.DoNotSendShipToIfLocationProvided && reqLine.addresses.shipTo != null && !string.IsNullOrEmpty(reqLine.addresses.shipTo.locationCode))
                    {
                        reqLine.addresses.shipTo.city = "";
                        reqLine.addresses.shipTo.country = "";
                        reqLine.addresses.shipTo.postalCode = "";
                        reqLine.addresses.shipTo.region = "";
                        reqLine.addresses.shipTo.line1 = "";
                        reqLine.addresses.shipTo.line2 = "";
                        reqLine.addresses.shipTo.line3 = "";
                        reqLine.addresses.shipTo.latitude = 0;
                        reqLine.addresses.shipTo.longitude = 0;
                    }


                    // An exempt tax code replaces the header exemption number with the fixed text.
                    if (expense[taxField] != null && expense[taxField].ToString().ToLower() == AvataxSettings.AvataxExemptTaxCode.ToLower())
                        reqLine.exemptionCode = "Exempt TaxCode";

                    // When U_VALRABEX_ORIADDR names a warehouse, its address becomes ship-from.
                    // The address is fetched only once and then cached, so later expenses with the
                    // same origin skip the service call.
                    string ori = expense["U_VALRABEX_ORIADDR"].ToString();
                    if (!string.IsNullOrEmpty(ori))
                    {

                        if (Cache.cachedWarehouses.ContainsKey(ori))
                            reqLine.addresses.shipFrom = Cache.cachedWarehouses[ori];
                        else
                        {
                            result = await DataServiceLayer.WhseAddressLocationGet(ori);
                            // A failed warehouse lookup returns before anything is cached.
                            if (!result.succeed) return result;

                            Cache.cachedWarehouses.Add(ori, result.returnObject as AddressLocationInfo);
                            reqLine.addresses.shipFrom = Cache.cachedWarehouses[ori];
                        }
                    }


                    // The sign is carried in the quantity, as in TaxRequestLoadBodyLinesFreight.
                    if (isNegative) reqLine.quantity = qtyNeg;
                    else reqLine.quantity = qty;

                    req.lines.Add(reqLine);

                }



                // Success is reported only after every expense has been handled.
                result.SetSucceed();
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
        /// Always writes the total tax, the calculated flag, the date and the displayed freight sum
        /// into the document's UDFs. Unless onlyUdfs is set, it then applies the tax in the way the
        /// mode selects, optionally writes line and freight details, and sets the mileage line. The
        /// first failing step's result is returned.
        /// </summary>
        private static FunctionResult SetTaxToDocument(JObject docJson, TaxCalculationModel tax, bool onlyUdfs = false)
        {
            FunctionResult result = new FunctionResult();
            try
            {
                double totalFreights = 0;


                //UDFS
                docJson["U_VALRABEX_TAXSATAX"] = TaxBiz.TaxResponseGetTotal(tax);
                docJson["U_VALRABEX_ATCAL"] = "Y";
                // The current local date is written in yyyy-MM-dd form.
                docJson["U_VALRABEX_TAXCDAT"] = DateTime.Now.ToString("yyyy-MM-dd");

                // Down payments carry no freight sum, so U_VALRABEX_FGTCHR is written as 0 for
                // them.
                if (docJson["DocObjectCode"].ToString() != "oDownPayments")
                {
                    JArray addFrts = docJson["DocumentAdditionalExpenses"] as JArray;
                    // Only expenses whose codes appear in FreighsToDisplaySum count toward the
                    // sum.
                    List<JToken> exps = addFrts.Where(x => AvataxSettings.FreighsToDisplaySum.Where(q => q.ExpnsCode == x["ExpenseCode"].ToString()).Count() > 0).ToList();

                    if (exps.Count() > 0)
                    {
                        // Whether LineTotalFC exists is checked on the first matching expense
                        // only, and that decides the branch for the whole group.
                        if (exps.FirstOrDefault()["LineTotalFC"] != null)
                        {
                            // For each expense a positive FC total is used, and an FC value of
                            // zero or null falls back to LineTotal. For example, FC 10, FC 0 with
                            // LineTotal 5, and FC null with LineTotal 7 give 10 + 5 + 7 = 22.
                            totalFreights = exps.Where(x => x["LineTotalFC"].Type != JTokenType.Null && Convert.ToDouble(x["LineTotalFC"]) > 0).Sum(x => Convert.ToDouble(x["LineTotalFC"]));
                            totalFreights = totalFreights + exps.Where(x => x["LineTotalFC"].Type != JTokenType.Null && Convert.ToDouble(x["LineTotalFC"]) == 0).Sum(x => Convert.ToDouble(x["LineTotal"]));
                            totalFreights = totalFreights + exps.Where(x => x["LineTotalFC"].Type == JTokenType.Null).Sum(x => Convert.ToDouble(x["LineTotal"]));
                        }
                        else
                            totalFreights = totalFreights + exps.Sum(x => Convert.ToDouble(x["LineTotal"]));
                    }

                    // Line-level expenses are added to the same running total using the same
                    // rules.
                    JArray lines = docJson["DocumentLines"] as JArray;
                    foreach (JToken line in lines)
                    {
                        addFrts = line["DocumentLineAdditionalExpenses"] as JArray;
                        exps = addFrts.Where(x => AvataxSettings.FreighsToDisplaySum.Where(q => q.ExpnsCode == x["ExpenseCode"].ToString()).Count() > 0).ToList();

                        if (exps.Count() > 0)
                        {
                            if (exps.FirstOrDefault()["LineTotalFC"] != null)
                            {
                                totalFreights = totalFreights + exps.Where(x => x["LineTotalFC"].Type != JTokenType.Null && Convert.ToDouble(x["LineTotalFC"]) > 0).Sum(x => Convert.ToDouble(x["LineTotalFC"]));
                                totalFreights = totalFreights + exps.Where(x => x["LineTotalFC"].Type != JTokenType.Null && Convert.ToDouble(x["LineTotalFC"]) == 0).Sum(x => Convert.ToDouble(x["LineTotal"]));
                                totalFreights = totalFreights + exps.Where(x => x["LineTotalFC"].Type == JTokenType.Null).Sum(x => Convert.ToDouble(x["LineTotal"]));
                            }
                            else
                                totalFreights = totalFreights + exps.Sum(x => Convert.ToDouble(x["LineTotal"]));
                        }
                    }
                }

                // Down payments reach this point with the initial 0.
                docJson["U_VALRABEX_FGTCHR"] = totalFreights;

                if (!onlyUdfs)
                {
                    // Down payments always take the line-item path, whatever the mode.
                    if (docJson["DocObjectCode"].ToString() == "oDownPayments")
                        result = TaxResultSetAsLineItem(docJson, tax);
                    else
                    {
                        switch (AvataxSettings.AvataxMode)
                        {
                            case (AvataxSettings.AvataxModeType.Item):
                                result = TaxResultSetAsLineItem(docJson, tax);
                                break;
                            case (AvataxSettings.AvataxModeType.Freight):
                                result = TaxResultSetAsFreight(docJson, tax);
                                break;
                            case (AvataxSettings.AvataxModeType.ExternalTax):
                                result = TaxResultSetAsExternal(docJson, tax);
                                break;
                            default:
                                break;
                        }

                    }
                    // A failure here stops before details and mileage are written.
                    if (!result.succeed) return result;

                    // Details are written when the setting asks for them or when tax-included
                    // reverse calculation is active, the same condition that replaces the freight
                    // amounts in TaxRequestLoadFreights.
                    if (AvataxSettings.MustSaveLineInfo || (docJson["U_VALRABEX_TAXINCL"].ToString().ToUpper().Trim() == "Y" && docJson["U_VALRABEX_REVCALC"].ToString().ToUpper().Trim() == "Y"))
                    {
                        result = TaxResultSetBodyLineDetails(docJson, tax);
                        if (!result.succeed) return result;

                        result = TaxResultSetFreightLineDetails(docJson, tax);
                        if (!result.succeed) return result;
                    }


                    // The mileage step runs in every mode once the earlier steps succeed.
                    result = MileageCustomTaxSetLine(docJson);
                    if (!result.succeed) return result;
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
        /// Puts the total tax on a dedicated document line identified by AvataxLineItem, after
        /// first clearing the data of excluded freights. An existing matching line has its
        /// LineTotal updated; otherwise a new line is appended. For item documents the new line
        /// gets an item code and quantity 1; for other documents it gets a description, tax code
        /// and account code.
        /// </summary>
        private static FunctionResult TaxResultSetAsLineItem(JObject docJson, TaxCalculationModel tax)
        {
            FunctionResult result = new FunctionResult();
            bool itemExists = false;


            try
            {

                result = FreightsToExcludeClearData(docJson);
                if (!result.succeed) return result;

                // Item documents are matched on ItemCode and other documents on ItemDescription.
                string field = (docJson["DocType"].ToString() == "dDocument_Items" ? "ItemCode" : "ItemDescription");

                JArray lines = docJson["DocumentLines"] as JArray;

                // The match ignores case, and when several lines match only the first is updated.
                var jlines = lines.Where(x => x[field].ToString().ToLower() == AvataxSettings.AvataxLineItem.ToLower());
                itemExists = jlines.Count() > 0;
                if (!itemExists)
                {
                    JObject newLine = new JObject();

                    if (docJson["DocType"].ToString() == "dDocument_Items")
                    {
                        newLine.Add("ItemCode", AvataxSettings.AvataxLineItem);
                        newLine.Add("Quantity", 1);
                    }
                    else
                    {
                        newLine.Add("ItemDescription", AvataxSettings.AvataxLineItem);
                        newLine.Add("TaxCode", AvataxSettings.AvataxTaxCode);
                        newLine.Add("AccountCode", AvataxSettings.JournalAccountCode);
                    }
                    // The line's total becomes the tax total, so the tax appears as that line's
                    // amount.
                    newLine["LineTotal"] = TaxBiz.TaxResponseGetTotal(tax);

                    lines.Add(newLine);
                }
                else
                {
                    JToken line = jlines.FirstOrDefault();
                    line["LineTotal"] = TaxBiz.TaxResponseGetTotal(tax);
                }
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                result.SetFailed(ex);
            }
            // On the success path the returned result is the one from FreightsToExcludeClearData,
            // since nothing later reassigns it.
            return result;
        }
    }
}
