/*
 * Holds the in-memory shape of an SAP sales document as gathered for tax calculation: header
 * values, business partner, bill-to and ship-to addresses, lines, header expenses, taxes and
 * user-defined field values. SapDocument also derives values from these parts: a discount total
 * from its lines, an object type number and a label from its form type, and whether a given tax
 * code is used anywhere in the document. SapAddress converts itself into an AvaTax
 * AddressLocationInfo, while TaxResponseLight and TaxResponseLightDetail keep a reduced copy of
 * AvaTax transaction lines and their jurisdiction details. The constructors fill collections and
 * most line strings with empty values, which the string comparisons in the derived members rely
 * on.
 */
using Valrabex.Common;

using SAPbobsCOM;

using System;
using System.Collections.Generic;
using System.Linq;

namespace Valrabex.AvataxLogic.Models
{
    /// <summary>
    /// Header values are plain properties; DiscountTotal, SapDocType and SapDocTypeStr are computed
    /// anew from FormType, DiscPrcnt and Lines on every read.
    /// </summary>
    public class SapDocument
    {
        public int FormTypeCount { get; set; }
        public string FormType { get; set; }
        public string BillToCode { get; set; }
        public string BPLId { get; set; }
        public SapBP BusinessPartner { get; set; }
        public string CardCode { get; set; }
        public string Currency { get; set; }
        public string CurrencySource { get; set; }
        /// <summary>
        /// Sums Amount over lines whose ItemCode is non-blank and is not the configured AvaTax line
        /// item (case-insensitive), then applies DiscPrcnt as a percent; for example DiscPrcnt 10
        /// with item lines of 200 and 300 plus the AvaTax line of 50 gives 10 * 500 / 100 = 50.
        /// </summary>
        public decimal DiscountTotal { get { return DiscPrcnt * Lines.Where(z => z.ItemCode.Trim() != "" && z.ItemCode.Trim().ToLower() != AvataxSettings.AvataxLineItem.ToLower()).Select(x => x.Amount).Sum() / 100; } }
        /// <summary>
        /// Stored on its own and not read by DiscountTotal, so the two values are independent.
        /// </summary>
        public decimal DiscSum { get; set; }
        public decimal DiscPrcnt { get; set; }
        public decimal DpmPrcnt { get; set; }
        public decimal DpmAmnt { get; set; }
        public decimal DocRate { get; set; }
        public DateTime DocDate { get; set; }
        public string DocNum { get; set; }
        public string DocStatus { get; set; }
        public string IsoCurrency { get; set; }
        public bool isCancellation { get; set; }
        public bool IsService { get; set; }
        public enum PriceListModeType
        {
            Document = 0,
            PriceList = 1
        }

        public PriceListModeType TaxPriceListMode { get; set; }
        public string TaxPriceList { get; set; }
        public DateTime? TaxCalculationDate { get; set; }
        /// <summary>
        /// Nullable; the constructor sets it to null explicitly, so a new document starts with no
        /// override date.
        /// </summary>
        public DateTime? TaxOverrideDate { get; set; }
        public string SalesPersonCode { get; set; }
        public string NumAtCard { get; set; }
        public string Series { get; set; }
        public string ShipToCode { get; set; }

        //Custom user defined fields values
        public string UdfSkipCalculation { get; set; }
        public string UdfSkipCommitPostable { get; set; }
        public bool IsDropShipUDF { get; set; }
        public string UdfExempt { get; set; }
        public bool TaxIncludedUDF { get; set; }
        public bool ReverseCalculationUDF { get; set; }
        public string CustomerUsageTypeUDF { get; set; }

