/*
 * Builds an AvaTax CreateTransaction request from an SAP Business One marketing document, held as
 * Service Layer JSON, and sends it. TaxCalculate gets a client if none is passed and asks
 * GetCreateTransactionModel to map the document. It then checks the ship-to addresses, calls
 * AvaTax, logs the request and response, and returns both inside a TaxCalculationModel wrapped in
 * a FunctionResult. GetCreateTransactionModel reads header fields, business partner addresses and
 * AvataxSettings. It hands address, body-line and freight loading to other methods of this partial
 * class, then applies exemption, discount, override, delivery-fee and VAT Europe rules to the
 * shared request object. BillToGetFromDoc supplies a fallback bill-to address, and
 * TryGetDocumentHeaderUdfString reads one header UDF with a descriptive error. Exceptions caught
 * in these methods become failed FunctionResults.
 */
using Valrabex.AvataxLogic.Models;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using Valrabex.Common;
using SAPbobsCOM;
using Avalara.AvaTax.RestClient;
using System.Threading.Tasks;
using Newtonsoft.Json;
using SAPbouiCOM;

namespace Valrabex.AvataxLogic
{
    public static partial class TaxBizServiceLayer
    {
        /// <summary>
        /// Maps the document, sends it to AvaTax and returns a FunctionResult holding a
        /// TaxCalculationModel on success. The commit flag only chooses the AvaTax document type
        /// inside GetCreateTransactionModel. cancelInvoice prefixes the code with "C", and
        /// isReconcile only changes the description. A failure at any step returns at once with the
        /// error text in the result.
        /// </summary>
        static async Task<FunctionResult> TaxCalculate(JObject docJson, BusinessPartnerModel businessPartner, bool commit, bool cancelInvoice, bool isReconcile, string documentCode, bool validateHasAvatax, AvaTaxClient client = null)
        {
            var fr = new FunctionResult();
            var taxCalculationResult = new TaxCalculationModel();
            TransactionModel avataxResponse;

            try
            {
                // Callers can pass an existing client to reuse it; otherwise one is created here,
                // and a failure to create it is returned unchanged.
                if (client == null)
                {
                    fr = AvataxCommon.AvataxClientGet();
                    if (!fr.succeed) return fr;
                    client = fr.returnObject as AvaTaxClient;
                }

                fr = await GetCreateTransactionModel(docJson, businessPartner, commit, cancelInvoice, documentCode, validateHasAvatax);
                if (!fr.succeed) return fr;
                var req = fr.returnObject as CreateTransactionModel;
                // This overwrites any description set during mapping, so reconcile runs are
                // recognisable in the AvaTax transaction list.
                if (isReconcile) req.description = "Reconcile document";

                // Both checks run on the finished request before the service call, so a rejected
                // ship-to address stops the calculation without contacting AvaTax.
                TaxBiz.AvataxTransactionCheckForMixedSigns(req);
                fr = CommonBiz.ValidateShipToAddresses(req);
                if (!fr.succeed) return fr;

                taxCalculationResult.Request = req;


                Error.DebugLog("Tax request");
                Error.DebugLog(req.ToString());
                try
                {
                    // Only AvaTaxError is handled here; any other exception from the call falls
                    // through to the outer catch and is logged there.
                    avataxResponse = client.CreateTransaction("", req);
                }
                catch (AvaTaxError avataxError)
                {
                    // The DocNum, when present, is put in front of the service message so the user
                    // can tell which document failed during batch runs.
                    if (docJson["DocNum"] != null) fr.SetFailed($"Doc Number {docJson["DocNum"].ToString()}. Avatax error {avataxError.error.error.message}");
                    else fr.SetFailed($"Avatax error {avataxError.error.error.message}");
                    // Status bar output only happens when a UI application is attached; without
                    // one the error is only logged.
                    if (Globals.SBOApplication != null) Globals.SBOApplication.StatusBar.SetText("Avatax service error: " + avataxError.error.error.message, SAPbouiCOM.BoMessageTime.bmt_Short, SAPbouiCOM.BoStatusBarMessageType.smt_Error);

                    Globals.LogError("Avatax error", avataxError, false);
                    Error.Logger.Warn($"ErrorCode: " + avataxError.error.error.code.ToString());
                    Error.Logger.Warn("ErrorMsg :" + avataxError.error.error.message);
                    Error.Logger.Warn(req.ToString());
                    return fr;
                }

                Error.DebugLog("Tax response");
                Error.DebugLog(avataxResponse.ToString());

                // The transaction is logged with the "Manual" label. A logging failure only raises
                // a warning, and the calculation is still reported as succeeded.
                fr = await LogAvaTaxTransaction(docJson, "Manual", req, avataxResponse);
                if (!fr.succeed)
                {
                    var msg = "Error saving tax request and response log. " + Valrabex.Common.Log.SanitizeForLog(fr.error);
                    Globals.LogWarning(msg, true);
                    if (Globals.SBOApplication != null) Globals.SBOApplication.StatusBar.SetText("Error saving tax request and response log. " + fr.error, SAPbouiCOM.BoMessageTime.bmt_Short, SAPbouiCOM.BoStatusBarMessageType.smt_Error);
                }

                taxCalculationResult.Response = avataxResponse;
                taxCalculationResult.Succeed = true;
                // For example, a response with totalTax 12.50 gives the text "Succeed: Tax total
                // is 12.50".
                taxCalculationResult.Result = $"Succeed: Tax total is {avataxResponse.totalTax}";
                fr.SetSucceed(taxCalculationResult);
                return fr;
            }
            catch (Exception ex)

            {
                Globals.LogError(ex, true);
                fr.SetFailed(ex);
                return fr;

            }

        }

