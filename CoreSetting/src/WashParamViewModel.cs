/*
 * Holds the parameters of one wash-out order and derives a display label from its direction and
 * price. Unset fields keep their defaults: an OrderID of -1, an empty Symbol, the EMarket price
 * type and the Unknow direction.
 */
using Core.BaseBroker;

namespace Core.Setting
{
    public class WashParamViewModel
    {
        /// <summary>
        /// Unique order ID for mulit-order supports
        /// </summary>
        public int OrderID { get; set; } = -1;
        /// <summary>
        /// Stock Symbol for, order
        /// </summary>
        public string Symbol { get; set; } = "";
        /// <summary>
        /// 買賣方向
        /// </summary>
        public Core.BaseBroker.BuySell buySell { get; set; }

        /// <summary>
        /// 報價類型
        /// </summary>
        public OrderPType pType { get; set; } = OrderPType.EMarket;
        /// <summary>
        /// 下單數量
        /// </summary>
        public int Qty { get; set; }
        /// <summary>
        /// 
        /// 市價     成交價格=委託價格 (如股票,期指,股指)
        /// 限價     成交價格不大於委託價格(如股票)
        /// 止損     達到觸發價格市價出場(如期指,股指)
        /// 止損限價  達到觸發價格限價出場(如股票,期指)
        /// 最高價   達到設定價格交易  (用於設定價格交易)
        /// 最低價   達到設定價格交易  (用於設定價格交易)
        /// 市價(FOK) 全部成交否則取消(用於限價下單)
        /// 市價(IOC) 市價成交, 餘額取消(用於限價下單) 
        /// 限價(FOK) 全部成交否則取消(用於限價下單)
        /// 限價(IOC) 限價成交, 餘額取消(用於限價下單) 
        /// 限價(ROD) 限價有效, 一直有效直到明確取消      
        /// </summary>
        public double Price { get; set; }
        /// <summary>
        /// 洗出的範圍
        /// </summary>
        public double WashRange { get; set; }
        /// <summary>
        /// 洗出的方向
        /// </summary>
        public EWashDirection WashDirection { get; set; } = EWashDirection.Unknow;

        /// <summary>
        /// Down gives "市價低於:" followed by Price, and Up gives "市價高於:" followed by Price; for
        /// example, Down with Price 50.5 gives 市價低於:50.5, with Price formatted in the current
        /// culture. Any other direction, including the default Unknow, gives null, so callers must
        /// handle a missing label.
        /// </summary>
        public string WashPriceDisplay => WashDirection == EWashDirection.Down ? $"市價低於:{Price}" :
            WashDirection == EWashDirection.Up ? $"市價高於:{Price}" : null;
    }
}
