/*
 * Carries one address validation case: its row, the request sent, the resolution returned, the
 * owning partner and address, and separate success flags and messages for validation and update.
 */
using Avalara.AvaTax.RestClient;

namespace Valrabex.AvataxLogic.Models
{
    public class AddressValidationModel
    {
        public int row { get; set; }

        public AvataxAddressRequestModel req { get; set; }

        public AddressResolutionModel resp { get; set; }

        public string cardCode { get; set; }

        public string addressCode { get; set; }

        public string addressType { get; set; }

        public bool validationSucceed { get; set; }
        
        public bool updateSucceed { get; set; }

        public string validationMessage { get; set; }

        public string updateMessage { get; set; }
    }
}
