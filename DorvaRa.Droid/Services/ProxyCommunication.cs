/*
 * Sends a request datagram to the configured site over UDP and waits for a reply, retrying with a
 * fresh UdpClient until a non-empty reply arrives or 60 seconds have passed, and then returns
 * null.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using DorvaRa.Core.Services;

namespace DorvaRa.Droid.Services
{
    public class ProxyCommunication : IProxyCommunication
    {
        public const int DefaultPort = 65219;
        private readonly IGlobalSettingsService globalSettingsService;

        public ProxyCommunication(IGlobalSettingsService globalSettingsService)
        {
            this.globalSettingsService = globalSettingsService;
        }

        public async Task<byte[]> SendAsync(byte[] request)
        {
            var settings = globalSettingsService.LoadSettings();
            // Ports below 1000 fall back to DefaultPort; for example a site address on port 80 is
            // sent to 65219.
            var port = settings.SiteAddress.Port < 1000 ? DefaultPort : settings.SiteAddress.Port;
            var remoteIpEndPoint = new IPEndPoint(IPAddress.Any, 0);
            var sendTimeout = TimeSpan.FromSeconds(60);

            var stopWatch = new Stopwatch();
            stopWatch.Start();

            while (stopWatch.Elapsed < sendTimeout)
            {
                var response = await Task.Factory.StartNew(() =>
                {
                    using (var udpClient = new UdpClient())
                    {
                        // A Receive that gets nothing within 20 s throws SocketException, which is
                        // caught below.
                        udpClient.Client.ReceiveTimeout = 20000;
                        udpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, udpClient.Client.ReceiveTimeout);
                        udpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);

                        try
                        {
                            udpClient.Send(request, request.Length, settings.SiteAddress.Host, port);
                            udpClient.Connect(settings.SiteAddress.Host, port);
                            return udpClient.Receive(ref remoteIpEndPoint);
                        }
                        catch (SocketException)
                        {
                            // A failed attempt waits 3 s, so a timed-out one takes about 23 s and
                            // attempts start near 0, 23 and 46 s before the 60 s limit stops the
                            // loop.
                            Thread.Sleep(3000);
                        }

                        return null;
                    }
                });

                // An empty reply counts as no reply and leads to another attempt.
                if (response != null && response.Length > 0)
                {
                    return response;
                }
            }

            return null;
        }
    }
}
