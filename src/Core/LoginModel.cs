/*
 * Plain property bag holding the licensee, serial number, Token and Mac values for login.
 */
namespace SolmeRen.Core
{
    public class LoginModel
    {
        public string licensedTo { get; set; }
        public string serialNumber { get; set; }
        public string Token { get; set; }
        public string Mac { get; set; }
    }
}
