/*
 * Runs a TCP server that accepts clients, requires a LOGIN message before anything else, and hands
 * the three query message kinds to an overridable hook. The nested server class wraps the socket
 * base, logs each event, and forwards received text and closed connection ids through two events
 * that the outer class subscribes to in its constructor. Logged-in clients are kept in a
 * dictionary keyed by connection id, which the receive, close, disconnect, stop and broadcast
 * paths share, and every access to it takes a lock on it. Subclasses answer queries through
 * DealMessage and push data with SendInfo or SendToALL after Start has succeeded.
 */
using HPSocketCS;
using CommonClassLib;
using System;
using System.Collections.Generic;
using System.Linq;
using FilterCommom;
using CommonClassLib.Log;

namespace UFXQuoteLib.Server
{
    public class TcpSupporter
    {
        /// <summary>
        /// Adds logging around the base server callbacks and turns received messages and closed
        /// connections into the two events below.
        /// </summary>
        protected class TcpServerBase : SHZDMarketTcpServerBase
        {
            /// <summary>
            /// Starts as a no-op delegate so it can be invoked without a null check; Remove only
            /// takes out the handler passed in, so after adding and removing one handler the field
            /// is back to the no-op.
            /// </summary>
            Action<ShZdServerClient, string> OnClientRequestedAc = (client, data) => { };
            public event Action<ShZdServerClient, string> OnClientRequested
            {
                add
                {
                    Action<ShZdServerClient, string> tmpAc;
                    Action<ShZdServerClient, string> orgAc;
                    do
                    {
                        // Lock-free add: it builds the combined delegate from a snapshot and
                        // stores it only if the field still holds that snapshot, and otherwise
                        // retries, so concurrent subscribers never overwrite each other.
                        tmpAc = OnClientRequestedAc;
                        orgAc = Action<ShZdServerClient, string>.Combine(tmpAc, value) as Action<ShZdServerClient, string>;
                    } while (System.Threading.Interlocked.CompareExchange(ref OnClientRequestedAc, orgAc, tmpAc) != tmpAc);
                }
                remove
                {
                    Action<ShZdServerClient, string> tmpAc;
                    Action<ShZdServerClient, string> orgAc;
                    do
                    {
                        // Same compare-and-swap retry as the add accessor, using Remove on the
                        // snapshot instead of Combine.
                        tmpAc = OnClientRequestedAc;
                        orgAc = Action<ShZdServerClient, string>.Remove(tmpAc, value) as Action<ShZdServerClient, string>;
                    } while (System.Threading.Interlocked.CompareExchange(ref OnClientRequestedAc, orgAc, tmpAc) != tmpAc);
                }
            }
            /// <summary>
            /// The connection-closed event uses the same no-op default and lock-free accessors as
            /// OnClientRequested.
            /// </summary>
            Action<int> OnClientClosedAc = (id) => { };
            public event Action<int> OnClientClosed
            {
                add
                {
                    Action<int> tmpAc;
                    Action<int> orgAc;
                    do
                    {
                        tmpAc = OnClientClosedAc;
                        orgAc = Action<int>.Combine(tmpAc, value) as Action<int>;
                    } while (System.Threading.Interlocked.CompareExchange(ref OnClientClosedAc, orgAc, tmpAc) != tmpAc);
                }
                remove
                {
                    Action<int> tmpAc;
                    Action<int> orgAc;
                    do
                    {
                        tmpAc = OnClientClosedAc;
                        orgAc = Action<int>.Remove(tmpAc, value) as Action<int>;
                    } while (System.Threading.Interlocked.CompareExchange(ref OnClientClosedAc, orgAc, tmpAc) != tmpAc);
                }
            }
            public TcpServerBase(string ip, int port, bool isLog)
                : base(ip, port, isLog, 11)
            { 
            
            }
            public override bool SendData(string data, ShZdServerClient client)
            {
                // Client labels are built as ip:port_connId throughout, and the same format
                // appears in every log line that names a client.
                LogManagement.Log("publisher", Level.DEBUG, "send a message to [{0}]. \r\n msgLength:{1}", client.IpAddress + ":" + client.Port.ToString() + "_" + client.ConnId.ToInt32().ToString(), data.Length.ToString());
                bool result = base.SendData(data, client);
                LogManagement.Log("publisher", Level.DEBUG, "send result:{0}", result.ToString());
                return result;
            }
            public override HandleResult OnClose(IntPtr connId)
            {
                LogManagement.Log("publisher", Level.DEBUG, "on closed! id:{0}", connId.ToInt32().ToString());
                // Subscribers are told about the closed id before the base class handles the
                // close.
                OnClientClosedAc(connId.ToInt32());
                return base.OnClose(connId);
            }
            public override HandleResult OnAccept(IntPtr connId, IntPtr pClient)
            {
                LogManagement.Log("publisher", Level.DEBUG, "on client connected! id:{0} client:{1}", connId.ToInt32().ToString(), pClient.ToInt32().ToString());
                return base.OnAccept(connId, pClient);
            }
            public override HandleResult OnError(IntPtr connId, SocketOperation enOperation, int errorCode)
            {
                LogManagement.Log("publisher", Level.DEBUG, "on error! id:{0} operation:{1} errorCode:{2}", connId.ToInt32().ToString(), enOperation.ToString(), errorCode.ToString());
                return base.OnError(connId, enOperation, errorCode);
            }


