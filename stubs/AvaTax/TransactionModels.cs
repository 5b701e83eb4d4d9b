// Replacement for the AvaTax client and service: request and result models of transactions.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Avalara.AvaTax.RestClient
{
    /// <summary>A transaction to compute (and record, unless its type is an order).</summary>
    public class CreateTransactionModel
    {
        public DocumentType type { get; set; }
        public string code { get; set; }
        public string companyCode { get; set; }
        public DateTime date { get; set; }
        public string customerCode { get; set; }
        public string customerUsageType { get; set; }
        public string entityUseCode { get; set; }
        public string exemptionNo { get; set; }
        public decimal? discount { get; set; }
        public bool? commit { get; set; }
        public List<LineItemModel> lines { get; set; }
        public AddressesModel addresses { get; set; }
        public TaxOverrideModel taxOverride { get; set; }
        public List<TransactionParameterModel> parameters { get; set; }
        public string purchaseOrderNo { get; set; }
        public string referenceCode { get; set; }
        public string reportingLocationCode { get; set; }
        public string salespersonCode { get; set; }
        public string currencyCode { get; set; }
        public string businessIdentificationNo { get; set; }
        public string description { get; set; }
        public decimal? exchangeRate { get; set; }
        public bool? isSellerImporterOfRecord { get; set; }

        public override string ToString() => Json.Write(this);
    }

    /// <summary>One line of a transaction request.</summary>
    public class LineItemModel
    {
        public string number { get; set; }
        public string ref1 { get; set; }
        public string ref2 { get; set; }
        public string itemCode { get; set; }
        public string description { get; set; }
        public string taxCode { get; set; }
        public string customerUsageType { get; set; }
        public string entityUseCode { get; set; }
        public string exemptionCode { get; set; }
        public decimal? quantity { get; set; }
        public decimal amount { get; set; }
        public bool? discounted { get; set; }
        public bool? taxIncluded { get; set; }
        public AddressesModel addresses { get; set; }
        public TaxOverrideModel taxOverride { get; set; }
    }

    /// <summary>Addresses of a transaction or a line.</summary>
    public class AddressesModel
    {
        public AddressLocationInfo shipTo { get; set; }
        public AddressLocationInfo shipFrom { get; set; }
        public AddressLocationInfo pointOfOrderAcceptance { get; set; }
        public AddressLocationInfo pointOfOrderOrigin { get; set; }
        public AddressLocationInfo goodsPlaceOrServiceRendered { get; set; }
        public AddressLocationInfo import { get; set; }
    }

    /// <summary>An address as sent in a request.</summary>
    public class AddressLocationInfo
    {
        public string locationCode { get; set; }
        public string line1 { get; set; }
        public string line2 { get; set; }
        public string line3 { get; set; }
        public string city { get; set; }
        public string region { get; set; }
        public string country { get; set; }
        public string postalCode { get; set; }
        public decimal? latitude { get; set; }
        public decimal? longitude { get; set; }
    }

    /// <summary>Replaces the computed tax (TaxAmount) or the tax date (TaxDate); a null type means none.</summary>
    public class TaxOverrideModel
    {
        public TaxOverrideType? type { get; set; }
        public decimal? taxAmount { get; set; }
        public DateTime? taxDate { get; set; }
        public string reason { get; set; }
    }

    /// <summary>A named transaction parameter (kept, not used in the computation).</summary>
    public class TransactionParameterModel
    {
        public string name { get; set; }
        public string value { get; set; }
    }

    /// <summary>Replaces a recorded transaction with a new one.</summary>
    public class AdjustTransactionModel
    {
        public AdjustmentReason adjustmentReason { get; set; }
        public string adjustmentDescription { get; set; }
        public CreateTransactionModel newTransaction { get; set; }
    }

    /// <summary>Commits (or uncommits) a recorded transaction.</summary>
    public class CommitTransactionModel
    {
        public bool? commit { get; set; }
    }

    /// <summary>The computed transaction.</summary>
    public class TransactionModel
    {
        public long? id { get; set; }
        public string code { get; set; }
        public string companyCode { get; set; }
        public DocumentType? type { get; set; }
        /// <summary>Temporary (not recorded), Saved or Committed.</summary>
        public string status { get; set; }
        public int? version { get; set; }
        public DateTime? taxDate { get; set; }
        public decimal? totalAmount { get; set; }
        public decimal? totalDiscount { get; set; }
        public decimal? totalExempt { get; set; }
        public decimal? totalTaxable { get; set; }
        public decimal? totalTax { get; set; }
        public List<TransactionLineModel> lines { get; set; }
        public List<TransactionAddressModel> addresses { get; set; }
        public List<TransactionSummary> summary { get; set; }
        public List<InvoiceMessageModel> invoiceMessages { get; set; }

        public override string ToString() => Json.Write(this);
    }

    /// <summary>One computed line.</summary>
    public class TransactionLineModel
    {
        public string lineNumber { get; set; }
        public string ref1 { get; set; }
        public string ref2 { get; set; }
        public string itemCode { get; set; }
        public string taxCode { get; set; }
        public string vatCode { get; set; }
        public decimal? quantity { get; set; }
        public decimal? lineAmount { get; set; }
        public decimal? discountAmount { get; set; }
        public decimal? taxableAmount { get; set; }
        public decimal? exemptAmount { get; set; }
        public decimal? taxCalculated { get; set; }
        public decimal? tax { get; set; }
        public bool? isItemTaxable { get; set; }
        public string certificateId { get; set; }
        public long? destinationAddressId { get; set; }
        public List<TransactionLineDetailModel> details { get; set; }
    }

    /// <summary>Tax of one line in one jurisdiction.</summary>
    public class TransactionLineDetailModel
    {
        public JurisdictionType? jurisdictionType { get; set; }
        public string jurisCode { get; set; }
        public string jurisName { get; set; }
        public string country { get; set; }
        public string region { get; set; }
        public string taxName { get; set; }
        public string taxType { get; set; }
        public string rateType { get; set; }
        public int? taxAuthorityTypeId { get; set; }
        public string unitOfBasis { get; set; }
        public string stateAssignedNo { get; set; }
        public decimal? rate { get; set; }
        public decimal? taxableAmount { get; set; }
        public decimal? nonTaxableAmount { get; set; }
        public decimal? exemptAmount { get; set; }
        public decimal? taxCalculated { get; set; }
        public decimal? tax { get; set; }
    }

    /// <summary>Tax of the whole transaction in one jurisdiction.</summary>
    public class TransactionSummary
    {
        public JurisdictionType? jurisType { get; set; }
        public string jurisCode { get; set; }
        public string jurisName { get; set; }
        public decimal? rate { get; set; }
        public decimal? taxable { get; set; }
        public decimal? tax { get; set; }
    }

    /// <summary>A ship-to address the lines point to.</summary>
    public class TransactionAddressModel
    {
        public long? id { get; set; }
        /// <summary>How precisely the address was placed: Address (street and known postal code), Zip5 or State.</summary>
        public string boundaryLevel { get; set; }
    }

    /// <summary>A message to print on the invoice for the given lines (none are produced for the jurisdictions in the data).</summary>
    public class InvoiceMessageModel
    {
        public string content { get; set; }
        public List<string> lineNumbers { get; set; }
    }

    /// <summary>Audit record of a recorded transaction: the last request received for it.</summary>
    public class AuditTransactionModel
    {
        public long? transactionId { get; set; }
        public DateTime? serverTimestamp { get; set; }
        public CreateTransactionModel original { get; set; }
    }

    internal static class Json
    {
        internal static string Write(object o) =>
            JsonConvert.SerializeObject(o, Formatting.Indented, new StringEnumConverter());
    }
}