        /// <summary>
        /// Produces a CreateTransactionModel from the document JSON. Steps run in a fixed order
        /// because later ones read what earlier ones set. The header ship-to must exist before the
        /// location-only rule, and exemption numbers are overwritten in order of priority. Lines
        /// must be loaded before the header ship-from, the delivery-fee fix-up and the empty-lines
        /// check.
        /// </summary>
        static async Task<FunctionResult> GetCreateTransactionModel(JObject docJson, BusinessPartnerModel businessPartner, bool commit, bool cancelInvoice, string documentCode, bool validateHasAvatax)
        {
            // Multiplier used to negate the header discount for return and cancel cases.
            int sgn = -1;
            var fr = new FunctionResult();
            var req = new CreateTransactionModel();
            var taxCalculationResult = new TaxCalculationModel();
            SapAddress shipToAddress = null;
            SapAddress billToAddress = null;


            try
            {

                // The collections start empty so the loaders further down can add to them
                // directly.
                req.addresses = new AddressesModel();
                req.lines = new List<LineItemModel>();
                req.taxOverride = new TaxOverrideModel();

                // Marketing object codes map to AvaTax document types. Invoices, down payments and
                // credit notes become invoice-type documents only when commit is set, and
                // order-type documents otherwise. Codes not listed here leave req.type unchanged.
                switch (docJson["DocObjectCode"].ToString())
                {
                    case "oInvoices":
                        if (!commit) req.type = DocumentType.SalesOrder;
                        else req.type = DocumentType.SalesInvoice;
                        break;
                    case "oDownPayments":
                        if (commit) req.type = DocumentType.SalesInvoice;
                        else req.type = DocumentType.SalesOrder;
                        break;
                    case "oOrders":
                    case "oQuotations":
                    case "oDeliveryNotes":
                        req.type = DocumentType.SalesOrder;
                        break;
                    case "oCreditNotes":
                        if (commit) req.type = DocumentType.ReturnInvoice;
                        else req.type = DocumentType.ReturnOrder;
                        break;
                    case "oReturns":
                    case "oReturnRequest":
                        req.type = DocumentType.ReturnOrder;
                        break;
                }

                // Only warns the user about tax-included or reverse calculation. The else belongs
                // to the REVCALC check, so a UI must be attached and TAXINCL must be "Y" before
                // either message shows.
                if (docJson["U_VALRABEX_TAXINCL"] != null && docJson["U_VALRABEX_TAXINCL"].ToString().ToUpper().Trim() == "Y")
                    if (Globals.SBOApplication != null) if (docJson["U_VALRABEX_REVCALC"].ToString().ToUpper().Trim() == "Y") Globals.SBOApplication.StatusBar.SetText("Avatax. Calculating with tax included in the document and reverse calculation", SAPbouiCOM.BoMessageTime.bmt_Short, SAPbouiCOM.BoStatusBarMessageType.smt_Warning);
                        else Globals.SBOApplication.StatusBar.SetText("Avatax. Calculating with tax included in the document", SAPbouiCOM.BoMessageTime.bmt_Short, SAPbouiCOM.BoStatusBarMessageType.smt_Warning);


                // An explicit documentCode takes priority over DocNum. Prefixes are then added in
                // order, so DocNum 123 on a cancelled down payment becomes "CDP123".
                if (string.IsNullOrEmpty(documentCode)) req.code = docJson["DocNum"].ToString();
                else req.code = documentCode;


                if (docJson["DocObjectCode"].ToString() == "oDownPayments") req.code = "DP" + req.code;

                if (cancelInvoice)
                    req.code = "C" + req.code;

                req.date = Convert.ToDateTime(docJson["DocDate"].ToString());
                req.customerUsageType = docJson["U_VALRABEX_CUUT"].ToString().Trim();

                // Get BP Bill To and Ship To Addresses
                var shipToAddressFind = businessPartner.BPAddresses.Where(x => x.AddressName == docJson["ShipToCode"].ToString());
                // The first BP address whose name matches ShipToCode is used, and its entity-use
                // code is sent only when it is not empty.
                if (shipToAddressFind.Count() > 0) shipToAddress = shipToAddressFind.FirstOrDefault();
                if (shipToAddress != null && shipToAddress.EntityUse != "") req.entityUseCode = shipToAddress.EntityUse;

                var billToAddressFind = businessPartner.BPAddresses.Where(x => x.AddressName == docJson["PayToCode"].ToString());
                // When no BP address matches PayToCode, the bill-to is built from the document's
                // own address fields. If that also fails, billToAddress stays null and the bill-to
                // exemption check is skipped.
                if (billToAddressFind.Count() > 0) billToAddress = billToAddressFind.FirstOrDefault();
                else
                {
                    fr = BillToGetFromDoc(docJson);
                    if (fr.succeed) billToAddress = fr.returnObject as SapAddress;
                }

                fr = await TaxRequestGetDestinationAddress(req, shipToAddress, docJson);
                if (!fr.succeed) return fr;

                var docShipTo = fr.returnObject as AddressLocationInfo;
                // && binds before ||, so the ship-to is used when it has both country and city, or
                // when it has non-zero latitude and longitude. Otherwise the header shipTo stays
                // unset here.
                if (!string.IsNullOrEmpty(docShipTo.country) && !string.IsNullOrEmpty(docShipTo.city) || (docShipTo.latitude != null && docShipTo.latitude != 0 && docShipTo.longitude != null && docShipTo.longitude != 0)) req.addresses.shipTo = docShipTo;

                if (AvataxSettings.VATEuropeEnabled)
                {
                    fr = TaxRequestSetAdditionalAddresses(ref req, shipToAddress, docJson);
                    if (!fr.succeed) return fr;
                }
                if (billToAddress != null)
                {
                    // In SAP exemption mode, an exempt bill-to supplies the exemption number, or
                    // the placeholder "BillTo Exempt" when its number is blank. The BP and
                    // document UDF checks further down can overwrite it.
                    if (AvataxSettings.ExemptionMode == AvataxSettings.ExemptionModeType.Sap)
                    {
                        if (billToAddress.Exempt)
                            if (billToAddress.ExemptionNo != "") req.exemptionNo = billToAddress.ExemptionNo; else req.exemptionNo = "BillTo Exempt";
                    }
                }



                // The customer code comes from CardCode, from CardName, or from any other
                // configured BP field looked up through the Service Layer. A failed lookup ends
                // the mapping.
                switch (AvataxSettings.CustomerCodeField.ToUpper())
                {
                    case "CARDCODE":
                        req.customerCode = docJson["CardCode"].ToString();
                        break;
                    case "CARDNAME":
                        req.customerCode = docJson["CardName"].ToString();
                        break;
                    default:
                        fr = await DataServiceLayer.BpGetField(AvataxSettings.CustomerCodeField, docJson["CardCode"].ToString());
                        if (!fr.succeed) return fr;
                        req.customerCode = fr.returnObject.ToString();
                        break;
                }

                try
                {
                    // A non-empty value in the configured document field replaces the customer
                    // code chosen above. A missing field makes the indexer return null, and the
                    // resulting exception is reported as field not found.
                    if (AvataxSettings.SendCustomerCodeField && !string.IsNullOrEmpty(AvataxSettings.SendCustomerCodeFieldName))
                    {
                        string alternativeCustomerCode = docJson[AvataxSettings.SendCustomerCodeFieldName].ToString();
                        if (!string.IsNullOrEmpty(alternativeCustomerCode)) req.customerCode = alternativeCustomerCode;
                    }
                }
                catch (Exception)
                {
                    fr.SetFailed($"Field [{AvataxSettings.SendCustomerCodeFieldName}] not found on marketing documents to be used as customer code");
                    return fr;
                }




                req.purchaseOrderNo = docJson["NumAtCard"].ToString();
                // The customer reference is cut to its first 50 characters.
                if (req.purchaseOrderNo.Length > 50) req.purchaseOrderNo = req.purchaseOrderNo.Substring(0, 50);


                try
                {
                    // A missing reference field is handled the same way as the customer code
                    // field: the lookup throws and the error names the field.
                    if (AvataxSettings.SendDocReference && !string.IsNullOrEmpty(AvataxSettings.SendDocReferenceField)) req.referenceCode = docJson[AvataxSettings.SendDocReferenceField].ToString();
                }
                catch (Exception)
                {
                    fr.SetFailed($"Field [{AvataxSettings.SendDocReferenceField}] not found on marketing documents to be used as reference field");
                    return fr;
                }




                if (!string.IsNullOrEmpty(docJson["U_VALRABEX_LOCATION"].ToString())) req.reportingLocationCode = docJson["U_VALRABEX_LOCATION"].ToString().Trim();


                // When a ship-to location code is given and the setting is on, every address field
                // is blanked and the coordinates are zeroed. The ship-to is then identified only
                // by the location code.
                if (AvataxSettings.DoNotSendShipToIfLocationProvided && docJson["U_VALRABEX_STLOCATION"] != null && !string.IsNullOrEmpty(docJson["U_VALRABEX_STLOCATION"].ToString()))
                {
                    if (req.addresses.shipTo == null) req.addresses.shipTo = new AddressLocationInfo();
                    if (docJson["U_VALRABEX_STLOCATION"] != null && !string.IsNullOrEmpty(docJson["U_VALRABEX_STLOCATION"].ToString())) req.addresses.shipTo.locationCode = docJson["U_VALRABEX_STLOCATION"].ToString().Trim();
                    req.addresses.shipTo.city = "";
                    req.addresses.shipTo.country = "";
                    req.addresses.shipTo.postalCode = "";
                    req.addresses.shipTo.region = "";
                    req.addresses.shipTo.line1 = "";
                    req.addresses.shipTo.line2 = "";
                    req.addresses.shipTo.line3 = "";
                    req.addresses.shipTo.latitude = 0;
                    req.addresses.shipTo.longitude = 0;
                }

                // The SAP currency code is translated into its ISO code through the cached
                // currency table.
                var currencies = await CacheServiceLayer.SapCurrenciesAsync();
                if (currencies.ContainsKey(docJson["DocCurrency"].ToString())) req.currencyCode = currencies[docJson["DocCurrency"].ToString()].ISOCurrCod;
                else req.currencyCode = fr.returnObject.ToString().Trim();

                req.exchangeRate = Convert.ToDecimal(docJson["DocRate"].ToString());

                req.businessIdentificationNo = businessPartner.VATId;

                decimal docTotalDiscount = Convert.ToDecimal(docJson["TotalDiscount"].ToString());
                decimal docDiscountPercent = Convert.ToDecimal(docJson["DiscountPercent"].ToString());

                // Down payments never get the header TotalDiscount. The percent-based rule below
                // can still set a discount for them.
                switch (docJson["DocObjectCode"].ToString())
                {
                    case "oDownPayments": break;
                    default: req.discount = docTotalDiscount; break;
                }

                // Applies only when no discount amount is present but a percent is. For example, a
                // total before discount of 200 at 5 percent gives a discount of 10.
                if (docTotalDiscount == 0 && docDiscountPercent > 0)
                {
                    decimal totBefDisc = DocumentTotalBeforeDiscountGet(docJson);
                    req.discount = Convert.ToDecimal((totBefDisc * docDiscountPercent) / 100);
                }


                // The discount is negated for uncancelled return invoices and return orders, and
                // for cancelled sales invoices. A 10 discount on a committed credit note is
                // therefore sent as -10.
                if ((req.type == DocumentType.ReturnInvoice && !cancelInvoice) || (req.type == DocumentType.SalesInvoice && cancelInvoice) || (req.type == DocumentType.ReturnOrder && !cancelInvoice)) req.discount *= sgn;

                // A BP that is not VAT liable overrides any bill-to exemption, using its own
                // number or "Exempt" when it has none.
                if (AvataxSettings.ExemptionMode == AvataxSettings.ExemptionModeType.Sap)
                    if (!businessPartner.VatLiable)
                        if (businessPartner.ExemptNum != "") req.exemptionNo = businessPartner.ExemptNum;
                        else req.exemptionNo = "Exempt";

                // A non-empty document exemption UDF has the final say over both earlier exemption
                // numbers.
                if (AvataxSettings.ExemptDocumentUdf)
                    if (docJson["U_VALRABEX_TAXEXNUM"].ToString().Trim() != "") req.exemptionNo = docJson["U_VALRABEX_TAXEXNUM"].ToString().Trim();

                // Service documents ship from the company address. This value is replaced further
                // down when body lines are loaded.
                if (docJson["DocType"].ToString() == "dDocument_Service")
                {
                    fr = await DataServiceLayer.CompanyAddressGet();
                    if (!fr.succeed) return fr;
                    req.addresses.shipFrom = fr.returnObject as AddressLocationInfo;
                }


                // req.commit depends only on this setting: "U" posts uncommitted, and any other
                // value commits.
                if (AvataxSettings.PostAsCommittedOrUncommitted.Trim().ToUpper() == "U") req.commit = false; else req.commit = true;
                req.salespersonCode = docJson["SalesPersonCode"].ToString();
                if (AvataxSettings.UseCompanyCodeFromUDF) req.companyCode = docJson["U_VALRABEX_ATCOMCOD"].ToString();
                else req.companyCode = AvataxSettings.CompanyCode;
                // An empty company code from the UDF falls back to the configured default.
                if (String.IsNullOrEmpty(req.companyCode)) req.companyCode = AvataxSettings.CompanyCode;


                // Body lines loading and load dependent properties
                fr = await TaxRequestLoadBodyLines(req, cancelInvoice, docJson, businessPartner, validateHasAvatax);
                if (!fr.succeed) return fr;

                // Once lines exist, the header ship-from is taken from the first line, replacing
                // the company address set for service documents.
                if (req.lines.Count > 0) req.addresses.shipFrom = req.lines[0].addresses.shipFrom;


                // Freight is never added to down payments, even when SendFreight is on.
                if (docJson["DocObjectCode"].ToString() != "oDownPayments")
                {
                    // Section for adding freights as additional lines
                    if (AvataxSettings.SendFreight)
                    {
                        fr = await TaxRequestLoadFreights(req, cancelInvoice, docJson);
                        if (!fr.succeed) return fr;

                    }

                }


                // Section for calculating total tax override based in udf
                if (AvataxSettings.AvataxMode == AvataxSettings.AvataxModeType.Item && AvataxSettings.TaxAmountOverride && AvataxSettings.TaxAmountOverrideCheckUDF != "")
                {
                    // Whole-document tax amount override. When the check UDF has any value, the
                    // first document line whose ItemCode (item documents) or ItemDescription
                    // (service documents) matches the configured line item, ignoring case,
                    // supplies the override amount from its LineTotal. A missing UDF makes the
                    // lookup throw and is reported as not found.
                    try
                    {
                        if (docJson[AvataxSettings.TaxAmountOverrideCheckUDF].ToString().Trim() != "")
                        {
                            string itemField = (docJson["DocType"].ToString() == "dDocument_Items") ? "ItemCode" : "ItemDescription";
                            var find = (docJson["DocumentLines"] as JArray).Where(x => x[itemField].ToString().ToLower() == AvataxSettings.AvataxLineItem.ToLower());
                            if (find.Count() > 0)
                            {
                                var line = find.FirstOrDefault();
                                req.taxOverride.type = TaxOverrideType.TaxAmount;
                                req.taxOverride.taxAmount = Convert.ToDecimal(line["LineTotal"].ToString());
                                req.taxOverride.reason = "Overrided. UDF override enabled";
                            }
                        }
                    }
                    catch (Exception)
                    {
                        fr.SetFailed("Override total tax is enabled. But configured UDF is not found: " + AvataxSettings.TaxAmountOverrideCheckUDF);
                        return fr;
                    }
                }


                //------- Tax date override -------
                try
                {
                    // The tax date override applies only when the UDF parses as a date after the
                    // year 2000 and no override reason is set yet, so the tax amount override
                    // above wins. Parse errors are ignored and no override is made.
                    DateTime date = Convert.ToDateTime(docJson["U_VALRABEX_TAXODAT"].ToString());
                    if (date.Year > 2000)
                        if (req.taxOverride.reason == null || req.taxOverride.reason == "")
                        {
                            req.taxOverride.type = TaxOverrideType.TaxDate;
                            req.taxOverride.taxDate = date;
                            req.taxOverride.reason = "Tax date override";
                        }
                }
                catch (Exception)
                {
                }







                // Retail delivery fee handling. When the fee line ships to a US state other than
                // CO, it is moved to the header ship-to if that is US/CO, or else to the first
                // line shipping to US/CO. If neither exists, the fee line keeps its address.
                var feeLineQuery = req.lines.Where(x => string.Equals(x.itemCode, AvataxSettings.RetailDeliveryFeeItem, StringComparison.OrdinalIgnoreCase));
                if (feeLineQuery.Count() > 0)
                {
                    var feeLine = feeLineQuery.FirstOrDefault();
                    if (feeLine.addresses.shipTo != null)
                    {
                        if (feeLine.addresses.shipTo.country == "US" && feeLine.addresses.shipTo.region != "CO")
                        {
                            if (req.addresses.shipTo != null && req.addresses.shipTo.region == "CO" && req.addresses.shipTo.country == "US")
                                feeLine.addresses.shipTo = req.addresses.shipTo;
                            else
                            if (req.lines.Count(x => x.addresses != null && x.addresses.shipTo != null && x.addresses.shipTo.region == "CO" && x.addresses.shipTo.country == "US") > 0) feeLine.addresses.shipTo = req.lines.Where(x => x.addresses != null && x.addresses.shipTo != null && x.addresses.shipTo.region == "CO" && x.addresses.shipTo.country == "US").FirstOrDefault().addresses.shipTo;
                        }
                    }
                    else
                    {
                        // This branch checks every line for null addresses before reading the
                        // region.
                        var shipToFind = req.lines.Where(x => x.addresses != null && x.addresses.shipTo != null && x.addresses.shipTo.region == "CO" && x.addresses.shipTo.country == "US");
                        // A fee line with no ship-to takes the ship-to of the first US/CO line, if
                        // there is one.
                        if (shipToFind.Count() > 0)
                        {
                            var shipTo = shipToFind.FirstOrDefault().addresses.shipTo;
                            if (shipTo != null) feeLine.addresses.shipTo = shipTo;
                        }
                    }
                }

                //--------- VAT Europe parameters ---------


                if (AvataxSettings.VATEuropeEnabled)
                {
                    // Only "Y", ignoring case and spaces, marks the seller as importer of record.
                    // The nine parameters are copied as raw UDF text.
                    req.isSellerImporterOfRecord = (docJson["U_VALRABEX_ATXUISIMP"].ToString().Trim().ToUpper() == "Y") ? true : false;
                    req.parameters = new List<TransactionParameterModel>();
                    req.parameters.Add(new TransactionParameterModel() { name = "Transport", value = docJson["U_VALRABEX_ATXTRNS"].ToString() });
                    req.parameters.Add(new TransactionParameterModel() { name = "MiddlemanVatId", value = docJson["U_VALRABEX_ATXMIDVATID"].ToString() });
                    req.parameters.Add(new TransactionParameterModel() { name = "IsTriangulation", value = docJson["U_VALRABEX_ATXISTRI"].ToString() });
                    req.parameters.Add(new TransactionParameterModel() { name = "IsGoodsSecondHand", value = docJson["U_VALRABEX_ATXSECHND"].ToString() });
                    req.parameters.Add(new TransactionParameterModel() { name = "IsSelfBilling", value = docJson["U_VALRABEX_ATXSELFBILL"].ToString() });
                    req.parameters.Add(new TransactionParameterModel() { name = "IsSellerNotOptedOrBelowDistanceThreshold", value = docJson["U_VALRABEX_ATXBELDTH"].ToString() });
                    req.parameters.Add(new TransactionParameterModel() { name = "IsCustomerRegisteredThroughFiscalRep", value = docJson["U_VALRABEX_ATXCFISREP"].ToString() });
                    req.parameters.Add(new TransactionParameterModel() { name = "IsRegisteredThroughFiscalRep", value = docJson["U_VALRABEX_ATXFISREP"].ToString() });
                    req.parameters.Add(new TransactionParameterModel() { name = "IsImportVatDeferment", value = docJson["U_VALRABEX_ATXIMPDEF"].ToString() });

                }




                // An empty request fails only in ExternalTax mode. In other modes a request with
                // no lines is still returned.
                if (req.lines.Count < 1)
                {
                    if (AvataxSettings.AvataxMode == AvataxSettings.AvataxModeType.ExternalTax)
                    {
                        fr.SetFailed($"No open lines or additional expenses with tax code {AvataxSettings.ExternalTaxCode} found for tax calculation");
                        if (Globals.SBOApplication != null) Globals.SBOApplication.StatusBar.SetText(fr.error, SAPbouiCOM.BoMessageTime.bmt_Short, SAPbouiCOM.BoStatusBarMessageType.smt_Error);
                        return fr;
                    }
                }

                // When no header ship-to was resolved, the first line's ship-to is used as the
                // header address.
                if (req.addresses.shipTo == null && req.lines.Count > 0) if (req.lines[0].addresses.shipTo != null) req.addresses.shipTo = req.lines[0].addresses.shipTo;
                fr.SetSucceed(req);
                return fr;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                // The partly built request is logged so the point of failure can be seen.
                Error.Logger.Info(req);
                fr.SetFailed(ex);
                return fr;
            }

        }

