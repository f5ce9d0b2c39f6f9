/*
 * Exercises QuoteServer end to end through the shared Relay fixture, which xUnit builds once for
 * this class and hands to the constructor, so every test talks to the same server and its quote
 * cache. Most tests open a Relay.Client, which connects and logs in, and then pick replies out by
 * their code. The others use raw sockets to send hand-built text ending in byte 11, where a null
 * from Receive means the server closed the connection. Tests that read cached quotes first wait
 * until quotes for the codes they need have been pushed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using CommonClassLib;
using Xunit;

namespace UFXQuoteLib.Tests
{
    public class QuoteServerTests : IClassFixture<Relay>
    {
        /// <summary>
        /// Shared by every test in this class, so server state such as cached quotes carries over
        /// from one test to the next.
        /// </summary>
        private readonly Relay relay;

        public QuoteServerTests(Relay relay)
        {
            this.relay = relay;
        }

        [Fact]
        public void StartServer_SkipsTheDeadServer_AndPushesQuotesToEveryLoggedInClient()
        {
            Relay.Client first = new Relay.Client(relay.Port, "first");
            Relay.Client second = new Relay.Client(relay.Port, "second");

            // Both clients getting QUOTE pushes shows the server went past the unreachable first
            // address and reached the live one.
            first.WaitForQuotes("600000", "000001");
            // Each QUOTE push carries exactly one MarketInfo, so Single fails if a push holds
            // more.
            Assert.Single(Relay.Client.MarketInfos(second.Next("QUOTE")));
        }

        [Fact]
        public void Quote_ConvertsEach3001Record()
        {
            Relay.Client client = new Relay.Client(relay.Port);
            Dictionary<string, MarketInfo> byTime = new Dictionary<string, MarketInfo>();
            // Keeps pulling pushes until all three times have been seen, and later pushes with the
            // same time overwrite earlier ones; if a time never comes, Relay.Next throws after its
            // ten-second limit.
            while (!byTime.ContainsKey("09:30:00 000") || !byTime.ContainsKey("09:30:01 000") || !byTime.ContainsKey("10:00:15 500"))
            {
                MarketInfo quote = Relay.Client.MarketInfos(client.Next("QUOTE")).Single();
                byTime[quote.time] = quote;
            }

            MarketInfo morning = byTime["09:30:00 000"];
            Assert.Equal(new[] { "600000", "10.123", "150000", "10.05", "9.045", "11.055", "SH" },
                new[] { morning.code, morning.currPrice, morning.currNumber, morning.oldClose, morning.limitDownPrice, morning.limitUpPrice, morning.exchangeCode });
            // Sizes are hundreds rounded half to even: 1250 -> 12, 1350 -> 14, 1251 -> 13.
            Assert.Equal(new[] { "10.12", "12", "14", "13", "10.13", "22", "24" },
                new[] { morning.buyPrice, morning.buyNumber, morning.buyNumber2, morning.buyNumber3, morning.salePrice, morning.saleNumber, morning.saleNumber2 });
            // The second record's type is asserted as "Z" on the next line, so each record keeps
            // its own type.
            Assert.Equal("2", morning.type);
            // The next line repeats the fill count 120, the one after moves it to 125.
            Assert.Equal(new[] { "Z", "120", "0" }, new[] { byTime["09:30:01 000"].type, byTime["09:30:01 000"].filledNum, byTime["09:30:01 000"].buyPrice3 });
            // The same fixture yields SH for 600000 and SZ here, so the exchange code depends on
            // the record's market.
            Assert.Equal("SZ", byTime["10:00:15 500"].exchangeCode);
        }

        [Fact]
        public void Login_NeedsAccountNoEqualToClientNo()
        {
            Socket accepted = Relay.Raw(relay.Port);
            Relay.Send(accepted, "code=LOGIN&accountNo=raw&clientNo=raw\v");
            // An accepted login is echoed back with errorCode=0 added.
            Assert.Equal("code=LOGIN&accountNo=raw&clientNo=raw&errorCode=0", Relay.Receive(accepted));

            Socket refused = Relay.Raw(relay.Port);
            Relay.Send(refused, "code=LOGIN&accountNo=raw&clientNo=wrong\v");
            // A refused login gets no error reply: the server closes the socket, so Receive
            // returns null.
            Assert.Null(Relay.Receive(refused));
        }

        [Fact]
        public void QueryExchangesAndStocks_ListTheLoadedMarkets()
        {
            Relay.Client client = new Relay.Client(relay.Port);

            client.Quotes.QueryExchanges();
            // Markets come back comma-joined in the order they were given to the QuoteServer
            // constructor.
            Assert.Equal("XSHG,XSHE", client.Next("QUERY_EXCHANGES_RETURN").infoT);
            client.Quotes.QueryStockOfExchange("XSHE");
            Assert.Equal("000001,000002", client.Next("QUERY_STOCKS_RETURN").infoT);
            client.Quotes.QueryStockOfExchange("XNAS");
            // An unknown market yields an empty list and the connection stays open.
            Assert.Equal("", client.Next("QUERY_STOCKS_RETURN").infoT);
        }

        [Fact]
        public void QueryQuote_GivesAllCachedQuotesOrTheListedOnes()
        {
            Relay.Client client = new Relay.Client(relay.Port);
            // QueryQuote answers from the server's cache, so both quotes must have been pushed
            // first.
            client.WaitForQuotes("600000", "000001");

            client.Quotes.QueryQuote();
            Assert.Equal(new[] { "000001", "600000" }, Relay.Client.MarketInfos(client.Next("QUERY_QUOTE_RETURN")).Select(q => q.code).OrderBy(c => c));
            // 600570 is a stock without quotes, so it is left out.
            client.Quotes.QueryQuote(new[] { "600570", "000001" });
            MarketInfo quote = Relay.Client.MarketInfos(client.Next("QUERY_QUOTE_RETURN")).Single();
            Assert.Equal(new[] { "000001", "SZ" }, new[] { quote.code, quote.exchangeCode });
        }

        [Fact]
        public void QueryBeforeLogin_OrUnknownCode_ClosesTheConnection()
        {
            Socket early = Relay.Raw(relay.Port);
            Relay.Send(early, "code=QUERY_EXCHANGES&accountNo=raw&infoT=\v");
            // A query sent before any login closes the connection.
            Assert.Null(Relay.Receive(early));

            Socket unknown = Relay.Raw(relay.Port);
            Relay.Send(unknown, "code=LOGIN&accountNo=odd&clientNo=odd\v");
            Assert.NotNull(Relay.Receive(unknown));
            Relay.Send(unknown, "code=SUBSCRIBE&accountNo=odd\v");
            // After a valid login, an unrecognised code such as SUBSCRIBE also closes the
            // connection.
            Assert.Null(Relay.Receive(unknown));
        }

        [Fact]
        public void Framing_SplitsSeveralMessagesInOneRead_AndJoinsOneSplitOverTwo()
        {
            Socket socket = Relay.Raw(relay.Port);
            // One send carries two whole messages plus the head of a third, and both replies must
            // come back in order.
            Relay.Send(socket, "code=LOGIN&accountNo=frame&clientNo=frame\vcode=QUERY_EXCHANGES&accountNo=frame&infoT=\vcode=QUERY_STO");
            Assert.StartsWith("code=LOGIN&", Relay.Receive(socket));
            Assert.StartsWith("code=QUERY_EXCHANGES_RETURN&", Relay.Receive(socket));
            // The pause makes the tail arrive in a separate read, so the server has to keep the
            // partial text and join it.
            Thread.Sleep(100);
            Relay.Send(socket, "CKS&accountNo=frame&infoT=XSHG\v");
            // The comma inside infoT goes over the wire percent-encoded as %2C.
            Assert.Equal("code=QUERY_STOCKS_RETURN&accountNo=frame&infoT=600000%2C600570", Relay.Receive(socket));
        }

        [Fact]
        public void NetInfo_SurvivesTheWireWithAnyText()
        {
            // Mixes every separator the format uses (&, =, |, %) with a newline, a space and
            // non-ASCII text.
            string text = "a&b=c|d%e\nf 中文";
            NetInfo sent = new NetInfo { code = "X", accountNo = text, infoT = "" };
            NetInfo read = new NetInfo();
            // The appended unknown key is ignored when reading.
            read.MyReadString(sent.MyToString() + "&unknown=1");

            // An empty infoT comes back as empty, while the never-set clientNo stays null.
            Assert.Equal(new[] { "X", text, "", null }, new[] { read.code, read.accountNo, read.infoT, read.clientNo });
            // The encoded text holds no raw '|', so two joined objects split into exactly two
            // pieces.
            Assert.Equal(2, CommonFunction.ObjectListToString(new List<NetParent> { sent, sent }).Split('|').Length);
        }
    }
}
