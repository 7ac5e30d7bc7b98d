using System;
using System.Globalization;
using System.Threading;

namespace CyveVo.GameServers
{
    internal static class Program
    {
        // publish <tree> <game folder> <stamp> <exe> [<launcher file>]
        // serve <tree> <port> <fleet stamp> [<api path, /sf_main>]
        private static int Main(string[] a)
        {
            if (a.Length >= 5 && a.Length <= 6 && a[0] == "publish")
            {
                Publisher p = new Publisher(a[1]);
                p.Publish(a[2], a[3], a[4], a.Length == 6 ? a[5] : null);
                Console.Out.WriteLine("published " + a[3] + "; key " + p.KeyPem);
                return 0;
            }
            if (a.Length >= 4 && a.Length <= 5 && a[0] == "serve")
            {
                using (new Server(a[1], int.Parse(a[2], CultureInfo.InvariantCulture), a.Length == 5 ? a[4] : "/sf_main", a[3]))
                {
                    Console.Out.WriteLine("serving " + a[1] + " on http://127.0.0.1:" + a[2] + "/");
                    Thread.Sleep(Timeout.Infinite);
                }
            }
            Console.Error.WriteLine("usage: publish <tree> <game folder> <stamp> <exe> [<launcher file>] | serve <tree> <port> <fleet stamp> [<api path>]");
            return 2;
        }
    }
}
