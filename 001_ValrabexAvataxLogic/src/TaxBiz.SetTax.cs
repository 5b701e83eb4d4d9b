/*
 * Writes a tax calculation result back onto an SAP Business One DI API document, along with a few
 * related document adjustments. SetTaxToDocument first stamps the tax total, a calculated flag, a
 * timestamp and a freight sum into user fields. Unless only those fields are wanted, it then
 * places the tax on the document by mode: as an item line, as freight expenses or as external tax,
 * with down payments always taking the line route. It may also write per-line tax details, and it
 * refreshes a mileage line. Helpers draw down payments against an invoice total, save the
 * document, and clear the tax fields and reload the document before an update when needed. Every
 * method reports through a FunctionResult, and exceptions are logged and turned into a failed
 * result rather than thrown.
 */
using Valrabex.Common;
using Valrabex.ServiceLayer.Models;
using Avalara.AvaTax.RestClient;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Linq;
using System.Text;
using Valrabex.AvataxLogic.Models;
using System.Xml.Serialization;
using static Valrabex.AvataxLogic.Globals;

namespace Valrabex.AvataxLogic
{
    public partial class TaxBiz
    {
        static FunctionResult SetTaxToDocument(SAPbobsCOM.Documents doc, TaxCalculationModel tax, bool onlyUdfs)
        {
            FunctionResult result = new FunctionResult();
            // Running sum of the freight expenses listed in FreighsToDisplaySum, taken from both
            // the header and the line level; it stays 0 for down payments.
            double FreightAmount = 0;
            try
            {
                doc.UserFields.Fields.Item("U_VALRABEX_TAXSATAX").Value = TaxResponseGetTotal(tax);
                doc.UserFields.Fields.Item("U_VALRABEX_ATCAL").Value = "Y";
                doc.UserFields.Fields.Item("U_VALRABEX_TAXCDAT").Value = DateTime.Now;
                // Down payments skip the freight sum, so their U_VALRABEX_FGTCHR is always written
                // as "0".
                if (doc.DocObjectCode != SAPbobsCOM.BoObjectTypes.oDownPayments)
                {
                    var rr = 0;
                    // Header-level expenses. SetCurrentLine takes the pre-increment index, so rows
                    // 0..Count-1 are visited.
                    while (rr < doc.Expenses.Count)
                    {
                        doc.Expenses.SetCurrentLine(rr++);
                        // A row counts when its expense code matches any configured display
                        // freight. The foreign-currency total is used when it is positive,
                        // otherwise the local total. For example, LineTotalFC 0 and LineTotal 25
                        // adds 25.
                        if (AvataxSettings.FreighsToDisplaySum.Count(x => x.ExpnsCode == doc.Expenses.ExpenseCode.ToString()) > 0) if (doc.Expenses.LineTotalFC > 0) FreightAmount += doc.Expenses.LineTotalFC; else FreightAmount += doc.Expenses.LineTotal;
                    }
                    var i = 0;
                    // Same sum for expenses attached to each document line, so freight is counted
                    // at both levels.
                    while (i < doc.Lines.Count)
                    {
                        doc.Lines.SetCurrentLine(i++);
                        var j = 0;
                        while (j < doc.Lines.Expenses.Count)
                        {
                            doc.Lines.Expenses.SetCurrentLine(j++);
                            if (AvataxSettings.FreighsToDisplaySum.Count(x => x.ExpnsCode == doc.Lines.Expenses.ExpenseCode.ToString()) > 0) if (doc.Lines.Expenses.LineTotalFC > 0) FreightAmount += doc.Lines.Expenses.LineTotalFC; else FreightAmount += doc.Lines.Expenses.LineTotal;
                        }
                    }
                }
                // Stored as text through ToString, so the decimal format follows the current
                // culture.
                doc.UserFields.Fields.Item("U_VALRABEX_FGTCHR").Value = FreightAmount.ToString();
                // When onlyUdfs is true the method stops after the user fields, and the lines,
                // expenses and mileage line are left untouched.
                if (!onlyUdfs)
                {
                    if (doc.DocObjectCode == SAPbobsCOM.BoObjectTypes.oDownPayments) result = TaxResultSetAsLineItem(doc, tax);
                    else
                        switch (AvataxSettings.AvataxMode)
                        {
                            case AvataxSettings.AvataxModeType.Item: result = TaxResultSetAsLineItem(doc, tax); break;
                            case AvataxSettings.AvataxModeType.Freight: result = TaxResultSetAsFreight(doc, tax); break;
                            case AvataxSettings.AvataxModeType.ExternalTax: result = TaxResultSetAsExternal(doc, tax); break;
                        }
                    // Each later step runs only if the previous one succeeded, and the first
                    // failure is returned as is.
                    if (!result.succeed) return result;

                    // && binds tighter than ||, so details are written when MustSaveLineInfo is
                    // set, or when both TAXINCL and REVCALC are "Y" (compared trimmed and
                    // upper-cased).
                    if (AvataxSettings.MustSaveLineInfo || doc.UserFields.Fields.Item("U_VALRABEX_TAXINCL").Value.ToString().ToUpper().Trim() == "Y" && doc.UserFields.Fields.Item("U_VALRABEX_REVCALC").Value.ToString().ToUpper().Trim() == "Y")
                    {
                        result = TaxResultSetBodyLineDetails(doc, tax);
                        if (!result.succeed) return result;
                        result = TaxResultSetFreightLineDetails(doc, tax);
                        if (!result.succeed) return result;
                    }
                    // The mileage line is refreshed after the tax placement, so it can come after
                    // a tax line that has just been added.
                    result = MileageCustomTaxSetLine(doc);
                    if (!result.succeed) return result;

                }
                return result;
            }
            catch (Exception ex)
            {
                LogError(ex, true);
                result.SetFailed(ex);
                return result;
            }
        }

