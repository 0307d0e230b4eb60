// Stand-in for the DorvaRa payment site (not a rebuild of it): a small working replacement.
// The two transports on 127.0.0.1 only: HTTP (HttpListener) and the UDP proxy channel on the same
// port number; both hand every request to the same PaySite.Handle.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DorvaRa.Core.ServerUtils;
using Newtonsoft.Json;

namespace DorvaRa.PayStandIn
{
    public sealed class PayServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        private UdpClient udp;

        public PayServer(int port, IEnumerable<PayUser> users, string asn = "standin")
        {
            Port = port;
            Site = new PaySite(users, asn);
        }

        public int Port { get; }

        public PaySite Site { get; }

        public string Address => $"http://127.0.0.1:{Port}/";

        public void Start()
        {
            listener.Prefixes.Add(Address);
            listener.Start();
            udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, Port));
            _ = Task.Run(HttpLoop);
            _ = Task.Run(UdpLoop);
        }

        public void Dispose()
        {
            stop.Cancel();
            try { listener.Close(); } catch (ObjectDisposedException) { }
            udp?.Dispose();
        }

        private async Task HttpLoop()
        {
            while (!stop.IsCancellationRequested)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception) when (stop.IsCancellationRequested || !listener.IsListening)
                {
                    return;
                }
                catch (HttpListenerException)
                {
                    continue;
                }
                _ = Task.Run(() => ServeHttp(context));
            }
        }

        private void ServeHttp(HttpListenerContext context)
        {
            try
            {
                var body = new MemoryStream();
                context.Request.InputStream.CopyTo(body);
                var request = new SiteRequest { Method = context.Request.HttpMethod, Uri = context.Request.Url, Body = body.ToArray() };
                foreach (var part in (context.Request.Headers["Cookie"] ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
                {
                    var eq = part.IndexOf('=');
                    if (eq > 0)
                        request.Cookies[part.Substring(0, eq).Trim()] = part.Substring(eq + 1).Trim();
                }

                var answer = Site.Handle(request);
                var response = context.Response;
                response.StatusCode = answer.StatusCode;
                foreach (var header in answer.Headers)
                {
                    if (header.Key == "Content-Type")
                        response.ContentType = header.Value;
                    else
                        response.Headers[header.Key] = header.Value;
                }
                foreach (var cookie in answer.SetCookies)
                {
                    var expires = cookie.Expires == DateTime.MinValue ? "" : "; expires=" + cookie.Expires.ToUniversalTime().ToString("R");
                    response.Headers.Add("Set-Cookie", $"{cookie.Name}={cookie.Value}{expires}; path=/; HttpOnly");
                }
                response.ContentLength64 = answer.Body.Length;
                response.OutputStream.Write(answer.Body, 0, answer.Body.Length);
                response.Close();
            }
            catch (Exception)
            {
                try { context.Response.Abort(); } catch (Exception) { }
            }
        }

        private async Task UdpLoop()
        {
            while (!stop.IsCancellationRequested)
            {
                UdpReceiveResult datagram;
                try
                {
                    datagram = await udp.ReceiveAsync(stop.Token);
                }
                catch (Exception) when (stop.IsCancellationRequested)
                {
                    return;
                }
                catch (SocketException)
                {
                    continue;
                }
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await udp.SendAsync(ServeDatagram(datagram.Buffer), datagram.RemoteEndPoint, stop.Token);
                    }
                    catch (Exception)
                    {
                    }
                });
            }
        }

        /// <summary>
        /// Runs one ProxyHttpRequest through the site and answers a ProxyHttpResponse carrying the
        /// whole cookie set the client holds afterwards.
        /// </summary>
        public byte[] ServeDatagram(byte[] data)
        {
            ProxyHttpResponse answer;
            try
            {
                var message = JsonConvert.DeserializeObject<ProxyHttpRequest>(Encoding.UTF8.GetString(data));
                var held = new Dictionary<string, ProxyCookie>();
                foreach (var cookie in message.Cookies ?? new List<ProxyCookie>())
                    held[cookie.Name] = cookie;

                var response = Site.Handle(new SiteRequest
                {
                    Method = message.Method,
                    Uri = new Uri(message.Uri),
                    Body = message.Body,
                    Cookies = held.Values.ToDictionary(x => x.Name, x => x.Value),
                });
                foreach (var cookie in response.SetCookies)
                {
                    if (cookie.Expired)
                        held.Remove(cookie.Name);
                    else
                        held[cookie.Name] = new ProxyCookie { Name = cookie.Name, Value = cookie.Value, Expires = cookie.Expires };
                }
                answer = new ProxyHttpResponse
                {
                    StatusCode = response.StatusCode,
                    Headers = response.Headers.ToDictionary(x => x.Key, x => new[] { x.Value }),
                    Body = response.Body,
                    Cookies = held.Values.ToList(),
                };
            }
            catch (Exception e)
            {
                answer = new ProxyHttpResponse
                {
                    StatusCode = 500,
                    Headers = new Dictionary<string, string[]> { { "Content-Type", new[] { "application/json; charset=UTF-8" } } },
                    Body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { error_code = 400, error_message = e.Message })),
                    Cookies = new List<ProxyCookie>(),
                };
            }
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
        }
    }
}
