namespace COM.Model
{
    /// <summary>
    /// 客户端全局数据
    /// </summary>
    public static class GlobalData
    {
        /// <summary>
        /// 当前交易用户
        /// </summary>
        public static string UserId;
        /// <summary>
        /// 商品信息是否已取得
        /// </summary>
        public static bool IsGetInfo;
    }
}
