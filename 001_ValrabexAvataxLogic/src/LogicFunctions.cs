/*
 * Holds the add-on's shared process-wide state and its logging and status-bar helpers.
 * Globals.Init takes a connected DI API company and stores it. It picks the HANA or SQL query
 * resource file from the server type and maps the company's localization code to a
 * CompanyLocalization value. It then caches the separators and currencies from the admin info.
 * Most other static members read SBOCompany and SBOApplication, and every status-bar call is
 * skipped while SBOApplication is null, so the same helpers still log without a UI.
 */
using log4net;
using Newtonsoft.Json;
using SAPbobsCOM;
using SAPbouiCOM;
using System;
using System.Configuration;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Resources;
using System.Runtime.InteropServices;
using System.Windows.Forms.VisualStyles;
using System.Xml;
using Resources = Valrabex.AvataxLogic.Properties.Resources;

namespace Valrabex.AvataxLogic
{
    public static class Error
    {
        public static readonly ILog Logger = log4net.LogManager.GetLogger(typeof(Error));

        /// <summary>
        /// Logs only when the debugLogs app setting equals "true" in any letter case; a missing key
        /// becomes "" and nothing is written.
        /// </summary>
        public static void DebugLog(string str)
        {
            if ((ConfigurationManager.AppSettings["debugLogs"] ?? "").ToString().ToLower() == "true")
                Logger.Info(str);
        }
    }

    public static class Globals
    {
        public static SAPbobsCOM.Company SBOCompany = null;
		public static SAPbouiCOM.Application SBOApplication = null;
        
        public static System.Resources.ResourceManager dbRes = null;
        /// <summary>
        /// Unlike dbRes, this resource set does not depend on the database type, so it is created
        /// eagerly.
        /// </summary>
        public static System.Resources.ResourceManager dbResSL = new System.Resources.ResourceManager("Valrabex.AvataxLogic.res.db.ServiceLayer", typeof(Globals).Assembly);
        public static Valrabex.ServiceLayer.Models.SessionData serviceLayerSession = null;
        public static string SAPCompanyDB = null;
        public static string SapDecimalSeparator;
        public static string SapThousandsSeparator;
        public static string SapLocalCurrency;
		public static string SapSystemCurrency;
        /// <summary>
        /// Left unset when the localization lookup in Init fails, so it keeps the enum default of
        /// 0, which is US.
        /// </summary>
        public static CompanyLocalization SapCompanyLocalization;
        public static bool VisualCalculationBubbleEvent = true;
		public static bool EventsReport = false;
		public static string LastFormDataEventObjectKey = "";
		public static bool FreightWindowHide = false;
        public static SAPbouiCOM.Form FreightForm = null;
        public static bool ForeignCurrencyAvailable = false;
        public static System.Globalization.CultureInfo GlobalCulture = new System.Globalization.CultureInfo("en-US");
        public static bool DraftCreatingFlag = false;
        /// <summary>
        /// Coarse grouping of SAP localization codes, filled by SetLocalizationSettings.
        /// </summary>
        public enum CompanyLocalization
        {
            US,
            EUROPE,
            UNSUPPORTED
        };
        public const string userDsAutoCalculation = "atxAutoCal";

        public static void Init(SAPbobsCOM.Company company)
        {
            try
            {
                Globals.SBOCompany = company;
                Globals.SAPCompanyDB = company.CompanyDB;
                Error.Logger.Info(string.Format("Init Only SAP Company. Version {0}", Globals.SBOCompany.Version));

                Error.Logger.Info(string.Format("SAP Company version {0}", Globals.SBOCompany.Version));
                Error.Logger.Info(string.Format("Server {0}", Globals.SBOCompany.Server));
                Error.Logger.Info(string.Format("SLDServer {0}", Globals.SBOCompany.SLDServer));
                Error.Logger.Info(string.Format("LicenseServer {0}", Globals.SBOCompany.LicenseServer));
                Error.Logger.Info(string.Format("CompanyDB {0}", Globals.SBOCompany.CompanyDB));
                Error.Logger.Info(string.Format("DB Server Type {0}", Globals.SBOCompany.DbServerType.ToString()));
                Error.Logger.Info(string.Format("CompanyName {0}", Globals.SBOCompany.CompanyName));
                Error.Logger.Info(string.Format("UserName {0}", Globals.SBOCompany.UserName));
                Error.Logger.Info(string.Format("DbUserName {0}", Globals.SBOCompany.DbUserName));
                

                // Runs before the localization lookup so that dbRes already points at the matching
                // HANA or SQL resource set for the rest of Init.
                Globals.ChooseDBResourceFile();

                // On failure the localization is not changed, so the log line below reports the
                // default US rather than UNSUPPORTED.
                Valrabex.Common.FunctionResult result = Data.CompanyInfoLawsSet();
                if (result.succeed) 
                    SetLocalizationSettings(result.returnObject.ToString());
                Error.Logger.Info(string.Format("Localization is {0}", SapCompanyLocalization.ToString()));

                CompanyService cs = Globals.SBOCompany.GetCompanyService();
                AdminInfo adminInfo = cs.GetAdminInfo();
                Globals.SapDecimalSeparator = adminInfo.DecimalSeparator;
                Globals.SapThousandsSeparator = adminInfo.ThousandsSeparator;
                Globals.SapLocalCurrency = adminInfo.LocalCurrency;
                Globals.SapSystemCurrency = adminInfo.SystemCurrency;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex);
                // Any failure is logged and then rethrown, so a caller sees Init as failed rather
                // than half done.
                throw ex;
            }
        }

