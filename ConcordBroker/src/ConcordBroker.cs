/*
 * Adapts the shared BaseBroker order workflow to a ucClient API with two sessions: a domestic one
 * for TWSE/TWSEOP symbols and a foreign one for RC/RCOP symbols. Connecting logs in once and then
 * waits for a general report from each session. Each success loads that side's accounts, and the
 * foreign side also loads a commodity table; the state becomes CONNECTED only when both sides have
 * reported and at least one account is usable. New and cancel orders are signed with the account's
 * signer, formatted by FutMessage or RfMessage, and registered in _orderPool under the message
 * WorkID. Incoming reports become ReplyWork items sent to _orderPool, and the Process*Reply
 * overrides take matched replies, update the order and raise OnOrderReply or OnDealReply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Core.BaseBroker;
using Core.BaseBroker.Attributes;
using Concord.API.Future.Client;
using ConcordsDigSgn;
using System.Globalization;
using ExtLib.Enum;

namespace ConcordBroker
{
    /// <summary>
    /// Broker adapter whose state is kept in per-instance dictionaries and two login flags. All
    /// handlers run on whatever thread ucClient raises its events on, and only the general-report
    /// handlers are serialized by _connectLocker.
    /// </summary>
    [ConcordLogUpload]
    [System.ComponentModel.Description(ConcordBroker.BROKER_NAME)]
    [DefaultBrokerConnectFile(ConcordBroker.BROKER_NAME)]
    public class ConcordBroker : BaseBroker
    {
        public const string BROKER_NAME = "康和期貨";

        /// <summary>
        /// Kept from the last doConnect so that Timer_Reconnect can log in again with the same ID,
        /// password and host.
        /// </summary>
        IBrokerConnectParam _connParam = default(BrokerConnectParam);
        /// <summary>
        /// Maps an account key to the raw comma-split row from the account query. GetAeNo later
        /// reads the AeNo column from it, so an account without an entry here sends a null AE
        /// value.
        /// </summary>
        Dictionary<string, string[]> _accAgentMap = new Dictionary<string, string[]>();
        Dictionary<string, string> clOrdIDMap = new Dictionary<string, string>();
        ucClient client;
        /// <summary>
        /// Foreign commodity rows keyed by column 1 of the commodity query. Entries are overwritten
        /// on each reload and never removed.
        /// </summary>
        Dictionary<string, RfCommodityInfo> _rfCommodityMap = new Dictionary<string, RfCommodityInfo>();
        /// <summary>
        /// Maps a send-ack key to the OrigOrderKey of the order that produced it, so cancel reports
        /// quoting the ack key can be redirected to the earlier order's key.
        /// </summary>
        Dictionary<string, string> _cancelOrderMap= new Dictionary<string, string>();
        Dictionary<string, string> CancelKeyMap = new Dictionary<string, string>();

        /// <summary>
        /// One-shot timer that drives re-login after a 998 error report. Its period is always
        /// Timeout.Infinite, so each firing must be rearmed explicitly.
        /// </summary>
        System.Threading.Timer _reConnectTimer;

        /// <summary>
        /// Set when the domestic session sends general report 102. It is cleared on disconnect, on
        /// login failure and on code 998.
        /// </summary>
        bool _isFutLogin;
        /// <summary>
        /// Foreign counterpart of _isFutLogin. CONNECTED is reported only while both flags are
        /// true.
        /// </summary>
        bool _isFrFutLogin;
        /// <summary>
        /// One row of the foreign commodity query, stored as raw strings. Denominator and Tickunit
        /// are parsed only when a foreign order price is reformatted.
        /// </summary>
        class RfCommodityInfo
        {
            public string OrigData;
            public string ExhID;
            public string Comno;
            public string Display;
            public string ContractSize;
            public string Denominator;
            public string Tickunit;
            public string Limitqty;
            public string Opentime;
            public string Closetime;
            public string Currency;
            public string Tradeflag;
            public string Showflag;
            public string Dtradeflag;
            public string Dtovertime;
        }

        public override string BrokerID { get; } = "CH";
        public override string ArkOrdID { get; } = "ORDER_CH";
        public override bool HasReconnect { get; } = true;

        /// <summary>
        /// Serializes the two general-report handlers, so the login flags and the account list are
        /// not updated by both sessions at once.
        /// </summary>
        private object _connectLocker = new object();

        /// <summary>
        /// The timer is created with only a callback, so it stays idle until Change arms it. Each
        /// session's general, error and order events are routed to shared handlers tagged with
        /// FutMarket.Fut or FutMarket.FrFut.
        /// </summary>
        public ConcordBroker() : base()
        {
            _reConnectTimer = new Timer(Timer_Reconnect);

            client = new ucClient();
            client.OnFGeneralReport += new ucClient.dlgFGeneralReport(Client_OnFGeneralReport);
            client.OnFErrorReport += new ucClient.dlgFErrorReport(Client_OnFErrorReport);
            client.OnFOrderReport += new ucClient.dlgFOrderReport(Client_OnFOrderReport);
            client.OnFFGeneralReport += new ucClient.dlgFFGeneralReport(Client_OnFFGeneralReport);
            client.OnFFErrorReport += new ucClient.dlgFFErrorReport(Client_OnFFErrorReport);
            client.OnFFOrderReport += new ucClient.dlgFFOrderReport(Client_OnFFOrderReport);
        }

        /// <summary>
        /// Chooses the order subclass by market: RC/RCOP symbols get ConcordFrOrder with an empty
        /// log, and TWSE/TWSEOP and every other market get ConcordOrder.
        /// </summary>
        public override Order CreateOrder(AccRec acc, Symbol symb, double pri, int qty, OrderPType ptype, OrderEType etype, TimeInForce tif, string log = "")
        {
            if (symb.Market == MarketType.TWSEOP || symb.Market == MarketType.TWSE)
            {
                return new ConcordOrder(acc, symb, pri, qty, ptype, etype, tif, log);
            }

            if (symb.Market == MarketType.RCOP || symb.Market == MarketType.RC)
            {
                return new ConcordFrOrder(acc, symb, pri, qty, ptype, etype, tif, "");
            }

            return new ConcordOrder(acc, symb, pri, qty, ptype, etype, tif, log);
        }

        /// <summary>
        /// Always logs out first, so a repeated connect starts from a clean session. The return
        /// value only reflects whether the login call itself returned "101"; full connection is
        /// signalled later from OnGeneralReport.
        /// </summary>
        protected override bool doConnect(IBrokerConnectParam cParam)
        {
            _connParam = cParam;
            DisableConnect();
            return EnableConnect(cParam);
        }

        protected override void doDisconnect()
        {
            // Stops any pending re-login before logging out, so a scheduled Timer_Reconnect cannot
            // log back in after an explicit disconnect.
            _reConnectTimer.Change(Timeout.Infinite, Timeout.Infinite);
            DisableConnect();
        }

        /// <summary>
        /// Dispatches by the symbol's market. The order must be the subclass CreateOrder produces
        /// for that market, otherwise RESPONSE_FAILED is raised with the runtime type name. Unknown
        /// markets are only logged as a warning.
        /// </summary>
        protected override bool doSendOrder(Order origin)
        {
            switch (origin.Symbol.Market)
            {
                case MarketType.TWSE:
                case MarketType.TWSEOP:
                    {
                        ConcordOrder order = origin as ConcordOrder;
                        if (order == null)
                        {
                            OnOrderReply?.Invoke(OrderReplyFlag.RESPONSE_FAILED, origin, "ConcordOrder Not Support: [" + origin?.GetType().Name + "]", origin.O_Quantity);
                            return false;
                        }
                        return SendTWOrder(order);
                    }
                case MarketType.RC:
                case MarketType.RCOP:
                    {
                        ConcordFrOrder order = origin as ConcordFrOrder;
                        if (order == null)
                        {
                            OnOrderReply?.Invoke(OrderReplyFlag.RESPONSE_FAILED, origin, "ConcordOrder Not Support: [" + origin?.GetType().Name + "]", origin.O_Quantity);
                            return false;
                        }
                        return SendFrOrder(order);
                    }
                default:
                    WarnLog(string.Format("送單失敗，無法判別商品或交易市場: 商品={0}, 市場別={1}", origin.Symbol.SymbolCode, origin.Symbol.Market));
                    return false;
            }
        }

        /// <summary>
        /// Same market dispatch as doSendOrder. Here a subclass mismatch or an unknown market
        /// returns false without raising OnOrderReply.
        /// </summary>
        protected override bool doCancelOrder(Order origin)
        {
            switch (origin.Symbol.Market)
            {
                case MarketType.TWSE:
                case MarketType.TWSEOP:
                    {
                        ConcordOrder order = origin as ConcordOrder;
                        if (order == null)
                            return false;
                        return CancelTWOrder(order);
                    }
                case MarketType.RC:
                case MarketType.RCOP:
                    {
                        ConcordFrOrder order = origin as ConcordFrOrder;
                        if (order == null)
                            return false;
                        return CancelFrOrder(order);
                    }
                default:
                    WarnLog(string.Format("刪單失敗，無法判別商品或交易市場: 商品={0}, 市場別={1}", origin.Symbol.SymbolCode, origin.Symbol.Market));
                    return false;
            }
        }

        /// <summary>
        /// Queries positions for each side the account's AccMarket flags include, and only when the
        /// query returns "000". Each row is turned into a net position: for example, buy 5 and sell
        /// 2 gives Buy 3, buy 1 and sell 4 gives Sell 3, and equal quantities are skipped.
        /// OnQueryInventoryReply fires once with the combined list, and never fires when the list
        /// is empty.
        /// </summary>
        protected override void doQueryInventory(AccRec acc)
        {
            InfoLog("庫存查詢:" + acc.AccKey);
            List<RpInventory> inventories = new List<RpInventory>();

            string futData;
            if (EnumExtension.IsContain(acc.AccMarket, AccMarket.TWSEOP) && client.FQueryPositionIndex(acc.BranchNo, acc.AccNo, out futData) == "000")
            {
                foreach (string row in futData.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    InfoLog("庫存查詢結果:" + row);
                    string[] cols = row.Split(',');
                    // Rows with fewer than 22 columns are skipped. Columns used: 2 code, 3
                    // year-month number, 4 call/put, 5 strike, 13 buy qty, 14 sell qty, 16 kind.
                    if (cols.Length >= 22)
                    {
                        string kind = cols[16];
                        string code = cols[2];
                        int ym = 0;
                        int.TryParse(cols[3], out ym);
                        string callPut = cols[4];
                        string strike = cols[5];
                        string symbolCode = null;

                        // Kind "1" yields "code.X" and kind "2" appends the strike and call/put. X
                        // is ym/100 followed by ym%100 padded to two digits; for ym 123456 that
                        // gives 1234 and 56, so "code.123456". Any other kind yields no symbol and
                        // the row is dropped.
                        switch (kind)
                        {
                            case "1":
                                symbolCode = string.Format("{0}.{1:00}{2:00}", code, ym / 100, ym % 100);
                                break;
                            case "2":
                                symbolCode = string.Format("{0}.{1:00}{2:00} {3} {4}", code, ym / 100, ym % 100, strike, callPut);
                                break;
                        }

                        if (symbolCode != null)
                        {
                            int buyQty = 0;
                            int sellQty = 0;
                            int.TryParse(cols[13], out buyQty);
                            int.TryParse(cols[14], out sellQty);
                            int netQty = buyQty - sellQty;
                            if (netQty != 0)
                            {
                                RpInventory inv = new RpInventory();
                                inv.Account = acc;
                                // The domestic symbol is built only from the formatted code
                                // string, with default market and category. inv.Market carries
                                // TWSEOP separately.
                                inv.Symbol = new Symbol(symbolCode, null, default(MarketType), default(CommodityCategory));
                                inv.BuySell = netQty >= 0 ? BuySell.Buy : BuySell.Sell;
                                inv.Market = MarketType.TWSEOP;
                                inv.Quantity = Math.Abs(netQty);
                                inventories.Add(inv);
                            }
                        }
                    }
                }
            }

            string frData;
            if (EnumExtension.IsContain(acc.AccMarket, AccMarket.RCOP) && client.FFQueryPositionIndex(acc.BranchNo, acc.AccNo, out frData) == "000")
            {
                foreach (string row in frData.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    InfoLog("外期庫存查詢結果:" + row);
                    string[] cols = row.Split(',');
                    // Foreign rows need at least 23 columns. Columns used: 2 exchange, 3 kind, 4
                    // code, 5 year-month, 6 strike, 7 call/put, 8 buy qty, 9 sell qty.
                    if (cols.Length >= 23)
                    {
                        string exchange = cols[2];
                        string kind = cols[3];
                        string code = cols[4];
                        int ym = 0;
                        int.TryParse(cols[5], out ym);
                        double strike;
                        double.TryParse(cols[6], out strike);
                        string callPut = cols[7];
                        Symbol symbol = null;

                        // Kind "0" becomes a future and kind "1" an option; other kinds are
                        // dropped. A call/put value other than "C" or "P" leaves OptType at its
                        // default.
                        switch (kind)
                        {
                            case "0":
                                symbol = new Symbol(code, null, default(MarketType), default(CommodityCategory))
                                {
                                    Cate = CommodityCategory.Future,
                                    Market = MarketType.RCOP,
                                    YYYYMM = ym,
                                    M_Exchange = exchange
                                };
                                break;
                            case "1":
                                symbol = new Symbol(code, null, default(MarketType), default(CommodityCategory))
                                {
                                    Cate = CommodityCategory.Option,
                                    Market = MarketType.RCOP
                                };
                                symbol.OptType = callPut == "C" ? OptionType.Call : callPut == "P" ? OptionType.Put : default(OptionType);
                                symbol.OptStrikPrice = strike;
                                symbol.YYYYMM = ym;
                                symbol.M_Exchange = exchange;
                                break;
                        }

                        if (symbol != null)
                        {
                            int buyQty = 0;
                            int sellQty = 0;
                            int.TryParse(cols[8], out buyQty);
                            int.TryParse(cols[9], out sellQty);
                            int netQty = buyQty - sellQty;
                            if (netQty != 0)
                            {
                                RpInventory inv = new RpInventory();
                                inv.Account = acc;
                                inv.Symbol = symbol;
                                inv.BuySell = netQty >= 0 ? BuySell.Buy : BuySell.Sell;
                                inv.Market = MarketType.RCOP;
                                inv.Quantity = Math.Abs(netQty);
                                inventories.Add(inv);
                            }
                        }
                    }
                }
            }

            if (inventories.Count > 0)
            {
                OnQueryInventoryReply?.Invoke(inventories.ToArray());
            }
        }

        protected override void doQueryOrder(AccRec acc)
        {
        }

        private bool EnableConnect(IBrokerConnectParam cParam)
        {
            // Resets the account list and both login flags before logging in. Accounts are filled
            // again only when each session's 102 general report arrives.
            _AccRecs.Clear();
            _isFutLogin = false;
            _isFrFutLogin = false;

            string connId = cParam.ConnectID;
            string connPwd = cParam.ConnectPwd;
            string url = cParam.ConnectHost;

            string rmsg = "";

            try
            {
                string rcode = client.Login(connId, connPwd, url, out rmsg);

                // "101" is the only accepted login result. Any other code, or an exception from
                // Login, reports FAIL and returns false.
                if (rcode != "101")
                {
                    ErrorLog(string.Format("登入失敗: code={0}, message={1}", rcode, rmsg));
                    doConnectionState(StateFlag.FAIL, string.Format("登入失敗: code={0}, message={1}", rcode, rmsg));
                    return false;
                }
            }
            catch (Exception ex)
            {
                ErrorLog(string.Format("連線錯誤: message = {0}", ex.Message));
                doConnectionState(StateFlag.FAIL, string.Format("連線錯誤: message = {0}", ex.Message));
                return false;
            }

            // STARTED only means the login call was accepted. CONNECTED or LOGINFAIL follows from
            // OnGeneralReport once both sessions have reported.
            doConnectionState(StateFlag.STARTED, string.Format("連線中.... Host={0}, Id={1})", url, connId));
            InfoLog(string.Format("連線中.... Host={0}, Id={1})", url, connId));
            return true;
        }

        /// <summary>
        /// Clears both login flags before logging out. DISCONNECTED is raised only when Logout
        /// returns "103"; other codes are just logged.
        /// </summary>
        private void DisableConnect()
        {
            _isFutLogin = false;
            _isFrFutLogin = false;

            string rmsg = "";
            if (client != null)
            {
                string state = client.Logout(out rmsg);
                if (state == "103")
                {
                    doConnectionState(StateFlag.DISCONNECTED, rmsg);
                }

                InfoLog(string.Format("Disconnecting.... code={0}, msg={1}", state, rmsg));
            }
            else
            {
                ErrorLog("Disconnect fail, client is null");
            }
        }

        /// <summary>
        /// Loads the accounts of one session into the shared _AccRecs and returns whether the list
        /// is non-empty. outAccs is set to that same _AccRecs instance, so it reflects accounts
        /// from both sessions. Each failure to load a signer appends its message to err, so several
        /// accounts can add several lines.
        /// </summary>
        private bool QueryAccountInfo(FutMarket market, out AccRecs outAccs, out string err)
        {
            outAccs = _AccRecs;
            err = string.Empty;

            string rc = null;
            string rMsg = string.Empty;

            switch (market)
            {
                case FutMarket.Fut:
                    rc = client.FQueryAccountInfo(out rMsg);
                    break;
                case FutMarket.FrFut:
                    rc = client.FFQueryAccountInfo(out rMsg);
                    break;
                default:
                    err = string.Format("QueryAccountInfo not support Market({0})", market);
                    return false;
            }

            InfoLog(string.Format("QueryAccountInfo({0}, {1}, {2})", market, rc, (rMsg ?? string.Empty).Replace('\n', ';')));

            // A null code, any code other than "000", or a null message means no account rows are
            // read. The list keeps whatever it held before.
            if (rc == null || rc != "000" || rMsg == null)
            {
                err = string.Format("QueryAccountInfo fail, market = {0}, code = {1}, msg = {2}", market, rc, rMsg);
                return false;
            }

            string connId = ConnectID;

            string[] infos = rMsg.Split(new char[] { '\n' },StringSplitOptions.RemoveEmptyEntries);
            foreach (string item in infos)
            {
                string[] rowdata = item.Split(',');

                // Rows with fewer than 7 columns are ignored. The key is built from the branch and
                // account columns, so the same account seen by both sessions resolves to one key.
                if (rowdata.Length >= 7)
                {
                    string accKey = AccRec.GenerateAccKey(rowdata[(int)AccountInfo.BrkNo], rowdata[(int)AccountInfo.AcNo], "");

                    AccRec acc = AccRec.FetchAccRec(accKey);
                    acc.ID = ConnectID;

                    // An account already in the list only gains this session's market flag. For
                    // example, if the domestic report added it with TWSEOP, the foreign report ORs
                    // in RCOP, so doQueryInventory queries both sides for it.
                    if (_AccRecs.GetAccRec(ref acc))
                    {
                        if (market == FutMarket.Fut)
                        {
                            acc.AccMarket |= AccMarket.TWSEOP;
                        }
                        else if (market == FutMarket.FrFut)
                        {
                            acc.AccMarket |= AccMarket.RCOP;
                        }
                    }
                    else
                    {
                        if (market == FutMarket.Fut)
                        {
                            acc.AccMarket |= AccMarket.TWSEOP;
                        }
                        else if (market == FutMarket.FrFut)
                        {
                            acc.AccMarket |= AccMarket.RCOP;
                        }

                        acc.AccName = rowdata[(int)AccountInfo.Name];
                        acc.ID = ConnectID;

                        ConcordsDigSgn.ConcordsDigSgnCreater signer = new ConcordsDigSgn.ConcordsDigSgnCreater();
                        string cErr;
                        // A new account is added to _AccRecs and its row stored for GetAeNo only
                        // when its certificate loads. Otherwise it is left out and the signer
                        // error is collected.
                        if (acc.LoadDigSgnCreater(signer, "CONCORDS", connId, out cErr))
                        {
                            _AccRecs.Add(acc);
                            if (_accAgentMap.ContainsKey(accKey))
                                _accAgentMap[accKey] = rowdata;
                            else
                                _accAgentMap.Add(accKey, rowdata);
                        }
                        else
                        {
                            err += cErr + "\r\n";
                            continue;
                        }
                    }
                }
            }

            return _AccRecs.Count > 0;
        }

        /// <summary>
        /// Runs under _connectLocker for each session's general report. Code 102 marks that side as
        /// logged in; the foreign side loads the commodity table before its accounts. The final
        /// CONNECTED or LOGINFAIL decision is made only when both flags are true, so a
        /// single-session success only logs that it is waiting. Codes 104, 105 and 211 go to
        /// LoginFail, and other codes are only logged.
        /// </summary>
        private void OnGeneralReport(FutMarket market, string code, string msg)
        {
            InfoLog(string.Format("登入連線回報({0}, {1}, {2})", market, code, msg));

            switch (code)
            {
                case "102":             // 內外期全部登入成功。(雙登入)
                    {
                        if (market == FutMarket.Fut)
                            _isFutLogin = true;
                        if (market == FutMarket.FrFut)
                        {
                            _isFrFutLogin = true;
                            // Loading the commodity table here means foreign orders sent before
                            // this report are formatted without tick data, because
                            // GetRfCommodityInfo returns null until then.
                            QueryRfCommodity();
                        }

                        doConnectionState(StateFlag.CONNECTIONING, string.Format("Market[{0}]: {1}", market, msg));

                        string err;
                        AccRecs accs;
                        // The result is ignored; the check below reads _AccRecs directly, and err
                        // carries only this session's signer errors into the LOGINFAIL message.
                        QueryAccountInfo(market, out accs , out err);

                        if (_isFutLogin && _isFrFutLogin)
                        {
                            InfoLog("內外期連線成功");
                            if (_AccRecs.Count > 0)
                            {
                                InfoLog("登入連線回報(連線成功)");
                                OnCanTradeAccList?.Invoke(_AccRecs, "");
                                doConnectionState(StateFlag.CONNECTED, "連線成功");
                            }
                            else
                            {
                                InfoLog("登入連線回報(連線失敗: 無可用帳號)");
                                OnCanTradeAccList?.Invoke(null, err);
                                doConnectionState(StateFlag.LOGINFAIL, "無可用帳號: " + err);
                            }
                        }
                        else
                        {
                            InfoLog(string.Format("等待另一條連線回報: 內期={0}, 外期={1}", _isFutLogin, _isFrFutLogin));
                        }    
                    }
                    break;
                case "104":             // 登入失敗，請確認或重新登入。
                case "105":             // 系統忙碌中，請稍後再嘗試。
                case "211":             // 系統未連線，請重新登入。
                    LoginFail(market, string.Format("Market[{0}]: {1}, {2}", market, code, msg));
                    break;
            }

        }

        /// <summary>
        /// Timer callback, running on a thread-pool thread. It disarms itself first, then tries one
        /// login with the saved parameters. On any code other than "101", or on an exception, it
        /// reports FAIL and rearms for another attempt in 3000 ms, so retries continue every three
        /// seconds until a login is accepted. A null client gives a null code, which also counts as
        /// failure.
        /// </summary>
        private void Timer_Reconnect(object state)
        {
            this._reConnectTimer.Change(Timeout.Infinite, Timeout.Infinite);
            try
            {
                string rmsg = "";
                string rcode = client?.Login(_connParam.ConnectID, _connParam.ConnectPwd, _connParam.ConnectHost, out rmsg);
                InfoLog("連線異常-頻繁重複登入，重新登入...");

                if (rcode != "101")
                {
                    throw new Exception(string.Format("result={0}, msg={1}", rcode, rmsg));
                }
            }
            catch (Exception ex)
            {
                ErrorLog(string.Format("連線異常-頻繁重複登入，重新登入失敗: message = {0}", ex.Message));
                doConnectionState(StateFlag.FAIL, string.Format("連線異常-頻繁重複登入，重新登入失敗: message = {0}", ex.Message));
                this._reConnectTimer.Change(1000 * 3, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Not guarded by _connectLocker. Most codes reset only the reporting session's flag
        /// through LoginFail. Code 998 clears both flags, logs out and arms the re-login timer for
        /// 3000 ms; if client is null, no retry is scheduled.
        /// </summary>
        private void OnErrorReport(FutMarket market, string code, string msg)
        {
            InfoLog(string.Format("連線異常回報({0}, {1}, {2})", market, code, msg));

            string allMsg = string.Format("Market[{0}]: {1}, {2}", market, code, msg);

            switch (code)
            {
                case "201":
                    LoginFail(market, allMsg);
                    break;
                case "203":             // 交易時間已過，請確認交易時間。
                    LoginFail(market, allMsg);
                    break;
                case "211":             // 系統未連線，請重新登入。
                    LoginFail(market, allMsg);
                    break;
                case "215":             // 連線逾時，請確認連線狀態 。
                    LoginFail(market, allMsg);
                    break;
                case "998":             // 頻繁重複登入。
                    {
                        _isFutLogin = false;
                        _isFrFutLogin = false;

                        doConnectionState(StateFlag.AUTOCONNECTING, allMsg);
                        if (client != null)
                        {
                            // The logout message overwrites msg, which has already been folded
                            // into allMsg above, so the connection-state text still shows the
                            // original report.
                            client.Logout(out msg);
                            InfoLog("連線異常-頻繁重複登入，執行Logout後三秒重新登入: msg=" + msg);

                            this._reConnectTimer.Change(1000 * 3, Timeout.Infinite);
                        }
                    }
                    break;
                case "999":             // 系統故障。
                default:
                    LoginFail(market, allMsg);
                    break;
            }
        }

        /// <summary>
        /// Clears only the flag of the session that failed. AUTOCONNECTING is raised only when both
        /// flags are false, so while the other session is still up the failure is just logged.
        /// </summary>
        private void LoginFail(FutMarket market, string msg)
        {
            if (market == FutMarket.Fut)
            {
                _isFutLogin = false;
                InfoLog(string.Format("重設內期(Fut)連線狀態：{0}", _isFutLogin));
            }
                
            if (market == FutMarket.FrFut)
            {
                _isFrFutLogin = false;
                InfoLog(string.Format("重設外期(FrFut)連線狀態：{0}", _isFrFutLogin));
            }

            if (!_isFutLogin && !_isFrFutLogin)
            {
                doConnectionState(StateFlag.AUTOCONNECTING, msg);
            }
        }

        /// <summary>
        /// Loads the foreign commodity table. A code other than "000" leaves the existing map
        /// unchanged. Each row with at least 14 columns creates or refreshes the entry for its
        /// commodity number in column 1; shorter rows are skipped.
        /// </summary>
        void QueryRfCommodity()
        {
            string rcode;
            string rdata;

            rcode = client.FFQueryCommo(out rdata);

            InfoLog(string.Format("查詢外期商品 rCode={0}", rcode));

            if (rcode != "000")
                return;  //查詢失敗

            foreach (string mdata in rdata.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] info = mdata.Split(',');

                if (info.Length >= 14)
                {
                    InfoLog("載入外期商品: " + mdata);
                    string comno = info[1];
                    RfCommodityInfo cinfo;
                    if (!_rfCommodityMap.TryGetValue(comno, out cinfo))
                    {
                        cinfo = new RfCommodityInfo();
                        cinfo.Comno = comno;
                        _rfCommodityMap.Add(comno, cinfo);
                    }

                    cinfo.OrigData = mdata;
                    cinfo.ExhID = info[0];
                    cinfo.Display = info[2];
                    cinfo.ContractSize = info[3];
                    cinfo.Denominator = info[4];
                    cinfo.Tickunit = info[5];
                    cinfo.Limitqty = info[6];
                    cinfo.Opentime = info[7];
                    cinfo.Closetime = info[8];
                    cinfo.Currency = info[9];
                    cinfo.Tradeflag = info[10];
                    cinfo.Showflag = info[11];
                    cinfo.Dtradeflag = info[12];
                    cinfo.Dtovertime = info[13];
                }
            }
        }

        /// <summary>
        /// Returns null for a null ID or an ID not present in _rfCommodityMap. SendFrOrder then
        /// keeps the symbol's own exchange and the unconverted prices.
        /// </summary>
        RfCommodityInfo GetRfCommodityInfo(string symbolID)
        {
            if(symbolID != null && _rfCommodityMap.TryGetValue(symbolID, out RfCommodityInfo commodity))
            {
                return commodity;
            }
            return null;
        }

        /// <summary>
        /// Rebuilds a price from the parts AssignPriceParts produces: integer part plus the
        /// numerator scaled down by powers of ten. Example with denominator 32, jump 1 and price
        /// 100.25: the parts are "100" and "8"; pow is the digit count of "33", which is 2; the
        /// fraction becomes 8/100, so the result is 100.08. With denominator 1 the numerator is
        /// added unscaled, which is 0 when the part is empty.
        /// </summary>
        public void GetRFPrice(int denominator, double jump, string strPrice, double dPrice, out double price)
        {
            string IntPrice = "0";
            string FraPrice = "0";
            string PriceDen = string.Empty;

            AssignPriceParts(strPrice, dPrice, out IntPrice, out FraPrice, out PriceDen, denominator, jump);

            double dIntPrice = 0;
            double dFraPrice = 0;
            double.TryParse(IntPrice, out dIntPrice);
            double.TryParse(FraPrice, out dFraPrice);

            // pow counts the digits of denominator+jump with any '.' removed. For example, 4 +
            // 0.25 gives "4.25", then "425", so pow is 3. The value depends on the current
            // culture's number formatting.
            int pow = (denominator + jump).ToString().Replace(".", string.Empty).Length;

            if (denominator != 1)
            {
                if (jump < 1)
                {
                    // Length of a substring that starts at the '.' and has one character fewer
                    // than the digits after it. For a jump of 0.25, "0.25" gives Substring(1, 2) =
                    // ".2", so decimalLen is 2. With denominator 4 and numerator 2, that gives
                    // 2*100/1000 = 0.2.
                    int decimalLen = jump.ToString().Substring(jump.ToString().IndexOf('.'), jump.ToString().Length - jump.ToString().IndexOf('.') - 1).Length;
                    dFraPrice = dFraPrice * Math.Pow(10, decimalLen) / Math.Pow(10, pow);
                }
                else
                {
                    dFraPrice = dFraPrice / Math.Pow(10, pow);
                }                
                price = dIntPrice + dFraPrice;
            }
            else
            {
                price = dIntPrice + dFraPrice;
            }
        }

        /// <summary>
        /// Splits a price into integer part, numerator and denominator strings. An empty or zero
        /// price sets all three to null, so GetRFPrice's parses fail and the result is 0.
        /// </summary>
        public void AssignPriceParts(string pri, double origpri, out string p1, out string p2, out string p3, int den, double jump)
        {
            double priNum = 0;
            double.TryParse(pri, out priNum);

            if (String.IsNullOrEmpty(pri) || priNum == 0)
            {
                p1 = p2 = p3 = null;
                return;
            }
            // Fractional path for any denominator above 1 or any jump other than 1. The fraction
            // of origpri is expressed in units of the denominator, e.g. 10.5 with denominator 4
            // gives numerator 2. A plain decimal tick with denominator 1, such as jump 0.25, also
            // takes this path, where the numerator equals the raw fraction.
            if (den > 1 || jump != 1)
            {
                p1 = ((int)origpri).ToString();
                double fraPrice = (origpri - Math.Truncate(origpri)) * den;
                if (fraPrice % jump == 0)
                {
                    p2 = fraPrice.ToString();
                }
                else
                {
					// Snaps the numerator to the nearest multiple of jump. For example, 7.3 with
					// jump 0.5 becomes Math.Round(14.6) * 0.5 = 7.5. Math.Round's default midpoint
					// rule applies to exact halves.
					p2 = (Math.Round(fraPrice / jump, 0) * jump).ToString();
				}
                p3 = den.ToString();
            }
            else
            {
                // Whole-number quoting (denominator 1, jump 1) keeps the original price string as
                // the integer part, with an empty numerator and "1" as the denominator.
                p1 = pri;
                p2 = string.Empty;
                p3 = "1";
            }
        }

        #region 送單作業

        /// <summary>
        /// Signs and sends a domestic new order. Only result "121" counts as accepted; then the
        /// order is registered in _orderPool under the message WorkID, which later ack replies are
        /// looked up by. A rejected send raises ORDER_FAILED. An exception anywhere, including from
        /// signing or a null signer, raises RESPONSE_FAILED with the full quantity.
        /// </summary>
        private bool SendTWOrder(ConcordOrder order)
        {
            if (order.O_PType == OrderPType.Stop)
            {
                // 康和API不支援台期的停單
                WarnLog("台灣期權不支援停止單");
                OnOrderReply?.Invoke(OrderReplyFlag.RESPONSE_FAILED, order, "台灣期權不支援停止單", 0);
                return false;
            }

            try
            {
                AccRec acc = order.AccRec;
                ConcordsDigSgnCreater signer = acc.DigSgnCreater as ConcordsDigSgnCreater;
                // Signing runs before ClearText, CertNo and IDNO are read from the same signer
                // object. All three plus the signature go into the outgoing message.
                string signresult = GetSignNewOrderString(order);
                string clearText = signer.ClearText;
                string certNo = signer.CertNo;
                string idno = signer.IDNO;
                string AE = GetAeNo(acc);

                // The WorkID is read before the message is built, and the same value is used as
                // the pool key and in every log line for this send.
                FutMessage msg = new FutMessage();
                string wid = msg.WorkID;

                string on = msg.NewOrder(acc.BranchNo, acc.AccNo,
                    order.Symbol.Cate == CommodityCategory.Future ? "F" : "O",
                    order.LegType,
                    order.Symbol.O_SymbolCode, order.OrdCond, order.OffSet, order.PriceType,
                    order.O_BSCode1, order.O_Quantity.ToString(), order.O_Price,
                    AE, clearText, signresult, certNo, idno);

                InfoLog(string.Format("Send: {0}", on));

                string resultCode = client.FOrderNew(on, out string msgOut);

                if (resultCode != "121")
                {
                    WarnLog(string.Format("送單失敗: TradeID={0}, OrderID={1}, RegID={2}, SendingKey={3}, Code={4}, Msg={5}",
                        order.TradeID, order.OrderID, order.RegID, wid, resultCode, msgOut));
                    OnOrderReply?.Invoke(OrderReplyFlag.ORDER_FAILED, order, msgOut, order.O_Quantity);

                    return false;
                }

                _orderPool.OnOrderSend(wid, order);
                InfoLog(string.Format("委託單已送出: TradeID={0}, OrderID={1}, RegID={2}, SendingKey={3}, Code={4}, Msg={5}",
                    order.TradeID, order.OrderID, order.RegID, wid, resultCode, msgOut));

                return true;
            }
            catch (Exception ex)
            {
                WarnLog(string.Format("送單異常: TradeID={0}, OrderID={1}, RegID={2}, Exception={3}",
                     order.TradeID, order.OrderID, order.RegID, ex.Message));
                OnOrderReply?.Invoke(OrderReplyFlag.RESPONSE_FAILED, order, ex.Message, order.O_Quantity);

                return false;
            }
        }

        /// <summary>
        /// Signs and sends a foreign new order, which may have a second leg. An empty OrdCond is
        /// rejected before any signing. The exchange and both prices are taken from the commodity
        /// table when the symbol is in it. Result handling matches SendTWOrder: "121" registers the
        /// WorkID, anything else is ORDER_FAILED, and exceptions are RESPONSE_FAILED.
        /// </summary>
        private bool SendFrOrder(ConcordFrOrder order)
        {
            if (string.IsNullOrEmpty(order.OrdCond))
            {
                string errmsg = $"交易所 {order.Symbol?.M_Exchange} 無對應委託條件值";
                this.WarnLog(errmsg);
                this.OnOrderReply?.Invoke(OrderReplyFlag.RESPONSE_FAILED, order, errmsg, 0);
                return false;
            }

            try
            {
                AccRec acc = order.AccRec;
                RfMessage msg = new RfMessage();
                string wid = msg.WorkID;
                InfoLog(string.Format("簽章作業. WorkID={0}", wid));

                ConcordsDigSgnCreater signer = acc.DigSgnCreater as ConcordsDigSgnCreater;
                string signresult = GetSignNewOrderString(order);
                string clearText = signer.ClearText;
                string certNo = signer.CertNo;
                string idno = signer.IDNO;
                string AE = GetAeNo(acc);

                Symbol sb = order.Symbol;
                string ex = sb.O_Exchange;

                string code = sb.SymbolID;
                string ym = sb.YYYYMM.ToString();
                double sprice = sb.OptStrikPrice;
                // Single-leg call/put flag: "C" or "P" for options and "N" otherwise. The second
                // leg uses the same scheme but decides by Cate2.
                string pc = sb.IsOption ? (sb.OptType == OptionType.Call ? "C" : "P") : "N";

                string code2 = "";
                string comkind2 = "";
                string bs2 = "";
                string ym2 = "";
                double sprice2 = sb.OptStrikPrice2;
                string pc2 = "";
                // The second-leg fields stay empty strings unless Side2 is set. sprice2 is always
                // taken from the symbol, even for single-leg orders.
                if (sb.Side2 != BrokerSymbolSide2.N)
                {
                    bs2 = order.O_BSCode2;
                    comkind2 = sb.Cate2 == CommodityCategory.Future ? "F" : "O";
                    code2 = sb.SymbolID2;
                    ym2 = sb.YYYYMM2.ToString();
                    pc2 = sb.Cate2 == CommodityCategory.Option ? (sb.OptType2 == OptionType.Call ? "C" : "P") : "N";
                }

                double price = order.O_Price;
                double tprice = order.O_TriggerPrice;

                // When the commodity is known, its ExhID replaces the symbol's exchange. Both the
                // limit and trigger prices are rewritten through GetRFPrice with the table's
                // denominator and tick. Unparsable table values become 0, which sends the price
                // through the fractional path of AssignPriceParts.
                RfCommodityInfo cinfo = GetRfCommodityInfo(sb.SymbolID);
                if (cinfo != null)
                {
                    ex = cinfo.ExhID;
                    int den;
                    int.TryParse(cinfo.Denominator, out den);
                    double jump;
                    double.TryParse(cinfo.Tickunit, out jump);
                    GetRFPrice(den, jump, price.ToString(), price, out price);
                    GetRFPrice(den, jump, tprice.ToString(), tprice, out tprice);

                    InfoLog("外期跳動點原始資料: " + cinfo.OrigData);
                    InfoLog(string.Format("外期跳動點計算: 分母={0}, 最小跳動點={1}, 價格={2}, 停止價={3}",
                        den, jump, price, tprice));
                }

                string on = msg.NewOrder(acc.BranchNo, acc.AccNo, "O",
                    ex,
                    order.LegType, order.O_BSCode1, order.Symbol.Cate == CommodityCategory.Future ? "F" : "O",
                    code, ym, sprice,
                    pc,
                    bs2, comkind2, code2, ym2, sprice2, pc2,
                    order.PriceType, price, 0, 0, tprice, 0, 0, order.O_Quantity.ToString(),
                    order.DayTradeFlag, order.OrdCond, order.OffSet,
                    AE, clearText, signresult, certNo, idno);

                InfoLog(string.Format("Send: {0}", on));

                string resultCode = client.FFOrderNew(on, out string msgOut);

                if (resultCode != "121")
                {
                    WarnLog(string.Format("送單失敗: TradeID={0}, OrderID={1}, RegID={2}, SendingKey={3}, Code={4}, Msg={5}",
                        order.TradeID, order.OrderID, order.RegID, wid, resultCode, msgOut));
                    OnOrderReply?.Invoke(OrderReplyFlag.ORDER_FAILED, order, msgOut, order.O_Quantity);

                    return false;
                }

                _orderPool.OnOrderSend(wid, order);
                InfoLog(string.Format("委託單已送出: TradeID={0}, OrderID={1}, RegID={2}, SendingKey={3}, Code={4}, Msg={5}",
                    order.TradeID, order.OrderID, order.RegID, wid, resultCode, msgOut));

                return true;
            }
            catch (Exception ex)
            {
                WarnLog(string.Format("送單異常: TradeID={0}, OrderID={1}, RegID={2}, Exception={3}",
                     order.TradeID, order.OrderID, order.RegID, ex.Message));
                OnOrderReply?.Invoke(OrderReplyFlag.RESPONSE_FAILED, order, ex.Message, order.O_Quantity);

                return false;
            }
        }

        #endregion

        #region 刪單作業

        /// <summary>
        /// Signs and sends a domestic cancel that references OrigOrderKey and OrderNo;
        /// ProcessOrderReply sets both when the original order is accepted. Only result "123"
        /// counts as sent, and then the cancel is registered in _orderPool under the WorkID.
        /// Rejections and exceptions are only logged; no OnOrderReply is raised here.
        /// </summary>
        private bool CancelTWOrder(ConcordOrder order)
        {
            try
            {
                AccRec acc = order.AccRec;
                ConcordsDigSgnCreater signer = acc.DigSgnCreater as ConcordsDigSgnCreater;
                string signresult = GetSignCancelOrderString(order);
                string clearText = signer.ClearText;
                string certNo = signer.CertNo;
                string idno = signer.IDNO;
                string AE = GetAeNo(acc);

                FutMessage msg = new FutMessage();
                string wid = msg.WorkID;

                string on = msg.CancelOrder(order.OrigOrderKey, order.OrderNo,
                    acc.BranchNo, acc.AccNo,
                    order.Symbol.Cate == CommodityCategory.Future ? "F" : "O",
                    order.LegType,
                    order.Symbol.O_Code, order.OrdCond, order.OffSet, order.PriceType,
                    order.O_BSCode1, order.O_Quantity.ToString(), order.O_Price,
                    AE, clearText, signresult, certNo, idno);

                InfoLog(string.Format("Cancel: {0}", on));

                string resultCode = client.FOrderDelete(on, out string msgOut);

                if (resultCode != "123")
                {
                    WarnLog(string.Format("刪單委託失敗: TradeID={0}, OrderID={1}, RegID={2}, SendingKey={3}, Code={4}, Msg={5}",
                        order.TradeID, order.OrderID, order.RegID, wid, resultCode, msgOut));
                    return false;
                }

                _orderPool.OnOrderCancel(wid, order);
                InfoLog(string.Format("刪單委託已送出: TradeID={0}, OrderID={1}, RegID={2}, SendingKey={3}, Code={4}, Msg={5}",
                    order.TradeID, order.OrderID, order.RegID, wid, resultCode, msgOut));

                return true;
            }
            catch (Exception ex)
            {
                WarnLog(string.Format("刪單異常: TradeID={0}, OrderID={1}, RegID={2}, Exception={3}",
                     order.TradeID, order.OrderID, order.RegID, ex.Message));

                return false;
            }
        }

        /// <summary>
        /// Foreign cancel built from the same symbol fields as SendFrOrder, but using the symbol's
        /// own O_Exchange and raw prices, without the commodity-table conversion. Unlike the
        /// new-order path, the second-leg fields are always filled, with "N" or "F" defaults for
        /// single-leg symbols. Success and failure handling matches CancelTWOrder.
        /// </summary>
        private bool CancelFrOrder(ConcordFrOrder order)
        {
            try
            {
                AccRec acc = order.AccRec;
                ConcordsDigSgnCreater signer = acc.DigSgnCreater as ConcordsDigSgnCreater;
                string signresult = GetSignCancelOrderString(order);
                string clearText = signer.ClearText;
                string certNo = signer.CertNo;
                string idno = signer.IDNO;
                string AE = GetAeNo(acc);

                RfMessage msg = new RfMessage();
                string wid = msg.WorkID;

                string on = msg.CancelOrder(order.OrderNo, order.AccRec.BranchNo, order.AccRec.AccNo,
                    "O",
                    order.Symbol.O_Exchange,
                    order.LegType, order.O_BSCode1, order.Symbol.Cate == CommodityCategory.Future ? "F" : "O",
                    order.Symbol.SymbolID, string.Format("{0}", order.Symbol.YYYYMM), order.Symbol.OptStrikPrice, (order.Symbol.IsOption ? (order.Symbol.OptType == OptionType.Call ? "C" : "P") : "N"),
                    order.O_BSCode2, order.Symbol.Cate2 == CommodityCategory.Future ? "F" : "O", order.Symbol.O_Code2, string.Format("{0}", order.Symbol.YYYYMM2), order.Symbol.OptStrikPrice2, (order.Symbol.Cate2 == CommodityCategory.Option ? (order.Symbol.OptType2 == OptionType.Call ? "C" : "P") : "N"),
                    order.PriceType, order.O_Price, 0, 0, order.O_TriggerPrice, 0, 0, order.O_Quantity.ToString(), order.DayTradeFlag,
                    order.OrdCond, order.OffSet, AE, clearText, signresult, certNo, idno);

                InfoLog(string.Format("Cancel: {0}", on));

                string resultCode = client.FFOrderDelete(on, out string msgOut);

                if (resultCode != "123")
                {
                    WarnLog(string.Format("刪單委託失敗: TradeID={0}, OrderID={1}, RegID={2}, SendingKey={3}, Code={4}, Msg={5}",
                        order.TradeID, order.OrderID, order.RegID, wid, resultCode, msgOut));
                    return false;
                }

                _orderPool.OnOrderCancel(wid, order);
                InfoLog(string.Format("刪單委託已送出: TradeID={0}, OrderID={1}, RegID={2}, SendingKey={3}, Code={4}, Msg={5}",
                    order.TradeID, order.OrderID, order.RegID, wid, resultCode, msgOut));

                return true;
            }
            catch (Exception ex)
            {
                WarnLog(string.Format("刪單異常: TradeID={0}, OrderID={1}, RegID={2}, Exception={3}",
                     order.TradeID, order.OrderID, order.RegID, ex.Message));
                return false;
            }
        }

        #endregion

        #region 委託回報處理

        /// <summary>
        /// Entry point for order reports from both sessions. Only code "000" is parsed. Tag 35 must
        /// be "8" or "9". Tag 150 then selects the handler: single-character values I, 0, 4, 8 and
        /// F, or the two-character forms P0, P4 and P8. Any other value, or a missing tag, is
        /// dropped without a reply.
        /// </summary>
        private void OnOrderReport(FutMarket market, string code, string msg)
        {
            InfoLog(string.Format("接收回報: Market={0}, Code={1}, Msg={2}", market, code, msg));
            if (code != null && code == "000")
            {
                MessageBuilder msgb = new MessageBuilder(msg);

                var mt = msgb["35"];

                if (mt == null) return;

                if (mt == "8" || mt == "9")
                {
                    //FE,FF 執行方式須由BRKSeq 電文的"本文種類"決定
                    var ext = msgb["150"];      //8 or 9 Execution type
                    var sts = msgb["103"];      // FE, FF Order status
                    InfoLog("MsgType=" + mt + ", ExecType=" + ext + ", StateCode=" + sts);
                    if (ext != null)
                    {
                        switch (ext.Length)
                        {
                            case 1:
                                switch (ext[0])
                                {
                                    case 'I':
                                        //本文為6004
                                        OnOrderAckImp(market, msgb);
                                        break;
                                    case '0':
                                        //限價或市價委託成功, 全部成交或全部取消時產生證券委託回報的接收後通知電文本文
                                        OnOrdRptImp(market, msgb);
                                        break;
                                    case '4':
                                        //刪除或改價委託成功
                                        OnOrdCancelImp(market, msgb);
                                        break;
                                    case '8':
                                        //委託失敗, 規格審查3 檢查不通過所產生之失敗通知電文本文
                                        OnOrdErrImp(market, msgb);
                                        break;
                                    // Fills on the domestic side are matched only when tag 103 is
                                    // "00". Status "47" or "48" is treated as a rejection that
                                    // cancels the order, and any other status is ignored. Foreign
                                    // fills are always matched.
                                    case 'F':
                                        //成交
                                        if (market == FutMarket.Fut)
                                        {
                                            if (sts == "00")
                                            {
                                                OnOrdMatImp(market, msgb);
                                            }
                                            else if (sts == "47" || sts == "48")
                                            {
                                                OnOrdDynamicRejectImp(market, msgb);
                                            }
                                        }
                                        else
                                        {
                                            OnOrdMatImp(market, msgb);
                                        }
                                        break;
                                }
                                break;
                            // Only the second character is switched on, so the full string is
                            // compared again to accept exactly P0, P4 or P8.
                            case 2:
                                switch (ext[1])
                                {
                                    case '0':
                                        if (ext == "P0")
                                        {
                                            OnOrdRptImp(market, msgb);      // 適用於內/外期個股期/期交所指數期貨/選擇權
                                        }
                                        break;
                                    case '4':
                                        if (ext == "P4")
                                        {
                                            OnOrdCancelImp(market, msgb);
                                        }
                                        break;
                                    case '8':
                                        if (ext == "P8")
                                        {
                                            OnOrdErrImp(market, msgb);
                                        }
                                        break;
                                }
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Turns a send acknowledgement into a send reply keyed by tag 20103. A report key of all
        /// zeros marks the send as failed; any other value is a successful ack carrying that key.
        /// </summary>
        private void OnOrderAckImp(FutMarket market, MessageBuilder msgb)
        {
            string ackKey = msgb["20103"];
            string reportKey = msgb["11"];
            string msg = msgb["20102"];

            InfoLog(string.Format("下單回報：SendingKey={0}, AckKey={1}, msg={2}",
                ackKey, reportKey, msg));
            ReplyWork reply;
            if (reportKey == "00000000000")
            {
                reply = ReplyWork.BuildSendFailedReply(ackKey, reportKey, msg, msgb);
            }
            else
            {
                reply = ReplyWork.BuildSendOKReply(ackKey, reportKey, msg, msgb);
            }

            _orderPool.SendWork(reply);
        }

        /// <summary>
        /// 此回報是新單委託被成功受理且曝露到行情市場的通知
        /// </summary>
        /// <param name="msgb"></param>
        private void OnOrdRptImp(FutMarket market, MessageBuilder msgb)
        {
            // The key used to find the order is tag 11 on the domestic side and tag 41 on the
            // foreign side.
            string ackKey = msgb["11"];
            if (market == FutMarket.FrFut)
            {
                ackKey = msgb["41"]; //外期
            }

            string ordno = msgb["37"];  //ORDER NO
            string rptKey = (market == FutMarket.FrFut) ? ordno : ackKey;   //外期用ORDERNO對應RT00, 期貨用ACK

            ReplyWork reply = ReplyWork.BuildOrderOKReply(ackKey, rptKey, ordno, "", msgb);

            _orderPool.SendWork(reply);
        }

        /// <summary>
        /// Records the mapping only when the order already has an OrigOrderKey. A later entry for
        /// the same ack key overwrites the earlier one.
        /// </summary>
        private void SaveCancelOrder(string ackKey, Order order)
        {
            if (!string.IsNullOrEmpty(order.OrigOrderKey))
            {
                _cancelOrderMap[ackKey] = order.OrigOrderKey;
            }
        }

        /// <summary>
        /// 刪除或改價已委託成功
        /// Cancel都會把母單一起Cancel, 所以OrigOrderKey需指向為原本的OrderKey
        /// </summary>
        /// <param name="msgb"></param>
        private void OnOrdCancelImp(FutMarket market, MessageBuilder msgb)
        {
            //OrigOrderKey->OrderKey不一樣需要使用 Map轉換
            string ackKeyForMain = msgb["41"];      //母單委託書號
            // Tag 41 is translated through _cancelOrderMap when present, so a cancel acknowledged
            // under its own ack key is reported against the earlier order's key.
            if (_cancelOrderMap.ContainsKey(ackKeyForMain))
            {
                ackKeyForMain = _cancelOrderMap[ackKeyForMain];
            }

            ReplyWork reply;
            if (market != FutMarket.FrFut)
            {
                //期貨市場
                int remainQty = 0;
                // The domestic quantity comes from tag 38 and is sent negated; e.g. "3" becomes
                // -3. A negative or unparsable value is sent as 0.
                int.TryParse(msgb["38"], out remainQty);
                if (remainQty >= 0)
                {
                    //remainQty = 取消張數的負值
                    reply = ReplyWork.BuildCancelOKReply(ackKeyForMain, -(remainQty), 0, market.ToString(), msgb);
                }
                else
                {
                    //data error
                    reply = ReplyWork.BuildCancelOKReply(ackKeyForMain, -(0), 0, market.ToString(), msgb);
                }

                _orderPool.SendWork(reply);
            }
            else
            {
                //外期市場
                int cancelCount;
                // The foreign count from tag 20010 is sent as a positive number, unlike the
                // domestic path. A missing or unparsable value becomes -1 and is then sent as 0.
                if (!int.TryParse(msgb["20010"], out cancelCount))
                    cancelCount = -1;
                if (cancelCount >= 0)
                {
                    //remainQty = 取消張數
                    reply = ReplyWork.BuildCancelOKReply(ackKeyForMain, cancelCount, 0, market.ToString(), msgb);
                }
                else
                {
                    //data error
                    reply = ReplyWork.BuildCancelOKReply(ackKeyForMain, 0, 0, market.ToString(), msgb);
                }

                _orderPool.SendWork(reply);
            }            
        }

        /// <summary>
        /// The key is tag 11 on the domestic side and tag 41 on the foreign side. Tag 10002 "01"
        /// becomes a failed new order and "03" a failed cancel, both carrying tag 58 as the
        /// message. Any other value sends nothing.
        /// </summary>
        private void OnOrdErrImp(FutMarket market, MessageBuilder msgb)
        {
            string ackKey = msgb["11"];
            if (market == FutMarket.FrFut)
            {
                ackKey = msgb["41"];
            }
            string report = msgb["10002"];
            string rmsg = msgb["58"];

            ReplyWork reply;

            //刪除或改價失敗無法對應原始單，會無法對應下真正的FAILCANCEL的RESPONSE
            if (report == "01")     //新單
            {
                //SendErr
                reply = ReplyWork.BuildOrderFailedReply(ackKey, "", "", rmsg, msgb);
            }
            else if (report == "03")     //刪除
            {
                //CancelError
                reply = ReplyWork.BuildCancelFailedReply(ackKey, rmsg, msgb);
            }
            else
            {
                return;    //尚無其他ResultCode辨識
            }

            _orderPool.SendWork(reply);
        }

        /// <summary>
        /// 有成交即可被通知成交事件(外期)
        /// </summary>
        /// <param name="market"></param>
        /// <param name="msgb"></param>
        private void OnOrdMatImp(FutMarket market, MessageBuilder msgb)
        {
            // Foreign fills are keyed by the order number in tag 37; domestic fills are keyed by
            // tag 41. Each side uses its own transaction-time layout in tag 60. ParseExact throws
            // when tag 60 does not match that layout.
            string ackKey, dateFormat;

            if (market == FutMarket.FrFut)
            {
                ackKey = msgb["37"];
                dateFormat = "yyyy/MM/dd-HHmmss";
            }
            else
            {
                ackKey = msgb["41"];
                dateFormat = "yyyyMMdd-HHmmssff";
            }

            string ordno = msgb["37"];
            string matq = msgb["32"];            //成交數量
            string prc = msgb["31"];            //成交價格
            string cancelq = msgb["151"];        //可成交數量 - 成交數量 = 取消數量 
            string dealTime = DateTime.ParseExact(msgb["60"], dateFormat, CultureInfo.InvariantCulture).ToString("HHmmssfff");   //transact time

            InfoLog(string.Format("成交回報: ReplyKey={0}, 委託書號={1}, 成交數量={2}, 撮合取消數量={3}, 成交價格={4:#,0}",
                ackKey, ordno, matq, cancelq, prc));

            ReplyWork reply;

            int vmatq = 0;
            int.TryParse(matq, out vmatq);
            int vcancelq = 0;
            // For example, tag 151 = "5" with tag 32 = "2" gives 3 cancelled, producing a deal
            // reply for 2 and then a cancel reply of -3. An empty tag 151 leaves the cancel
            // quantity at 0.
            if (!String.IsNullOrEmpty(cancelq))
            {                
                int.TryParse(cancelq, out vcancelq);
                vcancelq -= vmatq;      //cancelq為成交數量+撮合取消數量, 需先減去成交數量才是取消數量

                InfoLog(string.Format("成交回報: ReplyKey={0}, 委託書號={1}, 未成交取消數量={2}",
                ackKey, ordno, vcancelq));
            }

            // The deal reply is sent before the cancel reply, so a partly filled IOC order records
            // its fill before the remainder is cancelled. The price is parsed with double.Parse,
            // which throws if tag 31 is not numeric.
            if (vmatq > 0)          //收到撮合成交數量
            {
                double dprc = double.Parse(prc);
                reply = ReplyWork.BuildDealReply(ackKey, vmatq, dprc, dealTime, "", msgb);
                _orderPool.SendWork(reply);
            }

            if (vcancelq > 0)       //收到撮合刪單數量(未成交刪單, IOC)                
            {
                reply = ReplyWork.BuildCancelOKReply(ackKey, -vcancelq, 0, string.Format("IOC退單，刪單量: {0}", vcancelq), msgb);
                _orderPool.SendWork(reply);
            }
        }

        /// <summary>
        /// Turns a domestic rejection that arrives as a fill with status 47 or 48 into a
        /// zero-quantity cancel-OK reply on tag 41. The order closes as cancelled, with tag 58 as
        /// the reason.
        /// </summary>
        private void OnOrdDynamicRejectImp(FutMarket market, MessageBuilder msgb)
        {
            string ackKey = msgb["41"];
            string rmsg = msgb["58"];

            ReplyWork reply = ReplyWork.BuildCancelOKReply(ackKey, 0, 0, rmsg, msgb);

            _orderPool.SendWork(reply);
        }

        #endregion

        #region 委託回報

        /// <summary>
        /// Handles the send ack matched to an order. On success, SaveCancelOrder runs before the
        /// pool is updated, so the ack key is mapped before any cancel report can arrive for it;
        /// RESPONSE_OK is then raised. On failure, ORDER_FAILED carries the order's canceled
        /// quantity.
        /// </summary>
        protected override void ProcessSendReply(ReplyWork reply, Order order)
        {
            //20102 Reply Message
            string msg = reply.Message;
            string ackkey = reply.ReportKey;

            string suc = reply.RequestSuccess ? "成功" : "失敗";
            InfoLog(string.Format("[處理下單回報(Ack)] 狀態={0}{1}, OrderID={2}, RegID={3}, SendingKey={4}, AckKey={5}, 訊息=[{6}]",
                reply.TypeString, suc, order.OrderID, order.RegID, reply.SearchKeys[0], reply.ReportKey, reply.Message));

            if (reply.RequestSuccess)       //送單成功
            {
                // The code field is 0 when the message is empty and 0xFF000001 otherwise. It is
                // formatted in decimal into the "key|code|message" string that ConcordOrderResult
                // parses.
                ConcordOrderResult result = ConcordOrderResult.ParseResult(string.Format("{0}|{1}|{2}", ackkey, string.IsNullOrEmpty(msg) ? 0L : 0xFF000001L, msg));

                SaveCancelOrder(ackkey, order);
                this._orderPool.OnSendOk(reply, order);
                this.OnOrderReply?.Invoke(OrderReplyFlag.RESPONSE_OK, order, reply.Message, 0);
            }
            else                           //送單失敗
            {
                this._orderPool.OnSendFailed(reply, order);
                this.OnOrderReply?.Invoke(OrderReplyFlag.ORDER_FAILED, order, reply.Message, order.CanceledQuantity);
            }
        }

        /// <summary>
        /// On acceptance, the report's order number becomes both OrderNo and AmendOrderKey, and the
        /// report key becomes OrigOrderKey. These are the values the cancel and cancel-signing
        /// paths send later. The pool is updated before ORDER_OK or ORDER_FAILED is raised.
        /// </summary>
        protected override void ProcessOrderReply(ReplyWork reply, Order order)
        {
            string suc = reply.RequestSuccess ? "成功" : "失敗";
            InfoLog(string.Format("[處理委託回報(Reply)] 狀態={0}{1}, OrderID={2}, RegID={3}, AckKey={4}, ReplyKey={5}, 訊息=[{6}]",
                reply.TypeString, suc, order.OrderID, order.RegID, reply.SearchKeys[0], reply.ReportKey, reply.Message));
            if (reply.RequestSuccess)       //收單成功
            {
                string ordno = reply.OrderNo;
                order.OrderNo = ordno;
                order.AmendOrderKey = ordno;

                //國內期貨刪單 P4 需OrigOrderKey，所以要用ackkey
                //外期刪單要OrderNo
                order.OrigOrderKey = reply.ReportKey;

                this._orderPool.OnOrderOk(reply, order);
                this.OnOrderReply?.Invoke(OrderReplyFlag.ORDER_OK, order, "", 0);
            }
            else
            {
                this._orderPool.OnOrderFailed(reply, order);
                this.OnOrderReply?.Invoke(OrderReplyFlag.ORDER_FAILED, order, reply.Message, order.CanceledQuantity);
            }
        }

        protected override void ProcessDealReply(ReplyWork reply, Order order)
        {
            string suc = reply.RequestSuccess ? "成功" : "失敗";
            InfoLog(string.Format("[處理成交回報(Deal)] 狀態={0}{1}, OrderID={2}, RegID={3}, ReplyKey={4}, 訊息=[{5}]",
                reply.TypeString, suc, order.OrderID, order.RegID, reply.SearchKeys[0], reply.Message));

            string dealTime;

            // A missing deal time falls back to today's midnight, which formats as "000000000".
            if (reply.DealTime == null)
                dealTime = DateTime.Today.ToString("HHmmssfff");    //這種狀況產生的補償(刪單)委託不需要成交時間
            else
                dealTime = reply.DealTime;

            order.LastTime = reply.ReceivedTime;

            var dr = DealReplyData.BuildDealbySingle(dealTime, reply.DealPrice, reply.DealQty);

            // OnDeal runs first so the order state is updated before it is read. COMPLETED is
            // reported only when the state has reached DealCompleted, otherwise PARTIALLY.
            this._orderPool.OnDeal(dr, reply, order);
            bool iscomplete = (order.State == OrderState.DealCompleted);

            this.OnDealReply?.Invoke(iscomplete ? DealReplyFlag.COMPLETED : DealReplyFlag.PARTIALLY, order, dr, "");
        }

        /// <summary>
        /// Cancel OK reports the order's canceled quantity, read after the pool has processed the
        /// reply. Cancel failure reports 0 with the reply message.
        /// </summary>
        protected override void ProcessCancelReply(ReplyWork reply, Order order)
        {
            //20102 replymessage
            string suc = reply.RequestSuccess ? "成功" : "失敗";
            InfoLog(string.Format("[處理刪單回報(Cancel)] 狀態={0}{1}, OrderID={2}, RegID={3}, Key={4}, 訊息=[{5}]",
                reply.TypeString, suc, order.OrderID, order.RegID, reply.SearchKeys[0], reply.Message));

            if (reply.RequestSuccess)       //收単成功
            {
                this._orderPool.OnCancelOk(reply, order);
                this.OnOrderReply?.Invoke(OrderReplyFlag.CANCEL_OK, order, "", order.CanceledQuantity);
            }
            else
            {
                this._orderPool.OnCancelFailed(reply, order);
                this.OnOrderReply?.Invoke(OrderReplyFlag.CANCEL_FAILED, order, reply.Message, 0);
            }
        }

        #endregion

        #region 連線事件

        /// <summary>
        /// Both general-report handlers take _connectLocker, so the two sessions' 102 reports
        /// cannot interleave their flag and account updates.
        /// </summary>
        private void Client_OnFGeneralReport(string code, string msg)
        {
            lock (_connectLocker)
            {
                OnGeneralReport(FutMarket.Fut, code, msg);
            }
        }

        private void Client_OnFFGeneralReport(string code, string msg)
        {
            lock (_connectLocker)
            {
                OnGeneralReport(FutMarket.FrFut, code, msg);
            }
        }

        /// <summary>
        /// Error reports are forwarded without taking _connectLocker.
        /// </summary>
        private void Client_OnFErrorReport(string code, string msg)
        {
            OnErrorReport(FutMarket.Fut, code, msg);
        }

        private void Client_OnFFErrorReport(string code, string msg)
        {
            OnErrorReport(FutMarket.FrFut, code, msg);
        }

        /// <summary>
        /// Order reports from each session go to the same parser, tagged with the session's market.
        /// </summary>
        private void Client_OnFOrderReport(string code, string msg)
        {
            OnOrderReport(FutMarket.Fut, code, msg);
        }

        private void Client_OnFFOrderReport(string code, string msg)
        {
            OnOrderReport(FutMarket.FrFut, code, msg);
        }

        #endregion

        #region 其他

        /// <summary>
        /// Parses a "key|code|message" reply string, or wraps separate values. The code is mapped
        /// to BrokerResultCode, and a key starting with "id=" is read as a numeric work ID instead
        /// of an order key.
        /// </summary>
        class ConcordOrderResult
        {
            public bool ParsedSuccess { get; private set; }             // 解析應答資料格式是否成功

            public int AxWorkID { get; private set; }                   // 與AP介面的工作 ID

            public string OrdKey { get; private set; }                  // 經紀商的傳送查碼

            public string RtnCode { get; private set; }                 // 返回代碼

            public string Message { get; private set; }                 // 返回訊息

            public BrokerResultCode BrokerResultCode { get; private set; }     // 經紀商回應

            public static ConcordOrderResult ParseResult(string result)
            {
                return new ConcordOrderResult(result);
            }

            public static ConcordOrderResult ParseResult(string ordKey, string rtnCode, string msg)
            {
                return new ConcordOrderResult(ordKey, rtnCode, msg);
            }

            ConcordOrderResult(string ordKey, string rtnCode, string msg)
            {
                OrdKey = ordKey;
                RtnCode = rtnCode;
                Message = msg;
                BrokerResultCode = ParseReturnCode(rtnCode);
                ParsedSuccess = true;
            }

            /// <summary>
            /// A null or empty string, or fewer than three '|' fields, leaves ParsedSuccess false
            /// and every property at its default. Fields after the third are ignored.
            /// </summary>
            ConcordOrderResult(string result)
            {
                if (String.IsNullOrEmpty(result))
                {
                    return;
                }

                string[] resultFields = result.Split('|');

                if (resultFields.Length < 3)
                {
                    return;
                }

                // RtnCode is assigned before ParseReturnCode runs, because that method checks the
                // RtnCode property as well as its argument.
                ParsedSuccess = true;

                RtnCode = resultFields[1];
                Message = resultFields[2];
                BrokerResultCode = ParseReturnCode(RtnCode);

                // The key field must be longer than three characters. For example, "id=42" sets
                // AxWorkID to 42, while "ABCD" becomes OrdKey. Shorter keys leave both unset.
                if (resultFields[0].Length > 3)
                {
                    if (resultFields[0].Substring(0, 3).CompareTo("id=") == 0)
                    {
                        int awid;
                        int.TryParse(resultFields[0].Substring(3), out awid);
                        AxWorkID = awid;
                    }
                    else
                    {
                        OrdKey = resultFields[0];
                    }
                }
            }

            /// <summary>
            /// An empty code maps to OK, and "90000101" maps to EXIST. Any other numeric code is
            /// cast straight to BrokerResultCode, even if the enum has no member with that value.
            /// Non-numeric codes map to UNKNOWN_CODE.
            /// </summary>
            BrokerResultCode ParseReturnCode(string rCode)
            {
                if (String.IsNullOrEmpty(rCode))
                {
                    return BrokerResultCode.OK;
                }

                if (RtnCode == "90000101")      //在此狀況已進入市場，所以仍是有效委託單
                {
                    return BrokerResultCode.EXIST;
                }

                if (long.TryParse(rCode, out long rci))
                {
                    return (BrokerResultCode)rci;
                }
                return BrokerResultCode.UNKNOWN_CODE;
            }
        }

        /// <summary>
        /// Returns the AeNo column of the account row stored by QueryAccountInfo, or null when the
        /// account was never loaded through a successful signer setup.
        /// </summary>
        public string GetAeNo(AccRec acc)
        {
            if (!_accAgentMap.TryGetValue(acc.AccKey, out string[] aeno))
                return null;

            return aeno[(int)AccountInfo.AeNo];
        }

        /// <summary>
        /// Packs a date as a YYYYMMDD integer: Year*10000 + Month*100 + Day.
        /// </summary>
        public int GetDateYYYYMMDD(DateTime dt)
        {
            return dt.Year * 10000 + dt.Month * 100 + dt.Day;
        }

        // 送單時使用的簽碼作業
        protected override string GetSignNewOrderString(Order order)
        {
            // Builds the comma-separated text to sign for a new order and signs it with the
            // account's signer. The date field is the YYYYMMDD value minus 19110000, written as
            // value/10000, then value/100%100, then value%100, joined with '/'. The remaining
            // fields depend on whether the symbol is a stock or a derivative.
            int nowDT = GetDateYYYYMMDD(order.CreatedTime) - 19110000;

            string orderContent;

            // Stock text: "0", then "0" or "20" by the sign of OrigQuantity, the date, branch,
            // account, code, "1" for buy or "2" otherwise, and OrigQuantity.
            if (order.Symbol.Cate == CommodityCategory.Stock)
            {
                // 台股
                orderContent = string.Format("0,{0},{1}/{2}/{3},{4},{5},{6},{7},{8}",
                    order.OrigQuantity >= 0 ? "0" : "20",
                    nowDT / 10000, nowDT / 100 % 100, nowDT % 100,
                    order.AccRec.BranchNo, order.AccRec.AccNo,
                    order.Symbol.O_Code, order.O_BSCode1 == "B" ? "1" : "2", order.OrigQuantity);
            }
            else
            {
                // 台期
                string codes = order.Symbol.SymbolID;
                // Two different symbol IDs on a two-leg symbol are joined as "id1|id2"; otherwise
                // only the first ID is signed.
                if (order.Symbol.Side2 != BrokerSymbolSide2.N && order.Symbol.SymbolID != order.Symbol.SymbolID2
                    && !string.IsNullOrEmpty(order.Symbol.SymbolID2))
                    codes = order.Symbol.SymbolID + '|' + order.Symbol.SymbolID2;

                orderContent = string.Format("0,{0},{1}/{2}/{3},{4},{5},{6},{7},{8},{9},{10}",
                    order.Symbol.Cate == CommodityCategory.Future ? "1" : "2",
                    nowDT / 10000, nowDT / 100 % 100, nowDT % 100,
                    order.AccRec.BranchNo, order.AccRec.AccNo,
                    codes, order.Symbol.YYYYMM, order.Symbol.OptStrikPrice, order.Symbol.OptType == OptionType.Call ? "1" : order.Symbol.OptType == OptionType.Put ? "2" : "0",
                    order.O_BSCode1 == "B" ? "1" : "2");

                if (order.Symbol.Side2 != BrokerSymbolSide2.N)
                {
                    // The second-leg strike is multiplied by 10 here, while the first-leg strike
                    // is written as-is. An empty second side code becomes "0".
                    orderContent += string.Format(",{0},{1},{2},{3}",
                        order.Symbol.YYYYMM2, order.Symbol.OptStrikPrice2 * 10, order.Symbol.OptType2 == OptionType.Call ? "1" : order.Symbol.OptType2 == OptionType.Put ? "2" : "0",
                        string.IsNullOrEmpty(order.O_BSCode2) ? "0" : order.O_BSCode2 == "B" ? "1" : "2");
                }
                else
                {
                    // Single-leg derivatives fill the four second-leg fields with zeros, so the
                    // field count is the same as for spreads.
                    orderContent += ",0,0,0,0";
                }

                orderContent += string.Format(",{0}", order.O_Quantity.ToString());
            }

            // 委託類別
            orderContent += order.O_PType == OrderPType.Market ? ",,10" : string.Format(",{0},0", order.O_Price);

            // Execution-type codes differ by category. Stocks use ",3" for OddManual, ",4" for
            // OddLot and ",0" otherwise. Derivatives use ",4" for ROD, ",0" for IOC and ",2"
            // otherwise, and then add a session code from TimeInForce.
            if (order.Symbol.Cate == CommodityCategory.Stock)
            {
                // 台股
                switch (order.O_EType)
                {
                    case OrderEType.OddManual:
                        orderContent += ",3"; break;
                    case OrderEType.OddLot:
                        orderContent += ",4"; break;
                    default:
                        orderContent += ",0"; break;
                }
            }
            else
            {
                // 台期
                switch (order.O_EType)
                {
                    case OrderEType.ROD:
                        orderContent += ",4"; break;
                    case OrderEType.IOC:
                        orderContent += ",0"; break;
                    default:
                        orderContent += ",2"; break;
                }

                switch (order.O_TIF)
                {
                    case TimeInForce.AfterMarket:
                        orderContent += ",20"; break;
                    case TimeInForce.PreMarket:
                        orderContent += ",10"; break;
                    default:
                        orderContent += ",0"; break;
                }
            }

            // The signed result is what SendTWOrder and SendFrOrder pass to the message, next to
            // the signer's ClearText, CertNo and IDNO.
            return order.AccRec.DigSgnCreater.Sign(orderContent);
        }

        // 刪單時, 使用的簽碼作業
        protected override string GetSignCancelOrderString(Order order)
        {
            // Builds and signs the cancel text
            // "30,kind,date,AmendOrderKey,OrderNo,branch,account". The kind is 0 or 20 for stocks
            // by the sign of O_Quantity, 1 for futures and 2 for every other category.
            int buySell;

            switch (order.Symbol.Cate)
            {
                case CommodityCategory.Stock:
                    buySell = order.O_Quantity >= 0 ? 0 : 20;
                    break;
                case CommodityCategory.Future:
                    buySell = 1;
                    break;
                default:
                    buySell = 2;
                    break;
            }

            // Uses the order's CreatedTime, not the cancel time, so the date matches the one
            // signed when the order was sent.
            int nowDT = GetDateYYYYMMDD(order.CreatedTime) - 19110000;

            // AmendOrderKey and OrderNo are set in ProcessOrderReply. Before that reply they hold
            // whatever values the order started with.
            string orderContent = string.Format("{0},{1},{2}/{3}/{4},{5},{6},{7},{8}",
                30, buySell,
                nowDT / 10000, nowDT / 100 % 100, nowDT % 100,
                order.AmendOrderKey, order.OrderNo,
                order.AccRec.BranchNo, order.AccRec.AccNo);

            return order.AccRec.DigSgnCreater.Sign(orderContent);
        }
        #endregion
    }
}
