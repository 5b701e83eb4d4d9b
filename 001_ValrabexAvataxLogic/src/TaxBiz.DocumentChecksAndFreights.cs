/*
 * Decides whether an SAP Business One sales document needs tax calculation and turns its freight
 * (additional expense) rows into line items of an AvaTax CreateTransactionModel. Every check
 * compares a row's tax code, or its VAT group under European localization, with the configured
 * AvaTax or external tax code or the exempt code, ignoring case. SapDocIsForTaxCalculation scans
 * document lines and their line-level expenses through DocLineMustProcess, then header expenses
 * through DocExpenseMustProcess. TaxRequestLoadFreights reuses DocExpenseMustProcess to filter
 * header expense rows, fills the shared static caches for ship-to addresses and warehouses on a
 * miss, and reads the first line already in the request. Errors are logged and returned as false
 * or as a failed FunctionResult instead of being thrown.
 */
using Valrabex.AvataxLogic.Models;
using Avalara.AvaTax.RestClient;
using SAPbobsCOM;
using System;
using System.Linq;
using Valrabex.Common;

namespace Valrabex.AvataxLogic
{
    public partial class TaxBiz
    {
        /// <summary>
        /// Only a value of "Y" after trimming and upper-casing counts, so "y " gives true. "N", an
        /// empty value or a field that cannot be read (the exception is logged) all give false.
        /// </summary>
        public static bool SapDocIsAddressExtensionDropShip(SAPbobsCOM.Documents doc)
        {
            try
            {
                return doc.AddressExtension.UserFields.Fields.Item("U_VALRABEX_DROPSHIPS").Value.ToString().Trim().ToUpper() == "Y";
            }
            catch (Exception ex)
            {
                Globals.LogError(ex);
                return false;
            }
        }

        /// <summary>
        /// Returns the trimmed override code, or an empty string after logging if the field cannot
        /// be read, so a caller sees a missing field the same way as a blank one.
        /// </summary>
        public static string SapDocAddressGetOverrideTaxCode(SAPbobsCOM.Documents doc)
        {
            try
            {
                return doc.AddressExtension.UserFields.Fields.Item("U_VALRABEX_CODOVERRIDES").Value.ToString().Trim();
            }
            catch (Exception ex)
            {
                Globals.LogError(ex);
                return "";
            }
        }

        /// <summary>
        /// Short-circuits on the first qualifying row: document lines (with their line-level
        /// expenses) are checked before header expenses. A document with no lines and no expenses
        /// gives false. With validateHasAvatax false, any document that has at least one line gives
        /// true at the first line.
        /// </summary>
        public static bool SapDocIsForTaxCalculation(SAPbobsCOM.Documents doc, bool validateHasAvatax)
        {
            var fr = new FunctionResult();
            try
            {
                for (int i = 0; i < doc.Lines.Count; i++)
                {
                    if (DocLineMustProcess(doc, i, validateHasAvatax)) { return true; }
                }
                for (int i = 0; i < doc.Expenses.Count; i++)
                {
                    if (DocExpenseMustProcess(doc, i)) { return true; }
                }
                return false;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex);
                fr.SetFailed(ex);
                return false;
            }
        }

