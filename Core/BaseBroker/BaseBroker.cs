/*
 * Template for a broker. Each public call goes straight to an abstract do... hook in the subclass.
 * Broker replies fed into _orderPool come back through DispatchReply, which sends each one to the
 * Process...Reply method for its type. Subclasses report outcomes to the program through the
 * public Action fields. All instances append log lines to one shared file under a static lock.
 */
using System;
using System.IO;
using System.Reflection;
using Core.BaseBroker.Attributes;

namespace Core.BaseBroker
{
    /// <summary>
    /// 券商範本：程式呼叫 Connect/SendOrder/CancelOrder/QueryInventory，券商實作 do... 與各回報處理，
    /// 回報經 _orderPool 找到委託後交給 Process...Reply，再由事件通知程式。
    /// </summary>
    public abstract class BaseBroker
    {
        /// <summary>
        /// Static, so writes from every broker instance in the process are serialized on the same
        /// file.
        /// </summary>
        static readonly object _logLocker = new object();

        protected readonly AccRecs _AccRecs = new AccRecs();
        /// <summary>
        /// Built in the constructor with DispatchReply as its callback, so every reply the pool
        /// matches returns to this broker's Process... methods.
        /// </summary>
        protected readonly OrderPool _orderPool;

        /// <summary>
        /// Plain delegate fields: assigning one replaces any earlier handler. Of the shown calls,
        /// only OnConnectionState is invoked with a null check.
        /// </summary>
        public Action<StateFlag, string> OnConnectionState;
        public Action<AccRecs, string> OnCanTradeAccList;
        public Action<OrderReplyFlag, Order, string, int> OnOrderReply;
        public Action<DealReplyFlag, Order, DealReplyData, string> OnDealReply;
        public Action<RpInventory[]> OnQueryInventoryReply;

        public abstract string BrokerID { get; }
        public abstract string ArkOrdID { get; }
        public abstract bool HasReconnect { get; }

        public string ConnectID { get; private set; }
        public StateFlag State { get; private set; } = StateFlag.DISCONNECTED;

        protected BaseBroker()
        {
            _orderPool = new OrderPool(DispatchReply);
        }

        /// <summary>
        /// 以 DefaultBrokerConnectFile 指定的設定檔連線
        /// </summary>
        public bool Connect()
        {
            // Reads the attribute from the runtime type, so the subclass's file name is used.
            var attr = GetType().GetCustomAttribute<DefaultBrokerConnectFileAttribute>();
            var param = new BrokerConnectParam();
            foreach (string line in File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, attr.FileName)))
            {
                // Splits at the first '=', so "ConnectHost = h=1" gives key ConnectHost and value
                // "h=1". Lines without '=' and unknown keys are ignored, and a later duplicate key
                // overwrites an earlier one.
                int pos = line.IndexOf('=');
                if (pos < 0) continue;
                string val = line.Substring(pos + 1).Trim();
                switch (line.Substring(0, pos).Trim())
                {
                    case "ConnectID": param.ConnectID = val; break;
                    case "ConnectPwd": param.ConnectPwd = val; break;
                    case "ConnectHost": param.ConnectHost = val; break;
                }
            }
            return Connect(param);
        }

        public bool Connect(IBrokerConnectParam cParam)
        {
            // ConnectID is stored before doConnect runs. The log line carries host and ID but not
            // the password.
            ConnectID = cParam.ConnectID;
            InfoLog(string.Format("Connect: Broker={0}, Host={1}, Id={2}", BrokerID, cParam.ConnectHost, cParam.ConnectID));
            return doConnect(cParam);
        }

        public void Disconnect()
        {
            doDisconnect();
        }

        public abstract Order CreateOrder(AccRec acc, Symbol symb, double pri, int qty, OrderPType ptype, OrderEType etype, TimeInForce tif, string log = "");

        public bool SendOrder(Order order)
        {
            return doSendOrder(order);
        }

        public bool CancelOrder(Order order)
        {
            return doCancelOrder(order);
        }

        public void QueryInventory(AccRec acc)
        {
            doQueryInventory(acc);
        }

        protected abstract bool doConnect(IBrokerConnectParam cParam);
        protected abstract void doDisconnect();
        protected abstract bool doSendOrder(Order order);
        protected abstract bool doCancelOrder(Order order);
        protected abstract void doQueryInventory(AccRec acc);
        protected abstract void doQueryOrder(AccRec acc);

        protected abstract void ProcessSendReply(ReplyWork reply, Order order);
        protected abstract void ProcessOrderReply(ReplyWork reply, Order order);
        protected abstract void ProcessDealReply(ReplyWork reply, Order order);
        protected abstract void ProcessCancelReply(ReplyWork reply, Order order);

        protected abstract string GetSignNewOrderString(Order order);
        protected abstract string GetSignCancelOrderString(Order order);

        /// <summary>
        /// Exceptions from the Process... methods are caught and logged here, so OrderPool.SendWork
        /// still goes on to register the reply's ReportKey after a handler fails.
        /// </summary>
        void DispatchReply(ReplyWork reply, Order order)
        {
            try
            {
                switch (reply.Type)
                {
                    case ReplyType.Send: ProcessSendReply(reply, order); break;
                    case ReplyType.Order: ProcessOrderReply(reply, order); break;
                    case ReplyType.Deal: ProcessDealReply(reply, order); break;
                    case ReplyType.Cancel: ProcessCancelReply(reply, order); break;
                }
            }
            catch (Exception ex)
            {
                ErrorLog(string.Format("回報處理異常: {0}, {1}", reply.TypeString, ex));
            }
        }

        protected void doConnectionState(StateFlag state, string msg)
        {
            // State is set before logging and the event, so handlers reading State already see the
            // new value.
            State = state;
            InfoLog(string.Format("連線狀態: {0}, {1}", state, msg));
            OnConnectionState?.Invoke(state, msg);
        }

        protected void InfoLog(string msg) { WriteLog("INFO", msg); }
        protected void WarnLog(string msg) { WriteLog("WARN", msg); }
        protected void ErrorLog(string msg) { WriteLog("ERROR", msg); }

        /// <summary>
        /// 寫到程式目錄下的 logs/Log.log
        /// </summary>
        void WriteLog(string level, string msg)
        {
            // The directory is created, if needed, inside the lock before every append, and each
            // line is stamped with local time to the millisecond.
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
            lock (_logLocker)
            {
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "Log.log"),
                    string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}: {3}{4}", DateTime.Now, level, BrokerID, msg, Environment.NewLine));
            }
        }
    }
}
