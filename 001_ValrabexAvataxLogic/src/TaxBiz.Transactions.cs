/*
 * Connects SAP Business One documents to the AvaTax REST service. It adjusts and commits
 * transactions, audits them, resolves addresses and reads the total tax, and it records each
 * request and response pair in a user-defined log object. Every service-calling method takes an
 * optional AvaTaxClient and obtains one through AvataxCommon.AvataxClientGet only when none is
 * passed, so callers can reuse one client across calls. Outcomes travel back in FunctionResult,
 * with its succeed flag and returnObject, rather than as thrown exceptions. An AvaTaxError from
 * the service call becomes a failed result carrying the service's message, while any other
 * exception is logged through Globals.LogError first.
 */
using Valrabex.Common;
using Valrabex.AvataxLogic.Models;
using Avalara.AvaTax.RestClient;
using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Drawing;
using SAPbobsCOM;

namespace Valrabex.AvataxLogic
{
    public partial class TaxBiz
    {
        /// <summary>
        /// Log Avatax Transaction
        /// </summary>
        private static FunctionResult LogAvaTaxTransaction(Documents doc, string calcMethod, CreateTransactionModel req, TransactionModel resp)
        {
            // Turns the document into its object code and a type name from Data.SapGetDocTypeStr,
            // then hands both to the string-based overload, so DI documents and form documents
            // share one logging path.
            return LogAvaTaxTransaction(doc.DocObjectCodeEx, Data.SapGetDocTypeStr(doc.DocObjectCode), calcMethod, req, resp);
        }

