using System;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Valrabex.Tests
{
    /// <summary>
    /// A new company database on the PostgreSQL of this machine, built from the host schema, the
    /// add-on's own tables and the example's company data, as the README builds one.
    /// </summary>
    public static class CompanyDb
    {
        public static readonly string Root = FindRoot();

        private static string FindRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "Valrabex.sln")))
                dir = dir.Parent;
            return dir.FullName;
        }

        /// <summary>Creates the database and returns the connection string the ERP passes to the add-on.</summary>
        public static string Create(string name, params string[] extraSql)
        {
            Psql("postgres", "-c", "DROP DATABASE IF EXISTS \"" + name + "\" WITH (FORCE)");
            Psql("postgres", "-c", "CREATE DATABASE \"" + name + "\"");
            Psql(name, "-f", Path.Combine(Root, "stubs", "SAPbobsCOM", "schema.sql"),
                "-f", Path.Combine(Root, "001_ValrabexAvataxLogic", "src", "res", "db", "ValrabexTables.sql"),
                "-f", Path.Combine(Root, "examples", "HostRun", "company.sql"));
            foreach (string sql in extraSql)
                Psql(name, "-c", sql);
            return "Server=127.0.0.1;CompanyDB=" + name + ";DbUserName=valrabex;DbPassword=valrabex";
        }

        /// <summary>
        /// The ShipVia add-on on: its fields on orders and invoices, freight on invoices, and a return
        /// handling procedure that books a charge of 12.50 on freight 1 for each document.
        /// </summary>
        public static readonly string[] ShipVia =
        {
            "ALTER TABLE \"ORDR\" ADD \"U_LBSIFrtTrm\" varchar(10), ADD \"U_LBSIHndChg\" numeric(19,6)",
            "ALTER TABLE \"OINV\" ADD \"U_LBSIFrtTrm\" varchar(10), ADD \"U_LBSIHndChg\" numeric(19,6)",
            "UPDATE \"@VALRABEX_ATX_SETT\" SET \"U_LbsiShVia\" = 'Y'",
            "INSERT INTO \"@LBSIS_PARAMS\" VALUES ('1', '1', 'Y', 'N', 'INV')",
            "CREATE OR REPLACE PROCEDURE \"LBSIS_RETURN_HANDLING\"(p_docnum integer, p_objtype varchar, p_key integer) LANGUAGE plpgsql AS $$ BEGIN "
                + "INSERT INTO \"@LBSIS_EXPCHG\" VALUES (p_key || '-' || p_docnum, '', p_key, '1', 12.5); END $$"
        };

        public static void Psql(string db, params string[] args)
        {
            var psi = new ProcessStartInfo("psql", "-q -v ON_ERROR_STOP=1 -h 127.0.0.1 -U valrabex -d " + db + " " + string.Join(" ", Array.ConvertAll(args, a => "\"" + a.Replace("\"", "\\\"") + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true
            };
            psi.EnvironmentVariables["PGPASSWORD"] = "valrabex";
            using (var p = Process.Start(psi))
            {
                string err = p.StandardError.ReadToEnd();
                p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0)
                    throw new Exception("psql failed: " + err);
            }
        }
    }
}
