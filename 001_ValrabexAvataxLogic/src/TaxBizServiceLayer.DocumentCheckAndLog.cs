/*
 * Two Avatax-only helpers in a static partial class. One decides from an ERP document's JSON
 * whether any line or expense carries the Avalara tax code or the Avatax exempt code. The other
 * turns an Avatax request and its response into one VALRABEX_ATX_LOG record and posts it through
 * the Service Layer. Both read the shared AvataxSettings and Globals state, and both catch
 * exceptions and report them through Globals.LogError.
 */
using System;
using System.Linq;

using System.Xml.Serialization;
using System.Resources;
using System.Threading.Tasks;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Avalara.AvaTax.RestClient;
using Valrabex.Common;
using Valrabex.ServiceLayer;
using System.Xml.XPath;
using Valrabex.AvataxLogic.Models;

namespace Valrabex.AvataxLogic
{
    public static partial class TaxBizServiceLayer
    {
        #region AvataxOnly
        /// <summary>
        /// Returns true when the check is disabled or when any tax field in the document matches,
        /// and false otherwise. It looks in order at document lines, document-level expenses and
        /// the expenses nested under each line, and returns on the first hit.
        /// </summary>
        public static bool SapDocIsForTaxCalculation(JObject doc, bool validateHasAvatax)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                // With validation off, every document counts as taxable and no settings are read.
                if (validateHasAvatax == false) return true;

                // The code to match depends on the Avatax mode: ExternalTax mode uses
                // ExternalTaxCode and any other mode uses AvataxTaxCode. It is lowercased so the
                // comparisons below ignore case, so "AVATAX" in a line matches a setting of
                // "avatax".
                string avalaraTaxCode = (AvataxSettings.AvataxMode == AvataxSettings.AvataxModeType.ExternalTax) ? AvataxSettings.ExternalTaxCode.ToLower() : AvataxSettings.AvataxTaxCode.ToLower();
                // European localizations keep the tax code in VatGroup and other localizations
                // keep it in TaxCode, so the same lambdas read whichever field applies.
                string taxfield = (Globals.SapCompanyLocalization == Globals.CompanyLocalization.EUROPE) ? "VatGroup" : "TaxCode";

                // A line qualifies if its tax field equals either the Avalara code or the exempt
                // code. An exempt-coded line still marks the document for calculation.
                if (doc["DocumentLines"].Where(x => x[taxfield].ToString().ToLower() == avalaraTaxCode || x[taxfield].ToString().ToLower() == AvataxSettings.AvataxExemptTaxCode.ToLower()).Count() > 0) return true;
                if (doc["DocumentAdditionalExpenses"].Where(x => x[taxfield].ToString().ToLower() == avalaraTaxCode || x[taxfield].ToString().ToLower() == AvataxSettings.AvataxExemptTaxCode.ToLower()).Count() > 0) return true;

                // Expenses attached to individual lines are checked last, so a document whose only
                // Avatax code sits on a line expense is still found.
                foreach (JToken line in doc["DocumentLines"] as JArray)
                    if (line["DocumentLineAdditionalExpenses"].Where(x => x[taxfield].ToString().ToLower() == avalaraTaxCode || x[taxfield].ToString().ToLower() == AvataxSettings.AvataxExemptTaxCode.ToLower()).Count() > 0) return true;

