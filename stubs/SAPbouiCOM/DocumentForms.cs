// Stand-in for the ERP's UI API (SAPbouiCOM): the ERP's own sales document forms and their freight window.
using System;
using System.Collections.Generic;
using System.Globalization;
using SAPbobsCOM;

namespace SAPbouiCOM
{
    /// <summary>A sales document type: its form type, tables and DI object type.</summary>
    internal sealed class DocKind
    {
        public string FormType;
        public string Header;
        public string Prefix;
        public BoObjectTypes ObjType;
        public string Title;

        public string ObjCode => ((int)ObjType).ToString(CultureInfo.InvariantCulture);
        public string Lines => Prefix + "1";
        public string Expenses => Prefix + "3";
        public string Tax => Prefix + "4";
        public string Address => Prefix + "12";
    }

    /// <summary>Builds, loads and stores the sales document forms through the DI stand-in.</summary>
    internal static class DocumentForms
    {
        public const string SaveAsDraftMenu = "5907";
        public const string CancelMenu = "1284";
        public const string FreightFormType = "3007";

        public static readonly DocKind[] Kinds =
        {
            new DocKind { FormType = "133", Header = "OINV", Prefix = "INV", ObjType = BoObjectTypes.oInvoices, Title = "A/R Invoice" },
            new DocKind { FormType = "60090", Header = "OINV", Prefix = "INV", ObjType = BoObjectTypes.oInvoices, Title = "A/R Invoice + Payment" },
            new DocKind { FormType = "60091", Header = "OINV", Prefix = "INV", ObjType = BoObjectTypes.oInvoices, Title = "A/R Reserve Invoice" },
            new DocKind { FormType = "139", Header = "ORDR", Prefix = "RDR", ObjType = BoObjectTypes.oOrders, Title = "Sales Order" },
            new DocKind { FormType = "140", Header = "ODLN", Prefix = "DLN", ObjType = BoObjectTypes.oDeliveryNotes, Title = "Delivery" },
            new DocKind { FormType = "149", Header = "OQUT", Prefix = "QUT", ObjType = BoObjectTypes.oQuotations, Title = "Sales Quotation" },
            new DocKind { FormType = "179", Header = "ORIN", Prefix = "RIN", ObjType = BoObjectTypes.oCreditNotes, Title = "A/R Credit Memo" },
            new DocKind { FormType = "180", Header = "ORDN", Prefix = "RDN", ObjType = BoObjectTypes.oReturns, Title = "Return" },
            new DocKind { FormType = "65300", Header = "ODPI", Prefix = "DPI", ObjType = BoObjectTypes.oDownPayments, Title = "A/R Down Payment" },
            new DocKind { FormType = "234234567", Header = "ORRR", Prefix = "RRR", ObjType = BoObjectTypes.oReturnRequest, Title = "Return Request" },
        };

        public static DocKind ByFormType(string formType)
        {
            foreach (var k in Kinds)
                if (k.FormType == formType)
                    return k;
            throw new Exception("Form type is not a sales document form: " + formType);
        }

        private static DocKind ByObjCode(string objCode)
        {
            foreach (var k in Kinds)
                if (k.ObjCode == objCode)
                    return k;
            throw new Exception("No document form for object type " + objCode);
        }

        public static string ObjectKey(int docEntry) =>
            "<?xml version=\"1.0\" encoding=\"UTF-16\" ?><DocumentParams><DocEntry>" + docEntry + "</DocEntry></DocumentParams>";

        // Header items: uid, kind, left, top, width, link to, bound header field.
        private static readonly object[][] HeaderItems =
        {
            new object[] { "1", ItemKind.Button, 6, 520, 65, "", null },
            new object[] { "2", ItemKind.Button, 76, 520, 65, "", null },
            new object[] { "4", ItemKind.EditText, 127, 6, 120, "", "CardCode" },
            new object[] { "54", ItemKind.EditText, 127, 21, 160, "", "CardName" },
            new object[] { "14", ItemKind.EditText, 127, 51, 120, "", "NumAtCard" },
            new object[] { "3", ItemKind.ComboBox, 127, 81, 80, "", "DocType" },
            new object[] { "88", ItemKind.ComboBox, 380, 6, 60, "", "Series" },
            new object[] { "8", ItemKind.EditText, 445, 6, 90, "", "DocNum" },
            new object[] { "81", ItemKind.ComboBox, 445, 21, 90, "", null },
            new object[] { "10", ItemKind.EditText, 445, 36, 90, "", "DocDate" },
            new object[] { "12", ItemKind.EditText, 445, 51, 90, "", "DocDueDate" },
            new object[] { "46", ItemKind.EditText, 445, 66, 90, "", "TaxDate" },
            new object[] { "112", ItemKind.Folder, 6, 100, 80, "", null },
            new object[] { "16", ItemKind.EditText, 6, 420, 200, "", "Comments" },
            new object[] { "42", ItemKind.EditText, 445, 405, 90, "", "DiscSum" },
            new object[] { "204", ItemKind.EditText, 445, 390, 90, "", "DpmAmnt" },
            new object[] { "89", ItemKind.EditText, 445, 420, 90, "", "TotalExpns" },
            new object[] { "91", ItemKind.LinkedButton, 430, 420, 12, "89", null },
            new object[] { "230", ItemKind.StaticText, 330, 435, 100, "27", null },
            new object[] { "27", ItemKind.EditText, 445, 435, 90, "", "VatSum" },
            new object[] { "29", ItemKind.EditText, 445, 450, 90, "", "DocTotal" },
        };

