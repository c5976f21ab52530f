/*
 * Drives the static QuoteService against the quote servers that the shared "quote" fixture starts
 * and logs on to. Each fact calls one public entry point, such as speed measurement, market info,
 * quotes, code search, sorting, K-lines, trends, trades, message files or raw requests, and checks
 * the values the servers return. QuoteService state is shared across all facts. A test that
 * changes endpoints or market info therefore restores the fixture's setup in a finally block, so
 * the facts that follow see the same sessions and both markets.
 */
using Alnonex.Framework.H5Common;
using Alnonex.H5.SDK;
using COM.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Alnonex.Service.H5Sdk.Tests
{
    /// <summary>
    /// Joining the "quote" collection gives every fact the one QuoteFixture instance, so logon
    /// happens only once.
    /// </summary>
    [Collection("quote")]
    public class QueryTests
    {
        private readonly QuoteFixture fixture;
        /// <summary>
        /// Security 600000 on XSHG; several facts read its quote and trades.
        /// </summary>
        private static readonly SpotSecu Pfyh = new SpotSecu("600000", "XSHG");

        public QueryTests(QuoteFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void SpeedTest_MeasuresEachEndpoint_AndReportsTheDeadOne()
        {
            // Binding port 0 lets the OS pick a free port. Stopping the listener at once leaves a
            // port with nothing behind it, so connecting to it fails.
            TcpListener closed = new TcpListener(System.Net.IPAddress.Loopback, 0);
            closed.Start();
            ushort deadPort = (ushort)((System.Net.IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            int succeeded = 0, failed = 0;
            ManualResetEventSlim complete = new ManualResetEventSlim();
            // The three handlers count successes and failures, and signal completion for the wait
            // below.
            EventHandler onSucceed = (s, e) => succeeded++, onFail = (s, e) => failed++, onComplete = (s, e) => complete.Set();
            QuoteService.SpeedOnSucceedEvent += onSucceed;
            QuoteService.SpeedOnFailEvent += onFail;
            QuoteService.SpeedOnCompleteEvent += onComplete;
            try
            {
                // One session holds two services, the live B server and the closed port, so the
                // measurement should yield exactly one success and one failure.
                QuoteService.InitEndpoint(new List<H5Session> { new H5Session { Services = { fixture.B.Service, new Service { Name = "dead", Ip = "127.0.0.1", Port = deadPort } } } });
                QuoteService.MeasureVelocimetry();
                // Measurement is asynchronous, so the fact waits up to 10 s for the completion
                // event before reading the counters.
                Assert.True(complete.Wait(10000));
            }
            finally
            {
                QuoteService.SpeedOnSucceedEvent -= onSucceed;
                QuoteService.SpeedOnFailEvent -= onFail;
                QuoteService.SpeedOnCompleteEvent -= onComplete;
                // Restores the fixture's endpoints even if the wait failed, so later facts talk to
                // the logged-on servers again.
                QuoteService.InitEndpoint(fixture.Sessions);
            }
            Assert.Equal((1, 1), (succeeded, failed));
            Assert.Equal(fixture.B.Port, QuoteService.velocityData.SucceedData.Single().endpointData.Port);
            // The succeeded endpoint carries the server's name as bytes in UserData.
            Assert.Equal("B", Encoding.Default.GetString(QuoteService.velocityData.SucceedData[0].endpointData.UserData));
            Assert.Equal(VelocimetryErrorNo.ConnectFailed, QuoteService.velocityData.FailData.Single().errorNoData);
        }

        [Fact]
        public void Logon_ConnectsTheSessions_RaisesTheRefusals_AndSavesTheChosenAddress()
        {
            // Logon itself ran in the fixture constructor, so these asserts only read what its
            // event handlers collected.
            Assert.True(fixture.ConnectSuccesses > 0);
            // Only server A, serving the L2 session, is expected to report its name.
            Assert.Equal("A", fixture.ServerNames.Single());
            // Sorting makes the check independent of which refusal arrived first: one comes from
            // the wrong-password server and one from the server with zero free sessions.
            Assert.Equal(new[] { "Invalid user or password", "行情服务器人数已满" }, fixture.Errors.OrderBy(e => e));
            // The service writes the chosen address to H5SessionList.xml beside the test binaries.
            // It must hold B's Ip and Port and no element whose name begins with Session.
            string saved = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "H5SessionList.xml"));
            Assert.Contains("<Ip>" + fixture.B.Ip + "</Ip>", saved);
            Assert.Contains("<Port>" + fixture.B.Port + "</Port>", saved);
            Assert.DoesNotContain("<Session", saved);
        }

        [Fact]
        public void MarketInfo_GivesNamesScalesAndTradeSections()
        {
            // The result keeps the order of the requested MICs, so index 0 is XSHG.
            List<MarketInfo> infos = QuoteService.GetMarketInfos(new List<string> { "XSHG", "XSHE" });
            Assert.Equal(new[] { "上海证券交易所", "深圳证券交易所" }, infos.Select(i => i.FinanceName));
            HQType type = infos[0].HQTypeGroup.Single();
            // PXScale of 1000 is the scale the quote facts divide raw prices by.
            Assert.Equal(("XSHG.ESA", 1000, 20261211), (type.HQTypeCode, type.PXScale, infos[0].MarketDate));
            // OpenMin counts minutes from midnight: 570 is 9:30 and 780 is 13:00.
            Assert.Equal(new[] { 570, 780 }, type.TradeSectionGroup.Select(t => t.OpenMin));
        }

        [Fact]
        public void MarketInfoNotFetched_LeavesPricesOut()
        {
            // Fetching only XSHE replaces the market info, leaving XSHG without scale data.
            QuoteService.GetMarketInfos(new List<string> { "XSHE" });
            try
            {
                SpotData quote = QuoteService.GetSpotQuote(Pfyh);
                // Without XSHG market info the name still resolves, but the last price stays 0,
                // the K-line list stays null and the trend is null.
                Assert.Equal(("浦发银行", 0m), (quote.ProdName, quote.last));
                KLine kline = QuoteService.GetKline("600000", "XSHG", Peroid.Day, Kmode.Normal, 2, SearchDirection.Backward);
                Assert.Equal("600000", kline.stockCode);
                Assert.Null(kline.kList);
                Assert.Null(QuoteService.SyncGetTrend("XSHG", "600000", 0, 0, 0, false));
            }
            finally
            {
                // Restores both markets for the other facts.
                QuoteService.GetMarketInfos(new List<string> { "XSHG", "XSHE" });
            }
        }

        [Fact]
        public void MarketList_GivesTheMarketsSecuritiesWithSpellings()
        {
            List<SpotSecu> list = QuoteService.GetMarketDataList("XSHG");
            Assert.Equal(new[] { "600000", "600036", "601318" }, list.Select(s => s.SecuCode));
            Assert.All(list, s => Assert.Equal(("XSHG", "XSHG.ESA"), (s.MarketMic, s.HqTypeCode)));
            Assert.Equal("PFYH", list[0].ChiSpellingGroup.Single().chiSpelling);
        }

        [Fact]
        public void MarketList_OfAnEmptyOrUnknownMarket_IsEmpty()
        {
            // An empty string, null and an unserved MIC all give an empty list, never null.
            Assert.Empty(QuoteService.GetMarketDataList(""));
            Assert.Empty(QuoteService.GetMarketDataList(null));
            Assert.Empty(QuoteService.GetMarketDataList("XNYS"));
        }

        [Fact]
        public void Quote_ConvertsPricesByScaleAndVolumesByLot()
        {
            SpotData quote = QuoteService.GetSpotQuote(Pfyh);
            Assert.Equal(("600000", "浦发银行", "XSHG", 1), (quote.ProdCode, quote.ProdName, quote.MarketMic, quote.MarketNo));
            Assert.Equal((10.5m, 10.2m, 10.55m, 10.15m, 10.1m), (quote.last, quote.open, quote.high, quote.low, quote.preClose));
            // The expected vol of 52000 is one hundredth of the day bar's businessAmount of
            // 5200000 asserted in the K-line fact.
            Assert.Equal((52000L, 54600000UL, 20m), (quote.vol, quote.turnover, quote.lastVol));
            Assert.Equal((10.49m, 300L, 10.51m, 410L), (quote.buypx, quote.buysize, quote.sellpx, quote.sellsize));
            Assert.Equal(new[] { 10.49m, 10.48m }, quote.bidInfos.Select(b => b.Price));
            Assert.Equal(TradeStatus.T_TRADE, quote.tradeStatus);
            // The precision argument compares the double to 6 decimal places.
            Assert.Equal(0.015, quote.AmountDelta, 6);
        }

        [Fact]
        public void QuoteList_AsksEachMarketOverItsOwnSession()
        {
            // XSHE is served only by B's L1 session, so the second quote reports L1 even though
            // XSHG has an L2 session on A.
            List<SpotData> quotes = QuoteService.GetSpotQuoteList(new List<SpotSecu> { new SpotSecu("600036", "XSHG"), new SpotSecu("000001", "XSHE") });
            Assert.Equal(new[] { ("600036", "XSHG"), ("000001", "XSHE") }, quotes.Select(q => (q.ProdCode, q.MarketMic)));
            Assert.Equal(QuoteLevel.QUOTELEVEL_L1, quotes[1].levelMode);
            // An empty input list gives an empty result.
            Assert.Empty(QuoteService.GetSpotQuoteList(new List<SpotSecu>()));
        }

        [Fact]
        public void CodeSearch_MatchesCodeOrSpellingPrefix_InOneOrSeveralMarkets()
        {
            // The prefix "600" matches three XSHG codes; the limit of 2 keeps the first two.
            Assert.Equal(new[] { "600000", "600036" }, QuoteService.GetKeybordWizard("600", 2, "XSHG").Select(s => s.SecuCode));
            // "p" matches spelling prefixes across both markets, and results follow the order of
            // the MIC list.
            List<SpotSecu> found = QuoteService.GetKeybordWizard("p", 10, new List<string> { "XSHG", "XSHE" });
            Assert.Equal(new[] { ("600000", "XSHG"), ("000001", "XSHE") }, found.Select(s => (s.SecuCode, s.MarketMic)));
            Assert.Equal("XSHE.ESA", found[1].HqTypeCode);
        }

        [Fact]
        public void SortedList_SortsByTheNamedField_WithTheServersNames()
        {
            // Sorting on field "140" with flag 1 puts 600000 last, whose preClose of 10.1 is the
            // lowest.
            List<StockBase> byPreClose = QuoteService.SynGetSortGroup("XSHG", null, "140", 1);
            Assert.Equal(new[] { "601318", "600036", "600000" }, byPreClose.Select(s => s.ProdCode));
            Assert.Equal(("招商银行", "XSHG.ESA"), (byPreClose[1].ProdName, byPreClose[1].HqTypeCode));
            // Passing a list limits the sort to those two securities; flag 0 then gives the
            // opposite order.
            List<StockBase> chosen = new List<StockBase> { new StockBase { ProdCode = "601318", HqTypeCode = "XSHG.ESA" }, new StockBase { ProdCode = "600036", HqTypeCode = "XSHG.ESA" } };
            Assert.Equal(new[] { "600036", "601318" }, QuoteService.SynGetSortGroup("XSHG", chosen, "140", 0).Select(s => s.ProdCode));
        }

        [Fact]
        public void GoodsNames_OfTheUsersModeTenLongNames_WinInTheSortedList()
        {
            int rows = -1;
            // Querey loads data for this user id; the handler records the row count of the table
            // it delivers.
            GlobalData.UserId = "u1001";
            QuoteService.OninitComplete += table => { rows = table.Rows.Count; return true; };
            QuoteService.Querey();
            // Querey completes asynchronously; GlobalData.IsGetInfo turns true when it is done.
            QuoteFixture.Until(() => GlobalData.IsGetInfo);
            Assert.Equal(2, rows);
            Assert.Equal("浦发银行股份有限公司人民币普通股A股主板上市", QuoteService.pairCodeName.GetValue("600000"));
            // Only 600000 gets a long name from the user's table; the other codes have no entry.
            Assert.Null(QuoteService.pairCodeName.GetValue("600036"));
            Assert.Null(QuoteService.pairCodeName.GetValue("601318"));
            List<StockBase> sorted = QuoteService.SynGetSortGroup("XSHG", null, "140", 0);
            // After loading, the sorted list shows the long name for 600000 and keeps the server's
            // name for 600036.
            Assert.Equal(("浦发银行股份有限公司人民币普通股A股主板上市", "招商银行"), (sorted[0].ProdName, sorted[1].ProdName));
        }

        [Fact]
        public void KlineByCount_ReadsFromEitherEnd_AndFlagsAllData()
        {
            // Backward with a count of 3 reads the last three day bars, oldest first.
            KLine last = QuoteService.GetKline("600000", "XSHG", Peroid.Day, Kmode.Normal, 3, SearchDirection.Backward);
            Assert.Equal(new[] { 20261209, 20261210, 20261211 }, last.kList.Select(k => k.date));
            Assert.Equal((10.05m, 10.1m, 10.5m), (last.kList[0].closePx, last.kList[1].closePx, last.kList[2].closePx));
            Assert.Equal((1, Peroid.Day, (short)0, 5200000L), (last.marketNo, last.peroid, last.allDataFlag, last.kList[2].businessAmount));
            // Forward reads from the start of the history, and the K-line echoes the Kmode it was
            // asked for.
            KLine first = QuoteService.GetKline("600000", "XSHG", Peroid.Day, Kmode.Foward, 2, SearchDirection.Forward);
            Assert.Equal(new[] { 20261207, 20261208 }, first.kList.Select(k => k.date));
            Assert.Equal(Kmode.Foward, first.kmode);
            // Asking for 10 bars exceeds the history, so allDataFlag becomes 1; the 3-bar read
            // above left it at 0.
            Assert.Equal(1, QuoteService.GetKline("600000", "XSHG", Peroid.Day, Kmode.Normal, 10, SearchDirection.Backward).allDataFlag);
        }

        [Fact]
        public void Kline_OfAnEmptyCode_IsEmpty()
        {
            // An empty code yields a K-line with no list; the range form leaves even stockCode
            // null.
            Assert.Null(QuoteService.GetKline("", "XSHG", Peroid.Day, Kmode.Normal, 3, SearchDirection.Backward).kList);
            Assert.Null(QuoteService.GetKlineByRange(20261201, 20261231, "XSHG", "", "XSHG.ESA", Peroid.Day).stockCode);
        }

        [Fact]
        public void KlineByRange_GivesTheBarsBetweenTheDates()
        {
            // Both date bounds are inclusive: three days in, three bars out.
            KLine days = QuoteService.GetKlineByRange(20261208, 20261210, "XSHG", "600000", "XSHG.ESA", Peroid.Day);
            Assert.Equal(new[] { 20261208, 20261209, 20261210 }, days.kList.Select(k => k.date));
            // Equal start and end dates with Min1 give that day's minute bars. minTime is HHMM, so
            // 931 is 9:31.
            KLine minutes = QuoteService.GetKlineByRange(20261211, 20261211, "XSHG", "600000", "XSHG.ESA", Peroid.Min1);
            Assert.Equal(new[] { 931, 932, 933 }, minutes.kList.Select(k => k.minTime));
            Assert.Equal(Peroid.Min1, minutes.peroid);
            Assert.Equal(10.28m, minutes.kList[2].highPx);
        }

        [Fact]
        public void Trend_GivesPerMinuteVolumesOfTheAskedDay()
        {
            // The fourth argument selects how many days back to read; 0 is the latest day.
            List<Trend> today = QuoteService.SyncGetTrend("XSHG", "600000", 0, 0, 0, false);
            Assert.Equal(new[] { 10.2m, 10.23m, 10.26m }, today.Select(t => t.hqPx));
            Assert.Equal(new[] { 300000m, 250000m, 250000m }, today.Select(t => t.businessAmount));
            // 10.215 equals the plain mean of the first two prices, 10.2 and 10.23.
            Assert.Equal((20261211, 10.215m), (today[1].marketDate, today[1].avgPx));
            Assert.All(QuoteService.SyncGetTrend("XSHG", "600000", 0, 1, 0, false), t => Assert.Equal(20261210, t.marketDate));
            // The true flag returns only the first two minutes.
            Assert.Equal(new[] { 931, 932 }, QuoteService.SyncGetTrend("XSHG", "600000", 0, 0, 0, true).Select(t => t.minTime));
            Assert.Equal(new[] { 1560000000m, 783000000m }, QuoteService.SyncGetTrend("XSHG", "601318", 0, 0, 0, false).Select(t => t.businessBalance));
        }

        [Fact]
        public void FiveDayTrend_RestartsTheVolumesEachDay()
        {
            List<Trend> trends = QuoteService.SynGetDay5Trend("XSHG.ESA", "600000");
            Assert.Equal(new[] { 20261210, 20261210, 20261210, 20261211, 20261211, 20261211 }, trends.Select(t => t.marketDate));
            Assert.Equal(new[] { 200000m, 150000m, 70000m, 300000m, 250000m, 250000m }, trends.Select(t => t.businessAmount));
            // 2010000 is the first minute's 200000 volume times 10.05.
            Assert.Equal(2010000m, trends[0].businessBalance);
        }

        [Fact]
        public void LatestTrades_AreTheDaysLastOnes_NewestFirst()
        {
            SpotData spot = QuoteService.GetSpotQuote(Pfyh);
            // Asks for 2 trades; they come back newest first.
            QuoteService.GetLatestTick(spot, 2, 5, 100);
            Assert.Equal(new[] { 93215L, 93110L }, spot.Transactions.Select(t => t.businessTime));
            Assert.Equal((10.26m, 80m, 2), (spot.Transactions[0].hqPx, spot.Transactions[0].businessAmount, spot.Transactions[1].businessDirection));
        }

        [Fact]
        public void TradesByDirection_ReadFromTheAskedPositionOfTheAskedDay()
        {
            SpotData spot = QuoteService.GetSpotQuote(Pfyh);
            // Position 0 read forward gives the day's first trade.
            QuoteService.GetTickByDirection(spot, 20261210, 0, SearchDirection.Forward, 1, 100);
            Assert.Equal((93001L, 10.05m, 200m, 3u), (spot.Transactions.Single().businessTime, spot.Transactions[0].hqPx, spot.Transactions[0].businessAmount, spot.Transactions[0].businessCount));
            QuoteService.GetTickByDirection(spot, 20261210, 0, SearchDirection.Backward, 1, 100);
            Assert.Equal(93105L, spot.Transactions[0].businessTime);
            // Position 1 read backward lands on the trade before the last, here the day's first.
            QuoteService.GetTickByDirection(spot, 20261210, 1, SearchDirection.Backward, 1, 100);
            Assert.Equal(93001L, spot.Transactions[0].businessTime);
        }

        [Fact]
        public void MsgFile_GivesTheGbkFile_OnlyWhenItsCrcDiffers()
        {
            // The file body arrives as GBK bytes, so it is decoded with that code page.
            MsgFile file = QuoteService.GetMsgFile("XSHE", 1, "branch.txt", 0, 0);
            string text = Encoding.GetEncoding("gbk").GetString(file.OriginalData);
            Assert.StartsWith("营业部列表", text);
            Assert.Equal((0, "branch.txt", file.OriginalData.Length), (file.ErrorNo, file.FileName, file.FileLength));
            // Passing the CRC just received means the file is unchanged, so no data is returned.
            Assert.Empty(QuoteService.GetMsgFile("XSHE", 1, "branch.txt", 0, (uint)file.CRC).OriginalData);
            // GetLicenseNoFile returns the same file already decoded to text.
            Assert.Equal(text, QuoteService.GetLicenseNoFile(1, "branch.txt", 0, 0));
        }

        [Fact]
        public void MsgFile_ThatIsMissing_GivesErrorMinusOne()
        {
            // A file the server lacks gives ErrorNo -1, and the text form gives an empty string.
            Assert.Equal(-1, QuoteService.GetMsgFile("XSHE", 1, "missing.txt", 0, 0).ErrorNo);
            Assert.Equal("", QuoteService.GetLicenseNoFile(1, "missing.txt", 0, 0));
        }

        [Fact]
        public void ServerInfo_OnRequest_ComesFromTheSessionAtThatAddress()
        {
            // The address and port (as a string) pick the session; 5000 is the timeout in
            // milliseconds.
            ServerInfo info = QuoteService.GetServerInfo(fixture.B.Ip, fixture.B.Port.ToString(), 5000);
            Assert.Equal("B", info.SrvName);
            Assert.Equal(new[] { "XSHG", "XSHE", "XHKG" }, info.FinanceGrp.Select(f => f.FinanceMic));
            // An address with no session gives null.
            Assert.Null(QuoteService.GetServerInfo("127.0.0.9", "1", 5000));
        }

        [Fact]
        public void RawRequests_GoByMarketOrByAddress()
        {
            // A request made for a market is sent over that market's session; item 167 carries the
            // MIC.
            IHsCommMessage list = QuoteService.CreateRequest(3, 2003, 0, "XSHE");
            list.GetItem(167).SetString("XSHE");
            IHsCommMessage answer = QuoteService.SynGetResponse(list, "XSHE", 5000);
            Assert.True(QuoteService.CheckSDK(answer));
            Assert.Equal("000001", answer.GetGroup(20030).GetRecord(0).GetItem(48).GetString(0));
            // The address form of CreateRequest and SynGetResponse picks the session by Ip and
            // port instead.
            IHsCommMessage info = QuoteService.CreateRequest(3, 1004, 0, fixture.B.Ip, fixture.B.Port.ToString());
            Assert.Equal("B", QuoteService.SynGetResponse(info, fixture.B.Ip, fixture.B.Port.ToString(), 5000).GetItem(20007).GetString(0));
            // CheckSDK rejects a reply the server did not answer successfully, and also rejects
            // null.
            Assert.False(QuoteService.CheckSDK(QuoteService.SynGetResponse(QuoteService.CreateRequest(3, 7777, 0, "XSHE"), "XSHE", 5000)));
            Assert.False(QuoteService.CheckSDK(null));
            // A market that no session serves gives no request.
            Assert.Null(QuoteService.CreateRequest(3, 2003, 0, "XNYS"));
        }
    }
}