                // Reached only when no line, document expense or line expense carries either code.
                return false;
            }
            catch (Exception ex)
            {
                // Any exception, such as a missing DocumentLines property, is logged and the
                // document is treated as not for tax calculation.
                Globals.LogError(ex, true);
                fr.SetFailed(ex);
                return false;
            }
        }

        /// <summary>
        /// Writes one VALRABEX_ATX_LOG record for a request and its response, with a LOG1 row per
        /// matched line and a LOG2 row per jurisdiction detail. When logging is off it returns the
        /// fresh FunctionResult without touching the ERP.
        /// </summary>
        private static async Task<FunctionResult> LogAvaTaxTransaction(JObject doc, string calcMethod, CreateTransactionModel req, TransactionModel resp)
        {
            FunctionResult fr = new FunctionResult();

            JObject json = new JObject();

            try
            {
                if (AvataxSettings.Log == false) return fr;

                // The record key is fetched before anything is built. If it cannot be obtained,
                // that failed result is returned and nothing is posted.
                fr = await DataServiceLayer.ValrabexAtxLogGetNextCode();
                if (fr.succeed == false) return fr;
                string code = fr.returnObject.ToString();

                //Add Header Data
                json.Add("Code", code);
                json.Add("U_DocType", req.type.ToString());
                json.Add("U_CustCode", req.customerCode);
                // U_SAPDoc and U_SAPDocStr both receive the same DocObjectCode text.
                json.Add("U_SAPDoc", doc["DocObjectCode"].ToString());
                json.Add("U_SAPDocStr", doc["DocObjectCode"].ToString());
                json.Add("U_ExempNo", req.exemptionNo ?? "");
                json.Add("U_VATID", req.businessIdentificationNo);
                json.Add("U_CusUsTy", req.customerUsageType ?? "");
                json.Add("U_EntUsCod", req.entityUseCode ?? "");
                json.Add("U_CompCode", req.companyCode ?? "");
                json.Add("U_DocCode", req.code ?? "");
                json.Add("U_DocDate", req.date.ToString());
                // A commit flag that is null or false is stored as "0". Only true gives "1".
                json.Add("U_Commit", (req.commit == true) ? "1" : "0");
                json.Add("U_Discount", (req.discount == null) ? "0" : req.discount.ToString());
                json.Add("U_SalPCod", req.salespersonCode ?? "");
                json.Add("U_CalcMethod", calcMethod);
                json.Add("U_VALRABEX_DFLTCMPNY", req.companyCode);
                json.Add("U_MachineName", Environment.MachineName);
                // Origin address columns are added only when a shipFrom address exists, so they
                // are absent from the JSON rather than empty when there is none.
                if (req.addresses != null && req.addresses.shipFrom != null)
                {
                    json.Add("U_OLine1", req.addresses.shipFrom.line1 ?? "");
                    json.Add("U_OLine2", req.addresses.shipFrom.line2 ?? "");
                    json.Add("U_OCity", req.addresses.shipFrom.city ?? "");
                    json.Add("U_ORegion", req.addresses.shipFrom.region ?? "");
                    json.Add("U_OCountry", req.addresses.shipFrom.country ?? "");
                    json.Add("U_OZip", req.addresses.shipFrom.postalCode ?? "");
                }

                if (req.addresses != null && req.addresses.shipTo != null)
                {
                    json.Add("U_DLine1", req.addresses.shipTo.line1 ?? "");
                    json.Add("U_DLine2", req.addresses.shipTo.line2 ?? "");
                    json.Add("U_DCity", req.addresses.shipTo.city ?? "");
                    json.Add("U_DRegion", req.addresses.shipTo.region ?? "");
                    json.Add("U_DCountry", req.addresses.shipTo.country ?? "");
                    json.Add("U_DZip", req.addresses.shipTo.postalCode ?? "");
                }
                // Override columns appear only when the request has a tax override. Inside it,
                // missing numbers default to "0" and missing text to "".
                if (req.taxOverride != null)
                {
                    json.Add("U_ORReason", req.taxOverride.reason ?? "");
                    json.Add("U_ORTaxDate", (req.taxOverride.taxDate == null) ? "" : req.taxOverride.taxDate.ToString());
                    json.Add("U_ORTaxAmount", (req.taxOverride.taxAmount == null) ? "0" : req.taxOverride.taxAmount.ToString());
                    json.Add("U_ORType", (req.taxOverride.type == null) ? "" : req.taxOverride.type.ToString());

                }

                // Response totals are nullable. A missing date becomes "" and missing amounts, id
                // or version become "0", so every header column gets a value.
                json.Add("U_ResTaxDate", (resp.taxDate.HasValue == false) ? "" : resp.taxDate.ToString());
                json.Add("U_ResAmount", (resp.totalAmount.HasValue == false) ? "0" : resp.totalAmount.ToString());
                json.Add("U_ResTaxable", (resp.totalTaxable.HasValue == false) ? "0" : resp.totalTaxable.ToString());
                json.Add("U_ResExempt", (resp.totalExempt.HasValue == false) ? "0" : resp.totalExempt.ToString());
                json.Add("U_ResTax", (resp.totalTax.HasValue == false) ? "0" : resp.totalTax.ToString());
                json.Add("U_ResDiscount", (resp.totalDiscount.HasValue == false) ? "0" : resp.totalDiscount.ToString());
                json.Add("U_TransactionID", (resp.id.HasValue == false) ? "0" : resp.id.ToString());
                json.Add("U_Version", (resp.version.HasValue == false) ? "0" : resp.version.ToString());

                //write lines into log
                //===========================================
                JArray log1 = new JArray();
                // Both child collections are attached to the header before they are filled. Rows
                // added to log1 and log2 later still appear in the posted JSON because the header
                // holds the same array objects.
                json.Add("VALRABEX_ATX_LOG1Collection", log1);

                JArray log2 = new JArray();
                json.Add("VALRABEX_ATX_LOG2Collection", log2);

                // One LOG1 row is built per request line, but it is added only if a response line
                // matches. Request lines with no match leave no row.
                foreach (LineItemModel line in req.lines)
                {
                    JObject newLog1 = new JObject();
                    newLog1.Add("U_ItemCode", line.itemCode);
                    newLog1.Add("U_No", line.number);
                    newLog1.Add("U_Qty", (line.quantity == null) ? "0" : line.quantity.ToString());
                    newLog1.Add("U_Amount", line.amount.ToString());
                    newLog1.Add("U_Disc", (line.discounted == true) ? "1" : "0");
                    newLog1.Add("U_CusUsTy", line.customerUsageType ?? "");
                    newLog1.Add("U_EntUsCod", line.entityUseCode ?? "");
                    newLog1.Add("U_Ref1", line.ref2 ?? "");
                    newLog1.Add("U_ExempNo", line.exemptionCode ?? "");
                    newLog1.Add("U_Desc", line.description ?? "");
                    newLog1.Add("U_TaxCode", line.taxCode ?? "");

                    // The response line is found by comparing ref2 values, and the first match
                    // wins.
                    TransactionLineModel respLine = resp.lines.Where(x => x.ref2 == line.ref2).FirstOrDefault();
                    if (respLine != null)
                    {
                        newLog1.Add("U_ResExemption", (respLine.exemptAmount == null) ? "0" : respLine.exemptAmount.ToString());
                        newLog1.Add("U_ResDiscount", (respLine.discountAmount == null) ? "0" : respLine.discountAmount.ToString());
                        newLog1.Add("U_ResTaxable", (respLine.taxableAmount == null) ? "0" : respLine.taxableAmount.ToString());
                        newLog1.Add("U_ResTax", (respLine.tax == null) ? "0" : respLine.tax.ToString());
                        newLog1.Add("U_TaxCalc", (respLine.taxCalculated == null) ? "0" : respLine.taxCalculated.ToString());
                        newLog1.Add("U_ResTaxCode", respLine.taxCode);
                        // The rate logged per line is the mean of its detail rates. For example,
                        // details at 0.06 and 0.01 give 0.035. The nullable Average yields null
                        // when there are no non-null rates, which is stored as "0".
                        newLog1.Add("U_ResRate", (respLine.details.Average(x => x.rate) == null) ? "0" : respLine.details.Average(x => x.rate).ToString());
                        newLog1.Add("U_Taxability", respLine.isItemTaxable.ToString());
                        newLog1.Add("U_CertID", respLine.certificateId ?? "");

                        // The boundary level comes from the response address whose id equals the
                        // line's destination address id. If none matches, U_Boundary is left out.
                        TransactionAddressModel lineAddress = resp.addresses.Where(x => x.id == respLine.destinationAddressId).FirstOrDefault();
                        if (lineAddress != null)
                        {
                            newLog1.Add("U_Boundary", (lineAddress.boundaryLevel == null) ? "0" : lineAddress.boundaryLevel.ToString());
                        }

                        // Each jurisdiction detail of the matched response line becomes its own
                        // LOG2 row.
                        foreach (TransactionLineDetailModel respLineDetail in respLine.details)
                        {
                            JObject newLog2 = new JObject();
                            // U_No repeats the request line number, which is the only value
                            // linking a LOG2 row to its LOG1 row.
                            newLog2.Add("U_No", line.number.ToString());
                            newLog2.Add("U_JurisType", (respLineDetail.jurisdictionType == null) ? "" : respLineDetail.jurisdictionType.ToString());
                            newLog2.Add("U_JurisCode", respLineDetail.jurisCode ?? "");
                            newLog2.Add("U_JurisName", respLineDetail.jurisName ?? "");
                            newLog2.Add("U_Taxable", (respLineDetail.taxableAmount == null) ? "0" : respLineDetail.taxableAmount.ToString());
                            newLog2.Add("U_NonTaxable", (respLineDetail.nonTaxableAmount == null) ? "0" : respLineDetail.nonTaxableAmount.ToString());
                            newLog2.Add("U_Exemption", (respLineDetail.exemptAmount == null) ? "0" : respLineDetail.exemptAmount.ToString());
                            newLog2.Add("U_Rate", (respLineDetail.rate == null) ? "0" : respLineDetail.rate.ToString());
                            newLog2.Add("U_RateType", (respLineDetail.rateType == null) ? "0" : respLineDetail.rateType.ToString());
                            newLog2.Add("U_Tax", (respLineDetail.tax == null) ? "0" : respLineDetail.tax.ToString());
                            newLog2.Add("U_Country", respLineDetail.country ?? "");
                            newLog2.Add("U_Region", respLineDetail.region ?? "");
                            newLog2.Add("U_AuthType", (respLineDetail.taxAuthorityTypeId == null) ? "0" : respLineDetail.taxAuthorityTypeId.ToString());
                            newLog2.Add("U_TaxName", respLineDetail.taxName ?? "");
                            newLog2.Add("U_TaxCalcd", (respLineDetail.taxCalculated == null) ? "0" : respLineDetail.taxCalculated.ToString());
                            // U_TaxGroup is always written as an empty string.
                            newLog2.Add("U_TaxGroup", "");
                            newLog2.Add("U_Base", respLineDetail.unitOfBasis ?? "");
                            newLog2.Add("U_StateAssgnd", respLineDetail.stateAssignedNo ?? "");
                            newLog2.Add("U_TaxType", (respLineDetail.taxType == null) ? "" : respLineDetail.taxType.ToString());

                            log2.Add(newLog2);
                        }

                        //END FOREACH - taxrates
                        //===========================================

                        log1.Add(newLog1);
                    }
                }

                // The header and both child collections go to the VALRABEX_ATX_LOG table in a
                // single POST, so one call writes all LOG1 and LOG2 rows.
                fr = await ServiceLayer.Methods.Post(AvataxSettings.ServiceLayerSett, Globals.serviceLayerSession, "VALRABEX_ATX_LOG", json.ToString());

                if (fr.succeed == false)
                {
                    // A failed post is logged and its result is returned to the caller unchanged.
                    Globals.LogError(fr.error);
                    return fr;
                }

                // The result of a successful post is explicitly marked as succeeded before it is
                // returned.
                fr.SetSucceed();
                return fr;
            }
            catch(Exception ex)
            {
                // Exceptions are logged with the method name and returned as a failed result
                // instead of being thrown, so callers must check succeed.
                Globals.LogError("LogAvaTaxTransaction", ex, false);
                fr.SetFailed(ex);
                return fr;
            }
        }

        #endregion
    }
}
