/*
 * Writes AvaTax calculation results back into an open SAP Business One document form and its
 * freight (additional expenses) form, and closes the freight form. Body lines are matched to
 * response lines through ref2, and freight rows through a ref2 that starts with "freight" and
 * equals an expense's Ref. When line info saving is on, tax rate, tax amount, tax code and, with
 * European VAT, VAT code and message go into UDF columns. With tax-included reverse calculation,
 * net prices and totals are overwritten. The freight handler stores ReversedNetAmount on the
 * expense model, and FreightUDFTotalSet sums it into the header freight total, so the handler has
 * to run first.
 */
using Avalara.AvaTax.RestClient;
using Valrabex.AvataxLogic.Models;
using Valrabex.Common;
using System;
using System.Linq;

namespace Valrabex.AvataxLogic
{
    public partial class VisualBiz
    {
        #region result set to form

        /// <summary>
        /// Copies the tax results for each open body line into the document matrix. Failures on UDF
        /// cells are ignored. A reverse-calculation price or total cell that can't be written
        /// returns a failed result at once, so later lines stay untouched and earlier ones keep
        /// what was written.
        /// </summary>
        private static FunctionResult TaxResultSetBodyLineDetailsToForm(SAPbouiCOM.Form form, SapDocument sapDoc, TaxCalculationModel tax)
        {
            FunctionResult FuncRes = new FunctionResult();

            SAPbouiCOM.Matrix docBodyMatrix = null;
            SAPbouiCOM.EditText edtText;

            try
            {
                // The matrix writes below assume pane level 1, so item "112" is clicked first when
                // the form shows another pane.
                if (!(form.PaneLevel == 1))
                {
                    form.Items.Item("112").Click(SAPbouiCOM.BoCellClickType.ct_Regular);
                }
                
                // Item documents use matrix "38" and service documents use matrix "39". The
                // reverse-calculation column IDs further down differ by the same split.
                if (!sapDoc.IsService)
                    docBodyMatrix = form.Items.Item("38").Specific as SAPbouiCOM.Matrix;
                else
                    docBodyMatrix = form.Items.Item("39").Specific as SAPbouiCOM.Matrix;

                // Only open lines are written, so closed lines keep their stored values.
                foreach (var sapDocLine in sapDoc.Lines.Where(x => x.LineStatus == SapDocumentLine.LineStatusType.Open))
                {
                    // A body line matches the response line whose ref2 equals its Ref, plus any
                    // whose ref2 starts with Ref followed by "f". For example, Ref "3" matches "3"
                    // and "3f1" but not "31". Rates and taxes of all matches are summed below,
                    // while codes and messages come from the first match.
                    var lineTaxes = tax.Response.lines.Where(x => x.ref2.Equals(sapDocLine.Ref) || x.ref2.StartsWith(sapDocLine.Ref + "f"));

                    if (lineTaxes.Count() > 0)
                    {
                        int negOrPos = 1;
                        // For return invoices and return orders, the tax amount and line total are
                        // written negated through negOrPos. Rates and unit prices are not negated.
                        if (tax.Request.type == DocumentType.ReturnInvoice || tax.Request.type == DocumentType.ReturnOrder)
                        {
                            negOrPos = -1;
                        }

                        if (AvataxSettings.MustSaveLineInfo)
                        {
                            // Cells are addressed with the line's LineNum as the matrix row index.
                            edtText = docBodyMatrix.Columns.Item("U_VALRABEX_TAXRATE").Cells.Item(sapDocLine.LineNum).Specific as SAPbouiCOM.EditText;
                            try
                            {
                                // The rate is the sum of every detail rate across all matched
                                // response lines. This is the only UDF write whose failure is
                                // reported, as a status bar warning; the others fail silently.
                                edtText.String = Data.ToSAPRate(lineTaxes.SelectMany(y => y.details).Sum(z => z.rate));
                            }
                            catch (Exception)
                            {
                                if (Globals.SBOApplication != null) Globals.SBOApplication.StatusBar.SetText($"Document body line {sapDocLine.LineNum} is not editable, Avatax details can't be set.", SAPbouiCOM.BoMessageTime.bmt_Short, SAPbouiCOM.BoStatusBarMessageType.smt_Warning);
                            }

                            edtText = docBodyMatrix.Columns.Item("U_VALRABEX_TAXTAXT").Cells.Item(sapDocLine.LineNum).Specific as SAPbouiCOM.EditText;
                            try
                            {
                                // The tax is summed, rounded to PriceDecimals, and only then
                                // signed. For example, taxes 1.234 and 0.5 with 2 decimals give
                                // 1.734, then 1.73, and -1.73 on a return.
                                edtText.String = Data.ToSAPPrice(Math.Round(Convert.ToDouble(lineTaxes.Sum(x => x.tax)), AvataxSettings.PriceDecimals) * negOrPos);
                            }
                            catch (Exception) { }

                            edtText = docBodyMatrix.Columns.Item("U_VALRABEX_TAXCODE").Cells.Item(sapDocLine.LineNum).Specific as SAPbouiCOM.EditText;
                            try
                            {
                                edtText.String = lineTaxes.FirstOrDefault().taxCode;
                            }
                            catch (Exception) { }

                            if (AvataxSettings.VATEuropeEnabled)
                            {
                                edtText = docBodyMatrix.Columns.Item("U_VALRABEX_VATCODE").Cells.Item(sapDocLine.LineNum).Specific as SAPbouiCOM.EditText;
                                try
                                {
                                    edtText.String = lineTaxes.FirstOrDefault().vatCode;
                                }
                                catch (Exception) { }

                                edtText = docBodyMatrix.Columns.Item("U_VALRABEX_AVMSG").Cells.Item(sapDocLine.LineNum).Specific as SAPbouiCOM.EditText;
                                try
                                {
                                    // The message is looked up using the first matched response
                                    // line's lineNumber.
                                    edtText.String = AvataxHelpers.ReponseGetInvoiceMessage(tax.Response, lineTaxes.FirstOrDefault().lineNumber);
                                }
                                catch (Exception) { }
                            }
                        }

                        // Net values are overwritten only when the document is both tax-included
                        // and flagged for reverse calculation.
                        if (sapDoc.TaxIncludedUDF && sapDoc.ReverseCalculationUDF)
                        {
                            var taxLine = lineTaxes.FirstOrDefault();
                            if (!sapDoc.IsService)
                            {
                                try
                                {
                                    edtText = docBodyMatrix.Columns.Item("14").Cells.Item(sapDocLine.LineNum).Specific as SAPbouiCOM.EditText;
                                    // The unit price is lineAmount divided by quantity, rounded to
                                    // PriceDecimals and made positive with Math.Abs. For example,
                                    // 100 / 3 with 2 decimals gives 33.33. A zero quantity makes
                                    // the decimal division throw, which lands in the catch below.
                                    edtText.String = Data.ToSAPPrice(Math.Abs(Math.Round(Convert.ToDouble(taxLine.lineAmount / taxLine.quantity), AvataxSettings.PriceDecimals)));
                                }
                                catch (Exception)
                                {
                                    // Returning here stops the loop, so the remaining open lines
                                    // are not processed.
                                    FuncRes.SetFailed("Column Unit Price is not visible or editable. Can't add Avatax tax Item line");
                                    Globals.SBOApplication.StatusBar.SetText(FuncRes.error, SAPbouiCOM.BoMessageTime.bmt_Short, SAPbouiCOM.BoStatusBarMessageType.smt_Error);
                                    return FuncRes;
                                }

                                try
                                {
                                    // The line total is rounded to SumDecimals and signed for
                                    // returns. It goes to column "21", and if that cell can't be
                                    // written, to column "23".
                                    edtText = docBodyMatrix.Columns.Item("21").Cells.Item(sapDocLine.LineNum).Specific as SAPbouiCOM.EditText;
                                    edtText.String = Data.ToSAPPrice(Math.Round(Convert.ToDouble(taxLine.lineAmount), AvataxSettings.SumDecimals) * negOrPos);
                                }
                                catch (Exception)
                                {
                                    try
                                    {
                                        edtText = docBodyMatrix.Columns.Item("23").Cells.Item(sapDocLine.LineNum).Specific as SAPbouiCOM.EditText;
                                        edtText.String = Data.ToSAPPrice(Math.Round(Convert.ToDouble(taxLine.lineAmount), AvataxSettings.SumDecimals) * negOrPos);
                                    }
                                    catch (Exception)
                                    {
                                        FuncRes.SetFailed("Column Line Total not visible or editable. Can't add Avatax tax Item line");
                                        Globals.SBOApplication.StatusBar.SetText(FuncRes.error, SAPbouiCOM.BoMessageTime.bmt_Short, SAPbouiCOM.BoStatusBarMessageType.smt_Error);
                                        return FuncRes;
                                    }
                                }
                            }
                            else //is service
                            {
                                try
                                {
                                    // Service documents take the unit price in column "5" and the
                                    // line total in column "12", falling back to "14", with the
                                    // same rounding and signs as item documents.
                                    edtText = docBodyMatrix.Columns.Item("5").Cells.Item(sapDocLine.LineNum).Specific as SAPbouiCOM.EditText;
                                    edtText.String = Data.ToSAPPrice(Math.Abs(Math.Round(Convert.ToDouble(taxLine.lineAmount / taxLine.quantity), AvataxSettings.PriceDecimals)));
                                }
                                catch (Exception)
                                {
                                    FuncRes.SetFailed("Column Unit Price is not visible or editable. Can't add Avatax tax Item line");
                                    Globals.SBOApplication.StatusBar.SetText(FuncRes.error, SAPbouiCOM.BoMessageTime.bmt_Short, SAPbouiCOM.BoStatusBarMessageType.smt_Error);
                                    return FuncRes;
                                }

                                try
                                {
                                    edtText = docBodyMatrix.Columns.Item("12").Cells.Item(sapDocLine.LineNum).Specific as SAPbouiCOM.EditText;
                                    edtText.String = Data.ToSAPPrice(Math.Round(Convert.ToDouble(taxLine.lineAmount), AvataxSettings.SumDecimals) * negOrPos);
                                }
                                catch (Exception)
                                {
                                    try
                                    {
                                        edtText = docBodyMatrix.Columns.Item("14").Cells.Item(sapDocLine.LineNum).Specific as SAPbouiCOM.EditText;
                                        edtText.String = Data.ToSAPPrice(Math.Round(Convert.ToDouble(taxLine.lineAmount), AvataxSettings.SumDecimals) * negOrPos);
                                    }
                                    catch (Exception)
                                    {
                                        FuncRes.SetFailed("Column Line Total not visible or editable. Can't add Avatax tax Item line");
                                        Globals.SBOApplication.StatusBar.SetText(FuncRes.error, SAPbouiCOM.BoMessageTime.bmt_Short, SAPbouiCOM.BoStatusBarMessageType.smt_Error);
                                        return FuncRes;
                                    }
                                }
                            }
                        }
                    }
                }

                return FuncRes;
            }
            catch (Exception ex)
            {
                // Unexpected exceptions, such as a missing matrix or column, are logged and turned
                // into a failed result.
                Globals.LogError(ex, true);
                FuncRes.SetFailed(ex);
                return FuncRes;
            }
        }

