// Stand-in for the ERP's UI API (SAPbouiCOM): forms, the open-forms collection and choose-from-lists.
using System;
using System.Collections.Generic;

namespace SAPbouiCOM
{
    /// <summary>
    /// This stub form has no Update or Refresh, both of which the UI API's form offers.
    /// </summary>
    public class Form
    {
        private BoFormMode mode = BoFormMode.fm_OK_MODE;
        private int freezeCount;

        internal Form(Application application, string uid, string typeEx, int type)
        {
            Application = application;
            UniqueID = uid;
            TypeEx = typeEx;
            Type = type;
            Items = new Items(this);
            DataSources = new DataSources(this);
            ChooseFromLists = new ChooseFromLists();
            Logic = new FormLogic(this);
        }

        internal Application Application { get; }
        internal FormLogic Logic { get; set; }
        /// <summary>The form this one belongs to (freight window, user-fields form); it closes with it.</summary>
        internal Form Parent { get; set; }

        public string UniqueID { get; }
        public string TypeEx { get; }
        public int Type { get; }
        public int TypeCount { get; internal set; } = 1;
        public string Title { get; set; } = "";
        public Items Items { get; }
        public DataSources DataSources { get; }
        public ChooseFromLists ChooseFromLists { get; }
        public int PaneLevel { get; set; } = 1;
        public bool Visible { get; set; } = true;
        public int SupportedModes { get; set; } = -1;
        public int Left { get; set; }
        public int Top { get; set; }
        public int Width { get; set; } = 600;
        public int Height { get; set; } = 400;
        /// <summary>Business object type the form edits (e.g. a UDO name), empty if none.</summary>
        public string BusinessObjectType { get; internal set; } = "";

        /// <summary>The form mode; setting add or find mode clears the form, as in the ERP.</summary>
        public BoFormMode Mode
        {
            get => mode;
            set
            {
                var old = mode;
                mode = value;
                if (old != value)
                    Logic.ModeChanged(old, value);
            }
        }

        internal void SetModeQuietly(BoFormMode value)
        {
            mode = value;
        }

        public bool IsFrozen => freezeCount > 0;

        /// <summary>
        /// Only the nesting count changes here because nothing is drawn, whereas in the client a
        /// frozen form holds back redrawing until it is unfrozen.
        /// </summary>
        public void Freeze(bool newVal)
        {
            freezeCount = newVal ? freezeCount + 1 : Math.Max(0, freezeCount - 1);
        }

        public void Select()
        {
            Application.Forms.Activate(this);
        }

        /// <summary>Closes the form (et_FORM_CLOSE before and after); it leaves Forms.</summary>
        public void Close()
        {
            Application.CloseForm(this);
        }
    }

    /// <summary>What happens on a form when values change, modes change or buttons are pressed.</summary>
    internal class FormLogic
    {
        protected readonly Form form;

        public FormLogic(Form form)
        {
            this.form = form;
        }

        public virtual void ItemChanged(Item item)
        {
            if (form.Mode == BoFormMode.fm_OK_MODE && item.AffectsFormMode && (item.BoundTable != null || item.BoundUserSource != null))
                form.SetModeQuietly(BoFormMode.fm_UPDATE_MODE);
        }

        public virtual void MatrixChanged(Matrix matrix, Column column, int row)
        {
            if (form.Mode == BoFormMode.fm_OK_MODE)
                form.SetModeQuietly(BoFormMode.fm_UPDATE_MODE);
        }

        public virtual void ModeChanged(BoFormMode oldMode, BoFormMode newMode)
        {
        }

