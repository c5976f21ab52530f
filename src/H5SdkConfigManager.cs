/*
 * Saves the session list as XML to H5SessionList.xml in the application base directory, replacing
 * any earlier file.
 */
using Alnonex.Framework.H5Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Alnonex.Service.H5Sdk
{
    /// <summary>
    /// H5会话配置文件，保存在程序目录下
    /// </summary>
    public static class H5SdkConfigManager
    {
        private static readonly object fileLock = new object();

        public static void SaveH5SessioList(List<H5Session> sessionList)
        {
            MemoryStream stream = new MemoryStream();
            // Serializing runs outside the lock; only the file write is serialized, so concurrent
            // saves each write a whole file and the last one to write is what the file holds.
            new XmlSerializer(typeof(List<H5Session>)).Serialize(stream, sessionList);
            lock (fileLock)
                File.WriteAllBytes(Path.Combine(AppContext.BaseDirectory, "H5SessionList.xml"), stream.ToArray());
        }
    }
}
