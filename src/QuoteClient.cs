/*
 * Wraps a TCP client connection in a quote client that connects, logs in, sends query requests and
 * raises typed events for the replies. Requests go out as CommonClassLib.NetInfo objects through
 * the nested NewsConnection. Incoming strings are parsed into NetInfo there, raised through
 * OnReceiveMessage, and routed by their code field to one of the public events. The IsConnect and
 * IsLogin flags are updated from connection callbacks and LOGIN replies, and they gate every
 * request method. Callers must therefore call Connect, wait for OnConnected with true, call Login,
 * and wait for a successful OnLoginResultArrived before querying. Every event accessor updates its
 * delegate with a lock-free compare-and-swap loop.
 */
using System;

namespace UFXQuoteLib
{
    public class QuoteClient
    {
        /// <summary>
        /// Created once in the constructor and shared by every request method; its callbacks are
        /// the only place the connection and login flags change.
        /// </summary>
        protected NewsConnection conn;

        private string serverIp;
        /// <summary>
        /// The connection is built from IP and Port in the constructor, so setting these afterwards
        /// does not retarget the existing conn.
        /// </summary>
        public string IP
        {
            get { return serverIp; }
            set { serverIp = value; }
        }

        private Int32 serverPort;
        public Int32 Port
        {
            get { return serverPort; }
            set { serverPort = value; }
        }

        private string loginUser;
        protected string LoginUser
        {
            get { return loginUser; }
            set { loginUser = value; }
        }

        /// <summary>
        /// Passed to NewsConnection only at construction; changing it later has no effect on the
        /// live connection.
        /// </summary>
        protected bool IsZip = false;
        protected bool IsConnect = false;
        protected bool IsLogin = false;
        /// <summary>
        /// Set once a connection failure has been reported through OnConnected. Connect clears it,
        /// so each Connect call reports at most one failure no matter how many broken-network
        /// callbacks follow.
        /// </summary>
        protected bool IsConnectResultReturn = false;

        /// <summary>
        /// Subscribes the three connection handlers here, before any Connect call can run, so the
        /// first connected or broken callback already reaches this client.
        /// </summary>
        public QuoteClient(string ip = "192.168.1.79",Int32 port = 8661, bool isZip = false)
        {
            this.IP = ip;
            this.Port = port;
            this.IsZip = isZip;

            this.conn = new NewsConnection(this.IP, this.Port,this.IsZip);
            this.conn.reconnectFlag = true;
            this.conn.OnReceiveMessage += conn_OnReceiveMessage;
            this.conn.OnConnected += conn_OnConnected;
            this.conn.OnNetBroken += conn_OnNetBroken;
        }

        /// <summary>
        /// The empty initial delegate lets the event be invoked without a null check; subscribers
        /// cannot remove it, so the field never becomes null.
        /// </summary>
        private event Action<bool, string> connected = delegate
        { };
        public event Action<bool, string> OnConnected
        {
            add
            {
                // Lock-free add: builds a combined delegate from a snapshot and swaps it in only
                // if the field still holds that snapshot. If another thread subscribed in between,
                // the swap fails and the loop retries from the newer value.
                Action<bool, string> snapshot, current = this.connected;
                do
                {
                    snapshot = current;
                    Action<bool, string> updated = (Action<bool, string>)System.Delegate.Combine(snapshot, value);

					// CompareExchange returns the value it found; when that differs from snapshot,
					// nothing was written and the while test repeats the attempt.
					current = System.Threading.Interlocked.CompareExchange<Action<bool, string>>(ref this.connected, updated, snapshot);
				}
				while ((object)current != (object)snapshot);
            }
            remove
            {
				Action<bool, string> snapshot, current = this.connected;
                do
                {
                    snapshot = current;
                    // Delegate.Remove returns the snapshot unchanged when value is not subscribed,
                    // so the swap succeeds and the event stays as it was.
                    Action<bool, string> updated = (Action<bool, string>)System.Delegate.Remove(snapshot, value);

					current = System.Threading.Interlocked.CompareExchange<Action<bool, string>>(ref this.connected, updated, snapshot);
				}
				while ((object)current != (object)snapshot);
            }
        }