        /// <summary>The action of a pressed item after et_ITEM_PRESSED before; false if it failed.</summary>
        public virtual bool Press(Item item)
        {
            switch (item.Kind)
            {
                case ItemKind.Folder:
                    form.PaneLevel = item.FromPane > 0 ? item.FromPane : form.PaneLevel;
                    return true;
                case ItemKind.CheckBox:
                    var cb = (CheckBox)item.Specific;
                    cb.Checked = !cb.Checked;
                    return true;
            }
            // Cancel ("2") closes the form at once here, even in add or update mode, whereas the
            // client first asks whether to continue without saving unsaved data.
            if (item.UniqueID == "2" || (item.UniqueID == "1" && form.Mode == BoFormMode.fm_OK_MODE))
                form.Application.CloseForm(form);
            else if (item.UniqueID == "1" && form.BusinessObjectType != "" && form.DataSources.DBDataSources.Count > 0
                && (form.Mode == BoFormMode.fm_UPDATE_MODE || form.Mode == BoFormMode.fm_ADD_MODE))
                return SaveRecord();
            else if (item.UniqueID == "1" && form.BusinessObjectType != "" && form.DataSources.DBDataSources.Count > 0
                && form.Mode == BoFormMode.fm_FIND_MODE)
                return FindRecord();
            return true;
        }

        /// <summary>
        /// "1" in find mode on a form of a user-defined object: loads the first record matching the
        /// values typed into record 0 of its first DB data source and raises et_FORM_DATA_LOAD.
        /// </summary>
        private bool FindRecord()
        {
            var app = form.Application;
            var ds = form.DataSources.DBDataSources.Item(0);
            var conditions = new Conditions();
            if (ds.Size > 0)
                foreach (var f in ds.FieldList)
                    if (ds.GetValue(f.Name, 0).Trim() != "" && !(f.Numeric && ds.GetValue(f.Name, 0) == "0"))
                    {
                        var c = conditions.Add();
                        c.Alias = f.Name;
                        c.CondVal = ds.GetValue(f.Name, 0).Trim();
                    }
            ds.Query(conditions);
            if (ds.Size == 0)
            {
                app.StatusBar.SetText("No matching records found", BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Error);
                return false;
            }
            string key = "<?xml version=\"1.0\" encoding=\"UTF-16\" ?><" + form.BusinessObjectType + "Params><Code>"
                + System.Security.SecurityElement.Escape(ds.GetValue("Code", 0)) + "</Code></" + form.BusinessObjectType + "Params>";
            if (!app.RaiseFormData(form, BoEventTypes.et_FORM_DATA_LOAD, true, true, key, form.BusinessObjectType))
                return false;
            form.SetModeQuietly(BoFormMode.fm_OK_MODE);
            app.RaiseFormData(form, BoEventTypes.et_FORM_DATA_LOAD, false, true, key, form.BusinessObjectType);
            return true;
        }

        /// <summary>
        /// "1" on a form of a user-defined object: writes record 0 of its first DB data source
        /// (keyed by Code) and raises et_FORM_DATA_ADD / et_FORM_DATA_UPDATE.
        /// </summary>
        private bool SaveRecord()
        {
            var app = form.Application;
            // Only record 0 of the first DB data source is written here; the client also saves the
            // child tables of a user-defined object's form.
            var ds = form.DataSources.DBDataSources.Item(0);
            if (ds.Size == 0 || !ds.HasField("Code"))
                return false;
            bool add = form.Mode == BoFormMode.fm_ADD_MODE;
            var type = add ? BoEventTypes.et_FORM_DATA_ADD : BoEventTypes.et_FORM_DATA_UPDATE;
            string code = ds.GetValue("Code", 0);
            string key = "<?xml version=\"1.0\" encoding=\"UTF-16\" ?><" + form.BusinessObjectType + "Params><Code>"
                + System.Security.SecurityElement.Escape(code) + "</Code></" + form.BusinessObjectType + "Params>";
            if (!app.RaiseFormData(form, type, true, true, add ? "" : key, form.BusinessObjectType))
                return false;
            var names = new List<string>();
            var args = new List<object>();
            foreach (var f in ds.FieldList)
            {
                names.Add(f.Name);
                args.Add(Db.ToDb(f, ds.GetValue(f.Name, 0)));
            }
            string sql;
            if (add)
            {
                var ps = new List<string>();
                for (int i = 0; i < names.Count; i++)
                    ps.Add("@p" + i);
                sql = "INSERT INTO " + Db.Name(ds.TableName) + " (" + string.Join(", ", names.ConvertAll(Db.Name)) + ") VALUES (" + string.Join(", ", ps) + ")";
            }
            else
            {
                var sets = new List<string>();
                for (int i = 0; i < names.Count; i++)
                    sets.Add(Db.Name(names[i]) + " = @p" + i);
                args.Add(code);
                sql = "UPDATE " + Db.Name(ds.TableName) + " SET " + string.Join(", ", sets) + " WHERE \"Code\" = @p" + (args.Count - 1);
            }
            try
            {
                app.Db.Execute(sql, args.ToArray());
            }
            catch (Exception ex)
            {
                app.StatusBar.SetText(ex.Message, BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Error);
                app.RaiseFormData(form, type, false, false, key, form.BusinessObjectType);
                return false;
            }
            app.StatusBar.SetText("Operation completed successfully", BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Success);
            app.RaiseFormData(form, type, false, true, key, form.BusinessObjectType);
            form.SetModeQuietly(BoFormMode.fm_OK_MODE);
            return true;
        }
    }