        // Item lines matrix "38": column uid, bound line field (null: unbound), editable.
        private static readonly object[][] ItemColumns =
        {
            new object[] { "0", null, false }, new object[] { "1", "ItemCode", true }, new object[] { "3", "Dscription", true },
            new object[] { "11", "Quantity", true }, new object[] { "5", "PriceBefDi", true }, new object[] { "15", "DiscPrcnt", true },
            new object[] { "14", "Price", true }, new object[] { "21", "LineTotal", true }, new object[] { "22", "TotalSumSy", false },
            new object[] { "23", "TotalFrgn", true }, new object[] { "24", "WhsCode", true }, new object[] { "160", "TaxCode", true },
            new object[] { "18", "VatGroup", true }, new object[] { "38", "TaxStatus", true }, new object[] { "40", "LineStatus", false },
            new object[] { "43", "BaseType", false }, new object[] { "45", "BaseEntry", false }, new object[] { "37", "GrossBuyPr", true },
            new object[] { "275", "ShipToCode", true }, new object[] { "257", null, false }, new object[] { "1320002143", null, true },
            new object[] { "111", null, true }, new object[] { "112", null, true }, new object[] { "113", null, true }, new object[] { "114", null, true },
            new object[] { "115", null, true }, new object[] { "116", null, true }, new object[] { "117", null, true }, new object[] { "118", null, true },
            new object[] { "119", null, true }, new object[] { "120", null, true }, new object[] { "121", null, true }, new object[] { "122", null, true },
            new object[] { "165", null, true }, new object[] { "166", null, true }, new object[] { "167", null, true },
            new object[] { "127", null, true }, new object[] { "133", null, true }, new object[] { "145", null, true },
        };

        // Service lines matrix "39".
        private static readonly object[][] ServiceColumns =
        {
            new object[] { "0", null, false }, new object[] { "1", "Dscription", true }, new object[] { "2", "AcctCode", true },
            new object[] { "94", null, true }, new object[] { "5", "PriceBefDi", true },
            new object[] { "6", "DiscPrcnt", true }, new object[] { "12", "LineTotal", true }, new object[] { "95", "TaxCode", true },
            new object[] { "57", "VatGroup", true }, new object[] { "19", "TaxStatus", true }, new object[] { "23", "BaseType", false },
            new object[] { "25", "BaseEntry", false }, new object[] { "58", null, true }, new object[] { "59", null, true },
            new object[] { "62", null, true }, new object[] { "63", null, true }, new object[] { "66", null, true }, new object[] { "67", null, true },
        };

        // Freight window matrix "3": column uid, bound expense field.
        private static readonly object[][] FreightColumns =
        {
            new object[] { "1", "ExpnsCode", false }, new object[] { "2", null, false }, new object[] { "3", "LineTotal", true },
            new object[] { "17", "TaxCode", true }, new object[] { "11", "VatGroup", true }, new object[] { "54", "BaseAbsEnt", false },
            new object[] { "59", "BaseType", false }, new object[] { "63", "BaseLnNum", false },
        };

        /// <summary>Creates an empty document form of a kind (not yet in Forms).</summary>
        private static Form Create(Application app, DocKind kind)
        {
            var form = new Form(app, app.NewFormUID(), kind.FormType, int.Parse(kind.FormType)) { Title = kind.Title };
            var dbs = form.DataSources.DBDataSources;
            var header = dbs.Add(kind.Header);
            var lines = dbs.Add(kind.Lines);
            dbs.Add(kind.Tax);
            dbs.Add(kind.Address);
            dbs.Add(kind.Expenses);
            form.DataSources.UserDataSources.Add("SYS_319", BoDataType.dt_SHORT_TEXT, 1);
            form.ChooseFromLists.Add("2", "2");
            form.ChooseFromLists.Add("3", "2");

            foreach (var d in HeaderItems)
            {
                var kindOf = (ItemKind)d[1];
                var item = form.Items.Add((string)d[0], kindOf);
                item.Left = (int)d[2];
                item.Top = (int)d[3];
                item.Width = (int)d[4];
                item.LinkTo = (string)d[5];
                string field = (string)d[6];
                if (field != null && header.HasField(field))
                {
                    item.BoundTable = header.TableName;
                    item.BoundAlias = header.Field(field).Name;
                }
            }
            form.Items.Item("112").FromPane = 1;
            form.Items.Item("230").Caption = "Tax";
            form.Items.Item("2").Caption = "Cancel";
            var docType = form.Items.Item("3").ValidValues;
            docType.Add("I", "Item");
            docType.Add("S", "Service");
            var status = form.Items.Item("81").ValidValues;
            status.Add("1", "Open");
            status.Add("2", "Closed");
            status.Add("3", "Canceled");
            status.Add("6", "Draft");

            AddMatrix(form, "38", 6, 120, lines, ItemColumns);
            AddMatrix(form, "39", 6, 120, lines, ServiceColumns);
            form.Logic = new DocumentLogic(form, kind);
            return form;
        }

        private static void AddMatrix(Form form, string uid, int left, int top, DBDataSource lines, object[][] columns)
        {
            var item = form.Items.Add(uid, ItemKind.Matrix);
            item.Left = left;
            item.Top = top;
            item.Width = 530;
            item.Height = 280;
            item.FromPane = 1;
            item.ToPane = 1;
            var m = new Matrix(item) { SourceTable = lines.TableName };
            item.MatrixObject = m;
            foreach (var c in columns)
            {
                string field = (string)c[1];
                DbField f = field != null && lines.HasField(field) ? lines.Field(field) : null;
                var col = m.Columns.Add((string)c[0], ItemKind.EditText, f?.Name, f != null && f.Numeric);
                col.Editable = (bool)c[2];
            }
            foreach (var f in lines.FieldList)
                if (f.Name.StartsWith("U_", StringComparison.OrdinalIgnoreCase) && !m.Columns.Exists(f.Name))
                    m.Columns.Add(f.Name, ItemKind.EditText, f.Name, f.Numeric);
        }