        /// <summary>
        /// Raised once per LOGIN reply with the resulting IsLogin value and a readable success or
        /// failure message.
        /// </summary>
        private event Action<bool, string> loginResultArrived = delegate
        { };
        public event Action<bool, string> OnLoginResultArrived
        {
            add
            {
                Action<bool, string> snapshot, current = this.loginResultArrived;
                do
                {
                    snapshot = current;
                    Action<bool, string> updated = (Action<bool, string>)System.Delegate.Combine(snapshot, value);
					current = System.Threading.Interlocked.CompareExchange<Action<bool, string>>(ref this.loginResultArrived, updated, snapshot);
				}
				while ((object)current != (object)snapshot);
            }
            remove
            {
                Action<bool, string> snapshot, current = this.loginResultArrived;
                do
                {
                    snapshot = current;
                    Action<bool, string> updated = (Action<bool, string>)System.Delegate.Remove(snapshot, value);

					current = System.Threading.Interlocked.CompareExchange<Action<bool, string>>(ref this.loginResultArrived, updated, snapshot);
				}
				while ((object)current != (object)snapshot);
            }

        }

        /// <summary>
        /// Raised with the raw reply object whenever a QUERY_EXCHANGES_RETURN message arrives.
        /// </summary>
        private event Action<CommonClassLib.NetInfo> queryExchangesArrived = delegate
        { };
        public event Action<CommonClassLib.NetInfo> OnQueryExchangesArrived
        {
            add
            {
                Action<CommonClassLib.NetInfo> snapshot, current = this.queryExchangesArrived;
                do
                {
                    snapshot = current;
                    Action<CommonClassLib.NetInfo> updated = (Action<CommonClassLib.NetInfo>)System.Delegate.Combine(snapshot, value);

					current = System.Threading.Interlocked.CompareExchange<Action<CommonClassLib.NetInfo>>(ref this.queryExchangesArrived, updated, snapshot);
				}
				while ((object)current != (object)snapshot);
            }
            remove
            {
                Action<CommonClassLib.NetInfo> snapshot, current = this.queryExchangesArrived;
                do
                {
                    snapshot = current;
                    Action<CommonClassLib.NetInfo> updated = (Action<CommonClassLib.NetInfo>)System.Delegate.Remove(snapshot, value);

					current = System.Threading.Interlocked.CompareExchange<Action<CommonClassLib.NetInfo>>(ref this.queryExchangesArrived, updated, snapshot);
				}
				while ((object)current != (object)snapshot);
            }

        }

        /// <summary>
        /// Raised with the raw reply object whenever a QUERY_STOCKS_RETURN message arrives.
        /// </summary>
        private event Action<CommonClassLib.NetInfo> queryStocksArrived = delegate
        { };
        public event Action<CommonClassLib.NetInfo> OnQueryStocksArrived
        {
            add
            {
                Action<CommonClassLib.NetInfo> snapshot, current = this.queryStocksArrived;
                do
                {
                    snapshot = current;
                    Action<CommonClassLib.NetInfo> updated = (Action<CommonClassLib.NetInfo>)System.Delegate.Combine(snapshot, value);
					current = System.Threading.Interlocked.CompareExchange<Action<CommonClassLib.NetInfo>>(ref this.queryStocksArrived, updated, snapshot);
				}
				while ((object)current != (object)snapshot);
            }
            remove
            {
                Action<CommonClassLib.NetInfo> snapshot, current = this.queryStocksArrived;
                do
                {
                    snapshot = current;
                    Action<CommonClassLib.NetInfo> updated = (Action<CommonClassLib.NetInfo>)System.Delegate.Remove(snapshot, value);
					current = System.Threading.Interlocked.CompareExchange<Action<CommonClassLib.NetInfo>>(ref this.queryStocksArrived, updated, snapshot);
				}
				while ((object)current != (object)snapshot);
            }

        }

        /// <summary>
        /// Raised for every incoming message whose code is QUOTE, independent of any request sent
        /// from this client.
        /// </summary>
        private event Action<CommonClassLib.NetInfo> quoteArrived = delegate
        { };
        public event Action<CommonClassLib.NetInfo> OnQuoteArrived
        {
            add
            {
                Action<CommonClassLib.NetInfo> snapshot, current = this.quoteArrived;
                do
                {
                    snapshot = current;
                    Action<CommonClassLib.NetInfo> updated = (Action<CommonClassLib.NetInfo>)System.Delegate.Combine(snapshot, value);
					current = System.Threading.Interlocked.CompareExchange<Action<CommonClassLib.NetInfo>>(ref this.quoteArrived, updated, snapshot);
				}
				while ((object)current != (object)snapshot);
            }
            remove
            {
                Action<CommonClassLib.NetInfo> snapshot, current = this.quoteArrived;
                do
                {
                    snapshot = current;
                    Action<CommonClassLib.NetInfo> updated = (Action<CommonClassLib.NetInfo>)System.Delegate.Remove(snapshot, value);
					current = System.Threading.Interlocked.CompareExchange<Action<CommonClassLib.NetInfo>>(ref this.quoteArrived, updated, snapshot);
				}
				while ((object)current != (object)snapshot);
            }

        }

