using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using KagicLib;
using MySql.Data.MySqlClient;
using NorvaBex;
using NUnit.Framework;

namespace Backend.Tests
{
    /// <summary>
    /// 平台呼叫 Exports.SignalAuth 的三條路徑；#KSM 需要 .ci/run 建好的 MariaDB 資料庫 norvabex
    /// </summary>
    public class NorvaBexTests
    {
        const char SEP = (char)0x1F;
        const string DB = "server=localhost;port=3306;user id=norvabex;password=norvabex;database=norvabex;";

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
            MCProcessGlobalData.MCProcessGlobalStrategySymbolAccount.InsertAccountInfoData("S1_TXF", "F002000-9112345");
            MCProcessGlobalData.MCProcessGlobalStrategySymbolAccount.InsertOrderGroupData("S1_TXF", "G1");
            Assert.That(Pushed("#KWS" + SEP + "S1" + SEP + "TXF", "Action=Buy"),
                Is.EqualTo("Action=Buy&AccountInfo=F002000-9112345&OrderGroup=G1"));
        }

        [Test]
        public void AccountInfoIsReadFromTheIniFileAndMissingKeysGiveEmpty()
        {
            string ini = AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "\\MCStrategySymbolAdditionalData.cfg";
            File.AppendAllText(ini, "\n[StrategySymbolAdditionalData]\nFILE_MXF = F002000-7777777\n");
            Assert.That(Pushed("#KWS" + SEP + "FILE" + SEP + "MXF", "A=1"), Is.EqualTo("A=1&AccountInfo=F002000-7777777&OrderGroup="));
            Assert.That(Pushed("#KWS" + SEP + "NONE" + SEP + "MXF", "A=1"), Is.EqualTo("A=1&AccountInfo=&OrderGroup="));
        }

        [Test]
        public void ShortSignalHeaderPushesNothing()
        {
            Assert.That(Pushed("#KWS" + SEP + "S1", "Action=Buy"), Is.Null);
        }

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
            string strategy = "T" + Guid.NewGuid().ToString("N").Substring(0, 12);
            string header = "#KSM" + SEP + "localhost" + SEP + "norvabex" + SEP + "norvabex" + SEP + "norvabex" + SEP + strategy;
            Assert.That(Signal(header, "100_1_2_3_4_5_6_7_8_9_10_11_1261223"), Is.EqualTo(0));
            Assert.That(Signal(header, "200_1_2_3_4_5_6_7_8_9_10_12_1261224"), Is.EqualTo(0));
            Assert.That(Signal(header, "300_1_2_3_4_5_6_7_8_9_10_13_126x"), Is.EqualTo(0));
            Assert.That(Signal(header, "300_1_2"), Is.EqualTo(0));
            Assert.That(Rows(strategy), Is.EqualTo("20261223:100:11,20261224:200:12"));
        }

        [Test]
        public void LicenceCheckRefusesWithoutItsServer()
        {
            string code = Signal("F029", "Strategy1").ToString();
            Assert.That(code, Does.Match("^[2-9][02-9]{7}$"));
        }
    }
}
