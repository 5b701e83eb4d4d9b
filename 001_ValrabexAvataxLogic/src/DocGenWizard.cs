/*
 * Builds SAP Business One documents, or drafts of them, from a list of base documents. Compatible
 * sources are merged into one target per pass, tax is calculated through TaxBiz, and the result is
 * posted. Process reads every base document, then calls CreateDocuments repeatedly. Each call
 * takes the first unprocessed source as header, pulls in every later unprocessed source that
 * DocumentIsToConsolidate accepts, and copies header, dates, address, lines, expenses and freight
 * add-ons into one Documents object. Outcomes go back onto each DocGenBaseDocModel entry and onto
 * the shared DocGenProcessModel, which also holds the pass counter, this pass's source indices and
 * the status label. Afterwards sources may be closed or removed, and invoices or credit notes get
 * a second tax call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SAPbouiCOM;
using SAPbobsCOM;
using Valrabex.AvataxLogic.Models;
using static Valrabex.AvataxLogic.Models.Enums;
using Valrabex.Common;
using static Valrabex.AvataxLogic.Error;


namespace Valrabex.AvataxLogic
{
    /// <summary>
    /// Keeps two pieces of state between calls: the ShipVia parameters and the
    /// shipped-goods-account value used as a consistency check. Both live as long as the instance,
    /// so running several passes or runs on one instance carries them over.
    /// </summary>
    public class DocGenWizard
    {
        /// <summary>
        /// Loaded at the start of each CreateDocuments call when ShipViaLbsiFreightEnabled is set,
        /// and read by ShipViaLbsiIntegration, which runs only under the same setting, so the load
        /// happens before that read in every pass.
        /// </summary>
        ShipViaLbsiParamsModel ShipViaLbsiParams = null;
        /// <summary>
        /// Null until CopyHeader copies a header without business-partner consolidation. From then
        /// on, every non-header source in this and later passes must carry the same UseShpdGoodsAct
        /// value, because nothing resets the field between CreateDocuments calls.
        /// </summary>
        BoYesNoEnum? gUseShpdGoodsAct = null;

        /// <summary>
        /// Returns false as soon as any base document cannot be read, before any target is built.
        /// Otherwise it drives CreateDocuments until every source is marked Processed and returns
        /// true even if some targets failed, since per-source results are kept on the base document
        /// entries rather than in this return value.
        /// </summary>
        public bool Process(DocGenTargetModel docGenTarget, DocGenProcessModel process)
        {
            string caption;
            try
            {
                for (int i = 0; i < process.BaseDocs.Count; i++)
                {
                    caption = "Line " + (i + 1).ToString() + " from " + process.BaseDocs.Count.ToString() + ". " + "Reading base document " + process.BaseDocs[i].DocType.ToString() + " " + process.BaseDocs[i].BaseDocEntry.ToString();
                    process.LabelStatus.Caption = caption;
                    // One unreadable source aborts the whole run, including sources that were read
                    // successfully before it.
                    if (!process.BaseDocs[i].GetSapDocument())
                    {
                        return false;
                    }
                }

                // One draft among the sources switches the whole run to draft-to-real mode. That
                // mode changes how line and expense base references are set, enables serial, batch
                // and bin copying, and replaces closing of sources with removal of drafts.
                if (process.BaseDocs.Count(x => x.DocType == BoObjectTypes.oDrafts) > 0)
                    process.DraftToReal = true;

                while (process.HasUnprocessedDocuments)
                {
                    // The return value is not checked. The loop ends only when every base document
                    // is marked Processed; a failure that marks none marks its header document, so
                    // the loop does not repeat it.
                    int unprocessed = process.BaseDocs.Count(x => !x.Processed);
                    // process is passed by ref, but CreateDocuments never reassigns it; its
                    // changes reach this loop through the shared model object.
                    CreateDocuments(docGenTarget, ref process);
                    if (process.BaseDocs.Count(x => !x.Processed) == unprocessed)
                        process.BaseDocs.First(x => !x.Processed).Processed = true;
                    // LoopId tags the sources consumed in the pass just run; SetTargetComments
                    // compares against it to list only the documents that went into the current
                    // target, so the increment must come after the call.
                    process.LoopId += 1;
                }

                // Appends to whatever the last pass left in the label, so the final text keeps
                // that pass's last status followed by " Finalized.".
                process.LabelStatus.Caption = process.LabelStatus.Caption + " Finalized.";
                return true;
            }
            catch (Exception ex)
            {
                // An exception anywhere in the loop ends the run with false and leaves any
                // still-unprocessed sources as they are.
                Globals.LogError(ex, true);
                return false;
            }
        }

        /// <summary>
        /// Builds and posts one target document from the first unprocessed source plus every later
        /// unprocessed source that consolidates with it. Returns false on any failure; most failure
        /// paths record the reason on the affected base entries. The Documents object is released
        /// in finally whatever the outcome.
        /// </summary>
        private bool CreateDocuments(DocGenTargetModel targetParams, ref DocGenProcessModel process)
        {
            FunctionResult functionResult;
            
            bool isFirstLine = true;
            BoObjectTypes targetDocType;
            Documents targetDoc = null;
            // lbl is an empty prefix used for every caption set in this method.
            string lbl = "";

            try
            {
                // Runs before any copying in every pass. When it fails, all still-unprocessed
                // sources are closed out with its error, so Process's loop ends instead of
                // building the same targets again.
                functionResult = Data.FreightsCacheLoad();
                if (!functionResult.succeed)
                {
                    process.LabelStatus.Caption = lbl + "Error loading freights. " + functionResult.error;
                    foreach (DocGenBaseDocModel d in process.BaseDocs)
                    {
                        if (!d.Processed)
                        {
                            d.Processed = true;
                            d.ProcessSucceed = false;
                            d.ProcessMessage = functionResult.error;
                        }
                    }
                    return false;
                }

                if (AvataxSettings.ShipViaLbsiFreightEnabled)
                {
                    // Unlike the freight failure above, this failure marks no source, so Process
                    // falls back to marking the first unprocessed one after the call returns.
                    functionResult = Data.ShipViaLbsiParamsGet();
                    if (!functionResult.succeed)
                    {
                        process.LabelStatus.Caption = lbl + "Error loading ShipVia LBSi parameters. " + functionResult.error;
                        return false;
                    }

                    ShipViaLbsiParams = functionResult.returnObject as ShipViaLbsiParamsModel;
                }

                //Set target document
                if (targetParams.IsDraft)
                {
                    // A draft target is created as a Drafts business object whose DocObjectCode is
                    // set to the wanted document type; a real target is created directly with that
                    // type.
                    targetDocType = BoObjectTypes.oDrafts;
                    targetDoc = Globals.SBOCompany.GetBusinessObject(BoObjectTypes.oDrafts) as Documents;
                    targetDoc.DocObjectCode = targetParams.TargetDoc;
                }
                else
                {
                    targetDocType = targetParams.TargetDoc;
                    targetDoc = Globals.SBOCompany.GetBusinessObject(targetParams.TargetDoc) as Documents;
                }

                // ReserveInvoice is set before any header or line is copied.
                if (targetParams.IsReserveInvoice)
                    targetDoc.ReserveInvoice = BoYesNoEnum.tYES;

                // ProcessedDocs collects indices into BaseDocs for this pass only;
                // UpdateBaseDocumentsUDFs, PostDocument, CloseBaseDocuments and
                // DeleteDraftDocument all iterate it.
                process.ProcessedDocs.Clear();

                // i ends as the index of the first unprocessed source, which becomes the header.
                // If every source is already processed it equals BaseDocs.Count, and both loops
                // below do nothing.
                int i = 0;
                for (i = 0; i <= process.BaseDocs.Count - 1; i++)
                {
                    if (!process.BaseDocs[i].Processed)
                    {
                        break;
                    }
                }

                // This first pass only decides MultipleDocs: it becomes true when at least one
                // other unprocessed source consolidates with the header. It must finish before the
                // copy loop, because CopyHeader, CopyLines and CopyExpenses behave differently
                // when several sources are merged (discount handling, header card, ship-type UDF).
                process.MultipleDocs = false;
                for (int j = i; j <= process.BaseDocs.Count - 1; j++)
                {
                    if (!process.BaseDocs[j].Processed)
                    {
                        // Comparing the header with itself returns true through the identity check
                        // in DocumentIsToConsolidate, so only j != i can set MultipleDocs.
                        if (DocumentIsToConsolidate(process, process.BaseDocs[i].Doc, process.BaseDocs[j].Doc))
                        {
                            if(j != i)
                                process.MultipleDocs = true;
                        }
                    }
                }

                // Copy loop. The header source (a == i) sets the header, dates, header fields and
                // address. Every other accepted source is first checked against the header for
                // currency, document type and shipped-goods account. All accepted sources then
                // contribute lines, expenses and freight add-ons.
                for (int a = i; a <= process.BaseDocs.Count - 1; a++)
                {
                    if (!process.BaseDocs[a].Processed)
                    {
                        if (DocumentIsToConsolidate(process, process.BaseDocs[i].Doc, process.BaseDocs[a].Doc))
                        {
                            bool isHeaderDocument;

                            if (a == i)
                            {
                                isHeaderDocument = true;
                                process.LabelStatus.Caption = lbl + "Setting header from base " + process.BaseDocs[a].DocType.ToString() + " " + process.BaseDocs[a].Doc.DocNum.ToString();

                                // SetTargetHeader, SetDocumentDates and CopyHeader run in this
                                // order. CopyHeader sets DocCurrency and DocType, which the
                                // consistency checks for later sources compare against.
                                if (!SetTargetHeader(targetParams, targetDoc, process.BaseDocs[a]))
                                    return false;

                                if (!SetDocumentDates(targetParams, targetDoc, process.BaseDocs[a]))
                                    return false;

                                if (!CopyHeader(process, targetParams, targetDoc, process.BaseDocs[a]))
                                    return false;

                                // Address copying follows the same UseAISadd setting that
                                // CopyHeader and CopyLines use for ship-to codes: with it, ship-to
                                // data comes from the source's UDFs instead of its address
                                // extension.
                                if (AvataxSettings.UseAISadd)
                                {
                                    if (!CopyAddressExtensionAIS(process.BaseDocs[a].Doc, targetDoc))
                                        return false;
                                }
                                else
                                {
                                    if (!CopyAddressExtension(process.BaseDocs[a].Doc, targetDoc))
                                        return false;
                                }
                            }
                            else
                            {
                                isHeaderDocument = false;

                                //It is not the first one, so do the consistence checks:
                                if (String.Compare(targetDoc.DocCurrency, process.BaseDocs[a].Doc.DocCurrency) != 0)
                                {
                                    process.LabelStatus.Caption = lbl + "Currencies do not match.";
                                    Globals.SBOApplication.StatusBar.SetText("Currency of document #" + process.BaseDocs[a].Doc.DocNum.ToString() + " does not match the one of document #" + process.BaseDocs[i].Doc.DocNum.ToString() + ".", BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Error);
                                    process.BaseDocs[a].ProcessSucceed = false;
                                    process.BaseDocs[i].ProcessSucceed = false;
                                    process.BaseDocs[a].Processed = true;
                                    process.BaseDocs[a].ProcessMessage = "Check SAP System Message Log";
                                    process.BaseDocs[i].ProcessMessage = "Check SAP System Message Log";
                                    return false;
                                }
                                // The header's DocType was copied by CopyHeader, so this compares
                                // the source's document type (for example item versus service)
                                // against the header's.
                                if (!(targetDoc.DocType == process.BaseDocs[a].Doc.DocType))
                                {
                                    process.LabelStatus.Caption = lbl + "Document types do not match.";
                                    Globals.SBOApplication.StatusBar.SetText("Document type of document #" + process.BaseDocs[a].Doc.DocNum.ToString() + " does not match the one of document #" + process.BaseDocs[i].Doc.DocNum.ToString() + ".", BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Error);
                                    process.BaseDocs[a].ProcessSucceed = false;
                                    process.BaseDocs[i].ProcessSucceed = false;
                                    process.BaseDocs[a].Processed = true;
                                    process.BaseDocs[a].ProcessMessage = "Check SAP System Message Log";
                                    process.BaseDocs[i].ProcessMessage = "Check SAP System Message Log";
                                    return false;
                                }
                                // Skipped while gUseShpdGoodsAct is null; the status-bar message
                                // names the header's DocNum, not this source's.
                                if ((gUseShpdGoodsAct != null) && (gUseShpdGoodsAct != process.BaseDocs[a].Doc.UseShpdGoodsAct))
                                {
                                    process.LabelStatus.Caption = lbl + "Different types of documents cannot be processed. [Use Shipped Goods Account]";
                                    Globals.SBOApplication.StatusBar.SetText("Different types of documents cannot be processed. [Use Shipped Goods Account]. Doc #" + process.BaseDocs[i].Doc.DocNum.ToString() + ".", BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Error);
                                    process.BaseDocs[a].ProcessSucceed = false;
                                    process.BaseDocs[i].ProcessSucceed = false;
                                    process.BaseDocs[a].Processed = true;
                                    process.BaseDocs[a].ProcessMessage = "Check SAP System Message Log";
                                    process.BaseDocs[i].ProcessMessage = "Check SAP System Message Log";
                                    return false;
                                }

                            }
                            // Every accepted source, header included, reaches this point, so lines
                            // are appended in list order of the sources.
                            process.LabelStatus.Caption = lbl + "Setting lines from document " + process.BaseDocs[a].DocType.ToString() + " " + process.BaseDocs[a].Doc.DocNum.ToString();

                            if (!CopyLines(process.BaseDocs[a], targetDoc,process,ref isFirstLine))
                            {

                                process.LabelStatus.Caption = lbl + "Error copying lines.";
                                return false;
                            }

                            process.LabelStatus.Caption = lbl + "Setting expenses from document " + process.BaseDocs[a].DocType.ToString() + " " + process.BaseDocs[a].Doc.DocNum.ToString();
                            // CopyExpenses receives the header flag so that the ShipEasy freight
                            // amount is set by the header source and added to by later ones.
                            if (!CopyExpenses(process.BaseDocs[a], targetDoc, process, ref isFirstLine, isHeaderDocument, process.MultipleDocs))
                                return false;

                            // There are two independent UDF-to-freight mappings. Each source adds
                            // its UDF value onto the same freight line, so the line ends up
                            // holding the sum over all consolidated sources.
                            if (process.ConsolidateUdfToFreight)
                                if (!CopyUdfToFreight(process.BaseDocs[a], targetDoc, process.ConsolidateUdfToFreight_UDF, process.ConsolidateUdfToFreight_FreightCode))
                                    return false;
                            if (process.ConsolidateUdfToFreight2)
                                if (!CopyUdfToFreight(process.BaseDocs[a], targetDoc, process.ConsolidateUdfToFreight_UDF2, process.ConsolidateUdfToFreight_FreightCode2))
                                    return false;

                            // The ShipVia charge is added per source as well; the header source
                            // sets the line amount and later sources add to it.
                            if (AvataxSettings.ShipViaLbsiFreightEnabled)
                                if (!ShipViaLbsiIntegration(process.BaseDocs[a], targetDoc, process, isHeaderDocument))
                                    return false;


                            // A source is marked Processed only after all its copy steps succeed.
                            // Its LoopId and its index in ProcessedDocs tie it to this target for
                            // comments, UDF updates, posting results and closing.
                            process.BaseDocs[a].Processed = true;
                            process.BaseDocs[a].LoopId = process.LoopId;
                            process.ProcessedDocs.Add(a);
                        }
                    }
                }

                // The return value is not used; a failure while building comments does not stop
                // posting.
                SetTargetComments(targetDoc, process);

                process.LabelStatus.Caption = lbl + "Calculating taxes.";
                // Checked after all lines are copied and before tax is calculated, so a zero or
                // negative quantity stops the target before any call to the tax service.
                if (process.PreventLinesQtyZero && DocumentHasLinesWithZeroQuantity(targetDoc))
                {
                    string msg = "Found line with quantity zero. Before tax calculation. Not processing";
                    // These failure loops cover every entry from the header index to the end of
                    // the list, including later sources that were not merged into this target and
                    // are still unprocessed.
                    for (int b = i; b <= process.BaseDocs.Count - 1; b++)
                    {
                        process.BaseDocs[b].ProcessSucceed = false;
                        process.BaseDocs[b].ProcessMessage = msg;
                    }
                    return false;
                }

                // The answer also decides whether the second tax call after posting happens and
                // whether the "Tax not calculated" suffix is added.
                bool isTaxCalcReq = TaxBiz.SapDocIsForTaxCalculation(targetDoc, true);


                if (isTaxCalcReq)
                {
                    // Calculates tax on the still unsaved target. The flags are passed
                    // positionally; this call differs from the post-posting call below only in the
                    // first and third flags and in the document-number string, which is empty
                    // here.
                    functionResult = TaxBiz.CalculateAndSaveTax(targetDoc, false, false, true, false, false, false, "", true, true, false);
                    if (!functionResult.succeed)
                    {
                        bool forced = false;

                        // A failed calculation can be overridden. When returnObject parses as the
                        // boolean true, the failure counts as forced and the target is posted
                        // without tax. Otherwise every entry from the header onward is failed with
                        // the calculation error.
                        if (functionResult.returnObject != null)
                        {
                            if (bool.TryParse(functionResult.returnObject.ToString(), out bool forcedValue))
                                forced = forcedValue;
                        }

                        if (!forced)
                        {
                            process.LabelStatus.Caption = lbl + "Error calculating.";
                            for (int b = i; b <= process.BaseDocs.Count - 1; b++)
                            {
                                process.BaseDocs[b].ProcessSucceed = false;
                                process.BaseDocs[b].ProcessMessage = functionResult.error;
                            }
                            return false;
                        }

                        // Clearing isTaxCalcReq skips the post-posting tax call and adds the "Tax
                        // not calculated" suffix. The base-document UDF update just below still
                        // runs, because it is inside this block.
                        isTaxCalcReq = false;
                    }

                    // Writes the expense totals onto the source documents themselves, before the
                    // target is posted.
                    if (process.UpdateUDFsFromBaseDocs)
                        UpdateBaseDocumentsUDFs(process);
                }
                

                // Runs after tax calculation and right before posting; for non-invoice targets it
                // returns true at once.
                if (!CopyDownPayments(process, targetParams, targetDoc))
                    return false;

                // Nothing has been added to the database for this target before this point, except
                // the source updates made by UpdateBaseDocumentsUDFs.
                process.LabelStatus.Caption = lbl + "Creating new document.";

                int newDocNum = 0;

                // newDocNum receives the DocNum of the added document and is 0 when posting fails.
                if (!PostDocument(process, targetDoc,targetParams,out newDocNum))
                {

                    process.LabelStatus.Caption = lbl + "Error posting.";
                    // Only ProcessSucceed is cleared here; PostDocument has already stored the SAP
                    // error text on the sources of this pass.
                    for (int b = i; b <= process.BaseDocs.Count - 1; b++)
                        process.BaseDocs[b].ProcessSucceed = false;
                    return false;
                }
                   

                // Set before the second tax call so that sources keep this message if that call is
                // skipped.
                for (int b = i; b <= process.BaseDocs.Count - 1; b++)
                    process.BaseDocs[b].ProcessPostMessage = "SAP Document created";

                // Only real invoices and credit notes are sent again after posting, with the new
                // DocNum as a string. A failure here leaves the new SAP document in place but
                // marks the sources failed.
                if (isTaxCalcReq && !targetParams.IsDraft && ((targetParams.TargetDoc == BoObjectTypes.oInvoices) || (targetParams.TargetDoc == BoObjectTypes.oCreditNotes)))
                {
                    functionResult = TaxBiz.CalculateAndSaveTax(targetDoc, true, false, false, false, false, false, newDocNum.ToString(), true, true, false);
                    if (!functionResult.succeed)
                    {
                        process.LabelStatus.Caption = lbl + "Error posting to Avalara.";
                        for (int b = i; b <= process.BaseDocs.Count - 1; b++)
                        {
                            process.BaseDocs[b].ProcessSucceed = false;
                            process.BaseDocs[b].ProcessMessage = functionResult.error;
                        }
                        return false;
                    }


                    // On success the message is replaced, not appended, so it reads "SAP Document
                    // created. Posted to Avalara".
                    process.LabelStatus.Caption = lbl + "Posted";
                    for (int b = i; b <= process.BaseDocs.Count - 1; b++)
                        process.BaseDocs[b].ProcessPostMessage = "SAP Document created. Posted to Avalara";
                }
                // Example: without tax calculation the message becomes "SAP Document created. Tax
                // not calculated".
                if(!isTaxCalcReq)
                    for (int b = i; b <= process.BaseDocs.Count - 1; b++)
                        process.BaseDocs[b].ProcessPostMessage += ". Tax not calculated";

                // Closing and draft removal depend on DraftToReal in opposite ways, so only one of
                // them can run. Neither happens for a draft target, and both touch only the
                // indices in ProcessedDocs.
                if (!process.DraftToReal && process.CloseBaseDocs && !targetParams.IsDraft)
                    CloseBaseDocuments(process);

                if (process.DraftToReal && !targetParams.IsDraft && process.DeleteDraft)
                    DeleteDraftDocument(process);

                return true;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                return false;
            }
            finally
            {
                // Runs on every exit path, including the early returns inside the copy loop.
                Globals.ReleaseObject(targetDoc);
            }
        }

        /// <summary>
        /// Each enabled option acts as a filter that must pass, and the result is true only if at
        /// least one option was enabled, so with every option off two different documents never
        /// consolidate. Conditions use the non-short-circuit &amp; and |, so both operands are
        /// evaluated. Any exception yields false.
        /// </summary>
        private bool DocumentIsToConsolidate(DocGenProcessModel process, Documents firstDoc, Documents secondDoc)
        {
            bool hasAnyConsoOption = false;
            try
            {
                // A document always consolidates with itself; this is how the header (a == i)
                // passes both loops in CreateDocuments.
                if (firstDoc.CardCode == secondDoc.CardCode & firstDoc.DocType == secondDoc.DocType & firstDoc.DocEntry == secondDoc.DocEntry)
                    return true;

                if (process.ConsolidateBP)
                {
                    // With ConsolidateBP, sources whose parent cards for delivery consolidation
                    // differ are kept apart; two sources pass whenever both lookups return the
                    // same value.
                    string ff = Data.FatherCardGet(firstDoc.CardCode, BoFatherCardTypes.cDelivery_sum);
                    string sf = Data.FatherCardGet(secondDoc.CardCode, BoFatherCardTypes.cDelivery_sum);
                    
                    if (ff != sf) 
                        return false;
                    
                    hasAnyConsoOption = true;
                }

                if (process.ConsolidateOptional)
                {
                    // Up to four UDF names (Consby1 to Consby4) are compared as strings, and an
                    // empty name skips that check. With NoConsBlank, a shared empty value also
                    // blocks consolidation: two sources that both have an empty value in the
                    // Consby1 field return false.
                    if (process.Consby1 != "")
                    {
                        string a = firstDoc.UserFields.Fields.Item(process.Consby1).Value.ToString();
                        string b = secondDoc.UserFields.Fields.Item(process.Consby1).Value.ToString();
                        if (a != b) return false;
                        if ((a == "") & process.NoConsBlank) return false;
                    }
                    if (process.Consby2 != "")
                    {
                        string a = firstDoc.UserFields.Fields.Item(process.Consby2).Value.ToString();
                        string b = secondDoc.UserFields.Fields.Item(process.Consby2).Value.ToString();
                        if (a != b) return false;
                        if ((a == "") & process.NoConsBlank) return false;
                    }
                    if (process.Consby3 != "")
                    {
                        string a = firstDoc.UserFields.Fields.Item(process.Consby3).Value.ToString();
                        string b = secondDoc.UserFields.Fields.Item(process.Consby3).Value.ToString();
                        if (a != b) return false;
                        if ((a == "") & process.NoConsBlank) return false;
                    }
                    if (process.Consby4 != "")
                    {
                        string a = firstDoc.UserFields.Fields.Item(process.Consby4).Value.ToString();
                        string b = secondDoc.UserFields.Fields.Item(process.Consby4).Value.ToString();
                        if (a != b) return false;
                        if ((a == "") & process.NoConsBlank) return false;
                    }
                    hasAnyConsoOption = true;
                }

                // The default rule requires the same card, the same document type and the same
                // BaseType on the line each document currently points at.
                if (process.ConsolidateDefault)
                {
                    if (firstDoc.CardCode != secondDoc.CardCode)
                        return false;
                    if (!(firstDoc.Lines.BaseType == secondDoc.Lines.BaseType))
                        return false;
                    if (!(firstDoc.DocType == secondDoc.DocType))
                        return false;
                    hasAnyConsoOption = true;
                }

                // Requires identical ship-to codes; two empty codes count as equal.
                if (process.ConsolidateShipTo)
                {
                    if (firstDoc.ShipToCode != secondDoc.ShipToCode)
                        return false;
                    hasAnyConsoOption = true;
                }

                // NumAtCard is compared when another option is on, or when the first document has
                // a non-empty NumAtCard. Example: only ConsolidateNumAtCard on and an empty
                // NumAtCard on the first document skips this block, hasAnyConsoOption stays false
                // and the result is false.
                if ((hasAnyConsoOption & process.ConsolidateNumAtCard) | (process.ConsolidateNumAtCard & (firstDoc.NumAtCard != "")))
                {
                    if (firstDoc.NumAtCard != secondDoc.NumAtCard)
                        return false;
                    hasAnyConsoOption = true;
                }

                return hasAnyConsoOption;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                return false;
            }
        }


        /// <summary>
        /// Sets TaxDate from DocumentDate and the numbering series, then sets two flag UDFs to "Y"
        /// so SQL views can find generated documents. A failure on those UDFs is logged and
        /// reported on the header source with its own prefix; the outer catch covers the date and
        /// series assignments.
        /// </summary>
        private bool SetTargetHeader(DocGenTargetModel targetParams, Documents targetDoc, DocGenBaseDocModel baseDocument)
        {
            try
            {
                targetDoc.TaxDate = targetParams.DocumentDate;
                targetDoc.Series = targetParams.Series;
                
                //Set the UDF to facilitate the analysis by SQL views:
                try
                {
                    targetDoc.UserFields.Fields.Item("U_VALRABEX_ATCRE").Value = "Y";
                    targetDoc.UserFields.Fields.Item("U_VALRABEX_ATCAL").Value = "Y";
                }
                catch (Exception ex)
                {
                    Globals.LogError(ex, true);
                    baseDocument.ProcessSucceed = false;
                    baseDocument.ProcessMessage = "Error setting Avatax Created UDF. " + ex.Message;
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                baseDocument.ProcessSucceed = false;
                baseDocument.ProcessMessage = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Sets DocDate from the chosen posting-date mode and DocDueDate from the due-date mode.
        /// Payment terms come from the header source, so consolidated sources share the header's
        /// terms. An unknown posting mode falls back to today, and an unknown due-date mode leaves
        /// DocDueDate untouched.
        /// </summary>
        private bool SetDocumentDates(DocGenTargetModel targetParams, Documents targetDoc, DocGenBaseDocModel baseDocument)
        {
            PaymentTermsModel docPaymentTerms = null;

            try
            {
                switch (targetParams.PostingDateMode)
                {
                    case DocDateModeType.BaseDocValue:
                        targetDoc.DocDate = baseDocument.Doc.DocDate;
                        break;
                    case DocDateModeType.Today:
                        targetDoc.DocDate = System.DateTime.Now;
                        break;
                    case DocDateModeType.UserInput:
                        targetDoc.DocDate = targetParams.PostingDate;
                        break;
                    default:
                        targetDoc.DocDate = System.DateTime.Now;
                        break;
                }


                // Fetched even when the due-date mode does not use the terms.
                docPaymentTerms = Data.PaymentTermsGet(baseDocument.Doc);

                switch (targetParams.DocDueDateMode)
                {
                    case DocDueDateModeType.UserInput:
                        targetDoc.DocDueDate = targetParams.DocDueDate;
                        break;
                    case DocDueDateModeType.TodayPlusTerms:
                        // TodayPlusTerms and the two modes below all go through DueDateCalculate,
                        // which returns its base date unchanged if the calculation throws.
                        targetDoc.DocDueDate = DueDateCalculate(DateTime.Now, docPaymentTerms);
                        break;
                    case DocDueDateModeType.BaseDocDatePlusTerms:
                        targetDoc.DocDueDate = DueDateCalculate(baseDocument.Doc.DocDate, docPaymentTerms);
                        break;
                    case DocDueDateModeType.TargetDocDatePlusTerms:
                        // TargetDocDatePlusTerms counts from DocumentDate, the value
                        // SetTargetHeader wrote into TaxDate, not from the DocDate just set.
                        targetDoc.DocDueDate = DueDateCalculate(targetParams.DocumentDate, docPaymentTerms);
                        break;
                    default:
                        break;
                }

                return true;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                baseDocument.ProcessSucceed = false;
                baseDocument.ProcessMessage = ex.Message;
                return false;
            }
        }
        /// <summary>
        /// Moves the base date to the start point given by the terms, then adds ExtraDays and
        /// afterwards ExtraMonths. Example: MonthEnd with a base date on the 10th of a 30-day month
        /// gives the 30th; ExtraDays 5 makes it the 5th of the next month, and ExtraMonths 1 moves
        /// it one more month. Any exception, such as null terms, returns the base date unchanged.
        /// </summary>
        private DateTime DueDateCalculate(DateTime baseDate, PaymentTermsModel terms)
        {
            DateTime calcBaseDate = baseDate;
            try
            {
                // Start-from values other than the three listed keep the base date itself as the
                // starting point.
                switch (terms.StartFrom)
                {
                    case PaymentTermsModel.StartFromEnum.MonthBeginning:
                        calcBaseDate = new System.DateTime(baseDate.Year, baseDate.Month, 1);
                        break;
                    case PaymentTermsModel.StartFromEnum.MidMonth:
                        // February starts from the 14th; every other month starts from the 15th.
                        if (baseDate.Month == 2)
                            calcBaseDate = new System.DateTime(baseDate.Year, baseDate.Month, 14);
                        else
                            calcBaseDate = new System.DateTime(baseDate.Year, baseDate.Month, 15);
                        break;
                    case PaymentTermsModel.StartFromEnum.MonthEnd:
                        // Last day of the month is found as the first day, plus one month, minus
                        // one day, which handles months of 28, 29, 30 and 31 days alike.
                        DateTime next = new System.DateTime(baseDate.Year, baseDate.Month, 1);
                        next = next.AddMonths(1);
                        calcBaseDate = next.AddDays(-1);
                        break;
                    default:
                        break;
                }

                // Days are added before months. Example: MonthBeginning on the 20th with ExtraDays
                // 30 and ExtraMonths 1: the 1st plus 30 days is the 31st of a 31-day month, and
                // AddMonths then clamps to the last day of the next month if it is shorter.
                DateTime calc = (calcBaseDate.AddDays(terms.ExtraDays));
                return calc.AddMonths(terms.ExtraMonths);

            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                return baseDate;
            }
        }

        /// <summary>
        /// Copies header data from the header source. With BP consolidation across several sources,
        /// the card becomes the parent card with its master-data name, address and default bill-to
        /// and ship-to. Otherwise the source's own partner, references, dates and non-empty UDFs
        /// are copied field by field. The document discount is copied only for a single-source
        /// target.
        /// </summary>
        private bool CopyHeader(DocGenProcessModel process, DocGenTargetModel targetParams, Documents targetDoc, DocGenBaseDocModel baseDocument)
        {
            try
            {
                //trying to copy business place id that matches base document's
                try
                {
                    // Any exception from the branch assignment is ignored so the rest of the
                    // header still copies.
                    targetDoc.BPL_IDAssignedToInvoice = baseDocument.Doc.BPL_IDAssignedToInvoice;
                }
                catch (Exception)
                {
                }
                if (process.ConsolidateBP & process.MultipleDocs)
                {
                    // Falls back to the source's own card when no parent card is found, so
                    // CardCode is always set in this branch.
                    string card = Data.FatherCardGet(baseDocument.Doc.CardCode, BoFatherCardTypes.cDelivery_sum);
                    if (card == null) card = baseDocument.Doc.CardCode;
                    // Name, address and default bill-to and ship-to come from the parent card's
                    // master data, while currency, rate and document type still come from the
                    // header source.
                    BusinessPartnerModel cardData = Data.BusinessPartnerGet(card);



                    targetDoc.CardCode = card;
                    targetDoc.CardName = cardData.CardName;
                    targetDoc.Address = cardData.Address;
                    if (AvataxSettings.UseAISadd)
                    {
                        // With UseAISadd the ship-to code is blanked and Address2 is built from
                        // five UDFs joined by single spaces, in street, city, state, zip and
                        // country order.
                        targetDoc.ShipToCode = "";
                        targetDoc.Address2 = baseDocument.Doc.UserFields.Fields.Item("U_AISStreet").Value.ToString().Trim() + " " +  baseDocument.Doc.UserFields.Fields.Item("U_AISCity").Value.ToString().Trim() + " " +  baseDocument.Doc.UserFields.Fields.Item("U_AISState").Value.ToString().Trim() + " " +  baseDocument.Doc.UserFields.Fields.Item("U_AISZip").Value.ToString().Trim() + " " +  baseDocument.Doc.UserFields.Fields.Item("U_AISCntry").Value.ToString().Trim();
                    }
                    else
                    {
                        targetDoc.ShipToCode = cardData.ShipToDef;
                        targetDoc.Address2 = baseDocument.Doc.Address2;
                    }
                    targetDoc.PayToCode = cardData.BillToDef;
                    targetDoc.DocCurrency = baseDocument.Doc.DocCurrency;
                    targetDoc.DocRate = baseDocument.Doc.DocRate;
                    targetDoc.DocType = baseDocument.Doc.DocType;
                }
                else
                {
                    targetDoc.CardCode = baseDocument.Doc.CardCode;
                    targetDoc.CardName = baseDocument.Doc.CardName;
                    targetDoc.Address = baseDocument.Doc.Address;
                    targetDoc.AgentCode = baseDocument.Doc.AgentCode;
                    targetDoc.BPChannelCode = baseDocument.Doc.BPChannelCode;
                    targetDoc.BPChannelContact = baseDocument.Doc.BPChannelContact;
                    targetDoc.CancelDate = baseDocument.Doc.CancelDate;
                    targetDoc.ContactPersonCode = baseDocument.Doc.ContactPersonCode;
                    targetDoc.DocCurrency = baseDocument.Doc.DocCurrency;
                    targetDoc.DocRate = baseDocument.Doc.DocRate;
                    targetDoc.DocType = baseDocument.Doc.DocType;
                    targetDoc.PayToCode = baseDocument.Doc.PayToCode;
                    targetDoc.ShipToCode = baseDocument.Doc.ShipToCode;
                    targetDoc.FederalTaxID = baseDocument.Doc.FederalTaxID;
                    targetDoc.NumAtCard = baseDocument.Doc.NumAtCard;
                    targetDoc.Reference1 = baseDocument.Doc.Reference1;
                    targetDoc.Reference2 = baseDocument.Doc.Reference2;
                    targetDoc.RequriedDate = baseDocument.Doc.RequriedDate;
                    targetDoc.SalesPersonCode = baseDocument.Doc.SalesPersonCode;
                    targetDoc.TrackingNumber = baseDocument.Doc.TrackingNumber;
                    targetDoc.TransportationCode = baseDocument.Doc.TransportationCode;
                    targetDoc.UseShpdGoodsAct = baseDocument.Doc.UseShpdGoodsAct;
                    // Stored for the consistency check on later sources; this branch is the only
                    // place that sets it.
                    gUseShpdGoodsAct = baseDocument.Doc.UseShpdGoodsAct;


                    // UDFs are copied by position, so this relies on the source and target listing
                    // their user fields in the same order. Empty alpha values and numeric zeros
                    // are skipped, leaving the target's own value. A field that throws on read or
                    // write is skipped without stopping the loop.
                    for (int i = 0; i <= baseDocument.Doc.UserFields.Fields.Count - 1; i++)
                    {
                        bool str = true;
                        try
                        {
                            switch (baseDocument.Doc.UserFields.Fields.Item(i).Type)
                            {
                                case BoFieldTypes.db_Alpha:
                                    if (baseDocument.Doc.UserFields.Fields.Item(i).Value.ToString() == "") str = false;
                                    break;
                                case BoFieldTypes.db_Numeric:
                                    if (Convert.ToInt32(baseDocument.Doc.UserFields.Fields.Item(i).Value) == 0) str = false;
                                    break;
                                default:
                                    break;
                            }
                            if (str) targetDoc.UserFields.Fields.Item(i).Value = baseDocument.Doc.UserFields.Fields.Item(i).Value;
                        }
                        catch (Exception)
                        {

                        }
                    }
                }
                // With several sources the header discount is not copied; CopyLines instead
                // reduces each line total by its own source's discount percent.
                if (!process.MultipleDocs)
                    targetDoc.DiscountPercent = baseDocument.Doc.DiscountPercent;

                return true;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                baseDocument.ProcessSucceed = false;
                baseDocument.ProcessMessage = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Copies bill-to and ship-to address-extension fields one by one from source to target.
        /// Any exception is logged and returns false, which aborts the target in CreateDocuments.
        /// </summary>
        private bool CopyAddressExtension(Documents baseDoc, Documents targetDoc)
        {
            try
            {
                targetDoc.AddressExtension.BillToBlock = baseDoc.AddressExtension.BillToBlock;
                targetDoc.AddressExtension.BillToBuilding = baseDoc.AddressExtension.BillToBuilding;
                targetDoc.AddressExtension.BillToCity = baseDoc.AddressExtension.BillToCity;
                targetDoc.AddressExtension.BillToCountry = baseDoc.AddressExtension.BillToCountry;
                targetDoc.AddressExtension.BillToCounty = baseDoc.AddressExtension.BillToCounty;
                targetDoc.AddressExtension.BillToState = baseDoc.AddressExtension.BillToState;
                targetDoc.AddressExtension.BillToStreet = baseDoc.AddressExtension.BillToStreet;
                targetDoc.AddressExtension.BillToStreetNo = baseDoc.AddressExtension.BillToStreetNo;
                targetDoc.AddressExtension.BillToZipCode = baseDoc.AddressExtension.BillToZipCode;
                targetDoc.AddressExtension.BillToAddress2 = baseDoc.AddressExtension.BillToAddress2;
                targetDoc.AddressExtension.BillToAddress3 = baseDoc.AddressExtension.BillToAddress3;

                targetDoc.AddressExtension.ShipToAddressType = baseDoc.AddressExtension.ShipToAddressType;
                targetDoc.AddressExtension.ShipToBlock = baseDoc.AddressExtension.ShipToBlock;
                targetDoc.AddressExtension.ShipToBuilding = baseDoc.AddressExtension.ShipToBuilding;
                targetDoc.AddressExtension.ShipToCity = baseDoc.AddressExtension.ShipToCity;
                targetDoc.AddressExtension.ShipToCountry = baseDoc.AddressExtension.ShipToCountry;
                targetDoc.AddressExtension.ShipToCounty = baseDoc.AddressExtension.ShipToCounty;
                targetDoc.AddressExtension.ShipToState = baseDoc.AddressExtension.ShipToState;
                targetDoc.AddressExtension.ShipToStreet = baseDoc.AddressExtension.ShipToStreet;
                targetDoc.AddressExtension.ShipToStreetNo = baseDoc.AddressExtension.ShipToStreetNo;
                targetDoc.AddressExtension.ShipToZipCode = baseDoc.AddressExtension.ShipToZipCode;
                targetDoc.AddressExtension.ShipToAddress2 = baseDoc.AddressExtension.ShipToAddress2;
                targetDoc.AddressExtension.ShipToAddress3 = baseDoc.AddressExtension.ShipToAddress3;
                
                // Address-extension UDFs are copied only when the company's Version value is above
                // this fixed number.
                if (Globals.SBOCompany.Version > 1000141)
                {
                    CopyAddressExtensionUDFs(baseDoc, targetDoc);
                }

                return true;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                return false;
            }
        }

        /// <summary>
        /// Follows the same positional rule as the header UDF copy: empty alpha values and numeric
        /// zeros are skipped, and a field that throws is skipped without stopping the loop.
        /// CopyAddressExtension ignores its return value.
        /// </summary>
        private bool CopyAddressExtensionUDFs(Documents baseDoc, Documents targetDoc)
        {
            int i = 0;
            bool str = false;

            try
            {
                for (i = 0; i <= baseDoc.AddressExtension.UserFields.Fields.Count - 1; i++)
                {
                    str = true;
                    try
                    {
                        switch (baseDoc.AddressExtension.UserFields.Fields.Item(i).Type)
                        {
                            case BoFieldTypes.db_Alpha:
                                if (baseDoc.AddressExtension.UserFields.Fields.Item(i).Value.ToString() == "") str = false;
                                break;
                            case BoFieldTypes.db_Numeric:
                                if (Convert.ToInt32(baseDoc.AddressExtension.UserFields.Fields.Item(i).Value) == 0) str = false;
                                break;
                            default:
                                break;
                        }
                        if (str)
                            targetDoc.AddressExtension.UserFields.Fields.Item(i).Value = baseDoc.AddressExtension.UserFields.Fields.Item(i).Value;
                    }
                    catch (Exception)
                    {
                        //Continue with the next one
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                return false;
            }
        }

        /// <summary>
        /// Bill-to comes from the source's address extension as in CopyAddressExtension, but
        /// ship-to comes from the source's header UDFs, trimmed. Bill-to and ship-to Address2 and
        /// Address3 and the address-extension UDFs are not copied in this mode.
        /// </summary>
        private bool CopyAddressExtensionAIS(Documents baseDoc, Documents targetDoc)
        {
            try
            {
                targetDoc.AddressExtension.BillToBlock = baseDoc.AddressExtension.BillToBlock;
                targetDoc.AddressExtension.BillToBuilding = baseDoc.AddressExtension.BillToBuilding;
                targetDoc.AddressExtension.BillToCity = baseDoc.AddressExtension.BillToCity;
                targetDoc.AddressExtension.BillToCountry = baseDoc.AddressExtension.BillToCountry;
                targetDoc.AddressExtension.BillToCounty = baseDoc.AddressExtension.BillToCounty;
                targetDoc.AddressExtension.BillToState = baseDoc.AddressExtension.BillToState;
                targetDoc.AddressExtension.BillToStreet = baseDoc.AddressExtension.BillToStreet;
                targetDoc.AddressExtension.BillToStreetNo = baseDoc.AddressExtension.BillToStreetNo;
                targetDoc.AddressExtension.BillToZipCode = baseDoc.AddressExtension.BillToZipCode;

                targetDoc.AddressExtension.ShipToAddressType = baseDoc.UserFields.Fields.Item("U_AISComp").Value.ToString().Trim();
                targetDoc.AddressExtension.ShipToBlock = baseDoc.UserFields.Fields.Item("U_AISBlock").Value.ToString().Trim();
                targetDoc.AddressExtension.ShipToBuilding = baseDoc.UserFields.Fields.Item("U_AISAttn").Value.ToString().Trim();
                targetDoc.AddressExtension.ShipToCity = baseDoc.UserFields.Fields.Item("U_AISCity").Value.ToString().Trim();
                targetDoc.AddressExtension.ShipToCountry = baseDoc.UserFields.Fields.Item("U_AISCntry").Value.ToString().Trim();
                targetDoc.AddressExtension.ShipToState = baseDoc.UserFields.Fields.Item("U_AISState").Value.ToString().Trim();
                targetDoc.AddressExtension.ShipToStreet = baseDoc.UserFields.Fields.Item("U_AISStreet").Value.ToString().Trim();
                targetDoc.AddressExtension.ShipToZipCode = baseDoc.UserFields.Fields.Item("U_AISZip").Value.ToString().Trim();

                return true;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                return false;
            }
        }


        /// <summary>
        /// Appends each open, copyable line of one source to the target with its source link,
        /// quantities, prices, dimensions, line expenses, UDFs and the source's special text lines.
        /// It also adds open line totals, line expenses and VatSum to the source's OpenAmount. When
        /// no line is copied it marks the source processed and failed and returns false, which
        /// abandons the whole target.
        /// </summary>
        private bool CopyLines(DocGenBaseDocModel baseDocument, Documents targetDoc, DocGenProcessModel process,ref bool hasOpenLines)
        {
            int i = 0;
            int z = 0;
            bool isFirst = true;
            bool foundOpenLines = false;
            Documents baseDoc = baseDocument.Doc;
            List<int> processedSpecialLines = new List<int>();
            bool firstDocSpecialLine = true;

            try
            {
                targetDoc.Lines.SetCurrentLine(0);
                if (((targetDoc.Lines.ItemCode.Trim() != "") && (targetDoc.DocType == BoDocumentTypes.dDocument_Items)) || ((targetDoc.Lines.ItemDescription.Trim() != "") && (targetDoc.DocType == BoDocumentTypes.dDocument_Service)))
                    isFirst = false;

                // Special lines follow the same idea: a single special line with empty text is the
                // initial empty slot and gets reused, while more than one means earlier sources
                // have already added some.
                if (targetDoc.SpecialLines.Count == 1)
                {
                    targetDoc.SpecialLines.SetCurrentLine(0);
                    if (targetDoc.SpecialLines.LineText.ToString().Trim() != "")
                        firstDocSpecialLine = false;
                    else
                        firstDocSpecialLine = true;
                }
                else if (targetDoc.SpecialLines.Count > 1)
                    firstDocSpecialLine = false;

                for (i = 0; i <= baseDoc.Lines.Count - 1; i++)
                {
                    baseDoc.Lines.SetCurrentLine(i);

                    // Closed lines are skipped entirely and add nothing to OpenAmount.
                    if (baseDoc.Lines.LineStatus == BoStatus.bost_Open)
                    {
                        // Added before the filter below, so open lines that are skipped, being
                        // empty or the configured tax line item, still count toward OpenAmount.
                        baseDocument.OpenAmount = baseDocument.OpenAmount + baseDoc.Lines.LineTotal;

                        // A line is copied only if its item code (item documents) or description
                        // (service documents) is non-empty and differs from
                        // AvataxSettings.AvataxLineItem, so lines carrying that configured item
                        // are not carried into the new document.
                        if (((baseDoc.Lines.ItemCode != "") && (baseDoc.Lines.ItemCode != AvataxSettings.AvataxLineItem) && (targetDoc.DocType == BoDocumentTypes.dDocument_Items)) || ((baseDoc.Lines.ItemDescription != "") && (baseDoc.Lines.ItemDescription != AvataxSettings.AvataxLineItem) & (targetDoc.DocType == BoDocumentTypes.dDocument_Service)))
                        {
                            if (!isFirst) targetDoc.Lines.Add(); else isFirst = false;
                            foundOpenLines = true;

                            targetDoc.Lines.AccountCode = baseDoc.Lines.AccountCode;
                            targetDoc.Lines.Address = baseDoc.Lines.Address;
                            targetDoc.Lines.BarCode = baseDoc.Lines.BarCode;

                            // Draft-to-real keeps the draft line's own base link, when it has one,
                            // so the new document links to what the draft was based on. Otherwise
                            // the line links directly to the source line through its DocEntry,
                            // LineNum and object code.
                            if (process.DraftToReal)
                            {
                                if (baseDoc.Lines.BaseEntry > 0)
                                {
                                    targetDoc.Lines.BaseEntry = baseDoc.Lines.BaseEntry;
                                    targetDoc.Lines.BaseLine = baseDoc.Lines.BaseLine;
                                    targetDoc.Lines.BaseType = baseDoc.Lines.BaseType;
                                }
                            }
                            else
                            {
                                targetDoc.Lines.BaseEntry = baseDoc.DocEntry;
                                targetDoc.Lines.BaseLine = baseDoc.Lines.LineNum;
                                targetDoc.Lines.BaseType = Convert.ToInt32(baseDoc.DocObjectCode);
                            }

                            targetDoc.Lines.Factor1 = baseDoc.Lines.Factor1;
                            targetDoc.Lines.Factor2 = baseDoc.Lines.Factor2;
                            targetDoc.Lines.Factor3 = baseDoc.Lines.Factor3;
                            targetDoc.Lines.Factor4 = baseDoc.Lines.Factor4;
                            targetDoc.Lines.FreeText = baseDoc.Lines.FreeText;
                            targetDoc.Lines.Height1 = baseDoc.Lines.Height1;
                            targetDoc.Lines.Height2 = baseDoc.Lines.Height2;
                            targetDoc.Lines.Height2Unit = baseDoc.Lines.Height2Unit;
                            targetDoc.Lines.Hight1Unit = baseDoc.Lines.Hight1Unit;

                            // ItemCode is set only for item documents; service documents rely on
                            // the description copied next.
                            if (targetDoc.DocType == BoDocumentTypes.dDocument_Items)
                                targetDoc.Lines.ItemCode = baseDoc.Lines.ItemCode;

                            targetDoc.Lines.ItemDescription = baseDoc.Lines.ItemDescription;
                            targetDoc.Lines.ItemDetails = baseDoc.Lines.ItemDetails;
                            targetDoc.Lines.Lengh1 = baseDoc.Lines.Lengh1;
                            targetDoc.Lines.Lengh1Unit = baseDoc.Lines.Lengh1Unit;
                            targetDoc.Lines.Lengh2 = baseDoc.Lines.Lengh2;
                            targetDoc.Lines.Lengh2Unit = baseDoc.Lines.Lengh2Unit;
                            // This LineTotal is replaced below once the currency-specific total is
                            // known.
                            targetDoc.Lines.LineTotal = baseDoc.Lines.LineTotal;
                            targetDoc.Lines.CostingCode = baseDoc.Lines.CostingCode;
                            targetDoc.Lines.CostingCode2 = baseDoc.Lines.CostingCode2;
                            targetDoc.Lines.CostingCode3 = baseDoc.Lines.CostingCode3;
                            targetDoc.Lines.CostingCode4 = baseDoc.Lines.CostingCode4;
                            targetDoc.Lines.CostingCode5 = baseDoc.Lines.CostingCode5;
                            targetDoc.Lines.Currency = baseDoc.Lines.Currency;
                            targetDoc.Lines.LineType = baseDoc.Lines.LineType;
                            targetDoc.Lines.Price = baseDoc.Lines.Price;
                            targetDoc.Lines.ProjectCode = baseDoc.Lines.ProjectCode;
                            targetDoc.Lines.Quantity = baseDoc.Lines.Quantity;
                            targetDoc.Lines.Rate = baseDoc.Lines.Rate;
                            targetDoc.Lines.SalesPersonCode = baseDoc.Lines.SalesPersonCode;
                            targetDoc.Lines.SerialNum = baseDoc.Lines.SerialNum;
                            targetDoc.Lines.ShipDate = baseDoc.Lines.ShipDate;
                            targetDoc.Lines.ShippingMethod = baseDoc.Lines.ShippingMethod;
                            targetDoc.Lines.SupplierCatNum = baseDoc.Lines.SupplierCatNum;
                            targetDoc.Lines.TaxCode = baseDoc.Lines.TaxCode;
                            targetDoc.Lines.TaxLiable = baseDoc.Lines.TaxLiable;
                            targetDoc.Lines.UnitPrice = baseDoc.Lines.UnitPrice;
                            targetDoc.Lines.Usage = baseDoc.Lines.Usage;
                            targetDoc.Lines.VatGroup = baseDoc.Lines.VatGroup;
                            targetDoc.Lines.VendorNum = baseDoc.Lines.VendorNum;
                            targetDoc.Lines.Volume = baseDoc.Lines.Volume;
                            targetDoc.Lines.VolumeUnit = baseDoc.Lines.VolumeUnit;
                            targetDoc.Lines.WarehouseCode = baseDoc.Lines.WarehouseCode;
                            targetDoc.Lines.Weight1 = baseDoc.Lines.Weight1;
                            targetDoc.Lines.Weight1Unit = baseDoc.Lines.Weight1Unit;
                            targetDoc.Lines.Weight2 = baseDoc.Lines.Weight2;
                            targetDoc.Lines.Weight2Unit = baseDoc.Lines.Weight2Unit;
                            targetDoc.Lines.Width1 = baseDoc.Lines.Width1;
                            targetDoc.Lines.Width1Unit = baseDoc.Lines.Width1Unit;
                            targetDoc.Lines.Width2 = baseDoc.Lines.Width2;
                            targetDoc.Lines.Width2Unit = baseDoc.Lines.Width2Unit;

                            double lT;

                            // Takes the source total in the source's document currency: LineTotal
                            // for the main currency, RowTotalSC for the system currency and
                            // RowTotalFC for any other.
                            if (baseDoc.DocCurrency == AvataxSettings.MainCurrency)
                                lT = baseDoc.Lines.LineTotal;
                            else if (baseDoc.DocCurrency == AvataxSettings.SystemCurrency)
                                lT = baseDoc.Lines.RowTotalSC;
                            else
                                lT = baseDoc.Lines.RowTotalFC;

                            // With several sources each line absorbs its own source's header
                            // discount, because CopyHeader does not set DiscountPercent then.
                            // Example: a total of 200 with 5 percent gives 200 - 10 = 190.
                            if (process.MultipleDocs)
                                lT = lT - ((lT * baseDoc.DiscountPercent) / 100);

                            targetDoc.Lines.LineTotal = lT;


                            // Serial, batch and bin data is copied only in draft-to-real mode;
                            // serial and batch data also needs the company Version above the same
                            // fixed number used for address UDFs.
                            if (process.DraftToReal)
                            {
                                //trying to copy the Serial/Batch numbers
                                if (Globals.SBOCompany.Version > 1000141)
                                    CopySerialBatchData(baseDoc, targetDoc);

                                //Trying to copy the Bin allocations

                                for (int b = 0; b <= baseDoc.Lines.BinAllocations.Count - 1; b++)
                                {
                                    baseDoc.Lines.BinAllocations.SetCurrentLine(b);

                                    targetDoc.Lines.BinAllocations.AllowNegativeQuantity = baseDoc.Lines.BinAllocations.AllowNegativeQuantity;
                                    targetDoc.Lines.BinAllocations.BaseLineNumber = baseDoc.Lines.BinAllocations.BaseLineNumber;
                                    targetDoc.Lines.BinAllocations.BinAbsEntry = baseDoc.Lines.BinAllocations.BinAbsEntry;
                                    targetDoc.Lines.BinAllocations.Quantity = baseDoc.Lines.BinAllocations.Quantity;
                                    targetDoc.Lines.BinAllocations.SerialAndBatchNumbersBaseLine = baseDoc.Lines.BinAllocations.SerialAndBatchNumbersBaseLine;
                                    targetDoc.Lines.BinAllocations.Add();
                                }
                            }


                            // UseAISadd blanks line ship-to codes, matching CopyHeader and
                            // CopyAddressExtensionAIS.
                            if (AvataxSettings.UseAISadd)
                                targetDoc.Lines.ShipToCode = "";
                            else
                            {
                                targetDoc.Lines.ShipToCode = baseDoc.Lines.ShipToCode;
                                if (isFirst) targetDoc.ShipToCode = baseDoc.ShipToCode;
                            }

                            // Line expenses are copied only when the current expense entry's code
                            // is not "0". Each copied entry is tied to the new target line through
                            // LineNum, and its total also goes into OpenAmount.
                            if (baseDoc.Lines.Expenses.ExpenseCode.ToString() != "0")
                            {
                                for (z = 0; z <= baseDoc.Lines.Expenses.Count - 1; z++)
                                {
                                    baseDoc.Lines.Expenses.SetCurrentLine(z);

                                    targetDoc.Lines.Expenses.GroupCode = baseDoc.Lines.Expenses.GroupCode;
                                    targetDoc.Lines.Expenses.LineNumber = targetDoc.Lines.LineNum;
                                    targetDoc.Lines.Expenses.ExpenseCode = baseDoc.Lines.Expenses.ExpenseCode;
                                    targetDoc.Lines.Expenses.TaxCode = baseDoc.Lines.Expenses.TaxCode;
                                    targetDoc.Lines.Expenses.LineTotal = baseDoc.Lines.Expenses.LineTotal;
                                    targetDoc.Lines.Expenses.DistributionRule = baseDoc.Lines.Expenses.DistributionRule;
                                    targetDoc.Lines.Expenses.DistributionRule2 = baseDoc.Lines.Expenses.DistributionRule2;
                                    targetDoc.Lines.Expenses.DistributionRule3 = baseDoc.Lines.Expenses.DistributionRule3;
                                    targetDoc.Lines.Expenses.DistributionRule4 = baseDoc.Lines.Expenses.DistributionRule4;
                                    targetDoc.Lines.Expenses.DistributionRule5 = baseDoc.Lines.Expenses.DistributionRule5;
                                    // The total just copied is replaced using the same currency
                                    // rule as the line total.
                                    if (baseDoc.DocCurrency == AvataxSettings.MainCurrency)
                                        targetDoc.Lines.Expenses.LineTotal = baseDoc.Lines.Expenses.LineTotal;
                                    else if (baseDoc.DocCurrency == AvataxSettings.SystemCurrency)
                                        targetDoc.Lines.Expenses.LineTotal = baseDoc.Lines.Expenses.LineTotalSys;
                                    else
                                        targetDoc.Lines.Expenses.LineTotal = baseDoc.Lines.Expenses.LineTotalFC;

                                    baseDocument.OpenAmount += baseDoc.Lines.Expenses.LineTotal;
                                    targetDoc.Lines.Expenses.Add();
                                }
                            }



                            // All line UDFs are copied by position without skipping empty values,
                            // unlike the header copy; a field that fails is skipped.
                            for (z = 0; z <= baseDoc.Lines.UserFields.Fields.Count - 1; z++)
                            {
                                try
                                {
                                    targetDoc.Lines.UserFields.Fields.Item(z).Value = baseDoc.Lines.UserFields.Fields.Item(z).Value;
                                }
                                catch (Exception)
                                {
                                    //continue with the next one
                                    System.Diagnostics.Debug.WriteLine("Exception here");
                                }
                            }
                            // With several sources the line's ship-type UDF is set to "Address"
                            // after the general UDF copy, so it overrides any copied value.
                            if(process.MultipleDocs)
                                targetDoc.Lines.UserFields.Fields.Item("U_VALRABEX_SHPTYPE").Value = "Address";

                            // Special lines positioned after this source line (AfterLineNumber
                            // equal to its VisualOrder) are placed after the line just added,
                            // index Lines.Count - 1; processedSpecialLines keeps each one from
                            // being copied twice.
                            for (z = 0; z <= baseDoc.SpecialLines.Count - 1; z++)
                            {
                                if (!processedSpecialLines.Contains(z) && baseDoc.SpecialLines.LineText.ToString() != "")
                                {
                                    baseDoc.SpecialLines.SetCurrentLine(z);
                                    if (baseDoc.SpecialLines.AfterLineNumber == baseDoc.Lines.VisualOrder)
                                    {
                                        processedSpecialLines.Add(z);

                                        if (!firstDocSpecialLine)
                                            targetDoc.SpecialLines.Add();

                                        targetDoc.SpecialLines.LineText = baseDoc.SpecialLines.LineText;
                                        targetDoc.SpecialLines.AfterLineNumber = targetDoc.Lines.Count - 1;
                                        targetDoc.SpecialLines.LineType = baseDoc.SpecialLines.LineType;
                                        firstDocSpecialLine = false;
                                    }
                                }
                            }
                        }
                    }
                }


                //Appending special lines, in a non-consolidation scenario that lines are placed later
                for (z = 0; z <= baseDoc.SpecialLines.Count - 1; z++)
                {
                    // Special lines not matched to a copied line, for example those after closed
                    // or skipped lines, are appended after the last target line.
                    if (!processedSpecialLines.Contains(z) && baseDoc.SpecialLines.LineText.ToString() != "")
                    {
                        baseDoc.SpecialLines.SetCurrentLine(z);
                        processedSpecialLines.Add(z);

                        if (!firstDocSpecialLine)
                            targetDoc.SpecialLines.Add();

                        targetDoc.SpecialLines.LineText = baseDoc.SpecialLines.LineText;
                        targetDoc.SpecialLines.AfterLineNumber = targetDoc.Lines.Count - 1;
                        targetDoc.SpecialLines.LineType = baseDoc.SpecialLines.LineType;
                        firstDocSpecialLine = false;
                    }
                }

                // The source's full header tax is added once per source, however many of its lines
                // were open.
                baseDocument.OpenAmount += baseDoc.VatSum;

                if (foundOpenLines)
                    return true;
                else
                {
                    // Marking the source Processed here, although the call returns false, keeps
                    // the next pass from picking it again as header.
                    baseDocument.ProcessMessage = "No open lines to be copied.";
                    baseDocument.ProcessSucceed = false;
                    baseDocument.Processed = true;
                    return false;
                }
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                baseDocument.ProcessSucceed = false;
                baseDocument.ProcessMessage = ex.Message;
                return false;

            }
        }

        /// <summary>
        /// Copies the serial and batch entries of the source's current line to the target's current
        /// line, so both cursors must point at the matching pair, as they do in CopyLines. Each
        /// entry ends with Add; UDFs are copied by position and failing fields skipped. Errors are
        /// only logged, and the caller is not told that copying stopped.
        /// </summary>
        private void CopySerialBatchData(Documents baseDoc, Documents targetDoc)
        {
            try
            {
                int i = 0;
                for (i = 0; i <= baseDoc.Lines.SerialNumbers.Count - 1; i++)
                {
                    baseDoc.Lines.SerialNumbers.SetCurrentLine(i);

                    targetDoc.Lines.SerialNumbers.BaseLineNumber = baseDoc.Lines.SerialNumbers.BaseLineNumber;
                    targetDoc.Lines.SerialNumbers.BatchID = baseDoc.Lines.SerialNumbers.BatchID;
                    targetDoc.Lines.SerialNumbers.ExpiryDate = baseDoc.Lines.SerialNumbers.ExpiryDate;
                    targetDoc.Lines.SerialNumbers.InternalSerialNumber = baseDoc.Lines.SerialNumbers.InternalSerialNumber;
                    targetDoc.Lines.SerialNumbers.ItemCode = baseDoc.Lines.SerialNumbers.ItemCode;
                    targetDoc.Lines.SerialNumbers.Location = baseDoc.Lines.SerialNumbers.Location;
                    targetDoc.Lines.SerialNumbers.ManufactureDate = baseDoc.Lines.SerialNumbers.ManufactureDate;
                    targetDoc.Lines.SerialNumbers.ManufacturerSerialNumber = baseDoc.Lines.SerialNumbers.ManufacturerSerialNumber;
                    targetDoc.Lines.SerialNumbers.SystemSerialNumber = baseDoc.Lines.SerialNumbers.SystemSerialNumber;
                    targetDoc.Lines.SerialNumbers.Notes = baseDoc.Lines.SerialNumbers.Notes;
                    targetDoc.Lines.SerialNumbers.Quantity = baseDoc.Lines.SerialNumbers.Quantity;
                    targetDoc.Lines.SerialNumbers.ReceptionDate = baseDoc.Lines.SerialNumbers.ReceptionDate;
                    targetDoc.Lines.SerialNumbers.SystemSerialNumber = baseDoc.Lines.SerialNumbers.SystemSerialNumber;
                    targetDoc.Lines.SerialNumbers.TrackingNote = baseDoc.Lines.SerialNumbers.TrackingNote;
                    targetDoc.Lines.SerialNumbers.TrackingNoteLine = baseDoc.Lines.SerialNumbers.TrackingNoteLine;
                    targetDoc.Lines.SerialNumbers.WarrantyEnd = baseDoc.Lines.SerialNumbers.WarrantyEnd;
                    targetDoc.Lines.SerialNumbers.WarrantyStart = baseDoc.Lines.SerialNumbers.WarrantyStart;

                    for (int x = 0; x <= baseDoc.Lines.SerialNumbers.UserFields.Fields.Count - 1; x++)
                    {
                        try
                        {
                            targetDoc.Lines.SerialNumbers.UserFields.Fields.Item(x).Value = baseDoc.Lines.SerialNumbers.UserFields.Fields.Item(x).Value;
                        }
                        catch (Exception)
                        {
                            System.Diagnostics.Debug.WriteLine("Exception here");
                            //Continue with the next item
                        }
                    }
                    targetDoc.Lines.SerialNumbers.Add();
                }


                // Batch entries use the same pattern as serials: set the fields, copy UDFs by
                // position, then Add.
                for (i = 0; i <= baseDoc.Lines.BatchNumbers.Count - 1; i++)
                {
                    baseDoc.Lines.BatchNumbers.SetCurrentLine(i);

                    targetDoc.Lines.BatchNumbers.AddmisionDate = baseDoc.Lines.BatchNumbers.AddmisionDate;
                    targetDoc.Lines.BatchNumbers.BaseLineNumber = baseDoc.Lines.BatchNumbers.BaseLineNumber;
                    targetDoc.Lines.BatchNumbers.BatchNumber = baseDoc.Lines.BatchNumbers.BatchNumber;
                    targetDoc.Lines.BatchNumbers.ExpiryDate = baseDoc.Lines.BatchNumbers.ExpiryDate;
                    targetDoc.Lines.BatchNumbers.InternalSerialNumber = baseDoc.Lines.BatchNumbers.InternalSerialNumber;
                    targetDoc.Lines.BatchNumbers.ItemCode = baseDoc.Lines.BatchNumbers.ItemCode;
                    targetDoc.Lines.BatchNumbers.Location = baseDoc.Lines.BatchNumbers.Location;
                    targetDoc.Lines.BatchNumbers.ManufacturerSerialNumber = baseDoc.Lines.BatchNumbers.ManufacturerSerialNumber;
                    targetDoc.Lines.BatchNumbers.ManufacturingDate = baseDoc.Lines.BatchNumbers.ManufacturingDate;
                    targetDoc.Lines.BatchNumbers.Notes = baseDoc.Lines.BatchNumbers.Notes;
                    targetDoc.Lines.BatchNumbers.Quantity = baseDoc.Lines.BatchNumbers.Quantity;
                    targetDoc.Lines.BatchNumbers.SystemSerialNumber = baseDoc.Lines.BatchNumbers.SystemSerialNumber;
                    targetDoc.Lines.BatchNumbers.TrackingNote = baseDoc.Lines.BatchNumbers.TrackingNote;
                    targetDoc.Lines.BatchNumbers.TrackingNoteLine = baseDoc.Lines.BatchNumbers.TrackingNoteLine;

                    for (int x = 0; x <= baseDoc.Lines.BatchNumbers.UserFields.Fields.Count - 1; x++)
                    {
                        try
                        {
                            targetDoc.Lines.BatchNumbers.UserFields.Fields.Item(x).Value = baseDoc.Lines.BatchNumbers.UserFields.Fields.Item(x).Value;
                        }
                        catch (Exception)
                        {
                            //continue with the next one
                            System.Diagnostics.Debug.WriteLine("Exception here");
                        }
                    }

                    targetDoc.Lines.BatchNumbers.Add();

                }
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
            }
        }

        /// <summary>
        /// Returns the single line discount percent that gives the same total as the line discount
        /// followed by the document discount. Example: a total after line discount of 90, line
        /// discount 10 and document discount 10: before-line total 9000 / 90 = 100, after document
        /// discount 90 - 9 = 81, result 100 - 81 = 19. A document discount of zero or less returns
        /// the line discount unchanged.
        /// </summary>
        private double CalculateLineDiscount(double totAftLineDisc, double lineDiscount, double documentDiscount)
        {
            try
            {
                if (documentDiscount <= 0)
                    return lineDiscount;

                double totBefLineDisc = (totAftLineDisc * 100) / (100 - lineDiscount);
                double totAfterDocDiscount = totAftLineDisc - ((totAftLineDisc * documentDiscount) / 100);
                double expectedDiscount = 100 - ((totAfterDocDiscount * 100) / totBefLineDisc);

                return expectedDiscount;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                return 0;
            }
        }

        /// <summary>
        /// Copies the source's header expenses (freight) to the target, then may add or accumulate
        /// a ShipEasy freight line from two header UDFs. Returns true when at least one expense was
        /// copied or hasOpenLines is true; exceptions mark the source failed.
        /// </summary>
        private bool CopyExpenses(DocGenBaseDocModel docGenBaseDoc, Documents targetDoc, DocGenProcessModel process, ref bool hasOpenLines, bool isHeaderDocument, bool multipleDocs)
        {
            int i = 0;
            int z = 0;
            int docExp = 0;
            bool isFirst = true;
            Documents baseDoc = docGenBaseDoc.Doc;
            try
            {
                targetDoc.Expenses.SetCurrentLine(0);
                if (targetDoc.Expenses.ExpenseCode > 0) isFirst = false;
                for (i = 0; i <= baseDoc.Expenses.Count - 1; i++)
                {
                    baseDoc.Expenses.SetCurrentLine(i);

                    // Every expense total, copied or not, goes into OpenAmount.
                    docGenBaseDoc.OpenAmount += baseDoc.Expenses.LineTotal;

                    // Copied when the code is positive and not in FreighsToExclude, or when it is
                    // in that list and CopyAvataxFreights is set, so an excluded code is copied
                    // only on request.
                    if ((baseDoc.Expenses.ExpenseCode > 0 && AvataxSettings.FreighsToExclude.Count(x => x.ExpnsCode == baseDoc.Expenses.ExpenseCode.ToString()) == 0) || (AvataxSettings.FreighsToExclude.Count(x => x.ExpnsCode == baseDoc.Expenses.ExpenseCode.ToString()) > 0 && process.CopyAvataxFreights))
                    {
                        if (!isFirst) targetDoc.Expenses.Add(); else isFirst = false;

                        targetDoc.Expenses.ExpenseCode = baseDoc.Expenses.ExpenseCode;
                        if (process.DraftToReal)
                        {
                            // Each of the three base fields is copied only when positive, so a
                            // draft expense without a base link is added unlinked.
                            if (baseDoc.Expenses.BaseDocEntry > 0) targetDoc.Expenses.BaseDocEntry = baseDoc.Expenses.BaseDocEntry;
                            if (baseDoc.Expenses.BaseDocLine > 0) targetDoc.Expenses.BaseDocLine = baseDoc.Expenses.BaseDocLine;
                            if (baseDoc.Expenses.BaseDocType > 0) targetDoc.Expenses.BaseDocType = baseDoc.Expenses.BaseDocType;
                        }
                        else
                        {
                            // Outside draft-to-real, each copied expense links back to the source
                            // document's own expense line.
                            targetDoc.Expenses.BaseDocEntry = baseDoc.DocEntry;
                            targetDoc.Expenses.BaseDocLine = baseDoc.Expenses.LineNum;
                            targetDoc.Expenses.BaseDocType = Convert.ToInt32(baseDoc.DocObjectCode);
                        }

                        // Set from the local total first, then overwritten by the same currency
                        // rule as the lines.
                        targetDoc.Expenses.LineTotal = baseDoc.Expenses.LineTotal;
                        if (baseDoc.DocCurrency == AvataxSettings.MainCurrency)
                            targetDoc.Expenses.LineTotal = baseDoc.Expenses.LineTotal;
                        else if (baseDoc.DocCurrency == AvataxSettings.SystemCurrency)
                            targetDoc.Expenses.LineTotal = baseDoc.Expenses.LineTotalSys;
                        else
                            targetDoc.Expenses.LineTotal = baseDoc.Expenses.LineTotalFC;
                        targetDoc.Expenses.Remarks = baseDoc.Expenses.Remarks;
                        targetDoc.Expenses.Stock = baseDoc.Expenses.Stock;
                        // An empty tax code falls back to AvataxSettings.AvataxTaxCode.
                        if (baseDoc.Expenses.TaxCode == "")
                            targetDoc.Expenses.TaxCode = AvataxSettings.AvataxTaxCode;
                        else
                            targetDoc.Expenses.TaxCode = baseDoc.Expenses.TaxCode;
                        targetDoc.Expenses.VatGroup = baseDoc.Expenses.VatGroup;

                        for (z = 0; z <= baseDoc.Expenses.UserFields.Fields.Count - 1; z++)
                        {
                            try
                            {
                                // Alpha UDFs are copied only when non-empty; other types always
                                // are, so numeric zeros do overwrite here, unlike the header copy.
                                switch (baseDoc.Expenses.UserFields.Fields.Item(z).Type)
                                {
                                    case BoFieldTypes.db_Alpha:
                                        if (baseDoc.Expenses.UserFields.Fields.Item(z).Value.ToString() != "") targetDoc.Expenses.UserFields.Fields.Item(z).Value = baseDoc.Expenses.UserFields.Fields.Item(z).Value;
                                        break;
                                    default:
                                        targetDoc.Expenses.UserFields.Fields.Item(z).Value = baseDoc.Expenses.UserFields.Fields.Item(z).Value;
                                        break;
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                        docExp++;
                    }
                }

                if (AvataxSettings.ShipEasyAddExpense && (AvataxSettings.ShipEasyFreight.Trim() != ""))
                {
                    // The flag is true when the free-shipping UDF reads "Y" in any case. The check
                    // below skips the ShipEasy freight only when the flag is set and
                    // ShipEasyExcludeIfFree is on.
                    bool isResidential = docGenBaseDoc.Doc.UserFields.Fields.Item("U_TWBS_UPS_FreeShp").Value.ToString().ToUpper() == "Y";
                    if (!isResidential || (isResidential && !AvataxSettings.ShipEasyExcludeIfFree))
                    {
                        // The freight's distribution rules are read from the cached freight list
                        // by the configured ShipEasyFreight code.
                        AdditionalExpenseModel shipEasyExpense = Cache.cachedFreights.Where(x => x.ExpnsCode == AvataxSettings.ShipEasyFreight).FirstOrDefault();
                        string valString = docGenBaseDoc.Doc.UserFields.Fields.Item("U_TWBS_UPSExpense").Value.ToString();
                        // A value that does not parse as a double skips the ShipEasy freight for
                        // this source entirely.
                        if (double.TryParse(valString, out double val))
                        {
                            double expVal = val;
                            bool alreadyAdded = false;
                            // The search breaks with the cursor on the matching expense line, so
                            // the LineTotal update below changes that line; with no match a new
                            // line is added and becomes current.
                            for (i = 0; i <= targetDoc.Expenses.Count - 1; i++)
                            {
                                targetDoc.Expenses.SetCurrentLine(i);
                                if (targetDoc.Expenses.ExpenseCode == Convert.ToInt32(shipEasyExpense.ExpnsCode))
                                {
                                    alreadyAdded = true;
                                    break;
                                }
                            }
                            if (!alreadyAdded)
                            {
                                if (!isFirst) targetDoc.Expenses.Add(); else isFirst = false;

                                targetDoc.Expenses.ExpenseCode = Convert.ToInt32(shipEasyExpense.ExpnsCode);
                                targetDoc.Expenses.TaxCode = AvataxSettings.AvataxTaxCode;
                                targetDoc.Expenses.DistributionRule = shipEasyExpense.OcrCode;
                                targetDoc.Expenses.DistributionRule2 = shipEasyExpense.OcrCode2;
                                targetDoc.Expenses.DistributionRule3 = shipEasyExpense.OcrCode3;
                                targetDoc.Expenses.DistributionRule4 = shipEasyExpense.OcrCode4;
                                targetDoc.Expenses.DistributionRule5 = shipEasyExpense.OcrCode5;

                                // Optionally overrides one distribution rule, chosen by
                                // ShipEasyDimLocation 1 to 5, with a field read from the partner's
                                // ship-to address; any other value keeps the cached rules. A
                                // failed read returns false without setting a process message.
                                if (AvataxSettings.ShipEasyDimLocation > 0 && !string.IsNullOrEmpty(AvataxSettings.ShipEasyDimLocationFromCRD1Field))
                                {
                                    FunctionResult fResult = Data.BpAddressGetField(targetDoc.CardCode, targetDoc.ShipToCode, "S", AvataxSettings.ShipEasyDimLocationFromCRD1Field);
                                    if (!fResult.succeed)
                                        return false;
                                    string dimVal = fResult.returnObject.ToString();
                                    switch (AvataxSettings.ShipEasyDimLocation)
                                    {
                                        case 1:
                                            targetDoc.Expenses.DistributionRule = dimVal;
                                            break;
                                        case 2:
                                            targetDoc.Expenses.DistributionRule2 = dimVal;
                                            break;
                                        case 3:
                                            targetDoc.Expenses.DistributionRule3 = dimVal;
                                            break;
                                        case 4:
                                            targetDoc.Expenses.DistributionRule4 = dimVal;
                                            break;
                                        case 5:
                                            targetDoc.Expenses.DistributionRule5 = dimVal;
                                            break;
                                    }
                                }
                            }
                            // For a source without the flag, the target's free-shipping UDF is set
                            // to "N" and ShipEasyCost is added on the header source only, so it
                            // counts once per target.
                            if (!isResidential)
                            {
                                targetDoc.UserFields.Fields.Item("U_TWBS_UPS_FreeShp").Value = "N";
                                if (AvataxSettings.ShipEasyCost > 0 && isHeaderDocument)
                                    expVal = expVal + AvataxSettings.ShipEasyCost;
                            }
                            // Example: header value 10 with ShipEasyCost 2 gives a line of 12 and
                            // a UDF of 10; a later source with 8 raises them to 20 and 18.
                            if (isHeaderDocument)
                            {
                                targetDoc.Expenses.LineTotal = expVal;
                                targetDoc.UserFields.Fields.Item("U_TWBS_UPSExpense").Value = val;
                            }
                            else
                            {
                                targetDoc.Expenses.LineTotal = targetDoc.Expenses.LineTotal + expVal;
                                targetDoc.UserFields.Fields.Item("U_TWBS_UPSExpense").Value = (Convert.ToDouble(targetDoc.UserFields.Fields.Item("U_TWBS_UPSExpense").Value) + val);
                            }
                        }
                    }
                }

                // Returns false only when no expense was copied and hasOpenLines is false; the
                // ShipEasy line is not counted in docExp.
                if (docExp > 0 | hasOpenLines)
                    return true;
                else
                    return false;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                docGenBaseDoc.ProcessSucceed = false;
                docGenBaseDoc.ProcessMessage = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Adds the numeric value of the source UDF named "U_" + fromUDF to the target expense line
        /// with code toFreightCode, creating that line if needed, so consolidated sources sum into
        /// one freight. Example: values 5 and 7 on two sources leave one line of 12.
        /// </summary>
        private bool CopyUdfToFreight(DocGenBaseDocModel docGenBaseDoc, Documents targetDoc, string fromUDF, int toFreightCode)
        {
            bool isFirst = true;
            Documents baseDoc = docGenBaseDoc.Doc;
            double freightValue = 0;

            try
            {
                freightValue = Convert.ToDouble(baseDoc.UserFields.Fields.Item("U_" + fromUDF).Value);
                // When the current expense line already has a code, the lines are searched for
                // toFreightCode: a match reuses that line and no match adds a new one. When the
                // current code is 0, the current empty line is reused.
                if (targetDoc.Expenses.ExpenseCode != 0)
                {
                    for (int i = 0; i <= targetDoc.Expenses.Count - 1; i++)
                    {
                        targetDoc.Expenses.SetCurrentLine(i);
                        if (targetDoc.Expenses.ExpenseCode == toFreightCode)
                        {
                            isFirst = false;
                            break;
                        }
                    }
                }
                else
                    isFirst = false;

                if (isFirst) targetDoc.Expenses.Add();

                targetDoc.Expenses.ExpenseCode = toFreightCode;
                targetDoc.Expenses.LineTotal = targetDoc.Expenses.LineTotal + freightValue;
                // When the freight code is in the cache, its tax code is written into the
                // expense's tax-code UDF.
                if (Cache.cachedFreights.Count(x => x.ExpnsCode == targetDoc.Expenses.ExpenseCode.ToString()) > 0)
                    targetDoc.Expenses.UserFields.Fields.Item("U_VALRABEX_TAXCODE").Value = Cache.cachedFreights.Where(x => x.ExpnsCode == targetDoc.Expenses.ExpenseCode.ToString()).FirstOrDefault().TaxCode;
                // The remark names the UDF, and the last source processed sets it.
                targetDoc.Expenses.Remarks = "From UDF " + fromUDF;

                // A missing tax code is filled by mode: ExternalTaxCode in external-tax mode,
                // AvataxTaxCode otherwise. An existing tax code is kept.
                if (targetDoc.Expenses.TaxCode.Trim() == "")
                {
                    switch (AvataxSettings.AvataxMode)
                    {
                        case AvataxSettings.AvataxModeType.ExternalTax:
                            targetDoc.Expenses.TaxCode = AvataxSettings.ExternalTaxCode;
                            break;
                        default:
                            targetDoc.Expenses.TaxCode = AvataxSettings.AvataxTaxCode;
                            break;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                docGenBaseDoc.ProcessSucceed = false;
                docGenBaseDoc.ProcessMessage = ex.Message;
                return false;
            }
        }

        private bool CopyDownPayments(DocGenProcessModel process, DocGenTargetModel targetParams, Documents targetDoc)
        {
            //Put all the down payments available, so that SAP will used to match what's possible.
            //Needs to be done only if taregtet document is an invoice.
            string query = "";
            Recordset oRecordset = null;
            SapDocumentInfo targetDocInfo;
            double targetDocTotal;
            List<int> allBaseOrders;

            try
            {
                oRecordset = Globals.SBOCompany.GetBusinessObject(BoObjectTypes.BoRecordset) as Recordset;

                // The recordset is created before this check, so the finally block releases it on
                // this early return too.
                if (targetParams.TargetDoc != BoObjectTypes.oInvoices)
                    return true;

                // Below this fixed company Version value the legacy reader supplies the total and
                // base lines.
                if (Globals.SBOCompany.Version < 930220)
                    targetDocInfo = Data.DocumentInfoGetLegacy(targetDoc);
                else
                    targetDocInfo = Data.DocumentInfoGet(targetDoc);

                // targetDocTotal is one running balance shared by the order and delivery loops,
                // and each drawn amount is taken off it. Example: total 1000 and down payments of
                // 600 and 700: the first draws 600, the second the remaining 400, and any further
                // one draws 0.
                targetDocTotal = targetDocInfo.DocumentTotal;

                System.Diagnostics.Debug.WriteLine($"Document calculated total is {targetDocInfo.DocumentTotal}");

                // A target with no base lines has nothing to match down payments against, so it
                // returns true.
                if (targetDocInfo.BaseLines.Count == 0)
                    return true;

                //Original SO
                allBaseOrders = targetDocInfo.BaseLines
                    .Where(x => x.BaseType == 17)
                    .Select(x => x.BaseEntry)
                    .ToList();

                // Base entries are joined into a comma list and substituted into a query from
                // dbRes. BaseType 17 here and 15 below match the code's own notes on orders and
                // deliveries.
                if (allBaseOrders.Count() > 0)
                {
                    string orders = string.Join<int>(",", allBaseOrders);
                    query = string.Format(Globals.dbRes.GetString("DownPaymentsGetFromOrder"), orders);

                    oRecordset.DoQuery(query);
                    if (oRecordset.RecordCount > 0)
                    {
                        DownPaymentsToDraw dp = targetDoc.DownPaymentsToDraw;

                        while (!oRecordset.EoF)
                        {
                            dp.DocEntry = Convert.ToInt32(oRecordset.Fields.Item("DocEntry").Value);
                            // Draws the whole remaining total when the down payment covers it, and
                            // the full down-payment amount (DPtotal) otherwise.
                            if (targetDocTotal <= Convert.ToDouble(oRecordset.Fields.Item("DPtotal").Value))
                                dp.AmountToDraw = targetDocTotal;
                            else
                                dp.AmountToDraw = Convert.ToDouble(oRecordset.Fields.Item("DPtotal").Value);
                            targetDocTotal = targetDocTotal - dp.AmountToDraw;
                            dp.Add();
                            oRecordset.MoveNext();
                        }
                    }
                }

                //Original Delivery
                allBaseOrders = targetDocInfo.BaseLines
                    .Where(x => x.BaseType == 15)
                    .Select(x => x.BaseEntry)
                    .ToList();

                // Delivery-based down payments are drawn against what is left after the order
                // loop.
                if (allBaseOrders.Count() > 0)
                {
                    string orders = string.Join<int>(",", allBaseOrders);
                    query = string.Format(Globals.dbRes.GetString("DownPaymentsGetFromDelivery"), orders);

                    oRecordset.DoQuery(query);
                    if (oRecordset.RecordCount > 0)
                    {
                        DownPaymentsToDraw dp = targetDoc.DownPaymentsToDraw;

                        while (!oRecordset.EoF)
                        {
                            dp.DocEntry = Convert.ToInt32(oRecordset.Fields.Item("DocEntry").Value);
                            if (targetDocTotal <= Convert.ToDouble(oRecordset.Fields.Item("DPtotal").Value))
                                dp.AmountToDraw = targetDocTotal;
                            else
                                dp.AmountToDraw = Convert.ToDouble(oRecordset.Fields.Item("DPtotal").Value);
                            targetDocTotal = targetDocTotal - dp.AmountToDraw;
                            dp.Add();
                            oRecordset.MoveNext();
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                return false;
            }
            finally
            {
                Globals.ReleaseObject(oRecordset);
            }
        }

        /// <summary>
        /// Builds the target's Comments from the sources of the current pass: the first one's type
        /// description, their DocNums joined with ", ", an optional generator caption, then each
        /// source's non-empty comments. Example: sources 101 and 102 give "Based on
        /// &lt;description&gt; 101, 102. " before caption and comments. The result is cut to 254
        /// characters.
        /// </summary>
        private bool SetTargetComments(Documents targetDoc, DocGenProcessModel process)
        {

            try
            {
                string comments = "Based on ";

                foreach (DocGenBaseDocModel g in process.BaseDocs)
                {
                    // Current-pass sources are those marked Processed whose LoopId equals
                    // process.LoopId; only the first one's type is named.
                    if (g.Processed && (g.LoopId == process.LoopId))
                    {
                        comments = comments + Data.DocTypeGetDesc(g.DocType) + " ";
                        break;
                    }
                }

                foreach (DocGenBaseDocModel g in process.BaseDocs)
                {
                    if ((g.Processed & (g.LoopId == process.LoopId)))
                        comments = comments + g.Doc.DocNum.ToString() + ", ";
                }

                // Removes the trailing ", " left by the DocNum loop.
                comments = comments.Substring(0, comments.Length - 2);

                if (process.AddCaption)
                    comments += ". Generated by Avatax Document Generation Wizard. ";
                else
                    comments += ". ";

                foreach (DocGenBaseDocModel g in process.BaseDocs)
                {
                    if ((g.Processed & (g.LoopId == process.LoopId)) )
                    {
                        if (g.Doc.Comments.Trim().Length > 0)
                        comments = comments + g.Doc.Comments + ". ";
                    }
                }

                if (comments.Length > 254) comments = comments.Substring(0, 254);

                targetDoc.Comments = comments;
                return true;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                return false;
            }
        }

        /// <summary>
        /// Returns true at the first target line with quantity zero or below and logs its index and
        /// item. An exception returns false, so the zero-quantity check then lets the target
        /// through.
        /// </summary>
        private bool DocumentHasLinesWithZeroQuantity(Documents sapDoc)
        {
            try
            {
                for (int i = 0; i <= sapDoc.Lines.Count - 1; i++)
                {
                    sapDoc.Lines.SetCurrentLine(i);
                    if (sapDoc.Lines.Quantity <= 0)
                    {
                        Globals.LogError("Creating document type " + sapDoc.DocObjectCode.ToString() + ". Line " + i.ToString() + ". Item " + sapDoc.Lines.ItemCode + " found with quantity " +sapDoc.Lines.Quantity.ToString());
                        return true;
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                return false;
            }
        }

        /// <summary>
        /// For each source in this pass, sums its header expenses into two totals by
        /// FreighsToExclude membership, writes them to two UDFs and saves the source with Update.
        /// An Update failure stops the loop with false and records the SAP error through
        /// SetProcessResult; other exceptions on one source are logged and the next is tried.
        /// </summary>
        private bool UpdateBaseDocumentsUDFs(DocGenProcessModel process)
        {
            Documents baseDoc;
            double vatTotal = 0;
            double freightTotal = 0;
            int z;

            try
            {
                foreach (int i in process.ProcessedDocs)
                {
                    try
                    {
                        baseDoc = process.BaseDocs[i].Doc;
                        vatTotal = 0;
                        freightTotal = 0;

                        for (z = 0; z <= baseDoc.Expenses.Count - 1; z++)
                        {
                            baseDoc.Expenses.SetCurrentLine(z);
                            if (baseDoc.Expenses.ExpenseCode > 0)
                            {
                                // Codes not in FreighsToExclude count as freight, and codes in the
                                // list go into vatTotal; both use the currency-specific total by
                                // the same rule as CopyLines.
                                if (AvataxSettings.FreighsToExclude.Count(x => x.ExpnsCode == baseDoc.Expenses.ExpenseCode.ToString()) < 1)
                                {
                                    if (baseDoc.DocCurrency == AvataxSettings.MainCurrency)
                                        freightTotal = freightTotal + baseDoc.Expenses.LineTotal;
                                    else if (baseDoc.DocCurrency == AvataxSettings.SystemCurrency)
                                        freightTotal = freightTotal + baseDoc.Expenses.LineTotalSys;
                                    else
                                        freightTotal = freightTotal + baseDoc.Expenses.LineTotalFC;
                                }
                                else
                                {
                                    if (baseDoc.DocCurrency == AvataxSettings.MainCurrency)
                                        vatTotal = vatTotal + baseDoc.Expenses.LineTotal;
                                    else if (baseDoc.DocCurrency == AvataxSettings.SystemCurrency)
                                        vatTotal = vatTotal + baseDoc.Expenses.LineTotalSys;
                                    else
                                        vatTotal = vatTotal + baseDoc.Expenses.LineTotalFC;
                                }
                            }
                        }
                        process.BaseDocs[i].Doc.UserFields.Fields.Item("U_VALRABEX_TAXSATAX").Value = vatTotal;
                        process.BaseDocs[i].Doc.UserFields.Fields.Item("U_VALRABEX_FGTCHR").Value = freightTotal;
                        // Update saves the source document itself; CreateDocuments does not check
                        // this method's result.
                        if (process.BaseDocs[i].Doc.Update() != 0)
                        {
                            Globals.SBOApplication.StatusBar.SetText("Error updating document:" + Globals.SBOCompany.GetLastErrorDescription(), BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Error);
                            process.SetProcessResult(false, Globals.SBOCompany.GetLastErrorDescription());
                            return false;
                        }
                    }
                    catch (Exception ex)
                    {
                        Globals.LogError(ex, true);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                return false;
            }
        }

        /// <summary>
        /// Adds the target. On success it reads the new DocEntry from GetNewObjectKey, looks up its
        /// DocNum and stores both on every source of this pass with ProcessSucceed true. On failure
        /// it records the SAP error on the status bar, the process and each source, and logs the
        /// target's XML.
        /// </summary>
        private bool PostDocument(DocGenProcessModel process, Documents targetDoc, DocGenTargetModel targetParams, out int newDocNum)
        {
            newDocNum = 0;

            try
            {
                // Export type is set before Add and again before GetAsXML, so the logged XML uses
                // the export-import format.
                Globals.SBOCompany.XmlExportType = BoXmlExportTypes.xet_ExportImportMode;
                if (targetDoc.Add() != 0)
                {
                    string errMessage = $"SAP Error: {Globals.SBOCompany.GetLastErrorCode()}. {Globals.SBOCompany.GetLastErrorDescription()}";
                    Globals.SBOApplication.StatusBar.SetText("Error adding document:" + errMessage, BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Error);
                    process.SetProcessResult(false, errMessage);
                    Globals.LogWarning("DGW:"+ errMessage, false);
                    Globals.SBOCompany.XmlExportType = BoXmlExportTypes.xet_ExportImportMode;
                    Globals.LogWarning(targetDoc.GetAsXML(), false);
                    foreach (int i in process.ProcessedDocs)
                    {
                        process.BaseDocs[i].ProcessSucceed = false;
                        process.BaseDocs[i].ProcessMessage = Globals.SBOCompany.GetLastErrorDescription();
                    }
                    return false;
                }

                // GetNewObjectKey holds the key of the object just added, so it is read right
                // after Add succeeds.
                string newDocKey = Globals.SBOCompany.GetNewObjectKey();

                newDocNum = Data.DocNumGet(Convert.ToInt32(newDocKey), targetParams.TargetDoc);
                foreach (int i in process.ProcessedDocs)
                {
                    process.BaseDocs[i].ProcessSucceed = true;
                    process.BaseDocs[i].TargetDocEntry = Convert.ToInt32(newDocKey);
                    process.BaseDocs[i].TargetDocNo = newDocNum;
                }
                return true;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                process.SetProcessResult(false, ex.Message);
                return false;
            }

        }

        /// <summary>
        /// Adds the target for one source and records the result on that source alone, marking it
        /// Processed on both success and SAP failure; an exception leaves it unmarked.
        /// </summary>
        private bool PostDraft(DocGenProcessModel process, DocGenBaseDocModel baseDoc, Documents targetDoc, DocGenTargetModel targetParams, out int newDocNum)
        {
            newDocNum = 0;

            try
            {
                if (targetDoc.Add() != 0)
                {
                    Globals.SBOApplication.StatusBar.SetText("Error adding document:" + Globals.SBOCompany.GetLastErrorDescription(), BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Error);
                    process.SetProcessResult(false, Globals.SBOCompany.GetLastErrorDescription());
                    baseDoc.Processed = true;
                    baseDoc.ProcessSucceed = false;
                    baseDoc.ProcessMessage = Globals.SBOCompany.GetLastErrorDescription();
                    return false;
                }

                string newDocKey = Globals.SBOCompany.GetNewObjectKey();

                newDocNum = Data.DocNumGet(Convert.ToInt32(newDocKey), targetParams.TargetDoc);
                baseDoc.Processed = true;
                baseDoc.ProcessSucceed = true;
                baseDoc.TargetDocEntry = Convert.ToInt32(newDocKey);
                baseDoc.TargetDocNo = newDocNum;
                return true;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                process.SetProcessResult(false, ex.Message);
                return false;
            }

        }

        /// <summary>
        /// Calls Close on each source of this pass and shows the one being closed in the status
        /// label. Close's return code is not checked and exceptions are swallowed, so one failing
        /// source does not stop the rest.
        /// </summary>
        private bool CloseBaseDocuments(DocGenProcessModel process)
        {
            try
            {
                foreach (int j in process.ProcessedDocs)
                {
                    try
                    {
                        process.LabelStatus.Caption = "Closing base document " + process.BaseDocs[j].Doc.DocNum.ToString();
                        process.BaseDocs[j].Doc.Close();
                    }
                    catch (Exception)
                    {
                        //Ignore and move on to the next document.
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                return false;
            }
        }

        /// <summary>
        /// Calls Remove on each source of this pass, which in draft-to-real mode are the drafts.
        /// Remove's return code is not checked, and an exception on one source moves on to the
        /// next.
        /// </summary>
        private bool DeleteDraftDocument(DocGenProcessModel process)
        {
            try
            {
                foreach (int j in process.ProcessedDocs)
                {
                    try
                    {
                        process.BaseDocs[j].Doc.Remove();
                    }
                    catch (Exception)
                    {
                        //Continue with the next one
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                return false;
            }
        }

        /// <summary>
        /// Adds the carrier freight charge for one source to the target's freight line. Returns
        /// true with no change unless AddFreight is on and GetFreightOn matches the target type.
        /// Otherwise it runs the ShipViaExecuteSPReturnHandling query for the source with a
        /// per-call key, reads the charge stored under that key, adds it and optional handling
        /// charges to the expense line, then deletes the keyed rows.
        /// </summary>
        private bool ShipViaLbsiIntegration(DocGenBaseDocModel docGenBaseDoc, Documents targetDoc, DocGenProcessModel process, bool isHeaderDocument)
        {
            bool isFirst = true;
            Documents baseDoc = docGenBaseDoc.Doc;

            double expenseCharge = 0;

            try
            {
                if (!ShipViaLbsiParams.AddFreight)
                    return true;

                // GetFreightOn is upper-cased before the match. INV applies only to targets with
                // object code "13" and DO only to "15"; any other setting disables the step.
                switch(ShipViaLbsiParams.GetFreightOn.ToUpper())
                {
                    case "INV":
                        if (targetDoc.DocObjectCodeEx != "13")
                            return true;
                        break;
                    case "DO":
                        if (targetDoc.DocObjectCodeEx != "15")
                            return true;
                        break;
                    default:
                        return true;
                }

                // The key is the time of day as HHmmssfff; for example 14:03:05.123 gives
                // 140305123, which fits an int because the largest possible value is 235959999.
                int key = Convert.ToInt32(DateTime.Now.ToString("HHmmssfff"));
                FunctionResult functionResult = ShipViaExecuteSPReturnHandling(baseDoc.DocNum, baseDoc.DocObjectCodeEx, key);
                if (!functionResult.succeed)
                {
                    // Failures here mark the source Processed, so later passes do not retry it.
                    docGenBaseDoc.Processed = true;
                    docGenBaseDoc.ProcessSucceed = false;
                    docGenBaseDoc.ProcessMessage = functionResult.error;
                    return false;
                }

                functionResult = Data.ShipViaLbsiExpenseChargeGet(key);
                if (!functionResult.succeed)
                {
                    docGenBaseDoc.Processed = true;
                    docGenBaseDoc.ProcessSucceed = false;
                    docGenBaseDoc.ProcessMessage = functionResult.error;
                    return false;
                }

                ShipViaExpenseChargeModel expenseCharges = functionResult.returnObject as ShipViaExpenseChargeModel;

                if (targetDoc.UserFields.Fields.Item("U_LBSIFrtTrm").Value.ToString().Trim().ToUpper() == "PPDA") // Add only if freight terms is "Prepaid and Add to Bill.
                    expenseCharge = expenseCharge + expenseCharges.ExpenseCharge;

                // Handling charges are read from the target's UDF, which holds what CopyHeader
                // copied from the header source, not from the current source.
                if (ShipViaLbsiParams.AddHandlingCharges)
                    expenseCharge = expenseCharge + Convert.ToDouble(targetDoc.UserFields.Fields.Item("U_LBSIHndChg").Value);


                targetDoc.Expenses.SetCurrentLine(0);
                if (targetDoc.Expenses.ExpenseCode > 0) isFirst = false;
                bool expenseAdded = false;
                // The search breaks with the cursor on the matching line, so the amount below
                // lands on that line; with no match the newly added line is current.
                for (int i = 0; i <= targetDoc.Expenses.Count - 1; i++)
                {
                    targetDoc.Expenses.SetCurrentLine(i);
                    if (targetDoc.Expenses.ExpenseCode == Convert.ToInt32(expenseCharges.ExpenseCode))
                    {
                        expenseAdded = true;
                        break;
                    }
                }

                if (!expenseAdded)
                {
                    if (!isFirst) targetDoc.Expenses.Add(); else isFirst = false;

                    targetDoc.Expenses.ExpenseCode = Convert.ToInt32(expenseCharges.ExpenseCode);
                    targetDoc.Expenses.TaxCode = AvataxSettings.AvataxTaxCode;
                }

                // The header document sets the amount; each later source adds its own charge to
                // the same line.
                targetDoc.Expenses.LineTotal = isHeaderDocument ? expenseCharge : targetDoc.Expenses.LineTotal + expenseCharge;

                // The keyed rows are deleted only on success; an earlier return leaves them in
                // place, and the return value of the delete is not checked.
                Data.ShipViaLbsiExpenseChargeDelete(key);

                return true;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                docGenBaseDoc.ProcessSucceed = false;
                docGenBaseDoc.ProcessMessage = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Runs the formatted resource query with the document number, object code and key. It
        /// returns the FunctionResult as constructed when the query does not throw; on an exception
        /// it logs the query text and marks the result failed. The recordset is released in every
        /// case.
        /// </summary>
        public static FunctionResult ShipViaExecuteSPReturnHandling(int docNum, string objType, int key)
        {
            FunctionResult functionResult = new FunctionResult();
            Recordset oRecordset = null;
            string query = "";
            try
            {
                oRecordset = Globals.SBOCompany.GetBusinessObject(BoObjectTypes.BoRecordset) as Recordset;

                query = string.Format(Globals.dbRes.GetString("ShipViaExecuteSPReturnHandling"), docNum, objType,key);
                oRecordset.DoQuery(query);

                return functionResult;
            }
            catch (Exception ex)
            {
                Globals.LogError("ShipViaExecuteSPReturnHandling", ex, true);
                Error.Logger.Info(query);
                functionResult.SetFailed(ex);
                return functionResult;
            }
            finally
            {
                Globals.ReleaseObject(oRecordset);
            }
        }
    }
}
