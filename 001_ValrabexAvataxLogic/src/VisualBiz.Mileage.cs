/*
 * Writes a mileage tax item line into the contents matrix of an open SAP Business One document
 * form. Nothing is written unless mileage calculation is enabled, the ship-to state equals the
 * configured state, and the document is not a service document. The tax is a configured percentage
 * of the summed Amount of lines whose UDF holds the configured value, rounded to two decimals.
 * That value is written as both unit price and line total on the existing mileage line or on the
 * last visible row. Each cell edit that fails stops the method with a failed FunctionResult and a
 * status bar error.
 */
using Valrabex.Common;
using SAPbobsCOM;
using SAPbouiCOM;
using System;
using System.Data;
using System.Linq;
using Valrabex.AvataxLogic.Models;

namespace Valrabex.AvataxLogic
{
    public partial class VisualBiz
    {
        /// <summary>
        /// Creates a document line for the mileage tax item. The line is written on the existing mileage line, or else on the last line of the document
        /// </summary>
        private static FunctionResult MileageCustomTaxSetLine(SAPbouiCOM.Form form, SapDocument sapDoc)
        {
            // The result starts as success, so every skip condition below returns success rather
            // than failure.
            var r = new FunctionResult(true);
            Matrix mat = null;

            try
            {
                if (!AvataxSettings.MileageCalcEnabled)
                {
                    ///Mileage calculation is not enabled
                    return r;
                }

                //If document doesn't match the required setting, don't add line
                if (AvataxSettings.MileageShipToState != sapDoc.ShipToAddress.State)
                {
                    // The states are compared as plain strings, so a difference in case also skips
                    // the line.
                    return r;
                }
                //Switch to the contents tab
                if (form.PaneLevel != 1)
                {
                    // Item "112" is clicked to show pane 1, where the matrix lives. This runs
                    // before the service check, so a service document still switches tabs.
                    form.Items.Item("112").Click();
                }
                if (sapDoc.IsService)
                {
                    return r;
                }
                mat = form.Items.Item("38").Specific as Matrix;

                // Lines lacking the UDF key are filtered out first, so the indexer in the second
                // Where cannot throw a missing-key exception.
                var taxableLines = sapDoc.Lines.Where(x => x.UDFs.ContainsKey(AvataxSettings.MileageItemUDF))
                                                .Where(x => x.UDFs[AvataxSettings.MileageItemUDF] == AvataxSettings.MileageItemUDFValue).ToList();

                // Example: line amounts 100 and 50.25 with a 7 percent rate give 150.25 * 7 / 100
                // = 10.5175, rounded to 10.52.
                var mileageTax = Math.Round((Convert.ToDouble(taxableLines.Sum(x => x.Amount)) * AvataxSettings.MileagePercent) / 100, 2);
                //see if this exists already, to use the Index

                var foundMileageLine = sapDoc.Lines.Where(x => x.ItemCode.ToLower() == AvataxSettings.MileageItem.ToLower()).FirstOrDefault();

                int lastLine = 0;
                // Example: with no mileage line and 4 visible rows, row 4 is written. An existing
                // mileage line's LineNum is used directly as the matrix row index.
                lastLine = foundMileageLine != null ? foundMileageLine.LineNum : mat.VisualRowCount;
                EditText oEdit;
                //SetValue
                try
                {
                    // Setting the item code first decides whether the matrix accepts edits. A
                    // failure here is reported as a disabled matrix.
                    oEdit = mat.Columns.Item("1").Cells.Item(lastLine).Specific as EditText;
                    oEdit.Value = AvataxSettings.MileageItem;
                }
                catch (Exception)
                {
                    r.SetFailed("Document matrix is disabled. Can't add Mileage Tax Item");
                    Globals.SBOApplication.StatusBar.SetText(r.error, BoMessageTime.bmt_Medium, BoStatusBarMessageType.smt_Error);
                    return r;
                }

                if (!sapDoc.IsService)
                {
                    oEdit = mat.Columns.Item("11").Cells.Item(lastLine).Specific as EditText;
                    // With quantity 1 and a zero discount, the unit price and the line total both
                    // equal the mileage tax.
                    oEdit.Value = "1";
                }
                if (!sapDoc.IsService)
                {
                    try
                    {
                        oEdit = mat.Columns.Item("15").Cells.Item(lastLine).Specific as EditText;
                        oEdit.Value = "0";
                    }
                    catch (Exception)
                    {
                        r.SetFailed("Column Discount Percent is not visible or editable. Can't add Avatax tax Item line");
                        Globals.SBOApplication.StatusBar.SetText(r.error, BoMessageTime.bmt_Medium, BoStatusBarMessageType.smt_Error);
                        return r;
                    }
                    //Unit Price
                    try
                    {
                        oEdit = mat.Columns.Item("14").Cells.Item(lastLine).Specific as EditText;
                        // The rounded tax is passed through Data.ToSAPPrice before it is written
                        // to the cell.
                        oEdit.Value = Data.ToSAPPrice(Convert.ToDouble(mileageTax));
                    }
                    catch (Exception)
                    {
                        r.SetFailed("Column Unit Price is not visible or editable. Can't add Avatax tax Item line");
                        Globals.SBOApplication.StatusBar.SetText(r.error, BoMessageTime.bmt_Medium, BoStatusBarMessageType.smt_Error);
                        return r;
                    }
                    //Line Total
                    try
                    {
                        // Column "21" is tried first. Column "23" is used only if writing to "21"
                        // throws, and the result fails only when both columns fail.
                        oEdit = mat.Columns.Item("21").Cells.Item(lastLine).Specific as EditText;
                        oEdit.Value = Data.ToSAPPrice(Convert.ToDouble(mileageTax));
                    }
                    catch (Exception)
                    {
                        try
                        {
                            oEdit = mat.Columns.Item("23").Cells.Item(lastLine).Specific as EditText;
                            oEdit.Value = Data.ToSAPPrice(Convert.ToDouble(mileageTax));
                        }
                        catch (Exception)
                        {
                            r.SetFailed("Column Line Total not visible or editable. Can't add Avatax tax Item line");
                            Globals.SBOApplication.StatusBar.SetText(r.error, BoMessageTime.bmt_Medium, BoStatusBarMessageType.smt_Error);
                            return r;
                        }

                    }

                }
                // Cells written before a failed step stay in the matrix, because no step undoes
                // earlier edits.
                return r;
            }
            catch (Exception except)
            {
                // Any other exception, such as a missing form item, is logged and returned as a
                // failed result.
                Globals.LogError(except, true);
                r.SetFailed(except);
                return r;
            }
        }
    }
}
