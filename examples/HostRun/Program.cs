using SAPbouiCOM;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace HostRun
{
    /// <summary>
    /// Plays the ERP client: starts the add-on in process through its real start, then performs a
    /// script of host actions, one per line, through the UI stand-in's host side and prints what
    /// happened. Usage: HostRun.exe "Server=...;CompanyDB=...;DbUserName=...;DbPassword=..." script.txt
    /// Lines: open FORMTYPE [DOCENTRY] | draft DOCENTRY | set ITEM VALUE | line ROW COL=VALUE ... |
    /// choose ITEM CFL CARDCODE | click ITEM | menu UID | answer BUTTON | show ITEM ... |
    /// udf (act on the user-fields side form) | back (act on the document form again) |
    /// query SQL | appevent shutdown | # comment. Actions go to the active form unless udf/back chose one.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            Application app = Valrabex.AvataxAddon.Program.Start(args[0]);
            Host host = app.Host;
            int seen = Print(app, 0);
            Form chosen = null, main = null;
            foreach (string raw in File.ReadAllLines(args[1]))
            {
                string line = raw.Trim();
                if (line == "" || line.StartsWith("#")) continue;
                Console.WriteLine("> " + line);
                string[] w = line.Split(new[] { ' ' }, 2);
                string rest = w.Length > 1 ? w[1] : "";
                string[] p = rest.Split(' ');
                try
                {
                    Func<Form> form = () => chosen ?? app.Forms.ActiveForm;
                    switch (w[0])
                    {
                        case "open": chosen = null; host.OpenForm(p[0], p.Length > 1 ? int.Parse(p[1]) : 0); break;
                        case "draft": chosen = null; host.OpenDraft(int.Parse(p[0])); break;
                        case "udf": main = form(); chosen = host.OpenUserFieldsForm(main); break;
                        case "back": chosen = main; break;
                        case "set": host.SetValue(form(), p[0], rest.Substring(p[0].Length + 1)); break;
                        case "line":
                            host.FillRow(form(), "38", int.Parse(p[0]),
                                p.Skip(1).Select(c => c.Split('=')).Select(c => new KeyValuePair<string, string>(c[0], c[1])));
                            break;
                        case "choose": host.ChooseFromList(form(), p[0], p[1], p[2]); break;
                        case "click": host.Click(form(), p[0]); break;
                        case "menu": host.ClickMenu(p[0]); break;
                        case "answer": host.QueueMessageBoxAnswer(int.Parse(p[0])); break;
                        case "show":
                            foreach (string item in p)
                                Console.WriteLine("  " + item + " = " + host.GetValue(form(), item));
                            break;
                        case "query": Query(app, rest); break;
                        case "appevent": host.RaiseAppEvent(BoAppEventTypes.aet_ShutDown); break;
                        default: Console.WriteLine("  unknown action"); break;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("  failed: " + ex.Message);
                }
                seen = Print(app, seen);
            }
        }

        private static int Print(Application app, int seen)
        {
            var messages = app.StatusBar.Messages;
            for (int i = seen; i < messages.Count; i++)
                Console.WriteLine("  status " + messages[i]);
            return messages.Count;
        }

        private static void Query(Application app, string sql)
        {
            var company = (SAPbobsCOM.Company)app.Company.GetDICompany();
            var rs = (SAPbobsCOM.Recordset)company.GetBusinessObject(SAPbobsCOM.BoObjectTypes.BoRecordset);
            rs.DoQuery(sql);
            while (!rs.EoF)
            {
                var cells = new List<string>();
                for (int i = 0; i < rs.Fields.Count; i++)
                    cells.Add(Convert.ToString(rs.Fields.Item(i).Value));
                Console.WriteLine("  " + string.Join(" | ", cells));
                rs.MoveNext();
            }
        }
    }
}
