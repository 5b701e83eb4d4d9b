// Stand-in for the ERP's Service Layer: database reads, the mapping of table columns to Service Layer JSON names, and the OData query options ($select, $filter) the callers use.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Npgsql;
using NpgsqlTypes;

namespace ServiceLayerStandIn
{
    /// <summary>An error answer: HTTP status plus the Service Layer error code and text.</summary>
    public class SlException : Exception
    {
        public readonly int Status;
        public readonly int Code;
        public SlException(int status, int code, string message) : base(message) { Status = status; Code = code; }

        public static SlException NotFound(string what) => new SlException(404, -2028, "No matching records found (" + what + ")");
        public static SlException Bad(string message) => new SlException(400, -1, message);
    }

    /// <summary>One JSON property taken from one column, with a conversion of the stored value.</summary>
    internal sealed class Col
    {
        public readonly string Name;
        public readonly string Column;
        public readonly Func<object, JToken> Conv;
        public Col(string name, string column, Func<object, JToken> conv) { Name = name; Column = column; Conv = conv; }
    }

    /// <summary>Conversions of stored values (codes Y/N, O/C ...) to the Service Layer's JSON values.</summary>
    internal static class Cv
    {
        public static JToken Plain(object v)
        {
            switch (v)
            {
                case null: return JValue.CreateNull();
                case DateTime t: return t.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                case decimal m: return (double)m;
                case float f: return (double)f;
                case short s: return (int)s;
                case bool b: return b ? "tYES" : "tNO";
                default: return JToken.FromObject(v);
            }
        }
        public static JToken Num(object v) => v == null ? 0.0 : Convert.ToDouble(v, CultureInfo.InvariantCulture);
        public static JToken Int(object v) => v == null ? 0 : Convert.ToInt32(v, CultureInfo.InvariantCulture);
        public static JToken YesNo(object v) => Str(v) == "Y" ? "tYES" : "tNO";
        public static JToken Status(object v) => Str(v) == "C" ? "bost_Close" : "bost_Open";
        public static string Str(object v) => v == null ? "" : Convert.ToString(v, CultureInfo.InvariantCulture).Trim();

        /// <summary>A code table: stored code to JSON value, others to the default.</summary>
        public static Func<object, JToken> Codes(string dflt, params string[] pairs)
        {
            return v =>
            {
                string s = Str(v);
                for (int i = 0; i < pairs.Length; i += 2)
                    if (pairs[i] == s) return pairs[i + 1];
                return dflt;
            };
        }
    }

    /// <summary>Reads of the company database (its own connection; the DI stand-in writes on another).</summary>
    internal sealed class Db : IDisposable
    {
        readonly NpgsqlConnection conn;
        readonly object sync = new object();

        public Db(string connectionString)
        {
            conn = new NpgsqlConnection(connectionString);
            conn.Open();
        }

        public void Dispose() => conn.Dispose();

        /// <summary>Runs SQL with named parameters; values are sent untyped so the server infers their type.</summary>
        public List<Dictionary<string, object>> Rows(string sql, IDictionary<string, string> named)
        {
            lock (sync)
                using (var cmd = new NpgsqlCommand(sql, conn))
                {
                    foreach (var kv in named)
                        cmd.Parameters.Add(new NpgsqlParameter(kv.Key, NpgsqlDbType.Unknown) { Value = (object)kv.Value ?? DBNull.Value });
                    return Read(cmd);
                }
        }

        /// <summary>Runs SQL with positional parameters @p0, @p1 ...</summary>
        public List<Dictionary<string, object>> Rows(string sql, params object[] args)
        {
            lock (sync)
                using (var cmd = new NpgsqlCommand(sql, conn))
                {
                    for (int i = 0; i < args.Length; i++) cmd.Parameters.AddWithValue("p" + i, args[i] ?? DBNull.Value);
                    return Read(cmd);
                }
        }

        static List<Dictionary<string, object>> Read(NpgsqlCommand cmd)
        {
            var rows = new List<Dictionary<string, object>>();
            using (var rd = cmd.ExecuteReader())
            {
                while (rd.FieldCount == 0 && rd.NextResult()) { }
                while (rd.Read())
                {
                    var row = new Dictionary<string, object>();
                    for (int i = 0; i < rd.FieldCount; i++) row[rd.GetName(i)] = rd.IsDBNull(i) ? EmptyUserField(rd.GetName(i), rd.GetFieldType(i)) : rd.GetValue(i);
                    rows.Add(row);
                }
            }
            return rows;
        }

