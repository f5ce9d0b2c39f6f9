/*
 * Builds servers separately from the shared fixture, because these tests stop, restart or
 * reconfigure them. The tests cover starting with no reachable upstream, a stop and restart that a
 * client rides through by reconnecting itself, and quotes from a market with no exchange mapping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using CommonClassLib;
using UFXQuoteLib.Server;
using Xunit;

namespace UFXQuoteLib.Tests
{
    public class StartStopTests
    {
        [Fact]
        public void StartServer_WithNoLiveServer_LeavesTheListenerClosed()
        {
            int port = Relay.FreePort();
            QuoteServer server = new QuoteServer("127.0.0.1", port, new Dictionary<string, int> { { "127.0.0.2", Relay.FreePort() } }, new[] { "XSHG" });

            server.StartServer();

            // With no upstream reachable, StartServer never opens the listener, so the connection
            // is refused.
            Assert.Throws<SocketException>(() => Relay.Raw(port));
        }

        [Fact]
        public void StopServer_ThenRestartServer_TheClientReconnectsByItself()
        {
            using (Relay relay = new Relay())
            {
                Relay.Client client = new Relay.Client(relay.Port);

                relay.Server.StopServer();
                // Stopping the server raises a failed OnConnected event on the client.
                Assert.False(Relay.Next(client.Connected).Item1);
                Assert.Throws<SocketException>(() => Relay.Raw(relay.Port));
                // Long enough for a reconnect to fail while the listener is closed.
                Thread.Sleep(2500);
                relay.Server.RestartServer();

                Assert.True(Relay.Next(client.Connected).Item1);
                // The reconnected client has to log in again before it can query.
                client.LogIn("demo");
                client.Quotes.QueryExchanges();
                Assert.Equal("XSHG,XSHE", client.Next("QUERY_EXCHANGES_RETURN").infoT);
            }
        }

        [Fact]
        public void Quote_OfAnUnmappedMarket_HasNoExchangeCode()
        {
            string dataFile = Path.GetTempFileName();
            // Renames the XSHE market to XHKG in a copy of the data, and the relay loads only
            // XHKG, so the 000001 quote comes from a market with no mapping.
            File.WriteAllLines(dataFile, File.ReadAllLines(Relay.DataFile).Select(l => l.Replace("XSHE", "XHKG")));
            using (Relay relay = new Relay(dataFile, "XHKG"))
            {
                MarketInfo quote = Relay.Client.MarketInfos(new Relay.Client(relay.Port).Next("QUOTE")).Single();

                // An unmapped market gives an empty exchange code, not a missing one.
                Assert.Equal(new[] { "000001", "" }, new[] { quote.code, quote.exchangeCode });
            }
            File.Delete(dataFile);
        }
    }
}
