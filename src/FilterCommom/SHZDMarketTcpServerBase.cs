/*
 * Runs a TCP server whose clients exchange UTF-8 text messages, each ended by the terminator byte.
 * OnAccept records each connection with its own MessageBuffer. OnReceive feeds that connection's
 * bytes through the buffer and passes each whole message to doReceivedOneData. OnClose drops the
 * entry. Subclasses that override OnAccept or OnClose must call the base, or incoming data is
 * ignored or entries pile up.
 */
using System;
using System.Collections.Concurrent;
using CommonClassLib;
using HPSocketCS;

namespace FilterCommom
{
    /// <summary>
    /// A connection accepted by SHZDMarketTcpServerBase.
    /// </summary>
    public class ShZdServerClient
    {
        public IntPtr ConnId { get; set; }
        public string IpAddress { get; set; }
        public ushort Port { get; set; }
    }

    /// <summary>
    /// TCP server of the relay: keeps one ShZdServerClient a connection, splits each connection's
    /// bytes on the terminator into whole messages for doReceivedOneData, and raises OnClose when
    /// a client goes, whoever closed it.
    /// </summary>
    public class SHZDMarketTcpServerBase
    {
        public string listenIp;
        public int listenPort;
        protected bool isLog;
        private readonly byte terminator;
        private readonly TcpServer server = new TcpServer();
        /// <summary>
        /// Each connection has its own buffer, so partial messages from different clients never
        /// mix.
        /// </summary>
        private readonly ConcurrentDictionary<IntPtr, (ShZdServerClient Client, MessageBuffer Buffer)> clients = new ConcurrentDictionary<IntPtr, (ShZdServerClient, MessageBuffer)>();

        public SHZDMarketTcpServerBase(string ip, int port, bool isLog, byte terminator)
        {
            listenIp = ip;
            listenPort = port;
            this.isLog = isLog;
            this.terminator = terminator;
            server.OnAccept += OnAccept;
            server.OnReceive += OnReceive;
            server.OnClose += OnClose;
            server.OnError += OnError;
        }

        public bool Start()
        {
            // The cast wraps ports above 65535; for example, 65536 becomes 0.
            return server.Start(listenIp, (ushort)listenPort);
        }

        public bool ShutDown()
        {
            return server.Stop();
        }

        public virtual bool SendData(string data, ShZdServerClient client)
        {
            // The message "ab" goes out as its two UTF-8 bytes followed by the terminator, so the
            // peer's buffer can split it off.
            byte[] framed = MessageBuffer.Frame(data, terminator);
            return server.Send(client.ConnId, framed, framed.Length);
        }

        public bool CloseOneClientConnect(ShZdServerClient client)
        {
            return server.Disconnect(client.ConnId);
        }

        public virtual HandleResult OnAccept(IntPtr connId, IntPtr pClient)
        {
            string address;
            ushort port;
            server.GetRemoteAddress(connId, out address, out port);
            // The indexer overwrites any entry already under this id, so a reused id starts with
            // an empty buffer.
            clients[connId] = (new ShZdServerClient { ConnId = connId, IpAddress = address, Port = port }, new MessageBuffer(terminator));
            return HandleResult.Ok;
        }

        public virtual HandleResult OnClose(IntPtr connId)
        {
            // Any bytes still waiting for a terminator are discarded with the entry.
            clients.TryRemove(connId, out _);
            return HandleResult.Ok;
        }

        public virtual HandleResult OnError(IntPtr connId, SocketOperation enOperation, int errorCode)
        {
            return HandleResult.Ok;
        }

        public virtual void doReceivedOneData(ShZdServerClient client, string data)
        {
        }

        private HandleResult OnReceive(IntPtr connId, byte[] data)
        {
            // A connection with no entry, because base OnAccept did not run or OnClose already
            // removed it, has its bytes ignored.
            if (!clients.TryGetValue(connId, out (ShZdServerClient Client, MessageBuffer Buffer) connection))
                return HandleResult.Ignore;
            // One read can yield zero or several messages. A trailing fragment stays buffered
            // until a later read brings its terminator.
            foreach (string one in connection.Buffer.Append(data))
                doReceivedOneData(connection.Client, one);
            return HandleResult.Ok;
        }
    }
}
