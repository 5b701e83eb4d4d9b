// Stand-in for the ERP's UI API (SAPbouiCOM): LoadBatchActions, adding and updating forms from batch XML.
using System;
using System.Collections.Generic;
using System.Xml;

namespace SAPbouiCOM
{
    /// <summary>
    /// Reads &lt;Application&gt;&lt;forms&gt;&lt;action type="add|update"&gt;&lt;form uid FormType type title
    /// left top width height visible mode ObjectType SupportedModes&gt; with datasources (dbdatasources,
    /// userdatasources, DataTables), items (action/item with uid type left top width height visible
    /// enabled linkto from_pane to_pane, databind table/alias, specific caption, ValidValues,
    /// matrix columns) and ChooseFromListCollection. Element and attribute names are matched
    /// without regard to case. Item types: 4 button, 8 static text, 16/118 edit text, 113 combo box,
    /// 121 check box, 127 matrix, 99 folder, 116 link button. An added form raises et_FORM_LOAD.
    /// </summary>
    internal static class BatchXml
    {
        public static void Load(Application app, string xml)
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            XmlElement forms = Find(doc.DocumentElement, "forms") ?? (Is(doc.DocumentElement, "forms") ? doc.DocumentElement : null);
            if (forms == null)
                throw new Exception("LoadBatchActions: no <forms> element");
            foreach (XmlElement action in Children(forms, "action"))
            {
                string type = Attr(action, "type").ToLowerInvariant();
                foreach (XmlElement f in Children(action, "form"))
                {
                    if (type == "add")
                        AddForm(app, f);
                    else if (type == "update")
                        UpdateForm(app.Forms.Item(Attr(f, "uid")), f);
                    else
                        throw new Exception("LoadBatchActions: unknown form action " + type);
                }
            }
        }

        private static void AddForm(Application app, XmlElement f)
        {
            string uid = Attr(f, "uid");
            if (uid == "")
                uid = app.NewFormUID();
            if (app.Forms.Exists(uid))
                throw new Exception("Form - Already exists: " + uid);
            string typeEx = Attr(f, "FormType");
            int.TryParse(Attr(f, "type"), out int type);
            if (typeEx == "")
                typeEx = type.ToString();
            var form = new Form(app, uid, typeEx, type)
            {
                Title = Attr(f, "title"),
                Visible = Attr(f, "visible") != "0",
                BusinessObjectType = Attr(f, "ObjectType")
            };
            if (int.TryParse(Attr(f, "left"), out int v)) form.Left = v;
            if (int.TryParse(Attr(f, "top"), out v)) form.Top = v;
            if (int.TryParse(Attr(f, "width"), out v)) form.Width = v;
            if (int.TryParse(Attr(f, "height"), out v)) form.Height = v;
            if (int.TryParse(Attr(f, "SupportedModes"), out v)) form.SupportedModes = v;
            if (int.TryParse(Attr(f, "pane"), out v) && v > 0) form.PaneLevel = v;
            form.SetModeQuietly(int.TryParse(Attr(f, "mode"), out v) ? (BoFormMode)v : BoFormMode.fm_OK_MODE);
            UpdateForm(form, f);
            app.ShowNewForm(form);
        }

        private static void UpdateForm(Form form, XmlElement f)
        {
            foreach (XmlElement ds in Children(f, "datasources"))
            {
                foreach (XmlElement db in Children(ds, "dbdatasources"))
                    foreach (XmlElement a in Children(db, "action"))
                        foreach (XmlElement d in Children(a, "datasource"))
                            form.DataSources.DBDataSources.Add(Attr(d, "tablename"));
                foreach (XmlElement us in Children(ds, "userdatasources"))
                    foreach (XmlElement a in Children(us, "action"))
                        foreach (XmlElement d in Children(a, "datasource"))
                        {
                            string uid = Attr(d, "uid");
                            if (!HasUserSource(form, uid))
                            {
                                int.TryParse(Attr(d, "size"), out int size);
                                // The datasource's type attribute is not read, so every user data
                                // source becomes short text; the client takes the data type given
                                // in the XML.
                                form.DataSources.UserDataSources.Add(uid, BoDataType.dt_SHORT_TEXT, size);
                            }
                        }
                foreach (XmlElement dts in Children(ds, "DataTables"))
                    foreach (XmlElement dt in Children(dts, "DataTable"))
                    {
                        var table = form.DataSources.DataTables.Add(Attr(dt, "Uid"));
                        foreach (XmlElement cols in Children(dt, "Columns"))
                            foreach (XmlElement c in Children(cols, "Column"))
                                table.AddColumn(Attr(c, "Uid"));
                    }
            }
            foreach (XmlElement cfls in Children(f, "ChooseFromListCollection"))
                foreach (XmlElement a in Children(cfls, "action"))
                    foreach (XmlElement c in Children(a, "ChooseFromList"))
                        form.ChooseFromLists.Add(Attr(c, "UniqueID"), Attr(c, "ObjectType"));
            foreach (XmlElement items in Children(f, "items"))
                foreach (XmlElement a in Children(items, "action"))
                    foreach (XmlElement it in Children(a, "item"))
                        ApplyItem(form, it);
        }