        /// <summary>
        /// Read by DiscountTotal and IsAvataxTaxable, which call Trim and ToLower on each line's
        /// ItemCode and TaxCode; the SapDocumentLine constructor sets both to empty strings.
        /// </summary>
        public List<SapDocumentLine> Lines { get; set; }
        public List<SapDocumentAdditionalExpense> AdditionalExpenses { get; set; }
        public Dictionary<string, string> UDFs { get; set; }
        /// <summary>
        /// Maps the SAP form type to an object type number; both invoice form types and the reserve
        /// invoice form type all give 13, and any other form type gives 0.
        /// </summary>
        public int SapDocType
        {
            get
            {
                try
                {

                    switch (FormType)
                    {
                        //ARInvoice
                        case "133":
                        case "60090":
                            return 13; // ARInvoice

                        //DeliveryNote
                        case "140":
                            return 15; // DeliveryNote

                        //SalesOrder
                        case "139":
                            return 17; // SalesOrder

                        //SalesQuotation
                        case "149":
                            return 23; // SalesQuotation

                        //ARCreditMemo
                        case "179":
                            return 14; //ARCreditMemo

                        //Returns
                        case "180":
                            return 16; // Returns

                        //ARReserveInvoice
                        case "60091":
                            return 13; //ARReserveInvoice

                        case "65300":
                            return (int)SAPbobsCOM.BoObjectTypes.oDownPayments; //ARDownPayment

                        //Return Request
                        case "234234567":
                            return (int)SAPbobsCOM.BoObjectTypes.oReturnRequest;

                        // A null or unlisted FormType lands here, because a switch on a null
                        // string takes the default branch without throwing.
                        default:
                            return 0;
                    }
                }
                catch (Exception ex)
                {
                    Globals.LogError("SapDocument SapDocType", ex);
                    return 0;
                }
            }
        }
        /// <summary>
        /// Lists the same form types as SapDocType and must be kept in step with it; 60090 and
        /// 60091 share the number 13 there but get different labels here, so the label tells them
        /// apart.
        /// </summary>
        public string SapDocTypeStr
        {
            get
            {
                try
                {

                    switch (FormType)
                    {
                        //ARInvoice
                        case "133":
                        case "60090":
                            return "ARInvoice"; // ARInvoice

                        //DeliveryNote
                        case "140":
                            return "DeliveryNote"; // DeliveryNote

                        //SalesOrder
                        case "139":
                            return "SalesOrder"; // SalesOrder

                        //SalesQuotation
                        case "149":
                            return "SalesQuotation"; // SalesQuotation

                        //ARCreditMemo
                        case "179":
                            return "ARCreditMemo"; //ARCreditMemo

                        //Returns
                        case "180":
                            return "Return"; // Returns

                        //ARReserveInvoice
                        case "60091":
                            return "ARReserveInvoice"; //ARReserveInvoice

                        case "65300":
                            return "ARDownPayment"; //ARDownPayment

                        //Return Request
                        case "234234567":
                            return "ReturnRequest";

                        // Unknown or null FormType yields an empty string, matching the 0 from
                        // SapDocType.
                        default:
                            return "";
                    }
                }
                catch (Exception ex)
                {
                    Globals.LogError("SapDocTypeStr SapDocType", ex);
                    return "";
                }
            }
        }
        public Dictionary<string, string> Fields { get; set; }
        public List<SapDocumentTax> Taxes { get; set; }
        public SapAddress BillToAddress { get; set; }
        public SapAddress ShipToAddress { get; set; }
        public string AvataxTrasport { get; set; }
        public string AvataxIsTriangulation { get; set; }
        public string AvataxMiddlemanVatId { get; set; }
        public string AvataxCustomerFiscalRepresentative { get; set; }
        public string AvataxClientFiscalRepresentative { get; set; }
        public string AvataxIsGoodsSecondHand { get; set; }
        public string AvataxIsSelfBilling { get; set; }
        public string AvataxIsImportVatDeferment { get; set; }
        public string AvataxIsSellerNotOptedOrBelowDistanceThreshold { get; set; }
        public bool AvataxIsSellerImporterOfRecord { get; set; }
        public string ReportingLocationCode { get; set; }
        public string ShipFromLocation { get; set; }
        public string ShipToLocation { get; set; }