        /// <summary>
        /// Log Avatax Transaction of a document given by its object code and type name (DI document or form document)
        /// </summary>
        internal static FunctionResult LogAvaTaxTransaction(string sapDoc, string sapDocStr, string calcMethod, CreateTransactionModel req, TransactionModel resp)
        {
            FunctionResult result = new FunctionResult();
            CompanyService oCmpSrvc = null;
            GeneralData oGD = null;
            GeneralService oGnSrvc = null;
            Recordset oRs = null;

            try
            {
                //main success: whole function can be completed
                result.SetSucceed();

                if (!AvataxSettings.Log)  return result;

                // The recordset runs a query stored in the resource set, and the first column of
                // its first row becomes the Code of the new log record.
                oRs = (Recordset)Globals.SBOCompany.GetBusinessObject(BoObjectTypes.BoRecordset);

                string queryString = string.Format(Globals.dbRes.GetString("ValrabexAtxLogGetNextCode"));
                oRs.DoQuery(queryString);
                string newCode = oRs.Fields.Item(0).Value.ToString();

                // Get CompanyService Object
                oCmpSrvc = Globals.SBOCompany.GetCompanyService();

                // Get GeneralService by the UDO object code
                oGnSrvc = oCmpSrvc.GetGeneralService("VALRABEX_ATX_LOG");

                // Specify data for main UDO 
                oGD = (GeneralData)oGnSrvc.GetDataInterface(GeneralServiceDataInterfaces.gsGeneralData);
                // Every header field is written as text: optional strings fall back to an empty
                // string and missing numbers to "0", so a partial request still yields a complete
                // header.
                oGD.SetProperty("Code", newCode);
                oGD.SetProperty("U_DocType", req.type.ToString());
                oGD.SetProperty("U_CustCode", req.customerCode);
                oGD.SetProperty("U_SAPDoc", sapDoc);
                oGD.SetProperty("U_SAPDocStr", sapDocStr);
                oGD.SetProperty("U_ExempNo", req.exemptionNo ?? "");
                oGD.SetProperty("U_VATID", req.businessIdentificationNo);
                oGD.SetProperty("U_CusUsTy", req.customerUsageType ?? "");
                oGD.SetProperty("U_EntUsCod", req.entityUseCode ?? "");
                oGD.SetProperty("U_CompCode", req.companyCode ?? "");
                oGD.SetProperty("U_DocCode", req.code ?? "");
                oGD.SetProperty("U_DocDate", req.date.ToString());
                // A null commit counts as false, so true gives "1" and false or null gives "0".
                oGD.SetProperty("U_Commit", req.commit.GetValueOrDefault() ? "1" : "0");
                oGD.SetProperty("U_Discount", req.discount == null ? "0" : req.discount.ToString());
                oGD.SetProperty("U_SalPCod", req.salespersonCode ?? "");
                oGD.SetProperty("U_CalcMethod", calcMethod);
                oGD.SetProperty("U_VALRABEX_DFLTCMPNY", req.companyCode);
                // Storing the machine name lets rows written from different workstations be told
                // apart in the same log.
                oGD.SetProperty("U_MachineName", System.Environment.MachineName);

                //setting addresses if available
                if (req.addresses != null && req.addresses.shipFrom != null)
                {
                    // The origin fields use the U_O prefix and are written only when the request
                    // carries a ship-from address; otherwise they are not set on the new record.
                    oGD.SetProperty("U_OLine1", req.addresses.shipFrom.line1 ?? "");
                    oGD.SetProperty("U_OLine2", req.addresses.shipFrom.line2 ?? "");
                    oGD.SetProperty("U_OCity", req.addresses.shipFrom.city ?? "");
                    oGD.SetProperty("U_ORegion", req.addresses.shipFrom.region ?? "");
                    oGD.SetProperty("U_OCountry", req.addresses.shipFrom.country ?? "");
                    oGD.SetProperty("U_OZip", req.addresses.shipFrom.postalCode ?? "");
                    oGD.SetProperty("U_OZip", req.addresses.shipFrom.postalCode ?? "");
                }
                if (req.addresses != null && req.addresses.shipTo != null)
                {
                    // The destination fields mirror the origin block with the U_D prefix and
                    // depend on a ship-to address being present.
                    oGD.SetProperty("U_DLine1", req.addresses.shipTo.line1 ?? "");
                    oGD.SetProperty("U_DLine2", req.addresses.shipTo.line2 ?? "");
                    oGD.SetProperty("U_DCity", req.addresses.shipTo.city ?? "");
                    oGD.SetProperty("U_DRegion", req.addresses.shipTo.region ?? "");
                    oGD.SetProperty("U_DCountry", req.addresses.shipTo.country ?? "");
                    oGD.SetProperty("U_DZip", req.addresses.shipTo.postalCode ?? "");
                }
                if (req.taxOverride != null)
                {
                    // Override fields are set only when the request carries a tax override; a
                    // missing override date or type becomes an empty string, and a missing amount
                    // becomes "0".
                    oGD.SetProperty("U_ORReason", req.taxOverride.reason ?? "");
                    oGD.SetProperty("U_ORTaxDate", req.taxOverride.taxDate == null ? "" : req.taxOverride.taxDate.ToString());
                    oGD.SetProperty("U_ORTaxAmount", req.taxOverride.taxAmount == null ? "0" : req.taxOverride.taxAmount.ToString());
                    oGD.SetProperty("U_ORType", req.taxOverride.type == null ? "" : req.taxOverride.type.ToString());
                }

                //response part
                oGD.SetProperty("U_ResTaxDate", resp.taxDate == null ? "" : resp.taxDate.ToString());
                // Response totals sit next to the request values, so one record shows both what
                // was sent and what the service calculated; a missing id or version is stored as
                // "0".
                oGD.SetProperty("U_ResAmount", resp.totalAmount == null ? "0" : resp.totalAmount.ToString());
                oGD.SetProperty("U_ResTaxable", resp.totalTaxable == null ? "0" : resp.totalTaxable.ToString());
                oGD.SetProperty("U_ResExempt", resp.totalExempt == null ? "0" : resp.totalExempt.ToString());
                oGD.SetProperty("U_ResTax", resp.totalTax == null ? "0" : resp.totalTax.ToString());
                oGD.SetProperty("U_ResDiscount", resp.totalDiscount == null ? "0" : resp.totalDiscount.ToString());
                oGD.SetProperty("U_TransactionID", resp.id == null ? "0" : resp.id.ToString());
                oGD.SetProperty("U_Version", resp.version == null ? "0" : resp.version.ToString());

                // Two child tables hang off the header: the first gets one row per request line,
                // the second one row per jurisdiction detail of each matched response line, and
                // the two relate only through the line number written to U_No.
                GeneralDataCollection dtLine = oGD.Child("VALRABEX_ATX_LOG1");
                GeneralDataCollection dtLineDet = oGD.Child("VALRABEX_ATX_LOG2");

                //filling line data from request 
                foreach (Avalara.AvaTax.RestClient.LineItemModel line in req.lines)
                {
                    // Each request line is logged even when the response has no matching line, in
                    // which case the row holds only request values and gets no detail rows.
                    GeneralData dataLine = dtLine.Add();
                    dataLine.SetProperty("U_ItemCode", line.itemCode);
                    dataLine.SetProperty("U_No", line.number);
                    dataLine.SetProperty("U_Qty", line.quantity == null ? "0" : line.quantity.ToString());
                    dataLine.SetProperty("U_Amount", line.amount.ToString());
                    dataLine.SetProperty("U_Disc", line.discounted.GetValueOrDefault() ? "1" : "0");
                    dataLine.SetProperty("U_CusUsTy", line.customerUsageType ?? "");
                    dataLine.SetProperty("U_EntUsCod", line.entityUseCode ?? "");
                    dataLine.SetProperty("U_Ref1", line.ref2 ?? "");
                    dataLine.SetProperty("U_ExempNo", line.exemptionCode ?? "");
                    dataLine.SetProperty("U_Desc", line.description ?? "");
                    dataLine.SetProperty("U_TaxCode", line.taxCode ?? "");

                    //Filling line with data from response if available
                    Avalara.AvaTax.RestClient.TransactionLineModel respLine = resp.lines.Where(x => x.ref2 == line.ref2).FirstOrDefault();
                    // The response line is found by equal ref2, the same value stored in U_Ref1
                    // above; if several request lines share a ref2, they all pick up the first
                    // matching response line.
                    if (respLine != null)
                    {
                        dataLine.SetProperty("U_ResExemption", respLine.exemptAmount == null ? "0" : respLine.exemptAmount.ToString());
                        dataLine.SetProperty("U_ResDiscount", respLine.discountAmount == null ? "0" : respLine.discountAmount.ToString());
                        dataLine.SetProperty("U_ResTaxable", respLine.taxableAmount == null ? "0" : respLine.taxableAmount.ToString());
                        dataLine.SetProperty("U_ResTax", respLine.tax == null ? "0" : respLine.tax.ToString());
                        dataLine.SetProperty("U_TaxCalc", respLine.taxCalculated == null ? "0" : respLine.taxCalculated.ToString());
                        dataLine.SetProperty("U_ResTaxCode", respLine.taxCode);
                        // The rate is a plain average of the detail rates, not weighted by taxable
                        // amount: details at 0.06 and 0.01 give 0.035. Average over nullable
                        // decimals skips nulls and returns null when none remain, which is then
                        // written as "0".
                        dataLine.SetProperty("U_ResRate", respLine.details.Select(x => x.rate).Average() == null ? "0" : respLine.details.Select(x => x.rate).Average().ToString());
                        dataLine.SetProperty("U_Taxability", respLine.isItemTaxable.ToString());
                        dataLine.SetProperty("U_CertID", respLine.certificateId ?? "");

                        // The line's destination address is looked up among the response addresses
                        // by id to read its boundary level; without a match the boundary field is
                        // left unset.
                        Avalara.AvaTax.RestClient.TransactionAddressModel respLineAddress =
                            resp.addresses.Where(x => x.id == respLine.destinationAddressId).FirstOrDefault();

                        if (respLineAddress != null)
                        {
                            dataLine.SetProperty("U_Boundary", respLineAddress.boundaryLevel == null ? "0" : respLineAddress.boundaryLevel.ToString());
                        }

                       
                        // One detail row is added per jurisdiction detail and tagged with the
                        // request line's number, so it can be joined back to its line row.
                        foreach (Avalara.AvaTax.RestClient.TransactionLineDetailModel resDet in respLine.details)
                        {
                            GeneralData dataLineDet = dtLineDet.Add();
                            dataLineDet.SetProperty("U_No", line.number.ToString());
                            dataLineDet.SetProperty("U_JurisType", resDet.jurisdictionType == null ? "" : resDet.jurisdictionType.ToString());
                            dataLineDet.SetProperty("U_JurisCode", resDet.jurisCode ?? "");
                            dataLineDet.SetProperty("U_JurisName", resDet.jurisName ?? "");
                            dataLineDet.SetProperty("U_Taxable", resDet.taxableAmount == null ? "0" : resDet.taxableAmount.ToString());
                            dataLineDet.SetProperty("U_NonTaxable", resDet.nonTaxableAmount == null ? "0" : resDet.nonTaxableAmount.ToString());
                            dataLineDet.SetProperty("U_Exemption", resDet.exemptAmount == null ? "0" : resDet.exemptAmount.ToString());
                            dataLineDet.SetProperty("U_Rate", resDet.rate == null ? "0" : resDet.rate.ToString());
                            dataLineDet.SetProperty("U_RateType", resDet.rateType == null ? "0" : resDet.rateType.ToString());
                            dataLineDet.SetProperty("U_Tax", resDet.tax == null ? "0" : resDet.tax.ToString());
                            dataLineDet.SetProperty("U_Country", resDet.country ?? "");
                            dataLineDet.SetProperty("U_Region", resDet.region ?? "");
                            dataLineDet.SetProperty("U_AuthType", resDet.taxAuthorityTypeId == null ? "0" : resDet.taxAuthorityTypeId.ToString());
                            dataLineDet.SetProperty("U_TaxName", resDet.taxName ?? "");
                            dataLineDet.SetProperty("U_TaxCalcd", resDet.taxCalculated == null ? "0" : resDet.taxCalculated.ToString());
                            // The tax group is always written as an empty string.
                            dataLineDet.SetProperty("U_TaxGroup", "");
                            dataLineDet.SetProperty("U_Base", resDet.unitOfBasis ?? "");
                            dataLineDet.SetProperty("U_StateAssgnd", resDet.stateAssignedNo ?? "");
                            dataLineDet.SetProperty("U_TaxType", resDet.taxType == null ? "" : resDet.taxType.ToString());
                        }
                    }
                }


                // The header and both child collections are assembled in memory first, and this
                // single Add call is what stores the log record.
                oGnSrvc.Add(oGD);

                //main success: whole function can be completed
                result.SetSucceed();
            }
            catch (Exception ex)
            {
                // The error is logged with false as its last argument and then returned as a
                // failed result rather than rethrown, so callers decide whether a logging failure
                // matters.
                Globals.LogError("LogAvaTaxTransaction", ex, false);
                result.SetFailed(ex);
            }
            finally
            {
                // The finally block passes each COM object to Globals.ReleaseObject on every path,
                // including the early return when logging is off, where all four are still null.
                Globals.ReleaseObject(oRs);
                Globals.ReleaseObject(oCmpSrvc);
                Globals.ReleaseObject(oGD);
                Globals.ReleaseObject(oGnSrvc);
            }
            return result;
        }

