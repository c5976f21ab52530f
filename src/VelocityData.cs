/*
 * Collects speed-test results: endpoints that answered, each with one score combining delay and
 * load, and endpoints that failed, each with its error number. h5Endpoint has the same IP, port
 * and user-data fields as the SDK's Endpoint. Both lists start empty.
 */
using Alnonex.H5.SDK;
using System.Collections.Generic;

namespace Alnonex.Service.H5Sdk
{
    /// <summary>
    /// 测速数据
    /// </summary>
    public class VelocityData
    {
        public List<VelocitySucedResult> SucceedData = new List<VelocitySucedResult>();
        public List<VelocityFailResult> FailData = new List<VelocityFailResult>();
    }

    public class h5Endpoint
    {
        public string IP;
        public ushort Port;
        public byte[] UserData;
    }

    public class VelocitySucedResult
    {
        public h5Endpoint endpointData;
        /// <summary>
        /// 延时与负载的加权值，越小越好
        /// </summary>
        public int delayload;
    }

    public class VelocityFailResult
    {
        public h5Endpoint endpointData;
        public VelocimetryErrorNo errorNoData;
    }
}
