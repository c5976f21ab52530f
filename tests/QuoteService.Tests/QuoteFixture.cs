/*
 * Starts local quote server processes and logs the static QuoteService on to them once for the
 * whole test collection. Each server binds a free port, prints its address on stdout, and receives
 * commands on stdin through Feed. The fixture builds four sessions: an L2 one on A and A2, an L1
 * one on B, and two the servers refuse. It collects the connect, error and server-name events the
 * logon raises, then waits until both refusals and at least one connection have arrived. It also
 * fetches XSHG and XSHE market info before any fact runs.
 */
using Alnonex.Framework.H5Common;
using Alnonex.Service.H5Sdk;
using HSUCF.Communication;
using HSUCF.WPF.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace Alnonex.Service.H5Sdk.Tests
{
    /// <summary>A stand-in quote server process on a free port of a loopback address, serving the shipped data file.</summary>
    public class StandInServer : IDisposable
    {
        private readonly Process process;
        public readonly string Name, Ip;
        public readonly ushort Port;

        public StandInServer(string ip, string name, int maxSessions = 100, int port = 0)
        {
            // Stdin carries Feed commands, stdout carries the port line and stderr is forwarded to
            // the console.
            ProcessStartInfo info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            // Passing the port as 0 lets the server pick a free one.
            foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "QuoteServer.dll"), "--listen", ip + ":" + port,
                "--data", Path.Combine(AppContext.BaseDirectory, "data", "quotes.json"), "--name", name, "--max-sessions", maxSessions.ToString() })
                info.ArgumentList.Add(arg);
            process = Process.Start(info);
            process.ErrorDataReceived += (s, e) => Console.Error.WriteLine(name + ": " + e.Data);
            process.BeginErrorReadLine();
            // Blocks until the server prints its listening address. The port is the text after the
            // last colon, so "host:53012" gives 53012.
            string line = process.StandardOutput.ReadLine();
            Name = name;
            Ip = ip;
            Port = ushort.Parse(line.Substring(line.LastIndexOf(':') + 1));
        }

        /// <summary>
        /// Builds a new Service on each read from the recorded name, Ip and Port.
        /// </summary>
        public Service Service => new Service { Name = Name, Ip = Ip, Port = Port };

        public void Feed(string line)
        {
            // Feeding a server that has exited does nothing.
            if (!process.HasExited)
                process.StandardInput.WriteLine(line);
        }

        public void Dispose()
        {
            // Kills the server only if it is still running, then waits so the process is fully
            // gone.
            if (!process.HasExited)
                process.Kill();
            process.WaitForExit();
        }
    }

    /// <summary>
    /// One session list for the whole run, logged on once (QuoteService is static): an L2 session for XSHG on A (and A2),
    /// an L1 session for XSHG and XSHE on B, and two L1 sessions that the servers refuse (full, wrong password).
    /// </summary>
    public class QuoteFixture : IDisposable
    {
        public StandInServer A;
        public readonly StandInServer A2, B, Full, WrongPassword;
        public readonly List<H5Session> Sessions;
        public readonly List<string> Errors = new List<string>(), ServerNames = new List<string>();
        public int ConnectSuccesses;
        /// <summary>
        /// Static and incremented atomically, so every Trade price differs, even across fixture
        /// instances.
        /// </summary>
        private static int priceStep;

        public QuoteFixture()
        {
            A = new StandInServer("127.0.0.1", "A");
            A2 = new StandInServer("127.0.0.4", "A2");
            B = new StandInServer("127.0.0.2", "B");
            // A session limit of 0 makes this server refuse every logon.
            Full = new StandInServer("127.0.0.3", "Full", 0);
            WrongPassword = new StandInServer("127.0.0.5", "Wrong");
            // The second session sets Ip and Port to B's address; the last two name no markets.
            Sessions = new List<H5Session>
            {
                new H5Session { Level = QuoteLevel.QUOTELEVEL_L2, User = "l2user", Passwd = "l2pass", Services = { A.Service, A2.Service }, Markets = Mics("XSHG") },
                new H5Session { Level = QuoteLevel.QUOTELEVEL_L1, User = "l1user", Passwd = "l1pass", Ip = B.Ip, Port = B.Port, Services = { B.Service }, Markets = Mics("XSHG", "XSHE") },
                new H5Session { Level = QuoteLevel.QUOTELEVEL_L1, User = "l1user", Passwd = "l1pass", Services = { Full.Service } },
                new H5Session { Level = QuoteLevel.QUOTELEVEL_L1, User = "l1user", Passwd = "wrong", Services = { WrongPassword.Service } }
            };
            // Points UcfContext.T2 at a client over the tables folder beside the test binaries.
            UcfContext.T2 = new T2Client(Path.Combine(AppContext.BaseDirectory, "tables"));
            // Events may arrive on other threads, so the counter is incremented atomically and the
            // error list is locked.
            QuoteService.OnConnectSuccess += (s, e) => Interlocked.Increment(ref ConnectSuccesses);
            QuoteService.OnH5ErrorData += e => { lock (Errors) Errors.Add(e); };
            QuoteService.ServerNameInitComplate = name => ServerNames.Add(name);
            // Registers the endpoints, then logs on with the app key and secret.
            QuoteService.InitEndpoint(Sessions);
            QuoteService.SDKLogin(Sessions, "app-key", "app-secret");
            // Logon is asynchronous; waits for one connection and both refusals, which the logon
            // fact asserts.
            Until(() => ConnectSuccesses > 0 && Errors.Count == 2);
            // Fetches market info up front, since quotes leave prices out without it.
            QuoteService.GetMarketInfos(new List<string> { "XSHG", "XSHE" });
        }

        public static List<Market> Mics(params string[] mics) => mics.Select(m => new Market { Mic = m }).ToList();

        /// <summary>
        /// Polls the condition every 200 ms and calls poke each round. It fails the test once the
        /// timeout (15 s by default) passes.
        /// </summary>
        public static void Until(Func<bool> condition, Action poke = null, int timeout = 15000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < timeout, "timed out");
                poke?.Invoke();
                Thread.Sleep(200);
            }
        }

        /// <summary>Types a trade at a price not used before on every live server; returns the price.</summary>
        public decimal Trade(string code, long volume = 500)
        {
            // The first call gives 50.01, the second 50.02, and so on.
            decimal price = 50m + Interlocked.Increment(ref priceStep) / 100m;
            Feed("trade " + code + " " + price + " " + volume);
            return price;
        }

        public void Feed(string line)
        {
            // Only the servers that accept sessions are fed; Full and WrongPassword are left out.
            foreach (StandInServer server in new[] { A, A2, B })
                server.Feed(line);
        }

        public void Dispose()
        {
            // Stops all five server processes.
            foreach (StandInServer server in new[] { A, A2, B, Full, WrongPassword })
                server.Dispose();
        }
    }

    /// <summary>Records what a subscription callback receives.</summary>
    public class Pushes
    {
        /// <summary>
        /// Callbacks may run on other threads, so every access to Received takes its lock.
        /// </summary>
        public readonly List<SpotData> Received = new List<SpotData>();
        public void Callback(SpotData data) { lock (Received) Received.Add(data); }
        public bool Has(Func<SpotData, bool> match) { lock (Received) return Received.Any(match); }
        public int Count(Func<SpotData, bool> match) { lock (Received) return Received.Count(match); }
    }

    /// <summary>
    /// Binds the "quote" collection to a single QuoteFixture, created before its first fact and
    /// disposed after its last.
    /// </summary>
    [CollectionDefinition("quote")]
    public class QuoteCollection : ICollectionFixture<QuoteFixture> { }

    /// <summary>Runs the tests of a class in the order of their names.</summary>
    public class ByNameOrderer : ITestCaseOrderer
    {
        /// <summary>
        /// Sorts the test cases by method name.
        /// </summary>
        public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase
            => testCases.OrderBy(t => t.TestMethod.Method.Name);
    }
}
