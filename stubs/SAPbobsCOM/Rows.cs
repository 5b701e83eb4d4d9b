// Stand-in for the ERP's DI API (SAPbobsCOM): in-memory rows behind the business objects, their line collections and user fields.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SAPbobsCOM
{
    /// <summary>One row of a business object: values by the ERP's column names, plus child collections.</summary>
    internal sealed class Rec
    {
        public readonly Dictionary<string, object> V = new Dictionary<string, object>();
        public readonly Dictionary<string, RecList> Kids = new Dictionary<string, RecList>();
        /// <summary>True once a value was set or the row was loaded; untouched rows are not saved.</summary>
        public bool Touched;

        public object Get(string key) => V.TryGetValue(key, out var v) ? v : null;
        public bool Has(string key) => V.ContainsKey(key) && V[key] != null;
        public void Set(string key, object value) { V[key] = Cv.Norm(value); Touched = true; }

        public RecList Kid(string name)
        {
            if (!Kids.TryGetValue(name, out var list)) Kids[name] = list = new RecList();
            return list;
        }

        /// <summary>Kept when saving: touched, or holding a kept child row.</summary>
        public bool Keep => Touched || Kids.Values.Any(l => l.Items.Any(r => r.Keep));

        public Rec Clone()
        {
            var r = new Rec { Touched = Touched };
            foreach (var kv in V) r.V[kv.Key] = kv.Value;
            foreach (var kv in Kids)
            {
                var l = r.Kid(kv.Key);
                l.Init = kv.Value.Init;
                foreach (var c in kv.Value.Items) l.Items.Add(c.Clone());
            }
            return r;
        }
    }

    /// <summary>An ordered list of rows with a current row, as the DI collections have.</summary>
    internal sealed class RecList
    {
        public readonly List<Rec> Items = new List<Rec>();
        public int Cur;
        /// <summary>Fills a new row's generated values (e.g. LineNum) without marking it touched.</summary>
        public Action<RecList, Rec> Init;

        public Rec Current
        {
            get
            {
                if (Items.Count == 0) NewRow();
                return Items[Cur];
            }
        }

        /// <summary>The current row for reading: an empty row (not added) when the list is empty.</summary>
        public Rec Peek => Items.Count == 0 ? new Rec() : Items[Cur];

        void NewRow()
        {
            var r = new Rec();
            Init?.Invoke(this, r);
            Items.Add(r);
            Cur = Items.Count - 1;
        }

        /// <summary>Appends a row and makes it current, unless the current row is still untouched.</summary>
        public void Add()
        {
            if (Items.Count == 0 || Items[Cur].Keep) NewRow();
            else Cur = Items.Count - 1;
        }

        public void SetCurrent(int line)
        {
            if (line == 0 && Items.Count == 0) { NewRow(); return; }
            if (line < 0 || line >= Items.Count)
                throw new ArgumentOutOfRangeException(nameof(line), "Line " + line + " does not exist (count " + Items.Count + ")");
            Cur = line;
        }

        public void Delete()
        {
            if (Items.Count == 0) return;
            Items.RemoveAt(Cur);
            if (Cur >= Items.Count) Cur = Math.Max(0, Items.Count - 1);
        }

        public int NextInt(string key) => Items.Count == 0 ? 0 : Items.Max(r => Cv.Int(r.Get(key))) + 1;

        public IEnumerable<Rec> Kept => Items.Where(r => r.Keep);
    }

    /// <summary>Base of the line collections: the current row of a RecList, typed accessors to its columns.</summary>
    public abstract class RowSet
    {
        internal readonly Company Co;
        internal readonly RecList L;
        internal readonly string Table;

        internal RowSet(Company company, RecList list, string table)
        {
            Co = company; L = list; Table = table;
        }

        /// <summary>Current row for writing (created when the list is empty) and for reading (never created).</summary>
        internal Rec R => L.Current;
        internal Rec G => L.Peek;

        public int Count => L.Items.Count;
        public void SetCurrentLine(int LineNum) => L.SetCurrent(LineNum);

        internal string S(string k) => Cv.Str(G.Get(k));
        internal int I(string k, int dflt = 0) => G.Has(k) ? Cv.Int(G.Get(k)) : dflt;
        internal double D(string k) => Cv.Dbl(G.Get(k));
        internal DateTime T(string k) => Cv.Date(G.Get(k));
        internal void P(string k, object v) => R.Set(k, v);
        internal BoYesNoEnum YN(string k) => S(k) == "Y" ? BoYesNoEnum.tYES : BoYesNoEnum.tNO;
        internal void YN(string k, BoYesNoEnum v) => P(k, v == BoYesNoEnum.tYES ? "Y" : "N");
        internal BoStatus St(string k) => S(k) == "C" ? BoStatus.bost_Close : BoStatus.bost_Open;
        internal UserFields UF => new UserFields(Co, Table, R);
    }

    /// <summary>User fields of one row: the columns "U_..." of its table; an unknown name throws.</summary>
    public class UserFields
    {
        readonly Company company;
        readonly string table;
        readonly Rec rec;

        internal UserFields(Company company, string table, Rec rec)
        {
            this.company = company; this.table = table; this.rec = rec;
        }

        public Fields Fields => new Fields(new Source(this));

        sealed class Source : IFieldSource
        {
            readonly UserFields uf;
            List<KeyValuePair<string, string>> cols;
            public Source(UserFields uf) { this.uf = uf; cols = uf.company.UserColumns(uf.table); }
            public int Count => cols.Count;
            public int IndexOf(string name)
            {
                int i = cols.FindIndex(c => c.Key == name);
                if (i < 0)
                {
                    cols = uf.company.UserColumns(uf.table, name);
                    i = cols.FindIndex(c => c.Key == name);
                }
                return i;
            }
            public object Get(int i)
            {
                var v = uf.rec.Get(cols[i].Key);
                string t = cols[i].Value;
                if (v == null) return Cv.Default(t);
                try
                {
                    if (Cv.IsText(t)) return Cv.Str(v);
                    if (Cv.IsInt(t)) return Cv.Int(v);
                    if (Cv.IsDate(t)) return Cv.Date(v);
                    return Cv.Dbl(v);
                }
                catch (FormatException) { return v; }
            }
            public void Set(int i, object value) => uf.rec.Set(cols[i].Key, value);
            public BoFieldTypes Type(int i) => Cv.FieldType(cols[i].Value);
        }
    }
}
