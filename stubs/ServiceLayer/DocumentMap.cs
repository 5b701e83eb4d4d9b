// Stand-in for the ERP's Service Layer: marketing documents as Service Layer JSON (read from the document tables) and JSON applied to the DI stand-in's business objects (written through them).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using SAPbobsCOM;

namespace ServiceLayerStandIn
{
    /// <summary>The document entity sets: table prefix and object type.</summary>
    internal sealed class DocSet
    {
        public readonly string Name;
        public readonly string Prefix;
        public readonly BoObjectTypes Type;
        DocSet(string name, string prefix, BoObjectTypes type) { Name = name; Prefix = prefix; Type = type; }

        public static readonly DocSet[] All =
        {
            new DocSet("Quotations", "QUT", BoObjectTypes.oQuotations),
            new DocSet("Orders", "RDR", BoObjectTypes.oOrders),
            new DocSet("Drafts", "DRF", BoObjectTypes.oDrafts),
            new DocSet("Invoices", "INV", BoObjectTypes.oInvoices),
            new DocSet("DeliveryNotes", "DLN", BoObjectTypes.oDeliveryNotes),
            new DocSet("CreditNotes", "RIN", BoObjectTypes.oCreditNotes),
            new DocSet("Returns", "RDN", BoObjectTypes.oReturns),
            new DocSet("ReturnRequest", "RRR", BoObjectTypes.oReturnRequest),
            new DocSet("DownPayments", "DPI", BoObjectTypes.oDownPayments),
        };

        public static DocSet Find(string name) => All.FirstOrDefault(d => d.Name == name);
    }

    internal static class DocumentMap
    {
        static Col C(string name, string column = null) => new Col(name, column ?? name, Cv.Plain);
        static Col N(string name, string column) => new Col(name, column, Cv.Num);
        static Col I(string name, string column) => new Col(name, column, Cv.Int);
        static Col X(string name, string column, Func<object, JToken> conv) => new Col(name, column, conv);

        static readonly Func<object, JToken> ObjCode = v => v == null ? JValue.CreateNull() : (JToken)((BoObjectTypes)Convert.ToInt32(v, CultureInfo.InvariantCulture)).ToString();

        static readonly Col[] Header =
        {
            I("DocEntry", "DocEntry"), I("DocNum", "DocNum"), X("DocType", "DocType", Cv.Codes("dDocument_Items", "S", "dDocument_Service")),
            C("DocDate"), C("DocDueDate"), C("TaxDate"), C("RequiredDate", "ReqDate"), C("CancelDate"),
            C("CardCode"), C("CardName"), C("Address"), C("Address2"), C("NumAtCard"), C("DocCurrency", "DocCur"), N("DocRate", "DocRate"),
            N("DocTotal", "DocTotal"), N("DocTotalFc", "DocTotalFC"), N("DocTotalSys", "DocTotalSy"), N("VatSum", "VatSum"), N("VatSumFc", "VatSumFC"),
            N("DiscountPercent", "DiscPrcnt"), N("TotalDiscount", "DiscSum"), N("TotalExpenses", "TotalExpns"),
            N("DownPaymentAmount", "DpmAmnt"), N("DownPaymentPercentage", "DpmPrcnt"), N("DownPaymentsApplied", "DpmAppl"),
            C("Comments"), I("Series", "Series"), C("BPL_IDAssignedToInvoice", "BPLId"), C("ShipToCode"), C("PayToCode"),
            I("SalesPersonCode", "SlpCode"), C("AgentCode"), C("ContactPersonCode", "CntctCode"), C("BPChannelCode", "BPChCode"),
            C("BPChannelContact", "BPChCntc"), C("FederalTaxID", "LicTradNum"), C("Reference1", "Ref1"), C("Reference2", "Ref2"),
            C("TrackingNumber", "TrackNo"), C("TransportationCode", "TrnspCode"), X("ReserveInvoice", "isIns", Cv.YesNo),
            X("UseShpdGoodsAct", "UseShpdGd", Cv.YesNo), C("PaymentGroupCode", "GroupNum"),
            X("DocumentStatus", "DocStatus", Cv.Status),
            X("CancelStatus", "CANCELED", Cv.Codes("csNo", "Y", "csYes", "C", "csCancellation")),
            X("DocObjectCode", "ObjType", ObjCode)
        };

