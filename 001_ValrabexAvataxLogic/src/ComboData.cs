/*
 * Fills SAP Business One UI combo boxes with code and description pairs. Each Get method looks up
 * query text in the dbRes resource by key, runs it on a recordset, reads rows from MoveFirst until
 * EoF into a dictionary keyed by one column with another column as the description, and releases
 * the recordset in a finally block. The matching ComboFill method calls that getter and adds each
 * pair to the combo's valid values. Errors are logged, not thrown: fill methods return false, and
 * getters return whatever they collected before the error.
 */
using Valrabex.Common;
using SAPbobsCOM;
using SAPbouiCOM;
using System;
using System.Collections.Generic;

namespace Valrabex.AvataxLogic
{
    public class ComboData
    {
        /// <summary>
        /// Combo Fill Avatax Modes
        /// </summary>
        public static bool ComboFillAvataxModes(ComboBox cmb)
        {
            try
            {
                // "LineItem" is added unconditionally; the other two modes depend on settings.
                // Values are appended to the combo's existing list, and nothing is cleared first.
                cmb.ValidValues.Add("LineItem", "Line Item");
                if (AvataxSettings.SAPManageFreights)
                    cmb.ValidValues.Add("Freight", "Freight");
                // Both tests must pass: a version of 930220 or higher (930219 fails) and a US
                // localization. Otherwise "ExternalTax" is not offered.
                if (Globals.SBOCompany.Version >= 930220 && Globals.SapCompanyLocalization == Globals.CompanyLocalization.US)
                    cmb.ValidValues.Add("ExternalTax", "External Tax");
                return true;
            }
            catch (Exception except)
            {
                // Values added before the exception stay in the combo while false is returned.
                Globals.LogError("ComboFillAvataxModes", except, true);
                return false;
            }
        }

        public static bool ComboFillPriceLists(List<ComboBox> combos)
        {
            try
            {
                // The price lists are queried once, and the same pairs are added to every combo in
                // the list. Even an empty combo list still runs the query.
                Dictionary<string, string> pl = ComboData.GetPriceLists();
                foreach (var combo in combos)
                {
                    foreach (var p in pl)
                    {
                        combo.ValidValues.Add(p.Key, p.Value);
                    }
                }

                return true;
            }
            catch (Exception except)
            {
                Globals.LogError("ComboFillPriceLists", except, true);
                return false;
            }
        }

        /// <summary>
        /// Gets Price Lists
        /// </summary>
        public static Dictionary<string, string> GetPriceLists()
        {
            Recordset rs = null;
            Dictionary<string, string> lst = new Dictionary<string, string>();

            try
            {
                rs = Globals.SBOCompany.GetBusinessObject(BoObjectTypes.BoRecordset) as Recordset;
                // Only the resource key is visible here. The SQL itself comes from dbRes and must
                // return ListNum and ListName columns.
                string qs = string.Format(Globals.dbRes.GetString("PriceListsGet"));
                rs.DoQuery(qs);
                rs.MoveFirst();

                while (!rs.EoF)
                {
                    // ListNum becomes the value and ListName the description. Dictionary.Add
                    // throws on a repeated ListNum, which sends control to the catch with the rows
                    // read so far.
                    lst.Add(rs.Fields.Item("ListNum").Value.ToString(), rs.Fields.Item("ListName").Value.ToString());
                    rs.MoveNext();
                }

                return lst;
            }
            catch (Exception ex)
            {
                Globals.LogError("GetPriceLists", ex, true);
                // On failure the partial or empty dictionary is returned, so callers cannot tell
                // an error from fewer rows except through the log.
                return lst;
            }
            finally
            {
                // The recordset is released on both the success and the failure path.
                Globals.ReleaseObject(rs);
            }
        }

        public static bool ComboFillOVTGTaxCodes(ComboBox combo)
        {
            try
            {
                Dictionary<string, string> cb = ComboData.GetOVTGTaxCodes();
                foreach (var c in cb)
                {
                    combo.ValidValues.Add(c.Key, c.Value);
                }
                return true;
            }
            catch (Exception except)
            {
                Globals.LogError("ComboFillOVTGTaxCodes", except, true);
                return false;
            }
        }

        /// <summary>
        /// Gets Tax Codes
        /// </summary>
        public static Dictionary<string, string> GetOVTGTaxCodes()
        {
            Recordset rs = null;
            Dictionary<string, string> lst = new Dictionary<string, string>();

            try
            {
                rs = Globals.SBOCompany.GetBusinessObject(BoObjectTypes.BoRecordset) as Recordset;
                // The query text behind the "OVTGTaxCodes" key must return Code and Name columns.
                string qs = string.Format(Globals.dbRes.GetString("OVTGTaxCodes"));
                rs.DoQuery(qs);
                rs.MoveFirst();

                while (!rs.EoF)
                {
                    // Code is the value and Name is the shown text. A duplicate Code ends the loop
                    // through the catch.
                    lst.Add(rs.Fields.Item("Code").Value.ToString(), rs.Fields.Item("Name").Value.ToString());
                    rs.MoveNext();
                }

                return lst;
            }
            catch (Exception ex)
            {
                Globals.LogError("GetOVTGTaxCodes", ex, true);
                return lst;
            }
            finally
            {
                Globals.ReleaseObject(rs);
            }
        }

        /// <summary>
        /// Combo Fill Dimensions
        /// </summary>
        public static bool ComboFillDimensions(ComboBox combo)
        {
            try
            {
                Dictionary<string, string> cb = ComboData.GetDimensions();
                foreach (var c in cb)
                {
                    combo.ValidValues.Add(c.Key, c.Value);
                }
                return true;
            }
            catch (Exception except)
            {
                Globals.LogError("ComboFillDimensions", except, true);
                return false;
            }
        }

        /// <summary>
        /// Gets Dimensions
        /// </summary>
        public static Dictionary<string, string> GetDimensions()
        {
            Recordset rs = null;
            Dictionary<string, string> lst = new Dictionary<string, string>();

            try
            {
                rs = Globals.SBOCompany.GetBusinessObject(BoObjectTypes.BoRecordset) as Recordset;
                // The query text behind the "DimensionsGet" key must return DimCode and DimDesc
                // columns.
                string qs = string.Format(Globals.dbRes.GetString("DimensionsGet"));
                rs.DoQuery(qs);
                rs.MoveFirst();

                while (!rs.EoF)
                {
                    // DimCode is the value and DimDesc the description. A duplicate DimCode ends
                    // the loop through the catch.
                    lst.Add(rs.Fields.Item("DimCode").Value.ToString(), rs.Fields.Item("DimDesc").Value.ToString());
                    rs.MoveNext();
                }

                return lst;
            }
            catch (Exception ex)
            {
                Globals.LogError("GetDimensions", ex, true);
                return lst;
            }
            finally
            {
                Globals.ReleaseObject(rs);
            }
        }
    }
}