        /// <summary>
        /// Audit Transaction in Avatax
        /// </summary>
        public static FunctionResult AuditDocument(string companyCode, string transactionCode, DocumentType docType, AvaTaxClient client = null)
        {
            FunctionResult result = new FunctionResult();
            try
            {
                // A caller-supplied client is reused. Otherwise a new one is obtained, and if that
                // fails, the result from AvataxClientGet is returned as is.
                if (client == null)
                {
                    //getting client instance
                    result = AvataxCommon.AvataxClientGet();
                    if (!result.succeed) return result;

                    //extracting AvalaraClient
                    client = result.returnObject as AvaTaxClient;
                }

                AuditTransactionModel response;
                // The inner catch handles only AvaTaxError and turns the service's message into
                // the result without logging; any other exception reaches the outer catch, which
                // logs it.
                try
                {
                    // Use the Avalara AvaTax client to audit the transaction in Avatax
                    response = client.AuditTransactionWithType(companyCode, transactionCode, docType);
                }
                catch (AvaTaxError ex)
                {
                    //in case of failure stop and exit immediately
                        result.SetFailed(ex.error.error.message);
                    return result;
                }

                //audit result
                result.SetSucceed(response);
                // On success the AuditTransactionModel is returned in the result's returnObject.
                return result;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                result.SetFailed(ex);
                return result;
            }
        }

