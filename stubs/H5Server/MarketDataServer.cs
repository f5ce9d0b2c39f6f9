// Stand-in for the market data server that the H5 SDK talks to, which can't be had here. Every
// answer is computed from the request and the data file: the speed-test probe, a session login
// (any user and password: sign-in is not rebuilt) followed by the 1004 market list, the 2002
// market types, the 2003 stock list, and after a 4001 subscription a 3001 at once and then once a second.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Hundsun.H5.SDK;

namespace H5Server
{
    public class MarketDataServer
    {
        private class Market
        {
            public string Code;
            public string TradingDay;
            public List<string[]> Types;
            public List<string[]> Stocks = new List<string[]>();
        }

        private readonly List<Market> markets = new List<Market>();
        private readonly Dictionary<string, List<string[]>> quotes = new Dictionary<string, List<string[]>>();
        /// <summary>
        /// The tag of each field of a quote line: code, time, last, volume, open, close, previous
        /// close, high, low, limit down, limit up, open interest, fills; bids and asks follow.
        /// </summary>
        private static readonly int[] QuoteTags = { 0, 48, 10178, 31, 30, 10018, 10204, 140, 332, 333, 20029, 20028, 95, 387 };
        private TcpListener listener;
        private int openSessions = 0;

        /// <summary>
        /// Reads the data file: one record a line, '#' starts a comment.
        /// </summary>
        public MarketDataServer(string dataFile)
        {
            foreach (string raw in File.ReadAllLines(dataFile))
            {
                string[] fields = raw.Split('#')[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length == 0) continue;
                switch (fields[0])
                {
                    case "market":
                        markets.Add(new Market { Code = fields[1], TradingDay = fields[2], Types = fields.Skip(3).Select(t => t.Split(':')).ToList() });
                        break;
                    case "stock":
                        markets.First(m => m.Code == fields[1]).Stocks.Add(fields.Skip(2).ToArray());
                        break;
                    case "quote":
                        if (!quotes.ContainsKey(fields[1])) quotes.Add(fields[1], new List<string[]>());
                        quotes[fields[1]].Add(fields);
                        break;
                    default:
                        throw new FormatException("unknown record: " + raw);
                }
            }
        }

        /// <summary>
        /// Listens in the background and returns the port, which port 0 leaves to the system.
        /// </summary>
        public int Start(string ip, int port)
        {
            listener = new TcpListener(IPAddress.Parse(ip), port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client;
                    try
                    {
                        client = listener.AcceptTcpClient();
                    }
                    catch (SocketException)
                    {
                        return;
                    }
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        private void Serve(TcpClient client)
        {
            bool loggedIn = false;
            Dictionary<string, string> subscribed = new Dictionary<string, string>();
            Dictionary<string, int> next = new Dictionary<string, int>();
            using (client)
            {
                StreamReader reader = Message.Reader(client.GetStream());
                StreamWriter writer = Message.Writer(client.GetStream());
                Action<Message> send = m =>
                {
                    lock (writer) writer.WriteLine(m.ToLine());
                };
                try
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        Message request = Message.FromLine(line);
                        Message reply = new Message { FunctionID = request.FunctionID, BizID = request.BizID, PacketType = 1 };
                        switch (request.FunctionID)
                        {
                            case Message.Probe:
                                reply.GetItem(1).SetInt32((UInt32)openSessions, 0);
                                break;
                            case Message.Login:
                                loggedIn = true;
                                Interlocked.Increment(ref openSessions);
                                send(reply);
                                reply = new Message { FunctionID = 1004, BizID = request.BizID, PacketType = 1 };
                                IGroup opened = reply.SetGroup(20052);
                                markets.ForEach(m => opened.AddRecord().GetItem(20018).SetString(m.Code, 0));
                                break;
                            case 2002:
                                MarketTypes(request, reply);
                                break;
                            case 2003:
                                MarketReference(request, reply);
                                break;
                            case 4001:
                                bool first;
                                lock (subscribed)
                                {
                                    first = subscribed.Count == 0;
                                    IGroup securities = request.GetBody().GetGroup(20030);
                                    for (int i = 0; securities != null && i < securities.RecordCount; i++)
                                        subscribed[securities.GetRecord(i).GetItem(48).GetString(0)] = securities.GetRecord(i).GetItem(167).GetString(0);
                                }
                                // The first quotes go at once; then one push a second until the link is gone.
                                reply = Quotes(subscribed, next);
                                if (first) new Thread(() =>
                                {
                                    try
                                    {
                                        while (true)
                                        {
                                            Thread.Sleep(1000);
                                            send(Quotes(subscribed, next));
                                        }
                                    }
                                    catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
                                    {
                                    }
                                }) { IsBackground = true }.Start();
                                break;
                            default:
                                Fail(reply, "unknown function " + request.FunctionID);
                                break;
                        }
                        send(reply);
                    }
                }
                catch (IOException)
                {
                }
                finally
                {
                    if (loggedIn) Interlocked.Decrement(ref openSessions);
                }
            }
        }

