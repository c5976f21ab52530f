// Stand-in for the quote (market-data) server that the H5 SDK talks to, which can't be had here. A console program:
//   --listen IP:PORT (port 0 picks a free one)  --data FILE  --name NAME  --max-sessions N
// It serves one JSON data file (tags as keys, as the protocol names them) and the folder "files" beside it; every answer
// is built from that data and the request. Lines on its standard input are its feed:
//   trade CODE PRICE VOLUME   a trade: updates the quote, pushes 3001 and 3003 to that code's subscribers
//   auth USER                 pushes 1009 (permission change) to that user's sessions
//   init                      pushes 1004 (server info) to every session
using Alnonex.H5.SDK;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Hashing;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

class QuoteServer
{
    class Client
    {
        public NetworkStream Stream;
        public string User;
        public bool LoggedOn;
        /// <summary>Subscribed code - the market sent in head item 7 of the subscribing request.</summary>
        public Dictionary<string, byte[]> Quotes = new Dictionary<string, byte[]>(), Trades = new Dictionary<string, byte[]>();

        public void Send(HsCommMessage message)
        {
            byte[] frame = message.ToFrame();
            lock (this)
            {
                try { Stream.Write(frame); }
                catch (IOException) { }
            }
        }
    }

    static JsonObject data;
    static string filesDir, name = "QuoteServer";
    static int maxSessions = int.MaxValue;
    static readonly List<Client> clients = new List<Client>();
    static readonly object gate = new object();

