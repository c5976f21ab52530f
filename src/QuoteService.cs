/*
 * Wraps a market-quote SDK behind static methods. SDKLogin first runs a speed test over the
 * configured servers, then creates one SDK session per configured H5Session and maps each market
 * code to a MarketMessageHandler in eventDic; the first session listing a market becomes its
 * active Session and a second becomes its backup. Query methods look up the market's handler, send
 * a numbered request synchronously and turn raw integer fields into decimals using the price scale
 * found in allMarketGroup, which GetMarketInfos must fill first. Subscription methods keep
 * per-code callback delegates in each handler's Subscribe and Transaction dictionaries and send a
 * request only for codes not yet present. session_OnReceivedEvent routes pushed snapshots and
 * trades back to those callbacks, and session events track connection state, rotate servers and
 * move L2 markets to their backup sessions.
 */
using Alnonex.Framework.H5Common;
using Alnonex.Framework.H5Common.Events;
using Alnonex.H5.SDK;
using HSUCF.Communication;
using HSUCF.WPF.Core;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
namespace Alnonex.Service.H5Sdk
{
    public class QuoteService
    {
        /// <summary>
        /// Created once, by the first SDKLogin call; later SDKLogin calls see it non-null and skip
        /// building sessions, so a second login with a different session list has no effect.
        /// </summary>
        private static IH5SdkAdapter sdkAdapter = null;
        /// <summary>
        /// Released by the first successful speed-test reply or by the end of the first speed test,
        /// whichever comes first; SDKLogin waits on it for at most 3 seconds before building
        /// sessions.
        /// </summary>
        private static AutoResetEvent SDKLoginEvent = new AutoResetEvent(false);               

        /// <summary>
        /// Filled by GenerateMessageDic with every configured session whose Level is QUOTELEVEL_L2;
        /// MoveL2SessionTol1 walks it to find the markets to move to their backup sessions.
        /// </summary>
        private   static List<H5Session> L2SessionCollection = new List<H5Session>();//L2级别行情会话
        /// <summary>
        /// Filled by GenerateMessageDic with every session whose Level is not L2;
        /// Session_OnStartEvent searches only these when a connection starts, and MoveL2SessionTol1
        /// logs them in again after a downgrade.
        /// </summary>
        private   static List<H5Session> L1SessionCollection = new List<H5Session>();//L1级别行情会话
        /// <summary>
        /// Holds the caller's list itself, set by InitEndpoint; element 0 is the session whose Ip
        /// and Port the speed test and the reconnect logic overwrite.
        /// </summary>
        private   static List<H5Session> H5SessionList = new List<H5Session>();//服务器对象
        /// <summary>
        /// Every market code of an L2 session is added here by GenerateMessageDic, once per
        /// configured occurrence.
        /// </summary>
        private static List<string> L2MicList = new List<string>();//L2级别的市场数据列表
        /// <summary>
        /// The five proxy settings are passed to the adapter in SDKLogin only when sdkproxyType is
        /// not EM_SDKPROXY_NONE; with the default NONE the other four are ignored.
        /// </summary>
        internal static string sdkproxyIp; //SDK代理IP
        internal static ushort sdkproxyPort; //SDK代理端口
        internal static string sdkproxyUser; //SDK代理用户名
        internal static string sdkproxyPassWord; //SDK代理密码
        internal static SDKProxyType sdkproxyType = SDKProxyType.EM_SDKPROXY_NONE; //SDK代理类型

        /// <summary>
        /// True until the first speed test completes; while true, a successful reply may pick the
        /// server for H5SessionList[0] and release SDKLoginEvent, and after it turns false later
        /// speed tests only report results.
        /// </summary>
        private static bool initVelocimetry = true;//是否初始化过测速

        /// <summary>
        /// Rebuilt by InitEndpoint from every service of every session, higher Level first;
        /// MeasureVelocimetry hands this list to the SDK speed test.
        /// </summary>
        public static List<Endpoint> endpoints = new List<Endpoint>(); //测速对象列表
        /// <summary>
        /// Replaced with a fresh instance at the start of each MeasureVelocimetry run, so callers
        /// holding the old instance keep the previous run's results.
        /// </summary>
        public static VelocityData velocityData = new VelocityData();//测速数据源

        /// <summary>
        /// Keyed by the market code exactly as configured in H5Session.Markets, while most lookups
        /// use H5CommonData.FormatMicString(mic); a lookup finds a market only when formatting
        /// yields the configured key, otherwise the indexer throws KeyNotFoundException.
        /// </summary>
        private static Dictionary<string, MarketMessageHandler> eventDic = new Dictionary<string, MarketMessageHandler>();//市场码-消息处理
        /// <summary>
        /// Replaced wholesale by GetMarketInfos; every price conversion reads its PXScale from
        /// here, so quotes, K-lines, ticks and trends fall back to their early-return paths until
        /// it has been filled.
        /// </summary>
        private static List<MarketInfo> allMarketGroup = new List<MarketInfo>();//市场信息列表
        private static AutoResetEvent connectedEvent = new AutoResetEvent(false);
        /// <summary>
        /// Set true by a started and logged-in session or by a 1001 status push, and false by
        /// Session_OnCloseEvent; it is a single flag shared by all sessions.
        /// </summary>
        public static bool connectStatic = false;//连接状态
        /// <summary>
        /// The L1 H5Session that last started and logged in; GetLicenseNoFile sends its file
        /// request over this session and returns an empty string while it is null.
        /// </summary>
        public static H5Session connectSession = null;//当前连接会话

        /// <summary>
        /// Set once by the first successful speed-test reply and not cleared anywhere in this
        /// class, so only one reply per process ever rewrites H5SessionList[0].
        /// </summary>
        private static bool H5SpeedSuccess = false;//是否已更新过测速的数据
        /// <summary>
        /// The three speed-test events are raised with null sender and arguments; subscribers read
        /// the results from velocityData.
        /// </summary>
        public static event EventHandler SpeedOnSucceedEvent;
        public static event EventHandler SpeedOnFailEvent;
        public static event EventHandler SpeedOnCompleteEvent;

        /// <summary>
        /// Set after the first L2 session has been processed by MoveL2SessionTol1, so a second
        /// permission-change push does not downgrade again.
        /// </summary>
        private static bool isAlreadyDropToL1Level = false;//是否已处理L2降级 

        /// <summary>
        /// Position in H5SessionList[0].Services where session_OnCoreEvent resumes its search for
        /// the next server to try; it wraps to 0 once it reaches the end of the list.
        /// </summary>
        private static int serviceIndex = 0;//服务器索引

        static QuoteService()
        {
            // Registers the code-page encodings so Encoding.GetEncoding("gbk") in GetMsgFile and
            // GetLicenseNoFile works on runtimes that ship only the Unicode encodings.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);//gbk
        }
        /// <summary>
        /// 服务器名字初始化成功回调
        /// </summary>
        public static Action<string> ServerNameInitComplate = null;

        /// <summary>
        /// 降级操作
        /// </summary>
        private static void DropL2SubToL1(string mic)
        {
            // Runs after MoveL2SessionTol1 has swapped the handler's Session to the former backup,
            // so the request below goes to the L1 session and repeats every code already held in
            // Subscribe.
            string formatedMic = H5CommonData.FormatMicString(mic);

            // Throws KeyNotFoundException if SDKLogin registered no session for the market.
            // Callers must pass a configured market code.
            MarketMessageHandler handleritem = eventDic[formatedMic];
            // Locks the same Subscribe dictionary that AsyncAddSubRequest and AsyncOverSubRequest
            // lock, so no subscription is added or replaced while the full list is re-sent.
            lock (handleritem.Subscribe)
            {
                ISession session = handleritem.Session;
                // Function 4001 with item 13 set to 1 is the same request AsyncAddSubRequest
                // sends; AsyncCancelSubRequest sends it with item 13 set to 2.
                IHsCommMessage requestHsCommMessage = session.CreateMessage(3, 4001, 0); //请求包

                // The formatted market code goes into header item 7; session_OnReceivedEvent reads
                // header item 7 back from pushes to find the handler directly.
                byte[] formatMicData = Encoding.ASCII.GetBytes(formatedMic);//格式化后的mic

                // Item 167 in each record below gets the mic as passed, not the formatted one,
                // matching what AsyncAddSubRequest writes for the same market.
                requestHsCommMessage.GetHead().GetItem(7).SetRawData(formatMicData, 0);
                requestHsCommMessage.GetItem(13).SetInt32(1); //设置开关量

                IGroup spotCodeGroup = requestHsCommMessage.SetGroup(20030);

                // One record per subscribed security code; keys only, the callbacks stay in the
                // dictionary and are reached again through RaiseSubAction when pushes arrive.
                foreach (string key in handleritem.Subscribe.Keys)
                {
                    IRecord spotRecord = spotCodeGroup.AddRecord();
                    spotRecord.GetItem(48).SetString(key);
                    spotRecord.GetItem(167).SetString(mic);
                }

                // An empty Subscribe dictionary produces no records and nothing is sent, but the
                // message is still disposed below.
                if (spotCodeGroup.RecordCount > 0)
                    session.AsyncSend(requestHsCommMessage);

                // Disposed inside the lock right after AsyncSend returns, in the same way as every
                // other request built in this class.
                requestHsCommMessage.Dispose();
            }


        }

        /// <summary>
        /// 设置服务器
        /// </summary>
        /// <param name="sessionList"></param>
        public static void InitEndpoint(List<H5Session> sessionList)
        {  endpoints.Clear(); 
            // Endpoints are listed from the highest Level down, so if every server answers the
            // speed test the first candidate offered comes from a higher-level session; each
            // endpoint carries its server name as bytes in UserData.
            H5SessionList = sessionList; 
            // OrderByDescending is a stable sort, so services of sessions with equal Level keep
            // their configured order.
            foreach (H5Session session in sessionList.OrderByDescending(x => x.Level))
            {
                foreach (Service server in  session.Services)
                {
                    Endpoint endpoint = new Endpoint();
                    endpoint.IP = server.Ip;
                    endpoint.Port = server.Port;
                    // Encoding.Default here is the process default, which on .NET Core is UTF-8;
                    // speed-test results carry these bytes back in endpointData.UserData.
                    endpoint.UserData = Encoding.Default.GetBytes(server.Name);
                    endpoints.Add(endpoint);
                }
            }
        } 


        /// <summary>
        /// H5服务器实时延时
        /// </summary>
        public static void MeasureVelocimetry()
        {
            // A separate adapter created only to run the speed test; it is not stored, and the
            // session adapter is created later in SDKLogin with the caller's key and secret.
            IH5SdkAdapter native = H5SDK.CreateH5SdkAdapter("xxx-xxx-xxx", "yyy-yyy-yyy", null, null, true);
            IVelocimetry speed = native.CreateVelocimetry();
            // Starting with a fresh VelocityData means SucceedData and FailData hold only this
            // run's results.
            velocityData = new VelocityData();

            // Removing each handler before adding it keeps a handler from being attached twice if
            // the SDK returns the same IVelocimetry object on repeated calls.
            speed.OnSucceedEvent -= speed_OnSucceedEvent;
            speed.OnFailEvent -= speed_OnFailEvent;
            speed.OnCompleteEvent -= speed_OnCompleteEvent;

            speed.OnSucceedEvent += speed_OnSucceedEvent;
            speed.OnFailEvent += speed_OnFailEvent;
            speed.OnCompleteEvent += speed_OnCompleteEvent;

            // The second argument is passed through to the SDK as is; the handlers below run on
            // whatever thread the SDK uses for its callbacks.
            speed.Start(endpoints, 1000);
        }

        private static int speed_OnSucceedEvent(Endpoint endpoint, int delay, int load)
        {
            // Only during the first speed test and only for the first successful reply: that
            // endpoint becomes H5SessionList[0]'s server and SDKLogin stops waiting. Later replies
            // are still recorded below.
            if (initVelocimetry && !H5SpeedSuccess)
            { 
                // Indexes element 0 directly, so InitEndpoint must have been given a non-empty
                // list before the speed test starts.
                H5SessionList[0].Ip = endpoint.IP;
                H5SessionList[0].Port = endpoint.Port;
                // Releases SDKLogin early, which then builds sessions using this endpoint as index
                // 0 of the first session's server list.
                SDKLoginEvent.Set();
                H5SpeedSuccess = true; 
            }


            VelocitySucedResult velocityResult = new VelocitySucedResult();
            velocityResult.endpointData = new h5Endpoint();
            velocityResult.endpointData.IP = endpoint.IP;
            velocityResult.endpointData.Port = endpoint.Port;
            velocityResult.endpointData.UserData = endpoint.UserData;
            // Weighted score, lower is better: delay 50 and load 20 give 0.6*50 + 0.4*20 = 30 + 8
            // = 38, and the cast to int drops any fraction, so 37.8 becomes 37.
            velocityResult.delayload = (int)(0.6f * delay + 0.4f * load);
            // Results are appended in arrival order; SucceedData is not sorted here.
            velocityData.SucceedData.Add(velocityResult);
            if (SpeedOnSucceedEvent != null)
                SpeedOnSucceedEvent(null, null);

            return 0;
        }
        private static int speed_OnFailEvent(Endpoint endpoint, VelocimetryErrorNo errorNo)
        {
            VelocityFailResult velocityResult = new VelocityFailResult();
            velocityResult.endpointData = new h5Endpoint();
            velocityResult.endpointData.IP = endpoint.IP;
            velocityResult.endpointData.Port = endpoint.Port;
            velocityResult.endpointData.UserData = endpoint.UserData;
            velocityResult.errorNoData = errorNo;
            velocityData.FailData.Add(velocityResult);
            if (SpeedOnFailEvent != null)
                SpeedOnFailEvent(null, null);
            return 0;
        }
        private static int speed_OnCompleteEvent()
        {
            // Runs once: if no server answered during the first test, this still releases SDKLogin
            // so it waits no longer than needed, and the session falls back to its configured
            // service list.
            if (initVelocimetry)
            {
                // Setting the event after a success already set it is harmless, because SDKLogin
                // resets it before the next wait.
                SDKLoginEvent.Set();
                initVelocimetry = false;
            }

            if (SpeedOnCompleteEvent != null)
                SpeedOnCompleteEvent(null, null);
            return 0;
        }

        private static void SetH5SessionCurIpPort()
        {
            if (H5SessionList.Count == 1)
            {
                if (velocityData.SucceedData.Count > 0)
                {
                    velocityData.SucceedData.Sort((VelocitySucedResult a, VelocitySucedResult b) =>
                    {
                        return a.delayload > b.delayload ? 1 : a.delayload == b.delayload ? 0 : -1;
                    });

                    H5SessionList[0].Ip = velocityData.SucceedData[0].endpointData.IP;
                    H5SessionList[0].Port = velocityData.SucceedData[0].endpointData.Port;
                }
                else
                {
                    H5SessionList[0].Ip = H5SessionList[0].Services[0].Ip;
                    H5SessionList[0].Port = H5SessionList[0].Services[0].Port;
                } 
            }
        }

        //初始化代理
        public static void InitialSdkproxy(string spt_PassWord)
        {
            sdkproxyPassWord = spt_PassWord;
        }

        /// <summary>
        /// adapter类的登录改为同步方式
        /// </summary>
        /// <param name="sessionList"></param>
        /// <param name="appKey"></param>
        /// <param name="appSecret"></param>
        /// <param name="timeout"></param>
        /// <returns></returns> 
        public static bool SDKLogin1(List<H5Session> sessionList, string appKey, string appSecret, int timeout = 10000)
        {
            return true;
        }

        public static bool SDKLogin(List<H5Session> sessionList, string appKey, string appSecret, int timeout = 10000)
        {
            // Clears any signal left from an earlier run so the wait below only ends on this run's
            // speed test.
            SDKLoginEvent.Reset();
            MeasureVelocimetry();//测速

            // Waits up to 3 seconds; on timeout the login goes on with whatever Ip
            // H5SessionList[0] already holds, which may be null, in which case every service is
            // added from index 0.
            SDKLoginEvent.WaitOne(3000);
            

            // Sessions, handlers and event wiring are built only once per process; repeated calls
            // just rerun the speed test and return true.
            if (sdkAdapter == null)
            {
                sdkAdapter = H5SDK.CreateH5SdkAdapter(appKey, appSecret, null, null, false);

                ISession session = null;

                // Higher Level first, so for a market configured in both an L2 and an L1 session
                // the L2 session becomes the handler's active Session and the L1 one its
                // BakupSession, assuming L2 has the larger value.
                foreach (H5Session sessionItem in sessionList.OrderByDescending(x => x.Level))
                {
                    ISessionOptions op = sdkAdapter.CreateSessionOptions();
                    op.UserName = sessionItem.User;
                    op.Password = sessionItem.Passwd;
                    // The heartbeat timeout of 3 is passed straight to the SDK options.
                    op.HeartbeatTimeout = 3;
                    // Next free slot in the session's server list; the chosen server, if any,
                    // takes slot 0.
                    int index = 0;
                    
                    // Ip is set only on H5SessionList[0] by the speed test or by reconnect, so for
                    // other sessions it is whatever the configuration supplied.
                    if (sessionItem.Ip != null)
                    {
                        op.SetServerIp(sessionItem.Ip);

                        // The server name reported through ServerNameInitComplate is looked up in
                        // the first listed session's services, and only the first service with a
                        // matching IP is reported.
                        foreach (Service sv in sessionList[0].Services)
                        {
                            if (sv.Ip == sessionItem.Ip)
                            {
                                if (ServerNameInitComplate != null)
                                    ServerNameInitComplate(sv.Name);
                                break;
                            } 
                        }
                        // The chosen server's port goes to slot 0 together with its IP, and the
                        // remaining services fill the following slots.
                        op.SetServerPort(sessionItem.Port);
                        index = 1;
                    }
                 
                        // Adds every other service after the chosen one. Example: services A, B, C
                        // with Ip = B give slot 0 = B, 1 = A, 2 = C; with Ip null all three go to
                        // slots 0, 1, 2. A service sharing the chosen IP on another port is
                        // skipped.
                        for (var j = 0; j < sessionItem.Services.Count; j++)
                    {
                        if (sessionItem.Services[j].Ip != sessionItem.Ip)
                        {
                            op.SetServerIp(sessionItem.Services[j].Ip, index);
                            op.SetServerPort(sessionItem.Services[j].Port, index);
                            index++;
                        }
                            
                    } 
                    
                    // Creating the session does not connect it; connecting happens for all
                    // sessions together in StartAllSessions below.
                    session = sdkAdapter.CreateSession(op);

                    // All sessions share the same static handlers, which tell sessions apart by
                    // the ISession argument or by the market code in the message header.
                    session.OnStartEvent += new OnStartEventHandler(Session_OnStartEvent);
                    session.OnCloseEvent += new OnCloseEventHandler(Session_OnCloseEvent);
                    session.OnErrorEvent += new OnErrorEventHandler(Session_OnErrorEvent);
                    session.OnCoreEvent += new OnCoreEventHandler(session_OnCoreEvent);
                    session.OnReceivedEvent += new OnReceivedEventHandler(session_OnReceivedEvent);

                    // Must run for every session before StartAllSessions, so that pushes and
                    // Session_OnStartEvent find their handlers and H5Session entries.
                    GenerateMessageDic(sessionItem, session);
                }
                // The proxy is set after all sessions have been created and before any of them
                // starts.
                if (sdkproxyType != SDKProxyType.EM_SDKPROXY_NONE)
                    sdkAdapter.SetH5SdkProxyOption(sdkproxyType, sdkproxyIp, sdkproxyPort, sdkproxyUser, sdkproxyPassWord);
                // The argument false is passed to the SDK as is; SDKLogin returns true regardless
                // of whether any session later connects or logs in.
                sdkAdapter.StartAllSessions(false);
            }
            return true;
        }

