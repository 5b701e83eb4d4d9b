// Stand-in for the ERP's DI API (SAPbobsCOM): marketing documents and drafts over the ERP's document tables (O***, ***1 ... ***21).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;

namespace SAPbobsCOM
{
    /// <summary>
    /// One document of a given object type. Header in O{p}, lines {p}1, line expenses {p}2, header expenses {p}3,
    /// tax jurisdictions {p}4 (RelateType 1 line, 2 line expense, 3 header expense), down payments drawn {p}9,
    /// special lines {p}10, address extension {p}12, references {p}21.
    /// </summary>
    public class Documents
    {
        internal readonly Company Co;
        readonly BoObjectTypes type;
        readonly string p;
        internal Rec H = new Rec();
        bool loaded;

        internal Documents(Company company, BoObjectTypes type)
        {
            Co = company;
            this.type = type;
            p = Prefix(type);
        }

        /// <summary>Table prefix of a document type (INV for invoices ...), null for non-documents.</summary>
        internal static string Prefix(BoObjectTypes t)
        {
            switch (t)
            {
                case BoObjectTypes.oQuotations: return "QUT";
                case BoObjectTypes.oOrders: return "RDR";
                case BoObjectTypes.oDeliveryNotes: return "DLN";
                case BoObjectTypes.oReturns: return "RDN";
                case BoObjectTypes.oInvoices: return "INV";
                case BoObjectTypes.oCreditNotes: return "RIN";
                case BoObjectTypes.oDownPayments: return "DPI";
                case BoObjectTypes.oReturnRequest: return "RRR";
                case BoObjectTypes.oDrafts: return "DRF";
                case BoObjectTypes.oPurchaseOrders: return "POR";
                case BoObjectTypes.oPurchaseDeliveryNotes: return "PDN";
                case BoObjectTypes.oPurchaseInvoices: return "PCH";
                case BoObjectTypes.oPurchaseCreditNotes: return "RPC";
                case BoObjectTypes.oPurchaseReturns: return "RPD";
                default: return null;
            }
        }

        string HeaderTable => "O" + p;
        internal string T(string n) => p + n;

        // ---- header ----
        string S(string k) => Cv.Str(H.Get(k));
        int I(string k) => Cv.Int(H.Get(k));
        double D(string k) => Cv.Dbl(H.Get(k));
        DateTime Dt(string k) => Cv.Date(H.Get(k));
        void P(string k, object v) => H.Set(k, v);
        BoYesNoEnum YN(string k) => S(k) == "Y" ? BoYesNoEnum.tYES : BoYesNoEnum.tNO;

        public string Address { get => S("Address"); set => P("Address", value); }
        public string Address2 { get => S("Address2"); set => P("Address2", value); }
        public int AgentCode { get => I("AgentCode"); set => P("AgentCode", value); }
        public int BPChannelCode { get => I("BPChCode"); set => P("BPChCode", value); }
        public int BPChannelContact { get => I("BPChCntc"); set => P("BPChCntc", value); }
        public int BPL_IDAssignedToInvoice { get => I("BPLId"); set => P("BPLId", value); }
        public DateTime CancelDate { get => Dt("CancelDate"); set => P("CancelDate", value); }
        public CancelStatusEnum CancelStatus =>
            S("CANCELED") == "C" ? CancelStatusEnum.csCancellation : S("CANCELED") == "Y" ? CancelStatusEnum.csYes : CancelStatusEnum.csNo;
        public string CardCode { get => S("CardCode"); set => P("CardCode", value); }
        public string CardName { get => S("CardName"); set => P("CardName", value); }
        public string Comments { get => S("Comments"); set => P("Comments", value); }
        public int ContactPersonCode { get => I("CntctCode"); set => P("CntctCode", value); }
        public double DiscountPercent { get => D("DiscPrcnt"); set => P("DiscPrcnt", value); }
        public string DocCurrency { get => S("DocCur"); set => P("DocCur", value); }
        public DateTime DocDate { get => Dt("DocDate"); set => P("DocDate", value); }
        /// <summary>
        /// DocDueDate can only be set in this stub, unlike the DI API, where the property can also
        /// be read back.
        /// </summary>
        public DateTime DocDueDate { set => P("DocDueDate", value); }
        public int DocEntry => I("DocEntry");
        public int DocNum => I("DocNum");

        /// <summary>The document's type; for drafts the type it will become (ODRF.ObjType).</summary>
        public BoObjectTypes DocObjectCode
        {
            get
            {
                if (type != BoObjectTypes.oDrafts) return type;
                return H.Has("ObjType") ? (BoObjectTypes)Cv.Int(H.Get("ObjType")) : BoObjectTypes.oInvoices;
            }
            set { if (type == BoObjectTypes.oDrafts) P("ObjType", ((int)value).ToString()); }
        }
        public string DocObjectCodeEx => ((int)DocObjectCode).ToString();
        public double DocRate { get => D("DocRate"); set => P("DocRate", value); }
        public BoDocumentTypes DocType
        {
            get => S("DocType") == "S" ? BoDocumentTypes.dDocument_Service : BoDocumentTypes.dDocument_Items;
            set => P("DocType", value == BoDocumentTypes.dDocument_Service ? "S" : "I");
        }
        public BoStatus DocumentStatus => S("DocStatus") == "C" ? BoStatus.bost_Close : BoStatus.bost_Open;
        public double DownPaymentAmount => D("DpmAmnt");
        public string FederalTaxID { get => S("LicTradNum"); set => P("LicTradNum", value); }
        public string NumAtCard { get => S("NumAtCard"); set => P("NumAtCard", value); }
        public string PayToCode { get => S("PayToCode"); set => P("PayToCode", value); }
        public string Reference1 { get => S("Ref1"); set => P("Ref1", value); }
        public string Reference2 { get => S("Ref2"); set => P("Ref2", value); }
        public DateTime RequriedDate { get => Dt("ReqDate"); set => P("ReqDate", value); }
        public BoYesNoEnum ReserveInvoice { set => P("isIns", value == BoYesNoEnum.tYES ? "Y" : "N"); }
        public int SalesPersonCode { get => I("SlpCode"); set => P("SlpCode", value); }
        public int Series { get => I("Series"); set => P("Series", value); }
        /// <summary>Text part of the document number; the stand-in numbers documents without prefixes.</summary>
        public string SeriesString => "";
        public string ShipToCode { get => S("ShipToCode"); set => P("ShipToCode", value); }
        /// <summary>
        /// TaxDate can only be set in this stub, unlike the DI API, where the property can also be
        /// read back.
        /// </summary>
        public DateTime TaxDate { set => P("TaxDate", value); }
        public double TotalDiscount { get { Recalc(); return D("DiscSum"); } }
        public string TrackingNumber { get => S("TrackNo"); set => P("TrackNo", value); }
        public string TransportationCode { get => S("TrnspCode"); set => P("TrnspCode", value); }
        public BoYesNoEnum UseShpdGoodsAct { get => YN("UseShpdGd"); set => P("UseShpdGd", value == BoYesNoEnum.tYES ? "Y" : "N"); }
        public double VatSum { get { Recalc(); return D("VatSum"); } }

