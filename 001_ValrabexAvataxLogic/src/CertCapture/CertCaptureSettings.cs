/*
 * Holds the CertCapture connection settings and loads them from the first row of a configured
 * query. With no row, all four properties stay null, and GetHttpClient then fails when it builds
 * the base address.
 */
using Valrabex.Common;
using SAPbobsCOM;
using System;
using System.Text;

namespace Valrabex.AvataxLogic.CertCapture
{
    public class CertCaptureSettings
    {
        public string Uri { get; set; }
        public string User { get; set; }
        public string Pass { get; set; }
        public string ClientCode { get; set; }

        public static CertCaptureSettings GetSettings()
        {
            Recordset o_rec = null;
            CertCaptureSettings result = new CertCaptureSettings();

            try
            {
                o_rec = Globals.SBOCompany.GetBusinessObject(BoObjectTypes.BoRecordset) as Recordset;

                // String.Format with no arguments returns the resource text unchanged when it
                // contains no braces.
                var qry = string.Format(Globals.dbRes.GetString("CertCaptureGetSetting"));

                o_rec.DoQuery(qry);

                o_rec.MoveFirst();

                // Only the first row is read; any further rows are ignored.
                if (o_rec.RecordCount > 0)
                {
                    result.Uri = o_rec.Fields.Item("U_URL").Value.ToString().Trim();
                    result.User = o_rec.Fields.Item("U_UserName").Value.ToString().Trim();
                    result.Pass = o_rec.Fields.Item("U_Password").Value.ToString().Trim();
                    result.ClientCode = o_rec.Fields.Item("U_ClientCode").Value.ToString().Trim();
                }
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
