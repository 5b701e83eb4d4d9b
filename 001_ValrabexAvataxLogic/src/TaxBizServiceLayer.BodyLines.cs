/*
 * Builds the per-line part of an AvaTax CreateTransactionModel from the JSON of an SAP Business
 * One marketing document. It walks the document's lines and skips those that are filtered out or
 * are the Avatax line item itself. Each remaining line is turned into a LineItemModel carrying
 * ship-from and ship-to addresses, amount, quantity sign, tax code, exemption and usage codes, and
 * is appended to req.lines; its additional expenses are then handed to
 * TaxRequestLoadBodyLinesFreight with that line's addresses and markup. Warehouse, base-document
 * and business-partner addresses are looked up through DataServiceLayer and kept in Cache or a
 * local list, so repeated codes are fetched once. The first failing lookup or validation returns
 * its FunctionResult at once, and any exception is logged and turned into a failed result.
 */
using Avalara.AvaTax.RestClient;
using Newtonsoft.Json.Linq;
using Valrabex.Common;
using System;
using Valrabex.AvataxLogic.Models;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SAPbouiCOM;

namespace Valrabex.AvataxLogic
{
    public static partial class TaxBizServiceLayer
    {

        /// <summary>
        /// Appends one request line per processed item or service line of docJson to req.lines,
        /// plus any freight lines for that line's expenses, and returns a FunctionResult that only
        /// succeeds once every line has been added. cancelInvoice and req.type decide whether
        /// quantities and tax-only amounts are sent negative, and bp supplies the ship-to addresses
        /// for lines that name a ShipToCode without a base document.
        /// </summary>
        private static async Task<FunctionResult> TaxRequestLoadBodyLines(CreateTransactionModel req, bool cancelInvoice, JObject docJson,
            BusinessPartnerModel bp, bool validateHasAvatax)
        {
            // Applied to the quantity of every line on a negative document, so item quantity 3
            // becomes -3 and a service line's fixed quantity of 1 becomes -1.
            int multiplier = -1;
            // Service lines carry no usable quantity, so each is sent with this fixed quantity
            // before any sign change.
            int qMultiplier = 1;
            // Reassigned by each DataServiceLayer call and by the freight helper, so at any point
            // it holds the result of the most recent step; failures are returned as they stand.
            var fr = new FunctionResult();
            // Set per line by the drop-ship markup and passed on to the freight helper, so that
            // line's expenses are marked up with the same percentage.
            decimal markupPercentage = 0m;
            // Holds base-document addresses already fetched during this call, so lines sharing a
            // BaseEntry hit the service layer once.
            var docAddresses = new List<DocumentSapAddressesModel>();
            string originWhseCode;

            try
            {
                // Lines keep their tax code in TaxCode, or in VatGroup for European localization;
                // the same field is read for the exempt check and for each expense's tax code.
                var taxField = "TaxCode";
                if (Globals.SapCompanyLocalization == Globals.CompanyLocalization.EUROPE) taxField = "VatGroup";
                // Read as a Y/N flag and given to every request line and freight line; the field
                // must exist on the document, because a missing token fails on ToString and ends
                // in the outer catch.
                var taxIncluded = docJson["U_VALRABEX_TAXINCL"].ToString().ToUpper().Trim() == "Y";

                // Ship-to addresses are cached only for the length of one document: the dictionary
                // is replaced here so a ShipToCode cached for an earlier document is never reused.
                Cache.cachedShipTos = new Dictionary<string, SapAddress>();
                // Because && binds tighter than ||, the document is negative for a return invoice,
                // a credit note that is not being cancelled, a return order, or a sales invoice
                // being cancelled; any one of the four is enough.
                var isNegative = (docJson["DocObjectCode"].ToString() == "oInvoices" && req.type == DocumentType.ReturnInvoice
                    || docJson["DocObjectCode"].ToString() == "oCreditNotes" && !cancelInvoice
                    || req.type == DocumentType.ReturnOrder
                    || req.type == DocumentType.SalesInvoice && cancelInvoice
                        ? true : false);

                // Picks the code that matches the configured mode and lowercases it; it is only
                // used by the freight helper.
                var avalaraTaxCode = (AvataxSettings.AvataxMode == AvataxSettings.AvataxModeType.ExternalTax ? 
                    AvataxSettings.ExternalTaxCode.ToLower(): AvataxSettings.AvataxTaxCode.ToLower());

                JArray lines = (JArray)docJson["DocumentLines"];
                foreach (var line in lines)
                {
                    // Lines that DocLineMustProcess rejects (given validateHasAvatax) get no
                    // request line and no freight.
                    if (! DocLineMustProcess(line, validateHasAvatax)) continue;
                   
                    // Each line gets its own address set so per-line ship-from and ship-to changes
                    // do not leak into the document-level addresses in req.
                    var reqLine = new LineItemModel()
                    {
                        addresses = new AddressesModel()
                    };

                    // On item documents, lines with a blank item code and the configured Avatax
                    // line item itself are skipped; comparison is case-insensitive and trimmed.
                    if (docJson["DocType"].ToString() == "dDocument_Items")
                        if (line["ItemCode"].ToString().ToLower().Trim() == ""
                            || line["ItemCode"].ToString().ToLower().Trim() == AvataxSettings.AvataxLineItem.ToLower().Trim()) continue;

                    // Service documents have no item code, so the Avatax line item is recognised
                    // by its description instead.
                    if (docJson["DocType"].ToString() == "dDocument_Service")
                        if (line["ItemDescription"].ToString().ToLower().Trim() == AvataxSettings.AvataxLineItem.ToLower().Trim()) continue;

                    // When doc level originating warehouse code is used - no need to keep the origin wareshouse per line
                    if (AvataxSettings.UseShipFromWhseCodeFromUdf && line[AvataxSettings.UseShipFromWhseCodeUdf] != null && !string.IsNullOrEmpty(line[AvataxSettings.UseShipFromWhseCodeUdf].ToString()))
                        originWhseCode = line[AvataxSettings.UseShipFromWhseCodeUdf].ToString();
                    else originWhseCode = line["WarehouseCode"].ToString();

                    // An empty origin warehouse falls back to the document-level ship-from in
                    // req.addresses.
                    if (originWhseCode != "")
                    {
                        // cachedWarehouses is not reset here, unlike cachedShipTos, so a warehouse
                        // looked up once is reused by later lines and by the WAREHOUSE ship type
                        // below.
                        if (!Cache.cachedWarehouses.ContainsKey(originWhseCode))
                        {
                            // A failed warehouse lookup aborts the whole request with that result
                            // rather than sending the line without an origin.
                            fr = await DataServiceLayer.WhseAddressLocationGet(originWhseCode);
                            if (!fr.succeed) return fr;
                            Cache.cachedWarehouses.Add(originWhseCode, fr.returnObject as AddressLocationInfo);
                        }
                        // The ship-from taken here is the cached warehouse object; the copy step
                        // below is what separates the line's address from it.
                        reqLine.addresses.shipFrom = Cache.cachedWarehouses[originWhseCode];
                    }
                    else
                    {
                        reqLine.addresses.shipFrom = req.addresses.shipFrom;
                    }
                    // Guarantees every line has a non-null ship-from, and otherwise passes the
                    // shared address through TaxBiz.AddressLocationCopy before location codes are
                    // written to it, so the edits below land on the line's own address.
                    if (reqLine.addresses.shipFrom == null)
                        reqLine.addresses.shipFrom = new AddressLocationInfo();
                    else
                        reqLine.addresses.shipFrom = TaxBiz.AddressLocationCopy(reqLine.addresses.shipFrom);

                    // Document-level ship-from location code is applied first, so the line-level
                    // value written next takes precedence when both are set.
                    if (docJson["U_VALRABEX_SFLOCATION"] != null && !string.IsNullOrEmpty(docJson["U_VALRABEX_SFLOCATION"].ToString()))
                        reqLine.addresses.shipFrom.locationCode = docJson["U_VALRABEX_SFLOCATION"].ToString();
                    // Line-level ship-from location code overrides the document-level one.
                    if (line["U_VALRABEX_SFLOCATION"] != null && !string.IsNullOrEmpty(line["U_VALRABEX_SFLOCATION"].ToString()))
                        reqLine.addresses.shipFrom.locationCode = line["U_VALRABEX_SFLOCATION"].ToString();

                    // shipTo shares the request's object, not a copy; a line-level location code
                    // or blanking below works on a copy, so the document-level address and the
                    // other lines keep theirs.
                    reqLine.addresses.shipTo = req.addresses.shipTo;

                    #region VAT Europe Integration

                    // For sales transactions, all 5 address roles are used to determine place of supply.
                    if (AvataxSettings.VATEuropeEnabled)
                    {
                        // Point of order acceptance is the same object as the line's ship-from, so
                        // a later ship-from location code also shows up there.
                        if (AvataxSettings.PointOfOrderAcceptanceIsShipFrom) reqLine.addresses.pointOfOrderAcceptance = reqLine.addresses.shipFrom;
                        else
                        {
                            // When the acceptance point comes from a document UDF, only its
                            // country is sent; the UDF named in settings must exist on the
                            // document or ToString fails.
                            if (!string.IsNullOrEmpty(AvataxSettings.PointOfOrderAcceptanceUdfCountry))
                            {
                                // Built fresh per line from the document-level country UDF.
                                var pooAceptanceAddress = new AddressLocationInfo();
                                pooAceptanceAddress.country = docJson[AvataxSettings.PointOfOrderAcceptanceUdfCountry].ToString();
                                reqLine.addresses.pointOfOrderAcceptance = pooAceptanceAddress;
                            }
                        }

                        // Each configured UDF fills one field of the import address; an
                        // unconfigured UDF leaves that field unset.
                        if (AvataxSettings.ImportAddressLineLevel)
                        {
                            var importAddress = new AddressLocationInfo();
                            if (!string.IsNullOrEmpty(AvataxSettings.ImportAddressUdfLine)) importAddress.line1 = line[AvataxSettings.ImportAddressUdfLine].ToString();
                            if (!string.IsNullOrEmpty(AvataxSettings.ImportAddressUdfCity)) importAddress.city = line[AvataxSettings.ImportAddressUdfCity].ToString();
                            if (!string.IsNullOrEmpty(AvataxSettings.ImportAddressUdfState)) importAddress.region = line[AvataxSettings.ImportAddressUdfState].ToString();
                            if (!string.IsNullOrEmpty(AvataxSettings.ImportAddressUdfZip)) importAddress.postalCode = line[AvataxSettings.ImportAddressUdfZip].ToString();
                            if (!string.IsNullOrEmpty(AvataxSettings.ImportAddressUdfCountry)) importAddress.country = line[AvataxSettings.ImportAddressUdfCountry].ToString();
                            
                            // Avalara only excepts an import address with country provided
                            if (!string.IsNullOrEmpty(importAddress.country)) reqLine.addresses.import = importAddress;
                        }
                        
                        // Same pattern as the import address: fields are filled from configured
                        // line UDFs and the address is attached only when a country was found.
                        if (AvataxSettings.GoodsPlaceOrServiceRenderedLineLevel)
                        {
                            var gplsrAddress = new AddressLocationInfo();
                            if (!string.IsNullOrEmpty(AvataxSettings.GoodsPlaceOrServiceRenderedUdfLine)) gplsrAddress.line1 = line[AvataxSettings.GoodsPlaceOrServiceRenderedUdfLine].ToString();
                            if (!string.IsNullOrEmpty(AvataxSettings.GoodsPlaceOrServiceRenderedUdfCity)) gplsrAddress.city = line[AvataxSettings.GoodsPlaceOrServiceRenderedUdfCity].ToString();
                            if (!string.IsNullOrEmpty(AvataxSettings.GoodsPlaceOrServiceRenderedUdfState)) gplsrAddress.region = line[AvataxSettings.GoodsPlaceOrServiceRenderedUdfState].ToString();
                            if (!string.IsNullOrEmpty(AvataxSettings.GoodsPlaceOrServiceRenderedUdfZip)) gplsrAddress.postalCode = line[AvataxSettings.GoodsPlaceOrServiceRenderedUdfZip].ToString();
                            if (!string.IsNullOrEmpty(AvataxSettings.GoodsPlaceOrServiceRenderedUdfCountry)) gplsrAddress.country = line[AvataxSettings.GoodsPlaceOrServiceRenderedUdfCountry].ToString();
                            
                            // Avalara only excepts a GoodsPlaceOrServiceRenderedLine line with country provided
                            if (!string.IsNullOrEmpty(gplsrAddress.country)) reqLine.addresses.goodsPlaceOrServiceRendered = gplsrAddress;
                        }
                    }
                    #endregion VAT Europe Integration
                    // Item lines: build the full request line, resolve its ship-to by ship type,
                    // then queue its expenses as freight.
                    if (docJson["DocType"].ToString() == "dDocument_Items")
                    {
                        // Numbers lines by position in req.lines, so a document with two prior
                        // entries gives this line "3"; anything appended earlier, including by the
                        // freight helper, shifts the numbering.
                        reqLine.number = Convert.ToString(req.lines.Count() + 1);

                        // The item code sent to Avalara comes either from a configured line UDF or
                        // from the service layer for the line's ItemCode.
                        if (AvataxSettings.SendItemCodeFromDocLineUdf)
                        {
                            if (string.IsNullOrWhiteSpace(AvataxSettings.DocLineUdfForItemCode))
                            {
                                // The setting is on but names no field, so every item line would
                                // fail; the request stops here with a message pointing to the
                                // settings.
                                fr.SetFailed("Send item code from document line UDF is enabled, but no UDF field is configured. Check Avatax settings.");
                                return fr;
                            }

                            JToken docLineItemCodeUdfToken = line[AvataxSettings.DocLineUdfForItemCode];
                            if (docLineItemCodeUdfToken == null || string.IsNullOrWhiteSpace(docLineItemCodeUdfToken.ToString()))
                            {
                                // A missing or blank UDF value stops the whole request rather than
                                // sending that line without an item code.
                                fr.SetFailed($"Document line UDF [{AvataxSettings.DocLineUdfForItemCode}] is missing or empty for line {line["LineNum"]}. Enter a value or disable sending item code from document line UDF.");
                                return fr;
                            }

                            reqLine.itemCode = docLineItemCodeUdfToken.ToString().Trim();
                        }
                        else
                        {
                            // Without the UDF option, the service layer decides which code to send
                            // for the SAP item.
                            fr = await DataServiceLayer.ItemCodeToSendGet(line["ItemCode"].ToString());
                            if (!fr.succeed) return fr;
                            reqLine.itemCode = fr.returnObject.ToString();
                        }
                        reqLine.description = line["ItemDescription"].ToString();
                        // Quantity is taken as stored; its sign is adjusted later for negative
                        // documents.
                        reqLine.quantity = Convert.ToDecimal(line["Quantity"].ToString());

                        //Avalara relies on "RowTotalFC" when the tax engine for AR Documents is Global//
                        if (Convert.ToDecimal(line["RowTotalFC"]) != 0) reqLine.amount = Math.Abs(Convert.ToDecimal(line["RowTotalFC"].ToString()));
                        else reqLine.amount = Math.Abs(Convert.ToDecimal(line["LineTotal"].ToString()));
                        // When enabled, lines flagged "Y" in the configured UDF send GrossBuyPrice
                        // instead of the row total; the UDF must be configured and present on the
                        // line or the request fails.
                        if (AvataxSettings.SendGrossProfitBasePrice)
                        {
                            try
                            {
                                if (string.IsNullOrEmpty(AvataxSettings.SendGrossProfitBasePriceUDF))
                                {
                                    fr.SetFailed("Send Gross Profit Base Price is enabled, but no UDF is configured to flag the lines." +
                                                 " Check the Avatax setting on Calculation2 tab");
                                    return fr;
                                }

                                if (line[AvataxSettings.SendGrossProfitBasePriceUDF] == null)
                                {
                                    fr.SetFailed($"Field [{AvataxSettings.SendGrossProfitBasePriceUDF}] not found on marketing documents line level UDF to be used as flag" +
                                                 $" for sending Gross Profit Base Price. Check Avatax settings. Calculation2 tab");
                                    return fr;
                                }

                                // Any value other than Y, in any case, keeps the row total.
                                if (line[AvataxSettings.SendGrossProfitBasePriceUDF].ToString().ToUpper() == "Y")
                                    reqLine.amount = Convert.ToDecimal(line["GrossBuyPrice"]);
                            }
                            catch (Exception)
                            {
                                return fr;
                            }
                        }

                        // Marks every item line as subject to document-level discount.
                        reqLine.discounted = true;
                        // ref1 always carries the line's WarehouseCode, even when the origin came
                        // from a ship-from UDF.
                        reqLine.ref1 = line["WarehouseCode"].ToString();
                        // ref2 ties the request line back to its SAP line, e.g. LineNum 4 gives
                        // "body4".
                        reqLine.ref2 = "body" + line["LineNum"].ToString();
                        reqLine.entityUseCode = req.entityUseCode;

                        reqLine.taxIncluded = taxIncluded;

                        reqLine.customerUsageType = req.customerUsageType; //Default… transaction

                        if (line["U_VALRABEX_CUUT"] != null)
                            if (!string.IsNullOrEmpty(line["U_VALRABEX_CUUT"].ToString()))
                                reqLine.customerUsageType = line["U_VALRABEX_CUUT"].ToString().Trim(); //Default… line

                        // Negation happens before the reverse calculation below, which relies on
                        // the quantity sign.
                        if (isNegative) reqLine.quantity *= multiplier;

                        // Tax-inclusive reverse calculation replaces the amount with quantity
                        // times the per-unit value in U_VALRABEX_ATXUPWT; with quantity -3 and
                        // unit 10 the product is -30, and the flip makes it 30, so the amount
                        // stays positive.
                        if (docJson["U_VALRABEX_TAXINCL"].ToString().ToUpper().Trim() == "Y" && docJson["U_VALRABEX_REVCALC"].ToString().ToUpper().Trim() == "Y")
                        {
                            reqLine.amount = (Convert.ToDecimal(reqLine.quantity)) * Convert.ToDecimal(line["U_VALRABEX_ATXUPWT"].ToString());
                            if (reqLine.quantity < 0) reqLine.amount *= -1;//credit note
                        }

                        // The item's own tax code is used, falling back to its item group's code
                        // only when the item has none.
                        if (!AvataxSettings.DoNotSendItemTaxCodes)
                        {
                            fr = await DataServiceLayer.ItemGetTaxInfo(line["ItemCode"].ToString());
                            // A failed item lookup aborts the request.
                            if (!fr.succeed) return fr;
                            var item = fr.returnObject as ItemModel;
                            if (string.IsNullOrEmpty(item.TaxCode) && !string.IsNullOrEmpty(item.ItemGroupTaxCode))
                                reqLine.taxCode = item.ItemGroupTaxCode;
                            else
                                reqLine.taxCode = item.TaxCode;
                        }

                        // Line exemption defaults to the document's exemption number and is
                        // overridden below.
                        reqLine.exemptionCode = req.exemptionNo;

                        // The else belongs to the inner if: not-liable lines get "LineNotLiable",
                        // except on down payments, where it is only applied when ItemsLiableInARDP
                        // is off.
                        if (line["TaxLiable"].ToString() == "tNO")
                            if (docJson["DocObjectCode"].ToString() != "oDownPayments")
                                reqLine.exemptionCode = "LineNotLiable";
                            else
                                if (!AvataxSettings.ItemsLiableInARDP)
                                reqLine.exemptionCode = "LineNotLiable";

                        // A line carrying the configured exempt tax code is marked "Exempt
                        // TaxCode", overriding any earlier exemption code.
                        if (line[taxField].ToString().ToLower() == AvataxSettings.AvataxExemptTaxCode.ToLower()) reqLine.exemptionCode = "Exempt TaxCode";

                        // Reset per line so a markup applied to one line does not carry into the
                        // next line or its freight.
                        markupPercentage = 0;

                        // Ship-type routing runs only when ship-to does not come from drop-ship
                        // BP, AIS or UDF addresses.
                        if (!AvataxSettings.UseDropShipBPAddress && !AvataxSettings.UseAISadd && !AvataxSettings.UseAddressFromUdf)
                        {
                            // A missing ship-type token is written back into the line JSON as
                            // empty, which routes it to the document case.
                            if (line["U_VALRABEX_SHPTYPE"] == null) line["U_VALRABEX_SHPTYPE"] = "";

                            // Ship types are compared trimmed and uppercased; a value matching
                            // none of the cases leaves the document-level ship-to in place.
                            switch (line["U_VALRABEX_SHPTYPE"].ToString().Trim().ToUpper())
                            {
                                case "":
                                case "DOCUMENT":
                                    // Empty and DOCUMENT types use the document's ship-to object.
                                    reqLine.addresses.shipTo = req.addresses.shipTo;
                                    // Markup applies when the address extension or the document is
                                    // flagged as drop ship and the ship-to state matches the
                                    // configured state; e.g. amount 200 at 7.5% becomes 215.
                                    if (AvataxSettings.DropShipMarkupEnabled && docJson["AddressExtension"]["U_VALRABEX_DROPSHIPS"] != null)
                                    {
                                        if ((docJson["AddressExtension"]["U_VALRABEX_DROPSHIPS"] != null && docJson["AddressExtension"]["U_VALRABEX_DROPSHIPS"].ToString() == "Y"
                                                    || docJson["U_VALRABEX_DROPSHIP"].ToString() == "Y") && docJson["AddressExtension"]["ShipToState"].ToString() == AvataxSettings.DropShipMarkupState.Trim())
                                        {
                                            // The status bar is only touched when a UI application
                                            // is attached.
                                            if (Globals.SBOApplication != null)
                                                Globals.SBOApplication.StatusBar.SetText($"Avatax. Markup of {AvataxSettings.DropShipMarkupPercentage}% applied to line {line["LineNum"]} for state {docJson["AddressExtension"]["ShipToState"].ToString()}"
                                                    , BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Success);
                                            markupPercentage = AvataxSettings.DropShipMarkupPercentage;
                                            reqLine.amount = reqLine.amount + ((reqLine.amount * markupPercentage) / 100);
                                        }
                                    }
                                    // A tax-code override on the document's address extension
                                    // replaces the item tax code for these lines.
                                    if (!AvataxSettings.DoNotSendItemTaxCodes && docJson["AddressExtension"]["U_VALRABEX_CODOVERRIDES"] != null
                                        && !string.IsNullOrEmpty(docJson["AddressExtension"]["U_VALRABEX_CODOVERRIDES"].ToString()))
                                            reqLine.taxCode = docJson["AddressExtension"]["U_VALRABEX_CODOVERRIDES"].ToString();
                                    break;
                                case "ADDRESS":

                                    // ADDRESS lines with no ShipToCode keep the document ship-to.
                                    if (!string.IsNullOrEmpty(line["ShipToCode"].ToString()))
                                    {
                                        int baseEntry;

                                        // Lines copied from a base document take the ship-to from
                                        // that document's addresses; other lines use the business
                                        // partner's addresses.
                                        if (line["BaseEntry"] != null && int.TryParse(line["BaseEntry"].ToString(), out baseEntry))
                                        {
                                            // Handles base doc's that come back doesn't have the addresses.
                                            var findDocAddress = docAddresses.Where(x => x.DocEntry == baseEntry);
                                            // findDocAddress is a deferred query over
                                            // docAddresses, so after the Add below the
                                            // FirstOrDefault call re-runs it and sees the entry
                                            // just added.
                                            if (findDocAddress.Count() == 0)
                                            {
                                                // A base document's addresses are fetched once per
                                                // BaseEntry within this call and kept in
                                                // docAddresses.
                                                fr = await DataServiceLayer.ShipToFromBPBaseDocument(baseEntry, Convert.ToInt32(line["BaseType"].ToString()));
                                                if (!fr.succeed) return fr;
                                                docAddresses.Add(new DocumentSapAddressesModel()
                                                {
                                                    Addresses = fr.returnObject as List<SapAddress>,
                                                    DocEntry = baseEntry,
                                                    ObjType = Convert.ToInt32(line["BaseType"].ToString())
                                                });
                                            }

                                            // Picks the base document's ship-to address whose name
                                            // equals the line's ShipToCode.
                                            var sapAddress = findDocAddress.FirstOrDefault().Addresses.Where(x => x.AddressType == SapAddress.AddressTypeEnum.ShipTo && x.AddressName == (string)line["ShipToCode"]).FirstOrDefault();

                                            reqLine.addresses.shipTo = sapAddress.ToAddressLocation();
                                        }
                                        else
                                        {
                                            // Caches the first BP address matching both ShipToCode
                                            // and CardCode under ShipToCode alone; when no address
                                            // matches, nothing is cached and the indexer below
                                            // throws, which the outer catch turns into a failed
                                            // result.
                                            if (!Cache.cachedShipTos.ContainsKey(line["ShipToCode"].ToString()))
                                                if (bp.BPAddresses.Where(x => x.AddressName == ((String)line["ShipToCode"])
                                                    && x.CardCode == ((String)line["CardCode"])).Count() > 0)
                                                    Cache.cachedShipTos.Add(line["ShipToCode"].ToString(), bp.BPAddresses.Where(x => x.AddressName == ((String)line["ShipToCode"]) && x.CardCode == ((String)line["CardCode"])).FirstOrDefault());

                                            var sapAddress = Cache.cachedShipTos[line["ShipToCode"].ToString()];
                                            reqLine.addresses.shipTo = sapAddress.ToAddressLocation();

                                            // A tax-code override stored on the ship-to address
                                            // replaces the item tax code.
                                            if (!AvataxSettings.DoNotSendItemTaxCodes)
                                                if (!string.IsNullOrEmpty(sapAddress.ItemTaxCodeOverride)) reqLine.taxCode = sapAddress.ItemTaxCodeOverride;

                                            // Same markup rule as the document case, but driven by
                                            // the address's own drop-ship flag and state.
                                            if (AvataxSettings.DropShipMarkupEnabled)
                                                if ((sapAddress.IsDropShip || docJson["U_VALRABEX_DROPSHIP"].ToString() == "Y") && sapAddress.State.Trim() == AvataxSettings.DropShipMarkupState.Trim())
                                                {
                                                    if (Globals.SBOApplication != null)
                                                        Globals.SBOApplication.StatusBar.SetText($"Avatax. Markup of {AvataxSettings.DropShipMarkupPercentage}% applied to line {line["LineNum"]} for state {sapAddress.State.ToString()}"
                                                    , BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Success);
                                                    markupPercentage = AvataxSettings.DropShipMarkupPercentage;
                                                    reqLine.amount = reqLine.amount + ((reqLine.amount * AvataxSettings.DropShipMarkupPercentage) / 100);
                                                }
                                        }
                                    }
                                    break;
                                case "BRANCH":
                                    // BRANCH lines use the address of the branch assigned to the
                                    // document; without that field the document ship-to stays.
                                    if (docJson.ContainsKey("BPL_IDAssignedToInvoice"))
                                    {
                                        fr = await DataServiceLayer.BranchAddressGetById(Convert.ToInt32(docJson["BPL_IDAssignedToInvoice"].ToString()));
                                        if (!fr.succeed) return fr;
                                        reqLine.addresses.shipTo = fr.returnObject as AddressLocationInfo;
                                    }
                                    break;
                                case "WAREHOUSE":
                                    // WAREHOUSE lines ship to the line's WarehouseCode address,
                                    // sharing the same cache as the ship-from lookup.
                                    if (!Cache.cachedWarehouses.ContainsKey(line["WarehouseCode"].ToString()))
                                    {
                                        fr = await DataServiceLayer.WhseAddressLocationGet(line["WarehouseCode"].ToString());
                                        if (!fr.succeed) return fr;
                                        Cache.cachedWarehouses.Add(line["WarehouseCode"].ToString(), fr.returnObject as AddressLocationInfo);
                                    }
                                    reqLine.addresses.shipTo = Cache.cachedWarehouses[line["WarehouseCode"].ToString()];
                                    break;
                            }
                        }

                        // Item Tax Code Override
                        if (!AvataxSettings.DoNotSendItemTaxCodes)
                            if (line["U_VALRABEX_TAXCODOVER"].ToString().Trim() != "") reqLine.taxCode = line["U_VALRABEX_TAXCODOVER"].ToString().Trim();

                        // From Document Level
                        if (docJson["U_VALRABEX_STLOCATION"] != null && !string.IsNullOrEmpty(docJson["U_VALRABEX_STLOCATION"].ToString()))
                        {
                            // A document ship-to location code is set even when no ship-to address
                            // exists, by creating an empty one.
                            if (reqLine.addresses.shipTo == null) reqLine.addresses.shipTo = new AddressLocationInfo();
                            reqLine.addresses.shipTo.locationCode = docJson["U_VALRABEX_STLOCATION"].ToString();
                        }

                        // From Line Leve
                        if (line["U_VALRABEX_STLOCATION"] != null && !string.IsNullOrEmpty(line["U_VALRABEX_STLOCATION"].ToString()))
                        {
                            // The line-level location code is written onto a copy, or a new
                            // address when none exists, and replaces the document-level code.
                            reqLine.addresses.shipTo = TaxBiz.AddressLocationCopy(reqLine.addresses.shipTo) ?? new AddressLocationInfo();
                            reqLine.addresses.shipTo.locationCode = line["U_VALRABEX_STLOCATION"].ToString();
                        }

                        // Line-level UDF addresses replace the ship-to entirely, dropping any
                        // location code set just above.
                        if (AvataxSettings.UseAddressFromUdf && AvataxSettings.UseAddressFromUdfLineLevel)
                        {
                            // check Usage indicator first
                            if (!string.IsNullOrEmpty(AvataxSettings.UseAddressFromUdfUdfFlag))
                            {
                                // NOT found
                                if (docJson[AvataxSettings.UseAddressFromUdfUdfFlag] == null)
                                {
                                    // The configured usage flag must exist on the document;
                                    // otherwise the request fails.
                                    fr.SetFailed($"ShipTo from UDF. UDF '{AvataxSettings.UseAddressFromUdfUdfFlag}' not found at document level");
                                    return fr;
                                }
                            }

                            // With no flag configured the UDF address is always used; with a flag,
                            // only when the document's flag value is non-empty.
                            if (string.IsNullOrEmpty(AvataxSettings.UseAddressFromUdfUdfFlag) ||
                                !string.IsNullOrEmpty(docJson[AvataxSettings.UseAddressFromUdfUdfFlag].ToString().Trim()))
                            {
                                // Every one of the five configured line UDFs must be present,
                                // checked in order, and the first missing one fails the request.
                                reqLine.addresses.shipTo = new AddressLocationInfo();

                                if (line[AvataxSettings.AddressUdfLine] == null)
                                {
                                    fr.SetFailed($"UDF not found at line level for address line: {AvataxSettings.AddressUdfLine}");
                                    return fr;
                                }

                                if (line[AvataxSettings.AddressUdfCity] == null)
                                {
                                    fr.SetFailed($"UDF not found at line level for address city: {AvataxSettings.AddressUdfCity}");
                                    return fr;
                                }

                                if (line[AvataxSettings.AddressUdfZip] == null)
                                {
                                    fr.SetFailed($"UDF not found at line level for address zip: {AvataxSettings.AddressUdfZip}");
                                    return fr;
                                }

                                if (line[AvataxSettings.AddressUdfState] == null)
                                {
                                    fr.SetFailed($"UDF not found at line level for address state: {AvataxSettings.AddressUdfState}");
                                    return fr;
                                }

                                if (line[AvataxSettings.AddressUdfCountry] == null)
                                {
                                    fr.SetFailed($"UDF not found at line level for address country: {AvataxSettings.AddressUdfCountry}");
                                    return fr;
                                }

                                reqLine.addresses.shipTo.line1 = line[AvataxSettings.AddressUdfLine].ToString();
                                reqLine.addresses.shipTo.city = line[AvataxSettings.AddressUdfCity].ToString();
                                reqLine.addresses.shipTo.postalCode = line[AvataxSettings.AddressUdfZip].ToString();
                                reqLine.addresses.shipTo.region = line[AvataxSettings.AddressUdfState].ToString();
                                reqLine.addresses.shipTo.country = line[AvataxSettings.AddressUdfCountry].ToString();
                            }
                        }

                        // If Location code was found AND 'DoNotSendShipToIfLocationProvided' is set, don't send the AdressLocationInfo with address
                        if (AvataxSettings.DoNotSendShipToIfLocationProvided &&
                            reqLine.addresses.shipTo != null && !string.IsNullOrEmpty(reqLine.addresses.shipTo.locationCode))
                        {
                            // Keeps only the location code: the address is copied and its street,
                            // city, region, postal code, country and coordinates are blanked so
                            // Avalara resolves the location by code.
                            reqLine.addresses.shipTo = TaxBiz.AddressLocationCopy(reqLine.addresses.shipTo);
                            reqLine.addresses.shipTo.city = "";
                            reqLine.addresses.shipTo.country = "";
                            reqLine.addresses.shipTo.postalCode = "";
                            reqLine.addresses.shipTo.region = "";
                            reqLine.addresses.shipTo.line1 = "";
                            reqLine.addresses.shipTo.line2 = "";
                            reqLine.addresses.shipTo.line3 = "";
                            reqLine.addresses.shipTo.latitude = 0m;
                            reqLine.addresses.shipTo.longitude = 0m;
                        }

                        // The tax-only item sends a fixed tax amount from U_VALRABEX_TAXTAXT
                        // instead of letting Avalara calculate it.
                        if (reqLine.itemCode == AvataxSettings.TaxOnlyItemCode)
                        {
                            reqLine.taxOverride = new TaxOverrideModel();
                            reqLine.taxOverride.reason = "Tax only item";
                            reqLine.taxOverride.type = TaxOverrideType.TaxAmount;
                            // This value is overwritten by the sign-aware assignment that follows.
                            reqLine.taxOverride.taxAmount = Convert.ToDecimal(line["U_VALRABEX_TAXTAXT"].ToString());
                            // On negative documents the amount is forced negative whatever its
                            // stored sign, so 5 and -5 both become -5.
                            if (isNegative) reqLine.taxOverride.taxAmount = Convert.ToDecimal((Math.Abs(Convert.ToDecimal(line["U_VALRABEX_TAXTAXT"].ToString())) * -1));
                            else reqLine.taxOverride.taxAmount = Convert.ToDecimal(line["U_VALRABEX_TAXTAXT"].ToString());
                        }

                        // Add local request lines to master
                        req.lines.Add(reqLine);

                        // Freight is sent per line for every document type except down payments.
                        if (AvataxSettings.SendFreight
                            && docJson["DocObjectCode"].ToString() != "oDownPayments"
                            )
                        {
                            // Each line-level additional expense becomes its own request line
                            // through the freight helper.
                            JArray lineExpenses = (JArray)line["DocumentLineAdditionalExpenses"];
                            foreach (var lineExpense in lineExpenses)
                            {
                                decimal expenseAmount;
                                // A positive document-currency total is preferred, otherwise
                                // LineTotal is used.
                                if (lineExpense["LineTotalFC"] != null && Convert.ToDecimal(lineExpense["LineTotalFC"].ToString()) > 0)
                                    expenseAmount = Convert.ToDecimal(lineExpense["LineTotalFC"].ToString()); //Document Currency
                                else
                                    expenseAmount = Convert.ToDecimal(lineExpense["LineTotal"].ToString()); //System Currency
                                // Freight inherits this line's ship-from, final ship-to, markup
                                // and tax-included flag; a failure here aborts the request.
                                fr = TaxRequestLoadBodyLinesFreight(ref req, Convert.ToInt32(line["LineNum"]), Convert.ToInt32(lineExpense["LineNumber"]),
                                    lineExpense["ExpenseCode"].ToString(), expenseAmount, lineExpense[taxField].ToString(),
                                    avalaraTaxCode, isNegative, reqLine.addresses.shipFrom, reqLine.addresses.shipTo,
                                    markupPercentage, taxIncluded);
                                if (!fr.succeed) return fr;
                            }
                        }
                    }

                    // Service lines: fixed quantity, item code from UDF or description, default
                    // service tax code, and the document ship-to.
                    if (docJson["DocType"].ToString() == "dDocument_Service")
                    {
                        reqLine.number = Convert.ToString(req.lines.Count() + 1);
                        // Service lines always start at quantity 1.
                        reqLine.quantity = qMultiplier;

                        // Unlike item lines, a missing RowTotalFC token is tolerated and falls
                        // back to LineTotal.
                        if (line["RowTotalFC"] != null && Convert.ToDecimal(line["RowTotalFC"]) != 0) reqLine.amount = Math.Abs(Convert.ToDecimal(line["RowTotalFC"].ToString()));
                        else reqLine.amount = Math.Abs(Convert.ToDecimal(line["LineTotal"].ToString())); //System Currency

                        // When sending doc line UDF to be used as item code to be used as item code
                        if (AvataxSettings.SendItemCodeFromDocLineUdf)
                        {
                            // The same UDF checks as item lines apply, with service-line wording
                            // in the error.
                            if (string.IsNullOrWhiteSpace(AvataxSettings.DocLineUdfForItemCode))
                            {
                                fr.SetFailed("Send item code from document line UDF is enabled, but no UDF field is configured. Check Avatax settings.");
                                return fr;
                            }

                            JToken docLineItemCodeUdfToken = line[AvataxSettings.DocLineUdfForItemCode];
                            if (docLineItemCodeUdfToken == null || string.IsNullOrWhiteSpace(docLineItemCodeUdfToken.ToString()))
                            {
                                fr.SetFailed($"Document line UDF [{AvataxSettings.DocLineUdfForItemCode}] is missing or empty for service line {line["LineNum"]}. Enter a value or disable sending item code from document line UDF.");
                                return fr;
                            }

                            reqLine.itemCode = docLineItemCodeUdfToken.ToString().Trim();
                        }
                        else reqLine.itemCode = line["ItemDescription"].ToString();

                        //Truncate line if its length is greater than 50
                        if (reqLine.itemCode.Trim().Length > 50)
                        {
                            // The length test uses the trimmed code but the cut keeps the first 50
                            // characters of the untrimmed code.
                            reqLine.itemCode = reqLine.itemCode.Substring(0, 50);
                        }

                        // An empty description is replaced with a fixed placeholder so the line is
                        // never sent without an item code.
                        if (string.IsNullOrEmpty(reqLine.itemCode))
                            reqLine.itemCode = "Service line item";

                        reqLine.description = line["ItemDescription"].ToString();
                        reqLine.discounted = true;
                        reqLine.ref1 = line["WarehouseCode"].ToString();
                        reqLine.ref2 = "body" + line["LineNum"].ToString();
                        reqLine.entityUseCode = req.entityUseCode;
                        reqLine.exemptionCode = req.exemptionNo;

                        // Every service line gets the configured default service code unless a
                        // line override replaces it below.
                        if (!AvataxSettings.DoNotSendItemTaxCodes) reqLine.taxCode = AvataxSettings.DefaultServiceCode;

                        reqLine.taxIncluded = taxIncluded;
                        reqLine.customerUsageType = req.customerUsageType; //Default… transaction

                        if (!string.IsNullOrEmpty(line["U_VALRABEX_CUUT"].ToString()))
                            reqLine.customerUsageType = line["U_VALRABEX_CUUT"].ToString().Trim();//Default… line

                        // With the fixed quantity this gives -1 on negative documents.
                        if (isNegative) reqLine.quantity *= multiplier;

                        // Service lines take the per-unit value itself as the amount, since
                        // quantity is 1, and make it positive on negative documents.
                        if (docJson["U_VALRABEX_TAXINCL"].ToString().ToUpper().Trim() == "Y" && docJson["U_VALRABEX_REVCALC"].ToString().ToUpper().Trim() == "Y")
                        {
                            reqLine.amount = Convert.ToDecimal(line["U_VALRABEX_ATXUPWT"].ToString());
                            if (reqLine.quantity < 0) reqLine.amount = Math.Abs(reqLine.amount);//credit note
                        }

                        if (reqLine.addresses.shipFrom == null) reqLine.addresses.shipFrom = new AddressLocationInfo();

                        if (docJson["U_VALRABEX_SFLOCATION"] != null && !string.IsNullOrEmpty(docJson["U_VALRABEX_SFLOCATION"].ToString()))
                            reqLine.addresses.shipFrom.locationCode = docJson["U_VALRABEX_SFLOCATION"].ToString();
                        if (line["U_VALRABEX_SFLOCATION"] != null && !string.IsNullOrEmpty(line["U_VALRABEX_SFLOCATION"].ToString()))
                            reqLine.addresses.shipFrom.locationCode = line["U_VALRABEX_SFLOCATION"].ToString();


                        // From Document Level
                        if (docJson["U_VALRABEX_STLOCATION"] != null && !string.IsNullOrEmpty(docJson["U_VALRABEX_STLOCATION"].ToString()))
                        {
                            if (reqLine.addresses.shipTo == null) reqLine.addresses.shipTo = new AddressLocationInfo();
                            reqLine.addresses.shipTo.locationCode = docJson["U_VALRABEX_STLOCATION"].ToString();
                        }

                        // From Line Leve
                        if (line["U_VALRABEX_STLOCATION"] != null && !string.IsNullOrEmpty(line["U_VALRABEX_STLOCATION"].ToString()))
                        {
                            reqLine.addresses.shipTo = TaxBiz.AddressLocationCopy(reqLine.addresses.shipTo) ?? new AddressLocationInfo();
                            reqLine.addresses.shipTo.locationCode = line["U_VALRABEX_STLOCATION"].ToString();
                        }

                        // Item Tax Code Override
                        if (!AvataxSettings.DoNotSendItemTaxCodes)
                            if (line["U_VALRABEX_TAXCODOVER"].ToString().Trim() != "") reqLine.taxCode = line["U_VALRABEX_TAXCODOVER"].ToString().Trim();

                        // Service lines only treat not-liable as exempt when exemption mode is
                        // Sap, and use "DocLineExempt" rather than the item-line code.
                        if (AvataxSettings.ExemptionMode == AvataxSettings.ExemptionModeType.Sap && line["TaxLiable"].ToString() == "tNO") reqLine.exemptionCode = "DocLineExempt";

                        // Unlike item lines, the line's tax field is trimmed before comparing with
                        // the exempt code.
                        if (line[taxField].ToString().Trim().ToLower() == AvataxSettings.AvataxExemptTaxCode.ToLower()) reqLine.exemptionCode = "Exempt TaxCode";

                        markupPercentage = 0;

                        // Service lines only have the document-level drop-ship markup, based on
                        // the address extension's ship-to state.
                        if (AvataxSettings.DropShipMarkupEnabled && docJson["AddressExtension"]["U_VALRABEX_DROPSHIPS"] != null)
                        {
                            if ((docJson["AddressExtension"]["U_VALRABEX_DROPSHIPS"] != null && docJson["AddressExtension"]["U_VALRABEX_DROPSHIPS"].ToString() == "Y"
                                    || docJson["U_VALRABEX_DROPSHIP"].ToString() == "Y") && docJson["AddressExtension"]["ShipToState"].ToString() == AvataxSettings.DropShipMarkupState.Trim())
                            {
                                if (Globals.SBOApplication != null)
                                    Globals.SBOApplication.StatusBar.SetText($"Avatax. Markup of {AvataxSettings.DropShipMarkupPercentage}% applied to line {line["LineNum"]} for state {docJson["AddressExtension"]["ShipToState"].ToString()}"
                                        , BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Success);
                                markupPercentage = AvataxSettings.DropShipMarkupPercentage;
                                reqLine.amount = reqLine.amount + ((reqLine.amount * markupPercentage) / 100);
                            }
                        }

                        if (isNegative) reqLine.quantity = multiplier;

                        // Add local request lines to master
                        req.lines.Add(reqLine);

                        // Same freight handling as item lines: one helper call per additional
                        // expense, skipped for down payments.
                        if (AvataxSettings.SendFreight
                            && docJson["DocObjectCode"].ToString() != "oDownPayments")
                        {
                            JArray lineExpenses = (JArray)line["DocumentLineAdditionalExpenses"];
                            foreach (var lineExpense in lineExpenses)
                            {
                                decimal expenseAmount;
                                if (lineExpense["LineTotalFC"] != null && Convert.ToDecimal(lineExpense["LineTotalFC"].ToString()) > 0)
                                    expenseAmount = Convert.ToDecimal(lineExpense["LineTotalFC"].ToString()); //Document Currency
                                else
                                    expenseAmount = Convert.ToDecimal(lineExpense["LineTotal"].ToString()); //System Currency

                                // Uses the service line's addresses and markup, so freight follows
                                // the same ship-to and percentage as its line.
                                fr = TaxRequestLoadBodyLinesFreight(ref req, Convert.ToInt32(line["LineNum"]), Convert.ToInt32(lineExpense["LineNumber"]),
                                    lineExpense["ExpenseCode"].ToString(), expenseAmount, lineExpense[taxField].ToString(), avalaraTaxCode, isNegative,
                                    reqLine.addresses.shipFrom, reqLine.addresses.shipTo, markupPercentage, taxIncluded);
                                if (!fr.succeed) return fr;
                            }
                        }
                    }
                }

                // Success is only set after every line and its freight have been added; an early
                // return leaves req.lines partly filled.
                fr.SetSucceed();
            }
            catch (Exception ex)
            {
                // Any exception from the loop, such as a missing JSON field or a failed
                // conversion, is logged and returned as a failed result rather than thrown.
                Globals.LogError(ex, true);
                fr.SetFailed(ex);
            }
            return fr;
        }

    }
}