        /// <summary>
        /// Raised with the raw reply object whenever a QUERY_QUOTE_RETURN message arrives.
        /// </summary>
        private event Action<CommonClassLib.NetInfo> queryQuoteArrived = delegate
        { };
        public event Action<CommonClassLib.NetInfo> OnQueryQuoteArrived
        {
            add
            {
                Action<CommonClassLib.NetInfo> snapshot, current = this.queryQuoteArrived;
                do
                {
                    snapshot = current;
                    Action<CommonClassLib.NetInfo> updated = (Action<CommonClassLib.NetInfo>)System.Delegate.Combine(snapshot, value);
					current = System.Threading.Interlocked.CompareExchange<Action<CommonClassLib.NetInfo>>(ref this.queryQuoteArrived, updated, snapshot);
				}
				while ((object)current != (object)snapshot);
            }
            remove
            {
                Action<CommonClassLib.NetInfo> snapshot, current = this.queryQuoteArrived;
                do
                {
                    snapshot = current;
                    Action<CommonClassLib.NetInfo> updated = (Action<CommonClassLib.NetInfo>)System.Delegate.Remove(snapshot, value);
					current = System.Threading.Interlocked.CompareExchange<Action<CommonClassLib.NetInfo>>(ref this.queryQuoteArrived, updated, snapshot);
				}
				while ((object)current != (object)snapshot);
            }
        }

        /// <summary>
        /// Marks the client connected and reports success with an empty message. It leaves
        /// IsConnectResultReturn false, so the first break after a successful connect still raises
        /// OnConnected with false.
        /// </summary>
        private void conn_OnConnected(object sender, EventArgs e)
        {
            IsConnect = true;
            this.connected(IsConnect, string.Empty);
        }

        /// <summary>
        /// Reports failure only when none has been reported since the last Connect call. For
        /// example, Connect followed by three broken callbacks raises OnConnected(false, …) once.
        /// All three callbacks clear the connection flag, the login flag and the user.
        /// </summary>
        private void conn_OnNetBroken(object sender, EventArgs e)
        {
            if (!IsConnectResultReturn)
            {
                this.connected(false, "服务器连接失败。");
                IsConnectResultReturn = true;
            }
            // Clearing IsLogin and LoginUser here means a reconnect requires a fresh Login before
            // queries are sent again.
            IsConnect = false;
            IsLogin = false;
            LoginUser = string.Empty;
        }

        /// <summary>
        /// Routes each parsed message by its code string. Codes are distinct, so at most one branch
        /// runs, and any other code is dropped without an event.
        /// </summary>
        private void conn_OnReceiveMessage(CommonClassLib.NetInfo obj)
        {
            if (obj.code == "LOGIN")
            {
                // A login counts as successful only when errorCode is exactly the string "0". Any
                // other value logs the client out, so queries stop under the old account.
                if (obj.errorCode == "0")
                {
                    LoginUser = obj.accountNo;
                    IsLogin = true;
                }
                else
                {
                    IsLogin = false;
                    LoginUser = string.Empty;
                }
                // The event receives IsLogin, so a failed login reports false even if an earlier
                // login had succeeded.
                loginResultArrived(IsLogin, "登录" + (IsLogin ? "成功" : "失败") + "。");
            }
            if (obj.code == "QUERY_EXCHANGES_RETURN")
            {
                queryExchangesArrived(obj);
            }
            if (obj.code == "QUERY_STOCKS_RETURN")
            {
                queryStocksArrived(obj);
            }
            if (obj.code == "QUERY_QUOTE_RETURN")
            {
                queryQuoteArrived(obj);
            }
            if (obj.code == "QUOTE")
            {
                quoteArrived(obj);
            }
        }

        /// <summary>
        /// Resets the one-failure-report guard before connecting, so a failure from this attempt is
        /// surfaced through OnConnected.
        /// </summary>
        public void Connect()
        {
            IsConnectResultReturn = false;
            conn.Connect();
        }

