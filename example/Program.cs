// Example caller of QuoteService: logs on to one quote server, then prints the market info, one market's list and its quotes.
// Usage: Example IP:PORT USER PASSWORD [MARKET]
using Alnonex.Framework.H5Common;
using Alnonex.Service.H5Sdk;
using System;
using System.Collections.Generic;
using System.Threading;

class Example
{
    static int Main(string[] args)
    {
        if (args.Length < 3)
        {
            Console.Error.WriteLine("usage: Example IP:PORT USER PASSWORD [MARKET]");
            // Exit codes: 2 for wrong arguments, 1 when logon fails, 0 after printing everything.
            return 2;
        }
        // An argument such as H:9999 gives Ip "H" and port 9999; the part after the colon must
        // parse as a ushort (0 to 65535).
        string[] address = args[0].Split(':');
        // The optional fourth argument picks the market whose securities and quotes are printed
        // (XSHG when absent), while the session is set up with both XSHG and XSHE.
        string mic = args.Length > 3 ? args[3] : "XSHG";
        List<string> mics = new List<string> { "XSHG", "XSHE" };
        List<H5Session> sessions = new List<H5Session>
        {
            new H5Session
            {
                Level = QuoteLevel.QUOTELEVEL_L1, User = args[1], Passwd = args[2],
                Services = new List<Service> { new Service { Name = "quote server", Ip = address[0], Port = ushort.Parse(address[1]) } },
                Markets = mics.ConvertAll(m => new Market { Mic = m })
            }
        };

        // Whichever callback fires first releases the wait below; error is assigned before Set, so
        // the check after Wait sees it.
        ManualResetEventSlim loggedOn = new ManualResetEventSlim();
        string error = null;
        // Handlers are attached before InitEndpoint and SDKLogin, so an event raised during those
        // calls still reaches them.
        QuoteService.OnConnectSuccess += (s, e) => loggedOn.Set();
        QuoteService.OnH5ErrorData += e => { error = e; loggedOn.Set(); };
        QuoteService.ServerNameInitComplate = name => Console.WriteLine("server: " + name);
        QuoteService.InitEndpoint(sessions);
        QuoteService.SDKLogin(sessions, "app-key", "app-secret");
        // Wait returns false after 10 seconds with no event, which is reported as "no answer".
        if (!loggedOn.Wait(10000) || error != null)
        {
            Console.Error.WriteLine("logon failed: " + (error ?? "no answer"));
            return 1;
        }

        foreach (MarketInfo info in QuoteService.GetMarketInfos(mics))
            Console.WriteLine("market {0} {1}, date {2}, price scale {3}", info.FinanceMic, info.FinanceName, info.MarketDate, info.HQTypeGroup[0].PXScale);
        List<SpotSecu> list = QuoteService.GetMarketDataList(mic);
        Console.WriteLine("{0}: {1} securities", mic, list.Count);
        foreach (SpotData quote in QuoteService.GetSpotQuoteList(list))
            Console.WriteLine("{0} {1} last {2} open {3} high {4} low {5} vol {6} lots", quote.ProdCode, quote.ProdName, quote.last, quote.open, quote.high, quote.low, quote.vol);
        return 0;
    }
}
