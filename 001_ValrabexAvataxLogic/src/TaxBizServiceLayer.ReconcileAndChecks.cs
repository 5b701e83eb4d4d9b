/*
 * Reconciles SAP Business One documents with AvaTax through the Service Layer and holds the checks
 * run before tax calculation. ReconcileDocument and AdjustDocument follow the same path: load the
 * business partner, get tax from AvaTax, optionally write the tax onto the document JSON, then
 * PATCH the document to an endpoint chosen from its BoObjectTypes. ReconcileDocument recalculates
 * tax, while AdjustDocument adjusts the existing AvaTax transaction. Only ReconcileDocument can
 * then post a journal entry for the tax and link it back through DocumentReferences.
 * ApplyDownPaymentsToZeroBalance builds, but does not send, a patch that draws more from open down
 * payments to use up the document total. Each method reports problems through a FunctionResult,
 * and exceptions are logged with Globals.LogError.
 */
using Avalara.AvaTax.RestClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SAPbobsCOM;
using System;
using System.Threading.Tasks;
using Valrabex.Common;
using Valrabex.AvataxLogic.Models;
using System.Collections.Generic;
using Valrabex.ServiceLayer;
using System.Linq;

namespace Valrabex.AvataxLogic
{
    public static partial class TaxBizServiceLayer
    {

