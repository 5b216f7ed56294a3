/*
 * Enumerations and small data types shared by the broker layer: order price, kind and session,
 * market and category, connection and order states, reply flags, the connection parameter contract
 * and an inventory record.
 */
using System;

namespace Core.BaseBroker
{
    public enum BuySell { Buy, Sell }

    public enum OrderPType { Limit, Market, Stop, StopLimit, EMarket }

    public enum OrderEType { New, Close, Close_Yesterday, Close_Auto, OddManual, OddLot, ROD, IOC }

    /// <summary>
    /// 交易時段，Regular 為一般盤
    /// </summary>
    public enum TimeInForce { Regular, AfterMarket, PreMarket }

    public enum MarketType { TWSE, TWSEOP, RC, RCOP }

    public enum CommodityCategory { Future, Option, Stock }

    public enum OptionType { None, Call, Put }

    /// <summary>
    /// 下單商品代碼的月份格式
    /// </summary>
    public enum MonthFormat { YYYYMM, YYYYMMDD }

    /// <summary>
    /// 第二隻腳（價差單），Empty/N 為無
    /// </summary>
    public enum BrokerSymbolSide2 { Empty, N = Empty }

    /// <summary>
    /// Values combine as flags, so TWSEOP | RCOP is 3 and can be tested with HasFlag or IsContain.
    /// </summary>
    [Flags]
    public enum AccMarket { None = 0, TWSEOP = 1, RCOP = 2 }

    /// <summary>
    /// The example program treats CONNECTED, LOGINFAIL and FAIL as the end of a connection attempt.
    /// </summary>
    public enum StateFlag { FAIL, STARTED, DISCONNECTED, CONNECTIONING, CONNECTED, LOGINFAIL, AUTOCONNECTING }

    /// <summary>
    /// OrderPool compares these values with &lt; to stop states from moving backwards. Reordering
    /// the members changes that behavior.
    /// </summary>
    public enum OrderState { Created, Sending, Sent, Working, PartiallyDealt, DealCompleted, Canceled, Failed }

    public enum OrderReplyFlag { RESPONSE_OK, RESPONSE_FAILED, ORDER_OK, ORDER_FAILED, CANCEL_OK, CANCEL_FAILED }

    public enum DealReplyFlag { PARTIALLY, COMPLETED }

    /// <summary>
    /// Backed by long; UNKNOWN_CODE is -1.
    /// </summary>
    public enum BrokerResultCode : long { OK = 0, EXIST = 1, UNKNOWN_CODE = -1 }

    public interface IBrokerConnectParam
    {
        string ConnectID { get; }
        string ConnectPwd { get; }
        string ConnectHost { get; }
    }

    /// <summary>
    /// A value type, so it is boxed when passed as IBrokerConnectParam, and copies do not share
    /// later changes.
    /// </summary>
    public struct BrokerConnectParam : IBrokerConnectParam
    {
        public string ConnectID { get; set; }
        public string ConnectPwd { get; set; }
        public string ConnectHost { get; set; }
    }

    /// <summary>
    /// 庫存回報
    /// </summary>
    public class RpInventory
    {
        /// <summary>
        /// Public fields rather than properties; ToString null-checks Account and Symbol.
        /// </summary>
        public AccRec Account;
        public Symbol Symbol;
        public BuySell BuySell;
        public MarketType Market;
        public int Quantity;

        public override string ToString()
        {
            return string.Format("{0} {1} {2} {3} {4}", Account?.AccKey, Symbol?.SymbolCode, Market, BuySell, Quantity);
        }
    }
}