        /// <summary>
        /// Opens a document form: new (docEntry 0, add mode), a stored document (OK mode) or a
        /// stored draft (add mode; its form type comes from the draft's object type). Raises
        /// et_FORM_LOAD and, for stored data, et_FORM_DATA_LOAD.
        /// </summary>
        public static Form Open(Application app, string formType, int docEntry, bool draft)
        {
            DocKind kind;
            if (draft)
            {
                var rows = app.Db.Select("ODRF", Db.Where("DocEntry", docEntry));
                if (rows.Count == 0)
                    throw new Exception("Draft not found: " + docEntry);
                kind = formType != null ? ByFormType(formType) : ByObjCode(rows[0].TryGetValue("ObjType", out var ot) ? ot : "");
            }
            else
                kind = ByFormType(formType);

            var form = Create(app, kind);
            var logic = (DocumentLogic)form.Logic;
            if (docEntry > 0)
            {
                logic.Load(draft ? "ODRF" : kind.Header, draft ? "DRF" : kind.Prefix, docEntry, draft);
                form.SetModeQuietly(draft ? BoFormMode.fm_ADD_MODE : BoFormMode.fm_OK_MODE);
            }
            else
            {
                logic.ClearToNew();
                form.SetModeQuietly(BoFormMode.fm_ADD_MODE);
            }
            logic.UpdateButton();
            app.ShowNewForm(form);
            if (docEntry > 0 && app.Forms.Exists(form.UniqueID))
            {
                string type = draft ? ((int)BoObjectTypes.oDrafts).ToString(CultureInfo.InvariantCulture) : kind.ObjCode;
                app.RaiseFormData(form, BoEventTypes.et_FORM_DATA_LOAD, true, true, ObjectKey(docEntry), type);
                app.RaiseFormData(form, BoEventTypes.et_FORM_DATA_LOAD, false, true, ObjectKey(docEntry), type);
            }
            return form;
        }

        /// <summary>"Save as draft": stores the document form as a draft and clears the form.</summary>
        public static void SaveAsDraft(Form form)
        {
            if (!(form.Logic is DocumentLogic logic))
                throw new Exception("Save as draft: the active form is not a document form");
            logic.SaveAsDraft();
        }

        /// <summary>
        /// "Cancel" on an added A/R invoice or credit memo: opens its cancellation document, a form of
        /// the same type in add mode with the original's data and Canceled = 'C'.
        /// </summary>
        public static Form OpenCancellation(Form original)
        {
            if (!(original.Logic is DocumentLogic logic) || logic.LoadedEntry <= 0
                || (logic.Kind.ObjType != BoObjectTypes.oInvoices && logic.Kind.ObjType != BoObjectTypes.oCreditNotes))
                throw new Exception("Cancel: the active form is not an added A/R invoice or credit memo");
            var app = original.Application;
            var form = Create(app, logic.Kind);
            ((DocumentLogic)form.Logic).LoadCancellation(logic.LoadedEntry);
            app.ShowNewForm(form);
            return form;
        }

        /// <summary>
        /// Opens the user-fields side form of a document form: type minus the form's type, same
        /// type count, one edit text per header user field, on the document's own header data.
        /// </summary>
        public static Form OpenUserFields(Form parent)
        {
            var app = parent.Application;
            var kind = ByFormType(parent.TypeEx);
            var side = new Form(app, app.NewFormUID(), "-" + parent.TypeEx, -parent.Type) { Title = "User-Defined Fields" };
            var header = parent.DataSources.DBDataSources.Item(kind.Header);
            side.DataSources.DBDataSources.List.Add(header);
            int top = 6;
            foreach (var f in header.FieldList)
            {
                if (!f.Name.StartsWith("U_", StringComparison.OrdinalIgnoreCase))
                    continue;
                var item = side.Items.Add(f.Name, ItemKind.EditText);
                item.Left = 120;
                item.Top = top;
                item.Width = 150;
                item.BoundTable = header.TableName;
                item.BoundAlias = f.Name;
                top += 15;
            }
            side.Logic = new SideFormLogic(side, parent);
            side.Parent = parent;
            side.SetModeQuietly(parent.Mode);
            app.ShowNewForm(side, parent.TypeCount);
            return side;
        }

        // ---- freight window ----

        /// <summary>Opens the freight window (form 3007) of a document form.</summary>
        public static Form OpenFreight(Form parent, DocKind kind)
        {
            var app = parent.Application;
            var form = new Form(app, app.NewFormUID(), FreightFormType, int.Parse(FreightFormType)) { Title = "Freight" };
            var exp = parent.DataSources.DBDataSources.Item(kind.Expenses);
            var ok = form.Items.Add("1", ItemKind.Button);
            ok.Caption = "OK";
            ok.Left = 6;
            ok.Top = 200;
            var cancel = form.Items.Add("2", ItemKind.Button);
            cancel.Caption = "Cancel";
            cancel.Left = 76;
            cancel.Top = 200;
            var check = form.Items.Add("4", ItemKind.CheckBox);
            check.Left = 6;
            check.Top = 180;
            check.SetValueQuietly("N");
            var mi = form.Items.Add("3", ItemKind.Matrix);
            mi.Left = 6;
            mi.Top = 6;
            mi.Width = 500;
            mi.Height = 160;
            var m = new Matrix(mi);
            mi.MatrixObject = m;
            foreach (var c in FreightColumns)
            {
                string field = (string)c[1];
                DbField f = field != null && exp.HasField(field) ? exp.Field(field) : null;
                var col = m.Columns.Add((string)c[0], ItemKind.EditText, f?.Name, f != null && f.Numeric);
                col.Editable = (bool)c[2];
            }
            foreach (var f in exp.FieldList)
                if (f.Name.StartsWith("U_", StringComparison.OrdinalIgnoreCase))
                    m.Columns.Add(f.Name, ItemKind.EditText, f.Name, f.Numeric);

            // One row per defined freight, filled from the document's freight records.
            var defs = app.Db.Select("OEXD", null, "ExpnsCode");
            foreach (var d in defs)
            {
                var row = m.AddRow();
                string code = d.TryGetValue("ExpnsCode", out var cv) ? cv : "";
                foreach (var col in m.Columns.List)
                    if (col.Alias != null)
                        row[col.Key] = col.Numeric ? "0" : "";
                row[m.Columns.Item("1").Key] = code;
                row[m.Columns.Item("2").Key] = d.TryGetValue("ExpnsName", out var nv) ? nv : "";
                foreach (var rec in exp.Records)
                {
                    if (!rec.TryGetValue("ExpnsCode", out var rc) || rc != code)
                        continue;
                    foreach (var col in m.Columns.List)
                        if (col.Alias != null && rec.TryGetValue(col.Alias, out var v))
                            row[col.Key] = v;
                }
            }
            form.Logic = new FreightLogic(form, parent, kind);
            form.Parent = parent;
            form.SetModeQuietly(BoFormMode.fm_OK_MODE);
            app.ShowNewForm(form);
            return form;
        }
    }

