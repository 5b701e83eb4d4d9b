/*
 * Applies the results of an Avalara tax calculation to the item rows and freight (expense) rows of
 * an SAP Business One document. The methods zero out excluded freights and can write one
 * jurisdiction type's summary tax as a freight row. They also copy per-line tax figures into user
 * fields and, for tax-inclusive documents with reverse calculation, rewrite prices and totals.
 * Response lines are tied to document rows through ref2 keys built from a prefix and the row's
 * LineNum, and amounts are negated for return orders and return invoices. Each method catches its
 * own exceptions, logs them and reports failure through the returned FunctionResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Serialization;
using Valrabex.AvataxLogic;
using Valrabex.AvataxLogic.Models;
using Valrabex.Common;
using Avalara.AvaTax.RestClient;
using SAPbobsCOM;
using sapDocuments = SAPbobsCOM.Documents;

namespace Valrabex.AvataxLogic
{
    public partial class TaxBiz
    {
        /// <summary>
        /// Walks every expense row and blanks the tax data of each row whose expense code is in the
        /// excluded-freight list. Tax sums and line total go to zero, rate and tax fields to "0",
        /// and the tax code to empty. When ShipEasyAddExpense is on, the excluded entry configured
        /// as the ShipEasy freight, matched by code or by name, is left untouched.
        /// </summary>
        private static FunctionResult FreightsToExcludeClearData(Documents doc)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                for (int i = 0; i < doc.Expenses.Count; i++)
                {
                    // The Expenses collection works as a cursor: every read or write below acts on
                    // the row selected here, so this call must come first in each pass.
                    doc.Expenses.SetCurrentLine(i);


                    // ExpenseCode is numeric while the settings list keeps codes as strings, hence
                    // the ToString comparison.
                    if (AvataxSettings.FreighsToExclude.Count(x => x.ExpnsCode == doc.Expenses.ExpenseCode.ToString()) > 0)
                    {
                        if (AvataxSettings.ShipEasyAddExpense)
                        {
                            // Cannot be null here, because the Count check above found at least
                            // one matching entry.
                            AdditionalExpenseModel searchFreight = AvataxSettings.FreighsToExclude.Where(x => x.ExpnsCode == doc.Expenses.ExpenseCode.ToString()).FirstOrDefault();
                            if (searchFreight.ExpnsCode == AvataxSettings.ShipEasyFreight || searchFreight.ExpnsName == AvataxSettings.ShipEasyFreight)
                                continue;
                        }
                        doc.Expenses.DeductibleTaxSum = 0;
                        doc.Expenses.TaxSum = 0;
                        doc.Expenses.LineTotal = 0;


                        doc.Expenses.UserFields.Fields.Item("U_VALRABEX_TAXRATE").Value = "0";
                        doc.Expenses.UserFields.Fields.Item("U_VALRABEX_TAXTAXT").Value = "0";
                        doc.Expenses.UserFields.Fields.Item("U_VALRABEX_TAXCODE").Value = "";
                    }
                }
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                fr.SetFailed(ex);
            }
            return fr;
        }


        /// <summary>
        /// Same clearing as FreightsToExcludeClearData, but without the ShipEasy exception: every
        /// expense row whose code is in the excluded list is zeroed.
        /// </summary>
        private static FunctionResult FreightsToExcludeClearDataSAP92(Documents doc)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                for (int i = 0; i < doc.Expenses.Count; i++)
                {
                    doc.Expenses.SetCurrentLine(i);

                    if (AvataxSettings.FreighsToExclude.Count(x => x.ExpnsCode == doc.Expenses.ExpenseCode.ToString()) > 0)
                    {
                        doc.Expenses.DeductibleTaxSum = 0;
                        doc.Expenses.TaxSum = 0;
                        doc.Expenses.LineTotal = 0;

                        doc.Expenses.UserFields.Fields.Item("U_VALRABEX_TAXRATE").Value = "0";
                        doc.Expenses.UserFields.Fields.Item("U_VALRABEX_TAXTAXT").Value = "0";
                        doc.Expenses.UserFields.Fields.Item("U_VALRABEX_TAXCODE").Value = "";
                    }
                }
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                fr.SetFailed(ex);
            }
            return fr;
        }


        /// <summary>
        /// Writes the total tax of one jurisdiction type from the response summary onto a freight
        /// row. It uses the first row that already carries that freight's expense code or has an
        /// empty code (0), and adds a row if neither exists. Example: summary taxes of 3.50 and
        /// 1.25 for the type give a line total of 4.75, or -4.75 on a return.
        /// </summary>
        private static FunctionResult TaxResultSummarySetAsFreight(string freightCode, string jurisName, JurisdictionType jurisType, Documents doc, TaxCalculationModel tax)
        {
            FunctionResult fr = new FunctionResult();
            bool result = false;
            int factor = 1;
            try
            {
                // Amounts are negated for return orders and return invoices; the other methods
                // here use the same factor.
                if (tax.Request.type == DocumentType.ReturnOrder || tax.Request.type == DocumentType.ReturnInvoice)
                    factor = -1;
                IEnumerable<TransactionSummary> searchTax = tax.Response.summary.Where(x => x.jurisType == jurisType);

                if (searchTax == null)
                {
                    fr.SetSucceed();
                    return fr;
                }

                // The freight code is looked up in the cached freight list and parsed to an int so
                // it can be compared with ExpenseCode; a code that is missing from the cache or
                // not numeric throws, and the method reports failure.
                int freightExpCode = Convert.ToInt32(Cache.cachedFreights.FirstOrDefault(x => x.ExpnsCode == freightCode).ExpnsCode);

                result = false;
                for (int i = 0; i < doc.Expenses.Count; i++)
                {
                    doc.Expenses.SetCurrentLine(i);

                    // The break leaves the cursor on the matching row, which the assignments below
                    // then overwrite.
                    if (doc.Expenses.ExpenseCode == freightExpCode ||
                        doc.Expenses.ExpenseCode == 0)
                    {
                        result = true;
                        break;
                    }
                }
                // When no row matched, a new row is added and the assignments below fill it.
                if (!result)
                    doc.Expenses.Add();

                doc.Expenses.ExpenseCode = freightExpCode;
                doc.Expenses.LineTotal = Convert.ToDouble(searchTax.Sum(x => x.tax * factor));

                fr.SetSucceed();
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                fr.SetFailed(ex);
            }
            return fr;
        }

        /// <summary>
        /// Copies per-line tax results onto the document's item rows, skipping closed rows. A
        /// response line belongs to a row when its ref2 is "body" or "LineAddExp" followed by the
        /// row's LineNum, so one row can collect several response lines. Tax figures go to user
        /// fields only when MustSaveLineInfo is set.
        /// </summary>
        private static FunctionResult TaxResultSetBodyLineDetails(Documents doc, TaxCalculationModel tax)
        {
            FunctionResult fr = new FunctionResult();
            int factor = 1;
            try
            {
                if (tax.Request.type == DocumentType.ReturnOrder || tax.Request.type == DocumentType.ReturnInvoice)
                    factor = -1;

                // Filtering once to the two prefixes keeps the per-row search below to a smaller
                // list.
                List<TaxResponseLight> taxLines = tax.Response.lines
                    .Where(x => x.ref2.StartsWith("body") || x.ref2.StartsWith("LineAddExp"))
                    .ToList()
                    .ConvertAll(x => new TaxResponseLight(x));

                for (int i = 0; i < doc.Lines.Count; i++)
                {
                    doc.Lines.SetCurrentLine(i);

                    if (doc.Lines.LineStatus == BoStatus.bost_Close)
                        continue;


                    // Exact equality, not a prefix test, so row 1 does not pick up "body12".
                    List<TaxResponseLight> findTheseTaxLines = taxLines.Where(x => x.ref2 == "body" + doc.Lines.LineNum.ToString() || x.ref2 == "LineAddExp" + doc.Lines.LineNum.ToString()).ToList();

                    if (findTheseTaxLines.Count() > 0)
                    {
                    if (AvataxSettings.MustSaveLineInfo)
                    {

                        // The rate is the sum of every detail rate over all matched response
                        // lines, stored as a positive number; details of 0.06 and 0.0125 store
                        // 0.0725.
                        doc.Lines.UserFields.Fields.Item("U_VALRABEX_TAXRATE").Value =
                                               Math.Abs(Convert.ToDouble(findTheseTaxLines
                                               .SelectMany(x => x.details)
                                               .Sum(x => x.rate)));

                        // The tax amount sums all matched response lines and carries the return
                        // sign.
                        doc.Lines.UserFields.Fields.Item("U_VALRABEX_TAXTAXT").Value =
                           Convert.ToDouble(findTheseTaxLines.Sum(x => x.tax) * factor);

                        // The tax code, and below the VAT code and message, come from the first
                        // matched response line only.
                        doc.Lines.UserFields.Fields.Item("U_VALRABEX_TAXCODE").Value = findTheseTaxLines.First().taxCode.ToString();

                        if (AvataxSettings.VATEuropeEnabled)
                        {
                            doc.Lines.UserFields.Fields.Item("U_VALRABEX_VATCODE").Value = findTheseTaxLines.First().vatCode.ToString();
                            doc.Lines.UserFields.Fields.Item("U_VALRABEX_AVMSG").Value = "";
                            // The invoice message is looked up by the response line number of that
                            // first matched line.
                            doc.Lines.UserFields.Fields.Item("U_VALRABEX_AVMSG").Value = AvataxHelpers.ReponseGetInvoiceMessage(tax.Response, findTheseTaxLines.First().lineNumber);
                        }
                    }
                    }

                    // With both header flags set to Y, the row's price is replaced by the amount
                    // Avalara returned. Example: a lineAmount of 100 and a quantity of 3 with 2
                    // price decimals give a unit price of 33.33, while the line total stays 100,
                    // rounded to SumDecimals and negated on returns.
                    if (doc.UserFields.Fields.Item("U_VALRABEX_TAXINCL").Value.ToString().ToUpper().Trim() == "Y" &&
                         doc.UserFields.Fields.Item("U_VALRABEX_REVCALC").Value.ToString().ToUpper().Trim() == "Y" &&
                         doc.Lines.LineStatus == BoStatus.bost_Open &&
                         findTheseTaxLines.Count > 0)
                    {
                        // findTheseTaxLines can be empty when no tax line matched this row; such
                        // rows are skipped, so fTaxLine is not null here.
                        TaxResponseLight fTaxLine = findTheseTaxLines.FirstOrDefault();

                        // Only the first matched response line is used; its order follows the
                        // response.
                        doc.Lines.UnitPrice = Math.Abs(Math.Round(Convert.ToDouble(fTaxLine.lineAmount / fTaxLine.quantity), AvataxSettings.PriceDecimals));
                        doc.Lines.LineTotal = Math.Round(Convert.ToDouble(fTaxLine.lineAmount), AvataxSettings.SumDecimals) * factor;
                    }

                    // removing to prevent the overall loop from consuming too much CPU time.
                    foreach (TaxResponseLight item in findTheseTaxLines)
                    {
                        // Removing the consumed lines means each response line is applied to at
                        // most one row, and later rows search a shorter list.
                        taxLines.Remove(item);
                    }
                }
                fr.SetSucceed();
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                fr.SetFailed(ex);
            }
            return fr;
        }

        /// <summary>
        /// Copies tax results onto freight rows, matched when ref2 is "freight" plus the expense
        /// row's LineNum. It returns success at once when the response has no freight lines. Tax
        /// code, rate and amount, plus the VAT code and message when VAT Europe is on, are written
        /// only when MustSaveLineInfo is set.
        /// </summary>
        private static FunctionResult TaxResultSetFreightLineDetails(Documents doc, TaxCalculationModel tax)
        {
            FunctionResult fr = new FunctionResult();
            {
                int factor = 1;
                try
                {
                    if (tax.Request.type == DocumentType.ReturnOrder || tax.Request.type == DocumentType.ReturnInvoice)
                        factor = -1;

                    // ref2 is checked for null here because StartsWith would throw on a null
                    // value.
                    if (tax.Response.lines.Count(x => x.ref2 != null && x.ref2.StartsWith("freight")) < 1)
                    {
                        fr.SetSucceed();
                        return fr;
                    }

                    for (int i = 0; i < doc.Expenses.Count; i++)
                    {
                        doc.Expenses.SetCurrentLine(i);

                        if (tax.Response.lines.Count(x => x.ref2 == "freight" + doc.Expenses.LineNum.ToString()) > 0)
                        {
                            // Only one response line is taken per freight row; unlike item rows,
                            // several matches are not summed.
                            TransactionLineModel taxLine = tax.Response.lines.Where(x => x.ref2 == "freight" + doc.Expenses.LineNum.ToString()).First();

                            if (taxLine != null)
                            {
                                if (AvataxSettings.MustSaveLineInfo)
                                {
                                    doc.Expenses.UserFields.Fields.Item("U_VALRABEX_TAXCODE").Value =
                                        taxLine.taxCode.ToString();

                                    // The rate is the sum of this line's detail rates, stored as
                                    // positive text.
                                    doc.Expenses.UserFields.Fields.Item("U_VALRABEX_TAXRATE").Value =
                                        Math.Abs(Convert.ToDecimal(taxLine.details.Sum(x => x.rate))).ToString();

                                    doc.Expenses.UserFields.Fields.Item("U_VALRABEX_TAXTAXT").Value =
                                        Convert.ToDouble(taxLine.tax * factor);

                                    if (AvataxSettings.VATEuropeEnabled)
                                    {
                                        doc.Expenses.UserFields.Fields.Item("U_VALRABEX_VATCODE").Value = taxLine.vatCode.ToString();
                                        doc.Expenses.UserFields.Fields.Item("U_VALRABEX_AVMSG").Value = "";
                                        // When invoiceMessages is null, the message field stays
                                        // empty.
                                        if (tax.Response.invoiceMessages != null)
                                        {
                                            // Picks the first invoice message whose line numbers
                                            // include this freight's response line number.
                                            var temp = tax.Response.invoiceMessages.Where(x => x.lineNumbers.Contains(taxLine.lineNumber));
                                            if (temp.Count() > 0)
                                                doc.Expenses.UserFields.Fields.Item("U_VALRABEX_AVMSG").Value = temp.FirstOrDefault().content;
                                        }
                                    }
                                }


                                // Uses the same pair of header flags as item rows but only for
                                // open freight rows; the line total becomes the response's
                                // lineAmount.
                                if (doc.UserFields.Fields.Item("U_VALRABEX_TAXINCL").Value.ToString().ToUpper().Trim() == "Y" &&
                                     doc.UserFields.Fields.Item("U_VALRABEX_REVCALC").Value.ToString().ToUpper().Trim() == "Y" &&
                                     doc.Expenses.Status == BoStatus.bost_Open)
                                {
                                    doc.Expenses.LineTotal = Convert.ToDouble(taxLine.lineAmount);
                                }

                            }
                        }
                    }
                    fr.SetSucceed();
                }
                catch (Exception ex)
                {
                    Globals.LogError(ex, true);
                    fr.SetFailed(ex);
                }
            }
            return fr;
        }
    }
}
