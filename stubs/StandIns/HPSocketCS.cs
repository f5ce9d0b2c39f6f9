// Stand-in for HP-Socket's C# layer (HPSocketCS), which no registry serves: a TCP server and a TCP
// client over System.Net.Sockets with only the members that SHZDMarketTcpServerBase and
// ClientConnectionBase call. Events run on background threads.
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace HPSocketCS
{
    /// <summary>
    /// Socket work runs on threads of its own over System.Net.Sockets, and the HandleResult that a
    /// handler returns is never read, whereas in HP-Socket a handler that returns Error gets its
    /// connection closed. TcpServer gives each accepted connection an incrementing id and removes
    /// that id before raising OnClose, so each connection's end is reported at most once. TcpClient
    /// keeps a single current socket, and only a socket that is still current when it ends raises
    /// OnClose or OnError.
    /// </summary>
    public enum HandleResult { Ok, Ignore, Error }

    public enum SocketOperation { Unknown, Accept, Connect, Send, Receive, Close }

    /// <summary>
    /// Listens on one address; each accepted connection gets an id. A connection that ends, by
    /// either side or by Stop, raises OnClose once (after OnError when it failed).
    /// </summary>
    public class TcpServer
    {
        public event Func<IntPtr, IntPtr, HandleResult> OnAccept;
        public event Func<IntPtr, byte[], HandleResult> OnReceive;
        public event Func<IntPtr, HandleResult> OnClose;
        public event Func<IntPtr, SocketOperation, int, HandleResult> OnError;
        private readonly object sync = new object();
        private readonly ConcurrentDictionary<IntPtr, Socket> connections = new ConcurrentDictionary<IntPtr, Socket>();
        private TcpListener listener;
        private int lastId = 0;

        public bool Start(string address, ushort port)
        {
            lock (sync)
            {
                if (listener != null) return false;
                TcpListener started = new TcpListener(IPAddress.Parse(address), port);
                try
                {
                    started.Start();
                }
                catch (SocketException)
                {
                    return false;
                }
                listener = started;
                new Thread(() => AcceptLoop(started)) { IsBackground = true }.Start();
                return true;
            }
        }

        public bool Stop()
        {
            lock (sync)
            {
                if (listener == null) return false;
                listener.Stop();
                listener = null;
            }
            foreach (IntPtr connId in connections.Keys)
                Disconnect(connId);
            return true;
        }

        public bool Send(IntPtr connId, byte[] data, int length)
        {
            return connections.TryGetValue(connId, out Socket socket) && SendAll(socket, data, length);
        }

        public bool Disconnect(IntPtr connId)
        {
            if (!connections.TryRemove(connId, out Socket socket)) return false;
            Close(socket);
            OnClose?.Invoke(connId);
            return true;
        }

        public bool GetRemoteAddress(IntPtr connId, out string address, out ushort port)
        {
            address = null;
            port = 0;
            if (!connections.TryGetValue(connId, out Socket socket)) return false;
            IPEndPoint remote = (IPEndPoint)socket.RemoteEndPoint;
            address = remote.Address.ToString();
            port = (ushort)remote.Port;
            return true;
        }

        private void AcceptLoop(TcpListener accepting)
        {
            while (true)
            {
                Socket socket;
                try
                {
                    socket = accepting.AcceptSocket();
                }
                catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException || ex is InvalidOperationException)
                {
                    return;
                }
                IntPtr connId = new IntPtr(Interlocked.Increment(ref lastId));
                connections[connId] = socket;
                OnAccept?.Invoke(connId, socket.Handle);
                new Thread(() => ReceiveLoop(connId, socket)) { IsBackground = true }.Start();
            }
        }

        private void ReceiveLoop(IntPtr connId, Socket socket)
        {
            byte[] buffer = new byte[8192];
            try
            {
                int read;
                while ((read = socket.Receive(buffer)) > 0)
                    OnReceive?.Invoke(connId, buffer.AsSpan(0, read).ToArray());
            }
            catch (SocketException ex)
            {
                if (connections.ContainsKey(connId)) OnError?.Invoke(connId, SocketOperation.Receive, ex.ErrorCode);
            }
            catch (ObjectDisposedException)
            {
            }
            Disconnect(connId);
        }

        /// <summary>
        /// One sender at a time a socket, so that messages sent from several threads never mix.
        /// </summary>
        internal static bool SendAll(Socket socket, byte[] data, int length)
        {
            try
            {
                lock (socket)
                {
                    socket.Send(data, 0, length, SocketFlags.None);
                }
                return true;
            }
            catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
            {
                return false;
            }
        }

        internal static void Close(Socket socket)
        {
            try
            {
                socket.Shutdown(SocketShutdown.Both);
            }
            catch (SocketException)
            {
            }
            socket.Dispose();
        }
    }

    /// <summary>
    /// One connection at a time, opened in the background. A link that can't open or fails raises
    /// OnError; one that the other side ends raises OnClose.
    /// </summary>
    public class TcpClient
    {
        public event Func<TcpClient, HandleResult> OnConnect;
        public event Func<TcpClient, byte[], HandleResult> OnReceive;
        public event Func<TcpClient, HandleResult> OnClose;
        public event Func<TcpClient, SocketOperation, int, HandleResult> OnError;
        private readonly object sync = new object();
        private Socket current;

        /// <summary>
        /// Drops the link it has, if any, without events, and opens a new one in the background.
        /// </summary>
        public bool Connect(string address, ushort port)
        {
            // Calling this while a link is open silently replaces that link here, whereas
            // HP-Socket's client refuses a second start until the first one has stopped.
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            Socket old;
            lock (sync)
            {
                old = current;
                current = socket;
            }
            if (old != null) TcpServer.Close(old);
            new Thread(() => Run(socket, address, port)) { IsBackground = true }.Start();
            return true;
        }

        public bool Send(byte[] data, int length)
        {
            Socket socket;
            lock (sync)
            {
                socket = current;
            }
            return socket != null && socket.Connected && TcpServer.SendAll(socket, data, length);
        }

        private void Run(Socket socket, string address, ushort port)
        {
            SocketOperation operation = SocketOperation.Connect;
            try
            {
                socket.Connect(IPAddress.Parse(address), port);
                OnConnect?.Invoke(this);
                operation = SocketOperation.Receive;
                byte[] buffer = new byte[8192];
                int read;
                while ((read = socket.Receive(buffer)) > 0)
                    OnReceive?.Invoke(this, buffer.AsSpan(0, read).ToArray());
                if (Release(socket)) OnClose?.Invoke(this);
            }
            catch (SocketException ex)
            {
                if (Release(socket)) OnError?.Invoke(this, operation, ex.ErrorCode);
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// True when the socket was still the current link, so its end is reported once.
        /// </summary>
        private bool Release(Socket socket)
        {
            bool wasCurrent;
            lock (sync)
            {
                wasCurrent = current == socket;
                if (wasCurrent) current = null;
            }
            TcpServer.Close(socket);
            return wasCurrent;
        }
    }
}
