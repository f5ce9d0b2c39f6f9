// Starts the market data server stand-in: H5Server <ip> <port> <data file>. Runs until killed.
using System;
using System.Threading;

namespace H5Server
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.WriteLine("usage: H5Server <ip> <port> <data file>");
                Environment.Exit(1);
            }
            MarketDataServer server = new MarketDataServer(args[2]);
            int port = server.Start(args[0], int.Parse(args[1]));
            Console.WriteLine("market data server stand-in listening on {0}:{1}", args[0], port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
