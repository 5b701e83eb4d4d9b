/*
 * Routes SAP Business One UI events to the add-in's handlers. The application event handler ends
 * the process when SAP shuts down, the company changes or the language changes. Menu, item and
 * form-data events are sent to a handler chosen by menu UID or form type. Each handler sets
 * bubbleEvent to true before routing, so SAP keeps its normal processing unless a handler clears
 * the flag. Exceptions are caught and passed to Globals.LogError under the event's name. The
 * freight form is stored in Globals when it loads.
 */
using System;
using System.Xml.Xsl;

using SAPbouiCOM;
using SAPbobsCOM;

using log4net;

using Valrabex.AvataxLogic.FormHandlers;
using Valrabex.AvataxLogic;

namespace Valrabex.AvataxLogic
{
    public static class SBOApplicationEventHandler
    {
        /// <summary>
        /// Each of the three checked event types ends the process with exit code 0. Any other
        /// application event returns without doing anything.
        /// </summary>
        public static void AppEvent(BoAppEventTypes EventType)
        {
            if (EventType == BoAppEventTypes.aet_ShutDown)
            {
                System.Environment.Exit(0);
            }

            if (EventType == BoAppEventTypes.aet_CompanyChanged)
            {
                System.Environment.Exit(0);
            }

            if (EventType == BoAppEventTypes.aet_LanguageChanged)
            {
                System.Environment.Exit(0);
            }
        }

        public static void MenuEvent(ref MenuEvent menuEvent, out bool bubbleEvent)
        {
            bubbleEvent = true;

            // If a handler throws, the exception is logged and bubbleEvent keeps the last value
            // assigned to it.
            try
            {
                switch (menuEvent.MenuUID)
                {
                    // Only the settings menu UID is handled. Every other menu passes through with
                    // bubbleEvent still true.
                    case "VALRABEX_ATX_SLSETT":
                    {
                        FH_ServiceLayerSettings.MenuEvent(ref menuEvent, out bubbleEvent);
                    }
                    break;
                }
            }
            catch (Exception ex)
            {
                Globals.LogError("MenuEvent", ex, true);
            }
        }

        public static void ItemEvent(string formUID, ref ItemEvent itemEvent, out bool bubbleEvent)
        {
            bubbleEvent = true;

            try
            {
                // The sales document form types share SAPFormEvents.ItemEvent. It takes
                // bubbleEvent by ref, so it starts from the true default and may clear it.
                switch (itemEvent.FormTypeEx)
                {
                    case "133":         //Invoice
                    case "60090":
                    case "60091":
                    case "139":         //Order
                    case "140":
                    case "149":         //quote
                    case "179":         // AR Credit Memo
                    case "180":
                    case "65300":       //down payment 
                    case "234234567":   //banner
                        {
                            SAPFormEvents.ItemEvent(formUID, ref itemEvent, ref bubbleEvent);
                        }
                        break;
                    case "VALRABEX_ATX_SLSETT":
                    {
                        FH_ServiceLayerSettings.ItemEvent(formUID, ref itemEvent, out bubbleEvent);
                    }
                    break;
                    case "3007":        //Freight window, opened by item "91" of a sales form
                        // This runs only after SAP has finished loading the freight form, so the
                        // form can be fetched by its UID.
                        if (itemEvent.EventType == BoEventTypes.et_FORM_LOAD && !itemEvent.BeforeAction)
                        {
                            // The form is kept in Globals.FreightForm so it can be reached outside
                            // this event. When FreightWindowHide is set, the form is hidden as
                            // soon as it loads.
                            Globals.FreightForm = Globals.SBOApplication.Forms.Item(formUID);
                            if (Globals.FreightWindowHide) Globals.FreightForm.Visible = false;
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                Globals.LogError("ItemEvent", ex, true);
            }
        }

        public static void RightClickEvent(ref ContextMenuInfo eventInfo, out bool bubbleEvent)
        {
            bubbleEvent = true;

            try
            {
            }
            catch (Exception ex)
            {
                Globals.LogError("RightClickEvent", ex, true);
            }
        }

        public static void FormDataEvent(ref BusinessObjectInfo bo, out bool bubbleEvent)
        {
            bubbleEvent = true;

            try
            {
                // The same sales form types as in ItemEvent are routed here, listed in a different
                // order.
                switch (bo.FormTypeEx)
                {
                    case "139":         //Order
                    case "149":         //quote
                    case "140":         //Delivery
                    case "180":         //Return
                    case "133":         //A/R Invoice
                    case "60090":
                    case "60091":
                    case "179":   //Credit Memo A/R
                    case "65300":       //Down Payment
                    case "234234567": //banner
                    { 
                            // SAPFormEvents.FormDataEvent takes bubbleEvent as an out parameter,
                            // so it must assign the flag itself instead of relying on the true
                            // default.
                            SAPFormEvents.FormDataEvent(ref bo, out bubbleEvent);
                    }
                   
                    break;
                    case "VALRABEX_ATX_SLSETT":
                    {
                        FH_ServiceLayerSettings.FormDataEvent(ref bo, out bubbleEvent);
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