        private static void MoveL2SessionTol1(ISession l2SessionObj)
        {
            // Runs when a session receives a 1009 push; the flag makes the downgrade happen at
            // most once per process.
            if (isAlreadyDropToL1Level == true)
                return;

            //l2Session断开
            l2SessionObj.Disconnect();
            // For each L2 session, every market still at L2 with a backup session is switched
            // over; markets without a backup stay on the disconnected L2 session.
            foreach (H5Session hsession in L2SessionCollection)
            {
                foreach (Market market in hsession.Markets)
                {
                    // The dictionary is indexed with the market code as configured, the same key
                    // GenerateMessageDic used when adding it, so this lookup cannot miss for a
                    // configured market.
                    if (eventDic[market.Mic].QuoteLevel == QuoteLevel.QUOTELEVEL_L2 && eventDic[market.Mic].BakupSession != null)
                    {
                        //H5数据中心市场属性保存的Session切换为L1
                        lock (eventDic[market.Mic])
                        {
                            // Swapping rather than overwriting keeps the L2 session reachable as
                            // BakupSession; QuoteLevel is set to L1 so SyncSendRequest marks later
                            // snapshots as L1.
                            ISession tmpsession = eventDic[market.Mic].Session;
                            eventDic[market.Mic].Session = eventDic[market.Mic].BakupSession;
                            eventDic[market.Mic].BakupSession = tmpsession;
                            eventDic[market.Mic].QuoteLevel = QuoteLevel.QUOTELEVEL_L1;
                        }


                        // Re-sends every subscribed code of this market on the new L1 session,
                        // since those subscriptions were held by the now disconnected L2 session.
                        DropL2SubToL1(market.Mic);

                    }
                }

                // L1 sessions that are not logged in are logged in synchronously so the markets
                // just moved onto them can deliver data; this runs inside the L2 loop, once per L2
                // session.
                foreach (H5Session hsessionitem in L1SessionCollection)
                {
                    if (!hsessionitem.Session.Logon)
                    {
                        hsessionitem.Session.LoginByUser(hsessionitem.User, hsessionitem.Passwd, null);
                    }
                }
                // Set inside the loop, so it only becomes true when at least one L2 session
                // exists; with no L2 sessions the method does nothing and can be entered again.
                isAlreadyDropToL1Level = true;
            }
        }

        

        private static void GenerateMessageDic(H5Session sessionItem, ISession session)
        {
            // Stores the SDK session on the configuration object, which Session_OnStartEvent,
            // MoveL2SessionTol1 and the ip/port lookups rely on.
            sessionItem.Session = session;
            // Any Level other than QUOTELEVEL_L2 counts as L1 here.
            if (sessionItem.Level == QuoteLevel.QUOTELEVEL_L2)
            {
                L2SessionCollection.Add(sessionItem);
            }
            else
            {
                L1SessionCollection.Add(sessionItem);
            }

            // A session with no Markets is still recorded in L1SessionCollection or
            // L2SessionCollection but gets no handler.
            if (sessionItem.Markets != null)
            {
                MarketMessageHandler messageHandler = null;
                foreach (Market market in sessionItem.Markets)
                {
                    //组装l2Mic列表
                    if (sessionItem.Level == QuoteLevel.QUOTELEVEL_L2)
                    {
                        L2MicList.Add(market.Mic);
                    }
                    // First session listing a market owns it: for markets M in an L2 session and
                    // again in an L1 session, the L2 session becomes Session, the L1 session
                    // BakupSession, and a third listing is only logged.
                    if (!eventDic.ContainsKey(market.Mic))
                    {
                        messageHandler = new MarketMessageHandler(market.Mic);
                        // The handler's QuoteLevel starts as the owning session's Level and
                        // changes only when MoveL2SessionTol1 switches it to L1.
                        messageHandler.QuoteLevel = sessionItem.Level;
                        messageHandler.Session = session;
                        eventDic.Add(market.Mic, messageHandler);
                    }
                    else
                    {
                        // A second session for the same market becomes the backup only; it
                        // receives no subscriptions until MoveL2SessionTol1 swaps it in.
                        if (eventDic[market.Mic].BakupSession == null)
                        {
                            eventDic[market.Mic].BakupSession = session;
                        }
                        else
                        {
                            // A third session listing the same market is ignored apart from this
                            // log line.
                            UcfContext.LogError("配置了重复的的市场,请检查 " + market.Mic);
                        }
                    }
                }
            }
        }


        public static void SDKLoginOutReq()
        {
        }

        /// <summary>
        /// 获取K线信息，最大返回2000根.
        /// </summary>
        /// <param name="prodCode">证券代码</param>
        /// <param name="marketMic">市场码</param>
        /// <param name="peroid">K线周期</param>
        /// <param name="kmode">复权模式</param>
        /// <param name="kCount">K线条数</param>
        /// <param name="sDrection">查询方向</param>
        /// <returns>KLine实体</returns>
        public static KLine GetKline(string prodCode, string marketMic, Peroid peroid, Kmode kmode, int kCount, SearchDirection sDrection)
        {

            // Returned as is, with no data, when the code or market is empty; a missing market
            // info entry also returns a kline with only its header fields set.
            KLine kline = new KLine();
            // Empty input is checked before FormatMicString and the eventDic lookup, so empty
            // strings never reach the dictionary indexer.
            if (string.IsNullOrEmpty(prodCode) || string.IsNullOrEmpty(marketMic))
            {
                return kline;
            }
            string formatedMic = H5CommonData.FormatMicString(marketMic);
            // Function 6002 is sent to the market's current Session, which after a downgrade is
            // the former backup session.
            IHsCommMessage requestHsCommMessage = eventDic[formatedMic].Session.CreateMessage(3, 6002, 0);//请求包

            requestHsCommMessage.GetItem(48).SetString(prodCode);
            requestHsCommMessage.GetItem(167).SetString(marketMic);
            requestHsCommMessage.GetItem(20044).SetInt32((uint)peroid);//设置k线周期
            requestHsCommMessage.GetItem(20061).SetInt32((uint)kmode);//复权方式Kmode
            requestHsCommMessage.GetItem(20046).SetInt32((uint)sDrection);//设置查询方向
            requestHsCommMessage.GetItem(20047).SetInt32(Convert.ToUInt32(kCount));//设置拉取K线数量
            // Blocks the calling thread for up to 10 seconds waiting for the answer.
            IHsCommMessage answerHsCommMessage = eventDic[formatedMic].Session.SyncCall(requestHsCommMessage, 10000); //同步请求
            kline.stockCode = answerHsCommMessage.GetItem(48).GetString(0);
            // Throws KeyNotFoundException if the formatted market code has no entry in
            // H5CommonData.MicMarketNoDic.
            kline.marketNo = H5CommonData.MicMarketNoDic[formatedMic];
            kline.allDataFlag = Convert.ToInt16(answerHsCommMessage.GetItem(115).GetInt32(0));

            // Matches on the unformatted marketMic; GetMarketInfos must have run for this market
            // or the method returns with only the header fields set.
            MarketInfo marketInfo = allMarketGroup.FirstOrDefault(q => q.FinanceMic == marketMic);
            if (marketInfo == null)
            {
                UcfContext.LogInfo("该市场行情基本信息无法获取：GetKline");
                requestHsCommMessage.Dispose();
                answerHsCommMessage.Dispose();
                return kline;
            }
            HQType checkHQType = marketInfo.HQTypeGroup.FirstOrDefault();
            // Prices arrive as scaled integers: with PXScale 100 a raw 12345 becomes 123.45, and a
            // PXScale of 0 falls back to 1000, giving 12.345. Only the market's first HQType is
            // used here.
            int changScale = checkHQType.PXScale == 0 ? 1000 : checkHQType.PXScale; //价格数据必须除以放大倍数

            // The period is read back from the request just built, so kline.peroid echoes the
            // peroid argument; a value not listed in the switch leaves the KLine's default.
            int periodFlag = Convert.ToInt32(requestHsCommMessage.GetItem(20044).GetInt32(0));

            switch (periodFlag)
            {
                case (int)Peroid.Day:
                    kline.peroid = Peroid.Day;
                    break;
                case (int)Peroid.Week:
                    kline.peroid = Peroid.Week;
                    break;
                case (int)Peroid.Month:
                    kline.peroid = Peroid.Month;
                    break;
                case (int)Peroid.Season:
                    kline.peroid = Peroid.Season;
                    break;
                case (int)Peroid.Year:
                    kline.peroid = Peroid.Year;
                    break;
                case (int)Peroid.Min1:
                    kline.peroid = Peroid.Min1;
                    break;
                case (int)Peroid.Min5:
                    kline.peroid = Peroid.Min5;
                    break;
                case (int)Peroid.Min15:
                    kline.peroid = Peroid.Min15;
                    break;
                case (int)Peroid.Min30:
                    kline.peroid = Peroid.Min30;
                    break;
    
            }
        
            // Same echo for the adjustment mode: kline.kmode repeats kmode when it is Normal,
            // Foward or back, and otherwise keeps its default.
            int kmodeFlag = Convert.ToInt32(requestHsCommMessage.GetItem(20061).GetInt32(0));

            switch (kmodeFlag)
            {
                case (int)Kmode.Normal:
                    kline.kmode = Kmode.Normal;
                    break;
                case (int)Kmode.Foward:
                    kline.kmode = Kmode.Foward;
                    break;
                case (int)Kmode.back:
                    kline.kmode = Kmode.back;
                    break;
                    
            }
            
            
            // With no 20050 group in the answer the method returns null rather than an empty
            // KLine, so callers must handle both.
            IGroup kLineGrp = answerHsCommMessage.GetGroup(20050);
            if (kLineGrp == null)
            {
                return null;
            }
            // Records are read in the order the server sends them; nothing here sorts them by
            // date.
            int kLineCount = kLineGrp.RecordCount;
            IRecord kLineRecord = null;
            Kentity kentityItem = null;
            List<Kentity> kList = new List<Kentity>();

            #region group循环
            // The kCount requested is sent as item 20047; the loop reads however many records come
            // back.
            for (int i = 0; i < kLineCount; i++)
            {
                kentityItem = new Kentity();
                kLineRecord = kLineGrp.GetRecord(i);
                kentityItem.date = Convert.ToInt32(kLineRecord.GetItem(20041).GetInt32(0));
                kentityItem.minTime = Convert.ToInt32(kLineRecord.GetItem(10014).GetInt32(0));
                // Each price is divided by the same scale as above; for example raw open 10500
                // with scale 1000 gives 10.5.
                kentityItem.openPx = Convert.ToDecimal(kLineRecord.GetItem(10018).GetInt32(0)) / changScale;
                kentityItem.closePx = Convert.ToDecimal(kLineRecord.GetItem(10204).GetInt32(0)) / changScale;
                kentityItem.highPx = Convert.ToDecimal(kLineRecord.GetItem(332).GetInt32(0)) / changScale;
                kentityItem.lowPx = Convert.ToDecimal(kLineRecord.GetItem(333).GetInt32(0)) / changScale;
                kentityItem.settlement = Convert.ToDecimal(kLineRecord.GetItem(27).GetInt32(0)) / changScale;
                // amout, businessAmount and businessBalance are copied as plain integers with no
                // scale applied; all ten fields are read through GetInt32.
                kentityItem.amout = Convert.ToInt64(kLineRecord.GetItem(95).GetInt32(0));  //此处使用交易量
                kentityItem.businessAmount = Convert.ToInt64(kLineRecord.GetItem(387).GetInt32(0));
                kentityItem.businessBalance = Convert.ToInt64(kLineRecord.GetItem(8504).GetInt32(0));
                kList.Add(kentityItem);

            }
            #endregion
            kline.kList = kList;

            // Both messages are released once all fields have been copied into kList.
            requestHsCommMessage.Dispose();
            answerHsCommMessage.Dispose();
            requestHsCommMessage = null;
            answerHsCommMessage = null;
            return kline;
        }

        /// <summary>
        /// 获取K线信息
        /// </summary>
        /// <param name="startDate">开始日期</param>
        /// <param name="endDate">结束日期</param>
        /// <param name="marketMic">市场码</param>
        /// <param name="prodCode">证券代码</param>
        /// <param name="hqTypeCode">行情类型码</param>
        /// <param name="peroid">K线周期</param>
        /// <returns>KLine实体</returns>
        public static KLine GetKlineByRange(int startDate, int endDate, string marketMic, string prodCode, string hqTypeCode, Peroid peroid)
        {

            // Same conversion as GetKline, but selecting by date range through function 6003
            // instead of by count and direction.
            KLine kline = new KLine();

            if (string.IsNullOrEmpty(prodCode) || string.IsNullOrEmpty(marketMic))
            {
                return kline;
            }
            string formatedMic = H5CommonData.FormatMicString(marketMic);
            ISession session = eventDic[formatedMic].Session;
            // startDate and endDate go into items 20048 and 20049 as unsigned integers;
            // Convert.ToUInt32 throws OverflowException for negative dates.
            IHsCommMessage requestHsCommMessage = session.CreateMessage(3, 6003, 0);//请求包
            requestHsCommMessage.GetItem(20044).SetInt32((uint)peroid);//设置k线周期
            // The adjustment mode is fixed at 0 for range queries and written as an 8-bit item.
            requestHsCommMessage.GetItem(20061).SetInt8(0); //复权模式
            requestHsCommMessage.GetItem(20048).SetInt32(Convert.ToUInt32(startDate)); //opendate
            requestHsCommMessage.GetItem(20049).SetInt32(Convert.ToUInt32(endDate));  //endDate
            requestHsCommMessage.GetItem(48).SetString(prodCode);
            // Item 167 carries hqTypeCode, while the session is chosen from marketMic, so both
            // must refer to the same market.
            requestHsCommMessage.GetItem(167).SetString(hqTypeCode);
            IHsCommMessage answerHsCommMessage = session.SyncCall(requestHsCommMessage, 10000); //同步请求 

            kline.stockCode = answerHsCommMessage.GetItem(48).GetString(0);
            kline.marketNo = H5CommonData.MicMarketNoDic[formatedMic];
            kline.allDataFlag = Convert.ToInt16(answerHsCommMessage.GetItem(115).GetInt32(0));

            // Scale lookup again matches the unformatted marketMic against FinanceMic and needs
            // GetMarketInfos to have run first.
            MarketInfo marketInfo = allMarketGroup.FirstOrDefault(q => q.FinanceMic == marketMic);
            if (marketInfo == null)
            {
                UcfContext.LogInfo("该市场行情基本信息无法获取：GetKlineByRange");
                requestHsCommMessage.Dispose();
                answerHsCommMessage.Dispose();
                return kline;
            }
            HQType checkHQType = marketInfo.HQTypeGroup.FirstOrDefault();
            int changScale = checkHQType.PXScale == 0 ? 1000 : checkHQType.PXScale; //价格数据必须除以放大倍数

            // Period and mode are read back from the request, as in GetKline.
            int periodFlag = Convert.ToInt32(requestHsCommMessage.GetItem(20044).GetInt32(0));

            switch (periodFlag)
            {
                case (int)Peroid.Day:
                    kline.peroid = Peroid.Day;
                    break;
                case (int)Peroid.Week:
                    kline.peroid = Peroid.Week;
                    break;
                case (int)Peroid.Month:
                    kline.peroid = Peroid.Month;
                    break;
                case (int)Peroid.Season:
                    kline.peroid = Peroid.Season;
                    break;
                case (int)Peroid.Year:
                    kline.peroid = Peroid.Year;
                    break;
                case (int)Peroid.Min1:
                    kline.peroid = Peroid.Min1;
                    break;
                case (int)Peroid.Min5:
                    kline.peroid = Peroid.Min5;
                    break;
                case (int)Peroid.Min15:
                    kline.peroid = Peroid.Min15;
                    break;
                case (int)Peroid.Min30:
                    kline.peroid = Peroid.Min30;
                    break;

            }

            int kmodeFlag = Convert.ToInt32(requestHsCommMessage.GetItem(20061).GetInt32(0));

            switch (kmodeFlag)
            {
                case (int)Kmode.Normal:
                    kline.kmode = Kmode.Normal;
                    break;
                case (int)Kmode.Foward:
                    kline.kmode = Kmode.Foward;
                    break;
                case (int)Kmode.back:
                    kline.kmode = Kmode.back;
                    break;

            }


            // A missing 20050 group returns null here too, unlike the empty KLine returned for
            // empty input.
            IGroup kLineGrp = answerHsCommMessage.GetGroup(20050);
            if (kLineGrp == null)
            {
                return null;
            }
            int kLineCount = kLineGrp.RecordCount;
            IRecord kLineRecord = null;
            Kentity kentityItem = null;
            List<Kentity> kList = new List<Kentity>();

            #region group循环
            for (int i = 0; i < kLineCount; i++)
            {
                kentityItem = new Kentity();
                kLineRecord = kLineGrp.GetRecord(i);
                kentityItem.date = Convert.ToInt32(kLineRecord.GetItem(20041).GetInt32(0));
                kentityItem.minTime = Convert.ToInt32(kLineRecord.GetItem(10014).GetInt32(0));
                kentityItem.openPx = Convert.ToDecimal(kLineRecord.GetItem(10018).GetInt32(0)) / changScale;
                kentityItem.closePx = Convert.ToDecimal(kLineRecord.GetItem(10204).GetInt32(0)) / changScale;
                kentityItem.highPx = Convert.ToDecimal(kLineRecord.GetItem(332).GetInt32(0)) / changScale;
                kentityItem.lowPx = Convert.ToDecimal(kLineRecord.GetItem(333).GetInt32(0)) / changScale;
                kentityItem.settlement = Convert.ToDecimal(kLineRecord.GetItem(27).GetInt32(0)) / changScale;
                kentityItem.amout = Convert.ToInt64(kLineRecord.GetItem(95).GetInt32(0));  //此处使用交易量
                kentityItem.businessAmount = Convert.ToInt64(kLineRecord.GetItem(387).GetInt32(0));
                kentityItem.businessBalance = Convert.ToInt64(kLineRecord.GetItem(8504).GetInt32(0));
                kList.Add(kentityItem);

            }
            #endregion
            kline.kList = kList;

            requestHsCommMessage.Dispose();
            answerHsCommMessage.Dispose();
            requestHsCommMessage = null;
            answerHsCommMessage = null;
            return kline;
        }



