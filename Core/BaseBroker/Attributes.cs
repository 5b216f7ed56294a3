/*
 * Class-level attributes for brokers. One derives a connection file name by appending ".conn" to
 * the broker name. The other is a base for listing log files to upload, with a helper that filters
 * files by last write time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Core.BaseBroker.Attributes
{
    /// <summary>
    /// 券商的預設連線設定檔（程式目錄下的 "券商名稱.conn"，每行 key=value）
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultBrokerConnectFileAttribute : Attribute
    {
        public string FileName { get; }

        public DefaultBrokerConnectFileAttribute(string brokerName)
        {
            FileName = brokerName + ".conn";
        }
    }

    /// <summary>
    /// 券商要上傳的記錄檔
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public abstract class LogUploadAttribute : Attribute
    {
        /// <summary>
        /// Subclasses override this; the base class lists no files.
        /// </summary>
        public virtual IEnumerable<string> LogFiles => Enumerable.Empty<string>();

        /// <summary>
        /// 最近 days 天內（含今天）寫過的檔案
        /// </summary>
        protected IEnumerable<string> FindLastDaysFiles(string[] files, int days)
        {
            // With days = 3, from is midnight two days before today, so files written today or on
            // the two days before pass. With days = 1, only files written today pass.
            DateTime from = DateTime.Today.AddDays(1 - days);
            return files.Where(f => File.GetLastWriteTime(f) >= from);
        }
    }
}
