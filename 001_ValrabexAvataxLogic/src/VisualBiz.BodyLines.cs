/*
 * Builds the per-line part of an AvaTax CreateTransactionModel from an SAP document. Each document
 * line becomes at most one item or service line, plus up to three freight lines, all appended to
 * req.lines. TaxRequestLoadBodyLines fixes the sign for the whole document once. Then, for each
 * line, it resolves the ship-from and ship-to addresses and, with VAT Europe enabled, the
 * point-of-order-acceptance, import and goods-place addresses, and fills in amounts and tax codes.
 * It passes each of the line's three freight slots, with the line's addresses and any drop-ship
 * markup, to TaxRequestLoadBodyLinesFreight. Warehouse addresses go through the shared
 * Cache.cachedWarehouses dictionary, which is filled on first use. Both methods report through
 * FunctionResult: the first failure returns at once, and any lines already appended stay in
 * req.lines.
 */
using Valrabex.AvataxLogic.Models;

using Valrabex.Common;
using Avalara.AvaTax.RestClient;
using SAPbouiCOM;
using System;
using System.Data;
using System.Linq;

namespace Valrabex.AvataxLogic
{
    public partial class VisualBiz
    {
        /// <summary>
        /// Appends AvaTax lines to req for every qualifying line of sapDoc. It returns a failed
        /// FunctionResult on the first lookup or validation failure and a succeeded one after the
        /// loop. The form parameter is not read here.
        /// </summary>
        private static FunctionResult TaxRequestLoadBodyLines(ref CreateTransactionModel req, Form form, SapDocument sapDoc, bool cancelInvoice)
        {
            // negativeFactor flips quantities and tax-only amounts on negative documents;
            // serviceQuantity is the fixed quantity every service line starts with.
            int negativeFactor = -1; int serviceQuantity = 1;
            // fr is reused for every lookup below, so its state after each call decides whether
            // the method continues or returns.
            FunctionResult fr = new FunctionResult();
            string whsCode;
            bool isNegative = false;
            string taxCodeStr = "";
            // Holds the drop-ship markup chosen for the current line so the same percentage can be
            // passed on to that line's freight lines.
            Decimal markUpPercentage = decimal.Zero;            
            try
            {
                // Since && binds tighter than ||, the document is negative in any one of these
                // cases: form type "133" with a ReturnInvoice; form type "179" when not
                // cancelling; any ReturnOrder; or a SalesInvoice being cancelled.
                if (sapDoc.FormType == "133" && req.type == DocumentType.ReturnInvoice || sapDoc.FormType == "179" && !cancelInvoice || req.type == DocumentType.ReturnOrder || (req.type == DocumentType.SalesInvoice && cancelInvoice))
                    isNegative = true;

                foreach (SapDocumentLine line in sapDoc.Lines)
                {
                    // Reset for each line so a markup from an earlier line never reaches this
                    // line's freight.
                    markUpPercentage = decimal.Zero;
                    LineItemModel tl;    
                    // The code that marks a line as handled by AvaTax depends on the mode:
                    // ExternalTaxCode in ExternalTax mode, AvataxTaxCode otherwise.
                    switch (AvataxSettings.AvataxMode)
                    {
                        case AvataxSettings.AvataxModeType.ExternalTax:
                            taxCodeStr = AvataxSettings.ExternalTaxCode;
                            break;
                        default:
                            taxCodeStr = AvataxSettings.AvataxTaxCode;
                            break;
                    }

                    // Because every clause is joined by &&, the line is skipped here only when all
                    // of these hold: the line's tax code is neither the AvaTax code nor the exempt
                    // code, and all three freight totals are nonzero with tax codes that are also
                    // neither. Lines that fail this test continue, and the per-item and
                    // per-freight tax code checks further down decide what is actually appended.
                    if (taxCodeStr.ToLower() != line.TaxCode.ToLower() && AvataxSettings.AvataxExemptTaxCode.ToLower() != line.TaxCode.ToLower()
                        && line.Freight1Total != decimal.Zero && line.Freight1TaxCode.ToLower() != taxCodeStr.ToLower()
                        && line.Freight1TaxCode.ToLower() != AvataxSettings.AvataxExemptTaxCode.ToLower()
                        && line.Freight2Total != decimal.Zero && line.Freight2TaxCode.ToLower() != taxCodeStr.ToLower()
                        && line.Freight2TaxCode.ToLower() != AvataxSettings.AvataxExemptTaxCode.ToLower()
                        && line.Freight3Total != decimal.Zero && line.Freight3TaxCode.ToLower() != taxCodeStr.ToLower()
                        && line.Freight3TaxCode.ToLower() != AvataxSettings.AvataxExemptTaxCode.ToLower())
                        continue;

                    tl = new LineItemModel();
                    tl.addresses = new AddressesModel();

                    // Lines with a blank item code, or whose item code equals the configured
                    // AvataxLineItem, produce nothing, not even freight lines.
                    if (line.ItemCode.ToLower().Trim() == "" || line.ItemCode.ToLower().Trim() == AvataxSettings.AvataxLineItem.ToLower().Trim())
                    {
                        continue;
                    }

                    //WhsCode Process for shipFrom address
                    if (AvataxSettings.UseShipFromWhseCodeFromUdf && !string.IsNullOrEmpty(line.ShipFromCustomWarehouse))
                        whsCode = line.ShipFromCustomWarehouse;
                    else
                        whsCode = line.WhsCode;
                    // A line without a warehouse falls back to the document-level ship-from
                    // address taken from req.
                    if (whsCode != "")
                    {
                        //load shipFrom address from warehouse
                        if (!Cache.cachedWarehouses.ContainsKey(whsCode))
                        {
                            // Cache miss: the warehouse address is read once and stored, so later
                            // lines with the same code skip the lookup; a failed read stops the
                            // whole method.
                            fr = Data.WhseAddressLocationGet(whsCode);
                            if (!fr.succeed)
                                return fr;
                            Cache.cachedWarehouses.Add(whsCode, fr.returnObject as AddressLocationInfo);
                        }
                        // The cached entry is passed through AddressLocationCopy rather than
                        // assigned directly, because locationCode is written onto this line's
                        // ship-from object just below.
                        tl.addresses.shipFrom = TaxBiz.AddressLocationCopy(Cache.cachedWarehouses[whsCode]);
                    }
                    else
                        tl.addresses.shipFrom = TaxBiz.AddressLocationCopy(req.addresses.shipFrom);

                    // Ensures an object exists for the locationCode writes that follow.
                    if (tl.addresses.shipFrom == null)
                        tl.addresses.shipFrom = new AddressLocationInfo();
                    //shipfrom
                    if (!string.IsNullOrEmpty(sapDoc.ShipFromLocation))
                        tl.addresses.shipFrom.locationCode = sapDoc.ShipFromLocation;
                    // Runs after the document-level assignment, so a line-level ship-from location
                    // wins over the document's.
                    if (!string.IsNullOrEmpty(line.ShipFromLocation))
                        tl.addresses.shipFrom.locationCode = line.ShipFromLocation;
                    //shipto
                    tl.addresses.shipTo = TaxBiz.AddressLocationCopy(req.addresses.shipTo);
                    //Pointoforderacceptance
                    if (AvataxSettings.VATEuropeEnabled)
                    {
                        // The same ship-from object is assigned, not a new one, so both addresses
                        // refer to one instance.
                        if (AvataxSettings.PointOfOrderAcceptanceIsShipFrom)
                            tl.addresses.pointOfOrderAcceptance = tl.addresses.shipFrom;
                        else
                        {
                            // Only the country is filled, from a document-level UDF; with no UDF
                            // configured, pointOfOrderAcceptance is left unset.
                            if (!string.IsNullOrEmpty(AvataxSettings.PointOfOrderAcceptanceUdfCountry))
                            {
                                AddressLocationInfo pointOfOrderAcceptanceInfo = new AddressLocationInfo();
                                // Reads the document UDF named by the setting; that key must exist
                                // in sapDoc.UDFs.
                                pointOfOrderAcceptanceInfo.country = sapDoc.UDFs[AvataxSettings.PointOfOrderAcceptanceUdfCountry];
                                tl.addresses.pointOfOrderAcceptance = pointOfOrderAcceptanceInfo;
                            }
                        }
                        //import
                        tl.addresses.import = req.addresses.import;
                        // The document-level import address set just above is replaced only when
                        // the line UDFs yield a non-empty country; unconfigured fields stay at
                        // their defaults.
                        if (AvataxSettings.ImportAddressLineLevel)
                        {
                            AddressLocationInfo importAddressInfo = new AddressLocationInfo();
                            if (!string.IsNullOrEmpty(AvataxSettings.ImportAddressUdfLine))
                                importAddressInfo.line1 = line.UDFs[AvataxSettings.ImportAddressUdfLine];
                            if (!string.IsNullOrEmpty(AvataxSettings.ImportAddressUdfCity))
                                importAddressInfo.city = line.UDFs[AvataxSettings.ImportAddressUdfCity];
                            if (!string.IsNullOrEmpty(AvataxSettings.ImportAddressUdfState))
                                importAddressInfo.region = line.UDFs[AvataxSettings.ImportAddressUdfState];
                            if (!string.IsNullOrEmpty(AvataxSettings.ImportAddressUdfZip))
                                importAddressInfo.postalCode = line.UDFs[AvataxSettings.ImportAddressUdfZip];
                            if (!string.IsNullOrEmpty(AvataxSettings.ImportAddressUdfCountry))
                                importAddressInfo.country = line.UDFs[AvataxSettings.ImportAddressUdfCountry];
                            if(!string.IsNullOrEmpty(importAddressInfo.country))
                                tl.addresses.import = importAddressInfo;
                        }
                        // Same rule as the import address: the document-level value stays unless
                        // the line UDFs supply a country.
                        tl.addresses.goodsPlaceOrServiceRendered = req.addresses.goodsPlaceOrServiceRendered;
                        if (AvataxSettings.GoodsPlaceOrServiceRenderedLineLevel)
                        {
                            AddressLocationInfo goodsPlaceOrServiceRenderedInfo = new AddressLocationInfo();
                            if (!string.IsNullOrEmpty(AvataxSettings.GoodsPlaceOrServiceRenderedUdfLine))
                                goodsPlaceOrServiceRenderedInfo.line1 = line.UDFs[AvataxSettings.GoodsPlaceOrServiceRenderedUdfLine];
                            if (!string.IsNullOrEmpty(AvataxSettings.GoodsPlaceOrServiceRenderedUdfCity))
                                goodsPlaceOrServiceRenderedInfo.city = line.UDFs[AvataxSettings.GoodsPlaceOrServiceRenderedUdfCity];
                            if (!string.IsNullOrEmpty(AvataxSettings.GoodsPlaceOrServiceRenderedUdfState))
                                goodsPlaceOrServiceRenderedInfo.region = line.UDFs[AvataxSettings.GoodsPlaceOrServiceRenderedUdfState];
                            if (!string.IsNullOrEmpty(AvataxSettings.GoodsPlaceOrServiceRenderedUdfZip))
                                goodsPlaceOrServiceRenderedInfo.postalCode = line.UDFs[AvataxSettings.GoodsPlaceOrServiceRenderedUdfZip];
                            if (!string.IsNullOrEmpty(AvataxSettings.GoodsPlaceOrServiceRenderedUdfCountry))
                                goodsPlaceOrServiceRenderedInfo.country = line.UDFs[AvataxSettings.GoodsPlaceOrServiceRenderedUdfCountry];
                            if(!string.IsNullOrEmpty(goodsPlaceOrServiceRenderedInfo.country))
                                tl.addresses.goodsPlaceOrServiceRendered = goodsPlaceOrServiceRenderedInfo;
                        }
                    }

                    /*Item Lines*/
                    if (!sapDoc.IsService)
                    {
                        // Numbers are one-based and taken from the current count before anything
                        // is appended. If this line is later not added, the first freight line
                        // computes the same number. For example, with 3 lines already present the
                        // item gets "4", and so does freight 1 when the item is dropped.
                        tl.number = Convert.ToString(req.lines.Count() + 1);
                        tl.itemCode = line.SendItemCode;
                        // When item codes come from a line UDF, a blank value is a hard error
                        // rather than a silent empty item code.
                        if(AvataxSettings.SendItemCodeFromDocLineUdf && string.IsNullOrWhiteSpace(tl.itemCode))
                        {
                            fr.SetFailed($"Document line UDF [{AvataxSettings.DocLineUdfForItemCode}] is empty for line {line.LineNum}. Enter a value or disable sending item code from document line UDF.");
                            return fr;
                        }
                        tl.description = line.ItemDescription;
                        tl.quantity = line.Qty;
                        // The amount is always positive at this point; the document's sign is
                        // carried by the quantity instead.
                        tl.amount = Math.Abs(line.Amount);
                        // The gross profit base price replaces the amount as-is, without Math.Abs.
                        if (AvataxSettings.SendGrossProfitBasePrice && line.SendGrossProfitBasePrice)
                            tl.amount = line.GrossProfitBasePrice;
                        if (isNegative)
                            tl.quantity *= negativeFactor;

                        // Reverse calculation rebuilds the amount from the tax-inclusive unit
                        // price. A negative quantity is undone afterwards, so the amount stays
                        // positive. For example, quantity -2 at 10 gives -20, which becomes 20.
                        if (sapDoc.TaxIncludedUDF && sapDoc.ReverseCalculationUDF)
                        {
                            tl.amount = Convert.ToDecimal(tl.quantity) * line.UnitPriceWithTaxes;
                            if (tl.quantity < decimal.Zero) tl.amount *= -1;
                        }
                        tl.discounted = true;
                        tl.ref1 = line.WhsCode;
                        tl.ref2 = line.Ref;
                        tl.entityUseCode = req.entityUseCode;
                        tl.exemptionCode = req.exemptionNo;
                        tl.taxIncluded = sapDoc.TaxIncludedUDF;
                        tl.customerUsageType = req.customerUsageType;
                        if (!string.IsNullOrEmpty(line.CustomerUsageType))
                            tl.customerUsageType = line.CustomerUsageType;
                        // With DoNotSendItemTaxCodes set, taxCode stays unset here and at the
                        // override step further down, though address-level overrides in the
                        // shipping-type switch can still set it.
                        if(!AvataxSettings.DoNotSendItemTaxCodes)
                            tl.taxCode = line.AvataxTaxCode;

                        // The ship-to is derived from the line's shipping type only when none of
                        // the three alternative address sources is enabled; otherwise the document
                        // ship-to copied earlier is kept.
                        if (!AvataxSettings.UseDropShipBPAddress && !AvataxSettings.UseAISadd && !AvataxSettings.UseAddressFromUdf)
                        {
                            /*Getting Address from Document based on Shipping Type*/
                            switch (line.ShippingType)
                            {
                                // An empty shipping type is treated the same as "DOCUMENT".
                                case "":
                                case "DOCUMENT":
                                    tl.addresses.shipTo = TaxBiz.AddressLocationCopy(req.addresses.shipTo);
                                    // An item tax code override on the document ship-to address
                                    // replaces the item's own tax code for this line.
                                    if (!string.IsNullOrEmpty(sapDoc.ShipToAddress.ItemTaxCodeOverride))
                                        tl.taxCode = sapDoc.ShipToAddress.ItemTaxCodeOverride;
                                    // Markup applies only if it is enabled, the ship-to is
                                    // drop-ship by address or by document UDF, and the trimmed
                                    // state equals the configured markup state.
                                    if (AvataxSettings.DropShipMarkupEnabled)
                                        if (sapDoc.ShipToAddress.IsDropShip || sapDoc.IsDropShipUDF)
                                            if (sapDoc.ShipToAddress.State.Trim() == AvataxSettings.DropShipMarkupState.Trim()) //adds dropship markup percentage
                                            {
                                                if (Globals.SBOApplication != null)
                                                    Globals.SBOApplication.StatusBar.SetText($"Avatax. Markup of {AvataxSettings.DropShipMarkupPercentage}% applied to line {line.LineNum} for state {sapDoc.ShipToAddress.State.Trim()}", BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Warning);
                                                // The line amount is raised by the percentage, and
                                                // markUpPercentage records it so the line's freight
                                                // is raised the same way.
                                                tl.amount += tl.amount * (AvataxSettings.DropShipMarkupPercentage / 100);
                                                markUpPercentage = AvataxSettings.DropShipMarkupPercentage;
                                            }
                                    break;
                                case "ADDRESS":
                                    // "ADDRESS" needs a line ship-to code; without one the method
                                    // fails with a message naming the line.
                                    if (!string.IsNullOrEmpty(line.ShipToCode))
                                    {
                                        if (!string.IsNullOrEmpty(line.BaseEntry))
                                        {
                                            // With a base document, the ship-to is resolved
                                            // through that document's business partner. This
                                            // branch applies no tax code override and no markup.
                                            fr = Data.ShipToFromBPBaseDocument(Convert.ToInt32(line.BaseEntry), Convert.ToInt32(line.BaseType), line.ShipToCode);
                                            if (fr.succeed)
                                            {
                                                SapAddress sapAddress = fr.returnObject as SapAddress;
                                                tl.addresses.shipTo = sapAddress.ToAddressLocation();
                                            }
                                            else
                                                return fr;
                                        }
                                        else
                                        {
                                            // Without a base document, the ship-to is read from
                                            // the document's own business partner, and that
                                            // address can supply a tax code override and drop-ship
                                            // markup just like the "DOCUMENT" case.
                                            fr = Data.ShipToGet(sapDoc.CardCode, line.ShipToCode);
                                            if (!fr.succeed)
                                                return fr;
                                            else
                                            {
                                                SapAddress sapAddress = fr.returnObject as SapAddress;
                                                tl.addresses.shipTo = sapAddress.ToAddressLocation();

                                                if (!string.IsNullOrEmpty(sapAddress.ItemTaxCodeOverride))
                                                tl.taxCode = sapAddress.ItemTaxCodeOverride;
                                                if (AvataxSettings.DropShipMarkupEnabled)
                                                    if (sapAddress.IsDropShip || sapDoc.IsDropShipUDF)
                                                        if (sapAddress.State.Trim() == AvataxSettings.DropShipMarkupState.Trim()) //adds dropship markup percentage
                                                        {
                                                            if (Globals.SBOApplication != null)
                                                                Globals.SBOApplication.StatusBar.SetText($"Avatax. Markup of {AvataxSettings.DropShipMarkupPercentage}% applied to line {line.LineNum} for state {sapAddress.State.Trim()}", BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Warning);
                                                            tl.amount += tl.amount * (AvataxSettings.DropShipMarkupPercentage / 100);
                                                            markUpPercentage = AvataxSettings.DropShipMarkupPercentage;
                                                        }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        fr.SetFailed($"ShipTo for line {line.LineNum} is empty and set to use Line Ship To");
                                        return fr;
                                    }
                                    break;
                                case "BRANCH":
                                    // The branch address is looked up by the line's branch name
                                    // and assigned directly.
                                    fr = Data.BranchAddressGetByName(line.Branch);
                                    if (fr.succeed)
                                        tl.addresses.shipTo = fr.returnObject as AddressLocationInfo;
                                    else
                                        return fr;
                                    break;
                                case "WAREHOUSE":
                                    // Uses the line's own WhsCode, not the UDF warehouse that may
                                    // have been chosen for ship-from, and shares the same
                                    // warehouse cache.
                                    if (!Cache.cachedWarehouses.ContainsKey(line.WhsCode))
                                    {
                                        fr = Data.WhseAddressLocationGet(line.WhsCode);
                                        if (!fr.succeed)
                                            return fr;
                                        Cache.cachedWarehouses.Add(line.WhsCode, fr.returnObject as AddressLocationInfo);
                                    }
                                    tl.addresses.shipTo = TaxBiz.AddressLocationCopy(Cache.cachedWarehouses[line.WhsCode]);
                                    break;

                            }
                        }
                        //Item Tax Code Override
                        if (!AvataxSettings.DoNotSendItemTaxCodes)
                            if (!string.IsNullOrEmpty(line.OverrideTaxCode))
                                tl.taxCode = line.OverrideTaxCode;
                        //Save server or location if set in settings file
                        if (!string.IsNullOrEmpty(sapDoc.ShipToLocation))
                        {
                            // A location code can exist without an address, so an empty ship-to
                            // object is created to carry it.
                            if (tl.addresses.shipTo == null)
                                tl.addresses.shipTo = new AddressLocationInfo();

                            tl.addresses.shipTo.locationCode = sapDoc.ShipToLocation;
                        }
                        // Line-level ship-to location is applied after the document-level one and
                        // therefore wins.
                        if (!string.IsNullOrEmpty(line.ShipToLocation))
                        {
                            if (tl.addresses.shipTo == null)
                                tl.addresses.shipTo = new AddressLocationInfo();

                            tl.addresses.shipTo.locationCode = line.ShipToLocation;
                        }
                        //Use UDF address at line
                        if (AvataxSettings.UseAddressFromUdf && AvataxSettings.UseAddressFromUdfLineLevel)
                            if (string.IsNullOrEmpty(AvataxSettings.UseAddressFromUdfUdfFlag) || !string.IsNullOrEmpty(sapDoc.UDFs[AvataxSettings.UseAddressFromUdfUdfFlag].ToString().Trim()))
                            {
                                if (tl.addresses.shipTo == null)
                                    tl.addresses.shipTo = new AddressLocationInfo();
                                // All five line UDF keys are checked before any field is copied,
                                // so a missing key fails the method without leaving a half-filled
                                // address.
                                if (!line.UDFs.ContainsKey(AvataxSettings.AddressUdfLine))
                                {
                                    fr.SetFailed($"UDF not found at line level for address line: {AvataxSettings.AddressUdfLine}");
                                    return fr;
                                }
                                if (!line.UDFs.ContainsKey(AvataxSettings.AddressUdfCity))
                                {
                                    fr.SetFailed($"UDF not found at line level for address city: {AvataxSettings.AddressUdfCity}");
                                    return fr;
                                }
                                if (!line.UDFs.ContainsKey(AvataxSettings.AddressUdfZip))
                                {
                                    fr.SetFailed($"UDF not found at line level for address zip: {AvataxSettings.AddressUdfZip}");
                                    return fr;
                                }
                                if (!line.UDFs.ContainsKey(AvataxSettings.AddressUdfState))
                                {
                                    fr.SetFailed($"UDF not found at line level for address state: {AvataxSettings.AddressUdfState}");
                                    return fr;
                                }
                                if (!line.UDFs.ContainsKey(AvataxSettings.AddressUdfCountry))
                                {
                                    fr.SetFailed($"UDF not found at line level for address country: {AvataxSettings.AddressUdfCountry}");
                                    return fr;
                                }
                                tl.addresses.shipTo.line1 = line.UDFs[AvataxSettings.AddressUdfLine].ToString();
                                tl.addresses.shipTo.city = line.UDFs[AvataxSettings.AddressUdfCity].ToString();
                                tl.addresses.shipTo.postalCode = line.UDFs[AvataxSettings.AddressUdfZip].ToString();
                                tl.addresses.shipTo.region = line.UDFs[AvataxSettings.AddressUdfState].ToString();
                                tl.addresses.shipTo.country = line.UDFs[AvataxSettings.AddressUdfCountry].ToString();
                            }
                        //Check if location provided and use address is disabled, then do not send ship to
                        if (AvataxSettings.DoNotSendShipToIfLocationProvided && tl.addresses.shipTo != null && !string.IsNullOrEmpty(tl.addresses.shipTo.locationCode))
                        {
                            tl.addresses.shipTo.city = "";
                            tl.addresses.shipTo.country = "";
                            tl.addresses.shipTo.postalCode = "";
                            tl.addresses.shipTo.region = "";
                            tl.addresses.shipTo.line1 = "";
                            tl.addresses.shipTo.line2 = "";
                            tl.addresses.shipTo.line3 = "";
                            tl.addresses.shipTo.latitude = decimal.Zero;
                            tl.addresses.shipTo.longitude = decimal.Zero;
                        }
                        //TaxOnly Line
                        if (tl.itemCode == AvataxSettings.TaxOnlyItemCode)
                        {
                            tl.taxOverride = new TaxOverrideModel();
                            tl.taxOverride.reason = "Tax only item";
                            tl.taxOverride.type = TaxOverrideType.TaxAmount;
                            tl.taxOverride.taxAmount = line.TaxTotal;
                            // On negative documents the override is forced negative whatever sign
                            // TaxTotal has: 5 and -5 both become -5.
                            if (isNegative)
                                tl.taxOverride.taxAmount = Math.Abs(line.TaxTotal) * negativeFactor;
                        }

                        // The item line is appended only when its tax code is the AvaTax code or
                        // the exempt code. Its freight is still processed either way, and each
                        // freight slot is checked against its own tax code.
                        if (taxCodeStr.ToLower() == line.TaxCode.ToLower() || AvataxSettings.AvataxExemptTaxCode.ToLower() == line.TaxCode.ToLower())
                            req.lines.Add(tl);

                        // Freight slots 1 to 3 reuse this line's ship-from and ship-to objects and
                        // markup, and any failure stops the method.
                        fr = TaxRequestLoadBodyLinesFreight(ref req, sapDoc, line.Ref, 1, line.Freight1, line.Freight1Total, line.Freight1TaxCode, taxCodeStr, isNegative, tl.addresses.shipFrom, tl.addresses.shipTo, markUpPercentage);
                        if (!fr.succeed)
                            return fr;
                        fr = TaxRequestLoadBodyLinesFreight(ref req, sapDoc, line.Ref, 2, line.Freight2, line.Freight2Total, line.Freight2TaxCode, taxCodeStr, isNegative, tl.addresses.shipFrom, tl.addresses.shipTo, markUpPercentage);
                        if (!fr.succeed)
                            return fr;
                        fr = TaxRequestLoadBodyLinesFreight(ref req, sapDoc, line.Ref, 3, line.Freight3, line.Freight3Total, line.Freight3TaxCode, taxCodeStr, isNegative, tl.addresses.shipFrom, tl.addresses.shipTo, markUpPercentage);
                        if (!fr.succeed)
                            return fr;
                    }

                    /*Service Lines*/
                    if (sapDoc.IsService) //Service representation
                    {
                        // Service lines take the same one-based numbering as item lines.
                        tl.number = Convert.ToString(req.lines.Count() + 1);
                        // Each service line starts with quantity 1, so the whole line amount is
                        // treated as one unit.
                        tl.quantity = serviceQuantity;
                        // Unlike item lines, the amount keeps the sign it has on the document.
                        tl.amount = line.Amount;
                        tl.itemCode = line.ItemCode;
                        tl.description = line.ItemDescription;
                        tl.discounted = true;
                        tl.ref1 = line.WhsCode;
                        tl.ref2 = line.Ref;
                        tl.entityUseCode = req.entityUseCode;
                        tl.exemptionCode = req.exemptionNo;
                        tl.taxIncluded = sapDoc.TaxIncludedUDF;
                        tl.customerUsageType = req.customerUsageType;
                        if (!string.IsNullOrEmpty(line.CustomerUsageType))
                            tl.customerUsageType = line.CustomerUsageType;


                        // Service lines always send a tax code: the line override if there is one,
                        // otherwise the configured default service code. DoNotSendItemTaxCodes is
                        // not consulted.
                        if (!string.IsNullOrEmpty(line.OverrideTaxCode))
                            tl.taxCode = line.OverrideTaxCode;
                        else
                            tl.taxCode = AvataxSettings.DefaultServiceCode;

                        if (isNegative)
                        {
                            tl.quantity *= negativeFactor;
                        }
                        // Same reverse calculation as item lines, here based on the quantity of 1
                        // or -1. For example, quantity -1 at 50 gives -50, which becomes 50.
                        if (sapDoc.TaxIncludedUDF && sapDoc.ReverseCalculationUDF)
                        {
                            tl.amount = Convert.ToDecimal(tl.quantity) * line.UnitPriceWithTaxes;
                            if (tl.quantity < decimal.Zero) tl.amount *= -1;
                        }

                        // Service lines keep the ship-to copied from the document earlier; only
                        // location codes are layered on here.
                        if (tl.addresses.shipFrom == null)
                            tl.addresses.shipFrom = new AddressLocationInfo();

                        //shipfrom
                        if (!string.IsNullOrEmpty(sapDoc.ShipFromLocation))
                            tl.addresses.shipFrom.locationCode = sapDoc.ShipFromLocation;
                        if (!string.IsNullOrEmpty(line.ShipFromLocation))
                            tl.addresses.shipFrom.locationCode = line.ShipFromLocation;
                        //shipto
                        if (!string.IsNullOrEmpty(sapDoc.ShipToLocation))
                        {
                            if (tl.addresses.shipTo == null)
                                tl.addresses.shipTo = new AddressLocationInfo();

                            tl.addresses.shipTo.locationCode = sapDoc.ShipToLocation;
                        }
                        if (!string.IsNullOrEmpty(line.ShipToLocation))
                        {
                            if (tl.addresses.shipTo == null)
                                tl.addresses.shipTo = new AddressLocationInfo();

                            tl.addresses.shipTo.locationCode = line.ShipToLocation;
                        }
                        //tax-only handling
                        if (tl.amount == decimal.Zero && line.TaxTotal != decimal.Zero)
                        {
                            tl.taxOverride = new TaxOverrideModel();
                            tl.taxOverride.reason = "Tax-only document generation";
                            tl.taxOverride.type = TaxOverrideType.TaxAmount;
                            tl.taxOverride.taxAmount = line.TaxTotal;
                            if (isNegative)
                                tl.taxOverride.taxAmount = Math.Abs(line.TaxTotal) * negativeFactor;
                        }

                        // The markup check always uses the document ship-to address, because
                        // service lines have no per-line ship-to lookup.
                        if (AvataxSettings.DropShipMarkupEnabled)
                            if (sapDoc.ShipToAddress.IsDropShip || sapDoc.IsDropShipUDF)
                                if (sapDoc.ShipToAddress.State.Trim() == AvataxSettings.DropShipMarkupState.Trim()) //adds dropship markup percentage
                                {
                                    if (Globals.SBOApplication != null)
                                        Globals.SBOApplication.StatusBar.SetText($"Avatax. Markup of {AvataxSettings.DropShipMarkupPercentage}% applied to line {line.LineNum} for state {sapDoc.ShipToAddress.State.Trim()}", BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Warning);
                                    tl.amount += tl.amount * (AvataxSettings.DropShipMarkupPercentage / 100);
                                    markUpPercentage = AvataxSettings.DropShipMarkupPercentage;
                                }

                        // Appended only for the AvaTax or exempt tax code; freight still follows
                        // regardless.
                        if (taxCodeStr.ToLower() == line.TaxCode.ToLower() || AvataxSettings.AvataxExemptTaxCode.ToLower() == line.TaxCode.ToLower())
                            req.lines.Add(tl);

                        fr = TaxRequestLoadBodyLinesFreight(ref req, sapDoc, line.Ref, 1, line.Freight1, line.Freight1Total, line.Freight1TaxCode, taxCodeStr, isNegative, tl.addresses.shipFrom, tl.addresses.shipTo, markUpPercentage);
                        if (!fr.succeed)
                            return fr;
                        fr = TaxRequestLoadBodyLinesFreight(ref req, sapDoc, line.Ref, 2, line.Freight2, line.Freight2Total, line.Freight2TaxCode, taxCodeStr, isNegative, tl.addresses.shipFrom, tl.addresses.shipTo, markUpPercentage);
                        if (!fr.succeed)
                            return fr;
                        fr = TaxRequestLoadBodyLinesFreight(ref req, sapDoc, line.Ref, 3, line.Freight3, line.Freight3Total, line.Freight3TaxCode, taxCodeStr, isNegative, tl.addresses.shipFrom, tl.addresses.shipTo, markUpPercentage);
                        if (!fr.succeed)
                            return fr;

                        // tl is already in req.lines when this runs, so the appended service line
                        // now carries the negated document quantity instead of -1. The amount
                        // computed above is not recomputed.
                        if (isNegative)
                            tl.quantity = line.Qty * negativeFactor;
                    }

                    /*liability issues*/
                    if (!line.TaxLiable)
                        if (sapDoc.FormType != "65300")
                            tl.exemptionCode = "LineNotLiable";
                        else
                            if (!AvataxSettings.ItemsLiableInARDP)
                                tl.exemptionCode = "LineNotLiable";

                    /*exempt line*/
                    if (line.TaxCode.ToLower() == AvataxSettings.AvataxExemptTaxCode.ToLower())
                        tl.exemptionCode = "Exempt TaxCode";
                }

                fr.SetSucceed();
                return fr;
            }
            catch (Exception ex)
            {
                // Lines appended before the exception remain in req.lines; only the result signals
                // the failure.
                Globals.LogError(ex, true);
                fr.SetFailed(ex);
                return fr;
            }
        }

        /// <summary>
        /// Appends one freight line to req for one of a document line's three freight slots.
        /// Success is returned without adding anything when the slot does not qualify.
        /// </summary>
        private static FunctionResult TaxRequestLoadBodyLinesFreight(ref CreateTransactionModel req, SapDocument sapDoc, string lineRef, 
            int groupCode, string freightCode, decimal freightTotal, string freightTaxCode, string avataxTaxCode, bool isNegative, AddressLocationInfo shipFrom,
            AddressLocationInfo shipTo, decimal amountMarkUpPercentage)
        {
            int freightQuantity = 1; int negativeFreightQuantity = -1;
            FunctionResult fr = new FunctionResult();
            try
            {
                // Succeeded is set first, so each early return below means "skipped" and not
                // "failed".
                fr.SetSucceed();
                // Skips an empty freight code, a zero or negative total, or a code that
                // Data.FreightCodeMustExclude returns true for. As a result, freight amounts are
                // always positive.
                if (freightCode == "" || freightTotal <= decimal.Zero || Data.FreightCodeMustExclude(freightCode))
                    return fr;
                // Only freight taxed with the AvaTax code or the exempt code is sent.
                if (avataxTaxCode.ToLower() != freightTaxCode.ToLower() && AvataxSettings.AvataxExemptTaxCode.ToLower() != freightTaxCode.ToLower())
                    return fr;
                // Takes the first cached freight entry whose code matches ignoring case; its tax
                // code and name become the line's tax code and item code.
                var expCode = Cache.cachedFreights.Where(x => x.ExpnsCode.ToLower() == freightCode.ToLower()).FirstOrDefault();
                LineItemModel tl = new LineItemModel();
                tl.taxCode = expCode.TaxCode;
                tl.number = Convert.ToString(req.lines.Count() + 1);
                tl.itemCode = expCode.ExpnsName;
                tl.amount = freightTotal;
                tl.addresses = new AddressesModel();
                // These are the same address objects used by the item line, passed in as
                // references, not copies.
                tl.addresses.shipFrom = shipFrom;
                tl.addresses.shipTo = shipTo;
                tl.quantity = freightQuantity;
                tl.discounted = AvataxSettings.FreightDiscountLine;
                // ref2 ties the freight line to its source line and slot. For example, lineRef "5"
                // with groupCode 2 gives "5fgt2".
                tl.ref2 = lineRef + "fgt" + groupCode;
                tl.taxIncluded = sapDoc.TaxIncludedUDF;
                tl.customerUsageType = req.customerUsageType;
                // Applies the parent line's drop-ship markup; with 0 the amount is unchanged. For
                // example, a total of 20 with a markup of 5 gives 20 + 20 × 0.05 = 21.
                tl.amount += tl.amount * (amountMarkUpPercentage / 100);
                if (AvataxSettings.AvataxExemptTaxCode.ToLower() == freightTaxCode.ToLower())
                    tl.exemptionCode = "Exempt TaxCode";
                // The sign of a freight line lives only in its quantity, which becomes -1; the
                // amount stays positive.
                if (isNegative)
                    tl.quantity = negativeFreightQuantity;
                req.lines.Add(tl);
                fr.SetSucceed();
                return fr;
            }
            catch (Exception ex)
            {
                // Failures are logged and returned as a failed result, which makes the caller stop
                // processing the document.
                Globals.LogError(ex, true);
                fr.SetFailed(ex);
                return fr;
            }
        }
    }
}
