/*
 * Pairs an expense code with the charge amount for it.
 */
namespace Valrabex.AvataxLogic.Models
{
    public class ShipViaExpenseChargeModel
    {
        public string ExpenseCode { get; set; }

        public double ExpenseCharge { get; set; }
    }
}
