// Replacement for the AvaTax client and service: address resolution against postalcodes.csv.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Avalara.AvaTax.RestClient
{
    /// <summary>Normalises and checks addresses against the postal-code data.</summary>
    internal static class AddressService
    {
        /// <summary>Country code in upper case; USA and CAN are read as US and CA.</summary>
        internal static string Country(string country)
        {
            var c = (country ?? "").Trim().ToUpperInvariant();
            return c == "USA" ? "US" : c == "CAN" ? "CA" : c;
        }

        /// <summary>Lookup key of a postal code: first 5 digits in the US, the code without spaces elsewhere.</summary>
        internal static string PostalKey(string country, string postalCode)
        {
            var p = (postalCode ?? "").Trim().ToUpperInvariant();
            if (country == "US")
            {
                var digits = new string(p.Where(char.IsDigit).ToArray());
                return digits.Length >= 5 ? digits.Substring(0, 5) : digits;
            }
            return p.Replace(" ", "").Replace("-", "");
        }

        internal static PostalRow FindPostal(string country, string postalCode)
        {
            var key = PostalKey(country, postalCode);
            return key == "" ? null : ServiceState.PostalCodes.FirstOrDefault(r => r.Country == country && r.PostalCode == key);
        }

        internal static AddressResolutionModel Resolve(string line1, string line2, string line3, string city,
            string region, string postalCode, string country, TextCase textCase)
        {
            country = Country(country);
            region = (region ?? "").Trim().ToUpperInvariant();
            city = (city ?? "").Trim();
            var postal = (postalCode ?? "").Trim().ToUpperInvariant();

            if (country == "")
                return Error("Country is required", "The address has no country.");
            if (string.IsNullOrWhiteSpace(line1) && string.IsNullOrWhiteSpace(line2) && string.IsNullOrWhiteSpace(line3))
                return Error("Address line is required", "The address has no street line (line1, line2 or line3).");
            if (!ServiceState.PostalCodes.Any(r => r.Country == country))
                return Error("Country not supported", $"Addresses in country '{country}' cannot be resolved.");

            PostalRow row;
            if (postal != "")
            {
                var digits = new string(postal.Where(char.IsDigit).ToArray());
                if (country == "US" && (postal.Any(char.IsLetter) || (digits.Length != 5 && digits.Length != 9)))
                    return Error("Invalid postal code", $"The postal code '{postalCode}' is not a 5 or 9 digit US ZIP code.");
                row = FindPostal(country, postal);
                if (row == null)
                    return Error("Postal code not found", $"The postal code '{postalCode}' was not found in country {country}.");
                if (region != "" && region != row.Region)
                    return Error("Region does not match the postal code", $"The postal code '{postalCode}' is in region {row.Region}, not {region}.");
                if (country == "US" && digits.Length == 9)
                    postal = digits.Substring(0, 5) + "-" + digits.Substring(5);
                else
                    postal = country == "CA" ? row.PostalCode.Substring(0, 3) + " " + row.PostalCode.Substring(3) : row.PostalCode;
            }
            else
            {
                if (city == "" || region == "")
                    return Error("Postal code or city and region are required", "The address needs a postal code, or a city and a region.");
                row = ServiceState.PostalCodes.FirstOrDefault(r => r.Country == country && r.Region == region
                    && string.Equals(r.City, city, StringComparison.OrdinalIgnoreCase));
                if (row == null)
                    return Error("Address not found", $"The city '{city}' was not found in region {region}, {country}.");
                postal = country == "CA" ? row.PostalCode.Substring(0, 3) + " " + row.PostalCode.Substring(3) : row.PostalCode;
            }

            return new AddressResolutionModel
            {
                messages = new List<AvaTaxMessage>(),
                validatedAddresses = new List<ValidatedAddressInfo>
                {
                    new ValidatedAddressInfo
                    {
                        line1 = Case(line1, textCase),
                        line2 = Case(line2, textCase),
                        line3 = Case(line3, textCase),
                        city = Case(row.City, textCase),
                        region = row.Region,
                        country = row.Country,
                        postalCode = postal,
                        latitude = row.Latitude,
                        longitude = row.Longitude
                    }
                }
            };
        }

        /// <summary>Trims and collapses spaces, then upper-cases or capitalises each word; never null.</summary>
        static string Case(string s, TextCase textCase)
        {
            s = string.Join(" ", (s ?? "").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries));
            return textCase == TextCase.Upper ? s.ToUpperInvariant()
                : CultureInfo.InvariantCulture.TextInfo.ToTitleCase(s.ToLowerInvariant());
        }

        static AddressResolutionModel Error(string summary, string details) => new AddressResolutionModel
        {
            validatedAddresses = new List<ValidatedAddressInfo>(),
            messages = new List<AvaTaxMessage> { new AvaTaxMessage { severity = "Error", summary = summary, details = details } }
        };
    }
}