        static readonly Col[] Line =
        {
            I("DocEntry", "DocEntry"), I("LineNum", "LineNum"), I("VisualOrder", "VisOrder"), C("ItemCode"), C("ItemDescription", "Dscription"),
            N("Quantity", "Quantity"), N("Price", "Price"), N("UnitPrice", "PriceBefDi"), N("DiscountPercent", "DiscPrcnt"),
            N("LineTotal", "LineTotal"), N("RowTotalFC", "TotalFrgn"), N("RowTotalSC", "TotalSumSy"), C("TaxCode"), C("VatGroup"),
            N("TaxTotal", "VatSum"), C("Currency"), N("Rate", "Rate"), X("TaxLiable", "TaxStatus", Cv.YesNo),
            I("BaseType", "BaseType"), C("BaseEntry"), C("BaseLine"), C("WarehouseCode", "WhsCode"),
            C("CostingCode", "OcrCode"), C("CostingCode2", "OcrCode2"), C("CostingCode3", "OcrCode3"), C("CostingCode4", "OcrCode4"),
            C("CostingCode5", "OcrCode5"), C("ProjectCode", "Project"), C("AccountCode", "AcctCode"), C("ShipToCode"), C("Address"),
            X("LineStatus", "LineStatus", Cv.Status), N("GrossBuyPrice", "GrossBuyPr"), C("FreeText", "FreeTxt"),
            C("ItemDetails", "Text"), C("SalesPersonCode", "SlpCode"), C("ShippingMethod", "TrnsCode"), C("ShipDate"),
            C("BarCode", "CodeBars"), C("SupplierCatNum", "SubCatNum")
        };

        static readonly Col[] LineExpense =
        {
            I("LineNumber", "LineNum"), I("GroupCode", "GroupNum"), I("ExpenseCode", "ExpnsCode"), N("LineTotal", "LineTotal"),
            N("LineTotalFC", "TotalFrgn"), N("LineTotalSys", "TotalSumSy"), C("TaxCode"), C("VatGroup"), N("TaxSum", "VatSum"),
            C("DistributionRule", "OcrCode"), C("DistributionRule2", "OcrCode2"), C("DistributionRule3", "OcrCode3"),
            C("DistributionRule4", "OcrCode4"), C("DistributionRule5", "OcrCode5")
        };

        static readonly Col[] Expense =
        {
            I("LineNum", "LineNum"), I("ExpenseCode", "ExpnsCode"), N("LineTotal", "LineTotal"), N("LineTotalFC", "TotalFrgn"),
            N("LineTotalSys", "TotalSumSy"), C("TaxCode"), C("VatGroup"), N("TaxSum", "VatSum"), N("TaxSumSys", "VatSum"),
            N("DeductibleTaxSum", "DedVatSum"), C("Remarks", "Comments"), X("Status", "Status", Cv.Status), X("Stock", "Stock", Cv.YesNo),
            C("BaseDocEntry", "BaseAbsEnt"), C("BaseDocLine", "BaseLnNum"), I("BaseDocType", "BaseType"),
            C("DistributionRule", "OcrCode"), C("DistributionRule2", "OcrCode2"), C("DistributionRule3", "OcrCode3"),
            C("DistributionRule4", "OcrCode4"), C("DistributionRule5", "OcrCode5")
        };

        static readonly Col[] Jurisdiction =
        {
            C("JurisdictionCode", "StaCode"), I("JurisdictionType", "staType"), N("TaxRate", "TaxRate"), N("TaxAmount", "TaxSum"),
            N("ExternalCalcTaxRate", "ExtTaxRate"), N("ExternalCalcTaxAmount", "ExtTaxSum"), N("ExternalCalcTaxAmountFC", "ExtTaxSumF"),
            I("LineNumber", "LineNum"), I("RowSequence", "LineSeq")
        };

        static readonly Col[] Address = AddressCols();