        // Payment terms of the document (OCTG by GroupNum).
        Dictionary<string, object> Terms()
        {
            var rows = Co.Select("SELECT * FROM \"OCTG\" WHERE \"GroupNum\" = @p0", I("GroupNum"));
            return rows.Count > 0 ? rows[0] : new Dictionary<string, object>();
        }
        public int ExtraDays => Cv.Int(Terms().TryGetValue("ExtraDays", out var v) ? v : null);
        public int ExtraMonth => Cv.Int(Terms().TryGetValue("ExtraMonth", out var v) ? v : null);
        public BoPayTermDueTypes StartFrom
        {
            get
            {
                switch (Cv.Str(Terms().TryGetValue("PayDuMonth", out var v) ? v : null))
                {
                    case "S": return BoPayTermDueTypes.pdt_MonthStart;
                    case "H": return BoPayTermDueTypes.pdt_HalfMonth;
                    case "E": return BoPayTermDueTypes.pdt_MonthEnd;
                    default: return BoPayTermDueTypes.pdt_None;
                }
            }
        }

        public UserFields UserFields => new UserFields(Co, HeaderTable, H);

        // ---- collections ----
        static void LineInit(RecList l, Rec r) { r.V["LineNum"] = l.NextInt("LineNum"); }

        public DocumentLines Lines
        {
            get
            {
                var l = H.Kid("Lines");
                l.Init = LineInit;
                return new DocumentLines(this, l);
            }
        }
        public DocumentExpenses Expenses
        {
            get
            {
                var l = H.Kid("Expenses");
                l.Init = LineInit;
                return new DocumentExpenses(this, l);
            }
        }
        public AddressExtension AddressExtension => new AddressExtension(this, H.Kid("Address"));
        public DownPaymentsToDraw DownPaymentsToDraw => new DownPaymentsToDraw(this, H.Kid("Dpm"));
        public DocumentReferences DocumentReferences => new DocumentReferences(this, H.Kid("Refs"));
        public SpecialLines SpecialLines => new SpecialLines(this, H.Kid("Special"));

        // ---- totals ----

        /// <summary>
        /// Plain totals: line total = price x quantity (set by the line setters); tax of a jurisdiction =
        /// TaxSum + external amount (FC amount x rate when only that is given); line/expense VatSum = sum of
        /// their jurisdictions (kept as stored when they have none); DocTotal = lines - discount + line expenses + header expenses + tax - drawn down payments.
        /// </summary>
        internal void Recalc()
        {
            string local = LocalCurrency();
            string cur = S("DocCur");
            bool foreign = cur != "" && local != "" && cur != local;
            double rate = D("DocRate") > 0 ? D("DocRate") : 1;
            double lines = 0, expenses = 0, tax = 0;

            // Tax of a line or expense: the sum of its jurisdictions, or its own VatSum when it has none.
            double Jur(Rec owner)
            {
                var list = owner.Kid("Tax").Kept.ToList();
                // A line or expense without jurisdiction rows keeps whatever VatSum it was given,
                // and jurisdiction rows are only summed. This stub never derives tax from TaxCode
                // or VatGroup, whereas the DI API calculates the tax from the tax code.
                if (list.Count == 0) return Cv.Dbl(owner.Get("VatSum"));
                double sum = 0;
                foreach (var j in list)
                {
                    double ext = Cv.Dbl(j.Get("ExtTaxSum"));
                    if (ext == 0) ext = Cv.Dbl(j.Get("ExtTaxSumF")) * rate;
                    sum += Cv.Dbl(j.Get("TaxSum")) + ext;
                }
                return sum;
            }
            void Money(Rec r)
            {
                double lt = Cv.Dbl(r.Get("LineTotal"));
                r.V["TotalFrgn"] = foreign ? lt / rate : 0.0;
                r.V["TotalSumSy"] = lt;
            }

            foreach (var line in H.Kid("Lines").Kept)
            {
                Money(line);
                lines += Cv.Dbl(line.Get("LineTotal"));
                double lineTax = Jur(line);
                foreach (var le in line.Kid("Expenses").Kept)
                {
                    Money(le);
                    expenses += Cv.Dbl(le.Get("LineTotal"));
                    double t = Jur(le);
                    le.V["VatSum"] = t;
                    tax += t;
                }
                line.V["VatSum"] = lineTax;
                tax += lineTax;
            }
            double headerExpenses = 0;
            foreach (var ex in H.Kid("Expenses").Kept)
            {
                Money(ex);
                headerExpenses += Cv.Dbl(ex.Get("LineTotal"));
                double t = Jur(ex);
                ex.V["VatSum"] = t;
                tax += t;
            }
            expenses += headerExpenses;
            double disc = Math.Round(lines * D("DiscPrcnt") / 100, 6);
            // A draw given only by its amount (AmountToDraw, as both wizards set it) draws that amount gross.
            double drawn = H.Kid("Dpm").Kept.Sum(d => Cv.Dbl(d.Get("Gross") ?? d.Get("DrawnSum")));
            double total = lines - disc + expenses + tax - drawn;
            H.V["DiscSum"] = disc;
            H.V["TotalExpns"] = headerExpenses;
            H.V["VatSum"] = tax;
            H.V["DpmAppl"] = drawn;
            H.V["DocTotal"] = total;
            H.V["DocTotalSy"] = total;
            H.V["DocTotalFC"] = foreign ? total / rate : 0.0;
            H.V["VatSumFC"] = foreign ? tax / rate : 0.0;
        }

        string localCurrency;
        internal string LocalCurrency()
        {
            if (localCurrency == null) localCurrency = Cv.Str(Co.Adm().TryGetValue("MainCurncy", out var v) ? v : null);
            return localCurrency;
        }

        internal bool Foreign => S("DocCur") != "" && S("DocCur") != LocalCurrency();

        // ---- life cycle ----