        /// <summary>
        /// Spreads the open amounts of the attached incoming down payments across an invoice until
        /// its document total is used up, applied in row and detail order.
        /// </summary>
        static FunctionResult ApplyDownPaymentsToZeroBalance(SAPbobsCOM.Documents doc)
        {
            FunctionResult psb = new FunctionResult();
            psb.SetSucceed();
            try
            {
                // Only invoices are handled. Other document types return success without changes.
                if (doc.DocObjectCode != SAPbobsCOM.BoObjectTypes.oInvoices) return psb;
                SapDocumentInfo docInfo = Data.DocumentInfoGet(doc);
                // Amount of the invoice total that is still uncovered; each applied amount is
                // taken from it.
                double docTotalRemaining = docInfo.DocumentTotal;
                for (int n = 0; n < doc.DownPaymentsToDraw.Count; n++)
                {
                    doc.DownPaymentsToDraw.SetCurrentLine(n);
                    // Every drawn amount on the row is reset to 0 before it is rebuilt from the
                    // details below, so earlier draws are discarded.
                    doc.DownPaymentsToDraw.AmountToDraw = 0;
                    doc.DownPaymentsToDraw.GrossAmountToDraw = 0;
                    doc.DownPaymentsToDraw.AmountToDrawFC = 0;
                    doc.DownPaymentsToDraw.AmountToDrawSC = 0;
                    doc.DownPaymentsToDraw.GrossAmountToDrawFC = 0;
                    doc.DownPaymentsToDraw.GrossAmountToDrawSC = 0;
                    for (int i = 0; i < doc.DownPaymentsToDraw.DownPaymentsToDrawDetails.Count; i++)
                    {
                        doc.DownPaymentsToDraw.DownPaymentsToDrawDetails.SetCurrentLine(i);
                        // Only detail lines of type pltIncoming draw. Once docTotalRemaining
                        // reaches 0, the remaining details get no draw at all.
                        if (doc.DownPaymentsToDraw.DownPaymentsToDrawDetails.LineType == SAPbobsCOM.LineTypeEnum.pltIncoming)
                        {
                            if (docTotalRemaining > 0)
                            {
                                double amountToApply = 0;
                                // psb is reused here. A failed lookup is returned at once, and on
                                // success its returnObject holds the open amount.
                                psb = Data.DownPaymentGetOpenAmount(doc.DownPaymentsToDraw.DownPaymentsToDrawDetails.DocEntry);
                                if (!psb.succeed) return psb;
                                var downPaymentAmoutToZero = System.Convert.ToDouble(psb.returnObject);
                                double downPaymentRemaining = downPaymentAmoutToZero;
                                if (downPaymentRemaining > 0)
                                {
                                    // The smaller of the open amount and the remaining total is
                                    // applied. For example, with a total of 100 and open amounts
                                    // of 60 and then 70, the first detail draws 60 and the second
                                    // draws 40, leaving 0.
                                    if (downPaymentRemaining >= docTotalRemaining) amountToApply = docTotalRemaining; else amountToApply = downPaymentRemaining;
                                    docTotalRemaining -= amountToApply;
                                    doc.DownPaymentsToDraw.AmountToDraw += amountToApply;
                                    doc.DownPaymentsToDraw.GrossAmountToDraw += amountToApply;
                                    // The amount is added to the FC total when that total already
                                    // holds a positive value, otherwise to the SC total. The gross
                                    // totals use the same rule.
                                    if (doc.DownPaymentsToDraw.AmountToDrawFC > 0) doc.DownPaymentsToDraw.AmountToDrawFC += amountToApply; else doc.DownPaymentsToDraw.AmountToDrawSC += amountToApply;
                                    if (doc.DownPaymentsToDraw.GrossAmountToDrawFC > 0) doc.DownPaymentsToDraw.GrossAmountToDrawFC += amountToApply; else doc.DownPaymentsToDraw.GrossAmountToDrawSC += amountToApply;
                                    doc.DownPaymentsToDraw.DownPaymentsToDrawDetails.AmountToDraw = amountToApply;
                                    doc.DownPaymentsToDraw.DownPaymentsToDrawDetails.GrossAmountToDraw = amountToApply;
                                    // On the detail line, the FC and SC amounts are overwritten
                                    // only where they are already positive.
                                    if (doc.DownPaymentsToDraw.DownPaymentsToDrawDetails.AmountToDrawFC > 0) doc.DownPaymentsToDraw.DownPaymentsToDrawDetails.AmountToDrawFC = amountToApply;
                                    if (doc.DownPaymentsToDraw.DownPaymentsToDrawDetails.AmountToDrawSC > 0) doc.DownPaymentsToDraw.DownPaymentsToDrawDetails.AmountToDrawSC = amountToApply;
                                    if (doc.DownPaymentsToDraw.DownPaymentsToDrawDetails.GrossAmountToDrawFC > 0) doc.DownPaymentsToDraw.DownPaymentsToDrawDetails.GrossAmountToDrawFC = amountToApply;
                                    if (doc.DownPaymentsToDraw.DownPaymentsToDrawDetails.GrossAmountToDrawSC > 0) doc.DownPaymentsToDraw.DownPaymentsToDrawDetails.GrossAmountToDrawSC = amountToApply;
                                }
                            }
                        }
                    }
                }
                psb.SetSucceed();
                return psb;
            }
            catch (Exception ex)
            {
                LogError(ex, true);
                psb.SetFailed(ex);
                return psb;
            }
        }

