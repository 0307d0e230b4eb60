// Stand-in for the DorvaRa payment site (not a rebuild of it): a small working replacement.
// Start: dotnet run --project stubs/PayServer -- --port 61234 --user operator:secret:1000 [--user ...] [--asn standin]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace DorvaRa.PayStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var port = 61234;
            var asn = "standin";
            var users = new List<PayUser>();
            try
            {
                for (var i = 0; i < args.Length; i++)
                {
                    var value = i + 1 < args.Length ? args[i + 1] : throw new ArgumentException($"{args[i]} needs a value");
                    switch (args[i])
                    {
                        case "--port": port = int.Parse(value, CultureInfo.InvariantCulture); break;
                        case "--asn": asn = value; break;
                        case "--user":
                            var parts = value.Split(':');
                            if (parts.Length != 3)
                                throw new ArgumentException("--user takes name:password:balance");
                            users.Add(new PayUser(parts[0], parts[1], decimal.Parse(parts[2], CultureInfo.InvariantCulture)));
                            break;
                        default: throw new ArgumentException($"unknown option {args[i]}");
                    }
                    i++;
                }
                if (users.Count == 0)
                    throw new ArgumentException("give at least one --user name:password:balance");
            }
            catch (Exception e) when (e is ArgumentException || e is FormatException || e is OverflowException)
            {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine("usage: PayServer --port 61234 --user name:password:balance [--user ...] [--asn standin]");
                return 2;
            }

            using var server = new PayServer(port, users, asn);
            server.Start();
            Console.WriteLine($"Payment site stand-in on {server.Address} (HTTP) and udp://127.0.0.1:{port}; voucher set '{asn}'; Ctrl+C stops.");
            var stopped = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stopped.Set(); };
            stopped.Wait();
            return 0;
        }
    }
}