        private static bool HasUserSource(Form form, string uid)
        {
            try
            {
                form.DataSources.UserDataSources.Item(uid);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static ItemKind Kind(string type)
        {
            switch (type.ToLowerInvariant())
            {
                case "4": case "it_button": return ItemKind.Button;
                case "8": case "it_static": return ItemKind.StaticText;
                case "16": case "118": case "it_edit": case "it_extedit": return ItemKind.EditText;
                case "113": case "it_combo_box": return ItemKind.ComboBox;
                case "121": case "it_check_box": return ItemKind.CheckBox;
                case "127": case "it_matrix": return ItemKind.Matrix;
                case "99": case "it_folder": return ItemKind.Folder;
                case "116": case "it_linked_button": return ItemKind.LinkedButton;
                // Any type not listed becomes Other, which PressItem ignores; the client knows
                // further item types.
                default: return ItemKind.Other;
            }
        }

        private static void ApplyItem(Form form, XmlElement x)
        {
            string uid = Attr(x, "uid");
            Item item;
            bool isNew = !form.Items.Exists(uid);
            if (isNew)
            {
                item = form.Items.Add(uid, Kind(Attr(x, "type")));
                if (item.Kind == ItemKind.Matrix)
                    item.MatrixObject = new Matrix(item);
            }
            else
                item = form.Items.Item(uid);

            if (int.TryParse(Attr(x, "left"), out int v)) item.Left = v;
            if (int.TryParse(Attr(x, "top"), out v)) item.Top = v;
            if (int.TryParse(Attr(x, "width"), out v)) item.Width = v;
            if (int.TryParse(Attr(x, "height"), out v)) item.Height = v;
            if (int.TryParse(Attr(x, "from_pane"), out v)) item.FromPane = v;
            if (int.TryParse(Attr(x, "to_pane"), out v)) item.ToPane = v;
            if (Attr(x, "visible") != "") item.Visible = Attr(x, "visible") != "0";
            if (Attr(x, "enabled") != "") item.Enabled = Attr(x, "enabled") != "0";
            if (Attr(x, "AffectsFormMode") != "") item.AffectsFormMode = Attr(x, "AffectsFormMode") != "0";
            if (Attr(x, "linkto") != "" || x.GetAttributeNode("linkto") != null) item.LinkTo = Attr(x, "linkto");
            if (Attr(x, "description") != "") item.Description = Attr(x, "description");

            foreach (XmlElement b in Children(x, "databind"))
                Bind(form, item, b);

            foreach (XmlElement s in Children(x, "specific"))
            {
                if (Attr(s, "caption") != "")
                    item.Caption = Attr(s, "caption");
                foreach (XmlElement vvs in Children(s, "ValidValues"))
                    foreach (XmlElement a in Children(vvs, "action"))
                        foreach (XmlElement vv in Children(a, "ValidValue"))
                            if (item.ValidValues.Find(Attr(vv, "value")) == null)
                                item.ValidValues.Add(Attr(vv, "value"), Attr(vv, "description"));
                if (item.Kind == ItemKind.Matrix)
                    foreach (XmlElement cols in Children(s, "columns"))
                        foreach (XmlElement a in Children(cols, "action"))
                            foreach (XmlElement c in Children(a, "column"))
                                AddColumn(form, item.MatrixObject, c);
            }
        }

        private static void Bind(Form form, Item item, XmlElement b)
        {
            if (Attr(b, "databound") == "0")
                return;
            string table = Attr(b, "table");
            string alias = Attr(b, "alias");
            if (alias == "")
                return;
            if (table == "")
            {
                if (!HasUserSource(form, alias))
                    form.DataSources.UserDataSources.Add(alias, BoDataType.dt_SHORT_TEXT, 254);
                item.BoundUserSource = alias;
                item.BoundTable = null;
            }
            else
            {
                var ds = form.DataSources.DBDataSources.Add(table);
                ds.Field(alias);
                item.BoundTable = ds.TableName;
                item.BoundAlias = ds.Field(alias).Name;
                item.BoundUserSource = null;
            }
        }

        private static void AddColumn(Form form, Matrix matrix, XmlElement c)
        {
            string uid = Attr(c, "uid");
            if (matrix.Columns.Exists(uid))
                return;
            string alias = null;
            bool numeric = false;
            foreach (XmlElement b in Children(c, "databind"))
            {
                if (Attr(b, "databound") == "0" || Attr(b, "table") == "" || Attr(b, "alias") == "")
                    continue;
                var ds = form.DataSources.DBDataSources.Add(Attr(b, "table"));
                var field = ds.Field(Attr(b, "alias"));
                if (matrix.SourceTable == null)
                    matrix.SourceTable = ds.TableName;
                alias = field.Name;
                numeric = field.Numeric;
            }
            var col = matrix.Columns.Add(uid, Kind(Attr(c, "type")), alias, numeric);
            col.Title = Attr(c, "title");
            col.Editable = Attr(c, "editable") != "0";
            col.Visible = Attr(c, "visible") != "0";
        }

        private static bool Is(XmlNode n, string name) => string.Equals(n.LocalName, name, StringComparison.OrdinalIgnoreCase);

        private static IEnumerable<XmlElement> Children(XmlNode parent, string name)
        {
            var list = new List<XmlElement>();
            foreach (XmlNode n in parent.ChildNodes)
                if (n is XmlElement e && Is(e, name))
                    list.Add(e);
            return list;
        }

        private static XmlElement Find(XmlNode parent, string name)
        {
            foreach (XmlNode n in parent.ChildNodes)
                if (n is XmlElement e && Is(e, name))
                    return e;
            return null;
        }

        private static string Attr(XmlElement e, string name)
        {
            foreach (XmlAttribute a in e.Attributes)
                if (string.Equals(a.LocalName, name, StringComparison.OrdinalIgnoreCase))
                    return a.Value;
            return "";
        }
    }
}
