// Replacement for the AvaTax client and service: computes a transaction from jurisdictions.csv.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Avalara.AvaTax.RestClient
{
    /// <summary>
    /// Tax of a transaction: per line, the jurisdictions of its ship-to address (line, else document,
    /// else ship-from), tax = taxable amount x rate rounded to cents per jurisdiction. A line is exempt
    /// with an exemption number or entity use code (line or document), non-taxable with tax code "NT".
    /// A line's sign is that of amount x quantity, so returns sent as negative quantities give negative tax.
    /// </summary>
    internal static class TaxService
    {
        internal const string NonTaxableTaxCode = "NT";

        /// <summary>One place an address falls in: the jurisdiction rows and how precisely it was found.</summary>
        class Place
        {
            public List<JurisdictionRow> Rows;
            public string Key, BoundaryLevel;
        }

        /// <summary>
        /// The tax is computed here in the process from jurisdictions.csv instead of by the AvaTax
        /// service. Each jurisdiction has one flat rate, and every tax code other than NT is taxed
        /// at that rate, while AvaTax applies its own taxability rules by tax code and
        /// jurisdiction.
        /// </summary>
        internal static TransactionModel Compute(CreateTransactionModel req, CompanyModel company, string code)
        {
            var lines = req.lines ?? new List<LineItemModel>();
            var result = new TransactionModel
            {
                code = code,
                companyCode = company.companyCode,
                type = req.type,
                taxDate = req.taxOverride?.type == TaxOverrideType.TaxDate && req.taxOverride.taxDate.HasValue ? req.taxOverride.taxDate : req.date,
                lines = new List<TransactionLineModel>(),
                addresses = new List<TransactionAddressModel>(),
                summary = new List<TransactionSummary>()
            };
            var addressIds = new Dictionary<string, TransactionAddressModel>();
            // Jurisdiction rate of every detail, by detail, as weight for a document tax override.
            var weights = new Dictionary<TransactionLineDetailModel, decimal>();

            // The document discount goes to the lines marked discounted, in proportion to their amounts.
            var shares = Distribute(Math.Abs(req.discount ?? 0), lines.Select(l => l.discounted == true ? Math.Abs(l.amount) : 0m).ToList());

            for (int i = 0; i < lines.Count; i++)
            {
                var line = lines[i];
                string number = string.IsNullOrWhiteSpace(line.number) ? (i + 1).ToString() : line.number;
                var address = line.addresses?.shipTo ?? req.addresses?.shipTo ?? line.addresses?.shipFrom ?? req.addresses?.shipFrom;
                if (address == null)
                    throw new AvaTaxError("MissingAddress", $"Line {number}: no ship-to address was given for the line or the document.");
                var place = Locate(address, number);
                if (!addressIds.TryGetValue(place.Key, out var taxAddress))
                {
                    // Address ids come from the process-wide counter in ServiceState, not from the
                    // service.
                    lock (ServiceState.Lock)
                        taxAddress = new TransactionAddressModel { id = ServiceState.NextAddressId++, boundaryLevel = place.BoundaryLevel };
                    addressIds[place.Key] = taxAddress;
                    result.addresses.Add(taxAddress);
                }

                int sign = (line.amount < 0) ^ ((line.quantity ?? 1) < 0) ? -1 : 1;
                decimal gross = Math.Abs(line.amount), discount = shares[i], basis = gross - discount;
                string taxCode = (line.taxCode ?? "").Trim();
                bool nonTaxable = taxCode.Equals(NonTaxableTaxCode, StringComparison.OrdinalIgnoreCase);
                string exemptionNo = First(line.exemptionCode, req.exemptionNo);
                // Any exemption number or entity use code exempts the whole line in every
                // jurisdiction, whatever its value, whereas AvaTax applies the rules of each
                // entity use code per jurisdiction.
                bool exempt = !nonTaxable && (exemptionNo != null || First(line.entityUseCode, line.customerUsageType, req.entityUseCode, req.customerUsageType) != null);
                bool taxable = !nonTaxable && !exempt;

                // Unsigned tax per jurisdiction; with tax included the amount holds the tax, so it is taken out.
                decimal net = basis;
                var taxes = place.Rows.Select(j => taxable ? Round(basis * j.Rate) : 0m).ToList();
                if (taxable && line.taxIncluded == true)
                {
                    var inner = Round(basis / (1 + place.Rows.Sum(j => j.Rate)));
                    taxes = place.Rows.Select(j => Round(inner * j.Rate)).ToList();
                    net = basis - taxes.Sum();
                }
                var calculated = taxes;
                int taxSign = sign;
                if (line.taxOverride?.type == TaxOverrideType.TaxAmount && line.taxOverride.taxAmount.HasValue)
                {
                    // A line override is signed by the caller.
                    taxes = Distribute(Math.Abs(line.taxOverride.taxAmount.Value), place.Rows.Select(j => j.Rate).ToList());
                    taxSign = line.taxOverride.taxAmount.Value < 0 ? -1 : 1;
                }

                var details = new List<TransactionLineDetailModel>();
                for (int k = 0; k < place.Rows.Count; k++)
                {
                    var j = place.Rows[k];
                    var detail = new TransactionLineDetailModel
                    {
                        jurisdictionType = j.Type,
                        jurisCode = j.Code,
                        jurisName = j.Name,
                        country = j.Country,
                        region = j.Region,
                        taxName = (j.Type == JurisdictionType.Country ? j.Country : j.Region) + " " + j.Type.ToString().ToUpperInvariant() + " TAX",
                        taxType = "Sales",
                        stateAssignedNo = "",
                        rate = taxable ? j.Rate : 0m,
                        taxableAmount = taxable ? sign * net : 0m,
                        nonTaxableAmount = nonTaxable ? sign * basis : 0m,
                        exemptAmount = exempt ? sign * basis : 0m,
                        taxCalculated = sign * calculated[k],
                        tax = taxSign * taxes[k]
                    };
                    weights[detail] = j.Rate;
                    details.Add(detail);
                }

                result.lines.Add(new TransactionLineModel
                {
                    lineNumber = number,
                    ref1 = line.ref1,
                    ref2 = line.ref2 ?? "",
                    itemCode = line.itemCode,
                    taxCode = taxCode,
                    vatCode = details.Where(d => d.jurisdictionType == JurisdictionType.Country).Select(d => d.jurisCode).FirstOrDefault() ?? "",
                    quantity = line.quantity ?? 1,
                    lineAmount = sign * (taxable && line.taxIncluded == true ? gross - calculated.Sum() : gross),
                    discountAmount = sign * discount,
                    taxableAmount = taxable ? sign * net : 0m,
                    exemptAmount = taxable ? 0m : sign * basis,
                    taxCalculated = sign * calculated.Sum(),
                    isItemTaxable = !nonTaxable,
                    certificateId = exempt && exemptionNo != null ? CertificateOf(company.id, req.customerCode, exemptionNo) : null,
                    destinationAddressId = taxAddress.id,
                    details = details
                });
            }

            // A document TaxAmount override replaces the whole tax, spread like the computed tax
            // (or by rate when nothing was computed) and signed like the document's lines.
            if (req.taxOverride?.type == TaxOverrideType.TaxAmount && req.taxOverride.taxAmount.HasValue)
            {
                var all = result.lines.SelectMany(l => l.details).ToList();
                var w = all.Select(d => Math.Abs(d.taxCalculated ?? 0)).ToList();
                if (w.Sum() == 0) w = all.Select(d => weights[d]).ToList();
                var amount = req.taxOverride.taxAmount.Value;
                int docSign = amount < 0 || result.lines.Sum(l => l.lineAmount ?? 0) < 0 ? -1 : 1;
                var parts = Distribute(Math.Abs(amount), w);
                for (int k = 0; k < all.Count; k++) all[k].tax = docSign * parts[k];
            }

            foreach (var l in result.lines) l.tax = l.details.Sum(d => d.tax ?? 0);
            result.summary = result.lines.SelectMany(l => l.details)
                .GroupBy(d => new { d.jurisdictionType, d.jurisCode, d.jurisName, d.country, d.region })
                .Select(g => new TransactionSummary
                {
                    jurisType = g.Key.jurisdictionType,
                    jurisCode = g.Key.jurisCode,
                    jurisName = g.Key.jurisName,
                    rate = g.Max(d => weights[d]),
                    taxable = g.Sum(d => d.taxableAmount ?? 0),
                    tax = g.Sum(d => d.tax ?? 0)
                }).ToList();
            result.totalAmount = result.lines.Sum(l => l.lineAmount ?? 0);
            result.totalDiscount = result.lines.Sum(l => l.discountAmount ?? 0);
            result.totalTaxable = result.lines.Sum(l => l.taxableAmount ?? 0);
            result.totalExempt = result.lines.Sum(l => l.exemptAmount ?? 0);
            result.totalTax = result.lines.Sum(l => l.tax ?? 0);
            return result;
        }

        /// <summary>The jurisdiction rows of an address; region and city may come from its postal code.</summary>
        static Place Locate(AddressLocationInfo a, string number)
        {
            string country = AddressService.Country(a.country);
            if (country == "") country = "US";
            string region = (a.region ?? "").Trim().ToUpperInvariant(), city = (a.city ?? "").Trim();
            string postalKey = AddressService.PostalKey(country, a.postalCode);
            var postal = AddressService.FindPostal(country, a.postalCode);
            if (postal != null)
            {
                if (region == "") region = postal.Region;
                if (city == "") city = postal.City;
            }
            // Jurisdictions are matched by country, region, and city or postal key against the CSV
            // rows, without geocoding the street address as AvaTax does. An address with no
            // matching row fails with AddressNotGeocoded.
            var rows = ServiceState.Jurisdictions.Where(j => j.Country == country && j.Region == region
                && (j.Place == "" || j.Place.Equals(city, StringComparison.OrdinalIgnoreCase) || j.Place.Equals(postalKey, StringComparison.OrdinalIgnoreCase)))
                .OrderBy(j => j.Type).ToList();
            if (rows.Count == 0)
                throw new AvaTaxError("AddressNotGeocoded",
                    $"Line {number}: the address '{a.line1}, {a.city}, {a.region} {a.postalCode}, {a.country}' is not in any taxing jurisdiction known to the service.");
            return new Place
            {
                Rows = rows,
                Key = string.Join("|", country, region, city.ToUpperInvariant(), postalKey, (a.line1 ?? "").Trim().ToUpperInvariant()),
                BoundaryLevel = postal == null || postal.Region != region ? "State" : string.IsNullOrWhiteSpace(a.line1) ? "Zip5" : "Address"
            };
        }

        /// <summary>Id of the company's certificate with this number held by the customer, if any.</summary>
        static string CertificateOf(int companyId, string customerCode, string exemptionNo)
        {
            lock (ServiceState.Lock)
                return ServiceState.Certificates.Where(c => c.CompanyId == companyId && c.CustomerCodes.Contains(customerCode)
                        && string.Equals(c.Certificate.exemptionNumber, exemptionNo.Trim(), StringComparison.OrdinalIgnoreCase))
                    .Select(c => c.Certificate.id.ToString()).FirstOrDefault();
        }

        static string First(params string[] values) => values.Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v.Trim()).FirstOrDefault();

        internal static decimal Round(decimal d) => Math.Round(d, 2, MidpointRounding.AwayFromZero);

        /// <summary>Splits an amount in cents by weight; the remainder goes to the largest weight.</summary>
        internal static List<decimal> Distribute(decimal amount, List<decimal> weights)
        {
            var parts = weights.Select(_ => 0m).ToList();
            decimal total = weights.Sum();
            if (total == 0 || amount == 0) return parts;
            for (int i = 0; i < weights.Count; i++) parts[i] = Round(amount * weights[i] / total);
            parts[weights.IndexOf(weights.Max())] += amount - parts.Sum();
            return parts;
        }
    }
}