        /// <summary>
        /// Adjust Transaction
        /// </summary>
        public static FunctionResult AdjustTransaction(int docEntry, BoObjectTypes docType, string documentCode, bool commit,
            string commitMode, bool cancelInvoice, bool usePaymentDate, AvaTaxClient client = null)
        {
            FunctionResult result = new FunctionResult();
            Documents doc = null;
            TransactionModel response = null;
            TaxCalculationModel taxModel = new TaxCalculationModel();
            try
            {
                // The business object is created for the given type and loaded by key; an unknown
                // entry yields a failed result naming the type and entry instead of an exception.
                doc = Globals.SBOCompany.GetBusinessObject(docType) as Documents;

                if (!doc.GetByKey(docEntry))
                {
                    result.SetFailed(string.Format("Document {0} entry {1} not found", docType.ToString(), docEntry));
                    return result;
                }

                //at first check sale document
                result = ValidateDocBeforeCalculation(doc, commit);
                // Validation runs before any client is obtained, so an invalid document fails
                // without contacting the service.
                if (!result.succeed) return result;

                if (client == null)
                {
                    //getting client instance
                    result = AvataxCommon.AvataxClientGet();
                    if (!result.succeed) return result;

                    //extracting AvalaraClient
                    client = result.returnObject as AvaTaxClient;
                }
                // The request model is built from the loaded document with the caller's commit,
                // cancel and payment-date options; its companyCode, code and type also identify
                // which transaction the adjustment replaces.
                result = GetCreateTransactionModel(doc, commit, commitMode, cancelInvoice, documentCode, false, usePaymentDate);
                if (!result.succeed) return result;
                CreateTransactionModel transaction = result.returnObject as CreateTransactionModel;

                // The adjust call replaces the existing transaction with the newly built one,
                // using reason Other and a fixed description, and passes an empty include string.
                try
                {
                    // Use the Avalara AvaTax client to adjust the transaction in Avatax
                    response = client.AdjustTransaction(transaction.companyCode, transaction.code, transaction.type, "",
                        new AdjustTransactionModel()
                        {
                            newTransaction = transaction,
                            adjustmentDescription = "Reconcile document",
                            adjustmentReason = AdjustmentReason.Other
                        });
                }
                catch (AvaTaxError ex)
                {
                    //in case of failure stop and exit immediately
                    result.SetFailed(ex.error.error.message);
                    return result;
                }

                //write response result into AvataxLog
                result = LogAvaTaxTransaction(doc, "Reconcile Adjust", transaction, response);
                taxModel.Request = transaction;
                taxModel.Response = response;

                // This overwrites the result returned by logging, so a failed log write does not
                // make the adjustment report failure; that failure is only seen through the
                // logging method's own error log.
                result.SetSucceed();
                return result;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                result.SetFailed(ex);
                return result;
            }
        }

