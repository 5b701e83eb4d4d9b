namespace Valrabex.ServiceLayer.Models
{
    //------------------------------------------------------------------------------
    /// <summary>
    /// Body of the Service Layer Login; serialized with these property names.
    /// </summary>
    public class LoginReq
    {
        public string CompanyDB { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
    }
}
