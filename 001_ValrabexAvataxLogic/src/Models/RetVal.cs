/*
 * Pairs a boolean Result with a string Value, both default until set.
 */
namespace Valrabex.AvataxLogic.Models
{
    public class RetVal
    {
        public bool Result { get; set; }

        public string Value { get; set; }
    }
}
