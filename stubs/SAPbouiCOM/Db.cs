// Stand-in for the ERP's UI API (SAPbouiCOM): the client's own reads and writes of the company database.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace SAPbouiCOM
{
    /// <summary>A column of a company table: its name and whether it holds a number or a date.</summary>
    internal sealed class DbField
    {
        public string Name;
        public bool Numeric;
        public bool Date;
    }

    /// <summary>
    /// Reads and writes the company database for the forms' data sources, through the DI
    /// company's connection; values always go as parameters.
    /// </summary>
    internal sealed class Db
    {
        private readonly SAPbobsCOM.Company company;
        private readonly Dictionary<string, List<DbField>> tableFields =
            new Dictionary<string, List<DbField>>(StringComparer.OrdinalIgnoreCase);

        public Db(SAPbobsCOM.Company company)
        {
            this.company = company;
        }

        /// <summary>Quotes a table or column name; only plain names are accepted.</summary>
        public static string Name(string name)
        {
            if (name == null || !Regex.IsMatch(name, "^[A-Za-z0-9_@]+$"))
                throw new ArgumentException("Invalid name: " + name);
            return "\"" + name + "\"";
        }

        /// <summary>The ERP's text form of a database value: numbers invariant, dates yyyyMMdd.</summary>
        public static string Format(object value)
        {
            switch (value)
            {
                case null:
                case DBNull _:
                    return "";
                case DateTime d:
                    return d.Year < 1900 ? "" : d.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                case decimal m:
                    return Host.Format((double)m);
                case double x:
                    return Host.Format(x);
                case float f:
                    return Host.Format(f);
                case IFormattable i:
                    return i.ToString(null, CultureInfo.InvariantCulture);
                default:
                    return value.ToString();
            }
        }

        /// <summary>Runs a query with parameters @p0, @p1 ... and returns its rows by column name.</summary>
        public List<Dictionary<string, object>> Query(string sql, params object[] args)
        {
            var rows = new List<Dictionary<string, object>>();
            lock (company.Sync)
                using (var cmd = company.Command(sql, args))
                using (var rd = cmd.ExecuteReader())
                    while (rd.Read())
                    {
                        var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                        for (int i = 0; i < rd.FieldCount; i++)
                            row[rd.GetName(i)] = rd.GetValue(i);
                        rows.Add(row);
                    }
            return rows;
        }

        public int Execute(string sql, params object[] args)
        {
            return company.Execute(sql, args);
        }

        /// <summary>The columns of a table (empty when the table does not exist).</summary>
        public List<DbField> Fields(string table)
        {
            lock (company.Sync)
            {
                if (tableFields.TryGetValue(table, out var list))
                    return list;
                list = new List<DbField>();
                foreach (var r in Query("SELECT column_name, data_type FROM information_schema.columns WHERE table_schema = current_schema() AND table_name = @p0 ORDER BY ordinal_position", table))
                {
                    string type = r["data_type"].ToString().ToLowerInvariant();
                    list.Add(new DbField
                    {
                        Name = r["column_name"].ToString(),
                        Numeric = type.Contains("int") || type.Contains("numeric") || type.Contains("double") || type.Contains("real") || type.Contains("decimal"),
                        Date = type.Contains("date") || type.Contains("timestamp")
                    });
                }
                tableFields[table] = list;
                return list;
            }
        }

        /// <summary>
        /// Reads the rows of a table whose columns equal the given values (all rows without
        /// conditions), as the ERP's texts by column name.
        /// </summary>
        public List<Dictionary<string, string>> Select(string table, IList<KeyValuePair<string, object>> where = null, string orderBy = null)
        {
            var result = new List<Dictionary<string, string>>();
            if (Fields(table).Count == 0)
                return result;
            var args = new List<object>();
            string sql = "SELECT * FROM " + Name(table);
            for (int i = 0; where != null && i < where.Count; i++)
            {
                sql += (i == 0 ? " WHERE " : " AND ") + Name(where[i].Key) + " = @p" + i;
                args.Add(where[i].Value);
            }
            if (orderBy != null)
                sql += " ORDER BY " + Name(orderBy);
            foreach (var r in Query(sql, args.ToArray()))
            {
                var rec = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var kv in r)
                    rec[kv.Key] = Format(kv.Value);
                result.Add(rec);
            }
            return result;
        }

        public static IList<KeyValuePair<string, object>> Where(params object[] nameValues)
        {
            var list = new List<KeyValuePair<string, object>>();
            for (int i = 0; i + 1 < nameValues.Length; i += 2)
                list.Add(new KeyValuePair<string, object>((string)nameValues[i], nameValues[i + 1]));
            return list;
        }

        /// <summary>A text value converted for a column of the given kind (null for an empty number or date).</summary>
        public static object ToDb(DbField field, string value)
        {
            if (field.Numeric)
            {
                if (string.IsNullOrEmpty(value))
                    return DBNull.Value;
                return decimal.Parse(Host.NormalizeNumber(value), NumberStyles.Float, CultureInfo.InvariantCulture);
            }
            if (field.Date)
            {
                if (DateTime.TryParseExact(value ?? "", "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
                    return d;
                return DBNull.Value;
            }
            return value ?? "";
        }
    }
}
