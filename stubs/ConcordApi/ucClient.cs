/*
 * 替身（stub）：券商期貨下單 SDK 的 ucClient，取代無法連線的券商主機。
 * 這是一個在程式內模擬的期貨/選擇權券商：使用者、帳戶、憑證、價格與外期商品讀自 ConcordApiSim.cfg。
 * 登入、查帳戶、新單、刪單與庫存查詢依呼叫端解析的格式回應；委託與成交回報以 key=value| 電文
 * 經事件從背景執行緒送出。市價單及可成交的限價單以設定價格成交，其餘限價單留在委託簿可刪除。
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace Concord.API.Future.Client
{
    class SimConfig
    {
        public Dictionary<string, string> Users = new Dictionary<string, string>();
        public List<string[]> Accounts = new List<string[]>();
        public Dictionary<string, string> Certs = new Dictionary<string, string>();
        public Dictionary<string, double> Prices = new Dictionary<string, double>();
        public List<string> Commodities = new List<string>();

        public static SimConfig Load()
        {
            var cfg = new SimConfig();
            foreach (string line in File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ConcordApiSim.cfg")))
            {
                int pos = line.IndexOf('=');
                if (line.StartsWith("#") || pos < 0) continue;
                string val = line.Substring(pos + 1);
                string[] cols = val.Split(',');
                switch (line.Substring(0, pos))
                {
                    case "user": cfg.Users[cols[0]] = cols[1]; break;
                    case "account": cfg.Accounts.Add(cols); break;
                    case "cert": cfg.Certs[cols[0]] = cols[1]; break;
                    case "price": cfg.Prices[cols[0]] = double.Parse(cols[1], CultureInfo.InvariantCulture); break;
                    case "commodity": cfg.Commodities.Add(val); break;
                }
            }
            return cfg;
        }

        public string CertOf(string idNo)
        {
            return idNo != null && Certs.TryGetValue(idNo, out string cert) ? cert : null;
        }
    }

    public class ucClient
    {
        public delegate void dlgFGeneralReport(string code, string msg);
        public delegate void dlgFErrorReport(string code, string msg);
        public delegate void dlgFOrderReport(string code, string msg);
        public delegate void dlgFFGeneralReport(string code, string msg);
        public delegate void dlgFFErrorReport(string code, string msg);
        public delegate void dlgFFOrderReport(string code, string msg);

        public event dlgFGeneralReport OnFGeneralReport;
        public event dlgFErrorReport OnFErrorReport;
        public event dlgFOrderReport OnFOrderReport;
        public event dlgFFGeneralReport OnFFGeneralReport;
        public event dlgFFErrorReport OnFFErrorReport;
        public event dlgFFOrderReport OnFFOrderReport;

        class SimOrder
        {
            public bool FrFut;
            public string AckKey, OrdNo, AccKey, Code, Kind, Exchange, CallPut, Strike, BS;
            public int YM, Qty;
            public double Price;
            public bool IsMarket;
        }

        readonly BlockingCollection<Action> _reports = new BlockingCollection<Action>();
        readonly Dictionary<string, SimOrder> _working = new Dictionary<string, SimOrder>();
        // 帳號|市場|商品 -> [買量, 賣量]
        readonly Dictionary<string, int[]> _positions = new Dictionary<string, int[]>();
        readonly object _locker = new object();
        SimConfig _cfg;
        string _user;
        static int _seq;

        public ucClient()
        {
            new Thread(() => { foreach (Action report in _reports.GetConsumingEnumerable()) report(); }) { IsBackground = true, Name = "ucClient reports" }.Start();
        }

        public string Login(string id, string pwd, string url, out string msg)
        {
            _cfg = SimConfig.Load();
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(pwd) || !_cfg.Users.TryGetValue(id, out string pass) || pass != pwd)
            {
                msg = "登入失敗，請確認或重新登入。";
                return "104";
            }
            _user = id;
            msg = "登入中: " + url;
            // 登入結果稍後才由主機回報
            _reports.Add(() => { Thread.Sleep(50); OnFGeneralReport?.Invoke("102", "內期登入成功"); });
            _reports.Add(() => OnFFGeneralReport?.Invoke("102", "外期登入成功"));
            return "101";
        }

        public string Logout(out string msg)
        {
            if (_user == null)
            {
                msg = "系統未連線，請重新登入。";
                return "211";
            }
            _user = null;
            msg = "已登出";
            return "103";
        }

        public string FQueryAccountInfo(out string msg) { return QueryAccountInfo("F", out msg); }

        public string FFQueryAccountInfo(out string msg) { return QueryAccountInfo("FF", out msg); }

        string QueryAccountInfo(string market, out string msg)
        {
            if (_user == null)
            {
                msg = "系統未連線，請重新登入。";
                return "211";
            }
            msg = string.Join("\n", _cfg.Accounts.Where(a => a[0] == market && a[1] == _user).Select(a => string.Join(",", a)));
            return "000";
        }

        public string FFQueryCommo(out string data)
        {
            data = _user == null ? "" : string.Join("\n", _cfg.Commodities);
            return _user == null ? "211" : "000";
        }

        public string FOrderNew(string message, out string msgOut) { return OrderNew(false, message, out msgOut); }

        public string FFOrderNew(string message, out string msgOut) { return OrderNew(true, message, out msgOut); }

        string OrderNew(bool frFut, string message, out string msgOut)
        {
            var f = Parse(message);
            string accKey = Field(f, "50") + "-" + Field(f, "1");
            int.TryParse(Field(f, "38"), out int qty);
            if (_user == null)
            {
                msgOut = "系統未連線，請重新登入。";
                return "211";
            }
            if (!_cfg.Accounts.Any(a => a[0] == (frFut ? "FF" : "F") && a[1] == _user && a[3] + "-" + a[4] == accKey))
            {
                msgOut = "帳號錯誤: " + accKey;
                return "122";
            }
            if (string.IsNullOrEmpty(Field(f, "21002")) || qty <= 0)
            {
                msgOut = string.IsNullOrEmpty(Field(f, "21002")) ? "缺少簽章" : "委託數量錯誤";
                return "122";
            }

            var order = new SimOrder { FrFut = frFut, AccKey = accKey, Qty = qty, AckKey = (Interlocked.Increment(ref _seq)).ToString("00000000000") };
            double.TryParse(Field(f, "44"), NumberStyles.Float, CultureInfo.InvariantCulture, out order.Price);
            if (Field(f, "20004") == "-") order.Price = -order.Price;
            if (frFut)
            {
                order.Code = Field(f, "20011");
                int.TryParse(Field(f, "20021"), out order.YM);
                order.Kind = Field(f, "20015") == "O" ? "1" : "0";
                order.Exchange = Field(f, "20026");
                order.CallPut = Field(f, "20022");
                order.Strike = Field(f, "20044");
                order.BS = Field(f, "20012");
                order.IsMarket = Field(f, "40") == "MKT";
            }
            else
            {
                // 商品代碼: 代號 + 年月(日) [+ 履約價 + C/P]，例如 TXF20261200、TXO2026120018000C
                string sym = Field(f, "55");
                order.Code = new string(sym.TakeWhile(char.IsLetter).ToArray());
                string digits = new string(sym.Skip(order.Code.Length).TakeWhile(char.IsDigit).ToArray());
                int.TryParse(digits.Length >= 6 ? digits.Substring(0, 6) : digits, out order.YM);
                order.Kind = Field(f, "56") == "O" ? "2" : "1";
                if (order.Kind == "2" && digits.Length > 8)
                {
                    order.Strike = digits.Substring(8);
                    order.CallPut = sym.Substring(sym.Length - 1);
                }
                order.BS = Field(f, "54");
                order.IsMarket = Field(f, "40") == "M";
            }

            string workId = Field(f, "20103");
            _reports.Add(() => Execute(order, workId));
            msgOut = "委託已送出";
            return "121";
        }

        void Execute(SimOrder order, string workId)
        {
            Report(order.FrFut, "35=8|150=I|20103=" + workId + "|11=" + order.AckKey + "|20102=委託受理");
            string ackTag = order.FrFut ? "41" : "11";
            if (!_cfg.Prices.TryGetValue(order.Code, out double price))
            {
                Report(order.FrFut, "35=8|150=8|10002=01|103=99|" + ackTag + "=" + order.AckKey + "|58=商品代碼錯誤: " + order.Code);
                return;
            }
            lock (_locker)
                order.OrdNo = "K" + order.AckKey.Substring(order.AckKey.Length - 4);
            Report(order.FrFut, "35=8|150=0|" + ackTag + "=" + order.AckKey + "|37=" + order.OrdNo);

            bool buy = order.BS == "B";
            if (order.IsMarket || (buy ? order.Price >= price : order.Price <= price))
            {
                lock (_locker)
                {
                    string posKey = string.Join("|", order.AccKey, order.FrFut, order.Exchange, order.Kind, order.Code, order.YM, order.Strike, order.CallPut);
                    if (!_positions.TryGetValue(posKey, out int[] pos))
                        _positions[posKey] = pos = new int[2];
                    pos[buy ? 0 : 1] += order.Qty;
                }
                string time = order.FrFut ? DateTime.Now.ToString("yyyy/MM/dd-HHmmss") : DateTime.Now.ToString("yyyyMMdd-HHmmssff");
                Report(order.FrFut, string.Format(CultureInfo.InvariantCulture, "35=8|150=F|103=00|{0}={1}|37={2}|32={3}|31={4}|151={3}|60={5}",
                    order.FrFut ? "11" : "41", order.AckKey, order.OrdNo, order.Qty, price, time));
            }
            else
            {
                lock (_locker)
                    _working[order.OrdNo] = order;
            }
        }

        public string FOrderDelete(string message, out string msgOut) { return OrderDelete(false, message, out msgOut); }

        public string FFOrderDelete(string message, out string msgOut) { return OrderDelete(true, message, out msgOut); }

        string OrderDelete(bool frFut, string message, out string msgOut)
        {
            var f = Parse(message);
            if (_user == null)
            {
                msgOut = "系統未連線，請重新登入。";
                return "211";
            }
            string origId = Field(f, "41"), ordNo = Field(f, "37");
            _reports.Add(() =>
            {
                SimOrder order;
                lock (_locker)
                    if (_working.TryGetValue(ordNo ?? "", out order) && (frFut || order.AckKey == origId))
                        _working.Remove(ordNo);
                    else
                        order = null;
                if (order == null)
                    Report(frFut, "35=8|150=8|10002=03|103=99|" + (frFut ? "41=" + ordNo : "11=" + origId) + "|58=查無可刪除的委託: " + ordNo);
                else if (frFut)
                    Report(true, "35=8|150=4|41=" + ordNo + "|37=" + ordNo + "|20010=" + order.Qty);
                else
                    Report(false, "35=8|150=4|41=" + origId + "|37=" + ordNo + "|38=" + order.Qty);
            });
            msgOut = "刪單已送出";
            return "123";
        }

        public string FQueryPositionIndex(string branchNo, string accNo, out string data)
        {
            // 欄位: 分公司,帳號,代號,年月,買賣權,履約價,(6-12),買量,賣量,(15),種類(1 期貨/2 選擇權),(17-21)
            data = QueryPositions(false, branchNo + "-" + accNo, (k, p) =>
                new[] { branchNo, accNo, k[4], k[5], k[7], k[6], "", "", "", "", "", "", "", p[0].ToString(), p[1].ToString(), "", k[3], "", "", "", "", "" });
            return _user == null ? "211" : "000";
        }

        public string FFQueryPositionIndex(string branchNo, string accNo, out string data)
        {
            // 欄位: 分公司,帳號,交易所,種類(0 期貨/1 選擇權),代號,年月,履約價,買賣權,買量,賣量,(10-22)
            data = QueryPositions(true, branchNo + "-" + accNo, (k, p) =>
                new[] { branchNo, accNo, k[2], k[3], k[4], k[5], k[6], k[7], p[0].ToString(), p[1].ToString() }.Concat(Enumerable.Repeat("", 13)).ToArray());
            return _user == null ? "211" : "000";
        }

        string QueryPositions(bool frFut, string accKey, Func<string[], int[], string[]> row)
        {
            lock (_locker)
                return string.Join("\n", _positions.Select(p => new { Key = p.Key.Split('|'), Qty = p.Value })
                    .Where(p => p.Key[0] == accKey && p.Key[1] == frFut.ToString())
                    .Select(p => string.Join(",", row(p.Key, p.Qty))));
        }

        void Report(bool frFut, string msg)
        {
            if (frFut)
                OnFFOrderReport?.Invoke("000", msg);
            else
                OnFOrderReport?.Invoke("000", msg);
        }

        static Dictionary<string, string> Parse(string message)
        {
            return (message ?? "").Split('|').Select(s => s.Split(new[] { '=' }, 2)).Where(s => s.Length == 2)
                .GroupBy(s => s[0]).ToDictionary(g => g.Key, g => g.Last()[1]);
        }

        static string Field(Dictionary<string, string> fields, string tag)
        {
            return fields.TryGetValue(tag, out string val) ? val : null;
        }
    }
}
