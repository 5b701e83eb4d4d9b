/*
 * Defines the event payload that PostEvent serializes into ApiRequest.Data, together with the
 * kinds of event it can report.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;

namespace Valrabex.EventsClient
{
    public enum EventType
    {
        AppInit,
        TaxCalculation,
        Error
    }

    public class EventModel
    {
        /// <summary>
        /// The converter writes Event by name, for example "TaxCalculation" rather than 1, so the
        /// JSON keeps its meaning even if the enum members are reordered.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public EventType Event { get; set; }
        public string Id { get; set; }
        public string AppName { get; set; }
        public DateTime Date { get; set; }
        public string AppVersion { get; set; }
        public string SapVersion { get; set; }
        public string SapUserName { get; set; }
        public string SapCompanyName { get; set; }
        public string SapLocalization { get; set; }
        public string SapDatabase { get; set; }
        public string AvataxCompany { get; set; }
        public string AvataxEnvironment { get; set; }
        public string AvataxAccount { get; set; }
        public string AvataxTaxMode { get; set; }
        public string MachineName { get; set; }
        /// <summary>
        /// Data, Error and Settings are plain strings, so structured content must be serialized by
        /// the caller before it is assigned.
        /// </summary>
        public string Data { get; set; }
        public string Error { get; set; }
        public string Settings { get; set; }
    }
}
