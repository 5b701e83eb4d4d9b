// Stand-in for the ERP's DI API (SAPbobsCOM): the company, over a PostgreSQL company database.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using Npgsql;

namespace SAPbobsCOM
{
    public class Company
    {
        /// <summary>Database host of the company database (PostgreSQL), "host" or "host:port".</summary>
        public string Server { get; set; } = "127.0.0.1";
        public string CompanyDB { get; set; } = "SBODEMOUS";
        public string DbUserName { get; set; } = "valrabex";
        public string DbPassword { get; set; } = "valrabex";
        /// <summary>
        /// DbServerType is ignored by this stub: ConnectionString always builds a PostgreSQL
        /// (Npgsql) connection, whatever type is set, whereas the DI API uses this property to
        /// choose the database server type.
        /// </summary>
        public BoDataServerTypes DbServerType { get; set; } = BoDataServerTypes.dst_HANADB;

        public string ConnectionString
        {
            get
            {
                string[] hostPort = Server.Split(':');
                var b = new NpgsqlConnectionStringBuilder
                {
                    Host = hostPort[0],
                    Port = hostPort.Length > 1 ? int.Parse(hostPort[1]) : 5432,
                    Database = CompanyDB,
                    Username = DbUserName,
                    Password = DbPassword
                };
                return b.ConnectionString;
            }
        }

        /// <summary>ERP user the session runs as (OUSR.USER_CODE).</summary>
        public string UserName { get; set; } = "manager";
        public string LicenseServer { get; set; } = "127.0.0.1:30000";
        public string SLDServer { get; set; } = "";
        public BoXmlExportTypes XmlExportType { get; set; } = BoXmlExportTypes.xet_ExportImportMode;

        /// <summary>Version as one integer (10.0 FP 2019 level), above every threshold the add-on compares with.</summary>
        public int Version => 1000190;

        public string CompanyName => Cv.Str(Scalar("SELECT \"CompnyName\" FROM \"OADM\" LIMIT 1"));

        public int UserSignature =>
            Cv.Int(Scalar("SELECT \"USERID\" FROM \"OUSR\" WHERE \"USER_CODE\" = @p0", UserName));

        /// <summary>
        /// Only the types in this switch, plus the document types that Documents.Prefix knows, are
        /// created; any other type throws ArgumentException, whereas the DI API creates many more
        /// business object types.
        /// </summary>
        public object GetBusinessObject(BoObjectTypes Object)
        {
            switch (Object)
            {
                case BoObjectTypes.BoRecordset: return new Recordset(this);
                case BoObjectTypes.BoBridge: return new SBObob(this);
                case BoObjectTypes.oBusinessPartners: return new BusinessPartners(this);
                case BoObjectTypes.oJournalEntries: return new JournalEntries(this);
                case BoObjectTypes.oUserPermissionTree: return new UserPermissionTree(this);
                default:
                    if (Documents.Prefix(Object) != null) return new Documents(this, Object);
                    throw new ArgumentException("Business object type not supported: " + Object);
            }
        }

        /// <summary>Reads a document written by Documents.SaveXML; its node "Object" names the type to create.</summary>
        public object GetBusinessObjectFromXML(string FileName, int Index)
        {
            var xml = new XmlDocument { XmlResolver = null };
            xml.Load(FileName);
            var objNode = xml.SelectSingleNode("//*[local-name()='Object']");
            var type = (BoObjectTypes)int.Parse(objNode.InnerText.Trim());
            // This stub always creates a Documents object for the type read from the file,
            // whatever business object that type names.
            var doc = new Documents(this, type);
            var row = xml.SelectNodes("//*[local-name()='BO']/*[local-name()='row']")[Index];
            doc.LoadFromXml((XmlElement)row);
            return doc;
        }

        public CompanyService GetCompanyService() => new CompanyService(this);

        public int GetLastErrorCode() => lastErrorCode;
        public string GetLastErrorDescription() => lastErrorDescription;
        public string GetNewObjectKey() => newObjectKey;

        // ---- internal state shared by the business objects ----

        int lastErrorCode;
        string lastErrorDescription = "";
        string newObjectKey = "";
        NpgsqlConnection conn;
        readonly Dictionary<string, List<KeyValuePair<string, string>>> columns =
            new Dictionary<string, List<KeyValuePair<string, string>>>();
        internal readonly object Sync = new object();

        internal void ClearError() { lastErrorCode = 0; lastErrorDescription = ""; }

        internal int Fail(int code, string text)
        {
            lastErrorCode = code;
            lastErrorDescription = text;
            return code;
        }

        internal void SetNewObjectKey(string key) => newObjectKey = key;

        /// <summary>
        /// The connection opens on its first use, so queries work without a Connect call, whereas
        /// the DI API requires Company.Connect before its business objects can reach the database.
        /// </summary>
        internal NpgsqlConnection Connection
        {
            get
            {
                if (conn == null)
                {
                    conn = new NpgsqlConnection(ConnectionString);
                    conn.Open();
                }
                return conn;
            }
        }

