/*
 * Per-market holder of the primary and backup sessions and the quote level, plus two tables from
 * security code to callback: one for quote updates and one for transaction pushes. Incoming
 * SpotData is routed by its ProdCode to the matching callback. Both tables are concurrent
 * dictionaries, so registering and dispatching may run on different threads.
 */
using Alnonex.Framework.H5Common;
using Alnonex.H5.SDK;
using System;
using System.Collections.Concurrent;

namespace Alnonex.Service.H5Sdk
{
    /// <summary>
    /// 市场消息处理：市场的会话与按证券代码保存的回调
    /// </summary>
    public class MarketMessageHandler
    {
        public MarketMessageHandler(string mic)
        {
            Mic = mic;
        }

        public string Mic { get; private set; }
        public ISession Session { get; set; }
        public ISession BakupSession { get; set; }
        public QuoteLevel QuoteLevel { get; set; }
        /// <summary>
        /// 行情订阅：证券代码-回调
        /// </summary>
        public ConcurrentDictionary<string, Action<SpotData>> Subscribe = new ConcurrentDictionary<string, Action<SpotData>>();
        /// <summary>
        /// 成交推送订阅：证券代码-回调
        /// </summary>
        public ConcurrentDictionary<string, Action<SpotData>> Transaction = new ConcurrentDictionary<string, Action<SpotData>>();

        public void RaiseSubAction(SpotData data)
        {
            Raise(Subscribe, data);
        }

        public void RaiseTransAction(SpotData data)
        {
            Raise(Transaction, data);
        }

        private static void Raise(ConcurrentDictionary<string, Action<SpotData>> callbacks, SpotData data)
        {
            Action<SpotData> callBack;
            // Nothing runs when ProdCode is null, has no entry, or maps to a null callback. Each
            // code holds at most one callback per table, and it runs on the caller's thread.
            if (data.ProdCode != null && callbacks.TryGetValue(data.ProdCode, out callBack) && callBack != null)
                callBack(data);
        }
    }
}
