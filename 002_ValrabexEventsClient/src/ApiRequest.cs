namespace Valrabex.EventsClient
{
    public class ApiRequest
    {
        /// <summary>
        /// Sent in plain text inside the signed JSON, so the receiver can look up the caller before
        /// checking the hash.
        /// </summary>
        public string ApiKey { get; set; }
        /// <summary>
        /// Hash must calculated and set by the requester with an empty string before calculate.
        /// </summary>
        public string CheckHash { get; set; }
        public string Method { get; set; }
        public string Data { get; set; }

        /// <summary>
        /// Empty defaults keep every field a string in the JSON, so both sides hash the same text.
        /// </summary>
        public ApiRequest()
        {
            ApiKey = "";
            CheckHash = "";
            Method = "";
            Data = "";
        }
    }
}
