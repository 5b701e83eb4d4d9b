using Avalara.AvaTax.RestClient;
using Valrabex.AvataxLogic.Models;
using Valrabex.Common;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using SAPbobsCOM;
using SAPbouiCOM;
using static Valrabex.AvataxLogic.Data;

namespace Valrabex.AvataxLogic
{
    public partial class TaxBiz
    {

        /// <summary>
        /// Appends one tax line per eligible document line (items or services) to req.lines, plus
        /// one freight line per line expense when freight is sent. On the first failure it returns
        /// that FunctionResult, and lines already added stay in req.lines.
        /// </summary>
        private static FunctionResult TaxRequestLoadBodyLines(ref CreateTransactionModel req, bool cancelInvoice, Documents doc, bool validateHasAvatax)
        {
            int negative = -1;
            int positive = 1;

            FunctionResult fr = new FunctionResult();
            Recordset rs = null;
            string whsCode;
            bool isNegated; //Returns, return invoices and A/R credits need to have quantities negated in order for AvaTax to work correctly
            string generalTaxCode;
            try
            {
                rs = Globals.SBOCompany.GetBusinessObject(BoObjectTypes.BoRecordset) as Recordset;

                // The ship-to cache is rebuilt on every call, so addresses are cached only within
                // one document. Warehouse addresses stay in Cache.cachedWarehouses across calls.
                Cache.cachedShipTos = new Dictionary<string, SapAddress>();

                // Returns, return invoices, credit notes that are not cancellations, return orders
                // and cancelled sales invoices are sent with negative quantities. A cancelled
                // credit note keeps positive quantities.
                if((doc.DocObjectCode == BoObjectTypes.oInvoices && req.type == DocumentType.ReturnInvoice) || (doc.DocObjectCode == BoObjectTypes.oCreditNotes && !cancelInvoice) || req.type == DocumentType.ReturnOrder || (req.type == DocumentType.SalesInvoice && cancelInvoice)) { isNegated = true; }
                else { isNegated = false; }

                //Get tax included on header
                var taxIncluded = doc.UserFields.Fields.Item("U_VALRABEX_TAXINCL").Value.ToString().ToUpper().Trim() == "Y";
                //If the header is left blank, we set to false (default)

                switch (AvataxSettings.AvataxMode) //Get general tax code based on chosen mode
                {
                    // In external tax mode the freight tax code comes from ExternalTaxCode,
                    // otherwise from AvataxTaxCode. It is lowercased before being passed to the
                    // freight builder.
                    case AvataxSettings.AvataxModeType.ExternalTax:
                        generalTaxCode = AvataxSettings.ExternalTaxCode.ToLower();
                        break;
                    default:
                        generalTaxCode = AvataxSettings.AvataxTaxCode.ToLower();
                        break;
                }

                //Line level details
                for (var i = 0; i < doc.Lines.Count; i++)
                {
                    // SetCurrentLine is called only after this check, so DocLineMustProcess
                    // receives the index and cannot rely on the current line position.
                    if (!DocLineMustProcess(doc, i, validateHasAvatax))
                        continue;

                    doc.Lines.SetCurrentLine(i);

                    //Line details
                    LineItemModel line = new LineItemModel();

                    //Avalara Comm: Need to clear the addresses as we may be storing shipaddress_from from previous docs
                    line.addresses = new AddressesModel();

                    //Avalara Comm: skip lines that contain the shipping items and are for AvaTax only
                    if (doc.DocType == BoDocumentTypes.dDocument_Items && (doc.Lines.ItemCode.ToLower().Trim() == "" || doc.Lines.ItemCode.ToLower().Trim() == AvataxSettings.AvataxLineItem.ToLower().Trim()))
                        continue;
                    // For service documents the AvaTax line marker is matched on the description,
                    // because service lines carry no item code.
                    if (doc.DocType == BoDocumentTypes.dDocument_Service && doc.Lines.ItemDescription.ToLower().Trim() == AvataxSettings.AvataxLineItem.ToLower().Trim())
                        continue;

                    //Avalara Comm: Warehouse can be defined by a UDF on the doc
                    if (AvataxSettings.UseShipFromWhseCodeFromUdf && !string.IsNullOrEmpty(doc.Lines.UserFields.Fields.Item(AvataxSettings.UseShipFromWhseCodeUdf).Value.ToString()))
                        whsCode = doc.Lines.UserFields.Fields.Item(AvataxSettings.UseShipFromWhseCodeUdf).Value.ToString();
                    else
                        whsCode = doc.Lines.WarehouseCode;

                    // An empty warehouse code makes the line inherit the header ship-from. A
                    // missing warehouse address fails the whole request rather than falling back.
                    if (whsCode != "")
                    {
                        if (!Cache.cachedWarehouses.ContainsKey(whsCode))
                        {
                            fr = Data.WhseAddressLocationGet(whsCode, rs);
                            if (!fr.succeed)
                                return fr;
                            Cache.cachedWarehouses.Add(whsCode, fr.returnObject as AddressLocationInfo);
                        }
                        line.addresses.shipFrom = Cache.cachedWarehouses[whsCode];
                    }
                    else
                    {
                        //Get ShipFrom address from header request
                        line.addresses.shipFrom = req.addresses.shipFrom;
                    }

                    // The assignments below write into a copy of the cached warehouse address or
                    // the header ship-from, so the location code set here stays with this line.
                    if (line.addresses.shipFrom == null) { line.addresses.shipFrom = new AddressLocationInfo(); } //Avalara Comm: This is a backup if needed
                    else { line.addresses.shipFrom = AddressLocationCopy(line.addresses.shipFrom); }

                    //Avalara Comm: The ShipFrom LocationCode on document is given priority
                    if (!string.IsNullOrEmpty(doc.UserFields.Fields.Item("U_VALRABEX_SFLOCATION").Value.ToString()))
                        line.addresses.shipFrom.locationCode = doc.UserFields.Fields.Item("U_VALRABEX_SFLOCATION").Value.ToString();

                    //Avalara Comm: A ShipFrom LocationCode defined on the line is also considered
                    if (!string.IsNullOrEmpty(doc.Lines.UserFields.Fields.Item("U_VALRABEX_SFLOCATION").Value.ToString()))
                        line.addresses.shipFrom.locationCode = doc.Lines.UserFields.Fields.Item("U_VALRABEX_SFLOCATION").Value.ToString();

                    //shipTo address, will be filled within the following Logic/
                    line.addresses.shipTo = req.addresses.shipTo;
                    // POOA, import and goods-place addresses are sent only when European VAT is
                    // enabled. The import and goods-place addresses are dropped when their country
                    // UDF yields no value.
                    if (AvataxSettings.VATEuropeEnabled)
                    {
                        //Avalara Comm: If ShipFrom is flagged as the POOA - it will be sent accordingly for line calculation
                        if (AvataxSettings.PointOfOrderAcceptanceIsShipFrom)
                            line.addresses.pointOfOrderAcceptance = line.addresses.shipFrom;
                        else //Or a UDF can be defined as the POOA (only supports country below but can be extended on request since UDF can also hold address, zip, etc.)
                        {
                            if (!string.IsNullOrEmpty(AvataxSettings.PointOfOrderAcceptanceUdfCountry))
                            {
                                AddressLocationInfo tmpPOOA = new AddressLocationInfo();
                                tmpPOOA.country = doc.Lines.UserFields.Fields.Item(AvataxSettings.PointOfOrderAcceptanceUdfCountry).Value.ToString();
                                line.addresses.pointOfOrderAcceptance = tmpPOOA;
                            }
                        }

                        if (AvataxSettings.ImportAddressLineLevel) //Avalara Comm: Import address can be passed at line level
                        {
                            AddressLocationInfo tmpImportAddress = new AddressLocationInfo();
                            if (!string.IsNullOrEmpty(AvataxSettings.ImportAddressUdfLine))
                                tmpImportAddress.line1 = doc.Lines.UserFields.Fields.Item(AvataxSettings.ImportAddressUdfLine).Value.ToString();
                            if (!string.IsNullOrEmpty(AvataxSettings.ImportAddressUdfCity))
                                tmpImportAddress.city = doc.Lines.UserFields.Fields.Item(AvataxSettings.ImportAddressUdfCity).Value.ToString();
                            if (!string.IsNullOrEmpty(AvataxSettings.ImportAddressUdfState))
                                tmpImportAddress.region = doc.Lines.UserFields.Fields.Item(AvataxSettings.ImportAddressUdfState).Value.ToString();
                            if (!string.IsNullOrEmpty(AvataxSettings.ImportAddressUdfZip))
                                tmpImportAddress.postalCode = doc.Lines.UserFields.Fields.Item(AvataxSettings.ImportAddressUdfZip).Value.ToString();
                            if (!string.IsNullOrEmpty(AvataxSettings.ImportAddressUdfCountry))
                                tmpImportAddress.country = doc.Lines.UserFields.Fields.Item(AvataxSettings.ImportAddressUdfCountry).Value.ToString();

                            if (!string.IsNullOrEmpty(tmpImportAddress.country)) //Avalara Comm: If country is NOT set, we will just ignore
                                line.addresses.import = tmpImportAddress;
                        }

                        if (AvataxSettings.GoodsPlaceOrServiceRenderedLineLevel) //Avalara Comm: Goods/POSR address can be passed at line level
                        {
                            AddressLocationInfo tmpGoodsAddress = new AddressLocationInfo();
                            if (!string.IsNullOrEmpty(AvataxSettings.GoodsPlaceOrServiceRenderedUdfLine))
                                tmpGoodsAddress.line1 = doc.Lines.UserFields.Fields.Item(AvataxSettings.GoodsPlaceOrServiceRenderedUdfLine).Value.ToString();
                            if (!string.IsNullOrEmpty(AvataxSettings.GoodsPlaceOrServiceRenderedUdfCity))
                                tmpGoodsAddress.city = doc.Lines.UserFields.Fields.Item(AvataxSettings.GoodsPlaceOrServiceRenderedUdfCity).Value.ToString();
                            if (!string.IsNullOrEmpty(AvataxSettings.GoodsPlaceOrServiceRenderedUdfState))
                                tmpGoodsAddress.region = doc.Lines.UserFields.Fields.Item(AvataxSettings.GoodsPlaceOrServiceRenderedUdfState).Value.ToString();
                            if (!string.IsNullOrEmpty(AvataxSettings.GoodsPlaceOrServiceRenderedUdfZip))
                                tmpGoodsAddress.postalCode = doc.Lines.UserFields.Fields.Item(AvataxSettings.GoodsPlaceOrServiceRenderedUdfZip).Value.ToString();
                            if (!string.IsNullOrEmpty(AvataxSettings.GoodsPlaceOrServiceRenderedUdfCountry))
                                tmpGoodsAddress.country = doc.Lines.UserFields.Fields.Item(AvataxSettings.GoodsPlaceOrServiceRenderedUdfCountry).Value.ToString();

                            if (!string.IsNullOrEmpty(tmpGoodsAddress.country)) //Avalara Comm: If country is NOT set, we will just ignore
                                line.addresses.goodsPlaceOrServiceRendered = tmpGoodsAddress;
                        }
                    }






                    // Line numbers are 1-based and count the freight lines already added. For
                    // example, one item line with two expenses makes the next item line "4".
                    if (doc.DocType == BoDocumentTypes.dDocument_Items)
                    {
                        line.number = Convert.ToString(req.lines.Count() + 1);

                        //Load item code
                        if (AvataxSettings.SendItemCodeFromDocLineUdf)
                        {
                            if (string.IsNullOrWhiteSpace(AvataxSettings.DocLineUdfForItemCode))
                            {
                                fr.SetFailed("Send item code from document line UDF is enabled, but no UDF field is configured. Check Avatax settings.");
                                return fr;
                            }

                            try
                            {
                                // A UDF that is missing from the line throws and is reported as
                                // not found. An empty value is reported separately.
                                var raw = doc.Lines.UserFields.Fields.Item(AvataxSettings.DocLineUdfForItemCode).Value;
                                var code = raw == null ? "" : raw.ToString().Trim();

                                if (string.IsNullOrWhiteSpace(code))
                                {
                                    fr.SetFailed($"Document line UDF [{AvataxSettings.DocLineUdfForItemCode}] is empty for line {doc.Lines.LineNum}. Enter a value or disable sending item code from document line UDF.");
                                    return fr;
                                }

                                line.itemCode = code;
                            }
                            catch (Exception)
                            {
                                fr.SetFailed($"Field [{AvataxSettings.DocLineUdfForItemCode}] not found on document line UDF (item code). Check Avatax settings.");
                                return fr;
                            }
                        }
                        else
                        {
                            fr = Data.ItemCodeToSendGet(doc.Lines.ItemCode);
                            if (!fr.succeed)
                                return fr;

                            line.itemCode = fr.returnObject.ToString();
                        }

                        line.description = doc.Lines.ItemDescription;
                        line.quantity = Convert.ToDecimal(doc.Lines.Quantity);

                        // The foreign-currency total is preferred whenever it is non-zero. Amounts
                        // are sent unsigned, and the sign is carried by the quantity.
                        if (doc.Lines.RowTotalFC != 0)
                            line.amount = Math.Abs(Convert.ToDecimal(doc.Lines.RowTotalFC)); //Amount (line total or gross profit base price, defined from the next param, corrected sign)
                        else
                            line.amount = Math.Abs(Convert.ToDecimal(doc.Lines.LineTotal)); //Amount (line total or gross profit base price, defined from the next param, corrected sign)

                        line.discounted = true;
                        line.ref1 = doc.Lines.WarehouseCode; //Avg UDF1. Target for COGS reporting cube
                        line.ref2 = "body" + doc.Lines.LineNum;
                        line.entityUseCode = req.entityUseCode;

                        line.taxIncluded = taxIncluded;

                        line.customerUsageType = req.customerUsageType;

                        //Avalara Comm: If a value has been entered on line, assume it is intentional and we use that instead.
                        if (!string.IsNullOrEmpty(doc.Lines.UserFields.Fields.Item("U_VALRABEX_CUUT").Value.ToString()))
                            line.customerUsageType = doc.Lines.UserFields.Fields.Item("U_VALRABEX_CUUT").Value.ToString().Trim();

                        if (AvataxSettings.SendGrossProfitBasePrice)
                        {
                            try
                            {
                                if (string.IsNullOrEmpty(AvataxSettings.SendGrossProfitBasePriceUDF))
                                {
                                    fr.SetFailed(string.Format("Send Gross Profit Base Price is enabled, but no UDF is configured to flag the lines. Check the Avatax setting on Calculation2 tab"));
                                    return fr;
                                }

                                if (doc.Lines.UserFields.Fields.Item(AvataxSettings.SendGrossProfitBasePriceUDF).Value.ToString().ToUpper() == "Y")
                                    line.amount = Convert.ToDecimal(doc.Lines.GrossBuyPrice);
                            }
                            catch (Exception)
                            {
                                fr.SetFailed(string.Format("Field [{0}] not found on marketing documents line level UDF to be used as flag for sending Gross Profit Base Price. Check Avatax settings. Calculation2 tab", AvataxSettings.SendGrossProfitBasePriceUDF));
                                return fr;
                            }
                        }

                        // Quantity is negated before the tax-included recalculation below, which
                        // reads its sign.
                        if (isNegated)
                        {
                            line.quantity = line.quantity * negative;
                        }

                        //Avalara Comm: If gross profit and tax included, must calculate total minus tax to reflect correct amount.
                        if (doc.UserFields.Fields.Item("U_VALRABEX_TAXINCL").Value.ToString().ToUpper().Trim() == "Y" && doc.UserFields.Fields.Item("U_VALRABEX_REVCALC").Value.ToString().ToUpper().Trim() == "Y") //Avalara Comm: custom calc flags must both be enabled to take this route. WE also need the gross profit total to be written in the following UDF (this is a duplicate to cater for both tax included approaches)
                        {
                            // The amount is quantity times the unit price in U_VALRABEX_ATXUPWT. A
                            // negative quantity is flipped back so the amount stays positive: for
                            // example, -3 × 10 = -30 becomes 30.
                            line.amount = Convert.ToDecimal(line.quantity) * Convert.ToDecimal(doc.Lines.UserFields.Fields.Item("U_VALRABEX_ATXUPWT").Value.ToString());
                            if (line.quantity < 0)
                                line.amount = line.amount * -1;
                        }

                        if (!AvataxSettings.DoNotSendItemTaxCodes)
                        {
                            //Avalara Comm: This function returns the tax code and forced shipto information from the item master
                            fr = Data.ItemGetTaxInfo(doc.Lines.ItemCode, rs);
                            if (!fr.succeed)
                                return fr;
                            var item = fr.returnObject as ItemModel;
                            // The item tax code wins, and the item group code is used only when
                            // the item code is empty.
                            if (string.IsNullOrEmpty(item.TaxCode) && !string.IsNullOrEmpty(item.ItemGroupTaxCode))
                                line.taxCode = item.ItemGroupTaxCode;
                            else
                                line.taxCode = item.TaxCode;
                        }
                        // The exemption codes set below replace this header exemption number. The
                        // per-tax-code exemption is checked last and wins over the non-liable
                        // exemption.
                        line.exemptionCode = req.exemptionNo; //Avalara Comm: Header level exemption overrides line level

                        //Avalara Comm: Lines that are not tax liable are sent as exempt
                        if (doc.Lines.TaxLiable == BoYesNoEnum.tNO)
                        {
                            if (doc.DocObjectCode != BoObjectTypes.oDownPayments)
                                line.exemptionCode = "LineNotLiable";
                            else //Avalara Comm: Supporting the down payment request
                            {
                                if (!AvataxSettings.ItemsLiableInARDP)
                                    line.exemptionCode = "LineNotLiable";
                            }
                        }

                        // European localization compares the VAT group, and other localizations
                        // compare the tax code.
                        switch (Globals.SapCompanyLocalization)
                        {
                            case Globals.CompanyLocalization.EUROPE:
                                if (doc.Lines.VatGroup.ToLower() == AvataxSettings.AvataxExemptTaxCode.ToLower()) //Avalara Comm: Exemption can be defined per tax code.
                                    line.exemptionCode = "Exempt TaxCode";
                                break;
                            default:
                                if (doc.Lines.TaxCode.ToLower() == AvataxSettings.AvataxExemptTaxCode.ToLower()) //Avalara Comm: Exemption can be defined per tax code.
                                    line.exemptionCode = "Exempt TaxCode";
                                break;
                        }

                        var dropShipMarkup = (decimal)0.0;
                        // The line ship-type UDF is honoured only when no alternate ship-to source
                        // (drop-ship BP, AIS or UDF address) is configured. An unrecognised ship
                        // type leaves the header ship-to.
                        if (!AvataxSettings.UseDropShipBPAddress && !AvataxSettings.UseAISadd && !AvataxSettings.UseAddressFromUdf) //Avalara Comm: Only required if we are using adjusted ShipTo
                        {
                            switch (doc.Lines.UserFields.Fields.Item("U_VALRABEX_SHPTYPE").Value.ToString().Trim().ToUpper())
                            {
                                case "": //Avalara Comm: No ship type on the line, the document ShipTo applies
                                case "DOCUMENT": //Avalara Comm: Address is the document ShipTo defined by user in document
                                    line.addresses.shipTo = req.addresses.shipTo;
                                    bool isDropShip = doc.UserFields.Fields.Item("U_VALRABEX_DROPSHIP").Value.ToString().Trim().ToUpper() == "Y";
                                    // The address extension drop-ship flag and the address
                                    // override tax code are read only from this company version
                                    // onward.
                                    if (Globals.SBOCompany.Version >= 1000140)
                                    {
                                        if (!isDropShip)
                                            isDropShip = SapDocIsAddressExtensionDropShip(doc);
                                        if (!AvataxSettings.DoNotSendItemTaxCodes)
                                        {
                                            string addressTaxCode = SapDocAddressGetOverrideTaxCode(doc);
                                            if (!string.IsNullOrEmpty(addressTaxCode))
                                                line.taxCode = addressTaxCode;
                                        }
                                    }
                                    // The markup raises the amount by the configured percentage.
                                    // For example, 100 with a 7.5% markup becomes 107.5. The same
                                    // percentage is passed on to this line's freight.
                                    if (AvataxSettings.DropShipMarkupEnabled && isDropShip)
                                        if (doc.AddressExtension.ShipToState.ToString() == AvataxSettings.DropShipMarkupState.Trim()) //Customer must be in the right state.
                                        {
                                            if (Globals.SBOApplication != null)
                                                Globals.SBOApplication.StatusBar.SetText(string.Format("Avatax. Markup of {0}% applied to line {1} for state {2}", AvataxSettings.DropShipMarkupPercentage, doc.Lines.LineNum, doc.AddressExtension.ShipToState.ToString()), BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Warning);
                                            dropShipMarkup = AvataxSettings.DropShipMarkupPercentage;
                                            line.amount = line.amount + (line.amount * dropShipMarkup / 100);
                                        }
                                    break;
                                case "ADDRESS":  //Avalara Comm: Line level extension from ShipToCode - line overrides document totally
                                    if (!string.IsNullOrEmpty(doc.Lines.ShipToCode))
                                    {
                                        SapAddress adr;
                                        // When there is a base document, the ship-to is resolved
                                        // through that document rather than the customer's current
                                        // ship-to list.
                                        if (doc.Lines.BaseEntry > 0) //Avalara Comm: Base document present. WE do this because if a user is creating a DN off a sales order and changes the ShipTo on the not, the ShipToCode on the Ln will still reflect the original order. We need to ensure that we send the DN. This also gives us history of the ShipTo even if the customer file has changed (for non-serviced retail)
                                        {
                                            fr = Data.ShipToFromBPBaseDocument(doc.Lines.BaseEntry, doc.Lines.BaseType, doc.Lines.ShipToCode);
                                            if (!fr.succeed)
                                                return fr;
                                            adr = fr.returnObject as SapAddress;
                                        }
                                        else //Avalara Comm: Base document not defined (or is A/R request value, so settings take over) - grab information from customer file
                                        {
                                            if (!Cache.cachedShipTos.ContainsKey(doc.Lines.ShipToCode))
                                            {
                                                fr = Data.ShipToGet(doc.CardCode, doc.Lines.ShipToCode);
                                                if (!fr.succeed)
                                                    return fr;

                                                SapAddress addr = fr.returnObject as SapAddress;
                                                Cache.cachedShipTos.Add(doc.Lines.ShipToCode, addr);
                                            }
                                            adr = Cache.cachedShipTos[doc.Lines.ShipToCode];
                                        }

                                        // From here the line's ship-to is a new address object
                                        // built from the SAP address, no longer the header
                                        // ship-to.
                                        line.addresses.shipTo = adr.ToAddressLocation();

                                        if (!AvataxSettings.DoNotSendItemTaxCodes && !string.IsNullOrEmpty(adr.ItemTaxCodeOverride))
                                            line.taxCode = adr.ItemTaxCodeOverride;

                                        //With reconciliation Avatax picked dropship discrepancies up from US customers. By bringing the discrepancy to the state level we are the county and city replicated smoothly to the 
                                        //CA comers and we can begin testing if Avatax will find any discrepancies. It does not make sense to develop a calc check for every state this will remain a PATCH fix
                                        //until we have 3-4 reconciliation discrepancies from customers in the same state. At that point we bring it to a UDO and  allow the user to configure.
                                        if (AvataxSettings.DropShipMarkupEnabled) //Three parameters must be met. These are done separately to explain the logic.  It must be a markup setting 
                                            if (adr.IsDropShip || doc.UserFields.Fields.Item("U_VALRABEX_DROPSHIP").Value.ToString().Trim().ToUpper() == "Y") //DropShip purchase orders may not have the company defined drop ship address in the customer file - defined by AVA-408
                                                if (adr.State.Trim() == AvataxSettings.DropShipMarkupState.Trim()) //Customer must be in the right state.
                                                {
                                                    if (Globals.SBOApplication != null)
                                                        Globals.SBOApplication.StatusBar.SetText(string.Format("Avatax. Markup of {0}% applied to line {1} for state {2}", AvataxSettings.DropShipMarkupPercentage, doc.Lines.LineNum, adr.State.Trim()), BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Warning);
                                                    dropShipMarkup = AvataxSettings.DropShipMarkupPercentage;
                                                    line.amount = line.amount + (line.amount * dropShipMarkup / 100);
                                                }

                                    }

                                    break;
                                case "BRANCH": //Avalara Comm: Line level extension from branch - line overrides document totally
                                    // The branch address is the document's assigned branch, not a
                                    // per-line value.
                                    fr = Data.BranchAddressGetById(doc.BPL_IDAssignedToInvoice);
                                    if (!fr.succeed)
                                        return fr;
                                    line.addresses.shipTo = fr.returnObject as AddressLocationInfo;
                                    break;
                                case "WAREHOUSE": //Avalara Comm: Line level extension from warehouse from line - line overrides document totally 
                                    if (!Cache.cachedWarehouses.ContainsKey(doc.Lines.WarehouseCode))
                                    {
                                        // No recordset is passed here, unlike the ship-from lookup
                                        // above.
                                        fr = Data.WhseAddressLocationGet(doc.Lines.WarehouseCode, null);
                                        if (!fr.succeed)
                                            return fr;
                                        Cache.cachedWarehouses.Add(doc.Lines.WarehouseCode, fr.returnObject as AddressLocationInfo);
                                    }
                                    line.addresses.shipTo = Cache.cachedWarehouses[doc.Lines.WarehouseCode];
                                    break;
                            }
                        }

                        // The line tax code override is applied after all address-based tax codes,
                        // so it has the last word.
                        if (!AvataxSettings.DoNotSendItemTaxCodes)
                            if (doc.Lines.UserFields.Fields.Item("U_VALRABEX_TAXCODOVER").Value.ToString().Trim() != "")
                                line.taxCode = doc.Lines.UserFields.Fields.Item("U_VALRABEX_TAXCODOVER").Value.ToString().Trim();
                        //Avalara Comm: Document Flag overrides
                        if (!string.IsNullOrEmpty(doc.UserFields.Fields.Item("U_VALRABEX_STLOCATION").Value.ToString()))
                        {
                            // The header ship-to can be null, so an empty address is created just
                            // to carry the location code. The line location code is applied after
                            // the document one and wins.
                            if (line.addresses.shipTo == null) line.addresses.shipTo = new AddressLocationInfo();
                            line.addresses.shipTo.locationCode = doc.UserFields.Fields.Item("U_VALRABEX_STLOCATION").Value.ToString();
                        }
                        //Avalara Comm: Document line flag overrides (this also is the replacment solution for A/R Invoices if we can't use BP codes)
                        if (!string.IsNullOrEmpty(doc.Lines.UserFields.Fields.Item("U_VALRABEX_STLOCATION").Value.ToString()))
                        {
                            line.addresses.shipTo = AddressLocationCopy(line.addresses.shipTo) ?? new AddressLocationInfo();
                            line.addresses.shipTo.locationCode = doc.Lines.UserFields.Fields.Item("U_VALRABEX_STLOCATION").Value.ToString();
                        }

                        if (AvataxSettings.UseAddressFromUdf && AvataxSettings.UseAddressFromUdfLineLevel)
                        {
                            try //I really hate this implementation BUT it works. We need to be able to do this in the case the Udf Flag that we want to use for getting address is blank but the one on line has at least one flag to get address from line
                            {
                                if(!string.IsNullOrEmpty(AvataxSettings.UseAddressFromUdfUdfFlag))
                                {
                                    // The read is done only to surface a missing document UDF as a
                                    // clear failure before the condition below reads it again.
                                    var _testFlag = doc.UserFields.Fields.Item(AvataxSettings.UseAddressFromUdfUdfFlag).Value.ToString();
                                }
                            }
                            catch (System.Exception)
                            {
                                fr.SetFailed(string.Format("ShipTo from UDF. UDF '{0}' not found at document level", AvataxSettings.UseAddressFromUdfUdfFlag));
                                return fr;
                            }
                            
                            if (string.IsNullOrEmpty(AvataxSettings.UseAddressFromUdfUdfFlag) || (doc.UserFields.Fields.Item(AvataxSettings.UseAddressFromUdfUdfFlag).Value.ToString().Trim() != "")) //Avalara Comm: If the flag is not provided, we ignore it (we can have some UDFs blank). If provided, the ShipTo address must be used.
                            {
                                // A new object replaces the existing ship-to so that the UDF
                                // values do not overwrite the shared header ship-to. A null
                                // ship-to is also replaced by a new object.
                                //If something there previously, reset it.
                                line.addresses.shipTo = new AddressLocationInfo();

                                try { line.addresses.shipTo.line1 = doc.Lines.UserFields.Fields.Item(AvataxSettings.AddressUdfLine).Value.ToString(); }
                                catch (Exception) { fr.SetFailed(string.Format("UDF not found at line level for address line: {0}", AvataxSettings.AddressUdfLine)); return fr; }

                                try { line.addresses.shipTo.city = doc.Lines.UserFields.Fields.Item(AvataxSettings.AddressUdfCity).Value.ToString(); }
                                catch (Exception) { fr.SetFailed(string.Format("UDF not found at line level for address city: {0}", AvataxSettings.AddressUdfCity)); return fr; }

                                try { line.addresses.shipTo.postalCode = doc.Lines.UserFields.Fields.Item(AvataxSettings.AddressUdfZip).Value.ToString(); }
                                catch (Exception) { fr.SetFailed(string.Format("UDF not found at line level for address zip: {0}", AvataxSettings.AddressUdfZip)); return fr; }

                                try { line.addresses.shipTo.region = doc.Lines.UserFields.Fields.Item(AvataxSettings.AddressUdfState).Value.ToString(); }
                                catch (Exception) { fr.SetFailed(string.Format("UDF not found at line level for address state: {0}", AvataxSettings.AddressUdfState)); return fr; }

                                try { line.addresses.shipTo.country = doc.Lines.UserFields.Fields.Item(AvataxSettings.AddressUdfCountry).Value.ToString(); }
                                catch (Exception) { fr.SetFailed(string.Format("UDF not found at line level for address country: {0}", AvataxSettings.AddressUdfCountry)); return fr; }
                            }

                        }

                        // When a location code is present, the address fields are blanked so that
                        // AvaTax resolves the address from the location code alone.
                        if (AvataxSettings.DoNotSendShipToIfLocationProvided && line.addresses.shipTo != null && !string.IsNullOrEmpty(line.addresses.shipTo.locationCode))
                        {
                            line.addresses.shipTo = AddressLocationCopy(line.addresses.shipTo);
                            line.addresses.shipTo.city = "";
                            line.addresses.shipTo.country = "";
                            line.addresses.shipTo.postalCode = "";
                            line.addresses.shipTo.region = "";

                            line.addresses.shipTo.line1 = "";
                            line.addresses.shipTo.line2 = "";
                            line.addresses.shipTo.line3 = "";

                            line.addresses.shipTo.latitude = (decimal?)0.0;
                            line.addresses.shipTo.longitude = (decimal?)0.0;
                        }

                        // Tax-only lines carry a fixed tax amount from the line UDF. For negated
                        // documents it is forced negative whatever sign was entered, and otherwise
                        // it is sent as entered.
                        if (line.itemCode == AvataxSettings.TaxOnlyItemCode)
                        {
                            line.taxOverride = new TaxOverrideModel();
                            line.taxOverride.reason = "Tax-only document generation";
                            line.taxOverride.type = TaxOverrideType.TaxAmount;
                            line.taxOverride.taxAmount = Convert.ToDecimal(doc.Lines.UserFields.Fields.Item("U_VALRABEX_TAXTAXT").Value); //Avalara Comm: Sign must be respected
                            if (isNegated) line.taxOverride.taxAmount = Convert.ToDecimal(Math.Abs(Convert.ToDecimal(doc.Lines.UserFields.Fields.Item("U_VALRABEX_TAXTAXT").Value)) * negative);
                            else line.taxOverride.taxAmount = Convert.ToDecimal(doc.Lines.UserFields.Fields.Item("U_VALRABEX_TAXTAXT").Value);
                        }

                        // The line is added before its freight lines, so each item is numbered
                        // ahead of its expenses.
                        req.lines.Add(line);

                        //Freight Lines
                        if (AvataxSettings.SendFreight)
                        {
                            // Down payments never send freight lines.
                            if (doc.DocObjectCode != BoObjectTypes.oDownPayments)
                            {
                                for (int i3 = 0; i3 < doc.Lines.Expenses.Count; i3++)
                                {
                                    doc.Lines.Expenses.SetCurrentLine(i3);
                                    var lineTotal = Convert.ToDecimal(0);

                                    // Freight amounts are unsigned like item amounts. The freight
                                    // builder receives isNegated to apply the sign.
                                    if (doc.Lines.Expenses.LineTotalFC != 0)
                                        lineTotal = Math.Abs(Convert.ToDecimal(doc.Lines.Expenses.LineTotalFC));
                                    else
                                        lineTotal = Math.Abs(Convert.ToDecimal(doc.Lines.Expenses.LineTotal));

                                    switch (Globals.SapCompanyLocalization)
                                    {
                                        case Globals.CompanyLocalization.EUROPE:
                                            // Freight uses the item line's final addresses and its
                                            // drop-ship markup, so any markup applied to the item
                                            // also applies to its freight.
                                            fr = TaxRequestLoadBodyLinesFreight(ref req, doc.Lines.LineNum, i3, doc.Lines.Expenses.ExpenseCode.ToString(), lineTotal, doc.Lines.Expenses.VatGroup, generalTaxCode, isNegated, line.addresses.shipFrom, line.addresses.shipTo, dropShipMarkup, taxIncluded);
                                            if (!fr.succeed)
                                                return fr;
                                            break;
                                        default:
                                            fr = TaxRequestLoadBodyLinesFreight(ref req, doc.Lines.LineNum, i3, doc.Lines.Expenses.ExpenseCode.ToString(), lineTotal, doc.Lines.Expenses.TaxCode, generalTaxCode, isNegated, line.addresses.shipFrom, line.addresses.shipTo, dropShipMarkup, taxIncluded);
                                            if (!fr.succeed)
                                                return fr;
                                            break;
                                    }
                                }
                            }
                        }
                    }

                    if (doc.DocType == BoDocumentTypes.dDocument_Service)
                    {
                        line.number = Convert.ToString(req.lines.Count() + 1);
                        // Service quantity is always 1, or -1 when negated. The amount is sent as
                        // the document holds it, without Math.Abs.
                        line.quantity = positive;  //Avalara Comm: No reason why a service call would be negative, however I'm considering SO that were to be credited because the lines would need to be different..? ...Doubtful

                        //Amount (line total or gross profit base price, defined from the next param)
                        if (doc.Lines.RowTotalFC != 0)
                            line.amount = Convert.ToDecimal(doc.Lines.RowTotalFC); //Amount (line total or gross profit base price, defined from the next param)
                        else
                            line.amount = Convert.ToDecimal(doc.Lines.LineTotal); //Amount (line total or gross profit base price, defined from the next param)

                        //Load itemCode
                        if (AvataxSettings.SendItemCodeFromDocLineUdf)
                        {
                            if (string.IsNullOrWhiteSpace(AvataxSettings.DocLineUdfForItemCode))
                            {
                                fr.SetFailed("Send item code from document line UDF is enabled, but no UDF field is configured. Check Avatax settings.");
                                return fr;
                            }

                            try
                            {
                                var raw = doc.Lines.UserFields.Fields.Item(AvataxSettings.DocLineUdfForItemCode).Value;
                                var code = raw == null ? "" : raw.ToString().Trim();

                                if (string.IsNullOrWhiteSpace(code))
                                {
                                    fr.SetFailed($"Document line UDF [{AvataxSettings.DocLineUdfForItemCode}] is empty for service line {doc.Lines.LineNum}. Enter a value or disable sending item code from document line UDF.");
                                    return fr;
                                }

                                line.itemCode = code;
                            }
                            catch (Exception)
                            {
                                fr.SetFailed($"Field [{AvataxSettings.DocLineUdfForItemCode}] not found on document line UDF (item code). Check Avatax settings.");
                                return fr;
                            }
                        }
                        else
                            line.itemCode = doc.Lines.ItemDescription;
                        // The service item code is cut to 50 characters. An empty code falls back
                        // to a fixed text, while a whitespace-only code is kept trimmed to at most
                        // 50 characters.
                        if (line.itemCode.Trim().Length > 50)
                            line.itemCode = line.itemCode.Substring(0, 50);

                        if (string.IsNullOrEmpty(line.itemCode))
                            line.itemCode = "Service line item";

                        line.description = doc.Lines.ItemDescription;
                        line.discounted = true;
                        line.ref1 = doc.Lines.WarehouseCode; //Avg UDF1. Target for COGS reporting cube
                        line.ref2 = "body" + doc.Lines.LineNum;
                        line.entityUseCode = req.entityUseCode;
                        line.exemptionCode = req.exemptionNo;

                        // Every service line gets the default service tax code unless the line UDF
                        // override below replaces it.
                        if (!AvataxSettings.DoNotSendItemTaxCodes)
                            line.taxCode = AvataxSettings.DefaultServiceCode;

                        line.taxIncluded = taxIncluded;

                        line.customerUsageType = req.customerUsageType;

                        //Avalara Comm: If a value has been entered on line, assume it is intentional and we use that instead.
                        if (!string.IsNullOrEmpty(doc.Lines.UserFields.Fields.Item("U_VALRABEX_CUUT").Value.ToString()))
                            line.customerUsageType = doc.Lines.UserFields.Fields.Item("U_VALRABEX_CUUT").Value.ToString().Trim();

                        //Address is ship from header
                        if (line.addresses.shipFrom == null) { line.addresses.shipFrom = new AddressLocationInfo(); } //Avalara Comm: This is a backup if needed

                        if (!string.IsNullOrEmpty(doc.UserFields.Fields.Item("U_VALRABEX_SFLOCATION").Value.ToString()))
                            line.addresses.shipFrom.locationCode = doc.UserFields.Fields.Item("U_VALRABEX_SFLOCATION").Value.ToString();

                        if (!string.IsNullOrEmpty(doc.Lines.UserFields.Fields.Item("U_VALRABEX_SFLOCATION").Value.ToString()))
                            line.addresses.shipFrom.locationCode = doc.Lines.UserFields.Fields.Item("U_VALRABEX_SFLOCATION").Value.ToString();

                        //Avalara Comm: Document flag overrides
                        if (!string.IsNullOrEmpty(doc.UserFields.Fields.Item("U_VALRABEX_STLOCATION").Value.ToString()))
                        {
                            if (line.addresses.shipTo == null) line.addresses.shipTo = new AddressLocationInfo();
                            line.addresses.shipTo.locationCode = doc.UserFields.Fields.Item("U_VALRABEX_STLOCATION").Value.ToString();
                        }
                        //Avalara Comm: Document line flag overrides (this also is the replacment solution for A/R Invoices if we can't use BP codes)
                        if (!string.IsNullOrEmpty(doc.Lines.UserFields.Fields.Item("U_VALRABEX_STLOCATION").Value.ToString()))
                        {
                            line.addresses.shipTo = AddressLocationCopy(line.addresses.shipTo) ?? new AddressLocationInfo();
                            line.addresses.shipTo.locationCode = doc.Lines.UserFields.Fields.Item("U_VALRABEX_STLOCATION").Value.ToString();
                        }

                        if (isNegated)
                        {
                            line.quantity = line.quantity * negative;
                        }

                        //Avalara Comm: If gross profit and tax included, must calculate total minus tax to reflect correct amount.
                        if (doc.UserFields.Fields.Item("U_VALRABEX_TAXINCL").Value.ToString().ToUpper().Trim() == "Y" && doc.UserFields.Fields.Item("U_VALRABEX_REVCALC").Value.ToString().ToUpper().Trim() == "Y") //Avalara Comm: custom calc flags must both be enabled to take this route. WE also need the gross profit total to be written in the following UDF (this is a duplicate to cater for both tax included approaches)
                        {
                            // Unlike item lines, this is the UDF value itself and is not
                            // multiplied by quantity. It is made positive when the quantity is
                            // negative.
                            line.amount = Convert.ToDecimal(doc.Lines.UserFields.Fields.Item("U_VALRABEX_ATXUPWT").Value.ToString());
                            if (line.quantity < 0)
                                line.amount = Math.Abs(line.amount);
                        }

                        //Avalara Comm: If a value has been entered on line, assume it is intentional and we use that instead.
                        if (!AvataxSettings.DoNotSendItemTaxCodes)
                            if (doc.Lines.UserFields.Fields.Item("U_VALRABEX_TAXCODOVER").Value.ToString().Trim() != "")
                                line.taxCode = doc.Lines.UserFields.Fields.Item("U_VALRABEX_TAXCODOVER").Value.ToString().Trim();

                        // On service lines the non-liable exemption applies only in SAP exemption
                        // mode, and the exemption tax code check that follows overrides it.
                        if (AvataxSettings.ExemptionMode == AvataxSettings.ExemptionModeType.Sap)
                        {
                            if (doc.Lines.TaxLiable == BoYesNoEnum.tNO)
                                line.exemptionCode = "DocLineExempt";
                        }

                        switch (Globals.SapCompanyLocalization)
                        {
                            case Globals.CompanyLocalization.EUROPE:
                                if (doc.Lines.VatGroup.ToLower() == AvataxSettings.AvataxExemptTaxCode.ToLower()) //Avalara Comm: Exemption can be defined per tax code.
                                    line.exemptionCode = "Exempt TaxCode";
                                break;
                            default:
                                if (doc.Lines.TaxCode.ToLower() == AvataxSettings.AvataxExemptTaxCode.ToLower()) //Avalara Comm: Exemption can be defined per tax code.
                                    line.exemptionCode = "Exempt TaxCode";
                                break;
                        }

                        //With reconciliation Avatax picked dropship discrepancies up from US customers. By bringing the discrepancy to the state level we are the county and city replicated smoothly to the 
                        //CA comers and we can begin testing if Avatax will find any discrepancies. It does not make sense to develop a calc check for every state this will remain a PATCH fix
                        //until we have 3-4 reconciliation discrepancies from customers in the same state. At that point we bring it to a UDO and  allow the user to configure.
                        var dropShipMarkup = (decimal)0.0;
                        // With drop-ship markup enabled, the document ship-to code replaces the
                        // line ship-to, including any location code set above.
                        if (AvataxSettings.DropShipMarkupEnabled)
                        {
                            if (!Cache.cachedShipTos.ContainsKey(doc.ShipToCode))
                            {
                                fr = Data.ShipToGet(doc.CardCode, doc.ShipToCode);
                                if (!fr.succeed)
                                    return fr;

                                SapAddress addr = fr.returnObject as SapAddress;
                                Cache.cachedShipTos.Add(doc.ShipToCode, addr); 
                            }

                            SapAddress adr = Cache.cachedShipTos[doc.ShipToCode]; //We need to do this becausse on return or AR credit it will not happen otherwise.

                             line.addresses.shipTo = adr.ToAddressLocation(); //With the load from the adjusted document ship to, only the shipTo is fixed, ln shipdTo is ignored.

                            if (adr.IsDropShip || doc.UserFields.Fields.Item("U_VALRABEX_DROPSHIP").Value.ToString().Trim().ToUpper() == "Y") //DropShip purchase orders may not have the company defined drop ship address in the customer file - defined by AVA-408
                                if (adr.State == AvataxSettings.DropShipMarkupState.Trim())
                                {
                                    if (Globals.SBOApplication != null)
                                        Globals.SBOApplication.StatusBar.SetText(string.Format("Avatax. Markup of {0}% applied to line {1} for state {2}", AvataxSettings.DropShipMarkupPercentage, doc.Lines.LineNum, adr.State.Trim()), BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Warning);
                                    dropShipMarkup = AvataxSettings.DropShipMarkupPercentage;
                                    line.amount = line.amount + (line.amount * dropShipMarkup / 100);
                                }
                        }

                        //AVALARA Comm: If the doc is a creditmemo we need to reset it
                        if (isNegated)
                            line.quantity = (decimal)negative;

                        // Service lines follow the same line-then-freight order as item lines.
                        req.lines.Add(line);

                        //Freight Lines
                        if (AvataxSettings.SendFreight)
                        {
                            if (doc.DocObjectCode != BoObjectTypes.oDownPayments)
                            {
                                for (int i3 = 0; i3 < doc.Lines.Expenses.Count; i3++)
                                {
                                    doc.Lines.Expenses.SetCurrentLine(i3);
                                    var lineTotal = Convert.ToDecimal(0);

                                    if (doc.Lines.Expenses.LineTotalFC != 0)
                                        lineTotal = Math.Abs(Convert.ToDecimal(doc.Lines.Expenses.LineTotalFC));
                                    else
                                        lineTotal = Math.Abs(Convert.ToDecimal(doc.Lines.Expenses.LineTotal));

                                    switch (Globals.SapCompanyLocalization)
                                    {
                                        case Globals.CompanyLocalization.EUROPE:
                                            fr = TaxRequestLoadBodyLinesFreight(ref req, doc.Lines.LineNum, i3, doc.Lines.Expenses.ExpenseCode.ToString(), lineTotal, doc.Lines.Expenses.VatGroup, generalTaxCode, isNegated, line.addresses.shipFrom, line.addresses.shipTo, dropShipMarkup, taxIncluded);
                                            if (!fr.succeed)
                                                return fr;
                                            break;
                                        default:
                                            fr = TaxRequestLoadBodyLinesFreight(ref req, doc.Lines.LineNum, i3, doc.Lines.Expenses.ExpenseCode.ToString(), lineTotal, doc.Lines.Expenses.TaxCode, generalTaxCode, isNegated, line.addresses.shipFrom, line.addresses.shipTo, dropShipMarkup, taxIncluded);
                                            if (!fr.succeed)
                                                return fr;
                                            break;
                                    }
                                }
                            }
                        }


                    }
                }

                fr.SetSucceed();
                return fr;
            }
            catch (Exception ex)
            {
                // Any unexpected error is logged and returned as a failure. Lines added before the
                // error remain in req.lines.
                Globals.LogError(ex, true);
                fr.SetFailed(ex);
                return fr;
            }
            finally
            {
                // The recordset is released on every exit, including the early failure returns.
                Globals.ReleaseObject(rs);
            }
        }

        internal static AddressLocationInfo AddressLocationCopy(AddressLocationInfo source)
        {
            if (source == null) return null;
            return new AddressLocationInfo
            {
                locationCode = source.locationCode,
                line1 = source.line1,
                line2 = source.line2,
                line3 = source.line3,
                city = source.city,
                region = source.region,
                country = source.country,
                postalCode = source.postalCode,
                latitude = source.latitude,
                longitude = source.longitude
            };
        }
    }
}
