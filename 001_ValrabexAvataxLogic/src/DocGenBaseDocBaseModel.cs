/*
 * Holds the per-document state that both document-generation paths share: the source document's
 * entry and grid row, the outcome of loading and processing it, and the entry and number of the
 * target document created from it.
 */
namespace Valrabex.AvataxLogic
{
    public abstract class DocGenBaseDocBaseModel
    {
        public int BaseDocEntry { get; set; }
        public int LoopId { get; set; }

        public string GetMessage { get; set; }
        public bool GetSucceed { get; set; }
        public double OpenAmount { get; set; }
        public bool Processed { get; set; }
        public string ProcessMessage { get; set; }
        public bool ProcessSucceed { get; set; }
        public string ProcessPostMessage { get; set; }
        public int Row { get; set; }
        public int TargetDocEntry { get; set; }
        public int TargetDocNo { get; set; }
    }
}
