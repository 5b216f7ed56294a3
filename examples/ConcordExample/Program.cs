/*
 * ConcordBroker 的範例：以預設連線設定檔（康和期貨.conn）連線到券商（此處為 stubs/ConcordApi 的替身），
 * 印出可交易帳號，送出一筆期貨市價單與一筆選擇權限價單，刪除仍在委託中的選擇權單，
 * 印出委託與成交回報，查詢並印出庫存，最後斷線。
 */
using System;
using System.Linq;
using System.Threading;
using Core.BaseBroker;

class Program
{
    static void Main()
    {
        var broker = new ConcordBroker.ConcordBroker();
        // connected and inventoryDone stay signaled once set. replied is an AutoResetEvent, so
        // each reply releases one wait.
        var connected = new ManualResetEvent(false);
        var replied = new AutoResetEvent(false);
        var inventoryDone = new ManualResetEvent(false);
        AccRecs accounts = null;

        broker.OnConnectionState = (state, msg) =>
        {
            Console.WriteLine("連線狀態: {0} {1}", state, msg);
            // Any of these end states ends the 10-second wait early.
            if (state == StateFlag.CONNECTED || state == StateFlag.LOGINFAIL || state == StateFlag.FAIL) connected.Set();
        };
        // The account list is kept only from the last callback.
        broker.OnCanTradeAccList = (accs, err) => accounts = accs;
        broker.OnOrderReply = (flag, order, msg, qty) => { Console.WriteLine("委託回報: {0} {1} {2} {3}", flag, order, msg, qty); replied.Set(); };
        broker.OnDealReply = (flag, order, deal, msg) => { Console.WriteLine("成交回報: {0} {1} 成交 {2}", flag, order, deal); replied.Set(); };
        broker.OnQueryInventoryReply = invs => { foreach (var inv in invs) Console.WriteLine("庫存: " + inv); inventoryDone.Set(); };

        broker.Connect();
        // Only CONNECTED continues; a timeout or a failure state ends the program.
        connected.WaitOne(10000);
        if (broker.State != StateFlag.CONNECTED)
            return;
        foreach (AccRec acc in accounts)
            Console.WriteLine("可交易帳號: " + acc);
        AccRec account = accounts.First();

        var future = broker.CreateOrder(account, new Symbol("TXF.202612", "台指期", MarketType.TWSEOP, CommodityCategory.Future),
            0, 2, OrderPType.Market, OrderEType.New, TimeInForce.Regular);
        broker.SendOrder(future);
        var option = broker.CreateOrder(account, new Symbol("TXO.202612 18000 C", "台指買權", MarketType.TWSEOP, CommodityCategory.Option),
            50, 1, OrderPType.Limit, OrderEType.New, TimeInForce.Regular);
        broker.SendOrder(option);

        // Waits up to 50 × 200 ms = 10 s for the future to finish dealing and the option to reach
        // Working.
        for (int i = 0; i < 50 && (future.State != OrderState.DealCompleted || option.State != OrderState.Working); i++)
            replied.WaitOne(200);
        Console.WriteLine("刪除委託中的選擇權單: " + option);
        broker.CancelOrder(option);
        // Up to 25 × 200 ms = 5 s for the cancel to take effect.
        for (int i = 0; i < 25 && option.State != OrderState.Canceled; i++)
            replied.WaitOne(200);

        broker.QueryInventory(account);
        // Waits up to 2 s for the inventory callback before disconnecting.
        inventoryDone.WaitOne(2000);
        broker.Disconnect();
    }
}
