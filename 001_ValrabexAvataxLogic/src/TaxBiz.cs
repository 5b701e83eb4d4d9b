/*
 * Runs Avalara tax calculation for SAP Business One sales documents, either from an open form or
 * by document entry through the DI API. The form-level methods (SaveAsDraft, CalculateForDocument,
 * VerifyTaxIsAccurate) read the form, enforce form-mode rules and lock buttons, then call
 * CalculateAndSaveTax by entry. CalculateAndSaveTax by entry either defers to the service-layer
 * implementation or loads a Documents object and passes it to the object overload. That overload
 * validates, runs the pre-calculation step, calls TaxCalculate, writes the tax back and updates
 * the document. ReconcileDocument follows a shorter committed path. Shared state is held in
 * Globals and Cache: DraftCreatingFlag, FreightWindowHide, FreightForm and the warehouse address
 * cache, which is reset on every calculation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Valrabex.AvataxLogic.Models;
using Valrabex.Common;
using Avalara.AvaTax.RestClient;
using SAPbobsCOM;
using SAPbouiCOM;
using Valrabex.AvataxLogic.Common;

namespace Valrabex.AvataxLogic {
    public partial class TaxBiz {
        /// <summary>
        /// Used for form types whose tax is computed on a draft instead of the real document. It
        /// works only in add mode. It activates menu item 5907, closes the form, calculates and
        /// saves tax on the draft, and reopens that draft in the Drafts form. On success
        /// bubbleEvent is set to false so the triggering UI event does not continue. On any early
        /// failure it stays true.
        /// </summary>
        public static FunctionResult SaveAsDraft(Form form, out bool bubbleEvent) {
            FunctionResult fr = new FunctionResult();
            DBDataSource ds = null;
            bubbleEvent = true;
            BoObjectTypes objType;
            string autoCalFlag = "";
            try {
                // Raised for the whole draft process. The finally block resets it on every exit
                // path, including the early returns and exceptions.
                Globals.DraftCreatingFlag = true;
                // Picks the header data source whose DocEntry is read below. The types listed here
                // are broader than the ones CalculateForDocument handles directly.
                switch (form.TypeEx) {
                    case "133":
                    case "60090":
                    case "60091":
                        ds = form.DataSources.DBDataSources.Item("OINV");
                        break;
                    case "139":
                        ds = form.DataSources.DBDataSources.Item("ORDR");
                        break;
                    case "140":
                        ds = form.DataSources.DBDataSources.Item("ODLN");
                        break;
                    case "149":
                        ds = form.DataSources.DBDataSources.Item("OQUT");
                        break;
                    case "179":
                        ds = form.DataSources.DBDataSources.Item("ORIN");
                        break;
                    case "180":
                        ds = form.DataSources.DBDataSources.Item("ORDN");
                        break;
                    case "234234567":
                        ds = form.DataSources.DBDataSources.Item("ORRR");
                        break;
                    case "65300":
                        ds = form.DataSources.DBDataSources.Item("ODPI");
                        break;
                }
                // The mode check comes after the data source lookup, but nothing on the form has
                // been changed yet when it returns.
                if (form.Mode != BoFormMode.fm_ADD_MODE) {
                    fr.SetFailed("External tax can only be calculated when creating the document for this document type. When adding the document it will be saved as draft");
                    Globals.SBOApplication.StatusBar.SetText(fr.error, BoMessageTime.bmt_Medium, BoStatusBarMessageType.smt_Error);
                    return fr;
                }
                // Freight cleanup runs while the original form is still open. It reads and writes
                // that form's items, so it must come before the menu action and form.Close.
                ClearFreightsToExcludeVisualDraft(form);
                Globals.SBOApplication.StatusBar.SetText("Avalara tax calculation. Wait a few seconds", BoMessageTime.bmt_Medium, BoStatusBarMessageType.smt_Warning);

                int docEntry;
                // An empty or non-numeric DocEntry leaves docEntry at 0. That routes to the
                // max-draft lookup below.
                int.TryParse(ds.GetValue("DocEntry", 0), out docEntry);

                Globals.SBOApplication.ActivateMenuItem("5907");
                // The max draft entry is fetched after menu 5907 has been activated, so it sees
                // any draft that action added. A failure here returns without closing the form.
                if (docEntry <= 0) {
                    fr = Data.DraftGetMaxDocEntry();
                    if (!fr.succeed) return fr;
                    docEntry = Convert.ToInt32(fr.returnObject);
                }
                // Read before form.Close, because the closed form's data sources are no longer
                // reachable. A missing user data source throws, and the flag simply stays empty.
                try {
                    autoCalFlag = form.DataSources.UserDataSources.Item("atxAutoCal").Value.ToString().Trim();
                } catch (Exception ex) { /* Do nothing */ }
                form.Close();
                objType = BoObjectTypes.oDrafts;
                // Positional flags: not committed, not a cancellation, set tax to document, not
                // only UDFs, update the SAP document, no journal entry, no document code, validate
                // the Avatax code, prompts allowed.
                fr = CalculateAndSaveTax(docEntry, objType, false, false, true, false, true, false, "", true, false);
                Globals.SBOApplication.OpenForm(BoFormObjectEnum.fo_Drafts, "", docEntry.ToString());
                // Assumes the form made active by OpenForm is the draft just requested.
                Form formOpen = Globals.SBOApplication.Forms.ActiveForm;
                try {
                    // Item throws when the user data source does not exist. The catch branch is
                    // therefore the path that creates it.
                    var aut = formOpen.DataSources.UserDataSources.Item("atxAutoCal").Value.ToString().Trim();
                    /// Do nothing, the user data source already exists
                } catch (Exception ex) {
                    // A one-character short-text source is enough, since the flag is trimmed to a
                    // single value when read. It copies the flag captured from the closed form so
                    // the reopened draft keeps the same auto-calculate setting.
                    formOpen.DataSources.UserDataSources.Add("atxAutoCal", BoDataType.dt_SHORT_TEXT, 1);
                    formOpen.DataSources.UserDataSources.Item("atxAutoCal").Value = autoCalFlag;
                }
                
                bubbleEvent = false;
                fr.SetSucceed();
                return fr;
            } catch (Exception ex) {
                Globals.LogError(ex, true);
                fr.SetFailed(ex);
                return fr;
            } finally {
                Globals.DraftCreatingFlag = false;
            }
        }


        /// <summary>
        /// Runs only when SAP manages freights and the form is not type 65300. It loads the freight
        /// cache, clicks item 91 with FreightWindowHide set so the freight form stays hidden, then
        /// reads the header and freights from the document form. It clears the freights marked for
        /// exclusion on Globals.FreightForm, writes the resulting DiscSum into item 42 and closes
        /// the freight form. Failures are logged or silently ignored and never reach the caller.
        /// </summary>
        private static void ClearFreightsToExcludeVisualDraft(Form form) {
            try {
                if (AvataxSettings.SAPManageFreights) {
                    if (form.TypeEx != "65300") {
                        FunctionResult fr = Data.FreightsCacheLoad();
                        // Each early return still passes through finally, so the hide flag is
                        // reset and the document form is unfrozen.
                        if (!fr.succeed) return;
                        Globals.FreightWindowHide = true;
                        form.Items.Item("91").Click();
                        Globals.FreightForm.Freeze(true);
                        fr = SapReadFormFunctions.ReadDocumentHeader(form);
                        if (!fr.succeed) return;
                        var sapDoc = fr.returnObject as SapDocument;
                        // The freights are read into the same SapDocument returned by the header
                        // read (passed by ref). This lets AdditionalExpenses and DiscSum below
                        // reflect both reads.
                        fr = SapReadFormFunctions.ReadDocumentFreights(form, ref sapDoc, false);
                        if (!fr.succeed) return;
                        VisualBiz.FreightsToExcludeClearData(Globals.FreightForm, sapDoc.AdditionalExpenses);
                        EditText et = form.Items.Item("42").Specific as EditText;
                        try { et.Value = sapDoc.DiscSum.ToString(); } catch (Exception ex) { }  //Clear out the discount by freights to exclude
                        VisualBiz.FreightFormClose(true);
                    }
                }
            } catch (Exception ex) {
                Globals.LogError(ex, true);
            } finally {
                Globals.FreightWindowHide = false;
                form.Freeze(false);
            }
        }

        /// <summary>
        /// Entry point for the calculate button and data events. A draft form outside a data event
        /// is diverted to SaveAsDraft. Only form types 139, 149, 65300 and 234234567 are calculated
        /// here; every other type fails with a status message. After a successful non-data-event
        /// calculation the form is reloaded in find mode by DocNum and series, so the user sees the
        /// saved values.
        /// </summary>
        public static FunctionResult CalculateForDocument(Form form, bool isDataEvent, bool noPrompt) {
            FunctionResult fr = new FunctionResult();
            DBDataSource ds;
            bool enableButton = true;
            try {
                BoObjectTypes objType;
                int docEntry;
                string docNum, series;
                if (!isDataEvent && SapReadFormFunctions.FormIsDraft(form)) {  // In data event the document should not be in draft
                    enableButton = false;  //Don't enable the button until the draft is update to the document. It will be enabled after the form is closed so no need to worry about the user starting SaveAsDraftProcess more than once
                    // Returns directly, but the finally block still runs and skips re-enabling the
                    // buttons because enableButton is false.
                    return SaveAsDraft(form, out _);
                }
                switch (form.TypeEx) {
                    case "139":
                        ds = form.DataSources.DBDataSources.Item("ORDR");
                        objType = BoObjectTypes.oOrders;
                        break;
                    case "149":
                        ds = form.DataSources.DBDataSources.Item("OQUT");
                        objType = BoObjectTypes.oQuotations;
                        break;
                    case "65300":
                        ds = form.DataSources.DBDataSources.Item("ODPI");
                        objType = BoObjectTypes.oDownPayments;
                        break;
                    case "234234567":
                        ds = form.DataSources.DBDataSources.Item("ORRR");
                        objType = BoObjectTypes.oReturnRequest;
                        break;
                    default:
                        fr.SetFailed("Calculation for this document is performed by creating a draft when adding the document only");
                        Globals.SBOApplication.StatusBar.SetText(fr.error, BoMessageTime.bmt_Medium, BoStatusBarMessageType.smt_Error);
                        return fr;
                }
                // A draft shown in one of these form types is loaded as a draft object, not as the
                // mapped document type.
                if (SapReadFormFunctions.FormIsDraft(form)) objType = BoObjectTypes.oDrafts;
                if (!isDataEvent) {
                    // Only saved, unchanged documents (OK mode) can be calculated from the button.
                    // Data events skip this check and the button locking.
                    if (form.Mode != BoFormMode.fm_OK_MODE) {
                        fr.SetFailed("External tax can only be calculated with the document saved. Add or update the document first");
                        Globals.SBOApplication.StatusBar.SetText(fr.error, BoMessageTime.bmt_Medium, BoStatusBarMessageType.smt_Error);
                        return fr;
                    }
                    (form.Items.Item("1").Specific as Button).Item.Enabled = false;
                    (form.Items.Item("2").Specific as Button).Item.Enabled = false;
                    (form.Items.Item("btnCalcTax").Specific as Button).Item.Enabled = false;
                    (form.Items.Item("btnPrevTax").Specific as Button).Item.Enabled = false;
                }
                // An unsaved document has no parseable DocEntry. This returns a failure shown as a
                // warning, and the finally block re-enables the buttons.
                if (!int.TryParse(ds.GetValue("DocEntry", 0), out docEntry)) {
                    fr.SetFailed("Document still not created in SAP. Skipping Avatax calculation");
                    Globals.SBOApplication.StatusBar.SetText(fr.error, BoMessageTime.bmt_Medium, BoStatusBarMessageType.smt_Warning);
                    return fr;
                }
                // DocNum and Series are captured before calculation and the mode change, because
                // the form is switched to find mode and refilled from these values afterwards.
                docNum = ds.GetValue("DocNum", 0).ToString();
                series = ds.GetValue("Series", 0).ToString();
                // Uses the same flags as the draft path, except noPrompt is passed through from
                // the caller.
                fr = CalculateAndSaveTax(docEntry, objType, false, false, true, false, true, false, "", true, noPrompt);
                if (!fr.succeed) return fr;
                if (!isDataEvent) {
                    // Setting find mode, filling item 8 with the document number, selecting the
                    // series in combo 88 by value and clicking item 1 reloads the document into
                    // the form.
                    form.Mode = BoFormMode.fm_FIND_MODE;
                    EditText docNumEt = form.Items.Item("8").Specific as EditText;
                    docNumEt.Value = docNum;
                    ComboBox ser = form.Items.Item("88").Specific as ComboBox;
                    ser.Select(series, BoSearchKey.psk_ByValue);
                    (form.Items.Item("1").Specific as Button).Item.Click();
                }
                fr.SetSucceed();
                return fr;
            } catch (Exception ex) {
                Globals.LogError("CalulateForDocument", ex, true);
                fr.SetFailed(ex);
                return fr;
            } finally {
                // Runs for failures too, so a failed calculation never leaves the buttons
                // disabled. It is skipped only on the SaveAsDraft path.
                if (enableButton) {
                    (form.Items.Item("1").Specific as Button).Item.Enabled = true;
                    (form.Items.Item("2").Specific as Button).Item.Enabled = true;
                    (form.Items.Item("btnCalcTax").Specific as Button).Item.Enabled = true;
                    (form.Items.Item("btnPrevTax").Specific as Button).Item.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Recomputes tax from the current form contents and compares it with the external tax
        /// already in the document, without saving to SAP. A document with no line and no non-zero
        /// expense using the Avalara tax code counts as success with a warning. A match also calls
        /// VisualFormSetTaxToSapDocument. A mismatch logs both totals and fails with a message.
        /// </summary>
        public static FunctionResult VerifyTaxIsAccurate(Form form) {
            FunctionResult fr = new FunctionResult();
            try {
                Cache.cachedWarehouses = new Dictionary<string, AddressLocationInfo>();  //Clear the cached warehouse addresses so fresh values are taken
                // Freight cache is loaded before reading the form, so freight data is current for
                // the comparison.
                fr = Data.FreightsCacheLoad();
                if (!fr.succeed) return fr;
                fr = SapReadFormFunctions.ReadDocument(form);
                if (!fr.succeed) {
                    fr.SetFailed($"Error reading form information from the form. {fr.error}");
                    Globals.SBOApplication.StatusBar.SetText(fr.error, BoMessageTime.bmt_Medium, BoStatusBarMessageType.smt_Error);
                    return fr;
                }
                // Every line and expense is checked against the tax code returned by
                // Data.AvalaraTaxCodeGet.
                var sapDoc = fr.returnObject as SapDocument;
                if (sapDoc.Lines.Count(x => x.TaxCode == Data.AvalaraTaxCodeGet()) == 0 &&  //There are no counting lines in the document
                    sapDoc.AdditionalExpenses.Count(x => x.TaxCode == Data.AvalaraTaxCodeGet() && x.Amount != 0) == 0) {  //Ignore expenses with zero amount, since there will be no tax associated
                    Globals.SBOApplication.StatusBar.SetText($"No open lines or additional expenses with TaxCode '{Data.AvalaraTaxCodeGet()}' found in the document for tax calculation. Calculation will not take place", BoMessageTime.bmt_Medium, BoStatusBarMessageType.smt_Warning);
                    fr.SetSucceed();
                    return fr;
                }
                Globals.SBOApplication.StatusBar.SetText("Verifying calculated tax. Wait a few seconds", BoMessageTime.bmt_Medium, BoStatusBarMessageType.smt_Warning);
                fr = VisualBiz.TaxCalculate(sapDoc, false, form, 0, false);
                if (!fr.succeed) return fr;
                var tcm = fr.returnObject as TaxCalculationModel;
                if (tcm.Response != null) {
                    // Absolute values are compared, so sign differences are ignored. For example,
                    // document taxes summing to -12.50 and a response total of 12.50 both become
                    // 12.50, and the tax is reported as ok.
                    if (Math.Abs(sapDoc.Taxes.Sum(x => x.ExtTaxSum)).IsApproximatelyEqualTo(Math.Abs(Convert.ToDouble(tcm.Response.totalTax)))) {
                        Globals.SBOApplication.StatusBar.SetText($"Calculated tax in the document is ok: {tcm.Response.totalTax}", BoMessageTime.bmt_Medium, BoStatusBarMessageType.smt_Warning);
                        fr = VisualBiz.VisualFormSetTaxToSapDocument(form, sapDoc, tcm, true);
                    } else {  //Not equal, warning
                        Error.Logger.Info($"Calculated tax differs");
                        Error.Logger.Info($"Avalara result {Convert.ToDouble(tcm.Response.totalTax)}");
                        Error.Logger.Info($"SAP result {sapDoc.Taxes.Sum(x => x.ExtTaxSum)}");
                        fr.SetFailed($"Calculated tax is {tcm.Response.totalTax}. Differs from the tax in the document: {sapDoc.Taxes.Sum(x => x.ExtTaxSum)}");
                    }
                } else fr.SetFailed($"Error calculating tax");
            } catch (Exception ex) {
                Globals.LogError(ex, true);
                fr.SetFailed(ex);
            }
            return fr;
        }

        #region DI API

        /// <summary>
        /// Calculates tax for a document identified by entry and type. With the service layer
        /// enabled, it waits synchronously on the async implementation through Result and returns
        /// that outcome. Otherwise it loads the object through the DI API. A document whose cancel
        /// status is a cancellation is always treated as a cancel, whatever the caller passed. The
        /// object overload receives true for validateHasAvatax and false for usePaymentDate here.
        /// </summary>
        public static FunctionResult CalculateAndSaveTax(int docEntry, BoObjectTypes docType, bool commit, bool cancelInvoice, bool setTaxToDocument, bool onlyUDFs, bool updateSAPDoc, bool journalEntry, string documentCode, bool validateHasAvatax, bool noPrompt) {
            FunctionResult fr = new FunctionResult();
            Documents doc = null;
            try {
                if (AvataxSettings.ServiceLayerEnabled) {
                    fr = TaxBizServiceLayer.CalculateAndSaveTax(docEntry, docType, commit, cancelInvoice, setTaxToDocument, onlyUDFs, updateSAPDoc, journalEntry, documentCode, validateHasAvatax, noPrompt).Result;
                    // Status messages are written only when a UI application is attached. Both
                    // branches return the same result.
                    if (!fr.succeed && Globals.SBOApplication != null) {
                        Globals.SBOApplication.StatusBar.SetText(fr.error, BoMessageTime.bmt_Medium, BoStatusBarMessageType.smt_Error);
                        return fr;
                    }
                    return fr;
                }
                doc = Globals.SBOCompany.GetBusinessObject(docType) as Documents;
                if (!doc.GetByKey(docEntry)) {
                    fr.SetFailed($"Document {docType.ToString()} entry {docEntry} not found");
                    return fr;
                }
                if (doc.CancelStatus == CancelStatusEnum.csCancellation) cancelInvoice = true;
                return CalculateAndSaveTax(doc, commit, cancelInvoice, setTaxToDocument, onlyUDFs, updateSAPDoc, journalEntry, documentCode, true, noPrompt, false);
            } catch (Exception ex) {
                Globals.LogError(ex, true);
                fr.SetFailed(ex);
                return fr;
            } finally {
                // Runs after the nested call at 264 has finished, so the DI API object is released
                // only once all work on it is done.
                Globals.ReleaseObject(doc);
            }
        }

        /// <summary>
        /// Core DI API path. It resets the warehouse cache and loads freights, then skips
        /// calculation for already-calculated or closed, uncommitted documents, returning success
        /// with a message. Next it validates, runs the pre-calculation step and calls TaxCalculate.
        /// After that it optionally clears and reloads tax UDFs, writes tax to the document and,
        /// for non-cancellations with updateSAPDoc, updates the document and may create a journal
        /// entry. The returned FunctionResult carries the TaxCalculationModel.
        /// </summary>
        public static FunctionResult CalculateAndSaveTax(Documents doc, bool commit, bool cancelInvoice, bool setTaxToDocument, bool onlyUDFs, bool updateSAPDoc, bool journalEntry, string documentCode, bool validateHasAvatax, bool noPrompt, bool usePaymentDate) {
            FunctionResult fr = new FunctionResult();
            string series = "";
            try {
                Cache.cachedWarehouses = new Dictionary<string, AddressLocationInfo>();  //Every time we calculate tax, we want to make sure that we have the latest warehouse addresses
                fr = Data.FreightsCacheLoad();
                if (!fr.succeed) return fr;
                // With recalculation disabled, a document already marked as calculated
                // (U_VALRABEX_ATCAL = Y) is left untouched.
                if (doc.UserFields.Fields.Item("U_VALRABEX_ATCAL").Value.ToString().Trim().ToUpper() == "Y" && AvataxSettings.DisableReCalcAfterCalc) {
                    if (Globals.SBOApplication != null) Globals.SBOApplication.StatusBar.SetText("Document has a previously calculated tax. Recalculation is disabled. Avatax will not calculate", BoMessageTime.bmt_Medium, BoStatusBarMessageType.smt_Warning);
                    fr.SetSucceed("Document has a previously calculated tax. Recalculation is disabled. Avatax will not calculate");
                    return fr;
                }
                if (!cancelInvoice && doc.DocumentStatus == BoStatus.bost_Close && !commit) {  //Document status is Closed and is not been committed, i.e, we have taken the decision to not commit a closed document
                    if (Globals.SBOApplication != null) Globals.SBOApplication.StatusBar.SetText("Document status is Closed. Avatax will not calculate", BoMessageTime.bmt_Medium, BoStatusBarMessageType.smt_Warning);
                    fr.SetSucceed("Document status is Closed. Avatax will not calculate");
                    return fr;
                }
                fr = ValidateDocBeforeCalculation(doc, commit);
                if (!fr.succeed) {
                    if (Globals.SBOApplication != null) Globals.SBOApplication.StatusBar.SetText(fr.error, BoMessageTime.bmt_Medium, BoStatusBarMessageType.smt_Warning);
                    return fr;
                }
                // The pre-calculation step runs before TaxCalculate, so anything it adds to the
                // document is part of what Avalara taxes. Its failure stops the calculation.
                fr = PrecalculateProcess(doc, noPrompt);
                if (!fr.succeed) return fr;
                // The commit mode comes from settings rather than a parameter. The reconcile flag
                // is false on this path.
                fr = TaxCalculate(doc, commit, AvataxSettings.PostAsCommittedOrUncommitted, cancelInvoice, false, documentCode, validateHasAvatax, usePaymentDate, null);
                if (!fr.succeed) {
                    if (Globals.SBOApplication != null) Globals.SBOApplication.StatusBar.SetText(fr.error, BoMessageTime.bmt_Medium, BoStatusBarMessageType.smt_Error);
                    return fr;
                }
                TaxCalculationModel tcm = fr.returnObject as TaxCalculationModel;
                // Used as a status message, and replaced with a summary of the Avalara totals once
                // the update succeeds.
                series = $"Document Number: {doc.DocNum}. Committed: {commit.ToString()}";
                // The clear-and-reload step runs only when the tax will be written and the
                // document saved, and never for cancellations. It always runs before
                // SetTaxToDocument.
                if (setTaxToDocument & updateSAPDoc && !cancelInvoice) {
                    fr = DiApiDummyClearTaxUdfsAndReloadDocument(doc);
                    if (!fr.succeed) {
                        if (Globals.SBOApplication != null) Globals.SBOApplication.StatusBar.SetText(fr.error, BoMessageTime.bmt_Medium, BoStatusBarMessageType.smt_Error);
                        return fr;
                    }
                }
                if (setTaxToDocument) {
                    fr = SetTaxToDocument(doc, tcm, onlyUDFs);
                    if (!fr.succeed) {
                        if (Globals.SBOApplication != null) Globals.SBOApplication.StatusBar.SetText(fr.error, BoMessageTime.bmt_Medium, BoStatusBarMessageType.smt_Error);
                        return fr;
                    }
                }
                if (!cancelInvoice) {
                    if (updateSAPDoc) {
                        if (doc.Lines.Count == 1 && string.IsNullOrEmpty(doc.Lines.ItemCode) && string.IsNullOrEmpty(doc.Lines.ItemDescription)) doc.Lines.Delete();  //If the document is empty, with only on line and no item code or description, SAP may have issue saving the document.
                        // Down payments are balanced after tax has been set, so the tax amounts
                        // are already on the document when it is saved.
                        if (AvataxSettings.BalanceAppliedDownPayment) {
                            fr = ApplyDownPaymentsToZeroBalance(doc);
                            if (!fr.succeed) return fr;
                        }
                        fr = UpdateDocument(doc);
                        if (!fr.succeed) {
                            if (Globals.SBOApplication != null) Globals.SBOApplication.StatusBar.SetText(fr.error, BoMessageTime.bmt_Medium, BoStatusBarMessageType.smt_Error);
                            return fr;
                        } else series = $"Avalara calculation succeed. Total tax: {tcm.Response.totalTax}. Taxable amount: {tcm.Response.totalTaxable}. Exempt amount {tcm.Response.totalExempt}";
                        if (Globals.SBOApplication != null) Globals.SBOApplication.StatusBar.SetText(series, BoMessageTime.bmt_Medium, BoStatusBarMessageType.smt_Success);
                        if (journalEntry && AvataxSettings.JournalEntryAddOnReconcile) fr = JournalEntryCreate(doc, cancelInvoice, tcm);  //Journal entry is created after everything has been calculated so that we can make sure the Balance Account is refreshed with the latest document total tax
                    }
                }
                // A successful result carries the TaxCalculationModel, so callers can read the
                // Avalara response.
                fr.SetSucceed(tcm);
                return fr;
            } catch (Exception ex) {
                Globals.LogError(ex, true);
                fr.SetFailed(ex);
                return fr;
            }
        }

        /// <summary>
        /// Hook run just before tax calculation. It currently runs only the retail delivery fee
        /// process, passing noPrompt through, and any failure stops the calculation.
        /// </summary>
        private static FunctionResult PrecalculateProcess(Documents doc, bool noPrompt) {
            FunctionResult fr = new FunctionResult();
            try {
                fr = TaxBizCustomProcesses.RetailDeliveryFee(doc, noPrompt);
                if (!fr.succeed) return fr;
                fr.SetSucceed();
                return fr;
            } catch (Exception ex) {
                Globals.LogError(ex, true);
                fr.SetFailed(ex);
                return fr;
            }
        }

        /// <summary>
        /// Recalculates a stored document in committed form using the given commit mode and
        /// optional AvaTax client. The recalculation check, closed-status check and pre-calculation
        /// step are skipped. With updateSAPDoc, only UDFs are written back before the document is
        /// updated. A journal entry follows whenever the setting is on, whether or not the document
        /// was updated.
        /// </summary>
        public static FunctionResult ReconcileDocument(int docEntry, BoObjectTypes docType, string documentCode, bool cancelInvoice, bool updateSAPDoc, string commitMode, bool usePaymentDate, AvaTaxClient client = null) {
            FunctionResult fr = new FunctionResult();
            Documents doc = null;
            try {
                doc = Globals.SBOCompany.GetBusinessObject(docType) as Documents;
                if (!doc.GetByKey(docEntry)) {
                    fr.SetFailed($"Document {docType.ToString()} entry {docEntry} not found");
                    return fr;
                }
                // Validation and TaxCalculate both receive commit true. TaxCalculate also gets
                // reconcile true and validateHasAvatax false.
                fr = ValidateDocBeforeCalculation(doc, true);
                if (!fr.succeed) return fr;
                fr = TaxCalculate(doc, true, commitMode, cancelInvoice, true, documentCode, false, usePaymentDate, client);
                if (!fr.succeed) return fr;
                TaxCalculationModel tcm = fr.returnObject as TaxCalculationModel;
                if (updateSAPDoc) {
                    fr = SetTaxToDocument(doc, tcm, true);
                    if (!fr.succeed) return fr;
                    fr = UpdateDocument(doc);
                    if (!fr.succeed) return fr;
                }
                if (AvataxSettings.JournalEntryAddOnReconcile) fr = JournalEntryCreate(doc, cancelInvoice, tcm);
                // The final result is always this success message once the steps above pass, so
                // the journal entry outcome is not returned to the caller.
                fr.SetSucceed($"Document processed");
                return fr;
            } catch (Exception ex) {
                Globals.LogError(ex, true);
                fr.SetFailed(ex);
                return fr;
            } finally {
                // Released on every path, including the not-found return.
                Globals.ReleaseObject(doc);
            }
        }

        #endregion
    }
}
