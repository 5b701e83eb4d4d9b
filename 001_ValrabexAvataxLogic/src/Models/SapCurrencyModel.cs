/*
 * Pairs CurrCode with ISOCurrCod for one currency.
 */
namespace Valrabex.AvataxLogic.Models
{
    public class SapCurrencyModel
    {
        public string CurrCode { get; set; }

        public string ISOCurrCod { get; set; }
    }
}
