/*
 * Part of the TaxBiz class that handles AvaTax tax calculation for SAP Business One sales
 * documents. ValidateDocBeforeCalculation applies the configured series, state, UDF and
 * service-type rules and reports whether a document should be skipped. TaxCalculate gets an AvaTax
 * client, builds the transaction request, warns about mixed signs, checks ship-to addresses, sends
 * the request and logs it. It returns the request and response together in a TaxCalculationModel.
 * JournalEntryCreate posts that model's totalTax as a two-line journal entry and links the entry
 * back to the document through a remark that marks it as already reconciled.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Valrabex.Common;
using log4net;
using SAPbobsCOM;
using Avalara.AvaTax.RestClient;
using Valrabex.AvataxLogic.Models;
using System.Web;
namespace Valrabex.AvataxLogic
{
    public partial class TaxBiz
    {
        #region AvaTax
        /// <summary>
        /// Posts the tax total from taxCalculation as a balanced journal entry between the customer
        /// and AvataxSettings.JournalAccountCode, then records the entry as a reference on the
        /// document. A document that already carries such a reference gets no second entry.
        /// </summary>
        private static FunctionResult JournalEntryCreate(Documents doc, bool cancelInvoice, TaxCalculationModel taxCalculation)
        {
            FunctionResult functionReturnValue = new FunctionResult();
            JournalEntries oJE = null;
            string memo = "";
            string cancelInvoiceText = "";
            try
            {
                // Scans the document references by index until SetCurrentLine throws. Any
                // exception ends the scan, and documentHasJeRef keeps whatever was found before
                // it.
                int i = 0;
                bool documentHasJeRef = false;
                try
                {
                    while (true)
                    {
                        doc.DocumentReferences.SetCurrentLine(i);
                        // This remark text must match the one written below exactly, or an already
                        // reconciled document would get a second journal entry.
                        if (doc.DocumentReferences.ReferencedObjectType == ReferencedObjectTypeEnum.rot_JournalPosting && doc.DocumentReferences.Remark == "Rencilliation Journal Entry")
                            documentHasJeRef = true;
                        i++;
                    }
                }
                catch (Exception ex)
                {
                    // do nothing, just to get out of the loop
                }
                // Returns the fresh, unchanged FunctionResult without creating anything, so the
                // duplicate case does not look like an error.
                if (documentHasJeRef)
                    return functionReturnValue;
                oJE = (JournalEntries)Globals.SBOCompany.GetBusinessObject(BoObjectTypes.oJournalEntries);
                if (cancelInvoice)
                    cancelInvoiceText = " - Cancellation ";
                switch (doc.DocObjectCode)
                {
                    case BoObjectTypes.oInvoices:
                        // With cancelInvoiceText empty this yields "A/R Invoices - C001 -
                        // Reconcilliation". A cancellation inserts " - Cancellation " after the
                        // document type.
                        memo = string.Format("A/R Invoices {0}- {1} - Reconcilliation", cancelInvoiceText, doc.CardCode);
                        break;
                    case BoObjectTypes.oDownPayments:
                        memo = string.Format("A/R Down Payment {0}- {1} - Reconcilliation", cancelInvoiceText, doc.CardCode);
                        break;
                    case BoObjectTypes.oCreditNotes:
                        memo = string.Format("A/R Credit Memos {0}- {1} - Reconcilliation", cancelInvoiceText, doc.CardCode);
                        break;
                    default:
                        break;
                }
                oJE.Memo = memo;
                oJE.Reference = doc.DocNum.ToString();
                // Posting direction: an invoice or down payment that is not a cancellation, or a
                // credit memo cancellation, debits the customer and credits the configured
                // account. For example, a totalTax of 12.50 gives a customer debit of 12.50 and an
                // account credit of 12.50.
                if (doc.DocObjectCode == BoObjectTypes.oInvoices && !cancelInvoice || (int)doc.DocObjectCode == (int)BoObjectTypes.oDownPayments && !cancelInvoice || doc.DocObjectCode == BoObjectTypes.oCreditNotes && cancelInvoice)
                {
                    oJE.Lines.ShortName = doc.CardCode;
                    oJE.Lines.LineMemo = memo;
                    oJE.Lines.Debit = Convert.ToDouble(taxCalculation.Response.totalTax);
                    oJE.Lines.Reference1 = doc.DocNum.ToString();
                    // The first line is filled through the Lines object. Lines.Add appends a
                    // second line and makes it current, so the following setters fill the
                    // offsetting line.
                    oJE.Lines.Add();
                    oJE.Lines.AccountCode = AvataxSettings.JournalAccountCode;
                    oJE.Lines.LineMemo = memo;
                    oJE.Lines.Credit = Convert.ToDouble(taxCalculation.Response.totalTax);
                    oJE.Lines.Reference1 = doc.DocNum.ToString();
                }
                // Mirror case: invoice or down payment cancellations and ordinary credit memos
                // credit the customer and debit the configured account by the same amount.
                if (doc.DocObjectCode == BoObjectTypes.oInvoices && cancelInvoice || (int)doc.DocObjectCode == (int)BoObjectTypes.oDownPayments && cancelInvoice || doc.DocObjectCode == BoObjectTypes.oCreditNotes && !cancelInvoice)
                {
                    oJE.Lines.ShortName = doc.CardCode;
                    oJE.Lines.LineMemo = memo;
                    oJE.Lines.Credit = Convert.ToDouble(taxCalculation.Response.totalTax);
                    oJE.Lines.Reference1 = doc.DocNum.ToString();
                    oJE.Lines.Add();
                    oJE.Lines.AccountCode = AvataxSettings.JournalAccountCode;
                    oJE.Lines.LineMemo = memo;
                    oJE.Lines.Debit = Convert.ToDouble(taxCalculation.Response.totalTax);
                    oJE.Lines.Reference1 = doc.DocNum.ToString();
                }
                int tempRet = oJE.Add();
                if (tempRet != 0)
                {
                    functionReturnValue.SetFailed(Globals.SBOCompany.GetLastErrorCode().ToString() + "-" + Globals.SBOCompany.GetLastErrorDescription());
                    Globals.LogError(functionReturnValue.error);
                    return functionReturnValue;
                }
                // GetNewObjectKey returns the key of the entry that oJE.Add just created. That key
                // is stored as the referenced entry on the document.
                int tmpJeDocEntry = Convert.ToInt32(Globals.SBOCompany.GetNewObjectKey());
                int tmpDocEntry = doc.DocEntry;
                // Reloads the document before adding the reference line, so Update writes to its
                // current stored state.
                doc.GetByKey(tmpDocEntry);
                doc.DocumentReferences.Add();
                doc.DocumentReferences.ReferencedObjectType = ReferencedObjectTypeEnum.rot_JournalPosting;
                doc.DocumentReferences.ReferencedDocEntry = tmpJeDocEntry;
                doc.DocumentReferences.Remark = "Rencilliation Journal Entry";
                doc.Update();
                return functionReturnValue;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                functionReturnValue.SetFailed(ex);
                return functionReturnValue;
            }
            finally
            {
                // Runs on every exit path, including the early return for an already reconciled
                // document.
                Globals.ReleaseObject(oJE);
            }
        }

        /// <summary>
        /// Validate document before tax calculation
        /// </summary>
        /// <param name="doc"></param>
        private static FunctionResult ValidateDocBeforeCalculation(Documents doc, bool commit)
        {
            // The checks run in a fixed order, and the first one that fails returns. Deliberate
            // skips pass true as the second SetFailed argument, while an unreadable configured UDF
            // passes false.
            FunctionResult f = new FunctionResult();
            try
            {
                #region series validation
                // EnabledSeries entries are "objectTypeCode,series". For example, object type code
                // 13 with series 5 must appear as "13,5" unless AllSeries is set.
                if (!AvataxSettings.AllSeries && !AvataxSettings.EnabledSeries.Contains(Convert.ToInt32(doc.DocObjectCode).ToString() + "," + doc.Series.ToString()))
                {
                    f.SetFailed($"Document series {doc.SeriesString} for {doc.DocObjectCode.ToString()} is not configured to calculate tax. Skipping calculation.", true);
                    return f;
                }
                #endregion


                #region state validation
                // An empty EnabledStates list disables this check. A document missing either
                // ship-to country or state also passes.
                if (AvataxSettings.EnabledStates.Count > 0)
                {
                    if (!string.IsNullOrEmpty(doc.AddressExtension.ShipToCountry)
                        && !string.IsNullOrEmpty(doc.AddressExtension.ShipToState))
                    {
                        // Entries are "country,state", for example "US,CA".
                        if (!AvataxSettings.EnabledStates.Contains(doc.AddressExtension.ShipToCountry + "," + doc.AddressExtension.ShipToState))
                        {
                            f.SetFailed($"Document Country/State disabled for tax calculation. Avatax will not calculate on this document. Country {doc.AddressExtension.ShipToCountry}. State {doc.AddressExtension.ShipToState}", true);
                            return f;
                        }
                    }
                }
                #endregion
                #region Skip tax calculation
                if (AvataxSettings.SkipTaxCalculation && AvataxSettings.SkipTaxCalculationCheckUDF.Trim() != "")
                {
                    try
                    {
                        // Any non-empty value in the configured UDF skips calculation. Item throws
                        // when the field does not exist, which the catch below turns into a
                        // failure.
                        if (doc.UserFields.Fields.Item(AvataxSettings.SkipTaxCalculationCheckUDF).Value.ToString() != "")
                        {
                            f.SetFailed("Skip tax calculation is enabled. Avatax will not calculate on this document. UDF " + AvataxSettings.SkipTaxCalculationCheckUDF + " is not empty.", true);
                            return f;
                        }
                    }
                    catch (Exception ex)
                    {
                        f.SetFailed("Skip tax calculation is enabled. But configured UDF is not found: " + AvataxSettings.SkipTaxCalculationCheckUDF, false);
                        return f;
                    }

                }
                // Applies only when committing. A value in this second UDF stops the commit, not
                // the general calculation.
                if (commit && AvataxSettings.SkipCommitPostableDocument && AvataxSettings.SkipCommitPostableDocumentCheckUDF.Trim() != "")
                {
                    try
                    {
                        if (!string.IsNullOrEmpty(doc.UserFields.Fields.Item(AvataxSettings.SkipCommitPostableDocumentCheckUDF).Value.ToString()))
                        {
                            f.SetFailed($"Skip commit for postable document enabled. This document UDF {AvataxSettings.SkipCommitPostableDocumentCheckUDF} has a value. Skipping commit", true);
                            return f;
                        }
                    }
                    catch (Exception ex)
                    {
                        f.SetFailed("Skip commit for postable document is enabled. But configured UDF is not found: " + AvataxSettings.SkipCommitPostableDocumentCheckUDF, false);
                        return f;
                    }
                }
                #endregion Skip tax calculation

                #region Skip service documents
                // Whole-document service type is checked last, after all UDF rules.
                if (AvataxSettings.SkipServiceDocuments && doc.DocType == BoDocumentTypes.dDocument_Service)
                {
                    f.SetFailed("Skip tax calculation for service-type documents is enabled. Skipping tax calculation for this document.", true);
                    return f;
                }
                #endregion Skip service documents
                f.SetSucceed();
                return f;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                f.SetFailed(ex);
                return f;
            }
        }

        /// <summary>
        /// Send actual tax calculation to avatax api
        /// </summary>
        /// <param name="doc"></param>
        /// <returns></returns>
        private static FunctionResult TaxCalculate(Documents doc, bool commit, string commitMode, bool cancelInvoice, bool isReconcile, string documentCode, bool validateHasAvatax, bool usePaymentDate, AvaTaxClient client = null)
        {
            // f is reassigned by each step, so a failure anywhere is returned as that step's own
            // result. y gathers the request and, on success, the response.
            FunctionResult f = new FunctionResult();
            TransactionModel cResult = null;
            TaxCalculationModel y = new TaxCalculationModel();

            try
            {
                // A caller can pass an existing client to reuse it. Otherwise a new one is
                // obtained, and its failure is returned as is.
                if (client == null)
                {
                    f = AvataxCommon.AvataxClientGet();
                    if (!f.succeed) return f;
                    client = f.returnObject as AvaTaxClient;
                }
                f = GetCreateTransactionModel(doc, commit, commitMode, cancelInvoice, documentCode, validateHasAvatax, usePaymentDate);
                if (!f.succeed) return f;
                CreateTransactionModel request = f.returnObject as CreateTransactionModel;
                // For reconciliation this overwrites whatever description
                // GetCreateTransactionModel set.
                if (isReconcile) request.description = "Reconcile document";
                // Only logs a warning. The request is sent unchanged even when signs are mixed.
                AvataxTransactionCheckForMixedSigns(request);
                f = CommonBiz.ValidateShipToAddresses(request);
                if (!f.succeed) return f;
                y.Request = request;
                try
                {
                    // Only AvaTaxError is handled here. Any other exception falls through to the
                    // outer catch and is reported through SetFailed(ex).
                    cResult = client.CreateTransaction("", request);
                }
                catch (AvaTaxError ex)
                {
                    // The document number and the AvaTax error message go into the result. The
                    // code and the full request are written to the warning log.
                    f.SetFailed(string.Format("Doc Number {0}. Avatax error {1}", doc.DocNum, ex.error.error.message));
                    if (Globals.SBOApplication != null)
                        Globals.SBOApplication.StatusBar.SetText("Avatax service error: " + ex.error.error.message, SAPbouiCOM.BoMessageTime.bmt_Short, SAPbouiCOM.BoStatusBarMessageType.smt_Error);
                    Globals.LogError("Avatax error", ex, false);
                    Error.Logger.Warn("ErrorCode: " + ex.error.error.code);
                    Error.Logger.Warn("ErrorMsg :" + ex.error.error.message);
                    Error.Logger.Warn(request);
                    return f;
                }

                // Labels the log entry "Reconcile" or "Manual" depending on isReconcile.
                var calcType = isReconcile ? "Reconcile" : "Manual";
                f = LogAvaTaxTransaction(doc, calcType, request, cResult);
                if (!f.succeed)
                {
                    Error.Logger.Warn("Error saving tax request and response log: " + HttpUtility.HtmlEncode(f.error));
					if (Globals.SBOApplication != null)
						Globals.SBOApplication.StatusBar.SetText("Error saving tax request and response log", SAPbouiCOM.BoMessageTime.bmt_Short, SAPbouiCOM.BoStatusBarMessageType.smt_Error);
					// if saving the request and response logs fails, we should not stop
				}
				// The response is stored even when logging failed, because a logging failure only
				// produces a warning.
				y.Response = cResult;
                f.SetSucceed(y);
                return f;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                f.SetFailed(ex);
                return f;
            }
        }

        /// <summary>
        /// Warns when the header discount and any line total have opposite signs. It returns after
        /// the first such line and never changes the request.
        /// </summary>
        public static void AvataxTransactionCheckForMixedSigns(CreateTransactionModel req)
        {
            try
            {
                string exMessage;
                // A null or zero discount cannot conflict with any line, so nothing is checked.
                if (req.discount == null || req.discount == 0)
                {
                    return;
                }
                foreach (var l in req.lines)
                {
                    // Lines whose quantity times amount is zero are ignored. For example, discount
                    // 10 with a line of quantity 1 and amount -50 gives signs -1 and 1 and
                    // triggers the warning.
                    if (Math.Sign(Convert.ToDecimal(l.quantity * l.amount)) != 0 && Math.Sign(Convert.ToDecimal(l.quantity * l.amount)) != Math.Sign(Convert.ToDecimal(req.discount)))
                    {
                        exMessage = $"Document has mixed sign values for document header discount [{req.discount}], and lines. Line {l.number}. Line Total [{l.quantity * l.amount}]. This is NOT supported by Avalara and discounts could be ignored";
                        if (Globals.SBOApplication != null)
                            Globals.SBOApplication.StatusBar.SetText(exMessage, SAPbouiCOM.BoMessageTime.bmt_Short, SAPbouiCOM.BoStatusBarMessageType.smt_Warning);
                        Error.Logger.Warn(exMessage);
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so this check can never stop TaxCalculate.
                Globals.LogError(ex, true);
            }
        }
        #endregion Avatax

    }
}