        public bool GetByKey(int DocEntry)
        {
            Co.ClearError();
            var rows = Co.Select("SELECT * FROM " + Company.Q(HeaderTable) + " WHERE \"DocEntry\" = @p0", DocEntry);
            if (rows.Count == 0)
            {
                Co.Fail(-2028, "No matching records found");
                return false;
            }
            H = new Rec { Touched = true };
            foreach (var kv in rows[0]) H.V[kv.Key] = kv.Value;
            var lines = H.Kid("Lines");
            foreach (var r in Load(T("1"), DocEntry, "\"VisOrder\", \"LineNum\"")) lines.Items.Add(r);
            Rec LineOf(object lineNum) => lines.Items.FirstOrDefault(l => Cv.Int(l.Get("LineNum")) == Cv.Int(lineNum));
            foreach (var r in Load(T("2"), DocEntry, "\"LineNum\", \"GroupNum\""))
                LineOf(r.Get("LineNum"))?.Kid("Expenses").Items.Add(r);
            var expenses = H.Kid("Expenses");
            foreach (var r in Load(T("3"), DocEntry, "\"LineNum\"")) expenses.Items.Add(r);
            foreach (var r in Load(T("4"), DocEntry, "\"RelateType\", \"LineNum\", \"GroupNum\", \"LineSeq\""))
            {
                Rec owner = null;
                switch (Cv.Int(r.Get("RelateType")))
                {
                    case 1: owner = LineOf(r.Get("LineNum")); break;
                    case 2:
                        var le = LineOf(r.Get("LineNum"))?.Kid("Expenses").Items;
                        int g = Cv.Int(r.Get("GroupNum"));
                        if (le != null && g < le.Count) owner = le[g];
                        break;
                    case 3: owner = expenses.Items.FirstOrDefault(e => Cv.Int(e.Get("LineNum")) == Cv.Int(r.Get("LineNum"))); break;
                }
                owner?.Kid("Tax").Items.Add(r);
            }
            foreach (var r in Load(T("12"), DocEntry, "\"DocEntry\"")) H.Kid("Address").Items.Add(r);
            foreach (var r in Load(T("9"), DocEntry, "\"LineNum\"")) H.Kid("Dpm").Items.Add(r);
            foreach (var r in Load(T("10"), DocEntry, "\"LineSeq\"")) H.Kid("Special").Items.Add(r);
            foreach (var r in Load(T("21"), DocEntry, "\"LineNum\"")) H.Kid("Refs").Items.Add(r);
            loaded = true;
            return true;
        }

        List<Rec> Load(string table, int docEntry, string order)
        {
            var list = new List<Rec>();
            if (Co.Columns(table).Count == 0) return list;
            foreach (var row in Co.Select("SELECT * FROM " + Company.Q(table) + " WHERE \"DocEntry\" = @p0 ORDER BY " + order, docEntry))
            {
                var r = new Rec { Touched = true };
                foreach (var kv in row) r.V[kv.Key] = kv.Value;
                list.Add(r);
            }
            return list;
        }

        /// <summary>Inserts the document: new DocEntry/DocNum (max + 1), GetNewObjectKey = DocEntry; 0 on success.</summary>
        public int Add()
        {
            int rc = Co.InTransaction(() =>
            {
                Validate();
                Co.Execute("LOCK TABLE " + Company.Q(HeaderTable) + " IN EXCLUSIVE MODE");
                int entry = Co.NextNumber(HeaderTable, "DocEntry");
                H.V["DocEntry"] = entry;
                // DocNum here is the header table's highest DocNum plus one, whatever Series
                // holds. The DI API instead takes the next number of the document's numbering
                // series.
                H.V["DocNum"] = Co.NextNumber(HeaderTable, "DocNum");
                Defaults();
                PartnerAddresses();
                OneRowPerJurisdiction();
                Recalc();
                Co.Insert(HeaderTable, H.V);
                WriteChildren(entry);
            });
            if (rc == 0)
            {
                Co.SetNewObjectKey(DocEntry.ToString());
                loaded = true;
            }
            else
            {
                H.V.Remove("DocEntry");
                H.V.Remove("DocNum");
            }
            return rc;
        }

        /// <summary>Writes back header, lines, expenses, jurisdictions, address extension, references and user fields.</summary>
        public int Update()
        {
            if (!loaded) return Co.Fail(-2028, "Document is not loaded; use GetByKey before Update");
            return Co.InTransaction(() =>
            {
                Validate();
                Defaults();
                OneRowPerJurisdiction();
                Recalc();
                Co.Update(HeaderTable, H.V, "DocEntry");
                DeleteChildren(DocEntry);
                WriteChildren(DocEntry);
            });
        }

        public int Remove()
        {
            if (!loaded) return Co.Fail(-2028, "Document is not loaded");
            int entry = DocEntry;
            int rc = Co.InTransaction(() =>
            {
                DeleteChildren(entry);
                Co.Execute("DELETE FROM " + Company.Q(HeaderTable) + " WHERE \"DocEntry\" = @p0", entry);
            });
            if (rc == 0) loaded = false;
            return rc;
        }

        /// <summary>Closes the document and its open lines.</summary>
        public int Close()
        {
            if (!loaded) return Co.Fail(-2028, "Document is not loaded");
            if (S("DocStatus") == "C") return Co.Fail(-5002, "Document is already closed");
            P("DocStatus", "C");
            foreach (var l in H.Kid("Lines").Items) l.Set("LineStatus", "C");
            return Update();
        }

        /// <summary>
        /// Posts a loaded draft as the document of its ObjType, with its tax rows and user fields;
        /// GetNewObjectKey then gives the new DocEntry and the draft is closed.
        /// </summary>
        public int SaveDraftToDocument()
        {
            if (type != BoObjectTypes.oDrafts || !loaded) return Co.Fail(-5002, "Only a loaded draft can be saved to a document");
            int rc = AddCopy(DocObjectCode, "DocStatus", "O");
            if (rc == 0)
                Co.Execute("UPDATE " + Company.Q(HeaderTable) + " SET \"DocStatus\" = 'C' WHERE \"DocEntry\" = @p0", DocEntry);
            return rc;
        }

        /// <summary>Adds a copy of this document as a new document of a type, with the given header values (name, value ...).</summary>
        internal int AddCopy(BoObjectTypes targetType, params object[] header)
        {
            var target = new Documents(Co, targetType) { H = H.Clone() };
            target.H.V.Remove("DocEntry");
            target.H.V.Remove("DocNum");
            for (int i = 0; i + 1 < header.Length; i += 2) target.H.V[(string)header[i]] = header[i + 1];
            return target.Add();
        }

