// Stand-in for the ERP's UI API (SAPbouiCOM): the connection, the application, its company, status bar, menus and events.
using System;
using System.Collections.Generic;

namespace SAPbouiCOM
{
    /// <summary>
    /// Connects to the in-process client. One Application exists per connection string in the
    /// process, so a driver connecting with the same string gets the add-on's Application.
    /// </summary>
    public class SboGuiApi
    {
        private static readonly Dictionary<string, Application> applications = new Dictionary<string, Application>();
        private Application application;

        /// <summary>
        /// "Server=host[:port];CompanyDB=db;DbUserName=user;DbPassword=pw" (parts optional; missing
        /// ones keep the DI stand-in's defaults).
        /// </summary>
        public void Connect(string connectionString)
        {
            connectionString = connectionString ?? "";
            lock (applications)
            {
                if (!applications.TryGetValue(connectionString, out application))
                {
                    application = new Application(connectionString);
                    applications[connectionString] = application;
                }
            }
        }

        public Application GetApplication(int Index = -1)
        {
            if (application == null)
                throw new Exception("Not connected: call Connect first");
            return application;
        }
    }

    public class Application
    {
        private readonly Queue<int> messageBoxAnswers = new Queue<int>();
        private readonly List<string> messageBoxTexts = new List<string>();
        private int formCounter;

        internal Application(string connectionString)
        {
            var di = new SAPbobsCOM.Company();
            foreach (string part in connectionString.Split(';'))
            {
                int eq = part.IndexOf('=');
                if (eq <= 0)
                    continue;
                string key = part.Substring(0, eq).Trim();
                string value = part.Substring(eq + 1).Trim();
                switch (key.ToLowerInvariant())
                {
                    case "server": di.Server = value; break;
                    case "companydb": di.CompanyDB = value; break;
                    case "dbusername": di.DbUserName = value; break;
                    case "dbpassword": di.DbPassword = value; break;
                }
            }
            DICompany = di;
            Db = new Db(di);
            Company = new Company(this);
            Forms = new Forms(this);
            StatusBar = new StatusBar();
            Menus = new Menus(this);
            // Only these two top-level menus exist here, not the client's full menu tree, so other
            // system menu UIDs are found only if an add-on has added them.
            Menus.AddRoot("43520", "Modules");
            Menus.AddRoot("43525", "Administration");
            Host = new Host(this);
        }

        internal SAPbobsCOM.Company DICompany { get; }
        internal Db Db { get; }

        public Company Company { get; }
        public Forms Forms { get; }
        public StatusBar StatusBar { get; }
        public Menus Menus { get; }
        /// <summary>The host side: what a driver does as the user (open forms, type, click).</summary>
        public Host Host { get; }

        public event ItemEventHandler ItemEvent;
        public event MenuEventHandler MenuEvent;
        public event FormDataEventHandler FormDataEvent;
        public event RightClickEventHandler RightClickEvent;
        public event AppEventHandler AppEvent;

        /// <summary>Shows a message box; the answer is the next queued one, else the default button.</summary>
        public int MessageBox(string Text, int DefaultBtn = 1, string Btn1Caption = "Ok", string Btn2Caption = "", string Btn3Caption = "")
        {
            // No dialog is shown and the text is only recorded. The answer is the next queued
            // button, else DefaultBtn, whereas the client waits for the user to press a button.
            lock (messageBoxAnswers)
            {
                messageBoxTexts.Add(Text);
                return messageBoxAnswers.Count > 0 ? messageBoxAnswers.Dequeue() : DefaultBtn;
            }
        }

        internal void QueueMessageBoxAnswer(int button)
        {
            lock (messageBoxAnswers)
                messageBoxAnswers.Enqueue(button);
        }

        internal List<string> MessageBoxTexts
        {
            get { lock (messageBoxAnswers) return new List<string>(messageBoxTexts); }
        }

        /// <summary>Adds forms or updates open forms from batch XML (Application/forms/action).</summary>
        public string LoadBatchActions(ref string XmlStr)
        {
            BatchXml.Load(this, XmlStr);
            return "<result><errors/></result>";
        }

        /// <summary>Opens a business object's form; for drafts the draft's document form, which becomes active.</summary>
        public Form OpenForm(BoFormObjectEnum FormType, string FormUID, string ObjectKey)
        {
            // Only fo_Drafts is handled here; any other form type throws NotSupportedException,
            // whereas the client opens forms for other business object types as well.
            if (FormType != BoFormObjectEnum.fo_Drafts)
                throw new NotSupportedException("OpenForm: " + FormType);
            var form = DocumentForms.Open(this, null, int.Parse(ObjectKey), true);
            return form;
        }

