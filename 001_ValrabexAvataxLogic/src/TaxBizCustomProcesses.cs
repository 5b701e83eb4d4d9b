/*
 * Decides whether an item document handled through the DI API needs a retail delivery fee line
 * and, if so, adds or resets that line on the Documents object. RetailDeliveryFee is the entry
 * point. It calls RetailDeliveryFeeApplies, which reports the matched state name and, through out
 * parameters, the index of an existing fee line and a warehouse taken from the other lines. It
 * then applies the configured mode before handing those values to RetailDeliveryFeeItemAdd.
 * Outcomes travel in FunctionResult objects, with a RetVal carrying the match flag and the state
 * name. Warehouse locations fetched on the way are stored in the shared Cache.cachedWarehouses
 * dictionary and reused by later calls.
 */
using Valrabex.AvataxLogic.Models;
using static Valrabex.AvataxLogic.Models.Enums;
using Valrabex.Common;
using SAPbobsCOM;
using System;

namespace Valrabex.AvataxLogic
{
    /// <summary>
    /// Class for custom BUSINESS process functions.
    /// </summary>
    public static class TaxBizCustomProcesses
    {
        #region RETAIL DELIVERY FEE
        /// <summary>
        /// Runs the fee check and, depending on the mode, adds or resets the fee line; noPrompt
        /// makes Prompt mode skip the fee entirely instead of asking. When RetailDeliveryFeeApplies
        /// fails or finds no state, its own result is returned unchanged, so in the second case the
        /// caller gets the RetVal with Result false.
        /// </summary>
        public static FunctionResult RetailDeliveryFee(Documents doc, bool noPrompt)
        {
            FunctionResult result = new FunctionResult();

            try
            {
                int feeLineNum;
                string warehouse;

                result = RetailDeliveryFeeApplies(doc, out feeLineNum, out warehouse);
                if (!result.succeed)
                    return result;

                RetVal retval = (RetVal)result.returnObject;

                if (!retval.Result)
                    return result;

                switch (AvataxSettings.RetailDeliveryFeeMode)
                {
                    case RetailDeliveryFeeModeType.UDF:
                        // Reading the value once inside its own try turns any exception from an
                        // unknown header field into a descriptive failure instead of the generic
                        // handler below.
                        try
                        {
                            string UDFvalue = doc.UserFields.Fields.Item(AvataxSettings.RetailDeliveryFeeUDF).Value.ToString();
                        }
                        catch (Exception)
                        {
                            result.SetFailed($"Configured Retail Delivery Fee UDF to check UDF is {AvataxSettings.RetailDeliveryFeeUDF}, but the UDF is not defined as a document header UDF");
                            return result;
                        }

                        // Only Y, in either case, lets the fee proceed; any other value, including
                        // an empty one, ends with SetSucceed(false) and leaves the document
                        // untouched.
                        if (doc.UserFields.Fields.Item(AvataxSettings.RetailDeliveryFeeUDF).Value.ToString().ToUpper() != "Y")
                        {
                            result.SetSucceed(false);
                            return result;
                        }
                        break;
                    case RetailDeliveryFeeModeType.Prompt:
                        // With noPrompt set, Prompt mode never changes the document, not even an
                        // existing fee line.
                        if (noPrompt)
                        {
                            result.SetSucceed(false);
                            return result;
                        }
                        // The question is asked only when no fee line exists yet; an existing line
                        // is reset without asking. Answering anything but Yes ends with
                        // SetSucceed(true) and no change, and without a connected company no
                        // question is asked and the line is added.
                        if (feeLineNum < 0)
                        {
                            if (Globals.SBOCompany != null)
                            {
                                if (Globals.SBOApplication.MessageBox($"Avatax. Shipping to {retval.Value}. Add the Retail Delivery Fee Item to the document?", 1, "Yes", "No") != 1)
                                {
                                    result.SetSucceed(true);
                                    return result;
                                }
                            }
                        }
                        break;
                }

                // Reached for UDF mode with Y, Prompt mode with a Yes, an existing fee line or no
                // company, and any mode other than UDF or Prompt.
                result = RetailDeliveryFeeItemAdd(doc, feeLineNum, warehouse, retval.Value);
                return result;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                result.SetFailed(ex);
                return result;
            }
        }
        /// <summary>
        /// Reports whether the shipment goes to an enabled state, Colorado or Minnesota, and in the
        /// same pass locates the fee line and a default warehouse. The out parameters are set
        /// before the try, so a caller sees -1 and an empty warehouse if the method fails before
        /// the line scan.
        /// </summary>
        public static FunctionResult RetailDeliveryFeeApplies(Documents doc, out int feeLineNum, out string warehouse)
        {
            FunctionResult result = new FunctionResult();
            SapAddress address;
            bool retVal = false;
            string retState = "";
            feeLineNum = -1;
            warehouse = "";

            try
            {
                // Service documents and Inactive mode report no match, leaving the out parameters
                // at -1 and empty, so no fee line or warehouse is reported.
                if (doc.DocType != BoDocumentTypes.dDocument_Items || AvataxSettings.RetailDeliveryFeeMode == RetailDeliveryFeeModeType.Inactive)
                {
                    result.SetSucceed(new RetVal() { Result = false, Value = "" });
                    return result;
                }

                // State codes are compared upper-cased, so co and CO both match Colorado; a state
                // whose setting is off is never matched.
                if (AvataxSettings.RetailDeliveryFeeColoradoEnabled && doc.AddressExtension.ShipToState.ToString().ToUpper() == "CO")
                {
                    retVal = true;
                    retState = "Colorado";
                }

                if (AvataxSettings.RetailDeliveryFeeMinnesotaEnabled && doc.AddressExtension.ShipToState.ToString().ToUpper() == "MN")
                {
                    retVal = true;
                    retState = "Minnesota";
                }

                // The AIS state field overrides everything, including a header match found above;
                // the lines are still scanned for the fee line and the warehouse.
                if (AvataxSettings.UseAISadd)
                {
                    if (AvataxSettings.RetailDeliveryFeeColoradoEnabled && doc.UserFields.Fields.Item("U_AISState").Value.ToString().ToUpper() == "CO")
                    {
                        retVal = true;
                        retState = "Colorado";
                    }
                    if (AvataxSettings.RetailDeliveryFeeMinnesotaEnabled && doc.UserFields.Fields.Item("U_AISState").Value.ToString().ToUpper() == "MN")
                    {
                        retVal = true;
                        retState = "Minnesota";
                    }
                }

                // Every line is visited even after a match, because the fee line and the warehouse
                // must still be found.
                for (int i = 0; i < doc.Lines.Count; i++)
                {
                    // Get the delivery fee line (if any) and the default warehouse
                    doc.Lines.SetCurrentLine(i);

                    // Only the first line with the fee item code, compared case-insensitively,
                    // becomes feeLineNum. The warehouse comes from the first line that is not that
                    // fee line; e.g. lines [fee, A in W2, B in W3] give feeLineNum 0 and warehouse
                    // W2. A second fee line can still supply the warehouse if no other line came
                    // before it.
                    if (feeLineNum < 0 && AvataxSettings.RetailDeliveryFeeItem.ToLower() == doc.Lines.ItemCode.ToLower())
                        feeLineNum = i;
                    else
                    {
                        if (string.IsNullOrEmpty(warehouse))
                            warehouse = doc.Lines.WarehouseCode;
                    }

                    // Line addresses are read only until some source has matched; after that the
                    // remaining lines are scanned just for the fee line and warehouse. The ship
                    // type comes from a line UDF, trimmed and upper-cased, and values other than
                    // the three cases below are ignored.
                    if (!retVal)
                    {
                        // A destination address is required if no STATE differences are found
                        switch (doc.Lines.UserFields.Fields.Item("U_VALRABEX_SHPTYPE").Value.ToString().Trim().ToUpper())
                        {
                            case "ADDRESS":
                                // Lines without a ship-to code are skipped. A line copied from a
                                // base document (BaseEntry above zero) takes its address from that
                                // document, otherwise from the business partner's ship-to list; a
                                // failed lookup aborts the whole check with that failure.
                                if (!string.IsNullOrEmpty(doc.Lines.ShipToCode))
                                {
                                    // Look for the ship to address
                                    if (doc.Lines.BaseEntry > 0)
                                    {
                                        result = Data.ShipToFromBPBaseDocument(doc.Lines.BaseEntry, doc.Lines.BaseType, doc.Lines.ShipToCode);
                                        if (!result.succeed)
                                            return result;
                                    }
                                    else
                                    {
                                        result = Data.ShipToGet(doc.CardCode, doc.Lines.ShipToCode);
                                        if (!result.succeed)
                                            return result;
                                    }

                                    address = result.returnObject as SapAddress;
                                    if (AvataxSettings.RetailDeliveryFeeColoradoEnabled && address.State.ToUpper() == "CO")
                                    {
                                        retVal = true;
                                        retState = "Colorado";
                                    }
                                    if (AvataxSettings.RetailDeliveryFeeMinnesotaEnabled && address.State.ToUpper() == "MN")
                                    {
                                        retVal = true;
                                        retState = "Minnesota";
                                    }
                                }
                                break;
                            case "BRANCH":
                                // BRANCH lines all use the document's header branch, so every such
                                // line repeats the same lookup.
                                result = Data.BranchAddressGetById(doc.BPL_IDAssignedToInvoice);
                                if (!result.succeed)
                                    return result;

                                var branchAddress = result.returnObject as Avalara.AvaTax.RestClient.AddressLocationInfo;
                                if (AvataxSettings.RetailDeliveryFeeColoradoEnabled && branchAddress.region.ToUpper() == "CO")
                                {
                                    retVal = true;
                                    retState = "Colorado";
                                }
                                if (AvataxSettings.RetailDeliveryFeeMinnesotaEnabled && branchAddress.region.ToUpper() == "MN")
                                {
                                    retVal = true;
                                    retState = "Minnesota";
                                }
                                break;
                            case "WAREHOUSE":
                                // Warehouse locations are fetched once per code and kept in the
                                // shared cache for later lines and calls; a failed fetch returns
                                // before anything is cached.
                                if (!Cache.cachedWarehouses.ContainsKey(doc.Lines.WarehouseCode))
                                {
                                    // Try to find the warehouse address in the business partner company address
                                    result = Data.WhseAddressLocationGet(doc.Lines.WarehouseCode);
                                    if (!result.succeed)
                                        return result;
                                    Cache.cachedWarehouses.Add(doc.Lines.WarehouseCode, result.returnObject as Avalara.AvaTax.RestClient.AddressLocationInfo);
                                }

                                if (AvataxSettings.RetailDeliveryFeeColoradoEnabled && Cache.cachedWarehouses[doc.Lines.WarehouseCode].region.ToUpper() == "CO")
                                {
                                    retVal = true;
                                    retState = "Colorado";
                                }
                                if (AvataxSettings.RetailDeliveryFeeMinnesotaEnabled && Cache.cachedWarehouses[doc.Lines.WarehouseCode].region.ToUpper() == "MN")
                                {
                                    retVal = true;
                                    retState = "Minnesota";
                                }
                                break;
                            default:
                                break;
                        }
                    }
                }
                // Result is false and Value is empty if no source gave an enabled state.
                result.SetSucceed(new RetVal() { Result = retVal, Value = retState });
                return result;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                result.SetFailed(ex);
                return result;
            }
        }
        /// <summary>
        /// Adds the fee item as a new line, or moves to the existing fee line, and sets it to one
        /// unit at zero price, zero discount and zero total, with the Avatax tax code, taxable, in
        /// the warehouse passed in (empty when no other line supplied one). Only the in-memory
        /// Documents object changes; nothing is saved here.
        /// </summary>
        private static FunctionResult RetailDeliveryFeeItemAdd(Documents doc, int feeLineNum, string warehouse, string state)
        {
            FunctionResult result = new FunctionResult();

            try
            {
                // The configured item is required even when an existing fee line is reused.
                if (string.IsNullOrEmpty(AvataxSettings.RetailDeliveryFeeItem))
                {
                    result.SetFailed("Retail Delivery Fee Item is not defined in Avatax Settings. You must configure the item");
                    return result;
                }

                if (feeLineNum < 0)
                {
                    // In the DI API, Lines.Add appends a line and makes it current, so the setters
                    // below apply to the new line.
                    doc.Lines.Add();
                    doc.Lines.ItemCode = AvataxSettings.RetailDeliveryFeeItem;
                }
                else
                    doc.Lines.SetCurrentLine(feeLineNum);

                doc.Lines.Quantity = 1;
                doc.Lines.Price = 0;
                doc.Lines.DiscountPercent = 0;
                doc.Lines.LineTotal = 0;
                doc.Lines.TaxCode = AvataxSettings.AvataxTaxCode;
                doc.Lines.TaxLiable = BoYesNoEnum.tYES;
                doc.Lines.WarehouseCode = warehouse;

                // The status bar message appears only when a UI application is attached, so the
                // method also runs without the client.
                if (Globals.SBOApplication != null)
                    Globals.SBOApplication.StatusBar.SetText($"Avatax. Including Retail Delivery Fee Item for {state} Ship-To address", SAPbouiCOM.BoMessageTime.bmt_Medium, SAPbouiCOM.BoStatusBarMessageType.smt_Warning);

                // The result returned is the one created at the start; no success value is set on
                // it here.
                return result;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                result.SetFailed(ex);
                return result;
            }
        }
        #endregion
    }
}
