// Replacement for the AvaTax client and service: the service's process-wide state and its embedded data files.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Avalara.AvaTax.RestClient
{
    /// <summary>A row of jurisdictions.csv.</summary>
    internal class JurisdictionRow
    {
        public string Country, Region, Place, Name;
        public JurisdictionType Type;
        public decimal Rate;

        /// <summary>Country code, region code, or the name's letters for local jurisdictions.</summary>
        public string Code => Type == JurisdictionType.Country ? Country
            : Type == JurisdictionType.State ? Region
            : new string(Name.Where(char.IsLetterOrDigit).Take(10).ToArray());
    }

    /// <summary>A row of postalcodes.csv.</summary>
    internal class PostalRow
    {
        public string PostalCode, City, Region, Country;
        public decimal Latitude, Longitude;
    }

    /// <summary>A recorded transaction: the last request and its result.</summary>
    internal class StoredTransaction
    {
        public CreateTransactionModel Request;
        public TransactionModel Result;
        public DateTime Time;
    }

    /// <summary>A certificate with the company and customers it belongs to.</summary>
    internal class CertificateRecord
    {
        public int CompanyId;
        public List<string> CustomerCodes;
        public CertificateModel Certificate;
    }

    /// <summary>Everything the service keeps; one per process, guarded by Lock.</summary>
    internal static class ServiceState
    {
        internal static readonly object Lock = new object();

        /// <summary>
        /// Rates and places come only from the embedded jurisdictions.csv, which is read once when
        /// the class is first used. AvaTax keeps its own tax content on the service, so any address
        /// or rate missing from this file is unknown here.
        /// </summary>
        internal static readonly List<JurisdictionRow> Jurisdictions = Read("jurisdictions.csv").Select(r => new JurisdictionRow
        {
            Country = r["country"].ToUpperInvariant(),
            Region = r["region"].ToUpperInvariant(),
            Place = r["place"],
            Type = (JurisdictionType)Enum.Parse(typeof(JurisdictionType), r["type"], true),
            Name = r["name"],
            Rate = Dec(r["rate"])
        }).ToList();

        internal static readonly List<PostalRow> PostalCodes = Read("postalcodes.csv").Select(r => new PostalRow
        {
            PostalCode = r["postalCode"].ToUpperInvariant(),
            City = r["city"],
            Region = r["region"].ToUpperInvariant(),
            Country = r["country"].ToUpperInvariant(),
            Latitude = Dec(r["latitude"]),
            Longitude = Dec(r["longitude"])
        }).ToList();

        /// <summary>
        /// The account's companies are fixed by the embedded companies.csv, whereas AvaTax holds
        /// the account's companies on the service.
        /// </summary>
        internal static readonly List<CompanyModel> Companies = Read("companies.csv").Select(r => new CompanyModel
        {
            id = int.Parse(r["id"]), companyCode = r["companyCode"], name = r["name"], isDefault = bool.Parse(r["isDefault"])
        }).ToList();

        internal static readonly List<ExposureZoneModel> ExposureZones = Read("exposurezones.csv").Select(r => new ExposureZoneModel
        {
            id = int.Parse(r["id"]), name = r["name"], country = r["country"], region = r["region"]
        }).ToList();

        internal static readonly List<ExemptionReasonModel> ExemptReasons = Read("exemptreasons.csv").Select(r => new ExemptionReasonModel
        {
            id = int.Parse(r["id"]), name = r["name"]
        }).ToList();

        internal static readonly List<CoverLetterModel> CoverLetters = Read("coverletters.csv").Select(r => new CoverLetterModel
        {
            id = int.Parse(r["id"]), title = r["title"], subject = r["subject"]
        }).ToList();

        /// <summary>Recorded transactions by company code and transaction code.</summary>
        internal static readonly Dictionary<string, StoredTransaction> Transactions = new Dictionary<string, StoredTransaction>();

        /// <summary>Customers by company id, in creation order (their "id" order).</summary>
        internal static readonly Dictionary<int, List<CustomerModel>> Customers = new Dictionary<int, List<CustomerModel>>();

        /// <summary>
        /// Certificates live only in this process's memory, as do transactions, customers and
        /// invitations, and all are lost when the process ends. AvaTax stores them on the service.
        /// </summary>
        internal static readonly List<CertificateRecord> Certificates = new List<CertificateRecord>();

        internal static readonly List<CertExpressInvitationModel> Invitations = new List<CertExpressInvitationModel>();
        internal static readonly Dictionary<CertExpressInvitationModel, int> InvitationCompany = new Dictionary<CertExpressInvitationModel, int>();

        /// <summary>
        /// Ids come from these process-local counters, so each run restarts them at the same
        /// values, unlike the ids the AvaTax service assigns.
        /// </summary>
        internal static long NextTransactionId = 1000;
        internal static long NextAddressId = 1;
        internal static int NextInvitationId = 1;

        static ServiceState()
        {
            foreach (var r in Read("certificates.csv"))
            {
                int companyId = int.Parse(r["companyId"]);
                string customer = r["customerCode"];
                var list = CustomersOf(companyId);
                if (!list.Any(c => c.customerCode == customer))
                    list.Add(new CustomerModel { customerCode = customer, exposureZones = new List<ExposureZoneModel>() });
                Certificates.Add(new CertificateRecord
                {
                    CompanyId = companyId,
                    CustomerCodes = new List<string> { customer },
                    Certificate = new CertificateModel
                    {
                        id = int.Parse(r["id"]),
                        exemptionNumber = r["exemptionNumber"],
                        exemptionReason = r["exemptionReason"],
                        exposureZone = r["exposureZone"],
                        signedDate = DateTime.Parse(r["signedDate"], CultureInfo.InvariantCulture),
                        expirationDate = DateTime.Parse(r["expirationDate"], CultureInfo.InvariantCulture),
                        documentExists = bool.Parse(r["documentExists"])
                    }
                });
            }
        }

        internal static List<CustomerModel> CustomersOf(int companyId)
        {
            if (!Customers.TryGetValue(companyId, out var list))
                Customers[companyId] = list = new List<CustomerModel>();
            return list;
        }

        /// <summary>The company of a code; an empty code gives the default company.</summary>
        internal static CompanyModel Company(string companyCode)
        {
            var c = string.IsNullOrWhiteSpace(companyCode)
                ? Companies.FirstOrDefault(x => x.isDefault == true)
                : Companies.FirstOrDefault(x => string.Equals(x.companyCode, companyCode.Trim(), StringComparison.OrdinalIgnoreCase));
            if (c == null)
                throw new AvaTaxError("CompanyNotFoundError", $"Company '{companyCode}' was not found in this account.");
            return c;
        }

        internal static CompanyModel Company(int companyId)
        {
            var c = Companies.FirstOrDefault(x => x.id == companyId);
            if (c == null)
                throw new AvaTaxError("EntityNotFoundError", $"Company with id {companyId} was not found in this account.");
            return c;
        }

        internal static decimal Dec(string s) => decimal.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);

        /// <summary>Reads an embedded CSV: '#' lines are comments, the first other line names the columns.</summary>
        internal static List<Dictionary<string, string>> Read(string name)
        {
            var rows = new List<Dictionary<string, string>>();
            using (var stream = typeof(ServiceState).Assembly.GetManifestResourceStream("Avalara.AvaTax.RestClient.Data." + name))
            using (var reader = new StreamReader(stream))
            {
                string[] head = null;
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Trim() == "" || line.TrimStart().StartsWith("#")) continue;
                    var cells = line.Split(',').Select(c => c.Trim()).ToArray();
                    if (head == null) { head = cells; continue; }
                    var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < head.Length; i++)
                        row[head[i]] = i < cells.Length ? cells[i] : "";
                    rows.Add(row);
                }
            }
            return rows;
        }
    }
}