        /// <summary>
        /// Saves the document's current state through the DI API. Update returns 0 on success.
        /// </summary>
        static FunctionResult UpdateDocument(SAPbobsCOM.Documents doc)
        {
            FunctionResult result = new FunctionResult();
            try
            {
                var diApiResult = doc.Update();
                if (diApiResult == 0) result.SetSucceed();
                else result.SetFailed(Globals.SBOCompany.GetLastErrorCode() + "-" + Globals.SBOCompany.GetLastErrorDescription());
                return result;
            }
            catch (Exception ex)
            {
                LogError(ex, true);
                result.SetFailed(ex);
                return result;
            }
        }

        /// <summary>
        /// True only when the document has at least one closed line and at least one line carrying
        /// tax jurisdictions. These need not be the same line.
        /// </summary>
        static bool ShouldDiApiClearTaxBeforeDocumentUpdate(SAPbobsCOM.Documents doc)
        {
            try
            {
                // A document with no lines never needs the clearing pass.
                if (doc.Lines.Count == 0) return false;
                bool hasDoubtfulLine = false;
                bool hasTaxJurisdiction = false;
                for (var i = 0; i < doc.Lines.Count; i++)
                {
                    doc.Lines.SetCurrentLine(i);
                    if (doc.Lines.LineStatus == SAPbobsCOM.BoStatus.bost_Close) hasDoubtfulLine = true;
                    if (doc.Lines.TaxJurisdictions != null && doc.Lines.TaxJurisdictions.Count > 0) hasTaxJurisdiction = true;
                }
                return hasDoubtfulLine && hasTaxJurisdiction;
            }
            catch (Exception)
            {
                // Any exception reading the lines is treated as "no clearing needed", so the
                // caller goes on without it.
                return false;
            }
        }

