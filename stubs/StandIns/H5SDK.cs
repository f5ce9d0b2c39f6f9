// Stand-in for the H5 SDK client (namespace Hundsun.H5.SDK), which no registry serves: only the
// members that QuoteServer calls. Messages go to the market data server stand-in (stubs/H5Server)
// as one JSON line each; the speed test and the sessions use real TCP connections.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Hundsun.H5.SDK
{
    public static class H5SDK
    {
        public enum ErrorCode { ConnectionClosed = 1, SendFailed = 2, ReceiveFailed = 3 }

        /// <summary>
        /// The app key, token and the other arguments serve a sign-in that is not rebuilt here.
        /// </summary>
        public static IH5SdkAdapter CreateH5SdkAdapter(string appKey, string token, object option1, object option2, bool option3)
        {
            return new H5SdkAdapter();
        }
    }

    public enum VelocimetryErrorNo { ConnectFailed = 1, Timeout = 2 }

    public class Endpoint
    {
        public string IP { get; set; }
        public UInt16 Port { get; set; }

        public override string ToString()
        {
            return IP + ":" + Port;
        }
    }

    public interface IH5SdkAdapter
    {
        void SetH5DataPath(string path);
        void SetH5LogPath(string path);
        IVelocimetry CreateVelocimetry();
        SessionOptions CreateSessionOptions();
        ISession CreateSession(SessionOptions options);
        void StartAllSessions(bool async);
    }

    public interface IVelocimetry
    {
        event Func<Endpoint, int, int, int> OnSucceedEvent;
        event Func<Endpoint, VelocimetryErrorNo, int> OnFailEvent;
        event Func<int> OnCompleteEvent;
        int Start(List<Endpoint> endpoints, int timeLimitMs);
    }

    public interface ISession
    {
        event Action<ISession> OnStartEvent;
        event Action<ISession, H5SDK.ErrorCode> OnCloseEvent;
        event Action<ISession, H5SDK.ErrorCode> OnErrorEvent;
        event Action<ISession> OnCoreEvent;
        event Action<ISession, IHsCommMessage> OnReceivedEvent;
        IHsCommMessage CreateMessage(UInt32 bizId, UInt32 functionId, UInt32 packetType);
        int AsyncSend(IHsCommMessage message);
    }

    public interface IHsCommMessage : IDisposable
    {
        UInt32 FunctionID { get; }
        UInt32 BizID { get; }
        UInt32 PacketType { get; }
        IRecord GetHead();
        IRecord GetBody();
        Item GetItem(int tag);
        IGroup SetGroup(int tag);
    }

    public interface IRecord
    {
        Item GetItem(int tag);
        IGroup GetGroup(int tag);
    }

    public interface IGroup
    {
        Int32 RecordCount { get; }
        IRecord GetRecord(int index);
        IRecord AddRecord();
    }

    /// <summary>
    /// One tagged value of a record, kept as invariant text; never set, it reads as 0 or "".
    /// </summary>
    public class Item
    {
        private readonly Dictionary<int, string> values;
        private readonly int tag;

        internal Item(Dictionary<int, string> values, int tag)
        {
            this.values = values;
            this.tag = tag;
        }

        private string Text(string unset)
        {
            return values.TryGetValue(tag, out string text) ? text : unset;
        }

        public UInt32 GetInt32(int index) { return UInt32.Parse(Text("0"), CultureInfo.InvariantCulture); }
        public UInt64 GetInt64(int index) { return UInt64.Parse(Text("0"), CultureInfo.InvariantCulture); }
        public double GetDouble(int index) { return double.Parse(Text("0"), CultureInfo.InvariantCulture); }
        public string GetString(int index) { return Text(""); }
        public void SetString(string value, int index) { values[tag] = value; }
        public void SetInt8(Byte value, int index) { values[tag] = value.ToString(CultureInfo.InvariantCulture); }
        public void SetInt32(UInt32 value, int index) { values[tag] = value.ToString(CultureInfo.InvariantCulture); }
    }

    public class Record : IRecord
    {
        public Dictionary<int, string> Items { get; set; } = new Dictionary<int, string>();
        public Dictionary<int, List<Record>> Groups { get; set; } = new Dictionary<int, List<Record>>();

        public Item GetItem(int tag)
        {
            return new Item(Items, tag);
        }

        public IGroup GetGroup(int tag)
        {
            return Groups.TryGetValue(tag, out List<Record> records) ? new Group(records) : null;
        }

        public IGroup SetGroup(int tag)
        {
            Groups[tag] = new List<Record>();
            return new Group(Groups[tag]);
        }
    }

    public class Group : IGroup
    {
        private readonly List<Record> records;

        internal Group(List<Record> records)
        {
            this.records = records;
        }

        public Int32 RecordCount { get { return records.Count; } }

        public IRecord GetRecord(int index)
        {
            return index >= 0 && index < records.Count ? records[index] : null;
        }

        public IRecord AddRecord()
        {
            Record record = new Record();
            records.Add(record);
            return record;
        }
    }

    /// <summary>
    /// A message: a head record (item 19 the error number, 20 its text) and a body record, which
    /// GetItem and SetGroup on the message address.
    /// </summary>
    public class Message : IHsCommMessage
    {
        /// <summary>Function ids of the stand-in's own probe and login, beside the server's.</summary>
        public const UInt32 Probe = 1;
        public const UInt32 Login = 2;

        public UInt32 FunctionID { get; set; }
        public UInt32 BizID { get; set; }
        public UInt32 PacketType { get; set; }
        public Record Head { get; set; } = new Record();
        public Record Body { get; set; } = new Record();

        public IRecord GetHead() { return Head; }
        public IRecord GetBody() { return Body; }
        public Item GetItem(int tag) { return Body.GetItem(tag); }
        public IGroup SetGroup(int tag) { return Body.SetGroup(tag); }
        public void Dispose() { }

        public string ToLine()
        {
            return JsonSerializer.Serialize(this);
        }

        public static Message FromLine(string line)
        {
            return JsonSerializer.Deserialize<Message>(line);
        }

        /// <summary>
        /// A line reader and an auto-flushing line writer over one connection's stream.
        /// </summary>
        public static StreamReader Reader(Stream stream) { return new StreamReader(stream, Encoding.UTF8); }
        public static StreamWriter Writer(Stream stream) { return new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true }; }
    }

    public class SessionOptions
    {
        public int HeartbeatTimeout { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        internal string ServerIp;
        internal UInt16 ServerPort;

        public void SetServerIp(string ip, int index) { ServerIp = ip; }
        public void SetServerPort(UInt16 port, int index) { ServerPort = port; }
    }

    internal class H5SdkAdapter : IH5SdkAdapter
    {
        private readonly List<Session> sessions = new List<Session>();

        public void SetH5DataPath(string path) { }
        public void SetH5LogPath(string path) { }

        public IVelocimetry CreateVelocimetry()
        {
            return new Velocimetry();
        }

        public SessionOptions CreateSessionOptions()
        {
            return new SessionOptions();
        }

        public ISession CreateSession(SessionOptions options)
        {
            Session session = new Session(options);
            lock (sessions) sessions.Add(session);
            return session;
        }

        public void StartAllSessions(bool async)
        {
            lock (sessions)
            {
                sessions.ForEach(s => s.Start());
            }
        }
    }

    /// <summary>
    /// Probes every endpoint at once with a probe message; then, from its own thread and in list
    /// order, reports each: the round trip in ms and the server's open session count, or why not.
    /// </summary>
    internal class Velocimetry : IVelocimetry
    {
        public event Func<Endpoint, int, int, int> OnSucceedEvent;
        public event Func<Endpoint, VelocimetryErrorNo, int> OnFailEvent;
        public event Func<int> OnCompleteEvent;

        public int Start(List<Endpoint> endpoints, int timeLimitMs)
        {
            new Thread(() =>
            {
                List<Task<(int Delay, int Load, VelocimetryErrorNo? Error)>> probes = endpoints.Select(e => Task.Run(() => Probe(e, timeLimitMs))).ToList();
                for (int i = 0; i < endpoints.Count; i++)
                {
                    (int Delay, int Load, VelocimetryErrorNo? Error) result = probes[i].Result;
                    if (result.Error == null)
                        OnSucceedEvent?.Invoke(endpoints[i], result.Delay, result.Load);
                    else
                        OnFailEvent?.Invoke(endpoints[i], result.Error.Value);
                }
                OnCompleteEvent?.Invoke();
            }) { IsBackground = true }.Start();
            return 0;
        }

        private static (int Delay, int Load, VelocimetryErrorNo? Error) Probe(Endpoint endpoint, int timeLimitMs)
        {
            Stopwatch watch = Stopwatch.StartNew();
            using (System.Net.Sockets.TcpClient client = new System.Net.Sockets.TcpClient())
            {
                try
                {
                    if (!client.ConnectAsync(endpoint.IP, endpoint.Port).Wait(timeLimitMs))
                        return (0, 0, VelocimetryErrorNo.Timeout);
                    Message.Writer(client.GetStream()).WriteLine(new Message { FunctionID = Message.Probe }.ToLine());
                    Task<string> answer = Message.Reader(client.GetStream()).ReadLineAsync();
                    if (!answer.Wait(Math.Max(0, timeLimitMs - (int)watch.ElapsedMilliseconds)) || answer.Result == null)
                        return (0, 0, VelocimetryErrorNo.Timeout);
                    int load = (int)Message.FromLine(answer.Result).GetItem(1).GetInt32(0);
                    return ((int)watch.ElapsedMilliseconds, load, null);
                }
                catch (Exception ex) when (ex is AggregateException || ex is SocketException || ex is IOException)
                {
                    return (0, 0, VelocimetryErrorNo.ConnectFailed);
                }
            }
        }
    }

    /// <summary>
    /// Connects in the background to the address in its options and logs in with its user name
    /// and password; the server's answer to the login starts it, every other message is received.
    /// </summary>
    internal class Session : ISession
    {
        public event Action<ISession> OnStartEvent;
        public event Action<ISession, H5SDK.ErrorCode> OnCloseEvent;
        public event Action<ISession, H5SDK.ErrorCode> OnErrorEvent;
        public event Action<ISession> OnCoreEvent;
        public event Action<ISession, IHsCommMessage> OnReceivedEvent;
        private readonly SessionOptions options;
        private StreamWriter writer;

        public Session(SessionOptions options)
        {
            this.options = options;
        }

        internal void Start()
        {
            new Thread(Run) { IsBackground = true }.Start();
        }

        public IHsCommMessage CreateMessage(UInt32 bizId, UInt32 functionId, UInt32 packetType)
        {
            return new Message { BizID = bizId, FunctionID = functionId, PacketType = packetType };
        }

        public int AsyncSend(IHsCommMessage message)
        {
            try
            {
                lock (this)
                {
                    writer.WriteLine(((Message)message).ToLine());
                }
                return 0;
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is NullReferenceException)
            {
                OnErrorEvent?.Invoke(this, H5SDK.ErrorCode.SendFailed);
                return 1;
            }
        }

        private void Run()
        {
            System.Net.Sockets.TcpClient client = new System.Net.Sockets.TcpClient();
            try
            {
                client.Connect(options.ServerIp, options.ServerPort);
            }
            catch (SocketException)
            {
                OnCoreEvent?.Invoke(this);
                return;
            }
            using (client)
            {
                StreamReader reader = Message.Reader(client.GetStream());
                writer = Message.Writer(client.GetStream());
                Message login = new Message { FunctionID = Message.Login };
                login.GetItem(1).SetString(options.UserName, 0);
                login.GetItem(2).SetString(options.Password, 0);
                AsyncSend(login);
                try
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        Message message = Message.FromLine(line);
                        if (message.FunctionID == Message.Login)
                            OnStartEvent?.Invoke(this);
                        else
                            OnReceivedEvent?.Invoke(this, message);
                    }
                    OnCloseEvent?.Invoke(this, H5SDK.ErrorCode.ConnectionClosed);
                }
                catch (IOException)
                {
                    OnErrorEvent?.Invoke(this, H5SDK.ErrorCode.ReceiveFailed);
                }
            }
        }
    }
}
