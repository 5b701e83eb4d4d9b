/*
 * Groups the source documents of one COM-based generation pass. ProcessedDocs holds the BaseDocs
 * indexes of the sources merged into the current target. The first of those indexes supplies the
 * new document number and the representative base document, and SetProcessResult copies one
 * outcome onto every merged source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SAPbobsCOM;

namespace Valrabex.AvataxLogic
{
    public class DocGenProcessModel : DocGenProcessBaseModel
    {
        public List<DocGenBaseDocModel> BaseDocs { get; set; }

        /// <summary>
        /// CloseBaseDocs defaults to true; every other flag starts false.
        /// </summary>
        public DocGenProcessModel()
        {
            BaseDocs = new List<DocGenBaseDocModel>();
            ProcessedDocs = new List<int>();
            CloseBaseDocs = true;
        }

        public bool HasUnprocessedDocuments
        {
            get { return BaseDocs.Count(x => x.Processed == false) > 0; }
        }

        public int GetNewDocNo
        {
            get
            {
                // Returns 0 instead of throwing when nothing is processed; for example, with
                // ProcessedDocs [3, 5] it reads BaseDocs[3].TargetDocNo.
                if (ProcessedDocs.Count < 1)
                    return 0;
                else
                    return BaseDocs[ProcessedDocs[0]].TargetDocNo;
            }
        }

        public Documents GetFirstProcessedBaseDoc
        {
            get
            {
                if (ProcessedDocs.Count < 1)
                    return null;
                else
                    return BaseDocs[ProcessedDocs[0]].Doc;
            }
        }

        public void SetProcessResult(bool result, string msg)
        {
            foreach (int i in ProcessedDocs)
            {
                BaseDocs[i].ProcessMessage = msg;
                BaseDocs[i].ProcessSucceed = result;
            }
        }

        public double GetBaseDocDiscountPercentage(int docEntry, BoObjectTypes docType)
        {
            try
            {
                foreach (DocGenBaseDocModel baseDoc in BaseDocs)
                {
                    // Matches on both entry and object type because entries repeat across document
                    // types. The first match wins; no match, or an exception such as an unloaded
                    // Doc, yields 0.
                    if (baseDoc.Doc.DocEntry == docEntry & baseDoc.Doc.DocObjectCode == docType)
                    {
                        return baseDoc.Doc.DiscountPercent;
                    }
                }
                return 0;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                return 0;
            }
        }
    }
}