    /// <summary>A sales document form: BP defaults, line totals, add/update/find on "1", freight on "91".</summary>
    internal sealed class DocumentLogic : FormLogic
    {
        private readonly DocKind kind;
        private bool isDraft;
        private int loadedEntry;
        private int cancelOf;

        public DocumentLogic(Form form, DocKind kind) : base(form)
        {
            this.kind = kind;
        }

        public DocKind Kind => kind;
        public int LoadedEntry => isDraft || form.Mode != BoFormMode.fm_OK_MODE ? 0 : loadedEntry;
        private Application App => form.Application;
        private DBDataSource Ds(string table) => form.DataSources.DBDataSources.Item(table);
        private DBDataSource Header => Ds(kind.Header);
        private DBDataSource Lines => Ds(kind.Lines);

        private static void SetIf(DBDataSource ds, string field, string value, int record = 0)
        {
            if (ds.HasField(field) && record < ds.Size)
                ds.SetValue(field, record, value ?? "");
        }

        private static string Get(DBDataSource ds, string field, int record = 0)
        {
            return ds.HasField(field) && record < ds.Size ? ds.GetValue(field, record) : "";
        }

        private void SetStatus(string value)
        {
            form.Items.Item("81").SetValueQuietly(value);
        }

        public void UpdateButton()
        {
            string caption;
            switch (form.Mode)
            {
                case BoFormMode.fm_ADD_MODE: caption = "Add"; break;
                case BoFormMode.fm_UPDATE_MODE: caption = "Update"; break;
                case BoFormMode.fm_FIND_MODE: caption = "Find"; break;
                default: caption = "OK"; break;
            }
            form.Items.Item("1").Caption = caption;
        }

        /// <summary>Makes the document's series one of the series combo's values.</summary>
        private void AddSeriesValue()
        {
            string series = Get(Header, "Series");
            var values = form.Items.Item("88").ValidValues;
            if (values.Find(series) == null)
                values.Add(series, series == "0" || series == "" ? "Primary" : series);
        }

        private void SetEditable(bool editable)
        {
            foreach (string uid in new[] { "3", "29", "38", "39" })
                form.Items.Item(uid).Enabled = editable;
        }

        private void AddTrailingLine()
        {
            var rec = Lines.AddBlank();
            if (Lines.HasField("LineStatus"))
                rec[Lines.Field("LineStatus").Name] = "O";
        }

        /// <summary>A new document: today's dates, open status, one empty line.</summary>
        public void ClearToNew()
        {
            foreach (var ds in form.DataSources.DBDataSources.List)
                ds.Records.Clear();
            var h = Header;
            h.AddBlank();
            string today = DateTime.Today.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            SetIf(h, "DocDate", today);
            SetIf(h, "DocDueDate", today);
            SetIf(h, "TaxDate", today);
            SetIf(h, "DocStatus", "O");
            SetIf(h, "Canceled", "N");
            SetIf(h, "DocType", "I");
            SetIf(h, "CurSource", "L");
            SetIf(h, "DocRate", "1");
            SetIf(h, "ObjType", kind.ObjCode);
            try
            {
                var adm = App.Db.Query("SELECT \"MainCurncy\" FROM \"OADM\"");
                if (adm.Count > 0)
                    SetIf(h, "DocCur", Db.Format(adm[0]["MainCurncy"]));
            }
            catch (Exception)
            {
            }
            Ds(kind.Address).AddBlank();
            AddTrailingLine();
            isDraft = false;
            loadedEntry = 0;
            cancelOf = 0;
            SetStatus("1");
            // A new document gets only its own series in the combo, and DocNum stays empty in this
            // stub. The SAP Business One client instead lists the series defined for the document
            // type and shows the next number of the chosen series on a new document.
            AddSeriesValue();
            SetEditable(true);
            ShowMatrixOfType();
        }

        private void ClearForFind()
        {
            foreach (var ds in form.DataSources.DBDataSources.List)
                ds.Records.Clear();
            Header.AddBlank();
            Ds(kind.Address).AddBlank();
            isDraft = false;
            loadedEntry = 0;
            SetStatus("");
        }

        private void ShowMatrixOfType()
        {
            bool service = Get(Header, "DocType") == "S";
            form.Items.Item("38").Visible = !service;
            form.Items.Item("39").Visible = service;
        }

