// Stand-in for the marketplace Orders service: the command that starts it.
// dotnet run --project stubs/MwsServer -- <orders.xml> <port> [--page N] [--throttle N]
using System;
using System.Threading;

namespace MwsServer
{
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: MwsServer <orders.xml> <port> [--page N] [--throttle N]");
                return 1;
            }
            int page = 100, throttle = 0;
            for (int i = 2; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--page") page = int.Parse(args[i + 1]);
                else if (args[i] == "--throttle") throttle = int.Parse(args[i + 1]);
            }
            MwsServer server = new MwsServer(args[0], page, throttle);
            server.Start(int.Parse(args[1]));
            Console.WriteLine("Orders service stand-in on http://127.0.0.1:" + args[1] + "/ (page size " + page + ", throttled requests " + throttle + "); Ctrl+C stops it");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