        internal NpgsqlCommand Command(string sql, object[] args)
        {
            var cmd = new NpgsqlCommand(sql, Connection);
            for (int i = 0; i < args.Length; i++)
                cmd.Parameters.AddWithValue("p" + i, args[i] ?? DBNull.Value);
            return cmd;
        }

        internal object Scalar(string sql, params object[] args)
        {
            lock (Sync)
                using (var cmd = Command(sql, args))
                {
                    object v = cmd.ExecuteScalar();
                    return v is DBNull ? null : v;
                }
        }

        /// <summary>Runs a parameterised select; values come back normalised (see Cv.Norm), NULL as null.</summary>
        internal List<Dictionary<string, object>> Select(string sql, params object[] args)
        {
            var rows = new List<Dictionary<string, object>>();
            lock (Sync)
                using (var cmd = Command(sql, args))
                using (var rd = cmd.ExecuteReader())
                    while (rd.Read())
                    {
                        var row = new Dictionary<string, object>();
                        for (int i = 0; i < rd.FieldCount; i++)
                            row[rd.GetName(i)] = rd.IsDBNull(i) ? null : Cv.Norm(rd.GetValue(i));
                        rows.Add(row);
                    }
            return rows;
        }

        internal int Execute(string sql, params object[] args)
        {
            lock (Sync)
                using (var cmd = Command(sql, args))
                    return cmd.ExecuteNonQuery();
        }

        /// <summary>Columns (name, data_type) of a table, from information_schema; cached, refreshed on demand.</summary>
        internal List<KeyValuePair<string, string>> Columns(string table, bool refresh = false)
        {
            lock (Sync)
            {
                if (refresh || !columns.TryGetValue(table, out var list))
                {
                    list = new List<KeyValuePair<string, string>>();
                    foreach (var r in Select("SELECT column_name, data_type FROM information_schema.columns " +
                        "WHERE table_schema = current_schema() AND table_name = @p0 ORDER BY ordinal_position", table))
                        list.Add(new KeyValuePair<string, string>((string)r["column_name"], (string)r["data_type"]));
                    columns[table] = list;
                }
                return list;
            }
        }

        internal string ColumnType(string table, string column)
        {
            foreach (var c in Columns(table))
                if (c.Key == column) return c.Value;
            return null;
        }

        /// <summary>The user fields (columns "U_...") of a table; re-read once when a name is not found.</summary>
        internal List<KeyValuePair<string, string>> UserColumns(string table, string mustHave = null)
        {
            var all = Columns(table);
            if (mustHave != null && !all.Exists(c => c.Key == mustHave)) all = Columns(table, true);
            return all.FindAll(c => c.Key.StartsWith("U_", StringComparison.Ordinal));
        }

        internal static string Q(string identifier) => "\"" + identifier.Replace("\"", "\"\"") + "\"";

        /// <summary>Inserts the values whose keys are columns of the table (others are kept in memory only).</summary>
        internal void Insert(string table, Dictionary<string, object> values)
        {
            var names = new List<string>();
            var args = new List<object>();
            foreach (var c in Columns(table))
                if (values.TryGetValue(c.Key, out var v))
                {
                    names.Add(Q(c.Key));
                    args.Add(Cv.ToDb(v, c.Value));
                }
            var ps = new List<string>();
            for (int i = 0; i < args.Count; i++) ps.Add("@p" + i);
            Execute("INSERT INTO " + Q(table) + " (" + string.Join(", ", names) + ") VALUES (" + string.Join(", ", ps) + ")", args.ToArray());
        }

        /// <summary>Updates the row found by the key columns with the other values that are columns of the table.</summary>
        internal void Update(string table, Dictionary<string, object> values, params string[] keys)
        {
            var sets = new List<string>();
            var args = new List<object>();
            foreach (var c in Columns(table))
                if (Array.IndexOf(keys, c.Key) < 0 && values.TryGetValue(c.Key, out var v))
                {
                    sets.Add(Q(c.Key) + " = @p" + args.Count);
                    args.Add(Cv.ToDb(v, c.Value));
                }
            if (sets.Count == 0) return;
            var where = new List<string>();
            foreach (var k in keys)
            {
                where.Add(Q(k) + " = @p" + args.Count);
                args.Add(Cv.ToDb(values[k], ColumnType(table, k)));
            }
            Execute("UPDATE " + Q(table) + " SET " + string.Join(", ", sets) + " WHERE " + string.Join(" AND ", where), args.ToArray());
        }

        internal int NextNumber(string table, string column)
        {
            return Cv.Int(Scalar("SELECT COALESCE(MAX(" + Q(column) + "), 0) + 1 FROM " + Q(table))) ;
        }

