/*
 * Reads state names for a business partner from the SAP Business One database and returns them as
 * a JArray of {"name": ...} objects, a form that CertCaptureClient.CustomerShipTosAdd accepts.
 * Both methods run a query text taken from Globals.dbRes with the card code embedded, walk the
 * recordset, and release it in finally on every path.
 */
using Valrabex.Common;
using Newtonsoft.Json.Linq;
using SAPbobsCOM;
using System;
using System.Linq;

namespace Valrabex.AvataxLogic.CertCapture
{
    public static class CertCaptureData
    {
        /// <summary>
        /// Returns every row the query yields, so a state listed on two addresses appears twice. An
        /// empty result gives an empty array that is still marked succeeded.
        /// </summary>
        public static FunctionResult ShipToStatesGet(string cardCode)
        {
            Recordset o_rec = null;
            FunctionResult result = new FunctionResult();
            try
            {
                o_rec = Globals.SBOCompany.GetBusinessObject(BoObjectTypes.BoRecordset) as Recordset;

                JArray states = new JArray();

                // Doubling single quotes keeps the card code inside a SQL string literal: "O'Neil"
                // becomes "O''Neil". A null cardCode throws here and is handled by the catch.
                var qry = string.Format(Globals.dbRes.GetString("BpGetShipToStates"), cardCode.Replace("'", "''"));

                o_rec.DoQuery(qry);

                o_rec.MoveFirst();

                while (!o_rec.EoF)
                {
                    JObject state = new JObject();

                    state.Add("name", o_rec.Fields.Item("Name").Value.ToString().Trim());

                    states.Add(state);

                    o_rec.MoveNext();
                }
                result.SetSucceed(states);

                return result;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                // On an exception the result is returned as constructed, without SetSucceed having
                // been called.
                return result;
            }
            finally
            {
                Globals.ReleaseObject(o_rec);
            }
        }

        /// <summary>
        /// Keeps only rows whose AdresType is "S" when includeShipTo is set or "B" when
        /// includeBillTo is set, so passing false for both always yields an empty array.
        /// </summary>
        public static FunctionResult BpStatesGet(string cardCode, bool includeShipTo, bool includeBillTo)
        {
            Recordset o_rec = null;
            FunctionResult result = new FunctionResult();
            try
            {
                o_rec = Globals.SBOCompany.GetBusinessObject(BoObjectTypes.BoRecordset) as Recordset;
                JArray states = new JArray();
                JObject state;
                var qry = string.Format(Globals.dbRes.GetString("BpGetAddressStates"), cardCode.Replace("'", "''"));

                o_rec.DoQuery(qry);

                o_rec.MoveFirst();

                while (!o_rec.EoF)
                {
                    if ((includeShipTo && o_rec.Fields.Item("AdresType").Value.ToString() == "S")
                        || (includeBillTo && o_rec.Fields.Item("AdresType").Value.ToString() == "B"))
                    {
                        state = new JObject();

                        state.Add("name", o_rec.Fields.Item("Name").Value.ToString().Trim());

                        // Duplicates are dropped by deep comparison against every entry already
                        // added, so a state present on both a ship-to and a bill-to address is
                        // listed once.
                        if (!states.Any(s => JToken.DeepEquals(s, state)))
                        {
                            states.Add(state);
                        }
                    }

                    o_rec.MoveNext();
                }
                result.SetSucceed(states);

                return result;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                return result;
            }
            finally
            {
                Globals.ReleaseObject(o_rec);
            }
        }
    }
}