        static Col[] AddressCols()
        {
            var list = new List<Col>();
            foreach (var side in new[] { "S", "B" })
            {
                string p = side == "S" ? "ShipTo" : "BillTo";
                foreach (var f in new[] { "Street", "StreetNo", "Block", "Building", "City", "ZipCode", "County", "State", "Country", "Address2", "Address3" })
                    list.Add(C(p + f, f + side));
            }
            list.Add(C("ShipToAddressType", "AddrTypeS"));
            return list.ToArray();
        }

        static readonly Col[] DownPayment =
        {
            C("DocEntry", "BaseAbs"), N("AmountToDraw", "DrawnSum"), N("AmountToDrawFC", "DrawnSumFc"), N("AmountToDrawSC", "DrawnSumSc"),
            N("GrossAmountToDraw", "Gross"), N("GrossAmountToDrawFC", "GrossFc"), N("GrossAmountToDrawSC", "GrossSc")
        };

        static readonly Col[] Reference =
        {
            I("DocEntry", "DocEntry"), I("LineNumber", "LineNum"), C("RefDocEntr", "RefDocEntr"), C("RefDocNum", "RefDocNum"),
            X("RefObjType", "RefObjType", v => Cv.Str(v) == "30" ? "rot_JournalEntry" : (JToken)("rot_" + Cv.Str(v))), C("Remark")
        };

        static readonly Col[] Special =
        {
            I("OrderNumber", "LineSeq"), I("AfterLineNumber", "AftLineNum"),
            X("LineType", "LineType", Cv.Codes("dslt_Text", "S", "dslt_Subtotal")), C("LineText")
        };