        #region event
        /// <summary>
        /// 向客户端通知H5SDK会话连接错误的事件
        /// </summary>
        public delegate void H5ErrorDataEvent(string error);
        public static event H5ErrorDataEvent OnH5ErrorData;
        /// <summary>
        /// 连接重试n次都不通知
        /// </summary>
        public static event EventHandler OnReConnectNtimesFail;
        /// <summary>
        /// 连接成功
        /// </summary>
        public static event EventHandler OnConnectSuccess;
        /// <summary>
        /// 连接如果失败或连接之后又断开连接
        /// </summary>
        public static event EventHandler OnConnectFail;
        /// <summary>
        /// 用户权限更改
        /// </summary>
        public static event EventHandler OnUserAuthChanged;
        /// <summary>
        /// 市场初始化通知
        /// </summary>
        public static event EventHandler<ServerInitializedEvent> OnServerInitialized;

        #endregion


        #region 订阅品种行情
        /// <summary>
        /// 初次获取品种行情不订阅
        /// </summary>
        /// <param name="mic">市场代码</param>
        /// <returns>品种行情列表</returns>
        public static List<SpotSecu> GetMarketDataList(string mic)
        {
            // Formats first and then checks the raw mic; an unknown market returns an empty list
            // without any request.
            string formatedMic = H5CommonData.FormatMicString(mic);
            if (string.IsNullOrEmpty(mic) || !eventDic.ContainsKey(formatedMic))
                return new List<SpotSecu>();

            // Function 2003 asks for the market's full list of securities in one synchronous call;
            // nothing is subscribed.
            IHsCommMessage requestHsCommMessage = eventDic[formatedMic].Session.CreateMessage(3, 2003, 0);
            requestHsCommMessage.GetItem(167).SetString(mic);

            // The request is released as soon as the answer arrives; only the answer is read
            // afterwards.
            IHsCommMessage answerHsCommMessage = eventDic[formatedMic].Session.SyncCall(requestHsCommMessage, 10000);
            requestHsCommMessage.Dispose();
            requestHsCommMessage = null;

            IRecord answerRecord = answerHsCommMessage.GetBody();

            // The market code taken from the answer body is used both as each SpotSecu's market
            // argument and as the prefix of its HqTypeCode.
            string businessFlag = answerRecord.GetItem(20018).GetString(0);

            List<SpotSecu> myspotSecu = new List<SpotSecu>();

            // A missing 20030 group gives an empty list; null records inside the group are
            // skipped.
            IGroup spotGroup = answerRecord.GetGroup(20030);

            if (spotGroup != null)
            {
                string secuCode;
                string hqTypeCode;
                IRecord spotRecord = null;
                for (int i = 0; i < spotGroup.RecordCount; i++)
                {
                    spotRecord = spotGroup.GetRecord(i);
                    if (spotRecord != null)
                    {
                        secuCode = spotRecord.GetItem(48).GetString(0);
                        hqTypeCode = spotRecord.GetItem(167).GetString(0);
                        // HqTypeCode is the body-level code joined to the record's type code with
                        // a dot: body code M and record code T give "M.T".
                        myspotSecu.Add(new SpotSecu(secuCode, businessFlag)
                            {
                                SecuCode = secuCode,
                                ProdName = spotRecord.GetItem(55).GetString(0), 
                                HqTypeCode = businessFlag + "." + hqTypeCode,
                                SpecialMarker = (long)spotRecord.GetItem(20100).GetInt64(0),
                                ChiSpellingGroup = new List<ChiSpelling>()
                            });

                            // Spellings are added to the entry just appended, myspotSecu[Count -
                            // 1]; a record without a 20122 group keeps an empty ChiSpellingGroup.
                            IGroup spellingGroup = spotRecord.GetGroup(20122);
                            if (spellingGroup != null)
                            {
                                IRecord spellingRcd = null;
                                ChiSpelling chiSpelling = null;
                                for (int j = 0; j < spellingGroup.RecordCount; j++)
                                {
                                    spellingRcd = spellingGroup.GetRecord(j);
                                    chiSpelling = new ChiSpelling();
                                    chiSpelling.chiSpelling = spellingRcd.GetItem(20119).GetString(0);
                                    // One ChiSpelling per spelling record, in server order.
                                    myspotSecu[myspotSecu.Count - 1].ChiSpellingGroup.Add(chiSpelling);
                                }

                            }

                    }
                }
            }
            // The answer is disposed only after the last spelling has been copied out.
            answerHsCommMessage.Dispose();
            answerHsCommMessage = null;
            return myspotSecu;
        }

        /// <summary>
        /// 获取单个市场行情列表
        /// </summary>
        /// <param name="spotSecuList">品种证券列表</param>
        /// <returns>行情列表</returns>
        public static List<SpotData> GetSpotQuoteList(List<SpotSecu> spotSecuList)
        {
            // Null or empty input returns an empty list without touching any session.
            if (spotSecuList == null || spotSecuList.Count == 0)
                return new List<SpotData>();

            List<SpotData> allSpotData = new List<SpotData>();

            // One group per MarketMic, so each market gets a single batched 3001 request through
            // its own session.
            var hqTypeResult = from hqitem in spotSecuList
                               group hqitem by hqitem.MarketMic into hqgroup
                               select hqgroup;

            foreach (var item in hqTypeResult)
            {
                // item.ToList() builds a new list for each group, so the Clear inside
                // SyncSendRequest never touches the caller's list.
                allSpotData.AddRange(SyncSendRequest(item.Key, item.ToList()));
            }
            return allSpotData;

        }

        /// <summary>
        /// 获取单个品种行情
        /// </summary>
        /// <param name="spotSecu">品种对象</param>
        /// <returns>品种行情</returns>
        public static SpotData GetSpotQuote(SpotSecu spotSecu)
        {
            // Returns null when the server answers with no record for this code.
            return SyncSendRequest(spotSecu.MarketMic, new List<SpotSecu> { spotSecu }).FirstOrDefault();
        }

        /// <summary>
        /// 发送同步品种请求
        /// </summary>
        /// <param name="mic"></param>
        /// <param name="spotList"></param>
        /// <returns></returns>
        private static List<SpotData> SyncSendRequest(string mic, List<SpotSecu> spotList)
        {
            // Sends one synchronous 3001 request carrying every code in spotList and converts each
            // returned record through SpotDataFromRecord.
            List<SpotData> allSpotData = new List<SpotData>();

            string formatedMic = H5CommonData.FormatMicString(mic);
            // Throws KeyNotFoundException for a market with no handler; callers pass the MarketMic
            // of a SpotSecu.
            ISession session = eventDic[formatedMic].Session;
            // Item 167 in each record carries the mic as given, while header item 7 is left unset
            // for this synchronous call.
            IHsCommMessage requestHsCommMessage = session.CreateMessage(3, 3001, 0);
            IGroup spotCodeGroup = requestHsCommMessage.SetGroup(20030);
            foreach (SpotSecu spotSecu in spotList)
            {
                IRecord spotRecord = spotCodeGroup.AddRecord();
                spotRecord.GetItem(48).SetString(spotSecu.SecuCode);
                spotRecord.GetItem(167).SetString(mic);
            }
            // Blocks for up to 10 seconds; the answer carries its own 20030 group with one record
            // per returned security.
            IHsCommMessage answerHsCommMessage = session.SyncCall(requestHsCommMessage, 10000); //同步请求

            // Reuses the variable for the answer's group; records come back in the server's order,
            // not necessarily spotList's.
            spotCodeGroup = answerHsCommMessage.GetGroup(20030);
            if (spotCodeGroup != null)
            {
                int spotCount = spotCodeGroup.RecordCount;
                SpotData spotData = null;
                for (int j = 0; j < spotCount; j++)
                {
                    spotData = SpotDataFromRecord(spotCodeGroup.GetRecord(j));
                    // levelMode comes from the handler at the time of the answer, so snapshots for
                    // a market downgraded by MoveL2SessionTol1 report QUOTELEVEL_L1.
                    spotData.levelMode = eventDic[formatedMic].QuoteLevel;
                    allSpotData.Add(spotData);
                    spotData = null;
                }
                requestHsCommMessage.Dispose();
                answerHsCommMessage.Dispose();

                // Empties the list the caller passed in; both public callers pass lists built just
                // for this call.
                spotList.Clear();
            }

            return allSpotData;


        }

        /// <summary>
        /// 从Record中获取行情服务器信息
        /// </summary>
        /// <param name="record">传入记录</param>
        /// <returns>行情对象</returns>
        private static SpotData SpotDataFromRecord(IRecord record)
        {
            // Returned even on failure: the outer try returns whatever fields were filled before
            // an exception, so a partly read record still yields an object.
            SpotData quoteData = new SpotData();
            try
            {
                // Lot size used below to turn share counts into lots; a reported 0 becomes 100,
                // which also keeps the divisions below from dividing by zero.
                quoteData.sharesPerHand = Convert.ToInt32(record.GetItem(72).GetInt32(0)); //每手股数
                if (quoteData.sharesPerHand == 0)
                    quoteData.sharesPerHand = 100;
                quoteData.ProdCode = record.GetItem(48).GetString(0);
                quoteData.ProdName = ChangeEncoding(record.GetItem(55).GetRawData(0));
                string tmpHqTypeCode = record.GetItem(167).GetString(0);
                quoteData.HqTypeCode = tmpHqTypeCode;
                // The market number is looked up by the part of the type code before the first dot
                // and is -1 when that prefix is unknown.
                quoteData.MarketNo = H5CommonData.MicMarketNoDic.ContainsKey(tmpHqTypeCode.Split('.')[0]) ? H5CommonData.MicMarketNoDic[tmpHqTypeCode.Split('.')[0]] : -1;
                // MarketMic is the formatted form of the type code and is the key used both for
                // the market info lookup and by GetLatestTick.
                quoteData.MarketMic = H5CommonData.FormatMicString(tmpHqTypeCode);

                // Without market info for this market only the identity fields and lot size are
                // set; prices stay at their defaults.
                MarketInfo marketInfo = allMarketGroup.FirstOrDefault(q => q.FinanceMic == quoteData.MarketMic);
                if (marketInfo == null)
                {
                    UcfContext.LogInfo("该市场行情基本信息无法获取：SpotDataFromRecord");
                    return quoteData;
                }
                // Picks the first HQType whose code occurs anywhere inside the record's type code;
                // if none matches, the PXScale access throws and the outer catch returns the
                // identity fields.
                HQType checkHQType = marketInfo.HQTypeGroup.FirstOrDefault(q=> quoteData.HqTypeCode.Contains(q.HQTypeCode));
                // Same fallback as elsewhere: a PXScale of 0 means divide prices by 1000.
                int changScale = checkHQType.PXScale == 0 ? 1000 : checkHQType.PXScale; //价格数据必须除以放大倍数

                // Prices are divided by the scale: raw close 15230 with scale 1000 gives 15.23.
                quoteData.close = Convert.ToDecimal(record.GetItem(10204).GetInt32(0)) / changScale;
                quoteData.open = Convert.ToDecimal(record.GetItem(10018).GetInt32(0)) / changScale;
                quoteData.high = Convert.ToDecimal(record.GetItem(332).GetInt32(0)) / changScale;
                // Last volume is converted to lots: 1200 shares at 100 per lot gives 12.
                quoteData.lastVol = Convert.ToDecimal(record.GetItem(30).GetInt32(0)) / quoteData.sharesPerHand;//现量
                quoteData.low = Convert.ToDecimal(record.GetItem(333).GetInt32(0)) / changScale;
                quoteData.preClose = Convert.ToDecimal(record.GetItem(140).GetInt32(0)) / changScale;

                // Best bid and offer come from the first record of each depth group; the full
                // depth lists are filled further down.
                IGroup buyGroup = record.GetGroup(10068);
                IGroup sellGroup = record.GetGroup(10069);
                if (buyGroup != null && buyGroup.RecordCount > 0)
                {
                    quoteData.buypx = Convert.ToDecimal(buyGroup.GetRecord(0).GetItem(44).GetInt32(0)) / changScale;
                    // Integer division here: 1250 shares at 100 per lot gives 12 lots, not 12.5,
                    // because both operands are integers.
                    quoteData.buysize = Convert.ToInt64(buyGroup.GetRecord(0).GetItem(39).GetInt64(0)) / quoteData.sharesPerHand; //num / sharesPerHand
                }
                if (sellGroup != null && sellGroup.RecordCount > 0)
                {
                    quoteData.sellpx = Convert.ToDecimal(sellGroup.GetRecord(0).GetItem(44).GetInt32(0)) / changScale;
                    quoteData.sellsize = Convert.ToInt64(sellGroup.GetRecord(0).GetItem(39).GetInt64(0)) / quoteData.sharesPerHand;
                }


                // chg is scaled like a price, while chgPct, amplitude and orderPct below are
                // copied unscaled.
                quoteData.chg = Convert.ToDecimal((long)record.GetItem(20037).GetInt64(0)) / changScale;
                quoteData.chgPct = Convert.ToDecimal((int)record.GetItem(20038).GetInt32(0));
                quoteData.last = Convert.ToDecimal(record.GetItem(31).GetInt32(0)) / changScale;
                quoteData.amplitude = Convert.ToDecimal(record.GetItem(46).GetInt32(0));
                quoteData.orderPct = Convert.ToDecimal((int)record.GetItem(99).GetInt32(0));
                // orderDiff is expressed in lots, and may be negative since it is read as a signed
                // 64-bit value.
                quoteData.orderDiff = Convert.ToDecimal((long)record.GetItem(101).GetInt64(0)) / quoteData.sharesPerHand; //num/sharesPerHand
                quoteData.uppx = Convert.ToDecimal(record.GetItem(20028).GetInt32(0)) / changScale;
                quoteData.downpx = Convert.ToDecimal(record.GetItem(20029).GetInt32(0)) / changScale;
                quoteData.wavg = Convert.ToDecimal(record.GetItem(50).GetInt32(0)) / changScale;
                quoteData.invol = Convert.ToDecimal(record.GetItem(20033).GetInt64(0)) / quoteData.sharesPerHand; //num / sharesPerHand
                quoteData.outvol = Convert.ToDecimal(record.GetItem(20034).GetInt64(0)) / quoteData.sharesPerHand;

                
                quoteData.circulationShares = Convert.ToDecimal(record.GetItem(110).GetInt64(0));//流通股本
                quoteData.totalShares = Convert.ToDecimal(record.GetItem(20063).GetInt64(0));//总股本
                quoteData.marketValue = Convert.ToDecimal(record.GetItem(91).GetInt64(0));//总市值
                quoteData.circulationValue = Convert.ToDecimal(record.GetItem(111).GetInt64(0));//流通市值
                quoteData.turnoverRatio = Convert.ToDecimal(record.GetItem(97).GetInt32(0));//换手率
                quoteData.pe = Convert.ToDecimal((int)record.GetItem(20064).GetInt32(0)) / changScale;//市盈率
                quoteData.dynPb = Convert.ToDecimal((int)record.GetItem(45).GetInt32(0)) / changScale; //市净率

                quoteData.dataTimeStamp = Convert.ToInt64(record.GetItem(10178).GetInt64(0));
                // A failure reading item 20059 is logged and mins set to 0, so the remaining
                // fields are still read.
                try
                {
                    quoteData.mins = Convert.ToInt32(record.GetItem(20059).GetInt32(0));

                }
                catch (Exception ex)
                {
                    UcfContext.LogError(ex.ToString());
                    quoteData.mins = 0;
                }

                // Divided by both lot size and price scale: raw 150000 with 100 shares per lot and
                // scale 1000 gives 1.5.
                quoteData.volRatio = Convert.ToDecimal(record.GetItem(34).GetInt32(0)) / quoteData.sharesPerHand / changScale;
                // Integer division again: 250050 shares at 100 per lot gives 2500 lots.
                quoteData.vol = Convert.ToInt64(record.GetItem(387).GetInt64(0)) / quoteData.sharesPerHand;
                quoteData.turnover = record.GetItem(8504).GetInt64(0);
                quoteData.tolBuyAmount = record.GetItem(10043).GetInt32(0);
                quoteData.tolSellAmount = record.GetItem(10044).GetInt32(0);
                quoteData.fallCount = record.GetItem(125).GetInt32(0);
                quoteData.riseCount = record.GetItem(124).GetInt32(0);
                quoteData.memberCount = record.GetItem(126).GetInt32(0);//板块数量
                quoteData.Amount = Convert.ToDecimal(record.GetItem(95).GetInt64(0)) / quoteData.sharesPerHand;
                quoteData.SettleMent = Convert.ToDecimal(record.GetItem(27).GetInt64(0)) / changScale;
                quoteData.PrevSettle = Convert.ToDecimal(record.GetItem(28).GetInt64(0)) / changScale;
                quoteData.AmountDelta = record.GetItem(123).GetDouble(0) / quoteData.sharesPerHand;

                // Maps the status string to TradeStatus; a string matching none of the constants
                // leaves tradeStatus at its default.
                switch (record.GetItem(10135).GetString(0))
                {
                    case TradeStatusConst.START:
                        quoteData.tradeStatus = TradeStatus.T_START;
                        break;
                    case TradeStatusConst.PRETR:
                        quoteData.tradeStatus = TradeStatus.T_PRETR;
                        break;
                    case TradeStatusConst.OCALL:
                        quoteData.tradeStatus = TradeStatus.T_OCALL;
                        break;
                    case TradeStatusConst.TRADE:
                        quoteData.tradeStatus = TradeStatus.T_TRADE;
                        break;
                    case TradeStatusConst.HALT:
                        quoteData.tradeStatus = TradeStatus.T_HALT;
                        break;
                    case TradeStatusConst.SUSP:
                        quoteData.tradeStatus = TradeStatus.T_SUSP;
                        break;
                    case TradeStatusConst.BREAK:
                        quoteData.tradeStatus = TradeStatus.T_BREAK;
                        break;
                    case TradeStatusConst.POSTR:
                        quoteData.tradeStatus = TradeStatus.T_POSTR;
                        break;
                    case TradeStatusConst.ENDTR:
                        quoteData.tradeStatus = TradeStatus.T_ENDTR;
                        break;
                }
                // Depth lists are always created, so callers get empty lists rather than null when
                // a side has no group.
                quoteData.bidInfos = new List<BidOfferInfo>();
                quoteData.offerInfos = new List<BidOfferInfo>();

                // Each level's size is in lots by integer division, and its price is read from
                // item 20067, not item 44 used for buypx and sellpx above.
                if (buyGroup != null)
                {
                    for (int i = 0; i < buyGroup.RecordCount; i++)
                    {
                        IRecord bidItem = buyGroup.GetRecord(i);
                        // The cast to long happens before the division, so 350 shares at 100 per
                        // lot give 3 lots.
                        long bidAmount = (long)bidItem.GetItem(39).GetInt64(0) / quoteData.sharesPerHand;
                        decimal bidPrice = Convert.ToDecimal(bidItem.GetItem(20067).GetInt32(0)) / changScale;
                        quoteData.bidInfos.Add(new BidOfferInfo { Price = bidPrice, Amount = bidAmount });
                    }
                }
                if (sellGroup != null)
                {
                    for (int i = 0; i < sellGroup.RecordCount; i++)
                    {
                        IRecord bidItem = sellGroup.GetRecord(i);
                        long bidAmount = (long)bidItem.GetItem(39).GetInt64(0) / quoteData.sharesPerHand;
                        decimal bidPrice = Convert.ToDecimal(bidItem.GetItem(20067).GetInt32(0)) / changScale;
                        quoteData.offerInfos.Add(new BidOfferInfo { Price = bidPrice, Amount = bidAmount });
                    }
                }
                return quoteData;
            }
            catch (Exception ex)
            {
                // Any exception while reading is logged and the partly filled object is returned
                // instead of being passed to the caller.
                UcfContext.LogError(ex.ToString());
                return quoteData;
            }
        }


