/*
 * Builds the pieces of an AvaTax CreateTransactionModel from an SAP Business One document: the
 * commit header (type, code, company code), the bill-to address, the ship-to address, and optional
 * header-level import and goods-place addresses. Each method wraps its work in try/catch, logs any
 * exception through Globals.LogError, and returns a FunctionResult whose returnObject holds the
 * built value on success. Ship-to resolution checks its sources in a fixed order, and the first
 * enabled source returns. Only the AddressExtension path applies SAP exemption mapping and
 * geocoordinates, and only that path may call the SAP10 helper. TaxRequestSetAdditionalAddresses
 * writes into req.addresses, so a null req.addresses throws there and is reported as a failure.
 */
using System;
using System.Linq;
using Avalara.AvaTax.RestClient;
using Valrabex.Common;
using Valrabex.AvataxLogic.Models;

namespace Valrabex.AvataxLogic
{
    public partial class TaxBiz
    {

        
        /// <summary>
        /// Maps the SAP object type to an AvaTax document type: invoices and down payments become
        /// SalesInvoice, deliveries, orders and quotations become SalesOrder, credit notes become
        /// ReturnInvoice, and returns and return requests become ReturnOrder. The purchase types
        /// fall into a case that sets nothing, so req.type keeps its default, as does any object
        /// type not listed. On success returnObject is the CreateTransactionModel.
        /// </summary>
        private static FunctionResult GetCreateTransactionModelForCommit(SAPbobsCOM.Documents doc, string documentCode, bool cancelInvoice) {
            FunctionResult f = new FunctionResult();
            CreateTransactionModel req = new CreateTransactionModel();
            try {
                switch (doc.DocObjectCode) {
                    case SAPbobsCOM.BoObjectTypes.oInvoices:
                        req.type = DocumentType.SalesInvoice;
                        break;
                    case SAPbobsCOM.BoObjectTypes.oDownPayments:
                        req.type = DocumentType.SalesInvoice;
                        break;
                    case SAPbobsCOM.BoObjectTypes.oDeliveryNotes:
                    case SAPbobsCOM.BoObjectTypes.oOrders:
                    case SAPbobsCOM.BoObjectTypes.oQuotations:
                        req.type = DocumentType.SalesOrder;
                        break;
                    case SAPbobsCOM.BoObjectTypes.oCreditNotes:
                        req.type = DocumentType.ReturnInvoice;
                        break;
                    case SAPbobsCOM.BoObjectTypes.oReturns:
                    case SAPbobsCOM.BoObjectTypes.oReturnRequest:
                        req.type = DocumentType.ReturnOrder;
                        break;
                    case SAPbobsCOM.BoObjectTypes.oPurchaseInvoices:
                    case SAPbobsCOM.BoObjectTypes.oPurchaseCreditNotes:
                    case SAPbobsCOM.BoObjectTypes.oPurchaseDeliveryNotes:
                    case SAPbobsCOM.BoObjectTypes.oPurchaseReturns:
                    case SAPbobsCOM.BoObjectTypes.oPurchaseOrders:
                        break;
                }
                
                // The caller's documentCode wins; the document number is used only when
                // documentCode is null or empty.
                if (string.IsNullOrEmpty(documentCode))
                    req.code = doc.DocNum.ToString();
                else
                    req.code = documentCode;

                // Prefixes are applied in this order, so the cancellation marker ends up
                // outermost: DocNum 1234 with object code 203 and cancelInvoice true becomes
                // "CDP1234", and without cancellation it becomes "DP1234".
                if ((int)doc.DocObjectCode == 203) req.code = "DP" + req.code;
                if (cancelInvoice) req.code = "C" + req.code;

                // When the UDF option is on, a missing U_VALRABEX_ATCOMCOD field throws a
                // COMException, which the catch below turns into a failed result.
                if (AvataxSettings.UseCompanyCodeFromUDF) 
                    req.companyCode = doc.UserFields.Fields.Item("U_VALRABEX_ATCOMCOD").Value.ToString();
                else
                    req.companyCode = AvataxSettings.CompanyCode;

                // An empty UDF value falls back to the configured company code, so the UDF only
                // overrides the setting when it is filled in.
                if (string.IsNullOrEmpty(req.companyCode)) req.companyCode = AvataxSettings.CompanyCode;

                f.SetSucceed(req);
                return f;
            }
            catch (Exception e)
            {
                // The request built so far is discarded, and the caller receives only the
                // exception.
                Globals.LogError(e, true);
                f.SetFailed(e);
                return f;
            }
        }
        /// <summary>
        /// Copies the document's bill-to fields into a SapAddress. Exemption, entity use and
        /// coordinates are always fixed defaults here: not exempt, empty strings, and zero latitude
        /// and longitude. On success returnObject is the SapAddress.
        /// </summary>
        private static FunctionResult BillToGetFromDoc (SAPbobsCOM.Documents doc) {
            FunctionResult f = new FunctionResult();
            try {
                SapAddress a = new SapAddress() {
                    Block = doc.AddressExtension.BillToBlock,
                    City = doc.AddressExtension.BillToCity,
                    Country = doc.AddressExtension.BillToCountry,
                    County = doc.AddressExtension.BillToCounty,
                    EntityUse = "",
                    Exempt = false,
                    ExemptionNo = "",
                    Latitude = decimal.Zero,
                    Longitude = decimal.Zero,
                    State = doc.AddressExtension.BillToState,
                    Street = doc.AddressExtension.BillToStreet,
                    StreetNo = doc.AddressExtension.BillToStreetNo,
                    ZipCode = doc.AddressExtension.BillToZipCode
                };
                f.SetSucceed(a);
                return f;
            }
            catch (Exception e) {
                Globals.LogError(e, true);
                f.SetFailed(e);
                return f;
            }
        }