        /// <summary>The stored document as the Service Layer shows it; null when there is none.</summary>
        public static JObject Read(Db db, DocSet set, int docEntry)
        {
            string p = set.Prefix;
            var head = db.Rows("SELECT * FROM " + Db.Q("O" + p) + " WHERE \"DocEntry\" = @p0", docEntry);
            if (head.Count == 0) return null;
            List<Dictionary<string, object>> Kids(string n, string order) =>
                db.Rows("SELECT * FROM " + Db.Q(p + n) + " WHERE \"DocEntry\" = @p0 ORDER BY " + order, docEntry);

            var h = head[0];
            var doc = Db.ToJson(h, Header);

            // Payment terms of the document (OCTG by GroupNum).
            var terms = db.Rows("SELECT * FROM \"OCTG\" WHERE \"GroupNum\" = @p0", h["GroupNum"] ?? (object)DBNull.Value);
            var t = terms.Count > 0 ? Db.ToJson(terms[0], Entities.PaymentTerms) : null;
            doc["StartFrom"] = t?["StartFrom"] ?? "pdt_None";
            doc["ExtraMonth"] = t?["NumberOfAdditionalMonths"] ?? 0;
            doc["ExtraDays"] = t?["NumberOfAdditionalDays"] ?? 0;
            doc["ApplyTaxOnFirstInstallment"] = "tNO";

            // Rows emptied by a replacing PATCH (no code, no amounts) stand for deleted rows.
            bool Zero(object v) => v == null || Convert.ToDouble(v, CultureInfo.InvariantCulture) == 0;
            var tax = Kids("4", "\"RelateType\", \"LineNum\", \"GroupNum\", \"LineSeq\"")
                .Where(j => Cv.Str(j["StaCode"]) != "" || !Zero(j["ExtTaxSum"]) || !Zero(j["ExtTaxSumF"]) || !Zero(j["ExtTaxRate"])).ToList();
            JArray Jur(int relate, object lineNum, int group)
            {
                var a = new JArray();
                foreach (var j in tax.Where(j => Convert.ToInt32(j["RelateType"]) == relate && Equals(Convert.ToInt32(j["LineNum"]), Convert.ToInt32(lineNum))
                                               && Convert.ToInt32(j["GroupNum"]) == group))
                    a.Add(Db.ToJson(j, Jurisdiction));
                return a;
            }

            var lineExpenses = Kids("2", "\"LineNum\", \"GroupNum\"");
            var lines = new JArray();
            foreach (var r in Kids("1", "\"VisOrder\", \"LineNum\""))
            {
                var l = Db.ToJson(r, Line);
                if (r["PriceBefDi"] == null) l["UnitPrice"] = l["Price"];
                // This is worked out from LineStatus alone: an open line shows its whole Quantity
                // even when it is partly delivered, whereas the Service Layer reports the stored
                // open quantity of the line.
                l["RemainingOpenQuantity"] = Cv.Str(r["LineStatus"]) == "C" ? 0.0 : l["Quantity"];
                l["LineTaxJurisdictions"] = Jur(1, r["LineNum"], 0);
                var le = new JArray();
                foreach (var e in lineExpenses.Where(e => Convert.ToInt32(e["LineNum"]) == Convert.ToInt32(r["LineNum"])))
                {
                    var eo = Db.ToJson(e, LineExpense);
                    eo["LineExpenseTaxJurisdictions"] = Jur(2, e["LineNum"], Convert.ToInt32(e["GroupNum"]));
                    le.Add(eo);
                }
                l["DocumentLineAdditionalExpenses"] = le;
                lines.Add(l);
            }
            doc["DocumentLines"] = lines;

            var expenses = new JArray();
            foreach (var r in Kids("3", "\"LineNum\""))
            {
                var e = Db.ToJson(r, Expense);
                // LineGross is LineTotal plus TaxSum, so a LineTotal of 100 with a TaxSum of 19
                // gives 119. LineGrossSys gets the same local-currency figure, just as TaxSumSys
                // in the Expense map takes VatSum, while the Service Layer reports both in system
                // currency.
                double gross = (double)e["LineTotal"] + (double)e["TaxSum"];
                e["LineGross"] = gross;
                e["LineGrossSys"] = gross;
                e["DocExpenseTaxJurisdictions"] = Jur(3, r["LineNum"], 0);
                expenses.Add(e);
            }
            doc["DocumentAdditionalExpenses"] = expenses;

            var addr = Kids("12", "\"DocEntry\"");
            doc["AddressExtension"] = Db.ToJson(addr.Count > 0 ? addr[0] : new Dictionary<string, object>(), Address);

            var dpm = new JArray();
            foreach (var r in Kids("9", "\"LineNum\""))
            {
                var d = Db.ToJson(r, DownPayment);
                var detail = new JObject { ["DocEntry"] = d["DocEntry"], ["LineType"] = "pltIncoming" };
                foreach (var k in new[] { "AmountToDraw", "AmountToDrawFC", "AmountToDrawSC", "GrossAmountToDraw", "GrossAmountToDrawFC", "GrossAmountToDrawSC" })
                    detail[k] = d[k];
                d["DownPaymentsToDrawDetails"] = new JArray(detail);
                dpm.Add(d);
            }
            doc["DownPaymentsToDraw"] = dpm;

            // No installment table: one installment of the whole total (the server keeps it from the first read on).
            doc["DocumentInstallments"] = new JArray(new JObject
            {
                ["DueDate"] = doc["DocDueDate"], ["Percentage"] = 100.0, ["Total"] = doc["DocTotal"],
                ["TotalFC"] = doc["DocTotalFc"], ["InstallmentId"] = 1
            });

            var refs = new JArray();
            foreach (var r in Kids("21", "\"LineNum\"")) refs.Add(Db.ToJson(r, Reference));
            doc["DocumentReferences"] = refs;

            var special = new JArray();
            foreach (var r in Kids("10", "\"LineSeq\"")) special.Add(Db.ToJson(r, Special));
            doc["DocumentSpecialLines"] = special;
            return doc;
        }

        // ---- writing through the DI stand-in ----

        enum Mode { Single, ByLineNum, ByExpenseCode, ByAddress, Replace, ByPosition, Append }

