// The Avatax Event Service: one headless pass that commits to AvaTax the documents whose tax was calculated but not yet committed.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using SAPbobsCOM;
using Valrabex.AvataxLogic;
using Valrabex.AvataxLogic.Models;
using Valrabex.Common;

namespace Rentevio.AvataxEventService
{
    /// <summary>
    /// One pass of the Avatax Event Service, without the UI. It uses the DI company a host has
    /// already set in Globals.SBOCompany, or else connects its own from the App.config (Server,
    /// CompanyDB, DbUserName, DbPassword) and runs Globals.Init. In ExternalTax mode it then does
    /// what the add-on does after a document is added (SAPFormEvents.FormDataEventExternal):
    /// it commits to AvaTax every A/R invoice, credit memo and, with PostARDP, down payment that
    /// has records in the add-on's log (VALRABEX_ATX_LOG) but no committed one. One entry per
    /// document and a summary go to the EventLog it is given.
    /// </summary>
    public class ProcessMessages
    {
        private readonly EventLog eventLog;

        public ProcessMessages(EventLog eventLog)
        {
            this.eventLog = eventLog;
        }

        public void Process()
        {
            try
            {
                if (Globals.SBOCompany == null)
                    Connect();
                FunctionResult fr = AvataxSettings.Load();
                if (!fr.succeed)
                {
                    Write("Avatax settings could not be loaded: " + fr.error, EventLogEntryType.Error);
                    return;
                }
                // Commits after the add happen only in ExternalTax mode; with "post as uncommitted"
                // the commit call itself posts uncommitted, so there is nothing to commit.
                if (AvataxSettings.AvataxMode != AvataxSettings.AvataxModeType.ExternalTax ||
                    (AvataxSettings.PostAsCommittedOrUncommitted ?? "").Trim().ToUpper() == "U")
                {
                    Write("Nothing to commit: the add-on is not in ExternalTax mode or posts documents uncommitted.", EventLogEntryType.Information);
                    return;
                }

                int committed = 0, failed = 0, skipped = 0;
                foreach (var (type, code) in Pending())
                {
                    bool cancel = code.StartsWith("C");
                    int docEntry = DocEntryOf(type, cancel ? code.Substring(1) : code);
                    if (docEntry <= 0)
                    {
                        // A code whose number no calculated document of this type has: left as it is.
                        Error.Logger.Info($"Avatax Event Service: no calculated {Data.SapGetDocTypeStr(type)} has the number of log code {code}");
                        skipped++;
                        continue;
                    }
                    string what = $"{Data.SapGetDocTypeStr(type)} {code} (DocEntry {docEntry})";
                    fr = TaxBiz.CalculateAndSaveTax(docEntry, type, true, cancel, false, false, false, false, "", true, true);
                    if (!fr.succeed)
                    {
                        Write($"{what}: commit to Avalara failed. {fr.error}", EventLogEntryType.Error);
                        failed++;
                    }
                    else if (fr.returnObject is TaxCalculationModel tcm)
                    {
                        Write($"{what} committed to Avalara. Total tax: {tcm.Response.totalTax}", EventLogEntryType.Information);
                        committed++;
                    }
                    else
                    {
                        Write($"{what} not committed: {fr.returnObject}", EventLogEntryType.Information);
                        skipped++;
                    }
                }
                Write($"Avatax Event Service pass done: {committed} committed, {failed} failed, {skipped} skipped.",
                    failed > 0 ? EventLogEntryType.Warning : EventLogEntryType.Information);
            }
            catch (Exception ex)
            {
                Error.Logger.Error("Avatax Event Service", ex);
                Write("Avatax Event Service stopped: " + ex.Message, EventLogEntryType.Error);
            }
        }

        /// <summary>Connects the DI company named in the App.config and starts the logic without the UI.</summary>
        private static void Connect()
        {
            log4net.Config.XmlConfigurator.Configure();
            var company = new Company
            {
                Server = Setting("Server"),
                CompanyDB = Setting("CompanyDB"),
                DbUserName = Setting("DbUserName"),
                DbPassword = Setting("DbPassword")
            };
            Globals.Init(company);
        }

