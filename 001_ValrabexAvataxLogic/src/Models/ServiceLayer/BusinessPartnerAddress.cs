/*
 * Plain data shapes for a business partner's code and its list of addresses, with no logic of
 * their own.
 */
using System.Collections.Generic;

namespace Valrabex.AvataxLogic.Models.ServiceLayer
{
    public class BusinessPartnerAddress
    {
        public string AddressName { get; set; }
        public string TaxCode { get; set; }
        public string AddressType { get; set; }
        public string BPCode { get; set; }
        public int RowNum { get; set; }
        public string Street { get; set; }
        public string ZipCode { get; set; }
        public string City { get; set; }
        public string County { get; set; }
        public string State { get; set; }
        public string Country { get; set; }
        /// <summary>
        /// These U_ properties hold their values as strings, so any numeric or date parsing is left
        /// to code that reads these objects.
        /// </summary>
        public string U_VALRABEX_LAT { get; set; }
        public string U_VALRABEX_LON { get; set; }
        public string U_VALRABEX_VALDATE { get; set; }
        public string U_VALRABEX_ENTITYCODE { get; set; }
    }
    public class BusinessPartner
    {
        public string CardCode { get; set; }
        public List<BusinessPartnerAddress> BPAddresses { get; set; }
    }
}