        void Validate()
        {
            if (S("CardCode") == "") throw new DiException(-5002, "Business partner code (CardCode) is missing");
            var bp = Co.Select("SELECT \"CardName\" FROM \"OCRD\" WHERE \"CardCode\" = @p0", S("CardCode"));
            if (bp.Count == 0) throw new DiException(-10, "Invalid BP code '" + S("CardCode") + "'");
            if (S("CardName") == "") H.V["CardName"] = Cv.Str(bp[0]["CardName"]);
            if (!H.Kid("Lines").Kept.Any()) throw new DiException(-5002, "The document has no lines");
        }

        void Defaults()
        {
            void Def(string k, object v) { if (!H.Has(k)) H.V[k] = v; }
            Def("DocDate", DateTime.Today);
            Def("DocDueDate", H.Get("DocDate"));
            Def("TaxDate", H.Get("DocDate"));
            Def("DocCur", LocalCurrency());
            Def("DocRate", 1.0);
            Def("DocStatus", "O");
            Def("CANCELED", "N");
            Def("DocType", "I");
            if (type != BoObjectTypes.oDrafts) H.V["ObjType"] = ((int)type).ToString();
            else Def("ObjType", ((int)BoObjectTypes.oInvoices).ToString());
            foreach (var l in H.Kid("Lines").Kept)
            {
                if (!l.Has("LineStatus")) l.V["LineStatus"] = "O";
                if (!l.Has("Quantity")) l.V["Quantity"] = 1.0;
            }
            foreach (var e in H.Kid("Expenses").Kept)
                if (!e.Has("Status")) e.V["Status"] = "O";
        }

        /// <summary>The fields of a partner address (CRD1) that a document's address (suffix S or B) takes.</summary>
        internal static readonly string[] AddressFields = { "Street", "StreetNo", "Block", "Building", "City", "ZipCode", "County", "State", "Country" };

        /// <summary>As in the ERP, a document added without addresses takes the partner's default ship-to and bill-to.</summary>
        void PartnerAddresses()
        {
            var bp = Co.Select("SELECT \"ShipToDef\", \"BillToDef\" FROM \"OCRD\" WHERE \"CardCode\" = @p0", S("CardCode"))[0];
            var addr = H.Kid("Address").Current;
            foreach (var (side, code, def) in new[] { ("S", "ShipToCode", "ShipToDef"), ("B", "PayToCode", "BillToDef") })
            {
                if (S(code) == "") H.V[code] = Cv.Str(bp[def]);
                if (AddressFields.Any(f => Cv.Str(addr.Get(f + side)) != "")) continue;
                var rows = Co.Select("SELECT * FROM \"CRD1\" WHERE \"CardCode\" = @p0 AND \"AdresType\" = @p1 AND \"Address\" = @p2", S("CardCode"), side, S(code));
                if (rows.Count == 0) continue;
                foreach (var f in AddressFields)
                    if (rows[0].TryGetValue(f, out var v)) addr.Set(f + side, v);
            }
        }

        /// <summary>A line, line expense or freight holds one jurisdiction row per code: a row set later for a code replaces the earlier one.</summary>
        void OneRowPerJurisdiction()
        {
            var lines = H.Kid("Lines").Items;
            foreach (var owner in lines.Concat(lines.SelectMany(l => l.Kid("Expenses").Items)).Concat(H.Kid("Expenses").Items))
            {
                var rows = owner.Kid("Tax");
                for (int i = rows.Items.Count - 2; i >= 0; i--)
                {
                    string code = Cv.Str(rows.Items[i].Get("StaCode"));
                    if (code != "" && rows.Items.Skip(i + 1).Any(r => r.Keep && Cv.Str(r.Get("StaCode")) == code)) rows.Items.RemoveAt(i);
                }
                rows.Cur = Math.Max(0, Math.Min(rows.Cur, rows.Items.Count - 1));
            }
        }

        static readonly string[] ChildTables = { "1", "2", "3", "4", "9", "10", "12", "21" };

        void DeleteChildren(int entry)
        {
            foreach (var n in ChildTables)
                if (Co.Columns(T(n)).Count > 0)
                    Co.Execute("DELETE FROM " + Company.Q(T(n)) + " WHERE \"DocEntry\" = @p0", entry);
        }

        void WriteChildren(int entry)
        {
            string objType = ((int)DocObjectCode).ToString();
            Dictionary<string, object> Row(Rec r, params object[] kv)
            {
                var v = new Dictionary<string, object>(r.V) { ["DocEntry"] = entry };
                for (int i = 0; i < kv.Length; i += 2) v[(string)kv[i]] = kv[i + 1];
                return v;
            }
            void Tax(Rec owner, int relate, int lineNum, int group, object expnsCode)
            {
                int seq = 0;
                foreach (var j in owner.Kid("Tax").Kept)
                {
                    var v = Row(j, "RelateType", relate, "LineNum", lineNum, "GroupNum", group, "LineSeq", seq++, "ExpnsCode", expnsCode);
                    if (!j.Has("StcCode")) v["StcCode"] = owner.Get("TaxCode");
                    Co.Insert(T("4"), v);
                }
            }
            int vis = 0;
            foreach (var line in H.Kid("Lines").Kept)
            {
                int ln = Cv.Int(line.Get("LineNum"));
                line.V["VisOrder"] = vis;
                Co.Insert(T("1"), Row(line, "VisOrder", vis++, "ObjType", objType));
                int g = 0;
                foreach (var le in line.Kid("Expenses").Kept)
                {
                    Co.Insert(T("2"), Row(le, "LineNum", ln, "GroupNum", g, "ObjType", objType));
                    Tax(le, 2, ln, g, le.Get("ExpnsCode"));
                    g++;
                }
                Tax(line, 1, ln, 0, -1);
            }
            foreach (var ex in H.Kid("Expenses").Kept)
            {
                Co.Insert(T("3"), Row(ex, "ObjType", objType));
                Tax(ex, 3, Cv.Int(ex.Get("LineNum")), 0, ex.Get("ExpnsCode"));
            }
            var addr = H.Kid("Address").Current;
            Co.Insert(T("12"), Row(addr, "ObjType", objType));
            int n = 0;
            foreach (var d in H.Kid("Dpm").Kept) Co.Insert(T("9"), Row(d, "LineNum", n++, "ObjType", objType));
            n = 0;
            foreach (var s in H.Kid("Special").Kept) Co.Insert(T("10"), Row(s, "LineSeq", n++, "ObjType", objType));
            n = 0;
            foreach (var r in H.Kid("Refs").Kept) Co.Insert(T("21"), Row(r, "LineNum", n++, "ObjType", objType));
        }