        /// <summary>
        /// Runs a menu entry (MenuEvent before and after); "5907" saves the active document as a draft,
        /// "1284" opens the cancellation of the active A/R invoice or credit memo.
        /// </summary>
        public void ActivateMenuItem(string MenuUID)
        {
            if (MenuUID != DocumentForms.SaveAsDraftMenu && MenuUID != DocumentForms.CancelMenu && !Menus.Exists(MenuUID))
                throw new Exception("Menu - Not found: " + MenuUID);
            if (!RaiseMenu(MenuUID, true))
                return;
            // Apart from these two UIDs, an existing menu only raises MenuEvent before and after
            // and does nothing more, unlike the client, where a system menu carries out its own
            // function.
            if (MenuUID == DocumentForms.SaveAsDraftMenu)
                DocumentForms.SaveAsDraft(Forms.ActiveForm);
            else if (MenuUID == DocumentForms.CancelMenu)
                DocumentForms.OpenCancellation(Forms.ActiveForm);
            RaiseMenu(MenuUID, false);
        }

        internal string NewFormUID()
        {
            return "F_" + (++formCounter);
        }

        internal bool RaiseItem(Form form, BoEventTypes type, bool before, string itemUID, bool success = true,
            string colUID = "", int row = -1, string cflUID = "", DataTable selected = null)
        {
            var handlers = ItemEvent;
            if (handlers == null)
                return true;
            bool bubble = true;
            foreach (ItemEventHandler h in handlers.GetInvocationList())
            {
                var ev = new SAPbouiCOM.ItemEvent
                {
                    FormUID = form.UniqueID,
                    FormTypeEx = form.TypeEx,
                    FormType = form.Type,
                    FormTypeCount = form.TypeCount,
                    EventType = type,
                    BeforeAction = before,
                    ActionSuccess = !before && success,
                    ItemUID = itemUID ?? "",
                    ColUID = colUID ?? "",
                    Row = row,
                    ChooseFromListUID = cflUID ?? "",
                    SelectedObjects = selected
                };
                h(form.UniqueID, ref ev, out bool b);
                if (!b)
                    bubble = false;
            }
            return bubble;
        }

        internal bool RaiseMenu(string menuUID, bool before)
        {
            var handlers = MenuEvent;
            if (handlers == null)
                return true;
            bool bubble = true;
            foreach (MenuEventHandler h in handlers.GetInvocationList())
            {
                var ev = new SAPbouiCOM.MenuEvent { MenuUID = menuUID, BeforeAction = before };
                h(ref ev, out bool b);
                if (!b)
                    bubble = false;
            }
            return bubble;
        }

        internal bool RaiseFormData(Form form, BoEventTypes type, bool before, bool success, string objectKey, string objType)
        {
            var handlers = FormDataEvent;
            if (handlers == null)
                return true;
            bool bubble = true;
            foreach (FormDataEventHandler h in handlers.GetInvocationList())
            {
                var bo = new BusinessObjectInfo
                {
                    FormUID = form.UniqueID,
                    FormTypeEx = form.TypeEx,
                    EventType = type,
                    BeforeAction = before,
                    ActionSuccess = !before && success,
                    ObjectKey = objectKey ?? "",
                    Type = objType ?? ""
                };
                h(ref bo, out bool b);
                if (!b)
                    bubble = false;
            }
            return bubble;
        }

        internal void RaiseApp(BoAppEventTypes type)
        {
            AppEvent?.Invoke(type);
        }

        /// <summary>Adds a new form to Forms and raises et_FORM_LOAD before and after.</summary>
        internal void ShowNewForm(Form form, int typeCount = 0)
        {
            Forms.Add(form, typeCount);
            RaiseItem(form, BoEventTypes.et_FORM_LOAD, true, "");
            if (Forms.Exists(form.UniqueID))
                RaiseItem(form, BoEventTypes.et_FORM_LOAD, false, "");
        }

