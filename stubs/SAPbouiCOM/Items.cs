// Stand-in for the ERP's UI API (SAPbouiCOM): form items and the objects their Specific returns.
using System;
using System.Collections.Generic;

namespace SAPbouiCOM
{
    internal enum ItemKind
    {
        Button,
        StaticText,
        EditText,
        ComboBox,
        CheckBox,
        Matrix,
        Folder,
        LinkedButton,
        Other
    }

    public class Items
    {
        private readonly Form form;
        internal readonly List<Item> List = new List<Item>();

        internal Items(Form form)
        {
            this.form = form;
        }

        public int Count => List.Count;

        /// <summary>An item by UID or 0-based index; unknown ones throw, as in the ERP.</summary>
        public Item Item(object Index)
        {
            if (Index is int i)
            {
                if (i < 0 || i >= List.Count)
                    throw new ArgumentOutOfRangeException(nameof(Index), "Item index out of range");
                return List[i];
            }
            string uid = Convert.ToString(Index);
            foreach (var it in List)
                if (it.UniqueID == uid)
                    return it;
            throw new Exception("Item - The item does not exist: " + uid + " (form " + form.TypeEx + ")");
        }

        internal bool Exists(string uid)
        {
            foreach (var it in List)
                if (it.UniqueID == uid)
                    return true;
            return false;
        }

        /// <summary>
        /// Internal here and taking an item kind, whereas the UI API's Items.Add is public and
        /// takes a BoFormItemTypes value.
        /// </summary>
        internal Item Add(string uid, ItemKind kind)
        {
            if (Exists(uid))
                throw new Exception("Item already exists: " + uid);
            var it = new Item(form, uid, kind);
            List.Add(it);
            return it;
        }
    }

    /// <summary>An item of a form; Specific gives the object of the item's kind.</summary>
    public class Item
    {
        private object specific;
        private string ownValue = "";

        internal Item(Form form, string uid, ItemKind kind)
        {
            Form = form;
            UniqueID = uid;
            Kind = kind;
            ValidValues = new ValidValues();
        }

        internal Form Form { get; }
        internal ItemKind Kind { get; }
        internal string BoundTable;
        internal string BoundAlias;
        internal string BoundUserSource;
        internal string Caption = "";
        internal ValidValues ValidValues;
        internal Matrix MatrixObject;

        public string UniqueID { get; }
        public int Left { get; set; }
        public int Top { get; set; }
        public int Width { get; set; } = 80;
        public int Height { get; set; } = 14;
        public string LinkTo { get; set; } = "";
        public bool Enabled { get; set; } = true;
        /// <summary>A change of the item's value turns an OK-mode form to update mode.</summary>
        public bool AffectsFormMode { get; set; } = true;
        public bool Visible { get; set; } = true;
        public int BackColor { get; set; } = -1;
        public int FromPane { get; set; }
        public int ToPane { get; set; }
        public string Description { get; set; } = "";

        public object Specific
        {
            get
            {
                if (specific != null)
                    return specific;
                switch (Kind)
                {
                    case ItemKind.EditText: specific = new EditText(this, null, 0); break;
                    case ItemKind.ComboBox: specific = new ComboBox(this, null, 0); break;
                    case ItemKind.CheckBox: specific = new CheckBox(this, null, 0); break;
                    case ItemKind.StaticText: specific = new StaticText(this); break;
                    case ItemKind.Matrix: specific = MatrixObject; break;
                    // Folders, link buttons and other kinds all get a Button here, whereas the UI
                    // API returns their own types, such as Folder or LinkedButton.
                    default: specific = new Button(this); break;
                }
                return specific;
            }
        }

        /// <summary>Clicks the item: buttons, check boxes, folders and link buttons raise et_ITEM_PRESSED before and after.</summary>
        public void Click(BoCellClickType ClickType = BoCellClickType.ct_Regular)
        {
            // ClickType is ignored, so a double or linked click acts as a regular press, whereas
            // the client treats those click kinds differently from a regular click.
            Form.Application.PressItem(Form, this, false);
        }

        /// <summary>The item's value: its bound data source field, user data source or own value.</summary>
        internal string GetValue()
        {
            if (BoundUserSource != null)
                return Form.DataSources.UserDataSources.Item(BoundUserSource).Value;
            if (BoundTable != null)
            {
                var ds = Form.DataSources.DBDataSources.Item(BoundTable);
                return ds.Size == 0 ? "" : ds.GetValue(BoundAlias, 0);
            }
            return ownValue;
        }

        /// <summary>Sets the value without the form reacting (used by the stand-in's own forms).</summary>
        internal void SetValueQuietly(string value)
        {
            if (BoundTable == null && BoundUserSource == null)
                ownValue = value ?? "";
            else
            {
                var logic = Form.Logic;
                Form.Logic = new FormLogic(Form);
                var mode = Form.Mode;
                try { SetValue(value); } finally { Form.Logic = logic; Form.SetModeQuietly(mode); }
            }
        }

