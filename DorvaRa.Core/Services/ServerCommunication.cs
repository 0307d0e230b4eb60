/*
 * Performs the HTTP exchange behind every server command and file download. Each call loads the
 * current settings and builds a fresh ServerMessageHandler and HttpClient aimed at SiteAddress
 * with the configured timeout. It seeds the handler's cookies from ICookieService, and for
 * commands it writes them back after the response so the session survives between calls. Expected
 * status codes become results rather than exceptions: 302 and 403 become ServerUri redirects and a
 * 2xx body becomes a string. A 500 carrying the server's error fields becomes an
 * HttpRequestException with that message. SendCommand offers the same call with a completion
 * callback for callers that do not await.
 */
using System;
using System.Threading.Tasks;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using DorvaRa.Core.ServerUtils;

namespace DorvaRa.Core.Services
{
    public class ServerCommunication: IServerCommunication
    {
        private readonly IGlobalSettingsService globalSettingsService;
        private readonly ICookieService cookieService;
        /// <summary>
        /// User-Agent token built once from the assembly's product name and file version and added
        /// to every command request.
        /// </summary>
        private readonly ProductInfoHeaderValue productInfoHeaderValue;
        private readonly IProxyCommunication proxyCommunication;

        public ServerCommunication(IGlobalSettingsService globalSettingsService, ICookieService cookieService, IProxyCommunication proxyCommunication)
        {
            this.globalSettingsService=globalSettingsService;
            this.cookieService=cookieService;
            this.proxyCommunication=proxyCommunication;

            this.productInfoHeaderValue=new ProductInfoHeaderValue(Helpers.AssemblyInfo.Product,
                Helpers.AssemblyInfo.FileVersion);
        }

        /// <summary>
        /// Returns at once; onCompleted later receives either the result object or the exception
        /// raised by SendCommandAsync.
        /// </summary>
        public void SendCommand(ServerUri serverUri, HttpMethod method, HttpContent content, Action<object> onCompleted)
        {
            SendCommandSyncCore(serverUri, method, content, onCompleted);
        }

        private async void SendCommandSyncCore(ServerUri serverUri, HttpMethod method, HttpContent content, Action<object> onCompleted)
        {
            // A failure is handed to onCompleted as the result; thrown here it would end the process.
            object result;
            try { result=await this.SendCommandAsync(serverUri, method, content); }
            catch (Exception exception) { result=exception; }

            onCompleted.Invoke(result);
        }

        /// <summary>
        /// Recognises the server's JSON error shape, an integer-parsable error_code plus a non-null
        /// error_message, and formats it as "[code] message"; for example, code 42 with "Denied"
        /// gives "[42] Denied". It returns false and a null message if any part is missing.
        /// </summary>
        private bool ParseError(string json, out string message)
        {
            message=null;

            var fields=Json.Decode<string, object>(json);
            if (fields==null)
                return false;

            if (!fields.TryGetValue("error_code", out var value))
                return false;
            if (!int.TryParse(value.ToString(), out var errorCode))
                return false;
            if (!fields.TryGetValue("error_message", out value))
                return false;
            if (value==null)
                return false;
            var errorMessage=value.ToString();

            message=$"[{errorCode}] {errorMessage}";
            return true;
        }

