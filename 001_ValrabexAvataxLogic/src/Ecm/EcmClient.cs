/*
 * Wraps AvaTax customer and exemption-certificate calls behind static methods that each return a
 * FunctionResult. Every method first asks AvataxCommon.AvataxClientGet for a client and returns
 * that result unchanged if it failed. Otherwise it casts returnObject to AvaTaxClient and makes
 * one or two service calls. These are scoped to AvataxSettings.CompanyId, except the cover letter,
 * exposure zone and exempt reason lists. On success the service result is stored in the
 * FunctionResult. An AvaTaxError becomes a message built from the first error detail, and any
 * other exception is logged and passed to SetFailed.
 */
using Valrabex.Common;
using Avalara.AvaTax.RestClient;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
using Common = Valrabex.Common;

namespace Valrabex.AvataxLogic.Ecm
{
    public static class EcmClient
    {
        /// <summary>
        /// Creates the customer when no record with its customerCode exists for the company, and
        /// updates it by code otherwise. The returned FunctionResult holds the customer the service
        /// sends back, not the one passed in.
        /// </summary>
        public static FunctionResult CustomerAdd(CustomerModel customer)
        {
            var ret = new FunctionResult();
            try
            {
                ret = AvataxCommon.AvataxClientGet();
                if (!ret.succeed) return ret;
                var client = ret.returnObject as AvaTaxClient;
                // Doubles single quotes so the code stays inside the filter literal, e.g. O'Neil
                // becomes 'O''Neil'. A null customerCode gives the filter customerCode eq ''.
                // Results are ordered by id, and only the count of matches is read.
                var fetchResult = client.QueryCustomers(AvataxSettings.CompanyId, "", $"customerCode eq '{customer.customerCode?.Replace("'", "''")}'", null, null, "id");
                if (fetchResult.count == 0)
                {
                    // CreateCustomers takes a list, so the single customer is wrapped and the
                    // first returned entry is kept. FirstOrDefault yields null if the service
                    // returns none.
                    var custCreate = new List<CustomerModel>() { customer };
                    customer = client.CreateCustomers(AvataxSettings.CompanyId, custCreate).FirstOrDefault();
                }
                else
                    customer = client.UpdateCustomer(AvataxSettings.CompanyId, customer.customerCode, customer);

                ret.SetSucceed(customer);
                return ret;
            }
            catch (AvaTaxError ex)
            {
                // Service errors are logged with the second argument false, other exceptions with
                // true.
                Globals.LogError(ex, false);
                // Builds the failure text as message - description from the first error detail.
                // Every other method except InvitationRequestSend repeats this pattern.
                ret.SetFailed(ex.error.error.details.FirstOrDefault().message + " - " + ex.error.error.details.FirstOrDefault().description);
                return ret;
            }
            catch (System.Exception ex)
            {
                Globals.LogError(ex, true);
                ret.SetFailed(ex);
                return ret;
            }
        }

        /// <summary>
        /// Returns one page of the company's customers, ordered by id. Page counts from 1, so
        /// perPage 25 and page 3 skip 50 records and take the next 25. Only the page's entries are
        /// returned, not the total count.
        /// </summary>
        public static FunctionResult CustomersFind(int perPage, int page)
        {
            var ret = new FunctionResult();
            try
            {
                ret = AvataxCommon.AvataxClientGet();
                if (!ret.succeed) return ret;
                var client = ret.returnObject as AvaTaxClient;
                var list = client.QueryCustomers(AvataxSettings.CompanyId, "", "", perPage, (page - 1) * perPage, "id").value;
                ret.SetSucceed(list);
                return ret;
            }
            catch (AvaTaxError ex)
            {
                Globals.LogError(ex, false);
                ret.SetFailed(ex.error.error.details.FirstOrDefault().message + " - " + ex.error.error.details.FirstOrDefault().description);
                return ret;
            }
            catch (System.Exception ex)
            {
                Globals.LogError(ex, true);
                ret.SetFailed(ex);
                return ret;
            }
        }

        /// <summary>
        /// Deletes the company customer whose customer code is cardCode. On success the result
        /// carries no object.
        /// </summary>
        public static FunctionResult CustomerDelete(string cardCode)
        {
            var ret = new FunctionResult();
            try
            {
                ret = AvataxCommon.AvataxClientGet();
                if (!ret.succeed) return ret;
                var client = ret.returnObject as AvaTaxClient;
                client.DeleteCustomer(AvataxSettings.CompanyId, cardCode);
                ret.SetSucceed();
                return ret;
            }
            catch (AvaTaxError ex)
            {
                Globals.LogError(ex, false);
                ret.SetFailed(ex.error.error.details.FirstOrDefault().message + " - " + ex.error.error.details.FirstOrDefault().description);
                return ret;
            }
            catch (System.Exception ex)
            {
                Globals.LogError(ex, true);
                ret.SetFailed(ex);
                return ret;
            }
        }

        /// <summary>
        /// Lists the company's certificates matching an AvaTax filter string, with their linked
        /// customers included and ordered by id. Only the value list of the response is kept.
        /// </summary>
        public static FunctionResult CertificatesGetAll(string filter)
        {
            var ret = new FunctionResult();
            try
            {
                ret = AvataxCommon.AvataxClientGet();
                if (!ret.succeed) return ret;
                var client = ret.returnObject as AvaTaxClient;
                var result = client.QueryCertificates(AvataxSettings.CompanyId, "customers", filter, null, null, "id").value;
                ret.SetSucceed(result);
                return ret;
            }
            catch (AvaTaxError ex)
            {
                Globals.LogError(ex, false);
                ret.SetFailed(ex.error.error.details.FirstOrDefault().message + " - " + ex.error.error.details.FirstOrDefault().description);
                return ret;
            }
            catch (System.Exception ex)
            {
                Globals.LogError(ex, true);
                ret.SetFailed(ex);
                return ret;
            }
        }

        /// <summary>
        /// Works like CertificatesGetAll but only returns certificates of the customer whose code
        /// is cardCode.
        /// </summary>
        public static FunctionResult CertificatesForCustomerGet(string cardCode, string filter)
        {
            var ret = new FunctionResult();
            try
            {
                ret = AvataxCommon.AvataxClientGet();
                if (!ret.succeed) return ret;
                var client = ret.returnObject as AvaTaxClient;
                var result = client.ListCertificatesForCustomer(AvataxSettings.CompanyId, cardCode, "customers", filter, null, null, "id").value;
                ret.SetSucceed(result);
                return ret;
            }
            catch (AvaTaxError ex)
            {
                Globals.LogError(ex, false);
                ret.SetFailed(ex.error.error.details.FirstOrDefault().message + " - " + ex.error.error.details.FirstOrDefault().description);
                return ret;
            }
            catch (System.Exception ex)
            {
                Globals.LogError(ex, true);
                ret.SetFailed(ex);
                return ret;
            }
        }

        /// <summary>
        /// Fetches the certificate first and fails with a fixed message when documentExists is
        /// false or null. The download is therefore attempted only for certificates that report a
        /// stored document, and it returns the PDF preview.
        /// </summary>
        public static FunctionResult DownloadCertificateImage(int certId)
        {
            var ret = new FunctionResult();
            try
            {
                ret = AvataxCommon.AvataxClientGet();
                if (!ret.succeed) return ret;
                var client = ret.returnObject as AvaTaxClient;
                var cert = client.GetCertificate(AvataxSettings.CompanyId, certId, "");
                if (!cert.documentExists.GetValueOrDefault())
                {
                    ret.SetFailed("Document doesn't exists");
                    return ret;
                }
                // Passes no page number and asks for the PDF preview type.
                var result = client.DownloadCertificateImage(AvataxSettings.CompanyId, certId, null, CertificatePreviewType.Pdf);
                ret.SetSucceed(result);
                return ret;
            }
            catch (AvaTaxError ex)
            {
                Globals.LogError(ex, false);
                ret.SetFailed(ex.error.error.details.FirstOrDefault().message + " - " + ex.error.error.details.FirstOrDefault().description);
                return ret;
            }
            catch (System.Exception ex)
            {
                Globals.LogError(ex, true);
                ret.SetFailed(ex);
                return ret;
            }
        }

        /// <summary>
        /// Lists the company's CertExpress invitations ordered by id, with no include or filter.
        /// </summary>
        public static FunctionResult RequestsGetAll()
        {
            var ret = new FunctionResult();
            try
            {
                ret = AvataxCommon.AvataxClientGet();
                if (!ret.succeed) return ret;
                var client = ret.returnObject as AvaTaxClient;
                var result = client.ListCertExpressInvitations(AvataxSettings.CompanyId, "", "", null, null, "id").value;
                ret.SetSucceed(result);
                return ret;
            }
            catch (AvaTaxError ex)
            {
                Globals.LogError(ex, false);
                ret.SetFailed(ex.error.error.details.FirstOrDefault().message + " - " + ex.error.error.details.FirstOrDefault().description);
                return ret;
            }
            catch (System.Exception ex)
            {
                Globals.LogError(ex, true);
                ret.SetFailed(ex);
                return ret;
            }
        }

        /// <summary>
        /// Cover letters are not requested per company: no CompanyId is passed, unlike the customer
        /// and certificate calls, and no filter or ordering is set.
        /// </summary>
        public static FunctionResult CoverLettersGetAll()
        {
            var ret = new FunctionResult();
            try
            {
                ret = AvataxCommon.AvataxClientGet();
                if (!ret.succeed) return ret;
                var client = ret.returnObject as AvaTaxClient;
                var result = client.ListCoverLetters("", null, null, "").value;
                ret.SetSucceed(result);
                return ret;
            }
            catch (AvaTaxError ex)
            {
                Globals.LogError(ex, false);
                ret.SetFailed(ex.error.error.details.FirstOrDefault().message + " - " + ex.error.error.details.FirstOrDefault().description);
                return ret;
            }
            catch (System.Exception ex)
            {
                Globals.LogError(ex, true);
                ret.SetFailed(ex);
                return ret;
            }
        }

        /// <summary>
        /// Like CoverLettersGetAll, lists exposure zones without a company id, filter or ordering.
        /// </summary>
        public static FunctionResult ExposureZonesGetAll()
        {
            var ret = new FunctionResult();
            try
            {
                ret = AvataxCommon.AvataxClientGet();
                if (!ret.succeed) return ret;
                var client = ret.returnObject as AvaTaxClient;
                var result = client.ListCertificateExposureZones("", null, null, "").value;
                ret.SetSucceed(result);
                return ret;
            }
            catch (AvaTaxError ex)
            {
                Globals.LogError(ex, false);
                ret.SetFailed(ex.error.error.details.FirstOrDefault().message + " - " + ex.error.error.details.FirstOrDefault().description);
                return ret;
            }
            catch (System.Exception ex)
            {
                Globals.LogError(ex, true);
                ret.SetFailed(ex);
                return ret;
            }
        }

        /// <summary>
        /// Like CoverLettersGetAll, lists exempt reasons without a company id, filter or ordering.
        /// </summary>
        public static FunctionResult ExemptReasonsGetAll()
        {
            var ret = new FunctionResult();
            try
            {
                ret = AvataxCommon.AvataxClientGet();
                if (!ret.succeed) return ret;
                var client = ret.returnObject as AvaTaxClient;
                var result = client.ListCertificateExemptReasons("", null, null, "").value;
                ret.SetSucceed(result);
                return ret;
            }
            catch (AvaTaxError ex)
            {
                Globals.LogError(ex, false);
                ret.SetFailed(ex.error.error.details.FirstOrDefault().message + " - " + ex.error.error.details.FirstOrDefault().description);
                return ret;
            }
            catch (System.Exception ex)
            {
                Globals.LogError(ex, true);
                ret.SetFailed(ex);
                return ret;
            }
        }

        /// <summary>
        /// Sends the given invitations for the customer code in one CreateCertExpressInvitation
        /// call and returns the service's result.
        /// </summary>
        public static FunctionResult InvitationRequestSend(string customerCode, List<CreateCertExpressInvitationModel> invitations)
        {
            var ret = new FunctionResult();
            try
            {
                ret = AvataxCommon.AvataxClientGet();
                if (!ret.succeed) return ret;
                var client = ret.returnObject as AvaTaxClient;
                var result = client.CreateCertExpressInvitation(AvataxSettings.CompanyId, customerCode, invitations);
                ret.SetSucceed(result);
                return ret;
            }
            catch (AvaTaxError ex)
            {
                Globals.LogError(ex, false);
                // Keeps the first error detail, which is null when the list is empty. The
                // null-conditional reads below then yield empty parts, so the failure text is just
                // " - ".
                var error = ex.error.error.details.FirstOrDefault();
                // The description's last character is dropped before parsing as JSON. A
                // description that is missing or does not parse after this falls back to the
                // message and description text below.
                JObject json = null;
                try
                {
                    if (!string.IsNullOrEmpty(error?.description))
                        json = JObject.Parse(error.description.Substring(0, error.description.Length - 1));
                }
                catch (System.Exception)
                {
                    json = null;
                }
                // Prefers the text under the JSON error key. If the key is absent or parsing
                // failed, it falls back to message - description.
                if (json != null && json["error"] != null)
                    ret.SetFailed(json["error"].ToString());
                else
                    ret.SetFailed(error?.message + " - " + error?.description);
                return ret;
            }
            catch (System.Exception ex)
            {
                Globals.LogError(ex, true);
                ret.SetFailed(ex);
                return ret;
            }
        }
    }
}
