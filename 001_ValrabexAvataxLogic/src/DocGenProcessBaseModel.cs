/*
 * Carries the options for one document-generation run, shared by the COM and Service Layer process
 * models. They cover turning drafts into real documents, closing or deleting sources,
 * consolidation criteria, and up to two UDF-to-freight mappings, each a UDF name paired with a
 * freight code.
 */
using System.Collections.Generic;
using SAPbouiCOM;

namespace Valrabex.AvataxLogic
{
    public abstract class DocGenProcessBaseModel
    {
        public bool AddCaption { get; set; }
        public bool DraftToReal { get; set; }
        public bool DeleteDraft { get; set; }
        public bool CloseBaseDocs { get; set; }
        public bool CopyAvataxFreights { get; set; }
        public bool ConsolidateBP { get; set; }
        public bool ConsolidateDefault { get; set; }
        public bool ConsolidateNumAtCard { get; set; }
        public bool ConsolidateOptional { get; set; }
        public bool ConsolidateShipTo { get; set; }
        public bool ConsolidateUdfToFreight { get; set; }
        public string ConsolidateUdfToFreight_UDF { get; set; }
        public int ConsolidateUdfToFreight_FreightCode { get; set; }
        public bool ConsolidateUdfToFreight2 { get; set; }
        public string ConsolidateUdfToFreight_UDF2 { get; set; }
        public int ConsolidateUdfToFreight_FreightCode2 { get; set; }
        public string Consby1 { get; set; }
        public string Consby2 { get; set; }
        public string Consby3 { get; set; }
        public string Consby4 { get; set; }
        public bool MultipleDocs { get; set; }
        public bool NoConsBlank { get; set; }
        public int LoopId { get; set; }
        public bool PreventLinesQtyZero { get; set; }
        /// <summary>
        /// Holds indexes into the subclass's BaseDocs list, not document entries; both subclasses
        /// create this list empty.
        /// </summary>
        public List<int> ProcessedDocs { get; set; }
        public bool UpdateUDFsFromBaseDocs { get; set; }
        public string UseShpdGoodsAct { get; set; }
        /// <summary>
        /// A UI label, which ties the run model to an open SAPbouiCOM form.
        /// </summary>
        public StaticText LabelStatus { get; set; }        
    }
}