        /// <summary>
        /// When the line check calls for it, resets the tax total to 0 and the calculated flag to
        /// "N", saves the document, then reloads it. After this the caller works on the stored
        /// state rather than the in-memory one.
        /// </summary>
        static FunctionResult DiApiDummyClearTaxUdfsAndReloadDocument(SAPbobsCOM.Documents doc)
        {
            FunctionResult result = new FunctionResult();
            try
            {
                if (!ShouldDiApiClearTaxBeforeDocumentUpdate(doc))
                {
                    result.SetSucceed();
                    return result;
                }
                // The key is captured before Update, so the same document can be fetched again by
                // GetByKey afterwards.
                int documentEntry = doc.DocEntry;
                doc.UserFields.Fields.Item("U_VALRABEX_TAXSATAX").Value = 0;
                doc.UserFields.Fields.Item("U_VALRABEX_ATCAL").Value = "N";
                result = UpdateDocument(doc);
                if (!result.succeed) return result;
                // Reloading refreshes every field and line of doc from the database. If the key no
                // longer resolves, a failure naming the entry is returned.
                if (!doc.GetByKey(documentEntry))
                {
                    result.SetFailed(String.Format("Document entry {0} could not be reloaded after clearing tax UDFs", documentEntry));
                    return result;
                }
                result.SetSucceed();
                return result;
            }
            catch (Exception ex)
            {
                LogError(ex, true);
                result.SetFailed(ex);
                return result;
            }
        }

