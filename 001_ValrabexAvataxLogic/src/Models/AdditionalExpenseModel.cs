/*
 * Plain data holder for an additional expense: code, name, tax code and five OcrCode slots, with
 * no defaults, so every property starts null.
 */
namespace Valrabex.AvataxLogic.Models
{
    public class AdditionalExpenseModel
    {
        public string ExpnsCode { get; set; }

        public string ExpnsName { get; set; }

        public string TaxCode { get; set; }

        public string OcrCode { get; set; }
        public string OcrCode2 { get; set; }
        public string OcrCode3 { get; set; }
        public string OcrCode4 { get; set; }
        public string OcrCode5 { get; set; }
    }
}
