/*
 * Calculates sales tax for an SAP Business One marketing document through Avatax and writes the
 * result back over the Service Layer. CalculateAndSaveTax logs in, fetches the document as JSON by
 * entry and type, and passes it to CalculateAndSaveTaxToJson. That method validates the document,
 * loads the business partner, pre-calculates and calculates tax, and can copy the tax onto the
 * JSON. It then patches the document, a trimmed copy when the lightUpdate setting is on, and
 * follows with down-payment, installment and journal entry patches. Every call shares
 * Globals.serviceLayerSession, and when Globals.SBOApplication is set, each outcome is also shown
 * on the client status bar.
 */
using Valrabex.Common;
using Valrabex.ServiceLayer.Models;
using Avalara.AvaTax.RestClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SAPbobsCOM;
using SAPbouiCOM;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using Valrabex.AvataxLogic.Models;
using Valrabex.ServiceLayer;

namespace Valrabex.AvataxLogic
{
    public static partial class TaxBizServiceLayer
    {
        /// <summary>
        /// Entry point used when only a document entry is known. It opens or reuses a Service Layer
        /// session, reads the document, loads the freight cache and then hands everything to
        /// CalculateAndSaveTaxToJson with the same flags. Any exception is logged and returned as a
        /// failed result rather than thrown.
        /// </summary>
        public static async System.Threading.Tasks.Task<FunctionResult> CalculateAndSaveTax(int docEntry, BoObjectTypes docType, bool commit, bool cancelInvoice, bool setTaxToDocument, bool onlyUDFs, bool updateSAPDoc, bool journalEntry, string documentCode, bool validateHasAvatax, bool noPrompt)
        {
            FunctionResult fr = new FunctionResult();
            string objectEndpoint;
            try
            {
                LoginReq loginReq = new LoginReq
                {
                    CompanyDB = Globals.SAPCompanyDB,
                    Password = AvataxSettings.ServiceLayerSett.Password,
                    UserName = AvataxSettings.ServiceLayerSett.UserName,
                };
                // The session returned here is stored in Globals.serviceLayerSession, so every
                // later Get and Patch in this class runs on the same login.
                fr = await Methods.GetConnection(AvataxSettings.ServiceLayerSett, Globals.serviceLayerSession, loginReq);
                if (!fr.succeed)
                    return fr;
                Globals.serviceLayerSession = fr.returnObject as SessionData;

                // Maps the document type to its Service Layer entity set, which is combined with
                // the entry into a path such as "Orders(15)". Any other type fails here before a
                // request is sent.
                switch (docType)
                {
                    case BoObjectTypes.oQuotations:
                        objectEndpoint = "Quotations";
                        break;
                    case BoObjectTypes.oOrders:
                        objectEndpoint = "Orders";
                        break;
                    case BoObjectTypes.oDrafts:
                        objectEndpoint = "Drafts";
                        break;
                    case BoObjectTypes.oInvoices:
                        objectEndpoint = "Invoices";
                        break;
                    case BoObjectTypes.oDeliveryNotes:
                        objectEndpoint = "DeliveryNotes";
                        break;
                    case BoObjectTypes.oCreditNotes:
                        objectEndpoint = "CreditNotes";
                        break;
                    case BoObjectTypes.oReturns:
                        objectEndpoint = "Returns";
                        break;
                    case BoObjectTypes.oReturnRequest:
                        objectEndpoint = "ReturnRequest";
                        break;
                    case BoObjectTypes.oDownPayments:
                        objectEndpoint = "DownPayments";
                        break;
                    default:
                        fr.SetFailed(String.Format("Unsupported type: {0}", docType));
                        return fr;
                }
                fr = await Methods.Get(AvataxSettings.ServiceLayerSett, Globals.serviceLayerSession, String.Format("{0}({1})", objectEndpoint, docEntry));
                if (!fr.succeed)
                    return fr;

                // The response body is the document as JSON. From here on all values are read by
                // Service Layer property names.
                var docJson = JObject.Parse(fr.returnObject.ToString());

                // A cancellation document is treated as a cancel even when the caller passed
                // false. CalculateAndSaveTaxToJson then skips the closed-status check and does no
                // patching at all.
                if (docJson["CancelStatus"] != null)
                {
                    if (docJson["CancelStatus"].ToString() == "csCancellation")
                        cancelInvoice = true;
                }

                // Freight data is cached before calculation. If loading it fails, the document is
                // not calculated.
                fr = await DataServiceLayer.FreightsCacheLoad();
                if (!fr.succeed)
                    return fr;

                // Starts with an empty warehouse address cache so addresses from an earlier
                // document are not reused.
                Cache.cachedWarehouses = new Dictionary<string, AddressLocationInfo>();
                return await CalculateAndSaveTaxToJson(docJson, docType, commit, cancelInvoice, setTaxToDocument, onlyUDFs, updateSAPDoc, journalEntry, documentCode, validateHasAvatax, noPrompt);
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                fr.SetFailed(ex);
                return fr;
            }
        }

