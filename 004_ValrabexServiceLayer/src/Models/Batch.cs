/*
 * Models of a Service Layer $batch call: a request groups several parts, and each response part
 * carries its status, Location and parsed JSON body.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace Valrabex.ServiceLayer.Models
{
    //------------------------------------------------------------------------------
    /// <summary>
    /// Requests sent together to $batch; with IsChangeSet they go in one change set.
    /// </summary>
    public class BatchRequest
    {
        public bool IsChangeSet { get; set; }
        /// <summary>
        /// Starts as an empty list, so parts can be added without setting it first.
        /// </summary>
        public List<Request> Requests { get; set; } = new List<Request>();
    }

    //------------------------------------------------------------------------------
    public class Request
    {
        public string Method { get; set; }
        public string Endpoint { get; set; }
        public string Content { get; set; }
        /// <summary>
        /// Under OData batch rules, a part's Content-ID identifies it within a change set; the
        /// response's ContentId gives that number back.
        /// </summary>
        public int ContentID { get; set; }
    }

    //------------------------------------------------------------------------------
    public class BatchResponse
    {
        public int ContentId { get; set; }
        public string HttpStatus { get; set; }
        public string Location { get; set; }
        public JObject JsonData { get; set; }
    }
}