        /// <summary>
        /// 从群中获取行情对象列表
        /// </summary>
        /// <param name="group">包含行情信息的群</param>
        /// <returns>行情对象列表</returns>
        private static List<SpotData> SpotListFromGroup(IGroup group)
        {
            if (group == null || group.RecordCount == 0)
                return new List<SpotData>();

            List<SpotData> spotDataList = new List<SpotData>();

            for (int i = 0; i < group.RecordCount; i++)
            {
                spotDataList.Add(SpotDataFromRecord(group.GetRecord(i)));
            }
            return spotDataList;
        }

        /// <summary>
        /// Decodes the raw bytes as UTF-8 over the whole array; used for product, market and
        /// quote-type names.
        /// </summary>
        public static string ChangeEncoding(byte[] stockName)
        {
            // Invalid UTF-8 sequences become replacement characters rather than throwing.
            return System.Text.Encoding.UTF8.GetString(stockName, 0, stockName.Length);
        }


        #endregion

        #region 拼音匹配
        /// <summary>
        /// 获取goodleinfo
        /// </summary>
        public static void Querey()
        {
            // The two column names are paired by position with the two values in param when the T2
            // request is built.
            List<string> columns = new List<string> { "trade_user_id", "goods_mode" };
            List<object> param = new List<object> { COM.Model.GlobalData.UserId, "10" };


            IT2ESBMessage msg = null;
            try
            {  // 构建 报文对象 并赋值  系统编号和调用接口ID
                // Builds a T2 message for function 305680 with system number 2; the answer arrives
                // later on CallbackGoodinfo.
                msg = UcfContext.T2.GetT2Esbmsg(305680, -1, -1, -1, -1);
                msg.SystemNo = 2;

                // Asynchronous: the method returns before the data table arrives, and the message
                // is released in the finally block right after sending.
                UcfContext.T2.AsyncGetDataTable(msg, new OnReceivedDataTableDelegate(CallbackGoodinfo), columns, param);
            }
            catch (T2Exception e)
            { UcfContext.LogError(e.ToString()); 
            }
            catch (Exception e)
            { UcfContext.LogError(e.ToString()); }
            finally
            { UcfContext.T2.ReleaseT2Esbmsg(msg); }
        }

        /// <summary>
        /// Raised once goods info has arrived; its return value is stored in GlobalData.IsGetInfo.
        /// </summary>
        public static event Func<DataTable, bool> OninitComplete;

        /// <summary>
        /// Fills pairCodeName from the goods table; a null table ends the call before any entry is
        /// added or OninitComplete is raised.
        /// </summary>
        private static void CallbackGoodinfo(IT2ESBMessage esbmsg, DataTable dataTable)
        {
            if (dataTable == null)
                return;
            foreach (DataRow rows in dataTable.Rows)
            {
                string pycode = rows["goods_code"].ToString();
                string pyname = rows["goods_name"].ToString();
                // Only names of 21 characters or more are stored; shorter names are left to the
                // server-supplied name in SynGetSortGroup.
                if (pyname.Length >= 21)
                {
                    // The tree is keyed by goods_code, compared with string.CompareTo, which is
                    // culture-sensitive.
                    pairCodeName.Add(pycode, pyname);
                }
            }

            // With no subscriber, GlobalData.IsGetInfo is left unchanged.
            if (OninitComplete != null)
                COM.Model.GlobalData.IsGetInfo = OninitComplete(dataTable);
        }

        /// <summary>
        /// 拼音匹配使用
        /// </summary>
        public static LeftLeaningRedBlackTree<string, string> pairCodeName = new LeftLeaningRedBlackTree<string, string>((a, b) => a.CompareTo(b));
        #endregion

        #region 行情搜索

        //获取品种 自选股

        /// <summary>
        /// 通过类型获取证券代码
        /// </summary>
        /// <param name="formatedMic">交易所代码</param>
        /// <param name="prodGrp">品种群</param>
        /// <param name="sortFieldName">排序字段</param>
        /// <param name="sortType">排序方式</param>
        /// <returns>返回根据排序字段排序的证券代码列表</returns>
        public static List<StockBase> SynGetSortGroup(string formatedMic, List<StockBase> prodGrp, string sortFieldName, int sortType)
        {
            // formatedMic is used as the dictionary key directly, with no FormatMicString call, so
            // callers must pass an already formatted market code.
            ISession session = eventDic[formatedMic].Session; //获取市场相对应的session
            IHsCommMessage requestHsCommMessage = session.CreateMessage(3, 5001, 0);
            // A null prodGrp sends no 20070 group and no count, so the server decides which codes
            // to return for the market.
            if (prodGrp != null)
            {
                IGroup prodGroup = requestHsCommMessage.SetGroup(20070);
                foreach (StockBase stockBaseItem in prodGrp)
                {
                    IRecord prodRecord = prodGroup.AddRecord();
                    prodRecord.GetItem(48).SetString(stockBaseItem.ProdCode);
                    prodRecord.GetItem(167).SetString(stockBaseItem.HqTypeCode);
                }
            }
            // Exactly one market record is always added, carrying the same formatted code.
            IGroup marketGroup = requestHsCommMessage.SetGroup(20071);
            IRecord marketRecord = marketGroup.AddRecord();
            marketRecord.GetItem(167).SetString(formatedMic);
            // An empty sortFieldName leaves item 20066 unset and the server's default order
            // applies.
            if (!string.IsNullOrEmpty(sortFieldName))
                requestHsCommMessage.GetItem(20066).SetString(sortFieldName);
            requestHsCommMessage.GetItem(50002).SetInt32(0);
            // The count asked for equals the number of codes sent, so the server is asked to
            // return all of them sorted.
            if (prodGrp != null)
                requestHsCommMessage.GetItem(20047).SetInt32((uint)prodGrp.Count);
            // sortType is cast to a byte, so values above 255 wrap around.
            requestHsCommMessage.GetItem(102).SetInt8((byte)sortType);
            
            // Blocks for up to 10 seconds; the answer's 20070 group holds the codes in sorted
            // order.
            IHsCommMessage answerHsCommMessage = session.SyncCall(requestHsCommMessage, 10000); //同步请求
            IGroup sortedGroup = answerHsCommMessage.GetGroup(20070);
            List<StockBase> prodCodeGrp = new List<StockBase>();
            if (sortedGroup != null)
            {
                IRecord sortedRecord = null;
                for (int i = 0; i < sortedGroup.RecordCount; i++)
                {
                    StockBase stockBase = new StockBase();
                    sortedRecord = sortedGroup.GetRecord(i);
                    stockBase.ProdCode = sortedRecord.GetItem(48).GetString(0);
                    stockBase.HqTypeCode = sortedRecord.GetItem(167).GetString(0);
                    // A name from the goods table loaded by Querey takes precedence; only codes
                    // missing from pairCodeName get the server's item 55 name.
                    string pyname = pairCodeName.GetValue(stockBase.ProdCode);
                    if (pyname == null)
                    pyname = sortedRecord.GetItem(55).GetString(0);
                    stockBase.ProdName = pyname;
                    prodCodeGrp.Add(stockBase);
                }
            }
            requestHsCommMessage.Dispose();
            answerHsCommMessage.Dispose();
            requestHsCommMessage = null;
            answerHsCommMessage = null;
            return prodCodeGrp;
        }
        #endregion

        #region 实时行情请求与回调

        /// <summary>
        /// 添加行情订阅列表
        /// </summary>
        public static void AddSpotSubList(IEnumerable<SpotSecu> listSpotSecu, Action<SpotData> callBackFunc)
        {
            // The grouping query is not run here; it is enumerated inside the task, so
            // listSpotSecu is read on the worker thread and changes made to it before then are
            // seen.
            var spotGroup = from spotSecuItem in listSpotSecu
                            group spotSecuItem by spotSecuItem.MarketMic into sgroup
                            select sgroup;

                        // Runs on a thread-pool thread and returns immediately; exceptions thrown
                        // inside the task are not seen by the caller.
                        Task.Factory.StartNew(() =>
                            {
                                foreach (var item in spotGroup)
                                {
                                    AsyncAddSubRequest(item.Key, item.ToList(), callBackFunc);
                                }
                            });
        }

        /// <summary>
        /// 取消行情订阅列表
        /// </summary>
        public static void OverSpotSubList(IEnumerable<SpotSecu> listSpotSecu, Action<SpotData> callBackFunc)
        {
            // Same deferred grouping as AddSpotSubList; each market group is handled by
            // AsyncOverSubRequest on the worker thread.
            var spotGroup = from spotSecuItem in listSpotSecu
                            group spotSecuItem by spotSecuItem.MarketMic into sgroup
                            select sgroup;
                        // Fire and forget, like the other subscription entry points.
                        Task.Factory.StartNew(() =>
                        {
                            foreach (var item in spotGroup)
                            {
                                AsyncOverSubRequest(item.Key, item.ToList(), callBackFunc);
                            }
                        });
        }
        /// <summary>
        /// 删除行情订阅列表
        /// </summary>
        public static void CancelSpotSubList(IEnumerable<SpotSecu> listSpotSecu, Action<SpotData> callBackFunc)
        {

            // Removal works code by code, without batching per market, since each code may keep
            // other callbacks.
            var spotGroup = from spotSecuItem in listSpotSecu
                            group spotSecuItem by spotSecuItem.MarketMic into sgroup
                            select sgroup;

                        // Each code's removal can send its own cancel request through
                        // DelSpotSubDic.
                        Task.Factory.StartNew(() =>
                        {
                            foreach (var item in spotGroup)
                            {
                                foreach (var subitem in item)
                                {
                                    // Removes only this callback; a code stays subscribed while
                                    // other callbacks remain on it.
                                    DelSpotSubDic(subitem,  callBackFunc);
                                } 
                            }
                        });
        }
        /// <summary>
        /// 发送异步行情新增请求
        /// </summary>
        /// <param name="mic">市场码</param>
        /// <param name="spotList">订阅证券列表</param>
        /// <param name="callBackFunc">回调函数</param>
        private static void AsyncAddSubRequest(string mic, IEnumerable<SpotSecu> spotList, Action<SpotData> callBackFunc)
        {
            // Adds a subscription per code: codes already in Subscribe only get the callback
            // merged locally, new codes are added to one 4001 request. Example: Subscribe holds A,
            // request A and B, so A's callback is merged and only B is sent.
            string formatedMic = H5CommonData.FormatMicString(mic);
            MarketMessageHandler handleritem = eventDic[formatedMic];
            // The lock on the Subscribe dictionary serialises this with DropL2SubToL1 and
            // AsyncOverSubRequest for the same market.
            lock (handleritem.Subscribe)
            {
                ISession session = handleritem.Session;
                //构建新消息	
                IHsCommMessage requestHsCommMessage = session.CreateMessage(3, 4001, 0);

                // The formatted market code in header item 7 lets session_OnReceivedEvent route
                // the pushes straight to this handler.
                byte[] formatMicData = Encoding.ASCII.GetBytes(formatedMic);//格式化后的mic

                // Header item 7 is set only on subscription requests; synchronous queries leave it
                // empty.
                requestHsCommMessage.GetHead().GetItem(7).SetRawData(formatMicData, 0);
                requestHsCommMessage.GetItem(13).SetInt32(1); //设置开关量

                IGroup spotCodeGroup = requestHsCommMessage.SetGroup(20030);


                // A code appearing twice in spotList is sent once: the first occurrence adds it to
                // Subscribe and the second only merges the callback.
                foreach (SpotSecu item in spotList)
                {
                    // Already subscribed on the server, so no network request is needed;
                    // AddSpotSubDic only adds the callback if it is not already there.
                    if (handleritem.Subscribe.ContainsKey(item.SecuCode))
                    {
                        AddSpotSubDic(item, callBackFunc);
                    }
                    else
                    {
                        // Only codes not yet in Subscribe get a record, so the server is not asked
                        // twice for the same code.
                        IRecord spotRecord = spotCodeGroup.AddRecord();
                        spotRecord.GetItem(48).SetString(item.SecuCode);
                        spotRecord.GetItem(167).SetString(mic);
                        // TryAdd stores the callback as the code's only handler; it cannot fail
                        // here because the key was just checked under the lock.
                        handleritem.Subscribe.TryAdd(item.SecuCode, callBackFunc);//DELEGATE
                    }
                }

                // With every code already subscribed the request stays empty and is not sent.
                if (spotCodeGroup.RecordCount > 0)
                    session.AsyncSend(requestHsCommMessage);

                requestHsCommMessage.Dispose();
            }
        }





