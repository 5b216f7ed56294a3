/*
 * Runs the quote client against a quote server hosted in the same process on a background thread,
 * connected over a named pipe that is unique per test. Client callbacks append ticks, subscription
 * states, errors and the connection state to shared fields. Tests poll those fields with Wait
 * until a condition holds. The tests cover subscribing and unsubscribing, error logging,
 * reconnecting after a missing or closed server, tick parsing and the key check in the
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Threading;
using libZENTEDEXQuoteApi;
using NUnit.Framework;

namespace Backend.Tests
{
    /// <summary>
    /// 行情 API 連到同一行程內執行的 stubs/QuoteServer
    /// </summary>
    public class QuoteApiTests
    {
        ZENTEDEXQuoteApi _api;
        readonly List<string> _ticks = new List<string>();
        readonly List<string> _errors = new List<string>();
        readonly List<TradeSessionState> _states = new List<TradeSessionState>();
        /// <summary>
        /// Starts at int.MinValue so a wait can tell "no callback yet" apart from the states 0 and
        /// 1.
        /// </summary>
        int _connectState = int.MinValue;

        [SetUp]
        public void SetUp()
        {
            // A new pipe name per test keeps each server separate. The background thread does not
            // keep the test process alive.
            string pipe = "QuoteTest" + Guid.NewGuid().ToString("N");
            new Thread(() => new QuoteServer.QuoteServer(pipe).Run()) { IsBackground = true }.Start();

            _api = new ZENTEDEXQuoteApi("YOUR-ALLOW-KEY");
            _api.OnConnectState += (state, msg) => _connectState = state;
            // Each tick is stored as "exchange|commodity|date|time|price". Callbacks may run on
            // other threads, so the lists are locked for every read and write.
            _api.OnReceive += (exch, comm, date, time, price) => { lock (_ticks) _ticks.Add(string.Join("|", exch, comm, date, time, price)); return true; };
            _api.OnSubscribeState += (state, exch, comm) => { lock (_states) _states.Add(state); };
            _api.OnErrorLog += msg => { lock (_errors) _errors.Add(msg); };
            _api.FunInitalQuot(0, pipe);
            _api.Connect(5000);
            Wait(() => _connectState == 1);
        }

        [TearDown]
        public void TearDown()
        {
            _api.Disconnect();
        }

        /// <summary>
        /// Polls every 50 ms for up to ms / 50 rounds (160 for 8000 ms), then asserts the condition
        /// one last time.
        /// </summary>
        static void Wait(Func<bool> done, int ms = 8000)
        {
            for (int i = 0; i < ms / 50 && !done(); i++)
                Thread.Sleep(50);
            Assert.That(done(), Is.True);
        }

        int TickCount(string comm)
        {
            // The trailing "|" in the prefix keeps a match to the exact commodity field rather
            // than any commodity that starts with the same letters.
            lock (_ticks) return _ticks.FindAll(t => t.StartsWith("TAIFEX|" + comm + "|")).Count;
        }

        [Test]
        public void TicksReachOnReceiveAndFunGetQuote()
        {
            var trace = new List<string>();
            _api.OnTraceLog += msg => { lock (trace) trace.Add(msg); };
            _api.FunSetTraceLog(true);
            Assert.That(_api.ConnectState, Is.True);
            _api.FunSubscribeCommodity("TAIFEX", "TXF", true, true);
            Wait(() => TickCount("TXF") >= 2);
            lock (trace) Assert.That(trace, Has.Member("行情訂閱計數: TXF SubFlag=True TotalWash=1 TotalDisplay=0"));

            string[] tick;
            lock (_ticks) tick = _ticks[_ticks.Count - 1].Split('|');
            // The tick's date and time come from the local clock, and the time, read as a HHmmss
            // integer, must be within 5 of now.
            Assert.That(tick[2], Is.EqualTo(DateTime.Now.ToString("yyyyMMdd")));
            Assert.That(int.Parse(tick[3]), Is.EqualTo(int.Parse(DateTime.Now.ToString("HHmmss"))).Within(5));
            Assert.That(_states, Has.Member(TradeSessionState.Open));
            Assert.That(_api.FunGetQuote("TAIFEX", "TXF", out double price), Is.True);
            Assert.That(price, Is.GreaterThan(0));
            // Only subscribed commodities have a quote, so MXF returns false.
            Assert.That(_api.FunGetQuote("TAIFEX", "MXF", out _), Is.False);
        }

        [Test]
        public void UnsubscribeStopsTicks()
        {
            _api.FunSubscribeCommodity("TAIFEX", "TXF", true, true);
            _api.FunSubscribeCommodity("TAIFEX", "MXF", true, true);
            Wait(() => TickCount("MXF") > 0 && TickCount("TXF") > 0);
            _api.FunSubscribeCommodity("TAIFEX", "MXF", false, true);
            // This pause lets ticks already in flight for MXF arrive before the counts are
            // sampled. After that MXF must stay flat while TXF keeps rising.
            Thread.Sleep(2500);
            int mxf = TickCount("MXF"), txf = TickCount("TXF");
            Thread.Sleep(1000);
            Assert.That(TickCount("MXF"), Is.EqualTo(mxf));
            Assert.That(TickCount("TXF"), Is.GreaterThan(txf));
        }

        [Test]
        public void ErrorStatusIsLoggedForEmptyCommodity()
        {
            // An empty commodity makes the subscription fail, and the failure shows up as an
            // error-log entry rather than an exception.
            _api.FunSubscribeCommodity("TAIFEX", "", true, true);
            Wait(() => { lock (_errors) return _errors.Exists(e => e.Contains("行情訂閱失敗[E]")); });
            Assert.That(_api.FunGetQuote("TAIFEX", "", out _), Is.False);
        }

        [Test]
        public void ConnectWorksAgainAfterNoServerOrAClosedPipe()
        {
            string pipe = "QuoteLate" + Guid.NewGuid().ToString("N");
            var api = new ZENTEDEXQuoteApi("YOUR-ALLOW-KEY");
            int state = int.MinValue;
            api.OnConnectState += (s, msg) => state = s;
            api.OnErrorLog += msg => { lock (_errors) _errors.Add(msg); };
            api.FunInitalQuot(0, pipe);
            // No server exists yet, so the connect cannot succeed. Disconnect must still return
            // within 5 s.
            api.Connect(0);
            Thread.Sleep(1500);
            Assert.That(System.Threading.Tasks.Task.Run(() => api.Disconnect()).Wait(5000), Is.True);

            // A bare pipe server accepts the connection, and disposing it at the end of the block
            // closes the pipe. That must bring the state back to 0 without logging any error.
            using (var server = new NamedPipeServerStream(pipe, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
            {
                api.Connect(5000);
                Assert.That(server.WaitForConnectionAsync().Wait(5000), Is.True);
                Wait(() => state == 1);
            }
            Wait(() => state == 0);
            Thread.Sleep(300);
            lock (_errors) Assert.That(_errors, Is.Empty);

            api.Disconnect();
            // A real server on the same pipe name must accept a reconnect from the same client
            // after the earlier closed pipe.
            new Thread(() => new QuoteServer.QuoteServer(pipe).Run()) { IsBackground = true }.Start();
            api.Connect(5000);
            Wait(() => state == 1);
            api.Disconnect();
        }

        [Test]
        public void TickParsingNeedsNumbersAndTime()
        {
            // The fields are type, exchange, commodity, last price, two more numbers, a 14-digit
            // yyyyMMddHHmmss time and a "$" terminator.
            TickData tick = TickData.Parse("T|TAIFEX|TXF|17850.5|17850|17851|20261225090503|$".Split('|'));
            Assert.That(tick.IsVerified, Is.True);
            Assert.That(tick.LastPrice, Is.EqualTo(17850.5));
            Assert.That(tick.TickTime, Is.EqualTo(new DateTime(2026, 12, 25, 9, 5, 3)));
            // A non-numeric price, or too few fields, leaves the tick unverified.
            Assert.That(TickData.Parse("T|TAIFEX|TXF|x|17850|17851|20261225090503|$".Split('|')).IsVerified, Is.False);
            Assert.That(TickData.Parse("T|TAIFEX|TXF|1|$".Split('|')).IsVerified, Is.False);
        }

        [Test]
        public void OnlyTheAllowKeyStartsTheApi()
        {
            // The constructor rejects any key other than the one it accepts, throwing
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => new ZENTEDEXQuoteApi("other"));
        }
    }
}
