/*
 * Builds the address parts of an AvaTax CreateTransactionModel from an SAP document's ship-to data
 * and user-defined fields (UDFs), steered by static AvataxSettings flags.
 * TaxRequestGetDestinationAddress tries destination sources in a fixed priority order and returns
 * the first that applies: AIS UDFs, document-level address UDFs, a drop-ship business partner's
 * default ship-to, and finally the document's own ship-to address.
 * TaxRequestSetAdditionalAddresses writes the point-of-order-origin, import and goods-place
 * addresses straight into the request's addresses. Both report through FunctionResult instead of
 * throwing; the destination builder puts its AddressLocationInfo in the result. Exceptions are
 * logged with Globals.LogError and turned into a failed result.
 */
using Valrabex.Common;
using Avalara.AvaTax.RestClient;
using System;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Valrabex.AvataxLogic
{
    public partial class VisualBiz
    {
        //build request functions

        //get the destination address to use in the tax request
        public static FunctionResult TaxRequestGetDestinationAddress(Models.SapDocument sapDoc, CreateTransactionModel req)
        {
            // Every exit path below marks res as either succeeded or failed before returning it,
            // including the catch block.
            var res = new FunctionResult();
            var destination = new AddressLocationInfo();

            try
            {

                // The AIS branch outranks every other setting. All six UDF keys must exist on the
                // document, and the first missing one ends the call with a failure that names it.
                // Only the presence of each key is checked; empty values are passed on as they
                // are.
                if (AvataxSettings.UseAISadd)
                {
                    if (!sapDoc.UDFs.ContainsKey("U_AISStreet"))
                    { res.SetFailed("AIS UDF U_AISStreet not found"); return res; }
                    if (!sapDoc.UDFs.ContainsKey("U_AISBlock"))
                    { res.SetFailed("AIS UDF U_AISBlock not found"); return res; }
                    if (!sapDoc.UDFs.ContainsKey("U_AISCity"))
                    { res.SetFailed("AIS UDF U_AISCity not found"); return res; }
                    if (!sapDoc.UDFs.ContainsKey("U_AISZip"))
                    { res.SetFailed("AIS UDF U_AISZip not found"); return res; }
                    if (!sapDoc.UDFs.ContainsKey("U_AISState"))
                    { res.SetFailed("AIS UDF U_AISState not found"); return res; }
                    if (!sapDoc.UDFs.ContainsKey("U_AISCntry"))
                    { res.SetFailed("AIS UDF U_AISCntry not found"); return res; }

                    destination.line1 = sapDoc.UDFs["U_AISStreet"];
                    destination.line2 = sapDoc.UDFs["U_AISBlock"];
                    destination.city = sapDoc.UDFs["U_AISCity"];
                    destination.postalCode = sapDoc.UDFs["U_AISZip"];
                    destination.region = sapDoc.UDFs["U_AISState"];
                    destination.country = sapDoc.UDFs["U_AISCntry"];
                    // The location code still comes from the document's ship-to location, even
                    // though the address parts come from the AIS UDFs.
                    destination.locationCode = sapDoc.ShipToLocation;
                    res.SetSucceed(destination);

                    return res;
                }


                // The header-level UDF address is used only when the line-level UDF option is off.
                // With line-level on, this whole branch is skipped and control falls through to
                // the drop-ship and ship-to sources.
                if (AvataxSettings.UseAddressFromUdf && !AvataxSettings.UseAddressFromUdfLineLevel)
                {
                    var shipToFromUdfAllow = false;
                    // With no flag UDF configured, the UDF address is always used. Otherwise the
                    // flag UDF must exist on the header, and a missing flag UDF is an error. Its
                    // trimmed value must also be non-empty; for example, a value of "  " trims to
                    // empty, so this branch is skipped.
                    if (string.IsNullOrEmpty(AvataxSettings.UseAddressFromUdfUdfFlag))
                        shipToFromUdfAllow = true;
                    else
                    {
                        string udfFlagValue;
                        if (!sapDoc.UDFs.TryGetValue(AvataxSettings.UseAddressFromUdfUdfFlag, out udfFlagValue))
                        {
                            res.SetFailed($"UseAddressFromUdfUdf. ShipTo from UDF. UDF '{AvataxSettings.UseAddressFromUdfUdfFlag}' not found at document level");
                            return res;
                        }
                        if (!string.IsNullOrEmpty(udfFlagValue?.Trim()))
                            shipToFromUdfAllow = true;
                    }

                    if (shipToFromUdfAllow)
                    {
                        // Each of the five address parts is checked in the same order: first that
                        // its UDF name is configured, then that the UDF exists on the header. The
                        // first failure returns; the values themselves may be empty.
                        if (string.IsNullOrWhiteSpace(AvataxSettings.AddressUdfLine))
                        {
                            res.SetFailed("ShipTo from UDF: Address line UDF is not configured in AvaTax settings.");
                            return res;
                        }

                        string udfAddressLineValue;
                        if (!sapDoc.UDFs.TryGetValue(AvataxSettings.AddressUdfLine, out udfAddressLineValue))
                        {
                            res.SetFailed($"ShipTo from UDF: UDF '{AvataxSettings.AddressUdfLine}' (line) was not found on the document header.");
                            return res;
                        }

                        if (string.IsNullOrWhiteSpace(AvataxSettings.AddressUdfCity))
                        {
                            res.SetFailed("ShipTo from UDF: Address city UDF is not configured in AvaTax settings.");
                            return res;
                        }

                        string udfAddressCityValue;
                        if (!sapDoc.UDFs.TryGetValue(AvataxSettings.AddressUdfCity, out udfAddressCityValue))
                        {
                            res.SetFailed($"ShipTo from UDF: UDF '{AvataxSettings.AddressUdfCity}' (city) was not found on the document header.");
                            return res;
                        }

                        if (string.IsNullOrWhiteSpace(AvataxSettings.AddressUdfZip))
                        {
                            res.SetFailed("ShipTo from UDF: Address zip UDF is not configured in AvaTax settings.");
                            return res;
                        }

                        string udfAddressZipValue;
                        if (!sapDoc.UDFs.TryGetValue(AvataxSettings.AddressUdfZip, out udfAddressZipValue))
                        {
                            res.SetFailed($"ShipTo from UDF: UDF '{AvataxSettings.AddressUdfZip}' (zip) was not found on the document header.");
                            return res;
                        }

                        if (string.IsNullOrWhiteSpace(AvataxSettings.AddressUdfState))
                        {
                            res.SetFailed("ShipTo from UDF: Address state UDF is not configured in AvaTax settings.");
                            return res;
                        }

                        string udfAddressStateValue;
                        if (!sapDoc.UDFs.TryGetValue(AvataxSettings.AddressUdfState, out udfAddressStateValue))
                        {
                            res.SetFailed($"ShipTo from UDF: UDF '{AvataxSettings.AddressUdfState}' (state) was not found on the document header.");
                            return res;
                        }

                        if (string.IsNullOrWhiteSpace(AvataxSettings.AddressUdfCountry))
                        {
                            res.SetFailed("ShipTo from UDF: Address country UDF is not configured in AvaTax settings.");
                            return res;
                        }

                        string udfAddressCountryValue;
                        if (!sapDoc.UDFs.TryGetValue(AvataxSettings.AddressUdfCountry, out udfAddressCountryValue))
                        {
                            res.SetFailed($"ShipTo from UDF: UDF '{AvataxSettings.AddressUdfCountry}' (country) was not found on the document header.");
                            return res;
                        }

                        // Unlike the AIS branch, this branch sets neither line2 nor locationCode,
                        // so both keep their defaults.
                        destination.line1 = udfAddressLineValue;
                        destination.city = udfAddressCityValue;
                        destination.postalCode = udfAddressZipValue;
                        destination.region = udfAddressStateValue;
                        destination.country = udfAddressCountryValue;
                        res.SetSucceed(destination);
                        return res;
                    }
                }

                // Drop ship needs the configured UDF to hold a business partner code. That
                // partner's default ship-to address, looked up through Data, becomes the
                // destination.
                if (AvataxSettings.UseDropShipBPAddress)
                {
                    if (string.IsNullOrWhiteSpace(AvataxSettings.DropShipBPUDF))
                    {
                        res.SetFailed("Drop ship from BP UDF: No BP UDF is configured in AvaTax settings. Set the drop ship business partner UDF in AvaTax configuration.");
                        return res;
                    }

                    string dropShipBpCode;
                    if (!sapDoc.UDFs.TryGetValue(AvataxSettings.DropShipBPUDF, out dropShipBpCode))
                    {
                        res.SetFailed($"Drop ship from BP UDF: UDF '{AvataxSettings.DropShipBPUDF}' was not found on the document header. Add this UDF to this document type or correct the field name in AvaTax settings.");
                        return res;
                    }

                    // The lookup's result replaces res, so a failure keeps the lookup's own state
                    // and only gets a prefixed message.
                    res = Data.BpDefaultShipToAddressGet(dropShipBpCode);
                    if (!res.succeed)
                    {
                        res.SetFailed("DropShip destination address error. " + res.error);
                        return res;
                    }
                    else
                    {
                        // The lookup's payload is re-wrapped as the success value. If it is not an
                        // AddressLocationInfo, the cast yields null and null becomes the returned
                        // address.
                        res.SetSucceed(res.returnObject as AddressLocationInfo);
                        return res;
                    }
                }

                // The exemption is set only on this fallback path; the earlier branches return
                // before it and never touch req. When req is null, the address is still built but
                // no exemption is applied.
                if (req != null)
                    if (AvataxSettings.ExemptionMode == AvataxSettings.ExemptionModeType.Sap)
                    {
                        if (sapDoc.ShipToAddress.Exempt)
                        {
                            // A number that differs from the empty string is copied as is. An
                            // empty one is replaced by a fixed placeholder text, so the request
                            // still carries an exemption number.
                            if (sapDoc.ShipToAddress.ExemptionNo != String.Empty)
                                req.exemptionNo = sapDoc.ShipToAddress.ExemptionNo;
                            else
                                req.exemptionNo = "ShipTo Exempt";
                        }
                    }

                // Coordinates are added either for every transaction when the setting asks for it,
                // or when the ship-to street and zip are both empty. In the second case, latitude
                // and longitude may be the only usable location data.
                if (AvataxSettings.SendGeoCoordinatesInAllTrx ||
                    ((string.IsNullOrEmpty(sapDoc.ShipToAddress.Street) &&
                    string.IsNullOrEmpty(sapDoc.ShipToAddress.ZipCode))))
                {
                    // Both coordinates must be non-zero. For example, latitude 0 with longitude
                    // -80 sends no coordinates at all. The street and zip below are still copied,
                    // even when empty.
                    if (sapDoc.ShipToAddress.Latitude != 0
                        && sapDoc.ShipToAddress.Longitude != 0)
                    {
                        destination.latitude = sapDoc.ShipToAddress.Latitude;
                        destination.longitude = sapDoc.ShipToAddress.Longitude;
                    }
                }

                destination.line1 = sapDoc.ShipToAddress.Street;
                destination.line2 = sapDoc.ShipToAddress.Block;
                destination.city = sapDoc.ShipToAddress.City;
                destination.postalCode = sapDoc.ShipToAddress.ZipCode;
                destination.region = sapDoc.ShipToAddress.State;
                destination.country = sapDoc.ShipToAddress.Country;

                // The location code is copied from the document whether or not coordinates were
                // added.
                destination.locationCode = sapDoc.ShipToLocation;

                res.SetSucceed(destination);
                return res;
            }
            catch (Exception ex)
            {
                // The exception is logged and also carried in the failed result, so callers see it
                // without a throw.
                Globals.LogError(ex, true);
                res.SetFailed(ex);
                return res;
            }
        }

        /// <summary>
        /// Each additional address is attached to the request only when its country is non-empty.
        /// An address built without a country is dropped in full, even if other parts were filled.
        /// Changes are made on req.addresses, so the caller reads the outcome from the request
        /// itself.
        /// </summary>
        private static FunctionResult TaxRequestSetAdditionalAddresses(ref CreateTransactionModel req, Models.SapDocument sapDoc)
        {
            var res = new FunctionResult();
            try
            {
                // The point-of-order-origin parts come from dedicated fields on the ship-to
                // address, not from UDFs.
                var pointOfOrderOriginAddress = new AddressLocationInfo();
                pointOfOrderOriginAddress.line1 = sapDoc.ShipToAddress.PointOfOrderOriginLine;
                pointOfOrderOriginAddress.city = sapDoc.ShipToAddress.PointOfOrderOriginCity;
                pointOfOrderOriginAddress.postalCode = sapDoc.ShipToAddress.PointOfOrderOriginZip;
                pointOfOrderOriginAddress.region = sapDoc.ShipToAddress.PointOfOrderOriginState;
                pointOfOrderOriginAddress.country = sapDoc.ShipToAddress.PointOfOrderOriginCountry;
                // Only the country decides whether this address is attached; empty line, city, zip
                // or state do not block it.
                if (!string.IsNullOrEmpty(pointOfOrderOriginAddress.country))
                    req.addresses.pointOfOrderOrigin = pointOfOrderOriginAddress;

                // The header-level import address is built only when the import address is not
                // handled per line. Each part is read from the UDF whose name is configured, and
                // parts with no configured UDF name stay unset.
                if (!AvataxSettings.ImportAddressLineLevel)
                {
                    var importAddress = new AddressLocationInfo();
                    // Unlike the destination builder, these reads use the indexer directly with no
                    // TryGetValue check, so any failure here ends in the catch block below.
                    if (!string.IsNullOrEmpty(AvataxSettings.ImportAddressUdfLine)) importAddress.line1 = sapDoc.UDFs[AvataxSettings.ImportAddressUdfLine];
                    if (!string.IsNullOrEmpty(AvataxSettings.ImportAddressUdfCity)) importAddress.city = sapDoc.UDFs[AvataxSettings.ImportAddressUdfCity];
                    if (!string.IsNullOrEmpty(AvataxSettings.ImportAddressUdfState)) importAddress.region = sapDoc.UDFs[AvataxSettings.ImportAddressUdfState];
                    if (!string.IsNullOrEmpty(AvataxSettings.ImportAddressUdfZip)) importAddress.postalCode = sapDoc.UDFs[AvataxSettings.ImportAddressUdfZip];
                    if (!string.IsNullOrEmpty(AvataxSettings.ImportAddressUdfCountry)) importAddress.country = sapDoc.UDFs[AvataxSettings.ImportAddressUdfCountry];
                    if (!string.IsNullOrEmpty(importAddress.country))
                        req.addresses.import = importAddress;
                }

                // The goods-place address follows the same pattern as the import address. It is
                // skipped entirely when it is configured at line level.
                if (!AvataxSettings.GoodsPlaceOrServiceRenderedLineLevel)
                {
                    var goodsPlaceOrServiceRendered = new AddressLocationInfo();
                    if (!string.IsNullOrEmpty(AvataxSettings.GoodsPlaceOrServiceRenderedUdfLine)) goodsPlaceOrServiceRendered.line1 = sapDoc.UDFs[AvataxSettings.GoodsPlaceOrServiceRenderedUdfLine];
                    if (!string.IsNullOrEmpty(AvataxSettings.GoodsPlaceOrServiceRenderedUdfCity)) goodsPlaceOrServiceRendered.city = sapDoc.UDFs[AvataxSettings.GoodsPlaceOrServiceRenderedUdfCity];
                    if (!string.IsNullOrEmpty(AvataxSettings.GoodsPlaceOrServiceRenderedUdfState)) goodsPlaceOrServiceRendered.region = sapDoc.UDFs[AvataxSettings.GoodsPlaceOrServiceRenderedUdfState];
                    if (!string.IsNullOrEmpty(AvataxSettings.GoodsPlaceOrServiceRenderedUdfZip)) goodsPlaceOrServiceRendered.postalCode = sapDoc.UDFs[AvataxSettings.GoodsPlaceOrServiceRenderedUdfZip];
                    if (!string.IsNullOrEmpty(AvataxSettings.GoodsPlaceOrServiceRenderedUdfCountry)) goodsPlaceOrServiceRendered.country = sapDoc.UDFs[AvataxSettings.GoodsPlaceOrServiceRenderedUdfCountry];
                    // The country again gates attachment: with no country UDF configured, this
                    // address is never added.
                    if (!string.IsNullOrEmpty(goodsPlaceOrServiceRendered.country))
                        req.addresses.goodsPlaceOrServiceRendered = goodsPlaceOrServiceRendered;
                }

                // Success carries no payload; the useful output is what was written into req.
                res.SetSucceed();
                return res;
            }
            catch (Exception ex)
            {
                // As in the destination builder, the exception is logged and also returned as a
                // failure. Any addresses already attached to req before the exception stay in
                // place.
                Globals.LogError(ex, true);
                res.SetFailed(ex);
                return res;
            }
        }


    }

}
