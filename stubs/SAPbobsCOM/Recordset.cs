// Stand-in for the ERP's DI API (SAPbobsCOM): Recordset over the company database, and Fields/Field.
using System;
using System.Collections.Generic;
using Npgsql;

namespace SAPbobsCOM
{
    /// <summary>Runs SQL on the company database and walks the result rows.</summary>
    public class Recordset
    {
        readonly Company company;
        readonly List<string> names = new List<string>();
        readonly List<Type> types = new List<Type>();
        readonly List<object[]> rows = new List<object[]>();
        int pos;

        internal Recordset(Company company) { this.company = company; }

        /// <summary>A one-row result built in memory (SBObob results).</summary>
        internal Recordset(Company company, string column, object value) : this(company)
        {
            names.Add(column);
            types.Add(value.GetType());
            rows.Add(new[] { value });
        }

        /// <summary>
        /// The query text goes straight through Npgsql on the company's PostgreSQL connection, so
        /// it must be written in PostgreSQL syntax, unlike the DI API, which runs it on the ERP's
        /// own database server.
        /// </summary>
        public void DoQuery(string QueryStr)
        {
            names.Clear(); types.Clear(); rows.Clear(); pos = 0;
            lock (company.Sync)
                using (var cmd = new NpgsqlCommand(QueryStr, company.Connection))
                using (var rd = cmd.ExecuteReader())
                {
                    // Statements before the select (e.g. "DELETE ...; SELECT ...") give no columns.
                    while (rd.FieldCount == 0 && rd.NextResult()) { }
                    for (int i = 0; i < rd.FieldCount; i++)
                    {
                        names.Add(rd.GetName(i));
                        types.Add(rd.GetFieldType(i));
                    }
                    while (rd.Read())
                    {
                        var row = new object[rd.FieldCount];
                        for (int i = 0; i < row.Length; i++)
                            row[i] = rd.IsDBNull(i) ? NullOf(types[i]) : Cv.Norm(rd.GetValue(i));
                        rows.Add(row);
                    }
                }
        }

        static object NullOf(Type t)
        {
            if (t == typeof(string) || t == typeof(char)) return "";
            if (t == typeof(DateTime)) return Cv.NullDate;
            if (t == typeof(int) || t == typeof(short) || t == typeof(long) || t == typeof(bool)) return 0;
            return 0.0;
        }

        public int RecordCount => rows.Count;
        public bool EoF => pos >= rows.Count;
        public void MoveNext() { if (pos < rows.Count) pos++; }
        public void MoveFirst() { pos = 0; }
        public Fields Fields => new Fields(new RecordsetSource(this));

        sealed class RecordsetSource : IFieldSource
        {
            readonly Recordset rs;
            public RecordsetSource(Recordset rs) { this.rs = rs; }
            public int Count => rs.names.Count;
            public int IndexOf(string name)
            {
                int i = rs.names.IndexOf(name);
                if (i < 0) i = rs.names.FindIndex(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
                return i;
            }
            /// <summary>Past the last row (or on an empty result) a field gives its type's empty value.</summary>
            public object Get(int i) => rs.EoF ? NullOf(rs.types[i]) : rs.rows[rs.pos][i];
            public void Set(int i, object v) { if (!rs.EoF) rs.rows[rs.pos][i] = Cv.Norm(v); }
            public BoFieldTypes Type(int i)
            {
                var t = rs.types[i];
                if (t == typeof(string) || t == typeof(char)) return BoFieldTypes.db_Alpha;
                if (t == typeof(DateTime)) return BoFieldTypes.db_Date;
                if (t == typeof(int) || t == typeof(short) || t == typeof(long)) return BoFieldTypes.db_Numeric;
                return BoFieldTypes.db_Float;
            }
        }
    }

    /// <summary>What a Fields collection reads: recordset columns or the user fields of a business object row.</summary>
    internal interface IFieldSource
    {
        int Count { get; }
        int IndexOf(string name);
        object Get(int index);
        void Set(int index, object value);
        BoFieldTypes Type(int index);
    }

    public class Fields
    {
        readonly IFieldSource source;
        internal Fields(IFieldSource source) { this.source = source; }

        public int Count => source.Count;

        /// <summary>By name or position; an unknown name or position throws, as in the ERP.</summary>
        public Field Item(object Index)
        {
            int i;
            if (Index is string name)
            {
                i = source.IndexOf(name);
                if (i < 0) throw new ArgumentException("Field not found: " + name);
            }
            else
            {
                i = Convert.ToInt32(Index);
                if (i < 0 || i >= source.Count) throw new ArgumentOutOfRangeException(nameof(Index), "Field index out of range: " + i);
            }
            return new Field(source, i);
        }
    }

    public class Field
    {
        readonly IFieldSource source;
        readonly int index;
        internal Field(IFieldSource source, int index) { this.source = source; this.index = index; }

        public BoFieldTypes Type => source.Type(index);

        public object Value
        {
            get => source.Get(index);
            set => source.Set(index, value);
        }
    }
}
