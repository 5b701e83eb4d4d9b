/*
 * Shows a preview form with the Avalara tax calculation for an SAP document. When a preview is
 * already open it is closed, and the form is then rebuilt from XML. The rebuilt form gets a single
 * data table row holding the document type and number, the request text and, when a response
 * exists, its taxable, exempt, tax and total sums and the response text. Errors are logged; a
 * failure while filling the data returns before the form is made visible.
 */
using Valrabex.AvataxLogic.Models;
using SAPbouiCOM;
using System;
using System.Linq;

namespace Valrabex.AvataxLogic.FormHandlers
{
    public class FH_TaxPreview
    {
        private const string formid = "VALRABEX_ATX_TAXPRE";

        public static void Load(SapDocument doc, TaxCalculationModel tax)
        {
            Form oForm;
            try
            {
                // When the preview is already open it is closed, so that it is loaded again below
                // and the data passed in is written to it.
                oForm = Globals.SBOApplication.Forms.Item(formid);
                oForm.Close();
                // Once the form is closed this lookup is expected to throw, which moves control to
                // the catch block that recreates the form with the new data.
                oForm = Globals.SBOApplication.Forms.Item(formid);
                oForm.Visible = true;
            }
            catch
            {
                try
                {
                    Globals.LoadXmlObject("VALRABEX_TaxPreview");

                    try
                    {
                        oForm = Globals.SBOApplication.Forms.Item(formid);

                        oForm.SupportedModes = 1;

                        DataTable dt = oForm.DataSources.DataTables.Item("dt");
                        // Adds the single row, index 0, that every SetValue below writes to.
                        dt.Rows.Add(1);

                        dt.SetValue("docType", 0, doc.FormType);
                        dt.SetValue("docNum", 0, doc.DocNum);

                        if (tax != null)
                        {
                            // A null tax model or null request leaves those columns at their
                            // defaults.
                            if (tax.Request != null) dt.SetValue("request", 0, tax.Request.ToString());

                            if (tax.Response != null)
                            {
                                // Each sum covers all response lines.
                                var taxable = tax.Response.lines.Sum(x => x.taxableAmount);
                                dt.SetValue("taxable", 0, taxable.ToString());

                                var exempt = tax.Response.lines.Sum(x => x.exemptAmount);
                                dt.SetValue("exempt", 0, exempt.ToString());

                                var taxAmount = tax.Response.lines.Sum(x => x.tax);
                                dt.SetValue("tax", 0, taxAmount.ToString());

                                dt.SetValue("response", 0, tax.Response.ToString());

                                var lineAmount = tax.Response.lines.Sum(x => x.lineAmount);
                                // Total is the sum of line amounts, minus the document discount,
                                // plus tax; for example 100 - 10 + 5.40 = 95.40.
                                var total = lineAmount - tax.Response.totalDiscount + taxAmount;

                                dt.SetValue("total", 0, total.ToString());
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Returning here skips setting Visible, so a partly filled preview is not
                        // shown.
                        Globals.LogError(ex, true);
                        return;
                    }

                    oForm.Visible = true;
                }
                catch (Exception ex)
                {
                    Globals.LogError(ex, true);
                }
            }
        }
    }
}