        /// <summary>Loads a stored document (or draft) from the database into the data sources.</summary>
        public void Load(string headerTable, string prefix, int docEntry, bool draft)
        {
            var where = Db.Where("DocEntry", docEntry);
            var head = App.Db.Select(headerTable, where);
            if (head.Count == 0)
                throw new Exception("Document not found: " + headerTable + " " + docEntry);
            Fill(Header, head);
            string order = App.Db.Fields(prefix + "1").Exists(f => f.Name == "LineNum") ? "LineNum" : null;
            Fill(Lines, App.Db.Select(prefix + "1", where, order));
            Fill(Ds(kind.Tax), App.Db.Select(prefix + "4", where));
            Fill(Ds(kind.Address), App.Db.Select(prefix + "12", where));
            Fill(Ds(kind.Expenses), App.Db.Select(prefix + "3", where));
            if (Ds(kind.Address).Size == 0)
                Ds(kind.Address).AddBlank();
            isDraft = draft;
            loadedEntry = docEntry;
            cancelOf = 0;
            string docStatus = Get(Header, "DocStatus");
            string canceled = Get(Header, "Canceled");
            bool editable = draft || (docStatus != "C" && canceled != "Y" && canceled != "C");
            if (editable)
                AddTrailingLine();
            SetStatus(draft ? "6" : canceled == "Y" || canceled == "C" ? "3" : docStatus == "C" ? "2" : "1");
            SetEditable(editable);
            AddSeriesValue();
            ShowMatrixOfType();
        }

        /// <summary>The cancellation document of a stored one: its data, Canceled = 'C', add mode.</summary>
        public void LoadCancellation(int docEntry)
        {
            Load(kind.Header, kind.Prefix, docEntry, false);
            SetIf(Header, "Canceled", "C");
            loadedEntry = 0;
            cancelOf = docEntry;
            form.SetModeQuietly(BoFormMode.fm_ADD_MODE);
            UpdateButton();
        }

        private static void Fill(DBDataSource ds, List<Dictionary<string, string>> rows)
        {
            ds.Records.Clear();
            foreach (var r in rows)
            {
                var rec = ds.AddBlank();
                foreach (var f in ds.FieldList)
                    if (r.TryGetValue(f.Name, out var v))
                        rec[f.Name] = f.Numeric && v == "" ? "0" : v;
            }
        }

        public override void ItemChanged(Item item)
        {
            if (form.Mode == BoFormMode.fm_FIND_MODE)
                return;
            base.ItemChanged(item);
            UpdateButton();
            if (item.UniqueID == "4")
                FillBusinessPartner(item.GetValue());
            else if (item.UniqueID == "3")
                ShowMatrixOfType();
        }

        /// <summary>Copies the business partner's name, default addresses and currency to the document.</summary>
        private void FillBusinessPartner(string cardCode)
        {
            // Only the name, the default ship-to and bill-to codes and addresses, and the currency
            // are copied from the business partner in this stub. The SAP Business One client also
            // takes further partner defaults, such as payment terms.
            var h = Header;
            var bp = App.Db.Select("OCRD", Db.Where("CardCode", cardCode));
            if (bp.Count == 0)
                return;
            var p = bp[0];
            string Val(Dictionary<string, string> r, string k) => r.TryGetValue(k, out var v) ? v : "";
            SetIf(h, "CardName", Val(p, "CardName"));
            SetIf(h, "ShipToCode", Val(p, "ShipToDef"));
            SetIf(h, "PayToCode", Val(p, "BillToDef"));
            string cur = Val(p, "Currency");
            if (cur != "" && cur != "##")
                SetIf(h, "DocCur", cur);
            var addr = Ds(kind.Address);
            if (addr.Size == 0)
                addr.AddBlank();
            foreach (var type in new[] { "S", "B" })
            {
                string name = Val(p, type == "S" ? "ShipToDef" : "BillToDef");
                var rows = App.Db.Select("CRD1", Db.Where("CardCode", cardCode, "AdresType", type, "Address", name));
                var a = rows.Count > 0 ? rows[0] : new Dictionary<string, string>();
                foreach (var f in Documents.AddressFields)
                    SetIf(addr, f + type, Val(a, f));
            }
        }

        public override void MatrixChanged(Matrix matrix, Column column, int row)
        {
            base.MatrixChanged(matrix, column, row);
            UpdateButton();
            var lines = Lines;
            if (column == null)
            {
                if (lines.Size == 0 || Get(lines, "ItemCode", lines.Size - 1) != "" || Get(lines, "Dscription", lines.Size - 1) != "")
                    AddTrailingLine();
                return;
            }
            int r = row - 1;
            string alias = column.Alias ?? "";
            bool keyColumn = (matrix.Item.UniqueID == "38" && alias == "ItemCode") || (matrix.Item.UniqueID == "39" && alias == "Dscription");
            if (keyColumn && matrix.GetCell(column, row) != "")
            {
                // In this stub, entering an item code fills only its description, quantity 1, open
                // status and a taxable flag; no unit price is looked up. The SAP Business One
                // client prices the line from the business partner's price list.
                if (alias == "ItemCode")
                {
                    var item = App.Db.Select("OITM", Db.Where("ItemCode", matrix.GetCell(column, row)));
                    if (item.Count > 0 && item[0].TryGetValue("ItemName", out var name))
                        SetIf(lines, "Dscription", name, r);
                }
                if (lines.Number("Quantity", r) == 0)
                    SetIf(lines, "Quantity", "1", r);
                SetIf(lines, "LineStatus", "O", r);
                if (Get(lines, "TaxStatus", r) == "")
                    SetIf(lines, "TaxStatus", "Y", r);
                if (row == lines.Size)
                    AddTrailingLine();
            }
            // Only the line's own Price, PriceBefDi and LineTotal are recalculated in this stub,
            // so VatSum, DiscSum and DocTotal keep whatever values they had. The SAP Business One
            // client recomputes the tax and the document total as lines change.
            double qty = lines.HasField("Quantity") ? lines.Number("Quantity", r) : 0;
            switch (alias)
            {
                case "ItemCode":
                case "Quantity":
                case "Price":
                    if (lines.HasField("Price") && lines.HasField("LineTotal") && Get(lines, "ItemCode", r) != "")
                        SetIf(lines, "LineTotal", Host.Format(qty * lines.Number("Price", r)), r);
                    break;
                case "PriceBefDi":
                case "DiscPrcnt":
                    if (lines.HasField("Price") && lines.HasField("PriceBefDi"))
                    {
                        double disc = lines.HasField("DiscPrcnt") ? lines.Number("DiscPrcnt", r) : 0;
                        SetIf(lines, "Price", Host.Format(lines.Number("PriceBefDi", r) * (1 - disc / 100)), r);
                        if (lines.HasField("LineTotal") && Get(lines, "ItemCode", r) != "")
                            SetIf(lines, "LineTotal", Host.Format(qty * lines.Number("Price", r)), r);
                    }
                    break;
                case "LineTotal":
                    if (lines.HasField("Price") && qty != 0 && Get(lines, "ItemCode", r) != "")
                        SetIf(lines, "Price", Host.Format(lines.Number("LineTotal", r) / qty), r);
                    break;
            }
            if (alias == "Price" && lines.HasField("PriceBefDi") && (!lines.HasField("DiscPrcnt") || lines.Number("DiscPrcnt", r) == 0))
                SetIf(lines, "PriceBefDi", Get(lines, "Price", r), r);
        }

