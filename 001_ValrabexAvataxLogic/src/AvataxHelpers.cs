/*
 * Finds the invoice message a transaction line should carry when European VAT handling is on,
 * falling back to an empty string whenever no message applies or lookup fails.
 */
using Avalara.AvaTax.RestClient;
using System;
using System.Linq;

namespace Valrabex.AvataxLogic
{
    /// <summary>
    /// Static helper methods for the Avatax logic layer.
    /// </summary>
    public static class AvataxHelpers
    {
        #region "IMaterial Logic"

        #region "Europe VAT Logic Methods"

        /// <summary>
        /// Returns the VAT Europe invoice message for the given line number if VAT Europe is enabled.
        /// </summary>
        public static string ReponseGetInvoiceMessage(TransactionModel trx, string lineNo)
        {
            try
            {
                // With European VAT off, every line gets an empty message, whatever the
                // transaction holds.
                if (AvataxSettings.VATEuropeEnabled == false)
                    return "";

                if (trx.invoiceMessages == null)
                    return "";

                if (AvataxSettings.UseInvoiceMessageFromAdvancedRules == true)
                {
                    // A message whose first line number is null is tied to no specific line, so
                    // with this setting on it takes precedence over any line-specific match.
                    var oMsgs = trx.invoiceMessages.Where(x => x.lineNumbers.Count() > 0 && x.lineNumbers[0] == null);
                    if (oMsgs.Count() > 0)
                    {
                        return oMsgs.FirstOrDefault().content;
                    }
                }

                // Matching compares strings exactly: lineNo "3" matches lineNumbers ["1","3"]; if
                // several messages match, the first one wins.
                var o = trx.invoiceMessages.Where(x => x.lineNumbers.Contains(lineNo.ToString()));
                if (o.Count() > 0)
                {
                    return o.FirstOrDefault().content;
                }
                else
                {
                    return "";
                }
            }
            catch (Exception EX)
            {
                // Any exception, such as a null lineNo, is logged and yields an empty message
                // rather than reaching the caller.
                Globals.LogError(EX, true);
                return "";
            }
        }
        #endregion

        #endregion
    }
}