        /// <summary>Collections: Service Layer name to the DI member and how the JSON items find their rows.</summary>
        static readonly Dictionary<string, KeyValuePair<string, Mode>> Collections = new Dictionary<string, KeyValuePair<string, Mode>>
        {
            ["DocumentLines"] = new KeyValuePair<string, Mode>("Lines", Mode.ByLineNum),
            ["DocumentAdditionalExpenses"] = new KeyValuePair<string, Mode>("Expenses", Mode.ByLineNum),
            ["DocumentLineAdditionalExpenses"] = new KeyValuePair<string, Mode>("Expenses", Mode.ByExpenseCode),
            ["LineTaxJurisdictions"] = new KeyValuePair<string, Mode>("TaxJurisdictions", Mode.Replace),
            ["LineExpenseTaxJurisdictions"] = new KeyValuePair<string, Mode>("TaxJurisdictions", Mode.Replace),
            ["DocExpenseTaxJurisdictions"] = new KeyValuePair<string, Mode>("TaxJurisdictions", Mode.Replace),
            ["AddressExtension"] = new KeyValuePair<string, Mode>("AddressExtension", Mode.Single),
            ["DownPaymentsToDraw"] = new KeyValuePair<string, Mode>("DownPaymentsToDraw", Mode.ByPosition),
            ["DownPaymentsToDrawDetails"] = new KeyValuePair<string, Mode>("DownPaymentsToDrawDetails", Mode.ByPosition),
            ["DocumentReferences"] = new KeyValuePair<string, Mode>("DocumentReferences", Mode.ByPosition),
            ["DocumentSpecialLines"] = new KeyValuePair<string, Mode>("SpecialLines", Mode.ByPosition),
            ["BPAddresses"] = new KeyValuePair<string, Mode>("Addresses", Mode.ByAddress),
            ["JournalEntryLines"] = new KeyValuePair<string, Mode>("Lines", Mode.Append),
        };

        /// <summary>Service Layer names whose DI member is named differently.</summary>
        static readonly Dictionary<string, string> Renames = new Dictionary<string, string>
        {
            ["RequiredDate"] = "RequriedDate",
            ["RefDocEntr"] = "ReferencedDocEntry",
            ["RefObjType"] = "ReferencedObjectType",
        };

        /// <summary>Enumeration values named differently in the Service Layer and in the DI stand-in.</summary>
        static readonly Dictionary<string, string> EnumRenames = new Dictionary<string, string>
        {
            ["rot_JournalEntry"] = "rot_JournalPosting",
        };

        /// <summary>
        /// Applies the JSON properties to a DI object (document, line collection at its current row ...):
        /// known members with a setter are set, U_ names go to its UserFields, collections as described above;
        /// read-only and unknown names are passed over as the DI stand-in has no place for them.
        /// </summary>
        public static void Apply(object target, JObject json)
        {
            foreach (var prop in json.Properties())
            {
                if (Collections.TryGetValue(prop.Name, out var coll))
                {
                    var member = target.GetType().GetProperty(coll.Key);
                    if (member == null || prop.Value.Type == JTokenType.Null) continue;
                    if (coll.Value == Mode.Single)
                    {
                        if (prop.Value is JObject o) Apply(member.GetValue(target), o);
                        continue;
                    }
                    if (!(prop.Value is JArray items)) throw SlException.Bad("Property '" + prop.Name + "' must be a collection");
                    ApplyList(target, member, items, coll.Value);
                    continue;
                }
                if (prop.Name.StartsWith("U_", StringComparison.Ordinal))
                {
                    var uf = target.GetType().GetProperty("UserFields");
                    if (uf == null) continue;
                    var fields = ((UserFields)uf.GetValue(target)).Fields;
                    try
                    {
                        fields.Item(prop.Name).Value = UserValue(prop.Value);
                    }
                    catch (ArgumentException)
                    {
                        throw SlException.Bad("Property '" + prop.Name + "' is invalid");
                    }
                    continue;
                }
                string name = Renames.TryGetValue(prop.Name, out var r) ? r : prop.Name;
                var pi = target.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
                // The Service Layer answers an unknown property with an error, but here unknown
                // names and read-only members are skipped without any error.
                if (pi == null || !pi.CanWrite || pi.GetSetMethod() == null) continue;
                if (!TryConvert(prop.Value, pi.PropertyType, out var value))
                    throw SlException.Bad("Value '" + prop.Value + "' of property '" + prop.Name + "' is invalid");
                if (value != NoValue) pi.SetValue(target, value);
            }
        }

