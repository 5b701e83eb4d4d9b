// Replacement for the AvaTax client and service: the enums and values the add-on uses.
namespace Avalara.AvaTax.RestClient
{
    /// <summary>Which service the client talks to; both are served in process here.</summary>
    public enum AvaTaxEnvironment { Sandbox, Production }

    /// <summary>Kind of transaction. The *Order types are computed but not recorded.</summary>
    public enum DocumentType { SalesOrder, SalesInvoice, ReturnOrder, ReturnInvoice }

    /// <summary>Level of a taxing jurisdiction.</summary>
    public enum JurisdictionType { Country, State, County, City, Special }

    /// <summary>What a tax override replaces.</summary>
    public enum TaxOverrideType { TaxAmount, TaxDate }

    /// <summary>Text case of a resolved address.</summary>
    public enum TextCase { Upper, Mixed }

    /// <summary>Why a transaction was adjusted.</summary>
    public enum AdjustmentReason { Other }

    /// <summary>Format of a certificate image.</summary>
    public enum CertificatePreviewType { Pdf }
}