        public override void ModeChanged(BoFormMode oldMode, BoFormMode newMode)
        {
            // The client enables button 1 again with each change of the form mode.
            form.Items.Item("1").Enabled = true;
            if (newMode == BoFormMode.fm_FIND_MODE)
                ClearForFind();
            else if (newMode == BoFormMode.fm_ADD_MODE)
                ClearToNew();
            UpdateButton();
        }

        public override bool Press(Item item)
        {
            switch (item.UniqueID)
            {
                case "1":
                    switch (form.Mode)
                    {
                        case BoFormMode.fm_ADD_MODE: return AddDocument();
                        case BoFormMode.fm_UPDATE_MODE: return UpdateDocument();
                        case BoFormMode.fm_FIND_MODE: return Find();
                        default:
                            App.CloseForm(form);
                            return true;
                    }
                case "91":
                    DocumentForms.OpenFreight(form, kind);
                    return true;
                case "112":
                    form.PaneLevel = 1;
                    return true;
            }
            return base.Press(item);
        }

        private void Reload(int docEntry)
        {
            Load(kind.Header, kind.Prefix, docEntry, false);
            form.SetModeQuietly(BoFormMode.fm_OK_MODE);
            UpdateButton();
        }

        private bool AddDocument()
        {
            if (!App.RaiseFormData(form, BoEventTypes.et_FORM_DATA_ADD, true, true, "", kind.ObjCode))
                return false;
            int docEntry = Store(false, out string error);
            if (docEntry <= 0)
            {
                App.StatusBar.SetText(error, BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Error);
                App.RaiseFormData(form, BoEventTypes.et_FORM_DATA_ADD, false, false, "", kind.ObjCode);
                return false;
            }
            if (cancelOf > 0)
                App.Db.Execute("UPDATE " + Db.Name(kind.Header) + " SET \"CANCELED\" = 'Y' WHERE \"DocEntry\" = @p0", cancelOf);
            App.StatusBar.SetText("Operation completed successfully", BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Success);
            // While the after-event runs, the form holds the keys of the document just added.
            var added = App.Db.Select(kind.Header, Db.Where("DocEntry", docEntry));
            SetIf(Header, "DocEntry", docEntry.ToString(CultureInfo.InvariantCulture));
            if (added.Count > 0)
                SetIf(Header, "DocNum", added[0]["DocNum"]);
            App.RaiseFormData(form, BoEventTypes.et_FORM_DATA_ADD, false, true, DocumentForms.ObjectKey(docEntry), kind.ObjCode);
            if (App.Forms.Exists(form.UniqueID))
                Reload(docEntry);
            return true;
        }

        private bool UpdateDocument()
        {
            int docEntry = loadedEntry;
            string type = isDraft ? ((int)BoObjectTypes.oDrafts).ToString(CultureInfo.InvariantCulture) : kind.ObjCode;
            if (!App.RaiseFormData(form, BoEventTypes.et_FORM_DATA_UPDATE, true, true, DocumentForms.ObjectKey(docEntry), type))
                return false;
            var company = App.DICompany;
            var doc = (Documents)company.GetBusinessObject(isDraft ? BoObjectTypes.oDrafts : kind.ObjType);
            bool ok = doc.GetByKey(docEntry);
            if (ok)
            {
                WriteDocument(doc, true);
                ok = doc.Update() == 0;
            }
            if (!ok)
            {
                App.StatusBar.SetText(company.GetLastErrorDescription(), BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Error);
                App.RaiseFormData(form, BoEventTypes.et_FORM_DATA_UPDATE, false, false, DocumentForms.ObjectKey(docEntry), type);
                return false;
            }
            App.StatusBar.SetText("Operation completed successfully", BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Success);
            App.RaiseFormData(form, BoEventTypes.et_FORM_DATA_UPDATE, false, true, DocumentForms.ObjectKey(docEntry), type);
            if (App.Forms.Exists(form.UniqueID))
            {
                if (isDraft)
                {
                    Load("ODRF", "DRF", docEntry, true);
                    form.SetModeQuietly(BoFormMode.fm_ADD_MODE);
                    UpdateButton();
                }
                else
                    Reload(docEntry);
            }
            return true;
        }

