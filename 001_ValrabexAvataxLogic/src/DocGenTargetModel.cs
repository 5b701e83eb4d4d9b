/*
 * Plain data holder with no behavior, grouping the posting, document and due dates, due-date mode,
 * target object type, series and draft flags for a document to be generated.
 */
using System;

namespace Valrabex.AvataxLogic
{
    public class DocGenTargetModel
    {
        public DateTime PostingDate { get; set; }
        public DateTime DocumentDate { get; set; }
        public DateTime DocDueDate { get; set; }
        public string DocDueDateMode { get; set; }
        public SAPbobsCOM.BoObjectTypes TargetDoc { get; set; }
        public int Series { get; set; }
        public bool IsDraft { get; set; }
        public bool PostingDateFromBaseDoc { get; set; }
        public bool DocumentDateFromBaseDoc { get; set; }
        public bool IsFromDraft { get; set; }
    }
}
