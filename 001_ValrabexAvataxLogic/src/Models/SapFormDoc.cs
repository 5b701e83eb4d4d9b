/*
 * Holds a form type, a count for it and a document entry.
 */
namespace Valrabex.AvataxLogic.Models
{
    public class SapFormDoc
    {
        public int FormTypeCount { get; set; }
        public string FormType { get; set; }
        public int DocEntry { get; set; }
    }
}