        private bool Find()
        {
            var h = Header;
            // This stub matches only DocNum and Series and opens the matching document with the
            // lowest DocEntry; with neither filled, that is the lowest DocEntry of the table. The
            // SAP Business One client's find mode also matches the other filled fields and offers
            // a list to choose from when several documents match.
            string docNum = Get(h, "DocNum").Trim();
            string series = Get(h, "Series").Trim();
            var where = new List<KeyValuePair<string, object>>();
            if (int.TryParse(docNum, out int n) && n != 0)
                where.Add(new KeyValuePair<string, object>("DocNum", n));
            if (int.TryParse(series, out int s) && s != 0)
                where.Add(new KeyValuePair<string, object>("Series", s));
            var rows = App.Db.Select(kind.Header, where, "DocEntry");
            if (rows.Count == 0 || !int.TryParse(rows[0]["DocEntry"], out int docEntry))
            {
                App.StatusBar.SetText("No matching records found", BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Warning);
                return false;
            }
            Reload(docEntry);
            App.RaiseFormData(form, BoEventTypes.et_FORM_DATA_LOAD, true, true, DocumentForms.ObjectKey(docEntry), kind.ObjCode);
            App.RaiseFormData(form, BoEventTypes.et_FORM_DATA_LOAD, false, true, DocumentForms.ObjectKey(docEntry), kind.ObjCode);
            return true;
        }

        public void SaveAsDraft()
        {
            string type = ((int)BoObjectTypes.oDrafts).ToString(CultureInfo.InvariantCulture);
            if (!App.RaiseFormData(form, BoEventTypes.et_FORM_DATA_ADD, true, true, "", type))
                return;
            int docEntry = Store(true, out string error);
            if (docEntry <= 0)
            {
                App.StatusBar.SetText(error, BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Error);
                App.RaiseFormData(form, BoEventTypes.et_FORM_DATA_ADD, false, false, "", type);
                return;
            }
            App.RaiseFormData(form, BoEventTypes.et_FORM_DATA_ADD, false, true, DocumentForms.ObjectKey(docEntry), type);
            if (App.Forms.Exists(form.UniqueID))
            {
                form.SetModeQuietly(BoFormMode.fm_ADD_MODE);
                ClearToNew();
                UpdateButton();
            }
        }

        /// <summary>Adds the form's document (or a draft of it) through the DI stand-in; returns the DocEntry or 0.</summary>
        private int Store(bool asDraft, out string error)
        {
            error = "";
            var company = App.DICompany;
            int rc;
            if (!asDraft && (isDraft || cancelOf > 0))
            {
                // From a draft or as a cancellation the document is made from the stored one, with its tax rows and user fields.
                var stored = (Documents)company.GetBusinessObject(isDraft ? BoObjectTypes.oDrafts : kind.ObjType);
                rc = stored.GetByKey(isDraft ? loadedEntry : cancelOf) ? 0 : -1;
                if (rc == 0)
                {
                    WriteDocument(stored, true);
                    rc = isDraft ? stored.SaveDraftToDocument() : stored.AddCopy(kind.ObjType, "CANCELED", "C");
                }
            }
            else
            {
                var doc = (Documents)company.GetBusinessObject(asDraft ? BoObjectTypes.oDrafts : kind.ObjType);
                if (asDraft)
                    doc.DocObjectCode = kind.ObjType;
                WriteDocument(doc, false);
                rc = doc.Add();
            }
            if (rc != 0)
            {
                error = company.GetLastErrorDescription();
                if (string.IsNullOrEmpty(error))
                    error = "Document could not be added (" + company.GetLastErrorCode() + ")";
                return 0;
            }
            int.TryParse(company.GetNewObjectKey(), out int docEntry);
            return docEntry;
        }