        /// <summary>
        /// Returns a patch object rather than sending it. The patch is built from
        /// LightUpdateJsonGet plus the adjusted DownPaymentsToDraw and trimmed installments.
        /// Example: DocTotal 100, first detail open 60 with AmountToDraw 20 gives 40 available, so
        /// 40 is added and 60 remains; a second detail with 80 available then gets 60, leaving 0.
        /// </summary>
        private static async Task<FunctionResult> ApplyDownPaymentsToZeroBalance(string objectEndpoint, int docEntry)
        {
            FunctionResult fr = new FunctionResult();

            fr.SetSucceed(null);
            try
            {
                Error.DebugLog($@"Entering {nameof(ApplyDownPaymentsToZeroBalance)}");

                // The document is read back from the Service Layer so draw amounts come from the
                // stored state, not from a form in progress.
                fr = await Methods.Get(AvataxSettings.ServiceLayerSett, Globals.serviceLayerSession, $"{objectEndpoint}({docEntry})");
                if (!fr.succeed) return fr;

                JObject docJson = JObject.Parse(fr.returnObject.ToString());
                
                Error.DebugLog("Doc is now");
                Error.DebugLog(docJson.ToString());

                decimal docTotal = Convert.ToDecimal(docJson["DocTotal"]);
                double docTotalFc = Convert.ToDouble(docJson["DocTotalFc"]);

                // With nothing left to cover, success is returned with a null return object, so no
                // patch is built.
                if (docTotal <= 0)
                {
                    fr.SetSucceed(null);
                    return fr;
                }

                JArray dpToDrawArray = docJson["DownPaymentsToDraw"] as JArray;
                
                foreach (var dpToDraw in dpToDrawArray.ToList()) // break down payment
                {
                    JArray dpToDrawDetailsArray = dpToDraw["DownPaymentsToDrawDetails"] as JArray;

                    // Only "ltDocument" details take part. ToList fixes the set before the loop,
                    // and the loop then edits values inside these same tokens.
                    foreach (var dpDetail in dpToDrawDetailsArray.Where(x => x["LineType"].ToString().Trim() == "ltDocument").ToList())
                    {
                        if (docTotal < 0) continue;
                        
                        // The open amount of the referenced down payment comes from the data
                        // layer; a failed lookup aborts the whole method.
                        fr = Data.DownPaymentGetOpenAmount(Convert.ToInt32(dpDetail["DocEntry"].ToString()));
                        if (!fr.succeed) return fr;

                        decimal openAmount = Convert.ToDecimal(fr.returnObject);
                        // Available is what is still open minus what this document already draws.
                        // Example: open 50 and AmountToDraw 50 gives 0, so the detail is skipped.
                        decimal dpAvailableAmount = openAmount - Convert.ToDecimal(dpDetail["AmountToDraw"]);

                        if (dpAvailableAmount > 0)
                        {
                            // Takes the smaller of availability and the remaining total, so
                            // docTotal never goes below zero here. Example: available 40 and
                            // remaining 25 adds 25, leaving 0.
                            decimal addAmount = dpAvailableAmount >= docTotal ? docTotal : dpAvailableAmount;
                            docTotal -= addAmount;

                            // The same increment goes to the parent draw and, further down, to the
                            // matching detail, keeping the header and detail amounts in step.
                            dpToDraw["AmountToDraw"] = Convert.ToDecimal(dpToDraw["AmountToDraw"]) + addAmount;
                            dpToDraw["GrossAmountToDraw"] = Convert.ToDecimal(dpToDraw["GrossAmountToDraw"]) + addAmount;

                            // Foreign and system currency fields grow only when already positive,
                            // so a currency column that is unused stays at zero; the increment
                            // added is the same addAmount used for the local fields.
                            if (Convert.ToDecimal(dpToDraw["AmountToDrawFC"]) > 0) dpToDraw["AmountToDrawFC"] = Convert.ToDecimal(dpToDraw["AmountToDrawFC"]) + addAmount;
                            if (Convert.ToDecimal(dpToDraw["AmountToDrawSC"]) > 0) dpToDraw["AmountToDrawSC"] = Convert.ToDecimal(dpToDraw["AmountToDrawSC"]) + addAmount;
                            if (Convert.ToDecimal(dpToDraw["GrossAmountToDrawFC"]) > 0) dpToDraw["GrossAmountToDrawFC"] = Convert.ToDecimal(dpToDraw["GrossAmountToDrawFC"]) + addAmount;
                            if (Convert.ToDecimal(dpToDraw["GrossAmountToDrawSC"]) > 0) dpToDraw["GrossAmountToDrawSC"] = Convert.ToDecimal(dpToDraw["GrossAmountToDrawSC"]) + addAmount;

                            dpDetail["AmountToDraw"] = Convert.ToDecimal(dpDetail["AmountToDraw"]) + addAmount;
                            dpDetail["GrossAmountToDraw"] = Convert.ToDecimal(dpDetail["GrossAmountToDraw"]) + addAmount;

                            if (Convert.ToDecimal(dpDetail["AmountToDrawFC"]) > 0) dpDetail["AmountToDrawFC"] = Convert.ToDecimal(dpDetail["AmountToDrawFC"]) + addAmount;
                            if (Convert.ToDecimal(dpDetail["AmountToDrawSC"]) > 0) dpDetail["AmountToDrawSC"] = Convert.ToDecimal(dpDetail["AmountToDrawSC"]) + addAmount;
                            if (Convert.ToDecimal(dpDetail["GrossAmountToDrawFC"]) > 0) dpDetail["GrossAmountToDrawFC"] = Convert.ToDecimal(dpDetail["GrossAmountToDrawFC"]) + addAmount;
                            if (Convert.ToDecimal(dpDetail["GrossAmountToDrawSC"]) > 0) dpDetail["GrossAmountToDrawSC"] = Convert.ToDecimal(dpDetail["GrossAmountToDrawSC"]) + addAmount;
                        }

                    }
                }

                // sanitize

                JObject patchJson = JObject.Parse(docJson.ToString());

                // patchJson is a separate copy parsed from the document text. The changes made
                // below therefore build the patch and leave docJson alone.
                fr = LightUpdateJsonGet(patchJson);
                if (!fr.succeed) return fr;

                patchJson = fr.returnObject as JObject;

                // The edited draw array is taken from docJson, where the loop above made its
                // changes.
                patchJson.Add("DownPaymentsToDraw", docJson["DownPaymentsToDraw"] as JArray);

                // remove all installment fields but not installment ID, percentage and total
                JArray installments = JArray.Parse(docJson["DocumentInstallments"].ToString());

                List<string> listToKeep = new List<string>() { "Percentage", "Total", "InstallmentId" };

                // Descendants walks every depth, so any property not named in listToKeep is
                // removed, including nested ones, leaving each installment with only its id,
                // percentage and total.
                installments.Descendants().OfType<JProperty>().Where(attr => !listToKeep.Contains(attr.Name)).ToList().ForEach(attr => attr.Remove());

                JToken firstInstallment = installments.FirstOrDefault();
                // The first installment carries whatever total is left after the draws. Example:
                // DocTotal 100 with 30 drawn sets Total to 70.
                firstInstallment["Total"] = docTotal;

                patchJson.Add("DocumentInstallments", installments);

                fr.SetSucceed(patchJson);
                return fr;
            }
            catch (Exception ex)
            {
                // The true argument is passed along with the exception; the failure is also
                // returned so callers never see the exception.
                Globals.LogError(ex, true);
                fr.SetFailed(ex);
                return fr;
            }
        }

