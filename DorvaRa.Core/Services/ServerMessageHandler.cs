/*
 * Sends each HTTP request either through the normal HttpClientHandler pipeline or, when the
 * settings choose the Tcp channel, through IProxyCommunication as serialized bytes. On the Tcp
 * path the proxy's bytes are turned back into an HttpResponseMessage. The proxy's cookies then
 * replace the handler's CookieContainer, so callers reading it afterwards see those cookies.
 * Request and response content are both read into a buffer around the send.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using System.Net.Http;
using DorvaRa.Core.ServerUtils;

namespace DorvaRa.Core.Services
{
    public class ServerMessageHandler: HttpClientHandler
    {
        private readonly GlobalSettings settings;
        private readonly IProxyCommunication proxyCommunication;

        public ServerMessageHandler(GlobalSettings settings, IProxyCommunication proxyCommunication)
        {
            this.settings=settings;
            this.proxyCommunication=proxyCommunication;

        }
        protected override async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Preboot content HTTP-message.
            // It is not recommended to use this method unless you have to.
            // Because it will lose policy of streams
            await (request.Content?.ReadAsStringAsync()??Task.FromResult(string.Empty));

            HttpResponseMessage responseMessage;
            // The channel comes from the settings passed in at construction; ServerCommunication
            // builds a new handler for every call, so a changed setting applies from the next
            // request.
            if (settings.ChannelType==ServerChannelType.Tcp)
            {
                var requestBytes=await ProxyServerMessages.SerializeHttpRequest(
                    request, this.CookieContainer);

                var responseBytes=await proxyCommunication.SendAsync(requestBytes);

                var proxyResponse=ProxyServerMessages.DeserializeHttpResponse(responseBytes);
                responseMessage=proxyResponse.HttpResponseMessage;

                var siteUriBuilder=new UriBuilder
                {
                    Host=request.RequestUri.Host,
                    Scheme=request.RequestUri.Scheme,
                    Port=request.RequestUri.Port
                };

                this.CookieContainer=new CookieContainer();
                foreach (var cookie in proxyResponse.Cookies)
                {
                    // Only name, value and expiry are copied from each proxy cookie.
                    var netCookie=new Cookie
                    {
                        Name=cookie.Name,
                        Value=cookie.Value,
                        Expires=cookie.Expires,
                    };
                    this.CookieContainer.Add(siteUriBuilder.Uri, netCookie);
                }
            }
            else
            {
                // On the Http channel the base handler sends the request and manages the existing
                // CookieContainer itself.
                responseMessage=await base.SendAsync(request, cancellationToken);
            }

            // Preboot content HTTP-message.
            // It is not recommended to use this method unless you have to.
            // Because it will lose policy of streams
            await (responseMessage.Content?.ReadAsStringAsync()??Task.FromResult(string.Empty));

            return responseMessage;


        }
    }
}