        /// <summary>
        /// Probes support by writing a foreign-currency tax field on a fresh order object, and
        /// reports true only if that write does not throw.
        /// </summary>
        private static bool ForeignCurrencyAvailableCheck()
        {
            bool result = false;
            Documents doc = null;
            try
            {
                doc = SBOCompany.GetBusinessObject(BoObjectTypes.oOrders) as Documents;
                //Sap with version (9.3.84) and DB (SQL 2017) doesn't have FC tax fields avalible so set jurisdiction with 
                //not existent field will throw exception
                doc.Lines.TaxJurisdictions.ExternalCalcTaxAmountFC = 1;
                result = true;
                return result;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                // The probe order object is released on both the success and failure paths.
                Globals.ReleaseObject(doc);
            }
        }

        /// <summary>
        /// The code is upper-cased and trimmed before matching, so " ca " becomes "CA" and maps to
        /// US. A null argument throws inside the try block, and that exception is logged and
        /// rethrown.
        /// </summary>
        private static void SetLocalizationSettings(string localization)
        {
            try
            {
                switch (localization.ToUpper().Trim())
                {
                    case "US":
                    case "CA":
                        SapCompanyLocalization = CompanyLocalization.US;
                        break;
                    case "AU":
                    case "DE":
                    case "ES":
                    case "GB":
                    case "CN":
                        SapCompanyLocalization = CompanyLocalization.EUROPE;
                        break;
                    default:
                        SapCompanyLocalization = CompanyLocalization.UNSUPPORTED;
                        break;
                }
            }
            catch (Exception e)
            {
                Globals.LogError(e);
                throw e;
            }
        }

        /// <summary>
        /// Any server type other than HANA, including every SQL Server variant, falls back to the
        /// SQL resource set. Returns false and shows a status-bar error instead of throwing.
        /// </summary>
        public static System.Boolean ChooseDBResourceFile()
        {
            try
            {
                BoDataServerTypes boDataServerTypes = SBOCompany.DbServerType;
                switch (boDataServerTypes)
                {
                    case BoDataServerTypes.dst_HANADB:
                        Globals.dbRes = new System.Resources.ResourceManager("Valrabex.AvataxLogic.res.db.HANA", typeof(Globals).Assembly);
                        break;
					default:
						Globals.dbRes = new System.Resources.ResourceManager("Valrabex.AvataxLogic.res.db.SQL", typeof(Globals).Assembly);
						break;
				}
                return true;
            }
            catch (Exception e)
            {
                Globals.LogError(e);
                if (Globals.SBOApplication != null)
                    Globals.SBOApplication.StatusBar.SetText("Error loading database resource file for [" + SBOCompany.DbServerType.ToString() + "]. Error " + e.Message, BoMessageTime.bmt_Medium, BoStatusBarMessageType.smt_Error);
                return false;
            }

        }

        /// <summary>
        /// A null argument returns at once, and non-COM objects skip the release step. A forced
        /// garbage collection then runs on every non-null call.
        /// </summary>
        public static void ReleaseObject(object obj)
        {
            if (obj == null)
                return;
            try
            {
                if (Marshal.IsComObject(obj))
                    Marshal.ReleaseComObject(obj);
            }
            catch (Exception ex)
            {
                Globals.LogError(ex);
            }
            obj = null;
            GC.Collect();
        }

        /// <summary>
        /// Writes the message and exception to the log; the status bar shows the message followed
        /// by the exception text, unless showStatusBar is false.
        /// </summary>
        public static void LogError(string msg, Exception ex, bool showStatusBar = true)
        {
            Error.Logger.Error(msg, ex);
            if (Globals.SBOApplication != null && showStatusBar)
                Globals.SBOApplication.StatusBar.SetText(msg + ". Exception. " + ex.Message, BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Error);
        }
        public static void LogError(string msg)
        {
            // Only the log copy is passed through SanitizeForLog, and a null result is replaced
            // with "". The status bar shows msg unchanged.
            Error.Logger.Error(Valrabex.Common.Log.SanitizeForLog(msg) ?? "");
            if (Globals.SBOApplication != null)
                Globals.SBOApplication.StatusBar.SetText(msg, BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Error);
        }
        public static void LogError(Exception ex, bool showStatusBar = true)
        {
            Error.Logger.Error("Error", ex);
            if (showStatusBar && Globals.SBOApplication != null)
                Globals.SBOApplication.StatusBar.SetText("Exception. " + ex.Message, BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Error);
        }

        public static void LogWarning(string msg, bool showStatusBar = true)
        {
            Error.Logger.Warn(msg);

            if (Globals.SBOApplication != null && showStatusBar)
                Globals.SBOApplication.StatusBar.SetText(msg, BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Warning);
        }

        public static void VisualError(string error)
        {
            if (Globals.SBOApplication != null)
                Globals.SBOApplication.StatusBar.SetText(error, BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Error);
        }

        public static void VisualSucceed(string msg)
        {
            if (Globals.SBOApplication != null)
                Globals.SBOApplication.StatusBar.SetText(msg, BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Success);
        }

        /// <summary>
        /// Reads the named entry from the project resources, parses it as XML and passes its
        /// OuterXml to LoadBatchActions. A missing entry or malformed XML is logged and not
        /// rethrown.
        /// </summary>
        public static void LoadXmlObject(string obj)
        {
            try
            {
                System.Xml.XmlDocument xmlDocument = new System.Xml.XmlDocument();
                xmlDocument.LoadXml(Resources.ResourceManager.GetObject(obj).ToString());
                String formXml = xmlDocument.OuterXml.ToString();
                Globals.SBOApplication.LoadBatchActions(ref formXml);
            }
            catch (System.Exception e)
            {
                Globals.LogError(e);
            }
        }
    }
}