        /// <summary>
        /// Builds a bill-to address from the document's AddressExtension fields. It is marked
        /// non-exempt, with no entity use and zero coordinates, so it never triggers the bill-to
        /// exemption rule. A missing AddressExtension or field produces a failed result.
        /// </summary>
        private static FunctionResult BillToGetFromDoc(JObject docJson)
        {
            var fr = new FunctionResult();
            try
            {
                var x = docJson["AddressExtension"];
                var add = new SapAddress()
                {
                    Block = x["BillToBlock"].ToString(),
                    City = x["BillToCity"].ToString(),
                    Country = x["BillToCountry"].ToString(),
                    County = x["BillToCounty"].ToString(),
                    EntityUse = "",
                    Exempt = false,
                    ExemptionNo = "",
                    Latitude = 0,
                    Longitude = 0,
                    State = x["BillToState"].ToString(),
                    Street = x["BillToStreet"].ToString(),
                    StreetNo = x["BillToStreetNo"].ToString(),
                    ZipCode = x["BillToZipCode"].ToString()
                };

                fr.SetSucceed(add);
                return fr;

            }
            catch (Exception ex) { Globals.LogError(ex, true); fr.SetFailed(ex); return fr; }

        }

        /// <summary>
        /// Reads a header-level UDF from document JSON.
        /// </summary>
        private static bool TryGetDocumentHeaderUdfString(JObject docJson, string udfKey, string contextLabel, out string value, out string errorMessage)
        {
            value = null;
            errorMessage = null;
            // A blank UDF name is rejected before the document is touched, with an error that
            // points to the settings.
            if (string.IsNullOrWhiteSpace(udfKey))
            {
                errorMessage = $"{contextLabel}: No UDF name is configured in AvaTax settings.";
                return false;
            }

            JToken token = docJson?[udfKey];
            // Both an absent key and an explicit JSON null are treated as the field not being
            // present.
            if (token == null || token.Type == JTokenType.Null)
            {
                errorMessage = $"{contextLabel}: UDF '{udfKey}' was not found on the document in Service Layer. Ensure the field exists on this document type and is included in the API request.";
                return false;
            }

            // String tokens are returned as their raw text, and other tokens as their JSON text,
            // so the number 5 becomes "5". An empty string still counts as found.
            value = token.Type == JTokenType.String ? token.Value<string>() : token.ToString();
            return true;
        }


    }
}
