/*
 * Unit tests for core settings and the order pool. The setting tests parse and serialize values
 * from strings. The pool tests use one pool per test whose dispatch callback records every reply
 * it delivers and feeds Send and Order replies back into the pool. Replies can therefore arrive
 * before their order is known, wait, and be released in sequence once a key is registered.
 */
using System.Collections.Generic;
using System.Linq;
using Core.BaseBroker;
using Core.Setting;
using NUnit.Framework;

namespace Backend.Tests
{
    public class CoreSettingTests
    {
        [Test]
        public void AppSettingRoundTripsOnlyExactTrue()
        {
            Assert.That(new AppSetting("True").AppSend, Is.True);
            Assert.That(new AppSetting(new AppSetting { AppSend = true }.ToString()).AppSend, Is.True);
            Assert.That(new AppSetting("true").AppSend, Is.False);
            Assert.That(new AppSetting(null).ToSerialize(), Is.EqualTo("False"));
        }

        [Test]
        public void WashPriceDisplayFollowsDirection()
        {
            var vm = new WashParamViewModel { Price = 50.5 };
            Assert.That(vm.WashPriceDisplay, Is.Null);
            vm.WashDirection = EWashDirection.Up;
            Assert.That(vm.WashPriceDisplay, Is.EqualTo("市價高於:" + 50.5));
            vm.WashDirection = EWashDirection.Down;
            Assert.That(vm.WashPriceDisplay, Is.EqualTo("市價低於:" + 50.5));
        }
    }

    public class OrderPoolTests
    {
        /// <summary>
        /// Collects replies in the order the pool's dispatch callback received them, so tests can
        /// check both the count and the sequence.
        /// </summary>
        readonly List<ReplyWork> _dispatched = new List<ReplyWork>();
        OrderPool _pool;
        Order _order;

        [SetUp]
        public void SetUp()
        {
            _dispatched.Clear();
            // The lambda reads _pool only when a reply is dispatched, after the assignment has
            // finished. Forwarding Send and Order replies lets a dispatched send register its
            // report key, and later held replies depend on that key.
            _pool = new OrderPool((reply, order) =>
            {
                _dispatched.Add(reply);
                if (reply.Type == ReplyType.Send) _pool.OnSendOk(reply, order);
                if (reply.Type == ReplyType.Order) _pool.OnOrderOk(reply, order);
            });
            _order = new Order(AccRec.FetchAccRec("B1-A1"), new Symbol("TXF.202612", null, MarketType.TWSEOP, CommodityCategory.Future),
                0, 3, OrderPType.Market, OrderEType.New, TimeInForce.Regular, "");
        }

        [Test]
        public void FillAfterCancelIsKeptAndShrinksTheCancel()
        {
            // Cancelling the whole order first puts all 3 units in CanceledQuantity.
            _pool.OnOrderSend("W1", _order);
            _pool.OnCancelOk(ReplyWork.BuildCancelOKReply("W1", 0, 0, "", null), _order);
            Assert.That(_order.CanceledQuantity, Is.EqualTo(3));
            Assert.That(_order.State, Is.EqualTo(OrderState.Canceled));

            // A late fill of 1 is still counted and moves one unit out of the cancel, leaving 3 -
            // 1 = 2. The state stays Canceled.
            _pool.OnDeal(DealReplyData.BuildDealbySingle("090000000", 100, 1), null, _order);
            Assert.That(_order.DealQuantity, Is.EqualTo(1));
            Assert.That(_order.CanceledQuantity, Is.EqualTo(2));
            Assert.That(_order.State, Is.EqualTo(OrderState.Canceled));
        }

        [Test]
        public void ReplyForUnknownOrderWaitsForItsKey()
        {
            // Neither working key is registered yet, so both replies are held and nothing is
            // dispatched.
            _pool.SendWork(ReplyWork.BuildSendOKReply("W2", "ACK2", "", null));
            _pool.SendWork(ReplyWork.BuildOrderOKReply("NEVER", "R", "N1", "", null));
            Assert.That(_dispatched, Is.Empty);

            // Registering W2 releases only its Send reply. The reply keyed "NEVER" stays held.
            _pool.OnOrderSend("W2", _order);
            Assert.That(_dispatched, Has.Count.EqualTo(1));
            // the report key of the held reply now finds the order too
            _pool.SendWork(ReplyWork.BuildDealReply("ACK2", 1, 100, null, "", null));
            Assert.That(_dispatched, Has.Count.EqualTo(2));
        }

        [Test]
        public void RepliesWaitingOnAReportKeyFollowTheReplyThatRegistersIt()
        {
            // All three replies are held until W1 is known.
            _pool.SendWork(ReplyWork.BuildSendOKReply("W1", "A1", "", null));
            _pool.SendWork(ReplyWork.BuildOrderOKReply("A1", "A1", "K1", "", null));
            _pool.SendWork(ReplyWork.BuildDealReply("A1", 1, 100, null, "", null));

            // Dispatching the Send reply registers A1 through OnSendOk. That in turn releases the
            // Order and then the Deal reply in arrival order, and the order ends in Working.
            _pool.OnOrderSend("W1", _order);
            Assert.That(_dispatched.Select(r => r.Type).ToArray(), Is.EqualTo(new[] { ReplyType.Send, ReplyType.Order, ReplyType.Deal }));
            Assert.That(_order.State, Is.EqualTo(OrderState.Working));
        }

        [Test]
        public void FailedSendCancelsTheWholeOrder()
        {
            _pool.OnOrderSend("W3", _order);
            // A rejected send marks the order Failed and cancels all 3 units.
            _pool.OnSendFailed(ReplyWork.BuildSendFailedReply("W3", "00000000000", "rejected", null), _order);
            Assert.That(_order.State, Is.EqualTo(OrderState.Failed));
            Assert.That(_order.CanceledQuantity, Is.EqualTo(3));
        }
    }
}
