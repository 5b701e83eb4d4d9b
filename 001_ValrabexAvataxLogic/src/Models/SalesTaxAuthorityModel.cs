/*
 * Sales tax authority entry: code, name, and a numeric Type with its display name TypeName.
 */
using System;

namespace Valrabex.AvataxLogic.Models
{
    public class SalesTaxAuthorityModel
    {
        public string Code { get; set; }

        public string Name { get; set; }

        public int Type { get; set; }

        public string TypeName { get; set; }
    }
}
