/*
 * 交易平台的替身範例：只做平台的部分，把兩個 ANSI 字串交給 NorvaBex.Exports.SignalAuth。
 * 1. #KWS 訊號：先以 Insert... 存入策略鍵的帳戶資訊與下單群組，再推送，印出 Kagic 資料中心送回的資料。
 * 2. #KSM 績效報告：兩個日期各一筆，另一筆格式錯誤，寫入 MariaDB 的 PerfReport。
 * 3. 其他：授權檢查，印出它傳回的代碼。
 * 用法: NorvaBexHost.exe [資料庫主機] [使用者] [密碼] [資料庫]
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using KagicLib;
using MCProcessGlobalData;
using NorvaBex;

class Program
{
    /// <summary>
    /// Separates fields inside the vendor string; the Kagic handler replaces it with '|' for
    /// printing.
    /// </summary>
    const char SEP = (char)0x1F;

    /// <summary>
    /// Copies both strings into unmanaged ANSI memory, passes the pointers to SignalAuth and
    /// returns its code. The finally block frees both buffers even if the call throws.
    /// </summary>
    static int Signal(string vendor, string signal)
    {
        IntPtr pVendor = Marshal.StringToHGlobalAnsi(vendor), pSignal = Marshal.StringToHGlobalAnsi(signal);
        try
        {
            return Exports.SignalAuth(pVendor, pSignal);
        }
        finally
        {
            Marshal.FreeHGlobal(pVendor);
            Marshal.FreeHGlobal(pSignal);
        }
    }

    static void Main(string[] args)
    {
        // Each missing argument falls back to the default shown.
        string host = args.Length > 0 ? args[0] : "localhost", user = args.Length > 1 ? args[1] : "norvabex";
        string pwd = args.Length > 2 ? args[2] : "norvabex", db = args.Length > 3 ? args[3] : "norvabex";

        // The key joins the strategy and symbol fields that the #KWS vendor string below sends.
        MCProcessGlobalStrategySymbolAccount.InsertAccountInfoData("Strategy1_TXF", "F002000-9112345");
        MCProcessGlobalStrategySymbolAccount.InsertOrderGroupData("Strategy1_TXF", "GroupA");

        var listener = new Kagic();
        // hr is an HRESULT, where a negative value means failure.
        listener.Start(out int hr);
        if (hr < 0)
        {
            Console.WriteLine("Kagic 資料中心啟動失敗: 0x{0:X8}", hr);
            return;
        }
        var received = new ManualResetEvent(false);
        listener.OnDataTriggered = (header, value) => { Console.WriteLine("Kagic 收到: {0} => {1}", header.Replace(SEP, '|'), value); received.Set(); };
        Console.WriteLine("#KWS 傳回: " + Signal("#KWS" + SEP + "Strategy1" + SEP + "TXF", "Action=Buy&Qty=1&Price=17850"));
        // Waits up to 2 s for pushed data before moving on.
        received.WaitOne(2000);

        // The vendor string carries database host, user, password and database name, then the
        // strategy.
        string ksm = "#KSM" + SEP + host + SEP + user + SEP + pwd + SEP + db + SEP + "Strategy1";
        Console.WriteLine("#KSM 2026-12-23 傳回: " + Signal(ksm, "152300_12.5_-32000_-8.1_88000_1.85_42_57.1_3626_4.2_152300_2_1261223"));
        Console.WriteLine("#KSM 2026-12-24 傳回: " + Signal(ksm, "160100_13.1_-32000_-8.1_91000_1.91_44_56.8_3638_4.3_160100_3_1261224"));
        // Deliberately malformed data, to print the code returned for a bad record.
        Console.WriteLine("#KSM 格式錯誤 傳回: " + Signal(ksm, "160100_13.1_bad"));

        // A vendor string without the #KWS or #KSM prefix goes to the authorization check.
        Console.WriteLine("授權檢查 傳回: " + Signal("F029", "Strategy1"));
    }
}
