// QuoteDemo <tcp port> <ip:port[,ip:port...] of market servers> <markets, comma-separated> <user> <password>
// Starts a QuoteServer, then drives a QuoteClient through connect, login, exchanges, stocks and
// quotes, printing every event, each pushed QUOTE included, until Enter.
using System;
using System.Linq;
using System.Threading;
using UFXQuoteLib;
using UFXQuoteLib.Server;

namespace QuoteDemo
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length != 5)
            {
                Console.WriteLine("usage: QuoteDemo <tcp port> <ip:port[,ip:port...]> <markets> <user> <password>");
                Environment.Exit(1);
            }
            int port = int.Parse(args[0]);
            var servers = args[1].Split(',').Select(s => s.Split(':')).ToDictionary(s => s[0], s => int.Parse(s[1]));
            QuoteServer server = new QuoteServer("127.0.0.1", port, servers, args[2].Split(','));
            server.StartServer();
            // The listener opens as soon as the subscription is sent; a second's pause lets the
            // first quotes reach the cache before the client asks for them.
            Thread.Sleep(1000);

            QuoteClient client = new QuoteClient("127.0.0.1", port);
            client.OnConnected += (ok, message) =>
            {
                Console.WriteLine("connected: {0} {1}", ok, message);
                if (ok) client.Login(args[3], args[4]);
            };
            client.OnLoginResultArrived += (ok, message) =>
            {
                Console.WriteLine("login: {0} {1}", ok, message);
                if (ok) client.QueryExchanges();
            };
            client.OnQueryExchangesArrived += info =>
            {
                Console.WriteLine("{0}: {1}", info.code, info.infoT);
                foreach (string exchange in info.infoT.Split(',', StringSplitOptions.RemoveEmptyEntries))
                    client.QueryStockOfExchange(exchange);
            };
            client.OnQueryStocksArrived += info =>
            {
                Console.WriteLine("{0}: {1}", info.code, info.infoT);
                client.QueryQuote(info.infoT.Split(',', StringSplitOptions.RemoveEmptyEntries));
            };
            client.OnQueryQuoteArrived += info => Console.WriteLine("{0}: {1}", info.code, info.infoT);
            client.OnQuoteArrived += info => Console.WriteLine("{0}: {1}", info.code, info.infoT);
            client.Connect();

            Console.ReadLine();
            server.StopServer();
        }
    }
}
