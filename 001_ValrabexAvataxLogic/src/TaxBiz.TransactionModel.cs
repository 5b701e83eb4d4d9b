/*
 * Builds an AvaTax CreateTransactionModel from an SAP Business One marketing document and returns
 * it inside a FunctionResult instead of throwing. The header is filled in a fixed order: document
 * type, code, date, addresses, exemption, customer and reference codes, currency, discount and
 * company code. The model is then passed by ref to TaxRequestLoadBodyLines and, when enabled,
 * TaxRequestLoadFreights to add lines. Most lookups that return a FunctionResult end the method on
 * failure, but a failed payment-date or bill-to lookup does not. Once lines exist, the header
 * ship-from and ship-to are filled from the first line, and the tax amount, tax date and retail
 * delivery fee overrides are applied.
 */
using System;
using System.Data;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Linq;

using Valrabex;
using Valrabex.Common;
using Valrabex.ServiceLayer;
using Valrabex.AvataxLogic.Models;

using Avalara.AvaTax.RestClient;
using Newtonsoft.Json;

namespace Valrabex.AvataxLogic
{
    public partial class TaxBiz
    {
        /// <summary>
        /// Create transaction model to be used on tax calculation
        /// </summary>
        /// <param name="doc">SAP Document object that will be used to build calculation model</param>
        /// <param name="commit">Determines if transaction commit should be executed. False returns only validations and do not commit</param>
        /// <param name="commitMode">Determine commit mode to be used ['A' - Document Add, 'U' - Not first commit]</param>
        /// <param name="cancelInvoice">Determines if calculation model should be created for a credit note</param>
        /// <param name="documentCode">Document code to be used on calculation. If not fill document number (DocNum) will be used</param>
        private static FunctionResult GetCreateTransactionModel(SAPbobsCOM.Documents doc, bool commit, 
                                                       string commitMode, bool cancelInvoice, string documentCode, bool validateHasAvatax, bool usePaymentDate)
        {
            // Holds -1 and is used only as a multiplier that negates the header discount for the
            // return and cancel cases further down.
            int isFloat = -1;

            // This one result object is reused for every Data call. On each early return it
            // carries the failing lookup's error, and at the end it carries the finished model.
            FunctionResult returnFunctionResult = new FunctionResult();

            CreateTransactionModel createTransactionModel = new CreateTransactionModel();
            TaxCalculationModel calculation = new TaxCalculationModel();

            AddressLocationInfo addressDestination = null;
            SapAddress shippingAddress = null;
            SapAddress payToAddress = null;
            SapBP bp = null;

            try
            {

                // These three children must exist before anything else runs, because later steps
                // write straight into addresses.shipTo, lines and taxOverride without checking for
                // null.
                createTransactionModel.addresses = new AddressesModel();
                createTransactionModel.lines = new List<LineItemModel>();
                createTransactionModel.taxOverride = new TaxOverrideModel();

                // Invoices, down payments and credit notes are sent as posted documents
                // (SalesInvoice or ReturnInvoice) only when commit is true; otherwise they go as
                // orders, which are only estimated. Purchase document types match a case but set
                // no type, so the model keeps its default type.
                switch (doc.DocObjectCode)
                {
                    case SAPbobsCOM.BoObjectTypes.oInvoices: //Invoice
                        if (commit == false)
                            createTransactionModel.type = DocumentType.SalesOrder;
                        else
                            createTransactionModel.type = DocumentType.SalesInvoice;
                        break;

                    case SAPbobsCOM.BoObjectTypes.oDownPayments:
                        if (commit == true)
                            createTransactionModel.type = DocumentType.SalesInvoice;
                        else
                            createTransactionModel.type = DocumentType.SalesOrder;
                        break;
                    case SAPbobsCOM.BoObjectTypes.oDeliveryNotes:
                    case SAPbobsCOM.BoObjectTypes.oOrders:
                    case SAPbobsCOM.BoObjectTypes.oQuotations:
                        createTransactionModel.type = DocumentType.SalesOrder;
                        break;
                    case SAPbobsCOM.BoObjectTypes.oCreditNotes:
                        if (commit == false)
                            createTransactionModel.type = DocumentType.ReturnOrder;
                        else
                            createTransactionModel.type = DocumentType.ReturnInvoice;
                        break;
                    case SAPbobsCOM.BoObjectTypes.oReturns:
                    case SAPbobsCOM.BoObjectTypes.oReturnRequest:
                        createTransactionModel.type = DocumentType.ReturnOrder;
                        break;
                    case SAPbobsCOM.BoObjectTypes.oPurchaseInvoices:
                    case SAPbobsCOM.BoObjectTypes.oPurchaseCreditNotes:
                    case SAPbobsCOM.BoObjectTypes.oPurchaseDeliveryNotes:
                    case SAPbobsCOM.BoObjectTypes.oPurchaseReturns:
                    case SAPbobsCOM.BoObjectTypes.oPurchaseOrders:
                        break;
                }

                // The else belongs to the innermost if. Both messages appear only when
                // U_VALRABEX_TAXINCL is "Y" and a UI application is running, and they only report
                // to the status bar without changing the model.
                if (((string)doc.UserFields.Fields.Item("U_VALRABEX_TAXINCL").Value).ToString().ToUpper().Trim() == "Y")
                    if (Globals.SBOApplication != null)
                        if (((string)doc.UserFields.Fields.Item("U_VALRABEX_REVCALC").Value).ToString().ToUpper().Trim() == "Y")
                            Globals.SBOApplication.StatusBar.SetText("Avatax. Calculating with tax included in the document and reverse calculation", SAPbouiCOM.BoMessageTime.bmt_Short, SAPbouiCOM.BoStatusBarMessageType.smt_Success);
                        else
                            Globals.SBOApplication.StatusBar.SetText("Avatax. Calculating with tax included in the document", SAPbouiCOM.BoMessageTime.bmt_Short, SAPbouiCOM.BoStatusBarMessageType.smt_Success);

                // The transaction code defaults to DocNum when no documentCode is passed. The
                // prefixes below are added in order, so down payment 1045 with cancelInvoice
                // becomes "CDP1045".
                if (string.IsNullOrEmpty(documentCode))
                    createTransactionModel.code = doc.DocNum.ToString();
                else
                    createTransactionModel.code = documentCode;

                if (doc.DocObjectCode == SAPbobsCOM.BoObjectTypes.oDownPayments)
                    createTransactionModel.code = "DP" + createTransactionModel.code;

                //attach C to the code, if process was triggered by a crteadte credit
                //just to allow same ID for invoice and credit
                if (cancelInvoice)
                    createTransactionModel.code = "C" + createTransactionModel.code;

                // DocDate is the default transaction date and is kept unless a usable payment date
                // replaces it below.
                createTransactionModel.date = doc.DocDate; 

                if (usePaymentDate)
                {
                    // If this lookup fails or returns null, the method still continues with
                    // DocDate; only a successful, non-null result can change the date.
                    returnFunctionResult = Data.DocumentGetPaymentDate(doc.DocEntry, Convert.ToInt32(doc.DocObjectCodeEx));

                    if (returnFunctionResult.succeed)
                        if (returnFunctionResult.returnObject != null)
                        {
                            // The year check rejects empty or placeholder dates. A returned date
                            // in 1899 or 0001 leaves DocDate in place.
                            if (Convert.ToDateTime(returnFunctionResult.returnObject).Year > 1950)
                                createTransactionModel.date = Convert.ToDateTime(returnFunctionResult.returnObject);
                        }
                }

                // Read from a document user field and trimmed, so an unset field sends an empty
                // usage type rather than null.
                createTransactionModel.customerUsageType = ((string)doc.UserFields.Fields.Item("U_VALRABEX_CUUT").Value).ToString().Trim();


                //get shipping address
                returnFunctionResult = Data.ShipToGetAsSAPAddress(doc.CardCode, doc.ShipToCode);

                // A failed ship-to lookup stops the build. A successful lookup with no address
                // leaves shippingAddress null, and the code below allows for that.
                if (!returnFunctionResult.succeed)
                    return returnFunctionResult;

                if (returnFunctionResult.returnObject != null)
                    shippingAddress = returnFunctionResult.returnObject as SapAddress;
                else
                    shippingAddress = null;

                // The ship-to's entity use code is copied only when it is non-empty, so the model
                // keeps its default rather than receiving a blank value.
                if (shippingAddress != null)
                    if (shippingAddress.EntityUse != "")
                        createTransactionModel.entityUseCode = shippingAddress.EntityUse;


                //default destination address is the shipping address, if not filled bill to will be used
                if (string.IsNullOrEmpty(doc.PayToCode))
                    returnFunctionResult = BillToGetFromDoc(doc);
                else
                    returnFunctionResult = Data.BillToGetAsSAPAddress(doc.CardCode, doc.PayToCode);

                //get exemption informations
                if (returnFunctionResult.succeed)
                    payToAddress = returnFunctionResult.returnObject as SapAddress;

                // Before this call, a failed bill-to lookup only leaves payToAddress null and
                // skips the bill-to exemption below. The destination address comes from the
                // ship-to and the document, and a failure here ends the build.
                returnFunctionResult = TaxRequestGetDestinationAddress(createTransactionModel, shippingAddress, doc);

                if (!returnFunctionResult.succeed)
                    return returnFunctionResult;

                addressDestination = returnFunctionResult.returnObject as AddressLocationInfo;


                // A destination counts as usable if it has both country and city, or both a
                // non-zero latitude and a non-zero longitude. An address with country "US" and
                // city "" but coordinates 39.7/-104.9 is accepted; one with a country but no city
                // and zero coordinates is not, and shipTo stays null for now.
                if ((!string.IsNullOrEmpty(addressDestination.country) && !string.IsNullOrEmpty(addressDestination.city)) ||
                    (addressDestination.latitude != null && addressDestination.latitude != 0 && addressDestination.longitude != null && addressDestination.longitude != 0))
                {
                    createTransactionModel.addresses.shipTo = addressDestination;
                }

                if (AvataxSettings.VATEuropeEnabled)
                {
                    // The model is passed by ref so the helper can add the extra address roles
                    // that VAT Europe calculation uses. A failure ends the build.
                    returnFunctionResult = TaxRequestSetAdditionalAddresses(ref createTransactionModel, shippingAddress, doc);
                    if (!returnFunctionResult.succeed)
                        return returnFunctionResult;
                }

                //default exemption is the BP Fiscal Code
                if (payToAddress != null)
                    if (AvataxSettings.ExemptionMode == AvataxSettings.ExemptionModeType.Sap)
                    {
                        // An exempt bill-to with no number still sends the text "BillTo Exempt",
                        // so the request carries an exemption. The BP and document UDF checks
                        // below run later and can overwrite this value.
                        if (payToAddress.Exempt == true)
                            if (payToAddress.ExemptionNo != "")
                                createTransactionModel.exemptionNo = payToAddress.ExemptionNo;
                            else
                                createTransactionModel.exemptionNo = "BillTo Exempt";
                    }

                // The setting names the source of the customer code. "CARDCODE" and "CARDNAME" are
                // matched case-insensitively through ToUpper, and any other value is read as a
                // business partner field name for this CardCode.
                switch (AvataxSettings.CustomerCodeField.ToUpper())
                {
                    case "CARDCODE":
                        createTransactionModel.customerCode = doc.CardCode;
                        break;
                    case "CARDNAME":
                        createTransactionModel.customerCode = doc.CardName;
                        break;
                    default:
                        createTransactionModel.customerCode = Data.BpGetField(AvataxSettings.CustomerCodeField, doc.CardCode);
                        break;
                }

                string fieldValue;

                try
                {
                    // This optional override runs after the code above. Names starting with "U_"
                    // are read as document user fields; any other name is read as a public
                    // property of the COM document through reflection. An empty result keeps the
                    // earlier customer code.
                    if (AvataxSettings.SendCustomerCodeField && !string.IsNullOrEmpty(AvataxSettings.SendCustomerCodeFieldName))
                    {
                        if (AvataxSettings.SendCustomerCodeFieldName.StartsWith("U_") == true)
                            fieldValue = doc.UserFields.Fields.Item(AvataxSettings.SendCustomerCodeFieldName).Value.ToString().Trim();
                        else
                        {
                            var value = doc.GetType().InvokeMember(AvataxSettings.SendCustomerCodeFieldName, System.Reflection.BindingFlags.GetProperty, null, doc, null);
                            fieldValue = value.ToString().Trim();
                        }

                        if (!string.IsNullOrEmpty(fieldValue))
                            createTransactionModel.customerCode = fieldValue;
                    }
                }
                catch (Exception)
                {
                    // Any exception in the block above, such as an unknown field name or a null
                    // value, is reported as a missing field.
                    returnFunctionResult.SetFailed(string.Format("Field [{0}] not found on marketing documents to be used as customer code", AvataxSettings.SendCustomerCodeFieldName));
                    return returnFunctionResult;
                }

                createTransactionModel.purchaseOrderNo = doc.NumAtCard;
                // The customer reference is cut to its first 50 characters, so a 60-character
                // NumAtCard keeps only characters 0 to 49.
                if (createTransactionModel.purchaseOrderNo.Length > 50)
                    createTransactionModel.purchaseOrderNo = createTransactionModel.purchaseOrderNo.Substring(0, 50);

                try
                {
                    // The same "U_" or reflection lookup as for the customer code, but the value
                    // is not trimmed and an empty value is still assigned.
                    if (AvataxSettings.SendDocReference && !string.IsNullOrEmpty(AvataxSettings.SendDocReferenceField))
                    {
                        if (AvataxSettings.SendDocReferenceField.StartsWith("U_") == true)
                            createTransactionModel.referenceCode = doc.UserFields.Fields.Item(AvataxSettings.SendDocReferenceField).Value.ToString();
                        else
                        {
                            var value = doc.GetType().InvokeMember(AvataxSettings.SendDocReferenceField, System.Reflection.BindingFlags.GetProperty, null, doc, null);
                            createTransactionModel.referenceCode = value.ToString();
                        }
                    }
                }
                catch (Exception)
                {
                    returnFunctionResult.SetFailed(string.Format("Field [{0}] not found on marketing documents to be used as reference field", AvataxSettings.SendDocReferenceField));
                    return returnFunctionResult;
                }

                // The reporting location is set only when the UDF is non-empty, and the value is
                // trimmed.
                if (((string)doc.UserFields.Fields.Item("U_VALRABEX_LOCATION").Value).ToString() != "")
                    createTransactionModel.reportingLocationCode = ((string)doc.UserFields.Fields.Item("U_VALRABEX_LOCATION").Value).ToString().Trim();

                // When a ship-to location code is given and this setting is on, the destination is
                // sent by location code alone. Every address field is blanked and the coordinates
                // are zeroed so they cannot conflict with the location. A shipTo is created first
                // if the usable-address check above left it null.
                if (AvataxSettings.DoNotSendShipToIfLocationProvided && ((string)doc.UserFields.Fields.Item("U_VALRABEX_STLOCATION").Value).ToString() != "")
                {
                    if (createTransactionModel.addresses.shipTo == null)
                        createTransactionModel.addresses.shipTo = new AddressLocationInfo();

                    createTransactionModel.addresses.shipTo.locationCode = ((string)doc.UserFields.Fields.Item("U_VALRABEX_STLOCATION").Value).ToString();


                    createTransactionModel.addresses.shipTo.city = "";
                    createTransactionModel.addresses.shipTo.country = "";
                    createTransactionModel.addresses.shipTo.postalCode = "";
                    createTransactionModel.addresses.shipTo.region = "";
                    createTransactionModel.addresses.shipTo.line1 = "";
                    createTransactionModel.addresses.shipTo.line2 = "";
                    createTransactionModel.addresses.shipTo.line3 = "";
                    createTransactionModel.addresses.shipTo.latitude = 0;
                    createTransactionModel.addresses.shipTo.longitude = 0;
                }

                // The SAP currency code is turned into its ISO code. A failed lookup ends the
                // build because AvaTax needs the ISO currency.
                returnFunctionResult = Data.IsoCurrencyCodeGet(doc.DocCurrency);

                if (!returnFunctionResult.succeed)
                    return returnFunctionResult;

                createTransactionModel.currencyCode = returnFunctionResult.returnObject.ToString().Trim();
                // DocRate is copied as the exchange rate without conversion.
                createTransactionModel.exchangeRate = Convert.ToDecimal(doc.DocRate);

                //Get Business Partners taxcode
                returnFunctionResult = Data.SAPBpGet(doc.CardCode);

                if (!returnFunctionResult.succeed)
                    return returnFunctionResult;

                bp = returnFunctionResult.returnObject as SapBP;
                 
                // The business partner lookup must succeed, since its VAT id and exemption status
                // are read from bp below.
                createTransactionModel.businessIdentificationNo = bp.VATId;

                // Down payments send no document-level discount from TotalDiscount.
                if (doc.DocObjectCode != SAPbobsCOM.BoObjectTypes.oDownPayments)
                    createTransactionModel.discount = Convert.ToDecimal(doc.TotalDiscount);

                //invoices should use total before discount
                if (doc.TotalDiscount == 0 && doc.DiscountPercent > 0)
                {
                    var totalBefore = Data.DocumentTotalBeforeDiscountGet(doc);
                    createTransactionModel.discount = Convert.ToDecimal(totalBefore * doc.DiscountPercent / 100);
                }


                // The discount is negated for a return invoice, a return order, or a sales invoice
                // built for a cancellation, so its sign follows the sign of the line amounts. For
                // example, 20 becomes -20.
                if ((createTransactionModel.type == DocumentType.ReturnInvoice && cancelInvoice == false) || 
                    (createTransactionModel.type == DocumentType.SalesInvoice && cancelInvoice == true) ||
                    (createTransactionModel.type == DocumentType.ReturnOrder && cancelInvoice == false))
                    {
                        createTransactionModel.discount = createTransactionModel.discount * isFloat;
                    }

                // In SAP exemption mode, a business partner with VATStatus "N" overrides any
                // bill-to exemption, using its ExemptNo or the text "Exempt" when that is blank.
                if (AvataxSettings.ExemptionMode == AvataxSettings.ExemptionModeType.Sap)
                    if (bp.VATStatus == "N")
                        if (bp.ExemptNo != "")
                            createTransactionModel.exemptionNo = bp.ExemptNo;
                        else
                            createTransactionModel.exemptionNo = "Exempt";

                // The document's own exemption UDF is checked last, so a non-empty value beats
                // both the bill-to and business partner exemptions.
                if (AvataxSettings.ExemptDocumentUdf)
                    if (((string)doc.UserFields.Fields.Item("U_VALRABEX_TAXEXNUM").Value).ToString().Trim() != "")
                        createTransactionModel.exemptionNo = ((string)doc.UserFields.Fields.Item("U_VALRABEX_TAXEXNUM").Value).ToString().Trim();

                // Service documents start with the company address as ship-from. If any lines are
                // loaded, the first line's ship-from replaces it below.
                if (doc.DocType == SAPbobsCOM.BoDocumentTypes.dDocument_Service)
                {
                    returnFunctionResult = Data.CompanyAddressGet();

                    if (!returnFunctionResult.succeed)
                        return returnFunctionResult;

                    createTransactionModel.addresses.shipFrom = returnFunctionResult.returnObject as AddressLocationInfo;
                }

                // Only "U" turns off commit; "A", an empty string or any other value sends commit
                // = true. The commit parameter affects only the document type chosen above.
                if (commitMode == "U")
                    createTransactionModel.commit = false;
                else
                    createTransactionModel.commit = true;

                createTransactionModel.salespersonCode = doc.SalesPersonCode.ToString();

                // An empty company code UDF, or an empty setting-driven value, falls back to the
                // configured CompanyCode.
                if (AvataxSettings.UseCompanyCodeFromUDF)
                    createTransactionModel.companyCode = ((string)doc.UserFields.Fields.Item("U_VALRABEX_ATCOMCOD").Value).ToString();
                else
                    createTransactionModel.companyCode = AvataxSettings.CompanyCode;

                if (string.IsNullOrEmpty(createTransactionModel.companyCode))
                    createTransactionModel.companyCode = AvataxSettings.CompanyCode;

                // Lines are built after every header field they might read has been set. The model
                // is passed by ref so the helper can add its LineItemModels, and a failure ends
                // the build.
                returnFunctionResult = TaxRequestLoadBodyLines(ref createTransactionModel, cancelInvoice, doc, validateHasAvatax);

                if (!returnFunctionResult.succeed)
                    return returnFunctionResult;

                // The header ship-from is taken from the first line, which replaces the company
                // address set for service documents. With no lines, the header keeps its earlier
                // value.
                if(createTransactionModel.lines.Count > 0)
                  createTransactionModel.addresses.shipFrom = createTransactionModel.lines[0].addresses.shipFrom;

                // Freight is never sent for down payments, and for other documents only when
                // SendFreight is on. It is loaded after the body lines so it is added to the same
                // list.
                if (doc.DocObjectCode != SAPbobsCOM.BoObjectTypes.oDownPayments)
                {
                    if (AvataxSettings.SendFreight)
                    {
                        returnFunctionResult = TaxRequestLoadFreights(ref createTransactionModel, cancelInvoice, doc);

                        if (!returnFunctionResult.succeed)
                            return returnFunctionResult;
                    }
                }

                if (AvataxSettings.VATEuropeEnabled)
                {
                    // Only the exact "Y", after trimming and uppercasing, marks the seller as
                    // importer of record.
                    createTransactionModel.isSellerImporterOfRecord = (((string)doc.UserFields.Fields.Item("U_VALRABEX_ATXUISIMP").Value).ToString().Trim().ToUpper() == "Y");
                    // The parameter names are fixed strings. Each value is the raw UDF text,
                    // untrimmed and possibly empty.
                    createTransactionModel.parameters = new List<TransactionParameterModel>();
                    createTransactionModel.parameters.Add(new TransactionParameterModel { name = "Transport", value = ((string)doc.UserFields.Fields.Item("U_VALRABEX_ATXTRNS").Value).ToString() });
                    createTransactionModel.parameters.Add(new TransactionParameterModel { name = "MiddlemanVatId", value = ((string)doc.UserFields.Fields.Item("U_VALRABEX_ATXMIDVATID").Value).ToString() });
                    createTransactionModel.parameters.Add(new TransactionParameterModel { name = "IsTriangulation", value = ((string)doc.UserFields.Fields.Item("U_VALRABEX_ATXISTRI").Value).ToString() });
                    createTransactionModel.parameters.Add(new TransactionParameterModel { name = "IsGoodsSecondHand", value = ((string)doc.UserFields.Fields.Item("U_VALRABEX_ATXSECHND").Value).ToString() });
                    createTransactionModel.parameters.Add(new TransactionParameterModel { name = "IsSelfBilling", value = ((string)doc.UserFields.Fields.Item("U_VALRABEX_ATXSELFBILL").Value).ToString() });
                    createTransactionModel.parameters.Add(new TransactionParameterModel { name = "IsSellerNotOptedOrBelowDistanceThreshold", value = ((string)doc.UserFields.Fields.Item("U_VALRABEX_ATXBELDTH").Value).ToString() });
                    createTransactionModel.parameters.Add(new TransactionParameterModel { name = "IsCustomerRegisteredThroughFiscalRep", value = ((string)doc.UserFields.Fields.Item("U_VALRABEX_ATXCFISREP").Value).ToString() });
                    createTransactionModel.parameters.Add(new TransactionParameterModel { name = "IsRegisteredThroughFiscalRep", value = ((string)doc.UserFields.Fields.Item("U_VALRABEX_ATXFISREP").Value).ToString() });
                    createTransactionModel.parameters.Add(new TransactionParameterModel { name = "IsImportVatDeferment", value = ((string)doc.UserFields.Fields.Item("U_VALRABEX_ATXIMPDEF").Value).ToString() });
                }

                //get tax total override for item 
                if (AvataxSettings.AvataxMode == AvataxSettings.AvataxModeType.Item)
                    if (AvataxSettings.TaxAmountOverride)
                        if (AvataxSettings.TaxAmountOverrideCheckUDF != "")
                        {
                            // Any exception in this loop, including a real error while reading
                            // lines, is reported as the override UDF not being found.
                            try
                            {
                                // A non-empty value in the configured document UDF turns on the
                                // tax amount override; an empty value skips the line scan
                                // completely.
                                if (doc.UserFields.Fields.Item(AvataxSettings.TaxAmountOverrideCheckUDF).Value.ToString().Trim() != "")
                                    for (int O = 0; O < doc.Lines.Count; O++)
                                    {
                                        // SetCurrentLine moves the document's line cursor, and
                                        // doc.Lines then reads from the selected line.
                                        doc.Lines.SetCurrentLine(O);

                                        string itemCode;
                                        // Item documents are matched on ItemCode and service
                                        // documents on ItemDescription.
                                        if (doc.DocType == SAPbobsCOM.BoDocumentTypes.dDocument_Items)
                                            itemCode = doc.Lines.ItemCode.ToString().Trim();
                                        else
                                            itemCode = doc.Lines.ItemDescription.ToString().Trim();

                                        // The match is case-insensitive. If several lines match,
                                        // each one overwrites the override, so the last matching
                                        // line's total is used as the document tax amount.
                                        if (itemCode.ToLower() == AvataxSettings.AvataxLineItem.ToLower())
                                        {
                                            createTransactionModel.taxOverride.type = TaxOverrideType.TaxAmount;
                                            createTransactionModel.taxOverride.taxAmount = Convert.ToDecimal(doc.Lines.LineTotal);
                                            createTransactionModel.taxOverride.reason = "Overrided. UDF override enabled";
                                        }
                                    }
                            }
                            catch
                            {
                                returnFunctionResult.SetFailed("Override total tax is enabled. But configured UDF is not found: " + AvataxSettings.TaxAmountOverrideCheckUDF);
                                return returnFunctionResult;
                            }
                        }

                //get document override tax date if exists - override reason was checked when lines was added
                try
                {
                    // The tax date override applies only if its UDF holds a date after the year
                    // 2000, so empty or default dates are ignored.
                    DateTime date;

                    date = Convert.ToDateTime(doc.UserFields.Fields.Item("U_VALRABEX_TAXODAT").Value);
                    if (date.Year > 2000)
                    {
                        // A tax amount override set above takes precedence, because the date is
                        // applied only when no override reason has been recorded yet.
                        if (createTransactionModel.taxOverride.reason == null || createTransactionModel.taxOverride.reason == "")
                        {
                            createTransactionModel.taxOverride.type = TaxOverrideType.TaxDate;
                            createTransactionModel.taxOverride.taxDate = date;
                            createTransactionModel.taxOverride.reason = "Tax date override";
                        }
                    }
                }
                catch { }

                //retail delivery fee line - override its ship to address with a CO one (CO - State tax / FY - local tax)
                var lineResultTest = createTransactionModel.lines.Where(x => String.Equals(x.itemCode, AvataxSettings.RetailDeliveryFeeItem, StringComparison.OrdinalIgnoreCase));
                // Only the first line whose item code matches RetailDeliveryFeeItem, compared
                // case-insensitively, is adjusted.
                if (lineResultTest.Count() > 0) //found line with receiving fee
                {
                    var line = lineResultTest.FirstOrDefault();
                    // A US fee line with a ship-to outside CO takes a CO ship-to: the header
                    // ship-to if it is in CO, otherwise that of the first line shipped to CO. If
                    // neither exists, the line stays unchanged. The line's shipTo is read here
                    // without a null check.
                    if (line.addresses.shipTo.country == "US" && line.addresses.shipTo.region != "CO")
                    {
                        //if first line has ship to as CO, we are ok....
                        if (createTransactionModel.addresses.shipTo != null && createTransactionModel.addresses.shipTo.region == "CO" && createTransactionModel.addresses.shipTo.country == "US")
                        {
                            // This assigns the same AddressLocationInfo object to the line, so the
                            // line and the header then share one address object.
                            line.addresses.shipTo = createTransactionModel.addresses.shipTo;
                        }
                        else
                        {
                            //if lines has a line with CO ship to, override line ship to
                            if (createTransactionModel.lines.Count(x => x.addresses.shipTo != null && x.addresses.shipTo.region == "CO" && x.addresses.shipTo.country == "US") > 0)
                                line.addresses.shipTo = createTransactionModel.lines.Where(x => x.addresses.shipTo != null && x.addresses.shipTo.region == "CO" && x.addresses.shipTo.country == "US").FirstOrDefault().addresses.shipTo;
                        }
                    }
                }

                // An empty line list is an error only in ExternalTax mode, where it means no line
                // carried the external tax code. In other modes the model is returned with no
                // lines.
                if (createTransactionModel.lines.Count < 1)
                {
                    if (AvataxSettings.AvataxMode == AvataxSettings.AvataxModeType.ExternalTax)
                    {
                        returnFunctionResult.SetFailed(string.Format("No open lines or additional expenses with tax code {0} found for tax calculation", AvataxSettings.ExternalTaxCode));
                        if (Globals.SBOApplication != null)
                            Globals.SBOApplication.StatusBar.SetText(returnFunctionResult.error, SAPbouiCOM.BoMessageTime.bmt_Short, SAPbouiCOM.BoStatusBarMessageType.smt_Error);

                        return returnFunctionResult;
                    }
                }
                 
                // If no header ship-to has been set yet, the first line's ship-to is used when it
                // has one.
                if (createTransactionModel.addresses.shipTo == null && createTransactionModel.lines.Count > 0)
                    if(createTransactionModel.lines[0].addresses.shipTo != null)
                       createTransactionModel.addresses.shipTo = createTransactionModel.lines[0].addresses.shipTo;

                // Success wraps the finished model, and callers read it from returnObject.
                returnFunctionResult.SetSucceed(createTransactionModel);
            }
            catch (Exception ex)
            {
                // An unexpected exception is logged and returned as a failed result. Early returns
                // above skip this logging and return the failing lookup's own result.
                Globals.LogError(ex, true);
                returnFunctionResult.SetFailed(ex);
            }

            return returnFunctionResult;
        }
    }
}
