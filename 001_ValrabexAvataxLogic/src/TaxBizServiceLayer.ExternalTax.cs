/*
 * Writes a tax calculation response back into a document's JSON, so that its item lines, each item
 * line's additional expenses and the document-level additional expenses carry per-jurisdiction tax
 * rows. TaxResultSetAsExternal first clears earlier tax data through ItemLineTaxClear and
 * FreightsToExcludeClearData. It then splits the response lines by their ref2 prefix ("body",
 * "LineAddExp", "freight") and rebuilds each target's jurisdiction array, summing detail rates and
 * amounts into one row per configured jurisdiction code and type. Amounts are negated for return
 * documents and go to the FC fields when the document currency is not the local currency. Any
 * exception is logged and turned into a failed FunctionResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Converters;

using Valrabex.Common;
using Valrabex.ServiceLayer;

using Avalara.AvaTax.RestClient;

using Valrabex.AvataxLogic.Models;

namespace Valrabex.AvataxLogic
{
    public static partial class TaxBizServiceLayer
    {
        /// <summary>
        /// Changes docJson in place and returns the FunctionResult of the last clearing call when
        /// nothing throws. It returns early, unchanged after that point, if either clearing call
        /// reports failure.
        /// </summary>
        private static FunctionResult TaxResultSetAsExternal(JObject docJson, TaxCalculationModel tax)
        {
            var result = new FunctionResult();
            // jurisCode and jurisType are shared by all three switch blocks and are not reset per
            // detail. A detail whose jurisdictionType matches none of the five cases reuses the
            // previous detail's values, or "" and 0 if it is the first.
            string jurisCode = "";
            int jurisType = 0;
            // Sign multiplier applied to every detail.tax before it is added, so return documents
            // store negative amounts, e.g. a tax of 5.00 is written as -5.00.
            int m=1;
            // True when the document currency differs from the local currency; it picks which
            // amount field is written.
            bool fc = false;

            try
            {
                if(tax.Request.type == DocumentType.ReturnInvoice || tax.Request.type == DocumentType.ReturnOrder)
                    m=-1;

                // Clearing runs before any rows are written, so the sums below start from the
                // cleared state of the document.
                result = ItemLineTaxClear(docJson);
                if (!result.succeed) return result;

                result = FreightsToExcludeClearData(docJson);
                if (!result.succeed) return result;

                // Wraps each response line in TaxResponseLight, which supplies the ref2, tax and
                // details fields used to match lines to document entries.
                var taxLines = tax.Response.lines.ConvertAll<TaxResponseLight>(x => new TaxResponseLight(x));

                // Lines with a total tax of zero are dropped here, so their document entries end
                // up with an empty jurisdiction array rather than zero-valued rows. Body lines are
                // keyed like "body3" for LineNum 3.
                var taxLinesBody = taxLines.Where(x => x.ref2.StartsWith("body") && x.tax != 0).ToList();
                // Expense lines are keyed as "LineAddExp" + item LineNum + "." + expense
                // LineNumber, e.g. "LineAddExp3.1".
                var taxLinesAddExpense = taxLines.Where(x => x.ref2.StartsWith("LineAddExp") && x.tax != 0).ToList();
                var taxLinesFreight = taxLines.Where(x => x.ref2.StartsWith("freight") && x.tax != 0).ToList();



                // Compared as plain strings, so any difference in the currency code text counts as
                // foreign currency.
                if (docJson["DocCurrency"].ToString() != Globals.SapLocalCurrency)
                    fc = true;

                var docLines = docJson["DocumentLines"] as JArray;
                // Entries without a LineNum are skipped entirely and keep whatever jurisdiction
                // data they had.
                foreach (var line in docLines.Where(x => x["LineNum"] != null))
                {
                    ((JObject)line).Remove("PriceAfterVAT");
                    // PriceAfterVAT is removed before this check, so closed lines lose it too, but
                    // their jurisdiction arrays are left untouched.
                    if (line["LineStatus"] != null && line["LineStatus"].ToString() != "bost_Open")
                        continue;

                    // An existing array is emptied rather than replaced, so the JArray instance
                    // already in the line is reused. A missing one is created and attached.
                    var lineTaxJuris = line["LineTaxJurisdictions"] as JArray;
                    if (lineTaxJuris != null)
                        lineTaxJuris.Clear();

                    else
                    {
                        lineTaxJuris = new JArray();
                        ((JObject)line).Add("LineTaxJurisdictions", lineTaxJuris);
                    }

                    // Exact equality is used here, so "body1" does not pick up "body12", which the
                    // StartsWith filter above would have let through.
                    var addLine = taxLinesBody.Where(x => x.ref2 == "body" + line["LineNum"].ToString());
                    if (addLine.Count() > 0)
                    {
                        // Only the first response line with this ref2 is applied. Any further ones
                        // with the same key are dropped unused by the RemoveAll below.
                        var taxLine = addLine.First();
                        foreach (var detail in taxLine.details)
                        {
                            switch (detail.jurisdictionType)
                            {
                                case JurisdictionType.Country:
                                    jurisCode = AvataxSettings.ExternalSTACountry;
                                    jurisType = AvataxSettings.ExternalSTACountryType;
                                    break;
                                case JurisdictionType.State:
                                    jurisCode = AvataxSettings.ExternalSTAState;
                                    jurisType = AvataxSettings.ExternalSTAStateType;
                                    break;
                                case JurisdictionType.County:
                                    jurisCode = AvataxSettings.ExternalSTACounty;
                                    jurisType = AvataxSettings.ExternalSTACountyType;
                                    break;
                                case JurisdictionType.City:
                                    jurisCode = AvataxSettings.ExternalSTACity;
                                    jurisType = AvataxSettings.ExternalSTACityType;
                                    break;
                                case JurisdictionType.Special:
                                    jurisCode = AvataxSettings.ExternalSTASpecial;
                                    jurisType = AvataxSettings.ExternalSTASpecialType;
                                    break;
                            }
                            // Looks for an existing row with the same code and type, comparing
                            // both as strings. Several details that map to one jurisdiction
                            // therefore share one row instead of adding duplicates.
                            var LineTaxJurPos = lineTaxJuris.Where(x => x["JurisdictionCode"].ToString() == jurisCode &&
                                                                        x["JurisdictionType"].ToString() == jurisType.ToString()
                                                                    );

                            JObject LineTaxJurPosFirst;
                            if (LineTaxJurPos.Count() > 0)
                                LineTaxJurPosFirst = LineTaxJurPos.FirstOrDefault() as JObject;
                            
                            else
                            {
                                LineTaxJurPosFirst = new JObject();
                                LineTaxJurPosFirst.Add("JurisdictionCode", jurisCode);
                                LineTaxJurPosFirst.Add("JurisdictionType", jurisType);
                                lineTaxJuris.Add(LineTaxJurPosFirst);
                            }

                            LineTaxJurPosFirst["ExternalCalcTaxRate"] = Convert.ToDouble(LineTaxJurPosFirst["ExternalCalcTaxRate"]) +
                                                                        Convert.ToDouble(detail.rate);

                            // Only one of the two amount fields is written per document, chosen by
                            // fc. The rate is written in both cases.
                            if (fc)
                                LineTaxJurPosFirst["ExternalCalcTaxAmountFC"] = Convert.ToDouble(LineTaxJurPosFirst["ExternalCalcTaxAmountFC"]) +
                                                                            Convert.ToDouble(detail.tax * m);
                            else
                                LineTaxJurPosFirst["ExternalCalcTaxAmount"] = Convert.ToDouble(LineTaxJurPosFirst["ExternalCalcTaxAmount"]) +
                                                                            Convert.ToDouble(detail.tax * m);
                        }
                    }
                    // Consumed body entries are removed so the working list holds only unmatched
                    // lines afterwards.
                    taxLinesBody.RemoveAll(x => x.ref2 == "body" + line["LineNum"].ToString());


                    string prefix = "LineAddExp" + line["LineNum"].ToString() + ".";

                    // Expense arrays of this line are cleared and rebuilt only when the response
                    // has at least one expense line for it. Otherwise they keep whatever the
                    // earlier clearing step left.
                    if (taxLinesAddExpense.Count(x => x.ref2.StartsWith(prefix)) > 0)
                    {
                        // Assumes the line has a DocumentLineAdditionalExpenses array whenever
                        // matching expense tax lines exist.
                        var lineAddExpensesX = line["DocumentLineAdditionalExpenses"] as JArray;

                        // Every expense of the line gets its jurisdiction array emptied, even one
                        // with no matching response line.
                        foreach (var lineExpense in lineAddExpensesX)
                        {
                            var lineAddExpTaxJuris = lineExpense["LineExpenseTaxJurisdictions"] as JArray;

                            if (lineAddExpTaxJuris != null)
                                lineAddExpTaxJuris.Clear();
                            else
                            {
                                lineAddExpTaxJuris = new JArray();
                                ((JObject)lineExpense).Add("LineExpenseTaxJurisdictions", lineAddExpTaxJuris);
                            }

                            if (taxLinesAddExpense.Count(x => x.ref2 == prefix + lineExpense["LineNumber"].ToString()) > 0)
                            {
                                // The preceding Count guarantees at least one match, so First does
                                // not throw here.
                                var taxLine = taxLinesAddExpense.Where(x => x.ref2 == prefix + lineExpense["LineNumber"].ToString()).First();
                                if (taxLine != null)
                                {
                                    foreach (var detail in taxLine.details)
                                    {
                                        switch (detail.jurisdictionType)
                                        {
                                            case JurisdictionType.Country:
                                                jurisCode = AvataxSettings.ExternalSTACountry;
                                                jurisType = AvataxSettings.ExternalSTACountryType;
                                                break;
                                            case JurisdictionType.State:
                                                jurisCode = AvataxSettings.ExternalSTAState;
                                                jurisType = AvataxSettings.ExternalSTAStateType;
                                                break;
                                            case JurisdictionType.County:
                                                jurisCode = AvataxSettings.ExternalSTACounty;
                                                jurisType = AvataxSettings.ExternalSTACountyType;
                                                break;
                                            case JurisdictionType.City:
                                                jurisCode = AvataxSettings.ExternalSTACity;
                                                jurisType = AvataxSettings.ExternalSTACityType;
                                                break;
                                            case JurisdictionType.Special:
                                                jurisCode = AvataxSettings.ExternalSTASpecial;
                                                jurisType = AvataxSettings.ExternalSTASpecialType;
                                                break;
                                        }

                                        // Same merge-by-code-and-type lookup as for item lines,
                                        // applied to this expense's jurisdiction array.
                                        var ExpTaxJurPos = lineAddExpTaxJuris.Where(x => x["JurisdictionCode"].ToString() == jurisCode &&
                                                                                        x["JurisdictionType"].ToString() == jurisType.ToString()
                                                                                    );
                                        JObject ExpTaxJurPosFirst;
                                        if (ExpTaxJurPos.Count() > 0)
                                            ExpTaxJurPosFirst = ExpTaxJurPos.FirstOrDefault() as JObject;
                                        else
                                        {
                                            ExpTaxJurPosFirst = new JObject();
                                            ExpTaxJurPosFirst.Add("JurisdictionCode", jurisCode);
                                            ExpTaxJurPosFirst.Add("JurisdictionType", jurisType);

                                            lineAddExpTaxJuris.Add(ExpTaxJurPosFirst);
                                        }

                                        // Accumulates exactly like the item-line rows, including
                                        // the sign flip and the FC or local amount choice.
                                        ExpTaxJurPosFirst["ExternalCalcTaxRate"] = Convert.ToDouble(ExpTaxJurPosFirst["ExternalCalcTaxRate"]) +
                                                                                    Convert.ToDouble(detail.rate);
                                        if (fc)
                                            ExpTaxJurPosFirst["ExternalCalcTaxAmountFC"] = Convert.ToDouble(ExpTaxJurPosFirst["ExternalCalcTaxAmountFC"]) +
                                                                                        Convert.ToDouble(detail.tax * m);
                                        else
                                            ExpTaxJurPosFirst["ExternalCalcTaxAmount"] = Convert.ToDouble(ExpTaxJurPosFirst["ExternalCalcTaxAmount"]) +
                                                                                    Convert.ToDouble(detail.tax * m);
                                    }
                                    // Removes only this one instance. A second response line with
                                    // the same key would be applied to the next expense with that
                                    // LineNumber.
                                    taxLinesAddExpense.Remove(taxLine);
                                }
                            }
                        }
                    }
                }

                // Document-level additional expenses; the freight response lines are matched
                // against these by LineNum.
                var lineAddExpenses = docJson["DocumentAdditionalExpenses"] as JArray;

                // Every numbered document expense gets an empty or new DocExpenseTaxJurisdictions
                // array, whether or not freight tax lines exist.
                foreach (var lineExp in lineAddExpenses.Where(x => x["LineNum"] != null))
                {
                    var docAddExpTaxJurs = lineExp["DocExpenseTaxJurisdictions"] as JArray;
                    if (docAddExpTaxJurs != null)
                        docAddExpTaxJurs.Clear();
                    else
                    {
                        docAddExpTaxJurs = new JArray();
                        ((JObject)lineExp).Add("DocExpenseTaxJurisdictions", docAddExpTaxJurs);
                    }
                }

                // Gross fields are removed and freight rows written only when at least one freight
                // line has non-zero tax.
                if (taxLinesFreight.Count() > 0)
                {
                    foreach (var expense in lineAddExpenses.Where(x => x["LineNum"] != null))
                    {

                        ((JObject)expense).Remove("LineGross");
                        ((JObject)expense).Remove("LineGrossSys");
                        ((JObject)expense).Remove("LineGrossFC2");
                        ((JObject)expense).Remove("LineGrossFC");


                        // The loop above has already attached an array to every numbered expense.
                        // This still creates one if it is absent.
                        var docAddExpTaxJurs = expense["DocExpenseTaxJurisdictions"] as JArray;
                        if (docAddExpTaxJurs == null)
                        {
                            docAddExpTaxJurs = new JArray();
                            ((JObject)expense).Add("DocExpenseTaxJurisdictions", docAddExpTaxJurs);
                        }

                        // Freight lines are keyed as "freight" + the expense's LineNum, e.g.
                        // "freight0".
                        if (taxLinesFreight.Count(x => x.ref2 == "freight" + expense["LineNum"].ToString()) > 0)
                        {
                            var taxLine = taxLinesFreight.Where(x => x.ref2 == "freight" + expense["LineNum"].ToString()).First();
                            if (taxLine != null)
                            {
                                foreach (var detail in taxLine.details)
                                {
                                    switch (detail.jurisdictionType)
                                    {
                                        case JurisdictionType.Country:
                                            jurisCode = AvataxSettings.ExternalSTACountry;
                                            jurisType = AvataxSettings.ExternalSTACountryType;
                                            break;
                                        case JurisdictionType.State:
                                            jurisCode = AvataxSettings.ExternalSTAState;
                                            jurisType = AvataxSettings.ExternalSTAStateType;
                                            break;
                                        case JurisdictionType.County:
                                            jurisCode = AvataxSettings.ExternalSTACounty;
                                            jurisType = AvataxSettings.ExternalSTACountyType;
                                            break;
                                        case JurisdictionType.City:
                                            jurisCode = AvataxSettings.ExternalSTACity;
                                            jurisType = AvataxSettings.ExternalSTACityType;
                                            break;
                                        case JurisdictionType.Special:
                                            jurisCode = AvataxSettings.ExternalSTASpecial;
                                            jurisType = AvataxSettings.ExternalSTASpecialType;
                                            break;
                                    }

                                    // Merges details into one row per jurisdiction code and type,
                                    // as for the other two sections.
                                    var AddExpTaxJurPos = docAddExpTaxJurs.Where(x => x["JurisdictionCode"].ToString() == jurisCode &&
                                                                        x["JurisdictionType"].ToString() == jurisType.ToString()
                                                                    );

                                    JObject AddExpTaxJurPosFirst;
                                    if (AddExpTaxJurPos.Count() > 0)
                                        AddExpTaxJurPosFirst = AddExpTaxJurPos.FirstOrDefault() as JObject;
                                    else
                                    {
                                        AddExpTaxJurPosFirst = new JObject();
                                        AddExpTaxJurPosFirst.Add("JurisdictionCode", jurisCode);
                                        AddExpTaxJurPosFirst.Add("JurisdictionType", jurisType);
                                        docAddExpTaxJurs.Add(AddExpTaxJurPosFirst);                                    
                                    }

                                    // The rate is summed across details of the same jurisdiction.
                                    // The amount gets the sign flip and goes into the FC or local
                                    // field.
                                    AddExpTaxJurPosFirst["ExternalCalcTaxRate"] = Convert.ToDouble(AddExpTaxJurPosFirst["ExternalCalcTaxRate"]) +
                                                                                    Convert.ToDouble(detail.rate);
                                    if (fc)
                                        AddExpTaxJurPosFirst["ExternalCalcTaxAmountFC"] = Convert.ToDouble(AddExpTaxJurPosFirst["ExternalCalcTaxAmountFC"]) +
                                                                                    Convert.ToDouble(detail.tax * m);
                                    else
                                        AddExpTaxJurPosFirst["ExternalCalcTaxAmount"] = Convert.ToDouble(AddExpTaxJurPosFirst["ExternalCalcTaxAmount"]) +
                                                                                Convert.ToDouble(detail.tax * m);
                                }
                                // Drops the applied freight line so it cannot match another
                                // expense.
                                taxLinesFreight.Remove(taxLine);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is logged and the result marked failed. Changes already made to
                // docJson before the exception stay in place.
                Globals.LogError(ex, true);
                result.SetFailed(ex);
            }
            // On success this is the result of FreightsToExcludeClearData, since no later step
            // assigns result.
            return result;
        }
    }
}
