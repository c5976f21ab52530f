using Alnonex.Framework.H5Common;
using Alnonex.Framework.H5Common.Events;
using Alnonex.H5.SDK;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;

namespace Alnonex.Service.H5Sdk.Tests
{
    /// <summary>Pushes driven by the servers' feed. The connection loss runs before the permission change (name order).</summary>
    [Collection("quote")]
    [TestCaseOrderer("Alnonex.Service.H5Sdk.Tests.ByNameOrderer", "QuoteService.Tests")]
    public class PushTests
    {
        /// <summary>
        /// Injected by xUnit for the "quote" collection; it owns servers A, A2 and B, and the Trade
        /// and Feed helpers used below.
        /// </summary>
        private readonly QuoteFixture fixture;
        /// <summary>
        /// 601318 and 600036 are on XSHG, 000001 and 000002 on XSHE; fixture.Trade takes the bare
        /// code, so these four codes must stay distinct across markets.
        /// </summary>
        private static readonly SpotSecu Zgpa = new SpotSecu("601318", "XSHG"), Zsyh = new SpotSecu("600036", "XSHG"), Payh = new SpotSecu("000001", "XSHE"), Wka = new SpotSecu("000002", "XSHE");

        public PushTests(QuoteFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>Trades the code until a push of it reaches the callback; returns the price pushed.</summary>
        private decimal TradeUntilPushed(string code, Pushes pushes, Func<SpotData, decimal> price)
        {
            decimal traded = 0;
            // traded starts at 0, so the condition cannot hold before the first trade. Each round
            // that finds no matching push trades again, and only a push carrying the price of the
            // latest trade ends the wait.
            QuoteFixture.Until(() => traded != 0 && pushes.Has(p => p.ProdCode == code && price(p) == traded), () => traded = fixture.Trade(code));
            return traded;
        }

        /// <summary>Trades the code, then trades the sentinel until it is pushed: a push of the code would have come first.</summary>
        private bool TradeIsPushed(string code, Pushes pushes, string sentinel, Pushes sentinelPushes, Func<SpotData, decimal> price)
        {
            decimal traded = fixture.Trade(code);
            TradeUntilPushed(sentinel, sentinelPushes, price);
            // False means the sentinel's push arrived with no push of this trade for the callback,
            // i.e. the code no longer reaches it.
            return pushes.Has(p => p.ProdCode == code && price(p) == traded);
        }

        private static decimal Last(SpotData quote) => quote.last;
        /// <summary>
        /// A trade push carries its trades in Transactions; only the first one is compared.
        /// </summary>
        private static decimal TradePrice(SpotData trade) => trade.Transactions[0].hqPx;

        [Fact]
        public void QuoteSubscription_PushesTrades_FollowsOver_AndStopsOnCancel()
        {
            Pushes pushes = new Pushes(), sentinel = new Pushes();
            QuoteService.AddSpotSubList(new[] { Zgpa }, pushes.Callback);
            QuoteService.AddSpotSubList(new[] { Zsyh }, sentinel.Callback);
            decimal price = TradeUntilPushed("601318", pushes, Last);
            SpotData pushed = pushes.Received.Last(p => p.last == price);
            // The pushed quote must carry the security's name and a last volume of 5, the volume
            // this test expects every fixture trade to have.
            Assert.Equal(("中国平安", 5m), (pushed.ProdName, pushed.lastVol));
            // The cached quote must already hold the pushed price once the callback has seen it.
            Assert.Equal(price, QuoteService.GetSpotQuote(Zgpa).last);

            // Over replaces the callback's codes: 000001 and 000002 must push from now on, and
            // 601318 must stop, which the assertion below checks.
            QuoteService.OverSpotSubList(new[] { Payh, Wka }, pushes.Callback);
            TradeUntilPushed("000001", pushes, Last);
            TradeUntilPushed("000002", pushes, Last);
            Assert.False(TradeIsPushed("601318", pushes, "600036", sentinel, Last));

            QuoteService.CancelSpotSubList(new[] { Payh, Wka }, pushes.Callback);
            Thread.Sleep(300);
            // Counting before the trade and again after the sentinel push and a pause makes any
            // late push of 000001 in that window change the count.
            int before = pushes.Count(p => p.ProdCode == "000001");
            fixture.Trade("000001");
            TradeUntilPushed("600036", sentinel, Last);
            Thread.Sleep(300);
            Assert.Equal(before, pushes.Count(p => p.ProdCode == "000001"));
            QuoteService.TryRemoveSubscribe(sentinel.Callback);
        }

        [Fact]
        public void QuoteSubscription_CallsACallbackAddedTwiceOnce_AndKeepsACodeWithAnotherListener()
        {
            Pushes first = new Pushes(), second = new Pushes();
            QuoteService.AddSpotSubList(new[] { Zgpa }, first.Callback);
            TradeUntilPushed("601318", first, Last);
            // Adding the same callback for the same code again must not make it fire twice per
            // push, which the count of 1 below checks.
            QuoteService.AddSpotSubList(new[] { Zgpa }, first.Callback);
            QuoteService.AddSpotSubList(new[] { Zgpa }, second.Callback);
            Thread.Sleep(300);
            decimal price = TradeUntilPushed("601318", second, Last);
            Assert.Equal(1, first.Count(p => p.last == price));

            // Cancelling one callback must keep the code subscribed for the other, so second still
            // gets the next push and first does not.
            QuoteService.CancelSpotSubList(new[] { Zgpa }, first.Callback);
            Thread.Sleep(300);
            price = TradeUntilPushed("601318", second, Last);
            Assert.False(first.Has(p => p.last == price));
            QuoteService.TryRemoveSubscribe(second.Callback);
            Thread.Sleep(300);
            // No sentinel is subscribed here, so a fixed 500 ms wait stands in for proof that no
            // push came.
            price = fixture.Trade("601318");
            Thread.Sleep(500);
            Assert.False(second.Has(p => p.last == price));
        }

        [Fact]
        public void QuotePush_WithoutMarketHead_GoesByEachRecordsMarket_AndSkipsUnregisteredOnes()
        {
            Pushes pushes = new Pushes();
            QuoteService.AddSpotSubList(new[] { Payh }, pushes.Callback);
            TradeUntilPushed("000001", pushes, Last);
            // The request subscribes 000001, which has a callback, and 00700, which has none, in
            // one message; the pushes that follow must be routed by each record's own market.
            IHsCommMessage headless = QuoteService.CreateRequest(3, 4001, 0, "XSHE");
            headless.GetItem(13).SetInt32(1);
            IGroup codes = headless.SetGroup(20030);
            codes.AddRecord().GetItem(48).SetString("000001");
            codes.AddRecord().GetItem(48).SetString("00700");
            Assert.True(QuoteService.CheckSDK(QuoteService.SynGetResponse(headless, "XSHE", 5000)));
            // The trade of 00700 comes first, so by the time the push of 000001 arrives, a wrongly
            // routed 00700 push would already be in the list.
            fixture.Trade("00700");
            TradeUntilPushed("000001", pushes, Last);
            Assert.DoesNotContain(pushes.Received, p => p.ProdCode == "00700");
            QuoteService.TryRemoveSubscribe(pushes.Callback);
        }

        [Fact]
        public void TradeSubscription_PushesTrades_FollowsOver_AndStopsOnCancel()
        {
            Pushes trades = new Pushes(), sentinel = new Pushes(), other = new Pushes();
            QuoteService.AddSpotTransList(new[] { Zgpa }, trades.Callback);
            QuoteService.AddSpotTransList(new[] { Zsyh }, sentinel.Callback);
            decimal price = TradeUntilPushed("601318", trades, TradePrice);
            Transaction trade = trades.Received.Last(p => TradePrice(p) == price).Transactions.Single();
            Assert.Equal(5m, trade.businessAmount);
            SpotData spot = QuoteService.GetSpotQuote(Zgpa);
            // Reading the latest tick must fill spot.Transactions with exactly the trade that was
            // pushed.
            QuoteService.GetLatestTick(spot, 1, 0, 100);
            Assert.Equal(price, spot.Transactions.Single().hqPx);

            QuoteService.OverSpotTransList(new[] { Payh, Wka }, trades.Callback);
            TradeUntilPushed("000001", trades, TradePrice);
            TradeUntilPushed("000002", trades, TradePrice);
            Assert.False(TradeIsPushed("601318", trades, "600036", sentinel, TradePrice));

            // other holds 000001 before trades cancels it, so the server side keeps pushing that
            // code; trades must still get none of it.
            QuoteService.AddSpotTransList(new[] { Payh }, other.Callback);
            QuoteService.CancelSpotTrans(new[] { Payh, Wka }, trades.Callback);
            Thread.Sleep(300);
            price = TradeUntilPushed("000001", other, TradePrice);
            Assert.False(trades.Has(p => TradePrice(p) == price));
            QuoteService.TryRemoveTrans(other.Callback);
            QuoteService.TryRemoveTrans(sentinel.Callback);
        }

        [Fact]
        public void ServerInfoPush_RaisesServerInitialized()
        {
            List<string> names = new List<string>();
            // The handler may run on another thread than the polling below, so both sides lock the
            // list.
            EventHandler<ServerInitializedEvent> onInit = (s, e) => { lock (names) names.Add(e.ServerInfo.SrvName); };
            QuoteService.OnServerInitialized += onInit;
            fixture.B.Feed("init");
            // Any ServerInitialized event naming B ends the wait; events from other servers are
            // ignored.
            QuoteFixture.Until(() => { lock (names) return names.Contains("B"); });
            QuoteService.OnServerInitialized -= onInit;
        }

        [Fact]
        public void ConnectionLoss_RaisesFail_ThenSwitchesToTheNextService_AndBackAfterTheLast()
        {
            int fails = 0, reconnectFails = 0;
            // The counters are read only after the switch has been seen, so the handlers need no
            // lock.
            EventHandler onFail = (s, e) => fails++, onReconnectFail = (s, e) => reconnectFails++;
            QuoteService.OnConnectFail += onFail;
            QuoteService.OnReConnectNtimesFail += onReconnectFail;
            // Disposing A drops the connection and should make QuoteService raise both failure
            // events and move to the next service.
            fixture.A.Dispose();
            // Waits up to 20 s until A2 answers with its name; each try waits at most 1000 ms.
            QuoteFixture.Until(() => QuoteService.GetServerInfo(fixture.A2.Ip, fixture.A2.Port.ToString(), 1000)?.SrvName == "A2", timeout: 20000);
            QuoteService.OnConnectFail -= onFail;
            QuoteService.OnReConnectNtimesFail -= onReconnectFail;
            Assert.True(fails > 0 && reconnectFails > 0);
            Assert.Equal((fixture.A2.Ip, fixture.A2.Port), (fixture.Sessions[0].Ip, fixture.Sessions[0].Port));
            // 10.5 is the last price the test expects A2 to serve for 600000, so the quote proves
            // the data now comes from A2.
            Assert.Equal(10.5m, QuoteService.GetSpotQuote(new SpotSecu("600000", "XSHG")).last);

            // A is rebuilt on its old address and port, and A2 is dropped, so the service must
            // switch back and later tests find A again.
            fixture.A = new StandInServer(fixture.A.Ip, "A", port: fixture.A.Port);
            fixture.A2.Dispose();
            QuoteFixture.Until(() => QuoteService.GetServerInfo(fixture.A.Ip, fixture.A.Port.ToString(), 1000)?.SrvName == "A", timeout: 20000);
        }

        [Fact]
        public void PermissionChange_MovesL2MarketsToL1_WithTheirSubscriptions()
        {
            Pushes pushes = new Pushes();
            int changed = 0;
            EventHandler onChanged = (s, e) => changed++;
            QuoteService.OnUserAuthChanged += onChanged;
            QuoteService.AddSpotSubList(new[] { Zgpa }, pushes.Callback);
            TradeUntilPushed("601318", pushes, Last);
            // Before the change, the quote of 601318 must come at level 2 for this login.
            Assert.Equal(QuoteLevel.QUOTELEVEL_L2, QuoteService.GetSpotQuote(Zgpa).levelMode);
            // fixture.Feed sends the auth line for l2user, which should reach that user's sessions
            // as a permission change.
            fixture.Feed("auth l2user");
            // Exactly one change event is expected; a second one would keep the wait running until
            // it times out.
            QuoteFixture.Until(() => changed == 1);
            QuoteService.OnUserAuthChanged -= onChanged;
            Assert.Equal(QuoteLevel.QUOTELEVEL_L1, QuoteService.GetSpotQuote(Zgpa).levelMode);
            // A push after the change shows that the subscription moved with the market to level
            // 1.
            TradeUntilPushed("601318", pushes, Last);
            QuoteService.TryRemoveSubscribe(pushes.Callback);
        }
    }
}