        /// <summary>
        /// Moves the document's Lines cursor to lineNum as a side effect. The line qualifies if its
        /// own code matches; otherwise any of its line-level expenses may qualify it. With
        /// validateHasAvatax false it gives true without reading the line.
        /// </summary>
        private static bool DocLineMustProcess(SAPbobsCOM.Documents doc, int lineNum, bool validateHasAvatax)
        {
            var fr = new FunctionResult();
            try
            {
                if (!validateHasAvatax) { return true; }
                var lowerTaxCode = "";
                // ExternalTax mode compares against ExternalTaxCode; every other mode uses
                // AvataxTaxCode. For example, AvataxTaxCode "AVATAX" matches a line TaxCode of
                // "Avatax", because both sides are lower-cased.
                switch (AvataxSettings.AvataxMode)
                {
                    case AvataxSettings.AvataxModeType.ExternalTax:
                        lowerTaxCode = AvataxSettings.ExternalTaxCode.ToLower();
                        break;
                    default:
                        lowerTaxCode = AvataxSettings.AvataxTaxCode.ToLower();
                        break;
                }
                // The Lines object exposes only the current row, so the cursor must be set before
                // TaxCode or VatGroup is read.
                doc.Lines.SetCurrentLine(lineNum);
                switch (Globals.SapCompanyLocalization)
                {
                    case Globals.CompanyLocalization.EUROPE:
                        if (doc.Lines.VatGroup.ToLower() == lowerTaxCode || doc.Lines.VatGroup.ToLower() == AvataxSettings.AvataxExemptTaxCode.ToLower()) { return true; }
                        break;
                    default:
                        if (doc.Lines.TaxCode.ToLower() == lowerTaxCode || doc.Lines.TaxCode.ToLower() == AvataxSettings.AvataxExemptTaxCode.ToLower()) { return true; }
                        break;
                }
                // Only expense rows with a nonzero expense code and a nonzero total are compared.
                // The freight exclusion list is not consulted here, unlike for header expenses.
                for (int i = 0; i < doc.Lines.Expenses.Count; i++)
                {
                    doc.Lines.Expenses.SetCurrentLine(i);
                    if (doc.Lines.Expenses.ExpenseCode != 0 && doc.Lines.Expenses.LineTotal != 0)
                    {
                        switch (Globals.SapCompanyLocalization)
                        {
                            case Globals.CompanyLocalization.EUROPE:
                                if (doc.Lines.Expenses.VatGroup.ToLower() == lowerTaxCode || doc.Lines.Expenses.VatGroup.ToLower() == AvataxSettings.AvataxExemptTaxCode.ToLower()) { return true; }
                                break;
                            default:
                                if (doc.Lines.Expenses.TaxCode.ToLower() == lowerTaxCode || doc.Lines.Expenses.TaxCode.ToLower() == AvataxSettings.AvataxExemptTaxCode.ToLower()) { return true; }
                                break;
                        }
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex);
                fr.SetFailed(ex);
                return false;
            }
        }

        /// <summary>
        /// A header expense row qualifies only if its code is not excluded, its total is nonzero,
        /// and its tax code or VAT group matches. For example, a row with a matching code but a
        /// LineTotal of 0 gives false. Moves the Expenses cursor as a side effect.
        /// </summary>
        private static bool DocExpenseMustProcess(SAPbobsCOM.Documents doc, int lineNum)
        {
            var fr = new FunctionResult();
            try
            {
                var lowerTaxCode = "";
                switch (AvataxSettings.AvataxMode)
                {
                    case AvataxSettings.AvataxModeType.ExternalTax:
                        lowerTaxCode = AvataxSettings.ExternalTaxCode.ToLower();
                        break;
                    default:
                        lowerTaxCode = AvataxSettings.AvataxTaxCode.ToLower();
                        break;
                }
                doc.Expenses.SetCurrentLine(lineNum);
                // Exclusion is checked first, so an excluded freight code is never sent even when
                // its tax code matches.
                if (Data.FreightCodeMustExclude(doc.Expenses.ExpenseCode.ToString())) { return false; }
                switch (Globals.SapCompanyLocalization)
                {
                    case Globals.CompanyLocalization.EUROPE:
                        if (doc.Expenses.LineTotal != 0 && (doc.Expenses.VatGroup.ToLower() == lowerTaxCode || doc.Expenses.VatGroup.ToLower() == AvataxSettings.AvataxExemptTaxCode.ToLower())) { return true; }
                        break;
                    default:
                        if (doc.Expenses.LineTotal != 0 && (doc.Expenses.TaxCode.ToLower() == lowerTaxCode || doc.Expenses.TaxCode.ToLower() == AvataxSettings.AvataxExemptTaxCode.ToLower())) { return true; }
                        break;
                }
                return false;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex);
                fr.SetFailed(ex);
                return false;
            }
        }

