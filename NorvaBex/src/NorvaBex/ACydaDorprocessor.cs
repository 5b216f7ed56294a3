/*
 * Base for channel processors that share one dated log writer and lookups in the VendorInfo table.
 * Every lookup takes the given vendor's entry and falls back to the "Pro" entry for an unknown
 * code. GetLogPath reads the LogPath value under the vendor's trading-server key in
 * HKEY_CURRENT_USER. It uses the vendor's default folder when the key is missing, the value is
 * empty or the read throws. Subclasses supply LogChannel for the file name and implement Process.
 */
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.NetworkInformation;

using System.Security.Cryptography;

using System.Drawing.Imaging;

using System.IO;

using System.Diagnostics;

namespace NorvaBex
{
    /// <summary>
    /// 登入程序
    /// </summary>
    public abstract class ACydaDorprocessor
    {
        protected abstract string LogChannel { get; }
        public abstract int Process(string header, string value);

        protected ACydaDorprocessor()
        {

        }

        /// <summary>
        /// Static, so every instance and channel in the process writes through this one lock.
        /// </summary>
        static readonly object _logLocker = new object();

        public void WriteLog(string data)
        {
            lock (_logLocker)
            {
                var bx64 = false;
                // A fixed code, so all processors share that vendor's log folder.
                var sVendor = "F029";
                var sLogPath = GetLogPath(sVendor);

                // The file name has a date, so a new file starts each day. Example:
                // <path>\CydaDor[Chan]_x86_20240101.log. The writer is not in a using block, so
                // an exception from Write leaves it open.
                StreamWriter SW = new StreamWriter(string.Format(@"{0}\CydaDor[{1}]_{2}_{3:yyyyMMdd}.log", sLogPath, this.LogChannel, bx64 ? "x64" : "x86", DateTime.Now), true);

                SW.Write(DateTime.Now.ToString("yyyyMMddHHmmssfff") + ":" + data + "\n");
                SW.Close();
            }
        }

        public string GetBrokerKey(string vendor)
        {
            return (VendorInfo.VendorInfos.ContainsKey(vendor) ? VendorInfo.VendorInfos[vendor] : VendorInfo.VendorInfos["Pro"]).BrokerKey;
        }

        public string GetDataFeedRegPath(string vendor)
        {
            return (VendorInfo.VendorInfos.ContainsKey(vendor) ? VendorInfo.VendorInfos[vendor] : VendorInfo.VendorInfos["Pro"]).DataFeedRegPath;
        }

        public string GetTradingServerRegPath(string vendor)
        {
            return (VendorInfo.VendorInfos.ContainsKey(vendor) ? VendorInfo.VendorInfos[vendor] : VendorInfo.VendorInfos["Pro"]).TradingServerRegPath;
        }

        public string GetLogPath(string vendor)
        {
            string sLogPath = string.Empty;

            try
            {
                using (RegistryKey regKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(this.GetTradingServerRegPath(vendor), true))
                {
                    if (null != regKey)
                    {
                        // A key with no LogPath value makes GetValue return null and ToString
                        // throw; the catch then leaves the path empty.
                        sLogPath = regKey.GetValue("LogPath").ToString();
                    }
                    else
                    {
                        sLogPath = string.Empty;
                    }
                }
            }
            catch
            {
                sLogPath = string.Empty;
            }

            // An empty value read from the registry counts as missing too.
            return (sLogPath != string.Empty) ? sLogPath : (VendorInfo.VendorInfos.ContainsKey(vendor) ? VendorInfo.VendorInfos[vendor] : VendorInfo.VendorInfos["Pro"]).DefaultLogPath;
        }
    }
}
