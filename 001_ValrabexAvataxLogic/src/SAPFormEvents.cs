/*
 * Routes SAP Business One UI events for a fixed set of document form types into the tax add-on.
 * ItemEvent dispatches by event type. After a form loads, UIModifyMarketingDocuments injects extra
 * buttons, labels and a price-list combo from an XML resource, and CheckCompanyCode fills the
 * atxComCod field. Choosing or validating a business partner refreshes that same field, and button
 * presses run tax calculation, tax preview, address validation or the pre-add checks.
 * FormDataEvent handles add and update of document data in ExternalTax mode, while
 * CheckMustCalculate decides whether tax is due and caches the user's answer on the form in the
 * atxAutoCal user data source.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Xml;
using Valrabex.AvataxLogic.Properties;
using Valrabex.Common;
using SAPbobsCOM;
using SAPbouiCOM;
using Application = SAPbouiCOM.Application;
using ItemEvent = SAPbouiCOM.ItemEvent;

namespace Valrabex.AvataxLogic
{
    /// <summary>
    /// Holds no state apart from CompanyCode; every handler reads AvataxSettings and
    /// Globals.SBOApplication at the moment each event arrives, so behaviour follows whatever those
    /// hold then.
    /// </summary>
    public static class SAPFormEvents
    {
        // 20200917 set the company code
        public static string CompanyCode = "";
        /// <summary>
        /// Entry point for item events; only four event types are dispatched and all others pass
        /// through untouched. Any exception that escapes a handler is logged here and not rethrown,
        /// so it never reaches the caller.
        /// </summary>
        public static void ItemEvent(string formUID, ref ItemEvent itemEvent, ref bool bubbleEvent)
        {
            try
            {
                switch (itemEvent.EventType)
                {
                    case BoEventTypes.et_FORM_LOAD:
                        Event_FormLoad(formUID, ref itemEvent, ref bubbleEvent);
                        break;
                    case BoEventTypes.et_ITEM_PRESSED:
                        Event_ItemPressed(formUID, ref itemEvent, ref bubbleEvent);
                        break;
                    case BoEventTypes.et_CHOOSE_FROM_LIST:
                        // The chooser and validate handlers take bubbleEvent as out and set it to
                        // true before doing anything else, so these two events are never blocked.
                        EventChooseFromList(formUID, ref itemEvent, out bubbleEvent);
                        break;
                    case BoEventTypes.et_VALIDATE:
                        EventValidate(formUID, ref itemEvent, out bubbleEvent);
                        break;
                }
            }
            catch (Exception ex)
            {
                Globals.LogError(ex);
            }
        }

        /// <summary>
        /// Refreshes atxComCod after the partner code item validates successfully in the after
        /// phase of a non-inner event. It always lets the event continue.
        /// </summary>
        public static void EventValidate(string formUID, ref ItemEvent itemEvent, out bool bubbleEvent)
        {
            bubbleEvent = true;

            // The form lookup sits outside the try, so a failure here is logged by ItemEvent
            // instead of by this method.
            var f = Globals.SBOApplication.Forms.Item(formUID);

            try
            {
                // 54 = bp cardcode
                if (itemEvent.ItemUID == "54" 
                    // 20201006 only after and after validate
                    && itemEvent.ActionSuccess
                    && !itemEvent.BeforeAction
                    && !itemEvent.InnerEvent)
                {
                    // The item lookup and cast throw if the form has no atxComCod item; that is
                    // caught and logged below.
                    var taxField = (EditText)f.Items.Item("atxComCod").Specific; 
                    // An empty company code on this form's partner clears the field.
                    var cardCode = f.DataSources.DBDataSources.Item(Data.SapFormGetMainDatatable(f.TypeEx)).GetValue("CardCode", 0).Trim();
                    // The code is read from the partner record named by CardCode in row 0 of the
                    // form's main table, not from the typed text. With UseCompanyCodeFromUDF off
                    // the field is emptied, and a null lookup result also becomes empty text.
                    taxField.Value = AvataxSettings.UseCompanyCodeFromUDF ? (Data.BpGetField("U_VALRABEX_ATCOMCOD", cardCode) ?? "") : "";
                    return;
                }

            }
            catch (Exception ex)
            {
                Globals.LogError("EventValidate", ex);
            }
        }

        /// <summary>
        /// Handles the partner chooser lists 2 and 3 after a successful selection and copies the
        /// chosen partner's U_VALRABEX_ATCOMCOD value into atxComCod after a delay. It never blocks
        /// the event.
        /// </summary>
        private static void EventChooseFromList(string formUID, ref ItemEvent itemEvent, out bool bubbleEvent)
        {
            bubbleEvent = true;
            var form = Globals.SBOApplication.Forms.Item(formUID);
            string cardCode = "";

            try
            {
                // 20200917 Get Company COde from OCRD UDF
                var cfli = (IChooseFromListEvent)itemEvent;
                var cfl = form.ChooseFromLists.Item(cfli.ChooseFromListUID);
                // Only the after phase of a successful choice is handled; the before phase passes
                // through untouched.
                if (!itemEvent.BeforeAction && itemEvent.ActionSuccess)
                {
                    if (cfli.ChooseFromListUID == "2" || cfli.ChooseFromListUID == "3")
                    {
                        // SelectedObjects is a data table of the chosen rows; only row 0 is read,
                        // so with a multi-row choice the first partner wins.
                        var dt = cfli.SelectedObjects;
                        if (dt == null) return;
                        try
                        {
                            // If the CardCode column can't be read the exception is swallowed and
                            // cardCode stays empty, which skips the rest.
                            cardCode = dt.GetValue("CardCode", 0).ToString();
                        }
                        catch (Exception)
                        {
                            Debug.WriteLine("here");
                        }
                        if (!string.IsNullOrEmpty(cardCode))
                        {                            
                            if (AvataxSettings.UseCompanyCodeFromUDF)
                            {
                                try
                                {
                                    // The value goes into the static CompanyCode field, which is
                                    // shared by all forms, so SetCompany writes whatever the most
                                    // recent choice stored there.
                                    CompanyCode = dt.GetValue("U_VALRABEX_ATCOMCOD", 0).ToString();
                                    // With the period set to Infinite the timer fires once, 500 ms
                                    // later, on a thread-pool thread, so the write happens after
                                    // this handler has returned. Errors reading the UDF column are
                                    // swallowed just below and leave the field untouched.
                                    var timer = new Timer(_ => SetCompany(form, CompanyCode), null, 500, System.Threading.Timeout.Infinite);
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Globals.LogError("EventChooseFromList", ex);
            }
        }
        /// <summary>
        /// Callback for the chooser timer: writes the shared CompanyCode into atxComCod through
        /// both Value and String, and logs any failure instead of throwing on the timer thread.
        /// </summary>
        static void SetCompany(Form form, string company)
        {
            try
            {
                var taxField = (EditText)form.Items.Item("atxComCod").Specific;
                taxField.Value = CompanyCode;
                taxField.String = CompanyCode;
            }
            catch (Exception ex)
            {
                Globals.LogError("SetCompany", ex);
            }
        }
        /// <summary>
        /// After a listed form type finishes loading, injects the add-on items, fills the company
        /// code, then clicks item 4, in that order on every such load. The before phase is ignored.
        /// </summary>
        public static void Event_FormLoad(string formUID, ref ItemEvent itemEvent, ref bool bubbleEvent)
        {
            bubbleEvent = true;

            try
            {
                if (!itemEvent.BeforeAction)
                {
                    switch (itemEvent.FormTypeEx)
                    {
                        // Same form types as Event_ItemPressed; a type added to one list and not
                        // the other gets injected items without button handling, or button
                        // handling without the items.
                        case "133":
                        case "60090":
                        case "60091":
                        case "139":
                        case "140":
                        case "149":
                        case "179":
                        case "180":
                        case "65300":
                        case "234234567":
                            UIModifyMarketingDocuments(formUID, ref itemEvent, ref bubbleEvent);
                            CheckCompanyCode(formUID, ref itemEvent, ref bubbleEvent);
                            var f = Globals.SBOApplication.Forms.Item(formUID);
                            // Item 4 must exist on every listed form type, or Items.Item throws
                            // and the catch below logs it.
                            f.Items.Item("4").Click();
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                Globals.LogError("Event_FormLoad", ex);
            }
        }

        /// <summary>
        /// Writes the partner's U_VALRABEX_ATCOMCOD value into atxComCod on load. Unlike
        /// EventValidate, an empty or missing value leaves the field as it is rather than clearing
        /// it, and nothing is written when UseCompanyCodeFromUDF is off.
        /// </summary>
        public static void CheckCompanyCode(string formUID, ref ItemEvent itemEvent, ref bool bubbleEvent)
        {
            bubbleEvent = true;
            try
            {
                if (itemEvent.BeforeAction) return;
                // 20200917
                var form = Globals.SBOApplication.Forms.Item(formUID);
                SAPbouiCOM.DBDataSource formMainTable;
                var tableName = Data.SapFormGetMainDatatable(form.TypeEx);
                formMainTable = form.DataSources.DBDataSources.Item(tableName);
                // CardCode comes from row 0 of the form's main table, whose name
                // Data.SapFormGetMainDatatable maps from the form type.
                string newCardCode = formMainTable.GetValue("CardCode", 0);
                try
                {
                    // Lookup and write failures are swallowed by the inner catches, so they are
                    // not logged.
                    var value = Data.BpGetField("U_VALRABEX_ATCOMCOD", newCardCode);
                    if (!string.IsNullOrEmpty(value))
                    {
                        if (AvataxSettings.UseCompanyCodeFromUDF)
                        {
                            // 20201014 we should always write this to the screen, otherwise we dont know what it was if the client changes it
                            try
                            {
                                var taxField = (EditText)form.Items.Item("atxComCod").Specific;
                                taxField.Value = value;
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }

            }
            catch (Exception ex)
            {
                Globals.LogError("CheckCompanyCode", ex);
            }
        }

        /// <summary>
        /// Builds an XML batch-action document from the SysSalesDocElements resource, repositions
        /// its items relative to existing items on this form, and applies it with LoadBatchActions.
        /// Positions come from live item geometry, so the form must already be loaded; the before
        /// phase is skipped.
        /// </summary>
        public static void UIModifyMarketingDocuments(string formUID, ref ItemEvent itemEvent, ref bool bubbleEvent)
        {
            bubbleEvent = true;

            try
            {
                // 2022.12.14.
                // From here the form is "UIUpdated"
                // The BatchActions load the UI changes now!
                //
                if (itemEvent.BeforeAction) return;
                Form form = Globals.SBOApplication.Forms.Item(formUID);
                // Load the XML for the form...
                var xmlFormItem = new XmlDocument();

                // The resource text uses a [dbtable] placeholder; every occurrence becomes the
                // form's main table name before parsing, so the XML refers to this form's table.
                var formXml = Resources.ResourceManager.GetObject("SysSalesDocElements").ToString();
                var tableName = Data.SapFormGetMainDatatable(form.TypeEx);
                formXml = formXml.Replace("[dbtable]", tableName);
                xmlFormItem.LoadXml(formXml);

                // Change the UID to be what we want it to be
                var rootNode = xmlFormItem.SelectSingleNode("//*[local-name()='form']");
                // Setting uid and FormType makes the batch actions act on this open form; the root
                // node must carry both attributes or this throws.
                rootNode.Attributes["uid"].InnerText = formUID;
                rootNode.Attributes["FormType"].InnerText = form.TypeEx;

                // Change the X and Y values for the buttons to what we want them to be.
                // Calc Tax button
                rootNode = xmlFormItem.SelectSingleNode("//*[@uid = 'btnCalcTax']");
                // 20200917 custom positions
                int itemPosLeft = form.Items.Item(AvataxSettings.BtnCalTaxLeftOf).Left + form.Items.Item(AvataxSettings.BtnCalTaxLeftOf).Width + AvataxSettings.BtnCalTaxLeftDistance;
                // Worked example: if the anchor item has Left 100 and Width 65 and the distance is
                // 5, btnCalcTax goes at 170, btnPrevTax at 275 and AisValAdd at 380, each step
                // being a fixed 105.
                rootNode.Attributes["linkto"].InnerText = AvataxSettings.BtnCalTaxLeftOf;
                rootNode.Attributes["left"].InnerText = itemPosLeft.ToString();
                // itemPosLeft now points at the next button's slot, and each later button reads it
                // in turn.
                itemPosLeft += 105;
                // The tax buttons share this top, while AisValAdd takes the top of item 1 instead.
                int itemPosTop = (form.Items.Item(AvataxSettings.BtnCalTaxTopLike).Top + AvataxSettings.BtnCalTaxTopDistance);
                rootNode.Attributes["top"].InnerText = itemPosTop.ToString();

                if(AvataxSettings.AvataxMode == AvataxSettings.AvataxModeType.ExternalTax)
                {
                    //offline sales doc, not drafts
                    if((form.TypeEx != "139" && form.TypeEx != "149" && form.TypeEx != "234234567" && form.TypeEx != "65300") && !SapReadFormFunctions.FormIsDraft(form))
                    {
                        rootNode = xmlFormItem.SelectSingleNode("//*[@uid = 'btnCalcTax']");
                        rootNode.ParentNode.RemoveChild(rootNode);
                        itemPosLeft -= 105;
                    }
                }

                //Preview Tax Button
                rootNode = xmlFormItem.SelectSingleNode("//*[@uid = 'btnPrevTax']");
                rootNode.Attributes["left"].InnerText = itemPosLeft.ToString();
                itemPosLeft += 105;
                rootNode.Attributes["top"].InnerText = itemPosTop.ToString();

                // A hidden preview button still keeps its slot, because itemPosLeft was already
                // advanced past it.
                if (AvataxSettings.HidePreviewTax) rootNode.Attributes["visible"].InnerText = "0";

                //AIS Button
                if (AvataxSettings.UseAISadd)
                {
                    rootNode = xmlFormItem.SelectSingleNode("//*[@uid = 'AisValAdd']");
                    rootNode.Attributes["left"].InnerText = itemPosLeft.ToString();
                    itemPosLeft += 135;
                    rootNode.Attributes["top"].InnerText = form.Items.Item("1").Top.ToString();
                }
                else
                {
                    // When disabled the node is removed from the XML, so the address button is
                    // never created on the form.
                    rootNode = xmlFormItem.SelectSingleNode("//*[@uid = 'AisValAdd']");
                    rootNode.ParentNode.RemoveChild(rootNode);
                }

                // Tax labels
                if (!AvataxSettings.DisplayTaxLabel)
                {
                    // Both tax label items stay in the XML but are loaded invisible.
                    rootNode = xmlFormItem.SelectSingleNode("//*[@uid = 'txtAvatax']");
                    rootNode.Attributes["visible"].InnerText = "0";
                    rootNode = xmlFormItem.SelectSingleNode("//*[@uid = 'lblAvatax']");
                    rootNode.Attributes["visible"].InnerText = "0";
                }
                else
                {
                    rootNode = xmlFormItem.SelectSingleNode("//*[@uid = 'lblAvatax']");

                    // The anchors default to item 230 when the settings are blank, while the
                    // offsets always come from the settings.
                    var salesTaxLeftOf = "230";
                    var salesTaxTopLike = "230";
                    var salesTaxX = AvataxSettings.SalesTaxLeftDistance;
                    var salesTaxY = AvataxSettings.SalesTaxTopDistance;
                    if (!string.IsNullOrEmpty(AvataxSettings.SalesTaxLeftOf)) salesTaxLeftOf = AvataxSettings.SalesTaxLeftOf;
                    if (!string.IsNullOrEmpty(AvataxSettings.SalesTaxTopLike)) salesTaxTopLike = AvataxSettings.SalesTaxTopLike;

                    // Label position is the anchor's Left plus X and the TopLike item's Top plus
                    // Y; for example Left 400, X 10, Top 200, Y 20 gives 410 and 220.
                    rootNode.Attributes["left"].InnerText = ((form.Items.Item(salesTaxLeftOf).Left) + salesTaxX).ToString();
                    rootNode.Attributes["top"].InnerText = ((form.Items.Item(salesTaxTopLike).Top) + salesTaxY).ToString(); ;

                    rootNode = xmlFormItem.SelectSingleNode("//*[@uid = 'txtAvatax']");

                    var txtItem = form.Items.Item(salesTaxLeftOf);

                    // When the anchor has a LinkTo item, the text box copies that linked item's
                    // left and width and uses its top plus Y; otherwise it sits 123 right of the
                    // label, shares the label's top and keeps the template width.
                    if (!string.IsNullOrEmpty(txtItem.LinkTo))
                    {
                        //20200917 this exactly where the label is, note that width is the tax widht
                        txtItem = form.Items.Item(txtItem.LinkTo);
                        rootNode.Attributes["left"].InnerText = txtItem.Left.ToString();
                        rootNode.Attributes["top"].InnerText = (txtItem.Top + salesTaxY).ToString(); ;
                        rootNode.Attributes["width"].InnerText = txtItem.Width.ToString();

                    }
                    else
                    {
                        rootNode.Attributes["left"].InnerText = ((form.Items.Item(salesTaxLeftOf).Left) + salesTaxX + 123).ToString();
                        rootNode.Attributes["top"].InnerText = ((form.Items.Item(salesTaxTopLike).Top) + salesTaxY).ToString(); ;
                        // use default width N3 length
                    }
                }

                //Freight Label

                //There is no freight box in AP document
                if (!AvataxSettings.FgtBox || form.TypeEx == "65300")
                {
                    // A negative left pushes txtFreight out of the visible area while only the
                    // label is made invisible; this branch also runs for form type 65300 whatever
                    // FgtBox says.
                    rootNode = xmlFormItem.SelectSingleNode("//*[@uid = 'txtFreight']");
                    rootNode.Attributes["left"].InnerText = "-200";
                    rootNode = xmlFormItem.SelectSingleNode("//*[@uid = 'lblFreight']");
                    rootNode.Attributes["visible"].InnerText = "0";
                }
                else
                {
                    rootNode = xmlFormItem.SelectSingleNode("//*[@uid = 'lblFreight']");

                    var freightLeftOf = "230";
                    var freightTopLike = "230";
                    // Freight reuses the sales tax anchors and offsets, so the two rows line up in
                    // one column.
                    var freightX = AvataxSettings.SalesTaxLeftDistance;
                    var freightY = AvataxSettings.SalesTaxTopDistance;
                    // salesY puts the freight row 16 units below the tax row when that row is
                    // shown; in the example above freight gets top 236 instead of 220.
                    var salesY = AvataxSettings.DisplayTaxLabel ? 16 : 0;

                    //Defaults to either Sales Tax Amount Left of, or, AlsoA
                    if (!string.IsNullOrEmpty(AvataxSettings.SalesTaxLeftOf)) freightLeftOf = AvataxSettings.SalesTaxLeftOf;
                    if (!string.IsNullOrEmpty(AvataxSettings.SalesTaxTopLike)) freightTopLike = AvataxSettings.SalesTaxTopLike; //2023.04.04 changed to SalesTaxTopLike was Freight Top Like

                    rootNode.Attributes["left"].InnerText = ((form.Items.Item(freightLeftOf).Left) + freightX).ToString();
                    rootNode.Attributes["top"].InnerText = ((form.Items.Item(freightTopLike).Top) + salesY + freightY).ToString();

                    rootNode = xmlFormItem.SelectSingleNode("//*[@uid = 'txtFreight']");

                    var txtItem = form.Items.Item(freightLeftOf);
                    //Get freight text the same width as the VAT text above it
                    if (!string.IsNullOrEmpty(txtItem.LinkTo))
                    {
                        // Same LinkTo rule as the tax text box, plus the salesY shift.
                        txtItem = form.Items.Item(txtItem.LinkTo);
                        rootNode.Attributes["left"].InnerText = txtItem.Left.ToString();
                        rootNode.Attributes["top"].InnerText = ((txtItem.Top) + salesY + freightY).ToString();
                        rootNode.Attributes["width"].InnerText = txtItem.Width.ToString();

                    }
                    else
                    {
                        rootNode.Attributes["left"].InnerText = ((form.Items.Item(freightLeftOf).Left) + freightX + 123).ToString();
                        rootNode.Attributes["top"].InnerText = ((form.Items.Item(freightTopLike).Top) + salesY + freightY).ToString();
                    }
                }

                //Price list combo box
                if (AvataxSettings.HidePriceListSelection)
                {
                    rootNode = xmlFormItem.SelectSingleNode("//*[@uid = 'cmbTaxPl']");
                    rootNode.Attributes["visible"].InnerText = "0";
                    rootNode = xmlFormItem.SelectSingleNode("//*[@uid = 'lblTaxPl']");
                    rootNode.Attributes["visible"].InnerText = "0";
                }
                else
                { 
                    // Each anchor setting is optional: a blank left anchor keeps the template's
                    // left values, and a blank top anchor keeps its top values.
                    if (!string.IsNullOrEmpty(AvataxSettings.TaxPriceListLeftOf))
                    {
                        rootNode = xmlFormItem.SelectSingleNode("//*[@uid = 'lblTaxPl']");
                        // The label sits at the anchor's Left plus the distance and the combo 80
                        // to its right; itemPosLeft is reused here and no longer holds a button
                        // slot.
                        itemPosLeft = form.Items.Item(AvataxSettings.TaxPriceListLeftOf).Left + AvataxSettings.TaxPriceListLeftDistance;
                        rootNode.Attributes["left"].InnerText = itemPosLeft.ToString();
                        rootNode = xmlFormItem.SelectSingleNode("//*[@uid = 'cmbTaxPl']");
                        itemPosLeft += 80;
                        rootNode.Attributes["left"].InnerText = itemPosLeft.ToString();
                        rootNode.Attributes["linkto"].InnerText = AvataxSettings.TaxPriceListLeftOf;
                        
                    }
                    if (!string.IsNullOrEmpty(AvataxSettings.TaxPriceListTopLike))
                    {
                        rootNode = xmlFormItem.SelectSingleNode("//*[@uid = 'lblTaxPl']");
                        // Label and combo share one top; itemPosTop is overwritten, but nothing
                        // reads it afterwards.
                        itemPosTop = form.Items.Item(AvataxSettings.TaxPriceListTopLike).Top + AvataxSettings.TaxPriceListTopDistance;
                        rootNode.Attributes["top"].InnerText = itemPosTop.ToString();
                        rootNode = xmlFormItem.SelectSingleNode("//*[@uid = 'cmbTaxPl']");
                        rootNode.Attributes["top"].InnerText = itemPosTop.ToString();

                    }
                }

                var formLoader = Globals.SBOApplication;

                    var formLoadString = xmlFormItem.OuterXml.ToString();
                    // LoadBatchActions takes the XML by ref; after it returns, the new items exist
                    // on the form and can be reached through form.Items.
                    formLoader.LoadBatchActions(ref formLoadString);

                    if (!AvataxSettings.HidePriceListSelection)
                    {
                        // fill the combo box
                        // do this after so we can check the additional formitem
                        // it did not work on the xml but it worked like this, maybe selectexclusive should be a setting
                        var comboItemPriceTax = new List<ComboBox>();
                        // ComboFillPriceLists takes a list so one call could fill several combos;
                        // only this one is passed.
                        var comboItemPrice = (ComboBox)form.Items.Item("cmbTaxPl").Specific;
                        comboItemPriceTax.Add(comboItemPrice);
                        ComboData.ComboFillPriceLists(comboItemPriceTax);
                        // Price list default
                        // by default it will select whatever is there, so we will never save it
                        comboItemPrice.SelectExclusive("D", BoSearchKey.psk_Index);
                    }

                tableName = Data.SapFormGetMainDatatable(form.TypeEx);
                // end 2022.12.14.

            }
            catch (Exception ex)
            {
                Globals.LogError("UIModifyMarketingDocuments", ex);
            }
        }

        /// <summary>
        /// Dispatches button presses on the same form types handled at load; both phases arrive
        /// here, and each branch of ItemPressedMarketingDocs picks its own phase.
        /// </summary>
        public static void Event_ItemPressed(string formUID, ref ItemEvent itemEvent, ref bool bubbleEvent)
        {
            // By Default, there's no ES or Event Filter for SBO. Therefore it always comes to this event
            bubbleEvent = true;
            try
            {
                switch (itemEvent.FormTypeEx)
                {
                    case "133":
                    case "60090":
                    case "60091":
                    case "139":
                    case "140":
                    case "149":
                    case "179":
                    case "180":
                    case "65300":
                    case "234234567":
                        ItemPressedMarketingDocs(formUID, ref itemEvent, ref bubbleEvent);
                        break;
                }
            }
            catch (Exception ex)
            {
                Globals.LogError("Event_ItemPressed", ex);
            }
        }


        /// <summary>
        /// Runs the add-on's action for the pressed item. Outside ExternalTax mode it first copies
        /// Globals.VisualCalculationBubbleEvent into bubbleEvent and resets the flag to true, so a
        /// false value placed there cancels exactly one press and is then cleared. In ExternalTax
        /// mode bubbleEvent keeps what the caller set unless AddButtonExternalTax changes it.
        /// </summary>
        public static void ItemPressedMarketingDocs(string formUID, ref ItemEvent itemEvent, ref bool bubbleEvent)
        {
            try
            {
                if (AvataxSettings.AvataxMode != AvataxSettings.AvataxModeType.ExternalTax)
                {
                    // We need this to be compatible with SAP, because there are some functions in SAP that might rely on whether the LINE_ID exists or not...
                    // I think repricing uses this, since the SBO engine does the calculation, it needs to know that the tax in the line is valid and it should not
                    // recalculate it again.

                    bubbleEvent = Globals.VisualCalculationBubbleEvent;
                    Globals.VisualCalculationBubbleEvent = true;
                }

                switch (itemEvent.ItemUID)
                {
                    case "1":
                       // Item 1 is handled in the before phase so that AddButtonExternalTax can
                       // still cancel the press by setting bubbleEvent to false.
                       if (itemEvent.BeforeAction) 
                            AddButtonExternalTax(formUID, ref itemEvent, ref bubbleEvent);
                        break;
                    // The add-on's own buttons (SysSalesDocElements) act after the press.
                    case "btnCalcTax":
                        if (!itemEvent.BeforeAction)
                        {
                            Form form = Globals.SBOApplication.Forms.Item(formUID);
                            // The Calculate Tax button uses the external tax path in ExternalTax
                            // mode and the visual calculation otherwise, which is also told
                            // whether the document is a cancellation.
                            if (AvataxSettings.AvataxMode == AvataxSettings.AvataxModeType.ExternalTax)
                                TaxBiz.CalculateForDocument(form, false, false);
                            else
                                VisualBiz.VisualFormTaxCalculateAndSet(form, false, SapReadFormFunctions.FormDocIsCancellation(form), false, false);
                        }
                        break;
                    case "btnPrevTax":
                        if (!itemEvent.BeforeAction)
                        {
                            Form form = Globals.SBOApplication.Forms.Item(formUID);
                            VisualBiz.PreviewFormTaxCalculate(form, SapReadFormFunctions.FormDocIsCancellation(form), false);
                        }
                        break;
                    case "AisValAdd":
                        if (!itemEvent.BeforeAction)
                            AddressValidation.InvokeAvalaraVerifyAddressAIS(Globals.SBOApplication.Forms.Item(formUID));
                        break;
                }
            }
            catch (Exception ex)
            {
                Globals.LogError("ItemPressedMarketingDocs", ex);
            }
        }

        /// <summary>
        /// Runs before item 1 acts, only in ExternalTax mode, on add or update forms other than
        /// 65300 that are not cancellations. For drafts it blocks the save unless no calculation is
        /// needed or TaxBiz.VerifyTaxIsAccurate succeeds. For other documents in add mode that need
        /// calculation, TaxBiz.SaveAsDraft decides bubbleEvent for the listed form types; unlisted
        /// types pass through unchanged.
        /// </summary>
        public static void AddButtonExternalTax(string formUID, ref ItemEvent itemEvent, ref bool bubbleEvent)
        {
            try
            {
                if (AvataxSettings.AvataxMode != AvataxSettings.AvataxModeType.ExternalTax || itemEvent.FormTypeEx == "65300")
                {
                    return;
                }

                Form form = Globals.SBOApplication.Forms.Item(formUID);
                if (form.Mode != BoFormMode.fm_ADD_MODE && form.Mode != BoFormMode.fm_UPDATE_MODE) return;
                // 2022.12.21. we have more stuff here for us to do...
                if (SapReadFormFunctions.FormDocIsCancellation(form)) return;
                if (SapReadFormFunctions.FormIsDraft(form))
                {
                    // CheckMustCalculate may prompt the user here and records the answer on the
                    // form, so later presses don't ask again.
                    if (!CheckMustCalculate(formUID, true))
                    {
                        bubbleEvent = true;
                        return;
                    }

                    // bubbleEvent is set false before verifying, so an exception from the check
                    // leaves the save blocked; the catch below does not reset it.
                    bubbleEvent = false;
                    FunctionResult verifyFr = TaxBiz.VerifyTaxIsAccurate(form);
                    if (!verifyFr.succeed)
                    {
                        //  It's very important that the user is aware that they need to press the recalculate button...
                        //  This is more important than something being logged fatally in the log file for us.
                        Globals.SBOApplication.StatusBar.SetText($"{verifyFr.error}. Recalculate the tax for the document.",
                            BoMessageTime.bmt_Medium,
                            BoStatusBarMessageType.smt_Error);
                        bubbleEvent = false;
                    }
                    else bubbleEvent = true;
                    return;
                }

                // Call for save as draft
                
                if(CheckMustCalculate(formUID, true) 
                    && form.Mode == BoFormMode.fm_ADD_MODE)
                {
                    // Form types outside this list, such as 139 and 149, fall through and the
                    // press continues with bubbleEvent as it was.
                    switch (itemEvent.FormTypeEx)
                    {
                        case "133":
                        case "60090":
                        case "60091":
                        case "140":                        
                        case "179":
                        case "180":
                        case "65300":
                            TaxBiz.SaveAsDraft(form, out bubbleEvent);
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                Globals.LogError("AddButtonExternalTax", ex);
            }
        }

        /// <summary>
        /// Handles form data add and update events in ExternalTax mode; other modes and event types
        /// return with bubbleEvent true. While Globals.DraftCreatingFlag is set the event is
        /// ignored.
        /// </summary>
        public static void FormDataEvent(ref BusinessObjectInfo bo, out bool bubbleEvent)
        {
            bubbleEvent = true;

            try
            {
                var form = Globals.SBOApplication.Forms.Item(bo.FormUID);
                var isCancellation = SapReadFormFunctions.FormDocIsCancellation(form);
                if (AvataxSettings.AvataxMode != AvataxSettings.AvataxModeType.ExternalTax)
                    return;

                if (bo.EventType != SAPbouiCOM.BoEventTypes.et_FORM_DATA_ADD && bo.EventType != SAPbouiCOM.BoEventTypes.et_FORM_DATA_UPDATE)
                    return;

                if (Globals.DraftCreatingFlag)
                    return;

                // These types commit through FormDataEventExternal. Any other type has tax
                // calculated after a successful save when CheckMustCalculate agrees, with the
                // first flag of CalculateForDocument true here and false from the button.
                var externalForms = new List<string>() { "133", "60090", "60091", "65300", "179" };
                if(externalForms.Contains(bo.FormTypeEx))
                    FormDataEventExternal(ref bo, out bubbleEvent);
                else
                {
                    if (!bo.BeforeAction && bo.ActionSuccess)
                        if (CheckMustCalculate(bo.FormUID, true))
                            TaxBiz.CalculateForDocument(form, true, false);
                }
            }
            catch (Exception ex)
            {
                Globals.LogError("FormDataEvent", ex);
            }

        }

        /// <summary>
        /// Commits a saved document's tax through TaxBiz.CalculateAndSaveTax, only after a
        /// successful add or update, and only for down payments when PostARDP is on or for
        /// cancellations and drafts of the other types. A regular saved document of those types
        /// returns without committing. The outcome is shown on the status bar and never blocks the
        /// event.
        /// </summary>
        public static void FormDataEventExternal(ref BusinessObjectInfo bo, out bool bubbleEvent)
        {
            bubbleEvent = true;
            try
            {
                if (bo.BeforeAction || !bo.ActionSuccess)
                    return;

                // 20200918 moved here, causing a conflict

                System.Enum.TryParse(bo.Type, out BoObjectTypes type);

                // type was parsed just above from the text in bo.Type; Enum.TryParse also accepts
                // the numeric form, and if parsing fails type keeps its default and the document
                // is handled as a non-down-payment.
                Form form = Globals.SBOApplication.Forms.Item(bo.FormUID);
                var isCancellation = SapReadFormFunctions.FormDocIsCancellation(form);
                // 20200412 - This filtering HAS to happen here, it is more than necessary.

                
                if(type == BoObjectTypes.oDownPayments)
                {
                    if (!AvataxSettings.PostARDP)
                    {                        
                        return;
                    }
                }
                else 
                {
                    if(!isCancellation && !SapReadFormFunctions.FormIsDraft(form))
                    {
                        return;
                    }
                }

                // ObjectKey is an XML fragment; DocEntry is read from it and converted to int, and
                // a non-numeric value throws and is logged.
                string docEntry = XmlUtils.GetXmlNodeValue(bo.ObjectKey, "DocEntry");
                var fr = TaxBiz.CalculateAndSaveTax(Convert.ToInt32(docEntry), type, true, isCancellation, false, false, false, false, "", true, true);
                if (fr.succeed)
                    Globals.SBOApplication.StatusBar.SetText($"Document committed to Avalara",
                        SAPbouiCOM.BoMessageTime.bmt_Medium,
                        SAPbouiCOM.BoStatusBarMessageType.smt_Success);
                else
                    Globals.SBOApplication.StatusBar.SetText($"Commit document to Avalara: {fr.error}",
                        SAPbouiCOM.BoMessageTime.bmt_Medium,
                        SAPbouiCOM.BoStatusBarMessageType.smt_Error);
            }
            catch (Exception ex)
            {
                Globals.LogError("FormDataEventExternal", ex);
            }
        }

        /// <summary>
        /// Decides whether tax must be calculated for the form. Closed (status C) or non-editable
        /// documents never need it. A cached answer in atxAutoCal comes next: N warns and returns
        /// false, Y returns true at once. Otherwise the per-type AutoCalculate setting applies;
        /// when it is off for the types checked below and promptMsg is set, the user is asked
        /// unless the warning is disabled, and the answer is cached. A nonzero Avatax VAT sum on
        /// the lines then returns false, and any error returns false.
        /// </summary>
        private static bool CheckMustCalculate(string formUID, bool promptMsg)
        {
            bool mustPromptTaxCalculationIsOn = false;
            try
            {
                var form = Globals.SBOApplication.Forms.Item(formUID);
                if (SapReadFormFunctions.ReadDocumentStatus(form) == "C") return false;
                if (!SapReadFormFunctions.DocIsEditable(form)) return false;
                // Check if there's an UserDataSource for prompting whether to calculate taxes.
                // If there's not, that means the user has not decided on whether to calculate the tax
                // The user data source for prompting if added Yes, tax will calculate here.
                string mustCalculate;
                try
                {
                    // Item throws when the data source does not exist yet; the catch creates it as
                    // one-character text with an empty value, meaning no answer so far.
                    mustCalculate = form.DataSources.UserDataSources.Item("atxAutoCal").Value.ToString().Trim();
                }
                catch (Exception)
                {
                    form.DataSources.UserDataSources.Add("atxAutoCal", BoDataType.dt_SHORT_TEXT, 1);
                    form.DataSources.UserDataSources.Item("atxAutoCal").Value = "";
                    mustCalculate = "";
                }

                if (mustCalculate == "N")
                {
                    // if selection no, skip before adding the lines so the user doesnt have to always look for it
                    Globals.SBOApplication.StatusBar.SetText($"Previous response for tax calculation was No. Skipping calculation",
                            SAPbouiCOM.BoMessageTime.bmt_Medium,
                            SAPbouiCOM.BoStatusBarMessageType.smt_Warning);

                    return false;
                }
                else if (mustCalculate == "Y")
                {
                    // A cached Y skips both the settings and the VAT sum check below, so
                    // calculation is requested even if the lines already carry Avatax VAT.
                    return true;
                }
                // Form types not listed here leave mustPromptTaxCalculationIsOn false.
                switch (form.TypeEx)
                {
                    // Sales Orders
                    case "139":
                        mustPromptTaxCalculationIsOn = AvataxSettings.AutoCalculateSalesOrder;
                        break;
                    case "149": //Sales Quote
                        mustPromptTaxCalculationIsOn = AvataxSettings.AutoCalculateSalesQuotation;
                        break;
                    // Sales Deliveries
                    case "140":
                        mustPromptTaxCalculationIsOn = AvataxSettings.AutoCalculateDelivery;
                        break;
                    // Sales Return Request
                    case "234234567":
                        mustPromptTaxCalculationIsOn = AvataxSettings.AutoCalculateReturnRequest;
                        break;
                    // Sales Return
                    case "180":
                        mustPromptTaxCalculationIsOn = AvataxSettings.AutoCalculateReturn;
                        break;
                    // A/R Invoice
                    case "133":
                    case "60090":
                    case "60091":
                        mustPromptTaxCalculationIsOn = AvataxSettings.AutoCalculateARInvoice;
                        break;
                    // A/R Credit Memo
                    case "179":
                        mustPromptTaxCalculationIsOn = AvataxSettings.AutoCalculateARCreditMemo;
                        break;
                    // A/R Downpayment
                    case "65300":
                        mustPromptTaxCalculationIsOn = AvataxSettings.AutoCalculateARDownPayment;
                        break;
                }
                // Only these types prompt; for the others an off setting simply means no
                // calculation.
                if (!mustPromptTaxCalculationIsOn && (form.TypeEx == "133" || form.TypeEx == "179" || form.TypeEx == "60090" || form.TypeEx == "60091" || form.TypeEx == "65300")) // only for A/R + A\P downpayments
                {
                    if (promptMsg)
                    {
                        if (!AvataxSettings.AutoCalculationOffDisableWarning)
                        {
                            // MessageBox returns the 1-based index of the pressed button, so 1 is
                            // Yes; the answer is stored so later calls on this form don't ask
                            // again.
                            if (Globals.SBOApplication.MessageBox("Avalara tax calculation is disabled for this mandatory document. Do you want to calculate taxes?", 1, "Yes", "No", "") == 1)
                            {
                                mustPromptTaxCalculationIsOn = true;
                                form.DataSources.UserDataSources.Item("atxAutoCal").Value = "Y";
                            }
                            else
                            {
                                mustPromptTaxCalculationIsOn = false;
                                form.DataSources.UserDataSources.Item("atxAutoCal").Value = "N";
                            }
                        }
                    }
                }
                // A nonzero Avatax VAT sum returns false even after the user answered Yes just
                // above, though the stored Y makes the next call return true before reaching this
                // check.
                if (SapReadFormFunctions.ReadDocumentLinesAvataxVatSum(form) != 0) return false;
                
                return mustPromptTaxCalculationIsOn;
            }
            catch (Exception ex)
            {
                Globals.LogError("CheckMustCalculate", ex);
                return false;
            }
        }
    }
}