        /// <summary>
        /// Sets taxResult details .
        /// </summary>
        /// <param name="freightForm"> SAP form object of the freight form </param>
        /// <param name="sapDoc"> SAP document datamodel object </param>
        /// <param name="tax"> AT Tax result datamodel object </param>
        /// <returns> SuccesFailed object </returns>
        private static FunctionResult TaxResultSetFreightLineDetailsToForm(SAPbouiCOM.Form freightForm, SapDocument sapDoc, TaxCalculationModel tax)
        {
            FunctionResult FuncRes = new FunctionResult();

            SAPbouiCOM.Matrix freightMatrix = null;
            SAPbouiCOM.EditText edtText;
            SapDocumentAdditionalExpense formFreight;

            int plusMinOne = 1;

            try
            {
                if (tax.Request.type == DocumentType.ReturnInvoice || tax.Request.type == DocumentType.ReturnOrder)
                {
                    plusMinOne = -1;
                }

                // Freight response lines are recognised by a ref2 that starts with "freight".
                // Lines with a null ref2 are skipped.
                var taxLines = tax.Response.lines.Where(x => x.ref2 != null && x.ref2.StartsWith("freight"));

                // Without any freight response lines, success is set explicitly and the freight
                // form is not touched.
                if (taxLines.Count() < 1)
                {
                    FuncRes.SetSucceed();
                    return FuncRes;
                }

                freightMatrix = freightForm.Items.Item("3").Specific as SAPbouiCOM.Matrix;

                foreach (var taxLine in taxLines)
                {
                    // An exact Ref match gives the expense whose Row is the matrix row. Tax lines
                    // with no matching expense are skipped.
                    formFreight = sapDoc.AdditionalExpenses.Where(x => x.Ref == taxLine.ref2).FirstOrDefault();

                    if (formFreight != null)
                    {
                        if (AvataxSettings.MustSaveLineInfo)
                        {
                            // All UDF writes for a row share one try. A failure at any cell skips
                            // the remaining UDF cells of that row, but the reverse-calculation
                            // block below still runs.
                            try
                            {
                                edtText = freightMatrix.Columns.Item("U_VALRABEX_TAXRATE").Cells.Item(formFreight.Row).Specific as SAPbouiCOM.EditText;
                                // Unlike body lines, each freight row has exactly one response
                                // line. Its detail rates are summed, and its tax is signed without
                                // rounding.
                                edtText.String = Data.ToSAPRate(taxLine.details.Sum(x => x.rate));

                                edtText = freightMatrix.Columns.Item("U_VALRABEX_TAXTAXT").Cells.Item(formFreight.Row).Specific as SAPbouiCOM.EditText;
                                edtText.String = Data.ToSAPPrice(taxLine.tax * plusMinOne);

                                edtText = freightMatrix.Columns.Item("U_VALRABEX_TAXCODE").Cells.Item(formFreight.Row).Specific as SAPbouiCOM.EditText;
                                edtText.String = taxLine.taxCode.ToString();

                                if (AvataxSettings.VATEuropeEnabled)
                                {
                                    edtText = freightMatrix.Columns.Item("U_VALRABEX_VATCODE").Cells.Item(formFreight.Row).Specific as SAPbouiCOM.EditText;
                                    edtText.String = taxLine.vatCode;

                                    // The first invoice message listing this line's lineNumber is
                                    // written. When the response has no messages at all, the cell
                                    // is cleared; when messages exist but none match, the cell
                                    // keeps its old value.
                                    if (tax.Response.invoiceMessages != null)
                                    {
                                        var messages = tax.Response.invoiceMessages.Where(x => x.lineNumbers.Contains(taxLine.lineNumber));

                                        if (messages.Count() > 0)
                                        {
                                            edtText = freightMatrix.Columns.Item("U_VALRABEX_AVMSG").Cells.Item(formFreight.Row).Specific as SAPbouiCOM.EditText;
                                            edtText.String = messages.FirstOrDefault().content;
                                        }
                                    }
                                    else
                                    {
                                        edtText = freightMatrix.Columns.Item("U_VALRABEX_AVMSG").Cells.Item(formFreight.Row).Specific as SAPbouiCOM.EditText;
                                        edtText.String = "";
                                    }
                                }
                            }
                            catch (Exception) { }
                        }

                        if (sapDoc.TaxIncludedUDF && sapDoc.ReverseCalculationUDF)
                        {
                            try
                            {
                                // Column "3" receives the absolute lineAmount without rounding.
                                // The unmodified lineAmount is kept on the model as
                                // ReversedNetAmount for FreightUDFTotalSet.
                                edtText = freightMatrix.Columns.Item("3").Cells.Item(formFreight.Row).Specific as SAPbouiCOM.EditText;
                                edtText.String = Data.ToSAPPrice(Math.Abs(Convert.ToDouble(taxLine.lineAmount)));

                                formFreight.ReversedNetAmount = Convert.ToDecimal(taxLine.lineAmount);
                            }
                            catch (Exception) { }
                        }
                    }
                }

                return FuncRes;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                FuncRes.SetFailed(ex);
                return FuncRes;
            }
        }