            public override void doReceivedOneData(ShZdServerClient client, string data)
            {
                LogManagement.Log("publisher", Level.DEBUG, "got a message from [{0}] \r\n msg:{1}", client.IpAddress + ":" + client.Port.ToString() + "_" + client.ConnId.ToInt32().ToString(), data);
                try
                {
                    // A handler that throws is caught and logged here, so the exception does not
                    // reach the base server's receive path.
                    OnClientRequestedAc(client, data);
                }
                catch (Exception ex)
                {
                    LogManagement.Log("publisher", Level.ERROR, "error! [{0}] \r\n data:{1} \r\n message:{2} \r\n track:{3}", client.IpAddress + ":" + client.Port.ToString() + "_" + client.ConnId.ToInt32().ToString(), data, ex.Message, ex.StackTrace);
                }

            }
        }
        private TcpServerBase server;
        bool IsLog = false;
        bool IsZipMessge = false;
        bool IsEncodeMessage = false;
        /// <summary>
        /// Logged-in clients keyed by the int form of their connection id, which is also stored as
        /// ClientModel.ClientID, so lookups by key and by ClientID find the same entry.
        /// </summary>
        Dictionary<int, ClientModel> ClientsBuffer = new Dictionary<int, ClientModel>();
        public TcpSupporter(string ip="192.168.1.79", int port=8899, bool isLog=false, bool zipMsg=false, bool encodeMsg=false) {
            IsLog = isLog;
            IsZipMessge = zipMsg;
            IsEncodeMessage = encodeMsg;
            server = new TcpServerBase(ip, port, IsLog);
            // Both handlers are attached before Start can be called, so no message or close event
            // arrives unhandled.
            server.OnClientRequested += server_OnClientRequested;
            server.OnClientClosed += server_OnClientClosed;
        }
        /// <summary>
        /// Hook for subclasses; it is called with the logged-in client, the query name matching the
        /// message code, and the parsed message, and the base version does nothing.
        /// </summary>
        protected virtual void DealMessage(ClientModel client, string function, NetInfo data) { 
        
        }
        /// <summary>
        /// Parses the raw text into a NetInfo and dispatches on its code; any code other than LOGIN
        /// or the three queries closes the connection.
        /// </summary>
        private void server_OnClientRequested(ShZdServerClient client, string data)
        { 
            NetInfo info=new NetInfo();
            info.MyReadString(data);
            switch (info.code)
            {
                case "LOGIN":
                    // A login is accepted only when the account number equals the client number;
                    // otherwise the connection is closed.
                    if (info.accountNo == info.clientNo)
                    {
                            //缓存
                        ClientModel newsClient = new ClientModel()
                        {
                            ClientID = client.ConnId.ToInt32(),
                            RawClient = client,
                            SubCodes = new string[0],
                            UserName=info.accountNo
                        };
                        // The decision is made under the lock, but the disconnect happens after
                        // the lock is released, so the socket close runs outside it.
                        bool needCloseExited =false;
                        lock (ClientsBuffer)
                        {
                            if (!ClientsBuffer.ContainsKey(client.ConnId.ToInt32()))
                            {
                                // A second login with an existing user name is only logged; both
                                // connections stay in the buffer.
                                ClientModel cmDuplicateName = ClientsBuffer.Values.FirstOrDefault(c => c.UserName == newsClient.UserName);
                                if (cmDuplicateName!=null)
                                {

                                    LogManagement.Log("publisher", Level.WARN, 
                                        @"userName:{0} already existed! client_existed:{1} client_new:{2}", 
                                        newsClient.UserName,
                                        cmDuplicateName.RawClient.IpAddress + ":" + cmDuplicateName.RawClient.Port.ToString() + "_" + cmDuplicateName.RawClient.ConnId.ToInt32().ToString(),
                                        newsClient.RawClient.IpAddress + ":" + newsClient.RawClient.Port.ToString() + "_" + newsClient.RawClient.ConnId.ToInt32().ToString());
                                }
                               
                                ClientsBuffer.Add(client.ConnId.ToInt32(), newsClient);
                            }
                            else {
                                // The connection id is already registered, for example when the
                                // same connection sends LOGIN twice; the new model is not stored.
                                ClientModel cmDuplicateId = ClientsBuffer[client.ConnId.ToInt32()];
                                  LogManagement.Log("publisher", Level.ERROR,
                                        @"duplicate clientID:{0}! client_existed:{1} client_new:{2}",
                                        client.ConnId.ToInt32().ToString(),
                                        cmDuplicateId.RawClient.IpAddress + ":" + cmDuplicateId.RawClient.Port.ToString() + "_" + cmDuplicateId.RawClient.ConnId.ToInt32().ToString(),
                                        newsClient.RawClient.IpAddress + ":" + newsClient.RawClient.Port.ToString() + "_" + newsClient.RawClient.ConnId.ToInt32().ToString());
                                  needCloseExited = true;
                            }
                        }
                        if (needCloseExited)
                        {
                            // DisConnect closes this connection and, if the close succeeds,
                            // removes the entry stored under its id, which is the earlier
                            // registration.
                            DisConnect(client);
                            return;
                        }
                            // The reply is the parsed request sent back with errorCode set to "0".
                            info.errorCode= "0";
                        server.SendData(info.MyToString(), client);
                        
                        return;
                    }
                    else
                    {
                        DisConnect(client);
                    }
                    break;
                case "QUERY_EXCHANGES":
                    ClientModel curExchange;
                    lock (ClientsBuffer)
                    {
                     // A query from a connection that has not logged in finds no entry and is
                     // disconnected below.
                     curExchange=ClientsBuffer.Values.FirstOrDefault(c => c.ClientID == client.ConnId.ToInt32());
                    }
                     if (curExchange != null)
                     {
                         DealMessage(curExchange, "QUERY_EXCHANGES", info);
                     }
                     else
                     {
                         DisConnect(client);
                     }
                    break;
                // Same login check and dispatch as QUERY_EXCHANGES.
                case "QUERY_STOCKS":

                    ClientModel curStock;
                    lock (ClientsBuffer)
                    {
                        curStock = ClientsBuffer.Values.FirstOrDefault(c => c.ClientID == client.ConnId.ToInt32());
                    }
                        if (curStock != null)
                        {
                            DealMessage(curStock, "QUERY_STOCKS", info);
                        }
                        else
                        {
                            DisConnect(client);
                        }
                    break;
                // Same login check and dispatch as QUERY_EXCHANGES.
                case "QUERY_QUOTE":
                    ClientModel curQuote;
                    lock (ClientsBuffer)
                    {
                        curQuote = ClientsBuffer.Values.FirstOrDefault(c => c.ClientID == client.ConnId.ToInt32());
                    }
                        if (curQuote != null)
                        {
                            DealMessage(curQuote, "QUERY_QUOTE", info);
                        }
                        else
                        {
                            DisConnect(client);
                        }
                    break;
                default:
                    DisConnect(client);
                    break;
            }
        }
        /// <summary>
        /// The buffer entry is removed only when the close succeeds; on failure the entry stays and
        /// an error is logged.
        /// </summary>
        private void DisConnect(ShZdServerClient client)
        {
            if (server.CloseOneClientConnect(client))
            {
                lock (ClientsBuffer)
                {
                    ClientsBuffer.Remove(client.ConnId.ToInt32());
                }
                LogManagement.Log("publisher", Level.WARN, "client:{0} closed!", client.IpAddress + ":" + client.Port.ToString() + "_" + client.ConnId.ToInt32().ToString());
            }
            else
                LogManagement.Log("publisher", Level.ERROR, "close client:{0} failed!", client.IpAddress + ":" + client.Port.ToString() + "_" + client.ConnId.ToInt32().ToString());
        }
        /// <summary>
        /// Removes the closed connection's entry if one is still present. When DisConnect already
        /// removed it, nothing happens and nothing is logged.
        /// </summary>
        private void server_OnClientClosed(int id) {
            ClientModel current;
            lock (ClientsBuffer)
            {

                if (ClientsBuffer.ContainsKey(id))
                {
                    current = ClientsBuffer[id];
                    ClientsBuffer.Remove(id);
                    LogManagement.Log("publisher", Level.WARN, "client:{0} closed!", current.RawClient.IpAddress + ":" + current.RawClient.Port.ToString() + "_" + current.RawClient.ConnId.ToInt32().ToString());
                }
            }
        }
        /// <summary>
        /// Logs success or the failing ip and port and returns the base result unchanged.
        /// </summary>
        public bool Start() {
            bool result = server.Start();
            if (result)
                LogManagement.Log("publisher", "tcp server started.");
            else
                LogManagement.Log("publisher", Level.ERROR, "ip:[{0}] port:[{1}] start failed.", server.listenIp, server.listenPort.ToString());

            return result;
        }
        public bool Stop() {
            // The client buffer is cleared only when shutdown succeeds; on failure the entries are
            // kept.
            bool result = server.ShutDown();
            if (result)
            {
                lock (ClientsBuffer)
                {
                    ClientsBuffer.Clear();
                }

                LogManagement.Log("publisher", "tcp server stopped.");
            }
            else
                LogManagement.Log("publisher", Level.ERROR, "ip:[{0}] port:[{1}] stop failed.", server.listenIp, server.listenPort.ToString());
            
            return result;
        }
        /// <summary>
        /// Copies the clients under the lock and sends outside it, so slow sends do not hold up the
        /// login and close handlers that need the lock.
        /// </summary>
        protected void SendToALL(NetInfo info) {
            List<ClientModel> tmpStaticRef;
            lock (ClientsBuffer)
            {
                tmpStaticRef = ClientsBuffer.Values.ToList();
            }
            if (tmpStaticRef.Count > 0) {
                // Each client's send serializes the message again through SendInfo.
                tmpStaticRef.ForEach((c) => SendInfo(c, info));
            }
        }
        /// <summary>
        /// Serializes the message with MyToString and sends it to the client's connection through
        /// the logging SendData override.
        /// </summary>
        protected void SendInfo(ClientModel client, NetInfo info)
        {
            server.SendData(info.MyToString(), client.RawClient);
        }
    }
}