        /// <summary>
        /// Sends the credentials only while connected; when not connected it returns without
        /// sending or raising any event. It does not check IsLogin, so calling it again while
        /// logged in sends another LOGIN request. The result arrives later through
        /// OnLoginResultArrived.
        /// </summary>
        public void Login(string userName, string userPwd)
        {
            if (!IsConnect)
            {
                return;
            }
            // Only this send is done under a lock on conn; the query methods send without it.
            lock (conn)
            {
                // The password is carried in the clientNo field of the outgoing message.
                CommonClassLib.NetInfo newObj = new CommonClassLib.NetInfo() { code = "LOGIN", accountNo = userName, clientNo = userPwd };
                conn.sendData(newObj);
            }
        }

        /// <summary>
        /// Silently does nothing unless both connected and logged in. Results come back as
        /// QUERY_EXCHANGES_RETURN messages and are raised through OnQueryExchangesArrived.
        /// </summary>
        public void QueryExchanges()
        {
            if (!IsConnect)
            {
                return;
            }
            if (!IsLogin)
            {
                return;
            }
            // LoginUser comes from the accountNo of the last successful LOGIN reply, not from the
            // name passed to Login.
            CommonClassLib.NetInfo newObj = new CommonClassLib.NetInfo() { code = "QUERY_EXCHANGES", accountNo = LoginUser, infoT = "" };
            conn.sendData(newObj);
        }

        /// <summary>
        /// Sends the exchange text unchanged in infoT; no validation is done, and a null exchange
        /// is passed through as null. Replies surface through OnQueryStocksArrived.
        /// </summary>
        public void QueryStockOfExchange(string exchange)
        {
            if (!IsConnect)
            {
                return;
            }
            if (!IsLogin)
            {
                return;
            }
            CommonClassLib.NetInfo newObj = new CommonClassLib.NetInfo() { code = "QUERY_STOCKS", accountNo = LoginUser, infoT = exchange };
            conn.sendData(newObj);
        }

        /// <summary>
        /// Silently does nothing unless connected and logged in; replies surface through
        /// OnQueryQuoteArrived.
        /// </summary>
        public void QueryQuote(string[] stocks = null)
        {
            if (!IsConnect)
            {
                return;
            }
            if (!IsLogin)
            {
                return;
            }
            // Codes are joined with commas: {"A","B"} gives "A,B". Both a null array and an empty
            // array give "".
            CommonClassLib.NetInfo newObj = new CommonClassLib.NetInfo() { code = "QUERY_QUOTE", accountNo = LoginUser, infoT = (stocks == null ? "" : string.Join(",",stocks)) };
            conn.sendData(newObj);
        }

        /// <summary>
        /// Adapts the CommonClassLib base connection into three events: a parsed message, a broken
        /// network, and a completed connection. The base class calls the overrides below, and
        /// QuoteClient subscribes to the resulting events.
        /// </summary>
        protected class NewsConnection : CommonClassLib.ClientConnectionBase
        {
            public NewsConnection(string ip, Int32 port, bool isZip) : base(ip, port, isZip, false, 11)
            { }

            /// <summary>
            /// Initialised with an empty delegate, like the other events, so doOneReceivedData can
            /// raise it without a null check.
            /// </summary>
            private event Action<CommonClassLib.NetInfo> receiveMessage = delegate
            { };
            /// <summary>
            /// 接收/交易服务器返回结果事件
            /// </summary>
            public event Action<CommonClassLib.NetInfo> OnReceiveMessage
            {
                add
                {
                    Action<CommonClassLib.NetInfo> snapshot, current = this.receiveMessage;
                    do
                    {
                        snapshot = current;
                        Action<CommonClassLib.NetInfo> updated = (Action<CommonClassLib.NetInfo>)System.Delegate.Combine(snapshot, value);
						current = System.Threading.Interlocked.CompareExchange<Action<CommonClassLib.NetInfo>>(ref this.receiveMessage, updated, snapshot);
					}
					while ((object)current != (object)snapshot);
                }
                remove
                {
                    Action<CommonClassLib.NetInfo> snapshot, current = this.receiveMessage;
                    do
                    {
                        snapshot = current;
                        Action<CommonClassLib.NetInfo> updated = (Action<CommonClassLib.NetInfo>)System.Delegate.Remove(snapshot, value);
						current = System.Threading.Interlocked.CompareExchange<Action<CommonClassLib.NetInfo>>(ref this.receiveMessage, updated, snapshot);
					}
					while ((object)current != (object)snapshot);
                }
            }

