/*
 * Builds the address parts of an AvaTax CreateTransactionModel from a Service Layer document's
 * JSON, and computes line totals and down-payment percentages from the same JSON.
 * TaxRequestGetDestinationAddress chooses the ship-to from one source, tried in a fixed order: AIS
 * header UDFs, configured ship-to UDFs, the drop-ship business partner's default ship-to, and
 * finally the document's AddressExtension. Along the way it may also set exemptionNo and
 * entityUseCode on the request. TaxRequestSetAdditionalAddresses adds point-of-order-origin,
 * import and goods-place addresses to req.addresses. All behaviour is driven by static
 * AvataxSettings values, and failures are logged and returned rather than thrown.
 */
using System;
using System.Threading.Tasks;
using Avalara.AvaTax.RestClient;
using Valrabex.Common;
using Valrabex.AvataxLogic.Models;
using Newtonsoft.Json.Linq;
using static Valrabex.AvataxLogic.AvataxSettings;

namespace Valrabex.AvataxLogic
{
    public static partial class TaxBizServiceLayer
    {

        /// <summary>
        /// Parses doc["AddressExtension"] into a JObject.
        /// </summary>
        private static bool TryGetAddressExtension(JObject docJson, out JObject addressExtension, out string errorMessage)
        {
            // Both out values are cleared first, so a failing call leaves the caller with a null
            // object and only the message set.
            addressExtension = null;
            errorMessage = null;
            // The null-conditional index means a null docJson gives a null token, and so a failed
            // lookup rather than an exception.
            JToken ext = docJson?["AddressExtension"];
            // A missing key, a JSON null or any non-object value (a string or an array, for
            // example) all fail with the same message.
            if (ext == null || ext.Type == JTokenType.Null || !(ext is JObject))
            {
                errorMessage = "Ship-to address: AddressExtension is missing from the Service Layer document payload. Expand or select AddressExtension in the API request.";
                return false;
            }
            addressExtension = (JObject)ext;
            return true;
        }