        /// <summary>
        /// Builds one request line for a freight attached to a document line. The result is marked
        /// succeeded even when the freight is skipped, so success does not mean a line was added.
        /// </summary>
        private static FunctionResult TaxRequestLoadBodyLinesFreight(ref CreateTransactionModel req, int docLineNum, int freightNum, string freightCode, decimal freightTotal, string freightTaxCode, string avalaraTaxCode, bool isNegative, AddressLocationInfo shipFrom, AddressLocationInfo shipTo, decimal amountMarkUpPercentage, bool taxIncluded)
        {
            var X = 1;
            var negativeX = -1;
            var fr = new FunctionResult();
            try
            {
                fr.SetSucceed();
                //Exclude undesired freight codes
                if (freightCode == "" || freightTotal <= 0 || Data.FreightCodeMustExclude(freightCode)) { return fr; }
                //If the line tax is different, breakout
                if (avalaraTaxCode.ToLower() != freightTaxCode.ToLower() && AvataxSettings.AvataxExemptTaxCode.ToLower() != freightTaxCode.ToLower()) { return fr; }
                // The match on the freight cache ignores case. If no entry matches, FirstOrDefault
                // yields null, the next read of freight throws, and the catch returns a failed
                // result.
                var freight = Cache.cachedFreights.Where(x => x.ExpnsCode.ToLower() == freightCode.ToLower()).FirstOrDefault();
                var line = new LineItemModel();
                // Numbering continues the lines already in the request: with 3 lines present, this
                // one becomes "4".
                line.number = Convert.ToString(req.lines.Count() + 1);
                line.itemCode = freight.ExpnsName;
                line.amount = freightTotal;
                line.addresses = new AddressesModel();
                line.addresses.shipFrom = shipFrom;
                line.addresses.shipTo = shipTo;
                line.quantity = Convert.ToDecimal(X);
                line.discounted = AvataxSettings.FreightDiscountLine;
                line.ref1 = freightCode;
                // With docLineNum 2 and freightNum 0, ref2 is "LineAddExp2.0".
                line.ref2 = "LineAddExp" + docLineNum + "." + freightNum;
                line.taxIncluded = taxIncluded;
                line.customerUsageType = req.customerUsageType;
                // Markup is applied to the already positive total: 100 at 10 percent becomes 100 +
                // 1000/100 = 110.
                line.amount += ((line.amount * amountMarkUpPercentage) / 100);//Apply markup if applicable
                // A return is signalled by a quantity of -1; the amount itself stays positive.
                if (isNegative) { line.quantity = negativeX; }
                line.taxCode = freight.TaxCode;
                // The tax code still comes from the freight cache. Only the exemption code
                // reflects the SAP exempt code.
                if (AvataxSettings.AvataxExemptTaxCode.ToLower() == freightTaxCode.ToLower()) { line.exemptionCode = "Exempt TaxCode"; }
                req.lines.Add(line);
                fr.SetSucceed();
                return fr;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex);
                fr.SetFailed(ex);
                return fr;
            }
        }

        /// <summary>
        /// Appends one request line for each qualifying header expense row. If a lookup fails
        /// partway through, the lines added so far remain in req.
        /// </summary>
        private static FunctionResult TaxRequestLoadFreights(ref CreateTransactionModel req, bool cancelInvoice, SAPbobsCOM.Documents doc)
        {
            var negativeX = -1;
            var X = 1;
            var fr = new FunctionResult();
            try
            {
                // Because && binds tighter than ||, the quantity is negative in four cases: an
                // invoice sent as ReturnInvoice, a credit note that is not a cancellation, any
                // ReturnOrder, or a SalesInvoice being cancelled.
                var setNegative = (doc.DocObjectCode == SAPbobsCOM.BoObjectTypes.oInvoices && req.type == Avalara.AvaTax.RestClient.DocumentType.ReturnInvoice ||
                    doc.DocObjectCode == SAPbobsCOM.BoObjectTypes.oCreditNotes && !cancelInvoice ||
                    req.type == Avalara.AvaTax.RestClient.DocumentType.ReturnOrder ||
                    req.type == Avalara.AvaTax.RestClient.DocumentType.SalesInvoice && cancelInvoice) ? true : false;
                var taxIncluded = doc.UserFields.Fields.Item("U_VALRABEX_TAXINCL").Value.ToString().ToUpper().Trim() == "Y";
                var dropShipTaxIncAmtMarkupPerc = Convert.ToDecimal(0);
                // Drop-ship markup needs four things: the setting must be on, ShipToCode must be
                // present, the ship-to must be flagged drop-ship, and its state must equal the
                // configured state. The configured state is trimmed but the address state is not.
                // On a cache miss, a failed ShipToGet returns before any line is added.
                if (AvataxSettings.DropShipMarkupEnabled)
                {
                    if (!string.IsNullOrEmpty(doc.ShipToCode))
                    {
                        if (!Cache.cachedShipTos.ContainsKey(doc.ShipToCode))
                        {
                            fr = Data.ShipToGet(doc.CardCode, doc.ShipToCode);
                            if (!fr.succeed) { return fr; }
                            var shp = fr.returnObject as SapAddress;
                            Cache.cachedShipTos.Add(doc.ShipToCode, shp);
                        }
                    }
                    // With markup enabled, an empty ShipToCode skips the cache fill above, so no
                    // ship-to is looked up and no markup applies.
                    var custShipTo = string.IsNullOrEmpty(doc.ShipToCode) ? null : Cache.cachedShipTos[doc.ShipToCode];
                    if (custShipTo != null && custShipTo.IsDropShip && custShipTo.State == AvataxSettings.DropShipMarkupState.Trim())
                    {
                        dropShipTaxIncAmtMarkupPerc = AvataxSettings.DropShipMarkupPercentage;//set %markup when shiptoState = dropShipMarkupState
                    }
                }                
                // DocExpenseMustProcess filters out excluded codes, zero totals and non-matching
                // tax codes before any line is built.
                for (int currentFn = 0; currentFn < doc.Expenses.Count; currentFn++)
                {
                    doc.Expenses.SetCurrentLine(currentFn);
                    if (!DocExpenseMustProcess(doc, currentFn)) { continue; }
                    // As in the body-line loader, a code with no cached freight makes freight
                    // null, and the catch turns the resulting exception into a failed result.
                    var freight = Cache.cachedFreights.Where(x => x.ExpnsCode.ToLower() == doc.Expenses.ExpenseCode.ToString().ToLower()).FirstOrDefault();
                    var line = new LineItemModel();
                    line.number = Convert.ToString(req.lines.Count() + 1);
                    line.addresses = new AddressesModel();
                    line.itemCode = freight.ExpnsName;
                    line.description = freight.ExpnsName;
                    // The foreign-currency total is preferred when it is nonzero; otherwise the
                    // local total is used.
                    if (doc.Expenses.LineTotalFC != 0)
                        line.amount = Convert.ToDecimal(doc.Expenses.LineTotalFC);
                    else
                        line.amount = Convert.ToDecimal(doc.Expenses.LineTotal);
                    line.discounted = AvataxSettings.FreightDiscountLine;
                    line.entityUseCode = req.entityUseCode;                    
                    // A non-blank override tax code in the expense row takes precedence over the
                    // cached freight tax code.
                    if (doc.Expenses.UserFields.Fields.Item("U_VALRABEX_TAXCODOVER").Value.ToString().Trim() != "")
                        line.taxCode = doc.Expenses.UserFields.Fields.Item("U_VALRABEX_TAXCODOVER").Value.ToString().Trim();
                    else
                        line.taxCode = freight.TaxCode;
                    // Starts from the request's exemption number. The localization switch below
                    // may replace it with "Exempt TaxCode".
                    line.exemptionCode = req.exemptionNo;
                    // ref2 ties the line back to the expense row, for example "freight0" for
                    // LineNum 0.
                    line.ref2 = "freight" + doc.Expenses.LineNum;
                    line.taxIncluded = taxIncluded;
                    line.customerUsageType = req.customerUsageType;                    
                    // When both the tax-included and reverse-calculation flags are "Y", the amount
                    // becomes the expense's UDF value. A non-numeric value makes Convert.ToDecimal
                    // throw, which yields a failed result. The markup below then applies to this
                    // replaced amount.
                    if (doc.UserFields.Fields.Item("U_VALRABEX_TAXINCL").Value.ToString().ToUpper().Trim() == "Y" && doc.UserFields.Fields.Item("U_VALRABEX_REVCALC").Value.ToString().ToUpper().Trim() == "Y")
                        line.amount = Convert.ToDecimal(doc.Expenses.UserFields.Fields.Item("U_VALRABEX_ATXTWT").Value.ToString());//Override with UDF value if reversion calc is activati
                    line.amount += (line.amount * dropShipTaxIncAmtMarkupPerc / 100);//set %markup when shiptoState = dropShipMarkupState
                    //Set addresses
                    line.addresses.shipFrom = req.addresses.shipFrom;
                    // Addresses start from the request header. Later steps override them in order:
                    // the first line's shipTo, then the base document's shipTo, then location-only
                    // clearing, and finally the warehouse shipFrom.
                    line.addresses.shipTo = req.addresses.shipTo;
                    // Takes effect only when the request already holds a line with a shipTo, so
                    // item lines must be loaded before freights.
                    if (AvataxSettings.UseFirstLineShiptoForFreights)
                    {
                        if (req.lines.Count > 0)
                            if (req.lines.FirstOrDefault().addresses != null)
                                if (req.lines.FirstOrDefault().addresses.shipTo != null)
                                    line.addresses.shipTo = req.lines.FirstOrDefault().addresses.shipTo;
                    }
                    // The base document's ship-to wins over both earlier choices. If it has
                    // neither a country nor a postal code, shipTo becomes null and the line
                    // carries no ship-to.
                    if (AvataxSettings.UseBaseShipToDocAddressForFreights && doc.Expenses.BaseDocEntry > 0 && doc.Expenses.BaseDocType > 0)
                    {
                        fr = Data.ShipToFromDocumentFreight(doc.Expenses.BaseDocEntry, doc.Expenses.BaseDocType, doc.Expenses.BaseDocLine);
                        if (!fr.succeed) { return fr; }
                        var shp = fr.returnObject as SapAddress;
                        line.addresses.shipTo = shp.ToAddressLocation();
                        if (string.IsNullOrEmpty(line.addresses.shipTo.country) && string.IsNullOrEmpty(line.addresses.shipTo.postalCode))
                            line.addresses.shipTo = null;
                    }
                    // When a location code is present, the street, region, postal and coordinate
                    // fields are blanked, so the location code alone identifies the destination.
                    if (AvataxSettings.DoNotSendShipToIfLocationProvided && line.addresses.shipTo != null && !string.IsNullOrEmpty(line.addresses.shipTo.locationCode))
                    {
                        //Exclude shipTo properties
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
                    //Override exemption
                    switch (Globals.SapCompanyLocalization)
                    {
                        // Under European localization the VAT group decides exemption; other
                        // localizations use the tax code.
                        case Globals.CompanyLocalization.EUROPE:
                            if (doc.Expenses.VatGroup.ToLower() == AvataxSettings.AvataxExemptTaxCode.ToLower()) { line.exemptionCode = "Exempt TaxCode"; }
                            break;
                        default:
                            if (doc.Expenses.TaxCode.ToLower() == AvataxSettings.AvataxExemptTaxCode.ToLower()) { line.exemptionCode = "Exempt TaxCode"; }
                            break;
                    }
                    // A warehouse code in this UDF replaces shipFrom, served from the cache or
                    // loaded and cached on a miss. A failed load returns immediately.
                    var shipFromWhsCode = doc.Expenses.UserFields.Fields.Item("U_VALRABEX_ORIADDR").Value.ToString();
                    if (!string.IsNullOrEmpty(shipFromWhsCode))
                    {
                        if (Cache.cachedWarehouses.ContainsKey(shipFromWhsCode))
                            line.addresses.shipFrom = Cache.cachedWarehouses[shipFromWhsCode];
                        else
                        {
                            fr = Data.WhseAddressLocationGet(shipFromWhsCode);
                            if (!fr.succeed) { return fr; }
                            Cache.cachedWarehouses.Add(shipFromWhsCode, fr.returnObject as AddressLocationInfo);
                            line.addresses.shipFrom = Cache.cachedWarehouses[shipFromWhsCode];
                        }
                    }
                    // Quantity carries the sign chosen above: -1 for return or cancellation cases,
                    // otherwise 1.
                    if (setNegative) { line.quantity = negativeX; }
                    else { line.quantity = X; }
                    req.lines.Add(line);
                }
                fr.SetSucceed();
                return fr;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex);
                fr.SetFailed(ex);
                return fr;
            }
        }
    }
}
