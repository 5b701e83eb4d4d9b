/*
 * Item tax data that keeps the item's own TaxCode apart from its item group's tax code.
 */
namespace Valrabex.AvataxLogic.Models
{
    public class ItemModel
    {
        public string ItemCode { get; set; }

        public bool VatLiable { get; set; }

        public string TaxCode { get; set; }

        public string ItemGroupTaxCode { get; set; }
    }
}
