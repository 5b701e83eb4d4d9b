/*
 * Applies the retail delivery fee rules to a document open in a client form, reading a SapDocument
 * built from the form and writing the fee line straight into the form's item matrix.
 * RetailDeliveryFee checks the document type and mode, asks RetailDeliveryFeeApplies whether any
 * enabled state is involved, applies the UDF or Prompt mode, and then calls
 * RetailDeliveryFeeItemAdd. That last step changes the form itself and, when it creates a row,
 * reads the form again and replaces the caller's SapDocument through the ref parameter. Warehouse
 * locations are shared with TaxBizCustomProcesses through Cache.cachedWarehouses, so a location
 * fetched by either class is reused by the other.
 */
using System;
using System.Linq;

using Valrabex.AvataxLogic.Models;
using Valrabex.Common;

namespace Valrabex.AvataxLogic
{
    /// <summary>
    /// Class for custom processes working on the open document form
    /// </summary>
    public static class VisualCustomProcesses
    {
        #region RETAIL DELIVERY FEE
        /// <summary>
        /// Add a delivery fee line if needed depending on the items ship to addresses
        /// </summary>
        /// <param name="sapDoc">the current form sap functions</param>
        public static FunctionResult RetailDeliveryFee(ref SapDocument sapDoc, SAPbouiCOM.Form form)
        {
            FunctionResult result = new FunctionResult();

            try
            {
                // Service documents and Inactive mode return the fresh result without running the
                // check, so no RetVal is placed on it.
                if (sapDoc.IsService || AvataxSettings.RetailDeliveryFeeMode == Models.Enums.RetailDeliveryFeeModeType.Inactive)
                    return result;

                result = RetailDeliveryFeeApplies(sapDoc);
                if (!result.succeed)
                    return result;

                RetVal retval = (RetVal)result.returnObject;

                // No match returns the check's own result, whose RetVal has Result false and an
                // empty state name.
                if (!retval.Result)
                    return result;

                switch (AvataxSettings.RetailDeliveryFeeMode)
                {
                    case Models.Enums.RetailDeliveryFeeModeType.UDF:
                        // A missing UDF key is a failure; a value other than Y, in any case, ends
                        // with SetSucceed(false) and no change to the form.
                        if (!sapDoc.UDFs.ContainsKey(AvataxSettings.RetailDeliveryFeeUDF))
                        {
                            result.SetFailed($"Retail delivery fee set up to check UDF {AvataxSettings.RetailDeliveryFeeUDF}, but the UDF is not defined as a document header UDF");
                            return result;
                        }
                        if (sapDoc.UDFs[AvataxSettings.RetailDeliveryFeeUDF].ToString().ToUpper() != "Y")
                        { 
                            result.SetSucceed(false);
                            return result;
                        }
                        break;
                    case Models.Enums.RetailDeliveryFeeModeType.Prompt:
                        // Prompt mode asks only when no line carries the fee item, compared
                        // case-insensitively; an existing fee line is updated without asking. Any
                        // answer but Yes ends with SetSucceed(true), and without a connected
                        // company the line is added without asking. There is no flag here to skip
                        // the question.
                        if (sapDoc.Lines.Where(x => x.ItemCode.ToLower() == AvataxSettings.RetailDeliveryFeeItem.ToLower()).Count() == 0)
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

                // sapDoc is passed on by ref so a document re-read from the form reaches the
                // caller.
                result = RetailDeliveryFeeItemAdd(form, ref sapDoc, retval.Value);
                return result;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                result.SetFailed(ex);
                return result;
            }
        }

        //  In this function the sapDocument is considered COMPLETE, that is, all address and UDFs are on the document info
        public static FunctionResult RetailDeliveryFeeApplies(SapDocument sapDoc)
        {
            // Returns at the first source that names an enabled state, so the header ship-to wins
            // over the AIS UDF and both win over the lines. Unlike TaxBizCustomProcesses it does
            // not look for a fee line or a warehouse, and it relies on sapDoc already holding the
            // addresses and UDFs.
            FunctionResult result = new FunctionResult();
            SapAddress address;

            try
            {
                // Only the service flag is checked here, not the mode; RetailDeliveryFee filters
                // out Inactive before calling.
                if (sapDoc.IsService)
                {
                    result.SetSucceed(new RetVal() { Result = false, Value = "" });
                    return result;
                }

                if (AvataxSettings.RetailDeliveryFeeColoradoEnabled && sapDoc.ShipToAddress.State.ToUpper() == "CO")
                {
                    result.SetSucceed(new RetVal() { Result = true, Value = "Colorado" });
                    return result;
                }

                if (AvataxSettings.RetailDeliveryFeeMinnesotaEnabled && sapDoc.ShipToAddress.State.ToUpper() == "MN")
                {
                    result.SetSucceed(new RetVal() { Result = true, Value = "Minnesota" });
                    return result;
                }

                if (AvataxSettings.UseAISadd)
                {
                    // When AIS addresses are in use the U_AISState UDF must be present in the form
                    // data; its absence fails the check even if no state would have matched.
                    if (!sapDoc.UDFs.ContainsKey("U_AISState"))
                    {
                        result.SetFailed("AIS UDF U_AISState not found");
                        return result;
                    }

                    if (AvataxSettings.RetailDeliveryFeeColoradoEnabled && sapDoc.UDFs["U_AISState"].ToString().ToUpper() == "CO")
                    {
                        result.SetSucceed(new RetVal() { Result = true, Value = "Colorado" });
                        return result;
                    }
                    if (AvataxSettings.RetailDeliveryFeeMinnesotaEnabled && sapDoc.UDFs["U_AISState"].ToString().ToUpper() == "MN")
                    {
                        result.SetSucceed(new RetVal() { Result = true, Value = "Minnesota" });
                        return result;
                    }
                }

                // Only lines whose tax code equals the Avatax tax code, ignoring case, are
                // examined, so lines taxed any other way can never trigger the fee.
                foreach (SapDocumentLine sapLine in sapDoc.Lines.Where(x => x.TaxCode.ToLower() == AvataxSettings.AvataxTaxCode.ToLower()))
                {
                    switch (sapLine.ShippingType)
                    {
                        case "ADDRESS":
                            // ADDRESS lines without a ship-to code are skipped, and the address is
                            // always read from the business partner's ship-to list, with no lookup
                            // in a base document.
                            if (string.IsNullOrEmpty(sapLine.ShipToCode))
                                continue;

                            result = Data.ShipToGet(sapDoc.CardCode, sapLine.ShipToCode);
                            if (!result.succeed)
                                return result;

                            address = result.returnObject as SapAddress;
                            if (AvataxSettings.RetailDeliveryFeeColoradoEnabled && address.State.ToUpper() == "CO")
                            {
                                result.SetSucceed(new RetVal() { Result = true, Value = "Colorado" });
                                return result;
                            }
                            if (AvataxSettings.RetailDeliveryFeeMinnesotaEnabled && address.State.ToUpper() == "MN")
                            {
                                result.SetSucceed(new RetVal() { Result = true, Value = "Minnesota" });
                                return result;
                            }
                            break;
                        case "BRANCH":
                            // BRANCH lines look up the branch by the name stored on the line, not
                            // by the header branch.
                            result = Data.BranchAddressGetByName(sapLine.Branch);
                            if (!result.succeed)
                                return result;

                            var branchAddress = result.returnObject as Avalara.AvaTax.RestClient.AddressLocationInfo;
                            if (AvataxSettings.RetailDeliveryFeeColoradoEnabled && branchAddress.region.ToUpper() == "CO")
                            {
                                result.SetSucceed(new RetVal() { Result = true, Value = "Colorado" });
                                return result;
                            }
                            if (AvataxSettings.RetailDeliveryFeeMinnesotaEnabled && branchAddress.region.ToUpper() == "MN")
                            {
                                result.SetSucceed(new RetVal() { Result = true, Value = "Minnesota" });
                                return result;
                            }
                            break;
                        case "WAREHOUSE":
                            // Each warehouse code is fetched once and kept in the shared cache; a
                            // failed fetch returns that failure before anything is cached.
                            if (!Cache.cachedWarehouses.ContainsKey(sapLine.WhsCode))
                            {
                                result = Data.WhseAddressLocationGet(sapLine.WhsCode);
                                if (!result.succeed)
                                    return result;

                                Cache.cachedWarehouses.Add(sapLine.WhsCode, result.returnObject as Avalara.AvaTax.RestClient.AddressLocationInfo);
                            }

                            if (AvataxSettings.RetailDeliveryFeeColoradoEnabled && Cache.cachedWarehouses[sapLine.WhsCode].region.ToUpper() == "CO")
                            {
                                result.SetSucceed(new RetVal() { Result = true, Value = "Colorado" });
                                return result;
                            }
                            if (AvataxSettings.RetailDeliveryFeeMinnesotaEnabled && Cache.cachedWarehouses[sapLine.WhsCode].region.ToUpper() == "MN")
                            {
                                result.SetSucceed(new RetVal() { Result = true, Value = "Minnesota" });
                                return result;
                            }
                            break;
                        default:
                            break;
                    }
                }
                
                // No source named an enabled state.
                result.SetSucceed(new RetVal() { Result = false, Value = "" });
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
        /// Writes the fee line into the form's item matrix rather than into sapDoc. newRow is true
        /// when sapDoc already has a fee line, and that line's LineNum is then used as the matrix
        /// row. Otherwise the row is matrix.VisualRowCount, the item code is typed there first, and
        /// the form is read again afterwards.
        /// </summary>
        private static FunctionResult RetailDeliveryFeeItemAdd(SAPbouiCOM.Form form, ref SapDocument sapDoc, string state)
        {
            FunctionResult result = new FunctionResult();
            SAPbouiCOM.Matrix matrix = null;
            SAPbouiCOM.EditText values;
            int insertRow;
            bool newRow;

            try
            {
                // Select ITEM Tab
                if (form.PaneLevel != 1)
                    form.Items.Item("112").Click();

                // Get the matrix
                matrix = form.Items.Item("38").Specific as SAPbouiCOM.Matrix;

                // Case-insensitive match on the configured fee item; only the first such line is
                // used.
                var feeLine = sapDoc.Lines.Where(x => x.ItemCode.ToLower() == AvataxSettings.RetailDeliveryFeeItem.ToLower()).FirstOrDefault();
                if (feeLine != null)
                {
                    newRow = true;
                    insertRow = feeLine.LineNum;
                }
                else
                {
                    newRow = false;
                    insertRow = matrix.VisualRowCount;
                }

                if (Globals.SBOApplication != null)
                    Globals.SBOApplication.StatusBar.SetText($"Avatax. Including Retail Delivery Fee Item for {state} Ship-To address", SAPbouiCOM.BoMessageTime.bmt_Medium, SAPbouiCOM.BoStatusBarMessageType.smt_Warning);
                
                // The configuration check sits only in this branch, because an existing fee line
                // already carries the item code; the status text above is shown before it.
                if (!newRow)
                {
                    if (string.IsNullOrEmpty(AvataxSettings.RetailDeliveryFeeItem))
                    {
                        result.SetFailed("Retail Delivery Fee Item is not defined in Avatax Settings. You must configure the item");
                        return result;
                    }

                    // Add the item in the empty row at the end
                    try
                    {
                        // Any exception while writing the item code is reported as a disabled
                        // matrix and stops the method before other cells are touched.
                        values = matrix.Columns.Item("1").Cells.Item(insertRow).Specific as SAPbouiCOM.EditText;
                        values.Value = AvataxSettings.RetailDeliveryFeeItem;
                    }
                    catch (Exception)
                    {
                        result.SetFailed("Document matrix is disabled. Can't add retail delivery fee item");
                        return result;
                    }
                }

                // update the row with data
                try
                {
                    // Each cell write has its own empty catch, so one column that cannot be set
                    // does not stop the others; where the writes succeed the row ends with 1 in
                    // column 11 and 0 in columns 15, 14 and 21.
                    values = matrix.Columns.Item("11").Cells.Item(insertRow).Specific as SAPbouiCOM.EditText;
                    values.Value = "1";
                }
                catch (Exception) { }

                try
                {
                    values = matrix.Columns.Item("15").Cells.Item(insertRow).Specific as SAPbouiCOM.EditText;
                    values.Value = "0";
                }
                catch (Exception) { }

                try
                {
                    values = matrix.Columns.Item("14").Cells.Item(insertRow).Specific as SAPbouiCOM.EditText;
                    values.Value = "0";
                }
                catch (Exception) { }

                try
                {
                    values = matrix.Columns.Item("21").Cells.Item(insertRow).Specific as SAPbouiCOM.EditText;
                    values.Value = "0";
                }
                catch (Exception) { }

                if (!newRow)
                {
                    // Refresh all data in the SapDocument object
                    result = SapReadFormFunctions.ReadDocument(form);
                    if (!result.succeed)
                    {
                        result.SetFailed("Error reading form information from the form. " + result.error);
                        Globals.SBOApplication.StatusBar.SetText(result.error, SAPbouiCOM.BoMessageTime.bmt_Medium, SAPbouiCOM.BoStatusBarMessageType.smt_Error);
                        return result;
                    }
                    sapDoc = result.returnObject as SapDocument;
                }
                else
                {
                    // Update the amount in the SAP document for consistency
                    var fLine = sapDoc.Lines.Where(x => x.ItemCode.ToLower() == AvataxSettings.RetailDeliveryFeeItem.ToLower()).FirstOrDefault();
                    fLine.Amount = decimal.Zero;
                    fLine.UnitPriceWithTaxes = decimal.Zero;
                    fLine.Qty = decimal.One;
                }

                // After a re-read this is ReadDocument's result carrying the new SapDocument;
                // otherwise it is the result created at the start.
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