        // ---- XML ----

        /// <summary>The document as XML: BOM/BO with AdmInfo/Object (this object's type) and one row tree.</summary>
        public string GetAsXML()
        {
            var xml = new XmlDocument();
            var bom = xml.AppendChild(xml.CreateElement("BOM"));
            var bo = bom.AppendChild(xml.CreateElement("BO"));
            var adm = bo.AppendChild(xml.CreateElement("AdmInfo"));
            adm.AppendChild(xml.CreateElement("Object")).InnerText = ((int)type).ToString();
            // The row tree nests child collections as list elements named by this stub's own keys,
            // with a t attribute giving value types. The DI API instead writes a separate element
            // per table, such as Documents and Document_Lines, each holding flat row elements.
            var row = WriteRec(xml, H);
            var code = xml.CreateElement("DocObjectCode");
            code.InnerText = DocObjectCodeEx;
            row.PrependChild(code);
            bo.AppendChild(row);
            return xml.OuterXml;
        }

        public void SaveXML(ref string FileName)
        {
            File.WriteAllText(FileName, GetAsXML());
        }

        static XmlElement WriteRec(XmlDocument xml, Rec r)
        {
            var e = xml.CreateElement("row");
            foreach (var kv in r.V)
            {
                if (kv.Value == null) continue;
                var f = xml.CreateElement(XmlConvert.EncodeLocalName(kv.Key));
                switch (kv.Value)
                {
                    case int i: f.SetAttribute("t", "i"); f.InnerText = i.ToString(CultureInfo.InvariantCulture); break;
                    case double d: f.SetAttribute("t", "f"); f.InnerText = d.ToString("R", CultureInfo.InvariantCulture); break;
                    case DateTime t: f.SetAttribute("t", "d"); f.InnerText = t.ToString("s", CultureInfo.InvariantCulture); break;
                    default: f.InnerText = kv.Value.ToString(); break;
                }
                e.AppendChild(f);
            }
            foreach (var kv in r.Kids)
            {
                var l = xml.CreateElement("list");
                l.SetAttribute("name", kv.Key);
                foreach (var c in kv.Value.Kept) l.AppendChild(WriteRec(xml, c));
                e.AppendChild(l);
            }
            return e;
        }

        static Rec ReadRec(XmlElement e)
        {
            var r = new Rec { Touched = true };
            foreach (XmlNode n in e.ChildNodes)
            {
                if (!(n is XmlElement c)) continue;
                if (c.Name == "list")
                {
                    var l = r.Kid(c.GetAttribute("name"));
                    foreach (XmlNode k in c.ChildNodes)
                        if (k is XmlElement ke) l.Items.Add(ReadRec(ke));
                    continue;
                }
                string key = XmlConvert.DecodeName(c.Name);
                switch (c.GetAttribute("t"))
                {
                    case "i": r.V[key] = int.Parse(c.InnerText, CultureInfo.InvariantCulture); break;
                    case "f": r.V[key] = double.Parse(c.InnerText, CultureInfo.InvariantCulture); break;
                    case "d": r.V[key] = DateTime.Parse(c.InnerText, CultureInfo.InvariantCulture); break;
                    default: r.V[key] = c.InnerText; break;
                }
            }
            return r;
        }

        /// <summary>Fills this (new) document from a row written by GetAsXML; keys of the source are dropped.</summary>
        internal void LoadFromXml(XmlElement row)
        {
            H = ReadRec(row);
            var code = H.Get("DocObjectCode");
            H.V.Remove("DocObjectCode");
            H.V.Remove("DocEntry");
            H.V.Remove("DocNum");
            if (type == BoObjectTypes.oDrafts && code != null) H.V["ObjType"] = Cv.Str(code);
            loaded = false;
        }
    }

    public class DocumentLines : RowSet
    {
        readonly Documents doc;
        internal DocumentLines(Documents doc, RecList list) : base(doc.Co, list, doc.T("1")) { this.doc = doc; }

        double Qty => G.Has("Quantity") ? D("Quantity") : 1;
        void Total() => P("LineTotal", Math.Round(D("Price") * Qty, 6));