        /// <summary>An empty numeric user field reads as 0, as the ERP keeps no NULL there; others stay null.</summary>
        static object EmptyUserField(string name, Type type)
        {
            if (!name.StartsWith("U_", StringComparison.Ordinal)) return null;
            if (type == typeof(decimal) || type == typeof(double) || type == typeof(float)) return 0.0;
            if (type == typeof(int) || type == typeof(short) || type == typeof(long)) return 0;
            return null;
        }

        public bool TableExists(string table) =>
            Rows("SELECT 1 FROM information_schema.tables WHERE table_schema = current_schema() AND table_name = @p0", table).Count > 0;

        public static string Q(string identifier) => "\"" + identifier.Replace("\"", "\"\"") + "\"";

        /// <summary>One row as JSON: the mapped columns first, then every user field (U_...) as stored.</summary>
        public static JObject ToJson(Dictionary<string, object> row, IEnumerable<Col> map)
        {
            var o = new JObject();
            foreach (var c in map)
                o[c.Name] = c.Conv(c.Column != null && row.TryGetValue(c.Column, out var v) ? v : null);
            foreach (var kv in row)
                if (kv.Key.StartsWith("U_", StringComparison.Ordinal)) o[kv.Key] = Cv.Plain(kv.Value);
            return o;
        }

        /// <summary>All columns as stored (user tables, SQL query results).</summary>
        public static JObject Raw(Dictionary<string, object> row)
        {
            var o = new JObject();
            foreach (var kv in row) o[kv.Key] = Cv.Plain(kv.Value);
            return o;
        }
    }

    /// <summary>Master data entities: table, key column and the JSON names of their columns.</summary>
    internal static class Entities
    {
        static Col C(string name, string column = null) => new Col(name, column ?? name, Cv.Plain);
        static Col N(string name, string column) => new Col(name, column, Cv.Num);
        static Col I(string name, string column) => new Col(name, column, Cv.Int);
        static Col X(string name, string column, Func<object, JToken> conv) => new Col(name, column, conv);

        /// <summary>
        /// EmailAddress has no column in this map, so it always reads as null, whereas the Service
        /// Layer returns the partner's stored e-mail address.
        /// </summary>
        public static readonly Col[] BusinessPartner =
        {
            C("CardCode"), C("CardName"), C("CardForeignName", "CardFName"),
            X("CardType", "CardType", Cv.Codes("cCustomer", "S", "cSupplier", "L", "cLid")),
            C("GroupCode"), C("Currency"), C("FederalTaxID", "LicTradNum"),
            X("VatLiable", "VatStatus", Cv.Codes("vLiable", "N", "vExempted", "E", "vEC")),
            C("ExemptNum", "ExemptNo"), C("FatherCard"),
            X("FatherType", "FatherType", Cv.Codes("cPayment_sum", "D", "cDelivery_sum")),
            C("ShipToDefault", "ShipToDef"), C("BilltoDefault", "BillToDef"), C("Address"), C("City"), C("ZipCode"),
            C("Country"), C("SalesPersonCode", "SlpCode"), C("PayTermsGrpCode", "GroupNum"), new Col("EmailAddress", null, Cv.Plain)
        };

        public static readonly Col[] BPAddress =
        {
            C("AddressName", "Address"), C("Street"), C("Block"), C("ZipCode"), C("City"), C("County"), C("Country"), C("State"),
            C("TaxCode"), C("BuildingFloorRoom", "Building"), C("StreetNo"),
            X("AddressType", "AdresType", Cv.Codes("bo_ShipTo", "B", "bo_BillTo")),
            C("AddressName2", "Address2"), C("AddressName3", "Address3"), C("BPCode", "CardCode"), I("RowNum", "LineNum")
        };

        public static readonly Col[] Item =
        {
            C("ItemCode"), C("ItemName"), C("ItemsGroupCode", "ItmsGrpCod"), X("VatLiable", "VATLiable", Cv.YesNo),
            X("InventoryItem", "InvntItem", Cv.YesNo), X("SalesItem", "SellItem", Cv.YesNo), C("BarCode", "CodeBars"),
            C("DefaultWarehouse", "DfltWH")
        };

