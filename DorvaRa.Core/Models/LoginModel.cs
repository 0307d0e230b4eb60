/*
 * Holds login form input and a map from each field key to its error messages.
 */
using System.Collections.Generic;

namespace DorvaRa.Core.Models 
{
    public class LoginModel
    {
        /// <summary>
        /// Errors starts empty, and the four-argument constructor chains here, so Errors never
        /// begins as null.
        /// </summary>
        public LoginModel()
        {
            Errors = new Dictionary<string, string[]>();
        }

        public LoginModel(string userName, string password, string googleAuthCode, int rememberMe) : this()
        {
            UserName = userName;
            Password = password;
            GoogleAuthCode = googleAuthCode;
            RememberMe = rememberMe;
        }

        public string UserName { get; set; }

        public string Password { get; set; }

        public string GoogleAuthCode { get; set; }

        public int RememberMe { get; set; }

        public Dictionary<string, string[]> Errors { get; set; }
    }
}
