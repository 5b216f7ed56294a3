/*
 * 替身（stub）：行情伺服器，取代無法取得的外部行情程式。
 * 開啟具名管道，讀取行情 API 寫入的 "S|交易所|商品|Deal"（訂閱）與 "U|交易所|商品|Deal"（解訂閱），
 * 訂閱時回 "S|交易所|商品|S|價格|$"，商品名稱空白時回 "S|交易所|商品|E|訂閱失敗|$"；
 * 之後每個訂閱中的商品約每 200ms 送一筆 "T|交易所|商品|成交價|買價|賣價|yyyyMMddHHmmss|$"，
 * 價格以亂數逐筆跳動。解訂閱後不再送該商品。每筆電文單獨寫出，並以 NUL 結尾。
 * 用法: QuoteServer.exe [管道名稱]，預設 ZENTEDEXQuote；客戶端斷線後等待下一個連線。
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace QuoteServer
{
    public class QuoteServer
    {
        readonly string _pipeName;
        readonly Random _random = new Random();
        // 交易所|商品 -> 最新成交價
        readonly Dictionary<string, double> _subscribed = new Dictionary<string, double>();

        public QuoteServer(string pipeName)
        {
            _pipeName = pipeName;
        }

        public static void Main(string[] args)
        {
            string name = args.Length > 0 ? args[0] : "ZENTEDEXQuote";
            Console.WriteLine("行情伺服器替身啟動，管道: " + name);
            new QuoteServer(name).Run();
        }

        public void Run()
        {
            while (true)
            {
                using (var pipe = new NamedPipeServerStream(_pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
                {
                    pipe.WaitForConnection();
                    Console.WriteLine("客戶端已連線");
                    lock (_subscribed)
                        _subscribed.Clear();
                    var reader = new Thread(() => ReadRequests(pipe)) { IsBackground = true };
                    reader.Start();
                    try
                    {
                        while (pipe.IsConnected)
                        {
                            KeyValuePair<string, double>[] items;
                            lock (_subscribed)
                                items = _subscribed.ToArray();
                            foreach (var item in items)
                                SendTick(pipe, item.Key);
                            Thread.Sleep(200);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("連線中斷: " + ex.Message);
                    }
                    Console.WriteLine("客戶端已斷線");
                }
            }
        }

        void ReadRequests(NamedPipeServerStream pipe)
        {
            var buf = new byte[4096];
            var pending = new StringBuilder();
            try
            {
                int n;
                while ((n = pipe.Read(buf, 0, buf.Length)) > 0)
                {
                    pending.Append(Encoding.Default.GetString(buf, 0, n));
                    // 要求沒有結尾符號，可能連在一起讀到，以 "...|Deal" 切開
                    var requests = Regex.Matches(pending.ToString(), @"([SU])\|([^|]*)\|([^|]*?)\|Deal");
                    foreach (Match m in requests)
                        Handle(pipe, m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value);
                    if (requests.Count > 0)
                    {
                        Match last = requests[requests.Count - 1];
                        pending.Remove(0, last.Index + last.Length);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("讀取要求失敗: " + ex.Message);
            }
        }

        void Handle(NamedPipeServerStream pipe, string op, string exch, string comm)
        {
            Console.WriteLine("收到要求: {0}|{1}|{2}", op, exch, comm);
            string key = exch + "|" + comm;
            if (op == "U")
            {
                lock (_subscribed)
                    _subscribed.Remove(key);
                return;
            }
            if (string.IsNullOrWhiteSpace(comm))
            {
                Send(pipe, string.Format("S|{0}|{1}|E|訂閱失敗|$", exch, comm));
                return;
            }
            double price;
            lock (_subscribed)
            {
                if (!_subscribed.TryGetValue(key, out price))
                    _subscribed[key] = price = 100 + _random.Next(0, 20000) / 100.0;
            }
            Send(pipe, string.Format(CultureInfo.InvariantCulture, "S|{0}|{1}|S|{2}|$", exch, comm, price));
        }

        void SendTick(NamedPipeServerStream pipe, string key)
        {
            double last;
            lock (_subscribed)
            {
                if (!_subscribed.TryGetValue(key, out last))
                    return;
                last = Math.Max(0.01, Math.Round(last + (_random.Next(0, 2) == 0 ? -1 : 1) * _random.Next(1, 6) * 0.05, 2));
                _subscribed[key] = last;
            }
            string[] k = key.Split('|');
            Send(pipe, string.Format(CultureInfo.InvariantCulture, "T|{0}|{1}|{2}|{3}|{4}|{5:yyyyMMddHHmmss}|$",
                k[0], k[1], last, Math.Round(last - 0.05, 2), Math.Round(last + 0.05, 2), DateTime.Now));
        }

        void Send(NamedPipeServerStream pipe, string msg)
        {
            byte[] data = Encoding.Default.GetBytes(msg + "\0");
            lock (pipe)
            {
                pipe.Write(data, 0, data.Length);
                pipe.Flush();
                // 客戶端一次讀取當一筆電文，錯開寫入避免黏包
                Thread.Sleep(20);
            }
        }
    }
}