        /// <summary>
        /// Resolves the ship-to address and returns it as the FunctionResult's object. The first
        /// source that applies returns at once, so later sources are never read. The SAP exemption
        /// step and the coordinate step only apply when the AddressExtension fallback is reached.
        /// req may be changed as a side effect. Any exception is logged and turned into a failed
        /// result.
        /// </summary>
        private static async Task<FunctionResult> TaxRequestGetDestinationAddress
            (CreateTransactionModel req
            , SapAddress shipToAddress
            , JObject docJson)
        {
            FunctionResult fr = new FunctionResult();

            var address = new AddressLocationInfo();
            try
            {
                //AIS shipto
                if (UseAISadd == true)
                {
                    // All six AIS header fields are required. The first one that cannot be read
                    // ends the call with that field's error, and the other fields are not read.
                    string hdrErr;
                    string aisLine1;
                    if (!TryGetDocumentHeaderUdfString(docJson, "U_AISStreet", "AIS ship-to", out aisLine1, out hdrErr))
                    {
                        fr.SetFailed(hdrErr);
                        return fr;
                    }

                    string aisLine2;
                    if (!TryGetDocumentHeaderUdfString(docJson, "U_AISBlock", "AIS ship-to", out aisLine2, out hdrErr))
                    {
                        fr.SetFailed(hdrErr);
                        return fr;
                    }

                    string aisCity;
                    if (!TryGetDocumentHeaderUdfString(docJson, "U_AISCity", "AIS ship-to", out aisCity, out hdrErr))
                    {
                        fr.SetFailed(hdrErr);
                        return fr;
                    }

                    string aisZip;
                    if (!TryGetDocumentHeaderUdfString(docJson, "U_AISZip", "AIS ship-to", out aisZip, out hdrErr))
                    {
                        fr.SetFailed(hdrErr);
                        return fr;
                    }

                    string aisState;
                    if (!TryGetDocumentHeaderUdfString(docJson, "U_AISState", "AIS ship-to", out aisState, out hdrErr))
                    {
                        fr.SetFailed(hdrErr);
                        return fr;
                    }

                    string aisCountry;
                    if (!TryGetDocumentHeaderUdfString(docJson, "U_AISCntry", "AIS ship-to", out aisCountry, out hdrErr))
                    {
                        fr.SetFailed(hdrErr);
                        return fr;
                    }

                    address.line1 = aisLine1;
                    address.line2 = aisLine2;
                    address.city = aisCity;
                    address.postalCode = aisZip;
                    address.region = aisState;
                    address.country = aisCountry;
                    string aisLoc;
                    string aisLocErr;
                    // The location code is optional here. A failed read leaves locationCode unset,
                    // and its error text is discarded.
                    if (TryGetDocumentHeaderUdfString(docJson, "U_VALRABEX_STLOCATION", "AIS ship-to", out aisLoc, out aisLocErr))
                        address.locationCode = aisLoc;
                    // This branch returns without the exemption, coordinate or entity-use-code
                    // handling done on the AddressExtension path.
                    fr.SetSucceed(address);
                    return fr;
                }

                //shipto from udf
                if (UseAddressFromUdf == true && UseAddressFromUdfLineLevel == false)
                {
                    // When a flag UDF name is configured, the key must exist on the document, or
                    // the call fails. The branch only runs when UDF addresses are enabled at
                    // document level rather than line level.
                    if (!string.IsNullOrEmpty(UseAddressFromUdfUdfFlag))
                        if (docJson[UseAddressFromUdfUdfFlag] == null)
                        {
                            fr.SetFailed(string.Format("ShipTo from UDF. UDF '{0}' not found at document level", UseAddressFromUdfUdfFlag));
                            return fr;
                        }

                    // The UDF address is used when no flag is configured, or when the flag's value
                    // is non-blank after trimming. A flag of "  ", for example, skips this block,
                    // and resolution falls through to drop ship or AddressExtension.
                    if (string.IsNullOrEmpty(UseAddressFromUdfUdfFlag) ||
                        (!string.IsNullOrEmpty(UseAddressFromUdfUdfFlag) && docJson[UseAddressFromUdfUdfFlag] != null && !string.IsNullOrEmpty(docJson[UseAddressFromUdfUdfFlag].ToString().Trim())))
                    {
                        string hdrErr;
                        string shipLine;
                        if (!TryGetDocumentHeaderUdfString(docJson, AddressUdfLine, "ShipTo from UDF", out shipLine, out hdrErr))
                        {
                            fr.SetFailed(hdrErr);
                            return fr;
                        }

                        string shipCity;
                        if (!TryGetDocumentHeaderUdfString(docJson, AddressUdfCity, "ShipTo from UDF", out shipCity, out hdrErr))
                        {
                            fr.SetFailed(hdrErr);
                            return fr;
                        }

                        string shipZip;
                        if (!TryGetDocumentHeaderUdfString(docJson, AddressUdfZip, "ShipTo from UDF", out shipZip, out hdrErr))
                        {
                            fr.SetFailed(hdrErr);
                            return fr;
                        }

                        string shipState;
                        if (!TryGetDocumentHeaderUdfString(docJson, AddressUdfState, "ShipTo from UDF", out shipState, out hdrErr))
                        {
                            fr.SetFailed(hdrErr);
                            return fr;
                        }

                        string shipCountry;
                        if (!TryGetDocumentHeaderUdfString(docJson, AddressUdfCountry, "ShipTo from UDF", out shipCountry, out hdrErr))
                        {
                            fr.SetFailed(hdrErr);
                            return fr;
                        }

                        // Unlike the AIS branch, line2 is not filled from a UDF here.
                        address.line1 = shipLine;
                        address.city = shipCity;
                        address.postalCode = shipZip;
                        address.region = shipState;
                        address.country = shipCountry;
                        // The location code is read straight from the document, without the
                        // header-UDF helper, and is copied without trimming.
                        if (docJson["U_VALRABEX_STLOCATION"] != null) address.locationCode = docJson["U_VALRABEX_STLOCATION"].ToString();
                        fr.SetSucceed(address);
                        return fr;
                    }
                }

                if (UseDropShipBPAddress == true)
                {
                    // Drop ship needs the name of the UDF that holds the business partner code;
                    // without it, the call fails before any lookup.
                    if (String.IsNullOrWhiteSpace(DropShipBPUDF))
                    {
                        fr.SetFailed("Drop ship: No BP UDF is configured in AvaTax settings. Set the drop ship business partner UDF in AvaTax configuration.");
                        return fr;
                    }

                    string dropShipBP;
                    string dropErr;
                    if (!TryGetDocumentHeaderUdfString(docJson, DropShipBPUDF, "Drop ship", out dropShipBP, out dropErr))
                    {
                        fr.SetFailed(dropErr);
                        return fr;
                    }
                    // fr is replaced by the data layer's result. The "as" cast yields null if
                    // returnObject is not an AddressLocationInfo.
                    fr = await DataServiceLayer.BpDefaultShipToAddressGet(dropShipBP);
                    if (fr.succeed == false)
                    {
                        // The data layer's error text is kept and prefixed so the caller can tell
                        // which source failed.
                        fr.SetFailed("DropShip destination address error. " + fr.error);
                        return fr;
                    }
                    fr.SetSucceed(fr.returnObject as AddressLocationInfo);
                    return fr;
                }

                // In SAP exemption mode, an exempt ship-to puts its exemption number on the
                // request, or a fixed placeholder text when the number is blank. Execution then
                // continues to build the address.
                if (ExemptionMode == ExemptionModeType.Sap)
                {
                    if (req != null)
                        if (shipToAddress != null)
                            if (shipToAddress.Exempt == true)
                            {
                                if (!String.IsNullOrEmpty(shipToAddress.ExemptionNo.Trim()))
                                    req.exemptionNo = shipToAddress.ExemptionNo;
                                else
                                    req.exemptionNo = "ShipTo Exempt";
                            }
                }

                if (shipToAddress != null)
                {
                    // Coordinates from the ship-to record are used when the setting asks for them
                    // on every transaction, or when the record has neither street nor zip. Both
                    // values must be non-zero, so a latitude of 0 with any longitude is skipped.
                    if (SendGeoCoordinatesInAllTrx == true || (string.IsNullOrEmpty(shipToAddress.Street) && string.IsNullOrEmpty(shipToAddress.ZipCode)))
                    {
                        if (shipToAddress.Latitude != 0 && shipToAddress.Longitude != 0)
                        {
                            address.latitude = shipToAddress.Latitude;
                            address.longitude = shipToAddress.Longitude;
                        }
                    }
                }

                JObject jaddrExt;
                string addrExtErr;
                // On this path AddressExtension is mandatory. Without it the whole resolution
                // fails, even if coordinates were already set.
                if (!TryGetAddressExtension(docJson, out jaddrExt, out addrExtErr))
                {
                    fr.SetFailed(addrExtErr);
                    return fr;
                }
                // The null-conditional ToString leaves a field null when its key is absent, rather
                // than throwing.
                address.line1 = jaddrExt["ShipToStreet"]?.ToString();
                address.line2 = jaddrExt["ShipToBlock"]?.ToString();
                address.city = jaddrExt["ShipToCity"]?.ToString();
                address.postalCode = jaddrExt["ShipToZipCode"]?.ToString();
                address.region = jaddrExt["ShipToState"]?.ToString();
                address.country = jaddrExt["ShipToCountry"]?.ToString();

                // When enabled, parsable UDF coordinates overwrite any taken from the ship-to
                // record above. Values that fail decimal.TryParse leave the earlier values in
                // place.
                if (AvataxSettings.SendGeoCoordinatesInAllTrx == true)
                {
                    decimal sl;
                    if (jaddrExt["U_VALRABEX_LATS"] != null)
                    {
                        if (decimal.TryParse(jaddrExt["U_VALRABEX_LATS"].ToString(), out sl))
                            address.latitude = sl;
                    }

                    decimal sn;
                    if (jaddrExt["U_VALRABEX_LONS"] != null)
                    {
                        if (decimal.TryParse(jaddrExt["U_VALRABEX_LONS"].ToString(), out sn))
                            address.longitude = sn;
                    }
                }

                // The same document-level location code used by the UDF branch.
                if (docJson["U_VALRABEX_STLOCATION"] != null) address.locationCode = docJson["U_VALRABEX_STLOCATION"].ToString();

                // A non-empty entity use code on the address extension is trimmed and set on the
                // request; an empty one leaves req unchanged.
                if (jaddrExt["U_VALRABEX_ENTITYCODES"] != null)
                {
                    if (!string.IsNullOrEmpty(jaddrExt["U_VALRABEX_ENTITYCODES"].ToString()))
                        req.entityUseCode = jaddrExt["U_VALRABEX_ENTITYCODES"].ToString().Trim();
                }
                fr.SetSucceed(address);
                return fr;
            }
            catch (Exception err)
            {
                // The exception is logged and also returned in the failed result, so callers check
                // succeed rather than catching.
                Globals.LogError(err, true);
                fr.SetFailed(err);
                return fr;
            }
        }