    public class Forms
    {
        private readonly Application application;
        internal readonly List<Form> List = new List<Form>();
        private Form active;

        internal Forms(Application application)
        {
            this.application = application;
        }

        public int Count => List.Count;

        /// <summary>The form the user works in: the last opened or selected one still open.</summary>
        public Form ActiveForm
        {
            get
            {
                if (active != null && List.Contains(active))
                    return active;
                if (List.Count == 0)
                    throw new Exception("Forms - No active form");
                return List[List.Count - 1];
            }
        }

        /// <summary>An open form by UID or 0-based index; unknown ones throw, as in the ERP.</summary>
        public Form Item(object Index)
        {
            if (Index is int i)
            {
                if (i < 0 || i >= List.Count)
                    throw new ArgumentOutOfRangeException(nameof(Index), "Form index out of range");
                return List[i];
            }
            string uid = Convert.ToString(Index);
            foreach (var f in List)
                if (f.UniqueID == uid)
                    return f;
            throw new Exception("Form - Invalid Form: " + uid);
        }

        public Form GetFormByTypeAndCount(int Type, int Count)
        {
            foreach (var f in List)
                if (f.Type == Type && f.TypeCount == Count)
                    return f;
            throw new Exception("Form - Not found: type " + Type + ", count " + Count);
        }

        internal bool Exists(string uid)
        {
            foreach (var f in List)
                if (f.UniqueID == uid)
                    return true;
            return false;
        }

        /// <summary>
        /// Internal here, so an add-on cannot open a form through Forms, whereas the UI API offers
        /// public Add and AddEx for that.
        /// </summary>
        internal void Add(Form form, int typeCount = 0)
        {
            int count = typeCount > 0 ? typeCount : 1;
            while (typeCount <= 0 && List.Exists(f => f.TypeEx == form.TypeEx && f.TypeCount == count))
                count++;
            form.TypeCount = count;
            List.Add(form);
            active = form;
        }

        internal void Remove(Form form)
        {
            List.Remove(form);
            if (active == form)
                active = null;
        }

        internal void Activate(Form form)
        {
            active = form;
        }
    }

    public class ChooseFromLists
    {
        private readonly List<ChooseFromList> list = new List<ChooseFromList>();

        public int Count => list.Count;

        public ChooseFromList Item(object Index)
        {
            if (Index is int i)
                return list[i];
            string uid = Convert.ToString(Index);
            foreach (var c in list)
                if (c.UniqueID == uid)
                    return c;
            throw new Exception("Choose from list not found: " + uid);
        }

        internal ChooseFromList Add(string uid, string objectType)
        {
            var c = new ChooseFromList(uid, objectType);
            list.Add(c);
            return c;
        }
    }

    /// <summary>
    /// Only the UID and object type exist here; the UI API's choose-from-list also has
    /// GetConditions and SetConditions for filtering its rows.
    /// </summary>
    public class ChooseFromList
    {
        internal ChooseFromList(string uid, string objectType)
        {
            UniqueID = uid;
            ObjectType = objectType;
        }

        public string UniqueID { get; }
        public string ObjectType { get; }
    }
}
