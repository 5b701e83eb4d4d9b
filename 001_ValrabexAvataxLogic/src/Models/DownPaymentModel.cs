/*
 * Down payment totals; PaymentTotal is computed on each read, e.g. DocTotal 500 and DpmAppl 200
 * give 300.
 */
namespace Valrabex.AvataxLogic.Models
{
    public class DownPaymentModel
    {
        public int DocEntry { get; set; }

        public double DocTotal { get; set; }

        public double DpmAppl { get; set; }

        public double PaymentTotal { get { return this.DocTotal - this.DpmAppl; } }
    }
}