        /// <summary>
        /// Updates the total field of form freights to total freights setup in avatax settings that are in this form.
        /// </summary>
        /// <param name="form">SAP form object</param>
        /// <param name="sapDoc">document data model</param>
        /// <returns>SuccessFailed object</returns>
        private static FunctionResult FreightUDFTotalSet(SAPbouiCOM.Form form, SapDocument sapDoc)
        {
            FunctionResult FuncRes = new FunctionResult();
            SAPbouiCOM.EditText txtFreights;

            try
            {
                // Header expenses are selected by case-insensitive name against
                // FreighsToDisplaySum. Reverse calculation sums ReversedNetAmount, which
                // TaxResultSetFreightLineDetailsToForm fills; otherwise Amount is summed.
                decimal txtTotal = 0;
                //freights

                if (sapDoc.ReverseCalculationUDF)
                    txtTotal = sapDoc.AdditionalExpenses.Where(x => AvataxSettings.FreighsToDisplaySum.Select(y => y.ExpnsName.ToLower()).ToList().Contains(x.ExpnsName.ToLower())).Sum(z => z.ReversedNetAmount);
                else
                    txtTotal = sapDoc.AdditionalExpenses.Where(x => AvataxSettings.FreighsToDisplaySum.Select(y => y.ExpnsName.ToLower()).ToList().Contains(x.ExpnsName.ToLower())).Sum(z => z.Amount);

                //line level freights
                txtTotal = txtTotal + sapDoc.Lines.Where(x => AvataxSettings.FreighsToDisplaySum.Select(y => y.ExpnsCode.ToLower()).ToList().Contains(x.Freight1.ToLower())).Sum(x => x.Freight1Total);
                // Line-level freights are matched by expense code, not name, and each of the three
                // freight slots is summed on its own. A line whose Freight1 and Freight2 both
                // match contributes both totals.
                txtTotal = txtTotal + sapDoc.Lines.Where(x => AvataxSettings.FreighsToDisplaySum.Select(y => y.ExpnsCode.ToLower()).ToList().Contains(x.Freight2.ToLower())).Sum(x => x.Freight2Total);
                txtTotal = txtTotal + sapDoc.Lines.Where(x => AvataxSettings.FreighsToDisplaySum.Select(y => y.ExpnsCode.ToLower()).ToList().Contains(x.Freight3.ToLower())).Sum(x => x.Freight3Total);

                txtFreights = form.Items.Item("txtFreight").Specific as SAPbouiCOM.EditText;
                // The combined total is written to the header item "txtFreight", converted from
                // decimal to double for formatting.
                txtFreights.String = Data.ToSAPPrice(Convert.ToDouble(txtTotal));

                return FuncRes;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                FuncRes.SetFailed(ex);
                return FuncRes;
            }
        }

