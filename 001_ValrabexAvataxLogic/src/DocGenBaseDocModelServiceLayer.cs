/*
 * Service Layer form of a source document, holding its raw JSON body and its type name.
 */
using Newtonsoft.Json.Linq;

namespace Valrabex.AvataxLogic
{
    public class DocGenBaseDocModelServiceLayer : DocGenBaseDocBaseModel
    {
        public JObject DocJson { get; set; }
        public string DocType { get; set; }
    }
}