        internal void SetValue(string value)
        {
            value = value ?? "";
            if (BoundUserSource != null)
                Form.DataSources.UserDataSources.Item(BoundUserSource).Value = value;
            else if (BoundTable != null)
            {
                var ds = Form.DataSources.DBDataSources.Item(BoundTable);
                if (ds.Size == 0)
                    ds.AddBlank();
                ds.SetValue(BoundAlias, 0, value);
            }
            else
                ownValue = value;
            Form.Logic.ItemChanged(this);
        }
    }

    /// <summary>Where an EditText, ComboBox or CheckBox keeps its value: an item or a matrix cell.</summary>
    public abstract class ValueControl
    {
        internal readonly Item owner;
        internal readonly Column column;
        internal readonly int row;

        internal ValueControl(Item item, Column column, int row)
        {
            owner = item;
            this.column = column;
            this.row = row;
        }

        public Item Item => owner;

        internal string Get() => column == null ? owner.GetValue() : column.Matrix.GetCell(column, row);

        internal void Set(string value)
        {
            if (column == null)
                owner.SetValue(value);
            else
                column.Matrix.SetCell(column, row, value);
        }
    }

    public class EditText : ValueControl
    {
        internal EditText(Item item, Column column, int row) : base(item, column, row) { }

        public string Value
        {
            get => Get();
            set => Set(value);
        }

        /// <summary>
        /// String returns the same text as Value here, whereas in the UI API String is the
        /// displayed text, formatted for dates and numbers, and Value is the stored form.
        /// </summary>
        public string String
        {
            get => Get();
            set => Set(value);
        }
    }

    public class ComboBox : ValueControl
    {
        internal ComboBox(Item item, Column column, int row) : base(item, column, row) { }

        public ValidValues ValidValues => column == null ? owner.ValidValues : column.ValidValues;

        public string Value => Get();

        /// <summary>The selected valid value (null when the value is not one of them).</summary>
        public ValidValue Selected => ValidValues.Find(Get());

        /// <summary>Selects by value (default) or by 0-based index; an unknown value throws.</summary>
        public void Select(object Index, BoSearchKey SearchKey = BoSearchKey.psk_ByValue)
        {
            string key = Convert.ToString(Index);
            ValidValue v = null;
            if (SearchKey == BoSearchKey.psk_Index && int.TryParse(key, out int i))
                v = i >= 0 && i < ValidValues.Count ? ValidValues.Item(i) : null;
            else if (SearchKey == BoSearchKey.psk_ByDescription)
                v = ValidValues.FindByDescription(key);
            else
                v = ValidValues.Find(key);
            if (v == null)
                throw new Exception("Combo box - Value not found: " + key);
            Set(v.Value);
        }

        public void SelectExclusive(object Index, BoSearchKey SearchKey)
        {
            Select(Index, SearchKey);
        }
    }

    public class CheckBox : ValueControl
    {
        internal CheckBox(Item item, Column column, int row) : base(item, column, row) { }

        public string ValOn { get; set; } = "Y";
        public string ValOff { get; set; } = "N";

        public bool Checked
        {
            get => Get() == ValOn;
            set => Set(value ? ValOn : ValOff);
        }
    }

    public class StaticText
    {
        internal StaticText(Item item)
        {
            Item = item;
        }

        public Item Item { get; }

        public string Caption
        {
            get => Item.Caption;
            set => Item.Caption = value ?? "";
        }
    }

    /// <summary>A button (also what folders and link buttons give as Specific).</summary>
    public class Button
    {
        internal Button(Item item)
        {
            Item = item;
        }

        public Item Item { get; }

        public string Caption
        {
            get => Item.Caption;
            set => Item.Caption = value ?? "";
        }
    }

    public class ValidValues
    {
        private readonly List<ValidValue> list = new List<ValidValue>();

        public int Count => list.Count;

        /// <summary>Adds a value; a value already present throws, as in the ERP.</summary>
        public ValidValue Add(string Value, string Description)
        {
            if (Find(Value) != null)
                throw new Exception("Valid value already exists: " + Value);
            var v = new ValidValue(Value ?? "", Description ?? "");
            list.Add(v);
            return v;
        }

        public ValidValue Item(object Index)
        {
            if (Index is int i)
                return list[i];
            var v = Find(Convert.ToString(Index));
            if (v == null)
                throw new Exception("Valid value not found: " + Index);
            return v;
        }

        public void Remove(object Index, BoSearchKey SearchKey = BoSearchKey.psk_ByValue)
        {
            // SearchKey is ignored: a non-integer index is always looked up by value, whereas the
            // UI API can also remove a valid value by its description.
            list.Remove(Index is int i ? list[i] : Item(Index));
        }

        internal ValidValue Find(string value)
        {
            foreach (var v in list)
                if (v.Value == value)
                    return v;
            return null;
        }

        internal ValidValue FindByDescription(string description)
        {
            foreach (var v in list)
                if (v.Description == description)
                    return v;
            return null;
        }
    }

    public class ValidValue
    {
        internal ValidValue(string value, string description)
        {
            Value = value;
            Description = description;
        }

        public string Value { get; }
        public string Description { get; }
    }
}