    static void Main(string[] args)
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        string listen = "127.0.0.1:9100", file = null;
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--listen": listen = args[i + 1]; break;
                case "--data": file = args[i + 1]; break;
                case "--name": name = args[i + 1]; break;
                case "--max-sessions": maxSessions = int.Parse(args[i + 1]); break;
            }
        }
        if (file == null)
        {
            Console.Error.WriteLine("usage: QuoteServer --listen IP:PORT --data FILE [--name NAME] [--max-sessions N]");
            Environment.Exit(2);
        }
        data = JsonNode.Parse(File.ReadAllText(file)).AsObject();
        filesDir = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(file)), "files");
        int colon = listen.LastIndexOf(':');
        TcpListener listener = new TcpListener(IPAddress.Parse(listen.Substring(0, colon)), int.Parse(listen.Substring(colon + 1)));
        listener.Start();
        Console.WriteLine("listening " + listener.LocalEndpoint);
        new Thread(Feed) { IsBackground = true }.Start();
        while (true)
        {
            TcpClient tcp = listener.AcceptTcpClient();
            new Thread(() => Serve(tcp)) { IsBackground = true }.Start();
        }
    }

    static void Serve(TcpClient tcp)
    {
        Client client = new Client { Stream = tcp.GetStream() };
        lock (gate)
            clients.Add(client);
        try
        {
            for (HsCommMessage request; (request = HsCommMessage.Read(client.Stream)) != null;)
            {
                HsCommMessage answer = new HsCommMessage(request.BusinessId, (int)request.FunctionID, PacketKind.Answer) { Serial = request.Serial };
                lock (gate)
                    Answer(client, request, answer);
                client.Send(answer);
                if (request.FunctionID == Session.LogonFunction && client.LoggedOn)
                    client.Send(new HsCommMessage(3, 1001, PacketKind.Push));
            }
        }
        catch (Exception ex) when (ex is IOException || ex is EndOfStreamException) { }
        lock (gate)
            clients.Remove(client);
        tcp.Close();
    }

    static void Answer(Client client, HsCommMessage q, HsCommMessage a)
    {
        switch (q.FunctionID)
        {
            case Session.LogonFunction: Logon(client, q, a); break;
            case Session.LoadFunction: a.GetItem(1).SetInt32((uint)clients.Count(c => c.LoggedOn)); break;
            case 1004: ServerInfo(a); break;
            case 2001: MsgFile(q, a); break;
            case 2002:
                IGroup infos = a.SetGroup(30065);
                foreach (IRecord r in Records(q.GetGroup(30065)))
                    foreach (JsonObject market in Markets.Where(m => Str(m, 20018) == r.GetItem(20018).GetString(0)))
                        Fill(infos.AddRecord(), market);
                break;
            case 2003:
                string mic = Mic(q.GetItem(167).GetString(0));
                a.GetItem(20018).SetString(mic);
                IGroup list = a.SetGroup(20030);
                foreach (JsonObject s in Secs.Where(s => Mic(Str(s, 167)) == mic))
                    Fill(list.AddRecord(), s).GetItem(167).SetString(Str(s, 167).Substring(mic.Length + 1));
                break;
            case 3001:
                IGroup quotes = a.SetGroup(20030);
                foreach (JsonObject s in Records(q.GetGroup(20030)).Select(Sec).Where(s => s != null))
                    Quote(quotes.AddRecord(), s);
                break;
            case 3002: Search(q, a); break;
            case 4001:
            case 4002:
                Dictionary<string, byte[]> subscribed = q.FunctionID == 4001 ? client.Quotes : client.Trades;
                foreach (IRecord r in Records(q.GetGroup(20030)))
                {
                    if (q.GetItem(13).GetInt32(0) == 2)
                        subscribed.Remove(r.GetItem(48).GetString(0));
                    else
                        subscribed[r.GetItem(48).GetString(0)] = q.GetHead().GetItem(7).GetRawData(0);
                }
                break;
            case 5001: Sort(q, a); break;
            case 6001:
            case 6007: Trend(q, a); break;
            case 6002:
            case 6003: Bars(q, a); break;
            case 6004:
            case 6005: Trades(q, a); break;
            default: Refuse(a, "unknown function " + q.FunctionID); break;
        }
    }

    static void Refuse(HsCommMessage a, string error)
    {
        a.GetHead().GetItem(19).SetInt32(1);
        a.GetHead().GetItem(20).SetString(error);
    }

    static void Logon(Client client, HsCommMessage q, HsCommMessage a)
    {
        string user = q.GetItem(1).GetString(0);
        if (!data["users"].AsArray().Any(u => (string)u["user"] == user && (string)u["password"] == q.GetItem(2).GetString(0)))
            Refuse(a, "Invalid user or password");
        else if (clients.Count(c => c.LoggedOn && c != client) >= maxSessions)
            Refuse(a, "Session Full");
        else
        {
            client.User = user;
            client.LoggedOn = true;
        }
    }

    static void ServerInfo(HsCommMessage a)
    {
        a.GetItem(20007).SetString(name);
        a.GetItem(20008).SetInt64(long.Parse(DateTime.Now.ToString("yyyyMMddHHmmss")));
        FillGroup(a.Body, 20052, Markets);
    }

    static void MsgFile(HsCommMessage q, HsCommMessage a)
    {
        byte[] rawName = q.GetItem(16001).GetRawData(0);
        string path = Path.Combine(filesDir, Path.GetFileName(Encoding.GetEncoding("gbk").GetString(rawName)));
        if (!File.Exists(path))
        {
            Refuse(a, "no such file");
            return;
        }
        byte[] content = File.ReadAllBytes(path);
        uint crc = Crc32.HashToUInt32(content);
        a.GetItem(20016).SetInt32(0);
        a.GetItem(16001).SetRawData(rawName, 0);
        a.GetItem(20013).SetInt32((uint)content.Length);
        a.GetItem(20012).SetInt64(0);
        a.GetItem(20015).SetInt32(crc);
        // A client that holds the file already (same CRC) gets no content.
        a.GetItem(96).SetRawData(crc == q.GetItem(20015).GetInt32(0) ? new byte[0] : content, 0);
    }

    static void Search(HsCommMessage q, HsCommMessage a)
    {
        string prefix = q.GetItem(48).GetString(0).ToUpperInvariant();
        List<string> mics = Records(q.GetGroup(20022)).Select(r => Mic(r.GetItem(167).GetString(0))).ToList();
        FillGroup(a.Body, 20030, Secs.Where(s => mics.Contains(Mic(Str(s, 167)))
                && (Str(s, 48).StartsWith(prefix) || (s["20122"]?.AsArray().Any(p => Str(p.AsObject(), 20119).StartsWith(prefix)) ?? false)))
            .Take((int)q.GetItem(20062).GetInt32(0)));
    }

    /// <summary>Sorts the given codes, or else all codes of the given markets, by the quote field named in 20066.</summary>
    static void Sort(HsCommMessage q, HsCommMessage a)
    {
        List<string> codes = Records(q.GetGroup(20070)).Select(r => r.GetItem(48).GetString(0)).ToList();
        List<string> mics = Records(q.GetGroup(20071)).Select(r => Mic(r.GetItem(167).GetString(0))).ToList();
        IEnumerable<JsonObject> chosen = Secs.Where(s => q.GetGroup(20070) != null ? codes.Contains(Str(s, 48)) : mics.Contains(Mic(Str(s, 167))));
        string field = q.GetItem(20066).GetString(0);
        if (field != "")
            chosen = q.GetItem(102).GetInt32(0) == 1 ? chosen.OrderByDescending(s => Num(s["quote"]?[field])) : chosen.OrderBy(s => Num(s["quote"]?[field]));
        chosen = chosen.Skip((int)q.GetItem(50002).GetInt32(0));
        if (q.GetItem(20047).GetInt32(0) > 0)
            chosen = chosen.Take((int)q.GetItem(20047).GetInt32(0));
        FillGroup(a.Body, 20070, chosen);
    }

    /// <summary>6001: one day (20041, 0 = the latest, less 20042 days) from minute 10014 on; 6007: the last five days.</summary>
    static void Trend(HsCommMessage q, HsCommMessage a)
    {
        JsonObject s = Sec(q);
        List<string> days = Days(s, "trend");
        List<string> picked;
        if (q.FunctionID == 6007)
            picked = days.TakeLast(5).ToList();
        else
        {
            uint date = q.GetItem(20041).GetInt32(0);
            int index = (date == 0 ? days.Count - 1 : days.IndexOf(date.ToString())) - (int)q.GetItem(20042).GetInt32(0);
            picked = index >= 0 && index < days.Count ? new List<string> { days[index] } : new List<string>();
            if (picked.Count == 1)
                a.GetItem(20041).SetInt32(uint.Parse(picked[0]));
        }
        IGroup minutes = a.SetGroup(20043);
        foreach (string day in picked)
            foreach (JsonObject minute in s["trend"][day].AsArray().Select(m => m.AsObject()))
                if (q.FunctionID == 6007 || Num(minute["10014"]) >= q.GetItem(10014).GetInt32(0))
                    Fill(minutes.AddRecord(), minute).GetItem(q.FunctionID == 6007 ? 20041 : 230).SetInt32(uint.Parse(day));
    }

    /// <summary>6002: 20047 bars from the start (Forward) or the end; 6003: the bars from 20048 to 20049.</summary>
    static void Bars(HsCommMessage q, HsCommMessage a)
    {
        JsonObject s = Sec(q);
        if (s == null)
            return;
        List<JsonObject> bars = (s["bars"]?[q.GetItem(20044).GetInt32(0).ToString()]?.AsArray() ?? new JsonArray()).Select(b => b.AsObject()).ToList();
        List<JsonObject> sent;
        int count = (int)q.GetItem(20047).GetInt32(0);
        if (q.FunctionID == 6003)
            sent = bars.Where(b => Num(b["20041"]) >= q.GetItem(20048).GetInt32(0) && Num(b["20041"]) <= q.GetItem(20049).GetInt32(0)).ToList();
        else
            sent = q.GetItem(20046).GetInt32(0) == 1 ? bars.Take(count).ToList() : bars.TakeLast(count).ToList();
        a.GetItem(48).SetString(Str(s, 48));
        a.GetItem(115).SetInt32(q.FunctionID == 6003 || sent.Count == bars.Count ? 1u : 0u);
        FillGroup(a.Body, 20050, sent);
    }

    /// <summary>The trades of day 20041 (0 = the latest): 20047 from the start (6005 Forward) or the end, past the first 105 (6005) in that direction.</summary>
    static void Trades(HsCommMessage q, HsCommMessage a)
    {
        JsonObject s = Sec(q);
        List<string> days = Days(s, "trades");
        uint date = q.GetItem(20041).GetInt32(0);
        string day = date == 0 ? days.LastOrDefault() : days.FirstOrDefault(d => d == date.ToString());
        List<JsonObject> trades = day == null ? new List<JsonObject>() : s["trades"][day].AsArray().Select(t => t.AsObject()).ToList();
        int count = (int)q.GetItem(20047).GetInt32(0);
        bool forward = q.FunctionID == 6005 && q.GetItem(20046).GetInt32(0) == 1;
        int skip = q.FunctionID == 6005 ? (int)q.GetItem(105).GetInt32(0) : 0;
        FillGroup(a.Body, 106, forward ? trades.Skip(skip).Take(count) : trades.SkipLast(skip).TakeLast(count));
    }

    static void Feed()
    {
        for (string line; (line = Console.ReadLine()) != null;)
        {
            string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            lock (gate)
            {
                if (w.Length == 4 && w[0] == "trade")
                    Trade(w[1], decimal.Parse(w[2], CultureInfo.InvariantCulture), long.Parse(w[3]));
                else if (w.Length == 2 && w[0] == "auth")
                    foreach (Client c in clients.Where(c => c.LoggedOn && c.User == w[1]))
                        c.Send(new HsCommMessage(3, 1009, PacketKind.Push));
                else if (w.Length == 1 && w[0] == "init")
                    foreach (Client c in clients.Where(c => c.LoggedOn))
                    {
                        HsCommMessage push = new HsCommMessage(3, 1004, PacketKind.Push);
                        ServerInfo(push);
                        c.Send(push);
                    }
                else if (w.Length > 0)
                    Console.Error.WriteLine("feed: trade CODE PRICE VOLUME | auth USER | init");
            }
        }
    }

    static void Trade(string code, decimal price, long volume)
    {
        JsonObject s = Secs.FirstOrDefault(x => Str(x, 48) == code);
        if (s == null)
        {
            Console.Error.WriteLine("feed: no security " + code);
            return;
        }
        JsonObject hqType = Markets.First(m => Str(m, 20018) == Mic(Str(s, 167)))["20022"][0].AsObject();
        long px = (long)(price * Num(hqType["20024"]));
        JsonObject quote = s["quote"].AsObject();
        quote["31"] = px;
        quote["30"] = volume;
        quote["332"] = Math.Max(Num(quote["332"]), px);
        quote["333"] = Num(quote["333"]) == 0 ? px : Math.Min(Num(quote["333"]), px);
        quote["387"] = Num(quote["387"]) + volume;
        quote["8504"] = Num(quote["8504"]) + (long)(price * volume);
        JsonObject trade = new JsonObject { ["20014"] = long.Parse(DateTime.Now.ToString("HHmmss")), ["44"] = px, ["387"] = volume, ["8503"] = 1, ["109"] = 0, ["20135"] = 0 };
        if (s["trades"] == null)
            s["trades"] = new JsonObject();
        string day = Days(s, "trades").LastOrDefault() ?? DateTime.Now.ToString("yyyyMMdd");
        if (s["trades"][day] == null)
            s["trades"][day] = new JsonArray();
        s["trades"][day].AsArray().Add(trade);

        foreach (Client c in clients)
        {
            if (c.Quotes.TryGetValue(code, out byte[] quoteMic))
            {
                HsCommMessage push = Push(3001, quoteMic);
                Quote(push.SetGroup(20030).AddRecord(), s);
                c.Send(push);
            }
            if (c.Trades.TryGetValue(code, out byte[] tradeMic))
            {
                HsCommMessage push = Push(3003, tradeMic);
                Fill(Fill(push.SetGroup(20030).AddRecord(), s).SetGroup(20134).AddRecord(), trade);
                c.Send(push);
            }
        }
    }

    static HsCommMessage Push(int functionId, byte[] mic)
    {
        HsCommMessage push = new HsCommMessage(3, functionId, PacketKind.Push);
        if (mic.Length > 0)
            push.GetHead().GetItem(7).SetRawData(mic, 0);
        return push;
    }

    static IEnumerable<JsonObject> Markets => data["markets"].AsArray().Select(m => m.AsObject());
    static IEnumerable<JsonObject> Secs => data["securities"].AsArray().Select(s => s.AsObject());

    /// <summary>The security of code 48 in the market of 167 ("MIC" or "MIC.TYPE").</summary>
    static JsonObject Sec(IRecord r) => Secs.FirstOrDefault(s => Str(s, 48) == r.GetItem(48).GetString(0) && Mic(Str(s, 167)) == Mic(r.GetItem(167).GetString(0)));
    static string Mic(string code) => code.Split('.')[0];
    static string Str(JsonObject o, int tag) => (string)o[tag.ToString()] ?? "";
    static long Num(JsonNode n) => n is JsonValue && long.TryParse(n.ToJsonString(), out long l) ? l : 0;
    static List<string> Days(JsonObject s, string key) => (s?[key]?.AsObject().Select(d => d.Key) ?? new string[0]).OrderBy(d => d).ToList();

    static IEnumerable<IRecord> Records(IGroup group)
    {
        for (int i = 0; group != null && i < group.RecordCount; i++)
            yield return group.GetRecord(i);
    }

    static void FillGroup(IRecord r, int tag, IEnumerable<JsonObject> objects)
    {
        IGroup group = r.SetGroup(tag);
        foreach (JsonObject o in objects)
            Fill(group.AddRecord(), o);
    }

    static void Quote(IRecord r, JsonObject s) => Fill(Fill(r, s), s["quote"].AsObject());

    /// <summary>Writes each tag of the object: a text, a whole number, a fraction, or an array as a group of records.</summary>
    static IRecord Fill(IRecord r, JsonObject o)
    {
        foreach (var field in o)
        {
            if (!int.TryParse(field.Key, out int tag))
                continue;
            if (field.Value is JsonArray array)
                FillGroup(r, tag, array.Select(n => n.AsObject()));
            else if (field.Value.GetValueKind() == JsonValueKind.String)
                r.GetItem(tag).SetString((string)field.Value);
            else if (long.TryParse(field.Value.ToJsonString(), out long l))
                r.GetItem(tag).SetInt64(l);
            else
                r.GetItem(tag).SetDouble(double.Parse(field.Value.ToJsonString(), CultureInfo.InvariantCulture));
        }
        return r;
    }
}