        /// <summary>
        /// Builds the destination (ship-to) address. The first source that applies wins:
        /// AIS document UDFs, configured address UDFs on the document header, the drop-ship business partner,
        /// or the document AddressExtension (with optional geocoordinates from document UDFs).
        /// </summary>
        /// <param name="req">Request being built; receives exemption number and entity use code when applicable.</param>
        /// <param name="shipToAddress">Ship-to address used for exemption mapping.</param>
        /// <param name="doc">Source SAP business document.</param>
        private static FunctionResult TaxRequestGetDestinationAddress(CreateTransactionModel req, SapAddress shipToAddress, SAPbobsCOM.Documents doc) {
            FunctionResult f = new FunctionResult();
            AddressLocationInfo shipTo = new AddressLocationInfo();
            try {
                #region AISadd
                // The AIS source takes priority over every other source and returns at once. It
                // skips SAP exemption mapping, the SAP10 entity code, and the geocoordinate step
                // that the AddressExtension path applies.
                if (AvataxSettings.UseAISadd) {
                    try {
                        shipTo.line1 = doc.UserFields.Fields.Item("U_AISStreet").Value.ToString();
                        shipTo.line2 = doc.UserFields.Fields.Item("U_AISBlock").Value.ToString();
                        shipTo.city = doc.UserFields.Fields.Item("U_AISCity").Value.ToString();
                        shipTo.postalCode = doc.UserFields.Fields.Item("U_AISZip").Value.ToString();
                        shipTo.region = doc.UserFields.Fields.Item("U_AISState").Value.ToString();
                        shipTo.country = doc.UserFields.Fields.Item("U_AISCntry").Value.ToString();
                        // The location code is read inside the same try, so a missing
                        // U_VALRABEX_STLOCATION field fails the AIS address with the AIS message
                        // rather than the generic handler.
                        shipTo.locationCode = doc.UserFields.Fields.Item("U_VALRABEX_STLOCATION").Value.ToString();
                    } catch (System.Runtime.InteropServices.COMException ex) {
                        Globals.LogError(ex, true);
                        f.SetFailed("AIS ship-to: A required document UDF was not found on this document. Verify U_AISStreet, U_AISBlock, U_AISCity, U_AISZip, U_AISState, U_AISCntry, and U_VALRABEX_STLOCATION exist on the document header and match AvaTax AIS settings.");
                        return f;
                    }
                    f.SetSucceed(shipTo);
                    return f;
                }
                #endregion

                #region UseAddressFromUDF
                // Header UDF addresses are used only when line-level UDF addresses are off; with
                // line-level on, this block is skipped entirely.
                if (AvataxSettings.UseAddressFromUdf && (!AvataxSettings.UseAddressFromUdfLineLevel)) {
                    try {
                        // This read is only a probe: it turns a missing flag field into a
                        // descriptive failure before the flag value is tested below.
                        if (!string.IsNullOrEmpty(AvataxSettings.UseAddressFromUdfUdfFlag)) {
                            string addressFlag = doc.UserFields.Fields.Item(AvataxSettings.UseAddressFromUdfUdfFlag).Value.ToString();
                        }
                    }
                    catch (System.Runtime.InteropServices.COMException ex) {
                        Globals.LogError(ex, true);
                        f.SetFailed(string.Format("UseAddressFromUdf. ShipTo from UDF. UDF '{0}' not found at document level", AvataxSettings.UseAddressFromUdfUdfFlag));
                        return f;
                    }


                    // UDF addresses are used when no flag UDF is configured, or when the flag's
                    // value is non-blank after trimming. A blank flag makes the code fall through
                    // to the drop-ship and AddressExtension sources instead of failing.
                    if (string.IsNullOrEmpty(AvataxSettings.UseAddressFromUdfUdfFlag) || !string.IsNullOrEmpty(doc.UserFields.Fields.Item(AvataxSettings.UseAddressFromUdfUdfFlag).Value.ToString().Trim())) {
                        try { 
                            // Only line1, city, zip, state and country are filled from UDFs; line2
                            // and locationCode stay unset on this path.
                            shipTo.line1 = doc.UserFields.Fields.Item(AvataxSettings.AddressUdfLine).Value.ToString();
                            shipTo.city = doc.UserFields.Fields.Item(AvataxSettings.AddressUdfCity).Value.ToString();
                            shipTo.postalCode = doc.UserFields.Fields.Item(AvataxSettings.AddressUdfZip).Value.ToString();
                            shipTo.region = doc.UserFields.Fields.Item(AvataxSettings.AddressUdfState).Value.ToString();
                            shipTo.country = doc.UserFields.Fields.Item(AvataxSettings.AddressUdfCountry).Value.ToString();
                        }
                        catch (System.Runtime.InteropServices.COMException ex) {
                            Globals.LogError(ex, true);
                            f.SetFailed("UseAddressFromUdfUdf. ShipTo from UDF: A configured address UDF was not found on the document header. Check AvaTax settings for ship-to line, city, zip, state, and country UDFs and ensure each exists on this document type.");
                            return f;
                        }

                        f.SetSucceed(shipTo);
                        return f;
                    }
                }
                #endregion

                #region DropShip BP address
                // Drop ship runs only if neither AIS nor a flagged UDF address returned first. A
                // blank BP UDF name in the settings is a configuration failure, not a fallback.
                if (AvataxSettings.UseDropShipBPAddress) {
                    // AvataxSettings are configured to use the BP address from a UDF on the document as the drop ship address.
                    if (string.IsNullOrWhiteSpace(AvataxSettings.DropShipBPUDF)) {
                        f.SetFailed("Drop ship: No BP UDF is configured in AvaTax settings. Set the drop ship business partner UDF in AvaTax configuration.");
                        return f;
                    }

                    string bpCode;
                    try {
                        bpCode = doc.UserFields.Fields.Item(AvataxSettings.DropShipBPUDF).Value.ToString();
                    }
                    catch (System.Runtime.InteropServices.COMException ex) {
                        Globals.LogError(ex, true);
                        f.SetFailed(string.Format("Drop ship from BP: UDF '{0}' was not found on the document header. Add this UDF to this document type or correct the field name in AvaTax settings.", AvataxSettings.DropShipBPUDF));
                        return f;
                    }

                    // f is replaced by the lookup's result, so on success its returnObject comes
                    // from BpDefaultShipToAddressGet for the business partner code read from the
                    // UDF.
                    f = Valrabex.AvataxLogic.Data.BpDefaultShipToAddressGet(bpCode);
                    if (!f.succeed) {
                        // The lookup's own error text is kept and prefixed, so the caller sees
                        // both the context and the cause.
                        f.SetFailed("DropShip destination address error. " + f.error);
                        return f;
                    }
                    f.SetSucceed(f.returnObject as AddressLocationInfo);
                    return f;
                }
                #endregion

                #region Use SAP Document AddressExtension
                // Exemption mapping is applied only on this AddressExtension path, only in SAP
                // exemption mode, and only when the ship-to address is flagged exempt. A blank
                // exemption number is replaced by the literal "ShipTo Exempt" so the request still
                // carries a value.
                if (req != null) {
                    if (AvataxSettings.ExemptionMode == AvataxSettings.ExemptionModeType.Sap) {
                        if ((req != null) && (shipToAddress != null)) {
                            if (shipToAddress.Exempt) {
                                if (!string.IsNullOrEmpty(shipToAddress.ExemptionNo.Trim())) req.exemptionNo = shipToAddress.ExemptionNo;
                                else req.exemptionNo = "ShipTo Exempt";
                            }
                        }
                    }
                }

                shipTo.line1 = doc.AddressExtension.ShipToStreet;
                shipTo.line2 = doc.AddressExtension.ShipToBlock;
                shipTo.city = doc.AddressExtension.ShipToCity;
                shipTo.postalCode = doc.AddressExtension.ShipToZipCode;
                shipTo.region = doc.AddressExtension.ShipToState;
                shipTo.country = doc.AddressExtension.ShipToCountry;
                // A missing U_VALRABEX_STLOCATION UDF throws here and is caught by the outer
                // handler, failing the whole address.
                shipTo.locationCode = doc.UserFields.Fields.Item("U_VALRABEX_STLOCATION").Value.ToString();

                // On servers whose version is above 1000141, the helper adds the entity use code
                // and the AddressExtension coordinates to req and shipTo. f is then overwritten by
                // the SetSucceed call at the end of this method.
                if ((Globals.SBOCompany as SAPbobsCOM.Company).Version > 1000141)
                    f = TaxRequestGetDestinationAddressSAP10(req, shipTo, doc);

                // LAT & LNG 
                if (AvataxSettings.SendGeoCoordinatesInAllTrx || (string.IsNullOrEmpty(shipTo.line1) && string.IsNullOrEmpty(shipTo.postalCode))) {
                    decimal lat = decimal.Zero, lng = decimal.Zero;
                    decimal parsed;
                    if (decimal.TryParse(doc.UserFields.Fields.Item("U_VALRABEX_LAT").Value.ToString(), out parsed)) lat = parsed;
                    if (decimal.TryParse(doc.UserFields.Fields.Item("U_VALRABEX_LON").Value.ToString(), out parsed)) lng = parsed;

                    // Coordinates are applied only as a pair: latitude 40.7 with longitude 0, or
                    // an unparsable value, leaves both unchanged. Because this step runs after the
                    // SAP10 helper, a valid pair here overrides the coordinates that helper set.
                    if (lat != decimal.Zero && lng != decimal.Zero) {
                        shipTo.latitude = lat;
                        shipTo.longitude = lng;
                    }
                }

                f.SetSucceed(shipTo);
                return f;
                #endregion
            }
            catch (Exception e) {
                Globals.LogError (e, true);
                f.SetFailed(e);
                return f;
            }
        }