        /// <summary>
        /// Runs in this order: business partner, TaxCalculate, optional SetTaxToDocument on
        /// docJson, optional PATCH of the whole document, optional journal entry. Any failing step
        /// stops the chain and is returned. On success the return object is the
        /// TaxCalculationModel.
        /// </summary>
        public static async Task<FunctionResult> ReconcileDocument(JObject docJson, BoObjectTypes docType, bool cancelInvoice, bool setTaxToDocument, bool updateSAPDoc, string documentCode, bool validateHasAvatax)
        {
            FunctionResult fr = new FunctionResult();
            string objectEndpoint;

            try
            {
                // The warehouse address cache starts empty for each reconcile call.
                Cache.cachedWarehouses = new Dictionary<string, AddressLocationInfo>();

                fr = await DataServiceLayer.BusinessPartnerGet(docJson["CardCode"].ToString());
                if (!fr.succeed) return fr;

                BusinessPartnerModel businessPartner = fr.returnObject as BusinessPartnerModel;

                fr = await TaxCalculate(docJson, businessPartner, true, cancelInvoice, true, documentCode, validateHasAvatax, null);
                if (!fr.succeed) return fr;

                TaxCalculationModel taxCalculation = fr.returnObject as TaxCalculationModel;

                if (setTaxToDocument)
                {
                    fr = SetTaxToDocument(docJson, taxCalculation, true);

                    if (!fr.succeed)
                    {
                        // The status bar is written only when a UI application object exists, so
                        // the method also runs without the client UI.
                        if (Globals.SBOApplication != null) Globals.SBOApplication.StatusBar.SetText(fr.error, SAPbouiCOM.BoMessageTime.bmt_Short, SAPbouiCOM.BoStatusBarMessageType.smt_Error);
                        return fr;
                    }
                }

                if (updateSAPDoc)
                {
                    // Only the listed document types can be patched; any other type fails here,
                    // after tax was calculated but before anything is written.
                    switch (docType)
                    {
                        case BoObjectTypes.oQuotations: objectEndpoint = "Quotations"; break;
                        case BoObjectTypes.oOrders: objectEndpoint = "Orders"; break;
                        case BoObjectTypes.oDrafts: objectEndpoint = "Drafts"; break;
                        case BoObjectTypes.oInvoices: objectEndpoint = "Invoices"; break;
                        case BoObjectTypes.oDeliveryNotes: objectEndpoint = "DeliveryNotes"; break;
                        case BoObjectTypes.oCreditNotes: objectEndpoint = "CreditNotes"; break;
                        case BoObjectTypes.oReturnRequest: objectEndpoint = "ReturnRequest"; break;
                        default:
                            fr.SetFailed($"Unsupported type: {docType}");
                            return fr;
                    }

                    // The full docJson, including any tax written by SetTaxToDocument, is sent as
                    // the PATCH body to Endpoint(DocEntry).
                    fr = await Methods.Patch(AvataxSettings.ServiceLayerSett, Globals.serviceLayerSession, $"{objectEndpoint}({int.Parse(docJson["DocEntry"].ToString())})", docJson.ToString());

                    if (!fr.succeed)
                    {
                        if (Globals.SBOApplication != null) Globals.SBOApplication.StatusBar.SetText(fr.error, SAPbouiCOM.BoMessageTime.bmt_Short, SAPbouiCOM.BoStatusBarMessageType.smt_Error);
                        return fr;
                    }
                }
                
                // The journal entry is posted after the document patch, so the document already
                // carries the new tax. A failed posting is returned to the caller.
                if (AvataxSettings.JournalEntryAddOnReconcile)
                {
                    fr = await JournalEntryCreate(docJson, cancelInvoice, taxCalculation);
                    if (!fr.succeed) return fr;
                }

                // taxCalculation is returned even when a journal entry was posted, since the
                // journal entry result is used only to detect failure.
                fr.SetSucceed(taxCalculation);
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
        /// Posts a two-line journal entry for the AvaTax totalTax between the customer (ShortName =
        /// CardCode) and AvataxSettings.JournalAccountCode. It then adds a DocumentReferences entry
        /// to the document pointing at that journal entry. Which side is debited depends on the
        /// document type and the cancellation flag.
        /// </summary>
        private static async Task<FunctionResult> JournalEntryCreate(JObject docJson, bool cancelInvoice, TaxCalculationModel taxCalculation)
        {
            FunctionResult fr = new FunctionResult();
            JObject jsonJE = new JObject();

            string memo = "";
            string cancellationStr = "";

            try
            {
                JArray docReferences = docJson["DocumentReferences"] as JArray;
                // A document already holding a journal entry reference with this exact remark
                // returns at once, so repeated reconciles do not post a second entry. The remark
                // text must match the one written further down.
                if (docReferences.Where(x => x["RefObjType"].ToString() == "rot_JournalEntry" && x["Remark"].ToString() == "Rencilliation Journal Entry").Count() > 0) return fr;

                string docObjectCode = docJson["DocObjectCode"].ToString();
                
                if (cancelInvoice) cancellationStr = " - Cancellation ";

                // Only invoices, down payments and credit notes get a journal entry; other types
                // return before anything is posted.
                switch (docObjectCode)
                {
                    case "oInvoices": memo = $"A/R Invoices {cancellationStr}- {docJson["CardCode"].ToString()} - Reconcilliation"; break;
                    case "oDownPayments": memo = $"A/R Down Payment {cancellationStr}- {docJson["CardCode"].ToString()} - Reconcilliation"; break;
                    case "oCreditNotes": memo = $"A/R Credit Memos {cancellationStr}- {docJson["CardCode"].ToString()} - Reconcilliation"; break;
                    default:
                        return fr;
                }

                jsonJE.Add("Memo", memo);
                jsonJE.Add("Reference", docJson["DocNum"].ToString());

                JArray jsonJELines = new JArray();
                jsonJE.Add("JournalEntryLines", jsonJELines);

                // Invoices and down payments, and cancelled credit notes, debit the customer and
                // credit the tax account. Example: totalTax 12.50 gives Debit 12.50 on CardCode
                // and Credit 12.50 on JournalAccountCode.
                if ((docObjectCode == "oInvoices" && !cancelInvoice) || 
                    (docObjectCode == "oDownPayments" && !cancelInvoice) || 
                    (docObjectCode == "oCreditNotes" && cancelInvoice))

                {
                    JObject jsonDebitLine = new JObject();

                    jsonDebitLine.Add("ShortName", docJson["CardCode"].ToString());
                    jsonDebitLine.Add("LineMemo", memo);
                    jsonDebitLine.Add("Debit", Convert.ToDouble(taxCalculation.Response.totalTax));
                    jsonDebitLine.Add("Reference1", docJson["DocNum"].ToString());

                    jsonJELines.Add(jsonDebitLine);

                    JObject jsonCreditLine = new JObject();

                    jsonCreditLine.Add("AccountCode", AvataxSettings.JournalAccountCode);
                    jsonCreditLine.Add("LineMemo", memo);
                    jsonCreditLine.Add("Credit", Convert.ToDouble(taxCalculation.Response.totalTax));
                    jsonCreditLine.Add("Reference1", docJson["DocNum"].ToString());

                    jsonJELines.Add(jsonCreditLine);
                }

                // The opposite cases reverse the sides: cancelled invoices and down payments, and
                // credit notes that are not cancelled, credit the customer and debit the tax
                // account.
                if ((docObjectCode == "oInvoices" && cancelInvoice) || 
                    (docObjectCode == "oDownPayments" && cancelInvoice) || 
                    (docObjectCode == "oCreditNotes" && !cancelInvoice))

                {
                    JObject jsonCreditLine = new JObject();

                    jsonCreditLine.Add("ShortName", docJson["CardCode"].ToString());
                    jsonCreditLine.Add("LineMemo", memo);
                    jsonCreditLine.Add("Credit", Convert.ToDouble(taxCalculation.Response.totalTax));
                    jsonCreditLine.Add("Reference1", docJson["DocNum"].ToString());

                    jsonJELines.Add(jsonCreditLine);

                    JObject jsonDebitLine = new JObject();

                    jsonDebitLine.Add("AccountCode", AvataxSettings.JournalAccountCode);
                    jsonDebitLine.Add("LineMemo", memo);
                    jsonDebitLine.Add("Debit", Convert.ToDouble(taxCalculation.Response.totalTax));
                    jsonDebitLine.Add("Reference1", docJson["DocNum"].ToString());

                    jsonJELines.Add(jsonDebitLine);
                }

                // A failed posting is logged and returned before any reference is added, so the
                // document is not linked to an entry that does not exist.
                fr = await Methods.Post(AvataxSettings.ServiceLayerSett, Globals.serviceLayerSession, "JournalEntries", jsonJE.ToString());

                if (!fr.succeed)
                {
                    Globals.LogError(fr.error);
                    return fr;
                }

                JObject retJson = JObject.Parse(fr.returnObject.ToString());

                // JdtNum from the created entry is used as both the referenced DocEntry and
                // DocNum.
                int jdtNum = int.Parse(retJson["JdtNum"].ToString());

                // The existing references are deep-cloned and the new one is appended, so the
                // patch sends the old references together with the new link.
                JArray jsonDocReferences = docJson["DocumentReferences"].DeepClone() as JArray;

                JObject jeEntryRef = new JObject();

                jeEntryRef.Add("DocEntry", docJson["DocEntry"].ToString());
                jeEntryRef.Add("RefDocEntr", jdtNum);
                jeEntryRef.Add("RefDocNum", jdtNum);
                jeEntryRef.Add("RefObjType", "rot_JournalEntry");
                jeEntryRef.Add("Remark", "Rencilliation Journal Entry");

                jsonDocReferences.Add(jeEntryRef);

                string objectEndpoint;
                // This endpoint is chosen from DocObjectCode, not from BoObjectTypes, so down
                // payments can be patched here although ReconcileDocument's own mapping has no
                // down payment case.
                switch (docObjectCode)
                {
                    case "oInvoices": objectEndpoint = "Invoices"; break;
                    case "oCreditNotes": objectEndpoint = "CreditNotes"; break;
                    case "oDownPayments": objectEndpoint = "DownPayments"; break;
                    default:
                        fr.SetFailed($"Unsupported type: {docObjectCode}");
                        return fr;
                }

                JObject jPatchObject = new JObject();
                jPatchObject.Add("DocumentReferences", jsonDocReferences);

                // Only DocumentReferences is sent, so no other field of the document is touched by
                // this patch.
                fr = await Methods.Patch(AvataxSettings.ServiceLayerSett, Globals.serviceLayerSession, $"{objectEndpoint}({int.Parse(docJson["DocEntry"].ToString())})", jPatchObject.ToString());

                if (!fr.succeed)
                {
                    Globals.LogError(fr.error);
                    return fr;
                }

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
        /// Follows ReconcileDocument's path, but replaces tax on the existing AvaTax transaction
        /// through AdjustTransaction instead of calling TaxCalculate. It never posts a journal
        /// entry. The transaction to adjust is found by companyCode, code and type of the newly
        /// built request.
        /// </summary>
        public static async Task<FunctionResult> AdjustDocument(JObject docJson, BoObjectTypes docType, bool cancelInvoice, bool setTaxToDocument, bool updateSAPDoc, string documentCode, bool validateHasAvatax)
        {
            FunctionResult fr = new FunctionResult();
            TaxCalculationModel taxCalculationResult = new TaxCalculationModel();
            AvaTaxClient client;
            TransactionModel avataxResponse;
            string objectEndpoint;

            try
            {
                Cache.cachedWarehouses = new Dictionary<string, AddressLocationInfo>();

                fr = await DataServiceLayer.BusinessPartnerGet(docJson["CardCode"].ToString());
                if (!fr.succeed) return fr;

                BusinessPartnerModel businessPartner = fr.returnObject as BusinessPartnerModel;

                fr = AvataxCommon.AvataxClientGet();
                if (!fr.succeed) return fr;

                client = fr.returnObject as AvaTaxClient;

                // The request is built but not sent; AdjustTransaction below is the only AvaTax
                // call.
                fr = await GetCreateTransactionModel(docJson, businessPartner, true, cancelInvoice, documentCode, validateHasAvatax);
                if (!fr.succeed) return fr;

                CreateTransactionModel req = fr.returnObject as CreateTransactionModel;
                req.description = "Reconcile document";

                try
                {
                    // The rebuilt request is passed as newTransaction with reason Other, so AvaTax
                    // keeps the transaction code and replaces its content.
                    avataxResponse = client.AdjustTransaction(req.companyCode, req.code, req.type, "", new AdjustTransactionModel()
                    {
                        newTransaction = req,
                        adjustmentDescription = "Reconcile document",
                        adjustmentReason = AdjustmentReason.Other
                    });
                }
                catch (AvaTaxError avataxError)
                {
                    // AvaTax errors turn into a failure carrying AvaTax's message; any other
                    // exception falls through to the outer catch.
                    fr.SetFailed(avataxError.error.error.message);
                    return fr;
                }

                // The result model is filled by hand so SetTaxToDocument and callers get the same
                // shape that TaxCalculate returns.
                taxCalculationResult.Request = req;
                taxCalculationResult.Response = avataxResponse;
                taxCalculationResult.Succeed = true;
                taxCalculationResult.Result = $"Succeed: Tax total is {avataxResponse.totalTax}";

                // A failed log does not stop the adjustment: fr is not checked here and later
                // steps overwrite it.
                fr = await LogAvaTaxTransaction(docJson, "Reconcile Adjust", req, avataxResponse);

                if (setTaxToDocument)
                {
                    fr = SetTaxToDocument(docJson, taxCalculationResult, true);

                    if (!fr.succeed)
                    {
                        if (Globals.SBOApplication != null) Globals.SBOApplication.StatusBar.SetText(fr.error, SAPbouiCOM.BoMessageTime.bmt_Short, SAPbouiCOM.BoStatusBarMessageType.smt_Error);

                        return fr;
                    }
                }

                if (updateSAPDoc)
                {
                    // Same endpoint mapping as ReconcileDocument; unsupported types fail after
                    // AvaTax was already adjusted.
                    switch (docType)
                    {
                        case BoObjectTypes.oQuotations: objectEndpoint = "Quotations"; break;
                        case BoObjectTypes.oOrders: objectEndpoint = "Orders"; break;
                        case BoObjectTypes.oDrafts: objectEndpoint = "Drafts"; break;
                        case BoObjectTypes.oInvoices: objectEndpoint = "Invoices"; break;
                        case BoObjectTypes.oDeliveryNotes: objectEndpoint = "DeliveryNotes"; break;
                        case BoObjectTypes.oCreditNotes: objectEndpoint = "CreditNotes"; break;
                        case BoObjectTypes.oReturnRequest: objectEndpoint = "ReturnRequest"; break;
                        default:
                            fr.SetFailed($"Unsupported type: {docType}");
                            return fr;
                    }

                    fr = await Methods.Patch(AvataxSettings.ServiceLayerSett, Globals.serviceLayerSession, $"{objectEndpoint}({int.Parse(docJson["DocEntry"].ToString())})", docJson.ToString());

                    if (!fr.succeed)
                    {
                        if (Globals.SBOApplication != null) Globals.SBOApplication.StatusBar.SetText(fr.error, SAPbouiCOM.BoMessageTime.bmt_Short, SAPbouiCOM.BoStatusBarMessageType.smt_Error);
                        return fr;
                    }
                }

                // The hand-built model is returned, not the patch response.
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
        /// When the retail delivery fee mode is anything but Inactive, the custom process may
        /// return a changed document, which replaces docJson. Otherwise the input is returned
        /// unchanged as the success object.
        /// </summary>
        private static async Task<FunctionResult> PrecalculateProcess(JObject docJson, BusinessPartnerModel businessPartner, bool noPrompt)
        {
            FunctionResult fr = new FunctionResult();

            try
            {
                if (AvataxSettings.RetailDeliveryFeeMode != Models.Enums.RetailDeliveryFeeModeType.Inactive)
                {
                    fr = await TaxBizServiceLayerCustomProcesses.RetailDeliveryFee(docJson, businessPartner, noPrompt);
                    if (!fr.succeed) return fr;

                    docJson = fr.returnObject as JObject;
                }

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

        /// <summary>
        /// Each gate, in order, can stop calculation with a message: series, ship-to country and
        /// state, skip UDF, skip-commit UDF, service documents. The first gate that fails decides
        /// the result. Skip decisions pass true as the second SetFailed argument, while missing-UDF
        /// cases pass false.
        /// </summary>
        private static FunctionResult ValidateDocBeforeCalculation(JObject docJson, bool commit)
        {
            FunctionResult q = new FunctionResult();

            try
            {
                // Series are matched as "typeInt,series" strings. Example: if SapGetDocTypeInt
                // returns 17 and Series is 5, the key "17,5" must be in EnabledSeries unless
                // AllSeries is set.
                if (!AvataxSettings.AllSeries && !AvataxSettings.EnabledSeries.Contains(Data.SapGetDocTypeInt(docJson["DocObjectCode"].ToString()).ToString() + "," + docJson["Series"].ToString()))
                {
                    q.SetFailed($"Document series {docJson["Series"].ToString()} for {docJson["DocObjectCode"].ToString()} is not configured to calculate tax. Skipping calculation.", true);
                    return q;
                }
                                
                // The state filter applies only when the list has entries and both ship-to country
                // and state are present. Example: country "US" and state "WA" must appear as
                // "US,WA".
                if (AvataxSettings.EnabledStates != null && AvataxSettings.EnabledStates.Count > 0 && !string.IsNullOrEmpty(docJson["AddressExtension"]["ShipToCountry"].ToString()) && !string.IsNullOrEmpty(docJson["AddressExtension"]["ShipToState"].ToString()))                
                    if (!AvataxSettings.EnabledStates.Contains(docJson["AddressExtension"]["ShipToCountry"].ToString() + "," + docJson["AddressExtension"]["ShipToState"].ToString()))
                    {
                        q.SetFailed($"Document Country/State disabled for tax calculation. Avatax will not calculate on this document. Country {docJson["AddressExtension"]["ShipToCountry"].ToString()}. State {docJson["AddressExtension"]["ShipToState"].ToString()}", true);
                        return q;
                    }

                if (AvataxSettings.SkipTaxCalculation && AvataxSettings.SkipTaxCalculationCheckUDF.Trim() != "")
                {
                    try
                    {
                        // A UDF missing from docJson yields null from the indexer, and ToString
                        // then throws, so the catch below reports it as not found.
                        if (docJson[AvataxSettings.SkipTaxCalculationCheckUDF].ToString() != "")
                        {
                            q.SetFailed($"Skip tax calculation is enabled. Avatax will not calculate on this document. UDF {AvataxSettings.SkipTaxCalculationCheckUDF} is not empty.", true);
                            return q;
                        }
                    }
                    catch (Exception ex)
                    {
                        q.SetFailed($"Skip tax calculation is enabled. But configured UDF is not found: {AvataxSettings.SkipTaxCalculationCheckUDF}", false);
                        return q;
                    }
                }

                // This check runs only for commits, and the UDF is null-checked first, so a
                // missing field passes instead of throwing.
                if (commit && AvataxSettings.SkipCommitPostableDocument && AvataxSettings.SkipCommitPostableDocumentCheckUDF.Trim() != "")
                {
                    try
                    {
                        if (docJson[AvataxSettings.SkipCommitPostableDocumentCheckUDF] != null && !string.IsNullOrEmpty(docJson[AvataxSettings.SkipCommitPostableDocumentCheckUDF].ToString()))
                        {
                            q.SetFailed($"Skip commit for postable document enabled. This document UDF {AvataxSettings.SkipCommitPostableDocumentCheckUDF} has a value. Skipping commit", true);
                            return q;
                        }
                    }
                    catch (Exception ex)
                    {
                        q.SetFailed($"Skip commit for postable document is enabled. But configured UDF is not found: {AvataxSettings.SkipCommitPostableDocumentCheckUDF}", false);
                        return q;
                    }
                }

                // Only documents whose DocType is "dDocument_Service" are skipped; item documents
                // go on to calculation.
                if (AvataxSettings.SkipServiceDocuments && docJson["DocType"].ToString() == "dDocument_Service")
                {
                    q.SetFailed("Skip tax calculation for service-type documents is enabled. Skipping tax calculation for this document.");
                    return q;
                }

                q.SetSucceed();
                return q;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                q.SetFailed(ex);
                return q;
            }
        }
    }
}
