/*
 * Links one SapAddress to a document by its DocEntry and DocType.
 */
namespace Valrabex.AvataxLogic.Models
{
    public class DocShipToAddressModel
    {
        public int DocEntry { get; set; }

        public int DocType { get; set; }

        public SapAddress Address { get; set; }
    }
}
