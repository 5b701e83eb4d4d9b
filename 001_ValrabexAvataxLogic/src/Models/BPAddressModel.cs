/*
 * Holds one business partner bill-to or ship-to address with exemption data and coordinates, and
 * converts it into an AvaTax AddressLocationInfo. The conversion copies street, city, state,
 * country and zip code, and adds coordinates only under the condition checked below.
 */
using Avalara.AvaTax.RestClient;
using System;

namespace Valrabex.AvataxLogic.Models
{
    public class BPAddressModel
    {
        public enum AddressTypeEnum { BillTo, ShipTo};

        public AddressTypeEnum AddressType { get; set; }

        public string AddressName { get; set; }
        public string Street { get; set; }
        public string StreetNo { get; set; }
        public string Block { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string County { get; set; }
        public string Country { get; set; }
        public string ZipCode { get; set; }
        public string ExemptionNo { get; set; }
        public string EntityUse { get; set; }
        public bool Exempt { get; set; }
        
        public decimal Latitude { get; set; }
        public decimal Longitude { get; set; } 

        public AddressLocationInfo GetAsAddressLocationInfo()
        {
            AddressLocationInfo addressLocationInfo = new AddressLocationInfo();
            try
            {
                addressLocationInfo.line1 = this.Street;
                addressLocationInfo.city = this.City;
                addressLocationInfo.region = this.State;                
                addressLocationInfo.country = this.Country;
                addressLocationInfo.postalCode = this.ZipCode;

                // Coordinates go out when the global setting asks for them in every transaction,
                // or as a fallback when both street and zip code are empty, e.g. a blank street
                // and zip with the setting off.
                if (AvataxSettings.SendGeoCoordinatesInAllTrx || (string.IsNullOrEmpty(addressLocationInfo.line1) && string.IsNullOrEmpty(addressLocationInfo.postalCode)))
                {
                    // A zero in either value counts as unset, so a point exactly on the equator or
                    // prime meridian is never sent.
                    if (Latitude != 0 && Longitude != 0)
                    {
                        addressLocationInfo.latitude = Latitude;
                        addressLocationInfo.longitude = Longitude;
                    }
                }

                return addressLocationInfo;
            }
            catch (Exception ex)
            {
                // After logging, the method returns the partly filled object instead of throwing.
                Globals.LogError(ex, true);
            }

            return addressLocationInfo;
        }
    }
}
