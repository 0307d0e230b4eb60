/*
 * Pairs the logged-in user name with the ServerUri to return to; the constructor sets both.
 */
using DorvaRa.Core.ServerUtils;

namespace DorvaRa.Core.Models 
{
    public class LoginResult
    {
        public ServerUri ReturnUri { get; set; }
        public string UserName { get; set; }

        public LoginResult(ServerUri returnUri, string userName)
        {
            this.ReturnUri = returnUri;
            this.UserName = userName;
        }
    }
}
