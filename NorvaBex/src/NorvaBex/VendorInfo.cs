/*
 * Holds a static table of broker vendor settings keyed by vendor code, filled once by the static
 * constructor. Each entry pairs a broker key with a data-feed registry path, a trading-server
 * registry path under which ACydaDorprocessor reads LogPath, and a default log folder. The "Pro"
 * entry, with an empty broker key, is the one the processor lookups fall back to for unknown
 * codes. A local x64 flag picks between the 64-bit and 32-bit path strings; it is false, so the
 * 32-bit strings are stored.
 */
using System.Collections.Generic;

namespace NorvaBex
{
    public class VendorInfo
    {
        public string BrokerKey { get; private set; }
        public string DataFeedRegPath { get; private set; }
        public string TradingServerRegPath { get; private set; }
        public string DefaultLogPath { get; private set; }

        /// <summary>
        /// Returns an empty string in every case; ACydaDorprocessor.GetLogPath reads
        /// DefaultLogPath, not this property.
        /// </summary>
        public string GetLogPath { 
            get 
            {
                return @"";
            } 
        }

        public VendorInfo(string key, string dataFeedReg, string tradingServerReg, string defaultLogPath)
        {
            this.BrokerKey = key;
            this.DataFeedRegPath = dataFeedReg;
            this.TradingServerRegPath = tradingServerReg;
            this.DefaultLogPath = defaultLogPath;
        }

        #region US

        /// <summary>
        /// Public and mutable: entries added elsewhere reach every lookup, and adding a code that
        /// is already present throws ArgumentException.
        /// </summary>
        public static Dictionary<string, VendorInfo> VendorInfos = new Dictionary<string, VendorInfo>();

        /// <summary>
        /// Runs once, before the first use of VendorInfos, so all entries exist before any lookup.
        /// </summary>
        static VendorInfo()
        {
            bool x64 = false;

            // GetLogPath opens the trading-server paths under HKEY_CURRENT_USER, so each is a full
            // path from that root.
            VendorInfos.Add("Pro", new VendorInfo("", x64 ? @"TS Support\MultiCharts64\DataFeeds\FENVIVIA\" : @"TS Support\MultiCharts\DataFeeds\FENVIVIA\", x64 ? @"Software\TS Support\MultiCharts64\TraderServer\Fenvivia64" : @"Software\TS Support\MultiCharts\TraderServer\Fenvivia", @"C:\MC12Logs\"));

            VendorInfos.Add("F020", new VendorInfo("<BROKER_KEY_F020>", x64 ? @"TS Support\Capital MultiCharts64\DataFeeds\FENVIVIA\" : @"TS Support\Capital MultiCharts\DataFeeds\FENVIVIA\", x64 ? @"Software\TS Support\Capital MultiCharts64\TraderServer\Capital64" : @"Software\TS Support\Capital MultiCharts\TraderServer\Capital", @"C:\CapitalMC12Log\"));

            VendorInfos.Add("F006", new VendorInfo("<BROKER_KEY_F006>", x64 ? @"TS Support\Obbera MultiCharts64\DataFeeds\FENVIVIA\" : @"TS Support\Obbera MultiCharts\DataFeeds\FENVIVIA\", x64 ? @"Software\TS Support\Capital MultiCharts64\TraderServer\Capital64" : @"Software\TS Support\Capital MultiCharts\TraderServer\Capital", @"C:\ObberaMC12log\"));

            // WriteLog always takes its log folder from this entry.
            VendorInfos.Add("F029", new VendorInfo("<BROKER_KEY_F029>", x64 ? @"TS Support\Concord MultiCharts64\DataFeeds\FENVIVIA\" : @"TS Support\Concord MultiCharts\DataFeeds\FENVIVIA\", x64 ? @"Software\TS Support\Concord MultiCharts64\TraderServer\Concord64" : @"Software\TS Support\Concord MultiCharts\TraderServer\Concord", @"C:\ConcordsMC12log\"));

            VendorInfos.Add("F014", new VendorInfo("<BROKER_KEY_F014>", x64 ? @"TS Support\TallaLio MultiCharts64\DataFeeds\FENVIVIA\" : @"TS Support\TallaLio MultiCharts\DataFeeds\FENVIVIA\", x64 ? @"Software\TS Support\TallaLio MultiCharts64\TraderServer\TallaLio64" : @"Software\TS Support\TallaLio MultiCharts\TraderServer\TallaLio", @"C:\TallaLioMC12log\"));

            VendorInfos.Add("F004", new VendorInfo("<BROKER_KEY_F004>", x64 ? @"TS Support\EVTAVIK MultiCharts64\DataFeeds\FENVIVIA\" : @"TS Support\EVTAVIK MultiCharts\DataFeeds\FENVIVIA\", x64 ? @"Software\TS Support\EVTAVIK MultiCharts64\TraderServer\EVTAVIK64" : @"Software\TS Support\EVTAVIK MultiCharts\TraderServer\EVTAVIK", @"C:\KGIMC12log\"));

            VendorInfos.Add("F008", new VendorInfo("<BROKER_KEY_F008>", x64 ? @"TS Support\President MultiCharts64\DataFeeds\FENVIVIA\" : @"TS Support\President MultiCharts\DataFeeds\FENVIVIA\", x64 ? @"Software\TS Support\President MultiCharts64\TraderServer\President64" : @"Software\TS Support\President MultiCharts\TraderServer\President", @"C:\PresidentMC12log\"));
        }

        #endregion
    }
}
