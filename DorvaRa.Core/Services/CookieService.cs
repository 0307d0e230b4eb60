/*
 * Persists the cookies of one site address in the local Cookie table and restores them into a
 * CookieContainer, dropping expired ones in both directions. Storing and clearing replace the
 * whole table, so it holds a single snapshot. Both also reset the user name that GetUserName
 * extracts from a stored cookie value and caches until the next store or clear.
 */
using System;
using System.Linq;
using System.Net;
using DorvaRa.Core.DataAccess;
using DorvaRa.Core.PersistenceModel;
using Cookie = DorvaRa.Core.PersistenceModel.Cookie;

namespace DorvaRa.Core.Services
{
    public class CookieService : ICookieService
    {
        private readonly IDbSession dbSession;

        /// <summary>
        /// Cached result of GetUserName; null or empty makes the next call read the cookie table
        /// again.
        /// </summary>
        private string userName;

        public CookieService(IDbSession dbSession)
        {
            this.dbSession = dbSession;
        }

        public void LoadCookieContainer(Uri siteAddress, CookieContainer cookieContainer)
        {
            using (var dataStorage = dbSession.CreateConnection())
            {
                // Expiry MinValue marks a cookie without an expiry time and is kept; any other
                // cookie must expire after the current UTC time, matching the UTC values
                // StoreCookieContainer writes.
                foreach (var cookie in dataStorage.Table<Cookie>().Where(x => x.Expires == DateTime.MinValue || x.Expires > DateTime.UtcNow).AsEnumerable())
                {
                    // Every stored cookie is added under the one given address, since the table
                    // keeps no domain or path.
                    cookieContainer.Add(siteAddress, new System.Net.Cookie { Name = cookie.Name, Value = cookie.Value, Expires = cookie.Expires });
                }
            }
        }

        public void ClearCookies()
        {
            using (var dataStorage = dbSession.CreateConnection())
            {
                dataStorage.DeleteAll<Cookie>();
                dataStorage.CommitChanges();
                // The cached name came from the deleted cookies, so it is dropped as well.
                userName = null;
            }
        }

        public void StoreCookieContainer(Uri siteAddress, CookieContainer cookieContainer)
        {
            using (var dataStorage = dbSession.CreateConnection())
            {
                // The old snapshot is deleted before the argument check, so null arguments leave
                // an empty table after the commit.
                dataStorage.DeleteAll<Cookie>();

                if (siteAddress != null && cookieContainer != null)
                {
                    foreach (System.Net.Cookie netCookie in cookieContainer.GetCookies(siteAddress))
                    {
                        // Local expiry times are converted so that stored values are UTC; MinValue
                        // has Unspecified kind and passes through unchanged.
                        var expires = netCookie.Expires.Kind == DateTimeKind.Local ? netCookie.Expires.ToUniversalTime() : netCookie.Expires;
                        // Cookies without an expiry and those not yet expired are kept; an expiry
                        // equal to the current time still counts as valid.
                        if (expires == DateTime.MinValue || expires >= DateTime.UtcNow)
                        {
                            var cookie = new Cookie { Name = netCookie.Name, Value = netCookie.Value, Expires = expires };
                            dataStorage.Insert(cookie);
                        }
                    }
                }

                dataStorage.CommitChanges();
                // The stored cookies changed, so the cached name must be extracted again.
                userName = null;
            }
        }

        public string GetUserName()
        {
            if (string.IsNullOrEmpty(userName))
            {
                using (var dataStorage = dbSession.CreateConnection())
                {
                    // Only cookies with a real expiry after now are searched; cookies stored with
                    // MinValue are skipped here, unlike in LoadCookieContainer.
                    foreach (var cookie in dataStorage.Table<Cookie>().Where(x => x.Expires > DateTime.UtcNow).AsEnumerable())
                    {
                        if (cookie != null)
                        {
                            // The first marker is tried and the second is the fallback; from the
                            // marker position on, the value must contain a start delimiter
                            // followed later by an end delimiter.
                            var valBegin = cookie.Value.IndexOf("i%3A0%3Bs%3A");
                            if (valBegin < 0)
                            {
                                valBegin = cookie.Value.IndexOf("i%3A1%3Bs%3A");
                            }
                            if (valBegin >= 0)
                            {
                                var startIndex = cookie.Value.IndexOf("%3A%22", valBegin);
                                var endIndex = cookie.Value.IndexOf("%22%3B", valBegin);
                                if (startIndex >= 0 && endIndex >= 0 && endIndex > startIndex)
                                {
                                    // Example: a start delimiter at 20 and an end delimiter at 35
                                    // give startIndex 26 after skipping the six delimiter
                                    // characters, so a nine-character substring is
                                    // percent-decoded.
                                    startIndex += "%3A%22".Length;
                                    // Each matching cookie overwrites the name, so the last match
                                    // in table order wins; with no match the field stays null and
                                    // the table is read again on the next call.
                                    userName = System.Uri.UnescapeDataString(cookie.Value.Substring(startIndex, endIndex - startIndex));
                                }
                            }
                        }
                    }
                }
            }

            return userName;
        }
    }
}
