/*
 * Identifies a line's base document by its entry and type.
 */
namespace Valrabex.AvataxLogic.Models
{
    public class SapDocumentBaseLine
    {
        public int BaseEntry { get; set; }

        public int BaseType { get; set; }
    }
}
