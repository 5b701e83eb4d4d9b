/*
 * Adds a mileage surcharge line to a sales document held as JSON. It totals the lines whose item
 * carries a configured field value, looked up in the company database one item at a time. It then
 * applies the document's discount percent and takes the configured mileage percent of what
 * remains. The result is written into the mileage item's line, which is created if absent.
 * Outcomes are reported through a FunctionResult rather than thrown.
 */
using Valrabex.Common;
using System;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using SAPbobsCOM;
using System.Linq;

namespace Valrabex.AvataxLogic
{
    public static partial class TaxBizServiceLayer
    {
        /// <summary>
        /// Changes docJson in place. It returns the result untouched when mileage calculation is
        /// off, when the ship-to state differs ignoring case, or when the document is not
        /// item-based.
        /// </summary>
        private static FunctionResult MileageCustomTaxSetLine(JObject docJson)
        {
            double totalMileage = 0;
            FunctionResult result = new FunctionResult();
            Recordset recordSet = null;
            string qry = null;

            try
            {
                if (!AvataxSettings.MileageCalcEnabled) return result;

                if (AvataxSettings.MileageShipToState.Trim().ToLower() != docJson["AddressExtension"]["ShipToState"].ToString().ToLower()) return result;
                if (docJson["DocType"].ToString()!= "dDocument_Items") return result;

                recordSet = Globals.SBOCompany.GetBusinessObject(BoObjectTypes.BoRecordset) as Recordset;
                var docLines = docJson["DocumentLines"] as JArray;
                foreach (var docLine in docLines)
                {
                    // Single quotes in the item code are doubled before being formatted into the
                    // query. The first returned field is compared exactly with the configured
                    // value.
                    qry = string.Format(Globals.dbRes.GetString("ItemGetField"), AvataxSettings.MileageItemUDF, docLine["ItemCode"].ToString().Trim().Replace("'", "''"));
                    recordSet.DoQuery(qry);
                    if (recordSet.Fields.Item(0).Value.ToString().Trim() == AvataxSettings.MileageItemUDFValue) totalMileage = totalMileage + Convert.ToDouble(docLine["LineTotal"]);
                }
                var lines = docLines.Where(x => x["ItemCode"].ToString().ToLower() == AvataxSettings.MileageItem.ToLower());
                var hasMileage = lines.Count() > 0;
                var dPosition = double.Parse(docJson["DiscountPercent"].ToString());
                // Example: qualifying lines totalling 200 with a 10% document discount give 180,
                // and a 5% mileage rate then gives 9.00.
                totalMileage = totalMileage - (totalMileage * dPosition / 100);
                double mileageAmount = Math.Round(totalMileage * AvataxSettings.MileagePercent / 100, 2);
                // Only the first line with the mileage item code is overwritten, and its own
                // discount is cleared.
                if (!hasMileage)
                {
                    JObject oLine = new JObject();

                    oLine.Add("ItemCode", AvataxSettings.MileageItem);
                    oLine.Add("Quantity", 1);
                    oLine.Add("LineTotal", mileageAmount);
                    docLines.Add(oLine) ;
                }
                else
                {
                    var line = lines.FirstOrDefault();
                    line["Quantity"] = 1;
                    line["Price"] = mileageAmount;
                    line["UnitPrice"] = mileageAmount;
                    line["LineTotal"] = mileageAmount;
                    line["DiscountPercent"] = 0;
                }
                docJson["DiscountPercent"]= dPosition;                              

            }
            catch (Exception ex)
            {
                // Any exception, including one from a missing JSON property, is logged and
                // returned as a failed result. The recordset is still released in finally.
                Globals.LogError(ex, true);
                result.SetFailed(ex);
                return result;
            }
            finally
            {
                Globals.ReleaseObject(recordSet);
            }
            return result;
        }

    }
}
