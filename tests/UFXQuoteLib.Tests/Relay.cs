/*
 * Builds the test environment: a MarketDataServer fed from marketdata.txt, and a QuoteServer on a
 * free port whose upstream list puts an address with nothing listening ahead of the live one.
 * Client wraps QuoteClient and forwards its events into blocking queues, so tests can wait on them
 * through the shared Next with its ten-second limit. Raw, Send and Receive let tests speak the
 * wire format by hand. Dispose stops the QuoteServer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using CommonClassLib;
using H5Server;
using UFXQuoteLib;
using UFXQuoteLib.Server;
using Xunit;

namespace UFXQuoteLib.Tests
{
    /// <summary>
    /// A market data server stand-in and a QuoteServer started on it, with a dead address listed
    /// first; clients that talk to it through QuoteClient or a raw socket.
    /// </summary>
    public class Relay : IDisposable
    {
        public static readonly string DataFile = Path.Combine(AppContext.BaseDirectory, "marketdata.txt");
        public readonly QuoteServer Server;
        /// <summary>
        /// Chosen during field initialisation, before the constructor body runs, so the QuoteServer
        /// below listens on it.
        /// </summary>
        public readonly int Port = FreePort();

        public Relay() : this(DataFile, "XSHG", "XSHE")
        {
        }

        internal Relay(string dataFile, params string[] markets)
        {
            // Started on port 0, and the port it returns is the live upstream entry given to the
            // QuoteServer.
            int h5Port = new MarketDataServer(dataFile).Start("127.0.0.1", 0);
            Server = new QuoteServer("127.0.0.1", Port, new Dictionary<string, int> { { "127.0.0.2", FreePort() }, { "127.0.0.1", h5Port } }, markets);
            Server.StartServer();
        }

        public void Dispose()
        {
            Server.StopServer();
        }

        /// <summary>
        /// Binds to port 0 so the OS chooses a free loopback port, reads that port back, then
        /// releases it for the caller.
        /// </summary>
        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Takes items until one matches, and drops the ones that do not match, so later calls
        /// never see them. The ten-second deadline covers the whole search, and the wait is clamped
        /// at zero because TryTake rejects negative timeouts. It throws TimeoutException when
        /// nothing matches in time.
        /// </summary>
        public static T Next<T>(BlockingCollection<T> events, Func<T, bool> match = null)
        {
            T item;
            DateTime deadline = DateTime.Now.AddSeconds(10);
            while (events.TryTake(out item, deadline - DateTime.Now > TimeSpan.Zero ? deadline - DateTime.Now : TimeSpan.Zero))
                if (match == null || match(item)) return item;
            throw new TimeoutException("no matching event");
        }

        /// <summary>
        /// A QuoteClient connected and logged in, with every event it raises queued.
        /// </summary>
        public class Client
        {
            public readonly QuoteClient Quotes;
            /// <summary>
            /// Receives one entry per OnConnected event, including later disconnects and
            /// reconnects, which StartStopTests waits on.
            /// </summary>
            public readonly BlockingCollection<Tuple<bool, string>> Connected = new BlockingCollection<Tuple<bool, string>>();
            public readonly BlockingCollection<NetInfo> Replies = new BlockingCollection<NetInfo>();

            private readonly BlockingCollection<bool> login = new BlockingCollection<bool>();

            public Client(int port, string user = "demo")
            {
                Quotes = new QuoteClient("127.0.0.1", port);
                Quotes.OnConnected += (ok, message) => Connected.Add(Tuple.Create(ok, message));
                Quotes.OnLoginResultArrived += (ok, message) => login.Add(ok);
                // All four reply events feed one queue, and Next(code) filters it, so QUOTE pushes
                // pulled while waiting for a query reply are lost.
                Quotes.OnQueryExchangesArrived += Replies.Add;
                Quotes.OnQueryStocksArrived += Replies.Add;
                Quotes.OnQueryQuoteArrived += Replies.Add;
                Quotes.OnQuoteArrived += Replies.Add;
                Quotes.Connect();
                // The connection must be confirmed before Login is sent.
                Assert.True(Relay.Next(Connected).Item1);
                LogIn(user);
            }

            public void LogIn(string user)
            {
                Quotes.Login(user, user);
                // Blocks until the login result arrives and fails the test if it is false.
                Assert.True(Relay.Next(login));
            }

            public NetInfo Next(string code)
            {
                return Relay.Next(Replies, r => r.code == code);
            }

            /// <summary>
            /// Waits until a QUOTE of each code has arrived, so the server's cache holds them all.
            /// </summary>
            public void WaitForQuotes(params string[] codes)
            {
                HashSet<string> left = new HashSet<string>(codes);
                // Ends only when every code has been seen; a code that is never pushed ends in a
                // TimeoutException from Next.
                while (left.Count > 0)
                    MarketInfos(Next("QUOTE")).ForEach(q => left.Remove(q.code));
            }

            public static List<MarketInfo> MarketInfos(NetInfo reply)
            {
                List<MarketInfo> quotes = new List<MarketInfo>();
                // infoT holds MarketInfo records joined by '|', and empty pieces are skipped, so
                // an empty infoT gives an empty list.
                foreach (string one in reply.infoT.Split('|', StringSplitOptions.RemoveEmptyEntries))
                {
                    MarketInfo quote = new MarketInfo();
                    quote.MyReadString(one);
                    quotes.Add(quote);
                }
                return quotes;
            }
        }

        /// <summary>
        /// A bare socket speaking the wire format: text, then byte 11.
        /// </summary>
        public static Socket Raw(int port)
        {
            // The ten-second receive timeout makes a silent server raise a SocketException instead
            // of hanging the test.
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) { ReceiveTimeout = 10000 };
            socket.Connect(IPAddress.Loopback, port);
            return socket;
        }

        public static void Send(Socket socket, string text)
        {
            // Nothing is appended, so callers add byte 11 themselves and can send partial frames.
            socket.Send(Encoding.UTF8.GetBytes(text));
        }

        /// <summary>
        /// The next whole message, or null when the server closed the connection.
        /// </summary>
        public static string Receive(Socket socket)
        {
            List<byte> message = new List<byte>();
            byte[] one = new byte[1];
            // Reads one byte at a time; Receive returns 0 when the server closes the connection,
            // which ends the loop with null.
            while (socket.Receive(one) == 1)
            {
                // The byte-11 terminator is never added to the message.
                if (one[0] == 11) return Encoding.UTF8.GetString(message.ToArray());
                message.Add(one[0]);
            }
            return null;
        }
    }
}
