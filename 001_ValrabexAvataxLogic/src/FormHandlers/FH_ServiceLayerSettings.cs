/*
 * Handles SAP Business One UI events for the Service Layer settings form. MenuEvent first checks
 * the user's permission and a minimum company version. It then shows the form if it is already
 * open; otherwise it loads the form from its XML definition, binds it to the settings record with
 * Code 1 and shows it. ItemEvent passes item presses to a handler whose only case, btnTest, logs
 * in to the Service Layer with the stored settings and reports the result on the status bar.
 * FormDataEvent reloads AvataxSettings after the form's data has loaded successfully.
 */
using Valrabex.AvataxLogic.Models;
using Valrabex.ServiceLayer;
using Valrabex.ServiceLayer.Models;
using SAPbouiCOM;
using System;

namespace Valrabex.AvataxLogic.FormHandlers
{
    public class FH_ServiceLayerSettings
    {
        /// <summary>
        /// Used both to find an already open instance and to fetch the form after its XML is
        /// loaded, so it has to be the id that XML creates.
        /// </summary>
        public const string formid = "VALRABEX_ATX_SLSETT";

        public static void MenuEvent(ref MenuEvent menuEvent, out bool bubbleEvent)
        {
            bubbleEvent = true;

            // The work runs only after the client has handled the menu click, and bubbleEvent
            // stays true, so the click is never cancelled.
            if (menuEvent.BeforeAction) return;

            Form oForm;
            try
            {
                if (!Data.CheckUserHasPermission("AvataxSettings"))
                {
                    Globals.SBOApplication.StatusBar.SetText("You don't have authorization for changing Avatax settings", BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Error);
                    return;
                }
                // The version is compared as one integer; the message reads 1000140 as 10.00.140,
                // and any lower value stops here.
                if (Globals.SBOCompany.Version < 1000140)
                {
                    Globals.SBOApplication.StatusBar.SetText($"Service Layer feature available starting on SAP v10.00.140. Not available for your SAP version: {Globals.SBOCompany.Version}", BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Error);
                    return;
                }

                // Forms.Item throws when the form is not open, which sends control to the catch
                // block that builds it.
                oForm = Globals.SBOApplication.Forms.Item(formid);
                oForm.Visible = true;
            }
            catch
            {
                try
                {
                    Globals.LoadXmlObject("VALRABEX_AvaTaxServiceLayerSettings");

                    try
                    {
                        oForm = Globals.SBOApplication.Forms.Item(formid);
                    }
                    catch (Exception ex)
                    {
                        // If the form still cannot be found after loading, the event ends quietly
                        // and nothing is logged.
                        return;
                    }

                    Condition oCondition;
                    Conditions oConditions = new Conditions();

                    // A single condition restricts the settings table's data source to the record
                    // whose Code is 1.
                    oCondition = oConditions.Add();
                    oCondition.Alias = "Code";
                    oCondition.CondVal = "1";
                    oCondition.Operation = BoConditionOperation.co_EQUAL;
                    oForm.DataSources.DBDataSources.Item("@VALRABEX_ATX_SLSETT").Query(oConditions);

                    oForm.Visible = true;
                }
                catch (Exception ex)
                {
                    Globals.LogError("MenuEvent", ex, true);
                }
            }
        }

        public static void ItemEvent(string formUID, ref ItemEvent itemEvent, out bool bubbleEvent)
        {
            bubbleEvent = true;

            try
            {
                switch (itemEvent.EventType)
                {
                    case BoEventTypes.et_ITEM_PRESSED:
                        EventItemPressed(formUID, ref itemEvent, out bubbleEvent);
                        break;
                }
            }
            catch (Exception ex)
            {
                Globals.LogError("ItemEvent", ex, true);
            }
        }

        private static void EventItemPressed(string formUID, ref ItemEvent itemEvent, out bool bubbleEvent)
        {
            bubbleEvent = true;
            try
            {
                // The button is acted on only after the client has processed the press.
                if (itemEvent.BeforeAction) return;

                Form oForm = Globals.SBOApplication.Forms.Item(formUID);

                switch (itemEvent.ItemUID)
                {
                    case "btnTest":
                        LoginReq loginReq = new LoginReq();
                        // The login uses the current company database and the user name and
                        // password held in AvataxSettings, not values read directly from the
                        // form's fields.
                        loginReq.CompanyDB = Globals.SAPCompanyDB;
                        loginReq.Password = AvataxSettings.ServiceLayerSett.Password;
                        loginReq.UserName = AvataxSettings.ServiceLayerSett.UserName;
                        // Reading Result blocks this event handler until the connection attempt
                        // finishes.
                        Valrabex.Common.FunctionResult res = Valrabex.ServiceLayer.Methods.GetConnection(AvataxSettings.ServiceLayerSett, Globals.serviceLayerSession, loginReq).Result;
                        if (!res.succeed)
                        {
                            Globals.SBOApplication.StatusBar.SetText("Error. " + res.error, BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Error);
                            return;
                        }

                        Globals.SBOApplication.StatusBar.SetText("Service Layer Connection Succeed", BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Success);

                        break;
                }
            }
            catch (Exception ex)
            {
                Globals.LogError("EventItemPressed", ex, true);
            }
        }

        public static void FormDataEvent(ref BusinessObjectInfo bo, out bool bubbleEvent)
        {
            bubbleEvent = true;

            try
            {
                switch (bo.EventType)
                {
                    case BoEventTypes.et_FORM_DATA_LOAD:
                        // The static settings are reloaded only after a load has finished and
                        // succeeded.
                        if (!bo.BeforeAction && bo.ActionSuccess)
                        {
                            AvataxSettings.Load();
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                Globals.LogError("FormDataEvent", ex, true);
            }
        }
    }
}