        /// <summary>
        /// Creates every collection and both addresses so callers can add to them without null
        /// checks; scalar strings such as FormType and CardCode stay null.
        /// </summary>
        public SapDocument()
        {
            AdditionalExpenses = new List<SapDocumentAdditionalExpense>();
            Lines = new List<SapDocumentLine>();
            BillToAddress = new SapAddress();
            ShipToAddress = new SapAddress();
            Fields = new Dictionary<string, string>();
            Taxes = new List<SapDocumentTax>();
            UDFs = new Dictionary<string, string>();
            TaxOverrideDate = null;
        }

        /// <summary>
        /// Returns true as soon as any part of the document uses taxCode or the configured exempt
        /// code, compared case-insensitively: first line tax codes, then the three freight slots on
        /// each line, then header additional expenses.
        /// </summary>
        public bool IsAvataxTaxable(string taxCode)
        {
            try
            {
                if (this.Lines.Count(x => x.TaxCode.ToLower() == taxCode.ToLower() || x.TaxCode.ToLower() == AvataxSettings.AvataxExemptTaxCode.ToLower()) > 0)
                    return true;

                // A freight slot counts only if its name is non-blank, its tax code is set, its
                // total is non-zero, the code matches, and its name is absent from
                // FreighsToExclude compared by ExpnsName; Freight2 and Freight3 repeat the same
                // test.
                if (this.Lines.Count(x => x.Freight1.Trim() != "" && x.Freight1TaxCode != null && x.Freight1Total != 0 && (x.Freight1TaxCode.ToLower() == taxCode.ToLower() || x.Freight1TaxCode.ToLower() == AvataxSettings.AvataxExemptTaxCode.ToLower()) && !AvataxSettings.FreighsToExclude.Select(z => z.ExpnsName.ToLower()).ToList().Contains(x.Freight1.ToLower())) > 0)
                    return true;

                if (this.Lines.Count(x => x.Freight2.Trim() != "" && x.Freight2TaxCode != null && x.Freight2Total != 0 && (x.Freight2TaxCode.ToLower() == taxCode.ToLower() || x.Freight2TaxCode.ToLower() == AvataxSettings.AvataxExemptTaxCode.ToLower()) && !AvataxSettings.FreighsToExclude.Select(z => z.ExpnsName.ToLower()).ToList().Contains(x.Freight2.ToLower())) > 0)
                    return true;

                if (this.Lines.Count(x => x.Freight3.Trim() != "" && x.Freight3TaxCode != null && x.Freight3Total != 0 && (x.Freight3TaxCode.ToLower() == taxCode.ToLower() || x.Freight3TaxCode.ToLower() == AvataxSettings.AvataxExemptTaxCode.ToLower()) && !AvataxSettings.FreighsToExclude.Select(z => z.ExpnsName.ToLower()).ToList().Contains(x.Freight3.ToLower())) > 0)
                    return true;

                // Header expenses are excluded by ExpnsCode rather than by name, and only non-zero
                // amounts count.
                if (this.AdditionalExpenses.Count(x => (x.TaxCode.ToLower() == taxCode.ToLower() || x.TaxCode.ToLower() == AvataxSettings.AvataxExemptTaxCode.ToLower())  && x.Amount != 0 && !AvataxSettings.FreighsToExclude.Select(z => z.ExpnsCode.ToLower()).ToList().Contains(x.ExpnsCode.ToLower())) > 0)
                    return true;

                return false;
            }
            catch (Exception ex)
            {
                // Any exception thrown by the checks above is logged and answered as false, so a
                // failure reads as not taxable.
                Globals.LogError("IsAvataxTaxable", ex);
                return false;
            }
        }
    }

    public class SapBP
    {
        public string CardCode { get; set; }
        public string CardName { get; set; }
        public string ExemptNo { get; set; }
        public string VATId { get; set; }
        public string VATStatus { get; set; }
        public SapBP() { }
    }