        /// <summary>
        /// Additional get destination address actions for higher server version
        /// </summary>
        /// <param name="req"></param>
        /// <param name="address"></param>
        /// <param name="doc"></param>
        private static FunctionResult TaxRequestGetDestinationAddressSAP10(CreateTransactionModel req, AddressLocationInfo address, SAPbobsCOM.Documents doc) {
            // Reads user fields on the document's AddressExtension rather than on the header. A
            // missing field throws a COMException and returns a failed result, but by then any
            // earlier assignments have already been written to req or address.
            FunctionResult f = new FunctionResult();
            try {
                string entityCode = doc.AddressExtension.UserFields.Fields.Item("U_VALRABEX_ENTITYCODES").Value.ToString();
                // An empty entity code leaves req.entityUseCode untouched. A non-empty one is
                // stored trimmed, for example " A " becomes "A".
                if (!string.IsNullOrEmpty(entityCode)) req.entityUseCode = entityCode.Trim();

                decimal lat = decimal.Zero;
                // decimal.TryParse here uses the current culture, and a failed parse leaves
                // address.latitude unchanged. The same rule holds for longitude below, so either
                // coordinate can be set without the other.
                if (decimal.TryParse(doc.AddressExtension.UserFields.Fields.Item("U_VALRABEX_LATS").Value.ToString(), out lat)) address.latitude = lat;

                decimal lng = decimal.Zero;
                if (decimal.TryParse(doc.AddressExtension.UserFields.Fields.Item("U_VALRABEX_LONS").Value.ToString(), out lng)) address.longitude = lng;

                f.SetSucceed();
                return f;
            } catch (Exception e) {
                Globals.LogError(e, true);
                f.SetFailed(e);
                return f;
            }
        }
        /// <summary>
        /// Adds header-level import and goods-place addresses unless each is configured as
        /// line-level. A field is read only when its UDF name is configured, so blank settings
        /// leave that field null rather than failing.
        /// </summary>
        private static FunctionResult TaxRequestSetAdditionalAddresses(ref CreateTransactionModel req, SapAddress shipToAddress, SAPbobsCOM.Documents doc) {
            FunctionResult f = new FunctionResult();
            try {
                if (!AvataxSettings.ImportAddressLineLevel) {
                    AddressLocationInfo addresses_import = new AddressLocationInfo();
                    if (!string.IsNullOrEmpty(AvataxSettings.ImportAddressUdfLine)) addresses_import.line1 = doc.UserFields.Fields.Item(AvataxSettings.ImportAddressUdfLine).Value.ToString();
                    if (!string.IsNullOrEmpty(AvataxSettings.ImportAddressUdfCity)) addresses_import.city = doc.UserFields.Fields.Item(AvataxSettings.ImportAddressUdfCity).Value.ToString();
                    if (!string.IsNullOrEmpty(AvataxSettings.ImportAddressUdfState)) addresses_import.region = doc.UserFields.Fields.Item(AvataxSettings.ImportAddressUdfState).Value.ToString();
                    if (!string.IsNullOrEmpty(AvataxSettings.ImportAddressUdfZip)) addresses_import.postalCode = doc.UserFields.Fields.Item(AvataxSettings.ImportAddressUdfZip).Value.ToString();
                    if (!string.IsNullOrEmpty(AvataxSettings.ImportAddressUdfCountry)) addresses_import.country = doc.UserFields.Fields.Item(AvataxSettings.ImportAddressUdfCountry).Value.ToString();
                    // The import address is attached only when a country was read. For example, if
                    // line and city UDFs are filled but the country UDF name is blank or its value
                    // is empty, no import address is sent.
                    if (!string.IsNullOrEmpty(addresses_import.country)) req.addresses.import = addresses_import;
                }

                if (!AvataxSettings.GoodsPlaceOrServiceRenderedLineLevel) {
                    AddressLocationInfo goodsPlaceOrServiceRendered = new AddressLocationInfo();
                    if (!string.IsNullOrEmpty(AvataxSettings.GoodsPlaceOrServiceRenderedUdfLine)) goodsPlaceOrServiceRendered.line1 = doc.UserFields.Fields.Item(AvataxSettings.GoodsPlaceOrServiceRenderedUdfLine).Value.ToString();
                    if (!string.IsNullOrEmpty(AvataxSettings.GoodsPlaceOrServiceRenderedUdfCity)) goodsPlaceOrServiceRendered.city = doc.UserFields.Fields.Item(AvataxSettings.GoodsPlaceOrServiceRenderedUdfCity).Value.ToString();
                    if (!string.IsNullOrEmpty(AvataxSettings.GoodsPlaceOrServiceRenderedUdfState)) goodsPlaceOrServiceRendered.region = doc.UserFields.Fields.Item(AvataxSettings.GoodsPlaceOrServiceRenderedUdfState).Value.ToString();
                    if (!string.IsNullOrEmpty(AvataxSettings.GoodsPlaceOrServiceRenderedUdfZip)) goodsPlaceOrServiceRendered.postalCode = doc.UserFields.Fields.Item(AvataxSettings.GoodsPlaceOrServiceRenderedUdfZip).Value.ToString();
                    if (!string.IsNullOrEmpty(AvataxSettings.GoodsPlaceOrServiceRenderedUdfCountry)) goodsPlaceOrServiceRendered.country = doc.UserFields.Fields.Item(AvataxSettings.GoodsPlaceOrServiceRenderedUdfCountry).Value.ToString();

                    // The goods-place address follows the same rule as the import address: without
                    // a country it is built but never attached to the request.
                    if (!string.IsNullOrEmpty(goodsPlaceOrServiceRendered.country)) req.addresses.goodsPlaceOrServiceRendered = goodsPlaceOrServiceRendered;
                }

                // Success carries no returnObject; the result is the change made to req.addresses.
                f.SetSucceed();
                return f;
            }
            catch (Exception e) {
                Globals.LogError(e, true);
                f.SetFailed(e);
                return f;
            }
        }
    }
}
