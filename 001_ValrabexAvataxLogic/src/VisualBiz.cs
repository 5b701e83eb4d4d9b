/*
 * Runs an AvaTax calculation for an open SAP Business One document form and writes the result back
 * onto that form. Both entry points follow the same chain: reset the warehouse cache, load
 * freights, read the form into a SapDocument, validate, precalculate, then call TaxCalculate.
 * VisualFormTaxCalculateAndSet passes the result to VisualFormSetTaxToSapDocument, and
 * PreviewFormTaxCalculate hands it to the preview window instead. VisualFormSetTaxToSapDocument
 * fills the header fields, adds or updates the tax item line through TaxResultSetToFormAsItem, and
 * can also write line and freight details. The txtAvatax field is tinted while work runs, and the
 * shared DefaultBackColor is what each path later restores it to.
 */
using log4net;
using System;
using SAPbouiCOM;
using Valrabex.Common;
using Avalara.AvaTax.RestClient;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using IO = System.IO;
using SapBO = SAPbobsCOM;
using Valrabex.AvataxLogic.FormHandlers;
using Valrabex.AvataxLogic.Models;
using System.Threading;
using System.Drawing;

namespace Valrabex.AvataxLogic
{
    public partial class VisualBiz
    {
        /// <summary>
        /// Colour that txtAvatax is reset to after a calculation, on both failure and success. It
        /// is static, so every form and the delayed reset thread share it; each visual calculation
        /// sets it to -1 before tinting the field.
        /// </summary>
        private static int DefaultBackColor;
        /// <summary>
        /// Full visual calculation: guards, read, validate, precalculate, calculate, then write to
        /// the form unless cancelInvoice is set. commit is passed to validation and TaxCalculate,
        /// and it decides whether closed documents and down-payment posting are allowed. The method
        /// returns success when it stops early with only a warning, so callers cannot use the
        /// result alone to tell that tax was written.
        /// </summary>
        public static FunctionResult VisualFormTaxCalculateAndSet(Form form, bool commit, bool cancelInvoice, bool isDraftToInvoice, bool isPreview)
        {
            FunctionResult result = new FunctionResult();
            try
            {
                // On forms 139 and 149 a "Y" in the SYS_319 user data source is treated as unsaved
                // changes. The first button ("Yes") returns 1 and leaves without calculating but
                // reports success. "No" returns a failure and shows a warning.
                if ((form.TypeEx == "139" || form.TypeEx == "149") && ((UserDataSource)form.DataSources.UserDataSources.Item("SYS_319")).ValueEx.Trim().ToUpper() == "Y")
                {
                    if (Globals.SBOApplication.MessageBox("Document has modifications and Avatax can't calculate taxes. Continue without recalculating tax?", 2, "Yes", "No", "") == 1)
                    {
                        result.SetSucceed();
                        return result;
                    }
                    else
                    {
                        result.SetFailed("Document has modifications. Avatax can't calculate taxes. Recalculate after saving changes");
                        Globals.SBOApplication.StatusBar.SetText(result.error, BoMessageTime.bmt_Medium, BoStatusBarMessageType.smt_Warning);
                        return result;
                    }
                }
                // Form 65300 is the A/R Down Payment. The first check blocks any calculation when
                // it is disabled in settings. The second blocks only committing calls (commit
                // true) when posting is disabled.
                if (form.TypeEx == "65300" && !AvataxSettings.CalcInARDPenabled)
                {
                    result.SetFailed("Calculation disabled for AR Down Payments");
                    Globals.SBOApplication.StatusBar.SetText(result.error, BoMessageTime.bmt_Medium, BoStatusBarMessageType.smt_Warning);
                    return result;
                }
                if (form.TypeEx == "65300" && !AvataxSettings.PostARDP && commit)
                {
                    result.SetFailed("Posting to AvaTax disabled for AR Down Payments");
                    Globals.SBOApplication.StatusBar.SetText(result.error, BoMessageTime.bmt_Medium, BoStatusBarMessageType.smt_Warning);
                    return result;
                }
                Globals.SBOApplication.StatusBar.SetText("Avalara visual tax calculation. Wait a few seconds", BoMessageTime.bmt_Medium, BoStatusBarMessageType.smt_Warning);
                try
                {
                    // Tinting is best effort: if the form has no txtAvatax item, the exception is
                    // swallowed and calculation continues.
                    DefaultBackColor = -1;
                    ((Item)form.Items.Item("txtAvatax")).BackColor = System.Drawing.Color.Cyan.ToArgb();
                }
                catch (Exception)
                {
                }

                // Replaces the warehouse address cache with an empty one, so each calculation
                // looks up warehouse locations again rather than reusing entries from an earlier
                // document.
                Cache.cachedWarehouses = new Dictionary<string, AddressLocationInfo>();

                // A failure here returns straight away, without a status bar message.
                result = Data.FreightsCacheLoad();

                if (!result.succeed)
                    return result;

                result = SapReadFormFunctions.ReadDocument(form);

                if (!result.succeed)
                {
                    ((Item)form.Items.Item("txtAvatax")).BackColor = DefaultBackColor;
                    result.SetFailed("Error reading form information from the form. " + result.error);
                    Globals.SBOApplication.StatusBar.SetText(result.error, BoMessageTime.bmt_Medium, BoStatusBarMessageType.smt_Error);
                    return result;
                }

                SapDocument sapDoc = result.returnObject as SapDocument;

                // Closed documents are only recalculated on a committing call. Otherwise the user
                // is warned and the method reports success without calling AvaTax.
                if (sapDoc.DocStatus == "C" && !commit)
                {
                    ((Item)form.Items.Item("txtAvatax")).BackColor = DefaultBackColor;
                    Globals.SBOApplication.StatusBar.SetText("Document status is Closed. Avatax will not calculate",
                        BoMessageTime.bmt_Medium, BoStatusBarMessageType.smt_Warning);

                            result.SetSucceed();
                    return result;
                }

                // The final false marks this as a non-preview validation. When validation fails, a
                // returnObject of true means the failure is only a warning: it is shown as one and
                // turned into success. Otherwise it is shown as an error and the failure is
                // returned.
                result = VisualFormValidateBeforeCalculation(sapDoc, form, commit, cancelInvoice, isDraftToInvoice, false);
                if (!result.succeed)
                {
                    ((Item)form.Items.Item("txtAvatax")).BackColor = DefaultBackColor;
                    if (Convert.ToBoolean(result.returnObject))
                    {
                        Globals.SBOApplication.StatusBar.SetText(result.error,
                            BoMessageTime.bmt_Medium, BoStatusBarMessageType.smt_Warning);
                        result.SetSucceed();
                    }
                    else
                    Globals.SBOApplication.StatusBar.SetText(result.error, BoMessageTime.bmt_Medium, BoStatusBarMessageType.smt_Error);
                    return result;
                }

                // Passed by ref because PrecalculateProcess may replace the document that later
                // steps use.
                result = PrecalculateProcess(ref sapDoc, form);
                if (!result.succeed)
                    return result;

                result = TaxCalculate(sapDoc, commit, form, 0, cancelInvoice);
                if (!result.succeed)
                {
                    Globals.SBOApplication.StatusBar.SetText(result.error, BoMessageTime.bmt_Medium, BoStatusBarMessageType.smt_Error);
                    ((Item)form.Items.Item("txtAvatax")).BackColor = DefaultBackColor;
                    return result;
                }
                TaxCalculationModel taxResult = result.returnObject as TaxCalculationModel;
                // When cancelInvoice is set, the AvaTax call is still made, but nothing is written
                // to the form and no totals message is shown.
                if (!cancelInvoice)
                {
                    result = VisualFormSetTaxToSapDocument(form, sapDoc, taxResult, isPreview);
                    if (!result.succeed)
                    {
                        ((Item)form.Items.Item("txtAvatax")).BackColor = DefaultBackColor;
                        Globals.SBOApplication.StatusBar.SetText(result.error, BoMessageTime.bmt_Medium, BoStatusBarMessageType.smt_Error);
                        return result;
                    }
                    Globals.SBOApplication.StatusBar.SetText($"Avalara calculation succeed. Total tax: {taxResult.Response.totalTax}. Taxable amount: {taxResult.Response.totalTaxable}. Exempt amount {taxResult.Response.totalExempt}",
                        BoMessageTime.bmt_Medium, BoStatusBarMessageType.smt_Success);
                }
                result.SetSucceed();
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
        /// Same read, validate and precalculate chain as the visual calculation, but it never
        /// commits (false is passed to both validation and TaxCalculate). It shows the result in
        /// the FH_TaxPreview window instead of writing it to the document, and it does not tint
        /// txtAvatax.
        /// </summary>
        public static FunctionResult PreviewFormTaxCalculate(Form form, bool cancelInvoice, bool isDraftToInvoice)
        {
            FunctionResult result = new FunctionResult();
            try
            {
                Globals.SBOApplication.StatusBar.SetText("Avalara tax calculation preview. Wait a few seconds", BoMessageTime.bmt_Medium, BoStatusBarMessageType.smt_Warning);

                Cache.cachedWarehouses = new Dictionary<string, AddressLocationInfo>();

                result = Data.FreightsCacheLoad();

                if (!result.succeed)
                    return result;

                result = SapReadFormFunctions.ReadDocument(form);
                if (!result.succeed)
                {
                    result.SetFailed("Error reading form information from the form. " + result.error);
                    Globals.SBOApplication.StatusBar.SetText(result.error, BoMessageTime.bmt_Medium, BoStatusBarMessageType.smt_Error);
                    return result;
                }

                SapDocument sapDoc = result.returnObject as SapDocument;

                // The trailing true tells validation this is a preview. As in the visual path, a
                // returnObject of true downgrades a failure to a warning that is reported as
                // success.
                result = VisualFormValidateBeforeCalculation(sapDoc, form, false, cancelInvoice, isDraftToInvoice, true);
                if (!result.succeed)
                {
                    if (Convert.ToBoolean(result.returnObject))
                    {
                        Globals.SBOApplication.StatusBar.SetText(result.error,
                            BoMessageTime.bmt_Medium, BoStatusBarMessageType.smt_Warning);
                        result.SetSucceed();
                    }
                    else
                    Globals.SBOApplication.StatusBar.SetText(result.error, BoMessageTime.bmt_Medium, BoStatusBarMessageType.smt_Error);
                    return result;
                }

                result = PrecalculateProcess(ref sapDoc, form);
                if (!result.succeed)
                    return result;

                // A failed calculation is reported on the status bar, but execution still reaches
                // the preview load. taxResult is then whatever the failed result carried.
                result = TaxCalculate(sapDoc, false, form, 0, cancelInvoice);
                if (!result.succeed)
                    Globals.SBOApplication.StatusBar.SetText(result.error, BoMessageTime.bmt_Medium, BoStatusBarMessageType.smt_Error);

                TaxCalculationModel taxResult = result.returnObject as TaxCalculationModel;

                FH_TaxPreview.Load(sapDoc, taxResult);
                result.SetSucceed();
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
        /// Writes a calculated tax onto the form. The form stays frozen during the writes, and the
        /// finally block always unfreezes it and clears FreightWindowHide, even when an inner step
        /// returns early. When isPreview is true the header fields and any line or freight details
        /// are still written, but the tax item line is not added.
        /// </summary>
        internal static FunctionResult VisualFormSetTaxToSapDocument(Form form, SapDocument sapDoc, TaxCalculationModel tax, bool isPreview)
        {
            FunctionResult result = new FunctionResult();
            try
            {
                form.Freeze(true);
                
                // For down payments (form type 65300) only the down-payment share of the tax is
                // shown. For example, a total of 80 with DpmPrcnt 25 gives 80 * 25 / 100 = 20.
                double totalTax = TaxBiz.TaxResponseGetTotal(tax);

                if (sapDoc.FormType == "65300")
                    totalTax = totalTax * Convert.ToDouble(sapDoc.DpmPrcnt) / 100;
                try 
                {
                    // Shows the total in txtAvatax and turns it green. A background thread then
                    // restores DefaultBackColor after 5 seconds. Any failure in the thread, or in
                    // this whole block, is ignored, so a form without txtAvatax still gets the
                    // steps that follow.
                    EditText f = ((Item)form.Items.Item("txtAvatax")).Specific as EditText;
                    f.String = Data.ToSAPPrice(totalTax);
                    ((Item)form.Items.Item("txtAvatax")).BackColor = System.Drawing.Color.LightGreen.ToArgb();
                    Thread thread = new Thread(() =>
                    {
                        Thread.Sleep(5000);
                        try
                        {
                            ((Item)form.Items.Item("txtAvatax")).BackColor = DefaultBackColor;
                        }
                        catch (Exception)
                        {
                        }
                    });
                    thread.Start();
                }
                catch (Exception) 
                { }               

                // The tax UDF fields are set next: the total (atxTotal), the calculation date as
                // today (atxCalDat), and the "calculated" flag "Y" (atxCalc).
                EditText ff = ((Item)form.Items.Item("atxTotal")).Specific as EditText;
                ff.Value = "0";
                ff.String = Data.ToSAPPrice(totalTax);
                ff = ((Item)form.Items.Item("atxCalDat")).Specific as EditText;
                ff.Value = Data.ToSAPDate(DateTime.Now);
                ComboBox cb = ((Item)form.Items.Item("atxCalc")).Specific as ComboBox;
                cb.Select("Y");

                // On down payments the configured mode is overridden to Item for this call only.
                // The setting itself is left unchanged.
                AvataxSettings.AvataxModeType avataxMode = AvataxSettings.AvataxMode;
                if (form.TypeEx == "65300")
                {
                    if (AvataxSettings.AvataxMode != AvataxSettings.AvataxModeType.Item)
                    {
                        avataxMode = AvataxSettings.AvataxModeType.Item;
                        Globals.SBOApplication.StatusBar.SetText("Avatax calculation mode is not Item. On A/R Down Payment Invoice it's automatically switched to mode Item to support calculation", 
                            BoMessageTime.bmt_Medium, BoStatusBarMessageType.smt_Warning);
                    }
                }
                    

                // In Item mode the tax is added as a document line. Freight mode writes only when
                // SAP manages freights. Any other mode writes nothing here, and the result is
                // checked afterwards.
                if (!isPreview)
                {
                    switch (avataxMode)
                    {
                        case AvataxSettings.AvataxModeType.Item:
                            result = TaxResultSetToFormAsItem(form, sapDoc, tax);
                            break;
                        case AvataxSettings.AvataxModeType.Freight:
                            if (AvataxSettings.SAPManageFreights)
                                result = TaxResultSetToFormAsFreight(form, sapDoc, tax);
                            break;
                    }

                    if (!result.succeed)
                        return result;
                }

                form.Freeze(false);

                form.Freeze(true);

                // Runs when line detail must be saved, or when the document is both
                // reverse-calculated and tax-included. In the second case alone, only the freight
                // step below can run, because body line details need MustSaveLineInfo.
                if (AvataxSettings.MustSaveLineInfo ||
                    (sapDoc.ReverseCalculationUDF && sapDoc.TaxIncludedUDF))
                {
                    if (AvataxSettings.MustSaveLineInfo)
                    {
                        result = TaxResultSetBodyLineDetailsToForm(form, sapDoc, tax);
                        if (!result.succeed)
                            return result; 
                    }

                    if (AvataxSettings.SAPManageFreights)
                    {
                        // Freight details are written for previews, for Item mode on any form
                        // except 65300, and for ExternalTax mode. Because down payments are forced
                        // to Item mode, form 65300 reaches this block only as a preview.
                        if ((isPreview ||
                            (avataxMode == AvataxSettings.AvataxModeType.Item && form.TypeEx != "65300"))
                            || avataxMode == AvataxSettings.AvataxModeType.ExternalTax)
                        {
                            // FreightWindowHide is set before item 91 is clicked and
                            // Globals.FreightForm is used. The finally block resets it to false.
                            // The freight form is cleared of excluded freights, filled with the
                            // freight tax details, and closed through FreightFormClose.
                            Globals.FreightWindowHide = true;
                            ((Item)form.Items.Item("91")).Click();
                            Globals.FreightForm.Freeze(true);
                            result = FreightsToExcludeClearData(Globals.FreightForm, sapDoc.AdditionalExpenses);
                            if (!result.succeed)
                                return result;
                            result = TaxResultSetFreightLineDetailsToForm(Globals.FreightForm, sapDoc, tax);
                            if (!result.succeed)
                                return result;
                            Globals.FreightForm.Freeze(false);
                            result = FreightFormClose(true);
                            if (!result.succeed)
                                return result;
                        }
                    }
                }

                // The result of FreightUDFTotalSet is overwritten by the mileage step before it is
                // checked.
                if (AvataxSettings.SAPManageFreights)
                    result = FreightUDFTotalSet(form, sapDoc); 

                result = MileageCustomTaxSetLine(form, sapDoc);
                if (!result.succeed)
                    return result;
                // Focus is moved last, after all values are written. The method returns the result
                // of the mileage step.
                FormFocusLastMatrixCell(form, sapDoc);
                return result;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                result.SetFailed(ex);
                return result;
            }
            finally
            {
                Globals.FreightWindowHide = false;
                form.Freeze(false);
            }
        }
        /// <summary>
        /// Adds the AvaTax tax item to the document matrix, or updates it if it is already there.
        /// It uses matrix 38 for item documents and matrix 39 for service documents
        /// (sapDoc.IsService). Each cell write that fails returns a failure whose message names the
        /// column.
        /// </summary>
        static FunctionResult TaxResultSetToFormAsItem(Form form, SapDocument sapDoc, TaxCalculationModel tax)
        {
            FunctionResult result = new FunctionResult();
            Matrix tMatrix = null;
            try
            {
                double totalTax = TaxBiz.TaxResponseGetTotal(tax);

                // When the form is on a pane other than 1, item 112 is clicked first, before the
                // matrix is read.
                if (form.PaneLevel != 1)
                    ((Item)form.Items.Item("112")).Click();

                if (!sapDoc.IsService)
                    tMatrix = ((Item)form.Items.Item("38")).Specific as Matrix;
                else
                    tMatrix = ((Item)form.Items.Item("39")).Specific as Matrix;

                //verify if already added
                SapDocumentLine line = sapDoc.Lines.Where(x => x.ItemCode.ToLower() == AvataxSettings.AvataxLineItem.ToLower()).FirstOrDefault();

                int rowtoadd;
                // An existing line is addressed by its LineNum, used directly as the matrix row
                // index. Otherwise the row is VisualRowCount, the last visible row. For example, a
                // matrix showing 4 rows writes to row 4.
                if (line != null)
                    rowtoadd = line.LineNum;
                else
                    rowtoadd = tMatrix.VisualRowCount;

                #region assignValues
                // The tax item must be configured. The item code is written to column 1 first, and
                // a failure there is reported as a disabled matrix or a closed tax line.
                if (string.IsNullOrEmpty(AvataxSettings.AvataxLineItem))
                {
                    result.SetFailed("Avatax Tax Item is not defined in Avatax Settings. Select an item");
                    return result;
                }
                EditText ee;
                try
                {
                    ee = ((Cell)((Column)tMatrix.Columns.Item("1")).Cells.Item(rowtoadd)).Specific as EditText;
                    ee.Value = AvataxSettings.AvataxLineItem;
                }
                catch (Exception)
                {
                    result.SetFailed("Document matrix is disabled or the Tax Line Item is closed. Can't set Avatax Tax Item");
                    return result;
                }

                // Item documents get quantity 1 in column 11, so the unit price equals the line
                // total. Service documents have no quantity column and skip this step.
                if (!sapDoc.IsService)
                {
                    try
                    {
                        ee = ((Cell)((Column)tMatrix.Columns.Item("11")).Cells.Item(rowtoadd)).Specific as EditText;
                        ee.Value = "1";
                    }
                    catch (Exception)
                    {
                        result.SetFailed("Can't set the quantity for the tax line item. Check the selected Item on Avatax Settings for line item is correct");
                        return result;
                    }
                }

                if (!sapDoc.IsService)
                {
                    try
                    {
                        // Discount is forced to 0 so no line discount reduces the tax amount.
                        ee = ((Cell)((Column)tMatrix.Columns.Item("15")).Cells.Item(rowtoadd)).Specific as EditText;
                        ee.Value = "0";
                    }
                    catch (Exception)
                    {
                        result.SetFailed("Column Discount Percent is not visible or editable. Can't add Avatax tax Item line");
                        Globals.SBOApplication.StatusBar.SetText(result.error, BoMessageTime.bmt_Medium, BoStatusBarMessageType.smt_Error);
                        return result;
                    }
                    try
                    {
                        ee = ((Cell)((Column)tMatrix.Columns.Item("14")).Cells.Item(rowtoadd)).Specific as EditText;
                        // The unit price is written as an absolute value, while the line total
                        // below keeps the sign. A tax of -12.5 gives a unit price of 12.5 and a
                        // line total of -12.5.
                        ee.Value = Data.ToSAPPrice(Math.Abs(Convert.ToDouble(totalTax)));
                    }
                    catch (Exception)
                    {
                        result.SetFailed("Column Unit Price is not visible or editable. Can't add Avatax tax Item line");
                        Globals.SBOApplication.StatusBar.SetText(result.error, BoMessageTime.bmt_Medium, BoStatusBarMessageType.smt_Error);
                        return result;
                    }

                    try
                    {
                        // Line total goes to column 21. If that write fails, column 23 is tried
                        // before giving up. The service branch does the same with columns 12 and
                        // 14.
                        ee = ((Cell)((Column)tMatrix.Columns.Item("21")).Cells.Item(rowtoadd)).Specific as EditText;
                        ee.Value = Data.ToSAPPrice(Convert.ToDouble(totalTax));
                    }
                    catch (Exception)
                    {
                        try
                        {
                            ee = ((Cell)((Column)tMatrix.Columns.Item("23")).Cells.Item(rowtoadd)).Specific as EditText;
                            ee.Value = Data.ToSAPPrice(Convert.ToDouble(totalTax));
                        }
                        catch (Exception)
                        {
                            result.SetFailed("Column Line Total not visible or editable. Can't add Avatax tax Item line");
                            Globals.SBOApplication.StatusBar.SetText(result.error, BoMessageTime.bmt_Medium, BoStatusBarMessageType.smt_Error);
                            return result;
                        }
                    }
                }
                else //services documents
                {
                    try
                    {
                        // Service matrix columns: 6 for discount, 5 for unit price, and 12 or 14
                        // for line total, checked in the same order as the item branch.
                        ee = ((Cell)((Column)tMatrix.Columns.Item("6")).Cells.Item(rowtoadd)).Specific as EditText;
                        ee.Value = "0";
                    }
                    catch (Exception)
                    {
                        result.SetFailed("Column Discount Percent is not visible or editable. Can't add Avatax tax Item line");
                        Globals.SBOApplication.StatusBar.SetText(result.error, BoMessageTime.bmt_Medium, BoStatusBarMessageType.smt_Error);
                        return result;
                    }
                    try
                    {
                        ee = ((Cell)((Column)tMatrix.Columns.Item("5")).Cells.Item(rowtoadd)).Specific as EditText;
                        ee.Value = Data.ToSAPPrice(Math.Abs(Convert.ToDouble(totalTax)));
                    }
                    catch (Exception)
                    {
                        result.SetFailed("Column Unit Price is not visible or editable. Can't add Avatax tax Item line");
                        Globals.SBOApplication.StatusBar.SetText(result.error, BoMessageTime.bmt_Medium, BoStatusBarMessageType.smt_Error);
                        return result;
                    }

                    try
                    {
                        ee = ((Cell)((Column)tMatrix.Columns.Item("12")).Cells.Item(rowtoadd)).Specific as EditText;
                        ee.Value = Data.ToSAPPrice(Convert.ToDouble(totalTax));
                    }
                    catch (Exception)
                    {
                        try
                        {
                            ee = ((Cell)((Column)tMatrix.Columns.Item("14")).Cells.Item(rowtoadd)).Specific as EditText;
                            ee.Value = Data.ToSAPPrice(Convert.ToDouble(totalTax));
                        }
                        catch (Exception)
                        {
                            result.SetFailed("Column Line Total not visible or editable. Can't add Avatax tax Item line");
                            Globals.SBOApplication.StatusBar.SetText(result.error, BoMessageTime.bmt_Medium, BoStatusBarMessageType.smt_Error);
                            return result;
                        }
                    }

                }

                // Service lines also need a G/L account. With segmentation accounts on, the format
                // code from AccountServiceTaxFormatCodeGet is written to column 94, and a failure
                // to get that code returns at once. Otherwise the configured JournalAccountCode
                // goes to column 2. It is written through String rather than Value.
                if (sapDoc.IsService)
                {
                    string account = "";
                    try
                    {
                        string colAcc;
                        if (AvataxSettings.SAPUseSegmentationAccounts)
                        {
                            colAcc = "94";
                            result = Data.AccountServiceTaxFormatCodeGet();
                            if (!result.succeed)
                                return result;  
                            account = result.returnObject.ToString();
                        }
                        else
                        {
                            colAcc = "2";
                            account = AvataxSettings.JournalAccountCode;
                        }

                        ee = ((Cell)((Column)tMatrix.Columns.Item(colAcc)).Cells.Item(rowtoadd)).Specific as EditText;
                        ee.String = account;

                    }
                    catch (Exception)
                    {
                        result.SetFailed("Account column is not visible or editable. Error adding Avatax Item");
                        Globals.SBOApplication.StatusBar.SetText(result.error, BoMessageTime.bmt_Medium, BoStatusBarMessageType.smt_Error);
                        return result;
                    }
                }

                // Writes back the amounts captured when the document was read: the down payment
                // amount (item 204) on form 65300, or the header discount sum (item 42) on other
                // forms. Each can be turned off in settings, and any failure here is ignored.
                try
                {
                    switch (form.TypeEx)
                    {
                        case "65300":
                            if (!AvataxSettings.DontRestoreDpaAfterCalculation)
                            {
                                ee = ((Item)form.Items.Item("204")).Specific as EditText;
                                ee.String = sapDoc.DpmAmnt.ToString();
                            }
                            break;
                        default:
                            if (!AvataxSettings.DontRestoreDiscountAfterCalculation)
                            {
                                ee = ((Item)form.Items.Item("42")).Specific as EditText;
                                ee.String = sapDoc.DiscSum.ToString();
                            }
                            break;
                    }
                }
                catch (Exception)
                {
                }
                #endregion assignValues

                // Only failures set above change the result returned here. When every write
                // succeeds, the result is returned as it was created.
                return result;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                result.SetFailed(ex);
                return result;
            }
        }
    }

}