    /// <summary>
    /// Header-level expense row; IsAvataxTaxable matches its ExpnsCode against the exclusion list.
    /// </summary>
    public class SapDocumentAdditionalExpense
    {
        public int Row { get; set; }
        public decimal Amount { get; set; }
        public decimal AmountWithTaxes { get; set; }
        public string ExpnsCode { get; set; }
        public string ExpnsName { get; set; }
        public string Ref { get; set; }
        public string AvataxTaxCode { get; set; }
        public string TaxCode { get; set; }
        public string TaxCodeOverride { get; set; }
        public string OriginAddress { get; set; }
        public int BaseType { get; set; }
        public int BaseEntry { get; set; }
        public int BaseLine { get; set; }
        public decimal ReversedNetAmount { get; set; }

        /// <summary>
        /// Leaves every string null, unlike SapDocumentLine, so TaxCode and ExpnsCode must be set
        /// before IsAvataxTaxable reads them.
        /// </summary>
        public SapDocumentAdditionalExpense()
        {
        }
    }
    public class SapAddress
    {
        public string CardCode { get; set; }
        public string AddressName { get; set; }
        public enum AddressTypeEnum
        {
            BillTo = 0,
            ShipTo = 1
        }
        public AddressTypeEnum AddressType { get; set; }
        public string Street { get; set; }
        public string StreetNo { get; set; }
        public string Block { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string County { get; set; }
        public string Country { get; set; }
        public string ZipCode { get; set; }
        public string LocationCode { get; set; }
        public decimal Latitude { get; set; }
        public decimal Longitude { get; set; }
        public string ExemptionNo { get; set; }
        public string EntityUse { get; set; }
        public bool Exempt { get; set; }
        public bool IsDropShip { get; set; }
        public string PointOfOrderOriginLine { get; set; }
        public string PointOfOrderOriginCity { get; set; }
        public string PointOfOrderOriginState { get; set; }
        public string PointOfOrderOriginZip { get; set; }
        public string PointOfOrderOriginCountry { get; set; }

        //Custom user defined fields values
        public string ItemTaxCodeOverride { get; set; }
        /// <summary>
        /// Zero latitude and longitude mean the address has no coordinates, which ToAddressLocation
        /// checks before sending any.
        /// </summary>
        public SapAddress()
        {
            Latitude = decimal.Zero;
            Longitude = decimal.Zero;
            LocationCode = "";
        }

        /// <summary>
        /// Copies Street into line1 and State into region; StreetNo, Block and County are not sent.
        /// </summary>
        public Avalara.AvaTax.RestClient.AddressLocationInfo ToAddressLocation()
        {
            Avalara.AvaTax.RestClient.AddressLocationInfo r = new Avalara.AvaTax.RestClient.AddressLocationInfo();

            try
            {
                r.line1 = Street;
                r.city = City;
                r.region = State;
                r.country = Country;
                r.postalCode = ZipCode;
                r.locationCode = LocationCode;

                // Coordinates are added when SendGeoCoordinatesInAllTrx is on, or when both street
                // and postal code are empty; for example Street "", ZipCode "" with 40.1 and -74.2
                // sends the coordinates even with the setting off.
                if (AvataxSettings.SendGeoCoordinatesInAllTrx  || (String.IsNullOrEmpty(r.line1) && String.IsNullOrEmpty(r.postalCode)))
                {
                    // Both values must be non-zero, so a point lying exactly on the equator or the
                    // prime meridian is treated as having no coordinates.
                    if (Latitude != decimal.Zero && Longitude != decimal.Zero)
                    {
                        r.latitude = Latitude;
                        r.longitude = Longitude;
                    }
                }

                return r;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex);
                // On an exception the partly filled object is still returned, not null.
                return r;
            }
        }
    }

