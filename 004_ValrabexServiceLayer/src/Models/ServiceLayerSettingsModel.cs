namespace Valrabex.ServiceLayer.Models
{
    //------------------------------------------------------------------------------
    /// <summary>
    /// Connection settings: the base URI (ending in "/b1s/v1/"), the login user and two optional custom headers.
    /// </summary>
    public class ServiceLayerSettingsModel
    {
        public string URI { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string HeaderKey1 { get; set; }
        public string HeaderValue1 { get; set; }
        public string HeaderKey2 { get; set; }
        public string HeaderValue2 { get; set; }
    }
}