        /// <summary>
        /// Use explicit commit method by delivered info and document type and entry 
        /// Use when commit mode is allowed and inserted manually in SAP
        /// </summary>
        public static FunctionResult CommitTransaction(int docEntry, BoObjectTypes docType, string documentCode, bool cancelInvoice, AvaTaxClient client = null)
        {
            FunctionResult result = new FunctionResult();
            Documents doc = null;
            TransactionModel response = null;

            try
            {
                doc = Globals.SBOCompany.GetBusinessObject(docType) as Documents;

                if (!doc.GetByKey(docEntry))
                {
                    result.SetFailed(string.Format("Document {0} entry {1} not found", docType.ToString(), docEntry));
                    return result;
                }

                if (client == null)
                {
                    //getting client instance
                    result = AvataxCommon.AvataxClientGet();
                    if (!result.succeed) return result;

                    //extracting AvalaraClient
                    client = result.returnObject as AvaTaxClient;
                }
                // Unlike the adjust path, no document validation runs and no log record is
                // written; the request model here only supplies the company code, transaction code
                // and type of the transaction to commit.
                result = GetCreateTransactionModelForCommit(doc, documentCode, cancelInvoice);
                if (!result.succeed) return result;
                CreateTransactionModel request = result.returnObject as CreateTransactionModel;

                try
                {

                    // The commit response is kept in a local only, so callers learn just success
                    // or the service's error message.
                    response = client.CommitTransaction(request.companyCode, request.code, request.type, "",
                            new CommitTransactionModel()
                            {
                                commit = true
                            });
                }
                catch (AvaTaxError ex)
                {
                    result.SetFailed(ex.error.error.message);
                    return result;
                }

                result.SetSucceed();
                return result;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                result.SetFailed(ex);
                return result;
            }
        }

