// Stand-in for the ERP's UI API (SAPbouiCOM): the ERP's address forms the add-on validates (address 62, business partner master 134, warehouse master 13000000).
using System;
using System.Collections.Generic;

namespace SAPbouiCOM
{
    /// <summary>
    /// Builds the address forms with the items and columns the add-on reads and writes, their
    /// values bound to the partner's addresses (CRD1) or the warehouse (OWHS) in the company database.
    /// </summary>
    internal static class AddressForms
    {
        // Address form 62: item uid, kind, bound CRD1 field.
        private static readonly object[][] AddressItems =
        {
            new object[] { "72", ItemKind.EditText, "Street" }, new object[] { "480002015", ItemKind.EditText, "StreetNo" },
            new object[] { "78", ItemKind.EditText, "City" }, new object[] { "75", ItemKind.EditText, "ZipCode" },
            new object[] { "79", ItemKind.ComboBox, "State" }, new object[] { "82", ItemKind.ComboBox, "Country" },
        };

        // Partner addresses matrix "178": column uid, kind, bound CRD1 field.
        private static readonly object[][] PartnerColumns =
        {
            new object[] { "1", ItemKind.EditText, "Address" }, new object[] { "2", ItemKind.EditText, "Street" },
            new object[] { "2003", ItemKind.EditText, "StreetNo" }, new object[] { "4", ItemKind.EditText, "City" },
            new object[] { "5", ItemKind.EditText, "ZipCode" }, new object[] { "7", ItemKind.ComboBox, "State" },
            new object[] { "8", ItemKind.ComboBox, "Country" }, new object[] { "12", ItemKind.EditText, "TaxCode" },
            new object[] { "U_VALRABEX_LAT", ItemKind.EditText, "U_VALRABEX_LAT" }, new object[] { "U_VALRABEX_LON", ItemKind.EditText, "U_VALRABEX_LON" },
            new object[] { "U_VALRABEX_VALDATE", ItemKind.EditText, "U_VALRABEX_VALDATE" },
        };

        // Warehouse address matrix "10000003": column uid, kind, bound OWHS field (the coordinate
        // columns show the warehouse's coordinate fields).
        private static readonly object[][] WarehouseColumns =
        {
            new object[] { "10000003", ItemKind.EditText, "Street" }, new object[] { "10000011", ItemKind.EditText, "City" },
            new object[] { "10000013", ItemKind.EditText, "ZipCode" }, new object[] { "10000017", ItemKind.ComboBox, "State" },
            new object[] { "10000019", ItemKind.ComboBox, "Country" },
            new object[] { "U_VALRABEX_LAT", ItemKind.EditText, "U_VALRABEX_LAT" }, new object[] { "U_VALRABEX_LON", ItemKind.EditText, "U_VALRABEX_LON" },
        };

        /// <summary>
        /// Opens an address form in OK mode: 62 shows the first address of partner `code`, 134 the
        /// addresses of partner `code`, 13000000 warehouse `code`.
        /// </summary>
        public static Form Open(Application app, string formType, string code)
        {
            var form = new Form(app, app.NewFormUID(), formType, int.Parse(formType));
            switch (formType)
            {
                case "62":
                    {
                        var ds = Load(form, "CRD1", "CardCode", code, "LineNum");
                        if (ds.Size > 1)
                            ds.Records.RemoveRange(1, ds.Size - 1);
                        foreach (var d in AddressItems)
                        {
                            var item = form.Items.Add((string)d[0], (ItemKind)d[1]);
                            item.BoundTable = ds.TableName;
                            item.BoundAlias = ds.Field((string)d[2]).Name;
                        }
                        FillStatesAndCountries(app, ds, form.Items.Item("79").ValidValues, form.Items.Item("82").ValidValues);
                        break;
                    }
                case "134":
                    {
                        var ds = Load(form, "CRD1", "CardCode", code, "LineNum");
                        var m = AddMatrix(form, "178", ds, PartnerColumns);
                        FillStatesAndCountries(app, ds, m.Columns.Item("7").ValidValues, m.Columns.Item("8").ValidValues);
                        break;
                    }
                case "13000000":
                    {
                        var ds = Load(form, "OWHS", "WhsCode", code, null);
                        var m = AddMatrix(form, "10000003", ds, WarehouseColumns);
                        FillStatesAndCountries(app, ds, m.Columns.Item("10000017").ValidValues, m.Columns.Item("10000019").ValidValues);
                        break;
                    }
                default:
                    throw new Exception("Form type is not an address form: " + formType);
            }
            form.SetModeQuietly(BoFormMode.fm_OK_MODE);
            app.ShowNewForm(form);
            return form;
        }

        private static DBDataSource Load(Form form, string table, string keyField, string code, string orderBy)
        {
            var ds = form.DataSources.DBDataSources.Add(table);
            ds.Records.AddRange(form.Application.Db.Select(table, Db.Where(keyField, code), orderBy));
            if (ds.Size == 0)
                throw new Exception("No address found for " + table + " " + code);
            return ds;
        }

        private static Matrix AddMatrix(Form form, string uid, DBDataSource ds, object[][] columns)
        {
            var item = form.Items.Add(uid, ItemKind.Matrix);
            var m = new Matrix(item) { SourceTable = ds.TableName };
            item.MatrixObject = m;
            foreach (var c in columns)
            {
                var f = ds.Field((string)c[2]);
                m.Columns.Add((string)c[0], (ItemKind)c[1], f.Name, f.Numeric);
            }
            return m;
        }

        /// <summary>
        /// The ERP lists the states of the address's country (OCST) and its countries (OCRY, not in
        /// the stand-in's schema: here the countries of OCST). The stored state and country of the
        /// loaded addresses are always listed.
        /// </summary>
        private static void FillStatesAndCountries(Application app, DBDataSource ds, ValidValues states, ValidValues countries)
        {
            var seen = new HashSet<string>();
            foreach (var rec in ds.Records)
            {
                string country = rec.TryGetValue("Country", out var c) ? c : "";
                if (seen.Add(country))
                    foreach (var st in app.Db.Select("OCST", Db.Where("Country", country), "Code"))
                        if (states.Find(st["Code"]) == null)
                            states.Add(st["Code"], st["Name"]);
                if (rec.TryGetValue("State", out var s) && s != "" && states.Find(s) == null)
                    states.Add(s, s);
            }
            foreach (var r in app.Db.Query("SELECT DISTINCT \"Country\" FROM \"OCST\" ORDER BY \"Country\""))
                if (countries.Find(Convert.ToString(r["Country"])) == null)
                    countries.Add(Convert.ToString(r["Country"]), Convert.ToString(r["Country"]));
            foreach (string country in seen)
                if (country != "" && countries.Find(country) == null)
                    countries.Add(country, country);
        }
    }
}
