/*
 * Groups SapAddress entries under a document's DocEntry and ObjType; the constructor starts the
 * list empty rather than null.
 */
namespace Valrabex.AvataxLogic.Models
{
    using System.Collections.Generic;

    public class DocumentSapAddressesModel
    {
        public int DocEntry { get; set; }

        public int ObjType { get; set; }

        public List<SapAddress> Addresses { get; set; }

        public DocumentSapAddressesModel()
        {
			this.Addresses = new List<SapAddress>();
        }
    }
}