        public string AccountCode { get => S("AcctCode"); set => P("AcctCode", value); }
        public void Add() => L.Add();
        public string Address { get => S("Address"); set => P("Address", value); }
        public string BarCode { get => S("CodeBars"); set => P("CodeBars", value); }
        public int BaseEntry { get => I("BaseEntry"); set => P("BaseEntry", value); }
        public int BaseLine { get => I("BaseLine", -1); set => P("BaseLine", value); }
        public int BaseType { get => I("BaseType", -1); set => P("BaseType", value); }
        /// <summary>
        /// Batch, serial and bin rows stay on the line in memory only. WriteChildren copies just a
        /// line's own values, so none of them reaches a table or stock. The DI API, by contrast,
        /// records them with the document.
        /// </summary>
        public BatchNumbers BatchNumbers => new BatchNumbers(Co, R.Kid("Batch"));
        public BinAllocations BinAllocations => new BinAllocations(Co, R.Kid("Bin"));
        public string CostingCode { get => S("OcrCode"); set => P("OcrCode", value); }
        public string CostingCode2 { get => S("OcrCode2"); set => P("OcrCode2", value); }
        public string CostingCode3 { get => S("OcrCode3"); set => P("OcrCode3", value); }
        public string CostingCode4 { get => S("OcrCode4"); set => P("OcrCode4", value); }
        public string CostingCode5 { get => S("OcrCode5"); set => P("OcrCode5", value); }
        public string Currency { get => S("Currency"); set => P("Currency", value); }
        public void Delete() => L.Delete();
        public double DiscountPercent
        {
            set
            {
                P("DiscPrcnt", value);
                if (G.Has("PriceBefDi")) P("Price", Math.Round(D("PriceBefDi") * (1 - value / 100), 6));
                Total();
            }
        }
        public DocumentLineExpenses Expenses => new DocumentLineExpenses(doc, R.Kid("Expenses"), doc.T("2"));
        public double Factor1 { get => D("Factor1"); set => P("Factor1", value); }
        public double Factor2 { get => D("Factor2"); set => P("Factor2", value); }
        public double Factor3 { get => D("Factor3"); set => P("Factor3", value); }
        public double Factor4 { get => D("Factor4"); set => P("Factor4", value); }
        public string FreeText { get => S("FreeTxt"); set => P("FreeTxt", value); }
        public double GrossBuyPrice => D("GrossBuyPr");
        public double Height1 { get => D("Height1"); set => P("Height1", value); }
        public double Height2 { get => D("Height2"); set => P("Height2", value); }
        public int Height2Unit { get => I("Hght2Unit"); set => P("Hght2Unit", value); }
        public int Hight1Unit { get => I("Hght1Unit"); set => P("Hght1Unit", value); }
        public string ItemCode { get => S("ItemCode"); set => P("ItemCode", value); }
        public string ItemDescription { get => S("Dscription"); set => P("Dscription", value); }
        public string ItemDetails { get => S("Text"); set => P("Text", value); }
        public double Lengh1 { get => D("Length1"); set => P("Length1", value); }
        public int Lengh1Unit { get => I("Len1Unit"); set => P("Len1Unit", value); }
        public double Lengh2 { get => D("Length2"); set => P("Length2", value); }
        public int Lengh2Unit { get => I("Len2Unit"); set => P("Len2Unit", value); }
        public int LineNum => I("LineNum");
        public BoStatus LineStatus => St("LineStatus");
        public double LineTotal { get => D("LineTotal"); set => P("LineTotal", value); }
        public BoDocLineType LineType { get => (BoDocLineType)I("LineType"); set => P("LineType", (int)value); }
        public double Price { get => D("Price"); set { P("Price", value); Total(); } }
        public string ProjectCode { get => S("Project"); set => P("Project", value); }
        public double Quantity { get => Qty; set { P("Quantity", value); if (G.Has("Price")) Total(); } }
        public double Rate { get => D("Rate"); set => P("Rate", value); }
        public double RowTotalFC { get { doc.Recalc(); return D("TotalFrgn"); } }
        public double RowTotalSC { get { doc.Recalc(); return D("TotalSumSy"); } }
        public int SalesPersonCode { get => I("SlpCode"); set => P("SlpCode", value); }
        public string SerialNum { get => S("SerialNum"); set => P("SerialNum", value); }
        public SerialNumbers SerialNumbers => new SerialNumbers(Co, R.Kid("Serial"));
        public DateTime ShipDate { get => T("ShipDate"); set => P("ShipDate", value); }
        public string ShipToCode { get => S("ShipToCode"); set => P("ShipToCode", value); }
        public int ShippingMethod { get => I("TrnsCode"); set => P("TrnsCode", value); }
        public string SupplierCatNum { get => S("SubCatNum"); set => P("SubCatNum", value); }
        public string TaxCode { get => S("TaxCode"); set => P("TaxCode", value); }
        public TaxJurisdictions TaxJurisdictions => new TaxJurisdictions(Co, R.Kid("Tax"), doc.T("4"));
        public BoYesNoEnum TaxLiable { get => YN("TaxStatus"); set => YN("TaxStatus", value); }
        public double UnitPrice
        {
            get => G.Has("PriceBefDi") ? D("PriceBefDi") : D("Price");
            set
            {
                P("PriceBefDi", value);
                P("Price", Math.Round(value * (1 - D("DiscPrcnt") / 100), 6));
                Total();
            }
        }
        public string Usage { get => S("Usage"); set => P("Usage", value); }
        public UserFields UserFields => UF;
        public string VatGroup { get => S("VatGroup"); set => P("VatGroup", value); }
        public string VendorNum { get => S("VendorNum"); set => P("VendorNum", value); }
        public int VisualOrder => G.Has("VisOrder") ? I("VisOrder") : Math.Max(0, L.Items.IndexOf(G));
        public double Volume { get => D("Volume"); set => P("Volume", value); }
        public int VolumeUnit { get => I("VolUnit"); set => P("VolUnit", value); }
        public string WarehouseCode { get => S("WhsCode"); set => P("WhsCode", value); }
        public double Weight1 { get => D("Weight1"); set => P("Weight1", value); }
        public int Weight1Unit { get => I("Wght1Unit"); set => P("Wght1Unit", value); }
        public double Weight2 { get => D("Weight2"); set => P("Weight2", value); }
        public int Weight2Unit { get => I("Wght2Unit"); set => P("Wght2Unit", value); }
        public double Width1 { get => D("Width1"); set => P("Width1", value); }
        public int Width1Unit { get => I("Wdth1Unit"); set => P("Wdth1Unit", value); }
        public double Width2 { get => D("Width2"); set => P("Width2", value); }
        public int Width2Unit { get => I("Wdth2Unit"); set => P("Wdth2Unit", value); }
    }

    /// <summary>Header expenses (freight), table {p}3.</summary>
    public class DocumentExpenses : RowSet
    {
        readonly Documents doc;
        internal DocumentExpenses(Documents doc, RecList list) : base(doc.Co, list, doc.T("3")) { this.doc = doc; }

        public void Add() => L.Add();
        public int BaseDocEntry { get => I("BaseAbsEnt"); set => P("BaseAbsEnt", value); }
        public int BaseDocLine { get => I("BaseLnNum"); set => P("BaseLnNum", value); }
        public int BaseDocType { get => I("BaseType", -1); set => P("BaseType", value); }
        public double DeductibleTaxSum { set => P("DedVatSum", value); }
        public string DistributionRule { set => P("OcrCode", value); }
        public string DistributionRule2 { set => P("OcrCode2", value); }
        public string DistributionRule3 { set => P("OcrCode3", value); }
        public string DistributionRule4 { set => P("OcrCode4", value); }
        public string DistributionRule5 { set => P("OcrCode5", value); }
        public int ExpenseCode { get => I("ExpnsCode"); set => P("ExpnsCode", value); }
        public int LineNum => I("LineNum");
        public double LineTotal { get => D("LineTotal"); set => P("LineTotal", value); }
        public double LineTotalFC { get { doc.Recalc(); return D("TotalFrgn"); } }
        public double LineTotalSys { get { doc.Recalc(); return D("TotalSumSy"); } }
        public string Remarks { get => S("Comments"); set => P("Comments", value); }
        public BoStatus Status => St("Status");
        public BoYesNoEnum Stock { get => YN("Stock"); set => YN("Stock", value); }
        public string TaxCode { get => S("TaxCode"); set => P("TaxCode", value); }
        public TaxJurisdictions TaxJurisdictions => new TaxJurisdictions(Co, R.Kid("Tax"), doc.T("4"));
        public double TaxSum { set => P("VatSum", value); }
        public UserFields UserFields => UF;
        public string VatGroup { get => S("VatGroup"); set => P("VatGroup", value); }
    }

