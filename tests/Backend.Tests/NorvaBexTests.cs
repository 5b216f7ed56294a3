/*
 * Tests the exported SignalAuth entry point, which the platform calls with an unmanaged vendor
 * header and signal text, along with the library's helper types. Headers are fields joined by the
 * 0x1F separator. "#KWS" headers push the signal to a Kagic listener, with account and order-group
 * data appended. "#KSM" headers write performance rows to a MariaDB database that is read back
 * here. Helper tests cover a growable ring queue, locking dictionaries, INI key listing, MIME
 * lookup and an HTTP GET against a local listener.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using KagicLib;
using MySql.Data.MySqlClient;
using NorvaBex;
using NUnit.Framework;
using WebUrl45;
using WebUrl45.Helper;

namespace Backend.Tests
{
    /// <summary>
    /// 平台呼叫 Exports.SignalAuth 的三條路徑；#KSM 需要 .ci/run 建好的 MariaDB 資料庫 norvabex
    /// </summary>
    public class NorvaBexTests
    {
        /// <summary>
        /// Unit separator placed between header fields, for example "#KWS", strategy and symbol.
        /// </summary>
        const char SEP = (char)0x1F;
        const string DB = "server=localhost;port=3306;user id=norvabex;password=norvabex;database=norvabex;";

        /// <summary>
        /// Copies both strings into unmanaged ANSI memory, as the export expects pointers. The
        /// finally block frees them even if the call throws.
        /// </summary>
        static int Signal(string vendor, string signal)
        {
            IntPtr pVendor = Marshal.StringToHGlobalAnsi(vendor), pSignal = Marshal.StringToHGlobalAnsi(signal);
            try
            {
                return Exports.SignalAuth(pVendor, pSignal);
            }
            finally
            {
                Marshal.FreeHGlobal(pVendor);
                Marshal.FreeHGlobal(pSignal);
            }
        }

        /// <summary>
        /// Starts a listener and keeps the last payload whose header equals the vendor string. It
        /// returns null when nothing matched by the time the listener is disposed. Start and the
        /// signal call must both report 0.
        /// </summary>
        static string Pushed(string vendor, string value)
        {
            var kagic = new Kagic();
            kagic.Start(out int hr);
            Assert.That(hr, Is.EqualTo(0));
            string pushed = null;
            kagic.OnDataTriggered = (header, data) => { if (header == vendor) pushed = data; };
            Assert.That(Signal(vendor, value), Is.EqualTo(0));
            kagic.Dispose();
            return pushed;
        }

        [Test]
        public void SignalIsPushedWithAccountInfoAndOrderGroup()
        {
            // Data is keyed by strategy and symbol joined with an underscore, matching the "S1"
            // and "TXF" header fields.
            MCProcessGlobalData.MCProcessGlobalStrategySymbolAccount.InsertAccountInfoData("S1_TXF", "F002000-9112345");
            MCProcessGlobalData.MCProcessGlobalStrategySymbolAccount.InsertOrderGroupData("S1_TXF", "G1");
            // The pushed payload is the signal text with "&AccountInfo=…&OrderGroup=…" appended.
            Assert.That(Pushed("#KWS" + SEP + "S1" + SEP + "TXF", "Action=Buy"),
                Is.EqualTo("Action=Buy&AccountInfo=F002000-9112345&OrderGroup=G1"));
        }

        [Test]
        public void AccountInfoIsReadFromTheIniFileAndMissingKeysGiveEmpty()
        {
            // The account lookup also falls back to this config file in the application base, in
            // the StrategySymbolAdditionalData section.
            string ini = AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "\\MCStrategySymbolAdditionalData.cfg";
            File.AppendAllText(ini, "\n[StrategySymbolAdditionalData]\nFILE_MXF = F002000-7777777\n");
            Assert.That(Pushed("#KWS" + SEP + "FILE" + SEP + "MXF", "A=1"), Is.EqualTo("A=1&AccountInfo=F002000-7777777&OrderGroup="));
            // A pair found in neither store still pushes, with both appended values empty.
            Assert.That(Pushed("#KWS" + SEP + "NONE" + SEP + "MXF", "A=1"), Is.EqualTo("A=1&AccountInfo=&OrderGroup="));
        }

        [Test]
        public void ShortSignalHeaderPushesNothing()
        {
            // A header with only strategy and no symbol field is not pushed, while SignalAuth
            // still returns 0 inside Pushed.
            Assert.That(Pushed("#KWS" + SEP + "S1", "Action=Buy"), Is.Null);
            Assert.DoesNotThrow(() => new Kagic().Dispose());
        }

        /// <summary>
        /// Returns the strategy's rows as "DataDate:NP:ED" joined by commas and ordered by date.
        /// With no rows GROUP_CONCAT yields NULL, so the cast gives null.
        /// </summary>
        static string Rows(string strategy)
        {
            using (var conn = new MySqlConnection(DB))
            using (var cmd = new MySqlCommand("SELECT GROUP_CONCAT(CONCAT(DataDate, ':', NP, ':', ED) ORDER BY DataDate) FROM PerfReport WHERE StrategyID = @id", conn))
            {
                conn.Open();
                cmd.Parameters.AddWithValue("@id", strategy);
                return cmd.ExecuteScalar() as string;
            }
        }

        [Test]
        public void PerformanceReportsLandPerDateAndBadValuesAreSkipped()
        {
            // A fresh random ID keeps rows left by earlier runs out of the comparison.
            string strategy = "T" + Guid.NewGuid().ToString("N").Substring(0, 12);
            // The header fields after "#KSM" are host, the three database credentials and the
            // strategy ID.
            string header = "#KSM" + SEP + "localhost" + SEP + "norvabex" + SEP + "norvabex" + SEP + "norvabex" + SEP + strategy;
            // The first underscore field is expected as NP, the twelfth as ED and the last as the
            // date key, so each message adds one row per date.
            Assert.That(Signal(header, "100_1_2_3_4_5_6_7_8_9_10_11_1261223"), Is.EqualTo(0));
            Assert.That(Signal(header, "200_1_2_3_4_5_6_7_8_9_10_12_1261224"), Is.EqualTo(0));
            // A non-numeric last field, or a message with too few fields, stores nothing, yet the
            // call still returns 0.
            Assert.That(Signal(header, "300_1_2_3_4_5_6_7_8_9_10_13_126x"), Is.EqualTo(0));
            Assert.That(Signal(header, "300_1_2"), Is.EqualTo(0));
            Assert.That(Rows(strategy), Is.EqualTo("20261223:100:11,20261224:200:12"));
        }

        [Test]
        public void LicenceCheckRefusesWithoutItsServer()
        {
            // With no licence server reachable, the result must be an eight-digit code whose first
            // digit is 2–9 and whose later digits contain no 1.
            string code = Signal("F029", "Strategy1").ToString();
            Assert.That(code, Does.Match("^[2-9][02-9]{7}$"));
        }
    }

    /// <summary>
    /// NorvaBex 的共用工具：環狀佇列、執行緒安全字典、INI、MIME 與 HTTP
    /// </summary>
    public class NorvaBexHelperTests
    {
        [Test]
        public void CycleQueueKeepsItsOrderWhenItGrows()
        {
            // Capacity 2: the third enqueue fails until a dequeue frees a slot. The next enqueue
            // then wraps around the buffer.
            var queue = new CycleQueue<int>(2);
            Assert.That(queue.Enqueue(1) && queue.Enqueue(2), Is.True);
            Assert.That(queue.Enqueue(3), Is.False);
            Assert.That(queue.Dequeue(), Is.EqualTo(1));
            Assert.That(queue.Enqueue(3), Is.True);

            // Growing the queue while its contents are wrapped must still return the items oldest
            // first: 2, 3, 4, 5.
            queue.SetMaxCount(4);
            Assert.That(queue.Enqueue(4) && queue.Enqueue(5), Is.True);
            Assert.That(queue.Enqueue(6), Is.False);
            Assert.That(new[] { queue.Dequeue(), queue.Dequeue(), queue.Dequeue(), queue.Dequeue() }, Is.EqualTo(new[] { 2, 3, 4, 5 }));
        }

        /// <summary>
        /// Takes the lock on the calling thread and starts the read on another thread. The read
        /// must still be blocked after 200 ms and must finish with the value 1 within 2 s of
        /// release. Hold and release run on the same thread, which Monitor.Exit requires.
        /// </summary>
        static void WaitsForLock(Func<int> read, Action hold, Action release)
        {
            hold();
            Task<int> reading = Task.Run(read);
            Assert.That(reading.Wait(200), Is.False);
            release();
            Assert.That(reading.Wait(2000), Is.True);
            Assert.That(reading.Result, Is.EqualTo(1));
        }

        [Test]
        public void DictionaryReadsWaitForTheLock()
        {
            var ts = new TSDictionary<string, int> { { "a", 1 } };
            System.Collections.Generic.IEnumerator<System.Collections.Generic.KeyValuePair<string, int>> each = null;
            // An open enumerator holds the dictionary's lock until it is disposed, so both the
            // indexer and TryGetValue wait on it.
            WaitsForLock(() => ts["a"], () => each = ts.GetEnumerator(), () => each.Dispose());
            WaitsForLock(() => ts.TryGetValue("a", out int v) ? v : 0, () => each = ts.GetEnumerator(), () => each.Dispose());

            var safe = new ThreadSafeDictionary<string, int> { { "a", 1 } };
            // ThreadSafeDictionary exposes its lock object, so holding it with Monitor must block
            // the indexer and ContainsKey.
            WaitsForLock(() => safe["a"], () => Monitor.Enter(safe.Lock), () => Monitor.Exit(safe.Lock));
            WaitsForLock(() => safe.ContainsKey("a") ? 1 : 0, () => Monitor.Enter(safe.Lock), () => Monitor.Exit(safe.Lock));
        }

        [Test]
        public void IniKeysSkipCommentsAndBareLines()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "keys.ini");
            // Lines starting with ";" or "#" and lines without "=" are not keys, and keys of
            // section T are excluded.
            File.WriteAllText(path, "[S]\n; note\nA=1\n# old=2\nbare\nB=2\n[T]\nC=3\n");
            Assert.That(new IniFile(path).GetKeys("S"), Is.EqualTo(new[] { "A", "B" }));
        }

        [Test]
        public void MimeTypeOfAnAddressIgnoresQueryAndFragment()
        {
            // The type comes from the path's extension only, so "?v=2#p1" does not hide ".pdf".
            Assert.That(MIMEHelper.GetMimeType(new Uri("http://localhost/files/report.pdf?v=2#p1")), Is.EqualTo("application/pdf"));
        }

        [Test]
        public void GetAppendsDataToTheQueryAndSendsNamedHeaders()
        {
            // Binding to port 0 picks a free loopback port. The probe is stopped so the
            // HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            try
            {
                Task<HttpListenerContext> received = listener.GetContextAsync();
                var agent = new HttpAgent(url + "x?a=1", 5);
                // Extra data is appended to the query that is already in the URL with "&", giving
                // "/x?a=1&k=v".
                agent.WithData("k", "v");
                agent.WithHeader(HttpRequestHeader.UserAgent, "tester");
                // ExecGet runs on a task because it blocks until the response comes back.
                Task sent = Task.Run(() => agent.ExecGet());
                Assert.That(received.Wait(5000), Is.True);
                Assert.That(received.Result.Request.RawUrl, Is.EqualTo("/x?a=1&k=v"));
                Assert.That(received.Result.Request.UserAgent, Is.EqualTo("tester"));
                // Closing the response without setting a status sends the default 200, which the
                // agent must report.
                received.Result.Response.Close();
                Assert.That(sent.Wait(5000), Is.True);
                Assert.That(agent.ResponseCode, Is.EqualTo(200));
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
