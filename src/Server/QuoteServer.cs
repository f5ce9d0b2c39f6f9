/*
 * Connects to a quote service through the H5 SDK and republishes its quotes to clients of the
 * TcpSupporter base. StartServer runs a fixed sequence while holding the InitObj monitor. It
 * speed-tests the configured servers and keeps the endpoint with the lowest delay, then opens a
 * session and, for each required market, requests market types and then reference data. After that
 * it requests quote data for every collected stock and finally starts the TCP listener. Each step
 * waits for an SDK callback to Pulse InitObj, and a timeout ends the start with only a log line.
 * The receive callback fills shared caches (trading dates, scale profiles, stocks per market,
 * quotes per stock), each locked on itself, and DealMessage answers client queries from those same
 * caches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Globalization;
using System.Threading;
using Hundsun.H5.SDK;
using CommonClassLib;
using CommonClassLib.Log;


namespace UFXQuoteLib.Server
{
    /// <summary>
    /// 行情服务
    /// </summary>
    public class QuoteServer : TcpSupporter
    {
        /// <summary>
        /// Log数据保存路径
        /// </summary>
        private static readonly string SavePath = AppDomain.CurrentDomain.BaseDirectory + @"\Data\";
        /// <summary>
        /// Log日记保存路径
        /// </summary>
        private static readonly string LogPath = AppDomain.CurrentDomain.BaseDirectory + @"\Log\";
        /// <summary>
        /// 行情服务器列表
        /// </summary>
        protected Dictionary<Endpoint, int> ServerList = new Dictionary<Endpoint, int>();
        /// <summary>
        /// 超时位
        /// </summary>
        protected int TimeLimitOfLag = 5000;
        /// <summary>
        /// 所需登录的交易所
        /// </summary>
        protected string[] RequireMarkets;
        /// <summary>
        /// 延迟最低的服务器地址
        /// </summary>
        protected Endpoint ServerAddress;
        /// <summary>
        /// 服务器最低延迟
        /// </summary>
        protected int ServerLag = int.MaxValue;
        /// <summary>
        /// 用户名
        /// </summary>
        protected string UserName;
        /// <summary>
        /// 密码
        /// </summary>
        protected string Password;
        /// <summary>
        /// 视频行情需要申请的appKey
        /// </summary>
        protected string AppKey;
        /// <summary>
        /// 视频行情需要申请的token
        /// </summary>
        protected string Token;
        /// <summary>
        /// SDK适配器
        /// </summary>
        protected IH5SdkAdapter adapter;
        /// <summary>
        /// 服务器测速
        /// </summary>
        protected IVelocimetry speedTest;
        /// <summary>
        /// 行情连接会话
        /// </summary>
        protected ISession session;
        /// <summary>
        /// 全局对象
        /// </summary>
        private object InitObj = new object();
        /// <summary>
        /// 是否完成测速
        /// </summary>
        private bool IsSpeetTestCompleted = false;
        /// <summary>
        /// 是否已建立会话
        /// </summary>
        private bool IsSessionStarted = false;
        /// <summary>
        /// 是否已完成数据请求
        /// </summary>
        private bool IsRequestDataCompleted = false;
        /// <summary>
        /// 交易日期缓存池
        /// </summary>
        private Dictionary<string/*market*/, DateTime> TradingDateBuffer = new Dictionary<string, DateTime>();
        /// <summary>
        /// 属性缓存池
        /// </summary>
        private Dictionary<string/*market+typecode*/, uint/*1000为单位*/> MarketProfileBuffer = new Dictionary<string, uint>();
        /// <summary>
        /// 交易所-证券缓存池
        /// </summary>
        private Dictionary<string/*market*/, HashSet<string>> MarketStockBuffer = new Dictionary<string, HashSet<string>>();
        /// <summary>
        /// 行情缓存池
        /// </summary>
        private Dictionary<string/*stock*/, MarketInfo> QuoteBuffer = new Dictionary<string, MarketInfo>();
        /// <summary>
        /// 是否开始TCP
        /// </summary>
        private bool IsTcpStarted = false;
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="serverIp">tcp服务器IP</param>
        /// <param name="serverPort">tcp服务器端口</param>
        /// <param name="quoteServerList">行情服务器列表</param>
        /// <param name="requireExchange">所需的交易所列表</param>
        /// <param name="appKey">appKey</param>
        /// <param name="token">token</param>
        /// <param name="userName">行情用户名</param>
        /// <param name="password">行情密码</param>
        public QuoteServer(string serverIp, int serverPort, Dictionary<string, int> quoteServerList, string[] requireExchange, string appKey = "xxx-xxx-xxx", string token = "yyy-yyy-yyy", string userName = "user-placeholder", string password = "password-placeholder") : base(serverIp, serverPort, false, false, false)
        {
            // Both the server list and the market list must be non-null and non-empty or
            // ArgumentNullException is thrown. This means an instance always has at least one
            // endpoint to speed-test and one market to request.
            if (quoteServerList == null || quoteServerList.Count == 0) throw new ArgumentNullException("serverList");
            // Each IP-port pair becomes one Endpoint key with Int32.MaxValue as its value. Only
            // the keys are used later, as the list handed to speedTest.Start, and the port is
            // narrowed to UInt16.
            quoteServerList.ToList().ForEach(s => ServerList.Add(new Endpoint { IP = s.Key, Port = (UInt16)s.Value }, Int32.MaxValue));
            // RequireMarkets later drives the per-market request loop in StartServer and
            // RestartServer, and it filters which markets are logged for function 1004 replies.
            if (requireExchange == null || requireExchange.Length == 0) throw new ArgumentNullException("requireExchange");

            RequireMarkets = requireExchange;

            // The adapter is created once per instance with the appKey and token. The data and log
            // folders are set on it before any velocimetry or session object is created from it.
            adapter = H5SDK.CreateH5SdkAdapter(appKey, token, null, null, true);
            //设置日志路径
            adapter.SetH5DataPath(SavePath);
            adapter.SetH5LogPath(LogPath);
            //测速回调事件
            speedTest = adapter.CreateVelocimetry();
            // Each success may replace the chosen endpoint, a failure is only logged, and
            // completion pulses InitObj to wake StartServer.
            speedTest.OnSucceedEvent += speedTest_OnSucceedEvent;
            speedTest.OnFailEvent += speedTest_OnFailEvent;
            speedTest.OnCompleteEvent += speedTest_OnCompleteEvent;

            // UserName and Password are read again only in StartServer, when the session options
            // are built.
            AppKey = appKey;
            Token = token;
            UserName = userName;
            Password = password;
        }

        int speedTest_OnCompleteEvent()
        {
            // Runs when the speed test ends. ServerAddress is whatever speedTest_OnSucceedEvent
            // left, or null if no endpoint succeeded, and StartServer checks this after it wakes.
            // If this runs on another thread, the lock blocks until StartServer has entered
            // Monitor.Wait, because speedTest.Start was called while holding InitObj, so the Pulse
            // cannot arrive before the wait.
            LogManagement.Log("ufx_quote", Level.INFO, "test server completed. server:{0}", ServerAddress == null ? "null" : ServerAddress.ToString());
            lock (InitObj)
            {
                Monitor.Pulse(InitObj);
            }
            return 0;
        }

        int speedTest_OnFailEvent(Endpoint endpoint, VelocimetryErrorNo errorNo)
        {
            // A failed endpoint never changes ServerAddress or ServerLag, so if every endpoint
            // fails, ServerAddress stays null and StartServer stops.
            LogManagement.Log("ufx_quote", Level.INFO, "test server failed. server:{0} error:{1}", endpoint.ToString(), errorNo.ToString());
            return 1;
        }

        int speedTest_OnSucceedEvent(Endpoint endpoint, int delay, int load)
        {
            LogManagement.Log("ufx_quote", Level.INFO, "test server return. address:{0} lag:{1} load:{2}", endpoint.ToString(), delay.ToString(), load.ToString());
            // Keeps the endpoint with the strictly lowest delay seen so far. For example, replies
            // of 40, then 25, then 25 select the first endpoint that reported 25, since an equal
            // delay does not replace it. ServerLag starts at int.MaxValue, so the first success is
            // taken. It is never reset, so a second StartServer call compares against the earlier
            // best.
            if (delay < ServerLag)
            {
                ServerAddress = endpoint;
                ServerLag = delay;
            }
            return 0;
        }

        void session_OnReceivedEvent(ISession session, IHsCommMessage response)
        {
            // Single entry point for every reply on the session, dispatching on FunctionID. A
            // reply whose head carries a nonzero error code is logged and dropped without a Pulse.
            // A failed 2002 or 2003 request therefore leaves the waiting start sequence to run
            // into its 8-second timeout.
            LogManagement.Log("ufx_quote", Level.INFO, "session got a msg. function:{0} bizID:{1} packetType:{2}", response.FunctionID.ToString(), response.BizID.ToString(), response.PacketType.ToString());
            IRecord head = response.GetHead();
            // Head field 19 is read as the error code, and only zero lets the body be processed.
            // Field 20 then supplies the text that is logged.
            UInt32 errorNo = head.GetItem(19).GetInt32(0);
            if (errorNo != 0)
            {
                //如果发送异常over,则不做处理
                String infoMessage = head.GetItem(20).GetString(0);
                LogManagement.Log("ufx_quote", Level.ERROR, "msg error! errorCode:{0} errorInfo:{1}", errorNo.ToString(), infoMessage);
            }
            else
            {
                UInt32 functionID = response.FunctionID;
                IRecord body = response.GetBody();
                switch (functionID)
                {
                    // Function 1004 replies are only logged, and only for markets listed in
                    // RequireMarkets. Nothing is cached and no waiter is woken.
                    case 1004:
                        IGroup marketsGroup = body.GetGroup(20052);
                        Int32 mnum = marketsGroup.RecordCount;
                        for (int i = 0; i < mnum; i++)
                        {
                            IRecord record = marketsGroup.GetRecord(i);
                            String marketOpened = record.GetItem(20018).GetString(0);
                            if (!RequireMarkets.Contains(marketOpened)) continue;
                            LogManagement.Log("ufx_quote", Level.INFO, "market opening. market:{0}", marketOpened);
                        }
                        break;
                    // Function 2002 answers RequestMarketType. Each market record updates that
                    // market's trading date and the scale of each of its type codes. One Pulse
                    // after the whole group releases the wait for that request.
                    case 2002:
                        IGroup marketTypesGroup = body.GetGroup(30065);
                        Int32 mtnum = marketTypesGroup.RecordCount;
                        for (int i = 0; i < mtnum; i++)
                        {
                            IRecord record = marketTypesGroup.GetRecord(i);
                            String market = record.GetItem(20018).GetString(0);
                            String sTradingDay = record.GetItem(230).GetInt32(0).ToString();
                            // The trading day arrives as an integer and must render as exactly
                            // eight digits in yyyyMMdd form. Any other value makes ParseExact
                            // throw FormatException, which ends this handler before the Pulse
                            // below.
                            DateTime dTradingday = DateTime.ParseExact(sTradingDay, "yyyyMMdd", CultureInfo.CurrentCulture);
                            UpdateTradingDate(market, dTradingday);

                            // Nested group with one record per type code. Each scale is stored
                            // under the key market.typeCode by UpdateProfile.
                            IGroup typesGroup = record.GetGroup(20022);
                            int tnum = typesGroup.RecordCount;
                            for (int j = 0; j < tnum; j++)
                            {
                                IRecord typeRecord = typesGroup.GetRecord(j);
                                String typeCode = typeRecord.GetItem(167).GetString(0);
                                UInt32 scale = typeRecord.GetItem(20024).GetInt32(0);
                                UpdateProfile(market, typeCode, scale);
                            }
                        }
                        lock (InitObj)
                        {
                            Monitor.Pulse(InitObj);
                        }
                        break;
                    // Function 2003 answers RequestMarketReference. Every security code in the
                    // group is added to the stock set of the exchange code taken from the body,
                    // and repeats collapse in the HashSet. These sets later define what
                    // RequestMarketData asks for and what QUERY_EXCHANGES and QUERY_STOCKS return.
                    case 2003:
                        //ISO639语言代码【地区代码保留字段】
                        String lang = body.GetItem(103).GetString(0);
                        String marketInfoMarketCode = body.GetItem(20019).GetString(0);
                        String exchangeCode = body.GetItem(20018).GetString(0);

                        //所有交易所组
                        IGroup subMarketsGroup = body.GetGroup(20030);
                        int size = subMarketsGroup.RecordCount;
                        for (int i = 0; i < size; i++)
                        {
                            IRecord record = subMarketsGroup.GetRecord(i);
                            //证券内部代码
                            String securityCode = record.GetItem(48).GetString(0);
                            //证券代码  交易所代码 自定义交易所编码段 例如：600570.SH
                            String stockExchangeCode = record.GetItem(55).GetString(0);
                            //证券代码类型
                            String marketInfoSecuType = record.GetItem(167).GetString(0);
                            UpdateMarketStocks(exchangeCode, securityCode);
                        }
                        // The Pulse comes after the loop, so the start sequence moves on to the
                        // next market only once all stocks from this reply are stored.
                        lock (InitObj)
                        {
                            Monitor.Pulse(InitObj);
                        }
                        break;
                    // Function 3001 records are merged into the cached MarketInfo for their
                    // security code, which GetMarketData creates on first sight. Each merged quote
                    // is then broadcast to every client.
                    case 3001:
                        IGroup quotesGroup = body.GetGroup(20030);
                        size = quotesGroup.RecordCount;
                        for (int i = 0; i < size; i++)
                        {                            
                            IRecord record = quotesGroup.GetRecord(i);
                            String secCode = record.GetItem(48).GetString(0);
                            String marketCode = record.GetItem(167).GetString(0);
                            // Every price below is divided by this fixed 1000, so a raw 101234
                            // becomes 101.234.
                            UInt32 priceScale = 1000;
                            var marketInfo = GetMarketData(secCode);
                            //现价
                            double lastPrice = record.GetItem(31).GetDouble(0) / priceScale;
                            marketInfo.currPrice = lastPrice.ToString();
                            //成交量
                            UInt64 volume = record.GetItem(30).GetInt64(0);
                            marketInfo.currNumber = volume.ToString();

                            //开盘、收盘
                            double open = record.GetItem(10018).GetDouble(0) / priceScale;
                            marketInfo.open = open.ToString();
                            double close = record.GetItem(10204).GetDouble(0) / priceScale;
                            marketInfo.close = close.ToString();

                            //昨收价
                            double oldClosePrice = record.GetItem(140).GetDouble(0) / priceScale;
                            marketInfo.oldClose = oldClosePrice.ToString();
                            //最高价
                            double max = record.GetItem(332).GetDouble(0) / priceScale;
                            marketInfo.high = max.ToString();
                            //最低价
                            double min = record.GetItem(333).GetDouble(0) / priceScale;
                            marketInfo.low = min.ToString();
                            //跌停价
                            double downPrice = record.GetItem(20029).GetDouble(0) / priceScale;
                            marketInfo.limitDownPrice = downPrice.ToString();
                            //涨停价
                            double upPrice = record.GetItem(20028).GetDouble(0) / priceScale;
                            marketInfo.limitUpPrice = upPrice.ToString();
                            //买价、买量
                            double buyPrice = 0, buyPrice2 = 0, buyPrice3 = 0, buyPrice4 = 0, buyPrice5 = 0, buyNumber = 0, buyNumber2 = 0, buyNumber3 = 0, buyNumber4 = 0, buyNumber5 = 0;
                            //卖价、卖量
                            double salePrice = 0, salePrice2 = 0, salePrice3 = 0, salePrice4 = 0, salePrice5 = 0, saleNumber = 0, saleNumber2 = 0, saleNumber3 = 0, saleNumber4 = 0, saleNumber5 = 0;

                            // Five depth levels per side. A level for which GetRecord gives null,
                            // or a side whose group is null, leaves its price and quantity at 0. A
                            // book with three bid levels therefore reports zeros for levels four
                            // and five.
                            IGroup buyGroup = record.GetGroup(10068);
                            if (buyGroup != null)
                            {
                                //第一档
                                if (buyGroup.GetRecord(0) != null)
                                {
                                    IRecord record1 = buyGroup.GetRecord(0);
                                    buyPrice = record1.GetItem(20067).GetDouble(0) / priceScale;
                                    // Quantities are divided by 100 and rounded with Math.Round's
                                    // default to-even rule. For example, 25050 gives 250.5, which
                                    // becomes 250, and 25150 gives 251.5, which becomes 252.
                                    buyNumber = Math.Round(record1.GetItem(39).GetDouble(0) / 100d);
                                }//if
                                //第二档
                                if (buyGroup.GetRecord(1) != null)
                                {
                                    IRecord record1 = buyGroup.GetRecord(1);
                                    buyPrice2 = record1.GetItem(20067).GetDouble(0) / priceScale;
                                    buyNumber2 = Math.Round(record1.GetItem(39).GetDouble(0) / 100d);
                                }//if
                                //第三档
                                if (buyGroup.GetRecord(2) != null)
                                {
                                    IRecord record1 = buyGroup.GetRecord(2);
                                    buyPrice3 = record1.GetItem(20067).GetDouble(0) / priceScale;
                                    buyNumber3 = Math.Round(record1.GetItem(39).GetDouble(0) / 100d);
                                }//if
                                //第四档
                                if (buyGroup.GetRecord(3) != null)
                                {
                                    IRecord record1 = buyGroup.GetRecord(3);
                                    buyPrice4 = record1.GetItem(20067).GetDouble(0) / priceScale;
                                    buyNumber4 = Math.Round(record1.GetItem(39).GetDouble(0) / 100d);
                                }//if
                                //第五档
                                if (buyGroup.GetRecord(4) != null)
                                {
                                    IRecord record1 = buyGroup.GetRecord(4);
                                    buyPrice5 = record1.GetItem(20067).GetDouble(0) / priceScale;
                                    buyNumber5 = Math.Round(record1.GetItem(39).GetDouble(0) / 100d);
                                }//if
                            }//if

                            IGroup saleGroup = record.GetGroup(10069);
                            if (saleGroup != null)
                            {
                                //第一档
                                if (saleGroup.GetRecord(0) != null)
                                {
                                    IRecord record1 = saleGroup.GetRecord(0);
                                    salePrice = record1.GetItem(20067).GetDouble(0) / priceScale;
                                    saleNumber = Math.Round(record1.GetItem(39).GetDouble(0) / 100d);
                                }//if
                                //第二档
                                if (saleGroup.GetRecord(1) != null)
                                {
                                    IRecord record1 = saleGroup.GetRecord(1);
                                    salePrice2 = record1.GetItem(20067).GetDouble(0) / priceScale;
                                    saleNumber2 = Math.Round(record1.GetItem(39).GetDouble(0) / 100d);
                                }//if
                                //第三档
                                if (saleGroup.GetRecord(2) != null)
                                {
                                    IRecord record1 = saleGroup.GetRecord(2);
                                    salePrice3 = record1.GetItem(20067).GetDouble(0) / priceScale;
                                    saleNumber3 = Math.Round(record1.GetItem(39).GetDouble(0) / 100d);
                                }//if
                                //第四档
                                if (saleGroup.GetRecord(3) != null)
                                {
                                    IRecord record1 = saleGroup.GetRecord(3);
                                    salePrice4 = record1.GetItem(20067).GetDouble(0) / priceScale;
                                    saleNumber4 = Math.Round(record1.GetItem(39).GetDouble(0) / 100d);
                                }//if
                                //第五档
                                if (saleGroup.GetRecord(4) != null)
                                {
                                    IRecord record1 = saleGroup.GetRecord(4);
                                    salePrice5 = record1.GetItem(20067).GetDouble(0) / priceScale;
                                    saleNumber5 = Math.Round(record1.GetItem(39).GetDouble(0) / 100d);
                                }//if
                            }//if

                            // All ten bid values and ten ask values are written on every update. A
                            // level that disappeared is overwritten with 0 rather than keeping its
                            // old figure.
                            marketInfo.buyPrice = buyPrice.ToString();
                            marketInfo.buyPrice2 = buyPrice2.ToString();
                            marketInfo.buyPrice3 = buyPrice3.ToString();
                            marketInfo.buyPrice4 = buyPrice4.ToString();
                            marketInfo.buyPrice5 = buyPrice5.ToString();

                            marketInfo.buyNumber = buyNumber.ToString();
                            marketInfo.buyNumber2 = buyNumber2.ToString();
                            marketInfo.buyNumber3 = buyNumber3.ToString();
                            marketInfo.buyNumber4 = buyNumber4.ToString();
                            marketInfo.buyNumber5 = buyNumber5.ToString();

                            marketInfo.salePrice = salePrice.ToString();
                            marketInfo.salePrice2 = salePrice2.ToString();
                            marketInfo.salePrice3 = salePrice3.ToString();
                            marketInfo.salePrice4 = salePrice4.ToString();
                            marketInfo.salePrice5 = salePrice5.ToString();

                            marketInfo.saleNumber = saleNumber.ToString();
                            marketInfo.saleNumber2 = saleNumber2.ToString();
                            marketInfo.saleNumber3 = saleNumber3.ToString();
                            marketInfo.saleNumber4 = saleNumber4.ToString();
                            marketInfo.saleNumber5 = saleNumber5.ToString();

                            //交易所缩写代码
                            marketInfo.exchangeCode = GetExchangeCode(marketCode);
                            //时间
                            UInt32 marketTime = record.GetItem(10178).GetInt32(0);
                            // The time is an integer in HHmmssfff form, which loses its leading
                            // zero, so it is padded to nine digits. For example, 93000123 becomes
                            // 093000123 and is shown as 09:30:00 123.
                            string timeStr = marketTime.ToString().PadLeft(9, '0');
                            DateTime parsedTime;
                            // Only the time part is formatted. When parsing fails, for example
                            // with an hour of 25, marketInfo.time keeps its previous value and
                            // only a warning is logged.
                            if (DateTime.TryParseExact(timeStr, "HHmmssfff", null, System.Globalization.DateTimeStyles.NoCurrentDateDefault, out parsedTime))
                                marketInfo.time = parsedTime.ToString("HH:mm:ss fff");
                            else
                                LogManagement.Log("ufx_quote", Level.WARN, "exceptional time. format:{0}", marketTime.ToString());
                            //证券持仓量
                            UInt64 holdNum = record.GetItem(95).GetInt64(0);
                            marketInfo.holdNum = holdNum.ToString();
                            //成交明细【逐笔成交方式清空】
                            String filledNum = record.GetItem(387).GetInt64(0).ToString();
                            // filledNum holds the field-387 value from the previous update of this
                            // security. An unchanged value sets type "Z". A new value sets type
                            // "2" and is stored, so the next update with the same value switches
                            // to "Z".
                            if (marketInfo.filledNum == filledNum)
                                marketInfo.type = "Z";
                            else
                            {
                                marketInfo.type = "2";
                                marketInfo.filledNum = filledNum;
                            }
                            // Broadcasting runs on the thread pool so the SDK callback thread is
                            // not blocked by client sends. The quote is serialized here, before
                            // the next update can change the shared object.
                            NetInfo info = new NetInfo();
                            info.code = "QUOTE";
                            info.infoT = marketInfo.MyToString();
                            // Each record gets its own work item, so several quotes from one reply
                            // can reach clients in any order.
                            ThreadPool.QueueUserWorkItem(o =>
                            {
                                SendToALL(info);
                            });
                        }//for
                        break;
                }//switch
            }
        }

        /// <summary>
        /// 取得交易所缩写代码
        /// </summary>
        /// <param name="marketType"></param>
        private string GetExchangeCode(string marketType)
        {
            // The match is exact and case-sensitive, so "xshg" yields an empty string.
            if (marketType == "XSHE") return "SZ";
            else if (marketType == "XSHG") return "SH";
            else return String.Empty;
        }

        /// <summary>
        /// 请求交易所外盘代码
        /// </summary>
        /// <param name="market"></param>
        protected void RequestMarketType(String market)
        {
            // Builds function 2002 with one record in group 30065 holding the market in field
            // 20018, which the 2002 branch of session_OnReceivedEvent processes. The session from
            // StartServer must already exist, otherwise session is null here. The message is
            // disposed as soon as AsyncSend returns.
            LogManagement.Log("ufx_quote", Level.INFO, "RequireMarketCode. market:{0}", market);
            IHsCommMessage msg = session.CreateMessage(3, 2002, 0);
            IGroup body = msg.SetGroup(30065);
            IRecord record = body.AddRecord();
            record.GetItem(20018).SetString(market, 0);//市场代码
            session.AsyncSend(msg);
            msg.Dispose();
        }

        /// <summary>
        /// 请求交易参考数据,包含了证券属性、市场类别、所含证券等数据
        /// </summary>
        /// <param name="market"></param>
        protected void RequestMarketReference(String market)
        {
            // Sends function 2003 with the market in field 167, and the 2003 branch of
            // session_OnReceivedEvent fills MarketStockBuffer from the reply. Like
            // RequestMarketType, this needs the session created by StartServer.
            LogManagement.Log("ufx_quote", Level.INFO, "RequestMarketReference. market:{0}", market);
            IHsCommMessage msg = session.CreateMessage(3, 2003, 0);
            //市场代码
            msg.GetItem(167).SetString(market, 0);
            session.AsyncSend(msg);
            msg.Dispose();
        }

        /// <summary>
        /// 请求当日某市场数据
        /// </summary>
        protected void RequestMarketData()
        {
            // Sends one function 4001 message listing every cached stock, each paired with its
            // market in field 167. For example, markets holding 3 and 2 stocks give 5 records. An
            // empty MarketStockBuffer sends the group with no records.
            IHsCommMessage msg = session.CreateMessage(3, 4001, 0);
            msg.GetItem(61).SetInt8(1, 0);
            msg.GetItem(13).SetInt32(1, 0);
            IGroup securitiesGroup = msg.SetGroup(20030);
            // MarketStockBuffer stays locked while the records are built, so a 2003 reply arriving
            // meanwhile cannot change a set during enumeration.
            lock (MarketStockBuffer)
            {
                foreach (string market in MarketStockBuffer.Keys)
                {
                    var stocks = MarketStockBuffer[market].ToList();
                    LogManagement.Log("ufx_quote", Level.INFO, "RequestMarketReference. market:{0} stocks:{1}", market, String.Join(",", stocks));
                    for (int i = 0; i < stocks.Count; i++)
                    {
                        var stock = stocks[i];
                        IRecord securitiesRecord = securitiesGroup.AddRecord();
                        //证券内部代码
                        securitiesRecord.GetItem(48).SetString(stock, 0);
                        //市场代码
                        securitiesRecord.GetItem(167).SetString(market, 0);
                    }
                }
            }
            session.AsyncSend(msg);
            msg.Dispose();
        }

        /// <summary>
        /// 取得行情数据
        /// </summary>
        /// <param name="stock"></param>
        /// <returns></returns>
        private MarketInfo GetMarketData(string stock)
        {
            // Get-or-create under the QuoteBuffer lock, so two threads asking for a new code get
            // the same instance, whose code is preset to the key.
            lock (QuoteBuffer)
            {
                if (!QuoteBuffer.ContainsKey(stock))
                    QuoteBuffer.Add(stock, new MarketInfo { code = stock });
                return QuoteBuffer[stock];
            }
        }

        /// <summary>
        /// 更新交易日期
        /// </summary>
        /// <param name="market"></param>
        /// <param name="tradingDate"></param>
        private void UpdateTradingDate(String market, DateTime tradingDate)
        {
            // Keeps the latest trading date per market. A new market starts at DateTime.MinValue,
            // so its first date is stored. After that, only a strictly later date replaces it, and
            // an equal or earlier one is logged as a warning and ignored.
            lock (TradingDateBuffer)
            {
                if (!TradingDateBuffer.ContainsKey(market))
                    TradingDateBuffer.Add(market, DateTime.MinValue);
                DateTime dateInBuffer = TradingDateBuffer[market];
                if (tradingDate > dateInBuffer)
                    TradingDateBuffer[market] = tradingDate;
                else
                    LogManagement.Log("ufx_quote", Level.WARN, "cannot update tradingDate. market:{0} date:{1} dateInbuffer:{2}", market, tradingDate.ToString(), dateInBuffer.ToString());
            }
        }

        /// <summary>
        /// 更新市场缩小倍数信息
        /// 缩小倍数
        /// 证券价格、指标类价格实际值，【颗粒度,类型为uint32】。
        /// 如 shift(101234,3)=101.234   ，shift(- 12345,2)=- 123.45
        /// 价格缩小倍数【不同证券属性间缩小倍率有差异, 爬高区不再使用】
        /// </summary>
        /// <param name="market"></param>
        /// <param name="typeCode"></param>
        /// <param name="scale"></param>
        private void UpdateProfile(String market, String typeCode, UInt32 scale)
        {
            // The key joins market and type code with a dot, so market XSHG and type code A give
            // "XSHG.A". A later reply for the same key overwrites the scale.
            string key = market + "." + typeCode;
            lock (MarketProfileBuffer)
            {
                if (!MarketProfileBuffer.ContainsKey(key))
                    MarketProfileBuffer.Add(key, scale);
                else
                    MarketProfileBuffer[key] = scale;
            }
        }

        /// <summary>
        /// 更新市场证券类型
        /// </summary>
        /// <param name="market"></param>
        /// <param name="stock"></param>
        private void UpdateMarketStocks(String market, String stock)
        {
            // The lock covers both creating the set and inserting into it, so DealMessage and
            // RequestMarketData, which lock the same dictionary, see each set either before or
            // after the insert.
            HashSet<string> sl;
            lock (MarketStockBuffer)
            {
                if (!MarketStockBuffer.ContainsKey(market))
                    MarketStockBuffer.Add(market, new HashSet<string>());
                sl = MarketStockBuffer[market];
                sl.Add(stock);
            }
        }

        void session_OnCoreEvent(ISession session)
        {
            // A connect failure is only logged. It does not pulse InitObj, so StartServer waits
            // out its 8-second session timeout.
            LogManagement.Log("ufx_quote", Level.ERROR, "session connect error! on core.");
        }

        void session_OnErrorEvent(ISession session, H5SDK.ErrorCode reason)
        {
            // Only logs; the session is neither stopped nor retried here.
            LogManagement.Log("ufx_quote", Level.ERROR, "session on error!. reason:{0}", reason.ToString());
        }

        void session_OnCloseEvent(ISession session, H5SDK.ErrorCode reason)
        {
            // A closed session is only logged and not reopened here. Later RestartServer requests
            // would go to this closed session.
            LogManagement.Log("ufx_quote", Level.WARN, "session closed. reason:{0}", reason.ToString());
        }

        void session_OnStartEvent(ISession session)
        {
            // The only session event that signals InitObj. It releases StartServer's wait after
            // adapter.StartAllSessions.
            LogManagement.Log("ufx_quote", Level.INFO, "session started.");
            lock (InitObj)
            {
                Monitor.Pulse(InitObj);
            }
        }

        #region 接口：启动,停止,重启服务
        /// <summary>
        /// 仅关闭TCP服务器
        /// </summary>
        public void StopServer()
        {
            // Stops only the TCP side through the base Stop, while the SDK session keeps running
            // and the caches keep filling. Calling it when TCP is not started does nothing.
            if (IsTcpStarted)
            {
                Stop();
                IsTcpStarted = false;
            }
        }

        /// <summary>
        /// 仅重启TCP
        /// </summary>
        public void RestartServer()
        {
            // Repeats the per-market requests and the TCP start of StartServer without a new speed
            // test or session, so it relies on the session from an earlier StartServer. Each
            // request waits up to 8 seconds for the Pulse from session_OnReceivedEvent.
            bool isTimeOut;
            lock (InitObj)
            {
                foreach (var market in RequireMarkets)
                {
                    RequestMarketType(market);
                    // Monitor.Wait releases InitObj until the reply handler pulses it or 8000 ms
                    // pass. A false result means timeout, and the restart returns before TCP is
                    // touched.
                    isTimeOut = !Monitor.Wait(InitObj, 8000);
                    if (isTimeOut)
                    {
                        LogManagement.Log("ufx_quote", Level.ERROR, "restart failed. reason: request marketType timeout.");
                        return;
                    }

                    RequestMarketReference(market);
                    isTimeOut = !Monitor.Wait(InitObj, 8000);
                    if (isTimeOut)
                    {
                        LogManagement.Log("ufx_quote", Level.ERROR, "restart failed. reason: request market reference timeout.");
                        return;
                    }
                }//for
                IsRequestDataCompleted = true;
                RequestMarketData();
                // IsTcpStarted records the result of the base Start, which StopServer checks.
                IsTcpStarted = Start();
                if (!IsTcpStarted)
                {
                    LogManagement.Log("ufx_quote", Level.ERROR, "restart failed. reason: tcp start failed.");
                    StopServer();
                    return;
                }
            }
        }

        /// <summary>
        /// 启动服务
        /// </summary>
        public void StartServer()
        {
            // The whole start sequence runs inside InitObj, and each Monitor.Wait gives up the
            // lock so callbacks can enter and Pulse it. In the worst case with two markets, it
            // takes 10 s for the speed test, 8 s for the session and 2×(8+8) s for requests, 50 s
            // in all, before returning.
            lock (InitObj)
            {
                bool isTimeOut;
                //开始测速
                speedTest.Start(ServerList.Keys.ToList(), TimeLimitOfLag);
                //阻塞线程,等待10s,等待测速回调
                isTimeOut = !Monitor.Wait(InitObj, 10000);
                // A timeout here means the completion callback never pulsed within 10 seconds, so
                // no session is created.
                if (isTimeOut)
                {
                    LogManagement.Log("ufx_quote", Level.ERROR, "start failed. reason: speed Test timeout.");
                    return;
                }
                // A finished speed test with no successful endpoint leaves ServerAddress null, and
                // the start stops here.
                if (ServerAddress == null)
                {
                    LogManagement.Log("ufx_quote", Level.ERROR, "start failed. reason: no enable server address.");
                    return;
                }
                IsSpeetTestCompleted = true;

                //创建会话
                var options = adapter.CreateSessionOptions(); //行情服务器配置参数。
                options.HeartbeatTimeout = 3; //设置心跳检测时间，单位为S，取值范围是 3s～60s，超过范围取默认值10s(此代码案例取值为 3s，请开发者勿自定义设置)。不同行情类型心跳间隔不一致，是因为行情类型的并发数不一致，如果该行情类型并发数量比较大，会导致心跳响应相应慢，从而造成时序紊乱等问题。为规避此类风险，建议并发数大的应用，适当调大心跳时间。
                options.UserName = UserName;
                options.Password = Password;
                // Only the single fastest endpoint from the speed test is configured, at index 0.
                options.SetServerIp(ServerAddress.IP, 0); //指定所连接的行情服务器地址
                options.SetServerPort(ServerAddress.Port, 0); //指定所连接的行情服务器地址对应的端口号
                session = adapter.CreateSession(options); //创建会话并配置参数
                //添加行情会话事件
                session.OnStartEvent += session_OnStartEvent; //会话成功建立，表示已经连接上行情服务器
                session.OnCloseEvent += session_OnCloseEvent; //会话关闭事件，已建立连接的会话被断开事件
                session.OnErrorEvent += session_OnErrorEvent; //会话异常事件
                session.OnCoreEvent += session_OnCoreEvent; //连接服务器失败事件
                session.OnReceivedEvent += session_OnReceivedEvent; //会话事件回调
                adapter.StartAllSessions(true);
                isTimeOut = !Monitor.Wait(InitObj, 8000);
                if (isTimeOut)
                {
                    LogManagement.Log("ufx_quote", Level.ERROR, "start failed. reason: start session timeout.");
                    return;
                }
                IsSessionStarted = true;

                // Markets are handled in array order. The type request must be answered before the
                // reference request is sent, because both wait on the same monitor and a Pulse
                // cannot tell which reply arrived.
                foreach (var market in RequireMarkets)
                {
                    RequestMarketType(market);
                    isTimeOut = !Monitor.Wait(InitObj, 8000);
                    if (isTimeOut)
                    {
                        LogManagement.Log("ufx_quote", Level.ERROR, "start failed. reason: request marketType timeout.");
                        return;
                    }

                    RequestMarketReference(market);
                    isTimeOut = !Monitor.Wait(InitObj, 8000);
                    if (isTimeOut)
                    {
                        LogManagement.Log("ufx_quote", Level.ERROR, "start failed. reason: request market reference timeout.");
                        return;
                    }
                }//for
                // RequestMarketData runs only after every market's reference reply, so its stock
                // list covers all required markets. Its replies are not waited for.
                IsRequestDataCompleted = true;
                RequestMarketData();
                // The TCP listener opens last, so clients can connect only after the market and
                // stock caches are filled.
                IsTcpStarted = Start();
                if (!IsTcpStarted)
                {
                    LogManagement.Log("ufx_quote", Level.ERROR, "start failed. reason: tcp start failed.");
                    StopServer();
                    return;
                }
            }//lock
        }
        #endregion

        #region 运行服务器处理的命令
        protected override void DealMessage(ClientModel client, string function, NetInfo info)
        {
            // Client commands are matched by exact function name in independent checks, and an
            // unknown name gets no reply. Each reply reuses the incoming NetInfo with code and
            // infoT replaced.
            if (function == "QUERY_EXCHANGES")
            {
                info.code = "QUERY_EXCHANGES_RETURN";
                lock (MarketStockBuffer)
                {
                    // Market keys are comma-joined, and the result is an empty string before any
                    // 2003 reply.
                    info.infoT = String.Join(",", MarketStockBuffer.Keys);
                }
                SendInfo(client, info);
            }

            if (function == "QUERY_STOCKS")
            {
                info.code = "QUERY_STOCKS_RETURN";
                // infoT must hold the market key exactly as stored from field 20018 of a 2003
                // reply, and an unknown market returns an empty string.
                String market = info.infoT;
                lock (MarketStockBuffer)
                {
                    if (MarketStockBuffer.ContainsKey(market))
                        info.infoT = String.Join(",", MarketStockBuffer[market]);
                    else
                        info.infoT = "";
                }
                SendInfo(client, info);
            }

            if (function == "QUERY_QUOTE")
            {
                info.code = "QUERY_QUOTE_RETURN";
                // Empty entries are dropped, so "A,,B" asks for two codes. An empty or all-comma
                // request returns every cached quote.
                string[] stocks = info.infoT.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                List<NetParent> returnList;
                if (stocks.Length == 0)
                {
                    lock (QuoteBuffer)
                    {
                        returnList = QuoteBuffer.Values.Select(q => q as NetParent).ToList();
                        info.infoT = CommonFunction.ObjectListToString(returnList);
                    }
                }
                else
                {
                    lock (QuoteBuffer)
                    {
                        // Codes not yet quoted are skipped without notice. The order follows
                        // QuoteBuffer rather than the request, and a code listed twice is returned
                        // once. Serialization happens inside the lock so the list is built from
                        // one consistent set of entries.
                        returnList = QuoteBuffer.Where(q => stocks.Contains(q.Key)).Select(q => (NetParent)q.Value).ToList();
                        info.infoT = CommonFunction.ObjectListToString(returnList);
                    }
                }
                SendInfo(client, info);
            }
        }
        #endregion
    }
}