    /// <summary>Expenses of the current document line, table {p}2.</summary>
    public class DocumentLineExpenses : RowSet
    {
        readonly Documents doc;
        internal DocumentLineExpenses(Documents doc, RecList list, string table) : base(doc.Co, list, table) { this.doc = doc; }

        public void Add() => L.Add();
        public string DistributionRule { get => S("OcrCode"); set => P("OcrCode", value); }
        public string DistributionRule2 { get => S("OcrCode2"); set => P("OcrCode2", value); }
        public string DistributionRule3 { get => S("OcrCode3"); set => P("OcrCode3", value); }
        public string DistributionRule4 { get => S("OcrCode4"); set => P("OcrCode4", value); }
        public string DistributionRule5 { get => S("OcrCode5"); set => P("OcrCode5", value); }
        public int ExpenseCode { get => I("ExpnsCode"); set => P("ExpnsCode", value); }
        public int GroupCode { get => I("GroupCode"); set => P("GroupCode", value); }
        /// <summary>The document line the expense belongs to; on saving it is the owning line's LineNum.</summary>
        public int LineNumber { set => P("LineNumber", value); }
        public double LineTotal { get => D("LineTotal"); set => P("LineTotal", value); }
        public double LineTotalFC { get { doc.Recalc(); return D("TotalFrgn"); } }
        public double LineTotalSys { get { doc.Recalc(); return D("TotalSumSy"); } }
        public string TaxCode { get => S("TaxCode"); set => P("TaxCode", value); }
        public TaxJurisdictions TaxJurisdictions => new TaxJurisdictions(Co, R.Kid("Tax"), doc.T("4"));
        public string VatGroup => S("VatGroup");
    }

    /// <summary>Tax jurisdictions of a line, a line expense or a header expense (table {p}4).</summary>
    public class TaxJurisdictions : RowSet
    {
        internal TaxJurisdictions(Company company, RecList list, string table) : base(company, list, table) { }

        public void Add() => L.Add();
        public double ExternalCalcTaxAmount { get => D("ExtTaxSum"); set => P("ExtTaxSum", value); }
        public double ExternalCalcTaxAmountFC { get => D("ExtTaxSumF"); set => P("ExtTaxSumF", value); }
        public double ExternalCalcTaxRate { get => D("ExtTaxRate"); set => P("ExtTaxRate", value); }
        public string JurisdictionCode { set => P("StaCode", value); }
        public int JurisdictionType { set => P("staType", value); }
        /// <summary>Tax of the jurisdiction from the ERP's own tax codes (not the external amounts).</summary>
        public double TaxAmount => D("TaxSum");
    }

    /// <summary>Ship-to and bill-to address of the document (table {p}12, one row).</summary>
    public class AddressExtension : RowSet
    {
        internal AddressExtension(Documents doc, RecList list) : base(doc.Co, list, doc.T("12")) { }

        public string BillToAddress2 { get => S("Address2B"); set => P("Address2B", value); }
        public string BillToAddress3 { get => S("Address3B"); set => P("Address3B", value); }
        public string BillToBlock { get => S("BlockB"); set => P("BlockB", value); }
        public string BillToBuilding { get => S("BuildingB"); set => P("BuildingB", value); }
        public string BillToCity { get => S("CityB"); set => P("CityB", value); }
        public string BillToCountry { get => S("CountryB"); set => P("CountryB", value); }
        public string BillToCounty { get => S("CountyB"); set => P("CountyB", value); }
        public string BillToState { get => S("StateB"); set => P("StateB", value); }
        public string BillToStreet { get => S("StreetB"); set => P("StreetB", value); }
        public string BillToStreetNo { get => S("StreetNoB"); set => P("StreetNoB", value); }
        public string BillToZipCode { get => S("ZipCodeB"); set => P("ZipCodeB", value); }
        public string ShipToAddress2 { get => S("Address2S"); set => P("Address2S", value); }
        public string ShipToAddress3 { get => S("Address3S"); set => P("Address3S", value); }
        public string ShipToAddressType { get => S("AddrTypeS"); set => P("AddrTypeS", value); }
        public string ShipToBlock { get => S("BlockS"); set => P("BlockS", value); }
        public string ShipToBuilding { get => S("BuildingS"); set => P("BuildingS", value); }
        public string ShipToCity { get => S("CityS"); set => P("CityS", value); }
        public string ShipToCountry { get => S("CountryS"); set => P("CountryS", value); }
        public string ShipToCounty { get => S("CountyS"); set => P("CountyS", value); }
        public string ShipToState { get => S("StateS"); set => P("StateS", value); }
        public string ShipToStreet { get => S("StreetS"); set => P("StreetS", value); }
        public string ShipToStreetNo { get => S("StreetNoS"); set => P("StreetNoS", value); }
        public string ShipToZipCode { get => S("ZipCodeS"); set => P("ZipCodeS", value); }
        public UserFields UserFields => UF;
    }

    /// <summary>Down payments drawn on the document (table {p}9: BaseAbs, DrawnSum, Gross ...).</summary>
    public class DownPaymentsToDraw : RowSet
    {
        internal DownPaymentsToDraw(Documents doc, RecList list) : base(doc.Co, list, doc.T("9")) { }

        public void Add() => L.Add();
        public double AmountToDraw { get => D("DrawnSum"); set => P("DrawnSum", value); }
        public double AmountToDrawFC { get => D("DrawnSumFc"); set => P("DrawnSumFc", value); }
        public double AmountToDrawSC { get => D("DrawnSumSc"); set => P("DrawnSumSc", value); }
        public int DocEntry { set => P("BaseAbs", value); }
        public double GrossAmountToDraw { get => D("Gross"); set => P("Gross", value); }
        public double GrossAmountToDrawFC { get => D("GrossFc"); set => P("GrossFc", value); }
        public double GrossAmountToDrawSC { get => D("GrossSc"); set => P("GrossSc", value); }

        /// <summary>Details of the drawn down payment: one incoming detail for the down payment document.</summary>
        public DownPaymentsToDrawDetails DownPaymentsToDrawDetails
        {
            get
            {
                var r = R;
                var list = r.Kid("Details");
                if (list.Items.Count == 0 && r.Has("BaseAbs"))
                {
                    var d = new Rec();
                    d.V["DocEntry"] = Cv.Int(r.Get("BaseAbs"));
                    d.V["LineType"] = (int)LineTypeEnum.pltIncoming;
                    list.Items.Add(d);
                }
                return new DownPaymentsToDrawDetails(Co, list);
            }
        }
    }