        static void ApplyList(object owner, PropertyInfo member, JArray items, Mode mode)
        {
            // Each access gives a fresh view over the same rows; keep one for the whole list.
            object rows = member.GetValue(owner);
            var type = rows.GetType();
            int Count() => (int)type.GetProperty("Count").GetValue(rows);
            void SetCurrent(int i) => type.GetMethod("SetCurrentLine").Invoke(rows, new object[] { i });
            object Get(string prop) => type.GetProperty(prop).GetValue(rows);
            var add = type.GetMethod("Add", Type.EmptyTypes);
            bool AddRow()
            {
                if (add == null) return false;
                add.Invoke(rows, null);
                return true;
            }

            int existing = Count();
            for (int n = 0; n < items.Count; n++)
            {
                if (!(items[n] is JObject item)) continue;
                int found = -1;
                switch (mode)
                {
                    case Mode.ByLineNum:
                    case Mode.ByExpenseCode:
                        string key = mode == Mode.ByLineNum ? "LineNum" : "ExpenseCode";
                        if (item[key] != null && item[key].Type != JTokenType.Null && int.TryParse(item[key].ToString(), out int k))
                            for (int i = 0; i < existing && found < 0; i++)
                            {
                                SetCurrent(i);
                                if ((int)Get(key) == k) found = i;
                            }
                        break;
                    case Mode.ByAddress:
                        for (int i = 0; i < existing && found < 0; i++)
                        {
                            SetCurrent(i);
                            if (Get("AddressName").ToString() == (string)item["AddressName"] && Get("AddressType").ToString() == (string)item["AddressType"]) found = i;
                        }
                        break;
                    case Mode.Replace:
                    case Mode.ByPosition:
                        if (n < existing) found = n;
                        break;
                }
                // If the DI collection has no parameterless Add, an item with no matching row is
                // skipped without notice, and only addresses throw. The Service Layer adds a new
                // row for such items instead.
                if (found >= 0) SetCurrent(found);
                else if (!AddRow())
                {
                    if (mode == Mode.ByAddress) throw SlException.Bad("Address '" + item["AddressName"] + "' (" + item["AddressType"] + ") not found; the stand-in cannot add addresses");
                    continue;
                }
                Apply(rows, item);
            }

            // A replaced list keeps its extra rows (the DI stand-in cannot delete them): they are emptied instead.
            if (mode == Mode.Replace)
                for (int i = items.Count; i < existing; i++)
                {
                    SetCurrent(i);
                    Apply(rows, new JObject { ["JurisdictionCode"] = "", ["ExternalCalcTaxRate"] = 0, ["ExternalCalcTaxAmount"] = 0, ["ExternalCalcTaxAmountFC"] = 0 });
                }
        }

        static readonly object NoValue = new object();

        static object UserValue(JToken t)
        {
            if (t.Type == JTokenType.Null) return null;
            if (t.Type == JTokenType.Integer) return (double)t;
            if (t.Type == JTokenType.Float) return (double)t;
            if (t.Type == JTokenType.Boolean) return (bool)t ? "Y" : "N";
            return ((JValue)t).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>JSON value to a DI member type; empty text and null leave a value-typed member unset (NoValue).</summary>
        static bool TryConvert(JToken t, Type type, out object value)
        {
            value = NoValue;
            if (t is JContainer) return false;
            string s = t.Type == JTokenType.Null ? null : ((JValue)t).ToString(CultureInfo.InvariantCulture);
            if (type == typeof(string)) { value = s; return true; }
            if (string.IsNullOrEmpty(s)) return true;
            try
            {
                if (type.IsEnum)
                {
                    if (EnumRenames.TryGetValue(s, out var en)) s = en;
                    value = int.TryParse(s, out int ei) ? Enum.ToObject(type, ei) : Enum.Parse(type, s);
                    return Enum.IsDefined(type, value);
                }
                if (type == typeof(int)) value = (int)Math.Round(double.Parse(s, CultureInfo.InvariantCulture));
                else if (type == typeof(double)) value = double.Parse(s, CultureInfo.InvariantCulture);
                else if (type == typeof(DateTime)) value = DateTime.Parse(s, CultureInfo.InvariantCulture);
                else return false;
                return true;
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
            {
                return false;
            }
        }
    }
}