        /// <summary>
        /// Adds up to three extra addresses to req.addresses. Each is attached only when its
        /// country is non-empty. The import and goods-place addresses are built here only when
        /// their settings are not line level. The fields are read with plain indexing, so a
        /// configured key missing from the JSON throws. The catch turns that into a failed result,
        /// and addresses attached before the throw remain on req.
        /// </summary>
        private static FunctionResult TaxRequestSetAdditionalAddresses
             (ref Avalara.AvaTax.RestClient.CreateTransactionModel req
             , SapAddress shipToAddress
             , JObject docJson)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                Avalara.AvaTax.RestClient.AddressLocationInfo poo = new Avalara.AvaTax.RestClient.AddressLocationInfo();
                // The point-of-order-origin fields are read without a presence check; if any of
                // the five keys is absent, the call fails.
                JToken jaddrExt = docJson["AddressExtension"];
                poo.line1 = jaddrExt["U_poolineS"].ToString();
                poo.city = jaddrExt["U_poocityS"].ToString();
                poo.postalCode = jaddrExt["U_poozipS"].ToString();
                poo.region = jaddrExt["U_poostateS"].ToString();
                poo.country = jaddrExt["U_pooctryS"].ToString();
                // An empty country is the test for "no point of order origin", so line and city
                // alone are never sent.
                if (!string.IsNullOrEmpty(poo.country)) req.addresses.pointOfOrderOrigin = poo;

