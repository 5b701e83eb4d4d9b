/*
 * Adds Avalara exposure zones to a customer model, based on the customer's addresses in SAP
 * Business One. A stored SQL text, filled with the customer code, returns the addresses. The two
 * flags choose which addresses count: ship-to, bill-to or both. Each chosen address is matched by
 * country and state against the supplied zone list, and a matching zone is added only once, with
 * just its id and name copied. Any exception is logged and the result is returned without
 * SetSucceed. The recordset is released on both paths.
 */
using Avalara.AvaTax.RestClient;
using Valrabex.Common;
using SAPbobsCOM;
using System.Linq;

namespace Valrabex.AvataxLogic.Ecm
{
    public static class EcmData
    {
        public static FunctionResult CustomerModelSetExposureZones
                                    (System.Collections.Generic.List<Avalara.AvaTax.RestClient.ExposureZoneModel> ecmExposureZones
                                    , Avalara.AvaTax.RestClient.CustomerModel customer
                                    , bool includeShipTo
                                    , bool includeBillTo)
        {
            Recordset rds = null;
            string sql;

            FunctionResult oRes = new FunctionResult();

            try
            {
                rds = Globals.SBOCompany.GetBusinessObject(BoObjectTypes.BoRecordset) as Recordset;

                // Single quotes are doubled so that a code such as A'B stays inside one SQL string
                // literal.
                sql = string.Format(Globals.dbRes.GetString("BpGetAddresses"), customer.customerCode.Replace("'", "''"));
                rds.DoQuery(sql);
                rds.MoveFirst();

                // The list is created only when missing, so zones the customer already has are
                // kept and new ones are appended.
                if (customer.exposureZones == null) customer.exposureZones = new System.Collections.Generic.List<Avalara.AvaTax.RestClient.ExposureZoneModel>();

                while (!rds.EoF)
                {
                    if ((includeShipTo && rds.Fields.Item("AdresType").Value.ToString() == "S")
                        || (includeBillTo && rds.Fields.Item("AdresType").Value.ToString() == "B"))
                    {
                        // Trimmed address values are compared exactly with the zone fields, so any
                        // other difference in spelling or case gives no match.
                        var zoneIn = ecmExposureZones.Where(x => x.country == rds.Fields.Item("Country").Value.ToString().Trim()
                                                              && x.region == rds.Fields.Item("State").Value.ToString().Trim());
                        if (zoneIn.Count() > 0)
                        {
                            // When several zones share a country and region, only the first one is
                            // used.
                            ExposureZoneModel expZone = zoneIn.FirstOrDefault();
                            // Checking by id stops a zone from being added twice when several
                            // addresses lie in the same state.
                            if (customer.exposureZones.Where(x => x.id == expZone.id).Count() == 0)
                                customer.exposureZones.Add(new ExposureZoneModel() { id = expZone.id, name = expZone.name });
                        }
                    }

                    rds.MoveNext();
                }

                oRes.SetSucceed();
                return oRes;
            }
            catch (System.Exception ex)
            {
                Globals.LogError(ex, true);
                return oRes;
            }
            finally
            {
                Globals.ReleaseObject(rds);
            }
        }
    }
}