        /// <summary>Runs work inside one database transaction; any exception rolls it back and becomes the last error.</summary>
        internal int InTransaction(Action work)
        {
            lock (Sync)
            {
                ClearError();
                using (var tx = Connection.BeginTransaction())
                {
                    try
                    {
                        work();
                        tx.Commit();
                        return 0;
                    }
                    catch (DiException e)
                    {
                        tx.Rollback();
                        return Fail(e.Code, e.Message);
                    }
                    catch (Exception e)
                    {
                        tx.Rollback();
                        return Fail(-1, e.Message);
                    }
                }
            }
        }

        /// <summary>Company settings row (OADM), empty when the table holds no row.</summary>
        internal Dictionary<string, object> Adm()
        {
            var rows = Select("SELECT * FROM \"OADM\" LIMIT 1");
            return rows.Count > 0 ? rows[0] : new Dictionary<string, object>();
        }
    }

    /// <summary>A refusal of the ERP with its error code (becomes GetLastErrorCode/Description).</summary>
    internal class DiException : Exception
    {
        public readonly int Code;
        public DiException(int code, string message) : base(message) { Code = code; }
    }

    /// <summary>Value conversions between the database, the in-memory rows and the DI property types.</summary>
    internal static class Cv
    {
        internal static readonly DateTime NullDate = new DateTime(1899, 12, 30);

        /// <summary>Normalises a value to string, int, double or DateTime (null stays null).</summary>
        internal static object Norm(object v)
        {
            switch (v)
            {
                case null: return null;
                case DBNull _: return null;
                case string s: return s;
                case int i: return i;
                case short s16: return (int)s16;
                case long l: return l >= int.MinValue && l <= int.MaxValue ? (object)(int)l : (double)l;
                case decimal m: return (double)m;
                case float f: return (double)f;
                case double d: return d;
                case DateTime t: return t;
                case char c: return c.ToString();
                case bool b: return b ? 1 : 0;
                case Enum e: return Convert.ToInt32(e);
                default: return v.ToString();
            }
        }

        internal static string Str(object v)
        {
            switch (v)
            {
                case null: return "";
                case DateTime t: return t.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                case double d: return d.ToString(CultureInfo.InvariantCulture);
                default: return v.ToString();
            }
        }

        internal static double Dbl(object v)
        {
            if (v == null) return 0;
            if (v is string s)
            {
                if (s.Trim() == "") return 0;
                if (double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var d)) return d;
                return double.Parse(s, CultureInfo.CurrentCulture);
            }
            if (v is DateTime) throw new InvalidCastException("Date value is not a number");
            return Convert.ToDouble(v, CultureInfo.InvariantCulture);
        }

        internal static int Int(object v)
        {
            if (v == null) return 0;
            if (v is string s && s.Trim() == "") return 0;
            return (int)Math.Round(Dbl(v));
        }

        internal static DateTime Date(object v)
        {
            if (v == null) return NullDate;
            if (v is DateTime t) return t;
            var s = v.ToString().Trim();
            if (s == "") return NullDate;
            if (DateTime.TryParseExact(s, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out t)) return t;
            if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out t)) return t;
            return DateTime.Parse(s, CultureInfo.CurrentCulture);
        }

        internal static bool IsText(string pgType) => pgType == "character varying" || pgType == "text" || pgType == "character";
        internal static bool IsInt(string pgType) => pgType == "integer" || pgType == "smallint" || pgType == "bigint";
        internal static bool IsDate(string pgType) => pgType != null && (pgType == "date" || pgType.StartsWith("timestamp"));

        /// <summary>Converts an in-memory value to the column's type for an Npgsql parameter.</summary>
        internal static object ToDb(object v, string pgType)
        {
            if (v == null) return DBNull.Value;
            if (IsText(pgType) || pgType == null) return Str(v);
            if (IsInt(pgType))
            {
                if (v is string s && s.Trim() == "") return DBNull.Value;
                return pgType == "bigint" ? (object)(long)Int(v) : (pgType == "smallint" ? (object)(short)Int(v) : Int(v));
            }
            if (IsDate(pgType))
            {
                if (v is string s && s.Trim() == "") return DBNull.Value;
                return Date(v);
            }
            if (pgType == "numeric") return (decimal)Dbl(v);
            if (pgType == "double precision") return Dbl(v);
            if (pgType == "real") return (float)Dbl(v);
            return v;
        }

        /// <summary>The value a field of this column type shows when it is NULL.</summary>
        internal static object Default(string pgType)
        {
            if (IsText(pgType)) return "";
            if (IsInt(pgType)) return 0;
            if (IsDate(pgType)) return NullDate;
            return 0.0;
        }

        internal static BoFieldTypes FieldType(string pgType)
        {
            if (IsText(pgType)) return pgType == "text" ? BoFieldTypes.db_Memo : BoFieldTypes.db_Alpha;
            if (IsInt(pgType)) return BoFieldTypes.db_Numeric;
            if (IsDate(pgType)) return BoFieldTypes.db_Date;
            return BoFieldTypes.db_Float;
        }
    }
}
