using System;
using System.Linq;
using Avalara.AvaTax.RestClient;

namespace Valrabex.AvataxLogic.FormHandlers
{
    public class FH_AddressValidation
    {
        const string formid = "VALRABEX_ATX_VADD";

        public void OpenForm()
        {
            SAPbouiCOM.Form oForm;

            try
            {
                //set the form
                oForm = Globals.SBOApplication.Forms.Item(formid);
                oForm.Visible = true;
            }
            catch
            {
                try
                {
                    //Load the form if it's not loaded yet.
                    Globals.LoadXmlObject("VALRABEX_AvaTaxValidateAddress");

                    // set the form
                    try
                    {
                        // If the form still cannot be found after loading, OpenForm returns
                        // quietly and Validate fails at its own lookup.
                        oForm = (SAPbouiCOM.Form)Globals.SBOApplication.Forms.Item(formid);
                    }
                    catch (Exception)
                    {
                        return;
                    }

                    oForm.Visible = true;

                    SAPbouiCOM.DataTable oDt = oForm.DataSources.DataTables.Item("dt");

                    // The data table gets its one row only on the first load; Validate always
                    // writes to row 0 and relies on it.
                    oDt.Rows.Add(1);
                }
                catch (Exception e)
                {
                    // Write the error to the log file.
                    Globals.LogError(e, true);
                }
            }
        }

        /// <summary>
        /// Manage the events while
        /// the form is opened.
        /// </summary>
        /// <param name="FormUID">ID of the Form</param>
        /// <param name="pVal">ItemEvent</param>
        /// <param name="BubbleEvent">Bubble Event</param>
        public void Main_Events(string FormUID, ref SAPbouiCOM.ItemEvent pVal, ref bool BubbleEvent)
        {
            try
            {
                switch (pVal.EventType)
                {
                    case SAPbouiCOM.BoEventTypes.et_ITEM_PRESSED:
                        Event_ItemPressed(FormUID, ref pVal, ref BubbleEvent);
                        break;
                }
            }
            catch (Exception e)
            {
                // Write the error to the log file.
                Globals.LogError(e, true);
            }
        }

        /// <summary>
        /// Manage the events while
        /// the form is opened.
        /// Call this method from the 
        /// Main_Events method.
        /// </summary>
        /// <param name="FormUID">ID of the Form</param>
        /// <param name="pVal">ItemEvent</param>
        /// <param name="BubbleEvent">Bubble Event</param>
        private void Event_ItemPressed(String FormUID, ref SAPbouiCOM.ItemEvent pVal, ref bool BubbleEvent)
        {
            try
            {
                switch (pVal.ItemUID)
                {
                    case "btnDo":
                        // Only the after-action pass reaches the break; the button has no handling
                        // yet beyond that.
                        if (pVal.BeforeAction)
                            return;

                        break;
                }
            }
            catch (Exception e)
            {
                // Write the error to the log file.
                Globals.LogError(e, true);
            }
        }

        public bool Validate(AddressResolutionModel res)
        {
            SAPbouiCOM.Form oForm = null;
            SAPbouiCOM.DataTable oDt = null;

            try
            {
                //Open form
                OpenForm();

                //set the form
                oForm = Globals.SBOApplication.Forms.Item(formid);
                oDt = oForm.DataSources.DataTables.Item("dt");
            }
            catch (Exception e)
            {
                //display the error on the status bar.
                Globals.LogError(e, true);
                // False here means the dialog could not be shown, which the caller cannot tell
                // apart from the user answering No.
                return false;
            }

            try
            {
                // Only the first validated address is shown; an empty list throws here and the
                // method returns false.
                var va = res.validatedAddresses[0];

                // Each field is read with ToString(); line2 and line3 may be absent and are written
                // empty, while a null coordinate throws and ends in the catch below with false.
                oDt.SetValue("line1", 0, va.line1.ToString());
                oDt.SetValue("line2", 0, va.line2?.ToString() ?? "");
                oDt.SetValue("line3", 0, va.line3?.ToString() ?? "");
                oDt.SetValue("zip", 0, va.postalCode.ToString());
                oDt.SetValue("city", 0, va.city.ToString());
                oDt.SetValue("region", 0, va.region.ToString());
                oDt.SetValue("country", 0, va.country.ToString());
                oDt.SetValue("lat", 0, va.latitude.ToString());
                oDt.SetValue("lon", 0, va.longitude.ToString());

                // Button 1 ("Yes") is the default; any other answer, including closing the box,
                // counts as rejecting the address.
                int r = Globals.SBOApplication.MessageBox("Set validated address?", 1, "Yes", "No", "");
                if (r == 1)
                    return true;
                else
                    return false;
            }
            catch (Exception e)
            {
                //display the error on the status bar.
                Globals.LogError(e, true);
                return false;
            }
            finally
            {
                // Runs on every exit from the try, including the MessageBox answer, so the dialog
                // never stays open after Validate returns.
                oForm.Close();
            }



        }
    }
}
