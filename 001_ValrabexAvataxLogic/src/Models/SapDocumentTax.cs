/*
 * One tax line keyed by StcCode and StaCode. The constructor sets strings to empty and numbers to
 * zero, so an unfilled entry reads as an empty, zero-rate line.
 */
namespace Valrabex.AvataxLogic.Models
{
    public class SapDocumentTax
    {
        public string StcCode { get; set; }

        public string StaCode { get; set; }

        public int StaType { get; set; }
        
        public double ExtTaxRate { get; set; }

        public double ExtTaxSum { get; set; }

        public SapDocumentTax()
        {
            this.StcCode = "";
            this.StaCode = "";
            this.StaType = 0;
            this.ExtTaxRate = 0;
            this.ExtTaxSum = 0;
        }
    }
}