        public static readonly Col[] ItemGroup = { C("Number", "ItmsGrpCod"), C("GroupName", "ItmsGrpNam") };

        public static readonly Col[] Warehouse =
        {
            C("WarehouseCode", "WhsCode"), C("WarehouseName", "WhsName"), C("Street"), C("StreetNo"), C("Block"),
            C("BuildingFloorRoom", "Building"), C("City"), C("ZipCode"), C("County"), C("State"), C("Country"),
            X("Inactive", "Inactive", Cv.YesNo), C("BusinessPlaceID", "BPLid")
        };

        public static readonly Col[] PaymentTerms =
        {
            C("GroupNumber", "GroupNum"), C("PaymentTermsGroupName", "PymntGroup"),
            I("NumberOfAdditionalMonths", "ExtraMonth"), I("NumberOfAdditionalDays", "ExtraDays"),
            X("StartFrom", "PayDuMonth", Cv.Codes("pdt_None", "S", "pdt_MonthStart", "H", "pdt_HalfMonth", "E", "pdt_MonthEnd"))
        };

        public static readonly Col[] Currency = { C("Code", "CurrCode"), C("Name", "CurrName"), C("DocumentsCode", "ISOCurrCod") };

        public static readonly Col[] AdditionalExpense =
        {
            C("ExpensCode", "ExpnsCode"), C("Name", "ExpnsName"), X("TaxLiable", "TaxLiable", Cv.YesNo),
            C("OutputVATGroup", "VatGroupO"), C("InputVATGroup", "VatGroupI"), C("RevenuesAccount", "RevAcct"),
            C("ExpenseAccount", "ExpnsAcct"), C("DistributionRule", "OcrCode"), C("DistributionRule2", "OcrCode2"),
            C("DistributionRule3", "OcrCode3"), C("DistributionRule4", "OcrCode4"), C("DistributionRule5", "OcrCode5")
        };

        public static readonly Col[] JournalEntry =
        {
            I("JdtNum", "TransId"), I("Number", "Number"), C("Memo"), C("Reference", "Ref1"), C("Reference2", "Ref2"),
            C("ReferenceDate", "RefDate"), C("DueDate"), C("TaxDate")
        };

        public static readonly Col[] JournalEntryLine =
        {
            I("Line_ID", "Line_ID"), C("AccountCode", "Account"), C("ShortName"), N("Debit", "Debit"), N("Credit", "Credit"),
            C("LineMemo"), C("Reference1", "Ref1"), C("Reference2", "Ref2")
        };

        public static JObject BusinessPartnerJson(Db db, string cardCode)
        {
            var rows = db.Rows("SELECT * FROM \"OCRD\" WHERE \"CardCode\" = @p0", cardCode);
            if (rows.Count == 0) throw SlException.NotFound("BusinessPartners('" + cardCode + "')");
            return BusinessPartnerJson(db, rows[0]);
        }

        public static JObject BusinessPartnerJson(Db db, Dictionary<string, object> row)
        {
            var o = Db.ToJson(row, BusinessPartner);
            var addresses = new JArray();
            foreach (var a in db.Rows("SELECT * FROM \"CRD1\" WHERE \"CardCode\" = @p0 ORDER BY \"LineNum\", \"AdresType\", \"Address\"", row["CardCode"]))
                addresses.Add(Db.ToJson(a, BPAddress));
            o["BPAddresses"] = addresses;
            return o;
        }

        public static JObject ItemJson(Db db, string itemCode, bool expandGroups)
        {
            var rows = db.Rows("SELECT * FROM \"OITM\" WHERE \"ItemCode\" = @p0", itemCode);
            if (rows.Count == 0) throw SlException.NotFound("Items('" + itemCode + "')");
            var o = Db.ToJson(rows[0], Item);
            if (expandGroups)
            {
                var g = db.Rows("SELECT * FROM \"OITB\" WHERE \"ItmsGrpCod\" = @p0", rows[0]["ItmsGrpCod"] ?? (object)DBNull.Value);
                o["ItemGroups"] = g.Count > 0 ? (JToken)Db.ToJson(g[0], ItemGroup) : JValue.CreateNull();
            }
            return o;
        }

