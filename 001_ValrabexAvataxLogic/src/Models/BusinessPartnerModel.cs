/*
 * Business partner data with identity, tax, contact and default address fields, plus a SapAddress
 * list and a string dictionary of UDFs.
 */
namespace Valrabex.AvataxLogic.Models
{
    using Newtonsoft.Json;
    using System.Collections.Generic;

    public class BusinessPartnerModel
    {
        public string CardCode { get; set; }

        public string CardName { get; set; }

        public string FatherCard { get; set; }

        public bool VatLiable { get; set; }

        public string ExemptNum { get; set; }

        public string Email { get; set; }

        public string Address { get; set; }

        public string Address2 { get; set; }

        public string BillToDef { get; set; }

        public string ShipToDef { get; set; }

        public string VATId { get; set; }

        public List<SapAddress> BPAddresses { get; set; }

        public Dictionary<string, string> UDFs { get; set; }

        /// <summary>
        /// Starts both collections empty so callers can add addresses and UDF values without null
        /// checks; the string fields stay null.
        /// </summary>
        public BusinessPartnerModel()
        {
            this.BPAddresses = new List<SapAddress>();
            this.UDFs = new Dictionary<string, string>();
        }
    }
}