                if (AvataxSettings.ImportAddressLineLevel == false)
                {
                    Avalara.AvaTax.RestClient.AddressLocationInfo import = new Avalara.AvaTax.RestClient.AddressLocationInfo();
                    // Each field is read only when its UDF name is configured. A configured name
                    // that is missing from the document throws and fails the call.
                    if (!string.IsNullOrEmpty(AvataxSettings.ImportAddressUdfLine)) import.line1 = docJson[AvataxSettings.ImportAddressUdfLine].ToString();
                    if (!string.IsNullOrEmpty(AvataxSettings.ImportAddressUdfCity)) import.city = docJson[AvataxSettings.ImportAddressUdfCity].ToString();
                    if (!string.IsNullOrEmpty(AvataxSettings.ImportAddressUdfState)) import.region = docJson[AvataxSettings.ImportAddressUdfState].ToString();
                    if (!string.IsNullOrEmpty(AvataxSettings.ImportAddressUdfZip)) import.postalCode = docJson[AvataxSettings.ImportAddressUdfZip].ToString();
                    if (!string.IsNullOrEmpty(AvataxSettings.ImportAddressUdfCountry)) import.country = docJson[AvataxSettings.ImportAddressUdfCountry].ToString();
                    if (!string.IsNullOrEmpty(import.country)) req.addresses.import = import;
                }