        /// <summary>Presses an item as the user would: et_ITEM_PRESSED before, the action, then after.</summary>
        internal void PressItem(Form form, Item item, bool byHost)
        {
            if (!Forms.Exists(form.UniqueID))
                throw new Exception("Form - Form is not open: " + form.UniqueID);
            switch (item.Kind)
            {
                case ItemKind.Button:
                case ItemKind.CheckBox:
                case ItemKind.Folder:
                case ItemKind.LinkedButton:
                    break;
                default:
                    return;
            }
            if (!item.Enabled || !item.Visible)
                throw new Exception("Item - Item is not enabled: " + item.UniqueID);
            if (!RaiseItem(form, BoEventTypes.et_ITEM_PRESSED, true, item.UniqueID))
                return;
            if (!Forms.Exists(form.UniqueID))
                return;
            bool ok = form.Logic.Press(item);
            if (Forms.Exists(form.UniqueID))
                RaiseItem(form, BoEventTypes.et_ITEM_PRESSED, false, item.UniqueID, ok);
        }

        internal void CloseForm(Form form)
        {
            if (!Forms.Exists(form.UniqueID))
                throw new Exception("Form - Form is already closed: " + form.UniqueID);
            if (!RaiseItem(form, BoEventTypes.et_FORM_CLOSE, true, ""))
                return;
            Forms.Remove(form);
            RaiseItem(form, BoEventTypes.et_FORM_CLOSE, false, "");
            foreach (var child in Forms.List.FindAll(f => f.Parent == form))
                if (Forms.Exists(child.UniqueID))
                    CloseForm(child);
        }
    }

    /// <summary>The company as the client shows it (not the DI company).</summary>
    public class Company
    {
        private readonly Application application;

        internal Company(Application application)
        {
            this.application = application;
        }

        /// <summary>The company's localization, e.g. "us".</summary>
        public string Localization { get; set; } = "us";

        public string Name => application.DICompany.CompanyDB;

        /// <summary>The DI company of this client (one instance, same database).</summary>
        public object GetDICompany()
        {
            return application.DICompany;
        }
    }

    /// <summary>The status bar; every text set is kept so a driver can print it.</summary>
    public class StatusBar
    {
        private readonly List<StatusBarMessage> messages = new List<StatusBarMessage>();

        public void SetText(string Text, BoMessageTime Seconds = BoMessageTime.bmt_Short, BoStatusBarMessageType Type = BoStatusBarMessageType.smt_Error)
        {
            // Seconds is ignored and nothing is displayed. Each text is appended to a list,
            // whereas the client shows the message on its status bar for a time.
            lock (messages)
                messages.Add(new StatusBarMessage(Text ?? "", Type));
        }

        public List<StatusBarMessage> Messages
        {
            get { lock (messages) return new List<StatusBarMessage>(messages); }
        }
    }

    public class StatusBarMessage
    {
        internal StatusBarMessage(string text, BoStatusBarMessageType type)
        {
            Text = text;
            Type = type;
        }

        public string Text { get; }
        public BoStatusBarMessageType Type { get; }

        public override string ToString() => Type.ToString().Replace("smt_", "") + ": " + Text;
    }

    /// <summary>Menu entries; Item finds an entry anywhere in the tree.</summary>
    public class Menus
    {
        private readonly Application application;
        private readonly List<MenuItem> list = new List<MenuItem>();

        internal Menus(Application application)
        {
            this.application = application;
        }

        public int Count => list.Count;

        internal void AddRoot(string uid, string caption)
        {
            list.Add(new MenuItem(application, uid, caption, BoMenuType.mt_POPUP));
        }

        public bool Exists(string UniqueID) => Find(UniqueID) != null;

        public MenuItem Item(object Index)
        {
            if (Index is int i)
                return list[i];
            var m = Find(Convert.ToString(Index));
            if (m == null)
                throw new Exception("Menu - Not found: " + Index);
            return m;
        }

        /// <summary>Adds an entry to this menu; an existing UID throws.</summary>
        public MenuItem Add(string UniqueID, string String, BoMenuType Type, int Position = -1)
        {
            if (application.Menus.Exists(UniqueID))
                throw new Exception("Menu - Already exists: " + UniqueID);
            var m = new MenuItem(application, UniqueID, String, Type);
            if (Position < 0 || Position > list.Count)
                list.Add(m);
            else
                list.Insert(Position, m);
            return m;
        }

        internal MenuItem Find(string uid)
        {
            foreach (var m in list)
            {
                if (m.UID == uid)
                    return m;
                var s = m.SubMenus.Find(uid);
                if (s != null)
                    return s;
            }
            return null;
        }
    }

    public class MenuItem
    {
        internal MenuItem(Application application, string uid, string caption, BoMenuType type)
        {
            UID = uid;
            String = caption;
            Type = type;
            SubMenus = new Menus(application);
        }

        public string UID { get; }
        public string String { get; set; }
        public BoMenuType Type { get; }
        public bool Enabled { get; set; } = true;
        public Menus SubMenus { get; }
    }
}