        public static JObject ByKey(Db db, string table, string keyColumn, object key, Col[] map, string what)
        {
            var rows = db.Rows("SELECT * FROM " + Db.Q(table) + " WHERE " + Db.Q(keyColumn) + " = @p0", key);
            if (rows.Count == 0) throw SlException.NotFound(what);
            return Db.ToJson(rows[0], map);
        }

        public static JArray All(Db db, string table, string order, Col[] map)
        {
            var a = new JArray();
            foreach (var r in db.Rows("SELECT * FROM " + Db.Q(table) + " ORDER BY " + Db.Q(order)))
                a.Add(map == null ? Db.Raw(r) : Db.ToJson(r, map));
            return a;
        }
    }

    /// <summary>The OData query options the callers send: $select (with "Nav/Field"), and $filter as "a eq b [and ...]".</summary>
    internal static class OData
    {
        /// <summary>Keeps the selected properties; "ItemGroups/U_X" keeps U_X inside ItemGroups. Null or empty selects all.</summary>
        public static JObject Select(JObject o, string select)
        {
            if (string.IsNullOrWhiteSpace(select)) return o;
            var result = new JObject();
            foreach (var part in select.Split(',').Select(s => s.Trim()).Where(s => s != ""))
            {
                int slash = part.IndexOf('/');
                if (slash < 0)
                {
                    if (o[part] == null) throw SlException.Bad("Property '" + part + "' is invalid");
                    result[part] = o[part];
                    continue;
                }
                string nav = part.Substring(0, slash), field = part.Substring(slash + 1);
                if (!(o[nav] is JObject inner) || inner[field] == null) continue;
                if (!(result[nav] is JObject target)) result[nav] = target = new JObject();
                target[field] = inner[field];
            }
            return result;
        }

        /// <summary>Splits "Nav($select=a,b),Other" into (Nav, "a,b") and (Other, null).</summary>
        public static List<KeyValuePair<string, string>> Expand(string expand)
        {
            var list = new List<KeyValuePair<string, string>>();
            if (string.IsNullOrWhiteSpace(expand)) return list;
            // Only $select is read inside the parentheses. Other nested OData options, such as
            // $filter or $top, are not understood here, unlike in the Service Layer.
            foreach (Match m in Regex.Matches(expand, @"([\w/]+)\s*(?:\(\s*\$select=([^)]*)\))?"))
                list.Add(new KeyValuePair<string, string>(m.Groups[1].Value, m.Groups[2].Success ? m.Groups[2].Value : null));
            return list;
        }

        /// <summary>True when every "left eq right" (or ne) term holds; operands are paths resolved by the lookup, or quoted/number literals.</summary>
        public static bool Matches(string filter, Func<string, JToken> lookup)
        {
            if (string.IsNullOrWhiteSpace(filter)) return true;
            // Only eq and ne terms joined by and are understood, and they are compared as ordinal
            // text. The Service Layer also accepts operators such as gt, lt and or, and functions
            // such as startswith, which this stub does not evaluate.
            foreach (var term in Regex.Split(filter.Trim(), @"\s+and\s+", RegexOptions.IgnoreCase))
            {
                var m = Regex.Match(term.Trim(), @"^(.+?)\s+(eq|ne)\s+(.+)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                if (!m.Success) throw SlException.Bad("Unsupported filter term: " + term.Trim());
                string left = Value(m.Groups[1].Value.Trim(), lookup), right = Value(m.Groups[3].Value.Trim(), lookup);
                bool eq = string.Equals(left, right, StringComparison.Ordinal);
                if (m.Groups[2].Value.ToLowerInvariant() == "eq" ? !eq : eq) return false;
            }
            return true;
        }

        static string Value(string operand, Func<string, JToken> lookup)
        {
            if (operand.Length >= 2 && operand[0] == '\'' && operand[operand.Length - 1] == '\'')
                return operand.Substring(1, operand.Length - 2).Replace("''", "'");
            if (double.TryParse(operand, NumberStyles.Float, CultureInfo.InvariantCulture, out _)) return operand;
            var t = lookup(operand);
            if (t == null) throw SlException.Bad("Property '" + operand + "' is invalid");
            return t.Type == JTokenType.Null ? null : ((JValue)t).ToString(CultureInfo.InvariantCulture);
        }
    }
}