        /// <summary>
        /// Runs the calculation on a document that is already in JSON form, such as one read by
        /// CalculateAndSaveTax. The steps run in this order: guard checks, validation, business
        /// partner lookup, pre-calculation, tax calculation, then the optional copy onto the JSON
        /// and the Service Layer patches. Each step that fails returns at once, so later patches
        /// never run on a partly handled document. The returned TaxCalculationModel carries a
        /// readable summary in Result.
        /// </summary>
        public static async System.Threading.Tasks.Task<FunctionResult> CalculateAndSaveTaxToJson(JObject docJson, BoObjectTypes docType, bool commit, bool cancelInvoice, bool setTaxToDocument, bool onlyUDFs, bool updateSAPDoc, bool journalEntry, string documentCode, bool validateHasAvatax, bool noPrompt)
        {
            FunctionResult fr = new FunctionResult();
            string objectEndpoint = "";
            TaxCalculationModel taxCalculation = new TaxCalculationModel();
            bool hasDownPayment = false;
            try
            {
                Cache.cachedWarehouses = new Dictionary<string, AddressLocationInfo>();
                // With DisableReCalcAfterCalc on, a document already flagged "Y" in
                // U_VALRABEX_ATCAL is returned as succeeded but with Calculated false. The caller
                // has to check Calculated, not only succeed. A document without this field throws,
                // and the outer catch returns a failed result.
                if (docJson["U_VALRABEX_ATCAL"].ToString().Trim().ToUpper() == "Y" && AvataxSettings.DisableReCalcAfterCalc == true)
                {
                    taxCalculation.Result = "Document has a previously calculated tax. Recalculation is disabled. Avatax will not calculate";
                    taxCalculation.Calculated = false;
                    fr.SetSucceed(taxCalculation);
                    if (Globals.SBOApplication != null)
                        Globals.SBOApplication.StatusBar.SetText(taxCalculation.Result, SAPbouiCOM.BoMessageTime.bmt_Short, SAPbouiCOM.BoStatusBarMessageType.smt_Warning);
                    return fr;
                }
                if (cancelInvoice == false /*Don't calc status on cancel*/)
                {
                    // DocumentStatus is compared to the enum name "bost_Close". Closed documents
                    // are skipped only for non-committing runs, so a commit still reaches Avatax.
                    if (docJson["DocumentStatus"].ToString() == SAPbobsCOM.BoStatus.bost_Close.ToString() && commit == false)
                    {
                        //Don't add status for commit calculation, gotta calculate to be pretty sure of the tax balance matching
                        taxCalculation.Result = "Document status is Closed. Avatax will not calculate"; //Dedicated for execution outside of form UI interaction.
                        taxCalculation.Calculated = false;
                        fr.SetSucceed(taxCalculation);
                        if (Globals.SBOApplication != null)
                            Globals.SBOApplication.StatusBar.SetText(taxCalculation.Result, SAPbouiCOM.BoMessageTime.bmt_Short, SAPbouiCOM.BoStatusBarMessageType.smt_Warning);
                        return fr;
                    }
                }

                //Do some checks before to call SAP to calculate tax
                fr = ValidateDocBeforeCalculation(docJson, commit);
                // The validator may put a boolean in returnObject. A value of true shows the
                // message as a warning. A value of false, or anything that is not a boolean, shows
                // it as an error. In both cases the failed result is returned and no tax is
                // calculated.
                if (!fr.succeed)
                {
                    bool valRes = false;
                    bool valBool;
                    if (fr.returnObject != null)
                        if (bool.TryParse(fr.returnObject.ToString(), out valBool))
                            valRes = valBool;

                    if (Globals.SBOApplication != null && !valRes)
                        Globals.SBOApplication.StatusBar.SetText(fr.error, BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Error);
                    if (Globals.SBOApplication != null && valRes)
                        Globals.SBOApplication.StatusBar.SetText(fr.error, BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Warning);
                    return fr;
                }

                // The partner is looked up by the document's CardCode and passed to both
                // pre-calculation and calculation.
                fr = await DataServiceLayer.BusinessPartnerGet(docJson["CardCode"].ToString());
                if (!fr.succeed)
                    return fr;
                var businessPartner = fr.returnObject as BusinessPartnerModel;

                // Pre-calculation runs before TaxCalculate. With noPrompt it is expected to run
                // without asking the user.
                fr = await PrecalculateProcess(docJson, businessPartner, noPrompt);
                if (!fr.succeed)
                    return fr;

                fr = await TaxCalculate(docJson, businessPartner, commit, cancelInvoice, false, documentCode, validateHasAvatax, null);
                if (!fr.succeed)
                    return fr;
                else
                    taxCalculation = fr.returnObject as TaxCalculationModel;

                // Builds the summary, for example "Calculation succeed. Total tax: 82.5. Taxable
                // amount: 1000. Exempt amount 0. Document Number: 57. Committed: False". When the
                // JSON has no DocNum, documentCode is used in its place.
                taxCalculation.Result = string.Format("Calculation succeed. Total tax: {0}. Taxable amount: {1}. Exempt amount {2}. "
                    , taxCalculation.Response.totalTax, taxCalculation.Response.totalTaxable, taxCalculation.Response.totalExempt);

                if (docJson["DocNum"] != null)
                    taxCalculation.Result += string.Format("Document Number: {0}. Committed: {1}"
                            , docJson["DocNum"].ToString(), commit.ToString());
                else
                    taxCalculation.Result += string.Format("Document Number: {0}. Committed: {1}"
                            , documentCode, commit.ToString());

                // The decision is made on docJson before SetTaxToDocument is given the same
                // object, and only when tax is both set and saved on a non-cancel run.
                bool serviceLayerClearTaxUdfsBeforeLinePatch = false;
                if (setTaxToDocument && updateSAPDoc && !cancelInvoice)
                    serviceLayerClearTaxUdfsBeforeLinePatch = ShouldServiceLayerClearTaxBeforeLinePatch(docJson);

                if (setTaxToDocument)
                {
                    // With onlyUDFs the copy is limited to the user-defined fields, depending on
                    // SetTaxToDocument. A failure here stops the run before anything is patched.
                    fr = SetTaxToDocument(docJson, taxCalculation, onlyUDFs);
                    if (!fr.succeed)
                    {
                        if (Globals.SBOApplication != null)
                            Globals.SBOApplication.StatusBar.SetText(fr.error, BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Error);
                        return fr;
                    }
                }

                // A cancel run, or a run without updateSAPDoc, skips every patch and goes straight
                // to the success result.
                if (!cancelInvoice)
                {
                    if (updateSAPDoc)
                    {
                        // Same type-to-endpoint mapping as in CalculateAndSaveTax, repeated here
                        // because this method can also be called directly with JSON.
                        switch (docType)
                        {
                            case BoObjectTypes.oQuotations:
                                objectEndpoint = "Quotations";
                                break;
                            case BoObjectTypes.oOrders:
                                objectEndpoint = "Orders";
                                break;
                            case BoObjectTypes.oDrafts:
                                objectEndpoint = "Drafts";
                                break;
                            case BoObjectTypes.oInvoices:
                                objectEndpoint = "Invoices";
                                break;
                            case BoObjectTypes.oDeliveryNotes:
                                objectEndpoint = "DeliveryNotes";
                                break;
                            case BoObjectTypes.oCreditNotes:
                                objectEndpoint = "CreditNotes";
                                break;
                            case BoObjectTypes.oReturns:
                                objectEndpoint = "Returns";
                                break;
                            case BoObjectTypes.oReturnRequest:
                                objectEndpoint = "ReturnRequest";
                                break;
                            case BoObjectTypes.oDownPayments:
                                objectEndpoint = "DownPayments";
                                break;
                            default:
                                fr.SetFailed(String.Format("Unsupported type: {0}", docType));
                                return fr;
                        }

                        try
                        {
                            // Empty or missing drop-ship flags are set to "N" before patching. If
                            // AddressExtension itself is absent, the indexer throws and the empty
                            // catch leaves the document unchanged.
                            if (docJson["AddressExtension"]["U_VALRABEX_DROPSHIPS"] == null)
                                docJson["AddressExtension"]["U_VALRABEX_DROPSHIPS"] = "N";
                            if (docJson["AddressExtension"]["U_VALRABEX_DROPSHIPS"].ToString() == "")
                                docJson["AddressExtension"]["U_VALRABEX_DROPSHIPS"] = "N";
                            if (docJson["AddressExtension"]["U_VALRABEX_DROPSHIPN"] == null)
                                docJson["AddressExtension"]["U_VALRABEX_DROPSHIPN"] = "N";
                            if (docJson["AddressExtension"]["U_VALRABEX_DROPSHIPN"].ToString() == "")
                                docJson["AddressExtension"]["U_VALRABEX_DROPSHIPN"] = "N";
                        }
                        catch (Exception)
                        {

                        }

                        // A positive DownPaymentAmount marks the document as drawing down
                        // payments. This flag later adds DownPaymentsToDraw to a light patch and
                        // chooses between the down-payment and installment follow-up steps.
                        if (docJson["DownPaymentAmount"] != null)
                            if (Convert.ToDouble(docJson["DownPaymentAmount"].ToString()) > 0)
                                hasDownPayment = true;
                        Error.DebugLog(string.Format("hasDownPayment is {0}", hasDownPayment));

                        
                        /* Patch without closed lines */
                        JObject patchJson = JObject.Parse(docJson.ToString());

                        // patchJson is a separate copy made by re-parsing the text, so closed
                        // lines can be dropped from it while docJson keeps them for the values
                        // read later.
                        JArray docLines = (JArray)patchJson["DocumentLines"];

                        if (docLines != null)
                        {
                            // The loop runs backwards so RemoveAt does not shift lines still to be
                            // visited. For example, with lines [open, closed, closed], index 2 and
                            // then index 1 are removed and index 0 stays.
                            for (int i = docLines.Count - 1; i >= 0; i--)
                            {
                                if (docLines[i]["LineStatus"] != null)
                                    if (docLines[i]["LineStatus"].ToString() == "bost_Close")
                                        docLines.RemoveAt(i);
                            }
                        }

                        // The lightUpdate app setting, compared case-insensitively with "true",
                        // swaps the full document for a patch that keeps only tax-related fields.
                        // Without it, the whole document minus its closed lines is sent.
                        if (ConfigurationManager.AppSettings["lightUpdate"] != null)
                            if (ConfigurationManager.AppSettings["lightUpdate"].ToString().ToLower() == "true")
                            {
                                fr = LightUpdateJsonGet(patchJson);
                                if (!fr.succeed)
                                {
                                    if (Globals.SBOApplication != null)
                                        Globals.SBOApplication.StatusBar.SetText(fr.error, BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Error);
                                    return fr;
                                }

                                patchJson = fr.returnObject as JObject;

                                // The light filter drops DownPaymentsToDraw, so it is added back
                                // from the untouched docJson. Without it the patch would carry no
                                // drawn down payments.
                                if (hasDownPayment == true)
                                    patchJson.Add("DownPaymentsToDraw", docJson["DownPaymentsToDraw"] as JArray);

                                if (docJson["DocumentInstallments"] != null)
                                {
                                    // Installments are copied from docJson because the light
                                    // filter removed them. Each installment keeps only its id,
                                    // percentage and totals.
                                    var installments = JArray.Parse(docJson["DocumentInstallments"].ToString());

                                    List<string> listToKeep = new List<string> { "Percentage", "InstallmentId", "Total", "TotalFC" };

                                    installments.Descendants().OfType<JProperty>()
                                        .Where(attr => !listToKeep.Contains(attr.Name))
                                        .ToList()
                                        .ForEach(attr => attr.Remove());

                                    var firstInstallment = installments.FirstOrDefault();

                                    // The first installment takes the document total plus the UDF
                                    // tax. For example, DocTotal 1000 and U_VALRABEX_TAXSATAX 82.5
                                    // give Total 1082.5. A missing first installment or a missing
                                    // UDF throws, and the outer catch turns that into a failed
                                    // result.
                                    firstInstallment["Total"] = Convert.ToDouble(docJson["DocTotal"].ToString()) + Convert.ToDouble(docJson["U_VALRABEX_TAXSATAX"].ToString());
                                    // TotalFC is set only when the document has a non-null,
                                    // non-zero foreign-currency total. Otherwise TotalFC is
                                    // removed from every installment, so no foreign amount is
                                    // sent.
                                    if (docJson["DocTotalFc"] != null && docJson["DocTotalFc"].Type != JTokenType.Null && Convert.ToDouble(docJson["DocTotalFc"].ToString()) != 0)
                                        firstInstallment["TotalFC"] = Convert.ToDouble(docJson["DocTotalFc"].ToString()) + Convert.ToDouble(docJson["U_VALRABEX_TAXSATAX"].ToString());
                                    else
                                        installments.Descendants().OfType<JProperty>()
                                        .Where(attr => attr.Name == "TotalFC")
                                        .ToList()
                                        .ForEach(attr => attr.Remove());

                                    // Add succeeds because DocumentInstallments is not in the
                                    // light list and so is no longer present on patchJson.
                                    patchJson.Add("DocumentInstallments", installments);
                                }
                            }
                        Error.DebugLog("Document update. This is the patching json");
                        Error.DebugLog(patchJson.ToString());
                        // The entry is taken from the JSON and not from a parameter, so this path
                        // works for any document that includes DocEntry.
                        int docEntryForPatch = int.Parse(docJson["DocEntry"].ToString());
                        string patchPath = String.Format("{0}({1})", objectEndpoint, docEntryForPatch);

                        if (serviceLayerClearTaxUdfsBeforeLinePatch)
                        {
                            // When a document has closed lines and existing line tax
                            // jurisdictions, its saved tax total is reset to 0 and its calculated
                            // flag to "N" in a separate patch. This patch goes in before the line
                            // patch.
                            var clearTaxPatch = new JObject
                            {
                                ["U_VALRABEX_TAXSATAX"] = 0,
                                ["U_VALRABEX_ATCAL"] = "N",
                            };
                            Error.DebugLog("Service Layer: clearing prior Avatax tax UDFs before document line patch (closed lines + existing LineTaxJurisdictions).");
                            fr = await Methods.Patch(AvataxSettings.ServiceLayerSett, Globals.serviceLayerSession, patchPath, clearTaxPatch.ToString());
                            if (!fr.succeed)
                            {
                                if (Globals.SBOApplication != null)
                                    Globals.SBOApplication.StatusBar.SetText(fr.error, BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Error);
                                return fr;
                            }
                        }

                        // Main update: it sends the tax-bearing lines, or the light subset, to the
                        // same path used by the clearing patch.
                        fr = await Methods.Patch(AvataxSettings.ServiceLayerSett, Globals.serviceLayerSession, patchPath, patchJson.ToString());

                        if (!fr.succeed)
                        {
                            if (Globals.SBOApplication != null)
                                Globals.SBOApplication.StatusBar.SetText(fr.error, BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Error);
                            return fr;
                        }

                        // With ServiceLayerUpdateTwiceForDownPayment on, a down-payment document
                        // receives the same patch a second time. Any failure stops the run.
                        if (AvataxSettings.ServiceLayerUpdateTwiceForDownPayment == true)
                            if (hasDownPayment)
                            {
                                Error.DebugLog("Second patch");
                                fr = await Methods.Patch(AvataxSettings.ServiceLayerSett, Globals.serviceLayerSession, patchPath, patchJson.ToString());

                                if (!fr.succeed)
                                {
                                    if (Globals.SBOApplication != null)
                                        Globals.SBOApplication.StatusBar.SetText(fr.error, BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Error);
                                    return fr;
                                }
                            }

                        // Only with BalanceAppliedDownPayment on and a down payment present.
                        // ApplyDownPaymentsToZeroBalance may return no JSON, and then nothing more
                        // is patched for down payments.
                        if (AvataxSettings.BalanceAppliedDownPayment == true && hasDownPayment == true)
                        {
                            fr = await ApplyDownPaymentsToZeroBalance(objectEndpoint, int.Parse(docJson["DocEntry"].ToString()));
                            if (!fr.succeed)
                            {
                                if (Globals.SBOApplication != null)
                                    Globals.SBOApplication.StatusBar.SetText(fr.error, BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Error);
                                return fr;
                            }

                            if (fr.returnObject != null)
                            {
                                var patchDpJson = fr.returnObject as JObject;

                                fr = await Methods.Patch(AvataxSettings.ServiceLayerSett, Globals.serviceLayerSession, String.Format("{0}({1})", objectEndpoint, int.Parse(docJson["DocEntry"].ToString())), patchDpJson.ToString());

                                if (!fr.succeed)
                                {
                                    if (Globals.SBOApplication != null)
                                        Globals.SBOApplication.StatusBar.SetText(fr.error, BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Error);
                                    return fr;
                                }

                                // With ServiceLayerUpdateTwiceForDownPaymentBalanceZero on, the
                                // down-payment patch is sent a second time, with the same body and
                                // path.
                                if (AvataxSettings.ServiceLayerUpdateTwiceForDownPaymentBalanceZero)
                                {
                                    fr = await Methods.Patch(AvataxSettings.ServiceLayerSett, Globals.serviceLayerSession, String.Format("{0}({1})", objectEndpoint, int.Parse(docJson["DocEntry"].ToString())), patchDpJson.ToString());

                                    if (!fr.succeed)
                                    {
                                        if (Globals.SBOApplication != null)
                                            Globals.SBOApplication.StatusBar.SetText(fr.error, BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Error);
                                        return fr;
                                    }
                                }
                                Error.DebugLog("Document update for downpayments. This is the patching json");
                                Error.DebugLog(patchDpJson.ToString());
                            }
                        }
                        else
                        {
                            // This branch runs whenever the down-payment balancing step above did
                            // not. That includes documents with a down payment when
                            // BalanceAppliedDownPayment is off.
                            Error.DebugLog("Entering to apply installments. No down payments");
                            fr = await Methods.Get(AvataxSettings.ServiceLayerSett, Globals.serviceLayerSession, String.Format("{0}({1})", objectEndpoint, docJson["DocEntry"].ToString()));
                            if (!fr.succeed)
                                return fr;

                            // The document is read again after the patches, so the installment
                            // totals are compared with the DocTotal that was actually saved.
                            // docJson now refers to this fresh copy, and that copy is the one a
                            // later journal entry receives.
                            docJson = JObject.Parse(fr.returnObject.ToString());

                            double docTotal = Convert.ToDouble(docJson["DocTotal"]);
                            double docTotalFc = Convert.ToDouble(docJson["DocTotalFc"]);

                            if (docJson["DocumentInstallments"] != null)
                            {
                                var installments = JArray.Parse(docJson["DocumentInstallments"].ToString());

                                List<string> listToKeep = new List<string> { "Percentage", "Total", "TotalFC", "InstallmentId" };

                                installments.Descendants().OfType<JProperty>()
                                    .Where(attr => !listToKeep.Contains(attr.Name))
                                    .ToList()
                                    .ForEach(attr => attr.Remove());

                                // With no installments there is nothing to patch and this step is
                                // skipped.
                                if (installments.Count > 0)
                                {
                                    var firstInstallment = installments.FirstOrDefault();

                                    // The first installment is moved to the saved total when it
                                    // differs. For example, with DocTotal 1082.5 and a first Total
                                    // of 1000, it is set to 1082.5. Later installments are sent
                                    // unchanged.
                                    if (Convert.ToDouble(firstInstallment["Total"]) != docTotal)
                                        firstInstallment["Total"] = docTotal;

                                    // The check reads the same key "TotalFC" as the value written.
                                    // Property lookup in JObject is case-sensitive.
                                    if (firstInstallment["TotalFC"] != null && firstInstallment["TotalFC"].Type != JTokenType.Null)
                                    {
                                        if (Convert.ToDouble(firstInstallment["TotalFC"]) != docTotalFc)
                                            firstInstallment["TotalFC"] = docTotalFc;
                                    }
                                    else
                                        installments.Descendants().OfType<JProperty>()
                                        .Where(attr => attr.Name == "TotalFC")
                                        .ToList()
                                        .ForEach(attr => attr.Remove());

                                    // The patch body holds only the installments, plus the tax
                                    // flag below when that is enabled, so no other document field
                                    // is touched.
                                    var patchInstallmentsJson = new JObject();
                                    patchInstallmentsJson.Add("DocumentInstallments", installments);

                                    // With the changeApplyTaxOnFirstInstallment setting set to
                                    // "true", the flag from the document is sent inverted: "tNO"
                                    // becomes "tYES" and "tYES" becomes "tNO". Any other value is
                                    // sent as read.
                                    if (ConfigurationManager.AppSettings["changeApplyTaxOnFirstInstallment"] != null)
                                        if (ConfigurationManager.AppSettings["changeApplyTaxOnFirstInstallment"].ToString().ToLower() == "true")
                                        {
                                            patchInstallmentsJson.Add("ApplyTaxOnFirstInstallment", docJson["ApplyTaxOnFirstInstallment"].ToString());
                                            if (patchInstallmentsJson["ApplyTaxOnFirstInstallment"].ToString() == "tNO")
                                                patchInstallmentsJson["ApplyTaxOnFirstInstallment"] = "tYES";
                                            else if (patchInstallmentsJson["ApplyTaxOnFirstInstallment"].ToString() == "tYES")
                                                patchInstallmentsJson["ApplyTaxOnFirstInstallment"] = "tNO";
                                        }

                                    fr = await Methods.Patch(AvataxSettings.ServiceLayerSett, Globals.serviceLayerSession, String.Format("{0}({1})", objectEndpoint, int.Parse(docJson["DocEntry"].ToString())), patchInstallmentsJson.ToString());
                                    if (!fr.succeed)
                                    {
                                        if (Globals.SBOApplication != null)
                                            Globals.SBOApplication.StatusBar.SetText(fr.error, BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Error);
                                        return fr;
                                    }
                                    Error.DebugLog("Document update for installments. This is the patching json");
                                    Error.DebugLog(patchInstallmentsJson.ToString());
                                }
                            }
                        }

                        // The journal entry runs only when both the journalEntry argument and the
                        // JournalEntryAddOnReconcile setting are on. A failed result is returned
                        // to the caller.
                        if (journalEntry)
                            if (AvataxSettings.JournalEntryAddOnReconcile)
                            {
                                // In the down-payment branch docJson is still the pre-patch
                                // document, while in the installment branch it is the one re-read
                                // after patching.
                                fr = await JournalEntryCreate(docJson, cancelInvoice, taxCalculation);
                                if (!fr.succeed)
                                {
                                    if (Globals.SBOApplication != null)
                                        Globals.SBOApplication.StatusBar.SetText(fr.error, BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Error);
                                    return fr;
                                }
                            }
                        // The success summary is shown only after every enabled patch and the
                        // journal entry have succeeded.
                        if (Globals.SBOApplication != null)
                            Globals.SBOApplication.StatusBar.SetText(taxCalculation.Result, BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Success);
                    }
                }

                // Reached on every path that does not return early, including cancel runs and runs
                // without updateSAPDoc, which perform no patch.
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
        /// Builds the light patch from a copy of the document. Property names not in the list are
        /// removed at every depth, so a document line keeps only listed fields such as ItemCode and
        /// Quantity. Additional expenses with empty DocExpenseTaxJurisdictions are then dropped. An
        /// expense with no such property makes HasValues throw, and the catch returns a failed
        /// result.
        /// </summary>
        private static FunctionResult LightUpdateJsonGet(JObject originalJson)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                var originalDocument = JObject.Parse(originalJson.ToString());

                List<string> listToKeep = new List<string> { "ApplyTaxOnFirstInstallment", "U_VALRABEX_TAXCDAT", "U_VALRABEX_TAXSATAX", "U_VALRABEX_FGTCHR"
                    ,"U_VALRABEX_ATCAL"
                , "DocumentLines", "ItemCode", "ItemDescription", "LineNum", "Quantity",
                "LineTotal", "TaxCode", "WarehouseCode", "TaxLiable", "TaxLiable"
                , "UoMCode", "U_VALRABEX_TAXCODOVER", "U_VALRABEX_TAXRATE", "U_VALRABEX_TAXTAXT", "U_VALRABEX_TAXCODE"
                , "DocumentLineAdditionalExpenses", "LineExpenseTaxJurisdictions", "LineTaxJurisdictions"
                , "JurisdictionCode", "JurisdictionType", "ExternalCalcTaxRate", "ExternalCalcTaxAmount"
                , "ExternalCalcTaxAmountFC", "DocumentAdditionalExpenses", "ExpenseCode", "DocExpenseTaxJurisdictions", "TaxSum", "TaxTotalSum"};

                // ToList materialises the matches before Remove is called, so the tree is not
                // changed while it is being enumerated.
                originalDocument.Descendants().OfType<JProperty>()
                .Where(attr => !listToKeep.Contains(attr.Name))
                .ToList()
                .ForEach(attr => attr.Remove());

                var lightPatchJson = JObject.Parse(originalDocument.ToString());

                JArray addExpenses = (JArray)lightPatchJson["DocumentAdditionalExpenses"];

                if (addExpenses != null)
                {
                    //Check expenses without taxes and remove them
                    for (int i = addExpenses.Count - 1; i >= 0; i--)
                    {
                        if (!addExpenses[i]["DocExpenseTaxJurisdictions"].HasValues)
                            addExpenses.RemoveAt(i);
                    }
                }

                var patchJson = JObject.Parse(lightPatchJson.ToString());

                fr.SetSucceed(patchJson);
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
        /// Returns true only when at least one line is closed and at least one line, closed or
        /// open, has a non-empty LineTaxJurisdictions array. For example, a closed line plus an
        /// open line with two jurisdictions gives true, and closed lines with no jurisdictions give
        /// false. An empty or missing line list, or any exception, gives false, and then no
        /// clearing patch is sent.
        /// </summary>
        private static bool ShouldServiceLayerClearTaxBeforeLinePatch(JObject docJson)
        {
            try
            {
                var lines = docJson["DocumentLines"] as JArray;
                if (lines == null || lines.Count == 0)
                    return false;

                bool hasClosedLine = false;
                foreach (var line in lines)
                {
                    var st = line["LineStatus"];
                    // The status must be present, non-null and equal to the enum name
                    // "bost_Close". The first match ends the scan.
                    if (st != null && st.Type != JTokenType.Null && st.ToString() == SAPbobsCOM.BoStatus.bost_Close.ToString())
                    {
                        hasClosedLine = true;
                        break;
                    }
                }

                if (!hasClosedLine)
                    return false;

                foreach (var line in lines)
                {
                    // A missing or null jurisdiction value is skipped. A value that is present but
                    // is not an array also never counts.
                    var jur = line["LineTaxJurisdictions"];
                    if (jur == null || jur.Type == JTokenType.Null)
                        continue;
                    if (jur.Type == JTokenType.Array && ((JArray)jur).Count > 0)
                        return true;
                }

                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
