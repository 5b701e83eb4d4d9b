/*
 * Writes a tax calculation result into the freight (additional expenses) window of an SAP Business
 * One document form, as one total or split by jurisdiction. The main routine first strips the tax
 * item line from the document's item grid. It then clicks item "91" on the document form and works
 * through Globals.FreightForm: it zeroes the excluded freights, writes amounts into column "3" of
 * the freight matrix, and closes the window, passing true on success and false on failure.
 * Globals.FreightWindowHide is set for the whole operation. Helpers report problems as
 * FunctionResult values, and caught exceptions are logged and returned as failed results.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using SAPbouiCOM;
using Avalara.AvaTax.RestClient;
using Valrabex.AvataxLogic.Models;
using SAPbobsCOM;
using Valrabex.Common;
using Newtonsoft.Json;

namespace Valrabex.AvataxLogic
{
    public partial class VisualBiz
    {


        #region Other freight selection related

        /// <summary>
        /// Fixed order: remove the tax item line, click "91" and freeze the freight form, clear the
        /// checkbox, zero the excluded freights, write either one total freight or five
        /// jurisdiction freights, optionally write line details, then restore the checkbox,
        /// unfreeze and close with true. Each failure after the checkbox is read returns through
        /// FreightFormRestoreAndClose, which closes with false.
        /// </summary>
        private static FunctionResult TaxResultSetToFormAsFreight(
            Form form,
            SapDocument sapDoc, 
            TaxCalculationModel tax)
        {

            FunctionResult result = new FunctionResult();
            try
            {
                Globals.FreightWindowHide = true;
                form.Freeze(true);
                Matrix matrix = null;

                // Runs before the freight window is opened, so the tax item line is removed from
                // both sapDoc.Lines and the item matrix first.
                ItemLineTaxClear(form, sapDoc);

                form.Items.Item("91").Click(BoCellClickType.ct_Regular);

                Globals.FreightForm.Freeze(true);
                
                // Checkbox "4" and matrix "3" are read from Globals.FreightForm, which is the form
                // used after the click on item "91".
                CheckBox checkFltCenterBox = (CheckBox)Globals.FreightForm.Items.Item("4").Specific;

                // The checkbox state is kept so it can be restored before the window closes. It is
                // cleared while the freight amounts are written, and on the early failure returns
                // below it is restored before the window closes.
                bool specificLineTaxesFlag = checkFltCenterBox.Checked;
                if (specificLineTaxesFlag)
                    checkFltCenterBox.Checked = false;

                matrix = Globals.FreightForm.Items.Item("3").Specific as Matrix;
                // Excluded freights are zeroed before any tax amount is written, so they never
                // carry a value alongside the computed tax.
                result = FreightsToExcludeClearData(Globals.FreightForm, sapDoc.AdditionalExpenses);
                if (!result.succeed)
                {
                    Globals.FreightForm.Freeze(false);
                    // Unlike the success path at the end, this closes with false and does not go
                    // through FreightFormRestoreAndClose.
                    result = FreightFormClose(false);
                    return result;
                }

                if (!AvataxSettings.DiscriminateTaxes)
                {
                    SapDocumentAdditionalExpense freight = null;
                    // True only when more than one distinct positive BaseEntry exists: BaseEntry
                    // values 0, 12, 12 give one distinct value (false), while 12 and 15 give two
                    // (true). When true, the freight chosen is one with BaseEntry below 1;
                    // otherwise a freight with a positive BaseEntry is preferred, falling back to
                    // the first match.
                    bool hasBaseEntries = sapDoc.AdditionalExpenses.Where(x => x.BaseEntry > 0).Select(x => x.BaseEntry).Distinct().ToList().Count() > 1;
                    // In branch mode the freight code comes from the FreightByBranch entry whose
                    // BranchId equals the parsed BPLId. This match on ExpnsCode is case-sensitive,
                    // unlike the AvataxFreightCode match below.
                    if (AvataxSettings.UseFreightByBranch && AvataxSettings.SapCompanyUsesBranches)
                    {
                        if (hasBaseEntries)
                            freight = sapDoc.AdditionalExpenses.Where(x => x.BaseEntry < 1 && x.ExpnsCode
                                        == AvataxSettings.FreightByBranch.Where(z => z.BranchId == int.Parse(sapDoc.BPLId))
                                        .FirstOrDefault().FreightCode).FirstOrDefault();
                        else
                        {
                            var freights = sapDoc.AdditionalExpenses.Where(x => x.ExpnsCode
                                        == AvataxSettings.FreightByBranch.Where(z => z.BranchId == int.Parse(sapDoc.BPLId))
                                        .FirstOrDefault().FreightCode)
                                        .ToList();
                            if (freights.Count(x => x.BaseEntry > 0) > 0)
                                freight = freights.Where(x => x.BaseEntry > 0).FirstOrDefault();
                            else
                                freight = freights.FirstOrDefault();
                        }
                            
                    }
                    else
                    {
                        // Matches AvataxFreightCode case-insensitively by lowering both sides.
                        if (hasBaseEntries)
                            freight = sapDoc.AdditionalExpenses.Where(x => x.ExpnsCode.ToLower() == AvataxSettings.AvataxFreightCode.ToLower() && x.BaseEntry < 1).FirstOrDefault();
                        else
                        {
                            var freights = sapDoc.AdditionalExpenses.Where(x => x.ExpnsCode.ToLower() == AvataxSettings.AvataxFreightCode.ToLower()).ToList();
                            if (freights.Count(x => x.BaseEntry > 0) > 0)
                                freight = freights.Where(x => x.BaseEntry > 0).FirstOrDefault();
                            else
                                freight = freights.FirstOrDefault();
                        }
                    }
                    // This closes the freight window before returning, like the exclude-clearing
                    // failure above.
                    if (freight == null)
                    {
                        result.SetFailed("Avatax freight code not found in the document freights: " + AvataxSettings.AvataxFreightCode);
                        return FreightFormRestoreAndClose(result, checkFltCenterBox, specificLineTaxesFlag);
                    }

                    // freight.Row selects the cell in column "3" of the freight matrix that
                    // receives the amount.
                    EditText colAmount = (EditText)((Column)matrix.Columns.Item("3")).Cells.Item(freight.Row).Specific;
                    try
                    {
                        // The total comes from TaxBiz.TaxResponseGetTotal and is converted by
                        // Data.ToSAPPrice into the string that is assigned to the cell.
                        colAmount.Value = Data.ToSAPPrice(TaxBiz.TaxResponseGetTotal(tax));
                    }
                    catch (Exception)
                    {
                        // Assigning to the cell throws when freights can't be edited; the message
                        // goes both to the status bar and into the result.
                        Globals.SBOApplication.StatusBar.SetText("Freights are not editable, can't set the calculated Avalara tax. Calculate taxes again after updating the document", BoMessageTime.bmt_Medium, BoStatusBarMessageType.smt_Error);
                        result.SetFailed("Freights are not editable, can't set the calculated Avalara tax. Calculate taxes again after updating the document");
                        return FreightFormRestoreAndClose(result, checkFltCenterBox, specificLineTaxesFlag);
                    }
                }

                // The five jurisdictions are written in a fixed order, each into its own
                // configured freight code. The first failure stops the sequence, so later
                // jurisdictions are not written and the window closes with false.
                if (AvataxSettings.DiscriminateTaxes)
                {
                    result = TaxResultSummarySetToFormAsFreight(
                        formFreightCode: AvataxSettings.FreightCountry,
                        jurisName: "Country",
                        jurisType: JurisdictionType.Country,
                        matrix: matrix,
                        sapDoc: sapDoc,
                        tax: tax);

                    if (!result.succeed)
                        return FreightFormRestoreAndClose(result, checkFltCenterBox, specificLineTaxesFlag);

                    result = TaxResultSummarySetToFormAsFreight(
                        formFreightCode: AvataxSettings.FreightState,
                        jurisName: "State",
                        jurisType: JurisdictionType.State,
                        matrix: matrix,
                        sapDoc: sapDoc,
                        tax: tax);

                    if (!result.succeed)
                        return FreightFormRestoreAndClose(result, checkFltCenterBox, specificLineTaxesFlag);

                    result = TaxResultSummarySetToFormAsFreight(
                        formFreightCode: AvataxSettings.FreightCounty,
                        jurisName: "County",
                        jurisType: JurisdictionType.County,
                        matrix: matrix,
                        sapDoc: sapDoc,
                        tax: tax);

                    if (!result.succeed)
                        return FreightFormRestoreAndClose(result, checkFltCenterBox, specificLineTaxesFlag);

                    result = TaxResultSummarySetToFormAsFreight(
                        formFreightCode: AvataxSettings.FreightCity,
                        jurisName: "City",
                        jurisType: JurisdictionType.City,
                        matrix: matrix,
                        sapDoc: sapDoc,
                        tax: tax);

                    if (!result.succeed)
                        return FreightFormRestoreAndClose(result, checkFltCenterBox, specificLineTaxesFlag);

                    result = TaxResultSummarySetToFormAsFreight(
                        formFreightCode: AvataxSettings.FreightSpecial,
                        jurisName: "Special",
                        jurisType: JurisdictionType.Special,
                        matrix: matrix,
                        sapDoc: sapDoc,
                        tax: tax);

                    if (!result.succeed)
                        return FreightFormRestoreAndClose(result, checkFltCenterBox, specificLineTaxesFlag);
                }

                // Per-line tax details are written to the freight form only when configured, after
                // all amounts are set and before the close.
                if (AvataxSettings.MustSaveLineInfo)
                {
                    result = TaxResultSetFreightLineDetailsToForm(
                        Globals.FreightForm, 
                        sapDoc, 
                        tax);

                    if (!result.succeed)
                        return FreightFormRestoreAndClose(result, checkFltCenterBox, specificLineTaxesFlag);
                }


                // The saved checkbox state is put back before the close with true.
                checkFltCenterBox.Checked = specificLineTaxesFlag;
                Globals.FreightForm.Freeze(false);
                result = FreightFormClose(true);
                // A failed close returns its own result; the finally block still unfreezes the
                // document form and resets the flag.
                if (!result.succeed)
                    return result;

                result.SetSucceed();
                return result;
            }
            catch (Exception ex)
            {
                // Any exception from the steps above ends here as a logged, failed result.
                Globals.LogError(ex, true);
                result.SetFailed(ex);
                return result;
            }
            finally
            {
                // Runs on every return path, including the early failure returns, so the document
                // form is unfrozen and FreightWindowHide is cleared each time.
                form.Freeze(false);
                Globals.FreightWindowHide = false;
            }
        }

        /// <summary>
        /// Restores the checkbox, unfreezes the freight form and closes it with false. The close's
        /// own result is discarded, so the caller gets back the failure it passed in, unchanged.
        /// </summary>
        private static FunctionResult FreightFormRestoreAndClose(FunctionResult result, CheckBox checkFltCenterBox, bool specificLineTaxesFlag)
        {
            checkFltCenterBox.Checked = specificLineTaxesFlag;
            Globals.FreightForm.Freeze(false);
            FreightFormClose(false);
            return result;
        }

        /// <summary>
        /// Finds the freight for one jurisdiction with the same BaseEntry rules as the total path,
        /// sums the detail tax of that jurisdiction type across all response lines, and writes the
        /// sum into that freight's amount cell. Example: State details of 3.50 and 1.25 give 4.75,
        /// or -4.75 on a ReturnInvoice.
        /// </summary>
        private static FunctionResult TaxResultSummarySetToFormAsFreight(
            string formFreightCode, 
            string jurisName, 
            JurisdictionType jurisType,
            Matrix matrix,
            SapDocument sapDoc,
            TaxCalculationModel tax)
        {
            FunctionResult result = new FunctionResult();
            int factor = 1;//SALES = 1 ; RETURN = -1

            try
            {


                SapDocumentAdditionalExpense freight = null;
                // Same rule as in TaxResultSetToFormAsFreight: more than one distinct positive
                // BaseEntry means only freights with BaseEntry below 1 are considered.
                bool hasBaseEntries = sapDoc.AdditionalExpenses.Where(x => x.BaseEntry > 0).Select(x => x.BaseEntry).Distinct().ToList().Count() > 1;
                if (hasBaseEntries)
                    freight = sapDoc.AdditionalExpenses.Where(
                        x => x.ExpnsCode.ToLower() == formFreightCode.ToLower() && x.BaseEntry < 1)
                        .FirstOrDefault();
                else
                {
                    var freights = sapDoc.AdditionalExpenses.Where(
                        x => x.ExpnsCode.ToLower() == formFreightCode.ToLower())
                        .ToList();
                    if (freights.Count(x => x.BaseEntry > 0) > 0)
                        freight = freights.Where(x => x.BaseEntry > 0).FirstOrDefault();
                    else
                        freight = freights.FirstOrDefault();
                }


                if (freight == null)
                {
                    // The caller turns this failure into a restore-and-close with false.
                    result.SetFailed("Avatax freight code for " + jurisName + " jurisdiction not found in the document: " + formFreightCode);
                    return result;
                }

                EditText colAmount = (EditText)((Column)matrix.Columns.Item("3")).Cells.Item(freight.Row).Specific;

                // Only ReturnInvoice and ReturnOrder flip the sign; every other document type
                // keeps factor 1.
                if (tax.Request.type == DocumentType.ReturnInvoice || tax.Request.type == DocumentType.ReturnOrder)
                    factor = -1;

                // Flattens every line's details, keeps those of the requested jurisdiction type
                // and sums tax times factor as a nullable decimal.
                decimal? totalTax = tax.Response.lines.SelectMany(x => x.details).Where(x => x.jurisdictionType == jurisType).Sum(x => x.tax * factor);

                try
                {
                    colAmount.Value = Data.ToSAPPrice(totalTax);
                }
                catch (Exception)
                {
                    result.SetFailed("Freights are not editable, can't set calculated Avalara tax. Calculate taxes again after updating the document");
                    Globals.SBOApplication.StatusBar.SetText(result.error, BoMessageTime.bmt_Medium, BoStatusBarMessageType.smt_Error);
                    return result;//if write fails, no other freighs can be writed, the user can't edit freight amounts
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
        /// Zeroes every document freight whose ExpnsName matches a configured excluded freight,
        /// compared case-insensitively by name rather than by code. It sets the amount, the tax
        /// rate and the tax amount to "0" and the tax code to empty. The freight form is frozen for
        /// the loop and unfrozen in finally.
        /// </summary>
        public static FunctionResult FreightsToExcludeClearData(Form freightForm, List<SapDocumentAdditionalExpense> additionalExpenses)
        {
            FunctionResult result = new FunctionResult();
            try
            {
                freightForm.Freeze(true);

                Matrix matrix = null;
                matrix = freightForm.Items.Item("3").Specific as Matrix;
                foreach (AdditionalExpenseModel freight in AvataxSettings.FreighsToExclude)
                {
                    // ToList takes a snapshot of the matches, so several document freights can
                    // share one excluded name and all of them are cleared.
                    foreach (SapDocumentAdditionalExpense addExpense in additionalExpenses.Where(x => x.ExpnsName.ToLower() == freight.ExpnsName.ToLower()).ToList())
                    {

                        EditText colAmount = (EditText)((Column)matrix.Columns.Item("3")).Cells.Item(addExpense.Row).Specific;

                        try
                        {
                            // The amount is written first; if it throws, the method returns at
                            // once, leaving this row's tax fields and all later rows untouched.
                            colAmount.Value = "0";
                        }
                        catch (Exception)
                        {
                            result.SetFailed("Freights are not editable, can't clear or set Avalara related freights.");
                            Globals.SBOApplication.StatusBar.SetText(result.error, BoMessageTime.bmt_Medium, BoStatusBarMessageType.smt_Error);
                            return result;//if write fails, no other freighs can be writed, the user can't edit freight amounts
                        }

                        // These user-field writes are outside the inner try, so a throw here
                        // reaches the outer catch and is logged.
                        EditText taxRate = (EditText)((Column)matrix.Columns.Item("U_VALRABEX_TAXRATE")).Cells.Item(addExpense.Row).Specific;
                        taxRate.Value = "0";

                        EditText taxAmt = (EditText)((Column)matrix.Columns.Item("U_VALRABEX_TAXTAXT")).Cells.Item(addExpense.Row).Specific;
                        taxAmt.Value = "0";

                        EditText taxCode = (EditText)((Column)matrix.Columns.Item("U_VALRABEX_TAXCODE")).Cells.Item(addExpense.Row).Specific;
                        taxCode.Value = "";
                    }
                }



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
                freightForm.Freeze(false);
            }
        }

        #endregion

        #region Common Actions


        /// <summary>
        /// Switches the document to pane 1 by clicking "112", picks matrix "38" for item documents
        /// or "39" for service documents, and removes the configured tax item line. Every matching
        /// line is dropped from sapDoc.Lines, but only the LineNum of the first match is deleted
        /// from the matrix.
        /// </summary>
        private static FunctionResult ItemLineTaxClear(
            Form form,
            SapDocument sapDoc)
        {
            FunctionResult result = new FunctionResult();
            try
            {
                // re-select first grid tab; required to "complete" all checks on items grid
                if (form.PaneLevel != 1)
                    form.Items.Item("112").Click(BoCellClickType.ct_Regular);

                Matrix matrix = null;
                //clear entry
                List<int> positionsToDelete = new List<int>();

                if (!sapDoc.IsService)
                {
                    matrix = form.Items.Item("38").Specific as Matrix;
                }
                else
                {
                    matrix = form.Items.Item("39").Specific as Matrix;
                }

                if (sapDoc.Lines.Count(x => x.ItemCode.ToUpper() == AvataxSettings.AvataxLineItem.ToUpper()) > 0)
                {
                    // Only the first match's LineNum is recorded, although RemoveAll below removes
                    // all matches from the model.
                    positionsToDelete.Add(
                        sapDoc.Lines.Where(x => x.ItemCode.ToUpper() == AvataxSettings.AvataxLineItem.ToUpper()).FirstOrDefault().LineNum);

                    // The model is updated before the matrix, so if DeleteRow throws, sapDoc.Lines
                    // already lacks the line.
                    sapDoc.Lines.RemoveAll(x => x.ItemCode.ToUpper() == AvataxSettings.AvataxLineItem.ToUpper());
                }


                // Deleting from the highest position down keeps lower positions from shifting
                // while rows are removed.
                foreach (int position in positionsToDelete.OrderByDescending(x => x))
                {
                    matrix.DeleteRow(position);
                }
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
