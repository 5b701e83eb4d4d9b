/*
 * Builds an authenticated AvaTax REST client from the stored connection settings, then uses it to
 * check the credentials or to list companies. Each public method returns a FunctionResult. On
 * success it carries the client, a message or the company list, and on failure a message or the
 * exception. Ping and GetCompanies first call AvataxClientGet and hand back its result unchanged
 * if it failed, so a settings error surfaces before any network call.
 */
using Valrabex.Common;
using Avalara.AvaTax.RestClient;
using System;
using System.Linq;
using Valrabex.AvataxLogic.Models;


namespace Valrabex.AvataxLogic
{
    public class AvataxCommon
    {
        public static FunctionResult AvataxClientGet()
        {
            var fr = new FunctionResult();
            try
            {
                // The client identifies itself with the executing assembly's version and the
                // machine name, and its target environment comes from the settings.
                var client = new AvaTaxClient("YOUR_AVATAX_APP_ID", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(), Environment.MachineName, AvataxSettings.AvataxEnvironment);
                // ByUser mode authenticates with user name and password, and any other mode uses
                // account number plus license code.
                if (AvataxSettings.AvataxSecurityMode == AvataxSettings.AvataxSecurityModeType.ByUser)
                {
                    if (string.IsNullOrEmpty(AvataxSettings.AccountUserName))
                    { fr.SetFailed("Avatax Account UserName is empty. Complete it from Avatax connection settings"); return fr; }
                    else if (string.IsNullOrEmpty(AvataxSettings.AccountPss))
                    { fr.SetFailed("Avatax Account Password is empty. Complete it from Avatax connection settings"); return fr; }
                    else
                        client.WithSecurity(AvataxSettings.AccountUserName, AvataxSettings.AccountPss);
                }
                else
                {
                    // The account number must parse as an int, so "12345" passes while "" or "12a"
                    // fails before the license code is checked.
                    if (!int.TryParse(AvataxSettings.AccountNumber, out int accountNumber))
                    { fr.SetFailed("Avatax Account Number is invalid. Check the Avatax connection settings"); return fr; }
                    else if (string.IsNullOrEmpty(AvataxSettings.AccountLicenseCode))
                    { fr.SetFailed("Avatax Account License Code is empty. Complete it from Avatax connection settings"); return fr; }
                    else
                        client.WithSecurity(accountNumber, AvataxSettings.AccountLicenseCode);
                }
                // Callers read the client back by casting returnObject to AvaTaxClient.
                fr.SetSucceed(client);
                return fr;
            }
            catch (Exception ex)
            {
                ex.LogError(throwException: true);
                fr.SetFailed(ex);
                return fr;
            }
        }

        public static FunctionResult Ping()
        {
            var fr = new FunctionResult();
            try
            {
                fr = AvataxClientGet();
                if (!fr.succeed) return fr;
                var client = (AvaTaxClient)fr.returnObject;
                var ping = client.Ping();
                // authenticated is compared with true, so a null value counts as failure.
                if (ping.authenticated == true)
                    fr.SetSucceed($"Success. Connection settings are ok");
                else
                    fr.SetFailed($"Error. Credentials no authenticated");
                return fr;
            }
            catch (Exception ex)
            {
                ex.LogError(throwException: true);
                fr.SetFailed(ex);
                return fr;
            }
        }

        public static FunctionResult GetCompanies()
        {
            var fr = new FunctionResult();
            try
            {
                fr = AvataxClientGet();
                if (!fr.succeed) return fr;
                var client = (AvaTaxClient)fr.returnObject;
                // Empty filter and include with top and skip of 0, sorted by name ascending.
                var response = client.QueryCompanies("", "", 0, 0, "name ASC");
                var companies = response.value;

                fr.SetSucceed(companies);
                return fr;
            }
            catch (AvaTaxError at)
            {
                // The service's own error message is logged and becomes the failure message.
                at.error.error.message.LogError(at);
                fr.SetFailed(at.error.error.message);
                return fr;
            }
            catch (Exception ex)
            {
                ex.LogError(throwException: true);
                fr.SetFailed(ex);
                return fr;
            }
        }
    }
}
