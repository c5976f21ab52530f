/*
 * Event arguments that carry the ServerInfo of a server announced as initialized, fixed at
 * construction.
 */
using System;

namespace Alnonex.Framework.H5Common.Events
{
    /// <summary>
    /// 市场初始化通知
    /// </summary>
    public class ServerInitializedEvent : EventArgs
    {
        public ServerInitializedEvent(ServerInfo serverInfo)
        {
            ServerInfo = serverInfo;
        }

        public ServerInfo ServerInfo { get; private set; }
    }
}
