// Part of the host stand-in: the console over Host. Start (see README):
//   dotnet run --project stubs/DroidHost -- [--data DIR] [--site URL] [--bluetooth on|off] [--printer NAME]
using System;

namespace DorvaRa.DroidHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Console.OutputEncoding = System.Text.Encoding.UTF8;
            Host host;
            try
            {
                host = Host.Start(args, Console.WriteLine);
            }
            catch (ArgumentException ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 2;
            }

            Console.WriteLine(Host.Commands);
            host.Execute("screen");
            string line;
            while (host.Running && (line = Console.ReadLine()) != null)
                host.Execute(line);
            host.Stop();
            return 0;
        }
    }
}