        /// <summary>
        /// Resolve address for destination documents
        /// </summary>
        public static FunctionResult ResolveAddress(AvataxAddressRequestModel req, AvaTaxClient client = null)
        {
            FunctionResult result = new FunctionResult();
            AddressResolutionModel addressResolution = null; ;
            TaxCalculationModel taxModel = new TaxCalculationModel();
            try
            {
                if (client == null)
                {
                    //getting client instance
                    result = AvataxCommon.AvataxClientGet();
                    if (!result.succeed) return result;

                    //extracting AvalaraClient
                    client = result.returnObject as AvaTaxClient;
                }

                try
                {
                    // Use the Avalara AvaTax client to resolve the address
                    addressResolution = client.ResolveAddress(req.Line1, 
                        req.Line2, req.Line3, req.City, req.Region, req.PostalCode, req.Country , req.TextCase);
                }
                catch (AvaTaxError ex)
                {
                    //in case of failure stop and exit immediately
                    result.SetFailed(ex.error.error.message);
                    return result;
                }

                // A response may return messages without throwing; only those whose trimmed,
                // lower-cased severity equals "error" stop the resolution, with the first one's
                // details as the failure message. Other severities pass through.
                if (addressResolution.messages != null && addressResolution.messages.Count > 0)
                {
                    var messages = addressResolution.messages.Where(x => x.severity.Trim().ToLower() == "error");
                    if (messages.Count() > 0)
                    {
                        result.SetFailed(messages.FirstOrDefault().details);
                        return result;
                    }
                }

                //round latitude and longitude
                if (addressResolution.validatedAddresses[0].latitude != null)
                    addressResolution.validatedAddresses[0].latitude =
                        decimal.Round(Convert.ToDecimal(addressResolution.validatedAddresses[0].latitude), 6);
                // Latitude above and longitude here are rounded to six decimal places on the first
                // validated address only, using decimal.Round's default banker's rounding:
                // 47.6062095 becomes 47.606210.
                if (addressResolution.validatedAddresses[0].longitude != null)
                    addressResolution.validatedAddresses[0].longitude =
                        decimal.Round(Convert.ToDecimal(addressResolution.validatedAddresses[0].longitude), 6);

                // The whole resolution model, with the rounded coordinates, is returned in
                // returnObject.
                result.SetSucceed(addressResolution);
                return result;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                result.SetFailed(ex);
                return result;
            }
        }

        /// <summary>
        /// Extract total taxes from Tax Calculation model
        /// All tax amounts represent higher tax
        /// </summary>
        public static double TaxResponseGetTotal(TaxCalculationModel tax)
        {
            // The sign multiplier stays 1 for every document type other than return invoices and
            // return orders.
            int module = 1;
            try
            {
                //in case of return document - tax must have minus
                if( tax.Request.type == DocumentType.ReturnInvoice || tax.Request.type == DocumentType.ReturnOrder) module = -1;

                // The response's totalTax is converted to double and multiplied by the sign: a
                // total tax of 12.50 on a ReturnInvoice yields -12.5.
                return Convert.ToDouble(tax.Response.totalTax) * module;
            }
            catch (Exception ex)
            {
                // Any exception, such as one from a missing request or response, is logged and
                // answered with 0, the same value a document without tax returns.
                Globals.LogError(ex, true);
                return 0;
            }
        }
    }
}
