/*
 * Sales tax code with its name and list of authorities in STA, which starts null.
 */
using System.Collections.Generic;

namespace Valrabex.AvataxLogic.Models
{
    public class SalesTaxModel
    {
        public string Code { get; set; }

        public string Name { get; set; }

        public List<SalesTaxAuthorityModel> STA { get; set; }
    }
}
