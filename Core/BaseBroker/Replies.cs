/*
 * Carries one broker reply into OrderPool. The static factories are the only way to set the
 * fields. Each factory fixes the type and success flag, and wraps the given key as the only search
 * key. Send and order replies can carry a ReportKey for later lookups, while cancel and deal
 * replies never do. DealReplyData holds one fill's time, price and quantity for the deal event.
 */
using System;

namespace Core.BaseBroker
{
    public enum ReplyType { Send, Order, Deal, Cancel }

    /// <summary>
    /// 券商的一筆回報，以 SearchKeys 尋找所屬委託；ReportKey 為之後回報用來尋找此委託的新鍵值
    /// </summary>
    public class ReplyWork
    {
        public ReplyType Type { get; private set; }
        public bool RequestSuccess { get; private set; }
        public string[] SearchKeys { get; private set; }
        public string ReportKey { get; private set; }
        public string Message { get; private set; }
        public string OrderNo { get; private set; }
        public string DealTime { get; private set; }
        public double DealPrice { get; private set; }
        public int DealQty { get; private set; }
        /// <summary>
        /// 刪除數量（正負號不論），0 為刪除全部剩餘數量
        /// </summary>
        public int CancelQty { get; private set; }
        /// <summary>
        /// Stamped when the factory creates the object.
        /// </summary>
        public DateTime ReceivedTime { get; } = DateTime.Now;
        /// <summary>
        /// The broker's raw reply object, kept untyped for the Process... handlers.
        /// </summary>
        public object OriginalData { get; private set; }

        public string TypeString
        {
            get
            {
                // The default branch covers Cancel, the only other ReplyType value.
                switch (Type)
                {
                    case ReplyType.Send: return "送單";
                    case ReplyType.Order: return "委託";
                    case ReplyType.Deal: return "成交";
                    default: return "刪單";
                }
            }
        }

        static ReplyWork Build(ReplyType type, bool success, string key, string reportKey, string msg, object data)
        {
            // SearchKeys is always a one-element array; if the key is null, OrderPool skips it, so
            // the reply can only be parked.
            return new ReplyWork { Type = type, RequestSuccess = success, SearchKeys = new[] { key }, ReportKey = reportKey, Message = msg, OriginalData = data };
        }

        public static ReplyWork BuildSendOKReply(string key, string reportKey, string msg, object data)
        {
            return Build(ReplyType.Send, true, key, reportKey, msg, data);
        }

        public static ReplyWork BuildSendFailedReply(string key, string reportKey, string msg, object data)
        {
            return Build(ReplyType.Send, false, key, reportKey, msg, data);
        }

        public static ReplyWork BuildOrderOKReply(string key, string reportKey, string orderNo, string msg, object data)
        {
            ReplyWork reply = Build(ReplyType.Order, true, key, reportKey, msg, data);
            // OrderNo is set only on order replies.
            reply.OrderNo = orderNo;
            return reply;
        }

        public static ReplyWork BuildOrderFailedReply(string key, string reportKey, string orderNo, string msg, object data)
        {
            ReplyWork reply = Build(ReplyType.Order, false, key, reportKey, msg, data);
            reply.OrderNo = orderNo;
            return reply;
        }

        public static ReplyWork BuildCancelOKReply(string key, int cancelQty, int remainQty, string msg, object data)
        {
            // Passing a null reportKey means OrderPool registers no new key after a cancel reply.
            ReplyWork reply = Build(ReplyType.Cancel, true, key, null, msg, data);
            // The sign is dropped, so -3 and 3 both cancel 3; remainQty is not stored.
            reply.CancelQty = Math.Abs(cancelQty);
            return reply;
        }

        public static ReplyWork BuildCancelFailedReply(string key, string msg, object data)
        {
            return Build(ReplyType.Cancel, false, key, null, msg, data);
        }

        public static ReplyWork BuildDealReply(string key, int qty, double price, string dealTime, string msg, object data)
        {
            ReplyWork reply = Build(ReplyType.Deal, true, key, null, msg, data);
            // The quantity is stored with its sign, and OrderPool.OnDeal adds it to DealQuantity
            // as given.
            reply.DealQty = qty;
            reply.DealPrice = price;
            reply.DealTime = dealTime;
            return reply;
        }
    }

    public class DealReplyData
    {
        public string DealTime { get; private set; }
        public double DealPrice { get; private set; }
        public int DealQty { get; private set; }

        public static DealReplyData BuildDealbySingle(string dealTime, double price, int qty)
        {
            return new DealReplyData { DealTime = dealTime, DealPrice = price, DealQty = qty };
        }

        public override string ToString()
        {
            return string.Format("{0}@{1} {2}", DealQty, DealPrice, DealTime);
        }
    }
}
