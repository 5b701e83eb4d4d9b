/*
 * Turns the document's additional expenses into freight lines of the AvaTax request and passes a
 * form document's transaction to TaxBiz's log. Each expense that passes the filters gets a freight
 * definition from Cache.cachedFreights. Its amount is the net amount, or the gross amount with tax
 * included and reverse calculation, plus any drop-ship markup. Its ship-from and ship-to start
 * from the request header and are then replaced step by step. Ship-to, freight and warehouse data
 * live in the shared Cache dictionaries, which the ship-to and warehouse steps fill on first use.
 * Freight lines are numbered and may take their ship-to from the lines already in req.lines, so
 * the item lines are expected to be added first.
 */
using Valrabex.Common;
using Valrabex.AvataxLogic.Models;
using Avalara.AvaTax.RestClient;
using System;
using System.Linq;

namespace Valrabex.AvataxLogic
{
    public partial class VisualBiz
    {
        /// <summary>
        /// Freight lines of the request from the form document's additional expenses; the form twin
        /// of TaxBiz.TaxRequestLoadFreights, with the expense filter of TaxBiz.DocExpenseMustProcess.
        /// </summary>
        private static FunctionResult TaxRequestLoadFreights(ref CreateTransactionModel req, SapDocument sapDoc, bool cancelInvoice)
        {
            // A freight line's sign is set only by its quantity (-1 or 1, chosen at 146); the
            // amount keeps the expense's own sign.
            var negativeX = -1;
            var X = 1;
            var fr = new FunctionResult();
            try
            {
                // Negative for an invoice sent as a return invoice, a credit note that is not a
                // cancellation, any return order, or a sales invoice that is cancelled; for
                // example, a credit note with cancelInvoice true stays positive unless req.type is
                // ReturnOrder.
                var setNegative = (sapDoc.SapDocType == (int)SAPbobsCOM.BoObjectTypes.oInvoices && req.type == DocumentType.ReturnInvoice ||
                    sapDoc.SapDocType == (int)SAPbobsCOM.BoObjectTypes.oCreditNotes && !cancelInvoice ||
                    req.type == DocumentType.ReturnOrder ||
                    req.type == DocumentType.SalesInvoice && cancelInvoice) ? true : false;
                var taxIncluded = sapDoc.TaxIncludedUDF;
                // A markup of 0 makes the addition at 102 change nothing.
                var dropShipTaxIncAmtMarkupPerc = Convert.ToDecimal(0);
                if (AvataxSettings.DropShipMarkupEnabled)
                {
                    if (!string.IsNullOrEmpty(sapDoc.ShipToCode))
                    {
                        // Each ship-to code is read from the database once and then kept in the
                        // cache. A failed read ends the method before any freight line is added.
                        if (!Cache.cachedShipTos.ContainsKey(sapDoc.ShipToCode))
                        {
                            fr = Data.ShipToGet(sapDoc.CardCode, sapDoc.ShipToCode);
                            if (!fr.succeed) { return fr; }
                            var shp = fr.returnObject as SapAddress;
                            Cache.cachedShipTos.Add(sapDoc.ShipToCode, shp);
                        }
                    }
                    var custShipTo = Cache.cachedShipTos[sapDoc.ShipToCode];
                    if (custShipTo.IsDropShip && custShipTo.State == AvataxSettings.DropShipMarkupState.Trim())
                    {
                        dropShipTaxIncAmtMarkupPerc = AvataxSettings.DropShipMarkupPercentage;
                    }
                }
                // The tax code depends on the mode; expense tax codes are compared without regard
                // to case against it and against the exempt code.
                var lowerTaxCode = (AvataxSettings.AvataxMode == AvataxSettings.AvataxModeType.ExternalTax ? AvataxSettings.ExternalTaxCode : AvataxSettings.AvataxTaxCode).ToLower();
                foreach (var expense in sapDoc.AdditionalExpenses)
                {
                    if (Data.FreightCodeMustExclude(expense.ExpnsCode)) { continue; }
                    // Expenses with a zero amount, or with a tax code that is neither the mode's
                    // code nor the exempt code, send no line.
                    if (expense.Amount == 0 || (expense.TaxCode.ToLower() != lowerTaxCode && expense.TaxCode.ToLower() != AvataxSettings.AvataxExemptTaxCode.ToLower())) { continue; }
                    var freight = Cache.cachedFreights.Where(x => x.ExpnsCode.ToLower() == expense.ExpnsCode.ToLower()).FirstOrDefault();
                    var line = new LineItemModel();
                    // Numbering continues after the existing lines: with 3 item lines, the first
                    // freight line is "4".
                    line.number = Convert.ToString(req.lines.Count() + 1);
                    line.addresses = new AddressesModel();
                    line.itemCode = freight.ExpnsName;
                    line.description = freight.ExpnsName;
                    line.amount = expense.Amount;
                    line.discounted = AvataxSettings.FreightDiscountLine;
                    line.entityUseCode = req.entityUseCode;
                    // An override made only of spaces falls back to the freight definition's tax
                    // code.
                    if (!string.IsNullOrEmpty(expense.TaxCodeOverride) && expense.TaxCodeOverride.Trim() != "")
                        line.taxCode = expense.TaxCodeOverride.Trim();
                    else
                        line.taxCode = freight.TaxCode;
                    line.exemptionCode = req.exemptionNo;
                    // The form reference ("freight" + row) is what the results are matched back by.
                    line.ref2 = expense.Ref;
                    line.taxIncluded = taxIncluded;
                    line.customerUsageType = req.customerUsageType;
                    // With both flags set, the line carries the gross amount instead of the net
                    // one.
                    if (sapDoc.TaxIncludedUDF && sapDoc.ReverseCalculationUDF)
                        line.amount = expense.AmountWithTaxes;
                    // The markup is applied after the gross swap: 100 with a 5 percent markup
                    // becomes 105.
                    line.amount += (line.amount * dropShipTaxIncAmtMarkupPerc / 100);
                    // The order of the following steps decides which address wins: header, then
                    // first line's ship-to, then base-document freight address, then blanking when
                    // a location code is set.
                    line.addresses.shipFrom = req.addresses.shipFrom;
                    line.addresses.shipTo = req.addresses.shipTo;
                    if (AvataxSettings.UseFirstLineShiptoForFreights)
                    {
                        if (req.lines.Count > 0)
                            if (req.lines.FirstOrDefault().addresses != null)
                                if (req.lines.FirstOrDefault().addresses.shipTo != null)
                                    line.addresses.shipTo = req.lines.FirstOrDefault().addresses.shipTo;
                    }
                    // A base-document address with neither a country nor a postal code leaves the
                    // line with no ship-to. The checks at 121 allow for that null.
                    if (AvataxSettings.UseBaseShipToDocAddressForFreights && expense.BaseEntry > 0 && expense.BaseType > 0)
                    {
                        fr = Data.ShipToFromDocumentFreight(expense.BaseEntry, expense.BaseType, expense.BaseLine);
                        if (!fr.succeed) { return fr; }
                        var shp = fr.returnObject as SapAddress;
                        line.addresses.shipTo = shp.ToAddressLocation();
                        if (string.IsNullOrEmpty(line.addresses.shipTo.country) && string.IsNullOrEmpty(line.addresses.shipTo.postalCode))
                            line.addresses.shipTo = null;
                    }
                    if (AvataxSettings.DoNotSendShipToIfLocationProvided && line.addresses.shipTo != null && !string.IsNullOrEmpty(line.addresses.shipTo.locationCode))
                    {
                        line.addresses.shipTo.city = "";
                        line.addresses.shipTo.country = "";
                        line.addresses.shipTo.postalCode = "";
                        line.addresses.shipTo.region = "";
                        line.addresses.shipTo.line1 = "";
                        line.addresses.shipTo.line2 = "";
                        line.addresses.shipTo.line3 = "";
                        line.addresses.shipTo.latitude = 0;
                        line.addresses.shipTo.longitude = 0;
                    }
                    // The exempt tax code replaces any exemption number taken from the request.
                    if (expense.TaxCode.ToLower() == AvataxSettings.AvataxExemptTaxCode.ToLower()) { line.exemptionCode = "Exempt TaxCode"; }
                    if (!string.IsNullOrEmpty(expense.OriginAddress))
                    {
                        if (Cache.cachedWarehouses.ContainsKey(expense.OriginAddress))
                            line.addresses.shipFrom = Cache.cachedWarehouses[expense.OriginAddress];
                        else
                        {
                            fr = Data.WhseAddressLocationGet(expense.OriginAddress);
                            if (!fr.succeed) { return fr; }
                            Cache.cachedWarehouses.Add(expense.OriginAddress, fr.returnObject as AddressLocationInfo);
                            line.addresses.shipFrom = Cache.cachedWarehouses[expense.OriginAddress];
                        }
                    }
                    if (setNegative) { line.quantity = negativeX; }
                    else { line.quantity = X; }
                    req.lines.Add(line);
                }
                // SetSucceed with no argument clears any returnObject left by the lookups, so a
                // success hands back no object.
                fr.SetSucceed();
                return fr;
            }
            catch (Exception ex)
            {
                // Lines appended before the exception stay in req, because req is passed by
                // reference.
                Globals.LogError(ex);
                fr.SetFailed(ex);
                return fr;
            }
        }

        /// <summary>
        /// Log Avatax Transaction of a form document, through TaxBiz's log.
        /// </summary>
        private static FunctionResult LogAvaTaxTransaction(SapDocument sapDoc, string calcMethod, CreateTransactionModel req, TransactionModel resp)
        {
            // The document's object type goes in as its number, followed by its name.
            return TaxBiz.LogAvaTaxTransaction(sapDoc.SapDocType.ToString(), sapDoc.SapDocTypeStr, calcMethod, req, resp);
        }
    }
}
