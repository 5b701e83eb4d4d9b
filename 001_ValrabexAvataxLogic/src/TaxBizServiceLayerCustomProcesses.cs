/*
 * Decides whether a Service Layer document JSON ships to Colorado or Minnesota and, if so, adds or
 * resets a retail delivery fee line in it. RetailDeliveryFee is the entry point. It calls
 * RetailDeliveryFeeApplies, which returns a RetVal in returnObject: Result says whether the fee
 * applies and Value names the state. The configured mode (UDF or Prompt) can then veto the fee.
 * After that, RetailFeeItemAdd edits the document's DocumentLines array in place. Lookups follow a
 * fixed order: header ShipToState, then U_AISState, then each line by its shipping type. The first
 * match wins, and Colorado is tested before Minnesota at each step.
 */
using Valrabex.AvataxLogic.Models;
using static Valrabex.AvataxLogic.Models.Enums;
using Valrabex.Common;
using Avalara.AvaTax.RestClient;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Valrabex.AvataxLogic
{
    public static class TaxBizServiceLayerCustomProcesses
    {
        /// <summary>
        /// On success, returnObject is the modified docJson only when a fee line was added or
        /// reset. Every other success path returns without touching the document. noPrompt lets a
        /// caller without a user skip Prompt mode, which then returns without a fee.
        /// </summary>
        public static async Task<FunctionResult> RetailDeliveryFee(JObject docJson, BusinessPartnerModel businessPartner, bool noPrompt)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                // A lookup failure is passed straight back, and a negative RetVal ends the call
                // with the document unchanged.
                fr = await RetailDeliveryFeeApplies(docJson, businessPartner);
                if (!fr.succeed) return fr;
                RetVal ret = (RetVal)fr.returnObject;
                if (!ret.Result) return fr;

                // There is no default case. A mode other than UDF or Prompt falls through to
                // RetailFeeItemAdd with no further check (Inactive was already turned away by
                // RetailDeliveryFeeApplies).
                switch (AvataxSettings.RetailDeliveryFeeMode)
                {
                    case RetailDeliveryFeeModeType.UDF:
                        // This block only probes that the configured UDF exists on the header. A
                        // missing key makes the JObject indexer yield null, so ToString throws and
                        // the clearer configuration error is returned.
                        try
                        {
                            string udfVal = docJson[AvataxSettings.RetailDeliveryFeeUDF].ToString();
                        }
                        catch (Exception)
                        {
                            fr.SetFailed($"Retail Delivery Fee UDF configured is {AvataxSettings.RetailDeliveryFeeUDF}, but the UDF is not defined as a document header UDF");
                            return fr;
                        }

                        // Only "Y", in any case, keeps the fee. Any other value, including an
                        // empty one, returns success with the document untouched.
                        if (docJson[AvataxSettings.RetailDeliveryFeeUDF].ToString().ToUpper() != "Y")
                        {
                            fr.SetSucceed(false);
                            return fr;
                        }
                        break;

                    case RetailDeliveryFeeModeType.Prompt:
                        // With noPrompt set, Prompt mode never adds the fee, because it cannot
                        // ask.
                        if (noPrompt) {
                            fr.SetSucceed(false);
                            return fr;
                        }
                        // MessageBox returns the 1-based index of the chosen button, so anything
                        // but 1 ("Yes") declines the fee and returns without changing the
                        // document.
                        if(Globals.SBOCompany != null)
                            if(Globals.SBOApplication.MessageBox($"Avatax. Shipping to {ret.Value}. Add the Retail Delivery Fee Item to the document?", 1, "Yes", "No", "") != 1)
                            {
                                fr.SetSucceed(true);
                                return fr;
                            }
                        break;
                }
                // ret.Value, for example "Colorado", is used only for the status bar text.
                fr = RetailFeeItemAdd(docJson, ret.Value);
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
        /// Each path returns a RetVal such as { Result = true, Value = "Minnesota" }. Data lookups
        /// through DataServiceLayer run only when the header checks have not matched. A lookup
        /// failure returns that failed result, not a RetVal.
        /// </summary>
        private static async Task<FunctionResult> RetailDeliveryFeeApplies(JObject docJson, BusinessPartnerModel businessPartner)
        {
            FunctionResult fr = new FunctionResult();

            var docAddresses = new List<DocumentSapAddressesModel>();
            
            try
            {
                // Service documents and Inactive mode never take the fee.
                if (docJson["DocType"].ToString() != "dDocument_Items" || AvataxSettings.RetailDeliveryFeeMode == RetailDeliveryFeeModeType.Inactive)
                {
                    fr.SetSucceed(new RetVal() { Result = false, Value = "" });
                    return fr;
                }

                // The header ship-to state is checked first. A missing AddressExtension or
                // ShipToState throws here and turns into a failed result through the catch.
                if (AvataxSettings.RetailDeliveryFeeColoradoEnabled && docJson["AddressExtension"]["ShipToState"].ToString().ToUpper() == "CO")
                {
                    fr.SetSucceed(new RetVal() { Result = true, Value = "Colorado" });
                    return fr;
                }

                if (AvataxSettings.RetailDeliveryFeeMinnesotaEnabled && docJson["AddressExtension"]["ShipToState"].ToString().ToUpper() == "MN")
                {
                    fr.SetSucceed(new RetVal() { Result = true, Value = "Minnesota" });
                    return fr;
                }

                // U_AISState is consulted only when UseAISadd is on, and it is null-checked
                // because the field may be absent.
                if (AvataxSettings.UseAISadd)
                {
                    if (AvataxSettings.RetailDeliveryFeeColoradoEnabled && docJson["U_AISState"] != null && docJson["U_AISState"].ToString().ToUpper() == "CO")
                    {
                        fr.SetSucceed(new RetVal() { Result = true, Value = "Colorado" });
                        return fr;
                    }

                    if (AvataxSettings.RetailDeliveryFeeMinnesotaEnabled && docJson["U_AISState"] != null && docJson["U_AISState"].ToString().ToUpper() == "MN")
                    {
                        fr.SetSucceed(new RetVal() { Result = true, Value = "Minnesota" });
                        return fr;
                    }
                }

                // Lines are checked in order, and the first line whose resolved state is enabled
                // decides the result.
                var lines = docJson["DocumentLines"] as JArray;
                foreach (JToken line in lines)
                {
                    string udfVal = "";
                    int baseEntry = 0;
                    // A missing U_VALRABEX_SHPTYPE throws. Values other than ADDRESS, BRANCH or
                    // WAREHOUSE (for example "DOCUMENT") match no case, so the line is skipped.
                    switch (line["U_VALRABEX_SHPTYPE"].ToString().Trim().ToUpper())
                    {
                        case "ADDRESS":
                            if (string.IsNullOrEmpty(line["ShipToCode"].ToString())) continue;

                            // A line with a numeric BaseEntry takes its ship-to from the base
                            // document's addresses. These are fetched once per DocEntry and
                            // BaseType pair and cached in docAddresses. Three lines copied from
                            // the same base document cost one service call.
                            if (line["BaseEntry"] != null && int.TryParse(line["BaseEntry"].ToString(), out baseEntry))
                            {
                                //Has to pull document addresses
                                var findDocAddress = docAddresses.Where(x => x.DocEntry == baseEntry && x.ObjType == Convert.ToInt32(line["BaseType"].ToString()));
                                if (findDocAddress.Count() == 0)
                                {
                                    fr = await DataServiceLayer.ShipToFromBPBaseDocument(baseEntry, Convert.ToInt32(line["BaseType"].ToString()));
                                    if (!fr.succeed) return fr;
                                    docAddresses.Add(new DocumentSapAddressesModel { Addresses = fr.returnObject as List<SapAddress>, DocEntry = baseEntry, ObjType = Convert.ToInt32(line["BaseType"].ToString()) });
                                }

                                // findDocAddress is a deferred query, so evaluating it here
                                // re-runs the filter and finds the entry added just above. An
                                // address name not found on the base document skips the line.
                                var sapAddress = findDocAddress.FirstOrDefault().Addresses
                                                               .Where(x => x.AddressType == SapAddress.AddressTypeEnum.ShipTo && x.AddressName == line["ShipToCode"].ToString())
                                                               .FirstOrDefault();
                                if (sapAddress == null) continue;

                                if(AvataxSettings.RetailDeliveryFeeColoradoEnabled && sapAddress.State.ToUpper() == "CO")
                                {
                                    fr.SetSucceed(new RetVal() { Result = true, Value = "Colorado" });
                                    return fr;
                                }
                                if (AvataxSettings.RetailDeliveryFeeMinnesotaEnabled && sapAddress.State.ToUpper() == "MN")
                                {
                                    fr.SetSucceed(new RetVal() { Result = true, Value = "Minnesota" });
                                    return fr;
                                }
                            }
                            else
                            {
                                // Without a usable BaseEntry, the ShipToCode is matched by name
                                // against the business partner's own addresses. The first match's
                                // State is tested, and a name with no match skips the line.
                                if (businessPartner.BPAddresses.Where(x => x.AddressName == line["ShipToCode"].ToString()).Count() > 0)
                                {
                                    if (AvataxSettings.RetailDeliveryFeeColoradoEnabled && businessPartner.BPAddresses.Where(x => x.AddressName == line["ShipToCode"].ToString()).FirstOrDefault().State.ToUpper() == "CO")
                                    {
                                        fr.SetSucceed(new RetVal() { Result = true, Value = "Colorado" });
                                        return fr;
                                    }
                                    else if (AvataxSettings.RetailDeliveryFeeMinnesotaEnabled && businessPartner.BPAddresses.Where(x => x.AddressName == line["ShipToCode"].ToString()).FirstOrDefault().State.ToUpper() == "MN")
                                    {
                                        fr.SetSucceed(new RetVal() { Result = true, Value = "Minnesota" });
                                        return fr;
                                    }
                                }
                            }
                            break;

                        case "BRANCH":
                            // BRANCH lines use the branch set on the header. Without
                            // BPL_IDAssignedToInvoice the line is skipped, and each BRANCH line
                            // fetches the branch address again.
                            if (!docJson.ContainsKey("BPL_IDAssignedToInvoice")) continue;

                            fr = await DataServiceLayer.BranchAddressGetById(Convert.ToInt32(docJson["BPL_IDAssignedToInvoice"].ToString()));
                            if (!fr.succeed) return fr;
                            var branchAddress = fr.returnObject as AddressLocationInfo;
                            if (AvataxSettings.RetailDeliveryFeeColoradoEnabled && branchAddress.region.ToUpper() == "CO")
                            {
                                fr.SetSucceed(new RetVal() { Result = true, Value = "Colorado" });
                                return fr;
                            }
                            if (AvataxSettings.RetailDeliveryFeeMinnesotaEnabled && branchAddress.region.ToUpper() == "MN")
                            {
                                fr.SetSucceed(new RetVal() { Result = true, Value = "Minnesota" });
                                return fr;
                            }
                            break;

                        case "WAREHOUSE":
                            // WAREHOUSE lines resolve the state from that line's own
                            // WarehouseCode, so lines from different warehouses can give different
                            // answers.
                            fr = await DataServiceLayer.WhseAddressLocationGet(line["WarehouseCode"].ToString());
                            if (!fr.succeed) return fr;

                            var whseAddress = fr.returnObject as AddressLocationInfo;
                            if (AvataxSettings.RetailDeliveryFeeColoradoEnabled && whseAddress.region.ToUpper() == "CO")
                            {
                                fr.SetSucceed(new RetVal() { Result = true, Value = "Colorado" });
                                return fr;
                            }
                            if (AvataxSettings.RetailDeliveryFeeMinnesotaEnabled && whseAddress.region.ToUpper() == "MN")
                            {
                                fr.SetSucceed(new RetVal() { Result = true, Value = "Minnesota" });
                                return fr;
                            }
                            break;
                    }
                }

                fr.SetSucceed(new RetVal() { Result = false, Value = "" });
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
        /// The item code must be configured, or the call fails before touching the document.
        /// Because lines is the document's own JArray, adding or editing a line changes docJson
        /// directly.
        /// </summary>
        private static FunctionResult RetailFeeItemAdd(JObject docJson, string state)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                if (string.IsNullOrEmpty(AvataxSettings.RetailDeliveryFeeItem))
                {
                    fr.SetFailed("Retail Delivery Fee Item is not defined in Avatax Settings. You must configure the item");
                    return fr;
                }

                var lines = docJson["DocumentLines"] as JArray;
                // Item codes are compared case-insensitively, so an existing fee line in any case
                // is reused and not duplicated.
                var retFeeLineCount = lines.Where(x => x["ItemCode"].ToString().ToLower() == AvataxSettings.RetailDeliveryFeeItem.ToLower());
                bool retFeeLineExists = retFeeLineCount.Count() > 0;

                if (!retFeeLineExists)
                {
                    //We Add the Retail Delivery Fee Item
                    JObject retFeeLine = new JObject();
                    retFeeLine.Add("ItemCode", (JToken)AvataxSettings.RetailDeliveryFeeItem);
                    retFeeLine.Add("ItemDescription", (JToken)AvataxSettings.RetailDeliveryFeeItem);
                    // The new line number is one past the highest existing LineNum: with 0, 1 and
                    // 4 present, the fee line gets 5. An empty DocumentLines array makes Max
                    // throw, which ends in a failed result.
                    retFeeLine.Add("LineNum", (JToken)(lines.Max(x => Convert.ToInt32(x["LineNum"])) + 1));
                    retFeeLine.Add("Quantity", (JToken)(1));
                    retFeeLine.Add("LineTotal", (JToken)(0));
                    retFeeLine.Add("TaxCode", (JToken)AvataxSettings.AvataxTaxCode);
                    // The fee line takes the warehouse of the first document line.
                    retFeeLine.Add("WarehouseCode", lines.FirstOrDefault()["WarehouseCode"]);
                    retFeeLine.Add("TaxLiable", (JToken)("tYES"));
                    retFeeLine.Add("UoMCode", (JToken)("Manual"));
                    retFeeLine.Add("U_VALRABEX_SHPTYPE", (JToken)"Document");
                    retFeeLine.Add("U_VALRABEX_TAXCODOVER", (JToken)"");
                    retFeeLine.Add("DocumentLineAdditionalExpenses", (JToken)(new JArray()));
                    lines.Add((JToken)retFeeLine);
                }
                else
                {
                    // When several lines carry the fee item, only the first is reset to a zero
                    // total and the configured tax code.
                    JToken retFeeLine = retFeeLineCount.FirstOrDefault();
                    retFeeLine["LineTotal"] = 0;
                    retFeeLine["TaxCode"] = AvataxSettings.AvataxTaxCode;
                }

                if (Globals.SBOApplication != null) Globals.SBOApplication.StatusBar.SetText($"Avatax. Including Retail Fee Item for {state} Ship-To address", SAPbouiCOM.BoMessageTime.bmt_Medium, SAPbouiCOM.BoStatusBarMessageType.smt_Warning);

                // The same docJson object is returned, now holding the added or reset fee line.
                fr.SetSucceed(docJson);
                return fr;

            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                fr.SetFailed(ex);
                return fr;
            }

        }


    }
}
