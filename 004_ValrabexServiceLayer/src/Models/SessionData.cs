using System;

namespace Valrabex.ServiceLayer.Models
{
    //------------------------------------------------------------------------------
    /// <summary>
    /// Session of the Service Layer, read from the Login answer (SessionId, SessionTimeout in minutes).
    /// </summary>
    public class SessionData
    {
        public string SessionId { get; set; }
        public string Version { get; set; }
        public int SessionTimeout { get; set; }

        public ServiceLayerSettingsModel Settings { get; set; }
        /// <summary>
        /// "ROUTEID=..." as Login takes it from the Set-Cookie header, or empty.
        /// </summary>
        public string RouteId { get; set; }
        public DateTime ValidUntil { get; set; }

        /// <summary>
        /// Value of the Cookie header that every later request sends.
        /// </summary>
        public string Cookie
        {
            get { return "B1SESSION=" + SessionId + (string.IsNullOrEmpty(RouteId) ? "" : "; " + RouteId); }
        }

        /// <summary>
        /// No timeout in the answer leaves ValidUntil at DateTime.MinValue (no known expiry).
        /// </summary>
        public void SetValidUntil()
        {
            ValidUntil = SessionTimeout > 0 ? DateTime.Now.AddMinutes(SessionTimeout) : DateTime.MinValue;
        }
    }
}
