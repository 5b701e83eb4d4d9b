// Replacement for the CertCapture service (exemption certificates): the program that runs the server until it is ended.
using System;
using System.Threading;

namespace CertCapture
{
    /// <summary>
    /// CertCapture.exe [port] [user] [password] [clientId]; the defaults are those of the add-on's
    /// default settings row (50100, valrabex, valrabex, VALRABEX).
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 50100;
            string user = args.Length > 1 ? args[1] : "valrabex";
            string password = args.Length > 2 ? args[2] : "valrabex";
            string clientId = args.Length > 3 ? args[3] : "VALRABEX";

            using (CertCaptureServer server = CertCaptureServer.Start(port, user, password, clientId))
            {
                Console.WriteLine("CertCapture replacement listening on " + server.BaseUri);
                new ManualResetEvent(false).WaitOne();
            }
        }
    }
}
