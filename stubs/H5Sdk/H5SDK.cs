// Stand-in for the H5 client SDK (Alnonex.H5.SDK), which can't be had here: the adapter that makes sessions, and the
// speed measurement (velocimetry). No licence or key check: the app key and secret are stored, nothing more.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Alnonex.H5.SDK
{
    public static class H5SDK
    {
        public enum ErrorCode
        {
            OK = 0,
            ConnectionLost = 1
        }

        public static IH5SdkAdapter CreateH5SdkAdapter(string appKey, string appSecret, string certFile, string certPassword, bool forVelocimetry)
        {
            return new H5SdkAdapter { AppKey = appKey, AppSecret = appSecret };
        }
    }

    public enum SDKProxyType
    {
        EM_SDKPROXY_NONE = 0
    }

    public enum VelocimetryErrorNo
    {
        ConnectFailed = 1,
        Timeout = 2
    }

    public class H5SessionException : Exception
    {
        public H5SessionException(string message) : base(message) { }
    }

    public class Endpoint
    {
        public string IP { get; set; }
        public ushort Port { get; set; }
        public byte[] UserData { get; set; }
    }

    public delegate int OnVelocimetrySucceedHandler(Endpoint endpoint, int delay, int load);
    public delegate int OnVelocimetryFailHandler(Endpoint endpoint, VelocimetryErrorNo errorNo);
    public delegate int OnVelocimetryCompleteHandler();

    public interface IVelocimetry
    {
        event OnVelocimetrySucceedHandler OnSucceedEvent;
        event OnVelocimetryFailHandler OnFailEvent;
        event OnVelocimetryCompleteHandler OnCompleteEvent;
        /// <summary>Probes each endpoint in turn on a worker thread, then raises OnCompleteEvent once.</summary>
        void Start(List<Endpoint> endpoints, int timeout);
    }

    public interface IH5SdkAdapter
    {
        IVelocimetry CreateVelocimetry();
        ISessionOptions CreateSessionOptions();
        ISession CreateSession(ISessionOptions options);
        void SetH5SdkProxyOption(SDKProxyType type, string ip, ushort port, string user, string password);
        /// <summary>Starts every session in the order made, on a worker thread; waits for them when asked.</summary>
        void StartAllSessions(bool wait);
    }

    internal class H5SdkAdapter : IH5SdkAdapter
    {
        private readonly List<Session> sessions = new List<Session>();
        internal string AppKey, AppSecret;
        internal SDKProxyType ProxyType;

        public IVelocimetry CreateVelocimetry() => new Velocimetry();
        public ISessionOptions CreateSessionOptions() => new SessionOptions();

        public ISession CreateSession(ISessionOptions options)
        {
            Session session = new Session((SessionOptions)options);
            sessions.Add(session);
            return session;
        }

        public void SetH5SdkProxyOption(SDKProxyType type, string ip, ushort port, string user, string password)
        {
            ProxyType = type;
        }

        public void StartAllSessions(bool wait)
        {
            List<Session> starting = sessions.ToList();
            Task task = Task.Run(() => starting.ForEach(s => s.Start()));
            if (wait)
                task.Wait();
        }
    }

    internal class Velocimetry : IVelocimetry
    {
        public event OnVelocimetrySucceedHandler OnSucceedEvent;
        public event OnVelocimetryFailHandler OnFailEvent;
        public event OnVelocimetryCompleteHandler OnCompleteEvent;

        public void Start(List<Endpoint> endpoints, int timeout)
        {
            List<Endpoint> probed = endpoints.ToList();
            Task.Run(() =>
            {
                foreach (Endpoint endpoint in probed)
                {
                    Stopwatch watch = Stopwatch.StartNew();
                    VelocimetryErrorNo error = VelocimetryErrorNo.ConnectFailed;
                    HsCommMessage answer = null;
                    try
                    {
                        using (TcpClient tcp = new TcpClient())
                        {
                            if (!tcp.ConnectAsync(endpoint.IP, endpoint.Port).Wait(timeout))
                                throw new TimeoutException();
                            NetworkStream stream = tcp.GetStream();
                            stream.ReadTimeout = timeout;
                            stream.Write(new HsCommMessage(0, Session.LoadFunction, PacketKind.Request).ToFrame());
                            answer = HsCommMessage.Read(stream);
                        }
                    }
                    catch (Exception ex)
                    {
                        if (ex is TimeoutException || ex is IOException)
                            error = VelocimetryErrorNo.Timeout;
                    }
                    if (answer != null)
                        OnSucceedEvent?.Invoke(endpoint, (int)watch.ElapsedMilliseconds, (int)answer.GetItem(1).GetInt32(0));
                    else
                        OnFailEvent?.Invoke(endpoint, error);
                }
                OnCompleteEvent?.Invoke();
            });
        }
    }
}