        /// <summary>
        /// 发送异步行情取消订阅请求
        /// </summary>
        /// <param name="mic">市场码</param>
        /// <param name="spotList">订阅品种列表</param>
        /// <param name="callBackFunc">回调函数</param>
        private static void AsyncOverSubRequest(string mic, IEnumerable<SpotSecu> spotList, Action<SpotData> callBackFunc)
        {
            // Moves a callback's subscriptions onto this market: codes already present go through
            // OverSpotSubDic, new codes first drop the callback from all other markets and are
            // then subscribed here; any exception is logged, not thrown.
            try {
            string formatedMic = H5CommonData.FormatMicString(mic);
            MarketMessageHandler handleritem = eventDic[formatedMic];
            lock (handleritem.Subscribe)
            {
                ISession session = handleritem.Session;
                //构建新消息	
                IHsCommMessage requestHsCommMessage = session.CreateMessage(3, 4001, 0);

                byte[] formatMicData = Encoding.ASCII.GetBytes(formatedMic);//格式化后的mic

                requestHsCommMessage.GetHead().GetItem(7).SetRawData(formatMicData, 0);
                requestHsCommMessage.GetItem(13).SetInt32(1); //设置开关量

                IGroup spotCodeGroup = requestHsCommMessage.SetGroup(20030);

                // Runs under the lock on this market's Subscribe dictionary; TryRemoveSubscribe
                // called below locks only other markets' dictionaries because it skips
                // formatedMic.
                foreach (SpotSecu item in spotList)
                {
                    if (handleritem.Subscribe.ContainsKey(item.SecuCode))
                    {
                        // The code already has a server subscription; OverSpotSubDic merges the
                        // callback here and removes it from other markets.
                        OverSpotSubDic(item, callBackFunc);
                    }
                    else
                    {
                        // Called once per new code, though it only needs to run once per callback;
                        // later calls find nothing left to remove.
                        TryRemoveSubscribe(callBackFunc, formatedMic);
                        IRecord spotRecord = spotCodeGroup.AddRecord();
                        spotRecord.GetItem(48).SetString(item.SecuCode);
                        spotRecord.GetItem(167).SetString(mic);
                        // The new code starts with this callback as its only handler.
                        handleritem.Subscribe.TryAdd(item.SecuCode, callBackFunc);//DELEGATE
                    }
                }

                if (spotCodeGroup.RecordCount > 0)
                    session.AsyncSend(requestHsCommMessage);

                requestHsCommMessage.Dispose();
            }
                    
            }catch(Exception ex)
            {
                UcfContext.LogError(ex.ToString());
            }
        }
        /// <summary>
        /// 发送异步行情取消订阅请求
        /// </summary>
        /// <param name="mic">市场码</param>
        /// <param name="spotList">订阅品种列表</param>
        private static void AsyncCancelSubRequest(string mic, IEnumerable<SpotSecu> spotList)
        {
            // An empty list returns before any dictionary lookup or request.
            if (spotList.Count() == 0)
                return;

            string formatedMic = H5CommonData.FormatMicString(mic);
            MarketMessageHandler handleritem = eventDic[formatedMic];

            //线程段
            lock (handleritem)
            {
                // Locks the handler object, not its Subscribe dictionary, so this can run while
                // the caller holds the Subscribe lock, as TryRemoveSubscribe and DelSpotSubDic do.
                ISession session = handleritem.Session;
                //构建新消息	
                IHsCommMessage requestHsCommMessage = session.CreateMessage(3, 4001, 0);
                // Item 13 set to 2 distinguishes this 4001 request from the subscription requests
                // that set it to 1.
                requestHsCommMessage.GetItem(13).SetInt32(2); //设置开关量

                IGroup spotCodeGroup = requestHsCommMessage.SetGroup(20030);
                foreach (SpotSecu item in spotList)
                {
                    IRecord spotRecord = spotCodeGroup.AddRecord();
                    spotRecord.GetItem(48).SetString(item.SecuCode);
                    spotRecord.GetItem(167).SetString(mic);
                }

                // Sent even if the server never had the code; every code in spotList is included.
                session.AsyncSend(requestHsCommMessage);

                requestHsCommMessage.Dispose();
            }
        }

        /// <summary>
        /// 添加行情订阅列表，可调用传入代理函数
        /// </summary>
        /// <param name="spotSecu">品种对象</param>
        private static void AddSpotSubDic(SpotSecu spotSecu, Action<SpotData> callBackFunc)
        {
            // Adds the callback to a code's handler chain without duplicating it; a missing key
            // simply stores the callback as the only handler.
            string formatedMic = H5CommonData.FormatMicString(spotSecu.MarketMic);
            ConcurrentDictionary<string, Action<SpotData>> subList = eventDic[formatedMic].Subscribe;
            // Checked and added without the Subscribe lock here, relying on the callers that hold
            // it.
            if (!subList.ContainsKey(spotSecu.SecuCode))
            {
                subList.TryAdd(spotSecu.SecuCode, callBackFunc);//DELEGATE
                return;
            }

            Action<SpotData> handler;
            // If the key vanished between the check and this read, the else branch re-adds it with
            // this callback.
            if (subList.TryGetValue(spotSecu.SecuCode, out handler))
            {
                // A null handler or an empty invocation list means the entry exists but carries no
                // callback, so it is replaced by this one alone.
                Delegate[] delArry = handler == null ? null : handler.GetInvocationList();
                if (delArry == null || delArry.Length == 0)
                {
                    subList.TryRemove(spotSecu.SecuCode, out handler); 
                    subList.TryAdd(spotSecu.SecuCode, callBackFunc); //DELEGATE
                }
                else
                {
                    // Compares each delegate in the chain by target and method; a callback already
                    // present is not added a second time.
                    bool isExist = false;
                    foreach (Delegate vitem in delArry)
                    {
                        // Delegate.Equals already compares target and method, so the Method check
                        // repeats that condition.
                        if (vitem.Equals(callBackFunc) && vitem.Method == callBackFunc.Method)
                        { 
                            isExist = true;
                            break;
                        }
                    }
                    // Combining with += makes the delegate call every registered callback in order
                    // when a snapshot is raised; with chain [f] and callBackFunc g the result is
                    // [f, g].
                    if(!isExist)
                        subList[spotSecu.SecuCode] += callBackFunc;
                }
            }
            else
            {
                subList.TryRemove(spotSecu.SecuCode, out handler);
                subList.TryAdd(spotSecu.SecuCode, callBackFunc);//DELEGATE
            }
        }

        /// <summary>
        /// 异步取消订阅列表，可调用传入代理函数
        /// </summary>
        /// <param name="spotSecu">品种对象</param>
        private static void OverSpotSubDic(SpotSecu spotSecu, Action<SpotData> callBackFunc)
        {
            // Keeps the callback on this code in this market, then removes it from every other
            // market.
            string formatedMic = H5CommonData.FormatMicString(spotSecu.MarketMic);

            // Merging first means the callback is never without a subscription while the other
            // markets are cleared.
            AddSpotSubDic(spotSecu, callBackFunc);

            // Codes in other markets that lose their last callback get a cancel request and are
            // removed from their dictionaries.
            TryRemoveSubscribe(callBackFunc, formatedMic);//处理mic重复订阅 
        }

        /// <summary>
        /// 删除行情订阅列表，可调用传入代理函数
        /// </summary>
        /// <param name="spotSecu"></param>
        /// <param name="callBackFunc"></param>
        private static void DelSpotSubDic(SpotSecu spotSecu, Action<SpotData> callBackFunc)
        {
            // Removes one callback from one code and cancels the server subscription when the code
            // has no callback left.
            string formatedMic = H5CommonData.FormatMicString(spotSecu.MarketMic);
            ConcurrentDictionary<string, Action<SpotData>> subList = eventDic[formatedMic].Subscribe;
            string key = spotSecu.SecuCode;
            // A code with no entry is ignored; nothing is sent to the server.
            if (subList.ContainsKey(key))
            {
                // An entry that already carries no callback is cancelled and removed straight
                // away.
                if (subList[key] == null || subList[key].GetInvocationList() == null || subList[key].GetInvocationList().Length == 0)
                {
                    AsyncCancelSubRequest(formatedMic, new List<SpotSecu> { spotSecu });
                    Action<SpotData> handler;
                    subList.TryRemove(key, out handler);
                }
                else if (subList[key].GetInvocationList().Length != 0)
                { 
                    // Removing a delegate that is not in the chain leaves it unchanged; removing
                    // the last one leaves null. Example: chain [f, g] minus f leaves [g], and
                    // minus g then leaves null.
                    subList[key] -= callBackFunc;
                    // Only when nothing is left is the 4001 cancel sent and the key removed, so
                    // codes shared by several callbacks stay subscribed.
                    if (subList[key] == null || subList[key].GetInvocationList() == null || subList[key].GetInvocationList().Length == 0)
                    {
                        AsyncCancelSubRequest(formatedMic, new List<SpotSecu> { spotSecu });
                        Action<SpotData> handler;
                        subList.TryRemove(key, out handler);
                    }
                }
            }
        }


