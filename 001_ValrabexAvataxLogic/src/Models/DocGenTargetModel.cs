/*
 * Settings for generating a target document: three dates each paired with a mode from Enums, the
 * SAPbobsCOM object type to create, a series, and draft, from-draft and reserve-invoice flags.
 */
namespace Valrabex.AvataxLogic.Models
{
    using Valrabex.AvataxLogic.Models;
    using SAPbobsCOM;
    using System;

    public class DocGenTargetModel
    {
        public DateTime PostingDate { get; set; }

        public DateTime DocumentDate { get; set; }

        public DateTime DocDueDate { get; set; }

        public Enums.DocDateModeType PostingDateMode { get; set; }

        /// <summary>
        /// Uses DocDueDateModeType, which adds terms-based options that the posting and document
        /// date modes lack.
        /// </summary>
        public Enums.DocDueDateModeType DocDueDateMode { get; set; }

        public Enums.DocDateModeType DocumentDateMode { get; set; }

        public SAPbobsCOM.BoObjectTypes TargetDoc { get; set; }

        public int Series { get; set; }

        public bool IsDraft { get; set; }

        public bool IsFromDraft { get; set; }

        public bool IsReserveInvoice { get; set; }
    }
}
