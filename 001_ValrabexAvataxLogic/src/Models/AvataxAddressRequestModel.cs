/*
 * Address request with seven text fields and a TextCase. Both constructors pick Upper when
 * AvataxSettings.CapitalsInAddVal is true and Mixed otherwise, reading the setting once at
 * construction.
 */
using Avalara.AvaTax.RestClient;

namespace Valrabex.AvataxLogic.Models
{
    public class AvataxAddressRequestModel
    {
        public string Line1 { get; set; }

        public string Line2 { get; set; }

        public string Line3 { get; set; }

        public string City { get; set; }

        public string Region { get; set; }

        public string PostalCode { get; set; }

        public string Country { get; set; }

        public TextCase TextCase { get; set; }

        public AvataxAddressRequestModel()
        {
            this.TextCase = AvataxSettings.CapitalsInAddVal ? TextCase.Upper : TextCase.Mixed;
        }

        /// <summary>
        /// Copies the lines, city, region, postal code and country from an AddressLocationInfo. A
        /// null address throws on the first read.
        /// </summary>
        public AvataxAddressRequestModel(AddressLocationInfo address)
        {
            this.Line1 = address.line1;
            this.Line2 = address.line2;
            this.Line3 = address.line3;
            this.City = address.city;
            this.Region = address.region;
            this.PostalCode = address.postalCode;
            this.Country = address.country;
            this.TextCase = AvataxSettings.CapitalsInAddVal ? TextCase.Upper : TextCase.Mixed;
        }
    }
}