        private static string Setting(string key)
        {
            string value = ConfigurationManager.AppSettings[key];
            if (string.IsNullOrEmpty(value))
                throw new ConfigurationErrorsException($"The App.config has no appSettings value '{key}'");
            return value;
        }

        /// <summary>
        /// The documents (type, AvaTax code) of the log, in log order, that have records but no
        /// committed one. U_Commit follows the commit mode ('1' unless "post as uncommitted"),
        /// also on a calculation, so a committed record is one with U_Commit '1' of an invoice
        /// type (SalesInvoice, ReturnInvoice); a calculation is logged as SalesOrder/ReturnOrder.
        /// The DI API writes U_SAPDoc as the object number ("13"), the Service Layer route as its
        /// name ("oInvoices").
        /// </summary>
        private static List<(BoObjectTypes, string)> Pending()
        {
            var order = new List<(BoObjectTypes, string)>();
            var seen = new HashSet<(BoObjectTypes, string)>();
            var committed = new HashSet<(BoObjectTypes, string)>();
            var rs = (Recordset)Globals.SBOCompany.GetBusinessObject(BoObjectTypes.BoRecordset);
            rs.DoQuery(Globals.dbRes.GetString("ValrabexAtxLogDocumentsGet"));
            while (!rs.EoF)
            {
                BoObjectTypes type = TypeOf(rs.Fields.Item("U_SAPDoc").Value.ToString().Trim());
                var doc = (type, rs.Fields.Item("U_DocCode").Value.ToString().Trim());
                if (rs.Fields.Item("U_Commit").Value.ToString().Trim() == "1" && rs.Fields.Item("U_DocType").Value.ToString().Trim().EndsWith("Invoice"))
                    committed.Add(doc);
                else if (seen.Add(doc) && (type != BoObjectTypes.oDownPayments || AvataxSettings.PostARDP))
                    order.Add(doc);
                rs.MoveNext();
            }
            return order.FindAll(d => !committed.Contains(d));
        }

        private static BoObjectTypes TypeOf(string sapDoc)
        {
            switch (sapDoc)
            {
                case "14": case "oCreditNotes": return BoObjectTypes.oCreditNotes;
                case "203": case "oDownPayments": return BoObjectTypes.oDownPayments;
                default: return BoObjectTypes.oInvoices;
            }
        }

        /// <summary>
        /// The DocEntry of the document whose number the code holds (TaxBiz builds the code from
        /// DocNum, down payments with the prefix "DP") and whose tax the add-on calculated
        /// (U_VALRABEX_ATCAL 'Y'; a draft's code is its own DocNum), 0 when there is none or the
        /// code is not such a number.
        /// </summary>
        private static int DocEntryOf(BoObjectTypes type, string code)
        {
            string table = type == BoObjectTypes.oCreditNotes ? "ORIN" : type == BoObjectTypes.oDownPayments ? "ODPI" : "OINV";
            if (type == BoObjectTypes.oDownPayments)
            {
                if (!code.StartsWith("DP")) return 0;
                code = code.Substring(2);
            }
            if (!int.TryParse(code, NumberStyles.None, CultureInfo.InvariantCulture, out int docNum))
                return 0;
            var rs = (Recordset)Globals.SBOCompany.GetBusinessObject(BoObjectTypes.BoRecordset);
            rs.DoQuery(string.Format(Globals.dbRes.GetString("DocEntryGetCalculated"), table, docNum.ToString(CultureInfo.InvariantCulture)));
            return rs.RecordCount == 1 ? Convert.ToInt32(rs.Fields.Item("DocEntry").Value) : 0;
        }

        /// <summary>Writes an entry; a log that cannot be written only goes to the log file.</summary>
        private void Write(string message, EventLogEntryType type)
        {
            try
            {
                eventLog.WriteEntry(message, type);
            }
            catch (Exception ex)
            {
                Error.Logger.Error("EventLog entry not written: " + message, ex);
            }
        }
    }
}
