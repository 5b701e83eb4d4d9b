// Replacement for the AvaTax client and service: address-resolution, account, customer and certificate models.
using System;
using System.Collections.Generic;

namespace Avalara.AvaTax.RestClient
{
    /// <summary>Result of ResolveAddress: the validated address, or messages saying why not.</summary>
    public class AddressResolutionModel
    {
        public List<ValidatedAddressInfo> validatedAddresses { get; set; }
        public List<AvaTaxMessage> messages { get; set; }
    }

    /// <summary>A validated address in the asked text case; lines are never null.</summary>
    public class ValidatedAddressInfo
    {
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

    /// <summary>A message of the address service; severity is "Error" when it cannot resolve.</summary>
    public class AvaTaxMessage
    {
        public string severity { get; set; }
        public string summary { get; set; }
        public string details { get; set; }
    }

    /// <summary>Result of Ping.</summary>
    public class PingResultModel
    {
        public bool? authenticated { get; set; }
    }

    /// <summary>One page of a query: count is the number of matches before top/skip.</summary>
    public class FetchResult<T>
    {
        public int count { get; set; }
        public List<T> value { get; set; }
    }

    /// <summary>A company of the account (from companies.csv).</summary>
    public class CompanyModel
    {
        public int id { get; set; }
        public string companyCode { get; set; }
        public string name { get; set; }
        public bool? isDefault { get; set; }
    }

    /// <summary>A customer of a company, for exemption certificates.</summary>
    public class CustomerModel
    {
        public string customerCode { get; set; }
        public List<ExposureZoneModel> exposureZones { get; set; }
    }

    /// <summary>A region where a customer may need a certificate (from exposurezones.csv).</summary>
    public class ExposureZoneModel
    {
        public int id { get; set; }
        public string name { get; set; }
        public string country { get; set; }
        public string region { get; set; }
    }

    /// <summary>A reason of exemption (from exemptreasons.csv).</summary>
    public class ExemptionReasonModel
    {
        public int id { get; set; }
        public string name { get; set; }
    }

    /// <summary>A cover letter of certificate requests (from coverletters.csv).</summary>
    public class CoverLetterModel
    {
        public int id { get; set; }
        public string title { get; set; }
        public string subject { get; set; }
    }

    /// <summary>An exemption certificate of a company's customer (seeded from certificates.csv).</summary>
    public class CertificateModel
    {
        public int id { get; set; }
        public string exemptionNumber { get; set; }
        public string exemptionReason { get; set; }
        public string exposureZone { get; set; }
        public DateTime signedDate { get; set; }
        public DateTime expirationDate { get; set; }
        public bool? documentExists { get; set; }
        /// <summary>Filled only when "customers" is asked for in include.</summary>
        public List<CustomerModel> customers { get; set; }
    }

    /// <summary>A request to a customer to send a certificate.</summary>
    public class CreateCertExpressInvitationModel
    {
        public string recipient { get; set; }
        public string coverLetterTitle { get; set; }
        public string deliveryMethod { get; set; }
    }

    /// <summary>A sent certificate request.</summary>
    public class CertExpressInvitationModel
    {
        public int id { get; set; }
        public string customerCode { get; set; }
        public string recipient { get; set; }
        public string coverLetterTitle { get; set; }
        public string deliveryMethod { get; set; }
        public string status { get; set; }
        public DateTime requestDate { get; set; }
    }

    /// <summary>A downloaded file.</summary>
    public class FileResult
    {
        public string contentType { get; set; }
        public string filename { get; set; }
        public byte[] data { get; set; }
    }
}
