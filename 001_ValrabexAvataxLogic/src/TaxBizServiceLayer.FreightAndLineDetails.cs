/*
 * Writes AvaTax calculation results back into a Service Layer document held as a JObject, editing
 * its DocumentLines and DocumentAdditionalExpenses arrays in place. TaxResultSetAsFreight is the
 * freight entry point. It first zeroes the tax item lines and the excluded freights, then puts
 * either the whole tax total on one freight or one jurisdiction's tax on each of several freights
 * through TaxResultSummarySetAsFreight. TaxResultSetBodyLineDetails and
 * TaxResultSetFreightLineDetails copy per-line tax code, rate and amount into user fields by
 * matching each line's LineNum against the ref2 tags (body, LineAddExp, freight) on the response
 * lines. Every method catches its own exceptions, logs them and reports through a FunctionResult
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Valrabex.Common;
using Avalara.AvaTax.RestClient;
using Newtonsoft.Json.Linq;
using Valrabex.AvataxLogic.Models;
using System.Web;
using Newtonsoft.Json;
using Valrabex.ServiceLayer;

namespace Valrabex.AvataxLogic
{
    public static partial class TaxBizServiceLayer
    {
        #region Service Layer

        /// <summary>
        /// Zeroes the tax sums, the totals and the three tax user fields on each additional expense
        /// whose code is listed in FreighsToExclude. A document without a
        /// DocumentAdditionalExpenses array is left untouched.
        /// </summary>
        private static FunctionResult FreightsToExcludeClearData(JObject docJson)
        {
            FunctionResult result = new FunctionResult();
            try
            {
                JArray sapExpenses = (docJson["DocumentAdditionalExpenses"] as JArray);
                if (sapExpenses != null)
                {
                    foreach (JToken expense in sapExpenses)
                    {
                        // Expense codes are compared as exact, case-sensitive strings against the
                        // FreighsToExclude entries.
                        if (AvataxSettings.FreighsToExclude.Count(x => x.ExpnsCode == expense["ExpenseCode"].ToString()) > 0)
                        {

                            // With ShipEasyAddExpense on, the expense configured as
                            // ShipEasyFreight is skipped before any field is cleared, even though
                            // it is listed for exclusion. The lookup cannot return null here,
                            // because the Count check above already found a match.
                            if (AvataxSettings.ShipEasyAddExpense)
                            {
                                AdditionalExpenseModel expenFind = AvataxSettings.FreighsToExclude.Where(x => x.ExpnsCode == expense["ExpenseCode"].ToString()).FirstOrDefault();
                                if (expenFind.ExpnsCode == AvataxSettings.ShipEasyFreight)
                                {
                                    continue;
                                }
                            }

                            expense["DeductibleTaxSum"] = 0;
                            expense["TaxSum"] = 0;
                            expense["TaxSumSys"] = 0;
                            expense["LineTotal"] = 0;
                            expense["LineTotalSys"] = 0;
                            expense["LineGross"] = 0;
                            expense["LineGrossSys"] = 0;
                            expense["U_VALRABEX_TAXRATE"] = "0";
                            expense["U_VALRABEX_TAXTAXT"] = "0";
                            expense["U_VALRABEX_TAXCODE"] = "";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                result.SetFailed(ex);
            }

            return result;
        }

        /// <summary>
        /// Both clearing steps run first, and a failure in either is returned at once. The
        /// DiscriminateTaxes setting then picks between one freight holding the full tax total and
        /// one freight per jurisdiction. The two blocks below are exclusive because both test that
        /// same setting.
        /// </summary>
        private static FunctionResult TaxResultSetAsFreight(JObject docJson, TaxCalculationModel tax)
        {
            string searchCode;
            FunctionResult result = new FunctionResult();
            try
            {
                result = ItemLineTaxClear(docJson);
                if (!result.succeed)
                    return result;
                result = FreightsToExcludeClearData(docJson);
                if (!result.succeed)
                    return result;

                if (!AvataxSettings.DiscriminateTaxes)
                {
                    // With branch freights, the code comes from the FreightByBranch entry whose
                    // BranchId equals the document's BPL_IDAssignedToInvoice. If no entry matches,
                    // reading FreightCode throws and the method returns a failed result. Otherwise
                    // the global AvataxFreightCode is used, lowercased to match the lowercased
                    // ExpenseCode below.
                    if (AvataxSettings.UseFreightByBranch && AvataxSettings.SapCompanyUsesBranches)
                        searchCode = AvataxSettings.FreightByBranch.Where(x => x.BranchId == int.Parse(docJson["BPL_IDAssignedToInvoice"].ToString())).FirstOrDefault().FreightCode;
                    else
                        searchCode = AvataxSettings.AvataxFreightCode.ToLower();

                    JArray sapExpenses = (docJson["DocumentAdditionalExpenses"] as JArray);
                    // Each document ExpenseCode is lowercased before it is compared with
                    // searchCode.
                    IEnumerable<JToken> resExpenses = (from x in sapExpenses where x["ExpenseCode"].ToString().ToLower() == searchCode select x);

                    bool exists = (resExpenses.Count() > 0);

                    if (!exists)
                    {
                        JObject freight = new JObject();
                        // A new freight uses the code in searchCode, so a later recalculation
                        // finds it.
                        freight.Add("ExpenseCode", Convert.ToInt32(Cache.cachedFreights.FirstOrDefault(x => x.ExpnsCode.ToLower() == searchCode).ExpnsCode));
                        // A new freight gets only ExpenseCode and LineTotal, with LineTotal
                        // holding the full tax total. An existing freight below also gets
                        // LineGross.
                        freight.Add("LineTotal", TaxBiz.TaxResponseGetTotal(tax));
                        sapExpenses.Add(freight);
                    }
                    else
                    {
                        // If several expenses share the code, only the first receives the total
                        // and the others keep their values.
                        JToken resFreightX = resExpenses.FirstOrDefault();
                        resFreightX["LineTotal"] = TaxBiz.TaxResponseGetTotal(tax);
                        resFreightX["LineGross"] = TaxBiz.TaxResponseGetTotal(tax);
                    }
                }
                if (AvataxSettings.DiscriminateTaxes)
                {
                    // Jurisdictions are written in the order Country, State, County, City,
                    // Special, each to its own configured freight code. The first failure stops
                    // the chain, and the freights already written stay in the document.
                    result = TaxResultSummarySetAsFreight(AvataxSettings.FreightCountry, "Country", JurisdictionType.Country, docJson, tax);
                    if (!result.succeed)
                        return result;

                    result = TaxResultSummarySetAsFreight(AvataxSettings.FreightState, "State", JurisdictionType.State, docJson, tax);
                    if (!result.succeed)
                        return result;

                    result = TaxResultSummarySetAsFreight(AvataxSettings.FreightCounty, "County", JurisdictionType.County, docJson, tax);
                    if (!result.succeed)
                        return result;

                    result = TaxResultSummarySetAsFreight(AvataxSettings.FreightCity, "City", JurisdictionType.City, docJson, tax);
                    if (!result.succeed)
                        return result;

                    result = TaxResultSummarySetAsFreight(AvataxSettings.FreightSpecial, "Special", JurisdictionType.Special, docJson, tax);
                    if (!result.succeed)
                        return result;
                }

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
        /// Puts the summed tax for one jurisdiction type on the freight whose code is freightCode,
        /// adding that expense when the document has none. Codes are compared as integers, so the
        /// cached ExpnsCode and every document ExpenseCode must convert to a number or the step
        /// fails. A freightCode missing from the cached freights makes FirstOrDefault return null,
        /// and the read then throws.
        /// </summary>
        private static FunctionResult TaxResultSummarySetAsFreight(string freightCode, string jurisName, JurisdictionType jurisType, JObject docJson, TaxCalculationModel tax)
        {
            FunctionResult result = new FunctionResult();
            bool exists = false;
            int factor = 1;

            try
            {
                // Returns flip the sign. For example, state summary entries of 3.50 and 1.25 give
                // a LineTotal of -4.75 on a return invoice and 4.75 on a sales invoice.
                if (tax.Request.type == DocumentType.ReturnInvoice || tax.Request.type == DocumentType.ReturnOrder)
                    factor = -1;
                // When the response has no summary entry of this type, the Sum below is 0. The
                // freight is then still added or updated, with a LineTotal of 0.
                IEnumerable<TransactionSummary> resSummary = tax.Response.summary
                                                                    .Where(x => x.jurisType == jurisType);
                if (resSummary == null)
                {
                    result.SetSucceed();
                    return result;
                }

                int expenseCode = Convert.ToInt32(Cache.cachedFreights.FirstOrDefault(x => x.ExpnsCode == freightCode).ExpnsCode);
                JArray sapExpenses = (docJson["DocumentAdditionalExpenses"] as JArray);
                IEnumerable<JToken> resExpenses = (from x in sapExpenses
                                                   where Convert.ToInt32(x["ExpenseCode"]) == expenseCode
                                                   select x);
                exists = (resExpenses.Count() > 0);
                if (!exists)
                {
                    JObject lineExpense = new JObject();
                    lineExpense.Add("ExpenseCode", expenseCode);
                    lineExpense.Add("LineTotal", Convert.ToDouble(resSummary.Sum(x => x.tax * factor)));
                    sapExpenses.Add(lineExpense);
                }
                else
                {
                    JToken lineExpense = resExpenses.FirstOrDefault();
                    lineExpense["LineTotal"] = Convert.ToDouble(resSummary.Sum(x => x.tax * factor));
                }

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
        /// Zeroes quantity, discount, unit price and total on each document line that stands for
        /// the tax item. Lines are compared without case on ItemCode when DocType is
        /// dDocument_Items, and on ItemDescription for any other DocType.
        /// </summary>
        private static FunctionResult ItemLineTaxClear(JObject docJson)
        {
            FunctionResult result = new FunctionResult();
            try
            {
                string field = docJson["DocType"].ToString() == "dDocument_Items" ? "ItemCode" : "ItemDescription";
                JArray sapLine = (docJson["DocumentLines"] as JArray);
                List<JToken> lineTax = (from x in sapLine where x[field].ToString().ToLower() == AvataxSettings.AvataxLineItem.ToLower() select x).ToList();
                foreach (JToken line in lineTax)
                {
                    line["Quantity"] = 0;
                    line["DiscountPercent"] = 0;
                    line["UnitPrice"] = 0;
                    line["LineTotal"] = 0;
                }
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                result.SetFailed(ex);
            }
            return result;
        }

        /// <summary>
        /// Copies per-line tax results onto document lines. Response lines tagged
        /// body&lt;LineNum&gt; and LineAddExp&lt;LineNum&gt; both belong to the document line with
        /// that LineNum, so an item line and its line-level expenses are summed together. For
        /// example, matches with tax 2.00 and 0.50 give U_VALRABEX_TAXTAXT 2.50, or -2.50 on a
        /// return.
        /// </summary>
        private static FunctionResult TaxResultSetBodyLineDetails(JObject docJson, TaxCalculationModel tax)
        {
            FunctionResult result = new FunctionResult();

            int signal = 1;

            try
            {
                if (tax.Request.type == DocumentType.ReturnInvoice || tax.Request.type == DocumentType.ReturnOrder)
                    signal = -1;

                // Only response lines whose ref2 starts with body or LineAddExp are kept here.
                // Freight lines are handled by TaxResultSetFreightLineDetails.
                List<TaxResponseLight> resultLines = (from x in tax.Response.lines
                                                      where x.ref2.StartsWith("body") || x.ref2.StartsWith("LineAddExp")
                                                      select new TaxResponseLight(x)).ToList();

                JArray sapLine = (docJson["DocumentLines"] as JArray);

                foreach (JToken line in sapLine)
                {
                    // Lines without a LineNum cannot be matched and are left unchanged.
                    if (line["LineNum"] != null)
                    {
                        List<TaxResponseLight> findLine = resultLines.Where(x => x.ref2 == "body" + line["LineNum"].ToString() || x.ref2 == "LineAddExp" + line["LineNum"].ToString()).ToList();

                        if (findLine.Count() > 0)
                        {
                            if (AvataxSettings.MustSaveLineInfo)
                            {
                                // The rate is the absolute sum of every detail rate across all
                                // matched response lines. The tax code, VAT code and message come
                                // only from the first match.
                                line["U_VALRABEX_TAXRATE"] = Math.Abs(Convert.ToDecimal(findLine.SelectMany(x => x.details).Sum(x => x.rate)));
                                line["U_VALRABEX_TAXTAXT"] = Convert.ToDouble(findLine.Sum(x => x.tax) * signal);
                                line["U_VALRABEX_TAXCODE"] = findLine.FirstOrDefault().taxCode.ToString();

                                if (AvataxSettings.VATEuropeEnabled)
                                {
                                    line["U_VALRABEX_VATCODE"] = findLine.FirstOrDefault().vatCode.ToString();
                                    line["U_VALRABEX_AVMSG"] = AvataxHelpers.ReponseGetInvoiceMessage(tax.Response, findLine.FirstOrDefault().lineNumber);
                                }
                                // On tax-included documents with reverse calculation, open lines
                                // are rewritten with the tax-exclusive amount from the response.
                                // This block sits inside the MustSaveLineInfo check, so it runs
                                // only when line info is saved. Example: lineAmount 100, quantity
                                // 3 and PriceDecimals 2 give a UnitPrice of 33.33 and a LineTotal
                                // of 100. On a return LineTotal becomes -100, while UnitPrice
                                // stays positive through Math.Abs.
                                if (docJson["U_VALRABEX_TAXINCL"].ToString().ToUpper().Trim() == "Y" && docJson["U_VALRABEX_REVCALC"].ToString().ToUpper().Trim() == "Y" && line["LineStatus"].ToString() == "bost_Open")
                                {
                                    TaxResponseLight sourceLine = findLine.FirstOrDefault();
                                    line["UnitPrice"] = Math.Abs(Math.Round(Convert.ToDouble(sourceLine.lineAmount / sourceLine.quantity), AvataxSettings.PriceDecimals));
                                    line["LineTotal"] = Math.Round(Convert.ToDouble(sourceLine.lineAmount), AvataxSettings.SumDecimals) * signal;
                                    // RowTotalFC is overwritten only when the line has that field
                                    // and its value is non-zero, so lines without a
                                    // foreign-currency total stay as they are.
                                    if (line["RowTotalFC"] != null)
                                    {
                                        if(Convert.ToDouble(line["RowTotalFC"].ToString()) != 0)
                                            line["RowTotalFC"] = Math.Round(Convert.ToDouble(sourceLine.lineAmount), AvataxSettings.SumDecimals) * signal;
                                    }
                                    // The DiscountPercent property is removed from the JSON rather
                                    // than set to zero, so the document carries no discount value
                                    // for this line.
                                    if (line["DiscountPercent"] != null)
                                        line["DiscountPercent"].Parent.Remove();
                                }
                            }

                            // Matched response lines are removed whether or not line info is
                            // saved. Each response line is therefore applied to at most one
                            // document line, even if two document lines share a LineNum.
                            foreach (TaxResponseLight tr in findLine)
                                resultLines.Remove(tr);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                result.SetFailed(ex);
            }

            return result;
        }

        /// <summary>
        /// Copies tax results onto additional expenses, matching each expense's LineNum to the
        /// response line tagged freight&lt;LineNum&gt;. Expenses without a LineNum, or without a
        /// matching response line, are left unchanged.
        /// </summary>
        private static FunctionResult TaxResultSetFreightLineDetails(JObject docJson, TaxCalculationModel tax)
        {
            FunctionResult result = new FunctionResult();
            int signal = 1;
            try
            {
                if (tax.Request.type == DocumentType.ReturnInvoice || tax.Request.type == DocumentType.ReturnOrder)
                    signal = -1;

                // When the response has no freight-tagged lines at all, the method succeeds at
                // once without reading the expenses.
                if (tax.Response.lines.Count(x => x.ref2 != null && x.ref2.StartsWith("freight")) < 1)
                {
                    result.SetSucceed();
                    return result;
                }

                JArray sapExpenses = (docJson["DocumentAdditionalExpenses"] as JArray);

                foreach (JToken expense in sapExpenses)
                {
                    if (expense["LineNum"] != null)
                    {
                        if(tax.Response.lines.Count(x => x.ref2 == "freight" + expense["LineNum"].ToString()) > 0)
                        {
                            // The Count check above guarantees that First finds a match. Only the
                            // first response line carrying the tag is used.
                            TransactionLineModel taxLine = tax.Response.lines.Where(x => x.ref2 == "freight" + expense["LineNum"].ToString()).First();
                            if(taxLine != null)
                            {
                                if (AvataxSettings.MustSaveLineInfo)
                                {
                                    expense["U_VALRABEX_TAXCODE"] = taxLine.taxCode.ToString();
                                    expense["U_VALRABEX_TAXRATE"] = Math.Abs(Convert.ToDecimal(taxLine.details.Sum(x => x.rate)));
                                    expense["U_VALRABEX_TAXTAXT"] = Convert.ToDouble(taxLine.tax * signal);
                                    if (AvataxSettings.VATEuropeEnabled)
                                    {
                                        expense["U_VALRABEX_VATCODE"] = taxLine.vatCode.ToString();
                                        // The message field is cleared first and then set to the
                                        // content of the first invoice message whose lineNumbers
                                        // include this response line. An expense with no message
                                        // therefore ends up with an empty string.
                                        expense["U_VALRABEX_AVMSG"] = "";
                                        if (tax.Response.invoiceMessages != null)
                                        {
                                            IEnumerable<InvoiceMessageModel> muLines = (from x in tax.Response.invoiceMessages where x.lineNumbers.Contains(taxLine.lineNumber) select x);
                                            if(muLines.Count() > 0)
                                                expense["U_VALRABEX_AVMSG"] = muLines.FirstOrDefault().content;
                                        }
                                        
                                    }
                                }
                                // Under tax-included reverse calculation, open freights get the
                                // tax-exclusive amount. As on item lines the sign is corrected, but
                                // no rounding is applied here.
                                if (docJson["U_VALRABEX_TAXINCL"].ToString().ToUpper().Trim() == "Y" && docJson["U_VALRABEX_REVCALC"].ToString().ToUpper().Trim() == "Y" && expense["Status"].ToString() == "bost_Open")
                                {
                                    expense["LineTotal"] = Convert.ToDouble(taxLine.lineAmount) * signal;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                result.SetFailed(ex);
            }
            return result;
        }

        #endregion
    }
}