        private static DateTime? Date(string v)
        {
            if (DateTime.TryParseExact(v ?? "", "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
                return d;
            return null;
        }

        private static double Num(string v)
        {
            double.TryParse(v ?? "", NumberStyles.Float, CultureInfo.InvariantCulture, out double d);
            return d;
        }

        private static void UserFields(SAPbobsCOM.UserFields fields, DBDataSource ds, int record, Func<string, bool> take = null)
        {
            foreach (var f in ds.FieldList)
            {
                if (!f.Name.StartsWith("U_", StringComparison.OrdinalIgnoreCase) || (take != null && !take(f.Name)))
                    continue;
                string v = ds.GetValue(f.Name, record);
                if (v == "")
                    continue;
                try
                {
                    if (f.Numeric)
                        fields.Fields.Item(f.Name).Value = Num(v);
                    else if (f.Date)
                        fields.Fields.Item(f.Name).Value = Date(v) ?? DateTime.MinValue;
                    else
                        fields.Fields.Item(f.Name).Value = v;
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>Copies header, address, lines and freights from the data sources to a DI document.</summary>
        private void WriteDocument(Documents doc, bool update)
        {
            var h = Header;
            doc.CardCode = Get(h, "CardCode");
            if (Get(h, "CardName") != "") doc.CardName = Get(h, "CardName");
            if (Get(h, "DocType") == "S") doc.DocType = BoDocumentTypes.dDocument_Service;
            if (Date(Get(h, "DocDate")) is DateTime dd) doc.DocDate = dd;
            if (Date(Get(h, "DocDueDate")) is DateTime due) doc.DocDueDate = due;
            if (Date(Get(h, "TaxDate")) is DateTime td) doc.TaxDate = td;
            if (Get(h, "NumAtCard") != "") doc.NumAtCard = Get(h, "NumAtCard");
            if (Get(h, "Comments") != "") doc.Comments = Get(h, "Comments");
            if (Get(h, "ShipToCode") != "") doc.ShipToCode = Get(h, "ShipToCode");
            if (Get(h, "PayToCode") != "") doc.PayToCode = Get(h, "PayToCode");
            if (Get(h, "DocCur") != "") doc.DocCurrency = Get(h, "DocCur");
            if (Num(Get(h, "DiscPrcnt")) != 0) doc.DiscountPercent = Num(Get(h, "DiscPrcnt"));
            UserFields(doc.UserFields, h, 0);

            var addr = Ds(kind.Address);
            if (addr.Size > 0)
            {
                var ae = doc.AddressExtension;
                string A(string f) => Get(addr, f);
                if (A("StreetS") != "") ae.ShipToStreet = A("StreetS");
                if (A("StreetNoS") != "") ae.ShipToStreetNo = A("StreetNoS");
                if (A("BlockS") != "") ae.ShipToBlock = A("BlockS");
                if (A("CityS") != "") ae.ShipToCity = A("CityS");
                if (A("ZipCodeS") != "") ae.ShipToZipCode = A("ZipCodeS");
                if (A("CountyS") != "") ae.ShipToCounty = A("CountyS");
                if (A("StateS") != "") ae.ShipToState = A("StateS");
                if (A("CountryS") != "") ae.ShipToCountry = A("CountryS");
                if (A("StreetB") != "") ae.BillToStreet = A("StreetB");
                if (A("StreetNoB") != "") ae.BillToStreetNo = A("StreetNoB");
                if (A("BlockB") != "") ae.BillToBlock = A("BlockB");
                if (A("CityB") != "") ae.BillToCity = A("CityB");
                if (A("ZipCodeB") != "") ae.BillToZipCode = A("ZipCodeB");
                if (A("CountyB") != "") ae.BillToCounty = A("CountyB");
                if (A("StateB") != "") ae.BillToState = A("StateB");
                if (A("CountryB") != "") ae.BillToCountry = A("CountryB");
                UserFields(ae.UserFields, addr, 0);
            }

            var lines = Lines;
            bool service = Get(h, "DocType") == "S";
            int existing = update ? doc.Lines.Count : 0;
            int n = 0;
            for (int r = 0; r < lines.Size; r++)
            {
                string key = service ? Get(lines, "Dscription", r) : Get(lines, "ItemCode", r);
                if (key == "")
                    continue;
                if (n < existing)
                    doc.Lines.SetCurrentLine(n);
                else if (n > 0)
                    doc.Lines.Add();
                n++;
                var l = doc.Lines;
                if (!service) l.ItemCode = Get(lines, "ItemCode", r);
                if (Get(lines, "Dscription", r) != "") l.ItemDescription = Get(lines, "Dscription", r);
                if (!service)
                {
                    l.Quantity = Num(Get(lines, "Quantity", r));
                    l.Price = Num(Get(lines, "Price", r));
                }
                else
                    l.LineTotal = Num(Get(lines, "LineTotal", r));
                if (Get(lines, "TaxCode", r) != "") l.TaxCode = Get(lines, "TaxCode", r);
                if (Get(lines, "WhsCode", r) != "") l.WarehouseCode = Get(lines, "WhsCode", r);
                UserFields(l.UserFields, lines, r);
            }

            var exp = Ds(kind.Expenses);
            int existingExp = update ? doc.Expenses.Count : 0;
            int e = 0;
            for (int r = 0; r < exp.Size; r++)
            {
                if (!int.TryParse(Get(exp, "ExpnsCode", r), out int code))
                    continue;
                if (e < existingExp)
                    doc.Expenses.SetCurrentLine(e);
                else if (e > 0)
                    doc.Expenses.Add();
                e++;
                doc.Expenses.ExpenseCode = code;
                doc.Expenses.LineTotal = Num(Get(exp, "LineTotal", r));
                if (Get(exp, "TaxCode", r) != "") doc.Expenses.TaxCode = Get(exp, "TaxCode", r);
                UserFields(doc.Expenses.UserFields, exp, r);
            }
        }

        /// <summary>Takes the freight window's rows back into the document's freight records.</summary>
        public void TakeFreights(Matrix m)
        {
            var exp = Ds(kind.Expenses);
            var old = new List<Dictionary<string, string>>(exp.Records);
            exp.Records.Clear();
            double total = 0;
            for (int row = 1; row <= m.RowCount; row++)
            {
                string code = m.GetCell(m.Columns.Item("1"), row);
                double amount = Num(m.GetCell(m.Columns.Item("3"), row));
                bool had = old.Exists(x => x.TryGetValue("ExpnsCode", out var c) && c == code);
                if (amount == 0 && !had)
                    continue;
                var rec = exp.AddBlank();
                foreach (var col in m.Columns.List)
                    if (col.Alias != null && exp.HasField(col.Alias))
                        rec[exp.Field(col.Alias).Name] = m.GetCell(col, row);
                total += amount;
            }
            // In this stub only TotalExpns takes the new freight sum, and DocTotal is left
            // unchanged. The SAP Business One client also carries the freight into the document
            // total.
            SetIf(Header, "TotalExpns", Host.Format(total));
            if (form.Mode == BoFormMode.fm_OK_MODE)
                form.SetModeQuietly(BoFormMode.fm_UPDATE_MODE);
            UpdateButton();
        }
    }

    /// <summary>The user-fields side form: edits go to the document form, which turns to update mode.</summary>
    internal sealed class SideFormLogic : FormLogic
    {
        private readonly Form parent;

        public SideFormLogic(Form form, Form parent) : base(form)
        {
            this.parent = parent;
        }

        public override void ItemChanged(Item item)
        {
            if (parent.Mode == BoFormMode.fm_OK_MODE)
                parent.SetModeQuietly(BoFormMode.fm_UPDATE_MODE);
            form.SetModeQuietly(parent.Mode);
            if (parent.Logic is DocumentLogic d)
                d.UpdateButton();
        }
    }

    /// <summary>The freight window: "1" in update mode writes the freights back to the document; it then closes.</summary>
    internal sealed class FreightLogic : FormLogic
    {
        private readonly Form parent;

        public FreightLogic(Form form, Form parent, DocKind kind) : base(form)
        {
            this.parent = parent;
        }

        public override bool Press(Item item)
        {
            if (item.UniqueID == "1")
            {
                if (form.Mode == BoFormMode.fm_UPDATE_MODE && parent.Application.Forms.Exists(parent.UniqueID))
                    ((DocumentLogic)parent.Logic).TakeFreights((Matrix)form.Items.Item("3").Specific);
                form.Application.CloseForm(form);
                return true;
            }
            return base.Press(item);
        }
    }
}