        #endregion
        /// <summary>
        /// Close freight form, try to update is possible.
        /// </summary>
        public static FunctionResult FreightFormClose(bool update)
        {
            bool okButtonActive;
            FunctionResult Func = new FunctionResult();
            try
            {
                // The OK button's enabled state is read once, before any mode change or click, and
                // that value decides the path for the whole loop.
                okButtonActive = Globals.FreightForm.Items.Item("1").Enabled;

                // With an update requested and the button active, OK mode is switched to update
                // mode so that clicking item "1" performs an update. Other modes are left as they
                // are.
                if (okButtonActive)
                    if (update)
                        if (Globals.FreightForm.Mode == SAPbouiCOM.BoFormMode.fm_OK_MODE)
                            Globals.FreightForm.Mode = SAPbouiCOM.BoFormMode.fm_UPDATE_MODE;

                // The click or close is repeated until the form is no longer open. A form that
                // stays open without changing mode, for example after a validation failure, ends
                // the loop and the method fails.
                SAPbouiCOM.BoFormMode modeBefore;
                do
                {
                    // Because of the && order in the condition below, the form's Mode is read only
                    // while the form is still listed as open. A click or Close that removes the
                    // form ends the loop at once.
                    modeBefore = Globals.FreightForm.Mode;
                    //Click on OK / update button
                    if (okButtonActive && update)
                        Globals.FreightForm.Items.Item("1").Click(SAPbouiCOM.BoCellClickType.ct_Regular);
                    else
                        Globals.FreightForm.Close();
                }
                while (SboAppHasActiveForm(Globals.FreightForm.UniqueID) && Globals.FreightForm.Mode != modeBefore);

                // The form is still open after the loop when a pass left its mode unchanged, and
                // this is reported as a failure.
                if (SboAppHasActiveForm(Globals.FreightForm.UniqueID))
                {
                    Func.SetFailed("Freight form could not be closed.");
                    return Func;
                }

                Func.SetSucceed();
                return Func;
            }
            catch (Exception ex)
            {
                // Exceptions from the form calls, for example when Globals.FreightForm is no
                // longer usable, are logged and returned as a failure.
                Globals.LogError(ex, true);
                Func.SetFailed(ex);
                return Func;
            }
        }

        /// <summary>
        /// Scans the application's open forms by index and returns true at the first one whose
        /// UniqueID equals formUID, or false when none does.
        /// </summary>
        private static bool SboAppHasActiveForm(string formUID)
        {
            for (int i = 0; i < Globals.SBOApplication.Forms.Count; i++)
                if (Globals.SBOApplication.Forms.Item(i).UniqueID == formUID)
                    return true;

            return false;
        }

    }
}
