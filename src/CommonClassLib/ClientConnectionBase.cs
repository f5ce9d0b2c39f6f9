using System;
using System.Threading;
using System.Threading.Tasks;
using HPSocketCS;

namespace CommonClassLib
{
    /// <summary>
    /// A client's link to a relay server. Each NetInfo goes out framed by the terminator byte, each
    /// whole message that arrives goes to doOneReceivedData, and while reconnectFlag is set a link
    /// that can't open or drops is opened again after a pause, one attempt pending at a time.
    /// </summary>
    public class ClientConnectionBase
    {
        public bool reconnectFlag = false;
        protected string serverIp;
        protected Int32 serverPort;
        // Kept as given: the relay server neither compresses nor encodes its messages.
        protected bool isZip;
        protected bool isEncode;
        private const int ReconnectPause = 2000;
        private readonly TcpClient client = new TcpClient();
        private readonly byte terminator;
        private readonly MessageBuffer buffer;
        private int reconnectPending = 0;

        public ClientConnectionBase(string ip, Int32 port, bool isZip, bool isEncode, byte terminator)
        {
            serverIp = ip;
            serverPort = port;
            this.isZip = isZip;
            this.isEncode = isEncode;
            this.terminator = terminator;
            buffer = new MessageBuffer(terminator);
            client.OnConnect += sender =>
            {
                buffer.Clear();
                ServerConnected();
                return HandleResult.Ok;
            };
            client.OnReceive += (sender, data) =>
            {
                foreach (string one in buffer.Append(data))
                    doOneReceivedData(one);
                return HandleResult.Ok;
            };
            client.OnClose += sender =>
            {
                ServerDisconnected();
                ScheduleReConnect();
                return HandleResult.Ok;
            };
            client.OnError += (sender, enOperation, errorCode) =>
            {
                HandleResult result = OnError(sender, enOperation, errorCode);
                ScheduleReConnect();
                return result;
            };
        }

        public virtual void Connect()
        {
            client.Connect(serverIp, (ushort)serverPort);
        }

        public virtual void ReConnect()
        {
            client.Connect(serverIp, (ushort)serverPort);
        }

        public virtual void ServerConnected()
        {
        }

        public virtual void ServerDisconnected()
        {
        }

        public virtual HandleResult OnError(TcpClient sender, SocketOperation enOperation, int errorCode)
        {
            return HandleResult.Ok;
        }

        public virtual void doOneReceivedData(string data)
        {
        }

        public bool sendData(NetInfo info)
        {
            byte[] data = MessageBuffer.Frame(info.MyToString(), terminator);
            return client.Send(data, data.Length);
        }

        private void ScheduleReConnect()
        {
            if (!reconnectFlag || Interlocked.Exchange(ref reconnectPending, 1) == 1) return;
            Task.Delay(ReconnectPause).ContinueWith(t =>
            {
                Interlocked.Exchange(ref reconnectPending, 0);
                if (reconnectFlag) ReConnect();
            });
        }
    }
}
