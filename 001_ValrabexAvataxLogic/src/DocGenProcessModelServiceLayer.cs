/*
 * Service Layer version of the process model. It adds a form and its DataTable so that each source
 * document's outcome can be written back into its grid row.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using SAPbouiCOM;

namespace Valrabex.AvataxLogic
{
    public class DocGenProcessModelServiceLayer : DocGenProcessBaseModel
    {
        public List<DocGenBaseDocModelServiceLayer> BaseDocs { get; set; }

        public DocGenProcessModelServiceLayer()
        {
            BaseDocs = new List<DocGenBaseDocModelServiceLayer>();
            ProcessedDocs = new List<int>();
            CloseBaseDocs = true;
        }

        public bool HasUnprocessedDocuments
        {
            get { return BaseDocs.Count(x => x.Processed == false) > 0; }
        }

        public void SetProcessResult(bool result, string msg)
        {
            foreach (int i in ProcessedDocs)
            {
                BaseDocs[i].ProcessMessage = msg;
                BaseDocs[i].ProcessSucceed = result;
            }
        }

        public Form form { get; set; }
        public DataTable dt { get; set; }

        public void SetRowResult(DocGenBaseDocModelServiceLayer baseDoc)
        {
            // form and dt must be set, and baseDoc.Row must be a valid row of dt. Freezing the
            // form keeps it from redrawing until all the columns are written.
            form.Freeze(true);
            if (baseDoc.ProcessSucceed)
            {
                dt.SetValue("Result", baseDoc.Row, "Success");
                dt.SetValue("Created", baseDoc.Row, baseDoc.TargetDocEntry);
                dt.SetValue("TargetDocNo", baseDoc.Row, baseDoc.TargetDocNo);
                // A success with no post message is still reported, stating that the document was
                // created but not posted.
                if (string.IsNullOrEmpty(baseDoc.ProcessPostMessage))
                    dt.SetValue("Message", baseDoc.Row, "Created, did not attempt to Post");
                else
                    dt.SetValue("Message", baseDoc.Row, baseDoc.ProcessPostMessage);
            }
            else
            {
                // On failure only Result and Message are written, so Created and TargetDocNo keep
                // whatever the row already held.
                dt.SetValue("Result", baseDoc.Row, "Failed");
                dt.SetValue("Message", baseDoc.Row, baseDoc.ProcessMessage);
            }
            form.Freeze(false);
        }
    }
}
