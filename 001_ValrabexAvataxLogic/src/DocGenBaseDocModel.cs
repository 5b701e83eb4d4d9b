/*
 * Loads a source document through the DI API for the COM-based generation path, recording either
 * success or the company's last error description.
 */
using System;
using SAPbobsCOM;

namespace Valrabex.AvataxLogic
{
    public class DocGenBaseDocModel : DocGenBaseDocBaseModel
    {
        public Documents Doc { get; set; }

        public BoObjectTypes DocType { get; set; }

        public bool GetSapDocument()
        {
            try
            {
                // DocType and BaseDocEntry must be set first. If an exception is raised, it
                // returns false without setting GetSucceed or GetMessage.
                Doc = Globals.SBOCompany.GetBusinessObject(DocType) as Documents;
                if (!Doc.GetByKey(BaseDocEntry))
                {
                    GetSucceed = false;
                    GetMessage = Globals.SBOCompany.GetLastErrorDescription();
                    return false;
                }
                GetSucceed = true;
                return true;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                return false;
            }
        }
    }
}
