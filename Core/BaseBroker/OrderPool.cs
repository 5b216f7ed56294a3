/*
 * Matches broker replies to orders by string keys and moves each order's state forward. Send and
 * cancel calls register keys under one lock. SendWork looks up a reply's keys, dispatches it, then
 * registers the reply's ReportKey for later replies. Replies with no match are parked, and
 * Register releases them once a matching key appears. The On... transition methods take no lock
 * themselves.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Core.BaseBroker
{
    /// <summary>
    /// 委託簿：記住券商送出的每張委託及其各個回報鍵值，讓回報找到委託並推進委託狀態。
    /// 找不到委託的回報先保留，等送單/刪單登記了它的鍵值再處理（回報可能比送單結果先到）。
    /// </summary>
    public class OrderPool
    {
        /// <summary>
        /// One lock covers both collections. Monitor locks are reentrant, so Register can call
        /// SendWork while the lock is held.
        /// </summary>
        readonly object _locker = new object();
        /// <summary>
        /// Several keys may point to the same order, and registering an existing key replaces its
        /// order.
        /// </summary>
        readonly Dictionary<string, Order> _orders = new Dictionary<string, Order>();
        readonly List<ReplyWork> _pending = new List<ReplyWork>();
        readonly Action<ReplyWork, Order> _dispatch;

        public OrderPool(Action<ReplyWork, Order> dispatch)
        {
            _dispatch = dispatch;
        }

        public void OnOrderSend(string key, Order order)
        {
            lock (_locker)
            {
                // The order is set to Sending before Register, so parked replies released by
                // Register see that state.
                order.State = OrderState.Sending;
                Register(key, order);
            }
        }

        public void OnOrderCancel(string key, Order order)
        {
            lock (_locker)
            {
                Register(key, order);
            }
        }

        public void SendWork(ReplyWork reply)
        {
            lock (_locker)
            {
                Order order = null;
                // Null keys are skipped, and the first key found in _orders decides the order.
                foreach (string key in reply.SearchKeys)
                    if (key != null && _orders.TryGetValue(key, out order))
                        break;

                if (order == null)
                {
                    // Parked replies stay until some registered key matches one of their
                    // SearchKeys.
                    _pending.Add(reply);
                    return;
                }
                // The broker's handlers run while the pool lock is held.
                _dispatch(reply, order);
                if (!string.IsNullOrEmpty(reply.ReportKey))
                    Register(reply.ReportKey, order);
            }
        }

        void Register(string key, Order order)
        {
            _orders[key] = order;
            // The ToList snapshot is needed because nested SendWork calls change _pending. The
            // Remove check skips replies that a nested call has already taken, so none is
            // dispatched twice.
            foreach (ReplyWork reply in _pending.Where(r => r.SearchKeys.Contains(key)).ToList())
                if (_pending.Remove(reply))
                    SendWork(reply);
        }

        public void OnSendOk(ReplyWork reply, Order order)
        {
            // Relies on OrderState declaration order, so a late send acknowledgement never moves a
            // Working or later order back to Sent.
            if (order.State < OrderState.Sent)
                order.State = OrderState.Sent;
        }

        public void OnSendFailed(ReplyWork reply, Order order)
        {
            Fail(order);
        }

        public void OnOrderOk(ReplyWork reply, Order order)
        {
            if (order.State < OrderState.Working)
                order.State = OrderState.Working;
        }

        public void OnOrderFailed(ReplyWork reply, Order order)
        {
            Fail(order);
        }

        void Fail(Order order)
        {
            // Everything not dealt counts as canceled, so RemainQuantity becomes 0.
            order.CanceledQuantity = order.O_Quantity - order.DealQuantity;
            order.State = OrderState.Failed;
        }

        /// <summary>
        /// 成交一律計入；刪單後才到的成交，從已刪除數量中扣回
        /// </summary>
        public void OnDeal(DealReplyData deal, ReplyWork reply, Order order)
        {
            // Example: an order of 5 with 2 dealt and 3 canceled gets a late deal of 1.
            // DealQuantity becomes 3 and CanceledQuantity becomes min(3, 5-3) = 2. Remain is 0, so
            // the state stays Canceled.
            order.DealQuantity += deal.DealQty;
            order.CanceledQuantity = Math.Min(order.CanceledQuantity, Math.Max(0, order.O_Quantity - order.DealQuantity));
            if (order.DealQuantity >= order.O_Quantity)
                order.State = OrderState.DealCompleted;
            else
                order.State = order.RemainQuantity == 0 ? OrderState.Canceled : OrderState.PartiallyDealt;
        }

        /// <summary>
        /// 刪除數量 0 或超過剩餘數量時，刪除全部剩餘數量
        /// </summary>
        public void OnCancelOk(ReplyWork reply, Order order)
        {
            // Example: an order of 5 with 1 dealt has 4 remaining. CancelQty 2 adds 2 and the
            // state stays unchanged. CancelQty 0 or 7 adds 4, remain becomes 0, and the state
            // becomes Canceled.
            int remain = Math.Max(0, order.RemainQuantity);
            order.CanceledQuantity += reply.CancelQty == 0 || reply.CancelQty > remain ? remain : reply.CancelQty;
            if (order.RemainQuantity == 0 && order.State != OrderState.DealCompleted)
                order.State = OrderState.Canceled;
        }

        public void OnCancelFailed(ReplyWork reply, Order order)
        {
            // 刪單失敗，委託維持原狀態
        }
    }
}
