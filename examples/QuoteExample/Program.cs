/*
 * 行情 API 的範例呼叫端：連上已在執行的行情伺服器（stubs/QuoteServer），訂閱兩個商品，
 * 印出收到的行情與訂閱狀態，讀取 FunGetQuote，解訂閱其中一個，再試一個空白名稱的商品，最後斷線。
 * 用法: QuoteExample.exe [管道名稱]
 */
using System;
using System.Threading;
using libZENTEDEXQuoteApi;

class Program
{
    static void Main(string[] args)
    {
        string pipeName = args.Length > 0 ? args[0] : "ZENTEDEXQuote";
        var api = new ZENTEDEXQuoteApi("YOUR-ALLOW-KEY");
        // OnConnectState sets this once state 1 arrives, and Main waits up to 10 seconds for it
        // after calling Connect.
        var connected = new ManualResetEvent(false);
        // The handlers are attached before FunInitalQuot and Connect, so callbacks raised during
        // connection are not missed.
        api.OnConnectState += (state, msg) => { Console.WriteLine("連線狀態: {0} {1}", state, msg); if (state == 1) connected.Set(); };
        api.OnSubscribeState += (state, exch, comm) => Console.WriteLine("訂閱狀態: {0} {1} {2}", state, exch, comm);
        // The {3:000000} format pads the time to six digits, so 93005 prints as 093005.
        api.OnReceive += (exch, comm, date, time, price) => { Console.WriteLine("行情: {0} {1} {2} {3:000000} {4}", exch, comm, date, time, price); return true; };
        // Only log lines that contain "訂閱成功" are printed; all other log messages are dropped.
        api.OnLog += msg => { if (msg.Contains("訂閱成功")) Console.WriteLine(msg); };
        api.OnErrorLog += msg => Console.WriteLine("錯誤: " + msg);

        api.FunInitalQuot(0, pipeName);
        api.Connect(5000);
        if (!connected.WaitOne(10000))
        {
            Console.WriteLine("無法連線到行情伺服器: " + pipeName);
            return;
        }

        api.FunSubscribeCommodity("TAIFEX", "TXF", true, true);
        api.FunSubscribeCommodity("TAIFEX", "MXF", true, true);
        // The pause leaves time for ticks to arrive, so that FunGetQuote has a price to return.
        Thread.Sleep(4000);
        foreach (string comm in new[] { "TXF", "MXF" })
            Console.WriteLine("FunGetQuote {0}: {1}", comm, api.FunGetQuote("TAIFEX", comm, out double price) ? price.ToString() : "無報價");

        Console.WriteLine("解訂閱 MXF");
        // Passing false as the third argument requests unsubscription of the same commodity.
        api.FunSubscribeCommodity("TAIFEX", "MXF", false, true);
        Thread.Sleep(3000);

        Console.WriteLine("訂閱空白名稱的商品");
        // The empty commodity name exercises the error path, and the wait leaves time for the
        // failure state to be reported.
        api.FunSubscribeCommodity("TAIFEX", "", true, true);
        Thread.Sleep(2500);
        Console.WriteLine("FunGetQuote (空白): {0}", api.FunGetQuote("TAIFEX", "", out double none) ? none.ToString() : "無報價");

        api.Disconnect();
    }
}