    public class SapDocumentLine
    {
        public decimal Amount { get; set; }
        public decimal GrossProfitBasePrice { get; set; }
        public bool SendGrossProfitBasePrice { get; set; }
        public string Branch { get; set; }
        public string BaseType { get; set; }
        public string BaseEntry { get; set; }
        public string Freight1 { get; set; }
        public decimal Freight1Total { get; set; }
        public string Freight1TaxCode { get; set; }
        public string Freight2 { get; set; }
        public decimal Freight2Total { get; set; }
        public string Freight2TaxCode { get; set; }
        public string Freight3 { get; set; }
        public decimal Freight3Total { get; set; }
        public string Freight3TaxCode { get; set; }
        public string ItemCode { get; set; }
        public string SendItemCode { get; set; }
        public string ItemDescription { get; set; }
        public int LineNum { get; set; }
        public decimal Qty { get; set; }
        public string ShipToCode { get; set; }
        public string ShippingType { get; set; }
        public enum LineStatusType
        {
            Open = 0,
            Closed = 1
        }
        public LineStatusType LineStatus { get; set; }
        public string TaxCode { get; set; }
        public string OverrideTaxCode { get; set; }
        public string AvataxTaxCode { get; set; }
        public bool TaxLiable { get; set; }
        public decimal TaxTotal { get; set; }
        public string WhsCode { get; set; }
        public string Ref { get; set; }
        public string ShipFromCustomWarehouse { get; set; }
        public decimal UnitPriceWithTaxes { get; set; }

        //Custom user defined fields values
        public string CustomerUsageType { get; set; }
        public string ShipFromLocation { get; set; }
        public string ShipToLocation { get; set; }
        public Dictionary<string, string> UDFs { get; set; }

        /// <summary>
        /// Empty strings let DiscountTotal and IsAvataxTaxable call Trim and ToLower safely; the
        /// three freight tax codes, AvataxTaxCode and SendItemCode stay null, which is why the
        /// freight checks test for null.
        /// </summary>
        public SapDocumentLine()
        {
            Amount = decimal.Zero;
            Branch = "";
            Branch = "";
            BaseType = "";
            BaseEntry = "";
            Freight1 = "";
            Freight1Total = decimal.Zero;
            Freight2 = "";
            Freight2Total = decimal.Zero;
            Freight3 = "";
            Freight3Total = decimal.Zero;
            ItemCode = "";
            ItemDescription = "";
            LineNum = 0;
            Qty = decimal.Zero;
            ShipToCode = "";
            ShippingType = "";
            TaxCode = "";
            OverrideTaxCode = "";
            SendGrossProfitBasePrice = false;
            ShipFromCustomWarehouse = "";
            TaxLiable = false;
            TaxTotal = decimal.Zero;
            WhsCode = "";
            UDFs = new Dictionary<string, string>();
        }
    }
    public class TaxResponseLightDetail
    {
        public decimal? rate { get; set; }
        public decimal? tax { get; set; }
        public Avalara.AvaTax.RestClient.JurisdictionType? jurisdictionType { get; set; }
        /// <summary>
        /// Keeps only jurisdiction type, rate and tax from one AvaTax line detail.
        /// </summary>
        public TaxResponseLightDetail(Avalara.AvaTax.RestClient.TransactionLineDetailModel detail)
        {
            jurisdictionType = detail.jurisdictionType;
            rate = detail.rate;
            tax = detail.tax;
        }
    }
    public class TaxResponseLight
    {
        public string lineNumber { get; set; }
        public decimal tax { get; set; }
        public decimal lineAmount { get; set; }
        public decimal quantity { get; set; }
        public string taxCode { get; set; }
        public string vatCode { get; set; }
        public string ref1 { get; set; }
        public string ref2 { get; set; }
        public List<TaxResponseLightDetail> details { get; set; }
        public TaxResponseLight(Avalara.AvaTax.RestClient.TransactionLineModel line)
        {
            ref1 = line.ref1;
            ref2 = line.ref2;
            // Convert.ToDecimal turns each value into a decimal, and a null reaching it yields 0.
            tax = Convert.ToDecimal(line.tax);
            lineNumber = line.lineNumber;
            lineAmount = Convert.ToDecimal(line.lineAmount);
            quantity = Convert.ToDecimal(line.quantity);
            taxCode = line.taxCode;
            vatCode = line.vatCode;
            // Every AvaTax detail is reduced to a TaxResponseLightDetail in the same order.
            details = line.details.ConvertAll(x => new TaxResponseLightDetail(x));
        }
    }
}