        private static void Fail(Message reply, string text)
        {
            reply.GetHead().GetItem(19).SetInt32(1, 0);
            reply.GetHead().GetItem(20).SetString(text, 0);
        }

        /// <summary>
        /// 2002: for each market asked, its trading day and the scale of each of its types.
        /// </summary>
        private void MarketTypes(Message request, Message reply)
        {
            IGroup asked = request.GetBody().GetGroup(30065);
            IGroup answered = reply.SetGroup(30065);
            for (int i = 0; asked != null && i < asked.RecordCount; i++)
            {
                string code = asked.GetRecord(i).GetItem(20018).GetString(0);
                Market market = markets.FirstOrDefault(m => m.Code == code);
                if (market == null)
                {
                    Fail(reply, "unknown market " + code);
                    return;
                }
                Record record = (Record)answered.AddRecord();
                record.GetItem(20018).SetString(market.Code, 0);
                record.GetItem(230).SetString(market.TradingDay, 0);
                IGroup types = record.SetGroup(20022);
                foreach (string[] type in market.Types)
                {
                    IRecord typeRecord = types.AddRecord();
                    typeRecord.GetItem(167).SetString(type[0], 0);
                    typeRecord.GetItem(20024).SetString(type[1], 0);
                }
            }
        }

        /// <summary>
        /// 2003: the stocks of the market asked.
        /// </summary>
        private void MarketReference(Message request, Message reply)
        {
            string code = request.GetItem(167).GetString(0);
            Market market = markets.FirstOrDefault(m => m.Code == code);
            if (market == null)
            {
                Fail(reply, "unknown market " + code);
                return;
            }
            reply.GetItem(103).SetString("zh", 0);
            reply.GetItem(20019).SetString(market.Code, 0);
            reply.GetItem(20018).SetString(market.Code, 0);
            IGroup stocks = reply.SetGroup(20030);
            foreach (string[] stock in market.Stocks)
            {
                IRecord record = stocks.AddRecord();
                record.GetItem(48).SetString(stock[0], 0);
                record.GetItem(55).SetString(stock[1], 0);
                record.GetItem(167).SetString(stock[2], 0);
            }
        }

        /// <summary>
        /// A 3001 with a record for each subscribed code that has quote lines, each code taking
        /// its next line and starting over after its last.
        /// </summary>
        private Message Quotes(Dictionary<string, string> subscribed, Dictionary<string, int> next)
        {
            Message push = new Message { FunctionID = 3001, PacketType = 1 };
            IGroup records = push.SetGroup(20030);
            lock (subscribed)
            {
                foreach (KeyValuePair<string, string> code in subscribed.Where(s => quotes.ContainsKey(s.Key)))
                {
                    int index = next.ContainsKey(code.Key) ? next[code.Key] : 0;
                    next[code.Key] = (index + 1) % quotes[code.Key].Count;
                    string[] quote = quotes[code.Key][index];
                    Record record = (Record)records.AddRecord();
                    record.GetItem(167).SetString(code.Value, 0);
                    for (int field = 1; field < QuoteTags.Length; field++)
                        record.GetItem(QuoteTags[field]).SetString(quote[field], 0);
                    Levels(record.SetGroup(10068), quote[14]);
                    Levels(record.SetGroup(10069), quote[15]);
                }
            }
            return push;
        }

        private static void Levels(IGroup group, string levels)
        {
            foreach (string level in levels.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                IRecord record = group.AddRecord();
                record.GetItem(20067).SetString(level.Split(':')[0], 0);
                record.GetItem(39).SetString(level.Split(':')[1], 0);
            }
        }
    }
}
