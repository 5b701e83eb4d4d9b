// Stand-in for the ERP's UI API (SAPbouiCOM): a form's data sources (DB tables, user values, data tables).
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SAPbouiCOM
{
    public class DataSources
    {
        internal DataSources(Form form)
        {
            DBDataSources = new DBDataSources(form);
            UserDataSources = new UserDataSources(form);
            DataTables = new DataTables();
        }

        public DBDataSources DBDataSources { get; }
        public UserDataSources UserDataSources { get; }
        public DataTables DataTables { get; }
    }

    public class DBDataSources
    {
        private readonly Form form;
        internal readonly List<DBDataSource> List = new List<DBDataSource>();

        internal DBDataSources(Form form)
        {
            this.form = form;
        }

        public int Count => List.Count;

        /// <summary>A data source by table name or 0-based index; unknown ones throw, as in the ERP.</summary>
        public DBDataSource Item(object Index)
        {
            if (Index is int i)
            {
                if (i < 0 || i >= List.Count)
                    throw new ArgumentOutOfRangeException(nameof(Index), "Data source index out of range");
                return List[i];
            }
            string name = Convert.ToString(Index);
            foreach (var ds in List)
                if (string.Equals(ds.TableName, name, StringComparison.OrdinalIgnoreCase))
                    return ds;
            throw new Exception("Data source not found: " + name);
        }

        /// <summary>Adds a data source over a company table (used by form definitions and batch XML).</summary>
        public DBDataSource Add(string TableName)
        {
            foreach (var ds in List)
                if (string.Equals(ds.TableName, TableName, StringComparison.OrdinalIgnoreCase))
                    return ds;
            var n = new DBDataSource(form, TableName);
            List.Add(n);
            return n;
        }
    }

    /// <summary>Records of one company table held by a form; GetValue returns the ERP's texts.</summary>
    public class DBDataSource
    {
        private readonly Form form;
        internal readonly List<DbField> FieldList;
        internal readonly List<Dictionary<string, string>> Records = new List<Dictionary<string, string>>();

        internal DBDataSource(Form form, string tableName)
        {
            this.form = form;
            TableName = tableName;
            FieldList = form.Application.Db.Fields(tableName);
        }

        public string TableName { get; }
        public int Size => Records.Count;
        public int Offset { get; set; }

        internal DbField Field(object index)
        {
            if (index is int i)
            {
                if (i < 0 || i >= FieldList.Count)
                    throw new ArgumentOutOfRangeException(nameof(index), "Field index out of range");
                return FieldList[i];
            }
            string name = Convert.ToString(index);
            foreach (var f in FieldList)
                if (string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase))
                    return f;
            throw new Exception("Field not found: " + TableName + "." + name);
        }

        internal bool HasField(string name)
        {
            foreach (var f in FieldList)
                if (string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        public string GetValue(object Index, int RecordNumber)
        {
            var f = Field(Index);
            if (RecordNumber < 0 || RecordNumber >= Records.Count)
                throw new ArgumentOutOfRangeException(nameof(RecordNumber), "Record number out of range");
            return Records[RecordNumber].TryGetValue(f.Name, out var v) ? v : "";
        }

        public void SetValue(object Index, int RecordNumber, string Value)
        {
            var f = Field(Index);
            if (RecordNumber < 0 || RecordNumber >= Records.Count)
                throw new ArgumentOutOfRangeException(nameof(RecordNumber), "Record number out of range");
            Records[RecordNumber][f.Name] = f.Numeric ? Host.NormalizeNumber(Value) : (Value ?? "");
        }

        /// <summary>Loads the rows that match the conditions (all rows without conditions).</summary>
        public void Query(Conditions Conditions = null)
        {
            // The Operation of each condition is not read here, so only the alias and value are
            // passed on, whereas the ERP applies the condition's operation, such as greater than.
            var where = new List<KeyValuePair<string, object>>();
            if (Conditions != null)
                foreach (var c in Conditions.List)
                {
                    var f = Field(c.Alias);
                    where.Add(new KeyValuePair<string, object>(f.Name, Db.ToDb(f, c.CondVal)));
                }
            Records.Clear();
            Records.AddRange(form.Application.Db.Select(TableName, where));
            Offset = 0;
        }

        /// <summary>Adds a record with the ERP's blank values (0 for numbers, empty text).</summary>
        internal Dictionary<string, string> AddBlank()
        {
            var rec = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in FieldList)
                rec[f.Name] = f.Numeric ? "0" : "";
            Records.Add(rec);
            return rec;
        }

        internal double Number(string field, int record)
        {
            double.TryParse(GetValue(field, record), NumberStyles.Float, CultureInfo.InvariantCulture, out double d);
            return d;
        }
    }

    public class UserDataSources
    {
        private readonly Form form;
        private readonly List<UserDataSource> list = new List<UserDataSource>();

        internal UserDataSources(Form form)
        {
            this.form = form;
        }

        public int Count => list.Count;

        public UserDataSource Add(string UID, BoDataType DataType, int Length = 10)
        {
            foreach (var u in list)
                if (u.UID == UID)
                    throw new Exception("User data source already exists: " + UID);
            var n = new UserDataSource(form, UID, DataType, Length);
            list.Add(n);
            return n;
        }

        /// <summary>A user data source by UID or index; unknown ones throw, as in the ERP.</summary>
        public UserDataSource Item(object Index)
        {
            if (Index is int i)
            {
                if (i < 0 || i >= list.Count)
                    throw new ArgumentOutOfRangeException(nameof(Index), "User data source index out of range");
                return list[i];
            }
            string uid = Convert.ToString(Index);
            foreach (var u in list)
                if (u.UID == uid)
                    return u;
            throw new Exception("User data source not found: " + uid);
        }
    }

    public class UserDataSource
    {
        private readonly Form form;
        private string value = "";

        internal UserDataSource(Form form, string uid, BoDataType dataType, int length)
        {
            this.form = form;
            UID = uid;
            DataType = dataType;
            Length = length;
        }

        public string UID { get; }
        public BoDataType DataType { get; }
        public int Length { get; }

        public string Value
        {
            get => value;
            set => this.value = value ?? "";
        }

        public string ValueEx
        {
            get => value;
            set => this.value = value ?? "";
        }
    }

    public class DataTables
    {
        private readonly List<DataTable> list = new List<DataTable>();

        public int Count => list.Count;

        public DataTable Add(string UID)
        {
            var t = new DataTable(UID);
            list.Add(t);
            return t;
        }

        /// <summary>A data table by UID or index; unknown ones throw.</summary>
        public DataTable Item(object Index)
        {
            if (Index is int i)
                return list[i];
            string uid = Convert.ToString(Index);
            foreach (var t in list)
                if (t.UniqueID == uid)
                    return t;
            throw new Exception("Data table not found: " + uid);
        }
    }

    /// <summary>A table of named columns and rows held by a form or carried by an event.</summary>
    public class DataTable
    {
        internal readonly List<string> ColumnNames = new List<string>();
        internal readonly List<Dictionary<string, object>> RowList = new List<Dictionary<string, object>>();

        internal DataTable(string uid)
        {
            UniqueID = uid;
            Rows = new DataRows(this);
        }

        public string UniqueID { get; }
        public DataRows Rows { get; }

        internal void AddColumn(string name)
        {
            if (!ColumnNames.Contains(name))
                ColumnNames.Add(name);
        }

        private string Column(object column)
        {
            if (column is int i)
                return ColumnNames[i];
            string name = Convert.ToString(column);
            foreach (var c in ColumnNames)
                if (string.Equals(c, name, StringComparison.OrdinalIgnoreCase))
                    return c;
            throw new Exception("Data table column not found: " + name);
        }

        public object GetValue(object Column, int rowIndex)
        {
            string c = this.Column(Column);
            if (rowIndex < 0 || rowIndex >= RowList.Count)
                throw new ArgumentOutOfRangeException(nameof(rowIndex), "Row index out of range");
            return RowList[rowIndex].TryGetValue(c, out var v) && v != null ? v : "";
        }

        public void SetValue(object Column, int rowIndex, object Value)
        {
            string c = this.Column(Column);
            if (rowIndex < 0 || rowIndex >= RowList.Count)
                throw new ArgumentOutOfRangeException(nameof(rowIndex), "Row index out of range");
            RowList[rowIndex][c] = Value;
        }
    }

    public class DataRows
    {
        private readonly DataTable table;

        internal DataRows(DataTable table)
        {
            this.table = table;
        }

        public int Count => table.RowList.Count;

        public void Add(int Count = 1)
        {
            for (int i = 0; i < Count; i++)
                table.RowList.Add(new Dictionary<string, object>());
        }
    }

    /// <summary>Conditions for DBDataSource.Query (a class, so `new Conditions()` works).</summary>
    public class Conditions
    {
        internal readonly List<Condition> List = new List<Condition>();

        public int Count => List.Count;

        public Condition Add()
        {
            var c = new Condition();
            List.Add(c);
            return c;
        }

        public Condition Item(object Index) => List[Convert.ToInt32(Index)];
    }

    public class Condition
    {
        public string Alias { get; set; } = "";
        public string CondVal { get; set; } = "";
        public BoConditionOperation Operation { get; set; } = BoConditionOperation.co_EQUAL;
    }
}
