/*
 * Data types shared by the quote service and its callers: session configuration that is serialized
 * to XML, and records for securities, spot quotes, transactions, K lines, intraday trends, market,
 * server and message-file information. Apart from the SpotSecu constructor they hold public fields
 * or properties with no behavior, so every value is what the filling code put there and nothing is
 * checked.
 */
using Alnonex.H5.SDK;
using Alnonex.Service.H5Sdk;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Alnonex.Framework.H5Common
{
    /// <summary>
    /// 行情级别，L2高于L1
    /// </summary>
    public enum QuoteLevel
    {
        QUOTELEVEL_L1 = 1,
        QUOTELEVEL_L2 = 2
    }

    /// <summary>
    /// 行情会话配置
    /// </summary>
    public class H5Session
    {
        public QuoteLevel Level { get; set; }
        public string User { get; set; }
        public string Passwd { get; set; }
        /// <summary>
        /// 当前选用的服务器地址
        /// </summary>
        public string Ip { get; set; }
        public ushort Port { get; set; }
        /// <summary>
        /// Starts as an empty list, so a new session never has a null Services.
        /// </summary>
        public List<Service.H5Sdk.Service> Services { get; set; } = new List<Service.H5Sdk.Service>();
        /// <summary>
        /// No initializer, so Markets is null until set.
        /// </summary>
        public List<Market> Markets { get; set; }
        /// <summary>
        /// 运行中的会话，不保存
        /// </summary>
        [XmlIgnore]
        public ISession Session { get; set; }
    }

    public class Market
    {
        public string Mic { get; set; }
    }

    public class ChiSpelling
    {
        public string chiSpelling;
    }

    /// <summary>
    /// 品种证券
    /// </summary>
    public class SpotSecu
    {
        /// <summary>
        /// Only the code and market are set here; name, type code and spelling list stay null and
        /// SpecialMarker 0 until filled.
        /// </summary>
        public SpotSecu(string secuCode, string marketMic)
        {
            SecuCode = secuCode;
            MarketMic = marketMic;
        }

        public string SecuCode;
        public string MarketMic;
        public string ProdName;
        public string HqTypeCode;
        public long SpecialMarker;
        public List<ChiSpelling> ChiSpellingGroup;
    }

    public enum TradeStatus
    {
        /// <summary>
        /// Members take the values 0 to 9 in declared order, so T_NONE is also the status of a new
        /// SpotData.
        /// </summary>
        T_NONE,
        T_START,
        T_PRETR,
        T_OCALL,
        T_TRADE,
        T_HALT,
        T_SUSP,
        T_BREAK,
        T_POSTR,
        T_ENDTR
    }

    public class BidOfferInfo
    {
        public decimal Price;
        public long Amount;
    }

    /// <summary>
    /// 逐笔成交
    /// </summary>
    public class Transaction
    {
        public long businessTime;
        public decimal hqPx;
        public decimal businessAmount;
        public uint businessCount;
        public int businessDirection;
        public int transKind;
    }

    /// <summary>
    /// 品种行情
    /// </summary>
    public class SpotData
    {
        public string ProdCode;
        public string ProdName;
        public string HqTypeCode;
        public string MarketMic;
        public int MarketNo;
        public int sharesPerHand;
        /// <summary>
        /// A new SpotData holds 0 here, which matches no QuoteLevel member, since L1 is 1.
        /// </summary>
        public QuoteLevel levelMode;
        public TradeStatus tradeStatus;
        public decimal close, open, high, low, last, preClose, lastVol;
        public decimal buypx, sellpx;
        public long buysize, sellsize;
        public decimal chg, chgPct, amplitude, orderPct, orderDiff, uppx, downpx, wavg, invol, outvol;
        public decimal circulationShares, totalShares, marketValue, circulationValue, turnoverRatio, pe, dynPb;
        public long dataTimeStamp;
        public int mins;
        public decimal volRatio;
        public long vol;
        public ulong turnover;
        public uint tolBuyAmount, tolSellAmount, fallCount, riseCount, memberCount;
        public decimal Amount, SettleMent, PrevSettle;
        public double AmountDelta;
        /// <summary>
        /// SpotData has no constructor, so the bid, offer and transaction lists stay null until
        /// assigned.
        /// </summary>
        public List<BidOfferInfo> bidInfos;
        public List<BidOfferInfo> offerInfos;
        public List<Transaction> Transactions;
    }

    /// <summary>
    /// K线周期，取值即请求中的周期号
    /// </summary>
    public enum Peroid
    {
        Day = 1,
        Week = 2,
        Month = 3,
        Season = 4,
        Year = 5,
        /// <summary>
        /// Minute periods are numbered after Year, so numeric order is not length order.
        /// </summary>
        Min1 = 6,
        Min5 = 7,
        Min15 = 8,
        Min30 = 9
    }

    /// <summary>
    /// 复权模式
    /// </summary>
    public enum Kmode
    {
        Normal = 0,
        Foward = 1,
        back = 2
    }

    /// <summary>
    /// 查询方向：Forward 从最早的数据向后读，Backward 从最新的数据向前读
    /// </summary>
    public enum SearchDirection
    {
        /// <summary>
        /// No member is 0, so default(SearchDirection) matches neither direction.
        /// </summary>
        Forward = 1,
        Backward = 2
    }

    public class Kentity
    {
        public int date;
        public int minTime;
        public decimal openPx, closePx, highPx, lowPx, settlement;
        public long amout;
        public long businessAmount;
        public long businessBalance;
    }

    public class KLine
    {
        public string stockCode;
        public int marketNo;
        public short allDataFlag;
        public Peroid peroid;
        public Kmode kmode;
        public List<Kentity> kList;
    }

    /// <summary>
    /// 分时
    /// </summary>
    public class Trend
    {
        public int marketDate;
        public int minTime;
        public decimal hqPx, avgPx, wavgPx;
        public decimal businessBalance;
        public decimal businessAmount;
    }

    public class StockBase
    {
        public string ProdCode;
        public string HqTypeCode;
        public string ProdName;
    }

    public class TradeSection
    {
        public int OpenTime, CloseTime, OpenMin, CloseMin;
    }

    public class HQType
    {
        public string HQTypeCode;
        public string HQTypeName;
        public string FinanceUnitName;
        public int PXScale;
        public int PXPrecision;
        public int InitDate;
        public List<TradeSection> TradeSectionGroup;
    }

    /// <summary>
    /// 市场信息
    /// </summary>
    public class MarketInfo
    {
        public string FinanceMic;
        public string FinanceName;
        public int MarketDate;
        public int InitDate;
        public int TimeZone;
        public string TimeZoneCode;
        public int DSTFlag;
        public List<HQType> HQTypeGroup;
    }

    public class Finance
    {
        public string FinanceMic;
        public string FinanceName;
        public int InitDate;
        public int BusinessTime;
        public int Time;
    }

    /// <summary>
    /// 服务器信息
    /// </summary>
    public class ServerInfo
    {
        public string SrvName;
        public long SrvTime;
        public List<Finance> FinanceGrp;
    }

    /// <summary>
    /// 消息文件
    /// </summary>
    public class MsgFile
    {
        public int ErrorNo;
        public int FileType;
        public string FileName;
        public int FileLength;
        public long FileOffSet;
        public int CRC;
        public byte[] OriginalData;
    }
}