        /// <summary>
        /// 异步处理订阅的行情回调， mic参数保证传入mic的callback不处理
        /// </summary>
        public static void TryRemoveSubscribe(Action<SpotData> callBackFunc, string exceptMic = "")
        {

            // Removes a callback from every market except exceptMic and cancels codes left with no
            // callback; exceptions are rethrown to the caller.
            try
            {
                // A snapshot of the market codes, so changes to eventDic during the loop do not
                // affect which markets are visited.
                List<string> handlerKeyCol = eventDic.Keys.ToList();// 市场码-依次判断订阅市场字段
                // exceptMic must match a dictionary key exactly to be skipped; an empty value
                // visits every market.
                if (!string.IsNullOrEmpty(exceptMic))
                    handlerKeyCol.Remove(exceptMic);
                List<string> skey = null;
                foreach (string mHandlerKey in handlerKeyCol)
                {
                    skey = new List<string>();
                    MarketMessageHandler marketMessageHandlerItem = eventDic[mHandlerKey];
                    ConcurrentDictionary<string, Action<SpotData>> subList = marketMessageHandlerItem.Subscribe;
                    // Locks each market's Subscribe dictionary in turn, the same lock the
                    // subscription requests take.
                    lock (subList)
                    {
                        // First pass only collects matching keys; the second pass changes the
                        // entries, so the enumeration is finished before values are replaced or
                        // keys removed.
                        foreach (KeyValuePair<string, Action<SpotData>> action in subList)
                        {
                            foreach (Delegate vitem in subList[action.Key].GetInvocationList())
                            {
                                if (vitem.Equals(callBackFunc) && vitem.Method == callBackFunc.Method)
                                {
                                    skey.Add(action.Key);
                                    break;
                                }
                            }
                        }
                        // Each collected code loses this callback; codes that still have other
                        // callbacks keep their server subscription.
                        foreach (string keyItem in skey)
                        {
                            // The indexer read and write are separate steps, so the new chain is
                            // written back as a whole value.
                            subList[keyItem] -= callBackFunc;
                            if (subList[keyItem] == null || subList[keyItem].GetInvocationList() == null || subList[keyItem].GetInvocationList().Length == 0)
                            {
                                // A SpotSecu is built from the code and the market key just to
                                // carry the code into the cancel request.
                                AsyncCancelSubRequest(mHandlerKey, new SpotSecu[] { new SpotSecu(keyItem, mHandlerKey) });
                                Action<SpotData> handler;
                                subList.TryRemove(keyItem, out handler);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        #endregion

        #region 市场信息请求与回调

        public static List<MarketInfo> GetMarketInfos(IList<string> micGroup) //string[]
        {
            // Requests each market's info one by one, in the order given.
            List<MarketInfo> marketInfoCol = new List<MarketInfo>();

            foreach (string micItem in micGroup)
                marketInfoCol.Add(GetMarketInfoByMic(micItem));

            // Replaces the whole list rather than merging, so markets left out of micGroup lose
            // their price scale for every later conversion.
            allMarketGroup = marketInfoCol;
            return marketInfoCol;
        }



        #endregion

        #region 文件获取
        /// <summary>
        /// 获取消息文件
        /// </summary>
        /// <param name="mic"></param>
        /// <param name="fileType"></param>
        /// <param name="reqFileName"></param>
        /// <param name="length"></param>
        /// <param name="crc"></param>
        /// <param name="timeOut"></param>
        /// <param name="codeType"></param>
        /// <returns></returns>
        public static MsgFile GetMsgFile(string mic, uint fileType, string reqFileName, uint length, uint crc, int timeOut = 5000, string codeType = "gbk")
        {
            // mic is used as the key directly without formatting, so it must equal the configured
            // market code.
            ISession session = eventDic[mic].Session;
            MsgFile msgFile = new MsgFile();
            IHsCommMessage requestHsCommMessage = session.CreateMessage(3, 2001, 0); //请求包
            requestHsCommMessage.GetItem(20011).SetInt32(fileType);
            // The file name is encoded with codeType, by default gbk, which the static
            // constructor's provider makes available.
            byte[] filename = System.Text.Encoding.GetEncoding(codeType).GetBytes(reqFileName);
            requestHsCommMessage.GetItem(16001).SetRawData(filename, 0);
            requestHsCommMessage.GetItem(20013).SetInt32(length);
            requestHsCommMessage.GetItem(20015).SetInt32(crc);
            IHsCommMessage answerHsCommMessage = session.SyncCall(requestHsCommMessage, timeOut); //同步请求
            // A null answer or a non-zero return code gives ErrorNo -1 and no other fields.
            if (!CheckSDK(answerHsCommMessage))
            {
                msgFile.ErrorNo = -1;
                return msgFile;
            }
            try
            {
                // ErrorNo from item 20016 is the server's own result; callers should check it
                // along with FileLength before using OriginalData.
                msgFile.ErrorNo = (int)answerHsCommMessage.GetItem(20016).GetInt32(0);
                msgFile.FileType = (int)fileType;
                byte[] filenames = answerHsCommMessage.GetItem(16001).GetRawData(0);
                msgFile.FileName = System.Text.Encoding.GetEncoding(codeType).GetString(filenames);
                msgFile.FileLength = (int)answerHsCommMessage.GetItem(20013).GetInt32(0);
                msgFile.FileOffSet = (long)answerHsCommMessage.GetItem(20012).GetInt64(0);
                msgFile.CRC = (int)answerHsCommMessage.GetItem(20015).GetInt32(0);
                msgFile.OriginalData = answerHsCommMessage.GetItem(96).GetRawData(0);

                requestHsCommMessage.Dispose();
                answerHsCommMessage.Dispose();
            }
            catch
            {
                requestHsCommMessage.Dispose();
                answerHsCommMessage.Dispose();
            }
            return msgFile;
        }

        /// <summary>
        /// 获取营业部文件
        /// </summary>
        /// <param name="fileType"></param>
        /// <param name="reqFileName"></param>
        /// <param name="length"></param>
        /// <param name="crc"></param>
        /// <returns></returns>
        public static string GetLicenseNoFile(uint fileType, string reqFileName, uint length, uint crc)
        {
            // Without a logged-in L1 session there is nowhere to send the request, so an empty
            // string is returned.
            if (connectSession == null)
            {
                return "";
            }
            // Uses whichever session last completed Session_OnStartEvent, not a market-specific
            // handler.
            ISession session = connectSession.Session;
            IHsCommMessage requestHsCommMessage = session.CreateMessage(3, 2001, 0);
            requestHsCommMessage.GetItem(20011).SetInt32(fileType);
            byte[] filename = System.Text.Encoding.GetEncoding("gbk").GetBytes(reqFileName);
            requestHsCommMessage.GetItem(16001).SetRawData(filename, 0);
            requestHsCommMessage.GetItem(20013).SetInt32(length);
            IHsCommMessage answerHsCommMessage = null;
            try
            {
                // Waits up to 5 seconds; a timeout or SDK exception is caught below and also gives
                // an empty string.
                answerHsCommMessage = session.SyncCall(requestHsCommMessage, 5000);
                if (!CheckSDK(answerHsCommMessage))
                {
                    if (requestHsCommMessage != null) requestHsCommMessage.Dispose();
                    if (answerHsCommMessage != null) answerHsCommMessage.Dispose();
                    return "";
                }
            }
            catch
            {
                if (requestHsCommMessage != null) requestHsCommMessage.Dispose();
                if (answerHsCommMessage != null) answerHsCommMessage.Dispose();
                return "";
            }
            byte[] file = answerHsCommMessage.GetItem(96).GetRawData(0);
            requestHsCommMessage.Dispose();
            answerHsCommMessage.Dispose();
            // An empty payload returns an empty string, the same value as every failure path, so
            // callers cannot tell them apart.
            if (file.Length == 0)
            {
                return "";
            }
            else
            {
                // The payload is decoded as gbk text.
                return System.Text.Encoding.GetEncoding("gbk").GetString(file);
            }
        }
        #endregion

        #region 获取服务器信息
        /// <summary>
        /// 检查RES是否出问题
        /// </summary>
        /// <param name="responseHsCommMessage"></param>
        /// <returns></returns>
        public static bool CheckSDK(IHsCommMessage responseHsCommMessage)
        {

            // Treats a response as good only when it exists and header item 19 is 0; an
            // H5SessionException while reading counts as failure, other exceptions reach the
            // caller.
            try
            {
                // SyncCall results are checked for null here because a timed-out call may return
                // no message.
                if (null == responseHsCommMessage)
                {
                    return false;
                }
                
                // Header item 19 carries the return code; any non-zero value is treated as an
                // error.
                uint returnCode = responseHsCommMessage.GetHead().GetItem(19).GetInt32(0);//GetReturnCode
                if (returnCode != 0)
                {
                    return false;
                }
                return true;
            }
            catch (H5SessionException)
            {
                // Only H5SessionException is converted to false.
                return false;
            }
        }

        /// <summary>
        /// 同步获取服务器信息
        /// </summary>
        /// <param name="ip">服务器IP</param>
        /// <param name="port">服务器端口</param>
        /// <param name="timeOut">超时时间</param>
        /// <returns>服务器信息</returns>
        public static ServerInfo GetServerInfo(String ip, String port, int timeOut)
        {
            ServerInfo serverInfo = null;
            // Finds the market handler whose active session is connected to this ip and port; the
            // port is compared as text, so "8080" matches but "08080" does not.
            MarketMessageHandler handleritem = GetHandlerByIPPort(ip, port);

            if (handleritem != null)
            {
                ISession session = handleritem.Session;
                // Function 1004 is also the id of the server-info push handled in
                // session_OnReceivedEvent; both answers are read by ServerInfoFromRecord.
                IHsCommMessage requestHsCommMessage = session.CreateMessage(3, 1004, 0);
                IHsCommMessage responseHsCommMessage = session.SyncCall(requestHsCommMessage, timeOut);
                // Returns null when no handler matches; otherwise the server info is built from
                // the answer body.
                serverInfo = ServerInfoFromRecord(responseHsCommMessage.GetBody());
                responseHsCommMessage.Dispose();
                requestHsCommMessage.Dispose();
                requestHsCommMessage = null;
            }
            return serverInfo;
        }




        #endregion

        #region 智慧键提示
        public static List<SpotSecu> GetKeybordWizard(String prodCode, Int32 maxValue, List<string> micList)
        {
            List<SpotSecu> spotSecu = new List<SpotSecu>();

            // Results are concatenated market by market in micList order; each market is queried
            // separately.
            foreach (string micItem in micList)
            {
                spotSecu.AddRange(GetKeybordWizard(prodCode, maxValue, micItem));
            }
            return spotSecu;
        }

        public static List<SpotSecu> GetKeybordWizard(String prodCode, Int32 maxValue, string mic)
        {
            List<SpotSecu> mSpotSecu = new List<SpotSecu>();
            string formatedMic = H5CommonData.FormatMicString(mic);
            // The indexer throws KeyNotFoundException for an unknown market, so an unconfigured
            // mic ends in an exception rather than an empty list.
            MarketMessageHandler handleritem = eventDic[formatedMic];
            if (handleritem != null)
            {
                ISession session = handleritem.Session;
                // Function 3002 takes the typed text in item 48 and the result limit in item
                // 20062; Convert.ToUInt32 throws for a negative maxValue.
                IHsCommMessage requestHsCommMessage = session.CreateMessage(3, 3002, 0);
                requestHsCommMessage.GetItem(48).SetString(prodCode);
                requestHsCommMessage.GetItem(20062).SetInt32(Convert.ToUInt32(maxValue));
                IGroup hQGroup = requestHsCommMessage.SetGroup(20022);
                IRecord hQRecord = hQGroup.AddRecord();
                hQRecord.GetItem(167).SetString(mic);
                IHsCommMessage responseHsCommMessage = session.SyncCall(requestHsCommMessage, 10000);
                IGroup spotGroup = responseHsCommMessage.GetBody().GetGroup(20030);

                if (spotGroup != null)
                {
                    string secuCode;
                    IRecord spotRecord = null;
                    for (int i = 0; i < spotGroup.RecordCount; i++)
                    {
                        spotRecord = spotGroup.GetRecord(i);
                        if (spotRecord != null)
                        {
                            secuCode = spotRecord.GetItem(48).GetString(0);
                            // Each match records the formatted market code, unlike
                            // GetMarketDataList which uses the code from the answer body.
                            mSpotSecu.Add(new SpotSecu(secuCode, formatedMic)
                                {
                                    SecuCode = secuCode,
                                    ProdName = spotRecord.GetItem(55).GetString(0),
                                    HqTypeCode = spotRecord.GetItem(167).GetString(0),
                                    SpecialMarker = (long)spotRecord.GetItem(20100).GetInt64(0)
                                });
                        }
                    }
                }
                responseHsCommMessage.Dispose();
                requestHsCommMessage.Dispose();

                responseHsCommMessage = null;
                requestHsCommMessage = null;
            }

            return mSpotSecu;
        }
        #endregion

        #region 扩展
        /// <summary>
        /// 创建请求包
        /// </summary>
        /// <param name="businessId"></param>
        /// <param name="functionId"></param>
        /// <param name="packetType"></param>
        /// <param name="mic"></param>
        /// <returns></returns>
        public static IHsCommMessage CreateRequest(int businessId, int functionId, int packetType, string mic)
        {
            // Returns null for an unknown market instead of throwing, unlike most methods here.
            string formatedMic = H5CommonData.FormatMicString(mic);
            if (eventDic.ContainsKey(formatedMic))
                return eventDic[formatedMic].Session.CreateMessage(businessId, functionId, packetType);
            else
                return null;
        }
        public static IHsCommMessage CreateRequest(int businessId, int functionId, int packetType, string ip, string port)
        {
            // Matches the configured H5Session's current Ip and Port, which for the first session
            // are rewritten by the speed test and by reconnects.
            H5Session hsession = GetH5SessionByIpPort(ip, port);
            if (hsession != null && hsession.Session != null)
                return hsession.Session.CreateMessage(businessId, functionId, packetType);

            return null;
        }

        /// <summary>
        /// 同步请求调用
        /// </summary>
        /// <param name="request"></param>
        /// <param name="mic"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public static IHsCommMessage SynGetResponse(IHsCommMessage request, string mic, int timeout)
        {
            string formatedMic = H5CommonData.FormatMicString(mic);
            // Sends on the market's current Session; null means the market is unknown, not that
            // the call timed out.
            if (eventDic.ContainsKey(formatedMic))
                return eventDic[formatedMic].Session.SyncCall(request, timeout); //同步请求

            return null;
        }

        public static IHsCommMessage SynGetResponse(IHsCommMessage request, string ip, string port, int timeout)
        {
            // Null when no configured session has this ip and port or its SDK session has not been
            // created yet.
            H5Session hsession = GetH5SessionByIpPort(ip, port);
            if (hsession != null && hsession.Session != null)
                return hsession.Session.SyncCall(request, timeout); //同步请求

            return null;
        }
        #endregion

        #region 同步市场信息请求方法
        /// <summary>
        /// 获取单个市场信息
        /// </summary>
        /// <param name="mic">市场码</param>
        /// <returns>市场信息对象</returns>
        private static MarketInfo GetMarketInfoByMic(string mic)
        {
            MarketInfo marketInfo = new MarketInfo();
            // Called with market codes as given; the key must match the configured code exactly.
            MarketMessageHandler handleritem = eventDic[mic];
            ISession session = handleritem.Session;
            // Locks the handler, the same lock used by the tick queries and trade subscriptions,
            // so they do not overlap on this market.
            lock (handleritem)
            {
                IHsCommMessage requestHsCommMessage = session.CreateMessage(3, 2002, 0);
                IGroup requestGroup = requestHsCommMessage.SetGroup(30065);
                IRecord requestRecord = requestGroup.AddRecord();
                // Item 20018 in the request group carries the market code being asked about.
                requestRecord.GetItem(20018).SetString(mic);
                IHsCommMessage answerHsCommMessage = session.SyncCall(requestHsCommMessage, 10000); //同步请求
                IGroup groupQuotationInfo = answerHsCommMessage.GetGroup(30065);
                if (groupQuotationInfo != null)
                {
                    // Only the first record is read; a missing group returns a new, empty
                    // MarketInfo.
                    marketInfo = MarketInfoFromRecord(groupQuotationInfo.GetRecord(0));
                }
                requestHsCommMessage.Dispose();
                answerHsCommMessage.Dispose();
            }
            return marketInfo;
        }

        private static MarketMessageHandler GetHandlerByIPPort(string ip, string port)
        {
            // Compares against each handler's active Session; after a downgrade the L1 session's
            // address is what matches.
            return eventDic.Values.FirstOrDefault(x => x.Session != null && x.Session.PeerIP == ip && x.Session.PeerPort.ToString() == port);
        }

        private static H5Session GetH5SessionByIpPort(string ip, string port)
        {
            // First match wins; the port is compared in text form.
            return H5SessionList.FirstOrDefault(x => x.Ip == ip && x.Port.ToString() == port);
        }
        #endregion

        /// <summary>
        /// 从Record中获取市场信息
        /// </summary>
        /// <param name="record">市场信息记录</param>
        /// <returns>市场信息对象</returns>
        private static MarketInfo MarketInfoFromRecord(IRecord record)
        {
            // Any exception while reading ends the parsing and returns what was read so far.
            MarketInfo marketInfo = new MarketInfo();
            try
            {
                marketInfo.FinanceMic = record.GetItem(20018).GetString(0);
                marketInfo.FinanceName = ChangeEncoding(record.GetItem(20019).GetRawData(0));
                marketInfo.MarketDate = Convert.ToInt32(record.GetItem(230).GetInt32(0));
                // Dates and times are copied as the raw integers sent by the server.
                marketInfo.InitDate = Convert.ToInt32(record.GetItem(75).GetInt32(0)); //可以不转
                marketInfo.TimeZone = Convert.ToInt32(record.GetItem(20020).GetInt32(0));
                marketInfo.TimeZoneCode = record.GetItem(128).GetString(0);
                // Read as an 8-bit item and widened to int.
                marketInfo.DSTFlag = Convert.ToInt32(record.GetItem(20021).GetInt8(0));

                IGroup hQGroup = record.GetGroup(20022);
                marketInfo.HQTypeGroup = new List<HQType>();
                if (hQGroup != null)
                {
                    IRecord hQRecord = null;
                    HQType hQType = null;
                    for (int i = 0; i < hQGroup.RecordCount; i++)
                    {
                        hQRecord = hQGroup.GetRecord(i);
                        hQType = new HQType();
                        hQType.HQTypeCode = hQRecord.GetItem(167).GetString(0);
                        hQType.HQTypeName = ChangeEncoding(hQRecord.GetItem(20023).GetRawData(0));
                        hQType.FinanceUnitName = hQRecord.GetItem(20154).GetString(0);
                        // PXScale is the divisor used by every price conversion; a value of 0 is
                        // later replaced by 1000.
                        hQType.PXScale = Convert.ToInt32(hQRecord.GetItem(20024).GetInt32(0));
                        hQType.PXPrecision = Convert.ToInt32(hQRecord.GetItem(71).GetInt32(0));
                        hQType.InitDate = Convert.ToInt32(hQRecord.GetItem(75).GetInt32(0));
                        IGroup tradeSection = hQRecord.GetGroup(20025);

                        hQType.TradeSectionGroup = new List<TradeSection>();

                        if (tradeSection != null)
                        {
                            IRecord tradeRecord = null;
                            TradeSection tradeSectionTmp = null;
                            for (int j = 0; j < tradeSection.RecordCount; j++)
                            {
                                tradeRecord = tradeSection.GetRecord(j);
                                tradeSectionTmp = new TradeSection();
                                tradeSectionTmp.OpenTime = Convert.ToInt32(tradeRecord.GetItem(20026).GetInt32(0));
                                tradeSectionTmp.CloseTime = Convert.ToInt32(tradeRecord.GetItem(20027).GetInt32(0));
                                // The open and close minutes arrive as doubles and Convert.ToInt32
                                // rounds them to the nearest integer, with halves going to the
                                // even number.
                                tradeSectionTmp.OpenMin = Convert.ToInt32(tradeRecord.GetItem(74).GetDouble(0));
                                tradeSectionTmp.CloseMin = Convert.ToInt32(tradeRecord.GetItem(76).GetDouble(0));
                                hQType.TradeSectionGroup.Add(tradeSectionTmp);
                            }
                        }
                        marketInfo.HQTypeGroup.Add(hQType);
                    }
                }
            }
            catch (Exception)
            {
                // Returning from the catch keeps HQTypeGroup filled up to the record that failed.
                return marketInfo;
            }
            return marketInfo;
        }

        /// <summary>
        /// 从营业部查询Record中获取服务器信息
        /// </summary>
        /// <param name="record"></param>
        /// <returns></returns>
        private static ServerInfo ServerInfoFromRecord(IRecord record)
        {
            // Shared by the 1004 request in GetServerInfo and the 1004 server push.
            ServerInfo serverInfo = new ServerInfo();

            serverInfo.SrvName = record.GetItem(20007).GetString(0);
            serverInfo.SrvTime = (long)record.GetItem(20008).GetInt64(0);
            serverInfo.FinanceGrp = new List<Finance>();
            // A missing 20052 group gives an empty FinanceGrp rather than null.
            IGroup branchGrp = record.GetGroup(20052);
            if (branchGrp != null)
            {
                Finance financeTmp = null;
                IRecord financeRecord = null;
                for (int i = 0; i < branchGrp.RecordCount; i++)
                {
                    financeRecord = branchGrp.GetRecord(i);
                    financeTmp = new Finance();
                    financeTmp.FinanceMic = financeRecord.GetItem(20018).GetString(0);
                    financeTmp.FinanceName = financeRecord.GetItem(20019).GetString(0);
                    financeTmp.InitDate = (int)financeRecord.GetItem(75).GetInt32(0);
                    financeTmp.BusinessTime = (int)financeRecord.GetItem(20014).GetInt32(0);
                    financeTmp.Time = (int)financeRecord.GetItem(20146).GetInt32(0);

                    serverInfo.FinanceGrp.Add(financeTmp);

                }
            }
            return serverInfo;
        }


        /// <summary>
        /// 单支股票的最新几笔成交信息，用于个股报价页面动态刷新
        /// </summary>
        /// <param name="spotData">证券信息</param>
        /// <param name="dataCount">请求条数</param>
        /// <param name="durationMins">时长（分钟）</param>
        /// <param name="sharesPerHand">每手股数</param>
        public static void GetLatestTick(SpotData spotData, int dataCount, int durationMins, int sharesPerHand)
        {
            // The handler is found from the formatted HqTypeCode, while the price scale below is
            // found from spotData.MarketMic.
            string formatedMic = H5CommonData.FormatMicString(spotData.HqTypeCode);
            MarketMessageHandler handleritem = eventDic[formatedMic];
            ISession session = handleritem.Session;
            // Locks the handler for the whole synchronous call, so other handler-locked calls on
            // this market wait.
            lock (handleritem)
            {
                IHsCommMessage request = session.CreateMessage(3, 6004, 0);
                request.GetItem(48).SetString(spotData.ProdCode);
                request.GetItem(167).SetString(spotData.HqTypeCode);
                request.GetItem(20047).SetInt32((uint)dataCount); //每次获取数据条数

                // Only the minute of the local clock, 0 to 59, is sent in item 105; hour and date
                // are not part of it.
                int lastQueryMinuteTime = DateTime.Now.Minute; //之前已拉取数据的结束时间点


                // Date 0 asks for the current trading day.
                request.GetItem(20041).SetInt32(0);  //当前日期为0
                request.GetItem(105).SetInt32((uint)lastQueryMinuteTime); //发起连续查询的时间点

                IHsCommMessage response = session.SyncCall(request, 10000);
                // Group 106 holds one record per trade; without it Transactions is left as it was,
                // apart from being created if null.
                IGroup subGroup = response.GetGroup(106);

                // Existing transactions are kept; new ones are added in front of them.
                if (spotData.Transactions == null)
                    spotData.Transactions = new List<Transaction>();
                if (subGroup != null)
                {
                    IRecord subRecordTmp = null;
                    #region 获取HqTypeCode
                    MarketInfo marketInfo = allMarketGroup.FirstOrDefault(q => q.FinanceMic == spotData.MarketMic);
                    if (marketInfo == null)
                    {
                        UcfContext.LogInfo("该市场行情基本信息无法获取：GetLatestTick");
                        request.Dispose();
                        response.Dispose();
                        return;
                    }
                    // First HQType whose code occurs inside the product's type code; no match
                    // makes the PXScale access throw.
                    HQType checkHQType = marketInfo.HQTypeGroup.FirstOrDefault(q=> spotData.HqTypeCode.Contains(q.HQTypeCode));
                    #endregion
                    // Trade prices use this market scale, unlike pushed trades in
                    // TransDataFromRecord, which always divide by 1000.
                    int changScale = checkHQType.PXScale == 0 ? 1000 : checkHQType.PXScale; //价格数据必须除以放大倍数

                    // A lot size of 0 falls back to 100, matching SpotDataFromRecord.
                    if (sharesPerHand == 0)
                        sharesPerHand = 100;
                    for (int r = 0; r < subGroup.RecordCount; r++)
                    {
                        subRecordTmp = subGroup.GetRecord(r);
                        Transaction transaction = new Transaction();
                        transaction.businessTime = (int)subRecordTmp.GetItem(20014).GetInt32(0);
                        transaction.hqPx = Convert.ToDecimal(subRecordTmp.GetItem(44).GetInt32(0)) / changScale;
                        // Decimal division, so 150 shares at 100 per lot give 1.5 lots.
                        transaction.businessAmount = Convert.ToDecimal(subRecordTmp.GetItem(387).GetInt64(0)) / sharesPerHand;
                        transaction.businessCount = subRecordTmp.GetItem(8503).GetInt32(0);
                        transaction.businessDirection = (int)subRecordTmp.GetItem(109).GetInt32(0);
                        transaction.transKind = (int)subRecordTmp.GetItem(20135).GetInt32(0);

                        // Inserting at index 0 reverses the server order: records r0, r1, r2 end
                        // up as r2, r1, r0 ahead of the older entries.
                        spotData.Transactions.Insert(0, transaction);
                    }
                }
                request.Dispose();
                response.Dispose();
            }
        }

        public static void GetTickByDirection(SpotData spotData, int date, int startPos, SearchDirection searchDirection, int dataCount, int sharesPerHand)
        {
            string formatedMic = H5CommonData.FormatMicString(spotData.HqTypeCode);
            MarketMessageHandler handleritem = eventDic[formatedMic];
            ISession session = handleritem.Session;
            lock (handleritem)
            {
                // Function 6005 pages through the day's trades from a start position in a given
                // direction, converting them like GetLatestTick.
                IHsCommMessage request = session.CreateMessage(3, 6005, 0);
                request.GetItem(48).SetString(spotData.ProdCode);
                request.GetItem(167).SetString(spotData.HqTypeCode);
                // A date of 0 means the current trading day, as in GetLatestTick.
                request.GetItem(20041).SetInt32((uint)date); //当前日期为0
                // startPos and dataCount are cast to unsigned values, so negative numbers become
                // very large ones.
                request.GetItem(105).SetInt32((uint)startPos); //起始位置
                request.GetItem(20046).SetInt32((uint)searchDirection);//获取方向
                request.GetItem(20047).SetInt32((uint)dataCount); //每次获取数据条数

                IHsCommMessage response = session.SyncCall(request, 10000);
                IGroup subGroup = response.GetGroup(106);

                if (spotData.Transactions == null)
                    spotData.Transactions = new List<Transaction>();
                if (subGroup != null)
                {
                    IRecord subRecordTmp = null;
                    if (sharesPerHand == 0)
                        sharesPerHand = 100;
                    #region 获取HqTypeCode
                    MarketInfo marketInfo = allMarketGroup.FirstOrDefault(q => q.FinanceMic == spotData.MarketMic);
                    if (marketInfo == null)
                    {
                        UcfContext.LogInfo("该市场行情基本信息无法获取：GetTickByDirection");
                        request.Dispose();
                        response.Dispose();
                        return;
                    }
                    HQType checkHQType = marketInfo.HQTypeGroup.FirstOrDefault(q => spotData.HqTypeCode.Contains(q.HQTypeCode));
                    #endregion
                    int changScale = checkHQType.PXScale == 0 ? 1000 : checkHQType.PXScale; //价格数据必须除以放大倍数
                    for (int r = 0; r < subGroup.RecordCount; r++)
                    {
                        subRecordTmp = subGroup.GetRecord(r);
                        Transaction transaction = new Transaction();
                        transaction.businessTime = (int)subRecordTmp.GetItem(20014).GetInt32(0);
                        transaction.hqPx = Convert.ToDecimal(subRecordTmp.GetItem(44).GetInt32(0)) / changScale;
                        transaction.businessAmount = Convert.ToDecimal(subRecordTmp.GetItem(387).GetInt64(0)) / sharesPerHand;
                        transaction.businessCount = subRecordTmp.GetItem(8503).GetInt32(0);
                        transaction.businessDirection = (int)subRecordTmp.GetItem(109).GetInt32(0);
                        transaction.transKind = (int)subRecordTmp.GetItem(20135).GetInt32(0);

                        // Also inserted at index 0, so each page's records appear in reverse
                        // server order ahead of those already held.
                        spotData.Transactions.Insert(0, transaction);
                    }
                }
                request.Dispose();
                response.Dispose();
            }
        }

        #region 成交推送
        /// <summary>
        /// 添加成交推送订阅列表
        /// </summary>
        public static void AddSpotTransList(IEnumerable<SpotSecu> listSpotSecu, Action<SpotData> callBackFunc)
        {
            // Trade subscriptions mirror the quote subscriptions but use each handler's
            // Transaction dictionary and function 4002.
            var spotGroup = from spotSecuItem in listSpotSecu
                            group spotSecuItem by spotSecuItem.MarketMic into sgroup
                            select sgroup;
            // Runs on a thread-pool thread; the deferred grouping is evaluated there.
            Task.Factory.StartNew(() =>
            {
                foreach (var item in spotGroup)
                {
                    AsyncAddTransRequest(item.Key, item.ToList(), callBackFunc);
                }
            });
        }

        /// <summary>
        /// 取消成交推送订阅列表
        /// </summary>
        public static void OverSpotTransList(IEnumerable<SpotSecu> listSpotSecu, Action<SpotData> callBackFunc)
        {
            // Same deferred, fire-and-forget pattern as OverSpotSubList.
            var spotGroup = from spotSecuItem in listSpotSecu
                            group spotSecuItem by spotSecuItem.MarketMic into sgroup
                            select sgroup;
            Task.Factory.StartNew(() =>
            {
                foreach (var item in spotGroup)
                {
                    AsyncOverTransRequest(item.Key, item.ToList(), callBackFunc);
                }
            });
        }
        /// <summary>
        /// 删除成交推送订阅列表
        /// </summary>
        public static void CancelSpotTrans(IEnumerable<SpotSecu> listSpotSecu, Action<SpotData> callBackFunc) 
        {

            // Per-code removal through DelTransSubDic on a worker thread.
            var spotGroup = from spotSecuItem in listSpotSecu
                            group spotSecuItem by spotSecuItem.MarketMic into sgroup
                            select sgroup; 
                        Task.Factory.StartNew(() =>
                        {
                            foreach (var item in spotGroup)
                            {
                                foreach (var subitem in item)
                                {
                                    // Each code may send its own trade cancel request.
                                    DelTransSubDic(subitem, callBackFunc); 
                                }
                            } 
                        });
        }

        /// <summary>
        /// 发送异步成交推送新增请求
        /// </summary>
        /// <param name="mic">市场码</param>
        /// <param name="spotList">订阅证券列表</param>
        /// <param name="callBackFunc">回调函数</param>
        private static void AsyncAddTransRequest(string mic, IEnumerable<SpotSecu> spotList, Action<SpotData> callBackFunc)
        {
            // Same logic as AsyncAddSubRequest: codes in Transaction get the callback merged, new
            // codes are sent in one 4002 request.
            string formatedMic = H5CommonData.FormatMicString(mic);
            MarketMessageHandler handleritem = eventDic[formatedMic];
            // Locks the handler object, the lock AsyncCancelTransRequest also takes; the same
            // thread may take it again, so nested cancels do not block.
            lock (handleritem)
            {
                ISession session = handleritem.Session;
                //构建新消息	
                IHsCommMessage requestHsCommMessage = session.CreateMessage(3, 4002, 0);

                byte[] formatMicData = Encoding.ASCII.GetBytes(formatedMic);//格式化后的mic

                requestHsCommMessage.GetHead().GetItem(7).SetRawData(formatMicData, 0);
                requestHsCommMessage.GetItem(13).SetInt32(1); //设置开关量

                IGroup spotCodeGroup = requestHsCommMessage.SetGroup(20030);

                foreach (SpotSecu item in spotList)
                {
                    // A code already in Transaction only gets the callback merged; no request is
                    // needed.
                    if (handleritem.Transaction.ContainsKey(item.SecuCode))
                    {
                        AddTransDic(item, callBackFunc);
                    }
                    else
                    {
                        IRecord spotRecord = spotCodeGroup.AddRecord();
                        spotRecord.GetItem(48).SetString(item.SecuCode);
                        spotRecord.GetItem(167).SetString(mic);
                        // New codes start with this callback as their only handler.
                        handleritem.Transaction.TryAdd(item.SecuCode, callBackFunc);//DELEGATE
                    }
                }

                // The request is sent only when at least one new code was added.
                if (spotCodeGroup.RecordCount > 0)
                    session.AsyncSend(requestHsCommMessage);

                requestHsCommMessage.Dispose();
            }
        }

        /// <summary>
        /// 发送异步新增成交推送请求
        /// </summary>
        /// <param name="mic">市场码</param>
        /// <param name="spotList">订阅品种列表</param>
        /// <param name="callBackFunc">回调函数</param>
        private static void AsyncOverTransRequest(string mic, IEnumerable<SpotSecu> spotList, Action<SpotData> callBackFunc)
        {
            // Moves a callback's trade subscriptions onto this market, like AsyncOverSubRequest,
            // without its outer exception handler.
            string formatedMic = H5CommonData.FormatMicString(mic);
            MarketMessageHandler handleritem = eventDic[formatedMic];
            lock (handleritem)
            {
                ISession session = handleritem.Session;
                //构建新消息	
                IHsCommMessage requestHsCommMessage = session.CreateMessage(3, 4002, 0);

                byte[] formatMicData = Encoding.ASCII.GetBytes(formatedMic);//格式化后的mic

                requestHsCommMessage.GetHead().GetItem(7).SetRawData(formatMicData, 0);
                requestHsCommMessage.GetItem(13).SetInt32(1); //设置开关量

                IGroup spotCodeGroup = requestHsCommMessage.SetGroup(20030);

                foreach (SpotSecu item in spotList)
                {
                    // Existing codes keep their subscription and lose the callback in every other
                    // market.
                    if (handleritem.Transaction.ContainsKey(item.SecuCode))
                    {
                        // OverTransSubDic merges first and then clears other markets.
                        OverTransSubDic(item, callBackFunc);
                    }
                    else
                    {
                        // Removes the callback from other markets' Transaction dictionaries before
                        // the new code is added here.
                        TryRemoveTrans(callBackFunc, formatedMic);
                        IRecord spotRecord = spotCodeGroup.AddRecord();
                        spotRecord.GetItem(48).SetString(item.SecuCode);
                        spotRecord.GetItem(167).SetString(mic);
                        handleritem.Transaction.TryAdd(item.SecuCode, callBackFunc);//DELEGATE
                    }
                }

                if (spotCodeGroup.RecordCount > 0)
                    session.AsyncSend(requestHsCommMessage);

                requestHsCommMessage.Dispose();
            }
        }

        /// <summary>
        /// 发送异步成交推送取消订阅请求
        /// </summary>
        /// <param name="mic">市场码</param>
        /// <param name="spot">订阅品种</param>
        private static void AsyncCancelTransRequest(string mic, SpotSecu spot)
        {
            // Cancels one trade subscription; item 13 set to 2 marks it apart from the add
            // request.
            string formatedMic = H5CommonData.FormatMicString(mic);
            MarketMessageHandler handleritem = eventDic[formatedMic];
            //线程段
            lock (handleritem)
            {
                ISession session = handleritem.Session;
                //构建新消息	
                IHsCommMessage requestHsCommMessage = session.CreateMessage(3, 4002, 0);
                // No header market code is set on the cancel request.
                requestHsCommMessage.GetItem(13).SetInt32(2); //设置开关量

                // Exactly one record, for the single security passed in.
                IRecord spotRecord = requestHsCommMessage.SetGroup(20030).AddRecord();
                spotRecord.GetItem(48).SetString(spot.SecuCode);
                spotRecord.GetItem(167).SetString(mic);

                session.AsyncSend(requestHsCommMessage);

                requestHsCommMessage.Dispose();
            }
        }


        /// <summary>
        /// 添加成交推送订阅列表，可调用传入代理函数
        /// </summary>
        /// <param name="spotSecu">品种对象</param>
        private static void AddTransDic(SpotSecu spotSecu, Action<SpotData> callBackFunc)
        {
            // Adds the callback to a code's trade chain without duplicating it, like
            // AddSpotSubDic.
            string formatedMic = H5CommonData.FormatMicString(spotSecu.MarketMic);
            ConcurrentDictionary<string, Action<SpotData>> subList = eventDic[formatedMic].Transaction;

            // A missing key simply stores the callback as the only handler.
            if (!subList.ContainsKey(spotSecu.SecuCode))
            {
                subList.TryAdd(spotSecu.SecuCode, callBackFunc);//DELEGATE
                return;
            } 

            // GetInvocationList is called on the stored delegate before the null test below.
            Delegate[] delArry = subList[spotSecu.SecuCode].GetInvocationList();
            Action<SpotData> handler;
            if (subList[spotSecu.SecuCode] == null || delArry == null || delArry.Length == 0)
            {
                subList.TryRemove(spotSecu.SecuCode, out handler);
                subList.TryAdd(spotSecu.SecuCode, callBackFunc);//DELEGATE
            }
            else
            {
                // An existing chain gets the callback appended only if no delegate with the same
                // target and method is present.
                bool isExist = false;
                foreach (Delegate vitem in delArry)
                {
                    if (vitem.Equals(callBackFunc) && vitem.Method == callBackFunc.Method)
                    { 
                        isExist = true;
                        break;
                    }
                }
                if(!isExist)
                    subList[spotSecu.SecuCode] += callBackFunc;
            }
        }

        /// <summary>
        /// 异步取消订阅成交推送列表，可调用传入代理函数
        /// </summary>
        /// <param name="spotSecu">品种对象</param>
        private static void OverTransSubDic(SpotSecu spotSecu, Action<SpotData> callBackFunc)
        {
            // Keeps this market's trade subscription and removes the callback from other markets.
            string formatedMic = H5CommonData.FormatMicString(spotSecu.MarketMic);

            // Merging before removal keeps this code subscribed throughout.
            AddTransDic(spotSecu, callBackFunc);
            // Other markets' codes left with no callback are cancelled and removed.
            TryRemoveTrans(callBackFunc, formatedMic);//处理mic重复订阅 
        }

        /// <summary>
        /// 删除成交推送订阅列表，可调用传入代理函数
        /// </summary>
        /// <param name="spotSecu"></param>
        /// <param name="callBackFunc"></param>
        private static void DelTransSubDic(SpotSecu spotSecu, Action<SpotData> callBackFunc)
        {
            // Same rules as DelSpotSubDic, applied to trade subscriptions and cancelled through
            // AsyncCancelTransRequest.
            string formatedMic = H5CommonData.FormatMicString(spotSecu.MarketMic);
            ConcurrentDictionary<string, Action<SpotData>> subList = eventDic[formatedMic].Transaction;
            string key = spotSecu.SecuCode;
            // Unknown codes are ignored and nothing is sent.
            if (subList.ContainsKey(key))
            {
                if (subList[key] == null || subList[key].GetInvocationList() == null || subList[key].GetInvocationList().Length == 0)
                {
                    AsyncCancelTransRequest(formatedMic, spotSecu);
                    Action<SpotData> handler;
                    subList.TryRemove(key, out handler);
                }
                else if (subList[key].GetInvocationList().Length != 0)
                {
                    // The chain shrinks by one callback; a null result means no callback is left
                    // and the code is cancelled.
                    subList[key] -= callBackFunc;
                    if (subList[key] == null || subList[key].GetInvocationList() == null || subList[key].GetInvocationList().Length == 0)
                    {
                        AsyncCancelTransRequest(formatedMic, spotSecu);
                        Action<SpotData> handler;
                        subList.TryRemove(key, out handler);
                    }
                }
            }
        }

        /// <summary>
        /// 转换数据格式
        /// </summary>
        /// <param name="record"></param>
        /// <returns></returns>
        private static SpotData TransDataFromRecord(IRecord record)
        {
            // Builds a SpotData holding only identity fields and the pushed trades; all quote
            // fields keep their defaults.
            SpotData transData = new SpotData();
            transData.ProdCode = record.GetItem(48).GetString(0);
            transData.ProdName = ChangeEncoding(record.GetItem(55).GetRawData(0));
            string tmpHqTypeCode = record.GetItem(167).GetString(0);
            transData.HqTypeCode = tmpHqTypeCode;
            // Direct indexer: a type code whose prefix is not in MicMarketNoDic throws
            // KeyNotFoundException, unlike SpotDataFromRecord's -1 fallback.
            transData.MarketNo = H5CommonData.MicMarketNoDic[tmpHqTypeCode.Split('.')[0]];
            // The object is new, so Transactions is always null here and a fresh list is created.
            if (transData.Transactions == null)
                transData.Transactions = new List<Transaction>();
            else
                transData.Transactions.Clear();

            // Each push carries its trades in group 20134.
            IGroup tradeGroup = record.GetGroup(20134);
            IRecord tradeRecord = null;
            Transaction transaction = null;
            for (int j = 0; j < tradeGroup.RecordCount; j++)
            {
                tradeRecord = tradeGroup.GetRecord(j);
                transaction = new Transaction();
                transaction.businessTime = (int)tradeRecord.GetItem(20014).GetInt32(0);
                // Fixed divisors: prices by 1000 and volumes by 100, whatever the market's PXScale
                // or lot size. Raw price 12500 gives 12.5 and 250 shares give 2.5.
                transaction.hqPx = Convert.ToDecimal(tradeRecord.GetItem(44).GetInt32(0)) / 1000;
                transaction.businessAmount = Convert.ToDecimal(tradeRecord.GetItem(387).GetInt64(0)) / 100;
                transaction.businessCount = tradeRecord.GetItem(8503).GetInt32(0);
                transaction.businessDirection = (int)tradeRecord.GetItem(109).GetInt32(0);
                transaction.transKind = (int)tradeRecord.GetItem(20135).GetInt32(0);

                // Inserting at index 0 reverses the pushed order, matching the tick query methods.
                transData.Transactions.Insert(0, transaction);
            }
            return transData;
        }


        public static void TryRemoveTrans(Action<SpotData> callBackFunc, string exceptMic = "")
        {

            try
            {
                // Same two-pass removal as TryRemoveSubscribe, over every market's Transaction
                // dictionary except exceptMic.
                List<string> handlerKeyCol = eventDic.Keys.ToList();// 市场码-依次判断订阅市场字段

                if (!string.IsNullOrEmpty(exceptMic))
                    handlerKeyCol.Remove(exceptMic);

                List<string> skey = null;

                foreach (string mHandlerKey in handlerKeyCol)
                {
                    skey = new List<string>();
                    MarketMessageHandler marketMessageHandlerItem = eventDic[mHandlerKey];
                    ConcurrentDictionary<string, Action<SpotData>> subList = marketMessageHandlerItem.Transaction;

                    // The lock object is the Transaction dictionary, while the trade request
                    // methods lock the handler, so the two do not exclude each other.
                    lock (subList)
                    {
                        foreach (KeyValuePair<string, Action<SpotData>> action in subList)
                        {
                            foreach (Delegate vitem in subList[action.Key].GetInvocationList())
                            {
                                if (vitem.Equals(callBackFunc) && vitem.Method == callBackFunc.Method)
                                {
                                    skey.Add(action.Key);
                                    break;
                                }
                            }
                        }

                        //每个Key对应一个Action
                        foreach (string keyItem in skey)
                        {
                            // Codes that still have other callbacks keep their trade subscription.
                            subList[keyItem] -= callBackFunc;
                            if (subList[keyItem] == null || subList[keyItem].GetInvocationList() == null || subList[keyItem].GetInvocationList().Length == 0)
                            {
                                AsyncCancelTransRequest(mHandlerKey, new SpotSecu(keyItem, mHandlerKey));
                                Action<SpotData> handler;
                                subList.TryRemove(keyItem, out handler);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        #endregion

        #region 分时查询
        public static List<Trend> SyncGetTrend(string type, string code, uint date, uint dateOffset, uint crc, bool isExist, uint minTime = 0)
        {
            // type is both the request's market field and, once formatted, the dictionary key.
            string formatedMic = H5CommonData.FormatMicString(type);
            ISession session = eventDic[formatedMic].Session;
            List<Trend> trends = new List<Trend>();
            // Function 6001 returns one record per minute for the given date; crc, dateOffset and
            // minTime are passed through unchanged.
            IHsCommMessage requestHsCommMessage = session.CreateMessage(3, 6001, 0);
            requestHsCommMessage.GetItem(48).SetString(code);
            requestHsCommMessage.GetItem(167).SetString(type);
            requestHsCommMessage.GetItem(20041).SetInt32(date);
            requestHsCommMessage.GetItem(20015).SetInt32(crc);
            requestHsCommMessage.GetItem(20042).SetInt32(dateOffset);
            requestHsCommMessage.GetItem(10014).SetInt32(minTime);

            // A missing 20043 group returns an empty list, while missing market info below returns
            // null.
            IHsCommMessage answerHsCommMessage = session.SyncCall(requestHsCommMessage, 10000);
            IGroup priceGrp = answerHsCommMessage.GetGroup(20043);

            if (priceGrp != null)
            {
                IRecord priceRcd;
                Trend trend;
                // Running totals of the previous record, used to turn the server's cumulative
                // values into per-minute values.
                decimal total = 0m;
                decimal balance = 0m;

                // The scale lookup uses the formatted code, unlike GetKline, which uses the raw
                // one.
                MarketInfo marketInfo = allMarketGroup.FirstOrDefault(q => q.FinanceMic == formatedMic);
                if (marketInfo == null)
                {
                    UcfContext.LogInfo("该市场行情基本信息无法获取：GetKlineByRange");
                    requestHsCommMessage.Dispose();
                    answerHsCommMessage.Dispose();
                    return null;
                }
                // Only the market's first HQType gives the scale, for every product.
                HQType checkHQType = marketInfo.HQTypeGroup.FirstOrDefault();
                int changScale = checkHQType.PXScale == 0 ? 1000 : checkHQType.PXScale; //价格数据必须除以放大倍数

                for (int iR = 0; iR < priceGrp.RecordCount; iR++)
                {
                    priceRcd = priceGrp.GetRecord(iR);
                    trend = new Trend();
                    trend.marketDate = (int)priceRcd.GetItem(230).GetInt32(0);
                    trend.minTime = (int)priceRcd.GetItem(10014).GetInt32(0);
                    trend.hqPx = Convert.ToDecimal(priceRcd.GetItem(44).GetInt32(0)) / changScale;
                    trend.avgPx = Convert.ToDecimal(priceRcd.GetItem(49).GetInt64(0)) / changScale;

                    trend.wavgPx = Convert.ToDecimal(priceRcd.GetItem(50).GetInt64(0)) / changScale;
                    // Per-minute balance is the cumulative value minus the previous one: 100, 250,
                    // 400 give 100, 150, 150.
                    decimal cumulativeBalance = (long)priceRcd.GetItem(8504).GetInt64(0);
                    trend.businessBalance = cumulativeBalance - balance;
                    balance = cumulativeBalance;

                    decimal cumulativeAmount = Convert.ToDecimal(priceRcd.GetItem(387).GetInt64(0));
                    // Volume uses the same difference, with total updated after each record.
                    trend.businessAmount = cumulativeAmount - total;

                    // With isExist set, the first record is used only to set the running totals
                    // and is left out of the result, so the next minute's values are relative to
                    // it.
                    if (iR == 0 && isExist)
                    {
                        total = cumulativeAmount;
                    }
                    else
                    {
                        total = cumulativeAmount;
                        trends.Add(trend);
                    }
                }
            }
            requestHsCommMessage.Dispose();
            answerHsCommMessage.Dispose();
            return trends;
        }

        /// <summary>
        /// 获取5日分时数据
        /// </summary>
        /// <param name="HqTypeCode">市场码</param>
        /// <param name="ProdCode">品种码</param>
        /// <returns>5日分时数据列表</returns>
        public static List<Trend> SynGetDay5Trend(string HqTypeCode, string ProdCode)
        {
            // Five-day version of SyncGetTrend using function 6007; the running totals restart at
            // each change of date.
            string formatedMic = H5CommonData.FormatMicString(HqTypeCode);
            ISession session = eventDic[formatedMic].Session;
            // No date is sent; the server chooses the five days.
            IHsCommMessage requestHsCommMessage = session.CreateMessage(3, 6007, 0);
            requestHsCommMessage.GetItem(48).SetString(ProdCode);
            requestHsCommMessage.GetItem(167).SetString(HqTypeCode);
            IHsCommMessage answerHsCommMessage = session.SyncCall(requestHsCommMessage, 10000);
            IGroup priceGrp = answerHsCommMessage.GetGroup(20043);
            List<Trend> trends = new List<Trend>();
            if (priceGrp != null)
            {
                IRecord priceRcd;
                Trend trend;
                // Running totals reset to 0 whenever the date in item 20041 changes.
                decimal total = 0m;
                decimal balance = 0m;
                // 0 means no date has been seen yet; the first record sets it without a reset.
                int currentDate = 0;

                MarketInfo marketInfo = allMarketGroup.FirstOrDefault(q => q.FinanceMic == formatedMic);
                if (marketInfo == null)
                {
                    UcfContext.LogInfo("该市场行情基本信息无法获取：GetKlineByRange");
                    requestHsCommMessage.Dispose();
                    answerHsCommMessage.Dispose();
                    return null;
                }
                HQType checkHQType =marketInfo.HQTypeGroup.FirstOrDefault();
                int changScale = checkHQType.PXScale == 0 ? 1000 : checkHQType.PXScale; //价格数据必须除以放大倍数

                for (int iR = 0; iR < priceGrp.RecordCount; iR++)
                {
                    priceRcd = priceGrp.GetRecord(iR);
                    trend = new Trend();
                    trend.marketDate = (int)priceRcd.GetItem(20041).GetInt32(0);
                    // Reset example: day 1 cumulative volumes 100 and 300, then day 2 starts at
                    // 50; the per-minute values are 100, 200 and 50, since the totals go back to 0
                    // at the new date.
                    if (currentDate == 0)
                    {
                        currentDate = trend.marketDate;
                    }
                    else if (currentDate != trend.marketDate)
                    {
                        // Both balance and volume baselines restart so a new day's first minute is
                        // not made negative by the previous day's total.
                        balance = 0m;
                        total = 0m;

                        currentDate = trend.marketDate;
                    }
                    trend.minTime = (int)priceRcd.GetItem(10014).GetInt32(0);
                    trend.hqPx = Convert.ToDecimal((int)priceRcd.GetItem(44).GetInt32(0)) / changScale;
                    trend.wavgPx = Convert.ToDecimal((long)priceRcd.GetItem(50).GetInt64(0)) / changScale;

                    // Per-minute balance is the cumulative value minus the previous minute's value
                    // on the same day.
                    decimal cumulativeBalance = (long)priceRcd.GetItem(8504).GetInt64(0);
                    trend.businessBalance = cumulativeBalance - balance;
                    balance = cumulativeBalance;

                    decimal cumulativeAmount = Convert.ToDecimal(priceRcd.GetItem(387).GetInt64(0));
                    // Unlike SyncGetTrend, every record is added, including the first.
                    trend.businessAmount = cumulativeAmount - total;

                    total = cumulativeAmount;

                    trends.Add(trend);
                }
                requestHsCommMessage.Dispose();
                answerHsCommMessage.Dispose();
            }
            return trends;
        }
        #endregion

        #region H5Session Event


        private static void Session_OnErrorEvent(ISession session, H5SDK.ErrorCode reason)
        {
        }

        private static void Session_OnCloseEvent(ISession session, H5SDK.ErrorCode reason)
        {
            //此处记录一条连接错误的日志
            UcfContext.LogInfo("行情服务器IP:" + session.PeerIP.ToString() + "Port:" + session.PeerPort + "断开连接");
            // A single close marks the whole service as disconnected, even while other sessions
            // stay up.
            connectStatic = false;

            if (OnConnectFail != null)
                OnConnectFail("QuoteService", null);
        }

        private static void Session_OnStartEvent(ISession session)
        {
            // Finds the configured L1 session that has a service with the session's peer IP and
            // port; L2 sessions are not searched, so their start events end at the error log
            // below.
            H5Session hsession = null;
            // The break leaves only the inner loop, so the search continues through the remaining
            // sessions.
            foreach (H5Session h5Session in L1SessionCollection)
            {
                foreach (Service service in h5Session.Services)
                {
                    if (service.Ip == session.PeerIP && service.Port == session.PeerPort)
                    {
                        hsession = h5Session;
                        break;
                    }
                }
            }
            // No match means no login is attempted and no connection state changes.
            if (hsession == null)
            {
                UcfContext.LogError("h5Session为空！");
                return;
            }
            // Logs in synchronously on the SDK callback thread if the session is not already
            // logged on.
            if (!hsession.Session.Logon)
            {
                // User name and password come from the configured H5Session.
                ILoginAnsInfo loginAnswer = hsession.Session.LoginByUser(hsession.User, hsession.Passwd, null);
                if (loginAnswer.HasError)
                {
                    string errorText = loginAnswer.Error;
                    // A "Session Full" error is reported with a message saying the server has no
                    // free places; every other error text is reported as given.
                    switch (loginAnswer.Error)
                    {
                        case "Session Full":
                            errorText = "行情服务器人数已满";
                            UcfContext.LogError("行情服务器:" + hsession.Session.PeerIP.ToString() + "人数已满");
                            break;
                        default:
                            UcfContext.LogError("行情服务器IP:" + hsession.Session.PeerIP.ToString() + "Port:" + hsession.Session.PeerPort + "登录出错");
                            break;
                    }

                    // Failed logins raise OnH5ErrorData and return before connectStatic or
                    // connectSession change.
                    if (OnH5ErrorData != null)
                        OnH5ErrorData(errorText);//H5错误信息

                    return;
                }
            }

            // Only a logged-in L1 session sets the connected flag and becomes the session used by
            // GetLicenseNoFile.
            connectStatic = true;
            // The last session to start wins; earlier sessions are not tracked.
            connectSession = hsession;

            // The success log line is written only when OnConnectSuccess has subscribers.
            if (OnConnectSuccess != null)
            {
                UcfContext.LogInfo("行情服务器IP:" + hsession.Session.PeerIP.ToString() + "Port:" + hsession.Session.PeerPort + "登录成功");
                OnConnectSuccess("QuoteService", null);
            }
            // Saves the session list, including any Ip and Port chosen by the speed test or by
            // reconnects.
            H5SdkConfigManager.SaveH5SessioList(H5SessionList);
        }

        private static void session_OnCloseEvent(ISession session, int reason)
        {
        }
        private static void session_OnErrorEvent(ISession session, int errorNo)
        {
        }
        /// <summary>
        /// Raised by the SDK's core event; it notifies subscribers and then tries the next server
        /// of the first configured session.
        /// </summary>
        private static void session_OnCoreEvent(ISession session)
        {
            //通知用户切换连接 
            if (OnReConnectNtimesFail != null)
            {
                OnReConnectNtimesFail("QuoteService", null);
            }

            //自动重连
            if (H5SessionList[0].Services.Count != 1)
            {
                // Round-robin: with services A, B, C, current A and serviceIndex 0, A is skipped
                // and B is tried (index 2); next time C is tried (index 3); next, the index wraps
                // to 0 and A is tried.
                if (serviceIndex >= H5SessionList[0].Services.Count)
                {
                    serviceIndex = 0;
                }

                // A single configured service gives no reconnect attempt; if no later service has
                // a different IP, nothing is tried this time and serviceIndex is unchanged.
                for (int ri = serviceIndex; ri < H5SessionList[0].Services.Count; ri++)
                {
                    string tmpip = H5SessionList[0].Services[ri].Ip;
                    ushort tmpport = H5SessionList[0].Services[ri].Port;
                    // Services are compared by IP only, so another port on the current IP is never
                    // chosen.
                    if (tmpip != H5SessionList[0].Ip)
                    {
                        H5SessionList[0].Ip = tmpip;
                        H5SessionList[0].Port = tmpport;

                        // Reconnects the session that raised the event, using the first configured
                        // session's server list whichever session it is.
                        session.AsyncConnect(tmpip, tmpport);
                        // The next search starts after the server just tried.
                        serviceIndex = ri + 1;
                        break;
                    }
                }
            }
        }


        /// <summary>
        /// Dispatches every incoming message by function id; the response is disposed at the end.
        /// </summary>
        private static void session_OnReceivedEvent(ISession session, IHsCommMessage response)
        {
            uint functionId = response.FunctionID;
            // Header item 7 holds the market code set on subscription requests; pushes without it
            // decode to an empty string.
            byte[] micData = response.GetHead().GetItem(7).GetRawData(0);
            string mic = Encoding.ASCII.GetString(micData);

            // Function ids not listed are ignored apart from disposal.
            switch (functionId)
            {
                // A status push marks the service connected without checking which session sent
                // it.
                case 1001://功能号1001表示状态通知 
                    connectStatic = true;
                    break;
                case 1004://功能号1004表示服务器主推
                    #region
                    // Subscribers receive the parsed server info wrapped in
                    // ServerInitializedEvent, and its market list is written to the trace output.
                    ServerInfo servInfo = ServerInfoFromRecord(response.GetBody());
                    if (OnServerInitialized != null)
                    {
                        OnServerInitialized("QuoteService", new ServerInitializedEvent(servInfo));
                    }
                    // Joins the market codes with commas for the trace line, for example "M1,M2".
                    var financeMics = String.Join(",", servInfo.FinanceGrp.Select(x => x.FinanceMic).ToArray());
                    Trace.WriteLine(DateTime.Now.ToString() + " 市场初始化主推 " + session.PeerIP + financeMics);
                    break;
                    #endregion
                // Moves L2 markets to their backup sessions before subscribers are told that
                // permissions changed.
                case 1009://功能号1009表示用户权限改变
                    MoveL2SessionTol1(session);
                    if (OnUserAuthChanged != null)
                        OnUserAuthChanged("QuoteService", null);
                    break;
                case 3003://功能号3003表示成交推送
                    #region
                    // With a market code in the header, the first record goes straight to that
                    // handler, and a code missing from eventDic throws KeyNotFoundException.
                    if (mic != "")
                    {
                        // Only the first record of the push is used on this path.
                        IRecord record = response.GetBody().GetGroup(20030).GetRecord(0);
                        eventDic[mic].RaiseTransAction(TransDataFromRecord(record));
                    }
                    else
                    {
                        // Without a header market code, the market is taken from the first
                        // record's type code and unknown markets are skipped.
                        IGroup spotCodeGroup = response.GetBody().GetGroup(20030);

                        if (spotCodeGroup != null)
                        {
                            IRecord spotRecord = spotCodeGroup.GetRecord(0);
                            string fMic = H5CommonData.FormatMicString(spotRecord.GetItem(167).GetString(0));
                            if (eventDic.ContainsKey(fMic))
                                eventDic[fMic].RaiseTransAction(TransDataFromRecord(spotRecord));
                        }
                    }
                    break;
                #endregion
                case 3001: //功能号3001表示实时行情推送
                    #region
                    // Snapshot push with a header market code: only the first record is converted
                    // and raised on that handler.
                    if (mic != "")
                    {
                        // SpotDataFromRecord needs market info in allMarketGroup to fill prices.
                        IRecord record = response.GetBody().GetGroup(20030).GetRecord(0);
                        eventDic[mic].RaiseSubAction(SpotDataFromRecord(record));
                    }
                    else
                    {
                        // Without a header code every record is routed by its own type code, so
                        // one push can reach several markets' handlers.
                        IGroup spotCodeGroup = response.GetBody().GetGroup(20030);
                        if (spotCodeGroup != null)
                        {
                            IRecord spotRecord;
                            string formatedMic;
                            for (int j = 0; j < spotCodeGroup.RecordCount; j++)
                            {
                                spotRecord = spotCodeGroup.GetRecord(j);
                                // Records whose formatted market has no handler are skipped.
                                formatedMic = H5CommonData.FormatMicString(spotRecord.GetItem(167).GetString(0));
                                if (eventDic.ContainsKey(formatedMic))
                                    eventDic[formatedMic].RaiseSubAction(SpotDataFromRecord(spotRecord));
                            } 
                        }
                    }
                    break;
                #endregion
                default:
                    break;
            }
            // The response is disposed after all callbacks have run, so callbacks must copy
            // anything they need from the records.
            response.Dispose();
            response = null;
        }
        #endregion

    }
}
