/*
 * Payment terms as a start point from StartFromEnum plus extra days and months; the enum's members
 * number 0 to 3.
 */
namespace Valrabex.AvataxLogic.Models
{
    public class PaymentTermsModel
    {
        public enum StartFromEnum
        {
            SameDate,
            MonthBeginning,
            MidMonth,
            MonthEnd
        }

        public PaymentTermsModel.StartFromEnum StartFrom { get; set; }

        public int ExtraDays { get; set; }

        public int ExtraMonths { get; set; }
    }
}
