// Stand-in for the ERP's UI API (SAPbouiCOM): the host side, what a driver does as the user of the client.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SAPbouiCOM
{
    /// <summary>
    /// Acts as the user: opens forms, types, chooses, clicks. Each action raises the events the
    /// client raises (before and after, honouring BubbleEvent = false).
    /// </summary>
    public class Host
    {
        private readonly Application app;

        internal Host(Application app)
        {
            this.app = app;
        }

        /// <summary>Opens a sales document form: new (docEntry 0) or with a stored document.</summary>
        public Form OpenForm(string formType, int docEntry = 0)
        {
            return DocumentForms.Open(app, formType, docEntry, false);
        }

        /// <summary>Opens a stored draft in its document form.</summary>
        public Form OpenDraft(int docEntry)
        {
            return DocumentForms.Open(app, null, docEntry, true);
        }

        /// <summary>Opens the user-fields side form of a document form (type -type, same type count).</summary>
        public Form OpenUserFieldsForm(Form documentForm)
        {
            return DocumentForms.OpenUserFields(documentForm);
        }

        /// <summary>
        /// Opens an ERP address form: "62" (first address of a partner), "134" (partner master,
        /// its addresses) or "13000000" (warehouse master) for a card or warehouse code.
        /// </summary>
        public Form OpenAddressForm(string formType, string code)
        {
            return AddressForms.Open(app, formType, code);
        }

        /// <summary>Types a value into an edit text or picks a value of a combo box (et_VALIDATE / et_COMBO_SELECT).</summary>
        public void SetValue(Form form, string itemUID, string value)
        {
            var item = form.Items.Item(itemUID);
            if (!item.Enabled || !item.Visible)
                throw new Exception("Item is not enabled: " + itemUID);
            switch (item.Kind)
            {
                case ItemKind.EditText:
                    string old = item.GetValue();
                    item.SetValue(value);
                    if (!app.RaiseItem(form, BoEventTypes.et_VALIDATE, true, itemUID))
                    {
                        item.SetValueQuietly(old);
                        return;
                    }
                    app.RaiseItem(form, BoEventTypes.et_VALIDATE, false, itemUID);
                    break;
                case ItemKind.ComboBox:
                    if (!app.RaiseItem(form, BoEventTypes.et_COMBO_SELECT, true, itemUID))
                        return;
                    ((ComboBox)item.Specific).Select(value, BoSearchKey.psk_ByValue);
                    app.RaiseItem(form, BoEventTypes.et_COMBO_SELECT, false, itemUID);
                    break;
                case ItemKind.CheckBox:
                    if (((CheckBox)item.Specific).Checked != (value == "Y" || value == "1" || value == "true"))
                        Click(form, itemUID);
                    break;
                default:
                    throw new Exception("Item does not take a value: " + itemUID);
            }
        }

        /// <summary>Types a value into a matrix cell (1-based row); et_VALIDATE with ColUID and Row.</summary>
        public void SetCell(Form form, string matrixUID, string columnUID, int row, string value)
        {
            var item = form.Items.Item(matrixUID);
            var matrix = (Matrix)item.Specific;
            var column = matrix.Columns.Item(columnUID);
            string old = matrix.GetCell(column, row);
            matrix.SetCell(column, row, value);
            if (!app.RaiseItem(form, BoEventTypes.et_VALIDATE, true, matrixUID, true, columnUID, row))
            {
                matrix.SetCellRaw(column, row, old);
                return;
            }
            app.RaiseItem(form, BoEventTypes.et_VALIDATE, false, matrixUID, true, columnUID, row);
        }

        /// <summary>Fills a matrix row column by column, in the order given (item code first).</summary>
        public void FillRow(Form form, string matrixUID, int row, IEnumerable<KeyValuePair<string, string>> values)
        {
            foreach (var kv in values)
                SetCell(form, matrixUID, kv.Key, row, kv.Value);
        }

        /// <summary>
        /// Chooses a business partner in a choose-from-list of an item: et_CHOOSE_FROM_LIST before,
        /// the card code written to the item, then after with SelectedObjects (the OCRD row).
        /// </summary>
        public void ChooseFromList(Form form, string itemUID, string chooseFromListUID, string cardCode)
        {
            var item = form.Items.Item(itemUID);
            form.ChooseFromLists.Item(chooseFromListUID);
            var selected = new DataTable("SelectedObjects");
            var fields = app.Db.Fields("OCRD");
            foreach (var f in fields)
                selected.AddColumn(f.Name);
            var rows = app.Db.Select("OCRD", Db.Where("CardCode", cardCode));
            if (rows.Count == 0)
                throw new Exception("Business partner not found: " + cardCode);
            selected.Rows.Add(1);
            foreach (var kv in rows[0])
                selected.SetValue(kv.Key, 0, kv.Value);

            if (!app.RaiseItem(form, BoEventTypes.et_CHOOSE_FROM_LIST, true, itemUID, true, "", -1, chooseFromListUID, null))
                return;
            item.SetValue(itemUID == "54" ? rows[0]["CardName"] : cardCode);
            if (itemUID == "54" && form.Items.Exists("4"))
                form.Items.Item("4").SetValue(cardCode);
            app.RaiseItem(form, BoEventTypes.et_CHOOSE_FROM_LIST, false, itemUID, true, "", -1, chooseFromListUID, selected);
        }

        /// <summary>Clicks an item (buttons, check boxes, folders, link buttons raise et_ITEM_PRESSED).</summary>
        public void Click(Form form, string itemUID)
        {
            app.PressItem(form, form.Items.Item(itemUID), true);
        }

        /// <summary>Clicks a menu entry (MenuEvent before and after).</summary>
        public void ClickMenu(string menuUID)
        {
            app.ActivateMenuItem(menuUID);
        }

        /// <summary>The answer (1-based button) the next message box gets.</summary>
        public void QueueMessageBoxAnswer(int button)
        {
            app.QueueMessageBoxAnswer(button);
        }

        public void RaiseAppEvent(BoAppEventTypes eventType)
        {
            app.RaiseApp(eventType);
        }

        public List<string> MessageBoxTexts => app.MessageBoxTexts;

        /// <summary>The value an item shows (caption for static texts and buttons).</summary>
        public string GetValue(Form form, string itemUID)
        {
            var item = form.Items.Item(itemUID);
            switch (item.Kind)
            {
                case ItemKind.StaticText:
                case ItemKind.Button:
                    return item.Caption;
                default:
                    return item.GetValue();
            }
        }

        public string GetCell(Form form, string matrixUID, string columnUID, int row)
        {
            var matrix = (Matrix)form.Items.Item(matrixUID).Specific;
            return matrix.GetCell(matrix.Columns.Item(columnUID), row);
        }

        /// <summary>The ERP's text of a number: invariant, at most 6 decimals.</summary>
        internal static string Format(double value)
        {
            return Math.Round(value, 6).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Reads a number typed or formatted for display ("1,234.50", "USD 12.5") into the ERP's text.</summary>
        internal static string NormalizeNumber(string value)
        {
            var sb = new StringBuilder();
            foreach (char c in value ?? "")
                if (char.IsDigit(c) || c == '.' || c == '-')
                    sb.Append(c);
            if (!double.TryParse(sb.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                d = 0;
            return Format(d);
        }
    }
}
