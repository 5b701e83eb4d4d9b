/*
 * Builds new sales documents through the SAP Business One Service Layer from a list of selected
 * base documents, merging several bases into one target when the consolidation rules allow it.
 * Process signs in, fetches every base as JSON into its row, and then calls CreateDocuments
 * repeatedly while the process reports unprocessed documents. CreateDocuments takes the first
 * unprocessed row as the header, accepts later rows that DocumentIsToConsolidate matches to it,
 * and copies header, dates, address, lines, expenses and freight into a JObject made by
 * GetNewDocument. That JObject then gets comments, a tax calculation and down payments to draw,
 * and is posted, after which bases may be closed or drafts deleted. State travels through the
 * process model (Processed, LoopId, ProcessedDocs, MultipleDocs, DraftToReal, UseShpdGoodsAct),
 * the global Service Layer session and the ShipViaLbsiParams field.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Xml.Linq;

using Valrabex.Common;
using Valrabex.AvataxLogic;
using Valrabex.AvataxLogic.Models;
using static Valrabex.AvataxLogic.Models.Enums;

using Avalara.AvaTax.RestClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Valrabex.AvataxLogic
{
    /// <summary>
    /// Process and CreateDocuments are instance methods, so the ShipViaLbsiParams field that
    /// CreateDocuments loads is visible to ShipViaLbsiIntegration; most helper steps are static and
    /// share data only through their arguments, the process model and global settings.
    /// </summary>
    public class DocGenWizardServiceLayer
    {
        /// <summary>
        /// Assigned only in CreateDocuments, before each target document, when
        /// ShipViaLbsiFreightEnabled is on, and read by ShipViaLbsiIntegration, which
        /// CreateDocuments calls only under that same setting.
        /// </summary>
        private ShipViaLbsiParamsModel ShipViaLbsiParams = null;

        /// <summary>
        /// Runs the whole wizard for one process: signs in, loads each base document's JSON into
        /// its row, then builds target documents round by round. The first login or fetch failure
        /// is returned as is; failures inside the build loop are not returned but recorded on the
        /// rows, and the method still ends with a succeeded result and the caption 'Process
        /// completed.'.
        /// </summary>
        public async Task<FunctionResult> Process(DocGenTargetModel docGenTarget, DocGenProcessModelServiceLayer process)
        {
            // Declared outside the loop, so a DocType that matches no case below keeps the
            // endpoint of the previous row, or the empty string on the first row.
            string objectEndpoint = "";
            FunctionResult fr = new FunctionResult();
            string status;
            try
            {
                // Login begin
                var loginReq = new ServiceLayer.Models.LoginReq() { CompanyDB = Globals.SAPCompanyDB, Password = AvataxSettings.ServiceLayerSett.Password, UserName = AvataxSettings.ServiceLayerSett.UserName };
                // Hands the current global session to GetConnection along with the company
                // database and the configured credentials; a failed sign-in ends Process before
                // any row is touched.
                fr = await ServiceLayer.Methods.GetConnection(AvataxSettings.ServiceLayerSett, Globals.serviceLayerSession, loginReq);
                if (!fr.succeed) return fr;
                // The session is kept in Globals so that every later Get, Post and Delete in this
                // class, including those in the static helpers, uses it.
                Globals.serviceLayerSession = fr.returnObject as ServiceLayer.Models.SessionData;
                // Login end                

                for (int i = 0; i < process.BaseDocs.Count; i++)
                {
                    status = $"Line {i + 1} of {process.BaseDocs.Count}. Getting base document.";
                    process.LabelStatus.Caption = status;
                    // Maps the row's DocType to the Service Layer entity set used in the GET
                    // below, e.g. oDeliveryNotes to DeliveryNotes.
                    switch (process.BaseDocs[i].DocType)
                    {
                        case "oDrafts": objectEndpoint = "Drafts"; break;
                        case "oOrders": objectEndpoint = "Orders"; break;
                        case "oDeliveryNotes": objectEndpoint = "DeliveryNotes"; break;
                        case "oInvoices": objectEndpoint = "Invoices"; break;
                        case "oReturns": objectEndpoint = "Returns"; break;
                        case "oCreditNotes": objectEndpoint = "CreditNotes"; break;
                    }
                    // When the process already runs drafts into real documents, every base is read
                    // from the Drafts set whatever its DocType.
                    if(process.DraftToReal) objectEndpoint = "Drafts";

                    // Builds the key path, e.g. 'Orders(123)' for entry 123, and reads the whole
                    // document as JSON text.
                    fr = await ServiceLayer.Methods.Get(AvataxSettings.ServiceLayerSett, Globals.serviceLayerSession, $"{objectEndpoint}({process.BaseDocs[i].BaseDocEntry})");
                    // The first fetch failure marks only that row and stops Process; rows after it
                    // keep no DocJson and no document is built.
                    if (!fr.succeed)
                    {
                        process.BaseDocs[i].GetSucceed = false;
                        process.BaseDocs[i].GetMessage = fr.error;
                        return fr;
                    }
                    else
                        process.BaseDocs[i].DocJson = JObject.Parse(fr.returnObject.ToString());
                }

                // If any row is a draft, DraftToReal is turned on after all fetches. From here
                // CopyLines and CopyExpenses keep each draft line's own base references, and after
                // posting the bases are not closed; drafts are deleted instead when DeleteDraft is
                // set.
                if(process.BaseDocs.Count(x => x.DocType == "oDrafts")>0)
                    process.DraftToReal = true;

                while (process.HasUnprocessedDocuments)
                {
                    // The result is not checked here, so ending the loop depends on failing paths
                    // having set Processed on the rows they touched; a failure that touched none
                    // marks its header row, so the loop does not repeat it.
                    int unprocessed = process.BaseDocs.Count(x => !x.Processed);
                    // Each call builds and posts at most one target document, made of the first
                    // unprocessed row and the rows merged into it.
                    await CreateDocuments(docGenTarget, process);
                    // Worked case: with 3 rows unprocessed, a call that fails before flagging any
                    // row leaves the count at 3, so the first unprocessed row is forced to
                    // Processed and the next round starts with 2.
                    if (process.BaseDocs.Count(x => !x.Processed) == unprocessed)
                        process.BaseDocs.First(x => !x.Processed).Processed = true;
                    // LoopId numbers the rounds; CreateDocuments stamps it on each row it merges,
                    // and SetTargetComments uses it to list only the rows that went into the
                    // current document.
                    process.LoopId++;
                }

                // Reached even when some rounds failed; per-row ProcessSucceed and ProcessMessage
                // carry those outcomes.
                process.LabelStatus.Caption = $"Process completed.";
                fr.SetSucceed(true);
                return fr;
            }
            catch (Exception ex)
            {
                // Any exception from sign-in, fetching or parsing ends the whole run here and is
                // logged.
                fr.SetFailed(ex);
                Globals.LogError(ex, true);
                return fr;
            }
        }
        /// <summary>
        /// Builds and posts one target document. It reloads freight data, picks the header row,
        /// decides whether several rows merge, copies each accepted row in index order, then adds
        /// comments, checks quantities, calculates tax, draws down payments and posts, and may then
        /// close bases or delete drafts. Every failing step returns at once without posting; which
        /// rows were marked Processed by then decides what the next round takes up.
        /// </summary>
        private async Task<FunctionResult> CreateDocuments(DocGenTargetModel targetParams, DocGenProcessModelServiceLayer process)
        {
            FunctionResult fr = new FunctionResult();
            string status = "";
            // Indices of rows accepted for this target, collected as soon as a row matches and
            // before its copy steps; SetRowResult is called for them only after a successful post.
            List<int> processedDocuments = new List<int>();
            string msg;
            JObject targetDoc;

            try
            {
                // Runs first for every target document; a failure here returns before any row is
                // marked, so Process's guard then sets the header row aside.
                fr = await DataServiceLayer.FreightsCacheLoad();
                if (!fr.succeed) 
                {
                    process.LabelStatus.Caption = $"Error loading freights. {fr.error}";
                    return fr;
                }
                // The parameters are reloaded for each target document only when the integration
                // is enabled, before ShipViaLbsiIntegration can read them.
                if (AvataxSettings.ShipViaLbsiFreightEnabled)
                {
                    fr = await DataServiceLayer.ShipViaLbsiParamsGet();
                    if (!fr.succeed)
                    {
                        process.LabelStatus.Caption = $"Error loading ShipVia LBSi parameters. {fr.error}";
                        return fr;
                    }
                    // The cast with 'as' yields null if the returned object is of another type.
                    ShipViaLbsiParams = fr.returnObject as ShipViaLbsiParamsModel;
                }

                //Create empty document
                targetDoc = GetNewDocument();
                // Cleared per target so that PostDocument, CloseBaseDocuments and DeleteDraft act
                // only on rows merged into this document, not on those of earlier rounds.
                process.ProcessedDocs.Clear();

                // Index of the header row: the first row not yet Processed. For example, with rows
                // 0 and 1 done and row 2 open, iProcess is 2 and every candidate is compared with
                // row 2.
                int iProcess = 0;
                for(int i = 0; i <= process.BaseDocs.Count - 1; i++)
                {
                    if(process.BaseDocs[i].Processed == false)
                    {
                        iProcess = i;
                        break;
                    }
                }

                // Find out Multiple Documents
                process.MultipleDocs = false;
                // This first pass only decides MultipleDocs, before anything is copied, because
                // CopyHeader, CopyLines and CopyExpenses already need it while handling the header
                // row. The header row compared with itself is accepted by the same-document test
                // in DocumentIsToConsolidate.
                for(int i = iProcess; i <= process.BaseDocs.Count - 1; i++)
                {
                    if (process.BaseDocs[i].Processed == false)
                    {
                        // A call that reports an error stops the whole target; with a
                        // consolidating field absent from the header document, for instance,
                        // nothing is copied.
                        fr = await DocumentIsToConsolidate(process, process.BaseDocs[iProcess].DocJson, process.BaseDocs[i].DocJson);
                        if (!fr.succeed)
                        {
                            process.LabelStatus.Caption = $"Error. {fr.error}";
                            return fr;
                        }
                        else
                        {
                            if (Convert.ToBoolean(fr.returnObject))
                            {
                                // MultipleDocs turns true as soon as one row other than the header
                                // matches.
                                if (i != iProcess) process.MultipleDocs = true;
                            }
                        }
                    }
                }
                // Status prefix, e.g. 'Doc 3 of 5' when the header is the third row; reused by the
                // later captions of this target.
                status = $"Doc {iProcess + 1} of {process.BaseDocs.Count}";

                // The second pass repeats the same comparison and copies the matching rows. Rows
                // that do not match stay unprocessed and become candidates in a later round.
                for (int i = iProcess; i <= process.BaseDocs.Count - 1; i++)
                {
                    if (process.BaseDocs[i].Processed == false)
                    {
                        // Shows the object code and DocNum of the row being copied, read from its
                        // fetched JSON.
                        process.LabelStatus.Caption = $"{status}. Processing {process.BaseDocs[i].DocJson["DocObjectCode"].ToString()} {process.BaseDocs[i].DocJson["DocNum"].ToString()}";

                        // The decision is evaluated again rather than reused from the first pass,
                        // so with ConsolidateBP on the father-card lookups run a second time for
                        // each row.
                        fr = await DocumentIsToConsolidate(process, process.BaseDocs[iProcess].DocJson, process.BaseDocs[i].DocJson);
                        if (!fr.succeed)
                        {
                            process.LabelStatus.Caption = $"Error. {fr.error}";
                            return fr;
                        }
                        else
                        {
                            if (Convert.ToBoolean(fr.returnObject))
                            {
                                processedDocuments.Add(i);
                                bool isHeaderDocument = false;
                                // Only the header row fills the document-level fields. The order
                                // matters: CopyHeader sets DocCurrency, DocType and
                                // UseShpdGoodsAct, which the later rows are checked against.
                                if (i == iProcess)
                                {
                                    isHeaderDocument = true;

                                    // SetTargetHeader adds its properties with JObject.Add, which
                                    // throws for a key already present, so it must run once on the
                                    // fresh document.
                                    fr = SetTargetHeader(targetParams, targetDoc, process.BaseDocs[i]);
                                    if (!fr.succeed) return fr;

                                    // Runs after SetTargetHeader, replaces its DocDate and TaxDate
                                    // according to the chosen date modes, and adds DocDueDate.
                                    fr = SetDocumentDates(targetParams, targetDoc, process.BaseDocs[i]);
                                    if (!fr.succeed) return fr;

                                    fr = await CopyHeader(process, targetParams, targetDoc, process.BaseDocs[i]);
                                    if (!fr.succeed) return fr;
                                    // With the additional-address setting on, the ship-to part of
                                    // AddressExtension is built from the header's U_AIS fields;
                                    // otherwise the base's AddressExtension is taken whole.
                                    if (AvataxSettings.UseAISadd)
                                    {
                                        // Use Additional Shipping Address
                                        fr = CopyAddressExtensionAIS(process.BaseDocs[i].DocJson, targetDoc);
                                        if (!fr.succeed) return fr;
                                    }
                                    else
                                    {
                                        fr = CopyAddressExtension(process.BaseDocs[i].DocJson, targetDoc);
                                        if (!fr.succeed) return fr;
                                    }
                                }
                                else
                                {
                                    // Every non-header row must share the target's currency. Rows
                                    // are copied in index order, so the header row is already
                                    // copied and marked Processed here; after this failure neither
                                    // row is tried again and no document is posted for them.
                                    // Worked case: rows 0 and 1 match but differ in currency; row
                                    // 0 is copied, row 1 fails here, both end Processed and
                                    // flagged failed, and the next round starts at row 2.
                                    if (string.Compare(targetDoc["DocCurrency"].ToString(), process.BaseDocs[i].DocJson["DocCurrency"].ToString()) != 0)
                                    {
                                        fr.SetFailed($"Currency of document #{process.BaseDocs[i].DocJson["DocNum"]} does not match the one of document #{process.BaseDocs[iProcess].DocJson["DocNum"]}.");
                                        process.LabelStatus.Caption = $"Error. {fr.error}";

                                        // The same text goes to the SAP client status bar, so the
                                        // user sees it as well as the label.
                                        Globals.SBOApplication.StatusBar.SetText(fr.error, SAPbouiCOM.BoMessageTime.bmt_Long, SAPbouiCOM.BoStatusBarMessageType.smt_Error);

                                        process.BaseDocs[i].ProcessSucceed = false;
                                        process.BaseDocs[iProcess].ProcessSucceed = false;

                                        process.BaseDocs[i].Processed = true;
                                        process.BaseDocs[i].ProcessMessage = "Check SAP System Message Log";
                                        process.BaseDocs[iProcess].ProcessMessage = "Check SAP System Message Log";
                                        
                                        return fr;
                                    }
                                    // Item and service documents cannot be mixed; a mismatch is
                                    // handled as for currency.
                                    if (targetDoc["DocType"].ToString() != process.BaseDocs[i].DocJson["DocType"].ToString())
                                    {
                                        fr.SetFailed($"Document type of document #{process.BaseDocs[i].DocJson["DocNum"]} does not match the one of document #{process.BaseDocs[iProcess].DocJson["DocNum"]}.");
                                        process.LabelStatus.Caption = $"Error. {fr.error}";

                                        Globals.SBOApplication.StatusBar.SetText(fr.error, SAPbouiCOM.BoMessageTime.bmt_Long, SAPbouiCOM.BoStatusBarMessageType.smt_Error);

                                        process.BaseDocs[i].ProcessSucceed = false;
                                        process.BaseDocs[iProcess].ProcessSucceed = false;

                                        process.BaseDocs[i].Processed = true;
                                        process.BaseDocs[i].ProcessMessage = "Check SAP System Message Log";
                                        process.BaseDocs[iProcess].ProcessMessage = "Check SAP System Message Log";

                                        return fr;
                                    }
                                    // UseShpdGoodsAct is recorded by CopyHeader only in its branch
                                    // that copies the header base as it stands; while it is null
                                    // this comparison is skipped. A mismatch is handled as for
                                    // currency.
                                    if (process.UseShpdGoodsAct != null && process.UseShpdGoodsAct != process.BaseDocs[i].DocJson["UseShpdGoodsAct"].ToString())
                                    {
                                        fr.SetFailed($"Different types of documents cannot be processed. [Use Shipped Goods Account]. Doc #{process.BaseDocs[iProcess].DocJson["DocNum"]}.");
                                        process.LabelStatus.Caption = $"Error. {fr.error}";

                                        Globals.SBOApplication.StatusBar.SetText(fr.error, SAPbouiCOM.BoMessageTime.bmt_Long, SAPbouiCOM.BoStatusBarMessageType.smt_Error);

                                        process.BaseDocs[i].ProcessSucceed = false;
                                        process.BaseDocs[iProcess].ProcessSucceed = false;

                                        process.BaseDocs[i].Processed = true;
                                        process.BaseDocs[i].ProcessMessage = "Check SAP System Message Log";
                                        process.BaseDocs[iProcess].ProcessMessage = "Check SAP System Message Log";

                                        return fr;
                                    }
                                }

                                // Runs for every accepted row, header included, appending that
                                // row's open lines after the ones already in the target.
                                fr = CopyLines(process.BaseDocs[i], targetDoc, process);
                                if (!fr.succeed)
                                {
                                    process.LabelStatus.Caption = $"Error setting lines. {fr.error}";
                                    return fr;
                                }
                                // isHeaderDocument tells CopyExpenses whether the added shipping
                                // freight sets the line total or adds to it.
                                fr = await CopyExpenses(process.BaseDocs[i], targetDoc, process, isHeaderDocument, process.MultipleDocs);
                                if (!fr.succeed)
                                {
                                    process.LabelStatus.Caption = $"Error setting expenses. {fr.error}";
                                    return fr;
                                }

                                // Two independent UDF-to-freight settings, each with its own UDF
                                // and freight code, are applied to every accepted row, so the
                                // amounts add up across merged documents.
                                if (process.ConsolidateUdfToFreight)
                                {
                                    fr = CopyUdfToFreight(process.BaseDocs[i], targetDoc, process.ConsolidateUdfToFreight_UDF, process.ConsolidateUdfToFreight_FreightCode);
                                    if (!fr.succeed)
                                    {
                                        process.LabelStatus.Caption = $"Error copying UDF to freight. {fr.error}";
                                        return fr;
                                    }
                                }
                                if (process.ConsolidateUdfToFreight2)
                                {
                                    fr = CopyUdfToFreight(process.BaseDocs[i], targetDoc, process.ConsolidateUdfToFreight_UDF2, process.ConsolidateUdfToFreight_FreightCode2);
                                    if (!fr.succeed)
                                    {
                                        process.LabelStatus.Caption = $"Error copying UDF to freight. {fr.error}";
                                        return fr;
                                    }
                                }
                                // The freight from ShipViaLbsiIntegration is applied per accepted
                                // row after the other expenses; that method returns early unless
                                // its own parameters match the target type.
                                if (AvataxSettings.ShipViaLbsiFreightEnabled)
                                {
                                    fr = ShipViaLbsiIntegration(process.BaseDocs[i], targetDoc, process, isHeaderDocument);
                                    if (!fr.succeed)
                                    {
                                        process.LabelStatus.Caption = $"Error in ShipVia Integration process. {fr.error}";
                                        return fr;
                                    }
                                }
                                // A row is marked Processed and stamped with the LoopId only after
                                // all its copy steps succeed; a failing step returns before this,
                                // leaving the row open unless that step flagged it itself.
                                process.BaseDocs[i].Processed = true;
                                process.BaseDocs[i].LoopId = process.LoopId;
                                process.ProcessedDocs.Add(i);
                            }
                        }
                    }
                }

                // Document level 
                fr = SetTargetComments(targetDoc, process);
                // Comments are set only after the loop, because they list every row stamped with
                // the current LoopId.
                if (!fr.succeed)
                {
                    process.LabelStatus.Caption = $"Error setting comments for new document. {fr.error}";
                    return fr;
                }
                // A zero quantity fails the target and writes the message on every row from the
                // header index to the end of the list. The merged rows are already Processed, so
                // they are not tried again, while later rows that were not merged still get their
                // own round.
                if (process.PreventLinesQtyZero)
                {
                    fr = DocumentHasLinesWithZeroQuantity(targetDoc);
                    if (!fr.succeed)
                    {
                        msg = "Found line with quantity zero. Before tax calculation. Not processing";
                        for (int i = iProcess; i <= process.BaseDocs.Count - 1; i++)
                        {
                            process.BaseDocs[i].ProcessSucceed = false;
                            process.BaseDocs[i].ProcessMessage = msg;
                        }
                        return fr;
                    }
                }

                #region Calculate Taxation

                // Tax is worked out on the JSON before the document exists in SAP;
                // SapDocIsForTaxCalculation decides whether this step runs at all.
                process.LabelStatus.Caption = $"{status}. Calculating taxes with AvaTax";
                bool docIsForTaxCalculation = TaxBizServiceLayer.SapDocIsForTaxCalculation(targetDoc, true);
                if (docIsForTaxCalculation)
                {
                    fr = await TaxBizServiceLayer.CalculateAndSaveTaxToJson(targetDoc, SAPbobsCOM.BoObjectTypes.oOrders, false, false, true, false, false, false, "B1CALC", true, true);
                    if (!fr.succeed)
                    {
                        // A failed calculation may still be tolerated: returnObject is read as a
                        // boolean and only true lets the run go on. For instance, returnObject
                        // 'True' continues without tax, while null or 'False' flags the rows from
                        // the header index onward and returns.
                        bool valRes = false;
                        if (fr.returnObject != null)
                            if (bool.TryParse(fr.returnObject.ToString(), out bool valBool)) valRes = valBool;
                        if (!valRes)
                        {
                            for (int i = iProcess; i <= process.BaseDocs.Count - 1; i++)
                            {
                                process.BaseDocs[i].ProcessSucceed = false;
                                process.BaseDocs[i].ProcessMessage = fr.error;
                            }
                            return fr;
                        }
                        // Clearing the flag skips the later AvaTax posting step and adds '. Tax
                        // not calculated' to each row's post message.
                        docIsForTaxCalculation = false;
                    }
                }

                #endregion Calculate Taxation

                #region Copying downpayments

                // Runs after the tax step and before posting; it only does work when the target is
                // an invoice.
                fr = await CopyDownPayments(process, targetParams, targetDoc);
                if (!fr.succeed)
                {
                    process.LabelStatus.Caption = $"Error copying Down Payments. {fr.error}";
                    return fr;
                }

                #endregion Copying downpayments

                #region Post document

                process.LabelStatus.Caption = $"{status}. Creating new document in SAP";
                // The full JSON body is written to the debug log before the post.
                Error.DebugLog("Creating new document in SAP");
                Error.DebugLog(targetDoc.ToString());
                // PostDocument itself writes success or failure, and on success the new DocEntry
                // and DocNum, on the rows in ProcessedDocs.
                fr = await PostDocument(process, targetDoc, targetParams);
                if (!fr.succeed)
                {
                    Error.Logger.Info("Service Layer document failed");
                    Error.Logger.Info(targetDoc.ToString());
                    // On a post failure the rows from the header index onward are flagged failed;
                    // the merged rows were already marked Processed during copying, so they are
                    // not tried again.
                    for (int i = iProcess; i <= process.BaseDocs.Count - 1; i++)
                        process.BaseDocs[i].ProcessSucceed = false;
                    return fr;
                }
                // Default post message for the rows from the header index onward, replaced or
                // extended below by the AvaTax outcome.
                for (int i = iProcess; i <= process.BaseDocs.Count - 1; i++)
                    process.BaseDocs[i].ProcessPostMessage = "SAP Document created";
                // The Service Layer's response to the POST holds the created document, whose
                // DocEntry is used for the AvaTax step below.
                JObject newDocJson = JObject.Parse(fr.returnObject.ToString());

                // Only a real, non-draft invoice or credit note that had its tax calculated is
                // sent to AvaTax again, now by the new document's DocEntry.
                if (docIsForTaxCalculation && (!targetParams.IsDraft && (targetParams.TargetDoc == SAPbobsCOM.BoObjectTypes.oInvoices || targetParams.TargetDoc == SAPbobsCOM.BoObjectTypes.oCreditNotes)))
                {
                    process.LabelStatus.Caption = $"{status}. Posting document in AvaTax";
                    fr = await TaxBizServiceLayer.CalculateAndSaveTax(int.Parse(newDocJson["DocEntry"].ToString()), targetParams.TargetDoc, true, false, false, false, false, false, "", true, true);
                    if (!fr.succeed)
                    {
                        // Same tolerance rule as before posting: a returnObject of true turns the
                        // failure into a warning, so the rows keep ProcessSucceed true but show
                        // the returned error text in both messages.
                        bool valRes = false;
                        if (fr.returnObject != null)
                            if (bool.TryParse(fr.returnObject.ToString(), out bool valBool)) valRes = valBool;
                        if (!valRes)
                        {
                            process.LabelStatus.Caption = $"Error posting to AvaTax. {fr.error}";
                            for (int i = iProcess; i <= process.BaseDocs.Count - 1; i++)
                            {
                                process.BaseDocs[i].ProcessSucceed = false;
                                process.BaseDocs[i].ProcessMessage = fr.error;
                                process.BaseDocs[i].ProcessPostMessage = fr.error;
                            }
                            return fr;
                        }
                        process.LabelStatus.Caption = $"Warning. {fr.error}";
                        for (int i = iProcess; i <= process.BaseDocs.Count - 1; i++)
                        {
                            process.BaseDocs[i].ProcessSucceed = true;
                            process.BaseDocs[i].ProcessMessage = fr.error;
                            process.BaseDocs[i].ProcessPostMessage = fr.error;
                        }
                    }
                    else
                    {
                        // The success text replaces the default post message for the rows from the
                        // header index onward.
                        for (int i = iProcess; i <= process.BaseDocs.Count - 1; i++)
                            process.BaseDocs[i].ProcessPostMessage = "SAP Document created. Posted to Avalara";
                    }
                }
                // Appends to whatever post message is set, for example 'SAP Document created. Tax
                // not calculated'.
                if (!docIsForTaxCalculation)
                {
                    for (int i = iProcess; i <= process.BaseDocs.Count - 1; i++)
                        process.BaseDocs[i].ProcessPostMessage += ". Tax not calculated";
                }

                // Close Base Documents
                // Can't close document that was used to create Drafts that were used
                // to create document, so separe if condition
                if (!process.DraftToReal && process.CloseBaseDocs && !targetParams.IsDraft)
                    await CloseBaseDocuments(process);

                // Delete Draft Used to Create Real Document
                if (process.DraftToReal && !targetParams.IsDraft && process.DeleteDraft)
                    await DeleteDraft(process);

                // Each row accepted into this target gets its result written back through
                // SetRowResult, after any closing or draft deletion.
                foreach (int x in processedDocuments)
                    process.SetRowResult(process.BaseDocs[x]);

                #endregion Post document

                fr.SetSucceed();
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
        /// Starts a target with an empty AddressExtension object and empty arrays for lines,
        /// special lines, header expenses and down payments, so later steps can cast and append to
        /// them without null checks.
        /// </summary>
        public static JObject GetNewDocument()
        {
            JObject targetDoc = new JObject();
            targetDoc.Add("AddressExtension", new JObject());
            targetDoc.Add("DocumentLines", new JArray());
            targetDoc.Add("DocumentSpecialLines", new JArray());
            targetDoc.Add("DocumentAdditionalExpenses", new JArray());
            targetDoc.Add("DownPaymentsToDraw", new JArray());
            return targetDoc;
        }

        /// <summary>
        /// Decides whether secondDoc may be merged into a target headed by firstDoc. The decision
        /// is passed to SetSucceed, and CreateDocuments reads it back with
        /// Convert.ToBoolean(fr.returnObject) after checking succeed; a SetFailed result is an
        /// error that stops the target. Rule groups run in the order shown, any group can reject
        /// and return at once, and most passing groups set true. With no group enabled, two
        /// different documents keep the initial false and are not merged.
        /// </summary>
        public static async Task<FunctionResult> DocumentIsToConsolidate(DocGenProcessModelServiceLayer process, JObject firstDoc, JObject secondDoc)
        {
            FunctionResult fr = new FunctionResult();
            string val1, val2;
            try
            {
                // Starting value: not mergeable.
                fr.SetSucceed(false);
                // A document compared with itself (same CardCode, DocType and DocEntry) is
                // accepted before any rule, which is how the header row matches itself in
                // CreateDocuments.
                if ((firstDoc["CardCode"].ToString() == secondDoc["CardCode"].ToString()) && (firstDoc["DocType"].ToString() == secondDoc["DocType"].ToString()) && (firstDoc["DocEntry"].ToString() == secondDoc["DocEntry"].ToString()))
                {
                    fr.SetSucceed(true);
                    return fr;
                }

                // Business-partner rule: both documents must resolve to the same father card.
                if (process.ConsolidateBP)
                {
                    fr = await DataServiceLayer.FatherCardGet(firstDoc["CardCode"].ToString(), "D");
                    if (!fr.succeed) return fr;
                    string bpA = fr.returnObject.ToString();

                    fr = await DataServiceLayer.FatherCardGet(secondDoc["CardCode"].ToString(), "D");
                    if (!fr.succeed) return fr;
                    string bpB = fr.returnObject.ToString();

                    // Different father cards reject; equal ones set true, which a later group can
                    // still override by rejecting.
                    if (bpA != bpB)
                    {
                        fr.SetSucceed(false);
                        return fr;
                    }
                    else
                        fr.SetSucceed(true);
                }

                // Up to four configured header fields must hold the same trimmed value. Passing
                // these checks does not itself set true; the result stays what an earlier group
                // left.
                if (process.ConsolidateOptional)
                {
                    if (!string.IsNullOrEmpty(process.Consby1))
                    {
                        // Only the first document is checked for the field; its absence is
                        // reported as an error, which makes CreateDocuments stop this target.
                        if (firstDoc[process.Consby1] == null)
                        {
                            fr.SetFailed($"Consolidating field {process.Consby1} doesn't exists on the document");
                            return fr;
                        }
                        val1 = firstDoc[process.Consby1].ToString().Trim();
                        val2 = secondDoc[process.Consby1].ToString().Trim();
                        if (val1 != val2)
                        {
                            fr.SetSucceed(false);
                            return fr;
                        }
                        else
                        {
                            // With NoConsBlank on, two blanks count as no match, e.g. both values
                            // '' after trimming.
                            if (string.IsNullOrEmpty(val1) && process.NoConsBlank)
                            {
                                fr.SetSucceed(false);
                                return fr;
                            }
                        }
                    }
                    // Same rule for the second configured field, and likewise below for the third
                    // and fourth.
                    if (!string.IsNullOrEmpty(process.Consby2))
                    {
                        if (firstDoc[process.Consby2] == null)
                        {
                            fr.SetFailed($"Consolidating field {process.Consby2} doesn't exists on the document");
                            return fr;
                        }
                        val1 = firstDoc[process.Consby2].ToString().Trim();
                        val2 = secondDoc[process.Consby2].ToString().Trim();
                        if (val1 != val2)
                        {
                            fr.SetSucceed(false);
                            return fr;
                        }
                        else
                        {
                            if (string.IsNullOrEmpty(val1) && process.NoConsBlank)
                            {
                                fr.SetSucceed(false);
                                return fr;
                            }
                        }
                    }
                    if (!string.IsNullOrEmpty(process.Consby3))
                    {
                        if (firstDoc[process.Consby3] == null)
                        {
                            fr.SetFailed($"Consolidating field {process.Consby3} doesn't exists on the document");
                            return fr;
                        }
                        val1 = firstDoc[process.Consby3].ToString().Trim();
                        val2 = secondDoc[process.Consby3].ToString().Trim();
                        if (val1 != val2)
                        {
                            fr.SetSucceed(false);
                            return fr;
                        }
                        else
                        {
                            if (string.IsNullOrEmpty(val1) && process.NoConsBlank)
                            {
                                fr.SetSucceed(false);
                                return fr;
                            }
                        }
                    }
                    if (!string.IsNullOrEmpty(process.Consby4))
                    {
                        if (firstDoc[process.Consby4] == null)
                        {
                            fr.SetFailed($"Consolidating field {process.Consby4} doesn't exists on the document");
                            return fr;
                        }
                        val1 = firstDoc[process.Consby4].ToString().Trim();
                        val2 = secondDoc[process.Consby4].ToString().Trim();
                        if (val1 != val2)
                        {
                            fr.SetSucceed(false);
                            return fr;
                        }
                        else
                        {
                            if (string.IsNullOrEmpty(val1) && process.NoConsBlank)
                            {
                                fr.SetSucceed(false);
                                return fr;
                            }
                        }
                    }
                }
                // Default rule: same customer, same BaseType on the first document line, and same
                // DocType. Two documents for one customer whose first lines come from the same
                // kind of base are accepted.
                if (process.ConsolidateDefault)
                {
                    if (firstDoc["CardCode"].ToString() != secondDoc["CardCode"].ToString())
                    {
                        fr.SetSucceed(false);
                        return fr;
                    }
                    // Only the first line's BaseType is compared; the other lines are not looked
                    // at.
                    if (firstDoc["DocumentLines"].FirstOrDefault()["BaseType"].ToString() != secondDoc["DocumentLines"].FirstOrDefault()["BaseType"].ToString())
                    {
                        fr.SetSucceed(false);
                        return fr;
                    }
                    if (firstDoc["DocType"].ToString() != secondDoc["DocType"].ToString())
                    {
                        fr.SetSucceed(false);
                        return fr;
                    }
                    fr.SetSucceed(true);
                }
                // Ship-to rule: ShipToCode must be equal as text.
                if (process.ConsolidateShipTo)
                {
                    if (firstDoc["ShipToCode"].ToString() != secondDoc["ShipToCode"].ToString())
                    {
                        fr.SetSucceed(false);
                        return fr;
                    }
                    fr.SetSucceed(true);
                }
                // NumAtCard rule: an absent property on either side rejects, a blank on either
                // side is accepted, and two non-blank values must be equal. For example 'PO1'
                // against '' passes, 'PO1' against 'PO2' does not.
                if (process.ConsolidateNumAtCard)
                {
                    if (firstDoc["NumAtCard"] == null || secondDoc["NumAtCard"] == null)
                    {
                        fr.SetSucceed(false);
                        return fr;
                    }
                    if (!string.IsNullOrEmpty(firstDoc["NumAtCard"].ToString()) && !string.IsNullOrEmpty(secondDoc["NumAtCard"].ToString()))
                        if (firstDoc["NumAtCard"].ToString() != secondDoc["NumAtCard"].ToString())
                        {
                            fr.SetSucceed(false);
                            return fr;
                        }
                    fr.SetSucceed(true);
                }
                return fr;
            }
            catch (Exception ex)
            {
                fr.SetFailed(ex);
                Globals.LogError(ex, true);
                return fr;
            }
        }

        /// <summary>
        /// Adds the fixed header fields of a new target: open and not cancelled status, target
        /// object code, optional reserve-invoice flag, initial dates from the user inputs, the
        /// chosen series and two U_VALRABEX flags set to 'Y'. A failure marks the base row failed
        /// but not Processed.
        /// </summary>
        public static FunctionResult SetTargetHeader(Models.DocGenTargetModel targetParams, JObject targetDoc, DocGenBaseDocModelServiceLayer baseDocument)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                targetDoc.Add("DocumentStatus", "bost_Open");
                targetDoc.Add("Cancelled", "tNO");
                // TargetDoc is an SAPbobsCOM.BoObjectTypes value, so ToString gives the enum name,
                // e.g. 'oInvoices', which ShipViaLbsiIntegration later compares against.
                targetDoc.Add("DocObjectCode", targetParams.TargetDoc.ToString());
                if (targetParams.IsReserveInvoice)
                    targetDoc.Add("ReserveInvoice", "tYES");
                // These two dates are provisional; SetDocumentDates overwrites them.
                targetDoc.Add("DocDate", targetParams.PostingDate.ToString("yyyy-MM-dd"));
                targetDoc.Add("TaxDate", targetParams.DocumentDate.ToString("yyyy-MM-dd"));
                targetDoc.Add("Series", targetParams.Series);
                targetDoc.Add("U_VALRABEX_ATCRE", "Y");
                targetDoc.Add("U_VALRABEX_ATCAL", "Y");
                fr.SetSucceed();
                return fr;
            }
            catch (Exception ex)
            {
                fr.SetFailed(ex);
                Globals.LogError(ex, true);
                baseDocument.ProcessSucceed = false;
                baseDocument.ProcessMessage = ex.Message;
                return fr;
            }
        }

        /// <summary>
        /// Sets DocDate, TaxDate and DocDueDate from the three date modes, adding each key as an
        /// empty string first when absent. DocDate falls back to today, TaxDate to the user's
        /// document date. For DocDueDate any mode other than UserInput reads the base's payment
        /// terms first, so a base lacking ExtraDays, ExtraMonth or StartFrom fails the step even in
        /// Today mode.
        /// </summary>
        public static FunctionResult SetDocumentDates (Models.DocGenTargetModel targetParams, JObject targetDoc, DocGenBaseDocModelServiceLayer baseDocument)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                if (!targetDoc.ContainsKey("DocDate")) targetDoc.Add("DocDate", "");
                switch (targetParams.PostingDateMode)
                {
                    // BaseDocValue takes the base document's own value as it came from the Service
                    // Layer, without reformatting.
                    case DocDateModeType.BaseDocValue: targetDoc["DocDate"] = baseDocument.DocJson["DocDate"]; break;
                    case DocDateModeType.Today: targetDoc["DocDate"] = DateTime.Now.ToString("yyyy-MM-dd"); break;
                    case DocDateModeType.UserInput: targetDoc["DocDate"] = targetParams.PostingDate.ToString("yyyy-MM-dd"); break;
                    default: targetDoc["DocDate"] = DateTime.Now.ToString("yyyy-MM-dd"); break;
                }

                if (!targetDoc.ContainsKey("TaxDate")) targetDoc.Add("TaxDate", "");
                switch (targetParams.DocumentDateMode)
                {
                    case DocDateModeType.BaseDocValue: targetDoc["TaxDate"] = baseDocument.DocJson["TaxDate"]; break;
                    case DocDateModeType.Today: targetDoc["TaxDate"] = DateTime.Now.ToString("yyyy-MM-dd"); break;
                    case DocDateModeType.UserInput: targetDoc["TaxDate"] = targetParams.DocumentDate.ToString("yyyy-MM-dd"); break;
                    default: targetDoc["TaxDate"] = targetParams.DocumentDate.ToString("yyyy-MM-dd"); break;
                }

                if (!targetDoc.ContainsKey("DocDueDate")) targetDoc.Add("DocDueDate", "");
                if (targetParams.DocDueDateMode == DocDueDateModeType.UserInput)
                {
                    targetDoc["DocDueDate"] = targetParams.DocDueDate.ToString("yyyy-MM-dd");
                }
                else
                {
                    // Terms come from the header base only; ExtraDays and ExtraMonth are parsed as
                    // integers, and a non-numeric value throws into the catch below.
                    PaymentTermsModel terms = new PaymentTermsModel()
                    {
                        ExtraDays = int.Parse(baseDocument.DocJson["ExtraDays"].ToString()),
                        ExtraMonths = int.Parse(baseDocument.DocJson["ExtraMonth"].ToString())
                    };
                    // A StartFrom value outside these four cases leaves StartFrom as the model
                    // sets it by default.
                    switch (baseDocument.DocJson["StartFrom"].ToString())
                    {
                        case "pdt_MonthStart": terms.StartFrom = PaymentTermsModel.StartFromEnum.MonthBeginning; break;
                        case "pdt_HalfMonth": terms.StartFrom = PaymentTermsModel.StartFromEnum.MidMonth; break;
                        case "pdt_MonthEnd": terms.StartFrom = PaymentTermsModel.StartFromEnum.MonthEnd; break;
                        case "pdt_None": terms.StartFrom = PaymentTermsModel.StartFromEnum.SameDate; break;
                    }
                    switch (targetParams.DocDueDateMode)
                    {
                        case DocDueDateModeType.Today: targetDoc["DocDueDate"] = DateTime.Now.ToString("yyyy-MM-dd"); break;
                        case DocDueDateModeType.TodayPlusTerms: targetDoc["DocDueDate"] = DueDateCalculate(DateTime.Now, terms).ToString("yyyy-MM-dd"); break;
                        case DocDueDateModeType.BaseDocDatePlusTerms: targetDoc["DocDueDate"] = DueDateCalculate(DateTime.Parse(baseDocument.DocJson["DocDate"].ToString()), terms).ToString("yyyy-MM-dd"); break;
                        // Counts from targetParams.DocumentDate, the user's document date, not
                        // from the TaxDate set above when another mode chose it.
                        case DocDueDateModeType.TargetDocDatePlusTerms: targetDoc["DocDueDate"] = DueDateCalculate(targetParams.DocumentDate, terms).ToString("yyyy-MM-dd"); break;
                        default: targetDoc["DocDueDate"] = targetParams.DocDueDate.ToString("yyyy-MM-dd"); break;
                    }
                }
                fr.SetSucceed();
                return fr;
            }
            catch (Exception ex)
            {
                fr.SetFailed(ex);
                Globals.LogError(ex, true);
                baseDocument.ProcessSucceed = false;
                baseDocument.ProcessMessage = ex.Message;
                return fr;
            }
        }

        /// <summary>
        /// Applies payment terms: first moves to the start point (the 1st, the 15th or the 14th in
        /// February, or the month's last day; SameDate and other values keep the date), then adds
        /// ExtraDays, then ExtraMonths. Worked case: a 20th in a 30-day month with MonthEnd, 10
        /// days and 1 month gives the 30th, then the 10th of the next month, then the 10th of the
        /// month after. AddMonths clamps, so a 31st plus one month in a 30-day month gives the
        /// 30th. An exception returns the base date unchanged.
        /// </summary>
        public static DateTime DueDateCalculate(DateTime baseDate, PaymentTermsModel terms)
        {
            DateTime actDate = baseDate;
            try
            {
                switch (terms.StartFrom)
                {
                    case PaymentTermsModel.StartFromEnum.MonthBeginning:
                        actDate = new DateTime(baseDate.Year, baseDate.Month, 1);
                        break;
                    case PaymentTermsModel.StartFromEnum.MidMonth:
                        if (baseDate.Month == 2) actDate = new DateTime(baseDate.Year, baseDate.Month, 14);
                        else actDate = new DateTime(baseDate.Year, baseDate.Month, 15);
                        break;
                    case PaymentTermsModel.StartFromEnum.MonthEnd:
                        DateTime dt = new DateTime(baseDate.Year, baseDate.Month, 1);
                        dt = dt.AddMonths(1);
                        actDate = dt.AddDays(-1);
                        break;
                }

                DateTime resDt = actDate.AddDays(terms.ExtraDays);
                return resDt.AddMonths(terms.ExtraMonths);
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                return baseDate;
            }
        }

        /// <summary>
        /// Copies header data from the header base into the target. With ConsolidateBP and several
        /// merged documents, customer data comes from the father card, or the base's own card when
        /// none is returned, and its business-partner record, and several per-document fields are
        /// set blank; otherwise the base header is copied as it stands, including its U_ fields.
        /// Discounts follow MultipleDocs in both cases.
        /// </summary>
        public static async Task<FunctionResult> CopyHeader(DocGenProcessModelServiceLayer process, DocGenTargetModel targetParams, JObject targetDoc, DocGenBaseDocModelServiceLayer baseDocument)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                if (baseDocument.DocJson["BPL_IDAssignedToInvoice"] != null)
                    targetDoc.Add("BPL_IDAssignedToInvoice", baseDocument.DocJson["BPL_IDAssignedToInvoice"].ToString());

                if (process.ConsolidateBP && process.MultipleDocs)
                {
                    fr = await DataServiceLayer.FatherCardGet(baseDocument.DocJson["CardCode"].ToString(), "D");
                    if (!fr.succeed) return fr;
                    string consolidateBP = fr.returnObject.ToString();

                    // An empty father card means the base's own CardCode becomes the target
                    // customer.
                    if (string.IsNullOrEmpty(consolidateBP))
                        consolidateBP = baseDocument.DocJson["CardCode"].ToString();

                    fr = await DataServiceLayer.BusinessPartnerGet(consolidateBP);
                    if (!fr.succeed) return fr;

                    var bp = fr.returnObject as BusinessPartnerModel;
                    targetDoc.Add("CardCode", consolidateBP);
                    targetDoc.Add("CardName", bp.CardName);
                    targetDoc.Add("Address", bp.Address);

                    if (AvataxSettings.UseAISadd)
                    {
                        targetDoc.Add("ShipToCode", "");
                        // Address2 is the five U_AIS fields, each trimmed, joined by single spaces
                        // in the order street, city, state, zip and country.
                        targetDoc.Add("Address2", baseDocument.DocJson["U_AISStreet"].ToString().Trim() + ' ' + baseDocument.DocJson["U_AISCity"].ToString().Trim() + ' ' + baseDocument.DocJson["U_AISState"].ToString().Trim() + ' ' + baseDocument.DocJson["U_AISZip"].ToString().Trim() + ' ' + baseDocument.DocJson["U_AISCntry"].ToString().Trim());
                    }
                    else
                    {
                        targetDoc.Add("ShipToCode", bp.ShipToDef);
                        // Address2 is copied unless DoNotCopyAddressIfDocHasShipTo is on and the
                        // partner has a default ship-to; && binds tighter than ||, so the test
                        // reads !A || (A && B).
                        if (!AvataxSettings.DoNotCopyAddressIfDocHasShipTo || AvataxSettings.DoNotCopyAddressIfDocHasShipTo && String.IsNullOrEmpty(bp.ShipToDef)) targetDoc.Add("Address2", baseDocument.DocJson["Address2"]);
                    }
                    targetDoc.Add("PayToCode", bp.BillToDef);

                    targetDoc.Add("DocCurrency", baseDocument.DocJson["DocCurrency"]);
                    targetDoc.Add("DocRate", baseDocument.DocJson["DocRate"]);
                    targetDoc.Add("DocType", baseDocument.DocJson["DocType"]);
                    
                    targetDoc.Add("NumAtCard", "");
                    targetDoc.Add("SalesPersonCode", "");

                    targetDoc.Add("U_VALRABEX_ATCOMCOD", baseDocument.DocJson["U_VALRABEX_ATCOMCOD"]);
                    targetDoc.Add("U_VALRABEX_CUUT", "");
                    targetDoc.Add("U_VALRABEX_TAXINCL", "N");
                    targetDoc.Add("U_VALRABEX_REVCALC", "N");
                    targetDoc.Add("U_VALRABEX_LOCATION", "");
                    targetDoc.Add("U_VALRABEX_TAXODAT", "");
                }
                else
                {
                    targetDoc.Add("CardCode", baseDocument.DocJson["CardCode"]);
                    targetDoc.Add("CardName", baseDocument.DocJson["CardName"]);
                    targetDoc.Add("Address", baseDocument.DocJson["Address"]);
                    string shipTo = baseDocument.DocJson["ShipToCode"] == null ? "" : baseDocument.DocJson["ShipToCode"].ToString();
                    // Same address rule as the merged branch, but against the base's own
                    // ShipToCode; an absent ShipToCode counts as empty.
                    if (!AvataxSettings.DoNotCopyAddressIfDocHasShipTo || (AvataxSettings.DoNotCopyAddressIfDocHasShipTo && String.IsNullOrEmpty(shipTo))) targetDoc.Add("Address2", baseDocument.DocJson["Address2"]);
                    targetDoc.Add("AgentCode", baseDocument.DocJson["AgentCode"]);
                    targetDoc.Add("BPChannelCode", baseDocument.DocJson["BPChannelCode"]);
                    targetDoc.Add("BPChannelContact", baseDocument.DocJson["BPChannelContact"]);
                    targetDoc.Add("CancelDate", baseDocument.DocJson["CancelDate"]);
                    targetDoc.Add("ContactPersonCode", baseDocument.DocJson["ContactPersonCode"]);
                    targetDoc.Add("DocCurrency", baseDocument.DocJson["DocCurrency"]);
                    targetDoc.Add("DocRate", baseDocument.DocJson["DocRate"]);
                    targetDoc.Add("DocType", baseDocument.DocJson["DocType"]);

                    targetDoc.Add("ShipToCode", baseDocument.DocJson["ShipToCode"]);
                    targetDoc.Add("PayToCode", baseDocument.DocJson["PayToCode"]);

                    targetDoc.Add("FederalTaxID", baseDocument.DocJson["FederalTaxID"]);
                    targetDoc.Add("NumAtCard", baseDocument.DocJson["NumAtCard"]);
                    targetDoc.Add("Reference1", baseDocument.DocJson["Reference1"]);
                    targetDoc.Add("Reference2", baseDocument.DocJson["Reference2"]);
                    targetDoc.Add("RequiredDate", baseDocument.DocJson["RequiredDate"]);
                    targetDoc.Add("SalesPersonCode", baseDocument.DocJson["SalesPersonCode"]);
                    targetDoc.Add("TrackingNumber", baseDocument.DocJson["TrackingNumber"]);
                    targetDoc.Add("TransportationCode", baseDocument.DocJson["TransportationCode"]);
                    targetDoc.Add("UseShpdGoodsAct", baseDocument.DocJson["UseShpdGoodsAct"]);
                    targetDoc.Add("Comments", baseDocument.DocJson["Comments"]);
                    
                    // Recorded on the process so CreateDocuments can reject later rows with a
                    // different value.
                    process.UseShpdGoodsAct = baseDocument.DocJson["UseShpdGoodsAct"].ToString();
                    
                    // Copies every U_ field of the base that the target does not have yet, so
                    // U_VALRABEX_ATCRE and U_VALRABEX_ATCAL set by SetTargetHeader keep 'Y'
                    // whatever the base holds.
                    foreach (var nodeUdf in baseDocument.DocJson.Properties().Where(x => x.Name.StartsWith("U_")))
                        if (!targetDoc.ContainsKey(nodeUdf.Name))
                            targetDoc.Add(nodeUdf.Name, baseDocument.DocJson[nodeUdf.Name]);
                }   
                
                // A single document keeps its header discount; merged documents get 0, so the
                // header base's discount is not applied to lines from other bases.
                if (!process.MultipleDocs)
                {
                    targetDoc.Add("DiscountPercent", baseDocument.DocJson["DiscountPercent"]);
                    targetDoc.Add("TotalDiscount", baseDocument.DocJson["TotalDiscount"]);
                }
                else
                {
                    targetDoc.Add("DiscountPercent", 0d);
                    targetDoc.Add("TotalDiscount", 0d);
                }
                fr.SetSucceed(true);
                return fr;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                baseDocument.ProcessSucceed = false;
                baseDocument.ProcessMessage = ex.Message;
                fr.SetFailed(ex);
                return fr;
            }
        }

        /// <summary>
        /// Puts the base's AddressExtension object in place of the empty one made by
        /// GetNewDocument.
        /// </summary>
        public static FunctionResult CopyAddressExtension (JObject baseDoc, JObject targetDoc)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                targetDoc["AddressExtension"] = baseDoc["AddressExtension"];
                fr.SetSucceed();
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
        /// Fills the target's empty AddressExtension with the base's bill-to fields and a ship-to
        /// taken from the base header's U_AIS fields. It uses Add, so it must run once per target;
        /// ShipToStreetNo and ShipToCounty are not set here, and PostDocument later removes ship-to
        /// fields that are blank.
        /// </summary>
        private FunctionResult CopyAddressExtensionAIS(JObject baseDoc, JObject targetDoc)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                JObject baseAddressExt = baseDoc["AddressExtension"] as JObject;
                JObject targetAddressExt = targetDoc["AddressExtension"] as JObject;

                targetAddressExt.Add("BillToBlock", baseAddressExt["BillToBlock"]);
                targetAddressExt.Add("BillToBuilding", baseAddressExt["BillToBuilding"]);
                targetAddressExt.Add("BillToCity", baseAddressExt["BillToCity"]);
                targetAddressExt.Add("BillToCountry", baseAddressExt["BillToCountry"]);
                targetAddressExt.Add("BillToCounty", baseAddressExt["BillToCounty"]);
                targetAddressExt.Add("BillToState", baseAddressExt["BillToState"]);
                targetAddressExt.Add("BillToStreet", baseAddressExt["BillToStreet"]);
                targetAddressExt.Add("BillToStreetNo", baseAddressExt["BillToStreetNo"]);
                targetAddressExt.Add("BillToZipCode", baseAddressExt["BillToZipCode"]);

                targetAddressExt.Add("ShipToAddressType", baseDoc["U_AISComp"]);
                targetAddressExt.Add("ShipToBlock", baseDoc["U_AISBlock"]);
                targetAddressExt.Add("ShipToBuilding", baseDoc["U_AISAttn"]);
                targetAddressExt.Add("ShipToCity", baseDoc["U_AISCity"]);
                targetAddressExt.Add("ShipToCountry", baseDoc["U_AISCntry"]);
                targetAddressExt.Add("ShipToState", baseDoc["U_AISState"]);
                targetAddressExt.Add("ShipToStreet", baseDoc["U_AISStreet"]);
                targetAddressExt.Add("ShipToZipCode", baseDoc["U_AISZip"]);

                fr.SetSucceed();
                return fr;
            }
            catch (System.Exception ex)
            {
                Globals.LogError(ex, true);
                fr.SetFailed(ex);
                return fr;
            }
        }

        /// <summary>
        /// Appends the base row's open lines, their line expenses and matching special lines to the
        /// target, and accumulates the row's OpenAmount from line totals, line expenses and the
        /// base's VatSum. Lines are skipped when not bost_Open, when ItemCode is empty, or when
        /// they are the AvaTax line, matched case-insensitively by ItemCode on item documents and
        /// by ItemDescription on service documents. linesFound is set before these filters, so the
        /// 'No open lines' failure, which also marks the row Processed, arises only when the base
        /// has no lines at all.
        /// </summary>
        public static FunctionResult CopyLines(DocGenBaseDocModelServiceLayer baseDocument, JObject targetDoc, DocGenProcessModelServiceLayer process)
        {
            bool linesFound = false;
            FunctionResult fr = new FunctionResult();
            try
            {
                JArray arrBaseLines = baseDocument.DocJson["DocumentLines"] as JArray;
                JArray arrTargetLines = targetDoc["DocumentLines"] as JArray;
                JArray arrBaseSpLines = baseDocument.DocJson["DocumentSpecialLines"] as JArray;
                JArray arrTargetSpLines = targetDoc["DocumentSpecialLines"] as JArray;

                foreach (var line in arrBaseLines)
                {
                    linesFound = true;
                    if (line["LineStatus"].ToString() != "bost_Open") continue;
                    if (string.IsNullOrEmpty(line["ItemCode"].ToString())) continue;
                    if (targetDoc["DocType"].ToString() == "dDocument_Items" && line["ItemCode"].ToString().ToLower() == AvataxSettings.AvataxLineItem.ToLower()) continue;
                    if (targetDoc["DocType"].ToString() == "dDocument_Service" && line["ItemDescription"].ToString().ToLower() == AvataxSettings.AvataxLineItem.ToLower()) continue;

                    // OpenAmount adds the raw LineTotal of every line that passed the filters.
                    baseDocument.OpenAmount += double.Parse(line["LineTotal"].ToString());

                    var newLine = new JObject();
                    newLine.Add("LineNum", arrTargetLines.Count);

                    JsonCopyField(newLine, line, "AccountCode");
                    JsonCopyField(newLine, line, "Address");
                    JsonCopyField(newLine, line, "BarCode");
                    // For drafts turned into real documents, the draft line's own base references
                    // are kept, each added only when present and numeric; otherwise the line
                    // points back to the base document itself through its DocEntry, LineNum and
                    // numeric object type.
                    if (process.DraftToReal)
                    {
                        if (line["BaseEntry"] != null) if (int.TryParse(line["BaseEntry"].ToString(), out int intBaseEntry)) newLine.Add("BaseEntry", intBaseEntry);
                        if (line["BaseLine"] != null) if (int.TryParse(line["BaseLine"].ToString(), out int intBaseLine)) newLine.Add("BaseLine", intBaseLine);
                        if (line["BaseType"] != null) if (int.TryParse(line["BaseType"].ToString(), out int intBaseType)) newLine.Add("BaseType", intBaseType);
                    }
                    else
                    {
                        newLine.Add("BaseEntry", line["DocEntry"]);
                        newLine.Add("BaseLine", line["LineNum"]);
                        newLine.Add("BaseType", Data.SapGetDocTypeInt(baseDocument.DocJson["DocObjectCode"].ToString()));
                    }

                    // ItemCode is copied only on item documents; the fields that follow are copied
                    // for both item and service documents.
                    if (targetDoc["DocType"].ToString() == "dDocument_Items")
                    JsonCopyField(newLine, line, "ItemCode");
                    JsonCopyField(newLine, line, "LineStatus");
                    JsonCopyField(newLine, line, "ItemDescription");
                    JsonCopyField(newLine, line, "ItemDetails");
                    JsonCopyField(newLine, line, "Factor1");
                    JsonCopyField(newLine, line, "Factor2");
                    JsonCopyField(newLine, line, "Factor3");
                    JsonCopyField(newLine, line, "Factor4");
                    JsonCopyField(newLine, line, "FreeText");
                    JsonCopyField(newLine, line, "Height1");
                    JsonCopyField(newLine, line, "Height2");
                    JsonCopyField(newLine, line, "Hight1Unit");
                    JsonCopyField(newLine, line, "Height2Unit");
                    JsonCopyField(newLine, line, "Lengh1");
                    JsonCopyField(newLine, line, "Lengh1Unit");
                    JsonCopyField(newLine, line, "Lengh2");
                    JsonCopyField(newLine, line, "Lengh2Unit");
                    JsonCopyField(newLine, line, "CostingCode");
                    JsonCopyField(newLine, line, "CostingCode2");
                    JsonCopyField(newLine, line, "CostingCode3");
                    JsonCopyField(newLine, line, "CostingCode4");
                    JsonCopyField(newLine, line, "CostingCode5");
                    JsonCopyField(newLine, line, "Currency");
                    JsonCopyField(newLine, line, "LineType");
                    JsonCopyField(newLine, line, "Price");
                    JsonCopyField(newLine, line, "ProjectCode");
                    JsonCopyField(newLine, line, "Rate");
                    JsonCopyField(newLine, line, "SalesPersonCode");
                    JsonCopyField(newLine, line, "SerialNum");
                    JsonCopyField(newLine, line, "ShipDate");
                    JsonCopyField(newLine, line, "ShippingMethod");
                    JsonCopyField(newLine, line, "SupplierCatNum");
                    JsonCopyField(newLine, line, "TaxCode");
                    JsonCopyField(newLine, line, "TaxLiable");
                    JsonCopyField(newLine, line, "UnitPrice");
                    JsonCopyField(newLine, line, "Usage");
                    JsonCopyField(newLine, line, "VatGroup");
                    JsonCopyField(newLine, line, "VendorNum");
                    JsonCopyField(newLine, line, "Volume");
                    JsonCopyField(newLine, line, "VolumeUnit");
                    JsonCopyField(newLine, line, "WarehouseCode");
                    JsonCopyField(newLine, line, "Weight1");
                    JsonCopyField(newLine, line, "Weight1Unit");
                    JsonCopyField(newLine, line, "Weight2");
                    JsonCopyField(newLine, line, "Weight2Unit");
                    JsonCopyField(newLine, line, "Width1");
                    JsonCopyField(newLine, line, "Width1Unit");
                    JsonCopyField(newLine, line, "Width2");
                    JsonCopyField(newLine, line, "Width2Unit");
                    // Drafts carry their full Quantity plus serial, batch and bin data; other
                    // bases contribute only the line's RemainingOpenQuantity.
                    if (process.DraftToReal)
                    {
                        JsonCopyField(newLine, line, "Quantity");
                        JsonCopyField(newLine, line, "SerialNumbers");
                        JsonCopyField(newLine, line, "BatchNumbers");
                        JsonCopyField(newLine, line, "DocumentLinesBinAllocations");
                    }
                    else newLine.Add("Quantity", line["RemainingOpenQuantity"]);
                    double totalLine;
                    if (baseDocument.DocJson["DocCurrency"].ToString() == AvataxSettings.MainCurrency)
                        totalLine = double.Parse(line["LineTotal"].ToString());
                    else if (baseDocument.DocJson["DocCurrency"].ToString() == AvataxSettings.SystemCurrency)
                        totalLine = double.Parse(line["RowTotalSC"].ToString());
                    else
                        totalLine = double.Parse(line["RowTotalFC"].ToString());
                    if (process.MultipleDocs)
                        totalLine -= totalLine * double.Parse(baseDocument.DocJson["DiscountPercent"].ToString()) / 100;

                    // Line totals are copied as they stand in all three currencies.
                    JsonCopyField(newLine, line, "LineTotal");
                    JsonCopyField(newLine, line, "RowTotalSC");
                    JsonCopyField(newLine, line, "RowTotalFC");

                    // With the additional-address setting on, lines get an empty ShipToCode, in
                    // line with the header.
                    if (AvataxSettings.UseAISadd) newLine.Add("ShipToCode", ""); else JsonCopyField(newLine, line, "ShipToCode");

                    // Line-level expenses are rebuilt under the new line, each tied to it by
                    // LineNumber, and their totals are added to OpenAmount.
                    JArray baseLineExpenses = line["DocumentLineAdditionalExpenses"] as JArray;
                    newLine.Add("DocumentLineAdditionalExpenses", new JArray());
                    JArray targetLineExpenses = newLine["DocumentLineAdditionalExpenses"] as JArray;
                    foreach (var lineExpense in baseLineExpenses)
                    {
                        var newLineExpense = new JObject();
                        newLineExpense.Add("LineNumber", newLine["LineNum"]);
                        JsonCopyField(newLineExpense, lineExpense, "GroupCode");
                        JsonCopyField(newLineExpense, lineExpense, "ExpenseCode");
                        JsonCopyField(newLineExpense, lineExpense, "TaxCode");
                        JsonCopyField(newLineExpense, lineExpense, "LineTotal");
                        JsonCopyField(newLineExpense, lineExpense, "DistributionRule");
                        JsonCopyField(newLineExpense, lineExpense, "DistributionRule2");
                        JsonCopyField(newLineExpense, lineExpense, "DistributionRule3");
                        JsonCopyField(newLineExpense, lineExpense, "DistributionRule4");
                        JsonCopyField(newLineExpense, lineExpense, "DistributionRule5");
                        baseDocument.OpenAmount += double.Parse(lineExpense["LineTotal"].ToString());
                        targetLineExpenses.Add(newLineExpense);
                    }

                    // No U_ property has been added to newLine before this loop, so Add meets no
                    // duplicate key here.
                    foreach (var udf in (line as JObject).Properties().Where(x => x.Name.StartsWith("U_")))
                    {
                        newLine.Add(udf.Name, line[udf.Name]);
                    }

                    // If someone else already copied then we create it
                    if (newLine["U_VALRABEX_SHPTYPE"] == null) newLine["U_VALRABEX_SHPTYPE"] = "Document";
                    // A blank value gets the same default as an absent one.
                    if (newLine["U_VALRABEX_SHPTYPE"].ToString()=="") newLine["U_VALRABEX_SHPTYPE"] = "Document";
                    // In a merged document every line is marked 'Address', replacing the value set
                    // above.
                    if (process.MultipleDocs) newLine["U_VALRABEX_SHPTYPE"] = "Address";

                    arrTargetLines.Add(newLine);
                    // A special line belongs after the base line whose VisualOrder equals its
                    // AfterLineNumber; only the first match is copied, renumbered in the target
                    // and re-pointed at the new line's LineNum.
                    var specialLines = arrBaseSpLines.Where(x => x["AfterLineNumber"].ToString() == line["VisualOrder"].ToString());
                    if (specialLines.Count() > 0)
                    {
                        var specialLine = specialLines.FirstOrDefault();

                        var newSpecialLine = new JObject();
                        newSpecialLine.Add("LineNum", arrTargetSpLines.Count);
                        newSpecialLine.Add("OrderNumber", arrTargetSpLines.Count);
                        JsonCopyField(newSpecialLine, specialLine, "LineText");
                        JsonCopyField(newSpecialLine, specialLine, "LineType");
                        newSpecialLine.Add("AfterLineNumber", newLine["LineNum"]);
                        arrTargetSpLines.Add(newSpecialLine);
                    }
                }
                // The base's VatSum is added once per base, after all its lines.
                baseDocument.OpenAmount += double.Parse(baseDocument.DocJson["VatSum"].ToString());
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                baseDocument.ProcessSucceed = false;
                baseDocument.ProcessMessage = ex.Message;
                fr.SetFailed(ex);
                return fr;
            }

            if (linesFound)
                fr.SetSucceed(true);
            else
            {
                baseDocument.ProcessMessage = "No open lines to be copied.";
                baseDocument.ProcessSucceed = false;
                baseDocument.Processed = true;
                fr.SetFailed("No open lines to be copied.");
                return fr;
            }

            return fr;
        }

        /// <summary>
        /// Copies a property only when the source has it, so absent fields are left out rather than
        /// sent as null. A property that exists with a JSON null value is still copied, since the
        /// indexer returns a JValue for it.
        /// </summary>
        private static void JsonCopyField(JObject to, JToken from, string property)
        {
            if (from[property] != null)
                to.Add(property, from[property]);
        }

        private double CalculateLineDiscount(double totAftLineDisc, double lineDiscount, double documentDiscount)
        {
            try
            {
                if (documentDiscount <= 0) return lineDiscount;
                double unitValue = totAftLineDisc * 100.0 / (100.0 - lineDiscount);
                double totAftDocDiscount = totAftLineDisc - totAftLineDisc * documentDiscount / 100;

                double val = 100 - totAftDocDiscount * 100 / unitValue;
                return val;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                return 0.0;
            }
        }

        /// <summary>
        /// Copies the base's header expenses to the target, then may add or grow a shipping freight
        /// from the base's U_TWBS_UPS fields. OpenAmount takes each expense in the base's currency
        /// before the exclusion test, so a freight left out of the target still counts toward it. A
        /// failure marks the row failed but not Processed.
        /// </summary>
        public static async Task<FunctionResult> CopyExpenses(DocGenBaseDocModelServiceLayer docGenBaseDoc, JObject targetDoc, DocGenProcessModelServiceLayer process, bool isHeaderDocument, bool multipleDocs)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                JArray baseExpenses = docGenBaseDoc.DocJson["DocumentAdditionalExpenses"] as JArray;
                JArray targetExpenses = targetDoc["DocumentAdditionalExpenses"] as JArray;
                foreach (var exp in baseExpenses)
                {
                    JObject newLine = new JObject();
                    if (docGenBaseDoc.DocJson["DocCurrency"].ToString() == AvataxSettings.MainCurrency)
                        docGenBaseDoc.OpenAmount += double.Parse(exp["LineTotal"].ToString());
                    else if (docGenBaseDoc.DocJson["DocCurrency"].ToString() == AvataxSettings.SystemCurrency)
                        docGenBaseDoc.OpenAmount += double.Parse(exp["LineTotalSys"].ToString());
                    else
                        docGenBaseDoc.OpenAmount += double.Parse(exp["LineTotalFC"].ToString());

                    // Freights listed in FreighsToExclude are left out unless the process asks to
                    // copy AvaTax freights.
                    if (AvataxSettings.FreighsToExclude.Count(x => x.ExpnsCode == exp["ExpenseCode"].ToString()) > 0 && !process.CopyAvataxFreights) continue;

                    JsonCopyField(newLine, exp, "ExpenseCode");
                    JsonCopyField(newLine, exp, "Status");
                    // Base references follow the same rule as in CopyLines: kept from the draft
                    // expense when numeric, or pointing at the base document itself.
                    if (process.DraftToReal)
                    {
                        if (exp["BaseDocEntry"] != null) { if (int.TryParse(exp["BaseDocEntry"].ToString(), out int val)) newLine.Add("BaseDocEntry", val); }
                        if (exp["BaseDocLine"] != null) { if (int.TryParse(exp["BaseDocLine"].ToString(), out int val)) newLine.Add("BaseDocLine", val); }
                        if (exp["BaseDocType"] != null) { if (int.TryParse(exp["BaseDocType"].ToString(), out int val)) newLine.Add("BaseDocType", val); }
                    }
                    else
                    {
                        newLine.Add("BaseDocEntry", docGenBaseDoc.DocJson["DocEntry"]);
                        newLine.Add("BaseDocLine", exp["LineNum"]);
                        newLine.Add("BaseDocType", Data.SapGetDocTypeInt(docGenBaseDoc.DocJson["DocObjectCode"].ToString()));
                    }
                    // LineNum is the number of expenses already in the target, so it continues
                    // across merged bases.
                    newLine.Add("LineNum", targetExpenses.Count());
                    // LineTotal is taken in the base's currency: LineTotal for the main currency,
                    // LineTotalSys for the system currency, LineTotalFC otherwise.
                    if (docGenBaseDoc.DocJson["DocCurrency"].ToString() == AvataxSettings.MainCurrency)
                        JsonCopyField(newLine, exp, "LineTotal");
                    else if (docGenBaseDoc.DocJson["DocCurrency"].ToString() == AvataxSettings.SystemCurrency)
                        newLine.Add("LineTotal", exp["LineTotalSys"]);
                    else
                        newLine.Add("LineTotal", exp["LineTotalFC"]);
                    JsonCopyField(newLine, exp, "Remarks");
                    JsonCopyField(newLine, exp, "Stock");
                    // An empty tax code falls back to the configured AvaTax tax code.
                    if (string.IsNullOrEmpty(exp["TaxCode"].ToString()))
                        newLine.Add("TaxCode", AvataxSettings.AvataxTaxCode);
                    else
                        JsonCopyField(newLine, exp, "TaxCode");
                    JsonCopyField(newLine, exp, "VatGroup");

                    // Expense UDFs are copied unless a key of that name is already set.
                    foreach (var udf in (exp as JObject).Properties().Where(x => x.Name.StartsWith("U_")))
                        if (!newLine.ContainsKey(udf.Name)) 
                            newLine.Add(udf.Name, exp[udf.Name]);

                    targetExpenses.Add(newLine);
                }

                // DGW
                if (AvataxSettings.ShipEasyAddExpense && AvataxSettings.ShipEasyFreight.Trim() != "")
                {
                    // Free shipping is read from U_TWBS_UPS_FreeShp, where only 'Y' in either case
                    // means free; an absent field means not free.
                    bool freeShipping;
                    if (docGenBaseDoc.DocJson["U_TWBS_UPS_FreeShp"] == null) freeShipping = false; else freeShipping = docGenBaseDoc.DocJson["U_TWBS_UPS_FreeShp"].ToString().ToUpper() == "Y";
                    // The freight is added unless shipping is free and ShipEasyExcludeIfFree is
                    // on.
                    if ((!freeShipping) || (freeShipping && (!AvataxSettings.ShipEasyExcludeIfFree)))
                    {
                        // The distribution rules come from the cached freight whose code is the
                        // configured ShipEasyFreight.
                        AdditionalExpenseModel freightShipEasy = Cache.cachedFreights.Where(x => x.ExpnsCode == AvataxSettings.ShipEasyFreight).FirstOrDefault();
                        // A base whose U_TWBS_UPSExpense is not a number adds nothing.
                        if (double.TryParse(docGenBaseDoc.DocJson["U_TWBS_UPSExpense"].ToString(), out double expenseValue))
                        {
                            double expenseIncludingFixedCostValue = expenseValue;
                            // If a base expense with this code was already copied above, that line
                            // is reused instead of creating a second one.
                            var expenseFind = targetExpenses.Where(x => x["ExpenseCode"].ToString() == freightShipEasy.ExpnsCode);
                            JObject newLine;

                            if (expenseFind.Count() == 0)
                            {
                                newLine = new JObject();
                                targetExpenses.Add(newLine);
                                newLine.Add("ExpenseCode", int.Parse(freightShipEasy.ExpnsCode));
                                newLine.Add("TaxCode", AvataxSettings.AvataxTaxCode);
                                newLine.Add("DistributionRule", freightShipEasy.OcrCode);
                                newLine.Add("DistributionRule2", freightShipEasy.OcrCode2);
                                newLine.Add("DistributionRule3", freightShipEasy.OcrCode3);
                                newLine.Add("DistributionRule4", freightShipEasy.OcrCode4);
                                newLine.Add("DistributionRule5", freightShipEasy.OcrCode5);
                                newLine.Add("LineTotal", 0);
                                newLine.Add("U_VALRABEX_TAXCODOVER", "");
                                newLine.Add("U_VALRABEX_ORIADDR", "");
                                // newLine is already in targetExpenses here, so the count is at
                                // least one and its own absent LineNum converts to 0 inside Max.
                                // Existing LineNums 0 and 1 give 2.
                                if (targetExpenses.Count() > 0)
                                    newLine.Add("LineNum", targetExpenses.Max(x => Convert.ToInt32(x["LineNum"]))+1);
                                else
                                    newLine.Add("LineNum", 1);
                                // ShipEasyDimLocation 1 to 5 picks which distribution rule takes
                                // the value read from the field named in
                                // ShipEasyDimLocationFromCRD1Field of the customer's ship-to
                                // address; other values keep the cached rules.
                                if (AvataxSettings.ShipEasyDimLocation > 0 && !string.IsNullOrEmpty(AvataxSettings.ShipEasyDimLocationFromCRD1Field))
                                {
                                        fr = await DataServiceLayer.BpAddressGetField(targetDoc["CardCode"].ToString(), targetDoc["ShipToCode"].ToString(), "bo_ShipTo", AvataxSettings.ShipEasyDimLocationFromCRD1Field);
                                        if(!fr.succeed) return fr;
                                        string dimLocationValue = fr.returnObject.ToString();
                                        switch (AvataxSettings.ShipEasyDimLocation)
                                        {
                                            case 1: newLine["DistributionRule"] = dimLocationValue; break;
                                            case 2: newLine["DistributionRule2"] = dimLocationValue; break;
                                            case 3: newLine["DistributionRule3"] = dimLocationValue; break;
                                            case 4: newLine["DistributionRule4"] = dimLocationValue; break;
                                            case 5: newLine["DistributionRule5"] = dimLocationValue; break;
                                        }
                                }
                            }
                            else
                            {
                                newLine = expenseFind.FirstOrDefault() as JObject;
                            }

                            // When not free, the target is marked 'N' and the fixed ShipEasyCost
                            // is added only for the header row, so it is charged once per target.
                            if (!freeShipping)
                            {
                                targetDoc["U_TWBS_UPS_FreeShp"] = "N";
                                if (AvataxSettings.ShipEasyCost > 0 & isHeaderDocument)
                                    expenseIncludingFixedCostValue += AvataxSettings.ShipEasyCost;
                            }

                            // The header row sets the line total and later rows add to it, while
                            // U_TWBS_UPSExpense sums only the raw expenses. Worked case: header
                            // expense 10 with cost 5 gives LineTotal 15 and U_TWBS_UPSExpense 10;
                            // a second base with 8 gives 23 and 18.
                            if (isHeaderDocument)
                            {
                                newLine["LineTotal"] = expenseIncludingFixedCostValue;
                                targetDoc["U_TWBS_UPSExpense"] = expenseValue;
                            }
                            else
                            {
                                newLine["LineTotal"] = double.Parse(newLine["LineTotal"].ToString()) + expenseIncludingFixedCostValue;
                                if (targetDoc["U_TWBS_UPSExpense"] != null)
                                {
                                    if (double.TryParse(targetDoc["U_TWBS_UPSExpense"].ToString(), out double val)) targetDoc["U_TWBS_UPSExpense"] = val + expenseValue;
                                }
                            }
                        }
                    }
                }
                fr.SetSucceed(); ;
                return fr;
            }
            catch (Exception ex)
            {
                fr.SetFailed(ex);
                Globals.LogError(ex, true);
                docGenBaseDoc.ProcessSucceed = false;
                docGenBaseDoc.ProcessMessage = ex.Message;
                return fr;
            }
        }

        /// <summary>
        /// Adds the numeric value of one header UDF of the base to the freight line with the given
        /// code, creating the line when needed, so values from merged bases accumulate on one line.
        /// A name without the prefix gets it, e.g. 'X' becomes 'U_X'. A base without the UDF
        /// succeeds with no change; a non-numeric value fails.
        /// </summary>
        public static FunctionResult CopyUdfToFreight(DocGenBaseDocModelServiceLayer docGenBaseDoc, JObject targetDoc, string fromUDF, int toFreightCode)
        {
            FunctionResult fr = new FunctionResult();
            double valueToConsolidate = 0;
            try
            {
                if (!fromUDF.StartsWith("U_")) fromUDF = "U_" + fromUDF;
                if (docGenBaseDoc.DocJson[fromUDF] == null)
                {
                    fr.SetSucceed();
                    return fr;
                }
                if (!double.TryParse(docGenBaseDoc.DocJson[fromUDF].ToString(), out valueToConsolidate))
                {
                    fr.SetFailed("Error converting UDF " + fromUDF + " value to number: " + docGenBaseDoc.DocJson[fromUDF].ToString());
                    return fr;
                }

                JObject newLine;
                JArray freightLines = targetDoc["DocumentAdditionalExpenses"] as JArray;
                var freigtLineFound = freightLines.Where(x => x["ExpenseCode"].ToString() == toFreightCode.ToString());
                if (freigtLineFound.Count() > 0)
                {
                    newLine = freigtLineFound.FirstOrDefault() as JObject;
                    // Worked case: a UDF value of '12.5' with an existing freight line of 20 gives
                    // 32.5.
                    newLine["LineTotal"] = double.Parse(newLine["LineTotal"].ToString()) + valueToConsolidate;
                    if (!newLine.ContainsKey("U_VALRABEX_TAXCODE"))
                        newLine.Add("U_VALRABEX_TAXCODE", valueToConsolidate);
                    if (!newLine.ContainsKey("TaxCode"))
                        newLine.Add("TaxCode", valueToConsolidate);
                    if (!newLine.ContainsKey("Remarks"))
                        newLine.Add("Remarks", valueToConsolidate);
                }
                else
                {
                    // A new freight line starts with empty tax fields and remarks, which the steps
                    // below fill.
                    newLine = new JObject();
                    if (freightLines.Count > 0)
                        newLine.Add("LineNum", Convert.ToInt32(freightLines.Max(x => x["LineNum"])) + 1);
                    else
                        newLine.Add("LineNum", 1);
                    newLine.Add("ExpenseCode", toFreightCode);
                    newLine.Add("Status", "bost_Open");
                    newLine.Add("LineTotal", valueToConsolidate);
                    newLine.Add("U_VALRABEX_TAXCODE", "");
                    newLine.Add("U_VALRABEX_TAXCODOVER", "");
                    newLine.Add("U_VALRABEX_ORIADDR", "");
                    newLine.Add("Remarks", "");
                    newLine.Add("TaxCode", "");

                    freightLines.Add(newLine);
                }
                // When the freight code is among the cached freights, its tax code goes into
                // U_VALRABEX_TAXCODE.
                if (Cache.cachedFreights.Where(x => x.ExpnsCode == toFreightCode.ToString()).Count() > 0)
                    newLine["U_VALRABEX_TAXCODE"] = Cache.cachedFreights.Where(x => x.ExpnsCode == toFreightCode.ToString()).FirstOrDefault().TaxCode;

                // Remarks name the source field, e.g. 'From UDF U_X'.
                newLine["Remarks"] = "From UDF " + fromUDF;
                // An empty TaxCode is filled by tax mode: ExternalTaxCode in external-tax mode,
                // AvataxTaxCode otherwise.
                if (string.IsNullOrEmpty(newLine["TaxCode"].ToString()))
                    switch (AvataxSettings.AvataxMode)
                    {
                        case AvataxSettings.AvataxModeType.ExternalTax:
                            newLine["TaxCode"] = AvataxSettings.ExternalTaxCode;
                            break;
                        default:
                            newLine["TaxCode"] = AvataxSettings.AvataxTaxCode;
                            break;
                    }

                fr.SetSucceed();
                return fr;
            }
            catch (Exception ex)
            {
                fr.SetFailed(ex);
                Globals.LogError(ex, true);
                docGenBaseDoc.ProcessSucceed = false;
                docGenBaseDoc.ProcessMessage = ex.Message;
                return fr;
            }
        }

        /// <summary>
        /// For invoice targets, finds down payments linked to the orders and deliveries the lines
        /// come from and adds them to DownPaymentsToDraw until the document total is used up. Other
        /// target types return success at once, as does a document without base lines. Each named
        /// SQL query is made to exist on the Service Layer before it is listed.
        /// </summary>
        public static async Task<FunctionResult> CopyDownPayments(DocGenProcessModelServiceLayer process, Models.DocGenTargetModel targetParams, JObject targetDoc)
        {
            FunctionResult fr = new FunctionResult();
            string queryName = "";
            List<DownPaymentModel> payments = new List<DownPaymentModel>();
            try
            {
                fr.SetSucceed();
                if (targetParams.TargetDoc != SAPbobsCOM.BoObjectTypes.oInvoices) return fr;

                SapDocumentInfo info = DataServiceLayer.DocumentInfoGet(targetDoc);
                double docTotalYetToDraw = info.DocumentTotal;
                Debug.WriteLine($"Document calculated total is {info.DocumentTotal}");
                if (info.BaseLines.Count == 0) return fr;

                // BaseType 17 is paired with the order query and 15 with the delivery query. If
                // the saved query cannot be read, its text from the resources is posted to create
                // it, and a failed create stops the method.
                List<int> entries = info.BaseLines.Where(x => x.BaseType == 17).Select(x => x.BaseEntry).ToList();
                if (entries.Count() > 0)
                {
                    queryName = "DownPaymentsGetFromOrder";
                    fr = await ServiceLayer.Methods.Get(AvataxSettings.ServiceLayerSett, Globals.serviceLayerSession, $"SQLQueries('{queryName}')");
                    if (!fr.succeed)
                    {
                        fr = await ServiceLayer.Methods.Post(AvataxSettings.ServiceLayerSett, Globals.serviceLayerSession, "SQLQueries", Globals.dbResSL.GetString(queryName));
                        if (!fr.succeed) return fr;
                    }
                }
                entries = info.BaseLines.Where(x => x.BaseType == 15).Select(x => x.BaseEntry).ToList();
                if (entries.Count() > 0)
                {
                    queryName = "DownPaymentGetFromDelivery";
                    fr = await ServiceLayer.Methods.Get(AvataxSettings.ServiceLayerSett, Globals.serviceLayerSession, $"SQLQueries('{queryName}')");
                    if (!fr.succeed)
                    {
                        fr = await ServiceLayer.Methods.Post(AvataxSettings.ServiceLayerSett, Globals.serviceLayerSession, "SQLQueries", Globals.dbResSL.GetString(queryName));
                        if (!fr.succeed) return fr;
                    }
                }

                // Each distinct base type and entry is queried once, passing the entry as
                // baseEntry, and a down payment is collected once per DocEntry even when several
                // bases share it.
                foreach (var (baseType, baseEntry) in info.BaseLines.Where(x => x.BaseType == 17 || x.BaseType == 15).Select(x => (x.BaseType, x.BaseEntry)).Distinct())
                {
                    queryName = baseType == 17 ? "DownPaymentsGetFromOrder" : "DownPaymentGetFromDelivery";
                    fr = await ServiceLayer.Methods.Get(AvataxSettings.ServiceLayerSett, Globals.serviceLayerSession, $"SQLQueries('{queryName}')/List?baseEntry={baseEntry}");
                    if (!fr.succeed) return fr;
                    JObject jobj = JObject.Parse(fr.returnObject.ToString());
                    JArray downPayments = jobj["value"] as JArray;
                    foreach (var dp in downPayments)
                    {
                        if (payments.Count(x => x.DocEntry == int.Parse(dp["DocEntry"].ToString())) == 0)
                            payments.Add(new DownPaymentModel
                            {
                                DocEntry = int.Parse(dp["DocEntry"].ToString()),
                                DocTotal = double.Parse(dp["DocTotal"].ToString()),
                                DpmAppl = double.Parse(dp["DpmAppl"].ToString())
                            });
                    }
                }

                JArray targetDP = targetDoc["DownPaymentsToDraw"] as JArray;
                // Amounts are drawn in collection order, each taking the smaller of what is left
                // and its PaymentTotal. Worked case: a total of 100 with PaymentTotal 60 then 70
                // draws 60 and then 40; once nothing is left, further entries draw 0 when their
                // PaymentTotal is not negative.
                foreach (var dp in payments)
                {
                    JObject dpEntry = new JObject();
                    dpEntry.Add("DocEntry", dp.DocEntry);
                    if (docTotalYetToDraw <= dp.PaymentTotal) dpEntry.Add("AmountToDraw", docTotalYetToDraw);
                    else dpEntry.Add("AmountToDraw", dp.PaymentTotal);
                    docTotalYetToDraw -= double.Parse(dpEntry["AmountToDraw"].ToString());
                    targetDP.Add(dpEntry);
                }

                fr.SetSucceed();
                return fr;
            }
            catch (Exception ex)
            {
                fr.SetFailed(ex);
                Globals.LogError(ex, true);
                return fr;
            }
        }

        /// <summary>
        /// Builds the target's Comments from the rows stamped with the current LoopId: 'Based on ',
        /// the type text of the first such row, their DocNums separated by commas, an optional
        /// caption, and each non-blank base comment followed by '. '. Worked case: DocNums 101 and
        /// 102 with AddCaption on end in '101, 102. By AvaTax DGW. '. The result replaces any
        /// Comments copied from the header base.
        /// </summary>
        public static FunctionResult SetTargetComments(JObject targetDoc, DocGenProcessModelServiceLayer process)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                string comment = "Based on ";
                foreach (DocGenBaseDocModelServiceLayer doc in process.BaseDocs)
                {
                    if (doc.Processed && doc.LoopId == process.LoopId)
                    {
                        comment += Data.SapGetDocTypeStr(doc.DocJson["DocObjectCode"].ToString()) + " ";
                        break;
                    }
                }
                foreach (DocGenBaseDocModelServiceLayer doc in process.BaseDocs)
                {
                    if (doc.Processed & doc.LoopId == process.LoopId) comment += doc.DocJson["DocNum"].ToString() + ", ";
                }
                // Drops the trailing ', ' left by the DocNum loop.
                comment = comment.Substring(0, comment.Length - 2);

                if (process.AddCaption) comment += ". By AvaTax DGW. ";
                else comment += ". ";

                foreach (DocGenBaseDocModelServiceLayer doc in process.BaseDocs)
                {
                    if (doc.Processed & doc.LoopId == process.LoopId)
                    {
                        if (doc.DocJson["Comments"].ToString().Trim().Length > 0) comment = comment + doc.DocJson["Comments"]?.ToString() + ". ";
                    }
                }

                // Cut to the first 254 characters.
                if (comment.Length > 254) comment = comment.Substring(0, 254);

                if (!targetDoc.ContainsKey("Comments")) targetDoc.Add("Comments", "");
                targetDoc["Comments"] = comment;
                fr.SetSucceed();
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
        /// Reports the first target line whose Quantity parses to 0, naming the object code,
        /// LineNum, ItemCode and quantity; a Quantity that is not a number throws and also fails
        /// the check.
        /// </summary>
        private FunctionResult DocumentHasLinesWithZeroQuantity(JObject sapDoc)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                var lines = sapDoc["DocumentLines"].Where(x => double.Parse(x["Quantity"].ToString()) == 0);
                if (lines.Count() > 0)
                {
                    var line = lines.FirstOrDefault();
                    fr.SetFailed("Creating document type " + sapDoc["DocObjectCode"].ToString() + ". Line " + line["LineNum"].ToString() + ". Item " + line["ItemCode"]?.ToString() + " found with quantity " + line["Quantity"].ToString());
                    return fr;
                }
                fr.SetSucceed();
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
        /// Posts the finished JSON to the entity set for the target type, or to Drafts when IsDraft
        /// is set, and writes the outcome on every row in ProcessedDocs: DocEntry and DocNum of the
        /// new document on success, the error text on failure. An unsupported type fails without
        /// posting.
        /// </summary>
        public static async Task<FunctionResult> PostDocument(DocGenProcessModelServiceLayer process, JObject targetDoc, Models.DocGenTargetModel targetParams)
        {
            FunctionResult fr = new FunctionResult();
            string objectEndpoint;
            try
            {
                switch (targetParams.TargetDoc)
                {
                    case SAPbobsCOM.BoObjectTypes.oOrders: objectEndpoint = "Orders"; break;
                    case SAPbobsCOM.BoObjectTypes.oDrafts: objectEndpoint = "Drafts"; break;
                    case SAPbobsCOM.BoObjectTypes.oInvoices: objectEndpoint = "Invoices"; break;
                    case SAPbobsCOM.BoObjectTypes.oDeliveryNotes: objectEndpoint = "DeliveryNotes"; break;
                    case SAPbobsCOM.BoObjectTypes.oCreditNotes: objectEndpoint = "CreditNotes"; break;
                    case SAPbobsCOM.BoObjectTypes.oReturns: objectEndpoint = "Returns"; break;
                    case SAPbobsCOM.BoObjectTypes.oReturnRequest: objectEndpoint = "ReturnRequest"; break;
                    case SAPbobsCOM.BoObjectTypes.oDownPayments: objectEndpoint = "DownPayments"; break;
                    default:
                        fr.SetFailed($"Unsupported type: {targetParams.TargetDoc.ToString()}");
                        return fr;
                }
                if(targetParams.IsDraft) objectEndpoint = "Drafts";

                // AddressExtension can't have empty ship-to street, block, city...
                // so empty ship-to properties are removed before posting
                JToken jobj = targetDoc["AddressExtension"];

                // Ship-to fields whose value trims to empty are removed as whole properties;
                // fields with content stay.
                List<string> listNodes = new List<string>() { "ShipToStreet", "ShipToStreetNo", "ShipToBlock", "ShipToBuilding", "ShipToCity", "ShipToZipCode", "ShipToCounty", "ShipToState", "ShipToCountry", "ShipToAddressType" };
                foreach (string item in listNodes)
                {
                    // The value's Parent is its JProperty, so removing it deletes the key itself;
                    // the loop walks listNodes, not the object, so removal does not disturb the
                    // enumeration.
                    if (jobj[item] != null && jobj[item].ToString().Trim() == "") ((JToken)jobj[item].Parent).Remove();
                }

                fr = await ServiceLayer.Methods.Post(AvataxSettings.ServiceLayerSett, Globals.serviceLayerSession, objectEndpoint, targetDoc.ToString());
                if (!fr.succeed)
                {
                    // SetProcessResult records the failure on the process; the status bar is
                    // written only when a UI application is present.
                    process.SetProcessResult(false, fr.error);
                    if (Globals.SBOApplication != null) Globals.SBOApplication.StatusBar.SetText("Error adding document:" + fr.error, SAPbouiCOM.BoMessageTime.bmt_Medium, SAPbouiCOM.BoStatusBarMessageType.smt_Error);

                    foreach (int iDoc in process.ProcessedDocs)
                    {
                        process.BaseDocs[iDoc].ProcessSucceed = false;
                        process.BaseDocs[iDoc].ProcessMessage = fr.error;
                    }

                    return fr;
                }
                else
                {
                    // DocEntry and DocNum of the created document are parsed from the response and
                    // stamped on each merged row.
                    JObject retJson = JObject.Parse(fr.returnObject.ToString());
                    int newDocEntryNum = int.Parse(retJson["DocEntry"].ToString());
                    int newDocNum = int.Parse(retJson["DocNum"].ToString());

                    foreach (int iDoc in process.ProcessedDocs)
                    {
                        process.BaseDocs[iDoc].ProcessSucceed = true;
                        process.BaseDocs[iDoc].TargetDocEntry = newDocEntryNum;
                        process.BaseDocs[iDoc].TargetDocNo = newDocNum;
                    }

                    return fr;
                }
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                process.SetProcessResult(false, ex.Message);
                fr.SetFailed(ex);
                return fr;
            }
        }

        /// <summary>
        /// Deletes one document by entity set and DocEntry, e.g. 'Drafts(5)', and logs a failure
        /// with the endpoint URL-encoded and the error passed through Log.SanitizeForLog.
        /// </summary>
        public static async Task<FunctionResult> DeleteDocument(string objectEndpoint, int docEntry)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                string endpoint = $"{objectEndpoint}({docEntry})";
                fr = await ServiceLayer.Methods.Delete(AvataxSettings.ServiceLayerSett, Globals.serviceLayerSession, endpoint);
                if (!fr.succeed) Error.Logger.Info("Error deleting doc. " + System.Net.WebUtility.UrlEncode(endpoint) + " " + Log.SanitizeForLog(fr.error));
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
        /// Calls the Service Layer Close action on one document with an empty body, e.g.
        /// 'Orders(12)/Close', logging a failure the same way as DeleteDocument.
        /// </summary>
        public static async Task<FunctionResult> CloseDocument(string objectEndpoint, int docEntry)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                string endpoint = $"{objectEndpoint}({docEntry})/Close";
                fr = await ServiceLayer.Methods.Post(AvataxSettings.ServiceLayerSett, Globals.serviceLayerSession, endpoint, "");
                if (!fr.succeed) Error.Logger.Info("Error closing doc. " + System.Net.WebUtility.UrlEncode(endpoint) + " " + Log.SanitizeForLog(fr.error));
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
        /// Closes each base merged into the current target, choosing the entity set from its
        /// DocObjectCode. An object code outside the five listed stops the loop with a failure,
        /// leaving later rows open; the response of each Close call is not inspected, and the
        /// method reports success once the loop ends.
        /// </summary>
        public static async Task<FunctionResult> CloseBaseDocuments(DocGenProcessModelServiceLayer process)
        {
            FunctionResult fr = new FunctionResult();
            string objectEndpoint;
            try
            {
                foreach(int iDoc in process.ProcessedDocs)
                {
                    switch (process.BaseDocs[iDoc].DocJson["DocObjectCode"].ToString())
                    {
                        case "oQuotations": objectEndpoint = "Quotations"; break;
                        case "oOrders": objectEndpoint = "Orders"; break;
                        case "oDeliveryNotes": objectEndpoint = "DeliveryNotes"; break;
                        case "oReturnRequest": objectEndpoint = "ReturnRequest"; break;
                        case "oReturns": objectEndpoint = "Returns"; break;
                        default:
                            fr.SetFailed($"Unsupported type: {process.BaseDocs[iDoc].DocJson["DocObjectCode"].ToString()}");
                            return fr;
                    }
                    string endpoint = $"{objectEndpoint}({process.BaseDocs[iDoc].DocJson["DocEntry"]})/Close";
                    fr = await ServiceLayer.Methods.Post(AvataxSettings.ServiceLayerSett, Globals.serviceLayerSession, endpoint, "");
                }
                fr.SetSucceed();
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
        /// Deletes the draft of every row in ProcessedDocs by its DocEntry; the individual delete
        /// responses are not inspected and success is reported after the loop.
        /// </summary>
        public static async Task<FunctionResult> DeleteDraft(DocGenProcessModelServiceLayer process)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                foreach(int iDoc in process.ProcessedDocs)
                {
                    string endpoint = $"Drafts({process.BaseDocs[iDoc].DocJson["DocEntry"]})";
                    fr = await ServiceLayer.Methods.Delete(AvataxSettings.ServiceLayerSett, Globals.serviceLayerSession, endpoint);
                }
                fr.SetSucceed();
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
        /// Adds a freight charge for one merged base. It runs only when AddFreight is on, a UI
        /// application exists, and GetFreightOn, compared case-insensitively, matches the target:
        /// 'INV' for invoices, 'DO' for delivery notes. ShipViaExecuteSPReturnHandling runs a query
        /// for the base under a time-based key, ShipViaLbsiExpenseChargeGet reads the charge back
        /// by that key, the freight line is set or grown, and ShipViaLbsiExpenseChargeDelete is
        /// called with the key.
        /// </summary>
        private FunctionResult ShipViaLbsiIntegration(DocGenBaseDocModelServiceLayer docGenBaseDoc, JObject targetDoc, DocGenProcessModelServiceLayer process, bool isHeaderDocument)
        {
            FunctionResult fr = new FunctionResult();
            JObject jObj;
            double freightCharge = 0;
            try
            {
                if (!ShipViaLbsiParams.AddFreight || Globals.SBOApplication == null)
                {
                    fr.SetSucceed();
                    return fr;
                }

                switch (ShipViaLbsiParams.GetFreightOn.ToUpper())
                {
                    case "INV":
                        if (targetDoc["DocObjectCode"].ToString() != "oInvoices")
                        {
                            fr.SetSucceed();
                            return fr;
                        }
                        break;
                    case "DO":
                        if (targetDoc["DocObjectCode"].ToString() != "oDeliveryNotes")
                        {
                            fr.SetSucceed();
                            return fr;
                        }
                        break;
                    default:
                        fr.SetSucceed();
                        return fr;
                }

                // The key is the time of day to the millisecond as an integer, e.g. 14:03:07.123
                // gives 140307123, which fits in an int.
                int key = Convert.ToInt32(DateTime.Now.ToString("HHmmssfff"));
                fr = ShipViaExecuteSPReturnHandling(int.Parse(docGenBaseDoc.DocJson["DocNum"].ToString()), Data.SapGetDocTypeInt(docGenBaseDoc.DocJson["DocObjectCode"].ToString()).ToString(), key);
                if (!fr.succeed)
                {
                    // Marking the row Processed keeps it out of the next round; the same applies
                    // to the failure just below.
                    docGenBaseDoc.Processed = true;
                    docGenBaseDoc.ProcessSucceed = false;
                    docGenBaseDoc.ProcessMessage = fr.error;
                    return fr;
                }
                fr = Data.ShipViaLbsiExpenseChargeGet(key);
                if (!fr.succeed)
                {
                    docGenBaseDoc.Processed = true;
                    docGenBaseDoc.ProcessSucceed = false;
                    docGenBaseDoc.ProcessMessage = fr.error;
                    return fr;
                }

                ShipViaExpenseChargeModel shipViaExpenseCharge = fr.returnObject as ShipViaExpenseChargeModel;

                // The charge reads the target's U_ fields, not the current base's. The expense
                // charge counts only when U_LBSIFrtTrm is 'PPDA' after trimming and upper-casing,
                // and U_LBSIHndChg is added when AddHandlingCharges is on; e.g. a charge of 12
                // with 'PPDA' and handling 3 gives 15.
                if (targetDoc["U_LBSIFrtTrm"] != null)
                    if (targetDoc["U_LBSIFrtTrm"].ToString().Trim().ToUpper() == "PPDA")
                        freightCharge += shipViaExpenseCharge.ExpenseCharge;
                if (ShipViaLbsiParams.AddHandlingCharges)
                    if (targetDoc["U_LBSIHndChg"] != null)
                        freightCharge += double.Parse(targetDoc["U_LBSIHndChg"].ToString());
                JArray additionalExpenses = targetDoc["DocumentAdditionalExpenses"] as JArray;
                var freightLines = additionalExpenses.Where(x => x["ExpenseCode"].ToString() == shipViaExpenseCharge.ExpenseCode);
                if (freightLines.Count() > 0)
                {
                    // The header document sets the amount; each later source adds its own charge.
                    jObj = freightLines.FirstOrDefault() as JObject;
                    // Worked case: a header row with charge 15 sets 15; a later row with 10 raises
                    // it to 25.
                    jObj["LineTotal"] = isHeaderDocument ? freightCharge : double.Parse(jObj["LineTotal"].ToString()) + freightCharge;
                }
                else
                {
                    jObj = new JObject();
                    jObj.Add("ExpenseCode", int.Parse(shipViaExpenseCharge.ExpenseCode));
                    jObj.Add("TaxCode", AvataxSettings.AvataxTaxCode);
                    jObj.Add("LineTotal", freightCharge);
                    // The fields the tax request reads on every freight line, as the other added
                    // freight lines carry them.
                    jObj.Add("U_VALRABEX_TAXCODOVER", "");
                    jObj.Add("U_VALRABEX_ORIADDR", "");
                    // A new line gets the highest existing LineNum plus one, or 0 in an empty
                    // list.
                    jObj.Add("LineNum", additionalExpenses.Count > 0 ? additionalExpenses.Max(x => Convert.ToInt32(x["LineNum"])) + 1 : 0);
                    additionalExpenses.Add(jObj);
                }

                // The staged charge for this key is deleted after use; the call's result is not
                // checked.
                Data.ShipViaLbsiExpenseChargeDelete(key);
                fr.SetSucceed();
                return fr;
            }
            catch (Exception ex)
            {
                fr.SetFailed(ex);
                Globals.LogError(ex, true);
                docGenBaseDoc.ProcessSucceed = false;
                docGenBaseDoc.ProcessMessage = ex.Message;
                return fr;
            }
        }

        /// <summary>
        /// Runs a resource query through a DI API recordset, formatted with the base's DocNum, its
        /// object type number and the key as placeholders {0}, {1} and {2}. The recordset is
        /// released in finally whether or not the query throws, and a failure logs the query text.
        /// </summary>
        public static FunctionResult ShipViaExecuteSPReturnHandling(int docNum, string objType, int key)
        {
            FunctionResult fr = new FunctionResult();
            SAPbobsCOM.Recordset oRecordset = null;
            string query = "";
            try
            {
                oRecordset = Globals.SBOCompany.GetBusinessObject(SAPbobsCOM.BoObjectTypes.BoRecordset) as SAPbobsCOM.Recordset;
                query = string.Format(Globals.dbRes.GetString("ShipViaExecuteSPReturnHandling"), docNum, objType, key);
                oRecordset.DoQuery(query);
                return fr;
            }
            catch (Exception ex)
            {
                Globals.LogError("ShipViaExecuteSPReturnHandling", ex, true);
                Error.Logger.Info(query);
                fr.SetFailed(ex);
                return fr;
            }
            finally
            {
                Globals.ReleaseObject(oRecordset);
            }
        }

    }
}
