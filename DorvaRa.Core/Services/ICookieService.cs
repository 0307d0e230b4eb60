/*
 * Persists and restores cookies per site address, clears them and reports a user name.
 * LoadCookieContainer fills a container the caller supplies rather than returning a new one.
 */
using System;
using System.Net;

namespace DorvaRa.Core.Services
{
    public interface ICookieService
    {
        void LoadCookieContainer(Uri siteAddress, CookieContainer cookieContainer);
        void StoreCookieContainer(Uri siteAddress, CookieContainer cookieContainer);
        void ClearCookies();
        string GetUserName();
    }
}