            /// <summary>
            /// Raised from both OnError and ServerDisconnected, so a single failure that triggers
            /// both callbacks reaches subscribers twice.
            /// </summary>
            private event EventHandler netBroken = delegate
            { };
            /// <summary>
            /// 与交易通讯中断事件处理
            /// </summary>
            public event EventHandler OnNetBroken
            {
                add
                {

                    EventHandler snapshot, current = this.netBroken;
                    do
                    {
                        snapshot = current;
                        EventHandler updated = (EventHandler)System.Delegate.Combine(snapshot, value);
						current = System.Threading.Interlocked.CompareExchange<EventHandler>(ref this.netBroken, updated, snapshot);
					}
					while ((object)current != (object)snapshot);
                }
                remove
                {
                    EventHandler snapshot, current = this.netBroken;
                    do
                    {
                        snapshot = current;
                        EventHandler updated = (EventHandler)System.Delegate.Remove(snapshot, value);

						current = System.Threading.Interlocked.CompareExchange<EventHandler>(ref this.netBroken, updated, snapshot);
					}
					while ((object)current != (object)snapshot);
                }
            }

            /// <summary>
            /// Raised from ServerConnected after the base class has handled the connection.
            /// </summary>
            private event EventHandler connected = delegate
            { };
            /// <summary>
            /// 与交易连接已重新连接完成
            /// </summary>
            public event EventHandler OnConnected
            {
                add
                {
                    EventHandler snapshot, current = this.connected;
                    do
                    {
                        snapshot = current;
                        EventHandler updated = (EventHandler)System.Delegate.Combine(snapshot, value);

						current = System.Threading.Interlocked.CompareExchange<EventHandler>(ref this.connected, updated, snapshot);
					}
					while ((object)current != (object)snapshot);
                }
                remove
                {
                    EventHandler snapshot, current = this.connected;
                    do
                    {
                        snapshot = current;
                        EventHandler updated = (EventHandler)System.Delegate.Remove(snapshot, value);

						current = System.Threading.Interlocked.CompareExchange<EventHandler>(ref this.connected, updated, snapshot);
					}
					while ((object)current != (object)snapshot);
                }
            }

            /// <summary>
            /// 发生网络错误时触发
            /// </summary>
            /// <param name="errorCode">网络错误代码</param>
            /// <returns>返回值见 HandleResult</returns>
            public override HPSocketCS.HandleResult OnError(HPSocketCS.TcpClient sender, HPSocketCS.SocketOperation enOperation, int errorCode)
            {
                // Logs the failing operation and error code before notifying subscribers, then
                // returns whatever the base handler decides.
                CommonClassLib.Log.LogManagement.Log("news", CommonClassLib.Log.Level.ERROR, "net error! operation:{0} errorCode{1}",
                    enOperation.ToString(), errorCode.ToString());
                // Subscribers run before the base error handling is called.
                netBroken(this, EventArgs.Empty);
                return base.OnError(sender, enOperation, errorCode);
            }

            /// <summary>
            /// 当连接断线时触发
            /// </summary>
            public override void ServerDisconnected()
            {
                // Unlike OnError, the base handler runs first and subscribers are notified
                // afterwards.
                CommonClassLib.Log.LogManagement.Log("news", "server broken.");
                base.ServerDisconnected();
                netBroken(this, EventArgs.Empty);
            }

            public override void Connect()
            {
                CommonClassLib.Log.LogManagement.Log("news", "connect invoked.");
                base.Connect();
            }

            public override void ServerConnected()
            {
                // Subscribers are notified only after base.ServerConnected returns, so any state
                // it sets is already in place when OnConnected handlers run.
                CommonClassLib.Log.LogManagement.Log("news", "server connected.");
                base.ServerConnected();
                this.connected(this, EventArgs.Empty);
            }

            public override void ReConnect()
            {
                CommonClassLib.Log.LogManagement.Log("news", "reconnecting.");
                base.ReConnect();
            }

            /// <summary>
            /// Each received string becomes a new NetInfo filled by MyReadString and is then raised
            /// to subscribers. Only the string length is logged, not the content.
            /// </summary>
            public override void doOneReceivedData(string obj)
            {
                CommonClassLib.Log.LogManagement.Log("news", "receive obj. length:" + obj.Length.ToString());
                CommonClassLib.NetInfo objReceive = new CommonClassLib.NetInfo();
                objReceive.MyReadString(obj);
                receiveMessage(objReceive);
            }

        }
    }
}
