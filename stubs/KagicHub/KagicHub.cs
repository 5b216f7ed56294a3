/*
 * 替身（stub）：Kagic 資料中心，取代這台機器上沒有的 COM 伺服器。
 * 類別的 Guid 即 Kagic 的 CLSID，COMSupport.Ole32.CoCreateInstance 在沒有 COM 時於程式目錄找到它。
 * 同一行程內的所有實例共用一個資料中心：PushData 依標頭保存最新資料，並通知所有已登記
 * （SetRegedEventGlobal）的實例的 OnDataTriggered；SetRegedEventLocal 取消登記。Flag 為各實例自己的值。
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using KagicCOM;

namespace KagicHub
{
    [Guid("A3E5F1B7-8C2D-4F6A-B0E9-7D4C3B2A1F58")]
    public class KagicHub : IKagicCOM
    {
        static readonly object _locker = new object();
        static readonly Dictionary<string, string> _data = new Dictionary<string, string>();
        static readonly List<KagicHub> _registered = new List<KagicHub>();

        public event OnDataTriggeredHandler OnDataTriggered;

        public string Flag { get; set; }

        public void PushData(string header, string value)
        {
            KagicHub[] listeners;
            lock (_locker)
            {
                _data[header] = value;
                listeners = _registered.ToArray();
            }
            foreach (KagicHub hub in listeners)
                hub.OnDataTriggered?.Invoke(header, value);
        }

        public void SetRegedEventLocal()
        {
            lock (_locker)
                _registered.Remove(this);
        }

        public void SetRegedEventGlobal()
        {
            lock (_locker)
                if (!_registered.Contains(this))
                    _registered.Add(this);
        }
    }
}
