/*
 * Document total and applied down payment, plus base line references; BaseLines starts null until
 * assigned.
 */
using System.Collections.Generic;

namespace Valrabex.AvataxLogic.Models
{
    public class SapDocumentInfo
    {
        public double DocumentTotal { get; set; }

        public double DownPaymentApplied { get; set; }

        public List<SapDocumentBaseLine> BaseLines { get; set; }
    }
}
