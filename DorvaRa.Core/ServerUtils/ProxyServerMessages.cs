/*
 * Turns an outgoing HttpRequestMessage into UTF-8 JSON carrying its method, URI, merged headers,
 * body and the container's cookies for that URI. It also turns a JSON reply back into a
 * ProxyHttpResponse whose HttpResponseMessage property holds a rebuilt response. Serializing must
 * await reading the request content. Deserializing replaces an absent body, header set or cookie
 * list with an empty one, so callers need no null checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace DorvaRa.Core.ServerUtils
{
    public class ProxyCookie
    {
        public string Name { get; set; }
        public string Value { get; set; }
        /// <summary>
        /// DateTime.MinValue marks a session cookie.
        /// </summary>
        public DateTime Expires { get; set; }
    }

    /// <summary>
    /// An HTTP request as it goes through the proxy: the cookies the client holds for the address
    /// travel with it.
    /// </summary>
    public class ProxyHttpRequest
    {
        public string Method { get; set; }
        public string Uri { get; set; }
        public Dictionary<string, string[]> Headers { get; set; }
        public byte[] Body { get; set; }
        public List<ProxyCookie> Cookies { get; set; }
    }

    /// <summary>
    /// The answer, with the whole cookie set the client holds after it.
    /// </summary>
    public class ProxyHttpResponse
    {
        public int StatusCode { get; set; }
        public Dictionary<string, string[]> Headers { get; set; }
        public byte[] Body { get; set; }
        public List<ProxyCookie> Cookies { get; set; }

        /// <summary>
        /// Kept out of the JSON; DeserializeHttpResponse sets it after decoding, so it is null on a
        /// message read any other way.
        /// </summary>
        [JsonIgnore]
        public HttpResponseMessage HttpResponseMessage { get; set; }
    }

    /// <summary>
    /// Messages of the UDP proxy channel: UTF-8 JSON, bodies as base64.
    /// </summary>
    public static class ProxyServerMessages
    {
        public static async Task<byte[]> SerializeHttpRequest(HttpRequestMessage request, CookieContainer cookieContainer)
        {
            var headers = request.Headers.ToDictionary(x => x.Key, x => x.Value.ToArray());
            byte[] body = null;
            if (request.Content != null)
            {
                // HttpRequestMessage keeps content headers such as Content-Type apart from request
                // headers; the message has one dictionary, so they are merged in and overwrite a
                // request header of the same name.
                foreach (var header in request.Content.Headers)
                    headers[header.Key] = header.Value.ToArray();
                body = await request.Content.ReadAsByteArrayAsync();
            }

            // Cookies are those the container would send to this exact URI; System.Net.Cookie
            // gives a session cookie an Expires of DateTime.MinValue, which matches ProxyCookie's
            // convention.
            var message = new ProxyHttpRequest
            {
                Method = request.Method.Method,
                Uri = request.RequestUri.ToString(),
                Headers = headers,
                Body = body,
                Cookies = cookieContainer.GetCookies(request.RequestUri).Cast<Cookie>()
                    .Select(x => new ProxyCookie { Name = x.Name, Value = x.Value, Expires = x.Expires }).ToList(),
            };

            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message));
        }

        public static ProxyHttpResponse DeserializeHttpResponse(byte[] data)
        {
            if (data == null)
                throw new HttpRequestException("Сервер не ответил.");
            var message = JsonConvert.DeserializeObject<ProxyHttpResponse>(Encoding.UTF8.GetString(data));
            // The status code is cast without a check, so a number HttpStatusCode does not name
            // still gives a response carrying that number.
            var response = new HttpResponseMessage((HttpStatusCode)message.StatusCode)
            {
                Content = new ByteArrayContent(message.Body ?? new byte[0])
            };

            foreach (var header in message.Headers ?? new Dictionary<string, string[]>())
            {
                // A header that HttpResponseHeaders refuses, such as Content-Type, is tried as a
                // content header; a header that both collections refuse is dropped.
                if (!response.Headers.TryAddWithoutValidation(header.Key, header.Value))
                    response.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            message.Cookies = message.Cookies ?? new List<ProxyCookie>();
            message.HttpResponseMessage = response;
            return message;
        }
    }
}
