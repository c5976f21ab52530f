/*
 * Shared quote constants and helpers: a fixed table from market identifier code to market number,
 * and a function that cuts a code down to its market part before the first dot.
 */
using System.Collections.Generic;

namespace Alnonex.Framework.H5Common
{
    /// <summary>
    /// 行情公共数据
    /// </summary>
    public static class H5CommonData
    {
        /// <summary>
        /// 市场码-市场编号
        /// </summary>
        public static readonly Dictionary<string, int> MicMarketNoDic = new Dictionary<string, int>
        {
            { "XSHG", 1 },
            { "XSHE", 2 },
            { "XHKG", 3 }
        };

        /// <summary>
        /// 取代码的市场部分，如 "XSHG.ESA.M" 得 "XSHG"；空值原样返回
        /// </summary>
        public static string FormatMicString(string mic)
        {
            if (string.IsNullOrEmpty(mic))
                return mic;
            int dot = mic.IndexOf('.');
            // Without a dot the whole string is the market code; a leading dot gives an empty
            // string.
            return dot < 0 ? mic : mic.Substring(0, dot);
        }
    }
}