        /// <summary>
        /// Result by status: a ServerUri holding the Location for 302, a ServerUri for site/login
        /// for 403, and the body string for any 2xx. A 500 always throws HttpRequestException,
        /// carrying the server's message when ParseError recognises the body, and so does every
        /// other status.
        /// </summary>
        public async Task<object> SendCommandAsync(ServerUri serverUri, HttpMethod method, HttpContent content)
        {
            try
            {
                var settings=this.globalSettingsService.LoadSettings();
                var siteUri=settings.SiteAddress;
                using (var handler=new ServerMessageHandler(settings, this.proxyCommunication))
                {
                    // Redirects are not followed, so a 302 reaches the status checks below and is
                    // returned as a ServerUri instead of being fetched.
                    handler.AllowAutoRedirect=false;
                    // A new container per request, filled from the stored cookies for the site;
                    // the store after the response reads handler.CookieContainer, which the Tcp
                    // channel of ServerMessageHandler replaces with the proxy's cookies.
                    handler.CookieContainer=new CookieContainer();

                    cookieService.LoadCookieContainer(siteUri, handler.CookieContainer);

                    using (var httpClient=new HttpClient(handler))
                    {
                        httpClient.BaseAddress=siteUri;
                        httpClient.Timeout=settings.HttpTimeOut;
                        using (var request=new HttpRequestMessage(method, serverUri.GetRequestUri()))
                        {
                            request.Version=new Version(1, 1);
                            request.Headers.UserAgent.Add(productInfoHeaderValue);
                            request.Content=content;

                            var response=await httpClient.SendAsync(request);

                            // Cookies are saved before any status handling, so cookies set on a
                            // redirect, a 403 or an error response are kept as well.
                            this.cookieService.StoreCookieContainer(siteUri, handler.CookieContainer);

                            #region objects, which normal result for HTTP-code
                            // 302 Found
                            if (response.StatusCode==HttpStatusCode.Found)
                                return new ServerUri(response.Headers.Location);
                            // 500 Internal Server Error
                            //  Ошибки у бекенда
                            if (response.StatusCode==HttpStatusCode.InternalServerError)
                            {
                                // When the body does not match the error shape,
                                // EnsureSuccessStatusCode throws a generic HttpRequestException
                                // for the 500.
                                var json=await response.Content.ReadAsStringAsync();
                                if (!this.ParseError(json, out var message))
                                    return response.EnsureSuccessStatusCode();

                                throw new HttpRequestException(message);
                            }

                            #endregion

                            // 200 OK
                            if (response.IsSuccessStatusCode)
                                return await response.Content.ReadAsStringAsync();

                            // 403 Forbidden
                            // Например, неавторизованный запрос
                            if (response.StatusCode==HttpStatusCode.Forbidden)
                                return new ServerUri(ServerCommands.SiteControler, ServerCommands.LoginAction);

                            // Any other status, such as 404 or 301, throws HttpRequestException
                            // here.
                            return response.EnsureSuccessStatusCode();
                        }
                    }
                }
            }
            catch (Exception)
            {
                // If log-out command is applied
                // then cookies should be cleared
                if (serverUri.EqualTo(ServerCommands.SiteControler, ServerCommands.LogoutAction))
                    cookieService.StoreCookieContainer(null, null);

                throw;
            }
        }

        /// <summary>
        /// Fetches a path relative to SiteAddress with the stored cookies but does not store
        /// cookies back. Any exception, including a timeout or a non-success status, is swallowed
        /// and yields null, so callers cannot tell the failures apart.
        /// </summary>
        public async Task<byte[]> DownloadFileAsync(string filePath)
        {      
            try
            {
                var settings=this.globalSettingsService.LoadSettings();
                var siteUri=settings.SiteAddress;
                using (var handler=new ServerMessageHandler(settings, this.proxyCommunication))
                {
                    handler.AllowAutoRedirect=false;
                    handler.CookieContainer=new CookieContainer();

                    cookieService.LoadCookieContainer(siteUri, handler.CookieContainer);

                    using (var httpClient=new HttpClient(handler))
                    {
                        httpClient.BaseAddress=siteUri;
                        httpClient.Timeout=settings.HttpTimeOut;

                        using (var response=await httpClient.GetAsync(filePath, HttpCompletionOption.ResponseHeadersRead))
                        {
                            // An error page (404, 403, 500) is no file: it ends in the null below.
                            response.EnsureSuccessStatusCode();
                            return await response.Content.ReadAsByteArrayAsync();
                        }
                    }
                }
            }
            catch (Exception)
            {
                
            }

            return null;
        }
    }
}
