namespace Alnonex.Service.H5Sdk
{
    /// <summary>
    /// 交易状态 colStatus
    /// </summary>
    public static class TradeStatusConst
    {
        /// <summary>
        /// 盘前
        /// </summary>
        public const string START = "START";
        /// <summary>
        /// 开始交易（闭市集合竞价开始）
        /// </summary>
        public const string PRETR = "PRETR";
        /// <summary>
        /// 闭市集合竞价
        /// </summary>
        public const string OCALL = "OCALL";
        /// <summary>
        /// 连续竞价
        /// </summary>
        public const string TRADE = "TRADE";
        /// <summary>
        /// 暂停交易
        /// </summary>
        public const string HALT = "HALT";
        /// <summary>
        /// 停牌
        /// </summary>
        public const string SUSP = "SUSP";
        /// <summary>
        /// 午间休市
        /// </summary>
        public const string BREAK = "BREAK";
        /// <summary>
        /// 盘后
        /// </summary>
        public const string POSTR = "POSTR";
        /// <summary>
        /// 收市 
        /// </summary>
        public const string ENDTR = "ENDTR";


    }
}
