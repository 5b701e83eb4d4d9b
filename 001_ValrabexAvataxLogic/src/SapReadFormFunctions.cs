/*
 * Reads an open sales-document form into a SapDocument model for Avatax tax calculation.
 * ReadDocument is the entry point. It first calls ReadDocumentHeader, which builds the document
 * from the form's header data sources, the business partner, currency and address lookups, UDFs
 * and jurisdiction tax rows. It then reads item or service lines from the serialized line matrix,
 * optionally reads freights from the separate freight form, and finally parses the tax override
 * date from a UDF the header step collected. Each stage returns a FunctionResult, and the first
 * failed result stops the chain. The matrix helpers at the end locate a cell in a serialized row
 * by its column ID.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using Valrabex.AvataxLogic.Models;
using Valrabex.Common;
using SAPbobsCOM;
using SAPbouiCOM;

namespace Valrabex.AvataxLogic
{
    /// <summary>
    /// Holds only static methods and keeps no state of its own. All shared state comes from
    /// AvataxSettings, Globals and Cache, so results depend on the current add-on settings, company
    /// connection and open forms.
    /// </summary>
    public class SapReadFormFunctions
    {
        /// <summary>
        /// Returns true only when the text of combo box item "81" parses as the integer 6. Any
        /// other number returns false, and so does non-numeric or empty text. If the item is
        /// missing or is not a ComboBox, the exception is logged and false is returned.
        /// </summary>
        public static bool FormIsDraft(Form form)
        {
            try
            {
                string docStatus = ((ComboBox)form.Items.Item("81").Specific).Value;
                if (int.TryParse(docStatus, out int ds))
                    return (ds == 6);
                else
                    return false;
            }
            catch (Exception ex)
            {
                // Logs under the method name and returns false, so any failure to read the form is
                // treated as "not a draft".
                Globals.LogError("FormIsDraft", ex, true);
                return false;
            }
        }

        /// <summary>
        /// Chooses the header data source from form.TypeEx and tests its Canceled value on row 0. A
        /// form type missing from the switch leaves ds null, so the GetValue call throws and the
        /// catch returns false.
        /// </summary>
        public static bool FormDocIsCancellation(Form form)
        {
            DBDataSource ds = null;

            try
            {
                // Form types 133, 60090 and 60091 all share the OINV header source. The same
                // mapping is repeated in ReadDocumentStatus, ReadDocumentHeaderField and
                // ReadDocumentHeader, so any new form type has to be added to every one of these
                // switches.
                switch (form.TypeEx)
                {
                    case "133":
                        ds = form.DataSources.DBDataSources.Item("OINV");
                        break;
                    case "60090":
                    case "60091":
                        ds = form.DataSources.DBDataSources.Item("OINV");
                        break;
                    case "139":
                        ds = form.DataSources.DBDataSources.Item("ORDR");
                        break;
                    case "140":
                        ds = form.DataSources.DBDataSources.Item("ODLN");
                        break;
                    case "149":
                        ds = form.DataSources.DBDataSources.Item("OQUT");
                        break;
                    case "179":
                        ds = form.DataSources.DBDataSources.Item("ORIN");
                        break;
                    case "180":
                        ds = form.DataSources.DBDataSources.Item("ORDN");
                        break;
                    case "234234567":
                        ds = form.DataSources.DBDataSources.Item("ORRR");
                        break;
                    case "65300":
                        ds = form.DataSources.DBDataSources.Item("ODPI");
                        break;
                }

                // The value is trimmed and upper-cased before the comparison, so " c " becomes "C"
                // and returns true. Any other value, including an empty one, returns false.
                return (ds.GetValue("Canceled", 0).Trim().ToUpper() == "C");
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                return false;
            }
        }

        /// <summary>
        /// Callers get a FunctionResult whose returnObject is the filled SapDocument on success. On
        /// failure it is the first failing sub-result, and no partial document is returned.
        /// </summary>
        public static FunctionResult ReadDocument(Form form)
        {
            FunctionResult r = new FunctionResult();
            try {
                // The header has to be read first. The line readers depend on the Currency,
                // CurrencySource, TaxPriceList and TaxPriceListMode it sets, and its IsService
                // flag decides which line reader runs.
                r = ReadDocumentHeader(form);
                if (!r.succeed)
                    return r;

                // The document is passed by ref to each later step, and those steps append to its
                // Lines, AdditionalExpenses and other members. The returnObject of their own
                // results is never used here.
                SapDocument doc = r.returnObject as SapDocument;

                // Grabbing lines
                if (!doc.IsService)
                    r = ReadDocumentItemLines(form, ref doc);
                else
                    r = ReadDocumentServiceLines(form, ref doc);

                // A failure from either line reader aborts the whole read, for example a
                // configured line UDF that is missing or empty.
                if (!r.succeed)
                    return r;

                // Grabbing additional expenses
                if (AvataxSettings.SAPManageFreights) {
                    // Freights are read only when the add-on manages freights. With the default
                    // argument, this opens and then closes the freight window on the live form.
                    r = ReadDocumentFreights(form, ref doc);
                    if (!r.succeed)
                        return r;
                }

                // This step must run after ReadDocumentHeader, because it reads U_VALRABEX_TAXODAT
                // from the UDFs collected there.
                r = CheckTaxCalculationDate(form, ref doc);
                if (!r.succeed)
                    return r;

                // Process done with success

                r.SetSucceed(doc);
                // The result r at this point still holds the tax-date step's result.
                // SetSucceed(doc) replaces its returnObject with the document.
                return r;
            } catch(Exception ex) {
                // This catches exceptions that escape the sub-steps, which mostly catch their own.
                // The exception is logged and returned in a failed result.
                Globals.LogError(ex, true);
                r.SetFailed(ex);
                return r;
            }
        }

        /// <summary>
        /// Returns the trimmed DocStatus of the header row, or "" on any error, including a form
        /// type the switch does not cover. Callers can't tell a failure apart from a blank status.
        /// </summary>
        public static string ReadDocumentStatus(Form form)
        {
            FunctionResult r = new FunctionResult();
            DBDataSource hds = null;

            try
            {
                switch (form.TypeEx)
                {
                    case "133":
                        hds = form.DataSources.DBDataSources.Item("OINV");
                        break;
                    case "60090":
                    case "60091":
                        hds = form.DataSources.DBDataSources.Item("OINV");
                        break;
                    case "139":
                        hds = form.DataSources.DBDataSources.Item("ORDR");
                        break;
                    case "140":
                        hds = form.DataSources.DBDataSources.Item("ODLN");
                        break;
                    case "149":
                        hds = form.DataSources.DBDataSources.Item("OQUT");
                        break;
                    case "179":
                        hds = form.DataSources.DBDataSources.Item("ORIN");
                        break;
                    case "180":
                        hds = form.DataSources.DBDataSources.Item("ORDN");
                        break;
                    case "234234567":
                        hds = form.DataSources.DBDataSources.Item("ORRR");
                        break;
                    case "65300":
                        hds = form.DataSources.DBDataSources.Item("ODPI");
                        break;
                }

                // Row 0 is the only header row. Trim removes the padding that can surround the
                // data-source value.
                return hds.GetValue("DocStatus", 0).Trim();
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                r.SetFailed(ex);
                return "";
            }
        }

        /// <summary>
        /// Adds up VatSum over open lines whose tax code is the Avatax tax code. The sum is
        /// returned only if it equals the header VatSum; otherwise the result is 0. For example,
        /// two qualifying lines of 10.00 and 5.50 against a header of 15.50 return 15.5. The same
        /// lines against a header of 16.00 return 0, which happens whenever other lines also carry
        /// VAT.
        /// </summary>
        public static double ReadDocumentLinesAvataxVatSum(Form form)
        {
            FunctionResult r = new FunctionResult();
            DBDataSource docDbSource = null;
            DBDataSource docDbSrcLines = null;
            double TotalVatSum = 0;

            try
            {
                switch (form.TypeEx)
                {
                    case "133": //A/R Invoice
                    case "60090":
                    case "60091":
                        docDbSource = form.DataSources.DBDataSources.Item("OINV");
                        docDbSrcLines = form.DataSources.DBDataSources.Item("INV1");
                        break;
                    case "139": //Sales Order
                        docDbSource = form.DataSources.DBDataSources.Item("ORDR");
                        docDbSrcLines = form.DataSources.DBDataSources.Item("RDR1");
                        break;
                    case "140": //Delivery Note
                        docDbSource = form.DataSources.DBDataSources.Item("ODLN");
                        docDbSrcLines = form.DataSources.DBDataSources.Item("DLN1");
                        break;
                    case "149": //Quote
                        docDbSource = form.DataSources.DBDataSources.Item("OQUT");
                        docDbSrcLines = form.DataSources.DBDataSources.Item("QUT1");
                        break;
                    case "179": //A/R Credit Memo
                        docDbSource = form.DataSources.DBDataSources.Item("ORIN");
                        docDbSrcLines = form.DataSources.DBDataSources.Item("RIN1");
                        break;
                    case "180": //Return
                        docDbSource = form.DataSources.DBDataSources.Item("ORDN");
                        docDbSrcLines = form.DataSources.DBDataSources.Item("RDN1");
                        break;
                    case "234234567": //Returns Request
                        docDbSource = form.DataSources.DBDataSources.Item("ORRR");
                        docDbSrcLines = form.DataSources.DBDataSources.Item("RRR1");
                        break;
                    case "65300": //Down payment
                        docDbSource = form.DataSources.DBDataSources.Item("ODPI");
                        docDbSrcLines = form.DataSources.DBDataSources.Item("DPI1");
                        break;
                }

                // Size is the number of rows loaded into the line data source. A form type the
                // switch does not cover leaves docDbSrcLines null, and the catch then returns 0.
                for (int i = 0; i < docDbSrcLines.Size; i++)
                {
                    // The tax code comparison ignores case but not surrounding spaces. LineStatus
                    // must be exactly "O", so closed lines never count. VatSum text is parsed with
                    // the invariant culture, so it must use a dot as the decimal separator.
                    if (docDbSrcLines.GetValue("TaxCode", i).ToLower() == AvataxSettings.AvataxTaxCode.ToLower() && docDbSrcLines.GetValue("LineStatus", i) == "O")
                        TotalVatSum = TotalVatSum + Convert.ToDouble(docDbSrcLines.GetValue("VatSum", i), CultureInfo.InvariantCulture);
                }

                // The header VatSum holds the total VAT for the whole document, and the line sum
                // is checked against it.
                double DocVatSum = Convert.ToDouble(docDbSource.GetValue("VatSum", 0), CultureInfo.InvariantCulture);

                // Both values are compared as decimals, so binary rounding noise from the double
                // sum does not cause a mismatch.
                if (Convert.ToDecimal(DocVatSum) == Convert.ToDecimal(TotalVatSum))
                    return TotalVatSum;
                else
                    return 0;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                r.SetFailed(ex);
                // On an exception this returns the sum accumulated so far rather than 0. A failure
                // partway through the loop can therefore return a partial total.
                return TotalVatSum;
            }
        }

        /// <summary>
        /// Documents of types 133, 140, 179, 180, 60090, 60091 and 65300 count as editable only
        /// while the form is in add mode. Orders, quotes, return requests and any other type always
        /// count as editable. If reading the form fails, the method returns false.
        /// </summary>
        public static bool DocIsEditable(Form form)
        {
            FunctionResult r = new FunctionResult();

            try
            {
                if (form.TypeEx == "133" || form.TypeEx == "140" || form.TypeEx == "179" || form.TypeEx == "180" ||
                    form.TypeEx == "60090" || form.TypeEx == "60091" || form.TypeEx == "65300")
                {
                    // Once one of these documents has been added, the form leaves add mode, so
                    // this returns false and the caller treats the document as fixed.
                    return (form.Mode == BoFormMode.fm_ADD_MODE); // Check for already added docs
                }

                // Form types not listed above reach this point and are treated as editable in
                // every form mode.
                return true;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                return false;
            }
        }

        /// <summary>
        /// Reads any named header field from row 0 of the mapped header source and returns the
        /// trimmed string as returnObject. A form type the switch does not cover, or a field name
        /// that does not exist, makes GetValue fail, and the result is returned as failed with the
        /// exception.
        /// </summary>
        public static FunctionResult ReadDocumentHeaderField(Form form, string fieldId)
        {
            FunctionResult r = new FunctionResult();
            DBDataSource hds = null;

            try
            {
                switch (form.TypeEx)
                {
                    case "133":
                        hds = form.DataSources.DBDataSources.Item("OINV");
                        break;
                    case "60090":
                    case "60091":
                        hds = form.DataSources.DBDataSources.Item("OINV");
                        break;
                    case "139":
                        hds = form.DataSources.DBDataSources.Item("ORDR");
                        break;
                    case "140":
                        hds = form.DataSources.DBDataSources.Item("ODLN");
                        break;
                    case "149":
                        hds = form.DataSources.DBDataSources.Item("OQUT");
                        break;
                    case "179":
                        hds = form.DataSources.DBDataSources.Item("ORIN");
                        break;
                    case "180":
                        hds = form.DataSources.DBDataSources.Item("ORDN");
                        break;
                    case "234234567":
                        hds = form.DataSources.DBDataSources.Item("ORRR");
                        break;
                    case "65300":
                        hds = form.DataSources.DBDataSources.Item("ODPI");
                        break;
                }

                // The value is always returned as a string. Callers have to parse numbers or dates
                // themselves.
                r.SetSucceed(hds.GetValue(fieldId, 0).Trim());
                return r;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                r.SetFailed(ex);
                return r;
            }
        }

        /// <summary>
        /// Builds a SapDocument from three data sources. hds is the header row. hdsADD is a
        /// multi-row source whose StaCode rows become doc.Taxes. hdsADD2 holds the ship-to fields
        /// with the S suffix. The method also loads the business partner, the ISO currency and the
        /// bill-to address. Any failed lookup, missing required UDF or unparseable number ends the
        /// read with a failed result.
        /// </summary>
        public static FunctionResult ReadDocumentHeader(Form form)
        {
            FunctionResult r = new FunctionResult();
            DBDataSource hds = null;
            DBDataSource hdsADD = null;
            DBDataSource hdsADD2 = null;

            try
            {
                // Each supported form type maps to its header table and to the tables with
                // suffixes 4 and 12 for the same document type. An unknown type leaves hds null,
                // so the first GetValue below throws and the outer catch fails the read.
                switch (form.TypeEx)
                {
                    case "133":
                        hds = form.DataSources.DBDataSources.Item("OINV");
                        hdsADD = form.DataSources.DBDataSources.Item("INV4");
                        hdsADD2 = form.DataSources.DBDataSources.Item("INV12");
                        break;
                    case "60090":
                    case "60091":
                        hds = form.DataSources.DBDataSources.Item("OINV");
                        hdsADD = form.DataSources.DBDataSources.Item("INV4");
                        hdsADD2 = form.DataSources.DBDataSources.Item("INV12");
                        break;
                    case "139":
                        hds = form.DataSources.DBDataSources.Item("ORDR");
                        hdsADD = form.DataSources.DBDataSources.Item("RDR4");
                        hdsADD2 = form.DataSources.DBDataSources.Item("RDR12");
                        break;
                    case "140":
                        hds = form.DataSources.DBDataSources.Item("ODLN");
                        hdsADD = form.DataSources.DBDataSources.Item("DLN4");
                        hdsADD2 = form.DataSources.DBDataSources.Item("DLN12");
                        break;
                    case "149":
                        hds = form.DataSources.DBDataSources.Item("OQUT");
                        hdsADD = form.DataSources.DBDataSources.Item("QUT4");
                        hdsADD2 = form.DataSources.DBDataSources.Item("QUT12");
                        break;
                    case "179":
                        hds = form.DataSources.DBDataSources.Item("ORIN");
                        hdsADD = form.DataSources.DBDataSources.Item("RIN4");
                        hdsADD2 = form.DataSources.DBDataSources.Item("RIN12");
                        break;
                    case "180":
                        hds = form.DataSources.DBDataSources.Item("ORDN");
                        hdsADD = form.DataSources.DBDataSources.Item("RDN4");
                        hdsADD2 = form.DataSources.DBDataSources.Item("RDN12");
                        break;
                    case "234234567":
                        hds = form.DataSources.DBDataSources.Item("ORRR");
                        hdsADD = form.DataSources.DBDataSources.Item("RRR4");
                        hdsADD2 = form.DataSources.DBDataSources.Item("RRR12");
                        break;
                    case "65300":
                        hds = form.DataSources.DBDataSources.Item("ODPI");
                        hdsADD = form.DataSources.DBDataSources.Item("DPI4");
                        hdsADD2 = form.DataSources.DBDataSources.Item("DPI12");
                        break;
                }


                // FormType and TypeCount are stored so that later steps can branch on them without
                // the form. ReadDocumentFreights, for example, returns early for type 65300.
                SapDocument doc = new SapDocument();
                doc.FormType = form.TypeEx;
                doc.FormTypeCount = form.TypeCount;

                doc.BPLId = hds.GetValue("BPLId", 0).Trim();

                // The date text goes to Data.SAPParseDateString, and a parse failure is returned
                // as is, so the caller gets the parser's error. On success, returnObject is
                // converted to a DateTime.
                r = Data.SAPParseDateString(hds.GetValue("DocDate", 0).Trim());
                if (!r.succeed)
                    return r;
                doc.DocDate = Convert.ToDateTime(r.returnObject);

                doc.DocNum = hds.GetValue("DocNum", 0).Trim();
                doc.BillToCode = hds.GetValue("PayToCode", 0).Trim();
                doc.CardCode = hds.GetValue("CardCode", 0).Trim();
                // This uses the same rule as FormDocIsCancellation: a trimmed, upper-cased "C"
                // marks a cancellation.
                doc.isCancellation = (hds.GetValue("Canceled", 0).Trim().ToUpper() == "C");
                // A DocType of "S" marks a service document. ReadDocument then reads lines from
                // the service matrix instead of the item matrix.
                doc.IsService = (hds.GetValue("DocType", 0).Trim().ToUpper() == "S");
                doc.SalesPersonCode = hds.GetValue("SlpCode", 0).Trim();
                doc.Series = hds.GetValue("Series", 0).Trim();
                doc.ShipToCode = hds.GetValue("ShipToCode", 0).Trim();
                doc.Currency = hds.GetValue("DocCur", 0).Trim();
                // CurrencySource is upper-cased because the line readers switch on exactly "L",
                // "S" and "C" to choose the amount columns. Any other value leaves line amounts at
                // their defaults.
                doc.CurrencySource = hds.GetValue("CurSource", 0).Trim().ToUpper();
                doc.NumAtCard = hds.GetValue("NumAtCard", 0).Trim();
                doc.DocStatus = hds.GetValue("DocStatus", 0).Trim(); // DraftKey is for AR Invoice, DocStatus is for Orders and Quote. It's C or O.
                // Parsed with the invariant culture, like the tax amounts further down.
                doc.DocRate = Convert.ToDecimal(hds.GetValue("DocRate", 0).Trim(), CultureInfo.InvariantCulture);

                // Each of these three flags is true only for a trimmed, case-insensitive "Y". An
                // empty or unexpected value counts as false.
                doc.IsDropShipUDF = (hds.GetValue("U_VALRABEX_DROPSHIP", 0).Trim().ToUpper() == "Y");
                doc.TaxIncludedUDF = (hds.GetValue("U_VALRABEX_TAXINCL", 0).Trim().ToUpper() == "Y");
                doc.ReverseCalculationUDF = (hds.GetValue("U_VALRABEX_REVCALC", 0).Trim().ToUpper() == "Y");
                doc.CustomerUsageTypeUDF = hds.GetValue("U_VALRABEX_CUUT", 0).Trim();

                // Avatax Multi-location 2.2.1 support
                doc.ReportingLocationCode = hds.GetValue("U_VALRABEX_LOCATION", 0).Trim();
                // These are the header-level ship-from and ship-to locations. Item and service
                // lines read their own values from line UDFs with the same names.
                doc.ShipFromLocation = hds.GetValue("U_VALRABEX_SFLOCATION", 0).Trim();
                doc.ShipToLocation = hds.GetValue("U_VALRABEX_STLOCATION", 0).Trim();

                // Discounts
                doc.DiscPrcnt = Convert.ToDecimal(hds.GetValue("DiscPrcnt", 0).Trim().ToUpper(), CultureInfo.InvariantCulture);
                // Both discount fields, like DpmPrcnt and DpmAmnt below, are parsed with the
                // invariant culture. Text that can't be parsed throws, and the outer catch then
                // fails the whole header read.
                doc.DiscSum = Convert.ToDecimal(hds.GetValue("DiscSum", 0).Trim().ToUpper(), CultureInfo.InvariantCulture);

                // Only the down payment form (65300) reads its down payment percentage and amount.
                // For all other types these members keep their defaults.
                switch (form.TypeEx)
                {
                    case "65300":
                        doc.DpmPrcnt = Convert.ToDecimal(hds.GetValue("DpmPrcnt", 0).Trim().ToUpper(), CultureInfo.InvariantCulture);
                        doc.DpmAmnt = Convert.ToDecimal(hds.GetValue("DpmAmnt", 0).Trim().ToUpper(), CultureInfo.InvariantCulture);
                        break;
                }


                // The Europe VAT UDFs are copied as raw, untrimmed strings. The exception is the
                // importer-of-record flag, which becomes a bool from a "Y" check. When Europe VAT
                // is disabled these members stay at their defaults.
                if (AvataxSettings.VATEuropeEnabled)
                {
                    doc.AvataxTrasport = hds.GetValue("U_VALRABEX_ATXTRNS", 0);
                    doc.AvataxIsTriangulation = hds.GetValue("U_VALRABEX_ATXISTRI", 0);
                    doc.AvataxMiddlemanVatId = hds.GetValue("U_VALRABEX_ATXMIDVATID", 0);
                    doc.AvataxCustomerFiscalRepresentative = hds.GetValue("U_VALRABEX_ATXCFISREP", 0);
                    doc.AvataxClientFiscalRepresentative = hds.GetValue("U_VALRABEX_ATXFISREP", 0);
                    doc.AvataxIsGoodsSecondHand = hds.GetValue("U_VALRABEX_ATXSECHND", 0);
                    doc.AvataxIsSelfBilling = hds.GetValue("U_VALRABEX_ATXSELFBILL", 0);
                    doc.AvataxIsImportVatDeferment = hds.GetValue("U_VALRABEX_ATXIMPDEF", 0);
                    doc.AvataxIsSellerNotOptedOrBelowDistanceThreshold = hds.GetValue("U_VALRABEX_ATXBELDTH", 0);
                    doc.AvataxIsSellerImporterOfRecord = (hds.GetValue("U_VALRABEX_ATXUISIMP", 0).Trim().ToUpper() == "Y");
                }


                try
                {
                    // Copies the configured reference field into doc.Fields under its own name. If
                    // the field does not exist, GetValue throws, and the error is logged with the
                    // field name and returned as a failure.
                    if (AvataxSettings.SendDocReference && !string.IsNullOrEmpty(AvataxSettings.SendDocReferenceField))
                        doc.Fields.Add(AvataxSettings.SendDocReferenceField, hds.GetValue(AvataxSettings.SendDocReferenceField, 0).Trim());
                }
                catch (Exception ex)
                {
                    Globals.LogError(string.Format("Field [{0}] not found on marketing documents to be used as reference field", AvataxSettings.SendDocReferenceField));
                    r.SetFailed(ex);
                    return r;
                }

                try
                {
                    // This follows the same pattern as the reference field, for the customer code
                    // field. A configured but absent field stops the read.
                    if (AvataxSettings.SendCustomerCodeField && !string.IsNullOrEmpty(AvataxSettings.SendCustomerCodeFieldName))
                        doc.Fields.Add(AvataxSettings.SendCustomerCodeFieldName, hds.GetValue(AvataxSettings.SendCustomerCodeFieldName, 0).Trim());
                }
                catch (Exception ex)
                {
                    Globals.LogError(string.Format("Field [{0}] not found on marketing documents to be used as customer code field", AvataxSettings.SendCustomerCodeFieldName));
                    r.SetFailed(ex);
                    return r;
                }


                // Tax Price List
                doc.TaxPriceListMode = SapDocument.PriceListModeType.Document;
                // The tax price list comes from user data source "taxPl". An empty value or "D"
                // selects Document mode. Any other value selects PriceList mode and is later used
                // as the price list key in the item-line price query.
                try
                {
                    doc.TaxPriceList = form.DataSources.UserDataSources.Item("taxPl").Value.Trim().ToUpper();
                    if (doc.TaxPriceList != "")
                    {
                        if (doc.TaxPriceList == "D")
                            doc.TaxPriceListMode = SapDocument.PriceListModeType.Document;
                        else
                            doc.TaxPriceListMode = SapDocument.PriceListModeType.PriceList;
                    }
                }
                catch (Exception)//Will fail is folder does not exist.
                {
                    //Default
                }

                // Grabbing Business Partner
                r = Data.SAPBpGet(doc.CardCode);
                // If the business partner can't be loaded from CardCode, the read stops here with
                // that lookup's result.
                if (!r.succeed)
                    return r;
                doc.BusinessPartner = r.returnObject as SapBP;

                // Grabbing document currency
                r = Data.IsoCurrencyCodeGet(doc.Currency);
                if (!r.succeed)
                    return r;
                // Data.IsoCurrencyCodeGet maps the document currency to its ISO code. The result
                // is converted with ToString and trimmed.
                doc.IsoCurrency = r.returnObject.ToString().Trim();

                // Grabbing document Ship To Address
                SapAddress doc_sto = new SapAddress();
                // The address is attached to the document first and filled in afterwards, so the
                // fields set below, including the ones ShipToLoadData fills through ref, end up on
                // doc.ShipToAddress.
                doc.ShipToAddress = doc_sto;
                doc_sto.Street = hdsADD2.GetValue("StreetS", 0).Trim();
                doc_sto.StreetNo = hdsADD2.GetValue("StreetNoS", 0).Trim();
                doc_sto.Block = hdsADD2.GetValue("BlockS", 0).Trim();
                doc_sto.City = hdsADD2.GetValue("CityS", 0).Trim();
                doc_sto.ZipCode = hdsADD2.GetValue("ZipCodeS", 0).Trim();
                doc_sto.County = hdsADD2.GetValue("CountyS", 0).Trim();
                doc_sto.State = hdsADD2.GetValue("StateS", 0).Trim();
                doc_sto.Country = hdsADD2.GetValue("CountryS", 0).Trim();
                doc_sto.AddressType = SapAddress.AddressTypeEnum.ShipTo;
                
                // 20230307 - versioning -> 1000140 = 10.0 FP 1411 = PL?
                if (Globals.SBOCompany.Version >= 1000140) // SAP version is 10 or up, grab DropShip directly rather than thru query
                {
                    // At or above the version threshold, these ship-to extras are read straight
                    // from the suffix-12 source's UDFs. Below it, Data.ShipToLoadData fills them
                    // from the card code and ship-to code, and a failure there aborts the read.
                    doc_sto.IsDropShip = (hdsADD2.GetValue("U_VALRABEX_DROPSHIPS", 0).Trim() == "Y");
                    doc_sto.EntityUse = hdsADD2.GetValue("U_VALRABEX_ENTITYCODES", 0).Trim();
                    doc_sto.ExemptionNo = hdsADD2.GetValue("U_VALRABEX_ADDEXCODES", 0).Trim();
                    doc_sto.ItemTaxCodeOverride = hdsADD2.GetValue("U_VALRABEX_CODOVERRIDES", 0).Trim();
                    // Exempt is set only for a trimmed, case-insensitive "YES". A plain "Y" gives
                    // false, unlike the other flags in this method.
                    doc_sto.Exempt = (hdsADD2.GetValue("U_VALRABEX_EXEMPTS", 0).Trim().ToUpper() == "YES");
                    // 2018-10-08
                    // Verify the field or JSON parse error will occur. Found this issue when trying to test 9.1 PL13/SQL 2016
                    // Found out that the U_VALRABEX_LATS and U_VALRABEX_LONS does not exist, only the T1 version.
                    if (decimal.TryParse(hdsADD2.GetValue("U_VALRABEX_LATS", 0).Trim(), out decimal dLats))
                        doc_sto.Latitude = dLats;
                    // decimal.TryParse without a culture uses the current culture. Text that is
                    // empty or can't be parsed leaves Latitude or Longitude unchanged instead of
                    // failing.
                    if (decimal.TryParse(hdsADD2.GetValue("U_VALRABEX_LONS", 0).Trim(), out decimal dLons))
                        doc_sto.Longitude = dLons;
                }
                else // SAP version is lower than 10, Ship-to should grab Drop Ship directly.
                {
                    FunctionResult rShipToLoadData = Data.ShipToLoadData(doc.CardCode, doc.ShipToCode, ref doc_sto);
                    if (!rShipToLoadData.succeed)
                        return rShipToLoadData;
                }
                // These header-level coordinates run after both branches, so when they parse they
                // replace the ship-to values. For example, an address latitude of 12.5 and a
                // header U_VALRABEX_LAT of "40.1" give 40.1.
                if (decimal.TryParse(hds.GetValue("U_VALRABEX_LAT", 0).Trim(), out decimal dLat))
                    doc_sto.Latitude = dLat;
                if (decimal.TryParse(hds.GetValue("U_VALRABEX_LON", 0).Trim(), out decimal dLon))
                    doc_sto.Longitude = dLon;


                if (AvataxSettings.VATEuropeEnabled)
                {
                    // The point-of-order-origin fields are read only under Europe VAT and come
                    // from the ship-to source's UDFs.
                    doc_sto.PointOfOrderOriginLine = hdsADD2.GetValue("U_poolineS", 0).Trim();
                    doc_sto.PointOfOrderOriginCity = hdsADD2.GetValue("U_poocityS", 0).Trim();
                    doc_sto.PointOfOrderOriginState = hdsADD2.GetValue("U_poostateS", 0).Trim();
                    doc_sto.PointOfOrderOriginZip = hdsADD2.GetValue("U_poozipS", 0).Trim();
                    doc_sto.PointOfOrderOriginCountry = hdsADD2.GetValue("U_pooctryS", 0).Trim();
                }

                // Grabbing document Bill To Address
                SapAddress doc_bto = new SapAddress();
                // The bill-to address is always loaded through Data.BillToLoadData from CardCode
                // and PayToCode, not from the form. A failed load aborts the read.
                r = Data.BillToLoadData(doc.CardCode, doc.BillToCode, ref doc_bto);
                if (!r.succeed)
                    return r;
                doc.BillToAddress = doc_bto;

                // 2020/01/13 (v20.1.13) Addition of AISxxx fields to allow each doc to have their own cross reference, ref #2410
                List<string> doc_udfs_list = new List<string>() {
                    "U_VALRABEX_LOCATION","U_VALRABEX_ATCOMCOD","U_VALRABEX_LAT","U_VALRABEX_LON","U_VALRABEX_TAXCDAT","U_VALRABEX_TAXODAT",AvataxSettings.TaxAmountOverrideCheckUDF,
                    "U_AISStreet","U_AISBlock","U_AISCity","U_AISZip","U_AISState","U_AISCntry",
                    AvataxSettings.UseAddressFromUdfUdfFlag, AvataxSettings.AddressUdfLine,
                    AvataxSettings.AddressUdfCity, AvataxSettings.AddressUdfZip, AvataxSettings.AddressUdfState, AvataxSettings.AddressUdfCountry,
                    AvataxSettings.GoodsPlaceOrServiceRenderedUdfLine, AvataxSettings.GoodsPlaceOrServiceRenderedUdfCity, AvataxSettings.GoodsPlaceOrServiceRenderedUdfState,
                    AvataxSettings.GoodsPlaceOrServiceRenderedUdfZip, AvataxSettings.GoodsPlaceOrServiceRenderedUdfCountry,
                    AvataxSettings.ImportAddressUdfLine, AvataxSettings.ImportAddressUdfCity, AvataxSettings.ImportAddressUdfCountry, AvataxSettings.ImportAddressUdfState, AvataxSettings.ImportAddressUdfZip,
                    AvataxSettings.PointOfOrderAcceptanceUdfCountry,
                    AvataxSettings.RetailDeliveryFeeUDF,
                    AvataxSettings.SkipTaxCalculationCheckUDF, AvataxSettings.SkipCommitPostableDocumentCheckUDF
                };
                // Specific to Avatax for Europe
                if (AvataxSettings.VATEuropeEnabled)
                    doc_udfs_list.AddRange(new List<string>() {
                        AvataxSettings.GoodsPlaceOrServiceRenderedUdfLine, AvataxSettings.GoodsPlaceOrServiceRenderedUdfCity, AvataxSettings.GoodsPlaceOrServiceRenderedUdfState,
                        AvataxSettings.GoodsPlaceOrServiceRenderedUdfZip, AvataxSettings.GoodsPlaceOrServiceRenderedUdfCountry,
                        AvataxSettings.ImportAddressUdfLine, AvataxSettings.ImportAddressUdfCity, AvataxSettings.ImportAddressUdfCountry, AvataxSettings.ImportAddressUdfState, AvataxSettings.ImportAddressUdfZip,
                        AvataxSettings.PointOfOrderAcceptanceUdfCountry
                    });
                // Names that are null or empty (settings left blank) are filtered out. Each
                // remaining name is read from header row 0. A field that does not exist throws
                // inside the try and is skipped without a message, so doc.UDFs may lack keys that
                // later code indexes.
                foreach (string sUdfName in doc_udfs_list.Where(x => !string.IsNullOrEmpty(x)))
                {
                    try
                    {
                        // The value is stored untrimmed. Consumers such as CheckTaxCalculationDate
                        // trim it themselves.
                        doc.UDFs.Add(sUdfName, hds.GetValue(sUdfName, 0));
                    }
                    catch (Exception) { }
                }

                // Complement for UsExempt logic
                doc.UdfExempt = hds.GetValue("U_VALRABEX_TAXEXNUM", 0).Trim();

                // Skip Tax Calculation UDF
                try
                {
                    // If skipping tax calculation by UDF is enabled, the configured UDF must
                    // exist. A missing field fails the read and shows the error on the status bar.
                    // When the feature is off, UdfSkipCalculation keeps its default.
                    if (AvataxSettings.SkipTaxCalculation && AvataxSettings.SkipTaxCalculationCheckUDF.Trim() != "")
                        doc.UdfSkipCalculation = hds.GetValue(AvataxSettings.SkipTaxCalculationCheckUDF.Trim(), 0).Trim();
                }
                catch (Exception)
                {
                    r.SetFailed("Skip tax calculation based on UDF is enabled. But configured UDF is not found: " + AvataxSettings.SkipTaxCalculationCheckUDF);
                    Globals.SBOApplication.StatusBar.SetText(r.error, BoMessageTime.bmt_Long, BoStatusBarMessageType.smt_Error);
                    return r;
                }

                // Skip Commit Postable Document UDF
                try
                {
                    if (AvataxSettings.SkipCommitPostableDocument && AvataxSettings.SkipCommitPostableDocumentCheckUDF.Trim() != "")
                    {
                        // The value is discarded. The read only proves that the configured UDF
                        // exists, because a missing field throws into the catch below.
                        string validate = hds.GetValue(AvataxSettings.SkipCommitPostableDocumentCheckUDF.Trim(), 0).Trim();
                    }
                }
                catch (Exception)
                {
                    r.SetFailed("Skip commit postable document based on UDF is enabled. But configured UDF is not found: " + AvataxSettings.SkipCommitPostableDocumentCheckUDF);
                    Globals.SBOApplication.StatusBar.SetText(r.error, BoMessageTime.bmt_Long, BoStatusBarMessageType.smt_Error);
                    return r;
                }


                // Jurisdiction tax rows are collected only for US localization on the newer
                // version. In every other case doc.Taxes stays as the constructor left it.
                if (Globals.SBOCompany.Version >= 930220 && Globals.SapCompanyLocalization == Globals.CompanyLocalization.US) // SAP version is 9.2 PL20 or up, grab tax liability directly - Jurisdictions are UDT
                {
                    for (int i = 0; i < hdsADD.Size; i++)
                    {
                        // Rows with an empty StaCode carry no jurisdiction and are skipped.
                        if (!string.IsNullOrEmpty(hdsADD.GetValue("StaCode", i).ToString()))
                        {
                            SapDocumentTax staTax = new SapDocumentTax();
                            staTax.StaCode = hdsADD.GetValue("StaCode", i).ToString().Trim();
                            staTax.StcCode = hdsADD.GetValue("StcCode", i).ToString().Trim();
                            // staType is converted without trimming. Text that can't be parsed
                            // throws and fails the whole header read.
                            staTax.StaType = Convert.ToInt32(hdsADD.GetValue("staType", i));

                            // 2020/05/01 - #2530, grab ExtTaxSumF instead of ExtTaxSum, which doesn't hold precision with Currencies that have 0 decimals.
                            staTax.ExtTaxRate = double.Parse(hdsADD.GetValue("ExtTaxRate", i).ToString(), CultureInfo.InvariantCulture);
                            // ExtTaxSumF is used only when it is greater than 0; otherwise
                            // ExtTaxSum is used. For example, "12.34" gives 12.34, while "0" or a
                            // negative value falls back to ExtTaxSum.
                            if (double.Parse(hdsADD.GetValue("ExtTaxSumF", i).ToString(), CultureInfo.InvariantCulture) > 0)
                                staTax.ExtTaxSum = double.Parse(hdsADD.GetValue("ExtTaxSumF", i).ToString(), CultureInfo.InvariantCulture);
                            else
                                staTax.ExtTaxSum = double.Parse(hdsADD.GetValue("ExtTaxSum", i).ToString(), CultureInfo.InvariantCulture);

                            doc.Taxes.Add(staTax);
                        }
                    }
                }


                // On success, returnObject is the filled document. ReadDocument casts it back to
                // SapDocument.
                r.SetSucceed(doc);
                return r;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                r.SetFailed(ex);
                return r;
            }
        }

        /// <summary>
        /// Reads the item matrix "38" and appends a SapDocumentLine to sapDoc.Lines for each usable
        /// row. It also runs per-item database queries for the send item code, the Avatax tax code,
        /// price list prices and mileage UDFs. One recordset serves every query and is released in
        /// finally.
        /// </summary>
        private static FunctionResult ReadDocumentItemLines(Form form, ref SapDocument sapDoc)
        {
            FunctionResult r = new FunctionResult();
            Matrix activeMatrix = null;
            Recordset rs = null;
            List<SapDocumentLine> linesList = new List<SapDocumentLine>();
            string sqlStr = "";

            try
            {
                // Create a recordset
                rs = (SAPbobsCOM.Recordset)Globals.SBOCompany.GetBusinessObject(BoObjectTypes.BoRecordset);

                // Getting XML object from the matrix
                activeMatrix = (Matrix)form.Items.Item("38").Specific;
                // mxs_All serializes every row and column in one call. From here on, every cell
                // value is read from this XML instead of from the matrix.
                string matrixXml = activeMatrix.SerializeAsXML(BoMatrixXmlSelect.mxs_All);
                XmlDocument matrixXmlDoc = new XmlDocument();
                matrixXmlDoc.LoadXml(matrixXml);
                // The Rows element is found with local-name() so that any XML namespace is
                // ignored. It is then imported into a separate document so that the row search
                // below stays inside it.
                XmlNode isolatedRows = new XmlDocument().ImportNode(matrixXmlDoc.SelectSingleNode("//*[local-name()='Rows']"), true); // Adding the lines themselves to an isolated XML node
                // The relative ".//" path finds Row elements only under the isolated Rows node.
                XmlNodeList rowsNodeList = isolatedRows.SelectNodes(".//*[local-name()='Row']");

                // Validate configurations for extracting item code from a document line UDF
                if (AvataxSettings.SendItemCodeFromDocLineUdf && string.IsNullOrWhiteSpace(AvataxSettings.DocLineUdfForItemCode))
                {
                    // This configuration check runs before any row is read, so a blank UDF name
                    // fails once instead of once per line.
                    r.SetFailed("Send item code from document line UDF is enabled, but no UDF field is configured. Check Avatax settings.");
                    return r;
                }

                // Validates each line
                for (int i = 0; i < rowsNodeList.Count; i++)
                {
                    // Cycle through each line detected
                    XmlNode row = rowsNodeList[i];
                    // A row whose column "257" has any text is skipped. If that column is absent
                    // from the XML, GetMatrixColString throws and the whole line read fails.
                    if (GetMatrixColString(row, "257") != "") // invalid row
                        continue;

                    // Grabbing info from line
                    SapDocumentLine sapDocLine = new SapDocumentLine();
                    sapDocLine.ItemCode = GetMatrixColString(row, "1");
                    sapDocLine.LineNum = GetMatrixColInt(row, "0");
                    // Ref is "body" followed by the line number, so LineNum 3 gives "body3".
                    // Service lines use the same form; freights use "freight" and their row
                    // position instead.
                    sapDocLine.Ref = "body" + sapDocLine.LineNum.ToString();
                    // A row with no item code is skipped. The line number and Ref have already
                    // been read but are discarded.
                    if (sapDocLine.ItemCode == "")
                        continue;

                    if (AvataxSettings.SendItemCodeFromDocLineUdf)
                    {
                        // The OrNull variant separates a missing column (null, a configuration
                        // error) from an empty cell ("" or whitespace, a data error on that line).
                        // Each case produces its own message.
                        string docLineUdfValue = GetMatrixColStringOrNull(row, AvataxSettings.DocLineUdfForItemCode);
                        if (docLineUdfValue == null)
                        {
                            r.SetFailed(string.Format("Field [{0}] not found on marketing document lines (invalid UDF or column not on the form). Check Avatax settings.", AvataxSettings.DocLineUdfForItemCode));
                            return r;
                        }
                        if (string.IsNullOrWhiteSpace(docLineUdfValue))
                        {
                            r.SetFailed(string.Format("Document line UDF [{0}] is empty for line {1}. Enter a value or disable sending item code from document line UDF.", AvataxSettings.DocLineUdfForItemCode, sapDocLine.LineNum));
                            return r;
                        }
                        sapDocLine.SendItemCode = docLineUdfValue;
                    }
                    else
                    {
                        // Grabbing Item Code based on what is setup on Avatax Add-on that will be sent to Avatax calculation
                        switch (AvataxSettings.ItemCodeField)
                        {
                            case "ItemCode":
                                sapDocLine.SendItemCode = sapDocLine.ItemCode;
                                break;
                            default: // any user added filed must exist
                                // For any other configured field name, the ItemGetField resource
                                // query is run with that field name and the escaped item code. The
                                // first column of the result becomes SendItemCode, trimmed.
                                sqlStr = string.Format(Globals.dbRes.GetString("ItemGetField"), AvataxSettings.ItemCodeField, Data.SqlEscape(sapDocLine.ItemCode));
                                rs.DoQuery(sqlStr);
                                sapDocLine.SendItemCode = rs.Fields.Item(0).Value.ToString().Trim();
                                break;
                        }
                    }

                    // Line branch
                    sapDocLine.Branch = GetMatrixColString(row, "1320002143");

                    // Copy from info
                    sapDocLine.BaseType = GetMatrixColString(row, "43");
                    // BaseType and BaseEntry identify the document this line was copied from. Both
                    // are kept as strings.
                    sapDocLine.BaseEntry = GetMatrixColString(row, "45");

                    // Continue to process other fileds
                    sapDocLine.ItemDescription = GetMatrixColString(row, "3");
                    // Quantities and amounts go through Data.SapStringToDecimal, with the document
                    // currency as the text to clear from the cell.
                    sapDocLine.Qty = GetMatrixColDec(row, "11", sapDoc.Currency);
                    sapDocLine.ShipToCode = GetMatrixColString(row, "275");

                    // Unit Price With Taxes
                    sapDocLine.UnitPriceWithTaxes = GetMatrixColDec(row, "U_VALRABEX_ATXUPWT", "");
                    sapDocLine.UnitPriceWithTaxes = GetMatrixColDec(row, "U_VALRABEX_ATXUPWT", "");

                    // Tax Details
                    sapDocLine.CustomerUsageType = GetMatrixColString(row, "U_VALRABEX_CUUT");

                    // These line-level locations sit beside the header-level ones that
                    // ReadDocumentHeader read from the same UDF names.
                    sapDocLine.ShipFromLocation = GetMatrixColString(row, "U_VALRABEX_SFLOCATION");
                    sapDocLine.ShipToLocation = GetMatrixColString(row, "U_VALRABEX_STLOCATION");

                    // Check if line is open or close (Open)
                    switch (GetMatrixColString(row, "40").Trim().ToUpper()) // Closed item line
                    {
                        // Only a trimmed, upper-cased "C" marks the line Closed. Any other value,
                        // including empty, counts as Open.
                        case "C":
                            sapDocLine.LineStatus = SapDocumentLine.LineStatusType.Closed;
                            break;
                        default:
                            sapDocLine.LineStatus = SapDocumentLine.LineStatusType.Open;
                            break;
                    }

                    // Grabbing line level TaxCode
                    switch (Globals.SapCompanyLocalization) {
                        // The tax code column depends on the company localization. For any other
                        // localization no tax code is read, so the line is kept at the end only if
                        // it is the Avatax line item.
                        case Globals.CompanyLocalization.US:
                            sapDocLine.TaxCode = GetMatrixColString(row, "160");
                            break;
                        case Globals.CompanyLocalization.EUROPE:
                            sapDocLine.TaxCode = GetMatrixColString(row, "18");
                            break;
                    }
                    // The warehouse code is kept as plain text; nothing else is derived from it
                    // here.
                    sapDocLine.WhsCode = GetMatrixColString(row, "24"); // Warehouse to check if line is from Drop Ship store
                    // When sending gross profit base prices, the flag UDF must be configured and
                    // present in the row. Otherwise the read fails. The flag is true only for an
                    // exact "Y", with no case folding.
                    if (AvataxSettings.SendGrossProfitBasePrice) {
                        sapDocLine.GrossProfitBasePrice = GetMatrixColDec(row, "37", sapDoc.Currency); // Gross Profit Base Price
                        if (string.IsNullOrEmpty(AvataxSettings.SendGrossProfitBasePriceUDF))
                        {
                            r.SetFailed("Send Gross Profit Base Price is enabled, but no UDF is configured to flag the lines. Check the Avatax setting on Calculation2 tab");
                            return r;
                        }
                        if (!MatrixColExists(row, AvataxSettings.SendGrossProfitBasePriceUDF))
                        {
                            r.SetFailed(string.Format("Field [{0}] not found on marketing documents line level UDF to be used as flag for sending Gross Profit Base Price. Check Avatax settings. Calculation2 tab", AvataxSettings.SendGrossProfitBasePriceUDF));
                            return r;
                        }
                        sapDocLine.SendGrossProfitBasePrice = GetMatrixColString(row, AvataxSettings.SendGrossProfitBasePriceUDF) == "Y";
                    }

                    // 2017-11-19 - Only use the figure from the source that matches the line total from whence it came from
                    switch (sapDoc.CurrencySource)
                    {
                        // The line amount column depends on the header's CurrencySource. Any value
                        // other than "L", "S" or "C" leaves Amount at its default, which PriceList
                        // mode may still overwrite below.
                        case "L":
                            sapDocLine.Amount = GetMatrixColDec(row, "21", sapDoc.Currency);
                            break;
                        case "S":
                            sapDocLine.Amount = GetMatrixColDec(row, "22", sapDoc.Currency);
                            break;
                        case "C":
                            sapDocLine.Amount = GetMatrixColDec(row, "23", sapDoc.Currency);
                            break;
                    }

                    // TaxLiable is true only for a case-insensitive "Y" in column "38".
                    if (GetMatrixColString(row, "38").ToUpper() == "Y")
                        sapDocLine.TaxLiable = true;
                    else
                        sapDocLine.TaxLiable = false;

                    // Line additional tax
                    sapDocLine.Freight1 = GetMatrixColString(row, "111"); // Additional tax 1 code
                    // 2019/04/16 - This matrix index is weird, sometime the total is not in the same order as the tax codes
                    // Should be 112, but sometimes get 114
                    switch (sapDoc.CurrencySource)
                    {
                        case "L":
                            sapDocLine.Freight1Total = GetMatrixColDec(row, "112", sapDoc.Currency);
                            break;
                        case "S":
                            sapDocLine.Freight1Total = GetMatrixColDec(row, "114", sapDoc.Currency);
                            break;
                        case "C":
                            sapDocLine.Freight1Total = GetMatrixColDec(row, "113", sapDoc.Currency);
                            break;
                    }

                    // Each additional-tax code has its tax code in a column that depends on the
                    // localization. Unmatched localizations leave these codes unset, just like the
                    // line tax code.
                    switch (Globals.SapCompanyLocalization)
                    {
                        case Globals.CompanyLocalization.US:
                            sapDocLine.Freight1TaxCode = GetMatrixColString(row, "165");
                            break;
                        case Globals.CompanyLocalization.EUROPE:
                            sapDocLine.Freight1TaxCode = GetMatrixColString(row, "127");
                            break;
                    }

                    // The second and third additional taxes follow the same pattern as the first:
                    // a code column, a total column chosen by currency source, and a tax code
                    // column chosen by localization.
                    sapDocLine.Freight2 = GetMatrixColString(row, "115"); // Additional tax 2 code
                    switch (sapDoc.CurrencySource)
                    {
                        case "L":
                            sapDocLine.Freight2Total = GetMatrixColDec(row, "116", sapDoc.Currency);
                            break;
                        case "S":
                            sapDocLine.Freight2Total = GetMatrixColDec(row, "118", sapDoc.Currency);
                            break;
                        case "C":
                            sapDocLine.Freight2Total = GetMatrixColDec(row, "117", sapDoc.Currency);
                            break;
                    }

                    switch (Globals.SapCompanyLocalization)
                    {
                        case Globals.CompanyLocalization.US:
                            sapDocLine.Freight2TaxCode = GetMatrixColString(row, "166");
                            break;
                        case Globals.CompanyLocalization.EUROPE:
                            sapDocLine.Freight2TaxCode = GetMatrixColString(row, "133");
                            break;
                    }

                    sapDocLine.Freight3 = GetMatrixColString(row, "119"); // Additional tax 3 code
                    switch (sapDoc.CurrencySource)
                    {
                        case "L":
                            sapDocLine.Freight3Total = GetMatrixColDec(row, "120", sapDoc.Currency);
                            break;
                        case "S":
                            sapDocLine.Freight3Total = GetMatrixColDec(row, "122", sapDoc.Currency);
                            break;
                        case "C":
                            sapDocLine.Freight3Total = GetMatrixColDec(row, "121", sapDoc.Currency);
                            break;
                    }

                    switch (Globals.SapCompanyLocalization)
                    {
                        case Globals.CompanyLocalization.US:
                            sapDocLine.Freight3TaxCode = GetMatrixColString(row, "167");
                            break;
                        case Globals.CompanyLocalization.EUROPE:
                            sapDocLine.Freight3TaxCode = GetMatrixColString(row, "145");
                            break;
                    }

                    // Additional Tax Details
                    sapDocLine.OverrideTaxCode = GetMatrixColString(row, "U_VALRABEX_TAXCODOVER");
                    // Unlike the other amounts, the line tax total is parsed with an empty clear
                    // string.
                    sapDocLine.TaxTotal = GetMatrixColDec(row, "U_VALRABEX_TAXTAXT", ""); // Avatax line tax total

                    // Use Shipping Presidence by UDF
                    sapDocLine.ShippingType = GetMatrixColString(row, "U_VALRABEX_SHPTYPE").ToUpper();

                    // Use SAP Document Line for Ship From customer warehouse
                    if(AvataxSettings.UseShipFromWhseCodeFromUdf)
                        sapDocLine.ShipFromCustomWarehouse = GetMatrixColString(row, AvataxSettings.UseShipFromWhseCodeUdf);
                    
                    // Grabbing Avatax line Tax Code
                    if (sapDoc.TaxPriceListMode == SapDocument.PriceListModeType.Document && sapDocLine.OverrideTaxCode == "")
                    {
                        // In Document mode without an override code, the item's tax info is
                        // queried. The item UDF is preferred, and the group tax code is used only
                        // when the item UDF is empty and the group code is not. For example, an
                        // item value "" with group "G1" gives "G1", "P1" gives "P1", and both
                        // empty give "".
                        sqlStr = string.Format(Globals.dbRes.GetString("ItemGetTaxInfo"), Data.SqlEscape(sapDocLine.ItemCode));
                        rs.DoQuery(sqlStr);

                        // 20160420 - Using tax group if item UDF is empty
                        if (string.IsNullOrEmpty((rs.Fields.Item("U_VALRABEX_TAXCODE").Value.ToString()).Trim()) && !string.IsNullOrEmpty((rs.Fields.Item("GroupTaxCode").Value.ToString()).Trim()))
                            sapDocLine.AvataxTaxCode = ((rs.Fields.Item("GroupTaxCode").Value.ToString()).Trim());
                        else
                            sapDocLine.AvataxTaxCode = ((rs.Fields.Item("U_VALRABEX_TAXCODE").Value.ToString()).Trim());
                    }

                    // In PriceList mode without an override, Amount is replaced by the price list
                    // Price times Qty. For example, a price of 12.50 with quantity 4 gives 50.00.
                    // Convert.ToDecimal here uses the current culture, unlike the invariant
                    // parsing elsewhere in this file.
                    if (sapDoc.TaxPriceListMode == SapDocument.PriceListModeType.PriceList && sapDocLine.OverrideTaxCode == "")
                    {
                        sqlStr = string.Format(Globals.dbRes.GetString("ItemGetTaxInfoWithPrice"), Data.SqlEscape(sapDoc.TaxPriceList), Data.SqlEscape(sapDocLine.ItemCode));
                        rs.DoQuery(sqlStr);
                        sapDocLine.Amount = Convert.ToDecimal((rs.Fields.Item("Price").Value.ToString()).Trim()) * sapDocLine.Qty; // SAP does not calculate line total amount without discount and must be Qty x Price

                        // 20160420 - Using tax group if item UDF is empty
                        if (string.IsNullOrEmpty((rs.Fields.Item("U_VALRABEX_TAXCODE").Value.ToString()).Trim()) && !string.IsNullOrEmpty((rs.Fields.Item("GroupTaxCode").Value.ToString()).Trim()))
                            sapDocLine.AvataxTaxCode = ((rs.Fields.Item("GroupTaxCode").Value.ToString()).Trim());
                        else
                            sapDocLine.AvataxTaxCode = ((rs.Fields.Item("U_VALRABEX_TAXCODE").Value.ToString()).Trim());
                    }

                    // Grabbing some fields for MileageCalc setting
                    if (AvataxSettings.MileageCalcEnabled && !string.IsNullOrEmpty(AvataxSettings.MileageItemUDF))
                    {
                        // The mileage UDF is read from the item record by field name and stored in
                        // the line's UDFs, trimmed, under the same trimmed name.
                        sqlStr = string.Format(Globals.dbRes.GetString("ItemGetField"), AvataxSettings.MileageItemUDF, Data.SqlEscape(sapDocLine.ItemCode));
                        rs.DoQuery(sqlStr);
                        sapDocLine.UDFs.Add(AvataxSettings.MileageItemUDF.Trim(), (rs.Fields.Item(AvataxSettings.MileageItemUDF.Trim()).Value.ToString()).Trim());
                    }


                    // Complements
                    List<string> sapDocLine_udfs_list = new List<string>();
                    // Extra address UDFs are collected per line only when the matching line-level
                    // settings are on. Blank names are filtered out, and any name whose column is
                    // missing throws inside the try and is skipped.
                    if (AvataxSettings.UseAddressFromUdf && AvataxSettings.UseAddressFromUdfLineLevel)
                        sapDocLine_udfs_list.AddRange(new List<string>() { AvataxSettings.AddressUdfLine, AvataxSettings.AddressUdfCity, AvataxSettings.AddressUdfState, AvataxSettings.AddressUdfZip, AvataxSettings.AddressUdfCountry });
                    if (AvataxSettings.VATEuropeEnabled)
                        if (AvataxSettings.GoodsPlaceOrServiceRenderedLineLevel)
                            sapDocLine_udfs_list.AddRange(new List<string>() { AvataxSettings.GoodsPlaceOrServiceRenderedUdfLine, AvataxSettings.GoodsPlaceOrServiceRenderedUdfCity, AvataxSettings.GoodsPlaceOrServiceRenderedUdfState, AvataxSettings.GoodsPlaceOrServiceRenderedUdfZip, AvataxSettings.GoodsPlaceOrServiceRenderedUdfCountry });
                    if (AvataxSettings.VATEuropeEnabled)
                        if (AvataxSettings.ImportAddressLineLevel)
                            sapDocLine_udfs_list.AddRange(new List<string>() { AvataxSettings.ImportAddressUdfLine, AvataxSettings.ImportAddressUdfCity, AvataxSettings.ImportAddressUdfCountry, AvataxSettings.ImportAddressUdfState, AvataxSettings.ImportAddressUdfZip });
                    foreach (string sUdfName in sapDocLine_udfs_list.Where(x => !string.IsNullOrEmpty(x)))
                    {
                        try
                        {
                            sapDocLine.UDFs.Add(sUdfName, GetMatrixColString(row, sUdfName));
                        }
                        catch (Exception) { }
                    }

                    // Adding line to list
                    if (!string.IsNullOrEmpty(sapDocLine.TaxCode) || sapDocLine.ItemCode.ToLower() == AvataxSettings.AvataxLineItem.ToLower())
                        sapDoc.Lines.Add(sapDocLine);
                }

                // The lines reach the caller through sapDoc.Lines (the ref parameter);
                // ReadDocument does not read this result's returnObject.
                r.SetSucceed(linesList);
                return r;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                // The last SQL text is logged as well, so a failing query can be identified. It is
                // empty if the failure came before any query.
                Globals.LogWarning(sqlStr, false);
                r.SetFailed(ex);
                return r;
            }
            finally
            {
                // The recordset is released on every path, including the early returns for
                // configuration errors.
                Globals.ReleaseObject(rs);
            }
        }

        /// <summary>
        /// Reads the service matrix "39". Service rows have no item, so the quantity is fixed at 1,
        /// the item code falls back to a placeholder, and no item or price list queries are run.
        /// Rows are kept only when they have a tax code or are the Avatax line item.
        /// </summary>
        private static FunctionResult ReadDocumentServiceLines(Form form, ref SapDocument sapDoc)
        {
            FunctionResult r = new FunctionResult();
            Matrix activeMatrix = null;
            Recordset rs = null;
            List<SapDocumentLine> linesList = new List<SapDocumentLine>();
            string sqlStr = "";

            try
            {
                // Create a recordset
                rs = (SAPbobsCOM.Recordset)Globals.SBOCompany.GetBusinessObject(BoObjectTypes.BoRecordset);

                // Getting XML object from the matrix
                activeMatrix = (Matrix)form.Items.Item("39").Specific;
                string matrixXml = activeMatrix.SerializeAsXML(BoMatrixXmlSelect.mxs_All);
                XmlDocument matrixXmlDoc = new XmlDocument();
                matrixXmlDoc.LoadXml(matrixXml);
                XmlNode isolatedRows = new XmlDocument().ImportNode(matrixXmlDoc.SelectSingleNode("//*[local-name()='Rows']"), true); // Adding the lines themselves to an isolated XML node
                XmlNodeList rowsNodeList = isolatedRows.SelectNodes(".//*[local-name()='Row']");

                // Validate configurations for extracting item code from a document line UDF
                if (AvataxSettings.SendItemCodeFromDocLineUdf && string.IsNullOrWhiteSpace(AvataxSettings.DocLineUdfForItemCode))
                {
                    r.SetFailed("Send item code from document line UDF is enabled, but no UDF field is configured. Check Avatax settings.");
                    return r;
                }

                // Validates each line
                for (int i = 0; i < rowsNodeList.Count; i++)
                {
                    // Cycle through each line detected
                    XmlNode row = rowsNodeList[i];

                    // Grabbing info from line
                    SapDocumentLine sapDocLine = new SapDocumentLine();
                    // Unlike item lines, no row is skipped before this point. A row's line number
                    // must be an integer, because GetMatrixColInt without a default throws on
                    // empty text.
                    sapDocLine.LineNum = GetMatrixColInt(row, "0");
                    sapDocLine.Ref = "body" + sapDocLine.LineNum.ToString();
                    // 57 column is the tax code, so check if there is a tax code for this line, if not, ignore
                    switch (Globals.SapCompanyLocalization)
                    {
                        case Globals.CompanyLocalization.US:
                            sapDocLine.TaxCode = GetMatrixColString(row, "95");
                            break;
                        case Globals.CompanyLocalization.EUROPE:
                            sapDocLine.TaxCode = GetMatrixColString(row, "57");
                            break;
                    }

                    // The tax code is read before the item code because a row with no item code is
                    // still kept when it has a tax code.
                    sapDocLine.ItemCode = GetMatrixColString(row, "1");
                    // Item codes longer than 50 characters are cut to their first 50, so a
                    // 60-character code loses its last 10 characters.
                    if (sapDocLine.ItemCode.Trim().Length > 50)
                        sapDocLine.ItemCode = sapDocLine.ItemCode.Substring(0, 50);
                    if (string.IsNullOrEmpty(sapDocLine.ItemCode))
                    {
                        if (string.IsNullOrEmpty(sapDocLine.TaxCode)) // invalid row
                            continue;
                        // A row with a tax code but no item code gets a fixed placeholder item
                        // code, which also becomes its description and send code.
                        sapDocLine.ItemCode = "Service line item";
                    }

                    // Item code to send to Avatax calculation
                    sapDocLine.SendItemCode = sapDocLine.ItemCode;

                    // This is the same per-line UDF rule as for item lines, with messages that
                    // name service lines.
                    if (AvataxSettings.SendItemCodeFromDocLineUdf)
                    {
                        string docLineUdfValueSvc = GetMatrixColStringOrNull(row, AvataxSettings.DocLineUdfForItemCode);
                        if (docLineUdfValueSvc == null)
                        {
                            r.SetFailed(string.Format("Field [{0}] not found on service document lines (invalid UDF or column not on the form). Check Avatax settings.", AvataxSettings.DocLineUdfForItemCode));
                            return r;
                        }
                        if (string.IsNullOrWhiteSpace(docLineUdfValueSvc))
                        {
                            r.SetFailed(string.Format("Document line UDF [{0}] is empty for service line {1}. Enter a value or disable sending item code from document line UDF.", AvataxSettings.DocLineUdfForItemCode, sapDocLine.LineNum));
                            return r;
                        }
                        sapDocLine.SendItemCode = docLineUdfValueSvc;
                    }
                    else
                        sapDocLine.SendItemCode = sapDocLine.ItemCode;

                    // The AvataxLineItem cannot have these lines, we'll ignore since it goes as one of the Additional Tax lines
                    if (sapDocLine.ItemCode.ToLower() == AvataxSettings.AvataxLineItem.ToLower())
                    {
                        // The Avatax line item is added with only its number, Ref, tax code and
                        // codes set, and none of the amount fields below are read for it.
                        sapDoc.Lines.Add(sapDocLine);
                        continue;
                    }

                    // Continue to process other fileds
                    sapDocLine.Amount = GetMatrixColDec(row, "12", sapDoc.Currency);
                    // Service lines have no item description, so the item code (or the
                    // placeholder) is reused.
                    sapDocLine.ItemDescription = sapDocLine.ItemCode;
                    sapDocLine.Qty = 1.0M; // Voucher, qty is always one
                    // The copy-from columns differ from the item matrix, but the values are kept
                    // as strings in the same way.
                    sapDocLine.BaseType = GetMatrixColString(row, "23");
                    sapDocLine.BaseEntry = GetMatrixColString(row, "25");

                    // Grabbing line level TaxCode
                    if (GetMatrixColString(row, "19").ToUpper() == "Y")
                        sapDocLine.TaxLiable = true;
                    else
                        sapDocLine.TaxLiable = false;

                    // Line additional tax
                    sapDocLine.Freight1 = GetMatrixColString(row, "58"); // Additional tax 1 code
                    // Unlike item lines, the additional-tax totals come from fixed columns
                    // whatever the currency source. No additional-tax tax codes are read here.
                    sapDocLine.Freight1Total = GetMatrixColDec(row, "59", sapDoc.Currency);
                    sapDocLine.Freight2 = GetMatrixColString(row, "62"); // Additional tax 2 code
                    sapDocLine.Freight2Total = GetMatrixColDec(row, "63", sapDoc.Currency);
                    sapDocLine.Freight3 = GetMatrixColString(row, "66"); // Additional tax 3 code
                    sapDocLine.Freight3Total = GetMatrixColDec(row, "67", sapDoc.Currency);

                    // Tax Details
                    sapDocLine.ShipFromLocation = GetMatrixColString(row, "U_VALRABEX_SFLOCATION");
                    sapDocLine.ShipToLocation = GetMatrixColString(row, "U_VALRABEX_STLOCATION");
                    sapDocLine.CustomerUsageType = GetMatrixColString(row, "U_VALRABEX_CUUT");

                    // Additional Tax Details
                    sapDocLine.OverrideTaxCode = GetMatrixColString(row, "U_VALRABEX_TAXCODOVER");
                    // Here the line tax total is parsed with the document currency as the clear
                    // string, unlike the item-line reader.
                    sapDocLine.TaxTotal = GetMatrixColDec(row, "U_VALRABEX_TAXTAXT", sapDoc.Currency); // Avatax line tax total

                    // Complements
                    List<string> sapDocLine_udfs_list = new List<string>();
                    if (AvataxSettings.VATEuropeEnabled)
                        if (AvataxSettings.GoodsPlaceOrServiceRenderedLineLevel)
                            sapDocLine_udfs_list.AddRange(new List<string>() { AvataxSettings.GoodsPlaceOrServiceRenderedUdfLine, AvataxSettings.GoodsPlaceOrServiceRenderedUdfCity, AvataxSettings.GoodsPlaceOrServiceRenderedUdfState, AvataxSettings.GoodsPlaceOrServiceRenderedUdfZip, AvataxSettings.GoodsPlaceOrServiceRenderedUdfCountry });
                    if (AvataxSettings.VATEuropeEnabled)
                        if (AvataxSettings.ImportAddressLineLevel)
                            sapDocLine_udfs_list.AddRange(new List<string>() { AvataxSettings.ImportAddressUdfLine, AvataxSettings.ImportAddressUdfCity, AvataxSettings.ImportAddressUdfCountry, AvataxSettings.ImportAddressUdfState, AvataxSettings.ImportAddressUdfZip });
                    foreach (string sUdfName in sapDocLine_udfs_list.Where(x => !string.IsNullOrEmpty(x)))
                    {
                        try
                        {
                            sapDocLine.UDFs.Add(sUdfName, GetMatrixColString(row, sUdfName));
                        }
                        catch (Exception) { }
                    }

                    // Adding line to list
                    if (sapDocLine.ItemCode.ToLower() == AvataxSettings.AvataxLineItem.ToLower())
                        sapDoc.Lines.Add(sapDocLine);
                    else if (!string.IsNullOrEmpty(sapDocLine.TaxCode))
                        sapDoc.Lines.Add(sapDocLine);
                }

                // As in the item reader, the lines went into sapDoc.Lines and the returned list is
                // left unused by ReadDocument.
                r.SetSucceed(linesList);
                return r;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                r.SetFailed(ex);
                return r;
            }
            finally
            {
                Globals.ReleaseObject(rs);
            }
        }

        /// <summary>
        /// Reads the rows of Globals.FreightForm into sapDoc.AdditionalExpenses. With
        /// openFreightWindow true, the freight window is opened from the document form while hidden
        /// and is closed afterwards. With false, the caller must already have Globals.FreightForm
        /// available.
        /// </summary>
        public static FunctionResult ReadDocumentFreights(Form form, ref SapDocument sapDoc, bool openFreightWindow = true)
        {
            FunctionResult r = new FunctionResult();

            Matrix activeMatrix = null;

            try
            {
                // Form 65300 (down payment) returns success with no expenses and never touches the
                // freight window.
                if (sapDoc.FormType == "65300")//Down payments do not have additional expenses tab
                {
                    r.SetSucceed();
                    return r;
                }

                if (openFreightWindow) // Call to hide the form while capturing freight info
                {
                    // The hide flag is set before the click so the window does not show while it
                    // is read. The finally block clears it only when this call set it.
                    Globals.FreightWindowHide = true;
                    form.Items.Item("91").Click();
                }

                // The expense rows are read from item "3" of the freight form, not from the
                // document form.
                activeMatrix = (Matrix)Globals.FreightForm.Items.Item("3").Specific;

                string matrixXml = activeMatrix.SerializeAsXML(BoMatrixXmlSelect.mxs_All);
                XmlDocument matrixXmlDoc = new XmlDocument();
                matrixXmlDoc.LoadXml(matrixXml);
                XmlNode isolatedRows = new XmlDocument().ImportNode(matrixXmlDoc.SelectSingleNode("//*[local-name()='Rows']"), true); // Adding the lines themselves to an isolated XML node
                XmlNodeList rowsNodeList = isolatedRows.SelectNodes(".//*[local-name()='Row']");

                for (int i = 0; i < rowsNodeList.Count; i++)
                {
                    XmlNode row = rowsNodeList[i];
                    // Rows with an empty column "1" (expense code) are skipped. Row still counts
                    // them, because it is the matrix position i + 1. For example, an expense in
                    // the third XML row gets Row 3 and Ref "freight3" even if the second row was
                    // empty.
                    if (GetMatrixColString(row, "1").Trim() != "")
                    {
                        SapDocumentAdditionalExpense sapAddEx = new SapDocumentAdditionalExpense();
                        sapAddEx.Row = i + 1;
                        sapAddEx.Ref = "freight" + sapAddEx.Row.ToString();
                        sapAddEx.ExpnsCode = GetMatrixColString(row, "1");
                        sapAddEx.Amount = GetMatrixColDec(row, "3", sapDoc.Currency);

                        // The copy-from base fields fall back to -1 when the cell is empty or not
                        // an integer, so an expense that was not copied gets -1 in all three.
                        sapAddEx.BaseEntry = GetMatrixColInt(row, "54", -1);
                        sapAddEx.BaseType = GetMatrixColInt(row, "59", -1);
                        sapAddEx.BaseLine = GetMatrixColInt(row, "63", -1);

                        // V2 variables
                        sapAddEx.AmountWithTaxes = GetMatrixColDec(row, "U_VALRABEX_ATXTWT", "");

                        switch (Globals.SapCompanyLocalization)
                        {
                            case Globals.CompanyLocalization.US:
                                sapAddEx.TaxCode = GetMatrixColString(row, "17");
                                break;
                            case Globals.CompanyLocalization.EUROPE:
                                sapAddEx.TaxCode = GetMatrixColString(row, "11");
                                break;
                        }
                        // The origin address and tax code override are read as raw UDF strings; a
                        // missing column throws and fails the whole freight read.
                        sapAddEx.OriginAddress = GetMatrixColString(row, "U_VALRABEX_ORIADDR");
                        sapAddEx.TaxCodeOverride = GetMatrixColString(row, "U_VALRABEX_TAXCODOVER");

                        // The Avatax tax code and expense name come from the in-memory freight
                        // cache, matched by expense code. An expense that is not in the cache
                        // keeps both at their defaults.
                        AdditionalExpenseModel cachedFreight = Cache.cachedFreights.Where(x => x.ExpnsCode == sapAddEx.ExpnsCode).FirstOrDefault();
                        if (cachedFreight != null)
                        {
                            sapAddEx.AvataxTaxCode = cachedFreight.TaxCode;
                            sapAddEx.ExpnsName = cachedFreight.ExpnsName;
                        }

                        sapDoc.AdditionalExpenses.Add(sapAddEx);
                    }
                }

                // The freight form is closed only when this call opened it.
                if (openFreightWindow) // Close window of additional expenses since we don't need any action on additional expenses
                    VisualBiz.FreightFormClose(false);

                r.SetSucceed();
                return r;
            }
            catch (Exception ex)
            {
                // The active form's type and count are logged with the exception, so it is clear
                // which form was in front when reading failed.
                Globals.LogError("Active form is Type is " + ((Form)Globals.SBOApplication.Forms.ActiveForm).TypeEx + ". Type is: " + ((Form)Globals.SBOApplication.Forms.ActiveForm).TypeCount.ToString(), ex, true);

                r.SetFailed(ex);
                return r;
            }
            finally
            {
                // Release form to display again before processing taxes
                if (openFreightWindow)
                    Globals.FreightWindowHide = false;
            }
        }

        /// <summary>
        /// Relies on ReadDocumentHeader having put U_VALRABEX_TAXODAT into UDFs. If that UDF was
        /// missing, the indexer throws KeyNotFoundException and the read fails.
        /// </summary>
        private static FunctionResult CheckTaxCalculationDate(Form form, ref SapDocument sapDoc)
        {
            // The result starts as success, so a document without a tax override date passes
            // straight through.
            FunctionResult r = new FunctionResult();
            r.SetSucceed();

            try
            {
                // A value of "" leaves TaxOverrideDate unchanged. A whitespace-only value passes
                // this test and reaches the parser as "" after Trim, so whether it succeeds
                // depends on SAPParseDateString.
                if (sapDoc.UDFs["U_VALRABEX_TAXODAT"] != "")
                {
                    // A parse failure returns the parser's result, and ReadDocument then stops
                    // without returning the document.
                    r = Data.SAPParseDateString(sapDoc.UDFs["U_VALRABEX_TAXODAT"].Trim());
                    if (!r.succeed)
                        return r;
                    sapDoc.TaxOverrideDate = Convert.ToDateTime(r.returnObject);
                }

                r.SetSucceed();
                return r;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                r.SetFailed(ex);
                return r;
            }
        }

        // Matrix methods
        private static bool MatrixColExists(XmlNode node, string colId)
        {
            // A row's XML holds Columns/Column elements, each with an ID child and a Value child.
            // This checks whether an ID child has exactly the text colId.
            return node.SelectSingleNode("Columns/Column/ID[text()='" + colId + "']") != null;
        }

        private static string GetMatrixColString(XmlNode node, string colId)
        {
            // Finds the Column whose ID matches and returns its trimmed Value text. A missing
            // column or Value node causes a NullReferenceException, which callers leave to their
            // outer catch, so a missing column fails the whole read.
            return node.SelectSingleNode("Columns/Column/ID[text()='" + colId + "']").ParentNode.SelectSingleNode("Value").InnerText.Trim();
        }

        /// <summary>Column value, or <c>null</c> if the column is missing or has no Value node.</summary>
        private static string GetMatrixColStringOrNull(XmlNode node, string colId)
        {
            // The null-conditional operator turns a missing column into null instead of an
            // exception.
            var colParent = node.SelectSingleNode("Columns/Column/ID[text()='" + colId + "']")?.ParentNode;
            if (colParent == null)
                return null;
            var valueNode = colParent.SelectSingleNode("Value");
            // A column without a Value node also gives null. Otherwise the trimmed text is
            // returned, with "" as a fallback.
            return valueNode == null ? null : (valueNode.InnerText?.Trim() ?? "");
        }

        private static int GetMatrixColInt(XmlNode node, string colId)
        {
            // Converts the cell text to an integer with no fallback. Empty text throws
            // FormatException, while "3" gives 3.
            return Convert.ToInt32(GetMatrixColString(node, colId));
        }

        private static int GetMatrixColInt(XmlNode node, string colId, int defVal)
        {
            string tmpStr = GetMatrixColString(node, colId);
            // This overload returns defVal when the text is empty or not an integer. For example,
            // "" with defVal -1 gives -1.
            if (int.TryParse(tmpStr, out int vali))
                return vali;
            else
                return defVal;
        }

        /// <summary>
        /// Parsing goes to Data.SapStringToDecimal, which receives clearStr (the document currency
        /// or "") along with the cell text.
        /// </summary>
        private static decimal GetMatrixColDec(XmlNode node, string colId, string clearStr = "")
        {
            string tmpStr = GetMatrixColString(node, colId);
            return Data.SapStringToDecimal(tmpStr, clearStr);
        }
    }
}
