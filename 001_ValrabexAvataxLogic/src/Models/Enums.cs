/*
 * Groups the enums used by the models as nested types, reached as Enums.Name. None sets explicit
 * values, so each member's number is its position from zero, e.g. Draft is 8 and DIServer is 1.
 */
namespace Valrabex.AvataxLogic.Models
{
    public class Enums
    {
        public enum SapDocType
        {
            SalesOrder,
            Delivery,
            Returns,
            ARInvoice,
            ARReserveInvoice,
            Quotation,
            ARCreditMemo,
            ARDownPayment,
            Draft
        }

        public enum DocDateModeType
        {
            UserInput,
            Today,
            BaseDocValue
        }

        /// <summary>
        /// Adds three terms-based options to the modes of DocDateModeType. It shares member names
        /// with that enum but is a separate type.
        /// </summary>
        public enum DocDueDateModeType
        {
            UserInput,
            Today,
            TodayPlusTerms,
            BaseDocDatePlusTerms,
            TargetDocDatePlusTerms
        }

        public enum CompanyLocalization
        {
            US,
            EUROPE,
            UNSUPPORTED
        }

        public enum RetailDeliveryFeeModeType
        {
            Inactive,
            Prompt,
            UDF,
            Automatic
        }

        public enum AppSapInterface
        {
            ServiceLayer,
            DIServer
        }
    }
}