        /// <summary>
        /// Puts the whole tax total on a single line with quantity 1 and unit price equal to the
        /// total. An existing tax line is reused if there is one, otherwise one is added.
        /// </summary>
        static FunctionResult TaxResultSetAsLineItem(SAPbobsCOM.Documents doc, TaxCalculationModel tax)
        {
            FunctionResult result = new FunctionResult();
            bool lineItemFound = false;
            try
            {
                // Freight exclusions are cleared only for non-down-payment documents. The variant
                // is chosen by company version, using 930220 as the threshold.
                if (doc.DocObjectCode != SAPbobsCOM.BoObjectTypes.oDownPayments)
                {
                    if (SBOCompany.Version >= 930220) result = FreightsToExcludeClearData(doc);
                    else result = FreightsToExcludeClearDataSAP92(doc);
                    if (!result.succeed) return result;
                }
                // Searches for the tax line by ItemCode on item documents, or by ItemDescription
                // on service documents. The match is trimmed and case-insensitive, and the first
                // match wins.
                for (int i = 0; i < doc.Lines.Count; i++)
                {
                    doc.Lines.SetCurrentLine(i);
                    if (doc.DocType == SAPbobsCOM.BoDocumentTypes.dDocument_Items)
                    {
                        if (doc.Lines.ItemCode.Trim().ToLower() == AvataxSettings.AvataxLineItem.ToLower())
                        {
                            lineItemFound = true;
                            break;
                        }
                    }
                    else
                    {
                        if (doc.Lines.ItemDescription.Trim().ToLower() == AvataxSettings.AvataxLineItem.ToLower())
                        {
                            lineItemFound = true;
                            break;
                        }
                    }
                }
                // When no line matches, a new line is added and becomes the current one. Otherwise
                // the break leaves the matched line current.
                if (!lineItemFound)
                {
                    doc.Lines.Add();
                    if (doc.DocType == SAPbobsCOM.BoDocumentTypes.dDocument_Items) doc.Lines.ItemCode = AvataxSettings.AvataxLineItem;
                    else
                    {
                        // A service line has no item master to supply defaults, so its tax code
                        // and G/L account are set from the settings here.
                        doc.Lines.ItemDescription = AvataxSettings.AvataxLineItem;
                        doc.Lines.TaxCode = AvataxSettings.AvataxTaxCode;
                        doc.Lines.AccountCode = AvataxSettings.JournalAccountCode;
                    }
                }
                // The amount is written to whichever line is current. For example, a total of
                // 12.34 gives Quantity 1, UnitPrice 12.34 and DiscountPercent 0.
                doc.Lines.LineTotal = TaxResponseGetTotal(tax);
                doc.Lines.Quantity = 1;
                doc.Lines.UnitPrice = doc.Lines.LineTotal;
                doc.Lines.DiscountPercent = 0;
                return result;
            }
            catch (Exception ex)
            {
                LogError(ex, true);
                result.SetFailed(ex);
                return result;
            }
        }

        /// <summary>
        /// For item documents shipped to the configured state, sets the mileage line to a
        /// percentage of the total of the lines whose item field holds the configured value. The
        /// line is added if it is missing.
        /// </summary>
        static FunctionResult MileageCustomTaxSetLine(SAPbobsCOM.Documents doc)
        {
            FunctionResult result = new FunctionResult();
            SAPbobsCOM.Recordset rs = null;
            string sql;
            double subtotal = 0;
            int milagelineNumber = -1;
            try
            {
                // Returns the unset result when mileage is disabled, the ship-to state differs, or
                // the document is not an item document.
                if (!AvataxSettings.MileageCalcEnabled) return result;
                if (AvataxSettings.MileageShipToState != doc.AddressExtension.ShipToState) return result;
                if (doc.DocType != SAPbobsCOM.BoDocumentTypes.dDocument_Items) return result;
                rs = (SAPbobsCOM.Recordset)Globals.SBOCompany.GetBusinessObject(SAPbobsCOM.BoObjectTypes.BoRecordset);
                for (int i = 0; i < doc.Lines.Count; i++)
                {
                    doc.Lines.SetCurrentLine(i);
                    // One query per line reads the item field named by MileageItemUDF. Single
                    // quotes in the item code are doubled before it goes into the SQL text.
                    sql = string.Format(Globals.dbRes.GetString("ItemGetField"), AvataxSettings.MileageItemUDF, doc.Lines.ItemCode.Trim().Replace("'", "''"));
                    rs.DoQuery(sql);
                    // The mileage line itself is summed too if its item field matches.
                    if (rs.Fields.Item(0).Value.ToString().Trim() == AvataxSettings.MileageItemUDFValue) subtotal += doc.Lines.LineTotal;
                    // If the mileage item appears more than once, the last occurrence is the one
                    // updated.
                    if (doc.Lines.ItemCode.Trim().ToLower() == AvataxSettings.MileageItem.ToLower()) milagelineNumber = i;
                };
                if (milagelineNumber == -1)
                {
                    doc.Lines.Add();
                    doc.Lines.ItemCode = AvataxSettings.MileageItem;
                    doc.Lines.Quantity = 1;
                }
                else doc.Lines.SetCurrentLine(milagelineNumber);
                // Rounded to 2 places. For example, a subtotal of 1000 at a MileagePercent of 2.5
                // gives 25.00.
                doc.Lines.LineTotal = Math.Round(subtotal * AvataxSettings.MileagePercent / 100, 2);
                return result;
            }
            catch (Exception ex)
            {
                LogError(ex, true);
                result.SetFailed(ex);
                return result;
            }
            finally { Globals.ReleaseObject(rs); }
        }