                if (AvataxSettings.GoodsPlaceOrServiceRenderedLineLevel == false)
                {
                    Avalara.AvaTax.RestClient.AddressLocationInfo gsr = new Avalara.AvaTax.RestClient.AddressLocationInfo();
                    // Same pattern as the import address, using the goods-place UDF settings.
                    if (!string.IsNullOrEmpty(AvataxSettings.GoodsPlaceOrServiceRenderedUdfLine)) gsr.line1 = docJson[AvataxSettings.GoodsPlaceOrServiceRenderedUdfLine].ToString();
                    if (!string.IsNullOrEmpty(AvataxSettings.GoodsPlaceOrServiceRenderedUdfCity)) gsr.city = docJson[AvataxSettings.GoodsPlaceOrServiceRenderedUdfCity].ToString();
                    if (!string.IsNullOrEmpty(AvataxSettings.GoodsPlaceOrServiceRenderedUdfState)) gsr.region = docJson[AvataxSettings.GoodsPlaceOrServiceRenderedUdfState].ToString();
                    if (!string.IsNullOrEmpty(AvataxSettings.GoodsPlaceOrServiceRenderedUdfZip)) gsr.postalCode = docJson[AvataxSettings.GoodsPlaceOrServiceRenderedUdfZip].ToString();
                    if (!string.IsNullOrEmpty(AvataxSettings.GoodsPlaceOrServiceRenderedUdfCountry)) gsr.country = docJson[AvataxSettings.GoodsPlaceOrServiceRenderedUdfCountry].ToString();
                    if (!string.IsNullOrEmpty(gsr.country)) req.addresses.goodsPlaceOrServiceRendered = gsr;
                }

                fr.SetSucceed();
                return fr;
            }
            catch (Exception err)
            {
                Globals.LogError(err, true);
                fr.SetFailed(err);
                return fr;
            }
        }
        /// <summary>
        /// Sums LineTotal over every document line. A missing LineTotal converts to zero. A missing
        /// or non-array DocumentLines makes Lines null; the loop then throws, and the error is
        /// logged with 0 returned.
        /// </summary>
        private static decimal DocumentTotalBeforeDiscountGet(JObject docJson)
        {
            decimal grossBeforedisc = 0;
            try
            {
                JArray Lines = docJson["DocumentLines"] as JArray;
                foreach (JToken item in Lines)
                    grossBeforedisc = grossBeforedisc + Convert.ToDecimal(item["LineTotal"]);
                return grossBeforedisc;
            }
            catch (Exception err)
            {
                Globals.LogError(err, true);
                return 0;
            }
        }

        /// <summary>
        /// Returns the down payment as a percentage of the sum of all line totals. For example, a
        /// DownPaymentAmount of 50 over lines of 100 and 150 gives 50 * 100 / 250 = 20. A zero
        /// total divides by zero, and the error is logged with zero returned.
        /// </summary>
        private static decimal DiscountDownPaymentGet(JObject docJson)
        {
            decimal grossBeforedisc = 0;
            try
            {
                JArray Lines = docJson["DocumentLines"] as JArray;
                foreach (JToken item in Lines)
                    grossBeforedisc = grossBeforedisc + Convert.ToDecimal(item["LineTotal"]);
                return Convert.ToDecimal(docJson["DownPaymentAmount"].ToString()) * 100 / grossBeforedisc;
            }
            catch (Exception err)
            {
                Globals.LogError(err, true);
                return decimal.Zero;
            }
        }

        /// <summary>
        /// Like DiscountDownPaymentGet, but leaves out lines whose ItemCode matches AvataxLineItem
        /// case-insensitively. The item code is trimmed, but the setting is not. For example, lines
        /// of 200 and an AvaTax line of 20 with a down payment of 50 give 50 * 100 / 200 = 25.
        /// </summary>
        private static decimal DiscountPercentDownPaymentGet(JObject docJson)
        {
            decimal grossBeforedisc = 0;
            try
            {
                JArray Lines = docJson["DocumentLines"] as JArray;
                foreach (JToken item in Lines)
                    if (item["ItemCode"].ToString().ToLower().Trim() != AvataxSettings.AvataxLineItem.ToLower())
                        grossBeforedisc = grossBeforedisc + Convert.ToDecimal(item["LineTotal"]);
                // An absent DownPaymentAmount throws at ToString, and this method then returns
                // zero through the catch.
                return Convert.ToDecimal(docJson["DownPaymentAmount"].ToString()) * 100 / grossBeforedisc;
            }
            catch (Exception err)
            {
                Globals.LogError(err, true);
                return decimal.Zero;
            }
        }

    }
}
