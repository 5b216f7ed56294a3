/*
 * Holds one order: the request fields set at creation (the O_ prefixed ones and OrigQuantity),
 * then the broker keys and progress counters that OrderPool updates as replies arrive. Side,
 * absolute quantity and remaining quantity are all derived from signed OrigQuantity, DealQuantity
 * and CanceledQuantity. RemainQuantity is not clamped, so it can go below zero if deals plus
 * cancels exceed the order size.
 */
using System;
using System.Threading;

namespace Core.BaseBroker
{
    /// <summary>
    /// 委託單。數量正值為買、負值為賣
    /// </summary>
    public class Order
    {
        static int _lastOrderID;

        /// <summary>
        /// Interlocked.Increment on the static counter gives each new Order a distinct ID across
        /// threads, starting at 1.
        /// </summary>
        public int OrderID { get; } = Interlocked.Increment(ref _lastOrderID);
        public string TradeID { get; set; }
        public string RegID { get; set; }

        public AccRec AccRec { get; set; }
        public Symbol Symbol { get; set; }
        public double O_Price { get; set; }
        public double O_TriggerPrice { get; set; }
        public OrderPType O_PType { get; set; }
        public OrderEType O_EType { get; set; }
        public TimeInForce O_TIF { get; set; }
        /// <summary>
        /// 帶正負號的原始委託數量
        /// </summary>
        public int OrigQuantity { get; set; }
        public string O_BSCode2 { get; set; } = string.Empty;
        public string LogText { get; set; }

        public string OrderNo { get; set; }
        public string OrigOrderKey { get; set; }
        public string AmendOrderKey { get; set; }
        public OrderState State { get; set; } = OrderState.Created;
        public int DealQuantity { get; set; }
        public int CanceledQuantity { get; set; }
        public DateTime CreatedTime { get; set; } = DateTime.Now;
        public DateTime LastTime { get; set; } = DateTime.Now;

        public Order()
        {
            // The empty Symbol keeps Symbol non-null for orders built without arguments.
            Symbol = new Symbol(string.Empty, null, default(MarketType), default(CommodityCategory));
        }

        /// <summary>
        /// Leaves State, keys and counters at their initializers, so a new order starts in Created
        /// with nothing dealt or canceled.
        /// </summary>
        public Order(AccRec acc, Symbol symb, double pri, int qty, OrderPType ptype, OrderEType etype, TimeInForce tif, string logtxt)
        {
            AccRec = acc;
            Symbol = symb;
            O_Price = pri;
            OrigQuantity = qty;
            O_PType = ptype;
            O_EType = etype;
            O_TIF = tif;
            LogText = logtxt;
        }

        /// <summary>
        /// For OrigQuantity -3, O_Quantity is 3 and O_BSCode1 is "S".
        /// </summary>
        public int O_Quantity => Math.Abs(OrigQuantity);

        /// <summary>
        /// Zero counts as a buy.
        /// </summary>
        public string O_BSCode1 => OrigQuantity >= 0 ? "B" : "S";

        /// <summary>
        /// 尚未成交也未刪除的數量
        /// </summary>
        public int RemainQuantity => O_Quantity - DealQuantity - CanceledQuantity;

        public override string ToString()
        {
            // AccRec and Symbol are null-checked, so the parameterless constructor's orders still
            // print.
            return string.Format("#{0} {1} {2} {3}x{4} @{5} {6} 成交={7} 刪除={8} 書號={9}",
                OrderID, AccRec?.AccKey, Symbol?.SymbolCode, O_BSCode1, O_Quantity, O_Price, State, DealQuantity, CanceledQuantity, OrderNo);
        }
    }
}
