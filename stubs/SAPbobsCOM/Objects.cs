// Stand-in for the ERP's DI API (SAPbobsCOM): business partners, journal entries, permission tree, SBObob, company service and UDO general services.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SAPbobsCOM
{
    /// <summary>Business partner (OCRD) with its addresses (CRD1).</summary>
    public class BusinessPartners
    {
        readonly Company co;
        Rec bp;

        internal BusinessPartners(Company company) { co = company; }

        public bool GetByKey(string CardCode)
        {
            co.ClearError();
            var rows = co.Select("SELECT * FROM \"OCRD\" WHERE \"CardCode\" = @p0", CardCode);
            if (rows.Count == 0)
            {
                co.Fail(-2028, "No matching records found");
                bp = null;
                return false;
            }
            bp = new Rec { Touched = true };
            foreach (var kv in rows[0]) bp.V[kv.Key] = kv.Value;
            var addresses = bp.Kid("Addresses");
            foreach (var row in co.Select("SELECT * FROM \"CRD1\" WHERE \"CardCode\" = @p0 ORDER BY \"LineNum\", \"AdresType\", \"Address\"", CardCode))
            {
                var r = new Rec { Touched = true };
                foreach (var kv in row) r.V[kv.Key] = kv.Value;
                addresses.Items.Add(r);
            }
            return true;
        }

        public BPAddresses Addresses
        {
            get
            {
                if (bp == null) bp = new Rec();
                return new BPAddresses(co, bp.Kid("Addresses"));
            }
        }

        /// <summary>Writes back OCRD and the existing CRD1 rows (key CardCode, Address, AdresType).</summary>
        public int Update()
        {
            if (bp == null || !bp.Has("CardCode")) return co.Fail(-2028, "Business partner is not loaded");
            return co.InTransaction(() =>
            {
                co.Update("OCRD", bp.V, "CardCode");
                foreach (var a in bp.Kid("Addresses").Items)
                    co.Update("CRD1", a.V, "CardCode", "Address", "AdresType");
            });
        }
    }

    public class BPAddresses : RowSet
    {
        internal BPAddresses(Company company, RecList list) : base(company, list, "CRD1") { }

        public string AddressName => S("Address");
        public BoAddressType AddressType => S("AdresType") == "B" ? BoAddressType.bo_BillTo : BoAddressType.bo_ShipTo;
        /// <summary>
        /// Unlike the DI API, where these address properties can also be read, City, Country,
        /// State, Street, TaxCode and ZipCode can only be set in this stub.
        /// </summary>
        public string City { set => P("City", value); }
        public string Country { set => P("Country", value); }
        public string State { set => P("State", value); }
        public string Street { set => P("Street", value); }
        public string TaxCode { set => P("TaxCode", value); }
        public UserFields UserFields => UF;
        public string ZipCode { set => P("ZipCode", value); }
    }

    /// <summary>Journal entry (OJDT) with lines (JDT1); Add refuses an entry without lines or out of balance.</summary>
    public class JournalEntries
    {
        readonly Company co;
        readonly Rec je = new Rec();

        internal JournalEntries(Company company) { co = company; }

        public string Memo { set => je.Set("Memo", value); }
        public string Reference { set => je.Set("Ref1", value); }
        public JournalEntryLines Lines => new JournalEntryLines(co, je.Kid("Lines"));

        public int Add()
        {
            int rc = co.InTransaction(() =>
            {
                var lines = je.Kid("Lines").Kept.ToList();
                if (lines.Count < 2) throw new DiException(-5002, "A journal entry needs at least two lines");
                double debit = lines.Sum(l => Cv.Dbl(l.Get("Debit")));
                double credit = lines.Sum(l => Cv.Dbl(l.Get("Credit")));
                if (Math.Abs(debit - credit) > 0.000001) throw new DiException(-5002, "Unbalanced transaction (debit " + debit + ", credit " + credit + ")");
                foreach (var l in lines)
                    if (!l.Has("ShortName") && !l.Has("Account")) throw new DiException(-5002, "A journal entry line has no account");
                co.Execute("LOCK TABLE \"OJDT\" IN EXCLUSIVE MODE");
                int id = co.NextNumber("OJDT", "TransId");
                je.V["TransId"] = id;
                je.V["Number"] = id;
                if (!je.Has("RefDate")) je.V["RefDate"] = DateTime.Today;
                je.V["LocTotal"] = debit;
                co.Insert("OJDT", je.V);
                int n = 0;
                foreach (var l in lines)
                {
                    var v = new Dictionary<string, object>(l.V) { ["TransId"] = id, ["Line_ID"] = n++, ["RefDate"] = je.V["RefDate"] };
                    if (!l.Has("Account")) v["Account"] = l.Get("ShortName");
                    co.Insert("JDT1", v);
                }
            });
            if (rc == 0) co.SetNewObjectKey(Cv.Str(je.Get("TransId")));
            return rc;
        }
    }

    public class JournalEntryLines : RowSet
    {
        internal JournalEntryLines(Company company, RecList list) : base(company, list, "JDT1") { }

        public string AccountCode { set => P("Account", value); }
        public void Add() => L.Add();
        public double Credit { set => P("Credit", value); }
        public double Debit { set => P("Debit", value); }
        public string LineMemo { set => P("LineMemo", value); }
        public string Reference1 { set => P("Ref1", value); }
        public string ShortName { set => P("ShortName", value); }
    }

    /// <summary>Entry of the user permission tree (OUPT, form types in UPT1).</summary>
    public class UserPermissionTree
    {
        readonly Company co;
        readonly Rec r = new Rec();

        internal UserPermissionTree(Company company) { co = company; }

        public bool GetByKey(string PermissionID)
        {
            co.ClearError();
            var rows = co.Select("SELECT * FROM \"OUPT\" WHERE \"PermId\" = @p0", PermissionID);
            if (rows.Count == 0)
            {
                co.Fail(-2028, "No matching records found");
                return false;
            }
            foreach (var kv in rows[0]) r.V[kv.Key] = kv.Value;
            return true;
        }

        public BoYesNoEnum IsItem { set => r.Set("IsItem", value == BoYesNoEnum.tYES ? "Y" : "N"); }
        public string Name { set => r.Set("Name", value); }
        public BoUPTOptions Options { set => r.Set("Options", (int)value); }
        public string ParentID { set => r.Set("ParentID", value); }
        public string PermissionID { set => r.Set("PermId", value); }
        public UserPermissionForms UserPermissionForms => new UserPermissionForms(r.Kid("Forms"));

        /// <summary>Adds the entry; the id must be new and a non-empty parent must exist.</summary>
        public int Add()
        {
            int rc = co.InTransaction(() =>
            {
                string id = Cv.Str(r.Get("PermId"));
                if (id == "") throw new DiException(-5002, "PermissionID is missing");
                if (co.Select("SELECT 1 FROM \"OUPT\" WHERE \"PermId\" = @p0", id).Count > 0)
                    throw new DiException(-2035, "Permission '" + id + "' already exists");
                string parent = Cv.Str(r.Get("ParentID"));
                if (parent != "" && co.Select("SELECT 1 FROM \"OUPT\" WHERE \"PermId\" = @p0", parent).Count == 0)
                    throw new DiException(-2028, "Parent permission '" + parent + "' not found");
                co.Execute("LOCK TABLE \"OUPT\" IN EXCLUSIVE MODE");
                int abs = co.NextNumber("OUPT", "AbsId");
                r.V["AbsId"] = abs;
                co.Insert("OUPT", r.V);
                foreach (var f in r.Kid("Forms").Kept)
                    co.Insert("UPT1", new Dictionary<string, object>(f.V) { ["AbsId"] = abs });
            });
            if (rc == 0) co.SetNewObjectKey(Cv.Str(r.Get("PermId")));
            return rc;
        }
    }

    public class UserPermissionForms
    {
        readonly RecList list;
        internal UserPermissionForms(RecList list) { this.list = list; }
        public string FormType { set => list.Current.Set("FormType", value); }
    }

    /// <summary>The bridge object; formats amounts with the company's decimals and separators (OADM).</summary>
    public class SBObob
    {
        readonly Company co;
        internal SBObob(Company company) { co = company; }

        public Recordset Format_MoneyToString(double Money, BoMoneyPrecisionTypes Precision)
        {
            var adm = co.Adm();
            object Get(string k) => adm.TryGetValue(k, out var v) ? v : null;
            int decimals = Cv.Int(Get(Precision == BoMoneyPrecisionTypes.mpt_Rate ? "RateDec" : "PriceDec"));
            var nf = (NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
            string dec = Cv.Str(Get("DecSep")), thou = Cv.Str(Get("ThousSep"));
            nf.NumberDecimalSeparator = dec == "" ? "." : dec;
            nf.NumberGroupSeparator = thou;
            return new Recordset(co, "Money", Money.ToString("N" + decimals, nf));
        }
    }

    public class CompanyService
    {
        readonly Company co;
        internal CompanyService(Company company) { co = company; }

        public AdminInfo GetAdminInfo() => new AdminInfo(co.Adm());

        /// <summary>General service of a user-defined object: header table "@NAME", child tables "@CHILD".</summary>
        public GeneralService GetGeneralService(string sServiceName)
        {
            if (co.Columns("@" + sServiceName).Count == 0)
                throw new ArgumentException("User-defined object not found: " + sServiceName);
            return new GeneralService(co, sServiceName);
        }
    }

    public class AdminInfo
    {
        readonly Dictionary<string, object> adm;
        internal AdminInfo(Dictionary<string, object> adm) { this.adm = adm; }
        string S(string k) => Cv.Str(adm.TryGetValue(k, out var v) ? v : null);

        public string DecimalSeparator => S("DecSep");
        public string LocalCurrency => S("MainCurncy");
        public string SystemCurrency => S("SysCurrncy");
        public string ThousandsSeparator => S("ThousSep");
    }

    public class GeneralService
    {
        readonly Company co;
        readonly string name;
        internal GeneralService(Company company, string name) { co = company; this.name = name; }

        /// <summary>
        /// The Interface argument is ignored here: every call gives a new, empty GeneralData for
        /// the header table "@" plus the service name.
        /// </summary>
        public object GetDataInterface(GeneralServiceDataInterfaces Interface) => new GeneralData(co, "@" + name);

        /// <summary>Inserts the header row and its child rows (Code of the header, LineId 1..n); returns the Code.</summary>
        public object Add(GeneralData Data)
        {
            string code = null;
            int rc = co.InTransaction(() =>
            {
                var v = Data.Values;
                code = Cv.Str(v.TryGetValue("Code", out var c) ? c : null);
                if (code == "") throw new DiException(-5002, "Code is missing");
                if (co.Select("SELECT 1 FROM " + Company.Q(Data.Table) + " WHERE \"Code\" = @p0", code).Count > 0)
                    throw new DiException(-2035, "Code '" + code + "' already exists in " + Data.Table);
                var head = new Dictionary<string, object>(v);
                if (!head.ContainsKey("Name")) head["Name"] = code;
                if (!head.ContainsKey("Object")) head["Object"] = name;
                co.Insert(Data.Table, head);
                foreach (var child in Data.Children)
                {
                    int lineId = 1;
                    foreach (var row in child.Value.Rows)
                    {
                        var cv = new Dictionary<string, object>(row.Values) { ["Code"] = code, ["LineId"] = lineId++ };
                        if (!cv.ContainsKey("Object")) cv["Object"] = name;
                        co.Insert(child.Value.Table, cv);
                    }
                }
            });
            // On failure this stub throws InvalidOperationException with the last error text,
            // where the DI API raises a COMException. On success it returns the header Code as a
            // string, where the DI API returns a GeneralDataParams object.
            if (rc != 0) throw new InvalidOperationException(co.GetLastErrorDescription());
            co.SetNewObjectKey(code);
            return code;
        }
    }

    /// <summary>Values of one UDO row; a property that is not a column of its table throws.</summary>
    public class GeneralData
    {
        readonly Company co;
        internal readonly string Table;
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>();
        internal readonly Dictionary<string, GeneralDataCollection> Children = new Dictionary<string, GeneralDataCollection>();

        internal GeneralData(Company company, string table) { co = company; Table = table; }

        public void SetProperty(string Name, object Value)
        {
            if (co.ColumnType(Table, Name) == null && (co.Columns(Table, true).All(c => c.Key != Name)))
                throw new ArgumentException("Property not found: " + Name + " (" + Table + ")");
            Values[Name] = Cv.Norm(Value);
        }

        public GeneralDataCollection Child(string Name)
        {
            if (!Children.TryGetValue(Name, out var c))
            {
                if (co.Columns("@" + Name).Count == 0) throw new ArgumentException("Child table not found: " + Name);
                Children[Name] = c = new GeneralDataCollection(co, "@" + Name);
            }
            return c;
        }
    }

    public class GeneralDataCollection
    {
        readonly Company co;
        internal readonly string Table;
        internal readonly List<GeneralData> Rows = new List<GeneralData>();

        internal GeneralDataCollection(Company company, string table) { co = company; Table = table; }

        public GeneralData Add()
        {
            var d = new GeneralData(co, Table);
            Rows.Add(d);
            return d;
        }
    }
}
