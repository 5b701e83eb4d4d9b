/*
 * Holds an AvaTax transaction request and response, Succeed and Calculated flags that start false,
 * and a Result string.
 */
using Avalara.AvaTax.RestClient;

namespace Valrabex.AvataxLogic.Models
{
    public class TaxCalculationModel
    {
        public CreateTransactionModel Request { get; set; }
        public TransactionModel Response { get; set; }
        public bool Succeed = false;
        public bool Calculated = false;
        public string Result;
    }
}