        /// <summary>
        /// Places the tax on freight expenses. It first clears tax from the item lines and clears
        /// the excluded freights, then writes either one combined freight row or one row per
        /// jurisdiction level, depending on DiscriminateTaxes.
        /// </summary>
        static FunctionResult TaxResultSetAsFreight(SAPbobsCOM.Documents doc, TaxCalculationModel tax)
        {
            FunctionResult result = new FunctionResult();
            string freightCode;
            try
            {
                result = ItemLineTaxClear(doc);
                if (!result.succeed) return result;
                if (SBOCompany.Version >= 930220) result = FreightsToExcludeClearData(doc);
                else result = FreightsToExcludeClearDataSAP92(doc);
                if (!result.succeed) return result;
                if (!AvataxSettings.DiscriminateTaxes)
                {
                    // With branch freight enabled, the code comes from the first mapping for the
                    // invoice's branch. A branch with no mapping makes FirstOrDefault return null,
                    // the property access throws, and the catch below reports it.
                    if (AvataxSettings.UseFreightByBranch && AvataxSettings.SapCompanyUsesBranches) freightCode = AvataxSettings.FreightByBranch.Where(x => x.BranchId == doc.BPL_IDAssignedToInvoice).FirstOrDefault().FreightCode;
                    else freightCode = AvataxSettings.AvataxFreightCode.ToLower();
                    bool expFound = false;
                    for (int k = 0; k < doc.Expenses.Count; k++)
                    {
                        doc.Expenses.SetCurrentLine(k);
                        // The expense code is compared as text with freightCode. A match is reused
                        // so that repeated calculations overwrite one row instead of adding more.
                        if (doc.Expenses.ExpenseCode.ToString() == freightCode)
                        {
                            expFound = true;
                            break;
                        }
                    }
                    if (!expFound)
                    {
                        // An empty first expense row (code 0) is filled directly. A row that
                        // already holds a code causes a new row to be added.
                        doc.Expenses.SetCurrentLine(0);
                        if (doc.Expenses.ExpenseCode > 0) doc.Expenses.Add();
                        // Takes the first cached freight whose code matches and converts that code
                        // to the integer ExpenseCode.
                        doc.Expenses.ExpenseCode = Convert.ToInt32(Cache.cachedFreights.FirstOrDefault(x => x.ExpnsCode == freightCode).ExpnsCode);
                    }
                    doc.Expenses.LineTotal = TaxResponseGetTotal(tax);
                }
                // Per-jurisdiction freights are written in the order country, state, county, city,
                // special, stopping at the first failure.
                if (AvataxSettings.DiscriminateTaxes)
                {
                    result = TaxResultSummarySetAsFreight(AvataxSettings.FreightCountry, "Country", JurisdictionType.Country, doc, tax);
                    if (!result.succeed) return result;
                    result = TaxResultSummarySetAsFreight(AvataxSettings.FreightState, "State", JurisdictionType.State, doc, tax);
                    if (!result.succeed) return result;
                    result = TaxResultSummarySetAsFreight(AvataxSettings.FreightCounty, "County", JurisdictionType.County, doc, tax);
                    if (!result.succeed) return result;
                    result = TaxResultSummarySetAsFreight(AvataxSettings.FreightCity, "City", JurisdictionType.City, doc, tax);
                    if (!result.succeed) return result;
                    result = TaxResultSummarySetAsFreight(AvataxSettings.FreightSpecial, "Special", JurisdictionType.Special, doc, tax);
                    if (!result.succeed) return result;
                }
                result.SetSucceed();
                return result;
            }
            catch (Exception ex)
            {
                LogError(ex, true);
                result.SetFailed(ex);
                return result;
            }
        }
    }
}
