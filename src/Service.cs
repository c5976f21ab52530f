/*
 * Named quote server address: a display name, an IP and a port.
 */
namespace Alnonex.Service.H5Sdk
{
    /// <summary>
    /// 行情服务器地址
    /// </summary>
    public class Service
    {
        public string Name { get; set; }
        public string Ip { get; set; }
        public ushort Port { get; set; }
    }
}