    public class DownPaymentsToDrawDetails : RowSet
    {
        internal DownPaymentsToDrawDetails(Company company, RecList list) : base(company, list, null) { }

        public double AmountToDraw { set => P("AmountToDraw", value); }
        public double AmountToDrawFC { get => D("AmountToDrawFC"); set => P("AmountToDrawFC", value); }
        public double AmountToDrawSC { get => D("AmountToDrawSC"); set => P("AmountToDrawSC", value); }
        public int DocEntry => I("DocEntry");
        public double GrossAmountToDraw { set => P("GrossAmountToDraw", value); }
        public double GrossAmountToDrawFC { get => D("GrossAmountToDrawFC"); set => P("GrossAmountToDrawFC", value); }
        public double GrossAmountToDrawSC { get => D("GrossAmountToDrawSC"); set => P("GrossAmountToDrawSC", value); }
        public LineTypeEnum LineType => (LineTypeEnum)I("LineType");
    }

    /// <summary>References to other objects (table {p}21: RefDocEntr, RefObjType, Remark).</summary>
    public class DocumentReferences : RowSet
    {
        internal DocumentReferences(Documents doc, RecList list) : base(doc.Co, list, doc.T("21")) { }

        public void Add() => L.Add();
        public int ReferencedDocEntry { set => P("RefDocEntr", value); }
        public ReferencedObjectTypeEnum ReferencedObjectType
        {
            get => (ReferencedObjectTypeEnum)I("RefObjType");
            set => P("RefObjType", ((int)value).ToString());
        }
        public string Remark { get => S("Remark"); set => P("Remark", value); }
    }

    /// <summary>Text and subtotal lines (table {p}10: AftLineNum, LineType T/S, LineText).</summary>
    public class SpecialLines : RowSet
    {
        internal SpecialLines(Documents doc, RecList list) : base(doc.Co, list, doc.T("10")) { }

        public void Add() => L.Add();
        public int AfterLineNumber { get => I("AftLineNum"); set => P("AftLineNum", value); }
        public string LineText { get => S("LineText"); set => P("LineText", value); }
        public BoDocSpecialLineType LineType
        {
            get => S("LineType") == "S" ? BoDocSpecialLineType.dslt_Subtotal : BoDocSpecialLineType.dslt_Text;
            set => P("LineType", value == BoDocSpecialLineType.dslt_Subtotal ? "S" : "T");
        }
    }

    /// <summary>Serial numbers of the current line (kept with the document object in memory).</summary>
    public class SerialNumbers : RowSet
    {
        internal SerialNumbers(Company company, RecList list) : base(company, list, "OSRN") { }

        public void Add() => L.Add();
        public int BaseLineNumber { get => I("BaseLineNumber"); set => P("BaseLineNumber", value); }
        public int BatchID { get => I("BatchID"); set => P("BatchID", value); }
        public DateTime ExpiryDate { get => T("ExpDate"); set => P("ExpDate", value); }
        public string InternalSerialNumber { get => S("DistNumber"); set => P("DistNumber", value); }
        public string ItemCode { get => S("ItemCode"); set => P("ItemCode", value); }
        public string Location { get => S("Location"); set => P("Location", value); }
        public DateTime ManufactureDate { get => T("MnfDate"); set => P("MnfDate", value); }
        public string ManufacturerSerialNumber { get => S("MnfSerial"); set => P("MnfSerial", value); }
        public string Notes { get => S("Notes"); set => P("Notes", value); }
        public double Quantity { get => D("Quantity"); set => P("Quantity", value); }
        public DateTime ReceptionDate { get => T("InDate"); set => P("InDate", value); }
        public int SystemSerialNumber { get => I("SysNumber"); set => P("SysNumber", value); }
        public int TrackingNote { get => I("TrackingNote"); set => P("TrackingNote", value); }
        public int TrackingNoteLine { get => I("TrackingNoteLine"); set => P("TrackingNoteLine", value); }
        public UserFields UserFields => UF;
        public DateTime WarrantyEnd { get => T("GrntExp"); set => P("GrntExp", value); }
        public DateTime WarrantyStart { get => T("GrntStart"); set => P("GrntStart", value); }
    }

    /// <summary>Batch numbers of the current line (kept with the document object in memory).</summary>
    public class BatchNumbers : RowSet
    {
        internal BatchNumbers(Company company, RecList list) : base(company, list, "OBTN") { }

        public void Add() => L.Add();
        public DateTime AddmisionDate { get => T("InDate"); set => P("InDate", value); }
        public int BaseLineNumber { get => I("BaseLineNumber"); set => P("BaseLineNumber", value); }
        public string BatchNumber { get => S("DistNumber"); set => P("DistNumber", value); }
        public DateTime ExpiryDate { get => T("ExpDate"); set => P("ExpDate", value); }
        public string InternalSerialNumber { get => S("LotNumber"); set => P("LotNumber", value); }
        public string ItemCode { get => S("ItemCode"); set => P("ItemCode", value); }
        public string Location { get => S("Location"); set => P("Location", value); }
        public string ManufacturerSerialNumber { get => S("MnfSerial"); set => P("MnfSerial", value); }
        public DateTime ManufacturingDate { get => T("MnfDate"); set => P("MnfDate", value); }
        public string Notes { get => S("Notes"); set => P("Notes", value); }
        public double Quantity { get => D("Quantity"); set => P("Quantity", value); }
        public int SystemSerialNumber { get => I("SysNumber"); set => P("SysNumber", value); }
        public int TrackingNote { get => I("TrackingNote"); set => P("TrackingNote", value); }
        public int TrackingNoteLine { get => I("TrackingNoteLine"); set => P("TrackingNoteLine", value); }
        public UserFields UserFields => UF;
    }

    /// <summary>Bin allocations of the current line (kept with the document object in memory).</summary>
    public class BinAllocations : RowSet
    {
        internal BinAllocations(Company company, RecList list) : base(company, list, null) { }

        public void Add() => L.Add();
        public BoYesNoEnum AllowNegativeQuantity { get => YN("AllowNeg"); set => YN("AllowNeg", value); }
        public int BaseLineNumber { get => I("BaseLineNumber"); set => P("BaseLineNumber", value); }
        public int BinAbsEntry { get => I("BinAbs"); set => P("BinAbs", value); }
        public double Quantity { get => D("Quantity"); set => P("Quantity", value); }
        public int SerialAndBatchNumbersBaseLine { get => I("SnBLine"); set => P("SnBLine", value); }
    }
}
