/*
 * NUnit tests drive ConcordBroker against the simulated broker and check login results, tradable
 * accounts, order replies, cancels, rejections, message fields and inventory. Each test opens a
 * session through Connect, which wires broker callbacks into _accounts and _replies before
 * connecting. The tests then poll with Wait until the expected state appears. Replies are stored
 * as "flag orderID value" strings and matched exactly or by prefix. Two tests also read
 * logs/Log.log to inspect the messages the broker sent. TearDown disconnects and resets the shared
 * fields so that each test starts clean.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Core.BaseBroker;
using NUnit.Framework;

namespace Backend.Tests
{
    /// <summary>
    /// ConcordBroker 經由 stubs/ConcordApi 的模擬券商（帳號與價格見 ConcordApiSim.cfg）
    /// </summary>
    public class ConcordBrokerTests
    {
        ConcordBroker.ConcordBroker _broker;
        AccRecs _accounts;
        /// <summary>
        /// Reply callbacks may run on other threads, so every add and read takes the lock on this
        /// list.
        /// </summary>
        readonly List<string> _replies = new List<string>();

        /// <summary>
        /// The callbacks are registered before Connect so that replies raised during login are
        /// captured. The helper then fails the test if State never reaches the expected flag.
        /// </summary>
        ConcordBroker.ConcordBroker Connect(string id, string pwd, StateFlag expected)
        {
            _broker = new ConcordBroker.ConcordBroker();
            _broker.OnCanTradeAccList = (accs, err) => _accounts = accs;
            _broker.OnOrderReply = (flag, order, msg, qty) => { lock (_replies) _replies.Add(flag + " " + order.OrderID + " " + qty); };
            _broker.OnDealReply = (flag, order, deal, msg) => { lock (_replies) _replies.Add(flag + " " + order.OrderID + " " + deal); };
            _broker.Connect(new BrokerConnectParam { ConnectID = id, ConnectPwd = pwd, ConnectHost = "localhost" });
            Wait(() => _broker.State == expected);
            return _broker;
        }

        /// <summary>
        /// The check is polled up to 100 times at 50 ms, about five seconds in total, and then
        /// asserted once more, so a timeout fails the test instead of hanging it.
        /// </summary>
        static void Wait(Func<bool> done)
        {
            for (int i = 0; i < 100 && !done(); i++)
                Thread.Sleep(50);
            Assert.That(done(), Is.True);
        }

        /// <summary>
        /// Every order uses the first tradable account and the Future category. A negative qty is
        /// used as a sell, as the inventory test shows: -3 is expected to appear as "Sell 3".
        /// </summary>
        Order Send(string code, MarketType market, double price, int qty, OrderPType ptype, string exchange = null)
        {
            var symbol = new Symbol(code, null, market, CommodityCategory.Future) { M_Exchange = exchange };
            Order order = _broker.CreateOrder(_accounts[0], symbol, price, qty, ptype, OrderEType.New, TimeInForce.Regular);
            Assert.That(_broker.SendOrder(order), Is.True);
            return order;
        }

        /// <summary>
        /// The reply text must match in full, including the trailing quantity or deal text.
        /// </summary>
        bool Replied(string text)
        {
            lock (_replies) return _replies.Contains(text);
        }

        [TearDown]
        public void TearDown()
        {
            _broker?.Disconnect();
            _replies.Clear();
            _accounts = null;
        }

        [Test]
        public void ConnectListsTradableAccounts()
        {
            Connect("A123456789", "1234", StateFlag.CONNECTED);
            // The expected account key, name and market flags come from ConcordApiSim.cfg.
            Assert.That(_accounts.Select(a => a.AccKey), Is.EqualTo(new[] { "F002000-9112345" }));
            Assert.That(_accounts[0].AccName, Is.EqualTo("王小明"));
            Assert.That(_accounts[0].AccMarket, Is.EqualTo(AccMarket.TWSEOP | AccMarket.RCOP));
        }

        [Test]
        public void LoginRefusedWithWrongPassword()
        {
            // A wrong password ends in FAIL, and the account list callback never fires.
            Connect("A123456789", "wrong", StateFlag.FAIL);
            Assert.That(_accounts, Is.Null);
        }

        [Test]
        public void AccountWithoutCertificateCannotTrade()
        {
            // This user logs in but has no certificate, so the state becomes LOGINFAIL instead of
            // CONNECTED.
            Connect("B223456789", "5678", StateFlag.LOGINFAIL);
            Assert.That(_accounts, Is.Null);
        }

        [Test]
        public void MarketOrderFillsAndRaisesDealReply()
        {
            Connect("A123456789", "1234", StateFlag.CONNECTED);
            Order order = Send("TXF.202612", MarketType.TWSEOP, 0, 2, OrderPType.Market);
            Wait(() => order.State == OrderState.DealCompleted);
            Assert.That(Replied("RESPONSE_OK " + order.OrderID + " 0"), Is.True);
            Assert.That(Replied("ORDER_OK " + order.OrderID + " 0"), Is.True);
            // The deal text is matched by prefix: two lots at 17850, followed by a space. The rest
            // of the string is not fixed by the test.
            Wait(() => _replies.Any(r => r.StartsWith("COMPLETED " + order.OrderID + " 2@17850 ")));
            Assert.That(order.OrderNo, Is.Not.Empty);
        }

        [Test]
        public void WorkingOrderIsCanceled()
        {
            Connect("A123456789", "1234", StateFlag.CONNECTED);
            // The option limit order is expected to rest as Working so that it can be canceled.
            Order order = Send("TXO.202612 18000 C", MarketType.TWSEOP, 50, 1, OrderPType.Limit);
            Wait(() => order.State == OrderState.Working);
            Assert.That(_broker.CancelOrder(order), Is.True);
            Wait(() => order.State == OrderState.Canceled);
            Assert.That(Replied("CANCEL_OK " + order.OrderID + " 1"), Is.True);

            // The second cancel is still accepted when sent. Its failure arrives later as
            // CANCEL_FAILED with quantity 0, because the order has already left the book.
            Assert.That(_broker.CancelOrder(order), Is.True);
            Wait(() => Replied("CANCEL_FAILED " + order.OrderID + " 0"));
        }

        [Test]
        public void UnknownCommodityIsRejected()
        {
            Connect("A123456789", "1234", StateFlag.CONNECTED);
            // ZZF has no configured price, so the order fails and the reply carries its quantity
            // of 1.
            Order order = Send("ZZF.202612", MarketType.TWSEOP, 0, 1, OrderPType.Market);
            Wait(() => order.State == OrderState.Failed);
            Assert.That(Replied("ORDER_FAILED " + order.OrderID + " 1"), Is.True);
        }

        [Test]
        public void ForeignOrderSendsItsConditionAndFractionPriceAndIsCanceled()
        {
            Connect("A123456789", "1234", StateFlag.CONNECTED);
            // The price 110.390625 is expected to go out as 44=110.125 in the logged message,
            // together with 59=1.
            Order order = Send("ZN.202612", MarketType.RCOP, 110.390625, 1, OrderPType.Limit, "CBT");
            Wait(() => order.State == OrderState.Working);
            Assert.That(_broker.CancelOrder(order), Is.True);
            Wait(() => order.State == OrderState.Canceled);

            // The log is read from the test's base directory. Last picks the newest matching line,
            // so earlier entries in the same log do not affect the result.
            string[] log = System.IO.File.ReadAllLines(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", "Log.log"));
            Assert.That(log.Last(l => l.Contains("Send: ") && l.Contains("|20011=ZN|")), Does.Contain("|44=110.125|").And.Contain("|59=1|"));
            // The cancel message must carry 20022=N and the same 59=1 as the order message.
            Assert.That(log.Last(l => l.Contains("Cancel: ") && l.Contains("|20011=ZN|")), Does.Contain("|20022=N|").And.Contain("|59=1|"));
        }

        [Test]
        public void InventoryShowsFilledPositionsOfBothMarkets()
        {
            Connect("A123456789", "1234", StateFlag.CONNECTED);
            RpInventory[] inventory = null;
            _broker.OnQueryInventoryReply = invs => inventory = invs;
            // Both orders must fill: a market sell of 3 TXF and a CME limit buy of 1 ES at 6100.
            Order tw = Send("TXF.202612", MarketType.TWSEOP, 0, -3, OrderPType.Market);
            Order rc = Send("ES.202612", MarketType.RCOP, 6100, 1, OrderPType.Limit, "CME");
            Wait(() => tw.State == OrderState.DealCompleted && rc.State == OrderState.DealCompleted);
            // The domestic future order is expected to carry LegType "1".
            Assert.That(((ConcordBroker.ConcordOrder)tw).LegType, Is.EqualTo("1"));
            string sent = System.IO.File.ReadAllLines(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", "Log.log"))
                .Last(l => l.Contains("Send: ") && l.Contains("|20020="));
            // The domestic order message must contain 20020 and 20023 with empty values.
            Assert.That(sent, Does.Contain("|20020=|").And.Contain("|20023=|"));

            // The inventory is asserted right after QueryInventory returns, so this test requires
            // OnQueryInventoryReply to be called before the call returns.
            _broker.QueryInventory(_accounts[0]);
            Assert.That(inventory.Select(i => i.Market + " " + i.Symbol.SymbolID + " " + i.Symbol.YYYYMM + " " + i.BuySell + " " + i.Quantity),
                Is.EquivalentTo(new[] { "TWSEOP TXF 202612 Sell 3", "RCOP ES 202612 Buy 1" }));
        }
    }
}
