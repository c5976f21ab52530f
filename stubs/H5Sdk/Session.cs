// Stand-in for the H5 client SDK (Alnonex.H5.SDK), which can't be had here: sessions over TCP with logon and reconnect.
// Events are raised in order on one thread per session, never on the thread that reads the socket, so handlers may call
// SyncCall or LoginByUser on the same session.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Alnonex.H5.SDK
{
    public delegate void OnStartEventHandler(ISession session);
    public delegate void OnCloseEventHandler(ISession session, H5SDK.ErrorCode reason);
    public delegate void OnErrorEventHandler(ISession session, H5SDK.ErrorCode reason);
    public delegate void OnCoreEventHandler(ISession session);
    public delegate void OnReceivedEventHandler(ISession session, IHsCommMessage message);

    public interface ISessionOptions
    {
        string UserName { get; set; }
        string Password { get; set; }
        int HeartbeatTimeout { get; set; }
        void SetServerIp(string ip, int index = 0);
        void SetServerPort(ushort port, int index = 0);
    }

    public interface ILoginAnsInfo
    {
        bool HasError { get; }
        string Error { get; }
    }

    public interface ISession
    {
        /// <summary>Raised after each connect and logon attempt; Logon tells whether the logon passed.</summary>
        event OnStartEventHandler OnStartEvent;
        /// <summary>Raised when a live connection drops (not through Disconnect); retries follow.</summary>
        event OnCloseEventHandler OnCloseEvent;
        event OnErrorEventHandler OnErrorEvent;
        /// <summary>Raised when connecting failed after the retries.</summary>
        event OnCoreEventHandler OnCoreEvent;
        /// <summary>Raised for each push.</summary>
        event OnReceivedEventHandler OnReceivedEvent;
        bool Logon { get; }
        string PeerIP { get; }
        ushort PeerPort { get; }
        IHsCommMessage CreateMessage(int businessId, int functionId, int packetType);
        /// <summary>Sends and waits for the answer; null on timeout or a closed connection.</summary>
        IHsCommMessage SyncCall(IHsCommMessage request, int timeout);
        void AsyncSend(IHsCommMessage request);
        ILoginAnsInfo LoginByUser(string user, string password, string extraInfo);
        void AsyncConnect(string ip, ushort port);
        void Disconnect();
    }

    internal class SessionOptions : ISessionOptions
    {
        internal readonly SortedDictionary<int, string> Ips = new SortedDictionary<int, string>();
        internal readonly SortedDictionary<int, ushort> Ports = new SortedDictionary<int, ushort>();
        public string UserName { get; set; }
        public string Password { get; set; }
        public int HeartbeatTimeout { get; set; }
        public void SetServerIp(string ip, int index = 0) { Ips[index] = ip; }
        public void SetServerPort(ushort port, int index = 0) { Ports[index] = port; }
    }

    internal class LoginAnsInfo : ILoginAnsInfo
    {
        public bool HasError { get; set; }
        public string Error { get; set; }
    }

    internal class Session : ISession
    {
        /// <summary>Function ids of the stand-in's own logon and load probe.</summary>
        internal const int LogonFunction = 9001, LoadFunction = 9002;
        private const int Retries = 3;

        private readonly SessionOptions options;
        private readonly BlockingCollection<Action> events = new BlockingCollection<Action>();
        private readonly ConcurrentDictionary<int, TaskCompletionSource<HsCommMessage>> pending = new ConcurrentDictionary<int, TaskCompletionSource<HsCommMessage>>();
        private readonly object writeLock = new object();
        private TcpClient client;
        private int serial;
        private volatile bool closing;

        public event OnStartEventHandler OnStartEvent;
        public event OnCloseEventHandler OnCloseEvent;
        public event OnErrorEventHandler OnErrorEvent;
        public event OnCoreEventHandler OnCoreEvent;
        public event OnReceivedEventHandler OnReceivedEvent;
        public bool Logon { get; private set; }
        public string PeerIP { get; private set; }
        public ushort PeerPort { get; private set; }

        internal Session(SessionOptions options)
        {
            this.options = options;
            new Thread(() =>
            {
                foreach (Action raise in events.GetConsumingEnumerable())
                {
                    try { raise(); }
                    catch (Exception ex) { Console.Error.WriteLine("H5 SDK: an event handler failed: " + ex); }
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>Connects to the option servers in slot order (the first that accepts) and logs on.</summary>
        internal void Start()
        {
            foreach (var slot in options.Ips)
            {
                if (options.Ports.TryGetValue(slot.Key, out ushort port) && Connect(slot.Value, port))
                {
                    LogonAndStart();
                    return;
                }
            }
            events.Add(() => OnCoreEvent?.Invoke(this));
        }

        public IHsCommMessage CreateMessage(int businessId, int functionId, int packetType) => new HsCommMessage(businessId, functionId, (PacketKind)packetType);

        public IHsCommMessage SyncCall(IHsCommMessage request, int timeout)
        {
            HsCommMessage message = (HsCommMessage)request;
            var answer = new TaskCompletionSource<HsCommMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
            message.Serial = Interlocked.Increment(ref serial);
            pending[message.Serial] = answer;
            if (!Send(message) || !answer.Task.Wait(timeout))
            {
                pending.TryRemove(message.Serial, out _);
                return null;
            }
            return answer.Task.Result;
        }

        public void AsyncSend(IHsCommMessage request)
        {
            ((HsCommMessage)request).Serial = Interlocked.Increment(ref serial);
            Send((HsCommMessage)request);
        }

        public ILoginAnsInfo LoginByUser(string user, string password, string extraInfo)
        {
            IHsCommMessage request = CreateMessage(0, LogonFunction, 0);
            request.GetItem(1).SetString(user);
            request.GetItem(2).SetString(password);
            IHsCommMessage answer = SyncCall(request, 5000);
            Logon = answer != null && answer.GetHead().GetItem(19).GetInt32(0) == 0;
            return new LoginAnsInfo { HasError = !Logon, Error = Logon ? "" : answer == null ? "No answer" : answer.GetHead().GetItem(20).GetString(0) };
        }

        public void AsyncConnect(string ip, ushort port)
        {
            Task.Run(() =>
            {
                Disconnect();
                Reconnect(ip, port);
            });
        }

        /// <summary>Closes quietly: no event, no retry.</summary>
        public void Disconnect()
        {
            closing = true;
            Logon = false;
            client?.Close();
        }

        private bool Connect(string ip, ushort port)
        {
            TcpClient tcp = new TcpClient();
            try
            {
                tcp.Connect(ip, port);
            }
            catch (SocketException)
            {
                tcp.Dispose();
                return false;
            }
            client = tcp;
            PeerIP = ip;
            PeerPort = port;
            closing = false;
            new Thread(() => ReadLoop(tcp)) { IsBackground = true }.Start();
            return true;
        }

        private void LogonAndStart()
        {
            LoginByUser(options.UserName, options.Password, null);
            events.Add(() => OnStartEvent?.Invoke(this));
        }

        private void Reconnect(string ip, ushort port)
        {
            for (int i = 0; i < Retries; i++)
            {
                if (Connect(ip, port))
                {
                    LogonAndStart();
                    return;
                }
                Thread.Sleep(1000);
            }
            events.Add(() => OnCoreEvent?.Invoke(this));
        }

        private void ReadLoop(TcpClient tcp)
        {
            try
            {
                Stream stream = tcp.GetStream();
                for (HsCommMessage read; (read = HsCommMessage.Read(stream)) != null;)
                {
                    HsCommMessage message = read;
                    if (message.Kind != PacketKind.Answer)
                        events.Add(() => OnReceivedEvent?.Invoke(this, message));
                    else if (pending.TryRemove(message.Serial, out var answer))
                        answer.TrySetResult(message);
                }
            }
            catch (Exception) { }
            if (tcp != client)
                return;
            Logon = false;
            foreach (var answer in pending.Values)
                answer.TrySetResult(null);
            if (closing)
                return;
            events.Add(() => OnCloseEvent?.Invoke(this, H5SDK.ErrorCode.ConnectionLost));
            Reconnect(PeerIP, PeerPort);
        }

        private bool Send(HsCommMessage message)
        {
            try
            {
                byte[] frame = message.ToFrame();
                lock (writeLock)
                    client.GetStream().Write(frame);
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidOperationException || ex is ObjectDisposedException || ex is NullReferenceException)
            {
                return false;
            }
        }
    }
}
